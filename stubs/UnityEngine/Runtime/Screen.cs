// Stand-in for Unity's Screen, written from the game's callers: a 1920x1080 screen that stores what is set.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width > 0) Screen.width = width;
            if (height > 0) Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }
}
