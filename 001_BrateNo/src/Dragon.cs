/*
 * Poses a dragon rig every frame from the public Pose. Animate reduces that pose to blend weights:
 * stance against flight, spread against fold, and flap against glide. It then writes local
 * rotations and scales for the body, neck, head, jaw, fire glow, tail and wings, and places the
 * four legs with a two-bone IK solve. Build fills the bone handles in d that both Animate and the
 * position queries index through. Time-varying state lives in b.State (tail rate and phase), in
 * b.S0 and b.S1 (the look), and in three leg springs on this object, which OnReset clears. Stroke
 * and StrokeSpeed shape the wing beat, and every part reuses them with its own phase lag.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A dragon: procedural animation of body, neck, jaw, fire breath, tail, wings and legs, driven by a
    /// <see cref="DragonPose"/>. The legs blend between a flight pose and the feet the pose plants on the ground.
    /// </summary>
    public sealed class Dragon : MonsterSpecies
    {
        /// <summary>
        /// The sole offset of the bone two past the first hind limb's root, which is the foot bone
        /// that SolveLimb drives. AfterBake sets it from the baked rig.
        /// </summary>
        public float HindSole { get; private set; }
        /// <summary>
        /// Read from the rig's baked local positions, so it reports the bind height and not the
        /// animated one.
        /// </summary>
        public float PelvisHeight => Rig.LocalPositions[d.Pelvis].y;

        private DragonBones d;
        public DragonBones Bones => d;
        public DragonPose Pose;
        /// <summary>
        /// These keep the legs' lag behind body bob and turning from one frame to the next; OnReset
        /// returns them to default.
        /// </summary>
        private Spring hindSwing, foreSwing, legSide;

        public Dragon()
        {
            Radius = 12f;
            HalfHeight = 26f;
            SpawnDuration = 0.01f;
            DeathDuration = 1f;
            SinkDuration = 1f;
            AttackRange = 0f;
        }

        protected override RigBuilder MakeBuilder() => new RigBuilder(0.5f);
        protected override float GlowStrength => 3.2f;
        protected override void Build(RigBuilder b) => d = DragonModel.Build(b);
        protected override void AfterBake() => HindSole = Rig.SoleOffset[d.Hind[0] + 2];

        // ========================================================================== phase curves
        public const float ForePalm = 2.8f, Downstroke = 0.4f;

        /// <summary>Wing height within a beat, 1 at the top: a cosine down over the first 40% of the phase, then
        /// back up over the rest. Continuous across the wrap.</summary>
        public static float Stroke(float phase)
        {
            // The fractional part wraps any phase into [0,1), so lagged negative phases work:
            // -0.12 becomes 0.88. The branches meet at u=0.4 (cos π = -cos 0 = -1) and at the wrap
            // (-cos π = cos 0 = 1). For example, phase 0.2 gives cos(π/2)=0, and 0.7 gives
            // -cos(π·0.3/0.6)=0.
            float u = phase - Mathf.Floor(phase);
            return u < Downstroke
                ? Mathf.Cos(Mathf.PI * u / Downstroke)
                : -Mathf.Cos(Mathf.PI * (u - Downstroke) / (1f - Downstroke));
        }

        /// <summary>Which way the wing is travelling: positive on the downstroke, negative on the way up.</summary>
        public static float StrokeSpeed(float phase)
        {
            // A sine bump peaks at 1 at u=0.2, is zero at the turning points u=0 and u=0.4, and
            // reaches -1 at u=0.7. It gives the direction and relative speed of Stroke's motion,
            // not its exact derivative.
            float u = phase - Mathf.Floor(phase);
            return u < Downstroke
                ? Mathf.Sin(Mathf.PI * u / Downstroke)
                : -Mathf.Sin(Mathf.PI * (u - Downstroke) / (1f - Downstroke));
        }

        // ========================================================================== queries
        public Vector3 Muzzle(MonsterBody b) => b[d.Charge].position;
        public Vector3 HeadPosition(MonsterBody b) => b[d.Head].position;
        public Transform HeadBone(MonsterBody b) => b[d.Head];
        public Transform ChestBone(MonsterBody b) => b[d.Chest];
        public Vector3 JawTip(MonsterBody b) => b[d.Jaw].TransformPoint(new Vector3(0f, -0.6f, 11f));
        public Vector3 Nostril(MonsterBody b, int side) => b[d.Head].TransformPoint(new Vector3(side * 1f, 0.8f, 17f));
        public Vector3 Chest(MonsterBody b) => b[d.Chest].position;
        /// <summary>
        /// Side 0 maps to the -1 mirror of FingerEnd, matching the wing loop's side sign in
        /// Animate.
        /// </summary>
        public Vector3 WingTip(MonsterBody b, int side) => b[d.Wing[side].FB[0]].TransformPoint(DragonModel.FingerEnd(side == 0 ? -1 : 1, 0));
        public Vector3 WingRoot(MonsterBody b, int side) => b[d.Wing[side].Sh].position;
        public Vector3 TailTip(MonsterBody b) => b[d.Tail[6]].TransformPoint(new Vector3(0f, 0f, -13f));

        public override void OnReset(MonsterBody b)
        {
            // Clearing every State slot zeroes the tail's phase and rate, held in s[1] and s[2].
            for (int i = 0; i < b.State.Length; i++)
            {
                b.State[i] = 0f;
            }
            hindSwing = foreSwing = legSide = default;
        }

        // ========================================================================== motion
        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            DragonPose p = Pose;
            // Adding b.Seed shifts every idle sine, so bodies with different seeds do not sway in
            // step.
            float dt = i.Dt, t = i.Time + b.Seed;
            Transform root = b.Bones[0];
            // Clamped so the IK bone lengths, which are multiplied by this scale, never collapse
            // to zero.
            float scale = Mathf.Max(0.01f, b.Model.lossyScale.x);
            float[] s = b.State;

            float roar = Mathf.Clamp01(p.Roar), fire = Mathf.Clamp01(p.Charge), spread = Mathf.Clamp01(p.Spread);
            float fold = 1f - spread;
            float flap = Mathf.Clamp01(p.FlapAmp), stance = Mathf.Clamp01(p.Stance), fly = 1f - stance;
            float stroke = p.Flap;
            // Glide is spread wings without flapping while airborne. For example, spread 1, fly 1
            // and flap 0.3 give glide 0.7 and flying 0.3.
            float flying = flap * fly, glide = spread * fly * (1f - flap);
            // Multiplying by fly fades the steering inputs out as the stance comes in, so a
            // grounded dragon ignores them.
            float turn = Mathf.Clamp(p.Turn, -1f, 1f) * fly;
            float climb = Mathf.Clamp(p.Climb, -1f, 1f) * fly;
            float stoop = Mathf.Clamp01(p.Stoop) * fly;
            float push = Mathf.Clamp01(p.Airspeed) * fly;
            float snort = Mathf.Clamp01(p.Snort);
            float breath = Mathf.Sin(t * 0.8f);
            float live = 0.6f + roar * 1.4f; // breathing deepens while roaring

            // A fast tremor that only appears while charging fire or roaring.
            float agitation = fire * Mathf.Sin(t * 31f) * 0.5f + roar * Mathf.Sin(t * 26f) * 0.7f;
            // the body pitches with the wing beat, each segment a little later than the one behind it
            float drop = 2.6f * flying * Stroke(stroke - 0.12f);
            float spineDip = -1.6f * flying * Stroke(stroke - 0.2f);
            float chestDip = -1.4f * flying * Stroke(stroke - 0.28f);

            // body
            Offset(b, d.Pelvis, new Vector3(0f, breath * 0.06f * live - stance * fire * Downstroke, 0f));
            RotBind(b, d.Pelvis, b.HitPitch.Value * 0.2f + drop + roar * 5f - climb * 3f,
                Mathf.Sin(t * 0.5f) * 1.2f + turn * 3f, Mathf.Sin(t * 0.37f) * 0.8f);
            RotBind(b, d.Spine, breath * 0.8f * live - roar * 6f + spineDip,
                Mathf.Sin(t * 0.43f) * 1.5f + turn * 4f, agitation * 0.5f);
            RotBind(b, d.Chest, breath * 1.1f * live - roar * 12f - fire * 5f + chestDip
                - snort * 3f, Mathf.Sin(t * 0.47f) * 1.4f + turn * 4f, agitation);

            // ---------------- neck: the look chain settles, then the neck bows over its length
            Transform head0 = b[d.Neck[0]], chest = b[d.Chest];
            // The look target is taken from the first neck bone into chest space, so yaw and pitch
            // are measured relative to the body's current lean.
            Vector3 toLook = p.Look - head0.position;
            Vector3 local = chest.InverseTransformDirection(toLook);
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            // The pitch is the negated elevation minus a 6° bias. A target dead ahead and level
            // gives yaw 0 and pitch -6.
            float pitch = -Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg - 6f;
            float lw = Mathf.Clamp01(p.LookWeight);
            // Clamped to the neck's range before weighting, so a LookWeight of 0 relaxes toward
            // straight ahead.
            yaw = Mathf.Clamp(yaw, -80f, 80f) * lw;
            pitch = Mathf.Clamp(pitch, -55f, 60f) * lw;
            // a snap stiffens the look springs and tips the head up
            float snap = Mathf.Clamp01(p.Snap);
            // A snap raises the first spring argument from 1.2 up to 2.0. The pitch spring's
            // target also tilts up by 38° at full roar and down by 16° at full snap.
            float yawNow = b.S0.Step(yaw, 1.2f + snap * 0.8f, 0.9f, dt);
            float pitNow = b.S1.Step(pitch - roar * 38f + snap * 16f, 1.2f + snap * 0.8f, 0.9f, dt);

            float neck = p.NeckRaise;
            // Bob is divided by 25 and converted to degrees: a Bob of 1 in full flight gives about
            // 2.29°.
            float flightBob = p.Bob * fly / 25f * Mathf.Rad2Deg; // a gait's own heave runs out with the stance
            // The four neck bones take 0.86 of the look pitch and the head takes the remaining
            // 0.14, so the chain sums to the full angle. Yaw is spread only over the neck's 0.86.
            float[] shares = { 0.17f, 0.24f, 0.24f, 0.21f };
            float bend = 0f;
            for (int n = 0; n < 4; n++)
            {
                float wave = Mathf.Sin(t * 0.7f - n * 0.6f);
                // a wing beat travels the spine toward the tail, so the neck answers it a little later than the body does
                float swing = 1.5f * flying * Stroke(stroke - 0.3f - n * 0.09f);
                bend += swing;
                // The first neck bone takes 0.6 of the bob and the second takes Downstroke (0.4),
                // so together the neck droops by exactly flightBob.
                float droop = n == 1 ? flightBob * Downstroke : n == 0 ? flightBob * 0.6f : 0f;
                RotBind(b, d.Neck[n], pitNow * shares[n] - neck * 7f + wave * 1.1f + swing + droop
                    + (n == 0 ? -fire * 4f : 0f),
                    yawNow * shares[n] + wave * 1.6f, wave * 1.2f);
            }
            float jawAmp = roar * 1.6f + fire * 1.1f;
            float shake = jawAmp * Mathf.Sin(t * 29f);
            // Cancels the wing-beat pitch added to the pelvis, spine, chest and neck, plus the bob
            // droop, so the head tends to stay steady through the beat.
            float headPitch = -(flightBob + drop + spineDip + chestDip + bend);
            RotBind(b, d.Head, pitNow * 0.14f + neck * 30f + shake + headPitch - snort * 14f,
                Mathf.Sin(t * 0.9f) * 1.5f, shake * 0.6f);

            // ---------------- jaw
            float roarOpen = Mathf.Clamp01(p.Jaw);
            // The jaw rests 5° open and opens up to 42° more. The idle chew fades out as roarOpen
            // rises, and roaring adds a fast rattle.
            Rot(b, d.Jaw, 5f + roarOpen * 42f + Mathf.Sin(t * 1.6f) * 1.5f * (1f - roarOpen)
                + roar * Mathf.Sin(t * 22f) * 3f, 0f, 0f);

            // ---------------- breath of fire
            float breathe = 0.88f + 0.12f * Mathf.Sin(t * 41f);
            // the kindled glow grows in with the charge
            float charge = ProcAnim.Smooth01((fire - 0.12f) / 0.88f) * breathe;
            // The 0.0001 floor keeps the scale from reaching zero when the charge is empty.
            b[d.Charge].localScale = Vector3.one * Mathf.Max(0.0001f, charge * 1.5f);
            b[d.Charge].localRotation = Quaternion.Euler(t * 140f, t * 90f, 0f);
            // The jet ramps up early, with its input reaching 1 near fire 0.29, then fades out as
            // fire moves from 0.92 to 1.
            float jet = ProcAnim.Smooth01(fire * 3.5f) * (1f - ProcAnim.Smooth01((fire - 0.92f) / 0.08f));
            b[d.Jet].localScale = new Vector3(Mathf.Max(0.0001f, jet * (0.7f + 0.3f * breathe)),
                Mathf.Max(0.0001f, jet * (0.7f + 0.3f * breathe)), Mathf.Max(0.0001f, jet * 1.15f));
            for (int g = 0; g < 4; g++)
            {
                // Each throat bone's input is offset by 0.9 per index step. Throat[3] starts at
                // fire 0, while Throat[0] only starts once fire passes about 0.61, so the glow
                // spreads from the last index toward the first.
                float gl = ProcAnim.Smooth01(fire * 4.4f - (3 - g) * 0.9f) * (0.8f + 0.2f * Mathf.Sin(t * 33f + g));
                b[d.Throat[g]].localScale = Vector3.one * Mathf.Max(0.0001f, gl);
            }

            // ---------------- tail: spring the rate, integrate the phase
            s[2] = ProcAnim.Damp(s[2], p.TailSwing, 1.5f, dt);
            float freq = s[2]; s[1] += dt * (0.8f + freq * 0.9f);
            for (int k = 0; k < 7; k++)
            {
                // Each segment trails the previous one by 0.55 radians, so a wave runs down the
                // tail.
                float phase = s[1] - k * 0.55f;
                // The sway grows 14% per segment toward the tip, shrinks by up to 35% at full
                // airspeed, and is offset against the turn.
                float side = Mathf.Sin(phase) * (3.5f + freq * 13f) * (1f + k * 0.14f) * (1f - push * 0.35f)
                    - turn * 4.5f;
                float sag = Mathf.Sin(phase * 0.7f + 1f) * 2f - p.TailDown * 3.2f
                    + 2.4f * flying * Stroke(stroke - 0.3f - k * 0.07f) + push * 1.4f - climb * 2.2f;
                RotBind(b, d.Tail[k], sag, side, 0f);
            }

            // ---------------- wings
            for (int w = 0; w < 2; w++)
            {
                // Mirrors the left wing: every yaw and roll below is multiplied by side.
                int side = w == 0 ? -1 : 1;
                WingBones wb = d.Wing[w];
                float turnK = turn * side;
                float reach = roar * 30f;
                // each joint out along the wing follows the one before it a little later in the beat
                float wrist = Stroke(stroke);
                float elbow = Stroke(stroke - 0.05f);
                float middle = Stroke(stroke - 0.10f);
                float fing = Stroke(stroke - 0.15f);
                float tip = Stroke(stroke - 0.21f);
                // The max keeps only the upstroke part, when StrokeSpeed is negative.
                float upNow = Mathf.Max(0f, -StrokeSpeed(stroke - 0.04f)) * flap;
                float upSoon = Mathf.Max(0f, -StrokeSpeed(stroke - 0.09f)) * flap;
                float goNow = StrokeSpeed(stroke) * flap;
                float goSoon = StrokeSpeed(stroke - 0.08f) * flap;
                float goLater = StrokeSpeed(stroke - 0.15f) * flap;
                float flutter = glide * (Mathf.Sin(t * 0.55f + w * 2.1f) * 2.2f
                    + Mathf.Sin(t * 1.3f + w * 4f) * 0.8f);
                float thin = glide * (Mathf.Sin(t * 11f + w * 1.7f) * 1.6f + Mathf.Sin(t * 17f + w) * 0.6f);

                // Spread blends from a folded 22° to the flight value, which combines flapping,
                // flutter, roar reach, banking and the stoop tuck.
                float arm = Mathf.Lerp(22f, 9f + 34f * flap * wrist + flutter + reach - turnK * 7f - stoop * 8f,
                    spread);
                float elb = spread * (3f + 11f * flap * elbow + reach * 0.3f - glide);
                float wri = spread * (1f + 13f * flap * middle + reach * 0.3f - glide * 4f + stoop * 6f);
                float fin = spread * (1f + 7f * flap * fing - glide * 2f);
                float lowp = spread * (2f + 10f * flap * tip - glide * 3f + thin);
                float shiver = roar * Mathf.Sin(t * 24f + w) * 1.5f;

                // Each angle is a folded constant weighted by fold plus flight terms weighted by
                // spread. At spread 0 the wing sits at down 78°, roll -152° and extension 150°.
                float down = fold * 78f + spread * (6f - 7f * goNow + 6f * upNow
                    - roar * 14f + turnK * 6f + stoop * 22f);
                float roll = fold * -152f + spread * (-36f * upNow - turnK * 6f - stoop * 30f);
                float ext = fold * 150f + spread * (64f * upSoon + turnK * 8f + stoop * 46f);
                float sag = spread * (9f * goSoon - stoop * 4f);
                float ten = spread * 12f * goLater;
                RotWing(b, wb.Sh, 0f, side * down, side * (arm + shiver));
                RotWing(b, wb.El, 0f, side * roll, side * elb);
                RotWing(b, wb.Wr, sag, side * ext, side * wri);
                for (int k = 0; k < 3; k++)
                {
                    // Folding turns each finger 28° further than the one before it; the upstroke
                    // adds its own 7° per index while spread.
                    RotWing(b, wb.FA[k], ten * (0.5f + 0.25f * k),
                        -side * (fold * 28f * k + spread * upSoon * 7f * k), side * fin);
                    RotWing(b, wb.FB[k], ten * 0.5f, 0f, side * lowp * (1f + k * 0.15f));
                }
                // the membrane stretches out as the wings spread
                float weight = Mathf.Lerp(0.22f, 1f, ProcAnim.Smooth01(spread * 1.15f));
                foreach (int bp in wb.Mem)
                {
                    b[bp].localScale = new Vector3(1f, 1f, weight);
                }
            }

            // ---------------- legs
            float reachK = Mathf.Clamp01(p.Reach);
            float bob0 = p.Bob * fly;
            // Subtracting the target leaves only the spring's lag behind the bob, which settles to
            // zero once the bob holds still.
            float handSwing = hindSwing.Step(bob0, 0.55f, 0.3f, dt) - bob0;
            float forepawSwing = foreSwing.Step(bob0, 0.8f, 0.35f, dt) - bob0;
            float legYaw = legSide.Step(-turn * 3f, 0.4f, 0.45f, dt); // the feet brushing past as she banks off her line
            float anchor = Mathf.Sin(t * 0.9f);
            // The sine of fly·π is 0 when fully grounded and when fully airborne, and peaks at 1
            // when fly is 0.5, so the feet lift only mid-transition.
            float bellyLift = Mathf.Sin(fly * Mathf.PI);
            Vector3 flatFwd = root.forward; flatFwd.y = 0f;
            // Falls back to world forward when the body points nearly straight up or down, where
            // the flattened vector would be too short to normalise.
            if (flatFwd.sqrMagnitude < 0.01f)
            {
                flatFwd = Vector3.forward;
            }
            Quaternion levelFwd = Quaternion.LookRotation(flatFwd.normalized, Vector3.up);
            for (int k = 0; k < 2; k++)
            {
                // c picks the left or right side, and o flips the sign so the two sides' anchor
                // sway runs in opposite directions.
                float c = k == 0 ? -1f : 1f, o = k == 0 ? 1f : -1f;
                Vector3 hipWalk = new Vector3(c * 5.4f, 7f, -6f);
                Vector3 hipFly = new Vector3(c * 4.2f, 16.5f, -19.5f);
                Vector3 hip = Vector3.Lerp(hipWalk, hipFly, push) + new Vector3(legYaw, handSwing, anchor * o * 1.2f - climb * 2f);
                Vector3 hipW = root.TransformPoint(hip);
                Vector3 restW = k == 0 ? p.FootHindLeft : p.FootHindRight;
                Vector3 aim = Vector3.Lerp(root.forward * 1f + root.up * 0.3f,
                    root.forward + Vector3.up * 0.15f, stance).normalized;
                float legPitch = 10f * Mathf.Sin(t * 0.8f + k * 2.3f) - handSwing * 4f;
                Quaternion restRot = root.rotation * Quaternion.Euler(Mathf.Lerp(35f, 68f, push) + legPitch, 0f, 0f);
                // Stance blends the hind foot from a hip-relative flight point to the ground foot
                // from the pose.
                SolveLimb(b, d.Hind[k], Vector3.Lerp(hipW, restW, stance) + Vector3.up * bellyLift * 3f, aim, scale,
                    Quaternion.Slerp(restRot, levelFwd, stance));

                // forelimbs
                Vector3 foreWalk = new Vector3(c * 4.2f, 21.5f + anchor * o * 0.8f, 21f + anchor * o * 1.5f);
                Vector3 foreFly = new Vector3(c * 6.5f, 13f, 39f);
                Vector3 fore = Vector3.Lerp(foreWalk, foreFly, reachK) + new Vector3(legYaw * 0.6f, forepawSwing * 0.7f, 0f);
                Vector3 foreW = root.TransformPoint(fore);
                Vector3 restFore = k == 0 ? p.FootForeLeft : p.FootForeRight;
                // These are pole directions for the knees. On the ground the forelimb pole swings
                // outward to each side.
                Vector3 aimFore = Vector3.Lerp(-root.forward * 0.8f + root.up * 0.6f,
                    root.right * c * 0.9f + root.up * 0.6f - root.forward * 0.3f, stance).normalized;
                Quaternion restFoot = root.rotation * Quaternion.Euler(
                    Mathf.Lerp(70f + 8f * Mathf.Sin(t * 1.1f + k), -15f, reachK), 0f, 0f);
                SolveLimb(b, d.Fore[k], Vector3.Lerp(foreW, restFore, stance) + Vector3.up * bellyLift * 6f
                    + flatFwd.normalized * bellyLift * 3f, aimFore, scale,
                    Quaternion.Slerp(restFoot, levelFwd * Quaternion.Euler(-8f, 0f, 0f), stance));
            }
        }

        // ========================================================================== helpers
        /// <summary>Sets a wing bone's local rotation: yaw and roll, applied after a twist about its own X.</summary>
        private static void RotWing(MonsterBody b, int bone, float twist, float yaw, float roll)
        {
            // The twist about local X applies first, then the yaw and roll.
            b.Bones[bone].localRotation = Quaternion.Euler(0f, yaw, roll) * Quaternion.Euler(twist, 0f, 0f);
        }

        /// <summary>Two-bone IK with a pole vector; the end bone takes <paramref name="endRot"/>.</summary>
        private void SolveLimb(MonsterBody body, int up, Vector3 target, Vector3 pole, float scale, Quaternion endRot)
        {
            // The limb is taken to be three consecutive bones: upper, lower and foot. The segment
            // lengths come from BoneLen of the two child bones.
            Transform a = body[up], a2 = body[up + 1], foot = body[up + 2];
            float l1 = BoneLen(up + 1) * scale, l2 = BoneLen(up + 2) * scale;
            Vector3 root = a.position, delta = target - root;
            float dist = delta.magnitude;
            // A target sitting on the root would give no direction, so a tiny downward reach is
            // used instead.
            if (dist < 1e-4f) { delta = Vector3.down * 1e-3f; dist = 1e-3f; }
            Vector3 dir = delta / dist;
            // Keeps the reach strictly inside the range where a triangle exists. With l1=10 and
            // l2=8, a distance of 25 clamps to 17.982.
            float c = Mathf.Clamp(dist, Mathf.Abs(l1 - l2) + 2e-3f, (l1 + l2) * 0.999f);
            // This is the law of cosines. With l1=10, l2=8 and c=12, along = (100−64+144)/24 = 7.5
            // and height = √(100−56.25) ≈ 6.61.
            float along = (l1 * l1 - l2 * l2 + c * c) / (2f * c);
            float height = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - along * along));
            // The pole is projected onto the plane across the reach line. If it is parallel to
            // that line, a cross product with world right takes its place.
            Vector3 pv = pole - dir * Vector3.Dot(pole, dir);
            if (pv.sqrMagnitude < 1e-4f) pv = Vector3.Cross(dir, Vector3.right);
            pv.Normalize();
            Vector3 knee = root + dir * along + pv * height;
            // The ankle uses the clamped distance, so an out-of-reach target leaves the foot short
            // along the same line.
            Vector3 ankle = root + dir * c;
            // Each segment bone's up axis points back along the segment, and its forward axis
            // leans toward the pole.
            a.rotation = Hang((knee - root).normalized, pv);
            a2.rotation = Hang((ankle - knee).normalized, pv);
            foot.rotation = endRot;
        }

        /// <summary>A rotation whose up axis points back against <paramref name="down"/>; hint decides the twist.</summary>
        private static Quaternion Hang(Vector3 down, Vector3 hint)
        {
            // If the hint lies along the segment, world forward and then world right serve as the
            // twist reference instead.
            Vector3 up = Vector3.ProjectOnPlane(hint, down);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.ProjectOnPlane(Vector3.forward, down);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.ProjectOnPlane(Vector3.right, down);
            return Quaternion.LookRotation(up.normalized, -down);
        }
    }
}
