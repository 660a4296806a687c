/*
 * Collects everything a bot session produces in memory and turns it into text files on demand.
 * Add, Event, Offer and TimelineRow are the recording calls. Timeline rows go straight into a
 * StringBuilder as CSV. Runs, findings, events, shots and labs stay as lists until Flush, which
 * builds CSV, JSON, HTML and Markdown from the current state and overwrites the files, so Flush
 * can run mid-session and again at the end. BuildMarkdown assembles report.md from a fixed
 * sequence of section writers, and most of them skip themselves when they have no data. Shared
 * helpers at the end format numbers independently of locale and escape text for CSV, JSON and
 * Markdown cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrateNo
{
    /// <summary>
    /// Everything the bot writes: report.md (the human summary), findings.json (the machine list an
    /// agent iterates on), runs.csv (one row per run), timeline.csv (sampled mid-run state),
    /// events.csv (zone clears, seals, the warden, vendor buys, level-ups, deaths with causes),
    /// lab.csv when the DPS lab ran, gallery.html plus the PNGs when shots are on, and a folder
    /// "latest" pointer. Findings are deduplicated by category+key (the message when no key is given)
    /// so 2000 runs produce a short list with counts, not 200 000 lines.
    /// </summary>
    public partial class BotReport
    {
        /// <summary>
        /// Settings the report reads: OutDir at construction, then Difficulty, Survive,
        /// MaxRunSeconds and Describe() when files are built.
        /// </summary>
        public readonly BotConfig Config;
        public readonly string Dir;
        /// <summary>
        /// Finished run records. Every per-run table, CSV row and aggregate is computed from this
        /// list when Flush runs, so a run added later appears on the next Flush.
        /// </summary>
        public readonly List<BotRun> Runs = new List<BotRun>();
        /// <summary>
        /// Deduplicated findings in first-seen order. byKey holds the same objects, so a repeat
        /// bumps the Count of the entry already in this list.
        /// </summary>
        public readonly List<BotFinding> Findings = new List<BotFinding>();
        public readonly List<BotEvent> Events = new List<BotEvent>();
        public readonly List<BotShot> Shots = new List<BotShot>();
        /// <summary>
        /// Card title mapped to the number of offers it appeared in. Offer fills it, and
        /// AppendObservations reads it to spot rarely offered cards.
        /// </summary>
        public readonly Dictionary<string, int> Offered = new Dictionary<string, int>();
        /// <summary>
        /// Free-text observations supplied from outside. AppendObservations prints them before its
        /// own heuristic lines.
        /// </summary>
        public readonly List<string> Notes = new List<string>();
        public readonly List<BotLab> Labs = new List<BotLab>();
        /// <summary>
        /// Set when the report object is created. report.md shows it as the start time, and the gap
        /// between it and the current clock as the wall time.
        /// </summary>
        public readonly DateTime Started = DateTime.Now;
        /// <summary>
        /// While false, the verdict line in report.md is marked as still in progress.
        /// </summary>
        public bool Finished;
        /// <summary>
        /// Any non-null value makes the verdict ABORTED, whatever the error and warning counts. It
        /// also adds a quoted line giving the reason.
        /// </summary>
        public string AbortReason;

        /// <summary>
        /// Creates the output folder up front, including any missing parent folders; an existing
        /// folder is left as it is. Flush can then write without checking. A failure here is thrown
        /// from the constructor, unlike write failures in Flush, which are caught.
        /// </summary>
        public BotReport(BotConfig config)
        {
            Config = config;
            Dir = config.OutDir;
            Directory.CreateDirectory(Dir);
        }

        /// <summary>
        /// Timeline rows are appended here as they are sampled rather than kept as objects. The
        /// header's column order must stay in step with the Append chain in TimelineRow.
        /// </summary>
        readonly StringBuilder timeline = new StringBuilder("run,character,t,stage,zone,hp,max_hp,level,kills,enemies,gems,idle_s,dps_5s,dmg_taken_5s,frame_ms_avg,frame_ms_max,mem_mb,weapons\n");
        /// <summary>
        /// Dedup index keyed by category|fingerprint, or category|message when no fingerprint is
        /// given. It holds the same instances as Findings.
        /// </summary>
        readonly Dictionary<string, BotFinding> byKey = new Dictionary<string, BotFinding>();

        /// <summary>
        /// Records a finding once per key. A repeat only increments Count and returns the stored
        /// finding, so the run, sim time and context of the first sighting are kept. Only that
        /// first sighting is logged. Example: calling Add("warn", "perf", "slow frame") twice
        /// yields one finding keyed "perf|slow frame" and one log line. Severity must be non-null,
        /// because it is upper-cased for the log.
        /// </summary>
        public BotFinding Add(string severity, string category, string message, string fingerprint = null, BotRun run = null, float runTime = 0f, string flowContext = null)
        {
            // Without a fingerprint the message text is the key, so messages that embed changing
            // numbers become separate findings. Passing a stable fingerprint merges them.
            string key = category + "|" + (fingerprint ?? message);
            if (byKey.TryGetValue(key, out var existing))
            {
                existing.Count++;
                return existing;
            }
            var finding = new BotFinding
            {
                Severity = severity, Category = category, Message = message, Key = key,
                Run = run != null ? run.Id : -1, SimTime = runTime, Where = flowContext,
            };
            byKey[key] = finding;
            Findings.Add(finding);
            Debug.Log($"[Bot] {severity.ToUpperInvariant()} [{category}] {message}" + (run != null ? $" (run {run.Id}, t={runTime:0.0}s)" : ""));
            return finding;
        }

        /// <summary>
        /// A null run is stored as run -1. The detail is only CSV-escaped when events.csv is built.
        /// </summary>
        public void Event(BotRun run, float t, string type, string detail = "")
        {
            Events.Add(new BotEvent { Run = run != null ? run.Id : -1, T = t, Type = type, Detail = detail });
        }

        /// <summary>
        /// Counts each listed option once per call, by title. Options that share a title add to the
        /// same counter, and a title repeated within one offer counts twice. TryGetValue leaves c
        /// at 0 for a new title, so the first sighting stores 1.
        /// </summary>
        public void Offer(IList<UpgradeOption> options)
        {
            foreach (var o in options)
            {
                Offered.TryGetValue(o.Title, out var c);
                Offered[o.Title] = c + 1;
            }
        }

        /// <summary>
        /// Writes one timeline.csv line immediately. Stage, level and kills are read from the run
        /// record as it stands at the sample. The character name goes through Csv and every float
        /// through F, so commas in names and the machine's locale cannot break the columns.
        /// </summary>
        public void TimelineRow(BotRun r, float t, int zone, float hp, float maxHp, int enemies, int gems, float idle, float dps, float taken, float frameAvg, float frameMax, float memMb, int weapons)
        {
            timeline.Append(r.Id).Append(',').Append(Csv(r.Character)).Append(',').Append(F(t)).Append(',')
                .Append(r.Stage).Append(',').Append(zone).Append(',')
                .Append(F(hp)).Append(',').Append(F(maxHp)).Append(',').Append(r.Level).Append(',')
                .Append(r.Kills).Append(',').Append(enemies).Append(',').Append(gems).Append(',')
                .Append(F(idle)).Append(',').Append(F(dps)).Append(',').Append(F(taken)).Append(',')
                .Append(F(frameAvg)).Append(',').Append(F(frameMax)).Append(',').Append(F(memMb)).Append(',')
                .Append(weapons).Append('\n');
        }

        /// <summary>
        /// Rewrites every output file from the current in-memory state. Any exception stops the
        /// remaining writes and is logged as a warning instead of being thrown, so a disk problem
        /// does not end the bot. Files already written during this call stay on disk.
        /// </summary>
        public void Flush()
        {
            try
            {
                File.WriteAllText(Path.Combine(Dir, "report.md"), BuildMarkdown());
                File.WriteAllText(Path.Combine(Dir, "findings.json"), BuildFindingsJson());
                File.WriteAllText(Path.Combine(Dir, "runs.csv"), BuildRunsCsv());
                File.WriteAllText(Path.Combine(Dir, "events.csv"), BuildEventsCsv());
                File.WriteAllText(Path.Combine(Dir, "timeline.csv"), timeline.ToString());
                // lab.csv and gallery.html are only written when there is data for them.
                if (Labs.Count > 0)
                    File.WriteAllText(Path.Combine(Dir, "lab.csv"), BuildLabCsv());
                if (Shots.Count > 0)
                    File.WriteAllText(Path.Combine(Dir, "gallery.html"), BuildGallery());

                // latest.txt in the parent folder holds this session's folder path. When Dir has
                // no parent part, such as a bare relative folder name, no pointer is written.
                var parent = Path.GetDirectoryName(Dir);
                if (!string.IsNullOrEmpty(parent))
                    File.WriteAllText(Path.Combine(parent, "latest.txt"), Dir);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Bot] Couldn't write the report to {Dir}: {e.Message}");
            }
        }

        /// <summary>
        /// One row per run, in the header's column order. GateCsv supplies the twelve gate columns.
        /// Difficulty is the session-wide Config value, repeated on every row. The per-enemy damage
        /// list goes through Csv because the names in it can contain commas.
        /// </summary>
        string BuildRunsCsv()
        {
            var sb = new StringBuilder("run,character,policy,style,seed,result,sim_s,real_s,stage,zone,level,kills,dmg_dealt,dmg_taken,idle_s,peak_enemies,peak_gems,falls,exceptions,killed_by,boss_kill_s,stuck_s,frame_p50_ms,frame_p95_ms,frame_p99_ms,frame_max_ms,mem_start_mb,mem_end_mb,ace,start_min,items,torches,chests_opened,chests_bought,vendor_buys,seals,cash_earned,end_threat,end_hp_mult,end_dmg_mult,end_spawn_mult,reached_gate,warden_min,seal1_min,seal2_min,seal3_min,gate_min,boss_spawn_min,boss_kill_min,boss_ttk_s,portal_min,death_min,stage3_min,difficulty,dmg_by_enemy,code,strikes_aimed,strikes_landed,strikes_dodged,own_fire_s\n");
            foreach (var r in Runs)
            {
                sb.Append(r.Id).Append(',').Append(Csv(r.Character)).Append(',').Append(r.Policy).Append(',').Append(r.Style).Append(',').Append(r.Seed).Append(',')
                    .Append(r.Result).Append(',').Append(F(r.SimSeconds)).Append(',').Append(F(r.RealSeconds)).Append(',')
                    .Append(r.Stage).Append(',').Append(r.MaxZone).Append(',').Append(r.Level).Append(',').Append(r.Kills).Append(',')
                    .Append(F(r.DamageDealt)).Append(',').Append(F(r.DamageTaken)).Append(',').Append(F(r.IdleSeconds)).Append(',')
                    .Append(r.PeakEnemies).Append(',').Append(r.PeakGems).Append(',').Append(r.Falls).Append(',').Append(r.Exceptions).Append(',')
                    .Append(Csv(r.KilledBy)).Append(',').Append(F(r.BossKillSeconds)).Append(',').Append(F(r.StuckSeconds)).Append(',')
                    .Append(F(r.FrameP50)).Append(',').Append(F(r.FrameP95)).Append(',').Append(F(r.FrameP99)).Append(',').Append(F(r.FrameMax)).Append(',')
                    .Append(F(r.MemStartMb)).Append(',').Append(F(r.MemEndMb)).Append(',')
                    .Append(r.Ace ? 1 : 0).Append(',').Append(F(r.StartMinute)).Append(',').Append(r.Items).Append(',').Append(r.Torches).Append(',')
                    .Append(r.ChestsOpened).Append(',').Append(r.ChestsBought).Append(',').Append(r.VendorBuys).Append(',').Append(r.Seals).Append(',')
                    .Append(r.CashEarned).Append(',')
                    .Append(Csv(r.EndThreat)).Append(',').Append(F(r.EndHealthMult)).Append(',').Append(F(r.EndDamageMult)).Append(',').Append(F(r.EndSpawnMult)).Append(',')
                    .Append(GateCsv(r)).Append(',').Append(Config.Difficulty).Append(',').Append(Csv(DamageList(r.DamageByEnemy))).Append(',')
                    .Append(Csv(BuildInfo.Fingerprint)).Append(',').Append(r.StrikesAimed).Append(',').Append(r.StrikesLanded).Append(',').Append(r.StrikesDodged).Append(',').Append(F(r.OwnFireSeconds))
                    .Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Flattens per-enemy damage into name:amount pairs joined by ';', highest first. Amounts
        /// are rounded to whole numbers with invariant formatting. Separator characters in names
        /// are replaced (';' becomes ',' and ':' becomes a space) so the pairs stay splittable.
        /// Example: {Rat: 12.6, Bat: 40.2} gives "Bat:40;Rat:13". An empty dictionary gives an
        /// empty string.
        /// </summary>
        public static string DamageList(Dictionary<string, float> byEnemy)
        {
            return string.Join(";", byEnemy.OrderByDescending(kv => kv.Value)
                .Select(kv => kv.Key.Replace(';', ',').Replace(':', ' ') + ":" + Mathf.RoundToInt(kv.Value).ToString(Inv)));
        }

        /// <summary>
        /// Type is written unescaped; only the free-form detail goes through Csv.
        /// </summary>
        string BuildEventsCsv()
        {
            var sb = new StringBuilder("run,t,type,detail\n");
            foreach (var e in Events)
                sb.Append(e.Run).Append(',').Append(F(e.T)).Append(',').Append(e.Type).Append(',').Append(Csv(e.Detail)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Hand-built JSON array with one object per finding and a comma after every object except
        /// the last; with no findings it is just the brackets. sim_time goes through F, so NaN or
        /// infinity becomes 0 and the output stays valid JSON. A null Where becomes an empty
        /// string.
        /// </summary>
        string BuildFindingsJson()
        {
            var sb = new StringBuilder("[\n");
            for (int i = 0; i < Findings.Count; i++)
            {
                var f = Findings[i];
                sb.Append("  {\"severity\":").Append(Json(f.Severity))
                  .Append(",\"category\":").Append(Json(f.Category))
                  .Append(",\"message\":").Append(Json(f.Message))
                  .Append(",\"count\":").Append(f.Count)
                  .Append(",\"run\":").Append(f.Run)
                  .Append(",\"sim_time\":").Append(F(f.SimTime))
                  .Append(",\"where\":").Append(Json(f.Where ?? ""))
                  .Append('}').Append(i + 1 < Findings.Count ? ",\n" : "\n");
            }
            return sb.Append("]\n").ToString();
        }

        /// <summary>
        /// HTML page that links each recorded shot from the shots/ subfolder. Each caption gives
        /// the run, the tag and the capture time in seconds. The image files themselves are not
        /// written by this method.
        /// </summary>
        string BuildGallery()
        {
            var sb = new StringBuilder("<!doctype html><meta charset=utf-8><title>Bot screenshots</title>");
            sb.Append("<body style=\"background:#111;color:#ddd;font:14px sans-serif\"><h2>Bot screenshots</h2><div style=\"display:flex;flex-wrap:wrap;gap:12px\">");
            foreach (var s in Shots)
                sb.Append("<figure style=\"margin:0;width:480px\"><a href=\"shots/").Append(s.File).Append("\"><img src=\"shots/").Append(s.File)
                  .Append("\" style=\"width:480px\"></a><figcaption>run ").Append(s.Run).Append(" · ").Append(s.Tag).Append(" · ").Append(F(s.T)).Append("s</figcaption></figure>");
            return sb.Append("</div>").ToString();
        }

        /// <summary>
        /// Builds report.md: a header with the verdict, the sections in a fixed order, then a key
        /// to the files. The verdict checks abort first, then errors, then warnings; with no abort,
        /// 0 errors and 2 warnings it reads "PASS with warnings". Errors and Warnings count
        /// distinct findings, not their Count, so one error seen 500 times is 1 error.
        /// </summary>
        string BuildMarkdown()
        {
            var sb = new StringBuilder();
            int errors = Errors, warnings = Warnings;
            string verdict = AbortReason != null ? "ABORTED" : errors > 0 ? "FAIL" : warnings > 0 ? "PASS with warnings" : "PASS";
            sb.AppendLine("# VelraLia: bot report").AppendLine();
            sb.AppendLine($"**Verdict: {verdict}** — {errors} error(s), {warnings} warning(s), {Runs.Count} run(s){(Finished ? "" : " (still in progress)")}").AppendLine();
            if (AbortReason != null)
                sb.AppendLine($"> Aborted: {AbortReason}").AppendLine();
            sb.AppendLine($"- Build: {BuildInfo.Label}");
            sb.AppendLine($"- Code: {BuildInfo.Fingerprint}");
            // The wall time uses the hh:mm:ss parts of a TimeSpan, which leave out whole days.
            sb.AppendLine($"- Started: {Started:yyyy-MM-dd HH:mm:ss}, wall time {DateTime.Now - Started:hh\\:mm\\:ss}");
            sb.AppendLine($"- Machine: {SystemInfo.processorType}, {SystemInfo.systemMemorySize} MB RAM, GPU {SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsDeviceType})");
            sb.AppendLine($"- Config: {Config.Describe()}").AppendLine();

            AppendFindings(sb);
            AppendRuns(sb);
            AppendAce(sb);
            AppendGate(sb);
            AppendLab(sb);
            AppendCharacters(sb);
            AppendPacing(sb);
            AppendDamage(sb);
            AppendElements(sb);
            AppendUpgrades(sb);
            AppendPerformance(sb);
            AppendObservations(sb);

            sb.AppendLine("## Files").AppendLine();
            sb.AppendLine("`runs.csv` one row per run (with the gate metrics) · `events.csv` zone/seal/warden/gate/boss/level/pick log · `timeline.csv` 5-second samples · `findings.json` · `lab.csv` one row per DPS lab test · `gallery.html` + `shots/` when screenshots were on.");
            return sb.ToString();
        }

        /// <summary>
        /// Sorts errors first, then "warn", then any other severity. OrderBy is stable, so findings
        /// keep their first-seen order within a severity. A finding without a run gets an empty
        /// First-at cell, and its sim time is rounded to whole seconds.
        /// </summary>
        void AppendFindings(StringBuilder sb)
        {
            sb.AppendLine("## Findings").AppendLine();
            if (Findings.Count == 0)
            {
                sb.AppendLine("Nothing flagged.").AppendLine();
                return;
            }
            sb.AppendLine("| Severity | Category | What | Seen | First at |");
            sb.AppendLine("|---|---|---|---|---|");
            foreach (var f in Findings.OrderBy(f => f.Severity == "error" ? 0 : f.Severity == "warn" ? 1 : 2))
            {
                var where = f.Run >= 0 ? $"run {f.Run}, {f.SimTime:0}s" + (string.IsNullOrEmpty(f.Where) ? "" : ", " + f.Where) : "";
                sb.AppendLine($"| {f.Severity} | {f.Category} | {MdCell(f.Message)} | {f.Count}x | {MdCell(where)} |");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// One table row per run in insertion order, followed by the command-line hint for
        /// replaying a single run.
        /// </summary>
        void AppendRuns(StringBuilder sb)
        {
            sb.AppendLine("## Runs").AppendLine();
            if (Runs.Count == 0)
            {
                sb.AppendLine("No soak runs.").AppendLine();
                return;
            }
            sb.AppendLine("| # | Character | Policy / style | Seed | Result | Time | Stage/zone | Lv | Kills | Dmg dealt | Dmg taken | Killed by |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|");
            foreach (var r in Runs)
                sb.AppendLine($"| {r.Id} | {r.Character} | {r.Policy} / {r.Style} | {r.Seed} | {r.Result} | {Mmss(r.SimSeconds)} | {r.Stage}/{r.MaxZone} | {r.Level} | {r.Kills} | {r.DamageDealt:0} | {r.DamageTaken:0} | {r.KilledBy} |");
            sb.AppendLine().AppendLine("Replay one: `-bot -botchars <name> -botseed <seed> -botruns 1 -botpolicy <policy> -botstyle <style>` (add `-botgod` / the same `-botminutes`).").AppendLine();
        }

        /// <summary>
        /// Covers runs marked Ace plus any run started from a later minute. The headline prefers
        /// the "too easy" reading. If any run hit the time cap, it reports that and cites the
        /// longest capped run. Only when none did and some died does it report the median, earliest
        /// and latest death. Runs with other results feed neither headline.
        /// </summary>
        void AppendAce(StringBuilder sb)
        {
            var aceRuns = Runs.Where(r => r.Ace || r.StartMinute > 0f).ToList();
            if (aceRuns.Count == 0)
                return;
            sb.AppendLine("## Ace bot: when does the difficulty catch up?").AppendLine();
            var noCap = aceRuns.Where(r => r.Result == "time-cap").ToList();
            var died = aceRuns.Where(r => r.Result == "died").ToList();
            if (noCap.Count > 0)
            {
                var last = noCap.OrderByDescending(r => r.SimSeconds).First();
                sb.AppendLine($"**Too easy: {noCap.Count} of {aceRuns.Count} run(s) outlived the time cap.** The horde never caught the ace bot " +
                              $"(run {last.Id} reached {Mmss(last.SimSeconds)} at threat \"{last.EndThreat}\": enemy HP x{last.EndHealthMult:0.0}, damage x{last.EndDamageMult:0.00}, numbers x{last.EndSpawnMult:0.0}).")
                    .AppendLine();
            }
            else if (died.Count > 0)
                sb.AppendLine($"**The difficulty caught the ace bot in every finished run.** Median death at {Mmss(Median(died.Select(r => r.SimSeconds)))} (earliest {Mmss(died.Min(r => r.SimSeconds))}, latest {Mmss(died.Max(r => r.SimSeconds))}).").AppendLine();

            sb.AppendLine("| # | Character | Started at | Result | Ended at | Played | Lv | Items | Torches | Chests (bought) | Vendor buys | Seals | Threat at end | Enemy HP / dmg | Killed by |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|---|---|---|");
            foreach (var r in aceRuns)
            {
                // Time actually played after the jump. The skipped start minutes are subtracted
                // from SimSeconds and the result is clamped at zero. Example: StartMinute 10 and
                // SimSeconds 900 give 900 − 600 = 300 s, shown as 5:00.
                float played = Mathf.Max(0f, r.SimSeconds - r.StartMinute * 60f);
                sb.AppendLine($"| {r.Id} | {r.Character} | {(r.StartMinute > 0f ? Mmss(r.StartMinute * 60f) : "0:00")} | {r.Result} | {Mmss(r.SimSeconds)} | {Mmss(played)} | {r.Level} | {r.Items} | {r.Torches} | {r.ChestsOpened} ({r.ChestsBought}) | {r.VendorBuys} | {r.Seals} | {MdCell(r.EndThreat)} | x{r.EndHealthMult:0.0} / x{r.EndDamageMult:0.00} | {MdCell(r.KilledBy)} |");
            }
            sb.AppendLine();

            // Fast-forward sweep: same build started at different minutes.
            var bySweep = aceRuns.GroupBy(r => r.StartMinute).OrderBy(g => g.Key).ToList();
            // aceRuns is non-empty here, so bySweep has at least one group. The sweep table
            // appears when runs started at more than one minute, or when the only start minute is
            // a jump. Runs that all began at 0 skip it.
            if (bySweep.Count > 1 || bySweep[0].Key > 0f)
            {
                sb.AppendLine("Fast-forward sweep: how long the bot lasted once dropped into each minute.").AppendLine();
                sb.AppendLine("| Start | Runs | Died | Median time played after the jump | Median level at the end |");
                sb.AppendLine("|---|---|---|---|---|");
                foreach (var g in bySweep)
                    sb.AppendLine($"| {Mmss(g.Key * 60f)} | {g.Count()} | {g.Count(r => r.Result == "died")} | {Mmss(Median(g.Select(r => Mathf.Max(0f, r.SimSeconds - r.StartMinute * 60f))))} | {Median(g.Select(r => (float)r.Level)):0} |");
                sb.AppendLine();
            }
            foreach (var r in aceRuns.Where(r => !string.IsNullOrEmpty(r.FastForward)))
                sb.AppendLine($"- Run {r.Id} fast-forward: {MdCell(r.FastForward)}");
            sb.AppendLine().AppendLine("Fast-forward copies the per-minute pace of full ace runs (`pace-profile.json` in the reports folder; every full ace run adds itself). Until some exist it estimates from the game's spawn, XP and cash formulas with an assumed kill rate, so early fast-forwards are rough.").AppendLine();
        }

        /// <summary>
        /// A run counts as survived on a time-cap, stages-cleared or victory result. Rates divide
        /// summed totals by summed sim time, floored at 1 s to avoid division by zero: 300 kills
        /// over 600 s in total gives 300 / 10 = 30.0 kills per minute. Furthest ranks runs by Stage
        /// × 10 + MaxZone, so stage 2 zone 1 (21) beats stage 1 zone 5 (15).
        /// </summary>
        void AppendCharacters(StringBuilder sb)
        {
            var by = Runs.GroupBy(r => r.Character).ToList();
            if (by.Count == 0)
                return;
            sb.AppendLine("## By character").AppendLine();
            sb.AppendLine("| Character | Runs | Survived cap | Median time | Best | Median level | Kills/min | Dmg dealt/s | Dmg taken/min | Furthest |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|");
            foreach (var g in by)
            {
                var rs = g.ToList();
                int survived = rs.Count(r => r.Result == "time-cap" || r.Result == "stages-cleared" || r.Result == "victory");
                float totalSec = Mathf.Max(1f, rs.Sum(r => r.SimSeconds));
                float kpm = rs.Sum(r => r.Kills) / (totalSec / 60f);
                float dealt = rs.Sum(r => r.DamageDealt) / totalSec;
                float takenPm = rs.Sum(r => r.DamageTaken) / (totalSec / 60f);
                var furthest = rs.OrderByDescending(r => r.Stage * 10 + r.MaxZone).First();
                sb.AppendLine($"| {g.Key} | {rs.Count} | {survived}/{rs.Count} | {Mmss(Median(rs.Select(r => r.SimSeconds)))} | {Mmss(rs.Max(r => r.SimSeconds))} | {Median(rs.Select(r => (float)r.Level)):0} | {kpm:0.0} | {dealt:0.0} | {takenPm:0} | stage {furthest.Stage} zone {furthest.MaxZone} |");
            }
            sb.AppendLine();
        }

        void AppendPacing(StringBuilder sb)
        {
            if (Runs.Count == 0)
                return;
            sb.AppendLine("## Pacing").AppendLine();
            var levelNotes = new List<string>();
            foreach (int lv in new[] { 2, 5, 10, 15 })
            {
                // LevelTimes holds the time each level was reached, starting at level 2, so level
                // lv sits at index lv − 2. Only runs with at least lv − 1 entries count. Level 10
                // reads index 8 from runs that have 9 or more entries.
                var times = Runs.Where(r => r.LevelTimes.Count >= lv - 1).Select(r => r.LevelTimes[lv - 2]).ToList();
                if (times.Count > 0)
                    levelNotes.Add($"level {lv}: median {Mmss(Median(times))} ({times.Count}/{Runs.Count} runs)");
            }
            if (levelNotes.Count > 0)
                sb.AppendLine("- Time to reach: " + string.Join(", ", levelNotes));

            float idle = Runs.Sum(r => r.IdleSeconds), totalTime = Mathf.Max(1f, Runs.Sum(r => r.SimSeconds));
            sb.AppendLine($"- Time with no enemy within 15 m: {idle / totalTime * 100f:0}% of play time");

            var sealNotes = new List<string>();
            // Each seal wait is measured from the previous seal, and the first from time 0. Seal i
            // only counts runs that also have seal i − 1. Example: s1.seal.0 at 300 s and
            // s1.seal.1 at 420 s give zone 1 5:00 and zone 2 2:00.
            for (int i = 0; i < 3; i++)
            {
                var waits = new List<float>();
                foreach (var r in Runs)
                {
                    if (i > 0 && !r.Marks.TryGetValue("s1.seal." + (i - 1), out float prev)) continue;
                    if (r.Marks.TryGetValue("s1.seal." + i, out float t)) waits.Add(t - (i > 0 ? r.Marks["s1.seal." + (i - 1)] : 0f));
                }
                if (waits.Count > 0)
                    sealNotes.Add($"zone {i + 1}: median {Mmss(Median(waits))} ({waits.Count} run(s))");
            }
            if (sealNotes.Count > 0)
                sb.AppendLine("- Stage 1 time to break each seal (from the previous seal): " + string.Join(", ", sealNotes));

            // A negative BossKillSeconds means the boss was not killed. Reaching the boss is
            // judged by the s1.boss.spawn mark instead, so the two counts can differ.
            var bossKills = Runs.Where(r => r.BossKillSeconds >= 0).Select(r => r.BossKillSeconds).ToList();
            int bossReached = Runs.Count(r => r.Marks.ContainsKey("s1.boss.spawn"));
            if (bossReached > 0)
                sb.AppendLine($"- Boss (stage 1): reached in {bossReached} run(s), killed in {bossKills.Count}" + (bossKills.Count > 0 ? $", median fight {Mmss(Median(bossKills))}" : ""));
            sb.AppendLine();
        }

        /// <summary>
        /// Sums per-enemy damage taken and kills across all runs. It lists every enemy seen in
        /// either total, sorted by damage, so an enemy with kills but no damage still shows with 0.
        /// Each share is against total damage, floored at 1 to avoid dividing by zero.
        /// </summary>
        void AppendDamage(StringBuilder sb)
        {
            if (Runs.Count == 0)
                return;
            var taken = new Dictionary<string, float>();
            var kills = new Dictionary<string, int>();
            foreach (var r in Runs)
            {
                foreach (var kv in r.DamageByEnemy) { taken.TryGetValue(kv.Key, out float d); taken[kv.Key] = d + kv.Value; }
                foreach (var kv in r.KillsByEnemy) { kills.TryGetValue(kv.Key, out int k); kills[kv.Key] = k + kv.Value; }
            }
            if (taken.Count == 0 && kills.Count == 0)
                return;
            sb.AppendLine("## Enemies").AppendLine();
            sb.AppendLine("| Enemy | Kills | Damage dealt to you | Share |");
            sb.AppendLine("|---|---|---|---|");
            float totalTaken = Mathf.Max(1f, taken.Values.Sum());
            foreach (var name in taken.Keys.Union(kills.Keys).OrderByDescending(n => taken.ContainsKey(n) ? taken[n] : 0f))
            {
                float d = taken.ContainsKey(name) ? taken[name] : 0f;
                int k = kills.ContainsKey(name) ? kills[name] : 0;
                sb.AppendLine($"| {name} | {k} | {d:0} | {d / totalTaken * 100f:0}% |");
            }
            sb.AppendLine("(Damage is attributed to the nearest enemy when you were hit, so it is approximate.)").AppendLine();
        }

        void AppendElements(StringBuilder sb)
        {
            if (Runs.Count == 0)
                return;
            // Damage by element is a flat array of 5 elements × 6 carriers. Index i is element i /
            // 6 and carrier i % 6, so index 13 is element 2, carrier 1. Each run's DamageByElement
            // must hold at least 30 entries, and Reactions at least StatusReactions.Count.
            const int carriers = 6;
            var total = new float[5 * carriers];
            var reactions = new int[StatusReactions.Count];
            foreach (var r in Runs)
            {
                for (int i = 0; i < total.Length; i++) total[i] += r.DamageByElement[i];
                for (int i = 0; i < reactions.Length; i++) reactions[i] += r.Reactions[i];
            }
            float all = Mathf.Max(1f, total.Sum());
            sb.AppendLine("## Elements and reactions").AppendLine();
            sb.AppendLine("| Element | Carrier | Damage | Share |");
            sb.AppendLine("|---|---|---|---|");
            for (int i = 0; i < total.Length; i++)
            {
                // Element and carrier combinations with no damage are left out of the table.
                if (total[i] <= 0f) continue;
                var element = (Element)(i / carriers);
                var carrier = (CarrierType)(i % carriers);
                sb.AppendLine($"| {element} | {carrier} | {total[i]:0} | {total[i] / all * 100f:0.0}% |");
            }
            sb.AppendLine();

            // Reactions that never fired are dropped; the rest are sorted by count, highest first.
            var fired = Enumerable.Range(0, reactions.Length).Where(i => reactions[i] > 0).ToList();
            if (fired.Count == 0)
            {
                sb.AppendLine("No reactions fired.").AppendLine();
                return;
            }
            sb.AppendLine("| Reaction | Statuses | Fired |");
            sb.AppendLine("|---|---|---|");
            foreach (int i in fired.OrderByDescending(i => reactions[i]))
                sb.AppendLine($"| {StatusReactions.NameOf((ReactionId)i)} | {StatusReactions.Describe((ReactionId)i)} | {reactions[i]} |");
            sb.AppendLine();
        }

        /// <summary>
        /// Compares each card against the character's average run length, floored at 1 s. A run
        /// counts a card once (Distinct) towards runs and time ratio, while picks count every
        /// repeat. Example: with a character average of 600 s, a 900 s run that picked X twice adds
        /// 1 run, ratio 1.5 and 2 picks to X.
        /// </summary>
        void AppendUpgrades(StringBuilder sb)
        {
            if (Runs.Count == 0 || Runs.All(r => r.Picks.Count == 0))
                return;
            sb.AppendLine("## Upgrade cards").AppendLine();
            var avg = Runs.GroupBy(r => r.Character).ToDictionary(g => g.Key, g => Mathf.Max(1f, (float)g.Average(r => r.SimSeconds)));
            var withCard = new Dictionary<string, (int runs, float timeRatio, int picks)>();
            foreach (var r in Runs)
            {
                float ratio = r.SimSeconds / avg[r.Character];
                foreach (var title in r.Picks.Distinct())
                {
                    withCard.TryGetValue(title, out var cur);
                    withCard[title] = (cur.runs + 1, cur.timeRatio + ratio, cur.picks + r.Picks.Count(p => p == title));
                }
            }
            // Only cards present in 3 or more runs are ranked, by mean ratio, highest first.
            var ranked = withCard.Where(kv => kv.Value.runs >= 3).Select(kv => (title: kv.Key, runs: kv.Value.runs, picks: kv.Value.picks, vsAvg: kv.Value.timeRatio / kv.Value.runs)).OrderByDescending(x => x.vsAvg).ToList();
            if (ranked.Count >= 4)
            {
                sb.AppendLine("Runs that took this card lasted this much longer (+) or shorter (−) than that character's average. Needs many runs to mean much.").AppendLine();
                sb.AppendLine("| Card | Runs | Picks | Survival vs average |");
                sb.AppendLine("|---|---|---|---|");
                // Prints the top five, then the bottom five, without repeating any. With 7 ranked
                // cards the second part skips 5 and shows the last 2; with 12 it skips 7 and shows
                // the last 5. A mean ratio of 1.25 prints as +25%.
                foreach (var x in ranked.Take(5).Concat(ranked.Skip(Mathf.Max(5, ranked.Count - 5))))
                    sb.AppendLine($"| {x.title} | {x.runs} | {x.picks} | {(x.vsAvg - 1f) * 100f:+0;-0}% |");
                sb.AppendLine();
            }
            else
                sb.AppendLine("Too few runs for card-by-card comparison (each card needs 3+ runs). Raise `-botruns`.").AppendLine();

            // Policy comparison.
            var policies = Runs.GroupBy(r => r.Policy).ToList();
            // The policy table only appears when the runs used more than one policy.
            if (policies.Count > 1)
            {
                sb.AppendLine("| Policy | Runs | Median time | Median level |");
                sb.AppendLine("|---|---|---|---|");
                foreach (var g in policies)
                    sb.AppendLine($"| {g.Key} | {g.Count()} | {Mmss(Median(g.Select(r => r.SimSeconds)))} | {Median(g.Select(r => (float)r.Level)):0} |");
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Per-run frame percentiles, peaks and memory exactly as stored on each run; this section
        /// computes nothing of its own.
        /// </summary>
        void AppendPerformance(StringBuilder sb)
        {
            if (Runs.Count == 0)
                return;
            sb.AppendLine("## Performance").AppendLine();
            sb.AppendLine("Frame cost in real milliseconds (the bot runs fixed-step, so this is CPU cost per frame, not display fps). Headless runs skip rendering, so GPU cost is not measured there.").AppendLine();
            sb.AppendLine("| Run | Character | p50 | p95 | p99 | Max | Peak enemies | Peak gems | Memory start→end |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|");
            foreach (var r in Runs)
                sb.AppendLine($"| {r.Id} | {r.Character} | {r.FrameP50:0.0} | {r.FrameP95:0.0} | {r.FrameP99:0.0} | {r.FrameMax:0.0} | {r.PeakEnemies} | {r.PeakGems} | {r.MemStartMb:0}→{r.MemEndMb:0} MB |");
            sb.AppendLine();
        }

        /// <summary>
        /// Collects heuristic leads after the supplied Notes, and the section is left out when none
        /// apply. Character outliers compare each character's median run length with the median of
        /// those medians. Example: with an overall median of 10:00, below 6:00 counts as dying
        /// early and above 16:00 as lasting long. At least two characters are needed.
        /// </summary>
        void AppendObservations(StringBuilder sb)
        {
            var list = new List<string>(Notes);

            // Outliers: a character much weaker or stronger than the rest.
            var perChar = Runs.GroupBy(r => r.Character).Where(g => g.Count() >= 1).ToList();
            if (perChar.Count >= 2)
            {
                float overall = Median(perChar.Select(g => Median(g.Select(r => r.SimSeconds))));
                foreach (var g in perChar)
                {
                    float m = Median(g.Select(r => r.SimSeconds));
                    if (overall > 0 && m < overall * 0.6f)
                        list.Add($"{g.Key} dies early: median {Mmss(m)} against {Mmss(overall)} across characters. Look at their early damage or survivability.");
                    else if (overall > 0 && m > overall * 1.6f)
                        list.Add($"{g.Key} lasts much longer than the others (median {Mmss(m)} vs {Mmss(overall)}). It may be too strong, or the bot suits it.");
                }
            }

            // One enemy dominating.
            foreach (var g in Runs.GroupBy(r => r.Character))
            {
                var agg = new Dictionary<string, float>();
                foreach (var r in g) foreach (var kv in r.DamageByEnemy) { agg.TryGetValue(kv.Key, out float d); agg[kv.Key] = d + kv.Value; }
                float total = agg.Values.Sum();
                // A character's damage breakdown is only judged once it has taken more than 200
                // damage in total. One enemy is flagged when it accounts for over 55% of that.
                if (total > 200f)
                {
                    var top = agg.OrderByDescending(kv => kv.Value).First();
                    if (top.Value / total > 0.55f)
                        list.Add($"{top.Key} deals {top.Value / total * 100f:0}% of the damage {g.Key} takes. One enemy type dominating can mean it needs tuning (or a counter).");
                }
            }

            // Idle time.
            float idle = Runs.Sum(r => r.IdleSeconds), totalTime = Mathf.Max(1f, Runs.Sum(r => r.SimSeconds));
            if (idle / totalTime > 0.2f)
                list.Add("Over 20% of play time has no enemy within 15 m. Early pacing may feel empty; consider a higher starting spawn rate or denser enemy placement.");

            // Runs that crawled.
            foreach (var r in Runs.Where(r => r.Result == "time-cap" && r.Stage == 1 && r.MaxZone <= 1))
                list.Add($"Run {r.Id} ({r.Character}) survived {Mmss(r.SimSeconds)} but never left zone 1: the first seal may take too many kills for how fast enemies arrive.");

            // Upgrades never offered.
            int rolls = Offered.Values.Count > 0 ? Offered.Values.Max() : 0;
            if (rolls >= 30)
                foreach (var kv in Offered.Where(kv => kv.Value <= rolls / 20).Take(5))
                    list.Add($"Card \"{kv.Key}\" was offered only {kv.Value} time(s) against {rolls} for the most common card. Check its weight or eligibility.");

            if (list.Count == 0)
                return;
            sb.AppendLine("## Observations (heuristic: leads to look into, not verdicts)").AppendLine();
            foreach (var s in list)
                sb.AppendLine("- " + s);
            sb.AppendLine();
        }

        /// <summary>
        /// Counts distinct findings whose severity is exactly "error" or "warn". Other severities
        /// affect neither the verdict nor these counts.
        /// </summary>
        public int Errors => Findings.Count(f => f.Severity == "error");
        public int Warnings => Findings.Count(f => f.Severity == "warn");

        // ---------------------------------------------------------------- formatting helpers

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Sorts a copy; an empty input gives 0. Even counts average the two middle values: {4, 1,
        /// 3, 2} sorts to 1, 2, 3, 4 and gives (2 + 3) / 2 = 2.5.
        /// </summary>
        public static float Median(IEnumerable<float> values)
        {
            var s = values.OrderBy(v => v).ToList();
            if (s.Count == 0) return 0f;
            return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) * 0.5f;
        }

        /// <summary>
        /// Nearest-rank percentile on a list the caller has already sorted ascending, with p as a
        /// fraction. Ten values and p = 0.95 give index ceil(9.5) − 1 = 9, the largest; p = 0.5
        /// gives index 4. The clamp keeps an out-of-range p on the first or last element. An empty
        /// list gives 0.
        /// </summary>
        public static float Percentile(List<float> sorted, float p)
        {
            if (sorted.Count == 0) return 0f;
            int i = Mathf.Clamp(Mathf.CeilToInt(p * sorted.Count) - 1, 0, sorted.Count - 1);
            return sorted[i];
        }

        /// <summary>
        /// Truncates to whole seconds: 125.7 gives "2:05".
        /// </summary>
        static string Mmss(float seconds) => $"{(int)(seconds / 60f)}:{(int)(seconds % 60f):00}";

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point on any locale, so CSV commas stay
        /// unambiguous. At most two decimals are kept, with trailing zeros dropped: 3.14159 gives
        /// "3.14" and 2 gives "2". NaN and infinity become "0".
        /// </summary>
        static string F(float v) => float.IsNaN(v) || float.IsInfinity(v) ? "0" : v.ToString("0.##", Inv);

        /// <summary>
        /// Keeps free text from breaking a Markdown table row: pipes become '/' and line breaks
        /// collapse to spaces. Null becomes an empty string.
        /// </summary>
        static string MdCell(string s) => (s ?? "").Replace("|", "/").Replace("\n", " ").Replace("\r", "");

        /// <summary>
        /// Quotes a field only when it contains a comma, a quote or a line break, and doubles any
        /// inner quotes: a"b,c becomes "a""b,c". Null becomes an empty field.
        /// </summary>
        static string Csv(string s)
        {
            s = s ?? "";
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Builds a JSON string literal. Quotes, backslashes, newlines and tabs are escaped,
        /// carriage returns are dropped, and other control characters below 32 become spaces, so
        /// the output never holds a raw control character. Null gives an empty string literal.
        /// </summary>
        static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append(' ');
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
