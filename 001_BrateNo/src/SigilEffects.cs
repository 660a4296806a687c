/*
 * Counts the sigils the player has taken for each StatType and turns counts of 3 and 6 into
 * passive effects. Awake sets the static Instance and picks up the Player and PlayerStats. Start
 * subscribes to the sigil, damage, overheal, level-up and kill events and back-fills the counts,
 * and OnDestroy undoes this. Static readers and OnHit let combat code query effects without a
 * reference, and return neutral values (1, 0, false or an unchanged amount) when no instance
 * exists. Update drives the timed effects while the game is playing: extra regen after kills,
 * Momentum, the shield-break shove and the landing shockwave.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The effects of the sigil stacks, one set per <see cref="StatType"/>.
    /// A stat's first effect switches on at <see cref="FirstBreak"/> stacks,
    /// its second at <see cref="SecondBreak"/>.
    /// </summary>
    public class SigilEffects : MonoBehaviour
    {
        // --- Copper Ox (MaxHealth) ---------------------------------------
        public const int FirstBreak = 3;
        /// <summary>
        /// The tier thresholds.
        /// </summary>
        public const int SecondBreak = 6;
        /// <summary>
        /// Radius and push of the shove when the shield breaks at MaxHealth 6. The shove deals no
        /// damage.
        /// </summary>
        public const float OxShieldPulseRadius = 4f;
        public const float OxShieldPulsePush = 10f;

        // --- Death Shroud (HealthRegen) ----------------------------------
        public const float LeechKillWindow = 3f;
        /// <summary>
        /// The kill heal at HealthRegen 6 is 1% of max HP, at most once per 0.5 s.
        /// </summary>
        public const float LeechKillHeal = 0.01f;
        public const float LeechKillHealCooldown = 0.5f;
        /// <summary>
        /// Retaliation damage per point of useful Armor, scaled by the Damage stat.
        /// </summary>
        public const float IronRetaliationPerArmor = 1.5f;
        /// <summary>
        /// At Armor 6, an attacker that survives the retaliation is slowed by this amount for
        /// IronSlowSeconds.
        /// </summary>
        public const float IronSlow = 0.3f;
        public const float IronSlowSeconds = 2f;

        // --- Bronze Hare (MoveSpeed) -------------------------------------
        public const float HareMinSpeed = 4f;
        /// <summary>
        /// Momentum grows by 0.05 per second while running, up to 0.20, and decays by 0.10 per
        /// second otherwise. From zero it fills in 4 s and drains in 2 s.
        /// </summary>
        public const float HareGainPerSecond = 0.05f;
        public const float HareMax = 0.20f;
        public const float HareDecayPerSecond = 0.10f;

        // --- Crimson Maw (Damage) ----------------------------------------
        public const int WrathEvery = 5;
        /// <summary>
        /// Every fifth counted hit is multiplied by 1.5.
        /// </summary>
        public const float WrathBonus = 0.5f;

        // --- Gilt Wing (AttackSpeed) -------------------------------------
        public const float FrenzyAbilityHalf = 0.5f;
        public const float FrenzyAbilityFloor = 0.4f;

        // --- Venom Howl (Area) -------------------------------------------
        public const float MawSpread = 0.30f;

        // --- Glass Cloak (ProjectileSpeed) -------------------------------
        public const float GaleRange = 1.30f;
        public const float GaleTurnDegrees = 220f;
        public const float GaleSeek = 7f;

        // --- Falcon's Eye (PickupRange) ----------------------------------
        public const float HungerPull = 1.60f;

        // --- Rook's Memory (XpGain) --------------------------------------
        public const float MemoryHeal = 0.10f;

        // --- Raven's Gift (Luck) -----------------------------------------
        public const float RavenDuration = 1.10f;
        /// <summary>
        /// The chance per ReactionTwice read at Luck 6.
        /// </summary>
        public const float RavenTwice = 0.25f;

        // --- Bat Sight (ExtraJumps) --------------------------------------
        public const float BatMinAir = 0.35f;
        /// <summary>
        /// Landing shockwave after at least BatMinAir seconds airborne. BatDamage is scaled by the
        /// Damage stat.
        /// </summary>
        public const float BatRadius = 2.5f;
        public const float BatDamage = 10f;
        public const float BatPush = 8f;

        /// <summary>
        /// Indexed by (int)StatType, so the enum's values must run from 0 to its count minus 1.
        /// </summary>
        readonly int[] stacks = new int[System.Enum.GetValues(typeof(StatType)).Length];

        public static SigilEffects Instance { get; private set; }
        /// <summary>
        /// Returns 0 when no instance exists.
        /// </summary>
        public static int Stacks(StatType s) { return Instance != null ? Instance.stacks[(int)s] : 0; }

        /// <summary>One tier's effect line, for the pick panel. Null when that
        /// tier has no effect for the stat.</summary>
        public static string Describe(StatType s, int tier)
        {
            // Any tier other than 1 gives the second-break line. Returns null for PickupRange,
            // XpGain and ExtraJumps at the late tier, and for stats with no case.
            bool late = tier != 1;
            switch (s)
            {
                case StatType.MaxHealth:
                    return late ? "a breaking shield shoves everything back" : "healing past full becomes a shield";
                case StatType.HealthRegen:
                    return late ? string.Format("kills heal {0:0}% of max HP", LeechKillHeal * 100f)
                                : string.Format("regen doubles for {0:0} s after a kill", LeechKillWindow);
                case StatType.Armor:
                    return late ? string.Format("that backlash also slows them {0:0}%", IronSlow * 100f)
                                : "attackers take damage from your Armor";
                case StatType.MoveSpeed:
                    return late ? "trails lay twice as thick at full Momentum"
                                : string.Format("running builds Momentum, up to +{0:0}% damage", HareMax * 100f);
                case StatType.Damage:
                    return late ? "empowered hits apply their status twice"
                                : string.Format("every {0}th hit deals +{1:0}%", WrathEvery, WrathBonus * 100f);
                case StatType.AttackSpeed:
                    return late ? string.Format("attack speed speeds your ability at full rate, down to {0:0}%", FrenzyAbilityFloor * 100f)
                                : "attack speed also speeds your ability, at half rate";
                case StatType.Area:
                    return late ? "clouds of one kind merge into one"
                                : "status clouds spread as they linger";
                case StatType.ProjectileCount:
                    return late ? "carriers get +1 pierce, bounce or hit"
                                : "+1 to your summon and carrier caps";
                case StatType.ProjectileSpeed:
                    // GaleRange of 1.30 reads as 30%.
                    return late ? "projectiles home in on targets" : string.Format("projectiles fly {0:0}% further", (GaleRange - 1f) * 100f);
                case StatType.CritChance:
                    return late ? "crits set reactions off through their cooldown" : "crits apply their status twice";
                case StatType.PickupRange:
                    return late ? null : string.Format("pickups fly in {0:0}% faster", (HungerPull - 1f) * 100f);
                case StatType.XpGain:
                    return late ? null : string.Format("level-ups heal {0:0}%", MemoryHeal * 100f);
                case StatType.Luck:
                    return late ? string.Format("reactions go off twice {0:0}% of the time", RavenTwice * 100f)
                                : string.Format("statuses last {0:0}% longer", (RavenDuration - 1f) * 100f);
                case StatType.ExtraJumps:
                    return late ? null : "landing from a jump sends out a shockwave";
            }
            return null;
        }

        /// <summary>
        /// False when no instance exists, so every reader built on it falls back to its neutral
        /// value.
        /// </summary>
        static bool At(StatType s, int n) { return Instance != null && Instance.stacks[(int)s] >= n; }

        // --- Readers -----------------------------------------------------

        /// <summary>Hare at 6: trails thicken at full Momentum.</summary>
        public static bool TrailBoost { get { return At(StatType.MoveSpeed, SecondBreak) && Instance.momentum >= 0.199f; } }

        /// <summary>Gale. Extra summon and carrier cap.</summary>
        public static int CarrierCapBonus { get { return (At(StatType.ProjectileCount, FirstBreak) ? 1 : 0) + Capstones.SwarmCapBonus; } }

        /// <summary>Gale at 6. One more pierce, bounce or hit.</summary>
        public static int CarrierHitBonus { get { return At(StatType.ProjectileCount, SecondBreak) ? 1 : 0; } }

        /// <summary>Glass Cloak. Projectile range multiplier.</summary>
        public static float ProjectileRange { get { return At(StatType.ProjectileSpeed, FirstBreak) ? GaleRange : 1f; } }

        /// <summary>Glass Cloak at 6. Homing projectiles.</summary>
        public static bool ProjectilesHome { get { return At(StatType.ProjectileSpeed, SecondBreak); } }

        /// <summary>Venom Howl. Status clouds spread as they linger.</summary>
        public static bool CloudsSpread { get { return At(StatType.Area, FirstBreak); } }

        /// <summary>Venom Howl at 6. Clouds of one kind merge.</summary>
        public static bool CloudsMerge { get { return At(StatType.Area, SecondBreak); } }

        /// <summary>Falcon's Eye. Faster pickup pull.</summary>
        public static float PickupPull { get { return At(StatType.PickupRange, FirstBreak) ? HungerPull : 1f; } }

        /// <summary>Raven's Gift. Statuses hang on longer.</summary>
        public static float StatusDuration { get { return At(StatType.Luck, FirstBreak) ? RavenDuration : 1f; } }

        /// <summary>Raven's Gift at 6. Reactions sometimes go off twice.</summary>
        public static bool ReactionTwice { get { return At(StatType.Luck, SecondBreak) && Random.value < RavenTwice; } }

        /// <summary>Crits set reactions off through their cooldown.</summary>
        public static bool CritsIgnoreCooldown { get { return At(StatType.CritChance, SecondBreak); } }

        /// <summary>Gilt Wing. Attack speed also speeds the player's ability,
        /// at half rate from 3 stacks and at full rate from 6.</summary>
        public static float AbilitySpeed(PlayerStats s)
        {
            // Returns 1 with no stats or below 3 AttackSpeed stacks.
            if (s == null || !At(StatType.AttackSpeed, FirstBreak)) return 1f;
            float k = At(StatType.AttackSpeed, SecondBreak) ? 1f : FrenzyAbilityHalf;
            // For example, an AttackSpeed stat of 1.4 gives 1.2 at 3 stacks and 1.4 at 6. A stat
            // of 0 at 6 stacks would give 0, which the clamp raises to 0.1.
            return Mathf.Max(0.1f, 1f + (s.Get(StatType.AttackSpeed) - 1f) * k);
        }

        /// <summary>Crimson Maw. Every fifth hit, and every crit at the Swap.</summary>
        public static int OnHit(ref float amount, bool crit)
        {
            var me = Instance;
            if (me == null) return 1;
            int hits = 1;
            // wrathHits advances only at Damage 3 or more, and resets on every fifth hit.
            if (me.stacks[(int)StatType.Damage] >= FirstBreak)
            {
                if (++me.wrathHits >= WrathEvery)
                {
                    me.wrathHits = 0;
                    amount *= 1f + WrathBonus;
                    // At Damage 6, the boosted hit also applies twice.
                    if (me.stacks[(int)StatType.Damage] >= SecondBreak) hits = 2;
                }
            }
            // A crit at CritChance 3 or more applies twice, independent of the wrath count.
            if (crit && me.stacks[(int)StatType.CritChance] >= FirstBreak) hits = 2;
            return hits;
        }

        Player player;
        PlayerStats stats;
        float momentum;
        /// <summary>
        /// leechUntil is the end of the post-kill regen window. leechReady is the earliest time of
        /// the next kill heal.
        /// </summary>
        float leechUntil;
        float leechReady;
        float airTime;
        /// <summary>
        /// The previous frame's shield state, used to detect the frame the shield breaks.
        /// </summary>
        bool hadShield;
        int wrathHits;
        /// <summary>
        /// Starts true so the first grounded frame is not read as a landing.
        /// </summary>
        bool wasGrounded = true;

        void Awake()
        {
            // The latest Awake wins Instance. OnDestroy clears it only if it still points here.
            Instance = this;
            player = GetComponent<Player>();
            stats = GetComponent<PlayerStats>();
        }

        void Start()
        {
            // Each handler added here is removed in OnDestroy.
            stats.SigilTaken += OnSigil;
            player.Health.DamagedBy += OnDamaged;
            player.Health.Overhealed += OnOverheal;
            player.Experience.LevelledUp += OnLevel;
            Enemy.Killed += OnKill;

            // Back-fill the counts of sigils taken before this component started.
            for (int i = 0; i < stacks.Length; i++) stacks[i] = stats.SigilCount((StatType)i);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Enemy.Killed -= OnKill;
            if (stats != null) stats.SigilTaken -= OnSigil;
            var p = player;
            if (p != null)
            {
                if (p.Health != null) { p.Health.DamagedBy -= OnDamaged; p.Health.Overhealed -= OnOverheal; }
                if (p.Experience != null) p.Experience.LevelledUp -= OnLevel;
            }
            // Update writes Momentum into DynamicDamageBonus, so it is zeroed when this component
            // goes away.
            if (stats != null) stats.DynamicDamageBonus = 0f;
        }

        void OnSigil(StatType stat)
        {
            // The popup fires only on exactly reaching 3 or 6, not on later stacks.
            int n = ++stacks[(int)stat];
            if (n == FirstBreak || n == SecondBreak)
                DamagePopups.Spawn(transform.position + Vector3.up * 2.4f,
                    n == FirstBreak ? "SIGIL AWAKENS" : "SIGIL ASCENDS",
                    new Color(0.85f, 0.6f, 1f), GaleRange);
        }

        void OnKill(Enemy e)
        {
            // Each kill restarts a 3-second window during which Update adds a second helping of
            // regen.
            if (stacks[(int)StatType.HealthRegen] >= FirstBreak) leechUntil = Time.time + LeechKillWindow;
            if (stacks[(int)StatType.HealthRegen] >= SecondBreak && Time.time >= leechReady)
            {
                leechReady = Time.time + LeechKillHealCooldown;
                // The kill heal is limited to once per LeechKillHealCooldown, however many enemies
                // die at once.
                player.Health.Heal(player.Health.Max * LeechKillHeal, false, true);
            }
        }

        void OnDamaged(float dealt, Enemy attacker)
        {
            // Retaliation needs a living attacker and at least 3 Armor stacks. Armor is first
            // passed through PlayerHealth.UsefulArmor.
            if (attacker == null || !attacker.IsAlive || stacks[(int)StatType.Armor] < FirstBreak) return;
            float armor = PlayerHealth.UsefulArmor(stats.Get(StatType.Armor));
            if (armor <= 0f) return;
            using (ElementContext.Quiet())
                attacker.TakeDamage(armor * IronRetaliationPerArmor * stats.Get(StatType.Damage),
                    false, Vector3.zero, EquipmentDamage.Equipment);
            if (stacks[(int)StatType.Armor] >= SecondBreak && attacker.IsAlive) attacker.Slow(IronSlow, IronSlowSeconds);
        }

        void OnOverheal(float excess)
        {
            // Converts the healing beyond full into shield once MaxHealth reaches 3.
            if (stacks[(int)StatType.MaxHealth] < FirstBreak) return;
            // Ox overheal does nothing while Medical Tape is owned: it turns excess healing into a shield itself.
            if (EquipmentCombat.Has(EquipmentId.MedicalTape)) return;
            EquipmentCombat.Inventory?.AddShield(excess);
        }

        void OnLevel(int level)
        {
            // Heals 10% of max HP on each level-up at XpGain 3 or more.
            if (stacks[(int)StatType.XpGain] >= FirstBreak) player.Health.Heal(player.Health.Max * MemoryHeal, true, true);
        }

        void Update()
        {
            // Nothing runs outside play or on a zero-length frame, so timers and Momentum freeze
            // then.
            if (GameManager.Instance == null || !GameManager.Instance.IsPlaying) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            // This extra regen is on top of whatever regen the health system applies itself.
            if (Time.time < leechUntil)
            {
                float regen = stats.Get(StatType.HealthRegen);
                if (regen > 0f) player.Health.Regenerate(regen * dt);
            }

            if (stacks[(int)StatType.MoveSpeed] >= FirstBreak)
            {
                Vector3 v = player.Controller.Velocity;
                // Only horizontal speed counts as running, so falling or jumping straight up does
                // not.
                bool running = new Vector2(v.x, v.z).magnitude >= HareMinSpeed;
                momentum = running ? Mathf.Min(HareMax, momentum + HareGainPerSecond * dt)
                                   : Mathf.Max(0f, momentum - HareDecayPerSecond * dt);
                // DynamicDamageBonus is written only while MoveSpeed is at 3 or more.
                stats.DynamicDamageBonus = momentum;
            }

            // The breaking shield, on the falling edge.
            var inv = EquipmentCombat.Inventory;
            bool shielded = inv != null && inv.Shield > 0f;
            // Shoves only on the frame the shield goes from positive to empty, at MaxHealth 6.
            if (hadShield && !shielded && stacks[(int)StatType.MaxHealth] >= SecondBreak)
                Shove(OxShieldPulseRadius, OxShieldPulsePush, 0f, new Color(0.7f, 0.85f, 1f));
            hadShield = shielded;

            bool grounded = player.Controller.IsGrounded;
            if (!grounded) airTime += dt;
            else
            {
                // A landing counts when the player was airborne the previous frame for at least
                // 0.35 s, with 3 or more ExtraJumps stacks. airTime then resets.
                if (!wasGrounded && airTime >= BatMinAir && stacks[(int)StatType.ExtraJumps] >= FirstBreak)
                    Shove(BatRadius, BatPush, BatDamage * stats.Get(StatType.Damage), new Color(0.6f, 0.5f, 0.8f));
                airTime = 0f;
            }
            wasGrounded = grounded;
        }

        void Shove(float radius, float push, float damage, Color color)
        {
            // The origin sits 0.9 below the player's transform. The list is rented from AreaHits
            // and returned after the loop.
            Vector3 at = transform.position + Vector3.down * 0.9f;
            var near = AreaHits.Rent();
            EnemyRegistry.Query(at, radius, near, true);
            using (ElementContext.Quiet())
            {
                foreach (Enemy e in near)
                {
                    if (!e.IsAlive) continue;
                    Vector3 away = e.Position - at;
                    away.y = 0f;
                    // Pushes away horizontally. An enemy within 0.1 units of the origin is pushed
                    // along world forward instead.
                    away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                    // With positive damage the push is applied through TakeDamage. Otherwise only
                    // Push is called, as for the Ox shove.
                    if (damage > 0f) e.TakeDamage(damage, false, away * push, EquipmentDamage.Equipment);
                    else e.Push(away * push);
                }
            }
            AreaHits.Return(near);
            Fx.Ring(at + Vector3.up * 0.2f, color, radius, 24, 0.35f);
        }
    }
}
