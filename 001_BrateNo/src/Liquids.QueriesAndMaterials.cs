/*
 * Answers liquid queries at a world point by converting x and z to a 0.5-unit grid cell and asking
 * each active SurfaceMap in turn. It also builds one cached material per liquid block id. Material
 * uses the custom water shader when it is found and supported; otherwise it uses a lit fallback
 * with a seeded ripple texture and a shared normal map, both built from the same tileable Wave
 * function. Animate sets the global rain and sky shader values and scrolls the fallback materials'
 * base texture, returning early on repeat calls within one frame. ResetStatics clears the cache
 * and normal map so both are rebuilt on the next request.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    // Liquid surface queries over the active SurfaceMaps, plus the shared liquid materials.
    public static class Liquids
    {
        public const float Drop = 0.15f;

        private const int TexSize = 64;
        private const float V = 0.5f;
        private static Texture2D normals;

        /// <summary>
        /// One slot per possible byte value, so any block id indexes the cache directly without a
        /// bounds check.
        /// </summary>
        private static readonly Material[] materials = new Material[256];
        /// <summary>
        /// Starts at -1 so the first Animate call runs even on frame 0.
        /// </summary>
        private static int animatedFrame = -1;
        private static readonly int RainId = Shader.PropertyToID("_BonkRain");
        private static readonly int SkyId = Shader.PropertyToID("_BonkWaterSky");

        // The cached materials and the normal map are statics: a fresh domain rebuilds both.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Emptying the slots makes Material build a fresh material on the next request for
            // each block.
            System.Array.Clear(materials, 0, materials.Length);
            normals = null;
            animatedFrame = -1;
        }

        /// <summary>
        /// Every block other than ToxicWater counts as Water here, including non-liquid ids.
        /// </summary>
        public static LiquidKind KindOf(byte block) =>
            block == (byte)Block.ToxicWater ? LiquidKind.Toxic : LiquidKind.Water;

        public static GroundSample Sample(Vector3 feet)
        {
            // With no active maps the default sample (not wet, not hot) is returned.
            GroundSample ground = default;
            var maps = SurfaceMap.Active;
            if (maps.Count == 0) return ground;
            // Grid cells are 0.5 world units wide, e.g. x = 1.3 gives u = floor(2.6) = 2 and x =
            // -0.2 gives u = -1.
            int u = Mathf.FloorToInt(feet.x / 0.5f);
            int v = Mathf.FloorToInt(feet.z / 0.5f);
            for (int i = 0; i < maps.Count; i++)
            {
                // The first map whose Wet reports true fills the sample and ends the search, so
                // earlier maps take precedence.
                if (maps[i].Wet(u, v, feet.y, ref ground)) break;
            }
            // Hot is checked separately across all maps and stops at the first map that reports
            // heat, independent of which map supplied the wet data.
            for (int i = 0; i < maps.Count && !ground.hot; i++) ground.hot = maps[i].Hot(u, v, feet.y);

            return ground;
        }

        public static bool SurfaceAt(float x, float z, float nearY, out float surface, out LiquidKind kind, float range = 4f)
        {
            surface = 0f;
            kind = LiquidKind.None;
            var maps = SurfaceMap.Active;
            int u = Mathf.FloorToInt(x / 0.5f);
            int v = Mathf.FloorToInt(z / 0.5f);
            for (int i = 0; i < maps.Count; i++)
                if (maps[i].Surface(u, v, nearY, range, out surface, out kind)) return true;
            return false;
        }

        public static bool AnyNear(Vector3 p, float radius, float yRange = 4f)
        {
            var maps = SurfaceMap.Active;
            for (int i = 0; i < maps.Count; i++)
                if (maps[i].AnyNear(p, radius, yRange)) return true;
            return false;
        }

        public static Material Material(byte block)
        {
            var cached = materials[block];
            // Unity's bool conversion also treats a destroyed material as missing, so it gets
            // rebuilt.
            if (cached)
            {
                return cached;
            }

            var shader = Shader.Find("BrateNo/Water");
            // The shader path needs both a found shader and GPU support; either failure falls back
            // to the lit material.
            cached = shader && shader.isSupported ? WaterMaterial(shader, block) : LitFallback(block);
            materials[block] = cached;
            return cached;
        }

        static Material WaterMaterial(Shader shader, byte block)
        {
            var m = new Material(shader) { name = "Liquid " + (Block)block };
            // Local helper keeps each colour assignment to one line; alpha defaults to 1.
            void C(string p, float r, float g, float b, float a = 1f) => m.SetColor(p, new Color(r, g, b, a));

            switch ((Block)block)
            {
                case Block.Water:
                    {
                        C("_ShallowColor", 0.4f, 0.5f, 0.55f);
                        C("_DeepColor", 0.025f, 0.05f, 0.07f);
                        m.SetFloat("_DepthFade", 0.7f);
                        C("_FoamColor", 0.42f, 0.50f, 0.55f);
                        m.SetFloat("_Reflect", 1.1f);
                        m.SetFloat("_Specular", 2.6f);
                        m.SetFloat("_Gloss", 90f);
                        m.SetFloat("_WaveStrength", 0.22f);
                        break;
                    }
                // Toxic gets a murkier, slower, shorter-fading look plus scum, bubbles and a glow
                // tint whose alpha is 0.
                case Block.ToxicWater:
                    {
                        C("_ShallowColor", 0.42f, 0.55f, 0.16f);
                        C("_DeepColor", 0.07f, 0.11f, 0.02f);
                        m.SetFloat("_DepthFade", 0.28f);
                        C("_FoamColor", 0.50f, 0.62f, 0.16f);
                        m.SetFloat("_FoamWidth", 0.1f);
                        m.SetFloat("_Reflect", 0.35f);
                        m.SetFloat("_Specular", 0.9f);
                        m.SetFloat("_Gloss", 40f);
                        m.SetFloat("_WaveScale", 3.5f);
                        m.SetFloat("_WaveSpeed", 0.08f);
                        m.SetFloat("_WaveStrength", 0.1f);
                        m.SetFloat("_Refraction", 0.006f);
                        m.SetFloat("_Ripples", 0.35f);
                        m.SetFloat("_Scum", 1f);
                        C("_ScumColor", 0.19f, 0.24f, 0.06f);
                        m.SetFloat("_Bubbles", 1f);
                        C("_Glow", 0.03f, 0.065f, 0f, 0f);
                        break;
                    }
                // Every other block id, not only Water, gets these settings.
                default:
                    {
                        C("_ShallowColor", 0.42f, 0.55f, 0.58f);
                        C("_DeepColor", 0.035f, 0.075f, 0.085f);
                        m.SetFloat("_DepthFade", 0.8f);
                        C("_FoamColor", 0.5f, 0.58f, 0.6f);
                        m.SetFloat("_Reflect", 1.3f);
                        m.SetFloat("_Specular", 2.5f);
                        m.SetFloat("_Gloss", 70f);
                        m.SetFloat("_WaveStrength", 0.3f);
                        break;
                    }
            }

            return m;
        }

        static Material LitFallback(byte block)
        {
            var def = VoxelMaterials.Get((Block)block);
            var water = Resources.Load<Material>("BonkLitWater");
            // A copy is made so per-block texture and settings do not change the shared resource
            // asset.
            var m = water ? new Material(water)
                          : new Material(Prims.Mat(Color.white));
            // Only the plain Prims fallback needs transparency set up; the loaded water asset is
            // used as authored.
            if (!water) MakeTransparent(m);
            m.name = "Liquid " + def.name;
            m.mainTexture = RippleTexture(def, block);
            // A scale of 2 tiles the 64-pixel ripple texture twice across each UV unit.
            m.mainTextureScale = new Vector2(2f, 2f);
            // White base colour lets the ripple texture's own colours and alpha show unchanged.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", def.smoothness);
            if (m.HasProperty("_BumpMap"))
            {
                m.SetTexture("_BumpMap", Normals());
                // Toxic gets flatter bumps, 0.2 against 0.35.
                m.SetFloat("_BumpScale", block == (byte)Block.ToxicWater ? 0.2f : 0.35f);
                m.EnableKeyword("_NORMALMAP");
            }
            return m;
        }

        static void MakeTransparent(Material m)
        {
            // URP-style properties; setting the floats alone does not switch the shader variant,
            // hence the keywords below.
            m.SetFloat("_Surface", 1f);               // Transparent
            m.SetFloat("_Blend", 0f);                 // Alpha
            m.SetFloat("_BlendModePreserveSpecular", 1f);
            // Premultiplied alpha.
            m.SetFloat("_SrcBlend", 1f);              // One
            m.SetFloat("_DstBlend", 10f);             // OneMinusSrcAlpha
            m.SetFloat("_SrcBlendAlpha", 1f);
            m.SetFloat("_DstBlendAlpha", 10f);
            m.SetFloat("_ZWrite", 0f);
            m.SetOverrideTag("RenderType", "Transparent");
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            // With these passes off, the liquid neither writes into the depth prepass nor casts
            // shadows.
            m.SetShaderPassEnabled("DepthOnly", false);
            m.SetShaderPassEnabled("ShadowCaster", false);
            // 3000 is the Transparent queue, so liquid draws after opaque geometry.
            m.renderQueue = 3000;
        }

        public static void Animate()
        {
            if (animatedFrame == Time.frameCount)
            {
                return;
            }

            animatedFrame = Time.frameCount;
            var storm = Storm.Instance;
            // With a storm, rain is remapped from 0.12 up, e.g. Rain 0.5 gives 0.12 + 0.44 = 0.56;
            // without one a fixed 0.5 is used.
            Shader.SetGlobalFloat(RainId, storm ? 0.12f + 0.88f * storm.Rain : 0.5f);
            Shader.SetGlobalColor(SkyId, RenderSettings.fogColor);
            float t = Time.time;
            for (int i = 0; i < materials.Length; i++)
            {
                var m = materials[i];
                // Only materials exposing _BaseMap get scrolled; empty slots and materials without
                // that property are skipped.
                if (!m || !m.HasProperty("_BaseMap"))
                {
                    continue;
                }

                // Toxic's flow runs at 0.4x the water's rate.
                float k = i == (byte)Block.ToxicWater ? 0.4f : 1f;
                // Offset is a small sine wobble plus a slow drift wrapped into [0,1). At t = 100
                // with k = 1, x is 0.03 * sin(21) ≈ 0.025 plus Repeat(0.6, 1) = 0.6, about 0.625.
                m.mainTextureOffset = new Vector2(0.03f * Mathf.Sin(t * 0.21f * k) + Mathf.Repeat(t * 0.006f * k, 1f),
                                                  0.025f * Mathf.Cos(t * 0.17f * k) + Mathf.Repeat(t * 0.004f * k, 1f));
            }
        }

        // Tileable wave field over one texture period.
        static float Wave(float x, float y) =>
              Mathf.Sin(2f * Mathf.PI / TexSize * (3 * x + y) + 1.3f * Mathf.Sin(4f * Mathf.PI / TexSize * y))
            + 0.7f * Mathf.Sin(2f * Mathf.PI / TexSize * (2 * x - 4 * y) + 0.8f * Mathf.Sin(2f * Mathf.PI / TexSize * x))
            + 0.4f * Mathf.Sin(2f * Mathf.PI / TexSize * (5 * y - x));

        /// <summary>
        /// The block id doubles as the random seed, so each block always gets the same texture.
        /// </summary>
        static Texture2D RippleTexture(VoxelMaterials.Def d, int seed)
        {
            const int size = TexSize;
            bool toxic = seed == (byte)Block.ToxicWater;
            bool ember = seed == (byte)Block.Lava;
            // Lava only changes base opacity here; its colours still come from the voxel
            // definition.
            float alpha = toxic ? 0.8f : ember ? 0.74f : 0.62f;
            var warm = toxic ? new Color(0.62f, 0.78f, 0.22f) : new Color(0.55f, 0.68f, 0.72f);
            // Seeded System.Random makes the noise repeatable per block rather than differing
            // between runs.
            var r = new System.Random(seed * 5113 + 7);
            var pixels = new Color[size * size];

            for (int py = 0; py < size; py++)
                for (int px = 0; px < size; px++)
                {
                    float wave = Wave(px, py);
                    // Wave spans about ±2.1, so 0.25 * wave alone reaches ±0.525 and extreme
                    // crests clamp to 0 or 1 after the ±0.1 noise.
                    float shade = Mathf.Clamp01(0.5f + 0.25f * wave + 0.2f * ((float)r.NextDouble() - 0.5f));
                    var c = Color.Lerp(d.a, d.b, shade);

                    // Each pixel's alpha jitters by up to ±0.03 around the base.
                    float a = alpha + 0.06f * ((float)r.NextDouble() - 0.5f);
                    // About 3% of toxic pixels and 1.5% of the others become brighter, more opaque
                    // speckles.
                    if (r.NextDouble() < (toxic ? 0.03 : 0.015))
                    {
                        c = Color.Lerp(c, warm, 0.3f);
                        a = Mathf.Min(1f, a + 0.08f);
                    }

                    c.a = a;
                    pixels[py * size + px] = c;
                }

            // Width, height and format come first, and true requests mipmaps.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            { name = d.name + " Ripples" };
            // Point filtering keeps the ripples as crisp texels.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 2;
            tex.SetPixels(pixels);
            // Builds the mip chain and frees the CPU copy, so the pixels cannot be read back
            // afterwards.
            tex.Apply(true, true);
            return tex;
        }

        static Texture2D Normals()
        {
            if (normals) return normals;   // one map serves both liquids
            const int size = TexSize;
            var pixels = new Color[size * size];
            for (int py = 0; py < size; py++)
                for (int px = 0; px < size; px++)
                {
                    // Central differences; px - 1 = -1 and px + 1 = 64 are valid because Wave
                    // repeats every 64 pixels, so the map tiles seamlessly.
                    float dhdx = Wave(px + 1, py) - Wave(px - 1, py);
                    float dhdy = Wave(px, py + 1) - Wave(px, py - 1);
                    // 0.35 flattens the slopes before normalising; z stays positive, pointing out
                    // of the surface.
                    var n = new Vector3(-dhdx * 0.35f, -dhdy * 0.35f, 1f).normalized;
                    // X is stored in alpha and Y in green with red set to 1, the AG layout Unity's
                    // normal unpacking reads.
                    pixels[py * size + px] = new Color(1f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, n.x * 0.5f + 0.5f);
                }

            // The final true marks the texture linear, so the normal values are not
            // sRGB-converted.
            normals = new Texture2D(size, size, TextureFormat.RGBA32, true, true)
            { name = "Liquid Normals" };
            normals.filterMode = FilterMode.Bilinear;
            normals.wrapMode = TextureWrapMode.Repeat;
            normals.anisoLevel = 2;
            normals.SetPixels(pixels);
            normals.Apply(true, true);
            return normals;
        }
    }
}
