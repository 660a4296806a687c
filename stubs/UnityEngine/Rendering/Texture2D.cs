// Stand-in for Unity's Texture2D, written from the game's callers: a real pixel array of width x height (the top
// mip level), set and read back; Apply uploads nothing. ReadPixels reads the blank screen (or an empty render target).
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps one Color32 per pixel of the top mip level, whatever the format. A mip chain asked for
    /// in a constructor is never made: getters ignore miplevel and return the top level, and the
    /// setters write nothing for a miplevel above 0, where Unity reads or writes that level.
    /// Colours are held at 8 bits with all four channels, so float formats lose precision and an
    /// RGB24 texture reads back the alpha that was set, where Unity gives 1. GetRawTextureData and
    /// GetPixelData pack these pixels with BytesPerPixel and cover only the top level.
    /// </summary>
    public class Texture2D : Texture
    {
        internal Color32[] m_Pixels;
        private readonly TextureFormat m_TextureFormat;
        private static Texture2D s_White;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D dimensions must be positive");
            m_Width = width;
            m_Height = height;
            m_TextureFormat = textureFormat;
            m_Format = ToGraphicsFormat(textureFormat, linear);
            m_Pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (ReferenceEquals(s_White, null) || s_White == null)
                {
                    var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = new Color32(255, 255, 255, 255);
                    s_White = t;
                }
                return s_White;
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public void SetPixel(int x, int y, Color color)
        {
            x = Wrap(x, m_Width, wrapModeU);
            y = Wrap(y, m_Height, wrapModeV);
            m_Pixels[y * m_Width + x] = color;
        }

        private static int Wrap(int v, int size, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Clamp) return v < 0 ? 0 : v >= size ? size - 1 : v;
            v %= size;
            return v < 0 ? v + size : v;
        }

        public void SetPixels(Color[] colors, int miplevel = 0)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (miplevel != 0) return;
            if (colors.Length < m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data specified");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (miplevel != 0) return;
            if (colors.Length < m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data specified");
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public Color[] GetPixels(int miplevel = 0)
        {
            var result = new Color[m_Pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = m_Pixels[i];
            return result;
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel = 0)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    result[j * blockWidth + i] = m_Pixels[(y + j) * m_Width + x + i];
            return result;
        }

        private void CheckBlock(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_Width || y + blockHeight > m_Height)
                throw new ArgumentException($"Texture rectangle is out of bounds ({x} + {blockWidth} > {m_Width} or {y} + {blockHeight} > {m_Height})");
        }

        public Color32[] GetPixels32(int miplevel = 0) => (Color32[])m_Pixels.Clone();

        // Copies from the active render target, or the screen when none is active. Nothing is rendered,
        // so the screen reads as opaque black and a render texture as transparent black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var fill = RenderTexture.active == null ? new Color32(0, 0, 0, 255) : new Color32(0, 0, 0, 0);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int j = 0; j < h; j++)
            {
                int y = destY + j;
                if (y < 0 || y >= m_Height) continue;
                for (int i = 0; i < w; i++)
                {
                    int x = destX + i;
                    if (x < 0 || x >= m_Width) continue;
                    m_Pixels[y * m_Width + x] = fill;
                }
            }
        }

        // The texture's bytes in its own format, row by row from the bottom.
        internal byte[] RawBytes()
        {
            int bpp = BytesPerPixel(m_Format);
            bool bgra = IsBGRA(m_Format);
            var bytes = new byte[m_Pixels.Length * bpp];
            for (int i = 0, o = 0; i < m_Pixels.Length; i++, o += bpp)
            {
                var c = m_Pixels[i];
                if (bpp == 1) { bytes[o] = c.r; continue; }
                if (bpp == 2) { bytes[o] = c.r; bytes[o + 1] = c.g; continue; }
                bytes[o] = bgra ? c.b : c.r;
                bytes[o + 1] = c.g;
                bytes[o + 2] = bgra ? c.r : c.b;
                if (bpp == 4) bytes[o + 3] = c.a;
            }
            return bytes;
        }

        public NativeArray<T> GetRawTextureData<T>() where T : struct => Reinterpret<T>(RawBytes());

        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            if (typeof(T) == typeof(Color32) && BytesPerPixel(m_Format) == 4 && !IsBGRA(m_Format))
                return NativeArray<T>.Wrap((T[])(object)GetPixels32());
            return Reinterpret<T>(RawBytes());
        }

        internal static NativeArray<T> Reinterpret<T>(byte[] bytes) where T : struct
        {
            if (typeof(T) == typeof(byte)) return NativeArray<T>.Wrap((T[])(object)bytes);
            if (typeof(T) == typeof(Color32))
            {
                var px = new Color32[bytes.Length / 4];
                for (int i = 0; i < px.Length; i++) px[i] = new Color32(bytes[4 * i], bytes[4 * i + 1], bytes[4 * i + 2], bytes[4 * i + 3]);
                return NativeArray<T>.Wrap((T[])(object)px);
            }
            return NativeArray<T>.Wrap(MemoryMarshal.Cast<byte, T>(bytes).ToArray());
        }
    }
}
