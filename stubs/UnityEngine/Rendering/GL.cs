// Stand-in for Unity's GL immediate-mode drawing, written from the game's callers: calls are accepted and nothing
// is drawn.
namespace UnityEngine
{
    public sealed class GL
    {
        private GL() { }

        public const int TRIANGLES = 4;
        public const int QUADS = 7;

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void MultMatrix(Matrix4x4 m) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1.0f) { }
    }
}
