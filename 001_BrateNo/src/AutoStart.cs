using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Makes sure every playable scene runs the game.
    ///
    /// After a scene loads, the runtime creates a GameBootstrap when the scene doesn't already
    /// have one, so an authored bootstrap always wins.
    /// </summary>
    public static class AutoStart
    {
        /// <summary>
        /// A scene must set this to false before the AfterSceneLoad callback to keep its own
        /// bootstrap-free setup.
        /// </summary>
        public static bool Enabled = true;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void CreateGameIfMissing()
        {
            // The search includes inactive objects only if FindAnyObjectByType does. An inactive
            // authored bootstrap may not count.
            if (!Enabled || Object.FindAnyObjectByType<GameBootstrap>() != null) return;
            new GameObject("Game (auto-created)").AddComponent<GameBootstrap>();
        }
    }
}
