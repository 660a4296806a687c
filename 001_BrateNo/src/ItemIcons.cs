using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The equipment icons: each item's voxel portrait from <see cref="ItemVoxels"/>, turned to its
    /// portrait yaw and pitch and painted on the CPU into a shared cache, the twin of
    /// <see cref="RelicEmblems"/>. Every face is shaded by one light from the upper left, glowing
    /// voxels are left unshaded, and the silhouette gets an ink outline on a clear ground.
    /// </summary>
    public static class ItemIcons
    {
        const int Size = 128;
        static readonly Color32 Ink = new Color32(26, 20, 17, 255);
        static readonly Vector3 LightDir = new Vector3(-1f, 1.5f, -1f).normalized;
        private static EmblemSet<int> set;

        /// <summary>
        /// The icon of an item, or null while it is still being painted and for items with no
        /// portrait. Every item is painted in the background on the first call.
        /// </summary>
        public static Texture2D Get(int itemId)
        {
            if (set == null)
            {
                set = new EmblemSet<int>("Item", id => Paint(id, Size), Size, Size);
                var ids = new List<int>();
                for (int id = 1; id <= EquipmentCatalog.All.Length; id++) ids.Add(id);
                set.Warm(ids);
            }
            return set.Get(itemId);
        }

        /// <summary>An n x n picture of the item's portrait, rows from the bottom; null for an item with none.</summary>
        public static Color32[] Paint(int id, int n)
        {
            VoxelGrid g = ItemVoxels.Build(id);
            if (g == null || g.Count == 0) return null;
            int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
            g.Extend(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            int sx = maxX - minX + 1, sy = maxY - minY + 1, sz = maxZ - minZ + 1;
            // Palette index + 1 per cell, 0 for air; voxel (x, y, z) fills the unit cube from its corner.
            var cells = new int[sx * sy * sz];
            foreach (var (x, y, z, index) in g.Voxels())
                cells[((x - minX) * sy + (y - minY)) * sz + (z - minZ)] = index + 1;

            // The portrait's front (+z) turned by its yaw toward the viewer, who looks along +z,
            // then its top leant toward the viewer by its pitch.
            Quaternion turn = Quaternion.Euler(-ItemVoxels.Pitch(id), 0f, 0f) * Quaternion.Euler(0f, ItemVoxels.Yaw, 0f);
            Quaternion back = Quaternion.Inverse(turn);
            var box = new Vector3(sx, sy, sz);
            Vector3 centre = box * 0.5f;
            float radius = box.magnitude * 0.5f;
            // The whole model fits whatever way it is turned, with a small margin for the outline.
            float texel = radius * 2.1f / n;
            Vector3 dir = back * Vector3.forward;
            var pixels = new Color32[n * n];
            var filled = new bool[n * n];
            for (int py = 0; py < n; py++)
                for (int px = 0; px < n; px++)
                {
                    var view = new Vector3((px + 0.5f - n * 0.5f) * texel, (py + 0.5f - n * 0.5f) * texel, -radius * 2f);
                    Vector3 origin = centre + back * view;
                    if (!Cast(cells, sx, sy, sz, origin, dir, radius * 4f, out int hit, out Vector3 normal)) continue;
                    Color c = g.Palette.Colors[hit - 1];
                    if (!g.Palette.IsGlow(hit - 1))
                    {
                        float lit = 0.45f + 0.55f * Mathf.Max(0f, Vector3.Dot(turn * normal, LightDir));
                        c = new Color(c.r * lit, c.g * lit, c.b * lit);
                    }
                    c.a = 1f;
                    pixels[py * n + px] = c;
                    filled[py * n + px] = true;
                }
            // Ink round the silhouette: any clear pixel beside a painted one.
            for (int py = 0; py < n; py++)
                for (int px = 0; px < n; px++)
                {
                    if (filled[py * n + px]) continue;
                    bool edge = (px > 0 && filled[py * n + px - 1]) || (px < n - 1 && filled[py * n + px + 1])
                             || (py > 0 && filled[(py - 1) * n + px]) || (py < n - 1 && filled[(py + 1) * n + px]);
                    if (edge) pixels[py * n + px] = Ink;
                }
            return pixels;
        }

        /// <summary>
        /// Walks the ray through the cells one cell boundary at a time and gives the first filled
        /// cell's value and the normal of the face it entered by.
        /// </summary>
        static bool Cast(int[] cells, int sx, int sy, int sz, Vector3 o, Vector3 d, float reach, out int hit, out Vector3 normal)
        {
            hit = 0; normal = Vector3.zero;
            // Clip the ray to the box first, so the walk starts on its surface.
            float t0 = 0f, t1 = reach;
            int entry = -1;
            var size = new Vector3(sx, sy, sz);
            for (int a = 0; a < 3; a++)
            {
                if (Mathf.Abs(d[a]) < 1e-6f)
                {
                    if (o[a] < 0f || o[a] > size[a]) return false;
                    continue;
                }
                float ta = (0f - o[a]) / d[a], tb = (size[a] - o[a]) / d[a];
                if (ta > tb) { float t = ta; ta = tb; tb = t; }
                if (ta > t0) { t0 = ta; entry = a; }
                if (tb < t1) t1 = tb;
                if (t0 > t1) return false;
            }
            Vector3 p = o + d * (t0 + 1e-4f);
            int x = Mathf.Clamp(Mathf.FloorToInt(p.x), 0, sx - 1), y = Mathf.Clamp(Mathf.FloorToInt(p.y), 0, sy - 1), z = Mathf.Clamp(Mathf.FloorToInt(p.z), 0, sz - 1);
            int[] cell = { x, y, z };
            int[] step = new int[3];
            float[] next = new float[3], delta = new float[3];
            for (int a = 0; a < 3; a++)
            {
                step[a] = d[a] > 0f ? 1 : -1;
                delta[a] = Mathf.Abs(d[a]) < 1e-6f ? float.MaxValue : Mathf.Abs(1f / d[a]);
                float edge = cell[a] + (step[a] > 0 ? 1 : 0);
                next[a] = Mathf.Abs(d[a]) < 1e-6f ? float.MaxValue : t0 + (edge - p[a]) / d[a];
            }
            int axis = entry < 0 ? 2 : entry;
            while (true)
            {
                int v = cells[(cell[0] * sy + cell[1]) * sz + cell[2]];
                if (v != 0)
                {
                    hit = v;
                    var n = new Vector3(); n[axis] = -step[axis];
                    normal = n;
                    return true;
                }
                axis = next[0] < next[1] ? (next[0] < next[2] ? 0 : 2) : (next[1] < next[2] ? 1 : 2);
                cell[axis] += step[axis];
                if (cell[axis] < 0 || cell[axis] >= (axis == 0 ? sx : axis == 1 ? sy : sz)) return false;
                next[axis] += delta[axis];
            }
        }
    }
}
