/*
 * Builds and caches the flat aura meshes and alpha textures. Each shape method fills a fresh
 * Strokes builder with ground-plane strips and fans, then builds one Mesh from it. The mesh is
 * stored in a dictionary keyed by the shape's parameter, or in a single static field when the
 * shape takes none. Textures come from Paint, and Radial adapts a distance-based falloff to it.
 * Every getter returns its cached object while it is still alive, and the two reset hooks empty
 * all caches before a play session so the next request rebuilds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Procedural meshes and textures for the aura effects, each built once
    /// and cached.
    /// </summary>
    public static class AuraShapes
    {
        /// <summary>
        /// Glow multiplies the sample distance by this, so its bright rim lands at 1/1.15, about
        /// 0.87 of the texture radius, and the rest of the disc holds the falloff.
        /// </summary>
        public const float GlowReach = 1.15f;
        private static Texture2D glow, ripple, streaks, pillar;
        /// <summary>
        /// Longest strip step used by Taper and Circle, 0.05 units. Glow also uses it as its outer
        /// falloff width, and Pillar as the height of its bottom fade-in.
        /// </summary>
        private const float MaxStep = 0.05f;
        /// <summary>
        /// RuneRadius is the centre radius of the rune, stalk and honeycomb bands; RuneSize scales
        /// one unit of glyph space into mesh units.
        /// </summary>
        private const float RuneRadius = 0.93f, RuneSize = 0.10f;
        private static Mesh wall;
        private static Mesh halo, plate;
        /// <summary>
        /// Keyed by the level after clamping, so at most eight band meshes exist.
        /// </summary>
        private static readonly Dictionary<int, Mesh> hazardBands =
            new Dictionary<int, Mesh>();

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, including when play mode starts
        /// without a domain reload, so meshes from an earlier session are not handed out again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetQuarantine()
        {
            hazardBands.Clear();
            biohazard = null;
        }

        /// <summary>Two rings with a band of slanted strokes between them,
        /// more strokes at higher levels.</summary>
        public static Mesh HazardBand(int level)
        {
            // Levels outside 1..8 share the nearest end's mesh, which gives 32 to 60 strokes.
            level = Mathf.Clamp(level, 1, 8);
            Mesh mesh;
            // Destroyed Unity objects compare equal to null, so a cached mesh that was destroyed
            // is rebuilt and its entry replaced.
            if (hazardBands.TryGetValue(level, out mesh) && mesh != null)
                return mesh;
            Strokes s = new Strokes();
            // Circle raises the 96 segments to ceil(2π·0.985/0.05) = 124 so no step is longer than
            // MaxStep; the inner ring gets 109.
            s.Circle(0.985f, 0.0144f, 96);
            s.Circle(0.865f, 0.0144f, 96);
            // Worked for level 3: 40 strokes, pitch 2π/40 ≈ 0.157 rad, latch ≈ 0.079 rad, stroke
            // width 2π·0.93/40·0.42 ≈ 0.061.
            int boxes = 28 + 4 * level;
            float pitch = 2f * Mathf.PI / boxes;
            float latch = pitch * 0.5f;
            float stroke = 2f * Mathf.PI * RuneRadius / boxes * 0.42f;
            for (int i = 0; i < boxes; i++)
            {
                float turn = i * pitch;
                // Each stroke starts on the inner ring radius 0.875 at its own angle and ends at
                // radius 0.975 half a pitch further round, which gives the slant.
                s.Taper(
                    new Vector2(Mathf.Cos(turn), Mathf.Sin(turn)) * 0.875f,
                    new Vector2(Mathf.Cos(turn + latch), Mathf.Sin(turn + latch))
                        * 0.975f,
                    stroke, stroke, 1f, 1f);
            }
            mesh = s.Build("Aura Hazard Band " + level);
            hazardBands[level] = mesh;
            return mesh;
        }

        private static Mesh biohazard;

        /// <summary>Three arced blades around a ring and a central dot.</summary>
        public static Mesh Biohazard()
        {
            if (biohazard != null)
                return biohazard;
            Strokes s = new Strokes();
            for (int blade = 0; blade < 3; blade++)
            {
                // Blade axes sit at 90°, 210° and 330°, evenly spaced.
                float a0 = (90f + 120f * blade) * Mathf.Deg2Rad;
                Vector2 axis = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
                // The outer arc's circle is centred 0.30 along the axis with radius 0.30, so it
                // passes through the origin; skipping 35° either side of the axis leaves a 70° gap
                // facing outward.
                Arc(s, axis * 0.30f, 0.30f, a0 + 35f * Mathf.Deg2Rad,
                    a0 + 360f * Mathf.Deg2Rad - 35f * Mathf.Deg2Rad, 0.045f, 22);
                // The inner arc sits slightly further out with a smaller radius and a wider 110°
                // outward gap, forming the inner edge of the blade.
                Arc(s, axis * 0.375f, 0.216f, a0 + 55f * Mathf.Deg2Rad,
                    a0 + 360f * Mathf.Deg2Rad - 55f * Mathf.Deg2Rad, 0.036f, 16);
            }
            s.Circle(0.18f, 0.036f, 40);
            Vector2[] dot = new Vector2[12];
            for (int i = 0; i < dot.Length; i++)
            {
                float a = i * Mathf.PI * 2f / dot.Length;
                dot[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.065f;
            }
            // Solid centre dot of radius 0.065, made as a 12-sided fan at full alpha.
            s.Fan(Vector2.zero, dot, 1f);
            biohazard = s.Build("Biohazard");
            return biohazard;
        }

        /// <summary>
        /// Approximates an arc with straight Line segments between points on the circle. Line's end
        /// padding makes neighbouring segments overlap at each joint.
        /// </summary>
        private static void Arc(Strokes b, Vector2 c, float r, float from,
            float to, float width, int segments)
        {
            Vector2 a = c + new Vector2(Mathf.Cos(from), Mathf.Sin(from)) * r;
            for (int i = 1; i <= segments; i++)
            {
                // The angle is interpolated linearly, so the arc runs from `from` toward `to` in
                // whichever direction their difference gives.
                float angle = Mathf.Lerp(from, to, (float)i / segments);
                Vector2 next = c + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
                b.Line(a, next, width);
                a = next;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            runes.Clear();
            stars.Clear();
            rays.Clear();
            combBands.Clear();
            combs.Clear();
            plate = null;
            halo = null;
            wall = null;
            pillar = null;
            streaks = null;
            ripple = null;
            glow = null;
        }

        /// <summary>
        /// Runes, Rays and the comb caches key on their single count; stars key on a packed
        /// points/step value.
        /// </summary>
        private readonly static Dictionary<int, Mesh> runes = new Dictionary<int, Mesh>();
        private readonly static Dictionary<int, Mesh> stars = new Dictionary<int, Mesh>();
        private readonly static Dictionary<int, Mesh> rays = new Dictionary<int, Mesh>();
        private readonly static Dictionary<int, Mesh> combBands = new Dictionary<int, Mesh>();
        private readonly static Dictionary<int, Mesh> combs = new Dictionary<int, Mesh>();

        // Stroke pairs for six glyphs in a unit box: x runs along the band,
        // y points outward.
        private static readonly Vector2[][] Glyphs = new Vector2[][]
        {
            new[] { V(0f,-.5f), V(0f,.5f), V(-.30f,.18f), V(.30f,.18f) },
            new[] { V(0f,-.5f), V(0f,.5f), V(0f,.05f), V(-.32f,.45f),
                    V(0f,.05f), V(.32f,.45f) },
            new[] { V(0f,.5f), V(.34f,0f), V(.34f,0f), V(0f,-.5f), V(0f,-.5f),
                    V(-.34f,0f), V(-.34f,0f), V(0f,.5f) },
            new[] { V(0f,-.5f), V(0f,.5f), V(0f,.5f), V(-.30f,.16f),
                    V(0f,.5f), V(.30f,.16f) },
            new[] { V(-.30f,-.45f), V(-.30f,.45f), V(.30f,-.45f), V(.30f,.45f),
                    V(-.30f,.45f), V(.30f,-.45f), V(-.30f,-.45f), V(.30f,.45f) },
            new[] { V(-.24f,.5f), V(.20f,.12f), V(.20f,.12f), V(-.20f,-.12f),
                    V(-.20f,-.12f), V(.24f,-.5f) },
        };
        /// <summary>
        /// Glyph stroke width; the stalks between glyphs are 1.8 times wider.
        /// </summary>
        private const float RuneStroke = 0.018f;
        /// <summary>
        /// Places count glyphs evenly around the rune band, cycling through the six glyphs. A count
        /// of zero or less skips the loop and builds an empty mesh, which is cached all the same.
        /// </summary>
        public static Mesh Runes(int count)
        {
            Mesh cached;
            if (runes.TryGetValue(count, out cached) && cached != null)
                return cached;
            Strokes s = new Strokes();
            for (int i = 0; i < count; i++)
            {
                float angle = i * Mathf.PI * 2f / count;
                Vector2[] segments = Glyphs[i % Glyphs.Length];
                // Glyph arrays hold start/end pairs; an unpaired trailing point would be ignored
                // by the d + 1 test.
                for (int d = 0; d + 1 < segments.Length; d += 2)
                    s.Line(OnBand(angle, segments[d]), OnBand(angle, segments[d + 1]),
                        RuneStroke);
                // A stalk halfway between this glyph and the next.
                float along = angle + Mathf.PI / count;
                // The stalk runs radially from 0.93 − 0.01 = 0.92 to 0.93 + 0.01 = 0.94 with width
                // 0.0324, because OnBand scales glyph y by RuneSize.
                s.Line(OnBand(along, V(0f, -0.10f)), OnBand(along, V(0f, RuneSize)),
                    0.018f * 1.8f);
            }
            Mesh mesh = s.Build("Aura Runes " + count);
            runes[count] = mesh;
            return mesh;
        }
        /// <summary>
        /// Maps a glyph-space point onto the band: r is the outward direction and t the tangent.
        /// For example, glyph (0, 0.5) at angle 0 lands at (0.98, 0).
        /// </summary>
        private static Vector2 OnBand(float angle, Vector2 glyph)
        {
            Vector2 r = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            Vector2 t = new Vector2(-r.y, r.x);
            return r * (RuneRadius + glyph.y * RuneSize) + t * (glyph.x * RuneSize);
        }

        private static Vector2 V(float x, float y)
        {
            return new Vector2(x, y);
        }

        // A {points/step} star polygon inside two rings, from stroke segments.
        private const float StarRadius = 0.78f, StarStroke = 0.014f;
        /// <summary>
        /// The key packs points and step as points·32 + step, which stays distinct only while step
        /// is 0..31. For example, 5 points with step 2 draw a pentagram.
        /// </summary>
        public static Mesh Star(int points, int step)
        {
            int key = points * 32 + step;
            Mesh cached;
            if (stars.TryGetValue(key, out cached) && cached != null)
                return cached;
            Strokes s = new Strokes();
            s.Circle(StarRadius, StarStroke, 64);
            s.Circle(0.24f, StarStroke, 32);
            for (int i = 0; i < points; i++)
                s.Line(Corner(i, points), Corner(i + step, points), StarStroke * 1.3f);
            Mesh mesh = s.Build("Aura Star " + points + "/" + step);
            stars[key] = mesh;
            return mesh;
        }
        private static Vector2 Corner(int i, int points)
        {
            float a = i * Mathf.PI * 2f / points;
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * StarRadius;
        }

        // Alternating long/short rays, fading in from the centre and out at the tip.
        public static Mesh Rays(int count)
        {
            Mesh cached;
            if (rays.TryGetValue(count, out cached) && cached != null)
                return cached;
            Strokes s = new Strokes();
            for (int i = 0; i < count; i++)
            {
                // The half-slot offset rotates all rays half a slot off the +X axis.
                float angle = (i + 0.5f) * Mathf.PI * 2f / count;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // Even indices are long. With an odd count the last and first rays are both long
                // and sit next to each other.
                bool longRay = i % 2 == 0;
                float length = longRay ? 0.84f : 0.60f;
                float width = longRay ? 0.070f : 0.045f;
                // Inner segment fades in from alpha 0 at radius 0.12 to full at 0.36, widening
                // from a thin point.
                s.Taper(dir * 0.12f, dir * 0.36f, 0.010f, width * 0.6f, 0f, 1f);
                // Outer segment keeps widening to the full width while fading to alpha 0 at the
                // tip, 0.84 for long rays or 0.60 for short ones.
                s.Taper(dir * 0.36f, dir * length, width * 0.6f, width, 1f, 0f);
            }
            Mesh mesh = s.Build("Aura Rays " + count);
            rays[count] = mesh;
            return mesh;
        }

        // Two staggered rings of hex cells around RuneRadius, some of them filled.
        public static Mesh HoneycombBand(int count)
        {
            Mesh cached;
            if (combBands.TryGetValue(count, out cached) && cached != null)
                return cached;
            Strokes s = new Strokes();
            // Cell spacing shrinks as count grows. For count 10, pitch = 0.056.
            float pitch = 0.5f / count + 0.006f;
            float[] offset = { 0f, 0.5f };
            for (int d = 0; d < 2; d++)
            {
                // The second ring sits 1.75 pitches inward. Worked for count 10: radii 0.93 and
                // about 0.832.
                float radius = RuneRadius - d * 1.75f * pitch;
                // The number of cells fits the circumference at a spacing of √3·pitch, with at
                // least 6. For count 10, this gives 60 outer and 54 inner cells.
                int cells = Mathf.Max(6, Mathf.RoundToInt(2f * Mathf.PI * radius /
                    (Mathf.Sqrt(3f) * pitch)));
                for (int i = 0; i < cells; i++)
                {
                    // The inner ring is shifted by half a cell so its cells nest between the outer
                    // ones.
                    float theta = (i + offset[d]) * Mathf.PI * 2f / cells;
                    Vector2 centre = new Vector2(Mathf.Cos(theta), Mathf.Sin(theta))
                        * radius;
                    // Cells are oriented by their angle. A fixed index pattern fills one cell in
                    // every five positions at 0.35, so the same cells are filled on every build.
                    Cell(s, centre, pitch * 0.86f, theta, 0.0126f, 1f,
                        (i * 7 + d * 3) % 5 == 0 ? 0.35f : 0f);
                }
            }
            Mesh mesh = s.Build("Aura Honeycomb Band " + count);
            combBands[count] = mesh;
            return mesh;
        }

        // Hexes on axial coordinates filling the disc, fading toward the centre.
        public static Mesh Comb(int rings)
        {
            Mesh cached;
            if (combs.TryGetValue(rings, out cached) && cached != null)
                return cached;
            Strokes s = new Strokes();
            // Sizes cells so the outermost ring of centres fits inside StarRadius. For 3 rings:
            // 0.78/(3·√3 + 1) ≈ 0.126.
            float pitch = StarRadius / (rings * Mathf.Sqrt(3f) + 1f);
            // Axial range of a hexagonal patch: 3·rings·(rings+1) + 1 cells, for example 37 cells
            // for 3 rings.
            for (int q = -rings; q <= rings; q++)
                for (int r = Mathf.Max(-rings, -q - rings);
                    r <= Mathf.Min(rings, -q + rings); r++)
                {
                    // Axial-to-plane conversion for pointy-top hexes, which matches the π/2 turn
                    // passed to Cell.
                    Vector2 centre = new Vector2(
                        Mathf.Sqrt(3f) * pitch * (q + r * 0.5f), 1.5f * pitch * r);
                    float depth = centre.magnitude / StarRadius;
                    // A hash of the cell's axial coordinates decides the fill, so the same cells
                    // are filled on every build; cells whose hash is a multiple of four get fill
                    // 0.3.
                    uint h = (uint)((q + 17) * 73856093 ^ (r + 31) * 19349663);
                    h ^= h >> 13; h *= 1540483477u; h ^= h >> 15;
                    // Alpha rises from 0.45 at the centre to 1 at StarRadius. Mathf.Lerp clamps,
                    // so cells past that radius stay at 1.
                    Cell(s, centre, pitch * 0.88f, Mathf.PI * 0.5f, 0.0154f,
                        Mathf.Lerp(0.45f, 1f, depth), h % 4 == 0 ? 0.3f : 0f);
                }
            // Enclosing ring just outside the cell area.
            s.Circle(0.81f, StarStroke, 64);
            Mesh mesh = s.Build("Aura Comb " + rings);
            combs[rings] = mesh;
            return mesh;
        }

        // One hex cell: six side strokes, plus an optional fan fill.
        private static void Cell(Strokes b, Vector2 c, float radius, float turn,
            float width, float alpha, float fill)
        {
            // The six corners are spaced 60° apart starting at `turn`, so `turn` sets the hex's
            // orientation.
            Vector2[] ring = new Vector2[6];
            for (int s = 0; s < 6; s++)
            {
                float angle = turn + s * Mathf.PI / 3f;
                ring[s] = c + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            }
            for (int s = 0; s < 6; s++)
                b.Taper(ring[s], ring[(s + 1) % 6], width, width, alpha, alpha);
            // A zero or negative fill draws the outline only.
            if (fill <= 0f)
                return;
            // The fill alpha is scaled by the outline alpha, so faded cells also have faded fills.
            b.Fan(c, ring, fill * alpha);
        }

        /// <summary>Unit quad in the XY plane, centred on its origin, built as a
        /// 32x32 grid with UVs running 0..1 across it.</summary>
        public static Mesh Plate
        {
            get
            {
                if (plate != null)
                    return plate;
                Strokes b = new Strokes();
                // 33×33 vertices give 32×32 quads; the position is the UV shifted by −0.5 so the
                // quad is centred.
                for (int row = 0; row <= 32; row++)
                    for (int col = 0; col <= 32; col++)
                    {
                        float u = col / 32f, v = row / 32f;
                        // Uses Vertex directly rather than Ground, so this mesh lies in the XY
                        // plane while the stroke shapes lie on XZ.
                        b.Vertex(new Vector3(u - 0.5f, v - 0.5f, 0f),
                            new Vector2(u, v), 1f);
                    }
                for (int row = 0; row < 32; row++)
                    for (int col = 0; col < 32; col++)
                    {
                        // Row-major index with 33 vertices per row: i+33 is the vertex above, and
                        // i+34 is the one above and to the right.
                        int i = row * 33 + col;
                        b.Quad(i, i + 33, i + 34, i + 1);
                    }
                plate = b.Build("Aura Plate");
                return plate;
            }
        }

        /// <summary>Flat ring on the ground at radius 1, 0.24 wide.</summary>
        public static Mesh Halo
        {
            get
            {
                if (halo != null)
                    return halo;
                Strokes s = new Strokes();
                // Circle raises 48 segments to ceil(2π/0.05) = 126.
                s.Circle(1f, 0.24f, 48);
                halo = s.Build("Aura Halo");
                return halo;
            }
        }

        /// <summary>Open cylinder wall of unit radius and height: 65 columns by
        /// 4 rows, alpha peaking low and dying at the top. U wraps twice around,
        /// V is the height.</summary>
        public static Mesh Wall
        {
            get
            {
                if (wall != null)
                    return wall;
                // Row heights and their alphas pair by index: the alpha rises from 0.7 at the base
                // to a peak of 1 at 0.12, then falls to 0 at the top.
                float[] h = { 0f, 0.12f, 0.45f, 1f };
                float[] a = { 0.7f, 1f, 0.4f, 0f };
                Strokes s = new Strokes();
                for (int row = 0; row < h.Length; row++)
                    for (int col = 0; col <= 64; col++)
                    {
                        float angle = col * Mathf.PI * 2f / 64f;
                        s.Vertex(new Vector3(
                            Mathf.Cos(angle), h[row], Mathf.Sin(angle)),
                            new Vector2(2f * col / 64f, h[row]), a[row]);
                    }
                for (int row = 0; row + 1 < h.Length; row++)
                    for (int col = 0; col < 64; col++)
                    {
                        // 65 vertices per row, so i+65 is the same column one row up.
                        int i = row * 65 + col;
                        s.Quad(i, i + 65, i + 66, i + 1);
                    }
                wall = s.Build("Aura Wall");
                return wall;
            }
        }

        /// <summary>Radial glow brightening toward its rim, with a short falloff
        /// past it.</summary>
        public static Texture2D Glow
        {
            get
            {
                if (glow != null)
                    return glow;
                glow = Radial("Aura Glow", delegate(float d)
                {
                    // Worked example: at d = 0.87, u ≈ 1 and alpha is 1. At the disc edge d = 1, u
                    // = 1.15 and alpha is exp(−9), close to 0. At the centre, alpha is 0.25.
                    float u = d * GlowReach;
                    return u <= 1f ?
                        0.25f + 0.75f * u * u * u :
                        Mathf.Exp(-Sq((u - 1f) / MaxStep));
                });
                return glow;
            }
        }

        /// <summary>Soft ring just inside the rim with a faint ramp inward of it.
        /// </summary>
        public static Texture2D Ripple
        {
            get
            {
                if (ripple == null)
                    ripple = Radial("Aura Ripple", delegate(float d)
                    {
                        // A Gaussian peak at d = 0.94 with width 0.03, plus a ramp inside it
                        // rising from 0 at d = 0.55 to 0.3 at the peak. Paint clamps the combined
                        // 1.3 at the peak down to 1.
                        return Mathf.Exp(-Sq((d - 0.94f) / 0.03f)) +
                            (d < 0.94f ? 0.3f * Mathf.SmoothStep(0f, 1f,
                                (d - 0.55f) / 0.39f) : 0f);
                    });
                return ripple;
            }
        }

        /// <summary>Soft vertical streaks from fourteen seeded bands, repeating
        /// in U. Seeded, reproducible.</summary>
        public static Texture2D Streaks
        {
            get
            {
                if (streaks != null)
                    return streaks;
                // A fixed seed gives the same band layout on every build.
                System.Random rng = new System.Random(7);
                float[] centre = new float[14], spread = new float[14],
                    strength = new float[14];
                for (int i = 0; i < 14; i++)
                {
                    centre[i] = (float)rng.NextDouble();
                    spread[i] = 0.008f + 0.025f * (float)rng.NextDouble();
                    strength[i] = 0.4f + 0.6f * (float)rng.NextDouble();
                }
                streaks = Paint("Aura Streaks", 128, 4, TextureWrapMode.Repeat,
                    delegate(float u, float v)
                    {
                        float sum = 0f;
                        for (int i = 0; i < 14; i++)
                        {
                            float d = Mathf.Abs(u - centre[i]);
                            // Measures distance around the wrap, so bands near u = 0 or 1 continue
                            // across the seam to match the Repeat wrap mode.
                            d = Mathf.Min(d, 1f - d);
                            sum += strength[i] * Mathf.Exp(-Sq(d / spread[i]));
                        }
                        // V is ignored, so every row is the same and alpha stays within 0.3..1.
                        return 0.3f + 0.7f * Mathf.Clamp01(sum);
                    });
                return streaks;
            }
        }

        /// <summary>Column glow: brightest along the centre line, fading out
        /// toward the top and quickly at the bottom.</summary>
        public static Texture2D Pillar
        {
            get
            {
                if (pillar != null)
                    return pillar;
                pillar = Paint("Aura Pillar", 32, 64, TextureWrapMode.Clamp,
                    delegate(float u, float v)
                    {
                        // A tent profile across the column: c is 1 at u = 0.5 and 0 at either
                        // edge. The two power terms give a broad glow with a sharp core.
                        float c = 1f - Mathf.Abs(u * 2f - 1f);
                        return (0.6f * Mathf.Pow(c, 1.8f) + 0.4f * Mathf.Pow(c, 8f)) *
                            Mathf.Pow(1f - v, 1.4f) * Mathf.SmoothStep(0f, 1f, v / MaxStep);
                    });
                return pillar;
            }
        }

        private static float Sq(float x) { return x * x; }

        /// <summary>A unit-disc falloff, sampled over the square.</summary>
        private static Texture2D Radial(string name, System.Func<float, float> alpha)
        {
            return Paint(name, 128, 128, TextureWrapMode.Clamp,
                delegate(float u, float v)
                {
                    // Remaps the pixel centre to −1..1 on both axes. The falloff sees the distance
                    // from the centre, and corners outside the unit disc get 0.
                    float d = new Vector2(u * 2f - 1f, v * 2f - 1f).magnitude;
                    return d < 1f ? alpha(d) : 0f;
                });
        }

        /// <summary>White texture whose alpha is a function of normalized (u,v)
        /// pixel centres.</summary>
        private static Texture2D Paint(string name, int width, int height,
            TextureWrapMode wrap, System.Func<float, float, float> alpha)
        {
            // RGBA32 with no mipmaps; colour is always white, so only alpha carries the shape.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                { name = name };
            texture.wrapMode = wrap;
            Color[] pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(
                        alpha((x + 0.5f) / width, (y + 0.5f) / height)));
            texture.SetPixels(pixels);
            // SetPixels only fills the CPU copy; Apply uploads it so the texture can be drawn.
            texture.Apply();
            return texture;
        }

        /// <summary>Builds a flat mesh on the ground plane from strokes and fans.
        /// </summary>
        private sealed class Strokes
        {
            /// <summary>
            /// Extends both ends by 0.4·width, so consecutive segments meeting at a point overlap
            /// rather than leaving a notch at the bend.
            /// </summary>
            public void Line(Vector2 a, Vector2 b, float width)
            {
                Vector2 pad = (b - a).normalized * (width * 0.4f);
                Taper(a - pad, b + pad, width, width, 1f, 1f);
            }

            /// <summary>A stroke whose width and alpha change along its length,
            /// cut into steps no longer than MaxStep.</summary>
            public void Taper(Vector2 a, Vector2 b, float widthA, float widthB,
                float alphaA, float alphaB)
            {
                // If a equals b, the axis normalises to zero, so both edges collapse onto the
                // point and the quad has no area.
                Vector2 axis = (b - a).normalized;
                Vector2 side = new Vector2(-axis.y, axis.x);
                // For example, a stroke of length 0.12 is cut into 3 steps, giving 8 vertices and
                // 3 quads.
                int steps = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / MaxStep));
                // Indices are absolute positions in the shared vertex list, so each shape records
                // where its own vertices start.
                int first = verts.Count;
                for (int i = 0; i <= steps; i++)
                {
                    float t = (float)i / steps;
                    float width = Mathf.Lerp(widthA, widthB, t) * 0.5f;
                    float alpha = Mathf.Lerp(alphaA, alphaB, t);
                    Vector2 p = Vector2.Lerp(a, b, t);
                    Ground(p - side * width, new Vector2(t, 0f), alpha);
                    Ground(p + side * width, new Vector2(t, 1f), alpha);
                }
                for (int i = 0; i < steps; i++)
                    Quad(first + 2 * i, first + 2 * i + 1,
                        first + 2 * i + 3, first + 2 * i + 2);
            }

            public void Circle(float radius, float width, int segments)
            {
                // Raises the segment count so each arc step is at most MaxStep long.
                segments = Mathf.Max(segments,
                    Mathf.CeilToInt(2f * Mathf.PI * radius / MaxStep));
                int first = verts.Count;
                // The loop runs to segments inclusive, so the closing vertex pair duplicates the
                // first pair with U = 1.
                for (int i = 0; i <= segments; i++)
                {
                    float angle = i * Mathf.PI * 2f / segments;
                    float u = (float)i / segments;
                    Vector2 n = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    Ground(n * (radius - width * 0.5f), new Vector2(u, 0f), 1f);
                    Ground(n * (radius + width * 0.5f), new Vector2(u, 1f), 1f);
                }
                for (int i = 0; i < segments; i++)
                    Quad(first + 2 * i, first + 2 * i + 1,
                        first + 2 * i + 3, first + 2 * i + 2);
            }

            /// <summary>A triangle fan from c out to the ring, every vertex at
            /// uv (0.5,0.5).</summary>
            public void Fan(Vector2 c, Vector2[] ring, float alpha)
            {
                int first = verts.Count;
                Ground(c, new Vector2(0.5f, 0.5f), alpha);
                foreach (Vector2 p in ring)
                    Ground(p, new Vector2(0.5f, 0.5f), alpha);
                for (int i = 0; i < ring.Length; i++)
                {
                    tris.Add(first);
                    tris.Add(first + 1 + i);
                    // The modulo closes the fan by joining the last ring point back to the first.
                    tris.Add(first + 1 + (i + 1) % ring.Length);
                }
            }

            /// <summary>Ground-plane stroke vertex: x->X, 0->Y, p.y->Z.</summary>
            private void Ground(Vector2 p, Vector2 uv, float alpha)
            {
                Vertex(new Vector3(p.x, 0f, p.y), uv, alpha);
            }

            /// <summary>Adds a white vertex carrying the given alpha.</summary>
            public void Vertex(Vector3 p, Vector2 uv, float alpha)
            {
                verts.Add(p);
                uvs.Add(uv);
                colors.Add(new Color(1f, 1f, 1f, alpha));
            }

            /// <summary>Two triangles: a-b-c and a-c-d.</summary>
            public void Quad(int a, int b, int c, int d)
            {
                tris.Add(a);
                tris.Add(b);
                tris.Add(c);
                tris.Add(a);
                tris.Add(c);
                tris.Add(d);
            }

            /// <summary>
            /// Copies everything accumulated so far into a new Mesh; bounds are recalculated
            /// because vertices were set directly.
            /// </summary>
            public Mesh Build(string name)
            {
                Mesh mesh = new Mesh { name = name };
                mesh.SetVertices(verts);
                mesh.SetUVs(0, uvs);
                mesh.SetColors(colors);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
                return mesh;
            }

            private readonly List<Vector3> verts = new List<Vector3>();
            private readonly List<Vector2> uvs = new List<Vector2>();
            private readonly List<Color> colors = new List<Color>();
            private readonly List<int> tris = new List<int>();
        }
    }
}
