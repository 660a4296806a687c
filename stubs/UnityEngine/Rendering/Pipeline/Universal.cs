// Stand-in for Unity's URP types (UnityEngine.Rendering.Universal) that the game calls: ColorAdjustments,
// UniversalAdditionalCameraData, ScriptableRenderer, ScriptableRenderPass, the frame data and enums. Shells: no
// renderer exists, so a camera's scriptableRenderer is null and no pass is recorded.
using System;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// Pass and frame-data types that only hold values: a pass keeps its event, input and flags,
    /// and the frame items keep fixed defaults, so code that sets up passes runs while no rendering
    /// happens.
    /// </summary>
    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
    }

    public enum RenderPassEvent
    {
        BeforeRendering = 0,
        BeforeRenderingShadows = 50,
        AfterRenderingShadows = 100,
        BeforeRenderingPrePasses = 150,
        AfterRenderingPrePasses = 200,
        BeforeRenderingGbuffer = 210,
        AfterRenderingGbuffer = 220,
        BeforeRenderingDeferredLights = 230,
        AfterRenderingDeferredLights = 240,
        BeforeRenderingOpaques = 250,
        AfterRenderingOpaques = 300,
        BeforeRenderingSkybox = 350,
        AfterRenderingSkybox = 400,
        BeforeRenderingTransparents = 450,
        AfterRenderingTransparents = 500,
        BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600,
        AfterRendering = 1000,
    }

    [Flags]
    public enum ScriptableRenderPassInput
    {
        None = 0,
        Depth = 1,
        Normal = 2,
        Color = 4,
        Motion = 8,
    }

    public abstract class ScriptableRenderPass
    {
        protected ScriptableRenderPass() { }

        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        public bool requiresIntermediateTexture { get; set; }
        protected ProfilingSampler profilingSampler { get; set; }
        internal ScriptableRenderPassInput input { get; private set; }

        public void ConfigureInput(ScriptableRenderPassInput passInput) { input = passInput; }

        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    public abstract class ScriptableRenderer
    {
        /// <summary>
        /// This is empty here, so the pass is dropped, whereas URP adds it to the renderer's queue
        /// for the camera being rendered.
        /// </summary>
        public void EnqueuePass(ScriptableRenderPass pass) { }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        // No renderer asset is loaded, so there is no renderer to enqueue passes on.
        public ScriptableRenderer scriptableRenderer => null;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            if (data == null) data = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            return data;
        }
    }

    public class UniversalResourceData : ContextItem
    {
        public TextureHandle activeColorTexture { get; internal set; }
        public TextureHandle cameraDepthTexture { get; internal set; }
        public TextureHandle cameraNormalsTexture { get; internal set; }
        public bool isActiveTargetBackBuffer { get; internal set; } = true;
        public override void Reset() { }
    }

    public class UniversalCameraData : ContextItem
    {
        /// <summary>
        /// This is sized from the screen when the item is created and is not changed here, whereas
        /// URP fills it for each camera it renders.
        /// </summary>
        public RenderTextureDescriptor cameraTargetDescriptor { get; internal set; } = new RenderTextureDescriptor(Screen.width, Screen.height);
        public override void Reset() { }
    }
}
