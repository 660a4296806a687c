// Stand-in for Unity's UnityEngine.GUIStyleState (GUIStyle.normal, hover, active, focused), written from the game's
// callers: stored, nothing is rendered.
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor }; }
    }
}
