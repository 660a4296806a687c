// Stand-in for Unity's UnityEngine.ScaleMode (GUI.DrawTexture), written from the game's callers.
namespace UnityEngine
{
    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }
}
