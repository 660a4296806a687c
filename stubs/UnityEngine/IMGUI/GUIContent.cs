// Stand-in for Unity's UnityEngine.GUIContent, written from the game's callers (a text to draw or measure).
namespace UnityEngine
{
    public class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent("");

        public string text { get; set; } = "";

        public GUIContent() { }

        public GUIContent(string text) { this.text = text; }
    }
}
