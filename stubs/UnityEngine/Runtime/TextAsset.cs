// Stand-in for Unity's TextAsset, written from the game's callers (Resources.Load<TextAsset> finds none here).
namespace UnityEngine
{
    public class TextAsset : Object
    {
        public string text { get; }

        public TextAsset(string text) { this.text = text; }
    }
}
