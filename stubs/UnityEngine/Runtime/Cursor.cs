// Stand-in for Unity's Cursor, written from the game's callers: stores what is set.
namespace UnityEngine
{
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
