// Stand-in for Unity's SystemInfo, written from the game's callers: a headless machine with no graphics device.
using System;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static bool supportsAsyncGPUReadback => false;
        public static string processorType => Environment.ProcessorCount + " x " + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;

        // In megabytes.
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }
}
