/*
 * Builds one wooden-chest mesh on the first request and gives every later chest that same mesh and
 * material array. BuildMesh appends boxes and quads into a Builder whose five index lists become
 * five submeshes, and the integer passed with each piece is the material slot set up in Create.
 * Box turns a centre, size and optional x-axis tilt into six quads through Corner, and Quad adds
 * four new vertices for every face, so faces never share vertices.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>Low-poly wooden chest built as a single mesh from boxes and quads: a staved
    /// body with bands, a rounded lid made of eight panels with straps, and iron hardware.</summary>
    public static class ChestVisual
    {
        /// <summary>
        /// Shared by every chest Create makes, so editing it changes all of them.
        /// </summary>
        static Mesh mesh;
        static Material[] materials;

        public static GameObject Create(Transform parent)
        {
            if (mesh == null) mesh = BuildMesh();
            // Destroyed Unity materials compare equal to null, so checking slot 0 rebuilds the
            // array once they are gone. Slot order must match the indices passed to Box and Quad.
            if (materials == null || materials[0] == null)
            {
                //  0 dark wood   1 lighter wood   2 iron band   3 brass   4 glow
                var wood = new Color(0.38f, 0.17f, 0.065f);
                var lid  = new Color(0.52f, 0.27f, 0.10f);
                var band = new Color(0.095f, 0.065f, 0.045f);
                materials = new[] { Prims.Mat(wood), Prims.Mat(lid), Prims.Mat(band),
                                    Prims.Mat(new Color(0.78f, 0.51f, 0.16f)),
                                    Prims.GlowMat(new Color(1f, 0.66f, 0.12f)) };
            }
            var go = new GameObject("Chest");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = materials;
            return go;
        }

        /// <summary>
        /// Passed by ref through every helper; faces holds one triangle list per material slot, in
        /// submesh order.
        /// </summary>
        struct Builder
        {
            public List<Vector3> vertices;
            public List<int>[] faces;
        }

        struct BoxSpec
        {
            public Vector3 center;
            public Quaternion rotation;
            public Vector3 size;
        }

        static Mesh BuildMesh()
        {
            // Point at x = ay on a half-ellipse in the y-z plane: angle 0 gives y 0.18, z 0.41 at
            // the front, π/2 gives y 0.45 at the crest, and π gives y 0.18, z -0.41 at the back.
            Vector3 Edge(float angle, float ay) => new Vector3(ay,
                0.18f + Mathf.Sin(angle) * 0.27f, Mathf.Cos(angle) * 0.41f);
            var m = new Builder { vertices = new List<Vector3>(), faces = new List<int>[5] };
            for (var i = 0; i < m.faces.Length; i++) m.faces[i] = new List<int>();

            //  ——— body
            Box(new Vector3(0f, -0.12f, 0f), new Vector3(1.16f, 0.52f, 0.76f), 2, ref m);
            for (var i = 0; i < 6; i++)                                  //  staves
                Box(new Vector3(-0.5f + i * 0.2f, -0.12f, 0f), new Vector3(0.188f, 0.49f, 0.8f), i % 2, ref m);
            Box(new Vector3(0f, -0.36f, 0f), new Vector3(1.24f, 0.08f, 0.84f), 3, ref m);    //  lift
            Box(new Vector3(0f, 0.13f, 0f), new Vector3(1.22f, 0.055f, 0.83f), 2, ref m);    //  hinge fin
            Box(new Vector3(0f, 0.154f, 0f), new Vector3(1.18f, 0.014f, 0.805f), 4, ref m); //  fin bevel

            //  ——— lid: eight curved panels with alternating wood, skirts and a rib each
            const int Parts = 8;
            for (var i = 0; i < Parts; i++)
            {
                var a0 = i * Mathf.PI / Parts;
                var a1 = (i + 1) * Mathf.PI / Parts;
                var c0 = Edge(a0, -0.61f); var c1 = Edge(a1, -0.61f);
                var c2 = Edge(a0, 0.61f);  var c3 = Edge(a1, 0.61f);
                // Top corners dropped to y 0.17 so two side skirts and a bottom quad close each
                // panel.
                var b0 = new Vector3(c0.x, 0.17f, c0.z);   //  body edge, same panel
                var b1 = new Vector3(c1.x, 0.17f, c1.z);
                var b2 = new Vector3(c2.x, 0.17f, c2.z);
                var b3 = new Vector3(c3.x, 0.17f, c3.z);
                // Corner order in these quads makes each normal point out of the lid; swapping two
                // corners turns a face inward.
                Quad(c0, c2, c3, c1, i % 2, ref m);            //  lid top
                Quad(b0, c0, c1, b1, 0, ref m);                //  skirt
                Quad(b3, c3, c2, b2, 0, ref m);
                Quad(b1, b3, b2, b0, 2, ref m);
                var mid = (c0 + c2) * 0.5f;                    //  rib along each panel seam
                Box(mid, new Vector3(1.22f, 0.012f, 0.012f), 2, 0f, ref m);
                //  straps over each panel, tilted to follow the curve
                var strapMid = (c0 + c1) * 0.5f;
                // Chord angle from c0 to c1, chosen so the tilt about x lays the strap's z length
                // along the panel. For i = 0, c1 rises about 0.103 over a run of 0.031, giving
                // about 73°, and the chord of about 0.108 makes each strap about 0.12 long.
                var strapTilt = Mathf.Atan2(c1.y - c0.y, c0.z - c1.z) * Mathf.Rad2Deg;
                foreach (var x in new[] { -0.43f, 0.43f })
                    Box(new Vector3(x, strapMid.y + 0.012f, strapMid.z),
                        new Vector3(0.095f, 0.035f, Vector3.Distance(c0, c1) + 0.012f),
                        3, strapTilt, ref m);
            }

            //  ——— hardware: corner bands with rivets and back hinges
            foreach (var x in new[] { -0.43f, 0.43f })
            {
                // Rivets at z times 1.055, about ±0.438, sit outside the band face at ±0.4325 so
                // they are not buried in it.
                foreach (var z in new[] { -0.415f, 0.415f })
                {
                    Box(new Vector3(x, -0.1f, z), new Vector3(0.095f, 0.49f, 0.035f), 3, 0f, ref m);
                    foreach (var y in new[] { -0.28f, 0.04f })             //  two rivets a band
                        Box(new Vector3(x, y, z * 1.055f),
                            new Vector3(0.035f, 0.035f, 0.025f), 2, 0f, ref m);
                }
                Box(new Vector3(x, 0.16f, -0.443f), new Vector3(0.15f, 0.09f, 0.065f), 3, 0f, ref m);
            }
            // z is a side sign applied to x, giving one handle per end; below, y supplies the
            // posts' z offsets.
            foreach (var z in new[] { -1f, 1f })
            {
                //  side handle: plate, two posts and two bars
                Box(new Vector3(z * 0.611f, -0.075f, 0f), new Vector3(0.035f, 0.17f, 0.25f), 2, 0f, ref m);
                foreach (var y in new[] { -0.115f, 0.115f })
                    Box(new Vector3(z * 0.65f, -0.12f, y),
                        new Vector3(0.05f, 0.17f, 0.035f), 3, 0f, ref m);
                Box(new Vector3(z * 0.65f, -0.20f, 0f),
                    new Vector3(0.05f, 0.035f, 0.26f), 3, 0f, ref m);
                Box(new Vector3(z * 0.65f, -0.04f, 0f),
                    new Vector3(0.05f, 0.035f, 0.26f), 3, 0f, ref m);
            }
            //  key plate and escutcheon on the front
            Box(new Vector3(0f, 0.065f, 0.443f),
                new Vector3(0.24f, 0.30f, 0.065f), 2, 0f, ref m);
            Box(new Vector3(0f, 0.075f, 0.48f), new Vector3(0.17f, 0.25f, 0.035f), 3, 0f, ref m);
            Box(new Vector3(0f, 0.080f, 0.502f), new Vector3(0.055f, 0.055f, 0.014f), 2, 0f, ref m);
            Box(new Vector3(0f, 0.041f, 0.502f), new Vector3(0.023f, 0.055f, 0.014f), 2, 0f, ref m);

            // subMeshCount is set before SetTriangles so list i becomes submesh i and draws with
            // material slot i.
            var mesh = new Mesh { name = "Oak treasure chest",
                subMeshCount = m.faces.Length };
            mesh.SetVertices(m.vertices);
            for (var i = 0; i < m.faces.Length; i++) mesh.SetTriangles(m.faces[i], i);
            // With no shared vertices, recalculated normals stay flat per face, which gives the
            // faceted shading.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int material, ref Builder m)
        {
            // start is the index of the first new vertex, so both triangles refer only to this
            // quad.
            var start = m.vertices.Count;
            m.vertices.Add(a); m.vertices.Add(b); m.vertices.Add(c); m.vertices.Add(d);
            m.faces[material].AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }

        static void Box(Vector3 center, Vector3 size, int material, ref Builder m)
            => Box(center, size, material, 0f, ref m);

        static void Box(Vector3 center, Vector3 size, int material, float tilt, ref Builder m)
        {
            // The tilt turns the box about its own centre, because Corner rotates the offsets
            // before adding center.
            var b = new BoxSpec { center = center,
                rotation = Quaternion.Euler(tilt, 0f, 0f), size = size };
            Vector3 P(float x, float y, float z) => Corner(x, y, z, ref b);
            Quad(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), material, ref m);
            Quad(P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), material, ref m);
            Quad(P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), material, ref m);
            Quad(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), material, ref m);
            Quad(P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), P(-1, 1, -1), material, ref m);
            Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), material, ref m);
        }

        static Vector3 Corner(float x, float y, float z, ref BoxSpec box)
            => box.center + box.rotation * Vector3.Scale(
                new Vector3(x, y, z), box.size * 0.5f);
    }
}
