/*
 * Synthesises every sound effect in code as a mono 22050 Hz clip, caches it per SfxId, and plays
 * it in one of three ways: as a pooled 2D voice, as a throwaway 3D source, or as a looping 3D
 * source the caller drives. All three entry points get their audio from Clip. Clip prefers an
 * Override entry, then the cache; otherwise it renders through Synthesise, trims the result with
 * Master and records its loudness, which Level later uses for balancing. Synthesise switches on
 * the id and hands unmatched ids to the group methods in turn, each of which returns null for ids
 * it does not build; if none matches, it falls back to a silent clip. Every render calls a Sample
 * delegate once per sample in time order, so the lambdas can keep filter and phase state between
 * calls. The static caches are cleared at subsystem registration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Programmatic sound effects. Every effect is synthesised on first use (or through
    /// <see cref="Prewarm"/>) and kept as an in-memory AudioClip: soft pops, a whoosh, a slash, monster
    /// roars, wingbeats, coin jingles. Effects play through a shared pool of voices or as one-shot 3D
    /// sources. A <see cref="SfxId"/> with an entry in <see cref="Override"/> plays that clip instead.
    /// </summary>
    public static class Sfx
    {
        /// <summary>
        /// Sample rate used both to create clips and by the phase accumulators that add f / Rate
        /// per sample. A voice's pitch comes out right only while both uses share this value. At
        /// this rate, 0.5 s is 11025 samples.
        /// </summary>
        private const int Rate = 22050;
        /// <summary>
        /// Number of voices given to the shared effects pool that Play sends its clips through.
        /// </summary>
        private const int Voices = 48;
        /// <summary>
        /// 2π as a float. The synths keep phase in cycles and multiply by Tau only inside Sin.
        /// </summary>
        private const float Tau = 6.2831855f;

        /// <summary>
        /// One sample function. t is seconds since the clip start; noise is the renderer's smoothed
        /// white noise for that sample, and its brightness is set by the smoothing argument of
        /// MakeFiltered or MakeLoop.
        /// </summary>
        private delegate float Sample(float t, float noise);

        /// <summary>
        /// Plays an effect as a non-spatial voice from the shared pool. pitch is the base pitch
        /// ratio and pitchJitter the largest random fractional deviation from it.
        /// </summary>
        public static void Play(SfxId id, float volume = 1f, float pitch = 1f, float pitchJitter = 0.06f)
        {
            // A muted bus or a zero request returns before the repeat gate below, so a muted call
            // never records a time that would block a later audible call.
            if (GameSettings.EffectsVolume <= 0f || volume <= 0f) return;
            // Skip a repeat of the same effect within 45 ms so triggers landing together don't double up.
            var now = Time.unscaledTime;
            // Example: a call at 10.000 s records that time; another call for the same id at
            // 10.030 s returns here, while one at 10.050 s plays. Unscaled time keeps the gate
            // working while game time is paused or slowed.
            if (lastPlayed.TryGetValue(id, out var prev) && now - prev < 0.045f) return;
            // Only calls that pass the gate update the timestamp. A stream of calls every 30 ms
            // therefore plays every other one (0, 60, 120 ms) rather than being silenced
            // indefinitely.
            lastPlayed[id] = now;
            // On an id's first use this renders and measures the whole clip during this call.
            var clip = Clip(id);
            // The level is the loudness-balanced volume times a factor from this id's crowd entry
            // at the current time. With the default jitter of 0.06, the pitch is scaled by a
            // random factor between 0.94 and 1.06.
            effects.Play(clip, Level(id, clip, volume) * crowds[(int)id].Next(now), pitch * UnityEngine.Random.Range(1f - pitchJitter, 1f + pitchJitter));
        }

        /// <summary>Playback level for a clip, balanced against its measured loudness.</summary>
        private static float Level(SfxId id, AudioClip clip, float volume)
            => !loudness.TryGetValue(clip, out var db) ? volume : AudioMix.Level(db, volume, LiftDb(id));

        /// <summary>Extra level in dB for effects that need to stand out.</summary>
        private static float LiftDb(SfxId id)
            => id == SfxId.Hurt ? 3f : id == SfxId.DragonLock ? 4f : id == SfxId.LevelUp ? 2f : 0f;

        /// <summary>One-shot 3D sound at <paramref name="position"/>. The returned source
        /// lets callers keep modulating it (pitch, volume) while it plays.</summary>
        public static AudioSource PlayAt(SfxId id, Vector3 position, float volume = 1f, float maxDistance = 120f, float pitch = 1f, float minDistance = 6f)
        {
            // Same mute check as Play, but PlayAt has no repeat gate. When muted it returns null,
            // so callers must handle a null source.
            if (GameSettings.EffectsVolume <= 0f || volume <= 0f) return null;
            var clip = Clip(id);
            // Each call creates its own GameObject, named after the id, which is destroyed below
            // once the clip has finished.
            var host = new GameObject("Sfx " + id);
            // When World.Root exists, the host becomes its child with its world position kept;
            // otherwise it stays at the scene root.
            if (World.Root != null) host.transform.SetParent(World.Root, true);
            host.transform.position = position;
            var src = host.AddComponent<AudioSource>();
            src.clip = clip;
            // Fully 3D, so pan and level come from the listener's position relative to the host.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minDistance;
            // The maximum is kept at least one unit past minDistance: minDistance 6 with
            // maxDistance 3 becomes 7. Linear rolloff reaches silence at this distance.
            src.maxDistance = Mathf.Max(maxDistance, minDistance + 1f);
            // Doppler is off, so moving sources or a moving listener never bend the synthesised
            // pitch.
            src.dopplerLevel = 0f;
            src.pitch = pitch;
            // Registers the source with AudioMix on the effects bus at its balanced level, instead
            // of setting the volume directly here.
            AudioMix.Track(src, AudioBus.Effects, Level(id, clip, volume));
            // Farther sources sound duller.
            var cam = Camera.main;
            // Without a main camera no filter is added, and the sound plays unfiltered at any
            // distance.
            if (cam != null)
            {
                // The cutoff is chosen once at spawn and is not updated as the camera or host
                // moves. Example: 60 units away with maxDistance 120 gives t = 0.5, t² = 0.25, and
                // a cutoff of 16000 − 0.25 × 15550 = 12112.5 Hz; at or beyond maxDistance it is
                // 450 Hz.
                float t = Mathf.Clamp01(Vector3.Distance(cam.transform.position, position) / src.maxDistance);
                host.AddComponent<AudioLowPassFilter>().cutoffFrequency = Mathf.Lerp(16000f, 450f, t * t);
            }
            src.Play();
            // Lifetime is the clip length divided by the playback speed, plus 0.3 s of slack. A
            // 0.5 s clip at pitch 2 lives 0.55 s. A pitch of 0 is treated as 0.1, giving ten times
            // the clip length plus 0.3 s.
            UnityEngine.Object.Destroy(host, clip.length / Mathf.Max(0.1f, Mathf.Abs(pitch)) + 0.3f);
            return src;
        }

        /// <summary>
        /// Builds a looping 3D source under parent but leaves it silent and stopped. The caller
        /// sets its volume, calls Play, and can pass it to Muffle together with the low-pass filter
        /// added on the same GameObject.
        /// </summary>
        public static AudioSource Loop(SfxId id, Transform parent, float maxDistance, float minDistance)
        {
            var go = new GameObject("Sfx loop " + id);
            // false keeps the zero local position, so the source sits exactly at the parent's
            // origin and moves with it.
            go.transform.SetParent(parent, false);
            var src = go.AddComponent<AudioSource>();
            // Unlike PlayAt, this neither checks the effects volume nor registers the source with
            // AudioMix.
            src.clip = Clip(id);
            src.loop = true;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minDistance;
            src.maxDistance = Mathf.Max(maxDistance, minDistance + 1f);
            src.dopplerLevel = 0f;
            // Starts at zero volume, so nothing is heard until the caller raises it.
            src.volume = 0f;
            // Starts fully open at 16 kHz; only Muffle lowers it with distance.
            go.AddComponent<AudioLowPassFilter>().cutoffFrequency = 16000f;
            return src;
        }

        /// <summary>Roll off high frequencies on a tracked loop based on the listener’s current distance.</summary>
        public static void Muffle(AudioSource src, AudioLowPassFilter lp)
        {
            var cam = Camera.main;
            // Any missing piece makes the call do nothing, leaving the previous cutoff in place.
            if (src == null || lp == null || cam == null) return;
            // Same curve as PlayAt: distance over src.maxDistance, clamped, squared, and lerped
            // from 16000 to 450 Hz. Halfway out gives about 12 kHz; at or beyond maxDistance, 450
            // Hz. Call it repeatedly to follow movement.
            float t = Mathf.Clamp01(Vector3.Distance(cam.transform.position, src.transform.position) / src.maxDistance);
            lp.cutoffFrequency = Mathf.Lerp(16000f, 450f, t * t);
        }

        // ------------------------------------------------------------------ clips

        public static AudioClip ClipFor(SfxId id) => Clip(id);

        /// <summary>Clips bound to SfxIds; an entry replaces the synthesised clip.</summary>
        public static readonly Dictionary<SfxId, AudioClip> Override = new Dictionary<SfxId, AudioClip>();
        /// <summary>
        /// Rendered clips per id. Clip treats a null or destroyed entry as missing and renders it
        /// again.
        /// </summary>
        private static readonly Dictionary<SfxId, AudioClip> clips = new Dictionary<SfxId, AudioClip>();
        /// <summary>
        /// Last unscaled time each id passed Play's repeat gate.
        /// </summary>
        private static readonly Dictionary<SfxId, float> lastPlayed = new Dictionary<SfxId, float>();
        /// <summary>
        /// Loudness measured by Master for each synthesised clip. Override clips never get an
        /// entry, so Level returns their requested volume unbalanced.
        /// </summary>
        private static readonly Dictionary<AudioClip, float> loudness = new Dictionary<AudioClip, float>();
        /// <summary>
        /// One pool on the effects bus, created with the class and shared by every Play call.
        /// </summary>
        private static readonly AudioMix.Pool effects = new AudioMix.Pool("Sfx", AudioBus.Effects, Voices);
        /// <summary>
        /// One crowd entry per SfxId value. Play indexes it by (int)id, which stays in range only
        /// while the enum's values run from zero without gaps.
        /// </summary>
        private static readonly AudioMix.Crowd[] crowds = new AudioMix.Crowd[Enum.GetValues(typeof(SfxId)).Length];

        /// <summary>
        /// Runs at subsystem registration, so the caches start empty even when play sessions reuse
        /// the same domain. Override and the effects pool are not cleared here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            clips.Clear();
            lastPlayed.Clear();
            loudness.Clear();
            // Array.Clear returns every crowd entry to its type's default value.
            Array.Clear(crowds, 0, crowds.Length);
        }

        /// <summary>Sum of sixteen harmonics with a bump around the sixth, soft-clipped.</summary>
        private static float Wingbeat(float phase)
        {
            float v = 0f;
            for (int n = 1; n <= 16; n++)
            {
                // Weight is 1 plus a Gaussian bump of 1.6 centred on harmonic 6. So n = 6 gets
                // 2.6, n = 4 or 8 about 2.1, and n = 1 barely above 1.
                float weight = 1f + 1.6f * Mathf.Exp(-Mathf.Pow((n - 6f) / 2.2f, 2f));
                // phase is in cycles. The fundamental is cut to 0.4, and every harmonic also falls
                // as n^−1.15, so the bump sits on a downward slope.
                v += Mathf.Sin(phase * n * Tau) * weight * (n == 1 ? 0.4f : 1f) / Mathf.Pow(n, 1.15f);
            }
            // Tanh soft-clips the scaled sum into (−1, 1), rounding the sharp peaks the summed
            // harmonics produce.
            return (float)Math.Tanh(v * 0.7f);
        }

        /// <summary>
        /// Builds the four pickup pings and returns null for any other id, which lets Synthesise's
        /// default branch try the next group.
        /// </summary>
        private static AudioClip SynthesisePickupPing(SfxId id, System.Random rng)
        {
            switch (id)
            {
                // The second note starts 0.2 s in; PickupNote returns 0 for negative time, so it
                // stays silent until then.
                case SfxId.HeartPing:
                    // Two-note chime, down a major third: 659 → 523 Hz.
                    return MakeFiltered("HeartPing", 0.5f, rng, 0.3f,
                        (t, n) => PickupNote(t, 659f, n) + 0.7f * PickupNote(t - 0.2f, 523f, n));
                case SfxId.MagnetPing:
                {
                    // Phase accumulator captured by the lambda. Because MakeFiltered calls it once
                    // per sample in order, adding f / Rate each step integrates the changing
                    // frequency without jumps.
                    float ph = 0f;
                    return MakeFiltered("MagnetPing", 0.32f, rng, 0.7f, (t, n) => {
                        // Rising sweep 330 → 990 Hz with a light square edge and a noise blip per tick.
                        float s = t / 0.32f;
                        // The sweep follows s², staying low early and rising fast at the end.
                        // Halfway through, s = 0.5 gives 330 + 660 × 0.25 = 495 Hz, before the ±5%
                        // wobble at 38 Hz.
                        float f = Mathf.Lerp(330f, 990f, s * s) * (1f + 0.05f * Mathf.Sin(t * 38f * Tau));
                        ph += f / Rate;
                        float tri = Mathf.Sin(ph * Tau) + 0.18f * Square(ph * 2f);
                        float beep = 0.65f + 0.35f * Mathf.Sin(t * 38f * Tau);
                        // t × 120 picks a 1/120 s step, and the step index is multiplied by a
                        // fixed constant. Only steps whose product has its top three bits clear
                        // get a noise blip, giving a fixed irregular tick pattern.
                        float tick = ((uint)(t * 120f) * 2654435761u >> 29) == 0 ? n * 0.7f : 0f;
                        // 15 ms fade-in, plus a release that ProcAnim.SmoothRange shapes over the
                        // last 40% of the sweep.
                        return (tri * beep + tick) * Mathf.Clamp01(t / 0.015f) * (1f - ProcAnim.SmoothRange(0.6f, 1f, s));
                    });
                }
                case SfxId.CoinPing:
                {
                    // Two-step coin chime: bell partials plus a square edge.
                    float[] ratio = { 1f, 2.76f, 5.4f };
                    // Each bell partial decays faster than the one before (decay × 1, 2.5, 4) and
                    // is quieter (÷ 1, 2.2, 3.4). A non-positive s returns 0, so the later note
                    // stays silent until its start.
                    float Beep(float s, float f, float decay)
                    {
                        if (s <= 0f) return 0f;
                        float v = 0f;
                        for (int i = 0; i < ratio.Length; i++)
                            v += Mathf.Sin(s * f * ratio[i] * Tau) * Mathf.Exp(-s * decay * (1f + i * 1.5f)) / (1f + i * 1.2f);
                        // The square edge decays twice as fast as the base rate and is shaped by
                        // the shared 2 ms attack.
                        return (v + 0.25f * Square(s * f) * Mathf.Exp(-s * decay * 2f)) * Mathf.Clamp01(s / 0.002f);
                    }
                    return Make("CoinPing", 0.42f, rng, (t, n) => {
                        float tick = 0.85f + 0.15f * Mathf.Sin(t * 26f * Tau);
                        // The first note, 1175 Hz, dies fast (decay 30). The second, 70 ms later
                        // at 1568 Hz, rings longer (decay 7) under a 26 Hz tremolo. A 10 ms noise
                        // click marks the start.
                        return 0.6f * Beep(t, 1175f, 30f) + Beep(t - 0.07f, 1568f, 7f) * tick
                            + n * 0.3f * Env(t, 0f, 0.01f);
                    });
                }
                case SfxId.NukePing:
                    // Three sine partials with a 3 ms fade-in and a 6 ms fade-out ending at 0.09
                    // s. The clip is 0.1 s long, so (0.09 − t) goes negative and is clamped to 0
                    // for the final 10 ms.
                    return Make("NukePing", 0.1f, rng, (t, n) =>
                        (Mathf.Sin(t * 1480f * Tau) + 0.3f * Mathf.Sin(t * 4440f * Tau) + 0.45f * Mathf.Sin(t * 740f * Tau))
                        * Mathf.Clamp01(t / 0.003f) * Mathf.Clamp01((0.09f - t) / 0.006f));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds the two sliding loops and returns null for any other id.
        /// </summary>
        private static AudioClip SynthesiseSlide(SfxId id, System.Random rng)
        {
            switch (id)
            {
                case SfxId.SlideWind:
                {
                    // A private generator with a fixed seed supplies its own white noise, separate
                    // from the renderer's noise argument, so the filter chain below always hears
                    // the same sequence.
                    var gust = new System.Random(7717);
                    float lp = 0f, bp = 0f, bp2 = 0f;
                    return MakeLoop("SlideWind", 4f, 0.6f, rng, 0.08f, (t, n) => {
                        float white = (float)(gust.NextDouble() * 2 - 1);
                        // lp, with coefficient 0.04, is a dark low-passed rumble. bp and bp2 are
                        // two cascaded one-pole filters at 0.3, and their difference keeps a
                        // middle band.
                        lp += (white - lp) * 0.04f;
                        bp += (white - bp) * 0.3f;
                        bp2 += (bp - bp2) * 0.3f;
                        // The phase repeats every 4 s, the loop length. The swell and band sweep
                        // in the tail past 4 s, which MakeLoop crossfades into the start,
                        // therefore match the start.
                        float phase = Mathf.Repeat(t, 4f) / 4f * Tau;
                        // The swell stays between 0.7 − 0.18 − 0.12 = 0.4 and 0.7 + 0.18 + 0.12 =
                        // 1.0.
                        float swell = 0.7f + 0.18f * Mathf.Sin(phase) + 0.12f * Mathf.Sin(phase * 3f + 2f);
                        float band = (bp - bp2) * (0.5f + 0.5f * Mathf.Sin(phase * 2f + 0.5f));
                        return (n * 3f + lp * 2f + band * 1.4f) * swell;
                    });
                }
                case SfxId.SlideScrape:
                {
                    var grit = new System.Random(4421);
                    float hp = 0f, tick = 0f;
                    return MakeLoop("SlideScrape", 2.5f, 0.3f, rng, 0.35f, (t, n) => {
                        float white = (float)(grit.NextDouble() * 2 - 1);
                        // hp follows white with coefficient 0.5, so white − hp keeps only the high
                        // end as grit.
                        hp += (white - hp) * 0.5f;
                        // With probability 0.0012 per sample, on average about 26 times a second
                        // at 22050 Hz, a new scrape tick starts at a random level between 0.4 and
                        // 1.0.
                        if (grit.NextDouble() < 0.0012)
                            tick = (float)(grit.NextDouble() * 0.6 + 0.4);
                        // Multiplying by 0.992 each sample halves the tick in about 86 samples,
                        // roughly 4 ms.
                        tick *= 0.992f;
                        float phase = Mathf.Repeat(t, 2.5f) / 2.5f * Tau;
                        // The 2.5 s phase matches the loop length. grind moves between 0.5 and 1.0
                        // as the product of two sines at 5 and 2 cycles per loop.
                        float grind = 0.75f + 0.25f * Mathf.Sin(phase * 5f) * Mathf.Sin(phase * 2f + 1f);
                        return (n * 1.2f + (white - hp) * 0.5f) * grind + white * tick * 1.5f;
                    });
                }
                default:
                    return null;
            }
        }

        /// <summary>Balloon inflate puffs and the release zip.</summary>
        private static AudioClip SynthesiseBalloon(SfxId id, System.Random rng)
        {
            switch (id)
            {
                case SfxId.BalloonFill:
                    return MakeFiltered("BalloonFill", 0.48f, rng, 0.45f, (t, n) => {
                        float breath = 0f;
                        // Three puffs start at 0, 0.15 and 0.3 s, and each lasts 0.14 s. Outside
                        // its own window a puff adds nothing.
                        for (int s = 0; s < 3; s++)
                        {
                            float ts = t - s * 0.15f, p = ts / 0.14f;
                            if (p < 0f || p > 1f) continue;
                            // Half-sine envelope across each puff's 0.14 s.
                            float env = Mathf.Sin(p * Mathf.PI);
                            // Base frequencies are 360, 530 and 700 Hz for puffs 0, 1 and 2.
                            float f = 360f + 170f * s;
                            // The phase f·ts + 0.225·f·ts·p integrates a pitch that rises linearly
                            // from f to 1.45f across the puff; the first puff glides from 360 to
                            // 522 Hz.
                            float i = f * ts + (f * 1.45f - f) * 0.5f * ts * p;
                            // Each puff mixes the glide and a square edge at levels 0.55, 0.45 and
                            // 0.35, breath noise under the same envelope, and a 110 Hz knock
                            // decaying from its onset.
                            breath += (Mathf.Sin(i * Tau) + 0.2f * Square(i))
                                * env * (0.55f - 0.1f * s)
                                + n * env * 0.9f
                                + Mathf.Sin(ts * 110f * Tau) * Mathf.Exp(-ts * 40f) * 0.6f;
                        }
                        return breath;
                    });
                case SfxId.BalloonZip:
                {
                    float ph = 0f;
                    return MakeFiltered("BalloonZip", 1f, rng, 0.35f, (t, n) => {
                        // p equals t because the clip is exactly 1 s long. The pitch rises from
                        // 170 to 330 Hz with two slow wobbles.
                        float p = t / 1f;
                        float f = Mathf.Lerp(170f, 330f, p) * (1f + 0.06f * Mathf.Sin(t * 37f) + 0.04f * Mathf.Sin(t * 91f));
                        ph += f / Rate;
                        // Tanh of a sawtooth scaled by 1.8 rounds its corners toward a softer,
                        // squarer wave.
                        float saw = (float)Math.Tanh((Mathf.Repeat(ph, 1f) * 2f - 1f) * 1.8f);
                        float coarse = 0.55f + 0.45f * Mathf.Sin(t * Mathf.Lerp(28f, 44f, p) * Tau);
                        // 20 ms attack, plus a release over the final quarter shaped by
                        // ProcAnim.SmoothRange.
                        float env = Mathf.Clamp01(t / 0.02f) * (1f - ProcAnim.SmoothRange(0.75f, 1f, p));
                        return (saw * 0.7f * coarse + n * 0.5f) * env;
                    });
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Renders and caches each listed clip now, through the same path as Play, so the synthesis
        /// and loudness pass happen here rather than at first use. Ids with an override are not
        /// rendered, and repeated ids cost nothing after the first.
        /// </summary>
        public static void Prewarm(params SfxId[] ids)
        {
            foreach (var id in ids) Clip(id);
        }

        /// <summary>Card pack and card effects.</summary>
        private static AudioClip SynthesisePack(SfxId id, System.Random rng)
        {
            switch (id)
            {
                case SfxId.PackLand:
                    // A dull drop with a short papery rustle.
                    return MakeFiltered("PackLand", 0.4f, rng, 0.85f,
                        (t, n) => Mathf.Sin(PitchDrop(t, 150f, 48f, 12f) * Tau) * 0.8f * Env(t, 0.003f, 0.3f)
                            + n * 0.6f * Env(t, 0.001f, 0.12f) * (0.5f + 0.5f * Mathf.Sin(t * 900f + Mathf.Sin(t * 140f) * 5f)));
                case SfxId.PackRustle:
                    // Hash-gated noise grains at random levels.
                    return MakeFiltered("PackRustle", 0.32f, rng, 0.95f,
                        (t, n) => {
                            // The time is cut into 1/260 s steps (about 3.8 ms), and each step
                            // index is multiplied by a fixed constant to scatter it.
                            uint h = (uint)(t * 260f) * 2654435761u;
                            // Where the product's top five bits are below 13 (13 of 32 values),
                            // the grain's level is bits 20–23 divided by 15, from 0 to 1. Other
                            // steps are silent.
                            float gone = (h >> 27) < 13 ? ((h >> 20) & 15) / 15f : 0f;
                            return n * gone * Env(t, 0.01f, 0.3f);
                        });
                case SfxId.PackRip:
                {
                    // Its own fixed-seed generator decides when fibres snap, independent of the
                    // renderer's noise.
                    var fibres = new System.Random(4127);
                    float hp = 0f, tick = 0f;
                    return MakeFiltered("PackRip", 0.55f, rng, 1f, (t, n) => {
                        hp += (n - hp) * 0.25f;
                        // fric is the renderer noise minus a low-passed copy, leaving only its
                        // high end.
                        float fric = n - hp;
                        bool tensile = t < 0.05f;
                        // For the first 50 ms, fibres snap with probability 0.12 per sample. After
                        // that the chance starts at 0.07 and falls by a factor of e every 1/6 s.
                        float pFibre = tensile ? 0.12f : 0.07f * Mathf.Exp(-(t - 0.05f) * 6f);
                        if (fibres.NextDouble() < pFibre)
                            tick = (float)(0.3 + 0.7 * fibres.NextDouble());
                        // Each fibre tick fades by 0.9 per sample, so it is gone within a few
                        // milliseconds.
                        tick *= 0.9f;
                        float body = fric * tick * (tensile ? 2.2f : 1.5f)
                            + (tensile ? fric * 0.5f * Mathf.Clamp01(t / 0.008f) : 0f);
                        // At 45 ms the pack parts: a burst of friction and noise, plus a tone
                        // dropping from 520 toward 160 Hz with a 2 ms attack.
                        float snap = t - 0.045f;
                        float part = 0f;
                        if (snap > 0f)
                            part = fric * 1.7f * Mathf.Exp(-snap * 70f) + n * 0.45f * Mathf.Exp(-snap * 40f)
                                + Mathf.Sin(PitchDrop(snap, 520f, 160f, 30f) * Tau) * 0.45f * Mathf.Exp(-snap * 28f) * Mathf.Clamp01(snap / 0.002f);
                        // From 75 ms a fading flutter follows, its rate sliding from 24 down to 14
                        // Hz over 0.4 s.
                        float flap = snap - 0.03f;
                        float flutter = flap > 0f
                            ? fric * 0.35f * Mathf.Exp(-flap * 5.5f)
                                * (0.5f + 0.5f * Mathf.Sin(flap * (24f - 10f * Mathf.Clamp01(flap / 0.4f)) * Tau))
                            : 0f;
                        return body + part + flutter;
                    });
                }
                case SfxId.PackTearA:
                case SfxId.PackTearB:
                case SfxId.PackTearC:
                {
                    // Short tears: fibre ticks over a buzzing friction body, slightly longer and higher per variant.
                    int index = id - SfxId.PackTearA;
                    float len = 0.075f + 0.012f * index;
                    float buzzHz = 150f + 55f * index;
                    var fibres = new System.Random(811 + 37 * index);
                    float hp = 0f, tick = 0f;
                    return MakeFiltered(id.ToString(), len, rng, 1f, (t, n) => {
                        hp += (n - hp) * 0.25f;
                        float fric = n - hp;
                        // Square root of a half-sine over the tear's length. Max keeps the root's
                        // input non-negative.
                        float env = Mathf.Sqrt(Mathf.Max(0f, Mathf.Sin(Mathf.PI * t / len)));
                        // The chance of a fibre snap per sample rises from 0.03 to 0.08 as the
                        // envelope peaks.
                        if (fibres.NextDouble() < 0.03 + 0.05 * env)
                            tick = (float)(0.35 + 0.65 * fibres.NextDouble());
                        tick *= 0.92f;
                        // Buzz tremolo at buzzHz, with a slow 61 rad/s wobble added to its phase.
                        float buzz = 0.55f + 0.45f * Mathf.Sin((t * buzzHz + Mathf.Sin(t * 61f) * 0.6f) * Tau);
                        return (fric * tick * 2.4f + fric * 0.35f * buzz) * env;
                    });
                }
                case SfxId.CardSlide:
                {
                    // Scrub over 0.32 s, then a short tick as the card settles.
                    float lp = 0f;
                    return MakeFiltered("CardSlide", 0.42f, rng, 0.6f, (t, n) => {
                        lp += (n - lp) * 0.3f;
                        float fri = n - lp;
                        // u reaches 1 at 0.32 s, where the half-sine returns to 0, so the scrub
                        // ends there. The extra factor (1 − 0.4u) tilts it louder toward the
                        // start.
                        float u = Mathf.Clamp01(t / 0.32f);
                        float env = Mathf.Sqrt(Mathf.Max(0f, Mathf.Sin(Mathf.PI * u))) * (1f - 0.4f * u);
                        float grain = 0.7f + 0.3f * Mathf.Sin(t * 95f * Tau);
                        // The settle tick starts at 0.29 s: a fast noise click plus a short tone
                        // dropping from 900 toward 400 Hz.
                        float floss = t - 0.29f;
                        return fri * 1.6f * env * grain
                            + (floss > 0f ? n * 1.1f * Mathf.Exp(-floss * 160f) + Mathf.Sin(PitchDrop(floss, 900f, 400f, 40f) * Tau) * 0.25f * Mathf.Exp(-floss * 50f) : 0f);
                    });
                }
                case SfxId.CardFlip:
                    return MakeFiltered("CardFlip", 0.17f, rng, 0.6f, (t, n) => {
                        // A half-sine of noise over the first 0.1 s. The clamp then holds Sin at
                        // π, so the swish stays at 0.
                        float swish = n * Mathf.Sin(Mathf.Clamp01(t / 0.1f) * Mathf.PI) * 0.9f;
                        // The snap begins at 90 ms: a very short noise click and a tone dropping
                        // from 1200 toward 500 Hz.
                        float s = t - 0.09f;
                        float snap = s > 0f
                            ? n * 1.4f * Mathf.Exp(-s * 300f) + Mathf.Sin(PitchDrop(s, 1200f, 500f, 50f) * Tau) * 0.3f * Mathf.Exp(-s * 60f)
                            : 0f;
                        return swish + snap;
                    });
                case SfxId.CardCharge:
                    return MakeFiltered("CardCharge", 1f, rng, 0.3f, (t, n) => {
                        // Power-up sweep 500 → 1700 Hz with a shimmer top.
                        float f = 500f * t + 1200f * t * t / 2f;
                        float tone = Mathf.Sin(f * Tau) + 0.7f * Mathf.Sin(f * 1.007f * Tau) + 0.3f * Mathf.Sin(f * 2.01f * Tau);
                        // The shimmer rate grows from 6 toward 30 with t.
                        float shimmer = 0.6f + 0.4f * Mathf.Sin(t * Mathf.Lerp(6f, 30f, t) * Tau);
                        float rise = Mathf.Clamp01(t / 0.6f);
                        // Rises with the square of t/0.6, reaching full level at 0.6 s, then fades
                        // to 0 over the final 50 ms.
                        return (tone * 0.4f * shimmer + n * 0.5f) * rise * rise * Mathf.Clamp01((1f - t) / 0.05f);
                    });
                case SfxId.CardEpic:
                {
                    // Major arpeggio with a bell overtone and a shimmer on top.
                    float[] notes = { 659.3f, 830.6f, 987.8f, 1318.5f };
                    return Make("CardEpic", 1.1f, rng, (t, n) => {
                        float v = 0f;
                        for (int i = 0; i < notes.Length; i++)
                        {
                            // Notes enter 30 ms apart. Each has a 2.76× bell overtone that dies
                            // faster (exp −9s) than the note itself (exp −3.5s).
                            float s = t - i * 0.03f;
                            if (s <= 0f) continue;
                            float f = notes[i];
                            v += (Mathf.Sin(s * f * Tau) + 0.4f * Mathf.Sin(s * f * 2.76f * Tau) * Mathf.Exp(-s * 9f))
                                * Mathf.Exp(-s * 3.5f) * Mathf.Clamp01(s / 0.002f);
                        }
                        // A low body dropping from 140 toward 60 Hz sits under the arpeggio.
                        float body = Mathf.Sin(PitchDrop(t, 140f, 60f, 16f) * Tau) * 0.6f * Env(t, 0.003f, 0.25f);
                        // Two high partials flicker at 40 rad/s and fade in between 50 and 100 ms.
                        float hue = (Mathf.Sin(t * 2637f * Tau) + Mathf.Sin(t * 3136f * Tau)) * 0.12f
                            * (0.6f + 0.4f * Mathf.Sin(t * 40f)) * Mathf.Exp(-t * 3f) * Mathf.Clamp01((t - 0.05f) / 0.05f);
                        return v * 0.35f + body + hue;
                    });
                }
                case SfxId.CardLegendary:
                {
                    float[] chord = { 293.7f, 370f, 440f, 587.3f, 740f }; // D F# A D F#
                    float[] glitter = { 1174.7f, 1480f, 1760f, 2349.3f, 2960f, 3520f };
                    return Make("CardLegendary", 2f, rng, (t, n) => {
                        // The first 120 ms is noise rising with the cube of progress; halfway
                        // through it is 0.6 × 0.125 = 0.075.
                        if (t < 0.12f)
                        {
                            // Noise gathering.
                            float p = t / 0.12f;
                            return n * 0.6f * p * p * p;
                        }
                        // s counts from the end of the noise lead-in.
                        float s = t - 0.12f;
                        // Crack + chord swell.
                        float crack = Mathf.Sin(PitchDrop(s, 110f, 40f, 7f) * Tau) * 0.9f * Env(s, 0.003f, 1f);
                        // Vibrato of ±0.4% fades in between s = 0.3 and about 0.63 s.
                        float vib = 1f + 0.004f * Mathf.Sin(s * 33f) * Mathf.Clamp01((s - 0.3f) * 3f);
                        float choir = 0f;
                        // Five chord notes with five harmonics each. Harmonic k is weighted 1/k
                        // and decays k times faster than the fundamental.
                        foreach (var f in chord)
                            for (int k = 1; k <= 5; k++)
                                choir += Mathf.Sin(s * f * k * vib * Tau) / k * Mathf.Exp(-s * k * 0.9f);
                        choir *= 0.15f * Mathf.Clamp01(s / 0.015f) * Mathf.Exp(-s * 1.1f);
                        // Glitter tail.
                        float gl = 0f;
                        for (int i = 0; i < glitter.Length; i++)
                        {
                            // Glitter notes start at s = 0.05 and follow every 60 ms.
                            float g = s - 0.05f - i * 0.06f;
                            if (g <= 0f) continue;
                            gl += Mathf.Sin(g * glitter[i] * Tau) * Mathf.Exp(-g * 4.5f) * Mathf.Clamp01(g / 0.002f) * 0.22f;
                        }
                        float breath = n * 0.32f * Mathf.Exp(-s * 4.5f);
                        // Tanh soft-clips the summed layers after a 1.25 boost.
                        return (float)Math.Tanh((crack + choir + gl + breath) * 1.25f);
                    });
                }
                case SfxId.ChaseHit:
                {
                    float[] choir = { 261.6f, 329.6f, 392f, 523.3f, 659.3f };
                    // Formant weights are computed once per render, outside the sample function.
                    // Column 0 is never used because h starts at 1.
                    var weight = new float[choir.Length, 9];
                    for (int v = 0; v < choir.Length; v++)
                        for (int h = 1; h <= 8; h++)
                        {
                            float z = (h * choir[v] - 750f) / 450f;
                            // Each harmonic gets a Gaussian bump centred on 750 Hz with width 450
                            // Hz, plus a 0.35/h floor. For example, the 3rd harmonic of 261.6 Hz
                            // sits at 784.8 Hz: z ≈ 0.077, so the weight is about 0.994 + 0.117 ≈
                            // 1.11.
                            weight[v, h] = Mathf.Exp(-z * z) + 0.35f / h;
                        }
                    float[] bells = { 1046.5f, 1318.5f, 1568f, 2093f, 2637f, 3136f, 4186f };
                    return Make("ChaseHit", 3f, rng, (t, n) => {
                        // 0.3 s noise lead-in rising with the cube of progress.
                        if (t < 0.3f)
                        {
                            // Short noise lead-in before the hit.
                            float p = t / 0.3f;
                            return n * 0.7f * p * p * p;
                        }
                        float s = t - 0.3f;
                        // The sub drops from 95 toward 34 Hz, and a 65 Hz crash decays under it.
                        float sub = Mathf.Sin(PitchDrop(s, 95f, 34f, 5f) * Tau) * Env(s, 0.003f, 1.4f);
                        float crash = Mathf.Sin(s * 65f * Tau) * 0.5f * Mathf.Exp(-s * 3f) * Mathf.Clamp01(s / 0.004f);
                        // Formant-weighted choir chord.
                        float swell = 1f + 0.005f * Mathf.Sin(s * 5.5f * Tau) * Mathf.Clamp01(s);
                        float voice = 0f;
                        for (int i = 0; i < choir.Length; i++)
                            for (int k = 1; k <= 8; k++)
                                voice += Mathf.Sin(s * choir[i] * k * swell * Tau) * weight[i, k];
                        // The choir fades in over 0.25 s and starts decaying 1.2 s after the hit.
                        voice *= 0.045f * Mathf.Clamp01(s / 0.25f) * Mathf.Exp(-Mathf.Max(0f, s - 1.2f) * 1.6f);
                        // Bell run, played twice, the second an octave lower.
                        float bell = 0f;
                        for (int rep = 0; rep < 2; rep++)
                            for (int i = 0; i < bells.Length; i++)
                            {
                                // Seven bells 70 ms apart start at 30 ms. The second run starts
                                // 0.62 s later, an octave down.
                                float b = s - 0.03f - rep * 0.62f - i * 0.07f;
                                if (b <= 0f) continue;
                                float f = bells[i] * (rep == 1 ? 0.5f : 1f);
                                bell += (Mathf.Sin(b * f * Tau) + 0.35f * Mathf.Sin(b * f * 2.01f * Tau) * Mathf.Exp(-b * 8f))
                                    * Mathf.Exp(-b * 3.2f) * Mathf.Clamp01(b / 0.002f) * 0.2f;
                            }
                        // Sparkle shimmer across the middle.
                        float shim = 0f;
                        for (int i = 0; i < 18; i++)
                        {
                            uint h = (uint)(i + 7) * 2654435761u;
                            // Each of the 18 sparks turns its index into a start between 0.2 and
                            // 1.8 s after the hit and a frequency from 3200 to 4223 Hz, then rings
                            // for 0.25 s.
                            float b = s - 0.2f - (h >> 24) / 255f * 1.6f;
                            if (b <= 0f || b > 0.25f) continue;
                            shim += Mathf.Sin(b * (3200f + ((h >> 8) & 1023)) * Tau) * Mathf.Exp(-b * 30f) * 0.18f;
                        }
                        float breath = n * 0.4f * Mathf.Exp(-s * 3f);
                        return (float)Math.Tanh((sub + crash + voice + bell + shim + breath) * 1.15f);
                    });
                }
                case SfxId.CardCollect:
                    return MakeFiltered("CardCollect", 0.85f, rng, 0.5f, (t, n) => {
                        // 0.25 s half-sine noise swish.
                        float swish = t < 0.25f ? n * Mathf.Sin(t / 0.25f * Mathf.PI) * 0.8f : 0f;
                        // Two Bell notes start at 0.18 and 0.26 s.
                        float chime = Bell(t - 0.18f, 1975.5f) * 0.35f + Bell(t - 0.26f, 2637f) * 0.4f;
                        float sparkle = 0f;
                        for (int i = 0; i < 5; i++)
                        {
                            // Five sparkles 50 ms apart from 0.3 s, starting at 3400 Hz and rising
                            // 380 Hz each.
                            float s = t - 0.3f - i * 0.05f;
                            if (s > 0f)
                                sparkle += Mathf.Sin(s * (3400f + 380f * i) * Tau) * Mathf.Exp(-s * 25f) * 0.15f;
                        }
                        return swish + chime + sparkle;
                    });
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds the fly sounds and returns null for any other id. It is the first group
        /// Synthesise's default branch tries.
        /// </summary>
        private static AudioClip SynthesiseFly(SfxId id, System.Random rng)
        {
            switch (id)
            {
                case SfxId.FlyBuzz:
                    return MakeLoop("FlyBuzz", 1f, 0.05f, rng, 0.3f, (t, n) => {
                        // Fly wingbeat around 130 Hz: a blurred tone with slow flutter.
                        float phase = 132f * t + 2.376f * (1f - Mathf.Cos(t * 5f * Tau)) / (5f * Tau)
                            + 1.32f * (1f - Mathf.Cos(t * 2f * Tau)) / (2f * Tau);
                        float g = 0.8f + 0.12f * Mathf.Sin(t * 11f * Tau) + 0.08f * Mathf.Sin(t * 17f * Tau + 1f);
                        return (Wingbeat(phase) + n * 0.12f) * g;
                    });
                case SfxId.FlyZip:
                {
                    float ph = 0f;
                    return MakeFiltered("FlyZip", 0.5f, rng, 0.3f, (t, n) => {
                        // Wingbeats slowing as it takes off.
                        float p = t / 0.5f;
                        // The wingbeat rate slides from 180 to 127.5 Hz between 35% and 70% of the
                        // clip.
                        ph += 150f * Mathf.Lerp(1.2f, 0.85f, ProcAnim.SmoothRange(0.35f, 0.7f, p)) / Rate;
                        // A half-sine raised to the power 1.5, giving a narrower swell.
                        float env = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.Clamp01(p) * Mathf.PI)), 1.5f);
                        return (Wingbeat(ph) + n * 0.15f) * env;
                    });
                }
                case SfxId.FlyRub:
                    return MakeFiltered("FlyRub", 0.55f, rng, 0.92f, (t, n) => {
                        // Seven strokes per second, each shaping the noise with a sin³ bump.
                        float stroke = Mathf.Repeat(t * 7f, 1f);
                        float rub = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(stroke * Mathf.PI)), 3f);
                        float grain = 0.55f + 0.45f * Mathf.Sin(t * 410f * Tau + Mathf.Sin(t * 63f) * 4f);
                        // A short 3100 Hz click falls half a stroke after each stroke begins.
                        float click = Mathf.Repeat(t * 7f + 0.5f, 1f) < 0.03f ? Mathf.Sin(t * 3100f * Tau) * 0.4f : 0f;
                        return (n * rub * grain + click) * Env(t, 0.02f, 0.55f);
                    });
                case SfxId.FlyRetch:
                {
                    float ph = 0f;
                    return MakeFiltered("FlyRetch", 0.75f, rng, 0.35f, (t, n) => {
                        // Two convulsions, and the larger of the two is used: a weaker one (0.75)
                        // from 30 to 270 ms and a full one from 320 to 680 ms.
                        float convulse = Mathf.Max(Mathf.Max(0f, Mathf.Sin(Mathf.Clamp01((t - 0.03f) / 0.24f) * Mathf.PI)) * 0.75f,
                            Mathf.Max(0f, Mathf.Sin(Mathf.Clamp01((t - 0.32f) / 0.36f) * Mathf.PI)));
                        // The saw rate starts at 78 Hz, rises by up to 30 Hz with the convulsion,
                        // and wobbles by ±12 Hz.
                        ph += (78f + 30f * convulse + 12f * Mathf.Sin(t * 23f)) / Rate;
                        float saw = Mathf.Repeat(ph, 1f) * 2f - 1f;
                        // Gag pulses come from |sin|⁴ at about 34 peaks per second, varying by up
                        // to 9.
                        float gag = 0.35f + 0.65f * Mathf.Pow(Mathf.Abs(Mathf.Sin(t * Mathf.PI * (34f + 9f * Mathf.Sin(t * 7f)))), 4f);
                        return (saw * 0.7f + n * 1.6f) * gag * convulse;
                    });
                }
                case SfxId.FlySpew:
                    return MakeFiltered("FlySpew", 0.5f, rng, 0.55f, (t, n) => {
                        // A saw whose frequency drops from 170 toward 70 Hz.
                        float saw = Mathf.Repeat(PitchDrop(t, 170f, 70f, 7f), 1f) * 2f - 1f;
                        uint h = (uint)(t * 95f) * 2654435761u;
                        // Steps of 1/95 s are scattered by multiplication, and the product's top
                        // eight bits set the gush level between 0.4 and 1.0.
                        float gush = 0.4f + 0.6f * ((h >> 24) / 255f);
                        float env = Env(t, 0.008f, 0.42f);
                        // A drip from 0.3 s, dropping from 900 toward 380 Hz.
                        float drip = t > 0.3f ? Mathf.Sin(PitchDrop(t - 0.3f, 900f, 380f, 30f) * Tau) * Mathf.Exp(-(t - 0.3f) * 40f) * 0.35f : 0f;
                        return (saw * 0.55f + n * 1.7f * gush) * env + drip;
                    });
                case SfxId.FlyDie:
                {
                    float ph = 0f;
                    return MakeFiltered("FlyDie", 0.8f, rng, 0.3f, (t, n) => {
                        // Opening puff: noise plus a 300 → 90 Hz drop under a 0.14 s envelope.
                        float puff = (n * 1.6f * (0.6f + 0.4f * Mathf.Sin(t * 120f)) + Mathf.Sin(PitchDrop(t, 300f, 90f, 18f) * Tau) * 0.5f) * Env(t, 0.003f, 0.14f);
                        // e runs from 0 to 1 between 0.06 s and the end of the clip.
                        float e = Mathf.Clamp01((t - 0.06f) / 0.74f);
                        // The leg rattle's rate falls from 150 to 55 Hz along e².
                        ph += Mathf.Lerp(150f, 55f, e * e) / Rate;
                        // The gating rate rises from 9 to 22 Hz while the open share of each cycle
                        // shrinks from 85% to 25%. Closed parts drop to 0.08.
                        float gate = Mathf.Repeat(t * Mathf.Lerp(9f, 22f, e), 1f) < Mathf.Lerp(0.85f, 0.25f, e) ? 1f : 0.08f;
                        // Fades in over 30 ms from 40 ms, and fades out with (1 − e).
                        float legs = Wingbeat(ph) * gate * (1f - e) * Mathf.Clamp01((t - 0.04f) / 0.03f) * 0.8f;
                        return puff + legs;
                    });
                }
                default:
                    return null;
            }
        }

        // ------------------------------------------------------------------ synthesis

        /// <summary>Fixed trim in dB applied to a synthesised clip before its loudness is measured.</summary>
        private static float TrimDb(SfxId id)
            => id == SfxId.DragonBreath ? -9f : id == SfxId.DragonWind ? -3f : 0f;

        /// <summary>
        /// Returns the clip for an id, rendering and caching it on first request.
        /// </summary>
        private static AudioClip Clip(SfxId id)
        {
            // An override clip is returned as is. It skips Master, so it gets no trim and no
            // loudness entry.
            if (Override.TryGetValue(id, out var g) && g != null) return g;
            // Unity's null check also treats a destroyed clip as null, so a destroyed cached clip
            // is rendered again.
            if (clips.TryGetValue(id, out var c) && c != null) return c;
            // Synthesise always returns a clip, falling back to a short silent one.
            c = Synthesise(id);
            Master(c, TrimDb(id));
            return clips[id] = c;
        }

        /// <summary>Applies the trim in place, then records the clip's loudness for level balancing.</summary>
        private static void Master(AudioClip clip, float trimDb)
        {
            // Reads the whole clip. For these mono clips, samples × channels is just the sample
            // count.
            float[] data = new float[clip.samples * clip.channels];
            clip.GetData(data, 0);
            if (trimDb != 0f)
            {
                // Converts dB to a gain: −9 dB gives about 0.355 and −3 dB about 0.708.
                // DragonBreath's normalised 0.85 peak therefore ends near 0.30.
                float scale = Mathf.Pow(10f, trimDb / 20f);
                for (int i = 0; i < data.Length; i++) data[i] *= scale;
                // The clip is written back only when a trim applies.
                clip.SetData(data, 0);
            }
            // Loudness is measured on the samples in data, which already include any trim.
            loudness[clip] = AudioMix.Loudness(data, clip.frequency, clip.channels);
        }

        /// <summary>
        /// Renders the clip for one id, unnormalised for loudness, at Rate.
        /// </summary>
        private static AudioClip Synthesise(SfxId id)
        {
            // The seed depends only on the id; an id of value 2 gets 2 × 97 + 13 = 207. The
            // per-case generators also use fixed seeds, so every render of an id produces the same
            // samples.
            var rng = new System.Random((int)id * 97 + 13);
            switch (id)
            {
                case SfxId.Click:
                    // A 1400 Hz sine with a 2 ms attack, gone by 40 ms of the 50 ms clip.
                    return Make("Click", 0.05f, rng, (t, n) => Mathf.Sin(t * 1400f * Tau) * Env(t, 0.002f, 0.04f));
                case SfxId.Confirm:
                    return Make("Confirm", 0.22f, rng,
                        (t, n) => Square(t * (t < 0.08f ? 660f : 990f)) * 0.35f * Env(t, 0.003f, 0.2f));
                case SfxId.Whoosh:
                    return MakeFiltered("Whoosh", 0.28f, rng, 0.08f,
                        (t, n) => n * Mathf.Sin(Mathf.Clamp01(t / 0.28f) * Mathf.PI) * 1.6f);
                case SfxId.Thwack:
                    return Make("Thwack", 0.14f, rng,
                        (t, n) => (Mathf.Sin(t * Mathf.Lerp(260f, 90f, t / 0.14f) * Tau) * 0.8f + n * 0.5f * Env(t, 0f, 0.03f)) * Env(t, 0.001f, 0.13f));
                case SfxId.Bonk:
                    return Make("Bonk", 0.22f, rng,
                        (t, n) => (Mathf.Sin(PitchDrop(t, 520f, 140f, 18f) * Tau) + 0.4f * Mathf.Sin(PitchDrop(t, 1040f, 280f, 18f) * Tau)) * 0.6f * Env(t, 0.001f, 0.2f) + n * 0.3f * Env(t, 0f, 0.01f));
                case SfxId.Shatter:
                    return Make("Shatter", 0.5f, rng, (t, n) => {
                        float v = 0f;
                        // Six glass pings 45 ms apart, starting at 2400 Hz and 830 Hz higher each,
                        // over a 0.18 s noise burst.
                        for (int i = 0; i < 6; i++)
                        {
                            float s = i * 0.045f;
                            if (t > s)
                                v += Mathf.Sin((t - s) * (2400f + i * 830f) * Tau) * Mathf.Exp(-(t - s) * 22f);
                        }
                        return n * 0.7f * Env(t, 0f, 0.18f) + v * 0.25f;
                    });
                case SfxId.Pew:
                    return Make("Pew", 0.14f, rng,
                        (t, n) => (Square(PitchDrop(t, 1800f, 260f, 22f)) * 0.3f + Mathf.Sin(PitchDrop(t, 1800f, 260f, 22f) * Tau) * 0.4f) * Env(t, 0.001f, 0.13f));
                case SfxId.Overheat:
                    // Noise fading over 1.05 s, plus a tone whose frequency term slides from 900
                    // to 300.
                    return MakeFiltered("Overheat", 1.1f, rng, 0.5f,
                        (t, n) => n * 0.9f * Env(t, 0.02f, 1.05f) + Mathf.Sin(t * Mathf.Lerp(900f, 300f, t / 1.1f) * Tau) * 0.25f * Env(t, 0.01f, 0.6f));
                case SfxId.Clang:
                    return Make("Clang", 0.4f, rng, (t, n) => {
                        // Inharmonic bell decay.
                        return (Mathf.Sin(t * 523f * Tau) + 0.7f * Mathf.Sin(t * 1187f * Tau) + 0.5f * Mathf.Sin(t * 1712f * Tau)
                            + 0.3f * Mathf.Sin(t * 2490f * Tau)) * 0.3f * Mathf.Exp(-t * 11f) + n * 0.4f * Env(t, 0f, 0.015f);
                    });
                case SfxId.Poof:
                    return MakeFiltered("Poof", 0.35f, rng, 0.15f,
                        (t, n) => n * 1.4f * Env(t, 0.005f, 0.3f) + Mathf.Sin(t * Mathf.Lerp(300f, 1500f, t / 0.35f) * Tau) * 0.15f * Env(t, 0.01f, 0.3f));
                case SfxId.Burp:
                    return MakeFiltered("Burp", 0.55f, rng, 0.35f, (t, n) => {
                        // Low gurgling tone with heavy flutter.
                        float f = 85f + 25f * Mathf.Sin(t * 9f) - t * 30f;
                        // A saw whose frequency wobbles ±25 Hz and sinks 30 Hz per second from 85
                        // Hz.
                        float tone = Mathf.Repeat(t * f, 1f) * 2f - 1f;
                        float flutter = 0.6f + 0.4f * Mathf.Sin(t * 70f);
                        return (tone * 0.9f + n * 0.25f) * flutter * Env(t, 0.03f, 0.5f);
                    });
                case SfxId.Charge:
                    return MakeFiltered("Charge", 0.45f, rng, 0.2f,
                        (t, n) => n * 1.2f * Env(t, 0.02f, 0.42f) + Square(t * Mathf.Lerp(70f, 140f, t / 0.45f)) * 0.25f * Env(t, 0.02f, 0.42f));
                case SfxId.Assemble:
                    return Make("Assemble", 0.5f, rng, (t, n) => {
                        // Chunky construction: three parts slamming into place.
                        float v = 0f;
                        // Three parts 120 ms apart at 600, 860 and 1120 Hz, each with a 2.3×
                        // partial.
                        for (int i = 0; i < 3; i++)
                        {
                            float s = i * 0.12f;
                            float f = 600f + i * 260f;
                            if (t > s)
                                v += (Mathf.Sin((t - s) * f * Tau) + 0.5f * Mathf.Sin((t - s) * f * 2.3f * Tau)) * Mathf.Exp(-(t - s) * 14f);
                        }
                        return v * 0.35f;
                    });
                case SfxId.Shriek:
                    return MakeFiltered("Shriek", 0.9f, rng, 0.6f, (t, n) => {
                        // FM chirp with inharmonic partials and a fast tremor.
                        float ph = 880f * t + 420f * (1f - Mathf.Cos(t * 3.4f)) / 3.4f - 40f * Mathf.Cos(t * 37f) / 37f;
                        float hiss = Mathf.Sin(ph * Tau) + 0.6f * Mathf.Sin(ph * 1.51f * Tau) + 0.45f * Mathf.Sin(ph * 2.03f * Tau)
                            + 0.3f * (Mathf.Repeat(ph * 0.5f, 1f) * 2f - 1f);
                        float tremor = 0.75f + 0.25f * Mathf.Sin(t * 52f);
                        return (hiss * 0.5f + n * 0.45f) * tremor * Env(t, 0.04f, 0.88f);
                    });
                case SfxId.Growl:
                    return MakeFiltered("Growl", 0.8f, rng, 0.05f, (t, n) => {
                        // Bursts come from |sin|⁶, with the peaks per second slowing from 26 to
                        // 18.
                        float burst = Mathf.Pow(Mathf.Abs(Mathf.Sin(t * Mathf.Lerp(26f, 18f, t / 0.8f) * Mathf.PI)), 6f);
                        float grit = Mathf.Repeat(t * (68f + 6f * Mathf.Sin(t * 9f)), 1f) * 2f - 1f;
                        return (n * 2.4f + grit * 0.35f) * (0.35f + burst) * Env(t, 0.08f, 0.78f);
                    });
                case SfxId.Roar:
                    return MakeFiltered("Roar", 2.4f, rng, 0.08f, (t, n) => {
                        float rasp = Mathf.Repeat(t * Mathf.Lerp(58f, 38f, t / 2.4f), 1f) * 2f - 1f;
                        float ph = 310f * t + 180f * (1f - Mathf.Cos(t * 1.7f)) / 1.7f;
                        float tone = Mathf.Sin(ph * Tau) + 0.5f * Mathf.Sin(ph * 1.41f * Tau);
                        float swell = 0.55f + 0.45f * Mathf.Sin(t * 23f);
                        // Linear rise over 0.35 s, then a linear fall reaching 0 at 2.4 s, the
                        // clip's end.
                        float env = t < 0.35f ? t / 0.35f : Mathf.Clamp01(1f - (t - 0.35f) / 2.05f);
                        return (rasp * 0.7f + tone * 0.3f + n * 1.8f) * swell * env;
                    });
                case SfxId.Skitter:
                    return Make("Skitter", 0.4f, rng, (t, n) => {
                        float v = 0f;
                        for (int i = 0; i < 9; i++)
                        {
                            // Nine ticks 40 ms apart, with each group of three offset by 0, 8 or
                            // 16 ms.
                            float s = i * 0.04f + (i % 3) * 0.008f;
                            if (t > s) v += Mathf.Sin((t - s) * (2800f + i * 410f) * Tau) * Mathf.Exp(-(t - s) * 160f);
                        }
                        return v * 0.6f + n * 0.15f * Env(t, 0f, 0.4f);
                    });
                case SfxId.Thud:
                    return MakeFiltered("Thud", 0.5f, rng, 0.1f,
                        (t, n) => Mathf.Sin(PitchDrop(t, 90f, 32f, 9f) * Tau) * Env(t, 0.002f, 0.48f) + n * 1.6f * Env(t, 0f, 0.12f));
                case SfxId.Squelch:
                    return MakeFiltered("Squelch", 0.3f, rng, 0.25f,
                        (t, n) => {
                            // The wet flutter at 90 rad/s modulates the noise, over a 420 → 110 Hz
                            // drop.
                            float wet = 0.5f + 0.5f * Mathf.Sin(t * 90f);
                            return (n * 1.4f * wet + Mathf.Sin(PitchDrop(t, 420f, 110f, 12f) * Tau) * 0.4f) * Env(t, 0.005f, 0.28f);
                        });
                case SfxId.Splat:
                    return MakeFiltered("Splat", 0.35f, rng, 0.3f,
                        (t, n) => Mathf.Sin(PitchDrop(t, 180f, 55f, 14f) * Tau) * 0.8f * Env(t, 0.002f, 0.25f)
                            + n * 1.6f * (0.6f + 0.4f * Mathf.Sin(t * 140f)) * Env(t, 0.001f, 0.3f));
                case SfxId.Ding:
                    return Make("Ding", 0.9f, rng,
                        (t, n) => (Mathf.Sin(t * 1568f * Tau) + 0.5f * Mathf.Sin(t * 3168f * Tau) + 0.3f * Mathf.Sin(t * 4702f * Tau))
                            * 0.4f * Mathf.Exp(-t * 5f) * Mathf.Clamp01(t / 0.002f));
                case SfxId.Squeak:
                    return Make("Squeak", 0.22f, rng, (t, n) => {
                        // The phase's frequency is 2000 + 800·sin(60t) Hz, swinging between 1200
                        // and 2800 Hz.
                        float f = 2000f * t + 800f * (1f - Mathf.Cos(t * 60f)) / 60f;
                        return (Mathf.Sin(f * Tau) + 0.25f * Square(f)) * Env(t, 0.01f, 0.2f);
                    });
                case SfxId.Zap:
                    return Make("Zap", 0.3f, rng,
                        (t, n) => (Square(t * 120f) * 0.4f + n * (Mathf.Repeat(t * 37f, 1f) < 0.5f ? 1f : 0.3f) + Mathf.Sin(t * 3100f * Tau) * 0.2f * Square(t * 23f)) * Env(t, 0.002f, 0.28f));
                case SfxId.Chain:
                    return Make("Chain", 0.5f, rng, (t, n) => {
                        float v = 0f;
                        for (int i = 0; i < 5; i++)
                        {
                            // Five links 70 ms apart, with odd links 15 ms late. Each has two
                            // inharmonic partials decaying at 40.
                            float s = i * 0.07f + (i % 2) * 0.015f;
                            if (t > s)
                                v += (Mathf.Sin((t - s) * (900f + i * 140f) * Tau) + 0.6f * Mathf.Sin((t - s) * (2430f + i * 380f) * Tau)) * Mathf.Exp(-(t - s) * 40f);
                        }
                        return v * 0.35f + n * 0.2f * Env(t, 0f, 0.45f);
                    });
                case SfxId.Snore:
                    return MakeFiltered("Snore", 1.2f, rng, 0.1f,
                        (t, n) => (((Mathf.Repeat(t * 70f, 1f) * 2f - 1f) * 0.7f + n * 1.5f) * (0.5f + 0.5f * Mathf.Sin(t * 28f))) * Mathf.Sin(Mathf.PI * t / 1.2f));
                case SfxId.Spray:
                    return Make("Spray", 0.35f, rng,
                        (t, n) => n * 0.8f * Env(t, 0.03f, 0.33f));
                case SfxId.Pop:
                    return Make("Pop", 0.18f, rng,
                        (t, n) => n * Mathf.Exp(-t * 40f) + Mathf.Sin(PitchDrop(t, 900f, 200f, 30f) * Tau) * 0.5f * Mathf.Exp(-t * 30f));
                case SfxId.Honk:
                    return Make("Honk", 0.45f, rng,
                        (t, n) => (Square(t * (330f + 8f * Mathf.Sin(t * 40f))) + Square(t * 415f) * 0.6f) * 0.3f * Env(t, 0.02f, 0.42f));
                case SfxId.Reel:
                    return Make("Reel", 0.45f, rng, (t, n) => {
                        // 42 clicks per second.
                        float clicks = Mathf.Repeat(t * 42f, 1f);
                        // Each click is a half-sine window over the first tenth of its cycle,
                        // applied to a 2600 Hz tone.
                        return ((clicks < 0.1f ? Mathf.Sin(clicks * 10f * Mathf.PI) * Mathf.Sin(t * 2600f * Tau) : 0f) + n * 0.1f) * Env(t, 0.01f, 0.43f);
                    });
                case SfxId.Splash:
                    return MakeFiltered("Splash", 0.6f, rng, 0.5f,
                        (t, n) => n * 1.4f * Env(t, 0.005f, 0.55f) + Mathf.Sin(t * (600f + 400f * Mathf.Repeat(t * 13f, 1f)) * Tau) * 0.2f * Env(t, 0.05f, 0.5f));
                case SfxId.Whistle:
                    return Make("Whistle", 0.5f, rng,
                        (t, n) => (Mathf.Sin(t * 2800f * Tau) * (0.6f + 0.4f * Square(t * 28f)) + n * 0.15f) * Env(t, 0.01f, 0.48f));
                case SfxId.Buzz:
                    return Make("Buzz", 0.6f, rng, (t, n) => {
                        // Three saws at 210, 223 and 196 Hz beat against each other under a
                        // half-sine envelope across 0.6 s.
                        float a = Mathf.Repeat(t * 210f, 1f) * 2f - 1f;
                        float b = Mathf.Repeat(t * 223f, 1f) * 2f - 1f;
                        float c = Mathf.Repeat(t * 196f, 1f) * 2f - 1f;
                        return (a + b * 0.8f + c * 0.7f) * (0.7f + 0.3f * Mathf.Sin(t * 31f)) * 0.3f * Mathf.Sin(Mathf.PI * t / 0.6f);
                    });
                case SfxId.Shutter:
                    return Make("Shutter", 0.35f, rng,
                        (t, n) => n * Mathf.Exp(-t * 120f) + (t > 0.06f ? n * Mathf.Exp(-(t - 0.06f) * 120f) : 0f) + Mathf.Sin(t * (3000f + 6000f * t) * Tau) * 0.15f * Env(t, 0.08f, 0.34f));
                case SfxId.Dig:
                    return MakeFiltered("Dig", 0.35f, rng, 0.4f,
                        (t, n) => n * 1.6f * (Mathf.Repeat(t * 60f, 1f) < 0.6f ? 1f : 0.4f) * Env(t, 0.005f, 0.3f)
                            + Mathf.Sin(PitchDrop(t, 140f, 50f, 10f) * Tau) * 0.6f * Env(t, 0.002f, 0.2f)
                            + Mathf.Sin(t * 1900f * Tau) * Mathf.Exp(-t * 50f) * 0.4f);
                case SfxId.Rip:
                    return MakeFiltered("Rip", 0.45f, rng, 0.8f,
                        (t, n) => n * (0.4f + 0.6f * Mathf.Abs(Mathf.Sin(t * 170f + Mathf.Sin(t * 37f) * 4f))) * Env(t, 0.01f, 0.43f));
                case SfxId.Gulp:
                    return MakeFiltered("Gulp", 0.5f, rng, 0.15f,
                        (t, n) => Mathf.Sin(PitchDrop(t, 320f, 70f, 8f) * Tau) * 0.8f * Env(t, 0.02f, 0.45f) + n * 0.8f * Env(t, 0f, 0.15f));
                case SfxId.Jackpot:
                    return Make("Jackpot", 1.9f, rng, (t, n) => {
                        // Ascending C major shower with sparkle top.
                        float[] steps = { 523f, 659f, 784f, 1047f, 1319f, 1568f };
                        float v = 0f;
                        for (int i = 0; i < steps.Length; i++)
                        {
                            // Six notes 75 ms apart.
                            float s = i * 0.075f;
                            if (t <= s) continue;
                            float f = steps[i];
                            v += (Mathf.Sin((t - s) * f * Tau) + 0.5f * Mathf.Sin((t - s) * f * 2.01f * Tau) + 0.25f * Mathf.Sin((t - s) * f * 3.99f * Tau))
                                * Mathf.Exp(-(t - s) * (i == steps.Length - 1 ? 2.2f : 5f)) * Mathf.Clamp01((t - s) / 0.003f) * 0.5f;
                        }
                        float shimmer = 0f;
                        // The shimmer chord starts at 0.45 s, fades in over 20 ms, and flickers at
                        // 38 rad/s.
                        if (t > 0.45f)
                        {
                            float s2 = t - 0.45f;
                            float flick = 0.7f + 0.3f * Mathf.Sin(s2 * 38f);
                            foreach (var f in new[] { 1047f, 1319f, 1568f, 2093f })
                                shimmer += Mathf.Sin(s2 * f * Tau) * 0.2f;
                            shimmer *= flick * Mathf.Exp(-s2 * 1.7f) * Mathf.Clamp01(s2 / 0.02f);
                        }
                        float coins = 0f;
                        for (int i = 0; i < 8; i++)
                        {
                            // Eight coin ticks from 0.3 s, about 85 ms apart, with every group of
                            // three shifted by 0, 20 or 40 ms.
                            float s = 0.3f + i * 0.085f + (i % 3) * 0.02f;
                            if (t <= s) continue;
                            // Frequency is 3400 + (i × 613 mod 1700); for example, i = 3 gives
                            // 1839 mod 1700 = 139, so 3539 Hz.
                            coins += Mathf.Sin((t - s) * (3400f + (i * 613 % 1700)) * Tau) * Mathf.Exp(-(t - s) * 38f) * 0.3f;
                        }
                        return v + shimmer + coins + n * 0.05f * Mathf.Exp(-t * 20f);
                    });
                case SfxId.ChestCreak:
                    return MakeFiltered("ChestCreak", 0.6f, rng, 0.3f, (t, n) => {
                        // The creak's frequency term rises from 150 to 420 over 0.5 s with a ±30
                        // wobble.
                        float f = Mathf.Lerp(150f, 420f, Mathf.Clamp01(t / 0.5f)) + 30f * Mathf.Sin(t * 45f);
                        float saw = Mathf.Repeat(t * f, 1f) * 2f - 1f;
                        // A hinge noise click during the first 40 ms.
                        float hinge = t < 0.04f ? n * 2f * Mathf.Exp(-t * 150f) : 0f;
                        return (saw * 0.5f + n * 0.9f) * Env(t, 0.03f, 0.5f) + hinge;
                    });
                case SfxId.ReelTick:
                    return Make("ReelTick", 0.05f, rng,
                        (t, n) => Mathf.Sin(t * 1900f * Tau) * Mathf.Exp(-t * 110f) * 0.8f + n * 0.5f * Mathf.Exp(-t * 320f));
                case SfxId.ReelStop:
                    return MakeFiltered("ReelStop", 0.32f, rng, 0.3f,
                        (t, n) => Mathf.Sin(PitchDrop(t, 170f, 60f, 20f) * Tau) * Env(t, 0.002f, 0.25f)
                            + (Mathf.Sin(t * 820f * Tau) + 0.6f * Mathf.Sin(t * 1330f * Tau) + 0.4f * Mathf.Sin(t * 2210f * Tau)) * 0.35f * Mathf.Exp(-t * 16f)
                            + n * 1.2f * Env(t, 0f, 0.03f));
                case SfxId.CoinShower:
                    return Make("CoinShower", 2f, rng, (t, n) => {
                        // Forty-four coin hits in a cascade, decaying.
                        float v = 0f;
                        for (int i = 0; i < 44; i++)
                        {
                            uint h = (uint)(i + 1) * 2654435761u;
                            // Start times follow (i/44)^1.6 × 1.7 s, plus up to 30 ms of jitter
                            // from the hashed index. Hits crowd at the start and spread out later;
                            // the last, i = 43, starts near 1.64 s.
                            float s = Mathf.Pow(i / 44f, 1.6f) * 1.7f + (h >> 24) / 255f * 0.03f;
                            float tt = t - s;
                            // Each hit rings only during the 0.25 s after its start.
                            if (tt <= 0f || tt > 0.25f) continue;
                            float f = 2900f + ((h >> 8) & 2047);
                            // Frequencies span 2900–4947 Hz. The level 1 − i/60 falls to about
                            // 0.28 for the last hit.
                            v += (Mathf.Sin(tt * f * Tau) + 0.6f * Mathf.Sin(tt * f * 1.53f * Tau)) * Mathf.Exp(-tt * 26f) * (1f - i / 60f);
                        }
                        return v * 0.3f + n * 0.04f * Mathf.Exp(-t * 2f);
                    });
                case SfxId.WinFanfare:
                    return Make("WinFanfare", 1.4f, rng, (t, n) => {
                        // Three short pickup notes, then a major chord with gentle vibrato.
                        float v = 0f;
                        for (int i = 0; i < 3; i++)
                        {
                            float s = t - i * 0.11f;
                            // Three 392 Hz pickup notes 0.11 s apart, each cut off after 0.1 s.
                            if (s > 0f && s < 0.1f)
                                v += Organ(s, 392f) * Env(s, 0.008f, 0.1f);
                        }
                        float c = t - 0.33f;
                        if (c > 0f)
                        {
                            // The chord starts at 0.33 s, with ±0.6% vibrato fading in over a
                            // third of a second.
                            float vib = 1f + 0.006f * Mathf.Sin(c * 34f) * Mathf.Clamp01(c * 3f);
                            v += (Organ(c, 523.25f * vib) + 0.8f * Organ(c, 659.25f * vib) + 0.7f * Organ(c, 784f * vib)) * 0.5f * Env(c, 0.015f, 1.05f);
                        }
                        return v;
                    });
                case SfxId.AlarmBell:
                    return Make("AlarmBell", 1.6f, rng, (t, n) => {
                        // Fast-struck bell, 22 strikes per second.
                        float strike = Mathf.Repeat(t, 1f / 22f);
                        return ((Mathf.Sin(t * 2350f * Tau) + 0.6f * Mathf.Sin(t * 3720f * Tau) + 0.35f * Mathf.Sin(t * 5110f * Tau))
                                * (0.35f + 0.65f * Mathf.Exp(-strike * 45f)) + n * 0.3f * Mathf.Exp(-strike * 400f))
                            * Mathf.Clamp01(t / 0.01f) * Mathf.Clamp01((1.6f - t) / 0.5f);
                    });

                case SfxId.DragonRoar:
                {
                    // A pulse-wave voice with rising then falling pitch, a sub octave, vibrato,
                    // breath noise and a grating layer that swells with the roar.
                    var grit = new System.Random(4411);
                    float rph = 0f, rph2 = 0f, lp = 0f;
                    return MakeFiltered("DragonRoar", 4.8f, rng, 0.05f, (t, n) => {
                        // Smooth rise over 0.55 s, smooth fall from 3.2 to 4.8 s, and a slow 14%
                        // throb.
                        float gate = Mathf.SmoothStep(0f, 1f, t / 0.55f) * (1f - Mathf.SmoothStep(0f, 1f, (t - 3.2f) / 1.6f))
                            * (0.86f + 0.14f * Mathf.Sin(t * 5.2f));
                        // A Gaussian peaking at 1.1 s. There f0 is about 46 + 78 + 1.2 ≈ 125 Hz
                        // plus the ±6 Hz wobble; far from the peak it nears 46 Hz.
                        float roar = Mathf.Exp(-Mathf.Pow((t - 1.1f) / 0.9f, 2f));
                        float f0 = 46f + 78f * roar + 18f * Mathf.Exp(-t * 2.5f) + 6f * Mathf.Sin(t * 7.3f);
                        rph += f0 / Rate;
                        // The second voice runs at ×2.005, a slightly sharp octave. The sub reads
                        // the first phase at half rate, an octave below.
                        rph2 += f0 * 2.005f / Rate;
                        float pulse = Mathf.Repeat(rph, 1f) * 2f - 1f;
                        float pulse2 = Mathf.Repeat(rph2, 1f) * 2f - 1f;
                        float sub = Mathf.Sin(rph * 0.5f * Tau);
                        float vib = 0.55f + 0.45f * Mathf.Sin(t * 25f * Tau * 0.5f + Mathf.Sin(t * 3f) * 2f);
                        float white = (float)(grit.NextDouble() * 2 - 1);
                        // White minus its low-pass keeps the upper noise. Its level grows from
                        // 0.35 to 1.0 with the roar curve.
                        lp += (white - lp) * 0.35f;
                        float grate = (white - lp) * (0.35f + 0.65f * roar);
                        // Tanh after a 2.2 gain saturates the voice into a rough growl.
                        return (float)Math.Tanh(((pulse * 0.7f + pulse2 * 0.35f + sub * 0.55f) * vib * 0.9f
                            + n * 2.2f + grate * 0.45f) * gate * 2.2f);
                    });
                }
                case SfxId.DragonWing:
                {
                    // One wing stroke from white noise through three filters: an air swell, a low
                    // membrane thud and a high edge that flutters as it fades.
                    var air = new System.Random(917);
                    float lpA = 0f, lpB = 0f, lpC = 0f;
                    return MakeFiltered("DragonWing", 1.7f, rng, 0.06f, (t, n) => {
                        float white = (float)(air.NextDouble() * 2 - 1);
                        // lpA (0.09) is a dark drift. lpB and lpC cascade at 0.35, and their
                        // difference is the high edge.
                        lpA += (white - lpA) * 0.09f;
                        lpB += (white - lpB) * 0.35f;
                        lpC += (lpB - lpC) * 0.35f;
                        float drift = lpA * 2.2f;
                        float edge = (lpB - lpC) * 3f;
                        // The leading whoosh is a Gaussian centred on 0.26 s.
                        float leading = Mathf.Exp(-Mathf.Pow((t - 0.26f) / 0.17f, 2f));
                        float u = t - 0.3f;
                        float thud = 0f, rush = 0f, onTo = 0f;
                        // After 0.3 s come the thud (72 → 30 Hz with an octave), a quick rush, and
                        // a flutter whose rate slides from 26 to 11 Hz over 0.8 s.
                        if (u > 0f)
                        {
                            thud = (Mathf.Sin(PitchDrop(u, 72f, 30f, 5f) * Tau) + 0.45f * Mathf.Sin(PitchDrop(u, 144f, 60f, 5f) * Tau))
                                * Mathf.Exp(-u * 3.6f) * Mathf.Clamp01(u / 0.012f);
                            rush = edge * Mathf.Exp(-u * 24f) * 1.4f + drift * Mathf.Exp(-u * 14f) * 0.8f;
                            float down = Mathf.Lerp(26f, 11f, Mathf.Clamp01(u / 0.8f));
                            onTo = edge * 0.55f * Mathf.Exp(-u * 3.2f) * (0.5f + 0.5f * Mathf.Sin(u * down * Tau));
                        }
                        // The renderer noise fades in over 0.2 s and decays from 0.25 s.
                        float swell = n * 2.2f * Mathf.Exp(-Mathf.Max(0f, t - 0.25f) * 2.4f) * Mathf.Clamp01(t / 0.2f);
                        return (float)Math.Tanh((drift * 2.4f * leading + thud + rush * 1.6f + onTo * 1.5f + swell * 0.8f) * 1.2f);
                    });
                }
                case SfxId.DragonRumble:
                    return MakeFiltered("DragonRumble", 4f, rng, 0.02f, (t, n) => {
                        // Low beating drone under heavy noise, rising and falling over four seconds.
                        float sway = 0.7f + 0.3f * Mathf.Sin(t * 5.6f);
                        // 33 and 34.6 Hz beat 1.6 times a second, with higher partials and a sub
                        // at 16.5 Hz.
                        float drone = Mathf.Sin(t * 33f * Tau) + 0.7f * Mathf.Sin(t * 34.6f * Tau) + 0.45f * Mathf.Sin(t * 51f * Tau)
                            + 0.5f * Mathf.Sin(t * 16.5f * Tau) + 0.4f * Mathf.Sin(t * 66.4f * Tau)
                            + 0.3f * Mathf.Sin(t * 99.3f * Tau) * (0.6f + 0.4f * Mathf.Sin(t * 2.3f));
                        // Heavy dark noise (smoothing 0.02) under a sin^1.3 envelope spanning the
                        // 4 s.
                        return (drone * 0.35f + n * 4f) * sway * Mathf.Pow(Mathf.Sin(Mathf.PI * t / 4f), 1.3f);
                    });
                case SfxId.StingFire:
                {
                    // Fire burst over a low body with sparse crackle.
                    var embers = new System.Random(4411);
                    return MakeFiltered("StingFire", 1.5f, rng, 0.12f, (t, n) => {
                        // Rises over 50 ms, then decays at 1.8.
                        float burst = Mathf.Clamp01(t / 0.05f) * Mathf.Exp(-t * 1.8f);
                        float fire = n * 3f * burst * (0.7f + 0.3f * Mathf.Sin(t * 17f));
                        float body = Mathf.Sin(PitchDrop(t, 70f, 40f, 3f) * Tau) * 0.5f * Env(t, 0.01f, 1.2f);
                        float ember = (float)(embers.NextDouble() * 2 - 1);
                        // Crackle chance starts at 0.003 per sample and falls with time, each
                        // crack taking a random level.
                        float crack = embers.NextDouble() < 0.003 * Mathf.Exp(-t * 1.2f) ? ember * 2.5f : 0f;
                        return fire + body + crack;
                    });
                }
                case SfxId.StingShock:
                    // Crackle gated by a hashed pattern over a buzzing square trill.
                    return Make("StingShock", 1.1f, rng, (t, n) => {
                        // Steps of 1/40 s (25 ms) are scattered by multiplication.
                        uint g = (uint)(t * 40f) * 2654435761u;
                        // Top-four-bit values below 10 (10 of 16) open the gate fully; the rest
                        // leave 0.15.
                        float gate = (g >> 28) < 10 ? 1f : 0.15f;
                        float trill = Square(t * (90f + 30f * Mathf.Sin(t * 13f))) * 0.35f * gate;
                        // Bits 24–27 below 6 give loud arcs; other steps stay quiet.
                        float arc = n * (((g >> 24) & 15) < 6 ? 0.9f : 0.2f);
                        float edge = Mathf.Sin(t * 3100f * Tau) * 0.15f * Square(t * 23f);
                        return (trill + arc + edge) * Mathf.Clamp01(t / 0.004f) * Mathf.Exp(-t * 2.5f);
                    });
                case SfxId.StingHoly:
                {
                    // Formant-weighted major-triad swell with gentle vibrato.
                    float[] notes = { 293.66f, 369.99f, 440f, 587.33f };
                    var weight = new float[notes.Length, 9];
                    for (int v = 0; v < notes.Length; v++)
                        for (int h = 1; h <= 8; h++)
                        {
                            // Weights form a Gaussian bump centred on 800 Hz with width 500 Hz,
                            // plus a 0.4/h floor. They are computed once per render.
                            float z = (h * notes[v] - 800f) / 500f;
                            weight[v, h] = Mathf.Exp(-z * z) + 0.4f / h;
                        }
                    return Make("StingHoly", 2f, rng, (t, n) => {
                        float breath = 1f + 0.004f * Mathf.Sin(t * 5.5f * Tau) * Mathf.Clamp01(t * 2f);
                        float swell = 0f;
                        for (int v = 0; v < notes.Length; v++)
                            for (int h = 1; h <= 8; h++)
                                swell += Mathf.Sin(t * notes[v] * h * breath * Tau) * weight[v, h];
                        // Rises over 0.12 s and starts decaying at 0.6 s.
                        float env = Mathf.Clamp01(t / 0.12f) * Mathf.Exp(-Mathf.Max(0f, t - 0.6f) * 2.2f);
                        return swell * 0.06f * env + n * 0.04f * env;
                    });
                }
                case SfxId.StingSteel:
                {
                    // Struck resonance over an inharmonic overtone series.
                    float[] partials = { 330f, 787f, 1251f, 1907f, 2690f };
                    return Make("StingSteel", 1.3f, rng, (t, n) => {
                        float strike = 0f;
                        for (int p = 0; p < partials.Length; p++)
                            strike += Mathf.Sin(t * partials[p] * Tau) * Mathf.Exp(-t * (2.2f + p * 1.3f)) / (1f + p * 0.4f);
                        float body = n * 0.6f * Env(t, 0.005f, 0.25f);
                        // The phase 2000t + 600t² is a chirp rising at 2000 + 1200t Hz.
                        float hit = Mathf.Sin(((2000f * t + 600f * t * t) * Tau)) * 0.3f * Mathf.Exp(-t * 6f);
                        return strike * 0.45f * Mathf.Clamp01(t / 0.002f) + body + hit;
                    });
                }
                case SfxId.Slice:
                    return Make("Slice", 0.13f, rng, (t, n) => {
                        float swish = n * 0.55f * Env(t, 0.002f, 0.07f);
                        float ring = (Mathf.Sin(t * 2930f * Tau) + 0.6f * Mathf.Sin(t * 4170f * Tau) + 0.35f * Mathf.Sin(t * 5650f * Tau))
                            * 0.16f * Mathf.Exp(-t * 55f);
                        float body = Mathf.Sin(PitchDrop(t, 190f, 70f, 30f) * Tau) * 0.5f * Env(t, 0.003f, 0.09f);
                        // Swish and ring get a 1.5 ms fade-in. The body, dropping 190 → 70 Hz, is
                        // added unfaded.
                        return (swish + ring) * Mathf.Clamp01(t / 0.0015f) + body;
                    });
                case SfxId.DragonBreath: {
                    // A 9 s looping breath bed: a hissing inhale over the first third, then a
                    // pulsing low engine tone with breath noise that swells and fades.
                    var grit = new System.Random(5150);
                    float ph = 0f, lp = 0f, lp2 = 0f;
                    return MakeLoop("DragonBreath", 9f, 0.6f, rng, 0.05f, (t, n) => {
                        // ft is the position within the 9 s cycle, so the tail past 9 s repeats
                        // the start for the crossfade.
                        float ft = Mathf.Repeat(t, 9f) / 9f;
                        float air = (float)(grit.NextDouble() * 2 - 1);
                        lp += (air - lp) * 0.12f;
                        lp2 += (lp - lp2) * 0.12f;
                        // The hiss mixes the top band (air − lp) with a middle band (lp − lp2).
                        float hiss = (air - lp) * 0.5f + (lp - lp2) * 1.6f;
                        // The throat inhale spans the first 32% of the cycle, 0 to 2.88 s.
                        float throat = ft < 0.32f ? Mathf.Sin(ft / 0.32f * Mathf.PI) : 0f;
                        // The engine bell runs from 36% to 96% of the cycle (3.24 to 8.64 s) as a
                        // sine raised to the power 0.8.
                        float bell = ft > 0.36f ? Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.Clamp01((ft - 0.36f) / 0.6f) * Mathf.PI)), 0.8f) : 0f;
                        // The engine pitch is 50 Hz, plus up to 9 Hz with the bell and a ±4 Hz
                        // wobble.
                        ph += (50f + 9f * bell + 4f * Mathf.Sin(t * 1.7f)) / Rate;
                        float pulse = Mathf.Repeat(ph, 1f) * 2f - 1f;
                        float pulse2 = Mathf.Repeat(ph * 2.01f, 1f) * 2f - 1f;
                        float engine = 0.35f + 0.65f * Mathf.Pow(Mathf.Abs(Mathf.Sin(t * Mathf.PI * (13f + 3f * Mathf.Sin(t * 0.7f)))), 3f);
                        float engineOn = (pulse * 0.8f + pulse2 * 0.45f + n * 2.4f) * engine * bell;
                        // Random strikes, at 0.0005 per sample, average about 11 a second. A
                        // band-passed grit grows with the bell.
                        float strike = (grit.NextDouble() < 0.0005 ? air * 3f : 0f) + (lp - lp2) * 0.4f * (0.4f + 0.6f * bell);
                        // After peak normalisation, Master trims this clip by 9 dB.
                        return (float)Math.Tanh((engineOn * 0.9f + hiss * (throat * 0.9f + bell * 0.35f) + strike * 0.5f) * 1.6f);
                    });
                }
                case SfxId.DragonWind: {
                    // A 6 s looping wind bed: a soft low-passed layer and a band-passed layer,
                    // swelling and fading once per loop.
                    var gust = new System.Random(3301);
                    float lp = 0f, lp2 = 0f, lp3 = 0f;
                    return MakeLoop("DragonWind", 6f, 0.8f, rng, 0.03f, (t, n) => {
                        float white = (float)(gust.NextDouble() * 2 - 1);
                        lp += (white - lp) * 0.06f;
                        lp2 += (white - lp2) * 0.22f;
                        lp3 += (lp2 - lp3) * 0.22f;
                        // The 6 s phase matches the loop length, so the swell lines up across the
                        // crossfade.
                        float phase = Mathf.Repeat(t, 6f) / 6f * Tau;
                        float low = 0.65f + 0.2f * Mathf.Sin(phase) + 0.15f * Mathf.Sin(phase * 3f + 1f);
                        // The body tremolo rate moves between 5 and 9 per second.
                        float body = 0.75f + 0.25f * Mathf.Sin(t * Tau * (7f + 2f * Mathf.Sin(phase * 2f)));
                        // After normalisation, Master trims this clip by 3 dB.
                        return (n * 5f + lp * 2.4f * low + (lp2 - lp3) * 2.6f * body * low) * low;
                    });
                }
                case SfxId.DragonPass:
                {
                    // A rush of air that builds, peaks and fades, with a deep thump at the peak.
                    var air = new System.Random(7741);
                    float lp = 0f, lpLow = 0f;
                    return MakeFiltered("DragonPass", 3.4f, rng, 0.02f, (t, n) => {
                        float white = (float)(air.NextDouble() * 2 - 1);
                        // The low-pass coefficient slides from 0.42 to 0.05 between 0.4 and 2.8 s,
                        // darkening the rush as it passes.
                        lp += (white - lp) * Mathf.Lerp(0.42f, 0.05f, Mathf.Clamp01((t - 0.4f) / 2.4f));
                        lpLow += (white - lpLow) * 0.03f;
                        // The swell rises as (t/1.15)^2.2 to full at 1.15 s, then decays
                        // exponentially.
                        float port = t < 1.15f ? Mathf.Pow(t / 1.15f, 2.2f) : Mathf.Exp(-(t - 1.15f) * 1.6f);
                        float rush = Mathf.Sin(PitchDrop(t, 330f, 190f, 1.2f) * Tau) * 0.12f * port;
                        float u = t - 1.05f;
                        // A thump from 1.05 s dropping from 55 toward 26 Hz, just before the
                        // swell's peak.
                        float thump = u > 0f ? Mathf.Sin(PitchDrop(u, 55f, 26f, 2f) * Tau) * Mathf.Exp(-u * 2.2f) * 0.9f * Mathf.Clamp01(u / 0.02f) : 0f;
                        return (float)Math.Tanh((lp * 2.2f * port + lpLow * 6f * port + n * 3f * port + rush + thump) * 1.3f);
                    });
                }
                case SfxId.DragonSnort:
                {
                    // Two breath puffs, the second with a short low growl.
                    var air = new System.Random(2602);
                    float lp = 0f, ph = 0f;
                    return MakeFiltered("DragonSnort", 1.3f, rng, 0.08f, (t, n) => {
                        float wind = (float)(air.NextDouble() * 2 - 1);
                        lp += (wind - lp) * 0.2f;
                        // Two Gaussian puffs: a smaller one (0.6) at 0.12 s and a wider full one
                        // at 0.42 s.
                        float puff = Mathf.Exp(-Mathf.Pow((t - 0.12f) / 0.06f, 2f)) * 0.6f + Mathf.Exp(-Mathf.Pow((t - 0.42f) / 0.11f, 2f));
                        ph += (62f + 10f * Mathf.Sin(t * 9f)) / Rate;
                        // A saw near 62 Hz fades in from 0.35 s, decays after 0.45 s, and pulses
                        // at 40 rad/s.
                        float coal = (Mathf.Repeat(ph, 1f) * 2f - 1f) * Mathf.Clamp01((t - 0.35f) / 0.1f) * Mathf.Exp(-Mathf.Max(0f, t - 0.45f) * 3.5f) * (0.5f + 0.5f * Mathf.Abs(Mathf.Sin(t * 40f)));
                        return (float)Math.Tanh(((wind - lp) * 0.3f + lp * 2.4f) * puff * 1.6f + n * 2f * puff + coal * 0.6f);
                    });
                }
                case SfxId.DragonCharge:
                {
                    // A rising drone under noise with growing hiss and sparks.
                    var crackle = new System.Random(2203);
                    float ph = 0f;
                    return MakeFiltered("DragonCharge", 3.5f, rng, 0.08f, (t, n) => {
                        float build = Mathf.Clamp01(t / 3.2f);
                        // The build ramps the level from 0.15 to 1 over 3.2 s, with a 0.15 s
                        // fade-in. A 0.3 s release then reaches 0 at the clip's end.
                        float swell = Mathf.Lerp(0.15f, 1f, Mathf.Pow(build, 1.5f)) * Mathf.Clamp01(t / 0.15f) * (t < 3.2f ? 1f : Mathf.Clamp01(1f - (t - 3.2f) / 0.3f));
                        // The drone rises from 34 to 150 Hz along build².
                        ph += Mathf.Lerp(34f, 150f, build * build) / Rate;
                        float drone = Mathf.Repeat(ph, 1f) * 2f - 1f;
                        float air = (float)(crackle.NextDouble() * 2 - 1);
                        // Spark chance per sample grows from 0.0016 to 0.0056 with the build.
                        float spark = crackle.NextDouble() < 0.0016 + build * 0.004 ? air * 2.5f : 0f;
                        float hiss = air * 0.35f * Mathf.Pow(build, 2f);
                        return (n * 2.6f + drone * 0.5f + hiss + spark) * swell;
                    });
                }
                case SfxId.DragonLock:
                    return MakeFiltered("DragonLock", 0.9f, rng, 0.3f, (t, n) => {
                        // Low G chord held under a noisy latch click.
                        float env = Env(t, 0.006f, 0.85f);
                        // A 98 Hz square with sines at 196 and 147 Hz under a 0.85 s envelope. The
                        // latch click is noise decaying at 22.
                        return (Square(t * 98f) * 0.3f + Mathf.Sin(t * 196f * Tau) * 0.5f + Mathf.Sin(t * 147f * Tau) * 0.35f) * env
                            + n * 2f * Mathf.Exp(-t * 22f);
                    });
                case SfxId.FireballLaunch:
                    return MakeFiltered("FireballLaunch", 1.4f, rng, 0.25f, (t, n) => {
                        // A rush of noise over 1.3 s, plus a low drop from 120 toward 36 Hz.
                        float rush = n * 2.2f * Env(t, 0.02f, 1.3f) + Mathf.Sin(PitchDrop(t, 120f, 36f, 6f) * Tau) * 1.3f * Env(t, 0.003f, 0.6f);
                        // A fast noise crack at the launch.
                        float crack = n * 1.5f * Mathf.Exp(-t * 28f);
                        return rush + crack;
                    });
                case SfxId.FireballBoom:
                {
                    // Crack, low drone, debris noise, two aftershocks and scattered late crackle.
                    var deb = new System.Random(6150);
                    float lp = 0f;
                    return MakeFiltered("FireballBoom", 6.5f, rng, 0.03f, (t, n) => {
                        float crack = (float)(deb.NextDouble() * 2 - 1);
                        lp += (crack - lp) * 0.5f;
                        // The opening crack is raw noise from the fixed-seed generator plus its
                        // low-pass, dying at 26.
                        float init = (crack * 0.8f + lp * 0.4f) * Mathf.Exp(-t * 26f);
                        float drone = Mathf.Sin(PitchDrop(t, 64f, 19f, 1.5f) * Tau) * Mathf.Exp(-t * 0.85f) * 1.5f;
                        float debris = n * 4.2f * Mathf.Exp(-t * 0.5f) * (0.65f + 0.35f * Mathf.Sin(t * 8f));
                        // Aftershocks at 0.45 s (50 → 18 Hz) and at 1.05 s (42 → 16 Hz).
                        float aft = t > 0.45f ? Mathf.Sin(PitchDrop(t - 0.45f, 50f, 18f, 2f) * Tau) * Mathf.Exp(-(t - 0.45f) * 1.2f) * 0.6f : 0f;
                        float aft2 = t > 1.05f ? Mathf.Sin(PitchDrop(t - 1.05f, 42f, 16f, 2f) * Tau) * Mathf.Exp(-(t - 1.05f) * 1.4f) * 0.4f : 0f;
                        // From 0.6 s, steps of 1/55 s whose scattered index has its top four bits
                        // below 3 (3 of 16) get a rubble crackle.
                        float rubble = t > 0.6f && ((uint)Mathf.FloorToInt(t * 55f) * 2654435761u >> 28) < 3
                            ? crack * 0.5f * Mathf.Exp(-(t - 0.6f) * 0.6f)
                            : 0f;
                        // Tanh after a 1.5 gain keeps the dense sum within (−1, 1).
                        return (float)Math.Tanh((init + drone + debris + aft + aft2 + rubble) * 1.5f);
                    });
                }
                case SfxId.Hurt:
                    return MakeFiltered("Hurt", 0.34f, rng, 0.4f, (t, n) => {
                        float knock = Mathf.Sin(PitchDrop(t, 240f, 62f, 15f) * Tau) * Env(t, 0.002f, 0.28f);
                        float slap = n * 2f * Env(t, 0.001f, 0.06f);
                        float buzz = Square(t * Mathf.Lerp(150f, 95f, t / 0.2f)) * 0.22f * Env(t, 0.004f, 0.2f);
                        // A knock dropping from 240 toward 62 Hz, a 60 ms slap, and a falling
                        // buzz, soft-clipped after a 1.8 gain.
                        return (float)Math.Tanh((knock + slap + buzz) * 1.8f);
                    });
                case SfxId.Heartbeat:
                    // Lub-dub: two low thumps.
                    return MakeFiltered("Heartbeat", 0.5f, rng, 0.06f,
                        (t, n) => Beat(t, 80f, n) + 0.7f * Beat(t - 0.18f, 72f, n));
                case SfxId.XpTick:
                    return Make("XpTick", 0.16f, rng, (t, n) => {
                        // Soft C6 blip.
                        return (Mathf.Sin(t * 1047f * Tau) + 0.35f * Mathf.Sin(t * 2094f * Tau) * Mathf.Exp(-t * 30f)
                            + 0.22f * Mathf.Sin(t * 2890f * Tau) * Mathf.Exp(-t * 55f)) * Mathf.Exp(-t * 26f) * Mathf.Clamp01(t / 0.0015f);
                    });
                case SfxId.LevelUp:
                    return Make("LevelUp", 1.6f, rng, (t, n) => {
                        // Bright D-major arpeggio with a shimmer tail.
                        float body = n * 0.5f * Mathf.Clamp01(t / 0.16f) * Mathf.Exp(-Mathf.Max(0f, t - 0.16f) * 30f)
                            + Mathf.Sin(PitchDrop(t, 160f, 55f, 14f) * Tau) * 0.7f * Env(t, 0.004f, 0.3f);
                        float[] notes = { 587f, 740f, 880f, 1175f };
                        float chord = 0f;
                        for (int i = 0; i < notes.Length; i++)
                        {
                            // Notes start at 50 ms, 55 ms apart.
                            float s = t - 0.05f - i * 0.055f;
                            if (s <= 0f) continue;
                            float f = notes[i];
                            chord += (Mathf.Sin(s * f * Tau) + 0.45f * Mathf.Sin(s * f * 2f * Tau) + 0.2f * Mathf.Sin(s * f * 3.01f * Tau))
                                * Mathf.Exp(-s * (i == notes.Length - 1 ? 3f : 9f)) * Mathf.Clamp01(s / 0.003f) * 0.45f;
                        }
                        float shimmer = 0f;
                        // The shimmer begins at 0.27 s, fades in over 20 ms, and wobbles at 31
                        // rad/s.
                        float u = t - 0.27f;
                        if (u > 0f)
                        {
                            foreach (var f in new[] { 880f, 1175f, 1480f, 1760f })
                                shimmer += Mathf.Sin(u * f * Tau) + 0.3f * Mathf.Sin(u * f * 2f * Tau);
                            shimmer *= 0.13f * (0.75f + 0.25f * Mathf.Sin(u * 31f)) * Mathf.Exp(-u * 2.4f) * Mathf.Clamp01(u / 0.02f);
                        }
                        return body + chord + shimmer;
                    });
                case SfxId.CardDeal:
                    return MakeFiltered("CardDeal", 0.11f, rng, 0.55f,
                        (t, n) => n * 1.3f * Env(t, 0.004f, 0.07f) + Mathf.Sin(PitchDrop(t, 700f, 260f, 40f) * Tau) * 0.35f * Env(t, 0.001f, 0.06f));
                case SfxId.CardRare:
                    return Make("CardRare", 0.9f, rng, (t, n) => {
                        // Three-note arpeggio with a sparkle tail.
                        float note = 0f;
                        float[] f = { 1568f, 2093f, 2637f };
                        for (int i = 0; i < f.Length; i++)
                        {
                            // Notes enter 60 ms apart, each with a 2 ms attack.
                            float s = t - i * 0.06f;
                            if (s <= 0f) continue;
                            note += Mathf.Sin(s * f[i] * Tau) * Mathf.Exp(-s * 11f) * Mathf.Clamp01(s / 0.002f);
                        }
                        // The sparkle tail starts at 0.12 s and fades in over 30 ms.
                        float sparkle = t - 0.12f;
                        float tail = sparkle > 0f
                            ? (Mathf.Sin(sparkle * 3136f * Tau) + Mathf.Sin(sparkle * 3951f * Tau)) * 0.25f * (0.6f + 0.4f * Mathf.Sin(sparkle * 45f)) * Mathf.Exp(-sparkle * 4f) * Mathf.Clamp01(sparkle / 0.03f)
                            : 0f;
                        return note * 0.5f + tail;
                    });
                case SfxId.BuildSting:
                {
                    // Horn swell over a deep sub pulse.
                    float[] chord = { 220f, 277.2f, 329.6f, 440f, 554.4f }; // A C# E A C#
                    return Make("BuildSting", 1.9f, rng, (t, n) => {
                        if (t < 0.1f)
                        {
                            // A 0.1 s noise lead-in rising with the square of progress.
                            float p = t / 0.1f;
                            return n * 0.5f * p * p;
                        }
                        float u = t - 0.1f;
                        // The sub drops from 110 toward 38 Hz, measured from the end of the
                        // lead-in.
                        float sub = Mathf.Sin(PitchDrop(u, 110f, 38f, 7f) * Tau) * 0.9f * Env(u, 0.003f, 0.9f);
                        float vib = 1f + 0.004f * Mathf.Sin(u * 33f) * Mathf.Clamp01((u - 0.3f) * 3f);
                        float horn = 0f;
                        foreach (var f in chord)
                            for (int k = 1; k <= 6; k++)
                                horn += Mathf.Sin(u * f * k * vib * Tau) / k * Mathf.Exp(-u * k * 0.8f);
                        // Harmonic k of each chord note is weighted 1/k and decays k times faster.
                        // The horn fades in over 15 ms.
                        horn *= 0.16f * Mathf.Clamp01(u / 0.015f) * Mathf.Exp(-u * 1.3f);
                        float breath = n * 0.35f * Mathf.Exp(-u * 5f);
                        return (float)Math.Tanh((sub + horn + breath) * 1.2f);
                    });
                }
                default:
                    // Ids without a case above go to each group in turn, and the first non-null
                    // clip is used.
                    var fly = SynthesiseFly(id, rng);
                    if (fly != null) return fly;
                    var pack = SynthesisePack(id, rng);
                    if (pack != null) return pack;
                    var bal = SynthesiseBalloon(id, rng);
                    if (bal != null) return bal;
                    var ping = SynthesisePickupPing(id, rng);
                    if (ping != null) return ping;
                    var sl = SynthesiseSlide(id, rng);
                    if (sl != null) return sl;
                    // 0.01 s is 220 samples of 0. The peak stays at its 0.0001 floor, so the gain
                    // of 8500 leaves them silent.
                    return Make("Silence", 0.01f, rng, (t, n) => 0f);
            }
        }

        /// <summary>
        /// Rises linearly from 0 to 1 over attack, then falls linearly to 0 at length and stays
        /// there. Example: Env(0.01, 0.002, 0.04) = 1 − 0.008/0.038 ≈ 0.79. With attack 0, t = 0
        /// takes the decay branch and gives 1.
        /// </summary>
        private static float Env(float t, float attack, float length)
            => t < attack ? t / Mathf.Max(attack, 0.0001f) : Mathf.Clamp01(1f - (t - attack) / Mathf.Max(length - attack, 0.0001f));

        /// <summary>
        /// Square wave with phase in cycles: +1 for the first half of each cycle, −1 for the
        /// second.
        /// </summary>
        private static float Square(float phase) => Mathf.Repeat(phase, 1f) < 0.5f ? 1f : -1f;
        /// <summary>
        /// Returns phase in cycles for a frequency that starts at from and eases toward to at rate
        /// speed, f(t) = to + (from − to)·e^(−speed·t). Example (520, 140, 18) at 0.1 s: 140 + 380
        /// × 0.165 ≈ 203 Hz.
        /// </summary>
        private static float PitchDrop(float t, float from, float to, float speed)
            => to * t + (from - to) * (1f - Mathf.Exp(-t * speed)) / speed;

        /// <summary>Bell note: fundamental with two slightly detuned overtones, fast attack, exponential decay.</summary>
        private static float Bell(float lt, float f) => lt <= 0f ? 0f
            : (Mathf.Sin(lt * f * Tau) + 0.5f * Mathf.Sin(lt * f * 2.01f * Tau)
               + 0.25f * Mathf.Sin(lt * f * 3.98f * Tau))
              * Mathf.Exp(-lt * 6f) * Mathf.Clamp01(lt / 0.002f);

        /// <summary>Four-harmonic organ-like tone.</summary>
        private static float Organ(float lt, float f)
            => Mathf.Sin(lt * f * Tau) + 0.5f * Mathf.Sin(lt * f * 2f * Tau) + 0.33f * Mathf.Sin(lt * f * 3f * Tau) + 0.2f * Mathf.Sin(lt * f * 4f * Tau);

        /// <summary>One pickup chime note with a low knock and a noise tick.</summary>
        private static float PickupNote(float s, float f, float noise) => s <= 0f ? 0f
            : (Mathf.Sin(s * f * Tau) + 0.3f * Mathf.Sin(s * f * 2f * Tau) * Mathf.Exp(-s * 25f)) * Mathf.Exp(-s * 14f) * Mathf.Clamp01(s / 0.004f)
              + Mathf.Sin(PitchDrop(s, 260f, 130f, 30f) * Tau) * 0.45f * Env(s, 0.003f, 0.07f)
              + noise * 0.25f * Env(s, 0.002f, 0.02f);

        /// <summary>One heartbeat thump.</summary>
        private static float Beat(float s, float from, float noise) => s <= 0f ? 0f
            : (Mathf.Sin(PitchDrop(s, from, 42f, 12f) * Tau) + 0.4f * Mathf.Sin(PitchDrop(s, from * 2f, 84f, 12f) * Tau)) * Env(s, 0.008f, 0.15f)
              + noise * 0.8f * Env(s, 0.004f, 0.06f);

        /// <summary>
        /// Smoothing of 1 makes the noise argument plain white noise for each sample.
        /// </summary>
        private static AudioClip Make(string name, float length, System.Random rng, Sample sample)
            => MakeFiltered(name, length, rng, 1f, sample);

        /// <summary>Renders a mono clip, feeding each sample smoothed noise, then normalises the peak to 0.85.</summary>
        private static AudioClip MakeFiltered(string name, float length, System.Random rng, float smoothing, Sample sample)
        {
            // One sample per 1/Rate s, with at least one; 0.5 s gives 11025 samples.
            int count = Mathf.Max(1, (int)(Rate * length));
            float[] data = new float[count];
            float noise = 0f;
            // The starting peak avoids dividing by zero, so an all-zero render stays zero.
            float peak = 0.0001f;
            for (int i = 0; i < count; i++)
            {
                float white = (float)(rng.NextDouble() * 2 - 1);
                // One-pole low-pass: smoothing 1 passes white noise, while small values such as
                // 0.05 leave a dark rumble.
                noise += (white - noise) * smoothing;
                // Each index is passed once, in order, as t = i / Rate, which the stateful lambdas
                // rely on.
                data[i] = sample(i / (float)Rate, noise);
                peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            }
            // Scales the loudest sample to 0.85; a peak of 1.7 gives a gain of 0.5.
            float gain = 0.85f / peak;
            for (int i = 0; i < count; i++) data[i] *= gain;
            // Mono and not streamed, so the samples live in memory for GetData and SetData.
            var clip = AudioClip.Create("Sfx " + name, count, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>Renders a seamless loop: the tail past <paramref name="length"/> is crossfaded into the start.</summary>
        private static AudioClip MakeLoop(string name, float length, float fade, System.Random rng, float smoothing, Sample sample)
        {
            int count = Mathf.Max(1, (int)(Rate * length));
            // The fade is at least one sample and no longer than the loop. SlideWind's 0.6 s fade
            // on a 4 s loop is 13230 of 88200 samples.
            int fadeCount = Mathf.Clamp((int)(Rate * fade), 1, count);
            // Renders fadeCount samples past the end, so the lambdas' state runs on into a tail
            // that continues smoothly from the last kept sample.
            float[] raw = new float[count + fadeCount];
            float noise = 0f;
            float peak = 0.0001f;
            for (int i = 0; i < count + fadeCount; i++)
            {
                float white = (float)(rng.NextDouble() * 2 - 1);
                noise += (white - noise) * smoothing;
                raw[i] = sample(i / (float)Rate, noise);
            }
            // Blends the tail into the start.
            for (int i = 0; i < fadeCount; i++)
            {
                float k = (float)i / fadeCount;
                // At i = 0 the blend is entirely raw[count], which directly follows raw[count −
                // 1], so wrapping from the last sample back to the first is continuous. By the end
                // of the fade the start is its own signal again.
                raw[i] = raw[i] * k + raw[count + i] * (1f - k);
            }
            // The peak is taken after the crossfade and only over the samples kept, so the
            // normalised loop peaks at 0.85.
            for (int i = 0; i < count; i++) peak = Mathf.Max(peak, Mathf.Abs(raw[i]));
            float[] data = new float[count];
            float gain = 0.85f / peak;
            // The tail beyond count is dropped here; it survives only inside the blended start.
            for (int i = 0; i < count; i++) data[i] = raw[i] * gain;
            var clip = AudioClip.Create("Sfx " + name, count, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
