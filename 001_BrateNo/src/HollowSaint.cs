/*
 * Builds and animates one voxel monster species. Build adds a bone hierarchy to the RigBuilder,
 * paints voxel shapes onto each bone, and keeps the bone indices in fields. AfterBake looks up the
 * hip and shoulder bones by name to make limb specs. Animate then poses those bones each frame
 * from MonsterInput, and hands off to Die once a death time is present. So Build must run before
 * AfterBake, and both must run before Animate. The attack, death and vocal hooks only play sounds.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A walking voxel figure with a caged chest and an open cavity at the
    /// breastbone. Four cords hang from the chest, each tipping an organ
    /// that pulses and carries a cyan glow. The attack swings the cords and
    /// raises the arms at the target; on death the cords whip slack as the
    /// body tilts and falls forward.
    /// </summary>
    public sealed class HollowSaint : MonsterSpecies
    {
        /// <summary>
        /// Bone indices returned by the builder in Build. Animate and Die pose bones through them.
        /// </summary>
        int root, pelvis, chest, head;
        /// <summary>
        /// Set in AfterBake from the two hip bones. Die reads legs[0] and legs[1] directly, so it
        /// relies on this array holding those two entries.
        /// </summary>
        LegSpec[] legs;
        LegSpec armL, armR;
        /// <summary>
        /// Parallel arrays: cord[i] is the bone hung from the chest at anchor[i], and orb[i] is its
        /// child at the cord tip, offset by drop[i].
        /// </summary>
        readonly int[] cord = new int[4];
        readonly int[] orb = new int[4];

        public HollowSaint()
        {
            Radius = 0.6f; HalfHeight = 1.35f; AttackRange = 1.5f;
            AttackDuration = 1.1f; AttackCooldown = 2.4f; Lunge = 1.1f;
            DeathDuration = 1.6f; SinkDuration = 1.0f; SpawnDuration = 1.3f;
            BloodColor = new Color(0.35f, 0.08f, 0.1f);
        }

        protected override RigBuilder MakeBuilder() => new RigBuilder(0.07f);
        protected override float GlowStrength => 2.8f;

        protected override void Build(RigBuilder b)
        {
            Color bonC = Hex(0x2A2224);   // body bone
            Color charC = Hex(0x181213);   // charred
            Color boneL = Hex(0x5A1A20);   // cavity lining
            Color skin = Hex(0xD6D0BE);    // clean bone
            Color pale = Hex(0xA99F8B);    // worn bone
            Color meat = Hex(0x3C3234);    // cord tissue
            Color meatL = Hex(0x5A3A48);   // orb core
            Color organD = Hex(0x3E2632);  // orb surface
            Color organL = Hex(0x74505E);  // orb highlight
            Color chestL = Hex(0x7A2A2E);  // chest highlight
            Color wet = Hex(0x3A0C12);     // seep
            Color clawC = Hex(0xCFC7B0);   // claws
            Color glowL = b.Glow(Hex(0x7FE0F0));
            Color glowD = b.Glow(Hex(0x2AA0B8));

            root = b.Bone("Root", -1, Vector3.zero);
            pelvis = b.Bone("Pelvis", root, new Vector3(0f, 19f, 0f));
            chest = b.Bone("Chest", pelvis, new Vector3(0f, 3f, 0f));
            head = b.Bone("Head", chest, new Vector3(0f, 13f, 1f));
            // sl + 1 and sl + 2 are used below as the elbow and hand. The shoulder, elbow and hand
            // calls must therefore stay consecutive, or parents and painting will hit the wrong
            // bones. The same holds for sr, hl and hr.
            int sl = b.Bone("ShoulderL", chest, new Vector3(-5f, 11f, 0f));
            b.Bone("ElbowL", sl, new Vector3(0f, -9f, 0f));
            b.Bone("HandL", sl + 1, new Vector3(0f, -9f, 0f));
            int sr = b.Bone("ShoulderR", chest, new Vector3(5f, 11f, 0f));
            b.Bone("ElbowR", sr, new Vector3(0f, -9f, 0f));
            b.Bone("HandR", sr + 1, new Vector3(0f, -9f, 0f));
            int hl = b.Bone("HipL", pelvis, new Vector3(-3f, -1f, 0f));
            b.Bone("KneeL", hl, new Vector3(0f, -9f, 0f));
            b.Bone("FootL", hl + 1, new Vector3(0f, -9f, 0f));
            int hr = b.Bone("HipR", pelvis, new Vector3(3f, -1f, 0f));
            b.Bone("KneeR", hr, new Vector3(0f, -9f, 0f));
            b.Bone("FootR", hr + 1, new Vector3(0f, -9f, 0f));

            // Four cords hang from the sternum; each tip is a host.
            var anchor = new Vector3[4] {
                new Vector3(-4f, 8f, 0f), new Vector3(4f, 8f, 0f),
                new Vector3(-3.5f, 2f, 1f), new Vector3(3.5f, 2f, 1f)
            };
            // drop is reused in the painting loop to draw each cord along the same vector that
            // places its organ, so the cord ends where the organ sits.
            var drop = new Vector3[4] {
                new Vector3(-9f, 4f, -1f), new Vector3(9f, 4f, -1f),
                new Vector3(-10f, -2f, 1f), new Vector3(10f, -2f, 1f)
            };
            for (int i = 0; i < 4; i++)
            {
                cord[i] = b.Bone("Cord" + i, chest, anchor[i]);
                orb[i] = b.Bone("Organ" + i, cord[i], drop[i]);
            }

            var v = b[pelvis];
            v.Box(-3, -2, -2, 3, 1, 2, bonC);
            v.Box(-3, -1, -1, 3, 0, 1, pale);
            VoxelArt.Drips(v, -3, 3, -2, 2, 0, -3, 1, 6, wet, charC, 271, 0.5f);
            v.Grime(0.10f, 271);

            v = b[chest];
            // Pectoral, cage ribs around it, a spine behind, and the
            // open cavity at the breastbone.
            v.Ellipsoid(0f, 5f, 0f, 4.4f, 6.0f, 3.0f, bonC);
            v.Box(-6, 10, -1, 6, 11, 1, bonC);
            v.Ellipsoid(0f, 5f, 0.5f, 3.2f, 5.2f, 2.2f, wet);
            // Cuts the cavity through the front of the chest, spanning x -2..2, y 0..10 and z
            // 2..4. The lining and highlight boxes at z = 1 then close its back wall.
            v.EraseBox(-2, 0, 2, 2, 10, 4);
            v.Box(-2, 0, 1, 2, 10, 1, boneL);
            v.Box(-1, 2, 1, 1, 7, 1, chestL);
            // Ribs are placed at heights 2, 4, 6 and 8, one arc per side (s = -1 and 1). Rows 4
            // and 8 use the worn colour and rows 2 and 6 the clean one.
            for (int r = 2; r <= 9; r += 2)
            {
                for (int s = -1; s <= 1; s += 2)
                    VoxelArt.Arc(v, new Vector3(0f, r, 0f), new Vector3(s, 0f, 0f), Vector3.forward,
                        4.4f, 3.0f, -60f, 70f, 0.35f, (r % 4 == 0) ? pale : skin);
            }
            v.Box(0, 0, -3, 0, 10, -3, pale);
            VoxelArt.Drips(v, -2, 2, 1, 2, 2, -1, 1, 5, wet, boneL, 272, 0.6f);
            v.Grime(0.08f, 273);

            v = b[head];
            // Neck, skull, jaw and crown.
            v.Line(new Vector3(0f, -3f, -1f), new Vector3(0f, 0f, 0f), 1f, charC);
            v.Ellipsoid(0f, 3f, 0.5f, 2.4f, 4.0f, 2.6f, skin);
            v.Ellipsoid(0f, 0f, 1.5f, 1.4f, 1.6f, 1.6f, skin);
            v.Ellipsoid(0f, 6f, -1f, 2.0f, 1.5f, 2.0f, pale);
            for (int s = -1; s <= 1; s += 2) v.Set(s, 3, 3, pale);
            v.Grime(0.05f, 274);

            for (int i = 0; i < 4; i++)
            {
                v = b[cord[i]];
                var d = drop[i];
                v.Line(Vector3.zero, d, 0.4f, charC);
                // Four beads are placed at fractions k/5 along the cord. For drop (-9, 4, -1), k =
                // 1 sits at (-1.8, 0.8, -0.2). Even k use organD and odd k use meat.
                for (int k = 1; k < 5; k++)
                {
                    v.Ellipsoid(d.x * k / 5f, d.y * k / 5f, d.z * k / 5f, 0.8f, 0.8f, 0.8f,
                        (k % 2 == 0) ? organD : meat);
                }

                v = b[orb[i]];
                v.Ellipsoid(0, 0, 0, 2.6f, 2.4f, 2.4f, meatL);
                for (int k = 0; k < 5; k++)
                {
                    // Each of five lumps takes an angle from VoxelArt.Hash of its index, the cord
                    // number and a fixed salt. It sits on an ellipse of 1.8 by 1.6 around the
                    // core.
                    float a = VoxelArt.Hash(k, i, 275) * Mathf.PI * 2f;
                    v.Ellipsoid(Mathf.Cos(a) * 1.8f, Mathf.Sin(a) * 1.6f,
                        (VoxelArt.Hash(k, i, 276) - 0.5f) * 2f, 1.2f, 1.2f, 1.2f,
                        (k % 2 == 0) ? organL : organD);
                }
                // The glow colours were passed through b.Glow earlier. This plate and the two
                // centre voxels at z 2 and 3 form the organ's front face.
                v.Box(-1, -1, 2, 1, 1, 2, glowD);
                v.Set(0, 0, 3, glowL); v.Set(0, 0, 2, glowL);
                VoxelArt.Drips(v, -2, 2, -2, 2, 0, -3, 1, 4, organD, wet, 277 + i, 0.55f);
                v.Grime(0.08f, 281 + i);
            }

            for (int side = -1; side <= 1; side += 2)
            {
                // up, up + 1 and up + 2 are taken as shoulder, elbow and hand, which relies on the
                // consecutive indices made when the bones were added.
                int up = side < 0 ? sl : sr;
                v = b[up];
                v.Ellipsoid(0, 0, 0, 1.8f, 1.6f, 1.6f, pale);
                v.Line(Vector3.zero, new Vector3(0f, -9f, 0f), 1.0f, bonC, 0.8f);
                v.Line(new Vector3(0f, -1f, 1), new Vector3(0f, -8f, 1), 0f, pale);
                v = b[up + 1];
                v.Ellipsoid(0, 0, 0, 1.2f, 1.2f, 1.2f, skin);
                v.Line(Vector3.zero, new Vector3(0f, -9f, 0f), 0.8f, bonC, 0.6f);
                v = b[up + 2];
                v.Box(-1, -2, 0, 1, 0, 1, charC);
                for (int c = -1; c <= 1; c++)
                {
                    v.Line(new Vector3(c, -2, 1), new Vector3(c * 1.4f, -6, 2), 0f, charC);
                    VoxelArt.Claw(v, new Vector3(c * 1.4f, -6, 2), new Vector3(0, -1, 0.5f), 2.0f, 0.3f, clawC);
                }

                int lo = side < 0 ? hl : hr;
                v = b[lo];
                v.Line(Vector3.zero, new Vector3(0f, -9f, 0f), 1.3f, bonC, 1.0f);
                v.Grime(0.08f, 285 + side);
                v = b[lo + 1];
                v.Ellipsoid(0, 0, 0.5f, 1.4f, 1.4f, 1.4f, skin);
                v.Line(Vector3.zero, new Vector3(0f, -9f, 0f), 0.9f, bonC, 0.7f);
                v = b[lo + 2];
                v.Box(-1, -1, -1, 1, 0, 1, charC);
                for (int c = -1; c <= 1; c++)
                    VoxelArt.Claw(v, new Vector3(c, -0.5f, 1), new Vector3(c * 0.5f, 0, 1), 3.0f, 0.35f, clawC);
            }
        }

        protected override void AfterBake()
        {
            // Bones are found by the names given in Build, so renaming a bone there breaks this
            // lookup.
            legs = new LegSpec[]
            {
                Leg(Rig.Find("HipL"), new Vector3(-3.5f, 0, 0), 0f, 1f, 0f, true),
                Leg(Rig.Find("HipR"), new Vector3(3.5f, 0, 0), 0.5f, 1f, 0f, true),
            };
            armL = Leg(Rig.Find("ShoulderL"), Vector3.zero, 0f, -1f, 0f, true);
            armR = Leg(Rig.Find("ShoulderR"), Vector3.zero, 0f, -1f, 0f, true);
        }

        public override void OnAttack(Enemy e)
        {
            // The zap only plays when a player exists within 18 units. The check uses squared
            // distance against 324.
            if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 18f * 18f)
                Sfx.Play(SfxId.Zap, 0.3f, 0.6f);
        }

        public override void OnDeath(Enemy e) => Sfx.Play(SfxId.Squelch, 0.4f, 0.6f);

        public override void Vocalize(Enemy e, float volume)
            => Sfx.Play(SfxId.Growl, volume * 0.7f, Random.Range(0.45f, 0.55f), 0.04f);

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt, time = i.Time + b.Seed;

            // Death overrides everything. When i.Death is non-negative, the walk, attack and spawn
            // poses are skipped and Die alone sets the pose.
            if (i.Death >= 0f) { Die(b, i.Death, time); return; }

            float spd = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            float m = ProcAnim.SmoothRange(0.05f, 0.8f, spd);
            // Step rate grows with planar speed but stays within 1.1..1.8. Standing still gives
            // 1.1, speed 2 gives 1.5, and speed 4 would give 2, which is clamped to 1.8.
            float rate = Mathf.Clamp(1f + 0.25f * spd, 1.1f, 1.8f);
            AdvanceGait(b, rate, dt);
            float ph = b.Phase * Mathf.PI * 2f;
            float atk = i.Attack;
            // thrust is 0 when atk is negative. Otherwise atk is divided by 0.8 and clamped to
            // 0..1 before Bump, so every atk past 0.8 feeds Bump the same input of 1.
            float thrust = atk >= 0f ? ProcAnim.Bump(Mathf.Clamp01(atk / 0.8f)) : 0f;
            // a is the remaining spawn amount. With i.Spawn at 0 it is 1, which pitches the chest
            // back 20 degrees and pulls the arms fully toward -160.
            float a = 1f - i.Spawn;

            // The pelvis sways sideways with the gait and bobs down by up to 0.04 times m, on top
            // of a fixed 0.05 drop.
            Offset(b, pelvis, new Vector3(Mathf.Sin(ph) * 0.03f * m,
                -Mathf.Abs(Mathf.Cos(ph)) * 0.04f * m - 0.05f, 0f));
            Rot(b, pelvis, 3f + b.HitPitch.Value * 0.3f,
                Mathf.Cos(ph) * 5f * m, Bank(b, 0.01f, 8f));

            // cp is kept because the head and arms use it. The head subtracts half of it and the
            // arms start from its negative, so they keep their aim while the chest sways.
            float cp = 6f + Mathf.Sin(time * 1.1f) * 2f - thrust * 12f
                + b.HitPitch.Value * 0.5f - a * 20f;
            Rot(b, chest, cp, -Mathf.Cos(ph) * 6f * m,
                Mathf.Sin(ph) * 3f * m + b.HitRoll.Value * 0.4f);

            Vector2 look = LookAngles(b[head], i.Target + Vector3.up * 0.8f);
            Rot(b, head, Mathf.Clamp(look.y, -25f, 25f) * 0.6f - cp * 0.5f + thrust * -10f,
                Mathf.Clamp(look.x, -45f, 45f) * 0.7f, Mathf.Sin(time * 0.4f) * 10f);

            for (int c = 0; c < 4; c++)
            {
                // Each cord gets its own speed, from 0.9 for cord 0 up to 1.41 for cord 3, plus a
                // phase offset of 1.9 per index. This keeps the four cords out of step.
                float t = time * (0.9f + c * 0.17f) + c * 1.9f;
                // Even cords hang from the left (negative x anchors) and odd cords from the right,
                // so side turns each cord's thrust swing outward.
                float side = (c % 2 == 0) ? -1f : 1f;
                Rot(b, cord[c],
                    Mathf.Sin(t) * 10f - thrust * 10f,
                    Mathf.Cos(t * 0.8f) * 12f + side * thrust * 25f,
                    Mathf.Sin(t * 1.3f) * 8f - side * thrust * 20f);
                // The organ at the end of each cord beats.
                float beat = 1f + Mathf.Sin(time * 3f + c) * 0.05f + thrust * 0.15f;
                // Scale stays within 1 ± 0.05 from the sine, plus up to 0.15 at full thrust, so an
                // organ can reach 1.2.
                b[orb[c]].localScale = Vector3.one * beat;
            }

            StepLegs(b, legs, 0.62f, rate, 0.2f, m, 0.55f);

            for (int side = -1; side <= 1; side += 2)
            {
                var arm = side < 0 ? armL : armR;
                float sw = Mathf.Sin(ph + (side < 0 ? Mathf.PI : 0f)) * 14f * m;
                // At rest the arm pitch counters the chest pitch and adds the swing sw. Thrust
                // blends it toward -110, then a blends that result toward -160, so the spawn pose
                // wins over the attack.
                float up = Mathf.Lerp(-(cp) + 8f + sw, -110f, thrust);
                up = Mathf.Lerp(up, -160f, a);
                b[arm.Upper].localRotation = Quaternion.Euler(up, 0f, side * (8f + thrust * 30f));
                b[arm.Lower].localRotation = Quaternion.Euler(-12f - thrust * 20f - Mathf.Sin(time * 1.3f + side) * 4f, 0f, 0f);
                b[arm.End].localRotation = Quaternion.Euler(-10f - thrust * 30f, 0f, 0f);
            }
        }

        // Limp: the body sinks, the cords whip sideways as it tilts and
        // tips face-down; the organs shrink.
        void Die(MonsterBody b, float d, float t)
        {
            // f's argument reaches 1 at d = 0.5, and f drives the sink and slump. topple's
            // argument rises from 0 at d = 0.35 to 1 at d = 0.95, so the forward fall overlaps the
            // end of the sink.
            float f = ProcAnim.Smooth01(d / 0.5f);
            float topple = ProcAnim.Smooth01((d - 0.35f) / 0.6f);
            Offset(b, pelvis, new Vector3(0f, -0.6f * f, 0f));
            // Root pitches forward up to 80 degrees, with a roll of up to 10 degrees scaled by the
            // x of DeathDir.
            Rot(b, root, topple * 80f, 0f, b.DeathDir.x * 10f * topple);
            Rot(b, chest, 15f + f * 15f, 0f, 0f);
            Rot(b, head, 35f * f, 0f, 20f * topple);
            for (int i = 0; i < 4; i++)
            {
                float side = (i % 2 == 0) ? -1f : 1f;
                // The sign flips with side, so left and right cords fling in opposite directions,
                // by up to 55 degrees once f reaches 1.
                Rot(b, cord[i], 0f, 0f, -side * 55f * f);
                // Organs shrink to 0.7 of their size as topple reaches 1, instead of beating as
                // they do in Animate.
                b[orb[i]].localScale = Vector3.one * (1f - topple * 0.3f);
            }

            // Each foot target rises 0.3 above its neutral sole and moves 0.6 back as f grows, so
            // the legs fold under the falling body.
            Reach(b, legs[0], legs[0].Neutral + new Vector3(0, legs[0].Sole + f * 0.3f, -f * 0.6f), null);
            Reach(b, legs[1], legs[1].Neutral + new Vector3(0, legs[1].Sole + f * 0.3f, -f * 0.6f), null);
            for (int side = -1; side <= 1; side += 2)
            {
                var arm = side < 0 ? armL : armR;
                // Upper arms swing up to -130 degrees and splay by up to 20 degrees outward as
                // topple completes, while the forearms hold a fixed bend.
                b[arm.Upper].localRotation = Quaternion.Euler(-30f - topple * 100f, 0f, side * 20f * topple);
                b[arm.Lower].localRotation = Quaternion.Euler(-20f, 0f, 0f);
            }
        }
    }
}
