using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Builds models out of primitive parts: each part is a child with its own colour, position,
    /// scale and turn, and no collider. Materials come from the shared <see cref="Prims"/> caches,
    /// so parts of one colour share one material. Pivots are empty children that parts hang from,
    /// so a joint can be turned as a whole.
    /// </summary>
    public static class ModelKit
    {
        static Mesh torus, octagon;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { torus = null; octagon = null; }

        /// <summary>
        /// A primitive child at a local position, scale and turn. flat paints it in one unlit
        /// colour (eyes, stripes, ghosts); glow and lit make it emissive; noShadow stops it casting
        /// a shadow. Without a name the part is named after its primitive.
        /// </summary>
        public static Transform Part(Transform parent, PrimitiveType type, Color color, Vector3 pos, Vector3 scale,
            Vector3 euler = default, bool flat = false, string name = null, bool glow = false, bool lit = false,
            bool noShadow = false)
        {
            GameObject go = Prims.Make(type, color, parent, name ?? type.ToString(), false, glow || lit);
            if (flat && !glow && !lit) go.GetComponent<Renderer>().sharedMaterial = Prims.UnlitMat(color);
            if (noShadow) go.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Transform t = go.transform;
            t.localPosition = pos;
            t.localRotation = Quaternion.Euler(euler);
            t.localScale = scale;
            return t;
        }

        /// <summary>An empty child to hang parts from, at a local position and turn.</summary>
        public static Transform Pivot(Transform parent, string name, Vector3 pos = default, Vector3 euler = default)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.localRotation = Quaternion.Euler(euler);
            return t;
        }

        /// <summary>As <see cref="Part"/>, for a mesh of its own; the mesh is shared, not copied.</summary>
        public static Transform MeshPart(Transform parent, Mesh mesh, Color color, Vector3 pos, Vector3 scale,
            Vector3 euler = default, bool flat = false, string name = null)
        {
            var go = new GameObject(name ?? mesh.name);
            Transform t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.localRotation = Quaternion.Euler(euler);
            t.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = flat ? Prims.UnlitMat(color) : Prims.Mat(color);
            return t;
        }

        /// <summary>The colour darkened by a factor; alpha is kept.</summary>
        public static Color Dim(Color c, float k)
        {
            return new Color(c.r * k, c.g * k, c.b * k, c.a);
        }

        /// <summary>
        /// A ring lying flat round the y axis, 1 across its outside and 0.2 thick, so a scale of
        /// (d, t, d) gives a ring d across; scaling y thickens the tube.
        /// </summary>
        public static Mesh Torus
        {
            get
            {
                if (torus != null) return torus;
                const int around = 24, tube = 10;
                const float major = 0.4f, minor = 0.1f;
                var verts = new List<Vector3>();
                var norms = new List<Vector3>();
                var tris = new List<int>();
                for (int i = 0; i <= around; i++)
                {
                    float a = i * Mathf.PI * 2f / around;
                    var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    for (int j = 0; j <= tube; j++)
                    {
                        float b = j * Mathf.PI * 2f / tube;
                        Vector3 n = dir * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
                        verts.Add(dir * major + n * minor);
                        norms.Add(n);
                    }
                }
                for (int i = 0; i < around; i++)
                    for (int j = 0; j < tube; j++)
                    {
                        int a0 = i * (tube + 1) + j, a1 = a0 + 1, b0 = a0 + tube + 1, b1 = b0 + 1;
                        tris.Add(a0); tris.Add(a1); tris.Add(b1);
                        tris.Add(a0); tris.Add(b1); tris.Add(b0);
                    }
                torus = Build("Torus", verts, norms, tris);
                return torus;
            }
        }

        /// <summary>
        /// An eight-sided plate facing along z with flat top, bottom and sides, 1 across the flats
        /// and 1 deep, so a scale of (s, s, t) gives a stop-sign plate s across and t thick.
        /// </summary>
        public static Mesh Octagon
        {
            get
            {
                if (octagon != null) return octagon;
                var verts = new List<Vector3>();
                var norms = new List<Vector3>();
                var tris = new List<int>();
                // Corners sit at 22.5 degrees off the axes, so the flats face up, down and sideways.
                float r = 0.5f / Mathf.Cos(Mathf.PI / 8f);
                var ring = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    float a = (i + 0.5f) * Mathf.PI / 4f;
                    ring[i] = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f);
                }
                for (int side = -1; side <= 1; side += 2)
                {
                    int start = verts.Count;
                    var n = new Vector3(0f, 0f, side);
                    for (int i = 0; i < 8; i++) { verts.Add(ring[i] + n * 0.5f); norms.Add(n); }
                    for (int i = 1; i < 7; i++)
                    {
                        // The winding turns with the side, so both caps face outward.
                        if (side < 0) { tris.Add(start); tris.Add(start + i + 1); tris.Add(start + i); }
                        else { tris.Add(start); tris.Add(start + i); tris.Add(start + i + 1); }
                    }
                }
                for (int i = 0; i < 8; i++)
                {
                    Vector3 a = ring[i], b = ring[(i + 1) % 8];
                    Vector3 n = ((a + b) * 0.5f).normalized;
                    int start = verts.Count;
                    verts.Add(a + Vector3.back * 0.5f); verts.Add(b + Vector3.back * 0.5f);
                    verts.Add(b + Vector3.forward * 0.5f); verts.Add(a + Vector3.forward * 0.5f);
                    for (int k = 0; k < 4; k++) norms.Add(n);
                    tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
                    tris.Add(start); tris.Add(start + 2); tris.Add(start + 3);
                }
                octagon = Build("Octagon", verts, norms, tris);
                return octagon;
            }
        }

        static Mesh Build(string name, List<Vector3> verts, List<Vector3> norms, List<int> tris)
        {
            var m = new Mesh { name = name };
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }
    }
}
