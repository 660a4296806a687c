/*
 * Builds stench-aura stain meshes and caches one per stain count. Each stain is a ten-sided blob
 * with three small tendril blobs, placed around a unit disc on the XZ plane at y 0. Vertex colours
 * carry the grime tint and alpha.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Ground splotches for the stench aura - procedural meshes with vertex colours,
    // generated once per stain count.
    public static class StenchShapes
    {
        /// <summary>
        /// Each blob is a centre vertex plus 10 rim vertices, giving 10 triangles, so each stain
        /// uses 44 vertices.
        /// </summary>
        private const int BlobSides = 10;
        private static readonly Color Grime = new Color(0.32f, 0.30f, 0.14f);

        // With domain reload off the cache would otherwise outlive a play session.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { stains.Clear(); }

        /// <summary>
        /// Keyed by stain count. An entry whose mesh has been destroyed compares equal to null and
        /// is rebuilt.
        /// </summary>
        private static readonly Dictionary<int, Mesh> stains = new Dictionary<int, Mesh>();

        public static Mesh Stains(int count)
        {
            if (stains.TryGetValue(count, out Mesh cached) && cached != null) return cached;

            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Color> colors = new List<Color>();
            List<int> tris = new List<int>();
            for (int i = 0; i < count; i++)
            {
                // Seeds depend only on the index, so the same count always gives the same layout.
                float seed = i * 12.9898f + 3.7f;
                // Even angular spacing over the disc, with per-splotch angle jitter
                // and radial jitter - no grid, no visible pattern
                bool big = i % 3 != 0;
                float angle = (i + 0.4f * StinkFx.Hash(seed)) * Mathf.PI * 2f / count * (big ? 1f : 2.3f);
                float radius = big ? Mathf.Lerp(0.62f, 0.90f, StinkFx.Hash(seed + 1f))
                                   : Mathf.Lerp(0.18f, 0.55f, StinkFx.Hash(seed + 1f));
                Vector2 c = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                float size = Mathf.Lerp(0.05f, 0.11f, StinkFx.Hash(seed + 2f));
                // The main blob has alpha 0.85; its three tendrils sit 1.3 to 2 sizes out, at 0.18
                // to 0.32 of its size, with alpha 0.7.
                Blob(verts, uvs, colors, tris, c, size, seed, 0.85f);
                // Drip tendrils - irregular outgrowths off the blob
                for (int t = 0; t < 3; t++)
                {
                    float a = StinkFx.Hash(seed + 3f + t) * Mathf.PI * 2f;
                    Vector2 tip = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * size * Mathf.Lerp(1.3f, 2f, StinkFx.Hash(seed + 6f + t));
                    Blob(verts, uvs, colors, tris, c + tip, size * Mathf.Lerp(0.18f, 0.32f, StinkFx.Hash(seed + 9f + t)),
                        seed + 10f + t, 0.7f);
                }
            }

            Mesh mesh = new Mesh { name = "Aura Stains " + count };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            // A count of 0 still caches an empty mesh.
            stains[count] = mesh;
            return mesh;
        }

        private static void Blob(List<Vector3> verts, List<Vector2> uvs, List<Color> colors, List<int> tris,
            Vector2 c, float size, float h, float alpha)
        {
            int start = verts.Count;
            // The rim is 80% of the core colour and its uv drops from the centre (0.5, 0.5) to
            // v=0.06, making a radial gradient.
            Color core = new Color(Grime.r, Grime.g, Grime.b, alpha);
            Color rim = new Color(Grime.r * 0.8f, Grime.g * 0.8f, Grime.b * 0.8f, alpha);
            verts.Add(new Vector3(c.x, 0f, c.y));
            uvs.Add(new Vector2(0.5f, 0.5f));
            colors.Add(core);
            for (int i = 0; i < BlobSides; i++)
            {
                float angle = i * Mathf.PI * 2f / BlobSides;
                // Each rim vertex's radius is jittered to between 0.7 and 1.3 times size.
                float r = size * (0.7f + 0.6f * StinkFx.Hash(h + i * 1.37f));
                verts.Add(new Vector3(c.x + Mathf.Cos(angle) * r, 0f, c.y + Mathf.Sin(angle) * r));
                uvs.Add(new Vector2(0.5f, 0.06f));
                colors.Add(rim);
                tris.Add(start);
                // The modulo joins the last triangle back to the first rim vertex.
                tris.Add(start + 1 + (i + 1) % BlobSides);
                tris.Add(start + 1 + i);
            }
        }
    }
}
