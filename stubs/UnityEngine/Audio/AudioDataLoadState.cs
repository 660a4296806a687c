// Stand-in for Unity's UnityEngine.AudioDataLoadState, written from the game's callers.
namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3,
    }
}
