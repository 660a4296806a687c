using System;
using System.Collections.Generic;

namespace BrateNo
{
    /// <summary>
    /// One voice of a score. A later part can key off an earlier one
    /// (Part.follows), as a double of the melody does.
    /// </summary>
    public sealed class Part
    {
        public Role role;
        public Inst inst;
        public int octave = 4;
        public float gain = 1f;
        public float pan;
        /// <summary>
        /// A negative send is left as the part's default marker; any value from Send replaces it.
        /// </summary>
        public float send = -1f;
        public bool combat;
        public string[] patterns;
        public string mask;
        public string tones = "15";
        public float pitch = 48f;
        public float density = 0.5f;
        public int range = 6;
        public float legato = 1f;
        public float detune;
        public float glide;
        public float ornament;
        public float swing;
        public float velocity = 0.8f;
        public int steps;
        /// <summary>
        /// Index into the score's parts of the melody this part doubles, or -1 when no melody had
        /// been added before it.
        /// </summary>
        public int follows = -1;
        public int voices = 4;
        public int seed;

        /// <summary>
        /// Whether the part is sounding on a bar, from its mask. A mask that is
        /// shorter than the piece wraps, so "xxxo" is three present bars and one absent.
        /// </summary>
        public bool PlaysIn(int bar)
        {
            // With no mask the part sounds in every bar. Any character other than 'x', 'X' or '1'
            // marks a silent bar.
            if (string.IsNullOrEmpty(mask)) return true;
            // The bar index wraps by the mask length, so a four-character mask repeats every four
            // bars; a negative bar would give a negative index and throw.
            char c = mask[bar % mask.Length];
            return c == 'x' || c == '1' || c == 'X';
        }
    }

    /// <summary>
    /// A track, described as a key, tempo, meter, chord progression and a list of parts.
    /// A bar is counted in sixteenth notes through the meter and converted to
    /// seconds through the tempo.
    /// </summary>
    public sealed class Score
    {
        public readonly string name;
        public Meter meter;
        public int key = 2;                 // semitone, 0 = C
        public Mode mode = Mode.Aeolian;
        public float bpm = 80f;
        public int bars = 16;
        public string[] chords = { "i" };
        public float chordBars = 1f;        // the progression turns every this many bars
        public float room = 0.8f;
        public float damp = 0.45f;
        public float wet = 0.3f;
        public float tone = 9000f;
        public float echo;
        public float level = 1f;
        public readonly List<Part> parts = new List<Part>();

        public Score(string name) { this.name = name; }

        public int Sixteenths
        {
            get
            {
                switch (meter)
                {
                    // Every meter maps to a count of sixteenth notes per bar: 3/4 and 6/8 both
                    // come to 12, 7/8 to 14, 5/4 to 20.
                    case Meter.Three: return 12;
                    case Meter.SixEight: return 12;
                    case Meter.Five: return 20;
                    case Meter.Seven: return 14;
                    default: return 16;
                }
            }
        }

        /// <summary>
        /// A sixteenth note lasts a quarter of a beat, which is 15/bpm seconds. At 80 bpm in four,
        /// 16 * 15 / 80 gives 3 seconds per bar, so the default 16 bars run 48 seconds.
        /// </summary>
        public double BarSeconds { get { return Sixteenths * 15.0 / bpm; } }
        public double Seconds { get { return bars * BarSeconds; } }
        /// <summary>
        /// Derived from the name, so two scores with the same name seed their parts the same way.
        /// </summary>
        public int Seed { get { return Hash(name); } }

        public Score Key(int pitchClass, Mode m) { key = pitchClass; mode = m; return this; }
        public Score Tempo(float beatsPerMinute, Meter m = Meter.Four) { bpm = beatsPerMinute; meter = m; return this; }
        public Score Bars(int count) { bars = count; return this; }
        public Score Chords(string progression, float barsEach = 1f)
        {
            // Runs of spaces yield no empty chord symbols, so "i  iv" gives two chords.
            chords = progression.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            chordBars = barsEach;
            return this;
        }
        public Score Space(float roomSize, float wetLevel, float damping = 0.45f)
        { room = roomSize; wet = wetLevel; damp = damping; return this; }
        public Score Echo(float amount) { echo = amount; return this; }
        public Score Tone(float hz) { tone = hz; return this; }
        public Score Level(float l) { level = l; return this; }

        /// <summary>
        /// Each part's seed is the score seed plus 7919 times its index, so parts differ but stay
        /// stable across renders. The sum may wrap past int range without error in an unchecked
        /// context.
        /// </summary>
        Score Add(Part p) { p.seed = Seed + parts.Count * 7919; parts.Add(p); return this; }

        /// <summary>A sustained bed of the current chord, <paramref name="voices"/> notes wide.</summary>
        public Score Pad(Inst inst, int octave, int voices = 4, string pattern = null)
        { return Add(new Part { role = Role.Pad, inst = inst, octave = octave, voices = voices,
                                patterns = pattern == null ? null : pattern.Split('|') }); }

        /// <summary>
        /// A sustained part on the chord; <paramref name="tones"/> names which of its
        /// degrees sound.
        /// </summary>
        public Score Drone(Inst inst, int octave, string tones = "15")
        { return Add(new Part { role = Role.Drone, inst = inst, octave = octave, tones = tones }); }

        /// <summary>
        /// A sequenced part over the chord, playing <paramref name="pattern"/>, whose
        /// patterns are separated by '|', around <paramref name="pitch"/>.
        /// </summary>
        public Score Seq(Inst inst, int octave, string pattern, float pitch = 48f)
        { return Add(new Part { role = Role.Seq, inst = inst, octave = octave,
                                patterns = pattern.Split('|'), pitch = pitch }); }

        /// <summary>
        /// A melodic voice over the chord: <paramref name="density"/> in [0 1],
        /// <paramref name="range"/> in scale steps.
        /// </summary>
        public Score Melody(Inst inst, int octave, float density = 0.5f, int range = 6)
        { return Add(new Part { role = Role.Melody, inst = inst, octave = octave, density = density, range = range }); }

        /// <summary>
        /// Doubles the most recently added melody, <paramref name="scaleSteps"/> along
        /// the scale from it and shifted by <paramref name="octaveShift"/> octaves.
        /// </summary>
        public Score Double(Inst inst, int scaleSteps, int octaveShift = 0)
        {
            // The search runs backward, so the most recent melody is doubled. With none, follows
            // stays -1.
            int melody = -1;
            for (int i = parts.Count - 1; i >= 0; i--)
                if (parts[i].role == Role.Melody) { melody = i; break; }
            // For a double, octave holds the octave shift relative to the melody, not an absolute
            // octave.
            return Add(new Part { role = Role.Double, inst = inst, steps = scaleSteps, octave = octaveShift, follows = melody });
        }

        /// <summary>
        /// Every modifier below changes the most recently added part, so it must come after the
        /// part it modifies. On a score with no parts, this throws.
        /// </summary>
        Part Last { get { return parts[parts.Count - 1]; } }
        public Score Gain(float g) { Last.gain = g; return this; }
        public Score Pan(float p) { Last.pan = p; return this; }
        public Score Send(float s) { Last.send = s; return this; }
        public Score Combat() { Last.combat = true; return this; }
        /// <summary>
        /// A mask per bar for the last part: 'x', 'X' or '1' where it plays; see
        /// <see cref="Part.PlaysIn"/>.
        /// </summary>
        public Score Only(string barMask) { Last.mask = barMask; return this; }
        public Score Detune(float cents) { Last.detune = cents; return this; }
        public Score Glide(float chance) { Last.glide = chance; return this; }
        public Score Ornament(float chance) { Last.ornament = chance; return this; }
        public Score Legato(float l) { Last.legato = l; return this; }
        public Score Swing(float s) { Last.swing = s; return this; }
        public Score Vel(float v) { Last.velocity = v; return this; }

        /// <summary>Stable across runs, unlike string.GetHashCode.</summary>
        public static int Hash(string s)
        {
            // This is 32-bit FNV-1a: the offset basis, then xor and multiply by the FNV prime per
            // UTF-16 char, wrapping in unsigned arithmetic.
            uint h = 2166136261u;
            foreach (char c in s) { h = (h ^ c) * 16777619u; }
            // The top bit is cleared so the seed is never negative.
            return (int)(h & 0x7fffffff);
        }
    }
}
