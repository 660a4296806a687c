using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A baked <see cref="PropGrid"/> prop: one mesh with a submesh per colour, the matching shared
    /// materials, and the box its collider takes. Voxel (x, y, z) fills x ± 0.5 and z ± 0.5 and y
    /// to y + 1, times the voxel size, so a prop stands on its origin with x = 0 down its middle.
    /// Colours marked by <see cref="PropKit.Glow"/> get a glowing material.
    /// </summary>
    public sealed class PropModel
    {
        /// <summary>The baked mesh; its name is the key it was baked under.</summary>
        public Mesh Mesh;
        /// <summary>One material per submesh, from the shared <see cref="Prims"/> caches.</summary>
        public Material[] Materials;
        /// <summary>The collider box in mesh units: the design's box, or the bounds of every voxel when it gave none.</summary>
        public Vector3 ColliderCenter, ColliderSize;

        /// <summary>
        /// Meshes the grid with greedy-merged faces: each visible side of a run of one colour
        /// becomes one quad. The collider box is given in voxel coordinates, origin plus size.
        /// </summary>
        public static PropModel Bake(string key, PropGrid g, float voxelSize, BoundsInt? collider)
        {
            int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
            g.Extend(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            var model = new PropModel();
            var mesh = new Mesh { name = key };
            model.Mesh = mesh;
            if (g.Count == 0)
            {
                model.Materials = new Material[0];
                model.ColliderSize = collider.HasValue ? (Vector3)collider.Value.size * voxelSize : Vector3.zero;
                model.ColliderCenter = collider.HasValue ? Center(collider.Value) * voxelSize : Vector3.zero;
                return model;
            }

            // A dense copy with a one-cell border of air, holding colour index + 1 (0 is air).
            int sx = maxX - minX + 3, sy = maxY - minY + 3, sz = maxZ - minZ + 3;
            var cells = new int[sx * sy * sz];
            foreach (var (x, y, z, i) in g.Voxels())
                cells[((x - minX + 1) * sy + (y - minY + 1)) * sz + (z - minZ + 1)] = i + 1;

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new Dictionary<int, List<int>>();
            int[] size = { sx - 2, sy - 2, sz - 2 };
            int[] stride = { sy * sz, sz, 1 };
            var at = new int[3];
            for (int d = 0; d < 3; d++)
            {
                int u = (d + 1) % 3, v = (d + 2) % 3;
                var mask = new int[size[u] * size[v]];
                for (int sign = -1; sign <= 1; sign += 2)
                    for (at[d] = 0; at[d] < size[d]; at[d]++)
                    {
                        bool any = false;
                        for (at[v] = 0; at[v] < size[v]; at[v]++)
                            for (at[u] = 0; at[u] < size[u]; at[u]++)
                            {
                                int o = (at[0] + 1) * stride[0] + (at[1] + 1) * stride[1] + (at[2] + 1);
                                int c = cells[o];
                                // A face shows where a voxel meets air in the face's direction.
                                int m = c != 0 && cells[o + stride[d] * sign] == 0 ? c : 0;
                                mask[at[v] * size[u] + at[u]] = m;
                                any |= m != 0;
                            }
                        if (!any) continue;
                        for (int j = 0; j < size[v]; j++)
                            for (int i = 0; i < size[u];)
                            {
                                int c = mask[j * size[u] + i];
                                if (c == 0) { i++; continue; }
                                int w = 1; while (i + w < size[u] && mask[j * size[u] + i + w] == c) w++;
                                int h = 1;
                                while (j + h < size[v])
                                {
                                    bool ok = true;
                                    for (int k = 0; k < w; k++) if (mask[(j + h) * size[u] + i + k] != c) { ok = false; break; }
                                    if (!ok) break;
                                    h++;
                                }
                                for (int dj = 0; dj < h; dj++) for (int di = 0; di < w; di++) mask[(j + dj) * size[u] + i + di] = 0;
                                Quad(verts, norms, tris, d, u, v, sign, at[d], i, j, w, h, c - 1,
                                     new Vector3(minX - 0.5f, minY, minZ - 0.5f), voxelSize);
                                i += w;
                            }
                    }
            }

            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.subMeshCount = tris.Count;
            var mats = new Material[tris.Count];
            int si = 0;
            foreach (KeyValuePair<int, List<int>> kv in tris)
            {
                mesh.SetTriangles(kv.Value, si, false);
                Color c = g.Colors[kv.Key];
                if (PropKit.IsGlow(c)) { c.a = 1f; mats[si++] = Prims.GlowMat(c); }
                else mats[si++] = Prims.Mat(c);
            }
            mesh.RecalculateBounds();
            model.Materials = mats;

            if (collider.HasValue)
            {
                model.ColliderCenter = Center(collider.Value) * voxelSize;
                model.ColliderSize = (Vector3)collider.Value.size * voxelSize;
            }
            else
            {
                model.ColliderCenter = mesh.bounds.center;
                model.ColliderSize = mesh.bounds.size;
            }
            return model;
        }

        /// <summary>The middle of a box in the voxels' own coordinates, where a voxel's x and z are its centre and its y its floor.</summary>
        static Vector3 Center(BoundsInt b)
        {
            return (Vector3)b.position + (Vector3)b.size * 0.5f;
        }

        static void Quad(List<Vector3> verts, List<Vector3> norms, Dictionary<int, List<int>> tris,
                         int d, int u, int v, int sign, int slice, int i, int j, int w, int h, int colour,
                         Vector3 origin, float voxelSize)
        {
            // A positive face lies on the far side of its voxels.
            var a = new Vector3(); a[d] = slice + (sign > 0 ? 1 : 0); a[u] = i; a[v] = j;
            var du = new Vector3(); du[u] = w;
            var dv = new Vector3(); dv[v] = h;
            var n = new Vector3(); n[d] = sign;
            Vector3 p0 = a, p1 = a + du, p2 = a + du + dv, p3 = a + dv;
            // Front faces wind clockwise seen from outside, which puts the cross product along the normal.
            if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), n) < 0f) { var t = p1; p1 = p3; p3 = t; }
            int b0 = verts.Count;
            verts.Add((p0 + origin) * voxelSize); verts.Add((p1 + origin) * voxelSize);
            verts.Add((p2 + origin) * voxelSize); verts.Add((p3 + origin) * voxelSize);
            for (int k = 0; k < 4; k++) norms.Add(n);
            if (!tris.TryGetValue(colour, out var list)) tris[colour] = list = new List<int>();
            list.Add(b0); list.Add(b0 + 1); list.Add(b0 + 2);
            list.Add(b0); list.Add(b0 + 2); list.Add(b0 + 3);
        }
    }
}
