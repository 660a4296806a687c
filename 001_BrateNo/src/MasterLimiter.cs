/*
 * Adds two-stage gain control on the audio listener. Ensure, polled from the main thread, finds an
 * AudioListener and attaches this component, whose OnAudioFilterRead runs on the audio thread and
 * passes each buffer first through Rider and then through Peak, both editing samples in place.
 * Each stage keeps filter and envelope state between buffers and rebuilds it when the sample rate
 * written from AudioSettings changes; Peak also rebuilds when the channel count changes. Rider
 * lowers gain from a smoothed loudness estimate, and Peak delays the stream by a short lookahead
 * so its gain can fall before a peak reaches the output.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Keeps the master bus under control on the AudioListener.
    ///
    /// <para>The rider measures K-weighted power over a short smoothed window and turns it into a
    /// gain reduction with a soft-knee 2:1 curve above -18 dB, with a fast attack and a slow
    /// release. Below the knee the signal passes untouched.</para>
    ///
    /// <para>After it, a lookahead peak limiter holds the samples under the absolute threshold.</para>
    /// </summary>
    public class MasterLimiter : MonoBehaviour
    {
        private readonly Rider rider = new Rider();
        /// <summary>
        /// Runs after the rider in OnAudioFilterRead, so it limits peaks that remain after the
        /// rider's gain.
        /// </summary>
        private readonly Peak peak = new Peak();

        public sealed class Rider
        {
            public const float Threshold = -18f;
            /// <summary>
            /// The knee spans Threshold ± 3 dB, from -21 to -15 dB.
            /// </summary>
            public const float KneeWidth = 6f;
            public const float Ratio = 2f;
            public const float AttackSeconds = 0.25f;
            public const float ReleaseSeconds = 1.5f;
            public const float WindowSeconds = 0.4f;

            /// <summary>
            /// Four filter states per channel are kept in z: two for the shelf and two for the
            /// high-pass.
            /// </summary>
            private const int MaxChannels = 8;

            private const double PreFilterHz = 1681.974450955533;
            private const double PreFilterQ = 0.7071752369554193;
            private const double HighPassHz = 38.13547087602444;
            private const double HighPassQ = 0.5003270373253953;

            // set from the main thread, read on the audio thread
            public volatile int Rate = 48000;

            // K-weighting pre-filter (high shelf, then high-pass), normalized to a0, per channel
            // transposed direct form II
            private readonly double[] z = new double[MaxChannels * 4];

            /// <summary>
            /// The rate the coefficients were built for; Process compares it with Rate at the start
            /// of each buffer.
            /// </summary>
            private int rate;
            private double sb0, sb1, sb2, sa1, sa2, hb0, hb1, hb2, ha1, ha2;
            private double power, smooth, attack, release;
            private float gainDb;

            /// <summary>
            /// Positive dB of reduction; a gainDb of -3 reads as 3.
            /// </summary>
            public float Cut => -gainDb;

            private void Reset(int newRate)
            {
                // Clamping to at least 8000 keeps the coefficient and time-constant math away from
                // zero rates.
                rate = Mathf.Max(8000, newRate);
                const double dBGain = 3.99984385397;
                // A high-shelf biquad; every coefficient is divided by the a0 term (sum) so the
                // per-sample loop needs no division.
                double A = System.Math.Pow(10.0, dBGain / 40.0);
                double w0 = PreFilterHz * 2.0 * System.Math.PI / rate;
                double cos = System.Math.Cos(w0);
                double alpha = System.Math.Sin(w0) / (2.0 * PreFilterQ);
                double beta = 2.0 * System.Math.Sqrt(A) * alpha;
                double sum = A + 1.0 - (A - 1.0) * cos + beta;
                sb0 = A * (A + 1.0 + (A - 1.0) * cos + beta) / sum;
                sb1 = -2.0 * A * (A - 1.0 + (A + 1.0) * cos) / sum;
                sb2 = A * (A + 1.0 + (A - 1.0) * cos - beta) / sum;
                sa1 = 2.0 * (A - 1.0 - (A + 1.0) * cos) / sum;
                sa2 = (A + 1.0 - (A - 1.0) * cos - beta) / sum;
                // high-pass
                w0 = HighPassHz * 2.0 * System.Math.PI / rate;
                cos = System.Math.Cos(w0);
                double a = System.Math.Sin(w0) / (2.0 * HighPassQ);
                sum = 1.0 + a;
                hb0 = (1.0 + cos) / 2.0 / sum;
                hb1 = -(1.0 + cos) / sum;
                hb2 = (1.0 + cos) / 2.0 / sum;
                ha1 = -2.0 * cos / sum;
                ha2 = (1.0 - a) / sum;
                // Filter state from the old coefficients would not match the new ones, so it is
                // cleared.
                System.Array.Clear(z, 0, z.Length);
                // One-pole coefficients 1 - exp(-1 / (rate * T)); at 48000 Hz the attack gives
                // about 8.3e-5 per sample, and the power smoothing uses half the window as its
                // time constant.
                smooth = 1.0 - System.Math.Exp(-1.0 / (rate * WindowSeconds * 0.5));
                attack = 1.0 - System.Math.Exp(-1.0 / (rate * AttackSeconds));
                release = 1.0 - System.Math.Exp(-1.0 / (rate * ReleaseSeconds));
                power = 0.0;
                gainDb = 0f;
            }

            public void Process(float[] data, int channels)
            {
                // Unsupported channel counts pass through this stage untouched.
                if (channels < 1 || channels > MaxChannels) return;
                if (Rate != rate) Reset(Rate);
                // Samples of a trailing partial frame are left as they are.
                int frames = data.Length / channels;
                for (int i = 0, j = 0; i < frames; i++, j += channels)
                {
                    double sum = 0.0;
                    for (int c = 0; c < channels; c++)
                    {
                        int w = c * 4;
                        double x = data[j + c];
                        // The shelf in transposed direct form II, feeding the high-pass on the
                        // next line.
                        double pre = sb0 * x + z[w]; z[w] = sb1 * x - sa1 * pre + z[w + 1]; z[w + 1] = sb2 * x - sa2 * pre;
                        double filtered = hb0 * pre + z[w + 2]; z[w + 2] = hb1 * pre - ha1 * filtered + z[w + 3]; z[w + 3] = hb2 * pre - ha2 * filtered;
                        // Sums the squared filtered samples of all channels into one power value
                        // for this frame.
                        sum += filtered * filtered;
                    }
                    if (channels == 1) sum *= 2.0; // mono master: account for the missing second ear

                    power += (sum - power) * smooth;
                    float target = Reduction(power);
                    // A target below the current gain means more cut, which uses the faster
                    // attack; less cut uses the release.
                    gainDb += (float)((target - gainDb) * (target < gainDb ? attack : release));
                    if (gainDb >= -0.01f) continue; // buffer-exact unity
                    // Converts dB to a linear factor: -6 dB gives about 0.501.
                    float gain = Mathf.Pow(10f, gainDb / 20f);
                    for (int c = 0; c < channels; c++) data[j + c] *= gain;
                }
            }

            private static float Reduction(double p)
            {
                // Near silence gives no cut and keeps Log10 away from zero.
                if (p <= 1e-12) return 0f;
                // Power in dB plus a fixed offset: p = 0.01 gives -20.691.
                float crest = (float)(-0.691 + 10.0 * System.Math.Log10(p));
                float knee = Threshold - KneeWidth / 2f;
                // Below -21 dB no cut is applied.
                if (crest <= knee) return 0f;
                if (crest < Threshold + KneeWidth / 2f)
                {
                    float x = crest - knee;
                    // The quadratic knee joins both sides: at -18 dB x = 3 and the cut is 0.375
                    // dB; at -15 dB x = 6 gives 1.5 dB, equal to the straight line there.
                    return -(1f - 1f / Ratio) * x * x / (2f * KneeWidth);
                }
                // Above the knee half the excess is cut: -10 dB gives -4 dB.
                return -(1f - 1f / Ratio) * (crest - Threshold);
            }
        }

        /// <summary>
        /// Lookahead peak limiter: the gain reaches its floor within the window before a peak
        /// (monotonic deque for the window minimum), recovers with the release, and is smoothed by
        /// a sliding mean over the window. Below the threshold the signal is only delayed.
        /// </summary>
        public sealed class Peak
        {
            private const int MaxLook = 512;
            private const int MaxChannels = 8;
            private const float LookSeconds = 0.002f;
            private const float ReleaseSeconds = 0.15f;

            // set from the main thread, read on the audio thread
            public volatile int Rate = 48000;

            /// <summary>
            /// window is the lookahead in frames plus one; cap adds one more slot so the deque's
            /// ring buffer never wraps onto its own head.
            /// </summary>
            private int rate, channels, window, cap;
            private float release, hold;
            /// <summary>
            /// A ring of one frame per window slot, sized for the largest window at up to eight
            /// channels.
            /// </summary>
            private readonly float[] delay = new float[(MaxLook + 1) * MaxChannels];
            private double sum;
            /// <summary>
            /// The last window held gains, averaged by the running sum.
            /// </summary>
            private readonly float[] held = new float[MaxLook + 1];
            private long frame;
            private readonly float[] minGain = new float[MaxLook + 2];
            private readonly long[] minFrame = new long[MaxLook + 2];
            private int head, count;

            private void Reset(int newRate, int newChannels)
            {
                rate = newRate;
                channels = newChannels;
                // At 48000 Hz, 0.002 s is 96 frames, so window is 97 and cap 98.
                window = Mathf.Clamp(Mathf.RoundToInt(rate * LookSeconds), 1, MaxLook) + 1;
                cap = window + 1;
                release = 1f - Mathf.Exp(-1f / (Mathf.Max(8000, rate) * ReleaseSeconds));
                System.Array.Clear(delay, 0, delay.Length);
                for (int i = 0; i < window; i++) held[i] = 1f; // no phantom burst in the priming window
                sum = window; // the sliding mean starts at unity
                hold = 1f; frame = 0L; head = count = 0;
            }

            public void Process(float[] data, int channels)
            {
                if (channels < 1 || channels > MaxChannels) return;
                // A channel change also rebuilds, since delay slots are laid out per channel.
                if (Rate != rate || channels != this.channels) Reset(Rate, channels);
                int frames = data.Length / channels;
                for (int i = 0, j = 0; i < frames; i++, j += channels)
                {
                    float peak = 0f;
                    for (int c = 0; c < channels; c++)
                    {
                        float s = data[j + c];
                        float a = s < 0f ? -s : s;
                        if (a > peak) peak = a;
                    }
                    // The gain that would bring this frame's peak down to Threshold: a peak of 1.6
                    // needs 0.5; peaks at or below Threshold need 1.
                    float floor = peak > Threshold ? Threshold / peak : 1f;
                    while (count > 0 && minGain[(head + count - 1) % cap] >= floor) count--;
                    int tail = (head + count) % cap;
                    minGain[tail] = floor; minFrame[tail] = frame; count++;
                    // The front entry drops out once it is window frames old; at most one leaves
                    // per frame because one enters per frame.
                    if (minFrame[head] <= frame - window) { head = (head + 1) % cap; count--; }

                    // The front of the deque always holds the smallest floor within the window.
                    float want = minGain[head];
                    // The held gain drops at once to a lower floor and recovers toward a higher
                    // one with the release.
                    hold = want < hold ? want : hold + (want - hold) * release;
                    // sliding mean of the held gain over the window, smoothing the gain corner
                    int old = (int)(frame % window);
                    // Replaces the oldest held gain in the running sum; a double keeps rounding
                    // drift small over long runs.
                    sum += hold - held[old];
                    held[old] = hold;
                    float gain = (float)(sum / window);
                    // Rounding in the running sum can push the mean slightly above 1, so it is
                    // capped.
                    if (gain > 1f) gain = 1f;
                    // The read slot is the one written window - 1 frames ago; with window 97 the
                    // output lags the input by 96 frames, 2 ms at 48000 Hz.
                    int slot = old * channels, read = (int)((frame + 1) % window) * channels;
                    // Writing before reading is fine because window is at least 2, so slot and
                    // read differ.
                    for (int c = 0; c < channels; c++) delay[slot + c] = data[j + c];
                    for (int c = 0; c < channels; c++) data[j + c] = delay[read + c] * gain;
                    frame++;
                }
            }
        }

        public static void Ensure()
        {
            if (listener != null && listener.isActiveAndEnabled) return;
            // look for a listener at most twice a second and attach the limiter to it
            if (!Application.isPlaying || Time.unscaledTime < nextLook) return;
            // Searches at most twice a second while no active listener is known.
            nextLook = Time.unscaledTime + 0.5f;
            listener = Object.FindAnyObjectByType<AudioListener>();
            // TryGetComponent keeps a listener from getting a second limiter.
            if (listener != null && !listener.TryGetComponent<MasterLimiter>(out _)) listener.gameObject.AddComponent<MasterLimiter>();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { listener = null; nextLook = 0f; }

        private static AudioListener listener;
        private static float nextLook;

        /// <summary>
        /// A linear sample amplitude, about -1.9 dBFS.
        /// </summary>
        public const float Threshold = 0.8f;

        private void Awake()
        {
            // Sets the rates at once, since the event fires only when the audio configuration
            // changes.
            OnAudioChanged(false);
            AudioSettings.OnAudioConfigurationChanged += OnAudioChanged;
        }

        private void OnDestroy() => AudioSettings.OnAudioConfigurationChanged -= OnAudioChanged;

        /// <summary>
        /// Runs on the main thread; the volatile Rate fields carry the value to the audio thread,
        /// which rebuilds its state in Process.
        /// </summary>
        private void OnAudioChanged(bool deviceWasChanged) => rider.Rate = peak.Rate = AudioSettings.outputSampleRate;

        private void OnAudioFilterRead(float[] data, int channels)
        {
            rider.Process(data, channels);
            peak.Process(data, channels);
        }
    }
}
