using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Blade meshes generated once and cached: curled prongs spread round a centre, and a plain or
    /// toothed rim, plus a soft white beam texture.
    /// </summary>
    public static class BladeShapes
    {
        const int Steps = 10;
        static readonly Dictionary<int, Mesh> prongs = new Dictionary<int, Mesh>();
        static readonly Dictionary<int, Mesh> rims = new Dictionary<int, Mesh>();
        static Texture2D beam;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { prongs.Clear(); rims.Clear(); beam = null; }

        /// <summary>Prongs spread evenly round the centre, each curling out from the root to the tip, widest midway
        /// and thinning toward the tip; the first submesh holds the leading faces, the second the trailing ones.
        /// Fewer prongs are wider and curl further.</summary>
        public static Mesh Prongs(int count)
        {
            // A null cached mesh (destroyed) falls through and is rebuilt.
            if (prongs.TryGetValue(count, out var cached) && cached != null) return cached;

            var halfWidth = count <= 2 ? 0.50f : count == 3 ? 0.42f : 0.36f;
            var curl = count <= 2 ? 1.2f : count == 3 ? 1.0f : 0.85f;   // radians of heading swept between root and tip
            var b = new Builder(2);
            var n = Steps + 1;
            var lead = new Vector3[n]; var left = new Vector3[n]; var nLead = new Vector3[n]; var nLeft = new Vector3[n];
            var right = new Vector3[n]; var nRight = new Vector3[n];

            for (var k = 0; k < count; k++)
            {
                var phi = k * Mathf.PI * 2f / count;
                var leadHeading = Vector3.zero;
                for (var i = 0; i <= Steps; i++)
                {
                    var t = i / (float)Steps;
                    // Prongs start 0.16 out from the centre so the roots don't meet at the middle.
                    var reach = 0.16f + (1f - 0.16f) * t;
                    var bend = phi + curl * Mathf.Pow(t, 1.5f);
                    var at = new Vector3(Mathf.Cos(bend) * reach, 0f, Mathf.Sin(bend) * reach);

                    var plateReach = 1f - 0.16f;
                    var plateCurl = 1.5f * curl * Mathf.Sqrt(t);
                    // This is the path tangent, with an exaggerated curl term, so the
                    // cross-section leans with the prong.
                    var heading = new Vector3(plateReach * Mathf.Cos(bend) - reach * Mathf.Sin(bend) * plateCurl, 0f,
                                              plateReach * Mathf.Sin(bend) + reach * Mathf.Cos(bend) * plateCurl).normalized;
                    var across = new Vector3(heading.z, 0f, -heading.x);
                    // The root heading, reversed, is the outward direction of the root cap.
                    if (i == 0) leadHeading = -heading;

                    // The sine starts at 0.18 so the root has some width, peaks midway and reaches
                    // zero at the tip.
                    var width = halfWidth * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * (0.18f + 0.82f * t))), 0.8f);
                    var rise = 0.07f * (1f - 0.75f * t);
                    var prong = at - across * width * 0.5f;
                    var far = at + across * width * 0.5f;
                    var ridge = Vector3.Lerp(prong, far, 0.5f);
                    lead[i] = prong + Vector3.up * rise;
                    left[i] = prong - Vector3.up * rise;
                    nLead[i] = ridge + Vector3.up * rise * 0.8f;
                    nLeft[i] = ridge - Vector3.up * rise * 0.8f;
                    right[i] = far;
                    nRight[i] = Vector3.Lerp(prong, far, 0.4f);
                }
                // Leading faces go to submesh 0 and trailing faces to submesh 1; nRight only
                // serves as the inside reference for winding.
                b.Strip(lead, nLead, nRight, 0); b.Strip(left, nLeft, nRight, 0); b.Strip(lead, left, nRight, 0);
                b.Strip(nLead, right, nRight, 1); b.Strip(nLeft, right, nRight, 1);
                // The cap closes the open root end as a fan from lead[0].
                b.Cap(leadHeading, 0, lead[0], nLead[0], right[0], nLeft[0], left[0]);
            }

            var mesh = b.Build("Blade Prongs " + count);
            prongs[count] = mesh;
            return mesh;
        }

        /// <summary>
        /// A blade edge at radius 0.86 with a thin upper and lower face. With <paramref name="teeth"/> the outer
        /// edge alternates between a point reaching 1.1 and one reaching 1.0 set 0.85 of a tooth further round;
        /// without teeth it is a plain 40-sided ring.
        /// </summary>
        public static Mesh Rim(int teeth)
        {
            if (rims.TryGetValue(teeth, out var cached) && cached != null) return cached;

            // Each tooth uses two vertices: an even long point and an odd short point.
            var n = teeth > 0 ? teeth * 2 : 40;
            var side1 = new Vector3[n]; var side2 = new Vector3[n]; var rim = new Vector3[n]; var inside = new Vector3[n];
            for (var i = 0; i < n; i++)
            {
                float angle, widen = 1f;
                if (teeth > 0)
                {
                    var odd = i % 2 == 1;
                    // For example, with 8 teeth, i = 3 sits at (1 + 0.85) x 45 = 83.25 degrees.
                    angle = (i / 2 + (odd ? 0.85f : 0f)) * Mathf.PI * 2f / teeth;
                    if (!odd) widen += 0.1f;
                }
                else angle = i * Mathf.PI * 2f / n;
                var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // The inner edge has a 0.1 thickness, split above and below the plane.
                rim[i] = dir * 0.86f + Vector3.up * 0.05f; side2[i] = dir * 0.86f - Vector3.up * 0.05f;
                side1[i] = dir * widen;
                // The inside points at 0.9 are only used to orient faces outward.
                inside[i] = dir * 0.9f;
            }

            var b = new Builder(1);
            b.Strip(rim, side1, inside, 0, loop: true);
            b.Strip(side2, side1, inside, 0, loop: true);
            b.Strip(rim, side2, inside, 0, loop: true);
            var mesh = b.Build(teeth > 0 ? "Blade Saw Rim" : "Blade Rim");
            rims[teeth] = mesh;
            return mesh;
        }

        /// <summary>White texture whose alpha is strongest along the middle rows and fades out toward both edges; repeats when wrapped.</summary>
        public static Texture2D Beam
        {
            get
            {
                if (beam != null) return beam;
                const int ribs = 32;
                beam = new Texture2D(4, ribs, TextureFormat.RGBA32, false) { name = "Blade Beam" };
                beam.wrapMode = TextureWrapMode.Repeat;
                for (var row = 0; row < ribs; row++)
                {
                    // Sampling at row centres makes the alpha symmetric and never exactly 1 or 0.
                    var across = (row + 0.5f) / ribs;
                    var c = new Color(1f, 1f, 1f, Mathf.Pow(1f - Mathf.Abs(across * 2f - 1f), 1.5f));
                    for (var col = 0; col < 4; col++) beam.SetPixel(col, row, c);
                }
                beam.Apply();
                return beam;
            }
        }

        /// <summary>
        /// Duplicated vertices per strip give hard edges after RecalculateNormals.
        /// </summary>
        sealed class Builder
        {
            readonly List<Vector3> verts = new List<Vector3>();
            readonly List<int>[] tris;
            public Builder(int submeshes) { tris = new List<int>[submeshes]; for (var i = 0; i < submeshes; i++) tris[i] = new List<int>(); }

            /// <summary>A band between two chains of vertices; each quad is turned to face away from the matching inside points.</summary>
            public void Strip(Vector3[] a, Vector3[] b, Vector3[] inside, int submesh, bool loop = false)
            {
                var n = a.Length;
                var start = verts.Count;
                verts.AddRange(a); verts.AddRange(b);
                // An open strip makes n-1 quads; a looped one also joins the last vertex to the
                // first.
                var quads = loop ? n : n - 1;
                for (var i = 0; i < quads; i++)
                {
                    var j = (i + 1) % n;
                    var away = (a[i] + a[j] + b[i] + b[j]) * 0.25f - (inside[i] + inside[j]) * 0.5f;
                    Tri(start + i, start + j, start + n + j, away, submesh);
                    Tri(start + i, start + n + j, start + n + i, away, submesh);
                }
            }

            public void Cap(Vector3 outward, int submesh, params Vector3[] ring)
            {
                var start = verts.Count;
                verts.AddRange(ring);
                for (var i = 1; i < ring.Length - 1; i++) Tri(start, start + i, start + i + 1, outward, submesh);
            }

            void Tri(int a, int b, int c, Vector3 outward, int submesh)
            {
                // Swaps the winding when the face normal points toward the inside reference.
                if (Vector3.Dot(Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]), outward) < 0f) { var t = c; c = b; b = t; }
                tris[submesh].Add(a); tris[submesh].Add(b); tris[submesh].Add(c);
            }

            public Mesh Build(string name)
            {
                var m = new Mesh { name = name, subMeshCount = tris.Length };
                m.SetVertices(verts);
                for (var i = 0; i < tris.Length; i++) m.SetTriangles(tris[i], i);
                m.RecalculateNormals();
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
