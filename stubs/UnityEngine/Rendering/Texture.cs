// Stand-in for Unity's Texture, written from the game's callers: size, format and sampling settings are kept.
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Size, format and sampler settings are plain fields, and nothing reaches a GPU. The width and
    /// height setters store the value, where Unity's base Texture throws NotImplementedException.
    /// </summary>
    public class Texture : Object
    {
        private TextureWrapMode m_WrapU, m_WrapV, m_WrapW;

        protected Texture() { }

        internal int m_Width, m_Height;
        internal GraphicsFormat m_Format = GraphicsFormat.R8G8B8A8_SRGB;

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }

        public GraphicsFormat graphicsFormat => m_Format;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public int anisoLevel { get; set; } = 1;

        public TextureWrapMode wrapMode
        {
            get => m_WrapU;
            set { m_WrapU = value; m_WrapV = value; m_WrapW = value; }
        }

        public TextureWrapMode wrapModeU { get => m_WrapU; set => m_WrapU = value; }
        public TextureWrapMode wrapModeV { get => m_WrapV; set => m_WrapV = value; }
        public TextureWrapMode wrapModeW { get => m_WrapW; set => m_WrapW = value; }

        internal static GraphicsFormat ToGraphicsFormat(TextureFormat format, bool linear)
        {
            switch (format)
            {
                case TextureFormat.RGB24: return linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB;
                case TextureFormat.BGRA32: return linear ? GraphicsFormat.B8G8R8A8_UNorm : GraphicsFormat.B8G8R8A8_SRGB;
                case TextureFormat.R8:
                case TextureFormat.Alpha8: return GraphicsFormat.R8_UNorm;
                default: return linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            }
        }

        // Bytes per pixel and channel order of the 8-bit formats the stand-in stores.
        internal static int BytesPerPixel(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8_SRGB: case GraphicsFormat.R8_UNorm: return 1;
                case GraphicsFormat.R8G8_SRGB: case GraphicsFormat.R8G8_UNorm: return 2;
                case GraphicsFormat.R8G8B8_SRGB: case GraphicsFormat.R8G8B8_UNorm: return 3;
                default: return 4;
            }
        }

        internal static bool IsBGRA(GraphicsFormat format) => format == GraphicsFormat.B8G8R8A8_SRGB || format == GraphicsFormat.B8G8R8A8_UNorm;
    }
}
