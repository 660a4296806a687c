/*
 * Lookup tables of shout names, colors and piece counts for the kitchen weapons, plus accessors
 * for the live aura and orbit weapons and a spark-line helper. Every table read clamps its index,
 * so a negative tier reads entry 0 and a tier past the end reuses the last entry. The level-based
 * color getters go through Pick, which first converts a level to a tier with Tier and then clamps.
 * The name getters and Halo, Cut and Arc take a tier directly. BlazeLevel reads the player's
 * MagicBoltWeapon level and falls back to DefaultBlaze.
 */
using UnityEngine;

namespace BrateNo
{
    // Per-tier names and colors for the kitchen kit's weapons.
    public static class KitchenLooks
    {
        // ---- Onion aura ------------------------------------------------

        public const int DiceTier = 3;
        public const int DefaultBlaze = 3;
        /// <summary>The top tier (Tier maps levels 8 and up to 5).</summary>
        public const int MaxLevel = 5;

        /// <summary>
        /// Also fills the first two Halo slots, so tiers 0 and 1 share this color.
        /// </summary>
        public static readonly Color CafeteriaGold = new Color(1f, 0.86f, 0.55f);

        /// <summary>
        /// Index 0 is the tier-0 slot; HolyName clamps, so a tier of 9 reads index 5.
        /// </summary>
        private static readonly string[] HolyNames = { "", "SAY GRACE!", "BLESSED GRAVY!", "HOLY GUACAMOLE!", "ANGEL FOOD!", "DIVINE SECONDS!" };
        private static readonly Color[] HaloRow =
        {
            CafeteriaGold, CafeteriaGold,
            new Color(1f, 0.82f, 0.45f),      // L3
            new Color(1f, 0.88f, 0.55f),      // L4
            new Color(1f, 0.93f, 0.72f),      // L5
            new Color(1f, 0.97f, 0.88f),      // L6
        };
        private static readonly Color[] GravyRow =
        {
            LunchLadyKit.Slop,
            new Color(0.74f, 0.72f, 0.38f),
            new Color(0.82f, 0.74f, 0.40f),
            new Color(0.90f, 0.78f, 0.45f),
            new Color(0.95f, 0.84f, 0.55f),
            new Color(1f, 0.90f, 0.68f),
        };

        /// <summary>
        /// Clamping makes tier -1 read index 0 and tier 7 read the last entry; Gravy instead takes
        /// a level and converts it through Pick.
        /// </summary>
        public static string HolyName(int tier) => HolyNames[Mathf.Clamp(tier, 0, HolyNames.Length - 1)];
        public static Color Halo(int tier) => HaloRow[Mathf.Clamp(tier, 0, HaloRow.Length - 1)];
        public static Color Gravy(int level) => Pick(GravyRow, level);

        /// <summary>
        /// Null whenever no FusionHost instance exists, so callers must null-check the result.
        /// </summary>
        public static AuraWeapon Aura =>
            FusionHost.Instance != null ? FusionHost.Instance.Aura : null;

        // ---- Cleaver P --------------------------------------------------

        private static readonly string[] CarveNames = { "", "ORDER UP!", "SLICED!", "DICED!", "JULIENNE!", "CHEF'S SPECIAL!" };
        /// <summary>
        /// Pieces(3) returns 6; tiers 4 and up all return 8, because the last two entries match and
        /// higher tiers clamp to index 5.
        /// </summary>
        private static readonly int[] CarvePieces = { 0, 2, 4, 6, 8, 8 };
        /// <summary>
        /// Cut tiers 0 and 1 share the first color.
        /// </summary>
        private static readonly Color[] CutRow =
        {
            new Color(0.92f, 0.94f, 1f), new Color(0.92f, 0.94f, 1f),
            new Color(0.92f, 0.96f, 1f),      // L3
            new Color(0.96f, 0.98f, 1f),      // L4
            new Color(1f, 0.95f, 0.85f),      // L5
            new Color(1f, 0.84f, 0.42f),      // L6
        };

        public static string CarveName(int tier) => CarveNames[Mathf.Clamp(tier, 0, CarveNames.Length - 1)];
        public static int Pieces(int tier) => CarvePieces[Mathf.Clamp(tier, 0, CarvePieces.Length - 1)];
        public static Color Cut(int tier) => CutRow[Mathf.Clamp(tier, 0, CutRow.Length - 1)];

        /// <summary>
        /// Null when no FusionHost instance exists, like Aura.
        /// </summary>
        public static OrbitWeapon Blades =>
            FusionHost.Instance != null ? FusionHost.Instance.Blades : null;

        // The slash: seven sparks along the cut, shrinking toward the ends.
        public static void Slash(Vector3 mid, Vector3 dir, float half, Color color, float size)
        {
            // With t = i/6 running 0 to 1, 2t-1 runs -1 to 1, so spark 0 sits at mid - dir*half
            // and spark 6 at mid + dir*half; the spread equals half only when dir is unit length.
            // The size factor 1 - 0.55*|2t-1| gives the centre spark (i = 3) full size and both
            // end sparks 0.45 of it.
            for (int i = 0; i < 7; i++)
            {
                float t = i / 6f;
                Fx.Burst(FxKind.Spark, mid + dir * (half * (t * 2f - 1f)), color, 1,
                    0.5f, size * (1f - 0.55f * Mathf.Abs(t * 2f - 1f)), 0.13f);
            }
        }

        // ---- Blaze -----------------------------------------------------

        public static int Tier(int level) => FireRopeLooks.Tier(level);

        /// <summary>
        /// Fire and zap names use the same clamped tier index as the other name tables.
        /// </summary>
        private static readonly string[] FireNames = { "", "GREASE FIRE!", "FLAMING SLOP!", "FIVE ALARM CHILI!", "INFERNO SPECIAL!", "HELL'S KITCHEN!" };
        private static readonly string[] ZapNames  = { "", "FORK IN THE MICROWAVE!", "IRRADIATED!", "HIGH VOLTAGE!", "OVERLOAD!", "MELTDOWN!" };

        /// <summary>
        /// This row and the next three are read by level through Pick, so each entry is the color
        /// for one tier after conversion.
        /// </summary>
        private static readonly Color[] MoltenRow =
        {
            LunchLadyKit.Slop,
            new Color(1f, 0.42f, 0.08f),      // L3 flame
            new Color(1f, 0.50f, 0.10f),      // L4
            new Color(1f, 0.66f, 0.20f),      // L5
            new Color(1f, 0.80f, 0.42f),      // L6 chili
            new Color(0.75f, 0.88f, 1f),      // L7 freeze ember
        };
        private static readonly Color[] GreaseRow =
        {
            LunchLadyKit.Slop,
            new Color(0.42f, 0.20f, 0.06f),   // L3 embers
            new Color(0.52f, 0.22f, 0.05f),   // L4
            new Color(0.65f, 0.28f, 0.06f),   // L5
            new Color(0.75f, 0.30f, 0.05f),   // L6 chili
            new Color(0.45f, 0.35f, 0.65f),   // L7 freeze
        };
        private static readonly Color[] NeonRow =
        {
            LunchLadyKit.Slop,
            new Color(0.55f, 0.95f, 0.25f),   // L3 toxic green
            new Color(0.50f, 1f, 0.30f),      // L4
            new Color(0.55f, 1f, 0.55f),      // L5
            new Color(0.65f, 1f, 0.80f),      // L6 aqua
            new Color(0.85f, 1f, 1f),         // L7 invert
        };
        private static readonly Color[] BrothRow =
        {
            LunchLadyKit.Slop,
            new Color(0.35f, 0.60f, 0.15f),   // L3 thick stock
            new Color(0.35f, 0.68f, 0.18f),   // L4
            new Color(0.35f, 0.72f, 0.30f),   // L5
            new Color(0.38f, 0.75f, 0.45f),   // L6
            new Color(0.50f, 0.78f, 0.70f),   // L7
        };
        /// <summary>
        /// Read by tier directly, not through Pick; tiers 0 to 2 all get the shock color.
        /// </summary>
        private static readonly Color[] ArcRow =
        {
            StatusTuning.ShockColor,
            StatusTuning.ShockColor,
            StatusTuning.ShockColor,
            new Color(0.65f, 0.88f, 1f),      // L3 ion
            new Color(0.85f, 0.95f, 1f),      // L4
            new Color(0.7f, 1f, 0.55f),       // L5 chili green
        };

        public static string FireName(int tier) => FireNames[Mathf.Clamp(tier, 0, FireNames.Length - 1)];
        public static string ZapName(int tier) => ZapNames[Mathf.Clamp(tier, 0, ZapNames.Length - 1)];
        public static Color Molten(int level) => Pick(MoltenRow, level);
        public static Color Grease(int level) => Pick(GreaseRow, level);
        public static Color Neon(int level) => Pick(NeonRow, level);
        public static Color Broth(int level) => Pick(BrothRow, level);
        public static Color Arc(int tier) => ArcRow[Mathf.Clamp(tier, 0, ArcRow.Length - 1)];

        /// <summary>
        /// Converts the level with Tier, then clamps to the row, so a tier beyond the row's end
        /// gets its last color.
        /// </summary>
        private static Color Pick(Color[] row, int level) =>
            row[Mathf.Clamp(Tier(level), 0, row.Length - 1)];

        // Without a MagicBolt the level falls back to DefaultBlaze.
        public static int BlazeLevel()
        {
            // A missing player or a missing weapon inventory both end in null here and the default
            // below.
            var inv = Player.Instance != null ? Player.Instance.Weapons : null;
            var blaze = inv != null ? inv.Get(typeof(MagicBoltWeapon)) : null;
            // A missing weapon reads as level DefaultBlaze rather than 0.
            if (blaze == null) return DefaultBlaze;
            return blaze.Level;
        }
    }
}
