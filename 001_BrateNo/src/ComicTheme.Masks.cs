/*
 * Builds alpha-mask textures from code and draws tinted shapes with them. Each texture is made on
 * first access through its property and cached in a static field. Every one goes through Mask,
 * which makes all pixels white and takes alpha from a per-pixel function, so colour is chosen only
 * at draw time via CollectorCards.Tex. The random masks use fixed seeds, so they come out the same
 * on every run. The outlined helpers draw the same mask twice, larger in Ink and then in the fill
 * colour, and Line briefly changes GUI.matrix and puts it back.
 */
using UnityEngine;

namespace BrateNo
{
    // Generated mask textures and the shapes drawn with them.
    public static partial class ComicTheme
    {
        /// <summary>
        /// The null test uses Unity's equality, so a cached texture that has been destroyed reads
        /// as null and is rebuilt.
        /// </summary>
        public static Texture2D DiscTex { get { return disc != null ? disc : (disc = MakeDisc(64)); } }
        public static Texture2D StarburstTex { get { return starburst != null ? starburst : (starburst = MakeStar(128, 14, 0.7f, 0.18f, 11)); } }
        public static Texture2D Star { get { return star != null ? star : (star = MakeStar(64, 5, 0.45f, 0f, 0)); } }
        public static Texture2D Burst { get { return burst != null ? burst : (burst = MakeBurst(256, 12)); } }
        public static Texture2D Halftone { get { return halftone != null ? halftone : (halftone = MakeHalftone(256, 192, 9f)); } }
        public static Texture2D Grain { get { return grain != null ? grain : (grain = MakeGrain(128)); } }
        public static Texture2D Torn { get { return torn != null ? torn : (torn = MakeTorn(128, 20)); } }

        /// <summary>
        /// All null until their property is first read.
        /// </summary>
        static Texture2D disc, starburst, star, burst, halftone, grain, torn;

        // White texture whose alpha comes from the given function.
        static Texture2D Mask(int w, int h, TextureWrapMode wrap, System.Func<int, int, float> alpha)
        {
            // No mipmaps; HideAndDontSave keeps the texture out of the hierarchy and out of saved
            // scenes and assets.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = wrap;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(x, y)) * 255f));
            t.SetPixels32(px);
            // Apply uploads the pixels; without it the texture would keep its initial contents.
            t.Apply();
            return t;
        }

        static Texture2D MakeDisc(int n)
        {
            // Alpha is radius minus distance plus 0.5, a one-pixel ramp at the edge. For n = 64, c
            // is 32 and rad is 31, so a pixel centre 31 from the middle gets alpha 0.5.
            float c = n * 0.5f, rad = c - 1f;
            return Mask(n, n, TextureWrapMode.Clamp, (x, y) =>
            {
                float dx = x + 0.5f - c, dy = y + 0.5f - c;
                return rad - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f;
            });
        }

        static Texture2D MakeStar(int n, int points, float inner, float jitter, int seed)
        {
            var rnd = new System.Random(seed);
            var tips = new float[points];
            // Each point gets its own length factor between 1 - jitter and 1; with jitter 0, as in
            // Star, every point is equal.
            for (int i = 0; i < points; i++) tips[i] = 1f - jitter * (float)rnd.NextDouble();
            float c = n * 0.5f, outer = c - 1.5f, step = (2f * Mathf.PI) / points;
            return Mask(n, n, TextureWrapMode.Clamp, (x, y) =>
            {
                float dx = x + 0.5f - c, dy = y + 0.5f - c;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // f is the angle in units of point spacing, shifted a quarter turn so a point lies
                // on the +y axis; k is the nearest point and tip runs from 0 at a point to 1
                // halfway between points.
                float f = (Mathf.Atan2(dy, dx) - Mathf.PI * 0.5f) / step;
                int k = Mathf.RoundToInt(f);
                float tip = Mathf.Abs(f - k) * 2f;
                // The double modulo maps the negative k from Atan2 into range: with 5 points, k =
                // -2 gives 3.
                float edge = Mathf.Lerp(outer * tips[((k % points) + points) % points], outer * inner, tip);
                return edge - d + 0.5f;
            });
        }

        static Texture2D MakeBurst(int n, int wedges)
        {
            float c = n * 0.5f, half = wedges * 0.5f;
            return Mask(n, n, TextureWrapMode.Clamp, (x, y) =>
            {
                float dx = x + 0.5f - c, dy = y + 0.5f - c;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // sin(angle × wedges/2) makes wedges alternating lobes around the circle (6
                // positive and 6 negative for 12); scaling by r sharpens the edges with distance,
                // and SmoothStep fades the centre out within 24 pixels.
                float a = Mathf.Sin(Mathf.Atan2(dy, dx) * half) * r / half;
                return Mathf.Clamp01(0.5f + a) * Mathf.SmoothStep(0f, 1f, r / 24f);
            });
        }

        // Dot size falls off as y grows.
        static Texture2D MakeHalftone(int w, int h, float spacing)
        {
            return Mask(w, h, TextureWrapMode.Clamp, (x, y) =>
            {
                float dot = 0f;
                // Only the 3×3 nearest dot centres can reach a pixel; odd rows are shifted by half
                // the spacing.
                int rowCentre = Mathf.FloorToInt(y / spacing);
                for (int row = rowCentre - 1; row <= rowCentre + 1; row++)
                {
                    float offset = (row & 1) * spacing * 0.5f;
                    int colCentre = Mathf.RoundToInt((x - offset) / spacing);
                    for (int col = colCentre - 1; col <= colCentre + 1; col++)
                    {
                        float cx = col * spacing + offset, cy = row * spacing;
                        // Dot size depends on the dot's row, not the pixel's. With h = 192 and
                        // spacing 9, row 0 gets radius 4.32, and rows at cy ≥ 171.9 get 0 and are
                        // skipped.
                        float value = 1f - Mathf.Clamp01(cy / (h - 1f));
                        float rad = spacing * 0.48f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 1f, value));
                        if (rad <= 0.2f) continue;
                        float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                        dot = Mathf.Max(dot, rad - d + 0.5f);
                    }
                }
                return dot;
            });
        }

        static Texture2D MakeGrain(int n)
        {
            // Seed 7: about 30% of pixels get a speck of up to 0.55 alpha, and then 18 strokes of
            // length 4 to 12 are set to 0.7; the modulo wraps strokes so the Repeat texture tiles.
            var rnd = new System.Random(7);
            var mask = new float[n * n];
            for (int i = 0; i < mask.Length; i++)
                mask[i] = rnd.NextDouble() < 0.3 ? (float)rnd.NextDouble() * 0.55f : 0f;
            for (int i = 0; i < 18; i++)
            {
                int x = rnd.Next(n), y = rnd.Next(n), len = 4 + rnd.Next(9);
                bool horizontal = rnd.Next(2) == 0;
                for (int s = 0; s < len; s++)
                    mask[((y + (horizontal ? 0 : s)) % n) * n + ((x + (horizontal ? s : 0)) % n)] = 0.7f;
            }
            return Mask(n, n, TextureWrapMode.Repeat, (x, y) => mask[y * n + x]);
        }

        static Texture2D MakeTorn(int w, int h)
        {
            var rnd = new System.Random(3);
            var noise = new float[w];
            for (int i = 0; i < w; i++) noise[i] = (float)rnd.NextDouble() * 4f - 2f;
            var edge = new float[w];
            for (int x = 0; x < w; x++)
            {
                // The noise is smoothed with 1-2-1 weights that wrap around, and the sines run
                // whole cycles over the width, so the edge joins up when repeated; noise above 1.7
                // adds a 2.5 spike.
                float smooth = (noise[(x + w - 1) % w] + noise[x] * 2f + noise[(x + 1) % w]) * 0.25f;
                float t = x * Mathf.PI * 2f / w;
                edge[x] = h * 0.4f + 2.4f * Mathf.Sin(t * 2f + 1f) + 1.6f * Mathf.Sin(t * 5f) + smooth + (noise[x] > 1.7f ? 2.5f : 0f);
            }
            // Pixels whose h - 1 - y exceeds edge[x] are opaque, with a half-pixel ramp at the
            // ragged line.
            return Mask(w, h, TextureWrapMode.Repeat, (x, y) => h - 1 - y - edge[x] + 0.5f);
        }

        // Mask and colour stay separate, so the same art can take any colour.
        public static void Tex(Rect r, Texture tex, Color c)
        {
            // The full 0..1 UV rect shows the whole mask once.
            CollectorCards.Tex(r, tex, new Rect(0, 0, 1, 1), c);
        }

        public static void Disc(Vector2 c, float radius, Color col)
        {
            Tex(new Rect(c.x - radius, c.y - radius, radius * 2f, radius * 2f), DiscTex, col);
        }

        public static void InkDisc(Vector2 c, float radius, Color fill, float rim = 2.5f)
        {
            // The fill disc is smaller by rim, so an Ink ring of width rim shows around it.
            Disc(c, radius, Ink);
            Disc(c, radius - rim, fill);
        }

        public static void Starburst(Rect r, Color fill, float rim = 3f)
        {
            // The ink copy is expanded by rim on every side before the fill is drawn over it.
            Tex(CollectorCards.Inset(r, -rim), StarburstTex, Ink);
            Tex(r, StarburstTex, fill);
        }

        public static void Plate(Rect r, Color fill, float border = 2f)
        {
            UIKit.Fill(r, Ink);
            UIKit.Fill(CollectorCards.Inset(r, border), fill);
        }

        // Stroked as a rotated quad.
        public static void Line(Vector2 a, Vector2 b, Color col, float thick)
        {
            // The segment is drawn as a filled rect along the x axis under a rotation about a, and
            // each end overhangs by thick/2. Segments shorter than 0.5 are skipped. The rotation
            // is multiplied onto the current matrix, so outer scaling is kept, and the matrix is
            // restored so later drawing isn't rotated.
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < 0.5f) return;
            Matrix4x4 m = GUI.matrix;
            GUI.matrix = m * CollectorCards.Turn(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
            UIKit.Fill(new Rect(a.x - thick * 0.5f, a.y - thick * 0.5f, len + thick, thick), col);
            GUI.matrix = m;
        }

        public static void BurstIn(Rect r, Vector2 focus, float size, Color c)
        {
            float left = focus.y - size * 0.5f, top = focus.x - size * 0.5f;
            // The UV picks the part of a size×size burst centred on focus that lies under r, with
            // v flipped because GUI y grows downward. For focus (100,100), size 200 and r =
            // (50,50,100,100), the UV is (0.25, 0.25, 0.5, 0.5), the central half.
            var uv = new Rect((r.x - top) / size, 1f - (r.yMax - left) / size, r.width / size, r.height / size);
            CollectorCards.Tex(r, Burst, uv, c);
        }

        public static void GrainIn(Rect r, Color c)
        {
            // The UV comes from the rect's own position divided by the 128 texture size, so grain
            // stays fixed to GUI space and repeats every 128 units.
            CollectorCards.Tex(r, Grain, new Rect(r.x / 128f, r.y / 128f, r.width / 128f, r.height / 128f), c);
        }

        public static void TornEdge(float x, float y, float width, Color c, float phase = 0f)
        {
            // The strip is 20 high, to match the torn mask; the width repeats the mask every 128
            // units, and phase shifts it sideways.
            CollectorCards.Tex(new Rect(x, y, width, 20f), Torn, new Rect(phase, 0f, width / 128f, 1f), c);
        }
    }
}
