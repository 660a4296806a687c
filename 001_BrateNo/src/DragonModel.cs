/*
 * Builds a voxel dragon procedurally. Build first creates every bone through the RigBuilder and
 * stores the returned indices in a DragonBones record. It then fetches each bone's voxel grid with
 * b[index] and paints that bone's shape in its local coordinates. Shapes are built from a few
 * helpers (Hide for noisy ellipsoids, Ribs, Spike, Toe and polygon Membrane fills) plus the grid's
 * own Ellipsoid, Box, Line, Set and Grime calls. All variation comes from the hash H, keyed by
 * coordinates and a per-part seed, so repeated builds produce the same voxels.
 */
using UnityEngine;

namespace BrateNo
{
    public static class DragonModel
    {
        public const float VoxelSize = 0.5f;

        /// <summary>
        /// Bone offsets use the same units as the voxel coordinates painted into the grids: for
        /// example, the shoulder's arm line is 30 long and the elbow bone is placed 30 along x. The
        /// skeleton pass must come first because the geometry pass looks up every grid by the
        /// indices it records.
        /// </summary>
        public static DragonBones Build(RigBuilder b)
        {
            // The palette is created from the builder before any painting, because four of its
            // colours come from b.Glow.
            Pal p = new Pal(b);
            DragonBones d = new DragonBones();

            // ---- Skeleton -----------------------------------------------------
            d.Root   = b.Bone("Root", -1, Vector3.zero, default);
            d.Pelvis = b.Bone("Pelvis", d.Root, new Vector3(0f, 52f, -6f), default);
            d.Spine  = b.Bone("Spine", d.Pelvis, new Vector3(0f, 2f, 20f), new Vector3(-3f, 0f, 0f));
            d.Chest  = b.Bone("Chest", d.Spine, new Vector3(0f, 3f, 20f), new Vector3(-3f, 0f, 0f));
            // neckParent walks down the chain, so each neck segment is parented to the one before
            // it, starting from Chest; necks holds each segment's x rotation in degrees.
            float[] necks = { -22f, -10f, 0f, 13f };
            Vector3[] nOff = { new Vector3(0f, 6f, 15f), new Vector3(0f, 0f, 13f), new Vector3(0f, 0f, 13f), new Vector3(0f, 0f, 12f) };
            int neckParent = d.Chest;
            for (int i = 0; i < 4; i++) { d.Neck[i] = b.Bone("Neck" + i, neckParent, nOff[i], new Vector3(necks[i], 0f, 0f)); neckParent = d.Neck[i]; }
            d.Head   = b.Bone("Head", d.Neck[3], new Vector3(0f, 0f, 11f), new Vector3(25f, 0f, 0f));
            d.Jaw    = b.Bone("Jaw", d.Head, new Vector3(0f, -5f, 7f), default);
            d.Jet    = b.Bone("Jet", d.Head, new Vector3(0f, -2.5f, 31f), default);
            d.Charge = b.Bone("Charge", d.Head, new Vector3(0f, -2.5f, 52f), default);
            float[] tY = { -7f, -6f, -6f, -5f };
            // Each throat bone hangs below its own neck segment (y from tY), so the glowing throat
            // strips painted later follow the neck.
            for (int i = 0; i < 4; i++) d.Throat[i] = b.Bone("Throat" + i, d.Neck[i], new Vector3(0f, tY[i], 6f), default);
            float[] tpX = { -6f, -6f, -7f, -7f, -7f, -5f, -3f };
            int tp = d.Pelvis;
            // Tail segments chain backwards from the pelvis: the first is offset 12 back and 2
            // down, each later one 13 further back, pitched by tpX.
            for (int i = 0; i < 7; i++) { d.Tail[i] = b.Bone("Tail" + i, tp, i == 0 ? new Vector3(0f, -2f, -12f) : new Vector3(0f, 0f, -13f), new Vector3(tpX[i], 0f, 0f)); tp = d.Tail[i]; }
            for (int s = 0; s < 2; s++)
            {
                int sx = s == 0 ? -1 : 1; string Lr = s == 0 ? "L" : "R";
                // The knee and ankle are addressed as hip + 1 and hip + 2, here and in the leg
                // geometry below. These three calls (and the three fore-limb calls) must stay
                // consecutive so those indices hold.
                d.Hind[s] = b.Bone("HindHip" + Lr, d.Pelvis, new Vector3(sx * 10.5f, -5f, 0f), default);
                b.Bone("HindKnee" + Lr,  d.Hind[s],     new Vector3(0f, -26f, 0f), default);
                b.Bone("HindAnkle" + Lr, d.Hind[s] + 1, new Vector3(0f, -26f, 0f), default);
                d.Fore[s] = b.Bone("ForeArm" + Lr, d.Chest, new Vector3(sx * 12.5f, -6f, 6f), default);
                b.Bone("ForeElbow" + Lr,  d.Fore[s],     new Vector3(0f, -24f, 0f), default);
                b.Bone("ForeHand" + Lr,   d.Fore[s] + 1, new Vector3(0f, -26f, 0f), default);
            }
            // sx is -1 for the left side (s = 0) and +1 for the right, matching the limb loop
            // above.
            for (int s = 0; s < 2; s++) BuildWingBones(b, d, d.Wing[s], s == 0 ? -1 : 1);

            var P = b[d.Pelvis];
            Hide(P, p, 0f, 0f, 7f, 12.5f, 11.5f, 17f, 1);
            // A pair of BoneDark ellipsoids at x = ±11.5, mirrored by stepping s over -1 and +1.
            for (int s = -1; s <= 1; s += 2) P.Ellipsoid(s * 11.5f, 7f, 1f, 3f, 3.5f, 4.5f, p.BoneDark);
            // Four dorsal spikes at z = -2, 3, 8, 13, each leaning 2.5 backwards.
            for (int z = -2; z <= 14; z += 5) Spike(P, p, new Vector3(0f, 10.5f, z), new Vector3(0f, 16f, z - 2.5f), 1.7f);
            P.Grime(0.06f, 1);

            var S = b[d.Spine];
            Hide(S, p, 0f, -1f, 10f, 13.5f, 12.5f, 17f, 2);
            // Ribs receive the same rx, ry and cy as the Hide call above, so each rib traces the
            // hide's widest cross-section.
            Ribs(S, p, 13.5f, 12.5f, -1f, -3, 6, 4);
            for (int z = 0; z <= 18; z += 6) Spike(S, p, new Vector3(0f, 11f, z), new Vector3(0f, 19.5f, z - 3f), 2f);
            S.Grime(0.06f, 2);

            var C = b[d.Chest];
            Hide(C, p, 0f, -1f, 9f, 15.5f, 14.5f, 18f, 3);
            Ribs(C, p, 15.5f, 14.5f, -1f, -2, 0, 3);
            C.Ellipsoid(0f, -9f, 21f, 6f, 5f, 4f, p.BellyDark);
            for (int s = -1; s <= 1; s += 2) C.Ellipsoid(s * 14f, 8f, 3f, 3.5f, 4f, 7f, p.ScaleC);
            for (int z = -2; z <= 16; z += 6) Spike(C, p, new Vector3(0f, 13.5f, z), new Vector3(0f, 24.5f, z - 4f), 2.3f);
            C.Grime(0.06f, 3);

            // Neck - three centred spikes and a pair of side spikes.
            float[] nR = { 8.2f, 7.4f, 6.7f, 6f };
            for (int i = 0; i < 4; i++)
            {
                var N = b[d.Neck[i]];
                // Hide radius shrinks from 8.2 to 6 along the neck, and seeds 10 to 13 give each
                // segment its own scale pattern.
                Hide(N, p, 0f, 1.5f, 6f, nR[i], nR[i], 8.8f, 10 + i);
                // Centre spikes stand at z = 1, 6, 11 and start half a voxel below the hide top.
                // Their tips rise 7.5 - i above it, so spikes shorten towards the head.
                for (int z = 1; z <= 11; z += 5) Spike(N, p, new Vector3(0f, 1.5f + nR[i] - 0.5f, z), new Vector3(0f, 1.5f + nR[i] + 7.5f - i, z - 3f), 1.5f);
                for (int s = -1; s <= 1; s += 2) Spike(N, p, new Vector3(s * (nR[i] - 1f), 1f, 4f), new Vector3(s * (nR[i] + 4.5f), -1f, -1f), 1.1f);
                N.Grime(0.06f, 10 + i);
                var T = b[d.Throat[i]];
                // Three crosswise Hot bars at z = -4, 0, 4 and one lengthwise Ember bar paint the
                // glowing strip under each throat bone.
                for (int k = -4; k <= 4; k += 4) T.Box(-2, -1, k, 2, 0, k, p.Hot);
                T.Box(-1, -1, -5, 1, 0, 5, p.Ember);
            }

            // Tail - 7 tapering segments; the last one carries a bony club.
            for (int index = 0; index < 7; index++)
            {
                var T = b[d.Tail[index]];
                // Radius tapers by 1.2 per segment: 9.6 for segment 0 down to 2.4 for segment 6.
                float maxR = 9.6f - index * 1.2f;
                Hide(T, p, 0f, 0f, -6.5f, maxR, maxR * 0.9f, 8.2f, 20 + index, false);
                // (z + 64) & 1 tests the parity of z, so every second slice from -13 to 0 gets a
                // three-voxel BellyDark bar. It sits at y = floor(-0.9 * maxR + 0.6), which is -9
                // for segment 0.
                for (int z = -13; z <= 0; z++) if (((z + 64) & 1) == 0)
                        for (int x = -1; x <= 1; x++) T.Set(x, Mathf.FloorToInt(-maxR * 0.9f + 0.6f), z, p.BellyDark);
                // Two spikes per segment at z = -2 and -7. They get taller towards the pelvis
                // through (6 - index) * 0.6, and their radius never drops below 0.5 (segment 6
                // would give 0.48).
                for (int z = -2; z >= -10; z -= 5) Spike(T, p, new Vector3(0f, maxR * 0.9f - 0.5f, z), new Vector3(0f, maxR * 0.9f + 3.5f + (6 - index) * 0.6f, z - 3f), Mathf.Max(0.5f, maxR * 0.2f));
                T.Grime(0.06f, 20 + index);
            }
            var Club = b[d.Tail[6]];
            for (int z = -22; z <= -10; z++)
            {
                // The club's half-height follows a sine bump over z = -10 to -22. At z = -10 the
                // sine term is 0 and RoundToInt(0.5) gives r = 0. At z = -16, t = 0.575 and
                // sin(0.575π) * 9 + 0.5 ≈ 9.25 gives r = 9. The 1.15 factor clamps t to 1 from z ≈
                // -20.4 onward, so r is 0 at z = -21 and -22.
                int r = Mathf.RoundToInt(Mathf.Sin(Mathf.Clamp01((z + 10) / -12f * 1.15f) * Mathf.PI) * 9f + 0.5f);
                for (int y = -r; y <= r; y++)
                {
                    // The two outermost rows at each end of the span (|y| ≥ r - 1) glow Ember. The
                    // x = -1 column is ScaleD inside, while x = 0 and 1 are Horn.
                    bool edge = Mathf.Abs(y) >= r - 1;
                    Club.Set(0, y, z, edge ? p.Ember : p.Horn);
                    Club.Set(1, y, z, edge ? p.Ember : p.Horn);
                    Club.Set(-1, y, z, edge ? p.Ember : p.ScaleD);
                }
            }
            Club.Line(new Vector3(0f, 0f, -22f), new Vector3(0f, 0f, -29f), 0.6f, p.HornTip);

            // ---- Head ---------------------------------------------------------
            BuildHead(b, d, p);

            // ---- Legs and fore-claws ------------------------------------------
            for (int s = 0; s < 2; s++)
            {
                int sx = s == 0 ? -1 : 1;
                int hb = d.Hind[s];
                var H = b[hb];
                // The thigh hide is centred 12 below the hip and stretched to ry 15.5, so it hangs
                // down towards the knee; plates are off for limbs.
                Hide(H, p, 0f, -12f, 0f, 8.5f, 15.5f, 10f, 40 + s, false);
                H.Ellipsoid(0f, 0f, 0f, 6f, 6f, 6f, p.ScaleC);
                H.Grime(0.06f, 40 + s);
                H = b[hb + 1];
                // The shin line stops at y = -24, slightly short of the ankle bone's -26 offset,
                // with radius going from 4.6 to the 3 passed last.
                H.Line(new Vector3(0f, 0f, 0f), new Vector3(0f, -24f, 1f), 4.6f, p.ScaleA, 3f);
                H.Ellipsoid(0f, 0f, 3f, 4.5f, 4.5f, 4.5f, p.ScaleC);
                Spike(H, p, new Vector3(0f, 0f, 6f), new Vector3(0f, 3f, 12f), 1.4f);
                H.Line(new Vector3(0f, -14f, -2.5f), new Vector3(0f, -22f, -2.5f), 0.4f, p.BoneDark, -1f); // tendon
                H.Grime(0.06f, 42 + s);
                H = b[hb + 2];
                H.Ellipsoid(0f, -1f, 0f, 4.6f, 4.2f, 5f, p.ScaleC);
                H.Line(new Vector3(0f, -2f, 1f), new Vector3(0f, -6f, 6f), 3.2f, p.ScaleA, 2.8f);
                // Three forward toes at x = -3.6, 0, 3.6 run from z = 6 to 17. The extra Toe has
                // z1 < z0, so its claw hook points backwards.
                for (int k = -1; k <= 1; k++) Toe(H, p, k * 3.6f, -6.5f, 6f, 17f, 11f, false);
                Toe(H, p, 0f, -5f, 0f, -9f, 7f, true);
                H.Grime(0.06f, 44 + s);

                int fp = d.Fore[s];
                var A = b[fp];
                Hide(A, p, 0f, -11f, 0f, 7f, 14.5f, 7.5f, 50 + s, false);
                A.Ellipsoid(0f, 0f, 0f, 6.5f, 6.5f, 6.5f, p.ScaleC);
                A.Grime(0.06f, 50 + s);
                A = b[fp + 1];
                // The forearm line spans the full -26 offset to the ForeHand bone.
                A.Line(new Vector3(0f, 0f, 0f), new Vector3(0f, -26f, 0f), 4.6f, p.ScaleA, 3.4f);
                A.Ellipsoid(0f, 0f, -2f, 4.5f, 4.5f, 4.5f, p.ScaleC);
                Spike(A, p, new Vector3(0f, 1f, 5f), new Vector3(0f, 6f, 11f), 1.3f);
                A.Grime(0.06f, 52 + s);
                A = b[fp + 2];
                A.Ellipsoid(0f, -2f, 3f, 4.6f, 3.2f, 5.5f, p.ScaleC);
                for (int k = -1; k <= 1; k++)
                {
                    float x = k * 3.6f;
                    // Each finger has three segments in ScaleA, Claw and ClawTip. The x spread
                    // grows by 1.2, 1.3 and 1.35 along them, so the claws fan outwards.
                    A.Line(new Vector3(x, -3f, 6f), new Vector3(x * 1.2f, -4f, 16f), 2.2f, p.ScaleA, 1.5f);
                    A.Line(new Vector3(x * 1.2f, -4f, 16f), new Vector3(x * 1.3f, -9f, 20.5f), 1.5f, p.Claw, 1f);
                    A.Line(new Vector3(x * 1.3f, -9f, 20.5f), new Vector3(x * 1.35f, -16f, 22f), 1f, p.ClawTip);
                }
                // sx * -4.5 places this extra claw on the side facing the midline: the left arm
                // sits at x = -12.5 and its claw starts at +4.5.
                A.Line(new Vector3(sx * -4.5f, -2f, 3f), new Vector3(sx * -7f, -5f, 12f), 1.8f, p.ScaleA, 1.1f);
                A.Line(new Vector3(sx * -7f, -5f, 12f), new Vector3(sx * -7.5f, -11f, 15f), 1.1f, p.ClawTip);
                A.Grime(0.06f, 54 + s);
            }

            // ---- Wings --------------------------------------------------------
            for (int s = 0; s < 2; s++) BuildWingGeometry(b, d.Wing[s], p, s == 0 ? -1 : 1, 70 + s * 9);

            // ---- Jet + charge -------------------------------------------------
            var J = b[d.Jet];
            // A cone along local z whose radius grows from 2.6 at z = 0 to 5.2 at z = 20. Its wide
            // end reaches head-space z = 51, beside the Charge bone at 52 on the same y of -2.5.
            for (int z = 0; z <= 20; z++)
            {
                float r = Mathf.Lerp(2.6f, 5.2f, z / 20f);
                for (int y = -6; y <= 6; y++) for (int x = -6; x <= 6; x++)
                    {
                        float dist = Mathf.Sqrt(y * y + x * x);
                        if (dist > r) continue;
                        float n = H(y, x, z, 55);
                        // Colour bands are judged relative to the slice radius. At z = 20 (r =
                        // 5.2), voxels within 2.34 are White and those within 3.9 are Hot. The
                        // outer ring is Ember, or Hot where the hash is at least 0.75.
                        J.Set(y, x, z, dist < r * .45f ? p.White : dist < r * .75f ? p.Hot : n < .75f ? p.Ember : p.Hot);
                    }
            }
            for (int i = 0; i < 14; i++)
            {
                // Fourteen zero-radius streaks, alternating Hot and Ember. Each starts at radius 3
                // with z between 6 and 14 and ends at radius 6.5 with z between 18 and 22; angles
                // and z offsets come from H.
                float a = H(i, 1, 4) * Mathf.PI * 2f;
                J.Line(new Vector3(Mathf.Cos(a) * 3f, Mathf.Sin(a) * 3f, 6f + H(i, 2, 4) * 8f),
                    new Vector3(Mathf.Cos(a) * 6.5f, Mathf.Sin(a) * 6.5f, 18f + H(i, 3, 4) * 4f), 0f, i % 2 == 0 ? p.Hot : p.Ember, -1f);
            }
            var Ch = b[d.Charge];
            // Three concentric spheres are drawn from the largest radius (5.5, Ember) to the
            // smallest (2.3, White).
            Ch.Ellipsoid(0f, 0f, 0f, 5.5f, 5.5f, 5.5f, p.Ember);
            Ch.Ellipsoid(0f, 0f, 0f, 4f, 4f, 4f, p.Hot);
            Ch.Ellipsoid(0f, 0f, 0f, 2.3f, 2.3f, 2.3f, p.White);
            for (int i = 0; i < 26; i++)
            {
                // a is an azimuth over the full circle and b2 an elevation from -π/2 to π/2, so
                // dir is a unit vector. The 26 rays run from radius 5 out to between 7 and 10.
                float a = H(i, 3, 9) * Mathf.PI * 2f, b2 = (H(i, 5, 9) - .5f) * Mathf.PI;
                Vector3 dir = new Vector3(Mathf.Cos(a) * Mathf.Cos(b2), Mathf.Sin(b2), Mathf.Sin(a) * Mathf.Cos(b2));
                Ch.Line(dir * 5f, dir * (7f + H(i, 7, 9) * 3f), 0f, i % 2 == 0 ? p.Hot : p.Ember, -1f);
            }

            return d;
        }

        /// <summary>
        /// Fills the WingBones record for one side. The arm chain runs shoulder→elbow→wrist along
        /// ±x (30 then 36), the finger bones branch from the wrist, and the six membrane bones sit
        /// at zero offset on the bones whose geometry they span.
        /// </summary>
        private static void BuildWingBones(RigBuilder b, DragonBones d, WingBones w, int sx)
        {
            string Lr = sx < 0 ? "L" : "R";
            w.Sh = b.Bone("WingSh" + Lr, d.Chest, new Vector3(sx * 10f, 9f, -5f), default);
            w.El = b.Bone("WingEl" + Lr, w.Sh, new Vector3(sx * 30f, 0f, 0f), default);
            w.Wr = b.Bone("WingWr" + Lr, w.El, new Vector3(sx * 36f, 0f, 0f), default);
            for (int i = 0; i < 3; i++)
            {
                Vector2 ko = FingerKnuckle(i);
                // Each finger has a base bone FA at the wrist origin and a second bone FB placed
                // at that finger's knuckle, with x mirrored by sx.
                w.FA[i] = b.Bone("WingFa" + i + Lr, w.Wr, Vector3.zero, default);
                w.FB[i] = b.Bone("WingFb" + i + Lr, w.FA[i], new Vector3(sx * ko.x, 0f, ko.y), default);
            }
            // Membrane bones share the position of their parent, so each membrane polygon is drawn
            // in that parent's coordinates.
            w.Mem[0] = b.Bone("WingMemRear" + Lr, w.Sh, Vector3.zero, default);
            w.Mem[1] = b.Bone("WingMemMid" + Lr, w.El, Vector3.zero, default);
            w.Mem[2] = b.Bone("WingMemFanA" + Lr, w.FA[0], Vector3.zero, default);
            w.Mem[3] = b.Bone("WingMemFanB" + Lr, w.FB[0], Vector3.zero, default);
            w.Mem[4] = b.Bone("WingMemFanC" + Lr, w.FA[1], Vector3.zero, default);
            w.Mem[5] = b.Bone("WingMemFanD" + Lr, w.FB[1], Vector3.zero, default);
        }

        /// <summary>
        /// Returns the knuckle point in the wing's XZ plane, with the vector's y holding z: LenA at
        /// AngA degrees swept towards -z. For finger 0, 34 at 8° gives about (33.67, -4.73); for
        /// finger 2, 30 at 58° gives (15.90, -25.44).
        /// </summary>
        private static Vector2 FingerKnuckle(int i) => new Vector2(Mathf.Cos(AngA[i] * Mathf.Deg2Rad), -Mathf.Sin(AngA[i] * Mathf.Deg2Rad)) * LenA[i];
        /// <summary>
        /// Adds a second segment of LenB at AngB. For finger 2 this adds 24 at 76° ≈ (5.81,
        /// -23.29), so the tip is about (21.71, -48.73) from the wrist.
        /// </summary>
        private static Vector2 FingerTip(int i) => FingerKnuckle(i) + new Vector2(Mathf.Cos(AngB[i] * Mathf.Deg2Rad), -Mathf.Sin(AngB[i] * Mathf.Deg2Rad)) * LenB[i];
        private static readonly float[] AngA = { 8f, 32f, 58f }, AngB = { 22f, 48f, 76f }, LenA = { 34f, 36f, 30f }, LenB = { 26f, 28f, 24f };

        /// <summary>
        /// Returns the knuckle-to-tip offset stretched by the same 1.12 used for the drawn tip in
        /// BuildWingGeometry, mirrored by sx, and halved (the same factor as VoxelSize). For sx = 1
        /// and i = 0, 26 at 22° is (24.11, -9.74), which becomes about (13.50, 0, -5.45).
        /// </summary>
        public static Vector3 FingerEnd(int sx, int i)
        {
            Vector2 rel = FingerTip(i) - FingerKnuckle(i);
            return new Vector3(sx * rel.x * 1.12f, 0f, rel.y * 1.12f) * .5f;
        }

        private static void BuildWingGeometry(RigBuilder b, WingBones w, Pal p, int sx, int seed)
        {
            // Every x given to P is multiplied by sx, so the same literal coordinates describe
            // both wings.
            Vector3 P(float x, float y, float z) => new Vector3(sx * x, y, z); // sx mirrors x for the left wing
            var Sh = b[w.Sh];
            Sh.Ellipsoid(0f, 0f, 0f, 6.5f, 6.5f, 7.5f, p.ScaleC);
            Sh.Line(P(0f, 0f, 0f), P(30f, 0f, 0f), 4.2f, p.ScaleA, 3f);
            for (int i = 7; i <= 25; i += 9) Spike(Sh, p, P(i, 1f, 3f), P(i + 1, 3f, 10f), 1.3f);
            // Rear membrane on the shoulder's membrane bone: a quad from the arm back to z ≈ -36,
            // one voxel below the bone (y = -1), with veins radiating from the shoulder.
            Membrane(b[w.Mem[0]], p, new[] { new Vector2(0f, 0f), new Vector2(31f, 0f), new Vector2(31f, -36f), new Vector2(1f, -35f) }, -1, new Vector2(0f, 0f), seed, sx);

            Sh.Grime(0.06f, seed);
            b[w.Mem[0]].Grime(0.05f, seed + 20);

            var E = b[w.El];
            E.Ellipsoid(0f, 0f, 0f, 4.6f, 4.6f, 4.6f, p.ScaleC);
            E.Line(P(0f, 0f, 0f), P(36f, 0f, 0f), 3f, p.ScaleA, 2f);
            Spike(E, p, P(-1f, 2f, -2f), P(-4f, 10f, -8f), 1.6f);
            Vector2 eb = FingerKnuckle(2), bt = FingerTip(2);
            // Drawn in elbow space, where the wrist is at x = 36. Adding 36 to finger 2's knuckle
            // and tip makes the membrane's front edge follow the outermost finger before it closes
            // back to the elbow.
            Membrane(b[w.Mem[1]], p, new[] { new Vector2(-1f, 0f), new Vector2(36f, 0f), new Vector2(36f + eb.x, eb.y), new Vector2(36f + bt.x, bt.y), new Vector2(28f, -42f), new Vector2(-1f, -37f) }, -1, new Vector2(-1f, -10f), seed + 1, sx);
            E.Grime(0.06f, seed + 1);
            b[w.Mem[1]].Grime(0.05f, seed + 21);

            var Wr = b[w.Wr];
            Wr.Ellipsoid(0f, 0f, 0f, 3.4f, 3.4f, 3.4f, p.ScaleC);
            Wr.Line(P(0f, 0f, 2f), P(1f, 3f, 9f), 2f, p.Horn, 1.1f);
            Wr.Line(P(1f, 3f, 9f), P(3f, -1f, 16f), 1.1f, p.HornTip);
            Wr.Grime(0.06f, seed + 2);

            for (int i = 0; i < 3; i++)   // per-finger knuckle + tip bones
            {
                Vector2 ko = FingerKnuckle(i);
                Vector2 tip = FingerTip(i);
                var A = b[w.FA[i]];
                A.Line(P(0f, 0f, 0f), P(ko.x, 0f, ko.y), 1.9f, p.Horn, 1.4f);
                A.Ellipsoid(0f, 0f, 0f, 2.2f, 2.2f, 2.2f, p.BoneDark);
                var B = b[w.FB[i]];
                Vector2 seg = tip - ko;
                // 85% of the knuckle-to-tip segment is thick Horn. A thin HornTip then continues
                // to 112% of it, past FingerTip; FingerEnd reproduces that 1.12 factor.
                B.Line(Vector3.zero, P(seg.x * .85f, 0f, seg.y * .85f), 1.4f, p.Horn, .6f);
                B.Line(P(seg.x * .85f, 0f, seg.y * .85f), P(seg.x + seg.x * .12f, 0f, seg.y + seg.y * .12f), .6f, p.HornTip);
                B.Ellipsoid(0f, 0f, 0f, 1.8f, 1.8f, 1.8f, p.BoneDark);
            }

            Vector2 o0 = FingerKnuckle(0), o1 = FingerKnuckle(1);
            Vector2 t0 = FingerTip(0), t1 = FingerTip(1);
            // Each control point is the midpoint of two neighbouring fingertips pulled 22% towards
            // the wrist, which notches the membrane edge between fingers.
            Vector2 c0 = (t0 + t1) * .5f * .78f, c2 = (t1 + bt) * .5f * .78f;
            Membrane(b[w.Mem[2]], p, new[] { new Vector2(0, 0), o0, o1 }, 0, new Vector2(0, 0), seed + 3, sx);
            // FB bones sit at the knuckle, so the points are rebased onto knuckle 0 with Rel.
            // Passing -o0 as root keeps the vein centre at the wrist, as for the triangle fans
            // drawn on the FA bones.
            Membrane(b[w.Mem[3]], p, Rel(new[] { o0, t0, c0, t1, o1 }, o0), 0, -o0, seed + 4, sx);
            Membrane(b[w.Mem[4]], p, new[] { new Vector2(0, 0), o1, eb }, 0, new Vector2(0, 0), seed + 5, sx);
            Membrane(b[w.Mem[5]], p, Rel(new[] { o1, t1, c2, bt, eb }, o1), 0, -o1, seed + 6, sx);
            for (int i = 0; i < 3; i++) { b[w.FA[i]].Grime(0.05f, seed + 7 + i); b[w.FB[i]].Grime(0.05f, seed + 11 + i); }
            for (int i = 2; i < 6; i++) b[w.Mem[i]].Grime(0.05f, seed + 25 + i);
        }

        /// <summary>
        /// Returns a new array with origin subtracted from every point; the input is left
        /// unchanged.
        /// </summary>
        private static Vector2[] Rel(Vector2[] pts, Vector2 origin)
        {
            Vector2[] r = new Vector2[pts.Length];
            for (int i = 0; i < pts.Length; i++) r[i] = pts[i] - origin;
            return r;
        }

        /// <summary>
        /// Paints the skull and snout on the Head bone and the lower jaw on the Jaw bone, using the
        /// same superellipse slice method for both.
        /// </summary>
        private static void BuildHead(RigBuilder b, DragonBones d, Pal p)
        {
            var HD = b[d.Head];
            Hide(HD, p, 0f, 2f, 7f, 8.5f, 7.5f, 10f, 30, false, 0.01f);
            for (int z = 12; z <= 33; z++)
            {
                float u = (z - 12) / 21f;
                float rx = Mathf.Lerp(6.4f, 3.4f, u), ry = Mathf.Lerp(5.2f, 3f, u), cy = Mathf.Lerp(1.2f, -1.2f, u);
                for (int x = -Mathf.CeilToInt(rx); x <= Mathf.CeilToInt(rx); x++)
                    for (int y = Mathf.FloorToInt(cy - ry); y <= Mathf.CeilToInt(cy + ry); y++)
                    {
                        float rr = Mathf.Abs(x) / rx, ys = (y - cy) / ry;
                        // Exponent 2.6 gives a squarer cross-section than an ellipse. The snout
                        // tapers from rx 6.4 / ry 5.2 at z = 12 to 3.4 / 3 at z = 33, and its
                        // centre drops from y 1.2 to -1.2.
                        if (Mathf.Pow(rr, 2.6f) + Mathf.Pow(Mathf.Abs(ys), 2.6f) > 1f) continue;
                        float n = H(x >> 1, y >> 1, z >> 1, 31);
                        Color c = n < .3f ? p.ScaleB : n < .8f ? p.ScaleA : p.ScaleC;
                        // The lowest band of each slice becomes Gum. Top voxels on every fourth
                        // slice become ScaleD stripes.
                        if (ys < -.62f) c = p.Gum; else if (ys > .55f && (z & 3) == 0) c = p.ScaleD;
                        HD.Set(x, y, z, c);
                    }
                // At z = 22: rx ≈ 4.97, ry ≈ 4.15, cy ≈ 0.06. That gives flushY = floor(-4.09) - 1
                // = -6 and fringeX = round(4.17) = 4, so the canine there fills x = ±4, y = -6 to
                // -10.
                int flushY = Mathf.FloorToInt(cy - ry) - 1; int fringeX = Mathf.RoundToInt(rx - .8f);
                if (z >= 14 && (z & 1) == 0)
                {
                    bool canine = z == 22 || z == 30;
                    for (int s = -1; s <= 1; s += 2) { HD.Set(s * fringeX, flushY, z, p.Tooth); HD.Set(s * fringeX, flushY - 1, z, p.Tooth); if (canine) { HD.Set(s * fringeX, flushY - 2, z, p.Tooth); HD.Set(s * fringeX, flushY - 3, z, p.Tooth); HD.Set(s * fringeX, flushY - 4, z, p.Tooth); } }
                }
            }
            // Near the snout tip at z = 33–34, each side gets two Ember voxels and one ScaleD
            // voxel at x = ±2.
            for (int s = -1; s <= 1; s += 2) { HD.Set(s * 2, 1, 34, p.Ember); HD.Set(s * 2, 2, 33, p.Ember); HD.Set(s * 2, 0, 34, p.ScaleD); }
            for (int s = -1; s <= 1; s += 2)
            {
                HD.Ellipsoid(s * 5.4f, 7f, 13f, 3.4f, 2.4f, 6f, p.ScaleD);
                HD.Ellipsoid(s * 4.2f, 3.8f, 14f, 2.4f, 2.4f, 2.8f, p.ScaleD);
                HD.Box(s * 4, 3, 13, s * 7, 4, 15, p.Eye); HD.Box(s * 5, 5, 13, s * 7, 5, 15, p.ScaleD);
                HD.Ellipsoid(s * 6.5f, -1.5f, 9f, 2.6f, 2.2f, 4.5f, p.ScaleC);  // jaw bulge
                // Each back horn is three tapering segments: two Horn and a HornTip, sweeping up
                // and back from the skull to z = -26.
                Vector3 spineBase = new Vector3(s * 5f, 7f, 4f), spineMid = new Vector3(s * 9f, 12f, -3f), proximal = new Vector3(s * 12.5f, 14.5f, -14f), distal = new Vector3(s * 12f, 17f, -26f);
                HD.Line(spineBase, spineMid, 2.4f, p.Horn, 2f); HD.Line(spineMid, proximal, 2f, p.Horn, 1.3f); HD.Line(proximal, distal, 1.5f, p.HornTip);
                HD.Line(new Vector3(s * 7f, 0f, 3f), new Vector3(s * 13f, -1f, -6f), 1.8f, p.Horn, .8f); HD.Line(new Vector3(s * 13f, -1f, -6f), new Vector3(s * 16f, 0f, -12f), .8f, p.HornTip);
                HD.Line(new Vector3(s * 6f, 4f, 0f), new Vector3(s * 10f, 4.5f, -6f), 1.4f, p.Horn, .5f);
            }
            for (int i = 0; i < 3; i++) Spike(HD, p, new Vector3(0f, 8.5f - i * 0.5f, 3 - i * 3), new Vector3(0f, 15f - i, -6f - i * 5), 1.6f - i * 0.2f);
            // Three small spikes at z = 17, 23, 29 drop 0.12 in y per unit of z, following the
            // snout's downward slope.
            for (int z = 17; z <= 29; z += 6) Spike(HD, p, new Vector3(0f, 4f - (z - 12) * .12f, z), new Vector3(0f, 8f - (z - 12) * .12f, z - 1.5f), 1.1f);
            HD.Grime(0.06f, 30);

            var JW = b[d.Jaw];
            for (int z = 0; z <= 28; z++)
            {
                float u = z / 28f, rx = Mathf.Lerp(5.4f, 3f, u), ry = Mathf.Lerp(2.8f, 1.8f, u), cy = Mathf.Lerp(-0.5f, 0.3f, u);
                for (int x = -Mathf.CeilToInt(rx); x <= Mathf.CeilToInt(rx); x++)
                    for (int y = Mathf.FloorToInt(cy - ry); y <= Mathf.CeilToInt(cy + ry); y++)
                    {
                        float rr = Mathf.Abs(x) / rx, ys = (y - cy) / ry;
                        if (Mathf.Pow(rr, 2.6f) + Mathf.Pow(Mathf.Abs(ys), 2.6f) > 1f) continue;
                        // The shift binds before &, so (z >> 1) & 1 alternates Belly and BellyDark
                        // every two slices on the underside; elsewhere the colour is chosen from
                        // the hash.
                        Color c = ys < -.4f ? ((z >> 1 & 1) == 0 ? p.Belly : p.BellyDark) : H(x, y, z, 32) < (.5f) ? p.ScaleA : p.ScaleB;
                        if (ys > .55f) c = p.Gum; JW.Set(x, y, z, c);
                    }
                int stripY = Mathf.CeilToInt(cy + ry) + 1, fringeX = Mathf.RoundToInt(rx - .8f);
                // Lower teeth sit one voxel above the jaw on odd z from 4, while the upper teeth
                // are on even z. The two rows interleave, and the long fangs at z = 17 and 25 miss
                // the canines at 22 and 30.
                if (z >= 4 && (z & 1) == 1)
                {
                    for (int s = -1; s <= 1; s += 2)
                    {
                        JW.Set(s * fringeX, stripY, z, p.Tooth);
                        if (z == 17 || z == 25) { JW.Set(s * fringeX, stripY + 1, z, p.Tooth); JW.Set(s * fringeX, stripY + 2, z, p.Tooth); JW.Set(s * fringeX, stripY + 3, z, p.Tooth); }
                    }
                }
                // From z = 3 to 22, a three-voxel strip along the top centre of the jaw: Ember at
                // x = 0 and 1, Hot at x = -1.
                if (z >= 3 && z <= 22) { JW.Set(0, Mathf.CeilToInt(cy + ry), z, p.Ember); JW.Set(1, Mathf.CeilToInt(cy + ry), z, p.Ember); JW.Set(-1, Mathf.CeilToInt(cy + ry), z, p.Hot); }
            }
            Spike(JW, p, new Vector3(0f, -2f, 8f), new Vector3(0f, -9f, 5f), 1.4f);
            Spike(JW, p, new Vector3(0f, -2f, 16f), new Vector3(0f, -7f, 14f), 1.1f);
            for (int s = -1; s <= 1; s += 2)
            {
                Spike(JW, p, new Vector3(s * 4.5f, -1f, 4f), new Vector3(s * 9f, -4f, -4f), 1.3f);
                Spike(JW, p, new Vector3(s * 3.5f, -1.5f, 12f), new Vector3(s * 5.5f, -6f, 9f), 0.9f);
            }
            JW.Grime(0.06f, 32);
        }

        // ---- voxel primitives ----
        static void Hide(VoxelGrid g, Pal c, float cx, float cy, float cz, float rx, float ry, float rz, int seed, bool plates = true, float crack = .018f)
        {
            // Fills an axis-aligned ellipsoid by scanning its integer bounding box and keeping
            // voxels whose normalised squared distance d is at most 1.
            for (int x = Mathf.FloorToInt(cx - rx); x <= Mathf.CeilToInt(cx + rx); x++)
                for (int y = Mathf.FloorToInt(cy - ry); y <= Mathf.CeilToInt(cy + ry); y++)
                    for (int z = Mathf.FloorToInt(cz - rz); z <= Mathf.CeilToInt(cz + rz); z++)
                    {
                        float dx = (x - cx) / rx, dy = (y - cy) / ry, dz = (z - cz) / rz;
                        float d = dx * dx + dy * dy + dz * dz; if (d > 1f) continue;
                        // Halving the coordinates before hashing makes the scale colours come in
                        // 2×2×2 blocks.
                        float n = H(x >> 1, y >> 1, z >> 1, seed);
                        Color col = n < .28f ? c.ScaleB : n < .78f ? c.ScaleA : c.ScaleC;
                        // The belly band (dy < -0.55 and d > 0.45) alternates two-slice stripes.
                        // Because 4096 is even, adding it does not change the stripe pattern. The
                        // later branches give dorsal bands every fourth slice and, only in the
                        // outer shell (d > 0.7), rare Ember flecks where a second hash falls below
                        // crack.
                        if (plates && dy < -.55f && d > .45f) col = ((z + 4096) >> 1 & 1) == 0 ? c.Belly : c.BellyDark;
                        else if (dy > .5f && (z & 3) == 0) col = c.ScaleD;
                        else if (d > .7f && H(x, y, z, seed + 9) < crack) col = c.Ember;
                        g.Set(x, y, z, col);
                    }
        }

        /// <summary>
        /// Draws rib pairs every spacing slices from zFirst to zLast + 12. Each rib is a Bone voxel
        /// at the cross-section edge and a BoneDark one just inside it. Spine example: at y = 8, v
        /// = 0.72 and reach ≈ 9.37, so Bone goes at x = ±10 and BoneDark at ±9.
        /// </summary>
        static void Ribs(VoxelGrid g, Pal c, float rx, float ry, float cy, int zFirst, int zLast, int spacing)
        {
            for (int z = zFirst; z <= zLast + 12; z += spacing)
            {
                for (int y = Mathf.RoundToInt(cy + ry * .7f); y >= Mathf.RoundToInt(cy - ry * .55f); y--)
                {
                    float v = (y - cy) / ry, reach = rx * Mathf.Sqrt(Mathf.Max(0, 1 - v * v));
                    // The rib's z is shifted by -2v, rounded, plus one more below centre, so ribs
                    // slant. At v = 0.72 it lands one slice behind z.
                    int zz = z + (v < 0 ? 1 : 0) + Mathf.RoundToInt(-v * 2f);
                    for (int s = -1; s <= 1; s += 2)
                    {
                        g.Set(s * Mathf.RoundToInt(reach + .4f), y, zz, c.Bone);
                        g.Set(s * Mathf.RoundToInt(reach - .5f), y, zz, c.BoneDark);
                    }
                }
            }
        }

        /// <summary>
        /// The knee sits 68% of the way along. The Horn segment's last argument equals the HornTip
        /// segment's starting radius (r * 0.55).
        /// </summary>
        static void Spike(VoxelGrid g, Pal c, Vector3 from, Vector3 to, float r)
        {
            Vector3 knee = Vector3.Lerp(from, to, .68f);
            g.Line(from, knee, r, c.Horn, r * .55f);
            g.Line(knee, to, r * .55f, c.HornTip);
        }

        /// <summary>
        /// Front toe at x = 3.6, y = -6.5, z 6 to 17, yEnd 11: knuckle ≈ (4.68, -8, 13.7), tip ≈
        /// (5.04, -10, 17). The ClawTip hook goes 1.5 down and 3 along dir, so it ends at z = 20.
        /// </summary>
        static void Toe(VoxelGrid g, Pal c, float x, float y, float z0, float z1, float yEnd, bool back)
        {
            float dir = z1 >= z0 ? 1f : -1f;
            Vector3 a = new Vector3(x, y, z0), k = new Vector3(x * 1.3f, y - 1.5f, z0 + (z1 - z0) * .7f), tip = new Vector3(x * 1.4f, -yEnd + 1, z1);
            g.Line(a, k, 2.3f, c.ScaleA, 1.7f);
            g.Line(k, tip, 1.7f, c.Claw, 1f);
            g.Line(tip, tip + new Vector3(0f, -1.5f, dir * 3f), 1f, c.ClawTip);
        }

        /// <summary>
        /// Fills a polygon given in the XZ plane at fixed y. It scans the polygon's integer
        /// bounding box, tests each point with Inside, and mirrors x by sx only when writing.
        /// </summary>
        static void Membrane(VoxelGrid g, Pal c, Vector2[] poly, int y, Vector2 root, int seed, int sx)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var v in poly) { minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x); minZ = Mathf.Min(minZ, v.y); maxZ = Mathf.Max(maxZ, v.y); }
            for (int x = Mathf.FloorToInt(minX); x <= Mathf.CeilToInt(maxX); x++)
                for (int z = Mathf.FloorToInt(minZ); z <= Mathf.CeilToInt(maxZ); z++)
                {
                    if (!Inside(poly, x, z)) continue;
                    float dist = Vector2.Distance(new Vector2(x, z), root);
                    // Beyond 16 from root, roughly one 2×2 cell in 25 is left empty.
                    if (dist > 16f && H(x >> 1, z >> 1, seed, 77) < .04f) continue;
                    // Veins are the 0.8° slice of every 9° period of angle around root. seed * 3
                    // rotates the pattern, but only by 0, 3 or 6 degrees: seed 70 gives 210 mod 9
                    // = 3.
                    float ang = Mathf.Repeat(Mathf.Atan2(z - root.y, x - root.x) * Mathf.Rad2Deg + seed * 3, 9f);
                    Color col = ang < .8f ? c.Vein : H(x, z, seed, 78) < .5f ? c.MemA : c.MemB;
                    if (ang < .8f && dist > 20f && H(x, z, seed, 79) < .07f) col = c.Ember;
                    g.Set(sx * x, y, z, col);
                }
        }

        // Ray cast for a polygon given as points in the local XZ plane.
        static bool Inside(Vector2[] poly, float x, float z)
        {
            // Even-odd rule: each edge crossing the horizontal line through z to the right of x
            // flips the result. The vector's y holds z.
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                Vector2 a = poly[i], b = poly[j];
                // The straddle test requires the edge's endpoints to differ in y, so the division
                // never divides by zero.
                if ((a.y > z) != (b.y > z) && x < (b.x - a.x) * (z - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Unpacks 0xRRGGBB into a Color with components in [0,1].
        /// </summary>
        static Color Hex(int rgb) => new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f);

        // Build-time pseudo-random in [0,1] per coordinate - deterministic.
        static float H(int a, int b, int c, int d = 0)
        {
            // Mixes the four integers with large multipliers, xor and shifts. The multiplications
            // rely on integer wrap-around on overflow.
            int h = a * 73856093 ^ b * 19349663 ^ c * 83492791 ^ (int)((uint)d * 2654435761u);
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            // Keeps the low 16 bits and divides by 65535, so results run from 0 to 1 inclusive.
            return ((h ^ (h >> 15)) & 0xffff) / 65535f;
        }

        /// <summary>
        /// Colour table for one build. The field initialisers run first, then the constructor sets
        /// the four glow colours through the builder.
        /// </summary>
        private sealed class Pal
        {
            public Pal(RigBuilder b)
            {
                Ember = b.Glow(Hex(0xff5a14));
                Hot = b.Glow(Hex(0xffae38));
                White = b.Glow(Hex(0xffe8a0));
                Eye = b.Glow(Hex(0xffd93a));
            }

            public Color ScaleA = Hex(0x5a2a21), ScaleB = Hex(0x45201a), ScaleC = Hex(0x703629), ScaleD = Hex(0x2e130f);
            public Color Belly = Hex(0x93654c), BellyDark = Hex(0x6f4a39);
            public Color Horn = Hex(0x33261e), HornTip = Hex(0xc4b28a);
            public Color Bone = Hex(0xcfc0a0), BoneDark = Hex(0x8a785c);
            public Color Claw = Hex(0x201915), ClawTip = Hex(0xd3c4a0);
            public Color Tooth = Hex(0xe9dfc3);
            public Color MemA = Hex(0x4a1d17), MemB = Hex(0x5f271d);
            public Color Vein = Hex(0x80331f);
            public Color Gum = Hex(0x74201b);
            public Color Ember, Hot, White, Eye;
        }
    }
}
