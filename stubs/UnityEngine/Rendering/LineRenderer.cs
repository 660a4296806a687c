// Stand-in for Unity's LineRenderer (with LineAlignment and LineTextureMode), written from the game's callers:
// positions, widths, colours and modes are kept and read back; bounds cover the positions. Nothing is drawn.
using System;

namespace UnityEngine
{
    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1,
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3,
        Static = 4,
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public int positionCount
        {
            get => m_Positions.Length;
            set
            {
                if (value < 0) value = 0;
                if (value != m_Positions.Length) Array.Resize(ref m_Positions, value);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if ((uint)index >= (uint)m_Positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if ((uint)index >= (uint)m_Positions.Length)
            {
                Debug.LogError("LineRenderer.GetPosition index out of bounds!");
                return Vector3.zero;
            }
            return m_Positions[index];
        }

        // Sets the first positionCount points (fewer if the array is shorter).
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));
        }

        public int GetPositions(Vector3[] positions)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, n);
            return n;
        }

        public float widthMultiplier { get; set; } = 1f;
        /// <summary>
        /// In Unity, startWidth and endWidth read and write the first and last keys of widthCurve.
        /// Here the three are kept apart, so setting a width leaves widthCurve unchanged, and the
        /// bounds below use only the two widths.
        /// </summary>
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        /// <summary>
        /// In Unity, startColor and endColor are the first and last keys of colorGradient. Here
        /// they are separate values, and colorGradient does not follow them.
        /// </summary>
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public Vector2 textureScale { get; set; } = Vector2.one;

        internal override bool GetLocalBounds(out Bounds local, out bool worldSpace)
        {
            worldSpace = useWorldSpace;
            local = default;
            if (m_Positions.Length == 0) return false;
            Vector3 min = m_Positions[0], max = m_Positions[0];
            for (int i = 1; i < m_Positions.Length; i++)
            {
                min = Vector3.Min(min, m_Positions[i]);
                max = Vector3.Max(max, m_Positions[i]);
            }
            float half = 0.5f * widthMultiplier * Mathf.Max(startWidth, endWidth);
            local.SetMinMax(min - Vector3.one * half, max + Vector3.one * half);
            return true;
        }
    }
}
