// Stand-in for the baked triangle mesh inside Unity's MeshCollider (not Unity API): a bounding volume hierarchy
// over a Mesh's triangles in the mesh's own space, cached per Mesh and rebuilt when the mesh's data changes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal interface ITriangleVisitor
    {
        // Called for each candidate triangle; may lower tmax to prune what is further along the ray.
        void Visit(int triangle, ref double tmax);
    }

    internal sealed class MeshBvh
    {
        struct Node
        {
            public Aabb box;
            public int first;   // leaf: first triangle slot; inner: index of the second child (the first is next)
            public int count;   // leaf: triangle count; inner: 0
        }

        const int LeafSize = 4;

        public D3[] vertices = Array.Empty<D3>();
        public int[] indices = Array.Empty<int>();   // three per triangle, in BVH order
        public int triangleCount;
        Node[] nodes = Array.Empty<Node>();
        int nodeCount;

        // What it was built from, to tell whether the mesh changed.
        int builtVersion;
        object builtVertices;
        object[] builtSubMeshes = Array.Empty<object>();

        static readonly ConditionalWeakTable<Mesh, MeshBvh> s_Cache = new ConditionalWeakTable<Mesh, MeshBvh>();

        // The hierarchy for the mesh's current data (null for no mesh).
        public static MeshBvh For(Mesh mesh)
        {
            if ((object)mesh == null) return null;
            if (!s_Cache.TryGetValue(mesh, out MeshBvh bvh))
            {
                bvh = new MeshBvh();
                bvh.Build(mesh);
                s_Cache.AddOrUpdate(mesh, bvh);
                return bvh;
            }
            // This stub rebuilds the hierarchy whenever the mesh's vertex or submesh arrays are
            // replaced, so the collider follows later edits to the mesh. Unity's MeshCollider
            // instead keeps the geometry it cooked when the mesh was assigned, until sharedMesh is
            // set again.
            if (bvh.builtVersion != mesh.version)
            {
                if (bvh.SameData(mesh)) bvh.builtVersion = mesh.version;
                else bvh.Build(mesh);
            }
            return bvh;
        }

        // Colours, normals, bounds and such raise the version too; the geometry only changes with new arrays.
        bool SameData(Mesh mesh)
        {
            if (!ReferenceEquals(builtVertices, mesh.VerticesNoCopy)) return false;
            int n = mesh.subMeshCount;
            if (n != builtSubMeshes.Length) return false;
            for (int i = 0; i < n; i++)
                if (!ReferenceEquals(builtSubMeshes[i], mesh.SubMeshNoCopy(i))) return false;
            return true;
        }

        void Build(Mesh mesh)
        {
            builtVersion = mesh.version;
            Vector3[] v = mesh.VerticesNoCopy;
            builtVertices = v;
            int subMeshes = mesh.subMeshCount;
            builtSubMeshes = new object[subMeshes];
            vertices = new D3[v.Length];
            for (int i = 0; i < v.Length; i++) vertices[i] = new D3(v[i]);

            var tris = new List<int>();
            for (int s = 0; s < subMeshes; s++)
            {
                int[] sub = mesh.SubMeshNoCopy(s);
                builtSubMeshes[s] = sub;
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    if ((uint)a >= (uint)v.Length || (uint)b >= (uint)v.Length || (uint)c >= (uint)v.Length) continue;
                    if (!vertices[a].IsFinite || !vertices[b].IsFinite || !vertices[c].IsFinite) continue;
                    tris.Add(a); tris.Add(b); tris.Add(c);
                }
            }
            triangleCount = tris.Count / 3;
            int[] src = tris.ToArray();

            var order = new int[triangleCount];
            var centroid = new D3[triangleCount];
            var triBox = new Aabb[triangleCount];
            for (int t = 0; t < triangleCount; t++)
            {
                order[t] = t;
                D3 a = vertices[src[t * 3]], b = vertices[src[t * 3 + 1]], c = vertices[src[t * 3 + 2]];
                centroid[t] = (a + b + c) / 3.0;
                var box = Aabb.Empty;
                box.Add(a); box.Add(b); box.Add(c);
                triBox[t] = box;
            }
            nodes = new Node[Math.Max(1, 2 * (triangleCount / LeafSize + 1))];
            nodeCount = 0;
            var keys = new double[triangleCount];
            if (triangleCount > 0) BuildNode(order, 0, triangleCount, centroid, triBox, keys);
            else { nodes[0] = new Node { box = Aabb.Empty, first = 0, count = 0 }; nodeCount = 1; }

            indices = new int[triangleCount * 3];
            for (int t = 0; t < triangleCount; t++)
            {
                int o = order[t];
                indices[t * 3] = src[o * 3];
                indices[t * 3 + 1] = src[o * 3 + 1];
                indices[t * 3 + 2] = src[o * 3 + 2];
            }
        }

        int BuildNode(int[] order, int start, int count, D3[] centroid, Aabb[] triBox, double[] keys)
        {
            int index = nodeCount++;
            if (index >= nodes.Length) Array.Resize(ref nodes, nodes.Length * 2);
            var box = Aabb.Empty;
            var cbox = Aabb.Empty;
            for (int i = start; i < start + count; i++)
            {
                box.Add(triBox[order[i]]);
                cbox.Add(centroid[order[i]]);
            }
            if (count <= LeafSize)
            {
                nodes[index] = new Node { box = box, first = start, count = count };
                return index;
            }
            D3 ext = cbox.max - cbox.min;
            int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
            for (int i = start; i < start + count; i++)
            {
                D3 c = centroid[order[i]];
                keys[i] = axis == 0 ? c.x : axis == 1 ? c.y : c.z;
            }
            int half = count / 2;
            Select(keys, order, start, start + count - 1, start + half);
            nodes[index] = new Node { box = box, first = 0, count = 0 };
            BuildNode(order, start, half, centroid, triBox, keys);
            int second = BuildNode(order, start + half, count - half, centroid, triBox, keys);
            nodes[index].first = second;
            return index;
        }

        // Partially orders keys[lo..hi] (and order alongside) so that the k-th is in place, smaller ones before it
        // and larger ones after.
        static void Select(double[] keys, int[] order, int lo, int hi, int k)
        {
            while (hi > lo)
            {
                double pivot = keys[(lo + hi) >> 1];
                int i = lo, j = hi;
                while (i <= j)
                {
                    while (keys[i] < pivot) i++;
                    while (keys[j] > pivot) j--;
                    if (i <= j)
                    {
                        double kt = keys[i]; keys[i] = keys[j]; keys[j] = kt;
                        int ot = order[i]; order[i] = order[j]; order[j] = ot;
                        i++; j--;
                    }
                }
                if (k <= j) hi = j;
                else if (k >= i) lo = i;
                else return;
            }
        }

        public Aabb Bounds => nodeCount > 0 ? nodes[0].box : Aabb.Empty;

        [ThreadStatic] static int[] s_Stack;

        // Triangles whose boxes, grown by expand, the ray o + t d (t in [0, tmax]) passes through, nearest first;
        // all in the mesh's space. The visitor may lower tmax.
        public void Ray<TV>(D3 o, D3 d, D3 expand, ref double tmax, ref TV visitor) where TV : struct, ITriangleVisitor
        {
            if (triangleCount == 0) return;
            D3 inv = Aabb.Inverse(d);
            int[] stack = s_Stack ??= new int[128];
            int sp = 0;
            if (!nodes[0].box.Expanded(expand).RayOverlaps(o, inv, tmax, out _)) return;
            stack[sp++] = 0;
            while (sp > 0)
            {
                int ni = stack[--sp];
                ref Node node = ref nodes[ni];
                if (node.count > 0)
                {
                    for (int i = node.first; i < node.first + node.count; i++) visitor.Visit(i, ref tmax);
                    continue;
                }
                int c1 = ni + 1, c2 = node.first;
                bool h1 = nodes[c1].box.Expanded(expand).RayOverlaps(o, inv, tmax, out double t1);
                bool h2 = nodes[c2].box.Expanded(expand).RayOverlaps(o, inv, tmax, out double t2);
                if (sp + 2 > stack.Length) Array.Resize(ref s_Stack, stack.Length * 2);
                stack = s_Stack;
                if (h1 && h2)
                {
                    // nearer child popped first
                    if (t1 <= t2) { stack[sp++] = c2; stack[sp++] = c1; }
                    else { stack[sp++] = c1; stack[sp++] = c2; }
                }
                else if (h1) stack[sp++] = c1;
                else if (h2) stack[sp++] = c2;
            }
        }

        // Triangles whose boxes overlap box (in the mesh's space).
        public void Overlap<TV>(Aabb box, ref TV visitor) where TV : struct, ITriangleVisitor
        {
            if (triangleCount == 0) return;
            int[] stack = s_Stack ??= new int[128];
            int sp = 0;
            double tmax = double.PositiveInfinity;
            stack[sp++] = 0;
            while (sp > 0)
            {
                int ni = stack[--sp];
                ref Node node = ref nodes[ni];
                if (!node.box.Overlaps(box)) continue;
                if (node.count > 0)
                {
                    for (int i = node.first; i < node.first + node.count; i++) visitor.Visit(i, ref tmax);
                    if (tmax < 0) return;   // the visitor has what it wanted
                    continue;
                }
                if (sp + 2 > stack.Length) Array.Resize(ref s_Stack, stack.Length * 2);
                stack = s_Stack;
                stack[sp++] = node.first;
                stack[sp++] = ni + 1;
            }
        }
    }
}
