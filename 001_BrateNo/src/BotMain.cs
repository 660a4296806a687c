/*
 * Defines the plain data shapes that a bot harness reads and writes as JSON through Unity's
 * JsonUtility: replayable scenes with their camera and timed cues, and training and benchmark
 * records built from nested lists of these types. TrainState nests TrainGen history, BenchRun
 * entries (each with BenchHero rows and NamedValue killer tallies) and HeroRuns. TrainView carries
 * many of the same fields plus GeneRow entries. The only logic is BotScene.Load, which turns a
 * comma-separated path list into parsed scenes and skips any file that fails, and a null-tolerant
 * extension that reads a player's character definition.
 */
using System;
using System.IO;
using UnityEngine;

namespace BrateNo
{
    internal static class BotPlayerExtensions
    {
        /// <summary>
        /// Returns null when either the player or its Kit is null, so callers can chain it without
        /// checking each link; otherwise returns the kit's Definition.
        /// </summary>
        public static CharacterDefinition Character(this Player player)
        {
            if (player == null || player.Kit == null)
            {
                return null;
            }

            return player.Kit.Definition;
        }
    }

    // One reproducible scene: a character, its upgrades, a position and the
    // cues to play. Loaded from a comma list of JSON files or of folders of them.
    [Serializable]
    public class BotScene
    {
        /// <summary>
        /// The default "scene" doubles as a marker for "no name given": Load replaces it with the
        /// file name, so a file named jump.json that has no name field, or still says "scene", ends
        /// up named "jump".
        /// </summary>
        public string name = "scene";
        public string hero = "ropeboy";
        public int takes = 3;
        public int seed = 1000;

        public string zone = "";
        /// <summary>
        /// Read through Pos rather than directly; any array shorter than three entries counts as
        /// the origin.
        /// </summary>
        public float[] pos = new float[0];
        public float yaw = -1f;
        public bool usePos = false;

        public int level = 1;
        public int abilityLevel = 1;
        public string[] perks = new string[0];
        public SceneWeapon[] weapons = new SceneWeapon[0];

        public bool god = true;
        public float brightness = 1.2f;
        public bool botAbility = false;
        public bool hud = false;
        public float clock;
        public float warmup = 4f;
        public float length = 6f;

        public SceneCamera camera = new SceneCamera();
        public SceneCue[] cues = new SceneCue[0];

        public string offer = "";

        /// <summary>
        /// NonSerialized keeps the source path out of the JSON in both directions; Load fills it
        /// after parsing.
        /// </summary>
        [NonSerialized] public string File;

        /// <summary>
        /// Worked cases: [4, 0.5, -2] gives (4, 0.5, -2); [1, 2] or null gives Vector3.zero; [1, 2,
        /// 3, 9] gives (1, 2, 3) and ignores the extra entry.
        /// </summary>
        public Vector3 Pos => pos != null && pos.Length >= 3 ? new Vector3(pos[0], pos[1], pos[2]) : Vector3.zero;

        public static System.Collections.Generic.List<BotScene> Load(string list)
        {
            var scenes = new System.Collections.Generic.List<BotScene>();
            // Splitting on commas and trimming means "a.json, ,levels" yields only two usable
            // entries; blank pieces are skipped below.
            foreach (var raw in list.Split(','))
            {
                var path = raw.Trim();
                if (path.Length == 0) { continue; }
                // A directory contributes only its top-level *.json files, since GetFiles is
                // called without a recursive option. Any other entry is treated as a file path
                // even if it does not exist; reading it then throws and is handled by the catch
                // below.
                var files = Directory.Exists(path) ? Directory.GetFiles(path, "*.json") : new[] { path };
                // Ordinal, case-insensitive sorting gives the same scene order on every run and
                // filesystem, rather than whatever order the directory listing returns.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (var file in files)
                {
                    // Each file is parsed in its own try, so one unreadable or malformed file only
                    // costs that scene; the rest of the list still loads.
                    try
                    {
                        var scene = JsonUtility.FromJson<BotScene>(System.IO.File.ReadAllText(file));
                        scene.File = file;
                        // An empty name is renamed as well as the default, so every loaded scene
                        // ends up with a non-empty name.
                        if (string.IsNullOrEmpty(scene.name) || scene.name == "scene")
                        {
                            scene.name = Path.GetFileNameWithoutExtension(file);
                        }
                        scenes.Add(scene);
                    }
                    catch (Exception error)
                    {
                        // Failures are only logged as warnings, not rethrown, so the caller cannot
                        // tell from the result alone how many files were dropped.
                        Debug.LogWarning("[Bot] Scene " + file + " didn't load: " + error.Message);
                    }
                }
            }
            // The result can be empty (all paths blank or all failing) but is never null.
            return scenes;
        }
    }
    /// <summary>
    /// JsonUtility only serializes nested custom classes that are marked Serializable, so without
    /// this attribute the weapons array inside a scene would not be read from JSON.
    /// </summary>
    [Serializable]
    public class SceneWeapon
    {
        public string name;
        public int level = 1;
    }
    [Serializable]
    public class SceneCamera
    {
        public string mode = "follow";
        public float distance = 11f;
        public float height = 3.5f;
        public float yaw = 0f;
        public float fov = 50f;
        public float lookHeight = 1.1f;
        public float damping = 4f;

        /// <summary>
        /// The to-prefixed fields and seconds start at the same values as distance, height and yaw,
        /// so by default they describe no change from the starting camera values.
        /// </summary>
        public float toDistance = 11f;
        public float toHeight = 3.5f;
        public float toYaw = 0f;
        public float seconds = 5f;

        public float orbit = 15f;
    }
    [Serializable]
    public class SceneCue
    {
        public float at;
        public string action = "ability";
        public float value;
        /// <summary>
        /// Starts as an empty array rather than null, so code reading a cue that leaves dir out of
        /// its JSON gets a zero-length array.
        /// </summary>
        public float[] dir = new float[0];
        public float len = 1f;
        public bool ahead = false;
        public int count = 20;
        public float radius = 16f;
    }

    /// <summary>
    /// Name/value pairs stored in lists stand in for dictionaries, which JsonUtility cannot
    /// serialize; duplicate names are not prevented by this type.
    /// </summary>
    [Serializable]
    public class NamedValue
    {
        public string name;
        public float value;
    }

    [Serializable]
    public class TrainGen
    {
        public int gen;
        public string at;
        public float cap;
        public float sigma;
        public float realMinutes;
        public int runs;
        public int invalid;
        public float championMean;
        public float championMedianMinutes;
        public string best = "";
        public float bestDiff;
        public float bestT;
        public string outcome = "";
        /// <summary>
        /// Collection fields here are created empty, so a fresh instance can be appended to without
        /// a null check.
        /// </summary>
        public System.Collections.Generic.List<string> heroes = new System.Collections.Generic.List<string>();
    }

    [Serializable]
    public class BenchHero
    {
        public string hero;
        public string heroId;
        public string result;
        public string killedBy;
        public float minutes;
        public float fitness;
        public float progress;
        public int level;
        public int kills;
        public int stage;
        public int seals;
        public int wardens;
        public bool boss;
        public bool portal;
        public bool valid;
    }

    [Serializable]
    public class BenchRun
    {
        public string label;
        public string brain;
        public string build = "";
        public string at;
        public string changes;
        public int gen;
        public int valid;
        public int died;
        public int capped;
        public float meanFitness;
        public float medianMinutes;
        public float meanMinutes;
        public float cap;
        public float realMinutes;
        public System.Collections.Generic.List<BenchHero> heroes = new System.Collections.Generic.List<BenchHero>();
        public System.Collections.Generic.List<NamedValue> killers = new System.Collections.Generic.List<NamedValue>();
    }

    [Serializable]
    public class GeneRow
    {
        public string name;
        public string group;
        public string help;
        public float min;
        public float max;
        public float def;
        public float value;
    }

    [Serializable]
    public class GenDump
    {
        public int gen;
        public int maps;
        public float cap;
        public System.Collections.Generic.List<string> roles = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> heroes = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<int> seeds = new System.Collections.Generic.List<int>();
        public System.Collections.Generic.List<BotGenome> brains = new System.Collections.Generic.List<BotGenome>();
        public System.Collections.Generic.List<float> fitness = new System.Collections.Generic.List<float>();
    }

    [Serializable]
    public class TrainView
    {
        public int island;
        public int generation;
        public int promotions;
        public int runs;
        public int invalid;
        public float sigma;
        public float cap;
        public float realHours;
        public string status;
        public string started;
        public string updated;
        public string finishedAt;
        public string champion;
        public string championChanges;
        public string contender;
        public string build;
        public string evidence;
        public bool hasContender;
        /// <summary>
        /// Unlike genes, these lists have no initializer, so a TrainView built in code starts with
        /// them null until they are assigned or filled by parsing.
        /// </summary>
        public System.Collections.Generic.List<TrainGen> history;
        public System.Collections.Generic.List<BenchRun> bench;
        public System.Collections.Generic.List<NamedValue> findings;
        public System.Collections.Generic.List<NamedValue> invalidReasons;
        public System.Collections.Generic.List<string> log;
        public System.Collections.Generic.List<HeroRuns> heroRuns;
        public System.Collections.Generic.List<GeneRow> genes = new System.Collections.Generic.List<GeneRow>();
    }

    [Serializable]
    public class TrainState
    {
        public int version = 1;
        public int island;
        public int generation;
        public float sigma = 0.2f;
        public float cap = 8f;
        /// <summary>
        /// The three genomes are created up front so a fresh state always has non-null champion,
        /// contender and start objects; hasContender, not the contender field, records whether a
        /// contender is active.
        /// </summary>
        public BotGenome champion = new BotGenome();
        public BotGenome contender = new BotGenome();
        public BotGenome start = new BotGenome();
        public bool hasContender = false;
        public System.Collections.Generic.List<float> contenderDiffs = new System.Collections.Generic.List<float>();
        public int promotions = 0;
        public int runs = 0;
        public int invalid = 0;
        /// <summary>
        /// Kept as double seconds, unlike the float realHours in TrainView, so long accumulated
        /// totals lose less precision as they grow.
        /// </summary>
        public double realSeconds = 0;
        public string started = "";
        public string updated = "";
        public string status = "";
        public string finishedAt = "";
        public int lastBenchGen = -999;
        public string lastBenchBrain = "";
        public System.Collections.Generic.List<TrainGen> history = new System.Collections.Generic.List<TrainGen>();
        public System.Collections.Generic.List<BenchRun> bench = new System.Collections.Generic.List<BenchRun>();
        public System.Collections.Generic.List<NamedValue> findings = new System.Collections.Generic.List<NamedValue>();
        public System.Collections.Generic.List<NamedValue> invalidReasons = new System.Collections.Generic.List<NamedValue>();
        public System.Collections.Generic.List<string> log = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> migrantsTried = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<float> gradSum = new System.Collections.Generic.List<float>();
        public System.Collections.Generic.List<float> gradSq = new System.Collections.Generic.List<float>();
        public System.Collections.Generic.List<float> gradMove = new System.Collections.Generic.List<float>();
        public System.Collections.Generic.List<int> gradCount = new System.Collections.Generic.List<int>();
        public System.Collections.Generic.List<HeroRuns> heroRuns = new System.Collections.Generic.List<HeroRuns>();
    }

    /// <summary>
    /// Per-hero record holding lists of numbers per run and a killer tally; none of the list
    /// lengths are tied together by this type.
    /// </summary>
    [Serializable]
    public class HeroRuns
    {
        public string id;
        public string name;
        public System.Collections.Generic.List<float> minutes = new System.Collections.Generic.List<float>();
        public System.Collections.Generic.List<float> caps = new System.Collections.Generic.List<float>();
        public System.Collections.Generic.List<int> levels = new System.Collections.Generic.List<int>();
        public float progress;
        public System.Collections.Generic.List<NamedValue> killers = new System.Collections.Generic.List<NamedValue>();
    }
}
