/*
 * Builds the map's marker textures on the CPU from signed distance functions and caches each one
 * in a static slot. Get and Cone create a texture on first request, fill it from Paint or
 * ConePixels, and keep it until ResetStatics clears the slots at subsystem registration. Paint
 * turns an icon into an ordered list of Sketch layers, each a distance function built from the
 * shape helpers, with Min acting as union and Max as intersection. Sketch.Render then composites
 * those layers per pixel with Cover and Over. Frame and Ticks use the same helpers to paint a
 * round frame and its graduation at any size, and return raw pixels without caching.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo {
    // every map marker drawn as an SDF sketch: one outlined shape per layer, rendered layer by layer,
    // never a generated picture. the signed distance of each shape gives its outline and a soft ink
    // shadow for free, and Tinted tells which icons take the marker's tint
    public static class MapIcons {
        /// <summary>
        /// edge length in pixels of every icon built by Get; Paint and Sketch.Render take the size
        /// as a parameter, so other sizes are only possible when they are called directly
        /// </summary>
        public const int Size = 64;

        /// <summary>
        /// one slot per icon, indexed by the enum's integer value, so it holds icons whose value
        /// lies from 0 to 21; a null slot means that texture has not been built yet
        /// </summary>
        private static readonly Texture2D[] cache = new Texture2D[22];
        private static Texture2D cone;

        /// <summary>
        /// colour of every outline, inner line, frame edge and tick, and of several skull layers
        /// </summary>
        private static readonly Color Ink = new Color(0.09f, 0.08f, 0.11f);
        private static readonly Color White = Color.white;
        private static readonly Color Paper = new Color(1f, 0.94f, 0.8f);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {   // domain reload off, otherwise the cached textures survive restarts
            // only the references are dropped; the next Get or Cone call rebuilds the texture
            System.Array.Clear(cache, 0, cache.Length);
            cone = null;
        }

        /// <summary>
        /// returns the cached texture, or builds it once by painting at Size, uploading it with
        /// mips and storing it, so repeated calls for one icon return the same object
        /// </summary>
        public static Texture2D Get(MapIcon icon) {
            Texture2D cached = cache[(int)icon];
            if (cached != null) return cached;
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "Map icon " + icon };
            tex.filterMode = FilterMode.Trilinear;   // decimated mips keep the sketch's ink outline continuous at marker sizes
            tex.wrapMode = TextureWrapMode.Clamp;
            // hidden from the hierarchy and kept out of scene saves and unloads, which is why the
            // statics are cleared by hand
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels32(Paint(icon, Size));
            // regenerates the mip chain from level 0 and makes the texture non-readable, dropping
            // its CPU copy, so its pixels cannot be changed afterwards
            tex.Apply(true, true);
            return cache[(int)icon] = tex;
        }

        /// <summary>
        /// built on first read at a fixed 128 pixels with a 38 degree half angle and no mips;
        /// unlike Get, it ignores Size
        /// </summary>
        public static Texture2D Cone {
            get {
                if (cone != null) return cone;
                Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "Map view cone" };
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.HideAndDontSave;
                cone = tex;
                cone.SetPixels32(ConePixels(128, 38f));
                cone.Apply(false, true);
                return cone;
            }
        }

        // a white wedge opening upwards from the centre, soft at its sides and fading with distance
        public static Color32[] ConePixels(int size, float halfAngle) {
            Color32[] p = new Color32[size * size];
            float mid = size * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    // pixel centres are mapped to -1..1 with the origin in the middle; texture
                    // rows run bottom to top, so positive cy points up
                    float cx = (x + 0.5f - mid) / mid, cy = (y + 0.5f - mid) / mid;
                    float d = Mathf.Sqrt(cx * cx + cy * cy);
                    // angle from the upward axis in degrees: 0 straight up, 180 straight down,
                    // with both sides alike because of the Abs
                    float angle = Mathf.Abs(Mathf.Atan2(cx, cy) * Mathf.Rad2Deg);
                    // the wedge edge fades over 6 degrees inside halfAngle; with 38, a pixel at 35
                    // degrees gets (38 - 35) / 6 = 0.5, and any pixel at 32 or less gets full
                    // strength
                    float side = Mathf.Clamp01((halfAngle - angle) / 6f);
                    // fade reaches zero at d = 1, so everything outside the inscribed circle,
                    // corners included, is transparent
                    float fade = Mathf.Clamp01(1f - d);
                    // the last factor ramps alpha in from the centre: zero at d = 0 and full from
                    // d = 1/6 outwards
                    p[y * size + x] = new Color(1f, 1f, 1f, side * fade * fade * Mathf.Clamp01(d * 6f));
                }
            return p;
        }

        /// <summary>
        /// the enum's zero value counts as tinted as well, whichever icon that is
        /// </summary>
        public static bool Tinted(MapIcon i) {
            return i == default(MapIcon) || i == MapIcon.Dot || i == MapIcon.Hat || i == MapIcon.Flame || i == MapIcon.Torch
                || i == MapIcon.Skull || i == MapIcon.Horned || i == MapIcon.Pin;
        }

        private static Color C(int rgb) {
            // unpacks a 0xRRGGBB integer into an opaque colour; for example 0x80FF00 gives red
            // 128/255, about 0.502, green 1 and blue 0
            return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
        }

        private static Vector2 V(float x, float y) {
            return new Vector2(x, y);
        }

        private static Color Grey(float v) {
            return new Color(v, v, v);
        }

        public static Color32[] Paint(MapIcon icon, int size) {
            // layers draw in the order added, each over the ones before; an icon with no case
            // leaves the sketch empty and yields a fully transparent image
            Sketch s = new Sketch();
            switch (icon) {
                case MapIcon.Arrow:
                    s.Add(p => Poly(p, V(0f, 0.86f), V(0.64f, -0.72f), V(0f, -0.36f), V(-0.64f, -0.72f)), White);
                    // repeats the right half of the arrowhead in grey; passing false keeps this
                    // layer out of the inner line, so it shades one side
                    s.Add(p => Poly(p, V(0f, 0.86f), V(0.64f, -0.72f), V(0f, -0.36f)), Grey(0.72f), false);
                    break;
                case MapIcon.Dot:
                    s.Add(p => Circle(p, V(0f, 0f), 0.6f), Grey(0.85f));
                    s.Add(p => Circle(p, V(-0.18f, 0.2f), 0.24f), White, false);
                    break;
                case MapIcon.FreeChest:
                    s.Add(p => Star(p, V(0f, 0f), 0.98f, 0.66f, 10), C(16766525));
                    Chest(s, 0.72f);
                    break;
                case MapIcon.Chest:
                    Chest(s, 1f);
                    break;
                case MapIcon.Hat:
                    s.Add(p => Poly(p, V(-0.46f, -0.3f), V(0.46f, -0.3f), V(0.24f, 0.3f), V(0.66f, 0.72f), V(0.04f, 0.5f), V(-0.14f, 0.28f)), White);
                    s.Add(p => Ellipse(p, V(0f, -0.4f), V(0.9f, 0.22f)), Grey(0.82f));
                    // Max keeps only the points inside both shapes, here the crown polygon clipped
                    // to the box spanning y = -0.29 to -0.11, which gives a band
                    s.Add(p => Max(Poly(p, V(-0.46f, -0.3f), V(0.46f, -0.3f), V(0.24f, 0.3f), V(-0.14f, 0.28f)), Box(p, V(0f, -0.2f), V(1f, 0.09f))), Grey(0.38f));
                    s.Add(p => Star(p, V(0.06f, 0.18f), 0.16f, 0.07f, 5), Grey(0.92f), false);
                    break;
                case MapIcon.Flame:
                    s.Add(Flame(1f, 0f), Grey(0.88f));
                    break;
                case MapIcon.FlameCore:
                    // the fourth argument keeps this layer out of the shared outline and shadow,
                    // so the core gets only its own inner ink line
                    s.Add(Flame(0.48f, -0.2f), C(16773808), true, false);
                    break;
                case MapIcon.Torch:
                    s.Add(p => Poly(p, V(-0.16f, -0.2f), V(0.16f, -0.2f), V(0.36f, -0.78f), V(-0.36f, -0.78f)), Grey(0.55f));
                    // Max with p.y - 0.2 cuts the circle at y = 0.2 and keeps the lower part
                    s.Add(p => Max(Circle(p, V(0f, 0.2f), 0.7f), p.y - 0.2f), White);
                    s.Add(p => Ellipse(p, V(0f, 0.2f), V(0.7f, 0.17f)), Grey(0.3f));
                    break;
                case MapIcon.Skull:
                    Skull(s, false);
                    break;
                case MapIcon.Horned:
                    Skull(s, true);
                    break;
                case MapIcon.Seal:
                    s.Add(p => Diamond(p, 0.78f, 0.94f), C(13642015));
                    s.Add(p => Diamond(p, 0.5f, 0.62f), C(6032906));
                    s.Add(Drop(V(0f, -0.04f), 0.2f), C(16758694), false);
                    break;
                case MapIcon.SealBroken:
                    s.Add(p => Diamond(p, 0.78f, 0.94f), C(9343116));
                    s.Add(p => Diamond(p, 0.5f, 0.62f), C(3948350));
                    // Min joins two segments that meet at (-0.08, -0.26) into one bent stroke
                    s.Add(p => Min(Segment(p, V(-0.32f, 0f), V(-0.08f, -0.26f), 0.1f), Segment(p, V(-0.08f, -0.26f), V(0.36f, 0.3f), 0.1f)), C(8839294));
                    break;
                case MapIcon.GateShut:
                    s.Add(Arch(0.66f, 0.8f), C(9278364));
                    // Bars is negative only between the bars, so this intersection paints the gaps
                    // inside the smaller arch and leaves the bars in the colour of the layer
                    // beneath
                    s.Add(p => Max(Arch(0.54f, 0.68f, -0.06f)(p), Bars(p)), C(3816516), false);
                    s.Add(p => Box(p, V(0.42f, -0.5f), V(0.24f, 0.2f), 0.06f), C(15185214));
                    // -(p.y + 0.3) is negative above y = -0.3, so only the part of the ring from
                    // there up is kept
                    s.Add(p => Max(Ring(p, V(0.42f, -0.28f), 0.15f, 0.05f), -(p.y + 0.3f)), C(13225428), false);
                    break;
                case MapIcon.GateOpen:
                    s.Add(Arch(0.66f, 0.8f), C(6080944));
                    s.Add(Arch(0.4f, 0.56f, -0.24f), C(1911594));
                    break;
                case MapIcon.Door:
                    s.Add(Arch(0.58f, 0.8f), C(9199672));
                    // the stripe term is negative within 0.025 of x = -0.435, -0.145, 0.145 and
                    // 0.435 (a 0.29 period), and Max keeps those stripes only inside the arch
                    s.Add(p => Max(Arch(0.58f, 0.8f)(p), Mathf.Abs(Mathf.Repeat(p.x + 0.58f, 0.29f) - 0.145f) - 0.025f), C(6044962), false);
                    s.Add(p => Box(p, V(0f, -0.02f), V(0.8f, 0.12f), 0.03f), C(10133931));
                    s.Add(p => Box(p, V(0f, -0.32f), V(0.17f, 0.15f), 0.04f), C(15185214));
                    s.Add(p => Max(Ring(p, V(0f, -0.14f), 0.11f, 0.04f), -(p.y + 0.16f)), C(13225428), false);
                    break;
                case MapIcon.Portal:
                    s.Add(p => Circle(p, V(0f, 0f), 0.84f), C(10513663));
                    s.Add(p => Circle(p, V(0f, 0f), 0.62f), C(2758472));
                    s.Add(p => Spiral(p, 0.56f, 0.08f), C(7793663), false);
                    break;
                case MapIcon.Heart:
                    // union of two circles and a downward triangle whose top edge at y = 0.08 runs
                    // through both circles
                    s.Add(p => Min(Min(Circle(p, V(-0.33f, 0.2f), 0.4f), Circle(p, V(0.33f, 0.2f), 0.4f)), Poly(p, V(-0.7f, 0.08f), V(0.7f, 0.08f), V(0f, -0.78f))), C(15223391));
                    s.Add(p => Circle(p, V(-0.36f, 0.32f), 0.12f), C(16757696), false);
                    break;
                case MapIcon.Magnet:
                    // the ring cut to y <= 0.04 is a lower half ring, joined by Min with two boxes
                    // rising from its ends
                    s.Add(p => Min(Max(Ring(p, V(0f, 0.04f), 0.48f, 0.2f), p.y - 0.04f), Min(Box(p, V(-0.48f, 0.36f), V(0.2f, 0.32f)), Box(p, V(0.48f, 0.36f), V(0.2f, 0.32f)))), C(14172986));
                    s.Add(p => Min(Box(p, V(-0.48f, 0.58f), V(0.2f, 0.12f)), Box(p, V(0.48f, 0.58f), V(0.2f, 0.12f))), C(13883357));
                    break;
                case MapIcon.Coin:
                    s.Add(p => Circle(p, V(0f, 0f), 0.8f), C(15909198));
                    s.Add(p => Ring(p, V(0f, 0f), 0.6f, 0.035f), C(12158243), false);
                    s.Add(p => Star(p, V(0f, -0.02f), 0.4f, 0.17f, 5), C(16773040));
                    break;
                case MapIcon.Bomb:
                    s.Add(p => Circle(p, V(-0.08f, -0.14f), 0.64f), C(3026488));
                    s.Add(p => Box(p, V(0.28f, 0.42f), V(0.16f, 0.12f), 0.03f), C(5921382));
                    s.Add(p => Segment(p, V(0.32f, 0.52f), V(0.5f, 0.68f), 0.05f), C(11569762));
                    s.Add(p => Star(p, V(0.6f, 0.74f), 0.3f, 0.12f, 8), C(16766525));
                    s.Add(p => Circle(p, V(-0.32f, 0.08f), 0.14f), C(8026760), false);
                    break;
                case MapIcon.Alert:
                    s.Add(p => Star(p, V(0f, 0f), 0.95f, 0.66f, 12), C(16731708));
                    s.Add(p => Min(Box(p, V(0f, 0.16f), V(0.11f, 0.3f), 0.06f), Circle(p, V(0f, -0.38f), 0.12f)), Paper);
                    break;
                case MapIcon.Pin:
                    // down flips the drop so it points down; with r = 0.5 centred at y = 0.28, the
                    // tip lands at 0.28 - 2.3 * 0.5 = -0.87
                    s.Add(Drop(V(0f, 0.28f), 0.5f, true), White);
                    s.Add(p => Circle(p, V(0f, 0.3f), 0.18f), Grey(0.3f));
                    break;
            }
            return s.Render(size);
        }

        // body, lid, band and lock, scaled by k around the centre
        private static void Chest(Sketch s, float k) {
            // dividing p by k and multiplying the distance back by k scales the shape about the
            // origin while keeping a true distance, so outline width and anti-aliasing stay the
            // same; at k = 0.72 the body's half width of 0.78 becomes about 0.56
            s.Add(p => Box(p / k, V(0f, -0.24f), V(0.78f, 0.4f), 0.08f) * k, C(9067053));
            s.Add(p => Box(p / k, V(0f, 0.3f), V(0.78f, 0.24f), 0.14f) * k, C(11564344));
            s.Add(p => Box(p / k, V(0f, 0.06f), V(0.82f, 0.075f)) * k, C(14857284));
            s.Add(p => Box(p / k, V(0f, -0.02f), V(0.14f, 0.19f), 0.04f) * k, C(15912028));
        }

        /// <summary>
        /// horns are added first so the head draws over their roots; the three layers after the
        /// head pass false twice, so they are flat fills that do not widen the outline
        /// </summary>
        private static void Skull(Sketch s, bool horns) {
            if (horns) {
                s.Add(p => Poly(p, V(-0.42f, 0.42f), V(-0.62f, 0.62f), V(-0.86f, 0.94f), V(-0.74f, 0.52f), V(-0.5f, 0.26f)), Grey(0.9f));
                s.Add(p => Poly(p, V(0.42f, 0.42f), V(0.62f, 0.62f), V(0.86f, 0.94f), V(0.74f, 0.52f), V(0.5f, 0.26f)), Grey(0.9f));
            }
            s.Add(p => Min(Circle(p, V(0f, 0.12f), 0.6f), Box(p, V(0f, -0.4f), V(0.36f, 0.24f), 0.1f)), White);
            s.Add(p => Min(Circle(p, V(-0.24f, 0.06f), 0.17f), Circle(p, V(0.24f, 0.06f), 0.17f)), Ink, false);
            s.Add(p => Poly(p, V(0f, -0.08f), V(0.09f, -0.24f), V(-0.09f, -0.24f)), Ink, false);
            s.Add(p => Min(Box(p, V(-0.12f, -0.46f), V(0.025f, 0.13f)), Box(p, V(0.12f, -0.46f), V(0.025f, 0.13f))), Grey(0.35f), false);
        }

        // a flame: a round bulb smoothly joined to an upward tongue, scaled and lowered by drop
        private static System.Func<Vector2, float> Flame(float scale, float drop) {
            return p => {
                // shift first, then divide, so drop is in icon units rather than scaled ones;
                // multiplying the result by scale keeps it a true distance
                p = new Vector2(p.x, p.y - drop) / scale;
                float bulb = Circle(p, V(0f, -0.3f), 0.5f), tongue = Poly(p, V(-0.44f, -0.2f), V(0.44f, -0.2f), V(0.12f, 0.9f));
                return SmoothMin(bulb, tongue, 0.2f) * scale;
            };
        }

        // a drop: a circle smoothly drawn out to a point above it; down turns the point downwards
        private static System.Func<Vector2, float> Drop(Vector2 c, float r, bool down = false) {
            return p => {
                Vector2 q = p - c;
                if (down) q.y = -q.y;
                // the bulb is centred at -0.2 r and the triangle runs from -0.1 r up to a tip at
                // 2.3 r; the blend width grows with r, so the join looks the same at every size
                float bulb = Circle(q, V(0f, -r * 0.2f), r), point = Poly(q, V(-r * 0.86f, -r * 0.1f), V(r * 0.86f, -r * 0.1f), V(0f, r * 2.3f));
                return SmoothMin(bulb, point, r * 0.25f);
            };
        }

        // a rectangle topped by a half disc, a doorway's silhouette; shift moves it up or down
        private static System.Func<Vector2, float> Arch(float half, float height, float shift = 0f) {
            return p => {
                p.y -= shift;
                // spring is where the half disc starts; with half 0.66 and height 0.8 it is 0.14,
                // the box spans y = -0.8 to 0.14 and the disc tops out at 0.14 + 0.66 = 0.8, so
                // before the shift an arch always spans -height to height
                float spring = height - half;
                return Min(Box(p, V(0f, (spring - height) * 0.5f), V(half, (spring + height) * 0.5f)), Circle(p, V(0f, spring), half));
            };
        }

        // iron bars: a grid of upright and crossing stripes
        private static float Bars(Vector2 p) {
            // negative within 0.05 of the upright lines at x = -0.605, -0.275, 0.055 and 0.385;
            // along does the same for rows at y = -0.73, -0.31, 0.11 and 0.53
            float across = Mathf.Abs(Mathf.Repeat(p.x + 0.11f, 0.33f) - 0.165f) - 0.05f;
            float along = Mathf.Abs(Mathf.Repeat(p.y + 0.1f, 0.42f) - 0.21f) - 0.045f;
            // negating the union turns the bars into the outside, so the result is negative only
            // in the gaps between them
            return -Mathf.Min(across, along);
        }

        // Archimedean spiral filling the inside of radius r, its arms t thick
        private static float Spiral(Vector2 p, float r, float t) {
            float d = p.magnitude, a = Mathf.Atan2(p.y, p.x);
            float pitch = r * 0.42f;
            // along a ray n rises by 1 every pitch, and a full turn of angle shifts it by one; the
            // distance from n to the nearest integer, times pitch, is the radial distance to the
            // nearest arm
            float n = d / pitch - a / (2f * Mathf.PI);
            float arm = Mathf.Abs(n - Mathf.Round(n)) * pitch;
            // at and beyond r the value is at least t, so no arm is drawn outside radius r
            return d > r ? (d - r + t) : (arm - t);
        }

        // a round frame of radius r with a rim. back = drawn under the content: a soft ink shadow, the ink
        // outline and a mottled gold band; front = drawn over it: a bare ink edge and a soft inner shading
        public static Color32[] Frame(int size, float r, float rim, bool front) {
            const float fray = 8f;
            Color32[] p = new Color32[size * size];
            // px is frame units per pixel, chosen so that reach + fray meets the texture edge; r
            // and rim are therefore in frame units, while the Cover ramps stay one pixel wide at
            // any size
            float reach = r + rim, mid = size * 0.5f, px = (reach + fray) / mid;
            Color gold = new Color(0.94f, 0.87f, 0.7f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    Vector2 c = new Vector2((x + 0.5f - mid) * px, (y + 0.5f - mid) * px);
                    float d = Mathf.Sqrt(c.x * c.x + c.y * c.y);
                    Color pix = new Color(0, 0, 0, 0);
                    if (!front) {
                        // distance to a copy of the disc moved 3 units right and 5 down, blurred
                        // over 2.5 pixels
                        float shadow = Mathf.Sqrt((c.x - 3f) * (c.x - 3f) + (c.y + 5f) * (c.y + 5f));
                        pix = Over(pix, new Color(0, 0, 0, 0.5f * Cover(shadow - reach, px * 2.5f)));
                        pix = Over(pix, WithAlpha(Ink, Cover(d - reach, px)));
                        float broken = Cover(d - (reach - 3f), px) * (1f - Cover(d - (r + 1f), px));
                        // base of 0.94 plus up to 0.06 times MapPainter.Hash of the pixel with 7,
                        // darkened by up to 0.1 as d goes from r to reach
                        float mottle = 0.94f + 0.06f * MapPainter.Hash(x, y, 7) - 0.1f * Mathf.InverseLerp(r, reach, d);
                        pix = Over(pix, WithAlpha(gold * mottle, broken));
                    } else {
                        // a ring of ink from r - 2 to r + 1.5
                        float edge = Cover(d - (r + 1.5f), px) * (1f - Cover(d - (r - 2f), px));
                        // zero at r - 16, rising smoothly to 0.38 at r and cut off outside r by
                        // the Cover factor
                        float pad = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(r - 16f, r, d)) * 0.38f * Cover(d - r, px);
                        pix = Over(pix, WithAlpha(Ink, pad));
                        pix = Over(pix, WithAlpha(Ink, edge));
                    }
                    p[y * size + x] = pix;
                }
            return p;
        }

        // graduation around the frame: a tick every ten degrees, long every thirty, left out at the four
        // compass points, always drawn in ink
        public static Color32[] Ticks(int size, float r, float rim) {
            Color32[] p = new Color32[size * size];
            // same mapping as Frame with a margin of 8; span is half of the 10 degree step between
            // ticks
            float reach = r + rim, mid = size * 0.5f, span = 5f, px = (reach + 8f) / mid;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    Vector2 c = new Vector2((x + 0.5f - mid) * px, (y + 0.5f - mid) * px);
                    float d = Mathf.Sqrt(c.x * c.x + c.y * c.y);
                    // deg runs from straight up, positive to the right; from is the signed offset
                    // to the nearest multiple of 10, in -5..5, so for 62 degrees Repeat(67, 10) -
                    // 5 = 2
                    float deg = Mathf.Atan2(c.x, c.y) * Mathf.Rad2Deg, from = Mathf.Repeat(deg + span, span * 2f) - span;
                    // pixels within 5 degrees of 0, 90, 180 or 270 stay transparent, which also
                    // drops the long ticks there
                    if (Mathf.Abs(Mathf.Repeat(deg + 45f, 90f) - 45f) < span) continue;   // compass points stay bare
                    // for 62 degrees, Repeat(77, 30) - 15 = 2, which is under 5, so the tick at 60
                    // is long
                    bool long_ = Mathf.Abs(Mathf.Repeat(deg + 15f, 30f) - 15f) < span;
                    // arc length from the tick's centre line at this radius, so a tick keeps a
                    // constant width instead of widening outwards
                    float along = Mathf.Abs(from) * Mathf.Deg2Rad * d;
                    // ticks run outward from r + 4, 8 units for long ones and 4.5 for short ones;
                    // far is negative only inside that band
                    float apron = r + 4f, depth = long_ ? 8f : 4.5f, far = Mathf.Max(apron - d, d - (apron + depth));
                    float wide = long_ ? 1.3f : 0.9f;
                    float mask = Cover(Mathf.Max(along - wide, far), px);
                    p[y * size + x] = WithAlpha(Ink, mask * (long_ ? 0.85f : 0.55f));
                }
            return p;
        }

        private static float Cover(float d, float pixel) {
            // coverage for a surface at signed distance d: 0.5 on the edge, 1 once d <= -pixel / 2
            // and 0 once d >= pixel / 2; with pixel 0.1 and d -0.02 it gives 0.5 + 0.2 = 0.7
            return Mathf.Clamp01(0.5f - d / pixel);
        }

        private static Color Over(Color under, Color over) {
            // source-over with straight alpha: colours are weighted by alpha, then divided by the
            // combined alpha; half alpha over half alpha gives 0.75
            float alpha = over.a + under.a * (1f - over.a);
            // nothing covers the pixel; returning here avoids dividing by zero
            if (alpha <= 0f) return new Color(0, 0, 0, 0);
            Color mixed = (over * over.a + under * under.a * (1f - over.a)) / alpha;
            mixed.a = alpha;
            return mixed;
        }

        /// <summary>
        /// Color is a struct, so c is a copy and the caller's colour is left unchanged
        /// </summary>
        private static Color WithAlpha(this Color c, float a) {
            c.a = a;
            return c;
        }

        private static float Min(float a, float b) {
            return Mathf.Min(a, b);
        }

        private static float Max(float a, float b) {
            return Mathf.Max(a, b);
        }

        private static float SmoothMin(float a, float b, float k) {
            // once a and b differ by k or more, h is 0 or 1 and this is a plain min; when they are
            // equal the result dips k / 4 below both, so a = b = 0.1 with k = 0.2 gives 0.05
            float h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
            return Mathf.Lerp(b, a, h) - k * h * (1f - h);
        }

        private static float Circle(Vector2 p, Vector2 c, float r) {
            return (p - c).magnitude - r;
        }

        private static float Ring(Vector2 p, Vector2 c, float r, float t) {
            return Mathf.Abs((p - c).magnitude - r) - t;
        }

        private static float Ellipse(Vector2 p, Vector2 c, Vector2 r) {
            Vector2 q = new Vector2((p.x - c.x) / r.x, (p.y - c.y) / r.y);
            // zero exactly on the ellipse and negative inside; elsewhere it is an estimate scaled
            // by the smaller half axis
            return (q.magnitude - 1f) * Mathf.Min(r.x, r.y);
        }

        private static float Box(Vector2 p, Vector2 c, Vector2 half, float round = 0f) {
            // round is taken off the half size and added back as a corner radius, so the outer
            // extent stays half and only the corners round
            Vector2 q = new Vector2(Mathf.Abs(p.x - c.x) - half.x + round, Mathf.Abs(p.y - c.y) - half.y + round);
            Vector2 outside = new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f));
            return outside.magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - round;
        }

        private static float Segment(Vector2 p, Vector2 a, Vector2 b, float r) {
            Vector2 pa = p - a, ba = b - a;
            // h projects p onto the segment, clamped to its ends, which makes a capsule of radius
            // r; a must differ from b because the projection divides by the squared length
            float h = Mathf.Clamp01(Vector2.Dot(pa, ba) / Vector2.Dot(ba, ba));
            return (pa - ba * h).magnitude - r;
        }

        private static float Diamond(Vector2 p, float hx, float hy) {
            return Poly(p, V(0f, hy), V(hx, 0f), V(0f, -hy), V(-hx, 0f));
        }

        private static float Star(Vector2 p, Vector2 c, float outer, float inner, int points) {
            Vector2[] v = new Vector2[points * 2];
            for (int i = 0; i < v.Length; i++) {
                // vertex 0 points straight up and each next one turns pi / points, alternating
                // outer and inner radius; a 5-point star has 10 vertices 36 degrees apart
                float angle = Mathf.PI * 0.5f + i * Mathf.PI / points;
                float radius = (i & 1) == 0 ? outer : inner;
                v[i] = c + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            }
            return Poly(p, v);
        }

        // signed distance to a polygon, negative inside
        private static float Poly(Vector2 p, params Vector2[] v) {
            // distances stay squared until the single root at the end; the vertex list wraps, with
            // j trailing i and starting at the last vertex
            float dist = Vector2.Dot(p - v[0], p - v[0]), sign = 1f;
            for (int i = 0, j = v.Length - 1; i < v.Length; j = i, i++) {
                Vector2 e = v[j] - v[i], w = p - v[i];
                Vector2 b = w - e * Mathf.Clamp01(Vector2.Dot(w, e) / Vector2.Dot(e, e));
                dist = Mathf.Min(dist, Vector2.Dot(b, b));
                bool above = p.y >= v[i].y, below = p.y < v[j].y, left = e.x * w.y > e.y * w.x;
                // the sign flips each time an edge crosses a horizontal ray from p, so an odd
                // count, which means inside, leaves it negative
                if ((above && below && left) || (!above && !below && !left)) sign = -sign;
            }
            return sign * Mathf.Sqrt(dist);
        }

        // layers composite in order over a shared ink outline and shadow taken from every outlined layer;
        // inner layers also get an ink line just inside their own edge
        private sealed class Sketch {
            /// <summary>
            /// each layer pairs a distance function with its fill and its inner-line and outline
            /// flags
            /// </summary>
            private readonly List<(System.Func<Vector2, float> sdf, Color fill, bool inner, bool outline)> layers =
                new List<(System.Func<Vector2, float> sdf, Color fill, bool inner, bool outline)>();

            public void Add(System.Func<Vector2, float> sdf, Color fill, bool inner = true, bool outline = true) {
                layers.Add((sdf, fill, inner, outline));
            }

            public Color32[] Render(int size) {
                Color32[] pixels = new Color32[size * size];
                // icon space runs -1..1, so one pixel is 2 / size units (0.03125 at 64); the
                // outline reaches 3.4 pixels beyond the union of outlined shapes, and the inner
                // line lies about 1.3 pixels inside each shape
                float px = 2f / size, edge = 3.4f * px, inset = 1.3f * px;
                // sampling at p + offset moves the shapes the opposite way, so the shadow falls
                // 1.6 pixels right and 2.4 pixels down
                Vector2 shadowOffset = new Vector2(-1.6f * px, 2.4f * px);
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++) {
                        Vector2 p = new Vector2((x + 0.5f) * px - 1f, (y + 0.5f) * px - 1f);
                        // 1000 stands for nothing nearby, so with no outlined layer the outline
                        // and shadow stay fully transparent
                        float outline = 1000f, shadow = 1000f;
                        foreach (var layer in layers) {
                            if (!layer.outline) continue;
                            // Min over layers is their union, so the outline traces the combined
                            // silhouette rather than each shape
                            outline = Mathf.Min(outline, layer.sdf(p));
                            shadow = Mathf.Min(shadow, layer.sdf(p + shadowOffset));
                        }
                        Color pix = new Color(0, 0, 0, 0);
                        pix = Over(pix, new Color(0, 0, 0, 0.42f * Cover(shadow - edge, px * 1.6f)));
                        pix = Over(pix, WithAlpha(Ink, Cover(outline - edge, px)));
                        foreach (var layer in layers) {
                            float d = layer.sdf(p), cover = Cover(d, px);
                            if (cover <= 0f) continue;
                            // brightens toward the top, with a factor of 1.2 at p.y = 1 and 0.92
                            // at -1; the product also scaled alpha, so it is reset to 1
                            Color fill = layer.fill * (1.06f + 0.14f * p.y);
                            fill.a = 1f;
                            // this Cover is 1 at the shape's edge and 0 deeper than inset plus
                            // half a pixel, so ink lines the inside of the edge
                            if (layer.inner) fill = Color.Lerp(fill, Ink, Cover(-d - inset, px));
                            pix = Over(pix, WithAlpha(fill, cover));
                        }
                        pixels[y * size + x] = pix;
                    }
                return pixels;
            }
        }
    }
}
