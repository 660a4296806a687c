// Stand-in for Unity's Time, written from the game's callers. The player loop (PlayerLoop.cs) advances it once a frame.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static float scale = 1f;
        static float capture;

        // Game time (scaled) and unscaled time, both as of the start of the current frame.
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

        public static float timeScale
        {
            get => scale;
            set => scale = value < 0f ? 0f : value;
        }

        // A fixed step of game time per frame (no sleeping); 0 turns it off.
        public static float captureDeltaTime
        {
            get => capture;
            set => capture = value > 0f ? value : 0f;
        }

        public static int captureFramerate
        {
            get => capture > 0f ? (int)System.Math.Round(1f / capture) : 0;
            set => capture = value > 0 ? 1f / value : 0f;
        }

        // Called by the loop at the start of each frame with the unscaled step it measured (or the capture step).
        internal static void Advance(float unscaledStep)
        {
            if (unscaledStep > maximumDeltaTime && capture <= 0f) unscaledStep = maximumDeltaTime;
            frameCount++;
            unscaledDeltaTime = unscaledStep;
            unscaledTime += unscaledStep;
            deltaTime = unscaledStep * scale;
            time += deltaTime;
            smoothDeltaTime = frameCount <= 1 ? deltaTime : smoothDeltaTime + (deltaTime - smoothDeltaTime) * 0.2f;
        }
    }
}
