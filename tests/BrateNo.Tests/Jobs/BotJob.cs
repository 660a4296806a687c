using System.IO;
using Xunit;

namespace BrateNo.Tests.Jobs
{
    public class BotJob
    {
        // The bot's soak mode for one hero: a whole run driven through the game's own systems, with its report.
        // (Its flow mode still ends FAIL on two findings that the closing note of issue 25 explains.)
        [Fact]
        public void BotSoakRunForOneHeroPasses()
        {
            string home = Directory.CreateTempSubdirectory("brateno-job-").FullName;
            string outDir = Path.Combine(home, "botout");
            var (exit, log, _) = Player.Run("-batchmode -nographics -bot -botmode soak -botchars 1 -botruns 1 -botminutes 1 -botseed 7 -botout " + outDir, 600, home);
            Assert.Contains("[Bot] DONE: PASS", log);
            Assert.Equal(0, exit);
            string report = Directory.GetDirectories(outDir)[0];
            Assert.Equal(2, File.ReadAllLines(Path.Combine(report, "runs.csv")).Length);
        }
    }
}
