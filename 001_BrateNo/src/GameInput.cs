/*
 * Gives game code one place to read input from. While BotInput.Active is set, each action either
 * takes the bot's value or reads as neutral (zero or false), depending on whether the bot supplies
 * it; otherwise it reads from RawInput. Apart from MouseSensitivity, which forwards to RawInput,
 * the class keeps no state, and every property is re-read each time it is accessed.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>Single entry point for all input. Game code reads from here, never from the devices directly.</summary>
    public static class GameInput
    {
        /// <summary>
        /// Stored in RawInput, which applies it when scaling Look.
        /// </summary>
        public static float MouseSensitivity
        {
            get => RawInput.MouseSensitivity;
            set => RawInput.MouseSensitivity = value;
        }

        /// <summary>Horizontal/vertical movement, -1..1 each.</summary>
        public static Vector2 Move => BotInput.Active ? BotInput.Move : RawInput.Move;

        /// <summary>Mouse movement delta this frame.</summary>
        public static Vector2 Look => BotInput.Active ? Vector2.zero : RawInput.Look;

        /// <summary>Scroll wheel delta this frame.</summary>
        public static float Zoom => BotInput.Active ? 0f : RawInput.Zoom;

        public static bool JumpPressed => BotInput.Active ? BotInput.JumpPressed : RawInput.JumpPressed;
        public static bool SlideHeld => BotInput.Active ? BotInput.SlideHeld : RawInput.SlideHeld;
        public static bool PausePressed => BotInput.Active ? BotInput.PausePressed : RawInput.PausePressed;
        public static bool RestartPressed => BotInput.Active ? BotInput.RestartPressed : RawInput.RestartPressed;

        /// <summary>
        /// Reroll has no input of its own; it reads the same press as Restart.
        /// </summary>
        public static bool RerollPressed => RestartPressed;

        /// <summary>
        /// False while the bot plays, since the bot has no banish input.
        /// </summary>
        public static bool BanishPressed => !BotInput.Active && RawInput.BanishPressed;

        public static bool SkipPressed => !BotInput.Active && RawInput.SkipPressed;
        public static bool StatsHeld => BotInput.Active ? BotInput.StatsHeld : RawInput.StatsHeld;
        public static bool MapHeld => !BotInput.Active && RawInput.MapHeld;
        public static bool InventoryPressed => !BotInput.Active && RawInput.InventoryPressed;
        public static bool TabPressed => !BotInput.Active && RawInput.TabPressed;
        public static bool InteractPressed => BotInput.Active ? BotInput.InteractPressed : RawInput.InteractPressed;
        public static bool AbilityPressed => BotInput.Active ? BotInput.AbilityPressed : RawInput.AbilityPressed;
        public static bool ConfirmPressed => BotInput.Active ? BotInput.ConfirmPressed : RawInput.ConfirmPressed;
        public static bool BackPressed => BotInput.Active ? BotInput.BackPressed : RawInput.BackPressed;

        public static bool ChoicePressed(int index) =>
            BotInput.Active ? BotInput.ChoiceIndex == index : RawInput.ChoicePressed(index);

        /// <summary>
        /// Pointer and skip-hold both read false while the bot plays.
        /// </summary>
        public static bool PointerHeld => !BotInput.Active && RawInput.PointerHeld;

        public static bool SkipHeld => !BotInput.Active && RawInput.SkipHeld;
    }
}
