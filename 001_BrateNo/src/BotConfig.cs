using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Everything the soak agent needs, read once from how the game was launched:
    /// <code>Bonk2.exe -bot -botminutes 90 -botseed 42</code>
    ///
    /// Unknown switches are ignored on purpose.
    /// </summary>
    public class BotConfig
    {
        public const string EditorArgsKey = "VelraLia.BotArgs";

        public BotMode Mode;
        public List<CharacterDefinition> Characters = new List<CharacterDefinition>(CharacterRoster.All);

        public int RunsPerCharacter = 1;
        public float MaxRunSeconds = 480f;          // per run, game time
        public float MaxRealSecondsPerRun = 1200f;  // per run, wall time, watches a hung scene
        public int MaxStages = 1;                   // 1 = stop at the first boss

        public float Speed = 4f;
        public int Seed = 12345;
        public string[] Policies = { "random", "weapons", "perks" };
        public string Style = "mixed";              // mixed | fling | vortex | spiral
        public float Chaos = 0.3f;
        public DifficultyLevel Difficulty = DifficultyLevel.Normal; // an overworld plays on Normal
        public float ShotInterval = 60f;
        public int MaxShotsPerRun = 14;
        public bool God;
        public bool Shots;
        public int FlowStages = 2;
        public string OutDir;
        public bool Overlay;
        public bool KeepOpen;
        public bool Fast;
        public bool Ace;                  // the planner bot
        public bool Survive;              // ace, but fights the boss to the bell instead of the portal
        public bool Portal;               // ace, but takes the portal at the end of every rest and tries again
        public float BudgetSeconds = 5400f;   // the whole session, so one bad cell cannot sink the night
        public float[] StartMinutes = { 0f }; // spawn-clock phases to cover
        public bool Lab;                      // throwaway boss fights for measuring damage per second
        public bool Attach;                   // driving the game the soaker opened, not one it launched
        public string BrainPath;              // the net whose weights this run uses, also taught by the run
        public string SpawnerOverrides;       // spawner what-ifs, e.g. portal.after=3;rest.seconds=60
        public bool Train;                    // unattended machine-down training, resumable
        public float TrainHours = 8f;
        public DateTime TrainUntil;           // stop handing out work after this
        public string TrainDir;               // -bottraindir, the root that holds the island directories
        public float TrainRecycleMb = 4000f;  // the game is restarted above this, inside a run
        public int Island;                    // -botisland
        public int TrainItems = 6;
        public int TrainPopulation = 5;
        public int TrainBenchSeeds = 1;       // fixed pre-existing fights per evaluation, see Bench.Seeds
        public float TrainBenchCap = 15f;     // give-up time of a benchmark fight, the DPS measure
        public float TrainMinCap = 6f;        // run cap, adapted to how long clears are taking
        public float TrainMaxCap = 40f;
        public bool Record;                   // record the run's scenes, harvest the best shots as clips
        public List<BotScene> Scenes;         // pinned player scenes, -botscene, see BotScene.cs
        public string CamMode;                // -botcam, overrides the camera of every scene
        public bool RecordAudio = true;       // -botrecordnoaudio turns the track off
        public int RecordFps = 30;            // -botrecordfps, 10 to 60
        public int RecordClips = 14;          // -botrecordclips, how many clips a run carves out
        public int RecordQuality = 90;        // -botrecordquality, 50 to 100
        public float ClipGap = 50f;           // -botclipgap, game-seconds between chosen moments
        public int Look = -1;                 // -botlook, held for the run and restored, -1 for no change
        public bool LookPixels;               // -botlook retropixels

        /// <summary>The bot's marks for one run, or null when this is not a bot session at all.</summary>
        public static BotConfig Resolve()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "-bot") >= 0)
                return Parse(args);

            return null;
        }

        public static BotConfig Parse(string[] args)
        {
            var c = new BotConfig();
            bool batch = Application.isBatchMode;
            c.Fast = batch;
            c.Speed = batch ? 4f : 1f;
            c.Overlay = !batch;
            c.OutDir = null; // set at the end, once training has had its say

            string mode = Arg(args, "botmode")?.ToLowerInvariant();
            if (mode != null)
                c.Mode = mode == "flow" ? BotMode.Flow : mode == "all" ? BotMode.All : BotMode.Soak;

            string chars = Arg(args, "botchars");
            if (!string.IsNullOrEmpty(chars) && chars.ToLowerInvariant() != "all")
                c.Characters = ParseCharacters(chars);

            // Every count and cap is floored here, so a zero or negative switch still gives at
            // least one run, one stage and ten seconds of game time.
            c.RunsPerCharacter = Mathf.Max(1, Int(args, "botruns", c.RunsPerCharacter));
            // -botminutes is read in minutes against the default turned back into minutes, so 8
            // minutes of default becomes 480 seconds unchanged.
            c.MaxRunSeconds = Mathf.Max(10f, Float(args, "botminutes", c.MaxRunSeconds / 60f) * 60f);
            c.MaxStages = Mathf.Max(1, Int(args, "botstages", c.MaxStages));
            c.FlowStages = Mathf.Max(1, Int(args, "botflowstages", c.FlowStages));

            c.Speed = Mathf.Clamp(Float(args, "botspeed", c.Speed), 0.25f, 12f);
            c.Seed = Int(args, "botseed", c.Seed);
            // A seed of zero is moved to one, so -botseed 0 and -botseed 1 play the same run.
            if (c.Seed == 0) c.Seed = 1;
            // The budget is read in minutes too and floored at one minute before it is turned into
            // seconds.
            c.BudgetSeconds = Mathf.Max(1f, Float(args, "botbudget", c.BudgetSeconds / 60f)) * 60f;

            c.Chaos = Mathf.Clamp01(Float(args, "botchaos", c.Chaos));
            c.ShotInterval = Mathf.Max(0f, Float(args, "botshotinterval", c.ShotInterval));
            c.MaxShotsPerRun = Mathf.Max(1, Int(args, "botmaxshots", c.MaxShotsPerRun));
            // A missing -botstyle keeps the current style, which is lower-cased along with any
            // given one.
            c.Style = (Arg(args, "botstyle") ?? c.Style).ToLowerInvariant();

            string policies = Arg(args, "botpolicy");
            if (!string.IsNullOrEmpty(policies))
                c.Policies = policies.ToLowerInvariant().Split(',');

            c.God = Has(args, "botgod");

            // An overworld plays on Normal by default; tests pin the others.
            string dif = Arg(args, "botdifficulty");
            // A difficulty that fails to parse leaves the default in place and only warns.
            if (dif != null && BrateNo.Difficulty.TryParse(dif, out var dl))
                c.Difficulty = dl;
            else if (dif != null)
                Debug.LogWarning("[Bot] Unknown difficulty '" + dif + "' in -botdifficulty (use easy, normal or hard).");
            c.Shots = Has(args, "botshots");
            c.KeepOpen = Has(args, "botkeep");
            if (Has(args, "botoverlay")) c.Overlay = true;
            if (Has(args, "botnooverlay")) c.Overlay = false;
            if (Has(args, "botfast")) c.Fast = true;
            if (Has(args, "botrealtime")) c.Fast = false;
            c.Survive = Has(args, "botsurvive");
            c.Lab = Has(args, "botlab");
            c.SpawnerOverrides = Arg(args, "botspawner");
            // -botlab wins over -bottrain, so a lab session never trains.
            c.Train = Has(args, "bottrain") && !c.Lab;

            // Training takes the portal unless -botsurvive opts out;
            // -botlab bosses stand alone on purpose.
            c.Portal = (Has(args, "botportal")
                        || (c.Train && !c.Survive)) && !c.Lab;

            // Lab and training both run on the ace.
            c.Ace = Has(args, "botace") || c.Lab || c.Train;
            // These checks ask whether the switch was given at all, not whether its value parsed,
            // so a malformed value still blocks the ace default.
            if (c.Ace)
            {
                // The ace's own defaults, applied only where the runner left the default:
                // its own policy and style, no chaos, a long cap.
                if (Arg(args, "botpolicy") == null) c.Policies = new[] { "ace" };
                if (Arg(args, "botstyle") == null) c.Style = "ace";
                if (Arg(args, "botchaos") == null) c.Chaos = 0f;
                // 5400 seconds is 90 minutes of game time per run.
                if (Arg(args, "botminutes") == null) c.MaxRunSeconds = 5400f;
                // Portal runs stop after stage six, survive runs at the first boss.
                if (Arg(args, "botstages") == null) c.MaxStages = c.Portal ? 6 : 1;
                if (c.Portal && Has(args, "botsurvive"))
                    Debug.LogWarning("[Bot] -botportal and -botsurvive both given: the bot takes the portal.");
                // Survive and Portal are exclusive on the ace: Survive is whatever Portal is not,
                // even if -botsurvive was not given.
                c.Survive = !c.Portal;
                // Wall time per run is at least an hour and never shorter than the game-time cap,
                // so a long ace run is not cut off as hung.
                c.MaxRealSecondsPerRun = Mathf.Max(c.MaxRealSecondsPerRun, 3600f, c.MaxRunSeconds);
            }

            // The clock phases to cover. `-botlab` has its own, each at least a minute in.
            c.StartMinutes = Minutes(Arg(args, "botstartminute")) ?? c.StartMinutes;
            if (c.Lab)
            {
                // This is a warning only; the lab phases below replace whatever -botstartminute
                // gave.
                if (Arg(args, "botstartminute") != null)
                    Debug.LogWarning("[Bot] -botlab uses -botlabminute; -botstartminute is ignored.");
                // The list is floored at one minute after parsing, so "0,20" becomes 1 and 20.
                c.StartMinutes = Minutes(Arg(args, "botlabminute")) ?? new[] { 20f };
                for (int i = 0; i < c.StartMinutes.Length; i++)
                    c.StartMinutes[i] = Mathf.Max(1f, c.StartMinutes[i]);
            }

            // An ace session's budget follows from its cells, stated after the phases
            // so they are counted, and only when the session did not bring its own.
            if (c.Ace && Arg(args, "botbudget") == null)
            {
                // Example: 3 characters, 2 runs each and 2 phases make 12 cells; at a 90-minute
                // cap each cell is 92 minutes, so the budget is 1104 minutes.
                int cells = c.Characters.Count * c.RunsPerCharacter * c.StartMinutes.Length;
                // A lab cell is counted as ten minutes; other cells get their cap plus two minutes
                // of slack.
                float per = c.Lab ? 10f : c.MaxRunSeconds / 60f + 2f;
                // The budget never drops below 240 minutes.
                c.BudgetSeconds = Mathf.Max(240f, cells * per) * 60f;
            }

            string scene = Arg(args, "botscene");
            // Pinned scenes are ignored in training and lab sessions.
            if (!string.IsNullOrEmpty(scene) && !c.Train && !c.Lab)
            {
                c.Scenes = BotScene.Load(scene);
                if (c.Scenes.Count == 0)
                    Debug.LogWarning("[Bot] -botscene " + scene + ": no scenes loaded.");
                if (!c.Ace)
                    Debug.LogWarning("[Bot] -botscene plays best with -botace (the ace bot's steering and drafting).");

                int takes = 0;
                // A scene with zero or negative takes still counts as one.
                foreach (var s in c.Scenes) takes += Mathf.Max(1, s.takes);
                if (Arg(args, "botbudget") == null)
                    c.BudgetSeconds = Mathf.Max(20f, takes * 4f) * 60f;
            }
            c.CamMode = Arg(args, "botcam");
            // Loading scenes turns recording on, unless the session trains or runs the lab.
            c.Record = (Has(args, "botrecord") || c.Scenes != null) && !c.Train && !c.Lab;
            if (c.Record)
            {
                // The recording switches are read only when recording, so without it they keep
                // their defaults.
                c.RecordAudio = !Has(args, "botrecordnoaudio");
                c.RecordFps = Mathf.Clamp(Int(args, "botrecordfps", c.RecordFps), 10, 60);
                c.RecordClips = Mathf.Max(1, Int(args, "botrecordclips", c.RecordClips));
                c.RecordQuality = Mathf.Clamp(Int(args, "botrecordquality", c.RecordQuality), 50, 100);
                // Clip moments are at least ten game-seconds apart.
                c.ClipGap = Mathf.Max(10f, Float(args, "botclipgap", c.ClipGap));

                // How the game draws while it records; anything else leaves it as it is.
                switch ((Arg(args, "botlook") ?? "").ToLowerInvariant())
                {
                    // An unknown or missing -botlook matches no case and leaves Look at -1,
                    // meaning no change.
                    case "classic":
                        c.Look = 0;
                        break;
                    // "default" clears the pixel flag explicitly; "retro" leaves it as it was.
                    case "default":
                        c.Look = 2;
                        c.LookPixels = false;
                        break;
                    case "comic":
                        c.Look = 1;
                        break;
                    case "retro":
                        c.Look = 2;
                        break;
                    case "retropixels":
                        c.Look = 2;
                        c.LookPixels = true;
                        break;
                }

                // A recording is its own product: the clean picture, at full rate.
                c.Overlay = false;
                // Overrides -botfast and -botoverlay given earlier, so a recording always runs in
                // real time without the overlay.
                c.Fast = false;
            }

            // -botbrain names the net this run loads and teaches.
            c.BrainPath = Arg(args, "botbrain");

            // The stamp is local time to the second; two launches in the same second share an
            // output directory.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            c.OutDir = Arg(args, "botout");
            if (string.IsNullOrEmpty(c.OutDir))
                c.OutDir = DefaultOutRoot();
            // The stamp always goes under the root, whether the root came from -botout or the
            // default.
            c.OutDir = Path.Combine(c.OutDir, stamp);

            // Training runs last because it replaces OutDir and may replace the budget and the run
            // cap set above.
            if (c.Train)
                ParseTraining(c, args, stamp);

            return c;
        }

        /// <summary>
        /// Training fields, parsed after OutDir so the run directory can go inside
        /// the island's directory.
        /// </summary>
        static void ParseTraining(BotConfig c, string[] args, string stamp)
        {
            // The floor of 0.02 hours is about a minute and twelve seconds.
            c.TrainHours = Mathf.Max(0.02f, Float(args, "bottrainhours", c.TrainHours));
            string until = Arg(args, "bottrainuntil");
            // An unparsable -bottrainuntil falls back to now plus the hours, without a warning.
            c.TrainUntil = until != null && DateTime.TryParse(until, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var u) ? u : DateTime.Now.AddHours(c.TrainHours);

            // Until wins over Hours: the hours left are counted from the deadline.
            c.TrainHours = Mathf.Max(0f, (float)(c.TrainUntil - DateTime.Now).TotalHours);
            c.Island = Mathf.Max(0, Int(args, "botisland", 0));
            c.TrainItems = Mathf.Clamp(Int(args, "bottrainitems", c.TrainItems), 2, 32);
            c.TrainPopulation = Mathf.Clamp(Int(args, "bottrainpop", c.TrainPopulation), 3, 16);
            c.TrainBenchSeeds = Mathf.Clamp(Int(args, "bottrainbench", c.TrainBenchSeeds), 1, 8);
            c.TrainBenchCap = Mathf.Clamp(Float(args, "bottrainbenchcap", c.TrainBenchCap), 3f, 90f);
            c.TrainMinCap = Mathf.Clamp(Float(args, "bottrainmincap", c.TrainMinCap), 2f, 60f);
            // The maximum cap is clamped from below by the minimum cap, so it is never smaller.
            c.TrainMaxCap = Mathf.Clamp(Float(args, "bottrainmaxcap", c.TrainMaxCap), c.TrainMinCap, 120f);
            c.TrainRecycleMb = Mathf.Max(1000f, Float(args, "bottrainrecyclemb", c.TrainRecycleMb));

            c.TrainDir = Arg(args, "bottraindir");
            if (string.IsNullOrEmpty(c.TrainDir))
                c.TrainDir = Path.GetFullPath(Path.Combine(DefaultOutRoot(), "..", "BotTraining", stamp));

            // Example: island 2 with stamp 20240101-220000 writes to
            // island-2/session-20240101-220000 under the training root.
            c.OutDir = Path.Combine(c.TrainDir, $"island-{c.Island}", "session-" + stamp);

            // The budget is the training's clock, not a single fight's: the whole night fits.
            if (Arg(args, "botbudget") == null)
                c.BudgetSeconds = (c.TrainHours + 2f) * 3600f;

            // Training runs are capped at the minimum cap unless -botminutes says otherwise.
            if (Arg(args, "botminutes") == null)
                c.MaxRunSeconds = c.TrainMinCap * 60f;
        }

        /// <summary>
        /// A takeover session: the ace attached to the game the soaker opened,
        /// in real time with the overlay on, kept open between runs.
        /// </summary>
        public static BotConfig ForTakeover()
        {
            // Parsed like a launch line, so every ace and batch-mode default applies before the
            // fields below.
            BotConfig c = Parse(new[] { "-bot", "-botace", "-botrealtime", "-botoverlay", "-botkeep" });
            c.Attach = true;
            // Set after Parse because Parse picks 4x speed in batch mode.
            c.Speed = 1f;   // real time, no fast-forward
            return c;
        }

        static string DefaultOutRoot()
        {
            return Path.Combine(Application.persistentDataPath, "BotReports");
        }

        static List<CharacterDefinition> ParseCharacters(string list)
        {
            var result = new List<CharacterDefinition>();
            foreach (string raw in list.Split(','))
            {
                string token = raw.Trim().ToLowerInvariant();
                if (token.Length == 0) continue;

                CharacterDefinition found = null;
                // A number picks a character by its 1-based place in the roster; out of range, it
                // is tried as a name.
                if (int.TryParse(token, out int idVal) && idVal >= 1 && idVal <= CharacterRoster.All.Length)
                {
                    found = CharacterRoster.All[idVal - 1];
                }
                else
                {
                    // Spaces and underscores are dropped, so an id or a name both match.
                    string squashed = token.Replace(" ", "").Replace("_", "");
                    foreach (var def in CharacterRoster.All)
                        if (def.Id.ToLowerInvariant() == squashed || def.Name.ToLowerInvariant().Replace(" ", "") == squashed)
                            found = def;
                }

                // Repeats are dropped silently; only unknown tokens warn.
                if (found != null && !result.Contains(found))
                    result.Add(found);
                else if (found == null)
                    Debug.LogWarning($"[Bot] Unknown character '{raw}' in -botchars (use 1-{CharacterRoster.All.Length}, an id, or a name).");
            }

            // A list where nothing matched falls back to the whole roster rather than an empty
            // one.
            return result.Count > 0 ? result : new List<CharacterDefinition>(CharacterRoster.All);
        }

        public string Describe()
        {
            var names = new List<string>();
            foreach (var c in Characters) names.Add(c.Name);
            return $"mode={Mode}, characters=[{string.Join(", ", names)}], runs/char={RunsPerCharacter}, cap={MaxRunSeconds / 60f:0.#} min, "
                 + $"stages={MaxStages}, speed={Speed:0.##}x{(Fast ? " (fixed 60Hz)" : "")}, seed={Seed}, policies=[{string.Join(",", Policies)}], "
                 + $"style={Style}, chaos={Chaos:0.##}, difficulty={Difficulty}, god={God}, shots={Shots}"
                 + (Ace ? ", ACE" : "") + (Survive ? ", survive" : "") + (Portal ? ", portal" : "")
                 + (Train ? $", TRAINING island {Island} until {TrainUntil:yyyy-MM-dd HH:mm}" : "")
                 + (Record ? $", RECORDING {RecordFps} fps, {RecordClips} clips/run{(RecordAudio ? "" : ", no sound")}" : "")
                 + (!string.IsNullOrEmpty(BrainPath) ? ", brain " + Path.GetFileName(BrainPath) : "")
                 + (!string.IsNullOrEmpty(SpawnerOverrides) ? $", spawner what-if [{SpawnerOverrides}]" : "")
                 + ((StartMinutes.Length > 1 || StartMinutes[0] > 0f)
                    ? $", {(Lab ? "DPS LAB at" : "start at")} minute(s) [{string.Join(",", Array.ConvertAll(StartMinutes, m => m.ToString("0.#", CultureInfo.InvariantCulture)))}]"
                    : "");
        }

        static float[] Minutes(string list)
        {
            // Null means "not given", so callers can fall back with ??.
            if (string.IsNullOrEmpty(list)) return null;
            var result = new List<float>();
            foreach (string t in list.Split(','))
                if (float.TryParse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) && f >= 0f)
                    result.Add(Mathf.Min(f, 240f));
            return result.Count > 0 ? result.ToArray() : null;
        }

        static bool Has(string[] args, string name)
        {
            return Array.IndexOf(args, "-" + name) >= 0;
        }

        static string Arg(string[] args, string name)
        {
            int i = Array.IndexOf(args, "-" + name);
            // A value starting with "-" is taken as the next switch, so negative numbers cannot be
            // passed this way.
            if (i < 0 || i + 1 >= args.Length || args[i + 1].StartsWith("-")) return null;
            return args[i + 1];
        }

        static int Int(string[] args, string name, int fallback)
        {
            string v = Arg(args, name);
            return v != null && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : fallback;
        }

        static float Float(string[] args, string name, float fallback)
        {
            string v = Arg(args, name);
            return v != null && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : fallback;
        }
    }
}
