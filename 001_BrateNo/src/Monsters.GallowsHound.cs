/*
 * Defines a two-headed quadruped monster species: the constructor sets its size, combat and timing
 * values, `Build` creates the bone hierarchy and then sculpts voxels onto each bone, `AfterBake`
 * looks up the four leg roots by name and builds gait specs, and `Animate` poses the rig every
 * frame from `MonsterInput`, handing off to `Die` once a death time is present. The bone indices
 * stored in fields during `Build` are the shared state that `Animate` and `Die` read. `legs`
 * exists only after `AfterBake`, and `Die` reads `legs.Length`, so baking must happen before any
 * animation call. Several bones are addressed by offset (`rope0 + i`, `lArm + 1`, `tail0 + 1`),
 * which relies on each `Bone` call returning the index right after the previous one.
 */
using UnityEngine;
using static BrateNo.ProcAnim;
using static BrateNo.VoxelArt;

namespace BrateNo
{
    /// <summary>
    /// GALLOWS HOUND — a two-headed quadruped. Barrel body ringed with rib arcs,
    /// two skulls with snapping underjaws on split necks, four claw-footed legs
    /// and a short tail. A five-segment rope hangs from its chest and ends in a
    /// noose knot.
    /// </summary>
    public sealed class GallowsHound : MonsterSpecies
    {
        /// <summary>
        /// Bone indices filled in by `Build` and read back every frame by `Animate` and `Die`.
        /// </summary>
        int root, pelvis, chest, tail0, rope0;
        const int RopeSegments = 5;
        /// <summary>
        /// Per-head bones: index 0 is the left head (side -1), index 1 the right (side +1).
        /// </summary>
        readonly int[] neck = new int[2], head = new int[2], jaw = new int[2];
        /// <summary>
        /// Set in `AfterBake` in the order left arm, right arm, left hip, right hip, with gait
        /// phases 0, 0.5, 0.5 and 0.
        /// </summary>
        LegSpec[] legs;

        public GallowsHound()
        {
            Radius = 0.55f;
            HalfHeight = 0.6f;
            AttackRange = 1.2f;
            AttackDuration = 0.7f;
            AttackCooldown = 1.5f;
            Lunge = 1.9f;
            DeathDuration = 1.3f;
            SpawnDuration = 0.8f;
            BloodColor = new Color(0.22f, 0.04f, 0.04f);
        }

        protected override RigBuilder MakeBuilder() => new(0.055f);

        protected override void Build(RigBuilder b)
        {
            Color hide = Hex(0x161214), hideLo = Hex(0x0B090A), hideHi = Hex(0x2C1D1A),
                  eyeM = Hex(0x4A1E1C), belly = Hex(0x1E0A0A),
                  bone = Hex(0xD6D0BE), boneDk = Hex(0xA89F8A), boneHi = Hex(0xDDD3B8),
                  gums = Hex(0x5A1414), gumsDk = Hex(0x1A0404),
                  noose = Hex(0x7A6040), nooseDk = Hex(0x51402A), claw = Hex(0xCFC7B0);
            Color glow = b.Glow(Hex(0xFFB020));

            // --- logical skeleton --------------------------------------------
            root = b.Bone("Root", -1, Vector3.zero);
            pelvis = b.Bone("Pelvis", root, new Vector3(0, 17, -9));
            chest = b.Bone("Chest", pelvis, new Vector3(0, 2, 13));
            for (int s = 0; s < 2; s++)
            {
                float side = s == 0 ? -1f : 1f;
                // The necks splay outward: the left neck yaws -22 degrees and the right +22, each
                // offset 3.5 units to its side of the chest.
                neck[s] = b.Bone(s == 0 ? "NeckL" : "NeckR", chest, new Vector3(side * 3.5f, 2, 5), new Vector3(0, side * 22f, 0));
                head[s] = b.Bone(s == 0 ? "HeadL" : "HeadR", neck[s], new Vector3(0, 3, 5));
                jaw[s] = b.Bone(s == 0 ? "JawL" : "JawR", head[s], new Vector3(0, -1, 2));
            }
            tail0 = b.Bone("Tail0", pelvis, new Vector3(0, 2, -5), new Vector3(-60, 0, 0));
            b.Bone("Tail1", tail0, new Vector3(0, 0, -5), new Vector3(10, 0, 0));
            rope0 = b.Bone("Rope0", chest, new Vector3(2, -3, 7), new Vector3(-95f, -30f, 0f));
            // Holds one bend per rope bone after Rope0: the loop reads entries 0 to 3 for Rope1 to
            // Rope4, so `RopeSegments` cannot exceed five without more entries here.
            float[] ropeBend = { 5f, 0f, 80f, 6f };
            // Each rope bone parents to the one created just before it, `rope0 + i - 1`, which
            // only works while nothing is created between the rope bones.
            for (int i = 1; i < RopeSegments; i++)
                b.Bone("Rope" + i, rope0 + i - 1, new Vector3(0, 0, -6), new Vector3(ropeBend[i - 1], 0, 0));

            int lArm = b.Bone("ArmL", chest, new Vector3(-4, -3, 3));
            b.Bone("ElbowL", lArm, new Vector3(0, -9, 0));
            // `lArm + 1` is ElbowL because it was created right after ArmL. The same holds for
            // every leg below.
            b.Bone("PawL", lArm + 1, new Vector3(0, -8, 0));
            int rArm = b.Bone("ArmR", chest, new Vector3(4, -3, 3));
            b.Bone("ElbowR", rArm, new Vector3(0, -9, 0));
            b.Bone("PawR", rArm + 1, new Vector3(0, -8, 0));
            int lHip = b.Bone("HipL", pelvis, new Vector3(-4, -2, -1));
            b.Bone("HockL", lHip, new Vector3(0, -8, 0));
            b.Bone("FootL", lHip + 1, new Vector3(0, -8, 0));
            int rHip = b.Bone("HipR", pelvis, new Vector3(4, -2, -1));
            b.Bone("HockR", rHip, new Vector3(0, -8, 0));
            b.Bone("FootR", rHip + 1, new Vector3(0, -8, 0));

            // --- body: a tall barrel with a shoulder hump and spine dorsals --
            var g = b[pelvis];
            g.Ellipsoid(0, 0, 0, 4, 4.2f, 5.5f, hide);
            g.Ellipsoid(0, 0.5f, 5, 3.6f, 4, 4, hide);
            g.Mottle(hideHi, 3f, 0.6f, 101);
            g.Drips(-4, 4, -5, 8, 0, -6, 1, 4, hideLo, hideHi, 102, 0.6f);
            g.Tufts(new Vector3(0, 0.6f, -0.8f), 2, 0.2f, hideLo, hide, 103);
            g.Grime(0.14f, 101);

            g = b[chest];
            g.Ellipsoid(0, 0, -2, 4.8f, 5.6f, 7.5f, hide);
            g.Ellipsoid(0, 1.5f, 4.0f, 4.4f, 5, 3.5f, hide);
            // These boxes cut slots on both flanks, x from -6 to -3 and from 3 to 6. They run
            // before the belly ellipsoid, so belly voxels landing in those boxes stay.
            g.EraseBox(-6, -4, -8, -3, 2, 2);
            g.EraseBox(3, -4, -8, 6, 2, 2);
            g.Ellipsoid(0, -1, -3, 3.4f, 4, 5.5f, belly);
            g.TintEllipsoid(0, -1, -3, 2.6f, 3.2f, 4.5f, eyeM);
            // Ribs sit at z = -7, -5, -3, -1 and 1. C# remainder keeps the sign, so -7 % 4 is -3
            // and -5 % 4 is -1, and only z = 1 satisfies z % 4 == 1 and gets `boneDk`.
            for (int z = -7; z <= 1; z += 2)
            {
                // Each rib is two arcs, -75 to 55 and 125 to 255 degrees, leaving gaps between
                // them instead of a closed ring.
                g.Arc(new Vector3(0, 0, z), Vector3.right, Vector3.up, 4.6f, 5, -75, 55, 0.3f, z % 4 == 1 ? boneDk : bone);
                g.Arc(new Vector3(0, 0, z), Vector3.right, Vector3.up, 4.6f, 5, 125, 255, 0.3f, z % 4 == 1 ? boneDk : bone);
            }
            // At x = 0 and z = -8, -6 … 2, this scans down from y = 7 and recolors only the first
            // filled voxel, the topmost one on the midline. That gives a dark spine line over
            // whatever the ellipsoids and ribs left.
            for (int z = -8; z <= 3; z += 2)
                for (int y = 7; y >= 0; y--)
                    if (g.Has(0, y, z)) { g.Set(0, y, z, boneDk); break; }
            g.Mottle(hideHi, 3f, 0.62f, 104);
            g.Drips(-5, 5, -8, 6, 0, -7, 1, 5, hideLo, hideHi, 105, 0.65f);
            g.Grime(0.12f, 104);
            // rope loops at the shoulders
            for (int s = -1; s <= 1; s += 2)
            {
                // Two loops per shoulder, x = -3 and +3, each drawn as a full 360-degree arc on a
                // plane tipped back by the (0, 0.93, -0.37) axis, with the darker loop one unit
                // lower and forward.
                g.Arc(new Vector3(s * 3, 3, 6), Vector3.right, new Vector3(0, 0.93f, -0.37f), 2.9f, 3.2f, 0, 360, 0.7f, noose);
                g.Arc(new Vector3(s * 3, 2, 7), Vector3.right, new Vector3(0, 0.93f, -0.37f), 2.9f, 3.2f, 0, 360, 0.6f, nooseDk);
            }

            // --- heads: skull, crest, underjaw -------------------------------
            g.Ellipsoid(2, -2, 7, 1.4f, 1.6f, 1.4f, noose);
            for (int s = 0; s < 2; s++)
            {
                g = b[neck[s]];
                // Seeds are offset by `s`, so the left and right necks get different drip and
                // grime patterns.
                g.Line(new Vector3(0, -1, -1), new Vector3(0, 3, 5), 2.3f, hide, 1.9f);
                g.Drips(-2, 2, -1, 5, 2, -4, 1, 3, hideLo, hideHi, 106 + s, 0.6f);
                g.Grime(0.12f, 106 + s);

                g = b[head[s]];
                g.Ellipsoid(0, 0.5f, 0.5f, 3.2f, 2.9f, 3.3f, hide);
                g.Line(new Vector3(0, 0.5f, 1), new Vector3(0, -0.2f, 8), 2.0f, hide, 1.4f);   // brow
                g.Line(new Vector3(0, 1.5f, 1), new Vector3(0, 0.5f, 6), 1.2f, hideHi, 0.8f);  // sail crest along the snout
                g.Set(0, 0, 8, hideLo);                                                         // nose
                for (int f = -1; f <= 1; f += 2)
                {
                    // Integer division shapes the slash. For i = 0..3 the row at y = 2 + i spans
                    // from f·(1,1,2,2) to f·(3,3,3,2), so it narrows from three voxels to one as
                    // it rises.
                    for (int i = 0; i < 4; i++)                                                 // slash eyes
                        g.Box(f * (1 + i / 2), 2 + i, -1, f * (3 - i / 3), 2 + i, 0, hide);
                    g.Set(f * 2, 3, 0, eyeM);
                    g.Box(f, 1, 3, f * 2, 1, 3, glow);
                    for (int y = 3; y <= 7; y += 2)
                        g.Set(f, -2, y, boneHi);                                                // tooth row
                    g.Box(f, -3, 6, f, -2, 6, boneHi);                                          // eyetooth
                }
                g.EraseBox(-1, -3, 2, 1, -2, 8);
                g.Box(-1, -1, 2, 1, -1, 7, gums);
                g.Drips(-2, 2, -2, 1, 0, -3, 1, 3, hideLo, hide, 108 + s, 0.7f);
                g.Grime(0.08f, 108 + s);

                g = b[jaw[s]];
                g.Line(new Vector3(0, -1, 0), new Vector3(0, -1.5f, 5.5f), 1.3f, hide, 0.8f);
                g.Box(-1, 0, 1, 1, 0, 5, gumsDk);
                // Two teeth per side, at z = 2 and z = 5, pointing up from the jaw.
                for (int f = -1; f <= 1; f += 2)
                    for (int i = 2; i <= 5; i += 3) g.Set(f, 1, i, boneHi);                     // teeth up into the roof
                g.Drips(-1, 1, 0, 4, -1, -4, 1, 2, hideLo, eyeM, 110 + s, 0.5f);
            }

            // --- tail, and the rope hanging from the chest with a noose knot
            //     at its end -------------------------------------------------
            g = b[tail0];
            g.Line(Vector3.zero, new Vector3(0, 0, -5), 1.0f, hide, 0.8f);
            g.Drips(-1, 1, -5, 0, 1, -2, 1, 2, hideLo, hide, 112, 0.6f);
            g = b[tail0 + 1];
            g.Line(Vector3.zero, new Vector3(0, 0, -5), 0.8f, hideLo, 0.2f);
            // Each rope bone gets a six-voxel strand tinted dark at k = -1, -3 and -5, which bands
            // it.
            for (int i = 0; i < RopeSegments; i++)
            {
                g = b[rope0 + i];
                g.Line(Vector3.zero, new Vector3(0, 0, -6), 0.6f, noose, -1f);
                for (int k = -1; k >= -6; k -= 2)
                    g.Tint(-1, -1, k, 1, 1, k, nooseDk);
                // Only the last segment gets the knot: three short strokes from its tip at z = -6
                // to (-1,0,-8), (0,1,-8) and (1,0,-8).
                if (i == RopeSegments - 1)
                    for (int s = -1; s <= 1; s++)                                               // the noose knot
                        g.Line(new Vector3(0, 0, -6), new Vector3(s, s == 0 ? 1 : 0, -8), 0f, nooseDk, -1f);
            }

            // --- legs: three bones, knuckled handed claws --------------------
            int[] legInfo = { lArm, rArm, lHip, rHip };
            foreach (int start in legInfo)
            {
                // Hips get a thicker upper bone (1.8 against 1.4) plus a thigh ellipsoid. Arms get
                // neither.
                bool arm = start == lArm || start == rArm;
                g = b[start];
                g.Line(Vector3.zero, new Vector3(0, -9, 0), arm ? 1.4f : 1.8f, hide, 0.9f);
                if (!arm) g.Ellipsoid(0, -2, 0, 2.1f, 3.2f, 2.6f, hide);
                // Using the bone index as the seed gives each leg its own drip and grime pattern.
                g.Drips(-2, 2, -2, 2, -1, -4, 1, 2, hideLo, hideHi, start, 0.3f);
                g.Grime(0.12f, start);
                g = b[start + 1];
                g.Line(Vector3.zero, new Vector3(0, -8, 0), 0.75f, hide, 0.55f);
                g.Ellipsoid(0, 0, 0, 1.2f, 1.2f, 1.2f, boneDk);
                g.Grime(0.12f, start + 1);
                g = b[start + 2];
                g.Box(-1, -1, -1, 1, 0, 2, hideLo);
                for (int f = -1; f <= 1; f++)
                    Claw(g, new Vector3(f, -0.5f, 2), new Vector3(f * 0.25f, -0.3f, 1), 2.5f, 0.4f, claw);
            }
        }

        protected override void AfterBake()
        {
            // Leg roots are looked up by name on the baked `Rig`, not taken from the locals in
            // `Build`.
            int lArm = Rig.Find("ArmL"), rArm = Rig.Find("ArmR"), lHip = Rig.Find("HipL"), rHip = Rig.Find("HipR");
            // Left fore with right hind share phase 0 and right fore with left hind share 0.5, so
            // diagonal pairs move together.
            legs = new[]
            {
                Leg(lArm, new Vector3(-4.5f, 0, 8), 0.0f), Leg(rArm, new Vector3(4.5f, 0, 8), 0.5f),
                Leg(lHip, new Vector3(-4.5f, 0, -11), 0.5f), Leg(rHip, new Vector3(4.5f, 0, -11), 0.0f),
            };
        }

        public override void OnAttack(Enemy e)
        {
            // Compares squared distance with 14² to avoid a square root. With no player it uses
            // 1e6, which is above 196, so no growl plays.
            float d = Player.Instance != null ? (e.Position - Player.Instance.Position).sqrMagnitude : 1e6f;
            if (d < 14f * 14f) Sfx.Play(SfxId.Growl, 0.45f, Random.Range(1.0f, 1.2f), 0.06f);
        }
        public override void OnDeath(Enemy e) => Sfx.Play(SfxId.Growl, 0.35f, 0.75f, 0.06f);
        public override void Vocalize(Enemy e, float volume) =>
            Sfx.Play(SfxId.Growl, volume * 1.2f, Random.Range(0.95f, 1.15f), 0.05f);

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            // Adding the body's seed shifts every idle sine, so separate hounds don't move in
            // step.
            float dt = i.Dt, t = i.Time + b.Seed;
            if (i.Death >= 0f) { Die(b, i.Death, t); return; }

            var v = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z);
            float speed = SmoothRange(0.05f, 1.2f, v.magnitude);
            // At rest 0.8 is clamped up to 0.9. The cap of 1.8 is reached at a planar speed of
            // about 6.67.
            float freq = Mathf.Clamp(0.8f + 0.15f * v.magnitude, 0.9f, 1.8f);
            AdvanceGait(b, freq, dt);
            float ph = b.Phase * Mathf.PI * 2f;
            // Without an attack both `atk` and `lunge` stay off. With one, the lunge bump covers
            // `atk` from 0 to 0.8 and then holds at the clamped end.
            float atk = i.Attack >= 0f ? i.Attack : -1f;
            float lunge = atk >= 0f ? Bump(Mathf.Clamp01(atk / 0.8f)) : 0f;
            // `spawn` is 1 when `i.Spawn` is 0. That pitches the chest by -35 and pulls necks and
            // jaws with it, then eases off as `i.Spawn` reaches 1.
            float spawn = 1f - i.Spawn;

            // --- body: stiff spine, forelegs lead the lunge ------------------
            Offset(b, pelvis, new Vector3(0, Mathf.Abs(Mathf.Sin(ph)) * 0.035f * speed - lunge * 0.06f, lunge * 0.1f));
            Rot(b, pelvis, 3f * speed + b.HitPitch.Value * 0.3f, Mathf.Sin(ph) * 4f * speed, Bank(b, 0.01f, 12f));
            // Kept in a variable because each neck removes 0.4 of it below, so the heads don't
            // follow the chest's full pitch.
            float spinePitch = 4f * speed + lunge * 10f + Mathf.Sin(t * 2.4f) * 1.5f + b.HitPitch.Value * 0.5f - spawn * 35f;
            Rot(b, chest, spinePitch, -Mathf.Sin(ph) * 5f * speed, Mathf.Cos(ph) * 3f * speed + b.HitRoll.Value * 0.4f);

            // --- heads and snapping jaws: each head sweeps around when the
            //     target is far, tracks it when near, and darts in turn during
            //     a strike -------------------------------------------------------
            float trackW = SmoothRange(10f, 2.5f, i.Distance);
            for (int s = 0; s < 2; s++)
            {
                float side = s == 0 ? -1f : 1f;
                Vector2 ta = LookAngles(b[head[s]], i.Target + Vector3.up * 0.3f);
                // The left head's dart window starts at `atk` 0.1 and the right's at 0.45, each
                // 0.4 long, so the two heads strike one after the other.
                float dart = atk >= 0f ? Bump(Mathf.Clamp01((atk - (s == 0 ? 0.1f : 0.45f)) / 0.4f)) : 0f;
                // An 18-degree idle sweep that fades out as `trackW` rises.
                float wander = Mathf.Sin(t * (0.7f + s * 0.3f) + s * 2f) * 18f * (1f - trackW);
                // Each head has its own smoother with a different parameter (1.8 vs 1.6), and the
                // target yaw is clamped to ±50 degrees first.
                float yaw = s == 0
                    ? b.S0.Step(Mathf.Clamp(ta.x, -50f, 50f) + wander, 1.8f, 0.7f, dt)
                    : b.S1.Step(Mathf.Clamp(ta.x, -50f, 50f) + wander, 1.6f, 0.7f, dt);

                RotBind(b, neck[s], 10f - spinePitch * 0.4f + dart * 20f - spawn * 20f,
                    0f, side * Mathf.Sin(t * 1.3f + s) * 4f);
                Rot(b, head[s],
                    Mathf.Clamp(ta.y, -30f, 30f) * 0.6f + 8f - dart * 12f + Mathf.Sin(ph * 2f + s) * 2f * speed,
                    yaw * 0.7f, side * 6f + Mathf.Sin(t * 0.9f + s * 3f) * 6f);

                float snap = Mathf.Max(0f, Mathf.Sin(t * 3.1f + s * 2.3f)) * trackW * 14f; // resting chatter
                // The jaw rests open at 24 degrees and opens further with chatter, darting and
                // spawn.
                Rot(b, jaw[s], 24f + snap + dart * 26f + spawn * 20f, 0, 0);
            }

            // --- tail and rope: cascading sine trail -------------------------
            RotBind(b, tail0,
                Mathf.Sin(t * 1.4f) * 4f + speed * 10f, Mathf.Sin(ph) * 15f * speed + Mathf.Sin(t * 0.9f) * 8f, 0);
            for (int s = 0; s < RopeSegments; s++)
            {
                // Each segment lags the one above by 0.8 radians of phase, so the sway travels
                // down the rope.
                float trail = s * 0.8f;
                // Speed pulls the first segment back by up to 25 degrees and the others by 6. Side
                // sway grows from 4 to 16 degrees down the five segments.
                RotBind(b, rope0 + s,
                    Mathf.Sin(t * 1.7f - trail) * 4f - speed * (s == 0 ? 25f : 6f),
                    Mathf.Sin(t * 1.3f - trail + ph * 0.5f) * (4f + s * 3f) * (0.5f + speed), 0);
            }

            StepLegs(b, legs, 0.55f, freq, 0.16f, speed, 0.5f);
        }

        void Die(MonsterBody b, float d, float t)
        {
            // With `d` as elapsed death time, `k` completes over the first 0.45. The topple weight
            // `tw` starts at 0.2 and completes by 0.7, so the collapse begins before the roll.
            float k = Smooth01(d / 0.45f), tw = Smooth01((d - 0.2f) / 0.5f);
            // A `DeathDir.x` of exactly 0 counts as positive and leans the same way as a rightward
            // one.
            float lean = b.DeathDir.x >= 0 ? 1 : -1;
            Offset(b, pelvis, new Vector3(0, -0.55f * k, 0));
            Rot(b, pelvis, 0, 0, lean * 80f * tw);
            Rot(b, chest, 8 * k, 0, 0);
            for (int s = 0; s < 2; s++)
            {
                RotBind(b, neck[s], 35 * k, 0, (s == 0 ? -1 : 1) * 15 * tw);
                Rot(b, head[s], 20 * k, 0, 0);
                // The jaw twitch decays by exp(-3d): at d = 1 only about 5% of its 6-degree swing
                // is left.
                Rot(b, jaw[s], 30 * k + Mathf.Sin(t * 20f + s) * 6f * Mathf.Exp(-d * 3f), 0, 0);
            }
            for (int i = 0; i < legs.Length; i++)
            {
                var leg = legs[i];
                // Each foot moves outward by 40% of its neutral x and up by 0.35, so the legs
                // splay and lift as the body drops.
                Reach(b, leg, leg.Neutral + new Vector3(leg.Neutral.x * 0.4f * k, leg.Sole + 0.35f * k, -0.1f * k));
            }
        }
    }
}
