// Stand-in for Unity's UnityEngine.RectOffset (GUIStyle.padding, margin), written from the game's callers.
namespace UnityEngine
{
    /// <summary>
    /// The four sides and vertical are internal here, whereas Unity exposes them publicly.
    /// </summary>
    public class RectOffset
    {
        internal int left, right, top, bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;
        internal int vertical => top + bottom;

        internal RectOffset Copy() { return new RectOffset(left, right, top, bottom); }
    }
}
