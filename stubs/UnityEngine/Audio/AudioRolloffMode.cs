// Stand-in for Unity's UnityEngine.AudioRolloffMode, written from the game's callers.
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }
}
