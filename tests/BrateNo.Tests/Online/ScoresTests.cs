/*
 * Runs the game's player loop on a background thread against a local LeaderboardServer, posts a
 * solo run and a co-op run, then checks the world boards, their mode filters and one row's
 * loadout. The start hook captures the loop's synchronization context, and OnLoop runs game calls
 * through it while the test thread waits and asserts. The environment variables changed for the
 * test are restored in finally, where the loop is also told to quit.
 */
using System;
using System.Threading;
using BrateNo;
using ScoreServer;
using UnityEngine;
using Xunit;

namespace BrateNo.Tests.Online
{
    /// <summary>Tests that run the Unity stand-in's player loop (the bot job's in a child process); they run one at a time, after the parallel ones.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class PlayerLoopCollection
    {
        public const string Name = "player loop";
    }

    [Collection(PlayerLoopCollection.Name)]
    public class ScoresTests
    {
        /// <summary>
        /// These are set once by LoopStarted on the loop thread and read by the test thread, which
        /// first waits on looping so that they are filled before use.
        /// </summary>
        static SynchronizationContext mainThread;
        static int mainThreadId;
        static readonly ManualResetEventSlim looping = new ManualResetEventSlim(false);

        // The test hands this assembly to the player loop as its game assembly, so this start hook runs on the
        // loop's thread: its context is where the game's code and the requests' completions run.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void LoopStarted()
        {
            mainThread = SynchronizationContext.Current;
            mainThreadId = Environment.CurrentManagedThreadId;
            looping.Set();
        }

        /// <summary>
        /// Send blocks until the action has run on the loop thread, so any value it assigns is
        /// visible when OnLoop returns.
        /// </summary>
        static void OnLoop(Action action) => mainThread.Send(_ => action(), null);

        /// <summary>
        /// Starts the request on the loop thread, then waits on the test thread up to 30 s for the
        /// callback. It requires that the callback came back on the loop thread, and returns
        /// whatever boards it delivered.
        /// </summary>
        static OnlineScores.WorldBoards Fetch(int mode)
        {
            OnlineScores.WorldBoards got = null;
            int calledOn = -1;
            using var done = new ManualResetEventSlim(false);
            OnLoop(() => OnlineScores.Fetch(mode, boards =>
            {
                got = boards;
                calledOn = Environment.CurrentManagedThreadId;
                done.Set();
            }));
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "no answer to Fetch(" + mode + ")");
            Assert.Equal(mainThreadId, calledOn);
            return got;
        }

        [Fact]
        public void PostedRunsComeBackOnTheWorldBoards_AndALoadoutIsFetchedById()
        {
            // A fresh folder per run holds both the config and the server's store, so nothing from
            // earlier runs or the user's own config is seen. The previous variable values are kept
            // for restoring.
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brateno-scores-" + Guid.NewGuid().ToString("N"));
            string configBefore = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(root, "config"));
            string hostsBefore = Environment.GetEnvironmentVariable("STANDIN_EXAMPLE_HOSTS_URL");
            using var server = LeaderboardServer.Start(System.IO.Path.Combine(root, "store"));
            Environment.SetEnvironmentVariable("STANDIN_EXAMPLE_HOSTS_URL", server.Url);

            int exit = -1;
            // The loop runs on a background thread, so a loop that never quits can't keep the test
            // process alive. exit stays -1 unless Run returns.
            var loop = new Thread(() => exit = PlayerLoopHost.Run(new[] { typeof(ScoresTests).Assembly }, new string[0]))
            {
                IsBackground = true, Name = "player loop"
            };
            loop.Start();
            try
            {
                Assert.True(looping.Wait(TimeSpan.FromSeconds(30)), "the player loop did not start");

                // The posting gates, met as a player's build meets them: track.txt beside the build (the test
                // project copies one saying "test"), posting on in the settings, no bot, no -batchmode.
                Assert.Equal("test", BuildInfo.Track);
                Assert.True(OnlineScores.BuildPosts);
                OnLoop(() => GameSettings.PostScores = true);
                Assert.False(BotInput.Active);
                Assert.False(Application.isBatchMode);

                string today = DailyRun.Today;
                var solo = new RunRecord
                {
                    Id = "solo-" + Guid.NewGuid().ToString("N"), CharacterName = "Rope Boy", Seconds = 612.5f, Kills = 340,
                    Gold = 1200, Level = 14, Stage = 2, Difficulty = 1, Players = 1, Daily = today,
                    Loadout = new RunLoadout
                    {
                        Ability = "Questionable Grappling Hook", AbilityLevel = 3, MaxHealth = 150f, Chests = 4,
                        Stats = { new RunLoadout.Stat { Type = (int)StatType.MaxHealth, Value = 150f, Base = 100f } }
                    }
                };
                var coop = new RunRecord
                {
                    Id = "coop-" + Guid.NewGuid().ToString("N"), CharacterName = "Rope Boy", Seconds = 900f, Kills = 100,
                    Gold = 5000, Level = 9, Stage = 3, Difficulty = 2, Players = 2, Won = true
                };
                OnLoop(() => { OnlineScores.Submit(solo); OnlineScores.Submit(coop); });

                // The posts go one after the other; the boards list both once both have landed.
                OnlineScores.WorldBoards all = null;
                // Polls the overall board every 100 ms for up to 30 s. If the deadline passes, the
                // assertions below fail on whatever was last fetched.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                do
                {
                    all = Fetch(0);
                    if (all != null && all.Runs >= 2) break;
                    Thread.Sleep(100);
                } while (DateTime.UtcNow < deadline);

                Assert.NotNull(all);
                Assert.True(all.Available);
                Assert.Equal(BuildInfo.Version, all.Version);
                Assert.Equal(2, all.Runs);
                // Both runs came from this one client, so two runs count as one player.
                Assert.Equal(1, all.Players);
                var time = all.Top(ScoreBoard.Time);
                // Each board orders highest first. Time 900 over 612.5 puts the co-op run first,
                // kills 340 over 100 and level 14 over 9 put the solo run first, and gold 5000
                // over 1200 puts the co-op run first.
                Assert.Equal(new[] { coop.Id, solo.Id }, time.ConvertAll(r => r.Id));
                Assert.Equal(new[] { solo.Id, coop.Id }, all.Top(ScoreBoard.Kills).ConvertAll(r => r.Id));
                Assert.Equal(new[] { coop.Id, solo.Id }, all.Top(ScoreBoard.Gold).ConvertAll(r => r.Id));
                Assert.Equal(new[] { solo.Id, coop.Id }, all.Top(ScoreBoard.Level).ConvertAll(r => r.Id));
                // time[1] is the solo run, checked field by field against what was posted.
                var row = time[1];
                Assert.True(row.Online);
                string name = null;
                OnLoop(() => name = Coop.PlayerName);
                Assert.Equal(name, row.Player);
                Assert.Equal("Rope Boy", row.CharacterName);
                Assert.Equal(612.5f, row.Seconds);
                Assert.Equal(340, row.Kills);
                Assert.Equal(1200L, row.Gold);
                Assert.Equal(14, row.Level);
                Assert.Equal(1, row.Difficulty);
                Assert.Equal(1, row.Players);
                Assert.False(row.Won);
                Assert.True(row.When > 0);
                Assert.True(time[0].Won);
                Assert.Equal(2, time[0].Players);

                // Mode 1 keeps only the two-player run.
                var coopBoards = Fetch(1);
                Assert.Equal(1, coopBoards.Runs);
                Assert.Equal(new[] { coop.Id }, coopBoards.Top(ScoreBoard.Time).ConvertAll(r => r.Id));

                // Mode 2 keeps only the run that carries today's Daily value; the co-op run set
                // none.
                var daily = Fetch(2);
                Assert.Equal(1, daily.Runs);
                Assert.Equal(new[] { solo.Id }, daily.Top(ScoreBoard.Kills).ConvertAll(r => r.Id));

                // A board row has no loadout; the site sends the one posted with the run.
                Assert.False(row.HasLoadout);
                // FetchLoadout is called again on the loop thread every 50 ms while it reports
                // Loading, for up to 30 s. Reaching the deadline leaves Loading, which fails the
                // next assertion.
                var state = OnlineScores.LoadoutState.Loading;
                deadline = DateTime.UtcNow.AddSeconds(30);
                while (state == OnlineScores.LoadoutState.Loading && DateTime.UtcNow < deadline)
                {
                    OnLoop(() => state = OnlineScores.FetchLoadout(row));
                    if (state == OnlineScores.LoadoutState.Loading) Thread.Sleep(50);
                }
                Assert.Equal(OnlineScores.LoadoutState.Ready, state);
                Assert.True(row.HasLoadout);
                Assert.Equal("Questionable Grappling Hook", row.Loadout.Ability);
                Assert.Equal(3, row.Loadout.AbilityLevel);
                Assert.Equal(4, row.Loadout.Chests);
                var stat = Assert.Single(row.Loadout.Stats);
                Assert.Equal((int)StatType.MaxHealth, stat.Type);
                Assert.Equal(150f, stat.Value);
                Assert.Equal(100f, stat.Base);
            }
            finally
            {
                Environment.SetEnvironmentVariable("STANDIN_EXAMPLE_HOSTS_URL", hostsBefore);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configBefore);
                // Post queues the quit without blocking, and mainThread is null if the loop never
                // started. Join waits up to 30 s, then the server is stopped and the folder
                // removed, ignoring any delete error.
                mainThread?.Post(_ => Application.Quit(0), null);
                loop.Join(TimeSpan.FromSeconds(30));
                server.Dispose();
                try { System.IO.Directory.Delete(root, true); } catch (Exception) { }
            }
            // Checked after the cleanup, so a bad exit still leaves the environment restored. The
            // loop thread set exit when Run returned.
            Assert.Equal(0, exit);
        }
    }
}
