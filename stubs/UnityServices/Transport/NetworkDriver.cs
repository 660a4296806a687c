// Stand-in for Unity's Unity.Networking.Transport.NetworkDriver, written from 003's callers (UtpTransport.cs). The
// relay is not rebuilt: a driver is a thin adapter over 002's UdpTransport on 127.0.0.1, which brings its own
// handshake, reliable ordered delivery and fragmentation. A host's Listen opens the socket and reports its port to
// the relay allocation; a guest's Connect connects to the endpoint in its relay data. ScheduleUpdate polls the
// socket and sends what is due; events wait per connection until popped.
using System;
using System.Collections.Generic;
using System.Net;
using Unity.Jobs;
using Unity.Networking.Transport.Error;
using Unity.Networking.Transport.Relay;
using VelraLia.Net;

namespace Unity.Networking.Transport
{
    public struct NetworkDriver : IDisposable
    {
        sealed class State
        {
            public RelayServerData Relay;
            public UdpTransport Udp;
            public bool Host, Disposed;
            public readonly Queue<NetworkConnection> Accepts = new Queue<NetworkConnection>();
            public readonly Dictionary<int, Queue<(NetworkEvent.Type type, byte[] data)>> Events = new Dictionary<int, Queue<(NetworkEvent.Type, byte[])>>();
            public readonly List<NetEvent> Polled = new List<NetEvent>();
        }

        // The guest's one connection, to the host (002's peer 0).
        const int GuestConnection = 1;

        State state;

        public static NetworkDriver Create(NetworkSettings settings)
        {
            return new NetworkDriver { state = new State { Relay = settings.Relay } };
        }

        public bool IsCreated => state != null && !state.Disposed;

        internal RelayConnectionStatus RelayStatus => IsCreated && state.Udp != null ? RelayConnectionStatus.Established : RelayConnectionStatus.NotEstablished;

        public NetworkPipeline CreatePipeline(params Type[] stages)
        {
            return new NetworkPipeline { Reliable = Array.IndexOf(stages, typeof(ReliableSequencedPipelineStage)) >= 0 };
        }

        // The socket is opened by Listen or Connect, which know which side this is.
        public int Bind(NetworkEndpoint endpoint) => IsCreated ? 0 : -1;

        public int Listen()
        {
            if (!IsCreated || state.Udp != null) return -1;
            state.Host = true;
            state.Udp = UdpTransport.Host(0, 16);
            if (state.Relay.Allocation != null) state.Relay.Allocation.Port = state.Udp.Port;
            return 0;
        }

        public NetworkConnection Connect(NetworkEndpoint endpoint)
        {
            if (!IsCreated || state.Udp != null || !endpoint.IsValid) return default;
            state.Udp = UdpTransport.Connect(new IPEndPoint(IPAddress.Loopback, endpoint.Address.Port));
            state.Events[GuestConnection] = new Queue<(NetworkEvent.Type, byte[])>();
            return new NetworkConnection(GuestConnection);
        }

        /// <summary>
        /// Unity's ScheduleUpdate schedules the update as a job whose handle must be completed.
        /// This stub polls and flushes at once on the calling thread and returns a default handle.
        /// </summary>
        public JobHandle ScheduleUpdate(JobHandle dependency = default)
        {
            if (!IsCreated || state.Udp == null) return default;
            state.Polled.Clear();
            state.Udp.Poll(state.Polled);
            foreach (var e in state.Polled)
            {
                // Host: a connection is 002's peer id (from 1); guest: always GuestConnection.
                int id = state.Host ? e.Peer : GuestConnection;
                switch (e.Kind)
                {
                    case NetEventKind.Connected:
                        state.Events[id] = new Queue<(NetworkEvent.Type, byte[])>();
                        if (state.Host) state.Accepts.Enqueue(new NetworkConnection(id));
                        else state.Events[id].Enqueue((NetworkEvent.Type.Connect, null));
                        break;
                    case NetEventKind.Data:
                        if (state.Events.TryGetValue(id, out var data)) data.Enqueue((NetworkEvent.Type.Data, e.Data));
                        break;
                    case NetEventKind.Disconnected:
                        if (state.Events.TryGetValue(id, out var gone)) gone.Enqueue((NetworkEvent.Type.Disconnect, new[] { (byte)Reason(e.Reason) }));
                        break;
                }
            }
            state.Udp.Flush();
            return default;
        }

        static DisconnectReason Reason(string text)
        {
            text = text ?? "";
            if (text.StartsWith("Couldn't reach", StringComparison.Ordinal) || text.Contains("refused")) return DisconnectReason.MaxConnectionAttempts;
            if (text.StartsWith("Timed out", StringComparison.Ordinal) || text.StartsWith("Lost", StringComparison.Ordinal)) return DisconnectReason.Timeout;
            return DisconnectReason.ClosedByRemote;
        }

        public JobHandle ScheduleFlushSend(JobHandle dependency)
        {
            if (IsCreated && state.Udp != null) state.Udp.Flush();
            return default;
        }

        public NetworkConnection Accept()
        {
            if (!IsCreated || state.Accepts.Count == 0) return default;
            return state.Accepts.Dequeue();
        }

        public NetworkEvent.Type PopEventForConnection(NetworkConnection connectionId, out DataStreamReader reader)
        {
            reader = default;
            if (!IsCreated || !state.Events.TryGetValue(connectionId.Id, out var queue) || queue.Count == 0) return NetworkEvent.Type.Empty;
            var (type, data) = queue.Dequeue();
            // Nothing follows a connection's Disconnect.
            if (type == NetworkEvent.Type.Disconnect) state.Events.Remove(connectionId.Id);
            reader = new DataStreamReader(data);
            return type;
        }

        public int BeginSend(NetworkPipeline pipe, NetworkConnection id, out DataStreamWriter writer, int requiredPayloadSize = 0)
        {
            writer = default;
            if (!IsCreated || state.Udp == null || !state.Events.ContainsKey(id.Id)) return (int)StatusCode.NetworkIdMismatch;
            writer = new DataStreamWriter { Buffer = new byte[requiredPayloadSize > 0 ? requiredPayloadSize : 1400], Connection = id, Pipeline = pipe };
            return (int)StatusCode.Success;
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity's AbortSend releases the send buffer that
        /// BeginSend reserved.
        /// </summary>
        public void AbortSend(DataStreamWriter writer) { }

        public int EndSend(DataStreamWriter writer)
        {
            if (!IsCreated || state.Udp == null || writer.Buffer == null || !state.Events.ContainsKey(writer.Connection.Id)) return (int)StatusCode.NetworkIdMismatch;
            int peer = state.Host ? writer.Connection.Id : NetPeers.Host;
            state.Udp.Send(peer, writer.Buffer, 0, writer.Length, writer.Pipeline.Reliable ? Delivery.Reliable : Delivery.Unreliable);
            return writer.Length;
        }

        public int Disconnect(NetworkConnection id)
        {
            if (!IsCreated || state.Udp == null || !state.Events.Remove(id.Id)) return (int)StatusCode.NetworkIdMismatch;
            state.Udp.Disconnect(state.Host ? id.Id : NetPeers.Host, "Left");
            return 0;
        }

        public void Dispose()
        {
            if (!IsCreated) return;
            state.Disposed = true;
            state.Udp?.Dispose();
            state.Events.Clear();
            state.Accepts.Clear();
        }
    }
}
