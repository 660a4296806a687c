/*
 * Builds small pixel-art scene images keyed by a location id, either as a raw colour array or as a
 * finished Unity texture. Paint wraps Pixels into a texture. Pixels creates a fresh Canvas, runs
 * the one scene routine whose case matches the id (unknown ids get a plain gradient sky), then
 * darkens the edges with a vignette. Each scene paints back to front onto the Canvas buffer, so
 * later calls cover or blend with earlier pixels. Coordinates are y-up, with row 0 at the start of
 * the array, and scattered details come from fixed-seed System.Random, so repeated calls for one
 * id give the same layout.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    // Procedural 160x120 portraits for the menu location grid.
    public static class PlacePainter
    {
        const int W = 160, H = 120;
        /// <summary>
        /// Public copies let callers size UI slots to match the painted buffer without seeing the
        /// private short names.
        /// </summary>
        public const int Width = W, Height = H;

        public static Texture2D Paint(string id)
        {
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            // Point filtering keeps the hard pixel edges when the small image is scaled up in the
            // menu, and clamping stops opposite edges from bleeding in at the borders.
            tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps Unity from saving or auto-unloading the texture, so whoever
            // calls Paint owns it and must destroy it.
            tex.hideFlags = HideFlags.HideAndDontSave; tex.name = "Place " + id;
            tex.SetPixels32(Pixels(id));
            // Uploads without rebuilding mipmaps, and the second argument marks the texture
            // non-readable, which releases the CPU-side copy. Pixel reads or writes on the
            // returned texture are therefore not possible afterwards.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Returns a row-major buffer indexed y * W + x. SetPixels32 fills textures from the bottom
        /// row up, so y = 0 here is the bottom of the picture.
        /// </summary>
        public static Color32[] Pixels(string id)
        {
            // A new canvas starts as transparent black. Every case, including the default, begins
            // with Sky, which overwrites all pixels and sets alpha to 1.
            Canvas c = new Canvas();
            switch (id)
            {
                case "keep": Keep(c); break;
                case "bailey": Bailey(c); break;
                case "graveyard": Graveyard(c); break;
                case "catacombs": Catacombs(c); break;
                case "demongate": DemonGate(c); break;
                case "blackwood": Blackwood(c); break;
                case "prison": Prison(c); break;
                case "parish": Parish(c); break;
                case "ruins": Ruins(c); break;
                case "expanse": Expanse(c); break;
                // A null id also lands here, because a string switch on null matches no case.
                default: c.Sky(new Color(0.05f, 0.04f, 0.08f), new Color(0.2f, 0.15f, 0.25f)); break;
            }
            // Runs after every scene so all portraits share the same darkened frame.
            c.Vignette(0.55f);
            return c.Px;
        }

        static Color C(float r, float g, float b) => new Color(r, g, b);

        // Canvas with the painting helpers.
        sealed class Canvas
        {
            /// <summary>
            /// Every write path (Set, Sky, Glow) stores alpha 1, so the finished buffer is fully
            /// opaque.
            /// </summary>
            public readonly Color32[] Px = new Color32[W * H];

            /// <summary>
            /// Out-of-range coordinates are dropped silently, which lets every shape helper run off
            /// the canvas edges without checks. An alpha of 1 replaces the pixel; anything lower
            /// blends the new colour into what is already there. For example, a background red of
            /// 0.2 painted with red 1.0 at a = 0.25 becomes 0.4.
            /// </summary>
            public void Set(int x, int y, Color c, float a = 1f)
            {
                if (x < 0 || y < 0 || x >= W || y >= H) return;
                int o = y * W + x;
                // Alphas within rounding of 1 are treated as opaque, which skips reading the
                // background.
                if (a >= 0.999f) { Px[o] = new Color(c.r, c.g, c.b, 1f); return; }
                Color bg = Px[o];
                Px[o] = new Color(Mathf.Lerp(bg.r, c.r, a), Mathf.Lerp(bg.g, c.g, a), Mathf.Lerp(bg.b, c.b, a), 1f);
            }

            public void Sky(Color top, Color bottom)
            {
                for (int y = 0; y < H; y++)
                {
                    // Row 0 gets the bottom colour and the last row gets the top colour. The 0.8
                    // exponent pulls the blend toward the top colour early: row 60 has t ≈ 0.504,
                    // which becomes ≈ 0.578.
                    Color c = Color.Lerp(bottom, top, Mathf.Pow(y / (float)(H - 1), 0.8f));
                    for (int x = 0; x < W; x++) Px[y * W + x] = new Color(c.r, c.g, c.b, 1f);
                }
            }

            // Filled axis-aligned rectangle (y up).
            public void Rect(int x0, int y0, int x1, int y1, Color c, float a = 1f)
            {
                // The range is half-open, [x0, x1) by [y0, y1), and clipped to the canvas, so x1
                // <= x0 or y1 <= y0 draws nothing. With a < 1 every pixel is blended through Set.
                for (int y = Mathf.Max(0, y0); y < Mathf.Min(H, y1); y++)
                    for (int x = Mathf.Max(0, x0); x < Mathf.Min(W, x1); x++)
                        Set(x, y, c, a);
            }

            /// <summary>
            /// Draws one single-row Rect per line, with the row colour lerped from bottom to top.
            /// The last row falls just short of the top colour: for rows 18 to 52 the span is 34,
            /// so the top row uses t = 33/34 ≈ 0.97.
            /// </summary>
            public void VGradientRect(int x0, int y0, int x1, int y1, Color bottom, Color top, float a)
            {
                for (int y = y0; y < y1; y++)
                    Rect(x0, y, x1, y + 1, Color.Lerp(bottom, top, (y - y0) / (float)Mathf.Max(1, y1 - y0)), a);
            }

            /// <summary>
            /// The test d² &lt;= r² + r pushes the edge outward by about half a pixel so small
            /// discs look round. With r = 2 the offset (2,1) passes (5 &lt;= 6) but (2,2) does not
            /// (8 &gt; 6). With r = 0 it draws one pixel.
            /// </summary>
            public void Disc(int cx, int cy, int r, Color c, float a = 1f)
            {
                for (int y = cy - r; y <= cy + r; y++)
                    for (int x = cx - r; x <= cx + r; x++)
                        if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r + r) Set(x, y, c, a);
            }

            // Thick arc band (used for the sigil ring).
            public void Ring(int cx, int cy, int r0, int r1, Color c)
            {
                // Distance only counts vertical offset above the centre. Above cy this gives a
                // half annulus between r0 and r1; below cy it becomes two vertical bars, each r1 -
                // r0 + 1 wide, running down 40 rows whatever the radius. The band is always drawn
                // opaque.
                for (int y = cy - r1 - 40; y <= cy + r1; y++)
                    for (int x = cx - r1; x <= cx + r1; x++)
                    {
                        float dx = x - cx, dy = Mathf.Max(0, y - cy);
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        if (d >= r0 && d <= r1 && y >= cy - 40) Set(x, y, c, 1f);
                    }
            }

            /// <summary>
            /// Each row's half-width shrinks linearly from half at baseY to 0 at the apex, so the
            /// loop only draws when ay &gt;= baseY. For Tri(53, 100, 9, 84), h = 16 and row 88 gets
            /// w = round(6.75) = 7, spanning x 46 to 60.
            /// </summary>
            public void Tri(int ax, int ay, int half, int baseY, Color c, float a = 1f)
            {
                // apex at (ax, ay), flat base at y = baseY spanning ax +- half
                int h = Mathf.Max(1, ay - baseY);
                for (int y = baseY; y <= ay; y++)
                {
                    int w = Mathf.RoundToInt(half * (ay - y) / (float)h);
                    for (int x = ax - w; x <= ax + w; x++) Set(x, y, c, a);
                }
            }

            /// <summary>
            /// Mirror of Tri with the apex at the bottom: the width grows from 0 at ay to half at
            /// baseY, so it needs baseY &gt;= ay. Parish uses it for the reflected roof and spire.
            /// </summary>
            public void TriDown(int ax, int ay, int half, int baseY, Color c, float a = 1f)
            {
                int h = Mathf.Max(1, baseY - ay);
                for (int y = ay; y <= baseY; y++)
                {
                    int w = Mathf.RoundToInt(half * (y - ay) / (float)h);
                    for (int x = ax - w; x <= ax + w; x++) Set(x, y, c, a);
                }
            }

            public void Line(int x0, int y0, int x1, int y1, int thick, Color c)
            {
                // Steps along the longer axis so every sample lands in a new pixel column or row,
                // with no gaps.
                int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
                for (int i = 0; i <= steps; i++)
                {
                    // A zero-length line still takes one sample, at t = 0, and so stamps one
                    // square.
                    float t = steps == 0 ? 0 : i / (float)steps;
                    int x = Mathf.RoundToInt(Mathf.Lerp(x0, x1, t)), y = Mathf.RoundToInt(Mathf.Lerp(y0, y1, t));
                    // Stamps a thick-by-thick opaque square at each sample. Integer halving
                    // centres odd widths (3 covers x-1 to x+1) and shifts even ones left (2 covers
                    // x-1 to x).
                    Rect(x - thick / 2, y - thick / 2, x - thick / 2 + thick, y - thick / 2 + thick, c);
                }
            }

            // Battlement crenellations: row of merlons along the top of a wall.
            public void Battlements(int x0, int x1, int y, Color c)
            {
                // Each merlon is 3 wide and 3 tall, repeating every 6 pixels from x0, and the last
                // one is clipped to x1. The merlons sit on row y, so callers pass the wall's
                // exclusive top edge.
                for (int x = x0; x < x1; x += 6) Rect(x, y, Mathf.Min(x + 3, x1), y + 3, c);
            }

            public void Pine(int x, int y, int height, Color c)
            {
                // The trunk is 2 pixels wide and height/5 tall.
                Rect(x - 1, y, x + 1, y + height / 5, c);
                int layers = 4;
                for (int i = 0; i < layers; i++)
                {
                    // Four overlapping triangle layers, each height/3 tall, start height/6 apart
                    // and narrow by height/18. With height 36: the trunk is 7 rows, the layers
                    // start 7, 13, 19 and 25 rows up with half-widths 9, 7, 5 and 3, and the top
                    // apex sits 37 rows above y.
                    int bottom = y + height / 5 + i * height / 6;
                    int half = Mathf.Max(2, height / 4 - i * height / 18);
                    Tri(x, bottom + height / 3, half, bottom, c);
                }
            }

            public void Ridge(int baseY, float amp, float freq, int seed, Color c)
            {
                for (int x = 0; x < W; x++)
                {
                    // Three sine octaves weighted 0.6, 0.3 and 0.1 sum to at most 1 in size, so
                    // the skyline stays within amp of baseY. The seed only shifts phases, giving a
                    // different profile for each seed.
                    float n = Mathf.Sin(x * freq + seed * 1.7f) * 0.6f + Mathf.Sin(x * freq * 2.3f + seed * 3.1f) * 0.3f + Mathf.Sin(x * freq * 5.1f + seed) * 0.1f;
                    int top = baseY + Mathf.RoundToInt(n * amp);
                    // Fills each column solid from row 0 up to its skyline, so a ridge hides
                    // everything painted below it.
                    for (int y = 0; y <= top && y < H; y++) Set(x, y, c);
                }
            }

            public void Moon(int cx, int cy, int r, Color face, Color halo)
            {
                // The halo goes first at four times the radius, so the opaque face disc then
                // covers its centre.
                Glow(cx, cy, r * 4, halo, 0.35f);
                Disc(cx, cy, r, face);
                // Two half-transparent offset discs, tinted toward the halo, act as surface
                // markings; Max keeps them at least one pixel for tiny moons.
                Disc(cx - r / 3, cy + r / 4, Mathf.Max(1, r / 4), Color.Lerp(face, halo, 0.3f), 0.5f);
                Disc(cx + r / 3, cy - r / 3, Mathf.Max(1, r / 5), Color.Lerp(face, halo, 0.3f), 0.4f);
            }

            // Soft radial glow added on top of what is already there.
            public void Glow(int cx, int cy, int r, Color c, float strength)
            {
                // Adds light instead of blending: each channel gains c * f * strength, clamped to
                // 1. The falloff is f = (1 - d)² with d the distance divided by r. For example, at
                // d = 0.5 and strength 0.35, a red of 0.9 adds about 0.079.
                for (int y = cy - r; y <= cy + r; y++)
                    for (int x = cx - r; x <= cx + r; x++)
                    {
                        float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / r;
                        if (d >= 1f) continue;
                        float f = (1f - d) * (1f - d);
                        if (x < 0 || y < 0 || x >= W || y >= H) continue;
                        int o = y * W + x; Color bg = Px[o];
                        Px[o] = new Color(Mathf.Clamp01(bg.r + c.r * f * strength), Mathf.Clamp01(bg.g + c.g * f * strength), Mathf.Clamp01(bg.b + c.b * f * strength), 1f);
                    }
            }

            /// <summary>
            /// Fog strength follows a half sine over the band: near zero at y0, full at the middle
            /// row, and fading toward y1. In Fog(18, 34), row 26 has band = 1.
            /// </summary>
            public void Fog(int y0, int y1, Color c, float strength)
            {
                for (int y = y0; y < y1; y++)
                {
                    float band = Mathf.Sin(Mathf.PI * (y - y0) / Mathf.Max(1, y1 - y0));
                    for (int x = 0; x < W; x++)
                    {
                        // Wobble varies the density between 0.5 and 1.0 across x and y, so the
                        // band reads as drifting mist, not a flat stripe.
                        float wobble = 0.75f + 0.25f * Mathf.Sin(x * 0.13f + y * 0.4f);
                        Set(x, y, c, strength * band * wobble);
                    }
                }
            }

            public void Stars(int count, int seed, float brightness, int minY)
            {
                System.Random r = new System.Random(seed);
                for (int i = 0; i < count; i++)
                {
                    // Stars land only in rows minY up to H - 1. Max keeps Next's bound positive
                    // when minY reaches H, and minY 0 spreads them over the whole canvas.
                    int x = r.Next(W), y = minY + r.Next(Mathf.Max(1, H - minY));
                    // Each star blends white at 40% to 100% of brightness, and a repeat position
                    // blends again, getting brighter.
                    Set(x, y, Color.white, brightness * (0.4f + 0.6f * (float)r.NextDouble()));
                }
            }

            // Drifting nebula clouds: low-frequency noise tinted a colour.
            public void Nebula(int seed, Color c, float strength)
            {
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        // Two octaves of value noise, a broad one at 70% and a finer one at 30%,
                        // with the seed shifting where each is sampled.
                        float n = Noise(x * 0.03f + seed, y * 0.04f) * 0.7f + Noise(x * 0.09f, y * 0.09f + seed) * 0.3f;
                        // Only noise above 0.45 shows, rising to full at 0.85: n = 0.6 gives f =
                        // 0.375.
                        float f = Mathf.Clamp01((n - 0.45f) * 2.5f);
                        if (f > 0) Set(x, y, c, f * strength);
                    }
            }

            /// <summary>
            /// Value noise: each integer lattice point gets a hashed value in [0, 1], and samples
            /// between points are interpolated bilinearly.
            /// </summary>
            static float Noise(float x, float y)
            {
                // Integer overflow is allowed to wrap inside unchecked. The low 16 bits divided by
                // 65535 give a value from 0 to 1 inclusive.
                float Hash(int ix, int iy) { unchecked { uint h = (uint)(ix * 374761393 + iy * 668265263); h = (h ^ (h >> 13)) * 1274126177u; return (((h ^ (h >> 16)) & 0xFFFF) / 65535f); } }
                int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
                float fx = x - x0, fy = y - y0;
                // The smoothstep curve 3t² - 2t³ flattens the blend at lattice points, hiding the
                // grid seams that plain linear weights leave.
                fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
                float a = Mathf.Lerp(Hash(x0, y0), Hash(x0 + 1, y0), fx), b = Mathf.Lerp(Hash(x0, y0 + 1), Hash(x0 + 1, y0 + 1), fx);
                return Mathf.Lerp(a, b, fy);
            }

            public void Vignette(float strength)
            {
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        // Maps pixel centres to the range (-1, 1) on both axes.
                        float nx = (x + 0.5f) / W * 2 - 1, ny = (y + 0.5f) / H * 2 - 1;
                        // An elliptical falloff, weighted harder vertically, leaves the centre
                        // untouched. A corner gives (0.6 + 0.8 - 0.35) * 1.2 ≈ 1.26, clamped to 1,
                        // so with strength 0.55 it becomes a 55% blend to black. The middle of the
                        // left edge gives 0.3, a 16.5% blend.
                        float v = Mathf.Clamp01((nx * nx * 0.6f + ny * ny * 0.8f - 0.35f) * 1.2f);
                        if (v > 0) Set(x, y, Color.black, v * strength);
                    }
            }
        }

        // Per-place scenes.
        static void Keep(Canvas c)
        {
            // The keep: crimson dusk over the towers, windows glowing.
            c.Sky(new Color(0.05f, 0.02f, 0.04f), new Color(0.38f, 0.08f, 0.06f));
            // Stars start at row 70, keeping them above the towers.
            c.Stars(26, 3, 0.6f, 70);
            // Moon and halo come before ridges and buildings, so the silhouettes cover the lower
            // halo.
            c.Moon(122, 94, 12, new Color(0.98f, 0.86f, 0.76f), new Color(0.9f, 0.25f, 0.15f));
            // The farther, lighter ridge is painted first; the nearer, darker one goes over it.
            c.Ridge(40, 6f, 0.05f, 1, new Color(0.14f, 0.05f, 0.07f));
            c.Ridge(30, 4f, 0.08f, 2, new Color(0.07f, 0.03f, 0.04f));

            Color sil = new Color(0.045f, 0.025f, 0.035f);
            // main tower + spire
            c.Rect(60, 28, 100, 72, sil);
            // The wall top ends at row 72, where the merlons begin.
            c.Battlements(60, 100, 72, sil);
            c.Rect(46, 28, 60, 84, sil);
            // The spire's half-width of 9 spans x 44 to 62, slightly wider than the 46 to 60 tower
            // under it.
            c.Tri(53, 100, 9, 84, sil);
            c.Rect(100, 28, 113, 80, sil);
            c.Tri(106, 94, 8, 80, sil);
            // gate with dark interior
            c.Rect(76, 28, 84, 40, new Color(0.01f, 0, 0.01f));
            // A disc centred on the gate's top edge rounds it into an arch.
            c.Disc(80, 40, 4, new Color(0.01f, 0, 0.01f));
            // lit windows
            Color win = new Color(1f, 0.62f, 0.22f);
            (int, int)[] cols = { (52, 70), (52, 58), (66, 60), (92, 62), (72, 50), (88, 50), (105, 66), (105, 54) };
            // Each 2x4 window gets a small additive glow, so windows close together brighten each
            // other.
            foreach ((int wx, int wy) in cols) { c.Rect(wx, wy, wx + 2, wy + 4, win); c.Glow(wx + 1, wy + 2, 5, win, 0.25f); }
            // distant lands
            c.Fog(18, 34, new Color(0.6f, 0.15f, 0.1f), 0.28f);
            // The final near ridge covers the lower rows of the fog band.
            c.Ridge(12, 3f, 0.11f, 4, new Color(0.02f, 0.01f, 0.015f));
        }

        static void Bailey(Canvas c)
        {
            // The castle court: red-hot brazier, sulphur sky, walls.
            c.Sky(new Color(0.08f, 0.05f, 0.13f), new Color(0.62f, 0.3f, 0.16f));
            c.Stars(14, 5, 0.5f, 90);
            c.Moon(30, 92, 9, new Color(1f, 0.92f, 0.8f), new Color(1f, 0.55f, 0.3f));
            Color sil = new Color(0.06f, 0.035f, 0.05f);
            // A full-width curtain wall runs from row 18 to 56, with a taller central block.
            c.Rect(0, 18, 160, 56, sil);
            c.Battlements(0, 160, 56, sil);
            c.Rect(60, 18, 100, 74, sil);
            c.Battlements(60, 100, 74, sil);
            // the iron brazier, dark bars over a burning bed
            c.Rect(70, 18, 90, 42, new Color(0.95f, 0.5f, 0.15f));
            // The solid orange bed gets a disc on top for a rounded crown reaching row 52, where
            // the gradient overlay also ends.
            c.Disc(80, 42, 10, new Color(0.95f, 0.5f, 0.15f));
            // Blended at 60%, bright yellow at the bottom fading to deep red at the top.
            c.VGradientRect(70, 18, 90, 52, new Color(1f, 0.75f, 0.3f), new Color(0.7f, 0.2f, 0.05f), 0.6f);
            // Dark vertical bars every 3 pixels, then two horizontal straps, draw the iron cage
            // over the fire.
            for (int x = 71; x < 90; x += 3) c.Rect(x, 26, x + 1, 52, new Color(0.04f, 0.02f, 0.02f));
            c.Rect(70, 24, 90, 25, new Color(0.04f, 0.02f, 0.02f)); c.Rect(70, 34, 80 + 10, 35, new Color(0.04f, 0.02f, 0.02f));
            // side flames
            foreach (int fx in new[] { 52, 107 })
            { c.Rect(fx, 40, fx + 1, 46, new Color(0.2f, 0.12f, 0.08f)); c.Disc(fx, 48, 2, new Color(1f, 0.8f, 0.3f)); c.Glow(fx, 48, 12, new Color(1f, 0.55f, 0.2f), 0.45f); }
            // The near ridge is drawn last so the ground edge covers the wall base.
            c.Ridge(10, 3f, 0.09f, 7, new Color(0.02f, 0.012f, 0.02f));
        }

        static void Graveyard(Canvas c)
        {
            // Graveyard grounds: cool sage sky, moon over headstones.
            c.Sky(new Color(0.02f, 0.05f, 0.05f), new Color(0.22f, 0.32f, 0.3f));
            c.Stars(30, 9, 0.55f, 75);
            c.Moon(116, 88, 16, new Color(0.92f, 0.97f, 0.88f), new Color(0.5f, 0.75f, 0.65f));
            // far hills
            c.Ridge(36, 5f, 0.04f, 3, new Color(0.07f, 0.12f, 0.11f));
            Color f = new Color(0.06f, 0.1f, 0.1f);
            // a small roofed building with a spire
            c.Rect(18, 34, 34, 46, f);
            c.Tri(26, 54, 9, 46, f);
            c.Rect(30, 46, 33, 58, f);
            c.Tri(31, 64, 3, 58, f);
            // bare tree
            Color cr = new Color(0.025f, 0.035f, 0.035f);
            c.Rect(132, 14, 136, 60, cr);
            c.Line(134, 50, 150, 70, 2, cr);
            c.Line(134, 56, 122, 76, 2, cr);
            c.Line(144, 62, 152, 64, 1, cr);
            c.Line(126, 70, 118, 72, 1, cr);
            c.Line(134, 40, 146, 48, 1, cr);
            c.Ridge(16, 3f, 0.07f, 5, new Color(0.03f, 0.05f, 0.045f));
            // grave field: headstones and crosses
            Color gs = new Color(0.13f, 0.16f, 0.16f);
            // A fixed seed keeps the headstone layout the same on every call.
            System.Random r = new System.Random(11);
            for (int i = 0; i < 9; i++)
            {
                // Nine graves sit about 15 pixels apart with 0 to 5 pixels of jitter, bases in
                // rows 12 to 19 and heights of 8 to 15.
                int gx = 8 + i * 15 + r.Next(6), gy = 12 + r.Next(8), gh = 8 + r.Next(8);
                // About one in three draws is a cross. The others are rounded stones: a rectangle
                // with a disc capping the top, plus a small lighter highlight on the upper left.
                if (r.Next(3) == 0) { c.Rect(gx + 2, gy, gx + 4, gy + gh + 4, gs); c.Rect(gx, gy + gh, gx + 6, gy + gh + 2, gs); } // cross
                else { c.Rect(gx, gy, gx + 6, gy + gh, gs); c.Disc(gx + 3, gy + gh, 3, gs); c.Rect(gx, gy + gh - 1, gx + 1, gy + gh + 1, new Color(0.25f, 0.3f, 0.28f)); } // stone
            }
            // Fog is painted last so it drifts over the grave bases.
            c.Fog(6, 24, new Color(0.6f, 0.85f, 0.7f), 0.3f);
        }

        static void Catacombs(Canvas c)
        {
            // The catacombs: brick walls, vaulted niches, stacked skulls, torches.
            c.Sky(new Color(0.1f, 0.06f, 0.05f), new Color(0.24f, 0.16f, 0.1f));
            // brick pattern
            for (int y = 0; y < H; y += 6)
            {
                // Mortar lines are drawn every 6 rows.
                c.Rect(0, y, W, y + 1, new Color(0.07f, 0.045f, 0.035f), 0.7f);
                // Vertical joints repeat every 12 pixels, and odd courses start at x = 6, giving a
                // staggered running bond.
                for (int x = (y / 6) % 2 * 6; x < W; x += 12) c.Rect(x, y, x + 1, y + 6, new Color(0.07f, 0.045f, 0.035f), 0.6f);
            }
            // vaulted niches
            Color niche = new Color(0.015f, 0.01f, 0.01f);
            foreach (int nx in new[] { 26, 80, 134 })
            {
                // A disc of the same radius centred on the rectangle's top turns each niche into a
                // round vault.
                c.Rect(nx - 13, 10, nx + 13, 64, niche); c.Disc(nx, 64, 13, niche);
                // Blends the lower part of each niche toward black.
                c.VGradientRect(nx - 13, 10, nx + 13, 40, new Color(0, 0, 0), new Color(0.08f, 0.04f, 0.03f), 0.5f);
            }
            // skulls stacked between the niches
            Color bone = new Color(0.82f, 0.76f, 0.62f);
            foreach (int sx in new[] { 53, 107 })
                for (int row = 0; row < 4; row++)
                    for (int k = -1; k <= 1; k++)
                    {
                        // Four rows of three skulls, 9 rows and 5 pixels apart; odd rows shift
                        // right by 2 so the stack interlocks.
                        int x = sx + k * 5 + (row % 2) * 2 - 1, y = 24 + row * 9;
                        c.Rect(x - 2, y, x + 2, y + 4, bone);
                        // Two dark pixels form the eye sockets, and the next line shades the crown
                        // pixel.
                        c.Set(x - 1, y + 2, niche); c.Set(x + 1, y + 2, niche);
                        c.Set(x, y, new Color(0.45f, 0.4f, 0.32f));
                    }
            // torch sconces
            foreach (int tx in new[] { 53, 107 })
            { c.Rect(tx, 70, tx + 1, 76, new Color(0.25f, 0.15f, 0.08f)); c.Disc(tx, 78, 2, new Color(1f, 0.85f, 0.4f)); c.Glow(tx, 78, 22, new Color(1f, 0.55f, 0.2f), 0.5f); }
            // floor shadow
            c.Rect(0, 0, W, 10, new Color(0.05f, 0.03f, 0.025f));
            // Low fog softens the floor edge.
            c.Fog(0, 18, new Color(0.4f, 0.3f, 0.2f), 0.2f);
        }

        static void DemonGate(Canvas c)
        {
            // Crimson night around the sigil eye.
            c.Sky(new Color(0.03f, 0f, 0f), new Color(0.32f, 0.03f, 0.02f));
            c.Stars(10, 13, 0.4f, 85);
            // A broad red glow goes down before the eye, which overwrites its centre opaquely.
            c.Glow(80, 58, 70, new Color(1f, 0.2f, 0.05f), 0.35f);
            // the eye: crimson iris with a pale centre (angular formula)
            for (int y = 18; y < 100; y++)
                for (int x = 44; x < 116; x++)
                {
                    // Normalised elliptical coordinates: the eye is 30 pixels wide and 38 tall on
                    // each side of (80, 58), and d <= 1 is inside it.
                    float dx = (x - 80) / 30f, dy = (y - 58) / 38f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d > 1f || (y < 58 && Mathf.Abs(x - 80) > 30)) continue;
                    float ang = Mathf.Atan2(dy, dx);
                    // sin(3·angle + 12·d) makes a three-armed swirl that twists as it goes
                    // outward.
                    float iris = 0.5f + 0.5f * Mathf.Sin(ang * 3f + d * 12f);
                    // The iris shades from pale at the centre to crimson at the edge, reaching
                    // full crimson at d ≈ 0.91.
                    Color col = Color.Lerp(new Color(1f, 0.92f, 0.6f), new Color(0.7f, 0.04f, 0.02f), Mathf.Clamp01(d * 1.1f));
                    // The swirl darkens by at most 35% times d, so it vanishes at the centre and
                    // is strongest near the rim.
                    c.Set(x, y, Color.Lerp(col, new Color(0.3f, 0f, 0f), iris * 0.35f * d), 1f);
                }
            // lid outline and rays
            Color lid = new Color(0.06f, 0.02f, 0.02f);
            // The ring arcs over the eye's top, and its two downward bars frame the sides.
            c.Ring(80, 58, 30, 38, lid);
            for (int i = 0; i < 9; i++)
            {
                // Nine spikes at angles 0 to π in steps of π/8 fan across the upper half. Each
                // spike's height is about 10·sin(a), so spikes shrink toward the sides.
                float a = Mathf.PI * i / 8f;
                c.Tri((int)(80 + Mathf.Cos(a) * 46), (int)(58 + Mathf.Sin(a) * 52), 3, (int)(58 + Mathf.Sin(a) * 42), lid);
            }
            // gate silhouette at the horizon
            c.Rect(36, 10, 124, 18, lid); c.Rect(28, 4, 132, 10, new Color(0.04f, 0.015f, 0.015f)); c.Rect(0, 0, 160, 4, new Color(0.02f, 0.005f, 0.005f));
            // Fog over the gate slabs blends their horizon edge.
            c.Fog(0, 22, new Color(1f, 0.25f, 0.1f), 0.22f);
        }

        static void Blackwood(Canvas c)
        {
            // Dark woods at night: pine silhouettes, will-o-wisps.
            c.Sky(new Color(0.015f, 0.04f, 0.03f), new Color(0.12f, 0.22f, 0.15f));
            c.Stars(20, 17, 0.5f, 80);
            c.Moon(40, 96, 8, new Color(0.85f, 1f, 0.85f), new Color(0.4f, 0.8f, 0.5f));
            // far pines then near pines, drawn back to front
            System.Random r = new System.Random(5);
            // One generator feeds both pine rows, so changing how many far pines are drawn also
            // moves every near pine.
            for (int x = -4; x < W; x += 7) c.Pine(x + r.Next(4), 34 + r.Next(6), 22 + r.Next(10), new Color(0.05f, 0.12f, 0.09f));
            // Fog sits between the two rows so the far pines fade and the near ones stay sharp.
            c.Fog(28, 44, new Color(0.5f, 0.8f, 0.6f), 0.18f);
            for (int x = -8; x < W; x += 13) c.Pine(x + r.Next(6), 16 + r.Next(6), 36 + r.Next(14), new Color(0.025f, 0.07f, 0.05f));
            // will-o-wisps
            Color wil = new Color(0.9f, 1f, 0.35f);
            (int, int)[] ws = { (30, 30), (71, 24), (112, 33), (95, 20) };
            // Each wisp is two pixels 3 apart with a small glow between them.
            foreach ((int wx, int wy) in ws) { c.Set(wx, wy, wil); c.Set(wx + 3, wy, wil); c.Glow(wx + 1, wy, 4, wil, 0.3f); }
            // foreground pines dark
            c.Pine(6, 0, 90, new Color(0.008f, 0.02f, 0.015f)); c.Pine(150, 0, 96, new Color(0.008f, 0.02f, 0.015f));
            // A dark ground ridge, followed by low fog, closes the bottom of the scene.
            c.Ridge(8, 3f, 0.10f, 8, new Color(0.01f, 0.025f, 0.02f));
            c.Fog(0, 16, new Color(0.5f, 0.8f, 0.6f), 0.15f);
        }

        static void Prison(Canvas c)
        {
            // The prison: iron bars, cells in the dark.
            c.Sky(new Color(0.05f, 0.04f, 0.04f), new Color(0.28f, 0.22f, 0.18f));
            c.Stars(12, 19, 0.4f, 90);
            Color stone = new Color(0.09f, 0.07f, 0.06f);
            // The wall runs from row 12 to 70, with battlements on its top edge.
            c.Rect(0, 12, 160, 70, stone);
            c.Battlements(0, 160, 70, stone);
            // barred lit cells along the wall
            foreach (int cx in new[] { 18, 52, 86, 120 })
                for (int row = 0; row < 2; row++)
                {
                    // Two rows of cells, 22 rows apart, at four positions along the wall.
                    int y = 26 + row * 22;
                    c.Rect(cx, y, cx + 14, y + 12, new Color(0.95f, 0.7f, 0.35f));
                    c.Glow(cx + 7, y + 6, 12, new Color(1f, 0.6f, 0.25f), 0.25f);
                    // Bars every 3 pixels, starting 2 in from each cell's left edge.
                    for (int x = cx + 2; x < cx + 14; x += 3) c.Rect(x, y, x + 1, y + 12, new Color(0.03f, 0.02f, 0.02f));
                }
            // cages hanging above
            Color iron = new Color(0.03f, 0.025f, 0.025f);
            (int, int)[] cages = { (44, 84), (100, 92), (140, 80) };
            foreach ((int kx, int ky) in cages)
            {
                // The chain runs from the cage top to row 120, which Rect clips to the canvas top.
                c.Rect(kx, ky + 10, kx + 1, 120, iron);
                c.Rect(kx - 5, ky, kx + 6, ky + 1, iron); c.Rect(kx - 5, ky + 10, kx + 6, ky + 11, iron);
                // Vertical bars every 2 pixels join the two hoops, 10 rows apart, into a cage.
                for (int b = kx - 5; b <= kx + 5; b += 2) c.Rect(b, ky, b + 1, ky + 11, iron);
                // A small triangle above the top hoop caps each cage.
                c.Tri(kx, ky + 14, 6, ky + 10, iron);
            }
            // a faint slanting shaft of light
            for (int y = 0; y < H; y++)
            {
                // t runs from 1 at the bottom row to about 0.008 at the top. The band spans x 50
                // to 106 at the bottom and about 20 to 26 at the top, so the shaft slants and
                // narrows. Its alpha rises from 0.035 to about 0.07.
                float t = (H - y) / (float)H;
                int w = (int)(20 + t * 30), cxw = (int)(26 + t * 80);
                c.Rect(w, y, cxw, y + 1, new Color(1f, 0.95f, 0.8f), 0.07f * (1 - t * 0.5f));
            }
            // A dark floor strip over the wall base and the shaft's foot.
            c.Rect(0, 0, W, 12, new Color(0.03f, 0.025f, 0.02f));
        }

        static void Parish(Canvas c)
        {
            // Blue-grey night, a church and its mirrored image in the water.
            c.Sky(new Color(0.02f, 0.06f, 0.09f), new Color(0.17f, 0.32f, 0.4f));
            c.Stars(28, 23, 0.55f, 75);
            c.Moon(34, 98, 10, new Color(0.88f, 0.96f, 1f), new Color(0.45f, 0.7f, 0.85f));
            // The church: clock tower + nave + lit windows.
            Color stone = new Color(0.03f, 0.06f, 0.08f);
            // Draws the church with every shape standing on baseY; mirror flips it below that
            // line.
            void Church(int baseY, bool mirror, float alpha)
            {
                // Reflects a row range around baseY: [y0, y1) becomes [2·baseY - y1, 2·baseY -
                // y0). With baseY 40, the nave's rows 40 to 62 map to 18 to 40, so the reflection
                // meets the church without overlapping it.
                void R(int x0, int y0, int x1, int y1, Color col)
                { c.Rect(x0, mirror ? baseY - (y1 - baseY) : y0, x1, mirror ? baseY - (y0 - baseY) : y1, col, alpha); }
                R(52, baseY, 100, baseY + 22, stone);              // nave
                R(100, baseY, 114, baseY + 52, stone);             // clock tower
                // Triangles cannot be flipped through R, so the mirrored roof and spire use
                // TriDown with the apex below.
                if (!mirror)
                { c.Tri(76, baseY + 36, 26, baseY + 22, stone); c.Tri(107, baseY + 70, 8, baseY + 52, stone); }
                else
                { c.TriDown(76, baseY - 36, 26, baseY - 22, stone, alpha); c.TriDown(107, baseY - 70, 8, baseY - 52, stone, alpha); }
                Color lit = new Color(1f, 0.9f, 0.55f);
                foreach (int wx in new[] { 60, 72, 84 }) R(wx, baseY + 8, wx + 3, baseY + 15, lit);
                R(105, baseY + 38, 109, baseY + 44, lit);          // clock face glow
            }
            // The order matters: the upright church first, then the water fills rows 0 to 39, then
            // the reflection is blended onto the water at 35%.
            Church(40, false, 1f);
            c.Rect(0, 0, W, 40, new Color(0.03f, 0.1f, 0.14f));    // water under the church
            Church(40, true, 0.35f);
            // reflection shimmer
            for (int y = 2; y < 40; y += 3)
            {
                // The moonlight streak under the moon at x ≈ 34 widens and narrows by up to 3
                // pixels per row.
                int off = (int)(Mathf.Sin(y * 1.7f) * 3f);
                // Alpha grows from 0.25 toward 0.45 closer to the shore.
                c.Rect(28 + off, y, 42 - off, y + 1, new Color(0.8f, 0.92f, 1f), 0.25f + 0.2f * y / 40f);
                // A faint full-width band on every third row gives the water a rippled look.
                c.Rect(0, y, W, y + 1, new Color(0.4f, 0.6f, 0.7f), 0.06f);
            }
            // small crosses on the shore
            foreach (int tx in new[] { 14, 128, 146 })
            { c.Rect(tx, 36, tx + 2, 48, stone); c.Rect(tx - 2, 44, tx + 4, 46, stone); }
            // Fog over rows 34 to 50 blurs the shoreline and the crosses.
            c.Fog(34, 50, new Color(0.6f, 0.8f, 0.9f), 0.2f);
        }

        static void Ruins(Canvas c)
        {
            // The Ruins: dead sun over a rusted ruin.
            c.Sky(new Color(0.14f, 0.06f, 0.08f), new Color(0.85f, 0.5f, 0.25f));
            // The moon routine, used low and large with warm colours, draws the sun.
            c.Moon(116, 52, 16, new Color(1f, 0.82f, 0.45f), new Color(1f, 0.5f, 0.2f));
            c.Ridge(34, 5f, 0.05f, 31, new Color(0.3f, 0.14f, 0.1f));
            Color sil = new Color(0.13f, 0.06f, 0.05f);
            // a ruined hall with crenellations and lit windows
            c.Rect(56, 66, 98, 96, sil);
            c.Battlements(56, 98, 96, sil);
            // A tall block with a pointed cap rises from the hall's roof.
            c.Rect(84, 96, 94, 108, sil);
            c.Tri(89, 114, 6, 108, sil);
            // Three small lit windows on the hall front.
            foreach ((int wx, int wy) in new[] { (62, 80), (72, 84), (88, 78) })
                c.Rect(wx, wy, wx + 3, wy + 5, new Color(1f, 0.7f, 0.3f));
            // the three dead trees, skeletal
            c.Line(62, 66, 50, 44, 3, sil); c.Line(50, 44, 54, 24, 3, sil);
            // Each tree is drawn as line segments running down from the hall's lower edge at row
            // 66 to the ground.
            c.Line(92, 66, 104, 46, 3, sil); c.Line(104, 46, 112, 26, 3, sil);
            c.Line(76, 66, 78, 30, 2, sil);
            // The foreground ridge covers the ground ends of the tree lines.
            c.Ridge(22, 3f, 0.08f, 33, new Color(0.08f, 0.035f, 0.03f));
            // tiny ruins far off
            Color far = new Color(0.05f, 0.025f, 0.02f);
            // Each far ruin is a tower from the ground to fy, with a small pointed cap and a wider
            // slab at its foot.
            foreach ((int fx, int fy) in new[] { (10, 44), (24, 30), (134, 50), (148, 34) })
            { c.Rect(fx, 0, fx + 8, fy, far); c.Tri(fx + 2, fy + 5, 3, fy, far); c.Rect(fx - 2, 0, fx + 10, 4, far); }
            // Warm haze over the horizon band.
            c.Fog(18, 32, new Color(1f, 0.6f, 0.3f), 0.2f);
        }

        static void Expanse(Canvas c)
        {
            // The Great Expanse: cosmic nebula, a gas giant, starport silhouettes.
            c.Sky(new Color(0.015f, 0.008f, 0.04f), new Color(0.2f, 0.08f, 0.3f));
            // Nebula clouds go under the stars so the stars stay crisp.
            c.Nebula(41, new Color(0.55f, 0.2f, 0.8f), 0.35f);
            // minY 0 lets stars fall anywhere on the canvas.
            c.Stars(90, 29, 0.8f, 0);
            // gas giant in the distance
            int cx = 80, cy = 78;
            for (int y = cy - 16; y <= cy + 16; y++)
                for (int x = cx - 40; x <= cx + 40; x++)
                {
                    // The body is lens-shaped: its half-height (1 - dx²)·15 is 15 at the centre
                    // and 0 at the ends. At x = 100, dx = 0.5 and half = 11.25.
                    float dx = (x - cx) / 40f;
                    float half = (1 - dx * dx) * 15;
                    // Shading runs from pale at the midline to violet at the edge, and a band up
                    // to 2 rows wider is outlined in dark purple.
                    if (Mathf.Abs(y - cy) <= half)
                        c.Set(x, y, Color.Lerp(new Color(0.95f, 0.9f, 0.95f), new Color(0.6f, 0.45f, 0.7f), Mathf.Abs(y - cy) / Mathf.Max(1f, half)), 1f);
                    else if (Mathf.Abs(y - cy) <= half + 2) c.Set(x, y, new Color(0.08f, 0.02f, 0.1f));
                }
            // Three concentric discs offset 3 pixels right form a glowing core, with a small white
            // highlight.
            c.Disc(cx + 3, cy, 11, new Color(0.62f, 0.3f, 0.95f));
            c.Disc(cx + 3, cy, 8, new Color(0.4f, 0.12f, 0.7f));
            c.Disc(cx + 3, cy, 5, new Color(0.02f, 0, 0.03f));
            c.Rect(cx + 6, cy + 4, cx + 8, cy + 6, Color.white);
            // A wide additive glow is laid over the planet and nearby sky.
            c.Glow(cx, cy, 60, new Color(0.7f, 0.4f, 1f), 0.25f);
            // drifting starports
            Color port = new Color(0.06f, 0.03f, 0.08f);
            // Fixed seed, so the starport shapes repeat on every call.
            System.Random r = new System.Random(3);
            foreach ((int px, int py, int m) in new[] { (18, 34, 9), (140, 40, 11), (60, 22, 6), (110, 16, 7), (36, 100, 5) })
            {
                // Each port is four overlapping discs with radius shrinking from m to m - 3,
                // jittered by up to m/2 horizontally and m/3 vertically; Next's upper bound is
                // exclusive, hence the +1. For m = 9, offsets are -4 to 4 in x and -3 to 3 in y.
                for (int i = 0; i < 4; i++) c.Disc(px + r.Next(-m / 2, m / 2 + 1), py + r.Next(-m / 3, m / 3 + 1), m - i, port);
                // A thin lit strip is blended near each port's upper edge.
                c.Rect(px - m + 2, py + m - 2, px + m - 2, py + m - 1, new Color(0.4f, 0.25f, 0.55f), 0.6f);
                c.Tri(px, py - m - 6, m - 2, py - m + 2, port);
            }
        }
    }
}
