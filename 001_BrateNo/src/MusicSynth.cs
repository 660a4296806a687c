/*
 * Renders a Score into a looping 22050 Hz stereo track with two 16-bit layers, a bed and a combat
 * layer, all synthesized in software. Render gets the note list from MusicComposer.Compose and
 * hands each note to RenderNote. RenderNote picks a voice routine by instrument, and that routine
 * fills the shared scratch array note from index 0 and returns how many samples it wrote. Render
 * then scales and pans those samples into the chosen layer's left, right and reverb-send buffers,
 * wrapping at the track end so the result loops. Each layer then goes through Space, is normalized
 * from Loudness, peak-limited by Limit and converted by Pcm. All scratch and mix buffers are
 * instance fields reused on every call, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BrateNo
{
    public sealed class MusicSynth
    {
        /// <summary>
        /// The sample rate for all rendering. The 9922.5 Hz filter clamp and partial cut-off are
        /// 0.45 of it, and the 9261 Hz organ and glass cut-off is 0.42 of it.
        /// </summary>
        public const int Rate = 22050;
        /// <summary>
        /// A float copy of the rate, so expressions such as i / R and f / R stay in float
        /// arithmetic.
        /// </summary>
        const float R = 22050f;
        /// <summary>
        /// One full turn in radians. Phases in this class are counted in cycles, so Tau is only
        /// used to convert between the two.
        /// </summary>
        const float Tau = MathF.PI * 2f;

        /// <summary>
        /// Built once by BuildSine and read only through Sin.
        /// </summary>
        static readonly float[] sine = BuildSine();

        static float[] BuildSine()
        {
            // 4097 entries. The last one repeats the start of the cycle, so Sin can read index i +
            // 1 when i is 4095 without wrapping.
            var t = new float[4096 + 1];
            for (int i = 0; i <= 4096; i++) t[i] = MathF.Sin(Tau * i / 4096f);
            return t;
        }

        /// <summary>
        /// The phase is in cycles, not radians: 0.25 gives the peak of 1. The integer part is
        /// dropped first, so any real phase works, and callers such as Hammer and Chains let their
        /// phases grow without wrapping them.
        /// </summary>
        static float Sin(float phase)
        {
            phase -= MathF.Floor(phase);
            float x = phase * 4096f;
            int i = (int)x;
            // Guards against phases so close below 1 that phase * 4096 rounds up to 4096. Without
            // it, i + 1 would read past the end of the table.
            if (i >= 4096) i = 4095;
            float f = x - i;
            // Linear interpolation between neighbouring entries. Example: phase 0.1 gives x =
            // 409.6, so i = 409 and f = 0.6, and the result lies 60% of the way from sine[409] to
            // sine[410].
            return sine[i] + (sine[i + 1] - sine[i]) * f;
        }

        /// <summary>
        /// A polynomial band-limited step correction for the jump at phase 0. t is the phase in
        /// 0..1 and dt the phase step per sample. Only a sample just after the wrap (t &lt; dt) or
        /// just before it (t &gt; 1 - dt) gets a nonzero value, which rounds off the jump. Example:
        /// dt = 0.1 and t = 0.05 give t/dt = 0.5 and 0.5 + 0.5 - 0.25 - 1 = -0.25.
        /// </summary>
        static float Blep(float t, float dt)
        {
            if (t < dt) { t /= dt; return t + t - t * t - 1f; }
            if (t > 1f - dt) { t = (t - 1f) / dt; return t * t + t + t + 1f; }
            return 0f;
        }

        /// <summary>
        /// Advances ph by dt and returns a saw in about -1..1. The wrap subtracts 1 only once, so
        /// dt must stay below 1, meaning frequencies below Rate. Subtracting Blep smooths the step
        /// where 2ph - 1 falls from +1 to -1.
        /// </summary>
        static float Saw(ref float ph, float dt)
        {
            ph += dt;
            if (ph >= 1f) ph -= 1f;
            return 2f * ph - 1f - Blep(ph, dt);
        }

        /// <summary>
        /// A pulse formed as the difference of two saws whose phases are w apart. Each saw's step
        /// gets its own Blep, so both edges are smoothed. w = 0.5 gives a square; Fiddle's 0.25
        /// gives a narrower pulse.
        /// </summary>
        static float Pulse(ref float ph, float dt, float w)
        {
            ph += dt;
            if (ph >= 1f) ph -= 1f;
            float u = ph + w;
            if (u >= 1f) u -= 1f;
            return 2f * ph - 1f - Blep(ph, dt) - (2f * u - 1f - Blep(u, dt));
        }

        /// <summary>
        /// A soft clipper. The rational curve stays close to x for small inputs and reaches exactly
        /// ±1 at ±3, where the clamps take over, so the curve has no jump. Example: x = 1 gives
        /// 28/36 ≈ 0.778, and x = 3 gives 108/108 = 1.
        /// </summary>
        static float Sat(float x)
        {
            if (x > 3f) return 1f;
            if (x < -3f) return -1f;
            float x2 = x * x;
            return x * (27f + x2) / (27f + 9f * x2);
        }

        /// <summary>
        /// Render sets this before each note, and only Env reads it, so it overrides the attack of
        /// any voice that uses Env for that note.
        /// </summary>
        bool sustainOnly;                // loop notes: a short fixed attack
        /// <summary>
        /// A linear attack to 1 over attack seconds, held until gate, then an exponential release
        /// that reaches exp(-6.9) ≈ 0.001 (-60 dB) after another release seconds. If the gate
        /// closes during the attack, the release starts from the level already reached: gate 0.05
        /// with attack 0.1 releases from 0.5.
        /// </summary>
        float Env(float t, float gate, float attack, float release)
        {
            if (sustainOnly) attack = 0.005f;
            float a = t < attack ? t / attack : 1f;
            if (t <= gate) return a;
            float r = gate < attack ? gate / attack : 1f;
            return r * MathF.Exp(-(t - gate) * 6.9f / release);
        }

        static float Ramp(float t, float from, float to)
        {
            // A linear 0..1 ramp between the from and to times, flat outside them; from must be
            // less than to. Example: Ramp(0.5, 0.25, 0.9) = 0.25 / 0.65 ≈ 0.385.
            return t <= from ? 0f : t >= to ? 1f : (t - from) / (to - from);
        }

        /// <summary>
        /// The shared scratch buffer. A voice writes a note here starting at index 0, Render reads
        /// it straight away, and Limit later reuses the same array for its gain curve. It starts at
        /// 176400 samples, eight seconds at Rate.
        /// </summary>
        float[] note = new float[44100 * 4];
        /// <summary>
        /// Converts seconds to a sample count of at least 1. If note is too short it is replaced
        /// with one a second longer than needed. Only the first n samples are zeroed; voices that
        /// add into note with +=, such as Pluck, Partials and Gong, depend on that. Samples past n
        /// can hold data from earlier notes.
        /// </summary>
        int Length(float seconds)
        {
            int n = System.Math.Max(1, (int)(seconds * R));
            if (note.Length < n) note = new float[n + Rate];
            Array.Clear(note, 0, n);
            return n;
        }

        /// <summary>
        /// Renders one note into note and returns the sample count. Glide is passed as a semitone
        /// offset: glideFrom 60 on midi 62 gives from = -2, a start two semitones low, and
        /// glideFrom of 0 or less means no glide. All randomness comes from the Noise seeded with
        /// n.seed, so the same note renders the same samples each time.
        /// </summary>
        int RenderNote(in MusicNote n)
        {
            float f = MusicTheory.Hz(n.midi);
            // The gate is floored at 20 ms, so even a zero-length note gets an attack and a
            // release.
            float gate = System.Math.Max(0.02f, n.length);
            float v = n.velocity;
            float from = n.glideFrom > 0f ? n.glideFrom - n.midi : 0f;
            var rnd = new Noise(n.seed);

            // Several instruments share an engine with different arguments. Strings and Tremolo
            // both use Bowed, and the plucked, FM, modal and drum families pass their timbre in as
            // numbers.
            switch (n.inst)
            {
                case Inst.Strings: return Bowed(f, gate, v, from, ref rnd, 0.38f, 0.9f, false);
                case Inst.Tremolo: return Bowed(f, gate, v, from, ref rnd, 0.08f, 0.45f, true);
                case Inst.ChoirAh: return Choir(f, gate, v, from, ref rnd, 750f, 1150f, 2800f, 0.55f, 0.3f);
                case Inst.ChoirOo: return Choir(f, gate, v, from, ref rnd, 330f, 750f, 2400f, 0.35f, 0.12f);
                case Inst.Organ: return Organ(f, gate, v, ref rnd);
                case Inst.Drone: return DroneTone(f, gate, v, ref rnd);
                case Inst.Glass: return Glass(f, gate, v, ref rnd);
                case Inst.Horn: return Horn(f, gate, v, from, ref rnd);
                case Inst.Fiddle: return Fiddle(f, gate, v, from, ref rnd, false);
                case Inst.HurdyGurdy: return Fiddle(f, gate, v, from, ref rnd, true);
                case Inst.Flute: return Flute(f, gate, v, from, ref rnd);
                case Inst.Bass: return Bass(f, gate, v, ref rnd);
                case Inst.BassDrive: return BassDrive(f, gate, v, ref rnd);
                case Inst.Spiccato: return Spiccato(f, gate, v, ref rnd);

                case Inst.Lute: return Pluck(f, gate, v, ref rnd, 2.2f, 0.35f, 0.18f, 0.5f, 0.4f, 1);
                case Inst.Harp: return Pluck(f, gate, v, ref rnd, 3.6f, 0.55f, 0.30f, 0.45f, 2.2f, 1);
                case Inst.Harpsichord: return Pluck(f, gate, v, ref rnd, 1.9f, 0.95f, 0.10f, 0.35f, 0.12f, 2);
                case Inst.BassPluck: return Pluck(f, gate, v, ref rnd, 1.6f, 0.28f, 0.22f, 0.50f, 0.15f, 1, true);
                case Inst.MusicBox: return Fm(f, gate, v, 3f, 1.8f, 9f, 2.6f, 4.2f);
                case Inst.Celesta: return Fm(f, gate, v, 4f, 1.1f, 12f, 1.8f, 0f);

                case Inst.Bell: return Partials(f, v, ref rnd, 7f, bellRatios, bellAmps, bellDecays, 0.25f);
                case Inst.Handbell: return Partials(f, v, ref rnd, 3.5f, handRatios, handAmps, handDecays, 0.10f);
                case Inst.Brass: return Brass(f, gate, v, ref rnd);
                case Inst.Timpani: return Timpani(f, v, ref rnd);

                case Inst.Taiko: return Drum(f, v, ref rnd, 1.1f, 0.7f, 28f, 4.2f, 900f, 0.5f, 1.3f);
                // Kick ignores the note's pitch and uses MIDI note 31 for every hit.
                case Inst.Kick: return Drum(MusicTheory.Hz(31), v, ref rnd, 0.45f, 2.0f, 35f, 8f, 2500f, 0.25f, 1.0f);
                case Inst.Tom: return Drum(f, v, ref rnd, 0.6f, 0.35f, 18f, 7f, f * 4f, 0.25f, 1.0f);
                case Inst.Frame: return Drum(f, v, ref rnd, 0.5f, 0.25f, 30f, 10f, 1000f, 0.45f, 1.0f);
                case Inst.Snare: return Snare(v, ref rnd);
                case Inst.Hat: return Hat(v, ref rnd, 60f, 0.09f);
                case Inst.OpenHat: return Hat(v, ref rnd, 9f, 0.50f);

                case Inst.Anvil: return Partials(f, v, ref rnd, 1.5f, anvilRatios, anvilAmps, anvilDecays, 0.50f);
                case Inst.Clank: return Clank(f, v, ref rnd);
                case Inst.Hammer: return Hammer(v, ref rnd);
                case Inst.Chains: return Chains(v, ref rnd);
                case Inst.Creak: return Creak(gate, v, ref rnd);
                case Inst.Woodblock: return Woodblock(f, v, ref rnd);
                case Inst.Gong: return Gong(f, v, ref rnd);

                case Inst.Swell: return Swell(gate, v, ref rnd);
                case Inst.Drip: return Drip(f, v, ref rnd);
                case Inst.Jingle: return Jingle(v, ref rnd);
                case Inst.Crackle: return Crackle(gate, v, ref rnd);
                case Inst.Heartbeat: return Heartbeat(v);
            }
            // An instrument without a case renders nothing, and the 0 makes Render skip the note.
            return 0;
        }

        /// <summary>
        /// The pitch ratio for a glide that starts semis semitones away and decays exponentially
        /// toward the target with a 45 ms time constant. Example: semis = -2 gives 2^(-2/12) ≈
        /// 0.891 at t = 0, and at t = 0.045 s the offset is 2·e^-1 ≈ 0.74 semitones, a ratio of
        /// about 0.958.
        /// </summary>
        static float GlideRatio(float t, float semis)
        {
            return semis == 0f ? 1f : MathF.Pow(2f, semis * MathF.Exp(-t / 0.045f) / 12f);
        }

        /// <summary>
        /// A bowed section: three saws at about -8, 0 and +7 cents, lowpassed with a cutoff that
        /// rises with pitch and velocity. A 4.9 Hz vibrato fades in between 0.25 s and 0.9 s on top
        /// of a 0.21 Hz drift. With tremolo set, the level is also multiplied by |sin| of a 5.5 Hz
        /// phase, so it pulses 11 times a second between 0.35 and 1.
        /// </summary>
        int Bowed(float f, float gate, float v, float from, ref Noise rnd,
                  float attack, float release, bool tremolo)
        {
            int n = Length(gate + release);
            float p1 = rnd.Uni(), p2 = rnd.Uni(), p3 = rnd.Uni();
            float pv = rnd.Uni(), vib = rnd.Uni(), trem = rnd.Uni();
            var lp = new Svf();
            // Example: f = 440 and v = 1 give 440·5.5 + 500 = 2920 Hz, so the 7000 Hz cap only
            // applies to high notes.
            float fc = System.Math.Min(f * (3f + 2.5f * v) + 500f, 7000f);
            lp.Set(fc, 0.6f);
            // Only notes under 200 Hz get the extra sub-octave saw.
            bool low = f < 200f;
            float fac = 1f;

            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                // GlideRatio calls Pow and Exp, so it is refreshed every 16 samples, about 0.7 ms,
                // instead of on every sample.
                if ((i & 15) == 0) fac = GlideRatio(t, from);
                float vm = 1f + 0.0022f * Ramp(t, 0.25f, 0.9f) * Sin(vib) + 0.0012f * Sin(trem);
                vib += 4.9f / R; trem += 0.21f / R;

                float inc = f * vm * fac / R;
                float saw = Saw(ref p1, inc * 0.99539f) + Saw(ref p2, inc * 1.00405f) + 0.8f * Saw(ref p3, inc);
                if (low) saw += 0.5f * Saw(ref pv, inc * 0.5f);

                // Svf.Low advances the filter by one sample, so it is called exactly once per loop
                // step.
                float s = lp.Low(saw) * 0.3f;
                if (tremolo) s *= 0.35f + 0.65f * MathF.Abs(Sin(t * 5.5f));
                note[i] = s * Env(t, gate, attack, release) * (0.6f + 0.4f * v);
            }
            return n;
        }

        /// <summary>
        /// A sung vowel. Three slightly detuned saws, each with its own vibrato rate (5.1, 5.5 and
        /// 5.9 Hz), plus a little noise, go through three band-pass formants at f1, f2 and f3,
        /// mixed with gains 1, g2 and g3. ChoirAh and ChoirOo differ only in these formant values.
        /// </summary>
        int Choir(float f, float gate, float v, float from, ref Noise rnd,
                  float f1, float f2, float f3, float g2, float g3)
        {
            int n = Length(gate + 1.1f);
            float p1 = rnd.Uni(), p2 = rnd.Uni(), p3 = rnd.Uni();
            float vib = rnd.Uni(), trem = rnd.Uni(), br = rnd.Uni();
            // The first formant is kept at least 15% above the fundamental. Example: f = 880 gives
            // max(750, 1012) = 1012 Hz.
            var v1 = new Svf(); v1.Set(System.Math.Max(f1, f * 1.15f), 7f);
            var v2 = new Svf(); v2.Set(f2, 10f);
            var v3 = new Svf(); v3.Set(f3, 14f);
            var breath = new Svf(); breath.Set(f * 3f, 0.7f);
            float fac = 1f;

            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                if ((i & 15) == 0) fac = GlideRatio(t, from);
                // Vibrato depth grows from 0 to 0.45% between 0.2 s and 0.8 s.
                float depth = 0.0045f * Ramp(t, 0.2f, 0.8f);
                float inc = f * fac / R;
                float tone = Saw(ref p1, inc * 0.9948f * (1f + depth * Sin(vib)))
                           + Saw(ref p2, inc * (1f + depth * Sin(trem)))
                           + Saw(ref p3, inc * 1.0046f * (1f + depth * Sin(br)));
                vib += 5.1f / R; trem += 5.5f / R; br += 5.9f / R;

                tone = tone * 0.33f + rnd.Next() * 0.03f;
                // Each Svf here is read through one output per sample. Band already includes the k
                // factor, so each formant peaks near unity before its gain.
                float s = v1.Band(tone) + g2 * v2.Band(tone) + g3 * v3.Band(tone) + 0.12f * breath.Low(tone);
                // Choir uses a fixed 0.45 s attack and 1.1 s release, matching the 1.1 s tail
                // passed to Length.
                note[i] = s * Env(t, gate, 0.45f, 1.1f) * (0.7f + 0.3f * v);
            }
            return n;
        }

        /// <summary>
        /// An additive organ: seven sine partials at organRatios, from a sub-octave (0.5) up to the
        /// 8th harmonic, weighted by organAmps. They share one 5.7 Hz pitch wobble of 0.08% and a
        /// 6% level swirl.
        /// </summary>
        int Organ(float f, float gate, float v, ref Noise rnd)
        {
            int n = Length(gate + 0.22f);
            // One phase per partial, each started at a random point.
            var phase = new float[organRatios.Length];
            for (int k = 0; k < phase.Length; k++) phase[k] = rnd.Uni();
            float wob = rnd.Uni();
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                // Leslie: a slow swirl of the whole bank.
                float vm = 1f + 0.0008f * Sin(wob);
                wob += 5.7f / R;
                float s = 0f;
                for (int k = 0; k < organRatios.Length; k++)
                {
                    float fr = f * organRatios[k];
                    // organRatios ascend, so once one partial passes 9261 Hz all later ones would
                    // too, and the loop stops. Example: f = 1500 keeps ratio 6 at 9000 Hz but
                    // drops ratio 8 at 12000 Hz.
                    if (fr > 9261f) break;
                    phase[k] += fr * vm / R;
                    if (phase[k] >= 1f) phase[k] -= 1f;
                    s += organAmps[k] * Sin(phase[k]);
                }
                s *= 1f + 0.06f * Sin(wob * 0.97f);
                if (t < 0.006f) s += rnd.Next() * 0.25f * (1f - t / 0.006f);   // key contact
                note[i] = s * 0.22f * Env(t, gate, 0.03f, 0.22f);
            }
            return n;
        }

        /// <summary>
        /// A long pad: three saws about 6 cents apart, a quiet saw just above the octave, and
        /// noise. They go through a lowpass whose cutoff sweeps between 1.6f and 3.8f, plus 120 Hz,
        /// over a cycle of about 18 s. The attack is 2.5 s and the release 3 s.
        /// </summary>
        int DroneTone(float f, float gate, float v, ref Noise rnd)
        {
            int n = Length(gate + 3f);
            float p1 = rnd.Uni(), p2 = rnd.Uni(), p3 = rnd.Uni();
            float p4 = rnd.Uni(), spread = rnd.Uni();
            var lp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                // The cutoff is recomputed only every 32 samples because Set calls Tan. Set
                // changes only the coefficients, not the filter state, so the sweep does not
                // click.
                if ((i & 31) == 0) lp.Set(f * (1.6f + 2.2f * (0.5f + 0.5f * Sin(spread))) + 120f, 1.6f);
                spread += 0.055f / R;
                float inc = f / R;
                float s = Saw(ref p1, inc) + Saw(ref p2, inc * 1.0035f) + Saw(ref p3, inc * 0.9965f)
                        + 0.35f * Saw(ref p4, inc * 2.002f) + rnd.Next() * 0.05f;
                note[i] = lp.Low(s) * 0.22f * Env(t, gate, 2.5f, 3.0f) * (0.6f + 0.4f * v);
            }
            return n;
        }

        /// <summary>
        /// A glassy pad: five sine partials from glassRatios with a 0.35 Hz dip of up to 25% in
        /// level, a 0.9 s attack and a 2.5 s release. The first two ratios, 1 and 1.0013, beat at
        /// 0.0013·f Hz, for example about 0.57 Hz at 440 Hz.
        /// </summary>
        int Glass(float f, float gate, float v, ref Noise rnd)
        {
            int n = Length(gate + 2.5f);
            // Near-inharmonic partials: each with its own phase, beating against one another.
            var phase = new float[glassRatios.Length];
            for (int k = 0; k < phase.Length; k++) phase[k] = rnd.Uni();
            float wob = rnd.Uni();
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                float s = 0f;
                for (int k = 0; k < glassRatios.Length; k++)
                {
                    float fr = f * glassRatios[k];
                    // As in Organ, glassRatios ascend, so the first partial over 9261 Hz ends the
                    // loop.
                    if (fr > 9261f) break;
                    phase[k] += fr / R;
                    if (phase[k] >= 1f) phase[k] -= 1f;
                    s += glassAmps[k] * Sin(phase[k]);
                }
                wob += 0.35f / R;
                note[i] = s * 0.25f * (1f - 0.25f * (0.5f + 0.5f * Sin(wob))) * Env(t, gate, 0.9f, 2.5f);
            }
            return n;
        }

        /// <summary>
        /// Two saws about 6 cents apart, lowpassed and soft-clipped. The cutoff follows its own
        /// contour, env, which climbs to 1 over 120 ms and then sinks toward 0.75, so the onset is
        /// brightest. Velocity widens the opening.
        /// </summary>
        int Horn(float f, float gate, float v, float from, ref Noise rnd)
        {
            int n = Length(gate + 0.35f);
            float p1 = rnd.Uni(), p2 = rnd.Uni(), vib = rnd.Uni();
            var lp = new Svf();
            float fac = 1f;
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                if ((i & 15) == 0)
                {
                    fac = GlideRatio(t, from);
                    float env = t < 0.12f ? t / 0.12f : 0.75f + 0.25f * MathF.Exp(-(t - 0.12f) * 3f);
                    // Example: with v = 1 the cutoff is 4.5f at the peak of env, and about 3.7f
                    // once env has settled at 0.75.
                    lp.Set(f * (1.3f + 3.2f * env * (0.5f + 0.5f * v)), 0.8f);
                }
                float inc = f * fac * (1f + 0.003f * Ramp(t, 0.35f, 0.8f) * Sin(vib)) / R;
                vib += 4.7f / R;
                float s = Saw(ref p1, inc) + Saw(ref p2, inc * 1.0035f);
                note[i] = Sat(lp.Low(s) * 0.9f) * 0.4f * Env(t, gate, 0.09f, 0.35f);
            }
            return n;
        }

        /// <summary>
        /// A saw plus a square about 3.5 cents sharp. The lowpass cutoff starts at f·(1.5 + 7v) and
        /// falls back toward 1.5f at e^-9t, then the signal is soft-clipped. The level also sags
        /// from 1 to 0.75 at e^-6t. Glide is not applied.
        /// </summary>
        int Brass(float f, float gate, float v, ref Noise rnd)
        {
            int n = Length(gate + 0.15f);
            float p1 = rnd.Uni(), p2 = rnd.Uni();
            var lp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                if ((i & 15) == 0) lp.Set(f * (1.5f + 7f * v * MathF.Exp(-t * 9f)), 1.1f);
                float inc = f / R;
                float s = Saw(ref p1, inc) + 0.5f * Pulse(ref p2, inc * 1.002f, 0.5f);
                float level = 0.75f + 0.25f * MathF.Exp(-t * 6f);
                note[i] = Sat(lp.Low(s) * 1.2f) * 0.38f * level * Env(t, gate, 0.012f, 0.15f);
            }
            return n;
        }

        /// <summary>
        /// A bowed solo string. The fiddle uses a saw with vibrato; the gurdy uses a saw plus a 25%
        /// pulse with no vibrato. Both add band-passed bow noise and are shaped by a lowpass body
        /// and three band-pass resonances whose frequencies depend on gurdy.
        /// </summary>
        int Fiddle(float f, float gate, float v, float from, ref Noise rnd, bool gurdy)
        {
            float attack = gurdy ? 0.12f : 0.07f, release = gurdy ? 0.30f : 0.22f;
            int n = Length(gate + release);
            float p1 = rnd.Uni(), p2 = rnd.Uni(), vib = rnd.Uni();
            float cur = 0f;
            var body = new Svf();
            var f1 = new Svf(); var f2 = new Svf(); var f3 = new Svf();
            var hiss = new Svf();
            if (gurdy)
            {
                body.Set(3500f, 0.7f); f1.Set(400f, 2f); f2.Set(1150f, 3f); f3.Set(2500f, 2.5f);
            }
            else
            {
                body.Set(4500f, 0.7f); f1.Set(290f, 1.4f); f2.Set(720f, 2f); f3.Set(2700f, 2.2f);
            }
            // The bow-noise band follows the pitch at 2f, capped at 6000 Hz.
            hiss.Set(System.Math.Min(f * 2f, 6000f), 1.2f);
            float fac = 1f;

            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                if ((i & 15) == 0) fac = GlideRatio(t, from);
                // Vibrato depth grows to 0.5% between 0.12 s and 0.4 s; it stays 0 for the gurdy.
                float depth = gurdy ? 0f : 0.005f * Ramp(t, 0.12f, 0.4f);
                float inc = f * fac * (1f + depth * Sin(vib)) / R;
                vib += 5.6f / R;

                float s;
                if (gurdy) s = 0.6f * Saw(ref p1, inc) + 0.4f * Pulse(ref p2, inc, 0.25f);
                else s = Saw(ref p1, inc);
                s += hiss.Band(rnd.Next()) * (0.03f + 0.08f * MathF.Exp(-t * 25f));   // bow grain

                float tone = gurdy
                    ? 0.5f * body.Low(s) + 0.5f * f1.Band(s) + 0.8f * f2.Band(s) + 0.3f * f3.Band(s)
                    : 0.45f * body.Low(s) + 0.7f * f1.Band(s) + 0.55f * f2.Band(s) + 0.45f * f3.Band(s);
                // The gurdy buzz: a 38 Hz square, taken as the sign of Sin(cur), scales the tone
                // by 1.15 or 0.85.
                if (gurdy) { cur += 38f / R; tone *= 1f + 0.3f * (Sin(cur) > 0f ? 1f : -1f) * 0.5f; }

                note[i] = tone * 0.45f * Env(t, gate, attack, release) * (0.7f + 0.3f * v);
            }
            return n;
        }

        /// <summary>
        /// A sine with weak 2nd and 3rd harmonics plus band-passed breath noise, which is strong at
        /// the onset and settles to a steady level.
        /// </summary>
        int Flute(float f, float gate, float v, float from, ref Noise rnd)
        {
            int n = Length(gate + 0.16f);
            float ph = rnd.Uni(), vib = rnd.Uni();
            var air = new Svf();
            air.Set(System.Math.Min(f * 1.5f, 8000f), 1.5f);
            float fac = 1f;
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                if ((i & 15) == 0)
                    fac = GlideRatio(t, from) * MathF.Pow(2f, -0.25f * MathF.Exp(-t / 0.03f) / 12f);
                float inc = f * fac * (1f + 0.0035f * Ramp(t, 0.2f, 0.5f) * Sin(vib)) / R;
                vib += 5.0f / R;
                ph += inc;
                if (ph >= 1f) ph -= 1f;
                // Sin accepts any phase, so multiplying ph gives exact harmonics without their own
                // accumulators.
                float tone = Sin(ph) + 0.12f * Sin(ph * 2f) + 0.04f * Sin(ph * 3f);
                tone += air.Band(rnd.Next()) * (0.06f + 0.3f * MathF.Exp(-t * 18f));     // breath
                note[i] = tone * 0.35f * Env(t, gate, 0.07f, 0.16f) * (0.75f + 0.25f * v);
            }
            return n;
        }

        /// <summary>
        /// A sine fundamental plus a saw lowpassed at 2.5f + 80 Hz, with a 6 ms attack and a 90 ms
        /// release. Velocity is applied only by Render's gain.
        /// </summary>
        int Bass(float f, float gate, float v, ref Noise rnd)
        {
            int n = Length(gate + 0.09f);
            float ph = rnd.Uni();
            var body = new Svf();
            body.Set(f * 2.5f + 80f, 0.8f);
            float p = rnd.Uni();
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                ph += f / R; if (ph >= 1f) ph -= 1f;
                float tone = 0.75f * Sin(ph) + 0.35f * body.Low(Saw(ref p, f / R));
                // A slow accent: the level sinks from 1 toward 0.75 at a rate of 0.7 per second.
                float accent = 0.75f + 0.25f * MathF.Exp(-t * 0.7f);
                note[i] = tone * 0.5f * accent * Env(t, gate, 0.006f, 0.09f);
            }
            return n;
        }

        /// <summary>
        /// Two saws about 7 cents apart plus a sub-octave square, driven into Sat at 1.4 and then
        /// lowpassed. The cutoff starts at 900 + 1800v Hz and falls back to 900 Hz at e^-7t.
        /// </summary>
        int BassDrive(float f, float gate, float v, ref Noise rnd)
        {
            int n = Length(gate + 0.07f);
            float p1 = rnd.Uni(), p2 = rnd.Uni(), p3 = rnd.Uni();
            var lp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                if ((i & 15) == 0) lp.Set(900f + 1800f * v * MathF.Exp(-t * 7f), 1.3f);
                float inc = f / R;
                float s = Saw(ref p1, inc) + Saw(ref p2, inc * 0.996f) + 0.5f * Pulse(ref p3, inc * 0.5f, 0.5f);
                note[i] = lp.Low(Sat(s * 1.4f)) * 0.5f * Env(t, gate, 0.004f, 0.07f);
            }
            return n;
        }

        int Spiccato(float f, float gate, float v, ref Noise rnd)
        {
            // The gate is capped at 0.5 s, both here and in Env below, so a long note is still
            // short.
            int n = Length(System.Math.Min(gate, 0.5f) + 0.08f);
            float p1 = rnd.Uni(), p2 = rnd.Uni();
            var body = new Svf();
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                // The body cutoff starts at f·(2 + 6v) + 300 Hz and drops toward 2f + 300 at
                // e^-20t.
                if ((i & 15) == 0) body.Set(f * (2f + 6f * v * MathF.Exp(-t * 20f)) + 300f, 0.9f);
                float inc = f / R;
                float s = Saw(ref p1, inc) + Saw(ref p2, inc * 1.00405f);
                // The bow bounces: energy enters in a burst, decays into a tail.
                float burst = (1f - MathF.Exp(-t * 250f)) * MathF.Exp(-t * 7f);
                note[i] = body.Low(s) * 0.35f * burst * Env(t, System.Math.Min(gate, 0.5f), 0.001f, 0.08f);
            }
            return n;
        }

        // The Karplus-Strong string model, fractionally delayed so strings keep pitch.
        // With two strings, the second sits slightly apart and the pair chorus together.
        int Pluck(float f, float gate, float v, ref Noise rnd,
                  float decay, float bright, float position, float stretch, float hold, int strings, bool sub = false)
        {
            // Example: the factor is (220/f)^0.3, clamped to 0.25..4 before the power. f = 110
            // rings 2^0.3 ≈ 1.23 times longer, and f = 880 rings 0.25^0.3 ≈ 0.66 times as long.
            decay *= MathF.Pow(Math.Clamp(220f / f, 0.25f, 4f), 0.3f);   // low strings ring longer
            float end = gate + hold + 0.3f;
            // The note length is the shorter of gate + hold + 0.3 s and 1.2 times the decay. By
            // the decay time the loop has already fallen 60 dB.
            int n = Length(MathF.Min(end, decay * 1.2f));

            for (int s = 0; s < strings; s++)
            {
                float fr = f * (s == 0 ? 1f : 1.0018f);                  // two strings, slightly apart
                // The loop delay must add up to R/fr samples. The two-tap loss filter in the loop
                // adds stretch samples, and the rest is split into an integer delay M and an
                // all-pass for frac. Example: f = 220 and stretch = 0.5 give a target of 100.227,
                // so M = 99 and frac ≈ 0.727.
                float target = R / fr;
                int M = (int)MathF.Floor(target - stretch);
                float frac = target - stretch - M;
                // Moving one sample into the all-pass keeps frac between 0.1 and 1.1, so a stays
                // between about 0.82 and -0.05 and never reaches 1.
                if (frac < 0.1f) { M--; frac += 1f; }                    // keep the loss math stable
                if (M < 2) M = 2;
                // A first-order all-pass coefficient that delays low frequencies by about frac
                // samples.
                float a = (1f - frac) / (1f + frac);
                var ring = new float[M];
                float prev = 0f;
                // amp is the one-pole smoothing coefficient for the noise burst. Values near 1
                // pass almost raw noise, and smaller values give a duller burst. Example: bright
                // 0.35 with v = 1 gives 0.08 + 0.9·0.35 = 0.395.
                float amp = 0.08f + 0.9f * bright * (0.6f + 0.4f * v);
                for (int i = 0; i < M; i++)
                {
                    prev += amp * (rnd.Next() - prev);                   // softened excitation
                    ring[i] = prev;
                }
                // Subtracting a copy shifted by k samples notches harmonics according to the pluck
                // position; a position of 0.5 would cancel the even harmonics. Example: position
                // 0.18 with M = 99 gives k = 17.
                int k = System.Math.Max(1, (int)(position * M));         // pluck position = comb filter
                // A copy is needed because subtracting in place would read samples that had
                // already been changed.
                var src = (float[])ring.Clone();
                // sum ends up as the largest absolute sample, floored at 1e-4 so the division in
                // norm cannot be by zero. norm scales the excitation to a peak of 1, divided by
                // the number of strings.
                float mean = 0f, sum = 1e-4f;
                for (int i = 0; i < M; i++) { ring[i] = src[i] - src[(i - k + M) % M]; mean += ring[i]; }
                mean /= M;
                for (int i = 0; i < M; i++) { ring[i] -= mean; sum = System.Math.Max(sum, System.Math.Abs(ring[i])); }
                float norm = 1f / sum / strings;

                // The loss per trip round the loop. The signal makes about f trips a second, so
                // after decay seconds it has been multiplied by rate^(f·decay) = 10^-3. Example: f
                // = 220 and decay = 2 give 10^(-3/440) ≈ 0.9844.
                float rate = MathF.Pow(10f, -3f / (f * decay));          // -60 dB over the decay
                int idx = 0;
                float x1 = 0f, lp = 0f, allY = 0f, keep = gate + hold;
                for (int i = 0; i < n; i++)
                {
                    // The output is the delay-line sample read before it is replaced, so the
                    // string's loop content is heard directly.
                    float x = ring[idx];
                    float filt = rate * ((1f - stretch) * x + stretch * x1); x1 = x;          // loss + dispersion
                    float y = a * filt + lp - a * allY; lp = filt; allY = y; ring[idx] = y;   // tuning
                    if (++idx == M) idx = 0;
                    float t = i / R;
                    // After gate + hold the string is damped at e^-25t on top of its own decay.
                    float dying = t < keep ? 1f : MathF.Exp(-(t - keep) * 25f);
                    note[i] += x * norm * 0.5f * dying;
                }
            }
            if (sub)                                               // a sine at the fundamental
            {
                float ph = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / R;
                    // The sub sine has its own phase starting at 0 and decays at 1.6 per second,
                    // with the same 25 per second damping after gate + hold.
                    ph += f / R; if (ph >= 1f) ph -= 1f;
                    note[i] += Sin(ph) * 0.35f * MathF.Exp(-t * 1.6f)
                             * (t < gate + hold ? 1f : MathF.Exp(-(t - gate - hold) * 25f));
                }
            }
            // 24 samples is about 1.1 ms at Rate.
            for (int i = 0; i < 24 && i < n; i++) note[i] *= i / 24f;   // strike onset
            return n;
        }

        // Two operators; the amplitude and the modulation index decay with the note.
        // An optional sine tine rings above the carrier.
        int Fm(float f, float gate, float v, float modRatio, float index, float indexDecay,
               float decay, float tine)
        {
            // The length is capped at 3.2 s whatever the gate.
            float len = MathF.Min(gate + 1.4f, 3.2f);
            int n = Length(len);
            float car = 0f, mod = 0f, t2 = 0f;
            // Per-sample multipliers. The amplitude falls at e^-decay per second and the
            // modulation index at e^-indexDecay, so when indexDecay is larger the tone darkens
            // faster than it fades; for MusicBox that is 9 per second against 2.6. The tine falls
            // at 7 per second.
            float keep = MathF.Exp(-decay / R), keepIdx = MathF.Exp(-indexDecay / R);
            float keepTine = MathF.Exp(-7f / R);
            // Velocity scales only the starting modulation index, from 60% at v = 0 to 100% at v =
            // 1.
            float amp = 1f, idx = index * (0.6f + 0.4f * v), tineAmp = 0.15f;
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                mod += f * modRatio / R; if (mod >= 1f) mod -= 1f;
                car += f / R; if (car >= 1f) car -= 1f;
                // Phase modulation in cycles. The index is in radians, so dividing by Tau converts
                // it, and the 0.15 keeps some modulation after idx has decayed.
                float s = Sin(car + (idx + 0.15f) * Sin(mod) / Tau);
                // The tine is skipped when tine is 0 or when its frequency would exceed 0.45 of
                // Rate.
                if (tine > 0f && f * tine < 9922.5f)
                {
                    t2 += f * tine / R; if (t2 >= 1f) t2 -= 1f;
                    s += tineAmp * Sin(t2);
                    tineAmp *= keepTine;
                }
                // Full level lasts until 1 s after the gate, then falls at e^-12t. The factor
                // t·2000 is a 0.5 ms fade-in.
                float hold = t < gate + 1f ? 1f : MathF.Exp(-(t - gate - 1f) * 12f);
                note[i] = s * amp * 0.5f * hold * MathF.Min(1f, t * 2000f);   // anti-click
                amp *= keep; idx *= keepIdx;
            }
            return n;
        }

        // Modal bank: decaying sine partials plus a noise strike.
        int Partials(float f, float v, ref Noise rnd, float length, float[] ratios, float[] amps, float[] decays, float strike)
        {
            // The length comes from the caller's length argument, not from the gate.
            int n = Length(length);
            for (int k = 0; k < ratios.Length; k++)
            {
                float fr = f * ratios[k];
                // A partial above 9922.5 Hz is skipped with continue, so later partials are still
                // tried.
                if (fr > 9922.5f) continue;
                // The hammer is a noise burst: partials don't start in phase.
                float ph = rnd.Uni();
                // Velocity shapes only the fourth partial onward: at v = 0 they drop to 60%.
                float amp = amps[k] * (k > 2 ? 0.6f + 0.4f * v : 1f);
                // Each partial falls 60 dB over decays[k] seconds. Example: a 2 s decay gives
                // exp(-6.9 / 44100) per sample.
                float keep = MathF.Exp(-6.9f / (decays[k] * R));
                // rnd.Next lies in -1..1, so each partial is stretched by up to ±0.15%.
                float stretch = 1f + rnd.Next() * 0.0015f;
                for (int i = 0; i < n; i++)
                {
                    ph += fr * stretch / R; if (ph >= 1f) ph -= 1f;
                    note[i] += Sin(ph) * amp;
                    amp *= keep;
                    // A partial stops once its amplitude drops below 1e-4; the rest of its samples
                    // keep the zeros Length wrote.
                    if (amp < 0.0001f) break;
                }
            }
            var beater = new Svf(); beater.Set(2000f, 0.8f);
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                // The whole bank is scaled by 0.3 with a 1/3 ms fade-in. For the first 30 ms a
                // strike is added: noise band-passed at 2 kHz, decaying at 150 per second and
                // scaled by strike.
                note[i] = note[i] * 0.3f * MathF.Min(1f, t * 3000f)
                        + (t < 0.03f ? beater.Band(rnd.Next()) * strike * MathF.Exp(-t * 150f) : 0f);
            }
            return n;
        }

        /// <summary>
        /// Partials and the organ and glass loops index the amps (and decays) arrays by the same k
        /// as the ratios, so each matching group must stay the same length.
        /// </summary>
        static readonly float[] organRatios = { 0.5f, 1f, 2f, 3f, 4f, 6f, 8f };
        static readonly float[] organAmps = { 0.45f, 1f, 0.55f, 0.3f, 0.28f, 0.12f, 0.1f };
        static readonly float[] glassRatios = { 1f, 1.0013f, 2f, 3f, 4.01f };
        static readonly float[] glassAmps = { 1f, 0.7f, 0.22f, 0.08f, 0.05f };
        /// <summary>
        /// In the bell, handbell and anvil groups, the ratios, amps and decays with the same index
        /// describe one partial.
        /// </summary>
        static readonly float[] bellRatios = { 0.5f, 1f, 1.183f, 1.506f, 2f, 2.514f, 2.662f, 3.011f, 4.166f };
        static readonly float[] bellAmps = { 0.35f, 0.6f, 0.4f, 0.25f, 0.5f, 0.2f, 0.15f, 0.12f, 0.08f };
        static readonly float[] bellDecays = { 6f, 4f, 3f, 2.5f, 2.2f, 1.6f, 1.4f, 1.2f, 0.8f };
        static readonly float[] handRatios = { 1f, 2.76f, 5.4f, 8.93f };
        static readonly float[] handAmps = { 1f, 0.5f, 0.25f, 0.12f };
        static readonly float[] handDecays = { 2.6f, 1.2f, 0.6f, 0.3f };
        static readonly float[] anvilRatios = { 1f, 2.43f, 3.68f, 5.06f };
        static readonly float[] anvilAmps = { 1f, 0.55f, 0.35f, 0.20f };
        static readonly float[] anvilDecays = { 1.1f, 0.7f, 0.45f, 0.30f };

        int Timpani(float f, float v, ref Noise rnd)
        {
            // Membrane ratios of the first drumhead modes; each pitch settles from slightly sharp.
            float[] ratio = { 1f, 1.504f, 1.742f, 2f, 2.440f };
            // ratio, amp and decay are parallel per mode, like the static tables used by Partials.
            float[] amp = { 1f, 0.5f, 0.25f, 0.3f, 0.15f };
            float[] decay = { 1.8f, 1.1f, 0.8f, 0.7f, 0.5f };
            // A fixed 2.2 s, independent of the gate.
            int n = Length(2.2f);
            float roll = MathF.Exp(-0.0011337869f);   // time constant 40 ms
            for (int k = 0; k < ratio.Length; k++)
            {
                float ph = rnd.Uni();
                float a = amp[k] * 0.4f;
                float keep = MathF.Exp(-6.9f / (decay[k] * R));
                // Each mode starts 2.5% sharp. aroll shrinks by roll on every sample, so the pitch
                // settles onto the mode frequency.
                float aroll = 0.025f;
                float inc = f * ratio[k] / R;
                // This loop also ends once the mode drops below 1e-4, leaving the zeros from
                // Length behind it.
                for (int i = 0; i < n && a > 0.0001f; i++)
                {
                    ph += inc * (1f + aroll);
                    if (ph >= 1f) ph -= 1f;
                    aroll *= roll;
                    note[i] += Sin(ph) * a;
                    a *= keep;
                }
            }
            var mallet = new Svf(); mallet.Set(600f, 0.7f);
            // The mallet noise covers the first 4410 samples, 0.2 s. It is lowpassed at 600 Hz,
            // scaled by 0.5v, and falls with a time constant of 551.25 samples, 25 ms.
            int thwack = System.Math.Min(n, 4410);
            float mallety = 0.5f * v, keepMal = MathF.Exp(-0.001814059f);
            // The 44-sample (2 ms) fade-in is applied before the mallet noise is added, so only
            // the drumhead modes are faded in.
            for (int i = 0; i < 44 && i < n; i++) note[i] *= i / 44f;       // press onset
            for (int i = 0; i < thwack; i++)
            {
                note[i] += mallet.Low(rnd.Next()) * mallety;
                mallety *= keepMal;
            }
            return n;
        }

        /// <summary>
        /// A pitched drum: a sine and an overtone at 2.3 times its frequency, both starting at f·(1
        /// + drop) and falling toward f at dropRate per second. Lowpassed skin noise is added and
        /// the sum is driven into Sat. Example for Kick: drop 2 starts at three times the base
        /// pitch, and after 1/35 s the drop has shrunk to 2/e ≈ 0.74.
        /// </summary>
        int Drum(float f, float v, ref Noise rnd,
                 float length, float drop, float dropRate, float decay, float skinCut, float skin, float drive)
        {
            int n = Length(length);
            float ph1 = 0f, ph2 = 0f;
            var skinLp = new Svf(); skinLp.Set(skinCut, 0.9f);
            float cur = drop;
            float keepDrop = MathF.Exp(-dropRate / R);
            float body = 1f;
            float keepBody = MathF.Exp(-decay / R);
            float bite = 0.25f;
            // The overtone decays three times faster than the body.
            float keepBite = MathF.Exp(-3f * decay / R);
            float skinAmp = skin * (0.5f + 0.5f * v);
            // The skin noise falls by exp(-1/630) per sample, a time constant of 630 samples,
            // about 29 ms.
            float keepSkin = MathF.Exp(-0.0015873016f);
            float dx = f / R;

            for (int i = 0; i < n; i++)
            {
                float inc = dx * (1f + cur);
                cur *= keepDrop;
                ph1 += inc; if (ph1 >= 1f) ph1 -= 1f;
                ph2 += inc * 2.3f; if (ph2 >= 1f) ph2 -= 1f;
                float s = Sin(ph1) * body + Sin(ph2) * bite;
                body *= keepBody; bite *= keepBite;
                // Once the skin is below 1e-4 the noise and its filter are no longer run.
                float sk = skinAmp > 0.0001f ? skinLp.Low(rnd.Next()) * skinAmp : 0f;
                skinAmp *= keepSkin;
                // A drive above 1, such as Taiko's 1.3, pushes the sum further into the clipper.
                note[i] = Sat((s + sk) * drive) * 0.7f;
            }
            return n;
        }

        /// <summary>
        /// Two fixed drum tones at 185 and 330 Hz plus wire noise. The wire noise is the 1500 Hz
        /// filter read as a highpass plus a 3500 Hz band-pass. The per-sample factors give time
        /// constants of about 787.5, 689 and 1378 samples, roughly 36, 31 and 62.5 ms.
        /// </summary>
        int Snare(float v, ref Noise rnd)
        {
            int n = Length(0.35f);
            float ph1 = 0f, ph2 = 0f;
            var lp = new Svf(); lp.Set(1500f, 0.7f);
            var hp = new Svf(); hp.Set(3500f, 0.9f);
            // Velocity shapes only the wire level, from 0.7 to 1.
            float tone1 = 0.45f, tone2 = 0.25f, wire = 0.7f + 0.3f * v;
            float k1 = MathF.Exp(-0.0012698412f), k2 = MathF.Exp(-0.0014512471f), kw = MathF.Exp(-0.00072562357f);
            for (int i = 0; i < n; i++)
            {
                ph1 += 185f / R; if (ph1 >= 1f) ph1 -= 1f;   // 185 Hz
                ph2 += 330f / R; if (ph2 >= 1f) ph2 -= 1f;   // 330 Hz
                float w = rnd.Next();
                // The filter named lp is read through High, and both filters take the same noise
                // sample w.
                note[i] = (Sin(ph1) * tone1 + Sin(ph2) * tone2 + (lp.High(w) * 0.6f + hp.Band(w) * 0.6f) * wire) * 0.8f;
                tone1 *= k1; tone2 *= k2; wire *= kw;
            }
            return n;
        }

        /// <summary>
        /// Noise highpassed at 6500 Hz with an exponential decay. The closed hat uses 60 per second
        /// over 0.09 s, which ends near e^-5.4 ≈ 0.0045. The open hat uses 9 per second over 0.5 s.
        /// </summary>
        int Hat(float v, ref Noise rnd, float decay, float length)
        {
            int n = Length(length);
            var hp = new Svf(); hp.Set(6500f, 0.7f);
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                note[i] = hp.High(rnd.Next()) * MathF.Exp(-t * decay) * 0.6f;
            }
            return n;
        }

        /// <summary>
        /// Runs Partials first, which sizes and zeroes note for 1 s and adds the ringing. Then a
        /// low crash is added: noise lowpassed at 400 Hz, decaying at 30 per second.
        /// </summary>
        int Clank(float f, float v, ref Noise rnd)
        {
            float[] ratio = { 1f, 1.47f, 2.09f, 2.56f, 3.39f };
            float[] amp = { 1f, 0.7f, 0.5f, 0.4f, 0.25f };
            float[] decay = { 0.9f, 0.6f, 0.45f, 0.35f, 0.25f };
            int n = Partials(f, v, ref rnd, 1.0f, ratio, amp, decay, 0.6f);
            var lp = new Svf(); lp.Set(400f, 0.8f);
            for (int i = 0; i < n; i++)
                note[i] += lp.Low(rnd.Next()) * 0.9f * MathF.Exp(-i / R * 30f);  // iron crash
            return n;
        }

        /// <summary>
        /// A sine falling from 127.5 Hz toward 85 Hz at 40 per second, a 2 kHz lowpassed noise
        /// strike, and a quiet fixed 1350 Hz overtone. The phases are never wrapped, and Sin drops
        /// their integer part.
        /// </summary>
        int Hammer(float v, ref Noise rnd)
        {
            int n = Length(0.35f);
            float ph = 0f, ph2 = 0f;
            var b = new Svf(); b.Set(2000f, 0.8f);
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                ph += (85f * (1f + 0.5f * MathF.Exp(-t * 40f))) / R;     // falling anvil pitch
                ph2 += 1350f / R;                                       // clang overtone
                note[i] = Sin(ph) * 0.8f * MathF.Exp(-t * 25f)
                        + b.Low(rnd.Next()) * 0.8f * MathF.Exp(-t * 45f)    // strike
                        + Sin(ph2) * 0.15f * MathF.Exp(-t * 30f);
            }
            return n;
        }

        /// <summary>
        /// Sixteen short metallic pings. Each is two sines at f1 and 1.37·f1, with f1 between 2200
        /// and 5000 Hz, plus a 30-sample noise tick, scattered over the first 0.38 s.
        /// </summary>
        int Chains(float v, ref Noise rnd)
        {
            int n = Length(0.6f);
            int links = 16;
            for (int k = 0; k < links; k++)
            {
                float u = rnd.Uni();
                // Raising u to 1.6 pushes start times earlier. Example: u = 0.5 gives 0.5^1.6 ≈
                // 0.33, a start at about 0.125 s.
                int start = (int)(0.38f * MathF.Pow(u, 1.6f) * R);      // more toward the start
                float f1 = 2200f + 2800f * rnd.Uni();
                float f2 = f1 * 1.37f;
                // The level is random between 0.3 and 1 and is also reduced for later links, down
                // to half at u = 1.
                float amp = (0.3f + 0.7f * rnd.Uni()) * (1f - 0.5f * u);
                float p1 = 0f, p2 = 0f;
                // Each ping lasts up to 1764 samples, 80 ms, and is cut at the buffer end. Starts
                // stay below 0.38 s while n covers 0.6 s, so n - start stays positive.
                int m = System.Math.Min(n - start, 1764);
                for (int i = 0; i < m; i++)
                {
                    float t = i / R;
                    p1 += f1 / R; p2 += f2 / R;
                    note[start + i] += (Sin(p1) + 0.6f * Sin(p2) + (i < 30 ? rnd.Next() * 1f : 0f))
                                     * amp * MathF.Exp(-t * 70f) * 0.35f;
                }
            }
            return n;
        }

        /// <summary>
        /// A stick-slip creak. A phase accumulator whose rate climbs from 35 Hz to 90 Hz over the
        /// span, with random jitter of up to ±10 Hz, fires an impulse of height 0.6 to 1 each time
        /// it wraps. The impulses ring three narrow band-pass resonators at 850, 1600 and 420 Hz.
        /// </summary>
        int Creak(float gate, float v, ref Noise rnd)
        {
            // The gate is clamped to 0.25..1.6 s.
            float span = System.Math.Clamp(gate, 0.25f, 1.6f);
            int n = Length(span + 0.1f);
            var r1 = new Svf(); r1.Set(850f, 7f);
            var r2 = new Svf(); r2.Set(1600f, 9f);
            var r3 = new Svf(); r3.Set(420f, 5f);
            float rate = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                // Board stress rising over the gate, with irregular steps.
                float glide = 35f + 55f * (t / span) + 10f * rnd.Next();
                rate += glide / R;
                float impulse = 0f;
                if (rate >= 1f) { rate -= 1f; impulse = 0.6f + 0.4f * rnd.Uni(); }
                // A sin^0.7 arch that is 0 at the start and at span and 1 halfway through; past
                // span it is 0.
                float onset = t < span ? MathF.Pow(MathF.Sin(MathF.PI * t / span), 0.7f) : 0f;
                note[i] = (r1.Band(impulse) + 0.7f * r2.Band(impulse) + 0.6f * r3.Band(impulse)) * onset * 12f;
            }
            return n;
        }

        /// <summary>
        /// Two decaying sine modes plus a 20-sample noise click. The phases are left unwrapped for
        /// Sin.
        /// </summary>
        int Woodblock(float f, float v, ref Noise rnd)
        {
            int n = Length(0.2f);
            float p1 = 0f, p2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                p1 += f / R;           // the note is the block's lowest mode
                p2 += (f * 2.7f) / R;  // a second, higher mode, and the very short body
                note[i] = (Sin(p1) * MathF.Exp(-t * 45f)
                        + 0.3f * Sin(p2) * MathF.Exp(-t * 70f)
                        + (i < 20 ? rnd.Next() * 0.3f : 0f)) * 0.6f;
            }
            return n;
        }

        /// <summary>
        /// Eight inharmonic partials, each fading in at 30/(k+1) per second and falling 60 dB over
        /// decay[k] seconds. A slow wobble of ±0.2% moves each one's pitch. Levels run 1, 0.9 and
        /// so on down to 0.3 by index. Example: the first partial reaches 63% of its swell after 33
        /// ms, and the eighth after 267 ms.
        /// </summary>
        int Gong(float f, float v, ref Noise rnd)
        {
            float[] ratio = { 1f, 1.52f, 2.17f, 2.66f, 3.30f, 4.12f, 5.27f, 6.40f };
            float[] decay = { 5f, 4f, 3.5f, 3f, 2.6f, 2.2f, 1.8f, 1.5f };
            int n = Length(6f);
            for (int k = 0; k < ratio.Length; k++)
            {
                float fr = f * ratio[k];
                // As in Partials, a partial above 9922.5 Hz is skipped and the rest are still
                // tried.
                if (fr > 9922.5f) continue;
                float ph = rnd.Uni();
                float amp = 1f - k * 0.1f;
                float excite = 30f / (k + 1);             // upper partials bloom more slowly
                float wob = rnd.Uni();
                for (int i = 0; i < n; i++)
                {
                    float t = i / R;
                    ph += fr * (1f + 0.002f * Sin(wob)) / R; if (ph >= 1f) ph -= 1f;
                    wob += 0.7f / R;
                    note[i] += Sin(ph) * amp * (1f - MathF.Exp(-t * excite))
                             * MathF.Exp(-t * 6.9f / decay[k]) * 0.22f;
                }
            }
            var b = new Svf(); b.Set(500f, 0.8f);     // a short wash of noise at the strike
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                // Velocity scales only this noise wash, not the partials.
                note[i] += b.Low(rnd.Next()) * 0.6f * MathF.Exp(-t * 20f) * v;
            }
            return n;
        }

        /// <summary>
        /// A noise riser. The shape is (t/gate)^2.2, so halfway through the gate it is 0.5^2.2 ≈
        /// 0.22, and it then drops linearly to 0 over 50 ms. The filter named lp is read as a 3000
        /// Hz highpass and mixed with a 7000 Hz band-pass.
        /// </summary>
        int Swell(float gate, float v, ref Noise rnd)
        {
            int n = Length(gate + 0.05f);
            var lp = new Svf(); lp.Set(3000f, 0.7f);
            var hp = new Svf(); hp.Set(7000f, 1.2f);
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                float shape = t < gate ? MathF.Pow(t / gate, 2.2f) : System.Math.Max(0f, 1f - (t - gate) / 0.05f);
                float r = rnd.Next();
                note[i] = (lp.High(r) * 0.5f + hp.Band(r) * 0.7f) * shape * 0.7f;
            }
            return n;
        }

        /// <summary>
        /// A sine whose pitch rises from f toward 1.9f at 60 per second. It decays at 38 per second
        /// after a 0.5 ms fade-in.
        /// </summary>
        int Drip(float f, float v, ref Noise rnd)
        {
            int n = Length(0.2f);
            float ph = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                ph += f * (1f + 0.9f * (1f - MathF.Exp(-t * 60f))) / R;   // rising pitch
                note[i] = Sin(ph) * MathF.Exp(-t * 38f) * System.Math.Min(1f, t * 2000f) * 0.7f;
            }
            return n;
        }

        /// <summary>
        /// Noise band-passed near 7200 Hz, decaying at 28 per second, plus three fixed sines at
        /// 5100, 6400 and 7900 Hz, decaying faster at 45 per second.
        /// </summary>
        int Jingle(float v, ref Noise rnd)
        {
            int n = Length(0.3f);
            var hp = new Svf(); hp.Set(7200f, 1.8f);
            float p1 = 0f, p2 = 0f, p3 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                p1 += 5100f / R; p2 += 6400f / R; p3 += 7900f / R;
                note[i] = hp.Band(rnd.Next()) * 0.8f * MathF.Exp(-t * 28f)
                        + (Sin(p1) + Sin(p2) + Sin(p3)) * 0.12f * MathF.Exp(-t * 45f);
            }
            return n;
        }

        /// <summary>
        /// Random pops of lowpassed noise. The filter named hp is read through Low at 3000 Hz. The
        /// whole note fades in over 100 ms and out over 100 ms after the gate.
        /// </summary>
        int Crackle(float gate, float v, ref Noise rnd)
        {
            int n = Length(gate + 0.1f);
            var hp = new Svf(); hp.Set(3000f, 0.7f);
            float amp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / R;
                // A per-sample chance of 0.0013605442 at 22050 samples a second gives about 30
                // pops per second.
                if (rnd.Uni() < 0.0013605442f)  // irregular rate about 30/s
                {
                    float u = rnd.Uni();
                    // Cubing makes small pops common: u = 0.5 gives 0.125.
                    amp = u * u * u;             // most pops are small
                }
                // 0.985 per sample halves the pop in about 46 samples, around 2 ms.
                amp *= 0.985f;                   // fast release
                float shape = MathF.Min(1f, t / 0.1f) * (t < gate ? 1f : System.Math.Max(0f, 1f - (t - gate) / 0.1f));
                note[i] = hp.Low(rnd.Next()) * amp * shape * 1.5f;
            }
            return n;
        }

        /// <summary>
        /// Two thumps, the second 5292 samples (0.24 s) after the first and at 70%. Each is a sine
        /// falling from 80 Hz toward 50 Hz at 30 per second, decaying at 11 per second after a 2.5
        /// ms fade-in. Both run to the buffer end and are summed where they overlap.
        /// </summary>
        int Heartbeat(float v)
        {
            int n = Length(0.8f);
            for (int beat = 0; beat < 2; beat++)   // lub, then dub
            {
                int start = beat == 0 ? 0 : 5292;
                float p = 0f, amp = beat == 0 ? 1f : 0.7f;
                for (int i = 0; start + i < n; i++)
                {
                    float t = i / R;
                    p += 50f * (1f + 0.6f * MathF.Exp(-t * 30f)) / R;  // falling pitch
                    note[start + i] += Sin(p) * amp * MathF.Exp(-t * 11f) * MathF.Min(1f, t * 400f);
                }
            }
            return n;
        }

        /// <summary>
        /// Filled only while Measure is set. For each part it holds the RMS, over the whole track
        /// length, of that part's notes after Render's gain, weighted the same way as Loudness.
        /// </summary>
        public readonly Dictionary<int, double> PartEnergy = new Dictionary<int, double>();

        /// <summary>
        /// Render normalizes the bed so its weighted RMS from Loudness reaches this value.
        /// </summary>
        const float BedLoudness = 0.07f;     // target loudness of the bed
        const float Ceiling = 0.55f;         // limiter ceiling
        /// <summary>
        /// Mix buffers for the two layers: left, right and reverb send. They are reused across
        /// calls, grown by Ensure and cleared at the start of Render.
        /// </summary>
        float[] bedL = new float[0], bedR = new float[0], bedSend = new float[0];
        float[] cbL = new float[0], cbR = new float[0], cbSend = new float[0];

        /// <summary>
        /// Turns on per-instrument timing in InstrumentMs and per-part energy in PartEnergy; both
        /// are cleared at the start of each Render.
        /// </summary>
        public bool Measure;
        /// <summary>
        /// Wall-clock milliseconds spent in RenderNote, summed per instrument, measured with
        /// Stopwatch.
        /// </summary>
        public readonly Dictionary<Inst, double> InstrumentMs = new Dictionary<Inst, double>();

        /// <summary>
        /// Builds one looping track from a score. Every note is mixed modulo the track length, so
        /// anything that runs past the end lands at the beginning.
        /// </summary>
        public MusicTrack Render(Score score)
        {
            var notes = MusicComposer.Compose(score);
            // Example: a 30 s score gives 661500 frames.
            int frames = (int)Math.Round(score.Seconds * Rate);
            Ensure(ref bedL, frames); Ensure(ref bedR, frames); Ensure(ref bedSend, frames);
            Ensure(ref cbL, frames); Ensure(ref cbR, frames); Ensure(ref cbSend, frames);
            Array.Clear(bedL, 0, frames); Array.Clear(bedR, 0, frames); Array.Clear(bedSend, 0, frames);
            Array.Clear(cbL, 0, frames); Array.Clear(cbR, 0, frames); Array.Clear(cbSend, 0, frames);
            PartEnergy.Clear();
            InstrumentMs.Clear();

            foreach (var src in notes)
            {
                // Loop notes render 2.5 s past their length and are then cut with
                // sine fades, so the loop wraps without a pop.
                sustainOnly = src.loop;
                // Loop notes get 2.5 s of extra audio so the fade-out below has material to work
                // on.
                float len = src.loop ? src.length + 2.5f : src.length;
                var n = src;
                n.length = len;

                var tmr = Measure ? Stopwatch.GetTimestamp() : 0L;
                int seconds = RenderNote(in n);
                if (Measure)
                {
                    double acc;
                    InstrumentMs.TryGetValue(src.inst, out acc);
                    InstrumentMs[src.inst] = acc + (Stopwatch.GetTimestamp() - tmr) * 1000.0 / Stopwatch.Frequency;
                }
                // RenderNote returns 0 for an instrument it has no case for; the cases it does
                // handle return at least 1.
                if (seconds <= 0) continue;

                if (src.loop)
                {
                    // Inside this block, seconds holds a sample count.
                    const int tail = Rate * 5 / 2;      // 2.5 s
                    int hold = (int)(src.length * R);
                    seconds = Math.Min(seconds, hold + tail);
                    // A sine fade-in over the first 2.5 s. If the note is shorter than that, the
                    // fade is cut off at its end.
                    for (int i = 0; i < tail && i < seconds; i++) note[i] *= MathF.Sin(MathF.PI / 2f * i / tail);
                    // A cosine fade-out over 2.5 s from hold. If hold equals the track length,
                    // this tail wraps onto the note's own faded head, and sin and cos form an
                    // equal-power crossfade.
                    for (int i = hold; i < seconds; i++) note[i] *= MathF.Cos(MathF.PI / 2f * (i - hold) / tail);
                }

                // Combines the instrument Level, the note's gain, its velocity and score.level.
                // Most voices also use velocity inside, and score.level is applied again when the
                // layer is normalized.
                float gain = Level(src.inst) * src.gain * src.velocity * score.level;
                // A negative send means the instrument's DefaultSend is used.
                float send = src.send >= 0f ? src.send : DefaultSend(src.inst);
                float pan = Math.Clamp(src.pan, -1f, 1f);
                // Equal-power panning: 1 at the center, sqrt(2) hard left and right.
                float gl = MathF.Cos((pan + 1f) * MathF.PI * 0.25f) * 1.4142f;
                // Example: pan 0.5 gives an angle of 3π/8, so left is 0.383·1.4142 ≈ 0.54 and
                // right is 0.924·1.4142 ≈ 1.31.
                float gr = MathF.Sin((pan + 1f) * MathF.PI * 0.25f) * 1.4142f;

                // The combat flag chooses which layer's three buffers the note goes into.
                var left = src.combat ? cbL : bedL;
                var right = src.combat ? cbR : bedR;
                var wet = src.combat ? cbSend : bedSend;
                // The start time is rounded to a sample and reduced into the track with
                // MusicTheory.Mod.
                int index = MusicTheory.Mod((int)Math.Round(src.time * Rate), frames);

                // The write index wraps at frames, so a note that reaches the end continues from
                // sample 0, and a note longer than the track adds onto itself.
                for (int i = 0; i < seconds; i++)
                {
                    float x = note[i] * gain;
                    left[index] += x * gl;
                    right[index] += x * gr;
                    wet[index] += x * send;
                    if (++index == frames) index = 0;
                }

                // Weighted energy of the note, summed per part.
                if (Measure)
                {
                    // New filters are made for each note, so no filter state carries between
                    // notes. The weighting is a 120 Hz highpass plus 0.58 times a 1500 Hz
                    // highpass, as in Loudness.
                    var hp = new Svf(); hp.Set(120f, 0.7f);
                    var hi = new Svf(); hi.Set(1500f, 0.7f);
                    double e = 0;
                    for (int i = 0; i < seconds; i++)
                    {
                        float x = note[i] * gain;
                        float h = hp.High(x) + 0.58f * hi.High(x);
                        e += h * h;
                    }
                    double cur;
                    PartEnergy.TryGetValue(src.part, out cur);
                    PartEnergy[src.part] = cur + e;
                }
            }
            // Loops over a copy of the keys while replacing the values. Each summed energy becomes
            // an RMS over the full track length.
            foreach (var k in new List<int>(PartEnergy.Keys)) PartEnergy[k] = Math.Sqrt(PartEnergy[k] / frames);
            // The reverb runs before loudness is measured, so the wet signal counts toward
            // loudness and goes through the limiter.
            Space(score, bedL, bedR, bedSend, frames);
            Space(score, cbL, cbR, cbSend, frames);

            // The bed is normalized to a target loudness; the combat layer gets a
            // fixed gain per unit of its own loudness. Both then pass the limiter.
            float bl = Loudness(bedL, bedR, frames), cl = Loudness(cbL, cbR, frames);
            // The bed gain brings the weighted RMS to 0.07, with at most a 30 times boost, and is
            // then scaled by score.level. Example: bl = 0.01 gives 7; a silent bed hits the cap of
            // 30.
            float bedGain = Math.Min(BedLoudness / Math.Max(bl, 1e-6f), 30f) * score.level;
            // The combat layer gets 0.049·level divided by its own loudness. A silent combat layer
            // gets 0, and Limit then clears it.
            float cbGain = cl > 1e-6f ? 0.049f * score.level / cl : 0f;

            Limit(bedL, bedR, frames, bedGain, Ceiling);
            Limit(cbL, cbR, frames, cbGain, Ceiling);

            // Both layers are interleaved stereo: left samples at even indices and right samples
            // at odd ones, so each array holds frames * 2 values.
            var track = new MusicTrack { name = score.name, rate = Rate, frames = frames,
                                         bed = new short[frames * 2], combat = new short[frames * 2] };
            for (int i = 0; i < frames; i++)
            {
                track.bed[2 * i] = Pcm(bedL[i]); track.bed[2 * i + 1] = Pcm(bedR[i]);
                track.combat[2 * i] = Pcm(cbL[i]); track.combat[2 * i + 1] = Pcm(cbR[i]);
            }
            return track;
        }

        // Loudness from a rough K-weighting: a highpass plus a boost of the highs.
        static float Loudness(float[] L, float[] Rt, int frames)
        {
            // Each channel has its own pair of filters so their states do not mix.
            var hL = new Svf(); hL.Set(120f, 0.7f); var sL = new Svf(); sL.Set(1500f, 0.7f);
            var hR = new Svf(); hR.Set(120f, 0.7f); var sR = new Svf(); sR.Set(1500f, 0.7f);
            double sum = 0;
            for (int i = 0; i < frames; i++)
            {
                float l = hL.High(L[i]) + 0.58f * sL.High(L[i]);
                float r = hR.High(Rt[i]) + 0.58f * sR.High(Rt[i]);
                sum += l * l + r * r;
            }
            // The mean square over both channels, so the result is the RMS of one channel averaged
            // across the two.
            return (float)Math.Sqrt(sum / (2.0 * frames));
        }

        // Look-ahead limiter. The needed gain reduction is smoothed backward (attack)
        // and forward (release); each smoother runs twice so it starts settled on a
        // looping track.
        void Limit(float[] L, float[] Rt, int frames, float gain, float ceiling)
        {
            // A gain of 0 or less silences the layer outright.
            if (gain <= 0f) { Array.Clear(L, 0, frames); Array.Clear(Rt, 0, frames); return; }
            // Borrows note as the gain curve, growing it if the track is longer. This overwrites
            // any note audio, so it runs only after all notes have been mixed.
            Ensure(ref note, frames);
            float[] req = note;
            for (int i = 0; i < frames; i++)
            {
                float d = Math.Max(Math.Abs(L[i]), Math.Abs(Rt[i])) * gain;
                // The gain each sample needs to stay under the ceiling. Example: a peak of 1.1
                // with gain 1 and ceiling 0.55 gives req = 0.5.
                req[i] = d > ceiling ? ceiling / d : 1f;
            }
            // Smoothing coefficients: the attack time constant is 88.2 samples (4 ms) and the
            // release 2646 samples (120 ms).
            float fa = 1f - MathF.Exp(-0.011337868f);
            float fr = 1f - MathF.Exp(-0.00037792895f);
            float up = 1f;
            for (int pass = 0; pass < 2; pass++)
            {
                // Running backward, up rises toward 1 only slowly, so the gain starts falling a
                // few milliseconds before each peak. Min keeps it at or below what each sample
                // needs. The first pass only carries the state from the track's start into its
                // end, so the loop point is handled too.
                for (int i = frames - 1; i >= 0; i--)
                {
                    up = Math.Min(req[i], up + (1f - up) * fa);
                    if (pass == 1) req[i] = up;
                }
            }
            float env = 1f;
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < frames; i++)
                {
                    // Running forward, the gain recovers after each peak with the 120 ms release
                    // and never rises above the attack-smoothed value. The first pass again only
                    // warms the state, so the start continues from the end.
                    env = Math.Min(req[i], env + (1f - env) * fr);
                    if (pass == 1) req[i] = env;
                }
            }
            for (int i = 0; i < frames; i++)
            {
                // The layer gain and the limiter curve are applied in one multiply.
                float g = gain * req[i];
                L[i] *= g; Rt[i] *= g;
            }
        }

        /// <summary>
        /// Scales ±1 to ±32767 with truncation toward zero and clamps symmetrically, so -32768
        /// never appears.
        /// </summary>
        static short Pcm(float x) { return (short)Math.Clamp((int)(x * 32767f), -32767, 32767); }

        /// <summary>
        /// Only grows the array. A new array does not keep the old contents, so callers clear what
        /// they use.
        /// </summary>
        static void Ensure(ref float[] a, int n) { if (a.Length < n) a = new float[n]; }

        /* Stereo room: a pre-delay, a tempo-synced ping-pong echo, eight combs and
         * four all-passes per side, then a one-pole tone lowpass and a DC blocker. */
        void Space(Score s, float[] L, float[] Rt, float[] send, int frames)
        {
            // Comb delay lengths in samples.
            var line = new[] { 558, 594, 638, 678, 711, 745, 778, 808 };
            var comb = new Comb[8];
            var combC = new Comb[8];         // right side, slightly longer lines
            // The right side's lines are 11 samples longer, so the two channels' tails differ.
            for (int i = 0; i < 8; i++) { comb[i] = new Comb(line[i]); combC[i] = new Comb(line[i] + 11); }
            var ap = new AllPass[4];
            var apC = new AllPass[4];
            var step = new[] { 278, 220, 170, 112 };
            for (int i = 0; i < 4; i++) { ap[i] = new AllPass(step[i]); apC[i] = new AllPass(step[i] + 11); }
            // room maps to comb feedback between 0.7 and 0.98; a higher value gives a longer tail.
            float feedback = 0.7f + 0.28f * Math.Clamp(s.room, 0f, 1f);  // the decay
            // damp maps to 0..0.4 of lowpass in each comb loop.
            float damp = 0.4f * Math.Clamp(s.damp, 0f, 1f);
            float wet = s.wet * 3f;          // absolute wet level

            int size = 551;                  // pre-delay, 25 ms
            var ray = new float[size];
            int rayAt = 0;
            // The echo delay is 45/bpm seconds, three quarters of a beat. Example: 120 bpm gives
            // 0.375 s, or 8268 samples.
            int tapN = Math.Max(1, (int)(45.0 / s.bpm * Rate));
            var tL = new float[tapN];
            var tR = new float[tapN];
            int tapAt = 0;
            float lpL = 0f, lpR = 0f, dcL = 0f, dcR = 0f, inL = 0f, inR = 0f;

            // Output tone: a one-pole lowpass.
            float dampFc = MathF.Min(s.tone, 9922.5f);
            // A one-pole lowpass coefficient, 1 - e^(-2π·fc/Rate).
            float toneC = 1f - MathF.Exp(-MathF.PI * 2f * dampFc / Rate);

            /* The first pass runs over the last four seconds (at most) only to warm
             * the delays, so the looping track starts with its own tail ringing. */
            int skip = Math.Min(frames, 88200);
            // Pass 0 runs over the last four seconds, or the whole track if shorter. Pass 1 then
            // starts at sample 0 with the delay-line and filter states left by pass 0.
            for (int pass = 0; pass < 2; pass++)
            {
            int first = pass == 0 ? frames - skip : 0;
            for (int n = first, stop = frames; n < stop; n++)
            {
                // The reverb and echo are driven by the layer's send buffer, not by its dry
                // signal.
                float feed = send[n];
                float tapL = 0f, tapR = 0f;      // echo taps
                if (s.echo > 0f)
                {
                    tapL = tL[tapAt];
                    tapR = tR[tapAt];
                    tL[tapAt] = feed * s.echo + tapR * 0.38f;  // back taps damp
                    tR[tapAt] = tapL * 0.38f;                  // ping-pong
                    if (++tapAt == tapN) tapAt = 0;
                    // The echoes also feed the reverb, as well as being added to the output below.
                    feed += (tapL + tapR) * 0.5f;
                }
                // The pre-delay ring is read before it is written, so its delay is size samples.
                float x = ray[rayAt];
                ray[rayAt] = feed;
                if (++rayAt == size) rayAt = 0;

                // A small input gain into the combs, which are summed in parallel; the all-passes
                // then run in series on each side.
                float fed = x * 0.015f;
                float ml = 0f, mr = 0f;
                for (int i = 0; i < 8; i++) { ml += comb[i].Run(fed, feedback, damp); mr += combC[i].Run(fed, feedback, damp); }
                for (int i = 0; i < 4; i++) { ml = ap[i].Run(ml); mr = apC[i].Run(mr); }

                // The wet reverb and the echo taps are added onto the dry layer before the output
                // filters.
                float tl = L[n] + ml * wet + tapL * 0.6f;
                float tr = Rt[n] + mr * wet + tapR * 0.6f;
                lpL += toneC * (tl - lpL);
                lpR += toneC * (tr - lpR);
                // A DC blocker, y = 0.9929·(y1 + x - x1), applied after the tone lowpass.
                float outL = 0.9929f * (dcL + lpL - inL);
                float outR = 0.9929f * (dcR + lpR - inR);
                inL = lpL; inR = lpR;
                dcL = outL; dcR = outR;
                // Pass 0 only warms up the states; the layer is overwritten only in pass 1.
                if (pass == 1) { L[n] = outL; Rt[n] = outR; }
            }
            }
        }

        // Per-instrument mix level.
        static float Level(Inst i) => i switch
        {
            Inst.Strings => 0.55f, Inst.Tremolo => 0.35f, Inst.ChoirAh => 0.75f, Inst.ChoirOo => 0.75f,
            Inst.Organ => 0.42f, Inst.Drone => 0.50f, Inst.Glass => 0.40f,
            Inst.Horn => 0.55f, Inst.Fiddle => 0.55f, Inst.HurdyGurdy => 0.45f,
            Inst.Flute => 0.50f,
            Inst.Bass => 0.75f, Inst.BassDrive => 0.42f, Inst.Spiccato => 0.9f,
            Inst.Lute => 1.2f, Inst.Harp => 1.2f, Inst.Harpsichord => 1.2f,
            Inst.MusicBox => 0.42f, Inst.Celesta => 0.42f,
            Inst.Bell => 1.0f, Inst.Handbell => 0.70f,
            Inst.Brass => 0.5f,
            Inst.BassPluck => 0.60f,
            Inst.Timpani => 0.75f,
            Inst.Taiko => 1.0f, Inst.Kick => 0.9f, Inst.Tom => 0.75f, Inst.Snare => 0.55f,
            Inst.Hat => 0.28f, Inst.OpenHat => 0.28f, Inst.Frame => 0.7f,
            Inst.Anvil => 0.6f, Inst.Chains => 0.6f, Inst.Creak => 0.5f, Inst.Woodblock => 0.4f, Inst.Gong => 1f,
            Inst.Swell => 0.3f, Inst.Drip => 0.6f, Inst.Jingle => 0.5f, Inst.Crackle => 0.5f,
            Inst.Clank => 0.45f, Inst.Hammer => 0.65f,
            Inst.Heartbeat => 1f,
            _ => 0.5f
        };

        // Default reverb send per instrument.
        static float DefaultSend(Inst i) => i switch
        {
            Inst.Strings or Inst.Tremolo or Inst.Organ => 0.55f,
            Inst.ChoirAh or Inst.ChoirOo or Inst.Glass => 0.7f,
            Inst.Drone => 0.4f,
            Inst.Horn => 0.6f,
            Inst.Fiddle or Inst.HurdyGurdy or Inst.Flute => 0.4f,
            Inst.Bass or Inst.BassDrive or Inst.BassPluck or Inst.Kick or Inst.Heartbeat => 0.06f,
            Inst.Spiccato or Inst.Lute or Inst.Harp or Inst.Harpsichord => 0.35f,
            Inst.MusicBox or Inst.Celesta => 0.55f,
            Inst.Bell or Inst.Handbell or Inst.Gong => 0.65f,
            Inst.Brass => 0.45f,
            Inst.Anvil or Inst.Chains or Inst.Creak or Inst.Clank or Inst.Hammer => 0.4f,
            Inst.Timpani or Inst.Taiko or Inst.Tom => 0.3f,
            Inst.Snare or Inst.Frame => 0.22f,
            Inst.Hat or Inst.OpenHat or Inst.Jingle => 0.15f,
            Inst.Drip => 0.7f,
            Inst.Swell => 0.5f,
            _ => 0.3f
        };

        /// <summary>
        /// A feedback comb with a one-pole lowpass in its loop. It returns the sample written
        /// buf.Length calls earlier. damp 0 means no filtering, and larger values darken the tail.
        /// </summary>
        sealed class Comb
        {
            readonly float[] buf; int i; float store;
            public Comb(int n) { buf = new float[n]; }
            public float Run(float x, float feedback, float damp)
            {
                float y = buf[i];
                store = y * (1f - damp) + store * damp;
                buf[i] = x + store * feedback;
                if (++i == buf.Length) i = 0;
                return y;
            }
        }

        /// <summary>
        /// A delay-line all-pass with a fixed 0.5 feedback. It returns the delayed sample minus the
        /// input.
        /// </summary>
        sealed class AllPass
        {
            readonly float[] buf; int i;
            public AllPass(int n) { buf = new float[n]; }
            public float Run(float x)
            {
                float y = buf[i];
                buf[i] = x + y * 0.5f;
                if (++i == buf.Length) i = 0;
                return y - x;
            }
        }

        /// <summary>
        /// A 32-bit xorshift generator. The state is passed by ref, so the order of calls inside a
        /// voice decides which random values it gets.
        /// </summary>
        struct Noise
        {
            uint s;
            /// <summary>
            /// The seed is mixed by a multiply and an add. A zero state is replaced with 1, because
            /// xorshift would otherwise stay at 0 forever.
            /// </summary>
            public Noise(int seed) { s = (uint)(seed * 747796405 + 2891336453); if (s == 0) s = 1; }
            public float Next()
            {
                s ^= s << 13; s ^= s >> 17; s ^= s << 5;
                // The low 24 bits divided by 2^23, minus 1, give a value in -1 up to just below 1.
                return (s & 0xFFFFFF) / 8388608f - 1f;
            }
            // 0..1 uniform
            public float Uni() => (Next() + 1f) * 0.5f;
        }

        /// <summary>
        /// A trapezoidal-integrated state-variable filter. Set may be called while it runs, since
        /// it changes only the coefficients. Low, Band and High each advance the state by one
        /// sample, so each instance is read through exactly one of them per sample.
        /// </summary>
        struct Svf
        {
            float ic1, ic2, a1, a2, a3, k;
            public void Set(float fc, float q)       // fc is clamped below Nyquist
            {
                fc = Math.Clamp(fc, 20f, 9922.5f);
                // The cutoff is prewarped with Tan, so the filter's response sits at fc after the
                // trapezoidal mapping.
                float g = MathF.Tan(MathF.PI * fc / Rate);
                // q is floored at 0.3, so k never exceeds about 3.33. Band multiplies by k so the
                // band-pass peaks near unity.
                k = 1f / Math.Max(0.3f, q);
                a1 = 1f / (1f + g * (g + k)); a2 = g * a1; a3 = g * a2;
            }
            public float Low(float x) { Tick(x, out float l, out _); return l; }
            public float Band(float x) { Tick(x, out _, out float b); return b * k; }
            public float High(float x) { Tick(x, out float l, out float b); return x - k * b - l; }

            void Tick(float x, out float lo, out float bp)
            {
                float v3 = x - ic2;
                float v1 = a1 * ic1 + a2 * v3;
                float v2 = ic2 + a2 * ic1 + a3 * v3;
                ic1 = 2f * v1 - ic1; ic2 = 2f * v2 - ic2;
                lo = v2; bp = v1;
            }
        }
    }
}
