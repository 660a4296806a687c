// Stand-in for the Input System's UnityEngine.InputSystem.Controls.KeyControl, written from the game's callers
// (KeyBindings.cs reads keyCode while capturing a rebinding).
namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }
}
