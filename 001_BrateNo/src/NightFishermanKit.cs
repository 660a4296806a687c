/*
 * Each frame this copies the meter fill into the rig, runs the flop ability, and keeps the rod's
 * looks in step with the dress levels on the BaitAndSwitchWeapon. The weapon writes Gathered,
 * Reeling and Casting every frame, and the meter properties turn them into a fill, a label and an
 * alert. The flop runs in order: TryActivate starts a steered dash, UpdateFlop waits for the
 * landing and deals a splash, and when mastered UpdateWaves sends two wider aftershocks. For the
 * looks, the rod tip is found once, and a tier-up show plays only when a dress level crosses into
 * a higher tier.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Night Fisherman: the Flopping Fresh leaps out like a cannonball you steer and splashes down on the foes around
    /// the landing spot. The rod can be dressed with fire, zap, holy and hook levels, and each tier shows on the rod.
    /// The meter counts BITES - the fish gathered on the lures.
    /// </summary>
    public class NightFishermanKit : CharacterKit
    {
        public static readonly Color Teal = new Color(0.2f, 0.85f, 0.7f);
        public static readonly Color Water = new Color(0.35f, 0.6f, 0.8f);
        public static readonly Color Slicker = new Color(1f, 0.82f, 0.15f);

        /// <summary>Fish gathered on the lures.</summary>
        public int Gathered { get; set; }
        public bool Reeling { get; set; }
        /// <summary>True while any lure is busy (to show the meter waiting).</summary>
        public bool Casting { get; set; }

        /// <summary>
        /// Grows 3 per player level from 18, then scales with AbilityPower; at level 5 that is 18 +
        /// 12 = 30 before the multiplier.
        /// </summary>
        private float FlopDamage => (18f + 3f * (Player.Experience.Level - 1)) * AbilityPower;
        public override float AbilityCooldown => 5f;
        public override string MeterLabel => "BITES";
        /// <summary>
        /// Twelve gathered fish fill the meter: 6 gives 0.5, and anything past 12 stays clamped at
        /// 1.
        /// </summary>
        public override float MeterValue => Mathf.Clamp01(Gathered / 12f);
        public override string MeterText
        {
            // Checked in order of precedence: reeling beats the frenzy label, and the frenzy label
            // needs both 5 or more fish and a frenzy rank; the waiting text only shows when
            // nothing is gathered.
            get
            {
                if (Reeling) return "REELING IN!";
                if (Gathered >= 5 && Rank("frenzy") > 0) return $"FEEDING FRENZY ({Gathered})";
                if (Gathered > 0) return $"{Gathered} nibbling";
                return Casting ? "Waiting for a bite..." : "Baiting the hook";
            }
        }
        /// <summary>
        /// Uses the same test as the frenzy label, so the alert and the FEEDING FRENZY text switch
        /// on together.
        /// </summary>
        public override bool MeterAlert => Rank("frenzy") > 0 && Gathered >= 5;
        public override Color MeterColor => Teal;

        // --- the rod looks --------------------------------------------
        private BaitAndSwitchWeapon rodWeapon;
        private RopeFire rodFire;
        private TackleHalo rodHalo;
        private Transform rodTip;
        private Transform dangle;
        private Transform dangleHooks;
        private readonly List<Renderer> dangleParts = new List<Renderer>();
        /// <summary>
        /// Last seen tier of each dress; TierUps compares new tiers against these to spot rises.
        /// </summary>
        private int fireTier;
        private int zapTier;
        private int holyTier;
        private int hookTier;
        /// <summary>
        /// Countdown timers and one accumulator that pace the idle effects of each dress.
        /// </summary>
        private float crackle;
        private float holyMotes;
        private float glint;
        private float pipePuff;

        private BaitAndSwitchWeapon RodWeapon
        {
            get
            {
                // Looked up lazily and cached once found; while the player lacks the rod it stays
                // null and is retried on every access.
                if (rodWeapon == null && Player != null && Player.Weapons != null)
                    rodWeapon = Player.Weapons.Get(typeof(BaitAndSwitchWeapon)) as BaitAndSwitchWeapon;
                return rodWeapon;
            }
        }

        private Vector3 Feet => transform.position + Vector3.down * 0.9f;

        // --- the flop -------------------------------------------------
        private bool flopping;
        private float flopTime;
        private int wavesLeft;
        private float waveClock;
        private float waveRadius;
        private Vector3 waveAt;

        protected override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            // A zero frame time, such as while paused, skips the flop, waves and looks entirely.
            if (dt <= 0f) return;
            if (Rig != null) Rig.Intensity = MeterValue;
            // The flop is updated before the waves, so a landing that queues waves this frame also
            // starts their clock in the same frame.
            if (flopping) UpdateFlop(dt);
            if (wavesLeft > 0) UpdateWaves(dt);
            UpdateLooks(dt);
        }

        /// <summary>Undo the fusion mods on the rod.</summary>
        public override void ResetFusionMods()
        {
            if (Player == null) return;
            // Quietly does nothing if the player has no rod.
            if (!(Player.Weapons.Get(typeof(BaitAndSwitchWeapon)) is BaitAndSwitchWeapon w)) return;
            w.AttractionScale = w.SharkScale = 1f;
            w.LiveWireCharges = false;
        }

        protected override bool TryActivate()
        {
            Vector3 dir = Controller.AimDirection;
            // A second activation while still airborne is refused.
            if (flopping) return false;
            // The fish flops out of the water - a cannonball you steer.
            Controller.Dash(dir * 14f * AbilityReach + Vector3.up * 8.5f, 0.55f, 2f);
            // Invulnerability lasts 0.6 s, just past the 0.55 s dash.
            Health.GrantInvulnerability(0.6f);
            if (Anim != null) { Anim.Lean(65f, 0.6f); Anim.Throw(true, -170f, 0.5f); Anim.Throw(false, -170f, 0.5f); }
            flopping = true;
            flopTime = 0f;
            Sfx.Play(SfxId.Whoosh, 0.6f, 0.7f, 0.06f);
            Popup("CANNONBALL!", Teal);
            return true;
        }

        private void UpdateFlop(float dt)
        {
            flopTime += dt;
            // The 0.2 s grace stops the take-off frame, still on the ground, from counting as a
            // landing; the 1.6 s cap ends a flop that never touches ground.
            if ((flopTime > 0.2f && Controller.IsGrounded) || flopTime > 1.6f)
            {
                flopping = false;
                Vector3 centre = transform.position + Vector3.down * 0.9f;
                // With Area 1 and AbilitySize 1 the splash radius is 3.6.
                float radius = 3.6f * Stats.Get(StatType.Area) * AbilitySize;
                // Awakened swaps the force argument from 12 to -9.
                DamageArea(centre, radius, FlopDamage, AbilityAwakened ? -9f : 12f, true);
                if (AbilityMastered)
                {
                    // Mastery queues two aftershocks centred on this landing and starting from its
                    // radius.
                    wavesLeft = 2; waveClock = 0f; waveRadius = radius; waveAt = centre;
                }
                Fx.Ring(centre + Vector3.up * 0.1f, Water, radius, 30, 0.5f);
                Fx.Burst(FxKind.Debris, centre + Vector3.up * 0.3f, Water, 26, 7f, 0.08f, 0.7f, 0.6f);
                Fx.Burst(FxKind.Puff, centre + Vector3.up * 0.3f, new Color(0.85f, 0.92f, 1f, 0.8f), 12, 3f, 0.5f, 0.6f, 0.6f);
                Sfx.Play(SfxId.Splash, 0.8f, 0.8f, 0.06f); Sfx.Play(SfxId.Thud, 0.5f, 1.2f, 0.06f);
            }
        }

        private void UpdateWaves(float dt)
        {
            waveClock += dt;
            // Each wave fires 0.35 s after the last, and the clock resets to zero instead of
            // carrying the overshoot.
            if (waveClock < 0.35f) return;
            waveClock = 0f;
            wavesLeft--;
            // The radius grows 1.35x per wave, so a 3.6 splash is followed by 4.86 and then about
            // 6.56, each dealing 60% of the flop damage.
            waveRadius *= 1.35f;
            DamageArea(waveAt, waveRadius, FlopDamage * 0.6f, AbilityAwakened ? -7f : 10f, true);
            Fx.Ring(waveAt + Vector3.up * 0.1f, Water, waveRadius, 36, 0.45f);
            Fx.Burst(FxKind.Debris, waveAt + Vector3.up * 0.3f, Water, 14, 6f, 0.08f, 0.6f, waveRadius * 0.8f);
            // wavesLeft has already been decremented, so the first wave plays at pitch 0.8 and the
            // second at 0.7.
            Sfx.Play(SfxId.Splash, 0.55f, 0.7f + 0.1f * wavesLeft, 0.06f);
        }

        // --- the rod looks --------------------------------------------
        private void UpdateLooks(float dt)
        {
            BaitAndSwitchWeapon w = RodWeapon;
            if (w == null || Rig == null) return;
            // One-time setup; if the rig has no RodTip point, all rod looks are skipped every
            // frame.
            if (rodTip == null)
            {
                rodTip = Rig.Point("RodTip");
                if (rodTip == null) return;
                // The dangling hook may be missing, in which case the second fire ball, the dangle
                // arcs and the extra hooks are skipped.
                dangle = rodTip.Find("Dangle/Hook End");
                rodFire = RopeFire.On(this).Ball(rodTip, 0.05f, 0.45f);
                if (dangle != null) rodFire.Ball(dangle, 0.06f, 0.3f);
            }
            // Tiers are refreshed first, so the effects below already run at any new tier this
            // frame.
            TierUps(w);
            rodFire.Level = w.FireLevel;
            if (fireTier > 0) Pipe(dt);
            if (zapTier > 0) Crackle(dt);
            // The halo exists only after the first holy tier-up, so before then this is skipped.
            if (rodHalo != null) rodHalo.Tier = holyTier;
            if (holyTier > 0) HolyMotes(dt);
            if (hookTier > 0) Glint(dt);
        }

        /// <summary>Track each dress's tier and play the tier-up show when it rises.</summary>
        private void TierUps(BaitAndSwitchWeapon w)
        {
            int tier = TackleLooks.Tier(w.FireLevel);
            if (tier != fireTier)
            {
                // Only a rise plays the show; a drop just updates the cached tier.
                bool up = tier > fireTier;
                fireTier = tier;
                if (up) FireTierUp(w.FireLevel, tier);
            }
            tier = TackleLooks.Tier(w.ZapLevel);
            if (tier != zapTier)
            {
                bool up = tier > zapTier;
                zapTier = tier;
                if (up) ZapTierUp(tier);
            }
            tier = TackleLooks.Tier(w.HolyLevel);
            if (tier != holyTier)
            {
                bool up = tier > holyTier;
                holyTier = tier;
                if (up) HolyTierUp(tier);
            }
            tier = TackleLooks.Tier(w.HookLevel);
            if (tier != hookTier)
            {
                bool up = tier > hookTier;
                hookTier = tier;
                // Runs on any change, including drops, so the extra hooks hide again when the tier
                // falls below 2.
                DressDangle(tier);
                if (up) HookTierUp(tier);
            }
        }

        private void FireTierUp(int level, int tier)
        {
            FireRopeLook look = FireRopeLooks.For(level);
            rodFire.Ignite();
            using (AttackFx.Begin())
            {
                RopeFire.Burst(rodTip.position, level, 1.5f);
                RopeFire.Ring(Feet, level, 2.2f + 0.3f * tier);
                PipeBelch(level, 3 + tier);
            }
            Popup(TackleLooks.FireName(tier), look.Outer, 1.25f);
            Sfx.Play(SfxId.StingFire, 0.4f, 1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        private void ZapTierUp(int tier)
        {
            Color arc = TackleLooks.Arc(tier);
            Vector3 tip = rodTip.position;
            using (AttackFx.Begin())
            {
                // Three plus the tier random arcs flash from the tip.
                for (int i = 0; i < 3 + tier; i++)
                    ZapArc.Play(tip, tip + Random.onUnitSphere * 1.2f, arc, 0.2f, 0.05f);
                if (Rig.HandR != null) ZapArc.Play(tip, Rig.HandR.position, arc, 0.25f, 0.05f);
                ZapArc.Play(tip, Feet, arc, 0.25f, 0.06f);
                Fx.Burst(FxKind.Spark, tip, arc, 10 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
                Fx.Ring(Feet, arc, 2f + 0.3f * tier, 24, 0.35f);
            }
            Popup(TackleLooks.ZapName(tier), arc, 1.25f);
            Sfx.Play(SfxId.StingShock, 0.4f, 1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        private void HolyTierUp(int tier)
        {
            Color holy = TackleLooks.Holy(tier);
            // The halo is created on the first holy tier-up and reused afterwards.
            if (rodHalo == null) rodHalo = TackleHalo.Over(this, rodTip, 0.16f, 0.8f);
            rodHalo.Tier = tier;
            rodHalo.Flare(1f);
            using (AttackFx.Begin())
            {
                KitchenBeam.Play(Feet, 1.1f + 0.15f * tier, 7f + tier, holy, 0.7f);
                Fx.Ring(Feet + Vector3.up * 0.1f, holy, 2f + 0.3f * tier, 28, 0.35f);
                Fx.Burst(FxKind.Debris, Feet + Vector3.up * 0.3f, Water, 10 + 3 * tier, 5f, 0.07f, 0.6f, 0.5f);
                Fx.Burst(FxKind.Spark, rodTip.position, holy, 14 + 3 * tier, 5f, 0.12f, 0.45f, 0.15f);
            }
            Popup(TackleLooks.HolyName(tier), holy, 1.25f);
            Sfx.Play(SfxId.StingHoly, 0.3f, 1.05f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        private void HookTierUp(int tier)
        {
            Color steel = TackleLooks.Steel(tier);
            Vector3 front = transform.position + transform.forward * 0.9f + Vector3.up * 0.3f;
            using (AttackFx.Begin())
            {
                KitchenLooks.Slash(front, (transform.right + Vector3.up * 0.6f).normalized, 0.7f, Color.white, 0.14f);
                KitchenLooks.Slash(front, (-transform.right + Vector3.up * 0.6f).normalized, 0.7f, steel, 0.14f);
                Fx.Burst(FxKind.Spark, rodTip.position, steel, 8 + 2 * tier, 4f, 0.08f, 0.3f, 0.1f);
            }
            // The blades pulse only when a fusion host with blades exists.
            OrbitWeapon blades = FusionHost.Instance != null ? FusionHost.Instance.Blades : null;
            if (blades != null) blades.Pulse(1f);
            Popup(TackleLooks.HookName(tier), steel, 1.25f);
            Sfx.Play(SfxId.Slice, 0.4f, 1.1f, 0.06f);
            Sfx.Play(SfxId.StingSteel, 0.3f, 1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        private void Pipe(float dt)
        {
            pipePuff -= dt;
            if (pipePuff > 0f) return;
            // The interval shrinks from 2.4 s at tier 1 to 0.9 s at tier 5, with tier 3 giving
            // 1.65 s, then is jittered by 0.7 to 1.3; Lerp clamps, so higher tiers stay at 0.9.
            pipePuff = Mathf.Lerp(2.4f, 0.9f, (fireTier - 1) / 4f) * Random.Range(0.7f, 1.3f);
            PipeBelch(rodFire.Level, 1);
        }

        private void PipeBelch(int level, int puffs)
        {
            // A fire level of zero or less produces no smoke.
            if (level <= 0) return;
            FireRopeLook look = FireRopeLooks.For(level);
            Vector3 pipe = Rig.PointPosition("Pipe");
            Fx.Burst(FxKind.Puff, pipe, look.SmokeColor, puffs, 0.5f, 0.1f + 0.02f * puffs, 0.9f, 0.03f);
            Fx.Burst(FxKind.Spark, pipe, look.Crack, puffs + 1, 1.2f, 0.04f, 0.3f, 0.02f);
            // From fire tier 3 an extra puff in the outer flame colour joins the smoke.
            if (TackleLooks.Tier(level) >= 3)
                Fx.Burst(FxKind.Puff, pipe, look.Outer, 1, 0.6f, 0.08f, 0.25f, 0.02f);
        }

        private void Crackle(float dt)
        {
            crackle -= dt;
            if (crackle > 0f) return;
            // The interval runs from 0.5 s at zap tier 1 down to 0.1 s at tier 5, jittered by 0.6
            // to 1.4.
            crackle = Mathf.Lerp(0.5f, 0.1f, (zapTier - 1) / 4f) * Random.Range(0.6f, 1.4f);
            Vector3 tip = rodTip.position;
            Color arc = TackleLooks.Arc(zapTier);
            float width = 0.025f + 0.008f * zapTier;
            // From tier 3 the arc jumps to the right hand 40% of the time; otherwise from tier 4
            // it strikes the ground near the feet 35% of the time; otherwise it is a short stray
            // spark whose reach grows with the tier.
            if (zapTier >= 3 && Rig.HandR != null && Random.value < 0.4f)
            {
                ZapArc.Play(tip, Rig.HandR.position, arc, 0.09f, width);
            }
            else if (zapTier >= 4 && Random.value < 0.35f)
            {
                Vector2 off = Random.insideUnitCircle * 0.8f;
                ZapArc.Play(tip, Feet + new Vector3(off.x, -0.05f, off.y), arc, 0.09f, width);
            }
            else
            {
                ZapArc.Play(tip, tip + Random.onUnitSphere * (0.25f + 0.08f * zapTier), arc, 0.07f, width);
            }
            // Half of the crackles also arc down to the dangling hook.
            if (dangle != null && Random.value < 0.5f)
                ZapArc.Play(tip, dangle.position, arc, 0.07f, width * 0.8f);
            // Integer division: tier 3 gives 1 + 1 = 2 sparks.
            Fx.Burst(FxKind.Spark, tip, arc, 1 + zapTier / 2, 2f, 0.05f, 0.15f, 0.05f);
        }

        private void HolyMotes(float dt)
        {
            // Motes accrue at 1.5 + 1.5 per tier each second, so tier 2 gives 4.5 a second; the
            // loop emits one per whole unit and keeps the fraction, so a long frame can emit
            // several.
            holyMotes += dt * (1.5f + 1.5f * holyTier);
            Color holy = TackleLooks.Holy(holyTier);
            while (holyMotes >= 1f)
            {
                holyMotes--;
                Fx.Burst(FxKind.Puff, rodTip.position + Random.insideUnitSphere * 0.08f, holy, 1, 0.25f, 0.04f + 0.01f * holyTier, 1.1f, 0f);
            }
        }

        private void Glint(float dt)
        {
            glint -= dt;
            if (glint > 0f) return;
            // The glint interval runs from 1.6 s at hook tier 1 down to 0.5 s at tier 5, jittered
            // by 0.6 to 1.4.
            glint = Mathf.Lerp(1.6f, 0.5f, (hookTier - 1) / 4f) * Random.Range(0.6f, 1.4f);
            // Half the glints land on the dangling hook when it exists, and the rest on the rod
            // tip.
            Vector3 at = dangle != null && Random.value < 0.5f ? dangle.position : rodTip.position;
            Fx.Burst(FxKind.Spark, at, Color.Lerp(TackleLooks.Steel(hookTier), Color.white, 0.6f), 2, 0.4f, 0.12f + 0.02f * hookTier, 0.15f, 0f);
        }

        /// <summary>From tier 2 the dangling hook grows two extra hooks; the metal follows the tier.</summary>
        private void DressDangle(int tier)
        {
            if (dangle == null) return;
            // The extra hooks are built only once, on the first call at tier 2 or more; below
            // that, with none built, nothing changes.
            if (dangleHooks == null)
            {
                if (tier < 2) return;
                dangleHooks = ModelKit.Pivot(dangle, "Extra Hooks", Vector3.zero, Vector3.zero);
                for (int side = -1; side <= 1; side += 2)
                    TackleLooks.BuildHook(ModelKit.Pivot(dangleHooks, "Hook", new Vector3(0.03f * side, -0.04f, 0f), new Vector3(90f, 35f * side, 0f)), 0.16f, 1, TackleLooks.Steel(tier), dangleParts);
            }
            // Later calls just show or hide the pair instead of rebuilding it.
            dangleHooks.gameObject.SetActive(tier >= 2);
            // Every collected hook renderer switches to the tier's metal, and null entries are
            // skipped.
            Material metal = TackleLooks.Metal(tier);
            foreach (Renderer r in dangleParts)
                if (r != null) r.sharedMaterial = metal;
        }
    }
}
