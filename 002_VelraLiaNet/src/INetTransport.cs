using System;
using System.Collections.Generic;

namespace VelraLia.Net
{
    /// <summary>
    /// A message boundary stream between peers. Peer ids are stable for the life of a connection; the
    /// host's game listens for new peer ids as players join. <see cref="NetPeers.Host"/> is always
    /// peer 0 on the client side.
    ///
    /// Unreliable messages may be dropped or arrive out of order — use them for whole-game state,
    /// where only the newest one matters. Reliable messages arrive once, in order per peer. Nothing
    /// under either mode shares a limit with the other.
    /// </summary>
    public interface INetTransport : IDisposable
    {
        bool IsHost { get; }
        /// <summary>
        /// In UdpTransport this turns false after a timeout, a rejection, the host leaving or
        /// Dispose; from then on Send, Flush and Disconnect do nothing and Poll only hands out
        /// queued events.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Largest payload <see cref="Delivery.Unreliable"/> will carry.
        /// </summary>
        int MaxUnreliable { get; }

        /// <summary>
        /// Readable label; UdpTransport gives e.g. "LAN / direct, port 27777".
        /// </summary>
        string Description { get; }

        /// <summary>Pull network activity forward and report what happened since the last call.</summary>
        void Poll(List<NetEvent> events);

        /// <summary>Queue data for one peer, copied immediately so the caller can reuse its buffer.</summary>
        void Send(int peer, byte[] data, int offset, int count, Delivery delivery);

        /// <summary>Send everything queued this tick. Call once at the end of each host tick.</summary>
        void Flush();

        void Disconnect(int peer, string reason);

        /// <summary>
        /// In UdpTransport, -1 when the peer is unknown or no ack has been timed yet.
        /// </summary>
        int RoundTripMs(int peer);
    }
}
