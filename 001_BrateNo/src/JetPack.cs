using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    /// Jetpack nozzle flames: each jump fires a short downward burn with smoke, sparks and a glow.
    public sealed class JetPack : UnityEngine.MonoBehaviour
    {
        private static readonly Quaternion Down = Quaternion.Euler(-90f, 0f, 0f);
        /// <summary>
        /// Target-typed new on Color needs C# 9 or later.
        /// </summary>
        private static readonly Color Outer = new(1f, 0.45f, 0.1f, 0.85f);
        private static readonly Color Core = new(1f, 0.93f, 0.6f, 0.95f);
        private static readonly Color Trail = new(1f, 0.55f, 0.15f, 0.9f);
        private static readonly Color Smoke = new(0.30f, 0.29f, 0.28f, 0.75f);
        private static readonly Color Spark = new(1f, 0.8f, 0.35f);
        private static readonly Color GlowColor = new(1f, 0.55f, 0.2f);
        private const float Burn = 0.34f;
        private const float Grow = 0.05f;
        private const float Length = 0.26f;
        private const float Width = 0.19f;
        /// <summary>
        /// Materials are static, created once and shared by every pack.
        /// </summary>
        private static Material outerMat, coreMat;

        private readonly Transform[] outer = new Transform[2];
        private readonly Transform[] core = new Transform[2];
        private Transform[] nozzles;
        private Light glow;
        /// <summary>
        /// Negative means idle; Update does nothing until Fire sets it to 0.
        /// </summary>
        private float burn = -1f;
        private float trailTimer;
        private float seed;
        private bool local;

        /// Parents one flame pair to each nozzle socket, plus a shared glow light under the model.
        public static JetPack On(GameObject model, Transform left, Transform right)
        {
            var pack = model.AddComponent<JetPack>();
            pack.nozzles = new[] { left, right };
            // Queues 3000 and 3001 draw the core after the outer flame.
            if (outerMat == null) outerMat = Unlit("Jet Flame", Outer, 3000);
            if (coreMat == null) coreMat = Unlit("Jet Core", Core, 3001);

            for (int i = 0; i < 2; i++)
            {
                // A missing socket leaves that slot null; Show and Fire skip it.
                if (pack.nozzles[i] == null)
                    continue;
                pack.outer[i] = Flame(pack.nozzles[i], "Jet Flame", FlameShapes.Flame(4, 2.4f), outerMat);
                pack.core[i] = Flame(pack.nozzles[i], "Jet Core", FlameShapes.Flame(0, 2f), coreMat);
            }
            // The glow is created even when both sockets are missing.
            pack.glow = new GameObject("Jet Glow").AddComponent<Light>();
            pack.glow.transform.SetParent(model.transform, false);
            pack.glow.transform.localPosition = new Vector3(0f, -0.6f, -0.6f);
            pack.glow.type = LightType.Point;
            pack.glow.shadows = LightShadows.None;
            pack.glow.color = GlowColor;
            pack.glow.range = 3.5f;
            pack.glow.enabled = false;
            return pack;
        }

        /// One hidden flame cone under a nozzle, pointed down.
        private static Transform Flame(Transform nozzle, string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(nozzle, false);
            go.transform.localRotation = Down;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            go.SetActive(false);
            return go.transform;
        }

        /// Unlit colored material, falling back to the shared unlit material when the sprite shader is missing.
        private static Material Unlit(string name, Color color, int queue)
        {
            var shader = Shader.Find("Sprites/Default");
            var material = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
            material.name = name;
            material.mainTexture = Texture2D.whiteTexture;
            material.color = color;
            material.renderQueue = queue;
            return material;
        }

        /// <summary>
        /// Decides flat versus positional sound in Fire.
        /// </summary>
        private void Start() => local = GetComponentInParent<PlayerController>() != null;

        /// Starts a short burn that grows to full length, then gutters out.
        public void Fire()
        {
            // Refiring mid-burn restarts the envelope from zero.
            burn = 0f;
            trailTimer = 0f;
            // A new noise offset per jump so crackle differs each time.
            seed = UnityEngine.Random.value * 10f;
            foreach (Transform n in nozzles)
            {
                if (n == null) continue;
                Vector3 d = -n.up; // local -Y: points down whatever rot the skin applied
                Fx.Burst(FxKind.Puff, n.position + d * 0.3f, Smoke, 5, 2.2f, 0.32f, 0.55f, 0.08f);
                Fx.Burst(FxKind.Spark, n.position + d * 0.15f, Spark, 5, 5f, 0.06f, 0.22f, Grow);
            }
            // The local player hears it flat; everyone else hears it positioned.
            if (local) Sfx.Play(SfxId.FireballLaunch, 0.3f, 1.45f);
            else Sfx.PlayAt(SfxId.FireballLaunch, transform.position, 0.3f, 40f, 1.45f, 6f);
        }

        private void Update()
        {
            if (burn < 0f) return;
            float dt = Time.deltaTime;
            // Stops the burn from advancing while time is paused.
            if (dt <= 0f) return;
            burn += dt;
            // Show(0) hides the cones and light once the 0.34s burn ends.
            if (burn >= Burn) { burn = -1f; Show(0f); return; }
            // Reaches full strength 0.05s in.
            float grow = Mathf.Clamp01(burn / Grow);
            // After the ramp, eases from 1 to 0 over the remaining 0.29s; at 0.195s the envelope
            // is 0.5.
            float envelope = grow * Mathf.SmoothStep(1f, 0f, (burn - Grow) / (Burn - Grow));
            Show(envelope);
            trailTimer -= dt;
            // Trail puffs spawn every 0.022s, only during the first 60% of the burn.
            if (trailTimer > 0f || burn > Burn * 0.6f) return;
            trailTimer = 0.022f;
            foreach (Transform n in nozzles)
                if (n != null) Fx.Burst(FxKind.Puff, n.position - n.up * 0.3f, Trail, 1, 0.8f, 0.1f + 0.16f * envelope, 0.22f, 0.04f);
        }

        /// k: 0 retracted .. 1 full length. Each cone gets a crackle: its length wobbles per-frame off a
        /// perlin noise stream that each cone indexes differently, so the two nozzles burn independently.
        private void Show(float k)
        {
            bool on = k > 0.001f;
            for (int i = 0; i < 2; i++)
            {
                if (outer[i] == null) continue;
                outer[i].gameObject.SetActive(on);
                core[i].gameObject.SetActive(on);
                if (!on) continue;
                // Scales length by 0.78 to 1.22; the i * 3.7 row keeps the two cones apart in the
                // noise.
                float crackle = 1f + 0.22f * (UnityEngine.Mathf.PerlinNoise(seed + burn * 28f, i * 3.7f) * 2f - 1f);
                float len = Length * k * crackle;
                // Width narrows to 55% as k falls, while length scales all the way to zero.
                float wid = Width * Mathf.Lerp(0.55f, 1f, k);
                outer[i].localScale = new Vector3(wid, wid, len);
                // Spins the cone about its axis; the second starts 45 degrees offset.
                outer[i].localRotation = Down * Quaternion.Euler(0f, 0f, burn * 900f + i * 45f);
                core[i].localScale = new Vector3(wid * 0.55f, wid * 0.55f, len * 0.6f);
            }
            // Null until On has run.
            if (glow != null)
            {
                glow.enabled = on;
                glow.intensity = 2.5f * k;
            }
        }

        /// Dressing-room frame: settles the pack at a length for a still.
        public void Preview(float k) { burn = Grow; Show(k); burn = -1f; }
    }
}
