// Stand-in for Unity's UnityEngine.AudioRenderer, written from the game's callers: there is no audio output to
// capture, so Start reports failure and nothing is rendered.
using Unity.Collections;

namespace UnityEngine
{
    public class AudioRenderer
    {
        public static bool Start() => false;
        public static bool Stop() => false;
        public static int GetSampleCountForCaptureFrame() => 0;
        public static bool Render(NativeArray<float> buffer) => false;
    }
}
