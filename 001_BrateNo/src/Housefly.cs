/*
 * Defines a fly-like monster species. The constructor sets its size and timing constants. Build
 * assembles a bone hierarchy through a RigBuilder and paints voxel geometry onto each bone's grid,
 * and Animate poses those bones every frame from a MonsterInput. Bone indices returned during
 * Build are stored in fields and read by Animate, so Build must run first. Per-body state lives in
 * MonsterBody.State: slot 0 holds the wing-beat phase, slot 1 a ±1 turn direction set by OnReset,
 * and slot 2 the accumulated death spin.
 */
using UnityEngine;

namespace BrateNo {
    public sealed class Housefly : MonsterSpecies {
        public const float Voxel = 0.05f;
        /// <summary>
        /// Bone indices returned by RigBuilder.Bone in Build and read back by Animate.
        /// </summary>
        int root, body, head, mouth, pad, belly, wingL, wingR;
        /// <summary>
        /// Femur bone index per leg. Even entries are left and odd entries right, and pair = i / 2
        /// picks the front, middle or rear joint offsets. The shin of each leg is reached as leg[i]
        /// + 1.
        /// </summary>
        readonly int[] leg = new int[6];

        public Housefly() {
            Radius = 0.5f;
            HalfHeight = 0.45f;
            AttackRange = 0f;
            AttackDuration = 1.35f;
            AttackCooldown = 3f;
            Lunge = 1f;
            // Death lasts 2.4. Animate's kick weight fades out between death ages 0.9 and 2.2,
            // just inside it.
            DeathDuration = 0.6f * 4f;
            SinkDuration = 0.6f;
            SpawnDuration = 0.55f;
            BloodColor = new Color(0.56f, 0.62f, 0.16f);
        }

        /// <summary>
        /// Offsets and radii in Build are in voxels: the thorax sits 9 voxels up, 9 × 0.05 = 0.45,
        /// which matches HalfHeight.
        /// </summary>
        protected override RigBuilder MakeBuilder() { return new RigBuilder(Voxel); }

        protected override float GlowStrength { get { return 2.4f; } }

        protected override void Build(RigBuilder b) {
            var shell = Hex(0x6e6a62);
            var carapaceLight = Hex(0x8c8472);
            var thoraxDark = Hex(0x453024);
            var abdMottleA = Hex(0x222022);
            var abdMottleB = Hex(0x0e0400);
            var foodCrust = Hex(0xa8a424);
            var foodMaggot = Hex(0xc2bf7a);
            var foodMold = Hex(0xd2d34c);
            var facetDark = Hex(0x4c1a1e);
            var facet = Hex(0x8c1f28);
            var glint = b.Glow(Hex(0xd4a62a));
            var eyeAccent = b.Glow(Hex(0xff6e56));
            var lower = Hex(0x53462e);
            var lowerRim = Hex(0x2e2417);
            var wing = Hex(0x7f867f);
            var wingAccent = Hex(0xa9b6a8);
            var wingGlint = Hex(0xc9c0ae);
            var wingSheen = Hex(0x9b8c68);
            var wingVein = Hex(0x404a42);
            var wingVeinLight = Hex(0x5e6e60);

            // Each Bone call takes the parent index (-1 for the root) and an offset from that
            // parent. So head, mouth and pad form a chain hanging forward and down from the
            // thorax.
            root = b.Bone("Root", -1, Vector3.zero);
            body = b.Bone("Thorax", root, new Vector3(0f, 9f, 0f));
            head = b.Bone("Head", body, new Vector3(0f, 1f, 4.5f));
            mouth = b.Bone("Mouth", head, new Vector3(0f, -3f, 4f));
            pad = b.Bone("Pad", mouth, new Vector3(0f, -2.6f, 0.8f));
            belly = b.Bone("Abdomen", body, new Vector3(0f, -0.5f, -4f));
            wingL = b.Bone("WingL", body, new Vector3(-2f, 3.5f, 0f));
            wingR = b.Bone("WingR", body, new Vector3(2f, 3.5f, 0f));

            // Leg joint offsets, mirrored per side.
            var femurLeft = new[] { new Vector3(1.6f, -3f, 2.6f), new Vector3(2.4f, -3f, 0.2f), new Vector3(2.2f, -2.8f, -2.4f) };
            var shinLeft = new[] { new Vector3(1.4f, -3f, 1.6f), new Vector3(2.6f, -2.6f, -0.4f), new Vector3(2.8f, -2.4f, -2f) };
            var footLeft = new[] { new Vector3(0.4f, -4.4f, 1.4f), new Vector3(0.8f, -4.6f, -1.2f), new Vector3(0.6f, -5f, -2.6f) };
            // Each femur is created and then its shin immediately after. The drawing loop below
            // and Animate find the shin as leg[i] + 1, so no other Bone call may come between
            // these two. Even i is the left side, with x negated by Flip.
            for (int i = 0; i < 6; i++) {
                int pair = i / 2;
                float side = i % 2 == 0 ? -1f : 1f;
                string suffix = i % 2 == 0 ? "L" : "R";
                leg[i] = b.Bone("Femur" + pair + suffix, body, Flip(femurLeft[pair], side));
                b.Bone("Shin" + pair + suffix, leg[i], Flip(shinLeft[pair], side));
            }

            var torso = b[body];
            torso.Ellipsoid(0f, 0f, 0f, 4.4f, 4f, 5f, shell);
            torso.Tint(-5, 2, -6, 5, 5, 6, carapaceLight);
            torso.TintM(1, 1, -6, 1, 5, 6, facetDark);
            torso.TintM(3, 1, -6, 3, 5, 6, facetDark);
            torso.Tint(-5, -5, -6, 5, -2, 6, thoraxDark);
            torso.Ellipsoid(0f, 2.6f, -4.2f, 2.2f, 1.3f, 1.4f, carapaceLight);
            torso.Ellipsoid(0f, 0.5f, 4.4f, 2.8f, 2.4f, 1.2f, thoraxDark);
            // side takes only -1 and 1, mirroring each feature across x = 0.
            for (int side = -1; side <= 1; side += 2) {
                torso.Ellipsoid(side * 2.4f, 3f, 0f, 1.2f, 1f, 1.4f, thoraxDark);
                torso.Line(new Vector3(side * 2.6f, 1.5f, -3.6f), new Vector3(side * 3.6f, 2.4f, -4.8f), 0.3f, eyeAccent);
                torso.Ellipsoid(side * 3.7f, 2.5f, -5f, 0.7f, 0.7f, 0.7f, eyeAccent);
            }
            VoxelArt.Tufts(torso, new Vector3(0f, 0.85f, -0.55f).normalized, 2, 0.08f, facetDark, facet, 501);
            torso.Grime(0.1f, 502);

            var skull = b[head];
            skull.Ellipsoid(0f, 0f, 2.4f, 4.4f, 4f, 2.6f, thoraxDark);
            for (int side = -1; side <= 1; side += 2)
                CompoundEye(skull, side, thoraxDark, facetDark, facet, glint);
            skull.Ellipsoid(0f, 0.4f, 4.6f, 1.4f, 3.2f, 0.9f, foodCrust);
            skull.Box(0, -1, 5, 0, 3, 5, lowerRim);
            for (int side = -1; side <= 1; side += 2) {
                skull.Line(new Vector3(side * 0.8f, 0.4f, 5.4f), new Vector3(side * 1.1f, -1f, 6f), 0.45f, foodMaggot, 0.3f);
                skull.Line(new Vector3(side * 1.1f, -0.6f, 6f), new Vector3(side * 2.2f, 0.4f, 6.6f), 0f, facetDark, -1f);
            }
            skull.Set(0, 4, 2, eyeAccent);
            skull.SetM(1, 4, 1, eyeAccent);
            skull.Grime(0.08f, 503);

            var proboscis = b[mouth];
            // The proboscis runs from the mouth bone's origin to (0, -2.6, 0.8), the same offset
            // given to the pad bone. Grid coordinates are therefore measured from each bone's own
            // joint.
            proboscis.Line(Vector3.zero, new Vector3(0f, -2.6f, 0.8f), 1.1f, lower, 0.8f);
            proboscis.Line(new Vector3(0f, -0.5f, 0.9f), new Vector3(0f, -2.4f, 1.4f), 0.4f, foodMaggot, -1f);

            var mouthPad = b[pad];
            mouthPad.Ellipsoid(-0.9f, -0.5f, 0.4f, 1.3f, 0.9f, 1.6f, lower);
            mouthPad.Ellipsoid(0.9f, -0.5f, 0.4f, 1.3f, 0.9f, 1.6f, lower);
            mouthPad.Box(0, -1, -1, 0, 0, 2, lowerRim);
            mouthPad.TintM(1, -1, 1, 2, -1, 2, lowerRim);
            VoxelArt.Drips(mouthPad, -2, 2, -1, 2, 0, -3, 1, 3, foodCrust, foodMaggot, 504, 0.5f);

            var bellyGrid = b[belly];
            // The abdomen ellipsoid is centred at y = -0.6, z = -5 with radii 5.4, 4.7 and 5.8.
            // Veins and Boils reuse these numbers to place points on or just inside its surface.
            bellyGrid.Ellipsoid(0f, -0.6f, -5f, 5.4f, 4.7f, 5.8f, shell);
            VoxelArt.Mottle(bellyGrid, carapaceLight, 2.5f, 0.62f, 505);
            bellyGrid.Tint(-6, -6, -12, 6, -3, 1, thoraxDark);
            // Checkerboard of 3×3 blocks in x and z. The +9 and +15 offsets keep both operands
            // non-negative (3..15 and 3..16), so integer division steps evenly instead of
            // truncating toward zero. For x = -6, z = -12 the sum is 1 + 1 = 2, which is even and
            // paints A. For x = -3 it is 2 + 1 = 3, which is odd, and x > -3 fails, so that column
            // is left alone.
            for (int x = -6; x <= 6; x++)
                for (int z = -12; z <= 1; z++) {
                    if (((x + 9) / 3 + (z + 15) / 3) % 2 == 0) bellyGrid.Tint(x, 1, z, x, 5, z, abdMottleA);
                    else if (x > -3 && x < 3) bellyGrid.Tint(x, 2, z, x, 5, z, abdMottleB);
                }
            // Four bands at z = -2, -5, -8 and -11, painted after the checkerboard so they cross
            // over it.
            for (int zz = -2; zz >= -11; zz -= 3)
                bellyGrid.Tint(-6, 0, zz, 6, 5, zz, abdMottleB);
            Veins(bellyGrid, foodMold);
            Boils(bellyGrid, foodMaggot, eyeAccent);
            bellyGrid.Line(new Vector3(0f, -1.2f, -10.4f), new Vector3(0f, -1.8f, -12.2f), 0.7f, lowerRim, 0.4f);
            VoxelArt.Drips(bellyGrid, -2, 2, -11, -8, 0, -6, 1, 3, foodCrust, foodMaggot, 506, 0.35f);
            VoxelArt.Drips(bellyGrid, -1, 1, -13, -11, 0, -4, 1, 2, foodCrust, foodMaggot, 507, 0.8f);
            bellyGrid.Grime(0.1f, 508);

            // Side 0 is the left wing with sign -1. The same sheen colour is passed for both sheen
            // arguments of Wing.
            for (int side = 0; side < 2; side++) {
                var wingGrid = b[side == 0 ? wingL : wingR];
                Wing(wingGrid, side == 0 ? -1f : 1f, wing, wingAccent, wingGlint, wingSheen, wingSheen, wingVein, wingVeinLight);
            }

            // Reuses the joint tables from the bone loop, so each drawn segment ends at its child
            // joint. The femur grid draws to the shin offset, and the shin grid draws to the foot
            // in two pieces split at 62%.
            for (int i = 0; i < 6; i++) {
                int pair = i / 2;
                float side = i % 2 == 0 ? -1f : 1f;
                var shin = Flip(shinLeft[pair], side);
                var foot = Flip(footLeft[pair], side);
                var limb = b[leg[i]];
                limb.Line(Vector3.zero, shin, 1f, lower);
                VoxelArt.Tufts(limb, new Vector3(side * 0.5f, -0.6f, -0.6f).normalized, 1, 0.3f, lowerRim, facetDark, 510 + i);
                var hock = b[leg[i] + 1];
                var mid = foot * 0.62f;
                hock.Line(Vector3.zero, mid, 0.55f, lower);
                hock.Line(mid, foot, 0.4f, lowerRim);
                VoxelArt.Tufts(hock, new Vector3(side * 0.4f, 0f, -0.9f).normalized, 1, 0.25f, lowerRim, facetDark, 520 + i);
                // The foot tip is rounded to a voxel. Three marker voxels go one row below it:
                // under the tip, one step forward, and one step forward and outward on that leg's
                // side.
                int fx = Mathf.RoundToInt(foot.x), by = Mathf.RoundToInt(foot.y), fz = Mathf.RoundToInt(foot.z);
                hock.Set(fx, by - 1, fz, glint);
                hock.Set(fx, by - 1, fz + 1, facetDark);
                hock.Set(fx + (side > 0 ? 1 : -1), by - 1, fz + 1, facetDark);
            }
        }

        /// <summary>
        /// Negates x when side is -1 and leaves the vector as is when side is 1.
        /// </summary>
        static Vector3 Flip(Vector3 v, float side) { return new Vector3(v.x * side, v.y, v.z); }

        /// <summary>
        /// Fills the whole eye ellipsoid first, then repaints only its outer shell, so the interior
        /// keeps the deep colour. The loops cover the ellipsoid's integer bounding box.
        /// </summary>
        static void CompoundEye(VoxelGrid g, float s, Color deep, Color mid, Color facet, Color glint) {
            float cx = s * 3.1f, cy = 0.8f, cz = 2.7f, kx = 2.9f, ky = 3.9f, kz = 3.2f;
            g.Ellipsoid(cx, cy, cz, kx, ky, kz, deep);
            var lightDir = new Vector3(s * 0.3f, 0.75f, 0.6f).normalized;
            for (int x = Mathf.FloorToInt(cx - kx); x <= Mathf.CeilToInt(cx + kx); x++)
                for (int y = Mathf.FloorToInt(cy - ky); y <= Mathf.CeilToInt(cy + ky); y++)
                    for (int z = Mathf.FloorToInt(cz - kz); z <= Mathf.CeilToInt(cz + kz); z++) {
                        float nx = (x - cx) / kx, ny = (y - cy) / ky, nz = (z - cz) / kz;
                        float q = nx * nx + ny * ny + nz * nz;
                        // q is 0 at the centre and 1 on the surface. A voxel halfway out along x
                        // has q = 0.25 and is skipped.
                        if (q > 1f || q < 0.55f) continue;
                        // The ellipsoid gradient (nx/kx, ny/ky, nz/kz) gives the surface normal.
                        // Multiplying the normal's x by s then drops voxels facing toward x = 0 by
                        // more than 0.30.
                        var normal = new Vector3(nx / kx, ny / ky, nz / kz).normalized;
                        if (normal.x * s < -0.30f) continue;
                        float ax = Mathf.Abs(normal.x), ay = Mathf.Abs(normal.y), az = Mathf.Abs(normal.z);
                        // Facets form a one-voxel checkerboard on the two axes across the dominant
                        // normal: z and y on the sides, x and z on top, and x and y on the front.
                        // The & 1 parity also holds for negative coordinates.
                        bool sideDominant = ax >= ay && ax >= az;
                        int u = sideDominant ? z : x;
                        int v = sideDominant ? y : (ay >= az ? z : y);
                        bool isFacet = ((u + v) & 1) == 0;
                        // Non-facet cells get the mid colour. Facets whose normal is within a 0.80
                        // dot product of lightDir get the glint colour.
                        g.Set(x, y, z, !isFacet ? mid : Vector3.Dot(normal, lightDir) > 0.80f ? glint : facet);
                    }
        }

        static void TintLine(VoxelGrid g, Vector3 a, Vector3 b, Color v) {
            // Takes at least two samples per voxel of length plus both ends. A 2.3-voxel segment
            // gives ceil(4.6) = 5 steps and six samples. A zero-length line still gets one step.
            // Only existing voxels are recoloured, so this never adds geometry.
            int samples = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) * 2f));
            for (int s = 0; s <= samples; s++) {
                var p = Vector3.Lerp(a, b, (float)s / samples);
                int x = Mathf.RoundToInt(p.x), y = Mathf.RoundToInt(p.y), z = Mathf.RoundToInt(p.z);
                if (g.Has(x, y, z)) g.Set(x, y, z, v);
            }
        }

        static void Veins(VoxelGrid g, Color vein) {
            for (int strand = 0; strand < 4; strand++) {
                // Strands 0 and 1 start near angle 0 (the +x side) and strands 2 and 3 near π (the
                // -x side). Each is offset by +0.30 or -0.50 so the two in a pair separate.
                float baseA = (strand < 2 ? 0f : Mathf.PI) + (strand % 2 == 0 ? 0.30f : -0.50f);
                Vector3 prev = Vector3.zero;
                for (int step = 0; step <= 12; step++) {
                    float v = step / 12f;
                    float z = Mathf.Lerp(-1.5f, -9.6f, v);
                    // The angle meanders with a sine along the strand and gets a small per-step
                    // jitter from VoxelArt.Hash, keyed by strand and step.
                    float a = baseA + Mathf.Sin(v * 8f + strand * 2.1f) * 0.30f + (VoxelArt.Hash(strand, step, 531) - 0.5f) * 0.25f;
                    // widen is the abdomen's cross-section scale at this z: 1 at z = -5, falling
                    // to 0 at z = -5 ± 5.8. At the first step, z = -1.5, it is sqrt(1 -
                    // (3.5/5.8)²) ≈ 0.80.
                    float widen = Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((z + 5f) / 5.8f, 2f)));
                    var p = new Vector3(Mathf.Cos(a) * 5.4f * widen, -0.6f + Mathf.Sin(a) * 4.7f * widen, z);
                    // Step 0 only seeds prev. Each later step joins the previous point with
                    // TintLine.
                    if (step > 0 && widen > 0.35f) TintLine(g, prev, p, vein);
                    prev = p;
                }
            }
        }

        static void Boils(VoxelGrid g, Color boil, Color head) {
            for (int i = 0; i < 6; i++) {
                // Each boil's angle, z and radius come from separate Hash calls that differ in
                // their second argument.
                float a = VoxelArt.Hash(i, 1, 541) * Mathf.PI * 2f;
                float z = Mathf.Lerp(-2.5f, -9f, VoxelArt.Hash(i, 2, 541));
                float widen = Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((z + 5f) / 5.8f, 2f)));
                var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                // The 5.3 and 4.6 radii sit just inside the abdomen's 5.4 and 4.7, so each boil's
                // centre lies below the surface and its sphere bulges out.
                var p = new Vector3(dir.x * 5.3f * widen, -0.6f + dir.y * 4.6f * widen, z);
                float r = 0.9f + VoxelArt.Hash(i, 3, 541) * 0.7f;
                g.Ellipsoid(p.x, p.y, p.z, r, r, r, boil);
                // The head voxel lies along the same outward direction, 0.4 beyond the boil
                // radius. With r = 1.25 it sits 1.65 from the centre.
                var pus = p + dir * (r + 0.4f);
                g.Set(Mathf.RoundToInt(pus.x), Mathf.RoundToInt(pus.y), Mathf.RoundToInt(pus.z), head);
            }
        }

        static void Wing(VoxelGrid g, float s, Color root, Color membrane, Color light, Color sheenA, Color sheenB, Color vein, Color veinLight) {
            // Chord width along the span is 6 · sin(θ)^0.6, with θ running from about 0.49 at u =
            // 0 to about 3.06 at u = 1. That gives about 3.8 voxels at the root, a peak of 6 near
            // u ≈ 0.42, and about 1.4 at the tip.
            float Width(float v) {
                return 6f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.Lerp(0.15f, 1f, v) * Mathf.PI * 0.96f + 0.04f)), 0.6f);
            }
            // dir is the span, outward on side s and swept slightly back. back points toward the
            // trailing edge. At(u, i) maps span fraction u over 14 voxels and chord fraction i
            // over Width(u).
            var dir = new Vector3(s, 0f, -0.22f).normalized;
            var back = new Vector3(-s * 0.15f, 0f, -1f).normalized;
            Vector3 At(float u, float i) { return dir * (u * 14f) + back * (i * Width(u)); }
            // The 1.001 limits let accumulated float steps still reach 1. Every sample is written
            // at y = 0, so the wing is a one-voxel-thick sheet. Later samples overwrite earlier
            // ones that round to the same voxel.
            for (float u = 0f; u <= 1.001f; u += 0.015f)
                for (float i = 0f; i <= 1.001f; i += 0.04f) {
                    var p = At(u, i);
                    // cell repeats along diagonals of u and i, and its 0.42–0.58 slice forms the
                    // sheen stripes. The first tenth of the span takes the root colour, and i
                    // above 0.82 gets the trailing-edge colour.
                    float cell = Mathf.Repeat(u * 2.6f + i * 0.8f, 1f);
                    Color color = u < 0.1f ? root
                        : cell > 0.42f && cell < 0.5f ? sheenA
                        : cell >= 0.5f && cell < 0.58f ? sheenB
                        : i > 0.82f ? light
                        : membrane;
                    g.Set(Mathf.RoundToInt(p.x), 0, Mathf.RoundToInt(p.z), color);
                }
            // Veins are drawn over the finished membrane. The first runs from the bone origin to
            // near the tip at chord fraction Voxel (0.05), close to the leading edge.
            g.Line(Vector3.zero, At(0.97f, Voxel), 0f, vein, -1f);
            g.Line(At(0.06f, 0.35f), At(0.93f, 0.42f), 0f, veinLight, -1f);
            g.Line(At(0.08f, 0.60f), At(0.84f, 0.80f), 0f, veinLight, -1f);
            g.Line(At(0.10f, 0.82f), At(0.58f, 1.00f), 0f, veinLight, -1f);
            g.Line(At(0.44f, 0.36f), At(0.50f, 0.66f), 0f, veinLight, -1f);
        }

        /// <summary>
        /// Does nothing unless a player exists within 26 units. At 13 units near is 0.5, giving a
        /// volume of 0.42 × 0.5 = 0.21.
        /// </summary>
        public override void OnDeath(Enemy e) {
            float near = Near(e.Position, 26f);
            if (near <= 0f) return;
            Sfx.Play(SfxId.FlyDie, 0.42f * near, Random.Range(0.92f, 1.10f), 0.04f);
            Fx.Burst(FxKind.Debris, e.Position + Vector3.down * 0.1f,
                     new Color(0.9f, 0.86f, 0.68f), 6, 3.2f, 0.07f, 1.6f, 0.25f);
        }

        public override void Vocalize(Enemy e, float volume) {
            // Has no distance check, unlike OnDeath; the caller's volume is used at 80%.
            Sfx.Play(SfxId.FlyZip, volume * 0.8f, Random.Range(0.85f, 1.15f), 0.05f);
        }

        /// <summary>
        /// Linear falloff: 1 at the player's position and 0 at range and beyond. Returns 0 when
        /// Player.Instance is null.
        /// </summary>
        static float Near(Vector3 p, float range) {
            if (Player.Instance == null) return 0f;
            return Mathf.Clamp01(1f - (p - Player.Instance.Position).magnitude / range);
        }

        public override void OnReset(MonsterBody b) {
            // Picks a random ±1. Animate uses it for the lunge roll and the death spin, and treats
            // an unset 0 as 1.
            b.State[1] = Random.value < 0.5f ? -1f : 1f;
        }

        /// <summary>
        /// Computes all blend weights first, then poses bone by bone. Most angles lerp from a base
        /// toward a target by a 0..1 weight, so a later blend wins when both weights are 1. A
        /// negative i.Attack means no attack, and i.Melee chooses the lunge over the dive. A
        /// negative i.Death means alive.
        /// </summary>
        public override void Animate(MonsterBody b, ref MonsterInput i) {
            float dt = i.Dt, time1 = i.Time + b.Seed;
            float facing = b.State[1] == 0f ? 1f : b.State[1];
            float attackTime = i.Attack;
            bool lunge = attackTime >= 0f && i.Melee;
            bool dive = attackTime >= 0f && !i.Melee;
            // Window ramps up over its first two times and down over the last two. lunge1 is full
            // from 0.06 to 0.33 and gone by 0.38, and pad1 takes over from 0.34 to 0.7. buzz and
            // glide both finish fading at attack time 1.0.
            float lunge1 = lunge ? Window(attackTime, 0f, 0.06f, 0.33f, 0.38f) : 0f;
            float pad1 = lunge ? Window(attackTime, 0.34f, 0.38f, 0.62f, 0.7f) : 0f;
            float buzz = lunge && attackTime >= 0.65f
                ? 1f - ProcAnim.Smooth01((attackTime - 0.65f) / 0.35f)
                : 0f;
            // rise reaches 1 at 0.81 and stays there. The 360° roll therefore ends as a full turn,
            // matching the unrolled pose when the attack ends.
            float rise = lunge && attackTime >= 0.65f ? ProcAnim.Smooth01((attackTime - 0.65f) / 0.16f) : 0f;
            float stoop = dive ? Window(attackTime, 0f, 0.08f, 0.46f, 0.52f) : 0f;
            float flick = dive && attackTime < 0.5f
                ? Mathf.Clamp01(Mathf.Max(ProcAnim.Bump((attackTime - 0.06f) / 0.18f),
                                          ProcAnim.Bump((attackTime - 0.27f) / 0.21f) * 1.15f))
                : 0f;
            float recover = dive ? Window(attackTime, 0.48f, 0.52f, 0.6f, 0.78f) : 0f;
            float glide = dive && attackTime >= 0.62f
                ? 1f - ProcAnim.Smooth01((attackTime - 0.62f) / 0.38f)
                : 0f;
            float hatch = ProcAnim.Smooth01(i.Spawn);
            float deathAge = i.Death;
            // Death phases: startle ramps over the first 0.3, buckled between 0.2 and 0.4, and
            // kick fades from 0.9 to 2.2. walk is 1 - startle and mutes idle motion.
            float startle = deathAge >= 0f ? ProcAnim.Smooth01(deathAge / 0.3f) : 0f;
            float buckled = deathAge >= 0f ? ProcAnim.Smooth01((deathAge - 0.2f) / 0.2f) : 0f;
            float kick = deathAge >= 0f ? 1f - ProcAnim.Smooth01((deathAge - 0.9f) / 1.3f) : 1f;
            float walk = 1f - startle;

            // Beat rate is 31, rising to 39 while lunging or feeding, and scaled by 0.85 at full
            // stoop.
            float wingPhase = Mathf.Lerp(31f, 39f, Mathf.Max(lunge1, pad1)) * Mathf.Lerp(1f, 0.85f, stoop);
            // Random phase jitter of up to ±0.18 cycles, scaled by dt·60 and capped at 1; at dt =
            // 1/120 it is halved.
            float wobble = (Noise01(time1 * 97.3f) - 0.5f) * 0.36f * Mathf.Clamp01(dt * 60f);
            // State[0] accumulates the phase and wraps it through Frac, so flap is its fraction of
            // a full cycle.
            b.State[0] = ProcAnim.Frac(b.State[0] + wingPhase * dt + wobble);
            float flap = b.State[0] * Mathf.PI * 2f, phase = Mathf.Sin(flap);

            var velocity = b.LocalVelocity;
            // Forward speed tilts the body, clamped to -14..24, and pad1 removes the tilt in the
            // feeding pose.
            float pitch = Mathf.Clamp(velocity.z * 2.4f, -14f, 24f) * (1f - pad1);
            float roll = MonsterSpecies.Bank(b, 0.025f, 30f) - Mathf.Clamp(velocity.x * 3.5f, -24f, 24f);
            pitch += -12f * lunge1 - 34f * stoop - 10f * flick + 34f * recover + 22f * pad1
                     + Mathf.Sin(time1 * 31f) * 5f * buzz;
            roll += rise * 360f * facing
                    + Mathf.Sin(time1 * 23f) * 9f * buzz + Mathf.Sin(time1 * 27f) * 6f * flick;
            pitch += b.HitPitch.Value;
            roll += b.HitRoll.Value;
            // death0 stays 0 while alive and carries the death spin into the body's second
            // rotation angle.
            float death0 = 0f;

            float trunkGain = walk * (1f - pad1);
            var trunkOffset = new Vector3(ProcAnim.Wobble(time1 * 7.3f, 1), ProcAnim.Wobble(time1 * 8.9f, 4), ProcAnim.Wobble(time1 * 6.1f, 9)) * 0.035f * trunkGain;
            trunkOffset.y += phase * 0.008f * walk + Mathf.Sin(time1 * 47f) * 0.012f * lunge1;
            trunkOffset.z -= flick * 0.04f;
            // State[2] accumulates the spin at 120 per unit dt, plus up to 520 more in each
            // positive half of the mutter sine, all times kick. The spin therefore stops once kick
            // reaches 0 at age 2.2. Meanwhile the body rolls toward 180° on its facing side and
            // sinks by 0.21.
            if (deathAge >= 0f) {
                float mutter = Mathf.Max(0f, Mathf.Sin(deathAge * 9f + b.Seed)) * kick;
                b.State[2] += dt * facing * (120f + 520f * mutter) * kick;
                pitch = Mathf.Lerp(pitch, 0f, startle) + Mathf.Sin(deathAge * 31f) * 8f * mutter;
                roll = Mathf.Lerp(roll, 180f * facing, startle) + Mathf.Sin(deathAge * 40f) * 6f * mutter;
                death0 = b.State[2] * buckled;
                trunkOffset = Vector3.Lerp(trunkOffset, new Vector3(0f, -0.21f, 0f), buckled);
            }
            // root takes the translation and the thorax the rotation, so the whole body moves with
            // the root.
            Offset(b, root, trunkOffset);
            MonsterSpecies.Rot(b, body, pitch, death0, roll);

            var headJitter = MonsterSpecies.Twitch(b, 4, dt, time1, 10f, 22f, 0.25f, 1.1f) * walk;
            float headP = headJitter.x - 22f * flick + 26f * recover + 12f * pad1 - 6f * lunge1
                          + Mathf.Sin(time1 * 13f) * 4f * lunge1;
            float headY = headJitter.y * (1f - pad1)
                          + Mathf.Sin(time1 * 29f) * 22f * glide + Mathf.Sin(time1 * 19f) * 14f * buzz;
            float headR = headJitter.z + Mathf.Sin(time1 * 14f) * 8f * lunge1;
            // As buckled rises, the head settles to 24 pitch and 18 roll toward the facing side,
            // and its yaw is removed.
            if (deathAge >= 0f) { headP = Mathf.Lerp(headP, 24f, buckled); headY *= 1f - buckled; headR = Mathf.Lerp(headR, 18f * facing, buckled); }
            MonsterSpecies.Rot(b, head, headP, headY, headR);

            // Idle, the mouth sways around 18 with an extra positive-only pulse. pad1 swings it to
            // -55, and stoop and recover fold it further.
            float mouthYaw = Mathf.Lerp(18f + Mathf.Sin(time1 * 1.7f) * 14f + Mathf.Max(0f, Mathf.Sin(time1 * 5.3f)) * 10f, -55f, pad1)
                             - 30f * stoop - 72f * recover;
            mouthYaw = Mathf.Lerp(mouthYaw, -10f, buckled);
            MonsterSpecies.Rot(b, mouth, mouthYaw, 0f, 0f);

            // The pad inflates in x and z to 1.3 at full flick and 1.45 at full recover; it
            // stretches in y only with flick.
            float bloat = 1f + 0.3f * flick + 0.45f * recover;
            MonsterSpecies.Rot(b, pad, Mathf.Sin(time1 * 4.1f) * 10f * walk - 20f * recover, 0f, 0f);
            b.Bones[pad].localScale = new Vector3(bloat, 1f + 0.2f * flick, bloat);

            float breath = Mathf.Sin(time1 * 3.3f) * 0.035f * walk;
            float spasm = Mathf.Max(flick * 0.85f, recover);
            // squish shrinks the abdomen by up to 0.12 over the first 0.5 of death, half as much
            // in z. spasm widens it and shortens z by up to 0.2.
            float squish = deathAge >= 0f ? ProcAnim.Smooth01(deathAge / 0.5f) * 0.12f : 0f;
            b.Bones[belly].localScale = new Vector3(1f + breath + 0.10f * spasm - squish,
                                                    1f + breath + 0.08f * spasm - squish,
                                                    1f - 0.20f * spasm - squish * 0.5f);
            // Subtracting a quarter of the body pitch lets the abdomen partly counter body tilt.
            float bellyPitch = 7f * trunkGain - pitch * 0.25f * walk + phase * 1.5f * walk
                               - 14f * flick + 10f * recover + Mathf.Sin(time1 * 33f) * 3f * lunge1;
            MonsterSpecies.Rot(b, belly, bellyPitch,
                               Mathf.Sin(time1 * 1.3f) * 4f * walk, 0f);

            for (int side = 0; side < 2; side++) {
                float sideSign = side == 0 ? -1f : 1f;
                int bone = side == 0 ? wingL : wingR;
                // around swings with the flap sine, lift follows cos(2·flap) and so peaks twice
                // per beat, and back follows cos(flap). sideSign mirrors yaw and roll so the wings
                // move symmetrically.
                float spread = Mathf.Lerp(46f, 32f, pad1) * Mathf.Lerp(1f, 0.8f, stoop);
                float around = 16f + spread * phase + 24f * pad1;
                float lift = 14f + 24f * Mathf.Cos(flap * 2f) - 6f * pad1;
                float back = 34f * Mathf.Cos(flap);
                // hatch blends from a folded pose (lift -8, around 78, back 0) at spawn 0 to the
                // flapping pose at 1.
                lift = Mathf.Lerp(-8f, lift, hatch);
                around = Mathf.Lerp(78f, around, hatch);
                back *= hatch;
                if (deathAge >= 0f) {
                    float mutter = Mathf.Max(0f, Mathf.Sin(deathAge * 9f + b.Seed)) * kick;
                    // Dead wings settle to a low spread and twitch with the mutter pulse until
                    // kick runs out.
                    lift = Mathf.Lerp(lift, 4f + 14f * phase * mutter, buckled);
                    around = Mathf.Lerp(around, 22f + sideSign * 4f, buckled);
                    back *= 1f - buckled;
                }
                MonsterSpecies.Rot(b, bone, back, sideSign * around, sideSign * lift);
            }

            for (int i2 = 0; i2 < 6; i2++) {
                int pair = i2 / 2;
                float side = i2 % 2 == 0 ? -1f : 1f;
                int femur = leg[i2], hock = leg[i2] + 1;
                // step is a sine raised to the 12th power: near 0 most of the time, with a short
                // spike at each peak. Each leg has its own rate (2.3 + 0.37·i) and phase, so the
                // legs do not step in unison.
                float step = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(time1 * (2.3f + i2 * 0.37f) + i2 * 1.9f)), 12f);
                float sway = Mathf.Clamp(velocity.z * 3f, -10f, 30f) + Mathf.Sin(time1 * 2.1f + i2) * 6f + step * 25f;
                float twist = 0f;
                float toe = side * (4f + pair * 3f);
                float knee = 10f + Mathf.Sin(time1 * 2.7f + i2 * 0.8f) * 6f - step * 30f;
                float kneeTwist = 0f;
                float kneeToe = 0f;
                // Spawning legs start tucked, at sway 40 and knee 60.
                sway = Mathf.Lerp(40f, sway, hatch);
                knee = Mathf.Lerp(60f, knee, hatch);
                // Only the front pair reacts to the lunge, and scrabble has opposite sign on the
                // two sides.
                if (pair == 0 && lunge1 > 0f) { // prothoracic pair: fore-kick and scrabble
                    float scrabble = Mathf.Sin(time1 * 34f) * side;
                    sway = Mathf.Lerp(sway, -42f + scrabble * 7f, lunge1);
                    twist = Mathf.Lerp(twist, -side * 22f, lunge1);
                    toe = Mathf.Lerp(toe, 0f, lunge1);
                    knee = Mathf.Lerp(knee, -14f + scrabble * 16f, lunge1);
                    kneeTwist = Mathf.Lerp(kneeTwist, -side * 16f, lunge1);
                    kneeToe = Mathf.Lerp(kneeToe, side * scrabble * 10f, lunge1);
                }
                // In the feeding pose, front legs reach furthest (-78), middle legs -55 and rear
                // legs -30.
                if (pad1 > 0f) {
                    float hang = pair == 0 ? -78 : pair == 1 ? -55 : -30;
                    sway = Mathf.Lerp(sway, hang, pad1);
                    twist = Mathf.Lerp(twist, side * (18f - pair * 6f), pad1);
                    toe = Mathf.Lerp(toe, side * 18f, pad1);
                    knee = Mathf.Lerp(knee, -25f, pad1);
                }
                if (buzz > 0f) {
                    sway += Mathf.Sin(time1 * (21f + i2 * 3f) + i2) * 30f * buzz;
                    knee += Mathf.Sin(time1 * (17f + i2 * 2) + i2 * 2) * 35f * buzz;
                }
                if (stoop > 0f || recover > 0f) { // carried up and back, out of the way
                    // fold takes the larger of stoop and recover, so the legs stay folded across
                    // the handover between 0.46 and 0.52.
                    float fold = Mathf.Max(stoop, recover);
                    sway = Mathf.Lerp(sway, 25f - pair * 8f, fold);
                    toe = Mathf.Lerp(toe, -side * (22f + flick * 14f), fold);
                    knee = Mathf.Lerp(knee, 62f + flick * 20f, fold);
                }
                // Death is blended last so it overrides every attack pose. tremble is a sparse
                // per-leg pulse that flexes the knee and sways the femur until kick fades.
                if (deathAge >= 0f) {
                    float tremble = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(deathAge * (7f + i2 * 1.9f) + i2 * 2.3f)), 8f) * kick;
                    sway = Mathf.Lerp(sway, 15f + pair * 8f + tremble * 35f, buckled);
                    twist = Mathf.Lerp(twist, 0f, buckled);
                    toe = Mathf.Lerp(toe, -side * (30f - tremble * 25f), buckled);
                    knee = Mathf.Lerp(knee, 85f - tremble * 55f, buckled);
                    kneeTwist = Mathf.Lerp(kneeTwist, 0f, buckled);
                    kneeToe = Mathf.Lerp(kneeToe, 0f, buckled);
                }
                // The femur takes sway, twist and toe; the shin at leg index + 1 takes the knee
                // angles.
                MonsterSpecies.Rot(b, femur, sway, twist, toe);
                MonsterSpecies.Rot(b, hock, knee, kneeTwist, kneeToe);
            }
        }

        static float Window(float x, float in0, float in1, float out0, float out1) {
            // Multiplies a rising ProcAnim.SmoothRange over in0..in1 by one minus a second over
            // out0..out1, giving a plateau between the two ramps.
            return ProcAnim.SmoothRange(in0, in1, x) * (1f - ProcAnim.SmoothRange(out0, out1, x));
        }

        static float Noise01(float x) {
            // A sine scaled by a large constant and passed through Frac, so nearby inputs give
            // unrelated results; it drives the wing phase jitter.
            return ProcAnim.Frac(Mathf.Sin(x) * 43758.5453f);
        }
    }
}
