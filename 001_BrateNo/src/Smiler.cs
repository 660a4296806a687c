using System;
using UnityEngine;

namespace BrateNo
{
    public sealed class Smiler : MonsterSpecies
    {
        int root, pelvis, chest, head, jaw, hair, shoulderL, shoulderR, hipL, hipR;
        LegSpec[] legs;
        LegSpec armL, armR;

        public Smiler()
        {
            Radius = 0.45f; HalfHeight = 0.85f;        // saggy person-shape; the smile paints the width
            AttackRange = 1.0f;                        // a big lunge — reaches when he commits to the dive
            AttackDuration = 0.6f;
            AttackCooldown = 1.3f;
            Lunge = 1.8f;                              // an overweight man in a hurry, relatively speaking
            DeathDuration = 1.15f;                     // a slow, heavy fold rather than a collapse
            SpawnDuration = 0.9f;
        }

        protected override RigBuilder MakeBuilder() => new RigBuilder(0.055f);

        protected override void Build(RigBuilder b)
        {
            // ---- palette ----
            var skin     = Hex(0xC4_C8_C0);
            var skinHi   = Hex(0x98_9D_96);            // top-lit skin
            var skinSad  = Hex(0x4A_43_52);
            var skinRed  = Hex(0x76_80_8A);
            var hairDk   = Hex(0x0C_0B_0E);            // hair
            var hairHi   = Hex(0x1B_18_20);
            var body     = Hex(0x48_41_3C);
            var bodyDk   = Hex(0x2A_25_22);
            var tooth    = Hex(0x5E_08_08);
            var blush    = Hex(0x8A_10_10);
            var eyeW     = Hex(0xE4_DD_C6);            // the whites: never quite white
            var nailDk   = Hex(0x23_1A_1A);
            var paleGlow = b.Glow(Hex(0xD8_E4_E6));
            var pupil    = Hex(0x03_03_03);
            var mouthDk  = b.Glow(Hex(0x3C_03_03));

            root    = b.Bone("Root",       -1,       Vector3.zero,                default);
            pelvis  = b.Bone("Pelvis",     root,     new Vector3(  0, 17,  0), default);
            chest   = b.Bone("Chest",      pelvis,   new Vector3(  0,  3,  0), default);
            head    = b.Bone("Head",       chest,    new Vector3(  0,  9,  1), default);
            jaw     = b.Bone("Jaw",        head,     new Vector3(  0,  3,  2), default);
            hair    = b.Bone("Hair",       head,     new Vector3(  0,  9, -1), default);
            shoulderL = b.Bone("ShoulderL", chest,   new Vector3( -5,  7,  0), default);
            b.Bone("ElbowL",  shoulderL,     new Vector3(  0, -8,  0), default);
            // shoulderL + 1 and hipL + 1 assume each Bone call returns the next consecutive index.
            // The Elbow and Knee calls must directly follow their Shoulder and Hip calls, and the
            // later b[s + 1] and b[s + 2] lookups rely on the same order.
            b.Bone("HandL",   shoulderL + 1, new Vector3(  0, -8,  0), default);
            shoulderR = b.Bone("ShoulderR", chest,   new Vector3(  5,  7,  0), default);
            b.Bone("ElbowR",  shoulderR,     new Vector3(  0, -8,  0), default);
            b.Bone("HandR",   shoulderR + 1, new Vector3(  0, -8,  0), default);
            hipL    = b.Bone("HipL",       pelvis,   new Vector3( -2, -1,  0), default);
            b.Bone("KneeL",   hipL,          new Vector3(  0, -8,  0), default);
            b.Bone("FootL",   hipL + 1,      new Vector3(  0, -7,  0), default);
            hipR    = b.Bone("HipR",       pelvis,   new Vector3(  2, -1,  0), default);
            b.Bone("KneeR",   hipR,          new Vector3(  0, -8,  0), default);
            b.Bone("FootR",   hipR + 1,      new Vector3(  0, -7,  0), default);

            // ---- pelvis: comically small for him, the anchor of his whole balance ----
            var g = b[pelvis];
            g.Box(-3, -2, -2, 3, 1, 2, body);
            for (int px = -3; px <= 3; ++px)
                for (int pz = -2; pz <= 2; pz += 4)                      // the rolls over the top of his "shorts"
                {
                    // drop = 1 + (int)(H * 5), so for H = 0.5 it is 3 and the column runs from y
                    // -5 to -3. The pz loop steps by 4, so only the front (z -2) and back (z 2)
                    // faces get rolls.
                    int drop = 1 + (int)(H(px, pz, 1) * 5);
                    g.Box(px, -2 - drop, pz, px, -3, pz, H(px, pz, 2) > 0.6f ? bodyDk : body);
                }
            for (int pz = -1; pz <= 1; ++pz)                             // the lowest bellyfold
                for (int px = -1; px <= 1; px += 2) g.Box(px * 3, -2 - (int)(H(px, pz, 3) * 4), pz, px * 3, -3, pz, body);
            g.Grime(0.1f, 1);                                            // unbathed, by choice or circumstance

            // ---- chest: soft, with breasts down to his stomach ----
            g = b[chest];
            g.Box(-2, 0, -1, 2, 2, 1, skin);                            // the modest bit showing above the flab
            g.Ellipsoid(0, 5, 0, 3.6f, 3.2f, 2.6f, skin);               // soft belly
            for (int bz = 3; bz <= 7; bz += 2) g.Tint(-3, bz, 1, 3, bz, 3, skinHi); // soft underside
            g.Tint(0, 3, 1, 0, 7, 3, skin);                             // cleavage between
            // -- collarbone slopes up from the shoulders --
            g.Box(-4, 7, -1, 4, 8, 1, skin);
            g.Tint(-3, 8, 1, 3, 8, 1, skinHi);
            // -- a line of problem-weight buttons down his front --
            for (int s = 0; s < 3; ++s) g.Set(0, 3 + s * 2, -3, skinHi);
            // -- the fold he hides under --
            g.Box(-3, 0, -2, 3, 2, 2, body);
            g.Set(-2, 3, 2, body); g.Set(1, 3, 2, bodyDk); g.Set(3, 2, 1, body);
            g.Set(-1, 6, 3, skinRed);                                   // the warmth he is always carrying
            g.Set(-2, 5, 3, skinRed);
            g.Grime(0.08f, 2);

            // ---- head ----
            g = b[head];
            g.Box(-1, 0, -1, 1, 2, 0, skin);                            // double chin
            g.Ellipsoid(0, 6, 1, 3.5f, 4.2f, 3.6f, skin);               // a face that is one big cheek
            g.EraseBox(-4, 0, 1, 4, 2, 6);                               // nothing grows at the nape — he is bald at the bottom
            for (int sx = -1; sx <= 1; sx += 2)                          // barrel-rudely flared ears
            {
                g.Box(sx, 5, 3, sx * 4, 8, 4, skinSad);
                g.Box(sx * 2, 6, 4, sx * 3, 7, 5, paleGlow);            // ear concha inside
                g.Set(sx * 2, 7, 5, pupil);
                g.Set(sx * 4, 4, 3, blush);
                g.Set(sx * 4, 5, 2, blush);                             // light on outer ear rim
                g.Set(sx * 3, 4, 4, blush);
            }
            g.Set(0, 5, 5, skinHi); g.Set(0, 4, 5, skin);               // the nose
            g.Box(-3, 3, 3, 3, 3, 4, mouthDk);                          // his red face, showing above the smile
            // (fx & 1) == 0 also holds for negative even numbers, because -2 & 1 is 0 in two's
            // complement. That gives eyeW at -2, 0 and 2 and mouthDk at -1 and 1.
            for (int fx = -2; fx <= 2; ++fx) g.Set(fx, 3, 4, (fx & 1) == 0 ? eyeW : mouthDk); // cheeks lift when he smiles
            g.Set(-3, 3, 4, blush); g.Set(3, 3, 4, blush);
            g.Grime(0.06f, 3);

            // ---- jaw & mouth: the mouth that rips open on every attack ----
            g = b[jaw];
            g.Box(-3, -3, -2, 3, -1, 2, skin);                          // a jaw soft from neglect, not age
            // Erases only the two bottom front corner voxels at x -3 and x 3, to round off the
            // box.
            g.EraseBox(-3, -3, 2, -3, -3, 2); g.EraseBox(3, -3, 2, 3, -3, 2);
            // the smile, and the broken tooth that caused it
            g.Box(-2, -1, -1, 2, -1, 1, mouthDk);
            // The same parity pattern as the cheeks, so even columns stay dark.
            for (int mx = -2; mx <= 2; ++mx) g.Set(mx, -1, 2, (mx & 1) == 0 ? mouthDk : eyeW);
            g.Set(-1, -4, 1, tooth); g.Set(-1, -5, 1, tooth);            // the canine that clamps on nothing
            g.Set(2, -4, 1, tooth);
            g.Set(0, -3, 3, tooth);                                      // and the dark bit between his teeth
            g.Grime(0.06f, 4);

            // ---- hair: a shell around the skull, with long strands hanging down ----
            g = b[hair];
            for (int hx = -5; hx <= 5; ++hx)
                for (int hy = -9; hy <= 2; ++hy)
                    for (int hz = -3; hz <= 6; ++hz)
                    {
                        // The outer ellipsoid has radii 4.1, 4.7, 4.1 and is centred at (0, -3,
                        // 2). The inner one below has radii 3.5, 4.2, 3.6, so only the shell
                        // between them is filled. At hx = 4, hy = -3, hz = 2 the outer value is
                        // about 0.95 (inside) and the inner about 1.31 (outside), so that voxel is
                        // set.
                        float ox = hx / 4.1f, oy = (hy + 3f) / 4.7f, oz = (hz - 2f) / 4.1f;
                        float ix = hx / 3.5f, iy = (hy + 3f) / 4.2f, iz = (hz - 2f) / 3.6f;
                        bool outer = ox * ox + oy * oy + oz * oz <= 1f;
                        bool inner = ix * ix + iy * iy + iz * iz <= 1f;
                        // The (hy > 0 || hz < 3) test leaves the front of the face uncovered below
                        // y 1.
                        if (outer && !inner && (hy > 0 || hz < 3))
                            g.Set(hx, hy, hz, (hx + hy) % 3 == 0 ? hairHi : hairDk);
                    }
            for (int hx = -4; hx <= 4; ++hx)                             // the long fall down his back
            {
                // For H = 0.5, len is 15 and the strand spans y -18 to -3.
                int len = 12 + (int)(H(hx, 7, 0) * 6);
                g.Box(hx, -3 - len, -3, hx, -3, -1, (hx & 1) == 0 ? hairDk : hairHi);
            }
            for (int sx = -1; sx <= 1; sx += 2)                          // side strands
                for (int hz = 1; hz <= 4; ++hz)
                {
                    // For H = 0.5, len is 8 and the strand hangs from y -11 to -2.
                    int len = 6 + (int)(H(sx, hz, 5) * 5);
                    g.Box(sx * 4, -3 - len, hz, sx * 4, -2, hz, hairDk);
                }
            g.Box(-3, -9, 7, -2, -2, 7, hairDk);                         // a lock over the face
            g.Set(-2, -10, 7, hairDk);

            // ---- arms: huge, soft forearms; hands slack and open ----
            for (int side = -1; side <= 1; side += 2)
            {
                // s + 1 is the elbow and s + 2 the hand, by the call order in the bone list.
                int s = side < 0 ? shoulderL : shoulderR;
                g = b[s];                                                // armpit joint
                g.Box(-1, -1, -1, 1, 1, 1, skin);
                g.Box(0, -7, 0, side, -1, 1, skin);
                g.Grime(0.08f, 5 + side);
                g = b[s + 1];                                            // the soft underside
                g.Box(-1, -1, -1, 1, 1, 1, skinHi);
                g.Box(0, -7, 0, side, -1, 1, skin);
                g.Tint(0, -7, 0, side, -6, 1, skinHi);
                g = b[s + 2];                                            // hand: a wide, open slap
                g.Box(-1, -3, 0, 1, 0, 1, skin);                        // a thick heel of a palm
                for (int fy = -1; fy <= 1; ++fy)                         // three stubby fingers, flattened
                {
                    g.Line(new Vector3(fy, -3, 1), new Vector3(fy * 2, -9, 2), 0, skin);
                    g.Set(fy * 2, -10, 2, nailDk);
                }
                g.Line(new Vector3(side * 2, -1, 1), new Vector3(side * 3, -4, 2), 0, skin); // the thumb
                // -- knees / weight distributed: thighs that barely meet --
                int hip = side < 0 ? hipL : hipR;
                g = b[hip];
                g.Box(-1, -7, -1, 1, 0, 1, skin);                       // thigh cylinder
                g.Grime(0.08f, 7 + side);
                // hip + 1 is the knee and hip + 2 the foot, by the same call order.
                g = b[hip + 1];
                g.Box(-1, -1, -1, 1, 1, 1, skinHi);
                g.Box(0, -6, -1, side, -1, 0, skin);                     // shin
                g = b[hip + 2];                                          // bare foot, flat, quite wide
                g.Box(-1, -1, -1, 1, 0, 1, skin);
                g.Box(-1, -1, 2, 1, -1, 3, skin);                       // the foot is longer than it is deep
                g.Set(-1, -1, 4, nailDk); g.Set(1, -1, 4, nailDk);       // toes
                g.Set(0, -1, 4, skinHi);                                 // big toe, lit like light
            }
        }

        protected override void AfterBake()
        {
            // his weight is spread, not placed — a long stride lift each step, but they plant (flat feet)
            legs = new[]
            {
                Leg(hipL, new Vector3(-2.2f, 0, 0), 0.00f, 1, 0, flatFoot: true),
                Leg(hipR, new Vector3( 2.2f, 0, 0), 0.50f, 1, 0, flatFoot: true),
            };
            // Only the left leg is scaled, so the two strides are uneven.
            legs[0].LiftScale = 0.45f;                              // the far leg barely leaves the ground
            legs[0].StrideScale = 0.8f;
            armL = Leg(shoulderL, Vector3.zero, 0, -1, 0, flatFoot: true);
            armR = Leg(shoulderR, Vector3.zero, 0, -1, 0, flatFoot: true);
        }

        public override void OnDeath(Enemy e)
        {
            // the heavy thud of a man who never meant to be anything
            Vector3 c = Player.Instance != null ? Player.Instance.Position : e.Position;
            // Comparing squared length against 18 * 18 avoids a square root. With no player, c is
            // the enemy's own position, the distance is zero, and the sound always plays.
            if ((e.Position - c).sqrMagnitude < 18 * 18) Sfx.Play(SfxId.Squelch, 0.25f, 1.2f, 0.15f);
        }

        public override void Vocalize(Enemy e, float volume)
            => Sfx.Play(SfxId.Shriek, volume * 0.6f, UnityEngine.Random.Range(1.7f, 2.1f), 0.08f);

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt;
            float t = i.Time + b.Seed;
            float vs = Rig.VoxelSize;
            // The death pose takes over completely. Returning here skips gait, gaze and attack
            // blending, so nothing from them mixes into the fall.
            if (i.Death >= 0) { Die(b, i.Death, dt, t); return; }

            // --- locomotion: a slow, heavy arch flex over jelly-plant steps ---
            Vector2 fv = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z);
            float vel = fv.magnitude;
            float gait = ProcAnim.SmoothRange(0.05f, 0.9f, vel);
            // The clamp floor of 0.6 is hit for any speed under 0.2, so he never cycles slower
            // than that. 1.5 is reached at speed 3.8.
            float cyc = Mathf.Clamp(0.55f + 0.25f * vel, 0.6f, 1.5f);
            AdvanceGait(b, cyc, dt);
            float cycRad = b.Phase * Mathf.PI * 2;

            // the lunge's wind-up lean makes him briefly take the fight to you
            float lunge = ProcAnim.SmoothRange(7f, 2.5f, i.Distance);
            float atk = i.Attack;
            // strike rises and falls over atk 0 to 0.4.
            float strike = atk >= 0 ? ProcAnim.Bump(Mathf.Clamp01(atk / 0.4f)) : 0;       // the lunge-step
            // land runs from atk 0.30 to 0.85, so it overlaps the last 0.1 of the strike and the
            // two blend instead of snapping.
            float land = atk >= 0 ? ProcAnim.Bump(Mathf.Clamp01((atk - 0.30f) / 0.55f)) : 0; // the recovery
            // -- getting up --
            float rise = 1 - i.Spawn;

            // Gait: a heavy arch — the chest flexes forward a beat after the pelvis twists the step through,
            // both halves of his sag lagging behind it.
            float heft = 0.14f + 0.04f * gait;
            // Only the positive half of the cosine counts, so the heel drop happens once per
            // cycle, not twice.
            float step = Mathf.Max(0, Mathf.Cos(cycRad)) * 0.035f * gait;  // the step's heel-drop
            float bob  = -Mathf.Abs(Mathf.Cos(cycRad)) * 0.02f * gait;     // given back at plant
            float sway = Mathf.Sin(cycRad) * 0.03f * gait;
            // At rest (gait 0) the pelvis still sinks by heft 0.14, plus up to 0.08 more during
            // land.
            Offset(b, pelvis, new Vector3(sway, -heft - step + bob - land * 0.08f, 0));
            float pelvVelX = Bank(b, 0.012f, 12f);
            Rot(b, pelvis, 4 + 4 * gait, Mathf.Cos(cycRad) * 7 * gait, -Mathf.Sin(cycRad) * 5 * gait + step * 120f + pelvVelX);
            // Slack chest compounding lazily; the longer lunge windup takes more of the charge off his weighting
            float follow = Mathf.Sin(t * 2.1f) * 2;
            // rise is 1 when spawning starts, adding -30 degrees so he begins folded and
            // straightens as Spawn goes to 1.
            float chestPitch = 11 + 6 * gait + follow - strike * 22 + land * 32 + b.HitPitch.Value * 0.6f + rise * -30;
            Rot(b, chest, chestPitch,
                -Mathf.Cos(cycRad) * 10 * gait, Mathf.Sin(cycRad) * 6 * gait + b.HitRoll.Value * 0.5f + ProcAnim.Wobble(t * 0.7f, 1) * 4);

            // Twitches are cut by up to 60% as lunge reaches 1.
            Vector3 twitch = Twitch(b, 0, dt, t, 40f, 28f, 0.35f, 1.8f) * (1 - lunge * 0.6f);
            Vector2 look = LookAngles(b[head], i.Target + Vector3.up * 0.5f);
            // Gaze weight fades in as the target closes from 14 to 5 and is off while getting up.
            float look6 = ProcAnim.SmoothRange(14f, 5f, i.Distance) * (1 - rise);
            float yaw = Mathf.Clamp(look.x, -60, 60) * look6 + twitch.y;
            // Subtracting a share of chestPitch cancels part of the chest's lean, so the head
            // keeps aiming at the target while the chest pitches.
            float pitch = Mathf.Clamp(look.y, -40f, 30f) * look6 + twitch.x - chestPitch * 0.35f * look6 - rise * 35;
            float roll = Mathf.Lerp(24f, 8f, lunge) + twitch.z + b.HitRoll.Value * 0.4f;
            Rot(b, head, pitch + b.HitPitch.Value * 0.5f, yaw, roll);
            // mouth: shut between bites, wrenching open for the attack and gasping at the lean
            float jaw_ = 5 + Mathf.Sin(t * 13) * 1.5f + lunge * 16 + land * 48 + strike * 20 + rise * 30;
            Rot(b, jaw, jaw_, 0, 0);
            Offset(b, jaw, new Vector3(0, -(lunge * 0.5f + land) * vs, 0));
            // The hair springs are driven by velocity and head motion, so the hair lags instead of
            // following the head rigidly.
            float hair3 = b.S1.Step(-vel * 7f - b.HitPitch.Value * 0.3f, 2.2f, 0.4f, dt);
            float hair6 = b.S0.Step(-twitch.z * 0.6f - roll * 0.3f, 2.6f, 0.35f, dt);
            // hair3 - pitch * 0.4 swings the hair against the head's pitch.
            Rot(b, hair, hair3 - pitch * 0.4f, 0, hair6);

            // Gait: slow strides; the searching foot comes down a ten-count, the stressed one catches up fast
            StepLegs(b, legs, 0.6f, cyc, 0.14f, gait, 0.42f, 0f);

            // --- arms: swing at the gait's off phase, up and out in the lunge ---
            for (int side = -1; side <= 1; side += 2)
            {
                LegSpec arm = side < 0 ? armL : armR;
                // Each arm swings at the pelvis pace but out of step — a 22°-under-his-weight heave
                float swing = Mathf.Sin(cycRad + (side < 0 ? Mathf.PI : 0)) * 22 * gait;
                float restSlack = -(chestPitch + 10) * 0.9f + 12; // dropped clean parallel to the pitch he can hide in
                // wind drops to zero as land reaches 1, so the tray pose gives way after the
                // strike.
                float wind = lunge * (1 - land); // gone once he has spent the fly-in on the strike itself
                float want = Mathf.Lerp(restSlack + swing,
                    -85 + Mathf.Sin(t * 3 + side) * 8,             // carried wide, like a tray
                    wind);
                // The Lerps run in sequence, so each later one overrides the earlier result by its
                // own weight. rise is applied last, so the getting-up pose wins over any attack
                // pose.
                want = Mathf.Lerp(want, -170, strike);             // cocked clear back for the slam
                want = Mathf.Lerp(want, -30, land);                // and flung forward with it
                want = Mathf.Lerp(want, -165 + Mathf.Sin(t * 9 + side * 2) * 25, rise); // and flung up on the way out
                float outward = side * (6 + wind * -4 + strike * 12); // pulled clear of his sides for the swing
                b[arm.Upper].localRotation = Quaternion.Euler(want, 0, outward);
                // The elbow bend is multiplied by (1 - land), which straightens the forearm fully
                // at the height of the landing.
                b[arm.Lower].localRotation = Quaternion.Euler(-(14 + lunge * 8 + Mathf.Sin(t * 1.7f + side) * 4) * (1 - land), 0, 0);
                b[arm.End].localRotation = Quaternion.Euler(-10 - lunge * 20, 0, side * 8); // flat and drooping, hands leading
            }
        }

        // Death: a slow, heavy fold over onto one side.
        void Die(MonsterBody b, float d, float dt, float t)
        {
            // fall completes by d = 0.45. tip starts at 0.3 and completes at 0.85, so the tip-over
            // begins before the sag ends.
            float fall = ProcAnim.Smooth01(d / 0.45f);
            float tip = ProcAnim.Smooth01((d - 0.3f) / 0.55f);
            // Any DeathDir.z at or below 0.3, including zero, folds to the -1 side.
            float side = b.DeathDir.z > 0.3f ? 1 : -1;
            // The kick starts at d 0.85, when tip has finished. It is a sine decaying by exp(-8 *
            // (d - 0.85)), so about 0.1 s later it is under half strength.
            float kick = d > 0.85f ? Mathf.Sin((d - 0.85f) * 18) * 4 * Mathf.Exp(-(d - 0.85f) * 8) : 0;
            Offset(b, pelvis, new Vector3(0, -fall * 0.5f, 0));
            Rot(b, root, side * (tip * 82 + kick), 0, b.DeathDir.x * tip * 12);
            Rot(b, pelvis, 10 + fall * 15, 0, 0);
            Rot(b, chest, 20 + fall * 25 * side, 0, Mathf.Sin(t * 30) * 6 * (1 - fall));
            // This head shake decays from the moment of death, and is mostly gone by d of about 1.
            Rot(b, head, 30 * side * fall, 0, 35 + Mathf.Sin(d * 40) * 10 * Mathf.Exp(-d * 3));
            Rot(b, jaw, 55 * fall, 0, 0);
            Rot(b, hair, -tip * 40 * side, 0, 0);
            float spread = fall * 0.32f;
            // Both feet stay at their rest point on the sole height and slide back by up to 0.32
            // as fall completes.
            Reach(b, legs[0], legs[0].Neutral + new Vector3(0, legs[0].Sole + spread * 0.2f, -spread));
            Reach(b, legs[1], legs[1].Neutral + new Vector3(0, legs[1].Sole + spread * 0.2f, -spread));
            for (int side2 = -1; side2 <= 1; side2 += 2)
            {
                LegSpec arm = side2 < 0 ? armL : armR;
                // This uses side, the fall direction, for the pitch target. side2, the arm's own
                // side, is used only for the outward roll.
                b[arm.Upper].localRotation = Quaternion.Euler(Mathf.Lerp(-20, -160 * side, tip), 0,
                    side2 * (10 + tip * 30));
                b[arm.Lower].localRotation = Quaternion.Euler(-20 * (1 - tip), 0, 0);
            }
        }
    }
}
