/*
 * A character kit for a rope thrower. Each frame, Update picks a rope mode from the rework form,
 * poses the body around an active swing, shows or hides each hand's held weight, refreshes the
 * fire, shock and holy effect tiers, and samples nearby snare counts for the meter. TryActivate
 * starts a grapple dash toward a raycast anchor. While it lasts, Update draws the ropes, strikes
 * each enemy in reach once, applies snares and, in lasso mode, drags a caught enemy, until the
 * dash ends or the anchor is reached and EndGrapple plays the mode's finish. ApplySnare and
 * SnareAcross spread snare stacks through Strands and hurl an enemy that reaches the cap, while
 * outR and outL count ropes out per hand for RopeOut, RopeHome, ReleasePoint and UpdateHeld.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Overrides Awake, Update and TryActivate of CharacterKit, and each override that calls its
    /// base does so first.
    /// </summary>
    public class RopeBoyKit : CharacterKit
    {
        /// <summary>
        /// Effect handles built once in DressLiveHoly and driven every frame by ChargeAndBless.
        /// </summary>
        RopeShock shock;
        RopeHalo holy;
        /// <summary>
        /// Last seen tier per effect, starting at 0, so ChargeAndBless can tell a change from a
        /// steady level.
        /// </summary>
        int shockTier, holyTier;
        /// <summary>
        /// SwingDrop is both the base of CollisionDamage and an arm turn speed in Tend and
        /// GrappleArms, and ReelGap is both the reel distance and the overshoot passed to the
        /// pop-in and burst effects, so changing one of them changes all of its uses.
        /// </summary>
        const float SwingRise = 11f, SwingDrop = 16f, ReelRange = 7f, ReelPull = 7f, ReelGap = 1.6f;

        /// <summary>
        /// Written only by SwitchMode, which Update calls when WantedMode differs, so it begins at
        /// the enum's default value.
        /// </summary>
        public RopeMode Mode { get; private set; }
        public RopeBoyGear Gear { get; private set; }

        /// <summary>
        /// Read by SnareAcross and ApplySnare, which skip any strand whose Other(e) returns null.
        /// </summary>
        public readonly List<RopeStrand> Strands = new List<RopeStrand>();

        // ropes out per hand, so a throw from one glove doesn't pull the other back.
        int outR, outL;

        RopeWeapon rope;
        /// <summary>
        /// Cached after the first successful lookup. While no RopeWeapon is found, every access
        /// retries and callers get null, which most callers treat as level 0.
        /// </summary>
        public RopeWeapon Rope
        {
            get
            {
                if (rope == null && Player != null && Player.Weapons != null)
                    rope = Player.Weapons.Get(typeof(RopeWeapon)) as RopeWeapon;
                return rope;
            }
        }

        /// <summary>
        /// YankWindow is the number of seconds between yanks that keeps a combo going. SnareSight
        /// is the radius of the snare scan and is also reused as an arm turn speed.
        /// </summary>
        const float YankWindow = 2f, SnareSight = 14f;
        public override float AbilityCooldown => 3.5f;

        public static readonly Color RopeColor = new Color(0.82f, 0.68f, 0.42f);
        /// <summary>
        /// Static and shared by every instance as a scratch list that GetNearest refills inside
        /// ApplySnare.
        /// </summary>
        static readonly List<Enemy> nearby = new List<Enemy>();
        static readonly string[] Quips = { "...IT HELD?!", "TRUST THE ROPE", "NAILED IT (THE AIR)", "PHYSICS? OPTIONAL" };

        LineRenderer grappleLine, tetherLine;
        Vector3 anchor, grappleStart;
        bool grappling;
        /// <summary>
        /// Enemies already struck by the current grapple. It is cleared on each activation, so an
        /// enemy takes the grapple hit at most once per throw.
        /// </summary>
        readonly HashSet<Enemy> grappleHits = new HashSet<Enemy>();
        /// <summary>
        /// Pop-in progress of each hand's held weight, from 0 (hidden) to 1 (full size).
        /// </summary>
        float popR = 1f, popL = 1f;
        /// <summary>
        /// Set only while SnareAcross runs, so snares applied from inside it do not spread again.
        /// </summary>
        bool spreading;
        /// <summary>
        /// grappleTime is the planned dash length. grappleClock is the time since activation,
        /// advanced only on frames with a positive deltaTime.
        /// </summary>
        float grappleTime, grappleClock;
        /// <summary>
        /// The lasso catch being dragged, or EnemyRef.None in any other mode or when nothing was
        /// found.
        /// </summary>
        EnemyRef reeled;
        RopeFire fire;
        int fireTier;

        /// <summary>
        /// Earliest time Fling may show another shout, which spaces its popups at least 0.3 s
        /// apart.
        /// </summary>
        float popupReady;
        /// <summary>
        /// Time into the throw clip at which the rope leaves the hand. The grapple line stays
        /// hidden until grappleClock reaches it.
        /// </summary>
        float hookAt;
        const float GrappleThrowRate = 2.4f, HookFlight = 0.07f;

        public event Action<Enemy> Yanked;

        /// <summary>
        /// Example: at level 3 with physics rank 2, (16 + 3) × (1 + 1) = 38.
        /// </summary>
        public float CollisionDamage => (SwingDrop + 1.5f * (Player.Experience.Level - 1)) * (1 + 0.5f * Rank("physics"));
        /// <summary>
        /// At physics rank 1, HurlSpeed is 18 and HurlTime is 0.625 s.
        /// </summary>
        float HurlSpeed => 15f * (1 + 0.2f * Rank("physics"));
        float HurlTime => 0.5f * (1 + 0.25f * Rank("physics"));
        /// <summary>
        /// Example: reach rank 2 with AbilityReach 1 gives 15 × 1.5 = 22.5.
        /// </summary>
        float GrappleRange => 15f * (1 + 0.25f * Rank("reach")) * AbilityReach;
        /// <summary>
        /// Example: at level 5 with AbilityPower 1, 12 + 8 = 20 before the damage roll.
        /// </summary>
        float GrappleDamage => (12f + 2f * (Player.Experience.Level - 1)) * AbilityPower;

        /// <summary>
        /// Stacks are stored only below this count. Reaching it consumes all stacks for a yank, or
        /// for a heavy hit on a boss.
        /// </summary>
        public int MaxSnare => 4;

        int yankCombo;
        /// <summary>
        /// Starts far in the past, so the first CountYank always begins a combo at 1.
        /// </summary>
        float lastYank = -10f;
        /// <summary>
        /// The highest stack count seen by the last scan, capped at MaxSnare - 1.
        /// </summary>
        int nearSnare;
        float snareScanAt;
        static readonly List<Enemy> snareScan = new List<Enemy>();
        /// <summary>
        /// Assigned elsewhere and cleared by ResetFusionMods. When it covers a yanked enemy, the
        /// yank pulls that enemy toward the player instead of away.
        /// </summary>
        public AuraWeapon YankAura;

        /// <summary>Where the main weight sits, or the body if there is none.</summary>
        Vector3 GloveWeight => Rig != null && Rig.Weight != null ? Rig.Weight.position : transform.position;
        /// <summary>
        /// A point 0.9 below the body's origin, used as the centre of ground rings.
        /// </summary>
        Vector3 Feet => transform.position + Vector3.down * 0.9f;

        /// <summary>
        /// Hooks the shock and holy effects onto both rope lines, and onto the main weight when one
        /// exists. Awake calls it after both lines are made, because Cord receives those lines.
        /// </summary>
        void DressLiveHoly()
        {
            shock = RopeShock.On(this).Cord(grappleLine).Cord(tetherLine);
            holy = RopeHalo.On(this).Cord(grappleLine).Cord(tetherLine);
            if (Rig == null || Rig.Weight == null) return;
            shock.Ball(Rig.Weight, 0.18f);
            holy.Ball(Rig.Weight, 0.18f);
        }

        /// <summary>
        /// Runs every frame. Levels come from the rope weapon, or 0 without one. Only a tier rise
        /// plays a flourish: going from tier 1 to 2 calls LiveTierUp, while a drop back to 1 just
        /// records the new tier.
        /// </summary>
        void ChargeAndBless()
        {
            int zapLevel = Rope != null ? Rope.ZapLevel : 0, holyLevel = Rope != null ? Rope.HolyLevel : 0;
            shock.Level = zapLevel; holy.Level = holyLevel;
            // Each frame the holy level is positive and a fusion aura exists, the halo is handed
            // that aura's centre and current radius.
            if (holyLevel > 0 && FusionHost.Instance != null && FusionHost.Instance.Aura != null)
                RopeHalo.Within(FusionHost.Instance.Aura.Center, FusionHost.Instance.Aura.CurrentRadius);

            int st = ShockRopeLooks.Tier(zapLevel);
            if (st != shockTier) { bool up = st > shockTier; shockTier = st; if (up) LiveTierUp(zapLevel, st); }
            int ht = HolyRopeLooks.Tier(holyLevel);
            if (ht != holyTier) { bool up = ht > holyTier; holyTier = ht; if (up) HolyTierUp(holyLevel, ht); }
        }

        /// <summary>
        /// Plays 2 + tier random arcs from the glove, of length 1 + 0.15 × tier. At tier 3 that is
        /// 5 arcs of about 1.45, and the ground ring radius is 2.9.
        /// </summary>
        void LiveTierUp(int level, int tier)
        {
            var look = ShockRopeLooks.For(level);
            Vector3 hand = GloveWeight;
            shock.Catch();
            RopeShock.Burst(hand, level, ReelGap);
            RopeShock.Ring(Feet, level, 2f + 0.3f * tier);
            for (int k = 0; k < 2 + tier; k++) ZapArc.Play(hand, hand + UnityEngine.Random.onUnitSphere * (1f + 0.15f * tier), look.ArcHot, 0.2f, 0.05f);
            if (Gear != null) Gear.ClampArc(hand);
            Popup(look.Name, new Color(look.Arc.r, look.Arc.g, look.Arc.b), 1.25f);
            Sfx.Play(SfxId.Zap, 0.5f, 1.1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        /// <summary>
        /// The holy counterpart of LiveTierUp: a vertical beam 7 + tier high at the feet, a burst
        /// at the glove and a ring, all scaled by tier.
        /// </summary>
        void HolyTierUp(int level, int tier)
        {
            var look = HolyRopeLooks.For(level);
            holy.Catch();
            KitchenBeam.Play(Feet, 1.1f + 0.15f * tier, 7f + tier, look.Core, 0.7f); // a shaft straight up
            RopeHalo.Burst(GloveWeight, level, ReelGap);
            RopeHalo.Ring(Feet + Vector3.up * 0.1f, level, 2f + 0.3f * tier);
            if (Gear != null) Gear.PulseLoop();
            Popup(look.Name, look.Thread, 1.25f);
            Sfx.Play(SfxId.StingHoly, 0.3f, 1.05f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        /// <summary>
        /// Both rope lines are made before any effect is built, since RopeFire, RopeShock and
        /// RopeHalo are all corded onto them. The Yanked subscription makes every Yanked raise
        /// count toward the combo.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            grappleLine = RopeVisual.MakeLine(transform, "Grapple Rope", 0.13f);
            grappleLine.enabled = false;
            tetherLine = RopeVisual.MakeLine(transform, "Tether Rope", 0.09f);
            tetherLine.enabled = false;

            if (Rig != null) Gear = Rig.gameObject.AddComponent<RopeBoyGear>();

            fire = RopeFire.On(this).Cord(grappleLine).Cord(tetherLine);
            if (Rig != null && Rig.Weight != null) fire.Ball(Rig.Weight, 0.18f); // the glove BURNS
            DressLiveHoly();
            Yanked += (_) => CountYank();
        }

        /// <summary>The glove burns while the fire rope's in your hand -- always, not just mid-throw.</summary>
        void Smoulder()
        {
            // Same change detection as ChargeAndBless, for the fire rope. When the tier is
            // unchanged it only updates fire.Level and returns.
            int level = Rope != null ? Rope.FireLevel : 0;
            fire.Level = level;
            int tier = FireRopeLooks.Tier(level);
            if (tier == fireTier) return;
            bool up = tier > fireTier;
            fireTier = tier;
            // A falling tier is recorded silently, and only a rising tier ignites and plays the
            // burst, ring, popup and sound.
            if (!up) return;
            var look = FireRopeLooks.For(level);
            fire.Ignite();
            RopeFire.Burst(Rig != null && Rig.Weight != null ? Rig.Weight.position : transform.position, level, ReelGap);
            RopeFire.Ring(transform.position + Vector3.down * 0.9f, level, 2.2f + 0.3f * tier);
            Popup(look.Name, look.Outer, 1.25f);
            Sfx.Play(SfxId.FireballLaunch, 0.4f, 1.3f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        public override string DescribeLoadout()
        {
            return $"Rope: <b>{Mode}</b>   Strands: {Strands.Count}   Gear: {(Gear != null ? Gear.Describe() : "-")}";
        }

        /// <summary>
        /// Any form character other than 'a', 'b' or 'h' gives Standard.
        /// </summary>
        RopeMode WantedMode() => ReworkForm switch
        {
            'a' => RopeMode.Wrecking,
            'b' => RopeMode.Web,
            'h' => RopeMode.Lasso,
            _ => RopeMode.Standard,
        };

        /// <summary>
        /// The shout and pose play once per change, because Update calls this only when the wanted
        /// mode differs from the current one.
        /// </summary>
        void SwitchMode(RopeMode to)
        {
            Mode = to;
            // the gear lives and dies with the mode, so it follows INSTANTLY, not on its timer
            if (Gear != null) Gear.RefreshNow();
            string shout = to switch
            {
                RopeMode.Wrecking => "WRECKING TIME!",
                RopeMode.Web => "WHAT A TANGLED WEB!",
                RopeMode.Lasso => "YEE-HAW!",
                _ => "BACK TO BASICS",
            };
            Popup(shout, Definition != null ? Definition.Accent : RopeColor, 1.3f);
            Sfx.Play(SfxId.Whoosh, 0.6f, 0.7f, 0.06f);
            if (Anim != null) Anim.Pose(to == RopeMode.Lasso ? BodyPose.Twirl : BodyPose.Flex, 0.8f);
        }

        /// <summary>Whether this hand is the left one.</summary>
        bool IsLeft(Transform hand) => Rig != null && hand != null && hand == Rig.HandL;

        /// <summary>A glove's own throw.</summary>
        public float BeginThrow(ArmMove move, bool right, Vector3 dir, float rate) =>
            Anim != null ? Anim.Play(move, right, dir, rate) : 0f;

        /// <summary>Where THIS hand lets go of the rope: the main weight for the right hand, the spare for the left,
        /// else the hand itself.</summary>
        public Vector3 ReleasePoint(Transform hand)
        {
            // The weights count only while that hand has no rope out. Once outR or outL is above
            // 0, the release point falls back to the hand, then to the body.
            if (Rig != null && hand == Rig.HandR && outR == 0 && Rig.Weight != null) return Rig.Weight.position;
            if (Rig != null && hand == Rig.HandL && outL == 0 && Gear != null && Gear.SpareWeightAt(out var spare)) return spare;
            return hand != null ? hand.position : transform.position;
        }

        /// <summary>
        /// Anything IsLeft does not recognise, including a null hand or a missing rig, counts as
        /// the right hand.
        /// </summary>
        public void RopeOut(Transform hand) { if (IsLeft(hand)) outL++; else outR++; }

        /// <summary>This hand's rope comes home; the last one back is caught.</summary>
        public void RopeHome(Transform hand, bool caught)
        {
            bool left = IsLeft(hand);
            // The count is clamped at 0, so extra returns cannot go negative. With two ropes out
            // on the right, the first return leaves outR at 1 and exits here, and only the second
            // can play the catch.
            if (left) outL = Mathf.Max(0, outL - 1); else outR = Mathf.Max(0, outR - 1);
            // An uncaught return, such as from OnDisable, only decrements the count, and the
            // weight then eases back in through UpdateHeld.
            if ((left ? outL : outR) > 0 || !caught) return;

            // Setting pop to 1 makes UpdateHeld show the weight at full size at once, skipping the
            // pop-in ease.
            if (left) popL = 1f; else popR = 1f;
            if (Anim != null)
            {
                Anim.StopAim(!left);
                Anim.Throw(!left, 32f, 0.04f);
                Anim.Recoil(2f);
            }
            if (hand != null)
                Fx.Burst(FxKind.Puff, hand.position, new Color(0.85f, 0.78f, 0.6f, 0.7f), 2, 1.2f, 0.12f, 0.25f, 0.03f);
            Sfx.Play(SfxId.Thwack, 0.18f, 1.7f, 0.06f);
        }

        /// <summary>One hand's weight, each frame: the hand AIMS AT it, and drops as it comes home.</summary>
        public void Tend(Transform hand, Vector3 weight, bool returning)
        {
            if (Anim == null || Rig == null) return;
            bool right = !IsLeft(hand);
            var shoulder = right ? Rig.ShoulderR : Rig.ShoulderL;
            if (shoulder == null) return;
            Vector3 to = weight - shoulder.position;
            // give rises as the weight nears the shoulder. At a distance of 2.3, give = 1 - 1.5 /
            // 3 = 0.5, so the last argument is -43.5. It reaches -75 at 0.8 or closer and stays at
            // -12 from 3.8 out, or whenever the weight is not returning.
            float give = returning ? Mathf.Clamp01(1f - (to.magnitude - 0.8f) / 3f) : 0f;
            Anim.AimArm(right, to, 0.1f, returning ? SwingDrop : 12f, 0f, Mathf.Lerp(-12f, -75f, give));
        }

        /// <summary>A yank back toward the weight, unless a throw or yank is already playing.</summary>
        public void HaulBack(Transform hand, Vector3 weight)
        {
            // This does nothing while either overhand throw or another yank is playing, so a yank
            // never cuts a throw short.
            if (Anim == null || Anim.Playing(ArmMoves.Overhand) || Anim.Playing(ArmMoves.DoubleOverhand) || Anim.Playing(ArmMoves.Yank)) return;
            Anim.Play(ArmMoves.Yank, !IsLeft(hand), weight - transform.position, 1f);
            Anim.Recoil(3f);
        }

        /// <summary>The body recoils against the pull.</summary>
        public void Heave()
        {
            if (Anim != null) Anim.Recoil(-6f);
        }

        public void BeginSwing(float duration)
        {
            if (Anim != null) Anim.Recoil(-5f); // the body REARS BACK as it lets the weight go
        }

        /// <summary>
        /// Pose and facing last slightly longer than the wind-up, by 0.12 s and 0.2 s.
        /// </summary>
        public void BeginLasso(float windUp, Vector3 at)
        {
            if (Anim == null) return;
            Anim.Pose(BodyPose.Twirl, windUp + 0.12f);
            Anim.Face(at - transform.position, windUp + 0.2f, 0.5f, 0.8f, 70f);
        }

        /// <summary>
        /// Update calls this only when Anim exists. brace is reset to 0 as soon as no swing is
        /// active, and otherwise both arms and the facing track the swinging ball.
        /// </summary>
        void UpdateStance()
        {
            RopeThrow sw = Rope != null ? Rope.ActiveSwing : null;
            Anim.brace = sw != null ? 0.55f : 0f;
            if (sw == null) return;
            Vector3 b = sw.BallPosition;
            Anim.Face(b - transform.position, 0.15f, 0.75f, 0f, 120f);
            if (Rig != null && Rig.ShoulderR != null) Anim.AimArm(true, b - Rig.ShoulderR.position, 0.15f, 18f, 0f, -8f);
            if (Rig != null && Rig.ShoulderL != null)
                Anim.AimArm(false, b - Rig.ShoulderL.position, 0.15f, SnareSight, 0f, -30f);
            Anim.Lean(-10f, 0.15f);
        }

        /// <summary>Hides a hand's held weight while its rope is out, and pops it back in when it comes home.</summary>
        void UpdateHeld(float dt)
        {
            // Both spare dangles share popL. spareLeft copies its value before the first call
            // advances it, so the second dangle gets the same scale this frame, and the copy's
            // advance is then thrown away.
            Held(Rig != null && Rig.Weight != null ? Rig.Weight.parent : null, outR > 0, ref popR, dt);
            if (Gear == null) return;
            float spareLeft = popL;
            Held(Gear.SpareDangle(false), outL > 0, ref popL, dt);
            Held(Gear.SpareDangle(true), outL > 0, ref spareLeft, dt);
        }

        static void Held(Transform dangle, bool away, ref float pop, float dt)
        {
            // Progress drops to 0 while the rope is away, then climbs back to 1 over 0.2 s after
            // it returns.
            pop = away ? 0f : Mathf.MoveTowards(pop, 1f, dt / 0.2f);
            if (dangle == null) return;
            // Scale is 0 while away and exactly 1 once pop reaches 1, with the eased overshoot
            // only in between.
            float scale = away ? 0f : pop >= 1f ? 1f : ProcAnim.EaseOutBack(ProcAnim.SmoothRange(0.35f, 1f, pop), ReelGap);
            // The scale is floored at 0.001, so a hidden weight is never set to exactly zero.
            dangle.localScale = Vector3.one * Mathf.Max(0.001f, scale);
        }

        /// <summary>
        /// A combo needs at least two yanks, the last within YankWindow seconds.
        /// </summary>
        bool InCombo => yankCombo > 1 && Time.time - lastYank < YankWindow;
        public override string MeterLabel => "YANKS";
        /// <summary>
        /// During a combo, 4 yanks show 0.4 and 10 or more show 1. Otherwise 2 stacks show 2 / 4 =
        /// 0.5, and the cap on nearSnare keeps this at or below 0.75.
        /// </summary>
        public override float MeterValue =>
            InCombo ? Mathf.Min(yankCombo, 10) / 10f : (float)nearSnare / MaxSnare;
        public override string MeterText
        {
            get
            {
                if (InCombo) return $"YANK COMBO ×{yankCombo}";
                if (nearSnare >= MaxSnare - 1) return "One more hit... YOINK";
                return nearSnare > 0 ? $"Tangled {nearSnare} / {MaxSnare}" : "Rope them up";
            }
        }
        public override bool MeterAlert => InCombo && yankCombo >= 5;
        public override Color MeterColor => RopeColor;
        /// <summary>
        /// Yanks at t = 5 and t = 6.5 make a combo of 2. A yank at t = 9 starts again at 1.
        /// </summary>
        void CountYank()
        {
            yankCombo = Time.time - lastYank < YankWindow ? yankCombo + 1 : 1;
            lastYank = Time.time;
        }

        /// <summary>The highest snare count on anything in sight, for the meter.</summary>
        void ScanSnares()
        {
            // Throttled to one query every 0.2 s, and only while playing. Between scans the meter
            // shows the last result.
            if (!IsPlaying || Time.time < snareScanAt) return;
            snareScanAt = Time.time + 0.2f;
            nearSnare = 0;
            EnemyRegistry.Query(transform.position, SnareSight, snareScan, true);
            foreach (var e in snareScan)
                if (e.IsAlive && !e.IsHurled) nearSnare = Mathf.Max(nearSnare, Mathf.Min(e.SnareStacks, MaxSnare - 1));
        }

        /// <summary>Adds snares; below the cap they spread along the strands, at the cap a boss takes a heavy hit and
        /// anything else is YANKED away toward the next enemy.</summary>
        public void ApplySnare(Enemy e, int stacks, Vector3 ropeDirection)
        {
            // Dead or already hurled enemies take no stacks.
            if (!e.IsAlive || e.IsHurled) return;

            int prev = e.SnareStacks;
            int stored = prev + stacks;
            // Example: 2 stored plus 1 makes 3, which is kept and spread. 3 stored plus 1 reaches
            // 4, the cap, and any excess above the cap is lost because the count is reset to 0.
            if (stored < MaxSnare)
            {
                e.SetSnare(stored);
                SnareAcross(e, ropeDirection);
                return;
            }

            e.SetSnare(0);
            Vector3 pillar = e.Position + Vector3.up * (e.HalfHeight + 0.8f);
            // Bosses are never hurled. They take 2.5 × CollisionDamage instead, and CountYank is
            // called directly because Yanked is not raised on this path.
            if (e.IsBoss)
            {
                float hit = Stats.RollDamage(CollisionDamage * 2.5f, out bool dCrit);
                EquipmentCombat.Deal(e, hit, dCrit, Vector3.zero, EquipmentDamage.Other, this);
                DamagePopups.Spawn(pillar, "HOG-TIED!", new Color(1, 0.6f, 0.2f), 1.4f);
                Sfx.Play(SfxId.Bonk, 0.8f, 0.7f, 0.06f);
                CountYank();
                return;
            }

            // Takes up to 3 nearest enemies within 10, skipping the snared enemy itself, which can
            // appear in the list.
            EnemyRegistry.GetNearest(e.Position, 10f, 3, nearby);
            Enemy next = null;
            foreach (var n in nearby) if (n != e && n.IsAlive) { next = n; break; }

            // Fling toward the next enemy so the chain travels, else along the rope.
            Vector3 away = next != null ? (next.Position - e.Position) : ropeDirection;
            // ... and inside the yank aura, pull toward you instead.
            if (YankAura != null && YankAura.Covers(e.Position)) away = transform.position - e.Position;
            // Flattening comes first so the near-zero test looks only at horizontal distance. The
            // random fallback has its own vertical part, so it is flattened again.
            away.y = 0f;
            if (away.sqrMagnitude < 0.001f) away = UnityEngine.Random.insideUnitSphere; // stacked ON the spot: anywhere is "away"
            away.y = 0f;
            // Elites fly at 60% speed. Example: HurlSpeed 15 gives an elite 9.
            float speed = HurlSpeed * (e.IsElite ? 0.6f : 1f);
            e.Hurl(away.normalized * speed, HurlTime, CollisionDamage, Stats, 1100f);
            DamagePopups.Spawn(pillar, "YOINK!", RopeColor, 1.2f);
            Sfx.Play(SfxId.Whoosh, 0.5f, 1.3f, 0.06f);
            Yanked?.Invoke(e);

            // Whatever each strand ties to the hurled enemy is dragged after it at 40% of the hurl
            // velocity.
            for (int i = 0; i < Strands.Count; i++) { var o = Strands[i].Other(e); if (o != null) o.Push(away.normalized * speed * 0.4f); }
        }

        /// <summary>One snare spreads one stack to whatever each strand ties this enemy to.</summary>
        void SnareAcross(Enemy e, Vector3 ropeDirection)
        {
            // The spreading flag stops recursion: stacks passed to neighbours can still trigger
            // their own yank, but never spread a second hop.
            if (spreading || Strands.Count == 0) return;
            spreading = true;
            try
            {
                // The count is rechecked on each step because the list can shrink while snares are
                // being applied.
                for (int i = Strands.Count - 1; i >= 0; i--)
                {
                    if (i >= Strands.Count) continue; // this strand is already gone
                    var o = Strands[i].Other(e);
                    if (o != null) ApplySnare(o, 1, ropeDirection);
                }
            }
            finally { spreading = false; }
        }

        /// <summary>
        /// Unlike ApplySnare, this skips bosses and gives up on a zero horizontal direction. Every
        /// successful fling raises Yanked, so it counts toward the combo.
        /// </summary>
        public void Fling(Enemy e, Vector3 dir, float speedScale, float timeScale, string shout)
        {
            if (!e.IsAlive || e.IsHurled || e.IsBoss) return;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) return;
            e.Hurl(dir.normalized * HurlSpeed * speedScale * (e.IsElite ? 0.6f : 1f), HurlTime * timeScale, CollisionDamage, Stats, 1100f);
            // Shouts are throttled by popupReady, but the sound and the Yanked event fire on every
            // fling.
            if (shout != null && Time.time >= popupReady)
            {
                popupReady = Time.time + 0.3f;
                DamagePopups.Spawn(e.Position + Vector3.up * (e.HalfHeight + 0.8f), shout, RopeColor, 1.15f);
            }
            Sfx.Play(SfxId.Whoosh, 0.4f, 1.15f, 0.06f);
            Yanked?.Invoke(e);
        }

        public bool Grappling => grappling;

        /// <summary>
        /// Clears the yank aura and puts the orbit weapon back on the blade skin.
        /// </summary>
        public override void ResetFusionMods()
        {
            YankAura = null;
            if (Player != null)
            {
                if (Player.Weapons.Get(typeof(OrbitWeapon)) is OrbitWeapon orbit) orbit.SkinOverride = BladeSkin.Blade;
            }
        }

        /// <summary>Hide the ropes and return an unfinished grapple uncaught.</summary>
        void OnDisable()
        {
            if (grappleLine != null) grappleLine.enabled = false;
            if (tetherLine != null) tetherLine.enabled = false;
            // The unfinished grapple's rope is returned uncaught, so outR is balanced without the
            // catch animation.
            if (grappling)
            {
                grappling = false;
                RopeHome(Rig != null ? Rig.HandR : null, false);
            }
        }

        /// <summary>
        /// A grapple still running is ended first. Its RopeHome keeps outR balanced against the
        /// RopeOut called below.
        /// </summary>
        protected override bool TryActivate()
        {
            if (grappling)
            {
                grappling = false;
                grappleLine.enabled = false;
                EndGrapple();
            }
            Vector3 aim = Controller.AimDirection; aim.y = 0f; aim.Normalize();

            // Upward tilt of the aim ray per mode: steep for wrecking, almost flat for web.
            float up = Mode == RopeMode.Wrecking ? 0.45f : Mode == RopeMode.Web ? 0.06f : 0.2f;
            Vector3 origin = transform.position + Vector3.up * 0.4f;
            Vector3 dir = (aim + Vector3.up * up).normalized;
            bool hit = Physics.Raycast(origin, dir, out RaycastHit h, GrappleRange, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // On a miss, the anchor is placed 70% of the way along the ray, for example 10.5 when
            // the range is 15.
            anchor = hit ? h.point : origin + dir * GrappleRange * 0.7f;

            Vector3 to = anchor - transform.position;
            float distance = to.magnitude;
            float speed = 26f * AbilityReach;
            Vector3 v = to.normalized * speed;
            // Vertical launch speed per mode. A level anchor in Standard or Lasso still gets a
            // lift of at least 2.5, because of the clamp to 2.5 to SwingDrop.
            if      (Mode == RopeMode.Wrecking) v.y = SwingRise;
            else if (Mode == RopeMode.Web)      v.y = Mathf.Clamp(v.y, 0.5f, 3f);
            else                                v.y = Mathf.Clamp(v.y, 2.5f, SwingDrop);

            // Example: an anchor 13 away at speed 26 gives 0.5 s, which fits both ranges. Wrecking
            // never goes below 0.45 s.
            grappleTime = Mode == RopeMode.Wrecking ? Mathf.Clamp(distance / speed, 0.45f, 0.7f)
                        :                        Mathf.Clamp(distance / speed, 0.18f, 0.6f);
            Controller.Dash(v, grappleTime, 1.5f, true, Mode == RopeMode.Wrecking ? 0.3f : 0.7f);
            Health.GrantInvulnerability(Mode == RopeMode.Wrecking ? 0.35f : 0.2f);

            grappling = true; grappleClock = 0f; grappleStart = transform.position;
            grappleHits.Clear();
            reeled = Mode == RopeMode.Lasso ? new EnemyRef(FindCatch()) : EnemyRef.None;
            // The caught enemy is pre-marked as hit.
            if (reeled.Valid) grappleHits.Add(reeled.Enemy); // not hit a second time by the grapple you're hauling it past

            tetherLine.enabled = Mode == RopeMode.Web || reeled.Valid;
            // Without an Anim, hookAt is 0 and the line shows at once.
            hookAt = Anim != null ? Anim.Play(ArmMoves.Overhand, true, to, GrappleThrowRate) : 0f;
            grappleLine.enabled = hookAt <= 0f; // hidden until the throw lets go
            if (fire.Level > 0) fire.Ignite(); // your glove IGNITES to throw it

            shock.Catch();
            holy.Catch();
            // Paired with the RopeHome in EndGrapple, or in OnDisable when the kit is disabled
            // mid-grapple.
            RopeOut(Rig != null ? Rig.HandR : null);
            if (Anim != null)
                switch (Mode)
                {
                    case RopeMode.Wrecking: Anim.Lean(-12f, grappleTime * 0.6f); break;
                    case RopeMode.Web:      Anim.Lean(34f, grappleTime); break;
                    case RopeMode.Lasso:    Anim.Lean(20f, 0.35f); break;
                    default:                Anim.Lean(25f, 0.35f); break;
                }
            Sfx.Play(SfxId.Whoosh, 0.8f, Mode == RopeMode.Wrecking ? 0.6f : 0.8f, 0.06f);
            if (Mode == RopeMode.Wrecking) Popup("TIMBERRR!", RopeColor, 1.1f);
            else if (reeled.Valid)        Popup("YOU'RE COMING WITH ME", RopeColor, 1.1f);
            else if (!hit)                Popup(Quips[UnityEngine.Random.Range(0, Quips.Length)], RopeColor, 1.1f);
            return true;
        }

        /// <summary>Lasso target: snared first, then anything close that isn't a boss.</summary>
        Enemy FindCatch()
        {
            // A snared enemy within ReelRange (7) wins. Otherwise the nearest non-boss within 4.2
            // is taken. Either way, hurled enemies are excluded, and null means nothing to reel.
            Enemy snared = AreaHits.Nearest(transform.position, ReelRange, n => n.SnareStacks > 0 && !n.IsBoss && !n.IsHurled);
            if (snared != null) return snared;
            return AreaHits.Nearest(transform.position, ReelRange * 0.6f, n => !n.IsBoss && !n.IsHurled);
        }

        protected override void Update()
        {
            base.Update();
            // Mode switching, stance, held weights and effect tiers update every frame, whether or
            // not a grapple is running.
            RopeMode wanted = WantedMode();
            if (wanted != Mode) SwitchMode(wanted);
            if (Anim != null) UpdateStance();
            UpdateHeld(Time.deltaTime);
            Smoulder();
            ChargeAndBless();
            ScanSnares();

            if (!grappling) return;

            Vector3 glove = Rig != null && Rig.HandR != null ? Rig.HandR.position : transform.position;
            Vector3 tether = Rig != null && Rig.HandL != null ? Rig.HandL.position : transform.position;
            // fly goes from 0 at hookAt to 1 just 0.07 s later. The rope tip eases out by 1 - (1 -
            // fly)², so at fly 0.5 it is already 75% of the way to the anchor.
            float fly = Mathf.Clamp01((grappleClock - hookAt) / HookFlight);
            grappleLine.enabled = grappleClock >= hookAt; // the glove appears where it's thrown FROM
            RopeVisual.SetSag(grappleLine, glove, Vector3.Lerp(glove, anchor, 1f - (1f - fly) * (1f - fly)), fly < 1 ? 0.3f : Mode == RopeMode.Wrecking ? 0.04f : 0.15f);

            if (fly >= 1f) GrappleArms();

            if (Mode == RopeMode.Web)
                RopeVisual.SetSag(tetherLine, tether, grappleStart + Vector3.down * 0.6f, 0.05f);
            else if (reeled.Valid)
                RopeVisual.SetSag(tetherLine, tether, reeled.Enemy.Position, 0.1f);
            else
                tetherLine.enabled = false;

            // A zero deltaTime, as when paused, neither advances the clock nor strikes anything.
            if (Time.deltaTime > 0f)
            {
                grappleClock += Time.deltaTime;

                Vector3 v = Controller.Velocity;
                Vector3 forward = new Vector3(v.x, 0, v.z); forward = forward.sqrMagnitude > 0.01f ? forward.normalized : transform.forward;
                // Wrecking re-issues the dash each frame, lerping vertical speed from SwingRise
                // down to -16 over the planned time. Halfway through, that is -2.5.
                if (Mode == RopeMode.Wrecking && Controller.IsDashing && grappleClock < grappleTime)
                    Controller.Dash(new Vector3(v.x, Mathf.Lerp(SwingRise, -16f, grappleClock / grappleTime), v.z), grappleTime - grappleClock, 1.5f, true, 0.3f);
                if (reeled.Valid)
                {
                    // The catch is pulled toward a point ReelGap behind the player's direction of
                    // travel. The pull is capped at 40 before being scaled by 8 × deltaTime.
                    Vector3 pull = transform.position - forward * ReelGap - reeled.Enemy.Position;
                    pull.y = 0; reeled.Enemy.Push(Vector3.ClampMagnitude(pull * ReelPull, 40f) * (8f * Time.deltaTime));
                }

                EnemyRegistry.Query(transform.position, 1.5f * Stats.Get(StatType.Area) * AbilitySize, buffer, true);
                Vector3 pendulum = Controller.Velocity;
                pendulum.y = 0;
                // lateral is the horizontal perpendicular to travel. When the player is not moving
                // it comes out zero, every side test gives +1, and the knockback vanishes.
                Vector3 lateral = Vector3.Cross(Vector3.up, pendulum.normalized);
                foreach (var e in buffer)
                {
                    if (!e.IsAlive || !grappleHits.Add(e)) continue;
                    float dmg = Stats.RollDamage(GrappleDamage, out bool crit);
                    // Read before ApplySnare, which can reset the stacks to 0 on a yank.
                    bool wasSnared = e.SnareStacks > 0;
                    float side = Vector3.Dot(e.Position - transform.position, lateral) >= 0f ? 1f : -1f;
                    EquipmentCombat.Deal(e, dmg, crit, lateral * side * 9f, EquipmentDamage.Other, this);
                    // Mastery fills the snare cap in one hit. Otherwise an already snared enemy
                    // takes 1 plus the Bent Carabiner stacks, a fresh one takes 1, and Awakened adds 1
                    // to either.
                    ApplySnare(e, AbilityMastered ? MaxSnare : (e.SnareStacks > 0 ? 1 + EquipmentCombat.Stacks(EquipmentId.BentCarabiner) : 1) + (AbilityAwakened ? 1 : 0), pendulum);
                    Sfx.Play(SfxId.Thwack, 0.5f, 1f, 0.06f);
                    // When ApplySnare has already hurled the enemy, Fling sees IsHurled and does
                    // nothing.
                    if (Mode == RopeMode.Wrecking && wasSnared)
                        Fling(e, forward + lateral * side * 0.4f, 1f, 0.8f, "WRECKED!");
                }
            }

            // The grapple ends when the dash stops, or once the body is within about 1.22 of the
            // anchor (the square root of 1.5).
            if (!Controller.IsDashing || (anchor - transform.position).sqrMagnitude < 1.5f)
            {
                grappling = false;
                grappleLine.enabled = false;
                Controller.EndDash();
                EndGrapple();
            }
        }

        /// <summary>The right hand reaches for the anchor; the left aims at the web's start, the reeled enemy, or the
        /// anchor.</summary>
        void GrappleArms()
        {
            // Runs only after the rope has fully flown out. The left arm's target matches what the
            // tether line is drawn to.
            if (Anim == null || Rig == null) return;
            if (Rig.ShoulderR != null) Anim.AimArm(true, anchor - Rig.ShoulderR.position, 0.12f, 20f, 0f, -10f);
            if (Rig.ShoulderL == null) return;
            if (Mode == RopeMode.Web) Anim.AimArm(false, grappleStart + Vector3.down * 0.6f - Rig.ShoulderL.position, 0.12f, SnareSight, 0f, -10f);
            else if (reeled.Valid) Anim.AimArm(false, reeled.Enemy.Position - Rig.ShoulderL.position, 0.12f, 12f, 0f, -40f);
            else Anim.AimArm(false, anchor - Rig.ShoulderL.position, 0.12f, SwingDrop, 0f, -35f); // swing: low off the wrist
        }

        void EndGrapple()
        {
            // The catch is always marked as caught here, so the right weight snaps back to full
            // size.
            RopeHome(Rig != null ? Rig.HandR : null, true);
            tetherLine.enabled = false;
            Vector3 v = Controller.Velocity; v.y = 0;
            Vector3 fwd = v.sqrMagnitude > 0.01f ? v.normalized : transform.forward;
            switch (Mode)
            {
                case RopeMode.Wrecking:
                    if (Anim != null) Anim.Pose(BodyPose.Slam, 0.45f);
                    Fx.Ring(transform.position + Vector3.down * 0.9f, RopeColor, 3f, 30, 0.45f);
                    Fx.Burst(FxKind.Debris, transform.position + Vector3.down * 0.8f, new Color(0.5f, 0.45f, 0.4f), 10, 5f, 0.1f, 0.5f, 0.4f);
                    Sfx.Play(SfxId.Bonk, 0.8f, 0.55f, 0.06f);
                    break;
                case RopeMode.Web:
                    // Lays a tripwire from where the grapple began to where the body landed.
                    if (Rope != null) Rope.PlantTripwire(grappleStart, transform.position);
                    Controller.AddImpulse(Vector3.up * 3f);
                    break;
                case RopeMode.Lasso:
                    if (reeled.Valid)
                    {
                        Fling(reeled.Enemy, fwd, 1.25f, 1f, "...AND RELEASE!");
                        if (Anim != null) Anim.Play(ArmMoves.Overhand, false, fwd, 2.6f);
                    }
                    // The reference is dropped whether or not the catch was still valid, so the
                    // next lasso starts clean.
                    reeled = EnemyRef.None;
                    Controller.AddImpulse(Vector3.up * 4f);
                    break;
                default:
                    Controller.AddImpulse(Vector3.up * 4f);
                    break;
            }
        }

        protected override void OnPerkChanged(string perkId)
        {
            // The heavy rank scales the main weight, so rank 2 gives 1.6. Any perk change rebuilds
            // the gear at once.
            if (perkId == "heavy" && Rig != null && Rig.Weight != null) Rig.Weight.localScale = Vector3.one * (1f + 0.3f * Rank("heavy"));
            if (Gear != null) Gear.RefreshNow();
        }
    }
}
