// Stand-in for Unity's Texture3D, written from the game's callers (the look-test palette): a real voxel array.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Voxels are kept as 8-bit Color32 for any format; SetPixels32 at a miplevel above 0 writes
    /// nothing, where Unity writes that level.
    /// </summary>
    public sealed class Texture3D : Texture
    {
        private readonly int m_Depth;
        internal Color32[] m_Pixels;

        public Texture3D(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags)
        {
            if (width <= 0 || height <= 0 || depth <= 0) throw new ArgumentException("Texture3D dimensions must be positive");
            m_Width = width;
            m_Height = height;
            m_Depth = depth;
            m_Format = format;
            m_Pixels = new Color32[width * height * depth];
        }

        public int depth => m_Depth;

        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (miplevel != 0) return;
            if (colors.Length < m_Pixels.Length) throw new ArgumentException("Texture3D.SetPixels32: size of data to be filled was larger than the size of data specified");
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }
}
