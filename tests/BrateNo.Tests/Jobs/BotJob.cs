using System.IO;
using Xunit;

namespace BrateNo.Tests.Jobs
{
    public class BotJob
    {
        [Fact]
        public void BotFlowForOneHeroPasses()
        {
            string home = Directory.CreateTempSubdirectory("brateno-job-").FullName;
            string outDir = Path.Combine(home, "botout");
            var (exit, log, _) = Player.Run("-batchmode -nographics -bot -botmode flow -botchars 1 -botflowstages 1 -botout " + outDir, 900, home);
            Assert.Contains("[Bot] Flow test: Rope Boy", log);
            Assert.Contains("[Bot] DONE: PASS", log);
            Assert.Equal(0, exit);
        }
    }
}
