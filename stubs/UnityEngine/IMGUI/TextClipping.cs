// Stand-in for Unity's UnityEngine.TextClipping (GUIStyle.clipping), written from the game's callers.
namespace UnityEngine
{
    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }
}
