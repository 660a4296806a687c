// Stand-in for Unity's TrailRenderer, written from the game's callers: settings are kept; no trail is recorded,
// so Clear has nothing to empty.
namespace UnityEngine
{
    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        public void Clear() { }
    }
}
