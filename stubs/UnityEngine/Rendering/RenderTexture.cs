// Stand-in for Unity's RenderTexture and RenderTextureDescriptor, written from the game's callers: render targets
// with a size and format. Nothing renders into them; ReadPixels from one reads transparent black.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Render textures here only record a size and a format. Create sets a flag and allocates no
    /// GPU memory. Temporaries go back to a free list that drops only destroyed entries, so the
    /// list is not trimmed over time as Unity's pool is.
    /// </summary>
    public class RenderTexture : Texture
    {
        private static RenderTexture s_Active;
        private static readonly List<RenderTexture> s_Free = new List<RenderTexture>();
        private bool m_Created;
        private readonly RenderTextureFormat m_ColorFormat;
        private readonly int m_DepthBits;
        private int m_AntiAliasing = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            m_Width = width;
            m_Height = height;
            m_DepthBits = depth;
            m_ColorFormat = format;
            m_Format = readWrite == RenderTextureReadWrite.Linear
                ? Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm
                : Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB;
        }

        public static RenderTexture active
        {
            get => s_Active;
            set => s_Active = value;
        }

        public int antiAliasing
        {
            get => m_AntiAliasing;
            set => m_AntiAliasing = value < 1 ? 1 : value;
        }

        public RenderTextureFormat format => m_ColorFormat;
        public int depth => m_DepthBits;

        public bool Create() { m_Created = true; return true; }
        public void Release() { m_Created = false; }
        public bool IsCreated() => m_Created;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default,
            int antiAliasing = 1)
        {
            lock (s_Free)
            {
                for (int i = 0; i < s_Free.Count; i++)
                {
                    var t = s_Free[i];
                    if (t == null) { s_Free.RemoveAt(i--); continue; }
                    // The read/write mode is not compared, unlike Unity, so a pooled texture
                    // created as linear can be returned for an sRGB request.
                    if (t.m_Width == width && t.m_Height == height && t.m_DepthBits == depthBuffer && t.m_ColorFormat == format && t.m_AntiAliasing == antiAliasing)
                    {
                        s_Free.RemoveAt(i);
                        return t;
                    }
                }
            }
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, name = "TempBuffer" };
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            lock (s_Free) if (!s_Free.Contains(temp)) s_Free.Add(temp);
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this()
        {
            this.width = width;
            this.height = height;
            msaaSamples = 1;
            volumeDepth = 1;
        }

        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int depthBufferBits { get; set; }
    }
}
