// Stand-in for Unity's UnityEngine.AudioSettings, written from the game's callers: a fixed 48 kHz stereo output
// that never changes (so OnAudioConfigurationChanged is never raised); dspTime follows real time.
namespace UnityEngine
{
    public sealed class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);

        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        public static int outputSampleRate => 48000;

        public static AudioSpeakerMode speakerMode => AudioSpeakerMode.Stereo;

        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }
}
