using UnityEngine;

namespace BrateNo
{
    /// Shared pieces for the holy glow: a flat ring mesh, unlit additive-looking materials, glow
    /// quads, trails and tinting through a shared property block.
    public static class KitchenHalo
    {
        private const int Segments = 32;
        private const float Inner = 0.7f;

        private static Mesh ring;
        private static Material beamMat, dotMat;
        private static MaterialPropertyBlock block;
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        // Every piece below is a cached static: clear at SubsystemRegistration so a new scene never
        // inherits the last one's dead references.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ring = null;
            dotMat = beamMat = null;
            block = null;
        }

        // A flat band from Inner out to 1, u running around the ring and v across it.
        private static Mesh RingMesh
        {
            get
            {
                if (ring != null) return ring;
                // Segments + 1 columns, because the seam vertex is duplicated so u can run from 0
                // to exactly 1.
                var vertices = new Vector3[(Segments + 1) * 2];
                var uvs = new Vector2[vertices.Length];
                var triangles = new int[Segments * 6];
                for (int i = 0; i <= Segments; i++)
                {
                    float angle = i * Mathf.PI * 2f / Segments;
                    float u = i / (float)Segments;
                    var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // Even indices lie on the inner edge at v 0, odd ones on the outer edge at v
                    // 1.
                    vertices[2 * i] = dir * Inner;
                    vertices[2 * i + 1] = dir;
                    uvs[2 * i] = new Vector2(u, 0f);
                    uvs[2 * i + 1] = new Vector2(u, 1f);
                }
                for (int i = 0; i < Segments; i++)
                {
                    int v = 2 * i, t = 6 * i;
                    // Two triangles per segment join inner i, outer i, outer i+1 and inner i+1.
                    triangles[t] = v;
                    triangles[t + 1] = v + 1;
                    triangles[t + 2] = v + 3;
                    triangles[t + 3] = v;
                    triangles[t + 4] = v + 3;
                    triangles[t + 5] = v + 2;
                }
                ring = new Mesh { name = "Kitchen Halo", vertices = vertices, uv = uvs, triangles = triangles };
                ring.RecalculateBounds();
                return ring;
            }
        }

        // An unlit material in the transparent queue around one texture.
        private static Material Unlit(string name, Texture texture)
        {
            var shader = Shader.Find("Sprites/Default");
            // Falls back to a plain unlit material when the sprite shader isn't in the build.
            var m = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
            m.name = name;
            m.mainTexture = texture;
            // Queue 3000 puts it in the transparent pass, after opaque geometry.
            m.renderQueue = 3000;
            return m;
        }

        private static Material BeamMat => beamMat != null ? beamMat : beamMat = Unlit("Kitchen Halo", BladeShapes.Beam);
        private static Material DotMat => dotMat != null ? dotMat : dotMat = Unlit("Kitchen Glow", Shapes.SoftDot);
        /// <summary>
        /// Unlike the ring and glow, each call builds a new material and caches nothing;
        /// KitchenBeam keeps its own.
        /// </summary>
        public static Material PillarMaterial() => Unlit("Kitchen Light Column", AuraShapes.Pillar);

        private static T Dress<T>(T r, Material m) where T : Renderer
        {
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        public static Transform Ring(Transform parent, string name, out Renderer renderer)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = RingMesh;
            renderer = Dress(go.AddComponent<MeshRenderer>(), BeamMat);
            return go.transform;
        }

        public static Transform Glow(Transform parent, string name, out Renderer renderer)
        {
            var go = Prims.Make(PrimitiveType.Quad, Color.white, parent, name, false, false);
            renderer = Dress(go.GetComponent<Renderer>(), DotMat);
            return go.transform;
        }

        public static TrailRenderer Trail(Transform parent)
        {
            var go = new GameObject("Holy Trail");
            go.transform.SetParent(parent, false);
            var tr = Dress(go.AddComponent<TrailRenderer>(), BeamMat);
            tr.textureMode = LineTextureMode.Stretch;
            tr.widthCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
            tr.minVertexDistance = 0.05f;
            // Starts off so no streak is drawn from the origin before the owner turns it on.
            tr.emitting = false;
            return tr;
        }

        /// Sets a renderer's color and alpha through the shared property block.
        public static void Tint(Renderer r, Color c, float alpha)
        {
            // One block serves all renderers; SetPropertyBlock reads its values at call time, so
            // reusing it is fine.
            block ??= new MaterialPropertyBlock();
            // The alpha is clamped here, so callers may pass flare-boosted values above 1.
            c.a = Mathf.Clamp01(alpha);
            block.SetColor(ColorId, c);
            r.SetPropertyBlock(block);
        }

        /// Moves a whole subtree to one layer.
        public static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            // Recursion covers the whole subtree; very deep trees cost one stack frame per level.
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }
    }

    /// A small ring spinning just above the ladle's bowl, growing and brightening with its tier,
    /// with a camera-facing glow from tier 2 on.
    public sealed class LadleHalo : MonoBehaviour
    {
        public int Tier;
        private Transform bowl, ring, glow;
        private Renderer ringRenderer, glowRenderer;
        private float shown, flare;   // flare: extra swell/brightness per hit, decays back to 0

        public static LadleHalo Over(Component owner, Transform bowl)
        {
            var go = new GameObject("Ladle Halo");
            go.transform.SetParent(owner.transform, false);
            var h = go.AddComponent<LadleHalo>();
            h.bowl = bowl;
            h.ring = KitchenHalo.Ring(go.transform, "Halo", out h.ringRenderer);
            h.glow = KitchenHalo.Glow(go.transform, "Glow", out h.glowRenderer);
            return h;
        }

        // A hit pulses the ring bigger/brighter; the next LateUpdate fades flare back toward 0.
        public void Flare(float k) => flare = Mathf.Max(flare, k);

        // `shown` eases toward the right size/opacity so the ring doesn't snap between values.
        private int lastTier = 1;   // keeps the last tier while the ring fades out

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Tier dropping to 0 keeps lastTier, so the fading ring keeps its size and color.
            if (Tier > 0) lastTier = Tier;
            shown = Mathf.MoveTowards(shown, Tier > 0 ? 1f : 0f, dt * 3f);   // quick 0.33s fade in and out
            flare = Mathf.MoveTowards(flare, 0f, dt * 3f);
            var cam = UnityEngine.Camera.main;
            // A missing or hidden bowl hides both pieces at once.
            bool live = shown > 0.01f && bowl != null && bowl.gameObject.activeInHierarchy;
            ring.gameObject.SetActive(live);
            // The glow needs a camera, because it turns to face it.
            glow.gameObject.SetActive(live && lastTier >= 2 && cam != null);
            if (!live) return;

            int tier = lastTier;
            float t = Time.time;
            var color = KitchenLooks.Halo(tier);

            // Above the bowl, bobbing and wobbling.
            ring.SetPositionAndRotation(
                bowl.position + Vector3.up * (0.2f + 0.03f * tier + 0.03f * Mathf.Sin(t * 2.6f)),
                Quaternion.Euler(8f * Mathf.Sin(t * 1.7f), 0f, 6f * Mathf.Cos(t * 1.3f)));
            // At tier 3 with no flare the ring is 0.16 across, and a full flare of 1 makes it 1.5
            // times that.
            ring.localScale = Vector3.one * ((0.1f + 0.02f * tier) * (1f + 0.5f * flare) * shown);
            // Multiplying the color above 1 pushes it past white for bloom; shown carries the fade
            // in alpha.
            KitchenHalo.Tint(ringRenderer, color * (1.3f + 0.35f * tier + 2f * flare), shown);

            // activeSelf is already false here whenever the tier is below 2 or there is no camera,
            // so cam is non-null below.
            if (!glow.gameObject.activeSelf) return;
            glow.SetPositionAndRotation(
                Vector3.Lerp(bowl.position, ring.position, 0.4f), cam.transform.rotation);
            glow.localScale = Vector3.one * ((0.35f + 0.08f * tier) * (1f + 0.6f * flare));
            KitchenHalo.Tint(glowRenderer, color, (0.2f + 0.07f * tier) * shown + 0.5f * flare);
        }
    }

    /// A short-lived light column planted at a footprint, facing along the camera and narrowing
    /// while it fades.
    public sealed class KitchenBeam : MonoBehaviour
    {
        private static ComponentPool<KitchenBeam> pool;
        private static Material material;

        private Renderer quad;
        private Vector3 foot;
        private Color color;
        private float width, height, life, age;

        // Create's material is a cached static with no destroyer: clear it at SubsystemRegistration
        // so a new scene never inherits the last one's dead reference.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            pool = null;
            material = null;
        }

        public static void Play(Vector3 foot, float width, float height, Color color, float seconds = 0.45f)
        {
            pool ??= new ComponentPool<KitchenBeam>(Create);
            var beam = pool.Get();
            beam.foot = foot;
            beam.width = width;
            beam.height = height;
            beam.color = color;
            // The 0.05s floor keeps the per-frame division in LateUpdate from using zero or a
            // negative life.
            beam.life = Mathf.Max(0.05f, seconds);
            beam.age = 0f;
            beam.Place();
        }

        private static KitchenBeam Create()
        {
            if (material == null) material = KitchenHalo.PillarMaterial();
            var go = Prims.Make(PrimitiveType.Quad, Color.white, World.Root, "Light Column", false, false);
            var renderer = go.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            AttackFx.Tag(go);
            var beam = go.AddComponent<KitchenBeam>();
            beam.quad = renderer;
            go.SetActive(false);
            return beam;
        }

        private void LateUpdate()
        {
            // age is normalized from 0 to 1 across the beam's life.
            age += Time.deltaTime / life;
            if (age >= 1f)
            {
                // With no pool, after a static reset, the beam only hides itself.
                if (pool != null) pool.Release(this);
                else gameObject.SetActive(false);
                return;
            }
            Place();
        }

        private void Place()
        {
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            Vector3 dir = cam != null ? cam.transform.forward : Vector3.forward;
            // Flattening the camera forward keeps the column upright; looking straight down leaves
            // no length, so it falls back to forward.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            transform.SetPositionAndRotation(foot + Vector3.up * (height * 0.5f), Quaternion.LookRotation(dir));
            // At the end the width is down to 40% of the start.
            transform.localScale = new Vector3(width * (1f - 0.6f * age), height, 1f);   // starts wide and narrows as it fades
            // Opacity falls as (1 - age)^1.5, so it is at about 35% halfway through.
            KitchenHalo.Tint(quad, Color.Lerp(color, Color.white, 0.5f) * 2.5f, Mathf.Pow(1f - age, 1.5f));
        }
    }
}
