/*
 * Watches each player every host frame for two patterns: standing still while kills pile up near
 * them, and losing little health while killing fast anywhere. Update first runs WatchPlayers,
 * which calls Untouched and Drain for each player. It then keeps the hunters going (TrackHunters,
 * Unstick, FightHunters), prunes damage readings, and last sends at most one thing: a camp wave, a
 * chase wave or a roaming hunter. Enemy kill and damage events feed each watch's kill counts and
 * the Dps reading, and Sized uses Dps to set hunter health. Pressure, ChasePressure and Wrath are
 * the shared state the derived properties turn into gaps, sizes and strength, and the static Tithe
 * lets other code scale kill pay.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>Sends hunters after players who stand still while the horde dies
    /// round them, or who go untouched while killing fast. Each hunter is a
    /// demi-boss or a boss sized to your measured damage. Kills round a camped
    /// spot, or made while untouched, pay less (the tithe). Slain hunters add
    /// Wrath, which makes the next ones stronger and pay less.</summary>
    public sealed class Hubris : MonoBehaviour
    {
        /// <summary>
        /// Distances are flat (y ignored) and measured from the watch's anchor, which is dragged
        /// along once the player goes past this radius, so drifting slowly never resets the clock
        /// outright.
        /// </summary>
        [Header("Standing still")]
        [Tooltip("Moving about within this many metres (flat) of the spot you settled on doesn't count as moving.")]
        public float campRadius = 9f;
        /// <summary>
        /// Drain scales kills down in step with the stillness it takes back. Example: walking 10 m
        /// past the radius at 1.5 takes 15 s off the still clock.
        /// </summary>
        [Tooltip("Seconds of stillness each metre walked past campRadius takes back.")]
        public float drainPerMetre = 1.5f;
        /// <summary>
        /// The still clock must reach Delay before the tithe or a wave. The warning fires warnLead
        /// seconds earlier, at 18 s with the defaults.
        /// </summary>
        [Tooltip("Seconds standing still, with the horde dying round you, before the first hunters come.")]
        public float campDelay = 25f;
        [Tooltip("The same once it remembers you (after the first wave).")]
        public float rememberedDelay = 14f;
        /// <summary>
        /// Used twice. Camping needs kills near the anchor of at least this times the seconds still
        /// (20 s still needs 24 kills). Untouched needs killHeat / KillHeatSeconds, roughly kills
        /// per second over the last 10 s, to reach it.
        /// </summary>
        [Tooltip("Kills per second round your spot, on average, for it to count: standing still and losing isn't hubris.")]
        public float campKillRate = 1.2f;
        [Tooltip("Kills this far (flat) from your spot count toward it.")]
        public float killReach = 32f;
        [Tooltip("Only while your health is above this share of its max: holding on at low health is a struggle, not god mode.")]
        [Range(0f, 1f)] public float healthFloor = 0.5f;
        /// <summary>
        /// Compared against RunTime × 60. Before then Update sends nothing, the still clock is
        /// capped just under the warning point, and the untouched clock is capped at
        /// untouchedTitheAt.
        /// </summary>
        [Tooltip("No hunters before this run minute: nobody is a god yet. 2 until 2026-10-20, when the bots " +
            "were level 15-19 at 2:20-3:10 and its first hunters ended 15% of Easy runs right there " +
            "(Docs/Difficulty-Review-Bot-Data.md, cycles).")]
        public float firstMinute = 4f;
        [Tooltip("Seconds before a wave that the warning goes up over your head.")]
        public float warnLead = 7f;
        [Header("Waves while you stay put")]
        [Tooltip("Seconds from a stay's first wave to its second, at Wrath 0. " +
            "Waves come on this clock whether or not the last ones are still up.")]
        public float waveInterval = 30f;
        [Tooltip("Each point of Wrath takes this many seconds off it.")]
        public float waveIntervalPerWrath = 1f;
        [Tooltip("Each wave of the same stay multiplies the gap to the next by this: they " +
            "come faster and faster, down to minWaveInterval.")]
        [Range(0.3f, 1f)] public float waveGapShrink = 0.8f;
        public float minWaveInterval = 6f;
        [Tooltip("Seconds after the last hunter dies before the next wave, if you still " +
            "haven't moved.")]
        public float clearedBreather = 5f;
        [Tooltip("Hunters in a stay's first wave (one more every 6 Wrath).")]
        public int firstWaveSize = 2;
        [Tooltip("Each wave of the same stay brings this many times as many hunters as the last.")]
        public float waveGrowth = 1.4f;
        [Tooltip("Each wave of the same stay makes its hunters this many times as tough and as " +
            "hard-hitting as the last's.")]
        public float strengthGrowth = 1.15f;
        [Tooltip("Hunters on their feet at once, all told. Past it a wave stokes the ones " +
            "already up instead: healed a little, hitting strengthGrowth harder, and any " +
            "far off dragged to you.")]
        public int maxHunters = 12;
        [Tooltip("Bosses among them at once.")]
        public int maxBosses = 3;
        [Tooltip("What a stoking wave heals each hunter already up, as a share of its health.")]
        [Range(0f, 1f)] public float stokeHeal = 0.15f;
        [Tooltip("Seconds away from your spot that forget one wave of a stay: step off " +
            "and straight back and it carries on where it left off.")]
        public float pressureDecay = 10f;
        [Header("Never stuck")]
        [Tooltip("Seconds a hunter may go without closing on anyone before it sinks and " +
            "claws back out beside the nearest player. One walking freely after someone " +
            "who keeps running is left to chase.")]
        public float stuckSeconds = 6f;
        [Tooltip("How far (flat) from them it comes back up.")]
        public float resurfaceMin = 7f;
        [Tooltip("How far (flat) from them it comes back up.")]
        public float resurfaceMax = 12f;
        [Header("Once it remembers you")]
        [Tooltip("Hunters sent from across the map stop while this many are up: 2 at Wrath 0, one more every 4 Wrath, up to this.")]
        public int maxRoamers = 6;
        [Tooltip("Seconds between hunters sent from across the map while you keep moving, at Wrath 0.")]
        public float roamInterval = 150f;
        [Tooltip("Each point of Wrath takes this many seconds off, down to minRoamInterval.")]
        public float roamIntervalPerWrath = 6f;
        public float minRoamInterval = 55f;
        [Tooltip("The roaming clock runs up to this many times as fast while you stand still (scaled by how still).")]
        public float stillRoamBoost = 3f;
        [Tooltip("Where a roaming hunter turns up: this many 3 m cells away along the " +
            "horde's paths (25-45 is about 75-135 m).")]
        public int roamMinCells = 25;
        [Tooltip("Where a roaming hunter turns up: this many 3 m cells away along the " +
            "horde's paths (25-45 is about 75-135 m).")]
        public int roamMaxCells = 45;
        [Header("How strong it makes them")]
        [Tooltip("A demi-boss hunter's health ×(1 + this × Wrath), on top of the horde's threat.")]
        public float demiHealthPerWrath = 0.3f;
        [Tooltip("A boss hunter's health ×(1 + this × Wrath), on top of the threat and boss " +
            "scaling.")]
        public float bossHealthPerWrath = 0.2f;
        [Tooltip("Hunters' damage ×(1 + this × Wrath) × strengthGrowth per wave of the " +
            "stay, up to maxDamageMult.")]
        public float damagePerWrath = 0.08f;
        public float maxDamageMult = 6f;
        [Tooltip("A demi-boss hunter's size ×(1 + this × Wrath), up to maxGrow: bigger, as well as stronger.")]
        public float growPerWrath = 0.03f;
        public float maxGrow = 1.5f;
        [Header("Sized to your damage")]
        [Tooltip("Seconds of your measured damage a demi-boss hunter takes to bring down, " +
            "at Wrath 0 (never weaker than the threat and Wrath make it).")]
        public float demiSeconds = 12f;
        [Tooltip("The same for a boss hunter.")]
        public float bossSeconds = 25f;
        [Tooltip("Each point of Wrath stretches those times by this share, up to " +
            "maxSecondsGrowth.")]
        public float secondsPerWrath = 0.04f;
        public float maxSecondsGrowth = 2.5f;
        [Tooltip("How far a reading above the measured damage moves it (0-1): builds only grow, " +
            "so it follows them up fast.")]
        [Range(0.05f, 1f)] public float dpsRise = 0.5f;
        [Tooltip("How far a reading below it moves it down (kiting, a poor matchup).")]
        [Range(0.01f, 1f)] public float dpsFall = 0.15f;
        [Header("What it pays (almost nothing)")]
        [Tooltip("A hunter's XP as a share of what its body would be worth (a demi-boss's elite ×8, a warden's own). Never grows with Wrath.")]
        public float xpShare = 0.25f;
        [Tooltip("Cash for a demi-boss hunter as a share of an objective's pay (a camp's demi-boss gets half); a boss gets twice this.")]
        public float cashShare = 0.08f;
        [Tooltip("Odds a demi-boss hunter leaves a plain chest (luck adds no rolls, never a relic), at Wrath 0.")]
        [Range(0f, 1f)] public float chestChance = 0.1f;
        [Tooltip("The same for a boss hunter.")]
        [Range(0f, 1f)] public float bossChestChance = 0.15f;
        [Tooltip("Both odds ÷ (1 + this × Wrath): the more it has sent, the less they carry.")]
        public float chestFalloffPerWrath = 0.15f;
        [Header("Tithe: camping stops paying")]
        [Tooltip("Seconds past the delay over which kills round your spot fall from full XP and cash to titheFloor.")]
        public float titheRamp = 12f;
        [Tooltip("What a kill round a fully camped spot still pays (XP and cash).")]
        [Range(0f, 1f)] public float titheFloor = 0.1f;
        [Header("Untouched: a god on the move")]
        [Tooltip("Seconds it takes a full hurtShare of lost health to wear off: the window 'untouched' looks back over.")]
        public float untouchedWindow = 60f;
        [Tooltip("Lose this share of your max health within the window and you're being touched: the untouched clock runs back 4x as fast. Only health counts; a shield, the costume or overheal soaking it all is a god build too.")]
        [Range(0f, 1f)] public float hurtShare = 0.15f;
        [Tooltip("Lose this share within the window and it relents: the untouched clock goes back to 0 and the chase cools fast.")]
        [Range(0f, 1f)] public float relentShare = 0.25f;
        [Tooltip("Kills this far (flat) from you count toward the kill rate (campKillRate) and pay the tithe while you're untouched.")]
        public float untouchedReach = 45f;
        [Tooltip("Seconds untouched with the horde dying round you before kills start paying less.")]
        public float untouchedTitheAt = 45f;
        [Tooltip("Seconds past that over which kill XP and cash fall to untouchedTitheFloor.")]
        public float untouchedTitheRamp = 20f;
        [Tooltip("What a kill still pays while you're fully untouched: gentler than a camped spot's floor, since you're at least playing.")]
        [Range(0f, 1f)] public float untouchedTitheFloor = 0.35f;
        [Tooltip("Seconds untouched before the first pursuers come.")]
        public float untouchedDelay = 75f;
        [Tooltip("The same once it remembers you.")]
        public float rememberedUntouchedDelay = 55f;
        [Tooltip("Seconds from one chase wave to the next at Wrath 0, while you stay untouched.")]
        public float chaseInterval = 40f;
        [Tooltip("Each chase wave multiplies the gap to the next by this, down to minChaseInterval.")]
        [Range(0.3f, 1f)] public float chaseGapShrink = 0.85f;
        public float minChaseInterval = 12f;
        [Tooltip("Pursuers in the first chase wave (one more every 6 Wrath).")]
        public int firstChaseSize = 1;
        [Tooltip("Each chase wave brings this many times as many as the last.")]
        public float chaseGrowth = 1.35f;
        [Tooltip("Seconds untouched-but-not-chased (or touched) that forget one chase " +
             "wave. Relenting forgets one every 3 s.")]
        public float chaseDecay = 20f;
        [Tooltip("Metres higher every hunter's bite reaches (Enemy.ReachUp): a jump is " +
             "a dodge, not a hiding place. The horde's isn't changed.")]
        public float hunterReachUp = 2.5f;

        /// <summary>
        /// Set in Awake. OnDestroy clears it only if it still points here, so a newer instance
        /// isn't wiped out.
        /// </summary>
        public static Hubris Instance { get; private set; }

        /// <summary>
        /// Runs at SubsystemRegistration, so a reference left over from the previous play session
        /// doesn't survive when the domain isn't reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; }

        /// <summary>Goes up by one for each demi-boss hunter slain, two for a boss.</summary>
        public int Wrath { get; private set; }
        /// <summary>Set once the first wave has come (or Wrath was added): held for the run.</summary>
        public bool Remembered { get; private set; }
        /// <summary>Hunters slain across the run.</summary>
        public int SlainCount { get; private set; }

        /// <summary>
        /// Holds only hunters not yet slain; Slain removes each one from the list.
        /// </summary>
        public IReadOnlyList<Hunter> Hunters => hunters;

        /// <summary>Your measured damage per second against big targets.</summary>
        public float Dps { get; private set; }
        /// <summary>
        /// Fractional count of recent chase waves: +1 per chase wave, decaying while nobody is
        /// chased.
        /// </summary>
        public float ChasePressure { get; private set; }
        /// <summary>
        /// Total chase waves sent this run; nothing lowers it.
        /// </summary>
        public int ChaseWaves { get; private set; }
        /// <summary>
        /// Fractional count of recent camp waves: +1 per wave, decaying only while nobody is
        /// camping.
        /// </summary>
        public float Pressure { get; private set; }

        /// <summary>The local player's untouched kill-pay falloff, 0..1.</summary>
        public float LocalUntouchedTithe
            => watches.TryGetValue(PlayerTargets.Local, out var w) ? w.godTithe : 0f;

        float Heat => Mathf.Max(Pressure, ChasePressure);
        float UntouchedDelay => Remembered ? rememberedUntouchedDelay : untouchedDelay;
        /// <summary>
        /// The untouched clock can bank 15 s past the later of the chase delay and the end of the
        /// tithe ramp. Defaults: max(75, 45 + 20) + 15 = 90 s.
        /// </summary>
        float UntouchedCap => Mathf.Max(UntouchedDelay, untouchedTitheAt + untouchedTitheRamp) + 15f;
        /// <summary>
        /// Example: Wrath 0 and ChasePressure 2 give 40 × 0.7225 ≈ 28.9 s, and never less than 12.
        /// </summary>
        float ChaseGap => Mathf.Max(minChaseInterval,
            Mathf.Max(0f, chaseInterval - waveIntervalPerWrath * Wrath) * Mathf.Pow(chaseGapShrink, ChasePressure));
        int ChaseSize => Mathf.RoundToInt(firstChaseSize * Mathf.Pow(chaseGrowth, ChasePressure)) + Wrath / 6;
        float Delay => Remembered ? rememberedDelay : campDelay;
        /// <summary>
        /// With the defaults the still clock tops out at 25 + max(15, 12) = 40 s, so walking away
        /// from a long camp drains at most that much.
        /// </summary>
        float StillCap => Delay + Mathf.Max(15f, titheRamp);
        int RoamCap => Mathf.Min(maxRoamers, 2 + Wrath / 4);
        float WaveGap => Mathf.Max(minWaveInterval,
            Mathf.Max(0f, waveInterval - waveIntervalPerWrath * Wrath) * Mathf.Pow(waveGapShrink, Pressure));
        int WaveSize => Mathf.RoundToInt(firstWaveSize * Mathf.Pow(waveGrowth, Pressure)) + Wrath / 6;
        float Surge => Mathf.Pow(strengthGrowth, Heat);
        float RoamGap => Mathf.Max(minRoamInterval, roamInterval - roamIntervalPerWrath * Wrath);
        float DamageMult => Mathf.Min(maxDamageMult, (1f + damagePerWrath * Wrath) * Surge);
        /// <summary>
        /// Falls back to stage 1 when no StageDirector is current.
        /// </summary>
        int Stage => StageDirector.Current != null ? StageDirector.Current.stage : 1;

        /// <summary>
        /// Red is for the two warnings, BossPurple for boss hunters and their spawn puff, Gold for
        /// the tithe popup.
        /// </summary>
        static readonly Color Red = new Color(1f, 0.22f, 0.15f);
        static readonly Color BossPurple = new Color(0.78f, 0.22f, 0.92f);
        static readonly Color Gold = new Color(1f, 0.8f, 0.3f);

        /// <summary>
        /// One record per hunter sent, kept from spawn until slain. It outlives its body, so
        /// TrackHunters can rebuild the body from definition and maxHealth.
        /// </summary>
        public sealed class Hunter
        {
            /// <summary>
            /// Taken from sent at spawn. Slain passes it as a string to the economy.
            /// </summary>
            public int id;
            public string name;
            public string title;
            public Color color;
            public bool boss;
            public bool pursuer;     // sent by a chase
            public DemiBoss demi;
            public DemiBossFighter fighter;   // null for bosses
            /// <summary>
            /// TrackHunters respawns from this, and Slain pushes a demi-boss's one onto spareDefs
            /// for reuse.
            /// </summary>
            public EnemyDefinition definition;
            public Enemy enemy;
            /// <summary>
            /// The body's Life at binding. Body and OnKilled only treat the enemy as this hunter
            /// while Life still matches.
            /// </summary>
            public int life;
            /// <summary>
            /// Health at spawn after Sized. A respawned body is raised to at least this.
            /// </summary>
            public float maxHealth;
            public bool dead;
            /// <summary>
            /// −1 while the body is present. TrackHunters stamps the time when it first finds the
            /// body missing and clears it after a respawn.
            /// </summary>
            public float lostAt = -1f;       // when its body went missing
            /// <summary>
            /// Best flat distance from the nearest player's standing point that Unstick has seen.
            /// It is reset to MaxValue on respawn and burrow, so the next look counts as progress.
            /// </summary>
            public float closest = float.MaxValue;
            public float stuckFor;
            /// <summary>
            /// Body position at the previous Unstick look, for telling whether it is walking.
            /// </summary>
            public Vector3 lastSpot;

            /// <summary>The body, if it's still out there: killed, swapped by a
            /// resurface, or despawned all read as gone.</summary>
            public Enemy Body
                => enemy != null && enemy.IsAlive && enemy.Life == life ? enemy : null;

            /// <summary>A boss's whole name, a demi-boss's first word, upper case.</summary>
            public string FirstName => boss ? name.ToUpperInvariant()
                : name.Split(' ')[0].ToUpperInvariant();
        }

        /// <summary>
        /// Only hunters not yet slain: Slain sets dead and then removes the record.
        /// </summary>
        readonly List<Hunter> hunters = new List<Hunter>();

        /// <summary>How long each player has stood still. Each has an anchor near
        /// where it settled: walking past campRadius drags the anchor along and
        /// drains the clock at drainPerMetre per metre.</summary>
        readonly Dictionary<PlayerTarget, Watch> watches = new Dictionary<PlayerTarget, Watch>();
        /// <summary>
        /// Scratch list so watches isn't modified while it is being enumerated.
        /// </summary>
        readonly List<PlayerTarget> gone = new List<PlayerTarget>();

        /// <summary>One player's "watching you stand still" clock.</summary>
        sealed class Watch
        {
            /// <summary>
            /// Follows the player's height every frame, but only moves on the flat once they step
            /// past campRadius.
            /// </summary>
            public Vector3 anchor;
            /// <summary>
            /// Seconds still, capped at StillCap and cut back by Drain.
            /// </summary>
            public float still;
            /// <summary>
            /// Kills within killReach of the anchor, capped in OnKilled and scaled down with still
            /// in Drain.
            /// </summary>
            public float kills;
            public float tithe;     // 0..1
            /// <summary>
            /// warned and tithed make each alarm fire once per stay; they reset once the still
            /// clock falls back.
            /// </summary>
            public bool warned, tithed;
            /// <summary>
            /// Time.frameCount of the last frame this player was valid; any other value drops the
            /// watch.
            /// </summary>
            public int seen;
            public Vector3 at;      // where the player was last seen

            public float hurt;          // recent health lost, share of max (untouched)
            public float untouched;     // seconds untouched
            /// <summary>
            /// Multiplied by exp(−dt/10) each frame, so killHeat / 10 approximates the kill rate. A
            /// steady 2 kills/s settles near 20.
            /// </summary>
            public float killHeat;      // recent kills within untouchedReach
            public float godTithe;      // this player's kill-pay falloff, 0..1
            public bool chaseWarned;
            public bool relenting;      // lost relentShare within the window
            public float lastHealth = -1f;   // last seen health (−1: not yet sampled)
        }

        /// <summary>
        /// Starts at 0, so the first wave can come as soon as a camper qualifies, and the warning
        /// can go up as soon as the clock allows.
        /// </summary>
        float nextWaveAt;
        float nextChaseAt;

        /// <summary>
        /// Seeded from Unity's random in Awake. Spawn spots use UnityEngine.Random directly
        /// instead.
        /// </summary>
        System.Random random;

        /// <summary>Seconds since the last from-nowhere hunter; runs faster while
        /// you stand still (stillRoamBoost).</summary>
        float roamClock;

        const float KillHeatSeconds = 10f;    // seconds the untouched kill rate is averaged over
        float nextStuckLook;

        /// <summary>Per big target: damage you've dealt it this life and the
        /// seconds spent dealing it, for the Dps reading.</summary>
        sealed class Reading
        {
            /// <summary>
            /// OnDamage starts a fresh reading when this stops matching e.Life, and OnKilled and
            /// PruneReadings only commit a matching one.
            /// </summary>
            public int life;      // the body's Life: a resurface changes it
            public float dealt;
            public float active;
            /// <summary>
            /// Time.time of the last hit. Readings more than 5 s old are pruned.
            /// </summary>
            public float last;
        }

        /// <summary>
        /// PruneReadings runs at most every 2 s.
        /// </summary>
        float nextPrune;
        readonly Dictionary<Enemy, Reading> readings = new Dictionary<Enemy, Reading>();
        readonly List<Enemy> stale = new List<Enemy>();

        /// <summary>Definitions of slain demi-boss hunters, per model, to reuse.</summary>
        readonly Dictionary<EnemyModel, Stack<EnemyDefinition>> spareDefs
            = new Dictionary<EnemyModel, Stack<EnemyDefinition>>();

        /// <summary>One kept definition per boss model per Wrath word.</summary>
        readonly Dictionary<int, EnemyDefinition> bossDefs = new Dictionary<int, EnemyDefinition>();

        // What DemiBoss.Generate has already drawn from.
        readonly HashSet<EnemyModel> usedModels = new HashSet<EnemyModel>();
        /// <summary>
        /// Seeded once, on the first demi spawn, with the first words of the camps' demi-boss
        /// names.
        /// </summary>
        readonly HashSet<string> usedNames = new HashSet<string>();
        bool namesSeeded;

        /// <summary>Reused traits for a pursuer: Volley or Phasing leads, Swift always.</summary>
        readonly DemiTrait[] pursuerTraits = new DemiTrait[2];
        static readonly DemiTrait[] PursuerLeads = { DemiTrait.Volley, DemiTrait.Phasing };
        /// <summary>
        /// SpawnBoss walks BossWordAt and takes the last threshold that Wrath has reached. Example:
        /// Wrath 13 passes 0, 6 and 12, giving index 2.
        /// </summary>
        static readonly string[] BossWords =
            { "Vengeful", "Wrathful", "Merciless", "Unforgiving", "Apocalyptic" };
        static readonly int[] BossWordAt = { 0, 6, 12, 20, 30 };
        /// <summary>
        /// Boss spawns alternate between these by the running sent count.
        /// </summary>
        static readonly EnemyModel[] BossModels = { EnemyModel.Gaoler, EnemyModel.Gatehound };

        /// <summary>
        /// Next hunter id. It also offsets the seed passed to DemiBoss.Generate and picks the boss
        /// model.
        /// </summary>
        int sent;
        int waves;
        /// <summary>
        /// Each popup is shown to the local player only once per lifetime of this component, though
        /// the sound plays each time.
        /// </summary>
        bool toldWarning, toldTithe, toldChase;

        /// <summary>
        /// The System.Random gets a different seed each run, from Unity's global random.
        /// </summary>
        void Awake() { Instance = this; random = new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)); }
        void OnEnable()
        {
            // Teammate kills use the same handler, so a co-op partner's kills count toward the
            // watches and can slay hunters.
            Enemy.Killed += OnKilled;
            Enemy.KilledByTeammate += OnKilled;
            Enemy.DamageDealt += OnDamage;
        }
        void OnDisable()
        {
            // Mirrors OnEnable, so a disabled instance stops counting kills and damage.
            Enemy.Killed -= OnKilled;
            Enemy.KilledByTeammate -= OnKilled;
            Enemy.DamageDealt -= OnDamage;
        }
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Counts hunters whose body is gone but not yet respawned, so they still take up room
        /// against maxHunters and RoamCap.
        /// </summary>
        public int LiveCount
        {
            get
            {
                int n = 0;
                foreach (var h in hunters) if (!h.dead) n++;
                return n;
            }
        }

        int LiveBosses
        {
            get
            {
                int n = 0;
                foreach (var h in hunters) if (!h.dead && h.boss) n++;
                return n;
            }
        }

        /// <summary>
        /// Runs only on the host, in an active world with a local player, outside transitions and
        /// while not paused. Everything the clients see comes from here.
        /// </summary>
        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || !gm.WorldActive || Player.Instance == null || Coop.IsClient) return;
            if (GameBootstrap.Instance != null && GameBootstrap.Instance.IsTransitioning) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;    // paused
            // Held is read once and shared by the watches and the send gate below.
            bool held = Held();

            PlayerTarget camperTarget; float stillest;
            Watch chased; PlayerTarget chasedTarget; bool relenting;
            var camper = WatchPlayers(gm, dt, held, out camperTarget, out stillest,
                                      out chased, out chasedTarget, out relenting);
            // Pressure only fades while nobody is camping. Any camper, even one still waiting for
            // the next wave, keeps it.
            if (camper == null)
                Pressure = Mathf.Max(0f, Pressure - dt / Mathf.Max(1f, pressureDecay));
            // Relenting forgets a chase wave every 3 s.
            if (relenting)
                ChasePressure = Mathf.Max(0f, ChasePressure - dt / 3f);
            else if (chased == null)
                ChasePressure = Mathf.Max(0f, ChasePressure - dt / Mathf.Max(1f, chaseDecay));
            // Upkeep runs before the run-minute and held gates, so hunters already out keep
            // respawning, unsticking and fighting during a boss phase.
            TrackHunters();
            Unstick();
            FightHunters();
            PruneReadings();
            // Clocks still tick above, but nothing new is sent early in the run or while the
            // player is busy.
            if (gm.RunTime < firstMinute * 60f || held) return;
            float now = Time.time;
            // Only one kind of send can happen per frame. A chase needs nobody camping, and the
            // roam branch advances on every frame where the first two don't fire, including while
            // a camper waits for their next wave.
            if (camper != null && now >= nextWaveAt)
                SendWave(camperTarget);
            else if (camper == null && chased != null && now >= nextChaseAt && !relenting)
                SendChase(chasedTarget);
            else if (Remembered && LiveCount < RoamCap)
            {
                // Standing still anywhere winds up the roaming clock.
                float stillness = Mathf.Clamp01(stillest / Mathf.Max(1f, Delay));
                // Example: stillest 12.5 s against Delay 25 gives stillness 0.5 and, with boost 3,
                // twice the normal rate.
                roamClock += dt * (1f + (stillRoamBoost - 1f) * stillness);
                if (roamClock >= RoamGap)
                {
                    // A failed roamer doesn't reset the clock; it tries again about 5 s later.
                    roamClock = SendRoamer() ? 0f : RoamGap - 5f;
                }
            }
        }

        /// <summary>Nothing is measured while you're busy: during the boss phase,
        /// while the swarms are held, while a charge torch charges, or near the
        /// demi-boss of an engaged camp.</summary>
        static bool Held()
        {
            var stage = StageDirector.Current;
            // A boss phase or held swarms pause every watch.
            if (stage != null && (stage.SwarmsHeld || stage.Phase == CampaignPhase.Boss)) return true;

            foreach (var charge in ChargeTorch.All)
                if (charge != null && charge.Charging) return true;
            var camp = DemiBossCamp.Engaged;
            var player = Player.Instance;
            // Only the local player's distance counts: within 35 m of the engaged camp's
            // demi-boss.
            if (camp != null && camp.Enemy != null && player != null)
                return (camp.Enemy.Position - player.Position).sqrMagnitude < 35f * 35f;
            return false;
        }

        /// <summary>Hold each player's standing-still clock and decide what's owed.
        /// Returns the stillest camper's watch, or null if nobody is camping.</summary>
        Watch WatchPlayers(GameManager gm, float dt, bool held,
                           out PlayerTarget camperTarget, out float stillest,
                           out Watch chased, out PlayerTarget chasedTarget,
                           out bool relenting)
        {
            // All out values start empty, so with no valid players the caller sees no camper, no
            // chased player and no relenting.
            Watch worst = null; camperTarget = null; stillest = 0f;
            chased = null; chasedTarget = null;
            relenting = false;

            // Frame-rate independent: over one second of frames the product is always exp(−1/10).
            float decay = Mathf.Exp(-dt / KillHeatSeconds);
            int frame = Time.frameCount;
            foreach (var player in PlayerTargets.All)
            {
                if (!player.Valid) continue;
                var at = player.Position;
                // A new watch is anchored where the player is, so their first step doesn't drain
                // anything.
                if (!watches.TryGetValue(player, out var w))
                    watches[player] = w = new Watch { anchor = at };
                w.seen = frame;   // alive this frame: cleanup for a gone client is below

                // Example: 12 m from the anchor with radius 9, the anchor moves 3 m toward the
                // player and the clock loses 4.5 s.
                var flat = at - w.anchor; flat.y = 0f;
                float moved = flat.magnitude;
                if (moved > campRadius)
                {
                    float extra = moved - campRadius;
                    w.anchor += flat / moved * extra;
                    Drain(w, extra * drainPerMetre);
                }
                w.anchor.y = at.y;

                // Who's standing still: alive and not busy.
                bool campHeld = !held && player.Alive
                    && (player.IsLocal ? gm.State == GameState.Playing : !player.Owner.State.IsShielded);

                // When not held, Drain takes back a second per second instead of just pausing, and
                // kills go with it.
                if (campHeld) w.still = Mathf.Min(w.still + dt, StillCap);
                else Drain(w, dt);
                // Example: Delay 25 and warnLead 7 cap the clock at 17.5, just under the 18 s
                // warning point.
                if (gm.RunTime < firstMinute * 60f)
                    w.still = Mathf.Min(w.still, Delay - warnLead - 0.5f);

                // The 2 s margin below the warning point stops the flag from flickering while the
                // clock hovers there.
                if (w.still < Delay - warnLead - 2f) w.warned = false;   // left the area: the alarm can come again
                // Taken over every valid player, camping or not, for the roaming clock's boost.
                stillest = Mathf.Max(stillest, w.still);

                // Decayed before Untouched reads it, so this frame's rate reflects the decay.
                w.killHeat *= decay;
                if (Untouched(gm, player, w, at, dt, campHeld))
                {
                    // The warning is also held until the chase timer is within warnLead, so it
                    // doesn't come too early while waves are spaced out.
                    if (!w.chaseWarned && w.untouched >= UntouchedDelay - warnLead
                        && Time.time >= nextChaseAt - warnLead)
                    {
                        w.chaseWarned = true;
                        if (!toldChase && player.IsLocal)
                            DamagePopups.Spawn(at + Vector3.up * 4.6f,
                                "YOU THINK YOU'RE UNTOUCHABLE?", Red, 1.9f);
                        toldChase |= player.IsLocal;
                        Stingers.Play(StingerId.Whisper, 0.55f, 0.75f, AudioBus.Effects);
                    }
                    // Among players past the delay, the one untouched longest is chosen.
                    if (w.untouched >= UntouchedDelay && (chased == null || w.untouched > chased.untouched))
                    { chased = w; chasedTarget = player; }
                }
                // One relenting player is enough to drain ChasePressure fast and block new chases.
                relenting |= w.relenting;

                // The tithe: how much a camped spot still pays them.
                bool camping = w.kills >= campKillRate * w.still
                    && Healthy(player) && gm.RunTime >= firstMinute * 60f;
                // Only a qualifying, not-held camper pays the tithe. When either condition lapses
                // the tithe drops straight to 0.
                w.tithe = camping && campHeld
                    ? Mathf.Clamp01((w.still - Delay) / Mathf.Max(1f, titheRamp)) : 0f;

                // The tithe popup can come again only after the clock falls below Delay.
                if (w.still < Delay) w.tithed = false;
                else if (w.tithe > 0f && !w.tithed)
                {
                    w.tithed = true;
                    if (!toldTithe && player.IsLocal)
                        DamagePopups.Spawn(at + Vector3.up * 4.2f,
                            "KILLS HERE PAY LESS", Gold, 1.6f);
                    toldTithe |= player.IsLocal;
                }

                if (camping)
                {
                    // The same as the chase warning, against nextWaveAt.
                    if (!w.warned && w.still >= Delay - warnLead && Time.time >= nextWaveAt - warnLead)
                    {
                        w.warned = true;    // the warning comes before the first hunter
                        if (!toldWarning && player.IsLocal)
                            DamagePopups.Spawn(at + Vector3.up * 4.6f,
                                "YOU THINK YOU'RE SO STRONG?", Red, 1.9f);
                        toldWarning |= player.IsLocal;
                        Stingers.Play(StingerId.Whisper, 0.55f, 0.75f, AudioBus.Effects);
                    }
                    // Only campers past Delay qualify, and the stillest of them gets the wave.
                    if (w.still >= Delay && (worst == null || w.still > worst.still))
                    { worst = w; camperTarget = player; }
                }
            }

            // A player that's gone this frame loses its watch.
            gone.Clear();
            foreach (var kv in watches)
                if (kv.Value.seen != frame)
                    gone.Add(kv.Key);
            foreach (var p in gone) watches.Remove(p);
            return worst;
        }

        /// <summary>Health at least healthFloor of its max.</summary>
        bool Healthy(PlayerTarget t)
        {
            // A missing local health component counts as not healthy, which blocks both camping
            // and untouched.
            if (t.IsLocal)
            {
                var h = Player.Instance != null ? Player.Instance.Health : null;
                return h != null && h.Current >= h.Max * healthFloor;
            }
            return t.Owner.State.Health >= healthFloor;
        }


        // --- Untouched: taking nothing + killing a lot, wherever you are ---

        /// <summary>One player's untouched watch: health lost as a share of max wears
        /// off over untouchedWindow; losing hurtShare of it runs the clock back fast,
        /// losing relentShare resets it. Returns whether the player counts as
        /// untouched this frame.</summary>
        bool Untouched(GameManager gm, PlayerTarget t, Watch w,
                       Vector3 p, float dt, bool campHeld)
        {
            // Recorded here every frame. OnKilled and Tithe measure untouched reach from it.
            w.at = p;

            float health, lost;
            if (t.IsLocal)
            {
                var h = Player.Instance != null ? Player.Instance.Health : null;
                health = h != null ? h.Current : 0f;
                // Example: max 100 and a drop from 120 to 105 give 0.15 lost. Healing never
                // counts, and the first sample compares nothing.
                lost = w.lastHealth >= 0f && h != null
                    ? Mathf.Max(0f, w.lastHealth - health) / Mathf.Max(1f, h.Max) : 0f;
            }
            else
            {
                // Coop client: the owner's state carries the health.
                health = t.Owner.State.Health;
                lost = w.lastHealth >= 0f
                    ? Mathf.Max(0f, w.lastHealth - health) : 0f;
            }
            // Reset to −1 while dead, so health after reviving isn't compared with health before
            // dying.
            w.lastHealth = t.Alive ? health : -1f;
            // Lost health adds at once and drains linearly. Example: a 0.15 hit with a 60 s window
            // falls to 0.075 after 30 s.
            w.hurt = Mathf.Max(0f, w.hurt - hurtShare * dt / Mathf.Max(1f, untouchedWindow)) + lost;
            w.relenting = w.hurt >= relentShare;

            // Example: killHeat 15 is 1.5 kills/s, enough against the 1.2 default.
            bool enough = w.killHeat / KillHeatSeconds >= campKillRate;
            bool clean = campHeld && enough && !w.relenting && w.hurt < hurtShare && Healthy(t);
            // Relenting wipes the clock. Otherwise a clean frame adds time up to UntouchedCap, and
            // an unclean one runs it back, four times as fast once hurt reaches hurtShare.
            if (w.relenting) w.untouched = 0f;
            else if (clean) w.untouched = Mathf.Min(w.untouched + dt, UntouchedCap);
            else w.untouched = Mathf.Max(0f, w.untouched - dt * (w.hurt >= hurtShare ? 4f : 1f));

            bool early = gm.RunTime < firstMinute * 60f;
            // Early in the run the clock can't pass the tithe threshold, and godTithe is forced to
            // 0 below.
            if (early) w.untouched = Mathf.Min(w.untouched, untouchedTitheAt);
            // Same hysteresis as the camp warning: 2 s under the warning point.
            if (w.untouched < UntouchedDelay - warnLead - 2f) w.chaseWarned = false;

            w.godTithe = early ? 0f : Mathf.Clamp01(
                (w.untouched - untouchedTitheAt) / Mathf.Max(1f, untouchedTitheRamp));
            // True means this frame was clean, not that the delay has passed; the caller checks
            // the delay.
            return clean;
        }
        /// <summary>Take back this long standing still, and the kills with it in
        /// proportion.</summary>
        static void Drain(Watch w, float seconds)
        {
            // A non-positive amount does nothing. An empty clock also clears kills, so they can't
            // build up while the player isn't still.
            if (seconds <= 0f || w.still <= 0f) { if (w.still <= 0f) w.kills = 0f; return; }
            float had = w.still;
            w.still = Mathf.Max(0f, w.still - seconds);
            // Example: still 20 with 30 kills, drained 5 s, leaves still 15 and 22.5 kills.
            w.kills *= w.still / had;
        }

        void OnKilled(Enemy e)
        {
            if (e == null) return;
            if (readings.TryGetValue(e, out var r))
            {
                // A kill ends the reading; its damage feeds Dps only if it was for this same life.
                if (r.life == e.Life) Commit(r);
                readings.Remove(e);
            }

            // What you're killing is what earns it, not where you're standing.
            foreach (var kv in watches)
            {
                // Every watch gets the kill if it falls near its anchor, so one kill can count for
                // several players.
                var d = e.Position - kv.Value.anchor; d.y = 0f;
                if (d.sqrMagnitude < killReach * killReach)
                    kv.Value.kills = Mathf.Min(kv.Value.kills + 1f, campKillRate * StillCap * 3f);
                d = e.Position - kv.Value.at; d.y = 0f;
                if (d.sqrMagnitude < untouchedReach * untouchedReach)
                    kv.Value.killHeat = Mathf.Min(kv.Value.killHeat + 1f, campKillRate * KillHeatSeconds * 4f);
            }

            for (int i = 0; i < hunters.Count; i++)
            {
                var h = hunters[i];
                if (!h.dead && h.enemy == e && e.Life == h.life)
                {
                    // Slain removes the hunter from the list, so the loop stops here instead of
                    // going on over a changed list.
                    Slain(h, e.FeetPosition);
                    return;
                }
            }
        }

        /// <summary>Your damage to big targets, read into Dps.</summary>
        void OnDamage(Enemy e, float amount, Element element, CarrierType carrier)
        {
            // Readings are only kept on the host, matching Update.
            if (amount <= 0f || e == null || Coop.IsClient) return;

            // BigTarget is checked only when a reading starts, so a body keeps being read for that
            // life once it qualifies.
            if (!readings.TryGetValue(e, out var r) || r.life != e.Life)
            {
                if (!BigTarget(e)) return;
                readings[e] = r = new Reading { life = e.Life, last = Time.time };
            }
            float now = Time.time;
            // Clamped: a long gap between hits isn't uptime.
            r.active += Mathf.Min(now - r.last, 1f);
            r.last = now;
            r.dealt += amount;
            // Commits every 6 s of uptime and starts a new window, so a long fight updates Dps
            // several times.
            if (r.active >= 6f) Commit(r);
        }

        /// <summary>Bosses, the engaged camp's demi-boss, and elite hunters.</summary>
        bool BigTarget(Enemy e)
        {
            // Hunter bodies count only if they are elite; boss hunters already pass as bosses.
            if (e.IsBoss) return true;
            if (!e.IsElite) return false;
            var camp = DemiBossCamp.Engaged;
            if (camp != null && camp.Enemy == e) return true;
            foreach (var h in hunters)
                if (h.enemy == e) return true;
            return false;
        }

        void Commit(Reading r)
        {
            if (r.dealt > 0f)
            {
                // At least 1 s in the divisor. The first reading ever sets Dps directly.
                float dps = r.dealt / Mathf.Max(1f, r.active);
                Dps = Dps <= 0f ? dps : Mathf.Lerp(Dps, dps, dps > Dps ? dpsRise : dpsFall);
            }
            r.dealt = r.active = 0f;
        }

        /// <summary>
        /// Every 2 s, drops readings for dead, changed or 5 s idle bodies. Windows with at least 2
        /// s of uptime are committed first.
        /// </summary>
        void PruneReadings()
        {
            float now = Time.time;
            if (now < nextPrune) return;
            nextPrune = now + 2f;
            stale.Clear();
            foreach (var kv in readings)
                if (kv.Key == null || !kv.Key.IsAlive || kv.Key.Life != kv.Value.life || now - kv.Value.last > 5f)
                    stale.Add(kv.Key);
            foreach (var e in stale)
            {
                var r = readings[e];
                if (r.active >= 2f) Commit(r);
                readings.Remove(e);
            }
        }

        /// <summary>
        /// Only counts an enemy still bound as a hunter's live body.
        /// </summary>
        public static bool IsHunter(Enemy e)
        {
            var h = Instance;
            if (h == null || e == null) return false;
            foreach (var x in h.hunters)
                if (x.enemy == e && x.Body != null) return true;
            return false;
        }

        /// <summary>The nearest hunter within 45 m of the local player.</summary>
        public static Hunter Engaged
        {
            get
            {
                var h = Instance; var p = Player.Instance;
                if (h == null || p == null) return null;
                Hunter best = null; float bestD = 45f * 45f;
                foreach (var x in h.hunters)
                {
                    var body = x.Body;
                    if (body == null) continue;
                    float d = (body.Position - p.Position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = x; }
                }
                return best;
            }
        }

        // --- The tithe the rest of the game collects through ---

        /// <summary>What kills at a spot are worth, 0-1: the lowest of any camped
        /// spot's or untouched player's falloff that reaches it.</summary>
        public static float Tithe(Vector3 at)
        {
            var h = Instance;
            if (h == null) return 1f;
            float f = 1f;
            float reach2 = h.killReach * h.killReach;
            float untouchedReach2 = h.untouchedReach * h.untouchedReach;
            foreach (var w in h.watches.Values)
            {
                if (w.tithe > 0f)
                {
                    var d = at - w.anchor; d.y = 0f;
                    if (d.sqrMagnitude < reach2)
                        f = Mathf.Min(f, Mathf.Lerp(1f, h.titheFloor, w.tithe));
                }
                if (w.godTithe > 0f)
                {
                    var d = at - w.at; d.y = 0f;
                    if (d.sqrMagnitude < untouchedReach2)
                        f = Mathf.Min(f, Mathf.Lerp(1f, h.untouchedTitheFloor, w.godTithe));
                }
            }
            return f;
        }

        // --- The bodies ---

        /// <summary>Health sized to your measured damage: never below what it had.</summary>
        float Sized(float health, bool boss)
        {
            if (Dps <= 0f) return health;
            float seconds = (boss ? bossSeconds : demiSeconds)
                * Mathf.Min(maxSecondsGrowth, 1f + secondsPerWrath * Wrath);
            return Mathf.Max(health, Dps * seconds * Surge);
        }

        /// <summary>
        /// heat = Wrath + 2 × floor(Heat), with bosses at 3, 8 and 16. At least one place in the
        /// wave is left for a demi. Example: Wrath 4 and Heat 1.5 give 6, so one boss.
        /// </summary>
        int BossesIn(int size)
        {
            int heat = Wrath + 2 * Mathf.FloorToInt(Heat);
            int bosses = heat < 3 ? 0 : heat < 8 ? 1 : heat < 16 ? 2 : 3;
            return Mathf.Min(bosses, size - 1);
        }

        /// <summary>
        /// Camp waves ring the camper: bosses 24-34 m out, demis 20-30 m.
        /// </summary>
        void SendWave(PlayerTarget camper)
        {
            int size = WaveSize;
            int room = Mathf.Max(0, maxHunters - LiveCount);
            // A full or nearly full roster stokes every hunter already up, then fills what room is
            // left.
            bool stoked = room < size;
            if (stoked) Stoke(camper);
            // Example: size 5, room 3, BossesIn 2 and 1 boss already up (max 3) give 2 bosses and
            // 1 demi.
            int bosses = Mathf.Clamp(Mathf.Min(BossesIn(size), maxBosses - LiveBosses), 0, room);
            int demis = Mathf.Clamp(size - bosses, 0, room - bosses);
            var at = camper.Position;
            int spawned = 0;
            // Captured before spawning, since each spawn advances sent, so consecutive bosses
            // alternate models.
            int first = sent;
            for (int i = 0; i < bosses; i++)
                if (TryRing(at, 24f, 34f, out var spot)
                    && SpawnBoss(spot, BossModels[(first + i) % BossModels.Length], camper) != null)
                    spawned++;
            for (int i = 0; i < demis; i++)
                if (TryRing(at, 20f, 30f, out var spot) && SpawnDemi(spot, camper, false) != null)
                    spawned++;
            // A wave that placed nothing and stoked nothing retries in 3 s without adding
            // Pressure.
            if (spawned == 0 && !stoked)
            {
                nextWaveAt = Time.time + 3f;
                return;
            }
            nextWaveAt = Time.time + WaveGap;
            Pressure += 1f;
            // Sets the roam clock back so a roamer doesn't follow straight on a wave.
            roamClock = 0f;
            waves++;
            // The banner shows only once, the first time a camp wave marks the player as
            // remembered.
            if (!Remembered)
                StageDirector.Current?.ShowBanner("YOU THINK YOU'RE SO POWERFUL?", "Stand still, and they keep coming");
            Remembered = true;
            if (spawned > 0) Stingers.Play(StingerId.Boom, 0.7f, 0.6f, AudioBus.Effects);
            Stingers.Play(StingerId.Rumble, 0.6f, 0.8f, AudioBus.Effects);
            ThirdPersonCamera.Shake(spawned > 0 ? 0.3f : 0.18f);
        }

        /// <summary>
        /// Works like SendWave, but spawns close beside the point BatFlock.Lead gives for the
        /// target, using TryBeside. Only demi pursuers get the pursuer traits.
        /// </summary>
        void SendChase(PlayerTarget target)
        {
            int size = ChaseSize;
            int room = Mathf.Max(0, maxHunters - LiveCount);
            bool stoked = room < size;
            if (stoked) Stoke(target);
            int bosses = Mathf.Clamp(Mathf.Min(BossesIn(size), maxBosses - LiveBosses), 0, room);
            int demis = Mathf.Clamp(size - bosses, 0, room - bosses);
            var ahead = BatFlock.Lead(target, 1.5f);
            int spawned = 0;
            int first = sent;
            var dirt = new Color(0.16f, 0.13f, 0.1f);
            for (int i = 0; i < bosses; i++)
                if (TryBeside(ahead, 16f, 24f, out var spot)
                    && SpawnBoss(spot, BossModels[(first + i) % BossModels.Length], target) != null)
                    spawned++;
            for (int i = 0; i < demis; i++)
                if (TryBeside(ahead, 10f, 16f, out var spot) && SpawnDemi(spot, target, true) != null)
                {
                    // A dirt burst marks where each demi pursuer breaks out.
                    Fx.Burst(FxKind.Debris, spot + Vector3.up * 0.2f, dirt, 24, 5f, 0.2f, 0.7f, 1.5f);
                    spawned++;
                }
            if (spawned == 0 && !stoked)
            {
                nextChaseAt = Time.time + 3f;
                return;
            }
            nextChaseAt = Time.time + ChaseGap;
            ChasePressure += 1f;
            ChaseWaves++;
            roamClock = 0f;
            waves++;
            // Also marks the player as remembered, but without the banner.
            Remembered = true;
            if (spawned > 0) Stingers.Play(StingerId.Boom, 0.7f, 0.6f, AudioBus.Effects);
            Stingers.Play(StingerId.Rumble, 0.6f, 0.8f, AudioBus.Effects);
            ThirdPersonCamera.Shake(spawned > 0 ? 0.3f : 0.18f);
        }

        /// <summary>Heal and empower every hunter already up; any more than 30 m
        /// off burrows to the target.</summary>
        void Stoke(PlayerTarget camper)
        {
            // Skips hunters whose body is missing.
            foreach (var h in hunters)
            {
                var body = h.Body;
                if (body == null) continue;
                body.Heal(body.MaxHealth * stokeHeal);
                body.Empower(1f, strengthGrowth);
                Fx.Burst(FxKind.Spark, body.Position, h.color, 14, 4f, 0.18f, 0.6f, body.Radius);
                var d = body.Position - camper.Position; d.y = 0f;
                // Hunters still emerging are left where they are.
                if (d.sqrMagnitude > 30f * 30f && !body.IsEmerging)
                    Burrow(h, body, camper);
            }
        }

        /// <summary>
        /// Returns true only when a hunter spawned. Update uses that to reset or just delay the
        /// roam clock.
        /// </summary>
        bool SendRoamer()
        {
            var nav = CampaignNavigation.Current;
            if (nav == null) return false;
            // Bosses roam only from Wrath 3. Chance 0.05 × Wrath, capped at 0.45: Wrath 5 gives
            // 25%.
            bool boss = Wrath >= 3 && LiveBosses < maxBosses
                && random.NextDouble() < Mathf.Min(0.45f, 0.05f * Wrath);
            // Up to 8 tries for a floor cell along the horde's field that passes SpotOk, lies at
            // least 45 m from every player, and has ground under it.
            for (int i = 0; i < 8; i++)
            {
                if (!nav.TryFloorAlongField(roamMinCells, roamMaxCells, out var spot) || !SpotOk(spot)
                    || PlayerTargets.NearestDistance(spot) < 45f
                    || !World.TryGround(spot, spot.y + 1f, out var ground))
                    continue;
                spot.y = ground;
                // The new hunter faces whichever player is nearest its spot.
                var target = PlayerTargets.Nearest(spot);
                var hunter = boss
                    ? SpawnBoss(spot, BossModels[sent % BossModels.Length], target)
                    : SpawnDemi(spot, target, false);
                if (hunter != null)
                {
                    Stingers.Play(StingerId.Howl, 0.6f, 0.7f, AudioBus.Effects);
                    return true;
                }
            }
            return false;
        }

        Hunter SpawnDemi(Vector3 ground, PlayerTarget toward, bool pursuer = false)
        {
            var spawner = EnemySpawner.Instance;
            if (spawner == null) return null;
            // Seeded once, so the first demi hunter avoids names the camps already use.
            if (!namesSeeded)
            {
                namesSeeded = true;
                foreach (var camp in DemiBossCamp.All)
                    if (camp != null && camp.Boss != null)
                        usedNames.Add(camp.Boss.name.Split(' ')[0]);
            }
            if (usedModels.Count > 6) usedModels.Clear();

            DemiTrait[] traits = null;
            if (pursuer)
            {
                pursuerTraits[0] = PursuerLeads[random.Next(PursuerLeads.Length)];
                pursuerTraits[1] = DemiTrait.Swift;
                traits = pursuerTraits;
            }
            // The seed offset 100 + sent gives each hunter its own draw, and Wrath / 6 is passed
            // as an extra tier.
            var demi = DemiBoss.Generate(Stage, random, usedModels, usedNames, 100 + sent, Wrath / 6, traits);
            var def = demi.definition;
            // Scaling is applied before Reuse, which copies these numbers onto a pooled
            // definition.
            def.health *= (1f + demiHealthPerWrath * Wrath) * Surge;
            def.damage *= DamageMult;
            def.scale *= Mathf.Min(maxGrow, 1f + growPerWrath * Wrath);
            def.xp *= xpShare;
            demi.definition = def = Reuse(def);

            var enemy = spawner.Spawn(def, ground, true, false);
            if (enemy == null) return null;
            // Hunters drop no equipment or normal loot; their pay comes only through Slain.
            enemy.EquipmentNoReward = true;
            enemy.NoLoot = true;
            enemy.ReachUp = hunterReachUp;
            // Sized only raises health above what the definition already gives.
            enemy.SetMaxHealth(Sized(enemy.MaxHealth, false));

            // Parented to this object, so the fighter's GameObject goes with it.
            var go = new GameObject("Hubris Hunter (" + demi.name + ")");
            go.transform.SetParent(transform, false);
            var fighter = DemiBossFighter.Attach(go, demi, Stage);
            fighter.Quiet = true;
            fighter.Pursuer = pursuer;
            fighter.Bind(enemy);

            // sent++ gives the hunter its id and advances the counter for the next.
            var hunter = new Hunter
            {
                id = sent++, name = demi.name, title = demi.title + "  ·  " + demi.TraitLine,
                color = demi.color, boss = false, pursuer = pursuer, demi = demi, fighter = fighter,
                definition = def, enemy = enemy, life = enemy.Life, maxHealth = enemy.MaxHealth
            };
            hunters.Add(hunter);
            Face(enemy, toward);
            // Called after the hunter is registered and faced.
            fighter.Wake(null);
            return hunter;
        }

        /// <summary>
        /// Bosses are built from a warden of the chosen model, renamed by Wrath tier and scaled
        /// like demis, but with no DemiBossFighter; their behaviour comes from the BossFight set
        /// below.
        /// </summary>
        Hunter SpawnBoss(Vector3 ground, EnemyModel model, PlayerTarget toward)
        {
            var spawner = EnemySpawner.Instance;
            if (spawner == null) return null;
            // Example: Wrath 13 passes thresholds 6 and 12 but not 20, giving word 2.
            int word = 0;
            while (word + 1 < BossWordAt.Length && Wrath >= BossWordAt[word + 1]) word++;

            var warden = CampaignDefinition.Warden(model);
            int key = (int)model * 10 + word;
            if (!bossDefs.TryGetValue(key, out var def))
            {
                // Strips a leading "The " so the tier word sits inside the name, not after a
                // second article.
                string baseName = warden.name.StartsWith("The ") ? warden.name.Substring(4) : warden.name;
                def = new EnemyDefinition
                {
                    name = "The " + BossWords[word] + " " + baseName, model = model,
                    scale = warden.scale, speed = warden.speed, spawnWeight = 0f
                };
                bossDefs[key] = def;
            }
            // Rewritten each spawn, since the definition is shared by every boss of this key.
            def.health = warden.health * (1f + bossHealthPerWrath * Wrath) * Surge;
            def.damage = warden.damage * DamageMult;
            def.xp = warden.xp * xpShare;

            // TrackHunters passes the same pair of flags, chosen by h.boss, when it respawns a
            // body.
            var enemy = spawner.Spawn(def, ground, false, true);
            if (enemy == null) return null;
            enemy.IsWarden = true;
            enemy.EquipmentNoReward = true;
            enemy.NoLoot = true;
            enemy.ReachUp = hunterReachUp;
            enemy.SetMaxHealth(Sized(enemy.MaxHealth, true));
            // QuietFight sets Quiet on the fight before it starts.
            enemy.BeginFight(QuietFight(model));

            var hunter = new Hunter
            {
                id = sent++, name = def.name, title = "Boss", color = BossPurple, boss = true,
                definition = def, enemy = enemy, life = enemy.Life, maxHealth = enemy.MaxHealth
            };
            hunters.Add(hunter);
            Face(enemy, toward);
            Fx.Burst(FxKind.Puff, enemy.FeetPosition + Vector3.up * 0.3f, BossPurple, 30, 6f, 0.6f, 1f, enemy.Radius);
            return hunter;
        }

        /// <summary>
        /// Gaoler gets a GaolerFight; any other model gets a GatehoundFight.
        /// </summary>
        static BossFight QuietFight(EnemyModel model)
        {
            BossFight fight = model == EnemyModel.Gaoler ? (BossFight)new GaolerFight() : new GatehoundFight();
            fight.Quiet = true;
            return fight;
        }

        /// <summary>A spare definition of the same model, given the fresh one's numbers.</summary>
        EnemyDefinition Reuse(EnemyDefinition fresh)
        {
            if (!spareDefs.TryGetValue(fresh.model, out var stack) || stack.Count == 0) return fresh;
            var def = stack.Pop();
            def.name = fresh.name;
            def.scale = fresh.scale;
            def.health = fresh.health;
            def.speed = fresh.speed;
            def.damage = fresh.damage;
            def.xp = fresh.xp;
            def.flying = fresh.flying;
            def.spawnWeight = 0f;
            return def;
        }

        /// <summary>
        /// Offsets under 0.1 m (squared 0.01) are skipped, since LookRotation has no direction to
        /// use.
        /// </summary>
        static void Face(Enemy e, PlayerTarget toward)
        {
            if (toward == null || !toward.Valid) return;
            var d = toward.Position - e.transform.position;
            d.y = 0f;
            if (d.sqrMagnitude > 0.01f)
                e.transform.rotation = Quaternion.LookRotation(d);
        }

        /// <summary>A hunter whose body has gone for 15 s comes back along the
        /// horde's paths near the nearest player.</summary>
        void TrackHunters()
        {
            // The first frame a body is missing only stamps lostAt and unbinds the fighter. 15 s
            // later the body is rebuilt from the saved definition near the players.
            float now = Time.time;
            for (int i = 0; i < hunters.Count; i++)
            {
                var h = hunters[i];
                if (h.dead || h.Body != null) continue;
                if (h.lostAt < 0f)
                {
                    h.lostAt = now;
                    if (h.fighter != null) h.fighter.Unbind();
                    continue;
                }
                if (now - h.lostAt < 15f) continue;

                // Picks the player nearest the local player, which is the local player when valid.
                var near = PlayerTargets.Nearest(PlayerTargets.Local.Position);
                if (!TryTrail(near.Position, out var spot))
                {
                    // Backdates lostAt by 10 s, so the 15 s check passes again 5 s later.
                    h.lostAt = now - 10f;   // try again in 5 s
                    continue;
                }
                var spawner = EnemySpawner.Instance;
                // With no spawner, the rest of the list waits for a later frame.
                if (spawner == null) return;
                var body = spawner.Spawn(h.definition, spot, !h.boss, h.boss);
                if (body == null) continue;
                body.EquipmentNoReward = true;
                body.NoLoot = true;
                body.ReachUp = hunterReachUp;
                body.SetMaxHealth(Mathf.Max(body.MaxHealth, h.maxHealth));
                if (h.boss)
                {
                    body.IsWarden = true;
                    body.BeginFight(QuietFight(h.definition.model));
                }
                h.enemy = body;
                h.life = body.Life;
                // Clears the lost state and progress tracking, so Unstick judges the new body from
                // scratch.
                h.lostAt = -1f;
                h.closest = float.MaxValue;
                h.stuckFor = 0f;
                Face(body, near);
                if (h.fighter != null)
                {
                    h.fighter.Bind(body);
                    h.fighter.Wake(null);
                }
            }
        }

        /// <summary>Twice a second: a hunter that isn't closing on the nearest
        /// player for stuckSeconds burrows out beside them.</summary>
        void Unstick()
        {
            float now = Time.time;
            if (now < nextStuckLook) return;
            nextStuckLook = now + 0.5f;
            foreach (var h in hunters)
            {
                var body = h.Body;
                if (body == null) continue;
                // The step is taken before the skips, so lastSpot stays current even on looks that
                // are skipped.
                var step = body.Position - h.lastSpot; step.y = 0f;
                h.lastSpot = body.Position;
                if (body.IsEmerging || body.IsStunned || body.IsHurled || body.Dormant) continue;

                var target = PlayerTargets.Nearest(body.Position);
                if (target == null || !target.Valid) continue;
                // Compares against where the target stands, within 60 m below, so a player up high
                // is judged by the floor under them.
                var standing = World.Standing(target.Position, 60f);
                float rise = Mathf.Abs(standing.y - 1f - body.FeetPosition.y);
                var d = standing - body.Position; d.y = 0f;
                float dist = d.magnitude;
                // Close enough is radius + 12 m for bosses or + 4 m for demis, within 3.5 m of
                // height. Otherwise it must beat its best distance by 1.5 m.
                if ((dist < body.Radius + (h.boss ? 12f : 4f) && rise < 3.5f) || dist < h.closest - 1.5f)
                {
                    h.closest = dist;
                    h.stuckFor = 0f;
                    continue;
                }

                // Walking means covering more than 17.5% of what full speed covers in the 0.5 s
                // between looks. Example: Speed 6 covers 3 m, so over 0.525 m.
                bool moving = step.magnitude > body.Speed * 0.5f * 0.5f * 0.35f;
                // A target still for 5 s or more gets no benefit of the doubt: walking hunters
                // that aren't closing still count as stuck.
                bool camped = watches.TryGetValue(target, out var w) && w.still >= 5f;
                // A pursuer only gets that benefit within 30 m; farther off, walking doesn't save
                // it.
                if (moving && !camped && (!h.pursuer || dist <= 30f))
                {
                    h.closest = dist;
                    h.stuckFor = 0f;
                    continue;
                }
                h.stuckFor += 0.5f;
                // A failed burrow sets stuckFor to stuckSeconds − 2, so it tries again 2 s (four
                // looks) later.
                if (h.stuckFor >= stuckSeconds && !Burrow(h, body, target))
                    h.stuckFor = stuckSeconds - 2f;
            }
        }

        bool Burrow(Hunter h, Enemy e, PlayerTarget t)
        {
            // Pursuers come up at the point BatFlock.Lead gives for the target; others beside the
            // target.
            var from = h.pursuer ? BatFlock.Lead(t, 1.5f) : t.Position;
            if (!TryBeside(from, resurfaceMin + e.Radius, resurfaceMax + e.Radius, out var spot)) return false;
            var dirt = new Color(0.16f, 0.13f, 0.1f);
            Fx.Burst(FxKind.Debris, e.FeetPosition + Vector3.up * 0.2f, dirt, 24, 5f, 0.2f, 0.7f, e.Radius);
            e.Resurface(spot);
            Fx.Burst(FxKind.Debris, spot + Vector3.up * 0.2f, dirt, 24, 5f, 0.2f, 0.7f, e.Radius);
            Fx.Burst(FxKind.Puff, spot + Vector3.up * 0.3f, h.color, 18, 4f, 0.5f, 0.8f, e.Radius);
            Stingers.PlayAt(StingerId.Rumble, spot, 0.55f, 50f, 0.8f, AudioBus.Effects);
            Face(e, t);
            // Resets progress so the hunter gets a fresh stuckSeconds after coming up.
            h.closest = float.MaxValue;
            h.stuckFor = 0f;
            h.lastSpot = e.Position;
            return true;
        }

        /// <summary>
        /// Only demi hunters have fighters. Each one's distance is measured to the local player,
        /// even when it is chasing someone else.
        /// </summary>
        void FightHunters()
        {
            var player = Player.Instance;
            foreach (var h in hunters)
            {
                if (h.dead || h.fighter == null) continue;
                var body = h.Body;
                if (body == null || body.IsEmerging) continue;
                var d = player.Position - body.Position; d.y = 0f;
                h.fighter.Tick(player, d.magnitude);
            }
        }

        /// <summary>
        /// Marks and removes the hunter first, so LiveCount below already leaves it out.
        /// </summary>
        void Slain(Hunter h, Vector3 feet)
        {
            h.dead = true;
            h.enemy = null;
            hunters.Remove(h);
            SlainCount++;
            // The odds use Wrath before this kill adds to it.
            float chance = (h.boss ? bossChestChance : chestChance) / (1f + chestFalloffPerWrath * Wrath);
            bool chest = random.NextDouble() < chance;
            Wrath += h.boss ? 2 : 1;
            if (h.fighter != null)
            {
                h.fighter.Died(feet);
                // The fighter object lingers 8 s after Died so its death can play out.
                Destroy(h.fighter.gameObject, 8f);
            }
            // Only demi definitions are pooled; boss definitions stay in bossDefs.
            if (!h.boss)
            {
                if (!spareDefs.TryGetValue(h.definition.model, out var stack))
                    spareDefs[h.definition.model] = stack = new Stack<EnemyDefinition>();
                stack.Push(h.definition);
            }
            var economy = RunEconomy.Instance;
            if (economy != null)
            {
                // Pay is scaled by the tithe at the corpse, so killing a hunter on a camped spot
                // pays less as well.
                economy.HunterComplete(h.id.ToString(), h.boss ? cashShare * 2f : cashShare, Tithe(feet));
                if (chest) economy.DropChest(feet, true, true);
            }
            // If this was the last one up, a player still camping gets the next wave within
            // clearedBreather seconds.
            if (LiveCount == 0)
                nextWaveAt = Mathf.Min(nextWaveAt, Time.time + clearedBreather);
            Stingers.Play(StingerId.Boom, 0.6f, 1.1f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.25f);
        }

        /// <summary>
        /// Rejects spots out of bounds, out of reach, in the boss area, in liquid, or within 18 m
        /// (flat) of any demi-boss camp.
        /// </summary>
        static bool SpotOk(Vector3 p)
        {
            if (!World.InBounds(p, 2f)) return false;
            var stage = StageDirector.Current;
            if (stage != null && (!stage.IsAccessible(p) || stage.IsBossArea(p))) return false;
            if (Liquids.Sample(p).InLiquid) return false;
            foreach (var camp in DemiBossCamp.All)
            {
                if (camp == null) continue;
                float dx = p.x - camp.Center.x;
                float dz = p.z - camp.Center.z;
                if (dx * dx + dz * dz < 18f * 18f) return false;
            }
            return true;
        }

        /// <summary>
        /// Up to 16 random points in the ring around where the centre stands, each needing SpotOk,
        /// a reachable cell and ground from the floor height. After that it falls back to a field
        /// cell at min/3 to max/3 cells (24-34 m gives 8 to 11).
        /// </summary>
        static bool TryRing(Vector3 centre, float min, float max, out Vector3 point)
        {
            var standing = World.Standing(centre, 60f);
            float floor = standing.y - 1f;
            var nav = CampaignNavigation.Current;
            for (int i = 0; i < 16; i++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                var p = standing + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(min, max);
                if (!SpotOk(p)) continue;
                if (nav != null && !nav.Reachable(p)) continue;
                if (World.TryGround(p, floor, out var y))
                {
                    point = new Vector3(p.x, y, p.z);
                    return true;
                }
            }
            if (nav != null && nav.TryFloorAlongField(Mathf.RoundToInt(min / 3f), Mathf.RoundToInt(max / 3f), out var field)
                && SpotOk(field))
            {
                point = field;
                return true;
            }
            point = default;
            return false;
        }

        /// <summary>A spot on the same level in plain sight of the centre, else TryRing.</summary>
        static bool TryBeside(Vector3 at, float min, float max, out Vector3 point)
        {
            var standing = World.Standing(at, 60f);
            float floor = standing.y - 1f;
            for (int i = 0; i < 12; i++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                var p = standing + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(min, max);
                if (SpotOk(p) && World.TryGround(p, floor, out var y) && Mathf.Abs(y - floor) <= 1.5f
                    && !Physics.Linecast(standing + Vector3.up * 0.2f, new Vector3(p.x, y + 1.2f, p.z),
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    point = new Vector3(p.x, y, p.z);
                    return true;
                }
            }
            return TryRing(at, min, max, out point);
        }

        /// <summary>
        /// The field search doesn't use near: up to 8 tries at 13-18 cells. Only the TryRing
        /// fallback, 40-55 m, is placed round near.
        /// </summary>
        static bool TryTrail(Vector3 near, out Vector3 point)
        {
            var nav = CampaignNavigation.Current;
            for (int i = 0; i < 8; i++)
            {
                if (nav != null && nav.TryFloorAlongField(13, 18, out var spot) && SpotOk(spot))
                {
                    point = spot;
                    return true;
                }
            }
            return TryRing(near, 40f, 55f, out point);
        }

        /// <summary>
        /// Host only. Sends a wave at the local player at once, and SendWave sets the next wave
        /// time itself.
        /// </summary>
        public void Provoke()
        {
            if (Coop.IsClient) return;
            nextWaveAt = 0f;
            SendWave(PlayerTargets.Local);
        }

        /// <summary>
        /// Host only; the chase counterpart of Provoke.
        /// </summary>
        public void ProvokeChase()
        {
            if (Coop.IsClient) return;
            nextChaseAt = 0f;
            SendChase(PlayerTargets.Local);
        }

        /// <summary>
        /// Wrath never goes below 0, and any change, even by zero, marks the player as remembered.
        /// </summary>
        public void AddWrath(int amount)
        {
            Wrath = Mathf.Max(0, Wrath + amount);
            Remembered = true;
        }

        /// <summary>
        /// A two-line readout of the local watch's clocks. The kills figure shows the count against
        /// the campKillRate × still bar it must reach.
        /// </summary>
        public string WatchLine
        {
            get
            {
                if (!watches.TryGetValue(PlayerTargets.Local, out var w)) return "not watching";
                return string.Format(
                    "still {0:0}/{1:0}s · kills {2:0}/{3:0} · pay {4:0}% · next wave {5:0}s ({6}, ×{7:0.00}) · pressure {8:0.0} · roam {9:0}/{10:0}s · dps {11:0}",
                    w.still, Delay, w.kills, campKillRate * w.still, Tithe(w.at) * 100f,
                    Mathf.Max(0f, nextWaveAt - Time.time), WaveSize, Surge, Pressure, roamClock, RoamGap, Dps)
                    + string.Format(
                    "\nuntouched {0:0}/{1:0}s · hurt {2:0}%/{3:0}% · kills {4:0.0}/s · next chase {5:0}s ({6}) · chase {7:0.0}",
                    w.untouched, UntouchedDelay, w.hurt * 100f, hurtShare * 100f, w.killHeat / KillHeatSeconds,
                    Mathf.Max(0f, nextChaseAt - Time.time), ChaseSize, ChasePressure);
            }
        }
    }
}
