// Stand-in for Unity's UnityEngine.AudioListener, written from the game's callers: the global volume and pause
// are stored (there is no output).
namespace UnityEngine
{
    public sealed class AudioListener : AudioBehaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
