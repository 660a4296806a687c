/*
 * Works out how a hero ability scales from level 1 to 5 and builds the text shown for each level.
 * The scaling helpers turn a level into linear multipliers and a charge count. For picks a
 * per-hero AbilityTrack of descriptions by hero id and falls back to a generic track for unknown
 * ids. UnlockName and UnlockText map levels 3, 4 and 5 to a milestone, and Describe and Shout
 * build card and label strings from them. Nothing here holds mutable state of its own, so the
 * calls can come in any order.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The level-up shapes: every ability levels I .. V. Each level makes the
    /// ability a little stronger or longer; three milestones UNLOCK SOMETHING NEW:
    /// AWAKEN (III) adds a secondary effect, CHARGE (IV) splits the cooldown into
    /// a 2-charge shape, MASTER (V) is a capstone bonus. One shared formula, then
    /// each hero gets a track with its own flavor names per milestone.
    /// </summary>
    public sealed class AbilityTrack
    {
        /// <summary>
        /// Each is shown on every level card, while the two name/text pairs are read only at
        /// AwakenAt and MasterAt; the level-IV milestone comes from the shared ChargeName and
        /// ChargeText constants, so a track holds no field for it.
        /// </summary>
        public string Each;        // one-line "each level" description
        public string AwakenName; public string Awaken;   // III: secondary effect
        public string MasterName; public string Master;    // V: capstone
    }

    public static class AbilityLevels
    {
        /// <summary>
        /// Levels run from 1 to Max, and the three milestone levels must stay distinct: UnlockName
        /// and UnlockText test MasterAt first, then ChargeAt, then AwakenAt, so a shared value
        /// would hide the later milestone.
        /// </summary>
        public const int Max = 5;
        public const int AwakenAt = 3;
        public const int ChargeAt = 4;
        public const int MasterAt = 5;

        /// <summary>
        /// Each multiplier grows linearly from 1 at level 1; at level 5 power is 1 + 0.4 * 4 = 2.6,
        /// cooldown scale 1 - 0.08 * 4 = 0.68, size 1.4 and reach 1.32.
        /// </summary>
        public const float PowerPerLevel = 0.4f;     // damage / push / speed
        public const float CooldownPerLevel = 0.08f; // shorter cooldown each level
        public const float SizePerLevel = 0.10f;     // wider each level
        public const float ReachPerLevel = 0.08f;    // longer each level

        /// <summary>The universal level-IV milestone.</summary>
        public const string ChargeName = "Second Wind";
        public const string ChargeText = "Holds 2 charges: use it twice back to back.";

        /// <summary>
        /// None of these formulas clamp the level: level 0 gives power 0.6 and cooldown scale 1.08,
        /// and from level 14 up CooldownScale turns negative (1 - 0.08 * 13 = -0.04).
        /// </summary>
        public static float Power(int level)         { return 1f + PowerPerLevel * (level - 1); }
        public static float CooldownScale(int level) { return 1f - CooldownPerLevel * (level - 1); }
        public static float Size(int level)          { return 1f + SizePerLevel * (level - 1); }
        public static float Reach(int level)         { return 1f + ReachPerLevel * (level - 1); }
        /// <summary>
        /// Returns only 1 or 2; every level from ChargeAt upward, including any past Max, gets two
        /// charges.
        /// </summary>
        public static int Charges(int level)         { return level >= ChargeAt ? 2 : 1; }

        /// <summary>
        /// Matches hero ids exactly and case-sensitively; any other id, null included, goes to the
        /// default branch. Known ids get a new track on each call, but the default branch hands
        /// back the same Fallback object every time, so a caller that edits it changes what later
        /// callers see.
        /// </summary>
        public static AbilityTrack For(string heroId)
        {
            switch (heroId)
            {
                case "ropeboy": return new AbilityTrack
                {
                    Each = "+40% clothesline damage, longer grapple, wider clothesline, faster recharge",
                    AwakenName = "Double Knot", Awaken = "Clotheslines tie on an extra snare stack.",
                    MasterName = "Hog-Tied", Master = "Clotheslines snare fully: everything you swing through is yanked into its friends (bosses take the big hit)." };
                case "drunkunc": return new AbilityTrack
                {
                    Each = "longer dodge window, longer roll, faster recharge",
                    AwakenName = "Bowling Night", Awaken = "The roll trips everyone you roll through, flinging them aside (harder every level).",
                    MasterName = "Hold My Beer", Master = "Every roll counts as a narrow dodge: the next bottle is always a Special Delivery." };
                case "major": return new AbilityTrack
                {
                    Each = "+40% charge damage, longer charge, wider sweep, faster recharge",
                    AwakenName = "Breaching Charge", Awaken = "The charge ends in a shockwave slam.",
                    MasterName = "Wrecking Crew", Master = "Everything the charge bowls over is hurled into the crowd behind it." };
                case "trashwizard": return new AbilityTrack
                {
                    Each = "+40% decoy burst and toughness, longer teleport, faster recharge",
                    AwakenName = "Two-Bag Night", Awaken = "Leaves two decoys behind instead of one.",
                    MasterName = "Curbside Assembly", Master = "Every disposal assembles a junk minion where you land." };
                case "lunchlady": return new AbilityTrack
                {
                    Each = "+40% tray damage, wider tray, longer shove, faster recharge",
                    AwakenName = "Sloppy Seconds", Awaken = "Spills twice as often, in bigger puddles.",
                    MasterName = "Clean Plate", Master = "The shove ends with the whole tray dumped: a big splash of slop and a huge puddle." };
                case "janitor": return new AbilityTrack
                {
                    Each = "+40% slide damage, longer slide, wider sweep, faster recharge",
                    AwakenName = "Fresh Coat", Awaken = "The slide lays a wider, unbroken wet trail.",
                    MasterName = "Clean Sweep", Master = "Every slide fills the Clean Streak: your next sweep is a Deep Clean." };
                case "repoman": return new AbilityTrack
                {
                    Each = "+40% tow damage, longer tow, wider chain, faster recharge",
                    AwakenName = "Repo Sweep", Awaken = "The tow tears a trophy out of the toughest enemy it drags through.",
                    MasterName = "Impound", Master = "Everything you tow through is chained and yanked to where you stop, smashed together." };
                case "insomniac": return new AbilityTrack
                {
                    Each = "+40% lash damage, bigger lash, faster recharge",
                    AwakenName = "Night Sweats", Awaken = "Every Déjà Vu fills a third of your Dread.",
                    MasterName = "Rude Awakening", Master = "You wake up swinging: the nightmare lashes where you land too." };
                case "exterminator": return new AbilityTrack
                {
                    Each = "+40% fog damage, bigger fog, longer leap, faster recharge",
                    AwakenName = "Double Dose", Awaken = "Drops a second bug bomb where you land.",
                    MasterName = "Nest Egg", Master = "When a bomb's fog clears, everything still in it is fully infested and bursts." };
                case "clown": return new AbilityTrack
                {
                    Each = "+1 balloon dropped, floats longer, faster recharge",
                    AwakenName = "Confetti Cannon", Awaken = "You pop the balloon as you come down: a confetti blast hits everything around you.",
                    MasterName = "Hot Air", Master = "Untouchable for the whole float." };
                case "fisherman": return new AbilityTrack
                {
                    Each = "+40% splash damage, bigger splash, longer leap, faster recharge",
                    AwakenName = "Undertow", Awaken = "The splash drags the crowd in toward you instead of scattering it.",
                    MasterName = "Tidal Wave", Master = "Two bigger waves ripple out after the landing." };
                case "crossingguard": return new AbilityTrack
                {
                    Each = "crosswalk lasts longer, longer and wider crosswalk, faster recharge",
                    AwakenName = "Lollipop", Awaken = "Striding across smacks everything on the stripes with the sign (harder every level).",
                    MasterName = "School Run", Master = "A phantom car speeds down the crosswalk behind you, flinging everything on it." };
                case "beekeeper": return new AbilityTrack
                {
                    Each = "+40% slow, bigger smoke, longer dash, faster recharge",
                    AwakenName = "Smoke Screen", Awaken = "The smoke hangs in the air for 3s, slowing anything that walks in.",
                    MasterName = "Angry Hive", Master = "The smoker also sends out a swarm of 6 extra bees." };
                case "photographer": return new AbilityTrack
                {
                    Each = "+40% dazzle, bigger strobes, faster recharge",
                    AwakenName = "Flash Burn", Awaken = "Every strobe burns what it dazzles.",
                    MasterName = "Photo Finish", Master = "The strobes take pictures: everything dazzled goes on the roll for the next flash." };
                case "gravedigger": return new AbilityTrack
                {
                    Each = "+40% eruption damage, bigger eruption, longer tunnel, faster recharge",
                    AwakenName = "Shallow Graves", Awaken = "Digs a grave where you go under, too.",
                    MasterName = "Exhumation", Master = "Surfacing fully charges every grave nearby." };
                case "mascot": return new AbilityTrack
                {
                    Each = "+40% bonk damage, longer cartwheel, wider bonk, faster recharge",
                    AwakenName = "Pep Rally", Awaken = "Every bonk patches the costume (or keeps the creature out longer).",
                    MasterName = "Quick Change", Master = "Cartwheel through 3 enemies in costume and the creature bursts out; the costume comes back whole after." };
                default: return Fallback;
            }
        }

        /// <summary>
        /// Generic wording for heroes the switch does not know; it is built once when the class is
        /// first used.
        /// </summary>
        private static readonly AbilityTrack Fallback = new AbilityTrack
        {
            Each = "+40% ability power, further, faster recharge",
            AwakenName = "Awakened", Awaken = "The ability gets stronger.",
            MasterName = "Mastered", Master = "The ability gets much stronger." };

        /// <summary>The milestone's name (hero-flavored), or null on a plain level.</summary>
        public static string UnlockName(AbilityTrack t, int level)
        {
            // Any level other than 3, 4 or 5 (1, 2, 0 or above Max) returns null, which Describe
            // and Shout treat as a plain level with no milestone.
            if (level == MasterAt) return t.MasterName;
            if (level == ChargeAt) return ChargeName;
            if (level == AwakenAt) return t.AwakenName;
            return null;
        }

        /// <summary>
        /// Uses the same checks in the same order as UnlockName, so a milestone's name and text
        /// always come from the same level.
        /// </summary>
        public static string UnlockText(AbilityTrack t, int level)
        {
            if (level == MasterAt) return t.Master;
            if (level == ChargeAt) return ChargeText;
            if (level == AwakenAt) return t.Awaken;
            return null;
        }

        /// <summary>The card story for the level you're about to reach: each
        /// level on top of that, then the next unlock and what it brings.</summary>
        public static string Describe(AbilityTrack t, int next)
        {
            // next is the level about to be reached. With next = 3 the card shows Each plus the
            // gold AWAKEN line; with next = 2 there is no unlock, so the loop finds level 3 and
            // previews it in the muted color; with next above Max the loop never runs and only
            // Each is returned.
            string each = t.Each;
            string unlock = UnlockName(t, next);
            if (unlock != null)
                return each + "\n<color=#ffd75a><b>" + unlock.ToUpperInvariant() + ":</b> " + UnlockText(t, next) + "</color>";
            // Only the nearest later milestone is previewed, because the loop returns on the first
            // level that has an unlock name.
            for (int l = next + 1; l <= Max; l++)
            {
                string later = UnlockName(t, l);
                if (later != null) return each + "\n<color=#b49cd0>Lv " + l + ": " + later + ": " + UnlockText(t, l) + "</color>";
            }
            return each;
        }

        /// <summary>I..V, any other number as digits.</summary>
        public static string Roman(int n)
        {
            // Only 1 to 5 have numerals, matching Max; 0, negatives and 6 or more print as plain
            // digits, so 6 becomes "6".
            switch (n)
            {
                case 1: return "I"; case 2: return "II"; case 3: return "III";
                case 4: return "IV"; case 5: return "V"; default: return n.ToString();
            }
        }

        /// <summary>The firework label: the unlock name when the level has one,
        /// else the ability name and the level in roman numerals.</summary>
        public static string Shout(AbilityTrack t, int level, string abilityName)
        {
            // Level 4 with any track shouts "SECOND WIND!"; level 2 with abilityName "Tow" gives
            // "TOW II", and a null abilityName gives "ABILITY II".
            string unlock = UnlockName(t, level);
            return unlock != null ? unlock.ToUpperInvariant() + "!"
                                  : (abilityName ?? "ABILITY").ToUpperInvariant() + " " + Roman(level);
        }

        /// <summary>
        /// Each read builds a new Color value (1, 0.84, 0.35), so callers can change their copy
        /// without affecting the next read.
        /// </summary>
        public static Color Gold { get { return new Color(1f, 0.84f, 0.35f); } }
    }
}
