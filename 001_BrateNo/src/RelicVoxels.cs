/*
 * Turns a region key into a freshly built voxel model of that region's relic. Build picks one of
 * six builder methods, and each one draws into its own new grid using the grid's shapes, the
 * VoxelDraw helpers and the local Seg/S mirror helpers. Colours meant to glow go through Glow,
 * which registers them with the grid's palette before anything is drawn in them. Every builder
 * ends with Finish, which adds grime using a fixed seed for that relic, so the same seed is used
 * on every call.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The six regional relic absolutes, authored as voxel grids.
    /// </summary>
    public static class RelicVoxels
    {
        /// <summary>
        /// The key must match exactly and is case-sensitive. Any other string, including null,
        /// falls to default and returns null, so callers must check the result before using it.
        /// </summary>
        public static VoxelGrid Build(string region)
        {
            switch (region)
            {
                case "keep": return RatCrown();
                case "blackwood": return Collar();
                case "prison": return KeyRing();
                case "parish": return MothersHeart();
                case "ruins": return Idol();
                case "expanse": return UnbornEye();
                default: return null;
            }
        }

        /// <summary>
        /// Each call makes a new grid with its own palette, so relics never share voxels or palette
        /// marks, and the caller owns what Build returns.
        /// </summary>
        static VoxelGrid New() => new VoxelGrid(new VoxelPalette());

        static Color Hex(int rgb) => VoxelDraw.Hex(rgb);

        /// <summary>
        /// Returns the colour it was given so it can be assigned inline. Only colours passed
        /// through here are marked as glowing in this grid's palette.
        /// </summary>
        static Color Glow(VoxelGrid g, Color c)
        {
            g.Palette.MarkGlow(c);
            return c;
        }

        /// <summary>
        /// Grime is the last step so it covers everything already drawn. Seeds run 51 to 56, one
        /// per relic. The amount defaults to 0.08, and UnbornEye asks for half that.
        /// </summary>
        static VoxelGrid Finish(VoxelGrid g, int seed, float amount = 0.08f)
        {
            g.Grime(amount, seed);
            return g;
        }

        /// <summary>
        /// Rounds a float coordinate to a whole voxel index, for example 7 * 1.06 = 7.42 gives 7.
        /// </summary>
        static int I(float v) => Mathf.RoundToInt(v);

        /// <summary>Mirrored authoring point: flips X into the model's axes.</summary>
        static Vector3 S(float sx, float sy, float z) => new Vector3(-sx, sy, z);

        /// <summary>
        /// Both endpoints go through S, so a segment is authored with X mirrored and both ends
        /// share the same z. A thickness of r1 = -1 is passed through to Line unchanged.
        /// </summary>
        static void Seg(VoxelGrid g, float sx0, float sy0, float sx1, float sy1,
            float z, float r, Color c, float r1 = -1f)
            => g.Line(S(sx0, sy0, z), S(sx1, sy1, z), r, c, r1);

        /// <summary>Keep. The rat crown, spiked and trailing bent pins.</summary>
        static VoxelGrid RatCrown()
        {
            var g = New();
            var ink = Hex(0xf2c040);
            var inkDeep = Hex(0xb8861a);
            var gem = Hex(0xc4203a);
            var paleRust = Hex(0xd88a98);
            var rust = Hex(0xb06878);
            VoxelDraw.CylY(g, 0f, 0f, 7.6f, -3, 1, ink, 6.2f);
            VoxelDraw.CylY(g, 0f, 0f, 7.8f, -3, -3, inkDeep, 6f);
            // Eight spikes at 45° steps on radius 7. Each spike rises 5.2 from y = 1 and leans 0.6
            // outward. Tip balls and the single rim voxels at y = -1 alternate by even and odd
            // index. For i = 1 the base is about (4.95, 1, 4.95), so the rim voxel lands at
            // I(5.25) = 5 on both x and z.
            for (int i = 0; i < 8; i++)
            {
                float ang = i * 45f * Mathf.Deg2Rad;
                var p = new Vector3(Mathf.Cos(ang) * 7f, 1f, Mathf.Sin(ang) * 7f);
                g.Line(p, p + new Vector3(Mathf.Cos(ang) * 0.6f, 5.2f,
                    Mathf.Sin(ang) * 0.6f), 1.1f, ink, 0.4f);
                g.Ellipsoid(p.x * 1.08f, 6.8f, p.z * 1.08f, 1f, 1f, 1f,
                    i % 2 == 0 ? gem : ink);
                g.Set(I(p.x * 1.06f), -1, I(p.z * 1.06f),
                    i % 2 == 0 ? gem : Hex(0x3a8ae0));
            }
            // Bent pins trailing from the outer rim, wobbling like hand-bent wire.
            for (int s = 0; s < 5; s++)
            {
                // Five pins 72° apart, offset by 20°, each rooted on the 7.6 rim at y = -2. Over
                // each pin's eight segments the angle turns 0.35 rad, the radius grows 0.5, y
                // drops 1.4 plus a sine wobble of up to 0.8, and the colours alternate.
                float ang = (s * 72f + 20f) * Mathf.Deg2Rad;
                var root = new Vector3(Mathf.Cos(ang) * 7.6f, -2f, Mathf.Sin(ang) * 7.6f);
                for (int k = 0; k < 8; k++)
                {
                    float wob = ang + k * 0.35f;
                    var next = new Vector3(
                        Mathf.Cos(wob) * (8f + k * 0.5f),
                        -2f - k * 1.4f + Mathf.Sin(k * 1.3f) * 0.8f,
                        Mathf.Sin(wob) * (8f + k * 0.5f));
                    // k / 8 never reaches 1, so the last segment is about 0.42 thick rather than
                    // 0.35.
                    g.Line(root, next, Mathf.Lerp(0.9f, 0.35f, k / 8f),
                        k % 2 == 0 ? paleRust : rust, -1f);
                    // Each segment starts where the last one ended, which keeps the pin
                    // continuous.
                    root = next;
                }
            }
            VoxelDraw.Ring(g, new Vector3(0f, -4.6f, 0f), 1, 8.2f, 0.9f, paleRust, 1f);
            return Finish(g, 51);
        }

        /// <summary>Blackwood. The spiked collar with its buckle and hanging ornaments.</summary>
        static VoxelGrid Collar()
        {
            var g = New();
            var forest = Hex(0x5a3424);
            var forestDeep = Hex(0x7a4a32);
            var cream = Hex(0xc8d0d8);
            var blush = Hex(0xd6aa42);
            var rustLeaf = Hex(0x8ad46a);
            var rust = Hex(0x5aa24a);
            VoxelDraw.Ring(g, Vector3.zero, 1, 8f, 2f, forest, 1f);
            VoxelDraw.Ring(g, new Vector3(0f, 1.4f, 0f), 1, 8f, 0.6f, forestDeep, 1f);
            // Ten spikes every 36°, each starting at radius 9.6 and running 3.6 further outward in
            // the y = 0 plane.
            for (int i = 0; i < 10; i++)
            {
                float a = i * 36f * Mathf.Deg2Rad;
                var p = new Vector3(Mathf.Cos(a) * 9.6f, 0f, Mathf.Sin(a) * 9.6f);
                g.Line(p, p + new Vector3(Mathf.Cos(a) * 3.6f, 0f,
                    Mathf.Sin(a) * 3.6f), 1f, cream, 0.15f);
            }
            // The buckle sits in front at z 9 to 10. The second box fits inside the first's x and
            // y range, on its front face.
            g.Box(-2, -2, 9, 2, 2, 10, blush);
            g.Box(-1, -1, 10, 1, 1, 10, forest);
            VoxelDraw.Ring(g, new Vector3(0f, -3.4f, 10.4f), 0, 1.2f, 0.4f, cream, 1f);
            g.Line(new Vector3(-3f, -6f, 11f), new Vector3(3f, -6f, 11f), 0.9f, rustLeaf, -1f);
            // Matching ornament pairs at x = ±3.4, each with one ball above another.
            foreach (float x in new[] { -3.4f, 3.4f })
            {
                g.Ellipsoid(x, -5.2f, 11f, 1.1f, 1.1f, 1f, rustLeaf);
                g.Ellipsoid(x, -6.8f, 11f, 1.1f, 1.1f, 1f, rust);
            }
            return Finish(g, 52);
        }

        /// <summary>Prison. The ring with its keys hanging from it.</summary>
        static VoxelGrid KeyRing()
        {
            var g = New();
            // The angle is measured from straight down: dir = (sin a, -cos a), so 0° hangs
            // directly below the ring centre (0, 5). The bow ring is centred 2.2 beyond the main
            // ring's radius of 6.2. The shaft starts 3.6 out and runs len. Bits are spaced 1.2
            // back from the tip along the perpendicular, with even bits 2.6 long and odd bits 1.8.
            void Key(float angle, float len, Color c, int bits)
            {
                float a = angle * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Sin(a), -Mathf.Cos(a));
                // For example, Key(-8, ...) gives dir ≈ (-0.14, -0.99), so ox ≈ -0.86 and oy ≈
                // -1.14.
                float ox = dir.x * 6.2f, oy = 5f + dir.y * 6.2f;
                VoxelDraw.Ring(g, S(ox + dir.x * 2.2f, oy + dir.y * 2.2f, 0f),
                    2, 2.2f, 0.85f, c, 1f);
                var from = new Vector2(ox + dir.x * 3.6f, oy + dir.y * 3.6f);
                var tip = from + dir * len;
                Seg(g, from.x, from.y, tip.x, tip.y, 0f, 1f, c);
                var side = new Vector2(-dir.y, dir.x);
                for (int b = 0; b < bits; b++)
                {
                    var p = tip - dir * (b * 1.2f);
                    Seg(g, p.x, p.y, p.x + side.x * (b % 2 == 0 ? 2.6f : 1.8f),
                        p.y + side.y * (b % 2 == 0 ? 2.6f : 1.8f), 0f, 0.75f, c);
                }
            }
            var steel = Hex(0x6a6a76);
            var brass = Hex(0x8e8e9a);
            var bright = Hex(0xd6aa52);
            var rust = Hex(0x9a5a32);
            // The ring is centred on x = 0, so it needs no S mirroring to line up with the keys
            // drawn through Seg.
            VoxelDraw.Ring(g, new Vector3(0f, 5f, 0f), 2, 6.2f, 1.3f, steel, 1f);
            // Four keys fanned below the ring, their bits alternating in length.
            Key(-28f, 11f, steel, 3);
            Key(-8f, 13f, bright, 2);
            Key(14f, 10f, brass, 3);
            Key(34f, 8f, steel, 2);
            // Scatters rust over a box enclosing the whole key ring. It reuses 53, the same seed
            // this relic passes to Finish.
            VoxelDraw.Speckle(g, -20, -20, -3, 20, 14, 3, rust, 0.12f, 53);
            return Finish(g, 53);
        }

        /// <summary>Parish. The heart, its vessels torn and two glowing drops hanging below.</summary>
        static VoxelGrid MothersHeart()
        {
            var g = New();
            var wax = Hex(0x9a2434);
            var wax2 = Hex(0xc23a48);
            var paper = Hex(0xe8c89a);
            var vein = Hex(0x3a5ab0);
            var gilt = Hex(0xb02a3a);
            var drop = Glow(g, Hex(0x7ac8f0));
            g.Ellipsoid(0f, -1f, 0f, 7f, 8.4f, 6.4f, wax);
            g.Ellipsoid(2.6f, 2f, 1.6f, 4.6f, 5.4f, 4.6f, wax2);
            g.Ellipsoid(-1f, -8f, 0f, 3f, 3.4f, 3f, wax);
            // The vessels: aorta snapped partway up and bent, veins to the sides.
            g.Line(new Vector3(-1f, 6f, 0f), new Vector3(-2f, 12f, 0f), 2.4f, gilt, 2f);
            g.Line(new Vector3(-2f, 12f, 0f), new Vector3(3f, 14f, 0f), 2f, gilt, 1.6f);
            g.Line(new Vector3(3f, 5f, -1f), new Vector3(5f, 11f, -2f), 1.6f, vein, 1.4f);
            g.Line(new Vector3(-4f, 5f, -1f), new Vector3(-7f, 9f, -1f), 1.4f, vein, -1f);
            g.Ellipsoid(4f, 6f, 3f, 2.4f, 1.6f, 2f, paper);
            // Each tuple pair is the start and end point of one thin surface vein.
            foreach (var v in new[] { ((3, 3, 6), (6, -4, 4)), ((-4, 2, 5), (-2, -7, 4)),
                ((0, 5, 6), (1, -2, 6)) })
                g.Line(new Vector3(v.Item1.Item1, v.Item1.Item2, v.Item1.Item3),
                    new Vector3(v.Item2.Item1, v.Item2.Item2, v.Item2.Item3), 0.45f, vein, -1f);
            // Two glowing drops hang below the heart.
            g.Ellipsoid(-1f, -13.6f, 0f, 1f, 1.6f, 1f, drop);
            g.Ellipsoid(2f, -16.6f, 1f, 0.8f, 1.2f, 0.8f, drop);
            return Finish(g, 54);
        }

        /// <summary>Ruins. A tapered bone idol on a plinth, a glowing ring behind its head
        /// and a bell hanging at each side.</summary>
        static VoxelGrid Idol()
        {
            var g = New();
            var bone = Hex(0x8a6a3a);
            var boneHot = Hex(0xb48a4a);
            var dark = Hex(0x1e1418);
            var flame = Glow(g, Hex(0xffd27a));
            var bell = Hex(0xf0e6cc);
            var flame2 = Glow(g, Hex(0xffb03a));
            var rust = Glow(g, Hex(0xff7a2a));
            g.Box(-7, -14, -5, 7, -12, 5, Hex(0x5a4a3a));
            // The shaft is built one voxel layer at a time, from y = -12 to 4. The radius shrinks
            // 0.12 per layer, from 5.4 at the bottom to 3.48 at the top. Layers where y % 3 == 0
            // (-12, -9, -6, -3, 0, 3) use the lighter bone, making six bands.
            for (int y = -12; y <= 4; y++)
            {
                float r = 5.4f - (y + 12) * 0.12f;
                VoxelDraw.CylY(g, 0f, 0f, r, y, y, y % 3 == 0 ? boneHot : bone, -1f);
            }
            g.Ellipsoid(0f, 7f, 0f, 3.6f, 4f, 3.6f, bone);
            g.Ellipsoid(0f, 6f, 2.2f, 2.2f, 2.6f, 1.6f, dark);
            // The two eye voxels are placed after the dark ellipsoid so they sit on its face at z
            // = 3.
            g.Set(-1, 6, 3, rust);
            g.Set(1, 6, 3, rust);
            // Straps of the binding down the upper shaft.
            g.Line(new Vector3(-4f, 0f, 3f), new Vector3(0f, -2f, 5f), 1f, boneHot, -1f);
            g.Line(new Vector3(4f, 0f, 3f), new Vector3(0f, -2f, 5f), 1f, boneHot, -1f);
            VoxelDraw.Ring(g, new Vector3(0f, 9f, -3f), 2, 5.4f, 0.6f, flame, 1f);
            // Bells mirror at x = ±9, each with two glowing voxels just above it at y = -6 and -5.
            foreach (int x in new[] { -9, 9 })
            {
                VoxelDraw.CylY(g, x, 3f, 1.1f, -12, -7, bell, -1f);
                g.Set(x, -6, 3, flame2);
                g.Set(x, -5, 3, flame2);
            }
            return Finish(g, 55);
        }

        /// <summary>Expanse. The unborn eye, a glowing pupil flecked with iris, cut nerve
        /// strands at the back and a trailing tail below.</summary>
        static VoxelGrid UnbornEye()
        {
            var g = New();
            var sclera = Hex(0xeee8e2);
            var scleraDeep = Hex(0xc23a4a);
            var gem = Hex(0xd88a98);
            var rust = Hex(0xb06878);
            var pupil = Glow(g, Hex(0x9a5ae0));
            var iris = Glow(g, Hex(0xfff6d0));
            var nerve = Hex(0x0e0a16);
            // The front of the eye faces +z. The pupil, the slit boxes and the iris flecks all sit
            // at z 6 to 8, on or near the sphere's surface of radius 8.
            g.Ellipsoid(0f, 0f, 0f, 8f, 8f, 8f, sclera);
            VoxelDraw.CylZ(g, 0f, 0f, 4.6f, 6, 8, pupil, -1f);
            g.Box(0, -3, 7, 0, 3, 8, nerve);
            g.Box(-1, -2, 7, 1, 2, 8, nerve);
            foreach (var d in new[] { (3, 2), (-2, -3), (2, -2), (-3, 1) })
                g.Set(d.Item1, d.Item2, 8, iris);
            // Nerve strands cut near the root, trailing off like unfinished thought.
            foreach (var s in new[] { ((6, 3, 4), (4, 1, 7)), ((-6, -2, 4), (-4, -1, 7)),
                ((2, -6, 4), (1, -4, 7)), ((-3, 6, 4), (-2, 4, 7)) })
                g.Line(new Vector3(s.Item1.Item1, s.Item1.Item2, s.Item1.Item3),
                    new Vector3(s.Item2.Item1, s.Item2.Item2, s.Item2.Item3), 0.35f, scleraDeep, -1f);
            var tip = new Vector3(2f, -5f, -6f);
            // Nine chained segments form the tail. Each steps 1.4 down and 0.6 back in z, while x
            // swings around 3 by a sine of amplitude 4. The thickness runs from 1.6 down to about
            // 0.71 because k / 9 never reaches 1.
            for (int k = 0; k < 9; k++)
            {
                var next = new Vector3(3f + Mathf.Sin(k * 0.9f) * 4f, -7f - k * 1.4f,
                    -6f - k * 0.6f);
                g.Line(tip, next, Mathf.Lerp(1.6f, 0.6f, k / 9f), k % 2 == 0 ? gem : rust, -1f);
                tip = next;
            }
            // Passes a lighter grime amount, half the 0.08 default.
            return Finish(g, 56, 0.04f);
        }
    }
}
