/*
 * Runs a heavy-gunner character kit around one heat value. The twin rifles report shots through
 * AddHeat, Update cools the heat, and at 1.0 an overheat (unless sustain is ranked) vents for a
 * timed cooldown until Cooled resets it. Update also derives the rifle mode from the doctrine
 * form, drives the dash charge ability and calls UpdateLooks. UpdateLooks maps the rifles' plasma,
 * reactor, tesla and frag levels to tiers and paints pilots, halos, arcs and grenade winks. The
 * looks subscribe to the rifles' BurstEnded and this kit's OverheatedNow once the rifles are first
 * found, and effects from one volley share an AttackFx scope.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Heavy gunner kit: twin rifles build heat and vent on overheat. The
    /// rifles' plasma, reactor, tesla and frag levels drive the cosmetics
    /// (pilot flames, reactor halos, tesla arcs, cooking grenades).
    /// </summary>
    public class MajorOverkillKit : CharacterKit
    {
        /// <summary>
        /// Fractional count of pending fuse winks. UpdateFrag adds to it every frame and spends
        /// whole units; the cap of 6 stops a long frame from flooding one burst.
        /// </summary>
        private float fuseDebt;
        /// <summary>
        /// Time before which FragRack does nothing, giving the rack a 0.6 s cooldown.
        /// </summary>
        private float rackReady;
        /// <summary>
        /// Tiers last shown for each rifle level, as MajorLooks.Tier maps them. Rose compares new
        /// tiers against these, and zero keeps that family's cosmetics off.
        /// </summary>
        private int plasmaTier, reactorTier, teslaTier, fragTier;
        /// <summary>
        /// Set once the event subscriptions in UpdateLooks are made, so they are not added again on
        /// later frames.
        /// </summary>
        private bool looksHooked;
        /// <summary>
        /// Brace requested by flourishes. UpdateLooks decays it at 2.2 per second and raises the
        /// animator's brace to it after UpdateStance has written its own value.
        /// </summary>
        private float flourishBrace;
        /// <summary>
        /// Judder requested by flourishes. It decays at 24 per second, so the 6 from SpinOutLand
        /// fades in a quarter second, and it is added on top of the stance judder.
        /// </summary>
        private float flourishJudder;

        private RopeFire pilots;        // plasma pilots on both barrel holds
        private RopeFire podFire;       // plasma pilot in the pod nozzle
        private Transform podFlameAt;   // which nozzle the pod flame was lit on
        /// <summary>
        /// 0..1 surge on the barrel pilots, set to 1 by FlarePilots or a plasma tier-up, falling at
        /// 4 per second (gone in 0.25 s).
        /// </summary>
        private float pilotFlare;
        /// <summary>
        /// Surge on the pod flame. It falls at 2.5 per second, so a full flare lingers 0.4 s.
        /// </summary>
        private float podFlare;
        /// <summary>
        /// Lowest heat used to colour the plasma tier-up popup, so a shout on cold rifles still
        /// gets a warm colour.
        /// </summary>
        private const float WarmShout = 0.45f;

        /// <summary>
        /// Created by UpdateReactor once the reactor tier is positive and a rig exists.
        /// </summary>
        private ReactorHalos halos;
        /// <summary>
        /// Cooldown gate for the recoil and kick in ReactorPulse; its flares still play on every
        /// burst.
        /// </summary>
        private float reactorKickReady;

        // ------------------------------------------------------------------
        // Spin flourish FX state (set when SpinOutStart is called)
        // ------------------------------------------------------------------

        private const float TracerGap = 0.045f;
        /// <summary>
        /// Sparks per tracer line. As a float, p / (TracerPoints - 1) gives the fractions 0, 0.2,
        /// 0.4, 0.6, 0.8 and 1.
        /// </summary>
        private const float TracerPoints = 6f;
        /// <summary>
        /// UpdateSpinOut draws only while Time.time is below this; SpinOutLand zeroes it to stop at
        /// once.
        /// </summary>
        private float spinFxUntil;
        /// <summary>
        /// Tracers owed at one per TracerGap seconds, capped at 4 per frame.
        /// </summary>
        private float spinTracerDebt;
        /// <summary>
        /// Tracer length, taken from SpinOutStart's reach.
        /// </summary>
        private float spinReach;
        /// <summary>
        /// Limits the pew sound to once per 0.09 s however many tracers a frame draws.
        /// </summary>
        private float spinPewReady;

        // ------------------------------------------------------------------
        // Tesla routing
        // ------------------------------------------------------------------

        private float teslaCrackle;

        // ------------------------------------------------------------------
        // Heat: one combined number. It climbs when the twin rifles fire;
        // at 1.0 both rifles overheat and vent until cooled.
        // ------------------------------------------------------------------

        public float Heat { get; private set; }

        /// <summary>
        /// True from Overheat until Cooled. While set, AddHeat ignores shots and Update counts
        /// coolTimer down.
        /// </summary>
        public bool Overheated { get; private set; }

        /// <summary>
        /// With sustain ranked, heat climbs toward this ceiling with diminishing returns, and
        /// HeatAtLeast scales its gates by it.
        /// </summary>
        public const float SustainHeat = 0.65f;

        public bool Sustained { get { return Rank("sustain") > 0; } }

        /// <summary>
        /// Gates are written in unsustained units: HeatAtLeast(0.5) needs heat 0.5 normally but
        /// only 0.325 when sustained (0.5 × 0.65).
        /// </summary>
        public bool HeatAtLeast(float gate)
        {
            return Heat >= gate * (Sustained ? SustainHeat : 1f);
        }

        public const float SustainFireBonus = 0.25f;
        public const float SustainFireRate = 0.85f;

        /// <summary>
        /// True when the furnace perk has any rank; it changes damage, heat gain, overheat length
        /// and adds the furnace pulse.
        /// </summary>
        public bool Furnace { get { return Rank("furnace") > 0; } }

        /// <summary>
        /// Damage multiplier: Furnace fires at 0.8x unless overheated;
        /// Sustain gives 1.25x while heat sits between 0.4 and 0.9.
        /// </summary>
        public float DamageMultiplier
        {
            // Sustain takes precedence: a kit with both ranks uses only the 0.4..0.9 window.
            // Sustained at heat 0.5 gives 1.25, at 0.3 gives 1. Furnace without sustain gives 0.8
            // until overheated, then 1.
            get
            {
                if (!Sustained) return Furnace && !Overheated ? 0.8f : 1f;
                return Heat >= 0.4f && Heat <= 0.9f ? 1.25f : 1f;
            }
        }

        /// <summary>
        /// The kit's picture of itself: reactor ring, tesla coils, pod end
        /// caps and sight.
        /// </summary>
        public MajorGear Gear { get; private set; }

        /// <summary>
        /// Current rifle mode, changed only by SwitchMode when WantedMode disagrees.
        /// </summary>
        RifleMode mode;

        public RifleMode Mode { get { return mode; } }

        /// <summary>
        /// Cache filled by the Rifles property.
        /// </summary>
        TwinRiflesWeapon rifles;
        /// <summary>
        /// Seconds of venting left. During an overheat, Heat is its ratio to OverheatDuration.
        /// </summary>
        float coolTimer;
        /// <summary>
        /// Spaces the small steam puffs 0.12 s apart while venting.
        /// </summary>
        float steamTimer;
        /// <summary>
        /// Retaliation cooldown end, 0.5 s after each retaliation.
        /// </summary>
        float retaliateReady;
        /// <summary>
        /// Spaces retaliation flex poses at least 2.5 s apart.
        /// </summary>
        float flexReady;
        /// <summary>
        /// True from TryActivate until EndCharge; Update calls UpdateCharge every frame while it is
        /// set.
        /// </summary>
        bool charging;
        /// <summary>
        /// Shared list that GetGrenades fills, reused by the frag, tier-up and windup effects so
        /// they do not allocate a new one.
        /// </summary>
        readonly List<Transform> grenades = new List<Transform>(12);
        /// <summary>
        /// Starts at -10 so the post-shot cooling delay has already passed on the first frames.
        /// </summary>
        float lastShotTime = -10f;

        public TwinRiflesWeapon Rifles
        {
            // The lookup repeats on every read while Player or its weapons are missing, returning
            // null. Once found, the rifles stay cached and are not looked up again.
            get
            {
                if (rifles == null && Player != null && Player.Weapons != null)
                    rifles = Player.Weapons.Get(typeof(TwinRiflesWeapon)) as TwinRiflesWeapon;
                return rifles;
            }
        }

        /// <summary>
        /// Each cooling rank cuts 0.3 s from 2.2 s, then furnace multiplies by 0.6. Cooling 2 with
        /// furnace gives (2.2 − 0.6) × 0.6 = 0.96 s. Update reads it every venting frame, so a rank
        /// change mid-vent shifts the heat ratio.
        /// </summary>
        float OverheatDuration
        {
            get { return (2.2f - 0.3f * Rank("cooling")) * (Furnace ? 0.6f : 1f); }
        }

        /// <summary>
        /// Base 22 plus 3 per level above 1, times AbilityPower. Level 5 with power 1 gives 22 + 12
        /// = 34.
        /// </summary>
        float ChargeDamage
        {
            get { return (22f + 3f * (Player.Experience.Level - 1)) * AbilityPower; }
        }

        /// <summary>
        /// Fixed colours for fuse sparks, smoke, white-hot fuses and the spin tracers, built once
        /// for the type.
        /// </summary>
        static readonly Color FuseSpark = new Color(1f, 0.7f, 0.3f);
        static readonly Color FuseSmoke = new Color(0.4f, 0.38f, 0.36f, 0.6f);
        static readonly Color FuseWhite = new Color(1f, 0.95f, 0.8f);
        static readonly Color SpinTracer = new Color(1f, 0.82f, 0.45f);
        static readonly Color SpinFlash = new Color(1f, 0.93f, 0.7f);
        static readonly Color SpinSpark = new Color(1f, 0.6f, 0.2f);

        /// <summary>The orbiting blades, read off the fusion host.</summary>
        static OrbitWeapon FusedBlades
        {
            // Null when no fusion host exists; every caller checks before use.
            get { return FusionHost.Instance != null ? FusionHost.Instance.Blades : null; }
        }

        /// <summary>
        /// Runs only with a positive frag tier and explosive fused blades. Every grenade is cooked
        /// each frame, then winks accrue at (1.5 + 1.5 × tier) per grenade per second. With tier 2,
        /// three grenades and dt 1/60, that is 3 × 4.5 / 60 = 0.225 per frame, about one wink every
        /// four to five frames.
        /// </summary>
        void UpdateFrag(float dt, TwinRiflesWeapon r)
        {
            OrbitWeapon frag = fragTier > 0 ? FusedBlades : null;
            if (frag == null || !frag.Explosive) return;

            // Fills the shared list with the blades' current grenades.
            frag.GetGrenades(grenades);
            // Armed: wink, tick. Rate scales with level AND survivors.
            if (grenades.Count == 0) return;
            foreach (Transform g in grenades) OrbitWeapon.CookGrenade(g, fragTier);
            // The rate grows with both tier and survivor count; the cap of 6 bounds the catch-up
            // after a hitch.
            fuseDebt = Mathf.Min(fuseDebt + dt * grenades.Count * (1.5f + 1.5f * fragTier), 6f);
            // Below one whole wink nothing is drawn; the remainder carries into the next frame.
            if (fuseDebt < 1f) return;
            // One AttackFx scope over the catch-up loop: N cooking grenades
            // can wink inside the same frame.
            using (AttackFx.Scope frame = AttackFx.Begin())
            while (fuseDebt >= 1f)
            {
                fuseDebt -= 1f;
                // Each wink picks a random grenade, so one grenade can wink twice in a frame.
                Transform g = grenades[UnityEngine.Random.Range(0, grenades.Count)];
                Transform f = g.Find("Fuse");
                // A grenade with no "Fuse" child still spends the unit, so that wink is dropped
                // rather than retried.
                if (f == null) continue;
                Vector3 at = f.position;
                // The count 1 + tier / 3 uses integer division: tiers 1–2 give 1 spark and 3–5
                // give 2. The colour turns white from tier 4.
                Fx.Burst(FxKind.Spark, at, fragTier >= 4 ? FuseWhite : FuseSpark,
                    1 + fragTier / 3, 1.6f, 0.04f + 0.01f * fragTier, 0.2f, 0.01f);
                // From tier 2, 30% of winks add a smoke puff; from tier 4, 25% also add an orange
                // flare.
                if (fragTier >= 2 && UnityEngine.Random.value < 0.3f)
                    Fx.Burst(FxKind.Puff, at, FuseSmoke, 1, 0.3f, 0.1f + 0.02f * fragTier, 0.5f, 0.02f);
                if (fragTier >= 4 && UnityEngine.Random.value < 0.25f)
                    Fx.Burst(FxKind.Puff, at, new Color(1f, 0.5f, 0.12f, 0.9f), 1, 0.8f, 0.08f, 0.25f, 0.02f);
            }
        }

        /// <summary>Popup for the spin flourish.</summary>
        public void SpinShout(string text) { Popup(text, MajorLooks.FragOrange, 1.1f); }

        /// <summary>
        /// Runs from UpdateLooks only when the frag tier has just risen. It pulses the blades,
        /// sparks every grenade, throws shrapnel counted from FragLevel (at least 1, and 1 without
        /// rifles) and widens the ring 0.3 per tier.
        /// </summary>
        void FragTierUp(int tier)
        {
            OrbitWeapon frag = FusedBlades;
            if (frag != null)
            {
                frag.Pulse();
                frag.GetGrenades(grenades);
                foreach (Transform g in grenades)
                    Fx.Burst(FxKind.Spark, g.position, FuseSpark, 6 + tier, 4f, 0.07f, 0.3f, 0.05f);
            }
            // Shrapnel at the feet, counted off the rifle's own FragLevel.
            MajorLooks.Shrapnel(Feet + Vector3.up * 0.3f, Vector3.up,
                Mathf.Max(1, Rifles != null ? Rifles.FragLevel : 1), 1.5f);
            Fx.Ring(Feet + Vector3.up * 0.1f, FuseSpark, 2.2f + 0.3f * tier, 24, 0.3f);
            TierShout(MajorLooks.FragName(tier), MajorLooks.FragOrange);
            Sfx.Play(SfxId.StingSteel, 0.3f, 1.05f);
        }

        void FragRack(TwinRiflesWeapon w)
        {
            // Bursts that end within 0.6 s of the last rack are skipped entirely.
            if (Time.time < rackReady) return;
            rackReady = Time.time + 0.6f;
            // Rotary rifles get the clang and puffs but no climb.
            if (w.Mode != RifleMode.Rotary) Kick(18f, 0.15f);
            Sfx.Play(SfxId.Clang, 0.12f, 1.9f, 0.1f);
            // A puff and a glint at each breech.
            for (int i = 0; i < 2; i++)
            {
                // Index 0 is the left breech and 1 the right.
                Vector3 breech = BreechAt(i == 1);
                Fx.Burst(FxKind.Puff, breech, FuseSmoke, 2, 0.6f, 0.14f, 0.5f, 0.03f);
                Fx.Burst(FxKind.Debris, breech, new Color(0.62f, 0.64f, 0.68f), 1, 2.5f, 0.04f, 0.5f, 0.02f);
            }
        }

        /// <summary>
        /// 0.9 below the transform origin, used as ground level for rings, arcs and shrapnel.
        /// </summary>
        Vector3 Feet { get { return transform.position + Vector3.down * 0.9f; } }

        /// <summary>
        /// Falls back to 0.3 above the origin when the rig or that muzzle is missing, so effects
        /// always have a position.
        /// </summary>
        Vector3 MuzzleAt(bool right)
        {
            Transform t = Rig == null ? null : (right ? Rig.MuzzleR : Rig.MuzzleL);
            return t != null ? t.position : transform.position + Vector3.up * 0.3f;
        }

        /// <summary>
        /// The muzzle's parent stands in for the breech; without one the origin is used.
        /// </summary>
        Vector3 BreechAt(bool right)
        {
            Transform t = Rig == null ? null : (right ? Rig.MuzzleR : Rig.MuzzleL);
            return t != null && t.parent != null ? t.parent.position : transform.position;
        }

        // ------------------------------------------------------------------
        // Cosmetics: the tier ranks drive MajorLooks - pilots, halos, slams.
        // ------------------------------------------------------------------

        void UpdateLooks(float dt)
        {
            // Heat is pushed to MajorLooks before the rifles check, so the shared colour helpers
            // see current heat even without rifles.
            MajorLooks.Heat = Heat;
            TwinRiflesWeapon r = Rifles;
            if (r == null) return;
            // Lazy hookup: the kit subscribes once on first sight of its rifles.
            if (!looksHooked)
            {
                // The flag is set first so the subscriptions run once.
                looksHooked = true;
                // Burst ends drive the reactor pulse and frag rack; this kit's own overheat event
                // drives the overheat looks.
                r.BurstEnded += OnBurstLooks;
                OverheatedNow += OnOverheatLooks;
            }
            // All four tiers update before any effect runs, so the per-frame updates and tier-ups
            // read current tiers.
            bool plasmaUp = Rose(ref plasmaTier, MajorLooks.Tier(r.PlasmaLevel));
            bool reactorUp = Rose(ref reactorTier, MajorLooks.Tier(r.ReactorLevel));
            bool teslaUp = Rose(ref teslaTier, MajorLooks.Tier(r.TeslaLevel));
            bool fragUp = Rose(ref fragTier, MajorLooks.Tier(r.FragLevel));
            // The per-frame updates run before the tier-ups. A tier rising this frame first
            // creates the pilots or halos, which PlasmaTierUp and ReactorTierUp then ignite or
            // flare.
            UpdatePlasma(dt, r);
            UpdateReactor(dt, r);
            UpdateTesla(dt, r);
            UpdateFrag(dt, r);
            UpdateSpinOut(dt);
            if (plasmaUp) PlasmaTierUp(plasmaTier);
            if (reactorUp) ReactorTierUp(reactorTier);
            if (teslaUp) TeslaTierUp(teslaTier);
            if (fragUp) FragTierUp(fragTier);
            // Tint the sight: plasma first, then tesla, then reactor.
            if (Gear != null)
                Gear.SightTint(plasmaTier > 0 ? MajorLooks.Plasma(Heat)
                    : teslaTier > 0 ? MajorLooks.Arc(teslaTier)
                    : reactorTier > 0 ? MajorLooks.Reactor(Heat, reactorTier) : (Color?)null);
            // Flourish body language decays even after the tiers switch off.
            flourishBrace = Mathf.MoveTowards(flourishBrace, 0f, dt * 2.2f);
            // The flourish values keep decaying after every tier drops to zero, so a started
            // flourish always finishes.
            flourishJudder = Mathf.MoveTowards(flourishJudder, 0f, dt * 24f);
            if (Anim != null)
            {
                // Brace can only be raised to the flourish value, while judder adds to what
                // UpdateStance wrote earlier in this frame.
                Anim.brace = Mathf.Max(Anim.brace, flourishBrace);
                Anim.judder += flourishJudder;
            }
        }

        /// <summary>
        /// Returns true only on a rise; a drop updates the shown tier without effects. With shown
        /// 2, tier 3 returns true and stores 3; a later tier 1 returns false and stores 1.
        /// </summary>
        static bool Rose(ref int shown, int tier)
        {
            if (tier == shown) return false;
            bool rose = tier > shown;
            shown = tier; // both ways: refunding down re-arms the next natural crossing
            return rose;
        }

        /// <summary>Every epithet comes with its body language.</summary>
        void TierShout(string text, Color color)
        {
            // The flex pose is skipped while overheated, so the venting pose set by Overheat
            // stays.
            Popup(text, color, 1.25f);
            if (Anim != null && !Overheated) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        /// <summary>Both rifles climb / judder for a flourish beat.</summary>
        void Kick(float climb, float brace, float judder = 0f)
        {
            // Brace and judder take the maximum with pending values, so overlapping flourishes do
            // not stack.
            flourishBrace = Mathf.Max(flourishBrace, brace);
            flourishJudder = Mathf.Max(flourishJudder, judder);
            // A zero or negative climb only records brace and judder; otherwise both arms are
            // thrown by −climb.
            if (Anim == null || climb <= 0f) return;
            Anim.Throw(true, -climb, 0.06f);
            Anim.Throw(false, -climb, 0.06f);
        }

        /// <summary>
        /// Subscribed to the rifles' BurstEnded; each effect plays only while its tier is positive.
        /// </summary>
        void OnBurstLooks(TwinRiflesWeapon w)
        {
            // A volley's effects group as ONE attack.
            using (AttackFx.Scope frame = AttackFx.Begin())
            {
                if (reactorTier > 0) ReactorPulse(w);
                if (fragTier > 0) FragRack(w); // the launcher is its own device: cosmetic only
            }
        }

        /// <summary>
        /// Subscribed to OverheatedNow, which Overheat raises after setting its state.
        /// </summary>
        void OnOverheatLooks()
        {
            using (AttackFx.Scope frame = AttackFx.Begin())
            {
                if (plasmaTier > 0) PlasmaOverheat();
                if (teslaTier > 0) TeslaOverheat();
                if (reactorTier > 0) ReactorOverheat();
            }
        }

        // ---- Plasma ------------------------------------------------------

        /// <summary>
        /// PLASMA PILOTS: rope rings in the muzzle holds stoke up with heat
        /// and with every burst; the pod nozzle gets the same ring.
        /// </summary>
        void UpdatePlasma(float dt, TwinRiflesWeapon r)
        {
            int plasma = r.PlasmaLevel;
            // Both flares decay before the look delegates next read them.
            pilotFlare = Mathf.MoveTowards(pilotFlare, 0f, dt * 4f);
            podFlare = Mathf.MoveTowards(podFlare, 0f, dt * 2.5f);

            // The pilots are built once, when plasma first becomes positive and both muzzles
            // exist. Afterwards Level follows plasma, so dropping to zero sets level 0 instead of
            // removing them.
            if (plasma > 0 && pilots == null && Rig != null && Rig.MuzzleL != null && Rig.MuzzleR != null)
            {
                pilots = RopeFire.On(this)
                    .Ball(Rig.MuzzleL, PilotRadius(Rig.MuzzleL), 1f)
                    .Ball(Rig.MuzzleR, PilotRadius(Rig.MuzzleR), 1f);
                // The palette is a delegate, so each look is built from the current heat, flare
                // and lock state.
                pilots.Palette = PilotLook;
            }
            if (pilots != null) pilots.Level = plasma;

            // The pod flame is built on the first nozzle found, and podFlameAt remembers which one
            // it was.
            Transform nozzle = Gear != null ? Gear.PodMuzzlePoint : null;
            if (plasma > 0 && nozzle != null && podFire == null)
            {
                podFlameAt = nozzle;
                podFire = RopeFire.On(Gear)
                    .Ball(nozzle, PilotRadius(nozzle) * 1.3f, 1f);
                podFire.Palette = PodLook;
            }
            // A pod moved to another nozzle ends that flame.
            if (podFire != null) podFire.Level = podFlameAt == nozzle ? plasma : 0;
        }

        /// <summary>Ball size in world metres over the muzzle's actual
        /// scale: the same look at any scale.</summary>
        static float PilotRadius(Transform t)
        {
            // The radius is divided by the muzzle's world scale to stay 0.05 m in the world. A
            // scale of 0.5 gives a local 0.1; the 0.01 floor avoids dividing by zero, and a
            // negative scale counts as positive.
            return 0.05f / Mathf.Max(0.01f, Mathf.Abs(t.lossyScale.x));
        }

        FireRopeLook PilotLook(int level)
        {
            FireRopeLook look = MajorLooks.PlasmaLook(level, Heat);
            bool locking = Rifles != null && Rifles.Locking;
            // Cold and idle gives 0.14. Heat 0.5 with full flare while locking gives 0.14 + 0.1 +
            // 0.3 + 0.12 = 0.66. Overheated pilots shrink to a fixed 0.07 and their smoke triples.
            float ball = Overheated ? 0.07f : 0.14f + 0.2f * Heat + 0.3f * pilotFlare + (locking ? 0.12f : 0f);
            look.Ball *= ball;        // down to the pilot's candle when cold, to a geyser on a burst
            look.Embers *= 0.25f + ball;
            look.Smoke *= Overheated ? 3f : 0.3f;
            look.Trail *= 0.5f;
            return look;
        }

        FireRopeLook PodLook(int level)
        {
            FireRopeLook look = MajorLooks.PlasmaLook(level, Heat);
            // The pod weighs its flare at 0.8, so a cold pod at full flare reaches 1.0, against
            // 0.2 when idle.
            float ball = Overheated ? 0.10f : 0.2f + 0.2f * Heat + 0.8f * podFlare;
            look.Ball *= ball;
            look.Embers *= 0.3f + ball;
            look.Smoke *= Overheated ? 3f : 0.4f;
            look.Trail *= 0.5f;
            return look;
        }

        /// <summary>
        /// Sets the barrel surge to full, which then decays at 4 per second in UpdatePlasma.
        /// </summary>
        internal void FlarePilots() { pilotFlare = 1f; }

        void PlasmaTierUp(int tier)
        {
            // Without rifles the bursts use rank 1.
            int plasmaRank = Rifles != null ? Rifles.PlasmaLevel : 1;
            if (pilots != null) pilots.Ignite();
            // Both flares are maxed so the next look reads show the surge.
            pilotFlare = podFlare = 1f;
            MajorLooks.PlasmaBurst(MuzzleAt(false), plasmaRank, 1.4f);
            MajorLooks.PlasmaBurst(MuzzleAt(true), plasmaRank, 1.4f);
            MajorLooks.PlasmaRing(Feet, plasmaRank, 2.2f + 0.3f * tier);
            // The popup colour uses at least WarmShout heat.
            TierShout(MajorLooks.PlasmaName(tier), MajorLooks.Plasma(Mathf.Max(Heat, WarmShout)));
            Sfx.Play(SfxId.FireballLaunch, 0.4f, 1.1f);
        }

        /// <summary>The pod fires: the flame, the cannon thump and the
        /// muzzle recoil all key off the same call.</summary>
        public void PlasmaVolley(Vector3 from)
        {
            TwinRiflesWeapon w = Rifles;
            int level = w != null ? w.PlasmaLevel : 0;
            // Without rifles or with plasma at 0, the volley plays nothing at all.
            if (level <= 0) return;
            int tier = MajorLooks.Tier(level);
            podFlare = 1f;
            if (podFire != null) podFire.Ignite();
            // At tier 2 the rifles climb 34 and brace 0.65.
            Kick(26f + 4f * tier, 0.55f + 0.05f * tier);
            // One volley = one attack to the effect budget.
            using (AttackFx.Scope frame = AttackFx.Begin())
            {
                FireRopeLook look = MajorLooks.PlasmaLook(level, Heat);
                MajorLooks.PlasmaBurst(from, level, 1.2f + 0.15f * tier);
                MajorLooks.PlasmaRing(Feet + Vector3.up * 0.1f, level, 1.4f + 0.25f * tier);
                Fx.Burst(FxKind.Puff, from + Vector3.up * 0.3f, look.SmokeColor, 2 + tier, 0.8f, 0.3f, 0.8f, 0.1f);
            }
            Sfx.Play(SfxId.FireballLaunch, 0.3f + 0.04f * tier, 0.8f);
            // Camera shake starts at tier 4: 0.03 there, 0.06 at tier 5.
            if (tier >= 4) ThirdPersonCamera.Shake(0.03f * (tier - 3));
        }

        void PlasmaOverheat()
        {
            // Reached only through OnOverheatLooks with a positive plasma tier, which UpdateLooks
            // sets from rifles it has already found.
            int plasma = Rifles.PlasmaLevel;
            MajorLooks.PlasmaBurst(MuzzleAt(false), plasma, 1.6f);
            MajorLooks.PlasmaBurst(MuzzleAt(true), plasma, 1.6f);
            Vector3 nozzle;
            // The pod burst plays only when the gear reports a pod nozzle.
            if (Gear != null && Gear.PodMuzzle(out nozzle)) MajorLooks.PlasmaBurst(nozzle, plasma, 1.2f);
        }

        // ---- Reactor -----------------------------------------------------

        void UpdateReactor(float dt, TwinRiflesWeapon r)
        {
            // Halos are created once the tier is positive; after that they keep updating, so a
            // tier of 0 reaches them too.
            if (reactorTier > 0 && halos == null && Rig != null)
                halos = ReactorHalos.On(this, Rig);
            if (halos == null) return;
            halos.Tier = reactorTier;
            // The light colour is refreshed only while the tier is positive.
            if (reactorTier > 0) halos.Light = MajorLooks.Reactor(Heat, reactorTier);
            // Spin is 90 degrees per second cold, plus 600 at full heat and 300 while locking:
            // heat 0.5 while locking gives 690.
            halos.Spin = 90f + 600f * Heat + (r.Locking ? 300f : 0f);
            halos.LegRing = Gear != null ? Gear.ReactorRingPivot : null;
        }

        /// <summary>
        /// Forwards a shot flash on one side to the halos once they exist.
        /// </summary>
        internal void FlashHalos(bool right)
        {
            if (halos != null) halos.Shot(right);
        }

        /// <summary>The aura, read off the fusion host.</summary>
        static AuraWeapon FusedAura
        {
            get { return FusionHost.Instance != null ? FusionHost.Instance.Aura : null; }
        }

        void ReactorTierUp(int tier)
        {
            // One colour for the beam, ring, sparks and popup, read from current heat and the new
            // tier.
            Color reading = MajorLooks.Reactor(Heat, tier);
            KitchenBeam.Play(Feet, 1.1f + 0.15f * tier, 7f + tier, reading, 0.7f);
            Fx.Ring(Feet + Vector3.up * 0.1f, reading, 2f + 0.3f * tier, 28, 0.35f);
            for (int i = 0; i < 2; i++)
                Fx.Burst(FxKind.Spark, MuzzleAt(i == 1), Color.Lerp(reading, Color.white, 0.3f),
                    10 + 2 * tier, 4.0f, 0.1f, 0.4f, 0.1f);
            // The halo's flash and the aura's flare begin as the same instant.
            if (halos != null) halos.Flare(1.0f);
            // The aura flares at 0.8 when the fusion host has one.
            AuraWeapon a = FusedAura;
            if (a != null) a.Flare(0.8f);
            TierShout(MajorLooks.ReactorName(tier), reading);
            Sfx.Play(SfxId.StingHoly, 0.3f, 1.05f);
        }

        /// <summary>
        /// Runs for every burst while the reactor tier is positive: halos flare at 0.45 + 0.1 ×
        /// tier and the aura at 0.12 + 0.04 × tier.
        /// </summary>
        void ReactorPulse(TwinRiflesWeapon w)
        {
            // Per-burst pulse: halos and aura flare, the rifles climb.
            if (halos != null) halos.Flare(0.45f + 0.1f * reactorTier);
            AuraWeapon reactorAura = FusedAura;
            if (reactorAura != null) reactorAura.Flare(0.12f + 0.04f * reactorTier);
            Color reading = MajorLooks.Reactor(Heat, reactorTier);
            // The ground ring appears only from tier 3.
            if (reactorTier >= 3)
                Fx.Ring(Feet + Vector3.up * 0.1f, reading, 1.2f + 0.25f * reactorTier, 18 + 2 * reactorTier, 0.2f);
            // Flares play every burst, but recoil and kick at most every 0.5 s.
            if (Time.time < reactorKickReady) return;
            reactorKickReady = Time.time + 0.5f;
            if (Anim != null) Anim.Recoil(1.5f + 0.4f * reactorTier);
            // The rotary rifle only braces; the others climb, scaled with the tier.
            Kick(w.Mode == RifleMode.Rotary ? 0f : 8f + 2f * reactorTier, 0.25f + 0.05f * reactorTier);
        }

        void ReactorOverheat()
        {
            if (halos != null) halos.Flare(1.2f);
            // Uses the full-heat reactor colour lightened 40% toward white; the beam is added from
            // tier 3.
            Color reading = Color.Lerp(MajorLooks.Reactor(1f, reactorTier), Color.white, 0.4f);
            Fx.Ring(Feet + Vector3.up * 0.1f, reading, 2.4f + 0.3f * reactorTier, 30, 0.35f);
            if (reactorTier >= 3)
                KitchenBeam.Play(Feet, 1.2f + 0.1f * reactorTier, 6f + reactorTier, reading, 0.5f);
        }

        // ------------------------------------------------------------------
        // SPIN-OUT FX: this kit only PAINTS the spin-out - tracers and
        // muzzle sparks while it runs, then a steam vent as it lands.
        // ------------------------------------------------------------------

        /// <summary>The charge-up gathers: the blades pulse and every
        /// grenade sparks.</summary>
        public void SpinOutWindup()
        {
            // Brace is raised to at least 0.9, which at 2.2 per second fades in about 0.4 s.
            flourishBrace = Mathf.Max(flourishBrace, 0.9f);
            OrbitWeapon frag = FusedBlades;
            if (frag != null)
            {
                frag.Pulse();
                frag.GetGrenades(grenades);
                // All grenade sparks in the windup count as one attack.
                using (AttackFx.Scope frame = AttackFx.Begin())
                foreach (Transform g in grenades)
                    Fx.Burst(FxKind.Spark, g.position, FuseSpark, 4, 3f, 0.06f, 0.25f, 0.04f);
            }
            // The ring plays even when no blades exist.
            Fx.Ring(Feet + Vector3.up * 0.1f, FuseSpark, 1.4f, 18, 0.22f);
        }

        /// <summary>The barrage begins: pose and the per-muzzle tracer +
        /// pew flow until the duration ends.</summary>
        public void SpinOutStart(float seconds, float reach)
        {
            // Resetting the debt makes a new barrage start clean, with its first tracer one
            // TracerGap in.
            if (Anim != null) Anim.Pose(BodyPose.Flex, seconds);
            spinFxUntil = Time.time + seconds;
            spinReach = reach;
            spinTracerDebt = 0f;
        }

        /// <summary>The barrage ends: camera shake, a steam vent, and the
        /// rifles rack themselves.</summary>
        public void SpinOutLand(int tier)
        {
            // Zeroing the end time stops tracers at once, even if time remained.
            spinFxUntil = 0f;
            ThirdPersonCamera.Shake(0.2f + 0.08f * tier);
            // Full brace and at least 6 judder, then both decay in UpdateLooks.
            flourishBrace = 1f;
            flourishJudder = Mathf.Max(flourishJudder, 6f);

            // Steam grows by 4 puffs per tier, from 8 at tier 0.
            Steam(8 + 4 * tier);
            // FragRack keeps its 0.6 s cooldown, so a landing right after a burst rack makes no
            // second rack.
            if (Rifles != null) FragRack(Rifles);
        }

        void UpdateSpinOut(float dt)
        {
            // Zero or an elapsed time disables the tracer flow.
            if (Time.time >= spinFxUntil) return;

            // One tracer every TracerGap while the duration remains, drawn
            // from each muzzle as a row of sparks grouped as ONE attack.
            spinTracerDebt = Mathf.Min(spinTracerDebt + dt / TracerGap, 4f);
            // At dt 1/60 the debt grows about 0.37 per frame, so a tracer comes about every third
            // frame; a 0.2 s hitch would owe 4.4, capped at 4.
            if (spinTracerDebt < 1f) return;
            using (AttackFx.Scope frame = AttackFx.Begin())
            while (spinTracerDebt >= 1f)
            {
                spinTracerDebt -= 1f;
                for (int i = 0; i < 2; i++)
                {
                    Vector3 m = MuzzleAt(i == 1);
                    Vector3 wpnPos = transform.position;
                    // The direction runs from the body to the muzzle, flattened; a muzzle within
                    // 0.1 of the body horizontally is skipped.
                    Vector3 dir = m - wpnPos; dir.y = 0f;
                    if (dir.sqrMagnitude < 0.01f) continue;
                    // ±6 degrees of yaw jitter per tracer.
                    dir = (Quaternion.Euler(0f, UnityEngine.Random.Range(-6f, 6f), 0f) * dir.normalized);
                    // The end lies 0.8 to 1.1 times the reach along the jittered direction,
                    // dropped 0.3.
                    Vector3 end = m + dir * spinReach * UnityEngine.Random.Range(0.8f, 1.1f)
                        + Vector3.down * 0.3f;
                    for (int p = 0; p < TracerPoints; p++)
                    {
                        // Spark size shrinks along the line, from 0.07 at the muzzle to 0.042 at
                        // the end.
                        float f = p / (TracerPoints - 1f);
                        Fx.Burst(FxKind.Spark, Vector3.Lerp(m, end, f), SpinTracer,
                            1, 0.4f, 0.07f * (1f - 0.4f * f), 0.1f, 0.01f);
                    }
                    // Each tracer gets a muzzle flash, and a quarter of them also spark at the far
                    // end.
                    Fx.Burst(FxKind.Spark, m, SpinFlash, 2, 3f, 0.09f, 0.07f, 0.02f);
                    if (UnityEngine.Random.value < 0.25f)
                        Fx.Burst(FxKind.Spark, end, SpinSpark, 2, 3f, 0.05f, 0.18f, 0.05f);
                }
            }

            // The pitch is randomised between 1.05 and 1.25.
            if (Time.time >= spinPewReady)
            {
                spinPewReady = Time.time + 0.09f;
                Sfx.Play(SfxId.Pew, 0.14f, UnityEngine.Random.Range(1.05f, 1.25f));
            }
        }

        // ---- Tesla -------------------------------------------------------

        void UpdateTesla(float dt, TwinRiflesWeapon r)
        {
            // Only a positive tier with a rig crackles.
            if (teslaTier <= 0 || Rig == null) return;
            teslaCrackle -= dt;
            if (teslaCrackle > 0f) return;
            // The interval falls from 0.45 s at tier 1 to 0.1 s at tier 5, halves at full heat,
            // halves again while locking, then jitters by 0.6 to 1.4. Tier 3 at heat 0.5 gives
            // 0.275 × 0.75 ≈ 0.21 s before jitter. The clamped lerp keeps tiers above 5 at 0.1.
            teslaCrackle = Mathf.Lerp(0.45f, 0.1f, (teslaTier - 1) / 4f)
                * Mathf.Lerp(1f, 0.5f, Heat) * (r.Locking ? 0.5f : 1f)
                * UnityEngine.Random.Range(0.6f, 1.4f);
            Color arc = MajorLooks.Arc(teslaTier);
            float width = 0.02f + 0.007f * teslaTier;
            // Each crackle starts at a random muzzle.
            Vector3 from = MuzzleAt(UnityEngine.Random.value < 0.5f);
            // One roll picks the arc: from tier 4, below 0.2 jumps from the rod tip; from tier 3,
            // below 0.45 grounds near the feet; otherwise it goes to a coil or makes a short stray
            // arc. At tier 4, a roll below 0.2 with no rod tip falls to the ground arc.
            float m = UnityEngine.Random.value;
            Vector3 rodTip;
            if (teslaTier >= 4 && m < 0.2f && Gear != null && Gear.RodTip(out rodTip))
                ZapArc.Play(rodTip, rodTip + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f),
                    UnityEngine.Random.Range(0.3f, 0.7f), UnityEngine.Random.Range(-0.5f, 0.5f)), arc, 0.09f, width);
            else if (teslaTier >= 3 && m < 0.45f)
            {
                Vector2 around = UnityEngine.Random.insideUnitCircle * 0.9f;
                ZapArc.Play(from, Feet + new Vector3(around.x, 0.05f, around.y), arc, 0.09f, width);
            }
            else
            {
                Vector3 far;
                if (Gear != null && Gear.CoilNear(from, out far))
                    ZapArc.Play(from, far, arc, 0.08f, width);
                else ZapArc.Play(from, from + UnityEngine.Random.onUnitSphere * (0.25f + 0.06f * teslaTier), arc, 0.07f, width);
            }
            // The sparks count 1 + tier / 2 in integer division.
            Fx.Burst(FxKind.Spark, from, arc, 1 + teslaTier / 2, 2f, 0.05f, 0.15f, 0.04f);
        }

        /// <summary>
        /// Each muzzle throws 2 + tier arcs, and the rod, when present, grounds tier arcs into a
        /// ring 0.8 to 1.6 from the feet.
        /// </summary>
        void TeslaTierUp(int tier)
        {
            Color arc = MajorLooks.Arc(tier);
            for (int i = 0; i < 2; i++)
            {
                Vector3 m = MuzzleAt(i == 1);
                for (int k = 0; k < 2 + tier; k++)
                    ZapArc.Play(m, m + UnityEngine.Random.onUnitSphere * 1.1f, arc, 0.2f, 0.05f);
                Fx.Burst(FxKind.Spark, m, arc, 8 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
            }
            Vector3 rod;
            if (Gear != null && Gear.RodTip(out rod))
                for (int k = 0; k < tier; k++)
                {
                    // Normalising before scaling puts every landing point on a band around the
                    // feet, not near the centre.
                    Vector2 around = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.8f, 1.6f);
                    ZapArc.Play(rod, Feet + new Vector3(around.x, 0.05f, around.y), arc, 0.22f, 0.05f);
                }
            Fx.Ring(Feet, arc, 2f + 0.3f * tier, 24, 0.35f);
            TierShout(MajorLooks.TeslaName(tier), arc);
            Sfx.Play(SfxId.Zap, 0.5f, 1.1f);
        }

        /// <summary>A live round's impact: the coils jolt, arcs run to the
        /// muzzles and the rod, and the impact itself sparks.</summary>
        public void TeslaRound(Vector3 coil)
        {
            TwinRiflesWeapon w = Rifles;
            // The tier is at least 1, even without rifles or tesla levels, so the effect always
            // has a colour and counts.
            int tier = Mathf.Max(1, MajorLooks.Tier(w != null ? w.TeslaLevel : 0));
            Color arc = MajorLooks.Arc(tier);
            float width = 0.035f + 0.01f * tier;
            // At tier 2 the rifles climb 20, brace 0.3 and judder 7.
            Kick(16f + 2f * tier, 0.3f, 5f + tier);
            if (Anim != null) Anim.Recoil(2.5f);
            // The whole effect is ONE attack to the effect budget.
            using (AttackFx.Scope frame = AttackFx.Begin())
            {
                Vector3 mL = MuzzleAt(false), mR = MuzzleAt(true);
                Vector3 cL, cR;
                // With coils there is a white bridge between them, an arc from each coil to its
                // muzzle and, given a rod tip, arcs to the tip. Without coils a single arc joins
                // the muzzles.
                if (Gear != null && Gear.Coils(out cL, out cR))
                {
                    ZapArc.Play(cL, cR, Color.white, 0.16f, width);
                    ZapArc.Play(cL, mL, arc, 0.14f, width);
                    ZapArc.Play(cR, mR, arc, 0.14f, width);
                    // Both coils to the rod tip.
                    Vector3 tip;
                    if (Gear.RodTip(out tip))
                    {
                        ZapArc.Play(cL, tip, arc, 0.16f, width);
                        ZapArc.Play(cR, tip, arc, 0.16f, width);
                        // Rank four: the rod tip jumps upward.
                        if (tier >= 4) ZapArc.Play(tip, tip + Vector3.up * (0.6f + 0.1f * tier), Color.white, 0.14f, width);
                    }
                }
                else ZapArc.Play(mL, mR, arc, 0.14f, width);
                // Impact sparks grow by 2 per tier from 10 at tier 1.
                Fx.Burst(FxKind.Spark, coil, arc, 8 + 2 * tier, 4.5f, 0.08f, 0.25f, 0.08f);
                Fx.Ring(Feet + Vector3.up * 0.1f, arc, 1.4f + 0.25f * tier, 20 + 2 * tier, 0.2f);
                // From tier 3, tier arcs also ground from the chest.
                if (tier >= 3)
                    for (int k = 0; k < tier; k++)
                    {
                        Vector2 around = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.7f, 1.5f);
                        ZapArc.Play(transform.position + Vector3.up * 0.4f, Feet + new Vector3(around.x, 0.05f, around.y), arc, 0.12f, width);
                    }
            }
            Sfx.Play(SfxId.Zap, 0.4f, 0.8f);
        }

        void TeslaOverheat()
        {
            Color arc = MajorLooks.Arc(teslaTier);
            // Every arc releases from one of the two coil tops; without
            // coils, from just above the body.
            Vector3 from = transform.position + Vector3.up * 0.4f, coilL = from, coilR = from;
            // Without coils every arc starts from the body point above.
            bool coils = Gear != null && Gear.Coils(out coilL, out coilR);
            // 3 + tier arcs: tier 2 gives five, alternating left, right, left, right, left.
            for (int i = 0; i < 3 + teslaTier; i++)
            {
                if (coils) from = (i % 2) == 0 ? coilL : coilR; // alternate between the two tops
                Vector2 around = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.6f, 1.6f);
                ZapArc.Play(from, Feet + new Vector3(around.x, 0.05f, around.y),
                    arc, 0.2f, 0.04f + 0.01f * teslaTier);
            }
            Fx.Burst(FxKind.Spark, transform.position, arc, 12 + 3 * teslaTier, 5f, 0.08f, 0.35f, 0.4f);
        }

        // ------------------------------------------------------------------
        // Reads
        // ------------------------------------------------------------------

        public event Action OverheatedNow;

        /// <summary>
        /// Shows the mode and the gear's own description, or "-" without gear.
        /// </summary>
        public override string DescribeLoadout()
        {
            return string.Format("Rifles: <b>{0}</b>   Gear: {1}", Mode, Gear != null ? Gear.Describe() : "-");
        }

        public override float AbilityCooldown { get { return 5f; } }
        public override string MeterLabel { get { return "HEAT"; } }
        public override float MeterValue { get { return Heat; } }
        /// <summary>
        /// Above 0.8 is redline and above 0.4 is warming; MeterAlert uses the same 0.8 line.
        /// </summary>
        public override string MeterText
        {
            get
            {
                if (Overheated) return "OVERHEATED - COOLING";
                if (Heat > 0.8f) return "REDLINE!";
                if (Heat > 0.4f) return "Warming up";
                return "Cold";
            }
        }
        public override bool MeterAlert { get { return Overheated || Heat > 0.8f; } }
        public override Color MeterColor
        {
            get
            {
                if (Overheated) return new Color(0.7f, 0.7f, 0.75f);
                // Colour moves from cyan at 0 to red at 1 with heat; a flat grey while venting.
                return Color.Lerp(new Color(0.35f, 0.85f, 1f), new Color(1f, 0.25f, 0.1f), Heat);
            }
        }

        protected override void Awake()
        {
            // Damage drives retaliation. Gear is added to the rig's object and stays null without
            // a rig, which every Gear use checks.
            base.Awake();
            Health.Damaged += OnDamaged;
            if (Rig != null) Gear = Rig.gameObject.AddComponent<MajorGear>();
        }

        /// <summary>
        /// Removes the damage handler added in Awake.
        /// </summary>
        void OnDestroy()  { if (Health != null) Health.Damaged -= OnDamaged; }

        // ------------------------------------------------------------------
        // Heat
        // ------------------------------------------------------------------

        /// <summary>Called by the twin rifles as they fire. Sustained heat
        /// climbs with diminishing returns and never overheats; otherwise
        /// the furnace makes the same heat count 1.4x and 1.0 overheats.</summary>
        public void AddHeat(float amount)
        {
            // Shots while venting add no heat and do not restart the cooling delay.
            if (Overheated) return;
            // Recording the shot time delays passive cooling in Update.
            lastShotTime = Time.time;
            // Sustained heat gains amount × (1 − heat / 0.65): at 0.325, a 0.1 shot adds 0.05.
            // This branch never calls Overheat.
            if (Sustained)
                // Diminishing returns: the climb slows as the line heats up.
                Heat += amount * (1f - Heat / SustainHeat);
            else
            {
                // Furnace scales heat by 1.4: at 0.9, a 0.1 shot makes 1.04 and Overheat pins heat
                // to 1.
                Heat += amount * (Furnace ? 1.4f : 1f);
                if (Heat >= 1f) Overheat();
            }
        }

        /// <summary>
        /// Sum of the cooling, burst and pierce ranks.
        /// </summary>
        int HoseRanks
        {
            get
            {
                return Rank("cooling") + Rank("burst") + Rank("pierce");
            }
        }
        /// <summary>
        /// Sum of the explosive and retaliate ranks.
        /// </summary>
        int DemolitionRanks
        {
            get { return Rank("explosive") + Rank("retaliate"); }
        }

        RifleMode WantedMode()
        {
            // "major.a" and "major.b" map straight to a mode, "major.h" goes on to the marksman
            // check, and any other form is Standard.
            switch (DoctrineForm)
            {
                case "major.a": return RifleMode.Rotary;
                case "major.b": return RifleMode.Grenade;
                case "major.h": break;
                default: return RifleMode.Standard;
            }
            // Marksman needs both hose and demolition ranks, unless the
            // doctrine host forces it.
            DoctrineHost host = DoctrineHost.Instance;
            // A host forcing 'h' gives Marksman outright; otherwise both rank sums must be
            // positive.
            bool forcedHeat = host != null && host.Forced == 'h';
            return !forcedHeat && HoseRanks <= 0 ? RifleMode.Standard
                : !forcedHeat && DemolitionRanks <= 0 ? RifleMode.Standard
                : RifleMode.Marksman;
        }

        /// <summary>Switches the rifle mode with a shout, a sound and a flex.</summary>
        void SwitchMode(RifleMode to)
        {
            // Called from Update whenever WantedMode differs, so the shout plays once per actual
            // change.
            mode = to;
            if (Gear != null) Gear.RefreshNow();
            string shout;
            switch (to)
            {
                case RifleMode.Rotary: shout = "SPINNING UP!"; break;
                case RifleMode.Grenade: shout = "LOCK AND LOAD!"; break;
                case RifleMode.Marksman: shout = "SCOPES ON!"; break;
                default: shout = "STANDARD ISSUE"; break;
            }
            // Without a definition the popup is white.
            Popup(shout, Definition != null ? Definition.Accent : Color.white, 1.3f);
            Sfx.Play(SfxId.Assemble, 0.6f, 0.9f);
            // Skipped while venting, like TierShout.
            if (Anim != null && !Overheated) Anim.Pose(BodyPose.Flex, 0.8f);
        }

        // ------------------------------------------------------------------
        // Fusion mods
        // ------------------------------------------------------------------

        /// <summary>Element of the furnace pulse.</summary>
        public Element FurnaceElement;

        /// <summary>When set, the furnace pulse also ignites blessed enemies
        /// in range.</summary>
        public bool FurnaceIgnitesBlessed;

        /// <summary>
        /// Multiplies the furnace pulse radius; ResetFusionMods restores it to 1.
        /// </summary>
        public float FurnaceRadiusScale = 1f;

        /// <summary>Reset every mod-driven detail to canonical defaults.
        /// Called by the generator before re-applying overrides.</summary>
        public override void ResetFusionMods()
        {
            // Puts the kit's furnace details back to their defaults.
            FurnaceElement = Element.None;
            FurnaceRadiusScale = 1f;
            FurnaceIgnitesBlessed = false;
            // The rifle's additions live on the weapon; reset it too.
            if (Player != null)
            {
                // Uses a fresh lookup rather than the cached Rifles property.
                TwinRiflesWeapon rifles = Player.Weapons.Get(typeof(TwinRiflesWeapon)) as TwinRiflesWeapon;
                if (rifles != null) rifles.BurstFinisher = Element.None;
            }
            if (Player != null)
            {
                OrbitWeapon frag = Player.Weapons.Get(typeof(OrbitWeapon)) as OrbitWeapon;
                if (frag != null)
                {
                    // Frag defaults: not explosive, radius 2, scale 1.5, respawn 1.2.
                    frag.Explosive = false;
                    frag.FragRadius = 2f;
                    frag.FragScale = 1.5f;
                    frag.FragRespawn = 1.2f;
                }
            }
        }

        /// <summary>The FURNACE fires on overheat: a wide burst of the
        /// furnace element around the kit, and a temporary armor bonus.</summary>
        void FurnacePulse()
        {
            // 40 at level 1 with no useful armor; level 3 with 2 useful armor gives 40 + 12 + 10 =
            // 62. The radius is 6.5 times Area times the mod scale.
            float dmg = 40f + 6f * (Player.Experience.Level - 1) + 5f * PlayerHealth.UsefulArmor(Stats.Get(StatType.Armor));
            float radius = 6.5f * Stats.Get(StatType.Area) * FurnaceRadiusScale;

            DamageArea(transform.position, radius, dmg, 16f, true, FurnaceElement);
            // The ignite loop walks the shared enemy buffer after DamageArea, catching only living
            // blessed enemies.
            if (FurnaceIgnitesBlessed)
                foreach (Enemy blessed in buffer)
                    if (blessed.IsAlive && blessed.IsBlessed) blessed.Ignite(dmg, 3f);
            Fx.Ring(transform.position + Vector3.down * 0.5f, new Color(1f, 0.45f, 0.12f), 6.5f, 40, 0.55f);
            Fx.Burst(FxKind.Spark, transform.position + Vector3.up * 0.5f, new Color(1f, 0.6f, 0.2f), 18, 7f, 0.4f, 0.3f, 0.1f);
            Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 1.6f - transform.forward * 0.6f, new Color(0.12f, 0.11f, 0.1f, 0.9f), 16, 3.5f, 0.7f, 1.3f, 0.4f);
            Sfx.Play(SfxId.Bonk, 0.8f, 0.45f);
            // The flag marks the +4 armor so Cooled removes it once. Since AddHeat ignores shots
            // while overheated, it is added at most once per overheat.
            Stats.AddFlat(StatType.Armor, 4f);
            furnaceArmor = true;
        }

        bool furnaceArmor;

        /// <summary>
        /// The furnace pulse and item burst come first, then the state is set. Heat is pinned to 1
        /// and coolTimer filled before OverheatedNow fires, so handlers see Overheated true.
        /// </summary>
        void Overheat()
        {
            if (Furnace) FurnacePulse();
            // When that equipment id is held, it bursts 30 damage per stack in radius 4.
            if (EquipmentCombat.Has(37)) EquipmentCombat.Inventory.Burst(transform.position, 4f, 30 * EquipmentCombat.Stacks(37), new Color(1f, 0.5f, 0.15f), 37);
            Overheated = true;
            Heat = 1f;
            coolTimer = OverheatDuration;
            Popup("OVERHEAT!", new Color(1f, 0.3f, 0.2f), 1.5f);
            Sfx.Play(SfxId.Overheat, 0.8f, 1f);
            if (OverheatedNow != null) OverheatedNow();
            // Arms drop to −25. The pose is a slam at aura stage 3 or more, otherwise a flex with
            // furnace.
            if (Anim != null)
            {
                // Arms drop while venting.
                Anim.armRestL = -25f;
                Anim.armRestR = -25f;
                if (FusionHost.StageOf("major.aura") >= 3) Anim.Pose(BodyPose.Slam, 0.75f);
                else if (Furnace) Anim.Pose(BodyPose.Flex, 0.9f);
            }
            Steam(20);
        }

        void Cooled()
        {
            // Heat drops straight to 0, and any furnace armor is returned.
            Overheated = false;
            Heat = 0f;
            // The furnace gives back its armor bonus when cooled.
            if (furnaceArmor) { Stats.AddFlat(StatType.Armor, -4f); furnaceArmor = false; }
            if (Anim != null)
            {
                // Arm rests go back to the definition's values.
                Anim.armRestL = Definition.ArmRestL;
                Anim.armRestR = Definition.ArmRestR;
            }
            Popup("BACK ONLINE", new Color(0.4f, 0.9f, 1f), 1.1f);
            Sfx.Play(SfxId.Confirm, 0.4f, 0.8f);
        }

        /// <summary>
        /// The vent sits 0.8 up and 0.7 behind the origin.
        /// </summary>
        void Steam(int count)
        {
            // Steam vents from behind the shoulders.
            Vector3 vent = transform.position + Vector3.up * 0.8f - transform.forward * 0.7f;
            Fx.Burst(FxKind.Puff, vent, new Color(0.92f, 0.94f, 0.96f, 0.8f),
                count, 2.5f, 0.5f, 0.9f, 0.3f);
        }

        /// <summary>
        /// Order matters: the mode check, heat, rig and stance run before the looks, and the looks
        /// merge flourishes over the stance.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            // A zero delta, such as while paused, skips every step, including the mode switch.
            if (dt <= 0f) return;

            RifleMode wanted = WantedMode();
            if (wanted != mode) SwitchMode(wanted);

            // While venting, heat falls linearly from 1 to 0 over OverheatDuration: 1.1 s into 2.2
            // s reads 0.5. Otherwise heat falls 0.3 per second once 0.4 s have passed since the
            // last shot, so 0.9 takes 3 s to clear.
            if (Overheated)
            {
                coolTimer -= dt;
                Heat = Mathf.Clamp01(coolTimer / OverheatDuration);
                steamTimer -= dt;
                if (steamTimer <= 0f) { steamTimer = 0.12f; Steam(2); }
                if (coolTimer <= 0f) Cooled();
            }
            else if (Time.time - lastShotTime > 0.4f + (Sustained && Rifles != null ? Rifles.ShotGap : 0f))
            {
                // Cooling starts a beat after the last shot; sustained
                // rifles wait one shot gap longer.
                Heat = Mathf.Max(0f, Heat - 0.3f * dt);
            }

            if (Rig != null)
            {
                // The fan boost is 1 + 0.5 per cooling rank, plus 1.5 while venting.
                Rig.Intensity = Heat;
                Rig.FanBoost = 1f + 0.5f * Rank("cooling") + (Overheated ? 1.5f : 0f);
            }
            if (Anim != null) UpdateStance();
            UpdateLooks(dt);
            if (charging) UpdateCharge();
        }

        /// <summary>Brace and judder from the rifles: the rotary rifle
        /// braces with its spin and judders while firing; other modes brace
        /// while locking.</summary>
        void UpdateStance()
        {
            // Firing means a shot within 0.25 s while not overheated. Rotary braces by spin (40%
            // when idle) and judders 3 × spin while firing; other modes brace 0.4 while locking.
            TwinRiflesWeapon r = Rifles;
            bool firing = r != null && !Overheated && Time.time - r.LastShotTime < 0.25f;
            float spin = r != null ? r.Spin : 0f;
            Anim.brace = mode == RifleMode.Rotary ? spin * (firing ? 1f : 0.4f)
                : r != null && r.Locking ? 0.4f : 0f;
            Anim.judder = mode == RifleMode.Rotary && firing ? 3f * spin : 0f;
        }

        protected override bool TryActivate()
        {
            // A charge still running is ended first, so its ring and slam play before the new
            // dash.
            if (charging) EndCharge();
            Vector3 aim = Controller.AimDirection;
            // The dash points along the aim, 19 × AbilityReach long over 0.42 s.
            Controller.Dash(aim * 19f * AbilityReach, 0.42f, 2f, false, 0.35f);
            // Half a second of invulnerability covers the start of the dash.
            Health.GrantInvulnerability(0.5f);
            if (Anim != null)
                switch (mode)
                {
                    case RifleMode.Rotary: Anim.Lean(38f, 0.42f); break;
                    case RifleMode.Grenade: Anim.Lean(18f, 0.42f); Anim.Twist(-42f, 0.42f); break;
                    case RifleMode.Marksman: Anim.Lean(24f, 0.42f); Anim.Throw(false, 40f, 0.12f); break;
                    default: Anim.Lean(28f, 0.42f); break;
                }

            // The charge shortens an overheat; the furnace adds heat
            // instead, and plain rifles shed some.
            if (Overheated) coolTimer *= 0.6f;
            else if (Furnace) Heat = Mathf.Min(0.99f, Heat + 0.25f);
            else if (!Sustained) Heat = Mathf.Max(0f, Heat - 0.35f);
            // The heat changes just before: venting time shrinks (2 s becomes 1.2 s), and furnace
            // heat caps at 0.99, so a charge cannot overheat. Plain rifles shed 0.35 (0.5 becomes
            // 0.15), and sustained heat is untouched.
            Steam(10);
            charging = true;
            // Each enemy can be hit at most once per charge.
            chargeHits.Clear();
            Sfx.Play(SfxId.Charge, 0.8f);
            Popup(mode == RifleMode.Rotary ? "HEAT SINK!" : mode == RifleMode.Grenade ? "SHOULDER CHARGE!" : mode == RifleMode.Marksman ? "CHARGE PLANTED!" : "BREACHING!", new Color(0.5f, 0.9f, 1f), 1.1f);
            if (mode == RifleMode.Marksman)
            {
                // Sparks at the feet and a ding on activation.
                Fx.Burst(FxKind.Spark, transform.position + Vector3.down * 0.8f, new Color(1f, 0.25f, 0.15f), 6, 2f, 0.1f, 0.3f, 0.1f);
                Sfx.Play(SfxId.Ding, 0.3f, 1.6f);
            }
            // Activation always succeeds once reached.
            return true;
        }

        /// <summary>
        /// Enemies already hit during the current charge.
        /// </summary>
        readonly HashSet<Enemy> chargeHits = new HashSet<Enemy>();
        void UpdateCharge()
        {
            Vector3 fwd = Controller.Velocity;
            fwd.y = 0f;
            // The direction follows the dash velocity, falling back to facing when nearly still.
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : transform.forward;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // The query centre is 0.6 ahead, radius 1.7 × Area × AbilitySize.
            EnemyRegistry.Query(transform.position + fwd * 0.6f, 1.7f * Stats.Get(StatType.Area) * AbilitySize, buffer);
            foreach (Enemy e in buffer)
            {
                // Add returns false for an enemy already hit this charge.
                if (!e.IsAlive || !chargeHits.Add(e)) continue;
                float sign = Vector3.Dot(e.Position - transform.position, side) >= 0f ? 1f : -1f;
                // Each hit rolls for a crit. The sign puts the enemy on the left or right; Grenade
                // shoves 17 forward and 4 aside, other modes 14 aside and 8 forward.
                float dmg = Stats.RollDamage(ChargeDamage, out bool crit);
                // The grenade charge shoves forward; the others shove aside.
                Vector3 push = mode == RifleMode.Grenade
                    ? fwd * 17f + side * sign * 4f
                    : side * sign * 14f + fwd * 8f;
                // Damage and push go through the shared equipment path with this kit as the
                // source.
                EquipmentCombat.Deal(e, dmg, crit, push, EquipmentDamage.Other, this);
                // A mastered charge hurls everything but bosses; elites less far.
                if (AbilityMastered && e.IsAlive && !e.IsBoss)
                    e.Hurl(push.normalized * 16f * (e.IsElite ? 0.6f : 1f), 0.45f,
                        ChargeDamage * 0.6f, Stats, 1100f);
                Sfx.Play(SfxId.Bonk, 0.5f, 0.6f);
            }
            // Dust every 4th frame; rotary rifles also vent steam every 2nd.
            if (Time.frameCount % 4 == 0)
                Fx.Burst(FxKind.Puff, transform.position + Vector3.down * 0.9f, new Color(0.6f, 0.55f, 0.5f), 3, 1.5f, 0.5f, 0.5f, 0.1f);
            if (mode == RifleMode.Rotary && Time.frameCount % 2 == 0)
                Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 0.9f - fwd * 0.8f, new Color(0.92f, 0.95f, 1f, 0.8f), 2, 2f, 0.45f, 0.7f, 0.15f);
            // The charge ends when the controller stops dashing.
            if (!Controller.IsDashing) EndCharge();
        }

        void EndCharge()
        {
            charging = false;
            Fx.Ring(transform.position + Vector3.down * 0.9f, new Color(0.7f, 0.65f, 0.6f), 2.5f, 24, 0.4f);
            if (mode == RifleMode.Grenade && Anim != null) Anim.Recoil(-10f); // rack recoils against the shoulder
            // An awakened ability slams when any charge ends, including one cut short by a new
            // activation.
            if (AbilityAwakened) BreachSlam();
        }

        /// <summary>Awakened charge end: a slam around the feet.</summary>
        void BreachSlam()
        {
            Vector3 at = transform.position + Vector3.down * 0.9f;
            // The radius is 3.5 × Area × AbilitySize, and the damage is the unrolled ChargeDamage.
            float radius = 3.5f * Stats.Get(StatType.Area) * AbilitySize;
            DamageArea(at, radius, ChargeDamage, 13f);
            Fx.Ring(at + Vector3.up * 0.1f, new Color(0.5f, 0.9f, 1f), radius, 32, 0.5f);
            Fx.Burst(FxKind.Debris, at + Vector3.up * 0.3f, new Color(0.55f, 0.5f, 0.45f), 18, 6f, 0.1f, 0.6f, 0.6f);
            Steam(6);
            Sfx.Play(SfxId.Thud, 0.75f, 0.8f);
            if (Anim != null) Anim.Pose(BodyPose.Slam, 0.35f);
        }

        // ------------------------------------------------------------------
        // Skill perks
        // ------------------------------------------------------------------

        void OnDamaged(float amount)
        {
            int r = Rank("retaliate");
            // Needs a retaliate rank and 0.5 s since the last retaliation.
            if (r <= 0 || Time.time < retaliateReady) return;
            retaliateReady = Time.time + 0.5f;
            // (10 + 3 × useful armor) × rank: rank 2 with useful armor 3 gives 38, in radius 4.5 ×
            // Area.
            float dmg = (10f + 3f * PlayerHealth.UsefulArmor(Stats.Get(StatType.Armor))) * r;
            DamageArea(transform.position, 4.5f * Stats.Get(StatType.Area), dmg, 12f);
            Fx.Ring(transform.position + Vector3.down * 0.5f, new Color(0.4f, 0.9f, 1f), 4f, 32, 0.5f);
            Fx.Burst(FxKind.Spark, transform.position + Vector3.up * 0.8f, new Color(0.6f, 0.9f, 1f), 12, 6f, 0.1f, 0.25f, 0.6f);
            Sfx.Play(SfxId.Bonk, 0.7f, 0.5f);
            if (Gear != null) Gear.FlashPlates();
            if (Anim != null && Time.time >= flexReady)
            {
                flexReady = Time.time + 2.5f;
                Anim.Pose(BodyPose.Flex, 0.4f);
            }
            // Listeners receive the position where the retaliation fired.
            if (Retaliated != null) Retaliated(transform.position);
        }

        public event Action<Vector3> Retaliated;

        protected override void OnPerkChanged(string perkId)
        {
            // Each call with the retaliate id adds 2 flat armor; the fan scales 1 + 0.6 per
            // cooling rank, so rank 2 gives 2.2.
            if (perkId == "retaliate") Stats.AddFlat(StatType.Armor, 2f);
            // The fan grows with the cooling rank.
            if (perkId == "cooling" && Rig != null && Rig.Fan != null)
                Rig.Fan.localScale = Vector3.one * (1f + 0.6f * Rank("cooling"));
            // The gear is refreshed after every perk change.
            if (Gear != null) Gear.RefreshNow();
        }
    }
}
