/*
 * Builds a fixed catalogue of music scores once, and answers lookups against it by name, by zone
 * and region, or by boss region. The static constructor runs one builder per region. Each builder
 * passes fluent Score chains either to Add, which indexes a score under its upper-cased name and
 * records the first score seen for each region, or to AddBoss, which indexes a score and makes it
 * that region's boss track. Get does the case-insensitive name lookup that ForZone builds on.
 * ForZone adds the alias table, then falls back to the region's first track and finally to the
 * title track. The tables are private and are written only by Add, AddBoss and the alias
 * initializer, so after construction they are read-only in practice.
 */
using System.Collections.Generic;

namespace BrateNo
{
    // Every score in the game. A score is a key, a mode, a tempo, a meter,
    // a few bars of harmony and a handful of parts.

    public static class MusicLibrary
    {
        /// <summary>
        /// These three names are also the names given to the scores built in Screens, so
        /// Get(Title), Get(Requiem) and Get(Shop) return those tracks. They are already upper case,
        /// which matches how Add stores its keys. Title is also the last resort in ForZone.
        /// </summary>
        public const string Title   = "VELRALIA";
        /// <summary>
        /// Name of the eight-bar screen score registered with a null region. It is reached only by
        /// name, or by a zone that carries exactly this name.
        /// </summary>
        public const string Requiem = "REQUIEM";
        /// <summary>
        /// Like Title and Requiem, this score is registered with a null region, so it never becomes
        /// a region fallback.
        /// </summary>
        public const string Shop    = "THE WIZARD'S WARES";

        /// <summary>
        /// Holds every registered score, including boss and screen tracks, keyed by the name
        /// upper-cased with the invariant culture. A later score with the same key would replace
        /// the earlier one. All names registered below differ, so the dictionary ends up with 42
        /// entries.
        /// </summary>
        static readonly Dictionary<string, Score> scores    = new Dictionary<string, Score>();
        /// <summary>
        /// Maps a region key to the name of the first score Add registered for it. Later Adds for
        /// the same region leave the entry alone. Region keys are compared exactly as written, so
        /// they are case-sensitive, unlike score names.
        /// </summary>
        static readonly Dictionary<string, string> regionFirst = new Dictionary<string, string>();
        /// <summary>
        /// Maps a region key to its boss score. Only AddBoss writes it, and a second boss for the
        /// same region would overwrite the first. Boss reads the "keep" entry as its default.
        /// </summary>
        static readonly Dictionary<string, Score> bosses    = new Dictionary<string, Score>();

        // Zone name to the score that plays there, where the two differ.
        static readonly Dictionary<string, string> aliases = new Dictionary<string, string>
        {
            { "THE GAOL",                "CELL WARRENS" },
            { "THE VAULTS OF THE OLD LORDS", "OSSUARY MARSH" },
            { "THE LARDER",              "THE CATACOMBS" },
            { "THE DEEP",                "ABANDONED NURSERY" },
            { "THE HANGMAN'S SUMP",      "OSSUARY MARSH" },
        };

        /// <summary>
        /// Exposes a view over the dictionary's values, so it includes boss and screen tracks and
        /// follows the dictionary's own unspecified order rather than a promised registration
        /// order.
        /// </summary>
        public static IEnumerable<Score> All { get { return scores.Values; } }

        /// <summary>
        /// Looks up a score by name, ignoring case, by upper-casing the name the same way Add does.
        /// For example, Get("the quarry") finds THE QUARRY. A null or unknown name gives null
        /// instead of an exception, and ForZone relies on that to chain its fallbacks.
        /// </summary>
        public static Score Get(string name)
        {
            // This check must come first, because ToUpperInvariant on a null string would throw.
            if (name == null) return null;
            Score s;
            // TryGetValue turns a missing key into a null result instead of a
            // KeyNotFoundException.
            return scores.TryGetValue(name.ToUpperInvariant(), out s) ? s : null;
        }

        // Exploration track for a zone, falling back to the region's first
        // track, then to the title.
        public static Score ForZone(string region, string zone)
        {
            // Step one tries the zone name directly as a score name, so any zone named like a
            // score, boss tracks included, gets that score.
            Score s = Get(zone);
            string alias;
            // Step two runs only if the direct lookup failed. It upper-cases the zone to match the
            // alias keys, which are all upper case. The alias target is not checked against the
            // region, so ForZone("expanse", "The Deep") still returns ABANDONED NURSERY, a
            // blackwood score.
            if (s == null && zone != null && aliases.TryGetValue(zone.ToUpperInvariant(), out alias))
                s = Get(alias);
            // A score found by step one or step two wins over any region fallback.
            if (s != null) return s;
            string first;
            // Step three: a null or unrecorded region yields the Title score. The region is not
            // upper-cased, so "Keep" misses the "keep" entry and also ends at Title. For example,
            // ForZone(null, "nowhere") returns VELRALIA.
            if (region == null || !regionFirst.TryGetValue(region, out first)) return Get(Title);
            // Returns the region's first-registered score, such as CHAINWORKS for "prison". The
            // entry holds the name as written, and Get upper-cases it again, so the lookup
            // matches.
            return Get(first);
        }

        /// <summary>
        /// Returns the boss track for a region. The keep boss, THE RAT KING, stands in for a null
        /// or unknown region, and the match is case-sensitive, so Boss("Prison") also returns THE
        /// RAT KING.
        /// </summary>
        public static Score Boss(string region)
        {
            Score s;
            // The indexer finds its key because the static constructor finishes Keep(), which
            // registers the "keep" boss, before any member can be called.
            return region != null && bosses.TryGetValue(region, out s) ? s : bosses["keep"];
        }

        /// <summary>
        /// Registers an exploration or screen score. With a null region, as Screens passes, the
        /// score only goes into scores and never becomes a region fallback. The score is returned,
        /// but none of the builders here use the return value.
        /// </summary>
        static Score Add(string region, Score s)
        {
            // Both this call and Get use the invariant culture, so keys and lookups agree whatever
            // the machine's locale.
            scores[s.name.ToUpperInvariant()] = s;
            // ContainsKey makes the first score per region the one that sticks. For "keep" that is
            // THE GALLOWS ROAD, even though thirteen more keep scores follow it.
            if (region != null && !regionFirst.ContainsKey(region)) regionFirst[region] = s.name;
            return s;
        }

        /// <summary>
        /// Registers a boss score. It can be found by name through Get and by zone in ForZone, and
        /// it becomes the region's Boss result. regionFirst is left alone, so a boss never becomes
        /// a zone fallback.
        /// </summary>
        static void AddBoss(string region, Score s)
        {
            scores[s.name.ToUpperInvariant()] = s;
            // Assigns through the indexer, so a repeat call for the same region replaces the
            // earlier boss instead of throwing.
            bosses[region] = s;
        }

        /// <summary>
        /// Runs once, before the first member access and after the static field initializers have
        /// created the dictionaries and filled aliases. Each builder uses its own region key,
        /// Screens uses none, and no name repeats, so the order of these calls changes only the
        /// order in which entries were inserted. The order of Add calls inside a builder does
        /// matter, because it picks the region fallback.
        /// </summary>
        static MusicLibrary()
        {
            // Registers fourteen exploration scores and THE RAT KING under "keep", which gives
            // Boss its default entry.
            Keep();
            // Registers four exploration scores and THE GATEHOUND under "blackwood".
            Blackwood();
            // Registers four exploration scores and THE GAOLER under "prison".
            Prison();
            // Registers four exploration scores and THE MOTHER under "parish".
            Parish();
            // Registers four exploration scores and THE PROCESSION under "ruins".
            Ruins();
            // Registers three exploration scores and THE UNBORN SKY under "expanse".
            Expanse();
            // Registers the three region-less tracks named by Title, Shop and Requiem.
            Screens();
        }

        // --- The keep -------------------------------------------------------

        static void Keep()
        {
            // This is the first Add for "keep", so ForZone returns it for any keep zone that has
            // no score or alias of its own. Each call returns the score, so the whole chain is the
            // one argument Add receives. Both Only strings here are sixteen characters, the same
            // as Bars(16).
            Add("keep", new Score("THE GALLOWS ROAD")
                .Key(2, Mode.Aeolian).Tempo(68, Meter.Four).Bars(16)
                .Chords("i VI III VII i VI iv V", 1)
                .Space(0.85f, 0.32f, 0.45f)
                .Drone(Inst.Strings, 2, "15").Gain(0.45f)
                .Seq(Inst.Lute, 3, "1-3-4-3-5-3-4-3-", 48).Gain(0.6f).Pan(-0.3f)
                .Melody(Inst.Fiddle, 4, 0.35f, 6).Only("....xxxx....xxxx").Glide(0.25f)
                .Ornament(0.2f)
                .Pan(0.2f).Pad(Inst.Strings, 3, 3, null).Only("........xxxxxxxx").Gain(0.4f)
                .Seq(Inst.Bell, 0, "x...|....|....|....|....|....|....|....", 50).Gain(0.4f)
                .Seq(Inst.Taiko, 0, "X.......x.x.....", 38).Combat()
                .Gain(0.8f).Seq(Inst.Frame, 0, "..x...x...x.x.xx", 55).Combat()
                .Gain(0.5f).Seq(Inst.BassPluck, 2, "1.1.1.1.0.0.1.1.", 48).Combat()
                .Gain(0.6f).Seq(Inst.Spiccato, 3, "1313131313131313", 48).Combat()
                .Gain(0.3f));

            // A four-beat score of 24 bars whose three Only strings are each 24 characters long.
            // Double comes straight after a Melody part here, as it does everywhere Double appears
            // in this file.
            Add("keep", new Score("THE OUTER BAILEY")
                .Key(4, Mode.Phrygian).Tempo(108, Meter.Four).Bars(24)
                .Chords("i II vii II i II iv V", 1)
                .Space(0.7f, 0.28f, 0.45f)
                .Seq(Inst.Spiccato, 3, "1.11.11.1.11.131", 48).Gain(0.45f)
                .Seq(Inst.Bass, 2, "1...1...1...1.1.", 48).Gain(0.55f)
                .Pad(Inst.ChoirAh, 3, 3, null).Gain(0.5f)
                .Only("xxxxxxxx........xxxxxxxx")
                .Melody(Inst.Horn, 4, 0.45f, 6).Only("........xxxxxxxxxxxxxxxx")
                .Double(Inst.Horn, -2, 0).Gain(0.6f).Only("................xxxxxxxx")
                .Pan(0.3f).Seq(Inst.Anvil, 0, "....x.......x...", 76).Gain(0.35f)
                .Pan(-0.4f).Seq(Inst.Crackle, 0, "x---------------", 0).Gain(0.5f)
                .Seq(Inst.Taiko, 0, "X..x..x.X...x.x.", 36).Combat()
                .Seq(Inst.Snare, 0, "....X.......X..o|....X.......X.rr", 0).Combat()
                .Gain(0.55f).Seq(Inst.Tom, 0, "..........x.x.xx", 45).Combat()
                .Gain(0.5f).Pad(Inst.Brass, 3, 3, "X.....x.X.....x.").Combat().Gain(0.55f)
                .Seq(Inst.BassDrive, 2, "1.1.1.1.1.1.1.1.", 48).Combat().Gain(0.45f));

            // The royal graveyard: harmonic minor.
            Add("keep", new Score("THE ROYAL GRAVEYARD")
                .Key(9, Mode.HarmonicMinor).Tempo(66, Meter.Three).Bars(16)
                .Chords("i iv V i VI iv iio V", 1)
                .Space(0.9f, 0.38f, 0.45f)
                .Pad(Inst.Organ, 3, 3, null).Gain(0.35f)
                .Seq(Inst.Harp, 3, "1---3---4---|2---3---5---", 48).Gain(0.5f).Pan(-0.25f)
                .Melody(Inst.MusicBox, 5, 0.45f, 6).Detune(12f).Pan(0.2f)
                .Pad(Inst.ChoirOo, 4, 3, null).Only("........xxxxxxxx").Gain(0.4f)
                .Seq(Inst.Bell, 0, "x..|...|...|...", 45).Gain(0.3f)
                .Seq(Inst.Timpani, 2, "1...........|1.......0...", 45).Combat()
                .Pad(Inst.Tremolo, 3, 3, null).Combat().Gain(0.55f)
                .Seq(Inst.Heartbeat, 0, "x.....", 0).Combat()
                .Gain(0.7f).Seq(Inst.Spiccato, 2, "1.1.1.1.1.1.", 48).Combat()
                .Gain(0.35f));

            // This is the alias target for THE LARDER. It is the only score that calls Level, and
            // its Tone(3800) is the lowest of the three Tone calls in the file. Its chord symbols
            // carry a "5" suffix, as do those in CELL WARRENS.
            Add("keep", new Score("THE CATACOMBS")
                .Key(1, Mode.Phrygian).Tempo(52, Meter.Four).Bars(12)
                .Chords("i5 i5 II5 i5 iv5 i5", 2)
                .Space(0.95f, 0.45f, 0.6f).Tone(3800)
                .Level(0.85f)
                .Drone(Inst.Drone, 2, "15").Gain(0.8f)
                .Pad(Inst.ChoirOo, 3, 2, null).Only("..xx..xx.xx.").Gain(0.45f)
                .Pad(Inst.Glass, 5, 2, null).Only("x...x...x...").Gain(0.3f)
                .Seq(Inst.Drip, 0, ".....x..........|..........x.....|...x.......x....", 88).Gain(0.6f).Pan(-0.4f)
                .Seq(Inst.Drip, 0, "..........x.....||.x..............|........x.......", 93).Gain(0.5f).Pan(0.5f)
                .Seq(Inst.Swell, 0, "|||........x-------", 0).Gain(0.5f)
                .Seq(Inst.Gong, 0, "x...............|||||", 37).Gain(0.4f)
                .Seq(Inst.Heartbeat, 0, "x...x...x...x...", 0).Combat()
                .Seq(Inst.Clank, 0, "......x.........|..x.......x.....", 50).Combat()
                .Gain(0.5f).Seq(Inst.Tom, 0, "x.....x...x.....", 40).Combat()
                .Seq(Inst.BassDrive, 2, "1-------0-------", 48).Combat()
                .Gain(0.4f));

            // At 32 bars this is the longest keep exploration score, and both of its Only strings
            // are 32 characters long. The ".xx" pad pattern is used again only by the harp pad of
            // the shop track.
            Add("keep", new Score("THE GREAT HALL")
                .Key(7, Mode.Aeolian).Tempo(100, Meter.Three).Bars(32)
                .Chords("i iv VII III VI iio V i", 1)
                .Space(0.75f, 0.3f, 0.45f)
                .Seq(Inst.Harpsichord, 2, "1...........|1.......3...", 48).Gain(0.55f).Detune(8f)
                .Pad(Inst.Harpsichord, 3, 3, ".xx").Gain(0.4f).Detune(8f)
                .Melody(Inst.Flute, 5, 0.55f, 6).Ornament(0.3f).Detune(15f)
                .Only("........xxxxxxxxxxxxxxxxxxxxxxxx").Pan(0.2f)
                .Melody(Inst.Fiddle, 3, 0.3f, 6).Only("................xxxxxxxx........").Pan(-0.25f).Gain(0.5f)
                .Seq(Inst.Timpani, 2, "1...0...0...|1...1...0.0.", 43).Combat()
                .Seq(Inst.Snare, 0, "X..o.ox.o.o.", 0).Combat()
                .Gain(0.4f).Seq(Inst.Spiccato, 2, "1.1.1.3.3.3.", 48).Combat()
                .Gain(0.4f).Pad(Inst.Brass, 3, 3, "X...x...x...").Combat().Gain(0.35f));

            // Both the Only mask and Bars are 24. The Timpani part's second bar uses "r-------", a
            // token also found in the Timpani parts of THE OUTER BAILEY's neighbours THE HANGMAN'S
            // CROWN and THE PILGRIM'S LEAP.
            Add("keep", new Score("THE RAMPARTS")
                .Key(11, Mode.Aeolian).Tempo(92, Meter.Four).Bars(24)
                .Chords("i VI VII i i VI iv V", 1)
                .Space(0.85f, 0.33f, 0.45f)
                .Pad(Inst.ChoirAh, 3, 4, null).Gain(0.45f)
                .Seq(Inst.Spiccato, 3, "1.3.1.4.1.3.1.4.", 48).Gain(0.45f)
                .Seq(Inst.Bass, 1, "1-------1---0---", 48).Gain(0.5f)
                .Melody(Inst.Horn, 4, 0.4f, 6).Only("........xxxxxxxxxxxxxxxx")
                .Seq(Inst.Bell, 0, "x...............|||", 47).Gain(0.35f)
                .Seq(Inst.Taiko, 0, "X.....x.X.x.....|X.....x.X.x.x.x.", 33).Combat()
                .Seq(Inst.Tom, 0, "....x.......x.xx", 43).Combat()
                .Gain(0.5f)
                .Seq(Inst.Snare, 0, "....X.......X...", 0).Combat()
                .Gain(0.45f)
                .Pad(Inst.Brass, 3, 3, "X.......X...x...").Combat()
                .Gain(0.45f)
                .Seq(Inst.Timpani, 2, "1.......1.......|1.......r-------", 47).Combat()
                .Gain(0.5f));

            // The demon gate: phrygian dominant.
            Add("keep", new Score("THE DEMON GATE")
                .Key(5, Mode.PhrygianDominant).Tempo(118, Meter.Four).Bars(24)
                .Chords("I II I vii I II iv I", 1)
                .Space(0.8f, 0.32f, 0.45f).Echo(0.15f)
                .Drone(Inst.Drone, 2, "15").Gain(0.7f)
                .Pad(Inst.Organ, 3, 3, null).Gain(0.4f)
                .Seq(Inst.BassPluck, 2, "1..1..1.1..1..4.", 48).Gain(0.5f)
                .Melody(Inst.ChoirAh, 4, 0.25f, 6).Glide(0.3f).Only("....xxxxxxxx....xxxxxxxx")
                .Seq(Inst.Gong, 0, "x...............|||", 41).Gain(0.5f)
                .Seq(Inst.Crackle, 0, "x---------------", 0).Gain(0.4f)
                .Seq(Inst.Swell, 0, "|||........x-------", 0).Gain(0.55f)
                .Seq(Inst.Kick, 0, "X.....x.X.x.....", 0).Combat()
                .Seq(Inst.Taiko, 0, "x.......x.....x.|x.......x..x.x..", 34).Combat()
                .Seq(Inst.Snare, 0, "....X.......X...", 0).Combat()
                .Gain(0.45f).Seq(Inst.BassDrive, 2, "1.1.4.1.1.1.4.1.", 48).Combat()
                .Gain(0.45f).Pad(Inst.Brass, 3, 3, "X.......x.x.....").Combat()
                .Gain(0.45f));

            // The first six-eight score in the file. ANTLER GROVE and HANGING GARDENS are the
            // other two, and all three are Dorian and use twelve-character patterns.
            Add("keep", new Score("ASHWICK")
                .Key(2, Mode.Dorian).Tempo(81, Meter.SixEight).Bars(24)
                .Chords("i VII i IV i VII v i", 1)
                .Space(0.6f, 0.25f, 0.45f)
                .Drone(Inst.HurdyGurdy, 3, "15").Gain(0.5f)
                .Seq(Inst.Lute, 3, "1.3.4.1.3.4.", 48).Gain(0.45f).Pan(-0.35f)
                .Melody(Inst.Fiddle, 4, 0.6f, 6).Detune(18f).Ornament(0.35f).Glide(0.15f)
                .Only("....xxxxxxxxxxxxxxxxxxxx").Pan(0.2f)
                .Seq(Inst.Frame, 0, "X.ox.oX.ox.o", 50).Combat()
                .Seq(Inst.Jingle, 0, "..x..x..x..x", 0).Combat().Gain(0.6f)
                .Seq(Inst.BassPluck, 2, "1.....0.....", 48).Combat()
                .Seq(Inst.Spiccato, 3, "1.1.3.1.1.3.", 48).Combat()
                .Gain(0.35f));

            // Its three Only strings cover complementary eight-character spans of 24 characters:
            // the outer two spans, then the middle one, then the last one.
            Add("keep", new Score("THE PYRE FIELD")
                .Key(9, Mode.Phrygian).Tempo(96, Meter.Four).Bars(24)
                .Chords("i i II II vii vii II i", 1)
                .Space(0.8f, 0.35f, 0.45f)
                .Drone(Inst.Drone, 2, "15").Gain(0.55f)
                .Seq(Inst.Crackle, 0, "x---------------", 0).Gain(0.7f)
                .Pad(Inst.ChoirOo, 3, 3, null).Gain(0.45f).Only("xxxxxxxx........xxxxxxxx")
                .Melody(Inst.ChoirAh, 4, 0.3f, 6).Glide(0.6f).Only("........xxxxxxxx........")
                .Melody(Inst.Fiddle, 4, 0.4f, 6).Glide(0.5f).Ornament(0.2f).Only("................xxxxxxxx")
                .Seq(Inst.Frame, 0, "X..x..x.X.x.x...", 52).Combat()
                .Seq(Inst.Taiko, 0, "X.......X.......", 33).Combat()
                .Seq(Inst.Jingle, 0, "x.x.x.x.x.x.x.x.", 0).Combat()
                .Gain(0.4f).Seq(Inst.Spiccato, 2, "1.1.1.1.2.2.1.1.", 48).Combat()
                .Gain(0.35f));

            // Runs at 56, the second-slowest tempo in the file after THE CATACOMBS at 52. Its
            // Drone takes "1" where most drones here take "15".
            Add("keep", new Score("THE BLACK MERE")
                .Key(6, Mode.Aeolian).Tempo(56, Meter.Four).Bars(12)
                .Chords("i VI iv VII i VI", 2)
                .Space(0.95f, 0.42f, 0.45f).Echo(0.3f)
                .Pad(Inst.Glass, 4, 3, null).Gain(0.5f)
                .Drone(Inst.Strings, 2, "1").Gain(0.4f)
                .Seq(Inst.Harp, 3, "1---3---4---5---|4---3---1-------", 48).Gain(0.4f).Pan(-0.3f)
                .Melody(Inst.ChoirOo, 5, 0.25f, 6).Glide(0.7f).Only("..xxxx..xxxx").Pan(0.25f)
                .Seq(Inst.Bell, 0, "x...............|||||", 42).Gain(0.3f)
                .Seq(Inst.Timpani, 2, "1.......1...0...", 42).Combat()
                .Pad(Inst.Tremolo, 3, 3, null).Combat().Gain(0.5f)
                .Seq(Inst.Heartbeat, 0, "x.......x.......", 0).Combat());

            // No alias leads here. THE HANGMAN'S SUMP maps to OSSUARY MARSH, so a zone of that
            // name gets the parish track even when ForZone is called with "keep".
            Add("keep", new Score("THE HANGMAN'S CROWN")
                .Key(0, Mode.Aeolian).Tempo(72, Meter.Three).Bars(24)
                .Chords("i i iv iv VI VI V V", 1)
                .Space(0.85f, 0.3f, 0.45f)
                .Seq(Inst.Creak, 0, "x-----......|......x-----", 0).Gain(0.5f)
                .Seq(Inst.Spiccato, 2, "1...3...1...|1...2...1...", 48).Gain(0.45f)
                .Pad(Inst.Strings, 3, 3, null).Gain(0.4f).Only("....xxxx")
                .Melody(Inst.Fiddle, 3, 0.35f, 6).Glide(0.2f).Only("........xxxxxxxx........")
                .Seq(Inst.Bell, 0, "x...........|............", 48).Gain(0.35f)
                .Seq(Inst.Taiko, 0, "X.....x.....", 33).Combat()
                .Seq(Inst.Timpani, 2, "1...........|1.......r---", 43).Combat()
                .Gain(0.5f).Pad(Inst.Tremolo, 3, 3, null).Combat().Gain(0.45f)
                .Seq(Inst.Snare, 0, "....x.......|....x...x.x.", 0).Combat()
                .Gain(0.35f));

            // The only keep score with a Handbell part; BELL ISLANDS uses Handbell as its melody.
            // Its combat Brass pad takes a held "X---------------" pattern where the other combat
            // brass pads use separate hits.
            Add("keep", new Score("THE PILGRIM'S LEAP")
                .Key(4, Mode.Aeolian).Tempo(60, Meter.Four).Bars(16)
                .Chords("i VI III VII iv i V i", 1)
                .Space(0.92f, 0.4f, 0.45f)
                .Pad(Inst.Organ, 3, 4, null).Gain(0.4f)
                .Melody(Inst.ChoirAh, 4, 0.2f, 6).Only("....xxxxxxxxxxxx")
                .Seq(Inst.Bass, 2, "1-------3-------", 48).Gain(0.4f)
                .Seq(Inst.Handbell, 0, "x.......x.......||||||||", 76).Gain(0.35f).Pan(0.4f)
                .Seq(Inst.Timpani, 2, "1.......r-------", 40).Combat()
                .Gain(0.6f).Pad(Inst.Brass, 2, 3, "X---------------").Combat().Gain(0.4f)
                .Seq(Inst.Taiko, 0, "X.........x.....", 31).Combat());

            // Shares Hammer with RIB FOUNDRY and Chains with CHAINWORKS, CELL WARRENS and THE
            // GAOLER.
            Add("keep", new Score("THE QUARRY")
                .Key(7, Mode.Aeolian).Tempo(88, Meter.Four).Bars(24)
                .Chords("i i iv i VII VII iv V", 1)
                .Space(0.7f, 0.3f, 0.45f)
                .Seq(Inst.Hammer, 0, "X.......X.......", 0).Gain(0.6f)
                .Seq(Inst.Chains, 0, "......x.........|..............x.", 0).Gain(0.5f).Pan(0.4f)
                .Seq(Inst.BassPluck, 2, "1.....1.1.......", 48).Gain(0.55f)
                .Melody(Inst.ChoirOo, 3, 0.3f, 6).Only("....xxxxxxxx....xxxxxxxx")
                .Drone(Inst.Drone, 2, "1").Gain(0.4f)
                .Seq(Inst.Anvil, 0, "....x.......x.x.", 79).Combat()
                .Gain(0.35f).Seq(Inst.Taiko, 0, "X.....x.X.......", 33).Combat()
                .Seq(Inst.Kick, 0, "X.......X.x.....", 0).Combat()
                .Gain(0.7f).Seq(Inst.BassDrive, 2, "1.1.1.1.1.1.0.0.", 48).Combat()
                .Gain(0.4f));

            // Has two Snare parts: one without Combat() that also carries Send(0.35f), and a
            // second marked Combat(). Send is called in this score and in EXECUTION VERGE, HUNTING
            // HOLLOW and FALLEN DISTRICT.
            Add("keep", new Score("THE LAST COMPANY")
                .Key(10, Mode.Aeolian).Tempo(70, Meter.Four).Bars(16)
                .Chords("i iv V i VI iv V i", 1)
                .Space(0.8f, 0.3f, 0.45f)
                .Seq(Inst.Snare, 0, "X..o....X.oo....", 0).Gain(0.45f).Send(0.35f)
                .Pad(Inst.Strings, 2, 3, null).Gain(0.45f)
                .Seq(Inst.Bass, 1, "1-------0-------", 48).Gain(0.45f)
                .Melody(Inst.Horn, 4, 0.35f, 6).Only("....xxxx....xxxx").Send(0.75f)
                .Seq(Inst.Timpani, 2, "1.......1...1...", 46).Combat()
                .Seq(Inst.Snare, 0, "X.ooX.ooX.ooX.rr", 0).Combat()
                .Gain(0.45f).Pad(Inst.Brass, 3, 3, "X.......X.......").Combat().Gain(0.4f)
                .Seq(Inst.Taiko, 0, "X.......x.......", 34).Combat());

            // Boss: the rat king. Harmonic minor.
            AddBoss("keep", new Score("THE RAT KING")
                .Key(2, Mode.HarmonicMinor).Tempo(138, Meter.Four).Bars(32)
                .Chords("i i VI VI iv iv V V", 1)
                .Space(0.7f, 0.26f, 0.45f)
                .Seq(Inst.Spiccato, 3, "1111311141113111", 48).Gain(0.4f)
                .Pad(Inst.ChoirAh, 3, 4, null).Gain(0.5f)
                .Pad(Inst.Organ, 2, 3, null).Gain(0.3f)
                .Melody(Inst.Brass, 4, 0.5f, 6).Only("........xxxxxxxx........xxxxxxxx")
                .Double(Inst.Horn, -2, 0).Only("........................xxxxxxxx").Gain(0.7f)
                .Seq(Inst.BassDrive, 2, "1.1.1.1.1.1.1.1.", 48).Gain(0.45f)
                .Seq(Inst.Gong, 0, "x...............|||||||", 38).Gain(0.45f)
                .Seq(Inst.Taiko, 0, "X..x..x.X..x..x.", 33).Combat()
                .Seq(Inst.Kick, 0, "X.......X.x.....", 0).Combat()
                .Gain(0.7f).Seq(Inst.Snare, 0, "....X.......X...|....X.......X.rr", 0).Combat()
                .Gain(0.5f).Seq(Inst.Hat, 0, "x.x.x.x.x.x.x.x.", 0).Combat());
        }

        // --- The blackwood --------------------------------------------------

        static void Blackwood()
        {
            // This is the first Add for "blackwood", so it becomes that region's zone fallback.
            Add("blackwood", new Score("EXECUTION VERGE")
                .Key(9, Mode.Aeolian).Tempo(84, Meter.Four).Bars(24)
                .Chords("i VII VI VII i iv VI V", 1)
                .Space(0.85f, 0.32f, 0.45f)
                .Drone(Inst.Strings, 2, "15").Gain(0.45f)
                .Seq(Inst.Lute, 3, "1-3-1-4-1-3-1-5-", 48).Gain(0.5f).Pan(-0.3f)
                .Melody(Inst.Horn, 4, 0.3f, 6).Only("....xxxx....xxxxxxxxxxxx").Send(0.75f)
                .Seq(Inst.Creak, 0, "|||x-----..........", 0).Gain(0.35f)
                .Seq(Inst.Frame, 0, "X...x.x.X...x.xx", 52).Combat()
                .Seq(Inst.Taiko, 0, "X.......X.x.....", 35).Combat()
                .Seq(Inst.Spiccato, 2, "1.1.1.1.1.1.0.0.", 48).Combat()
                .Gain(0.4f).Pad(Inst.Brass, 3, 3, "X.......x.......").Combat().Gain(0.4f));

            // Six-eight Dorian, like ASHWICK and HANGING GARDENS, with twelve-character patterns
            // throughout.
            Add("blackwood", new Score("ANTLER GROVE")
                .Key(9, Mode.Dorian).Tempo(90, Meter.SixEight).Bars(24)
                .Chords("i i VII VII i IV v i", 1)
                .Space(0.75f, 0.3f, 0.45f)
                .Drone(Inst.HurdyGurdy, 3, "15").Gain(0.4f)
                .Melody(Inst.Flute, 5, 0.55f, 6).Ornament(0.35f)
                .Only("....xxxxxxxx....xxxxxxxx")
                .Seq(Inst.Harp, 3, "1.3.4.3.5.3.", 48).Gain(0.4f).Pan(-0.3f)
                .Seq(Inst.Frame, 0, "X.ox.oX.oxoo", 48).Combat()
                .Seq(Inst.Jingle, 0, "..x..x..x..x", 0).Combat().Gain(0.5f)
                .Seq(Inst.Taiko, 0, "X.....x.....", 33).Combat()
                .Seq(Inst.Tom, 0, ".........x.x", 45).Combat()
                .Gain(0.5f));

            // This is the alias target for THE DEEP. It is the only blackwood score with a key of
            // 6 rather than 9, and it runs in three, with twelve-character patterns.
            Add("blackwood", new Score("ABANDONED NURSERY")
                .Key(6, Mode.HarmonicMinor).Tempo(72, Meter.Three).Bars(16)
                .Chords("i iv V i VI iv V i", 1)
                .Space(0.85f, 0.35f, 0.45f)
                .Melody(Inst.MusicBox, 5, 0.5f, 6).Detune(20f)
                .Seq(Inst.Celesta, 4, "1...3...4...|2...3...4...", 48).Gain(0.45f).Pan(-0.3f).Detune(10f)
                .Pad(Inst.Glass, 4, 3, null).Gain(0.35f)
                .Only("........xxxxxxxx")
                .Seq(Inst.Creak, 0, "||x-----......|", 0).Gain(0.3f)
                .Seq(Inst.Heartbeat, 0, "x.....", 0).Combat()
                .Pad(Inst.Tremolo, 3, 3, null).Combat().Gain(0.5f)
                .Seq(Inst.Timpani, 2, "1...........|1.......0...", 42).Combat()
                .Seq(Inst.Spiccato, 2, "1.1.1.1.1.1.", 48).Combat()
                .Gain(0.3f));

            // Its Double takes -5 as the second argument, where every other Double call in the
            // file takes -2.
            Add("blackwood", new Score("HUNTING HOLLOW")
                .Key(9, Mode.Phrygian).Tempo(104, Meter.Four).Bars(24)
                .Chords("i II i vii i II iv i", 1)
                .Space(0.8f, 0.3f, 0.45f)
                .Drone(Inst.Drone, 1, "15").Gain(0.6f)
                .Seq(Inst.Spiccato, 3, "1..1..1.1..1..3.", 48).Gain(0.45f)
                .Melody(Inst.Horn, 4, 0.35f, 6).Only("........xxxxxxxxxxxxxxxx").Send(0.7f)
                .Double(Inst.Horn, -5, 0).Gain(0.6f).Only("................xxxxxxxx")
                .Seq(Inst.Taiko, 0, "X..x..x.X.......", 33).Combat()
                .Seq(Inst.Frame, 0, "..x...x...x.x.xx", 52).Combat()
                .Seq(Inst.BassDrive, 1, "1.1.1.1.1.1.1.1.", 48).Combat()
                .Gain(0.4f).Pad(Inst.Brass, 3, 3, "X.....x.X.......").Combat().Gain(0.4f));

            // Boss: the gatehound.
            AddBoss("blackwood", new Score("THE GATEHOUND")
                .Key(9, Mode.Phrygian).Tempo(142, Meter.Four).Bars(32)
                .Chords("i II i II vii vii II i", 1)
                .Space(0.7f, 0.25f, 0.45f)
                .Seq(Inst.Spiccato, 3, "1.11.11.1.11.131", 48).Gain(0.45f)
                .Melody(Inst.Horn, 4, 0.5f, 6).Only("........xxxxxxxxxxxxxxxxxxxxxxxx")
                .Double(Inst.Brass, -2, 0).Gain(0.6f).Only("................xxxxxxxx........")
                .Pad(Inst.ChoirAh, 3, 3, null).Gain(0.45f)
                .Seq(Inst.BassDrive, 1, "1.1.1.1.1.1.1.1.", 48).Gain(0.45f)
                .Seq(Inst.Taiko, 0, "X..x..x.X..x.xx.", 33).Combat()
                .Seq(Inst.Frame, 0, "x.x.x.x.x.x.x.x.", 52).Combat()
                .Gain(0.5f).Seq(Inst.Snare, 0, "....X.......X...", 0).Combat()
                .Gain(0.45f).Seq(Inst.Kick, 0, "X.......X.......", 0).Combat()
                .Gain(0.6f));
        }

        // --- The prison -----------------------------------------------------

        static void Prison()
        {
            // This is the first Add for "prison", so it becomes that region's zone fallback. Every
            // prison score, boss included, passes 1 as the first Key argument.
            Add("prison", new Score("CHAINWORKS")
                .Key(1, Mode.Aeolian).Tempo(96, Meter.Four).Bars(24)
                .Chords("i i VI VI iv iv V V", 1)
                .Space(0.65f, 0.28f, 0.45f)
                .Seq(Inst.Clank, 0, "X.....x...x.....", 49).Gain(0.5f)
                .Seq(Inst.Chains, 0, "........x.......|..x.............", 0).Gain(0.5f).Pan(-0.4f)
                .Drone(Inst.Drone, 2, "15").Gain(0.6f)
                .Pad(Inst.Organ, 3, 3, null).Gain(0.3f).Only("xxxxxxxx........")
                .Seq(Inst.BassPluck, 2, "1..1..1.1.......", 48).Gain(0.5f)
                .Seq(Inst.Anvil, 0, "..x...x...x...x.", 80).Combat()
                .Gain(0.35f).Seq(Inst.Kick, 0, "X.......X.x.....", 0).Combat()
                .Gain(0.7f).Seq(Inst.Taiko, 0, "....X.......X...", 33).Combat()
                .Seq(Inst.BassDrive, 2, "1.1.1.1.1.1.1.1.", 48).Combat().Gain(0.45f));

            // This is the alias target for THE GAOL. A zone named THE GAOL therefore gets this
            // score, not THE GAOLER, whose name is a different key. It is Locrian, like ORBITING
            // GRAVEYARD and THE UNBORN SKY, and calls Tone(5000).
            Add("prison", new Score("CELL WARRENS")
                .Key(1, Mode.Locrian).Tempo(70, Meter.Four).Bars(16)
                .Chords("i5 i5 II5 i5", 2)
                .Space(0.9f, 0.4f, 0.45f).Tone(5000)
                .Pad(Inst.Tremolo, 2, 2, null).Gain(0.35f)
                .Pad(Inst.Glass, 5, 2, null).Only("xx..xx..").Gain(0.25f)
                .Seq(Inst.Drip, 0, ".........x......|....x...........|||", 86).Gain(0.6f)
                .Seq(Inst.Chains, 0, "|||..........x...", 0).Gain(0.4f).Pan(0.5f)
                .Melody(Inst.Fiddle, 3, 0.2f, 6).Glide(0.4f).Only("....xxxx....xxxx")
                .Gain(0.7f).Seq(Inst.Heartbeat, 0, "x.......x.......", 0).Combat()
                .Seq(Inst.Tom, 0, "x.....x...x.....", 40).Combat()
                .Seq(Inst.Clank, 0, "..........x.....|....x.......x...", 47).Combat()
                .Gain(0.45f));

            // A four-beat, 24-bar score whose two Only strings are both 24 characters long.
            Add("prison", new Score("RIB FOUNDRY")
                .Key(1, Mode.Phrygian).Tempo(110, Meter.Four).Bars(24)
                .Chords("i II i VII i II iv i", 1)
                .Space(0.7f, 0.28f, 0.45f)
                .Seq(Inst.Hammer, 0, "X.......X...x...", 0).Gain(0.55f)
                .Seq(Inst.Anvil, 0, "....x.......x...", 77).Gain(0.3f).Pan(0.4f)
                .Seq(Inst.BassPluck, 2, "1.1.4.1.1.1.4.1.", 48).Gain(0.5f)
                .Pad(Inst.ChoirOo, 3, 3, null).Gain(0.45f).Only("xxxxxxxx........xxxxxxxx")
                .Melody(Inst.Brass, 4, 0.35f, 6).Only("........xxxxxxxx........")
                .Seq(Inst.Taiko, 0, "X..x..x.X.......", 33).Combat()
                .Seq(Inst.Snare, 0, "....X.......X...", 0).Combat()
                .Gain(0.45f).Pad(Inst.Brass, 3, 3, "X.....x.X.......").Combat().Gain(0.4f)
                .Seq(Inst.BassDrive, 2, "1.1.1.1.1.1.1.1.", 48).Combat()
                .Gain(0.4f));

            // A Snare part without Combat() opens the chain here, as in THE LAST COMPANY.
            Add("prison", new Score("WARDEN'S YARD")
                .Key(1, Mode.Aeolian).Tempo(100, Meter.Four).Bars(24)
                .Chords("i iv V i VI iv V V", 1)
                .Space(0.7f, 0.28f, 0.45f)
                .Seq(Inst.Snare, 0, "X.ooX.oox.ooX.rr", 0).Gain(0.35f)
                .Seq(Inst.Bass, 2, "1...0...1...0...", 48).Gain(0.5f)
                .Pad(Inst.Strings, 3, 3, null).Gain(0.4f)
                .Melody(Inst.Horn, 4, 0.45f, 6).Only("........xxxxxxxxxxxxxxxx")
                .Seq(Inst.Timpani, 2, "1.......0.......", 44).Combat()
                .Seq(Inst.Taiko, 0, "X.......X.x.....", 33).Combat()
                .Pad(Inst.Brass, 3, 3, "X.......X...x...").Combat().Gain(0.45f));

            // Boss: the gaoler.
            AddBoss("prison", new Score("THE GAOLER")
                .Key(1, Mode.Phrygian).Tempo(132, Meter.Four).Bars(32)
                .Chords("i i II II i i VII II", 1)
                .Space(0.65f, 0.25f, 0.45f)
                .Seq(Inst.Clank, 0, "X.x.x.X.x.x.X.x.", 49).Gain(0.4f)
                .Seq(Inst.BassDrive, 2, "1.1.1.1.1.1.1.1.", 48).Gain(0.5f)
                .Pad(Inst.ChoirAh, 3, 3, null).Gain(0.45f)
                .Melody(Inst.Brass, 4, 0.5f, 6).Only("........xxxxxxxx........xxxxxxxx")
                .Seq(Inst.Chains, 0, "........x.......", 0).Gain(0.4f)
                .Seq(Inst.Kick, 0, "X.......X.x.....", 0).Combat()
                .Gain(0.7f).Seq(Inst.Taiko, 0, "X..x..x.X..x..x.", 33).Combat()
                .Seq(Inst.Snare, 0, "....X.......X...", 0).Combat()
                .Gain(0.5f).Seq(Inst.Hat, 0, "x.x.x.x.x.x.x.x.", 0).Combat());
        }

        // --- The medieval church --------------------------------------------

        static void Parish()
        {
            // This is the first Add for "parish", so it becomes that region's zone fallback. Every
            // parish score, boss included, passes 5 as the first Key argument.
            Add("parish", new Score("SUNKEN CAUSEWAY")
                .Key(5, Mode.Aeolian).Tempo(64, Meter.Four).Bars(16)
                .Chords("i VI III VII i VI iv i", 1)
                .Space(0.95f, 0.4f, 0.45f).Echo(0.25f)
                .Pad(Inst.Glass, 4, 3, null).Gain(0.45f)
                .Seq(Inst.Harp, 3, "1-3-4-5-4-3-1---", 48).Gain(0.4f).Pan(-0.3f)
                .Melody(Inst.ChoirOo, 5, 0.3f, 6).Glide(0.5f).Only("....xxxx....xxxx")
                .Seq(Inst.Drip, 0, "......x.........|...........x....|", 89).Gain(0.5f).Pan(0.4f)
                .Seq(Inst.Timpani, 2, "1.......1...0...", 41).Combat()
                .Pad(Inst.Tremolo, 3, 3, null).Combat().Gain(0.5f)
                .Seq(Inst.Taiko, 0, "X.......x.......", 33).Combat());

            // A three-beat, 24-bar score whose melody is the Handbell. Its Only string is 24
            // characters long.
            Add("parish", new Score("BELL ISLANDS")
                .Key(5, Mode.Aeolian).Tempo(80, Meter.Three).Bars(24)
                .Chords("i iv VII III VI iv V i", 1)
                .Space(0.9f, 0.38f, 0.45f)
                .Melody(Inst.Handbell, 5, 0.4f, 6)
                .Pad(Inst.Organ, 3, 3, null).Gain(0.35f)
                .Pad(Inst.ChoirAh, 4, 3, null).Gain(0.35f)
                .Only("........xxxxxxxx........")
                .Seq(Inst.Bell, 0, "x...........|||", 41).Gain(0.4f)
                .Seq(Inst.Timpani, 2, "1.......0...", 41).Combat()
                .Seq(Inst.Taiko, 0, "X...........|X.......x...", 33).Combat()
                .Seq(Inst.Spiccato, 2, "1.1.1.1.1.1.", 48).Combat()
                .Gain(0.35f));

            // This is the target of two aliases, THE VAULTS OF THE OLD LORDS and THE HANGMAN'S
            // SUMP, and it is returned for them whatever region ForZone receives. It calls
            // Tone(6000), the highest of the three Tone calls.
            Add("parish", new Score("OSSUARY MARSH")
                .Key(5, Mode.Phrygian).Tempo(58, Meter.Four).Bars(12)
                .Chords("i II i vii i II", 2)
                .Space(0.9f, 0.38f, 0.45f).Tone(6000)
                .Drone(Inst.Drone, 2, "15").Gain(0.6f)
                .Pad(Inst.ChoirOo, 3, 3, null).Gain(0.4f).Only("..xxxx..xxxx")
                .Melody(Inst.Fiddle, 3, 0.25f, 6).Glide(0.45f).Only("....xxxx....")
                .Gain(0.75f)
                .Seq(Inst.Creak, 0, "|..x-----........|", 0).Gain(0.35f)
                .Seq(Inst.Drip, 0, "..........x.....|...x............", 84).Gain(0.5f)
                .Seq(Inst.Heartbeat, 0, "x.......x.......", 0).Combat()
                .Seq(Inst.Tom, 0, "x.....x...x.....", 41).Combat()
                .Pad(Inst.Tremolo, 2, 3, null).Combat().Gain(0.45f));

            // Uses Organ for both a Pad and a Seq part. It is the only exploration score outside
            // the keep and the title track to use the harmonic minor mode.
            Add("parish", new Score("ROOT CATHEDRAL")
                .Key(5, Mode.HarmonicMinor).Tempo(72, Meter.Four).Bars(16)
                .Chords("i iv V i VI iio V i", 1)
                .Space(0.95f, 0.42f, 0.45f)
                .Pad(Inst.Organ, 3, 4, null).Gain(0.45f)
                .Seq(Inst.Organ, 2, "1-------0-------", 48).Gain(0.5f)
                .Melody(Inst.ChoirAh, 4, 0.3f, 6).Only("....xxxxxxxxxxxx")
                .Seq(Inst.Bell, 0, "x...............|||", 41).Gain(0.35f)
                .Seq(Inst.Timpani, 2, "1.......1.0.0...", 41).Combat()
                .Pad(Inst.Brass, 3, 3, "X.......x.......").Combat().Gain(0.4f)
                .Seq(Inst.Taiko, 0, "X.......X.x.....", 33).Combat());

            // Boss: the mother.
            AddBoss("parish", new Score("THE MOTHER")
                .Key(5, Mode.HarmonicMinor).Tempo(126, Meter.Four).Bars(32)
                .Chords("i i VI VI iio iio V V", 1)
                .Space(0.85f, 0.32f, 0.45f)
                .Pad(Inst.Organ, 3, 4, null).Gain(0.4f)
                .Pad(Inst.ChoirAh, 4, 3, null).Gain(0.45f)
                .Seq(Inst.Spiccato, 3, "1313131313131313", 48).Gain(0.35f)
                .Melody(Inst.ChoirOo, 5, 0.4f, 6)
                .Only("........xxxxxxxxxxxxxxxxxxxxxxxx").Glide(0.3f)
                .Seq(Inst.Bell, 0, "x.......x.......|||", 41).Gain(0.4f)
                .Seq(Inst.BassDrive, 2, "1.1.1.1.1.1.1.1.", 48).Gain(0.4f)
                .Seq(Inst.Taiko, 0, "X..x..x.X..x..x.", 33).Combat()
                .Seq(Inst.Timpani, 2, "1...0...1...0...", 41).Combat()
                .Gain(0.6f).Seq(Inst.Snare, 0, "....X.......X...", 0).Combat()
                .Gain(0.45f));
        }

        // --- The ruins ------------------------------------------------------

        static void Ruins()
        {
            // This is the first Add for "ruins", so it becomes that region's zone fallback. Here
            // Send follows the Only call and opens the next line.
            Add("ruins", new Score("FALLEN DISTRICT")
                .Key(4, Mode.PhrygianDominant).Tempo(76, Meter.Four).Bars(16)
                .Chords("I II I vii I II iv I", 1)
                .Space(0.8f, 0.32f, 0.45f)
                .Drone(Inst.Drone, 2, "15").Gain(0.55f)
                .Pad(Inst.Strings, 3, 3, null).Gain(0.4f)
                .Melody(Inst.Horn, 4, 0.35f, 6).Only("....xxxx....xxxx")
                .Send(0.7f).Seq(Inst.Frame, 0, "X.......x.......", 47).Gain(0.4f)
                .Seq(Inst.Taiko, 0, "X.....x.X.......", 33).Combat()
                .Seq(Inst.Tom, 0, "....x.......x.xx", 43).Combat()
                .Gain(0.5f).Pad(Inst.Brass, 2, 3, "X.......X.......").Combat().Gain(0.4f));

            // Its name differs from that of the ruins boss, THE PROCESSION, so Get and ForZone
            // resolve the two separately.
            Add("ruins", new Score("PROCESSIONAL ROAD")
                .Key(4, Mode.Phrygian).Tempo(60, Meter.Four).Bars(16)
                .Chords("i i II i vii i II i", 1)
                .Space(0.85f, 0.35f, 0.45f)
                .Seq(Inst.Taiko, 0, "X.......x.......", 31).Gain(0.6f)
                .Melody(Inst.ChoirOo, 3, 0.25f, 6).Only("....xxxxxxxxxxxx")
                .Pad(Inst.Organ, 2, 3, null).Gain(0.3f)
                .Seq(Inst.Gong, 0, "x...............|||", 40).Gain(0.45f)
                .Seq(Inst.Snare, 0, "....x.......x.x.", 0).Combat().Gain(0.4f)
                .Seq(Inst.Tom, 0, "x.x...x...x.x.xx", 43).Combat()
                .Gain(0.5f).Pad(Inst.Brass, 3, 3, "X...............").Combat().Gain(0.45f)
                .Seq(Inst.BassDrive, 2, "1-------1---0---", 48).Combat()
                .Gain(0.4f));

            // The third six-eight Dorian score. It has no Seq marked Combat() other than the Frame
            // and Jingle patterns, which are followed by a Tremolo pad.
            Add("ruins", new Score("HANGING GARDENS")
                .Key(4, Mode.Dorian).Tempo(84, Meter.SixEight).Bars(24)
                .Chords("i IV i VII i IV v i", 1)
                .Space(0.85f, 0.35f, 0.45f)
                .Seq(Inst.Harp, 3, "1.3.4.5.4.3.", 48).Gain(0.45f).Pan(-0.3f)
                .Melody(Inst.Flute, 5, 0.45f, 6).Ornament(0.3f)
                .Only("....xxxxxxxxxxxxxxxxxxxx")
                .Pad(Inst.Glass, 4, 3, null).Gain(0.35f)
                .Seq(Inst.Frame, 0, "X.ox.oX.ox.o", 50).Combat()
                .Seq(Inst.Jingle, 0, "..x..x..x..x", 0).Combat().Gain(0.5f)
                .Pad(Inst.Tremolo, 3, 3, null).Combat().Gain(0.4f));

            // A four-beat, 24-bar score whose single Only string is 24 characters long.
            Add("ruins", new Score("GIANT'S CROSSING")
                .Key(4, Mode.Aeolian).Tempo(92, Meter.Four).Bars(24)
                .Chords("i VI III VII i VI iv V", 1)
                .Space(0.85f, 0.33f, 0.45f)
                .Pad(Inst.ChoirAh, 3, 4, null).Gain(0.45f)
                .Seq(Inst.Taiko, 0, "X.......X.......", 31).Gain(0.5f)
                .Melody(Inst.Brass, 4, 0.35f, 6).Only("........xxxxxxxxxxxxxxxx")
                .Seq(Inst.Gong, 0, "x...............|||", 40).Gain(0.45f)
                .Seq(Inst.Bass, 2, "1-------1---0---", 48).Gain(0.45f)
                .Seq(Inst.Tom, 0, "....x.x.....x.xx", 43).Combat().Gain(0.55f)
                .Seq(Inst.Snare, 0, "....X.......X...", 0).Combat()
                .Gain(0.45f).Seq(Inst.Timpani, 2, "1...0...1...r---", 40).Combat()
                .Gain(0.55f).Pad(Inst.Brass, 3, 3, "X.....x.X.......").Combat().Gain(0.4f));

            // Boss: the procession.
            AddBoss("ruins", new Score("THE PROCESSION")
                .Key(4, Mode.PhrygianDominant).Tempo(150, Meter.Seven).Bars(40)
                .Chords("I I II II I I vii II", 1)
                .Space(0.7f, 0.26f, 0.45f)
                .Seq(Inst.Spiccato, 3, "1.1.1.11.1.1.3", 48).Gain(0.4f)
                .Pad(Inst.ChoirAh, 3, 3, null).Gain(0.45f)
                .Melody(Inst.Brass, 4, 0.45f, 6).Only("........xxxxxxxx")
                .Seq(Inst.BassDrive, 2, "1.1.1.11.1.1.1", 48).Gain(0.45f)
                .Seq(Inst.Gong, 0, "x.............|||||||", 40).Gain(0.4f)
                .Seq(Inst.Taiko, 0, "X...x...X.x.x.", 33).Combat()
                .Seq(Inst.Snare, 0, "....X.....X...", 0).Combat()
                .Gain(0.45f).Seq(Inst.Hat, 0, "x.x.x.x.x.x.x.", 0).Combat());
        }

        // --- The expanse ----------------------------------------------------

        static void Expanse()
        {
            // This is the first Add for "expanse", so it becomes that region's zone fallback. It
            // is one of two scores in five, and its patterns run in twenty-character bars.
            Add("expanse", new Score("SHATTERED OBSERVATORY")
                .Key(11, Mode.Lydian).Tempo(70, Meter.Five).Bars(16)
                .Chords("I II vii I II iii", 1)
                .Space(0.95f, 0.42f, 0.45f).Echo(0.35f)
                .Seq(Inst.Celesta, 4, "1...3...4...5...4...|2...3...5...6...5...", 48).Gain(0.45f).Pan(-0.3f)
                .Pad(Inst.Glass, 4, 3, null).Gain(0.45f)
                .Melody(Inst.ChoirOo, 4, 0.25f, 6).Glide(0.4f).Only("....xxxx....xxxx")
                .Seq(Inst.Swell, 0, "|||..........x-------", 0).Gain(0.45f)
                .Seq(Inst.Tom, 0, "x.......x...x.......", 41).Combat()
                .Seq(Inst.Timpani, 2, "1...............0...", 40).Combat()
                .Seq(Inst.Spiccato, 2, "1.1.1.1.1.1.1.1.3.3.", 48).Combat()
                .Gain(0.35f));

            // Locrian, with the largest Detune value in the file at 25. Every expanse score passes
            // 11 as the first Key argument.
            Add("expanse", new Score("ORBITING GRAVEYARD")
                .Key(11, Mode.Locrian).Tempo(64, Meter.Four).Bars(16)
                .Chords("i i II II vii vii II i", 1)
                .Space(0.95f, 0.42f, 0.45f).Echo(0.35f)
                .Melody(Inst.MusicBox, 5, 0.4f, 6).Detune(25f)
                .Pad(Inst.Glass, 4, 3, null).Gain(0.4f)
                .Drone(Inst.Drone, 1, "15").Gain(0.5f)
                .Seq(Inst.Gong, 0, "x...............|||||||", 38).Gain(0.35f)
                .Seq(Inst.Heartbeat, 0, "x.......x.......", 0).Combat()
                .Seq(Inst.Taiko, 0, "X.......x.......", 33).Combat()
                .Pad(Inst.Tremolo, 3, 3, null).Combat().Gain(0.45f));

            // Uses the "III" chord token in its final pair of chords. Its Only string is sixteen
            // characters long, matching Bars(16).
            Add("expanse", new Score("EYE OF THE WORLD")
                .Key(11, Mode.Phrygian).Tempo(80, Meter.Four).Bars(16)
                .Chords("i II i vii i II III II", 1)
                .Space(0.95f, 0.4f, 0.45f).Echo(0.2f)
                .Pad(Inst.ChoirOo, 3, 4, null).Gain(0.45f)
                .Pad(Inst.Organ, 2, 3, null).Gain(0.3f)
                .Melody(Inst.ChoirAh, 4, 0.25f, 6).Glide(0.4f).Only("....xxxxxxxxxxxx")
                .Seq(Inst.Gong, 0, "x...............|||", 35).Gain(0.45f)
                .Seq(Inst.Swell, 0, "|||........x-------", 0).Gain(0.5f)
                .Seq(Inst.Taiko, 0, "X.....x.X.......", 33).Combat()
                .Seq(Inst.Timpani, 2, "1.......1...r---", 40).Combat()
                .Gain(0.55f).Pad(Inst.Brass, 3, 3, "X.......X.......").Combat().Gain(0.4f));

            // Boss: the unborn sky.
            AddBoss("expanse", new Score("THE UNBORN SKY")
                .Key(11, Mode.Locrian).Tempo(144, Meter.Five).Bars(32)
                .Chords("i i II II vii vii II II", 1)
                .Space(0.8f, 0.3f, 0.45f).Echo(0.15f)
                .Pad(Inst.Organ, 3, 4, null).Gain(0.35f)
                .Pad(Inst.ChoirAh, 4, 3, null).Gain(0.45f)
                .Seq(Inst.Spiccato, 3, "1.11.11.1.1.11.11.13", 48).Gain(0.4f)
                .Melody(Inst.Brass, 4, 0.45f, 6).Only("........xxxxxxxx")
                .Seq(Inst.BassDrive, 1, "1.1.1.1.1.1.1.1.1.1.", 48).Gain(0.45f)
                .Seq(Inst.Gong, 0, "x...................|||||||", 35).Gain(0.4f)
                .Seq(Inst.Taiko, 0, "X..x..x.X..x..x.X.x.", 33).Combat()
                .Seq(Inst.Snare, 0, "....X.......X.....X.", 0).Combat()
                .Gain(0.45f).Seq(Inst.Hat, 0, "x.x.x.x.x.x.x.x.x.x.", 0).Combat());
        }

        // --- Non-score tracks -----------------------------------------------

        static void Screens()
        {
            // This is the title track, which ForZone returns when nothing else matches. It is
            // registered with a null region, and like the other two screen tracks it has no part
            // marked Combat().
            Add(null, new Score(Title)
                .Key(2, Mode.HarmonicMinor).Tempo(88, Meter.Four).Bars(16)
                .Chords("i iv V i VI iio V i", 1)
                .Space(0.8f, 0.3f, 0.45f)
                .Seq(Inst.Harpsichord, 3, "1.3.4.3.5.3.4.3.", 48).Gain(0.5f).Pan(-0.25f)
                .Seq(Inst.BassPluck, 2, "1.......0.......", 48).Gain(0.5f)
                .Pad(Inst.Organ, 3, 3, null).Gain(0.25f).Only("........xxxxxxxx")
                .Melody(Inst.MusicBox, 5, 0.5f, 6).Pan(0.2f)
                .Double(Inst.Celesta, -2, 0).Gain(0.5f).Only("........xxxxxxxx")
                .Seq(Inst.Bell, 0, "x...............|||||||", 50).Gain(0.3f));

            // This is the shop track. It is Lydian, like SHATTERED OBSERVATORY, and it shares the
            // first Key argument of 2 with the other screen tracks.
            Add(null, new Score(Shop)
                .Key(2, Mode.Lydian).Tempo(112, Meter.Three).Bars(16)
                .Chords("I II I vii I II iii V", 1)
                .Space(0.75f, 0.3f, 0.45f)
                .Seq(Inst.Spiccato, 2, "1.......3...|1.......4...", 48).Gain(0.45f)
                .Pad(Inst.Harp, 3, 3, ".xx").Gain(0.35f)
                .Melody(Inst.Celesta, 5, 0.55f, 6).Ornament(0.25f)
                .Seq(Inst.Woodblock, 0, "x...x...x...", 84).Gain(0.25f).Pan(0.4f)
                .Pad(Inst.Glass, 4, 3, null).Only("........xxxxxxxx").Gain(0.3f));

            // The requiem has 8 bars, the fewest of any score in the file, and its Only string is
            // eight characters long.
            Add(null, new Score(Requiem)
                .Key(2, Mode.Aeolian).Tempo(54, Meter.Three).Bars(8)
                .Chords("i VI iv V", 1)
                .Space(0.92f, 0.42f, 0.45f)
                .Pad(Inst.Organ, 3, 4, null).Gain(0.4f)
                .Melody(Inst.MusicBox, 5, 0.25f, 6).Detune(10f)
                .Pad(Inst.ChoirOo, 4, 3, null).Only("....xxxx").Gain(0.4f)
                .Seq(Inst.Bell, 0, "x..|...|...|...", 38).Gain(0.35f));
        }
    }
}
