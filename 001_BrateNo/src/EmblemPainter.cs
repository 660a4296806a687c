using System.Collections.Generic;
using UnityEngine;

namespace BrateNo;

/// <summary>
/// Paints glyphs on the CPU from exact signed distances. The union of an art's solid
/// layers gets an ink outline around it; each solid layer then gets an ink band at its
/// edge and a fill shaded by one light direction, lit on the upper left and shaded on
/// the lower right. The output is split into tiles, and a layer is sampled only in the
/// tiles it can reach.
/// </summary>
public static class EmblemPainter
{
    /// <summary>The default output sprite is Size x Size.</summary>
    public const int Size = 256;

    // In output units (2 across the height): how far the outline reaches past the union
    // of solid layers, and the width of the ink band on each solid layer's edge.
    const float Outline = 0.055f, Edge = 0.026f;
    /// <summary>How far the shading samples from each point: toward the shaded side, and toward the lit side.</summary>
    const float ShadeReach = 0.09f, LightReach = 0.04f;

    // Tiles of this many pixels share one cull; TileSlack widens the cull's reach, and
    // the ramp the shading takes across an edge.
    const int Tile = 16;
    /// <summary>
    /// At 1.5 a 16 pixel tile's cull radius is about 17 pixels' worth of distance, so nothing near
    /// a tile corner is left out.
    /// </summary>
    const float TileSlack = 1.5f;

    /// <summary>
    /// A composited layer: an exact signed distance (local space, unit in the same
    /// units as the shape coordinates, negative inside), and one color applied to
    /// wherever it is inside.
    /// </summary>
    public sealed class Layer
    {
        public System.Func<Vector2, float> D;
        public Color C;

        /// <summary>
        /// When true the shape joins the union the ink outline is drawn around, and is
        /// painted as an ink band at its edge with a shaded fill inside.
        /// </summary>
        public bool Solid;

        /// <summary>Edge-softening width for non-solid layers.</summary>
        public float Soft;
    }

    /// <summary>
    /// One glyph to paint, in a y-up space spanning (-aspect,-1)-(aspect,1) across the
    /// output. Its layers are stated in their own canonical frame, which
    /// <see cref="Scale"/> and <see cref="Shift"/> place in that space. The painter keeps
    /// the distances exact by multiplying back through <see cref="Scale"/> at sample time.
    /// </summary>
    public sealed class Art
    {
        public readonly List<Layer> Layers = new();

        /// <summary>Local = canonical * Scale + Shift.</summary>
        public Vector2 Shift;

        /// <summary>
        /// Enlarges the glyph about its <see cref="Shift"/>.
        /// </summary>
        public float Scale = 1f;

        /// <summary>Overall opacity of this glyph's art.</summary>
        public float Alpha = 1f;

        /// <summary>
        /// Scales the ink's outline, edge band and shading reach without moving the art:
        /// above 1 the ink goes heavier, below 1 lighter.
        /// </summary>
        public float InkWeight = 1f;

        public void Solid(Color c, System.Func<Vector2, float> d) => Layers.Add(new Layer { D = d, C = c, Solid = true });

        /// <summary>A flat fill with a short soft edge, for effects that must not have a perimeter; otherwise like an ink layer.</summary>
        public void Flat(Color c, System.Func<Vector2, float> d, float soft = 0f) => Layers.Add(new Layer { D = d, C = c, Soft = soft });

        /// <summary>A flat layer in the ink's colour.</summary>
        public void Ink(System.Func<Vector2, float> d, float alpha = 1f)
            => Flat(new Color(InkColor.r, InkColor.g, InkColor.b, alpha), d);
    }

    public static Color32[] Render(Art art, int n) => Render(new[] { art }, n, n);

    public static Color32[] Render(IList<Art> arts, int w, int h)
    {
        var maxLayers = 0;
        foreach (var art in arts) maxLayers = Mathf.Max(maxLayers, art.Layers.Count);
        // Sized to the largest layer count, so one pair of scratch arrays serves every art.
        var dist = new float[maxLayers];
        var live = new int[maxLayers];
        var acc = new float[w * h * 4];
        // One pixel in output units, with the height spanning 2. At h = 256 that is 0.0078125.
        var px = 2f / h;
        var aspect = (float)w / h;

        for (var y0 = 0; y0 < h; y0 += Tile)
        {
            for (var x0 = 0; x0 < w; x0 += Tile)
            {
                var x1 = Mathf.Min(x0 + Tile, w);
                var y1 = Mathf.Min(y0 + Tile, h);
                var centre = new Vector2((x0 + x1) * 0.5f * px - aspect, (y0 + y1) * 0.5f * px - 1f);
                // The tile's half-diagonal, widened by TileSlack. A full 16x16 tile gives 0.5 * px
                // * 22.6 * 1.5.
                var radius = 0.5f * px * Mathf.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)) * TileSlack;
                foreach (var art in arts)
                {
                    var layers = art.Layers;
                    var scale = art.Scale;
                    var weight = art.InkWeight;
                    var outline = Outline * weight;
                    var edge = Edge * weight;
                    var shadeReach = ShadeReach * weight;
                    var lightReach = LightReach * weight;
                    // Shift and Scale move the point into the art's canonical frame; multiplying
                    // the distance by scale brings it back to output units.
                    var tileLocal = (centre - art.Shift) / scale;

                    // Only the layers that can reach this tile are sampled in it.
                    var count = 0;
                    for (var i = 0; i < layers.Count; i++)
                    {
                        var layer = layers[i];
                        // Solid layers reach as far as their outline plus edge band, and non-solid
                        // layers as far as their soft edge, each with a pixel or two of margin.
                        var reach = layer.Solid ? outline + edge + 2f * px : Mathf.Max(px, layer.Soft) + px;
                        // A layer whose tile-centre distance stays at or beyond reach + radius
                        // cannot touch any pixel in the tile, so it is not sampled there.
                        if (layer.D(tileLocal) * scale < reach + radius) live[count++] = i;
                    }
                    if (count == 0) continue;

                    for (var y = y0; y < y1; y++)
                    {
                        for (var x = x0; x < x1; x++)
                        {
                            var p = (new Vector2((x + 0.5f) * px - aspect, (y + 0.5f) * px - 1f) - art.Shift) / scale;
                            var union = float.MaxValue;
                            for (var k = 0; k < count; k++)
                            {
                                var index = live[k];
                                dist[index] = layers[index].D(p) * scale;
                                // union covers only the solid layers that were sampled; with none,
                                // it stays at MaxValue and the outline gets no coverage.
                                if (layers[index].Solid) union = Mathf.Min(union, dist[index]);
                            }

                            float r = 0f, g = 0f, b = 0f, a = 0f;
                            void Over(Color c, float cover)
                            {
                                if (cover <= 0f) return;
                                // Each colour is composited over the one before it, so layers are
                                // drawn in list order with later layers on top.
                                r = c.r * cover + r * (1f - cover);
                                g = c.g * cover + g * (1f - cover);
                                b = c.b * cover + b * (1f - cover);
                                a = cover + a * (1f - cover);
                            }

                            // The outline goes down first, so the solid layers painted after it
                            // cover it everywhere except the band outside their union.
                            Over(InkColor, Cover(union - outline, px));
                            for (var k = 0; k < count; k++)
                            {
                                var index = live[k];
                                var layer = layers[index];
                                if (!layer.Solid)
                                {
                                    Over(layer.C, layer.C.a * Cover(dist[index], Mathf.Max(px, layer.Soft)));
                                    continue;
                                }
                                // Skips a pixel that sits more than a pixel outside the edge band,
                                // where neither the band nor the fill can show.
                                if (dist[index] - edge * 0.5f >= px) continue;
                                Over(InkColor, Cover(dist[index] - edge * 0.5f, px));
                                // The fill stops half an edge inside the layer's edge, and the ink
                                // band shows in the space between.
                                var fill = Cover(dist[index] + edge * 0.5f, px);
                                if (fill <= 0f) continue;
                                // Samples the layer a short way toward Away. Where that point
                                // falls outside the shape, this edge faces the shade, and the
                                // result ramps over px * TileSlack.
                                var shade = Mathf.Clamp01(0.5f + layer.D(p + Away * (shadeReach / scale)) * scale / (px * TileSlack));
                                // Multiplied by 1 - shade so that where both apply, the shade
                                // wins.
                                var light = Mathf.Clamp01(0.5f + layer.D(p - Away * (lightReach / scale)) * scale / (px * TileSlack)) * (1f - shade);
                                var lit = Color.Lerp(layer.C, Color.Lerp(layer.C, Color.white, 0.4f), light);
                                Over(Color.Lerp(lit, Color.Lerp(layer.C, InkColor, 0.42f), shade), fill);
                            }

                            if (a <= 0f) continue;
                            var o = (y * w + x) * 4;
                            var alpha = art.Alpha;
                            // Each art is composited over the arts before it. acc holds
                            // premultiplied colour, since r, g and b are already weighted by
                            // cover.
                            var keep = 1f - a * alpha;
                            acc[o] = r * alpha + acc[o] * keep;
                            acc[o + 1] = g * alpha + acc[o + 1] * keep;
                            acc[o + 2] = b * alpha + acc[o + 2] * keep;
                            acc[o + 3] = a * alpha + acc[o + 3] * keep;
                        }
                    }
                }
            }
        }

        var pixels = new Color32[w * h];
        for (var i = 0; i < pixels.Length; i++)
        {
            var alpha = acc[i * 4 + 3];
            // Turns premultiplied colour back into straight colour for Color32. Near-zero alpha is
            // written as clear black so the division cannot blow up.
            pixels[i] = alpha > 0.0001f
                ? new Color32(Byte(acc[i * 4] / alpha), Byte(acc[i * 4 + 1] / alpha), Byte(acc[i * 4 + 2] / alpha), Byte(alpha))
                : new Color32(0, 0, 0, 0);
        }
        return pixels;
    }

    static float Cover(float d, float width) => Mathf.Clamp01(0.5f - d / width);

    static byte Byte(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);

    public static Vector2 V(float x, float y) => new(x, y);

    /// <summary>Mirrors a point across the vertical axis, for shapes symmetric about it.</summary>
    public static Vector2 M(Vector2 p) => new(Mathf.Abs(p.x), p.y);

    public static Vector2 Polar(float r, float deg)
        => new Vector2(Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad)) * r;

    public static Vector2 Rot(Vector2 v, float deg)
    {
        var rad = deg * Mathf.Deg2Rad;
        var cos = Mathf.Cos(rad);
        var sin = Mathf.Sin(rad);
        return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
    }

    public static Vector2 Local(Vector2 p, Vector2 pivot, float lean, Vector2 at) => Rot(p - pivot, -lean) + at;

    public static float Circle(Vector2 p, float x, float y, float r)
        => Mathf.Sqrt((p.x - x) * (p.x - x) + (p.y - y) * (p.y - y)) - r;

    public static float Ring(Vector2 p, float x, float y, float r, float half) => Mathf.Abs(Circle(p, x, y, r)) - half;

    public static float Ellipse(Vector2 p, float x, float y, float rx, float ry, float deg = 0f)
    {
        var q = Rot(new Vector2(p.x - x, p.y - y), -deg);
        var k0 = Mathf.Sqrt(q.x * q.x / (rx * rx) + q.y * q.y / (ry * ry));
        var k1 = Mathf.Sqrt(q.x * q.x / (rx * rx * rx * rx) + q.y * q.y / (ry * ry * ry * ry));
        // Also catches NaN, since the negated comparison is true for it. At the centre k1 is 0 and
        // the deepest inside value is returned.
        if (!(k1 > 1e-6f)) return -Mathf.Min(rx, ry);
        // An approximation of the distance, exact on the curve itself, so values away from the
        // edge are only close.
        return k0 * (k0 - 1f) / k1;
    }

    public static float Box(Vector2 p, float x, float y, float hx, float hy, float round = 0f, float deg = 0f)
    {
        var q = Rot(new Vector2(p.x - x, p.y - y), -deg);
        var dx = Mathf.Abs(q.x) - hx + round;
        var dy = Mathf.Abs(q.y) - hy + round;
        var ox = Mathf.Max(dx, 0f);
        var oy = Mathf.Max(dy, 0f);
        return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - round;
    }

    /// <summary>A segment from <paramref name="a"/> to <paramref name="b"/> whose radius runs from <paramref name="ra"/> to <paramref name="rb"/>.</summary>
    public static float Seg(Vector2 p, Vector2 a, Vector2 b, float ra, float rb)
    {
        var px = p.x - a.x;
        var py = p.y - a.y;
        var bx = b.x - a.x;
        var by = b.y - a.y;
        // Clamped to the segment's ends; the 1e-8 floor keeps a zero-length segment from dividing
        // by zero, so it acts as a circle.
        var t = Mathf.Clamp01((px * bx + py * by) / Mathf.Max(1e-8f, bx * bx + by * by));
        var dx = px - bx * t;
        var dy = py - by * t;
        return Mathf.Sqrt(dx * dx + dy * dy) - Mathf.Lerp(ra, rb, t);
    }

    public static float Stroke(Vector2 p, Vector2[] pts, float[] r)
    {
        var best = float.MaxValue;
        // The radius of point i is r[i], so r must be at least as long as pts. Fewer than two
        // points returns MaxValue.
        for (var i = 1; i < pts.Length; i++) best = Mathf.Min(best, Seg(p, pts[i - 1], pts[i], r[i - 1], r[i]));
        return best;
    }

    public static float Poly(Vector2 p, params Vector2[] v)
    {
        var best = (p - v[0]).sqrMagnitude;
        var sign = 1f;
        for (int i = 0, j = v.Length - 1; i < v.Length; j = i, i++)
        {
            var e = v[j] - v[i];
            var w = p - v[i];
            var off = w - e * Mathf.Clamp01(Vector2.Dot(w, e) / Mathf.Max(1e-8f, Vector2.Dot(e, e)));
            best = Mathf.Min(best, off.sqrMagnitude);
            var above = p.y >= v[i].y;
            var below = p.y < v[j].y;
            var left = e.x * w.y > e.y * w.x;
            // Counts edge crossings for even-odd inside testing. Each crossing flips the sign, so
            // inside comes out negative.
            if (above && below && left || !above && !below && !left) sign = -sign;
        }
        return sign * Mathf.Sqrt(best);
    }

    public static float Nearest(Vector2 p, Vector2[][] polys)
    {
        var best = float.MaxValue;
        foreach (var poly in polys) best = Mathf.Min(best, Poly(p, poly));
        return best;
    }

    /// <summary>Signed distance of <paramref name="p"/> from the line through <paramref name="a"/> and <paramref name="b"/>.</summary>
    public static float Side(Vector2 p, Vector2 a, Vector2 b)
    {
        var dir = b - a;
        return (dir.x * (p.y - a.y) - dir.y * (p.x - a.x)) / dir.magnitude;
    }

    /// <summary>A smooth minimum of two distances, blended over <paramref name="k"/>.</summary>
    public static float Smooth(float a, float b, float k)
    {
        var t = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
        return Mathf.Lerp(b, a, t) - k * t * (1f - t);
    }

    public static Vector2[] Cubic(Vector2 a, Vector2 b, Vector2 c, Vector2 d, int n = 12)
    {
        var pts = new Vector2[n];
        for (var i = 0; i < n; i++)
        {
            // n must be at least 2: with n = 1 this is 0/0 and the point is NaN.
            var t = (float)i / (n - 1);
            var u = 1f - t;
            pts[i] = a * (u * u * u) + b * (3f * u * u * t) + c * (3f * u * t * t) + d * (t * t * t);
        }
        return pts;
    }

    public static Vector2[] ArcPoints(Vector2 c, float r, float fromDeg, float toDeg, int n)
    {
        var pts = new Vector2[n];
        // The same rule applies here: n of 1 gives a NaN angle.
        for (var i = 0; i < n; i++) pts[i] = c + Polar(r, Mathf.Lerp(fromDeg, toDeg, (float)i / (n - 1)));
        return pts;
    }

    public static float[] Taper(int n, System.Func<float, float> width)
    {
        var r = new float[n];
        // The Max keeps n = 1 from dividing by zero; that single point takes width(0).
        for (var i = 0; i < n; i++) r[i] = width((float)i / Mathf.Max(1, n - 1));
        return r;
    }

    public static readonly Color InkColor = new(0.09f, 0.082f, 0.11f);
    public static readonly Color Paper = new(1.00f, 0.94f, 0.80f);
    public static readonly Color Bone = new(0.95f, 0.90f, 0.77f);
    public static readonly Color Steel = new(0.70f, 0.74f, 0.80f);
    public static readonly Color Gold = new(1.00f, 0.78f, 0.25f);
    public static readonly Color Blood = new(0.85f, 0.13f, 0.16f);
    public static readonly Color Wood = new(0.55f, 0.35f, 0.19f);

    // Down and to the right: edges facing it are shaded, edges facing away are lit.
    static readonly Vector2 Away = new(0.6f, -0.8f);
}
