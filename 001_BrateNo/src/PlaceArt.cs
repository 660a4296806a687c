/*
 * Builds 4∶3 banner pictures for ten place ids as stacks of signed-distance shapes and rasterises
 * them through EmblemPainter. Get checks the id against Ids, then lazily creates one shared
 * EmblemSet whose factory calls Paint at Width×Height, warms it with every id and returns the
 * cached texture. Paint can also be called directly at another size; it asks Compose for the layer
 * list and hands it to EmblemPainter.Render. Compose's switch picks one scene method, which
 * appends EmblemPainter.Art layers from sky to foreground. Shapes are lambdas from a point to a
 * distance that is negative inside, as Tri3 and Tri return it: Min joins shapes, Max intersects
 * them and negation cuts holes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Vector emblems for the ten places: a night sky with stars and a moon, ridges of land along the bottom, and the
    // place drawn as a motif against it — a keep, a gatehouse, tombstones, a crypt, a demon gate, a pine wood, hanging
    // cages, a church by the water, a ruin, an eye in the void — each tinted with the place’s colour.
    public static class PlaceArt
    {
        /// <summary>
        /// Default raster size for Get and Paint. 512∶384 is the same 4∶3 ratio as Across, which
        /// sets the horizontal reach of the ridges.
        /// </summary>
        public const int Width = 512;
        public const int Height = 384;

        // Wider than the icons (4∶3), to read as a picture in a banner.
        private const float Across = 4f / 3f;

        /// <summary>
        /// Default ink weight for a Layer. Moon reuses it to scale its glow's softness, and the
        /// headstone engravings reuse it as their ink weight.
        /// </summary>
        private const float SceneInk = 0.6f;

        /// <summary>
        /// Lazily built cache of painted textures keyed by place id. It stays null until the first
        /// Get with a known id.
        /// </summary>
        private static EmblemSet<string> set;

        /// <summary>
        /// Unity runs this at subsystem registration when play starts. Nulling the cache here makes
        /// the next Get build a fresh set, even when static fields survive between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { set = null; }

        // Static motionless texture, cached; null for an unknown id.
        public static Texture2D Get(string id)
        {
            // Unknown and null ids are turned away before the cache is touched, so a bad id never
            // builds the set.
            if (id == null || Array.IndexOf(Ids, id) < 0) return null;
            // The set is built on the first valid request. Its factory paints at the default size,
            // and Warm is handed all of Ids at once.
            if (set == null) { set = new EmblemSet<string>("Place", k => Paint(k, Width, Height), Width, Height); set.Warm(Ids); }
            // This is reached only for ids listed in Ids, each of which has a scene in Compose.
            return set.Get(id);
        }

        /// <summary>
        /// Callable without the cache at any size. It returns null when Compose does not know the
        /// id.
        /// </summary>
        public static Color32[] Paint(string id, int w = Width, int h = Height)
        {
            var stack = Compose(id);
            // With w = 512 and h = 384 this produces the same pixels that Get's factory asks for.
            return stack == null ? null : EmblemPainter.Render(stack, w, h);
        }

        private static List<EmblemPainter.Art> Compose(string id)
        {
            var s = new List<EmblemPainter.Art>();
            // Get accepts only ids found in Ids, so adding a place needs both an entry there and a
            // case here.
            switch (id)
            {
                case "keep": Keep(s); break;
                case "bailey": Bailey(s); break;
                case "graveyard": Graveyard(s); break;
                case "catacombs": Catacombs(s); break;
                case "demongate": DemonGate(s); break;
                case "blackwood": Blackwood(s); break;
                case "prison": Prison(s); break;
                case "parish": Parish(s); break;
                case "ruins": Ruins(s); break;
                case "expanse": Expanse(s); break;
                // Unknown ids return null instead of an empty list, and Paint passes that null
                // straight back to its caller.
                default: return null;
            }
            return s;
        }

        // The standard scene passes.

        private static EmblemPainter.Art Layer(List<EmblemPainter.Art> s, float ink = SceneInk)
        {
            // The new layer is appended, so the order of Layer calls inside a scene is the order
            // of the list that Render receives.
            var a = new EmblemPainter.Art { InkWeight = ink };
            s.Add(a);
            return a;
        }

        // Colour helpers.

        private static Color C(float r, float g, float b, float a = 1f) { return new Color(r, g, b, a); }

        /// <summary>
        /// Keeps the colour's RGB and replaces only its alpha. The scenes use it for translucent
        /// glows, mist and halos.
        /// </summary>
        private static Color C(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// <summary>
        /// Blends a colour toward the painter's ink colour. k = 0 leaves it unchanged and k = 1
        /// gives pure ink, so Dark(red, 0.86f) is 14% red and 86% ink.
        /// </summary>
        private static Color Dark(Color c, float k) { return Color.Lerp(c, EmblemPainter.InkColor, k); }

        // SDF helpers the primitives above don't cover.

        // Signed distance to triangle abc.
        private static float Tri3(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // The three edge vectors run a→b, b→c and c→a, and v0..v2 are the point's offsets from
            // each starting vertex.
            var e0 = b - a; var e1 = c - b; var e2 = a - c;
            var v0 = p - a; var v1 = p - b; var v2 = p - c;
            // Each pq is the offset from p to the nearest point on one edge. The projection is
            // clamped to 0..1, so a point past an end measures to that vertex.
            var pq0 = v0 - e0 * Mathf.Clamp01(Vector2.Dot(v0, e0) / Vector2.Dot(e0, e0));
            var pq1 = v1 - e1 * Mathf.Clamp01(Vector2.Dot(v1, e1) / Vector2.Dot(e1, e1));
            var pq2 = v2 - e2 * Mathf.Clamp01(Vector2.Dot(v2, e2) / Vector2.Dot(e2, e2));
            // The winding of the triangle sets this sign, so the inside test works whether the
            // vertices are given clockwise or counter-clockwise.
            var sgn = Mathf.Sign(e0.x * e2.y - e0.y * e2.x);
            // The squared distance to the closest edge gives the magnitude. The square root is
            // taken only once, at the end.
            var d = Mathf.Min(pq0.sqrMagnitude, Mathf.Min(pq1.sqrMagnitude, pq2.sqrMagnitude));
            // Inside the triangle all three winding-corrected cross products are positive, so s >
            // 0. If p lies outside any edge, s ≤ 0.
            var s = Mathf.Min(sgn * (v0.x * e0.y - v0.y * e0.x), Mathf.Min(sgn * (v1.x * e1.y - v1.y * e1.x), sgn * (v2.x * e2.y - v2.y * e2.x)));
            // The result is negative inside and positive outside, with magnitude equal to the
            // distance to the nearest edge.
            return -Mathf.Sqrt(d) * Mathf.Sign(s);
        }

        // A barely-rolling horizon ridge (y = height at each x), knife-crisp.
        private static Func<Vector2, float> Land(float y, float amp, float seed)
        {
            // The ridge polygon is computed once here. The returned closure reuses it for every
            // sample instead of rebuilding the outline per point.
            var pts = Ridge(y, amp, seed);
            return p => EmblemPainter.Poly(p, pts);
        }

        // The polygon outline of a ridge, filled down to the canvas edge.
        private static Vector2[] Ridge(float y, float amp, float seed, float step = 0.07f)
        {
            // The first and last points sit at y = -1.3, below the lowest y any scene places. This
            // closes the polygon underneath, so everything below the wavy top counts as land.
            var pts = new List<Vector2> { EmblemPainter.V(-(Across + 0.3f), -1.3f) };
            // Samples run from -(Across+0.3) to Across+0.3 with the default 0.07 step: 47 points
            // from -1.633 to 1.587. The +0.01 tolerance keeps the last in-range sample despite
            // float drift. The three sines, weighted 0.6, 0.3 and 0.15, keep the wave within
            // ±1.05·amp of y. The seed shifts their phases so each scene's ridge differs.
            for (var x = -(Across + 0.3f); x <= Across + 0.3f + 0.01f; x += step)
                pts.Add(EmblemPainter.V(x, y + amp * (0.6f * Mathf.Sin(2.1f * x + seed) + 0.3f * Mathf.Sin(5.3f * x + 2f * seed) + 0.15f * Mathf.Sin(11.7f * x + 3f * seed))));
            // The closing corner sits beyond Across on the right, matching the left one.
            pts.Add(EmblemPainter.V(Across + 0.3f, -1.3f));
            return pts.ToArray();
        }

        // Merlons along x0..x1 at height top.
        private static float Merlons(Vector2 p, float x0, float x1, float top, float w)
        {
            // Starts at MaxValue so the Min over the merlon boxes yields their union.
            var d = float.MaxValue;
            // The merlon count is the span divided by 1.7 widths, rounded, and at least 1. For
            // Keep's -0.44..0.4 with w = 0.1: 0.84 / 0.17 ≈ 4.94, which rounds to 5.
            var count = Mathf.Max(1, Mathf.RoundToInt((x1 - x0) / (w * 1.7f)));
            // Spreads the merlons so the first starts at x0 and the last ends at x1. For the Keep
            // example the step is (0.84 - 0.1) / 4 = 0.185, giving centres -0.39, -0.205, -0.02,
            // 0.165 and 0.35. With a count of 1 the single merlon is placed at x0 + w/2.
            var step = (x1 - x0 - w) / Mathf.Max(1, count - 1);
            for (var i = 0; i < count; i++)
                d = Mathf.Min(d, EmblemPainter.Box(p, x0 + w * 0.5f + i * step, top + w * 0.45f, w * 0.5f, w * 0.45f, 0f, 0f));
            return d;
        }

        // A window/gate arch: a rectangle topped with a half-circle of the same width.
        private static float Arch(Vector2 p, float x, float bottom, float spring, float hw)
        {
            // The rectangle spans bottom..spring, and a circle of radius hw centred at spring
            // rounds the top. Keep's gate, Arch(-0.02, -0.72, -0.48, 0.11), therefore reaches up
            // to -0.37. spring must not be below bottom.
            return Mathf.Min(EmblemPainter.Box(p, x, (bottom + spring) * 0.5f, hw, (spring - bottom) * 0.5f, 0f, 0f), EmblemPainter.Circle(p, x, spring, hw));
        }

        // A full moon with three craters and a faint glow.
        private static void Moon(List<EmblemPainter.Art> s, float x, float y, float r, Color c, Color crater)
        {
            // The glow, the disc and the craters share one layer in this order, so the disc sits
            // over its glow and the craters over the disc. For Keep's moon, r = 0.26 gives a glow
            // of radius 0.325.
            var glow = Layer(s);
            glow.Flat(C(c, 0.22f), p => EmblemPainter.Circle(p, x, y, r * 1.25f), r * SceneInk);
            glow.Solid(c, p => EmblemPainter.Circle(p, x, y, r));
            // The three craters are placed and sized as fractions of r, so they scale and move
            // with the moon.
            glow.Flat(crater, p => Mathf.Min(EmblemPainter.Circle(p, x - r * 0.3f, y + r * 0.2f, r * 0.20f), Mathf.Min(EmblemPainter.Circle(p, x + r * 0.35f, y - r * 0.25f, r * 0.14f), EmblemPainter.Circle(p, x + r * 0.1f, y + r * 0.45f, r * 0.09f))), 0f);
        }

        // Bright dots (x, y, size) drawn as four-point stars — the scene’s faint star field.
        private static void Stars(List<EmblemPainter.Art> s, Color c, params Vector3[] at)
        {
            // Each Vector3 packs a star as (x, y, size). One layer holds the union of all of them.
            Layer(s).Flat(c, p =>
            {
                var d = float.MaxValue;
                // With no stars passed, d stays at float.MaxValue, so no point falls inside.
                foreach (var a in at)
                    d = Mathf.Min(d, Twinkle(p, a.x, a.y, a.z));
                return d;
            }, 0f);
        }

        // A four-point star (two thin crossed diamonds), r = radius.
        private static float Twinkle(Vector2 p, float x, float y, float r)
        {
            // Folding both axes with Abs lets one edge line per diamond stand for all four sides.
            var ax = Mathf.Abs(p.x - x); var ay = Mathf.Abs(p.y - y);
            // Each diamond is 0.22 times as thin as it is long. For r = 0.05 the thin half-extent
            // is 0.011.
            var w = r * 0.22f;
            var norm = Mathf.Sqrt(r * r + w * w);
            // The first term is zero on ax/w + ay/r = 1, a tall thin diamond; the second on ax/r +
            // ay/w = 1, a wide one. Dividing by sqrt(r² + w²) turns the line value into a
            // distance. Min joins the two into a four-point star.
            return Mathf.Min((ax * r + ay * w - r * w) / norm, (ax * w + ay * r - r * w) / norm);
        }

        // An upright isoceles triangle: apex (x, top), base width 2*hw at `bottom`.
        private static float Tri(Vector2 p, float x, float bottom, float top, float hw)
        {
            // Folding x with Abs measures only the right half; the left half mirrors it.
            var px = Mathf.Abs(p.x - x);
            var height = top - p.y;
            var ax = hw; var ay = top - bottom;
            // t is the clamped projection of the point onto the right slanted side, which runs
            // down from the apex to (hw, bottom).
            var t = Mathf.Clamp01((px * ax + height * ay) / (ax * ax + ay * ay));
            var dx = px - ax * t; var dy = height - ay * t;
            // (bx, by) is the offset to the base segment at bottom, which is clamped to half-width
            // hw.
            var bx = px - ax * Mathf.Clamp01(px / ax); var by = height - ay;
            var d = Mathf.Min(dx * dx + dy * dy, bx * bx + by * by);
            // The first term is positive when the point is within the slope; the second, p.y -
            // bottom, is positive above the base. Both must hold for a negative inside distance.
            // top must exceed bottom and hw must be positive.
            var sign = Mathf.Min(-(px * ay - height * ax), -(height - ay));
            return -Mathf.Sqrt(d) * Mathf.Sign(sign);
        }

        // A pine tree top at (x, y), height h: three stacked triangles over a trunk.
        private static float Pine(Vector2 p, float x, float y, float h)
        {
            // The tier half-width is 34% of the height before the per-tier shrink.
            var w = h * 0.34f;
            // The trunk box spans y - 0.02h to y + 0.10h, so it shows under the lowest tier, which
            // starts at y + 0.06h.
            var d = EmblemPainter.Box(p, x, y + h * 0.04f, h * 0.035f, h * 0.06f, 0f, 0f);
            for (var i = 0; i < 3; i++)
            {
                // With h = 1 the tiers span 0.06–0.54, 0.31–0.73 and 0.56–0.92 above y, with
                // half-widths 0.34, 0.26 and 0.18. They overlap, and the tip is at y + 0.92h.
                var bottom = y + h * (0.06f + i * 0.25f);
                var top = bottom + h * (0.48f - i * 0.06f);
                d = Mathf.Min(d, Tri(p, x, bottom, top, w * (1f - i * 0.24f)));
            }
            return d;
        }

        // A flame at (x, y) with height h: a round base tapering to a knife point that leans by `lean`.
        private static float Flame(Vector2 p, float x, float y, float h, float lean = 0f)
        {
            // The base circle touches y at its bottom. The triangle starts 0.52h wide at y + 0.30h
            // and narrows to an apex at (x + lean·h, y + h). Smooth joins the two with h·0.08 as
            // its blend argument.
            return EmblemPainter.Smooth(EmblemPainter.Circle(p, x, y + h * 0.28f, h * 0.28f),
                Tri3(p, EmblemPainter.V(x - h * 0.26f, y + h * 0.30f), EmblemPainter.V(x + h * 0.26f, y + h * 0.30f), EmblemPainter.V(x + lean * h, y + h)),
                h * 0.08f);
        }

        // A wall torch: a glow, a wooden pole and a two-tone flame at (x, y).
        private static void Torch(EmblemPainter.Art a, float x, float y, float h)
        {
            // The glow is added first so the pole and the flames sit over it. It is centred near
            // the flame, 0.75h above y.
            a.Flat(C(1f, 0.6f, 0.2f, 0.35f), p => EmblemPainter.Circle(p, x, y + h * 0.75f, h * 0.55f), h * 0.45f);
            // The pole runs from y to y + 0.45h. The outer flame's base circle starts at y + 0.4h,
            // overlapping the pole's top.
            a.Solid(EmblemPainter.Wood, p => EmblemPainter.Seg(p, EmblemPainter.V(x, y), EmblemPainter.V(x, y + h * 0.45f), h * 0.05f, h * 0.07f));
            a.Solid(C(1f, 0.52f, 0.12f), p => Flame(p, x, y + h * 0.4f, h * 0.62f, 0.05f));
            // The inner flame is smaller, starts a little higher and leans less. It is added after
            // the outer flame so its bright core shows on top.
            a.Solid(C(1f, 0.88f, 0.35f), p => Flame(p, x, y + h * 0.43f, h * 0.34f, 0.02f));
        }

        // A bat, w across at (x, y): a body, swept-back wings and pointed ears.
        private static float Bat(Vector2 p, float x, float y, float w)
        {
            // Coordinates are divided by w, so the shapes below are written for a bat one unit
            // across.
            var q = EmblemPainter.M(EmblemPainter.V((p.x - x) / w, (p.y - y) / w));
            var body = EmblemPainter.Ellipse(q, 0f, 0f, 0.07f, 0.12f, 0f);
            var wings = EmblemPainter.Poly(q, EmblemPainter.V(0.04f, 0.06f), EmblemPainter.V(0.24f, 0.16f), EmblemPainter.V(0.50f, 0.10f),
                EmblemPainter.V(0.42f, -0.02f), EmblemPainter.V(0.33f, 0.04f), EmblemPainter.V(0.24f, -0.06f), EmblemPainter.V(0.14f, 0f), EmblemPainter.V(0.05f, -0.05f));
            var ears = EmblemPainter.Poly(q, EmblemPainter.V(0.01f, 0.09f), EmblemPainter.V(0.05f, 0.20f), EmblemPainter.V(0.065f, 0.08f));
            // Multiplying by w brings the unit-scale distance back to scene units.
            return Mathf.Min(body, Mathf.Min(wings, ears)) * w;
        }

        // Many segments sharing one half-width.
        private static float Lines(Vector2 p, Vector2[] from, Vector2[] to, float half)
        {
            // from and to are parallel arrays: segment i joins from[i] to to[i]. from's length
            // sets the count.
            var d = float.MaxValue;
            for (var i = 0; i < from.Length; i++)
                d = Mathf.Min(d, EmblemPainter.Seg(p, from[i], to[i], half, half));
            return d;
        }

        // A row of n vertical bars centred at x spanning ±hw at height y..(y+hh), half-width `half`.
        private static float Bars(Vector2 p, float x, float y, float hw, float hh, int n, float half)
        {
            var d = float.MaxValue;
            // Bars are spaced evenly strictly inside ±hw, leaving none on the frame edges. In
            // Bailey, n = 6 and hw = 0.22 give a spacing of 0.44 / 7 ≈ 0.063, with bars from about
            // -0.157 to 0.157.
            for (var i = 1; i <= n; i++)
            {
                var bx = x - hw + 2f * hw * i / (n + 1f);
                // Each bar spans y - hh to y + hh, a total of 2·hh.
                d = Mathf.Min(d, EmblemPainter.Seg(p, EmblemPainter.V(bx, y - hh), EmblemPainter.V(bx, y + hh), half, half));
            }
            return d;
        }

        // The ten scenes.

        // A red keep on the ridge: two roofed towers, a central keep with lit windows, a gate, a blood-red pennant and bats by the moon.
        private static void Keep(List<EmblemPainter.Art> s)
        {
            // Every colour in this scene is red lifted or darkened, which gives the place its
            // tint.
            var red = C(0.85f, 0.25f, 0.2f);
            Stars(s, C(1f, 0.92f, 0.85f, 0.85f), new Vector3(-1.1f, 0.78f, 0.05f), new Vector3(-0.72f, 0.88f, 0.035f), new Vector3(0.25f, 0.85f, 0.04f), new Vector3(1.2f, 0.25f, 0.03f), new Vector3(-0.3f, 0.62f, 0.03f));
            Moon(s, 0.82f, 0.55f, 0.26f, C(0.99f, 0.84f, 0.74f), C(0.93f, 0.6f, 0.52f));
            // The three bats share one layer at a lighter ink weight and are drawn in flat ink
            // colour.
            Layer(s, 0.4f).Flat(EmblemPainter.InkColor, p => Mathf.Min(Bat(p, 0.48f, 0.7f, 0.22f), Mathf.Min(Bat(p, 0.66f, 0.86f, 0.15f), Bat(p, 1.12f, 0.8f, 0.17f))), 0f);
            // The far ridge is laid down before the castle so the buildings stand in front of it.
            Layer(s).Solid(Dark(red, 0.6f), Land(-0.42f, 0.09f, 1f));
            var castle = Layer(s);
            var wall = Dark(red, 0.78f);
            var roof = Dark(red, 0.55f);
            // The wide lower curtain block with its merlon row, then the raised central keep block
            // with its own smaller merlons.
            castle.Solid(wall, p => Mathf.Min(EmblemPainter.Box(p, -0.02f, -0.3f, 0.42f, 0.4f, 0f, 0f), Merlons(p, -0.44f, 0.4f, 0.1f, 0.1f)));
            castle.Solid(wall, p => Mathf.Min(EmblemPainter.Box(p, -0.04f, 0.2f, 0.15f, 0.12f, 0f, 0f), Merlons(p, -0.19f, 0.11f, 0.32f, 0.08f)));
            castle.Solid(wall, p => EmblemPainter.Box(p, -0.58f, -0.2f, 0.14f, 0.62f, 0f, 0f));
            // The left tower's roof triangle sits on the tower box's top at y = 0.42; the right
            // tower's roof does the same at 0.31.
            castle.Solid(roof, p => Tri3(p, EmblemPainter.V(-0.78f, 0.42f), EmblemPainter.V(-0.38f, 0.42f), EmblemPainter.V(-0.58f, 0.86f)));
            castle.Solid(wall, p => EmblemPainter.Box(p, 0.56f, -0.24f, 0.13f, 0.55f, 0f, 0f));
            castle.Solid(roof, p => Tri3(p, EmblemPainter.V(0.37f, 0.31f), EmblemPainter.V(0.75f, 0.31f), EmblemPainter.V(0.56f, 0.68f)));
            // The pennant flies from the pole inked just after it, at the top of the left roof's
            // apex.
            castle.Solid(EmblemPainter.Blood, p => Tri3(p, EmblemPainter.V(-0.58f, 0.98f), EmblemPainter.V(-0.42f, 0.94f), EmblemPainter.V(-0.58f, 0.9f)));
            castle.Ink(p => EmblemPainter.Seg(p, EmblemPainter.V(-0.58f, 0.84f), EmblemPainter.V(-0.58f, 0.99f), 0.01f, 0.01f), 1f);
            // The gate opening is darker than the walls so it reads as a hole.
            castle.Solid(Dark(red, 0.93f), p => Arch(p, -0.02f, -0.72f, -0.48f, 0.11f));
            var light = C(1f, 0.72f, 0.26f);
            // One window list feeds both the glow pass and the pane pass below, so each glow lines
            // up with its pane.
            var windows = new[] { EmblemPainter.V(-0.62f, 0.12f), EmblemPainter.V(-0.62f, -0.1f), EmblemPainter.V(-0.24f, -0.06f), EmblemPainter.V(0.2f, -0.06f), EmblemPainter.V(-0.04f, 0.18f), EmblemPainter.V(0.56f, 0.04f), EmblemPainter.V(0.56f, -0.2f), EmblemPainter.V(-0.24f, -0.3f), EmblemPainter.V(0.2f, -0.3f) };
            // A translucent halo around each window, added before the panes so the panes sit on
            // top.
            castle.Flat(C(light, 0.35f), p =>
            {
                var d = float.MaxValue;
                foreach (var w in windows) d = Mathf.Min(d, EmblemPainter.Circle(p, w.x, w.y, 0.06f));
                return d;
            }, 0.06f);
            castle.Solid(light, p =>
            {
                var d = float.MaxValue;
                // Each pane is a small arch from w.y - 0.05 to a spring at w.y + 0.02, with
                // half-width 0.03.
                foreach (var w in windows) d = Mathf.Min(d, Arch(p, w.x, w.y - 0.05f, w.y + 0.02f, 0.03f));
                return d;
            });
            // A pale mist band, 4 units wide and 0.1 tall, across the castle's foot. It is added
            // after the castle and before the near ridge.
            Layer(s).Flat(C(Color.Lerp(red, Color.white, 0.35f), 0.3f), p => EmblemPainter.Box(p, 0f, -0.66f, 2f, 0.05f, 0f, 0f), 0.1f);
            // The nearest ridge is added last and covers the bottom of the mist and the buildings.
            Layer(s).Solid(Dark(red, 0.86f), Land(-0.74f, 0.06f, 4f));
        }

        // A long curtain wall with a gatehouse: a glowing arched gate behind a portcullis, flanked by two torches.
        private static void Bailey(List<EmblemPainter.Art> s)
        {
            // The walls, gatehouse and ground below are darkened from this amber.
            var amber = C(0.9f, 0.55f, 0.3f);
            Stars(s, C(1f, 0.95f, 0.85f, 0.85f), new Vector3(0.4f, 0.85f, 0.045f), new Vector3(1.05f, 0.7f, 0.035f), new Vector3(-0.35f, 0.78f, 0.03f), new Vector3(0.75f, 0.5f, 0.03f));
            Moon(s, -0.88f, 0.6f, 0.2f, C(1f, 0.93f, 0.8f), C(0.96f, 0.76f, 0.58f));
            var curtain = Layer(s);
            var wall = Dark(amber, 0.72f);
            // The curtain spans 3.4 units, wider than the frame, with merlons from -1.55 to 1.55
            // on a top line at -0.12.
            curtain.Solid(wall, p => Mathf.Min(EmblemPainter.Box(p, 0f, -0.5f, 1.7f, 0.38f, 0f, 0f), Merlons(p, -1.55f, 1.55f, -0.12f, 0.1f)));
            // Two horizontal course lines are intersected with the wall box via Max, so the ink
            // appears only on the wall.
            curtain.Ink(p => Mathf.Max(Mathf.Min(EmblemPainter.Seg(p, EmblemPainter.V(-1.6f, -0.32f), EmblemPainter.V(1.6f, -0.32f), 0.006f, 0.006f), EmblemPainter.Seg(p, EmblemPainter.V(-1.6f, -0.56f), EmblemPainter.V(1.6f, -0.56f), 0.006f, 0.006f)), EmblemPainter.Box(p, 0f, -0.5f, 1.7f, 0.38f, 0f, 0f)), 0.3f);
            var gate = Layer(s);
            // The gatehouse body, its two flanking turrets and their merlons are added as separate
            // shapes in one colour; they overlap into one mass.
            gate.Solid(Dark(amber, 0.8f), p => Mathf.Min(EmblemPainter.Box(p, 0f, -0.3f, 0.42f, 0.62f, 0f, 0f), Merlons(p, -0.42f, 0.42f, 0.32f, 0.1f)));
            gate.Solid(Dark(amber, 0.8f), p => Mathf.Min(EmblemPainter.Box(p, -0.5f, -0.2f, 0.12f, 0.66f, 0f, 0f), EmblemPainter.Box(p, 0.5f, -0.2f, 0.12f, 0.66f, 0f, 0f)));
            gate.Solid(Dark(amber, 0.8f), p => Mathf.Min(Merlons(p, -0.62f, -0.38f, 0.46f, 0.07f), Merlons(p, 0.38f, 0.62f, 0.46f, 0.07f)));
            // A soft glow behind the gate, added before the bright arch so it reads as light
            // spilling out.
            gate.Flat(C(1f, 0.6f, 0.2f, 0.5f), p => EmblemPainter.Circle(p, 0f, -0.45f, 0.3f), 0.25f);
            gate.Solid(C(1f, 0.62f, 0.2f), p => Arch(p, 0f, -0.92f, -0.36f, 0.22f));
            // A paler inner arch, lower and narrower than the gate opening, suggests the hottest
            // light deep inside.
            gate.Flat(C(1f, 0.9f, 0.5f), p => Arch(p, 0f, -0.92f, -0.5f, 0.12f), 0.08f);
            // The portcullis bars and two crossbars are intersected with the gate arch, so the
            // grille never leaves the opening.
            gate.Ink(p => Mathf.Max(Mathf.Min(Bars(p, 0f, -0.5f, 0.22f, 0.5f, 6, 0.012f), Mathf.Min(EmblemPainter.Seg(p, EmblemPainter.V(-0.24f, -0.5f), EmblemPainter.V(0.24f, -0.5f), 0.012f, 0.012f), EmblemPainter.Seg(p, EmblemPainter.V(-0.24f, -0.72f), EmblemPainter.V(0.24f, -0.72f), 0.012f, 0.012f))), Arch(p, 0f, -0.92f, -0.36f, 0.22f)), 1f);
            gate.Solid(Dark(amber, 0.86f), p => EmblemPainter.Box(p, 0f, -0.12f, 0.44f, 0.03f, 0f, 0f));
            var torches = Layer(s);
            // The two torches mirror each other at x = ±0.95 and share one layer.
            Torch(torches, -0.95f, -0.6f, 0.42f);
            Torch(torches, 0.95f, -0.6f, 0.42f);
            Layer(s).Solid(Dark(amber, 0.88f), Land(-0.86f, 0.04f, 7f));
        }

        // A chapel on the hill, a bare tree, a band of mist and a row of crosses and headstones.
        private static void Graveyard(List<EmblemPainter.Art> s)
        {
            // The hill, the chapel and the tree bark are darkened from this green.
            var green = C(0.6f, 0.85f, 0.65f);
            Stars(s, C(0.95f, 1f, 0.95f, 0.85f), new Vector3(-1.05f, 0.85f, 0.04f), new Vector3(-0.2f, 0.9f, 0.035f), new Vector3(0.2f, 0.7f, 0.03f), new Vector3(-0.6f, 0.62f, 0.03f));
            Moon(s, 0.62f, 0.56f, 0.3f, C(0.93f, 0.98f, 0.88f), C(0.74f, 0.86f, 0.72f));
            var hill = Layer(s);
            hill.Solid(Dark(green, 0.62f), Land(-0.36f, 0.06f, 3f));
            // A small chapel: a box with a triangular roof. Just after it comes a taller tower
            // with its own roof and, in ink, a cross.
            hill.Solid(Dark(green, 0.66f), p => Mathf.Min(EmblemPainter.Box(p, -0.82f, -0.18f, 0.16f, 0.16f, 0f, 0f), Tri3(p, EmblemPainter.V(-1f, -0.02f), EmblemPainter.V(-0.64f, -0.02f), EmblemPainter.V(-0.82f, 0.16f))));
            hill.Solid(Dark(green, 0.66f), p => Mathf.Min(EmblemPainter.Box(p, -0.58f, -0.06f, 0.06f, 0.28f, 0f, 0f), Tri3(p, EmblemPainter.V(-0.66f, 0.22f), EmblemPainter.V(-0.5f, 0.22f), EmblemPainter.V(-0.58f, 0.46f))));
            hill.Ink(p => Mathf.Min(EmblemPainter.Seg(p, EmblemPainter.V(-0.58f, 0.44f), EmblemPainter.V(-0.58f, 0.58f), 0.01f, 0.01f), EmblemPainter.Seg(p, EmblemPainter.V(-0.63f, 0.53f), EmblemPainter.V(-0.53f, 0.53f), 0.01f, 0.01f)), 1f);
            // The lit door of the chapel, drawn over its dark body.
            hill.Solid(C(1f, 0.86f, 0.5f), p => Arch(p, -0.82f, -0.24f, -0.14f, 0.035f));
            var tree = Layer(s);
            var bark = Dark(green, 0.82f);
            // The first limb is the trunk. The others branch from points along it and climb
            // outward.
            Vector2[][] limbs =
            {
                new[] { EmblemPainter.V(0.98f, -0.95f), EmblemPainter.V(0.95f, -0.3f), EmblemPainter.V(0.9f, 0.15f), EmblemPainter.V(0.95f, 0.42f) },
                new[] { EmblemPainter.V(0.92f, 0f), EmblemPainter.V(1.15f, 0.25f), EmblemPainter.V(1.32f, 0.3f) },
                new[] { EmblemPainter.V(0.91f, 0.12f), EmblemPainter.V(0.68f, 0.38f), EmblemPainter.V(0.52f, 0.4f) },
                new[] { EmblemPainter.V(0.78f, 0.27f), EmblemPainter.V(0.74f, 0.5f) },
                new[] { EmblemPainter.V(1.1f, 0.2f), EmblemPainter.V(1.18f, 0.48f) },
                new[] { EmblemPainter.V(0.94f, 0.32f), EmblemPainter.V(1.05f, 0.62f) },
            };
            tree.Solid(bark, p =>
            {
                var d = float.MaxValue;
                for (var i = 0; i < limbs.Length; i++)
                    d = Mathf.Min(d, EmblemPainter.Stroke(p, limbs[i], EmblemPainter.Taper(limbs[i].Length, k => Mathf.Lerp(i == 0 ? 0.075f : 0.03f, 0.008f, k))));
                return d;
            });
            // A mist band across the hill's foot, laid before the stones so the stones stand in
            // front of it.
            Layer(s).Flat(C(Color.Lerp(green, Color.white, 0.45f), 0.35f), p => EmblemPainter.Box(p, 0f, -0.48f, 2f, 0.06f, 0f, 0f), 0.12f);
            var stones = Layer(s);
            var stone = Dark(green, 0.5f);
            (float x, float y, int kind)[] row = { (-1.15f, -0.62f, 0), (-0.82f, -0.6f, 1), (-0.5f, -0.64f, 0), (-0.18f, -0.6f, 2), (0.14f, -0.63f, 0), (0.46f, -0.6f, 1), (0.78f, -0.64f, 2), (1.18f, -0.62f, 0) };
            for (var i = 0; i < row.Length; i++)
            {
                var x = row[i].x;
                var y = row[i].y;
                // tilt cycles -6, 0, 6 over i = 0, 1, 2, and size cycles via i·7 mod 3 through 0,
                // 1, 2. This gives scales 0.85, 1.0 and 1.15, so neighbouring stones differ.
                var tilt = (i % 3 - 1) * 6f;
                var sz = 0.85f + 0.15f * (i * 7 % 3);
                // Kind 1 is a cross made of two boxes with the tilt passed to Box. The other kinds
                // take the headstone branch below.
                if (row[i].kind == 1)
                    stones.Solid(stone, p => Mathf.Min(EmblemPainter.Box(p, x, y + 0.14f * sz, 0.025f * sz, 0.17f * sz, 0f, tilt), EmblemPainter.Box(p, x, y + 0.2f * sz, 0.09f * sz, 0.025f * sz, 0f, tilt)));
                else
                    stones.Solid(stone, p =>
                    {
                        // The headstone is built upright around its own base, so the point is
                        // moved into the stone's frame and rotated by -tilt.
                        var q = EmblemPainter.Rot(p - EmblemPainter.V(x, y), -tilt);
                        return Mathf.Min(EmblemPainter.Box(q, 0f, 0.08f * sz, 0.09f * sz, 0.1f * sz, 0f, 0f), EmblemPainter.Circle(q, 0f, 0.17f * sz, 0.09f * sz));
                    });
            }
            // One engraved line per headstone, skipping crosses, placed at each stone's base
            // position plus 0.16.
            stones.Ink(p =>
            {
                var d = float.MaxValue;
                foreach (var r in row)
                    if (r.kind != 1)
                        d = Mathf.Min(d, EmblemPainter.Seg(p, EmblemPainter.V(r.x - 0.035f, r.y + 0.16f), EmblemPainter.V(r.x + 0.035f, r.y + 0.16f), 0.008f, 0.008f));
                return d;
            }, SceneInk);
            // The near ridge is added last, covering the stones' feet.
            Layer(s).Solid(Dark(green, 0.84f), Land(-0.82f, 0.05f, 5f));
        }

        // A brick crypt wall with three low arches, two niches stacked with skulls, two torches and bones on the floor.
        private static void Catacombs(List<EmblemPainter.Art> s)
        {
            var torch = C(0.95f, 0.7f, 0.35f);
            var back = Layer(s);
            // A dark backdrop box that covers the whole frame, so the crypt has no sky.
            back.Flat(Dark(torch, 0.9f), p => EmblemPainter.Box(p, 0f, 0f, 2f, 1.2f, 0f, 0f), 0f);
            // Two torch glows, centred over the niches at x = ±0.425.
            back.Flat(C(1f, 0.6f, 0.2f, 0.35f), p => Mathf.Min(EmblemPainter.Circle(p, -0.42f, 0.4f, 0.4f), EmblemPainter.Circle(p, 0.42f, 0.4f, 0.4f)), 0.4f);
            var wall = Layer(s);
            var brick = Dark(torch, 0.55f);
            // Cave is the wall with the arches and niches cut out, so the glow layer shows through
            // those openings.
            wall.Solid(brick, Cave);
            wall.Ink(p =>
            {
                // Horizontal mortar: the value is positive only within 0.004 of each course line.
                // Course lines fall every 0.16 in y, for instance at y = -0.05.
                var rowLine = Mathf.Abs(Mathf.Repeat(p.y + 0.05f, 0.16f) - 0.08f) - 0.076f;
                var course = Mathf.FloorToInt((p.y + 0.05f) / 0.16f);
                // Vertical joints repeat every 0.3 and are offset 0.15 on odd courses. On course 0
                // they fall at multiples of 0.3; on course 1 at 0.15 + 0.3k, which gives a running
                // bond.
                var joint = Mathf.Abs(Mathf.Repeat(p.x + (course & 1) * 0.15f, 0.3f) - 0.15f) - 0.146f;
                // Negating the larger mortar term puts the lines inside. Max with Cave + 0.02
                // keeps the mortar 0.02 clear of the wall's openings.
                return Mathf.Max(-Mathf.Max(rowLine, joint) - 0.002f, Cave(p) + 0.02f);
            }, 0.28f);
            var bone = EmblemPainter.Bone;
            var skulls = Layer(s, 0.45f);
            var spots = new List<Vector2>();
            // For each niche: rows 0–3 hold two skulls and row 4 holds one, which is the j < 0
            // side. That makes 9 per niche and 18 in all. Rows climb from -0.5 in steps of 0.11,
            // and odd rows shift 0.02 right to stagger the pile.
            foreach (var nx in new[] { -0.425f, 0.425f })
                for (var i = 0; i < 5; i++)
                    for (var j = -1; j <= 1; j += 2)
                        if (i < 4 || j < 0)
                            spots.Add(EmblemPainter.V(nx + j * 0.045f + i % 2 * 0.02f - 0.01f, -0.5f + i * 0.11f));
            skulls.Solid(bone, p =>
            {
                var d = float.MaxValue;
                foreach (var o in spots)
                    d = Mathf.Min(d, Mathf.Min(EmblemPainter.Circle(p, o.x, o.y + 0.01f, 0.042f), EmblemPainter.Box(p, o.x, o.y - 0.03f, 0.024f, 0.02f, 0.006f, 0f)));
                return d;
            });
            // Sockets and a mouth slit are painted in ink over the skulls, in the same layer and
            // after them.
            skulls.Flat(EmblemPainter.InkColor, p =>
            {
                var d = float.MaxValue;
                foreach (var o in spots)
                    d = Mathf.Min(d, Mathf.Min(EmblemPainter.Circle(EmblemPainter.M(p - o), 0.017f, 0.006f, 0.012f), EmblemPainter.Box(p, o.x, o.y - 0.035f, 0.012f, 0.004f, 0f, 0f)));
                return d;
            }, 0f);
            var torches = Layer(s);
            // The torches stand above the niches, whose arches top out at y = 0.21.
            Torch(torches, -0.425f, 0.28f, 0.34f);
            Torch(torches, 0.425f, 0.28f, 0.34f);
            var floor = Layer(s);
            // The floor box is drawn over the bottom of the arches, and the loose bones rest on
            // it.
            floor.Solid(Dark(torch, 0.75f), p => EmblemPainter.Box(p, 0f, -0.95f, 2f, 0.13f, 0f, 0f));
            floor.Solid(bone, p => Mathf.Min(EmblemPainter.Seg(p, EmblemPainter.V(-0.95f, -0.86f), EmblemPainter.V(-0.72f, -0.84f), 0.016f, 0.016f), Mathf.Min(EmblemPainter.Circle(p, -0.96f, -0.855f, 0.025f), EmblemPainter.Circle(p, -0.71f, -0.84f, 0.025f))));
            floor.Solid(bone, p => Mathf.Min(EmblemPainter.Circle(p, 0.98f, -0.8f, 0.05f), EmblemPainter.Box(p, 0.98f, -0.845f, 0.03f, 0.02f, 0f, 0f)));
        }

        // A fiery swirling portal inside a spiked stone ring, a horned head on top, steps below and embers in the air.
        private static void DemonGate(List<EmblemPainter.Art> s)
        {
            var red = C(1f, 0.2f, 0.15f);
            // A wide glow behind everything, centred on the portal.
            Layer(s).Flat(C(1f, 0.3f, 0.1f, 0.45f), p => EmblemPainter.Circle(p, 0f, 0f, 0.6f), 0.5f);
            Layer(s).Solid(Dark(red, 0.8f), Land(-0.62f, 0.07f, 13f));
            var portal = Layer(s, 0.5f);
            // Ring colours run from deep red at the outside to near white at the centre.
            var rings = new[] { C(0.62f, 0.05f, 0.04f), C(0.86f, 0.18f, 0.06f), C(1f, 0.48f, 0.12f), C(1f, 0.8f, 0.35f), C(1f, 0.96f, 0.78f) };
            for (var i = 0; i < rings.Length; i++)
            {
                // k shrinks by 0.19 per ring: 1, 0.81, 0.62, 0.43 and 0.24, giving radii 0.5k by
                // 0.6k.
                var k = 1f - i * 0.19f;
                // The lambdas may run after this loop has moved on. They therefore capture the
                // per-iteration copies k and n, not the shared loop variable i. rings[i] is read
                // at once, so it needs no copy.
                var n = i;
                if (i == 0)
                    portal.Solid(rings[i], p => EmblemPainter.Ellipse(p, 0f, -0.02f, 0.5f * k, 0.6f * k, 0f));
                else
                    portal.Flat(rings[i], p => EmblemPainter.Ellipse(p, 0.02f * n, -0.02f - 0.015f * n, 0.5f * k, 0.6f * k, 0f), 0.04f);
            }
            var arms = new Vector2[3][];
            for (var g = 0; g < 3; g++)
            {
                var pts = new Vector2[16];
                for (var m = 0; m < pts.Length; m++)
                {
                    var t = m / 15f;
                    // Three arms 120° apart, each turning 300° as its radius grows from 0.06 to
                    // 0.48. For example, the last point of arm 0 is at angle 300° and radius 0.48,
                    // which is (0.204, -0.436).
                    var angle = g * 120f + t * 300f;
                    var radius = 0.06f + t * 0.42f;
                    // x is squashed by 0.85 so the spiral follows the portal's ellipse, which is
                    // narrower than it is tall.
                    pts[m] = EmblemPainter.V(Mathf.Cos(angle * Mathf.Deg2Rad) * radius * 0.85f, -0.02f + Mathf.Sin(angle * Mathf.Deg2Rad) * radius);
                }
                arms[g] = pts;
            }
            portal.Flat(C(0.45f, 0.02f, 0.02f, 0.55f), p =>
            {
                var d = float.MaxValue;
                foreach (var a in arms)
                    d = Mathf.Min(d, EmblemPainter.Stroke(p, a, EmblemPainter.Taper(a.Length, k => Mathf.Lerp(0.008f, 0.03f, k))));
                return d;
            }, 0f);
            var frame = Layer(s);
            var stone = Dark(red, 0.76f);
            // An annulus made by cutting the inner ellipse from the outer one. The last Max trims
            // it to y ≥ -0.62, so the ring stops at the steps.
            frame.Solid(stone, p => Mathf.Max(Mathf.Max(EmblemPainter.Ellipse(p, 0f, -0.02f, 0.66f, 0.78f, 0f), -EmblemPainter.Ellipse(p, 0f, -0.02f, 0.5f, 0.62f, 0f)), -p.y - 0.62f));
            frame.Solid(stone, p =>
            {
                var d = float.MaxValue;
                for (var i = 0; i <= 8; i++)
                {
                    // Nine spikes, every 22.5° from 0° to 180°, cover the upper half of the ring.
                    var angle = 180f * i / 8f * Mathf.Deg2Rad;
                    var cos = Mathf.Cos(angle);
                    var sin = Mathf.Sin(angle);
                    var inner = EmblemPainter.V(cos * 0.64f, -0.02f + sin * 0.76f);
                    var outer = EmblemPainter.V(cos * 0.86f, -0.02f + sin * 1f);
                    // Each spike's base straddles the inner ellipse. The offset is a small vector
                    // across the radial direction, and the tip lies on a larger ellipse.
                    var side = EmblemPainter.V(-sin, cos * 0.85f) * 0.055f;
                    d = Mathf.Min(d, EmblemPainter.Poly(p, inner - side, inner + side, outer));
                }
                return d;
            });
            // The head circle and its left horn; the next line adds the mirrored right horn.
            frame.Solid(Dark(red, 0.6f), p => Mathf.Min(EmblemPainter.Circle(p, 0f, 0.8f, 0.07f), Tri3(p, EmblemPainter.V(-0.05f, 0.83f), EmblemPainter.V(-0.14f, 0.97f), EmblemPainter.V(-0.02f, 0.88f))));
            frame.Solid(Dark(red, 0.6f), p => Tri3(p, EmblemPainter.V(0.05f, 0.83f), EmblemPainter.V(0.14f, 0.97f), EmblemPainter.V(0.02f, 0.88f)));
            // Two tiny glowing eyes on the head, added last in this layer.
            frame.Flat(C(1f, 0.85f, 0.3f), p => Mathf.Min(EmblemPainter.Circle(p, -0.025f, 0.8f, 0.012f), EmblemPainter.Circle(p, 0.025f, 0.8f, 0.012f)), 0f);
            var steps = Layer(s);
            // Two stacked boxes, the lower one wider, form the steps. A low ridge then covers
            // their base.
            steps.Solid(Dark(red, 0.7f), p => Mathf.Min(EmblemPainter.Box(p, 0f, -0.69f, 0.78f, 0.07f, 0f, 0f), EmblemPainter.Box(p, 0f, -0.82f, 0.96f, 0.07f, 0f, 0f)));
            steps.Solid(Dark(red, 0.84f), Land(-0.88f, 0.03f, 2f));
            var embers = Layer(s);
            var bits = new[] { EmblemPainter.V(-0.9f, -0.2f), EmblemPainter.V(-0.75f, 0.35f), EmblemPainter.V(0.85f, 0.1f), EmblemPainter.V(1.05f, 0.5f), EmblemPainter.V(-1.1f, 0.65f), EmblemPainter.V(0.7f, 0.7f), EmblemPainter.V(-0.55f, 0.8f), EmblemPainter.V(1.2f, -0.25f) };
            embers.Flat(C(1f, 0.6f, 0.2f), p =>
            {
                var d = float.MaxValue;
                for (var i = 0; i < bits.Length; i++)
                    d = Mathf.Min(d, EmblemPainter.Circle(p, bits[i].x, bits[i].y, 0.012f + 0.008f * (i % 3)));
                return d;
            }, 0f);
        }

        // Three ridges of pine wood fading into mist, with pairs of glowing eyes among the trees.
        private static void Blackwood(List<EmblemPainter.Art> s)
        {
            var green = C(0.35f, 0.75f, 0.45f);
            Stars(s, C(0.92f, 1f, 0.92f, 0.85f), new Vector3(-0.4f, 0.85f, 0.04f), new Vector3(0.3f, 0.88f, 0.035f), new Vector3(0.75f, 0.68f, 0.03f), new Vector3(-0.15f, 0.62f, 0.028f));
            Moon(s, -0.72f, 0.58f, 0.2f, C(0.88f, 1f, 0.86f), C(0.68f, 0.86f, 0.66f));
            // Each ridge outline is computed once outside its lambda and reused for every sample,
            // as Land does.
            var farRidge = Ridge(-0.4f, 0.03f, 2f);
            Layer(s).Solid(Dark(green, 0.58f), p =>
            {
                var d = EmblemPainter.Poly(p, farRidge);
                // Twelve pines step 0.235 apart from x = -1.3, with a small sine jitter in x and
                // heights of 0.46 to 0.60. Their base is at -0.44, near the far ridge's line.
                for (var i = 0; i < 12; i++)
                    d = Mathf.Min(d, Pine(p, -1.3f + i * 0.235f + 0.04f * Mathf.Sin(i * 2.3f), -0.44f, 0.46f + 0.14f * Mathf.Abs(Mathf.Sin(i * 1.7f))));
                return d;
            });
            // Mist over the far wood, added before the middle ridge so the nearer trees cut
            // through it.
            Layer(s).Flat(C(Color.Lerp(green, Color.white, 0.4f), 0.34f), p => EmblemPainter.Box(p, 0f, -0.42f, 2f, 0.08f, 0f, 0f), 0.12f);
            var midRidge = Ridge(-0.74f, 0.04f, 6f);
            (float x, float h)[] trees = { (-0.78f, 0.95f), (-0.3f, 1.12f), (0.2f, 0.98f), (0.68f, 1.08f) };
            Layer(s).Solid(Dark(green, 0.75f), p =>
            {
                var d = EmblemPainter.Poly(p, midRidge);
                foreach (var t in trees)
                    d = Mathf.Min(d, Pine(p, t.x, -0.8f, t.h));
                return d;
            });
            var eyes = Layer(s);
            var pairs = new[] { EmblemPainter.V(-0.55f, -0.6f), EmblemPainter.V(-0.06f, -0.52f), EmblemPainter.V(0.44f, -0.62f), EmblemPainter.V(-1.02f, -0.66f) };
            // A soft halo around each pair, followed by the brighter eye shapes.
            eyes.Flat(C(0.9f, 1f, 0.35f, 0.3f), p =>
            {
                var d = float.MaxValue;
                foreach (var e in pairs) d = Mathf.Min(d, EmblemPainter.Circle(p, e.x, e.y, 0.05f));
                return d;
            }, 0.05f);
            eyes.Flat(C(0.92f, 1f, 0.4f), p =>
            {
                var d = float.MaxValue;
                foreach (var e in pairs) d = Mathf.Min(d, EmblemPainter.Ellipse(EmblemPainter.M(p - e), 0.028f, 0f, 0.016f, 0.01f, 0f));
                return d;
            }, 0f);
            var nearRidge = Ridge(-0.88f, 0.03f, 9f);
            // Two huge pines at the edges, rooted below the frame at -1.05, frame the scene over
            // the nearest ridge.
            Layer(s).Solid(Dark(green, 0.88f), p => Mathf.Min(EmblemPainter.Poly(p, nearRidge), Mathf.Min(Pine(p, -1.36f, -1.05f, 1.95f), Pine(p, 1.38f, -1.05f, 1.85f))));
        }

        // A prison block with barred lit windows, a watchtower casting a searchlight, and cages hanging on chains.
        private static void Prison(List<EmblemPainter.Art> s)
        {
            var stone = C(0.8f, 0.6f, 0.45f);
            var beam = Layer(s);
            // The beam widens from near the tower's lamp at (0.92, 0.56) up and left past y = 1.2.
            // It is laid first so the walls cover its lower end.
            var cone = new[] { EmblemPainter.V(0.92f, 0.62f), EmblemPainter.V(-0.95f, 1.2f), EmblemPainter.V(-0.2f, 1.2f), EmblemPainter.V(0.96f, 0.68f) };
            beam.Flat(C(1f, 0.95f, 0.75f, 0.25f), p => EmblemPainter.Poly(p, cone), 0.04f);
            float WallShape(Vector2 p)
            {
                // The long block, and its merlons running from -1.6 to 0.62.
                return Mathf.Min(EmblemPainter.Box(p, -0.12f, -0.28f, 1.5f, 0.62f, 0f, 0f), Merlons(p, -1.6f, 0.62f, 0.34f, 0.1f));
            }
            var walls = Layer(s);
            var wall = Dark(stone, 0.7f);
            walls.Solid(wall, WallShape);
            walls.Solid(wall, p => Mathf.Min(EmblemPainter.Box(p, 0.92f, 0.04f, 0.16f, 0.6f, 0f, 0f), Merlons(p, 0.76f, 1.08f, 0.64f, 0.08f)));
            // The lamp box in the watchtower's top, where the beam starts.
            walls.Solid(C(1f, 0.92f, 0.6f), p => EmblemPainter.Box(p, 0.92f, 0.56f, 0.07f, 0.045f, 0f, 0f));
            var light = C(1f, 0.74f, 0.38f);
            var windows = new List<Vector2>();
            // Four columns by two rows gives eight windows. The same list feeds the glow, pane and
            // bar passes.
            foreach (var wx in new[] { -1.1f, -0.66f, -0.22f, 0.22f })
                foreach (var wy in new[] { 0.06f, -0.34f })
                    windows.Add(EmblemPainter.V(wx, wy));
            walls.Flat(C(light, 0.3f), p =>
            {
                var d = float.MaxValue;
                foreach (var w in windows) d = Mathf.Min(d, EmblemPainter.Box(p, w.x, w.y, 0.12f, 0.12f, 0f, 0f));
                return d;
            }, 0.06f);
            walls.Solid(light, p =>
            {
                var d = float.MaxValue;
                foreach (var w in windows) d = Mathf.Min(d, EmblemPainter.Box(p, w.x, w.y, 0.08f, 0.09f, 0f, 0f));
                return d;
            });
            walls.Ink(p =>
            {
                var d = float.MaxValue;
                // Three bars per window, spaced within the pane's ±0.08 half-width.
                foreach (var w in windows) d = Mathf.Min(d, Bars(p, w.x, w.y, 0.08f, 0.09f, 3, 0.011f));
                return d;
            }, 1f);
            var cages = Layer(s);
            var iron = Dark(stone, 0.85f);
            (float x, float y, float len)[] hung = { (-0.85f, 0.42f, 0.6f), (-0.05f, 0.3f, 0.72f), (0.55f, 0.5f, 0.52f) };
            foreach (var c in hung)
            {
                var x = c.x;
                var y = c.y;
                var len = c.len;
                // The chain rises from 0.2 above the cage centre for a length of len. In this
                // layer it is inked before the cage body.
                cages.Ink(p => EmblemPainter.Seg(p, EmblemPainter.V(x, y + 0.2f), EmblemPainter.V(x, y + 0.2f + len), 0.01f, 0.01f), 1f);
                // Top and bottom rails, four inner bars and two side posts, joined with Min.
                cages.Solid(iron, p => Mathf.Min(Mathf.Min(EmblemPainter.Box(p, x, y - 0.15f, 0.13f, 0.018f, 0f, 0f), EmblemPainter.Box(p, x, y + 0.13f, 0.13f, 0.018f, 0f, 0f)), Mathf.Min(Bars(p, x, y - 0.01f, 0.15f, 0.15f, 4, 0.011f), Mathf.Min(EmblemPainter.Box(p, x - 0.13f, y - 0.01f, 0.012f, 0.15f, 0f, 0f), EmblemPainter.Box(p, x + 0.13f, y - 0.01f, 0.012f, 0.15f, 0f, 0f)))));
                // The ring's upper half only: Max with y + 0.13 - p.y drops everything below the
                // cage top, leaving a hoop where the chain meets the cage.
                cages.Solid(iron, p => Mathf.Max(EmblemPainter.Ring(p, x, y + 0.13f, 0.1f, 0.012f), y + 0.13f - p.y));
                // A skull inside each cage, drawn after the iron so it sits in front of the bars.
                cages.Solid(EmblemPainter.Bone, p => Mathf.Min(EmblemPainter.Circle(p, x - 0.02f, y - 0.08f, 0.04f), EmblemPainter.Box(p, x - 0.02f, y - 0.115f, 0.022f, 0.02f, 0f, 0f)));
            }
            Layer(s).Solid(Dark(stone, 0.88f), Land(-0.86f, 0.03f, 11f));
        }

        // A church with a spired tower and lit windows above still water that mirrors it, the moon’s streak and grave crosses on the shore.
        private static void Parish(List<EmblemPainter.Art> s)
        {
            var blue = C(0.4f, 0.75f, 0.95f);
            Stars(s, C(0.92f, 0.97f, 1f, 0.85f), new Vector3(-0.3f, 0.85f, 0.04f), new Vector3(0.15f, 0.92f, 0.03f), new Vector3(1.1f, 0.85f, 0.035f), new Vector3(-0.55f, 0.6f, 0.028f));
            Moon(s, -0.86f, 0.6f, 0.2f, C(0.9f, 0.97f, 1f), C(0.72f, 0.84f, 0.92f));
            var stone = Dark(blue, 0.72f);
            var light = C(1f, 0.9f, 0.55f);
            var church = Layer(s);
            // House and Windows are named functions because the reflection below reuses both
            // through Mirror.
            church.Solid(stone, House);
            church.Ink(p => Mathf.Min(EmblemPainter.Seg(p, EmblemPainter.V(0.5f, 0.8f), EmblemPainter.V(0.5f, 0.94f), 0.011f, 0.011f), EmblemPainter.Seg(p, EmblemPainter.V(0.45f, 0.88f), EmblemPainter.V(0.55f, 0.88f), 0.011f, 0.011f)), 1f);
            church.Solid(light, Windows);
            var water = Layer(s, 0.5f);
            // The water box spans y = -1.32 to -0.32. Its top is the waterline that Mirror
            // reflects about.
            water.Solid(Dark(blue, 0.62f), p => EmblemPainter.Box(p, 0f, -0.82f, 2f, 0.5f, 0f, 0f));
            // The reflected church is clipped to points below y = -0.335, so it stays 0.015 under
            // the waterline. For instance, the gable window at y = 0.13 appears at -0.77.
            water.Flat(C(Dark(blue, 0.85f), 0.55f), p => Mathf.Max(House(Mirror(p)), p.y + 0.32f + 0.015f), 0f);
            water.Flat(C(light, 0.35f), p => Mathf.Max(Windows(Mirror(p)), p.y + 0.32f + 0.015f), 0f);
            water.Flat(C(0.9f, 0.97f, 1f, 0.55f), p =>
            {
                var d = float.MaxValue;
                for (var i = 0; i < 6; i++)
                    d = Mathf.Min(d, EmblemPainter.Ellipse(p, -0.86f + 0.02f * Mathf.Sin(i * 2f), -0.4f - i * 0.1f, 0.13f - i * 0.012f, 0.012f, 0f));
                return d;
            }, 0f);
            var rippleFrom = new[] { EmblemPainter.V(-0.2f, -0.52f), EmblemPainter.V(0.6f, -0.7f), EmblemPainter.V(-0.5f, -0.87f), EmblemPainter.V(0.2f, -0.98f) };
            var rippleTo = new[] { EmblemPainter.V(0.25f, -0.52f), EmblemPainter.V(1.1f, -0.7f), EmblemPainter.V(-0.05f, -0.87f), EmblemPainter.V(0.8f, -0.98f) };
            // Four faint ripple strokes across the water, each joining one entry of rippleFrom to
            // the matching entry of rippleTo.
            water.Flat(C(0.8f, 0.92f, 1f, 0.3f), p => Lines(p, rippleFrom, rippleTo, 0.006f), 0f);
            var shore = Layer(s);
            (float x, float h)[] crosses = { (-1.15f, 0.2f), (0.95f, 0.16f), (1.2f, 0.22f) };
            foreach (var c in crosses)
            {
                var x = c.x;
                var h = c.h;
                // The upright runs from -0.40 to -0.32 + h, and the crossbar sits at -0.32 +
                // 0.72h.
                shore.Solid(Dark(blue, 0.78f), p => Mathf.Min(EmblemPainter.Box(p, x, -0.36f + h * 0.5f, 0.022f, h * 0.5f + 0.04f, 0f, 0f), EmblemPainter.Box(p, x, -0.32f + h * 0.72f, 0.07f, 0.02f, 0f, 0f)));
            }
        }

        /// <summary>
        /// The sun and the first ridge, then the fortress silhouette in the same dark ochre, a
        /// roof, lit windows, dust at the feet, broken columns and a near ridge. Layers are
        /// appended in that order.
        /// </summary>
        private static void Ruins(List<EmblemPainter.Art> s)
        {
            var ochre = C(1f, 0.65f, 0.35f);
            // A striped setting sun, the ridge, a fortress on three legs and broken columns.
            var sun = Layer(s);
            var gold = C(1f, 0.84f, 0.46f);
            // A glow, then the disc, then stripes over the disc, all at the centre (0.5, -0.05).
            sun.Flat(C(gold, 0.3f), p => EmblemPainter.Circle(p, 0.5f, -0.05f, 0.62f), 0.3f);
            sun.Solid(gold, p => EmblemPainter.Circle(p, 0.5f, -0.05f, 0.5f));
            // Stripes centre on y = -0.15, -0.25 and lower, every 0.1. Their half-thickness grows
            // from 0.008 at y = -0.05 to 0.023 at -0.55. The Max terms keep them inside the disc
            // and below its centre line.
            sun.Flat(C(1f, 0.6f, 0.3f), p => Mathf.Max(EmblemPainter.Circle(p, 0.5f, -0.05f, 0.5f), Mathf.Max(Mathf.Abs(Mathf.Repeat(p.y, 0.1f) - 0.05f) - (0.008f - 0.03f * (p.y + 0.05f)), p.y + 0.05f)), 0f);
            Layer(s).Solid(Dark(ochre, 0.55f), Land(-0.42f, 0.06f, 31f));
            var silhouette = Layer(s);
            var scen = Dark(ochre, 0.78f);
            Vector2[][] limbs =
            {
                new[] { EmblemPainter.V(-0.42f, 0.14f), EmblemPainter.V(-0.68f, -0.28f), EmblemPainter.V(-0.56f, -0.80f) },
                new[] { EmblemPainter.V(0.12f, 0.14f), EmblemPainter.V(0.36f, -0.30f), EmblemPainter.V(0.44f, -0.82f) },
                new[] { EmblemPainter.V(-0.16f, 0.14f), EmblemPainter.V(-0.08f, -0.36f), EmblemPainter.V(-0.22f, -0.84f) },
            };
            // One value per point of each three-point leg, thinning from the body to the foot.
            var thick = new float[] { 0.05f, 0.04f, 0.03f };
            silhouette.Solid(scen, p =>
            {
                var d = float.MaxValue;
                // Each leg is joined with a flat foot ellipse at its last point, set 0.03 to the
                // left.
                foreach (var l in limbs) d = Mathf.Min(d, Mathf.Min(EmblemPainter.Stroke(p, l, thick), EmblemPainter.Ellipse(p, l[2].x - 0.03f, l[2].y, 0.08f, 0.03f, 0f)));
                return d;
            });
            // The fortress body and its merlon row sit on top of the legs, which start at y =
            // 0.14.
            silhouette.Solid(scen, p => Mathf.Min(EmblemPainter.Box(p, -0.15f, 0.34f, 0.4f, 0.22f, 0f, 0f), Merlons(p, -0.55f, 0.25f, 0.56f, 0.09f)));
            // A turret with a spire above the body.
            silhouette.Solid(scen, p => Mathf.Min(EmblemPainter.Box(p, 0.12f, 0.72f, 0.1f, 0.18f, 0f, 0f), Tri3(p, EmblemPainter.V(0f, 0.90f), EmblemPainter.V(0.24f, 0.90f), EmblemPainter.V(0.12f, 1.10f))));
            silhouette.Solid(Dark(ochre, 0.6f), p => Tri3(p, EmblemPainter.V(-0.62f, 0.56f), EmblemPainter.V(-0.40f, 0.56f), EmblemPainter.V(-0.50f, 0.74f)));
            // Two details.
            var accent = C(1f, 0.74f, 0.30f);
            // Four small lit windows: three on the body and one on the turret.
            silhouette.Solid(accent, p => Mathf.Min(Mathf.Min(EmblemPainter.Box(p, -0.38f, 0.36f, 0.035f, 0.05f, 0f, 0f), EmblemPainter.Box(p, -0.18f, 0.28f, 0.035f, 0.05f, 0f, 0f)), Mathf.Min(EmblemPainter.Box(p, 0.06f, 0.38f, 0.035f, 0.05f, 0f, 0f), EmblemPainter.Box(p, 0.12f, 0.74f, 0.03f, 0.045f, 0f, 0f))));
            // Pale dust puffs at the feet of two legs.
            silhouette.Flat(C(Color.Lerp(ochre, Color.white, 0.4f), 0.45f), p => Mathf.Min(EmblemPainter.Circle(p, -0.66f, -0.82f, 0.07f), Mathf.Min(EmblemPainter.Circle(p, -0.58f, -0.84f, 0.05f), EmblemPainter.Circle(p, 0.48f, -0.85f, 0.06f))), 0.04f);
            var pillars = Layer(s);
            var ochreP = Dark(ochre, 0.86f);
            (float cx, float count, float tilt)[] cols = { (-1.18f, 0.95f, 0.08f), (-0.92f, 0.55f, -0.06f), (1.16f, 0.78f, 0.07f) };
            // The tuple names are used as written. count is the column's height up from y = -1,
            // and tilt slopes the cut. For the first column the shaft tops out at -0.05 and is cut
            // along the line from (-1.28, 0.03) to (-1.08, -0.13). A plinth box at -0.9 is joined
            // on.
            foreach (var cl in cols)
                pillars.Solid(ochreP, p => Mathf.Min(Mathf.Max(EmblemPainter.Box(p, cl.cx, -1f + cl.count * 0.5f, 0.085f, cl.count * 0.5f, 0f, 0f), EmblemPainter.Side(p, EmblemPainter.V(cl.cx - 0.1f, -1f + cl.count + cl.tilt), EmblemPainter.V(cl.cx + 0.1f, -1f + cl.count - cl.tilt))), EmblemPainter.Box(p, cl.cx, -0.9f, 0.12f, 0.05f, 0f, 0f)));
            // One fluting line per column, 0.03 left of its centre, from -0.86 to 0.1 below the
            // column's top.
            pillars.Ink(p => { var d = float.MaxValue; foreach (var cl in cols) d = Mathf.Min(d, EmblemPainter.Seg(p, EmblemPainter.V(cl.cx - 0.03f, -0.86f), EmblemPainter.V(cl.cx - 0.03f, -1f + cl.count - 0.1f), 0.006f, 0.006f)); return d; }, 0.35f);
            Layer(s).Solid(Dark(ochre, 0.84f), Land(-0.88f, 0.03f, 33f));
        }

        // A violet void: nebula wisps, stars, a great open eye with lashes, and broken shards drifting below it.
        private static void Expanse(List<EmblemPainter.Art> s)
        {
            var violet = C(0.75f, 0.5f, 1f);
            var void_ = Layer(s);
            // Two nebula wisps, upper left and lower right.
            void_.Flat(C(0.85f, 0.4f, 0.95f, 0.35f), p => Mathf.Min(EmblemPainter.Ellipse(p, -0.8f, 0.55f, 0.55f, 0.22f, 15f), EmblemPainter.Ellipse(p, 0.9f, -0.2f, 0.6f, 0.2f, -10f)), 0.25f);
            Stars(s, C(1f, 0.95f, 1f, 0.9f), new Vector3(-1.15f, 0.80f, 0.05f), new Vector3(-0.5f, 0.90f, 0.035f), new Vector3(0.6f, 0.85f, 0.04f), new Vector3(1.15f, 0.55f, 0.045f), new Vector3(-1.0f, -0.1f, 0.03f), new Vector3(1.05f, 0.10f, 0.028f), new Vector3(-0.2f, -0.25f, 0.03f), new Vector3(0.3f, -0.4f, 0.025f));
            var cradle = Layer(s, 0.8f);
            cradle.Flat(C(0.8f, 0.5f, 1f, 0.35f), p => EmblemPainter.Ellipse(p, 0f, 0.32f, 0.9f, 0.45f, 0f), 0.20f);
            // Intersecting two radius-0.9 circles centred at y = -0.28 and 0.92 gives a lens from
            // y = 0.02 to 0.62, about ±0.67 wide at y = 0.32. Cradle returns the same shape.
            cradle.Solid(C(0.97f, 0.92f, 0.98f), p => Mathf.Max(EmblemPainter.Circle(p, 0f, -0.28f, 0.9f), EmblemPainter.Circle(p, 0f, 0.92f, 0.9f)));      // the white of the eye
            var fromV = new[] { EmblemPainter.V(-0.62f, 0.34f), EmblemPainter.V(-0.55f, 0.22f), EmblemPainter.V(0.6f, 0.37f), EmblemPainter.V(0.5f, 0.20f) };
            var toV = new[] { EmblemPainter.V(-0.32f, 0.38f), EmblemPainter.V(-0.28f, 0.28f), EmblemPainter.V(0.32f, 0.35f), EmblemPainter.V(0.3f, 0.27f) };
            // Veins are clipped to the eye shrunk by 0.01, so they stop short of its rim.
            cradle.Flat(C(0.85f, 0.25f, 0.35f, 0.55f), p => Mathf.Max(Lines(p, fromV, toV, 0.006f), Cradle(p) + 0.01f), 0f);              // veins
            cradle.Solid(C(0.6f, 0.28f, 0.95f, 1f), p => Mathf.Max(EmblemPainter.Circle(p, 0.03f, 0.32f, 0.22f), Cradle(p)));                   // iris, clipped to the eye
            cradle.Flat(C(0.4f, 0.12f, 0.75f, 1f), p => Mathf.Max(EmblemPainter.Ring(p, 0.03f, 0.32f, 0.15f, 0.025f), Cradle(p)), 0f);         // pupil ring, clipped
            cradle.Solid(EmblemPainter.InkColor, p => EmblemPainter.Ellipse(p, 0.03f, 0.32f, 0.045f, 0.17f, 0f));                                                           // pupil
            cradle.Flat(new Color(1f, 1f, 1f, 0.9f), p => Mathf.Min(EmblemPainter.Circle(p, 0.11f, 0.40f, 0.04f), EmblemPainter.Circle(p, -0.06f, 0.23f, 0.018f)), 0f);         // glints
            // Seven lashes for i = -3..3, rooted at x = 0.17i and y = 0.62 - 0.015i². Each leans
            // outward by 0.04i and rises 0.1. For i = 3, a lash runs from (0.51, 0.485) to (0.63,
            // 0.585), tapering from 0.012 to 0.004.
            cradle.Ink(p => { var d = float.MaxValue; for (var i = -3; i <= 3; i++) { var start = EmblemPainter.V(i * 0.17f, 0.62f - 0.06f * Mathf.Abs(i) * Mathf.Abs(i) * 0.25f); d = Mathf.Min(d, EmblemPainter.Seg(p, start, start + EmblemPainter.V(i * 0.04f, 0.10f), 0.012f, 0.004f)); } return d; }, 1f);
            var placesFig = Layer(s);
            var rust = Dark(violet, 0.72f);
            var fold = C(0.82f, 0.62f, 1f);
            (float cx, float cy, float r)[] places = { (-0.95f, -0.42f, 0.22f), (0.98f, -0.55f, 0.26f), (-0.25f, -0.72f, 0.14f), (0.42f, -0.20f, 0.10f), (-0.62f, 0.08f, 0.08f) };
            foreach (var f in places)
            {
                // A broken shard: its outline drawn crooked.
                Vector2[] outline = { EmblemPainter.V(f.cx - f.r, f.cy), EmblemPainter.V(f.cx - f.r * 0.6f, f.cy + f.r * 0.35f), EmblemPainter.V(f.cx + f.r * 0.2f, f.cy + f.r * 0.42f), EmblemPainter.V(f.cx + f.r, f.cy + f.r * 0.1f), EmblemPainter.V(f.cx + f.r * 0.55f, f.cy - f.r * 0.4f), EmblemPainter.V(f.cx + f.r * 0.1f, f.cy - f.r * 1.05f), EmblemPainter.V(f.cx - f.r * 0.35f, f.cy - f.r * 0.45f) };
                // A seven-point crooked outline around the centre, reaching from -r to +r across.
                placesFig.Solid(rust, p => EmblemPainter.Poly(p, outline));
                placesFig.Solid(fold, p => Mathf.Min(Tri3(p, EmblemPainter.V(f.cx - f.r * 0.3f, f.cy + f.r * 0.36f), EmblemPainter.V(f.cx - f.r * 0.18f, f.cy + f.r * 0.95f), EmblemPainter.V(f.cx - f.r * 0.05f, f.cy + f.r * 0.38f)), Tri3(p, EmblemPainter.V(f.cx + f.r * 0.05f, f.cy + f.r * 0.40f), EmblemPainter.V(f.cx + f.r * 0.22f, f.cy + f.r * 0.75f), EmblemPainter.V(f.cx + f.r * 0.32f, f.cy + f.r * 0.32f))));  // lit spikes on top
            }
        }

        /// <summary>
        /// The order here matches Compose's cases. Get checks membership and Warm receives the
        /// whole array.
        /// </summary>
        public static readonly string[] Ids = { "keep", "bailey", "graveyard", "catacombs", "demongate", "blackwood", "prison", "parish", "ruins", "expanse" };

        // The three low arches along the crypt floor.
        internal static float Under(Vector2 p) { return Mathf.Min(Arch(p, -0.85f, -0.82f, 0.08f, 0.27f), Mathf.Min(Arch(p, 0f, -0.82f, 0.08f, 0.27f), Arch(p, 0.85f, -0.82f, 0.08f, 0.27f))); }

        // The two skull niches above them.
        internal static float Eye(Vector2 p) { return Mathf.Min(Arch(p, -0.425f, -0.55f, 0.1f, 0.11f), Arch(p, 0.425f, -0.55f, 0.1f, 0.11f)); }

        // The crypt wall with its arches and niches cut out.
        internal static float Cave(Vector2 p) { return Mathf.Max(EmblemPainter.Box(p, 0f, 0.1f, 2f, 1.1f, 0f, 0f), -Mathf.Min(Under(p), Eye(p))); }

        // The church: a roofed nave and a spired tower.
        internal static float House(Vector2 p) { return Mathf.Min(Mathf.Min(EmblemPainter.Box(p, -0.1f, -0.15f, 0.44f, 0.19f, 0f, 0f), Tri3(p, EmblemPainter.V(-0.56f, 0.02f), EmblemPainter.V(0.36f, 0.02f), EmblemPainter.V(-0.1f, 0.34f))), Mathf.Min(EmblemPainter.Box(p, 0.5f, 0.06f, 0.13f, 0.4f, 0f, 0f), Tri3(p, EmblemPainter.V(0.35f, 0.44f), EmblemPainter.V(0.65f, 0.44f), EmblemPainter.V(0.5f, 0.82f)))); }

        // Its lit windows: three along the nave, a round one in the gable and one in the tower.
        internal static float Windows(Vector2 p) { return Mathf.Min(Mathf.Min(Arch(p, -0.34f, -0.24f, -0.14f, 0.035f), Arch(p, -0.1f, -0.24f, -0.14f, 0.035f)), Mathf.Min(Arch(p, 0.14f, -0.24f, -0.14f, 0.035f), Mathf.Min(EmblemPainter.Circle(p, -0.1f, 0.13f, 0.06f), Arch(p, 0.5f, 0.18f, 0.28f, 0.04f)))); }

        // The mirror image below the waterline.
        internal static Vector2 Mirror(Vector2 p) { return EmblemPainter.V(p.x, -0.64f - p.y); }

        // The almond of the eye.
        internal static float Cradle(Vector2 p) { return Mathf.Max(EmblemPainter.Circle(p, 0f, -0.28f, 0.9f), EmblemPainter.Circle(p, 0f, 0.92f, 0.9f)); }
    }
}
