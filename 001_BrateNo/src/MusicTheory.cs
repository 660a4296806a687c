using System;

namespace BrateNo
{
    /// <summary>
    /// Scales, chords and pitch for the composer. Pitches are counted in semitones: a chord's root
    /// and a scale's steps are measured up from the tonic, and midi 69 is A4 at 440 Hz.
    /// </summary>
    public static class MusicTheory
    {
        /// <summary>
        /// A chord of the progression, read in the score's mode.
        /// </summary>
        public sealed class Chord
        {
            /// <summary>Semitones from the tonic up to the chord's root, 0 to 11.</summary>
            public int root;
            /// <summary>Intervals up from the root: tones[0] is the root itself, tones[1] the third (or the fifth of a power chord).</summary>
            public int[] tones;
            /// <summary>The seven steps of the mode under this chord, semitones from the tonic; a step
            /// a semitone away from a missing chord tone is bent onto it, so a melody on the scale fits
            /// the chord (the raised seventh under V in a minor key).</summary>
            public int[] scale;

            /// <summary>Whether a pitch, counted in semitones from the tonic in any octave, is one of the chord's tones.</summary>
            public bool Contains(int pitchClassFromTonic)
            {
                int above = Mod(pitchClassFromTonic - root, 12);
                foreach (int t in tones)
                    if (Mod(t, 12) == above) return true;
                return false;
            }
        }

        static readonly int[][] scales =
        {
            new[] { 0, 2, 4, 5, 7, 9, 11 },   // Ionian
            new[] { 0, 2, 3, 5, 7, 9, 10 },   // Dorian
            new[] { 0, 1, 3, 5, 7, 8, 10 },   // Phrygian
            new[] { 0, 2, 4, 6, 7, 9, 11 },   // Lydian
            new[] { 0, 2, 4, 5, 7, 9, 10 },   // Mixolydian
            new[] { 0, 2, 3, 5, 7, 8, 10 },   // Aeolian
            new[] { 0, 1, 3, 5, 6, 8, 10 },   // Locrian
            new[] { 0, 2, 3, 5, 7, 8, 11 },   // HarmonicMinor
            new[] { 0, 1, 4, 5, 7, 8, 10 },   // PhrygianDominant
            new[] { 0, 2, 3, 6, 7, 8, 11 },   // HungarianMinor
        };

        static readonly string[] numerals = { "VII", "III", "VI", "IV", "II", "V", "I" };
        static readonly int[] numeralDegree = { 6, 2, 5, 3, 1, 4, 0 };

        /// <summary>Modulo that never goes negative: Mod(-1, 12) is 11.</summary>
        public static int Mod(int a, int m)
        {
            int r = a % m;
            return r < 0 ? r + m : r;
        }

        /// <summary>Division rounding toward negative infinity: FloorDiv(-1, 7) is -1.</summary>
        public static int FloorDiv(int a, int b)
        {
            int q = a / b;
            return (a % b != 0 && (a < 0) != (b < 0)) ? q - 1 : q;
        }

        /// <summary>Frequency of a (fractional) midi pitch, equal tempered, A4 = 69 = 440 Hz.</summary>
        public static float Hz(float midi)
        {
            return 440f * (float)Math.Pow(2.0, (midi - 69f) / 12.0);
        }

        /// <summary>The seven steps of a mode, semitones from the tonic. The array is shared: do not write to it.</summary>
        public static int[] Scale(Mode mode)
        {
            int i = (int)mode;
            return i >= 0 && i < scales.Length ? scales[i] : scales[(int)Mode.Aeolian];
        }

        /// <summary>
        /// Reads a roman-numeral chord symbol on the mode's degrees: upper case is major, lower case
        /// minor, a trailing "o" diminished and a trailing "5" a bare fifth. "i" is the tonic minor,
        /// "VI" the major chord on the sixth step, "iio" the diminished chord on the second, "II5"
        /// the fifth on the second step. An unreadable symbol gives the tonic.
        /// </summary>
        public static Chord Parse(string symbol, Mode mode)
        {
            int[] steps = Scale(mode);
            string s = (symbol ?? "").Trim();
            int degree = 0;
            bool upper = true;
            int len = 0;
            for (int k = 0; k < numerals.Length; k++)
            {
                string n = numerals[k];
                if (s.Length >= n.Length && string.Compare(s, 0, n, 0, n.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    degree = numeralDegree[k];
                    upper = char.IsUpper(s[0]);
                    len = n.Length;
                    break;
                }
            }
            string suffix = s.Substring(len);
            int[] tones;
            if (suffix.Contains("5")) tones = new[] { 0, 7 };
            else if (suffix.Contains("o")) tones = new[] { 0, 3, 6 };
            else if (upper) tones = new[] { 0, 4, 7 };
            else tones = new[] { 0, 3, 7 };

            var chord = new Chord { root = Mod(steps[degree], 12), tones = tones };
            // Start from the mode and bend a step that sits a semitone off a missing chord tone onto
            // it: a step below is raised first (the leading tone under V), else one above lowered.
            // The tonic and steps that are chord tones themselves stay put.
            var scale = (int[])steps.Clone();
            foreach (int t in tones)
            {
                int pc = Mod(chord.root + t, 12);
                if (Array.IndexOf(scale, pc) >= 0) continue;
                for (int pass = 0; pass < 2; pass++)
                {
                    int d = 1;
                    while (d < 7 && (Mod(pc - scale[d], 12) != (pass == 0 ? 1 : 11) || chord.Contains(scale[d]))) d++;
                    if (d < 7) { scale[d] = pc; break; }
                }
            }
            chord.scale = scale;
            return chord;
        }
    }
}
