using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Procedural meshes and textures made once and cached: a cone, a wedge, lettering painted in
    /// blocky strokes, and a soft white dot for glows and particles. Siblings of
    /// <see cref="BladeShapes"/> and <see cref="AuraShapes"/>.
    /// </summary>
    public static class Shapes
    {
        static Mesh cone, wedge;
        static Texture2D softDot;
        static readonly Dictionary<string, Mesh> texts = new Dictionary<string, Mesh>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { cone = null; wedge = null; softDot = null; texts.Clear(); }

        /// <summary>A child object showing a mesh in one colour, lit or glowing.</summary>
        public static GameObject Make(Mesh mesh, Color color, Transform parent, string name, bool glow = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = glow ? Prims.GlowMat(color) : Prims.Mat(color);
            return go;
        }

        /// <summary>White texture whose alpha falls smoothly from the centre to nothing at the edge; clamped.</summary>
        public static Texture2D SoftDot
        {
            get
            {
                if (softDot != null) return softDot;
                const int size = 64;
                softDot = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Soft Dot" };
                softDot.wrapMode = TextureWrapMode.Clamp;
                var pixels = new Color[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // Sampled at pixel centres, so the middle four pixels share the peak.
                        float d = new Vector2((x + 0.5f) / size * 2f - 1f, (y + 0.5f) / size * 2f - 1f).magnitude;
                        float a = Mathf.Clamp01(1f - d);
                        pixels[y * size + x] = new Color(1f, 1f, 1f, a * a * (3f - 2f * a));
                    }
                softDot.SetPixels(pixels);
                softDot.Apply();
                return softDot;
            }
        }

        /// <summary>A cone standing on the origin: base 1 across at y 0, point at y 1.</summary>
        public static Mesh Cone
        {
            get
            {
                if (cone != null) return cone;
                const int sides = 16;
                var b = new Builder();
                var apex = Vector3.up;
                for (int i = 0; i < sides; i++)
                {
                    float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                    var p0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * 0.5f;
                    var p1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * 0.5f;
                    b.Tri(p0, p1, apex, (p0 + p1) * 0.5f);
                    b.Tri(Vector3.zero, p0, p1, Vector3.down);
                }
                cone = b.Build("Cone");
                return cone;
            }
        }

        /// <summary>A roof prism: 1 wide along x, its base 1 deep along z at y 0, the ridge along x at y 1.</summary>
        public static Mesh Wedge
        {
            get
            {
                if (wedge != null) return wedge;
                var b = new Builder();
                Vector3 lf = new Vector3(-0.5f, 0f, -0.5f), lb = new Vector3(-0.5f, 0f, 0.5f), lt = new Vector3(-0.5f, 1f, 0f);
                Vector3 rf = new Vector3(0.5f, 0f, -0.5f), rb = new Vector3(0.5f, 0f, 0.5f), rt = new Vector3(0.5f, 1f, 0f);
                b.Quad(lf, rf, rt, lt, new Vector3(0f, 0.5f, -1f));   // front slope
                b.Quad(lb, rb, rt, lt, new Vector3(0f, 0.5f, 1f));    // back slope
                b.Quad(lf, rf, rb, lb, Vector3.down);                 // floor
                b.Tri(lf, lb, lt, Vector3.left);                      // gable ends
                b.Tri(rf, rb, rt, Vector3.right);
                wedge = b.Build("Wedge");
                return wedge;
            }
        }

        /// <summary>
        /// Lettering as a flat mesh in blocky painted strokes, each letter 5 units wide and 7 high
        /// on a 6-unit advance, lines 9 apart, each line centred, the block centred on the origin.
        /// It faces -z: read from in front of its -z side. Some strokes run in short drips below a
        /// letter. Unknown characters leave a gap; letters are read upper case.
        /// </summary>
        public static Mesh PaintedText(string text)
        {
            text = (text ?? "").ToUpperInvariant();
            if (texts.TryGetValue(text, out var cached) && cached != null) return cached;
            string[] lines = text.Split('\n');
            var b = new Builder();
            float height = lines.Length * 9 - 2;
            for (int l = 0; l < lines.Length; l++)
            {
                string line = lines[l];
                float width = line.Length * 6 - 1;
                float x0 = -width * 0.5f, top = height * 0.5f - l * 9;
                for (int c = 0; c < line.Length; c++)
                {
                    if (!Letters.TryGetValue(line[c], out string rows)) continue;
                    float gx = x0 + c * 6;
                    for (int row = 0; row < 7; row++)
                    {
                        // Runs of lit cells in a row become one quad.
                        int col = 0;
                        while (col < 5)
                        {
                            if (rows[row * 5 + col] != '#') { col++; continue; }
                            int end = col;
                            while (end < 5 && rows[row * 5 + end] == '#') end++;
                            b.Face(gx + col, top - row - 1, gx + end, top - row);
                            col = end;
                        }
                    }
                    // A drip from the bottom row: the letter's hash picks the column and whether it
                    // runs at all, one letter in three.
                    int h = (line[c] * 31 + c * 17 + l * 7) & 255;
                    int dc = h % 5;
                    if (h % 3 == 0 && rows[30 + dc] == '#')
                        b.Face(gx + dc + 0.25f, top - 7 - 1 - (h >> 6) * 0.5f, gx + dc + 0.75f, top - 7);
                }
            }
            var mesh = b.Build("Painted " + text.Replace('\n', ' '));
            texts[text] = mesh;
            return mesh;
        }

        /// <summary>5 x 7 letters, rows top to bottom, '#' painted.</summary>
        static readonly Dictionary<char, string> Letters = new Dictionary<char, string>
        {
            { 'A', ".###.#...##...#######...##...##...#" },
            { 'B', "####.#...##...#####.#...##...#####." },
            { 'C', ".###.#...##....#....#....#...#.###." },
            { 'D', "####.#...##...##...##...##...#####." },
            { 'E', "######....#....####.#....#....#####" },
            { 'F', "######....#....####.#....#....#...." },
            { 'G', ".###.#...##....#.####...##...#.####" },
            { 'H', "#...##...##...#######...##...##...#" },
            { 'I', ".###...#....#....#....#....#...###." },
            { 'J', "..###...#....#....#....#.#..#..##.." },
            { 'K', "#...##..#.#.#..##...#.#..#..#.#...#" },
            { 'L', "#....#....#....#....#....#....#####" },
            { 'M', "#...###.###.#.##.#.##...##...##...#" },
            { 'N', "#...###..##.#.##..###...##...##...#" },
            { 'O', ".###.#...##...##...##...##...#.###." },
            { 'P', "####.#...##...#####.#....#....#...." },
            { 'Q', ".###.#...##...##...##.#.##..#..##.#" },
            { 'R', "####.#...##...#####.#.#..#..#.#...#" },
            { 'S', ".#####....#.....###.....#....#####." },
            { 'T', "#####..#....#....#....#....#....#.." },
            { 'U', "#...##...##...##...##...##...#.###." },
            { 'V', "#...##...##...##...##...#.#.#...#.." },
            { 'W', "#...##...##...##.#.##.#.##.#.#.#.#." },
            { 'X', "#...##...#.#.#...#...#.#.#...##...#" },
            { 'Y', "#...##...#.#.#...#....#....#....#.." },
            { 'Z', "#####....#...#...#...#...#....#####" },
            { '0', ".###.#...##..###.#.###..##...#.###." },
            { '1', "..#...##....#....#....#....#...###." },
            { '2', ".###.#...#....#...#...#...#...#####" },
            { '3', "#####...#...#.....#.....##...#.###." },
            { '4', "...#...##..#.#.#..#.#####...#....#." },
            { '5', "######....####.....#....##...#.###." },
            { '6', "..##..#...#....####.#...##...#.###." },
            { '7', "#####....#...#...#...#....#....#..." },
            { '8', ".###.#...##...#.###.#...##...#.###." },
            { '9', ".###.#...##...#.####....#...#..##.." },
            { '!', "..#....#....#....#....#.........#.." },
            { '?', ".###.#...#....#...#...#.........#.." },
            { '.', "...............................##.." },
            { ',', "..........................##...#..." },
            { '\'', "..#....#...#......................." },
            { '-', "...............###................." },
            { ':', "......##...##.........##...##......" },
        };

        /// <summary>One mesh of flat-shaded triangles, each turned to face its outward hint.</summary>
        sealed class Builder
        {
            readonly List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
            readonly List<int> tris = new List<int>();

            public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
            {
                Vector3 n = Vector3.Cross(b - a, c - a);
                // Unity's front faces wind clockwise seen from outside, which makes the cross
                // product point outward; a triangle that winds the other way is flipped.
                if (Vector3.Dot(n, outward) < 0f) { var t = b; b = c; c = t; n = -n; }
                n = n.normalized;
                int s = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(c);
                norms.Add(n); norms.Add(n); norms.Add(n);
                tris.Add(s); tris.Add(s + 1); tris.Add(s + 2);
            }

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward)
            {
                Tri(a, b, c, outward);
                Tri(a, c, d, outward);
            }

            /// <summary>A rectangle in the z = 0 plane facing -z.</summary>
            public void Face(float x0, float y0, float x1, float y1)
            {
                Quad(new Vector3(x0, y0, 0f), new Vector3(x0, y1, 0f), new Vector3(x1, y1, 0f), new Vector3(x1, y0, 0f), Vector3.back);
            }

            public Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(verts);
                m.SetNormals(norms);
                m.SetTriangles(tris, 0);
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
