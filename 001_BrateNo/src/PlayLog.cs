using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Profiling;

namespace BrateNo
{
    /// <summary>
    /// Two accounts of every solo run: the outcome (PlayLogs/runs.csv, one row per run)
    /// and a sampled timeline (PlayLogs/timelines/<stamp>_<id>.csv), both under the
    /// persistent data path.
    ///
    /// Tuner-readable files beat telemetry a server has to reassemble: a human can open runs.csv
    /// and answer "why did people die?" without touching a stats database. Client-authored, so
    /// don't trust one run - the pattern across many is what's meaningful.
    ///
    /// Runs the bot plays, fast-forwarded runs and batch-mode runs (unless -playlog is given)
    /// are not logged.
    ///
    /// Nothing here reads back into a run, and it never throws into Update - a telemetry bug
    /// losing a row is fine, stalling the game is not.
    /// </summary>
    public sealed class PlayLog : MonoBehaviour
    {
        /// <summary>How many run rows and timelines to keep; past that the oldest are dropped.</summary>
        public const int Kept = 200;

        /// <summary>Seconds of run time between timeline rows.</summary>
        const float SampleEvery = 5f;
        /// <summary>
        /// Radius in world units checked for enemies; a stretch with none inside it counts as idle
        /// time.
        /// </summary>
        const float IdleRange = 15f;

        public const string TimelineHeader =
            "run,character,t,stage,zone,hp,max_hp,level,kills,enemies,gems,idle_s,dps_5s,dmg_taken_5s,frame_ms_avg,frame_ms_max,mem_mb,weapons";

        const string RunsHeader =
            "run,when,character,character_id,difficulty,result,sim_s,real_s,stage,zone,level,kills,"
          + "dmg_dealt,dmg_taken,idle_s,peak_enemies,peak_gems,killed_by,dmg_by_enemy,gems_dropped,"
          + "gems_collected,xp_dropped,xp_collected,cash_earned,build_label,level_times,picks,coop,version,code,timeline";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Read once per process: the flag lets batch-mode runs be logged, which Boot and Tick
        /// otherwise skip.
        /// </summary>
        static readonly bool ForcedOn = Array.IndexOf(Environment.GetCommandLineArgs(), "-playlog") >= 0;

        static PlayLog instance;

        /// <summary>Time of the last pick already recorded; only a new pick is worth a line.</summary>
        float lastPickAt = -10f;

        string lastHitBy = "environment";
        string killedBy = "";

        GameManager gm;
        bool logging, written;

        string runKey, timelineFile;
        string when;
        float realStart, nextSampleAt, lastSampleT;

        // Window counters, reset at each timeline row.
        float dealt, taken, idle;
        float winDealt, winTaken, winIdle;
        float frameSum, frameMax;
        int frameN;

        int peakEnemies, peakGems;
        int lastLevel;
        int idleFrames;
        float idleDt;
        int gemsDropped0, gemsCollected0;
        float xpDropped0, xpCollected0;

        /// <summary>Damage taken this run, by the name of what dealt it.</summary>
        readonly Dictionary<string, float> damageByEnemy = new Dictionary<string, float>();

        readonly List<string> levelTimes = new List<string>();
        readonly List<string> picks = new List<string>();

        /// <summary>Reused buffer for range queries; a count of 1 is enough, since only
        /// "anything at all nearby" matters.</summary>
        readonly List<Enemy> nearest = new List<Enemy>(1);

        /// <summary>PlayLogs under the persistent data path.</summary>
        public static string Dir => Path.Combine(Application.persistentDataPath, "PlayLogs");

        static string TimelineDir => Path.Combine(Dir, "timelines");

        static string RunsCsv => Path.Combine(Dir, "runs.csv");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            try
            {
                // A single logger per process; batch mode is left alone unless the command line
                // forced logging on.
                if (instance != null || (Application.isBatchMode && !ForcedOn)) return;
                var go = new GameObject("PlayLog");
                // Survives scene loads, so a run that spans scenes keeps one set of counters and
                // one timeline file.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<PlayLog>();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PlayLog] " + e.Message);
            }
        }

        /// <summary>
        /// Hits are counted only while logging; OnEnemyHit checks the flag itself, so the
        /// subscription can stay for the component's whole life.
        /// </summary>
        void OnEnable() => Enemy.Hit += OnEnemyHit;

        void OnDisable()
        {
            Enemy.Hit -= OnEnemyHit;
            // Also drops the player health hooks so a disabled logger keeps no handlers on a live
            // PlayerHealth.
            Unhook();
        }

        /// <summary>Called once when a run ends (victory, death, quit). Writes this run's summary row.</summary>
        public static void Submit(GameManager g)
        {
            try
            {
                // Only the run this logger is tracking, and only while it is logging, gets a row;
                // any other GameManager is ignored.
                if (instance != null && instance.gm == g && instance.logging) instance.WriteRun();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PlayLog] Couldn't write the run: " + e.Message);
            }
        }

        /// <summary>For BotReport: what this run dealt, took, and who killed the player.</summary>
        public static bool Report(GameManager g, out float dealt, out float taken, out string killedBy)
        {
            dealt = taken = 0f;
            killedBy = "";
            // Outputs stay zero and empty when this run isn't the one being logged, so callers
            // must check the return value.
            if (instance == null || instance.gm != g || !instance.logging) return false;
            dealt = instance.dealt;
            taken = instance.taken;
            // A killer is reported only for a death; a victory or quit leaves it empty even if the
            // player was hit.
            if (g.State == GameState.GameOver)
                killedBy = instance.killedBy.Length > 0 ? instance.killedBy : instance.lastHitBy;
            return true;
        }

        void Update()
        {
            try { Tick(); }
            catch (Exception e)
            {
                Debug.LogWarning("[PlayLog] Stopped logging this run: " + e.Message);
                logging = false;
                Unhook();
            }
        }

        void Tick()
        {
            var now = GameManager.Instance;
            // A new or vanished GameManager marks a run boundary: wrap up the old run and decide
            // afresh whether to log the new one.
            if (now != gm)
            {
                // A run that never reached a sample and is now gone lasted under SampleEvery:
                // leave nothing of it behind.
                if (logging && !written && lastSampleT <= 0f) Abandon();

                Unhook();
                gm = now;
                written = false;
                // Bot runs, fast-forwarded runs and batch mode (unless forced) are never logged
                // from their start.
                logging = gm != null && !BotInput.Active
                    && (!Application.isBatchMode || ForcedOn) && !gm.FastForwarded;
                if (logging) Begin();
            }
            // Events can still arrive while not logging; the counters are simply left alone.
            if (!logging || gm == null) return;

            // Flipped on part-way through: step back out.
            if (gm.FastForwarded || BotInput.Active)
            {
                Abandon();
                return;
            }

            var p = Player.Instance;
            if (p == null) return;
            // The player or its health component can be replaced mid-run; re-hook so damage keeps
            // reaching this run's counters.
            if (p.Health != health)
            {
                Unhook();
                health = p.Health;
                health.Damaged += OnDamaged;
                health.DamagedBy += OnDamagedBy;
            }

            // Caught the moment it happens.
            if (gm.State == GameState.GameOver && killedBy.Length == 0) killedBy = lastHitBy;

            // Compared by time rather than object, so choosing the same pick again later still
            // records a new line.
            if (gm.LastPick != null && gm.LastPickAt != lastPickAt)
            {
                lastPickAt = gm.LastPickAt;
                picks.Add(F(gm.RunTime) + " " + gm.LastPick.Title);
            }

            int level = p.Experience != null ? p.Experience.Level : 1;
            // A loop, not an if: several level-ups in one frame each get their own time stamp, for
            // example 1 to 3 adds two entries.
            while (lastLevel < level)
            {
                lastLevel++;
                levelTimes.Add(F(gm.RunTime));
            }

            // The rest only counts while the world is running.
            if (!gm.WorldActive) return;

            // Scaled time, so idle seconds follow game time like RunTime does.
            float dt = Time.deltaTime;
            // Unscaled time, so frame cost is real milliseconds even when the game is slowed or
            // sped up.
            float ms = Time.unscaledDeltaTime * 1000f;
            frameSum += ms;
            frameN++;
            if (ms > frameMax) frameMax = ms;

            int enemies = EnemyRegistry.All.Count;
            int gems = XpGem.Active.Count;
            if (enemies > peakEnemies) peakEnemies = enemies;
            if (gems > peakGems) peakGems = gems;

            idleDt += dt;
            // The range query runs once every 6 frames, and the whole 6-frame batch of time is
            // credited at once; at 60 fps that is about 0.1 s per check.
            if (++idleFrames >= 6)
            {
                // Asks for at most one result; only whether any enemy is within IdleRange matters.
                EnemyRegistry.GetNearest(p.Position, IdleRange, 1, nearest);
                if (nearest.Count == 0)
                {
                    idle += idleDt;
                    winIdle += idleDt;
                }
                idleDt = 0f;
                idleFrames = 0;
            }

            float t = gm.RunTime;
            // Samples follow game time, so a paused world adds no rows; the next one is due
            // SampleEvery after this one.
            if (t >= nextSampleAt) Sample(p, t, enemies, gems);
        }

        void Begin()
        {
            var now = DateTime.Now;
            when = now.ToString("yyyy-MM-dd HH:mm:ss", Inv);
            // The first 8 characters key both the runs.csv row and the timeline name; two runs
            // sharing that prefix would replace each other's row.
            runKey = gm.RunId.Length > 8 ? gm.RunId.Substring(0, 8) : gm.RunId;
            timelineFile = Path.Combine(TimelineDir, string.Format("{0:yyyyMMdd-HHmmss}_{1}.csv", now, runKey));
            realStart = Time.realtimeSinceStartup;
            // The first row comes 5 s into the run; lastSampleT stays 0 until then, which is how
            // Tick recognises a run too short to keep.
            nextSampleAt = SampleEvery;
            lastSampleT = 0f;

            // Every per-run total starts from zero here; a field left out would carry the previous
            // run's value into this one.
            dealt = taken = idle = winDealt = winTaken = winIdle = frameSum = frameMax = idleDt = 0f;
            frameN = peakEnemies = peakGems = idleFrames = 0;
            lastLevel = 1;
            // The gem counters are process-wide totals, so the row reports the difference from
            // these starting values.
            gemsDropped0 = XpGem.Dropped;
            gemsCollected0 = XpGem.Collected;
            xpDropped0 = XpGem.XpDropped;
            xpCollected0 = XpGem.XpCollected;
            // Starts from the current pick time so a pick made before this run isn't recorded as
            // one of its picks.
            lastPickAt = gm.LastPickAt;
            lastHitBy = "environment";
            killedBy = "";
            damageByEnemy.Clear();
            levelTimes.Clear();
            picks.Clear();

            Directory.CreateDirectory(TimelineDir);
            // The header is written at once, so even a run that logs no rows leaves a well-formed
            // file.
            File.WriteAllText(timelineFile, TimelineHeader + "\n");

            // Runs on every new run, so the timeline folder never grows much past Kept files.
            Prune();
        }

        /// <summary>The run never got under way: take back every file it made, so the reader never
        /// has to guess whether a row is complete.</summary>
        void Abandon()
        {
            logging = false;
            Unhook();
            // Each step is tried on its own, so a failed delete can't stop the row removal, and
            // neither failure reaches Update.
            try { if (timelineFile != null && File.Exists(timelineFile)) File.Delete(timelineFile); }
            catch { }
            try { RemoveRow(runKey); }
            catch { }
        }

        void Unhook()
        {
            if (health == null) return;
            health.Damaged -= OnDamaged;
            health.DamagedBy -= OnDamagedBy;
            health = null;
        }

        PlayerHealth health;

        void Sample(Player player, float t, int enemies, int gems)
        {
            // Floored at 0.1 s so a near-zero gap can't blow up the rate; 500 damage over a 5 s
            // window gives dps_5s 100.
            float span = Mathf.Max(0.1f, t - lastSampleT);
            lastSampleT = t;
            nextSampleAt = t + SampleEvery;

            var zoneMap = StageDirector.Current;
            var sb = new StringBuilder();
            // Zone is written 1-based with 0 meaning no zone map, matching the runs.csv zone
            // column.
            sb.Append(runKey).Append(',')
              .Append(Csv(CharacterName())).Append(',')
              .Append(F(t)).Append(',')
              .Append(Stage()).Append(',')
              .Append(zoneMap != null ? zoneMap.ZoneIndexAt(player.Position) + 1 : 0).Append(',')
              .Append(F(player.Health.Current)).Append(',')
              .Append(F(player.Health.Max)).Append(',')
              .Append(lastLevel).Append(',')
              .Append(gm.Kills).Append(',')
              .Append(enemies).Append(',')
              .Append(gems).Append(',')
              .Append(F(winIdle)).Append(',')
              .Append(F(winDealt / span)).Append(',')
              .Append(F(winTaken)).Append(',')
              .Append(F(frameN > 0 ? frameSum / frameN : 0f)).Append(',')
              .Append(F(frameMax)).Append(',')
              .Append(F(MemoryMb())).Append(',')
              .Append(player.Weapons != null ? player.Weapons.Weapons.Count : 0).Append('\n');

            // The window counters cover exactly one timeline row; run totals such as dealt and
            // taken are not reset.
            winDealt = winTaken = winIdle = frameSum = frameMax = 0f;
            frameN = 0;
            File.AppendAllText(timelineFile, sb.ToString());
        }

        void WriteRun()
        {
            // Ended before anything happened: not a run.
            if (gm.RunTime < 1f && gm.Kills == 0) return;
            // Marks the run as recorded, so Tick won't remove its files when the GameManager
            // changes.
            written = true;

            var p = Player.Instance;
            // Falls back to the character chosen at bootstrap when the player object is already
            // gone at run end.
            var def = p != null && p.Kit != null ? p.Kit.Definition : GameBootstrap.Instance ? GameBootstrap.Instance.Character : null;

            string result = gm.State == GameState.GameOver ? "died"
                          : gm.State == GameState.Victory ? "victory" : "quit";
            // A death with no killer caught in Tick takes the most recent damage source, so died
            // rows always carry a cause.
            if (result == "died" && killedBy.Length == 0) killedBy = lastHitBy;

            var zoneMap = StageDirector.Current;
            int zone = zoneMap != null && p != null ? zoneMap.ZoneIndexAt(p.Position) + 1 : 0;
            // Empty when there is no build headline; the out values are used only on success.
            string headline = BuildMoments.TryHeadline(out string h, out _) ? h : "";

            var ledger = RunEconomy.Instance;

            var row = new StringBuilder();
            row.Append(runKey).Append(',')
               .Append(when).Append(',')
               .Append(Csv(def != null ? def.Name : "Unknown")).Append(',')
               .Append(Csv(def != null ? def.Id : "")).Append(',')
               .Append(Difficulty.Level).Append(',')
               .Append(result).Append(',')
               .Append(F(gm.RunTime)).Append(',')
               .Append(F(Time.realtimeSinceStartup - realStart)).Append(',')
               .Append(Stage()).Append(',')
               .Append(zone).Append(',')
               .Append(p != null && p.Experience != null ? p.Experience.Level : lastLevel).Append(',')
               .Append(gm.Kills).Append(',')
               .Append(F(dealt)).Append(',')
               .Append(F(taken)).Append(',')
               .Append(F(idle)).Append(',')
               .Append(peakEnemies).Append(',')
               .Append(peakGems).Append(',')
               .Append(Csv(result == "died" ? killedBy : "")).Append(',')
               .Append(Csv(BotReport.DamageList(damageByEnemy))).Append(',')
               .Append(XpGem.Dropped - gemsDropped0).Append(',')
               .Append(XpGem.Collected - gemsCollected0).Append(',')
               .Append(F(XpGem.XpDropped - xpDropped0)).Append(',')
               .Append(F(XpGem.XpCollected - xpCollected0)).Append(',')
               .Append(ledger != null ? ledger.Wallet.Earned : 0L).Append(',')
               .Append(Csv(headline)).Append(',')
               .Append(Csv(string.Join(";", levelTimes))).Append(',')
               .Append(Csv(string.Join(";", picks.Select(p2 => p2.Replace(';', ','))))).Append(',')
               .Append(Coop.Active ? 1 : 0).Append(',')
               .Append(Csv(BuildInfo.Label)).Append(',')
               .Append(Csv(BuildInfo.Fingerprint)).Append(',')
               .Append(Csv(timelineFile != null ? Path.GetFileName(timelineFile) : ""));

            // Upsert replaces any row with the same key, so submitting the same run twice leaves a
            // single row.
            Upsert(runKey, row.ToString());
            // The upload queue gets the file path rather than its contents, so later resends read
            // the timeline as it stands then.
            PlayLogUploads.Submit(gm.RunId, RunsHeader, row.ToString(), timelineFile);

            Debug.Log($"[PlayLog] Logged run {runKey} ({result}, {F(gm.RunTime)} s) to {Dir}");
        }

        /// <summary>Replace this run's row or append it, keeping only the newest Kept.</summary>
        static void Upsert(string key, string row)
        {
            Directory.CreateDirectory(Dir);
            // The key is matched with its trailing comma so one run's key can't match a longer key
            // that starts the same way.
            var rows = ReadRows().Where(r => !r.StartsWith(key + ",", StringComparison.Ordinal)).ToList();
            rows.Add(row);
            // The oldest rows are at the front: with 203 rows the first 3 are dropped, leaving
            // Kept.
            if (rows.Count > Kept) rows.RemoveRange(0, rows.Count - Kept);
            WriteRows(rows);
        }

        static void RemoveRow(string key)
        {
            if (key == null || !File.Exists(RunsCsv)) return;
            var rows = ReadRows();
            if (rows.RemoveAll(r => r.StartsWith(key + ",", StringComparison.Ordinal)) > 0) WriteRows(rows);
        }

        static List<string> ReadRows()
        {
            if (!File.Exists(RunsCsv)) return new List<string>();
            // Blank lines, such as the trailing newline WriteRows adds, are not counted as rows.
            var lines = File.ReadAllLines(RunsCsv).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0) return lines;
            // The header must match exactly; any column change moves the old file aside and starts
            // a fresh table.
            if (lines[0] != RunsHeader)
            {
                // Old columns: keep the data readable rather than appending misaligned rows under a
                // header that says something else.
                File.Move(RunsCsv, Path.Combine(Dir, string.Format("runs-old-{0:yyyyMMdd-HHmmss}.csv", DateTime.Now)));
                return new List<string>();
            }
            // The header comes off here; WriteRows puts the current one back.
            lines.RemoveAt(0);
            return lines;
        }

        static void WriteRows(List<string> rows)
        {
            // Worth a little durability versus a half-written table the game then can't re-read.
            string tmp = RunsCsv + ".tmp";
            // The full table goes to a temp file first, so runs.csv is replaced only once the new
            // copy is complete.
            File.WriteAllText(tmp, RunsHeader + "\n" + string.Join("\n", rows) + "\n");
            // File.Move won't overwrite an existing file, so the old table has to be deleted
            // first.
            if (File.Exists(RunsCsv)) File.Delete(RunsCsv);
            File.Move(tmp, RunsCsv);
        }

        static void Prune()
        {
            var files = Directory.GetFiles(TimelineDir, "*.csv");
            // Nothing is deleted until there are more than Kept files; with 203, the 3 oldest go.
            if (files.Length <= Kept) return;
            Array.Sort(files, StringComparer.Ordinal); // stamped in the name, so this is chronological
            // Files that fail to delete are skipped; a later prune tries them again.
            for (int i = 0; i < files.Length - Kept; i++)
            {
                try { File.Delete(files[i]); }
                catch { }
            }
        }

        // ------------------------------------------------------------------

        void OnEnemyHit(Enemy e, float amount)
        {
            // Counts every enemy hit while logging; the total is the player's damage dealt this
            // run.
            if (!logging) return;
            dealt += amount;
            winDealt += amount;
        }

        void OnDamaged(float amount)
        {
            try
            {
                if (!logging) return;
                taken += amount;
                winTaken += amount;

                // Ground hazards are recognised by their tick size; otherwise the nearest enemy
                // within 8 units is charged, and with none nearby it's the environment.
                string src = "environment";
                var p = Player.Instance;
                if (p != null)
                {
                    float max = p.Health.Max;
                    // Ground damage is matched by exact tick size for the player's current max
                    // health; a hit of another size falls through to the nearest-enemy guess.
                    if (ElementalGround.PlayerPoisoned
                        && Mathf.Approximately(amount, ElementalGround.PoisonTick(max)))
                        src = "toxic bog (poison)";
                    else if (ElementalGround.PlayerBurning
                        && Mathf.Approximately(amount, ElementalGround.BurnTick(max)))
                        src = "burning ground";
                    else
                    {
                        // Reuses the one-slot buffer and looks 8 units out, farther than any fixed
                        // hit range the code names.
                        EnemyRegistry.GetNearest(p.Position, 8f, 1, nearest);
                        if (nearest.Count > 0 && nearest[0].Definition != null)
                            src = nearest[0].IsBoss ? "BOSS" : nearest[0].Definition.name;
                    }
                }

                lastHitBy = src;
                Book(src, amount);
            }
            catch (Exception e) { Debug.LogWarning("[PlayLog] " + e.Message); }
        }

        /// <summary>The engine names the attacker of a hit, so this corrects the guess OnDamaged just
        /// booked rather than booking the hit a second time.</summary>
        void OnDamagedBy(float amount, Enemy attacker)
        {
            try
            {
                if (!logging) return;
                string src = attacker != null && attacker.Definition != null
                    ? (attacker.IsBoss ? "BOSS" : attacker.Definition.name)
                    : BotRunner.NoAttackerSource();
                // When the guess already named this attacker the booking stands as made.
                if (src == lastHitBy) return;

                // Move exactly what the guess booked.
                float held;
                damageByEnemy.TryGetValue(lastHitBy, out held);
                // A remainder within 0.001 counts as zero and the entry is removed, so float
                // leftovers don't show as tiny sources.
                if (held - amount > 0.001f) damageByEnemy[lastHitBy] = held - amount;
                else damageByEnemy.Remove(lastHitBy);

                lastHitBy = src;
                Book(src, amount);
            }
            catch (Exception e) { Debug.LogWarning("[PlayLog] " + e.Message); }
        }

        void Book(string source, float amount)
        {
            // A source not seen yet reads as 0, so the first hit creates the entry.
            damageByEnemy.TryGetValue(source, out float held);
            damageByEnemy[source] = held + amount;
        }

        string CharacterName()
        {
            var p = Player.Instance;
            var def = p != null && p.Kit != null ? p.Kit.Definition : null;
            return def != null ? def.Name : "Unknown";
        }

        static int Stage()
        {
            return GameBootstrap.Instance ? GameBootstrap.Instance.Stage : 1;
        }

        /// <summary>Managed heap plus what the native allocator is holding, excluding reserved.</summary>
        static float MemoryMb()
        {
            // Byte totals are shown in MiB: 268435456 bytes reads as 256.
            return (GC.GetTotalMemory(false) + Profiler.GetTotalAllocatedMemoryLong()) / (1024f * 1024f);
        }

        static string F(float v)
        {
            // NaN or infinity would corrupt a numeric column, so they become 0; other values keep
            // at most two decimals, 3.14159 to "3.14" and 2.0 to "2".
            return float.IsNaN(v) || float.IsInfinity(v) ? "0" : v.ToString("0.##", Inv);
        }

        /// <summary>CSV field quoting, so a comma or quote in a value keeps the column count.</summary>
        static string Csv(string s)
        {
            // Line breaks become spaces so a value can never split a row across lines.
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
            // Only commas and quotes force quoting; plain values go out unchanged.
            if (s.IndexOfAny(new[] { ',', '"' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>
    /// Publishes a finished run's PlayLogs row and timeline to the tuning site, so the next balance
    /// report is made from the players who played the build it's about. The local csv stays the
    /// source: this only copies.
    ///
    /// Runs wait in a small outbox on disk and are sent one at a time; a run the site never hears
    /// about is resent until it answers, bounded at 20 waiting rows.
    /// </summary>
    public static class PlayLogUploads
    {
        [Serializable]
        class Waiting
        {
            public string run;
            public string version;
            public string name;
            public string header;
            public string row;
            public string timelineFile;  // the timeline is read at send time, so retries send the final file
            public int coop;
        }

        [Serializable]
        class Outbox
        {
            public List<Waiting> Runs = new List<Waiting>();
        }

        [Serializable]
        class Post
        {
            public string run;
            public string version;
            public string player;
            public string name;
            public string header;
            public string row;
            public string timeline;
            public int coop;
        }

        const string PostUrl = "https://playlogs.example/api/playlogs";
        const int MaxWaiting = 20;

        /// <summary>Past this the timeline is cut at a row boundary, which beats refusing the whole run.</summary>
        const int MaxTimelineBytes = 900 * 1000;

        static Outbox outbox;
        static bool sending;

        static string FilePath => Path.Combine(Application.persistentDataPath, "playlog-uploads.json");

        /// <summary>
        /// Uploads need the build allowance and the player's opt-in, and never happen for the bot
        /// or in batch mode.
        /// </summary>
        static bool Enabled => OnlineScores.BuildPosts && GameSettings.SharePlayLogs
            && !BotInput.Active && !Application.isBatchMode;

        /// <summary>
        /// Statics are cleared on each play-mode start, so a previous session's outbox or in-flight
        /// flag isn't carried over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            outbox = null;
            sending = false;
        }

        // Removing before adding keeps the handler from being subscribed twice.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook()
        {
            GameSettings.Changed -= SendWaiting;
            GameSettings.Changed += SendWaiting;
        }

        /// <summary>Opting in later sends what's already waiting, earlier runs included.</summary>
        static void SendWaiting()
        {
            try
            {
                if (!Enabled) return;
                Load();
                Send();
            }
            catch (Exception e) { Debug.LogWarning("[PlayLogUploads] " + e.Message); }
        }

        /// <summary>Queue the run that just wrote its PlayLogs row and start sending. No-op when
        /// sharing is off, for the bot and in batch mode.</summary>
        public static void Submit(string runId, string header, string row, string timelineFile)
        {
            try
            {
                if (!Enabled || string.IsNullOrEmpty(runId)) return;
                var wo = CoopSession.Instance;
                var w = new Waiting
                {
                    run = runId,
                    version = BuildInfo.Version,
                    name = Coop.PlayerName,
                    header = header,
                    row = row,
                    timelineFile = timelineFile ?? "",
                    coop = Coop.Active && wo != null ? wo.Seed : 0
                };
                // Loaded lazily and kept in memory afterwards; later changes to the file on disk
                // aren't read again.
                Load();
                // Same run reported twice keeps one entry.
                outbox.Runs.RemoveAll(r => r.run == w.run);
                // New runs go at the back; Send always takes the front, so runs go out oldest
                // first.
                outbox.Runs.Add(w);
                // Past MaxWaiting the oldest unsent runs are dropped: with 21 waiting the first
                // one goes.
                if (outbox.Runs.Count > MaxWaiting) outbox.Runs.RemoveRange(0, outbox.Runs.Count - MaxWaiting);
                Save();
                Send();
            }
            catch (Exception e) { Debug.LogWarning("[PlayLogUploads] Couldn't queue the run: " + e.Message); }
        }

        static void Load()
        {
            if (outbox != null) return;
            outbox = SafeJsonFile.Load<Outbox>(FilePath, "[PlayLogUploads]") ?? new Outbox();
            outbox.Runs ??= new List<Waiting>();
        }

        static void Save()
        {
            SafeJsonFile.Save(FilePath, outbox, "[PlayLogUploads]");
        }

        static string ReadTimeline(string file)
        {
            try
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return "";
                string text = File.ReadAllText(file);
                // Cut just after the last newline at or before the limit so no partial row is
                // sent; with no newline in range the result is empty.
                return text.Length <= MaxTimelineBytes
                    ? text
                    : text.Substring(0, text.LastIndexOf('\n', MaxTimelineBytes) + 1);
            }
            catch { return ""; }
        }

        static void Send()
        {
            // Only one request is in flight at a time; the completion handler calls Send again for
            // the next run.
            if (sending || outbox == null || outbox.Runs.Count == 0) return;
            var w = outbox.Runs[0];
            var post = new Post
            {
                run = w.run,
                version = w.version,
                player = OnlineScores.PlayerId,
                name = w.name,
                header = w.header,
                row = w.row,
                timeline = ReadTimeline(w.timelineFile),
                coop = w.coop
            };
            byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(post));
            var request = new UnityWebRequest(PostUrl, UnityWebRequest.kHttpVerbPOST);
            request.uploadHandler = new UploadHandlerRaw(bytes) { contentType = "application/json" };
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 30;
            request.SetRequestHeader("X-Bonk-Signature", OnlineScores.Sign(bytes));
            // Set only once the request is fully built, so a throw before this point can't leave
            // sending stuck on.
            sending = true;

            request.SendWebRequest().completed += _ =>
            {
                sending = false;
                long status = request.responseCode;
                bool connected = request.result == UnityWebRequest.Result.Success
                              || request.result == UnityWebRequest.Result.ProtocolError;

                // Resend when the request dies and when the server asks again later (throttle or
                // 5xx); on 200 the row leaves the outbox. A 4xx verdict is final.
                bool retry = connected
                    && (status == 200 || (status >= 400 && status < 500 && status != 408 && status != 429));
                if (!retry)
                    Debug.Log("[PlayLogUploads] Couldn't upload a run yet (" + (connected ? "HTTP " + status : request.error) + "); it'll go next time.");
                else if (status != 200)
                    Debug.Log($"[PlayLogUploads] The site turned a run away (HTTP {status}): {request.downloadHandler.text}");
                request.Dispose();
                if (!retry) return;

                if (outbox.Runs.Remove(w)) Save();
                Send();
            };
        }
    }
}
