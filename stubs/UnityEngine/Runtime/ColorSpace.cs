// Stand-in for Unity's ColorSpace, written from the game's callers (QualitySettings.activeColorSpace).
namespace UnityEngine
{
    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1,
    }
}
