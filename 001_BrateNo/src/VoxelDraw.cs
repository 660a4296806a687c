using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Drawing helpers for the hero, gear and item models on <see cref="VoxelGrid"/>: colours,
    /// the shared hash, paint on the front, back or side surface, speckle and splats, and 3x5
    /// lettering. The front of a model faces +z.
    /// </summary>
    public static class VoxelDraw
    {
        /// <summary>A colour from a packed 0xRRGGBB value, opaque.</summary>
        public static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 0xff) / 255f,
                             ((rgb >> 8) & 0xff) / 255f,
                             (rgb & 0xff) / 255f);
        }

        /// <summary>
        /// Steps a colour lighter (positive) or darker (negative), a tenth of its brightness a
        /// step; alpha is kept.
        /// </summary>
        public static Color Shade(Color c, int steps)
        {
            float k = Mathf.Max(0f, 1f + 0.1f * steps);
            return new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), c.a);
        }

        /// <summary>
        /// Integer hash of three ints into 0..1, the same mix as MonsterSpecies.H and
        /// VoxelArt.Hash, so scattered details come out the same on every build.
        /// </summary>
        public static float H(int a, int b, int c)
        {
            var h = unchecked(a * 73856093 ^ b * 19349663 ^ c * 83492791);
            h = unchecked((h ^ (int)((uint)h >> 13)) * 1540483477);
            return (float)(uint)((h ^ (int)((uint)h >> 15)) & 0xffff) / 0xffff;
        }

        public static void Prism(VoxelGrid g, int x0, int y0, int z0, int x1, int y1, int z1, Color c)
        {
            g.Prism(x0, y0, z0, x1, y1, z1, c);
        }

        public static void CylX(VoxelGrid g, float a, float b, float r, int from, int to, Color c, float flatTop = -1f)
        {
            g.CylX(a, b, r, from, to, c, flatTop);
        }

        public static void CylY(VoxelGrid g, float a, float b, float r, int from, int to, Color c, float flatTop = -1f)
        {
            g.CylY(a, b, r, from, to, c, flatTop);
        }

        public static void CylZ(VoxelGrid g, float a, float b, float r, int from, int to, Color c, float flatTop = -1f)
        {
            g.CylZ(a, b, r, from, to, c, flatTop);
        }

        public static void Ring(VoxelGrid g, Vector3 centre, int axis, float r, float thick, Color c, float width = 0f)
        {
            g.Ring(centre, axis, r, thick, c, width);
        }

        // ------------------------------------------------------ surface paint

        // The outermost filled z of column (x, y) within zMin..zMax: the largest from the front,
        // the smallest from the back, or int.MinValue if the column is empty there.
        static int Surface(VoxelGrid g, int x, int y, bool back, int zMin, int zMax)
        {
            if (back)
            {
                for (int z = zMin; z <= zMax; z++) if (g.Has(x, y, z)) return z;
            }
            else
            {
                for (int z = zMax; z >= zMin; z--) if (g.Has(x, y, z)) return z;
            }
            return int.MinValue;
        }

        /// <summary>
        /// Recolours the outermost voxel of every column in the rectangle, on the front (+z) or,
        /// with <paramref name="back"/>, the back. Only voxels within zMin..zMax count.
        /// </summary>
        public static void PaintFront(VoxelGrid g, int x0, int y0, int x1, int y1, Color c,
                                      bool back = false, int zMin = -64, int zMax = 64)
        {
            for (int x = Mathf.Min(x0, x1); x <= Mathf.Max(x0, x1); x++)
                for (int y = Mathf.Min(y0, y1); y <= Mathf.Max(y0, y1); y++)
                {
                    int z = Surface(g, x, y, back, zMin, zMax);
                    if (z != int.MinValue) g.Set(x, y, z, c);
                }
        }

        /// <summary>
        /// Lays one new voxel over the outermost voxel of every column in the rectangle, so the
        /// coat stands proud of the surface; coating twice builds up two layers.
        /// </summary>
        public static void CoatFront(VoxelGrid g, int x0, int y0, int x1, int y1, Color c,
                                     bool back = false, int zMin = -64, int zMax = 64)
        {
            // Surfaces are found first, so a coat never lands on a voxel it has just laid.
            var tops = new List<(int, int, int)>();
            for (int x = Mathf.Min(x0, x1); x <= Mathf.Max(x0, x1); x++)
                for (int y = Mathf.Min(y0, y1); y <= Mathf.Max(y0, y1); y++)
                {
                    int z = Surface(g, x, y, back, zMin, zMax);
                    if (z != int.MinValue) tops.Add((x, y, back ? z - 1 : z + 1));
                }
            foreach (var (x, y, z) in tops) g.Set(x, y, z, c);
        }

        /// <summary>
        /// Recolours the outermost voxel of every row in the z by y rectangle, on the +x side or,
        /// with <paramref name="left"/>, the -x side. Only voxels within xMin..xMax count.
        /// </summary>
        public static void PaintSide(VoxelGrid g, int z0, int y0, int z1, int y1, Color c,
                                     bool left = false, int xMin = -64, int xMax = 64)
        {
            for (int z = Mathf.Min(z0, z1); z <= Mathf.Max(z0, z1); z++)
                for (int y = Mathf.Min(y0, y1); y <= Mathf.Max(y0, y1); y++)
                {
                    if (left)
                    {
                        for (int x = xMin; x <= xMax; x++)
                            if (g.Has(x, y, z)) { g.Set(x, y, z, c); break; }
                    }
                    else
                    {
                        for (int x = xMax; x >= xMin; x--)
                            if (g.Has(x, y, z)) { g.Set(x, y, z, c); break; }
                    }
                }
        }

        /// <summary>
        /// Recolours about <paramref name="density"/> (0..1) of the voxels already in the box.
        /// </summary>
        public static void Speckle(VoxelGrid g, int x0, int y0, int z0, int x1, int y1, int z1,
                                   Color c, float density, int seed)
        {
            for (int x = Mathf.Min(x0, x1); x <= Mathf.Max(x0, x1); x++)
                for (int y = Mathf.Min(y0, y1); y <= Mathf.Max(y0, y1); y++)
                    for (int z = Mathf.Min(z0, z1); z <= Mathf.Max(z0, z1); z++)
                        if (g.Has(x, y, z) && H(x * 7 + seed * 31, y * 5 - seed * 17, z * 3 + seed * 7) < density)
                            g.Set(x, y, z, c);
        }

        /// <summary>
        /// A stain of about radius r on the front (or back) surface around (x, y), its edge
        /// ragged by up to half a voxel.
        /// </summary>
        public static void Splat(VoxelGrid g, int x, int y, float r, Color c, int seed, bool back)
        {
            int reach = Mathf.CeilToInt(r + 0.5f);
            for (int dx = -reach; dx <= reach; dx++)
                for (int dy = -reach; dy <= reach; dy++)
                {
                    float edge = r + H(x + dx + seed * 13, y + dy, seed) - 0.5f;
                    if (dx * dx + dy * dy > edge * edge) continue;
                    int z = Surface(g, x + dx, y + dy, back, -64, 64);
                    if (z != int.MinValue) g.Set(x + dx, y + dy, z, c);
                }
        }

        /// <summary>
        /// Moves every voxel of <paramref name="from"/> whose colour is one of
        /// <paramref name="colours"/> into <paramref name="to"/>, at the same cell.
        /// </summary>
        public static void MoveTo(VoxelGrid from, VoxelGrid to, Color[] colours)
        {
            var moved = new List<(int, int, int, int)>();
            foreach (var (x, y, z, index) in from.Voxels())
                if (System.Array.IndexOf(colours, from.Palette.Colors[index]) >= 0)
                    moved.Add((x, y, z, index));
            foreach (var (x, y, z, index) in moved)
            {
                from.Erase(x, y, z);
                to.Set(x, y, z, from.Palette.Colors[index]);
            }
        }

        // ------------------------------------------------------ lettering

        // 3x5 glyphs, top row first; '#' is a voxel.
        static readonly Dictionary<char, string[]> Glyphs = new Dictionary<char, string[]>
        {
            ['A'] = new[] { ".#.", "#.#", "###", "#.#", "#.#" },
            ['B'] = new[] { "##.", "#.#", "##.", "#.#", "##." },
            ['C'] = new[] { ".##", "#..", "#..", "#..", ".##" },
            ['D'] = new[] { "##.", "#.#", "#.#", "#.#", "##." },
            ['E'] = new[] { "###", "#..", "##.", "#..", "###" },
            ['F'] = new[] { "###", "#..", "##.", "#..", "#.." },
            ['G'] = new[] { ".##", "#..", "#.#", "#.#", ".##" },
            ['H'] = new[] { "#.#", "#.#", "###", "#.#", "#.#" },
            ['I'] = new[] { "###", ".#.", ".#.", ".#.", "###" },
            ['J'] = new[] { "..#", "..#", "..#", "#.#", ".#." },
            ['K'] = new[] { "#.#", "#.#", "##.", "#.#", "#.#" },
            ['L'] = new[] { "#..", "#..", "#..", "#..", "###" },
            ['M'] = new[] { "#.#", "###", "###", "#.#", "#.#" },
            ['N'] = new[] { "##.", "#.#", "#.#", "#.#", "#.#" },
            ['O'] = new[] { ".#.", "#.#", "#.#", "#.#", ".#." },
            ['P'] = new[] { "##.", "#.#", "##.", "#..", "#.." },
            ['Q'] = new[] { ".#.", "#.#", "#.#", "##.", ".##" },
            ['R'] = new[] { "##.", "#.#", "##.", "#.#", "#.#" },
            ['S'] = new[] { ".##", "#..", ".#.", "..#", "##." },
            ['T'] = new[] { "###", ".#.", ".#.", ".#.", ".#." },
            ['U'] = new[] { "#.#", "#.#", "#.#", "#.#", "###" },
            ['V'] = new[] { "#.#", "#.#", "#.#", "#.#", ".#." },
            ['W'] = new[] { "#.#", "#.#", "###", "###", "#.#" },
            ['X'] = new[] { "#.#", "#.#", ".#.", "#.#", "#.#" },
            ['Y'] = new[] { "#.#", "#.#", ".#.", ".#.", ".#." },
            ['Z'] = new[] { "###", "..#", ".#.", "#..", "###" },
            ['0'] = new[] { "###", "#.#", "#.#", "#.#", "###" },
            ['1'] = new[] { ".#.", "##.", ".#.", ".#.", "###" },
            ['2'] = new[] { "##.", "..#", ".#.", "#..", "###" },
            ['3'] = new[] { "##.", "..#", ".#.", "..#", "##." },
            ['4'] = new[] { "#.#", "#.#", "###", "..#", "..#" },
            ['5'] = new[] { "###", "#..", "##.", "..#", "##." },
            ['6'] = new[] { ".##", "#..", "###", "#.#", "###" },
            ['7'] = new[] { "###", "..#", ".#.", ".#.", ".#." },
            ['8'] = new[] { "###", "#.#", "###", "#.#", "###" },
            ['9'] = new[] { "###", "#.#", "###", "..#", "##." },
        };

        // Each lit pixel of the text as (across, down): across counts from the first letter's
        // left edge, letters are 3 wide with a 1 gap, down counts rows from the top. Unknown
        // characters, such as a space, leave a blank letter.
        static IEnumerable<(int, int)> Pixels(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                string[] rows;
                if (!Glyphs.TryGetValue(char.ToUpperInvariant(text[i]), out rows)) continue;
                for (int row = 0; row < 5; row++)
                    for (int col = 0; col < 3; col++)
                        if (rows[row][col] == '#') yield return (i * 4 + col, row);
            }
        }

        // The text's width in voxels, gaps between letters included.
        static int Width(string text) => text.Length * 4 - 1;

        /// <summary>
        /// Raised 3x5 lettering in the plane z, centred on x, its top row at y. It reads from the
        /// front, where the viewer's right is -x; with <paramref name="back"/> it reads from
        /// behind and runs toward +x.
        /// </summary>
        public static void Text(VoxelGrid g, string text, int x, int y, int z, Color c, bool back = false)
        {
            int start = x - (Width(text) - 1) / 2, end = start + Width(text) - 1;
            foreach (var (across, down) in Pixels(text))
                g.Set(back ? start + across : end - across, y - down, z, c);
        }

        /// <summary>
        /// Raised lettering on a side, in the plane x, centred on z, its top row at y. It runs
        /// toward +z, reading from the +x side; with <paramref name="mirror"/> it runs toward -z,
        /// reading from the -x side.
        /// </summary>
        public static void TextSide(VoxelGrid g, string text, int z, int y, int x, Color c, bool mirror = false)
        {
            int start = z - (Width(text) - 1) / 2, end = start + Width(text) - 1;
            foreach (var (across, down) in Pixels(text))
                g.Set(x, y - down, mirror ? end - across : start + across, c);
        }

        /// <summary>
        /// Lettering painted onto the outermost voxels of the front, or with
        /// <paramref name="back"/> of the back (reading from behind), centred on x, top row at y.
        /// </summary>
        public static void TextOnSurface(VoxelGrid g, string text, int x, int y, Color c, bool back)
        {
            int start = x - (Width(text) - 1) / 2, end = start + Width(text) - 1;
            foreach (var (across, down) in Pixels(text))
            {
                int px = back ? start + across : end - across;
                int z = Surface(g, px, y - down, back, -64, 64);
                if (z != int.MinValue) g.Set(px, y - down, z, c);
            }
        }
    }
}
