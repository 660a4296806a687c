/*
 * Builds a golden chest as a root with Body and Lid children whose meshes are built once and
 * shared, both drawing from one six-slot material array. Builder collects vertices and six
 * triangle lists through Quad and Box, and ToMesh turns list i into submesh i. The lid mesh is
 * modelled with its origin on the back hinge line, so the Lid child placed at Hinge and returned
 * through the out parameter can be rotated about its local x axis to open.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>Low-poly golden treasure chest built from boxes and quads: a body mesh and a
    /// separate lid mesh placed at the hinge so the lid can swing open.</summary>
    public static class GoldenChestVisual
    {
        static Mesh bodyMesh, lidMesh;
        static Material[] materials;

        public static GameObject Create(Transform parent, out Transform lid)
        {
            // The two meshes are only built together here, so checking bodyMesh covers both.
            if (bodyMesh == null)
            {
                bodyMesh = BuildBody();
                lidMesh = BuildLid();
            }
            // Destroyed materials compare equal to null, so checking slot 0 rebuilds the array
            // once they are gone.
            if (materials == null || materials[0] == null)
            {
                var fire = new Color(1f, 0.78f, 0.16f);
                materials = new[]
                {
                    Prims.Mat(fire),
                    Prims.Mat(new Color(0.68f, 0.45f, 0.07f)),
                    Prims.Mat(new Color(0.16f, 0.09f, 0.04f)),
                    Prims.GlowMat(new Color(1f, 0.15f, 0.20f)),
                    Prims.GlowMat(new Color(1f, 0.85f, 0.35f)),
                    Prims.Mat(new Color(0.9f, 0.92f, 1f)),
                };
            }
            var go = new GameObject("Golden Chest");
            go.transform.SetParent(parent, false);

            var body = new GameObject("Body");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = bodyMesh;
            // Body and lid share the array, so slot i is the same material in both meshes.
            body.AddComponent<MeshRenderer>().sharedMaterials = materials;

            var lidGo = new GameObject("Lid");
            lidGo.transform.SetParent(go.transform, false);
            lidGo.transform.localPosition = Hinge;
            lidGo.AddComponent<MeshFilter>().sharedMesh = lidMesh;
            lidGo.AddComponent<MeshRenderer>().sharedMaterials = materials;
            lid = lidGo.transform;
            return go;
        }

        /// <summary>
        /// Centred in x, at height 0.15 on the back edge at z -0.41; the lid geometry is built
        /// relative to this point.
        /// </summary>
        public static readonly Vector3 Hinge = new Vector3(0f, 0.15f, -0.41f);

        sealed class Builder
        {
            public readonly List<Vector3> V = new List<Vector3>();
            /// <summary>
            /// One triangle list per material slot; their count sets subMeshCount.
            /// </summary>
            public readonly List<int>[] F = { new List<int>(), new List<int>(), new List<int>(),
                                              new List<int>(), new List<int>(), new List<int>() };

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int m)
            {
                // s is the first new vertex index; with no shared vertices, normals stay flat per
                // face.
                var s = V.Count;
                V.Add(a); V.Add(b); V.Add(c); V.Add(d);
                F[m].AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }

            public void Box(Vector3 center, Vector3 size, int m, float tilt = 0f)
            {
                var rot = Quaternion.Euler(tilt, 0f, 0f);
                // Scales a unit-cube corner by half size, tilts it about x, then offsets it; each
                // face below lists corners so its normal points outward.
                Vector3 P(float x, float y, float z) =>
                    center + rot * Vector3.Scale(new Vector3(x, y, z), size * 0.5f);
                Quad(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), m);
                Quad(P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), m);
                Quad(P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), m);
                Quad(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), m);
                Quad(P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), P(-1, 1, -1), m);
                Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), m);
            }

            public Mesh ToMesh(string name)
            {
                // subMeshCount is set first so list i becomes submesh i.
                var mesh = new Mesh { name = name, subMeshCount = F.Length };
                mesh.SetVertices(V);
                for (var i = 0; i < F.Length; i++) mesh.SetTriangles(F[i], i);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        //  ——— body: gold block with dark bands, ribs, end caps and a front lock

        static Mesh BuildBody()
        {
            var b = new Builder();
            b.Box(new Vector3(0f, -0.12f, 0f), new Vector3(1.16f, 0.52f, 0.76f), 0);            //  gold body
            b.Box(new Vector3(0f, 0.14f, 0f), new Vector3(1.06f, 0.04f, 0.68f), 4);             //  hinge-fin bevel
            b.Box(new Vector3(0f, -0.36f, 0f), new Vector3(1.26f, 0.09f, 0.86f), 1);            //  dark base band
            b.Box(new Vector3(0f, 0.125f, 0f), new Vector3(1.24f, 0.06f, 0.84f), 1);            //  dark fin band

            //  vertical ribs + rivets
            foreach (var rx in new[] { -0.46f, 0.46f })
            {
                // Ribs 0.8 deep stand past the 0.76 body; rivets at rz times 1.02, about ±0.413,
                // stick out from the rib faces at ±0.4.
                b.Box(new Vector3(rx, -0.1f, 0f), new Vector3(0.12f, 0.54f, 0.8f), 1);
                foreach (var rz in new[] { -0.405f, 0.405f })
                    b.Box(new Vector3(rx, 0f, rz * 1.02f), new Vector3(0.05f, 0.05f, 0.03f), 3);
            }
            //  end caps
            foreach (var ex in new[] { -0.52f, 0.52f })
                b.Box(new Vector3(ex, -0.12f, 0f), new Vector3(0.14f, 0.3f, 0.3f), 1);

            //  front lock
            b.Box(new Vector3(0f, 0.02f, 0.42f), new Vector3(0.3f, 0.34f, 0.07f), 1);
            b.Box(new Vector3(0f, 0.03f, 0.46f), new Vector3(0.2f, 0.26f, 0.04f), 0);
            b.Box(new Vector3(0f, 0.06f, 0.485f), new Vector3(0.1f, 0.1f, 0.03f), 5);
            b.Box(new Vector3(0f, -0.08f, 0.485f), new Vector3(0.04f, 0.08f, 0.03f), 2);

            return b.ToMesh("Golden chest body");
        }

        //  lid: eight curved plates around the hinge, each with side skirts and straps

        static Mesh BuildLid()
        {
            const int Counts = 8;
            // Arc in lid space: angle 0 gives y 0.02, z 0.84, which the Hinge offset moves to
            // chest y 0.17, z 0.43 at the front; π/2 gives chest y 0.47 at the crest; π gives z
            // -0.02, which is chest z -0.43 at the back.
            Vector3 E(float a, float x) => new Vector3(x, 0.02f + Mathf.Sin(a) * 0.30f, 0.41f + Mathf.Cos(a) * 0.43f);

            var b = new Builder();
            for (var i = 0; i < Counts; i++)
            {
                var a0 = i * Mathf.PI / Counts;
                var a1 = (i + 1) * Mathf.PI / Counts;
                var p0 = E(a0, -0.61f);
                var p1 = E(a1, -0.61f);
                var p2 = E(a0, 0.61f);
                var p3 = E(a1, 0.61f);
                // Local y 0 is chest y 0.15, the hinge height, where the skirts and the bottom
                // quad close each plate.
                var b0 = new Vector3(p0.x, 0f, p0.z);
                var b1 = new Vector3(p1.x, 0f, p1.z);
                var b2 = new Vector3(p2.x, 0f, p2.z);
                var b3 = new Vector3(p3.x, 0f, p3.z);
                // Top plates alternate between slots 0 and 1.
                b.Quad(p0, p2, p3, p1, i % 2 != 0 ? 1 : 0);
                b.Quad(b0, p0, p1, b1, 1);
                b.Quad(b3, p3, p2, b2, 1);
                b.Quad(b1, b3, b2, b0, 2);

                var mid = (p0 + p1) * 0.5f;
                // Chord angle so the strap's z length lies along the plate; for plate 0, a rise of
                // 0.115 over a run of 0.033 gives about 74°.
                var tilt = Mathf.Atan2(p1.y - p0.y, p0.z - p1.z) * Mathf.Rad2Deg;
                foreach (var rx in new[] { -0.46f, 0.46f })   //  straps over each plate
                    b.Box(new Vector3(rx, mid.y + 0.015f, mid.z),
                        new Vector3(0.12f, 0.04f, Vector3.Distance(p0, p1) + 0.014f),
                        1, tilt);
            }

            // Local z 0.83 is chest z 0.42, the same z as the body's front lock.
            b.Box(new Vector3(0f, 0.04f, 0.83f), new Vector3(0.24f, 0.2f, 0.06f), 1);               //  lid lock plate
            // Local z 0.41 is the chest's centre, and y 0.32 matches the crest, so the finial
            // straddles the top.
            b.Box(new Vector3(0f, 0.32f, 0.41f), new Vector3(0.2f, 0.06f, 0.2f), 3);                //  finial
            foreach (var cx in new[] { -1f, 1f })
                b.Box(new Vector3(cx * 0.6f, 0.1f, 0.41f), new Vector3(0.05f, 0.1f, 0.5f), 3);      //  hinge keepers

            return b.ToMesh("Golden chest lid");
        }
    }
}
