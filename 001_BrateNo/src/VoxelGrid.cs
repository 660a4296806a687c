using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A sparse voxel grid for creatures, heroes, gear and items: cells are keyed by packed
    /// coordinates and hold an index into a <see cref="VoxelPalette"/> that several grids may
    /// share (one grid a bone, one palette a model). The M forms mirror across x = 0.
    /// </summary>
    public sealed class VoxelGrid
    {
        public VoxelGrid(VoxelPalette palette)
        {
            Palette = palette;
        }

        public readonly VoxelPalette Palette;
        readonly Dictionary<long, int> cells = new Dictionary<long, int>();

        public int Count { get { return cells.Count; } }

        // ------------------------------------------------------ primitives

        static long Key(int x, int y, int z)
        {
            // Each axis is offset by 1024 and packed into 20 bits, the same packing as PropGrid,
            // so -1024 to 1023 round-trips through Extend and Voxels.
            return (long)(x + 1024) << 40 | (long)(y + 1024) << 20 | (long)(z + 1024);
        }

        static int X(long key) { return (int)(key >> 40 & 1048575L) - 1024; }
        static int Y(long key) { return (int)(key >> 20 & 1048575L) - 1024; }
        static int Z(long key) { return (int)(key & 1048575L) - 1024; }

        public bool Has(int x, int y, int z)
        {
            return cells.ContainsKey(Key(x, y, z));
        }

        /// <summary>The palette index at a cell, or -1 where the cell is empty.</summary>
        public int Get(int x, int y, int z)
        {
            int index;
            return cells.TryGetValue(Key(x, y, z), out index) ? index : -1;
        }

        public void Set(int x, int y, int z, Color c)
        {
            cells[Key(x, y, z)] = Palette.Index(c);
        }

        /// <summary>Writes both x and -x; at x = 0 the same cell is written twice.</summary>
        public void SetM(int x, int y, int z, Color c)
        {
            Set(x, y, z, c);
            Set(-x, y, z, c);
        }

        public void Erase(int x, int y, int z)
        {
            cells.Remove(Key(x, y, z));
        }

        /// <summary>Corners in any order; both ends are included, so (0,0,0)-(1,1,1) fills 8 cells.</summary>
        public void Box(int x0, int y0, int z0, int x1, int y1, int z1, Color c)
        {
            int index = Palette.Index(c);
            for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
                for (int y = Math.Min(y0, y1); y <= Math.Max(y0, y1); y++)
                    for (int z = Math.Min(z0, z1); z <= Math.Max(z0, z1); z++)
                        cells[Key(x, y, z)] = index;
        }

        public void BoxM(int x0, int y0, int z0, int x1, int y1, int z1, Color c)
        {
            Box(x0, y0, z0, x1, y1, z1, c);
            Box(-x0, y0, z0, -x1, y1, z1, c);
        }

        public void EraseBox(int x0, int y0, int z0, int x1, int y1, int z1)
        {
            for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
                for (int y = Math.Min(y0, y1); y <= Math.Max(y0, y1); y++)
                    for (int z = Math.Min(z0, z1); z <= Math.Max(z0, z1); z++)
                        cells.Remove(Key(x, y, z));
        }

        /// <summary>Recolours the voxels already inside the box; empty cells stay empty.</summary>
        public void Tint(int x0, int y0, int z0, int x1, int y1, int z1, Color c)
        {
            int index = Palette.Index(c);
            for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
                for (int y = Math.Min(y0, y1); y <= Math.Max(y0, y1); y++)
                    for (int z = Math.Min(z0, z1); z <= Math.Max(z0, z1); z++)
                    {
                        long key = Key(x, y, z);
                        if (cells.ContainsKey(key)) cells[key] = index;
                    }
        }

        public void TintM(int x0, int y0, int z0, int x1, int y1, int z1, Color c)
        {
            Tint(x0, y0, z0, x1, y1, z1, c);
            Tint(-x0, y0, z0, -x1, y1, z1, c);
        }

        /// <summary>
        /// A box whose four edges along y are cut off, one voxel deep, so it reads as an
        /// octagonal block rather than a plain crate. Boxes under three voxels across in x or z
        /// keep their corners.
        /// </summary>
        public void Prism(int x0, int y0, int z0, int x1, int y1, int z1, Color c)
        {
            int index = Palette.Index(c);
            int xa = Math.Min(x0, x1), xb = Math.Max(x0, x1);
            int za = Math.Min(z0, z1), zb = Math.Max(z0, z1);
            bool cut = xb - xa >= 2 && zb - za >= 2;
            for (int x = xa; x <= xb; x++)
                for (int z = za; z <= zb; z++)
                {
                    if (cut && (x == xa || x == xb) && (z == za || z == zb)) continue;
                    for (int y = Math.Min(y0, y1); y <= Math.Max(y0, y1); y++)
                        cells[Key(x, y, z)] = index;
                }
        }

        /// <summary>
        /// A solid ellipsoid: every cell whose centre lies inside it. Radii must be non-zero.
        /// </summary>
        public void Ellipsoid(float cx, float cy, float cz, float rx, float ry, float rz, Color c)
        {
            int index = Palette.Index(c);
            for (int x = Mathf.FloorToInt(cx - rx); x <= Mathf.CeilToInt(cx + rx); x++)
                for (int y = Mathf.FloorToInt(cy - ry); y <= Mathf.CeilToInt(cy + ry); y++)
                    for (int z = Mathf.FloorToInt(cz - rz); z <= Mathf.CeilToInt(cz + rz); z++)
                    {
                        float nx = (x - cx) / rx, ny = (y - cy) / ry, nz = (z - cz) / rz;
                        if (nx * nx + ny * ny + nz * nz <= 1f) cells[Key(x, y, z)] = index;
                    }
        }

        /// <summary>
        /// A thick line from a to b. The radius runs from <paramref name="radius"/> at a to
        /// <paramref name="taper"/> at b; a negative taper keeps the radius constant. Radius 0
        /// gives a line one voxel thick.
        /// </summary>
        public void Line(Vector3 a, Vector3 b, float radius, Color c, float taper = -1f)
        {
            int index = Palette.Index(c);
            float end = taper < 0f ? radius : taper;
            // Samples at most half a voxel apart, so the stroke has no gaps.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) * 2f));
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                Ball(Vector3.Lerp(a, b, t), Mathf.Lerp(radius, end, t), index);
            }
        }

        public void LineM(Vector3 a, Vector3 b, float radius, Color c, float taper = -1f)
        {
            Line(a, b, radius, c, taper);
            Line(new Vector3(-a.x, a.y, a.z), new Vector3(-b.x, b.y, b.z), radius, c, taper);
        }

        /// <summary>
        /// A cylinder along x through (y, z) = (a, b), radius r, from x = from to x = to. A
        /// non-negative <paramref name="flatTop"/> leaves cells within that radius empty, so the
        /// cylinder becomes a tube or a ring.
        /// </summary>
        public void CylX(float a, float b, float r, int from, int to, Color c, float flatTop = -1f)
        {
            int index = Palette.Index(c);
            foreach (var (u, v) in Disc(a, b, r, flatTop))
                for (int x = Math.Min(from, to); x <= Math.Max(from, to); x++)
                    cells[Key(x, u, v)] = index;
        }

        /// <summary>A cylinder along y through (x, z) = (a, b); see <see cref="CylX"/>.</summary>
        public void CylY(float a, float b, float r, int from, int to, Color c, float flatTop = -1f)
        {
            int index = Palette.Index(c);
            foreach (var (u, v) in Disc(a, b, r, flatTop))
                for (int y = Math.Min(from, to); y <= Math.Max(from, to); y++)
                    cells[Key(u, y, v)] = index;
        }

        /// <summary>A cylinder along z through (x, y) = (a, b); see <see cref="CylX"/>.</summary>
        public void CylZ(float a, float b, float r, int from, int to, Color c, float flatTop = -1f)
        {
            int index = Palette.Index(c);
            foreach (var (u, v) in Disc(a, b, r, flatTop))
                for (int z = Math.Min(from, to); z <= Math.Max(from, to); z++)
                    cells[Key(u, v, z)] = index;
        }

        // The cells of a disc of radius r about (a, b), less those within the inner radius.
        static IEnumerable<(int, int)> Disc(float a, float b, float r, float inner)
        {
            for (int u = Mathf.FloorToInt(a - r); u <= Mathf.CeilToInt(a + r); u++)
                for (int v = Mathf.FloorToInt(b - r); v <= Mathf.CeilToInt(b + r); v++)
                {
                    float d = (u - a) * (u - a) + (v - b) * (v - b);
                    if (d > r * r) continue;
                    if (inner >= 0f && d <= inner * inner) continue;
                    yield return (u, v);
                }
        }

        /// <summary>
        /// A ring of radius r about centre, in the plane across <paramref name="axis"/> (0 = x,
        /// 1 = y, 2 = z), its band <paramref name="thick"/> voxels in radius and stretched
        /// <paramref name="width"/> voxels each way along the axis.
        /// </summary>
        public void Ring(Vector3 centre, int axis, float r, float thick, Color c, float width = 0f)
        {
            int index = Palette.Index(c);
            Vector3 along = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
            Vector3 u = axis == 0 ? Vector3.up : axis == 1 ? Vector3.forward : Vector3.right;
            Vector3 v = axis == 0 ? Vector3.forward : axis == 1 ? Vector3.right : Vector3.up;
            // About two samples per voxel of circumference and of width, so the band has no gaps.
            int steps = Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * r * 2f));
            int layers = Mathf.CeilToInt(width * 2f);
            for (int k = 0; k < steps; k++)
            {
                float a = k * 2f * Mathf.PI / steps;
                Vector3 p = centre + u * (r * Mathf.Cos(a)) + v * (r * Mathf.Sin(a));
                for (int l = -layers; l <= layers; l++)
                    Ball(p + along * (layers == 0 ? 0f : width * l / layers), thick, index);
            }
        }

        // Every cell within r of p, and always the cell p rounds to, so thin strokes stay joined.
        void Ball(Vector3 p, float r, int index)
        {
            cells[Key(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y), Mathf.RoundToInt(p.z))] = index;
            if (r <= 0f) return;
            for (int x = Mathf.FloorToInt(p.x - r); x <= Mathf.CeilToInt(p.x + r); x++)
                for (int y = Mathf.FloorToInt(p.y - r); y <= Mathf.CeilToInt(p.y + r); y++)
                    for (int z = Mathf.FloorToInt(p.z - r); z <= Mathf.CeilToInt(p.z + r); z++)
                    {
                        float dx = x - p.x, dy = y - p.y, dz = z - p.z;
                        if (dx * dx + dy * dy + dz * dz <= r * r) cells[Key(x, y, z)] = index;
                    }
        }

        /// <summary>
        /// Wear: about <paramref name="amount"/> of the voxels (0..1) darken by a step, a third of
        /// those by two. Glowing colours are left clean. The seed makes it repeatable.
        /// </summary>
        public void Grime(float amount, int seed)
        {
            var hits = new List<(long, Color)>();
            foreach (KeyValuePair<long, int> cell in cells)
            {
                if (Palette.IsGlow(cell.Value)) continue;
                long key = cell.Key;
                float h = VoxelDraw.H(X(key) + seed * 31, Y(key) - seed * 17, Z(key) + seed * 7);
                if (h >= amount) continue;
                hits.Add((key, VoxelDraw.Shade(Palette.Colors[cell.Value], h < amount / 3f ? -2 : -1)));
            }
            foreach (var (key, c) in hits)
                cells[key] = Palette.Index(c);
        }

        /// <summary>
        /// Only widens the bounds passed in; callers seed them, and with no cells nothing changes.
        /// </summary>
        public void Extend(ref int minX, ref int minY, ref int minZ, ref int maxX, ref int maxY, ref int maxZ)
        {
            foreach (long key in cells.Keys)
            {
                int x = X(key), y = Y(key), z = Z(key);
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }
        }

        /// <summary>
        /// x, y, z and the palette index; order follows the dictionary and is not sorted. Callers
        /// that change the grid while walking it copy this first.
        /// </summary>
        public IEnumerable<(int x, int y, int z, int index)> Voxels()
        {
            foreach (KeyValuePair<long, int> cell in cells)
                yield return (X(cell.Key), Y(cell.Key), Z(cell.Key), cell.Value);
        }
    }
}
