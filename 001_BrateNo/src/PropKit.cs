using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Drawing helpers for <see cref="PropGrid"/> props: colours from hex, shading and jitter, and
    /// the shapes the prop designs are built from. Boxes are given by two corners with both ends
    /// included, as in PropGrid.Box. The Var shapes jitter the colour of every voxel they set, a
    /// step at a time from the random stream the design is handed, so a prop's surface reads as
    /// hand-made but comes out the same for the same seed.
    ///
    /// A glowing colour is marked in its alpha: <see cref="Glow"/> lowers it below 1, and
    /// <see cref="PropModel.Bake"/> gives such voxels an emissive material at full alpha.
    /// </summary>
    public static class PropKit
    {
        /// <summary>The alpha that marks a glowing colour.</summary>
        public const float GlowAlpha = 0.5f;

        /// <summary>How much one shade step brightens (or, negative, darkens) a colour.</summary>
        const float Step = 1.15f;

        /// <summary>How much one jitter step moves a colour's brightness.</summary>
        const float JitterStep = 0.03f;

        public static Color Hex(int rgb)
        {
            return new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }

        /// <summary>The colour marked to glow.</summary>
        public static Color Glow(Color c)
        {
            c.a = GlowAlpha;
            return c;
        }

        /// <summary>Whether a colour was marked by <see cref="Glow"/>.</summary>
        public static bool IsGlow(Color c) => c.a < 1f;

        /// <summary>Lighter for positive steps, darker for negative ones, 15% a step; alpha (and so a glow mark) is kept.</summary>
        public static Color Shade(Color c, int steps = -1)
        {
            float k = Mathf.Pow(Step, steps);
            return new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), c.a);
        }

        /// <summary>The colour's brightness moved by up to <paramref name="amount"/> steps of 3% either way; 0 leaves it as it is.</summary>
        public static Color Jitter(Color c, System.Random r, int amount = 2)
        {
            if (amount <= 0) return c;
            float k = 1f + r.Next(-amount, amount + 1) * JitterStep;
            return new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), c.a);
        }

        /// <summary>A random float from a to b.</summary>
        public static float RF(System.Random r, float a, float b)
        {
            return a + (b - a) * (float)r.NextDouble();
        }

        /// <summary>A box of jittered voxels; corners in any order, both included.</summary>
        public static void BoxVar(PropGrid g, int x0, int y0, int z0, int x1, int y1, int z1, Color c, System.Random r, int amount = 2)
        {
            for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
                for (int y = Math.Min(y0, y1); y <= Math.Max(y0, y1); y++)
                    for (int z = Math.Min(z0, z1); z <= Math.Max(z0, z1); z++)
                        g.Set(x, y, z, Jitter(c, r, amount));
        }

        /// <summary>Recolours the voxels already in the box, each with chance <paramref name="density"/>; empty cells stay empty.</summary>
        public static void Speckle(PropGrid g, int x0, int y0, int z0, int x1, int y1, int z1, Color c, float density, System.Random r)
        {
            for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
                for (int y = Math.Min(y0, y1); y <= Math.Max(y0, y1); y++)
                    for (int z = Math.Min(z0, z1); z <= Math.Max(z0, z1); z++)
                        if (g.Has(x, y, z) && r.NextDouble() < density)
                            g.Set(x, y, z, Jitter(c, r));
        }

        /// <summary>A jittered ellipsoid round a centre, with half-extents in voxels; a cell is in when its centre is.</summary>
        public static void Blob(PropGrid g, float cx, float cy, float cz, float rx, float ry, float rz, Color c, System.Random r, int amount = 2)
        {
            for (int x = Mathf.FloorToInt(cx - rx); x <= Mathf.CeilToInt(cx + rx); x++)
                for (int y = Mathf.FloorToInt(cy - ry); y <= Mathf.CeilToInt(cy + ry); y++)
                    for (int z = Mathf.FloorToInt(cz - rz); z <= Mathf.CeilToInt(cz + rz); z++)
                    {
                        float dx = (x - cx) / rx, dy = (y - cy) / ry, dz = (z - cz) / rz;
                        if (dx * dx + dy * dy + dz * dz <= 1f) g.Set(x, y, z, Jitter(c, r, amount));
                    }
        }

        /// <summary>
        /// An upright column of radius <paramref name="rad"/> round (x, z) from layer y0 to y1, both
        /// included. An <paramref name="inner"/> radius of 0 or more leaves the cells inside it
        /// untouched, making a tube or a ring; the default -1 fills the disc.
        /// </summary>
        public static void Cyl(PropGrid g, float x, float z, float rad, int y0, int y1, Color c, float inner = -1f)
        {
            float r2 = rad * rad, i2 = inner * inner;
            for (int ix = Mathf.FloorToInt(x - rad); ix <= Mathf.CeilToInt(x + rad); ix++)
                for (int iz = Mathf.FloorToInt(z - rad); iz <= Mathf.CeilToInt(z + rad); iz++)
                {
                    float d2 = (ix - x) * (ix - x) + (iz - z) * (iz - z);
                    if (d2 > r2 || (inner >= 0f && d2 < i2)) continue;
                    for (int y = Math.Min(y0, y1); y <= Math.Max(y0, y1); y++) g.Set(ix, y, iz, c);
                }
        }

        /// <summary>A stroke from a to b, <paramref name="radius"/> thick; 0 draws a single voxel line.</summary>
        public static void Line(PropGrid g, Vector3 a, Vector3 b, float radius, Color c)
        {
            Stroke(g, a, b, radius, c, null);
        }

        /// <summary>As <see cref="Line"/>, with each voxel's colour jittered.</summary>
        public static void LineVar(PropGrid g, Vector3 a, Vector3 b, float radius, Color c, System.Random r)
        {
            Stroke(g, a, b, radius, c, r);
        }

        static void Stroke(PropGrid g, Vector3 a, Vector3 b, float radius, Color c, System.Random r)
        {
            // Half-voxel steps, so no cell along the way is skipped; both ends are always drawn.
            int n = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) * 2f));
            int reach = Mathf.CeilToInt(radius);
            float r2 = radius * radius;
            for (int i = 0; i <= n; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, (float)i / n);
                int px = Mathf.RoundToInt(p.x), py = Mathf.RoundToInt(p.y), pz = Mathf.RoundToInt(p.z);
                for (int x = px - reach; x <= px + reach; x++)
                    for (int y = py - reach; y <= py + reach; y++)
                        for (int z = pz - reach; z <= pz + reach; z++)
                        {
                            // Distance from the exact point on the stroke, so a thin stroke does
                            // not thicken where it passes between cells; the nearest cell is
                            // always drawn, so it never breaks up either.
                            if (radius > 0f && (x != px || y != py || z != pz) && (x - p.x) * (x - p.x) + (y - p.y) * (y - p.y) + (z - p.z) * (z - p.z) > r2) continue;
                            g.Set(x, y, z, r != null ? Jitter(c, r) : c);
                        }
            }
        }
    }
}
