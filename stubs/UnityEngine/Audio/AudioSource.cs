// Stand-in for Unity's UnityEngine.AudioSource, written from the game's callers: settings are stored and playback
// is timed on unscaled time without output. isPlaying is true from Play (or PlayOneShot) until the clip's length
// divided by the pitch has passed, unless looping, paused or stopped; a disabled or inactive source stops.
using System;

namespace UnityEngine
{
    public sealed class AudioSource : AudioBehaviour
    {
        AudioClip m_Clip;
        float m_Pitch = 1f;

        bool m_Playing;
        bool m_Paused;
        // While playing: clip position (seconds) at m_BaseTime. Otherwise: where the next Play starts.
        float m_BasePosition;
        float m_BaseTime;
        // Unscaled time at which the last one-shot ends.
        float m_OneShotEnd = float.NegativeInfinity;

        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                if (ReferenceEquals(m_Clip, value)) return;
                m_Clip = value;
                m_BasePosition = 0f;
            }
        }

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }

        public float pitch
        {
            get => m_Pitch;
            set
            {
                if (m_Playing && !m_Paused)
                {
                    // keep the position continuous across a change of speed
                    m_BasePosition = RawPosition(Now);
                    m_BaseTime = Now;
                }
                m_Pitch = value;
            }
        }

        static float Now => Time.unscaledTime;

        /// <summary>
        /// The position here always advances at the pitch's magnitude, so a negative pitch plays
        /// forwards, unlike Unity, which plays the clip backwards at a negative pitch.
        /// </summary>
        float Speed => Math.Abs(m_Pitch);

        float RawPosition(float now) => m_BasePosition + (now - m_BaseTime) * Speed;

        // Ends playback that has run out or whose source was switched off.
        void Refresh()
        {
            if (!isActiveAndEnabled)
            {
                m_Playing = false;
                m_Paused = false;
                m_OneShotEnd = float.NegativeInfinity;
                return;
            }
            if (m_Playing && !m_Paused && !loop)
            {
                if (m_Clip == null || RawPosition(Now) >= m_Clip.length)
                {
                    m_Playing = false;
                    m_BasePosition = 0f;
                }
            }
        }

        public bool isPlaying
        {
            get
            {
                Refresh();
                if (m_Playing && !m_Paused) return true;
                return isActiveAndEnabled && Now < m_OneShotEnd;
            }
        }

        public float time
        {
            get
            {
                Refresh();
                if (m_Clip == null) return 0f;
                float pos = m_Playing && !m_Paused ? RawPosition(Now) : m_BasePosition;
                float len = m_Clip.length;
                if (loop && len > 0f) pos = Mathf.Repeat(pos, len);
                return Math.Min(pos, len);
            }
            set
            {
                Refresh();
                float len = m_Clip != null ? m_Clip.length : 0f;
                m_BasePosition = Mathf.Clamp(value, 0f, len);
                m_BaseTime = Now;
            }
        }

        public int timeSamples
        {
            get => m_Clip != null ? Math.Min((int)(time * m_Clip.frequency), Math.Max(0, m_Clip.samples - 1)) : 0;
            set
            {
                if (m_Clip == null) return;
                time = (float)value / m_Clip.frequency;
            }
        }

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (m_Clip == null) return;
            Refresh();
            if (m_Playing && !m_Paused) m_BasePosition = 0f;
            m_Playing = true;
            m_Paused = false;
            m_BaseTime = Now;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            float speed = Speed;
            if (speed <= 0f)
            {
                m_OneShotEnd = float.PositiveInfinity;
                return;
            }
            m_OneShotEnd = Math.Max(m_OneShotEnd, Now + clip.length / speed);
        }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
            m_BasePosition = 0f;
            m_OneShotEnd = float.NegativeInfinity;
        }

        public void Pause()
        {
            Refresh();
            if (!m_Playing || m_Paused) return;
            m_BasePosition = RawPosition(Now);
            if (loop && m_Clip != null && m_Clip.length > 0f) m_BasePosition = Mathf.Repeat(m_BasePosition, m_Clip.length);
            m_Paused = true;
        }

        public void UnPause()
        {
            if (!m_Playing || !m_Paused) return;
            m_Paused = false;
            m_BaseTime = Now;
        }

        // Nothing is mixed here: the output is silence.
        public void GetOutputData(float[] samples, int channel)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            Array.Clear(samples, 0, samples.Length);
        }
    }
}
