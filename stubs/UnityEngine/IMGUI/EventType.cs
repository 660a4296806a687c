// Stand-in for Unity's UnityEngine.EventType, written from the game's callers; MouseMove, KeyUp and Used are the
// types the stand-in's own passes produce besides those.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }
}
