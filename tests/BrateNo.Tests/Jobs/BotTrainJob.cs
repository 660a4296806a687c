using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace BrateNo.Tests.Jobs
{
    public class BotTrainJob
    {
        // -bottrain: the first start plays until its (tiny) time is up and saves the island; the second start,
        // with DIR/stop present, resumes from state.json and stops without playing.
        [Fact]
        public void TrainingSavesItsIslandAndResumesFromState()
        {
            // Both starts share this home and training directory, so the second start finds the
            // state the first one saved.
            var home = Directory.CreateTempSubdirectory("brateno-job-").FullName;
            var dir = Path.Combine(home, "train");
            var island = Path.Combine(dir, "island-1");
            // -bottrainhours 0.02 is 72 seconds of training, enough for at least one run.
            string args = "-batchmode -nographics -bot -bottrain -bottrainhours 0.02 -bottrainmincap 2 -bottrainmaxcap 2 -bottraindir " + dir + " -botisland 1";

            var (exit, log, _) = Player.Run(args, 600, home);
            Assert.Contains("[Train] Island 1: generation 0, champion 'default'", log);
            Assert.Contains("[Train] Island 1 done:", log);
            Assert.Contains("[Bot] DONE: PASS", log);
            Assert.Equal(0, exit);
            Assert.True(File.Exists(Path.Combine(island, "state.json")));
            Assert.True(File.Exists(Path.Combine(island, "champion.json")));
            Assert.True(File.Exists(Path.Combine(island, "gen-001", "runs.csv")));

            JsonElement first;
            // Clone keeps the root usable after the using block disposes the document.
            using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(island, "state.json")))) first = doc.RootElement.Clone();
            Assert.Equal("done", first.GetProperty("status").GetString());
            int runs = first.GetProperty("runs").GetInt32();
            Assert.True(runs >= 1, "the first start played no run");

            // The stop file exists before the second start, so it resumes and stops without
            // playing, which leaves runs unchanged.
            File.WriteAllText(Path.Combine(dir, "stop"), "");
            (exit, log, _) = Player.Run(args, 300, home);
            Assert.Contains("[Train] Island 1 done:", log);
            Assert.Equal(0, exit);

            using var again = JsonDocument.Parse(File.ReadAllText(Path.Combine(island, "state.json")));
            var s = again.RootElement;
            // An unchanged start time shows the state was resumed rather than begun anew.
            Assert.Equal(first.GetProperty("started").GetString(), s.GetProperty("started").GetString());
            Assert.Equal(runs, s.GetProperty("runs").GetInt32());
            Assert.Contains(s.GetProperty("log").EnumerateArray(), e => e.GetString().Contains("resumed at generation " + first.GetProperty("generation").GetInt32()));
            Assert.Equal("done", s.GetProperty("status").GetString());
        }
    }
}
