// Stand-in for Unity's UnityEngine.Event, written from the game's callers: the event of the OnGUI pass that is
// running (null outside OnGUI). mousePosition is in the current GUI space: through the inverse of GUI.matrix and
// relative to the open group or scroll view, as in Unity.
namespace UnityEngine
{
    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }
        public int button { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public Vector2 delta { get; internal set; }

        // The character a KeyDown types (0 for a key that types none); text fields read it.
        internal char character;

        // The mouse in screen space: GUI pixels from the top left, before GUI.matrix.
        internal Vector2 screenMouse;

        public Vector2 mousePosition => GUI.ScreenToLocal(screenMouse);

        public void Use()
        {
            type = EventType.Used;
        }

        internal Event Clone()
        {
            return new Event
            {
                type = type, button = button, keyCode = keyCode, delta = delta,
                character = character, screenMouse = screenMouse,
            };
        }
    }
}
