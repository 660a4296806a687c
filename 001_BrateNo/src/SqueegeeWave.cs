/*
 * Draws a curling bow wave in front of its object, sized by Reach and Tier, with spray and foam
 * emitted around it. One mesh and one material are built lazily and shared by every instance; each
 * instance creates only its own child object. LateUpdate fades the wave in and out, scales it with
 * a pulse, and emits spray from tier 2 and foam from tier 3, counting bursts with accumulators.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace BrateNo
{
    public sealed class SqueegeeWave : MonoBehaviour
    {
        public int Tier;
        public float Reach = 1f;
        /// <summary>
        /// Keeps the last positive tier, so the wave keeps its size while fading out after Tier
        /// drops to 0.
        /// </summary>
        private int lastTier = 3;
        private const int Segments = 8;
        /// <summary>
        /// Cross-section of the curl in local x and y, from the base point to the crest tip; the
        /// mesh extrudes it across z.
        /// </summary>
        static readonly Vector2[] Curl =
        {
            new Vector2(0.16f, -0.16f),
            new Vector2(0.32f, -0.12f),
            new Vector2(0.46f, 0f),
            new Vector2(0.52f, 0.16f),
            new Vector2(0.46f, 0.28f),
            new Vector2(0.34f, 0.31f),
        };
        static Mesh mesh;
        static Material material;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            mesh = null;
            material = null;
        }

        private Transform wave;
        private float shown;
        private float sprayDebt;
        private float foamDebt;
        private float seed;

        private static Mesh WaveMesh
        {
            get
            {
                if (mesh != null) return mesh;
                int rows = Curl.Length, cols = Segments + 1;
                var verts = new Vector3[rows * cols];
                var cols2 = new Color[verts.Length];
                var tris = new System.Collections.Generic.List<int>();
                for (int s = 0; s < cols; s++)
                {
                    // Nine columns span z from -0.72 to 0.72.
                    float z = Mathf.Lerp(-0.72f, 0.72f, s / (float)Segments);
                    // Near 1 in the middle and about 0.15 at the ends (0.96 to the power 4 is
                    // about 0.85). It flattens the curl toward Curl[0] so the wave tapers at its
                    // sides.
                    float fade = 1f - Mathf.Pow(Mathf.Abs(z) / 0.75f, 4f);
                    for (int i = 0; i < rows; i++)
                    {
                        float w = i / (float)(rows - 1);
                        Vector2 p = Curl[i];
                        verts[s * rows + i] = new Vector3(Curl[0].x + (p.x - Curl[0].x) * fade,
                            Curl[0].y + (p.y - Curl[0].y) * fade, z);
                        // Vertex colour runs from translucent blue at the base to foam at the tip.
                        // Squaring w keeps the lower rows bluer, and the alpha also drops toward
                        // the tapered ends.
                        Color c = Color.Lerp(new Color(0.42f, 0.7f, 0.95f, 0.4f), JanitorLooks.Foam, w * w);
                        c.a *= 0.4f + 0.6f * fade;
                        cols2[s * rows + i] = c;
                    }
                }
                for (int s = 0; s < Segments; s++)
                    for (int i = 0; i < rows - 1; i++)
                    {
                        // Vertices are stored column by column, so b is the same row in the next
                        // column. Each cell makes two triangles, 80 in all.
                        int a = s * rows + i, b = a + rows;
                        tris.Add(a); tris.Add(b); tris.Add(a + 1);
                        tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                    }
                mesh = new Mesh { name = "Squeegee Bow Wave", vertices = verts, colors = cols2, triangles = tris.ToArray() };
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        private static Material Material
        {
            get
            {
                if (material != null) return material;
                var shader = Shader.Find("Sprites/Default");
                material = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
                material.name = "Squeegee Bow Wave";
                // A white texture leaves the vertex colours untinted.
                material.mainTexture = Texture2D.whiteTexture;
                material.renderQueue = 3000;
                return material;
            }
        }

        /// <summary>
        /// A random phase so that several waves do not pulse in step.
        /// </summary>
        private void Awake() => seed = Random.value * 10f;

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (Tier > 0) lastTier = Tier;
            // Shows the wave only from tier 3, fading at 4 per second, about 0.25 s.
            shown = Mathf.MoveTowards(shown, Tier >= 3 ? 1f : 0f, dt * 4f);
            if (wave == null && shown > 0.01f) Build();
            if (wave != null)
            {
                bool on = shown > 0.01f;
                if (wave.gameObject.activeSelf != on) wave.gameObject.SetActive(on);
                if (on)
                {
                    // The base size is 1.3 at tier 5, 1.05 at tier 4 and 0.8 otherwise, scaled by
                    // shown and wobbling ±8%. With Reach 1, tier 4 and shown 1, a zero sine gives
                    // scale 1.01, 1.05, 1.
                    float pulse = (lastTier >= 5 ? 1.3f : lastTier >= 4 ? 1.05f : 0.8f) * shown
                                * (1f + 0.08f * Mathf.Sin(Time.time * 9f + seed));
                    wave.localScale = new Vector3(Reach * (0.8f + 0.2f * pulse), Reach * pulse, Reach);
                }
            }
            if (Tier < 2 || dt <= 0f) return;
            using (AttackFx.Begin())
            {
                // Spray bursts at 6 + 4·Tier per second, 14 at tier 2, capped at 3 per frame.
                sprayDebt = Mathf.Min(sprayDebt + dt * (6f + 4f * Tier), 3f);
                while (sprayDebt >= 1f)
                {
                    sprayDebt -= 1f;
                    // Spray comes from either end of the wave, matching the mesh edges at z ±0.72.
                    float x = Random.value < 0.5f ? -0.72f : 0.72f;
                    Fx.Burst(FxKind.Debris, transform.TransformPoint(new Vector3(-0.05f, -0.1f, x) * Reach),
                        JanitorLooks.Spray, 1, 2f + 0.4f * Tier, 0.045f, 0.4f, 0.03f);
                }
                if (Tier < 3) return;
                foamDebt = Mathf.Min(foamDebt + dt * (3f + 2f * Tier), 2f);
                while (foamDebt >= 1f)
                {
                    foamDebt -= 1f;
                    // Reading back the height scale recovers the current pulse, so the foam
                    // follows the crest; 0.8 is used before the wave exists.
                    float rise = wave != null ? wave.localScale.y / Mathf.Max(0.01f, Reach) : 0.8f;
                    Vector3 at = new Vector3(0.45f, 0.3f * rise, Random.Range(-0.6f, 0.6f)) * Reach;
                    Fx.Burst(FxKind.Puff, transform.TransformPoint(at), JanitorLooks.Foam, 1, 0.6f, 0.12f + 0.03f * Tier, 0.35f, 0.02f);
                }
            }
        }

        private void Build()
        {
            var go = new GameObject("Bow Wave");
            go.transform.SetParent(transform, false);
            // Takes the owner's layer so the wave renders with it.
            go.layer = gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = WaveMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            wave = go.transform;
        }
    }
}
