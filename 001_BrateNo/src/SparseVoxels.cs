using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A sparse set of blocks for thin, scattered things (the trees and roots beyond the walls),
    /// kept by cell rather than in chunks, and meshed into one object with one submesh per block.
    /// </summary>
    public sealed class SparseVoxels
    {
        /// <summary>Edge of one cell in metres.</summary>
        public readonly float Size;
        readonly Dictionary<Vector3Int, byte> cells = new Dictionary<Vector3Int, byte>();

        public SparseVoxels(float voxelSize) { Size = voxelSize; }

        Vector3Int Cell(Vector3 p) => new Vector3Int(Mathf.FloorToInt(p.x / Size), Mathf.FloorToInt(p.y / Size), Mathf.FloorToInt(p.z / Size));

        void Set(Vector3 p, Block block)
        {
            if (block == Block.Air) cells.Remove(Cell(p));
            else cells[Cell(p)] = (byte)block;
        }

        /// <summary>
        /// Steps are half a cell long, so no cell along the segment is skipped; both endpoints are
        /// always written, and a later line overwrites the cells it crosses.
        /// </summary>
        public void Line(Vector3 a, Vector3 b, Block block)
        {
            int n = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / (Size * 0.5f)));
            for (int i = 0; i <= n; i++) Set(Vector3.Lerp(a, b, (float)i / n), block);
        }

        static readonly Vector3Int[] Sides =
        {
            new Vector3Int(1, 0, 0), new Vector3Int(-1, 0, 0), new Vector3Int(0, 1, 0),
            new Vector3Int(0, -1, 0), new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1),
        };

        /// <summary>
        /// Meshes every face that borders an empty cell into one object under parent, in metres,
        /// one submesh and material per block. An empty set makes no object and returns null.
        /// </summary>
        public Transform Mesh(Transform parent, string name)
        {
            if (cells.Count == 0) return null;
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new Dictionary<byte, List<int>>();
            foreach (var kv in cells)
            {
                Vector3Int c = kv.Key;
                for (int s = 0; s < 6; s++)
                {
                    Vector3Int d = Sides[s];
                    if (cells.ContainsKey(c + d)) continue;
                    int axis = d.x != 0 ? 0 : d.y != 0 ? 1 : 2;
                    int sign = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    int u = (axis + 1) % 3, v = (axis + 2) % 3;
                    var o = new Vector3(c.x, c.y, c.z);
                    if (sign > 0) o[axis] += 1f;
                    var eu = Vector3.zero; eu[u] = 1f;
                    var ev = Vector3.zero; ev[v] = 1f;
                    var normal = new Vector3(d.x, d.y, d.z);
                    int b = verts.Count;
                    // The second and fourth corners swap with the side, so the front face always
                    // points along the normal.
                    Add(verts, norms, uvs, o, normal, axis);
                    Add(verts, norms, uvs, sign > 0 ? o + eu : o + ev, normal, axis);
                    Add(verts, norms, uvs, o + eu + ev, normal, axis);
                    Add(verts, norms, uvs, sign > 0 ? o + ev : o + eu, normal, axis);
                    if (!tris.TryGetValue(kv.Value, out var list)) tris[kv.Value] = list = new List<int>();
                    list.Add(b); list.Add(b + 1); list.Add(b + 2); list.Add(b); list.Add(b + 2); list.Add(b + 3);
                }
            }

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var mesh = new UnityEngine.Mesh { name = name };
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts); mesh.SetNormals(norms); mesh.SetUVs(0, uvs);
            mesh.subMeshCount = tris.Count;
            var mats = new Material[tris.Count];
            int i = 0;
            foreach (var kv in tris) { mesh.SetTriangles(kv.Value, i, false); mats[i++] = VoxelMaterials.Mat(kv.Key); }
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = mats;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        // UVs are a planar projection along the face's axis at 1/64 per cell, as the voxel worlds'.
        void Add(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, Vector3 p, Vector3 n, int axis)
        {
            verts.Add(p * Size);
            norms.Add(n);
            uvs.Add((axis == 1 ? new Vector2(p.x, p.z) : axis == 0 ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y)) * 0.015625f);
        }
    }
}
