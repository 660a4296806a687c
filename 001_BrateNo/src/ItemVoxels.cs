using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Procedural shop portraits: every item id builds a small cube model out of the shared primitives in
    /// <see cref="VoxelDraw"/> and <see cref="VoxelGrid"/>. No artwork is used: colour comes from packed hex values,
    /// pattern from the shared hash <see cref="H"/>, and printed marks are drawn cell by cell from small
    /// '#' row tables. Every portrait finishes with the same light grime pass.
    /// </summary>
    public static class ItemVoxels
    {
        /// <summary>Yaw every portrait holds its front to.</summary>
        public const float Yaw = 220f;

        /// <summary>How far a portrait leans forward of upright, in degrees.</summary>
        public static float Pitch(int id)
        {
            // Ids not listed lean by the default 20 degrees. The flatter items (mats, trays,
            // sheets) lean further so their top faces show.
            switch (id)
            {
                case 9: return 24f;                                  // Sliders
                case 15: return 38f;                                // Carbon Paper
                case 23: return 26f;                                // Blanket
                case 27: return 42f;                                // Welcome Mat
                case 28: return 34f;                                // Garden Hose
                case 30: return 40f;                                // Glass Tray
                case 39: return 40f;                                // Seconds Tray
                case 45: return 28f;                                // Chum
                default: return 20f;
            }
        }

        /// <summary>Return a portrait grid, or null to leave the item on its flat plane icon.</summary>
        public static VoxelGrid Build(int id)
        {
            // Ids 1 to 50 each map to one builder. Any other id returns null, and the caller then
            // keeps the flat plane icon.
            switch (id)
            {
                case 1: return Slippers();
                case 2: return Skates();
                case 3: return FloorSign();
                case 4: return BungeeBelt();
                case 5: return Harness();
                case 6: return PogoHeel();
                case 7: return Boots();
                case 8: return Domino();
                case 9: return Sliders();
                case 10: return Freezer();
                case 11: return Battery();
                case 12: return Hammer();
                case 13: return Warranty();
                case 14: return Lunchbox();
                case 15: return CarbonPaper();
                case 16: return StapleGun();
                case 17: return Notebook();
                case 18: return Metronome();
                case 19: return HardHat();
                case 20: return Whistle();
                case 21: return Button();
                case 22: return Tape();
                case 23: return Blanket();
                case 24: return Badge();
                case 25: return NameTags();
                case 26: return Keyring();
                case 27: return WelcomeMat();
                case 28: return Hose();
                case 29: return DoubleTape();
                case 30: return GlassTray();
                case 31: return Tie();
                case 32: return Cufflinks();
                case 33: return Pin();
                case 34: return Spikes();
                case 35: return Carabiner();
                case 36: return Lime();
                case 37: return HeatSink();
                case 38: return RecyclingLabel();
                case 39: return SecondsTray();
                case 40: return CautionTape();
                case 41: return Receipt();
                case 42: return Pillow();
                case 43: return BugJar();
                case 44: return Ribbon();
                case 45: return ChumTin();
                case 46: return Lanyard();
                case 47: return SmokedJar();
                case 48: return FilmCanister();
                case 49: return Lantern();
                case 50: return Confetti();
                default: return null;
            }
        }

        // ------------------------------------------------------------------ scene

        /// <summary>An empty grid with its own palette.</summary>
        private static VoxelGrid New()
        {
            // Each portrait gets its own palette, so glow marks set by one item never leak into
            // another.
            return new VoxelGrid(new VoxelPalette());
        }

        /// <summary>A colour from a packed 0xRRGGBB value.</summary>
        private static Color Hex(int rgb) { return VoxelDraw.Hex(rgb); }

        /// <summary>Nudge a colour along the palette's own shade steps.</summary>
        private static Color Shade(Color c, int step) { return VoxelDraw.Shade(c, step); }

        /// <summary>
        /// This is the shared deterministic hash, used for every scattered detail so a portrait
        /// comes out the same on every build.
        /// </summary>
        private static float H(int a, int b, int c = 0) { return VoxelDraw.H(a, b, c); }

        /// <summary>Mark a colour as a light source and return it.</summary>
        private static Color Glow(VoxelGrid g, Color c) { g.Palette.MarkGlow(c); return c; }

        /// <summary>Every portrait gets the same light grime pass.</summary>
        private static VoxelGrid Finish(VoxelGrid g, int seed) { g.Grime(0.08f, seed); return g; }

        /// <summary>
        /// The cells are copied into a list first, so the loops that call Set while walking them
        /// never change the sequence they are iterating.
        /// </summary>
        private static List<(int, int, int, int)> Cells(VoxelGrid g) { return new List<(int, int, int, int)>(g.Voxels()); }

        /// <summary>Paint <c>rows</c> as a face at depth <c>z</c>, row 0 at the top, '#' solid. Columns run
        /// along -x from <c>left</c>.</summary>
        private static void Art(VoxelGrid g, int left, int top, int z, string[] rows, Color c)
        {
            // Columns go toward -x as the column index grows, so the first character of a row
            // lands at x = left. A row shorter than the others simply draws less, and any
            // character other than '#' is left empty.
            for (int row = 0; row < rows.Length; row++)
                for (int col = 0; col < rows[row].Length; col++)
                    if (rows[row][col] == '#') g.Set(left - col, top - row, z, c);
        }

        /// <summary>The same artwork written only onto the front face of whatever is already there.</summary>
        private static void ArtFront(VoxelGrid g, int left, int top, string[] rows, Color c)
        {
            for (int row = 0; row < rows.Length; row++)
                for (int col = 0; col < rows[row].Length; col++)
                    if (rows[row][col] == '#') VoxelDraw.PaintFront(g, left - col, top - row, left - col, top - row, c, false);
        }

        /// <summary>The same artwork lying flat at height <c>y</c>, rows running along +z from <c>back</c>.</summary>
        private static void ArtTop(VoxelGrid g, int left, int back, int y, string[] rows, Color c)
        {
            for (int row = 0; row < rows.Length; row++)
                for (int col = 0; col < rows[row].Length; col++)
                    if (rows[row][col] == '#') g.Set(left - col, y, back + row, c);
        }

        /// <summary>A few scattered patches of a second colour over cells that already exist.</summary>
        private static void Blotch(VoxelGrid g, int x0, int y0, int z0, int x1, int y1, int z1, Color c,
                                   int count, float radius, int seed)
        {
            int reach = Mathf.CeilToInt(radius);
            for (int i = 0; i < count; i++)
            {
                // Centres come from the shared hash with the seed and patch index, so the same
                // seed always gives the same patches. With a radius of 1.4 the reach is 2, so each
                // patch scans at most a 6 by 6 by 6 block.
                float cx = Mathf.Lerp(x0, x1, H(seed, i, 1));
                float cy = Mathf.Lerp(y0, y1, H(seed, i, 2));
                float cz = Mathf.Lerp(z0, z1, H(seed, i, 3));
                // The scan spans the floor and ceiling of the centre plus the rounded-up radius on
                // each side, so every cell the widest jittered radius can reach is tested.
                for (int x = Mathf.FloorToInt(cx) - reach; x <= Mathf.CeilToInt(cx) + reach; x++)
                    for (int y = Mathf.FloorToInt(cy) - reach; y <= Mathf.CeilToInt(cy) + reach; y++)
                        for (int z = Mathf.FloorToInt(cz) - reach; z <= Mathf.CeilToInt(cz) + reach; z++)
                        {
                            float dx = x - cx, dy = y - cy, dz = z - cz;
                            if (dx * dx + dy * dy + dz * dz <= radius * radius * (0.5f + 0.8f * H(x + seed, y, z))
                                && g.Has(x, y, z))
                                g.Set(x, y, z, c);
                        }
            }
        }

        /// <summary>An elliptical ring in the xz plane, filled from y0 to y1. Inner/outer are fractions of the
        /// radii, so a hollow ring and a filled band share the code.</summary>
        private static void Band(VoxelGrid g, float rx, float rz, int y0, int y1, Color c,
                                 float inner = 0.86f, float outer = 1.04f)
        {
            // The scan bound uses the outer fraction, so the band may poke slightly past the
            // nominal radii. With rx 10 and outer 1.04, hx is 11.
            int hx = Mathf.CeilToInt(rx * outer), hz = Mathf.CeilToInt(rz * outer);
            for (int x = -hx; x <= hx; x++)
                for (int z = -hz; z <= hz; z++)
                {
                    // This is the normalised elliptical distance, 1.0 on the nominal ellipse. With
                    // rx 10 and the defaults 0.86 to 1.04, a cell on the x axis is kept from x =
                    // 8.6 to 10.4, so x = 9 and x = 10 form a ring two cells thick.
                    float r = Mathf.Sqrt(x / rx * (x / rx) + z / rz * (z / rz));
                    if (r >= inner && r <= outer) g.Box(x, y0, z, x, y1, z, c);
                }
        }

        /// <summary>A slab with its y/z edges rounded off by <c>rad</c>.</summary>
        private static void RoundSlab(VoxelGrid g, int x0, int x1, int y0, int y1, int z0, int z1, float rad, Color c)
        {
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                {
                    // dy and dz measure how far a cell lies inside the rounded margin. They are
                    // zero across the flat middle, so only the edges get tested against the
                    // radius.
                    float dy = Mathf.Max(0f, Mathf.Max(y0 + rad - y, y - (y1 - rad)));
                    float dz = Mathf.Max(0f, Mathf.Max(z0 + rad - z, z - (z1 - rad)));
                    // The extra 0.3 keeps the corner cells that sit just past the exact arc, so a
                    // radius near 2 still leaves a visible step rather than a bare diagonal.
                    if (dy * dy + dz * dz > rad * rad + 0.3f) continue;
                    g.Box(x0, y, z, x1, y, z, c);
                }
        }

        // ------------------------------------------------------------------ footwear and gear

        /// <summary>1 Slippers. A shoe body with a heel counter, a serrated sole and a toe cushion.</summary>
        private static VoxelGrid Slippers()
        {
            var g = New();
            Color shoe = Hex(8003888), trim = Hex(15129796);
            Color sole = Hex(4868167), ridge = Hex(3420979);
            Color grip = Hex(10196879), stud = Hex(7227958);

            g.Ellipsoid(0, 3f, -1f, 5.2f, 6.5f, 10.5f, shoe);
            // Heel counter, taken all the way down so it stands on the sole.
            for (int x = -7; x <= 7; x++)
                for (int y = 3; y <= 9; y++)
                    for (int z = 4; z <= 13; z++)
                    {
                        // The heel counter is centred at y 3 with a 5.2 radius. The half ellipsoid
                        // rising from there gives the counter its rounded back.
                        float dx = x / 5.6f, dy = (y - 3) / 5.2f, dz = (z - 6.5f) / 5.4f;
                        if (dx * dx + dy * dy + dz * dz <= 1f) g.Set(x, y, z, grip);
                    }
            // Everything at y 2 and below is removed before the sole goes on, so the sole rows
            // below rebuild a flat base.
            g.EraseBox(-8, -4, -14, 8, 2, 14);                       // and the sole goes flat along its bottom
            VoxelDraw.Speckle(g, -8, 2, 4, 8, 10, 14, stud, 0.08f, 3);
            for (int z = -11; z <= 12; z++)
            {
                // The sole's half width follows an ellipse along z but never drops under 3. At z =
                // 0 it is 6, and near the ends it clamps to 3 so the toe and heel keep a
                // footprint.
                int half = Mathf.Max(3, Mathf.RoundToInt(5.6f * Mathf.Sqrt(Mathf.Max(0f, 1f - (z / 12.5f) * (z / 12.5f)))));
                g.Box(-half, 0, z, half, 1, z, ridge);
                g.Box(-half, 2, z, half, 2, z, sole);
                // Only even z rows lose their outermost bottom cells, which gives an alternating
                // notch along each side of the sole.
                if ((z & 1) == 0) { g.Erase(-half, 0, z); g.Erase(half, 0, z); }  // serrated edge
            }
            // Toe piece pushed forward so it reads as a separate cushion.
            g.Ellipsoid(0, 9f, -4f, 3.4f, 4f, 5.6f, trim);
            VoxelDraw.Ring(g, new Vector3(0, 8, -4), 1, 4.2f, 1.2f, trim, 1.45f);
            g.Ellipsoid(0, 9.5f, -4, 3, 4, 5f, shoe);
            // The mouth is carved after the toe cushion goes in, so anything above y 8 is opened
            // up.
            g.EraseBox(-8, 9, -14, 8, 14, 14);                       // carve the open mouth in
            g.Ellipsoid(0, 9f, -4f, 2.6f, 5f, 4.4f, Hex(2757656));   // a dark interior seen through the hole
            // This second carve removes whatever the dark interior ellipsoid put above the
            // opening, leaving the dark colour only below the rim.
            g.EraseBox(-8, 9, -14, 8, 14, 14);
            VoxelDraw.Speckle(g, -8, 7, -12, 8, 10, 4, Hex(13616040), 0.3f, 5);
            return Finish(g, 1);
        }

        /// <summary>2 Skates. A boot slab over two runners, each with axles and rounded blade ends.</summary>
        private static VoxelGrid Skates()
        {
            var g = New();
            Color leather = Hex(3880500), rim = Hex(2894377);
            Color axle = Hex(14247466), end = Hex(10132120);
            Color blade = Hex(7225122), tip = Hex(11908013);

            VoxelDraw.Prism(g, -4, 5, -10, 4, 6, 10, leather);
            // The leather is scuffed the way a used boot is.
            VoxelDraw.Speckle(g, -4, 6, -10, 4, 6, 10, Hex(5913386), 0.12f, 6);

            foreach (int side in new[] { -6, 6 })
            {
                g.Box(-3, 4, side - 2, 3, 4, side + 2, rim);
                g.Box(-1, 3, side - 1, 1, 3, side + 1, rim);
                // Each runner's pieces are CylX spans at the same centre, so the end caps, axle
                // hubs and rounded blade ends all share one axis per side.
                VoxelDraw.CylX(g, 3f, side, 0.6f, -6, 6, end, -1f);
                VoxelDraw.CylX(g, 3f, side, 3.1f, 4, 6, axle, -1f);
                VoxelDraw.CylX(g, 3f, side, 3.1f, -6, -4, axle, -1f);
                // Blades rounded off at each end.
                VoxelDraw.CylX(g, 3f, side, 1.2f, 7, 7, end, -1f);
                VoxelDraw.CylX(g, 3f, side, 1.2f, -7, -7, end, -1f);
                // Using the side value as the seed gives the two runners different speckle.
                VoxelDraw.Speckle(g, -7, 0, side - 4, 7, 6, side + 4, Shade(axle, -2), 0.08f, side);
            }

            g.Box(-1, 4, 9, 1, 4, 11, rim);
            VoxelDraw.Ring(g, new Vector3(0, 9, -2), 1, 4.3f, 0.9f, blade, 1.25f);

            g.Box(-4, 6, -3, -4, 8, -1, blade);
            g.Box(4, 6, -3, 4, 8, -1, blade);
            g.Box(5, 8, -3, 5, 10, -1, tip);
            // This single erase opens a notch in the tip block.
            g.Erase(5, 9, -2);
            return Finish(g, 2);
        }

        /// <summary>3 Floor Sign. A tapering yellow A-frame with a dark figure on its face.</summary>
        private static VoxelGrid FloorSign()
        {
            var g = New();
            Color yellow = Hex(15316520);
            Color ink = Hex(2499618);
            Color dirt = Hex(10123850);

            for (int y = 0; y <= 22; y++)
            {
                // Depth shrinks from 4 at the base to 1 at the top, which tapers the A-frame. For
                // example, at y = 11 the depth is round(2.5), which is 2.
                int depth = Mathf.RoundToInt(4 - 3f * y / 22);
                int half = y > 19 ? 6 : 7;
                g.Box(-half, y, depth - 1, half, y, depth, yellow);
                g.Box(-half, y, -depth, half, y, -depth + 1, yellow);
            }
            g.Box(-6, 23, -1, 6, 24, 1, yellow);
            g.EraseBox(-2, 19, -6, 2, 20, 6);      // the handle cut out of the top

            string[] fire = {
                "......##.",
                "......##.",
                "...####..",
                "..#.##...",
                ".#..##...",
                "....###..",
                "....#..#.",
                "...#....#",
                "..#......",
                ".#.......",
                ".........",
                "#######.."
            };
            for (int r = 0; r < fire.Length; r++)
            {
                // Row 0 is drawn at y 16, so the twelve rows run down to y 5.
                int y = 16 - r;
                // This recomputes the same taper as the frame, so each ink row sits exactly on the
                // face at its own height.
                int depth = Mathf.RoundToInt(4 - 3f * y / 22);
                for (int c = 0; c < fire[r].Length; c++)
                {
                    if (fire[r][c] != '#') continue;
                    // Art column c lands at x = c - 4, so the nine-column table spans x from -4 to
                    // 4.
                    g.Set(c - 4, y, depth, ink);           // on the front face
                    g.Set(c - 4, y, depth - 1, ink);       // and set into it
                }
            }
            VoxelDraw.Speckle(g, -7, 0, -6, 7, 2, 6, dirt, 0.2f, 4);
            VoxelDraw.Speckle(g, -7, 21, -6, 7, 24, 6, dirt, 0.15f, 8);
            return Finish(g, 3);
        }

        /// <summary>4 Bungee Belt. A webbing loop with a buckle, and an elastic cord running out to a clip.</summary>
        private static VoxelGrid BungeeBelt()
        {
            var g = New();
            Color webA = Hex(10694955);
            Color webB = Hex(2828841);
            Color knot = Hex(11381412);
            Color rubber = Hex(2763306);
            Color hook = Hex(4078908);

            Band(g, 10f, 7f, 0, 4, webA);
            g.Tint(-8, 0, 3, -6, 4, 8, webB);
            g.Tint(6, 0, 3, 8, 4, 8, webB);
            g.Box(-3, -1, 7, 3, 5, 8, knot);
            // The front of the buckle is hollowed out and refilled with a recessed strap and a
            // centre bar, so it reads as an open buckle rather than a solid block.
            g.EraseBox(-2, 0, 8, 2, 4, 8);
            g.Box(-2, 0, 7, 2, 4, 7, webB);
            g.Box(0, 1, 8, 0, 3, 8, knot);

            Vector3 ring = new Vector3(10, 1.5f, 1);
            Vector3 clip = new Vector3(19, 1, 9);
            g.Line(ring, clip, 0.9f, rubber, -1);                   // the cord
            // Nine rings spaced evenly along the cord, at t = 0, 1/8, and so on up to 1, give it a
            // coiled look.
            for (int i = 0; i <= 8; i++)
                VoxelDraw.Ring(g, Vector3.Lerp(ring, clip, i / 8f), 2, 1.3f, 0.5f, hook, 1);
            VoxelDraw.Ring(g, clip + new Vector3(1.5f, 0.5f, 1.5f), 0, 1.8f, 0.55f, knot, 1);
            // The clip position is cast to int, which truncates toward zero. Both coordinates are
            // already whole numbers, so the cube starts exactly at the clip.
            g.Box((int)clip.x, 0, (int)clip.z, (int)clip.x + 1, 2, (int)clip.z + 1, webA);  // the clip cube
            return Finish(g, 4);
        }

        /// <summary>5 Harness. A waist band with two arched straps, plates on each side, a chest grip and a
        /// trailing strap end.</summary>
        private static VoxelGrid Harness()
        {
            var g = New();
            Color webA = Hex(6385968);
            Color webB = Hex(4081193);
            Color grip = Hex(14923050);
            Color wire = Hex(10921376);
            Color plate = Hex(11967082);
            Color dial = Hex(2830117);

            Band(g, 9f, 6f, 0, 3, webA, 0.84f, 1.05f);
            // Re-running the band at y 0 alone in a second colour gives the belt a dark bottom
            // edge over the same footprint.
            Band(g, 9f, 6f, 0, 0, webB, 0.84f, 1.05f);

            foreach (int side in new[] { -1, 1 })
            {
                // Points along the arc, drifting sideways over its last stretch.
                for (int i = 0; i <= 80; i++)
                {
                    float t = i / 80f;
                    float a = t * Mathf.PI;
                    // x stays at 4 times side until t reaches 0.55, then eases smoothly across to
                    // the opposite side. That is how the two straps end up crossed over the top.
                    float cx = Mathf.Lerp(4 * side, -4 * side, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, t)));
                    float cy = 3 + 13f * Mathf.Sin(a);
                    float cz = 5.6f * Mathf.Cos(a);
                    // The first 55 percent of the arc uses the main webbing colour. The drifting
                    // tail uses the darker one.
                    Color c = t < 0.55f ? webA : webB;
                    for (int thick = 0; thick <= 1; thick++)
                    {
                        int x = Mathf.RoundToInt(cx);
                        // The second layer is stepped one cell inward along the arc's normal (sin,
                        // cos), which makes the strap two cells thick everywhere on the curve.
                        int y = Mathf.RoundToInt(cy - thick * Mathf.Sin(a));
                        int z = Mathf.RoundToInt(cz - thick * Mathf.Cos(a));
                        g.Set(x, y, z, c);
                        // Two cubes across the strap so it reads from the front.
                        g.Set(x + side, y, z, c);
                    }
                }
                g.Box(4 * side, 6, 5, 5 * side, 7, 6, wire);
                g.Box(4 * side, 11, 4, 5 * side, 12, 4, wire);
                g.Box(4 * side, 1, 6, 5 * side, 2, 7, dial);
            }

            g.Box(-2, 0, 6, 2, 3, 7, grip);                     // Chest grip
            g.EraseBox(-1, 1, 7, 1, 2, 7);
            g.Box(-1, 1, 6, 1, 2, 6, dial);

            // The belt's loose end, trailing off to one side.
            Vector3 from = new Vector3(-9, 1, 1);
            Vector3 to = new Vector3(-14, 0.5f, 6);
            Vector3 end = new Vector3(-12, 0.5f, 11);
            g.Line(from, to, 0.6f, plate, -1);
            g.Line(to, end, 0.6f, plate, -1);
            for (int i = 0; i <= 4; i++)
                VoxelDraw.Ring(g, Vector3.Lerp(from, to, i / 4f), 2, 1f, 0.4f, dial, 1);
            // The end point is cast to int, and the tab is built around its rounded position.
            g.Box((int)end.x - 1, 0, (int)end.z, (int)end.x + 1, 1, (int)end.z + 1, grip);
            return Finish(g, 5);
        }

        /// <summary>6 Pogo Heel. A rubber base, a stack of foam rings on a rod, a steel drum with a ball on its
        /// front, and a handle bar at the side.</summary>
        private static VoxelGrid PogoHeel()
        {
            var g = New();
            Color rubber = Hex(11549745);
            Color orange = Hex(3091243);
            Color foam = Hex(9867659);
            Color steel = Hex(7227955);
            Color ball = Hex(12104618);

            VoxelDraw.Prism(g, -5, 0, -5, 5, 3, 5, rubber);
            Blotch(g, -5, 0, -5, 5, 3, 5, Shade(rubber, -3), 4, 1.2f, 6);

            // The bounce stack: a tread plate, foam rings on a rod, and another tread plate above.
            g.Box(-4, 4, -4, 4, 4, 4, orange);
            VoxelDraw.CylY(g, 0, 0, 1.2f, 5, 14, orange);
            for (int i = 0; i < 5; i++)
                VoxelDraw.Ring(g, new Vector3(0, 6 + 2 * i, 0), 1, 3.3f, 0.5f, foam);
            g.Box(-4, 15, -4, 4, 15, 4, orange);

            // Hollow steel drum with the ball on its front.
            VoxelDraw.CylY(g, 0, 0, 5.2f, 16, 19, steel, 4.1f);
            g.Box(-2, 16, 5, 2, 19, 6, ball);
            g.EraseBox(-1, 17, 6, 1, 18, 6);
            g.Set(0, 17, 6, ball);

            // Handle bar, with its grips at the ends.
            g.Box(-6, 4, -1, -6, 16, 1, foam);
            g.Set(-7, 5, 0, orange);
            g.Set(-7, 15, 0, orange);

            return Finish(g, 6);
        }

        /// <summary>7 Boots. A dark upper with a shaft, a muddy heel, laces and a tongue, on a serrated sole.</summary>
        private static VoxelGrid Boots()
        {
            var g = New();
            Color dark = Hex(4209467);     // Upper
            Color black = Hex(2565156);    // Sole
            Color mud = Hex(10920345);     // Heel
            Color sole = Hex(9658426);     // Lace
            Color eye = Hex(14062140);     // Sole studs
            Color punch = Hex(8015414);    // Heel scuffs
            Color dirt = Hex(11907240);    // Eyelets

            g.Ellipsoid(0f, 3f, 1f, 5.6f, 8.5f, 11f, dark);
            VoxelDraw.Prism(g, -5, 3, -10, 5, 14, -2, dark);
            // Everything below y 3 is cut away, so the sole loop further down supplies the whole
            // base.
            g.EraseBox(-8, -6, -14, 8, 2, 14);
            // The shaft's top rim, with the opening dark behind it.
            VoxelDraw.Prism(g, -5, 14, -10, 5, 15, -2, Shade(dark, 1));
            g.Box(-3, 14, -8, 3, 14, -4, Hex(1841433));
            g.EraseBox(-3, 15, -8, 3, 15, -4);
            for (int x = -7; x <= 7; x++)
                for (int y = 3; y <= 10; y++)
                    for (int z = 4; z <= 13; z++)
                    {
                        float dx = x / 6f, dy = (y - 3f) / 6.4f, dz = (z - 5f) / 7.4f;
                        if (dx * dx + dy * dy + dz * dz <= 1f) g.Set(x, y, z, mud);
                    }
            Blotch(g, -7, 3, 6, 7, 10, 13, punch, 3, 1.1f, 7);   // Scuffs on the heel
            // Eyelets and the lace running between them.
            for (int y = 11; y <= 14; y++)
            {
                g.Set(-3, y, -1, dirt); g.Set(3, y, -1, dirt);
                int off = (y & 1) == 0 ? 2 : -2;
                g.Box(Mathf.Min(off, 0), y, -1, Mathf.Max(off, 0), y, -1, sole);
            }
            // The tongue across the instep, following the top of the body.
            for (int z = 0; z <= 4; z++)
            {
                int top = 14;
                while (top > 3 && !g.Has(0, top, z)) top--;
                g.Box(-2, top + 1, z, 2, top + 1, z, (z & 1) == 0 ? sole : Shade(dark, 1));   // overlap bands
                g.Set(-3, top + 1, z, dirt);
                g.Set(3, top + 1, z, dirt);
            }

            // The sole is a flat plate running the whole length.
            for (int z = -11; z <= 12; z++)
            {
                int half = z > 9 ? 5 : 6;
                g.Box(-half, 0, z, half, 2, z, black);
                // Even rows lose their outer bottom cells, and odd rows get studs on top at the
                // same edge, so notches and studs alternate along the sole.
                if ((z & 1) == 0) { g.Erase(-half, 0, z); g.Erase(half, 0, z); }   // Serrated rubber edge
                if ((z & 1) == 1) { g.Set(-half, 2, z, eye); g.Set(half, 2, z, eye); }
            }
            // Here the loop variable z is used as the x coordinate. It puts studs at x = -5, -3
            // and so on up to 5, along the back edge at z = 12.
            for (int z = -5; z <= 5; z += 2) g.Set(z, 2, 12, eye);

            return Finish(g, 7);
        }

        /// <summary>8 Domino. A dark frame with tiles around it, a standing tile with a pale chevron, rust
        /// trim on two walls and a knob in the middle.</summary>
        private static VoxelGrid Domino()
        {
            var g = New();
            Color wood = Hex(3157293);
            Color paper = Hex(14998216);
            Color tileA = Hex(14470582);
            Color tileB = Hex(12891034);
            Color rust = Hex(7226153);
            Color rule = Hex(10657173);
            Color knob = Hex(11548463);

            // The frame, with its four corners knocked off.
            g.Box(-12, 0, -3, 12, 12, 2, wood);
            // These four erases knock out one full edge line at each corner, not a single cell,
            // because each box spans all of z.
            g.EraseBox(-12, 0, -3, -12, 0, 2);
            g.EraseBox(12, 0, -3, 12, 0, 2);
            g.EraseBox(-12, 12, -3, -12, 12, 2);
            g.EraseBox(12, 12, -3, 12, 12, 2);

            // Small tiles on the frame's face.
            foreach (var (bx, by) in new[] { (10, 9), (10, 2), (7, 5), (-9, 9), (-9, 2), (-11, 5) })
                g.Box(bx - 1, by, 2, bx, by + 1, 2, paper);

            // A wavy line up the left side.
            int[] cx = { -7, -7, -8, -7, -6, -6, -7, -8, -8, -7, -7 };
            // The table entry i - 1 gives the x for height i, so the line climbs from y 1 to y 11.
            for (int i = 1; i <= 11; i++) g.Set(cx[i - 1], i, 2, paper);

            // The standing tile, with a chevron across it.
            g.Box(-5, 1, 3, 5, 11, 3, tileA);
            for (int i = 0; i <= 5; i++)
            {
                // The two diagonals meet at the top edge and widen downward over six rows, which
                // draws a chevron.
                g.Set(5 - i, 11 - i, 3, tileB);
                g.Set(-5 + i, 11 - i, 3, tileB);
            }

            // Rust trim outlining two walls, each with a finger hole in front.
            foreach (int side in new[] { -4, 4 })
            {
                g.Box(side, -1, -4, side, -1, 4, rust);
                g.Box(side, 13, -4, side, 13, 4, rust);
                g.Box(side, -1, 4, side, 13, 4, rust);
                g.Box(side, -1, -4, side, 13, -4, rust);
                g.Box(side - 1, 5, 5, side + 1, 7, 5, rule);
                g.Set(side, 6, 5, rust);
            }
            VoxelDraw.CylZ(g, 0, 6, 1.7f, 4, 4, knob);
            g.Set(0, 6, 5, Shade(knob, -2));                    // Dent in the knob

            return Finish(g, 8);
        }

        /// <summary>9 Sliders. A leaning stack of three discs, each with a band round its middle and a pale top.</summary>
        private static VoxelGrid Sliders()
        {
            var g = New();
            Color shell = Hex(3551793);
            Color stripe = Hex(7762285);
            Color pale = Hex(12891290);
            Color sugar = Hex(10718318);
            Color tread = Hex(7227956);

            // Each disc's centre is offset so the stack leans across the frame instead of sitting square.
            foreach (var (cx, y, z) in new[] { (3, 0, -2), (-2, 3, 0), (1, 6, 2) })
            {
                // The discs are three cells tall and sit three apart in y (0, 3 and 6), so they
                // stack with no gap.
                VoxelDraw.CylY(g, cx, z, 7.2f, y, y + 2, shell);
                VoxelDraw.CylY(g, cx, z, 7.2f, y + 1, y + 1, stripe, 6.6f);   // Band round the disc's middle
                VoxelDraw.CylY(g, cx, z, 6.2f, y + 2, y + 2, pale);     // Pale top
                // The seeds are tied to y, so each disc gets its own blotch pattern.
                Blotch(g, cx - 7, y + 2, z - 7, cx + 7, y + 2, z + 7, sugar, 4, 1.4f, y + 9);
                Blotch(g, cx - 7, y, z - 7, cx + 7, y + 1, z + 7, tread, 2, 0.9f, y + 3);
            }
            return Finish(g, 9);
        }

        /// <summary>10 Freezer. A box body under a wider lid, a snowflake on the front, ribs on the side and
        /// flecks of frost.</summary>
        private static VoxelGrid Freezer()
        {
            var g = New();
            Color body = Hex(4100001);
            Color light = Hex(14536891);
            Color deep = Hex(8223092);
            Color logo = Hex(13953262);
            Color zero = Hex(10470095);
            Color edge = Hex(7227955);
            Color capLid = Hex(15788248);
            Color snow = Hex(9067066);

            VoxelDraw.Prism(g, -8, 1, -6, 8, 10, 6, body);
            g.BoxM(6, 0, 4, 7, 0, 5, edge);
            g.BoxM(6, 0, -5, 7, 0, -4, edge);
            VoxelDraw.Prism(g, -9, 11, -7, 9, 12, 7, Shade(light, -1));
            VoxelDraw.Prism(g, -8, 13, -6, 8, 13, 6, light);

            // Snowflake on the front face.
            string[] face = {
                "....#....",
                ".#..#..#.",
                "..#.#.#..",
                "...###...",
                "#########",
                "...###...",
                "..#.#.#..",
                ".#..#..#.",
                "....#...."
            };
            // The snowflake's left column sits at x 4 and its top row at y 9, on the front face at
            // z 6.
            Art(g, 4, 9, 6, face, capLid);
            g.Box(-1, 9, 7, 1, 12, 7, deep);
            g.Set(0, 10, 8, Hex(3815478));

            // Side ribs, and small marks at the front corners.
            g.Box(-9, 8, -4, -9, 9, -4, deep);
            g.Box(-9, 8, 4, -9, 9, 4, deep);
            g.Box(-10, 8, -4, -10, 8, 4, Hex(3420463));
            g.Box(6, 1, 6, 8, 2, 7, logo);
            g.Set(7, 3, 7, logo);
            g.Set(8, 3, 6, zero);
            g.Set(5, 1, 7, zero);
            g.Box(-8, 1, 6, -6, 1, 7, logo);
            g.Set(-8, 2, 7, zero);
            g.Set(-9, 1, 5, logo);

            g.Box(3, 14, 2, 5, 14, 4, logo);
            g.Set(4, 15, 3, zero);

            // Frost flecks.
            Blotch(g, -8, 1, -6, 8, 10, 6, snow, 3, 0.9f, 10);

            return Finish(g, 10);
        }

        /// <summary>11 Battery. A squat block with pale terminals, a panel on the front and a glowing bolt.</summary>
        private static VoxelGrid Battery()
        {
            var g = New();
            Color body = Hex(7039807);
            Color terracotta = Hex(3092016);
            Color pale = Hex(12479548);
            Color panel = Hex(13154720);
            Color blue = Hex(8012848);
            Color bolt = Glow(g, Hex(6284522));

            VoxelDraw.Prism(g, -9, 0, -6, 9, 10, 6, body);
            Blotch(g, -9, 0, -6, 9, 10, 6, Shade(body, -3), 6, 1.3f, 11);

            // The panel on the front, and the two terminals on top.
            VoxelDraw.PaintFront(g, -1, 3, 6, 7, panel, false);
            VoxelDraw.Speckle(g, -1, 3, 6, 6, 7, 7, Shade(panel, -2), 0.25f, 11);
            VoxelDraw.CylY(g, 6, 0, 1.2f, 11, 12, pale);
            VoxelDraw.CylY(g, -6, 0, 1.2f, 11, 11, pale);

            // Handle across the top
            g.Box(-6, 12, 0, -6, 13, 0, pale);
            g.Box(-6, 13, 1, -6, 13, 2, pale);
            g.Box(-4, 11, -1, -4, 13, 0, terracotta);
            g.Box(4, 11, -1, 4, 13, 0, terracotta);
            g.Box(-4, 14, -1, 4, 14, 0, terracotta);

            // Lightning bolt on the front, and a column on the side
            g.Box(-10, 2, -1, -10, 9, 1, terracotta);
            int[] boltX = { -8, -7, -7, -6, -6, -5, -6, -6, -5, -5, -4 };
            // boltX gives one x per height from 0 to 10. Every third row gets a second cell, which
            // thickens the zigzag at those points.
            for (int y = 0; y <= 10; y++) { g.Set(boltX[y], y, 6, bolt); if (y % 3 == 0) g.Set(boltX[y] + 1, y, 6, bolt); }
            g.Set(-4, 10, 5, bolt); g.Set(-4, 10, 4, bolt);
            g.Box(-9, 0, 7, -6, 0, 8, bolt);
            g.Set(-5, 0, 7, bolt);
            g.Set(-10, 0, 6, bolt);

            Blotch(g, -9, 8, -6, 9, 10, 6, blue, 2, 1f, 3);

            return Finish(g, 11);
        }

        /// <summary>12 Hammer. A rusty head on a handle with grip rings and an end cap.</summary>
        private static VoxelGrid Hammer()
        {
            var g = New();
            Color handle = Hex(14340027);
            Color rust = Hex(4736588);
            Color forged = Hex(13593656);
            Color wrap = Hex(8207148);
            Color hole = Hex(3552570);

            VoxelDraw.Prism(g, 4, 0, -4, 11, 9, 4, handle);
            Blotch(g, 4, 0, -4, 11, 9, 4, rust, 7, 1.4f, 12);

            // Collar, shaft and grip rings along x.
            VoxelDraw.CylX(g, 4.5f, 0f, 2.3f, 2, 3, hole);
            VoxelDraw.CylX(g, 4.5f, 0f, 1.7f, -14, 1, forged);
            // Grip rings sit at x = -12, -8, -4 and 0, slightly fatter than the 1.7 shaft.
            for (int x = -12; x <= 0; x += 4)
                VoxelDraw.CylX(g, 4.5f, 0, 1.9f, x, x, wrap);

            // The end cap.
            VoxelDraw.CylX(g, 4.5f, 0, 2.3f, -17, -15, hole);

            // This slot takes a notch out of the end cap.
            g.EraseBox(-16, 4, -3, -16, 5, 3);
            return Finish(g, 12);
        }

        /// <summary>13 Warranty. A framed board with a corner cut off, a shield outline on it, and a stub on top.</summary>
        private static VoxelGrid Warranty()
        {
            var g = New();
            Color sign = Hex(14735042);
            Color ink = Hex(3815481);
            Color cord = Hex(11549744);
            Color rust = Hex(10122834);
            Color stick = Hex(3815481);
            Color cap = Hex(12563100);

            g.Box(-9, 0, -1, 9, 14, 0, cord);
            g.Box(-8, 1, 0, 8, 13, 0, sign);
            // A border cell is placed only where the hash exceeds 0.25, so roughly three quarters
            // of the frame edge gets a raised cord cell. That makes it look frayed.
            for (int x = -9; x <= 9; x++) { if (H(x, 0, 13) > 0.25f) g.Set(x, 0, 1, cord); if (H(x, 14, 13) > 0.25f) g.Set(x, 14, 1, cord); }
            for (int y = 0; y <= 14; y++) { if (H(9, y, 13) > 0.25f) g.Set(9, y, 1, cord); if (H(-9, y, 13) > 0.25f) g.Set(-9, y, 1, cord); }

            // A corner cut off the board.
            for (int x = -9; x <= -4; x++)
                for (int y = 9; y <= 14; y++)
                    if (-4 - x + (y - 9) >= 5)
                        for (int z = -1; z <= 1; z++) g.Erase(x, y, z);
            // A curled edge along the cut.
            for (int i = 0; i < 5; i++)
            {
                g.Set(-4 - i, 14 - i, 1, cap);
                g.Set(-5 - i, 14 - i, 2, cap);
            }
            g.Set(-8, 10, 3, cap);

            string[] realtor = {
                "#######",
                "#.....#",
                "#.....#",
                "#.....#",
                ".#...#.",
                ".#...#.",
                "..#.#..",
                "...#..."
            };
            Art(g, 7, 11, 0, realtor, ink);
            // The second expression is just i, so the two lines run diagonally down from x 7 and
            // from x 0. They shadow the art's outline one layer behind.
            for (int i = 0; i <= 7; i++) { g.Set(7 - i, 11 - i, 0, cord); g.Set(1 + i - 1, 11 - i, 0, cord); }

            // Printed lines on the right half.
            foreach (var (y, x) in new[] { (9, 5), (7, 6), (5, 4), (3, 6) })
                g.Box(-1, y, 0, -x, y, 0, ink);

            Blotch(g, -8, 1, 0, 8, 13, 0, rust, 3, 1f, 13);

            // The stub on top.
            g.Box(-2, 14, -2, 2, 15, 1, stick);
            g.Box(-1, 16, -1, 1, 16, 0, stick);

            return Finish(g, 13);
        }

        /// <summary>14 Lunchbox. A box with a lid, a glowing seam, a handle on top, a clasp and a stamped mark.</summary>
        private static VoxelGrid Lunchbox()
        {
            var g = New();
            Color tan = Hex(13341999);
            Color brick = Hex(8142122);
            Color bare = Hex(3420983);
            Color paint = Hex(11051931);
            Color port = Hex(2894379);
            Color chain = Glow(g, Hex(16747050));

            VoxelDraw.Prism(g, -9, 0, -5, 9, 6, 5, tan);
            VoxelDraw.Prism(g, -9, 7, -5, 9, 7, 5, bare);           // The seam between body and lid

            // Glowing gaps along the seam, then the lid.
            g.Box(-6, 7, 5, -2, 7, 5, chain);
            g.Box(2, 7, 5, 6, 7, 5, chain);
            g.Box(-9, 7, -2, -9, 7, 3, chain);
            VoxelDraw.Prism(g, -9, 8, -5, 9, 10, 5, tan);
            VoxelDraw.Prism(g, -8, 11, -4, 8, 11, 4, tan);

            // Handle on top
            g.Box(-5, 12, 0, -5, 13, 0, bare);
            g.Box(5, 12, 0, 5, 13, 0, bare);
            g.Box(-5, 14, -1, 5, 14, 0, bare);

            // Clasp on the front, and a stamped mark beside it.
            g.Box(-1, 5, 6, 1, 9, 6, paint);
            g.Set(0, 6, 7, bare);
            string[] tools = {
                "...#...",
                "..###..",
                "..#.#..",
                ".##.##.",
                ".#####.",
                "###.###",
                "#######"
            };
            // The stamp's left column is x -1 and its top row is y 6, so the mark sits just beside
            // the clasp.
            Art(g, -1, 6, 5, tools, port);

            Blotch(g, -9, 0, -5, 9, 11, 5, brick, 7, 1.2f, 14);

            return Finish(g, 14);
        }

        /// <summary>15 Carbon Paper. A slightly uneven pile of sheets with a mark on top and a turned-up corner.</summary>
        private static VoxelGrid CarbonPaper()
        {
            var g = New();
            Color form = Hex(3092017);
            Color copy = Hex(14669249);
            Color ink = Hex(4286136);
            Color pale = Hex(13221544);

            // Sheets slightly out of line so the pile reads as used.
            for (int p = 0; p < 7; p++)
            {
                // Each sheet shifts by -1, 0 or 1 in x and z, taken from the hash, so the pile
                // stays within one cell of square.
                int dx = Mathf.RoundToInt((H(p, 1, 15) - 0.5f) * 2f);
                int dz = Mathf.RoundToInt((H(p, 2, 15) - 0.5f) * 2f);
                g.Box(-9 + dx, p, -7 + dz, 9 + dx, p, 7 + dz, p % 2 == 0 ? form : copy);
            }

            // The mark lies flat on the top sheet.
            ArtTop(g, 5, -6, 6, new[] {
                "...#.#....",
                ".#.#.#.#..",
                ".#.#.#.#..",
                ".#.#.#.#..",
                ".#######..",
                ".#######.#",
                ".#######.#",
                ".########.",
                "..######..",
                "...####..."
            }, ink);

            for (int x = -10; x <= -4; x++)
                for (int z = 2; z <= 8; z++)
                    if (-4 - x + (z - 2) >= 6) g.Erase(x, 6, z);
            // Two diagonal rows of pale cells, one cell up and one across, give the turned-up
            // corner its curl above the cut.
            for (int i = 0; i <= 6; i++) { g.Set(-4 - i, 7, 8 - i, pale); g.Set(-5 - i, 8, 8 - i, pale); }

            return Finish(g, 15);
        }

        /// <summary>16 Staple Gun. A body with a grip block at the back, a top handle, a magazine strip of
        /// spikes down the side and rivets at its corners.</summary>
        private static VoxelGrid StapleGun()
        {
            var g = New();
            Color body = Hex(14316075);
            Color dark = Hex(3288109);
            Color housing = Hex(8156783);
            Color spike = Hex(12301998);

            VoxelDraw.Prism(g, -9, 1, -3, 11, 7, 3, body);
            g.Box(-9, 0, -2, 11, 0, 2, dark);
            g.Box(-14, 0, -4, -10, 9, 4, housing);
            g.EraseBox(-14, 2, -2, -12, 7, 2);
            g.Box(-11, 2, -2, -11, 7, 2, dark);
            g.Box(-7, 8, -1, -5, 9, 1, body);
            g.Box(7, 8, -1, 9, 10, 1, body);
            g.Box(-7, 10, -2, 9, 11, 2, dark);
            g.Box(4, 12, -2, 9, 12, 2, dark);
            g.Box(-6, 2, 4, 8, 5, 4, dark);
            for (int x = -5; x <= 7; x += 2) g.Box(x, 3, 4, x, 4, 4, spike);
            // These rivets sit on the magazine face at z 4, at its four corners.
            foreach (var (x, y) in new[] { (-8, 6), (10, 6), (-8, 1), (10, 1) }) g.Set(x, y, 4, dark);
            Blotch(g, -9, 1, -3, 11, 7, 3, Shade(body, -3), 4, 1f, 16);

            return Finish(g, 16);
        }

        /// <summary>17 Notebook. A hard-backed book with page edges, spiral rings down one side, a mark on the
        /// cover and coloured tabs along the other side.</summary>
        private static VoxelGrid Notebook()
        {
            var g = New();
            Color cover = Hex(6172729);
            Color page = Hex(14039860);
            Color pink = Hex(14601132);
            Color ring = Hex(3091244);
            Color ink = Hex(14339510);

            g.Box(-7, 0, -2, 7, 17, 2, cover);
            g.Box(-7, 1, -1, -7, 16, 1, ink);                                       // Page edges

            // The rings sit at y 2, 5, 8, 11 and 14 on the x 7 edge.
            for (int y = 2; y <= 14; y += 3) VoxelDraw.Ring(g, new Vector3(7, y, 0), 1, 2.2f, 0.5f, ring);   // Spiral rings

            string[] tab = {
                "##......##",
                ".##....##.",
                "..##..##..",
                "..........",
                "..........",
                "...####...",
                "..######..",
                ".##....##."
            };
            Art(g, 4, 13, 2, tab, page);
            foreach (var (y, col) in new[] { (14, pink), (10, page), (6, pink), (2, page) })
                g.Box(-8, y, -1, -8, y + 1, 0, col);
            VoxelDraw.Speckle(g, -7, 0, -2, 7, 17, 2, Shade(cover, 2), 0.06f, 17);

            return Finish(g, 17);
        }

        /// <summary>18 Metronome. A tapering case with a slot and ticks, a pendulum arm with its weight, and a
        /// chipped corner.</summary>
        private static VoxelGrid Metronome()
        {
            var g = New();
            Color dry = Hex(8144945);
            Color blue = Hex(5583651);
            Color cut = Hex(2038554);
            Color bone = Hex(14470576);
            Color pale = Hex(13213240);
            Color pip = Hex(12858670);
            Color weight = Hex(3104142);

            int inX = 6;                                // Depth of the pendulum plane

            for (int y = 0; y <= 19; y++)
            {
                // Depth and width both taper linearly with height. At y 19, halfD is round(1.5),
                // which is 2, and halfW is round(1.5), which is 2.
                int halfD = Mathf.RoundToInt(7 - 5.5f * y / 19);
                int halfW = Mathf.RoundToInt(5 - 3.5f * y / 19);
                g.Box(-halfD, y, -halfW, halfD, y, halfW, dry);
                if (y >= 3 && y <= 15)
                {
                    // The slot is kept at least one cell wide even where the case narrows near the
                    // top.
                    int m = Mathf.Max(1, halfD - 2);
                    g.Box(-m, y, halfW, m, y, halfW, cut);
                    if ((y & 1) == 0) g.Box(0, y, halfW, 1, y, halfW, bone);
                }
            }
            VoxelDraw.Prism(g, -8, 0, -6, 8, 1, 6, blue);

            g.Set(-2, 12, 3, pip); g.Set(2, 8, 4, weight);
            // The pendulum arm is drawn at z 6, which is the depth given by inX.
            g.Line(new Vector3(0, 3, inX), new Vector3(-6, 21, inX), 0.4f, pale, -1);
            g.Box(-5, 15, inX, -4, 16, inX, pale);

            // A key sticking out of the side.
            g.Box(-8, 6, 0, -7, 6, 0, pale);
            g.Box(-9, 5, -1, -9, 7, 1, pale);
            for (int x = 3; x <= 8; x++)                               // A chipped-away corner
                for (int y = 0; y <= 7; y++)
                    for (int z = 1; z <= 6; z++)
                        if (x - 3 + (7 - y) * 0.6f + (z - 1) * 0.5f + H(x, y, z) * 2f > 5.5f) g.Erase(x, y, z);
            // This small block is a chip lying beside the case.
            g.Box(8, 0, 6, 10, 1, 8, dry);
            g.Set(9, 2, 7, blue);

            return Finish(g, 18);
        }

        /// <summary>19 Hard Hat. A dome with a centre ridge, a flat brim, visor lips and stickers.</summary>
        private static VoxelGrid HardHat()
        {
            var g = New();
            Color hat = Hex(14458158);
            Color stickerA = Hex(8141606);
            Color stickerB = Hex(14666665);
            Color visor = Hex(3353645);

            g.Ellipsoid(0, 2f, 0f, 8.5f, 9f, 9.5f, hat);
            // The dome is flattened below y 2 so the brim, set at y 1, forms its edge.
            g.EraseBox(-12, -5, -12, 12, 1, 12);                    // Cut flat underneath
            // A narrow ridge standing proud along the top.
            g.Ellipsoid(0, 2f, 0, 1.6f, 10.4f, 10f, hat);
            // The ridge ellipsoid also reaches below y 2, so it needs the same cut.
            g.EraseBox(-12, -5, -12, 12, 1, 12);
            for (int x = -11; x <= 11; x++)                          // Flat brim
                for (int z = -12; z <= 14; z++)
                {
                    // The brim has different radii in front and behind, 11 and 13.5, so it sticks
                    // out further at +z.
                    float back = z > 0 ? z / 13.5f : z / 11f;       // The back edge reaches further
                    if ((x / 11f) * (x / 11f) + back * back <= 1f) g.Set(x, 1, z, hat);
                }
            g.Box(-7, 0, -2, -7, 0, 2, visor);                      // Lips under the brim
            g.Box(7, 0, -2, 7, 0, 2, visor);
            g.Box(-2, 0, -8, 2, 0, -8, visor);

            Blotch(g, -11, 1, -12, 11, 11, 14, stickerA, 9, 1.3f, 19);
            // The two blotch passes use distinct seeds (19 and 91), so the sticker colours don't
            // land in the same spots.
            Blotch(g, -11, 1, -12, 11, 11, 14, stickerB, 4, 0.9f, 91);
            return Finish(g, 19);
        }

        /// <summary>20 Whistle. A whistle body with a mouthpiece, a finger ring and a short chain with a charm.</summary>
        private static VoxelGrid Whistle()
        {
            var g = New();
            Color metal = Hex(12858925);
            Color cord = Hex(2828071);
            Color trim = Hex(10525589);
            Color beads = Hex(2762535);

            VoxelDraw.CylZ(g, 4, 5, 5.3f, -3, 3, metal);
            g.Box(-8, 5, -3, 4, 10, 3, metal);
            g.Box(-9, 5, -3, -9, 10, 3, trim);
            g.Box(-9, 6, -2, -9, 9, 2, cord);                   // The mouthpiece opening
            g.Box(-8, 6, -2, -8, 9, 2, cord);
            // The slot in the top.
            g.EraseBox(-2, 10, -2, 1, 10, 2);
            g.Box(-2, 9, -2, 1, 9, 2, cord);

            g.Box(-1, 10, -3, -1, 10, 3, metal);
            VoxelDraw.Ring(g, new Vector3(9, 9, 0), 2, 1.6f, 0.5f, trim);         // Finger ring

            // Chain and charm hanging off the ring
            g.Line(new Vector3(10, 10, 0), new Vector3(12, 8, 2), 0.5f, beads, -1);
            g.Ellipsoid(12, 7, 2, 1.4f, 1.4f, 1.4f, beads);
            g.Line(new Vector3(12, 7, 2), new Vector3(11, 1, 5), 0.5f, beads, -1);
            g.Line(new Vector3(12, 7, 2), new Vector3(14, 1, 3), 0.5f, beads, -1);
            g.Line(new Vector3(11, 1, 5), new Vector3(14, 0, 6), 0.5f, beads, -1);
            g.Line(new Vector3(14, 1, 3), new Vector3(14, 0, 6), 0.5f, beads, -1);

            Blotch(g, -8, 0, -3, 9, 10, 3, Shade(metal, -2), 4, 1f, 20);
            return Finish(g, 20);
        }

        /// <summary>21 Button. A round disc facing the camera with four holes, a cross on its face and a mark
        /// above it.</summary>
        private static VoxelGrid Button()
        {
            var g = New();
            Color plastic = Hex(14602683);
            Color orange = Hex(12364688);
            Color star = Hex(12270385);
            Color rust = Hex(3814710);

            // A low drum turned so its round face looks at the camera, with a raised rim.
            VoxelDraw.CylZ(g, 0, 9, 9.2f, -1, 1, plastic, -1f);
            // The second call is a ring, 7.4 to 9.2, one cell proud of the face at z 2. That forms
            // the rim.
            VoxelDraw.CylZ(g, 0, 9, 9.2f, 2, 2, plastic, 7.4f);
            VoxelDraw.CylZ(g, 0, 9, 7.4f, 2, 2, orange, 6.6f);
            // The four holes.
            foreach (var (hx, hy) in new[] { (2, 10), (-3, 10), (2, 6), (-3, 6) })
                g.EraseBox(hx, hy, -1, hx + 1, hy + 1, 2);
            // A cross drawn two cells thick on the face.
            for (int i = -2; i <= 2; i++)
            {
                // Two cells are set per step, at y offset by 0 and by 1, so each diagonal is two
                // cells thick. They cross at (0, 8) and (0, 9).
                g.Set(i, 8 + i, 2, star); g.Set(i, 9 + i, 2, star);
                g.Set(i, 8 - i, 2, star); g.Set(i, 9 - i, 2, star);
            }
            int[] lx = { -5, -4, -4, -3 };
            for (int i = 0; i < 4; i++) { g.Set(lx[i], 17 - i, 2, rust); g.Set(lx[i], 17 - i, 1, rust); }
            g.Erase(-5, 18, 2); g.Erase(-6, 17, 2);
            VoxelDraw.Speckle(g, -9, 0, -1, 9, 18, 2, orange, 0.06f, 21);

            return Finish(g, 21);
        }

        /// <summary>22 Tape. A tape roll with a hollow core, a mark on its front and a strip trailing off the side.</summary>
        private static VoxelGrid Tape()
        {
            var g = New();
            Color yellow = Hex(14997698);
            Color worn = Hex(13220770);
            Color gouge = Hex(10255708);
            Color black = Hex(3835526);

            VoxelDraw.CylY(g, 0, 0, 7.5f, 0, 7, yellow, 4.2f);         // The roll
            // This refills the roll's bore with a thinner core tube, 3.2 to 4.2, so the centre
            // hole is narrower than the roll's inner radius.
            VoxelDraw.CylY(g, 0, 0, 4.2f, 0, 7, gouge, 3.2f);          // The core
            VoxelDraw.CylY(g, 0, 0, 6.2f, 7, 7, worn, 5.6f);           // Worn band on top

            string[] mark = {
                "..##..",
                "..##..",
                "######",
                "######",
                "..##..",
                "..##.."
            };
            ArtFront(g, 3, 6, mark, black);

            // Each step moves one cell out and one down, which slants the strip away from the
            // roll.
            for (int i = 0; i <= 5; i++) g.Box(-8 - i, 6 - i, -1, -8 - i, 7 - i, 2, yellow);   // Strip coming off the roll
            // The box corners are given in reverse x order.
            g.Box(-14, 0, -1, -16, 0, 2, yellow);
            g.Erase(-16, 0, -1); g.Erase(-16, 0, 1);

            VoxelDraw.Speckle(g, -8, 0, -8, 8, 7, 8, worn, 0.08f, 22);
            return Finish(g, 22);
        }

        /// <summary>23 Blanket. Two rounded folded layers with a dotted pattern and a checked patch on the front.</summary>
        private static VoxelGrid Blanket()
        {
            var g = New();
            Color body = Hex(4875666);
            Color deep = Hex(3690100);
            Color rich = Hex(14930870);
            Color bright = Hex(13217412);

            RoundSlab(g, -11, 11, 0, 4, -8, 8, 2.2f, body);
            RoundSlab(g, -11, 11, 5, 10, -8, 7, 2.4f, body);
            VoxelDraw.Speckle(g, -11, 0, -8, 11, 10, 8, deep, 0.28f, 23);

            for (int x = -9; x <= 9; x += 3)
            {
                VoxelDraw.PaintFront(g, x, 2, x, 2, rich, false);
                VoxelDraw.PaintFront(g, x, 8, x, 8, rich, false);
            }
            for (int z = -6; z <= 5; z += 3) g.Set(9, 10, z, rich);

            // The patch is coated across x -10 to -2 and y 5 to 10 on the front face, with the
            // trailing arguments passed through to CoatFront.
            VoxelDraw.CoatFront(g, -10, 5, -2, 10, bright, false, -10, 7);   // The patch
            for (int x = -10; x <= -2; x++)
                for (int y = 5; y <= 10; y++)
                    if (x == -10 || x == -2 || y == 5 || y == 10)
                        if (((x + y) & 1) == 0) VoxelDraw.PaintFront(g, x, y, x, y, rich, false);

            return Finish(g, 23);
        }

        /// <summary>24 Badge. A gold-rimmed disc with a pale face and a red wedge, dark marks over it, and a
        /// ring and bar on top.</summary>
        private static VoxelGrid Badge()
        {
            var g = New();
            Color gold = Hex(11963976);
            Color enamel = Hex(14734527);
            Color red = Hex(11942705);
            Color ink = Hex(3091500);
            Color collar = Hex(3091500);

            // The disc: gold body, pale face, gold rim.
            VoxelDraw.CylZ(g, 0, 9, 8.6f, -1, 1, gold);
            VoxelDraw.CylZ(g, 0, 9, 7.2f, 1, 1, enamel);
            VoxelDraw.CylZ(g, 0, 9, 8.6f, 2, 2, gold, 7.2f);

            // A red wedge from twelve o'clock round to about two.
            for (int x = -8; x <= 8; x++)
                for (int y = 1; y <= 17; y++)
                {
                    float dx = -x, dy = y - 9f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Atan2(dx, dy) measures clockwise from straight up, because dx is -x. So 0 to
                    // 62 degrees covers twelve o'clock round to about two.
                    float ang = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
                    if (r < 6.6f && ang >= 0f && ang <= 62f) g.Set(x, y, 1, red);
                }
            // Twelve hour marks round the face.
            for (int i = 0; i < 12; i++)
            {
                float a = i * 30f * Mathf.Deg2Rad;
                // Marks sit at radius 6 from the centre (0, 9). The x is negated to keep the same
                // clockwise sense as the wedge.
                g.Set(Mathf.RoundToInt(-Mathf.Sin(a) * 6f), 9 + Mathf.RoundToInt(Mathf.Cos(a) * 6f), 1, ink);
            }
            g.Box(0, 9, 2, 0, 14, 2, ink);                          // The hands
            for (int i = 0; i <= 4; i++)
                g.Set(Mathf.RoundToInt(-0.87f * i), 9 - Mathf.RoundToInt(0.5f * i), 2, ink);

            // Stem, ring and bar on top.
            g.Box(-1, 18, -1, 1, 19, 1, gold);
            VoxelDraw.Ring(g, new Vector3(0, 21, 0), 2, 1.8f, 0.5f, gold);
            g.Box(-3, 23, -2, 3, 24, 0, collar);

            return Finish(g, 24);
        }

        /// <summary>25 Name Tags. A ring with three tags hanging off it at different depths, each with a
        /// pale face and its own mark.</summary>
        private static VoxelGrid NameTags()
        {
            var g = New();
            Color metal = Hex(3420723);
            Color tag = Hex(14865599);
            Color ink = Hex(12074033);
            Color chain = Hex(4157816);
            Color spare = Hex(14064952);

            VoxelDraw.Ring(g, new Vector3(0, 19, 0), 2, 3.6f, 0.6f, metal);

            // The tags stand at three depths so they overlap rather than merging into one bar.
            string[] tagRows = { ".###.", ".###.", "..#..", "#####", "#####", "#####" };
            string[] blk = { ".#.#.", "#####", "##.##", "#####", ".#.#.", "....." };
            string[] one = { "..#..", ".###.", "#####", "#####", ".....", "#####" };
            foreach (var (tx, ty, tz, col, rows) in new[] { (7, 14, 1, ink, tagRows), (0, 13, -1, chain, blk), (-7, 14, -3, spare, one) })
            {
                // Each tag is a 7 by 12 slab, two cells deep, whose top row is at ty.
                g.Box(tx - 3, ty - 11, tz, tx + 3, ty, tz + 1, col);
                g.Erase(tx - 3, ty, tz + 1); g.Erase(tx + 3, ty, tz + 1);      // Corners rounded off
                g.Erase(tx - 3, ty - 11, tz + 1); g.Erase(tx + 3, ty - 11, tz + 1);
                g.Box(tx - 2, ty - 10, tz + 2, tx + 2, ty - 3, tz + 2, tag);
                // The art is drawn one layer in front of the pale face, starting at x tx + 2 and y
                // ty - 4.
                Art(g, tx + 2, ty - 4, tz + 2, rows, col);
                g.EraseBox(tx, ty - 1, tz, tx, ty - 1, tz + 1);                 // Hole for the link
                // Each link runs from its tag's top to a point under the ring scaled toward the
                // centre, so the three tags hang in a fan.
                g.Line(new Vector3(tx, ty, tz), new Vector3(tx * 0.4f, 16, 0), 0.4f, metal, -1);
            }

            return Finish(g, 25);
        }

        /// <summary>26 Keyring. A ring with two keys and a plastic tag hanging off it.</summary>
        private static VoxelGrid Keyring()
        {
            var g = New();
            Color ring = Hex(11314845);
            Color key = Hex(9325356);
            Color plastic = Hex(12556354);
            Color metal = Hex(3092269);

            VoxelDraw.Ring(g, new Vector3(0, 18, 0), 2, 4.6f, 0.9f, ring);
            VoxelDraw.Ring(g, new Vector3(1, 11, 0), 0, 3f, 0.8f, key, 0.6f);
            VoxelDraw.Ring(g, new Vector3(0, 6, 0), 2, 2.2f, 0.8f, key, 1.5f);
            VoxelDraw.Ring(g, new Vector3(1, 1, 0), 0, 2.4f, 0.8f, key, 0.6f);
            VoxelDraw.Speckle(g, -5, 0, -3, 5, 14, 3, ring, 0.15f, 26);

            VoxelDraw.Ring(g, new Vector3(-5, 11, 2), 2, 2.2f, 0.7f, plastic);   // The plastic tag
            g.Box(-6, 0, 2, -5, 8, 2, plastic);
            foreach (int y in new[] { 1, 3, 4 }) g.Set(-7, y, 2, plastic);
            g.Set(-5, 11, 2, metal);

            return Finish(g, 26);
        }

        /// <summary>27 Welcome Mat. A flat mat with a broken rope border, two marks on top and a worn corner.</summary>
        private static VoxelGrid WelcomeMat()
        {
            var g = New();
            Color straw = Hex(9330747);
            Color weave = Hex(7227950);
            Color border = Hex(3089438);
            Color wording = Hex(13409334);

            g.Box(-12, 0, -8, 12, 1, 8, straw);
            VoxelDraw.Speckle(g, -12, 0, -8, 12, 1, 8, weave, 0.3f, 27);
            for (int x = -12; x <= 12; x++)                            // Rope border
                for (int z = -8; z <= 8; z++)
                {
                    int edge = Mathf.Min(Mathf.Min(x + 12, 12 - x), Mathf.Min(z + 8, 8 - z));
                    // Both branches of this conditional are x + z, so ang is always x + z.
                    int ang = Mathf.Abs(x) > 10 || Mathf.Abs(z) > 6 ? x + z : x + z;
                    // The outermost ring is solid. The second and third rings alternate every four
                    // cells, offset by two, which gives a broken rope pattern.
                    if (edge == 1 || (edge == 2 && (ang & 3) == 0) || (edge == 3 && (ang & 3) == 2))
                        g.Set(x, 1, z, border);
                }

            string[] word = {
                ".##.",
                "####",
                "####",
                "####",
                ".##.",
                "....",
                ".##.",
                "####",
                ".##."
            };
            ArtTop(g, 5, -4, 1, word, wording);
            ArtTop(g, -2, -4, 1, word, wording);

            for (int x = -12; x <= -5; x++)                            // Worn corner
                for (int z = 2; z <= 8; z++)
                    if (-5 - x + (z - 2) >= 6) { g.Erase(x, 0, z); g.Erase(x, 1, z); g.Set(x, 2, z, straw); g.Set(x, 3, z - 1, weave); }

            return Finish(g, 27);
        }

        /// <summary>28 Garden Hose. Three stacked coils with bands between them and a nozzle.</summary>
        private static VoxelGrid Hose()
        {
            var g = New();
            Color hose = Hex(4353852);
            Color band = Hex(8166492);
            Color brass = Hex(13409334);
            Color thread = Hex(12999722);
            Color nozzleCol = Hex(2763302);

            float[] axes = { 1.6f, 4.6f, 7.6f };
            float[] radius = { 8.2f, 7.3f, 6.4f };
            // The coils shrink upward (8.2, 7.3, 6.4) and the middle coil is shaded darker, so the
            // coils stay distinct.
            for (int i = 0; i < 3; i++) VoxelDraw.Ring(g, new Vector3(0, axes[i], 0), 1, radius[i], 1.6f, i == 1 ? Shade(hose, -1) : hose);  // Coils
            for (int i = 0; i < 3; i++) VoxelDraw.Ring(g, new Vector3(0, axes[i] + 1.4f, 0), 1, radius[i] - 0.3f, 0.5f, band);
            for (int i = 0; i < 2; i++) VoxelDraw.Ring(g, new Vector3(0, axes[i] + 1.5f, 0), 1, radius[i] + 0.5f, 0.5f, nozzleCol);

            g.Tint(-11, 0, -1, -4, 10, 1, thread);
            VoxelDraw.CylZ(g, 3, 2, 1.3f, 8, 13, brass);   // Nozzle
            VoxelDraw.CylZ(g, 3, 2, 1.9f, 9, 10, Shade(brass, -2));
            g.Set(3, 2, 13, nozzleCol);

            return Finish(g, 28);
        }

        /// <summary>29 Double Tape. A roll facing the camera with a hollow core and a band, and two strips
        /// curling off its sides.</summary>
        private static VoxelGrid DoubleTape()
        {
            var g = New();
            Color hose = Hex(13934128);
            Color band = Hex(11435815);
            Color nozzleCol = Hex(3420464);
            Color zip = Hex(14470573);

            VoxelDraw.CylZ(g, 0, 8, 8f, -3, 3, hose, 4.6f);
            VoxelDraw.CylZ(g, 0, 8, 4.6f, -3, 3, nozzleCol, 3.6f);
            VoxelDraw.CylZ(g, 0, 8, 6.9f, 3, 3, band, 6.2f);
            VoxelDraw.Speckle(g, -8, 0, -3, 8, 16, 3, band, 0.1f, 29);

            for (int i = 0; i <= 5; i++) g.Box(8 + i, 6 - i, -1, 8 + i, 7 - i, 1, zip);
            // Integer division makes x step every two rows and z every three, so the second strip
            // curls off slowly.
            for (int i = 0; i <= 6; i++) g.Box(-8 - i / 2, 9 - i, -2 + i / 3, -8 - i / 2, 10 - i, i / 3, zip);

            return Finish(g, 29);
        }

        /// <summary>30 Glass Tray. A low tray with divider walls, a glazed top, corner posts and a crack.</summary>
        private static VoxelGrid GlassTray()
        {
            var g = New();
            Color gold = Hex(7644827);      // Walls
            Color tint = Hex(4682603);      // Base
            Color glass = Hex(11852752);    // Glaze
            Color plinth = Hex(3814964);
            Color capLid = Hex(8145715);
            Color chip = Hex(14873838);

            g.Box(-13, 0, -8, 13, 0, 8, tint);
            g.Box(-13, 1, -8, 13, 2, -8, gold);
            g.Box(-13, 1, 8, 13, 2, 8, gold);
            g.Box(-13, 1, -8, -13, 2, 8, gold);
            g.Box(13, 1, -8, 13, 2, 8, gold);
            g.Box(0, 1, -8, 0, 2, 8, gold);
            g.Box(-13, 1, 0, 0, 2, 0, gold);
            g.Tint(-13, 2, -8, 13, 2, 8, glass);
            foreach (var (px, pz) in new[] { (12, 7), (-13, 7), (12, -8), (-13, -8) })
            {
                g.Box(px, 0, pz, px + 1, 3, pz + 1, plinth);
                g.Set(px, 3, pz, capLid);
            }
            int[] tx = { -7, -6, -5, -5, -4, -3, -2, -2, -1, 0, 1 };     // A crack across the base
            // Integer i / 2 moves the crack one cell in x for every two entries, starting at x 9.
            for (int i = 0; i < tx.Length; i++) g.Set(9 - i / 2, 0, tx[i], chip);

            return Finish(g, 30);
        }

        /// <summary>31 Tie. A loop at the top, a knot, a widening blade with a zigzag stripe, and a bead below.</summary>
        private static VoxelGrid Tie()
        {
            var g = New();
            Color clipCol = Hex(11220528);
            Color chalk = Hex(14594636);
            Color slit = Hex(13016128);
            Color ink = Hex(3684407);

            VoxelDraw.Ring(g, new Vector3(0, 19, -2), 1, 4.5f, 0.8f, clipCol, 0.8f);  // Neck loop
            for (int x = -4; x <= 4; x += 3) g.Set(x, 19, 2, chalk);

            g.Box(-2, 15, 1, 2, 18, 3, clipCol);   // The knot
            g.Erase(-2, 15, 3); g.Erase(2, 15, 3);
            for (int y = 3; y <= 14; y++)
            {
                // The blade widens from half width 2 at y 14 to 5 at y 3. For example, at y = 9 it
                // is round(3.36), which is 3.
                int halfW = Mathf.RoundToInt(2 + (14 - y) * 3f / 11f);
                g.Box(-halfW, y, 2, halfW, y, 3, clipCol);
            }
            g.Box(-4, 2, 2, 4, 2, 3, clipCol);    // The blade's tip
            g.Box(-2, 1, 2, 2, 1, 3, clipCol);

            g.Box(0, 0, 2, 0, 0, 3, clipCol);
            int[] nx = { 0, 1, 2, 1, 0, -1, -2, -1, 0, 1, 2, 1 };   // Zigzag stripe
            // nx has one offset per row from y 2 to 13. Each row sets two adjacent cells, so the
            // zigzag is two wide.
            for (int y = 2; y <= 13; y++) { g.Set(nx[y - 2], y, 3, chalk); g.Set(nx[y - 2] - 1, y, 3, chalk); }

            g.Ellipsoid(0, -2, 3, 1.5f, 1.5f, 1.5f, slit);
            g.Set(0, -3, 4, ink);

            return Finish(g, 31);
        }

        /// <summary>32 Cufflinks. Two cubes with their corners knocked off, blue marks on them, a chain of
        /// beads between and a cap at each end.</summary>
        private static VoxelGrid Cufflinks()
        {
            var g = New();
            Color cladding = Hex(15129284);
            Color blue = Hex(3091756);
            Color runner = Hex(12270125);
            Color bead = Hex(12556102);
            Color bone = Hex(8414010);

            // Each link is a block with its eight corners knocked off.
            foreach (int side in new[] { 7, -7 })
            {
                g.Box(side - 3, 0, -3, side + 3, 6, 3, cladding);
                foreach (int x in new[] { side - 3, side + 3 })
                    foreach (int y in new[] { 0, 6 })
                        foreach (int z in new[] { -3, 3 })
                            g.Erase(x, y, z);
            }
            // Marks on the faces.
            foreach (var (x, y) in new[] { (9, 5), (5, 5), (7, 3), (9, 1), (5, 1) }) g.Set(x, y, 3, blue);
            foreach (var (x, z) in new[] { (9, -2), (7, 0), (5, 2) }) g.Set(x, 6, z, blue);
            g.Set(-5, 5, 3, blue);

            g.Box(-9, 1, 3, -8, 2, 3, runner);
            foreach (var (y, z) in new[] { (5, -2), (5, 2), (1, -2), (1, 2) })
                g.Set(-10, y, z, blue);
            for (int i = 0; i <= 4; i++)
            {
                float x = 3.5f - i * 1.75f;
                float y = 3f - 1.2f * Mathf.Sin(i / 4f * Mathf.PI);
                // The beads dip toward the middle, by up to 1.2 at i = 2. Their ring axis
                // alternates between 2 and 1.
                VoxelDraw.Ring(g, new Vector3(Mathf.Round(x), Mathf.Round(y), 0), (i & 1) == 0 ? 2 : 1,
                               0.9f, 0.4f, bead);
            }
            g.Box(10, 3, 0, 11, 3, 0, bone);
            VoxelDraw.CylX(g, 3, 0, 2.6f, 12, 12, bead);
            g.Box(-11, 3, 0, -10, 3, 0, bone);
            VoxelDraw.CylX(g, 3, 0, 2.6f, -12, -12, bead);

            return Finish(g, 32);
        }

        /// <summary>
        /// 33 Pin. A brass-rimmed disc with three small faces on it and a short post behind.
        /// </summary>
        private static VoxelGrid Pin()
        {
            var g = New();
            Color brass = Hex(13920046);
            Color dried = Hex(3420723);
            Color hero = Hex(15129286);
            Color heroShade = Hex(14725182);
            Color heroHi = Hex(13059630);
            Color ink = Hex(2762279);
            Color ribbon = Hex(7228995);

            VoxelDraw.CylZ(g, 0, 9, 9.3f, -1, 0, dried);
            VoxelDraw.CylZ(g, 0, 9, 9.3f, -1, 1, brass, 7.9f);
            foreach (var (bx, by, col) in new[] { (3, 6, heroShade), (-3, 6, heroHi), (0, 12, hero) })
            {
                VoxelDraw.CylZ(g, bx, by, 3.4f, 1, 1, col);
                // Each face's features are offset from its centre, placed one layer in front on z
                // 2.
                g.Set(bx + 1, by + 1, 2, ink); g.Set(bx - 1, by + 1, 2, ink); // Eyes
                g.Box(bx - 1, by - 2, 2, bx + 1, by - 2, 2, ink);             // Mouth
                g.Set(bx + 2, by - 1, 2, ink); g.Set(bx - 2, by - 1, 2, ink);
            }
            g.Box(0, 9, -4, 0, 9, -2, ribbon);
            VoxelDraw.CylZ(g, 0, 9, 1.8f, -5, -5, ribbon);

            return Finish(g, 33);
        }

        /// <summary>34 Spikes. A thick band with six spikes jutting out of it and a frame on its front.</summary>
        private static VoxelGrid Spikes()
        {
            var g = New();
            Color belt = Hex(8145973);
            Color grime = Hex(5192240);
            Color spike = Hex(9669507);
            Color paint = Hex(9324584);
            Color tab = Hex(10525330);

            Band(g, 9f, 7f, 0, 5, belt, 0.82f, 1.04f);
            VoxelDraw.Speckle(g, -10, 0, -8, 10, 5, 8, grime, 0.3f, 34);
            foreach (float deg in new[] { 50f, -130f, -45f, 5f, -90f, 100f })
            {
                float a = deg * Mathf.Deg2Rad;
                // Dividing by the band's radii before normalising gives an outward direction that
                // follows the ellipse.
                Vector3 outward = new Vector3(Mathf.Sin(a) / 9f, 0f, Mathf.Cos(a) / 7f).normalized;
                Vector3 root = new Vector3(Mathf.Sin(a) * 9.2f, 2.5f, Mathf.Cos(a) * 7.2f);
                g.Line(root, root + outward * 1f, 1.7f, tab, -1);                   // Collar
                // The final 0.2 argument, compared with -1 elsewhere, is passed through to Line
                // and is what the summary calls tapering.
                g.Line(root + outward * 1f, root + outward * 5.5f, 1.5f, spike, 0.2f);   // Tapering spike
            }
            // The blotch box covers the spikes' reach, but it only recolours existing cells.
            Blotch(g, -17, 0, -15, 17, 6, 15, paint, 14, 1f, 34);
            g.Box(3, 3, -8, 7, 9, -8, tab);
            g.EraseBox(4, 4, -8, 6, 8, -8);
            return Finish(g, 34);
        }

        /// <summary>35 Carabiner. A bent loop of bar with a thinner gate across its opening and two rings hanging off.</summary>
        private static VoxelGrid Carabiner()
        {
            var g = New();
            Color body = Hex(12073263);
            Color gate = Hex(10263189);
            Color pin = Hex(3420723);
            Color ring = Hex(14471095);

            Vector3[] path = {
                new Vector3(-10, 12, 0), new Vector3(-12, 9, 0), new Vector3(-9, 5, 0), new Vector3(-3, 2, 0),
                new Vector3(0, 3, 0), new Vector3(4, 0, 0), new Vector3(9, 1, 0), new Vector3(12, 5, 0),
                new Vector3(12, 10, 0), new Vector3(9, 14, 0), new Vector3(4, 15, 0)
            };
            for (int i = 0; i + 1 < path.Length; i++) g.Line(path[i], path[i + 1], 1.1f, body, -1);
            g.Line(new Vector3(4, 15, 0), new Vector3(-9, 12, 0), 0.6f, gate, -1);   // The gate
            g.Set(4, 15, 1, pin);
            g.Set(-9, 12, 1, pin);
            VoxelDraw.Speckle(g, -13, -1, -2, 13, 16, 2, Shade(body, -3), 0.1f, 35);
            VoxelDraw.Ring(g, new Vector3(-11, 5, 0), 0, 3.2f, 0.55f, ring, 0.55f);
            VoxelDraw.Ring(g, new Vector3(-13, 4, 1), 0, 2.8f, 0.55f, ring, 0.55f);
            return Finish(g, 35);
        }

        /// <summary>36 Lime. A round slice facing the camera: a notched rind, a pale pith ring and flesh split
        /// into segments, with a small loop on top.</summary>
        private static VoxelGrid Lime()
        {
            var g = New();
            Color rind = Hex(8419437);
            Color rindEdge = Hex(5722699);
            Color spot = Hex(9195572);
            Color pithEdge = Hex(4025384);
            Color flesh = Hex(9882188);
            Color pith = Hex(14999234);

            for (int x = -10; x <= 10; x++)
                for (int y = -1; y <= 19; y++)
                {
                    float dx = x, dy = y - 9;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // The angle is mapped to 22 sectors, and alternate sectors let the rind extend
                    // to 9.4, which notches the edge.
                    int notch = Mathf.FloorToInt((Mathf.Atan2(dy, dx) / (2f * Mathf.PI) + 1f) * 22f) & 1;
                    if (r <= 8.4f || notch == 0 && r <= 9.4f)
                        g.Box(x, y, -1, x, y, r > 7.4f ? 1 : 0, r > 8.4f ? rindEdge : rind);
                    if (r <= 7.2f)
                    {
                        float ang = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg + 360f;
                        Color face = r > 6.3f ? pithEdge
                                   : r > 5.5f ? pith
                                   : Mathf.Abs((ang + 22.5f) % 45f - 22.5f) * r * Mathf.Deg2Rad < 0.55f || r < 1f ? pith : flesh;
                        g.Set(x, y, 1, face);
                    }
                }
            Blotch(g, -10, -1, -1, 10, 19, 1, spot, 5, 1f, 36);
            VoxelDraw.Ring(g, new Vector3(0, 19.5f, 0), 2, 1.6f, 0.6f, rind);
            return Finish(g, 36);
        }

        /// <summary>37 Heat Sink. A base plate with a glowing core between rows of fins, and ports at each end.</summary>
        private static VoxelGrid HeatSink()
        {
            var g = New();
            Color fin = Hex(12301481);
            Color endFin = Hex(9011835);
            Color port = Hex(4210493);
            Color plate = Hex(11097643);
            // Both core colours are marked as glow on this item's palette.
            Color core = Glow(g, Hex(16751146));
            Color hot = Glow(g, Hex(16765802));

            VoxelDraw.Prism(g, -11, 0, -6, 11, 1, 6, plate);
            VoxelDraw.Speckle(g, -11, 0, -6, 11, 1, 6, Shade(plate, -3), 0.25f, 37);
            g.Box(-2, 2, -3, 2, 10, 3, core);
            g.Box(-1, 4, 3, 1, 8, 3, hot);
            foreach (int x in new[] { -9, -7, -5, -3, 3, 5, 7, 9 })
                g.Box(x, 2, -5, x, 13, 5, fin);
            g.Box(-10, 2, -5, -10, 12, 5, endFin);
            g.Box(10, 2, -5, 10, 12, 5, endFin);
            g.Box(-11, 6, -1, -11, 8, 1, port);
            g.Set(-12, 7, 0, fin);
            g.Box(11, 6, -1, 11, 8, 1, port);
            // Seed 73 is used here rather than the item id.
            Blotch(g, -10, 2, -5, 10, 13, 5, Hex(9202250), 6, 0.9f, 73);
            return Finish(g, 37);
        }

        /// <summary>38 Recycling Label. A label with a printed arrow loop and a punched hole, tied by a string
        /// to a small cylinder.</summary>
        private static VoxelGrid RecyclingLabel()
        {
            var g = New();
            Color label = Hex(5208890);
            Color print = Hex(14866628);
            Color cord = Hex(9333826);
            Color weight = Hex(11877168);
            Color weightTop = Hex(11973032);
            Color stain = Hex(9077074);

            g.Box(-6, 0, 0, 10, 11, 1, label);
            g.Erase(-6, 0, 1);
            g.Erase(10, 0, 1);
            g.Erase(-6, 11, 1);
            g.Erase(10, 11, 1);
            g.EraseBox(-5, 9, 0, -5, 9, 1);                // The punched hole
            string[] arrows = {
                "....##....",
                "...#..#...",
                "..###..#..",
                "........#.",
                ".#.....###",
                ".#........",
                "#........#",
                "####..###."
            };
            // The stain goes on before the print, so the arrows stay clean on top of it.
            Blotch(g, -6, 0, 0, 10, 11, 1, stain, 4, 1.1f, 38);
            Art(g, 7, 9, 1, arrows, print);
            g.Line(new Vector3(-5, 9, 1), new Vector3(-9, 5, 2), 0.4f, cord, -1);
            VoxelDraw.CylY(g, -10, 2, 2.3f, 0, 4, weight);
            VoxelDraw.CylY(g, -10, 2, 2.3f, 4, 4, weightTop);
            g.Erase(-12, 2, 2);
            g.Erase(-12, 3, 1);
            g.Erase(-8, 3, 3);
            g.Set(-10, 2, 4, weightTop);
            return Finish(g, 38);
        }

        /// <summary>46 Lanyard. A band with a darker stripe, a dark strap down the front, a clip, and a badge
        /// hanging in front.</summary>
        private static VoxelGrid Lanyard()
        {
            var g = New();
            Color cream = Hex(14706219);
            Color blue = Hex(14079182);
            Color black = Hex(3223342);
            Color wire = Hex(13279556);
            Color grey = Hex(11154991);
            Color pale = Hex(15458250);

            Band(g, 10f, 7f, 12, 15, cream);
            Band(g, 10f, 7f, 13, 13, blue);
            for (int x = -10; x <= 10; x += 5) g.Tint(x, 13, -8, x + 1, 13, 8, cream);
            g.Box(-1, 9, 7, 1, 12, 8, black);
            g.Box(2, 3, 7, 5, 7, 10, wire);
            g.Box(3, 5, 11, 4, 6, 11, wire);
            g.Set(4, 7, 9, black);
            g.Line(new Vector3(1, 9, 8), new Vector3(3, 7, 8), 0.3f, blue, -1);
            for (int x = -7; x <= 1; x++)
                for (int z = 0; z <= 8; z++)
                {
                    int d = Mathf.Abs(x + 3), t = Mathf.Abs(z - 4);
                    // This is a diamond-clipped square around (-3, 4). Its outline (d = 4, t = 4
                    // or d + t = 6) is pale and the inside is grey.
                    if (d <= 4 && t <= 4 && d + t <= 6) g.Set(x, 8, z, d == 4 || t == 4 || d + t == 6 ? pale : grey);
                }
            g.Line(new Vector3(-1, 9, 8), new Vector3(-3, 8, 8), 0.3f, blue, -1);
            return Finish(g, 46);
        }

        /// <summary>47 Smoked Jar. A tall tin with glowing striped panels on two sides and a lid on top.</summary>
        private static VoxelGrid SmokedJar()
        {
            var g = New();
            Color tin = Hex(3946040);
            Color cream = Hex(7167076);
            Color rust = Hex(12621894);
            Color lid = Hex(8282677);
            Color strip = Glow(g, Hex(14191140));
            Color faded = Hex(6175772);
            VoxelDraw.CylY(g, 0, 0, 7.5f, 1, 11, tin);
            VoxelDraw.CylY(g, 0, 0, 6.5f, 0, 0, tin);
            VoxelDraw.CylY(g, 0, 0, 6.5f, 12, 12, tin);
            VoxelDraw.CylY(g, 0, 0, 5.5f, 13, 13, tin);
            foreach (var (x, y, z, d) in Cells(g))
            {
                bool port = z >= 5 && x >= -4 && x <= 4;
                bool label = x <= -5 && z >= -4 && z <= 4;
                if (y >= 3 && y <= 9 && (port || label))
                {
                    // The +64 keeps every operand non-negative for y from 3 to 9, so division and
                    // remainder don't flip near zero. Every three rows the pattern shifts by two,
                    // which staggers the stripes.
                    int along = (port ? x : z) + 64 + ((y + 64) / 3 & 1) * 2;
                    int row = (y + 64) % 3;
                    // The first row of each three-row group is lit all the way across. The others
                    // are lit only every fourth cell.
                    g.Set(x, y, z, row == 0 || along % 4 == 0 ? strip : faded);
                }
            }
            g.Tint(5, 2, 4, 6, 10, 7, cream);
            VoxelDraw.CylY(g, 0, 0, 6.2f, 14, 16, rust, -1f);
            for (int x = -4; x <= 4; x += 2)
                for (int z = -4; z <= 4; z += 2)
                    if (x * x + z * z < 26) g.Set(x, 16, z, lid);
            // A lid ring, 5.5 to 6.2, is laid back over the rust cap's first layer.
            VoxelDraw.CylY(g, 0, 0, 6.2f, 14, 14, lid, 5.5f);
            return Finish(g, 47);
        }

        /// <summary>48 Film Canister. A ribbed can with a lid and a spool post, and a strip of film with holes
        /// snaking out beside it.</summary>
        private static VoxelGrid FilmCanister()
        {
            var g = New();
            Color tin = Hex(3157551);
            Color blue = Hex(6184026);
            Color cream = Hex(14853422);
            Color red = Hex(3815478);
            Color wire = Hex(7358512);
            Color hole = Hex(1972760);

            VoxelDraw.CylY(g, 4, 0, 5, 0, 13, tin);
            for (int a = 0; a < 360; a += 40)
            {
                float r = a * Mathf.Deg2Rad;
                // This places nine ribs every 40 degrees at radius 5 round the can at x 4.
                // Round-off can put neighbouring ribs close together.
                g.Box(4 + Mathf.RoundToInt(Mathf.Sin(r) * 5f), 1, Mathf.RoundToInt(Mathf.Cos(r) * 5f),
                      4 + Mathf.RoundToInt(Mathf.Sin(r) * 5f), 12, Mathf.RoundToInt(Mathf.Cos(r) * 5f), blue);
            }
            VoxelDraw.CylY(g, 4, 0, 5.4f, 13, 15, cream, -1f);
            VoxelDraw.CylY(g, 4, 0, 5.4f, 0, 0, Shade(tin, 2));
            VoxelDraw.CylY(g, 4, 0, 1.6f, 16, 17, red);
            Vector3[] lay = { new Vector3(-1, 0, 2), new Vector3(-5, 0, 4), new Vector3(-9, 0, 3), new Vector3(-12, 0, 0), new Vector3(-12, 0, -3) };
            int i = 0;
            for (int s = 0; s + 1 < lay.Length; s++)
                for (float w = 0; w < 1; w += 0.2f)
                { Vector3 p = Vector3.Lerp(lay[s], lay[s + 1], w); int x = Mathf.RoundToInt(p.x), z = Mathf.RoundToInt(p.z);
                  g.Box(x, 2, z, x, 11, z, wire);
                  // Every other sample gets sprocket holes near the strip's top and bottom.
                  if ((i & 1) == 0) { g.Set(x, 3, z, hole); g.Set(x, 10, z, hole); }
                  i++; }
            return Finish(g, 48);
        }

        /// <summary>49 Lantern. A base, a glowing framed window section, a roof with a chimney and a handle arch.</summary>
        private static VoxelGrid Lantern()
        {
            var g = New();
            Color paint = Hex(7369795);
            Color jamb = Hex(5198384);
            Color frame = Hex(8145715);
            Color cull = Hex(3420978);
            Color lamp = Glow(g, Hex(15904814));
            Color shine = Glow(g, Hex(16769162));

            VoxelDraw.Prism(g, -7, 0, -6, 7, 3, 6, paint);
            g.Box(-6, 4, -5, 6, 4, 5, jamb);
            g.Box(-5, 5, -4, 5, 12, 4, lamp);                // The lit window
            g.Box(-2, 7, 4, 2, 10, 4, shine);                // Bright centre on the front
            g.Box(-5, 7, -2, -5, 10, 2, shine);              // ...and on the side
            foreach (int x in new[] { -6, -2, 2, 6 }) g.Box(x, 5, 5, x, 12, 5, frame);   // Window bars
            foreach (int z in new[] { -5, -1, 3 }) g.Box(-6, 5, z, -6, 12, z, frame);
            g.Box(-6, 8, 5, 6, 8, 5, frame);                 // Centre rail
            g.Box(-6, 8, -5, -6, 8, 5, frame);
            g.Box(6, 5, -5, 6, 12, -5, frame); g.Box(-6, 5, -5, -6, 12, -5, frame);  // Corner posts
            g.Box(6, 5, 5, 6, 12, 5, frame);
            VoxelDraw.Prism(g, -7, 13, -6, 7, 14, 6, paint);     // Eaves
            VoxelDraw.Prism(g, -4, 15, -3, 4, 15, 3, paint);     // Roof deck
            VoxelDraw.CylY(g, 0, 0, 1.5f, 16, 17, cull);     // Chimney
            g.Box(-6, 15, 0, -6, 20, 0, frame);              // Handle arch
            g.Box(6, 15, 0, 6, 20, 0, frame);
            g.Box(-6, 20, 0, 6, 20, 0, frame);
            Blotch(g, -7, 0, -6, 7, 3, 6, frame, 4, 1f, 49);

            return Finish(g, 49);
        }

        /// <summary>50 Confetti. A hollowed-out mound with a pale rim and coloured bits scattered in front of it.</summary>
        private static VoxelGrid Confetti()
        {
            var g = New();
            Color ball = Hex(8146338);
            Color dark = Hex(5782892);
            Color ivory = Hex(14865080);
            Color blue = Hex(12797243);
            Color red = Hex(5219267);
            Color gold = Hex(15908922);
            g.Ellipsoid(0, 4, -2, 10.5f, 5.5f, 7f, ball);
            // The mound is cut flat below y 0, and its front half is removed from z 3 forward.
            g.EraseBox(-12, -4, -12, 12, -1, 12);
            g.EraseBox(-12, -1, 3, 12, 12, 12);
            for (int x = -9; x <= 9; x++) for (int y = 1; y <= 8; y++) for (int z = -6; z <= 2; z++)
                {
                    float dx = x / 8.5f, dy = (y - 4f) / 3.7f, dz = (z - 0.5f) / 6.5f;
                    // An inner ellipsoid is hollowed out, leaving a shell.
                    if (dx * dx + dy * dy + dz * dz <= 1f) g.Erase(x, y, z);
                }
            // Cells at z 2, the front face after the cut, become the pale rim.
            foreach (var (x, y, z, d) in Cells(g)) if (z == 2) g.Set(x, y, z, ivory);  // Pale rim on the front edge
            VoxelDraw.Speckle(g, -11, 0, -9, 11, 10, 2, dark, 0.22f, 50);
            for (int i = -10; i <= 10; i += 2) g.Set(i, 0, 3, ivory);
            // Scattered coloured bits on the floor in front.
            Color[] cols = { blue, red, gold };
            for (int i = 0; i < 16; i++)
            {
                // x spans about -9 to 9 and z spans 3 to 9, so the bits land in front of the
                // mound.
                int x = Mathf.RoundToInt((H(i, 1, 50) - 0.5f) * 18f);
                int z = 3 + Mathf.RoundToInt(H(i, 2, 50) * 6f);
                g.Set(x, 0, z, cols[i % 3]);
                if ((i & 1) == 0) g.Set(x + 1, 0, z, cols[i % 3]);
            }
            for (int v = 0; v < 6; v++) g.Set(Mathf.RoundToInt((H(v, 3, 50) - 0.5f) * 12f), 1, Mathf.RoundToInt(H(v, 4, 50) * 2f), cols[(v + 1) % 3]);  // A few bits standing up

            return Finish(g, 50);
        }

        /// <summary>39 Seconds Tray. A walled tray with a dividing wall, two lumps lying in it and a small
        /// frame beside it.</summary>
        private static VoxelGrid SecondsTray()
        {
            var g = new VoxelGrid(new VoxelPalette());
            Color channel = Hex(13328939);
            Color dust = Hex(10241568);
            Color lump = Hex(7368756);
            Color lumpDark = Hex(5263658);
            Color hole = Hex(4867909);
            Color batten = Hex(14208957);

            // Base, outer walls and one dividing wall.
            g.Box(-12, 0, -7, 12, 0, 7, channel);
            g.Box(-12, 1, -7, 12, 2, -7, channel);
            g.Box(-12, 1, 7, 12, 2, 7, channel);
            g.Box(-12, 1, -7, -12, 2, 7, channel);
            g.Box(12, 1, -7, 12, 2, 7, channel);
            g.Box(0, 1, -7, 0, 2, 7, channel);
            g.Tint(-11, 0, -6, 11, 0, 6, dust);
            g.Ellipsoid(6f, 0.5f, 1f, 3.6f, 1.6f, 3.4f, lump);
            g.Ellipsoid(-6f, 0.5f, -2f, 4f, 1.8f, 3.6f, lump);
            // Cut everything flat along the bottom, then lay the floor back in.
            g.EraseBox(-12, -3, -8, 12, 0, 8);
            g.Box(-11, 0, -6, 11, 0, 6, dust);
            VoxelDraw.Speckle(g, -11, 1, -6, 11, 3, 6, lumpDark, 0.3f, 39);
            g.Set(4, 2, 3, Hex(7227955));
            g.Set(-7, 2, 0, Hex(7227955));
            // Restore the base under the long walls.
            g.Box(-12, 0, -7, 12, 0, -7, channel);
            g.Box(-12, 0, 7, 12, 0, 7, channel);

            // A small frame beside the tray.
            g.Box(-17, 1, -4, -13, 1, -4, hole);
            g.Box(-17, 1, 4, -13, 1, 4, hole);
            g.Box(-17, 1, -4, -17, 1, 4, hole);
            VoxelDraw.Speckle(g, -12, 1, -7, 12, 2, 7, batten, 0.06f, 93);
            return Finish(g, 39);
        }

        private static VoxelGrid CautionTape()
        {
            var g = New();
            Color white = Hex(15447842);
            Color black = Hex(3354664);
            Color dark = Hex(7094816);

            VoxelDraw.CylZ(g, 0, 8, 8f, -4, 4, white);
            foreach (var (x, y, z, d) in Cells(g))
                if (((x + y + 64) / 3 & 1) == 0) g.Set(x, y, z, black);         // diagonal stripes
            g.Box(-3, 5, -4, 3, 11, 4, dark);
            // The dark frame is hollowed and then tinted so only existing cells take the colour.
            g.EraseBox(-2, 6, -4, 2, 10, 4);
            g.Tint(-3, 5, -4, 3, 11, 4, dark);
            for (int x = -6; x >= -15; x--)
            {
                // The tape is raised for x above -9 and flat beyond. It alternates colour every
                // two cells.
                g.Box(x, x > -9 ? 1 : 0, -2, x, x > -9 ? 1 : 0, 2, ((x + 64) / 2 & 1) == 0 ? black : white);
            }

            return Finish(g, 40);
        }

        private static VoxelGrid Receipt()
        {
            var g = New();
            Color paper = Hex(14931390);
            Color crease = Hex(11746613);
            Color dark = Hex(5918540);
            Color dot = Hex(8147006);

            for (int y = 0; y <= 17; y++)
            {
                int d = y % 6;
                // z goes 0, 1, 2, 3, 2, 1 over each six rows, which folds the receipt like a
                // zigzag.
                int z = d < 3 ? d : 6 - d;
                g.Box(-5, y, z, 5, y, z + 1, paper);
            }
            for (int x = -5; x <= 5; x += 2) g.Erase(x, 0, 0);
            string[] msg = {
                "..###..",
                ".##.##.",
                ".....##",
                ".....##",
                ".....##",
                ".....##",
                "##...##",
                "###..##",
                ".######",
                "..####."
            };
            ArtFront(g, 3, 15, msg, crease);
            g.Box(-3, 18, -1, 3, 20, 4, dark);
            g.Box(-1, 21, 1, 1, 22, 2, dot);
            g.Erase(0, 22, 1); g.Erase(0, 22, 2);
            return Finish(g, 41);
        }

        private static VoxelGrid Pillow()
        {
            var g = New();
            Color ticking = Hex(4938632);
            Color deep = Hex(3819114);
            Color downy = Hex(14346485);
            Color stitch = Hex(11058646);
            Color backing = Hex(12365718);
            Color gold = Hex(15457990);

            for (int x = -12; x <= 12; x++)
                for (int y = 0; y <= 13; y++)
                {
                    float ex = 6.2f * Mathf.Sqrt(Mathf.Max(0f, 1f - (x / 12.8f) * (x / 12.8f)));
                    float ey = Mathf.Sqrt(Mathf.Max(0f, 1f - ((y - 6.5f) / 7.2f) * ((y - 6.5f) / 7.2f)));
                    // Depth is the product of two ellipse profiles, so it is deepest, 6, at the
                    // centre and falls to 0 at the edges.
                    int depth = Mathf.Max(0, Mathf.RoundToInt(ex * ey));
                    g.Box(x, y, -depth, x, y, depth, ticking);
                }
            VoxelDraw.Speckle(g, -12, 0, -7, 12, 13, 7, deep, 0.2f, 42);
            for (int x = -6; x <= 6; x++) VoxelDraw.PaintFront(g, x, 7, x, 7, deep, false);
            for (int y = 2; y <= 11; y++) VoxelDraw.PaintFront(g, 0, y, 0, y, deep, false);   // Top-to-bottom seam
            // This erases the front cells at the seam crossing. A deep cell is set further in to
            // show the dimple.
            g.Erase(0, 7, 6); g.Erase(0, 7, 5);   // A dimple where the seams cross
            g.Set(0, 7, 4, deep);
            for (int y = 2; y <= 11; y += 2)      // Stitches at the sides
            {
                VoxelDraw.PaintFront(g, 9, y, 9, y, backing, false);
                VoxelDraw.PaintFront(g, -9, y, -9, y, backing, false);
            }
            // Fluffy tufts at the four corners
            foreach (int ox in new[] { -1, 1 }) foreach (int oy in new[] { 0, 1 })
            {
                // These pick the corner box for each tuft. Right tufts cover x 8 to 12 and left
                // ones x -12 to -8, low y 0 to 3 and high y 10 to 13.
                int rx = ox > 0 ? 8 : -12, tx = ox > 0 ? 12 : -8, ry = oy > 0 ? 10 : 0, ty = oy > 0 ? 13 : 3;
                VoxelDraw.Speckle(g, rx, ry, -6, tx, ty, 6, downy, 0.6f, 4 + ox + oy * 3);
                VoxelDraw.Speckle(g, rx, ry, -6, tx, ty, 6, stitch, 0.18f, 9 + ox + oy * 3);
                VoxelDraw.CoatFront(g, rx + (ox > 0 ? 2 : 0), ry + 1, tx - (ox > 0 ? 0 : 2), ty - 1, downy, false);
            }
            string[] hand = { ".##.", "#...", "#...", "#...", ".##." };
            ArtFront(g, -4, 6, hand, gold);
            return Finish(g, 42);
        }

        /// <summary>43 Bug Jar. A glass jar with rounded corners, a lid with holes, insect marks on the front
        /// and a hinge strip down one side.</summary>
        private static VoxelGrid BugJar()
        {
            var g = New();
            Color glass = Hex(11894060);
            Color rim = Hex(14263367);
            Color red = Hex(5130567);
            Color bent = Hex(8146493);
            Color graph = Hex(2301729);
            Color enamel = Hex(14339512);
            Color hatch = Hex(5130567);

            VoxelDraw.Prism(g, -8, 0, -6, 8, 13, 6, glass);
            // Cutting these two columns per corner takes off a diagonal edge of the jar.
            foreach (int x in new[] { -8, 8 }) foreach (int z in new[] { -5, 5 }) g.EraseBox(x, 0, z, x, 13, z);
            foreach (int x in new[] { -7, 7 }) foreach (int z in new[] { -6, 6 }) g.EraseBox(x, 0, z, x, 13, z);   // Rounded-off corners
            VoxelDraw.Prism(g, -6, 14, -4, 6, 14, 4, glass);
            VoxelDraw.Prism(g, -6, 15, -5, 6, 17, 5, red);
            // The dark colour is inlined for the lid's air holes.
            for (int x = -4; x <= 4; x += 2) for (int z = -3; z <= 3; z += 2) g.Set(x, 17, z, Hex(1973019));
            Blotch(g, -6, 15, -5, 6, 17, 5, bent, 4, 1f, 43);
            g.Tint(5, 2, 6, 6, 11, 6, rim);

            // Insects drawn on the front face.
            string[] bent1 = { "#.....#", ".#...#.", "..###..", "#.###.#", ".#####.", "#######", ".##.##.", "#.#.#.#", "..#.#.." };
            string[] bent2 = { ".#.#.", "..#..", "#####", ".###.", "##.##", ".#.#." };
            Art(g, 5, 11, 6, bent1, graph);
            Art(g, -2, 12, 6, bent2, graph);
            Art(g, -1, 5, 6, bent2, graph);
            // Slotted strip down the side.
            g.Box(-9, 3, -3, -9, 9, 2, enamel);
            for (int y = 4; y <= 8; y += 2) g.Box(-9, y, -2, -9, y, 1, hatch);

            return Finish(g, 43);
        }

        /// <summary>44 Ribbon. A spool with striped middle, and a ribbon looping away to a small knot.</summary>
        private static VoxelGrid Ribbon()
        {
            var g = New();
            Color whiteA = Hex(12490564);
            Color whiteB = Hex(12270127);
            Color rust = Hex(9186085);
            Color bridge = Hex(8211618);
            Color hole = Hex(7621692);

            // The spool: end flanges, a narrower middle with stripes, and a hole in the top.
            VoxelDraw.CylY(g, 6, 0, 5.2f, 0, 1, whiteA, -1f);
            VoxelDraw.CylY(g, 6, 0, 5.2f, 12, 13, whiteA, -1f);
            VoxelDraw.CylY(g, 6, 0, 4.3f, 2, 11, whiteB, -1f);
            for (int y = 3; y <= 11; y += 2)
                VoxelDraw.CylY(g, 6, 0, 4.3f, y, y, rust, 3.6f);
            VoxelDraw.CylY(g, 6, 0, 1.2f, 13, 13, hole, -1f);

            // The loose ribbon, two cubes thick.
            Vector3[] face = { new Vector3(2, 10, 2), new Vector3(-2, 12, 2), new Vector3(-5, 9, 2), new Vector3(-8, 10, 2), new Vector3(-10, 6, 2) };
            // Each segment is drawn twice, one cell apart in y, which makes the ribbon two cubes
            // thick.
            for (int i = 0; i + 1 < face.Length; i++) { g.Line(face[i], face[i + 1], 0.5f, whiteB, -1); g.Line(face[i] + Vector3.down, face[i + 1] + Vector3.down, 0.5f, whiteB, -1); }
            // The knot at its end.
            g.Ellipsoid(-10f, 2.5f, 2, 1.8f, 2.2f, 1.8f, bridge);
            g.Box(-10, 4, 2, -10, 5, 2, bridge); g.Set(-10, 0, 2, Shade(bridge, -3));

            return Finish(g, 44);
        }

        /// <summary>45 Chum. A low tin with a speckled top, a printed code on its front and a roll on one end.</summary>
        private static VoxelGrid ChumTin()
        {
            var g = New();
            Color body = Hex(4223344);
            Color lid = Hex(9195574);
            Color code = Hex(11220528);
            Color panel = Hex(8136483);
            Color clock = Hex(14997182);
            Color strap = Hex(11117981);
            Color dust = Hex(7367782);

            VoxelDraw.Prism(g, -11, 0, -6, 11, 5, 6, body);
            // The top is hollowed and refilled one row down, then hashed cells on y 4 give the
            // speckled top.
            g.EraseBox(-10, 3, -5, 10, 5, 5);
            g.Box(-10, 3, -5, 10, 3, 5, code);
            for (int x = -10; x <= 10; x++)
                for (int z = -5; z <= 5; z++)
                    if (H(x, z, 45) > 0.45f) g.Set(x, 4, z, H(x, z, 9) > 0.5f ? code : panel);
            Blotch(g, -11, 0, -6, 11, 5, 6, lid, 6, 1f, 45);

            string[] serial = {                                      // Printed code on the front
                "..#.#.#.#....",
                "#.#.#.#.#.##.",
                "############.",
                "#.#.#.#.#.###",
                "..#.#.#.#.##."
            };
            Art(g, 6, 4, 6, serial, clock);
            VoxelDraw.CylZ(g, 9, 9, 2.4f, -6, 6, strap);
            // A thinner core in a second colour runs through the roll's centre, giving it an end
            // face.
            VoxelDraw.CylZ(g, 9, 9, 1f, -6, 6, dust);
            g.Box(10, 6, -6, 11, 6, 6, strap);
            g.Box(9, 9, 7, 9, 9, 8, dust);

            return Finish(g, 45);
        }
    }
}
