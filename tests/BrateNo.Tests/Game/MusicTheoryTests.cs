using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BrateNo;
using Xunit;

namespace BrateNo.Tests.Game
{
    /// <summary>MusicTheory read against the chord symbols the game's own songs use.</summary>
    public class MusicTheoryTests
    {
        // The church modes and the three minor colours, semitones up from the tonic, as music theory has them.
        static readonly Dictionary<Mode, int[]> Modes = new Dictionary<Mode, int[]>
        {
            { Mode.Ionian, new[] { 0, 2, 4, 5, 7, 9, 11 } },
            { Mode.Dorian, new[] { 0, 2, 3, 5, 7, 9, 10 } },
            { Mode.Phrygian, new[] { 0, 1, 3, 5, 7, 8, 10 } },
            { Mode.Lydian, new[] { 0, 2, 4, 6, 7, 9, 11 } },
            { Mode.Mixolydian, new[] { 0, 2, 4, 5, 7, 9, 10 } },
            { Mode.Aeolian, new[] { 0, 2, 3, 5, 7, 8, 10 } },
            { Mode.Locrian, new[] { 0, 1, 3, 5, 6, 8, 10 } },
            { Mode.HarmonicMinor, new[] { 0, 2, 3, 5, 7, 8, 11 } },
            { Mode.PhrygianDominant, new[] { 0, 1, 4, 5, 7, 8, 10 } },
            { Mode.HungarianMinor, new[] { 0, 2, 3, 6, 7, 8, 11 } },
        };

        static readonly string[] Numerals = { "I", "II", "III", "IV", "V", "VI", "VII" };

        [Fact]
        public void EverySongsChordSymbols_ParseToTheRootAndTonesOfThatChordInTheSongsMode()
        {
            int read = 0;
            var symbolsSeen = new HashSet<string>();
            foreach (Score score in MusicLibrary.All)
            {
                int[] steps = Modes[score.mode];
                foreach (string symbol in score.chords)
                {
                    // The numeral is the run of roman letters; what follows is the chord's quality mark.
                    int len = 0;
                    while (len < symbol.Length && "IViv".IndexOf(symbol[len]) >= 0) len++;
                    int degree = Array.IndexOf(Numerals, symbol.Substring(0, len).ToUpperInvariant());
                    Assert.True(degree >= 0, score.name + ": '" + symbol + "' has no numeral");
                    string mark = symbol.Substring(len);
                    int[] tones = mark == "5" ? new[] { 0, 7 }
                        : mark == "o" ? new[] { 0, 3, 6 }
                        : mark == "" && char.IsUpper(symbol[0]) ? new[] { 0, 4, 7 }
                        : mark == "" ? new[] { 0, 3, 7 }
                        : null;
                    Assert.True(tones != null, score.name + ": '" + symbol + "' has an unknown mark");

                    MusicTheory.Chord chord = MusicTheory.Parse(symbol, score.mode);
                    string what = score.name + " " + score.mode + " '" + symbol + "'";
                    Assert.True(steps[degree] == chord.root, what + ": root " + chord.root + ", not " + steps[degree]);
                    Assert.Equal(tones, chord.tones);
                    // The melody's scale under the chord holds every chord tone (V in a minor key
                    // gets its raised leading tone), keeps the tonic, and still has seven steps.
                    Assert.Equal(7, chord.scale.Length);
                    Assert.Equal(0, chord.scale[0]);
                    foreach (int t in tones)
                    {
                        int pc = (chord.root + t) % 12;
                        Assert.True(Array.IndexOf(chord.scale, pc) >= 0, what + ": scale lacks chord tone " + pc);
                        Assert.True(chord.Contains(pc + 24) && chord.Contains(pc - 12), what + ": tone " + pc + " not in the chord");
                    }
                    Assert.False(chord.Contains(chord.root + 1), what + ": a semitone over the root is not a chord tone");
                    symbolsSeen.Add(symbol);
                    read++;
                }
            }
            Assert.True(read > 100, "the library's songs gave only " + read + " chords");
            // The library uses power chords and diminished chords too: both marks were read above.
            Assert.Contains("II5", symbolsSeen);
            Assert.Contains("iio", symbolsSeen);
        }

        [Fact]
        public void Hz_IsEqualTemperedFromA440()
        {
            Assert.Equal(440f, MusicTheory.Hz(69), 3);
            Assert.Equal(880f, MusicTheory.Hz(81), 3);
            Assert.Equal(220f, MusicTheory.Hz(57), 3);
            Assert.Equal(261.626f, MusicTheory.Hz(60), 2);
        }

        static object Field(string name) =>
            typeof(Music).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        [Fact]
        public void ASongAskedForAgainWhileItRenders_IsNotQueuedForASecondRender()
        {
            MethodInfo request = typeof(Music).GetMethod("Request", BindingFlags.Static | BindingFlags.NonPublic);
            var jobs = (List<Score>)Field("jobs");
            object gate = Field("gate");
            EnemyTests.ResetStatics(typeof(Music));
            Score score = MusicLibrary.Get("VELRALIA");
            request.Invoke(null, new object[] { score });
            // The render thread takes it off the queue; Update asks again on the next frame.
            Assert.True(SpinWait.SpinUntil(() => { lock (gate) return jobs.Count == 0; }, 5000));
            request.Invoke(null, new object[] { score });
            lock (gate) Assert.Empty(jobs);
            EnemyTests.ResetStatics(typeof(Music));
        }
    }
}
