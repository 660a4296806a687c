/*
 * Adds the stage 1 milestone reading and the DPS lab output to the report, working from the run
 * and lab lists held by the other part of the class. Milestones come from each run's MarkAt
 * lookups, where a negative value means the moment never happened. GateCsv turns them into minute
 * columns for runs.csv, while AppendGate prints them as mm:ss and checks full ace runs against
 * fixed time windows. BuildLabCsv flattens each lab into one row per test, and AppendLab prints
 * per-minute roster comparisons through AppendLabRoster, followed by per-hero tables. Missing
 * values travel as negatives or NaN and are printed as empty cells or dashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The Demon Gate reading and the DPS lab, kept beside <see cref="BotReport"/>: the full ace
    /// runs' stage 1 milestones and the balance contract, and the lab's csv, tables and roster
    /// judging. The facts come from the run and lab records this same bot keeps on
    /// <see cref="BotReport"/>.
    /// </summary>
    public partial class BotReport
    {
        /// <summary>Seals broken in stage 1.</summary>
        const int GateSeals = 3;
        /// <summary>The columns <see cref="GateCsv"/> adds to each runs.csv row, so the gate judgements can be re-derived later without re-running.</summary>
        const string GateCsvHeader = "reached_gate,warden_min,seal1_min,seal2_min,seal3_min,gate_min,boss_spawn_min,boss_kill_min,boss_ttk_s,portal_min,death_min,stage3_min";

        /// <summary>
        /// Test names passed to BotLab.Test when AppendLabRoster picks each hero's Rat King, anchor
        /// and soak results.
        /// </summary>
        public const string LabBoss = "Rat King";
        public const string LabAnchor = "Bone anchor";
        public const string LabSoak = "Horde soak";

        /// <summary>
        /// Emits the twelve GateCsvHeader columns in order: reached flag, warden, three seals,
        /// gate, boss spawn, boss death, fight length, portal, death and time in stage 3. Moments
        /// are in minutes, except the fight length, which stays in seconds. A missing moment is an
        /// empty field rather than 0, so "never reached" stays distinct from minute zero. Example:
        /// a warden mark at 450 s writes 7.5.
        /// </summary>
        string GateCsv(BotRun r)
        {
            var s = new StringBuilder();
            s.Append(ReachedGate(r) ? 1 : 0).Append(',').Append(Min(r.MarkAt("s1.warden.0")));
            for (int i = 0; i < GateSeals; i++)
                s.Append(',').Append(Min(r.MarkAt($"s1.seal.{i}")));
            s.Append(',').Append(Min(r.MarkAt("s1.gate"))).Append(',').Append(Min(r.MarkAt("s1.boss.spawn"))).Append(',').Append(Min(r.MarkAt("s1.boss.dead")));
            s.Append(',').Append(r.BossKillSeconds >= 0f ? F(r.BossKillSeconds) : "");
            s.Append(',').Append(Min(r.MarkAt("s1.portal"))).Append(',').Append(Min(r.DeathSeconds)).Append(',');
            // The stage 3 column stays empty unless the run took the stage 2 portal; otherwise it
            // holds the time spent in stage 3, in minutes.
            float stage3 = StageSeconds(r, 3);
            if (stage3 >= 0f) s.Append(F(stage3 / 60f));
            return s.ToString();
        }

        /// <summary>
        /// Negative seconds mean the moment never happened and give an empty field; 90 s gives 1.5.
        /// </summary>
        static string Min(float seconds) => seconds >= 0f ? F(seconds / 60f) : "";

        /// <summary>
        /// Either the gate mark or the boss spawn mark counts, so a run where the boss spawned
        /// counts as reaching the gate even without the gate mark.
        /// </summary>
        static bool ReachedGate(BotRun r) => r.Marks.ContainsKey("s1.gate") || r.Marks.ContainsKey("s1.boss.spawn");

        /// <summary>
        /// The moment a run counts as cleared: taking the stage portal on the normal path, killing
        /// the Rat King on a gauntlet (-botsurvive has no use for the portal).
        /// </summary>
        float ClearedAt(BotRun r) => Config.Survive ? r.MarkAt("s1.boss.dead") : r.MarkAt("s1.portal");

        /// <summary>Simulated seconds spent inside stage <paramref name="stage"/> (its own clock), -1 if the run never got there.</summary>
        static float StageSeconds(BotRun r, int stage)
        {
            // Stage 1 starts at 0, and later stages start at the previous stage's portal mark. The
            // end is this stage's portal or, if it was not taken, the run's final sim time.
            // Example for stage 3: s2.portal at 1800 s, no s3.portal and SimSeconds 2300 give 500
            // s. Without s2.portal the result is −1.
            float from = stage <= 1 ? 0f : r.MarkAt($"s{stage - 1}.portal");
            if (from < 0f) return -1f;
            float to = r.MarkAt($"s{stage}.portal");
            return (to >= 0f ? to : r.SimSeconds) - from;
        }

        /// <summary>Minutes:seconds, or a dash for a moment a run never reached.</summary>
        static string At(float seconds) => seconds >= 0f ? Mmss(seconds) : "—";

        /// <summary>
        /// Only full ace runs (StartMinute ≤ 0) are read here, so every milestone counts from
        /// minute 0; fast-forwarded runs appear in the AppendAce section instead. Writes a per-run
        /// milestone table, a per-character summary and the balance-contract checks.
        /// </summary>
        void AppendGate(StringBuilder sb)
        {
            var aces = Runs.Where(r => r.Ace && r.StartMinute <= 0f).ToList();
            if (aces.Count == 0)
                return;
            // What counts as cleared follows ClearedAt: the boss kill when Survive is on,
            // otherwise the portal.
            string cleared = Config.Survive ? "the Rat King killed (the session stays after him, -botsurvive)" : "the Rat King killed and the portal taken";
            sb.AppendLine("## Ace bot: through the Demon Gate").AppendLine();
            sb.AppendLine($"Stage 1 milestones of each full ace run (game time). \"Cleared\" means {cleared}. The warden and seals are listed in the order they fell. Columns are also in `runs.csv`.").AppendLine();
            sb.AppendLine("| # | Character | Result | Gate | Warden | Seals broke at | Rat King up | Rat King dead (fight) | Portal | Stage reached | Died at |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|");
            foreach (var r in aces)
            {
                var seals = new List<string>();
                for (int i = 0; i < GateSeals; i++)
                    seals.Add(At(r.MarkAt($"s1.seal.{i}")));
                float boss = r.MarkAt("s1.boss.dead");
                // The boss kill time with the fight length in brackets, or a dash when the boss
                // was not killed.
                string bossCell = boss >= 0f ? Mmss(boss) + " (" + Mmss(r.BossKillSeconds) + ")" : "—";
                sb.AppendLine($"| {r.Id} | {r.Character} | {r.Result} | {(ReachedGate(r) ? "yes" : "no")} | {At(r.MarkAt("s1.warden.0"))} " +
                              $"| {string.Join(", ", seals)} | {At(r.MarkAt("s1.boss.spawn"))} | {bossCell} | {At(r.MarkAt("s1.portal"))} | {r.Stage} | {At(r.DeathSeconds)} |");
            }
            sb.AppendLine();

            sb.AppendLine("| Character | Runs | Reached the gate | Cleared | Median clear | Median Rat King fight | Median death | Furthest stage | Longest in stage 3 |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|");
            foreach (var g in aces.GroupBy(r => r.Character))
            {
                var rs = g.ToList();
                // Clear times per character come from ClearedAt, and only non-negative values
                // count. stage3 is the longest stay in stage 3, or −1 when no run got there, which
                // At prints as a dash.
                var cleartimes = rs.Select(ClearedAt).Where(t => t >= 0f).ToList();
                var fights = rs.Where(r => r.BossKillSeconds >= 0f).Select(r => r.BossKillSeconds).ToList();
                var deathTimes = rs.Where(r => r.DeathSeconds >= 0f).Select(r => r.DeathSeconds).ToList();
                float stage3 = rs.Select(r => StageSeconds(r, 3)).DefaultIfEmpty(-1f).Max();
                sb.AppendLine($"| {g.Key} | {rs.Count} | {rs.Count(ReachedGate)}/{rs.Count} | {cleartimes.Count}/{rs.Count} | " +
                              $"{(cleartimes.Count > 0 ? Mmss(Median(cleartimes)) : "—")} | {(fights.Count > 0 ? Mmss(Median(fights)) : "—")} | {(deathTimes.Count > 0 ? Mmss(Median(deathTimes)) : "—")} | " +
                              $"{rs.Max(r => r.Stage)} | {At(stage3)} |");
            }
            sb.AppendLine();

            // The stated balance contract, by character: can each finish, how long do they take, how long before they die.
            sb.AppendLine("Against the balance contract:").AppendLine();
            // A hero is short when its clears fall below 80% of its runs. Example: 3 clears out of
            // 4 is under 3.2, so it is listed as (3/4). Four out of 5 equals 4.0 and passes.
            var shortOf = aces.GroupBy(r => r.Character)
                .Where(g => g.Count(r => ClearedAt(r) >= 0f) < 0.8f * g.Count())
                .Select(g => $"{g.Key} ({g.Count(r => ClearedAt(r) >= 0f)}/{g.Count()})").ToList();
            int heroCount = aces.Select(r => r.Character).Distinct().Count();
            sb.AppendLine($"- **Can finish** (every hero clears in 80%+ of runs): {heroCount - shortOf.Count} of {heroCount} hero(es) do."
                + (shortOf.Count > 0 ? " Short: " + string.Join(", ", shortOf) + "." : ""));
            var clears = aces.Select(ClearedAt).Where(t => t >= 0f).ToList();
            if (clears.Count > 0)
            {
                // Each hero's median clear is compared to the 1200–2100 s window (20:00–35:00).
                // Heroes with no clear are left out of this check.
                var outside = aces.GroupBy(r => r.Character)
                    .Select(g => new { hero = g.Key, t = g.Select(ClearedAt).Where(t => t >= 0f).ToList() })
                    .Where(x => x.t.Count > 0 && (Median(x.t) < 1200f || Median(x.t) > 2100f))
                    .Select(x => x.hero + " " + Mmss(Median(x.t))).ToList();
                sb.AppendLine($"- **Median clear** (target 20:00–35:00): {Mmss(Median(clears))} over {clears.Count} clear(s)."
                    + (outside.Count > 0 ? " Outside the window: " + string.Join(", ", outside) + "." : " Every hero's median is inside it."));
            }
            var deaths = aces.Where(r => r.DeathSeconds >= 0f).Select(r => r.DeathSeconds).ToList();
            // 4500 s is 75:00. When the configured run cap is below that, no run can reach it, so
            // the line says the count can't be read.
            int survived = aces.Count(r => r.SimSeconds >= 4500f);
            if (deaths.Count > 0 || survived > 0)
                sb.AppendLine($"- **Long run** (median death 45:00–60:00, nobody past 75:00): median death {(deaths.Count > 0 ? Mmss(Median(deaths)) : "—")} over {deaths.Count} death(s); " +
                              $"{survived} run(s) lived to 75:00 or later{(Config.MaxRunSeconds < 4500f ? " (the cap was " + Mmss(Config.MaxRunSeconds) + ", so this can't be read)" : "")}.");
            // Stays of 600 s (10:00) or more count against the stage 3 rule. With Survive on and
            // no run reaching stage 3, the rule line is left out.
            var stage3s = aces.Select(r => StageSeconds(r, 3)).Where(s => s >= 0f).ToList();
            if (stage3s.Count > 0)
                sb.AppendLine($"- **Stage 3** (no build lasts 10 minutes there): {stage3s.Count} run(s) got there, the longest stayed {Mmss(stage3s.Max())}, " +
                              $"{stage3s.Count(s => s >= 600f)} lasted 10:00 or more.");
            else if (!Config.Survive)
                sb.AppendLine("- **Stage 3**: no run got there.");
            sb.AppendLine();
        }

        /// <summary>
        /// One row per lab test, in header order. A lab with no tests still gets one row, with the
        /// test name "none", so unmeasured heroes show up. Lab-level fields repeat on every test
        /// row. The lab note and the test note are joined with a space and trimmed.
        /// </summary>
        string BuildLabCsv()
        {
            var sb = new StringBuilder("run,character,seed,minute,threat,hp_mult,dmg_mult,level,items,max_hp,armor,test,target,target_hp,seconds,first_hit_s,killed,ttk_s,share,st_dps,dps,kills,kills_per_s,taken,taken_per_s,saves,died,level_from,level_to,avg_enemies,peak_enemies,standoff,src_signature,src_kit,src_shared,src_items,src_statuses,src_other,build,items_list,note\n");
            foreach (var l in Labs)
            {
                var tests = l.Tests.Count > 0 ? l.Tests : new List<BotLabTest> { new BotLabTest { Name = "none" } };
                foreach (var t in tests)
                {
                    sb.Append(l.Run).Append(',').Append(Csv(l.Character)).Append(',').Append(l.Seed).Append(',').Append(F(l.Minute)).Append(',')
                        .Append(Csv(l.Threat)).Append(',').Append(F(l.HealthMult)).Append(',').Append(F(l.DamageMult)).Append(',').Append(l.Level).Append(',').Append(l.Items).Append(',')
                        .Append(F(l.MaxHp)).Append(',').Append(F(l.Armor)).Append(',')
                        .Append(Csv(t.Name)).Append(',').Append(Csv(t.Target)).Append(',').Append(F(t.TargetHp)).Append(',').Append(F(t.Seconds)).Append(',')
                        .Append(F(t.FirstHitAfter)).Append(',').Append(t.Killed ? 1 : 0).Append(',').Append(F(t.KillSeconds)).Append(',').Append(F(t.Share)).Append(',')
                        .Append(F(t.SingleTargetDps)).Append(',').Append(F(t.Dps)).Append(',').Append(t.Kills).Append(',').Append(F(t.KillsPerSecond)).Append(',')
                        .Append(F(t.Taken)).Append(',').Append(F(t.TakenPerSecond)).Append(',').Append(t.Saves).Append(',').Append(t.Died ? 1 : 0).Append(',')
                        .Append(t.LevelFrom).Append(',').Append(t.LevelTo).Append(',').Append(F(t.AvgEnemies)).Append(',').Append(t.PeakEnemies).Append(',').Append(F(t.Standoff));
                    // The six src_ columns in header order, so each test's BySource must hold at
                    // least six entries.
                    for (int i = 0; i < 6; i++) sb.Append(',').Append(F(t.BySource[i]));
                    sb.Append(',').Append(Csv(l.Build)).Append(',').Append(Csv(l.ItemList)).Append(',').Append(Csv((l.Note + " " + t.Note).Trim())).Append('\n');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Walks the lab minutes in ascending order. For each minute it prints a roster table for
        /// the heroes measured there, then a line for each hero not measured there. The extra blank
        /// line only follows when such lines were printed. After that come one section per hero
        /// with a row per test and a build summary per lab, and finally any fast-forward
        /// descriptions.
        /// </summary>
        void AppendLab(StringBuilder sb)
        {
            if (Labs.Count == 0)
                return;
            sb.AppendLine("## DPS lab").AppendLine();
            sb.AppendLine("Each hero is fast-forwarded to the minute with the ace bot's draft (levels, items, torches, seals; see the fast-forward lines), and the clock is held there so every enemy takes that minute's threat. With the horde held off, a training Rat King (the stage boss, warden rules: no portal, no loot) and then one bone anchor (rooted, without the seal event's shockwaves) are fought for up to 60 s from the first hit. Then the horde comes back and, after a warm-up of up to 25 s, is fought for 60 s. Damage is what took health off (overkill trimmed). The lab steps the bot in from the ace bot's usual "
              + $"boss distance until its hits land. A **save** means it fell below {30f:0}% health and the lab healed it so the tests could go on: "
              + "it would have been in real trouble there.").AppendLine();
            foreach (var minute in Labs.Select(l => l.Minute).Distinct().OrderBy(m => m))
            {
                var here = Labs.Where(l => l.Minute == minute && l.Tests.Count > 0).ToList();
                if (here.Count > 0)
                    AppendLabRoster(sb, minute, here);
                foreach (var l in Labs.Where(l => l.Minute == minute && l.Tests.Count == 0))
                    sb.AppendLine($"- Not measured at {Mmss(minute * 60f)}: {l.Character} (run {l.Run}). {MdCell(l.Note)}");
                if (here.Count < Labs.Count(l => l.Minute == minute))
                    sb.AppendLine();
            }
            sb.AppendLine("Damage by source: on the target for the Rat King and the anchor, on everything for the soak. **Signature** is the signature weapon and the kit hits it carries; **Kit** the other carriers (summons, echoes, ground, mines); **Shared weapons** their own hits; **Items** items' own hits (their boosts to other hits stay with those); **Statuses** status ticks and reactions; **Other** hits outside any carrier (collisions, slips, sigil effects): for some heroes that is kit damage too.").AppendLine();
            foreach (var g in Labs.GroupBy(l => l.Character))
            {
                sb.AppendLine($"### {g.Key}").AppendLine();
                sb.AppendLine("| # | Minute | Test | Target HP | Result | Single-target DPS | DPS (all) | Kills/s | Taken/s | " + string.Join(" | ", BotLab.SourceNames) + " | Notes |");
                // The separator row has nine fixed columns, six source columns and Notes. It
                // therefore assumes six SourceNames, matching the six src_ columns.
                sb.AppendLine("|---|---|---|---|---|---|---|---|---|" + string.Concat(Enumerable.Repeat("---|", 6)) + "---|");
                foreach (var l in g.OrderBy(l => l.Minute))
                {
                    if (l.Tests.Count == 0)
                    {
                        // An unmeasured lab gets a padded row, with the note in the Result column,
                        // so the table keeps its width.
                        sb.AppendLine($"| {l.Run} | {Mmss(l.Minute * 60f)} | — | | {MdCell(l.Note)} | | | | |{string.Concat(Enumerable.Repeat(" |", 6))} |");
                        continue;
                    }
                    foreach (var t in l.Tests)
                    {
                        // Each source as a share of the test's total, with the total floored at 1
                        // to avoid division by zero; sources at zero print as a dot. Example:
                        // BySource 300, 100 and zeros gives 75%, 25% and dots.
                        float all = Math.Max(1f, t.BySource.Sum());
                        var shares = t.BySource.Select(v => v > 0f ? $"{v / all * 100f:0}%" : "·");
                        // Target HP and single-target DPS are only filled for target tests (the
                        // Rat King and the anchor); soak rows leave them blank.
                        sb.AppendLine($"| {l.Run} | {Mmss(l.Minute * 60f)} | {t.Name} | {(t.IsTarget ? Big(t.TargetHp) : "")} | {MdCell(LabResult(t))} | {(t.IsTarget ? Big(t.SingleTargetDps) : "")} | {Big(t.Dps)} | {t.KillsPerSecond:0.0} | {t.TakenPerSecond:0.0} | {string.Join(" | ", shares)} | {MdCell(LabNotes(t))} |");
                    }
                }
                sb.AppendLine();
                foreach (var l in g.OrderBy(l => l.Minute))
                {
                    if (l.Tests.Count == 0)
                        sb.AppendLine($"- {Mmss(l.Minute * 60f)} (run {l.Run}): {MdCell(l.Note)}");
                    else
                        sb.AppendLine($"- {Mmss(l.Minute * 60f)} (run {l.Run}): Lv {l.Level}, {l.Items} items, {l.MaxHp:0} max HP, {l.Armor:0} armor. {MdCell(l.Build)}"
                            + (string.IsNullOrEmpty(l.ItemList) ? "" : " Items: " + MdCell(l.ItemList) + ".")
                            + (string.IsNullOrEmpty(l.Note) ? "" : " " + MdCell(l.Note)));
                }
                sb.AppendLine();
            }
            foreach (var l in Labs.Where(l => !string.IsNullOrEmpty(l.FastForward)))
                sb.AppendLine($"- Run {l.Run} ({l.Character}) fast-forward: {MdCell(l.FastForward)}");
            sb.AppendLine();
        }

        /// <summary>
        /// Per lab minute: the targets this bot measured for each hero and whether their damage
        /// ratios sit inside the contract bands, against the roster median.
        /// </summary>
        void AppendLabRoster(StringBuilder sb, float minute, List<BotLab> labs)
        {
            // One entry per hero at this minute. Each figure is the median over that hero's labs
            // that measured the test, or NaN when none did. Negative kill times are dropped before
            // the TTK medians. Saves are summed over every test, and Died counts the labs with any
            // death.
            var heroes = labs.GroupBy(l => l.Character).Select(g => new
            {
                Name = g.Key,
                Level = Median(g.Select(l => (float)l.Level)),
                BossHp = MedianOrNaN(Values(g, LabBoss, t => t.TargetHp)),
                Boss = MedianOrNaN(Values(g, LabBoss, t => t.SingleTargetDps)),
                BossTtk = MedianOrNaN(Values(g, LabBoss, t => t.KillSeconds).Where(v => v >= 0f)),
                Anchor = MedianOrNaN(Values(g, LabAnchor, t => t.SingleTargetDps)),
                AnchorTtk = MedianOrNaN(Values(g, LabAnchor, t => t.KillSeconds).Where(v => v >= 0f)),
                Kills = MedianOrNaN(Values(g, LabSoak, t => t.KillsPerSecond)),
                Crowd = MedianOrNaN(Values(g, LabSoak, t => t.Dps)),
                Taken = MedianOrNaN(Values(g, LabSoak, t => t.TakenPerSecond)),
                Saves = g.Sum(l => l.Tests.Sum(t => t.Saves)),
                Died = g.Count(l => l.Tests.Any(t => t.Died)),
            }).ToList();

            // Roster medians only use heroes that have a value, so a hero without a measurement
            // neither counts nor drags the median to zero. Ratio compares each hero against these
            // medians.
            float bossNeighbourhood = MedianOrNaN(heroes.Select(h => h.Boss).Where(v => !float.IsNaN(v)));
            float anchorNeighbourhood = MedianOrNaN(heroes.Select(h => h.Anchor).Where(v => !float.IsNaN(v)));
            float crowdNeighbourhood = MedianOrNaN(heroes.Select(h => h.Crowd).Where(v => !float.IsNaN(v)));

            sb.AppendLine($"### Minute {Mmss(minute * 60f)}: the roster").AppendLine();
            // Threat and multipliers come from the first lab at this minute; the caller only
            // passes a non-empty list.
            sb.AppendLine($"Threat \"{labs[0].Threat}\": enemy health x{labs[0].HealthMult:0.0}, damage x{labs[0].DamageMult:0.00}. Medians where a hero ran more than once; " +
                          $"bold marks a hero outside the contract's band (Rat King 0.6–1.6× the roster median, crowd 0.5–2×). A TTK with ~ in the hero's table below was projected from 60 s of damage.").AppendLine();
            sb.AppendLine("| Hero | Lv | Rat King HP | Rat King DPS | × median | Rat King TTK | Anchor DPS | × median | Anchor TTK | Soak kills/s | Soak DPS | × median | Soak taken/s | Saves |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|---|---|");
            // Sorted by Rat King DPS, highest first. Heroes without a value (NaN) sort last
            // because they are ranked as −1.
            foreach (var h in heroes.OrderByDescending(h => float.IsNaN(h.Boss) ? -1f : h.Boss))
                sb.AppendLine($"| {h.Name}{(h.Died > 0 ? " (died)" : "")} | {h.Level:0} | {Big(h.BossHp)} | {Big(h.Boss)} | {Ratio(h.Boss, bossNeighbourhood, 0.6f, 1.6f)} | {Ttk(h.BossTtk)} " +
                              $"| {Big(h.Anchor)} | {Ratio(h.Anchor, anchorNeighbourhood, 0.6f, 1.6f)} | {Ttk(h.AnchorTtk)} " +
                              $"| {Small(h.Kills)} | {Big(h.Crowd)} | {Ratio(h.Crowd, crowdNeighbourhood, 0.5f, 2.0f)} | {Small(h.Taken)} | {h.Saves} |");
            sb.AppendLine();
        }

        /// <summary>
        /// Picks one value per lab for the named test, skipping labs that lack the test or whose
        /// test is not Measured.
        /// </summary>
        static IEnumerable<float> Values(IEnumerable<BotLab> labs, string test, Func<BotLabTest, float> pick)
            => labs.Select(l => l.Test(test)).Where(t => t != null && t.Measured).Select(pick);

        /// <summary>
        /// Returns NaN instead of Median's 0 when there is no data, so an absent figure stays
        /// distinct from a real zero and prints as a dash.
        /// </summary>
        static float MedianOrNaN(IEnumerable<float> values)
        {
            var v = values.ToList();
            return v.Count > 0 ? Median(v) : float.NaN;
        }

        /// <summary>
        /// Hero value divided by the roster median, shown in bold when outside the low–high band.
        /// Example: 900 against a median of 500 is 1.80, which is above 1.6, so it prints
        /// **1.80×**. A NaN value or a non-positive median gives a dash.
        /// </summary>
        static string Ratio(float value, float median, float low, float high)
        {
            if (float.IsNaN(value) || float.IsNaN(median) || median <= 0f)
                return "—";
            float ratio = value / median;
            return ratio < low || ratio > high ? $"**{ratio:0.00}×**" : $"{ratio:0.00}×";
        }

        /// <summary>TTK printed as the bot measured it; ~ in the hero's result column means the fight never reached the threshold and this was projected.</summary>
        static string Ttk(float seconds) => float.IsNaN(seconds) || seconds <= 0f ? "—" : Mmss(seconds);
        /// <summary>
        /// One decimal with invariant formatting; NaN gives a dash.
        /// </summary>
        static string Small(float v) => float.IsNaN(v) ? "—" : v.ToString("0.0", Inv);
        /// <summary>Large values shortened to thousands (k) so the table columns stay narrow.</summary>
        static string Big(float v) => float.IsNaN(v) ? "—" : v >= 100000f ? $"{v / 1000f:0}k" : v >= 10000f ? $"{v / 1000f:0.0}k" : v.ToString("#,0", Inv);

        /// <summary>
        /// The checks run in order. A death overrides everything, and the soak reports time fought.
        /// A target that was never hit says so, and a kill gives its time. Otherwise it shows the
        /// share of health removed, plus any projected kill time. Example: Share 0.4 over 60 s with
        /// KillSeconds 150 gives 40% in 1:00 (~2:30 to kill).
        /// </summary>
        static string LabResult(BotLabTest t)
        {
            if (t.Died) return "died after " + Mmss(t.Seconds);
            if (!t.IsTarget) return t.Seconds > 0f ? Mmss(t.Seconds) + " fought" : "not measured";
            if (t.FirstHitAfter < 0f) return "no hit landed";
            if (t.Killed) return "killed in " + Mmss(t.Seconds);
            float ttk = t.KillSeconds;
            return $"{t.Share * 100f:0}% in {Mmss(t.Seconds)}" + (ttk > 0f ? $" (~{Mmss(ttk)} to kill)" : "");
        }

        /// <summary>
        /// Joins extras with semicolons: saves, a level change only when the level rose, the
        /// first-hit delay and standoff distance for target tests (a negative standoff is left
        /// out), and the test's own note.
        /// </summary>
        static string LabNotes(BotLabTest t)
        {
            var notes = new List<string>();
            if (t.Saves > 0) notes.Add($"{t.Saves} save(s)");
            if (t.LevelTo > t.LevelFrom) notes.Add($"Lv {t.LevelFrom}→{t.LevelTo}");
            if (t.IsTarget && t.FirstHitAfter >= 0f) notes.Add($"first hit after {t.FirstHitAfter:0.0}s");
            if (t.IsTarget && t.Standoff >= 0f) notes.Add($"fought from {t.Standoff:0.#} m");
            // Only the soak carries an enemy-count average; the Rat King and the anchor measure one enemy on purpose.
            if (!t.IsTarget && t.Seconds > 0f) notes.Add($"{t.AvgEnemies:0} enemies on average, {t.PeakEnemies} at most");
            if (!string.IsNullOrEmpty(t.Note)) notes.Add(t.Note);
            return string.Join("; ", notes);
        }
    }
}
