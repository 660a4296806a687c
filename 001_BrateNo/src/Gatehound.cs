/*
 * Builds and animates a three-headed voxel hound. Build creates the bone chain and paints voxels
 * onto each bone through RigBuilder. AfterBake then finds the limb bones by name and sets up four
 * legs. Animate runs every frame: it either hands off to Die, or layers gait, bite cycling, scream
 * and boss-driven head poses onto the bones. State slots 4, 5, 6 and 10 of MonsterBody.State carry
 * the scream timer, the next biting head, an attack-seen flag and the exposed head between frames,
 * and OnReset seeds them. With a boss present, ActOf chooses one unit for each head and PoseHead
 * blends that head toward it.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    // GATEHOUND — a wet-black hellhound the size of a shed, three heads on one spine.
    //
    // As a boss, each head is driven separately by the boss's attack units. On the
    // phase-two scream all three heads rear back at once.
    public sealed class Gatehound : MonsterSpecies
    {
        // left, centre, right: the centre head rides tallest and forwardmost.
        static readonly float[] NeckYaw = { -34f, 0f, 34f };

        /// <summary>
        /// Bone indices filled in by Build and read by Animate and Die, so Build must run before
        /// either. tail0 is only the first tail segment; the others are reached as tail0 + s, which
        /// relies on the four tail bones being created back to back.
        /// </summary>
        int root, pelvis, chest, tail0;
        const int TailSegs = 4;
        /// <summary>
        /// Filled by AfterBake and walked by StepLegs and Die.
        /// </summary>
        LegSpec[] legs;
        /// <summary>
        /// Index 0 is the left head, 1 the centre and 2 the right, matching NeckYaw.
        /// </summary>
        readonly int[] neck = new int[3], head = new int[3], jaw = new int[3];
        /// <summary>
        /// Refilled by ActOf on every frame that has a boss, then read back in the head loop of the
        /// same frame.
        /// </summary>
        readonly HeadAct[] acts = new HeadAct[3];

        /// <summary>
        /// Per-head boss drive. A move of -1 means no unit drives the head; 0, 1 and 2 select
        /// PoseHead's branches. rear, hit, lift and weight are the largest envelope values across
        /// all units mapped to this head.
        /// </summary>
        struct HeadAct
        {
            public int move;
            public float phase;
            public Vector3 at;
            public float rear, hit, lift, weight;
        }

        public Gatehound()
        {
            Radius = 2.4f;
            HalfHeight = 2.2f;
            AttackRange = 2.6f;
            AttackDuration = 1.3f;
            AttackCooldown = 2.8f;
            Lunge = 1.3f;
            DeathDuration = 2.6f;
            SinkDuration = 1.8f;
            SpawnDuration = 2.4f;
            BloodColor = new Color(0.3f, 0.08f, 0.03f);
        }

        protected override RigBuilder MakeBuilder() => new RigBuilder(0.13f);
        protected override float GlowStrength => 3.0f;

        protected override void Build(RigBuilder b)
        {
            var skin = Hex(0x151213);
            var mane = Hex(0x0a0808);
            var maneD = Hex(0x241c1a);
            var mottle = Hex(0x33241e);
            var jawIn = Hex(0x4a1a14);
            var boneL = Hex(0xd6d0be);
            var bone = Hex(0xa99f8a);
            var tooth = Hex(0xddd3b8);
            var iron = Hex(0x3a3434);
            var ironL = Hex(0x5a5250);
            var maneL = Hex(0x5e3420);
            var eye = b.Glow(Hex(0xff8a1a));
            var eyeH = b.Glow(Hex(0xc0400a));
            var embB = b.Glow(Hex(0xffb020));
            var tongue = b.Glow(Hex(0xff6a10));

            // Parent -1 makes this the top of the hierarchy; every other bone hangs off it through
            // the pelvis.
            root = b.Bone("Root", -1, Vector3.zero, Vector3.zero);

            // ---- pelvis: the hindquarters ----
            pelvis = b.Bone("Pelvis", root, new Vector3(0, 21f, -15f), Vector3.zero);
            var g = b[pelvis];
            g.Ellipsoid(0, 0, 0, 8.5f, 8f, 10f, skin);
            g.Ellipsoid(0, 1f, 8f, 8f, 8f, 7f, skin);
            // Spine ridge: for z = -8, -5, ... 10 (seven columns), scan down from y = 12 at x = 0
            // to the topmost filled voxel. Two bone voxels and a light cap go on top of it, then
            // the scan stops. A column with nothing filled gets no ridge.
            for (int z = -8; z <= 12; z += 3)           // bony ridge along the spine
            {
                for (int y = 12; y >= 0; y--)
                    if (g.Has(0, y, z)) { g.Box(-1, y + 1, z, 1, y + 2, z, bone); g.Set(0, y + 3, z, boneL); break; }
            }
            VoxelArt.Mottle(g, mottle, 4f, 0.62f, 431);
            VoxelArt.Drips(g, -8, 8, -9, 12, 0, -8, 1, 4, mane, maneD, 432, 0.6f);
            VoxelArt.Tufts(g, new Vector3(0, .5f, -.85f), 2, .2f, mane, maneD, 433);
            g.Grime(0.14f, 434);

            // ---- chest: broad breastbone the three necks grow out of ----
            chest = b.Bone("Chest", pelvis, new Vector3(0, 4f, 19f), Vector3.zero);
            g = b[chest];
            g.Ellipsoid(0, 0, 0, 12.5f, 11f, 11f, skin);
            g.Ellipsoid(0, 5f, -2f, 13.5f, 7f, 9f, skin);
            g.Ellipsoid(0, -3f, 7f, 8f, 8f, 5f, maneD);   // deep brisket
            // C# remainder keeps the sign of z, so across z = -9, -7 ... 5 only z = 1 and z = 5
            // give z % 4 == 1 and use bone; the other six hoops use boneL.
            for (int z = -9; z <= 5; z += 2)              // ribs, hoop-carved
                for (int side = -1; side <= 1; side += 2)
                    VoxelArt.Arc(g, new Vector3(0, 0, z), new Vector3(side, 0, 0),
                        Vector3.up, 12.8f, 10.5f, -60f, 40f, 0.55f, z % 4 == 1 ? bone : boneL);
            g.Box(-1, -7, 11, 1, 3, 12, bone);
            // Bars at z = -6, -4, -2, 0 and 2 are used as heights; -4 and 0 give z % 4 == 0 and
            // take boneL.
            for (int z = -6; z <= 2; z += 2) g.Box(-6, z, 10, 6, z, 10, z % 4 == 0 ? boneL : bone);
            // The loop value x is passed as the z coordinate, so this places ridge columns at z =
            // -10, -7, -4, -1, 2 and 5 along the chest top, in the same way as the pelvis ridge.
            for (int x = -10; x <= 6; x += 3)
                for (int y = 14; y >= 0; y--)
                    if (g.Has(0, y, x)) { g.Box(-1, y + 1, x, 1, y + 2, x, bone); g.Set(0, y + 3, x, boneL); break; }
            for (int i = 0; i < 16; i++)        // glowing runes across the breast
            {
                // Each stroke's x, y and slant come from Hash with channel 1, 2 or 3 and seed 435.
                // Strokes with i = 0, 3, 6 ... use eye, the rest use eyeH.
                float x = (VoxelArt.Hash(i, 1, 435) - .5f) * 16f, y = VoxelArt.Hash(i, 2, 435) * 12f - 8f;
                g.Line(new Vector3(x, y, 10.5f), new Vector3(x + (VoxelArt.Hash(i, 3, 435) - .5f) * 7f, y - 4f, 9.5f), 0.4f, i % 3 == 0 ? eye : eyeH);
            }
            VoxelArt.Mottle(g, mottle, 4f, 0.64f, 436);
            VoxelArt.Drips(g, -11, 11, -10, 10, 0, -12, 1, 4, mane, maneD, 437, 0.55f);
            g.Grime(0.13f, 438);

            // ---- three necks & heads ----
            var neckAt = new[] { new Vector3(-9f, 4f, 7f), new Vector3(0, 7f, 10f), new Vector3(9f, 4f, 7f) };
            // Each head is a chain of neck, head and jaw. The neck hangs off the chest, tilted -10
            // and yawed by NeckYaw[k], and the names take the suffix L, C or R from k.
            for (int k = 0; k < 3; k++)
            {
                neck[k] = b.Bone("Neck" + "LCR"[k], chest, neckAt[k], new Vector3(-10f, NeckYaw[k], 0));
                head[k] = b.Bone("Head" + "LCR"[k], neck[k], new Vector3(0, 4f, 6f), Vector3.zero);
                jaw[k] = b.Bone("Jaw" + "LCR"[k], head[k], new Vector3(0, -2f, 3f), Vector3.zero);

                g = b[neck[k]];
                g.Line(new Vector3(0, -2f, -2f), new Vector3(0, 4f, 6f), 4f, skin, 3.4f);
                VoxelArt.Arc(g, new Vector3(0, 1f, 2f), Vector3.right, new Vector3(0, .8f, -.6f), 4.5f, 4.5f, -30f, 250f, 0.8f, iron);  // collar wraps the throat
                for (int i = 0; i < 6; i++)     // spikes around the neck
                {
                    // Angles run from -20 to 205 degrees in 45 degree steps, so the spikes cover
                    // an arc rather than a full ring. For i = 0, p is about (4.23, -0.23, 2.92),
                    // and the spike runs outward from p to 1.35 times p.
                    float a = (i * 45f - 20f) * Mathf.Deg2Rad;
                    var p = new Vector3(Mathf.Cos(a) * 4.5f, 1f + Mathf.Sin(a) * 3.6f, 2f - Mathf.Sin(a) * 2.7f);
                    g.Line(p, p * 1.35f, 0.5f, ironL, 0);
                }
                VoxelArt.Chain(g, new Vector3(0, -3f, 3f), new Vector3(1, -8f, 5f), 2.2f, iron, maneL);  // a length of chain slung across the neck
                VoxelArt.Mottle(g, mottle, 3f, 0.65f, 439 + k);
                g.Grime(0.12f, 442 + k);

                g = b[head[k]];
                g.Ellipsoid(0, 1f, 0, 5f, 4.5f, 5f, skin);                                   // brain-case, proud of the neck
                g.Line(new Vector3(0, 0, 2), new Vector3(0, -1f, 11f), 3.4f, skin, 2.4f);    // muzzle — a long box
                g.Line(new Vector3(0, 2f, 2), new Vector3(0, 1f, 9f), 2.2f, maneD, 1.4f);    // a ridge down the snout
                g.Ellipsoid(0, 0, 11.5f, 1.6f, 1.4f, 1.2f, mane);                            // nose
                for (int s = -1; s <= 1; s += 2)
                {
                    // The loop value z is used as the height. Integer division narrows the shelf:
                    // at z = 3 it spans x 2 to 5 on each side, and at z = 7 it spans 3 to 3.
                    for (int z = 3; z <= 9; z++)                                             // heavy brow shelf shading the eyes
                        g.Box(s * (2 + (z - 3) / 3), z, -2, s * (5 - (z - 3) / 2), z, -1, skin);
                    g.Box(s * 3, 4, -1, s * 3, 6, -1, jawIn);                                // deep-set eyes
                    g.Box(s * 2, 2, 5, s * 3, 3, 5, embB);                                   // cheek is lit from the jaws underneath
                    for (int z = 5; z <= 11; z += 2) g.Box(s * 2, -3, z, s * 2, -2, z, tooth);   // upper teeth
                    g.Box(s * 2, -5, 10, s * 2, -2, 10, tooth);
                }
                // Carving comes after the brow and teeth, so any voxel already placed inside x
                // -2..2, y -4..-2, z 3..12 is cleared before the lining and tongue are laid.
                g.EraseBox(-2, -4, 3, 2, -2, 12);                                            // open mouth
                g.Box(-2, -1, 3, 2, -1, 11, jawIn);
                g.Box(-1, -1, 3, 1, -1, 6, tongue);
                VoxelArt.Mottle(g, mottle, 2.5f, 0.68f, 445 + k);
                g.Grime(0.08f, 448 + k);

                g = b[jaw[k]];
                g.Line(new Vector3(0, -1.5f, 0), new Vector3(0, -2f, 8f), 2.4f, skin, 1.6f);
                // Hollows the top of the jaw line. The lining, tongue and teeth that follow are
                // drawn after it, so they survive.
                g.EraseBox(-3, 0, -1, 3, 3, 10);
                g.Box(-1, -1, 0, 1, -1, 7, jawIn);
                g.Box(-1, -1, 0, 1, -1, 3, tongue);
                // Three lower teeth per side, at z = 2, 5 and 8.
                for (int s = -1; s <= 1; s += 2) for (int k2 = 2; k2 <= 8; k2 += 3)
                    { g.Box(s * 2, 0, k2, s * 2, 1, k2, tooth); }
                VoxelArt.Drips(g, -2, 2, 0, 7, -2, -6, 1, 3, mane, jawIn, 451 + k, .5f);
            }

            // ---- tail: four tapering segments off the rump ----
            for (int s = 0; s < TailSegs; s++)
            {
                // Segment 0 sits on the pelvis at (0, 3, -9), pitched -30. Each later segment sits
                // on the previous one at z = -7, the length of the segment drawn below. Segment 1
                // pitches -20 and segments 2 and 3 pitch 15, all with a yaw of 8.
                int t = b.Bone("Tail" + s, s == 0 ? pelvis : tail0 + s - 1, s == 0 ? new Vector3(0, 3f, -9f) : new Vector3(0, 0, -7f), s == 0 ? new Vector3(-30f, 0, 0) : new Vector3(s == 1 ? -20f : 15f, 8f, 0));
                if (s == 0) tail0 = t;
                g = b[t];
                // Radius tapers linearly from 2.6 to 0.8 across the whole tail: segment 0 runs
                // from 2.6 to 2.15, and segment 3 from 1.25 to 0.8.
                float r0 = Mathf.Lerp(2.6f, 0.8f, s / (float)TailSegs), r1 = Mathf.Lerp(2.6f, 0.8f, (s + 1f) / TailSegs);
                g.Line(Vector3.zero, new Vector3(0, 0, -7f), r0, skin, r1);
                // Spurs sit at i = 1, 4 and 7 behind the joint, on top of the tapering radius
                // rounded down.
                for (int i = 1; i <= 7; i += 3)              // bone spurs along the back of the tail
                    g.Set(0, Mathf.FloorToInt(Mathf.Lerp(r0, r1, i / 7f)), -i, boneL);
                VoxelArt.Drips(g, -2, 2, -7, 0, 2, -3, 1, 2, mane, maneD, 454 + s, .4f);
            }

            // ---- limbs ----
            int armL = b.Bone("ArmL", chest, new Vector3(-10, -5f, 4f), Vector3.zero), elbowL = b.Bone("ElbowL", armL, new Vector3(0, -10f, 0), Vector3.zero), pawL = b.Bone("PawL", armL + 1, new Vector3(0, -10f, 0), Vector3.zero);
            int armR = b.Bone("ArmR", chest, new Vector3(10, -5f, 4f), Vector3.zero), elbowR = b.Bone("ElbowR", armR, new Vector3(0, -10f, 0), Vector3.zero), pawR = b.Bone("PawR", armR + 1, new Vector3(0, -10f, 0), Vector3.zero);
            int hipL = b.Bone("HipL", pelvis, new Vector3(-8, -3f, -1f), Vector3.zero), hockL = b.Bone("HockL", hipL, new Vector3(0, -10f, 0), Vector3.zero), footL = b.Bone("FootL", hipL + 1, new Vector3(0, -10f, 0), Vector3.zero);
            int hipR = b.Bone("HipR", pelvis, new Vector3(8, -3f, -1), Vector3.zero), hockR = b.Bone("HockR", hipR, new Vector3(0, -10f, 0), Vector3.zero), footR = b.Bone("FootR", hipR + 1, new Vector3(0, -10f, 0), Vector3.zero);
            // s is the upper limb bone, s + 1 the middle bone and s + 2 the paw; the seeds are
            // offset by s so each limb mottles differently.
            foreach (var s in new[] { armL, armR, hipL, hipR })
            {
                bool fore = s == armL || s == armR;
                g = b[s];
                g.Line(Vector3.zero, new Vector3(0, -10f, 0), fore ? 4.8f : 4.6f, skin, fore ? 3.6f : 3f);
                g.Ellipsoid(0, -3f, 0, fore ? 4.6f : 5f, 5.5f, 5f, skin);
                VoxelArt.Mottle(g, mottle, 3f, .62f, s + 460);
                VoxelArt.Drips(g, -4, 4, -4, 4, -3, -10, 1, 3, mane, maneD, s + 470, .4f);
                g.Grime(0.13f, s);
                g = b[s + 1]; int d = s + 2;
                g.Line(Vector3.zero, new Vector3(0, -10f, 0), 3.2f, skin, 2.6f);
                g.Ellipsoid(0, 0, 0, 2.8f, 2.8f, 2.8f, maneD);
                // Shoe ring: every voxel whose horizontal distance from the axis lies between 2.1
                // and 3.5 is set. For example, (3, 0) at 3.0 and (2, 2) at 2.83 are in, while (1,
                // 1) at 1.41 is out. The lower layer, y = -9, uses ironL.
                for (int y = -9; y <= -8; y++)              // iron shoe: a dull ring around the hoof
                    for (int x = -4; x <= 4; x++) for (int z = -4; z <= 4; z++)
                    {
                        float rr = Mathf.Sqrt(x * x + z * z);
                        if (Mathf.Abs(rr - 2.8f) < 0.7f) g.Set(x, y, z, y == -9 ? ironL : iron);
                    }
                g.Grime(0.13f, s + 1);
                g = b[d];                                   // paw: a shallow dome, not a boot
                g.Ellipsoid(0, 0, 1.5f, 3.4f, 1.8f, 3.6f, mane);
                // Claws sit at x = -3.3, -1.1, 1.1 and 3.3, each aimed slightly outward by x *
                // 0.1.
                for (int i = 0; i < 4; i++)                 // four long curved claws reaching past the sole
                {
                    float x = -3.3f + i * 2.2f;
                    VoxelArt.Claw(g, new Vector3(x, .5f, 4f), new Vector3(x * .1f, -.45f, 1f).normalized, 4.0f, 0.9f, boneL);
                }
            }
        }

        protected override void AfterBake()
        {
            // Looked up by name, so the bone names in Build must match these strings.
            int armL = Rig.Find("ArmL"), armR = Rig.Find("ArmR"), hipL = Rig.Find("HipL"), hipR = Rig.Find("HipR");
            // Phase offsets pair diagonal legs: left fore with right hind at 0, and right fore
            // with left hind at 0.5.
            legs = new[]
            {
                Leg(armL, new Vector3(-12, 0, 13), 0.0f, -1, 0, flatFoot: true),
                Leg(armR, new Vector3( 12, 0, 13), 0.5f, -1, 0, flatFoot: true),
                Leg(hipL, new Vector3(-9, 0, -17), 0.5f, -1, 0, flatFoot: true),
                Leg(hipR, new Vector3( 9, 0, -17), 0.0f, -1, 0, flatFoot: true),
            };
        }

        public override void OnSpawned(Enemy e)
        {
            Sfx.Play(SfxId.Roar, 1.0f, 0.7f, 0.02f);    // the rousing roar when the gate brings one out
            Fx.Ring(e.FeetPosition, new Color(0.2f, 0.12f, 0.08f), 6f, 36, 1.1f);
        }
        public override void OnAttack(Enemy e)
        {
            // Compares squared distances, so the roar on attack only plays when the player is
            // within 30 units.
            if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 30f * 30f)
                Sfx.Play(SfxId.Roar, 0.7f, UnityEngine.Random.Range(0.8f, 0.95f), 0.04f);
        }
        public override void OnDeath(Enemy e) => Sfx.Play(SfxId.Roar, 0.9f, 0.55f, 0.02f);
        public override void Vocalize(Enemy e, float volume) => Sfx.Play(SfxId.Growl, volume * 2f, UnityEngine.Random.Range(0.45f, 0.6f), 0.03f);

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            // Adding the body's Seed offsets the idle sines, so several hounds don't move in
            // lockstep.
            float dt = i.Dt, t = i.Time + b.Seed;

            // A non-negative Death means the body is dying. Die poses it alone, and the early
            // return skips gait, heads and footfalls.
            if (i.Death >= 0)
            {
                Die(b, i.Death, t);
                return;
            }

            var horizVel = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z);
            float speed = horizVel.magnitude;
            float moving = ProcAnim.SmoothRange(0.05f, 1.0f, speed);
            // Stride rate: at speed 0 the sum 2.2 clamps up to 2.4, at speed 3 it is 3.1, and from
            // about 4.67 upward it holds at 3.6.
            float freq = Mathf.Clamp(2.2f + 0.30f * speed, 2.4f, 3.6f);
            // The phase is saved before AdvanceGait so the footfall check at the end can see
            // whether a plant was crossed this frame.
            float oldPh = b.Phase;
            AdvanceGait(b, freq, dt); float ph = b.Phase * Mathf.PI * 2f;

            float atk = i.Attack;
            // A State[5] near 0 picks the centre head, near 1 the left and near 2 the right, so
            // bites cycle centre, left, right.
            int attacker = b.State[5] < .5f ? 1 : b.State[5] < 1.5f ? 0 : 2;    // state[5] picks which head bites next
            // State[6] is raised while an attack runs. The first frame with no attack advances
            // State[5] modulo 3 and clears the flag, so each attack moves the turn on exactly once
            // (for example, 2 becomes 0).
            if (atk < 0 && b.State[6] > 0) { b.State[5] = (b.State[5] + 1f) % 3f; b.State[6] = 0f; }
            if (atk >= 0) b.State[6] = 1f;
            // Attack progress is scaled so that 0.8 maps to the end of the bump; larger values
            // clamp there.
            float bite = atk >= 0 ? ProcAnim.Bump(Mathf.Clamp01(atk / .8f)) : 0f;
            float hurting = 1f - i.Spawn;

            var boss = b.Boss;
            // The Scream flag is consumed here, so the timer restarts once per scream. The bump
            // then plays over the first 1.4 seconds.
            if (boss != null && boss.Scream) { boss.Scream = false; b.State[4] = 0f; }    // state[4] = seconds since the phase-two scream
            b.State[4] += dt;
            float scream = boss != null ? ProcAnim.Bump(Mathf.Clamp01(b.State[4] / 1.4f)) : 0f;

            // Boss units drive individual heads; the torso only follows their hits and lifts.
            float hitSum = 0f, liftSum = 0f;
            if (boss != null)
            {
                // Tracks the driven head whose unit is furthest along. State[10] keeps the last
                // such head across frames in which no unit is active.
                int newest = -1; float newestP = -1f;
                for (int h = 0; h < 3; h++)
                {
                    acts[h] = ActOf(boss, h);
                    if (acts[h].move < 0) continue;
                    if (acts[h].phase > newestP) { newestP = acts[h].phase; newest = h; }
                    // Only strike units (move 0) feed hitSum and only rearing units (move 2) feed
                    // liftSum; move 1 adds nothing to the torso.
                    if (acts[h].move == 0) hitSum = Mathf.Max(hitSum, acts[h].hit);
                    else if (acts[h].move == 2) liftSum = Mathf.Max(liftSum, acts[h].lift);
                }
                if (newest >= 0) b.State[10] = newest;
            }
            float exposed = boss != null ? boss.Exposed : 0f;
            // State[10] is a float, so it is cast and clamped into 0..2 before it is used as a
            // head index.
            int exposedHead = Mathf.Clamp((int)b.State[10], 0, 2);

            // ---- body: a slouching lope, hindquarters bunching and driving ----
            float drive = Mathf.Sin(ph) * moving;
            Offset(b, pelvis, new Vector3(drive * 0.10f, Mathf.Abs(Mathf.Sin(ph)) * 0.12f * moving - bite * 0.25f - liftSum * 0.2f, bite * 0.30f + hitSum * 0.45f));
            Rot(b, pelvis, 2f + b.HitPitch.Value * 0.15f, drive * 3f, Bank(b, 0.010f, 8f));
            float chestBounce = Mathf.Sin(t * 1.2f) * 1.5f;
            Rot(b, chest, 3f + chestBounce + bite * 8f + hitSum * 8f - liftSum * 10f - scream * 12f - exposed * 6f + b.HitPitch.Value * 0.2f - hurting * 30f,
                -drive * 4f, drive * 3f + b.HitRoll.Value * 0.2f);

            // The heads' own attention: toward the player, with a restless per-head drift so they don't look like one piece
            float aggro = ProcAnim.SmoothRange(18f, 6f, i.Distance);
            for (int k = 0; k < 3; k++)
            {
                float hb = k == attacker ? bite : 0f;
                var toTarget = LookAngles(b[head[k]], i.Target + Vector3.up * 0.5f);
                // Each head gets its own frequency (0.6, 0.81, 1.02) and phase, so the drift
                // differs between heads.
                float wander = Mathf.Sin(t * (0.6f + k * 0.21f) + k * 2.1f) * 15f * (1f - aggro);
                // Target yaw is clamped to ±40 and scaled by 0.7, then split half to the neck and
                // half to the head.
                float yaw = Mathf.Clamp(toTarget.x, -40f, 40f) * 0.7f + wander;
                float neckPitch = 6f + hb * 25f - hurting * 35f + Mathf.Sin(t * 1.3f + k) * 3f;
                float neckYaw = yaw * 0.5f;
                float headPitch = Mathf.Clamp(toTarget.y, -25f, 25f) * 0.6f - hb * 15f + Mathf.Sin(ph * 2f + k) * 2f * moving;
                float headYaw = yaw * 0.5f;
                float scanPhase = Mathf.Sin(t * (2.4f + k * 0.7f) + k * 2f);
                float scan = Mathf.Max(0f, scanPhase) * aggro * 12f;
                float attackGape = 14f + scan + hb * 30f + hurting * 35f;
                if (boss != null)
                {
                    // The boss pose is blended in first and the exposed and scream offsets are
                    // added on top. SmoothYaw runs last, so it eases only the final neck yaw.
                    PoseHead(b, k, acts[k], t, ref neckPitch, ref neckYaw, ref headPitch, ref headYaw, ref attackGape);
                    if (k == exposedHead && exposed > 0f)          // the exposed head rears back, trembling, jaws wide
                    {
                        neckPitch -= 30f * exposed;
                        // An exposed centre head shakes ±8 degrees, while the left or right head
                        // swings -22 or +22 degrees, scaled by exposed.
                        neckYaw += (k == 1 ? Mathf.Sin(t * 9f) * 8f : (k - 1) * 22f) * exposed;
                        headPitch -= 12f * exposed + Mathf.Sin(t * 40f) * 3f * exposed;  // kept moving, never settling
                        attackGape += 36f * exposed;
                    }
                    neckPitch -= scream * 38f;                      // all three rear back at once
                    headPitch -= scream * 18f;
                    attackGape += scream * (40f + Mathf.Sin(t * 31f + k) * 6f);
                    neckYaw = SmoothYaw(b, k, neckYaw, dt);
                }
                RotBind(b, neck[k], neckPitch, neckYaw, 0);
                // Base roll tilts the left head -6 and the right +6, plus a slow sway.
                Rot(b, head[k], headPitch, headYaw, (k - 1) * 6f + Mathf.Sin(t * 0.8f + k * 2f) * 5f);
                Rot(b, jaw[k], attackGape, 0, 0);
            }

            // ---- tail: sinuous wiggle out of phase with the body, counterbalancing the run ----
            float whip = Mathf.Sin(t * 1.3f) * 10f + Mathf.Sin(ph) * 8f * moving;
            for (int s = 0; s < TailSegs; s++)
                RotBind(b, tail0 + s, Mathf.Sin(t * 1.1f - s * 0.6f) * 3f, whip * (0.5f + s * 0.25f) * Mathf.Cos(t * 0.2f - s * 0.5f), 0);

            StepLegs(b, legs, 0.6f, freq, 0.45f, moving, 1.3f);
            // Checking both the phase and the half-shifted phase gives one thud for each diagonal
            // pair. A thud needs moving above 0.4 and the player within 35 units.
            if (ProcAnim.Planted(oldPh, b.Phase) || ProcAnim.Planted(oldPh + 0.5f, b.Phase + 0.5f))
                if (moving > 0.4f && Player.Instance != null && (b.Model.position - Player.Instance.Position).sqrMagnitude < 35f * 35f)
                    Sfx.Play(SfxId.Thud, 0.4f, 0.7f, 0.1f);
        }

        void Die(MonsterBody b, float d, float t)
        {
            // k eases in from the start of death; fold only starts once d passes 0.6. The pelvis
            // sinks by 1.7 and rolls 70 degrees toward the side given by the sign of DeathDir.x.
            float k = ProcAnim.Smooth01(d), fold = ProcAnim.Smooth01(d - 0.6f);
            float dir = b.DeathDir.x >= 0 ? 1f : -1f;
            Offset(b, pelvis, new Vector3(0, -1.7f * k, 0));
            Rot(b, pelvis, 0, 0, dir * 70f * fold);
            Rot(b, chest, 6f * k, 0, 0);
            for (int h = 0; h < 3; h++)                 // heads drop one after another, left first
            {
                // Head h starts dropping at d = 0.3h and takes 0.7: the left head from 0 to 0.7,
                // the centre from 0.3 to 1.0, the right from 0.6 to 1.3.
                float hf = ProcAnim.Smooth01((d - h * 0.30f) / 0.7f);
                // Necks roll outward as they fall: left -20, right +20, centre 0.
                RotBind(b, neck[h], 40f * hf, 0f, (h - 1) * 20f * hf);
                Rot(b, head[h], 20f * hf, 0, 0);
                Rot(b, jaw[h], 14f + 30f * hf, 0, 0);
            }
            for (int L = 0; L < legs.Length; L++)
            {
                var s = legs[L];
                // Each foot target moves out by 40% of its neutral x and rises to Sole plus 0.8k.
                Reach(b, s, s.Neutral + new Vector3(s.Neutral.x * 0.4f * k, s.Sole + 0.8f * k, 0));   // legs splay out
            }
        }

        /// <summary>
        /// A scream timer of 9 starts well past the 1.4-second window, so no scream plays at reset.
        /// The bite turn starts on the centre head, and the centre is the default exposed head.
        /// </summary>
        public override void OnReset(MonsterBody b) { b.State[4] = 9f; b.State[5] = 0f; b.State[6] = 0f; b.State[10] = 1f; }

        // ---------- boss drive ----------

        // Which boss unit drives each head this frame: the newest unit still before
        // phase 0.75, else the newest one.
        static HeadAct ActOf(BossPose boss, int head)
        {
            // The -1 move and phase mark "no unit". The envelope fields start at zero and stay
            // there if no unit maps to this head.
            var a = new HeadAct { move = -1, phase = -1f };
            int inWindow = -1, newest = -1; float p0 = -1f, pm = -1f;
            // Four boss slots. A unit u drives head u % 3 with move u / 3, so unit 5 drives the
            // right head with move 1; negative units are empty slots.
            for (int s = 0; s < 4; s++)
            {
                int u = boss.Limb[s];
                if (u < 0 || u % 3 != head) continue;
                float p = boss.Phase[s];
                float up = Up(p), dn = Down(p), bk = Back(p);
                // Over a unit's phase, Up rises across 0 to 0.5, Down across 0.5 to 0.6 and Back
                // across 0.75 to 1. So rear covers the wind-up, hit covers the down-stroke until
                // recovery, lift covers everything up to recovery, and weight fades in over the
                // first 0.12 and out with Back.
                a.rear = Mathf.Max(a.rear, up * (1f - dn));
                a.hit = Mathf.Max(a.hit, dn * (1f - bk));
                a.lift = Mathf.Max(a.lift, up * (1f - bk));
                a.weight = Mathf.Max(a.weight, ProcAnim.Smooth01(p / 0.12f) * (1f - bk));
                // Phase 0.75 is where Back begins, so a unit not yet recovering wins over one that
                // is further along but already returning.
                if (p < 0.75f && p > p0) { p0 = p; inWindow = s; }
                if (p > pm) { pm = p; newest = s; }
            }
            int pick = inWindow >= 0 ? inWindow : newest;
            if (pick < 0) return a;
            a.move = boss.Limb[pick] / 3;
            a.phase = boss.Phase[pick];
            a.at = boss.At[pick];
            return a;
        }

        void PoseHead(MonsterBody b, int k, in HeadAct a, float t,
            ref float neckPitch, ref float neckYaw, ref float headPitch, ref float headYaw, ref float jawOpen)
        {
            if (a.move < 0) return;
            var toward = LookAngles(b[neck[k]], a.at);
            float yaw = Mathf.Clamp(toward.x - NeckYaw[k], -50f, 50f);   // relative to the neck's own yaw
            // Only targets above the neck raise the strike; anything below clamps to 0.
            float up = Mathf.Clamp(toward.y, 0f, 40f);
            float np, hp, jo;
            if (a.move == 0)        // arc the neck, snap down, jaws fire out the down-stroke
            {
                // For a full wind-up (rear 1, hit 0) the neck pitches -22 and the jaw opens 60.
                // Once hit reaches 1 and rear falls to 0, the neck pitches 26 + up * 0.5 and the
                // jaw closes to 2.
                np = -22f * a.rear + (26f + up * 0.5f) * a.hit;
                hp = -8f * a.rear + 6f * a.hit;
                jo = 14f + 46f * a.rear - 12f * a.hit;
            }
            else if (a.move == 1)   // the head drops low and rakes, jaws chattering
            {
                np = -26f * a.rear + (10f + up * 0.4f) * a.hit;
                hp = -10f * a.rear + 4f * a.hit;
                jo = 14f + 10f * a.rear + (44f + Mathf.Sin(t * 33f + k) * 4f) * a.hit;
            }
            else                    // rear straight back and spew
            {
                // The rearing move ignores the target's direction and faces straight ahead.
                yaw = 0f;
                np = -50f * a.lift;
                hp = -30f * a.lift;
                jo = 14f + 22f * a.rear + (40f + Mathf.Sin(t * 27f + k) * 5f) * a.hit;
            }
            // weight blends from the idle pose to the boss pose. Of the target yaw, three quarters
            // goes to the neck and one quarter to the head.
            float w = a.weight;
            neckPitch = Mathf.Lerp(neckPitch, np, w);
            neckYaw = Mathf.Lerp(neckYaw, yaw * 0.75f, w);
            headPitch = Mathf.Lerp(headPitch, hp, w);
            headYaw = Mathf.Lerp(headYaw, yaw * 0.25f, w);
            jawOpen = Mathf.Lerp(jawOpen, jo, w);
        }

        // Ease each neck's yaw so it doesn't snap between targets.
        static float SmoothYaw(MonsterBody b, int k, float target, float dt)
        {
            // Each head has its own smoother, S0, S1 or S2; any k other than 0 or 1 uses S2.
            switch (k)
            {
                case 0: return b.S0.Step(target, 4f, 0.85f, dt);
                case 1: return b.S1.Step(target, 4f, 0.85f, dt);
                default: return b.S2.Step(target, 4f, 0.85f, dt);
            }
        }

        /// <summary>
        /// Up, Down and Back are the phase windows that ActOf combines into its rear, hit, lift and
        /// weight envelopes.
        /// </summary>
        static float Up(float p) => ProcAnim.Smooth01(p / 0.5f);
        static float Down(float p) => ProcAnim.Smooth01((p - 0.5f) / (0.6f - 0.5f));
        static float Back(float p) => ProcAnim.Smooth01((p - 0.75f) / 0.25f);
    }
}
