// Stand-in for Unity's UnityEngine.Rendering pipeline hooks (RenderPipeline with its render requests,
// RenderPipelineManager, ScriptableRenderContext, RenderQueue, ProfilingSampler), written from the game's callers.
// No pipeline runs: render requests are not supported and beginCameraRendering is never raised.
using System;

namespace UnityEngine.Rendering
{
    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000,
    }

    public struct ScriptableRenderContext : IEquatable<ScriptableRenderContext>
    {
        public bool Equals(ScriptableRenderContext other) => true;
        public override bool Equals(object obj) => obj is ScriptableRenderContext;
        public override int GetHashCode() => 0;
    }

    public abstract class RenderPipeline
    {
        public class StandardRequest
        {
            public RenderTexture destination = null;
            public int mipLevel = 0;
            public CubemapFace face = CubemapFace.Unknown;
            public int slice = 0;
        }

        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => false;

        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }

    public static class RenderPipelineManager
    {
        // Never raised: there is no render loop.
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }

    public class ProfilingSampler
    {
        public ProfilingSampler(string name) { this.name = name; }
        public string name { get; set; }
    }
}

namespace UnityEngine
{
    public enum CubemapFace
    {
        Unknown = -1,
        PositiveX = 0,
        NegativeX = 1,
        PositiveY = 2,
        NegativeY = 3,
        PositiveZ = 4,
        NegativeZ = 5,
    }
}
