using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelraLia.Net
{
    /// <summary>
    /// Asks the local network who's hosting this game. The probe goes to every port a host might
    /// have claimed, so any host that's reachable on any of them shows up.
    /// </summary>
    public sealed class LanDiscovery : IDisposable
    {
        readonly Socket socket;
        /// <summary>
        /// Random nonzero id echoed in each reply; Collect drops replies that carry any other id,
        /// since they answer someone else's probe.
        /// </summary>
        readonly uint request;
        readonly byte[] buffer = new byte[2048];
        readonly NetWriter writer = new NetWriter(16);
        readonly NetReader reader = new NetReader();

        public LanDiscovery()
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
            {
                EnableBroadcast = true
            };
            // Same control call UdpTransport.MakeSocket makes; a failure is swallowed so discovery
            // still starts.
            try { socket.IOControl(unchecked((int)0x9800000C), new byte[] { 0 }, null); } catch { }
            // Port 0 lets the OS choose, so discovery never takes one of the ports a host tries to
            // claim.
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            // Non-blocking, so Collect can be called from the game loop without waiting.
            socket.Blocking = false;
            request = (uint)new Random().Next(1, int.MaxValue);
        }

        /// <summary>Broadcast a probe on every port the host might be listening on.</summary>
        public void Probe()
        {
            writer.Clear();
            writer.U16(UdpTransport.Magic);
            writer.U8((byte)UdpTransport.PacketType.Discover);
            writer.U32(request);

            /*
             * Limited broadcast (255.255.255.255) only leaves the machine through one network adapter,
             * so it reaches the home LAN but not a VPN or hotspot the host might be on. Also ask each
             * interface's own subnet broadcast, since a host there would only hear the per-subnet one,
             * and loopback so testing on one PC still works.
             */
            var targets = new List<IPAddress> { IPAddress.Broadcast, IPAddress.Loopback };
            // If listing interfaces throws, the probe still goes to the limited broadcast and
            // loopback.
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var address in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork || address.IPv4Mask == null)
                            continue;
                        var ip = address.Address.GetAddressBytes();
                        var mask = address.IPv4Mask.GetAddressBytes();
                        var broadcast = new byte[4];
                        for (int i = 0; i < 4; i++) broadcast[i] = (byte)(ip[i] | ~mask[i]);
                        var candidate = new IPAddress(broadcast);
                        // Several addresses on one subnet share a broadcast; probe it once.
                        if (!targets.Contains(candidate)) targets.Add(candidate);
                    }
                }
            }
            catch (Exception) { }

            // Every target gets every port, e.g. 3 targets × 4 ports = 12 datagrams per Probe; a
            // failed send is skipped.
            foreach (var to in targets)
                for (int i = 0; i < UdpTransport.PortCount; i++)
                {
                    try { socket.SendTo(writer.Buffer, 0, writer.Length, SocketFlags.None, new IPEndPoint(to, UdpTransport.DefaultPort + i)); }
                    catch (SocketException) { }
                }
        }

        /// <summary>Drain responses, collecting each host's info blob keyed by its address.</summary>
        public void Collect(List<(IPEndPoint endpoint, byte[] info)> into)
        {
            // At most 256 datagrams per call bounds the time spent here; the rest stay queued for
            // the next call.
            for (int received = 0; received < 256; received++)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                // WouldBlock means nothing is left; other socket errors skip to the next datagram;
                // a closed socket ends the loop.
                try
                {
                    if (socket.Available <= 0) break;
                    length = socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException ex) { if (ex.SocketErrorCode == SocketError.WouldBlock) break; else continue; }
                catch (ObjectDisposedException) { break; }

                reader.Reset(buffer, 0, length);
                if (reader.U16() != UdpTransport.Magic) continue;
                if ((UdpTransport.PacketType)reader.U8() != UdpTransport.PacketType.DiscoverReply) continue;
                uint replyTo = reader.U32();
                if (replyTo != request) continue;
                byte[] info = reader.Blob(2000);
                // Failed is checked once after all reads, so a short or malformed reply is dropped
                // here.
                if (reader.Failed) continue;

                var endpoint = (IPEndPoint)from;
                // into may already hold results from earlier calls; the first info per address and
                // port is kept. A host answering from two addresses (e.g. loopback and its LAN
                // address) appears twice.
                bool seen = false;
                foreach (var found in into)
                    if (found.endpoint.Equals(endpoint)) { seen = true; break; }
                if (!seen) into.Add((endpoint, info));
            }
        }

        public void Dispose()
        {
            try { socket.Close(); } catch { }
        }
    }
}
