/*
 * Deals up to three contracts once per run, after the run clock passes half a second, by shuffling
 * every ContractKind and keeping Survive and EarlyKills apart. Update measures each dealt contract
 * every 0.4 s of unscaled time and calls Award once for each mark reached, in order. Kill events
 * feed the early-kill and warden counters, TrackUntouched follows health every frame, and Across
 * keeps counts that can fall. Lifetime medal counts live in one static SaveData that is loaded
 * lazily. OnGUI draws the board from the same Dealt list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Run contracts. A run deals three challenges; each pays bronze at its
    /// first mark (a cash wad), silver (a free chest) and gold (a vault item,
    /// or a legendary pack when none drops).
    ///
    /// Dealt in the run's first second, never in co-op, and by seed in a
    /// daily run. Lifetime medal tallies are saved as each medal is earned.
    /// </summary>
    public sealed class RunContracts : MonoBehaviour
    {
        public sealed class Contract
        {
            public ContractKind Kind;
            public string Title;

            /// <summary>Bronze, silver, gold; seconds for Lower kinds.</summary>
            public long[] Marks;

            /// <summary>A time contract: reached at or under the mark.
            /// Missing it is not failure, just no medal.</summary>
            public bool Lower;

            /// <summary>
            /// Earned counts the marks reached, 0 to 3, and also indexes Marks for the next one;
            /// Value is the latest measurement.
            /// </summary>
            public int Earned;
            public long Value;

            /// <summary>The next mark to earn, clamped for a full house.</summary>
            public long Next => Earned < 3 ? Marks[Earned] : Marks[2];

            /// <summary>
            /// A Lower contract shows all or nothing; any other shows Value over Next, clamped.
            /// Example: Cash with Earned 1 (next 1000) and Value 400 gives 0.4; a zero mark counts
            /// as full.
            /// </summary>
            public float Fraction => Lower
                ? (Earned >= 3 ? 1f : 0f)
                : Mathf.Clamp01(Next > 0 ? (float)Value / Next : 1f);

            /// <summary>
            /// Unscaled time this contract last earned a mark; the start value is old enough that
            /// no row flashes.
            /// </summary>
            public float FlashAt = -10f;
        }

        [Serializable]
        class SaveData
        {
            public int Version = 1;
            public int Bronze, Silver, Gold;
            public int Runs;
        }

        public static RunContracts Instance { get; private set; }

        /// <summary>Medals earned this run.</summary>
        public int RunMedals { get; private set; }

        public int RunGolds { get; private set; }

        /// <summary>
        /// This run's contracts, at most three, and left empty in co-op.
        /// </summary>
        public readonly List<Contract> Dealt = new List<Contract>();

        static readonly Color[] MedalColors =
        {
            new Color(0.82f, 0.52f, 0.30f), new Color(0.80f, 0.83f, 0.88f), new Color(1.00f, 0.82f, 0.30f),
        };

        static readonly string[] MedalNames = { "BRONZE", "SILVER", "GOLD" };

        /// <summary>
        /// Run time in seconds at which the intro board appears.
        /// </summary>
        const float IntroFrom = 2.5f;

        /// <summary>How long the board shows at the run's start, counted
        /// from IntroFrom.</summary>
        const float IntroFor = 9f;

        /// <summary>How long the board shows after a mark is earned.</summary>
        const float FlashFor = 4.5f;

        const float Width = 380f;

        const float RowH = 40f;

        /// <summary>
        /// Shared by all instances; null until LoadSaved reads the file.
        /// </summary>
        static SaveData saved;

        float nextCheck;
        /// <summary>
        /// Time of the latest award on any contract; it decides whether the whole board flashes.
        /// </summary>
        float lastFlash = -10f;

        // Untouched: the clock resets on taking damage. Warden: the run time
        // of the first warden kill.
        float lastHealth = -1f;
        float untouchedSince;
        float longestUntouched;
        /// <summary>
        /// Stays -1 until the first warden kill, the same value Make gives the warden contract, so
        /// Reached fails until then.
        /// </summary>
        long wardenAt = -1;

        // Demi-boss and torch counts can drop back mid-run, so Across banks
        // what was seen before a drop.
        int demiBase, demiSeen;
        int torchBase, torchSeen;

        /// <summary>
        /// Kills counted by Killed while the run clock is under 300 s.
        /// </summary>
        int earlyKills;
        /// <summary>
        /// Set once per component, including in co-op, so Deal is not retried every frame.
        /// </summary>
        bool dealt;

        static string FilePath => Path.Combine(Application.persistentDataPath, "contracts.json");

        void Awake()
        {
            // The most recently woken instance becomes Instance; OnDestroy clears it only if it is
            // still this one.
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        void OnEnable()
        {
            Enemy.Killed += Killed;
        }

        void OnDisable()
        {
            Enemy.Killed -= Killed;
        }

        /// <summary>Lifetime medal tallies, loaded on first read.</summary>
        public static (int bronze, int silver, int gold) Lifetime
        {
            get
            {
                LoadSaved();
                return (saved.Bronze, saved.Silver, saved.Gold);
            }
        }

        static void LoadSaved()
        {
            if (saved != null)
            {
                return;
            }
            // A missing or unreadable file leaves a zeroed SaveData, so later increments always
            // have an object to change.
            saved = SafeJsonFile.Load<SaveData>(FilePath, "[Contracts]") ?? new SaveData();
        }

        /// <summary>Clears the cached save on a fresh start.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Forces the next LoadSaved to read the file again instead of keeping counts from an
            // earlier session.
            saved = null;
        }

        static Contract Make(ContractKind k)
        {
            // Marks use the same units as Measure returns: seconds for Survive and Untouched,
            // counts for the rest.
            switch (k)
            {
                case ContractKind.Survive:
                    return new Contract { Kind = k, Title = "SURVIVE", Marks = new long[] { 300, 600, 900 } };
                case ContractKind.EarlyKills:
                    return new Contract { Kind = k, Title = "KILLS BEFORE 5:00", Marks = new long[] { 250, 500, 900 } };
                case ContractKind.Level:
                    return new Contract { Kind = k, Title = "REACH LEVEL", Marks = new long[] { 15, 25, 35 } };
                case ContractKind.Cash:
                    return new Contract { Kind = k, Title = "EARN CASH", Marks = new long[] { 400, 1000, 2500 } };
                case ContractKind.Chests:
                    return new Contract { Kind = k, Title = "OPEN CHESTS", Marks = new long[] { 2, 4, 7 } };
                case ContractKind.PerfectDodges:
                    return new Contract { Kind = k, Title = "PERFECT DODGES", Marks = new long[] { 2, 6, 15 } };
                case ContractKind.DemiBosses:
                    return new Contract { Kind = k, Title = "SLAY DEMI-BOSSES", Marks = new long[] { 1, 2, 4 } };
                case ContractKind.Torches:
                    return new Contract { Kind = k, Title = "LIGHT TORCHES", Marks = new long[] { 1, 3, 5 } };
                case ContractKind.Curses:
                    return new Contract { Kind = k, Title = "TAKE CURSES", Marks = new long[] { 1, 2, 3 } };
                case ContractKind.Untouched:
                    return new Contract { Kind = k, Title = "GO UNTOUCHED", Marks = new long[] { 30, 60, 100 } };
                default:
                    // Any kind without its own case, such as WardenBy, becomes the time contract,
                    // with marks falling from 600 to 420 to 300 seconds, and Value -1 until a
                    // warden falls.
                    return new Contract { Kind = k, Title = "SLAY A WARDEN BY", Marks = new long[] { 600, 420, 300 }, Lower = true, Value = -1 };
            }
        }

        void Deal()
        {
            // Set before the co-op check, so a co-op run settles on an empty deal.
            dealt = true;
            Dealt.Clear();
            if (Coop.Active)
            {
                return;
            }
            // In a daily run the seed comes from DailyRun.Seed, so the same daily seed always
            // gives the same deal; otherwise the seed is drawn from Unity's random.
            var rng = DailyRun.Active
                ? new System.Random(DailyRun.Seed * 13 + 5)
                : new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            var kinds = (ContractKind[])Enum.GetValues(typeof(ContractKind));
            // A Fisher-Yates shuffle: each slot from the end swaps with a random slot at or before
            // it.
            for (var i = kinds.Length - 1; i > 0; i--)
            {
                var j = rng.Next(i + 1);
                (kinds[i], kinds[j]) = (kinds[j], kinds[i]);
            }
            foreach (var k in kinds)
            {
                // Takes the first three kinds that pass the time-contract rule. Example: Survive,
                // EarlyKills, Cash, Level deals Survive, Cash and Level.
                if (Dealt.Count >= 3)
                {
                    break;
                }
                // The two time contracts never share a deal.
                if (k == ContractKind.EarlyKills && Has(ContractKind.Survive))
                {
                    continue;
                }
                if (k == ContractKind.Survive && Has(ContractKind.EarlyKills))
                {
                    continue;
                }
                Dealt.Add(Make(k));
            }
        }

        bool Has(ContractKind k)
        {
            foreach (var c in Dealt)
            {
                if (c.Kind == k)
                {
                    return true;
                }
            }
            return false;
        }

        void Killed(Enemy e)
        {
            var gm = GameManager.Instance;
            // Every kill counts, rewardless enemies included.
            if (gm == null || e == null)
            {
                return;
            }
            if (gm.RunTime < 300f)
            {
                earlyKills++;
            }
            // Only the first warden kill counts, truncated to whole seconds of run time.
            if (e.IsWarden && wardenAt < 0)
            {
                wardenAt = (long)gm.RunTime;
            }
        }

        void Update()
        {
            var gm = GameManager.Instance;
            var player = Player.Instance;
            if (gm == null || player == null)
            {
                return;
            }
            // The deal waits until the run clock reaches 0.5 s.
            if (!dealt && gm.RunTime >= 0.5f)
            {
                Deal();
            }
            // While the game is not playing, nothing is tracked or measured, untouched time
            // included.
            if (!gm.IsPlaying || Dealt.Count == 0)
            {
                return;
            }

            // Runs every frame rather than at each 0.4 s check, so every drop in health is
            // compared with the previous frame.
            TrackUntouched(gm, player);

            if (Time.unscaledTime < nextCheck)
            {
                return;
            }
            nextCheck = Time.unscaledTime + 0.4f;
            foreach (var c in Dealt)
            {
                c.Value = Measure(c, gm, player);
                // A loop, so one check can award several marks. Example: Chests jumping from 1 to
                // 4 earns bronze and silver in the same check.
                while (c.Earned < 3 && Reached(c, c.Marks[c.Earned]))
                {
                    Award(c, gm, player);
                }
            }
        }

        void TrackUntouched(GameManager gm, Player player)
        {
            var h = player.Health;
            if (h == null)
            {
                return;
            }
            // Damaged since last look by more than 1% of max health.
            if (lastHealth < 0f || h.Current < lastHealth - h.Max * 0.01f)
            {
                untouchedSince = gm.RunTime;
            }
            lastHealth = h.Current;
            // Only grows, so Untouched reports the best stretch of the run, not the current one.
            longestUntouched = Mathf.Max(longestUntouched, gm.RunTime - untouchedSince);
        }

        static bool Reached(Contract c, long mark)
        {
            // A Lower contract needs a recorded time at or under the mark. Example: a warden at
            // 400 s passes 600 and 420 but not 300, for silver.
            return c.Lower ? (c.Value >= 0 && c.Value <= mark) : c.Value >= mark;
        }

        long Measure(Contract c, GameManager gm, Player player)
        {
            var econ = RunEconomy.Instance;
            switch (c.Kind)
            {
                case ContractKind.Survive:
                    return (long)gm.RunTime;
                case ContractKind.EarlyKills:
                    return earlyKills;
                case ContractKind.Level:
                    // Reports level 1 until Experience exists.
                    return player.Experience != null ? player.Experience.Level : 1;
                case ContractKind.Cash:
                    return econ ? econ.Wallet.Earned : 0;
                case ContractKind.Chests:
                    return econ ? econ.ChestsOpened : 0;
                case ContractKind.PerfectDodges:
                    return BonkBack.Instance ? BonkBack.Instance.Count : 0;
                case ContractKind.DemiBosses:
                    return Across(DemiBossCamp.SlainCount, ref demiBase, ref demiSeen);
                case ContractKind.Torches:
                    var lit = 0;
                    foreach (var t in ChargeTorch.All)
                    {
                        if (t != null && t.Lit)
                        {
                            lit++;
                        }
                    }
                    return Across(lit, ref torchBase, ref torchSeen);
                case ContractKind.Curses:
                    return Curses.Heat;
                case ContractKind.Untouched:
                    return (long)longestUntouched;
                default:
                    return wardenAt;
            }
        }

        /// <summary>
        /// When a count falls below the last one seen, the earlier total is banked. Example: seen
        /// 3, now 0 gives banked 3 and returns 3; then now 2 returns 5.
        /// </summary>
        static int Across(int now, ref int banked, ref int seen)
        {
            if (now < seen)
            {
                banked += seen;
            }
            seen = now;
            return banked + now;
        }

        void Award(Contract c, GameManager gm, Player player)
        {
            // Stage defaults to 1 with no GameBootstrap.
            var stage = GameBootstrap.Instance != null ? GameBootstrap.Instance.Stage : 1;
            c.Earned++;
            c.FlashAt = lastFlash = Time.unscaledTime;
            RunMedals++;
            if (c.Earned == 3)
            {
                RunGolds++;
            }
            var econ = RunEconomy.Instance;
            // The spot 3 units in front of the player, where rewards are placed.
            var at = player.Position + player.transform.forward * 3f;
            string what;
            switch (c.Earned - 1)
            {
                case 0:
                    // 60 at stage 1, 90 at stage 2, 120 at stage 3, rounded.
                    var wad = Mathf.RoundToInt(60 * (1f + 0.5f * (stage - 1)));
                    // The key names the kind and the medal; with no RunEconomy nothing is paid,
                    // but the popup still shows the amount.
                    econ?.Award("contract:" + c.Kind + ":bronze", wad);
                    what = "+$" + wad;
                    break;
                case 1:
                    econ?.DropChest(World.Standing(at, 60f) + Vector3.down, true, false);
                    what = "A FREE CHEST";
                    break;
                default:
                    // Tries the Hunt pool, then the Boss pool; the || means the Boss roll happens
                    // only if the Hunt roll returns null.
                    if (VaultDrop.Roll(at, 1f, VaultSource.Hunt, "GOLD CONTRACT!") != null
                        || VaultDrop.Roll(at, 1f, VaultSource.Boss, "GOLD CONTRACT!") != null)
                    {
                        what = "A VAULT ITEM";
                    }
                    else
                    {
                        // With no vault item from either pool, the gold falls back to a queued
                        // upgrade.
                        gm.QueueUpgrade(49f, "GOLD CONTRACT!", false);
                        what = "A LEGENDARY PACK";
                    }
                    break;
            }
            // c.Earned is 1 to 3 here, so Earned - 1 indexes the three medal arrays.
            var col = MedalColors[c.Earned - 1];
            DamagePopups.Spawn(player.Position + Vector3.up * 3.8f, MedalNames[c.Earned - 1] + ": " + c.Title + "  \u00b7  " + what, col, 1.5f);
            Sfx.Play(c.Earned == 3 ? SfxId.ChestCreak : (c.Earned == 2 ? SfxId.Whoosh : SfxId.Ding), 0.55f, 1f, 0f);
            Debug.Log($"[Contracts] {MedalNames[c.Earned - 1]} {c.Kind} at {c.Value} ({what})");

            // Lifetime tallies are kept only while Progression is tracking.
            if (!Progression.Tracking)
            {
                return;
            }
            // Loads before incrementing, so counts from earlier sessions are kept and not
            // overwritten.
            LoadSaved();
            if (c.Earned == 1)
            {
                saved.Bronze++;
            }
            else if (c.Earned == 2)
            {
                saved.Silver++;
            }
            else
            {
                saved.Gold++;
            }
            // Saved after every medal, so a crash loses at most the medal being written.
            SafeJsonFile.Save(FilePath, saved, "[Contracts]");
        }

        /// <summary>The contract with the highest fraction of its next mark.
        /// Null with nothing dealt or everything gold.</summary>
        public Contract Closest(out float fraction)
        {
            Contract best = null;
            fraction = 0f;
            foreach (var c in Dealt)
            {
                // Time contracts and finished ones are skipped, because their Fraction is only 0
                // or 1.
                if (c.Earned >= 3 || c.Lower)
                {
                    continue;
                }
                var f = c.Fraction;
                // The comparison is strict, so ties keep the earlier contract, and the result is
                // also null when every fraction is zero.
                if (f > fraction)
                {
                    fraction = f;
                    best = c;
                }
            }
            return best;
        }

        public static string Format(Contract c, long v)
        {
            switch (c.Kind)
            {
                case ContractKind.Survive:
                case ContractKind.WardenBy:
                    // Time kinds show as a clock, and a warden time still at -1 shows "-".
                    return v >= 0 ? HighScores.Clock(v) : "-";
                case ContractKind.Untouched:
                    return v + "s";
                case ContractKind.Cash:
                    // N0 adds group separators in the current culture, so 2500 shows as $2,500 in
                    // en-US.
                    return "$" + v.ToString("N0");
                default:
                    return v.ToString("N0");
            }
        }

        /// <summary>
        /// The contracts board: shown for a few seconds at the run's start,
        /// while a medal's flash lasts, and whenever the stats key is held.
        /// </summary>
        void OnGUI()
        {
            var gm = GameManager.Instance;
            // Only Repaint draws; the board has no controls, so Layout and input events are
            // skipped.
            if (gm == null || Dealt.Count == 0 || Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (!gm.IsPlaying || BuildMoments.Cinematic || MapHUD.Showing || InventoryPanel.IsOpen)
            {
                return;
            }
            var econ = RunEconomy.Instance;
            // Hidden for 4 s after the economy's last item, so the two do not overlap.
            if (econ != null && Time.unscaledTime - econ.LastItemAt < 4f)
            {
                return;
            }

            var now = Time.unscaledTime;
            // The intro shows from 2.5 s to 11.5 s of run time.
            var intro = gm.RunTime >= IntroFrom && gm.RunTime < IntroFrom + IntroFor
                ? 1f : 0f;
            var flashing = now - lastFlash < FlashFor ? 1f : 0f;
            var stats = GameInput.StatsHeld;
            if (intro <= 0f && flashing <= 0f && !stats)
            {
                return;
            }
            // Held is full; the intro eases in and out, a flash fades out.
            var a = stats
                ? 1f
                : (intro > 0f
                    ? Mathf.Clamp01(Mathf.Min(gm.RunTime - IntroFrom, IntroFrom + IntroFor - gm.RunTime) / 0.4f)
                    : Mathf.Clamp01((FlashFor - (now - lastFlash)) / 0.5f));
            GUI.depth = -4;
            var s = UIKit.Begin();
            // The board sits up to 60 px to the right while faded, sliding in as a rises, unless
            // reduced motion is set.
            var slide = GameSettings.ReducedMotion
                ? 0f
                : (1f - a) * 60f;

            // Rounded so the board sits on whole pixels.
            var board = new Rect(Mathf.Round(s - 24f - Width + slide), 322f, Width, 44f + Dealt.Count * RowH + 8f);
            var body = HudKit.Panel(board, HudKit.Slab, 3f, a);
            UIKit.Fill(new Rect(body.x, body.y, body.width, 4f), HudKit.A(MedalColors[2], a));

            HudKit.Letter(new Rect(body.x + 14f, body.y + 6f, body.width - 28f, 30f), DailyRun.Active ? "DAILY CONTRACTS" : "CONTRACTS",
                HudKit.Display(22, TextAnchor.MiddleLeft), HudKit.A(HudKit.Gold, a), 2f);
            HudKit.Letter(new Rect(body.x + 14f, body.y + 8f, body.width - 28f, 26f), "BRONZE \u00b7 SILVER \u00b7 GOLD",
                HudKit.Display(13, TextAnchor.MiddleRight), HudKit.A(HudKit.Dim, a), 1.5f);
            // Rows start one RowH below the panel top, under the header.
            var y = body.y + RowH;
            var titleStyle = HudKit.Display(18, TextAnchor.MiddleLeft);
            var metaStyle = HudKit.Body(15, TextAnchor.MiddleRight, false);
            for (var n = 0; n < Dealt.Count; n++)
            {
                var c = Dealt[n];
                if (now - c.FlashAt < FlashFor)
                {
                    // A row that earned a mark recently is tinted with that medal's colour; the
                    // clamp keeps the index between 0 and 2.
                    UIKit.Fill(new Rect(body.x + 4f, y - 2f, body.width - 8f, RowH - 2f),
                        HudKit.A(MedalColors[Mathf.Clamp(c.Earned - 1, 0, 2)], 0.18f * a));
                }
                // The three pips: bronze, silver, then gold as each is earned.
                for (var p = 0; p < 3; p++)
                {
                    var pc = new Vector2(body.x + 22f + p * 22f, y + 15f);
                    ComicTheme.Disc(pc, 9f, HudKit.A(HudKit.Ink, a));
                    ComicTheme.Disc(pc, 6.5f, HudKit.A(p < c.Earned ? MedalColors[p] : new Color(0.20f, 0.19f, 0.22f), a));
                }
                var tx = body.x + 84f;
                var tw = body.width - 84f - 14f;
                HudKit.Letter(new Rect(tx, y, tw, 26f), c.Title, titleStyle,
                    HudKit.A(c.Earned >= 3 ? MedalColors[2] : HudKit.Paper, a), 1.5f);
                // Gold rows show ALL DONE, the time contract shows its target, and the others show
                // value over next, e.g. "$400 / $1,000".
                var meta = c.Earned >= 3 ? "ALL DONE" : (c.Lower ? "by " + Format(c, c.Next) : Format(c, c.Value) + " / " + Format(c, c.Next));
                UIKit.Shadow(new Rect(tx, y, tw, 26f), meta, metaStyle, new Color(1f, 0.96f, 0.88f, 0.85f * a));
                if (c.Earned < 3 && !c.Lower)
                {
                    // The gauge takes the colour of the medal still to come; Earned is under 3
                    // here, so the index is valid.
                    HudKit.Gauge(new Rect(tx, y + 27f, tw, 7f), c.Fraction, HudKit.A(MedalColors[c.Earned], 0.9f), 1.5f, 0f, a);
                }
                y += RowH;
            }
        }
    }
}
