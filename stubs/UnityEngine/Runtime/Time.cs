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
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        // Unity's default cap on one frame's game-time step.
        const float maximumDeltaTime = 1f / 3f;

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

        // 0 stops game time (deltaTime 0); unscaled and real time go on.
        public static float timeScale
        {
            get => scale;
            set => scale = value < 0f ? 0f : value;
        }

        // A fixed step of game time per frame, whatever the wall clock does; 0 turns it off.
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

        // The loop, at the start of each frame, with the unscaled step (the capture step, or the measured one).
        internal static void Advance(float unscaledStep)
        {
            frameCount++;
            unscaledDeltaTime = unscaledStep;
            unscaledTime += unscaledStep;
            float step = unscaledStep * scale;
            if (step > maximumDeltaTime) step = maximumDeltaTime;
            deltaTime = step;
            time += step;
            smoothDeltaTime = frameCount <= 1 ? step : smoothDeltaTime + (step - smoothDeltaTime) * 0.2f;
        }
    }
}
