using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>A pooled balloon the birthday clown floats about: flies to its enemy, sticks, pops.
    /// Doubles as a mine. Carries visual dressings from cards.</summary>
    public class ClownBalloon : MonoBehaviour
    {
        /// <summary>Earliest time the next slice sound may play, shared by all balloons.</summary>
        private static float sliceReady;

        private const int MaxPins = 6;
        private const float PrickInside = 0.5f;
        private const int PopTape = 29;
        private static readonly Color StringWhite = new Color(0.95f, 0.95f, 0.95f);
        private static readonly List<Vector3> bladePoints = new List<Vector3>(16);
        private static readonly Color HydrogenRed = new Color(0.95f, 0.15f, 0.1f);

        private Transform holdAt;                   // the hand holding the bunch, while still on the model
        private Transform halo;                     // the halo ring hanging over the balloon
        private Transform glow;                     // the booster aura
        private Transform wings;                    // the blessing wings
        private Transform wingL;
        private Transform wingR;
        private Renderer haloRenderer;
        private Renderer glowRenderer;
        private TrailRenderer trail;                // sparks that trail behind a flying blessed balloon
        private LineRenderer fuseLine;              // burnt wick from the string's end to the balloon's belly
        private RopeFire flames;                    // flames around the balloon
        private Transform[] pinT;                   // one per stuck pin
        private Color[] pinColors;
        private Vector3 holdOffset;
        private Vector3 lastTo;
        private float hold;
        private float fuseTimer;                    // until the next smoke tongue off the burnt wick
        private float crackle;                      // until the balloon spits a static arc
        private float moteTimer;                    // until the next holy mote
        private float hiss;                         // until the pins puff a pressure hiss
        private float wobble;                       // the balloon's squash-and-stretch from a pin
        private bool blessed;
        private bool ringKnown;
        private bool ringOutside;                   // which side of the halo the balloon is on, for crossings
        private bool targetOutside;
        private bool pricked;

        // The balloon itself: a pivot so the whole model can be scaled.
        private Transform balloon;
        private Renderer balloonRenderer;
        private LineRenderer stringLine;
        private BirthdayClownKit kit;

        private State state;
        private Vector3 from;
        private Vector3 anchor;
        private float t;
        private float timer;
        private float bob;
        private float slowTick;
        private int checkOffset;                    // off-by-one-frame stagger, so balloons do not all look at once

        public bool Charged;
        public bool Fused;
        private int tapes;
        private float rearm;                        // time left before a taped balloon can pop again
        public const float RearmTime = 0.35f;
        private int carrySlot;                      // slot in the circle around the player
        private float settle;                       // time left easing into place
        private float settleRate = 10f;
        private float aging = 1f;
        private int agingFrame = -10;

        // The dressed looks ride the balloon whether it is flying, tied or floating.
        public int FireLevel { get; private set; }
        public int ZapLevel { get; private set; }
        public int HolyLevel { get; private set; }
        public int PinLevel { get; private set; }
        public int Pins { get; private set; }
        public float TapeScale { get; private set; } = 1f;

        // Blessed: holy, and either not a mine or covered by the aura.
        public bool Blessed => blessed;
        public bool Dressed => FireLevel > 0 || ZapLevel > 0 || HolyLevel > 0 || PinLevel > 0 || Pins > 0 || Hydrogen;
        public Vector3 Knot => balloon.position;   // where the string meets the balloon itself

        public void Dress(int fire, int zap, int holy, int pin)
        {
            FireLevel = fire; ZapLevel = zap; HolyLevel = holy; PinLevel = pin;
            // A holy mine is blessed only while the aura covers its anchor; a flying or tied
            // balloon always is.
            blessed = holy > 0 && (!IsMine || Covered());
            balloonRenderer.sharedMaterial = BodyMaterial(Color, IsMine);

            int zapT = PartyLooks.Tier(zap), holyT = PartyLooks.Tier(holy);
            stringLine.sharedMaterial = Prims.UnlitMat(zapT > 0 ? PartyLooks.Arc(zapT) : holyT >= 4 ? PartyLooks.Gold : StringWhite);
            if (holy > 0) ShowBlessing(blessed);
        }

        /// <summary>Neon while it has static, pearly while blessed, flat colour otherwise (so the
        /// enemies weave still see the balloon's own colour).</summary>
        private Material BodyMaterial(Color c, bool mine)
        {
            if (ZapLevel > 0) return Prims.GlowMat(PartyLooks.Neon(c, PartyLooks.Tier(ZapLevel)));
            if (HolyLevel > 0 && blessed) return Prims.GlowMat(PartyLooks.Pearl(c, PartyLooks.Tier(HolyLevel)));
            return mine ? Prims.GlowMat(c) : Prims.Mat(c);
        }

        /// <summary>Parks a balloon in the palm of its wielder: the bunch floats over its own hand
        /// instead of trailing down at the ground, where nobody can reach it. Held balloons do not
        /// pop, blast or do any of their work until the bunch is sent off.</summary>
        public void HoldIn(Transform hand, float seconds, int index)
        {
            holdAt = hand;
            hold = seconds;
            // Nearly still: next to the hand you read it as part of the model, not a pickup.
            holdOffset = Vector3.up * 0.3f + (index == 0 ? Vector3.zero : Random.insideUnitSphere * 0.12f);
            transform.position = hand.position + holdOffset;
        }

        private bool Held(float dt)
        {
            // Only a positive hold keeps the balloon in hand; after it runs out flight proceeds
            // normally.
            if (hold <= 0f) return false;
            hold -= dt;
            if (holdAt != null && holdAt.gameObject.activeInHierarchy)
            {
                transform.position = holdAt.position + holdOffset;
                stringLine.SetPosition(0, balloon.position);
                stringLine.SetPosition(1, holdAt.position);
            }
            else hold = 0f;     // wielder vanished: the bunch has to come off regardless
            if (hold > 0f) return true;

            // Restarting from the hand keeps the flight from jumping back to where the balloon was
            // first sent from.
            from = transform.position; t = 0f;   // it sends off from where it is held
            return false;
        }

        /// <summary>Blow out the wick flame the balloon is still wearing, if any.</summary>
        public void DouseWick()
        {
            var wick = GetComponent<FuseFlame>();
            if (wick != null) wick.Lit = false;
        }

        /// <summary>Lights the hydrogen balloon's wick, and at the top fire tier sets the balloon
        /// itself aflame. No-op on any other balloon.</summary>
        public void LightWick()
        {
            if (!Hydrogen) return;
            FuseFlame.On(this).Lit = true;
            if (PartyLooks.Tier(FireLevel) >= 4)
            {
                if (flames == null) flames = RopeFire.On(this).Ball(balloonRenderer.transform, 0.5f, 0.55f);
                flames.Set(FireLevel, true);
            }
        }

        /// <summary>Quenches the flames and hides the burnt wick.</summary>
        public void AfterPop()
        {
            if (flames != null) flames.Level = 0;
            if (fuseLine != null) fuseLine.enabled = false;
        }

        /// <summary>Back to plain balloon: no wick, no fire, no halo, no pins.</summary>
        private void ResetLooks()
        {
            FireLevel = ZapLevel = HolyLevel = PinLevel = 0;
            hold = 0f; holdAt = null;
            blessed = ringKnown = ringOutside = targetOutside = pricked = false;
            fuseTimer = crackle = moteTimer = hiss = wobble = 0f;
            if (fuseLine != null) fuseLine.enabled = false;
            if (flames != null) flames.Level = 0;
            if (halo != null) ShowBlessing(false);
            if (pinT != null) for (int i = 0; i < pinT.Length; i++) pinT[i].gameObject.SetActive(false);
            Pins = 0;
            if (stringLine != null) stringLine.sharedMaterial = Prims.UnlitMat(StringWhite);
        }

        /// <summary>All the show-up: the cheap per-frame guards stay here, the heavier looks live in
        /// split-up helpers that only run while their dressing is worn.</summary>
        private void UpdateLooks(float dt)
        {
            // Quick exit for undressed balloons; the wobble check keeps a decaying squash running
            // after pins are shed.
            if (FireLevel <= 0 && ZapLevel <= 0 && HolyLevel <= 0 && PinLevel <= 0 && wobble <= 0f) return;

            using (var _ = AttackFx.Begin())
            {
                if (FireLevel > 0) Fuse(dt);
                if (ZapLevel > 0) Static(dt);
                if (HolyLevel > 0) Blessing(dt);
                if (PinLevel > 0) PinLooks(dt);
            }
            // Wobble sits outside the group so the squash still finishes with no dressing left.
            Wobble(dt);             // plain timer: must run even when nothing else does
        }

        private void Fuse(float dt)
        {
            int tier = PartyLooks.Tier(FireLevel);

            // Mine or held: no burnt wick shows.
            if (IsMine || hold > 0f)
            {
                if (fuseLine != null) fuseLine.enabled = false;
                // Held balloons and hydrogen mines show no knot sparks; the hydrogen wick draws
                // its own flame.
                if (hold > 0f || Hydrogen) return;
                // A plain mine sparks now and then at its knot.
                fuseTimer -= dt;
                if (fuseTimer > 0f) return;
                // Spark interval shrinks with tier: tier 1 about 0.35 s, tier 5 about 0.15 s, with
                // 30% jitter.
                fuseTimer = Mathf.Lerp(RearmTime, 0.15f, (tier - 1) / 4f) * Random.Range(0.7f, 1.3f);
                Fx.Burst(FxKind.Spark, Knot + Vector3.down * 0.04f, PartyLooks.Sparkle, 1, 1f, 0.05f, 0.22f, 0.02f);
                return;
            }

            // Flying or tied: the string burns down towards the balloon as the timer counts down.
            Vector3 wickEnd = stringLine.GetPosition(0), balloonEnd = stringLine.GetPosition(1);
            // Burn fraction for a tied balloon: with Hold 4 and timer 1 the wick is 75% burnt;
            // flying balloons show an unburnt string.
            float left = IsTied ? Mathf.Clamp01(1f - timer / Mathf.Max(0.1f, kit.Hold)) : 0f;
            // Capped at 92% so a short stub of wick always stays between the burn point and the
            // balloon.
            Vector3 burnPoint = Vector3.Lerp(balloonEnd, wickEnd, left * 0.92f);
            stringLine.SetPosition(1, burnPoint);
            var line = FuseLine();
            line.enabled = true;
            line.SetPosition(0, burnPoint);
            line.SetPosition(1, balloonEnd);

            fuseTimer -= dt;
            if (fuseTimer > 0f) return;
            fuseTimer = Mathf.Lerp(0.08f, 0.03f, (tier - 1) / 4f);
            Fx.Burst(FxKind.Spark, burnPoint, PartyLooks.Sparkle, 1 + tier / 2, 1.4f + 0.2f * tier, 0.05f + 0.008f * tier, 0.22f, 0.02f);
            if (tier >= 2 && Random.value < 0.25f) Fx.Burst(FxKind.Puff, burnPoint, PartyLooks.Ember, 1, 0.5f, 0.08f + 0.02f * tier, 0.2f, 0.02f);
            if (tier >= 4 && Random.value < 0.15f) Fx.Burst(FxKind.Puff, burnPoint + Vector3.up * 0.1f, PartyLooks.Smoke, 1, 0.4f, 0.15f, 0.6f, 0.03f);
        }

        /// <summary>The little burnt wick from the string's burned end to the balloon's belly.</summary>
        private LineRenderer FuseLine()
        {
            if (fuseLine != null) return fuseLine;
            var wick = new GameObject("Burnt Fuse");
            wick.transform.SetParent(transform, false);
            wick.layer = gameObject.layer;
            fuseLine = wick.AddComponent<LineRenderer>();
            fuseLine.useWorldSpace = true; fuseLine.positionCount = 2; fuseLine.widthMultiplier = 0.014f;
            fuseLine.sharedMaterial = Prims.UnlitMat(PartyLooks.Charred);
            fuseLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return fuseLine;
        }

        private void Static(float dt)
        {
            crackle -= dt;
            if (crackle > 0f || hold > 0f) return;
            int tier = PartyLooks.Tier(ZapLevel);
            // Arc interval: tier 1 about 0.45 s, tier 5 about 0.1 s, jitter 0.6 to 1.4, doubled on
            // mines.
            crackle = Mathf.Lerp(0.45f, 0.1f, (tier - 1) / 4f) * Random.Range(0.6f, 1.4f) * (IsMine ? 2f : 1f);
            var arc = PartyLooks.Arc(tier);
            var center = balloonRenderer.transform.position;
            float rx = 0.2f * balloon.localScale.x;
            var a = center + Random.onUnitSphere * rx;
            ZapArc.Play(a, center + Random.onUnitSphere * (rx + 0.12f + 0.05f * tier), arc, 0.07f, 0.015f + 0.006f * tier);
            // A tied balloon's string is a conductor: it occasionally sparks down to the enemy it's on.
            if (IsTied && tier >= 3 && Random.value < RearmTime) ZapArc.Play(Knot, stringLine.GetPosition(1), arc, 0.08f, 0.02f + 0.005f * tier);
            if (tier >= 2) Fx.Burst(FxKind.Spark, a, arc, 1 + tier / 2, 1.5f, 0.05f, 0.15f, 0.02f);
        }

        private bool Covered()
        {
            var aura = PartyLooks.Aura;
            return aura != null && aura.Covers(anchor);
        }

        private void Blessing(float dt)
        {
            bool shouldBless = !IsMine || Covered();
            if (shouldBless != blessed)
            {
                blessed = shouldBless;
                balloonRenderer.sharedMaterial = BodyMaterial(Color, IsMine);
                ShowBlessing(shouldBless);
            }
            if (!shouldBless) return;      // uncovered balloons wait; the cover brings them right on

            int tier = PartyLooks.Tier(HolyLevel);
            // The spark trail only shows at tier 4 while a balloon is really flying, not held.
            if (trail != null) trail.emitting = tier >= 4 && state == State.Flying && hold <= 0f;

            // A holy mote now and then.
            moteTimer -= dt;
            if (moteTimer > 0f) return;
            moteTimer = Mathf.Lerp(0.6f, 0.25f, (tier - 1) / 4f) * Random.Range(0.7f, 1.3f) * (IsMine ? 1.5f : 1f);
            Fx.Burst(FxKind.Spark, balloonRenderer.transform.position, PartyLooks.Halo(tier), 1, 0.6f, 0.05f, 0.6f, 0.15f);
        }

        private void ShowBlessing(bool on)
        {
            int tier = PartyLooks.Tier(HolyLevel);
            if (on && halo == null) BuildBlessing();
            if (halo == null) return;

            halo.gameObject.SetActive(on);
            glow.gameObject.SetActive(on && tier >= 2);
            wings.gameObject.SetActive(on && tier >= 3);
            // Clear drops trail points left over, so a re-shown halo does not draw a streak from
            // the old spot.
            if (!on || tier < 4) { trail.emitting = false; trail.Clear(); }
            if (!on) return;

            var c = PartyLooks.Halo(tier);
            halo.localScale = Vector3.one * (0.13f + 0.015f * tier);
            KitchenHalo.Tint(haloRenderer, c * (1.3f + 0.3f * tier), 1f);
            glow.localScale = Vector3.one * (0.65f + 0.08f * tier);
            KitchenHalo.Tint(glowRenderer, c, 0.12f + 0.05f * tier);
            trail.time = 0.3f; trail.widthMultiplier = 0.16f;
            trail.startColor = new Color(c.r, c.g, c.b, 0.7f);
            trail.endColor = new Color(c.r, c.g, c.b, 0f);
        }

        private void BuildBlessing()
        {
            halo = KitchenHalo.Ring(balloon, "Halo", out haloRenderer);
            halo.localPosition = new Vector3(0f, 0.5f, 0f);     // lifted well clear of the crown
            glow = KitchenHalo.Glow(transform, "Holy Glow", out glowRenderer);
            wings = ModelKit.Pivot(balloon, "Wings", new Vector3(0f, 0.22f, -0.04f), Vector3.zero);
            wingL = Wing(wings, -1);
            wingR = Wing(wings, 1);
            trail = KitchenHalo.Trail(balloon);
            trail.transform.localPosition = new Vector3(0f, 0.2f, 0f);
            KitchenHalo.SetLayer(halo, gameObject.layer);
            KitchenHalo.SetLayer(glow, gameObject.layer);
            KitchenHalo.SetLayer(wings, gameObject.layer);
            KitchenHalo.SetLayer(trail.transform, gameObject.layer);
        }

        /// <summary>One wing on the side of the balloon up high: two feather plumes.</summary>
        private static Transform Wing(Transform parent, int side)
        {
            var wing = ModelKit.Pivot(parent, side < 0 ? "Wing L" : "Wing R", new Vector3(side * 0.13f, 0f, 0f), Vector3.zero);
            ModelKit.Part(wing, PrimitiveType.Sphere, PartyLooks.Feather, new Vector3(side * 0.13f, 0.05f, 0f),
                new Vector3(0.24f, 0.10f, 0.05f), new Vector3(0f, 0f, side * 22f), flat: true, name: "Plume");
            ModelKit.Part(wing, PrimitiveType.Sphere, PartyLooks.Feather, new Vector3(side * 0.09f, -0.03f, 0f),
                new Vector3(0.16f, 0.08f, 0.04f), new Vector3(0f, 0f, side * -8f), flat: true, name: "Plume");
            return wing;
        }

        // Halo sway, wing flaps and the camera-facing glow while blessed.
        private void LateUpdate()
        {
            if (!blessed || halo == null) return;
            // Serial offsets the phase so balloons sway out of step.
            float phase = Time.time + Serial * 0.37f;
            halo.rotation = Quaternion.Euler(7f * Mathf.Sin(phase * 1.8f), 0f, 6f * Mathf.Cos(phase * 1.4f));
            halo.localPosition = new Vector3(0f, 0.5f + 0.03f * Mathf.Sin(phase * 2.6f), 0f);
            if (wings.gameObject.activeSelf)
            {
                float flap = 10f + 25f * Mathf.Sin(phase * 11f);
                wingL.localRotation = Quaternion.Euler(0f, 0f, -flap);
                wingR.localRotation = Quaternion.Euler(0f, 0f, flap);
            }
            var camera = Camera.main;
            if (glow.gameObject.activeSelf && camera != null)
                glow.SetPositionAndRotation(balloonRenderer.transform.position, camera.transform.rotation);
        }

        private void PinLooks(float dt)
        {
            // Flying and tied balloons get pricked by the orbiting blades.
            if (!pricked && hold <= 0f && !IsMine) CheckRing();

            if (Pins <= 0 || !IsTied || PartyLooks.Tier(PinLevel) < 2) return;
            hiss -= dt;
            if (hiss > 0f) return;
            hiss = Random.Range(0.4f, 0.8f);
            var pin = pinT[Random.Range(0, Pins)];
            Fx.Burst(FxKind.Puff, pin.position + pin.forward * 0.17f, new Color(0.95f, 0.95f, 0.95f, 0.6f),
                1, 0.8f, 0.08f, 0.3f, 0.01f);
        }

        /// <summary>The orbiting blades prick a balloon: a tied one as soon as the blades are out,
        /// a flying one when it crosses the ring, or past the halfway point of its flight when it
        /// is on the same side of the ring as its target.</summary>
        private void CheckRing()
        {
            var blades = PartyLooks.Blades;
            if (blades == null || blades.BladeCount == 0) return;

            // Tied: pricked right away.
            if (!IsFlying) { Prick(blades); return; }

            var center = blades.Center;
            float radius = blades.CurrentRadius;
            // Ring test in the ground plane only: height never counts.
            bool outside = FlatSqr(balloon.position, center) > radius * radius;

            if (!ringKnown) // First look: remember which side of the ring the balloon and its target are on
            {
                ringKnown = true;
                ringOutside = outside;
                targetOutside = FlatSqr(lastTo, center) > radius * radius;
                return;
            }
            // A crossing pricks; so does reaching the second half of the flight on the target's
            // side, since it then can never cross.
            if (outside != ringOutside || (targetOutside == ringOutside && t >= PrickInside))
                Prick(blades);
            ringOutside = outside;
        }

        private bool IsFlying => state == State.Flying;

        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>The blades stick pins in the balloon, up to its pin tier, with sparks, a puff
        /// and a slice sound. Pins stay for the round.</summary>
        private void Prick(OrbitWeapon blades)
        {
            pricked = true;
            int wanted = Mathf.Min(MaxPins, PartyLooks.PinsAt(PartyLooks.Tier(PinLevel)));
            // pricked is already set, so a full balloon is not checked again.
            if (wanted <= Pins) return;     // already as pinned as this balloon gets: the blades still pass through
            if (pinT == null) BuildPins();
            while (Pins < wanted)
            {
                var dir = Random.onUnitSphere;
                // Squeezes the height and lifts it by 0.2 so pins lean mostly sideways and
                // slightly up.
                dir.y = dir.y * 0.6f + 0.2f;    // mostly sideways-pointing
                pinT[Pins].localRotation = Quaternion.LookRotation(dir.normalized);
                pinT[Pins].gameObject.SetActive(true);
                Pins++;
            }
            wobble = 1f;

            // Sparks fly from towards the nearest blade.
            var here = balloonRenderer.transform.position;
            blades.GetBladePositions(bladePoints);
            var blade = here;
            float nearest = float.MaxValue;
            foreach (var p in bladePoints)
            {
                float d = (p - here).sqrMagnitude;
                if (d < nearest) { nearest = d; blade = p; }
            }
            Fx.Burst(FxKind.Spark, Vector3.Lerp(here, blade, 0.4f), PartyLooks.PinSilver, 6, 3f, 0.06f, 0.2f, 0.05f);
            Fx.Burst(FxKind.Puff, here, new Color(0.95f, 0.95f, 0.95f, 0.7f), 2, 1.2f, 0.12f, 0.3f, 0.05f);
            if (Time.time >= sliceReady)
            {
                // The cooldown is shared by every balloon through the static field.
                sliceReady = Time.time + 0.08f;     // a weave over many balloons must not stack ten copies
                Sfx.Play(SfxId.Slice, 0.15f, Random.Range(1.5f, 1.8f), 0.06f);
            }
        }

        private void BuildPins()
        {
            pinT = new Transform[MaxPins];
            pinColors = new Color[MaxPins];
            var colors = BirthdayClownKit.BalloonColors;
            for (int i = 0; i < MaxPins; i++)
            {
                // Odd palette entries 1, 3, 5...; wraps with the modulo when the palette is
                // shorter.
                pinColors[i] = colors[(i * 2 + 1) % colors.Length];     // alternating palette spread
                pinT[i] = BuildPin(balloon, pinColors[i], out _);
                pinT[i].localPosition = new Vector3(0f, 0.2f, 0f);
                KitchenHalo.SetLayer(pinT[i], gameObject.layer);
                pinT[i].gameObject.SetActive(false);
            }
        }

        /// <summary>A pin: silver shaft stuck into the shell, pearl knob at the round end.
        /// Local +forward through the body reads as the pin sticking out at you.</summary>
        public static Transform BuildPin(Transform parent, Color pearl, out Renderer head)
        {
            var pin = ModelKit.Pivot(parent, "Pin");
            ModelKit.Part(pin, PrimitiveType.Cylinder, PartyLooks.PinSilver, new Vector3(0f, 0f, 0.2f),
                new Vector3(0.022f, 0.17f, 0.022f), new Vector3(90f, 0f, 0f), name: "Shaft");
            head = ModelKit.Part(pin, PrimitiveType.Sphere, pearl, new Vector3(0f, 0f, 0.38f),
                Vector3.one * 0.085f, name: "Pearl").GetComponent<Renderer>();
            ModelKit.Part(pin, PrimitiveType.Sphere, Color.white, new Vector3(0.015f, 0.025f, 0.395f),
                Vector3.one * 0.025f, flat: true, name: "Shine");
            return pin;
        }

        /// <summary>All stuck pins fly off the balloon at once. No-op when there are none.</summary>
        public void ShedPins()
        {
            if (pinT == null || Pins <= 0) return;
            for (int i = 0; i < Pins; i++)
            {
                var pin = pinT[i];
                FlyingPin.Launch(pin.position + pin.forward * 0.1f, pin.forward, pinColors[i]);
                pin.gameObject.SetActive(false);
            }
            Fx.Burst(FxKind.Debris, balloonRenderer.transform.position, Color, 4 + Pins, 4f, 0.08f, 0.5f, 0.1f);
            if (Time.time >= sliceReady)
            {
                sliceReady = Time.time + 0.08f;     // many balloons shedding at once must not stack ten copies
                Sfx.Play(SfxId.Slice, 0.18f, Random.Range(1.2f, 1.4f), 0.06f);
            }
            Pins = 0;
        }

        /// <summary>Squash-and-stretch after a prick that decays over about a third of a second.</summary>
        private void Wobble(float dt)
        {
            if (wobble <= 0f) return;
            // Decays at 3 per second, so a full wobble of 1 ends after about 0.33 s.
            wobble = Mathf.Max(0f, wobble - dt * 3f);
            float pinch = 1f + 0.18f * Mathf.Sin(wobble * 40f) * wobble;
            // Y takes 2 - pinch so the balloon squashes as it widens and the other way round.
            var shape = new Vector3(pinch, 2f - pinch, pinch);
            // Flying balloons are set straight to the shape; other states multiply it into the
            // scale they set this frame.
            balloon.localScale = state == State.Flying ? shape : Vector3.Scale(balloon.localScale, shape);
        }

        public EnemyRef Host { get; private set; }
        public Color Color { get; private set; }
        public int Serial { get; private set; }

        public bool IsMine => state == State.Mine;
        public bool IsTied => state == State.Tied;
        public Vector3 Anchor => anchor;
        public void MoveAnchor(Vector3 a) => anchor = a;

        // Hydrogen balloon: red, with a lit wick.
        public bool Hydrogen { get; private set; }

        public void MakeHydrogen()
        {
            Hydrogen = true;
            SetColor(HydrogenRed, IsMine);

            var wick = FuseFlame.On(this);
            wick.Lit = true;
            wick.Offset = balloon.localPosition + Vector3.down * 0.05f;
        }

        /// <summary>Its flame was spent on a blast or lost when the bunch went: plain balloon again.</summary>
        public void SpendHydrogen()
        {
            Hydrogen = false;
            FuseFlame.Out(this);
        }

        public float MinedAt { get; private set; }
        public bool Carried { get; private set; }

        /// <summary>Sets how fast this mine's timer runs, for this frame.</summary>
        public void SetAging(float k) { aging = k; agingFrame = Time.frameCount; }

        /// <summary>Only trust the reading the bunch wrote this frame: a balloon picked up or dropped
        /// elsewhere loses the mask, and stale freshness must not keep accruing through that.</summary>
        private float Aging => Time.frameCount - agingFrame > 1 ? 1f : aging;

        public static ClownBalloon Create()
        {
            var go = new GameObject("Balloon");
            go.transform.SetParent(World.Root, false);

            var balloon = go.AddComponent<ClownBalloon>();
            balloon.checkOffset = Random.Range(0, 4);
            balloon.balloon = BuildBalloon(go.transform, Color.red, out balloon.balloonRenderer);
            balloon.stringLine = go.AddComponent<LineRenderer>();
            balloon.stringLine.useWorldSpace = true;
            balloon.stringLine.positionCount = 2;
            balloon.stringLine.widthMultiplier = 0.015f;
            balloon.stringLine.sharedMaterial = Prims.UnlitMat(new Color(0.95f, 0.95f, 0.95f));
            balloon.stringLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            go.SetActive(false);
            return balloon;
        }

        /// <summary>The plastic balloon: the round body, a white smear, and the little knot it pinches to.</summary>
        public static Transform BuildBalloon(Transform parent, Color color, out Renderer body)
        {
            var pivot = ModelKit.Pivot(parent, "Balloon");
            var shell = ModelKit.Part(pivot, PrimitiveType.Sphere, color, new Vector3(0f, 0.2f, 0f),
                new Vector3(0.32f, 0.4f, 0.32f), name: "Balloon");
            body = shell.GetComponent<Renderer>();
            ModelKit.Part(pivot, PrimitiveType.Sphere, Color.white, new Vector3(-0.07f, 0.29f, 0.12f),
                new Vector3(0.06f, 0.09f, 0.03f), flat: true, name: "Shine");
            ModelKit.Part(pivot, PrimitiveType.Cube, ModelKit.Dim(color, 0.8f), new Vector3(0f, -0.01f, 0f),
                new Vector3(0.05f, 0.05f, 0.05f), new Vector3(0f, 45f, 45f), name: "Knot");
            return pivot;
        }

        public void Tie(BirthdayClownKit kit, Vector3 from, Enemy target, Color color)
        {
            this.kit = kit;
            this.from = from;
            Host = new EnemyRef(target);
            // Serial changes on every reuse, so EnemyRef holders and phases can tell a new life
            // from an old one.
            Serial++;
            Charged = Fused = false;
            // Order matters: hydrogen and looks are cleared before SetColor picks the body
            // material from the now plain levels.
            SpendHydrogen();
            ResetLooks();
            SetColor(color, false);
            state = State.Flying;
            lastTo = target.Position + Vector3.up * (target.HalfHeight + 0.9f);
            t = 0f;
            timer = kit.Hold;
            bob = Random.value * 10f;                   // so the balloons do not bob in step
            transform.position = from;
            stringLine.enabled = true;
        }

        public void Float(BirthdayClownKit kit, Vector3 at, Color color)
        {
            this.kit = kit;
            Host = EnemyRef.None;
            Serial++;
            Charged = Fused = false;
            SpendHydrogen();
            ResetLooks();
            SetColor(color, true);
            BecomeMineAt(at);
        }

        private void SetColor(Color c, bool mine)
        {
            Color = c;
            balloonRenderer.sharedMaterial = BodyMaterial(c, mine);
            balloon.localScale = Vector3.one;
        }

        private void BecomeMineAt(Vector3 at)
        {
            state = State.Mine;
            // Snaps the anchor to ground found within a one-unit probe above; without ground it
            // sits one unit below the point.
            anchor = new Vector3(at.x, World.TryGround(at, at.y + 1f, out float ground) ? ground : at.y - 1f, at.z);
            transform.position = anchor + Vector3.up * 1.4f;
            timer = 14f;
            stringLine.enabled = true;
            MinedAt = Time.time;
            // A mine gets one saving hit per stack of the tape item.
            tapes = EquipmentCombat.Stacks(PopTape);
            TapeScale = 1f;
            rearm = 0f; settle = 0f; settleRate = 10f;
            Carried = false;
        }

        public void Pop(float strength, bool last = false)
        {
            if (kit == null || !gameObject.activeSelf) return;
            // last clears the tapes so Retape cannot spare it.
            if (last) tapes = 0;        // the round-end sweep pops taped balloons too: nothing cheats its last pop
            kit.Popped(this, balloon.position + Vector3.up * 0.2f, strength);
        }

        /// <summary>A taped balloon takes one hit and keeps floating, smaller: the tape spends itself
        /// and its inventory slot pulses. False once the tape runs out.</summary>
        public bool Retape()
        {
            if (tapes <= 0) return false;
            tapes--;
            TapeScale = 0.5f;
            // During re-arm the mine's timer and its trigger checks both pause.
            rearm = RearmTime;      // waits out the re-arm before it can pop again
            Fused = Charged = false;
            Fx.Burst(FxKind.Spark, balloon.position, Color.white, 5, 2f, 0.1f, 0.25f, 0.1f);
            EquipmentCombat.Inventory?.Pulse(PopTape);
            return true;
        }

        /// <summary>Follow the bunch until it goes off (it stays mine, timer paused).</summary>
        public void Carry(int slot)
        {
            Carried = true;
            carrySlot = slot;
        }

        /// <summary>Back down on the ground where the bunch let it go, timing resumes.</summary>
        public void Plant(Vector3 at)
        {
            Carried = false;
            anchor = new Vector3(at.x, World.TryGround(at, at.y + 1f, out var ground) ? ground : at.y - 1f, at.z);
            timer = 14f;
            settle = 0.5f; settleRate = 10f;
        }

        /// <summary>Flung off a belt ring: it drops from up there onto the floor instead of popping
        /// into place. The bunch takes it again once it has landed and waited.</summary>
        public void DropFrom(Vector3 from)
        {
            transform.position = from;
            // A slower rate of 3.5 against the usual 10 makes later drops trail behind.
            settle = 1.1f; settleRate = 3.5f;    // settles slower, so the back rows can lag the leaders
        }

        /// <summary>Nothing moves while time is stopped.</summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            // Zero delta means time is stopped: nothing counts down or moves.
            if (dt <= 0f) return;
            // A balloon that was never tied or floated has no kit and goes back to sleep.
            if (kit == null) { gameObject.SetActive(false); return; }
            bob += dt;
            switch (state)
            {
                case State.Flying:
                    if (Held(dt)) break;
                    if (Host.Valid) lastTo = Host.Enemy.Position + Vector3.up * (Host.Enemy.HalfHeight + 0.9f);
                    // Flight progress: RearmTime doubles as the flight length, so at 0.35 s a
                    // frame of 0.0175 s adds 0.05 and the trip takes about 0.35 s however far the
                    // target is.
                    t += dt / RearmTime;
                    float e = ProcAnim.Smooth01(t);
                    // The lerp end follows a live target through lastTo, so the arc bends towards
                    // a moving enemy; Bump lifts the middle of the flight by up to one unit.
                    transform.position = Vector3.Lerp(from, lastTo, e) + Vector3.up * ProcAnim.Bump(e) * 1f;
                    stringLine.SetPosition(0, balloon.position);
                    stringLine.SetPosition(1, balloon.position + Vector3.down * 0.6f);
                    if (t >= 1f)
                    {
                        // A target lost mid-flight leaves the balloon where it is as a mine;
                        // return skips the looks this frame because the kit has just been told.
                        if (!Host.Valid) { BecomeMineAt(transform.position); kit.BecomeMine(this); SetColor(Color, true); return; }
                        state = State.Tied;
                    }
                    break;

                case State.Tied:
                    // The host can die while the balloon is tied; the same fallback turns it into
                    // a mine at its current spot.
                    if (!Host.Valid) { BecomeMineAt(transform.position); kit.BecomeMine(this); SetColor(Color, true); return; }
                    var enemy = Host.Enemy;
                    var center = enemy.Position + Vector3.up * enemy.HalfHeight;
                    transform.position = Vector3.Lerp(transform.position,
                        center + Vector3.up * (0.9f + Mathf.Sin(bob * 3f) * 0.08f), 1f - Mathf.Exp(-12f * dt));
                    stringLine.SetPosition(0, balloon.position);
                    stringLine.SetPosition(1, center);

                    slowTick -= dt;
                    if (slowTick <= 0f)
                    {
                        // The slow and expose last 0.3 s but are reapplied every 0.2 s, so they
                        // overlap and never lapse while the balloon stays tied.
                        slowTick = 0.2f;
                        enemy.Slow(kit.SlowAmount, 0.3f);
                        if (kit.Ribbon > 0) enemy.Expose(0.2f * kit.Ribbon, 0.3f); // keeps being refreshed while tied
                    }
                    timer -= dt;
                    // Inflates only in the last 0.6 s: at timer 0.3 the scale is 1.25, at 0 it is
                    // 1.5, just before the pop.
                    balloon.localScale = Vector3.one * (1f + Mathf.Clamp01(1f - timer / 0.6f) * 0.5f);
                    if (timer <= 0f) Pop(kit.AttachedPopBonus);
                    break;

                default:
                    Vector3 bob3, bunch;
                    if (Carried)     // swinging in the circle around the player, not moored in the world
                    {
                        // 137.5 degrees between slots spreads any count of carried balloons around
                        // the circle without two lining up; bob * 40 turns the whole ring slowly.
                        float a = (carrySlot * 137.5f + bob * 40f) * Mathf.Deg2Rad;
                        var holder = kit.transform.position;
                        anchor = holder + Vector3.down * 0.9f;
                        // carrySlot % 3 stacks the ring in three heights, 1.3, 1.5 and 1.7 above
                        // the holder.
                        bob3 = holder + new Vector3(Mathf.Cos(a) * 0.6f, 1.3f + carrySlot % 3 * 0.2f, Mathf.Sin(a) * 0.6f);
                        bunch = kit.ModelRig != null ? kit.ModelRig.PointPosition("Bunch") : holder + Vector3.up * 0.5f;
                    }
                    else
                    {
                        bob3 = anchor + Vector3.up * (1.4f + Mathf.Sin(bob * 1.5f) * 0.12f);
                        bunch = anchor + Vector3.up * 0.4f;         // the string ends just above the ground
                    }
                    if (Carried || settle > 0f)     // ease towards the spot instead of snapping
                    {
                        settle -= dt;
                        bob3 = Vector3.Lerp(transform.position, bob3, 1f - Mathf.Exp(-(Carried ? 10f : settleRate) * dt));
                    }
                    transform.position = bob3;
                    transform.rotation = Quaternion.Euler(Mathf.Sin(bob * 1.1f) * 8f, bob * 20f, Mathf.Sin(bob * 0.9f) * 8f);
                    // Mine size follows the square root of the pop radius scale; during re-arm it
                    // shrinks to 40% and grows back as rearm runs to zero.
                    balloon.localScale = Vector3.one * Mathf.Sqrt(kit.MinePopRadiusScale) * (1f - 0.6f * Mathf.Clamp01(rearm / RearmTime));
                    stringLine.SetPosition(0, balloon.position);
                    stringLine.SetPosition(1, bunch);
                    if (!Carried)   // carried mines do not tick
                    {
                        if (rearm > 0f)
                        {
                            rearm -= dt;            // a taped balloon waits out its re-arm
                        }
                        else
                        {
                            // Aging falls back to 1 if no bunch wrote a rate last frame or this
                            // one, so a stale rate can never keep speeding or stalling the timer.
                            timer -= dt * Aging;
                            if (timer <= 0f)
                            {
                                Pop(0.6f);
                                return;
                            }
                            else if ((Time.frameCount + checkOffset & 3) == 0) // every fourth frame, staggered per balloon
                            {
                                // Any enemy within 1.5 of a point 0.8 above the anchor sets the
                                // mine off at full strength.
                                var snug = AreaHits.Nearest(anchor + Vector3.up * 0.8f, 1.5f, null);
                                if (snug != null) { Pop(1f); return; }

                                var p = Player.Instance;
                                if (kit.MinesHurtPlayer && p != null)
                                {
                                    Vector3 toMe = p.Position - anchor;
                                    // 2.25 is 1.5 squared: the player trips the mine within 1.5
                                    // across the ground and within 3 up or down.
                                    if (toMe.x * toMe.x + toMe.z * toMe.z < 2.25f && Mathf.Abs(toMe.y) < 3f) Pop(1f);
                                }
                            }
                        }
                    }
                    break;
            }
            // A pop may have retired the balloon.
            if (gameObject.activeSelf) UpdateLooks(dt);
        }

        private enum State { Flying, Tied, Mine }
    }
}
