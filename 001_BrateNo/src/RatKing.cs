/*
 * Defines a three-headed, five-tailed rat monster species as a voxel rig, and then drives it
 * procedurally each frame. The constructor sets the species' tuning values. Build creates the
 * bones and paints voxels onto each one. AfterBake looks up the four limb bones by name and builds
 * the leg specs that both animation paths use. Animate turns the gait phase, the attack, spawn and
 * death timers, and the target into bone offsets and rotations. The State[4] slot latches the
 * attack's impact effects, and OnReset clears it.
 */
using UnityEngine;

namespace BrateNo
{
    // The Rat King: chest raised and pelvis low so the back slopes up to the
    // front. Three heads ride the chest (the centre one largest, the side ones
    // turned ±38°), five ringed tails fan out behind the pelvis, and four small
    // limbs end in clawed feet and paws. It prowls and crouches into a snap.
    public sealed class RatKing : MonsterSpecies
    {
        /// <summary>
        /// Bone ids returned by RigBuilder.Bone. tail0 is the first of the tail bones, and later
        /// loops reach the others by offset from it.
        /// </summary>
        int root, pelvis, chest, tail0;
        /// <summary>
        /// Gives twenty tail bones in all. Build, Animate and Die all walk them as tail0 + k *
        /// TailSegs + s.
        /// </summary>
        const int Tails = 5, TailSegs = 4;
        /// <summary>
        /// Filled by AfterBake, so Animate and Die must not run before baking. Entries 1 and 3 are
        /// the shoulders.
        /// </summary>
        LegSpec[] limbs;
        /// <summary>
        /// Index 0 is the left head, 1 the centre and 2 the right. The centre one gets the larger
        /// skull and full gaze.
        /// </summary>
        readonly int[] head = new int[3], jaw = new int[3];
        protected override float GlowStrength => 3f;

        public RatKing()
        {
            Radius = 2.2f; HalfHeight = 2f;
            AttackRange = 2.4f; AttackDuration = 1.3f; AttackCooldown = 2.8f;
            Lunge = 1.2f; DeathDuration = 2.6f; SinkDuration = 1.8f;
            SpawnDuration = 2.4f;
            BloodColor = new Color(0.3f, 0.04f, 0.05f);
        }
        protected override RigBuilder MakeBuilder() { return new RigBuilder(0.13f); }

        protected override void Build(RigBuilder b)
        {
            var fur0 = Hex(0x1C1618);
            var fur1 = Hex(0x0E0A0B);
            var fur2 = Hex(0x2E2426);
            var mange = Hex(0x3A2A26);
            var mange1 = Hex(0x7A5654);
            var mange2 = Hex(0x9A7A74);
            var pale = Hex(0x6E5052);
            var pale1 = Hex(0x4A3436);
            var pale2 = Hex(0xA87476);
            var tailM = Hex(0x9A6A68);
            var tailB = Hex(0x6E4A48);
            var bone = Hex(0xD6D0BE);
            var bone1 = Hex(0xA99F8A);
            var tooth = Hex(0xDCCB9C);
            var maw = Hex(0x2A0607);
            var scar = Hex(0x9C958A);
            var hotG = b.Glow(Hex(0xFF5A1A));
            var ember = b.Glow(Hex(0xFFB020));
            var glyphG = b.Glow(Hex(0xD0600C));
            var soreG = b.Glow(Hex(0x5C1806));

            // Parent -1 makes Root the top of the hierarchy. Pelvis sits back and low and Chest
            // forward and higher, which gives the sloped back.
            root = b.Bone("Root", -1, Vector3.zero, default);
            pelvis = b.Bone("Pelvis", root, new Vector3(0f, 14f, -11f), default);   // low-slung rump
            chest = b.Bone("Chest", pelvis, new Vector3(0f, 9f, 13f), default);     // raised chest

            // Head stacks ride the chest: one over each shoulder (±38°) and the
            // centre one higher and further forward.
            var hx = new[] { new Vector3(-11f, 1f, 9f), new Vector3(0f, 6f, 12f), new Vector3(11f, 1f, 9f) };
            var hr = new[] { -38f, 0f, 38f };
            var hName = new[] { "HeadL", "HeadC", "HeadR" };
            for (int i = 0; i < 3; i++)
            {
                head[i] = b.Bone(hName[i], chest, hx[i], new Vector3(0f, hr[i], 0f));
                // Substring(4) strips "Head", so the jaws are named JawL, JawC and JawR. The
                // centre jaw hangs further forward (z 5 against 3) to suit its bigger skull.
                jaw[i] = b.Bone("Jaw" + hName[i].Substring(4), head[i], new Vector3(0f, -2f, i == 1 ? 5f : 3f));
            }
            // Five tails fanned behind the pelvis. The first segment sets each
            // tail's direction; the rest curl alternately left and right.
            tail0 = -1;
            var ruts = new[]
            {
                new Vector3(-4f, -2f, -9f), new Vector3(3f, -3f, -9f), new Vector3(0f, 0f, -10f),
                new Vector3(-6f, -4f, -6f), new Vector3(6f, -4f, -7f),
            };
            var sides = new[]
            {
                new Vector3(-50f, -25f, 0f), new Vector3(-45f, 30f, 0f), new Vector3(-30f, 5f, 0f),
                new Vector3(-70f, -60f, 0f), new Vector3(-65f, 60f, 0f),
            };
            for (int k = 0; k < Tails; k++)
            {
                int parent = pelvis;
                Vector3 rt = ruts[k];
                for (int s = 0; s < TailSegs; s++)
                {
                    // Segments after the first bend by x 25 at s=1 and 10 after that. Their yaw
                    // grows as 12 + s*8, which is 20, 28 and 36, positive for even tails and
                    // negative for odd ones, so neighbouring tails curl opposite ways.
                    int id = b.Bone($"Tail{k}{s}", parent, rt,
                        s == 0 ? sides[k] : new Vector3((s == 1 ? 25f : 10f), (k % 2 == 0 ? 1f : -1f) * (12f + s * 8f), 0f));
                    if (tail0 < 0) tail0 = id;
                    parent = id;
                    rt = new Vector3(0f, 0f, -7f);      // then straight back
                }
            }
            // Small limbs: hips + shoulders.
            int hipL = b.Bone("HipL", pelvis, new Vector3(-8f, -3f, -1f), default);
            // hipL + 1 is the knee only because KneeL is created immediately after HipL. The limb
            // skin loop later relies on the same hip, knee, foot id run through lb + 1 and lb + 2.
            b.Bone("KneeL", hipL, new Vector3(0f, -7f, 0f));
            b.Bone("FootL", hipL + 1, new Vector3(0f, -6f, 0f));
            int hipR = b.Bone("HipR", pelvis, new Vector3(8f, -3f, -1f), default);
            b.Bone("KneeR", hipR, new Vector3(0f, -7f, 0f));
            b.Bone("FootR", hipR + 1, new Vector3(0f, -6f, 0f));
            int shL = b.Bone("ShoulderL", chest, new Vector3(-12f, -4f, 5f), default);
            b.Bone("ElbowL", shL, new Vector3(0f, -12f, 0f));
            b.Bone("PawL", shL + 1, new Vector3(0f, -11f, 0f));
            int shR = b.Bone("ShoulderR", chest, new Vector3(12f, -4f, 5f), default);
            b.Bone("ElbowR", shR, new Vector3(0f, -12f, 0f));
            b.Bone("PawR", shR + 1, new Vector3(0f, -11f, 0f));

            // --- Skin ---
            // Pelvis: low rump.
            var g = b[pelvis];
            g.Ellipsoid(0f, 0f, -2f, 10f, 8f, 9f, fur0);
            g.Ellipsoid(-5f, 2f, 2f, 7f, 6.5f, 7f, fur0);
            g.Ellipsoid(5f, 2f, 2f, 7f, 6.5f, 7f, fur2);
            // Each decoration call gets its own seed (401, 402 and so on) so the patterns differ
            // between passes and bones.
            VoxelArt.Mottle(g, mange, 4f, 0.6f, 401);
            VoxelArt.Mottle(g, mange1, 3f, 0.78f, 402);
            VoxelArt.Drips(g, -10, 10, -10, 8, 0, -9, 1, 4, fur1, fur2, 403, 0.6f);
            VoxelArt.Tufts(g, new Vector3(0f, 0.5f, -0.85f), 2, 0.2f, fur1, fur2, 404);
            g.Grime(0.14f, 405);

            // Chest: the raised front of the body, with sores and ribs showing through.
            g = b[chest];
            g.Ellipsoid(0f, 0f, 0f, 11.5f, 12f, 11f, fur0);              // heavy chest
            g.Ellipsoid(0f, 8f, -3f, 10f, 7f, 9f, fur0);
            g.Ellipsoid(-7f, 2f, 3f, 7f, 8f, 7f, fur2);                  // heavy shoulders
            g.Ellipsoid(7f, 2f, 3f, 7f, 8f, 7f, fur0);
            // The EraseBox cuts into the front of the chest, and the sore and glow ellipsoids that
            // follow fill it from largest to smallest.
            g.Ellipsoid(0f, -5f, 9f, 7f, 7f, 4f, mange1); g.EraseBox(-5, -10, 10, 5, 0, 14);
            g.Ellipsoid(0f, -5f, 9f, 5f, 5.5f, 2.5f, soreG);            // sores weep on the chest
            g.Ellipsoid(0f, -5f, 10f, 3.2f, 3.6f, 1.8f, glyphG);
            g.Ellipsoid(0f, -5f, 10.5f, 2.2f, 2.6f, 1.6f, ember);
            // Six rib heights from -10 to 0 on both sides give twelve arcs. i % 4 == 0 picks bone1
            // at -8, -4 and 0; -10 % 4 is -2 in C#, so the lowest rib uses bone.
            for (int i = -10; i <= 0; i += 2)
                for (int s = -1; s <= 1; s += 2)
                    VoxelArt.Arc(g, new Vector3(0f, i, 7f), new Vector3(s, 0f, 0f), Vector3.forward, 6.5f, 4.5f, 10f, 85f, 0.5f,
                        i % 4 == 0 ? bone1 : bone);
            g.Box(0, -10, 12, 0, -7, 12, bone1);                         // breastbone
            VoxelArt.Mottle(g, mange, 4f, 0.62f, 406);
            VoxelArt.Mottle(g, mange2, 3f, 0.82f, 407);
            VoxelArt.Drips(g, -13, 13, -10, 10, 0, -12, 1, 5, fur1, fur0, 408, 0.6f);
            VoxelArt.Tufts(g, new Vector3(0f, 0.55f, -0.85f), 3, 0.22f, fur1, fur2, 409);
            g.Grime(0.13f, 410);

            // --- Heads: rat skulls, glowing eyes, deep maw ---
            for (int hi = 0; hi < 3; hi++)
            {
                float sz = hi == 1 ? 1f : 0.72f;    // the centre skull is largest
                // Scales every head measurement. Integer Box and EraseBox corners are rounded, so
                // on a side head Sc(12f) = 8.64 becomes 9.
                float Sc(float v) { return v * sz; }
                g = b[head[hi]];
                g.Ellipsoid(0f, Sc(1.5f), 0f, Sc(6f), Sc(5.5f), Sc(6f), fur2);       // wide flat skull
                g.Ellipsoid(0f, Sc(0.5f), Sc(6f), Sc(4.2f), Sc(3.6f), Sc(5f), pale);  // heavy muzzle
                g.Ellipsoid(0f, Sc(1.2f), Sc(10.5f), Sc(2.2f), Sc(2f), Sc(1.6f), pale1);  // rat snout
                g.Box(-1, Mathf.RoundToInt(Sc(1.5f)), Mathf.RoundToInt(Sc(12f)), 1, Mathf.RoundToInt(Sc(2.5f)), Mathf.RoundToInt(Sc(12f)), pale2);  // nose band
                // eyes: dark socket, lid, glowing slit, and scars across each cheek
                for (int s = -1; s <= 1; s += 2)
                {
                    g.Ellipsoid(s * Sc(5.5f), Sc(6.5f), Sc(-1f), Sc(3.2f), Sc(3.8f), Sc(1.3f), pale1);
                    g.Ellipsoid(s * Sc(5.5f), Sc(6.5f), Sc(0.3f), Sc(2.2f), Sc(2.7f), 0.7f, pale2);
                    g.Box(Mathf.RoundToInt(s * Sc(2.5f)), Mathf.RoundToInt(Sc(3.5f)), Mathf.RoundToInt(Sc(5.5f)), Mathf.RoundToInt(s * Sc(3.5f)), Mathf.RoundToInt(Sc(4.2f)), Mathf.RoundToInt(Sc(5.5f)), hotG);
                    // Zero thickness draws the scars as thin lines.
                    g.Line(new Vector3(s * Sc(3.5f), Sc(1f), Sc(10f)), new Vector3(s * Sc(11f), Sc(3f), Sc(7f)), 0f, scar);    // upper cheek scar...
                    g.Line(new Vector3(s * Sc(3.5f), 0f, Sc(10f)), new Vector3(s * Sc(11f), Sc(-2f), Sc(8f)), 0f, scar);        // ...and the lower one
                }
                // Carves the mouth before the roof, teeth and maw colour are drawn back into it,
                // so this order matters.
                g.EraseBox(Mathf.RoundToInt(Sc(-4f)), Mathf.RoundToInt(Sc(-4f)), Mathf.RoundToInt(Sc(4f)), Mathf.RoundToInt(Sc(4f)), 0, Mathf.RoundToInt(Sc(13f)));
                g.Box(Mathf.RoundToInt(Sc(-3f)), 0, Mathf.RoundToInt(Sc(3f)), Mathf.RoundToInt(Sc(3f)), 0, Mathf.RoundToInt(Sc(10f)), maw); // roof of the mouth
                g.Box(-1, Mathf.RoundToInt(Sc(-5f)), Mathf.RoundToInt(Sc(11.5f)), 0, 0, Mathf.RoundToInt(Sc(11.5f)), tooth);
                for (int s = -1; s <= 1; s += 2)
                {
                    g.Box(Mathf.RoundToInt(s * Sc(3.5f)), Mathf.RoundToInt(Sc(-3.5f)), Mathf.RoundToInt(Sc(9f)), Mathf.RoundToInt(s * Sc(3.5f)), 0, Mathf.RoundToInt(Sc(9f)), tooth);
                    g.Box(Mathf.RoundToInt(s * Sc(3.5f)), Mathf.RoundToInt(Sc(-2f)), Mathf.RoundToInt(Sc(6.5f)), Mathf.RoundToInt(s * Sc(3.5f)), 0, Mathf.RoundToInt(Sc(6.5f)), tooth);
                }
                // Per-head seeds are 411 to 413, 414 to 416 and 417 to 419, so the three heads
                // never share a pattern.
                VoxelArt.Mottle(g, mange1, 2.5f, 0.75f, 411 + hi);       // seamed rough plate
                g.Grime(0.08f, 414 + hi);
                g = b[jaw[hi]];
                g.Line(new Vector3(0f, Sc(-2.5f), 0f), new Vector3(0f, Sc(-2.5f), Sc(7f)), Sc(3f), pale, Sc(2f));  // the body of the jaw
                // Unlike the rest of the jaw, this cavity is not scaled by Sc, so the side jaws
                // lose the same box as the centre one.
                g.EraseBox(-5, -1, -1, 5, 3, 10);                            // mouth cavity
                g.Box(Mathf.RoundToInt(Sc(-2f)), Mathf.RoundToInt(Sc(-1f)), 1, Mathf.RoundToInt(Sc(2f)), Mathf.RoundToInt(Sc(-1f)), Mathf.RoundToInt(Sc(6f)), maw);  // tongue
                g.Box(-1, 0, Mathf.RoundToInt(Sc(7f)), 0, Mathf.RoundToInt(Sc(3f)), Mathf.RoundToInt(Sc(7f)), tooth);        // fangs forward
                for (int s = -1; s <= 1; s += 2)
                    g.Box(Mathf.RoundToInt(s * Sc(2.5f)), 0, Mathf.RoundToInt(Sc(5f)), Mathf.RoundToInt(s * Sc(2.5f)), Mathf.RoundToInt(Sc(2f)), Mathf.RoundToInt(Sc(5f)), tooth); // fangs back
                VoxelArt.Drips(g, -4, 4, 0, 6, -2, -6, 1, 3, fur0, fur1, 417 + hi, 0.6f);              // saliva strings
            }

            // --- Tails: five ringed, tapering ---
            for (int i = 0; i < Tails * TailSegs; i++)
            {
                g = b[tail0 + i];
                int s = i % TailSegs;
                // Each segment tapers from radius 1.8 at the root toward 0.4 at the tip. For
                // example, s=0 runs 1.8 to 1.45 and s=3 runs 0.75 to 0.4, so the joints match up.
                float r0 = Mathf.Lerp(1.8f, 0.4f, s / (float)TailSegs), r1 = Mathf.Lerp(1.8f, 0.4f, (s + 1) / (float)TailSegs);
                g.Line(Vector3.zero, new Vector3(0f, 0f, -7f), r0, tailM, r1);
                // Tints at z -1, -3, -5 and -7, giving four bands along each 7-unit segment.
                for (int z = -1; z >= -7; z -= 2) g.Tint(-3, -3, z, 3, 3, z, tailB);          // ring bands
            }

            // --- Limbs ---
            foreach (int lb in new[] { hipL, hipR, shL, shR })
            {
                // The same loop paints the hind and fore limbs, with the arm flag switching to
                // longer, thicker shapes, drips and paws.
                bool arm = lb == shL || lb == shR;
                g = b[lb];
                if (arm) { g.Line(Vector3.zero, new Vector3(0f, -12f, 0f), 4.2f, fur0, 3.4f); g.Ellipsoid(0f, -4f, 1f, 5f, 6f, 5f, fur0); VoxelArt.Drips(g, -5, 5, -5, 5, -4, -13, 1, 4, fur1, fur2, lb, 0.5f); }
                else { g.Line(Vector3.zero, new Vector3(0f, -7f, 0f), 4f, fur0, 3f); g.Ellipsoid(0f, -2f, 0f, 4.6f, 5f, 5f, fur0); }
                VoxelArt.Mottle(g, mange, 3f, 0.6f, lb + 420);
                g.Grime(0.13f, lb);
                g = b[lb + 1];                                           // shin / forearm
                g.Line(Vector3.zero, new Vector3(0f, arm ? -11f : -6f, 0f), arm ? 3.3f : 2.4f, arm ? fur0 : fur2, arm ? 2.6f : 1.8f);
                if (arm) VoxelArt.Drips(g, -3, 3, -3, 1, 0, -11, 1, 3, fur1, fur0, lb + 1, 0.5f);
                g.Grime(0.13f, lb + 1);
                g = b[lb + 2];                                           // foot / paw + claws
                if (arm)
                {
                    g.Ellipsoid(0f, 0f, 1f, 4.2f, 2.4f, 3.6f, pale1);
                    for (int i = 0; i < 4; i++)
                    {
                        // Toes sit at x -4.5, -1.5, 1.5 and 4.5. Each claw is angled outward by ox
                        // * 0.08, so the outer claws splay most.
                        float ox = -4.5f + i * 3f;
                        g.Ellipsoid(ox, 0.5f, 4f, 1.3f, 1.3f, 2f, pale);
                        VoxelArt.Claw(g, new Vector3(ox, 0.5f, 5f), new Vector3(ox * 0.08f, -0.5f, 1f).normalized, 6f, 1.1f, bone);
                    }
                }
                else { g.Box(-2, -1, -2, 2, 0, 6, pale); for (int i = 0; i < 3; i++) VoxelArt.Claw(g, new Vector3(-2 + i * 2, 0f, 6f), new Vector3((i - 1) * 0.25f, -0.2f, 1f), 3.5f, 0.6f, bone); }
            }
        }

        protected override void AfterBake()
        {
            // Bones are found again by the names given in Build, so renaming a bone there breaks
            // this lookup.
            int hipL = Rig.Find("HipL"), hipR = Rig.Find("HipR");
            int shL = Rig.Find("ShoulderL"), shR = Rig.Find("ShoulderR");
            // The order is hip, shoulder, hip, shoulder. Animate's forepaw overlay reads limbs[1]
            // and limbs[3], so changing the order changes which limbs rise.
            limbs = new[]
            {
                Leg(hipL, new Vector3(-10f, 0f, -13f)),
                Leg(shL, new Vector3(-17f, 0f, 12f), 0.25f, -1f, -25f),
                Leg(hipR, new Vector3(10f, 0f, -13f), 0.5f, 1f),
                Leg(shR, new Vector3(17f, 0f, 12f), 0.75f, -1f, 25f),
            };
        }

        public override void OnSpawned(Enemy e)
        {
            Sfx.Play(SfxId.Roar, 0.9f, 1.2f, 0.03f);
            Sfx.Play(SfxId.Shriek, 0.6f, 1.6f, 0.05f);
            Fx.Ring(e.FeetPosition, new Color(0.18f, 0.14f, 0.12f), 5f);
        }
        public override void OnAttack(Enemy e)
        {
            // A shriek as a tell when the player is close enough to hear it.
            if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 900f)
                Sfx.Play(SfxId.Shriek, 0.6f, UnityEngine.Random.Range(1.2f, 1.4f), 0.05f);
        }
        public override void OnDeath(Enemy e) { Sfx.Play(SfxId.Roar, 0.8f, 1f, 0.03f); }
        public override void Vocalize(Enemy e, float volume)
        { Sfx.Play(SfxId.Shriek, volume * 1.5f, UnityEngine.Random.Range(1.1f, 1.4f), 0.05f); }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt, t = i.Time + b.Seed;

            // A non-negative Death value hands the whole pose to Die, and the walking and attack
            // logic is skipped.
            if (i.Death >= 0f) { Die(b, i.Death, t); return; }

            float spd = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            // liv rises from 0 to 1 as horizontal speed goes from 0.05 to 1. It scales the sway,
            // the leg stepping and the footstep sound.
            float liv = ProcAnim.SmoothRange(0.05f, 1f, spd);
            // An unhurried prowl cadence.
            float freq = Mathf.Clamp(1.8f + 0.3f * spd, 2f, 3.2f);
            // The phase from before AdvanceGait is kept so the footfall check below can see
            // whether a plant point was crossed this frame.
            float ph0 = b.Phase;
            AdvanceGait(b, freq, dt);
            float w = b.Phase * Mathf.PI * 2f;

            // Attack phases: a crouching snap, then a low sweep, then recovery.
            float atk = i.Attack;
            // The three ramps are keyed to attack time windows starting at 0, 0.45 and 0.7. snap
            // is handed over to sweep by slam2, and slamH ends the sweep.
            float slam = atk >= 0f ? ProcAnim.Smooth01(atk / 0.45f) : 0f;
            float slam2 = atk >= 0f ? ProcAnim.Smooth01((atk - 0.45f) / 0.15f) : 0f;
            float slamH = atk >= 0f ? ProcAnim.Smooth01((atk - 0.7f) / 0.3f) : 0f;
            float snap = slam * (1f - slam2);
            float sweep = slam2 * (1f - slamH);
            // i.Spawn is inverted, so spawn is largest at the start of spawning and fades as it
            // completes.
            float spawn = 1f - i.Spawn;

            // State[4] latches the impact so the ring, debris and thud fire once per attack, when
            // atk first passes 0.55, instead of every later frame. It is cleared once atk goes
            // negative and again in OnReset.
            if (atk >= 0f && b.State[4] < 0.5f && atk > 0.55f)
            {
                b.State[4] = 1f;
                // The impact point is 2.6 units ahead in the space of bone 0.
                Vector3 fp = b[0].TransformPoint(new Vector3(0f, 0f, 2.6f));
                Fx.Ring(fp, new Color(0.2f, 0.16f, 0.13f), 4.5f, 30, 0.8f);
                Fx.Burst(FxKind.Debris, fp, new Color(0.15f, 0.12f, 0.1f), 18, 7f, 0.25f, 0.8f, 1f);
                Sfx.Play(SfxId.Thud, 0.9f, 0.6f, 0.05f);
            }
            if (atk < 0f) b.State[4] = 0f;

            // Body: sway with the steps.
            float slide = Mathf.Sin(w) * liv;
            // The dip uses |cos w| and so happens twice per gait cycle. The snap raises the rump
            // and the sweep lowers it.
            Offset(b, pelvis, new Vector3(slide * 0.12f, -Mathf.Abs(Mathf.Cos(w)) * 0.12f * liv + snap * 0.4f - sweep * 0.2f, 0f));
            Rot(b, pelvis, 4f - snap * 30f + sweep * 10f + b.HitPitch.Value * 0.15f,
                slide * 5f, -slide * 3f + Bank(b, 0.01f, 8f));
            float breath = Mathf.Sin(t * 1.1f) * 2f;
            Rot(b, chest, 8f + breath - snap * 25f + sweep * 18f + b.HitPitch.Value * 0.2f - spawn * 30f, -slide * 6f, slide * 5f + b.HitRoll.Value * 0.2f);
            // breath swings ±2, so the chest widens and deepens by at most ±1.2%.
            b[chest].localScale = new Vector3(1f + breath * 0.006f, 1f, 1f + breath * 0.006f);

            // Gaze: every head tracks the target.
            float near = ProcAnim.SmoothRange(16f, 5f, i.Distance);
            for (int k = 0; k < 3; k++)
            {
                Vector2 la = LookAngles(b[head[k]], i.Target + Vector3.up * 0.5f);
                // The centre head uses twitch channel 0 at full rate. Both side heads share
                // channel 4 at half rate, so they twitch together.
                Vector3 nz = Twitch(b, k == 1 ? 0 : 4, dt * (k == 1 ? 1f : 0.5f), t + k, 18f, 15f, 0.4f, 1.6f);
                // Side heads follow only 60% of the clamped yaw and add twitch, so they keep their
                // outward turn.
                float lateral = Mathf.Clamp(la.x, -45f, 45f) * (k == 1 ? 1f : 0.6f) + (k == 1 ? 0f : nz.y * 0.5f);
                RotBind(b, head[k], Mathf.Clamp(la.y, -30f, 25f) * 0.6f - 6f + snap * 25f + Mathf.Sin(t * 1.7f + k) * 3f,
                    lateral, (k - 1) * 8f + nz.z * 0.3f);
                // The jaw angle never drops below 18 degrees, since the sine is taken as an
                // absolute value.
                Rot(b, jaw[k], 18f + Mathf.Abs(Mathf.Sin(t * (5f + k * 1.3f) + k)) * (4f + near * 12f) + snap * 25f + spawn * 25f, 0f, 0f); // jaws champ, never shut
            }
            for (int i2 = 0; i2 < Tails * TailSegs; i2++)
            {
                int s = i2 % TailSegs, k = i2 / TailSegs;
                // Amplitude grows from 6 at the root to 18 at the tip, scaled from 0.6 to 1.2 by
                // liv. The -s * 0.8 phase lag makes each wave travel toward the tip.
                float sway = Mathf.Sin(t * (1.5f + k * 0.2f) - s * 0.8f + k * 1.3f) * (6f + s * 4f) * (0.6f + liv * 0.6f);
                RotBind(b, tail0 + i2, Mathf.Sin(t * 1.1f - s + k) * 3f, sway, 0f);   // slow nod + travelling sway
            }

            // Limbs: step with the gait.
            StepLegs(b, limbs, 0.66f, freq, 0.35f, liv, 1.1f);

            // A thud plays when either plant point, at a quarter or three quarters of the cycle,
            // is crossed between ph0 and the new phase. It only plays while moving briskly and
            // within 30 units of the player.
            if (ProcAnim.Planted(ph0 + 0.25f, b.Phase + 0.25f) || ProcAnim.Planted(ph0 + 0.75f, b.Phase + 0.75f))
                if (liv > 0.4f && Player.Instance != null && (b.Model.position - Player.Instance.Position).sqrMagnitude < 900f)
                    Sfx.Play(SfxId.Thud, 0.35f, 0.8f, 0.1f);

            // Attack and spawn overlay: the forepaws rise, then sweep low and
            // forward to either side.
            float mix = Mathf.Max(snap, spawn);
            // Both attack and spawn can lift the forepaws. mix takes whichever is stronger, and
            // sweep then carries the paws low and forward.
            if (mix > 0.01f || sweep > 0.01f)
                for (int side = 1; side <= 3; side += 2)
                {
                    var lg = limbs[side];
                    // side 1 is the left shoulder (sgn -1) and side 3 the right (sgn 1), matching
                    // the order built in AfterBake.
                    float sgn = side == 1 ? -1f : 1f;
                    var plant = lg.Neutral + Vector3.up * lg.Sole;
                    var up = new Vector3(sgn * 1.6f, 4.2f, 1.6f);
                    if (spawn > 0.01f)
                        up = new Vector3(sgn * 1.8f, 3.4f + Mathf.Sin(t * 8f + sgn) * 0.4f, 1.8f);     // waking flutter
                    var lat = new Vector3(sgn * 0.9f, lg.Sole, 2.6f);
                    // Blends from the planted pose up by mix, then from that toward the low
                    // lateral pose by sweep.
                    Reach(b, lg, Vector3.Lerp(Vector3.Lerp(plant, up, mix), lat, sweep));
                }
        }

        void Die(MonsterBody b, float d, float t)
        {
            // rise completes over the first second of death. topple starts at 0.6, so the body
            // sinks before it rolls.
            float rise = ProcAnim.Smooth01(d / 1f);
            float topple = ProcAnim.Smooth01((d - 0.6f) / 1f);
            // The body always rolls toward the side of DeathDir.x, and zero counts as positive.
            float sgn = b.DeathDir.x >= 0f ? 1f : -1f;
            Offset(b, pelvis, new Vector3(0f, -1.1f * rise, 0f));
            Rot(b, pelvis, 0f, 0f, sgn * 40f * topple);
            Rot(b, chest, 20f * rise, 0f, sgn * 15f * topple);
            for (int k = 0; k < 3; k++)
            {
                // Each head starts sagging 0.35 later than the previous one, at 0, 0.35 and 0.7,
                // and takes 0.6 to finish.
                float yn = ProcAnim.Smooth01((d - k * 0.35f) / 0.6f);   // the heads sag in turn
                RotBind(b, head[k], 35f * yn, 0f, (k - 1) * 20f * yn);
                Rot(b, jaw[k], 18f + 25f * yn, 0f, 0f);
            }
            for (int i = 0; i < Tails * TailSegs; i++)
                RotBind(b, tail0 + i, 0f, Mathf.Sin(t * 9f + i) * 12f * Mathf.Exp(-d * 0.8f), 0f);  // dying twitch
            for (int i = 0; i < limbs.Length; i++)
            {
                var lg = limbs[i];
                // The limbs splay outward by 30% of their neutral x and lift by half a unit as the
                // body sinks.
                Reach(b, lg, lg.Neutral + new Vector3(lg.Neutral.x * 0.3f * rise, lg.Sole + rise * 0.5f, 0f));
            }
        }

        /// <summary>
        /// Clears the impact latch so a reused body can fire its impact effects again on its next
        /// attack.
        /// </summary>
        public override void OnReset(MonsterBody b) { b.State[4] = 0f; }
    }
}
