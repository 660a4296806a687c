// Stand-in for the Input System's UnityEngine.InputSystem.Pointer, written from the game's callers (RawInput.cs
// reads Mouse.current.delta). Positions are in screen pixels from the bottom left, as the Input System has them.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Pointer : InputDevice
    {
        internal readonly Vector2Control position = new Vector2Control { displayName = "Position" };
        public Vector2Control delta { get; } = new Vector2Control { displayName = "Delta" };
    }
}
