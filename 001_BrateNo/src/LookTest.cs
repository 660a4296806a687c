/*
 * Lets the player pick an art look, saves it, and while a non-classic look is active adds a
 * full-screen pass to each wanted camera. Load and Save move the look and the pixel flag through
 * PlayerPrefs, and Apply or a Preview scope subscribes to or leaves the pipeline's per-camera
 * callback. On each wanted camera the callback creates the material from a Resources shader if
 * needed, Configure writes that look's shader values, and the pass is enqueued. LookTestPass
 * copies the active color target and blits the copy back through the chosen shader pass. The retro
 * look also samples a palette lookup texture built by RetroPalette, which Unhook destroys along
 * with the material.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;
using UnityEngine.Experimental.Rendering;

namespace BrateNo
{
    /// <summary>
    /// Alternative art looks for the playfield. COMIC INK draws contour ink over the scene and
    /// grades it. RETRO HORROR snaps the frame to a limited palette with a fog tint, crushed
    /// blacks, cold and warm light tints and optional chunky pixels.
    /// Both run as one render pass after post-processing on the main game camera.
    /// </summary>
    public static class LookTest
    {
        private const string LookKey = "bonk.lookTest";
        private const string PixelsKey = "bonk.lookTestPixels";
        /// <summary>
        /// Marks that Save has run at least once; Load uses its absence to read a stored Classic as
        /// RetroHorror.
        /// </summary>
        private const string RetroDefaultKey = "bonk.lookTestRetroDefault";

        /// <summary>
        /// Load clamps a stored index to 0..Names.Length-1 before casting it to ArtLook, so this
        /// array's length bounds which stored looks can be restored.
        /// </summary>
        public static readonly string[] Names = { "CLASSIC", "COMIC INK", "RETRO HORROR" };
        public const ArtLook DefaultLook = ArtLook.RetroHorror;
        /// <summary>
        /// Configure reads this each time a camera renders, so switching between the two
        /// non-classic looks takes effect on the next frame without rehooking.
        /// </summary>
        public static ArtLook Look = DefaultLook;
        public const bool DefaultRetroPixels = false;
        public static bool RetroPixels = DefaultRetroPixels;

        private static readonly int InkId = Shader.PropertyToID("_LookInk");
        private static readonly int InkFadeId = Shader.PropertyToID("_LookInkFade");
        private static readonly int GradeId = Shader.PropertyToID("_LookGrade");
        private static readonly int CrushId = Shader.PropertyToID("_LookCrush");
        private static readonly int FogId = Shader.PropertyToID("_LookFog");
        private static readonly int RetroId = Shader.PropertyToID("_LookRetro");
        private static readonly int ColdId = Shader.PropertyToID("_LookCold");
        private static readonly int WarmId = Shader.PropertyToID("_LookWarm");
        private static readonly int PaletteId = Shader.PropertyToID("_LookPalette");

        /// <summary>
        /// The pass, material and palette are created lazily and owned here; Unhook destroys them,
        /// and the next wanted camera recreates them.
        /// </summary>
        private static LookTestPass pass;
        private static Material material;
        private static Texture3D palette;
        /// <summary>
        /// Guards against subscribing OnBeginCamera twice, which would enqueue the pass twice per
        /// camera.
        /// </summary>
        private static bool hooked;
        /// <summary>
        /// A camera that gets the look even outside play mode, set only while a preview scope is
        /// open.
        /// </summary>
        private static Camera previewCamera;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs when play mode starts, before any scene loads, so a subscription or hidden
            // objects kept in statics from an earlier run are cleared first.
            Unhook();
            previewCamera = null;
        }

        public static void Load()
        {
            // With no stored key the fallback is 2; a stored 7 is clamped to 2 with three names.
            Look = (ArtLook)Mathf.Clamp(PlayerPrefs.GetInt(LookKey, 2), 0, Names.Length - 1);
            // Until Save has written RetroDefaultKey, a stored Classic is read as RetroHorror;
            // after the first Save, Classic is kept.
            if (!PlayerPrefs.HasKey(RetroDefaultKey) && Look == ArtLook.Classic) Look = ArtLook.RetroHorror;
            // Any stored value other than 1 means pixels off.
            RetroPixels = PlayerPrefs.GetInt(PixelsKey, 0) == 1;
        }

        public static void Save()
        {
            PlayerPrefs.SetInt(LookKey, (int)Look);
            PlayerPrefs.SetInt(PixelsKey, RetroPixels ? 1 : 0);
            PlayerPrefs.SetInt(RetroDefaultKey, 1);
        }

        /// <summary>
        /// Changes only the in-memory values; callers still need Save to persist them and Apply to
        /// update the hook.
        /// </summary>
        public static void ResetDefaults()
        {
            Look = DefaultLook;
            RetroPixels = DefaultRetroPixels;
        }

        public static void Apply()
        {
            // Classic unhooks and frees the material and palette rather than leaving an idle
            // callback; outside play mode only a preview scope can hook.
            if (Look == ArtLook.Classic || !Application.isPlaying) { Unhook(); return; }
            Hook();
        }

        /// <summary>
        /// Meant for a using block: the scope swaps in the given look, pixel flag and camera, and
        /// Dispose restores the earlier look, flag and hook state.
        /// </summary>
        public static IDisposable Preview(Camera camera, ArtLook look, bool retroPixels) => new PreviewScope(camera, look, retroPixels);

        private sealed class PreviewScope : IDisposable
        {
            private readonly ArtLook look;
            private readonly bool pixels;
            /// <summary>
            /// Records whether the game already had the pass hooked, so Dispose does not leave a
            /// hook that existed only for the preview.
            /// </summary>
            private readonly bool wasHooked;

            public PreviewScope(Camera camera, ArtLook next, bool nextPixels)
            {
                look = Look;
                pixels = RetroPixels;
                wasHooked = hooked;
                Look = next;
                RetroPixels = nextPixels;
                previewCamera = camera;
                // Hooking works in edit mode because Wants accepts previewCamera regardless of
                // Application.isPlaying.
                if (next == ArtLook.Classic) Unhook(); else Hook();
            }

            public void Dispose()
            {
                previewCamera = null;
                Look = look;
                RetroPixels = pixels;
                // Rehooks only if a hook existed before and the restored look is not Classic;
                // otherwise Unhook also frees the resources, which EnsureResources rebuilds on
                // demand.
                if (wasHooked && Look != ArtLook.Classic) Hook(); else Unhook();
            }
        }

        private static void Hook()
        {
            if (hooked) return;
            RenderPipelineManager.beginCameraRendering += OnBeginCamera;
            hooked = true;
        }

        private static void Unhook()
        {
            // Only the unsubscribe is conditional; the resets and destroys always run, so a call
            // with nothing hooked still clears any leftover material or palette.
            if (hooked) RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            hooked = false;
            pass = null;
            // DestroyImmediate is used because these hidden objects may be destroyed in edit mode
            // after a preview, where Destroy is not allowed.
            if (material != null) UnityEngine.Object.DestroyImmediate(material);
            if (palette != null) UnityEngine.Object.DestroyImmediate(palette);
            material = null;
            palette = null;
        }

        private static bool Wants(Camera cam)
        {
            if (cam == null) return false;
            if (cam == previewCamera) return true;  // preview renders in editor too
            // In play mode only game cameras tagged MainCamera get the look; scene view and other
            // cameras are skipped.
            return Application.isPlaying && cam.cameraType == CameraType.Game && cam.CompareTag("MainCamera");
        }

        private static void OnBeginCamera(ScriptableRenderContext context, Camera cam)
        {
            // Look is rechecked because it can become Classic while the hook is still attached,
            // e.g. after Load without Apply.
            if (Look == ArtLook.Classic || !Wants(cam)) return;
            var data = cam.GetUniversalAdditionalCameraData();
            if (data == null || data.scriptableRenderer == null) return;
            // When the shader is missing or unsupported nothing is enqueued, and the load is
            // retried on the next camera render.
            if (!EnsureResources()) return;
            Configure(cam);
            // The same pass object is enqueued for every wanted camera render and reconfigured
            // just before by Configure.
            data.scriptableRenderer.EnqueuePass(pass);
        }

        private static bool EnsureResources()
        {
            if (material == null)
            {
                var shader = Resources.Load<Shader>("LookTest");
                if (shader == null || !shader.isSupported) return false;
                // HideAndDontSave keeps the material out of the scene and out of saved assets, so
                // it lives until Unhook destroys it.
                material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
            if (pass == null) pass = new LookTestPass();
            return true;
        }

        private static void Configure(Camera cam)
        {
            if (Look == ArtLook.ComicInk)
            {
                material.SetVector(InkId, new Vector4(0.07f, 0.05f, 0.09f, 0.92f));
                material.SetVector(InkFadeId, new Vector4(28f, 65f, 14f, 34f));
                material.SetVector(GradeId, new Vector4(1.3f, 1.12f, 0.3f, 0f));
                // Shader pass 0; the true flag asks URP for the camera normals texture as well as
                // depth.
                pass.Setup(material, 0, true);
                return;
            }
            // RETRO: fog tint from the scene fog, cold and warm light tints, crushed blacks and the
            // palette snap; with retro pixels the pixel size scales with the screen height.
            if (palette == null) palette = RetroPalette.BuildLut();
            var fog = RenderSettings.fogColor;
            float gray = fog.grayscale;
            // Lerping from gray keeps 45% of the fog's saturation, then halves it and adds a small
            // offset; e.g. fog (0.4, 0.5, 0.6) has grayscale 0.48 and gives red 0.48 + (0.4 -
            // 0.48) * 0.45 = 0.445, then 0.445 * 0.5 + 0.012 = 0.234.
            var ink = Color.Lerp(new Color(gray, gray, gray), fog, 0.45f) * 0.5f + new Color(0.012f, 0.02f, 0.01f);
            // In a linear-space project the gamma-space color is converted with .linear before it
            // reaches the shader; in gamma projects it is passed unchanged.
            var gsFogSpace = QualitySettings.activeColorSpace == ColorSpace.Linear ? ink.linear : ink;
            material.SetVector(FogId, new Vector4(gsFogSpace.r, gsFogSpace.g, gsFogSpace.b, 0.026f));
            // Pixel size is one step per 360 lines of camera height, at least 2: 1080 lines gives
            // 3, 720 gives 2, 480 rounds to 1 and is raised to 2; with pixels off it is 1.
            float scale = RetroPixels ? Mathf.Max(2f, Mathf.Round(cam.pixelHeight / 360f)) : 1f;
            material.SetVector(RetroId, new Vector4(0.94f, 0.65f, scale, RetroPixels ? 0.05f : 0f));
            material.SetVector(ColdId, new Vector4(0.88f, 0.95f, 1.04f, 0f));
            material.SetVector(WarmId, new Vector4(1.15f, 0.98f, 0.78f, 0f));
            material.SetVector(CrushId, new Vector4(0.30f, 1.15f, 0.035f, 0.92f));
            material.SetTexture(PaletteId, palette);
            // Shader pass 1, with only depth requested.
            pass.Setup(material, 1, false);
        }
    }

    /// <summary>Full-screen pass that applies the selected look after post-processing.</summary>
    public class LookTestPass : ScriptableRenderPass
    {
        /// <summary>
        /// Set by Setup just before each enqueue, so the values always match the look being drawn
        /// this frame.
        /// </summary>
        private Material material;
        private int shaderPass;
        private bool normals;
        private static readonly int TexelId = Shader.PropertyToID("_LookTexel");

        public LookTestPass()
        {
            profilingSampler = new ProfilingSampler("Look Test");
            renderPassEvent = RenderPassEvent.AfterRenderingPostProcessing;
            // Keeps the camera rendering to an intermediate texture; RecordRenderGraph skips
            // drawing whenever the active target is the back buffer.
            requiresIntermediateTexture = true;
        }

        public void Setup(Material mat, int pass, bool needsNormals)
        {
            material = mat;
            shaderPass = pass;
            normals = needsNormals;
            // Depth is always requested and normals only when the look asks for them, so URP
            // produces those textures before this pass.
            ConfigureInput(needsNormals ? ScriptableRenderPassInput.Depth | ScriptableRenderPassInput.Normal : ScriptableRenderPassInput.Depth);
        }

        private class PassData
        {
            public Material material;
            public int pass;
            public TextureHandle source;
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            var resources = frameData.Get<UniversalResourceData>();
            var camera = frameData.Get<UniversalCameraData>();
            // Without a material, or when drawing straight to the back buffer, nothing is recorded
            // and the frame is left unchanged.
            if (material == null || resources.isActiveTargetBackBuffer) return;
            var src = resources.activeColorTexture;
            var copyDesc = renderGraph.GetTextureDesc(src);
            copyDesc.name = "_LookTestSource";
            copyDesc.clearBuffer = false;
            // The shader cannot read and write the same target, so the color is copied into a
            // transient texture; the copy is the blit source and src becomes the attachment.
            var source = renderGraph.CreateTexture(copyDesc);
            RenderGraphUtils.AddBlitPass(renderGraph, src, source, Vector2.one, Vector2.zero, passName: "Look Test Copy");
            var desc = camera.cameraTargetDescriptor;
            // xy is one texel's size and zw the size in pixels; a 1920x1080 target gives (0.00052,
            // 0.00093, 1920, 1080).
            material.SetVector(TexelId, new Vector4(1f / desc.width, 1f / desc.height, desc.width, desc.height));

            using (var builder = renderGraph.AddRasterRenderPass<PassData>("Look Test", out var data, profilingSampler))
            {
                data.material = material;
                data.pass = shaderPass;
                data.source = source;
                // Declaring each read lets the render graph order this pass after the passes that
                // write those textures and keep them alive until it runs.
                builder.UseTexture(source);
                var depth = resources.cameraDepthTexture;
                if (depth.IsValid()) builder.UseTexture(depth);
                if (normals)
                {
                    var normalsTex = resources.cameraNormalsTexture;
                    if (normalsTex.IsValid()) builder.UseTexture(normalsTex);
                }
                builder.SetRenderAttachment(src, 0, AccessFlags.Write);
                // Scale (1, 1) and offset (0, 0) sample the whole copy with no shift.
                builder.SetRenderFunc((PassData d, RasterGraphContext ctx) =>
                    Blitter.BlitTexture(ctx.cmd, d.source, new Vector4(1, 1, 0, 0), d.material, d.pass));
            }
        }
    }

    /// <summary>The retro palette: true black, an off-white, and eight shades of each base color,
    /// baked into a 3D lookup texture for the palette snap.</summary>
    public static class RetroPalette
    {
        /// <summary>
        /// 32 steps per color axis, so the lookup holds 32 * 32 * 32 = 32768 entries.
        /// </summary>
        private const int Size = 32;

        private static readonly Color[] Ramps =
        {
            new Color(0.62f, 0.6f, 0.57f), new Color(0.5f, 0.52f, 0.56f),
            new Color(0.55f, 0.38f, 0.24f), new Color(0.86f, 0.76f, 0.56f),
            new Color(0.82f, 0.05f, 0.04f), new Color(0.33f, 0.56f, 0.12f),
            new Color(0.42f, 0.45f, 0.22f), new Color(0.36f, 0.44f, 0.62f),
            new Color(1f, 0.55f, 0.12f), new Color(1f, 0.86f, 0.35f),
            new Color(0.2f, 0.55f, 1f), new Color(0.55f, 0.25f, 0.7f),
        };

        /// <summary>
        /// Target values for each ramp's brightest channel, from dark to full.
        /// </summary>
        private static readonly float[] Shades = { 0.08f, 0.15f, 0.24f, 0.35f, 0.48f, 0.63f, 0.8f, 1f };

        public static Color[] Colors()
        {
            // Two fixed entries plus 12 ramps of 8 shades gives 98 colors.
            var list = new Color[Ramps.Length * Shades.Length + 2];
            int n = 0;
            list[n++] = Color.black;
            list[n++] = new Color(0.96f, 0.94f, 0.88f);
            foreach (var ramp in Ramps)
            {
                // Dividing by the largest channel makes that channel equal the shade; e.g. ramp
                // (0.82, 0.05, 0.04) at shade 0.48 becomes (0.48, 0.029, 0.023).
                float luma = Mathf.Max(ramp.r, Mathf.Max(ramp.g, ramp.b));
                for (int k = 0; k < Shades.Length; k++)
                {
                    var c = ramp * (Shades[k] / luma);
                    // Only the brightest shade of each ramp is pushed 15% toward white.
                    if (k == Shades.Length - 1) c = Color.Lerp(c, Color.white, 0.15f);
                    // Multiplying a Color by a float scales alpha too, so alpha is reset to 1.
                    c.a = 1f;
                    list[n++] = c;
                }
            }
            return list;
        }

        public static Texture3D BuildLut()
        {
            var palette = Colors();
            var data = new Color32[Size * Size * Size];
            for (int b = 0; b < Size; b++)
                for (int g = 0; g < Size; g++)
                    for (int r = 0; r < Size; r++)
                    {
                        // Each cell is sampled at its center, so r = 0 tests red 0.5 / 32 =
                        // 0.0156.
                        var c = new Color((r + 0.5f) / Size, (g + 0.5f) / Size, (b + 0.5f) / Size);
                        int best = 0;
                        float bestD = float.MaxValue;
                        for (int i = 0; i < palette.Length; i++)
                        {
                            float d = Distance(c, palette[i]);
                            // Strict less-than keeps the earlier entry on ties, so black and the
                            // off-white win over ramp colors at an equal distance.
                            if (d < bestD) { bestD = d; best = i; }
                        }
                        // Red varies fastest, then green, then blue, matching the x, y, z order
                        // SetPixels32 expects for a 3D texture.
                        data[r + g * Size + b * Size * Size] = palette[best];
                    }
            // Point filtering makes each lookup return exactly one palette color rather than a
            // blend of neighbors.
            var tex = new Texture3D(Size, Size, Size, GraphicsFormat.R8G8B8A8_UNorm, TextureCreationFlags.None)
            {
                name = "Look Test Palette",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            tex.SetPixels32(data);
            // No mipmaps are built, and the CPU copy is released because the texture is never read
            // back.
            tex.Apply(false, true);
            return tex;
        }

        // red-mean weighted RGB distance
        private static float Distance(Color a, Color b)
        {
            float mean = (a.r + b.r) * 0.5f;
            float dr = a.r - b.r, dg = a.g - b.g, db = a.b - b.b;
            // Squared distance with no square root, since only the ordering matters; red is
            // weighted 2 + mean, green 4 and blue 3 - mean, so at a mean red of 1 red weighs 3 and
            // blue 2.
            return (2f + mean) * dr * dr + 4f * dg * dg + (3f - mean) * db * db;
        }
    }
}
