/*
 * Checks the co-op wire layer. Every NetWriter field kind is written and then read back in the
 * same order by NetReader. A UDP host and client on loopback connect, pass reliable and unreliable
 * data, and disconnect, with both transports driven from one thread through Pump.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using VelraLia.Net;
using Xunit;

namespace BrateNo.Tests.Net
{
    public class NetWireTests
    {
        [Fact]
        public void WriterAndReaderRoundTripEveryFieldKind_AndAShortReadFails()
        {
            var w = new NetWriter(4);
            w.U8(200); w.Bool(true); w.I8(-5); w.U16(65000); w.I16(-1234); w.U24(0xABCDEF); w.U32(0xDEADBEEF);
            w.I32(-77777); w.F32(3.25f); w.VarU(300); w.VarI(-300); w.Str("héllo"); w.Blob(new byte[] { 1, 2, 3 }, 0, 3);
            w.Quantize(2.5f, 100f); w.Unit(0.5f); w.Angle(-90f);
            var r = new NetReader(w.ToArray());
            Assert.Equal(200, r.U8()); Assert.True(r.Bool()); Assert.Equal(-5, r.I8()); Assert.Equal(65000, r.U16());
            Assert.Equal(-1234, r.I16()); Assert.Equal(0xABCDEFu, r.U24()); Assert.Equal(0xDEADBEEFu, r.U32());
            Assert.Equal(-77777, r.I32()); Assert.Equal(3.25f, r.F32()); Assert.Equal(300u, r.VarU()); Assert.Equal(-300, r.VarI());
            Assert.Equal("héllo", r.Str()); Assert.Equal(new byte[] { 1, 2, 3 }, r.Blob());
            // The last three come back transformed: Dequantize(100f) returns the 2.5 that Quantize
            // took with the same 100, Unit(0.5f) reads back as 128/255 (0.5 × 255 = 127.5 lands on
            // 128), and Angle(-90f) reads back as 270, the same heading.
            Assert.Equal(2.5f, r.Dequantize(100f)); Assert.Equal(128 / 255f, r.Unit()); Assert.Equal(270f, r.Angle());
            Assert.True(r.AtEnd); Assert.False(r.Failed);

            // Two bytes can't hold a U32. The reader sets Failed rather than throwing, so a
            // truncated packet is detected after reading.
            var shortRead = new NetReader(new byte[] { 1, 2 });
            shortRead.U32();
            Assert.True(shortRead.Failed);
        }

        [LoopbackOnlyFact]
        public void UdpHostAndClientOnLoopbackExchangeFragmentedReliableAndUnreliable_ThenHostSeesDisconnect()
        {
            using var host = UdpTransport.Host(40100, 4);
            using var client = UdpTransport.Connect(new IPEndPoint(IPAddress.Loopback, host.Port));
            var hostEvents = new List<NetEvent>();
            var clientEvents = new List<NetEvent>();
            int peer = -1;
            Pump(host, client, hostEvents, clientEvents, () => peer >= 0 && clientEvents.Exists(e => e.Kind == NetEventKind.Connected),
                e => { if (e.Kind == NetEventKind.Connected) peer = e.Peer; });

            // The message is three times MaxUnreliable plus 17 bytes, so the reliable send must be
            // split and reassembled. The i * 7 pattern makes the byte comparison catch pieces put
            // back in the wrong order.
            var big = new byte[host.MaxUnreliable * 3 + 17];
            for (int i = 0; i < big.Length; i++) big[i] = (byte)(i * 7);
            host.Send(peer, big, 0, big.Length, Delivery.Reliable);
            host.Send(peer, new byte[] { 9, 8, 7 }, 0, 3, Delivery.Unreliable);
            host.Flush();
            // The connection events are dropped so that the next wait looks only at data.
            clientEvents.Clear();
            Pump(host, client, hostEvents, clientEvents,
                () => clientEvents.Exists(e => e.Kind == NetEventKind.Data && e.Data.Length == big.Length)
                   && clientEvents.Exists(e => e.Kind == NetEventKind.Data && e.Data.Length == 3), null);
            Assert.Equal(big, clientEvents.Find(e => e.Kind == NetEventKind.Data && e.Data.Length == big.Length).Data);
            Assert.Equal(new byte[] { 9, 8, 7 }, clientEvents.Find(e => e.Kind == NetEventKind.Data && e.Data.Length == 3).Data);

            client.Disconnect(NetPeers.Host, "bye");
            hostEvents.Clear();
            Pump(host, client, hostEvents, clientEvents, () => hostEvents.Exists(e => e.Kind == NetEventKind.Disconnected && e.Peer == peer), null);
        }

        /// <summary>
        /// Each round polls the host and passes its new events to onHost, then polls the client,
        /// flushes both and sleeps 5 ms. The condition is tested before every round, and 10 seconds
        /// without it fails the test.
        /// </summary>
        static void Pump(UdpTransport host, UdpTransport client, List<NetEvent> hostEvents, List<NetEvent> clientEvents,
            Func<bool> until, Action<NetEvent> onHost)
        {
            var clock = Stopwatch.StartNew();
            var batch = new List<NetEvent>();
            while (!until())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out");
                batch.Clear(); host.Poll(batch); hostEvents.AddRange(batch);
                if (onHost != null) batch.ForEach(onHost);
                batch.Clear(); client.Poll(batch); clientEvents.AddRange(batch);
                host.Flush(); client.Flush();
                Thread.Sleep(5);
            }
        }
    }
}
