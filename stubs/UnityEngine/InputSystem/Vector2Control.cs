// Stand-in for the Input System's UnityEngine.InputSystem.Controls.Vector2Control: the mouse's position, delta and
// scroll (RawInput.cs reads them with ReadValue).
namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control : InputControl<Vector2>
    {
    }
}
