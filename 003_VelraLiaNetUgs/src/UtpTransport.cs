using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Jobs;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Error;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace VelraLia.Net.Ugs
{
    /// <summary>
    /// An INetTransport over Unity Relay.
    ///
    /// Neither player needs an inbound connection: each of them opens a connection OUT to the relay server, which passes on whatever
    /// one sends to the other. The game is still host-and-guest, with one copy of the world.
    /// </summary>
    internal sealed class UtpTransport : INetTransport
    {
        NetworkDriver driver;
        readonly NetworkPipeline reliable, unreliable;
        readonly bool host;

        NetworkConnection server;          // the guest's single connection, through the relay to the host
        bool connected;                    // guest: the connection to the host is up
        string failure;                    // why the guest couldn't connect at all, surfaced if WaitReady gives up on it
        readonly Dictionary<int, NetworkConnection> peers = new Dictionary<int, NetworkConnection>();
        /// <summary>
        /// Reliable messages that couldn't be queued yet, per peer, kept in send order.
        /// </summary>
        readonly Dictionary<int, Queue<byte[]>> backlog = new Dictionary<int, Queue<byte[]>>();
        readonly List<NetEvent> pending = new List<NetEvent>();
        /// <summary>
        /// A reusable snapshot of peer ids, because Drain can remove peers while they are being
        /// iterated.
        /// </summary>
        readonly List<int> ids = new List<int>();
        bool running = true;
        /// <summary>
        /// Host peer ids start at 1 and are never reused; the guest always calls the host 0.
        /// </summary>
        int nextId = 1;

        public UtpTransport(RelayServerData data, bool host)
        {
            this.host = host;
            var settings = new NetworkSettings();
            // The 3000 is passed to the relay parameters as a connection keep-alive interval in
            // milliseconds.
            settings.WithRelayParameters(ref data, 3000);
            // Messages larger than one packet are split into fragments, up to this size.
            settings.WithFragmentationStageParameters(49152);
            // Sets the reliable stage to a window of 64 packets, with 64 and 200 as the minimum
            // and maximum resend timeouts in milliseconds.
            settings.WithReliableStageParameters(64, 64, 200);
            driver = NetworkDriver.Create(settings);
            // Fragmentation comes before reliability, so a large reliable message is split and
            // each fragment is delivered in sequence.
            reliable = driver.CreatePipeline(typeof(FragmentationPipelineStage), typeof(ReliableSequencedPipelineStage));
            unreliable = driver.CreatePipeline(typeof(FragmentationPipelineStage));
            if (driver.Bind(NetworkEndpoint.AnyIpv4) != 0) throw new InvalidOperationException("Couldn't open a network socket");
            if (host)
            {
                if (driver.Listen() != 0) throw new InvalidOperationException("Couldn't start listening on the relay");
            }
            else
            {
                server = driver.Connect(data.Endpoint);
            }
        }

        public bool IsHost => host;
        public bool IsRunning => running;
        /// <summary>
        /// Unreliable messages are meant to fit one packet; the caller keeps them under this many
        /// bytes.
        /// </summary>
        public int MaxUnreliable => 1100;
        public string Description => "Online (Unity Relay)";

        /// <summary>Waits until the host is bound to the relay, or the guest is connected to the host, for at most the given seconds.</summary>
        public async Task WaitReady(double seconds)
        {
            double start = Time.realtimeSinceStartupAsDouble;
            while (true)
            {
                Pump();
                // A guest that was disconnected while waiting ends the wait with the stored
                // reason.
                if (!running) throw new InvalidOperationException(failure ?? "Couldn't connect through the relay");
                var status = driver.GetRelayConnectionStatus();
                if (status == RelayConnectionStatus.AllocationInvalid) throw new InvalidOperationException("The relay allocation is no longer valid");
                // The host is ready once its relay link is up; a guest must also see the Connect
                // event from the host.
                if (host ? status == RelayConnectionStatus.Established : connected) return;
                if (Time.realtimeSinceStartupAsDouble - start > seconds) throw new TimeoutException(host ? "The relay server didn't answer" : "Couldn't reach the host through the relay");
                await Task.Delay(15);
            }
        }

        void Pump()
        {
            if (!driver.IsCreated) return;
            driver.ScheduleUpdate().Complete();
            if (host)
            {
                NetworkConnection conn;
                // Each accepted connection gets the next id and a ClientConnected event before its
                // data is drained.
                while ((conn = driver.Accept()) != default) { var id = nextId++; peers[id] = conn; pending.Add(new NetEvent { Kind = NetEventKind.Connected, Peer = id }); }
                ids.Clear(); ids.AddRange(peers.Keys);
                foreach (var id in ids) Drain(id, peers[id]);
            }
            else if (server != default)
            {
                Drain(0, server);
            }
        }

        void Drain(int id, NetworkConnection conn)
        {
            NetworkEvent.Type e;
            while ((e = driver.PopEventForConnection(conn, out var reader)) != NetworkEvent.Type.Empty)
            {
                switch (e)
                {
                    case NetworkEvent.Type.Connect:
                        // A guest reports the connection only once, with peer 0.
                        if (!host && !connected) { connected = true; pending.Add(new NetEvent { Kind = NetEventKind.Connected, Peer = 0 }); }
                        break;
                    case NetworkEvent.Type.Data:
                        // Copies the bytes because the reader's buffer belongs to the driver and
                        // is reused on the next update.
                        var bytes = new byte[reader.Length];
                        reader.ReadBytes(bytes);
                        pending.Add(new NetEvent { Kind = NetEventKind.Data, Peer = id, Data = bytes });
                        break;
                    case NetworkEvent.Type.Disconnect:
                        // An empty disconnect payload is read as reason 0.
                        int rawReason = reader.Length > 0 ? reader.ReadByte() : 0;
                        var reason = Reason((DisconnectReason)rawReason);
                        if (host) { peers.Remove(id); backlog.Remove(id); pending.Add(new NetEvent { Kind = NetEventKind.Disconnected, Peer = id, Reason = reason }); }
                        else { server = default; running = false; failure = connected ? reason : "Couldn't connect to the host"; pending.Add(new NetEvent { Kind = NetEventKind.Disconnected, Peer = 0, Reason = failure }); }
                        // Nothing more is read from a connection after its disconnect.
                        return;
                }
            }
        }

        string Reason(DisconnectReason r)
        {
            switch (r)
            {
                case DisconnectReason.Timeout: return host ? "Timed out" : "Lost the connection to the host";
                case DisconnectReason.MaxConnectionAttempts: return "Couldn't reach the host";
                case DisconnectReason.ClosedByRemote: return host ? "Left" : "The host closed the game";
                default: return host ? "Disconnected" : "Disconnected from the host";
            }
        }

        public void Poll(List<NetEvent> events)
        {
            if (running) Pump();
            // Events queue up until the next Poll, in the order they happened, and are handed over
            // once.
            events.AddRange(pending);
            pending.Clear();
        }

        bool TryGet(int peer, out NetworkConnection conn)
        {
            if (host) return peers.TryGetValue(peer, out conn);
            conn = server;
            // A guest can't send until the host connection is up, so early sends are dropped
            // rather than queued.
            return connected && server != default;
        }

        /// <summary>
        /// Unreliable messages are sent at once or not at all. A reliable message goes out now if nothing is waiting for that peer and
        /// the send queue has room; otherwise it is held in order and retried by Flush.
        /// </summary>
        public void Send(int peer, byte[] data, int offset, int count, Delivery delivery)
        {
            if (!running || !TryGet(peer, out var conn)) return;
            if (delivery == Delivery.Unreliable) { TrySend(conn, unreliable, data, offset, count); return; }
            if (!backlog.TryGetValue(peer, out var queue)) backlog[peer] = queue = new Queue<byte[]>();
            // Only sends directly while nothing is waiting, so reliable messages keep their order
            if (queue.Count == 0 && TrySend(conn, reliable, data, offset, count)) return;
            var copy = new byte[count];
            // The caller's buffer may be reused after Send returns, so the queued message keeps
            // its own copy.
            Buffer.BlockCopy(data, offset, copy, 0, count);
            queue.Enqueue(copy);
        }

        /// <summary>Tries one send. False means the send queue was full and the message should be retried; any other failure drops it.</summary>
        bool TrySend(NetworkConnection conn, NetworkPipeline pipe, byte[] data, int offset, int count)
        {
            int r = driver.BeginSend(pipe, conn, out var writer, count);
            if (r != 0)
            {
                if (r == (int)StatusCode.NetworkSendQueueFull) return false;
                Debug.LogWarning($"[Net] Relay send failed ({(StatusCode)r}), {count} bytes dropped");
                return true;
            }
            writer.WriteBytes(new Span<byte>(data, offset, count));
            if (writer.HasFailedWrites) { driver.AbortSend(writer); Debug.LogWarning($"[Net] Relay message of {count} bytes didn't fit and was dropped"); return true; }
            int q = driver.EndSend(writer);
            // Only a full queue counts as retryable; any other negative result is treated as sent
            // and the message is dropped.
            return q >= 0 || q != (int)StatusCode.NetworkSendQueueFull;
        }

        public void Flush()
        {
            if (!running || !driver.IsCreated) return;
            foreach (var entry in backlog)
            {
                if (entry.Value.Count == 0) continue;
                if (!TryGet(entry.Key, out var conn)) continue;
                // Stops at the first message that doesn't fit, leaving it at the front so order is
                // kept for the next Flush.
                while (entry.Value.Count > 0)
                {
                    var next = entry.Value.Peek();
                    if (!TrySend(conn, reliable, next, 0, next.Length)) break;
                    entry.Value.Dequeue();
                }
            }
            // Pushes the queued packets out now rather than waiting for the next driver update.
            driver.ScheduleFlushSend(default).Complete();
        }

        public void Disconnect(int peer, string reason)
        {
            if (!driver.IsCreated) return;
            if (host) { if (peers.TryGetValue(peer, out var c)) { driver.Disconnect(c); peers.Remove(peer); backlog.Remove(peer); } }
            else { if (server != default) driver.Disconnect(server); server = default; running = false; }
            // Flushes so the disconnect reaches the peer even if no further update runs.
            driver.ScheduleFlushSend(default).Complete();
        }

        public int RoundTripMs(int peer) => -1;

        public void Dispose()
        {
            running = false;
            if (!driver.IsCreated) return;
            try
            {
                foreach (var c in peers.Values) driver.Disconnect(c);
                if (server != default) driver.Disconnect(server);
                // One last update sends the disconnect messages before the driver is disposed.
                driver.ScheduleUpdate().Complete();
            }
            catch (Exception e) { Debug.LogWarning("[Net] Relay shutdown: " + e.Message); }
            driver.Dispose();
            peers.Clear(); backlog.Clear();
        }
    }
}
