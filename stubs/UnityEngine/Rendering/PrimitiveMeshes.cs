// Stand-in: the meshes and default material that GameObject.CreatePrimitive uses. Not Unity API.
// Owner: the rendering area (Rendering/). The object model (Core/) calls these.
// Sizes as Unity's built-ins: Cube 1x1x1, Sphere diameter 1, Capsule height 2 (radius 0.5), Cylinder height 2
// (diameter 1), Plane 10x10 on XZ facing +Y, Quad 1x1 on XY facing -Z. Triangles wind so that
// Cross(b - a, c - a) points out of the surface, as Unity's do.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each primitive mesh is built on its first request and cached per type, and it is built again
    /// if the cached mesh has been destroyed. The default material is cached the same way, and a
    /// single lock guards both caches. The meshes are generated shapes at a small resolution:
    /// spheres and capsules are profiles revolved in 24 segments, the cylinder is a 20-segment side
    /// with two fan caps, and the plane is a grid of 10 by 10 cells. Their vertex counts and
    /// layouts therefore need not match Unity's built-in meshes. A type with no case in the switch
    /// gives an empty mesh.
    /// </summary>
    internal static class PrimitiveMeshes
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material s_Default;
        private static readonly object s_Lock = new object();

        // Cube 1x1x1, Sphere diameter 1, Capsule height 2, Cylinder height 2, Plane 10x10, Quad 1x1.
        internal static Mesh Get(PrimitiveType type)
        {
            lock (s_Lock)
            {
                if (s_Meshes.TryGetValue(type, out var mesh) && !ReferenceEquals(mesh, null) && mesh != null) return mesh;
                mesh = Build(type);
                s_Meshes[type] = mesh;
                return mesh;
            }
        }

        // A non-null material on the default "Lit" shader.
        internal static Material DefaultMaterial
        {
            get
            {
                lock (s_Lock)
                {
                    if (ReferenceEquals(s_Default, null) || s_Default == null)
                        s_Default = new Material(Shader.Find(Shader.LitName)) { name = "Lit" };
                    return s_Default;
                }
            }
        }

        private static Mesh Build(PrimitiveType type)
        {
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube: b.Cube(); break;
                case PrimitiveType.Sphere: b.Lathe(SphereProfile(16), 24); break;
                case PrimitiveType.Capsule: b.Lathe(CapsuleProfile(8), 24); break;
                case PrimitiveType.Cylinder: b.Cylinder(20); break;
                case PrimitiveType.Plane: b.Grid(10f, 10); break;
                case PrimitiveType.Quad: b.Quad(); break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(b.v);
            mesh.SetNormals(b.n);
            mesh.SetUVs(0, b.uv);
            mesh.SetTriangles(b.t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // Profile points (radius, y) from bottom pole to top pole, with the v texture coordinate.
        private static List<(float r, float y, float nr, float ny)> SphereProfile(int rings)
        {
            var p = new List<(float, float, float, float)>();
            for (int i = 0; i <= rings; i++)
            {
                float a = -Mathf.PI / 2f + Mathf.PI * i / rings;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                p.Add((0.5f * c, 0.5f * s, c, s));
            }
            return p;
        }

        private static List<(float r, float y, float nr, float ny)> CapsuleProfile(int capRings)
        {
            var p = new List<(float, float, float, float)>();
            for (int i = 0; i <= capRings; i++)
            {
                float a = -Mathf.PI / 2f + (Mathf.PI / 2f) * i / capRings;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                p.Add((0.5f * c, -0.5f + 0.5f * s, c, s));
            }
            for (int i = 0; i <= capRings; i++)
            {
                float a = (Mathf.PI / 2f) * i / capRings;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                p.Add((0.5f * c, 0.5f + 0.5f * s, c, s));
            }
            return p;
        }

        private sealed class Builder
        {
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector3> n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();

            private int Add(Vector3 pos, Vector3 normal, Vector2 tex)
            {
                v.Add(pos); n.Add(normal); uv.Add(tex);
                return v.Count - 1;
            }

            // Adds a triangle, flipped if needed so that its winding normal agrees with the outward direction.
            private void Tri(int a, int b, int c, Vector3 outward)
            {
                Vector3 w = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (Vector3.Dot(w, outward) < 0f) { t.Add(a); t.Add(c); t.Add(b); }
                else { t.Add(a); t.Add(b); t.Add(c); }
            }

            // A quad a-b-c-d (in order round its edge) facing outward.
            private void Face(int a, int b, int c, int d, Vector3 outward)
            {
                Tri(a, b, c, outward);
                Tri(a, c, d, outward);
            }

            public void Cube()
            {
                Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                foreach (var f in axes)
                {
                    Vector3 u = Mathf.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up;
                    Vector3 w = Vector3.Cross(f, u);
                    Vector3 c = f * 0.5f;
                    int a = Add(c - u * 0.5f - w * 0.5f, f, new Vector2(0f, 0f));
                    int b = Add(c + u * 0.5f - w * 0.5f, f, new Vector2(1f, 0f));
                    int d = Add(c + u * 0.5f + w * 0.5f, f, new Vector2(1f, 1f));
                    int e = Add(c - u * 0.5f + w * 0.5f, f, new Vector2(0f, 1f));
                    Face(a, b, d, e, f);
                }
            }

            public void Quad()
            {
                Vector3 back = Vector3.back;
                int a = Add(new Vector3(-0.5f, -0.5f, 0f), back, new Vector2(0f, 0f));
                int b = Add(new Vector3(0.5f, -0.5f, 0f), back, new Vector2(1f, 0f));
                int c = Add(new Vector3(0.5f, 0.5f, 0f), back, new Vector2(1f, 1f));
                int d = Add(new Vector3(-0.5f, 0.5f, 0f), back, new Vector2(0f, 1f));
                Face(a, b, c, d, back);
            }

            public void Grid(float size, int cells)
            {
                int start = v.Count;
                for (int z = 0; z <= cells; z++)
                    for (int x = 0; x <= cells; x++)
                        Add(new Vector3(size * 0.5f - size * x / cells, 0f, size * 0.5f - size * z / cells), Vector3.up,
                            new Vector2((float)x / cells, (float)z / cells));
                for (int z = 0; z < cells; z++)
                    for (int x = 0; x < cells; x++)
                    {
                        int i = start + z * (cells + 1) + x;
                        Face(i, i + 1, i + cells + 2, i + cells + 1, Vector3.up);
                    }
            }

            // A surface of revolution about Y from a profile of (radius, y, normal radius, normal y).
            public void Lathe(List<(float r, float y, float nr, float ny)> profile, int segments)
            {
                int start = v.Count;
                int rows = profile.Count;
                for (int i = 0; i < rows; i++)
                {
                    var p = profile[i];
                    for (int s = 0; s <= segments; s++)
                    {
                        float a = 2f * Mathf.PI * s / segments;
                        float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                        Add(new Vector3(p.r * cx, p.y, p.r * cz), new Vector3(p.nr * cx, p.ny, p.nr * cz).normalized,
                            new Vector2((float)s / segments, (float)i / (rows - 1)));
                    }
                }
                for (int i = 0; i < rows - 1; i++)
                    for (int s = 0; s < segments; s++)
                    {
                        int a = start + i * (segments + 1) + s;
                        int b = a + 1, c = a + segments + 2, d = a + segments + 1;
                        Vector3 outward = (n[a] + n[b] + n[c] + n[d]);
                        // Rows at a pole collapse to a point: keep only the triangle with area.
                        if (profile[i].r < 1e-5f) Tri(a, c, d, outward);
                        else if (profile[i + 1].r < 1e-5f) Tri(a, b, c, outward);
                        else Face(a, b, c, d, outward);
                    }
            }

            public void Cylinder(int segments)
            {
                var side = new List<(float, float, float, float)> { (0.5f, -1f, 1f, 0f), (0.5f, 1f, 1f, 0f) };
                Lathe(side, segments);
                foreach (float y in new[] { -1f, 1f })
                {
                    Vector3 f = new Vector3(0f, y, 0f);
                    int centre = Add(f, f, new Vector2(0.5f, 0.5f));
                    int first = v.Count;
                    for (int s = 0; s <= segments; s++)
                    {
                        float a = 2f * Mathf.PI * s / segments;
                        float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                        Add(new Vector3(0.5f * cx, y, 0.5f * cz), f, new Vector2(0.5f + 0.5f * cx, 0.5f + 0.5f * cz));
                    }
                    for (int s = 0; s < segments; s++) Tri(centre, first + s, first + s + 1, f);
                }
            }
        }
    }
}
