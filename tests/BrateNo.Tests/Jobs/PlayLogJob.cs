/*
 * Runs the player headless through a smoke-test run with play logging on, then checks the log
 * line, the runs.csv written under the test's own HOME, and the timeline file that the CSV row
 * names.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BrateNo.Tests.Jobs
{
    public class PlayLogJob
    {
        [Fact]
        public void PlayLogRunLeavesItsRowAndTimeline()
        {
            // The smoke test plays a run as the first hero and quits: the quit ends the run and PlayLog writes its row.
            var (exit, log, home) = Player.Run("-batchmode -nographics -smoketest -playlog", 180);
            Assert.True(exit == 0, "exit " + exit + "\n" + log);
            Assert.Matches(@"\[PlayLog\] Logged run [0-9a-f]+ \(quit, [0-9.]+ s\)", log);

            // The PlayLogs folder is searched for at any depth under the Unity config folder;
            // Single fails the test if there is none or more than one.
            string dir = Directory.GetDirectories(Path.Combine(home, ".config", "unity3d"), "PlayLogs", SearchOption.AllDirectories).Single();
            var rows = File.ReadAllLines(Path.Combine(dir, "runs.csv")).Where(l => l.Length > 0).ToArray();
            // Blank lines are dropped first, so two rows means one header and exactly one run.
            Assert.Equal(2, rows.Length);
            var head = rows[0].Split(',').ToList();
            var row = rows[1].Split(',');
            Assert.Equal(head.Count, row.Length);
            string hero = System.Text.RegularExpressions.Regex.Match(log, @"\[SmokeTest\] Beginning a run as (.+)").Groups[1].Value.Trim();
            Assert.Equal(hero, row[head.IndexOf("character")]);
            Assert.Equal("quit", row[head.IndexOf("result")]);

            // The timeline column holds a file name, resolved inside the timelines folder next to
            // runs.csv.
            string timeline = Path.Combine(dir, "timelines", row[head.IndexOf("timeline")]);
            Assert.True(File.Exists(timeline), timeline);
            Assert.StartsWith("run,character,t,", File.ReadAllLines(timeline)[0]);
        }
    }
}
