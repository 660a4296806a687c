// Stand-in for Unity's CursorLockMode, written from the game's callers.
namespace UnityEngine
{
    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2,
    }
}
