using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Wave director: the one place that decides what spawns, where and how nasty. Every knob is
    /// serialized, every big change is a curve, so the run's difficulty can be retuned from the
    /// inspector without touching code.
    ///
    /// THREAT: every enemy gets stronger as the run goes on. Every
    /// <c>upgradeStepMinutes</c> of threat the horde takes ONE random upgrade, picked from four
    /// traits (numbers, health, damage, speed), so every run grows and feels different. An
    /// upgrade moves that trait four steps along its curve, so on average the curves below are
    /// still the expected numbers at any run time. Picks stay roughly in balance: no trait gets
    /// more than <c>maxTraitLead</c> upgrades ahead of the least-upgraded one. Two kinds of pace:
    /// REAL-TIME pacing (waves, swarms, elites, the timed boss) stays on the run clock, and the
    /// threat value XP and tiers read ticks with the run's own pace
    /// (<see cref="ThreatMinutes"/> / <see cref="ThreatAt"/> take a pace argument).
    ///
    /// STAGES ("every stage is the keep, harder"): arriving on a later stage jumps the threat
    /// forward by <c>stageThreatJump</c>, speeds that clock up per stage (<c>stageThreatPace</c>),
    /// and multiplies enemy health, damage, spawn rate, ceiling and swarm size per stage (each
    /// growth factor per stage past the first, boss health additionally <c>bossHealthPerStage</c>).
    /// </summary>
    public class EnemySpawner : MonoBehaviour
    {
        [Header("Spawn ring")]
        public float minSpawnDistance = 20f;
        public float maxSpawnDistance = 28f;
        public int maxAlive = 180;
        [Tooltip("Enemies placed around the player the moment the run starts, so the first " +
                 "screen is already a fight. 16 until 2026-10-20: with the rest of the old " +
                 "opening, the bots died at a median 1:17.")]
        public int startingEnemies = 8;

        [Header("Ramp-up")]
        [Tooltip("Run seconds on X, enemies per second on Y. A fight from the first second, a " +
                 "flood by minute five. Was 3 / 5 / 8 at 0:00 / 0:20 / 1:00 before 2026-10-20.")]
        public AnimationCurve spawnRate = new AnimationCurve(
            new Keyframe(0f, 3.5f), new Keyframe(20f, 6.5f), new Keyframe(60f, 11f),
            new Keyframe(180f, 24f), new Keyframe(300f, 40f), new Keyframe(600f, 54f),
            new Keyframe(720f, 58f));

        [Tooltip("Run seconds on X, base living-enemy ceiling on Y (the threat's spawn " +
                 "multiplier then lifts it, up to maxAlive). Stops spawns piling up past what " +
                 "the screen can hold; a weak build hits it and drowns. Effective ceiling: " +
                 "0:00 20, 1:00 ~63, 2:00 ~145, 3:00 ~280, 5:00 ~450, 7:00 ~600, 10:00 ~800, " +
                 "12:00 on 900. Was 30 / 52 / 80 / 135 at 0:00 / 0:30 / 1:00 / 2:00 before " +
                 "2026-10-20.")]
        public AnimationCurve populationLimit = new AnimationCurve(
            new Keyframe(0f, 20f), new Keyframe(30f, 35f), new Keyframe(60f, 50f),
            new Keyframe(120f, 95f), new Keyframe(180f, 160f), new Keyframe(300f, 280f),
            new Keyframe(420f, 390f), new Keyframe(720f, 600f), new Keyframe(900f, 800f));
        [Tooltip("Limits spawn work per frame, including queued swarms. Unspent budget is bounded.")]
        public int maxSpawnsPerFrame = 8;

        [Range(0f, 1f)] public float eliteChance = 0.045f;
        [Tooltip("Run seconds before random elites can appear. 45 before 2026-10-20.")]
        public float firstEliteTime = 20f;

        [Header("Baseline (Normal difficulty)")]
        [Tooltip("Every enemy's health ×this before threat and difficulty. 0.85 = 15% under the " +
                 "raw definitions (eased 2026-10-18).")]
        public float enemyHealthScale = 0.85f;
        [Tooltip("Every enemy's damage ×this before threat and difficulty. 0.85 = 15% under the " +
                 "raw definitions (eased 2026-10-18).")]
        public float enemyDamageScale = 0.85f;
        [Tooltip("Run seconds on X, damage ×Y for what spawns then: the first bites are softer " +
                 "while a run finds its feet (×0.5 at 0:00, ×0.63 at 2:00, ×0.75 at 3:00, full from " +
                 "6:00). Added 2026-10-20: thinning the opening didn't lower the damage the bots " +
                 "took (it follows how many enemies touch you, not how many there are), and they " +
                 "still died at a median 1:13 on Normal. Full from 4:00 in its first version, " +
                 "which moved the deaths to 1:30-3:00. A flat 1 = off.")]
        public AnimationCurve openingBite = new AnimationCurve(
            new Keyframe(0f, 0.5f), new Keyframe(120f, 0.63f), new Keyframe(180f, 0.75f),
            new Keyframe(360f, 1f));

        [Header("Threat (enemies grow with the run)")]
        [Header("Threat: random upgrades (every run grows differently)")]
        [Tooltip("Every this many threat minutes the horde takes one upgrade: numbers, health, " +
                 "damage or speed, picked at random. A pick moves that trait four steps along " +
                 "its curve, so on average every trait keeps pace with the clock (the curves " +
                 "below), but one run can come out tanky and another fast.")]
        public float upgradeStepMinutes = 0.5f;
        [Tooltip("Until this many threat minutes all four traits follow the clock together; the " +
                 "random picks start after it. A pick is worth 2 threat-minutes, so picking from " +
                 "0:30 put one trait at its 2:00 value inside the first minute. 0 = picks from " +
                 "the start (before 2026-10-20).")]
        public float randomUpgradesFrom = 1f;
        [Tooltip("No trait may get more than this many upgrades ahead of the least-upgraded " +
                 "one, so runs vary without one trait running away. 1 = each trait once per " +
                 "round in random order; 0 = pure random.")]
        public int maxTraitLead = 1;

        [Header("Threat: health (gentle, so weapons stay satisfying)")]
        [Tooltip("Enemy health ×(1 + healthGrowth · minutes^healthExponent), plus the late slope " +
                 "below (off by default). This slope alone: 3 min ×1.7, 5 min ×2.6, 10 min ×5.8, " +
                 "20 min ×15, 30 min ×29. Bosses too.")]
        public float healthGrowth = 1.55f;
        public float healthExponent = 0.78f;
        [Tooltip("A second health slope from this many threat minutes: + lateHealthGrowth · " +
                 "(minutes − lateHealthFrom)^lateHealthExponent. XP still reads the first slope " +
                 "only. 0 growth = off (the default). Tried on 2026-10-20 at 0.06 (×1.04 at 10 " +
                 "min, ×1.56 at 20, ×2.0 at 30): in the bot's DPS lab it left 9 of 16 heroes " +
                 "losing under 1 HP a second at 30:00 (10 without it) and doubled the Rat King's " +
                 "time-to-kill, so nothing was landing on them to begin with " +
                 "(Docs/Difficulty-Review-Bot-Data.md, cycle 5).")]
        public float lateHealthFrom = 10f;
        public float lateHealthGrowth = 0f;
        public float lateHealthExponent = 1f;

        [Header("Threat: damage (steady)")]
        [Tooltip("Enemy damage ×(1 + damageGrowth · minutes^damageExponent). Defaults: " +
                 "3 min ×1.7, 5 min ×2.2, 10 min ×3.5, 20 min ×6.4, 30 min ×9.4.")]
        public float damageGrowth = 1.1f;
        public float damageExponent = 0.72f;

        [Header("Threat: numbers (the main driver)")]
        [Tooltip("Spawn rate, living-enemy ceiling and swarm size ×(1 + spawnGrowth · " +
                 "minutes^spawnExponent), capped at maxSpawnMult. Defaults: 3 min ×1.5, 5 min ×2, " +
                 "10 min ×3.2, 20 min ×6 (cap). The living ceiling is still capped by maxAlive.")]
        public float spawnGrowth = 0.55f;
        public float spawnExponent = 0.72f;
        public float maxSpawnMult = 6f;

        [Header("Bosses (a fight, not a speed bump)")]
        [Tooltip("Boss health ×this on top of the threat multiplier, so a snowballed build still " +
                 "has to work for the kill.")]
        public float bossHealthMult = 1.3f;
        [Tooltip("Each stage past the first (each trip back through the Demon Gate) multiplies " +
                 "boss health by 1 + this again, on top of stageHealthGrowth (0.25: stage 3 ×1.56, " +
                 "stage 5 ×2.44). Linear (stage 5 = +100%) before 2026-10-20.")]
        public float bossHealthPerStage = 0.25f;
        public float bossDamageMult = 1.15f;

        [Header("Threat: speed (capped, so a fast character can still outrun the horde)")]
        [Tooltip("Enemy movement speed bonus per threat minute, up to maxSpeedBonus. Defaults: " +
                 "5 min +10%, 10 min +20%, 17.5 min on the +35% cap (a speed pick is +4%).")]
        public float speedGrowthPerMinute = 0.02f;
        public float maxSpeedBonus = 0.35f;

        [Header("Threat: other")]
        [Tooltip("Elite chance gained per threat minute after the second, up to maxEliteChance.")]
        public float eliteChanceGrowth = 0.015f;
        [Range(0f, 1f)] public float maxEliteChance = 0.20f;
        [Tooltip("Tougher enemies are worth more: XP ×(health multiplier ^ xpExponent). 0 = flat " +
                 "XP. Keep well under 1 or levelling outruns the curve again.")]
        public float xpExponent = 0.45f;

        [Header("Threat: back through the Demon Gate (every stage is the keep, harder)")]
        [Tooltip("Each new stage adds this many threat minutes the moment you arrive " +
                 "(5 = ten random upgrades at once).")]
        public float stageThreatJump = 5f;
        [Tooltip("And from then on the threat clock runs this much faster per stage past the " +
                 "first: 0.5 = stage 2 at ×1.5, stage 3 at ×2.")]
        public float stageThreatPace = 0.5f;
        [Tooltip("On top of the threat, every stage past the first multiplies enemy health by " +
                 "this again (compounding: 2 = stage 2 ×2, stage 3 ×4, stage 4 ×8, stage 5 ×16). " +
                 "Bosses too. Added 2026-10-20: the threat jump alone was ~+40% health at 20 " +
                 "min, which a kept build didn't notice; 1.6 was still too soft.")]
        public float stageHealthGrowth = 2f;
        [Tooltip("Every stage past the first multiplies enemy damage by this again " +
                 "(2 = stage 2 ×2, stage 3 ×4, stage 5 ×16).")]
        public float stageDamageGrowth = 2f;
        [Tooltip("Every stage past the first multiplies spawn rate, living ceiling and swarm " +
                 "size by this again (still capped by maxAlive), so the horde isn't stuck at the " +
                 "threat's cap.")]
        public float stageHordeGrowth = 1.25f;

        [Header("Swarms")]
        [Tooltip("Run seconds of the first swarm. 40 before 2026-10-20.")]
        public float firstSwarmTime = 150f;
        public float swarmInterval = 35f;
        public int swarmSize = 9;
        [Tooltip("Each full minute after this run time adds swarmGrowthPerMinute enemies to every " +
                 "wave (before the threat multiplier). Kept at the old first swarm (0:40) so later " +
                 "waves are the same size as before the opening was eased.")]
        public float swarmGrowthStart = 40f;
        [Tooltip("Each full minute after swarmGrowthStart adds this many enemies to every wave " +
                 "(before the threat multiplier).")]
        public int swarmGrowthPerMinute = 5;
        public int maxSwarmSize = 30;

        [Header("Pacing (the stage's beats, see StageDirector.FeaturedSpecies)")]
        [Tooltip("Spawn weight ×this for the species a seal just let in, while the stage favours it.")]
        public float featuredWeight = 12f;
        [Tooltip("Its specialist cap ×this meanwhile, so the weight shows.")]
        public int featuredCapMult = 4;

        [Header("Enemy types (edit live in the inspector)")]
        public List<EnemyDefinition> enemyTypes = new List<EnemyDefinition>();
        public EnemyDefinition boss;

        readonly Dictionary<EnemyDefinition, ComponentPool<Enemy>> pools =
            new Dictionary<EnemyDefinition, ComponentPool<Enemy>>();

        static readonly List<Enemy> vocalBuffer = new List<Enemy>();

        public int CurrentPopulationLimit =>
            Mathf.Clamp(
                Mathf.RoundToInt(populationLimit.Evaluate(RunTime) * HordeMult * Pressure * HordeDirector.CeilingPace),
                0,
                maxAlive);

        /// <summary>The encounter's own population ceiling, before the mood's crowding.</summary>
        public int BasePopulationLimit =>
            Mathf.Clamp(Mathf.RoundToInt(populationLimit.Evaluate(RunTime) * HordeMult), 0, maxAlive);

        /// <summary>The stage's overall horde pressure at the spawner's own scale (1 when no stage runs it).</summary>
        public static float Pressure =>
            StageDirector.Current != null ? Mathf.Max(0f, StageDirector.Current.HordePressure) : 1f;

        public static EnemySpawner Instance { get; private set; }

        float RunTime => GameManager.Instance != null ? GameManager.Instance.RunTime : 0f;

        /// <summary>Threat clock: run minutes, plus <c>stageThreatPace</c>-faster minutes per stage
        /// past the first, times Difficulty's threat pace, plus any threat banked at stage
        /// changes.</summary>
        public float ThreatMinutes => ThreatAt(RunTime);

        /// <summary>The same, after an explicit number of run seconds: lets the milestone
        /// predictor ask "what's the threat N seconds from now".</summary>
        public float ThreatAt(float seconds) => ThreatAt(seconds, Difficulty.ThreatPace);

        /// <summary>
        /// Run minutes, plus the stage's extra pace applied only to the time spent on this stage,
        /// all times pace, plus banked threat. Banked threat is added after the pace multiply, so
        /// it is not scaled again. Example: stage 3 at 0.5 pace gives ExtraPace 1. Ten run minutes
        /// with four of them on this stage, at pace 1, gives 10 + 4 = 14, plus banked threat.
        /// </summary>
        float ThreatAt(float seconds, float pace) =>
            (seconds / 60f
             + Mathf.Max(0f, seconds - stageStartTime) / 60f * ExtraPace(configuredStage)) * pace
            + bankedThreat;

        /// <summary>Extra threat pace a stage runs on top of the clock, growing per stage past
        /// the first.</summary>
        float ExtraPace(int stage) =>
            Mathf.Max(0f, stageThreatPace) * Mathf.Max(0, stage - 1);

        /// <summary>The per-stage compound growth every offensive and defensive stat picks up on
        /// top of the growth curves (stage-1: exponent 0).</summary>
        float StageCompound(float growth) =>
            Mathf.Pow(Mathf.Max(1f, growth), Mathf.Max(0, configuredStage - 1));

        /// <summary>
        /// Health reads its own trait minutes, but XpMult reads the raw clock. So XP does not
        /// follow a run's random health picks.
        /// </summary>
        public float HealthMult => HealthAt(TraitMinutes(ThreatTrait.Health)) * StageCompound(stageHealthGrowth);

        /// <summary>The curve at any threat time: the base health slope plus the optional late
        /// one from <c>lateHealthFrom</c> minutes.</summary>
        public float HealthAt(float minutes) =>
            1f + healthGrowth * Mathf.Pow(minutes, healthExponent)
               + lateHealthGrowth * Mathf.Pow(Mathf.Max(0f, minutes - lateHealthFrom), lateHealthExponent);

        public float DamageMult =>
            (1f + damageGrowth * Mathf.Pow(TraitMinutes(ThreatTrait.Damage), damageExponent)) * StageCompound(stageDamageGrowth);

        public float SpawnMult =>
            Mathf.Min(Mathf.Max(1f, maxSpawnMult),
                      1f + spawnGrowth * Mathf.Pow(TraitMinutes(ThreatTrait.Numbers), spawnExponent));

        public float SpeedMult =>
            1f + Mathf.Min(maxSpeedBonus, speedGrowthPerMinute * TraitMinutes(ThreatTrait.Speed));

        /// <summary>XP value bonus for tougher enemies: the same curve as health, raised by the
        /// XP exponent and compounding per stage, so a snowballed build also levels faster.</summary>
        public float XpMult =>
            Mathf.Pow((1f + healthGrowth * Mathf.Pow(ThreatAt(RunTime, 1f), healthExponent))
                      * StageCompound(stageHealthGrowth), xpExponent);

        /// <summary>The player's Difficulty stat: spawned numbers and XP scale with it (enemies
        /// keep their own strength), so a big-number build earns the bigger board.</summary>
        public static float PlayerDifficulty =>
            Player.Instance != null ? Mathf.Max(0f, Player.Instance.Stats.Get(StatType.Difficulty)) : 0f;

        public float HordeMult =>
            SpawnMult * StageCompound(stageHordeGrowth) * Difficulty.Horde
            * (1f + PlayerDifficulty) * Coop.FightingHordeScale * Curses.Horde;

        public float EliteChance =>
            Mathf.Min(Mathf.Max(eliteChance, maxEliteChance),
                      eliteChance + eliteChanceGrowth * Mathf.Max(0f, ThreatMinutes - 2f));

        /// <summary>
        /// Named stages of the climb, by threat minutes reached. Pure presentation: the stages
        /// themselves are the numeric growth above (never a spawn gate, so the run never gets
        /// easier), these are the names the HUD and the stage-up banner speak.
        /// </summary>
        static readonly (float minutes, string name)[] ThreatTiers =
        {
            (0f, "Uneasy"), (3f, "Restless"), (6f, "Hunted"), (10f, "Dread"),
            (15f, "Harrowing"), (20f, "Nightmare"), (27f, "Night Terror"),
            (35f, "No Escape"), (45f, "It Sees You"), (60f, "Lights Out"),
        };

        /// <summary>Index of the current stage of the climb (see <see cref="ThreatTiers"/>).</summary>
        public int ThreatTier
        {
            get
            {
                float t = ThreatMinutes;
                int tier = 0;
                // Tiers must be in ascending order of minutes. This walks to the last tier whose
                // threshold has been reached.
                while (tier + 1 < ThreatTiers.Length && t >= ThreatTiers[tier + 1].minutes)
                {
                    tier++;
                }
                return tier;
            }
        }

        /// <summary>Name of the current stage of the climb.</summary>
        public string ThreatName => ThreatTiers[ThreatTier].name;

        // Random upgrades (see the class comment). Four traits, each read off its own
        // threat minutes: an upgrade moves one trait four steps, i.e. exactly what a full
        // round would have given it, so the curves above are still the expected numbers
        // at any run time. Picks are random but kept roughly in balance: no trait gets
        // more than maxTraitLead ahead of the least-upgraded one. Until the random-picks
        // minute the four traits follow the clock together.
        /// <summary>The ways the horde can grow this run: numbers, health, damage, speed.</summary>
        public enum ThreatTrait { Numbers, Health, Damage, Speed }

        const int TraitCount = 4;
        readonly int[] traitPicks = new int[TraitCount];
        readonly int[] rolledNow = new int[TraitCount];
        int upgradesTaken;
        System.Random upgradeRng;

        float StepMinutes => Mathf.Max(0.05f, upgradeStepMinutes);
        float RandomFrom => Mathf.Max(0f, randomUpgradesFrom);

        static readonly string[] TraitShouts =
            { "MORE OF THEM", "TOUGHER", "HITTING HARDER", "FASTER" };

        /// <summary>How many random upgrades a trait has taken this run.</summary>
        public int TraitPicks(ThreatTrait trait) => traitPicks[(int)trait];

        /// <summary>A trait's threat minutes: the clock until the random-picks minute,
        /// its picks after.</summary>
        public float TraitMinutes(ThreatTrait trait) =>
            Mathf.Min(ThreatMinutes, RandomFrom) + traitPicks[(int)trait] * StepMinutes * 4f;

        /// <summary>The most recent upgrade the horde took, for the HUD's brief flash.</summary>
        public ThreatTrait LastUpgrade { get; private set; }
        /// <summary><c>Time.time</c> when the last upgrade landed (drives the flash's fade).</summary>
        public float LastUpgradeTime { get; private set; }

        void TakeDueUpgrades()
        {
            // Floor of the threat minutes past the random-picks minute, divided by the step. The
            // 0.0001 absorbs float error so an exact multiple counts as due. Example: 3.0 threat
            // minutes with picks from 1 and a 0.5 step gives 4 due upgrades.
            int due = Mathf.FloorToInt(Mathf.Max(0f, ThreatMinutes - RandomFrom)
                                       / StepMinutes + 0.0001f);
            // upgradesTaken only ever grows, so this returns early on every frame where no new
            // step has passed.
            if (due <= upgradesTaken)
            {
                return;
            }
            // rolledNow is cleared only when at least one upgrade is due. That way the shout lists
            // just this batch's picks.
            for (int i = 0; i < TraitCount; i++)
            {
                rolledNow[i] = 0;
            }
            // Catches up every step that fell due since the last call in one batch. A large jump
            // in threat, such as a stage's stageThreatJump, therefore lands as many picks in the
            // same frame.
            while (upgradesTaken < due)
            {
                var trait = RollTrait();
                traitPicks[(int)trait]++;
                rolledNow[(int)trait]++;
                LastUpgrade = trait;
                upgradesTaken++;
            }
            // This is set once per batch, so the HUD flash shows only the last trait rolled in the
            // batch.
            LastUpgradeTime = Time.time;

            // One floating line per batch.
            if (Player.Instance == null)
            {
                return;
            }
            var shout = new System.Text.StringBuilder("THE HORDE GROWS: ");
            bool any = false;
            for (int i = 0; i < TraitCount; i++)
            {
                if (rolledNow[i] == 0)
                {
                    continue;
                }
                if (any)
                {
                    shout.Append(" · ");
                }
                shout.Append(TraitShouts[i]);
                if (rolledNow[i] > 1)
                {
                    shout.Append(" ×").Append(rolledNow[i]);
                }
                any = true;
            }
            // One popup sums the whole batch. A trait rolled more than once shows a ×count, for
            // example "TOUGHER ×3".
            DamagePopups.Spawn(Player.Instance.Position + Vector3.up * 4.4f,
                shout.ToString(), ThreatColor, 1.6f);
        }

        /// <summary>One threat upgrade's trait: a random one among those the horde may take,
        /// i.e. not more than <c>maxTraitLead</c> upgrades ahead of the least-upgraded
        /// trait (the pick balance, so runs vary without drifting apart).</summary>
        ThreatTrait RollTrait()
        {
            // Eligibility is measured against the least-upgraded trait. With maxTraitLead 1, a
            // trait already one pick ahead is barred until the others catch up, so each round of
            // four picks gives every trait exactly one.
            int least = traitPicks[0];
            for (int i = 1; i < TraitCount; i++)
            {
                least = Mathf.Min(least, traitPicks[i]);
            }
            int eligible = 0;
            for (int i = 0; i < TraitCount; i++)
            {
                if (TraitEligible(i, least))
                {
                    eligible++;
                }
            }
            // There is always at least one eligible trait, because the least-upgraded trait is
            // below least + maxTraitLead. So eligible is never zero when maxTraitLead is positive,
            // and is 4 when it is zero or negative.
            int pick = upgradeRng.Next(eligible);
            for (int i = 0; i < TraitCount; i++)
            {
                // The post-decrement counts down through eligible traits in index order until the
                // rolled slot is reached. The order must match the counting loop above.
                if (TraitEligible(i, least) && pick-- == 0)
                {
                    return (ThreatTrait)i;
                }
            }
            // This is reached only if the two loops disagree on eligibility, which cannot happen
            // while traitPicks is unchanged between them.
            return ThreatTrait.Numbers;
        }

        /// <summary>Whether a trait may take another upgrade now: always true under
        /// maxTraitLead = 0 (pure random), otherwise it must not already lead the
        /// least-upgraded trait by maxTraitLead or more.</summary>
        bool TraitEligible(int trait, int least)
        {
            // This is strict less-than, so a trait at exactly least + maxTraitLead is not
            // eligible.
            return maxTraitLead <= 0 || traitPicks[trait] < least + maxTraitLead;
        }

        /// <summary>The run's ominous modifier colour, for the HUD.</summary>
        public Color ThreatColor
        {
            get
            {
                // This maps the tier to 0 to 1. Up to 0.6 it blends yellow to red, and after that
                // red to violet, so the last tier is full violet.
                float t = (float)ThreatTier / (ThreatTiers.Length - 1);
                return t < 0.6f
                    ? Color.Lerp(new Color(1f, 0.92f, 0.6f), new Color(1f, 0.22f, 0.15f), t / 0.6f)
                    : Color.Lerp(new Color(1f, 0.22f, 0.15f), new Color(0.8f, 0.3f, 1f), (t - 0.6f) / 0.4f);
            }
        }
        float nextSwarmTime;
        float nextVocal;
        float nextRecycle;
        int swarmBudget;
        float regionTime;
        int configuredStage;
        float stageStartTime;
        float bankedThreat;
        readonly Dictionary<EnemyModel, int> population = new Dictionary<EnemyModel, int>();
        int shownTier;
        void Awake()
        {
            Instance = this;
            upgradeRng = new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
        }
        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
        float spawnBudget;

        void Start()
        {
            nextSwarmTime = Mathf.Max(firstSwarmTime, RunTime + swarmInterval);
            ConfigureRegion();
            SpawnStartingEnemies();
        }

        /// <summary>A new stage is a new encounter, with a snowball instead of a reset: a higher
        /// stage banks the previous stage's extra threat and jumps the threat clock, and the
        /// enemy roster and boss come from CampaignDefinition per stage.</summary>
        public void ConfigureRegion()
        {
            StageDirector director = StageDirector.Current;
            if (director == null || configuredStage == director.stage)
            {
                return;
            }

            // Before configuredStage changes, this freezes the extra threat the old stage accrued
            // at the old stage's pace. Once the new stage starts, ThreatAt only counts time since
            // stageStartTime.
            if (configuredStage > 0)
            {
                bankedThreat += Mathf.Max(0f, RunTime - stageStartTime) / 60f
                                * ExtraPace(configuredStage) * Difficulty.ThreatPace;
            }
            // The jump applies once per stage skipped forward, counted from stage 1 on the first
            // configure. Moving to a lower stage adds nothing. Example: from stage 2 to stage 4
            // with a jump of 5 banks 10 threat minutes.
            bankedThreat += Mathf.Max(0f, stageThreatJump) * Mathf.Max(0, director.stage - Mathf.Max(1, configuredStage));
            // This must follow the banking above, because the banking reads the old
            // stageStartTime.
            stageStartTime = RunTime;
            configuredStage = director.stage;
            regionTime = 0f;
            spawnBudget = 0f;
            swarmBudget = 0;
            nextRecycle = 0f;
            // The spawn budgets and the swarm timer restart with the stage, so leftover budget
            // from the old stage never floods the new one.
            nextSwarmTime = Mathf.Max(firstSwarmTime, RunTime + swarmInterval);

            // The new stage's roster and boss. The field is just where CampaignDefinition
            // keeps the data.
            enemyTypes.Clear();
            // The roster order matters: Eligible gates species by their index, and index 0 is the
            // baseline used for the starting enemies.
            foreach (EnemyModel model in CampaignDefinition.ForStage(director.stage).roster)
            {
                enemyTypes.Add(CampaignDefinition.Enemy(model));
            }
            boss = CampaignDefinition.Enemy(CampaignDefinition.ForStage(director.stage).boss, true);
        }

        public void SpawnStartingEnemies()
        {
            ConfigureRegion();
            if (Player.Instance == null || enemyTypes.Count == 0 || Coop.IsClient)
            {
                return;
            }
            // The run opens already in the fight: the starting enemies, scaled by
            // Difficulty's Horde and Coop.HordeScale.
            int initial = Mathf.RoundToInt(startingEnemies * Difficulty.Horde * Coop.HordeScale);
            for (int i = 0; i < initial && EnemyRegistry.All.Count < CurrentPopulationLimit; i++)
            {
                if (TryRandomSpawnPoint(18f, 24f, out Vector3 point))
                {
                    Spawn(enemyTypes[0], point, false);
                }
            }
        }

        void Update()
        {
            GameManager game = GameManager.Instance;
            if (game == null || !game.WorldActive || Player.Instance == null || Coop.IsClient)
            {
                return;
            }

            ConfigureRegion();
            if (GameBootstrap.Instance != null && GameBootstrap.Instance.IsTransitioning)
            {
                return;
            }
            regionTime += Time.deltaTime;
            float t = game.RunTime;
            RecycleDistantEnemies();
            population.Clear();
            foreach (Enemy enemy in EnemyRegistry.All)
            {
                CountPopulation(enemy.Definition.model);
            }

            // Take any threat upgrade that fell due (one pick per step; skipped
            // steps are caught up this same frame), then, once per new stage of the
            // climb, a centred damage-free line so it never reads as a hit.
            TakeDueUpgrades();
            int tier = ThreatTier;
            // This fires only when the tier rises, so a tier that drops never re-announces.
            // shownTier is then synced either way.
            if (tier > shownTier)
            {
                DamagePopups.Spawn(Player.Instance.Position + Vector3.up * 3.6f,
                    "THREAT: " + ThreatName.ToUpperInvariant(), ThreatColor, 2.2f);
            }
            shownTier = tier;

            int populationLimit = CurrentPopulationLimit;
            StageDirector scene = StageDirector.Current;
            // A held scene discards any queued swarm, and the swarm timer still advances below, so
            // that wave is lost rather than delayed.
            bool locked = scene != null && scene.SwarmsHeld;
            if (locked)
            {
                swarmBudget = 0;
            }
            // HordeDirector.HoldSwarms does not advance the timer, so the swarm fires as soon as
            // the hold lifts.
            if (t >= nextSwarmTime && !HordeDirector.HoldSwarms)
            {
                nextSwarmTime = t + Mathf.Max(1f, swarmInterval);
                if (!locked)
                {
                    int payload = Mathf.Min(maxSwarmSize, Mathf.RoundToInt(
                        (swarmSize + Mathf.FloorToInt(Mathf.Max(0f, t - swarmGrowthStart) / 60f) * swarmGrowthPerMinute)
                        * HordeMult * Pressure));
                    // The swarm is clipped to the room left under the ceiling. A full board gets
                    // an empty swarm, though the popup still shows.
                    swarmBudget = Mathf.Min(payload, Mathf.Max(0, populationLimit - EnemyRegistry.All.Count));
                    DamagePopups.Spawn(Player.Instance.Position + Vector3.up * 3f,
                        "SWARM!", new Color(1f, 0.4f, 0.3f), 2f);
                }
            }

            float rate = Mathf.Max(0f, spawnRate.Evaluate(t)) * HordeMult * Pressure
                         * HordeDirector.SpawnPace;
            // The battle mood's elite weighting rides the same chance the spawn loop rolls.
            float eliteChance = EliteChance * (scene != null ? Mathf.Max(0f, scene.EliteScale) : 1f);
            int maxSpawns = Mathf.Max(1, maxSpawnsPerFrame);
            // Budget cap scales with the per-frame limit.
            spawnBudget = EnemyRegistry.All.Count >= populationLimit
                ? 0f
                : Mathf.Min(spawnBudget + rate * Time.deltaTime,
                            Mathf.Min(maxSpawns * 2f, Mathf.Max(1f, rate * 2f)));
            for (int spawned = 0; spawned < maxSpawns && EnemyRegistry.All.Count < populationLimit
                && (spawnBudget >= 1f || swarmBudget > 0); spawned++)
            {
                EnemyDefinition def = PickType(t);
                if (def == null || !TryRandomSpawnPoint(
                        minSpawnDistance, maxSpawnDistance, out Vector3 point))
                {
                    // A failed pick or spawn point ends the frame's spawning. Leftover budget
                    // carries into the next frame.
                    break;
                }
                Spawn(def, point, t >= firstEliteTime && Random.value < eliteChance);
                // This keeps the per-species counts current within the frame, so the specialist
                // caps hold during a burst.
                CountPopulation(def.model);
                // Steady-rate budget is spent before the swarm budget, so a swarm drains only once
                // the trickle is below one.
                if (spawnBudget >= 1f)
                {
                    spawnBudget -= 1f;
                }
                else
                {
                    swarmBudget--;
                }
            }

            // Occasional vocalization from a nearby enemy keeps the valley alive with creature life.
            BatFlock.SpawnStep(this);
            nextVocal -= Time.deltaTime;
            if (nextVocal <= 0f)
            {
                nextVocal = Random.Range(2.5f, 6f);
                Vector3 playerPos = Player.Instance.Position;
                EnemyRegistry.Query(playerPos, 22f, vocalBuffer);
                if (vocalBuffer.Count > 0)
                {
                    Enemy voice = vocalBuffer[Random.Range(0, vocalBuffer.Count)];
                    float dist = Vector3.Distance(voice.Position, playerPos);
                    // The volume falls from 0.35 right next to the player down to 0.08 at the
                    // 22-unit query edge.
                    voice.Species.Vocalize(voice, Mathf.Lerp(0.35f, 0.08f, dist / 22f));
                }
            }

            if (game.timedBoss && !game.BossSpawned && t >= game.bossTime)
            {
                game.BossSpawned = true;
                game.Boss = SpawnBoss();
            }
        }

        bool Eligible(EnemyDefinition def, float t)
        {
            if (StageDirector.Current == null)
            {
                return def.IsAvailableAt(t);
            }
            // A stage's own ladder gates along the roster: each spawn tier lets in the
            // next enemy of the roster.
            int index = enemyTypes.IndexOf(def);
            int tier = StageDirector.Current.SpawnTier;
            // Roster indices up to 2 + SpawnTier are allowed, so tier 0 opens the first three
            // species.
            if (index > 2 + tier)
            {
                return false;
            }
            // The baseline (index 0) always belongs to the hunt; specialists keep their
            // trickle cap so one species never takes the whole board.
            if (index == 0 || def.spawnWeight >= 10f)
            {
                return true;
            }
            population.TryGetValue(def.model, out int count);
            // AshDeacon is capped at 2 and other specialists at 8, before the featured multiplier.
            int cap = def.model == EnemyModel.AshDeacon ? 2 : 8;
            // The stage's beats reach the waves: the species a seal just let in gets more
            // weight (in WeightOf) and more room to show it, for this stage's window.
            if (index == StageDirector.Current.FeaturedSpecies)
            {
                cap *= Mathf.Max(1, featuredCapMult);
            }
            return count < cap;
        }

        float WeightOf(EnemyDefinition def, int index)
        {
            StageDirector scene = StageDirector.Current;
            return scene != null && index == scene.FeaturedSpecies
                ? def.spawnWeight * Mathf.Max(1f, featuredWeight)
                : def.spawnWeight;
        }

        void CountPopulation(EnemyModel model)
        {
            population.TryGetValue(model, out int count);
            population[model] = count + 1;
        }

        /// <summary>
        /// Removes distant roaming enemies once per second, returning them to their pools.
        /// Bosses, marked enemies, stationary ones and hunters are never recycled.
        /// </summary>
        void RecycleDistantEnemies()
        {
            if (regionTime < nextRecycle)
            {
                return;
            }
            nextRecycle = regionTime + 1f;
            // The recycle radius is at least 65 and always at least twice the outer spawn ring, so
            // fresh spawns are never recycled at once.
            float recycleDistance = Mathf.Max(65f, maxSpawnDistance * 2f);
            // This walks backward because Despawn can remove entries from EnemyRegistry.All.
            for (int i = EnemyRegistry.All.Count - 1; i >= 0; i--)
            {
                Enemy enemy = EnemyRegistry.All[i];
                // Patrols, clearing mini-bosses and visiting hunters are not endless roaming
                // pressure: despawning one would drop a live quest, clear or bounty count.
                if (enemy.IsBoss || enemy.IsMarked || enemy.Definition.speed <= 0f || Hubris.IsHunter(enemy))
                {
                    continue;
                }
                // Recycling is an optimisation for genuinely distant roamers, measured from the
                // nearest player.
                if (PlayerTargets.NearestDistance(enemy.Position) > recycleDistance)
                {
                    enemy.Despawn();
                }
            }
        }

        /// <summary>
        /// Despawns ordinary roaming enemies at least <paramref name="minDistance"/> from the
        /// player (and, in co-op, from every player) that are off-screen. Bosses, elites, marked,
        /// dormant, puppet and stationary enemies stay. Returns how many were removed.
        /// </summary>
        public int Withdraw(float minDistance)
        {
            Player player = Player.Instance;
            if (player == null || Coop.IsClient)
            {
                return 0;
            }
            Camera camera = Camera.main;
            if (camera != null)
            {
                GeometryUtility.CalculateFrustumPlanes(camera, frustum);
            }
            Vector3 center = player.Position;
            int withdrawn = 0;
            for (int i = EnemyRegistry.All.Count - 1; i >= 0; i--)
            {
                Enemy enemy = EnemyRegistry.All[i];
                if (enemy.IsBoss || enemy.IsElite || enemy.IsMarked || enemy.Dormant
                    || enemy.IsPuppet || enemy.Definition.speed <= 0f)
                {
                    continue;
                }
                // Squared distances avoid a square root. In co-op the check below also spares
                // enemies near any other player.
                if ((enemy.Position - center).sqrMagnitude < minDistance * minDistance)
                {
                    continue;
                }
                if (Coop.Active && PlayerTargets.NearestDistance(enemy.Position) < minDistance)
                {
                    continue;
                }
                // Off-screen only.
                if (camera != null && GeometryUtility.TestPlanesAABB(
                        frustum, new Bounds(enemy.Position, Vector3.one * 4f)))
                {
                    continue;
                }
                enemy.Despawn();
                withdrawn++;
            }
            return withdrawn;
        }

        /// <summary>A wave member the way the ring draws one, for the curiosity-payoff frenzy.</summary>
        public EnemyDefinition PickSpecies() => PickType(RunTime);

        /// <summary>Rolls the elite chance the wave rolls per spawn (same scene weighting).</summary>
        public bool RollElite()
        {
            StageDirector scene = StageDirector.Current;
            return RunTime >= firstEliteTime
                   && Random.value < EliteChance
                       * (scene != null ? Mathf.Max(0f, scene.EliteScale) : 1f);
        }

        /// <summary>A wave's live size at the current threat (the base curve, before the stage's mood).</summary>
        public int BaseSwarmSize => Mathf.Min(maxSwarmSize, Mathf.RoundToInt(
            (swarmSize + Mathf.FloorToInt(Mathf.Max(0f, RunTime - swarmGrowthStart) / 60f) * swarmGrowthPerMinute)
            * HordeMult));

        EnemyDefinition PickType(float t)
        {
            // The fly swarm goes first and skips the weighted roll and the species caps.
            population.TryGetValue(EnemyModel.Housefly, out int swarmPopulation);
            if (FlySwarm.Due(t, swarmPopulation))
            {
                return FlySwarm.Definition;
            }
            // Weights: the stage's featured species (the last seal's offer) carries a
            // boost for its window, and specialists stay rare. Specialists also carry a
            // small population cap.
            float totalWeight = 0f;
            for (int i = 0; i < enemyTypes.Count; i++)
            {
                if (Eligible(enemyTypes[i], t))
                {
                    totalWeight += WeightOf(enemyTypes[i], i);
                }
            }
            if (totalWeight <= 0f)
            {
                return null;
            }
            // A roll in (0, total] subtracted in order picks each species in proportion to its
            // weight. The null after the loop covers float drift.
            float roll = Random.value * totalWeight;
            for (int i = 0; i < enemyTypes.Count; i++)
            {
                EnemyDefinition def = enemyTypes[i];
                if (!Eligible(def, t))
                {
                    continue;
                }
                roll -= WeightOf(def, i);
                if (roll <= 0f)
                {
                    return def;
                }
            }
            return null;
        }

        Enemy SpawnBoss()
        {
            DamagePopups.Spawn(Player.Instance.Position + Vector3.up * 3f,
                "THE MOTHER HAS AWOKEN", new Color(1f, 0.45f, 0.15f), 2f);
            // A ring only 2 units wide keeps the boss near the inner edge. If no point is found it
            // falls back straight ahead of the player, with no ground check.
            Vector3 dest = TryRandomSpawnPoint(minSpawnDistance, minSpawnDistance + 2f, out Vector3 point)
                ? point
                : Player.Instance.Position + Vector3.forward * minSpawnDistance;
            return Spawn(boss, dest, false, isBoss: true);
        }

        /// <summary>
        /// The boss summoned on a given spot, so the payoff appears right at the caller's feet,
        /// already inside the fight.
        /// </summary>
        public Enemy SpawnBossAt(Vector3 groundPoint)
        {
            return Spawn(boss, groundPoint, false, isBoss: true);
        }

        public Enemy Spawn(EnemyDefinition def, Vector3 groundPoint, bool elite = false, bool isBoss = false)
        {
            if (!pools.TryGetValue(def, out ComponentPool<Enemy> pool))
            {
                pool = new ComponentPool<Enemy>(() => Enemy.Create(def));
                pools[def] = pool;
            }
            Enemy enemy = pool.Get();
            // Taken here too, so enemies spawned outside Update use the current threat upgrades.
            TakeDueUpgrades();
            float healthMult = HealthMult * enemyHealthScale * Difficulty.EnemyHealth
                               * (isBoss ? Coop.BossHealthScale : Coop.HealthScale)
                               * Curses.EnemyHealth;
            float damageMult = DamageMult * enemyDamageScale * Difficulty.EnemyDamage
                               * Mathf.Clamp(openingBite.Evaluate(RunTime), 0.1f, 1f)
                               * Curses.EnemyDamage;
            if (isBoss)
            {
                int bossStage = StageDirector.Current != null ? StageDirector.Current.stage : 1;
                healthMult *= bossHealthMult
                              * Mathf.Pow(1f + bossHealthPerStage, Mathf.Max(0, bossStage - 1));
                damageMult *= bossDamageMult;
            }
            enemy.Spawn(def, groundPoint, healthMult, damageMult, elite, isBoss,
                        pool.Release, SpeedMult * Curses.EnemySpeed, XpMult * (1f + PlayerDifficulty)
                        * Difficulty.XpPerKill);
            // Remembered for the run's history: which encounter this body was born under.
            enemy.EncounterId = StageDirector.Current != null
                ? StageDirector.Current.EncounterAt(groundPoint)
                : -1;
            return enemy;
        }

        public static void DespawnAll()
        {
            for (int i = EnemyRegistry.All.Count - 1; i >= 0; i--)
            {
                EnemyRegistry.All[i].Despawn();
            }
        }

        readonly Plane[] frustum = new Plane[6];
        const float PocketMinDistance = 4f;
        Vector3 pocketNoted;
        float pocketNotedAt;

        /// <summary>
        /// Spawn points are ground only, inside the world's bounds and (while a stage is loaded)
        /// only where the stage allows. First up to twelve random points on the ring around the
        /// spawn anchor are tried against the stage, the navigation and the ground. When those
        /// miss, the navigation field offers a floor cell; without one, a pocket spawn point is
        /// tried.
        /// </summary>
        bool TryRandomSpawnPoint(float minDist, float maxDist, out Vector3 point)
        {
            // The anchor is grounded by World.Standing before the ring is sampled, and feetY sits
            // one unit below it as the ground probe's reference.
            Vector3 player = World.Standing(
                Coop.Active ? PlayerTargets.SpawnAnchor() : Player.Instance.Position, 60f);
            float feetY = player.y - 1f;
            for (int attempt = 0; attempt < 12; attempt++)
            {
                float angle = Random.value * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 candidate = player + dir * Random.Range(minDist, maxDist);

                if (!World.InBounds(candidate, 2f))
                {
                    continue;
                }
                StageDirector scene = StageDirector.Current;
                if (scene != null && (!scene.IsAccessible(candidate) || scene.Hushed(candidate)))
                {
                    continue;
                }
                if (CampaignNavigation.Current != null && !CampaignNavigation.Current.Reachable(candidate))
                {
                    continue;
                }
                if (World.TryGround(candidate, feetY, out float groundY))
                {
                    point = new Vector3(candidate.x, groundY, candidate.z);
                    return true;
                }
            }

            CampaignNavigation nav = CampaignNavigation.Current;
            // If a floor along the field exists but fails these checks, the pocket route is not
            // tried.
            if (nav != null && nav.TryFloorAlongField(8, 12, out Vector3 exposed))
            {
                Vector3 offset = exposed - player;
                offset.y = 0f;
                StageDirector scene = StageDirector.Current;
                if (World.InBounds(exposed, 2f)
                    && offset.sqrMagnitude > minDist * minDist * 0.36f
                    && (scene == null || scene.IsAccessible(exposed)))
                {
                    point = exposed;
                    return true;
                }
            }
            else if (nav != null && TryPocketSpawnPoint(nav, player, feetY, minDist, maxDist, out point))
            {
                return true;
            }
            point = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Spawning when the player stands in a pocket of the level: first the navigation's pocket
        /// floor, then up to twelve random points on the ring whose ground is walkable (normal up)
        /// and has room for a body above it.
        /// </summary>
        bool TryPocketSpawnPoint(CampaignNavigation nav, Vector3 center, float feetY,
            float minDist, float maxDist, out Vector3 point)
        {
            StageDirector director = StageDirector.Current;
            if (nav.TryPocketFloor(7, center, PocketMinDistance, out point, out int reach)
                && World.InBounds(point, 2f)
                && (director == null || director.IsAccessible(point)))
            {
                NotePocket(center, reach, "its far side");
                return true;
            }

            for (int attempt = 0; attempt < 12; attempt++)
            {
                float angle = Random.value * Mathf.PI * 2f;
                Vector3 candidate = center
                    + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Random.Range(minDist, maxDist);
                if (!World.InBounds(candidate, 2f) || (director != null && !director.IsAccessible(candidate)))
                {
                    continue;
                }
                // The probe starts 3 above the feet and reaches 23 down. It accepts slopes up to
                // 60 degrees and needs a clear capsule about 1 to 2 units above the hit.
                if (Physics.Raycast(new Vector3(candidate.x, feetY + 3f, candidate.z),
                        Vector3.down, out RaycastHit hit, 23f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    && hit.normal.y >= 0.5f
                    && !Physics.CheckCapsule(hit.point + Vector3.up * 1.1f, hit.point + Vector3.up * 1.9f,
                        0.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    point = hit.point;
                    NotePocket(center, reach, "open ground round it");
                    return true;
                }
            }
            point = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Logs that the horde spawned around a pocket, unless the same area was noted within the
        /// last 30 seconds, so such spawns are visible in a playtest recording. <c>reach</c> says
        /// how far the field walked out of the dead end ("no floor" when it is negative).
        /// </summary>
        void NotePocket(Vector3 at, int reach, string from)
        {
            // Within 8 units (64 squared) and 30 seconds counts as the same pocket. The time is
            // refreshed even on repeats, so a pocket the player stays in is logged only once.
            bool repeat = (at - pocketNoted).sqrMagnitude < 64f
                          && RunTime - pocketNotedAt < 30f;
            pocketNotedAt = RunTime;
            if (repeat)
            {
                return;
            }
            pocketNoted = at;
            Debug.LogWarning($"[Spawner] The horde's paths reach {(reach < 0 ? "no floor" : reach + " cell(s)")} from ({at.x:0}, {at.y:0}, {at.z:0}): a pocket, spawning from {from}");
        }
    }
}
