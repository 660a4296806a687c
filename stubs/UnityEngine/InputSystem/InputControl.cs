// Stand-in for the Input System's InputControl and InputControl<TValue>, written from the game's callers
// (KeyBindings.cs reads displayName, RawInput.cs calls ReadValue on the mouse's delta and scroll).
namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string displayName { get; internal set; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        // The value this update; the player writes it once a frame before Update (ImguiHost.BeginFrame).
        internal TValue value;

        public TValue ReadValue() { return value; }
    }
}
