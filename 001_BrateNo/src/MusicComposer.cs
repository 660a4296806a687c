using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Turns a music sheet into a list of note events.
    ///
    /// Deterministic: the output depends only on the score and each part's seed.
    ///
    /// Time is absolute, in seconds: note.time = bar * BarSeconds +
    /// (within-bar fraction) * BarSeconds.
    /// </summary>
    public static class MusicComposer
    {
        public static List<MusicNote> Compose(Score score)
        {
            var ctx = new Ctx { score = score, bar = score.BarSeconds, tonic = score.key };
            ctx.sixteenth = ctx.bar / score.Sixteenths;
            ctx.chords = new MusicTheory.Chord[score.chords.Length];
            for (int i = 0; i < ctx.chords.Length; i++)
                ctx.chords[i] = MusicTheory.Parse(score.chords[i], score.mode);

            for (int i = 0; i < score.parts.Count; i++)
            {
                var part = score.parts[i];
                // A fresh generator per part means one part's random choices never depend on the
                // other parts or on their order.
                var rng = new Rng(part.seed);
                int first = ctx.notes.Count;
                switch (part.role)
                {
                    case Role.Pad:    Pad(ctx, part, rng);    break;
                    case Role.Drone:  Drone(ctx, part, rng);  break;
                    case Role.Seq:    Seq(ctx, part, rng);    break;
                    case Role.Melody: Melody(ctx, part, rng); break;
                    case Role.Double: Double(ctx, part, rng); break;
                }
                // Only this part's notes, from first onward, are stamped with its index.
                for (int n = first; n < ctx.notes.Count; n++)
                {
                    var e = ctx.notes[n]; e.part = i; ctx.notes[n] = e;
                }
                // Only parts earlier in the list can be doubled, since a melody is stored here
                // after its notes are emitted and stamped with the part index.
                if (part.role == Role.Melody)
                    ctx.melodies[i] = ctx.notes.GetRange(first, ctx.notes.Count - first);
            }
            return ctx.notes;
        }

        class Ctx
        {
            public Score score;
            public MusicTheory.Chord[] chords;
            public double bar;   // seconds per bar
            public double sixteenth;
            public int tonic;
            public readonly List<MusicNote> notes = new List<MusicNote>();
            public readonly Dictionary<int, List<MusicNote>> melodies = new Dictionary<int, List<MusicNote>>();
            public MusicTheory.Chord ChordAt(double t)
            {
                double cb = score.chordBars * bar;
                // The small epsilon keeps a time sitting exactly on a chord boundary from flooring
                // into the previous chord. With chordBars 2 and 2 s bars, t = 8.0001 gives index
                // 2, and indexes past the end wrap to the start.
                int i = (int)Math.Floor(t / cb + 1e-6);
                return chords[MusicTheory.Mod(i, chords.Length)];
            }
        }

        // Small xorshift generator, seeded per part.
        sealed class Rng
        {
            uint s;

            public Rng(int seed)
            {
                s = (uint)seed * 0x9E3779B1u + 0x9E3779B9u;
                // An all-zero xorshift state stays zero forever, so it is bumped to 1.
                if (s == 0u) s = 1u;
                Next();
                Next();
            }

            public uint Next()
            {
                s ^= s << 13;
                s ^= s >> 17;
                s ^= s << 5;
                return s;
            }

            /// <summary>
            /// Uses the low 24 bits, which a float holds exactly, giving a value in [0, 1) that
            /// never reaches 1.
            /// </summary>
            public float Value => (Next() & 0xFFFFFFu) / 16777216f;

            public float Range(float a, float b) => a + (b - a) * Value;

            /// <summary>
            /// Since Value is below 1, the result stays below bExclusive; for example Range(2, 5)
            /// gives 2, 3 or 4.
            /// </summary>
            public int Range(int a, int bExclusive) => a + (int)(Value * (bExclusive - a));

            public bool Chance(float p) => Value < p;

            /// <summary>
            /// An empty array throws, because Range(0, 0) returns 0.
            /// </summary>
            public T Pick<T>(T[] items) => items[Range(0, items.Length)];
        }

        struct Step
        {
            public int at;       // sixteenths from the unit start
            public int length;   // sixteenths
            public int degree;
            public bool rest;
        }

        // ---------- notes ----------

        static int Midi(int octave, int semitonesAboveTonic, int tonic)
        {
            // Octave 4 with tonic 0 and 0 semitones gives 12 * 5 = 60.
            return 12 * (octave + 1) + tonic + semitonesAboveTonic;
        }

        static void Emit(Ctx c, Part p, Rng rng, double time, double length,
                         float midi, float velocity, float glideFrom = 0f)
        {
            // Detune is given in cents; a detune of 10 gives up to ±0.1 semitone.
            float det = p.detune > 0f ? rng.Range(-p.detune, p.detune) * 0.01f : 0f;
            // Octaves are added to the undetuned pitch, before detune is applied.
            if (p.inst == Inst.Bass || p.inst == Inst.BassDrive || p.inst == Inst.BassPluck)
                while (midi < 28) midi += 12;   // E1
            if (p.inst == Inst.Timpani)
                while (midi < 33) midi += 12;   // A1
            // Every note draws its own seed from the part's generator, and a detune draw is added
            // when detune is above zero, so adding or removing a note or changing detune shifts
            // every later random choice in that part.
            c.notes.Add(new MusicNote {
                time = time, length = (float)length,
                midi = midi + det, velocity = Math.Clamp(velocity, 0.05f, 1f),
                pan = p.pan, gain = p.gain, send = p.send,
                glideFrom = glideFrom, inst = p.inst, combat = p.combat, seed = (int)rng.Next(),
            });
        }

        // ---------- pad: the chord, spread over octaves ----------

        static void Pad(Ctx c, Part p, Rng rng)
        {
            var s = c.score;
            double cb = s.chordBars * c.bar;
            int nChords = (int)Math.Round((double)(s.bars / s.chordBars));
            // Centre the stack a fifth above the part's octave.
            int center = Midi(p.octave, 0, c.tonic) + 7;
            int[] prev = null;
            // More voices share the same headroom, so each gets a little less.
            float trim = 1.2f / MathF.Sqrt(Math.Max(2, p.voices));

            for (int ci = 0; ci < nChords; ci++)
            {
                double t0 = ci * cb;
                int bar = (int)(t0 / c.bar + 1e-6);
                var ch = c.ChordAt(t0 + 0.0001);
                int[] notes = Voice(ch, c.tonic, center, prev, Math.Max(2, p.voices));
                // The voicing is carried forward before the schedule check, so voice leading runs
                // through silent bars and resumes from where the harmony would have been.
                prev = notes;
                if (!p.PlaysIn(bar)) continue;

                if (p.patterns == null)
                {
                    // One sustained stroke per chord span, held 2% longer so it overlaps the next,
                    // with onsets spread up to 30 ms.
                    foreach (int n in notes)
                        Emit(c, p, rng, t0 + rng.Range(0f, 0.03f), cb * 1.02, n,
                             p.velocity * trim * rng.Range(0.85f, 1f));
                    continue;
                }

                // One pattern per bar, restruck on every chord change inside it:
                // when the live chord differs from the one that opened the span,
                // it is revoiced from the opening voicing.
                for (double bs = t0; bs < t0 + cb - 1e-6; bs += c.bar)
                {
                    int barNo = (int)(bs / c.bar + 1e-6);
                    // Patterns cycle by absolute bar number, not by position in the span.
                    string pat = p.patterns[barNo % p.patterns.Length];
                    double dt = c.bar / pat.Length;
                    for (int si = 0; si < pat.Length; si++)
                    {
                        char ch2 = pat[si];
                        if (ch2 == '.' || ch2 == '-') continue;
                        int gap = 1;
                        while (si + gap < pat.Length && pat[si + gap] == '-') gap++;
                        // 'X' is full, 'o' 0.55 and any other letter 0.8, times the metric accent.
                        float acc = p.velocity *
                                    (ch2 == 'X' ? 1.0f : ch2 == 'o' ? 0.55f : 0.8f) *
                                    Accent(c, si * dt);
                        var here = c.ChordAt(bs + si * dt + 0.0001);
                        var on = ReferenceEquals(here, ch) ? notes
                               : Voice(here, c.tonic, center, notes, Math.Max(2, p.voices));
                        foreach (int n in on)
                            Emit(c, p, rng, bs + si * dt, dt * gap * p.legato, n,
                                 acc * trim * rng.Range(0.9f, 1f));
                    }
                }
            }
        }

        /// <summary>
        /// Picks a voicing of `chord` from the tones near the centre: it must hold
        /// the root and the third, span no more than 16 semitones, avoid crowded
        /// neighbours and move as little as possible from the previous voicing.
        /// </summary>
        static int[] Voice(MusicTheory.Chord chord, int tonic, int center, int[] previous, int voices)
        {
            // Every chord tone from ten semitones below the centre to an octave above.
            var pool = new List<int>();
            for (int n = center - 10; n <= center + 12; n++)
                if (chord.Contains(n - tonic)) pool.Add(n);

            int rootPc  = MusicTheory.Mod(chord.root, 12);
            // The second chord tone is taken as the third; a one-tone chord makes root and third
            // the same class.
            int thirdPc = chord.tones.Length > 1 ? MusicTheory.Mod(chord.root + chord.tones[1], 12) : rootPc;
            int[] best = null;
            float bestCost = float.MaxValue;
            var pick = new int[voices];

            void Search(int start, int depth)
            {
                if (depth == voices)
                {
                    // Root AND third in the stroke, or it is not the chord.
                    bool hasRoot = false, hasThird = false;
                    for (int i = 0; i < voices; i++)
                    {
                        int pc = MusicTheory.Mod(pick[i] - tonic, 12);
                        hasRoot |= pc == rootPc;
                        hasThird |= pc == thirdPc;
                    }
                    if (!hasRoot || !hasThird) return;
                    // Outer voices no more than 16 semitones apart.
                    if (pick[voices - 1] - pick[0] > 16) return;

                    float cost = 0f;
                    // Crowding consecutive voices is what turns a voicing back into
                    // one note doubled.
                    for (int i = 1; i < voices; i++)
                        if (pick[i] - pick[i - 1] < 2) cost += 6f;
                    // Voice-leading cost applies only when the voice count matches; otherwise the
                    // stack is pulled toward the centre.
                    if (previous != null && previous.Length == voices)
                        for (int i = 0; i < voices; i++)
                            cost += Math.Abs(pick[i] - previous[i]);
                    else
                    {
                        float mean = 0f;
                        foreach (int p in pick) mean += p;
                        cost += Math.Abs(mean / voices - center) * 2f;
                    }
                    // Prefer the root in the bass.
                    if (MusicTheory.Mod(pick[0] - tonic, 12) != rootPc) cost += 1.5f;
                    // The strict comparison keeps the first candidate found on a tie, so ties go
                    // to the lowest combinations.
                    if (cost < bestCost) { bestCost = cost; best = (int[])pick.Clone(); }
                    return;
                }
                // Picks are taken in ascending pool order, so every candidate is strictly rising;
                // that is what makes pick[0] the bass and the last entry the top voice.
                for (int i = start; i < pool.Count; i++)
                {
                    pick[depth] = pool[i];
                    Search(i + 1, depth + 1);
                }
            }

            Search(0, 0);
            // Reached when no combination holds root and third within 16 semitones. The stack
            // climbs the chord from the root and moves up an octave each time the tones wrap.
            if (best == null)
            {
                // Nothing fit the span — keep the old spread rather than go quiet.
                best = new int[voices];
                for (int i = 0; i < voices; i++)
                    best[i] = center - 7 + chord.root + chord.tones[i % chord.tones.Length]
                            + 12 * (i / chord.tones.Length);
            }
            return best;
        }

        // ---------- drone: long tones on degrees ----------

        static void Drone(Ctx c, Part p, Rng rng)
        {
            var s = c.score;
            var scale = MusicTheory.Scale(s.mode);
            for (int b0 = 0; b0 < s.bars;)
            {
                if (!p.PlaysIn(b0)) { b0++; continue; }   // silent gaps in the schedule
                int b1 = b0;
                while (b1 < s.bars && p.PlaysIn(b1)) b1++;
                // A drone over the whole piece loops; any other run rings on for
                // half a bar past its end.
                bool whole = b0 == 0 && b1 == s.bars;
                double t = b0 * c.bar;
                double len = (b1 - b0) * c.bar + (whole ? 0d : 0.5 * c.bar);
                foreach (char ch in p.tones)
                {
                    int step = ch - '1';                 // '1'..'9' → 0..8
                    if (step < 0 || step > 8) continue;  // anything else is a rest
                    // '9' is step 8, the second scale step an octave up.
                    int semis = scale[step % 7] + 12 * (step / 7);
                    Emit(c, p, rng, t, len, Midi(p.octave, semis, c.tonic), p.velocity);
                    // Every tone of a whole-piece drone is marked to loop.
                    if (whole)
                    {
                        var e = c.notes[c.notes.Count - 1];
                        e.loop = true;
                        c.notes[c.notes.Count - 1] = e;
                    }
                }
                b0 = b1;
            }
        }

        // ---------- accents: metric weight of a position in the bar ----------

        static float Accent(Ctx c, double timeInBar)
        {
            // Times that do not fall on a sixteenth are rounded to the nearest one.
            int pos = (int)Math.Round(timeInBar / c.sixteenth);
            if (pos == 0) return 1f;
            switch (c.score.meter)
            {
                case Meter.SixEight:
                    if (pos % 6 == 0) return 0.9f;
                    return pos % 2 == 0 ? 0.75f : 0.65f;
                case Meter.Seven:
                    if (pos == 4 || pos == 8) return 0.88f;
                    return pos % 2 == 0 ? 0.75f : 0.65f;
                default:
                    if (pos % 8 == 0) return 0.92f;
                    if (pos % 4 == 0) return 0.85f;
                    return pos % 2 == 0 ? 0.72f : 0.62f;
            }
        }

        // ---------- seq: a little strict pattern, ratchets and all ----------

        static void Seq(Ctx c, Part p, Rng rng)
        {
            var s = c.score;
            for (int b = 0; b < s.bars; b++)
            {
                if (!p.PlaysIn(b)) continue;             // silent gaps in the schedule
                string pat = p.patterns[b % p.patterns.Length];
                if (pat.Length == 0) continue;
                double t0 = b * c.bar;
                double dt = c.bar / pat.Length;
                // Only even-length patterns swing; on an odd length the off-strokes
                // would not alternate across the bar.
                bool swing = pat.Length % 2 == 0;

                for (int i = 0; i < pat.Length; i++)
                {
                    char ch = pat[i];
                    if (ch == '.' || ch == '-' || ch == ' ') continue;
                    int gap = 1;
                    while (i + gap < pat.Length && pat[i + gap] == '-') gap++;
                    // Odd steps are pushed late by swing as a fraction of one step.
                    double t = t0 + i * dt + (swing && (i & 1) == 1 ? p.swing * dt : 0);
                    t += rng.Range(-0.004f, 0.004f);
                    float acc = Accent(c, i * dt);
                    float vel = p.velocity * rng.Range(0.88f, 1f);
                    double len = dt * gap * p.legato;

                    if (ch >= '0' && ch <= '9')
                    {
                        var ch2 = c.ChordAt(t0 + i * dt + 0.0001);
                        Emit(c, p, rng, t, len, ChordTone(c, ch2, p.octave, ch - '0'), vel * acc);
                        continue;
                    }
                    // Letters not handled below have already drawn jitter and velocity but emit
                    // nothing.
                    float pitch = p.pitch;
                    switch (ch)
                    {
                        case 'X': Emit(c, p, rng, t, len, pitch, vel); break;

                        // Same strike, less of it.
                        case 'x': Emit(c, p, rng, t, len, pitch, vel * 0.78f * (0.85f + 0.15f * acc)); break;
                        case 'o': Emit(c, p, rng, t, len, pitch, vel * 0.42f); break;
                        case 'f': Emit(c, p, rng, t - 0.03, len, pitch, vel * 0.4f);
                                  Emit(c, p, rng, t, len, pitch, vel * 0.85f); break;
                        case 'r':
                            // About one hit every 45 ms, at least three; a half-second span gives
                            // 11 hits, rising in velocity from 0.35 toward 0.85.
                            int hits = Math.Max(3, (int)System.Math.Round(dt * gap / 0.045));
                            for (int k = 0; k < hits; k++)
                                Emit(c, p, rng, t + k * dt * gap / hits, 0.1, pitch,
                                     vel * (0.35f + 0.5f * k / hits) * rng.Range(0.85f, 1f));
                            break;
                    }
                }
            }
        }

        static float ChordTone(Ctx c, MusicTheory.Chord chord, int octave, int n)
        {
            // The root is folded to within a tritone of the tonic; '1' is the first
            // chord tone, higher digits climb the chord, '0' is a fourth below the root.
            int root = MusicTheory.Mod(chord.root, 12); if (root > 6) root -= 12;
            int i = n - 1;
            int steps = chord.tones.Length;
            // On a triad, '4' wraps to the root an octave up, and '0' gives -5. A root of 7 folds
            // to -5, so its '1' sounds below the tonic.
            int above = i < 0 ? -5 : chord.tones[i % steps] + 12 * (i / steps);
            return Midi(octave, root + above, c.tonic);
        }

        // ---------- melody: themes, with a development section ----------

        static readonly int[][][] cellsFour = {
            new[] { new[]{16}, new[]{8,8}, new[]{12,4}, new[]{-8,8}, new[]{8,4,4}, new[]{4,12} },
            new[] { new[]{4,4,8}, new[]{8,4,4}, new[]{4,4,4,4}, new[]{6,2,8}, new[]{6,2,4,4}, new[]{4,2,2,8}, new[]{-4,4,4,4}, new[]{12,2,2} },
            new[] { new[]{2,2,4,4,4}, new[]{4,2,2,4,4}, new[]{2,2,2,2,8}, new[]{3,1,4,3,1,4}, new[]{4,4,2,2,4}, new[]{2,2,4,2,2,4} },
        };
        /// <summary>
        /// Each cell fills exactly one bar of sixteenths: 16 for four, 12 for three and six-eight,
        /// 20 for five and 14 for seven. Negative entries are rests of that length.
        /// </summary>
        static readonly int[][][] cellsThree = {
            new[] { new[]{12}, new[]{8,4}, new[]{4,8}, new[]{-4,8} },
            new[] { new[]{4,4,4}, new[]{6,2,4}, new[]{8,2,2}, new[]{4,2,2,4}, new[]{-4,4,4} },
            new[] { new[]{2,2,4,4}, new[]{4,2,2,2,2}, new[]{3,1,4,4}, new[]{2,2,2,2,4} },
        };
        static readonly int[][][] cellsSixEight = {
            new[] { new[]{12}, new[]{6,6}, new[]{9,3}, new[]{-6,6} },
            new[] { new[]{4,2,6}, new[]{6,4,2}, new[]{4,2,4,2}, new[]{2,2,2,6} },
            new[] { new[]{2,2,2,4,2}, new[]{4,2,2,2,2}, new[]{2,2,2,2,2,2} },
        };
        static readonly int[][][] cellsFive = {
            new[] { new[]{12,8}, new[]{8,12}, new[]{20} },
            new[] { new[]{8,4,4,4}, new[]{4,4,4,8}, new[]{6,2,4,8}, new[]{12,4,4} },
            new[] { new[]{4,2,2,4,4,4}, new[]{2,2,4,4,4,4}, new[]{4,4,2,2,4,4} },
        };
        static readonly int[][][] cellsSeven = {
            new[] { new[]{8,6}, new[]{6,8}, new[]{14} },
            new[] { new[]{4,4,6}, new[]{6,4,4}, new[]{4,6,4} },
            new[] { new[]{2,2,4,2,4}, new[]{4,2,2,6}, new[]{2,2,2,4,4} },
        };

        // One bar of rhythm for the metre; density leans the choice toward busier cells.
        static int[] Cell(Ctx c, Rng rng, float density)
        {
            int[][][] cells;
            switch (c.score.meter)
            {
                case Meter.Three:    cells = cellsThree;    break;
                case Meter.SixEight: cells = cellsSixEight; break;
                case Meter.Five:     cells = cellsFive;     break;
                case Meter.Seven:    cells = cellsSeven;    break;
                default:             cells = cellsFour;     break;
            }
            float r = rng.Value;
            // With density 0.5, r below 0.25 gives sparse cells and r above 0.75 gives busy ones.
            // Density 0 always gives sparse cells.
            int tier = r < (1f - density) * (1f - density) ? 0 : r > 1f - density * density ? 2 : 1;
            return rng.Pick(cells[tier]);
        }

        static int DegreeToMidi(Ctx c, MusicTheory.Chord chord, int octave, int degree)
        {
            // Degree -1 is the seventh step one octave down.
            int oct = MusicTheory.FloorDiv(degree, 7);
            return Midi(octave + oct, chord.scale[MusicTheory.Mod(degree, 7)], c.tonic);
        }

        static bool IsChordTone(Ctx c, MusicTheory.Chord chord, int octave, int degree)
        {
            return chord.Contains(DegreeToMidi(c, chord, octave, degree) - c.tonic);
        }

        static int NearestChordTone(Ctx c, MusicTheory.Chord chord, int octave, int degree,
                                    int lo, int hi, Rng rng)
        {
            if (IsChordTone(c, chord, octave, degree)) return degree;
            int dir = rng.Chance(0.5f) ? 1 : -1;
            for (int dist = 1; dist <= 3; dist++)
            {
                for (int side = 0; side < 2; side++)
                {
                    int d = degree + (side == 0 ? dir : -dir) * dist;
                    if (d >= lo && d <= hi && IsChordTone(c, chord, octave, d)) return d;
                }
            }
            return degree;
        }

        // Phrases are organised in four two-bar units: A = statement, then A again
        // from a nearby degree, B = a second idea, then a cadence back home. B is
        // new on the first phrase and on every other phrase after it; otherwise it
        // returns as it was.
        static void Melody(Ctx c, Part p, Rng rng)
        {
            var s = c.score;
            // With an odd bar count, the last bar starts no unit.
            int halves = Math.Max(1, s.bars / 2);            // 2-bar units, covering all bars

            List<Step> A = null, B = null;
            int home = rng.Pick(new[] { 0, 2, 4 });          // tonic-ish degree
            int last = home;
            for (int half = 0; half < halves; half++)
            {
                int bar = half * 2;                          // units start 2 bars apart
                int pos = half % 4;
                // True for phrases 1, 3, 5 and so on, counting from 0.
                bool second = (half / 4) % 2 == 1;           // every other phrase
                List<Step> u;
                var ch = c.ChordAt(bar * c.bar + 0.0001);

                if (pos == 0)
                {
                    // A redrawn statement plays, but the stored motif stays the first one.
                    if (A == null || rng.Chance(0.15f))
                    {
                        int opening = NearestChordTone(c, ch, p.octave, home, -3, p.range, rng);
                        u = Unit(c, p, rng, bar, opening, opening + rng.Range(2, 5), null, false);
                        A = A ?? u;
                    }
                    else
                    {
                        u = Unit(c, p, rng, bar,
                                 NearestChordTone(c, ch, p.octave, FirstDegree(A), -3, p.range, rng),
                                 0, A, false);
                    }
                }
                else if (pos == 1)
                {
                    int start = FirstDegree(A) + rng.Pick(new[] { -2, -1, 1, 2, 3 });
                    start = NearestChordTone(c, ch, p.octave, start, -3, p.range, rng);
                    u = Unit(c, p, rng, bar, start, 0, A, false);
                }
                else if (pos == 2)
                {
                    if (B == null || second)
                    {
                        int t = NearestChordTone(c, ch, p.octave, last + rng.Range(-1, 3), -3, p.range, rng);
                        u = Unit(c, p, rng, bar, t, Math.Min(p.range, t + rng.Range(3, 6)), null, false);
                        B = B ?? u;
                    }
                    else
                    {
                        u = Unit(c, p, rng, bar, LastDegree(B), 0, B, false);
                    }
                }
                else   // 3 — cadence, back to home
                {
                    int start = NearestChordTone(c, ch, p.octave, last + rng.Range(-2, 1), -3, p.range, rng);
                    u = Unit(c, p, rng, bar, start, home, null, cadence: true);
                }
                last = LastDegree(u);
                Play(c, p, rng, u, bar,
                    pos == 2 ? 1.08f : (pos == 3 ? 0.92f : 1f));   // carry up, settle down
            }
        }

        static List<Step> Unit(Ctx c, Part p, Rng rng, int startBar, int start, int target,
                               List<Step> motif, bool cadence)
        {
            int sixteenths = c.score.Sixteenths;
            // With range 7, degrees run from -4 to 7.
            int lo = -p.range / 2 - 1, hi = p.range;
            var steps = new List<Step>();

            if (motif != null)
            {
                // Exact repetition of the statement, carried to a new register —
                // the motif, not a variation on it.
                int shift = start - FirstDegree(motif);
                foreach (var m in motif)
                {
                    var o = m;
                    if (!o.rest)
                    {
                        o.degree = Math.Clamp(m.degree + shift, lo, hi);
                        int bar = startBar + o.at / sixteenths;   // the motif crosses bar lines
                        var ch = c.ChordAt((bar + (double)(o.at % sixteenths) / sixteenths) * c.bar + 0.0001);
                        // Accented and held notes all land on chord tones, exact
                        // repetition included, so the harmony still moves every bar.
                        if (o.at % sixteenths == 0 || o.length >= 6)
                            o.degree = NearestChordTone(c, ch, p.octave, o.degree, lo, hi, rng);
                    }
                    steps.Add(o);
                }
            }
            else
            {
                int at = 0, deg = start;
                for (int pass = 0; pass < 2; pass++)
                {
                    // The second pass of a cadential unit is a cadence cell.
                    int[] cell = cadence && pass == 1 ? CadenceCell(c, rng) : Cell(c, rng, p.density);
                    foreach (int len in cell)
                    {
                        if (len < 0) { steps.Add(new Step { at = at, length = -len, rest = true }); at -= len; continue; }
                        steps.Add(new Step { at = at, length = len, degree = deg });
                        at += len;
                        // Heads toward the target 70% of the time; with no distance left, the
                        // direction is random.
                        int sign = Math.Sign(target - deg);
                        int d = sign != 0 && rng.Chance(0.7f) ? sign : (rng.Chance(0.5f) ? 1 : -1);
                        // Mostly steps, sometimes leaps.
                        float m = rng.Value;
                        // Steps 58%, thirds 26%, fourths 11%, fifths 5%. The move drawn after the
                        // last note is unused but still consumes draws.
                        int mag = m < 0.58f ? 1 : m < 0.84f ? 2 : m < 0.95f ? 3 : 4;
                        if (rng.Chance(0.12f)) mag = 0;            // repeated note
                        deg = Math.Clamp(deg + d * mag, lo, hi);
                    }
                }
                // Land every strong note on the live chord: notes on the barline,
                // long notes and the unit's last note.
                for (int i = 0; i < steps.Count; i++)
                {
                    var m = steps[i];
                    if (m.rest) continue;
                    int barI = startBar + m.at / sixteenths;
                    var chA = c.ChordAt((barI + (double)(m.at % sixteenths) / sixteenths) * c.bar + 0.0001);
                    if (m.at % sixteenths == 0 || m.length >= 6 || i == steps.Count - 1)
                        m.degree = NearestChordTone(c, chA, p.octave, m.degree, lo, hi, rng);
                    steps[i] = m;
                }
            }
            if (cadence)
            {
                // The last sounded note lands on the nearest root or third of the
                // tonic that is in range.
                for (int i = steps.Count - 1; i >= 0; i--)
                {
                    if (steps[i].rest) continue;
                    var m = steps[i];
                    // Degrees 0 and 7 are the tonic in two octaves; 2 is the third and -5 the
                    // third an octave below. Ties go to the earlier entry, and if none is in range
                    // the degree is kept.
                    int[] cadTargets = { 0, 2, 7, -5 };
                    int best = m.degree;
                    int bestDist = int.MaxValue;
                    foreach (int t in cadTargets)
                    {
                        int dist = Math.Abs(t - m.degree);
                        if (dist < bestDist && t >= lo && t <= hi) { bestDist = dist; best = t; }
                    }
                    m.degree = best;
                    steps[i] = m;
                    break;
                }
            }
            return steps;
        }

        static int[] CadenceCell(Ctx c, Rng rng)
        {
            int s = c.score.Sixteenths;
            // One whole-bar note, or a short note followed by a long one.
            if (rng.Chance(0.5f)) return new[] { s };
            if (s == 16) return new[] { 4, 12 };
            if (s == 12) return new[] { 4, 8 };
            // For five and seven the split is even: 10+10 or 7+7.
            return new[] { s / 2, s - s / 2 };
        }

        static int FirstDegree(List<Step> steps)
        {
            // A list of only rests yields degree 0.
            foreach (var m in steps) if (!m.rest) return m.degree;
            return 0;
        }
        static int LastDegree(List<Step> steps)
        {
            for (int i = steps.Count - 1; i >= 0; i--) if (!steps[i].rest) return steps[i].degree;
            return 0;
        }

        static void Play(Ctx c, Part p, Rng rng, List<Step> steps, int startBar, float swell)
        {
            int sixteenths = c.score.Sixteenths;
            float prev = 0f;
            int last = -1;
            // Index of the last sounded note; it stays -1 when the unit is all rests.
            for (int i = steps.Count - 1; i >= 0; i--) if (!steps[i].rest) { last = i; break; }
            for (int i = 0; i < steps.Count; i++)
            {
                var m = steps[i];
                int bar = startBar + m.at / sixteenths;
                // Resetting prev means a rest or a skipped note breaks any glide.
                if (m.rest || bar >= c.score.bars) { prev = 0f; continue; }   // units clip at the section edge
                if (!p.PlaysIn(bar)) { prev = 0f; continue; }   // silent gaps in the schedule
                // m.at may run past one bar, so time is counted in sixteenths from the unit's
                // start bar.
                double t = (startBar * sixteenths + m.at) * c.sixteenth;
                var ch = c.ChordAt(t + 0.0001);
                int midi = DegreeToMidi(c, ch, p.octave, m.degree);
                // A note sounds most of its own length, so consecutive notes keep
                // a little daylight between them; the unit's last note is shorter still.
                double len = m.length * c.sixteenth * (i == last ? 0.8 : 0.96);
                // Long notes get a little more weight.
                float vel = p.velocity * swell * Accent(c, (m.at % sixteenths) * c.sixteenth)
                          * rng.Range(0.9f, 1f);
                if (m.length >= 8) vel *= 1.05f;
                float glide = 0f;
                // Glides come only from the previous sounded note, at most 4 semitones away.
                if (prev > 0f && p.glide > 0f && MathF.Abs(prev - midi) <= 4f && rng.Chance(p.glide))
                    glide = prev;
                // Only on long notes that do not glide.
                if (p.ornament > 0f && m.length >= 6 && glide <= 0f && rng.Chance(p.ornament))
                {
                    // Grace note a step above the arrival.
                    int grace = DegreeToMidi(c, ch, p.octave, m.degree + 1);
                    // Starts 70 ms early and lasts 80 ms.
                    Emit(c, p, rng, t - 0.07, 0.08, grace, vel * 0.6f);
                }
                Emit(c, p, rng, t + rng.Range(-0.006f, 0.006f), len, midi, vel, glide);
                prev = midi;
            }
        }

        // ---------- double: the melody, moved by octaves and steps ----------

        static void Double(Ctx c, Part p, Rng rng)
        {
            // follows is a part index and must name a melody that appears earlier in the part
            // list.
            if (p.follows < 0 || !c.melodies.TryGetValue(p.follows, out var src)) return;
            var sp = c.score.parts[p.follows];
            foreach (var n in src)
            {
                // The small offset keeps onset jitter from pushing a note back into the previous
                // chord.
                var ch = c.ChordAt(n.time + 0.02);
                // n.midi → degree: invert MIDI = 12*(oct+1) + tonic + scale[d] - 12*floor(d/7),
                // dropping the source's own register BEFORE adding ours.
                int basis = Midi(sp.octave, 0, c.tonic);
                // Example: a source in octave 4 with tonic 0 and midi 64 gives rel 4, oct 0 and
                // sem 4, the third degree in a scale whose third step is 4; octave -1 and steps 0
                // then give 52.
                int rel = (int)Math.Round(n.midi) - basis;    // interval above the tonic in its register
                int oct = MusicTheory.FloorDiv(rel, 12);
                int sem = MusicTheory.Mod(rel, 12);
                int deg = 0, bestDist = 99;
                for (int i = 0; i < 7; i++)
                {
                    int d = Math.Abs(ch.scale[i] - sem);
                    if (d < bestDist) { bestDist = d; deg = i; }
                }
                int full = deg + oct * 7;
                int deep = DegreeToMidi(c, ch, sp.octave + p.octave, full + p.steps);
                // Grace notes in the source are doubled too. Velocity takes the source's shape
                // with the source part's velocity divided out (floored at 0.1), and a glide start
                // moves by the same interval as the note.
                if (!p.PlaysIn((int)(n.time / c.bar))) continue;
                // The source's legato is kept, not imitated: it is the same line.
                Emit(c, p, rng, n.time + rng.Range(0f, 0.01f), n.length, deep,
                     n.velocity * p.velocity / Math.Max(0.1f, sp.velocity),
                     n.glideFrom > 0 ? n.glideFrom + (deep - n.midi) : 0f);
            }
        }
    }
}
