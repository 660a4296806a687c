using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// What one recorded sample contains. Field names are the JSON keys, so keep them stable.
    /// </summary>
    [System.Serializable]
    public class PaceSample
    {
        /// <summary>
        /// Samples are matched on this exact minute. A run with no sample at some minute is left
        /// out of that minute's mean.
        /// </summary>
        public int minute;
        public int level;

        /// <summary>Kills by this minute.</summary>
        public int kills;
        public int chestsBought;
        /// <summary>All chests opened, free ones included. Free-ness is opened - bought.</summary>
        public int chestsOpened;
        /// <summary>Items in the bag.</summary>
        public int items;
        public int torches;
        public int vendorBuys;
        public int seals;
        public int wardens;

        /// <summary>Cash earned over the run so far.</summary>
        public long cashEarned;
        public long cash;
        public float hp;
    }

    [System.Serializable]
    public class PaceRun
    {
        /// <summary>The character id of the run.</summary>
        public string character;
        public string difficulty;
        public string recorded;
        public string result;
        /// <summary>How long the run lasted, in minutes.</summary>
        public float lastedMinutes;
        public List<PaceSample> samples = new List<PaceSample>();
    }

    /// <summary>A run's numbers at one (possibly fractional) minute, averaged over the bots.</summary>
    public struct PacePoint
    {
        public float Level;
        public float Kills;
        /// <summary>Chests paid for.</summary>
        public float ChestsBought;
        /// <summary>Every chest, free or paid.</summary>
        public float ChestsOpened;
        public float Torches;
        public float VendorBuys;
        public float Seals;
        public float Wardens;
        public float CashEarned;
        /// <summary>Runs that contributed — lets a caller spot a generation that's too thin to trust.</summary>
        public int Runs;

        /// <summary>
        /// Clamped at zero so a sample where bought exceeds opened can't produce negative free
        /// chests.
        /// </summary>
        public float FreeChests => Mathf.Max(0f, ChestsOpened - ChestsBought);

        public static PacePoint Lerp(PacePoint a, PacePoint b, float t) => new PacePoint
        {
            Level = Mathf.Lerp(a.Level, b.Level, t),
            Kills = Mathf.Lerp(a.Kills, b.Kills, t),
            ChestsBought = Mathf.Lerp(a.ChestsBought, b.ChestsBought, t),
            ChestsOpened = Mathf.Lerp(a.ChestsOpened, b.ChestsOpened, t),
            Torches = Mathf.Lerp(a.Torches, b.Torches, t),
            VendorBuys = Mathf.Lerp(a.VendorBuys, b.VendorBuys, t),
            Seals = Mathf.Lerp(a.Seals, b.Seals, t),

            Wardens = Mathf.Lerp(a.Wardens, b.Wardens, t),
            CashEarned = Mathf.Lerp(a.CashEarned, b.CashEarned, t),
            Runs = Mathf.Min(a.Runs, b.Runs),
        };
    }

    /// <summary>
    /// The bots' ace runs, as data.
    ///
    /// <c>[persistent data]/BotReports/pace-profile.json</c> holds, per run, level, kills, chests,
    /// torches, vendors, seals, wardens and cash at every minute the bot lived. It keeps the last
    /// <see cref="KeepPerCharacter"/> runs per (character, difficulty), oldest dropped first.
    /// <see cref="Reload"/> forces a re-read of the file on next access.
    /// </summary>
    public static class PaceProfile
    {
        /// <summary>Per (character, difficulty).</summary>
        public const int KeepPerCharacter = 8;

        [System.Serializable]
        private class FileData
        {
            public int version = 1;
            public List<PaceRun> runs = new List<PaceRun>();
        }

        private static FileData data;

        public static string FilePath =>
            System.IO.Path.Combine(System.IO.Path.Combine(Application.persistentDataPath, "BotReports"), "pace-profile.json");

        private static FileData Data
        {
            get
            {
                if (data != null) return data;
                data = new FileData();
                try
                {
                    if (System.IO.File.Exists(FilePath))
                        data = JsonUtility.FromJson<FileData>(System.IO.File.ReadAllText(FilePath)) ?? new FileData();
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[Pace] Couldn't read {FilePath}: {e.Message}");
                    data = new FileData();
                }
                // Guards against a file whose JSON has no runs key, leaving the list null.
                data.runs ??= new List<PaceRun>();
                return data;
            }
        }

        /// <summary>Force a re-read of the file.</summary>
        public static void Reload() => data = null;

        public static int RunCount(string character, string difficulty)
        {
            int n = 0;
            foreach (var r in Data.runs)
                if (r.character == character && r.difficulty == difficulty) n++;
            return n;
        }
        public static int TotalRuns => Data.runs.Count;

        /// <summary>
        /// Save a finished bot run. Runs with fewer than two samples are ignored.
        /// </summary>
        public static void Record(PaceRun run)
        {
            if (run == null || run.samples.Count < 2) return;
            // Re-reads the file before appending, so runs written to it since the last read are
            // kept and not overwritten by a stale copy in memory.
            Reload();
            var d = Data;
            d.runs.Add(run);

            // Keep the most recent KeepPerCharacter per (character, difficulty).
            int kept = 0;
            for (int i = d.runs.Count - 1; i >= 0; i--)
            {
                var r = d.runs[i];
                if (r.character != run.character || r.difficulty != run.difficulty) continue;
                // Walks newest to oldest, so the first KeepPerCharacter matches found are the most
                // recent runs and any older ones get removed. Going backwards also keeps the
                // indexes still to be visited valid after RemoveAt.
                if (++kept > KeepPerCharacter) d.runs.RemoveAt(i);
            }

            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                System.IO.File.WriteAllText(FilePath, JsonUtility.ToJson(d, true));
                Debug.Log($"[Pace] Recorded {run.character} ({run.difficulty}, {run.lastedMinutes:0.#} min) into {FilePath}");
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Pace] Couldn't write {FilePath}: {e.Message}");
            }
        }

        /// <summary>
        /// Runs to borrow pace from. Character match first, then any character at the same
        /// difficulty, then anything at all. <paramref name="source"/> says which.
        /// </summary>
        public static List<PaceRun> Matching(string character, string difficulty, out string source)
        {
            var byCharacter = new List<PaceRun>();
            var byDifficulty = new List<PaceRun>();
            foreach (var r in Data.runs)
            {
                // Every run at this difficulty lands in both lists when its character matches too;
                // the character list is checked first.
                if (r.difficulty == difficulty) byDifficulty.Add(r);
                if (r.difficulty == difficulty && r.character == character) byCharacter.Add(r);
            }
            if (byCharacter.Count > 0)
            {
                source = $"{byCharacter.Count} recorded {character} run(s) on {difficulty}";
                return byCharacter;
            }
            if (byDifficulty.Count > 0)
            {
                source = $"{byDifficulty.Count} recorded run(s) of other characters on {difficulty}";
                return byDifficulty;
            }
            source = Data.runs.Count > 0 ? $"{Data.runs.Count} recorded run(s) on other difficulties" : "no recorded runs";
            // Returns a copy, so callers can change the list without touching the stored runs.
            return new List<PaceRun>(Data.runs);
        }

        /// <summary>The deepest minute any of these runs reached.</summary>
        public static int DeepestMinute(List<PaceRun> runs)
        {
            int deepest = 0;
            foreach (var r in runs)
                foreach (var s in r.samples) deepest = Mathf.Max(deepest, s.minute);
            return deepest;
        }

        /// <summary>
        /// The mean run at <paramref name="minutes"/>, interpolating between the samples either
        /// side (so sub-minute positions exist). False when no run recorded that deep.
        /// </summary>
        public static bool At(List<PaceRun> runs, float minutes, out PacePoint point)
        {
            int whole = Mathf.FloorToInt(minutes);
            bool lower = Mean(runs, whole, out var a);
            bool upper = Mean(runs, whole + 1, out var b);
            if (lower && upper) { point = PacePoint.Lerp(a, b, minutes - whole); return true; }
            // A whole minute that is the last one recorded has no minute after it to blend with.
            // It is still answered, but only when the request lands on that exact minute; 5.3 past
            // a last sample at 5 returns false.
            if (lower && Mathf.Approximately(minutes, whole)) { point = a; return true; }
            point = default;
            return false;
        }

        /// <summary>Mean of every run's sample at this minute; false if no run lived that long.</summary>
        private static bool Mean(List<PaceRun> runs, int minute, out PacePoint point)
        {
            point = default;
            // Minute 0 is never looked up in the samples. Every run gets counted at level 1 with
            // nothing else, so a run with no samples at all still makes minute 0 valid, and any At
            // call below minute 1 has a lower end to blend from.
            if (minute <= 0)
            {
                // Everything starts the same, and a run that died before its first snapshot still counts.
                point.Level = 1f;
                point.Runs = runs.Count;
                return runs.Count > 0;
            }

            int n = 0;
            foreach (var r in runs)
            {
                PaceSample sample = null;
                foreach (var s in r.samples)
                    if (s.minute == minute) { sample = s; break; }
                if (sample == null) continue;
                n++;
                point.Level += sample.level;
                point.Kills += sample.kills;
                point.ChestsBought += sample.chestsBought;
                point.ChestsOpened += sample.chestsOpened;
                point.Torches += sample.torches;
                point.VendorBuys += sample.vendorBuys;
                point.Seals += sample.seals;
                point.Wardens += sample.wardens;
                point.CashEarned += sample.cashEarned;
            }
            if (n == 0) return false;
            float inv = 1f / n;
            point.Level *= inv; point.Kills *= inv; point.ChestsBought *= inv; point.ChestsOpened *= inv;
            point.Torches *= inv; point.VendorBuys *= inv; point.Seals *= inv; point.Wardens *= inv;
            point.CashEarned *= inv;
            point.Runs = n;
            return true;
        }
    }

    /// <summary>
    /// Plays the current run forward in accelerated time to a target minute, following the
    /// recorded ace runs where they reach and the <see cref="PaceModel"/> past them: kills, levels
    /// with their cards, wardens, seals, cash, torches, vendor buys and chests.
    /// </summary>
    public static class RunFastForward
    {
        /// <summary>What happened and how much of it, for the operator and for the report.</summary>
        public class Result
        {
            public bool Ok;
            public string Error;
            public float FromMinutes;
            public float ToMinutes;
            public int LevelFrom;
            public int LevelTo;
            public int Kills;
            public int ChestsBought;
            public int FreeChests;
            public int VendorBuys;
            public int Torches;
            public int Seals;
            public int Wardens;
            public int Items;
            public long CashEarned;
            public long CashLeft;
            /// <summary>Where the pace was taken from, in words.</summary>
            public string Source = "";
            public readonly List<string> Picks = new List<string>();

            public string Line => Ok
                ? $"{Mmss(FromMinutes)} \u2192 {Mmss(ToMinutes)}: Lv {LevelFrom} → {LevelTo}, {Kills} kills, {ChestsBought} chests bought + {FreeChests} free, " +
                  $"{VendorBuys} vendor items ({Items} items in the bag), {Torches} torches, {Wardens} wardens, {Seals} seals, cash +{CashEarned} ({CashLeft} left). Pace: {Source}"
                : $"Fast-forward failed: {Error}";

            /// <summary>
            /// Splits fractional minutes into m:ss. For example, 2.5 becomes "2:30".
            /// </summary>
            private static string Mmss(float minutes) =>
                $"{(int)minutes}:{Mathf.RoundToInt(minutes % 1f * 60f) % 60:00}";
        }

        /// <summary>Stage seconds advanced per step of the play-out.</summary>
        private const float StepSeconds = 15f;

        /// <summary>True while a fast-forward is in progress.</summary>
        public static bool Busy { get; private set; }

        /// <summary>True once the current run has been fast-forwarded.</summary>
        public static bool InFastForwardedRun => GameManager.Instance != null && GameManager.Instance.FastForwarded;

        /// <summary>
        /// The minute the fast-forward is modelling. Distinct from the run timer, which the
        /// play-out only moves at the end.
        /// </summary>
        public static float SimMinutes { get; private set; }

        /// <summary>
        /// Advance the current run to <paramref name="targetMinutes"/> of run time, with what the ace
        /// build would have built by then.
        /// </summary>
        /// <param name="targetMinutes">Stage time to arrive at, in minutes.</param>
        /// <param name="picker">
        /// Which card to take from a draw, given the hand in menu order. Null uses
        /// <see cref="AceDraft.Pick"/> at the simulated minute.
        /// </param>
        public static Result Apply(float targetMinutes, Picker picker = null)
        {
            var r = new Result { ToMinutes = targetMinutes };
            var gm = GameManager.Instance;
            var player = Player.Instance;
            var eco = RunEconomy.Instance;
            var spawner = EnemySpawner.Instance;
            if (gm == null || player == null || eco == null || spawner == null)
                return Fail(r, "no run in progress");
            // Only while playing: a menu or card draw open is not a state this can run over.
            if (gm.State != GameState.Playing)
                return Fail(r, $"the game is in the {gm.State} state; close the menu or cards first");
            // The map is still placing its stations; nothing has been done, so say so.
            if (eco.Scattering)
                return Fail(r, "the map is still placing its chests and torches; try again in a moment");

            float fromSec = gm.RunTime;
            // Needs more than a second of headroom. A target at or just past the current time is
            // refused, with nothing changed.
            if (targetMinutes * 60f <= fromSec + 1f)
                return Fail(r, "the run is already past that minute");

            picker ??= hand => AceDraft.Pick(hand, SimMinutes);

            r.FromMinutes = fromSec / 60f;
            r.LevelFrom = player.Experience.Level;
            long earnedFrom = eco.Wallet.Earned;
            int killsFrom = gm.Kills;
            int boughtFrom = eco.ChestsBought;
            int freeFrom = eco.ChestsOpened - eco.ChestsBought;

            // What the bots actually did, character first. Past the deepest recorded minute the
            // model takes over.
            var records = PaceProfile.Matching(player.Kit != null && player.Kit.Definition != null ? player.Kit.Definition.Id : "",
                Difficulty.Level.ToString(), out string source);
            int deepest = PaceProfile.DeepestMinute(records);
            // The model is used when there are no recordings or the target lies past the deepest
            // recorded minute.
            bool paceModelled = records.Count == 0 || targetMinutes > deepest;
            r.Source = records.Count == 0 ? "model only (no recorded ace runs yet: run full ace bot runs to calibrate)"
                : !paceModelled ? source
                : $"{source} up to {deepest}:00, model after (no recorded run lived longer)";

            Busy = true;
            // The default picker reads SimMinutes, so it must follow the simulated minute before
            // any card is drawn.
            SimMinutes = fromSec / 60f;
            // Set before the play-out and never cleared here, so the run stays marked as
            // fast-forwarded even if the play-out throws.
            gm.FastForwarded = true;
            try
            {
                var run = new State(gm, player, eco, spawner, picker, r);
                var model = new PaceModel(spawner, player);

                // Scale the modelled kills to the recordings' kill slope over their last two minutes.
                float killScale = 1f;
                // A scale is only taken when the model will actually be used and there are at
                // least two recorded minutes to measure a slope from. Otherwise it stays 1.
                if (records.Count > 0 && paceModelled && deepest >= 2
                    && PaceProfile.At(records, deepest, out var rec) && PaceProfile.At(records, deepest - 2f, out var rec2))
                {
                    // The recordings' kill gain from deepest-2 to deepest covers two minutes, so
                    // the modelled rate at the middle of that span is multiplied by 120 seconds to
                    // compare like with like. For example, 300 recorded kills against 2.5 kills/s
                    // × 120 = 300 modelled gives a scale of 1; the clamp keeps the scale between
                    // 0.25 and 4 however far apart they are.
                    float modelled = model.KillsPerSecond(deepest - 1f) * 120f;
                    if (modelled > 0f)
                        killScale = Mathf.Clamp((rec.Kills - rec2.Kills) / modelled, 0.25f, 4f);
                }

                float target = targetMinutes * 60f;
                float sec = fromSec;
                PacePoint last = default;
                bool haveLast = false;
                while (sec < target - 0.01f)
                {
                    float step = Mathf.Min(StepSeconds, target - sec);
                    // The modelled rates are read at the middle of the step, not at its end, which
                    // is closer to their average over the step. For example, a step from 120 s to
                    // 135 s reads the rates at minute 2.125.
                    float mid = (sec + step * 0.5f) / 60f;
                    sec += step;
                    float m = sec / 60f;
                    SimMinutes = m;

                    // A step uses the recordings while its end minute is within their depth and
                    // they can be read there. Any later step falls to the model, which is handed
                    // the last recorded point as a floor.
                    if (records.Count > 0 && m <= deepest && PaceProfile.At(records, m, out var point))
                    {
                        run.ReachRecorded(point);
                        last = point;
                        haveLast = true;
                    }
                    else
                    {
                        run.ReachModelled(model, mid, step, m, killScale, haveLast ? last : (PacePoint?)null);
                    }
                }
                run.Finish(target);

                r.LevelTo = player.Experience.Level;
                r.Kills = gm.Kills - killsFrom;
                r.ChestsBought = eco.ChestsBought - boughtFrom;
                r.FreeChests = eco.ChestsOpened - eco.ChestsBought - freeFrom;
                r.CashEarned = eco.Wallet.Earned - earnedFrom;
                r.CashLeft = eco.Wallet.Cash;
                r.Items = EquipmentCombat.Inventory != null ? EquipmentCombat.Inventory.TotalItems : 0;
                r.Ok = true;
            }
            finally
            {
                // Busy is cleared even when the play-out throws. Result.Ok then stays false.
                Busy = false;
            }

            Debug.Log($"[FastForward] {r.Line}\n[FastForward] Picks: {string.Join(", ", r.Picks)}");
            DamagePopups.Clear();
            StageDirector.Current?.ShowBanner(
                $"FAST-FORWARD TO {(int)targetMinutes}:{Mathf.RoundToInt(targetMinutes % 1f * 60f) % 60:00}",
                $"Lv {r.LevelTo}  ·  {r.Items} items  ·  {ChargeTorch.LitCount} torches  ·  the horde is {spawner.ThreatName.ToLowerInvariant()}");
            return r;
        }

        private static Result Fail(Result r, string why)
        {
            r.Ok = false;
            r.Error = why;
            Debug.LogWarning($"[FastForward] {why}");
            return r;
        }

        /// <summary>Chooses the card from a draw: an index into the hand in menu order.</summary>
        public delegate int Picker(IList<UpgradeOption> hand);

        /// <summary>
        /// The run being played out, with its cursors and carries across steps.
        /// </summary>
        private sealed class State
        {
            private readonly GameManager gm;
            private readonly Player player;
            private readonly RunEconomy eco;
            private readonly EnemySpawner spawner;
            private readonly Picker picker;
            private readonly Result result;
            /// <summary>Where the last torch and seal were taken, so the next is the nearest one.</summary>
            private Vector3 torchCursor, sealCursor;
            private float xpPool, killCarry, cashCarry;
            private int vendorsVisited;
            /// <summary>One draw at a time, reused across the whole play-out.</summary>
            private readonly List<UpgradeOption> hand = new List<UpgradeOption>();

            public State(GameManager gm, Player player, RunEconomy eco, EnemySpawner spawner, Picker picker, Result result)
            {
                this.gm = gm;
                this.player = player;
                this.eco = eco;
                this.spawner = spawner;
                this.picker = picker;
                this.result = result;
                torchCursor = sealCursor = player.Position;
                xpPool = player.Experience.Current;
            }

            /// <summary>One sample of pace: catch up to what the bots had by then.</summary>
            public void ReachRecorded(PacePoint p)
            {
                // Targets are floored and only positive differences are applied, so a recorded
                // average below what the run already has is left alone.
                AddKills(Mathf.FloorToInt(p.Kills) - gm.Kills);
                LevelTo(Mathf.FloorToInt(p.Level));
                SlayWardensTo(Mathf.FloorToInt(p.Wardens));
                BreakSealsTo(Mathf.FloorToInt(p.Seals));
                EarnTo((long)p.CashEarned);
                LightTorchesTo(Mathf.FloorToInt(p.Torches));
                VendorsTo(Mathf.FloorToInt(p.VendorBuys));
                BuyChests(Mathf.FloorToInt(p.ChestsBought));
                FreeChestsTo(Mathf.FloorToInt(p.FreeChests));
            }

            /// <summary>One modelled step, never below the last recorded sample.</summary>
            public void ReachModelled(PaceModel model, float midMinutes, float step, float minutes, float killScale, PacePoint? floor)
            {
                // Fractional kills carry over to the next step, so a rate below one kill per step
                // still adds up. For example, 0.4 kills per step gives 0, 0, 1, 0, 1 over five
                // steps.
                float e = model.KillsPerSecond(midMinutes) * killScale * step + killCarry;
                int n = Mathf.FloorToInt(e);
                killCarry = e - n;
                AddKills(n);

                // Cash and levels pass through their normal paths so the numbers stay the game's.
                float gold = n * model.CashPerKill(midMinutes) + cashCarry;
                long g = (long)gold;
                cashCarry = gold - g;
                if (g > 0) eco.Wallet.Earn((int)Mathf.Min(g, int.MaxValue));

                // The pool holds xp after XpGain is applied. The gain is floored at 0.01, so a
                // zero or negative stat still moves the pool.
                float xp = n * model.XpPerKill(midMinutes) * Mathf.Max(0.01f, player.Stats.Get(StatType.XpGain));
                xpPool += xp;
                var exp = player.Experience;
                // One big step can clear several levels. Each level is taken through LevelTo, so
                // every level still rolls a card.
                while (xpPool >= exp.Required) { xpPool -= exp.Required; LevelTo(exp.Level + 1); }

                // Without a recorded floor this is the default point, all zeros, so the model's
                // counts alone decide.
                var f = floor.GetValueOrDefault();
                SlayWardensTo(Mathf.Max(Mathf.FloorToInt(f.Wardens), PaceModel.Wardens(minutes)));
                BreakSealsTo(Mathf.Max(Mathf.FloorToInt(f.Seals), PaceModel.Seals(minutes)));
                LightTorchesTo(Mathf.Max(Mathf.FloorToInt(f.Torches), PaceModel.Torches(minutes)));
                VendorsTo(Mathf.Max(Mathf.FloorToInt(f.VendorBuys), PaceModel.VendorVisits(minutes)));
                // No cap on the count here: only the wallet and the chests left on the map stop
                // the buying.
                BuyChests(int.MaxValue);
            }

            /// <summary>
            /// Sets the clock to the target, banks the leftover xp short of the next level, clears
            /// the ordinary horde and heals the player.
            /// </summary>
            public void Finish(float target)
            {
                // The run clock moves only here, in one jump, after all the steps have been played
                // out.
                gm.AddRunTime(target - gm.RunTime);

                var exp = player.Experience;
                float gain = Mathf.Max(0.01f, player.Stats.Get(StatType.XpGain));
                // The xp banked at the end is capped half a point short of the next level, so
                // finishing never triggers a level-up or its card draw. It is divided back by the
                // gain because xpPool was built with XpGain already applied.
                float top = Mathf.Min(xpPool - exp.Current, exp.Required - exp.Current - 0.5f);
                if (top > 0f) exp.Add(top / gain);

                for (int i = EnemyRegistry.All.Count - 1; i >= 0; i--)
                {
                    var e = EnemyRegistry.All[i];
                    // Only ordinary moving enemies are cleared. Bosses, marked, dormant and puppet
                    // enemies stay, and so do those whose speed is zero or less.
                    if (!e.IsBoss && !e.IsMarked && !e.Dormant && !e.IsPuppet && !(e.Definition.speed <= 0f))
                        e.Despawn();
                }

                player.Health.Heal(player.Health.Max, false, true);
            }

            private void AddKills(int n)
            {
                if (n > 0) gm.AddKills(n);
            }

            private void EarnTo(long earned)
            {
                long d = earned - eco.Wallet.Earned;
                if (d > 0) eco.Wallet.Earn((int)Mathf.Min(d, int.MaxValue));
            }

            /// <summary>Walks the level up, handling every card the walk produces.</summary>
            private void LevelTo(int level)
            {
                var exp = player.Experience;
                while (exp.Level < level)
                {
                    exp.SetLevel(exp.Level + 1);
                    // A fresh hand is rolled into the shared list at every level gained.
                    UpgradeSystem.Roll(player, gm.choicesPerUpgrade, 0f, hand);
                    TakeFrom(hand);
                }
            }

            private void TakeFrom(List<UpgradeOption> cards)
            {
                if (cards.Count == 0) return;
                // The picker's answer is clamped into the hand, so an out-of-range index takes the
                // first or last card.
                int idx = Mathf.Clamp(picker(cards), 0, cards.Count - 1);
                var chosen = cards[idx];
                chosen.Apply?.Invoke();
                result.Picks.Add(chosen.Title);
            }

            private void LightTorchesTo(int lit)
            {
                while (ChargeTorch.LitCount < lit)
                {
                    ChargeTorch nearest = null;
                    float best = float.MaxValue;
                    foreach (var t in ChargeTorch.All)
                    {
                        if (t == null || t.Lit) continue;
                        float d = (t.transform.position - torchCursor).sqrMagnitude;
                        if (d < best) { best = d; nearest = t; }
                    }
                    if (nearest == null) break;
                    nearest.FastForwardLight();
                    torchCursor = nearest.transform.position;
                    result.Torches++;
                    // Every torch grants a reroll. A legendary torch also grants a banish, before
                    // its boon is picked.
                    gm.Draft.Grant(DraftCharge.Reroll, 1, player.Position);
                    if (nearest.Rarity == Rarity.Legendary)
                        gm.Draft.Grant(DraftCharge.Banish, 1, player.Position);
                    TakeFrom(TorchBoons.Roll(nearest.Rarity, 3, nearest.Fire));
                }
            }

            private void SlayWardensTo(int count)
            {
                // Wardens exist only on an open stage. On any other stage this does nothing.
                if (!(StageDirector.Current is OpenStageDirector o)) return;
                int slain = 0;
                foreach (var w in o.wardens) if (w.slain) slain++;
                while (slain < count)
                {
                    var w = o.NearestWarden(player.Position);
                    if (w == null) break;
                    if (w.enemy != null && w.enemy.IsAlive) w.enemy.Despawn();
                    o.Slay(w);
                    slain++;
                    result.Wardens++;
                }
            }

            private void BreakSealsTo(int count)
            {
                var director = StageDirector.Current;
                if (director == null) return;
                if (director is OpenStageDirector o)
                {
                    // Broken seals are counted as total minus remaining. The loop stops early
                    // once no unbroken seal is left.
                    while (o.seals.Count - o.SealsRemaining < count)
                    {
                        OpenStageDirector.Seal best = null;
                        float bestDist = float.MaxValue;
                        foreach (var s in o.seals)
                        {
                            if (s.broken) continue;
                            float d = (s.point - sealCursor).sqrMagnitude;
                            if (d < bestDist) { bestDist = d; best = s; }
                        }
                        if (best == null) break;
                        o.Break(best);
                        sealCursor = best.point;
                        result.Seals++;
                    }
                }
                else
                {
                    // Other stage directors only count how many seals have come down.
                    int broke = director.UnlockedZone;
                    // Here seals are counted by the unlocked zone rather than one by one.
                    while (broke < count && director.SealsRemaining > 0)
                    {
                        director.BreakSeal();
                        broke++;
                        result.Seals++;
                    }
                }
                OpenFreeChests();
            }

            /// <summary>Opens every free chest station not yet taken.</summary>
            private void OpenFreeChests()
            {
                // Downwards: opening one can change the station list.
                for (int i = eco.Stations.Count - 1; i >= 0; i--)
                {
                    // Opening a chest can shrink the list, so an index that is now past the end is
                    // skipped rather than read.
                    if (i >= eco.Stations.Count) continue;
                    var s = eco.Stations[i];
                    if (s != null && s.Kind == StationKind.Chest && s.Free)
                        eco.FastForwardChest(s);
                }
            }

            /// <summary>
            /// Opens the free chest stations, then free items up to <paramref name="count"/> free
            /// chests in total, stopping early when no more come.
            /// </summary>
            private void FreeChestsTo(int count)
            {
                OpenFreeChests();
                // Free chests are counted as opened minus bought. The loop stops at the first free
                // item that yields nothing.
                for (int have = eco.ChestsOpened - eco.ChestsBought; have < count; have++)
                    if (eco.FastForwardFreeItem() == 0) break;
            }

            /// <summary>
            /// Buys the nearest paid chest while the wallet affords one, up to
            /// <paramref name="upTo"/> chests bought in total.
            /// </summary>
            private void BuyChests(int upTo)
            {
                while (eco.ChestsBought < upTo && eco.Wallet.Cash >= eco.ChestPrice)
                {
                    EquipmentStation nearest = null;
                    float best = float.MaxValue;
                    foreach (var s in eco.Stations)
                    {
                        if (s == null || s.Exhausted || s.Kind != StationKind.Chest || s.Free) continue;
                        float d = (s.transform.position - player.Position).sqrMagnitude;
                        if (d < best) { best = d; nearest = s; }
                    }
                    // Stops when no paid chest is left or an open fails, so the loop can't spin
                    // while the wallet still affords one.
                    if (nearest == null || eco.FastForwardChest(nearest) == 0) return;
                }
            }

            /// <summary>
            /// Vendor visits, run the bot's way: nearest vendor, offer read through
            /// <see cref="AceDraft.BestVendorOffer"/>, buy through
            /// <see cref="RunEconomy.FastForwardBuy"/>. Stops when no vendor is left.
            /// </summary>
            private void VendorsTo(int visits)
            {
                while (vendorsVisited < visits)
                {
                    // A visit is counted before the vendor is looked for, so a visit where nothing
                    // is bought still uses up its share of the target.
                    vendorsVisited++;
                    EquipmentStation v = null;
                    float best = float.MaxValue;
                    foreach (var s in eco.Stations)
                    {
                        if (s == null || s.Exhausted || s.Kind != StationKind.Vendor) continue;
                        float d = (s.transform.position - player.Position).sqrMagnitude;
                        if (d < best) { best = d; v = s; }
                    }
                    if (v == null) break;
                    int pick = AceDraft.BestVendorOffer(v, eco, false);
                    if (pick >= 0 && eco.FastForwardBuy(v, pick))
                        result.VendorBuys++;
                }
            }
        }
    }

    /// <summary>
    /// The ace kill-and-cash model the fast-forward is paced by past the recorded runs: how many
    /// kills per second an ace player racks up at minute t and what each pays, derived from the
    /// <see cref="EnemySpawner"/>'s curves and <see cref="Difficulty"/>'s knobs.
    /// </summary>
    public sealed class PaceModel
    {
        private readonly EnemySpawner spawner;
        private readonly Player player;
        private readonly float fodderXp;
        private readonly float specialistXp;

        public PaceModel(EnemySpawner spawner, Player player)
        {
            this.spawner = spawner;
            this.player = player;
            // The first enemy and everything with spawn weight 10 or more count as fodder; the
            // rest are specialists.
            float sumFodder = 0f, sumSpecialists = 0f;
            int fodder = 0, specialists = 0;
            for (int i = 0; i < spawner.enemyTypes.Count; i++)
            {
                var def = spawner.enemyTypes[i];
                // Index 0 is always fodder whatever its weight, so the fodder average is never
                // empty while the roster has at least one enemy.
                if (i == 0 || def.spawnWeight >= 10f) { sumFodder += def.xp; fodder++; }
                else { sumSpecialists += def.xp; specialists++; }
            }
            // With an empty roster, fodder falls back to 2 xp and specialists to the fodder value.
            fodderXp = fodder > 0 ? sumFodder / fodder : 2f;
            specialistXp = specialists > 0 ? sumSpecialists / specialists : fodderXp;
        }

        /// <summary>The horde's threat clock at this minute.</summary>
        private float ThreatMinutes(float minutes) => spawner.ThreatAt(minutes * 60f);

        /// <summary>
        /// The spawn multiplier is never capped below 1. For example, a maxSpawnMult of 0.5 still
        /// allows 1.
        /// </summary>
        private float SpawnMult(float minutes) =>
            Mathf.Min(Mathf.Max(1f, spawner.maxSpawnMult), 1f + spawner.spawnGrowth * Mathf.Pow(ThreatMinutes(minutes), spawner.spawnExponent));

        /// <summary>
        /// No elites before firstEliteTime. Elite growth starts two threat minutes in. The cap is
        /// the larger of the base chance and the maximum, so a maximum below the base never lowers
        /// the base.
        /// </summary>
        private float EliteShare(float minutes) => minutes * 60f >= spawner.firstEliteTime
            ? Mathf.Min(Mathf.Max(spawner.eliteChance, spawner.maxEliteChance), spawner.eliteChance + spawner.eliteChanceGrowth * Mathf.Max(0f, ThreatMinutes(minutes) - 2f))
            : 0f;

        /// <summary>
        /// Kills per second at <paramref name="minutes"/>: the spawn rate times the spawn
        /// multiplier, the difficulty's horde scale and the player difficulty, capped by
        /// <see cref="KillCapBase"/> plus <see cref="KillCapPerMinute"/> per minute.
        /// </summary>
        public float KillsPerSecond(float minutes)
        {
            float rate = Mathf.Max(0f, spawner.spawnRate.Evaluate(minutes * 60f)) * SpawnMult(minutes) * Difficulty.Horde * (1f + EnemySpawner.PlayerDifficulty);
            // The cap grows with time. At minute 10 it is 5 + 18 = 23 kills per second.
            float cap = KillCapBase + KillCapPerMinute * minutes;
            return Mathf.Min(rate, cap);
        }

        /// <summary>
        /// Xp per kill: weighted across the roster, inflated by the curve's HP growth and the
        /// elite share.
        /// </summary>
        public float XpPerKill(float minutes)
        {
            float health = Mathf.Pow(1f + spawner.healthGrowth * Mathf.Pow(ThreatMinutes(minutes), spawner.healthExponent), spawner.xpExponent);
            float elites = EliteShare(minutes);
            // The mix assumes 85% fodder and 15% specialists. Each elite share adds 7 times the
            // base, so 10% elites gives 1.7× the xp.
            return (0.85f * fodderXp + 0.15f * specialistXp) * health * (1f + elites * 7f) * (1f + EnemySpawner.PlayerDifficulty) * Difficulty.XpPerKill * GemShare;
        }

        /// <summary>
        /// Cash per kill: an elite's 5× bounty plus Greed, which multiplies every source of cash.
        /// </summary>
        public float CashPerKill(float minutes)
        {
            float elites = EliteShare(minutes);
            float greed = player != null ? Mathf.Max(0f, player.Stats.Get(StatType.Greed)) : 1f;
            // An elite pays 5×, i.e. 1 + 4 extra. With 20% elites and Greed 1.5, that is (1 + 0.8)
            // × 1.5 = 2.7 cash per kill. Without a player, Greed counts as 1.
            return (1f + elites * 4f) * greed;
        }

        /// <summary>Cap on modelled kills per second: a base plus a growth per minute.</summary>
        public static float KillCapBase = 5f;
        public static float KillCapPerMinute = 1.8f;

        /// <summary>Calibrated scale on the modelled xp per kill.</summary>
        public static float GemShare = 0.9f;

        /// <summary>Torches lit by this minute.</summary>
        public static int Torches(float m) => m < 1.5f ? 0 : 1 + Mathf.FloorToInt((m - 1.5f) / 2.5f);
        /// <summary>Vendor visits by this minute.</summary>
        public static int VendorVisits(float m) => m < 2f ? 0 : 1 + Mathf.FloorToInt((m - 2f) / 3f);
        /// <summary>Wardens slain by this minute.</summary>
        public static int Wardens(float m) => m < 4f ? 0 : 1 + Mathf.FloorToInt((m - 4f) / 3f);
        /// <summary>Seals broken by this minute.</summary>
        public static int Seals(float m) => m < 9f ? 0 : 1 + Mathf.FloorToInt((m - 9f) / 4f);
    }
}
