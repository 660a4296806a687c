// Stand-in for Unity's UnityEngine.FontStyle (GUIStyle.fontStyle), written from the game's callers.
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
    }
}
