/*
 * Defines a voxel walker monster with two mouthed crowns on its chest, each ringed by five petals.
 * Build creates the bone tree and paints every bone's voxel grid, and it stores the bone indices
 * that AfterBake and the animation code read later. AfterBake turns the hip and shoulder bones
 * into limb specs. Each frame Animate either hands off to Die or layers gait, attack curves, crown
 * aiming and petal snapping over the stored bones. The sound hooks play effects on attack, death
 * and idle calls.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>Split Bloomjaw - a two-legged, two-armed walker whose chest
    /// splits into two crowns, each ringed by five snapping petals. During
    /// an attack the two mouths lunge one after the other.</summary>
    public sealed class SplitBloomjaw : MonsterSpecies
    {
        int root;

        int pelvis;

        int chest;

        int shoulderL;

        int shoulderR;

        int[] crown = new int[2];

        /// <summary>
        /// Index of each crown's first petal bone. The other petals are reached as petal0[s] + q,
        /// so all five must be created back to back.
        /// </summary>
        int[] petal0 = new int[2];

        const int Petals = 5;

        LegSpec[] legs;

        LegSpec armL,
            armR;

        public SplitBloomjaw()
        {
            Radius = .55f;
            HalfHeight = 1.05f;
            AttackRange = 1.6f;
            AttackDuration = 1f;
            AttackCooldown = 1.5f;
            Lunge = 2f;
            DeathDuration = 1.3f;
            SpawnDuration = 1f;
            BloodColor = new Color(.4f, .04f, .05f);
        }

        protected override RigBuilder MakeBuilder()
        {
            return new RigBuilder(.07f);
        }

        protected override float GlowStrength
        {
            get
            {
                return 2.4f;
            }
        }

        protected override void Build(RigBuilder b)
        {
            Color g = Hex(0x5C4E50), g2 = Hex(0x8C7C7E), g3 = Hex(0x6A2828);
            Color r = Hex(0x6E2A2E), rd = Hex(0x4E1A1E);
            Color b2 = Hex(0xA69696), b3 = Hex(0xD6D0BE);
            Color gland = Hex(0xD6D0BE), gl = Hex(0xDED2B4), g0 = Hex(0x8C1C20);
            Color ink = b.Glow(Hex(0x4A0604)), leer = b.Glow(Hex(0x6A0E0A));
            root = b.Bone("Root", -1, Vector3.zero, Vector3.zero);
            pelvis = b.Bone("Pelvis", root, new Vector3(0f, 15, 0), Vector3.zero);
            chest = b.Bone("Chest", pelvis, new Vector3(0f, 5, 0), Vector3.zero);
            for (int s = 0; s < 2; s++)
            {
                // sd is -1 for the left crown and +1 for the right, and it mirrors the x offset,
                // yaw and roll.
                float sd = s == 0 ? -1f : 1f;
                crown[s] = b.Bone(s == 0 ? "CrownL" : "CrownR", chest,
                    new Vector3(sd * 2.5f, 8, 2), new Vector3(-10, sd * 28f, -sd * 22f));
                petal0[s] = -1;
                for (int j = 0; j < Petals; j++)
                {
                    // Spreads the petals evenly starting from the top: 90, 162, 234, 306 and 378
                    // degrees. For j = 1, ra is about (-0.95, 0.31, 0), so the petal sits near
                    // (-1.9, 1.6, 3) with a roll of 72 degrees facing outward.
                    float a = 90f + j * 360f / Petals;
                    Vector3 ra = new Vector3(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad), 0f);
                    int f = b.Bone("Petal" + s + j, crown[s], ra * 2f + new Vector3(0, 1f, 3), new Vector3(0f, 0f, a - 90f));
                    if (petal0[s] < 0) petal0[s] = f;
                }
            }
            shoulderL = b.Bone("ShoulderL", chest, new Vector3(-5, 6, 0), Vector3.zero);
            b.Bone("ElbowL", shoulderL, new Vector3(0f, -10, 0), Vector3.zero);
            // The hand's parent is shoulderL + 1, the elbow. This and the later sh + 1 and sh + 2
            // lookups depend on these Bone calls staying in this order.
            b.Bone("HandL", shoulderL + 1, new Vector3(0f, -9, 0), Vector3.zero);
            shoulderR = b.Bone("ShoulderR", chest, new Vector3(5, 6, 0), Vector3.zero);
            b.Bone("ElbowR", shoulderR, new Vector3(0f, -10, 0), Vector3.zero);
            b.Bone("HandR", shoulderR + 1, new Vector3(0f, -9, 0), Vector3.zero);
            int lHip = b.Bone("HipL", pelvis, new Vector3(-3, -1, 0), Vector3.zero);
            b.Bone("KneeL", lHip, new Vector3(0f, -7, 0), Vector3.zero);
            b.Bone("FootL", lHip + 1, new Vector3(0f, -6, 0), Vector3.zero);
            int rHip = b.Bone("HipR", pelvis, new Vector3(3, -1, 0), Vector3.zero);
            b.Bone("KneeR", rHip, new Vector3(0f, -7, 0), Vector3.zero);
            b.Bone("FootR", rHip + 1, new Vector3(0f, -6, 0), Vector3.zero);
            VoxelGrid pel = b[pelvis];
            pel.Box(-3, -2, -2, 3, 1, 2, g2); pel.Tint(-2, -2, 1, 2, -1, 2, g);
            VoxelArt.Mottle(pel, g3, 2.5f, .68f, 351); pel.Grime(.1f, 351);
            VoxelGrid ch = b[chest];
            ch.Ellipsoid(0, 3, 0, 3.8f, 4.5f, 2.6f, g2);
            ch.Box(-5, 5, -1, 5, 7, 1, g2);
            // With i = 1, 3, 5 this paints alternating rows on the chest front: gland colour at y
            // 1, 3, 5 and g at y 2, 4, 6.
            for (int i = 1; i <= 5; i += 2)
            {
                ch.TintM(1, i, 2, 3, i, 3, gland); ch.TintM(1, i + 1, 2, 3, i + 1, 3, g);
            }
            // Despite its name, z drives the y coordinate here, giving five voxels at y 0, 2, 4,
            // 6, 8 in the plane z = -3.
            for (int z = 0; z <= 8; z += 2)
            {
                ch.Set(0, z, -3, Hex(0xA99F8A));
            }
            ch.Line(new Vector3(0, 7f, 0), new Vector3(0, 9, 1f), 1.6f, g2);
            VoxelArt.Mottle(ch, g3, 2.5f, .66f, 352); VoxelArt.Mottle(ch, b2, 3, .72f, 353); ch.Grime(.1f, 354);
            for (int s = 0; s < 2; s++)
            {
                VoxelGrid cr = b[crown[s]];
                cr.Line(new Vector3(0, -2, -1), new Vector3(0, 1, 1), 1.3f, g2, -1f);
                cr.Ellipsoid(0, 1f, 2f, 2.4f, 2.4f, 2f, g);
                cr.Box(-1, 0, 4, 1, 2, 4, ink);
                cr.Set(0, 1, 4, leer);
                // Rings the mouth with eight rounded points of radius 2 at z = 4. For j = 1 (45
                // degrees), 1.41 rounds to 1, which gives the voxel (1, 2, 4).
                for (int j = 0; j < 8; j++)
                {
                    float a = j * Mathf.PI * 2 / 8;
                    cr.Set(Mathf.RoundToInt(Mathf.Cos(a) * 2f), 1 + Mathf.RoundToInt(Mathf.Sin(a) * 2f), 4, gl);
                }
                cr.Grime(.08f, 355 + s);
                for (int q = 0; q < Petals; q++)
                {
                    VoxelGrid pg = b[petal0[s] + q];
                    for (int z = 0; z <= 7; z++)
                    {
                        // Half-width narrows along the petal: 2 for z 0 to 2 (five wide), 1 for z
                        // 3 to 4, and 0 for z 5 to 7, which tapers the petal to a one-voxel strip.
                        int hw = z < 3 ? 2 : z < 5 ? 1 : 0;
                        for (int x = -hw; x <= hw; x++)
                        {
                            pg.Set(x, 1, z, x == -hw || x == hw ? rd : r);
                            pg.Set(x, 0, z, g0);
                        }
                        // Teeth hang at y = -1 on z 1, 3 and 5. The step Max(1, hw) places them at
                        // x -2, 0, 2 when hw is 2, at -1, 0, 1 when hw is 1, and only at 0 when hw
                        // is 0, because the loop would never advance with a step of 0.
                        if (z % 2 == 1 && z < 7)
                        {
                            for (int x = -hw; x <= hw; x += Mathf.Max(1, hw)) pg.Set(x, -1, z, gl);
                        }
                    }
                    pg.Set(0, 0, 8, rd);
                }
            }
            // l is -1 for the left limbs and +1 for the right. It picks the bones and offsets the
            // noise seeds so the two sides differ.
            for (int l = -1; l <= 1; l += 2)
            {
                int sh = l < 0 ? shoulderL : shoulderR;
                VoxelGrid up = b[sh];
                up.Line(Vector3.zero, new Vector3(0f, -10, 0), 1.2f, g2, .9f);
                VoxelArt.Mottle(up, g3, 2.5f, .7f, 357 + l);
                up.Grime(.1f, 359 + l);
                VoxelGrid lo = b[sh + 1];
                lo.Line(Vector3.zero, new Vector3(0f, -9, 0), 1f, g2, .7f);
                lo.Tint(-1, -9, -1, 1, -7, 1, g);
                VoxelGrid hd = b[sh + 2];
                hd.Box(-1, -2, -1, 1, 0, 1, g);
                // Four fingers with fj at -1.5, -0.5, 0.5 and 1.5. Mathf.Round sends halves to the
                // even number, so the roots land at x -2, 0, 0, 2. The knuckles at fj * 1.8 round
                // to -3, -1, 1, 3, which means the two middle fingers share a root and splay
                // apart.
                for (int j = -1; j <= 2; j++)
                {
                    float fj = j - .5f;
                    hd.Line(new Vector3(Mathf.Round(fj), -2f, 0f), new Vector3(Mathf.Round(fj * 1.8f), -5f, 2f), 0f, g);
                    hd.Line(new Vector3(Mathf.Round(fj * 1.8f), -5f, 2f), new Vector3(Mathf.Round(fj * 2.2f), -9f, 3f), 0f, b3);
                }
                int lg = l < 0 ? lHip : rHip;
                VoxelGrid lu = b[lg];
                lu.Line(Vector3.zero, new Vector3(0f, -7, 0), 1.5f, g2, 1.1f);
                VoxelArt.Mottle(lu, g3, 2.5f, .7f, 361 + l);
                lu.Grime(.1f, 363 + l);
                VoxelGrid ld = b[lg + 1];
                ld.Line(Vector3.zero, new Vector3(0f, -6, 0), 1.1f, g2, .8f);
                VoxelGrid fh = b[lg + 2];
                fh.Box(-1, -1, -1, 1, 0, 1, g);
                for (int x = -1; x <= 1; x++)
                {
                    // Three toe claws at x -1, 0, 1, each angled outward by x * .4.
                    VoxelArt.Claw(fh, new Vector3(x, -.5f, 1), new Vector3(x * .4f, 0, 1), 3f, .35f, b3);
                }
            }
        }

        protected override void AfterBake()
        {
            // The legs are found by bone name, while the arms reuse the shoulder indices stored in
            // Build. Only the legs are passed to StepLegs; Animate and Die pose the arm bones by
            // hand.
            legs = new[] { Leg(Rig.Find("HipL"), new Vector3(-3.6f, 0, 0), 0f, 1f, 0, true), Leg(Rig.Find("HipR"), new Vector3(3.6f, 0, 0), .5f, 1f, 0, true) };
            armL = Leg(shoulderL, Vector3.zero, 0, -1f, 0, true);
            armR = Leg(shoulderR, Vector3.zero, 0, -1f, 0, true);
        }

        public override void OnAttack(Enemy e)
        {
            // 225 is 15 squared, so the shriek plays only when the player is within 15 units.
            // Comparing squared distances avoids a square root.
            if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 225f)
                Sfx.Play(SfxId.Shriek, .35f, UnityEngine.Random.Range(.7f, .85f), .06f);
        }

        public override void OnDeath(Enemy e)
        {
            Sfx.Play(SfxId.Squelch, .35f, .7f, .1f);
        }

        public override void Vocalize(Enemy e, float volume)
        {
            Sfx.Play(SfxId.Growl, volume, UnityEngine.Random.Range(1.0f, 1.2f), .05f);
            Sfx.Play(SfxId.Squelch, volume * .6f, .6f, .1f);
        }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt, t = i.Time + b.Seed;
            // A non-negative Death value hands the whole pose to Die and skips gait and attack.
            if (i.Death >= 0f)
            {
                Die(b, i.Death, t);
                return;
            }
            float spd = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            float moveA = ProcAnim.SmoothRange(.05f, 1f, spd);
            // An idle walker (spd 0) gets .8, which is clamped up to .9. A speed of 2 gives 1.2,
            // and any speed of 4.5 or more caps at 1.7.
            float cadence = Mathf.Clamp(.8f + .2f * spd, .9f, 1.7f);
            AdvanceGait(b, cadence, dt);
            float phase = b.Phase * ProcAnim.Tau;
            // Three bumps over overlapping windows of Attack: the crouch over 0 to .35, the left
            // mouth over .15 to .5 and the right mouth over .6 to .95. This makes the two mouths
            // lunge in turn.
            float atkC = i.Attack >= 0f ? ProcAnim.Bump(Mathf.Clamp01(i.Attack / .35f)) : 0f;
            float atkP = i.Attack >= 0f ? ProcAnim.Bump(Mathf.Clamp01((i.Attack - .15f) / .35f)) : 0f;
            float atkR = i.Attack >= 0f ? ProcAnim.Bump(Mathf.Clamp01((i.Attack - .6f) / .35f)) : 0f;
            float heist = Mathf.Max(atkP, atkR);
            // spawn starts at 1 and falls to 0 as Spawn rises. While it is high it tips the chest
            // back 25 degrees, forces both mouths open and raises the arms.
            float spawn = 1f - i.Spawn;
            float bob = .18f + atkC * .1f - heist * .06f;
            float sway = -Mathf.Abs(Mathf.Cos(phase)) * .03f * moveA;
            Offset(b, pelvis, new Vector3(Mathf.Sin(phase) * .03f * moveA, -bob + sway, heist * .1f));
            Rot(b, pelvis, 16f + atkC * 8f + heist * 10f,
                Mathf.Cos(phase) * 8f * moveA + (atkP - atkR) * 12f, Bank(b, .01f, 14f));
            float pitch = 18f + 6f * moveA + atkC * 10f + heist * 20f
                          + Mathf.Sin(t * 1.7f) * 2f + b.HitPitch.Value * .6f - spawn * 25f;
            Rot(b, chest, pitch, -Mathf.Cos(phase) * 10f * moveA + (atkP - atkR) * 15f,
                Mathf.Sin(phase) * 5f * moveA + b.HitRoll.Value * .5f);
            // The bounds are in the opposite order to the moveA call, so engagement grows as
            // Distance closes from 11 toward 4.
            float engaged = ProcAnim.SmoothRange(11f, 4f, i.Distance);
            // Only negative HitPitch counts. At -60 the value is .5, which blunts how far the
            // petals can close.
            float mouthOpen = Mathf.Clamp01(-b.HitPitch.Value / 120f);
            for (int s = 0; s < 2; s++)
            {
                float gape = s == 0 ? atkP : atkR;
                // The right crown wants only 80 percent of the left's engagement. Each crown also
                // takes its own lunge, 60 percent of the crouch, and spawn as a floor.
                float want = Mathf.Max(engaged * (s == 0 ? 1f : .8f), Mathf.Max(gape, atkC * .6f));
                want = Mathf.Max(want, spawn);
                // Separate springs with different settings keep the two crowns from moving in
                // lockstep. The clamp still lets them overshoot slightly, from -.2 to 1.25.
                float act = s == 0 ? b.S0.Step(want, 2.2f, .45f, dt) : b.S1.Step(want, 1.9f, .4f, dt);
                act = Mathf.Clamp(act, -.2f, 1.25f);
                Vector2 aim = LookAngles(b[crown[s]], i.Target + Vector3.up * .4f);
                RotBind(b, crown[s],
                    Mathf.Clamp(aim.y, -35f, 30f) * .6f - pitch * .3f - gape * 15f + Mathf.Sin(t * (2.3f + s)) * 4f,
                    Mathf.Clamp(aim.x, -40f, 40f) * .5f,
                    Mathf.Sin(t * (1.1f + s * .4f) + s) * 8f);
                for (int q = 0; q < Petals; q++)
                {
                    float flutter = Mathf.Sin(t * (11f + q * 1.7f + s * 3f) + q * 2f) * (2f + 12f * act);
                    float sideFlap = Mathf.Sin(t * 1.4f + q + s) * 4f * (1f - act);
                    RotBind(b, petal0[s] + q,
                        Mathf.LerpUnclamped(14f, -110f, act * (1f - mouthOpen * .8f)) + flutter + sideFlap, 0, 0);
                }
            }
            StepLegs(b, legs, .6f, cadence, .15f, moveA, .45f, 0f);
            for (int e = -1; e <= 1; e += 2)
            {
                LegSpec arm = e < 0 ? armL : armR;
                float lunge = e < 0 ? atkP : atkR;
                // Adding pi to the right arm's phase swings it opposite the left.
                float swing = Mathf.Sin(phase + (e < 0 ? 0f : Mathf.PI)) * 12f * moveA;
                // Each arm drops with its own mouth's lunge, so the left arm follows atkP and the
                // right arm follows atkR.
                float shU = -40f - pitch * .5f + swing - atkC * 35f - lunge * 40f + spawn * -100f;
                float shV = e * (34f + atkC * 25f - lunge * 50f + Mathf.Sin(t * 1.1f + e) * 4f);
                b[arm.Upper].localRotation = Quaternion.Euler(shU, e * -10f, shV);
                b[arm.Lower].localRotation = Quaternion.Euler(-(30f + atkC * 30f - lunge * 25f), 0, 0);
                b[arm.End].localRotation = Quaternion.Euler(-15f - lunge * 25f, 0, e * (10f + Mathf.Sin(t * 6f + e) * 6f));
            }
        }

        void Die(MonsterBody b, float d, float t)
        {
            // The twitch peaks early in the first .3 of d. The fall eases in from d = .2 to d =
            // .8, so the two overlap briefly.
            float tw = ProcAnim.Bump(Mathf.Clamp01(d / .3f));
            float fall = ProcAnim.Smooth01((d - .2f) / .6f);
            // The body topples 84 degrees. The side is positive only when DeathDir.z exceeds .3
            // and negative otherwise, including for small forward values.
            float side = b.DeathDir.z > .3f ? 1f : -1f;
            Rot(b, root, side * fall * 84f, 0, b.DeathDir.x * 10f * fall);
            Offset(b, pelvis, new Vector3(0, -.25f * fall, 0));
            Rot(b, chest, -tw * 25f + fall * 10f, 0, Mathf.Sin(t * 25f) * 5f * (1f - fall));
            for (int s = 0; s < 2; s++)
            {
                RotBind(b, crown[s], -30f * tw - 20f * fall, 0, (s == 0 ? -1f : 1f) * 20f * fall);
                for (int q = 0; q < Petals; q++)
                {
                    // The petals clamp shut at -120 degrees, with a shiver that decays by
                    // exp(-2d), down to roughly 13.5 percent (about 2 degrees) by d = 1.
                    RotBind(b, petal0[s] + q,
                        -120f + Mathf.Sin(t * 20f + q + s) * 15f * Mathf.Exp(-d * 2f), 0, 0);
                }
            }
            // The feet stay planted at their neutral spot, sliding slightly forward and back as
            // the body falls.
            Reach(b, legs[0], legs[0].Neutral + new Vector3(0, legs[0].Sole, .15f * fall), null);
            Reach(b, legs[1], legs[1].Neutral + new Vector3(0, legs[1].Sole, -.1f * fall), null);
            for (int e = -1; e <= 1; e += 2)
            {
                LegSpec arm = e < 0 ? armL : armR;
                b[arm.Upper].localRotation = Quaternion.Euler(-60f + fall * -60f * side, 0, e * (40f + fall * 40f));
                b[arm.Lower].localRotation = Quaternion.Euler(-30f * (1f - fall), 0, 0);
            }
        }
    }
}
