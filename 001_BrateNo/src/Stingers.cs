/*
 * Builds short sound effects and loops from code, one per StingerId, and plays them. Clip resolves
 * an id to an Override, then to the cached synthesized clip, and only otherwise calls Make. Make
 * fills a sample buffer in one switch case per id, normalizes it to a trimmed peak, wraps it in a
 * mono AudioClip and records its measured loudness for level matching. Play sends a one-shot
 * through one of two pools, PlayAt spawns a positional source that destroys itself, and Loop
 * attaches a looping source to a host. Each id seeds its own random generator, so rebuilding an id
 * yields the same samples.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Procedural one-shots and loops: samples are synthesized on first use and cached per id.
    public static class Stingers
    {
        /// <summary>
        /// Sample rate for every synthesized buffer and for the Biquad coefficients; a time t in
        /// seconds is sample index i / Rate, so one second is 22050 samples.
        /// </summary>
        const int Rate = 22050;

        // Optional authored replacements, keyed by id: such a clip is used in place of the
        // synthesized one.
        public static readonly Dictionary<StingerId, AudioClip> Override = new();

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so the clip and loudness
        /// caches start empty in each play session even when the domain is kept between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { clips.Clear(); loudness.Clear(); }

        public static AudioClip Clip(StingerId id)
        {
            // Unity's bool conversion treats a destroyed clip as false, so a destroyed override or
            // cached clip falls through to the next source instead of being returned.
            if (Override.TryGetValue(id, out var custom) && custom) return custom;
            if (clips.TryGetValue(id, out var clip) && clip) return clip;
            // A miss, or a cached clip that was destroyed, is synthesized anew and overwrites the
            // entry; Make also gives the new clip its own loudness entry.
            clip = Make(id);
            clips[id] = clip;
            return clip;
        }

        // A synthesized clip is level-matched by its measured loudness; any other clip plays at
        // the given volume.
        static float Level(AudioClip clip, float volume) =>
            loudness.TryGetValue(clip, out var db) ? AudioMix.Level(db, volume) : volume;

        // A 2D one-shot on the effects or the ambience pool.
        public static void Play(StingerId id, float volume = 1, float pitch = 1,
            AudioBus bus = AudioBus.Effects)
        {
            // A muted bus or a volume of zero or below returns before Clip runs, so nothing is
            // synthesized for a sound that would be silent.
            if (AudioMix.Off(bus) || volume <= 0) return;
            var clip = Clip(id);
            // Any bus other than Ambience goes through the effects pool.
            var pool = bus == AudioBus.Ambience ? ambient : scares;
            pool.Play(clip, Level(clip, volume), pitch);
        }

        public static AudioSource PlayAt(StingerId id, Vector3 position, float volume = 1,
            float maxDistance = 30, float pitch = 1, AudioBus bus = AudioBus.Effects)
        {
            // Returns null in the muted case, so callers must check the result before using the
            // source.
            if (AudioMix.Off(bus) || volume <= 0) return null;
            var clip = Clip(id);
            var go = new GameObject($"Stinger {id}");
            // Parents under World.Root when it exists; otherwise the object stays at the scene
            // root.
            if (World.Root) go.transform.SetParent(World.Root);
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1;
            // Linear rolloff falls to silence at maxDistance; full volume holds within 2 units.
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2;
            src.maxDistance = maxDistance;
            src.pitch = pitch;
            // The volume is handed to AudioMix.Track with the bus, level-matched by Level, rather
            // than set on the source here.
            AudioMix.Track(src, bus, Level(clip, volume));
            src.Play();
            // Lifetime is the clip length stretched by pitch plus a margin: a 1.8 s clip at pitch
            // 0.5 lives 1.8 / 0.5 + 0.2 = 3.8 s; a pitch at or below 0.1 counts as 0.1, so the
            // division never blows up or turns negative.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
            return src;
        }

        // A looping 3D source that stays with its host until the caller stops or destroys it.
        public static AudioSource Loop(StingerId id, Transform parent, float volume,
            float maxDistance)
        {
            // Unlike PlayAt there is no early return, so a source is always added, to the host
            // itself; it moves with the host and lasts until the caller removes it or the host.
            var src = parent.gameObject.AddComponent<AudioSource>();
            src.clip = Clip(id);
            src.loop = true;
            src.spatialBlend = 1;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.5f;
            src.maxDistance = maxDistance;
            // Scaled by the ambience gain directly, not level-matched by measured loudness.
            src.volume = volume * GameSettings.AmbienceGain;
            // A random start within the first 90% of the clip keeps several hosts playing the same
            // loop out of step.
            src.time = UnityEngine.Random.Range(0, src.clip.length * 0.9f);
            src.Play();
            return src;
        }

        // Per-clip trim in dB below the 0.9 peak ceiling of the synthesis.
        static float TrimDb(StingerId id) => id switch
        {
            StingerId.Whisper => -2,
            StingerId.Choir => -2,
            _ => 0
        };

        static AudioClip Make(StingerId id)
        {
            // Seeding from the id gives each id a fixed sequence, so every Noise() and rng draw in
            // its case repeats on a rebuild.
            var rng = new System.Random((int)id * 7919 + 3);
            float Noise() => (float)(rng.NextDouble() * 2 - 1);
            float[] d;

            // Every case assigns d before break, and the default case covers any id without its
            // own recipe; sample values are unscaled until Normalize sets the final peak after the
            // switch.
            switch (id)
            {
            case StingerId.Screech:
            {
                d = Buffer(1.8f);
                // Six sawtooth voices are summed and divided by their count; each keeps its own
                // phase accumulator so the rising pitch never jumps.
                var notes = new[] { 880f, 932f, 988f, 1046f, 1244f, 1318f };
                var phase = new float[notes.Length];
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    // The attack 1 − e^(−80t) reaches about 63% at 12.5 ms and e^(−1.6t) then
                    // decays it; the noise burst below fades far faster at e^(−25t).
                    var env = (1 - Mathf.Exp(-t * 80)) * Mathf.Exp(-t * 1.6f);
                    var flutter = 0.75f + 0.25f * Mathf.Sin(t * Mathf.PI * 2 * 13);
                    float s = 0;
                    for (var n = 0; n < notes.Length; n++)
                    {
                        // Pitch rises 35% per second, so the first voice goes from 880 Hz at t = 0
                        // to 1188 Hz at t = 1, with a small wobble offset per voice by n.
                        var f = notes[n] * (1 + 0.35f * t) * (1 + 0.004f * Mathf.Sin(t * 40 + n));
                        phase[n] += f / Rate;
                        // phase % 1 runs 0..1, and × 2 − 1 turns it into a saw in −1..1.
                        s += (phase[n] % 1) * 2 - 1;
                    }
                    d[i] = s / notes.Length * env * flutter + Noise() * 0.25f *
                        Mathf.Exp(-t * 25);
                }
                break;
            }
            case StingerId.Shriek:
            {
                d = Buffer(1.3f);
                float p1 = 0, p2 = 0;
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    // Pitch glides from 1700 to 2700 Hz over the first half second, since t × 2
                    // clamps at 1, with a 23 Hz wobble of ±90 Hz.
                    var f = Mathf.Lerp(1700, 2700, Mathf.Min(1, t * 2)) +
                        Mathf.Sin(t * Mathf.PI * 2 * 23) * 90;
                    p1 += f / Rate;
                    // The second sine runs at 1.49 times the first and at half its level.
                    p2 += f * 1.49f / Rate;
                    var env = (1 - Mathf.Exp(-t * 60)) * Mathf.Exp(-t * 2.2f);
                    d[i] = (Mathf.Sin(p1 * Mathf.PI * 2) * 0.6f +
                        Mathf.Sin(p2 * Mathf.PI * 2) * 0.3f + Noise() * 0.2f) * env;
                }
                break;
            }
            case StingerId.Scream:
            {
                d = Buffer(1.9f);
                float phase = 0;
                var f1 = new Biquad(950, 6);
                var f2 = new Biquad(2500, 8);
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    // Pitch rises from 420 to 620 Hz up to 1.2 s, then falls to 300 Hz at 1.9 s,
                    // the buffer end, where (1.9 − 1.2) / 0.7 = 1.
                    var f = t < 1.2f ? Mathf.Lerp(420, 620, t / 1.2f) :
                        Mathf.Lerp(620, 300, (t - 1.2f) / 0.7f);
                    f += Mathf.Sin(t * Mathf.PI * 2 * 6.5f) * 18;
                    phase += f / Rate;
                    var saw = (phase % 1) * 2 - 1 + Noise() * 0.35f;
                    // Full level holds until 1.4 s, then decays over the last half second.
                    var env = (1 - Mathf.Exp(-t * 30)) *
                        (t < 1.4f ? 1f : Mathf.Exp(-(t - 1.4f) * 6));
                    // Each Biquad keeps its own history, so each filter is fed exactly one sample
                    // per iteration.
                    d[i] = (f1.Process(saw) * 0.6f + f2.Process(saw) * 0.4f) * env;
                }
                break;
            }
            case StingerId.Boom:
            {
                d = Buffer(3);
                float f = 0, lp = 0;
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    // Frequency starts at 28 + 40 = 68 Hz and settles toward 28 Hz as the
                    // exponential fades.
                    f += (28 + 40 * Mathf.Exp(-t * 3)) / Rate;
                    // A leaky integrator of noise: each step adds a little noise and divides by
                    // 1.02, leaving a slow low-frequency drift, scaled by 5 below.
                    lp = (lp + 0.02f * Noise()) / 1.02f;
                    d[i] = (Mathf.Sin(f * Mathf.PI * 2) * 0.8f + lp * 5) * Mathf.Exp(-t * 1.5f) +
                        Noise() * Mathf.Exp(-t * 40) * 0.5f;
                }
                break;
            }
            case StingerId.Slam:
            {
                d = Buffer(1);
                float lp = 0;
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    // One-pole low-pass of noise; its 0.2 coefficient lets more high frequencies
                    // through than the 0.12 of the default case.
                    lp += (Noise() - lp) * 0.2f;
                    d[i] = lp * 2 * Mathf.Exp(-t * 28) +
                        Mathf.Sin(t * Mathf.PI * 2 * 75) * Mathf.Exp(-t * 11) +
                        Mathf.Sin(t * Mathf.PI * 2 * 210) * 0.3f * Mathf.Exp(-t * 9);
                }
                break;
            }
            case StingerId.Bell:
            {
                d = Buffer(7);
                // The three arrays are read at the same index n, so they must stay the same
                // length; each partial is a ratio of 196 Hz, and higher partials decay faster.
                var ratio = new[] { 0.5f, 1f, 1.183f, 1.506f, 2f, 2.514f, 2.662f, 3.011f, 4.166f };
                var amp = new[] { 0.5f, 0.8f, 0.45f, 0.35f, 0.4f, 0.2f, 0.18f, 0.12f, 0.08f };
                var decay = new[] { 0.35f, 0.5f, 0.7f, 0.9f, 1.1f, 1.5f, 1.7f, 2.2f, 3f };
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    var s = 0f;
                    for (var n = 0; n < ratio.Length; n++)
                        s += Mathf.Sin(t * Mathf.PI * 2 * 196 * ratio[n] *
                            (1 + 0.002f * Mathf.Sin(t * 3 + n))) * amp[n] *
                            Mathf.Exp(-t * decay[n]);
                    d[i] = s + Noise() * 0.3f * Mathf.Exp(-t * 60);
                }
                break;
            }
            case StingerId.Whisper:
            {
                d = Buffer(7);
                var f1 = new Biquad(2800, 1.5f);
                var f2 = new Biquad(1200, 2);
                float env = 0, target = 0, next = 0;
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    // At each scheduled time a new target is drawn, 70% of the time a level in
                    // 0.2..1 and otherwise silence, and held for 0.08 to 0.30 s.
                    if (t >= next)
                    {
                        target = rng.NextDouble() < 0.7 ? (float)rng.NextDouble() * 0.8f + 0.2f : 0;
                        next = t + (float)(0.08 + rng.NextDouble() * 0.22);
                    }
                    // The envelope closes 0.15% of the gap to its target per sample, about 667
                    // samples or 30 ms to cover 63%, so the gates fade rather than click.
                    env += (target - env) * 0.0015f;
                    var n = Noise();
                    d[i] = (f1.Process(n) * 0.7f + f2.Process(n) * 0.3f) * env;
                }
                // Crossfade shortens the 7 s buffer to 6.5 s so its end runs into its start.
                Crossfade(ref d);
                break;
            }
            case StingerId.Heartbeat:
            {
                d = Buffer(1.1f);
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    // Two thumps, the second from 0.3 s at 0.75 of the level; lt restarts there so
                    // each thump gets its own pitch drop from 78 Hz toward 48 Hz.
                    var env = t < 0.3f ? Mathf.Exp(-t * 18) : Mathf.Exp(-(t - 0.3f) * 20) * 0.75f;
                    var lt = t < 0.3f ? t : t - 0.3f;
                    var f = 48 + 30 * Mathf.Exp(-lt * 30);
                    d[i] = Mathf.Sin(lt * Mathf.PI * 2 * f) * env;
                }
                break;
            }
            case StingerId.Creak:
            case StingerId.Grind:
            {
                // Creak and Grind share this recipe; heavy selects a longer buffer, lower rates,
                // added noise and a stronger low-pass.
                var heavy = id == StingerId.Grind;
                d = Buffer(heavy ? 1.4f : 1.2f);
                float phase = 0;
                float lp = 0;
                var rate = heavy ? 55f : 110f;
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    // At 0.002 per sample this averages about 44 jumps a second; new rates fall in
                    // 80..170 for Creak and 40..80 for Grind.
                    if (rng.NextDouble() < 0.002) // now and then jump to a new rate
                        rate = (heavy ? 40 : 80) + (float)rng.NextDouble() * (heavy ? 40 : 90);
                    phase += rate / Rate;
                    var saw = (phase % 1) * 2 - 1;
                    var s = saw * (0.6f + 0.4f * Noise()) + (heavy ? Noise() * 0.6f : 0f);
                    lp += (s - lp) * (heavy ? 0.08f : 0.15f);
                    // A half-sine hump over the whole buffer, zero at both ends, so the sound
                    // swells and dies without a click.
                    var env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / (d.Length / (float)Rate)));
                    d[i] = lp * env;
                }
                break;
            }
            case StingerId.Snuff:
            {
                d = Buffer(0.4f);
                float z = 0, prev = 0;
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    var n = Noise();
                    z = 0.9f * (z + n - prev); // differentiated noise: thins fast
                    prev = n;
                    // The 1 − e^(−200t) attack softens the onset, and e^(−14t) leaves well under
                    // 1% by the 0.4 s end.
                    d[i] = z * Mathf.Exp(-t * 14) * (1 - Mathf.Exp(-t * 200));
                }
                break;
            }
            case StingerId.Moan:
            {
                d = Buffer(2.6f);
                float phase = 0;
                var f1 = new Biquad(500, 5);
                var f2 = new Biquad(900, 6);
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    // Pitch sinks from 120 to 85 Hz over 2.6 s with a slight wobble; the 2.6 here
                    // and in the envelope must match the buffer length.
                    var f = Mathf.Lerp(120, 85, t / 2.6f) + Mathf.Sin(t * 30) * 4;
                    phase += f / Rate;
                    var saw = (phase % 1) * 2 - 1 + Noise() * 0.2f;
                    var env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 2.6f));
                    d[i] = (f1.Process(saw) + f2.Process(saw) * 0.6f) * env;
                }
                break;
            }
            case StingerId.Rumble:
            {
                d = Buffer(2.2f);
                float lp = 0;
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    // The same leaky noise integrator as Boom, scaled by 7 and mixed with a steady
                    // 38 Hz tone under a half-sine hump.
                    lp = (lp + 0.02f * Noise()) / 1.02f;
                    var env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 2.2f));
                    d[i] = (lp * 7 + Mathf.Sin(t * Mathf.PI * 2 * 38) * 0.4f) * env;
                }
                break;
            }
            case StingerId.Howl:
            {
                d = Buffer(3.6f);
                var f1 = new Biquad(700, 4);
                var f2 = new Biquad(1500, 5);
                var phase = new float[3];
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    float s = 0;
                    for (var v = 0; v < 3; v++)
                    {
                        // Three voices enter 0.32 s apart and each lasts 2.9 s, so the last ends
                        // at 0.64 + 2.9 = 3.54 s, inside the 3.6 s buffer.
                        var lt = t - v * 0.32f;
                        if (lt < 0 || lt > 2.9f) continue;
                        var peak = 520 + v * 40;
                        // Each voice climbs from 260 Hz to its peak of 520, 560 or 600 Hz along a
                        // square-root curve in 0.8 s, then slides to 360 Hz by 2.9 s.
                        var f = lt < 0.8f ? Mathf.Lerp(260, peak, Mathf.Sqrt(lt / 0.8f)) :
                            Mathf.Lerp(peak, 360, (lt - 0.8f) / 2.1f);
                        f += Mathf.Sin(lt * Mathf.PI * 2 * (5 + v)) * 9;
                        phase[v] += f / Rate;
                        // A 0.18 s fade-in and a 0.9 s fade-out per voice.
                        var env = Mathf.Clamp01(lt / 0.18f) * Mathf.Clamp01((2.9f - lt) / 0.9f);
                        s += (Mathf.Sin(phase[v] * Mathf.PI * 2) * 0.7f +
                            ((phase[v] % 1) * 2 - 1) * 0.3f) * env;
                    }
                    s += Noise() * 0.04f;
                    d[i] = f1.Process(s) * 0.7f + f2.Process(s) * 0.4f + s * 0.25f;
                }
                break;
            }
            case StingerId.Lullaby:
            {
                d = Buffer(7.6f);
                var melody = new[] { 440f, 523.25f, 659.25f, 880f, 783.99f, 659.25f, 523.25f, 587.33f,
                    659.25f, 587.33f, 493.88f, 415.3f, 440f };
                var ontimes = new[] { 0f, 0.42f, 0.84f, 1.26f, 1.68f, 2.1f, 2.52f, 2.94f,
                    3.78f, 4.2f, 4.62f, 5.04f, 5.46f };
                // Notes are added on top of each other in d, since each rings up to 2.2 s but
                // starts 0.42 s after the one before; melody and ontimes must stay the same
                // length.
                for (var n = 0; n < melody.Length; n++)
                {
                    // Each note is detuned at random by up to ±1.5%.
                    var f = melody[n] * (1 + ((float)rng.NextDouble() - 0.5f) * 0.03f);
                    var start = (int)(ontimes[n] * Rate);
                    for (var i = start; i < d.Length; i++)
                    {
                        var t = (i - start) / (float)Rate;
                        // Stops a note after 2.2 s; the last note, starting at 5.46 s, is instead
                        // cut by the loop bound at the 7.6 s buffer end.
                        if (t > 2.2f) break;
                        var ph = 2 * Mathf.PI * f * (1 + 0.004f * Mathf.Sin(i / (float)Rate * 5)) * t;
                        // A fundamental plus partials at 3 and 6.04 times it, each fading faster,
                        // while 1 − e^(−400t) softens every onset.
                        d[i] += (Mathf.Sin(ph) * Mathf.Exp(-t * 2.6f) +
                            Mathf.Sin(ph * 3) * 0.3f * Mathf.Exp(-t * 6) +
                            Mathf.Sin(ph * 6.04f) * 0.12f * Mathf.Exp(-t * 11)) *
                            (1 - Mathf.Exp(-t * 400));
                    }
                }
                break;
            }
            case StingerId.Clank:
            {
                d = Buffer(1.4f);
                var modes = new[] { 173f, 461f, 788f, 1213f, 1747f, 2390f };
                var decays = new[] { 3f, 5f, 7f, 9f, 12f, 16f };
                // Three strikes at 0, 0.13 and 0.21 s; the later two are weighted 0.35, and every
                // mode is raised by (1 + at), so the strike at 0.13 s rings 13% higher.
                foreach (var at in new[] { 0f, 0.13f, 0.21f })
                {
                    var w = at == 0 ? 1f : 0.35f;
                    var start = (int)(at * Rate);
                    for (var i = start; i < d.Length; i++)
                    {
                        var t = (i - start) / (float)Rate;
                        float s = 0;
                        for (var m = 0; m < modes.Length; m++)
                            s += Mathf.Sin(t * Mathf.PI * 2 * modes[m] * (1 + at)) *
                                Mathf.Exp(-t * decays[m]) / (m + 1);
                        d[i] += (s + Noise() * Mathf.Exp(-t * 80) * 0.8f) * w;
                    }
                }
                break;
            }
            case StingerId.Choir:
            {
                d = Buffer(7);
                var notes = new[] { 110f, 164.81f, 220f, 261.63f, 329.63f };
                var phase = new float[notes.Length];
                var f1 = new Biquad(320, 3);
                var f2 = new Biquad(800, 4);
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    float s = 0;
                    for (var n = 0; n < notes.Length; n++)
                    {
                        // Each of the five voices has its own slow vibrato rate and phase.
                        var baseF = notes[n] * (1 + 0.006f * Mathf.Sin(t * (4.5f + n * 0.7f) + n));
                        phase[n] += baseF / Rate;
                        // saw through a slowly moving window: a person forming vowels
                        var win = 0.6f + 0.4f * Mathf.Sin(t * (0.6f + n * 0.13f) + n * 1.7f);
                        s += ((phase[n] % 1) * 2 - 1) * win;
                    }
                    s = s / notes.Length + Noise() * 0.05f;
                    d[i] = f1.Process(s) * 0.8f + f2.Process(s) * 0.35f;
                }
                // Shortened to 6.5 s for looping, and TrimDb lowers its peak by 2 dB.
                Crossfade(ref d);
                break;
            }
            case StingerId.Hum:
            {
                d = Buffer(7);
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    var w = 2 * Mathf.PI * t;
                    // The 55 and 55.6 Hz tones beat against each other 0.6 times a second.
                    var bass = Mathf.Sin(w * 55) + Mathf.Sin(w * 55.6f) + 0.6f * Mathf.Sin(w * 82.4f) +
                        0.4f * Mathf.Sin(w * 110.3f);
                    // Three high tones each swell and fade at their own slow rate.
                    var buzz = Mathf.Sin(w * 1318.5f) * (0.5f + 0.5f * Mathf.Sin(t * 1.3f)) +
                        Mathf.Sin(w * 1975.5f) * (0.5f + 0.5f * Mathf.Sin(t * 0.9f + 2)) +
                        Mathf.Sin(w * 2637f) * (0.5f + 0.5f * Mathf.Sin(t * 2.1f + 4));
                    d[i] = bass * 0.25f + buzz * 0.05f + Noise() * 0.015f;
                }
                Crossfade(ref d);
                break;
            }
            default:
            {
                // Any id without a case gets this 0.7 s thud of low-passed noise and a 60 Hz tone.
                d = Buffer(0.7f);
                float lp = 0;
                for (var i = 0; i < d.Length; i++)
                {
                    var t = i / (float)Rate;
                    lp += (Noise() - lp) * 0.12f;
                    d[i] = lp * 2.5f * Mathf.Exp(-t * 7) +
                        Mathf.Sin(t * Mathf.PI * 2 * 60) * Mathf.Exp(-t * 14);
                }
                break;
            }
            }
            // The peak is 0.9 scaled by the trim; for −2 dB, 10^(−2/20) ≈ 0.794, giving a peak
            // near 0.715.
            Normalize(d, 0.9f * Mathf.Pow(10, TrimDb(id) / 20f));
            // Mono, not streamed, at Rate; its length is d.Length, which Crossfade may already
            // have shortened.
            var clip = AudioClip.Create($"Stinger {id}", d.Length, 1, Rate, false);
            clip.SetData(d, 0);
            // Measured after normalization and keyed by this clip instance, which is what Level
            // looks up; override clips get no entry and play at their given volume.
            loudness[clip] = AudioMix.Loudness(d, Rate);
            return clip;
        }

        // Synthesized clips per id and their measured loudness.
        static readonly Dictionary<StingerId, AudioClip> clips = new();
        /// <summary>
        /// Keyed by clip instance rather than id, so a rebuilt clip gets an entry of its own.
        /// </summary>
        static readonly Dictionary<AudioClip, float> loudness = new();
        /// <summary>
        /// Separate pools for the two buses Play chooses between.
        /// </summary>
        static readonly AudioMix.Pool scares = new("Stingers", AudioBus.Effects, 10);
        static readonly AudioMix.Pool ambient = new("Stingers (ambience)", AudioBus.Ambience, 4);

        /// <summary>
        /// Fractions of a sample are dropped; 7 s gives 154350 samples.
        /// </summary>
        static float[] Buffer(float seconds) => new float[(int)(Rate * seconds)];

        static void Normalize(float[] d, float peak)
        {
            // The small floor keeps an all-silent buffer from dividing by zero; such a buffer
            // stays silent.
            var m = 0.0001f;
            foreach (var v in d) m = Mathf.Max(m, Mathf.Abs(v));
            // Every sample is scaled by the same factor, so a buffer peaking at 0.45 is doubled to
            // reach 0.9.
            for (var i = 0; i < d.Length; i++) d[i] *= peak / m;
        }

        // Fade the tail into the head so the one-shot also loops without a click.
        static void Crossfade(ref float[] d)
        {
            // Half a second, 11025 samples; the buffer must be longer than this, and a 7 s buffer
            // comes out 143325 samples long.
            var n = Rate / 2;
            var out_ = new float[d.Length - n];
            Array.Copy(d, out_, d.Length - n);
            for (var i = 0; i < n; i++)
            {
                var k = i / (float)n;
                // The head fades in as the tail fades out; the output stops just before the tail
                // began, and out_[0] starts as d[d.Length − n], so looping from the last sample
                // back to the first continues the original signal.
                out_[i] = d[i] * k + d[d.Length - n + i] * (1 - k);
            }
            d = out_;
        }

        // RBJ band-pass, 0 dB peak gain.
        sealed class Biquad
        {
            /// <summary>
            /// b1 is zero for this band-pass and is not stored; all coefficients are divided by a0
            /// up front.
            /// </summary>
            readonly float b0, b2, a1, a2;
            /// <summary>
            /// The last two inputs and outputs; this history ties each instance to one signal
            /// stream.
            /// </summary>
            float x1, x2, y1, y2;
            public Biquad(float freq, float q)
            {
                var w = 2 * Mathf.PI * freq / Rate;
                var alpha = Mathf.Sin(w) / (2 * q);
                var a0 = 1 + alpha;
                b0 = alpha / a0;
                b2 = -alpha / a0;
                a1 = -2 * Mathf.Cos(w) / a0;
                a2 = (1 - alpha) / a0;
            }
            public float Process(float x)
            {
                // Direct-form difference equation over the stored history, which then shifts by
                // one sample.
                var y = b0 * x + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                return y;
            }
        }
    }
}
