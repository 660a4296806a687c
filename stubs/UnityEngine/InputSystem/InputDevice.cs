// Stand-in for the Input System's UnityEngine.InputSystem.InputDevice: the base of Keyboard and Pointer. The player
// counts its input updates here (one a frame, before Update), which wasPressedThisFrame compares against.
namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        internal static int updateCount;
    }
}
