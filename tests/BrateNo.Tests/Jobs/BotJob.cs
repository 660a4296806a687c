using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace BrateNo.Tests.Jobs
{
    // Alone, after the parallel tests: the bot's waits for a restart count real seconds.
    [Collection(Online.PlayerLoopCollection.Name)]
    public class BotJob
    {
        // The bot's soak mode for one hero: a whole run driven through the game's own systems, with its report.
        [Fact]
        public void BotSoakRunForOneHeroPasses()
        {
            var (exit, log, report) = Bot("-botmode soak -botchars 1 -botruns 1 -botminutes 1 -botseed 7", 600);
            Assert.Contains("[Bot] DONE: PASS", log);
            Assert.Equal(0, exit);
            Assert.Equal(2, File.ReadAllLines(Path.Combine(report, "runs.csv")).Length);
        }

        // The bot's flow mode for one hero, menu to the next stage. Its only failed checks may be the two level-up
        // screens the game itself opens there (README, Known findings); the stage's reward pack always opens one.
        [Fact]
        public void BotFlowForOneHeroRunsItsChecks()
        {
            var (exit, log, report) = Bot("-botmode flow -botchars 1 -botflowstages 1", 900);
            Assert.Contains("[Bot] DONE: FAIL", log);
            Assert.Equal(1, exit);
            Assert.Contains("(1 character(s), 1 stage(s) each).", File.ReadAllText(Path.Combine(report, "report.md")));
            using var findings = JsonDocument.Parse(File.ReadAllText(Path.Combine(report, "findings.json")));
            var messages = findings.RootElement.EnumerateArray().Select(f => f.GetProperty("message").GetString()).ToArray();
            const string nextStage = "The game isn't Playing after entering the next stage.";
            Assert.Contains(nextStage, messages);
            Assert.All(messages, m => Assert.True(m == nextStage || m.StartsWith("The game was not in the Playing state after applying"), m));
        }

        // A headless bot session in a HOME of its own; returns its report folder.
        static (int exit, string log, string report) Bot(string args, int timeoutSeconds)
        {
            string home = Directory.CreateTempSubdirectory("brateno-job-").FullName;
            string outDir = Path.Combine(home, "botout");
            var (exit, log, _) = Player.Run("-batchmode -nographics -bot " + args + " -botout " + outDir, timeoutSeconds, home);
            return (exit, log, Directory.GetDirectories(outDir)[0]);
        }
    }
}
