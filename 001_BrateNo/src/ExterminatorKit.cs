/*
 * Drives a character whose spray builds an infestation value on enemies and turns it into delayed
 * area bursts, along with the visuals for its four upgrade lines. Infest and Detonate mark an
 * enemy with Infestation -1 and queue a PendingBurst. Update fires each due entry through Burst,
 * whose own Infest calls on neighbours can queue more bursts and grow the chain counter that feeds
 * the meter. Markers, bugs and bombs are owned here and are pooled or destroyed by this class.
 * Handlers for Enemy.Killed and GasCloud.Exploded are added in Awake and removed in OnDestroy.
 * UpdateLooks runs at the end of each Update, turns the upgrade levels into tiers, and plays a
 * tier-up bloom only when a tier rises.
 */
using UnityEngine;

namespace BrateNo
{
    public class ExterminatorKit : CharacterKit
    {
        public static readonly Color Toxic = new Color(0.75f, 0.95f, 0.2f);
        public static readonly Color Flame = new Color(1f, 0.55f, 0.15f);
        public static readonly Color Ripe = new Color(1f, 0.3f, 0.2f);

        /// <summary>
        /// A queued burst. Update compares Due against Time.time and checks the enemy handle for
        /// Valid before bursting, so an enemy that went away while waiting is skipped.
        /// </summary>
        private struct PendingBurst
        {
            public EnemyRef Who;
            public float Due;
        }

        /// <summary>
        /// Throttle gaps in seconds: ShakeGap for Shake, HeavyGap for Heavy, PumpGap for PumpTank,
        /// SicGap for SicEm and CrossGap for CrossFlash. Calls inside a gap are dropped, not
        /// deferred, though PumpTank still plays a small flare.
        /// </summary>
        private const float ShakeGap = 0.25f;
        private const float HeavyGap = 0.07f;
        private const float PumpGap = 0.6f;
        private const float SicGap = 1.2f;
        private const float CrossGap = 0.4f;
        /// <summary>
        /// Bursts less than this many seconds apart extend the chain. Once this much time has
        /// passed since the last burst, the meter reads zero.
        /// </summary>
        private const float ChainWindow = 1.6f;

        /// <summary>
        /// Static, so every instance reuses the same surveyor for DeconFlash.
        /// </summary>
        private static readonly GroundRing deconGround = new GroundRing();

        private Transform looks;
        private Transform tank;
        private RopeFire pilot;
        private ZapperLantern lantern;
        private QuarantineCordon cordon;
        private MedicCross cross;
        /// <summary>
        /// Tiers last seen by UpdateLooks, compared each frame to detect a rise.
        /// </summary>
        private int fireTier, zapTier, hazmatTier, beetleTier;
        /// <summary>
        /// Per-frame budget for marker effects. UpdateLooks resets it to 3 and TakeMarkerFx spends
        /// it.
        /// </summary>
        private int markerFx;
        /// <summary>
        /// Countdown to the next tank smoke puff at fire tier 3 and above.
        /// </summary>
        private float smoulder;
        /// <summary>
        /// True when markers were dressed last frame, so one more Dress pass runs after every level
        /// drops to zero.
        /// </summary>
        private bool markersDressed;
        private System.Action<Vector3, float, Element> onGasExploded;
        private ComponentPool<InfestMarker> markerPool;
        private ComponentPool<BugBomb> bombPool;
        /// <summary>
        /// Number of bursts in the current chain; lastBurst holds the time of the latest one.
        /// </summary>
        private int chain;
        private int bestShown;
        /// <summary>
        /// Set by TryActivate only when the ability is awakened. Update drops a second bomb on
        /// landing and then clears it.
        /// </summary>
        private bool leaping;
        private float leapClock;
        private Vector3 sprayDir = Vector3.forward;

        /// <summary>
        /// Bursts waiting for their Due time. Entries that Burst adds mid-walk go to the end, above
        /// the current index, so they are not visited until a later frame.
        /// </summary>
        private readonly System.Collections.Generic.List<PendingBurst> pending =
            new System.Collections.Generic.List<PendingBurst>();
        /// <summary>
        /// One pooled marker per infested enemy, capped at 60 entries by Infest. Update releases
        /// each marker whose Track returns false.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Enemy, InfestMarker> markers =
            new System.Collections.Generic.Dictionary<Enemy, InfestMarker>();
        /// <summary>
        /// Scratch list so that markers are removed after enumerating the dictionary rather than
        /// during it.
        /// </summary>
        private readonly System.Collections.Generic.List<Enemy> stale = new System.Collections.Generic.List<Enemy>();
        private readonly System.Collections.Generic.List<InsectBug> bugs = new System.Collections.Generic.List<InsectBug>();

        /// <summary>
        /// Raised by Burst before damage is dealt, with the enemy, the position, the final radius
        /// and whether it is a fire burst.
        /// </summary>
        public event System.Action<Enemy, Vector3, float, bool> Bursting;
        public event System.Action<Vector3> BugReturned;
        public void RaiseBugReturned(Vector3 at) => BugReturned?.Invoke(at);

        public float BugDamageScale = 1f;

        /// <summary>
        /// Clears every fusion modifier, including the GasCloud flags set through the type rather
        /// than an instance, so a new fusion set starts from defaults.
        /// </summary>
        public override void ResetFusionMods()
        {
            FireBursts = BurstsSpreadFire = QuarantineHeals = false;
            Quarantine = null;
            BugDamageScale = 1f;
            GasCloud.HurtsPlayer = GasCloud.ScalesWithInfestation = GasCloud.Backdraft = false;
        }

        /// <summary>
        /// Starts far enough in the past that the first burst begins a chain of 1 and the meter
        /// reads zero.
        /// </summary>
        private float lastBurst = -10f;

        /// <summary>
        /// Forces a burst whatever the infestation level, with a shorter 0.02 to 0.08 s delay than
        /// Infest uses. Dead enemies and ones already pending (Infestation below zero) are ignored,
        /// so a repeat call can't queue a duplicate.
        /// </summary>
        public void Detonate(Enemy e)
        {
            if (!e.IsAlive || e.Infestation < 0f) return;
            e.Infestation = -1f;
            pending.Add(new PendingBurst { Who = new EnemyRef(e), Due = Time.time + Random.Range(0.02f, 0.08f) });
        }

        /// <summary>
        /// GasMinInfest is the least infestation that leaves a cloud on death. QuarantinePrime
        /// multiplies spray inside the aura. QuarantineHealShare is the fraction of burst damage
        /// per hit that comes back as healing.
        /// </summary>
        public const float GasMinInfest = 0.2f;
        public const float GasBaseRadius = 1.5f;
        public const float GasRadiusPerInfest = 1.5f;
        public const float GasPowerShare = 0.8f;
        public const float FireBurstRadius = 1.5f;
        public const float QuarantinePrime = 1.5f;
        public const float QuarantineHealShare = 0.01f;

        public bool FireBursts;
        public AuraWeapon Quarantine;
        public bool QuarantineHeals;
        public bool BurstsSpreadFire;

        /// <summary>
        /// Runs on every enemy death, and a pending burst (Infestation -1) counts as full
        /// infestation. Example: infestation 0.6 with Area 1 gives radius 1.5 + 1.5 × 0.6 = 2.4,
        /// while 0.1 is below 0.2 and leaves no cloud.
        /// </summary>
        private void OnGas(Enemy e)
        {
            float i = e.Infestation < 0f ? 1f : e.Infestation;
            if (i < GasMinInfest) return;
            GasCloud.Spawn(e.FeetPosition,
                (GasBaseRadius + GasRadiusPerInfest * i) * Stats.Get(StatType.Area),
                BurstDamage * GasPowerShare * Stats.Get(StatType.Damage), i);
        }

        public int FireLevel, ZapLevel, HazmatLevel;
        public bool HazmatDetonates;
        public int BeetleLevel;

        /// <summary>
        /// Created on first access as a child of this object and tagged as attack effects; later
        /// calls return the cached transform.
        /// </summary>
        internal Transform LooksRoot
        {
            get
            {
                if (looks != null) return looks;
                var r = new GameObject("Fusion Looks");
                r.transform.SetParent(transform, false);
                AttackFx.Tag(r);
                return looks = r.transform;
            }
        }

        /// <summary>
        /// Falls back to a point just above the body when there is no rig.
        /// </summary>
        internal Vector3 NozzleTip => Rig != null ? Rig.PointPosition("Nozzle") : transform.position + Vector3.up * 0.2f;
        private Vector3 Feet => transform.position + Vector3.down * 0.9f;
        /// <summary>
        /// Caches the chest's Tank child once it is found. While the child is missing, each access
        /// retries the lookup and returns null.
        /// </summary>
        internal Transform Tank => tank != null ? tank : (Rig != null && Rig.Chest != null ? tank = Rig.Chest.Find("Tank") : null);
        private Vector3 TankTop => Tank != null ? Tank.position + Tank.up * 0.28f : transform.position + Vector3.up * 0.8f;
        internal Vector3 SprayDir => sprayDir;

        /// <summary>
        /// Keeps only the horizontal part. A vertical or zero input leaves the previous sprayDir in
        /// place, so sprayDir never becomes zero.
        /// </summary>
        internal void Sprayed(Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude > 1e-4f) sprayDir = dir.normalized;
        }

        /// <summary>
        /// The delegate is kept in a field so TearDownLooks removes exactly the handler that was
        /// added.
        /// </summary>
        private void SetUpLooks()
        {
            onGasExploded = OnGasExploded;
            GasCloud.Exploded += onGasExploded;
        }

        private void TearDownLooks()
        {
            GasCloud.Exploded -= onGasExploded;
            if (cordon != null) Destroy(cordon.gameObject);
        }

        /// <summary>
        /// Each level maps through PestLooks.Tier. A rise plays that line's tier-up once, while a
        /// drop only updates the cached tier.
        /// </summary>
        private void UpdateLooks(float dt)
        {
            markerFx = 3;
            int t = PestLooks.Tier(FireLevel);
            if (t != fireTier) { bool up = t > fireTier; fireTier = t; if (up) FireTierUp(); }
            t = PestLooks.Tier(ZapLevel);
            if (t != zapTier) { bool up = t > zapTier; zapTier = t; if (up) ZapTierUp(); }
            t = PestLooks.Tier(HazmatLevel);
            if (t != hazmatTier) { bool up = t > hazmatTier; hazmatTier = t; if (up) HazmatTierUp(); }
            t = PestLooks.Tier(BeetleLevel);
            if (t != beetleTier) { bool up = t > beetleTier; beetleTier = t; if (up) BeetleTierUp(); }
            UpdateFire(dt);
            UpdateZapper();
            UpdateCordon();
            if (cross != null) cross.Follow(Rig != null && Rig.Head != null ? Rig.Head.position : transform.position + Vector3.up);
            bool on = FireLevel > 0 || ZapLevel > 0 || HazmatLevel > 0 || BeetleLevel > 0;
            if (on || markersDressed)
                using (AttackFx.Begin())
                    foreach (var pair in markers) pair.Value.Dress(this, dt);
            markersDressed = on;
            UpdateGasLooks(dt);
        }

        /// <summary>
        /// Returns true for the first three calls after each UpdateLooks (counter 3, 2, 1) and
        /// false after that, which caps marker effects per frame.
        /// </summary>
        internal bool TakeMarkerFx() => markerFx-- > 0;

        private float lastShake = -9f;
        private float lastHeavy = -9f;
        /// <summary>
        /// Shakes within ShakeGap of the last one are dropped, not queued.
        /// </summary>
        private void Shake(float amount)
        {
            if (Time.time - lastShake < ShakeGap) return;
            lastShake = Time.time;
            ThirdPersonCamera.Shake(amount);
        }
        /// <summary>
        /// Returns true at most once per HeavyGap. Callers pass !Heavy(), which is true when a
        /// heavy call already ran within the gap.
        /// </summary>
        private bool Heavy()
        {
            if (Time.time - lastHeavy < HeavyGap) return false;
            lastHeavy = Time.time;
            return true;
        }

        // Infested burst looks per upgrade line. Returns true when they drew the body's burst.
        private bool BurstLooks(Enemy e, Vector3 c, float r, bool fire)
        {
            // With no upgrade line unlocked, this returns false and the caller draws its default
            // burst.
            if (FireLevel <= 0 && ZapLevel <= 0 && HazmatLevel <= 0 && BeetleLevel <= 0) return false;
            bool bodies = false;
            Vector3 torso = c + Vector3.down * e.HalfHeight * 0.8f;
            using (AttackFx.Begin())
            {
                if (FireLevel > 0)
                {
                    // A fire burst draws a fireball that counts as the body's burst. A non-fire
                    // burst with fire levels gets only sparks.
                    if (fire) { PestLooks.Fireball(c, r, FireLevel, torso, !Heavy()); if (fireTier >= 3) Shake(0.03f + 0.012f * fireTier); bodies = true; }
                    else Fx.Burst(FxKind.Spark, c, FireRopeLooks.For(FireLevel).Crack, 2 + fireTier, 3f, 0.06f, 0.35f, 0.2f);
                }
                if (ZapLevel > 0) PestLooks.ZapPop(c, r, zapTier, false);
                // Contained looks need a non-fire burst inside the quarantine aura. They also
                // count as the body's burst, and they flash the cross when quarantine heals.
                if (HazmatLevel > 0 && !fire && Quarantine != null && Quarantine.Covers(c))
                {
                    PestLooks.Contained(c, r, hazmatTier, torso);
                    bodies = true;
                    if (QuarantineHeals) CrossFlash();
                }
                if (BeetleLevel > 0) MandibleLooks.BurstBite(c, r, beetleTier, Heavy());
            }
            return bodies;
        }

        /// <summary>
        /// Pilot flare times scheduled by PumpTank; -1 means none is pending.
        /// </summary>
        private float flareA = -1f, flareB = -1f;

        /// <summary>
        /// Builds the pilot light lazily once the nozzle point exists, then keeps its level in
        /// step. With no fire level, pending flares are cancelled so none fires after the line is
        /// gone.
        /// </summary>
        private void UpdateFire(float dt)
        {
            if (pilot == null && FireLevel > 0 && Rig != null && Rig.Point("Nozzle") != null)
            {
                var go = new GameObject("Pilot Light");
                go.transform.SetParent(LooksRoot, false);
                AttackFx.Tag(go);
                pilot = RopeFire.On(go.transform).Ball(Rig.Point("Nozzle"), 0.05f, 0.55f);
            }
            if (pilot != null && pilot.Level != FireLevel) pilot.Level = FireLevel;
            if (FireLevel <= 0) { flareA = flareB = -1f; return; }
            // Flares run on the shared clock, not dt-integration.
            if (flareA >= 0f && Time.time >= flareA) { flareA = -1f; PilotFlare(0.7f); }
            if (flareB >= 0f && Time.time >= flareB) { flareB = -1f; PilotFlare(0.7f); }
            // smoulder only counts down at tier 3 and above, because the tier test short-circuits
            // first. The base interval is 0.45 s at tier 3, 0.30 s at tier 4, and 0.15 s at tier 5
            // and beyond since Lerp clamps, each scaled by 0.7 to 1.3.
            if (fireTier < 3 || (smoulder -= dt) > 0f) return;
            smoulder = Mathf.Lerp(0.45f, 0.15f, (fireTier - 3) / 2f) * Random.Range(0.7f, 1.3f);
            var look = FireRopeLooks.For(FireLevel);
            using (AttackFx.Begin())
            {
                Fx.Burst(FxKind.Puff, TankTop, look.SmokeColor, 1, 0.5f, 0.2f + 0.04f * fireTier, 0.8f, 0.08f);
                Fx.Burst(FxKind.Spark, TankTop, look.Crack, 1, 1.5f, 0.05f, 0.4f, 0.1f);
            }
        }

        // The new tier blooms the instant the level-up lands.
        private void FireTierUp()
        {
            int tier = Mathf.Max(1, FireLevel);
            var look = FireRopeLooks.For(tier);
            if (pilot != null) pilot.Ignite();
            using (AttackFx.Begin())
            {
                RopeFire.Burst(NozzleTip, tier, 1.6f);
                RopeFire.Burst(TankTop, tier, 0.9f);
                RopeFire.Ring(Feet, tier, 2.2f + 0.3f * fireTier);
            }
            Popup(PestLooks.FireName(fireTier), Opaque(look.Outer), 1.25f);
            Sfx.Play(SfxId.FireballLaunch, 0.4f, 1.2f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        private static Color Opaque(Color c) => new Color(c.r, c.g, c.b, 1f);

        // Flare the pilot itself.
        private void PilotFlare(float size)
        {
            if (FireLevel <= 0) return;
            if (pilot != null) pilot.Ignite();
            using (AttackFx.Begin()) RopeFire.Burst(NozzleTip, FireLevel, size);
            Sfx.Play(SfxId.FireballLaunch, 0.1f, Random.Range(1.6f, 1.9f), 0.06f);
        }

        /// <summary>
        /// Earliest times at which PumpTank, SicEm and CrossFlash may act again.
        /// </summary>
        private float nextPump, nextSic, nextCross;

        /// <summary>
        /// Inside PumpGap only a small flare plays. Otherwise, with an animator, the pump animation
        /// plays and flares are scheduled 0.12 and 0.28 s later for UpdateFire to fire. Without an
        /// animator, a single flare plays at once.
        /// </summary>
        public void PumpTank()
        {
            if (Time.time < nextPump) { PilotFlare(0.6f); return; }
            nextPump = Time.time + PumpGap;
            if (Anim == null) { PilotFlare(0.7f); return; }
            Anim.Play(ArmMoves.TankPump, false, sprayDir, 1f);
            flareA = Time.time + 0.12f;
            flareB = Time.time + 0.28f;
        }

        /// <summary>
        /// Returns whatever Anim.Play returns, or 0 without an animator. A target within 0.1 units
        /// of the body falls back to sprayDir, so the arm never aims along a near-zero vector.
        /// </summary>
        public float Blowtorch(Vector3 toward)
        {
            if (Anim == null) return 0f;
            Vector3 d = toward - transform.position;
            return Anim.Play(ArmMoves.Blowtorch, true, d.sqrMagnitude > 0.01f ? d : sprayDir, 1f);
        }

        /// <summary>
        /// Needs a fire level. The hose roar runs only if the player carries a SprayWeapon, but the
        /// flare and sound play either way.
        /// </summary>
        public void Roar(Vector3 toward)
        {
            if (FireLevel <= 0) return;
            var hose = this.Player != null && this.Player.Weapons != null
                ? (this.Player.Weapons.Get(typeof(SprayWeapon)) as SprayWeapon) : null;
            if (hose != null) hose.Roar(toward, FireLevel);
            PilotFlare(1.2f);
            Sfx.Play(SfxId.FireballLaunch, 0.35f, 0.9f, 0.06f);
            if (fireTier >= 3) Shake(0.04f + 0.01f * fireTier);
        }

        public void HatchLooks(Vector3 nest, int level)
        {
            using (AttackFx.Begin()) PestLooks.Nest(nest, Mathf.Max(1, level));
            Shake(0.04f + 0.015f * PestLooks.Tier(level));
        }

        /// <summary>
        /// The lantern is created once zap is unlocked and the tank is found. After that it tracks
        /// ZapLevel every frame, including a drop back to zero.
        /// </summary>
        private void UpdateZapper()
        {
            if (lantern == null && ZapLevel > 0 && Tank != null) lantern = ZapperLantern.Make(this, Tank);
            if (lantern != null) lantern.Level = ZapLevel;
        }

        private void ZapTierUp()
        {
            var c = PestLooks.UV(zapTier);
            if (lantern != null) lantern.Flash(1f);
            using (AttackFx.Begin())
            {
                Vector3 top = TankTop;
                // The arc count grows with tier: 4 at tier 1, 6 at tier 3.
                for (int i = 0; i < 3 + zapTier; i++)
                    ZapArc.Play(top, top + Random.onUnitSphere * 1.3f, c, 0.22f, 0.05f);
                Fx.Burst(FxKind.Spark, top, c, 10 + 2 * zapTier, 5f, 0.08f, 0.3f, 0.15f);
                Fx.Ring(Feet, c, 2f + 0.3f * zapTier, 24, 0.35f);
            }
            if (lantern != null) lantern.Crawl();
            Popup(PestLooks.ZapName(zapTier), c, 1.25f);
            Sfx.Play(SfxId.Zap, 0.5f, 1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        public float ZapperFlick(Vector3 toward)
        {
            if (lantern != null) { lantern.Flash(0.6f); lantern.Crawl(); }
            if (Anim == null) return 0f;
            Vector3 d = toward - transform.position;
            return Anim.Play(ArmMoves.ZapperFlick, true, d.sqrMagnitude > 0.01f ? d : sprayDir, 1f);
        }

        public void ZapVolleyLooks()
        {
            if (lantern != null) lantern.Flash(1f);
            var c = PestLooks.UV(Mathf.Max(1, zapTier));
            using (AttackFx.Begin())
            {
                Fx.Burst(FxKind.Spark, NozzleTip, c, 8 + 2 * zapTier, 3.5f, 0.08f, 0.25f, 0.08f);
                Fx.Burst(FxKind.Spark, NozzleTip, Color.white, 3, 2f, 0.14f, 0.1f, 0.05f);
            }
        }

        public void ZapPop(Vector3 c, float r)
        {
            using (AttackFx.Begin()) PestLooks.ZapPop(c, r, Mathf.Max(1, zapTier), true);
        }

        /// <summary>
        /// Colour and width for zap chains, with at least tier 1 for the colour. Width is 0.06 +
        /// 0.012 × 3 = 0.096 at tier 3.
        /// </summary>
        public Color ChainColor => PestLooks.UV(Mathf.Max(1, zapTier));
        public float ChainWidth => 0.06f + 0.012f * zapTier;

        /// <summary>
        /// The cordon appears once hazmat is unlocked, but it shows level 0 while no Quarantine
        /// aura is set.
        /// </summary>
        private void UpdateCordon()
        {
            if (cordon == null && HazmatLevel > 0) cordon = QuarantineCordon.Make();
            if (cordon == null) return;
            cordon.Level = Quarantine != null ? HazmatLevel : 0;
            cordon.Aura = Quarantine;
        }

        private void HazmatTierUp()
        {
            if (cordon != null) cordon.Flash();
            if (Quarantine != null) Quarantine.Flare(1f);
            var yel = PestLooks.HazardYellow;
            using (AttackFx.Begin())
            {
                Fx.Ring(Feet, yel, 2.2f + 0.3f * hazmatTier, 26, 0.4f);
                Fx.Burst(FxKind.Puff, transform.position, PestLooks.Decon, 8 + 2 * hazmatTier, 2.5f, 0.5f, 0.8f, 0.4f);
            }
            Popup(PestLooks.HazmatName(hazmatTier), yel, 1.25f);
            Sfx.Play(SfxId.AlarmBell, 0.25f, 1.1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        /// <summary>
        /// Throttled to once per CrossGap. The cross is made under LooksRoot on first use and then
        /// follows the head in UpdateLooks.
        /// </summary>
        private void CrossFlash()
        {
            if (Time.time < nextCross) return;
            nextCross = Time.time + CrossGap;
            if (cross == null) cross = MedicCross.Make(LooksRoot);
            cross.Flash();
        }

        public void DeconSweep()
        {
            if (Anim != null) Anim.Play(ArmMoves.DeconSweep, true, sprayDir, 1f);
        }

        /// <summary>
        /// The rings sit 0.8 below the given centre. Puffs are spaced evenly round 95% of the
        /// radius: at tier 1 there are 12, one every 30 degrees, each lifted 0.3 × that radius
        /// above the surveyed ground height.
        /// </summary>
        public void DeconFlash(Vector3 center, float radius)
        {
            if (cordon != null) cordon.Flash();
            int tier = Mathf.Max(1, hazmatTier);
            using (AttackFx.Begin())
            {
                var c = center + Vector3.down * 0.8f;
                Fx.Ring(c, PestLooks.Decon, radius, 40, 0.6f);
                Fx.Ring(c + Vector3.up * 0.1f, PestLooks.HazardYellow, radius * 0.7f, 28, 0.35f);
                // Steam puffs follow the ground survey around the ring.
                int n = 10 + 2 * tier;
                float ir = radius * 0.95f;
                var meta = deconGround.Survey(c, ir, n, 3f);
                for (int i = 0; i < n; i++)
                {
                    float rad = i * Mathf.PI * 2f / n;
                    var p = new Vector3(c.x + Mathf.Cos(rad) * ir, meta.Height(i, ir) + 0.3f * ir,
                                        c.z + Mathf.Sin(rad) * ir);
                    Fx.Burst(FxKind.Puff, p, PestLooks.Decon, 1, 0.8f, 0.5f + 0.06f * tier, 0.8f, 0.2f);
                }
            }
            Sfx.Play(SfxId.Spray, 0.45f, 0.6f, 0.06f);
            Shake(0.05f);
        }

        /// <summary>
        /// Pulses the OrbitWeapon when the player has one; the rest of the bloom plays regardless.
        /// </summary>
        private void BeetleTierUp()
        {
            var orbit = this.Player != null && this.Player.Weapons != null
                ? (this.Player.Weapons.Get(typeof(OrbitWeapon)) as OrbitWeapon) : null;
            if (orbit != null) orbit.Pulse(1f);
            using (AttackFx.Begin())
            {
                MandibleLooks.BurstBite(Feet + Vector3.up * 0.3f, 2.2f + 0.2f * beetleTier, beetleTier, true);
            }
            Popup(PestLooks.BeetleName(beetleTier), MandibleLooks.Shell(beetleTier), 1.25f);
            Sfx.Play(SfxId.Slice, 0.45f, 0.7f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        /// <summary>
        /// Throttled to once per SicGap and skipped without an animator.
        /// </summary>
        public void SicEm(Vector3 at)
        {
            if (Anim == null || Time.time < nextSic) return;
            nextSic = Time.time + SicGap;
            Anim.Play(ArmMoves.SicEm, true, at - transform.position, 1f);
        }

        public void BiteLooks(Vector3 at, float r)
        {
            using (AttackFx.Begin()) MandibleLooks.Bite(at, r, Mathf.Max(1, beetleTier));
        }

        /// <summary>
        /// Only fire and shock explosions get extra looks, and only when the matching line is
        /// unlocked.
        /// </summary>
        private void OnGasExploded(Vector3 c, float radius, Element element)
        {
            using (AttackFx.Begin())
            {
                if (element == Element.Fire && FireLevel > 0)
                {
                    PestLooks.GasFire(c, radius, FireLevel, !Heavy());
                    if (fireTier >= 3) Shake(0.03f + 0.01f * fireTier);
                }
                else if (element == Element.Shock && ZapLevel > 0) PestLooks.GasZap(c, radius, zapTier);
            }
        }

        private float gasFx;
        /// <summary>
        /// Needs fire or zap at tier 2 or more. Every 0.12 s, one random active cloud gets a spark
        /// and, half the time, an arc.
        /// </summary>
        private void UpdateGasLooks(float dt)
        {
            if ((FireLevel <= 0 || fireTier < 2) && (ZapLevel <= 0 || zapTier < 2)) return;
            if (GasCloud.Active.Count == 0 || (gasFx -= dt) > 0f) return;
            gasFx = 0.12f;
            var g = GasCloud.Active[Random.Range(0, GasCloud.Active.Count)];
            Vector3 c = g.transform.position;
            float r = g.Radius;
            using (AttackFx.Begin())
            {
                if (FireLevel > 0 && fireTier >= 2)
                    Fx.Burst(FxKind.Spark, c + Random.insideUnitSphere * r * 0.6f, FireRopeLooks.For(FireLevel).Crack,
                             1, 0.8f, 0.05f, 0.5f, 0.05f);
                // One visible arc at a time: each is a LineRenderer burst.
                if (ZapLevel > 0 && zapTier >= 2 && Random.value < 0.5f)
                    ZapArc.Play(c + Random.insideUnitSphere * r * 0.5f, c + Random.insideUnitSphere * r * 0.5f,
                                PestLooks.UV(zapTier), 0.08f, 0.025f);
            }
        }

        /// <summary>
        /// Bug cap: 14 plus any sigil bonus.
        /// </summary>
        private int MaxBugs => 14 + SigilEffects.CarrierCapBonus;
        private int Potent => Rank("potent");
        private int Contagious => Rank("contagious");
        private bool Inside => Rank("inside") > 0;

        /// <summary>
        /// Worked numbers with Contagious 2, Area 1 and player level 5: radius 2.2 × 1.6 = 3.52,
        /// damage (14 + 12) × 0.7 = 18.2, and spread 0.4 × 2 = 0.8 infestation per neighbour.
        /// </summary>
        private float BurstRadius => 2.2f * (1 + 0.3f * Contagious) * Stats.Get(StatType.Area);
        private float BurstDamage => (14f + 3f * (Player.Experience.Level - 1)) * (1f - 0.15f * Contagious);
        private float Spread => 0.4f * (1 + 0.5f * Contagious);
        public float BugDamage => 6f + 1.5f * (Player.Experience.Level - 1);

        public override float AbilityCooldown => 5f;
        public override string MeterLabel => "CHAIN";
        /// <summary>
        /// Within ChainWindow the meter is chain / 10, capped at 1. A chain of 4 reads 0.4, and 10
        /// or more reads full, which also sets MeterAlert.
        /// </summary>
        public override float MeterValue => Time.time - lastBurst < ChainWindow ? Mathf.Min(chain, 10) / 10f : 0f;
        /// <summary>
        /// Shows the chain count while a chain of 2 or more is live, then the number of orbiting
        /// bugs, then a prompt.
        /// </summary>
        public override string MeterText => Time.time - lastBurst < ChainWindow && chain > 1
            ? $"CHAIN ×{chain}" : bugs.Count > 0 ? $"{bugs.Count} bugs in orbit" : "Spray to prime";
        public override bool MeterAlert => MeterValue >= 1f;
        public override UnityEngine.Color MeterColor => Rank("pilot") > 0 ? Flame : Toxic;

        /// <summary>
        /// Subscribes to Enemy.Killed; OnDestroy removes the handler so a destroyed kit stops
        /// spawning gas.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            markerPool = new ComponentPool<InfestMarker>(InfestMarker.Create);
            bombPool = new ComponentPool<BugBomb>(BugBomb.Create);
            Enemy.Killed += OnGas;
            SetUpLooks();
        }

        /// <summary>
        /// Unsubscribes both event handlers and destroys the bugs this kit spawned.
        /// </summary>
        private void OnDestroy()
        {
            Enemy.Killed -= OnGas;
            TearDownLooks();
            foreach (var b in bugs) if (b != null) Destroy(b.gameObject);
        }

        // Called by the spray each tick. Accumulates; bursts at 1+.
        public void Infest(Enemy e, float amount)
        {
            // Dead enemies and ones already pending (Infestation -1) are skipped.
            if (!e.IsAlive || e.Infestation < 0f) return;
            // Blocked for a while after a fire burst.
            if (Time.time < e.InfestBlockedUntil) return;
            // The quarantine factor applies first, then Potent and the boss factor. Example:
            // amount 0.1 with Potent 2 adds 0.1 × 1.7 = 0.17, 0.0425 on a boss, and 0.255 inside
            // the aura.
            if (Quarantine != null && Quarantine.Covers(e.Position)) amount *= QuarantinePrime;
            e.Infestation += amount * (1f + 0.35f * Potent) * (e.IsBoss ? 0.25f : 1f);

            // Markers are limited to 60. Enemies beyond that still infest and burst, just without
            // a marker.
            if (!markers.ContainsKey(e) && markers.Count < 60)
            {
                var marker = markerPool.Get();
                marker.Attach(e);
                markers[e] = marker;
            }

            // Crossing 1 sets the -1 sentinel, so further spray, Detonate and neighbour spread
            // ignore the enemy until Burst resets it to 0.
            if (e.Infestation < 1f) return;
            e.Infestation = -1f;
            pending.Add(new PendingBurst { Who = new EnemyRef(e), Due = Time.time + Random.Range(0.08f, 0.16f) });
        }

        /// <summary>
        /// Resolves one queued burst. It deals damage around the enemy, spreads infestation to
        /// neighbours, plays effects, counts the chain and spawns bugs.
        /// </summary>
        private void Burst(Enemy e)
        {
            var at = e.Position;
            e.Infestation = 0f;
            // A fire burst needs the FireBursts mod and a burning enemy. Its radius is 1.5 times
            // larger and it spreads no infestation.
            bool element = FireBursts && e.IsBurning;
            float aoe = BurstRadius * (element ? 1.5f : 1f);
            Bursting?.Invoke(e, at, aoe, element);
            int hits = AreaHits.Damage(Stats, at, aoe, BurstDamage, 5f, null, false, EquipmentDamage.Other, this,
                                       element ? Element.Fire : Element.None, CarrierType.None);
            // Example: 18.2 burst damage, Damage 1 and 5 hits give 18.2 × 5 × 0.01 = 0.91 health.
            if (QuarantineHeals && Quarantine != null && Quarantine.Covers(at))
                Health.Heal(BurstDamage * Stats.Get(StatType.Damage) * hits * QuarantineHealShare, false, true);
            // After a fire burst, Infest ignores this enemy for 4 s.
            if (element) e.InfestBlockedUntil = Time.time + 4f;
            else
            {
                bool flames = BurstsSpreadFire;
                // Spreading can push neighbours past 1 and queue their bursts, which is how chains
                // form. The bursting enemy itself is excluded.
                AreaHits.ForEach(at, aoe, n =>
                {
                    if (n != e)
                    {
                        Infest(n, Spread);
                        if (flames) n.Ignite(BurstDamage, 3f);
                    }
                }, false);
                // Every cloud whose centre lies inside the burst radius is lit with fire.
                if (flames)
                    foreach (var g in GasCloud.Active)
                        if ((g.transform.position - at).sqrMagnitude < aoe * aoe) g.Light(Element.Fire, 0.1f);
            }

            var glow = Rank("pilot") > 0 ? Flame : Toxic;
            // The default debris, puff and ring are drawn only when no upgrade looks drew the
            // body's burst.
            if (!BurstLooks(e, at, aoe, element))
            {
                Fx.Burst(FxKind.Debris, at, new Color(0.1f, 0.1f, 0.08f), 14, 5f, 0.06f, 0.7f, 0.1f);
                Fx.Burst(FxKind.Puff, at, new Color(glow.r, glow.g, glow.b, 0.8f), 10, 3f, 0.5f, 0.6f, 0.1f);
                Fx.Ring(at + Vector3.down * e.HalfHeight * 0.8f, glow, aoe, 18, 0.35f);
            }
            Sfx.Play(SfxId.Squelch, 0.45f, Random.Range(0.9f, 1.3f), 0.06f);
            Sfx.Play(SfxId.Skitter, 0.3f, 1.3f, 0.06f);

            // Example: bursts at 0.0, 1.0 and 3.0 s give chains of 1, 2 and then 1 again, since
            // 2.0 s exceeds the 1.6 s window.
            chain = Time.time - lastBurst < ChainWindow ? chain + 1 : 1;
            lastBurst = Time.time;
            // Once the chain reaches 5, the equipment trigger is asked on every burst. The shield
            // scales with max health and with the stack count of the same item.
            if (chain >= 5f && (EquipmentCombat.Inventory?.Trigger(43, 8f) ?? false))
                EquipmentCombat.Inventory.AddShield(Health.Max * 0.15f * EquipmentCombat.Stacks(43));
            // Callouts fire only on these exact counts, so each one shows once per chain.
            if (chain == 5 || chain == 10 || chain == 20)
            {
                string word = chain >= 20 ? "PANDEMIC!" : chain >= 10 ? "INFESTATION!" : "OUTBREAK!";
                DamagePopups.Spawn(at + Vector3.up * 2f, word, glow, 1.2f + chain * 0.01f);
            }

            // Adds up to two bugs per burst until MaxBugs is reached. Destroyed bugs are pruned
            // first so they don't count toward the cap.
            if (Inside)
            {
                bugs.RemoveAll(b => b == null);
                for (int n = 0; n < 2 && bugs.Count < MaxBugs; n++) bugs.Add(InsectBug.Spawn(this, at));
            }
        }

        protected override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            // A zero time step skips everything below, including pending bursts, marker upkeep,
            // the leap and the looks.
            if (dt <= 0f) return;

            // Walks backwards so that RemoveAt keeps the remaining lower indices valid.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (Time.time < pending[i].Due) continue;
                var p = pending[i];
                pending.RemoveAt(i);
                if (p.Who.Valid) Burst(p.Who.Enemy);
            }

            stale.Clear();
            foreach (var pair in markers)
                if (!pair.Value.Track()) stale.Add(pair.Key);
            foreach (var e in stale)
            {
                markerPool.Release(markers[e]);
                markers.Remove(e);
            }

            bugs.RemoveAll(b => b == null);

            // Pack energy fills the shoulder canister.
            if (Rig != null) Rig.Intensity = Mathf.Clamp01(MeterValue + bugs.Count / 14f);

            if (leaping)
            {
                leapClock += dt;
                // && binds before ||, so the leap ends once grounded after 0.2 s, or at 1.6 s
                // regardless. The 0.2 s floor stops the grounded state at take-off from counting
                // as a landing.
                if (leapClock > 0.2f && Controller.IsGrounded || leapClock > 1.6f)
                {
                    leaping = false;
                    var p = transform.position + Vector3.down * 0.9f;
                    // Snaps the bomb to ground probed from half a unit above the feet; if no
                    // ground is found, the raw point is kept.
                    if (World.TryGround(p, p.y + 0.5f, out float gy)) p.y = gy;
                    // The bomb hands itself back to the pool through the callback.
                    bombPool.Get().Init(this, p, r => bombPool.Release(r));
                    Sfx.Play(SfxId.Spray, 0.4f, 0.8f, 0.06f);
                }
            }
            UpdateLooks(dt);
        }

        /// <summary>
        /// The feet are captured before the dash, so the first bomb lands at the take-off point.
        /// The leap flag arms the landing bomb only when the ability is awakened.
        /// </summary>
        protected override bool TryActivate()
        {
            var a = Controller.AimDirection;
            var feet = transform.position + Vector3.down * 0.9f;
            Controller.Dash(a * 13f * AbilityReach + Vector3.up * 9f, 0.5f, 2f, false, 0.5f);
            Health.GrantInvulnerability(0.3f);
            if (Anim != null) { Anim.Lean(15f, 0.4f); Anim.Throw(false, -120f, 0.1f); }
            if (World.TryGround(feet, feet.y + 0.5f, out float gy)) feet.y = gy;
            bombPool.Get().Init(this, feet, r => bombPool.Release(r));
            leaping = AbilityAwakened;
            leapClock = 0f;
            Sfx.Play(SfxId.Whoosh, 0.6f, 0.9f, 0.06f);
            Sfx.Play(SfxId.Spray, 0.5f, 0.7f, 0.06f);
            Popup("FUMIGATING!", Toxic, 1f);
            return true;
        }
    }
}
