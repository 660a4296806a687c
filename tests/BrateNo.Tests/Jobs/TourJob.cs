using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace BrateNo.Tests.Jobs
{
    public class TourJob
    {
        // The wild acts' views ask for no seal (zone 0 in LevelTour.Views); each stands in its own area of the stage
        // (StageBuilder: Ashwick = 7 ... LastCompany = 13).
        static readonly Dictionary<string, (int zone, string place)> WildActs = new Dictionary<string, (int, string)>
        {
            ["05a-ashwick"] = (7, "ASHWICK"),
            ["05b-pyre-field"] = (8, "PYRE FIELD"),
            ["05c-black-mere"] = (9, "BLACK MERE"),
            ["05d-hangmans-crown"] = (10, "HANGMAN'S CROWN"),
            ["05e-pilgrims-leap"] = (11, "PILGRIM'S LEAP"),
            ["05f-quarry"] = (12, "QUARRY"),
            ["05g-last-company"] = (13, "LAST COMPANY"),
        };

        // LevelTour.Views read from the game: name, zone and position of each view.
        static List<(string name, int zone, float x, float y, float z)> Views()
        {
            var tour = typeof(BrateNo.LevelTour);
            var views = (IEnumerable)tour.GetField("Views", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var list = new List<(string, int, float, float, float)>();
            foreach (var v in views)
            {
                var t = v.GetType();
                var pos = (UnityEngine.Vector3)t.GetField("pos").GetValue(v);
                list.Add(((string)t.GetField("name").GetValue(v), (int)t.GetField("zone").GetValue(v), pos.x, pos.y, pos.z));
            }
            return list;
        }

        [Fact]
        public void LevelTourVisitsEveryViewOnTheGroundOfItsZone()
        {
            var views = Views();
            Assert.Equal(33, views.Count);
            string outDir = Directory.CreateTempSubdirectory("brateno-tour-").FullName;
            var (exit, log, _) = Player.Run("-batchmode -nographics -leveltour -tourout " + outDir, 600);
            Assert.True(exit == 0, "exit " + exit + "\n" + log);
            Assert.DoesNotMatch(@"(?m)^\w*Exception: ", log);

            var lines = File.ReadAllLines(Path.Combine(outDir, "tour.txt")).Where(l => l.Length > 0).ToArray();
            Assert.Equal(views.Count, lines.Length);
            var line = new Regex(@"^(?<name>\S+): player at \((?<x>-?[0-9.]+), (?<y>-?[0-9.]+), (?<z>-?[0-9.]+)\), zone (?<zone>[0-9]+) \((?<place>[^)]+)\), fps [0-9]+$");
            var zones = new HashSet<int>();
            for (int i = 0; i < views.Count; i++)
            {
                var v = views[i];
                var m = line.Match(lines[i]);
                Assert.True(m.Success, lines[i]);
                Assert.Equal(v.name, m.Groups["name"].Value);
                float F(string g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
                int zone = int.Parse(m.Groups["zone"].Value, CultureInfo.InvariantCulture);
                if (WildActs.TryGetValue(v.name, out var wild))
                {
                    Assert.True(wild.zone == zone, lines[i]);
                    Assert.Contains(wild.place, m.Groups["place"].Value);
                }
                else Assert.True(v.zone == zone, lines[i]);
                zones.Add(zone);
                // Standing on ground at the view's height (the body's centre rides about a unit above its feet), or on
                // what the run scattered there at random (a chest, a torch's plinth, a camp) or shoved up by a roused
                // camp's demi-boss; the hero's rope may pull it toward the four enemies placed 8 to 14 ahead once the
                // view has settled, and a view in a gust zone (Hangman's Crown) is drifted by the wind.
                float dy = F("y") - v.y, dx = F("x") - v.x, dz = F("z") - v.z;
                Assert.True(dy > -0.5f && dy < 4f, lines[i]);
                Assert.True(Math.Sqrt(dx * dx + dz * dz) < 15.0, lines[i]);
            }
            Assert.Equal(14, zones.Count);
            // -nographics: no graphics device, no screenshots.
            Assert.Empty(Directory.GetFiles(outDir, "*.png"));
        }
    }
}
