/*
 * Reads keyboard and mouse state through the Input System for GameInput. Remappable actions go
 * through KeyBindings as held or pressed this frame. Escape, Enter, Tab and the number keys are
 * fixed keys read directly, and those reads return false while KeyBindings.Capturing is set. Mouse
 * reads return zero or false when no mouse is present.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace BrateNo
{
    /// <summary>The raw device state behind GameInput, for internal use.</summary>
    public static class RawInput
    {
        // Every key reads through the remap table, so a rebinding in the settings
        // screen reaches the whole game without GameInput changing its shape.

        static Keyboard Kb => Keyboard.current;

        static bool Held(GameAction a) => KeyBindings.Held(a);
        static bool Pressed(GameAction a) => KeyBindings.Pressed(a);

        /// <summary>
        /// Fixed keys are also blocked while KeyBindings.Capturing is set.
        /// </summary>
        static bool Fixed(Key key) => Kb != null && !KeyBindings.Capturing && Kb[key].wasPressedThisFrame;

        public static Vector2 Move
        {
            get
            {
                // Opposite keys cancel out: holding right and left together gives x = 0.
                float x = (Held(GameAction.MoveRight) ? 1f : 0f) - (Held(GameAction.MoveLeft) ? 1f : 0f);
                float y = (Held(GameAction.MoveUp) ? 1f : 0f) - (Held(GameAction.MoveDown) ? 1f : 0f);
                // Clamping keeps diagonals from being faster: right and up give (1, 1), which
                // becomes about (0.707, 0.707).
                return Vector2.ClampMagnitude(new Vector2(x, y), 1f);
            }
        }

        public static Vector2 Look
        {
            get
            {
                var mouse = Mouse.current;
                // Delta is scaled by 0.1 and sensitivity, so a delta of (20, 0) at sensitivity 1
                // gives (2, 0).
                return mouse == null ? Vector2.zero : mouse.delta.ReadValue() * 0.1f * MouseSensitivity;
            }
        }

        public static float Zoom
        {
            get
            {
                var mouse = Mouse.current;
                return mouse == null ? 0f : mouse.scroll.ReadValue().y;
            }
        }

        public static bool JumpPressed => Pressed(GameAction.Jump);
        public static bool SlideHeld => Held(GameAction.Slide);
        /// <summary>
        /// Escape pauses whatever Pause is bound to, and since it also drives BackPressed, one
        /// press reads as both.
        /// </summary>
        public static bool PausePressed => Fixed(Key.Escape) || Pressed(GameAction.Pause);
        public static bool RestartPressed => Pressed(GameAction.Restart);
        public static bool StatsHeld => Held(GameAction.Stats);
        public static bool MapHeld => Held(GameAction.Map);
        public static bool InventoryPressed => Pressed(GameAction.Inventory);
        public static bool InteractPressed => Pressed(GameAction.Interact);
        public static bool BanishPressed => Pressed(GameAction.Banish);
        public static bool SkipPressed => Pressed(GameAction.Skip);
        public static bool AbilityPressed => Pressed(GameAction.Ability);
        /// <summary>
        /// Both Enter keys confirm, and neither can be rebound.
        /// </summary>
        public static bool ConfirmPressed => Fixed(Key.Enter) || Fixed(Key.NumpadEnter);
        public static bool BackPressed => Fixed(Key.Escape);
        public static bool TabPressed => Fixed(Key.Tab);

        public static bool PointerHeld => Mouse.current != null && Mouse.current.leftButton.isPressed;

        /// <summary>
        /// Skip-hold shares the Jump binding, so rebinding Jump moves it too.
        /// </summary>
        public static bool SkipHeld => Held(GameAction.Jump);

        /// <summary>Raw number key 0-9, for menu slot selection. Not remappable.</summary>
        public static bool ChoicePressed(int index)
        {
            var kb = Kb;
            if (kb == null || KeyBindings.Capturing) return false;
            // Indices 0 to 8 map to keys 1 to 9 and index 9 maps to 0, on both the top row and the
            // numpad; any other index reads false.
            return index switch
            {
                0 => kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame,
                1 => kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame,
                2 => kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame,
                3 => kb.digit4Key.wasPressedThisFrame || kb.numpad4Key.wasPressedThisFrame,
                4 => kb.digit5Key.wasPressedThisFrame || kb.numpad5Key.wasPressedThisFrame,
                5 => kb.digit6Key.wasPressedThisFrame || kb.numpad6Key.wasPressedThisFrame,
                6 => kb.digit7Key.wasPressedThisFrame || kb.numpad7Key.wasPressedThisFrame,
                7 => kb.digit8Key.wasPressedThisFrame || kb.numpad8Key.wasPressedThisFrame,
                8 => kb.digit9Key.wasPressedThisFrame || kb.numpad9Key.wasPressedThisFrame,
                9 => kb.digit0Key.wasPressedThisFrame || kb.numpad0Key.wasPressedThisFrame,
                _ => false,
            };
        }
        /// <summary>
        /// Scales Look only; GameInput.MouseSensitivity reads and writes this value.
        /// </summary>
        public static float MouseSensitivity = 1f;
    }
}
