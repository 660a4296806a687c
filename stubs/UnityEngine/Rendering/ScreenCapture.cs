// Stand-in for Unity's ScreenCapture, written from the game's callers. Nothing is rendered, so the screen is blank:
// a screenshot is an opaque black image of the screen's size. Under -nographics there is no graphics device and no file is written.
using System;
using System.IO;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

        public static void CaptureScreenshot(string filename, int superSize)
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-nographics") >= 0) return;
            var tex = CaptureScreenshotAsTexture(superSize);
            try { File.WriteAllBytes(filename, tex.EncodeToPNG()); }
            finally { Object.DestroyImmediate(tex); }
        }

        public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);

        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            if (superSize < 1) superSize = 1;
            var tex = new Texture2D(Mathf.Max(1, Screen.width) * superSize, Mathf.Max(1, Screen.height) * superSize, TextureFormat.RGBA32, false);
            var black = new Color32(0, 0, 0, 255);
            for (int i = 0; i < tex.m_Pixels.Length; i++) tex.m_Pixels[i] = black;
            return tex;
        }
    }
}
