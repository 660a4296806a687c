/*
 * Turns gameplay events into comic panels and renders each one as a comic-styled image. Static
 * entry points and subscribed events call Ask or Make to build a panel. Track adds the panel to
 * the static per-run list, evicts the weakest loose panel when too many are kept, and queues it
 * with a delay. Update counts each queued delay down and starts one shot at a time at the end of a
 * frame. The shot poses a camera, renders it, reads the pixels back and hands them to Ink on the
 * thread pool. Panels belong to one GameManager run, and EnsureRun clears them when the run id
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    /// <summary>
    /// Watches a run for its big moments, photographs each one from a posed comic camera,
    /// inks the shot into a comic panel on a worker thread, and keeps the strongest panels
    /// for the run's comic pages.
    /// </summary>
    public class ComicMoments : MonoBehaviour
    {
        /// <summary>
        /// Size of every rendered shot and of the pixel buffer Ink expects: 640 × 360 = 230,400
        /// pixels.
        /// </summary>
        public const int ShotWidth = 640;
        public const int ShotHeight = 360;
        /// <summary>
        /// Cap on panels that are not Pinned. A 25th loose panel makes Track evict whichever panel
        /// ComicStory.Weakest picks.
        /// </summary>
        const int Kept = 24;
        /// <summary>
        /// Score given to the opening, victory and death panels, which RunEnded and Story build
        /// directly through Make without the repeat penalty.
        /// </summary>
        const float FinalScore = 1000f;
        /// <summary>
        /// Seconds of run time that must pass without any new panel before a crowded kill can
        /// produce a Battle panel.
        /// </summary>
        const float QuietStretch = 150f;

        /// <summary>
        /// Id of the run the static panels belong to. The statics outlive any one component, so
        /// every reader compares this with GameManager.RunId before trusting panels.
        /// </summary>
        static string runId;
        /// <summary>
        /// Incremented by each Make and passed to ComicCamera.Pose with the panel.
        /// </summary>
        static int seq;
        static readonly List<ComicPanel> panels = new List<ComicPanel>();
        /// <summary>
        /// Scratch tally of visible enemy kinds, cleared at the start of each camera-based Scene
        /// call.
        /// </summary>
        static readonly Dictionary<string, int> kinds = new Dictionary<string, int>();
        static readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();

        /// <summary>
        /// Panels waiting out their delay before being shot, in the order Track queued them.
        /// </summary>
        readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Run times of recent kills, trimmed in OnKill to the last three seconds, so Count is the
        /// kill rate used for streak and battle panels.
        /// </summary>
        readonly Queue<float> streak = new Queue<float>();
        /// <summary>
        /// Place names already seen; HashSet.Add returning true is what marks a place as new for a
        /// Journey panel.
        /// </summary>
        readonly HashSet<string> zonesSeen = new HashSet<string>();
        /// <summary>
        /// Panel handed to the end-of-frame coroutine. While it is non-null, Update neither counts
        /// down nor starts another shot.
        /// </summary>
        ComicPanel shootNow;
        Player player;
        BuildLedger ledger;
        bool fused;
        bool firstBuildSeen;
        bool opened;
        /// <summary>
        /// Earliest run times at which the next streak and close-call panels may be asked, pushed
        /// 90 and 120 seconds ahead when one fires.
        /// </summary>
        float streakReady;
        float closeReady;
        float lastPanelAt;
        int stageSeen;
        int journeys;
        int battles;
        Enemy lastAttacker;
        string lastAttackerName;
        /// <summary>
        /// Starting at -100 makes every "within N seconds of" check false at the start of a run.
        /// </summary>
        float lastDragon = -100f;
        float lastHitAt = -100f;
        float dragonPanelAt = -100f;
        float journeyAt = -100f;

        /// <summary>
        /// Queue entry. Wait is the remaining delay in unscaled seconds. AnyState lets the
        /// countdown continue while the game is not playing, which the death panel and
        /// dragon/jackpot panels need.
        /// </summary>
        struct Pending
        {
            public ComicPanel Panel;
            public float Wait;
            public bool AnyState;
        }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy. Every static entry point returns without effect
        /// while it is null.
        /// </summary>
        public static ComicMoments Instance { get; private set; }

        /// <summary>
        /// Runs at subsystem registration, so panels, run id and counter from an earlier play
        /// session in the editor do not survive when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            panels.Clear();
            runId = null;
            seq = 0;
        }

        /// <summary>
        /// True only when the stored panels belong to the run in progress and at least one exists.
        /// </summary>
        public static bool HasPage
        {
            get
            {
                GameManager gm = GameManager.Instance;
                return gm != null && runId == gm.RunId && panels.Count > 0;
            }
        }

        /// <summary>
        /// Returns 0 for a stale run; otherwise ComicStory paginates the panels at the current run
        /// time.
        /// </summary>
        public static int PageCount
        {
            get
            {
                GameManager gm = GameManager.Instance;
                if (gm == null || runId != gm.RunId) return 0;
                return ComicStory.PageCount(panels, gm.RunTime);
            }
        }

        /// <summary>The current run's pages.</summary>
        public static List<List<ComicPanel>> Pages()
        {
            // A fresh empty list is returned for a stale run, so callers always get a usable list.
            GameManager gm = GameManager.Instance;
            if (gm == null || runId != gm.RunId) return new List<List<ComicPanel>>();
            return ComicStory.Pages(panels, gm.RunTime);
        }

        /// <summary>A fusion reached a new stage.</summary>
        public static void Fusion(string name, int stage, int maxStage)
        {
            // Only one panel per call. The first fusion at any stage above 0 scores 82. After
            // that, reaching maxStage scores 56 and reaching stage 1 scores 44. With maxStage 3,
            // later fusions give 44 at stage 1, nothing at stage 2, and 56 at stage 3.
            ComicMoments me = Instance;
            if (me == null || stage <= 0) return;
            // A null name becomes "A FUSION" because of the upper-casing.
            name = (name ?? "a fusion").ToUpperInvariant();
            Color color = new Color(1f, 0.55f, 0.95f);
            if (!me.fused)
            {
                me.fused = true;
                me.Ask(ComicBeat.Fusion, 82f, "FIRST FUSION", s =>
                    s.Count >= 3 ? "New power: " + name + "! " + Capital(s.Crowd) + " " + s.Verb("gets", "get") + " the first taste."
                        : "New power: " + name + "!",
                    "SHING!", color, 0.45f, ComicFraming.CloseUp);
                return;
            }
            if (stage >= maxStage)
            {
                me.Ask(ComicBeat.Fusion, 56f, "FUSION MAXED", s => name + ", final form.",
                    "KZZANG!", color, 0.45f, ComicFraming.CloseUp);
                return;
            }
            if (stage == 1)
                me.Ask(ComicBeat.Fusion, 44f, "NEW FUSION", s => "Another trick: " + name + ".",
                    "SHING!", color, 0.45f, ComicFraming.CloseUp);
        }

        /// <summary>The dragon breathed fire at the player.</summary>
        public static void Dragon(bool killingRing)
        {
            ComicMoments me = Instance;
            GameManager gm = GameManager.Instance;
            if (me == null || gm == null) return;
            // lastDragon is recorded even when the panel is throttled, so RunEnded can still blame
            // the dragon for a death within 1.5 seconds of any breath.
            me.lastDragon = gm.RunTime;
            // At most one dragon panel per 20 seconds of run time.
            if (gm.RunTime - me.dragonPanelAt < 20f) return;
            me.dragonPanelAt = gm.RunTime;
            me.Ask(ComicBeat.Dragon, 88f, "DRAGONFIRE", s =>
                killingRing ? "The dragon's fireball lands right on " + s.Hero + "."
                    : s.Health < 0.35f ? "Dragonfire! " + s.Hero + " is still smoking."
                    : "Dragonfire! " + s.Hero + " walks it off.",
                "FWOOSH!", new Color(1f, 0.50f, 0.12f), 0.3f,
                ComicFraming.Hero, anyState: true);
        }

        /// <summary>A chest paid out a rare or better piece</summary>
        public static void Jackpot(EquipmentDefinition item)
        {
            ComicMoments me = Instance;
            // Relies on Rarity ordering: Rare and above qualify. Legendary scores 72 as JACKPOT,
            // and anything else scores 54 as BIG WIN.
            if (me == null || item == null || item.Tier < Rarity.Rare) return;
            bool big = item.Tier == Rarity.Legendary;
            me.Ask(ComicBeat.Jackpot, big ? 72f : 54f, big ? "JACKPOT" : "BIG WIN",
                s => "The chest pays out: " + item.Name + "!", "KA-CHING!", ComicTheme.Yellow, 0f,
                ComicFraming.Hero, anyState: true);
        }

        /// <summary>A nuke went off, with the toll</summary>
        public static void Nuke(int kills)
        {
            ComicMoments me = Instance;
            if (me == null) return;
            // Score grows with the toll and is capped: 50 kills gives 58 + 5 = 63, and 120 or more
            // kills gives 70. kills / 10f is float division.
            me.Ask(ComicBeat.Nuke, 58f + Mathf.Min(12f, kills / 10f), "NUKE",
                s => kills <= 0 ? "A nuke goes off. The horde reconsiders."
                    : s.Count <= 3 ? string.Format("One button. {0:N0} monsters gone.", kills)
                    : string.Format("{0:N0} gone. {1} didn't get the memo.", kills, Capital(s.Crowd)),
                "KA-BOOOM!", new Color(0.75f, 1f, 0.25f), 0.35f, ComicFraming.Crowd);
        }

        /// <summary>The rush comic's slot</summary>
        public static void GoldRush()
        {
            ComicMoments me = Instance;
            if (me == null) return;
            // Fixed text and score; only the repeat penalty in Ask varies between gold rushes.
            me.Ask(ComicBeat.GoldRush, 46f, "GOLD RUSH",
                s => "Gold Rush! Every coin pays triple.", "DING DING DING!", ComicTheme.Yellow, 0.3f,
                ComicFraming.Hero);
        }

        /// <summary>
        /// THE LAST STAND. The run's final panel: a victory, or the death with what caused it.
        /// </summary>
        public static void RunEnded(bool died)
        {
            ComicMoments me = Instance;
            GameManager gm = GameManager.Instance;
            // Returns early when moments are not wanted, so fast-forwarded and bot runs get no
            // final panel.
            if (me == null || gm == null || !me.Wanted) return;
            me.EnsureRun();

            // A panel flagged Final by an earlier call is demoted to a 95-point STAGE CLEAR, so
            // only the newest ending keeps the flag.
            foreach (ComicPanel panel in panels) if (panel.Final) { panel.Final = false; panel.Score = 95f; panel.Head = "STAGE CLEAR"; }
            // Iterates backwards because Remove shrinks the list. It drops close-call panels from
            // the last 8 seconds so they do not sit directly before the ending.
            for (int i = panels.Count - 1; i >= 0; i--)
                if (panels[i].Beat == ComicBeat.CloseCall && gm.RunTime - panels[i].RunTime < 8f) me.Remove(panels[i]);

            Color red = new Color(1f, 0.3f, 0.28f);
            // A hit counts as the cause only if it landed within 3 seconds of the end.
            bool fresh = gm.RunTime - me.lastHitAt < 3f;
            ComicPanel last;
            // The cause is chosen in a fixed order: victory, then a dragon breath within 1.5 s,
            // then a fresh hit by a boss, then any fresh hit, then the crowd.
            if (!died)
            {
                string region = StageDirector.Current != null ? StageDirector.Current.RegionName : "the keep";
                last = me.Make(ComicBeat.Victory, FinalScore, "VICTORY", s => region + " has fallen. " + s.Hero + " is the last one standing.",
                    "TA-DAAA!", HudKit.Gold, ComicFraming.Heroic);
            }
            else if (gm.RunTime - me.lastDragon < 1.5f)
            {
                // Pending dragon panels are discarded because the death panel already depicts the
                // dragon.
                me.DropPending(ComicBeat.Dragon);
                last = me.Make(ComicBeat.Death, FinalScore, "LAST STAND", s =>
                    "The dragon torches " + s.Hero + In(s.Zone, " over ") + ". Nobody outruns the sky.",
                    "FWOOSH!", new Color(1f, 0.45f, 0.1f), ComicFraming.Crowd);
            }
            else if (me.lastAttacker != null && fresh && me.lastAttacker.IsBoss)
            {
                // The branch needs the attacker object itself, because IsBoss is read and the
                // enemy becomes the camera subject.
                string boss = Capital(me.lastAttackerName);
                last = me.Make(ComicBeat.Death, FinalScore, "LAST STAND", s =>
                    boss + " finishes " + s.Hero + " off.",
                    "KRUNCH!", red, ComicFraming.Subject, me.lastAttacker);
            }
            else if (me.lastAttackerName != null && fresh)
            {
                // Falls back to the stored name, so a killer that has since been destroyed is
                // still named. Make then skips the subject because Unity treats the destroyed
                // enemy as null.
                string killer = Capital(Article(me.lastAttackerName));
                last = me.Make(ComicBeat.Death, FinalScore, "LAST STAND", s =>
                    s.Count >= 6 ? killer + " lands the final bonk. " + Capital(s.Crowd) + " " + s.Verb("piles", "pile") + " on."
                        : killer + " lands the final bonk. " + s.Hero + " goes down" + In(s.Zone) + ".",
                    "SPLAT!", red, ComicFraming.Subject, me.lastAttacker);
            }
            else
            {
                last = me.Make(ComicBeat.Death, FinalScore, "LAST STAND", s =>
                    s.Crowd != null ? Capital(s.Crowd) + " " + s.Verb("swallows", "swallow") + " " + s.Hero + In(s.Zone) + "."
                        : "The horde finally swallows " + s.Hero + In(s.Zone) + ".",
                    "SPLAT!", red, ComicFraming.Crowd);
            }
            // The short 0.12 s delay with anyState true lets the ending be shot even though the
            // game is no longer playing.
            last.Final = true;
            me.Track(last, 0.12f, true);
        }

        void Awake()
        {
            Instance = this;
            // The Player must sit on the same GameObject; a missing one disables health and level
            // hooks.
            player = GetComponent<Player>();
        }

        void Start()
        {
            // The BuildLedger is looked up in Start rather than Awake, and only its presence
            // decides whether OnRecipe is hooked.
            ledger = GetComponent<BuildLedger>();
            if (ledger != null) ledger.RecipeChanged += OnRecipe;
            if (player != null)
            {
                player.Health.DamagedBy += OnHurt;
                player.Experience.LevelledUp += OnLevel;
            }
            // Enemy.Killed is a static event, so OnDestroy must unhook it or a destroyed component
            // would keep receiving kills.
            Enemy.Killed += OnKill;
        }

        void OnDestroy()
        {
            // Only clears Instance if it still points here, so a newer component that already took
            // over is not cleared.
            if (Instance == this) Instance = null;
            if (ledger != null) ledger.RecipeChanged -= OnRecipe;
            if (player != null)
            {
                player.Health.DamagedBy -= OnHurt;
                player.Experience.LevelledUp -= OnLevel;
            }
            Enemy.Killed -= OnKill;
        }

        void OnHurt(float dealt, Enemy by)
        {
            GameManager gm = GameManager.Instance;
            // Damage without an attacker that has a Definition is ignored, leaving the previous
            // attacker on record.
            if (by == null || gm == null || by.Definition == null) return;
            lastAttacker = by;
            lastAttackerName = by.Definition.name;
            lastHitAt = gm.RunTime;
        }

        void OnLevel(int level)
        {
            // Fires only at multiples of ten from level 10. Level 20 scores 26 + 10 = 36 before
            // the repeat penalty.
            if (level < 10 || level % 10 != 0) return;
            Ask(ComicBeat.Level, 26f + level * 0.5f, "LEVEL " + level,
                s => s.Count >= 5 ? string.Format("Level {0}. {1} {2} up to test it.", level, Capital(s.Crowd), s.Verb("lines", "line"))
                    : string.Format("Level {0}. The horde should be worried.", level),
                "ZING!", HudKit.Gold, 0.4f, ComicFraming.Hero);
        }

        void OnRecipe(Recipe recipe, bool on)
        {
            GameManager gm = GameManager.Instance;
            // Recipes switching off, and any that switch on during the first half second of a run,
            // are ignored.
            if (!on || gm == null || gm.RunTime < 0.5f) return;
            // The first build of this component's lifetime scores 66 and later ones score 52.
            float score = firstBuildSeen ? 52f : 66f;
            firstBuildSeen = true;
            string build = recipe.Name.ToUpperInvariant();
            Ask(ComicBeat.Build, score, "NAMED BUILD", s => "It all comes together: " + build + ".",
                "VWOOM!", BuildMoments.Accent(recipe, player != null ? player.Kit : null), 0.55f, ComicFraming.CloseUp);
        }

        void OnKill(Enemy enemy)
        {
            GameManager gm = GameManager.Instance;
            if (enemy == null || gm == null || !Wanted) return;
            float now = gm.RunTime;
            // The kill is queued first and entries older than 3 seconds are dropped, so Count is
            // the number of kills in the last three seconds including this one.
            streak.Enqueue(now);
            while (streak.Count > 0 && now - streak.Peek() > 3f) streak.Dequeue();

            EnemyDefinition def = enemy.Definition;
            string name = def != null ? def.name : "a monster";
            DemiBossFighter demi = enemy.GetComponent<DemiBossFighter>();

            // The checks below form a priority chain where the first match returns. Gaoler and
            // Gatehound wardens come first, then demi-boss camp kills, then non-warden bosses.
            if (def != null && (def.model == EnemyModel.Gaoler || def.model == EnemyModel.Gatehound) && enemy.IsWarden)
            {
                bool gaoler = def.model == EnemyModel.Gaoler;
                Ask(ComicBeat.Warden, 84f, "WARDEN DOWN", s =>
                    gaoler ? "The Gaoler is down. The drawbridge grinds open." : "The Gatehound is down. The lychgate swings wide.",
                    "KRAKOOM!", new Color(1f, 0.42f, 0.3f), 0.35f, ComicFraming.Subject, enemy);
                return;
            }
            if (demi != null && demi.Boss != null)
            {
                string boss = Capital(demi.Boss.name);
                Ask(ComicBeat.DemiBoss, 70f, "DEMI-BOSS", s => boss + " is beaten at its own camp.",
                    "WHAM!", new Color(1f, 0.62f, 0.2f), 0.35f, ComicFraming.Subject, enemy);
                return;
            }
            if (enemy.IsBoss && !enemy.IsWarden)
            {
                Ask(ComicBeat.Boss, 92f, "BOSS DOWN", s =>
                    s.Count >= 3 ? Capital(name) + " falls! " + Capital(s.Crowd) + " " + s.Verb("fights", "fight") + " on anyway."
                        : Capital(name) + " falls! " + s.Hero + " stands over the wreck.",
                    "KA-THOOM!", new Color(1f, 0.3f, 0.3f), 0.4f, ComicFraming.Subject, enemy);
                return;
            }
            // Reached only by boss-flagged wardens that are not a Gaoler or Gatehound, or that
            // have no definition, because non-warden bosses returned above.
            if (enemy.IsBoss)
            {
                Ask(ComicBeat.Hunter, 50f, "BIG ONE DOWN", s => Capital(Article(name)) + " goes down hard.",
                    "WHAM!", new Color(1f, 0.62f, 0.2f), 0.3f, ComicFraming.Subject, enemy);
                return;
            }
            // Needs 40 kills inside three seconds and then waits 90 s. The score rises with the
            // count: 40 kills gives 38 + 8 = 46, and 120 or more gives 62.
            if (streak.Count >= 40 && now >= streakReady)
            {
                streakReady = now + 90f;
                int bonks = streak.Count;
                Ask(ComicBeat.Streak, 38f + Mathf.Min(24f, bonks / 5f), "BONK STREAK", s =>
                    s.Count >= 5 ? string.Format("{0} bonks in three seconds. {1} still coming.", bonks, Capital(s.Crowd))
                        : string.Format("{0} bonks in three seconds flat.", bonks),
                    "BONK BONK BONK!", new Color(1f, 0.75f, 0.3f), 0.1f, ComicFraming.Crowd);
                return;
            }
            // Filler panel: at least 12 kills in three seconds, 150 s since any panel, and at
            // least a minute into the run.
            if (streak.Count >= 12 && now - lastPanelAt >= QuietStretch && now >= 60f)
            {
                int minute = Mathf.FloorToInt(now / 60f);
                int kills = gm.Kills;
                string[] sounds = { "THWACK!", "BONK!", "KRAK!", "WHUMP!" };
                // The battles counter cycles the sound effect through the four strings in turn.
                string sound = sounds[battles++ % sounds.Length];
                Ask(ComicBeat.Battle, 24f, "THE HORDE", s =>
                    s.Count >= 2 ? string.Format("Minute {0}. {1}, and {2} in the middle.", minute, Capital(s.Crowd), s.Hero)
                        : string.Format("Minute {0}. {1:N0} down. A moment to breathe.", minute, kills),
                    sound, new Color(1f, 0.7f, 0.35f), 0.1f, ComicFraming.Crowd);
            }
        }

        void Story(GameManager gm)
        {
            float now = gm.RunTime;
            StageDirector director = StageDirector.Current;
            string here = Here;

            // Nothing else is checked until the opening panel exists. It waits for 4 s of run time
            // and is queued with no delay, but only while the game is playing.
            if (!opened)
            {
                if (now < 4f) return;
                opened = true;
                EnsureRun();
                if (here != null) zonesSeen.Add(here);
                ComicPanel opening = Make(ComicBeat.Opening, FinalScore, "IT BEGINS", s =>
                    s.Crowd != null ? "Night" + In(s.Zone, " on ") + ". " + s.Hero + " has company: " + s.Crowd + "."
                        : "Night" + In(s.Zone, " on ") + ". " + s.Hero + ", alone. For now.",
                    "AWOOOO!", new Color(0.62f, 0.78f, 1f), ComicFraming.Wide);
                opening.Opening = true;
                Track(opening, 0f, false);
                return;
            }

            // The place is marked seen even when the 20 s journey cooldown blocks the panel, so a
            // place entered during the cooldown never gets one.
            if (here != null && zonesSeen.Add(here) && now - journeyAt >= 20f)
            {
                journeyAt = now;
                Ask(ComicBeat.Journey, 34f, "NEW GROUND", s =>
                    s.Crowd != null ? here + ". " + s.Hero + " pushes on, " + s.Crowd + " in tow." : here + ". Quiet. Too quiet.",
                    null, new Color(0.55f, 0.85f, 0.6f), 1.5f, ComicFraming.Wide);
            }

            if (director != null)
            {
                // A stageSeen of 0 means no stage is recorded yet: the first reading is stored
                // silently and only later increases make panels.
                if (stageSeen == 0) stageSeen = director.stage;
                else if (director.stage > stageSeen)
                {
                    stageSeen = director.stage;
                    int stage = director.stage;
                    Ask(ComicBeat.Stage, 86f, "STAGE " + stage, s =>
                        string.Format("Stage {0}. The keep rebuilds itself, meaner.", stage),
                        "RUMBLE RUMBLE!", new Color(0.8f, 0.4f, 1f), 2.5f, ComicFraming.Wide);
                }
            }

            PlayerHealth health = player != null ? player.Health : null;
            // Below 15% of max health while alive, at most once per 120 s. With Max 200, Current
            // must drop under 30.
            if (health != null && !health.IsDead && health.Max > 0f && health.Current < health.Max * 0.15f && now >= closeReady)
            {
                closeReady = now + 120f;
                Ask(ComicBeat.CloseCall, 60f, "BY A HAIR", s =>
                    s.Crowd != null ? string.Format("{0}% health. {1} {2} in.", s.HealthPercent, Capital(s.Crowd), s.Verb("closes", "close"))
                        : string.Format("{0}% health. {1} keeps swinging.", s.HealthPercent, s.Hero),
                    "GULP!", new Color(1f, 0.40f, 0.45f), 0f, ComicFraming.CloseUp);
            }
        }

        bool Wanted
        {
            get
            {
                GameManager gm = GameManager.Instance;
                // Moments are suppressed during fast-forwarding and for bot play unless the bot
                // asks to show them.
                return gm != null && !gm.FastForwarded && !RunFastForward.Busy && (!BotInput.Active || BotInput.ShowMoments);
            }
        }

        void EnsureRun()
        {
            GameManager gm = GameManager.Instance;
            // When the run id differs, the previous run's panels are released and cleared before
            // the new run's first panel is added.
            if (gm == null || runId == gm.RunId) return;
            foreach (ComicPanel panel in panels) panel.Release();
            panels.Clear();
            runId = gm.RunId;
        }

        /// <summary>
        /// Builds a panel without queuing it. The first caption uses a camera-less scene with a
        /// Count of 0, so the words take their low-count branches until Shoot rewrites them.
        /// </summary>
        ComicPanel Make(ComicBeat beat, float score, string head, Func<ComicScene, string> words, string sound, Color color, ComicFraming framing, Enemy subject = null)
        {
            GameManager gm = GameManager.Instance;
            ComicPanel panel = new ComicPanel
            {
                Beat = beat,
                Score = score,
                Head = head,
                Words = words,
                Sound = sound,
                Color = color,
                Framing = framing,
                Seq = ++seq,
                RunTime = gm != null ? gm.RunTime : 0f
            };
            if (subject != null)
            {
                // The subject's position and rendered height are captured now, because the enemy
                // may be gone by the time the shot is taken.
                panel.Subject = subject.Position;
                panel.SubjectHeight = Height(subject);
            }
            panel.Caption = Caption(panel, Scene(null, null));
            return panel;
        }

        void Ask(ComicBeat beat, float score, string head, Func<ComicScene, string> words, string sound, Color color, float delay, ComicFraming framing, Enemy subject = null, bool anyState = false)
        {
            if (!Wanted) return;
            EnsureRun();
            // Each panel of the same beat already kept or waiting costs 12 points. With two
            // earlier level panels, level 30 drops from 41 to 17.
            int repeats = 0;
            foreach (ComicPanel panel in panels) if (panel.Beat == beat) repeats++;
            foreach (Pending waiting in pending) if (waiting.Panel.Beat == beat) repeats++;
            score -= repeats * 12f;
            Track(Make(beat, score, head, words, sound, color, framing, subject), delay, anyState);
        }

        static float Height(Enemy enemy)
        {
            // Bounds start as a zero-size box at the enemy's feet, so the height is measured from
            // there even if the renderers float above.
            Bounds bounds = new Bounds(enemy.Position, Vector3.zero);
            foreach (Renderer renderer in enemy.GetComponentsInChildren<Renderer>())
                if (renderer.enabled && !(renderer is ParticleSystemRenderer)) bounds.Encapsulate(renderer.bounds);
            // Particle renderers and disabled renderers are skipped, and the result is clamped to
            // 1–12 units.
            return Mathf.Clamp(bounds.max.y - enemy.Position.y, 1f, 12f);
        }

        static string Caption(ComicPanel panel, ComicScene scene)
        {
            // Without a words function, or when it throws, the existing caption is kept. That
            // caption is null for a panel being built in Make.
            if (panel.Words == null) return panel.Caption;
            try
            {
                return panel.Words(scene);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ComicMoments] Caption failed: " + ex.Message);
                return panel.Caption;
            }
        }

        static ComicScene Scene(Camera cam, ComicPanel subject)
        {
            Player hero = Player.Instance;
            // Health defaults to full when the hero or its max health is unavailable.
            ComicScene scene = new ComicScene { Hero = HeroName, Zone = Here, Health = 1f };
            if (hero != null && hero.Health != null && hero.Health.Max > 0f)
                scene.Health = Mathf.Clamp01(hero.Health.Current / hero.Health.Max);
            // Without a camera, the scene carries only hero name, zone and health; enemy counts
            // stay at zero.
            if (cam == null) return scene;

            kinds.Clear();
            Vector3 eye = cam.transform.position;
            foreach (Enemy enemy in EnemyRegistry.All)
            {
                if (enemy == null || !enemy.IsAlive || enemy.Definition == null) continue;
                // The subject itself is excluded: any enemy within 0.5 units of the stored subject
                // position.
                if (subject != null && subject.Subject.HasValue && (enemy.Position - subject.Subject.Value).sqrMagnitude < 0.25f) continue;
                // 2025 is 45 squared, so only enemies within 45 units of the camera count.
                if ((enemy.Position - eye).sqrMagnitude > 2025f) continue;
                Vector3 view = cam.WorldToViewportPoint(enemy.Position + Vector3.up * 0.8f);
                // A point 0.8 units above the enemy must be in front of the camera and inside the
                // viewport, with a 2% margin.
                if (view.z <= 0f || view.x < 0.02f || view.x > 0.98f || view.y < 0.02f || view.y > 0.98f) continue;
                scene.Count++;
                string kind = enemy.Definition.name;
                kinds.TryGetValue(kind, out int seen);
                kinds[kind] = ++seen;
                // Tracks the most common kind in view; on a tie, the first kind to reach that
                // count stays.
                if (seen > scene.KindCount)
                {
                    scene.KindCount = seen;
                    scene.Kind = kind;
                }
            }
            return scene;
        }

        void Track(ComicPanel panel, float delay, bool anyState)
        {
            // The panel is added and lastPanelAt advances before eviction, so even a panel that is
            // evicted immediately resets the quiet stretch.
            panels.Add(panel);
            lastPanelAt = panel.RunTime;
            int loose = 0;
            foreach (ComicPanel kept in panels) if (!kept.Pinned) loose++;
            // Eviction can pick the new panel itself, in which case the Contains check below keeps
            // it off the queue.
            if (loose > Kept) Remove(ComicStory.Weakest(panels, panel.RunTime, Kept));
            if (panels.Contains(panel))
                pending.Add(new Pending { Panel = panel, Wait = delay, AnyState = anyState });
        }

        void DropPending(ComicBeat beat)
        {
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                // Remove can shrink the pending list by more than the current entry, so an index
                // past the end is skipped.
                if (i >= pending.Count) continue;
                if (pending[i].Panel.Beat == beat) Remove(pending[i].Panel);
            }
        }

        void Remove(ComicPanel panel)
        {
            if (panel == null) return;
            // Removal also releases the panel and unqueues it. A panel already handed to the
            // coroutine is caught by its Contains check instead.
            panels.Remove(panel);
            panel.Release();
            for (int i = pending.Count - 1; i >= 0; i--)
                if (pending[i].Panel == panel) pending.RemoveAt(i);
        }

        void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null) return;
            if (gm.IsPlaying && Wanted) Story(gm);
            // The countdown freezes entirely while a shot is in flight.
            if (pending.Count == 0 || shootNow != null) return;

            // Unscaled time keeps delays running when the time scale is paused or slowed.
            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < pending.Count; i++)
            {
                Pending next = pending[i];
                // Entries without AnyState keep their remaining delay while the game is not
                // playing.
                if (!next.AnyState && !gm.IsPlaying) continue;
                next.Wait -= dt;
                pending[i] = next;
                // The first entry in list order to reach zero is taken. The loop returns right
                // away, so later entries miss this frame's decrement.
                if (next.Wait <= 0f && shootNow == null)
                {
                    shootNow = next.Panel;
                    pending.RemoveAt(i);
                    StartCoroutine(ShootAtEndOfFrame());
                    return;
                }
            }
        }

        IEnumerator ShootAtEndOfFrame()
        {
            // Waits until the frame has finished rendering before taking over a camera; the panel
            // is shot only if it was not removed in the meantime.
            yield return endOfFrame;
            ComicPanel panel = shootNow;
            shootNow = null;
            if (panel != null && panels.Contains(panel)) Shoot(panel);
        }

        static void Shoot(ComicPanel p)
        {
            // Shot is set before any failure path, so a failed attempt is still marked as shot.
            p.Shot = true;
            Camera main = Camera.main;
            if (main == null)
            {
                p.Failed = true;
                return;
            }

            Camera cam = null;
            try
            {
                cam = ComicCamera.Pose(main, Player.Instance != null ? Player.Instance.transform : null, p.Framing, p.Subject, p.SubjectHeight, p.Seq);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ComicMoments] Couldn't pose the comic camera: " + ex.Message);
            }
            // If posing throws or returns nothing, the shot falls back to the main camera as it
            // stands.
            if (cam == null) cam = main;

            // The caption is rewritten from what the posed camera actually sees, so
            // crowd-dependent text now has real counts.
            p.Caption = Caption(p, Scene(cam, p));
            if (Player.Instance != null)
            {
                Vector3 view = cam.WorldToViewportPoint(Player.Instance.Position + Vector3.up);
                // HeroX is the hero's horizontal viewport position, measured 1 unit above the
                // player and only when the hero is in front of the camera.
                if (view.z > 0f) p.HeroX = Mathf.Clamp01(view.x);
            }

            RenderTexture rt = RenderTexture.GetTemporary(ShotWidth, ShotHeight, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            bool wasEnabled = cam.enabled;
            try
            {
                cam.enabled = true;
                RenderPipeline.StandardRequest request = new RenderPipeline.StandardRequest { destination = rt };
                // Render pipelines that accept a standard render request render straight into the
                // texture. Otherwise the camera's target is swapped, rendered and restored.
                if (RenderPipeline.SupportsRenderRequest(cam, request))
                {
                    RenderPipeline.SubmitRenderRequest(cam, request);
                }
                else
                {
                    RenderTexture previous = cam.targetTexture;
                    cam.targetTexture = rt;
                    cam.Render();
                    cam.targetTexture = previous;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ComicMoments] Couldn't render a panel: " + ex.Message);
                // On a render failure the temporary texture is released here, because the readback
                // paths below never run.
                RenderTexture.ReleaseTemporary(rt);
                p.Failed = true;
                return;
            }
            finally
            {
                // The camera's enabled flag is restored whether rendering succeeded or not.
                cam.enabled = wasEnabled;
            }

            p.Width = ShotWidth;
            p.Height = ShotHeight;

            if (SystemInfo.supportsAsyncGPUReadback)
            {
                // The async callback owns the temporary texture and releases it first. It drops
                // the result if the panel was removed while the readback was in flight.
                AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, r =>
                {
                    RenderTexture.ReleaseTemporary(rt);
                    if (r.hasError || !panels.Contains(p))
                    {
                        p.Failed = true;
                        return;
                    }
                    p.Pixels = r.GetData<Color32>(0).ToArray();
                    // Ink runs on the thread pool, using only the panel's fields and plain arrays.
                    ThreadPool.QueueUserWorkItem(_ => Ink(p));
                });
                return;
            }

            // Synchronous fallback: the texture is made active, ReadPixels copies it, and the
            // previous active texture is restored before release.
            RenderTexture active = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D readBack = new Texture2D(ShotWidth, ShotHeight, TextureFormat.RGBA32, false);
            readBack.ReadPixels(new Rect(0f, 0f, ShotWidth, ShotHeight), 0, 0, false);
            RenderTexture.active = active;
            RenderTexture.ReleaseTemporary(rt);
            p.Pixels = readBack.GetPixels32();
            Destroy(readBack);
            ThreadPool.QueueUserWorkItem(_ => Ink(p));
        }

        static void Ink(ComicPanel p)
        {
            try
            {
                Color32[] source = p.Pixels;
                int width = p.Width;
                int height = p.Height;
                // Width and Height come from Shoot. A missing or short buffer fails the panel
                // instead of reading out of range.
                if (source == null || source.Length < width * height)
                {
                    p.Failed = true;
                    return;
                }

                int count = width * height;
                float[] luma = new float[count];
                for (int i = 0; i < count; i++)
                    luma[i] = (source[i].r * 0.299f + source[i].g * 0.587f + source[i].b * 0.114f) / 255f;

                int[] histogram = new int[256];
                for (int i = 0; i < count; i++)
                    histogram[Mathf.Clamp((int)(luma[i] * 255f), 0, 255)]++;
                // The median brightness is floored at 0.004 and drives how much dark shots are
                // lifted.
                float median = Mathf.Max(Percentile(histogram, count, 0.5f), 0.004f);
                // The lift is chosen so the median pixel gains 0.26 / median. A median of 0.1
                // gives lift 0.4625 and gain 1.4625 / 0.5625 = 2.6, raising it to 0.26. At a
                // median of 0.26 or above, the huge lift makes the gain about 1.
                float lift = median < 0.26f ? Mathf.Max(0.06f, median * 0.74f / (0.26f - median)) : 1e6f;

                float[] scratch = new float[count];
                float[] softLuma = new float[count];
                // Two box passes give a wider soft blur; the gain is computed from this soft luma
                // so it varies smoothly across the image.
                Blur(luma, scratch, width, height);
                Blur(scratch, softLuma, width, height);

                float[][] channels = new float[3][];
                float[][] softChannels = new float[3][];
                for (int ch = 0; ch < 3; ch++)
                {
                    channels[ch] = new float[count];
                    softChannels[ch] = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        byte value = ch == 0 ? source[i].r : ch == 1 ? source[i].g : source[i].b;
                        channels[ch][i] = value / 255f;
                    }
                    Blur(channels[ch], scratch, width, height);
                    Blur(scratch, softChannels[ch], width, height);
                }

                float[] rgb = new float[count * 3];
                for (int i = 0; i < count; i++)
                {
                    // Gain is capped at 3.5, so any median below about 0.074 is lifted less than
                    // to 0.26.
                    float gain = Mathf.Min(3.5f, (1f + lift) / (Mathf.Max(softLuma[i], 0.001f) + lift));
                    // Heavily lifted pixels are blended toward the blurred colour: 0 below gain
                    // 1.5, 0.385 at gain 2.6, and 0.7 at gain 3.5.
                    float smooth = Mathf.Clamp01((gain - 1.5f) / 2f) * 0.7f;
                    float r = Mathf.Lerp(channels[0][i], softChannels[0][i], smooth) * gain;
                    float g = Mathf.Lerp(channels[1][i], softChannels[1][i], smooth) * gain;
                    float b = Mathf.Lerp(channels[2][i], softChannels[2][i], smooth) * gain;
                    float peak = Mathf.Max(r, Mathf.Max(g, b));
                    // Dividing all three channels by the peak keeps the hue when the gain
                    // overshoots 1.
                    if (peak > 1f)
                    {
                        r /= peak;
                        g /= peak;
                        b /= peak;
                    }
                    float grey = r * 0.299f + g * 0.587f + b * 0.114f;
                    // Saturation is boosted by 10% around the pixel's grey value.
                    r = grey + (r - grey) * 1.1f;
                    g = grey + (g - grey) * 1.1f;
                    b = grey + (b - grey) * 1.1f;
                    rgb[i * 3] = r;
                    rgb[i * 3 + 1] = g;
                    rgb[i * 3 + 2] = b;
                    // luma now holds the adjusted image's grey, which is blurred twice below
                    // before edge detection.
                    luma[i] = grey;
                }

                Blur(luma, scratch, width, height);
                Blur(scratch, luma, width, height);

                Color32[] inked = new Color32[count];
                for (int row = 0; row < height; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        int i = row * width + col;
                        // Neighbour indices are clamped at the borders, so edge pixels reuse
                        // themselves.
                        int left = col > 0 ? col - 1 : col;
                        int right = col < width - 1 ? col + 1 : col;
                        int up = row > 0 ? row - 1 : row;
                        int down = row < height - 1 ? row + 1 : row;

                        // Sobel operator in x and y on the blurred grey.
                        float gx = luma[up * width + right] + 2f * luma[row * width + right] + luma[down * width + right]
                                 - luma[up * width + left] - 2f * luma[row * width + left] - luma[down * width + left];
                        float gy = luma[down * width + left] + 2f * luma[down * width + col] + luma[down * width + right]
                                 - luma[up * width + left] - 2f * luma[up * width + col] - luma[up * width + right];
                        // Gradient magnitudes up to 0.5 give no ink, and 0.833 or more gives full
                        // ink.
                        float edge = Mathf.Clamp01((Mathf.Sqrt(gx * gx + gy * gy) - 0.5f) * 3f);

                        float r = rgb[i * 3];
                        float g = rgb[i * 3 + 1];
                        float b = rgb[i * 3 + 2];
                        float brightness = r * 0.299f + g * 0.587f + b * 0.114f;
                        // A full edge darkens the colour by 30%.
                        float ink = 1f - edge * 0.3f;
                        r *= ink;
                        g *= ink;
                        b *= ink;
                        // Pixels brighter than 0.8 before inking are tinted toward warm paper (1,
                        // 0.94, 0.8), by up to 15% at full brightness.
                        float warm = Mathf.Clamp01((brightness - 0.8f) / 0.2f) * 0.15f;
                        r = Mathf.Lerp(r, 1f, warm);
                        g = Mathf.Lerp(g, 0.94f, warm);
                        b = Mathf.Lerp(b, 0.8f, warm);
                        inked[i] = new Color32((byte)(Mathf.Clamp01(r) * 255f), (byte)(Mathf.Clamp01(g) * 255f), (byte)(Mathf.Clamp01(b) * 255f), 255);
                    }
                }

                // Pixels are replaced before MarkInked is called; any exception anywhere in Ink
                // marks the panel failed instead.
                p.Pixels = inked;
                p.MarkInked();
            }
            catch (Exception)
            {
                p.Failed = true;
            }
        }

        static float Percentile(int[] hist, int n, float q)
        {
            // Returns the first bucket whose running total exceeds n·q, as 0–1. For 230,400 pixels
            // at q = 0.5 that is the bucket passing 115,200.
            int target = (int)(n * q);
            int total = 0;
            for (int i = 0; i < 256; i++)
            {
                total += hist[i];
                if (total > target) return i / 255f;
            }
            return 1f;
        }

        /// <summary>
        /// 3×3 box blur that averages only taps inside the image: 4 at corners, 6 on edges, 9
        /// inside. The input and output arrays must be different.
        /// </summary>
        static void Blur(float[] a, float[] o, int w, int h)
        {
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    float sum = 0f;
                    int taps = 0;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int y = row + dy;
                        if (y < 0 || y >= h) continue;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int x = col + dx;
                            if (x < 0 || x >= w) continue;
                            sum += a[y * w + x];
                            taps++;
                        }
                    }
                    o[row * w + col] = sum / taps;
                }
            }
        }

        public static string HeroName
        {
            get
            {
                Player hero = Player.Instance;
                CharacterDefinition def = hero != null && hero.Kit != null ? hero.Kit.Definition : null;
                // Falls back to "Our hero" when no player, kit, definition or name is available.
                if (def == null || string.IsNullOrEmpty(def.Name)) return "Our hero";
                return def.Name;
            }
        }

        static string Zone
        {
            get
            {
                StageDirector director = StageDirector.Current;
                // Returns null rather than empty, so In and the captions can test for a missing
                // zone.
                if (director == null || director.PlayerZone == null || string.IsNullOrEmpty(director.PlayerZone.name)) return null;
                return director.PlayerZone.name;
            }
        }

        static string Here
        {
            get
            {
                StageDirector director = StageDirector.Current;
                // Prefers the director's ZoneName and falls back to the player's zone object name.
                if (director == null || string.IsNullOrEmpty(director.ZoneName)) return Zone;
                return director.ZoneName;
            }
        }

        static string In(string zone, string preposition = " in ")
        {
            // Produces a phrase to append: In("the moat") gives " in the moat", and a null zone
            // gives nothing.
            if (zone == null) return "";
            return preposition + zone;
        }

        internal static string Article(string name)
        {
            if (string.IsNullOrEmpty(name)) return "a monster";
            // Names already starting with "the " pass through; otherwise "imp" becomes "an imp"
            // and "ghoul" becomes "a ghoul".
            if (name.StartsWith("the ") || name.StartsWith("The ")) return name;
            return ("AEIOUaeiou".IndexOf(name[0]) >= 0 ? "an " : "a ") + name;
        }

        static string Capital(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Upper-cases only the first character; null and empty come back unchanged.
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        internal static string Plural(string name)
        {
            if (string.IsNullOrEmpty(name)) return "monsters";
            // "boss" gives "bosses" and "fox" gives "foxes"; other names ending in "s" stay
            // unchanged.
            if (name.EndsWith("ss") || name.EndsWith("x") || name.EndsWith("ch") || name.EndsWith("sh")) return name + "es";
            if (name.EndsWith("s")) return name;
            // A consonant before a final "y" gives "harpy" → "harpies", while "monkey" becomes
            // "monkeys".
            if (name.Length > 1 && name.EndsWith("y") && "aeiou".IndexOf(name[name.Length - 2]) < 0)
                return name.Substring(0, name.Length - 1) + "ies";
            return name + "s";
        }
    }
}
