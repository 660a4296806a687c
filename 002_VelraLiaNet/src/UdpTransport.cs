/*
 * Implements INetTransport over one non-blocking UDP socket, as either a host accepting many peers
 * or a client talking to one host. Poll reads datagrams, runs the Connect/Accept handshake, checks
 * timeouts and hands back queued NetEvents. Send only queues copies on the peer's Conn; Flush
 * packs those queues into Data packets that also carry acks. Each Data packet is recorded in a
 * per-connection ring, so an ack marks the reliable pieces it carried, and unmarked pieces are
 * resent after an RTT-based delay. No locks are taken, so Poll, Send, Flush and Disconnect belong
 * on one thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace VelraLia.Net
{
    /// <summary>
    /// UDP with just enough reliability for a game: a connection handshake, acknowledgements with
    /// selective retransmit, and ordered reliable delivery with fragmentation of large messages.
    ///
    /// Two things do not share a limit. Large reliable blobs are cut into small packets and
    /// reassembled on the far side; unreliable messages travel whole, so whole-game state is never
    /// chopped into pieces that can't be trusted independently.
    ///
    /// Everything runs on the caller's thread via <see cref="Poll"/> — no threads, no locks.
    /// </summary>
    public sealed class UdpTransport : INetTransport
    {
        /// <summary>
        /// Hosts claim this port or one of the next PortCount-1 above it. LanDiscovery.Probe sends
        /// to the same range, so changing either value moves where probes land.
        /// </summary>
        public const int DefaultPort = 27777;
        /// <summary>How many consecutive ports a host will try to claim.</summary>
        public const int PortCount = 4;

        /// <summary>
        /// Every packet starts with this value and is dropped when it doesn't match; LanDiscovery
        /// writes and checks the same constant.
        /// </summary>
        internal const ushort Magic = 0xB0_4B;
        /// <summary>
        /// Sent in Connect; a host with a different value answers with a Reject saying the versions
        /// differ.
        /// </summary>
        internal const ushort Protocol = 1;

        /// <summary>
        /// Upper bound for Data packets built by FlushConn: a message that would push an open
        /// packet past it starts a new packet. Incoming message blobs are read with this as their
        /// cap.
        /// </summary>
        const int Mtu = 1200;
        const int DataHeader = 15;        // magic 2 + type 1 + token 4 + seq 2 + ack 2 + ackbits 4
        /// <summary>
        /// Reliable payloads are cut into pieces of at most this size, so one piece plus its
        /// overhead and the 15-byte header stays under Mtu.
        /// </summary>
        const int FragmentSize = 1024;
        /// <summary>
        /// A connection not heard from for this long is removed in Poll.
        /// </summary>
        const double TimeoutSeconds = 10;
        /// <summary>
        /// Used twice: the client resends Connect at this interval while handshaking, and FlushConn
        /// sends an empty Data packet once nothing has gone out for this long.
        /// </summary>
        const double KeepAliveSeconds = 0.25;
        /// <summary>
        /// Measured from Connect(); once it passes, the client stops with a "couldn't reach"
        /// reason.
        /// </summary>
        const double ConnectTimeoutSeconds = 8;
        /// <summary>
        /// 192 KiB. It limits how much reliable data one Flush puts on the wire for a peer, so a
        /// large backlog drains over several ticks.
        /// </summary>
        const int FlushByteBudget = 196608;   // per peer per flush

        /// <summary>
        /// Per-message flag bits: Reliable means a 16-bit message sequence follows, More means the
        /// piece is not the last fragment of its message.
        /// </summary>
        const byte FlagReliable = 1;
        const byte FlagMore = 2;

        /// <summary>
        /// These byte values go on the wire and must match on both ends; LanDiscovery uses Discover
        /// and DiscoverReply from here.
        /// </summary>
        internal enum PacketType : byte
        {
            Connect = 1,
            Accept = 2,
            Reject = 3,
            Data = 4,
            Bye = 5,
            Discover = 6,
            DiscoverReply = 7
        }

        /// <summary>
        /// One monotonic clock shared by all instances; times below are seconds from it and are
        /// only compared as differences.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch clock = Stopwatch.StartNew();
        static double Now => clock.Elapsed.TotalSeconds;

        readonly Socket socket;
        readonly bool host;
        /// <summary>
        /// Host only: the cap HandleConnect checks against the number of live connections.
        /// </summary>
        readonly int maxPeers;

        /// <summary>
        /// Both maps hold the same Conn objects. byEndpoint routes incoming datagrams, byId serves
        /// Send, Flush and timeouts, and Remove keeps the two in step.
        /// </summary>
        readonly Dictionary<IPEndPoint, Conn> byEndpoint = new Dictionary<IPEndPoint, Conn>();
        readonly Dictionary<int, Conn> byId = new Dictionary<int, Conn>();
        /// <summary>
        /// Events produced by Receive, timeouts or Stop, handed to the caller by Drain.
        /// </summary>
        readonly List<NetEvent> pending = new List<NetEvent>();

        /// <summary>
        /// Once Accept arrives, the client's host connection also lives in both maps under id 0, so
        /// Flush and timeouts treat it like any peer.
        /// </summary>
        Conn server;                      // client side only
        IPEndPoint serverEndpoint;
        bool connecting;
        /// <summary>
        /// Random value echoed by Accept and Reject, so replies to an older attempt are ignored.
        /// </summary>
        uint connectNonce;
        double connectStarted;
        /// <summary>
        /// -1 means no Connect has been sent yet, which makes the first Poll send one at once.
        /// </summary>
        double lastConnectSent;

        readonly byte[] receiveBuffer = new byte[2048];
        /// <summary>
        /// One writer reused for every outgoing packet; each builder clears it first, so a packet
        /// is sent before the next one is started.
        /// </summary>
        readonly NetWriter packet = new NetWriter(1264);
        readonly NetReader reader = new NetReader();
        /// <summary>
        /// Recycles the lists recording which reliable pieces a sent packet carried. A list comes
        /// back when its packet is acked or its ring slot is reused.
        /// </summary>
        readonly Stack<List<OutMsg>> listPool = new Stack<List<OutMsg>>();
        readonly Random random = new Random();

        /// <summary>
        /// Starts at 1 because id 0 is NetPeers.Host.
        /// </summary>
        int nextPeerId = 1;
        /// <summary>
        /// Cleared by Stop or Dispose. After that, Send, Flush and Disconnect do nothing and Poll
        /// only drains leftover events.
        /// </summary>
        bool running = true;

        public bool IsHost => host;
        public bool IsRunning => running;
        /// <summary>
        /// 1200 - (15 + 8) = 1177 bytes: the data header plus per-message overhead, so one
        /// unreliable message fits in a single packet.
        /// </summary>
        public int MaxUnreliable => Mtu - (DataHeader + 8);
        public string Description { get; }

        /// <summary>Host only: supplies the blob sent back to LAN discovery probes, or null to stay silent.</summary>
        public Func<byte[]> DiscoveryInfo;

        /// <summary>Hook for tests: drop this fraction of outgoing packets.</summary>
        public double SimulatedLoss;

        /// <summary>
        /// Read from the bound socket, so a client made with port 0 reports the port the OS picked.
        /// </summary>
        public int Port { get; }

        UdpTransport(Socket socket, bool host, int maxPeers, string description)
        {
            this.socket = socket;
            this.host = host;
            this.maxPeers = maxPeers;
            Description = description;
            Port = ((IPEndPoint)socket.LocalEndPoint).Port;
        }

        /// <summary>
        /// Port 0 lets the OS choose. A taken port makes Bind throw SocketException, which Host
        /// catches to try the next one.
        /// </summary>
        static Socket MakeSocket(int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Ignore ICMP port-unreachable; otherwise a vanished peer's send fails the next recv.
            try { socket.IOControl(unchecked((int)0x9800000C), new byte[] { 0 }, null); } catch { }
            socket.ReceiveBufferSize = 1024 * 1024;
            socket.SendBufferSize = 1024 * 1024;
            socket.Bind(new IPEndPoint(IPAddress.Any, port));
            socket.Blocking = false;
            return socket;
        }

        /// <summary>
        /// Tries port, port+1 and so on for PortCount ports, returning the first that binds. With
        /// 27777 taken, the host ends up on 27778 and Description says so.
        /// </summary>
        public static UdpTransport Host(int port, int maxClients)
        {
            SocketException last = null;
            for (int offset = 0; offset < PortCount; offset++)
            {
                try { return new UdpTransport(MakeSocket(port + offset), true, maxClients, $"LAN / direct, port {port + offset}"); }
                catch (SocketException ex) { last = ex; }
            }
            throw new InvalidOperationException($"No free UDP port between {port} and {port + PortCount - 1} ({last?.SocketErrorCode})");
        }

        /// <summary>
        /// Only creates the socket and handshake state. Nothing is sent until the first Poll, which
        /// sends Connect and keeps resending it until answered or timed out.
        /// </summary>
        public static UdpTransport Connect(IPEndPoint endpoint)
        {
            var transport = new UdpTransport(MakeSocket(0), false, 0, $"LAN / direct, {endpoint}")
            {
                serverEndpoint = endpoint,
                connecting = true
            };
            transport.connectNonce = (uint)transport.random.Next(1, int.MaxValue);
            transport.connectStarted = Now;
            transport.lastConnectSent = -1;
            return transport;
        }

        /// <summary>Parse "host" or "host:port", resolving names.</summary>
        public static IPEndPoint ParseEndpoint(string text, int defaultPort = DefaultPort)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) throw new FormatException("Enter an address");

            int port = defaultPort;
            string hostPart = text;
            int colon = text.LastIndexOf(':');
            if (colon > 0 && text.IndexOf(':') == colon)
            {
                if (!int.TryParse(text.Substring(colon + 1), out port) || port <= 0 || port > 65535)
                    throw new FormatException("Bad port number");
                hostPart = text.Substring(0, colon);
            }

            if (IPAddress.TryParse(hostPart, out IPAddress literal))
                return new IPEndPoint(literal, port);

            if (string.Equals(hostPart, "localhost", StringComparison.OrdinalIgnoreCase))
                return new IPEndPoint(IPAddress.Loopback, port);

            try
            {
                // Only IPv4 results are used, matching the InterNetwork socket. A name with none,
                // or a failed lookup, ends in the FormatException below.
                foreach (var address in Dns.GetHostAddresses(hostPart))
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                        return new IPEndPoint(address, port);
            }
            catch (SocketException) { }

            throw new FormatException($"Couldn't find \"{hostPart}\"");
        }

        /// <summary>
        /// Incoming packets are handled first so fresh traffic updates LastHeard before the timeout
        /// scan. The handshake comes next, then timeouts, then all queued events are copied out.
        /// </summary>
        public void Poll(List<NetEvent> events)
        {
            // After Stop the socket is closed, but the Disconnected event it queued still has to
            // reach the caller.
            if (!running) { Drain(events); return; }

            double now = Now;
            Receive(now);

            if (!host && connecting)
            {
                if (now - connectStarted > ConnectTimeoutSeconds)
                {
                    connecting = false;
                    Stop("Couldn't reach the host (check the address and that the host's firewall allows the game)");
                }
                else if (lastConnectSent < 0 || now - lastConnectSent > KeepAliveSeconds)
                {
                    // Repeats use the same nonce, since any datagram may be lost; the host answers
                    // a repeat from the same endpoint with the same Accept.
                    lastConnectSent = now;
                    packet.Clear();
                    packet.U16(Magic);
                    packet.U8((byte)PacketType.Connect);
                    packet.U16(Protocol);
                    packet.U32(connectNonce);
                    SendRaw(serverEndpoint, packet);
                }
            }

            // Collected first because Remove changes byId, which can't happen while it is being
            // enumerated.
            List<Conn> timedOut = null;
            foreach (var conn in byId.Values)
                if (now - conn.LastHeard > TimeoutSeconds) (timedOut ?? (timedOut = new List<Conn>())).Add(conn);
            if (timedOut != null)
            {
                foreach (var conn in timedOut)
                {
                    Remove(conn);
                    // The host reports a timed-out peer as an event. The client's only connection
                    // is the host, so losing it stops the whole transport.
                    if (host) pending.Add(new NetEvent { Kind = NetEventKind.Disconnected, Peer = conn.Id, Reason = "Timed out" });
                    else Stop("Lost the connection to the host");
                }
            }

            Drain(events);
        }

        void Drain(List<NetEvent> events)
        {
            events.AddRange(pending);
            pending.Clear();
        }

        /// <summary>
        /// Unknown peers, and a client without a connection, are ignored without an error.
        /// </summary>
        public void Send(int peer, byte[] data, int offset, int count, Delivery delivery)
        {
            if (!running) return;
            Conn conn;
            if (host)
            {
                if (!byId.TryGetValue(peer, out conn)) return;
            }
            else
            {
                conn = server;
                if (conn == null) return;
            }

            if (delivery == Delivery.Unreliable)
            {
                // Oversized unreliable messages are dropped with a warning rather than fragmented.
                if (count > MaxUnreliable)
                {
                    NetLog.Warn($"[Net] Unreliable message of {count} bytes dropped (max {MaxUnreliable})");
                    return;
                }
                var copy = new byte[count];
                Buffer.BlockCopy(data, offset, copy, 0, count);
                conn.Unreliable.Add(copy);
                return;
            }

            // Each piece gets its own reliable sequence, and More is set on all but the last. For
            // 2500 bytes: pieces of 1024, 1024 and 452 with More true, true, false. Because this
            // is a do-while, a zero-length message still queues one empty piece.
            int sent = 0;
            do
            {
                int chunk = Math.Min(FragmentSize, count - sent);
                var piece = new byte[chunk];
                Buffer.BlockCopy(data, offset + sent, piece, 0, chunk);
                sent += chunk;
                conn.Unacked.Add(new OutMsg { Seq = conn.NextSendSeq++, Data = piece, More = sent < count });
            } while (sent < count);
        }

        public void Flush()
        {
            if (!running) return;
            double now = Now;
            foreach (var conn in byId.Values) FlushConn(conn, now);
        }

        /// <summary>
        /// No Disconnected event is queued for a disconnect the caller asks for. On the client,
        /// Stop(null) also ends the transport without one.
        /// </summary>
        public void Disconnect(int peer, string reason)
        {
            if (!running) return;
            if (host)
            {
                if (byId.TryGetValue(peer, out var conn))
                {
                    SendBye(conn, reason);
                    Remove(conn);
                }
            }
            else
            {
                if (server != null) SendBye(server, reason);
                Stop(null);
            }
        }

        /// <summary>
        /// Returns -1 until a first ack gives a sample; after that, the smoothed RTT in whole
        /// milliseconds.
        /// </summary>
        public int RoundTripMs(int peer)
        {
            Conn conn;
            if (host) { if (!byId.TryGetValue(peer, out conn)) return -1; }
            else conn = server;
            if (conn == null || !conn.RttKnown) return -1;
            return (int)Math.Round(conn.Rtt * 1000);
        }

        /// <summary>
        /// Bye goes out only while running, since after Stop the socket is already closed. No
        /// events are queued here.
        /// </summary>
        public void Dispose()
        {
            if (running)
            {
                foreach (var conn in byId.Values) SendBye(conn, host ? "The host closed the game" : "Left");
                running = false;
            }
            try { socket.Close(); } catch { }
            byId.Clear();
            byEndpoint.Clear();
        }

        /// <summary>
        /// Only the first call has effect. Only the client queues a reason, and a null reason
        /// queues nothing.
        /// </summary>
        void Stop(string reason)
        {
            if (!running) return;
            running = false;
            if (!host && reason != null)
                pending.Add(new NetEvent { Kind = NetEventKind.Disconnected, Peer = 0, Reason = reason });
            try { socket.Close(); } catch { }
        }

        /// <summary>
        /// Shared by Bye handling, timeouts and Disconnect. Clearing server turns later client
        /// Sends into no-ops.
        /// </summary>
        void Remove(Conn c)
        {
            byId.Remove(c.Id);
            if (c.Remote != null) byEndpoint.Remove(c.Remote);
            if (c == server) server = null;
        }

        /// <summary>
        /// Bye is never acknowledged and the connection is dropped right after, so it is sent three
        /// times.
        /// </summary>
        void SendBye(Conn c, string reason)
        {
            packet.Clear();
            packet.U16(Magic);
            packet.U8((byte)PacketType.Bye);
            packet.U32(c.Token);
            packet.Str(reason ?? "");
            for (int i = 0; i < 3; i++) SendRaw(c.Remote, packet);
        }

        /// <summary>
        /// SimulatedLoss discards a fraction of every packet type before it reaches the socket. A
        /// WouldBlock send just loses that datagram.
        /// </summary>
        void SendRaw(EndPoint to, NetWriter w)
        {
            if (SimulatedLoss > 0 && random.NextDouble() < SimulatedLoss) return;
            try { socket.SendTo(w.Buffer, 0, w.Length, SocketFlags.None, to); }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode != SocketError.WouldBlock)
                    NetLog.Warn($"[Net] Send to {to} failed: {ex.SocketErrorCode}");
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Reads at most 4096 datagrams per Poll; any rest wait for the next Poll.
        /// </summary>
        void Receive(double now)
        {
            for (int received = 0; received < 4096; received++)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    if (socket.Available <= 0) break;
                    length = socket.ReceiveFrom(receiveBuffer, ref from);
                }
                catch (SocketException ex)
                {
                    if (ex.SocketErrorCode == SocketError.WouldBlock) break;
                    // ICMP port-unreachable from a vanished peer surfaces here; just ignore it
                    if (ex.SocketErrorCode == SocketError.ConnectionReset || ex.SocketErrorCode == SocketError.MessageSize) continue;
                    NetLog.Warn($"[Net] Receive failed: {ex.SocketErrorCode}");
                    break;
                }
                catch (ObjectDisposedException) { break; }

                // Too short to hold the magic and type byte.
                if (length < 3) continue;
                Handle((IPEndPoint)from, length, now);
                // Handle can Stop the transport on a Reject or a host Bye, which closes the
                // socket.
                if (!running) return;
            }
        }

        /// <summary>
        /// Each case reads its own fields after the magic and type. Data and Bye are taken only
        /// from a known endpoint carrying that connection's token.
        /// </summary>
        void Handle(IPEndPoint from, int length, double now)
        {
            reader.Reset(receiveBuffer, 0, length);
            if (reader.U16() != Magic) return;
            var type = (PacketType)reader.U8();

            switch (type)
            {
                case PacketType.Discover:
                    // Probes are answered from any address, echoing their nonce so LanDiscovery
                    // can match the reply to its own request.
                    if (host && DiscoveryInfo != null)
                    {
                        uint nonce = reader.U32();
                        byte[] info;
                        try { info = DiscoveryInfo(); }
                        catch (Exception ex) { NetLog.Warn("[Net] Discovery info failed: " + ex.Message); break; }
                        if (info == null) return;
                        packet.Clear();
                        packet.U16(Magic);
                        packet.U8((byte)PacketType.DiscoverReply);
                        packet.U32(nonce);
                        packet.Blob(info, 0, info.Length);
                        SendRaw(from, packet);
                    }
                    break;

                case PacketType.Connect:
                    if (host) HandleConnect(from, now);
                    break;

                case PacketType.Accept:
                    // Accepted only from the dialed endpoint, while still handshaking, with our
                    // nonce. Later Accepts are ignored because connecting is then false.
                    if (!host && connecting && from.Equals(serverEndpoint))
                    {
                        uint nonce = reader.U32();
                        uint token = reader.U32();
                        reader.U8(); // our id (the host's counter, for diagnostics)
                        if (reader.Failed || nonce != connectNonce) break;
                        connecting = false;
                        // Setting LastSent to now makes FlushConn's keep-alive count from the
                        // handshake.
                        server = new Conn { Id = NetPeers.Host, Remote = from, Token = token, LastHeard = now, LastSent = now };
                        byId[NetPeers.Host] = server;
                        byEndpoint[from] = server;
                        pending.Add(new NetEvent { Kind = NetEventKind.Connected, Peer = NetPeers.Host });
                    }
                    break;

                case PacketType.Reject:
                    if (!host && connecting && from.Equals(serverEndpoint))
                    {
                        uint nonce = reader.U32();
                        string why = reader.Str(512);
                        if (nonce != connectNonce) break;
                        connecting = false;
                        Stop(string.IsNullOrEmpty(why) ? "The host refused the connection" : why);
                    }
                    break;

                case PacketType.Bye:
                    if (!byEndpoint.TryGetValue(from, out var byeConn)) break;
                    // A Bye without the connection's token is ignored.
                    if (reader.U32() != byeConn.Token) break;
                    string reason = reader.Str(512);
                    Remove(byeConn);
                    if (host) pending.Add(new NetEvent { Kind = NetEventKind.Disconnected, Peer = byeConn.Id, Reason = string.IsNullOrEmpty(reason) ? "Left" : reason });
                    else Stop(string.IsNullOrEmpty(reason) ? "The host closed the game" : reason);
                    break;

                case PacketType.Data:
                    if (!byEndpoint.TryGetValue(from, out var dataConn)) break;
                    if (reader.U32() != dataConn.Token) break;
                    HandleData(dataConn, now);
                    break;
            }
        }

        /// <summary>
        /// A version mismatch or a full game gets a Reject echoing the nonce, and nothing is
        /// created. A new endpoint gets a Conn with a random nonzero token and a Connected event. A
        /// repeat Connect with the same nonce just gets the same Accept again.
        /// </summary>
        void HandleConnect(IPEndPoint from, double now)
        {
            ushort protocol = reader.U16();
            uint nonce = reader.U32();
            if (reader.Failed) return;

            packet.Clear();
            if (protocol != Protocol)
            {
                packet.U16(Magic);
                packet.U8((byte)PacketType.Reject);
                packet.U32(nonce);
                packet.Str("That game is running a different version");
                SendRaw(from, packet);
                return;
            }

            if (!byEndpoint.TryGetValue(from, out var conn))
            {
                if (byId.Count >= maxPeers)
                {
                    packet.U16(Magic);
                    packet.U8((byte)PacketType.Reject);
                    packet.U32(nonce);
                    packet.Str("That game is full");
                    SendRaw(from, packet);
                    return;
                }
                conn = new Conn
                {
                    Id = nextPeerId++,
                    Remote = @from,
                    Token = (uint)random.Next(1, int.MaxValue),
                    LastHeard = now,
                    LastSent = now,
                    AcceptNonce = nonce
                };
                byId[conn.Id] = conn;
                byEndpoint[@from] = conn;
                pending.Add(new NetEvent { Kind = NetEventKind.Connected, Peer = conn.Id });
            }
            else if (conn.AcceptNonce != nonce)
            {
                return; // stale handshake from an older attempt
            }

            conn.LastHeard = now;
            packet.Clear();
            packet.U16(Magic);
            packet.U8((byte)PacketType.Accept);
            packet.U32(nonce);
            packet.U32(conn.Token);
            // Only one byte goes on the wire, so ids above 255 are sent as 255. The client reads
            // it and discards it.
            packet.U8((byte)Math.Min(255, conn.Id));
            SendRaw(@from, packet);
        }

        // ---------------- reliability ----------------

        static bool SeqNewer(ushort a, ushort b) => a != b && (ushort)(a - b) < 32768;

        /// <summary>
        /// Updates what we have received (for our next acks), applies the far side's acks to our
        /// sent packets, then handles each message the packet holds.
        /// </summary>
        void HandleData(Conn c, double now)
        {
            ushort seq = reader.U16();
            ushort ack = reader.U16();
            uint ackBits = reader.U32();
            if (reader.Failed) return;

            // Any valid Data packet, even an empty keep-alive, resets the timeout.
            c.LastHeard = now;

            // ack bookkeeping
            if (!c.HeardAny)
            {
                c.HeardAny = true;
                c.RemoteSeq = seq;
                c.RemoteBits = 0;
            }
            else if (SeqNewer(seq, c.RemoteSeq))
            {
                // Bit b stands for packet RemoteSeq - 1 - b. Example: RemoteSeq 10 with bit 0 set
                // (9 heard), then 13 arrives. skipped is 3 and bits become 0b1000 | 0b100, so bit
                // 2 marks 10 and bit 3 marks 9. At exactly 32 only the old RemoteSeq survives, in
                // bit 31; beyond that all bits clear.
                int skipped = (ushort)(seq - c.RemoteSeq);
                c.RemoteBits = skipped > 32 ? 0
                             : skipped == 32 ? 0x8000_0000u
                             : (c.RemoteBits << skipped) | (1u << (skipped - 1));
                c.RemoteSeq = seq;
            }
            else
            {
                // A late packet inside the 32-packet window sets its own bit; RemoteSeq 13 and seq
                // 11 give delta 2 and bit 1.
                int delta = (ushort)(c.RemoteSeq - seq);
                if (delta >= 1 && delta <= 32) c.RemoteBits |= 1u << (delta - 1);
            }

            // Packet sequences skip 0, so ack 0 comes from a side that has heard nothing yet and
            // carries no acks.
            if (ack != 0)
            {
                Acked(c, ack, now);
                // Bit b confirms packet ack - 1 - b, so one packet confirms up to 33 recent
                // packets and a lost ack is covered by later ones.
                for (int b = 0; b < 32; b++)
                    if ((ackBits & (1u << b)) != 0) Acked(c, (ushort)(ack - 1 - b), now);
            }

            // messages
            while (!reader.AtEnd)
            {
                byte flags = reader.U8();
                ushort msgSeq = (flags & FlagReliable) != 0 ? reader.U16() : (ushort)0;
                var data = reader.Blob(Mtu);
                if (reader.Failed) break;

                // Unreliable messages go straight to the caller in arrival order.
                if ((flags & FlagReliable) == 0)
                {
                    pending.Add(new NetEvent { Kind = NetEventKind.Data, Peer = c.Id, Data = data });
                    continue;
                }

                bool more = (flags & FlagMore) != 0;
                // An in-order piece is delivered, followed by any held-back pieces that now follow
                // without a gap.
                if (msgSeq == c.NextRecvSeq)
                {
                    Deliver(c, data, more);
                    c.NextRecvSeq++;
                    while (c.Early.TryGetValue(c.NextRecvSeq, out var early))
                    {
                        c.Early.Remove(c.NextRecvSeq);
                        Deliver(c, early.data, early.more);
                        c.NextRecvSeq++;
                    }
                }
                else if (SeqNewer(msgSeq, c.NextRecvSeq) && (ushort)(msgSeq - c.NextRecvSeq) < 16384 && !c.Early.ContainsKey(msgSeq))
                {
                    // Pieces ahead of the expected one are held, but only within 16384 sequences,
                    // so wrapped old numbers aren't taken as new. Older pieces were already
                    // delivered and are dropped, though their packet is still acked.
                    c.Early[msgSeq] = (data, more);
                }
                // messages already delivered just dupe-ack; nothing to do
            }
        }

        /// <summary>
        /// Pieces with More set wait in Partial and are joined in order when the last arrives; 1024
        /// + 1024 + 452 bytes become one 2500-byte Data event.
        /// </summary>
        void Deliver(Conn c, byte[] data, bool more)
        {
            if (more)
            {
                c.Partial.Add(data);
                return;
            }
            if (c.Partial.Count > 0)
            {
                int total = data.Length;
                foreach (var part in c.Partial) total += part.Length;
                var joined = new byte[total];
                int at = 0;
                foreach (var part in c.Partial) { Buffer.BlockCopy(part, 0, joined, at, part.Length); at += part.Length; }
                Buffer.BlockCopy(data, 0, joined, at, data.Length);
                c.Partial.Clear();
                data = joined;
            }
            pending.Add(new NetEvent { Kind = NetEventKind.Data, Peer = c.Id, Data = data });
        }

        /// <summary>
        /// The slot must still hold this exact packet sequence; a slot already acked or reused by a
        /// newer packet is ignored. A match marks every reliable piece the packet carried, so
        /// FlushConn drops them next time.
        /// </summary>
        void Acked(Conn c, ushort seq, double now)
        {
            ref var sent = ref c.Sent[seq % c.Sent.Length];
            if (!sent.Valid || sent.Seq != seq) return;
            sent.Valid = false;

            // The first sample sets Rtt; later samples move it 1/8 of the way. For example, 0.10
            // with a 0.18 sample gives 0.11.
            double sample = now - sent.Time;
            if (!c.RttKnown) { c.Rtt = sample; c.RttKnown = true; }
            else c.Rtt += (sample - c.Rtt) * 0.125;

            if (sent.Reliable != null)
            {
                foreach (var message in sent.Reliable) message.Acked = true;
                sent.Reliable.Clear();
                listPool.Push(sent.Reliable);
                sent.Reliable = null;
            }
        }

        /// <summary>
        /// A reliable piece awaiting acknowledgement. A LastSent of -1 makes FlushConn send it at
        /// once.
        /// </summary>
        sealed class OutMsg
        {
            public ushort Seq;
            public byte[] Data;
            public bool More;
            public bool Acked;
            public double LastSent = -1;
        }

        /// <summary>
        /// What FlushConn records per sent packet: its sequence, its send time for RTT, and the
        /// reliable pieces it carried.
        /// </summary>
        struct SentPacket
        {
            public bool Valid;
            public ushort Seq;
            public double Time;
            public List<OutMsg> Reliable;
        }

        sealed class Conn
        {
            public int Id;
            public IPEndPoint Remote;
            public uint Token;
            public double LastHeard, LastSent;

            public bool HeardAny;
            /// <summary>
            /// Newest packet sequence received, plus a mask of the 32 before it, echoed as ack and
            /// ackbits in each Data packet.
            /// </summary>
            public ushort RemoteSeq;
            public uint RemoteBits;

            /// <summary>
            /// Reliable message sequences, separate from packet sequences and wrapping at 65536.
            /// </summary>
            public ushort NextSendSeq;
            public ushort NextRecvSeq;
            public ushort PacketSeq = 1;

            /// <summary>
            /// Ring indexed by packet sequence modulo 512. A packet unacked after 512 more loses
            /// its slot, and its pieces are resent by timer instead.
            /// </summary>
            public readonly SentPacket[] Sent = new SentPacket[512];
            public readonly List<OutMsg> Unacked = new List<OutMsg>();
            public readonly List<byte[]> Unreliable = new List<byte[]>();
            /// <summary>
            /// Out-of-order reliable pieces keyed by message sequence, waiting for the gap before
            /// them to fill.
            /// </summary>
            public readonly Dictionary<ushort, (byte[] data, bool more)> Early = new Dictionary<ushort, (byte[], bool)>();
            public readonly List<byte[]> Partial = new List<byte[]>();

            /// <summary>
            /// Starting guess for resend timing until the first ack replaces it.
            /// </summary>
            public double Rtt = 0.15;
            public bool RttKnown;
            /// <summary>
            /// Nonce of the Connect that created this connection, letting HandleConnect tell a
            /// retry from a newer attempt.
            /// </summary>
            public uint AcceptNonce;
        }

        void FlushConn(Conn c, double now)
        {
            // forget what they've confirmed
            c.Unacked.RemoveAll(m => m.Acked);

            // A piece is resent after this long without an ack: 0.215 s with the starting Rtt of
            // 0.15, and never under 0.05 s.
            double resendDelay = Math.Max(0.05, c.Rtt * 1.3 + 0.02);
            // Reduced only as each packet closes. Once it reaches zero, no more reliable pieces
            // are added this flush, while unreliable messages still go.
            int budget = FlushByteBudget;
            bool open = false;
            List<OutMsg> carried = null;
            bool sentAny = false;

            // Writes the header with our current acks and starts a fresh carried list.
            void Begin()
            {
                packet.Clear();
                packet.U16(Magic);
                packet.U8((byte)PacketType.Data);
                packet.U32(c.Token);
                packet.U16(c.PacketSeq);
                packet.U16(c.RemoteSeq);
                packet.U32(c.RemoteBits);
                open = true;
                carried = null;
            }

            // Records the packet in the Sent ring before sending so its ack can find it, pooling
            // the list of any older packet in that slot, then advances PacketSeq past 0.
            void End()
            {
                if (!open) return;
                ref var slot = ref c.Sent[c.PacketSeq % c.Sent.Length];
                if (slot.Reliable != null) { slot.Reliable.Clear(); listPool.Push(slot.Reliable); }
                slot = new SentPacket { Valid = true, Seq = c.PacketSeq, Time = now, Reliable = carried };
                if (++c.PacketSeq == 0) c.PacketSeq = 1;
                budget -= packet.Length;
                SendRaw(c.Remote, packet);
                c.LastSent = now;
                sentAny = true;
                open = false;
            }

            // Unacked keeps send order, so the oldest due pieces go first.
            foreach (var message in c.Unacked)
            {
                if (budget <= 0) break;
                if (message.LastSent >= 0 && now - message.LastSent < resendDelay) continue;
                // Only when a packet is already open is the size checked against Mtu.
                int size = 8 + message.Data.Length;
                if (!open) Begin();
                else if (packet.Length + size > Mtu) { End(); Begin(); }
                packet.U8((byte)(FlagReliable | (message.More ? FlagMore : 0)));
                packet.U16(message.Seq);
                packet.Blob(message.Data, 0, message.Data.Length);
                message.LastSent = now;
                (carried ??= listPool.Count > 0 ? listPool.Pop() : new List<OutMsg>()).Add(message);
            }

            // Unreliable messages go out once and are forgotten, whether or not their packet
            // arrives.
            foreach (var data in c.Unreliable)
            {
                int size = 6 + data.Length;
                if (!open) Begin();
                else if (packet.Length + size > Mtu) { End(); Begin(); }
                packet.U8(0);
                packet.Blob(data, 0, data.Length);
            }
            c.Unreliable.Clear();

            if (open) End();
            // A packet with no messages still carries acks and refreshes the far side's LastHeard,
            // keeping an idle link under TimeoutSeconds.
            if (!sentAny && now - c.LastSent > KeepAliveSeconds) { Begin(); End(); }
        }
    }
}
