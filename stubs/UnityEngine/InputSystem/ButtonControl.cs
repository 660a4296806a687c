// Stand-in for the Input System's UnityEngine.InputSystem.Controls.ButtonControl, written from the game's callers:
// isPressed and wasPressedThisFrame, as the player's input update left them this frame.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        // The input update (one a frame) in which the button last went down.
        internal int pressedUpdate = -1;

        public bool isPressed => value >= 0.5f;

        public bool wasPressedThisFrame => pressedUpdate == InputDevice.updateCount;

        internal void Press()
        {
            if (!isPressed) pressedUpdate = InputDevice.updateCount;
            value = 1f;
        }

        internal void Release() { value = 0f; }
    }
}
