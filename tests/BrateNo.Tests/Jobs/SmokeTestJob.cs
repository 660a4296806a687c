/*
 * Runs the player headless with -smoketest and requires the begin line, a PASSED line with its run
 * time, and exit 0.
 */
using Xunit;

namespace BrateNo.Tests.Jobs
{
    public class SmokeTestJob
    {
        [Fact]
        public void SmokeTestFromThePlayerStartPasses()
        {
            var (exit, log, _) = Player.Run("-batchmode -nographics -smoketest", 180);
            Assert.Contains("[SmokeTest] Beginning a run as", log);
            Assert.Matches(@"\[SmokeTest\] PASSED \(run time [0-9.]+s\)", log);
            Assert.Equal(0, exit);
        }
    }
}
