using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BrateNo.Tests.Jobs
{
    public class BotLabJob
    {
        // -botlab: the ace fast-forwards a run to minute 20 and fights three throwaway targets, one lab.csv row each.
        [Fact]
        public void LabWritesThreeFightsWithDamagePerSecond()
        {
            // Each run gets its own temporary home, so output from other runs never mixes in.
            var home = Directory.CreateTempSubdirectory("brateno-job-").FullName;
            var outDir = Path.Combine(home, "out");
            var (exit, log, _) = Player.Run("-batchmode -nographics -bot -botlab -botchars 1 -botout " + outDir, 600, home);

            Assert.Contains("[Bot] Run 1 finished: lab after", log);
            Assert.Contains("[Bot] DONE: PASS", log);
            Assert.DoesNotContain("[Bot] ERROR", log);
            Assert.Equal(0, exit);

            // Exactly one lab.csv is expected anywhere under the output folder.
            var csv = Directory.GetFiles(outDir, "lab.csv", SearchOption.AllDirectories);
            Assert.Single(csv);
            // Blank lines, such as a trailing one, are dropped before the header is read.
            var lines = File.ReadAllLines(csv[0]).Where(l => l.Length > 0).ToArray();
            var header = Fields(lines[0]);
            // Columns are found by name, so the test holds however the columns are ordered.
            int test = Array.IndexOf(header, "test"), dps = Array.IndexOf(header, "dps"), seconds = Array.IndexOf(header, "seconds");
            Assert.True(test >= 0 && dps >= 0 && seconds >= 0, "lab.csv header: " + lines[0]);

            var rows = lines.Skip(1).Select(Fields).ToArray();
            Assert.Equal(new[] { "Rat King", "Bone anchor", "Horde soak" }, rows.Select(r => r[test]).ToArray());
            foreach (var r in rows)
            {
                // A row whose quoting splits wrongly shows up here as a field count off from the
                // header.
                Assert.Equal(header.Length, r.Length);
                // InvariantCulture parses a value such as 1.5 the same on any machine's locale.
                Assert.True(double.Parse(r[seconds], System.Globalization.CultureInfo.InvariantCulture) > 0, r[test] + " lasted no time");
                Assert.True(double.Parse(r[dps], System.Globalization.CultureInfo.InvariantCulture) > 0, r[test] + " dealt no damage per second");
            }
        }

        // One CSV line: commas split fields, double quotes hold commas, "" is a quote.
        static string[] Fields(string line)
        {
            var parts = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote becomes one and its second character is
                    // skipped, e.g. "a""b" gives a"b.
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else cur.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { parts.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            // The last field has no comma after it, so it is added here; an empty line gives one
            // empty field.
            parts.Add(cur.ToString());
            return parts.ToArray();
        }
    }
}
