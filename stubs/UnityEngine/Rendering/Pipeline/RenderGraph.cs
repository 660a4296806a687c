// Stand-in for Unity's RenderGraph API (UnityEngine.Rendering.RenderGraphModule and .Util) and the render-graph
// helpers in UnityEngine.Rendering (ContextContainer, ContextItem, RasterCommandBuffer, Blitter), written from the
// game's callers. Passes are accepted and never executed: nothing renders here.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public abstract class ContextItem
    {
        public abstract void Reset();
    }

    public class ContextContainer : IDisposable
    {
        private readonly Dictionary<Type, ContextItem> m_Items = new Dictionary<Type, ContextItem>();

        public T Get<T>() where T : ContextItem, new()
        {
            if (!m_Items.TryGetValue(typeof(T), out var item)) throw new InvalidOperationException($"Type {typeof(T).FullName} has not been created yet.");
            return (T)item;
        }

        public T Create<T>() where T : ContextItem, new()
        {
            var item = new T();
            // A second Create of the same type replaces the stored item here, whereas Unity throws
            // InvalidOperationException for a type that has already been created.
            m_Items[typeof(T)] = item;
            return item;
        }

        public void Dispose()
        {
            foreach (var item in m_Items.Values) item.Reset();
            m_Items.Clear();
        }
    }

    public class RasterCommandBuffer
    {
        internal RasterCommandBuffer() { }
    }

    public static class Blitter
    {
        /// <summary>
        /// Draws nothing, unlike Unity, which issues a full-screen draw with the given material
        /// pass on the command buffer.
        /// </summary>
        public static void BlitTexture(RasterCommandBuffer cmd, RenderGraphModule.TextureHandle source, Vector4 scaleBias, Material material, int pass) { }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags]
    public enum AccessFlags
    {
        None = 0,
        Read = 1,
        Write = 2,
        ReadWrite = 3,
        Discard = 4,
        WriteAll = 6,
    }

    public struct TextureHandle
    {
        internal readonly int m_Id;
        internal TextureHandle(int id) { m_Id = id; }

        public static TextureHandle nullHandle => default;

        public bool IsValid() => m_Id != 0;
    }

    public struct TextureDesc
    {
        public TextureDesc(int width, int height) : this()
        {
            this.width = width;
            this.height = height;
            name = "";
        }

        public int width;
        public int height;
        public string name;
        public bool clearBuffer;
        public Color clearColor;
        public Experimental.Rendering.GraphicsFormat colorFormat;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public struct RasterGraphContext
    {
        public RasterCommandBuffer cmd { get; internal set; }
    }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
    }

    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    public class RenderGraph
    {
        private readonly Dictionary<int, TextureDesc> m_Textures = new Dictionary<int, TextureDesc>();

        public TextureHandle CreateTexture(in TextureDesc desc)
        {
            int id = m_Textures.Count + 1;
            m_Textures[id] = desc;
            return new TextureHandle(id);
        }

        public TextureDesc GetTextureDesc(in TextureHandle texture)
        {
            return m_Textures.TryGetValue(texture.m_Id, out var desc) ? desc : new TextureDesc(Screen.width, Screen.height);
        }

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData, ProfilingSampler sampler)
            where PassData : class, new()
        {
            passData = new PassData();
            return new RasterBuilder();
        }

        // Records what a pass declares; the pass is never run.
        private sealed class RasterBuilder : IRasterRenderGraphBuilder
        {
            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) { }
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { }
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new() { }
            public void Dispose() { }
        }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule.Util
{
    public static class RenderGraphUtils
    {
        /// <summary>
        /// Adds no pass here, unlike Unity, where this adds a pass to the graph that copies source
        /// into destination.
        /// </summary>
        public static void AddBlitPass(this RenderGraph graph, TextureHandle source, TextureHandle destination, Vector2 scale, Vector2 offset,
            int sourceSlice = 0, int destinationSlice = 0, int numSlices = -1, int sourceMip = 0, int numMips = 1,
            string passName = "Blit Pass Utility")
        {
        }
    }
}
