/*
 * Defines a note record and the enums that describe it: instrument, meter, mode and role.
 * MusicNote is a mutable struct whose inst field picks from Inst, so an unset note plays Strings,
 * the zero member.
 */
namespace BrateNo
{
    /// <summary>
    /// A written note. Pitch is fractional midi.
    /// </summary>
    public struct MusicNote
    {
        /// <summary>
        /// Time is a double while length is a float, so start times keep finer resolution as they
        /// grow larger.
        /// </summary>
        public double time;
        public float length;
        public float midi, velocity, pan, gain, send;

        public float glideFrom;

        public Inst inst;
        public bool combat;
        public bool loop;
        public int seed;
        public int part;
    }

    public enum Inst
    {
        Strings,
        Tremolo,
        ChoirAh,
        ChoirOo,
        Organ,
        Drone,
        Glass,
        Horn,
        Fiddle,
        HurdyGurdy,
        Flute,
        Bass,
        BassDrive,
        Spiccato,
        Lute,
        Harp,
        Harpsichord,
        MusicBox,
        Celesta,
        Bell,
        Handbell,
        Brass,
        BassPluck,
        Timpani,
        Taiko,
        Kick,
        Tom,
        Snare,
        Hat,
        OpenHat,
        Frame,
        Anvil,
        Chains,
        Creak,
        Woodblock,
        Gong,
        Swell,
        Drip,
        Jingle,
        Crackle,
        Clank,
        Hammer,
        Heartbeat,
    }

    public enum Meter
    {
        Four,
        Three,
        SixEight,
        Five,
        Seven,
    }

    /// <summary>
    /// The first seven members are the diatonic modes in their usual order from Ionian to Locrian;
    /// the last three are other seven-note scales.
    /// </summary>
    public enum Mode
    {
        Ionian,
        Dorian,
        Phrygian,
        Lydian,
        Mixolydian,
        Aeolian,
        Locrian,
        HarmonicMinor,
        PhrygianDominant,
        HungarianMinor,
    }

    public enum Role
    {
        Pad,
        Drone,
        Seq,
        Melody,
        Double,
    }
}
