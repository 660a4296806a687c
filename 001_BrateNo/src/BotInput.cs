using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// What the bot wants the keyboard to do this physics step. The keyboard
    /// script reads this instead of the keys when the bot is on.
    /// </summary>
    public static class BotInput
    {
        /// <summary>True while a bot is playing. The keyboard script steps aside.</summary>
        public static bool Active;

        /// <summary>
        /// Ask one run's worth of screens — level-up, shop, pickers, the
        /// preview — to draw their choices as numbered buttons and let a key
        /// press choose.
        /// </summary>
        public static bool ShowPacks;

        /// <summary>
        /// Ride out a level-up, shop or picker itself instead of pausing on it,
        /// so nobody has to take over to deal a hand.
        /// </summary>
        public static bool ShowMoments;

        /// <summary>
        /// Held input, re-set every step; Reset zeroes it.
        /// </summary>
        public static Vector2 Move;
        public static bool SlideHeld, StatsHeld;
        public static bool JumpPressed, AbilityPressed;
        public static bool PausePressed, RestartPressed, ConfirmPressed, BackPressed;
        public static bool InteractPressed;

        /// <summary>-1 to let the keys choose, 0.. to press that card button.</summary>
        public static int ChoiceIndex = -1;

        /// <summary>The one-frame presses go back up; the held ones are re-read every frame.</summary>
        public static void ClearOneShots()
        {
            // Move, SlideHeld and StatsHeld are left alone here; Reset clears them too.
            InteractPressed = BackPressed = ConfirmPressed = RestartPressed =
                PausePressed = AbilityPressed = JumpPressed = false;
            ChoiceIndex = -1;
        }

        /// <summary>
        /// Returns every input to idle: no move, nothing held or pressed, no card chosen.
        /// </summary>
        public static void Reset()
        {
            Move = Vector2.zero;
            SlideHeld = StatsHeld = false;
            ClearOneShots();
        }
    }
}
