// Stand-in for Unity's Mesh (and UnityEngine.Rendering.IndexFormat), written from the game's callers: a real data
// store. Getters return copies, and empty arrays rather than null; RecalculateBounds and RecalculateNormals compute.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        // Raised on every change of the mesh's data, so other areas (MeshCollider) can cache per mesh.
        internal int version;

        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Color[] m_Colors = Array.Empty<Color>();
        private readonly Vector2[][] m_UVs = new Vector2[8][];
        private readonly List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        private Bounds m_Bounds;
        private Rendering.IndexFormat m_IndexFormat = Rendering.IndexFormat.UInt16;
        private Matrix4x4[] m_BindPoses = Array.Empty<Matrix4x4>();
        private BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();

        public Mesh()
        {
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = Array.Empty<Vector2>();
        }

        private void Changed() { version++; }

        private static T[] Copy<T>(T[] a) => a.Length == 0 ? Array.Empty<T>() : (T[])a.Clone();
        private static T[] Copy<T>(List<T> l) => l == null || l.Count == 0 ? Array.Empty<T>() : l.ToArray();

        // No-copy views for the stand-in's own readers (colliders, renderers' bounds).
        internal Vector3[] VerticesNoCopy => m_Vertices;
        internal int[] SubMeshNoCopy(int submesh) => m_SubMeshes[submesh];

        public int vertexCount => m_Vertices.Length;

        public Rendering.IndexFormat indexFormat
        {
            get => m_IndexFormat;
            set { m_IndexFormat = value; Changed(); }
        }

        public Vector3[] vertices
        {
            get => Copy(m_Vertices);
            // Unity refuses a vertex array shorter than the triangles need, logs an error and
            // keeps the old vertices. This stub takes any length and keeps the old triangles, so
            // their indices can point past the end; RecalculateNormals skips such triangles.
            set { m_Vertices = value == null ? Array.Empty<Vector3>() : Copy(value); Changed(); }
        }

        public Vector3[] normals
        {
            get => Copy(m_Normals);
            // Unity logs an error and ignores normals whose count differs from vertexCount. This
            // stub stores any length, and colors do the same here.
            set { m_Normals = value == null ? Array.Empty<Vector3>() : Copy(value); Changed(); }
        }

        public Color[] colors
        {
            get => Copy(m_Colors);
            set { m_Colors = value == null ? Array.Empty<Color>() : Copy(value); Changed(); }
        }

        public Matrix4x4[] bindposes
        {
            get => Copy(m_BindPoses);
            set { m_BindPoses = value == null ? Array.Empty<Matrix4x4>() : Copy(value); Changed(); }
        }

        public BoneWeight[] boneWeights
        {
            get => Copy(m_BoneWeights);
            set { m_BoneWeights = value == null ? Array.Empty<BoneWeight>() : Copy(value); Changed(); }
        }

        internal Matrix4x4[] BindPosesNoCopy => m_BindPoses;
        internal BoneWeight[] BoneWeightsNoCopy => m_BoneWeights;
        internal Vector3[] NormalsNoCopy => m_Normals;

        public Vector2[] uv { get => Copy(m_UVs[0]); set { SetUVArray(0, value); } }

        private void SetUVArray(int channel, Vector2[] value)
        {
            // Unity rejects UVs whose count differs from vertexCount. Here, as in SetUVs, they are
            // stored whatever their length.
            m_UVs[channel] = value == null ? Array.Empty<Vector2>() : Copy(value);
            Changed();
        }

        public int[] triangles
        {
            get
            {
                if (m_SubMeshes.Count == 1) return Copy(m_SubMeshes[0]);
                int n = 0;
                foreach (var s in m_SubMeshes) n += s.Length;
                var all = new int[n];
                int at = 0;
                foreach (var s in m_SubMeshes) { Array.Copy(s, 0, all, at, s.Length); at += s.Length; }
                return all;
            }
            set
            {
                m_SubMeshes.Clear();
                // Unity checks that each index is below vertexCount and logs an error instead of
                // assigning. This stub stores indices unchecked, here and in SetTrianglesCore.
                m_SubMeshes.Add(value == null ? Array.Empty<int>() : Copy(value));
                RecalculateBoundsCore();
                Changed();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
                Changed();
            }
        }

        public Bounds bounds
        {
            get => m_Bounds;
            set { m_Bounds = value; Changed(); }
        }

        public void SetVertices(List<Vector3> inVertices) { m_Vertices = Copy(inVertices); Changed(); }
        public void SetVertices(Vector3[] inVertices) { m_Vertices = inVertices == null ? Array.Empty<Vector3>() : Copy(inVertices); Changed(); }

        public void SetNormals(List<Vector3> inNormals) { m_Normals = Copy(inNormals); Changed(); }

        public void SetColors(List<Color> inColors) { m_Colors = Copy(inColors); Changed(); }
        public void SetColors(List<Color32> inColors)
        {
            var c = new Color[inColors == null ? 0 : inColors.Count];
            for (int i = 0; i < c.Length; i++) c[i] = inColors[i];
            m_Colors = c;
            Changed();
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            CheckChannel(channel);
            m_UVs[channel] = Copy(uvs);
            Changed();
        }

        private static void CheckChannel(int channel)
        {
            if (channel < 0 || channel > 7) throw new ArgumentException("The uv index is invalid. Must be in the range 0 to 7.");
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex = 0)
            => SetTrianglesCore(Copy(triangles), submesh, calculateBounds, baseVertex);

        private void SetTrianglesCore(int[] tris, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (baseVertex != 0) for (int i = 0; i < tris.Length; i++) tris[i] += baseVertex;
            m_SubMeshes[submesh] = tris;
            if (calculateBounds) RecalculateBoundsCore();
            Changed();
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored here. In Unity it decides whether the mesh keeps its vertex
        /// attribute layout.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Colors = Array.Empty<Color>();
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = Array.Empty<Vector2>();
            for (int i = 0; i < m_SubMeshes.Count; i++) m_SubMeshes[i] = Array.Empty<int>();
            m_BoneWeights = Array.Empty<BoneWeight>();
            m_Bounds = default;
            Changed();
        }

        public void RecalculateBounds()
        {
            RecalculateBoundsCore();
            Changed();
        }

        private void RecalculateBoundsCore()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            for (int i = 1; i < m_Vertices.Length; i++)
            {
                var v = m_Vertices[i];
                if (v.x < min.x) min.x = v.x; if (v.x > max.x) max.x = v.x;
                if (v.y < min.y) min.y = v.y; if (v.y > max.y) max.y = v.y;
                if (v.z < min.z) min.z = v.z; if (v.z > max.z) max.z = v.z;
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            m_Bounds = b;
        }

        // Area-weighted face normals summed on each vertex index, then normalised.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var tris in m_SubMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    if ((uint)a >= (uint)n.Length || (uint)b >= (uint)n.Length || (uint)c >= (uint)n.Length) continue;
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++)
            {
                float len = n[i].magnitude;
                n[i] = len > 1e-20f ? n[i] / len : Vector3.zero;
            }
            m_Normals = n;
            Changed();
        }

        public void MarkDynamic() { }
        /// <summary>
        /// In Unity, UploadMeshData(true) makes the mesh unreadable from script afterwards. Here
        /// both calls do nothing, and the data stays readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        // The stand-in's copy (SkinnedMeshRenderer.BakeMesh): every channel, the sub-meshes and bounds.
        internal void CopyFrom(Mesh source)
        {
            m_Vertices = Copy(source.m_Vertices);
            m_Normals = Copy(source.m_Normals);
            m_Colors = Copy(source.m_Colors);
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = Copy(source.m_UVs[i]);
            m_SubMeshes.Clear();
            foreach (var s in source.m_SubMeshes) m_SubMeshes.Add(Copy(s));
            m_IndexFormat = source.m_IndexFormat;
            m_Bounds = source.m_Bounds;
            Changed();
        }

        // The stand-in's posed copy (SkinnedMeshRenderer.BakeMesh): new positions and normals, the rest as is.
        internal void SetPosed(Vector3[] positions, Vector3[] normals)
        {
            m_Vertices = positions;
            m_Normals = normals;
            m_BindPoses = Array.Empty<Matrix4x4>();
            m_BoneWeights = Array.Empty<BoneWeight>();
            RecalculateBoundsCore();
            Changed();
        }
    }
}
