using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using VelraLia.Net;
using VelraLia.Net.Ugs;
using Xunit;

namespace BrateNo.Tests.Online
{
    /// <summary>
    /// The online back end (003's UgsBackend and UtpTransport) on the Unity Gaming Services stand-in: sessions in a
    /// registry folder of the test's own, the relay as UDP on 127.0.0.1.
    /// </summary>
    public class UgsOnlineTests
    {
        [LoopbackOnlyFact]
        public async Task TwoBackEndsHostBrowseJoinByCodeTalkSeeTheListingChangeAndLeave()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ugs-standin-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UGS_STANDIN_DIR", dir);
            INetTransport host = null, guest = null;
            try
            {
                var hostSide = new UgsBackend();
                var guestSide = new UgsBackend();
                var version = "test|" + Guid.NewGuid().ToString("N").Substring(0, 8);

                host = await hostSide.HostAsync(new HostSettings { Name = "UGS test", HostName = "Hosty", Version = version, MaxPlayers = 4 });
                Assert.Null(hostSide.Problem);
                Assert.True(host.IsHost);
                Assert.Equal("Online (Unity Relay)", host.Description);
                var code = hostSide.InviteCode;
                Assert.Matches("^[A-Z0-9]{6}$", code);

                // browse: the game is listed with its public properties, and only for its own version
                var game = Assert.Single(await guestSide.BrowseAsync(version));
                Assert.Equal(("online", "UGS test", "Hosty", version, "In the lobby", 1, 4), (game.Backend, game.Name, game.Host, game.Version, game.Status, game.Players, game.MaxPlayers));
                Assert.False(game.Locked);
                Assert.False(game.InProgress);
                Assert.Empty(await guestSide.BrowseAsync("another version"));

                // a code nobody has
                var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => guestSide.JoinCodeAsync("N0PE10"));
                Assert.Equal("No game found with that code. Check it and try again.", wrong.Message);

                // join by the code, typed in lower case; the host's transport must be pumped for the join to finish
                var hostEvents = new List<NetEvent>();
                var guestEvents = new List<NetEvent>();
                var joining = guestSide.JoinCodeAsync(code.ToLowerInvariant());
                await Pump(host, null, hostEvents, guestEvents, () => joining.IsCompleted);
                guest = await joining;
                Assert.False(guest.IsHost);
                await Pump(host, guest, hostEvents, guestEvents, () => hostEvents.Exists(e => e.Kind == NetEventKind.Connected) && guestEvents.Exists(e => e.Kind == NetEventKind.Connected));
                int peer = hostEvents.Find(e => e.Kind == NetEventKind.Connected).Peer;
                Assert.Equal(NetPeers.Host, guestEvents.Find(e => e.Kind == NetEventKind.Connected).Peer);

                // host -> guest: a reliable message of many packets and an unreliable one
                var big = new byte[40000];
                for (int i = 0; i < big.Length; i++) big[i] = (byte)(i * 31 + 7);
                hostEvents.Clear(); guestEvents.Clear();
                host.Send(peer, big, 0, big.Length, Delivery.Reliable);
                host.Send(peer, new byte[] { 1, 2, 3 }, 0, 3, Delivery.Unreliable);
                host.Flush();
                await Pump(host, guest, hostEvents, guestEvents, () => guestEvents.FindAll(e => e.Kind == NetEventKind.Data).Count >= 2);
                var got = guestEvents.FindAll(e => e.Kind == NetEventKind.Data);
                Assert.Contains(got, e => e.Peer == NetPeers.Host && e.Data.AsSpan().SequenceEqual(big));
                Assert.Contains(got, e => e.Peer == NetPeers.Host && e.Data.AsSpan().SequenceEqual(new byte[] { 1, 2, 3 }));

                // guest -> host
                hostEvents.Clear(); guestEvents.Clear();
                guest.Send(NetPeers.Host, new byte[] { 9, 8, 7, 6 }, 1, 3, Delivery.Reliable);
                guest.Send(NetPeers.Host, new byte[] { 42 }, 0, 1, Delivery.Unreliable);
                guest.Flush();
                await Pump(host, guest, hostEvents, guestEvents, () => hostEvents.FindAll(e => e.Kind == NetEventKind.Data).Count >= 2);
                got = hostEvents.FindAll(e => e.Kind == NetEventKind.Data);
                Assert.Contains(got, e => e.Peer == peer && e.Data.AsSpan().SequenceEqual(new byte[] { 8, 7, 6 }));
                Assert.Contains(got, e => e.Peer == peer && e.Data.AsSpan().SequenceEqual(new byte[] { 42 }));

                // the host's game starts: the listing follows after UgsBackend's coalescing delay
                hostSide.UpdateListing(2, true, "Stage 1");
                GameListing started = null;
                var clock = Stopwatch.StartNew();
                while (started == null)
                {
                    Assert.True(clock.Elapsed.TotalSeconds < 15, "the listing never showed the started game");
                    await Pump(host, guest, hostEvents, guestEvents, null, 0.25);
                    var now = await guestSide.BrowseAsync(version);
                    if (now.Count == 1 && now[0].InProgress && now[0].Status == "Stage 1") started = now[0];
                }
                Assert.Equal(2, started.Players);

                // a third player can't join a started game
                var late = await Assert.ThrowsAsync<InvalidOperationException>(() => new UgsBackend().JoinAsync(started));
                Assert.Equal("That game has already started.", late.Message);

                // the guest leaves: the host sees it go, and the listing has one player again
                hostEvents.Clear();
                await guestSide.LeaveAsync();
                Assert.False(guest.IsRunning);
                await Pump(host, null, hostEvents, guestEvents, () => hostEvents.Exists(e => e.Kind == NetEventKind.Disconnected));
                var left = hostEvents.Find(e => e.Kind == NetEventKind.Disconnected);
                Assert.Equal((peer, "Left"), (left.Peer, left.Reason));
                Assert.Equal(1, Assert.Single(await guestSide.BrowseAsync(version)).Players);

                // the host leaves: the session is gone
                await hostSide.LeaveAsync();
                Assert.False(host.IsRunning);
                Assert.Null(hostSide.InviteCode);
                Assert.Empty(await guestSide.BrowseAsync(version));
                Assert.Empty(Directory.GetFiles(dir, "*.json"));
            }
            finally
            {
                host?.Dispose();
                guest?.Dispose();
                Environment.SetEnvironmentVariable("UGS_STANDIN_DIR", null);
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        /// <summary>Polls and flushes both transports (the guest's may be null) until done, or for the given seconds when done is null.</summary>
        static async Task Pump(INetTransport host, INetTransport guest, List<NetEvent> hostEvents, List<NetEvent> guestEvents, Func<bool> done, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (done == null ? clock.Elapsed.TotalSeconds < seconds : !done())
            {
                Assert.True(done == null || clock.Elapsed.TotalSeconds < seconds, "timed out pumping the transports");
                host.Poll(hostEvents); host.Flush();
                if (guest != null) { guest.Poll(guestEvents); guest.Flush(); }
                await Task.Delay(5);
            }
        }
    }
}
