using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Per-bus gain, a soft-knee compressor driven by a clip's measured loudness, a crowd factor for
    /// rapid repeats, and pooled one-shot sources that follow the live bus gain.
    ///
    /// Loudness sums, and many hits of the same sound at once would clip; the crowd factor falls as
    /// the square root of the hit rate once it passes CrowdRate.
    /// </summary>
    public static class AudioMix
    {
        /// <summary>
        /// The knee's centre in dB.
        /// </summary>
        public const float Knee = -16f;
        /// <summary>
        /// Full knee width in dB. The soft region spans Knee ± 3 dB, from -19 to -13 with no lift.
        /// </summary>
        public const float KneeWidth = 6f;
        public const float Ratio = 4f;
        /// <summary>
        /// In weighted hits over the decay window. Each hit adds 2, so steady hits at about 8 per
        /// second hold the count near 8.
        /// </summary>
        public const float CrowdRate = 8f;
        public const float CrowdSeconds = 0.5f;

        public static float Gain(AudioBus bus)
        {
            switch (bus)
            {
                case AudioBus.Ambience: return GameSettings.AmbienceGain;
                case AudioBus.Music: return GameSettings.MusicGain;
                case AudioBus.Voice: return GameSettings.VoiceGain;
                default: return GameSettings.EffectsGain;
            }
        }

        /// <summary>
        /// A zero or negative gain counts as muted for the whole bus.
        /// </summary>
        public static bool Off(AudioBus bus) => Gain(bus) <= 0f;

        /// <summary>
        /// The volume to play a clip of [loudness] at when asked for [volume]: unchanged below the
        /// knee, compressed at Ratio:1 above it, with a quadratic soft knee between. [lift] moves the
        /// knee.
        /// </summary>
        public static float Level(float loudness, float volume, float lift = 0f)
        {
            // Silent volumes and clips with no measurable loudness, such as -∞ from Loudness, pass
            // through unchanged.
            if (volume <= 0f || float.IsNaN(loudness) || float.IsInfinity(loudness)) return volume;
            // The clip's level in dB once scaled. For example, loudness -10 at volume 0.5 gives
            // about -16.02.
            float level = loudness + 20f * Mathf.Log10(volume);
            float foot = Knee + lift;
            float bottom = foot - KneeWidth / 2f;
            if (level <= bottom) return volume;
            // With level -7 and foot -16, the level is above the knee, so the target is -16 + 9/4
            // = -13.75. The volume is scaled by 10^(-6.75/20), about 0.46.
            float target = level < foot + KneeWidth / 2f
                ? level + (1f / Ratio - 1f) * (level - bottom) * (level - bottom) / (2f * KneeWidth)
                : foot + (level - foot) / Ratio;
            return volume * Mathf.Pow(10f, (target - level) / 20f);
        }

        /// <summary>
        /// Loudness in LUFS with ITU-R BS.1770 K-weighting: the channels are averaged to mono, passed
        /// through the high shelf and the high-pass, and the loudest 400ms block (stepped by a quarter
        /// block) is taken. A clip shorter than one block is read whole against the block length.
        /// </summary>
        public static float Loudness(float[] data, int rate, int channels = 1)
        {
            // A zero or negative channel count is treated as mono rather than dividing by zero.
            channels = Mathf.Max(1, channels);
            int frames = data.Length / channels;
            if (frames == 0 || rate <= 0) return float.NegativeInfinity;
            var shelf = KShelf(rate);
            var highPass = KHighPass(rate);
            // The 400 ms block in frames, for example 19200 at 48 kHz. The hop is a quarter of it,
            // 4800.
            int span = Mathf.Max(1, (int)(rate * 0.4f));
            int hop = Mathf.Max(1, span / 4);
            var prefix = new double[frames + 1];
            for (int i = 0; i < frames; i++)
            {
                double mono = 0d;
                for (int c = 0; c < channels; c++) mono += data[i * channels + c];
                mono /= channels;
                double weighted = highPass.Run(shelf.Run(mono));
                // The prefix of squared weighted samples makes each block's energy one
                // subtraction. The factor 2 matches the BS.1770 weighting for a channel pair,
                // since the input is folded to mono first.
                prefix[i + 1] = prefix[i] + 2d * weighted * weighted;
            }
            double mean = 0d;
            if (frames <= span)
            {
                // Dividing by the full span rather than by the frames read makes a short clip
                // quieter in proportion. A 200 ms clip reads about 3 dB lower than its looped
                // level.
                mean = prefix[frames] / span;
            }
            else
            {
                // The last windows overrun the end and are clamped, so their tails count as
                // silence over a full span.
                for (int start = 0; start < frames; start += hop)
                    mean = System.Math.Max(mean, (prefix[System.Math.Min(frames, start + span)] - prefix[start]) / span);
            }
            // -0.691 is the BS.1770 offset. A mean at or below 1e-20 is treated as silence and
            // returns -∞, which Level passes through.
            return mean > 1e-20 ? (float)(-0.691 + 10d * System.Math.Log10(mean)) : float.NegativeInfinity;
        }

        // The BS.1770 K-weighting filters, rederived for the real rate in double precision
        // (f0=1681.974/2π, Q=0.7071752; fc=38.13547/2π, Q=0.5003270).
        private static Biquad KShelf(int fs)
        {
            // The square root of the shelf's linear gain, as in the standard audio-EQ high-shelf
            // form with A = 10^(dB/40).
            double db = System.Math.Pow(10d, 3.99984385397 / 40d);
            double w0 = 2d * System.Math.PI * 1681.974450955533 / fs;
            double cos = System.Math.Cos(w0);
            double a = 2d * System.Math.Sqrt(db) * System.Math.Sin(w0) / (2d * 0.7071752369554193);
            return new Biquad(
                db * ((db + 1d) + (db - 1d) * cos + a), -2d * db * ((db - 1d) + (db + 1d) * cos), db * ((db + 1d) + (db - 1d) * cos - a),
                (db + 1d) - (db - 1d) * cos + a, 2d * ((db - 1d) - (db + 1d) * cos), (db + 1d) - (db - 1d) * cos - a);
        }

        private static Biquad KHighPass(int fs)
        {
            double w0 = 2d * System.Math.PI * 38.13547087602444 / fs;
            double a = System.Math.Sin(w0) / (2d * 0.5003270373238773);
            double cos = System.Math.Cos(w0);
            return new Biquad((1d + cos) / 2d, -(1d + cos), (1d + cos) / 2d, 1d + a, -2d * cos, 1d - a);
        }

        /// <summary>
        /// A transposed direct-form II biquad, normalised by a0, starting from silence.
        /// </summary>
        private sealed class Biquad
        {
            private readonly double b0, b1, b2, a1, a2;
            private double z1, z2;
            public Biquad(double b0, double b1, double b2, double a0, double a1, double a2)
            {
                // Dividing everything by a0 lets Run skip the leading feedback coefficient.
                this.b0 = b0 / a0; this.b1 = b1 / a0; this.b2 = b2 / a0; this.a1 = a1 / a0; this.a2 = a2 / a0;
            }
            public double Run(double x)
            {
                double y = b0 * x + z1;
                z1 = b1 * x - a1 * y + z2;
                z2 = b2 * x - a2 * y;
                return y;
            }
        }

        private static readonly List<Pool> pools = new List<Pool>();
        private static readonly List<Tracked> tracked = new List<Tracked>();
        /// <summary>
        /// Last gain pushed per bus, indexed by the AudioBus value. -1 forces the first Tick to
        /// apply every bus.
        /// </summary>
        private static readonly float[] applied = { -1f, -1f, -1f, -1f };

        /// <summary>
        /// A decaying count of recent hits: each adds two and the count decays over CrowdSeconds.
        /// Up to CrowdRate it reads unity; above it the gain is the square root of CrowdRate over the
        /// count.
        /// </summary>
        public struct Crowd
        {
            private float rate;
            private float at;

            public float Next(float now)
            {
                // The count decays by e^(-Δt/0.5). For example, a count of 8 falls to about 1.08
                // after 1 s of silence. Time running backwards is treated as zero elapsed.
                rate = rate * Mathf.Exp(-Mathf.Max(0f, now - at) / CrowdSeconds) + 2f;
                at = now;
                // With a count of 32 the factor is sqrt(8/32) = 0.5.
                return rate > CrowdRate ? Mathf.Sqrt(CrowdRate / rate) : 1f;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            tracked.Clear();
            for (int i = 0; i < applied.Length; i++) applied[i] = -1f;
            // Pools outlive the reset as objects, but their sources died with the scene. Forget
            // makes the next Play rebuild them.
            foreach (var pool in pools) pool.Forget();
        }

        public static void Track(AudioSource src, AudioBus bus, float volume)
        {
            if (src == null) return;
            // The requested volume is kept unscaled so later gain changes can reapply it from the
            // original.
            src.volume = volume * Gain(bus);
            for (int i = 0; i < tracked.Count; i++)
            {
                if (tracked[i].src == src)
                {
                    // Re-tracking the same source replaces its entry rather than adding a second
                    // one.
                    tracked[i] = new Tracked { src = src, bus = bus, volume = volume };
                    return;
                }
            }
            tracked.Add(new Tracked { src = src, bus = bus, volume = volume });
        }

        public static void Tick()
        {
            bool changed = false;
            // Relies on AudioBus values running 0..3 in step with the applied array's length.
            for (int i = 0; i < applied.Length; i++)
            {
                float gain = Gain((AudioBus)i);
                if (gain == applied[i]) continue;
                applied[i] = gain;
                changed = true;
                foreach (var pool in pools)
                {
                    if ((int)pool.Bus == i) pool.Apply(gain);
                }
            }
            for (int i = tracked.Count - 1; i >= 0; i--)
            {
                var entry = tracked[i];
                // Swap-remove with the last entry. Walking backwards means the moved entry has
                // already been visited.
                if (entry.src == null) { tracked[i] = tracked[tracked.Count - 1]; tracked.RemoveAt(tracked.Count - 1); continue; }
                // Tracked volumes are reset only when some bus gain changed. Any other change to
                // the source's volume stays until then.
                if (changed) entry.src.volume = entry.volume * Gain(entry.bus);
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            var go = new GameObject("Audio mix (persistent)");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                Tick();
                // Runs every frame so a limiter destroyed with a scene comes back.
                MasterLimiter.Ensure();
            }
        }

        private struct Tracked { public AudioSource src; public AudioBus bus; public float volume; }

        /// <summary>
        /// A many-source channel that plays one-shots on its least busy source. Its sources are
        /// created on first play with the bus's current gain and follow the gain as it changes.
        /// </summary>
        public sealed class Pool
        {
            private readonly string name;
            private readonly AudioBus bus;
            private readonly int size;
            private AudioSource[] sources;
            private float[] busyUntil;

            public Pool(string name, AudioBus bus, int size)
            {
                this.name = name;
                this.bus = bus;
                // The size is at least one, so sources[0] always exists once built.
                this.size = Mathf.Max(1, size);
                pools.Add(this);
            }

            public void Play(AudioClip clip, float volume, float pitch = 1f)
            {
                if (clip == null || volume <= 0f) return;
                Ensure();
                // One-shot clips overlap freely; the least-busy source keeps the simultaneous ones
                // their own cursors instead of fighting over the last one.
                float now = Time.unscaledTime;
                int choice = 0;
                // Ties go to the lowest index. All sources start at 0, so the first plays fill the
                // pool in order.
                for (int i = 1; i < size; i++) if (busyUntil[i] < busyUntil[choice]) choice = i;
                var source = sources[choice];
                source.pitch = pitch;
                source.PlayOneShot(clip, volume);
                // The busy time is the clip length over the speed. The pitch is floored at 0.1 so
                // a near-zero pitch can't make it explode, and Max keeps a longer earlier clip's
                // end.
                busyUntil[choice] = Mathf.Max(busyUntil[choice], now + clip.length / Mathf.Max(0.1f, Mathf.Abs(pitch)));
            }

            private void Ensure()
            {
                // Only the first source is checked. Every source lives on one GameObject, so
                // destroying it nulls them all together.
                if (sources != null && sources[0] != null) return;
                var go = new GameObject($"{name} (persistent)");
                Object.DontDestroyOnLoad(go);
                sources = new AudioSource[size];
                busyUntil = new float[size];
                float gain = AudioMix.Gain(bus);
                for (int i = 0; i < size; i++)
                {
                    var source = go.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.spatialBlend = 0f;
                    source.volume = gain;
                    sources[i] = source;
                }
            }

            internal void Apply(float gain)
            {
                if (sources == null) return;
                foreach (var source in sources) if (source != null) source.volume = gain;
            }

            internal AudioBus Bus { get { return bus; } }
            internal void Forget() { sources = null; busyUntil = null; }
        }
    }
}
