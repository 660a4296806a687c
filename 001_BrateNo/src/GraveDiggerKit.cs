/*
 * Runs the gravedigger's kit: it keeps a capped list of open graves, charges the nearest grave
 * when an enemy dies within 5 units of it, and uses its ability to dash underground and burst out
 * with area damage and a fresh grave. Each frame Update prunes destroyed graves, turns the
 * shovel's grip, drives the element visuals and advances any tunnel. Shovel swings go through
 * PlaySwing, which stamps the times at which UpdateLooks later fires Land and Heave, so element
 * effects follow the animation rather than the call. Fire, zap, holy and saw levels map through
 * GraveLooks.Tier to shown tiers, and each rise plays a one-off tier-up effect. The visual root is
 * built on the first upgrade, and EnsureLooks then subscribes the eruption effects to the kit's
 * own Erupted event.
 */
namespace BrateNo
{
    using System.Collections.Generic;
    using UnityEngine;
    
    /// <summary>
    /// The gravedigger: she digs graves that charge from nearby kills, tunnels as her ability,
    /// and her shovel shows her fire, zap, holy and saw upgrades.
    /// </summary>
    public class GraveDiggerKit : CharacterKit
    {
        /// <summary>
        /// Charge ceiling that Exhume fills nearby graves up to; MeterText counts a grave as
        /// charged from 4, half of this.
        /// </summary>
        public const int MaxCharge = 8;
        /// <summary>
        /// Euler angles in degrees for the shovel pivot's local rotation; UpdateGrip blends from
        /// the carry grip toward the swing or plant grip while a move plays.
        /// </summary>
        public static readonly Vector3 CarryGrip = new Vector3(-37f, 0f, -8f);
        public static readonly Vector3 SwingGrip = new Vector3(145f, 0f, 6f);
        public static readonly Vector3 PlantGrip = new Vector3(-90f, 0f, 0f);
        public static readonly Color Dirt = new Color(0.32f, 0.24f, 0.16f);
        public static readonly Color Wisp = new Color(0.6f, 1f, 0.75f);
        public static readonly Color Bone = new Color(0.92f, 0.9f, 0.82f);
        /// <summary>
        /// Scratch list shared by every instance, which lets Exhume gather graves before charging
        /// them; it is cleared before and after each use, so it holds nothing between calls.
        /// </summary>
        private static readonly List<OpenGrave> exhumed = new List<OpenGrave>();
        /// <summary>
        /// Frame of the last Moonlit call; starting at -10 keeps the moonlight window in
        /// UpdateHallowed shut until Moonlit is first called, since frameCount minus -10 is at
        /// least 10.
        /// </summary>
        private int moonlitFrame = -10;
        private ShovelShine shine;
        private Moonbeam moonbeam;
        private OpenGrave moonlitGrave;
        private OpenGrave blessGrave;
        private const float BlessGap = 2.5f;
        /// <summary>
        /// Time at which a pending blessing lands; a negative value means none is pending, and
        /// UpdateHallowed sets it back to -1 once it lands.
        /// </summary>
        private float blessAt = -1f;
        /// <summary>
        /// Earliest time Bless may start another swing, pushed BlessGap seconds ahead only when a
        /// swing really starts.
        /// </summary>
        private float blessMoveReady;
        /// <summary>
        /// Upgrade levels set from outside; a level above zero enables that element's chop, heave
        /// and eruption effects, and UpdateLooks turns each into a shown tier through
        /// GraveLooks.Tier.
        /// </summary>
        public int FireLevel;
        public int ZapLevel;
        public int HolyLevel;
        public int SawLevel;
        /// <summary>
        /// Point in move time at which a dig's heave fires; PlaySwing divides it by gripRate to get
        /// the wall-clock delay.
        /// </summary>
        private const float HeaveKey = 0.38f;
        private const float FlourishGap = 1f;
        /// <summary>
        /// Six graves at plot rank 0 and two more per rank: rank 2 allows 10.
        /// </summary>
        public int MaxGraves => 6 + 2 * this.Rank("plot");

        /// <summary>
        /// 12 at plot rank 0, growing by half of that per rank: rank 2 gives 12 × (1 + 1) = 24.
        /// </summary>
        public float GraveLife => 12f * (1f + 0.5f * this.Rank("plot"));

        /// <summary>
        /// Grows by 2 per player level above 1, then by 60% per deeper rank: level 5 with rank 1
        /// gives (8 + 8) × 1.6 = 25.6.
        /// </summary>
        public float GraveDamage => (8f + 2f * (this.Player.Experience.Level - 1)) * (1f + 0.6f * this.Rank("deeper"));

        /// <summary>
        /// Rank 1 of deeper gives 0.45 × 1.5 = 0.675.
        /// </summary>
        public float StumbleTime => 0.45f * (1f + 0.5f * this.Rank("deeper"));

        /// <summary>
        /// Fusion multiplier, brought back to 1 by ResetFusionMods together with BoneDamageScale.
        /// </summary>
        public float BurningTrapScale = 1f;

        public bool Artillery => this.Rank("artillery") > 0;

        public float BoneDamageScale = 1f;

        /// <summary>
        /// Level 3 at the default scale gives (10 + 4) × 1 = 14.
        /// </summary>
        public float BoneDamage => (10f + 2f * (this.Player.Experience.Level - 1)) * BoneDamageScale;

        /// <summary>
        /// Returns the live list itself, not a copy, so it can hold destroyed graves until the next
        /// Update or Dig prunes them.
        /// </summary>
        public List<OpenGrave> Graves
        {
            get
            {
                return this.graves;
            }
        }

        /// <summary>
        /// Events can only be invoked inside this class, so outside code fires these through the
        /// three Raise methods; the kit itself subscribes only EruptLooks, to Erupted, once looks
        /// are built.
        /// </summary>
        public event System.Action<OpenGrave> GraveCharged;
        public event System.Action<OpenGrave> GraveFull;
        public event System.Action<OpenGrave, float> Erupted;

        public void RaiseCharged(OpenGrave g)
        {
            this.GraveCharged?.Invoke(g);
        }

        public void RaiseFull(OpenGrave g)
        {
            this.GraveFull?.Invoke(g);
        }

        public void RaiseErupted(OpenGrave g, float radius)
        {
            this.Erupted?.Invoke(g, radius);
        }

        public override void ResetFusionMods()
        {
            // Both fusion multipliers return to their neutral value of 1.
            this.BurningTrapScale = this.BoneDamageScale = 1f;
        }

        /// <summary>The nearest open grave within range of a point, if any.</summary>
        public OpenGrave NearestGrave(Vector3 p, float within)
        {
            OpenGrave best = null;
            // The best distance starts at the squared range, so only graves strictly inside it
            // qualify; a within of 0 always returns null.
            float bestD = within * within;
            for (int i = 0; i < this.graves.Count; i++)
            {
                OpenGrave g = this.graves[i];
                // Destroyed graves can still sit in the list between prunes; Unity's overloaded ==
                // null skips them.
                if (g == null)
                {
                    continue;
                }
                Vector3 d = g.transform.position - p;
                // Distance is taken on the ground plane, so a grave above or below the point
                // counts by its horizontal offset alone.
                d.y = 0f;
                // Strict comparison, so on an exact tie the earlier grave in the list is kept.
                if (d.sqrMagnitude < bestD)
                {
                    best = g;
                    bestD = d.sqrMagnitude;
                }
            }

            return best;
        }

        public bool Overcrowded => this.Rank("overcrowded") > 0;

        /// <summary>
        /// 30 at level 1 and 6 more per level: level 4 gives 48.
        /// </summary>
        public float EruptDamage => 30f + 6f * (this.Player.Experience.Level - 1);

        private List<OpenGrave> graves = new List<OpenGrave>();
        /// <summary>
        /// Grows by 3 per level above 1, then scales by AbilityPower: level 3 with power 1.5 gives
        /// 22 × 1.5 = 33.
        /// </summary>
        private float TunnelDamage => (16f + 3f * (this.Player.Experience.Level - 1)) * this.AbilityPower;

        public override float AbilityCooldown => 5.5f;
        public override string MeterLabel => "GRAVES";
        /// <summary>
        /// Fraction of the cap in use: 3 graves of 6 gives 0.5; Update also feeds it to the rig's
        /// intensity.
        /// </summary>
        public override float MeterValue => (float)this.graves.Count / this.MaxGraves;

        public override string MeterText
        {
            get
            {
                // A grave counts as charged at charge 4 or more; five graves with two of them at 4
                // or above read "5 open, 2 charged".
                int charged = 0;
                foreach (OpenGrave g in this.graves)
                {
                    if (g != null && g.Charge >= 4)
                    {
                        charged++;
                    }
                }

                return this.graves.Count == 0 ? "Nobody's buried yet" : $"{this.graves.Count} open, {charged} charged";
            }
        }

        public override UnityEngine.Color MeterColor => Wisp;

        protected override void Awake()
        {
            base.Awake();
            // The handler sits on a static event, so OnDestroy must remove it or the event would
            // keep calling into a destroyed kit.
            Enemy.Killed += this.OnEnemyKilled;
        }

        private void OnDestroy()
        {
            Enemy.Killed -= this.OnEnemyKilled;
            // Each remaining grave's object is destroyed along with the kit.
            foreach (OpenGrave g in this.graves)
            {
                if (g != null)
                {
                    Object.Destroy(g.gameObject);
                }
            }
        }

        public void Dig(Vector3 at)
        {
            // Prunes destroyed graves first, so the spacing loop can read their transforms and the
            // cap counts only live graves.
            this.graves.RemoveAll(g => g == null);
            // Takes the ground height at the point, passing a height one unit above it; if no
            // ground is found, nothing is dug.
            if (!World.TryGround(at, at.y + 1f, out float ground))
            {
                return;
            }

            at.y = ground;
            foreach (OpenGrave g in this.graves)
            {
                // Refuses a spot closer than about 1.22 units (1.5 squared, measured in 3D) to any
                // grave, so repeated digs on one spot add nothing.
                if ((g.transform.position - at).sqrMagnitude < 1.5f)
                {
                    return;
                }
            }

            // At the cap the oldest grave, at index 0, is filled in and dropped, since new graves
            // are always appended at the end.
            if (this.graves.Count >= this.MaxGraves)
            {
                this.graves[0].FillIn();
                this.graves.RemoveAt(0);
            }

            this.graves.Add(OpenGrave.Open(this, at));
            Sfx.Play(SfxId.Dig, 0.45f, 0.9f, 0.06f);
        }

        private void OnEnemyKilled(Enemy e)
        {
            OpenGrave giving = null;
            // Only the grave nearest the dead enemy's feet, within 5 units (25 squared, measured
            // in 3D), gains charge, given the enemy's position; with no grave in range the kill
            // charges nothing.
            float best = 25f;
            foreach (OpenGrave g in this.graves)
            {
                if (g == null)
                {
                    continue;
                }
                float d = (g.transform.position - e.FeetPosition).sqrMagnitude;
                if (d < best)
                {
                    giving = g;
                    best = d;
                }
            }

            if (giving != null)
            {
                giving.AddCharge(e.Position);
            }
        }

        /// <summary>Marks a grave as moonlit for this frame.</summary>
        public void Moonlit(OpenGrave g)
        {
            // Must be called every frame to keep the moonbeam; UpdateHallowed drops it once two
            // frames pass without a call.
            this.moonlitGrave = g;
            this.moonlitFrame = Time.frameCount;
        }

        /// <summary>
        /// Blesses a grave: swings at it when the hand is free and the gap has passed, and
        /// lands the blessing once the swing is done. Returns the delay, at least 0.01.
        /// </summary>
        public float Bless(OpenGrave g)
        {
            // With no grave or no holy level nothing is scheduled and 0 is returned, below the
            // 0.01 floor of a real blessing.
            if (g == null || this.HolyLevel <= 0)
            {
                return 0f;
            }

            // Swings only once BlessGap has passed since the last swing that started; Flourish can
            // still return 0 when she is busy or within its own one-second gap, and then the
            // blessing lands on the next check with no swing.
            float hand = Time.time >= this.blessMoveReady ? this.Flourish(ArmMoves.GraveBlessing, g.Position) : 0f;
            if (hand > 0f)
            {
                this.blessMoveReady = Time.time + BlessGap;
            }

            // Calling again before a blessing lands retargets it to the new grave and resets its
            // landing time, so only the latest one fires.
            this.blessGrave = g;
            this.blessAt = Time.time + hand;
            // A 0.4-second swing returns 0.4; no swing returns 0.01.
            return Mathf.Max(0.01f, hand);
        }

        private void UpdateHallowed(float dt)
        {
            // The shine is made once, only after EnsureLooks has built looksRoot and bladeHeart,
            // and is kept if the tier later drops; its Tier just follows holyTier, down to 0.
            if (this.holyTier > 0 && this.shine == null && this.bladeHeart != null)
            {
                this.shine = ShovelShine.On(this.looksRoot, this.bladeHeart);
            }

            if (this.shine != null)
            {
                this.shine.Tier = this.holyTier;
            }

            // Moonlight only while a grave was marked this frame or the last.
            bool here = this.holyTier > 0 && this.moonlitGrave != null && Time.frameCount - this.moonlitFrame <= 1;
            // The moonbeam is made on first need and kept; while no grave is moonlit it is passed
            // null in place of a position.
            if (here && this.moonbeam == null)
            {
                this.moonbeam = Moonbeam.Create(this.looksRoot);
            }

            if (this.moonbeam != null)
            {
                this.moonbeam.Shine(here ? this.moonlitGrave.Position : (Vector3?)null, this.holyTier);
            }

            // The blessing lands on its grave once the swing is done.
            if (this.blessAt >= 0f && Time.time >= this.blessAt)
            {
                // Cleared before the checks, so a blessing fires at most once; it is dropped
                // without effect if the grave is gone or the holy tier has fallen to zero.
                this.blessAt = -1f;
                if (this.blessGrave != null && this.holyTier > 0)
                {
                    using (AttackFx.Scope real = AttackFx.Begin())
                    {
                        KitchenBeam.Play(this.blessGrave.Position, 1.1f, 5f + 0.5f * this.holyTier, GraveLooks.Holy(this.holyTier), 0.6f);
                        this.blessGrave.Hallow();
                        Sfx.Play(SfxId.Ding, 0.22f, 0.62f, 0.06f);
                    }
                }
            }
        }

        private void HolyTierUp(int tier)
        {
            // Called by Step only when the shown holy tier rises; graves whose HolyShown is set
            // are hallowed again so they match the new tier.
            Color c = GraveLooks.Holy(tier);
            using (AttackFx.Scope real = AttackFx.Begin())
            {
                KitchenBeam.Play(this.LooksFeet, 1.3f, 6f + 0.5f * tier, c, 0.7f);
                Fx.Ring(this.LooksFeet + Vector3.up * 0.1f, c, 2f + 0.3f * tier, 24, 0.35f);
                Fx.Burst(FxKind.Spark, this.BladeTip, c, 12 + 2 * tier, 4f, 0.09f, 0.5f, 0.2f);
                foreach (OpenGrave g in this.graves)
                {
                    if (g != null && g.HolyShown)
                    {
                        g.Hallow();
                    }
                }
            }

            if (this.shine != null)
            {
                this.shine.Flare(1f);
            }

            this.Popup(GraveLooks.HolyName(tier), c, 1.25f);
            Sfx.Play(SfxId.Ding, 0.35f, 0.55f, 0.06f);
            if (this.Anim != null)
            {
                this.Anim.Pose(BodyPose.Flex, 0.6f);
            }
        }

        private void ChopHoly(Vector3 at, bool slam)
        {
            Color c = GraveLooks.Holy(this.holyTier);
            // Sparks grow with the tier, 7 at tier 1 and 9 at tier 2.
            Fx.Burst(FxKind.Spark, at + Vector3.up * 0.15f, c, 5 + 2 * this.holyTier, BlessGap, 0.07f, 0.5f, 0.15f);
            // The ground ring shows from tier 2, or at any tier for a cleave or ground-plant
            // landing.
            if (this.holyTier >= 2 || slam)
            {
                Fx.Ring(at + Vector3.up * 0.06f, c, 0.6f + 0.12f * this.holyTier, 14, 0.22f);
            }

            if (this.shine != null)
            {
                this.shine.Flare(0.6f);
            }
        }

        private void HeaveHoly(Vector3 blade)
        {
            Fx.Burst(FxKind.Spark, blade, GraveLooks.Holy(this.holyTier), 4 + this.holyTier, 1.5f, 0.06f, 0.7f, 0.2f);
        }

        private void EruptHoly(Vector3 c, float radius)
        {
            // The ring's radius matches the eruption's radius, so the flash outlines the area it
            // covers.
            KitchenBeam.Play(c, 1.6f, 6f, GraveLooks.Holy(this.holyTier), 0.7f);
            Fx.Ring(c + Vector3.up * 0.15f, GraveLooks.Holy(this.holyTier), radius, 26, 0.35f);
        }

        /// <summary>
        /// Flat unit heading of the last swing; a swing given a near-zero direction keeps the
        /// previous one, and it starts as forward.
        /// </summary>
        public UnityEngine.Vector3 SwingDir { get; private set; } = UnityEngine.Vector3.forward;

        /// <summary>
        /// Time the current swing's blade lands, -1 before any swing.
        /// </summary>
        public float BladeLandsAt { get; private set; } = -1f;

        private UnityEngine.Transform shovelPivot;
        private UnityEngine.Transform bladePivot;
        private UnityEngine.Transform bladeHeart;
        private UnityEngine.Transform lantern;
        private UnityEngine.Transform looksRoot;
        private ArmMove gripMove;
        /// <summary>
        /// gripMove is cleared when its move ends, while landingMove keeps the last move so Land
        /// can still choose its chop after the move is over.
        /// </summary>
        private ArmMove landingMove;
        private float gripStart;
        private Vector3 gripTo = SwingGrip;
        private Vector3 gripNow = CarryGrip;
        /// <summary>
        /// Ratio of move time to wall time, 1 when a swing's cycle is near zero.
        /// </summary>
        private float gripRate = 1f;
        private float heaveAt;
        private float flourishReady;
        private float crackleTimer;
        /// <summary>
        /// One-shot flags that PlaySwing sets and UpdateLooks clears when the blade lands or
        /// heaves.
        /// </summary>
        private bool landPending;
        private bool heavePending;
        private bool looksReady;
        private RopeFire shovelFire;
        /// <summary>
        /// Tiers already announced; Step compares each with the tier from its level and plays the
        /// tier-up effect only when it climbs.
        /// </summary>
        private int fireTier;
        private int zapTier;
        private int holyTier;
        private int sawTier;
        private MeshRenderer teeth;
        private MeshFilter teethFilter;
        private OrbitWeapon sawWeapon;

        private OrbitWeapon Saws
        {
            get
            {
                // Looks the orbit weapon up on first use and caches it; while none is found, every
                // access tries again.
                if (this.sawWeapon == null && this.Player != null && this.Player.Weapons != null)
                {
                    this.sawWeapon = this.Player.Weapons.Get(typeof(OrbitWeapon)) as OrbitWeapon;
                }

                return this.sawWeapon;
            }
        }

        /// <summary>
        /// The bone teeth on her blade: shown while a saw tier is held, their mesh and
        /// material following the tier.
        /// </summary>
        private void UpdateOssuary(float dt)
        {
            // At tier 0 the teeth are hidden, not destroyed, so a later tier reuses the same
            // object.
            if (this.sawTier <= 0)
            {
                if (this.teeth != null)
                {
                    this.teeth.gameObject.SetActive(false);
                }

                return;
            }

            if (this.teeth == null && this.bladePivot != null)
            {
                // Made once on the blade, with the mesh and material for the tier at that moment.
                this.teeth = GraveMeshes.Attach(this.bladePivot, "Bone Teeth", GraveMeshes.Teeth(this.sawTier, out Material keyed), keyed, out this.teethFilter);
                this.teeth.gameObject.layer = 31;
            }

            if (this.teeth == null)
            {
                return;
            }

            this.teeth.gameObject.SetActive(true);
            Mesh wanted = GraveMeshes.Teeth(this.sawTier, out Material mat);
            // The mesh and material are swapped only when the tier's mesh differs by reference
            // from the current one.
            if (this.teethFilter.sharedMesh == wanted)
            {
                return;
            }

            this.teethFilter.sharedMesh = wanted;
            this.teeth.sharedMaterial = mat;
        }

        /// <summary>Her ward: a lean toward the grave, a streak to it, and a rattle.</summary>
        public void Ward(OpenGrave g)
        {
            // Needs a grave and a saw level; if Flourish declines, the lean is skipped but the
            // streak and rattle still play.
            if (g == null || this.SawLevel <= 0)
            {
                return;
            }

            this.Flourish(ArmMoves.ShovelLean, g.Position);
            using (AttackFx.Scope shown = AttackFx.Begin())
            {
                GraveLooks.WardStreak(this.transform.position, g.Position, this.sawTier);
            }

            g.Rattle();
        }

        /// <summary>A saw tier comes around: bone bursts from the blade, and every grave rattles and throws a shard.</summary>
        private void SawTierUp(int tier)
        {
            Color tint = GraveLooks.SawGlow(tier);
            using (AttackFx.Scope shown = AttackFx.Begin())
            {
                Fx.Burst(FxKind.Debris, this.BladeTip, GraveVoxels.Bone, 10 + 2 * tier, 4f, 0.07f, 0.6f, 0.15f);
                Fx.Ring(this.LooksFeet + Vector3.up * 0.1f, tint, 2f + 0.3f * tier, 24, 0.35f);
                // Each live grave rattles and throws one shard to a point 1.5 units out in a
                // random 3D direction.
                foreach (OpenGrave g in this.graves)
                {
                    if (g == null)
                    {
                        continue;
                    }

                    g.Rattle();
                    BoneShard.Throw(g.Position + Vector3.up * 0.3f, g.Position + Random.insideUnitSphere.normalized * 1.5f, tier);
                }
            }

            // Null when the player holds no orbit weapon, and then there is no pulse.
            if (this.Saws != null)
            {
                this.Saws.Pulse(0.9f);
            }

            // The popup turns from bone to soul colour at tier 3.
            this.Popup(GraveLooks.SawName(tier), tier >= 3 ? GraveVoxels.Soul : GraveVoxels.Bone, 1.25f);
            Sfx.Play(SfxId.Slice, 0.35f, 0.8f, 0.06f);
            Sfx.Play(SfxId.Clang, 0.2f, 1.3f, 0.06f);
            if (this.Anim != null)
            {
                this.Anim.Pose(BodyPose.Flex, 0.6f);
            }
        }

        /// <summary>Every bite throws a little bone up; from the third tier, soul sparks too.</summary>
        private void ChopSaw(Vector3 at, bool slam)
        {
            // Bone bits grow with the tier: 6 at tier 1, 8 at tier 2.
            Fx.Burst(FxKind.Debris, at + Vector3.up * 0.15f, GraveVoxels.BoneShade, 4 + 2 * this.sawTier, 3.5f, 0.05f, 0.5f, 0.12f);
            if (this.sawTier >= 3)
            {
                Fx.Burst(FxKind.Spark, at + Vector3.up * 0.2f, GraveVoxels.Soul, 3 + this.sawTier, 3f, 0.06f, 0.3f, 0.1f);
            }

            Sfx.Play(SfxId.Slice, 0.1f, UnityEngine.Random.Range(0.8f, 0.95f), 0.06f);
        }

        /// <summary>Lifting the blade in a heave throws bone shards behind her: one, or two from the third tier.</summary>
        private void HeaveSaw(Vector3 blade)
        {
            // Shards land behind her, opposite the last swing, 1.5 to 2.5 units from her feet and
            // jittered up to 0.6 on each ground axis.
            Vector3 back = -this.SwingDir;
            int n = this.sawTier >= 3 ? 2 : 1;
            for (int i = 0; i < n; i++)
            {
                float reach = UnityEngine.Random.Range(1.5f, BlessGap);
                Vector3 spot = this.LooksFeet + back * reach + new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 0f, UnityEngine.Random.Range(-0.6f, 0.6f));
                BoneShard.Throw(blade, spot, this.sawTier);
            }
        }

        /// <summary>Six shards thrown outward around the grave.</summary>
        private void EruptSaw(Vector3 c)
        {
            for (int i = 0; i < 6; i++)
            {
                // Six headings 60 degrees apart, each jittered by up to 15, keep the shards spread
                // around the grave; they land 1.5 to 2.6 units out.
                Vector3 dir = Quaternion.Euler(0f, i * 60f + UnityEngine.Random.Range(-15f, 15f), 0f) * Vector3.forward;
                BoneShard.Throw(c + Vector3.up * 0.3f, c + dir * UnityEngine.Random.Range(1.5f, 2.6f), this.sawTier);
            }
        }

        /// <summary>
        /// Where the blade point is in the world; without a blade, a point ahead of her along
        /// the swing.
        /// </summary>
        public Vector3 BladeTip
        {
            get
            {
                // Finds the rig's blade point on first need; the tip is 0.36 up the pivot's local
                // y, and the fallback is 0.9 below her origin and 1.8 along SwingDir.
                if (this.bladePivot == null)
                {
                    this.FindShovel();
                }

                return this.bladePivot != null ? this.bladePivot.TransformPoint(0f, 0.36f, 0f) : this.transform.position + Vector3.down * 0.9f + this.SwingDir * 1.8f;
            }
        }

        /// <summary>Where the blade meets the ground, at most 3 units out from her feet.</summary>
        public Vector3 BladeGround
        {
            get
            {
                Vector3 feet = this.LooksFeet;
                Vector3 reach = this.BladeTip - feet;
                reach.y = 0f;
                // A tip 4 units out flattens to a 4-unit offset and is clamped to 3 along the same
                // heading; a tip 2 units out is used as it is.
                if (reach.sqrMagnitude > 9f)
                {
                    reach = reach.normalized * 3f;
                }

                return feet + reach;
            }
        }

        /// <summary>
        /// Her feet sit 0.92 below the transform's origin; rings and ground effects anchor here.
        /// </summary>
        private Vector3 LooksFeet => this.transform.position + Vector3.down * 0.92f;

        private void FindShovel()
        {
            // The shovel pivot is the blade point's parent, so turning it in UpdateGrip carries
            // the blade; the lantern is searched only until it is found.
            this.bladePivot = this.Rig != null ? this.Rig.Point("Blade") : null;
            this.shovelPivot = this.bladePivot != null ? this.bladePivot.parent : null;
            if (this.lantern == null && this.Rig != null && this.Rig.Pelvis != null)
            {
                this.lantern = this.Rig.Pelvis.Find("Lantern");
            }
        }

        /// <summary>
        /// Plays a shovel move toward a direction and times the grip, the landing and the heave
        /// to it. Returns the cycle.
        /// </summary>
        public float PlaySwing(ArmMove m, Vector3 dir, float interval)
        {
            if (this.Anim == null || m == null)
            {
                // With no animator or move it returns 0 and leaves every timer untouched.
                return 0f;
            }

            float cycle = this.Anim.PlayAttack(m, true, dir, interval);
            this.gripMove = this.landingMove = m;
            this.gripStart = Time.time;
            // Maps wall time onto move time: Release 0.5 over a 1-second cycle gives 0.5, so
            // UpdateGrip advances the move half as fast as the clock.
            this.gripRate = cycle > 0.0001f ? m.Release / cycle : 1f;
            // Ground and lean moves plant the shovel; every other move swings it.
            this.gripTo = m == ArmMoves.ShovelGround || m == ArmMoves.ShovelLean ? PlantGrip : SwingGrip;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f)
            {
                this.SwingDir = dir.normalized;
            }

            // The blade lands when the cycle ends; only a dig also heaves, at HeaveKey in move
            // time, which at gripRate 0.5 is 0.76 seconds in.
            this.BladeLandsAt = Time.time + cycle;
            this.landPending = true;
            this.heavePending = m == ArmMoves.ShovelDig;
            this.heaveAt = Time.time + HeaveKey / this.gripRate;
            return cycle;
        }

        /// <summary>
        /// A <paramref name="m"/> swing toward a point. Plays nothing if she is busy or swung
        /// along less than a second ago.
        /// </summary>
        public float Flourish(ArmMove m, Vector3 toward)
        {
            // Declines with 0 while Anim.Playing(null) holds or within a second of the last
            // flourish.
            if (this.Anim == null || this.Anim.Playing(null) || Time.time < this.flourishReady)
            {
                return 0f;
            }

            Vector3 dir = toward - this.transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                // A target right at her position falls back to her facing.
                dir = this.transform.forward;
            }

            // The one-second gap is set before the swing plays, so a flourish whose swing returns
            // 0 still blocks the next one.
            this.flourishReady = Time.time + 1f;
            // Passes interval 0 and floors the result at 0.01, so a started flourish never reads
            // as declined.
            return Mathf.Max(0.01f, this.PlaySwing(m, dir, 0f));
        }

        private void UpdateLooks(float dt)
        {
            // The grip turns even with no upgrades at all.
            this.UpdateGrip(dt);
            // With no level above zero, the landing and heave flags below still clear when due but
            // play nothing.
            bool any = this.FireLevel > 0 || this.ZapLevel > 0 || this.HolyLevel > 0 || this.SawLevel > 0;
            if (any)
            {
                this.EnsureLooks();
            }

            if (this.landPending && Time.time >= this.BladeLandsAt)
            {
                this.landPending = false;
                if (any)
                {
                    using (AttackFx.Scope a = AttackFx.Begin())
                    {
                        this.Land();
                    }
                }
            }

            if (this.heavePending && Time.time >= this.heaveAt)
            {
                this.heavePending = false;
                if (any)
                {
                    using (AttackFx.Scope l = AttackFx.Begin())
                    {
                        this.Heave();
                    }
                }
            }

            // EnsureLooks above sets this the first time any level is positive, so tier tracking
            // starts on that same frame.
            if (!this.looksReady)
            {
                return;
            }

            if (this.shovelFire != null)
            {
                this.shovelFire.Level = this.FireLevel;
            }

            // A jump of several tiers in one frame announces only the final tier, once.
            GraveDiggerKit.Step(ref this.fireTier, GraveLooks.Tier(this.FireLevel), this.FireTierUp);
            GraveDiggerKit.Step(ref this.zapTier, GraveLooks.Tier(this.ZapLevel), this.ZapTierUp);
            GraveDiggerKit.Step(ref this.holyTier, GraveLooks.Tier(this.HolyLevel), this.HolyTierUp);
            GraveDiggerKit.Step(ref this.sawTier, GraveLooks.Tier(this.SawLevel), this.SawTierUp);
            if (this.zapTier > 0)
            {
                this.Crackle(dt);
            }

            this.UpdateHallowed(dt);
            this.UpdateOssuary(dt);
        }

        /// <summary>Announces a trick the first time its tier comes around; drops go quiet.</summary>
        private static void Step(ref int shown, int tier, System.Action<int> up)
        {
            // Shown 1 and tier 3 sets shown to 3 and calls up(3) once; a later tier 0 sets shown
            // to 0 with no call, and rising back to 1 announces again.
            if (tier == shown)
            {
                return;
            }

            bool rose = tier > shown;
            shown = tier;
            if (rose)
            {
                up(tier);
            }
        }

        /// <summary>
        /// Turns the shovel from its carry grip toward the move's grip while a move plays,
        /// and back to carry once the move is done.
        /// </summary>
        private void UpdateGrip(float dt)
        {
            if (this.shovelPivot == null)
            {
                this.FindShovel();
                if (this.shovelPivot == null)
                {
                    return;
                }
            }

            float blend = 0f;
            if (this.gripMove != null)
            {
                // lived is the move time since the grip began; the grip lets go when the animator
                // stops this move or lived reaches the move's Length.
                float lived = (Time.time - this.gripStart) * this.gripRate;
                float range = this.gripMove.Length;
                if (this.Anim == null || !this.Anim.Playing(this.gripMove) || lived >= range)
                {
                    this.gripMove = null;
                }
                else
                {
                    // The first factor ramps the grip in over the first 0.035 of move time; the
                    // second takes it back out across the move's final FadeOut.
                    blend = ProcAnim.Smooth01(lived / 0.035f) * (1f - ProcAnim.SmoothRange(range - this.gripMove.FadeOut, range, lived));
                }
            }

            Vector3 want = Vector3.Lerp(CarryGrip, this.gripTo, blend);
            // At 4000 degrees per second even a 180-degree change is reached in about 0.045
            // seconds, which caps how far the shovel snaps in a frame.
            this.gripNow = Vector3.MoveTowards(this.gripNow, want, dt * 4000f);
            this.shovelPivot.localRotation = Quaternion.Euler(this.gripNow);
        }

        private void EnsureLooks()
        {
            if (this.looksReady)
            {
                return;
            }

            // Set first, so this runs once even if no blade is found; then no heart or fire ball
            // is made and the shine never appears.
            this.looksReady = true;
            GameObject root = new GameObject("Shovel Looks");
            root.transform.SetParent(this.transform, false);
            AttackFx.Tag(root);
            this.looksRoot = root.transform;
            if (this.bladePivot == null)
            {
                this.FindShovel();
            }

            if (this.bladePivot != null)
            {
                // The heart sits on the blade itself, so the fire ball rides the swing.
                this.bladeHeart = ModelKit.Pivot(this.bladePivot, "Blade Heart", new Vector3(0f, 0.2f, 0f), default(Vector3));
                this.shovelFire = RopeFire.On(this.looksRoot).Ball(this.bladeHeart, 0.16f, 0.75f);
            }

            this.Erupted += this.EruptLooks;
        }

        /// <summary>Her landing blow: each element's chop where the blade meets the ground.</summary>
        private void Land()
        {
            Vector3 c = this.BladeGround;
            // put marks a cleave or a ground plant; fire takes only a cleave as its heavy case and
            // zap only a ground plant.
            bool put = this.landingMove == ArmMoves.ShovelCleave || this.landingMove == ArmMoves.ShovelGround;
            if (this.FireLevel > 0)
            {
                // Fire is passed its raw level, while zap, holy and saw go by their shown tiers.
                GraveLooks.ChopFire(c, this.SwingDir, this.FireLevel, this.landingMove == ArmMoves.ShovelCleave);
            }

            if (this.ZapLevel > 0)
            {
                GraveLooks.ChopZap(c, this.SwingDir, this.zapTier, this.landingMove == ArmMoves.ShovelGround);
            }

            if (this.HolyLevel > 0)
            {
                this.ChopHoly(c, put);
            }

            if (this.SawLevel > 0)
            {
                this.ChopSaw(c, put);
            }
        }

        /// <summary>The heave out: each element's effect at the blade tip.</summary>
        private void Heave()
        {
            // Each element plays only while its level is above zero; fire is passed its level, zap
            // its shown tier.
            Vector3 blade = this.BladeTip;
            if (this.FireLevel > 0)
            {
                GraveLooks.HeaveFire(blade, this.FireLevel);
            }

            if (this.ZapLevel > 0)
            {
                GraveLooks.HeaveZap(blade, this.zapTier);
            }

            if (this.HolyLevel > 0)
            {
                this.HeaveHoly(blade);
            }

            if (this.SawLevel > 0)
            {
                this.HeaveSaw(blade);
            }
        }

        /// <summary>A fire tier comes around: the blade kindles, the graves catch.</summary>
        private void FireTierUp(int tier)
        {
            // The current level picks the fire look and burst; the tier only widens the ring, 2.5
            // at tier 1, and names the popup.
            int level = this.FireLevel;
            FireRopeLook look = FireRopeLooks.For(level);
            using (AttackFx.Scope a = AttackFx.Begin())
            {
                if (this.shovelFire != null)
                {
                    this.shovelFire.Ignite();
                }

                RopeFire.Burst(this.BladeTip, level, 1.6f);
                RopeFire.Ring(this.LooksFeet + Vector3.up * 0.1f, level, 2.2f + 0.3f * tier);
                foreach (OpenGrave g in this.graves)
                {
                    if (g != null)
                    {
                        g.Kindle(true);
                    }
                }
            }

            this.Popup(GraveLooks.FireName(tier), look.Outer, 1.25f);
            Sfx.Play(SfxId.FireballLaunch, 0.4f, 1.1f, 0.06f);
            if (this.Anim != null)
            {
                this.Anim.Pose(BodyPose.Flex, 0.6f);
            }
        }

        /// <summary>A zap tier comes around: the blade arms, the nearby graves' rods flash.</summary>
        private void ZapTierUp(int tier)
        {
            Color c = GraveLooks.Arc(tier);
            Vector3 blade = this.BladeTip;
            using (AttackFx.Scope a = AttackFx.Begin())
            {
                int arcs = 3 + tier;
                for (int i = 0; i < arcs; i++)
                {
                    ZapArc.Play(blade, blade + Random.onUnitSphere * 1.2f, c, 0.2f, 0.05f);
                }

                Fx.Burst(FxKind.Spark, blade, c, 10 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
                Fx.Ring(this.LooksFeet + Vector3.up * 0.1f, c, 2f + 0.3f * tier, 24, 0.35f);
                int crawled = 0;
                foreach (OpenGrave g in this.graves)
                {
                    // Only graves within 14 units (196 squared) get a crawl and a rod flash, and
                    // at most six: the post-increment lets counts 0 to 5 through and breaks on the
                    // seventh.
                    if (g == null || (g.Position - this.transform.position).sqrMagnitude > 196f)
                    {
                        continue;
                    }

                    if (crawled++ >= 6)
                    {
                        break;
                    }

                    GraveLooks.Crawl(this.LooksFeet, g.Position, tier);
                    g.RodFlash();
                }
            }

            this.Popup(GraveLooks.ZapName(tier), c, 1.25f);
            Sfx.Play(SfxId.Zap, 0.5f, 1f, 0.06f);
            if (this.Anim != null)
            {
                this.Anim.Pose(BodyPose.Flex, 0.6f);
            }
        }

        /// <summary>Live zap crackle from the blade: to a grave's rod, the lantern, the ground or the air, more often at higher tiers.</summary>
        private void Crackle(float dt)
        {
            this.crackleTimer -= dt;
            if (this.crackleTimer > 0f)
            {
                return;
            }

            // The next delay lerps from 0.5 at tier 1 to 0.1 at tier 5, with higher tiers clamped,
            // then jitters by 0.6 to 1.4: tier 3 gives 0.3, so 0.18 to 0.42.
            this.crackleTimer = Mathf.Lerp(0.5f, 0.1f, (this.zapTier - 1) / 4f) * Random.Range(0.6f, 1.4f);
            Vector3 blade = this.BladeTip;
            Color c = GraveLooks.Arc(this.zapTier);
            // Arcs thicken with the tier: 0.033 at tier 1.
            float width = 0.025f + 0.008f * this.zapTier;
            using (AttackFx.Scope im = AttackFx.Begin())
            {
                float pick = Random.value; // one roll, so the tiers above each keep their own odds
                // From tier 4 a roll under 0.3 arcs to a grave rod within 5 units; otherwise from
                // tier 3 a roll under 0.55 goes to the lantern when the roll is also under 0.42,
                // else to the ground; all else arcs into the air. A tier-4 roll under 0.3 with no
                // grave nearby falls through to the lantern branch.
                OpenGrave grave = this.zapTier >= 4 && pick < 0.3f ? this.NearestGrave(this.transform.position, 5f) : null;
                if (grave != null)
                {
                    // From the fourth tier: an arc to the nearest grave's rod.
                    ZapArc.Play(blade, grave.RodTip, c, 0.12f, width + 0.01f);
                }
                else if (this.zapTier >= 3 && pick < 0.55f)
                {
                    // From the third tier: an arc to her lantern, or else to the ground beside her.
                    if (this.lantern != null && pick < 0.42f)
                    {
                        ZapArc.Play(blade, this.lantern.position + Vector3.down * 0.15f, c, 0.09f, width);
                    }
                    else
                    {
                        Vector2 ring = Random.insideUnitCircle * 0.8f;
                        ZapArc.Play(blade, this.LooksFeet + new Vector3(ring.x, 0.02f, ring.y), c, 0.09f, width);
                    }
                }
                else
                {
                    ZapArc.Play(blade, blade + Random.onUnitSphere * (0.25f + 0.08f * this.zapTier), c, 0.07f, width);
                }

                // Integer division: tier 3 gives 1 + 1 = 2 sparks.
                Fx.Burst(FxKind.Spark, blade, c, 1 + this.zapTier / 2, 2f, 0.05f, 0.15f, 0.05f);
            }
        }

        /// <summary>Arcs from where the blade meets the ground to up to six graves in range; returns how many.</summary>
        public int Earth(float range)
        {
            // No zap level means no arcs and 0 returned.
            if (this.ZapLevel <= 0)
            {
                return 0;
            }

            Vector3 feet = this.BladeGround;
            int rose = 0;
            using (AttackFx.Scope a = AttackFx.Begin())
            {
                foreach (OpenGrave g in this.graves)
                {
                    if (g == null)
                    {
                        continue;
                    }

                    Vector3 d = g.Position - feet;
                    d.y = 0f;
                    // Range is checked on the ground plane; after six graves the loop still runs
                    // but skips the rest, so the count stops at six.
                    if (d.sqrMagnitude > range * range || rose >= 6)
                    {
                        continue;
                    }

                    rose++;
                    GraveLooks.Crawl(feet, g.Position, this.zapTier);
                }

                // The arc from blade to ground plays even when no grave is in range.
                ZapArc.Play(this.BladeTip + Vector3.up * 0.4f, feet, GraveLooks.Arc(this.zapTier), 0.14f, 0.06f + 0.01f * this.zapTier);
            }

            return rose;
        }

        private void EruptLooks(OpenGrave g, float radius)
        {
            if (g == null)
            {
                return;
            }

            using (AttackFx.Scope a = AttackFx.Begin())
            {
                Vector3 c = g.Position;
                if (this.FireLevel > 0)
                {
                    RopeFire.Burst(c + Vector3.up * 0.5f, this.FireLevel, 1.6f);
                    RopeFire.Ring(c + Vector3.up * 0.1f, this.FireLevel, radius);
                }

                if (this.ZapLevel > 0)
                {
                    Color arc = GraveLooks.Arc(this.zapTier);
                    for (int i = 0; i < 6; i++)
                    {
                        float ang = i * 60f * Mathf.Deg2Rad;
                        float next = (i + 1) * 60f * Mathf.Deg2Rad;
                        // Six arcs chain around a circle, each from one 60-degree point to the
                        // next, closing at 360; the whole offset is scaled by 1.6, so they float
                        // about 1.28 up.
                        ZapArc.Play(c + new Vector3(Mathf.Cos(ang), 0.8f, Mathf.Sin(ang)) * 1.6f, c + new Vector3(Mathf.Cos(next), 0.8f, Mathf.Sin(next)) * 1.6f, arc, 0.3f, 0.05f);
                    }
                }

                if (this.HolyLevel > 0)
                {
                    this.EruptHoly(c, radius);
                }

                if (this.SawLevel > 0)
                {
                    this.EruptSaw(c);
                }
            }
        }

        protected override bool TryActivate()
        {
            Vector3 dir = this.Controller.AimDirection;
            // Activating mid-tunnel ends the current tunnel first: tunnelTime 1 passes the 0.9
            // limit, so UpdateTunnel(0) runs the exit burst and grave before the new dash.
            if (this.tunnelling)
            {
                this.tunnelTime = 1f;
                this.UpdateTunnel(0f);
            }

            if (this.AbilityAwakened)
            {
                // Awakened: a grave is also dug where she goes under, 0.95 below her origin.
                this.Dig(this.transform.position + Vector3.down * 0.95f);
            }

            this.Controller.Dash(dir * 20f * this.AbilityReach, 0.5f, 3f, false, 0.4f);
            this.Health.GrantInvulnerability(0.65f);
            this.tunnelling = true;
            // Resetting tunnelTime gives the new tunnel its own 0.9-second limit.
            this.tunnelTime = 0f;
            Fx.Burst(FxKind.Debris, this.transform.position + Vector3.down * 0.8f, GraveDiggerKit.Dirt, 20, 5f, 0.12f, 0.7f, 0.4f);
            Sfx.Play(SfxId.Dig, 0.7f, 0.7f, 0.06f);
            return true;
        }

        private void Exhume(Vector3 feet)
        {
            exhumed.Clear();
            foreach (OpenGrave g in this.graves)
            {
                // Gathers graves within 8 units (64 squared, in 3D) that are still below
                // MaxCharge.
                if (g != null && (g.transform.position - feet).sqrMagnitude < 64f && g.Charge < GraveDiggerKit.MaxCharge)
                {
                    exhumed.Add(g);
                }
            }

            foreach (OpenGrave g in exhumed)
            {
                if (g == null)
                {
                    continue;
                }

                // The number of calls is fixed when the loop starts: a grave at charge 5 gets
                // three AddCharge calls, from the dig point.
                for (int i = g.Charge; i < GraveDiggerKit.MaxCharge; i++)
                {
                    g.AddCharge(feet);
                }
            }

            if (exhumed.Count > 0)
            {
                // The popup shows only if some grave qualified.
                this.Popup("RISE AND SHINE!", GraveDiggerKit.Wisp, 1.2f);
            }

            exhumed.Clear();
        }

        protected override void Update()
        {
            base.Update();
            float dt = UnityEngine.Time.deltaTime;
            // On a paused frame with zero delta, everything after the base update is skipped,
            // including pruning and tunnel progress.
            if (dt <= 0f)
            {
                return;
            }

            // Prunes destroyed graves before anything reads the list this frame.
            this.graves.RemoveAll(g => g == null);
            if (this.Rig != null)
            {
                this.Rig.Intensity = this.MeterValue;
            }

            this.UpdateLooks(dt);

            if (this.tunnelling)
            {
                this.UpdateTunnel(dt);
            }
            else
            {
                if (this.Anim != null && this.Anim.sink > 0f)
                {
                    // Out of the tunnel the sink eases back at 6 per second, slower than the 8 per
                    // second at which she sinks.
                    this.Anim.sink = Mathf.MoveTowards(this.Anim.sink, 0f, dt * 6f); // climbing out of the hole
                }
            }
        }

        private bool tunnelling;
        /// <summary>
        /// tunnelTime counts from the dash's start; trailTimer spaces the dust puffs.
        /// </summary>
        private float tunnelTime;
        private float trailTimer;

        private void UpdateTunnel(float dt)
        {
            this.tunnelTime += dt;
            if (this.Anim != null)
            {
                // At 8 per second she is fully sunk in 0.125 seconds.
                this.Anim.sink = Mathf.MoveTowards(this.Anim.sink, 1f, dt * 8f);
            }

            // Where she's been, in dust.
            this.trailTimer -= dt;
            if (this.trailTimer <= 0f)
            {
                // The timer resets rather than accumulates, so there is at most one puff per frame
                // and low frame rates give fewer.
                this.trailTimer = 0.04f;
                Fx.Burst(FxKind.Debris, this.transform.position + Vector3.down * 0.9f, GraveDiggerKit.Dirt, 3, 3f, 0.14f, 0.6f, 0.3f);
            }

            // She stays under while the dash runs and under 0.9 seconds; whichever ends first sets
            // off the exit below on that frame.
            if (this.Controller.IsDashing && this.tunnelTime < 0.9f)
            {
                return;
            }

            this.tunnelling = false;
            Vector3 dig = this.transform.position + Vector3.down * 0.95f;
            // Radius 3, scaled by the Area stat and AbilitySize: Area 1.2 with size 1 gives 3.6.
            float rr = 3f * this.Stats.Get(StatType.Area) * this.AbilitySize;
            this.DamageArea(dig, rr, this.TunnelDamage, 10f, true, Element.None, CarrierType.None);
            Fx.Burst(FxKind.Debris, dig + Vector3.up * 0.3f, GraveDiggerKit.Dirt, 30, 7f, 0.14f, 0.8f, 0.6f);
            Fx.Ring(dig + Vector3.up * 0.1f, new UnityEngine.Color(0.45f, 0.36f, 0.26f), rr, 24, 0.5f);
            Sfx.Play(SfxId.Thud, 0.7f, 0.9f, 0.06f);
            if (EquipmentCombat.Has(49)) // earthen gauntlet: the burst charges nearby graves
            {
                foreach (OpenGrave g in this.graves)
                {
                    // Graves within 4 units (16 squared) get two charges per stack.
                    if (g != null && (g.transform.position - dig).sqrMagnitude < 16f)
                    {
                        for (int i = 0; i < 2 * EquipmentCombat.Stacks(49); i++)
                        {
                            g.AddCharge(dig);
                        }
                    }
                }
            }

            // The exit grave is dug after the gauntlet charges, so it gets none of them; Exhume
            // runs after Dig, so the new grave is topped up too when it starts below MaxCharge.
            this.Dig(dig);
            if (this.AbilityMastered)
            {
                // Mastered: nearby graves are filled to full charge.
                this.Exhume(dig);
            }

            if (this.Anim != null)
            {
                this.Anim.Throw(true, -170f, 0.1f); // a shovel toss at the exit
            }

            // The popup shows on about half of the exits.
            if (UnityEngine.Random.value < 0.5f)
            {
                this.Popup("SURPRISE!", GraveDiggerKit.Wisp, 1f);
            }
        }
    }
}
