/*
 * Fires a pair of shoulder-mounted rifles each frame. Update reads the mode from the parent kit,
 * counts down a shot timer, picks a target and hands it to one of four per-mode update methods;
 * each aims the arms through Servo, calls Shoot and rearms the timer. Shoot runs FireOnce once,
 * and a second time when the equipment echoes; FireOnce launches pooled bolts or grenade shells.
 * Shells call back into ShellLanded, which either skips the shell onward or detonates it and may
 * scatter bomblets. The burst counter, the shoulder flag and the heat added to the kit are shared
 * by all four modes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BrateNo
{
    /// <summary>
    /// Two rifles fired alternately from each shoulder, in one of four modes: standard, rotary, grenade and marksman.
    /// Refit levels add their own looks to every shot and blast.
    /// </summary>
    public class TwinRiflesWeapon : Weapon
    {
        /// <summary>Plasma refit level. Above zero, shots flare and spent cases glow.</summary>
        [NonSerialized] public int PlasmaLevel;
        /// <summary>Reactor refit level. Above zero, shots flash the halos.</summary>
        [NonSerialized] public int ReactorLevel;
        /// <summary>Tesla refit level. Above zero, shots throw an arc off the gun.</summary>
        [NonSerialized] public int TeslaLevel;
        /// <summary>Frag refit level. Above zero, blasts throw fragments.</summary>
        [NonSerialized] public int FragLevel;

        /// <summary>
        /// Rotary tuning: spin rises at RotarySpinUp per second, and the gap between shots blends
        /// from RotarySlowGap at no spin to RotaryFastGap at full spin. Damage and heat are scaled
        /// by RotaryDamage and RotaryHeat, and RotarySpread is the yaw spread in degrees.
        /// </summary>
        private const float RotarySpinUp = 1.4f;
        private const float RotarySlowGap = 0.16f;
        private const float RotaryFastGap = 0.042f;
        private const float RotaryDamage = 0.38f;
        private const float RotaryHeat = 0.36f;
        private const float RotarySpread = 3.5f;
        private const int RotaryBurstShots = 3;
        /// <summary>
        /// Grenade tuning. ShellGap is the cycle gap before FireRate; ShellLift raises the sights
        /// by that share of horizontal distance; ClusterHeat is the kit heat at which shells
        /// scatter bomblets; SkipDistance is how far a shell hops when it lands with nobody near.
        /// </summary>
        private const float ShellGap = 0.62f;
        private const float ShellDamage = 2.4f;
        private const float ShellRadius = 2.1f;
        private const float ShellHeat = 4f;
        private const float ShellLift = 0.5f;
        private const float ClusterHeat = 0.7f;
        private const float ClusterShare = 0.4f;
        private const float SkipDistance = 2.4f;
        private const int ShellsPerBurst = 2;
        private const int ClusterBomblets = 3;
        /// <summary>
        /// Marksman tuning: lock time needed, gap inside a burst, pause after a burst, damage share
        /// and bolt speed multiplier.
        /// </summary>
        private const float MarkLock = 0.16f;
        private const float MarkGap = 0.065f;
        private const float MarkPause = 0.6f;
        private const float MarkDamage = 1f;
        private const float MarkSpeed = 1.6f;
        private const float TipRadius = 1.1f;
        private const float TipShare = 0.35f;
        /// <summary>
        /// Palette indexes past the four level tiers; see Tier.
        /// </summary>
        private const int ExplosiveTier = 4;
        private const int CryoTier = 5;
        private const int MoltenTier = 6;

        /// <summary>
        /// Element put on the last round of each burst: the one fired while burstLeft is still 1,
        /// before Update decrements it.
        /// </summary>
        public Element BurstFinisher;

        public float Spin { get; private set; }
        public float ShotGap { get; private set; }

        private MajorOverkillKit kit;
        private float shotTimer;
        /// <summary>
        /// Starts at -10 so that anything comparing against it treats the first shot as long past.
        /// </summary>
        public float LastShotTime { get; private set; } = -10f;
        private float aimWait;

        /// <summary>
        /// True while at least one refit level is above zero; it gates every refit effect below.
        /// </summary>
        private bool LooksOn => PlasmaLevel > 0 || ReactorLevel > 0 || TeslaLevel > 0 || FragLevel > 0;

        // Spent cases glow with heat while the plasma refit is on.
        private Color Casing => PlasmaLevel > 0 ? MajorLooks.SlagGlow(MajorLooks.Heat) : CasingBrass;

        /// <summary>
        /// Scale for the refit looks: rotary tracers get 0.55, marksman rounds 1.25 and all other
        /// rounds 1.
        /// </summary>
        private float LookSize => mode == RifleMode.Rotary ? 0.55f : mode == RifleMode.Marksman ? 1.25f : 1f;

        /// <summary>Adds the refit looks to a round, or strips them when no refit is on.</summary>
        private void Dress(Projectile p)
        {
            // Rounds come from pools and are reused. Stripping the looks when no refit is on keeps
            // a reused round from carrying effects from an earlier shot. The component is only
            // added the first time a round needs dressing.
            var round = p.GetComponent<MajorRound>();
            if (!LooksOn)
            {
                if (round != null) round.Undress();
                return;
            }
            if (round == null) round = p.gameObject.AddComponent<MajorRound>();
            round.Dress(this, mode, burstLeft <= 1, LookSize);
        }

        private void Dress(GrenadeShell s)
        {
            var round = s.GetComponent<MajorRound>();
            if (!LooksOn)
            {
                if (round != null) round.Undress();
                return;
            }
            if (round == null) round = s.gameObject.AddComponent<MajorRound>();
            // Shell scale maps 0 to 1 onto a look size of 0.6 to 1.4, so a shell at scale 0.5 gets
            // 1.0.
            round.Dress(this, RifleMode.Grenade, burstLeft <= 1, Mathf.Lerp(0.6f, 1.4f, s.Scale));
        }

        /// <summary>Everything every gun on refit does the moment a round leaves the breech.</summary>
        private void ShotLooks(Vector3 muzzle, bool right)
        {
            // Each refit adds its own effect independently, so two refits on together both play.
            if (!LooksOn || kit == null) return;
            if (PlasmaLevel > 0) PlasmaShot(muzzle);
            if (ReactorLevel > 0) kit.FlashHalos(right);
            if (TeslaLevel > 0) TeslaShot(muzzle, right);
        }

        /// <summary>Flares the pilot lights and, on most shots, a plasma burst at the muzzle.</summary>
        private void PlasmaShot(Vector3 muzzle)
        {
            // The pilots flare on every plasma shot, but in rotary mode the muzzle burst is
            // skipped 60% of the time, which keeps the fast fire rate from flooding the screen.
            kit.FlarePilots();
            if (mode == RifleMode.Rotary && Random.value < 0.6f) return;
            MajorLooks.PlasmaBurst(muzzle, PlasmaLevel, mode == RifleMode.Rotary ? 0.35f : mode == RifleMode.Marksman ? 0.8f : 0.55f);
        }

        /// <summary>An arc from the muzzle to a nearby coil, or back to the breech when there is none.</summary>
        private void TeslaShot(Vector3 muzzle, bool right)
        {
            // Rotary skips the arc 65% of the time. Spark count uses integer division, so tier 3
            // gives 2 + 1 = 3 sparks.
            if (mode == RifleMode.Rotary && Random.value < 0.65f) return;
            int tier = MajorLooks.Tier(TeslaLevel);
            Color arc = MajorLooks.Arc(tier);
            Vector3 to;
            // CoilNear gives a target point when there is one; otherwise the arc runs back to the
            // breech of the gun that fired.
            if (kit.Gear != null && kit.Gear.CoilNear(muzzle, out to))
            {
                ZapArc.Play(muzzle, to, arc, 0.07f, 0.02f + 0.006f * tier);
                Fx.Burst(FxKind.Spark, muzzle, arc, 2 + tier / 2, 3f, 0.06f, 0.12f, 0.03f);
            }
            else
            {
                ZapArc.Play(muzzle, Breech(right), arc, 0.07f, 0.02f + 0.006f * tier);
                Fx.Burst(FxKind.Spark, muzzle, arc, 2 + tier / 2, 3f, 0.06f, 0.12f, 0.03f);
            }
        }

        /// <summary>
        /// Set while marksman mode is gathering its lock between bursts; Update clears it every
        /// frame before the mode runs.
        /// </summary>
        public bool Locking { get; private set; }

        public RifleMode Mode => mode;

        private EnemyRef marked;

        /// <summary>How fast the arms snap onto the target. Rises with level and heat.</summary>
        private float AimSnap => Mathf.Min(30f, 8f + 1.8f * (Level - 1) + 5f * (kit != null ? kit.Heat : 0f));
        /// <summary>Worst bearing wobble at level 1, settles to almost nothing by the top.</summary>
        private float AimJitter => Mathf.Lerp(4.5f, 1.2f, Mathf.Clamp01((Level - 1) / 9f));
        /// <summary>How far off the target a round will still get away.</summary>
        private float AimTolerance => Mathf.Lerp(18f, 10f, Mathf.Clamp01((Level - 1) / 9f));

        /// <summary>
        /// Each refit rank reads 0 when no kit is present, so every formula below still works
        /// without one.
        /// </summary>
        private int Cooling => kit != null ? kit.Rank("cooling") : 0;
        private int BurstRank => kit != null ? kit.Rank("burst") : 0;
        private int PierceRank => kit != null ? kit.Rank("pierce") : 0;
        private int ExplosiveRank => kit != null ? kit.Rank("explosive") : 0;

        /// <summary>
        /// The weapon paces itself through shotTimer instead of the base cooldown.
        /// </summary>
        protected override float BaseCooldown => 0f;
        /// <summary>
        /// Level 1 gives 5 and each level adds 1.8, so level 5 gives 12.2, then the kit's damage
        /// multiplier applies.
        /// </summary>
        private float Damage => (5f + 1.8f * (Level - 1)) * (kit != null ? kit.DamageMultiplier : 1f);

        /// <summary>
        /// Example: burst rank 1 at level 5 gives 3 + 2 + 1 = 6 rounds. NextLevelDescription
        /// advertises the level 5 step.
        /// </summary>
        public int BurstSize => 3 + 2 * BurstRank + (Level >= 5 ? 1 : 0);
        private int MarksmanBurst => 3 + BurstRank;
        /// <summary>
        /// Level 7 with pierce rank 0 gives 1 + 0 + 1 + 1 = 3.
        /// </summary>
        private int Pierce => 1 + PierceRank + (Level >= 4 ? 1 : 0) + (Level >= 7 ? 1 : 0);
        /// <summary>
        /// At level 1 with no cooling and no burst ranks this is 0.024 per round. One cooling rank
        /// cuts it to 0.0192, each burst rank adds 10%, and higher levels divide it down.
        /// </summary>
        private float HeatPerShot => 0.024f * (1f - 0.2f * Cooling) * (1f + 0.1f * BurstRank) / (1f + 0.04f * (Level - 1));
        private bool Sustained => kit != null && kit.Sustained;
        /// <summary>
        /// How strongly heat raises the fire rate: 1.3 with no cooling, reduced 15% per cooling
        /// rank and quartered while the kit is sustained.
        /// </summary>
        private float HeatFireBonus => 1.3f * (1f - 0.15f * Cooling) * (Sustained ? 0.25f : 1f);
        private float MarkRange => range * 1.2f;

        /// <summary>
        /// Worked example: attack speed 1 at heat 0.5 with no cooling gives 1 + 0.65 = 1.65.
        /// Explosive rank 1 then multiplies by 0.88, giving about 1.45 at level 1. Every gap below
        /// is divided by this value.
        /// </summary>
        private float FireRate =>
            Stats.Get(StatType.AttackSpeed)
            * (1f + (kit != null ? kit.Heat : 0f) * HeatFireBonus)
            * (1f - 0.12f * ExplosiveRank)
            * (1f + 0.04f * (Level - 1))
            * (Sustained ? 0.85f : 1f);

        /// <summary>
        /// Extra projectiles never lengthen a burst negatively; a negative stat counts as 0.
        /// </summary>
        private int ExtraShots => Mathf.Max(0, ExtraProjectiles);

        /// <summary>Squeezes the gaps inside a burst so the extra shots fit in the same time.</summary>
        private float InBurstSqueeze(int shots) => shots <= 1 ? 1f : (shots - 1f) / (shots - 1f + ExtraShots);

        /// <summary>Every round out on one mouse pull, burst or not, the extras taken out of the gap instead.</summary>
        private float CycleSqueeze(int shots) => shots / (float)(shots + ExtraShots);

        /// <summary>
        /// Rounds left in the current burst. Zero means the next shot loads a fresh burst; a mode
        /// change or an overheat resets it.
        /// </summary>
        private int burstLeft;
        /// <summary>
        /// One pool per palette, indexed by Tier, so bolts built in one palette are never handed
        /// out for another.
        /// </summary>
        private readonly ComponentPool<Projectile>[] boltPools = new ComponentPool<Projectile>[Palettes.Length];
        /// <summary>
        /// Which shoulder fires next; standard flips it after a burst, rotary before every shot,
        /// grenade after every shell.
        /// </summary>
        private bool rightGun;
        public float range = 24f;
        public float boltSpeed = 42f;
        private RifleMode mode;
        private float lockTime;
        private ComponentPool<GrenadeShell> shells;
        /// <summary>
        /// Starts far in the past so rotary spin does not begin until a target has actually been
        /// found.
        /// </summary>
        private float lastTargetTime = -10f;
        /// <summary>
        /// This frame's time step scaled by equipment attack speed; Rearm receives it alongside the
        /// new gap.
        /// </summary>
        private float frameStep;

        public override bool UsesProjectileSpeed => true;

        public override string NextLevelDescription
        {
            get
            {
                // The cases follow the level steps in Pierce (4 and 7) and BurstSize (5).
                switch (Level + 1)
                {
                    case 4:
                    case 7: return "+1 pierce, +1.8 damage";
                    case 5: return "+1 shot per burst, +1.8 damage";
                    default: return "+1.8 damage, less heat per shot";
                }
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // The kit may be missing, and every use of kit checks for null.
            kit = GetComponentInParent<MajorOverkillKit>();
            for (int i = 0; i < Palettes.Length; i++)
            {
                // The loop variable is copied because a lambda capturing i would read its final
                // value, Palettes.Length, when the pool later builds a bolt, and that index is out
                // of range.
                int tier = i;
                boltPools[i] = new ComponentPool<Projectile>(() => BuildBolt(Palettes[tier]));
            }
            shells = new ComponentPool<GrenadeShell>(GrenadeShell.Create);
            // These hit callbacks are built once and reused, so each shot only assigns a delegate
            // instead of allocating a new closure. They read Damage and ranks when a hit happens,
            // not when the round is fired.
            explodeStandard = (p, e) => Splash(e, MarkSpeed * AreaMultiplier,
                Damage * 0.45f * (1f + 0.25f * (ExplosiveRank - 1)), 8);
            explodeRotary = (p, e) => Splash(e, 1.2f * AreaMultiplier,
                Damage * RotaryDamage * 0.45f * (1f + 0.25f * (ExplosiveRank - 1)), 3);
            explodeTip = (p, e) => Splash(e, TipRadius * AreaMultiplier * (1f + 0.25f * ExplosiveRank),
                Damage * 1.0f * (TipShare + 0.15f * ExplosiveRank), 6);
        }

        private static Projectile BuildBolt(BoltPalette c)
        {
            // The root cube's own renderer is hidden and the visible bolt is made of child pieces.
            // Because they are children, the localScale set at launch stretches all of them
            // together.
            var bolt = Projectile.Create("Laser", PrimitiveType.Cube, c.body, new Vector3(0.14f, 0.14f, 0.9f));
            bolt.GetComponent<Renderer>().enabled = false;
            var root = bolt.transform;
            void Piece(string name, Color col, float x, float y, float z, float sx, float sy, float sz)
            {
                var g = Prims.Make(PrimitiveType.Cube, col, root, name, false, true);
                g.transform.localPosition = new Vector3(x, y, z);
                g.transform.localScale = new Vector3(sx, sy, sz);
            }
            Piece("Nose", c.nose, 0, 0, 0.44f, 0.5f, 0.5f, 0.14f);
            Piece("Head", c.head, 0, 0, 0.28f, 0.8f, 0.8f, 0.2f);
            Piece("Body", c.body, 0, 0, 0f, 0.62f, 0.62f, 0.4f);
            Piece("Band", c.accent, 0, 0, 0.08f, 0.95f, 0.95f, 0.05f);
            Piece("Band", c.accent, 0, 0, -0.12f, 0.8f, 0.8f, 0.04f);
            Piece("Tail", c.tail, 0, 0, -0.28f, 0.45f, 0.45f, 0.22f);
            Piece("Tail Tip", c.deep, 0, 0, -0.5f, 0.26f, 0.26f, 0.3f);
            Piece("Fin", c.tail, 0, 0, -0.2f, 0.12f, 1.25f, 0.28f);
            Piece("Fin", c.tail, 0, 0, -0.2f, 1.25f, 0.12f, 0.28f);
            return bolt;
        }

        protected override void Update()
        {
            if (!IsPlaying) return;
            float dt = Time.deltaTime;
            var wanted = kit != null ? kit.Mode : RifleMode.Standard;
            if (wanted != mode)
            {
                mode = wanted;
                burstLeft = 0;
                lockTime = 0f;
                // After a mode change the next shot comes within 0.2 s, even if the old mode had
                // left a long pause pending.
                shotTimer = Mathf.Min(shotTimer, 0.2f);
            }
            // Spin only builds in rotary mode, while not overheated, and with a target seen in the
            // last 0.35 s. It reaches full from rest in about 0.71 s at 1.4 per second and winds
            // down at 0.7 per second, taking about 1.43 s.
            bool spinning = mode == RifleMode.Rotary && (kit == null || !kit.Overheated) && Time.time - lastTargetTime < 0.35f;
            Spin = Mathf.MoveTowards(Spin, spinning ? 1f : 0f, dt * (spinning ? RotarySpinUp : 0.7f));
            Locking = false;
            // Overheating drops any burst in progress and any marksman lock, so firing resumes
            // with a full fresh burst.
            if (kit != null && kit.Overheated)
            {
                burstLeft = 0;
                lockTime = 0f;
                return;
            }
            frameStep = dt * (EquipmentCombat.Inventory?.AttackSpeed ?? 1f);
            shotTimer -= frameStep;
            if (shotTimer > 0f) return;
            // Debt is capped at one frame step. After a stall, the weapon will not fire a backlog
            // of rounds once the timer runs out.
            if (shotTimer < -frameStep) shotTimer = -frameStep;
            // A whole cycle's worth of rounds out on one long frame, capped where a frame stops meaning anything.
            for (int shot = 0; shotTimer <= 0f && shot < MaxShotsPerFrame; shot++)
            {
                // Heat rises with every round, so the loop checks again before each extra shot in
                // the same frame.
                if (kit != null && kit.Overheated)
                {
                    burstLeft = 0;
                    lockTime = 0f;
                    return;
                }
                Enemy target = mode == RifleMode.Marksman ? MarksmanTarget() : Nearest();
                if (target == null)
                {
                    // With no target the weapon looks again in 0.1 s, and aim and lock progress
                    // are dropped.
                    shotTimer = 0.1f;
                    aimWait = 0f;
                    lockTime = 0f;
                    return;
                }
                lastTargetTime = Time.time;
                float before = shotTimer;
                switch (mode)
                {
                    case RifleMode.Rotary: UpdateRotary(target); break;
                    case RifleMode.Grenade: UpdateGrenade(target); break;
                    case RifleMode.Marksman: UpdateMarksman(target, dt); break;
                    default: UpdateStandard(target); break;
                }
                // A mode that did not fire, because Servo was still aiming or marksman was still
                // locking, leaves the timer untouched, which ends the loop for this frame.
                if (shotTimer == before) return;
                // Records how far this shot moved the timer.
                ShotGap = shotTimer - before;
            }
        }

        private Enemy Nearest()
        {
            // Reuses one static list shared by every instance; the result is read at once, before
            // anything else can fill it.
            EnemyRegistry.GetNearest(Owner.position, range, 1, targets);
            return targets.Count > 0 ? targets[0] : null;
        }

        /// <summary>Holds the same target while it stays in reach, then takes the toughest one in reach.</summary>
        private Enemy MarksmanTarget()
        {
            // Squared distances avoid a square root. The current mark is kept until it dies or
            // leaves 1.2 × range, 28.8 at the default range.
            if (marked.Valid && (marked.Enemy.Position - Owner.position).sqrMagnitude < MarkRange * MarkRange) return marked.Enemy;
            var hits = AreaHits.Rent();
            EnemyRegistry.Query(Owner.position, MarkRange, hits, false);
            Enemy best = null;
            float bestHp = -1f;
            foreach (var e in hits)
            {
                if (!e.IsAlive) continue;
                // Bosses count 100 times their health and elites 10 times. A boss at 50 health
                // scores 5000 and wins over a plain enemy at 400.
                float hp = e.Health * (e.IsBoss ? 100f : e.IsElite ? 10f : 1f);
                if (hp > bestHp) { best = e; bestHp = hp; }
            }
            AreaHits.Return(hits);
            // When nothing is in reach this stores an empty reference, and the null return makes
            // Update wait.
            marked = new EnemyRef(best);
            return best;
        }

        /// <summary>Keep the sights on the target. True once the barrel is within tolerance, or after a short wait.</summary>
        private bool Servo(Vector3 at, float snap, float jitter, float tolerance, float lift)
        {
            var walk = kit != null ? kit.ModelAnimator : null;
            // Without an animated model there is nothing to aim, so the shot goes out at once.
            if (walk == null) return true;
            var rig = kit.ModelRig;
            for (int g = 0; g < 2; g++)
            {
                var muzzle = g == 1 ? rig.MuzzleR : rig.MuzzleL;
                if (muzzle != null)
                    walk.AimArm(g == 1, Lob(at - muzzle.position, lift), 0.7f, snap, jitter);
            }
            // Both arms are aimed, but only the gun about to fire is checked. aimWait adds up real
            // frame time, so after 0.3 s of poor aim the shot fires anyway and aiming cannot stall
            // forever.
            if (walk.AimError(rightGun, Lob(at - MuzzlePosition(rightGun), lift)) > tolerance && aimWait < 0.3f)
            {
                aimWait += Time.deltaTime;
                return false;
            }
            aimWait = 0f;
            return true;
        }

        /// <summary>A grenade flies up over the table before it drops, the sights lift a few degrees with the range so the barrel is pointed where it has to land.</summary>
        private static Vector3 Lob(Vector3 d, float lift) =>
            lift <= 0f ? d : new Vector3(d.x, d.y + new Vector2(d.x, d.z).magnitude * lift, d.z);

        /// <summary>Standard: fire bursts on lock, switching shoulders after each burst.</summary>
        private void UpdateStandard(Enemy target)
        {
            if (!Servo(target.Position, AimSnap, AimJitter, AimTolerance, 0f)) return;
            // A burst is loaded on its first round, so the first pull, like the first after a
            // mode change or an overheat, fires a full burst.
            if (burstLeft <= 0) burstLeft = BurstSize + ExtraShots;
            Shoot(MuzzlePosition(rightGun), target);
            if (kit != null) kit.AddHeat(HeatPerShot);
            // The shoulders swap only between bursts.
            if (--burstLeft <= 0)
            {
                rightGun = !rightGun;
                shotTimer = Rearm(shotTimer, 0.24f / FireRate, frameStep);
                BurstEnded?.Invoke(this);
            }
            else
            {
                // Gaps inside a burst are much shorter than the 0.24 s pause between bursts, which
                // keeps the shots grouped.
                shotTimer = Rearm(shotTimer, 0.075f * InBurstSqueeze(BurstSize) / FireRate, frameStep);
            }
        }

        /// <summary>Rotary swaps guns every shot and fires faster as the barrels spin up.</summary>
        private void UpdateRotary(Enemy target)
        {
            if (!Servo(target.Position, AimSnap * 1.3f, AimJitter * 1.6f, AimTolerance * 1.5f, 0f)) return;
            rightGun = !rightGun;
            // The rotary counter only marks when BurstFinisher applies and BurstEnded fires.
            // Rounds keep a steady cadence with no pause between these groups.
            if (burstLeft <= 0) burstLeft = (BurstSize + ExtraShots) * 3;
            Shoot(MuzzlePosition(rightGun), target);
            if (kit != null) kit.AddHeat(HeatPerShot * RotaryHeat);
            // Worked example: at half spin the base gap is about 0.101 s, blended from 0.16 to
            // 0.042. Burst ranks shorten it further through the 1 + 0.15 × rank divisor.
            shotTimer = Rearm(shotTimer, Mathf.Lerp(RotarySlowGap, RotaryFastGap, Spin) * CycleSqueeze(BurstSize) / (FireRate * (1f + 0.15f * BurstRank)), frameStep);
            if (--burstLeft <= 0) BurstEnded?.Invoke(this);
        }

        /// <summary>Grenade alternates shells, both lobbed up over the table.</summary>
        private void UpdateGrenade(Enemy target)
        {
            if (!Servo(target.Position, AimSnap, AimJitter, AimTolerance * 1.4f, ShellLift)) return;
            if (burstLeft <= 0) burstLeft = ShellsPerBurst + ExtraShots;
            Shoot(MuzzlePosition(rightGun), target);
            if (kit != null) kit.AddHeat(HeatPerShot * ShellHeat);
            var walk = kit != null ? kit.ModelAnimator : null;
            if (walk != null) { walk.Throw(rightGun, -30f, 0.05f); walk.Recoil(5f); }
            shotTimer = Rearm(shotTimer, ShellGap * CycleSqueeze(ShellsPerBurst) / (FireRate * (1f + 0.15f * BurstRank)), frameStep);
            if (--burstLeft <= 0) BurstEnded?.Invoke(this);
            // Unlike rotary, the shoulder swaps after the shell, so the shell leaves from the gun
            // Servo just checked.
            rightGun = !rightGun;
        }

        /// <summary>Both scopes lock on the target, then a burst of paired rounds goes out.</summary>
        private void UpdateMarksman(Enemy target, float dt)
        {
            var walk = kit != null ? kit.ModelAnimator : null;
            var aim = target.Position + Vector3.up * target.HalfHeight * 0.3f;
            // A lock is only needed before a new burst; rounds later in the burst fire without
            // waiting.
            if (burstLeft <= 0)
            {
                Locking = true;
                bool settled = true;
                if (walk != null)
                {
                    var rig = kit.ModelRig;
                    for (int g = 0; g < 2; g++)
                    {
                        bool right = g == 1;
                        var muzzle = right ? rig.MuzzleR : rig.MuzzleL;
                        if (muzzle == null) continue;
                        walk.AimArm(right, aim - muzzle.position, 0.9f, 26f, 0.9f / 3f);
                        // Any arm more than 6 degrees off marks the lock unsettled. With no
                        // animator, settled stays true.
                        if (walk.AimError(right, aim - muzzle.position) > 6f) settled = false;
                        if (kit.Gear != null) kit.Gear.Laser(right, aim);
                    }
                }
                // Lock builds at full rate when settled and at 35% otherwise: 0.16 s settled,
                // about 0.46 s while still swinging. It uses raw frame time, not the attack-speed
                // step.
                lockTime += settled ? dt : dt * 0.35f;
                if (lockTime < MarkLock) return;
                lockTime = 0f;
                burstLeft = MarksmanBurst + ExtraShots;
                Sfx.Play(SfxId.Ding, 0.2f, 1.8f, 0.06f);
            }
            // No muzzle is passed because FireMarksman works out both barrels itself. Each shot
            // puts out two rounds, hence the doubled heat below.
            Shoot(default, target);
            if (kit != null) kit.AddHeat(HeatPerShot * 2f);
            if (walk != null) { walk.Throw(true, -6f, 0.1f); walk.Throw(false, -6f, 0.1f); walk.Recoil(1.5f); }
            if (--burstLeft <= 0)
            {
                shotTimer = Rearm(shotTimer, MarkPause / FireRate, frameStep);
                BurstEnded?.Invoke(this);
            }
            else
            {
                shotTimer = Rearm(shotTimer, MarkGap * InBurstSqueeze(MarksmanBurst) / FireRate, frameStep);
            }
        }

        /// <summary>Fires once, and once more when the equipment echoes the attack.</summary>
        private void Shoot(Vector3 muzzle, Enemy target)
        {
            BeginEquipmentAttack(false);
            using (AttackFx.Begin())
            {
                using (var link = ElementScope())
                {
                    // The finally clears the current equipment attack even if firing throws, so
                    // later damage is not credited to it.
                    try { FireOnce(muzzle, target); }
                    finally { EquipmentCombat.Current = default; }
                    // The echo round uses the same target and burst position, so it also carries
                    // the finisher element when the first one did.
                    if (EquipmentCombat.Inventory?.TriggerEcho() ?? false)
                    {
                        BeginEquipmentAttack(true);
                        try { FireOnce(muzzle, target); }
                        finally { EquipmentCombat.Current = default; }
                    }
                }
            }
            RaiseFired();
            LastShotTime = Time.time;
            // Reports rightGun, which marksman leaves unchanged even though both of its guns fire.
            if (kit != null && kit.Gear != null) kit.Gear.OnShot(rightGun);
        }

        private void FireOnce(Vector3 muzzle, Enemy target)
        {
            switch (mode)
            {
                case RifleMode.Rotary: FireTracer(muzzle, target); break;
                case RifleMode.Grenade: LaunchShell(muzzle, target); break;
                case RifleMode.Marksman: FireMarksman(target); break;
                default: Fire(muzzle, target); break;
            }
        }

        public Vector3 LastMuzzle { get; private set; }

        public Vector3 LastAim { get; private set; }

        public event Action<TwinRiflesWeapon> BurstEnded;

        /// <summary>The barrel end of the gun held on a shoulder.</summary>
        private Vector3 MuzzlePosition(bool right)
        {
            var rig = kit != null ? kit.ModelRig : null;
            var muzzle = rig == null ? null : right ? rig.MuzzleR : rig.MuzzleL;
            // Falls back to a point just above the owner when there is no rig or barrel transform.
            return muzzle != null ? muzzle.position : Owner.position + Vector3.up * 0.3f;
        }

        /// <summary>Where the casing comes out, at the back of the receiver rather than the muzzle.</summary>
        private Vector3 Breech(bool right)
        {
            var rig = kit != null ? kit.ModelRig : null;
            var muzzle = rig == null ? null : right ? rig.MuzzleR : rig.MuzzleL;
            // The barrel's parent transform stands in for the receiver; with none, casings spawn
            // at the owner.
            return muzzle != null && muzzle.parent != null ? muzzle.parent.position : Owner.position;
        }

        /// <summary>A shock finisher draws an arc from the gear to the target.</summary>
        private void TeslaArc(Element finisher, bool right, Vector3 to)
        {
            if (finisher == Element.Shock && kit != null && kit.Gear != null) kit.Gear.TeslaArc(right, to);
        }

        private void Fire(Vector3 muzzle, Enemy target)
        {
            bool explosive = ExplosiveRank > 0;
            int tier = Tier;
            var pool = boltPools[tier];
            var palette = Palettes[tier];
            var toTarget = target.Position - muzzle;
            LastMuzzle = muzzle;
            LastAim = toTarget;
            // The default 24 range at 42 speed gives about 0.57 s of flight, lengthened 30% per
            // pierce rank so piercing bolts travel further.
            float life = range / boltSpeed * (1f + 0.3f * PierceRank);
            // Explosive bolts use a fixed 0.2 by 0.9 size. Others grow with tier and pierce: tier
            // 2 with no pierce gives 0.17 by 1.24.
            float width = explosive ? 0.2f : 0.14f + 0.015f * tier, length = explosive ? 0.9f : 1f + 0.12f * tier + 0.35f * PierceRank;
            // Adds a random yaw of up to 1.5 degrees either way; pitch is left as aimed.
            var dir = Quaternion.Euler(0f, Random.Range(-1.5f, 1.5f), 0f) * toTarget.normalized;
            var element = burstLeft <= 1 ? BurstFinisher : Element.None;
            var p = pool.Get();
            p.transform.localScale = new Vector3(width, width, length);
            p.Launch(muzzle, dir, boltSpeed * Stats.Get(StatType.ProjectileSpeed), Damage, Pierce, life, 1.5f, Stats, pool.Release, element);
            if (explosive) p.HitCallback = explodeStandard;
            Dress(p);
            ShotLooks(muzzle, rightGun);
            Fx.Burst(FxKind.Spark, muzzle, palette.body, 3, 3f, 0.25f, 0.08f, 0.1f);
            Sfx.Play(SfxId.Pew, 0.22f, rightGun ? 1.05f : 0.95f, 0.06f);
            TeslaArc(element, rightGun, target.Position);
            if (kit != null && kit.ModelAnimator != null) kit.ModelAnimator.Throw(rightGun, -8f, 0.1f);
        }

        private void FireTracer(Vector3 muzzle, Enemy target)
        {
            int tier = Tier;
            var pool = boltPools[tier];
            var toTarget = target.Position - muzzle;
            LastMuzzle = muzzle;
            LastAim = toTarget;
            float life = range / boltSpeed * (1f + 0.3f * PierceRank);
            var element = burstLeft <= 1 ? BurstFinisher : Element.None;
            // Pitch spread is 40% of yaw spread: up to 1.4 degrees against 3.5.
            var dir = Quaternion.Euler(Random.Range(-0.4f, 0.4f) * RotarySpread, Random.Range(-RotarySpread, RotarySpread), 0f) * toTarget.normalized;
            var p = pool.Get();
            p.transform.localScale = new Vector3(0.09f, 0.09f, 0.7f + 0.08f * tier);
            // Rotary tracers trade damage for volume: 38% damage, one extra pierce and 15% more
            // speed.
            p.Launch(muzzle, dir, boltSpeed * 1.15f * Stats.Get(StatType.ProjectileSpeed), Damage * RotaryDamage, Pierce + 1, life, 0.6f, Stats, pool.Release, element);
            if (ExplosiveRank > 0) p.HitCallback = explodeRotary;
            Dress(p);
            ShotLooks(muzzle, rightGun);
            if (Random.value < 0.5f)
                Fx.Burst(FxKind.Spark, muzzle, Palettes[tier].head, 2, 3f, 0.2f, 0.06f, 0.1f);
            Fx.Burst(FxKind.Debris, Breech(rightGun), Casing, 1, 3f, 0.05f, 0.5f, 0.02f);
            Sfx.Play(SfxId.Pew, 0.14f, rightGun ? 1.3f : 1.22f, 0.06f);
            TeslaArc(element, rightGun, target.Position);
            if (kit != null && kit.ModelAnimator != null) kit.ModelAnimator.Throw(rightGun, -3f, 0.1f);
        }

        /// <summary>Lobs a shell at the ground under the target; the fuse grows with the distance.</summary>
        private void LaunchShell(Vector3 muzzle, Enemy target)
        {
            var aim = target.FeetPosition;
            // Aims at the feet, lowered onto ground found starting one unit above them, so the
            // shell lands on the surface instead of inside the target.
            if (World.TryGround(aim, target.FeetPosition.y + 1f, out float ground)) aim.y = ground;
            var toTarget = target.Position - muzzle;
            LastMuzzle = muzzle;
            LastAim = toTarget;
            // The fuse grows with horizontal range: at 10 units drop is 0.64, and with projectile
            // speed 1 the fuse is 0.64 s. Speeds below 0.5 are treated as 0.5, so the fuse is
            // never more than twice drop.
            float drop = 0.42f + new Vector2(aim.x - muzzle.x, aim.z - muzzle.z).magnitude * 0.022f;
            float fuse = drop / Mathf.Max(0.5f, Stats.Get(StatType.ProjectileSpeed));
            bool clustered = kit != null && kit.HeatAtLeast(ClusterHeat);
            var element = burstLeft <= 1 ? BurstFinisher : Element.None;
            // Shells not carrying the finisher take whatever element is active at launch, so echo
            // and equipment elements still reach the blast.
            var shellElement = element != Element.None ? element : ElementContext.Current;
            var shell = shells.Get();
            shell.Launch(this, muzzle, aim, fuse, 1.2f + new Vector2(aim.x - muzzle.x, aim.z - muzzle.z).magnitude * 0.08f, 1f, PierceRank, clustered, shellElement);
            Dress(shell);
            ShotLooks(muzzle, rightGun);
            Fx.Burst(FxKind.Puff, muzzle, new Color(0.5f, 0.48f, 0.45f, 0.8f), 4, 1.8f, 0.3f, 0.4f, 0.05f);
            Fx.Burst(FxKind.Spark, muzzle, new Color(1f, 0.55f, 0.15f), 5, 4f, 0.12f, 0.12f, 0.1f);
            Fx.Burst(FxKind.Debris, Breech(rightGun), Casing, 1, 2.5f, 0.09f, 0.6f, 0.02f);
            Sfx.Play(SfxId.Pop, 0.35f, 0.55f, 0.06f);
            // The arc points 2.5 units along the line to the target, since a shell has no straight
            // path to draw it on.
            TeslaArc(element, rightGun, muzzle + toTarget.normalized * 2.5f);
        }

        /// <summary>A lock-on round from each gun, bursting at the tip on hit.</summary>
        private void FireMarksman(Enemy target)
        {
            int tier = Tier;
            var pool = boltPools[tier];
            var element = burstLeft <= 1 ? BurstFinisher : Element.None;
            // At the default range this is 28.8 / 67.2, about 0.43 s of flight, again stretched
            // per pierce rank.
            float life = MarkRange / (boltSpeed * MarkSpeed) * (1f + 0.3f * PierceRank);
            // Aims 30% of the half height above the target's position, and the lock in
            // UpdateMarksman aims at the same point.
            var aim = target.Position + Vector3.up * target.HalfHeight * 0.3f;
            for (int g = 0; g < 2; g++)
            {
                bool right = g == 1;
                var muzzle = MuzzlePosition(right);
                var toTarget = aim - muzzle;
                // Only the right gun's round is recorded, so LastMuzzle and LastAim describe one
                // of the pair.
                if (right) { LastMuzzle = muzzle; LastAim = toTarget; }
                var p = pool.Get();
                p.transform.localScale = new Vector3(0.17f, 0.17f, 1.3f + 0.1f * tier);
                p.Launch(muzzle, toTarget.normalized, boltSpeed * MarkSpeed * Stats.Get(StatType.ProjectileSpeed), Damage * MarkDamage, Pierce, life, 2.5f, Stats, pool.Release, element);
                // Tip bursts are always on for marksman rounds. With explosive rank 0 the radius
                // is 1.1 × area and the damage share is 0.35; rank 2 gives 1.65 and 0.65.
                p.HitCallback = explodeTip;
                Dress(p);
                ShotLooks(muzzle, right);
                Fx.Burst(FxKind.Spark, muzzle, Palettes[tier].head, 4, 4f, 0.2f, 0.08f, 0.1f);
                TeslaArc(element, right, target.Position);
            }
            Sfx.Play(SfxId.Pew, 0.28f, 0.8f, 0.06f);
        }
        
        /// <summary>Damages every enemy around the hit one, but not the hit one itself.</summary>
        private void Splash(Enemy hit, float radius, float damage, int sparks)
        {
            Vector3 at = hit.Position;
            var hits = AreaHits.Rent();
            EnemyRegistry.Query(at, radius, hits, true);
            foreach (var enemy in hits)
                if (enemy.IsAlive && enemy != hit) DealDamage(enemy, damage, Flat(enemy.Position - at) * 3f);
            AreaHits.Return(hits);
            Fx.Burst(FxKind.Spark, at, new Color(1f, 0.55f, 0.15f), sparks, 6f, 0.3f, 0.25f, 0.1f);
            Sfx.Play(SfxId.Thwack, 0.2f, 0.6f, 0.06f);
        }

        internal void ShellLanded(GrenadeShell s)
        {
            var p = s.transform.position;
            // Shell scale shrinks the blast: a scale of 0.4 gives a factor of 0.73, a full shell
            // 1.
            float radius = ShellRadius * AreaMultiplier * (1f + 0.15f * ExplosiveRank) * Mathf.Lerp(0.55f, 1f, s.Scale);
            // A shell with bounces left and no enemy within 60% of its radius hops on instead of
            // exploding. It returns early and is not released, so it stays in flight.
            if (s.Bounces > 0 && AreaHits.Nearest(p, radius * 0.6f) == null)
            {
                var slide = s.Velocity;
                slide.y = 0f;
                // The hop follows the horizontal slide. At or below 0.1 speed the direction is
                // unreliable, so the owner's forward is used instead.
                var onward = p + (slide.sqrMagnitude > 0.01f ? slide.normalized : Owner.forward) * SkipDistance;
                onward.y = World.TryGround(onward, p.y + 1f, out float g) ? g : p.y;
                s.Hop(onward, 0.3f, 0.7f);
                Fx.Burst(FxKind.Puff, p, new Color(0.55f, 0.5f, 0.44f, 0.8f), 3, 1.2f, 0.25f, 0.35f, 0.05f);
                Sfx.Play(SfxId.Clang, 0.15f, 1.7f, 0.06f);
                return;
            }
            // Blast damage is 2.4 × Damage × scale, plus 25% per explosive rank.
            Detonate(p, radius, Damage * ShellDamage * s.Scale * (1f + 0.25f * ExplosiveRank), s.Element);
            if (s.Cluster)
                for (int i = 0; i < ClusterBomblets; i++)
                {
                    // Three bomblets spread 120 degrees apart with up to 25 degrees of random skew
                    // each, landing 1.6 to 2.6 units out.
                    float a = (i * (360f / ClusterBomblets) + Random.Range(-25f, 25f)) * Mathf.Deg2Rad;
                    var off = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(1.6f, 2.6f);
                    var to = p + off;
                    to.y = World.TryGround(to, p.y + 1f, out float gy) ? gy : p.y;
                    var b = shells.Get();
                    // Bomblets are launched with clustering off, so they never scatter bomblets of
                    // their own.
                    b.Launch(this, p + Vector3.up * 0.3f, to, 0.35f, 1.1f, 0.4f, 0, false, s.Element);
                    Dress(b);
                }
            // The landed shell goes back to the pool only after its bomblets are taken from it, so
            // none of them can be handed this same shell.
            shells.Release(s);
        }

        private void Detonate(Vector3 p, float radius, float damage, Element element)
        {
            var hits = AreaHits.Rent();
            EnemyRegistry.Query(p, radius, hits, true);
            // The shell's element stays active for the whole damage loop, so every enemy in the
            // blast gets it.
            using (ElementContext.Set(element, CarrierType.Signature))
                foreach (var enemy in hits)
                    if (enemy.IsAlive)
                    {
                        // Damage and crit are rolled separately for each enemy.
                        float dealt = Stats.RollDamage(damage, out bool crit);
                        EquipmentCombat.Deal(enemy, dealt, crit, Flat(enemy.Position - p) * 7f, EquipmentDamage.Signature, this);
                        RaiseHit(enemy, dealt, crit);
                    }
            AreaHits.Return(hits);
            Fx.Burst(FxKind.Spark, p + Vector3.up * 0.3f, new Color(1f, 0.55f, 0.15f), 14, 7f, 0.22f, 0.3f, 0.2f);
            Fx.Burst(FxKind.Puff, p + Vector3.up * 0.4f, new Color(0.25f, 0.23f, 0.22f, 0.9f), 7, 2.2f, 0.55f, 0.8f, radius * 0.3f);
            Fx.Burst(FxKind.Debris, p, new Color(0.35f, 0.3f, 0.25f), 5, 5f, 0.08f, 0.6f, 0.2f);
            Fx.Ring(p + Vector3.up * 0.1f, new Color(1f, 0.6f, 0.25f), radius, 22, 0.4f);
            Sfx.Play(SfxId.FireballBoom, 0.25f, 1.6f, 0.06f);
            DetonateLooks(p, radius);
        }

        /// <summary>Each refit that is on adds its own effect to the blast.</summary>
        private void DetonateLooks(Vector3 p, float radius)
        {
            if (!LooksOn) return;
            if (PlasmaLevel > 0) MajorLooks.PlasmaDetonation(p, PlasmaLevel, radius);
            if (ReactorLevel > 0) MajorLooks.ReactorDetonation(p, ReactorLevel, radius);
            if (TeslaLevel > 0) MajorLooks.TeslaDetonation(p, TeslaLevel, radius);
            if (FragLevel > 0) MajorLooks.FragBlast(p, FragLevel, radius, 1.2f);
        }

        private Action<Projectile, Enemy> explodeStandard;
        private Action<Projectile, Enemy> explodeRotary;
        private Action<Projectile, Enemy> explodeTip;

        private struct BoltPalette { public Color nose, head, body, tail, deep, accent; }

        private static readonly Color Explosive = new Color(1f, 0.55f, 0.15f);
        private static readonly Color CasingBrass = new Color(0.85f, 0.66f, 0.24f);
        private static readonly Color ShellSmoke = new Color(0.5f, 0.48f, 0.45f, 0.8f);

        /// <summary>
        /// Same condition as Sustained; Tier uses it to pick the sustained palette.
        /// </summary>
        private bool Tiered => kit != null && kit.Sustained;
        private bool Furnace => kit != null && kit.Furnace;

        /// <summary>Palette index: 0 to 3 by level (at 4, 7 and 10), 4 for explosive or marksman, 5 when sustained, 6 with the furnace.</summary>
        private int Tier
        {
            get
            {
                // The checks run in order: sustained wins over furnace, and both win over
                // explosive rank or marksman mode.
                if (Tiered) return CryoTier;
                if (Furnace) return MoltenTier;
                if (ExplosiveRank > 0 || mode == RifleMode.Marksman) return ExplosiveTier;
                // Level tiers step at 4, 7 and 10 when nothing above applies.
                return Level >= 10 ? 3 : Level >= 7 ? 2 : Level >= 4 ? 1 : 0;
            }
        }

        /// <summary>
        /// Each entry's position is its Tier index, and Awake builds one bolt pool per entry.
        /// </summary>
        private static readonly BoltPalette[] Palettes = new[]
        {
            P(n: new[] { 0.92f, 1f, 1f }, h: new[] { 0.5f, 0.95f, 1f }, b: new[] { 0.15f, 0.7f, 1f }, t: new[] { 0.1f, 0.4f, 0.95f }, d: new[] { 0.08f, 0.18f, 0.7f }, a: new[] { 0.75f, 1f, 1f }),
            P(n: new[] { 0.95f, 1f, 0.9f }, h: new[] { 0.6f, 1f, 0.6f }, b: new[] { 0.2f, 0.9f, 0.5f }, t: new[] { 0.1f, 0.65f, 0.45f }, d: new[] { 0.05f, 0.3f, 0.4f }, a: new[] { 0.8f, 1f, 0.7f }),
            P(n: new[] { 1f, 0.92f, 1f }, h: new[] { 1f, 0.6f, 1f }, b: new[] { 0.85f, 0.3f, 1f }, t: new[] { 0.55f, 0.2f, 0.95f }, d: new[] { 0.3f, 0.1f, 0.65f }, a: new[] { 1f, 0.8f, 1f }),
            P(n: new[] { 1f, 1f, 0.95f }, h: new[] { 1f, 0.95f, 0.55f }, b: new[] { 1f, 0.7f, 0.2f }, t: new[] { 1f, 0.4f, 0.15f }, d: new[] { 0.75f, 0.12f, 0.1f }, a: new[] { 1f, 1f, 0.8f }),
            // Explosive and marksman, then sustained, then furnace.
            P(n: new[] { 1f, 1f, 0.8f }, h: new[] { 1f, 0.85f, 0.3f }, b: new[] { 1f, 0.55f, 0.15f }, t: new[] { 0.9f, 0.3f, 0.1f }, d: new[] { 0.5f, 0.1f, 0.08f }, a: new[] { 1f, 0.9f, 0.4f }),
            P(n: new[] { 1f, 1f, 1f }, h: new[] { 0.85f, 0.97f, 1f }, b: new[] { 0.55f, 0.9f, 1f }, t: new[] { 0.35f, 0.7f, 0.95f }, d: new[] { 0.2f, 0.45f, 0.8f }, a: new[] { 1f, 1f, 1f }),
            P(n: new[] { 1f, 0.95f, 0.8f }, h: new[] { 1f, 0.6f, 0.25f }, b: new[] { 1f, 0.32f, 0.08f }, t: new[] { 0.85f, 0.15f, 0.05f }, d: new[] { 0.45f, 0.05f, 0.03f }, a: new[] { 1f, 0.85f, 0.4f }),
        };

        /// <summary>
        /// Each array holds red, green and blue; the three-value Color constructor gives alpha 1.
        /// </summary>
        private static BoltPalette P(float[] n, float[] h, float[] b, float[] t, float[] d, float[] a) => new BoltPalette
        {
            nose = new Color(n[0], n[1], n[2]), head = new Color(h[0], h[1], h[2]), body = new Color(b[0], b[1], b[2]), tail = new Color(t[0], t[1], t[2]), deep = new Color(d[0], d[1], d[2]), accent = new Color(a[0], a[1], a[2]),
        };

        /// <summary>
        /// Static, so one list serves every instance as scratch space for Nearest.
        /// </summary>
        private static readonly List<Enemy> targets = new List<Enemy>();
    }
}
