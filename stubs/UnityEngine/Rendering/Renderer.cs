// Stand-in for Unity's Renderer (and UnityEngine.Rendering.ShadowCastingMode), written from the game's callers:
// materials, shadow flags and property blocks are kept; bounds is the world box of what the renderer draws.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
        private MaterialPropertyBlock m_Block;
        private MaterialPropertyBlock[] m_SubBlocks = Array.Empty<MaterialPropertyBlock>();
        private bool m_HasBoundsOverride;
        private Bounds m_BoundsOverride;

        public bool enabled { get; set; } = true;

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        // Nothing is culled: every renderer counts as seen by a camera.
        public bool isVisible => true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        public Bounds bounds
        {
            get
            {
                if (m_HasBoundsOverride) return m_BoundsOverride;
                if (!GetLocalBounds(out Bounds local, out bool worldSpace))
                    return new Bounds(transform.position, Vector3.zero);
                return worldSpace ? local : ToWorld(transform, local);
            }
            set
            {
                m_BoundsOverride = value;
                m_HasBoundsOverride = true;
            }
        }

        public void ResetBounds() { m_HasBoundsOverride = false; }

        // What the renderer draws, in its own (local) space or, when worldSpace, already in world space.
        internal virtual bool GetLocalBounds(out Bounds local, out bool worldSpace)
        {
            local = default;
            worldSpace = false;
            return false;
        }

        // The axis-aligned world box around the eight transformed corners of a local box.
        internal static Bounds ToWorld(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            Vector3 min = default, max = default;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x), c.y + ((i & 2) != 0 ? e.y : -e.y), c.z + ((i & 4) != 0 ? e.z : -e.z));
                var w = t.TransformPoint(corner);
                if (i == 0) { min = w; max = w; continue; }
                min = Vector3.Min(min, w);
                max = Vector3.Max(max, w);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            // A fresh copy each time: an instantiated clone may share the previous one.
            if (properties == null) { m_Block = null; return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            m_Block = copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex >= m_SubBlocks.Length) Array.Resize(ref m_SubBlocks, materialIndex + 1);
            if (properties == null) { m_SubBlocks[materialIndex] = null; return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            m_SubBlocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.CopyFrom(m_Block);
        }
    }
}
