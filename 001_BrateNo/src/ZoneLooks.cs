using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    /// <summary>
    /// Drawing for looping status-zone effects. Everything is re-drawn from scratch each frame after the
    /// update in Unity's execution order, so nothing hangs around as scene clutter when a zone ends or a
    /// map unloads.
    ///
    /// Ground shapes go through one shared mesh and air shapes (sprites, shafts, wisps) through another,
    /// both on the unlit "Sprites/Default" shader with a generated texture sheet. The reused lists keep
    /// steady-state drawing free of allocations.
    ///
    /// While the camera's line of sight to the player crosses an effect, ClearView tells the zone how far
    /// to thin its art near that line.
    ///
    /// Every active zone gets SubmitLooks(t) once a frame and calls the drawing members from there.
    /// </summary>
    public static class ZoneLooks
    {
        public const int PuffA = 0;
        public const int PuffB = 1;
        public const int Dot = 2;
        public const int Star = 3;
        public const int Ring = 4;
        public const int Caustic = 5;
        public const int Stroke = 6;
        public const int White = 7;

        // A 4x2 board of 128px cells: grey in RGB (so a vertex colour carries the tint), the shape in alpha.
        private const int Cell = 128;
        private const int Columns = 4;
        private const int Rows = 2;
        // Angular steps around every disc.
        private const int Spokes = 40;
        private const int MaxSprites = 900;
        private const int MaxWisps = 120;
        private const int WispPoints = 8;

        public static readonly Color SteamPuff = new Color(0.92f, 0.95f, 1f, 0.5f);
        public static readonly Color SteamWisp = new Color(0.95f, 0.97f, 1f);
        public static readonly Color Splash = new Color(0.75f, 0.9f, 1f, 0.8f);
        public static readonly Color Ripple = new Color(0.88f, 0.96f, 1f);
        public static readonly Color Light = new Color(1f, 0.94f, 0.72f);
        public static readonly Color Mote = new Color(1f, 0.95f, 0.72f, 0.9f);
        public static readonly float[] HazeAt = { 0f, 0.4f, 0.65f, 0.82f, 0.93f, 1f };
        public static readonly Color[] HazeCols =
        {
            new Color(0.8f, 0.86f, 0.95f, 0.24f), new Color(0.8f, 0.86f, 0.95f, 0.21f),
            new Color(0.8f, 0.86f, 0.95f, 0.15f), new Color(0.8f, 0.86f, 0.95f, 0.08f),
            new Color(0.8f, 0.86f, 0.95f, 0.03f), new Color(0.8f, 0.86f, 0.95f, 0f),
        };

        // The pool: clear liquid edge to edge, a bright rim near its border, fading out just past it.
        public static readonly float[] PoolAt = { 0f, 0.5f, 0.8f, 0.9f, 0.945f, 0.975f, 1f };
        public static readonly Color[] PoolCols =
        {
            new Color(0.42f, 0.68f, 1f, 0.36f), new Color(0.45f, 0.7f, 1f, 0.36f),
            new Color(0.55f, 0.78f, 1f, 0.4f), new Color(0.72f, 0.87f, 1f, 0.46f),
            new Color(1f, 0.95f, 0.75f, 0.8f), new Color(0.78f, 0.9f, 1f, 0.3f),
            new Color(0.78f, 0.9f, 1f, 0f),
        };

        public static readonly float[] GlintAt = { 0f, 0.6f, 0.86f, 0.92f };
        public static readonly Color[] GlintBlue = { new Color(0.85f, 0.95f, 1f, 0.5f), new Color(0.85f, 0.95f, 1f, 0.5f), new Color(0.85f, 0.95f, 1f, 0.3f), new Color(0.85f, 0.95f, 1f, 0f) };
        public static readonly Color[] GlintGold = { new Color(1f, 0.92f, 0.6f, 0.32f), new Color(1f, 0.92f, 0.6f, 0.32f), new Color(1f, 0.92f, 0.6f, 0.18f), new Color(1f, 0.92f, 0.6f, 0f) };

        /// <summary>
        /// One draw-call's worth of geometry. The mesh is rebuilt (not allocated) each frame from reused
        /// lists.
        /// </summary>
        private sealed class Batch
        {
            private Mesh mesh;
            public readonly List<Vector3> Verts = new List<Vector3>(8192);
            public readonly List<Vector2> Uvs = new List<Vector2>(8192);
            public readonly List<Color32> Colors = new List<Color32>(8192);
            public readonly List<int> Tris = new List<int>(16384);

            public void Clear()
            {
                Verts.Clear();
                Uvs.Clear();
                Colors.Clear();
                Tris.Clear();
            }

            public void Draw(Material mat, int layer)
            {
                // With no vertices nothing is submitted, so the old mesh contents simply don't
                // show this frame.
                if (Verts.Count == 0) return;
                if (mesh == null)
                {
                    // 32-bit indices because the ground batch has no cap. A few hundred discs of
                    // up to 40 vertices per ring pass the 65535 limit of 16-bit indices.
                    mesh = new Mesh { name = "Zone Looks", indexFormat = IndexFormat.UInt32 };
                    mesh.MarkDynamic();
                }
                mesh.Clear();
                mesh.SetVertices(Verts);
                mesh.SetUVs(0, Uvs);
                mesh.SetColors(Colors);
                // Bounds are recalculated because the vertices are already in world space under an
                // identity matrix, and stale bounds would cull the mesh wrongly.
                mesh.SetTriangles(Tris, 0, true);
                // Queued for this frame only, with no shadows cast or received. The mesh has to be
                // resubmitted every frame to stay visible.
                Graphics.DrawMesh(mesh, Matrix4x4.identity, mat, layer, null, 0, null, false, false);
            }
        }

        private static readonly Batch ground = new Batch();
        private static readonly Batch air = new Batch();
        private static readonly List<Billboard> sprites = new List<Billboard>(MaxSprites);
        private static readonly List<Curl> curls = new List<Curl>(MaxWisps);
        private static readonly Vector3[] curlPts = new Vector3[WispPoints];
        // Unit circle per spoke, shared by every blob this frame.
        private static readonly float[] cos = new float[Spokes], sin = new float[Spokes];
        // Shaft geometry: rows bottom to top and how bright each row is.
        private static readonly float[] ShaftRows = { 0f, 0.25f, 1f };
        private static readonly float[] ShaftGlow = { 0.55f, 1f, 0f };
        // Stops reused by Band: 3 of them.
        private static readonly float[] bandAt = new float[3];
        private static readonly Color[] bandCols = new Color[3];

        private static Driver driver;
        private static Material groundMat;
        private static Material airMat;
        private static Texture2D atlas;
        private static Vector3 viewFrom;
        private static Vector3 viewTo;
        private static bool viewSet;

        static ZoneLooks()
        {
            for (int i = 0; i < Spokes; i++)
            {
                // The same angles Disc computes per spoke, so the cached cos/sin line up with its
                // noise angle.
                float a = i * Mathf.PI * 2f / Spokes;
                cos[i] = Mathf.Cos(a);
                sin[i] = Mathf.Sin(a);
            }
        }

        /// <summary>
        /// Clears statics at play start, so entering play mode without a domain reload doesn't keep
        /// destroyed objects or last session's lists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            sprites.Clear();
            curls.Clear();
            ground.Clear();
            air.Clear();
            driver = null;
            airMat = null;
            groundMat = null;
            atlas = null;
            viewSet = false;
        }

        /// <summary>
        /// Create the persistent driver once; does nothing outside play mode.
        /// </summary>
        public static void Ready()
        {
            // Builds the driver at most once, and never in edit mode. DontDestroyOnLoad keeps it
            // across scene loads.
            if (driver != null || !Application.isPlaying) return;
            GameObject go = new GameObject("Zone Looks (persistent)") { hideFlags = HideFlags.HideInHierarchy };
            Object.DontDestroyOnLoad(go);
            driver = go.AddComponent<Driver>();
        }

        /// <summary>
        /// 1.0 away from the camera's line of sight to the player; near it, down to 0.12. Multiply a
        /// submitting zone's alpha by this when drawing translucent art (fog, foam) that must not bury
        /// the player.
        /// </summary>
        public static float ClearView(Vector3 p, float size)
        {
            if (!viewSet) return 1f;
            Vector3 ad = viewTo - viewFrom;
            // cp is where p projects onto the camera-to-player segment: 0 at the camera, 1 at the
            // player. The 1.02 cutoff also thins art slightly behind the player, and anything
            // behind the camera stays untouched. The Max guard keeps a camera sitting on the aim
            // point from dividing by zero.
            float cp = Vector3.Dot(p - viewFrom, ad) / Mathf.Max(0.0001f, ad.sqrMagnitude);
            if (cp <= 0f || cp >= 1.02f) return 1f;
            float d = (viewFrom + ad * cp - p).magnitude;
            // Worked example for size 2: reach = 1.7. Art within 0.595 of the sight line gets the
            // full 0.12, art beyond 0.595 + 1.36 = 1.955 gets 1.0, and in between it eases along a
            // smoothstep.
            float reach = size * 0.5f + 0.7f;
            float s = Mathf.Clamp01((d - reach * 0.35f) / (reach * 0.8f));
            return Mathf.Lerp(0.12f, 1f, s * s * (3f - 2f * s));
        }

        /// <summary>
        /// A horizontal noise-shaped blob about a centre: at[i] is a ring's fraction of radius, cols[i]
        /// its colour, shape phases the noise and wobble scales it. Vertex heights follow the ground ring.
        /// </summary>
        public static void Disc(GroundRing g, Vector3 c, float radius, float lift, float[] at, Color[] cols, float alpha, float shape, float wobble, int cell = White, float spin = 0f, float zoom = 1f)
        {
            if (alpha <= 0.005f || radius <= 0.01f) return;
            Batch b = ground;
            int c0 = b.Verts.Count;
            int n = at.Length;
            // A first stop at 0 adds one centre vertex and fills the middle. Otherwise the disc is
            // an annulus with a hole. The stops must rise and cols must be at least as long as at.
            bool inner = at[0] <= 0f;
            if (inner)
            {
                b.Verts.Add(new Vector3(c.x, g.Height(0, 0) + lift, c.z));
                b.Uvs.Add(CellUv(cell, 0.5f, 0.5f));
                b.Colors.Add(Fade(cols[0], alpha));
            }
            int ring1 = b.Verts.Count;
            for (int i = inner ? 1 : 0; i < n; i++)
                for (int a = 0; a < Spokes; a++)
                {
                    float ang = a * Mathf.PI * 2f / Spokes;
                    // Shape detail over the angle: three incommensurate rates so even a near-disc reads
                    // as a cloud; wobble 0 keeps a perfect circle.
                    float bump = 1f + wobble * (0.5f * Mathf.Sin(3 * ang + shape) + 0.3f * Mathf.Sin(5 * ang - shape * 1.3f + 1.7f) + 0.2f * Mathf.Sin(8 * ang + shape * 0.7f + 4.1f));
                    // Each ring's radius is its stop times the radius, scaled by the bump. Wobble
                    // must stay below 1 or the bump can go negative and fold the shape.
                    float r = at[i] * radius * bump;
                    float x = c.x + cos[a] * r, z = c.z + sin[a] * r;
                    // Rescales this disc's spoke index onto the ground ring's own spoke count
                    // before sampling height at radius r.
                    b.Verts.Add(new Vector3(x, g.Height(a * g.Spokes / (float)Spokes, r) + lift, z));
                    // The white cell samples its centre; any other cell maps its shape radially, turned
                    // by spin and scaled by zoom.
                    float cr = Mathf.Min(1f, at[i] * bump / zoom) * 0.5f;
                    b.Uvs.Add(cell == White ? CellUv(cell, 0.5f, 0.5f) : CellUv(cell, 0.5f + cr * Mathf.Cos(ang + spin), 0.5f + cr * Mathf.Sin(ang + spin)));
                    b.Colors.Add(Fade(cols[i], alpha));
                }
            int nR = inner ? n - 1 : n;
            if (inner)
                for (int a = 0; a < Spokes; a++)
                {
                    b.Tris.Add(c0);
                    // Centre, next, current: this winding must match the ring quads below, or half
                    // the disc faces away.
                    b.Tris.Add(ring1 + (a + 1) % Spokes);
                    b.Tris.Add(ring1 + a);
                }
            for (int i = 0; i < nR - 1; i++)
                for (int a = 0; a < Spokes; a++)
                {
                    // The modulo wraps the last spoke back to the first so each ring closes.
                    int lo = ring1 + i * Spokes + a, lo1 = ring1 + i * Spokes + (a + 1) % Spokes;
                    int hi = lo + Spokes, hi1 = lo1 + Spokes;
                    b.Tris.Add(lo); b.Tris.Add(lo1); b.Tris.Add(hi1);
                    b.Tris.Add(lo); b.Tris.Add(hi1); b.Tris.Add(hi);
                }
        }

        /// <summary>A ring annulus hugged to the ground around a point.</summary>
        public static void Band(GroundRing g, Vector3 c, float radius, float width, float lift, Color color, float alpha)
        {
            // A band no wider than half its radius would push the inner stop to zero or below, so
            // it draws nothing.
            if (radius <= width * 0.5f) return;
            bandAt[0] = (radius - width) / radius;
            bandAt[1] = 1f;
            bandAt[2] = (radius + width * 0.3f) / radius;
            // Keeps the inner ring strictly above zero so Disc never takes its filled-centre path,
            // and a wide band stays an annulus. Example: radius 2, width 0.4 gives stops 0.8, 1.0,
            // 1.06, with transparent inner and outer edges.
            bandAt[0] = Mathf.Max(0.001f, bandAt[0]);
            bandCols[0] = new Color(color.r, color.g, color.b, 0f);
            bandCols[1] = color;
            bandCols[2] = bandCols[0];
            Disc(g, c, radius, lift, bandAt, bandCols, alpha, 0f, 0f, White, 0f, 1f);
        }

        /// <summary>A textured square hovering an explicit height above each corner's sampled ground.</summary>
        public static void Flat(GroundRing g, float x, float z, float size, float lift, Color color, float alpha, int cell)
        {
            if (alpha <= 0.005f) return;
            Batch b = ground;
            float h = size * 0.5f;
            int c0 = b.Verts.Count;
            b.Verts.Add(new Vector3(x - h, g.At(x - h, z - h) + lift, z - h));
            b.Verts.Add(new Vector3(x - h, g.At(x - h, z + h) + lift, z + h));
            b.Verts.Add(new Vector3(x + h, g.At(x + h, z + h) + lift, z + h));
            b.Verts.Add(new Vector3(x + h, g.At(x + h, z - h) + lift, z - h));
            b.Uvs.Add(CellUv(cell, 0f, 0f));
            b.Uvs.Add(CellUv(cell, 0f, 1f));
            b.Uvs.Add(CellUv(cell, 1f, 1f));
            b.Uvs.Add(CellUv(cell, 1f, 0f));
            Color32 c32 = Fade(color, alpha);
            for (int i = 0; i < 4; i++) b.Colors.Add(c32);
            b.Tris.Add(c0); b.Tris.Add(c0 + 1); b.Tris.Add(c0 + 2);
            b.Tris.Add(c0); b.Tris.Add(c0 + 2); b.Tris.Add(c0 + 3);
        }

        /// <summary>An unlit sprite, alpha-blended over the scene, drawn in the air pass.</summary>
        public static void Sprite(Vector3 at, float size, Color color, float alpha, float spin, int cell)
        {
            // Once the cap is reached, further sprites and shafts this frame are silently dropped.
            if (alpha <= 0.005f || sprites.Count >= MaxSprites) return;
            sprites.Add(new Billboard { At = at, Size = size, Spin = spin, Color = Fade(color, alpha), Cell = cell });
        }

        /// <summary>
        /// An upright shaft standing on foot, spread along the camera's horizontal side axis, brightest
        /// a little above its base and fading out toward its top.
        /// </summary>
        public static void Shaft(Vector3 foot, float height, float width, Color color, float alpha)
        {
            if (alpha <= 0.005f || sprites.Count >= MaxSprites) return;
            sprites.Add(new Billboard { At = foot, Size = width, Height = height, Color = Fade(color, alpha), Cell = Stroke, Upright = true });
        }

        /// <summary>
        /// A vertical, swaying streak curling up through the air (fog tendrils, splash spires), drawn in
        /// the air pass. Points sway sideways along the screen and the width runs from width0 to width1;
        /// the last point reaches height above the anchor.
        /// </summary>
        public static void Wisp(Vector3 at, float height, float width0, float width1, float phase, Color color, float alpha)
        {
            // Once MaxWisps is reached, extra wisps this frame are silently dropped.
            if (alpha <= 0.005f || curls.Count >= MaxWisps) return;
            curls.Add(new Curl { At = at, Height = height, Width0 = width0, Width1 = width1, Phase = phase, Color = Fade(color, alpha) });
        }

        // MARK: Geometry kit

        private static Color32 Fade(Color c, float alpha)
        {
            // Alpha is clamped, so an alpha factor above 1 can't overflow the byte conversion.
            c.a = Mathf.Clamp01(c.a * alpha);
            return c;
        }

        /// <summary>UV for a position inside a grid cell (0-1 across it) on the 512x256 atlas.</summary>
        private static Vector2 CellUv(int cell, float u, float v)
        {
            float x = (cell % Columns) * Cell, y = (cell / Columns) * Cell;
            // Insets the 0-1 cell range onto texel centres 0.5 to 127.5, so bilinear filtering
            // never blends in a neighbouring cell. The 512 and 256 must equal Columns*Cell and
            // Rows*Cell. Example: cell 5 starts at x 128, y 128.
            return new Vector2((x + 0.5f + u * (Cell - 1)) / 512f, (y + 0.5f + v * (Cell - 1)) / 256f);
        }

        private static void BuildAir(Transform view, float t)
        {
            // Expand in the view plane.
            Vector3 right = view.right, up = view.up, fwd = view.forward;
            Vector3 side = new Vector3(right.x, 0f, right.z);
            // When the camera looks straight down its right vector has almost no horizontal part,
            // so shafts fall back to world X.
            side = side.sqrMagnitude > 1e-4f ? side.normalized : Vector3.right;
            Batch b = air;
            // Uprights go in first, then quads, then wisps. Within one mesh, triangle order is
            // blend order, so sprites and wisps draw over shafts.
            foreach (Billboard s in sprites)
                if (s.Upright) Upright(b, s, side);
            foreach (Billboard s in sprites)
                if (!s.Upright) Quad(b, s, right, up);
            foreach (Curl w in curls) Curve(b, w, right, fwd, t);
        }

        private static void Quad(Batch b, Billboard s, Vector3 right, Vector3 up)
        {
            float cos = Mathf.Cos(s.Spin), sin = Mathf.Sin(s.Spin);
            float h = s.Size * 0.5f;
            Vector3 ux = (right * cos + up * sin) * h;
            Vector3 uy = (up * cos - right * sin) * h;
            int c0 = b.Verts.Count;
            b.Verts.Add(s.At - ux - uy);
            b.Verts.Add(s.At - ux + uy);
            b.Verts.Add(s.At + ux + uy);
            b.Verts.Add(s.At + ux - uy);
            b.Uvs.Add(CellUv(s.Cell, 0f, 0f));
            b.Uvs.Add(CellUv(s.Cell, 0f, 1f));
            b.Uvs.Add(CellUv(s.Cell, 1f, 1f));
            b.Uvs.Add(CellUv(s.Cell, 1f, 0f));
            for (int i = 0; i < 4; i++) b.Colors.Add(s.Color);
            b.Tris.Add(c0); b.Tris.Add(c0 + 1); b.Tris.Add(c0 + 2);
            b.Tris.Add(c0); b.Tris.Add(c0 + 2); b.Tris.Add(c0 + 3);
        }

        private static void Upright(Batch b, Billboard s, Vector3 side)
        {
            Vector3 half = side * (s.Size * 0.5f);
            int c0 = b.Verts.Count;
            for (int row = 0; row < 3; row++)
            {
                // Each row spans the shaft's width at its height, dimmed by that row's glow.
                Vector3 o = s.At + Vector3.up * (s.Height * ShaftRows[row]);
                b.Verts.Add(o - half);
                b.Verts.Add(o + half);
                b.Uvs.Add(CellUv(Stroke, 0f, ShaftRows[row]));
                b.Uvs.Add(CellUv(Stroke, 1f, ShaftRows[row]));
                Color32 base32 = s.Color;
                // Scales the already-faded byte alpha. For example, row 0 at glow 0.55 turns alpha
                // 200 into 110.
                base32.a = (byte)Mathf.RoundToInt(base32.a * ShaftGlow[row]);
                b.Colors.Add(base32);
                b.Colors.Add(base32);
            }
            for (int quad = 0; quad < 2; quad++)
            {
                int i = c0 + quad * 2;
                b.Tris.Add(i); b.Tris.Add(i + 2); b.Tris.Add(i + 3);
                b.Tris.Add(i); b.Tris.Add(i + 3); b.Tris.Add(i + 1);
            }
        }

        private static void Curve(Batch b, Curl l, Vector3 right, Vector3 forward, float t)
        {
            // Sideways sway travelling up the streak, growing toward the top.
            for (int i = 0; i < WispPoints; i++)
            {
                float f = i / (float)(WispPoints - 1);
                // The phase falls with time, so the sway wave climbs the streak. Amplitude grows
                // from 0.05 at the base to 0.17 at the top.
                float sway = Mathf.Sin((f * 1.1f - t * 0.9f) * Mathf.PI * 2f + l.Phase) * (0.05f + 0.12f * f);
                curlPts[i] = l.At + Vector3.up * (l.Height * f) + right * sway;
            }
            int c0 = b.Verts.Count;
            for (int i = 0; i < WispPoints; i++)
            {
                float f = i / (float)(WispPoints - 1);
                // Across the ribbon, from the neighbouring points on both sides.
                Vector3 across = Vector3.Cross(curlPts[Mathf.Min(i + 1, WispPoints - 1)] - curlPts[Mathf.Max(i - 1, 0)], forward);
                float half = Mathf.Lerp(l.Width0, l.Width1, f) * 0.5f;
                // If the streak runs along the view direction the cross product vanishes, so the
                // camera's right is used instead.
                across = across.sqrMagnitude > 1e-8f ? across.normalized * half : right * half;
                // Faded out at both tips, strongest mid-height.
                Color32 c32 = l.Color;
                // sin(pi*f)^0.7 is 0 at f = 0 and f = 1 and 1 at mid-height. The power below 1
                // widens the bright middle.
                c32.a = (byte)Mathf.RoundToInt(c32.a * Mathf.Pow(Mathf.Sin(Mathf.PI * f), 0.7f));
                b.Verts.Add(curlPts[i] - across);
                b.Verts.Add(curlPts[i] + across);
                b.Uvs.Add(CellUv(Stroke, 0f, f));
                b.Uvs.Add(CellUv(Stroke, 1f, f));
                b.Colors.Add(c32);
                b.Colors.Add(c32);
                if (i > 0)
                {
                    // Joins the previous point's pair (v, v+1) to this one's (v+2, v+3).
                    int v = c0 + (i - 1) * 2;
                    b.Tris.Add(v); b.Tris.Add(v + 1); b.Tris.Add(v + 3);
                    b.Tris.Add(v); b.Tris.Add(v + 3); b.Tris.Add(v + 2);
                }
            }
        }

        private struct Billboard
        {
            public Vector3 At;
            public float Size;
            public float Spin;
            public float Height;   // shafts only: how far above At the shaft reaches
            public Color32 Color;
            public int Cell;
            public bool Upright;
        }

        private struct Curl
        {
            public Vector3 At;
            public float Height;
            public float Width0;
            public float Width1;
            public float Phase;
            public Color32 Color;
        }

        /// <summary>
        /// A very late execution order makes this LateUpdate run after other LateUpdates have moved
        /// zones and the camera this frame.
        /// </summary>
        [DefaultExecutionOrder(32000)]
        private sealed class Driver : MonoBehaviour
        {
            private void LateUpdate()
            {
                ground.Clear();
                air.Clear();
                sprites.Clear();
                curls.Clear();
                List<StatusZone> zones = StatusZone.Active;
                // Returns after clearing, so no zones means nothing is drawn and no materials or
                // atlas are built.
                if (zones.Count == 0) return;
                Camera cam = Camera.main;
                Player pp = Player.Instance;
                viewSet = cam != null && pp != null;
                if (viewSet)
                {
                    viewFrom = cam.transform.position;
                    // Aims a little above the player's position instead of at the feet.
                    viewTo = pp.Position + Vector3.up * 0.3f;
                }
                float t = Time.time;
                for (int i = 0; i < zones.Count; i++)
                    if (zones[i] != null)
                        zones[i].SubmitLooks(t);
                // Without a main camera, submitted sprites and wisps are dropped for the frame,
                // but ground art still draws.
                if (cam != null) BuildAir(cam.transform, t);
                ground.Draw(GroundMat, 0);
                // The air pass goes to layer 31 and the ground pass to layer 0. Camera culling
                // masks decide which cameras see each.
                air.Draw(AirMat, 31);
            }
        }

        // MARK: Materials

        private static Material GroundMat
        {
            get
            {
                // Built lazily on first draw, and rebuilt if the material is destroyed.
                return groundMat != null ? groundMat : (groundMat = MakeMat("Zone Looks (ground)", 2990));
            }
        }

        private static Material AirMat
        {
            get
            {
                return airMat != null ? airMat : (airMat = MakeMat("Zone Looks (air)", 3001));
            }
        }

        private static Material MakeMat(string name, int queue)
        {
            Shader s = Shader.Find("Sprites/Default");
            // If the sprite shader isn't in the build, this falls back to a plain unlit material.
            Material m = s != null ? new Material(s) : new Material(Prims.UnlitMat(Color.white));
            m.name = name;
            m.mainTexture = Atlas;
            // Ground art draws just before the transparent queue, air art just after it.
            m.renderQueue = queue;
            return m;
        }

        private static Texture2D Atlas
        {
            get
            {
                if (atlas != null) return atlas;
                atlas = new Texture2D(Columns * Cell, Rows * Cell, TextureFormat.RGBA32, false)
                {
                    name = "Zone Looks",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                atlas.SetPixels32(Paint());
                // No mip update. The second argument drops the CPU copy, so the atlas can't be
                // read or repainted afterwards.
                atlas.Apply(false, true);
                return atlas;
            }
        }

        /// <summary>
        /// The art board. Alpha is the shape; RGB is grey so tinting is just the vertex colour.
        /// </summary>
        internal static Color32[] Paint()
        {
            int W = Columns * Cell, H = Rows * Cell;
            Color32[] px = new Color32[W * H];
            const int N = 6;
            Vector2[] pts = new Vector2[N * N];
            for (int cy = 0; cy < N; cy++)
                for (int cx = 0; cx < N; cx++)
                {
                    // Seeds one feature point per square of a 6x6 grid over -1..1, giving the
                    // caustic cells an even spread.
                    float seed = cy * N + cx;
                    pts[cy * N + cx] = new Vector2(
                        -1f + (cx + 0.15f + 0.7f * StinkFx.Hash(seed * 1.7f + 3f)) * 2 / N,
                        -1f + (cy + 0.15f + 0.7f * StinkFx.Hash(seed * 2.3f + 9f)) * 2 / N);
                }
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int cell = (x / Cell) + (y / Cell) * Columns;
                    // u and v run from -1 to 1 across each cell, sampled at pixel centres.
                    float u = ((x % Cell + 0.5f) / Cell) * 2 - 1, v = ((y % Cell + 0.5f) / Cell) * 2 - 1;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float a; float b = 1f;
                    switch (cell)
                    {
                        case PuffA: case PuffB: // gaseous masses: lobes, soft noise, brighter toward the top
                        {
                            float lobes = cell == PuffA ? 0f : 4.7f, env = 0f;
                            for (int i = 0; i < 6; i++)
                            {
                                float ang = i * 1.047f + lobes;
                                float lx = Mathf.Cos(ang) * 0.34f, ly = Mathf.Sin(ang) * 0.28f - 0.04f;
                                float lr = 0.4f + 0.14f * StinkFx.Hash(i + lobes);
                                env = Mathf.Max(env, 1 - Mathf.Sqrt((u - lx) * (u - lx) + (v - ly) * (v - ly)) / lr);
                            }
                            env = Mathf.Max(env, 1 - r / 0.6f);
                            float n = Mathf.PerlinNoise(u * 2.6f + lobes + 10f, v * 2.6f + 20f);
                            // Noise shifts the lobe envelope by up to ±0.15 before the soft
                            // threshold, which roughens the outline.
                            a = Smooth(0, 0.55f, env + (n - 0.5f) * 0.3f) * (0.8f + 0.2f * n);
                            // Brightness rises from 0.7 toward the top of the cell, and RGB
                            // carries it as grey.
                            b = Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(v * 0.6f + 0.6f));
                            break;
                        }
                        case Dot: // soft round dot
                            a = Mathf.Pow(Mathf.Clamp01(1 - r), 2);
                            break;
                        case Star: // soft core with two glints crossing it
                        {
                            float core = Mathf.Pow(Mathf.Clamp01(1 - r / 0.4f), 2);
                            float glint = Mathf.Exp(-Mathf.Abs(u) * 16f) * Mathf.Clamp01(1 - Mathf.Abs(v))
                                        + Mathf.Exp(-Mathf.Abs(v) * 16f) * Mathf.Clamp01(1 - Mathf.Abs(u));
                            a = Mathf.Clamp01(core + glint);
                            break;
                        }
                        case Ring: // thin ring with a faint fill inside
                        {
                            float ring = (r - 0.78f) / 0.07f;
                            a = Mathf.Exp(-ring * ring) + (r < 0.78f ? 0.12f * (r / 0.78f) * (r / 0.78f) : 0f);
                            break;
                        }
                        case Caustic: // intertwined cells outlined by the F2-F1 distance ridge
                        {
                            // A start of 9 exceeds any distance inside the -1..1 square, whose
                            // longest is about 2.83.
                            float d1 = 9, d2 = 9;
                            Vector2 p = new Vector2(u, v);
                            foreach (Vector2 q in pts)
                            {
                                float dd = (p - q).magnitude;
                                if (dd < d1) { d2 = d1; d1 = dd; }
                                else if (dd < d2) d2 = dd;
                            }
                            // Smooth with a > b runs in reverse: it is 1 where F2-F1 is below
                            // 0.01, so the ridges are opaque. The r term fades the pattern out
                            // near the cell's edge circle.
                            a = Smooth(0.09f, 0.01f, d2 - d1) * Smooth(1f, 0.88f, r);
                            break;
                        }
                        case Stroke: // bright vertical streak fading toward its sides
                            a = Mathf.Pow(Mathf.Clamp01(1 - Mathf.Abs(u)), 1.5f);
                            break;
                        default:
                            a = 1f;
                            break;
                    }
                    byte g = (byte)Mathf.RoundToInt(Mathf.Clamp01(b) * 255f);
                    px[y * W + x] = new Color32(g, g, g, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));
                }
            return px;
        }

        private static float Smooth(float a, float b, float x)
        {
            // a and b must differ, or this divides by zero.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
    }
}
