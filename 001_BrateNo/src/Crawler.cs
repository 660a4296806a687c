/*
 * Builds and animates a four-limbed voxel crawler and plays its skitter and squelch sounds. Build
 * creates the bones and paints the voxels, and AfterBake looks the limb roots up by name to make
 * the four LegSpec entries. Animate hands the whole dying state to Die, which returns early.
 * Otherwise it advances the gait phase, poses the body, head and jaw, and steps all four legs,
 * then blends the front pair toward strike or spawn targets with Reach.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// THE CRAWLER
    ///
    /// A low, dark four-limbed crawler with a pale jaw, glowing eye rings and
    /// three-hooked claws. Its front pair reaches forward to strike and flails
    /// while it spawns; on death it flips onto its back and curls its limbs in.
    /// </summary>
    public sealed class Crawler : MonsterSpecies
    {
        private int root, body, head, jaw;
        /// <summary>
        /// Stays null until AfterBake has run, and both Animate and Die index into it.
        /// </summary>
        private LegSpec[] legs;

        public Crawler()
        {
            Radius = 0.45f; HalfHeight = 0.4f;
            AttackRange = 1.0f; AttackDuration = 0.45f; AttackCooldown = 1.1f; Lunge = 1.6f;
            DeathDuration = 1.3f; SpawnDuration = 0.6f;
            BloodColor = new Color(0.1f, 0.03f, 0.04f);
        }

        protected override RigBuilder MakeBuilder() { return new RigBuilder(0.055f); }

        protected override void Build(RigBuilder b)
        {
            Color baseC = Hex(0x141216), under = Hex(0x09080A);
            Color plate = Hex(0x29252C), shade = Hex(0x1E1B20);
            Color limed = Hex(0xD6D0BE), limedDim = Hex(0xA19A88);
            Color eyeRing = Hex(0x040303);
            Color hook = Hex(0xCFC7B0);
            Color glow = b.Glow(Hex(0xFF2A10));
            // A second, dimmer glow colour, used for the spot on each lower limb.
            Color far = b.Glow(Hex(0x7A0C0C));

            root = b.Bone("Root", -1, Vector3.zero);
            body = b.Bone("Body", root, new Vector3(0f, 12f, 0f));
            head = b.Bone("Head", body, new Vector3(0f, 1f, 8f));
            jaw = b.Bone("Jaw", head, new Vector3(0f, -1f, 3f));
            // Each limb is created as upper, elbow or knee, then claw or foot. The limb loop in
            // Build relies on this order, addressing the three bones as r, r + 1 and r + 2.
            int armL = b.Bone("ArmL", body, new Vector3(-4f, 1f, 5f));
            b.Bone("ElbowL", armL, new Vector3(0f, -10f, 0f));
            b.Bone("ClawL", armL + 1, new Vector3(0f, -11f, 0f));
            int armR = b.Bone("ArmR", body, new Vector3(4f, 1f, 5f));
            b.Bone("ElbowR", armR, new Vector3(0f, -10f, 0f));
            b.Bone("ClawR", armR + 1, new Vector3(0f, -11f, 0f));
            int legL = b.Bone("LegL", body, new Vector3(-3f, 0f, -6f));
            b.Bone("KneeL", legL, new Vector3(0f, -9f, 0f));
            b.Bone("FootL", legL + 1, new Vector3(0f, -9f, 0f));
            int legR = b.Bone("LegR", body, new Vector3(3f, 0f, -6f));
            b.Bone("KneeR", legR, new Vector3(0f, -9f, 0f));
            b.Bone("FootR", legR + 1, new Vector3(0f, -9f, 0f));

            // body: dark elongated shell
            VoxelGrid g = b[body];
            g.Ellipsoid(0f, 0f, -1f, 3.5f, 2.6f, 8f, baseC);
            g.Ellipsoid(0f, 0f, 4f, 3.6f, 2.8f, 2.6f, baseC);
            // The loop value goes into the third coordinate, so the ridge runs lengthwise from z =
            // -7 to 5 every second voxel.
            for (int x = -7; x <= 5; x += 2)
                g.Set(0, 3, x, plate); // subtle mantle ridge only
            // ribs: horizontal bands on the upper flank
            for (int z = -6; z <= 4; z += 3)
                g.TintM(2, -2, z, 3, 0, z, under);
            // scapula: leading edge sweeping over the shoulder
            g.LineM(new Vector3(3f, 2f, 4f), new Vector3(6f, 9f, -2f), 0.6f, shade, 0f);
            g.LineM(new Vector3(2f, 2f, -1f), new Vector3(4f, 8f, -7f), 0.5f, shade, 0f);
            // spine ridge
            g.Line(new Vector3(0f, 2f, -5f), new Vector3(0f, 7f, -11f), 0.5f, shade, 0f);
            g.Grime(0.15f, 11);

            g = b[head];
            // neck stub fused to the head
            g.Line(new Vector3(0f, 0f, -2f), new Vector3(0f, 0f, 1f), 1f, baseC);
            g.Ellipsoid(0f, 1f, 3f, 2.6f, 2.8f, 2.8f, limed);
            // eye rings: dark annulus around a glowing pinhole
            for (int s = -1; s <= 1; s += 2)
            {
                g.Box(s, 1, 5, s * 2, 2, 5, eyeRing); // -> +-1, +-2
                g.Set(s, 1, 5, glow);
            }
            g.Set(0, 0, 6, eyeRing); // central ocellus
            // a short brow
            g.Set(1, 3, 5, limedDim);
            g.Set(2, 3, 4, limedDim);
            g.Set(-1, 4, 4, limedDim);

            // The maw is carved after the head ellipsoid is painted. The jaw step below is painted
            // back into the carved box at y = -1, z = 5, so this order matters.
            g.EraseBox(-3, -2, 3, 3, -1, 6); // carve the maw
            // jaw step
            for (int x = -1; x <= 1; x++)
                g.Set(x, -1, 5, (x & 1) == 0 ? limed : eyeRing);
            g.Grime(0.07f, 12);

            g = b[jaw];
            g.Box(-2, -2, -1, 2, -1, 2, limedDim);
            for (int x = -1; x <= 1; x++) // tooth row
                g.Set(x, 0, 2, (x & 1) == 0 ? eyeRing : limed);
            g.Box(-1, -1, -1, 1, -1, 1, eyeRing);

            // limbs: upper, lower and a three-hooked claw each
            foreach (int r in new int[] { armL, armR, legL, legR })
            {
                bool isArm = (r == armL || r == armR);
                float f = (r == armL || r == legL) ? -1f : 1f; // side
                g = b[r];
                g.Line(Vector3.zero, new Vector3(0f, isArm ? -10f : -9f, 0f), 0.9f, baseC, 0.6f); // upper
                g.Line(new Vector3(0f, 0f, 0f), new Vector3(f * 2f, 4f, -1f), 0.5f, shade, 0f); // hip lip
                // Seeding with the bone index gives each limb segment a different grime pattern.
                g.Grime(0.12f, r);

                g = b[r + 1];
                g.Line(Vector3.zero, new Vector3(0f, isArm ? -11f : -9f, 0f), 0.7f, baseC, 0.4f); // lower
                g.Line(new Vector3(0f, 1f, 0f), new Vector3(0f, 5f, -2f), 0.4f, shade, 0f);
                g.Set(0, -1, 1, far); // glow spot
                g.Grime(0.12f, r + 1);

                g = b[r + 2];
                g.Box(0, -1, 0, 0, 0, 0, under); // socket
                g.Line(new Vector3(0f, -1f, 0f), new Vector3(-1f, -3f, 2f), 0f, hook);
                g.Line(new Vector3(0f, -1f, 0f), new Vector3(0f, -3f, 3f), 0f, hook);
                g.Line(new Vector3(0f, -1f, 0f), new Vector3(1f, -3f, 2f), 0f, hook);
            }
        }

        protected override void AfterBake()
        {
            // Finds the limb roots by the names used in Build, so renaming a bone there breaks
            // this lookup.
            int armLBone = Rig.Find("ArmL");
            int armRBone = Rig.Find("ArmR");
            int legLBone = Rig.Find("LegL");
            int legRBone = Rig.Find("LegR");
            LegSpec[] l = new LegSpec[4];
            // The third arguments pair ArmL with LegR (0.0) and ArmR with LegL (0.5), so diagonal
            // limbs share a value. The last argument is mirrored by side: ±40 for the front limbs
            // and ±125 for the rear ones.
            l[0] = Leg(armLBone, new Vector3(-10f, 0f, 12f),
                0.0f, 1.0f, -40f);
            l[1] = Leg(armRBone, new Vector3(10f, 0f, 12f),
                0.5f, 1.0f, 40f);
            l[2] = Leg(legLBone, new Vector3(-9f, 0f, -11f),
                0.5f, 1.0f, -125f);
            l[3] = Leg(legRBone, new Vector3(9f, 0f, -11f),
                0.0f, 1.0f, 125f);
            // Every limb gets the same sole height of 2.5 voxels, which is set after Leg returns.
            for (int i = 0; i < l.Length; i++) l[i].Sole = 2.5f * Rig.VoxelSize;
            legs = l;
        }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt, ph = i.Time + b.Seed;
            // Dying skips the gait and every other pose below.
            if (i.Death >= 0f)
            {
                Die(b, i.Death, ph);
                return;
            }

            float sp = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            float moveAmt = ProcAnim.SmoothRange(0.05f, 1.2f, sp);
            // For example, 0.6 + 0.13 × speed gives 0.7 at speed 0 (raised by the clamp) and 1.25
            // at speed 5. It stops at 1.45 from a speed of about 6.5.
            float freq = Mathf.Clamp(0.6f + 0.13f * sp, 0.7f, 1.45f);
            MonsterSpecies.AdvanceGait(b, freq, dt);
            float ph6 = b.Phase * 6.2831855f;

            // The strike bump uses only the first 0.7 of the attack. bloom climbs from 0 at 0.35
            // to 1 at 0.65, which moves the reach from the near pose to the far one.
            float strike = i.Attack >= 0f ? ProcAnim.Bump(Mathf.Clamp01(i.Attack / 0.7f)) : 0f;
            float bloom = i.Attack >= 0f ? Mathf.Clamp01((i.Attack - 0.35f) / 0.3f) : 0f;
            float spawnAmt = 1f - i.Spawn;

            // locomotion: light bob and sway with the gait, rear up on a strike
            Offset(b, body, new Vector3(
                Mathf.Sin(ph6) * 0.02f * moveAmt,
                Mathf.Abs(Mathf.Sin(ph6)) * 0.025f * moveAmt + strike * 0.12f - 0.02f * moveAmt, 0f));
            // Negative pitch rears the trunk: up to 32 degrees for a strike and 40 at the start of
            // spawning.
            float trunkPitch = 4f * moveAmt - strike * 32f + b.HitPitch.Value * 0.5f + spawnAmt * -40f;
            Rot(b, body,
                trunkPitch,
                Mathf.Sin(ph6) * 7f * moveAmt,
                Mathf.Cos(ph6) * 4f * moveAmt + Bank(b, 0.008f, 14f) + b.HitRoll.Value * 0.4f);

            // head: twitchy, tracks the target once spawned
            Vector3 unease = Twitch(b, 0, dt, ph,
                45f, 20f, 0.25f, 1.1f);
            Vector2 look = MonsterSpecies.LookAngles(b[head], i.Target);
            // Equal to i.Spawn, so the head ignores the target at the start of spawning and fully
            // tracks it once spawning is done.
            float watch = 1f - spawnAmt;
            Rot(b, head,
                Mathf.Clamp(look.y, -50f, 40f) * watch + unease.x,
                Mathf.Clamp(look.x, -70f, 70f) * watch + unease.y * 0.5f,
                unease.z);
            // jaw: chatters faster and wider as the target closes, gapes on a strike
            float big = ProcAnim.SmoothRange(9f, 2f, i.Distance);
            Rot(b, jaw,
                6f + Mathf.Abs(Mathf.Sin(ph * (8f + big * 22f))) * (6f + big * 18f) + strike * 25f,
                0f, 0f);

            // legs: gait, then the front pair reaches forward to strike
            // or flails while spawning
            MonsterSpecies.StepLegs(b, legs, 0.5f, freq, 0.2f, moveAmt, 0.45f, 0f);
            if (strike > 0.01f || spawnAmt > 0.01f)
            {
                for (int s = 0; s < 2; s++)
                {
                    float f = (s == 0) ? -1f : 1f;
                    LegSpec L = legs[s];
                    Vector3 near = new Vector3(f * 0.35f, 1.05f, 0.75f);
                    Vector3 far  = new Vector3(f * 0.15f, L.Sole, 1.05f);
                    Vector3 want = Vector3.Lerp(near, far, ProcAnim.Smooth01(bloom));
                    if (spawnAmt > 0.01f)
                        want = Vector3.Lerp(want,
                            new Vector3(f * 0.4f, 0.9f + Mathf.Sin(ph * 14f + f) * 0.25f, 0.6f), spawnAmt);
                    float w = Mathf.Max(strike, spawnAmt);
                    // The rest point is the first local position plus the leg's neutral offset,
                    // raised by the sole height. w blends from there toward the wanted pose.
                    Vector3 neutral = Rig.LocalPositions[0] + L.Neutral + Vector3.up * L.Sole;
                    MonsterSpecies.Reach(b, L, Vector3.Lerp(neutral, want, w));
                }
            }
        }

        private void Die(MonsterBody b, float d, float t)
        {
            // The flip completes at d = 0.35. The curl runs from d = 0.15 to 0.65, so the two
            // overlap.
            float drop = ProcAnim.Smooth01(d / 0.35f);
            float curl = ProcAnim.Smooth01((d - 0.15f) / 0.5f);
            float side = b.DeathDir.x >= 0f ? 1f : -1f;

            // flip onto its back, away from the killing blow
            Offset(b, body, new Vector3(0f, -0.38f * drop + Mathf.Sin(drop * Mathf.PI) * 0.25f, 0f));
            Rot(b, body, 0f, 0f, side * 180f * drop);
            Rot(b, head, 25f * curl, 0f, side * 30f * curl);
            Rot(b, jaw, 35f * curl, 0f, 0f);

            // limbs curl in over the belly, twitching as they fade
            for (int n = 0; n < legs.Length; n++)
            {
                LegSpec L = legs[n];
                // Each limb twitches at its own frequency, 17 + 3n, and the twitch decays with
                // Exp(-1.5d).
                float twitch = Mathf.Sin(t * (17f + n * 3f)) * 0.08f * Mathf.Exp(-d * 1.5f);
                Vector3 rest = L.Neutral;
                Vector3 tucked = new Vector3(rest.x * 0.25f, 0.42f + twitch, rest.z * 0.35f);
                Vector3 target = Vector3.Lerp(rest + Vector3.up * L.Sole, tucked, curl);
                // The target is built in the space of bone 0 and converted to world space before
                // the limb is solved.
                ProcAnim.SolveLimb(b[L.Upper], b[L.Lower], b[L.End], b[0].TransformPoint(target),
                    L.Yaw, L.Bend, L.UpperLen, L.LowerLen);
            }
        }

        public override void OnAttack(Enemy e)
        {
            // skitter only when the player is near
            if (Player.Instance != null
                && (e.Position - Player.Instance.Position).sqrMagnitude < 12f * 12f)
                Sfx.Play(SfxId.Skitter, 0.35f, Random.Range(1.1f, 1.4f), 0.1f);
        }

        public override void OnDeath(Enemy e)
        {
            // Plays at a fixed pitch of 1.5, unlike the random pitch used by the other sounds.
            Sfx.Play(SfxId.Squelch, 0.2f, 1.5f, 0.15f);
        }

        public override void Vocalize(Enemy e, float volume)
        {
            Sfx.Play(SfxId.Skitter, volume * 1.4f, Random.Range(0.8f, 1.2f), 0.1f);
        }
    }
}
