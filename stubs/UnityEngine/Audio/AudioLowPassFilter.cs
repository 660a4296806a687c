// Stand-in for Unity's UnityEngine.AudioLowPassFilter, written from the game's callers: settings are stored
// (there is no output to filter).
namespace UnityEngine
{
    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
}
