using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// The stink visual: wavy gas lines, orbiting flies and puffs. Everything here is
    /// per-frame: emitters queue their pieces each frame, and the queues are drawn as one
    /// mesh and cleared. The orbits are pure functions of time.
    public static class StinkFx
    {
        const int MaxLines = 96, MaxPuffs = 320, MaxFlies = 480;
        const int LinePoints  = 8;                  // per wavy line (the gas)
        /// <summary>
        /// A 128-pixel atlas holds four 64-pixel cells, indexed 0 to 3 left to right and then
        /// bottom to top. Puffs use cells 2 and 3.
        /// </summary>
        const int Cell = 64, AtlasSize = 128;       // 2x2 cells
        const int DotCell = 0, StrokeCell = 1, PuffCell = 2;

        struct Line   { public Vector3 At; public float Height, Width, Phase; public Color32 Color; }
        struct Sprite { public Vector3 At; public float Size, Spin; public Color32 Color; public int Cell; }

        /// <summary>
        /// Emission past these caps is dropped silently, and the caps are reset each frame when the
        /// driver clears the lists.
        /// </summary>
        static readonly List<Line>   lines = new List<Line>(MaxLines);
        static readonly List<Sprite> puffs = new List<Sprite>(MaxPuffs);
        static readonly List<Sprite> flies = new List<Sprite>(MaxFlies);

        static readonly List<Vector3> verts  = new List<Vector3>(2048);
        static readonly List<Vector2> uvs    = new List<Vector2>(2048);
        static readonly List<Color32> colors = new List<Color32>(2048);
        static readonly List<int>     tris   = new List<int>(4096);
        /// <summary>
        /// Scratch space for one line at a time. Build fills it and reads it back before the next
        /// line.
        /// </summary>
        static readonly Vector3[]     linePts = new Vector3[LinePoints];

        static readonly Color32 FlyBody  = (Color32)new Color(0.05f, 0.05f, 0.04f, 0.95f);
        static readonly Color32 FlyWings = (Color32)new Color(0.8f, 0.82f, 0.86f, 0.28f);

        /// A persistent hidden driver LateUpdates last so the queues drain after all gameplay
        /// code has added this frame's emitters.
        [DefaultExecutionOrder(32000)]
        sealed class Driver : MonoBehaviour
        {
            void LateUpdate()
            {
                // When nothing was emitted the last mesh is not drawn again, because DrawMesh only
                // renders for the frame it is called in.
                if (lines.Count + puffs.Count + flies.Count == 0) return;
                var cam = Camera.main;
                if (cam != null) Build(cam.transform);
                // The queues are cleared even when there is no main camera, so entries never pile
                // up across frames.
                lines.Clear(); puffs.Clear(); flies.Clear();
            }
        }

        static Driver driver;
        static Mesh mesh;
        static Material material;
        static Texture2D atlas;

        /// Statics would survive a reload as dangling references; reset them.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ResetStatics() { lines.Clear(); puffs.Clear(); flies.Clear(); driver = null; mesh = null; material = null; atlas = null; }

        /// Deterministic [0,1) hash.
        public static float Hash(float x)
        {
            // A sine hash of this kind repeats exactly for equal inputs, which the closed-form
            // orbits depend on. Precision drops for very large x.
            float s = Mathf.Sin(x * 12.9898f + 78.233f) * 43758.5453f;
            return s - Mathf.Floor(s);
        }

        // ---- emission -------------------------------------------------------------------------

        /// The gas: `count` wavy lines from `at`. count=1 is a single line; more, a cloud
        /// spread around `at` (by `width`).
        public static void Lines(Vector3 at, float height, int count, float width,
                                 Color color, float seed)
        {
            if (!Ready()) return;
            for (int i = 0; i < count && lines.Count < MaxLines; i++)
            {
                // Successive lines step 2.39 in phase and 2.39 * 2.4 radians in angle, so a cloud
                // scatters around the ring rather than lining up.
                float p = seed * 3.1f + i * 2.39f;              // irrational spread
                float ang = p * 2.4f;
                // All lines of a cloud sit on one ring of radius 3 * width. A single line stays
                // exactly at its position.
                float r = count > 1 ? width * 3f : 0f;
                lines.Add(new Line
                {
                    At = at + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r),
                    Height = height * (0.8f + 0.4f * Hash(p)),
                    Width = width,
                    Phase = p,
                    Color = color,
                });
            }
        }

        /// Flies orbiting a point, wings hovering above the bodies. The wander is closed-form
        /// in time, with irrational multiples so it never visibly repeats.
        public static void Flies(Vector3 at, float radius, int count, float seed)
        {
            if (!Ready()) return;
            float t = Time.time;
            for (int i = 0; i < count && flies.Count < MaxFlies; i++)
            {
                float s = seed * 13.17f + i * 7.31f;
                // Each fly gets its own speed from 2.2 to 3.8 rad/s, a random direction and a
                // start angle taken from its hash.
                float ang = t * (2.2f + 1.6f * Hash(s))
                          * (Hash(s + 1f) > 0.5f ? 1f : -1f) + Hash(s + 2f) * 6.283f;
                float r = radius * (0.45f + 0.55f * Hash(s + 3f))
                        * (1f + 0.3f * Mathf.Sin(t * (5f + 3f * Hash(s + 4f)) + s));
                float y = radius * 0.6f * Mathf.Sin(t * (3f + 2f * Hash(s + 5f)) + s * 2.1f);
                Vector3 wobble = new Vector3(Mathf.Sin(t * 37f + s), Mathf.Sin(t * 41f + s * 1.3f),
                                             Mathf.Sin(t * 43f + s * 0.7f)) * 0.02f;
                // Each fly adds two sprites, so at most 240 flies fit under MaxFlies.
                AddFly(at + new Vector3(Mathf.Cos(ang) * r, y, Mathf.Sin(ang) * r) + wobble, s);
            }
        }

        /// A steady halo: flies evenly spread on one ring, no wander.
        public static void Halo(Vector3 at, float radius, int count, float seed)
        {
            if (!Ready()) return;
            float t = Time.time;
            for (int i = 0; i < count && flies.Count < MaxFlies; i++)
            {
                float s = seed * 5.3f + i * 3.7f;
                // count is a divisor here. A count of zero or less skips the loop, so it never
                // divides by zero.
                float ang = t * 2.4f + i * Mathf.PI * 2f / count + 0.15f * Mathf.Sin(t * 9f + s);
                float r = radius * (1f + 0.08f * Mathf.Sin(t * 7f + s * 2f));
                AddFly(at + new Vector3(Mathf.Cos(ang) * r, 0.04f * Mathf.Sin(t * 11f + s),
                                        Mathf.Sin(ang) * r), s);
            }
        }

        /// A single puff sprite; `variant` picks one of the two puff cells.
        public static void Puff(Vector3 at, float size, Color color, float spin, int variant)
        {
            // Nearly transparent puffs are dropped before they take a slot or any vertices.
            if (!Ready() || puffs.Count >= MaxPuffs || color.a <= 0.01f) return;
            puffs.Add(new Sprite { At = at, Size = size, Spin = spin, Color = color,
                                   Cell = PuffCell + (variant & 1) });
        }

        static void AddFly(Vector3 p, float h)
        {
            // Frame-counter churn kills any chance of a repeating strobe against framerate.
            float flap = Hash(h + Time.frameCount * 0.13f);
            // Wings go in before the body and sit slightly higher, so the body draws over the
            // wings in the mesh.
            flies.Add(new Sprite { At = p + Vector3.up * 0.015f, Size = 0.07f + 0.02f * flap,
                                   Spin = 0f, Color = FlyWings, Cell = DotCell });
            flies.Add(new Sprite { At = p, Size = 0.045f, Spin = 0f, Color = FlyBody,
                                   Cell = DotCell });
        }

        static bool Ready()
        {
            if (driver != null) return true;
            // Outside play mode no driver is created, so all emitters do nothing.
            if (!Application.isPlaying) return false;
            var go = new GameObject("Stink Fx (persistent)") { hideFlags = HideFlags.HideInHierarchy };
            Object.DontDestroyOnLoad(go);
            driver = go.AddComponent<Driver>();
            return true;
        }

        // ---- building -------------------------------------------------------------------------

        /// Expand everything into one mesh, billboarded about the camera's axes, and draw it
        /// in world space. Puffs first, then the gas lines, then the flies on top.
        static void Build(Transform view)
        {
            verts.Clear(); uvs.Clear(); colors.Clear(); tris.Clear();
            Vector3 right = view.right, up = view.up, fwd = view.forward;

            // Triangles draw in list order within the single mesh, which gives the layering of
            // puffs, then lines, then flies.
            foreach (var s in puffs) Quad(s, right, up);

            float t = Time.time;
            foreach (var l in lines) Wavy(l, right, fwd, t);

            foreach (var s in flies) Quad(s, right, up);
            if (verts.Count == 0) return;

            if (mesh == null)
            {
                mesh = new Mesh { name = "Stink Fx" };
                mesh.MarkDynamic();
            }
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            // The index list can pass 65535 vertices at full caps. Whether a 16-bit index buffer
            // holds is left to the mesh settings.
            mesh.SetTriangles(tris, 0, true);
            // Layer 31, no shadows cast or received; the material's render queue orders it.
            Graphics.DrawMesh(mesh, Matrix4x4.identity, Mat, 31, null, 0, null, false, false);
        }

        static void Quad(in Sprite s, Vector3 right, Vector3 up)
        {
            float cs = Mathf.Cos(s.Spin), sn = Mathf.Sin(s.Spin);
            float h = s.Size * 0.5f;
            // a and b are the camera's right and up vectors rotated by Spin and halved, so the
            // quad faces the camera with its side equal to Size.
            Vector3 a = (right * cs + up * sn) * h, b = (up * cs - right * sn) * h;
            int i = verts.Count;
            verts.Add(s.At - a - b); verts.Add(s.At - a + b);
            verts.Add(s.At + a + b); verts.Add(s.At + a - b);
            CellUv(s.Cell, 0f, 0f); CellUv(s.Cell, 0f, 1f);
            CellUv(s.Cell, 1f, 1f); CellUv(s.Cell, 1f, 0f);
            for (int k = 0; k < 4; k++) colors.Add(s.Color);
            tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
        }

        /// A wavy gas line as a triangle strip along Cross(tangent, view), so it turns to face
        /// the camera; it fades in and out toward both ends.
        static void Wavy(in Line l, Vector3 right, Vector3 forward, float t)
        {
            float wx = l.Width * 1.6f, coils = 1.3f;
            for (int i = 0; i < LinePoints; i++)
            {
                // u runs from 0 at the base to 1 at the top over the 8 points.
                float u = i / (float)(LinePoints - 1);
                float drift = Mathf.Sin((u * coils - t * 1.4f) * Mathf.PI * 2f + l.Phase) * wx;
                linePts[i] = l.At + Vector3.up * (l.Height * u) + right * drift;
            }
            float fade = 0.7f + 0.3f * Mathf.Sin(t * 2.3f + l.Phase * 3f);
            int b = verts.Count;
            for (int i = 0; i < LinePoints; i++)
            {
                // The tangent is a central difference, with one-sided differences at the ends,
                // crossed with the view direction to get a camera-facing width.
                Vector3 lift = Vector3.Cross(linePts[Mathf.Min(i + 1, LinePoints - 1)]
                                             - linePts[Mathf.Max(i - 1, 0)], forward);
                // When the tangent runs parallel to the view the cross product collapses, so the
                // camera's right vector is used for the width instead.
                lift = lift.sqrMagnitude > 1e-8f ? lift.normalized * (l.Width * 0.5f)
                                                 : right * (l.Width * 0.5f);
                float u = i / (float)(LinePoints - 1);
                Color32 c = l.Color;
                // Alpha is sin(pi * u) to the 0.7, which is zero at both ends and full at the
                // middle, then scaled by the 0.4 to 1.0 flicker.
                c.a = (byte)Mathf.RoundToInt(c.a * Mathf.Pow(Mathf.Sin(Mathf.PI * u), 0.7f) * fade);
                verts.Add(linePts[i] - lift);
                verts.Add(linePts[i] + lift);
                CellUv(StrokeCell, 0f, u);
                CellUv(StrokeCell, 1f, u);
                colors.Add(c); colors.Add(c);
                if (i > 0)
                {
                    // q is the first pair of the last segment. Its two triangles join the previous
                    // pair (q, q+1) to the new pair (q+2, q+3).
                    int q = b + (i - 1) * 2;
                    tris.Add(q); tris.Add(q + 1); tris.Add(q + 3);
                    tris.Add(q); tris.Add(q + 3); tris.Add(q + 2);
                }
            }
        }

        static void CellUv(int cell, float u, float v)
        {
            float cx = (cell & 1) * Cell, cy = (cell >> 1) * Cell;
            // UVs are inset half a texel, spanning 63 of the 64 pixels, so bilinear filtering
            // never samples the neighbouring cell.
            uvs.Add(new Vector2((cx + 0.5f + u * (Cell - 1f)) / AtlasSize,
                                (cy + 0.5f + v * (Cell - 1f)) / AtlasSize));
        }

        static Material Mat
        {
            get
            {
                if (material != null) return material;
                // Prefer the stock sprite shader, which uses vertex color and alpha;
                // fall back to Prims' unlit material.
                var shader = Shader.Find("Sprites/Default");
                material = shader != null
                    ? new Material(shader)
                    : new Material(Prims.UnlitMat(Color.white));
                material.name = "Stink Fx";
                material.mainTexture = Atlas;
                // Queue 3002 is two steps after the standard transparent queue of 3000, so the
                // effect draws after ordinary transparent objects.
                material.renderQueue = 3002;
                return material;
            }
        }

        static Texture2D Atlas
        {
            get
            {
                if (atlas != null) return atlas;
                atlas = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RGBA32, false)
                    { name = "Stink Fx" };
                atlas.filterMode = FilterMode.Bilinear;
                atlas.wrapMode = TextureWrapMode.Clamp;
                atlas.SetPixels32(Paint());
                // The pixel copy is freed after upload, so the atlas cannot be read or repainted
                // afterward.
                atlas.Apply(false, true);
                return atlas;
            }
        }

        // ---- painting -------------------------------------------------------------------------

        /// The atlas, grey-to-white RGB with the SHAPE in alpha: a round dot, then a stroke
        /// (across u, along v) for the stink lines, then two puff clouds: lobes around a
        /// center with an irregular outline. Painted procedurally, one texture, no PNG.
        internal static Color32[] Paint()
        {
            var px = new Color32[AtlasSize * AtlasSize];
            for (int y = 0; y < AtlasSize; y++)
            {
                for (int x = 0; x < AtlasSize; x++)
                {
                    // The same cell numbering as CellUv, so cell 2 is the lower-left 64-pixel
                    // block.
                    int cell = x / Cell + 2 * (y / Cell);
                    float px2 = (x % Cell + 0.5f) / Cell * 2f - 1f;      // -1..1 about center
                    float py = (y % Cell + 0.5f) / Cell * 2f - 1f;
                    float r = Mathf.Sqrt(px2 * px2 + py * py);
                    float a;
                    float g = 1f;

                    if (cell == DotCell)
                    {
                        // The dot is solid out to radius 0.55 and fades smoothly to zero at radius
                        // 1.
                        a = Smooth(1f, 0.55f, r);
                    }
                    else if (cell == StrokeCell)
                    {
                        // Stroke alpha depends only on the distance across u, so it stays even
                        // along v and the line stretches without visible seams.
                        a = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(px2)), 1.2f);
                    }
                    else
                    {
                        // A cloud: five lobes around the center, an irregular outline from
                        // low-frequency noise; the second variant rotates the lobes.
                        float rot = cell == PuffCell ? 0f : 5.3f;
                        float nx = px2, ny = py;
                        float m = 0f;
                        for (int i = 0; i < 5; i++)
                        {
                            float ang = i * 1.2566f + rot;
                            float ox = Mathf.Cos(ang) * 0.38f, oy = Mathf.Sin(ang) * 0.3f - 0.05f;
                            float rad = 0.42f + 0.12f * Hash(i + rot);
                            float d = Mathf.Sqrt((nx - ox) * (nx - ox) + (ny - oy) * (ny - oy));
                            m = Mathf.Max(m, 1f - d / rad);
                        }
                        // A center disc of radius 0.55 fills the middle so no hole opens between
                        // the lobes.
                        m = Mathf.Max(m, 1f - r / 0.55f);
                        float n = Mathf.PerlinNoise(nx * 3f + rot + 10f, ny * 3f + 20f);
                        a = Smooth(0f, 0.35f, m + (n - 0.5f) * 0.35f) * (0.75f + 0.25f * n);
                        // Darker toward the bottom of the cloud.
                        g = Mathf.Lerp(0.62f, 1f, Mathf.Clamp01(ny * 0.6f + 0.55f));
                    }

                    // Color is kept grey-scale so the vertex color tints it, and alpha alone gives
                    // the shape.
                    byte bg = (byte)Mathf.RoundToInt(Mathf.Clamp01(g) * 255f);
                    px[y * AtlasSize + x] = new Color32(bg, bg, bg,
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));
                }
            }
            return px;
        }

        static float Smooth(float a, float b, float x)
        {
            // Reversed edges (a greater than b) also work and give a falling ramp, as the dot
            // uses. Equal edges would divide by zero.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
    }
}
