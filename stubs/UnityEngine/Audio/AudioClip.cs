// Stand-in for Unity's UnityEngine.AudioClip, written from the game's callers: a clip made in code keeps its
// interleaved samples; SetData and GetData write and read them (wrapping past the end), and it is always Loaded.
// Nothing is played here.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] m_Data;
        int m_Samples;
        int m_Channels;
        int m_Frequency;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback) =>
            Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip
            {
                m_Data = new float[(long)lengthSamples * channels],
                m_Samples = lengthSamples,
                m_Channels = channels,
                m_Frequency = frequency,
            };
            clip.name = name;
            if (pcmreadercallback != null)
            {
                // No output device reads the clip later, so the reader fills it whole at once.
                pcmsetpositioncallback?.Invoke(0);
                int chunk = 4096 * channels;
                for (int at = 0; at < clip.m_Data.Length; at += chunk)
                {
                    var part = new float[Math.Min(chunk, clip.m_Data.Length - at)];
                    pcmreadercallback(part);
                    Array.Copy(part, 0, clip.m_Data, at, part.Length);
                }
            }
            return clip;
        }

        public float length => (float)m_Samples / m_Frequency;
        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;

        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public bool LoadAudioData() => true;

        // offsetSamples counts sample frames (one value per channel); the read wraps to the clip's start.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException();
            if (m_Data.Length == 0) return false;
            if (offsetSamples < 0 || offsetSamples >= m_Samples)
            {
                Debug.LogError("AudioClip.GetData failed; offsetSamples out of range");
                return false;
            }
            int total = m_Data.Length;
            int at = offsetSamples * m_Channels;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = m_Data[at];
                if (++at == total) at = 0;
            }
            return true;
        }

        // offsetSamples counts sample frames; data longer than the rest of the clip wraps to its start.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException();
            if (offsetSamples < 0 || offsetSamples >= m_Samples)
            {
                Debug.LogError("AudioClip.SetData failed; offsetSamples out of range");
                return false;
            }
            int total = m_Data.Length;
            int at = offsetSamples * m_Channels;
            for (int i = 0; i < data.Length; i++)
            {
                m_Data[at] = data[i];
                if (++at == total) at = 0;
            }
            return true;
        }
    }
}
