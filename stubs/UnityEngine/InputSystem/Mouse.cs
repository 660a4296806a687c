// Stand-in for the Input System's UnityEngine.InputSystem.Mouse, written from the game's callers (RawInput.cs,
// KeyBindings.cs). current is null under -batchmode (the game reads that as nothing pressed); in the interactive start
// the player's standard-input commands move it and press its buttons.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Mouse : Pointer
    {
        public static Mouse current { get; internal set; }

        public Vector2Control scroll { get; } = new Vector2Control { displayName = "Scroll" };
        public ButtonControl leftButton { get; } = new ButtonControl { displayName = "Left Button" };
        public ButtonControl rightButton { get; } = new ButtonControl { displayName = "Right Button" };
        public ButtonControl middleButton { get; } = new ButtonControl { displayName = "Middle Button" };
        public ButtonControl backButton { get; } = new ButtonControl { displayName = "Back" };
        public ButtonControl forwardButton { get; } = new ButtonControl { displayName = "Forward" };

        internal Mouse() { displayName = "Mouse"; }
    }
}
