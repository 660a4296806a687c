using System.Threading.Tasks;
using UnityEngine;

namespace BrateNo {
    /// An in-game map renderer. Surfaces are flat-coloured by what's laid there, faintly dithered like
    /// something made by hand, and shallow-lit from the north-west. Drops and banks get ink edges.
    public static partial class MapPainter {
        // ------------------------------------------------------------- palette per block

        static Color[] colors;
        static Look[] looks;

        enum Look : byte {
            Ground, Grass, Road, Flag, Stone, Wall, Crag, Wood, Roof, Water, Shallow, Toxic, Hot, Dark,
            Blood, Bone, Cloth, Metal, Glow,
        }

        static Color Rgb(int rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);

        static void Define() {
            // The tables are built once. colors is assigned last, so the early return never sees
            // it set before looks.
            if (colors != null) return;
            var c = new Color[256];
            var l = new Look[256];
            void S(Block d, int rgb, Look look) { c[(byte)d] = Rgb(rgb); l[(byte)d] = look; }
            // Any block not listed below falls back to plain ground.
            for (int b = 0; b < 256; b++) { c[b] = Rgb(0xB9AE7C); l[b] = Look.Ground; }
            S(Block.DeadGrass, 0xB8AD7B, Look.Grass); S(Block.Moss, 0xA2A46F, Look.Grass);
            S(Block.Ivy, 0x8C9A5E, Look.Grass);       S(Block.Mud, 0xA88F69, Look.Ground);
            S(Block.Soil, 0xAA8E6B, Look.Ground);     S(Block.Needles, 0xB09065, Look.Ground);
            S(Block.Ash, 0xA9A49B, Look.Ground);      S(Block.Charred, 0x6F6760, Look.Dark);
            S(Block.Cobble, 0xCABE9F, Look.Road);     S(Block.Flagstone, 0xD0C6AB, Look.Flag);
            S(Block.Marble, 0xDCD8CF, Look.Flag);     S(Block.CastleStone, 0xA9A79F, Look.Wall);
            S(Block.DarkStone, 0x908D88, Look.Wall);  S(Block.MossStone, 0x9EA18A, Look.Wall);
            S(Block.Sandstone, 0xC3AE89, Look.Wall);  S(Block.Rock, 0x9A8F80, Look.Crag);
            S(Block.Planks, 0xB18B60, Look.Wood);     S(Block.Beam, 0x8F6B48, Look.Wood);
            S(Block.Slate, 0x7D8391, Look.Roof);      S(Block.Thatch, 0xC2A56B, Look.Roof);
            S(Block.Iron, 0x7C7B82, Look.Metal);      S(Block.Rust, 0x9C6B48, Look.Metal);
            S(Block.Gold, 0xD0A84C, Look.Metal);      S(Block.Bones, 0xE2D7B8, Look.Bone);
            S(Block.BoneWhite, 0xE8E0C9, Look.Bone);  S(Block.Blood, 0x9C3529, Look.Blood);
            S(Block.Flesh, 0xA45B4F, Look.Blood);     S(Block.Water, 0x6C8C93, Look.Water);
            S(Block.ShallowWater, 0x92AAA5, Look.Shallow); S(Block.ToxicWater, 0x98A35F, Look.Toxic);
            S(Block.Sludge, 0xB2AD58, Look.Grass);    S(Block.Lava, 0xE2662E, Look.Hot);
            S(Block.Embers, 0xD98B3B, Look.Hot);      S(Block.Obsidian, 0x51475A, Look.Dark);
            S(Block.Hellrock, 0x8C4537, Look.Crag);   S(Block.Carpet, 0x95343A, Look.Cloth);
            S(Block.Banner, 0x95343A, Look.Cloth);    S(Block.Rune, 0xC9423A, Look.Glow);
            S(Block.Astral, 0x9C91E2, Look.Glow);     S(Block.StainedGlass, 0xB4584B, Look.Glow);
            looks = l;
            colors = c;
        }

        // ------------------------------------------------------------- the image itself

        public static readonly Color Paper = Rgb(0xD8C49A);
        public static readonly Color Ink = Rgb(0x2A221C);

        /// What shows on the surface where there is no floor.
        static readonly Color Abyss = Rgb(0x2E2622);
        static readonly Color Rock = Rgb(0xA49172);
        static readonly Color RockEdge = Rgb(0x7D6C52);
        static readonly Color Bark = Rgb(0x3B3128);
        static readonly Color Grave = Rgb(0x5C534A);

        static readonly Vector3 LightDir = new Vector3(-1, 1.5f, 1).normalized;

        /// Everything about the image that only comes from a neighbourhood of cells, done once:
        /// the membrane's height smoothed down (for ink contours), and how far from any floor each
        /// hole is (so the pit around a floor fades out instead of stopping dead).
        /// Rows are independent, so they go with a Parallel.For each.
        public static Color32[] Paint(LevelMap map, bool crypts) => Paint(map, crypts ? 1 : 0);

        /// <param name="level">0 the surface, 1 the crypt tops, 2 the deep floor under it.</param>
        public static Color32[] Paint(LevelMap map, int level) {
            Define();
            int w = map.Width, d = map.Depth, n = w * d;
            bool crypts = level != 0;

            // half-cell units so the ink contours read at the art's scale
            var top = map.TopOf(level);
            var deco = level == 2 ? map.DeepBlock : crypts ? map.CryptBlock : map.SurfaceBlock;
            var h = new float[n];
            // Cells with no floor carry short.MinValue and become NaN. Every later pass treats NaN
            // as "no floor". A raw top of 3 gives (3+1)*0.5 = 2.
            for (int i = 0; i < n; i++) h[i] = top[i] == short.MinValue ? float.NaN : (top[i] + 1) * 0.5f;

            // smoothing over each floor's own patch, so a step stays a step
            var s = new float[n];
            Parallel.For(0, d, z => {
                for (int x = 0; x < w; x++) {
                    float c = h[z * w + x];
                    if (float.IsNaN(c)) { s[z * w + x] = float.NaN; continue; }
                    float sum = 0; int k = 0;
                    for (int dz = -2; dz <= 2; dz++) {
                        int yy = z + dz; if (yy < 0 || yy >= d) continue;
                        for (int dx = -2; dx <= 2; dx++) {
                            int xx = x + dx; if (xx < 0 || xx >= w) continue;
                            float v = h[yy * w + xx];
                            // Only neighbours within 1.6 half-cells of the centre are averaged. A
                            // wall top next to a floor doesn't bleed into it, so a step stays a
                            // step. The centre always passes its own test, so k is at least 1 and
                            // there is no division by zero.
                            if (float.IsNaN(v) || Mathf.Abs(v - c) > 1.6f) continue;
                            sum += v; k++;
                        }
                    }
                    s[z * w + x] = sum / k;
                }
            });

            // Void cells get their chessboard distance to the nearest floor; floor cells get 0.
            // The crypt rock and the surface rim around the pit are both graded by it.
            var near = FloorDistance(h, w, d);
            var px = new Color32[n];
            Parallel.For(0, d, z => {
                for (int x = 0; x < w; x++) px[z * w + x] = Pixel(map, h, s, near, deco, x, z, crypts);
            });
            // Marks are added to the surface only.
            if (!crypts) Marks(map, h, px);
            // the deep floor drawn faintly: what's underneath, not what you cross
            if (level == 2) for (int i = 0; i < n; i++) {
                    var c = px[i]; px[i] = new Color32((byte)(c.r * .84f), (byte)(c.g * .84f), (byte)(c.b * .9f), 255);
                }
            return px;
        }

        static float H(float[] a, int w, int d, int x, int z) =>
            x >= 0 && z >= 0 && x < w && z < d ? a[z * w + x] : float.NaN;

        /// Chessboard distance of every void cell from the nearest floor, forward then back.
        static byte[] FloorDistance(float[] h, int w, int d) {
            // Void cells start at 99 so the two sweeps can only lower them. A void cell more than
            // 98 cells from any floor keeps 99, and every value stays under 255, so the byte never
            // overflows.
            var dist = new byte[w * d];
            for (int i = 0; i < dist.Length; i++) dist[i] = float.IsNaN(h[i]) ? (byte)99 : (byte)0;
            // The forward sweep takes the west, north-west, north and north-east neighbours. The
            // back sweep takes the mirror set. With both sweeps, every cell has been reached from
            // all eight directions.
            for (int z = 0; z < d; z++) for (int x = 0; x < w; x++) {
                    int i = z * w + x, v = dist[i];
                    if (v == 0) continue;
                    if (x > 0) v = Mathf.Min(v, dist[i - 1] + 1);
                    if (z > 0) { v = Mathf.Min(v, dist[i - w] + 1); if (x > 0) v = Mathf.Min(v, dist[i - w - 1] + 1); if (x < w - 1) v = Mathf.Min(v, dist[i - w + 1] + 1); }
                    dist[i] = (byte)v;
                }
            for (int z = d - 1; z >= 0; z--) for (int x = w - 1; x >= 0; x--) {
                    int i = z * w + x, v = dist[i];
                    if (v == 0) continue;
                    if (x < w - 1) v = Mathf.Min(v, dist[i + 1] + 1);
                    if (z < d - 1) { v = Mathf.Min(v, dist[i + w] + 1); if (x < w - 1) v = Mathf.Min(v, dist[i + w + 1] + 1); if (x > 0) v = Mathf.Min(v, dist[i + w - 1] + 1); }
                    dist[i] = (byte)v;
                }
            return dist;
        }

        static Color32 Pixel(LevelMap map, float[] h, float[] s, byte[] nearFloor, byte[] block, int x, int z, bool crypts) {
            int w = map.Width, d = map.Depth;
            int i = z * w + x;
            float top = h[i];

            if (float.IsNaN(top)) {
                int dist = nearFloor[i];
                Color e = crypts
                    ? (dist <= 2 ? Color.Lerp(RockEdge, Rock, (dist - 1) * .5f) : Rock)
                    : (dist <= 1 ? Color.Lerp(Abyss, Color.black, .35f) : (Hash(x, z, 5) < .012f ? Color.Lerp(Abyss, Paper, .35f) : Abyss));
                // hatching on the rock around the crypts
                if (crypts && (((x + z) & 3) == 0 || (dist > 2 && ((x - z) & 7) == 0))) e = Color.Lerp(e, Ink, dist <= 2 ? .3f : .2f);
                return Finish(map, e, x, z, crypts);
            }

            var look = looks[block[i]];
            var col = colors[block[i]];

            float shx = Hash(x, z, 1);
            switch (look) {
                case Look.Grass: if (shx < .07f) col *= .88f; else if (shx > .96f) col *= 1.06f; break;
                case Look.Ground: if (shx < .05f) col *= .9f; break;
                case Look.Road: if (shx < .16f) col *= .92f; break;
                // Joints fall every 4 cells in x. Alternate 4-wide columns shift theirs by 2 in z,
                // which staggers the slabs.
                case Look.Flag: if ((x & 3) == 0 || ((z + ((x >> 2) & 1) * 2) & 3) == 0) col *= .93f; break; // stretcher-bond flags
                case Look.Wall: if ((x + z) % 3 == 0) col *= .9f; break;
                case Look.Crag: if (((x - z) & 3) == 0 && shx < .65f) col *= .86f; break;
                case Look.Wood: if ((x & 1) == 0) col *= .9f; break;
                case Look.Roof: if ((z & 1) == 0) col *= .88f; else if (shx < .05f) col *= .94f; break; // tiles it falls along
                case Look.Water: case Look.Shallow: case Look.Toxic:
                    // Glints fall every fourth row. Each row is offset by 5 per band, so they
                    // don't line up; each glint is 3 cells long in 7.
                    if ((z & 3) == 0 && ((x + (z >> 2) * 5) % 7) < 3) col = Color.Lerp(col, Color.white, .22f); break;
                case Look.Hot: if (shx < .2f) col = Color.Lerp(col, new Color(1f, .85f, .45f), .5f); break;
                case Look.Blood: if (shx < .3f) col *= .85f; break; // settled sludge
                case Look.Glow: if (shx < .25f) col = Color.Lerp(col, Color.white, .25f); break; // reads as luminous flecks
            }

            // shaded by the slope against the light
            float gx = Grad(s, w, d, x, z, 1, 0), gz = Grad(s, w, d, x, z, 0, 1);
            if (!Liquid(look)) {
                // The slope normal is dotted with the light and divided by the light's own
                // vertical part. Flat ground therefore comes out at exactly 1, and is left
                // unshaded.
                float rel = Vector3.Dot(new Vector3(-gx, 1, -gz).normalized, LightDir) / LightDir.y;
                // The clamp keeps the shading between 0.72 and 1.18. Blending 85% of the way to it
                // softens steep faces, so a 0.72 becomes 0.762.
                col *= Mathf.Lerp(1f, Mathf.Clamp(rel, .72f, 1.18f), .85f);
            }

            // a hill catching the light, and a wall in a shadow you can walk out of
            if (!crypts) col *= 1f + .05f * Mathf.Clamp(top / 12f, -.6f, 1f);
            // Cast shadow. The march goes up to 14 cells towards the north-west, the direction the
            // light comes from. A cell is shadowed when something there stands more than 0.59
            // half-cells per step higher. For example, 2 cells away it must be over 1.18 higher.
            for (int k = 1; k <= 14; k++) {
                float above = H(h, w, d, x - k, z + k); // the light comes from the north-west
                if (!float.IsNaN(above) && above - top > .59f * k) { col *= .7f; break; }
            }

            // contour lines on earthy ground, every fourth one darker
            if (!crypts && Earthy(look)) {
                float sm = s[i];
                if (Contour(s, h, w, d, x, z, sm, 1, 0) || Contour(s, h, w, d, x, z, sm, 0, 1))
                    col *= (Mathf.FloorToInt(sm / 2.5f) & 3) == 0 ? .8f : .88f;
            }

            // ink where the floor drops away or meets liquid
            float step = 0;
            foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }) {
                int xx = x + dx, zz = z + dz;
                if (xx < 0 || zz < 0 || xx >= w || zz >= d) continue;
                float o = h[zz * w + xx];
                // A neighbour with no floor, or one more than one half-cell lower, is a drop. It
                // takes the strongest ink and ends the search at once. A cell lower than its
                // neighbour gets no line; only the upper edge does.
                if (float.IsNaN(o) || top - o > 1f) { step = .88f; break; }                    // a drop: a hard line down
                // Only the dry side of a liquid boundary is inked, so the shoreline is drawn once.
                // The line sits on the land, not on the water.
                if (Liquid(look) != Liquid(looks[block[zz * w + xx]]) && !Liquid(look)) step = Mathf.Max(step, .55f); // a bank
            }
            if (step > 0) col = Color.Lerp(col, Ink, step);

            return Finish(map, col, x, z, crypts);
        }

        static float Grad(float[] s, int w, int d, int x, int z, int dx, int dz) {
            float a = H(s, w, d, x + dx, z + dz), b = H(s, w, d, x - dx, z - dz), c = s[z * w + x];
            if (float.IsNaN(a)) a = c; if (float.IsNaN(b)) b = c;
            return (a - b) / 1f;
        }

        /// Whether a contour line runs between this cell and its neighbour on the same floor.
        static bool Contour(float[] s, float[] h, int w, int d, int x, int z, float si, int dx, int dz) {
            float o = H(s, w, d, x + dx, z + dz), oh = H(h, w, d, x + dx, z + dz);
            // A neighbour more than one half-cell away in raw height lies on another floor. No
            // contour is drawn across that step; the drop ink covers it.
            if (float.IsNaN(o) || Mathf.Abs(oh - h[z * w + x]) > 1) return false;
            // Contours mark every 2.5 half-cells of smoothed height. Band 0, 4, 8 and so on draws
            // darker; for example, a height of 10 is in band 4.
            return Mathf.FloorToInt(si / 2.5f) != Mathf.FloorToInt(o / 2.5f);
        }

        static bool Liquid(Look l) => l == Look.Water || l == Look.Shallow || l == Look.Toxic;
        static bool Earthy(Look l) => l == Look.Ground || l == Look.Grass || l == Look.Road;

        /// The same variegation whatever the kind of floor, then on the surface fading out
        /// into the paper at the map's edge.
        static Color32 Finish(LevelMap map, Color c, int x, int z, bool crypts) {
            // Two multipliers vary the colour. One is a per-cell jitter of ±3.5%. The other is a
            // slow noise on a 23-cell grid of ±4%. Both come from the coordinates alone, so the
            // same map always paints the same.
            float k = .955f + .07f * Hash(x, z, 2), g = .96f + .08f * Smooth(x / 23f, z / 23f, 3);
            c *= k * g;
            if (!crypts) {
                // The edge counts cells to the nearest map border. Within 28 cells, the surface
                // fades to paper with a smoothstep. At 14 cells the mix is exactly half.
                int edge = Mathf.Min(Mathf.Min(x, map.Width - 1 - x), Mathf.Min(z, map.Depth - 1 - z));
                if (edge < 28) c = Color.Lerp(Paper, c, Mathf.SmoothStep(0, 1, edge / 28f));
            }
            // Channels are rounded and clamped. Lighting can push them above 1, and that must not
            // wrap in the byte cast.
            return new Color32((byte)Mathf.Clamp(c.r * 255 + .5f, 0, 255), (byte)Mathf.Clamp(c.g * 255 + .5f, 0, 255), (byte)Mathf.Clamp(c.b * 255 + .5f, 0, 255), 255);
        }

        // ------------------------------------------------------------- marks on the map

        static void Darken(Color32[] px, int i, float k) {
            var c = px[i]; px[i] = new Color32((byte)(c.r * k), (byte)(c.g * k), (byte)(c.b * k), 255);
        }
        static void Dab(Color32[] px, int w, int d, int x, int z, Color c, float a) {
            if (x < 0 || z < 0 || x >= w || z >= d) return;
            var o = px[z * w + x];
            px[z * w + x] = new Color32((byte)Mathf.Lerp(o.r, c.r * 255, a), (byte)Mathf.Lerp(o.g, c.g * 255, a),
                (byte)Mathf.Lerp(o.b, c.b * 255, a), 255);
        }

        /// The props the voxels don't hold, seen from above: a dead tree as a soft shadow thrown
        /// south-east, away from the light, under a splay of bare branches round a dark trunk; a
        /// headstone as a small slab with its shadow. Nothing is drawn where there is no floor.
        static void Marks(LevelMap map, float[] h, Color32[] px) {
            int w = map.Width, d = map.Depth;
            foreach (var m in map.Marks) {
                int x = Mathf.FloorToInt((m.X - map.Area.xMin) / LevelMap.Cell), z = Mathf.FloorToInt((m.Z - map.Area.yMin) / LevelMap.Cell);
                if (x < 0 || z < 0 || x >= w || z >= d || float.IsNaN(h[z * w + x])) continue;
                if (m.Kind == LevelMap.MarkKind.Tree) {
                    // A tree of scale 1 spreads its branches about 2.5 m, five cells.
                    int r = Mathf.Clamp(Mathf.RoundToInt(5f * m.Size), 3, 12);
                    for (int dz = -r; dz <= r; dz++) for (int dx = -r; dx <= r; dx++) {
                            int sx = x + dx + 2, sz = z + dz - 2;
                            if (sx < 0 || sz < 0 || sx >= w || sz >= d || dx * dx + dz * dz > r * r) continue;
                            // Softer toward the rim, and broken up so it reads as twigs, not a blob.
                            float k = 1f - .22f * (1f - (dx * dx + dz * dz) / (float)(r * r));
                            if (Hash(sx, sz, 11) < .6f) Darken(px, sz * w + sx, k);
                        }
                    // Five to seven bare branches from the trunk, each a line of dabs thinning out.
                    int n = 5 + (int)(Hash(x, z, 12) * 3f);
                    float turn = Hash(x, z, 13) * Mathf.PI * 2f;
                    for (int b = 0; b < n; b++) {
                        float a = turn + b * Mathf.PI * 2f / n + (Hash(x + b, z, 14) - .5f) * .6f;
                        float len = r * (.65f + .35f * Hash(x, z + b, 15));
                        for (float t = 1f; t <= len; t += .5f) {
                            // A little crook partway out, so no branch is ruler-straight.
                            float bend = a + (t > len * .5f ? (Hash(x, z, 16 + b) - .5f) * .8f : 0f);
                            Dab(px, w, d, x + Mathf.RoundToInt(Mathf.Cos(bend) * t), z + Mathf.RoundToInt(Mathf.Sin(bend) * t),
                                Bark, Mathf.Lerp(.85f, .35f, t / len));
                        }
                    }
                    for (int dz = 0; dz <= 1; dz++) for (int dx = 0; dx <= 1; dx++) Dab(px, w, d, x + dx, z - dz, Bark, 1f);
                } else {
                    // The stone stands about a metre wide and a hand thick: two cells by one,
                    // with a cell of shadow on its south-east.
                    for (int dx = 0; dx <= 2; dx++) if (x + dx < w && z > 0) Darken(px, (z - 1) * w + x + dx, .8f);
                    Dab(px, w, d, x, z, Grave, 1f);
                    Dab(px, w, d, x + 1, z, Grave, 1f);
                    Dab(px, w, d, x + 1, z - 1, Ink, .25f);
                }
            }
        }

        public static float Hash(int x, int z, int seed) {
            // This is an integer hash of the cell and seed; overflow wraps and is intended. The
            // low 24 bits are mapped into [0,1), so it never returns 1.
            int h = x * 374761393 + z * 668265263 + seed * 1442695041;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177; h = h ^ (int)((uint)h >> 16);
            return (h & 0xFFFFFF) / 16777216f;
        }

        static float Smooth(float x, float z, int seed) {
            int x0 = Mathf.FloorToInt(x), z0 = Mathf.FloorToInt(z);
            // Smoothstep weights make the blend between lattice corners continuous in slope. The
            // result stays in [0,1).
            float fx = x - x0, fz = z - z0; fx = fx * fx * (3 - 2 * fx); fz = fz * fz * (3 - 2 * fz);
            float a = Hash(x0, z0, seed), b = Hash(x0 + 1, z0, seed), cc = Hash(x0, z0 + 1, seed), dd = Hash(x0 + 1, z0 + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(cc, dd, fx), fz);
        }
    }
}
