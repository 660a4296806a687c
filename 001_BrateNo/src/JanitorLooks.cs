using UnityEngine;

namespace BrateNo
{
    // Weapon looks, decided in ONE place: the lead binds to the highest contributor, ties resolve
    // STEAM → ZAP → HOLY → SQUEEGEE, and every weapon reads its colours from here.
    // Every call is just a colour, material, name or shared accessor — no damage, field or spawn code.
    public static class JanitorLooks
    {
        public enum Look : byte { None, Steam, Zap, Holy, Squeegee }

        const int BoilGlowTier = 3;
        const int LiveGlowTier = 2;

        // Display names per look and tier.
        static readonly string[] SteamNames = { "", "KETTLE'S ON!", "SCALDING!", "FULL STEAM!", "PRESSURE CRITICAL!", "BOILER BLOWOUT!" };
        static readonly string[] ZapNames   = { "", "FLOOR'S LIVE!", "MIND THE PUDDLE!", "HIGH VOLTAGE!", "FUSE BOX!", "TOTAL BLACKOUT!" };
        static readonly string[] HolyNames  = { "", "BLESS THIS MESS!", "HOLY WATER!", "SQUEAKY CLEAN SOULS!", "SANCTIFIED!", "NEXT TO GODLINESS!" };
        static readonly string[] SqueegeeNames = { "", "STREAK-FREE!", "ROOSTER TAILS!", "MAKING WAVES!", "SURF'S UP!", "TIDAL CLEAN!" };

        /// <summary>
        /// Tiers come from FireRopeLooks, so these looks share that tier scale.
        /// </summary>
        public static int Tier(int level) => FireRopeLooks.Tier(level);   // shared tier collapse
        public static string Name(Look look, int tier) => look switch
        {
            Look.Steam    => SteamNames[Mathf.Clamp(tier, 0, SteamNames.Length - 1)],
            Look.Zap      => ZapNames[Mathf.Clamp(tier, 0, ZapNames.Length - 1)],
            Look.Holy     => HolyNames[Mathf.Clamp(tier, 0, HolyNames.Length - 1)],
            Look.Squeegee => SqueegeeNames[Mathf.Clamp(tier, 0, SqueegeeNames.Length - 1)],
            _ => "",
        };

        // Steam plume tint per tier.
        static readonly Color[] SteamRow = {
            new Color(0.90f, 0.92f, 0.96f, 0.45f), new Color(0.90f, 0.92f, 0.96f, 0.45f),
            new Color(0.92f, 0.94f, 0.98f, 0.55f), new Color(0.95f, 0.96f, 1.00f, 0.62f),
            new Color(0.97f, 0.97f, 1.00f, 0.70f), new Color(0.86f, 0.93f, 1.00f, 0.75f), };
        public static Color Steam(int tier) => SteamRow[Mathf.Clamp(tier, 0, SteamRow.Length - 1)];

        // Scald aura tint per tier.
        static readonly Color[] ScaldRow = {
            NightJanitorKit.Water,
            new Color(1.00f, 0.60f, 0.25f), new Color(1.00f, 0.66f, 0.30f), new Color(1.00f, 0.76f, 0.42f),
            new Color(1.00f, 0.86f, 0.60f), new Color(0.70f, 0.88f, 1.00f), };          // T0 water → T5 blue-white sear
        public static Color Scald(int tier) => ScaldRow[Mathf.Clamp(tier, 0, ScaldRow.Length - 1)];

        // Fire heat tint per tier.
        static readonly Color[] HeatRow = {       // the top tier is a blue sear
            new Color(1.00f, 0.40f, 0.08f), new Color(1.00f, 0.40f, 0.08f), new Color(1.00f, 0.48f, 0.12f),
            new Color(1.00f, 0.60f, 0.20f), new Color(1.00f, 0.75f, 0.38f), new Color(0.55f, 0.80f, 1.00f), };
        public static Color Heat(int tier) => Pick(HeatRow, tier);

        // Electric arc tint per tier.
        static readonly Color[] ArcRow = {
            NightJanitorKit.Spark, NightJanitorKit.Spark,
            new Color(0.72f, 0.94f, 1.00f), new Color(0.85f, 0.97f, 1.00f),
            new Color(0.95f, 0.98f, 1.00f), new Color(0.82f, 0.70f, 1.00f), }; // top tier white-violet charge

        public static Color Arc(int tier) => ArcRow[Mathf.Clamp(tier, 0, ArcRow.Length - 1)];

        // Holy light per tier.
        static readonly Color[] HolyRow = {
            new Color(0.62f, 0.86f, 1.00f), new Color(0.62f, 0.86f, 1.00f), new Color(0.70f, 0.90f, 1.00f),
            new Color(0.78f, 0.93f, 1.00f), new Color(0.88f, 0.96f, 1.00f), new Color(0.96f, 0.98f, 1.00f), };
        public static Color Holy(int tier) => HolyRow[Mathf.Clamp(tier, 0, HolyRow.Length - 1)];

        // Boiling puddle disc: plain below T3, glowing from T3.
        static readonly Color[] BoilRow = {
            NightJanitorKit.Water,
            new Color(0.66f, 0.82f, 0.96f), new Color(0.74f, 0.86f, 0.96f), new Color(0.58f, 0.50f, 0.42f),
            new Color(0.66f, 0.48f, 0.32f), new Color(0.45f, 0.60f, 0.75f), };            // water → foam → rust → ion
        /// <summary>
        /// Tiers below 3 get a plain material; from 3 up the same colour comes as glow.
        /// </summary>
        public static Material BoilDisc(int tier) => tier < BoilGlowTier ? Prims.Mat(Pick(BoilRow, tier)) : Prims.GlowMat(Pick(BoilRow, tier));

        // Live-water disc; glows from T2.
        static readonly Color[] LiveRow = {
            NightJanitorKit.Water, NightJanitorKit.Water, new Color(0.25f, 0.42f, 0.55f),
            new Color(0.28f, 0.48f, 0.62f), new Color(0.32f, 0.55f, 0.68f), new Color(0.38f, 0.32f, 0.62f), };
        /// <summary>
        /// Same pattern as BoilDisc, with the glow starting at tier 2.
        /// </summary>
        public static Material LiveDisc(int tier) => tier < LiveGlowTier ? Prims.Mat(Pick(LiveRow, tier)) : Prims.GlowMat(Pick(LiveRow, tier));

        // The summon font: bright only while covered (glow), a plain holy puddle otherwise.
        public static readonly Color HolyPuddle = new Color(0.70f, 0.86f, 0.98f);
        static readonly Color[] FontRow = {
            NightJanitorKit.Water, new Color(0.38f, 0.55f, 0.70f), new Color(0.42f, 0.60f, 0.74f),
            new Color(0.48f, 0.65f, 0.78f), new Color(0.54f, 0.70f, 0.82f), new Color(0.62f, 0.76f, 0.86f), }; // steep light column
        /// <summary>
        /// Uncovered, the disc ignores tier and always uses HolyPuddle.
        /// </summary>
        public static Material FontDisc(int tier, bool covered) =>
            covered ? Prims.GlowMat(Pick(FontRow, tier)) : Prims.Mat(HolyPuddle);

        /// <summary>
        /// Clamping means any int tier is safe: negatives map to the first entry and large tiers to
        /// the last.
        /// </summary>
        static Color Pick(Color[] row, int tier) => row[Mathf.Clamp(tier, 0, row.Length - 1)];

        // The lead look: the highest contributor wins; ties go to the earlier of steam, zap, holy, squeegee.
        public static Look Lead(int steam, int zap, int holy, int squeegee, out int tier)
        {
            Look lead = Look.None;
            tier = 0;
            // The strict > means a later look needs a higher tier to take over, so ties stay with
            // the earlier one. If all inputs are 0 or less, the result is None with tier 0.
            if (steam > tier) { lead = Look.Steam; tier = steam; }
            if (zap > tier) { lead = Look.Zap; tier = zap; }
            if (holy > tier) { lead = Look.Holy; tier = holy; }
            if (squeegee > tier) { lead = Look.Squeegee; tier = squeegee; }
            return lead;
        }

        // The lead's colour at a tier; looks without a row of their own use the spray colour.
        public static Color Tone(Look look, int tier) => look switch
        {
            Look.Steam => Steam(tier),
            Look.Zap   => Arc(tier),
            Look.Holy  => Holy(tier),
            _ => Spray,
        };

        // Shared weapons on the fusion host, or null when there is none.
        public static AuraWeapon Aura => FusionHost.Instance != null ? FusionHost.Instance.Aura : null;
        public static OrbitWeapon Blades => FusionHost.Instance != null ? FusionHost.Instance.Blades : null;

        // Turns a direction about the vertical axis.
        public static Vector3 Around(Vector3 dir, float degrees) => Quaternion.Euler(0f, degrees, 0f) * dir;

        // Shared spray palette: near-white foam, blue spray and a soft rainbow band.
        public static readonly Color Foam = new Color(0.94f, 0.98f, 1.00f, 0.85f);
        public static readonly Color Spray = new Color(0.60f, 0.84f, 1.00f, 0.90f);
        public static readonly Color[] Rainbow = {
            new Color(1.00f, 0.45f, 0.45f, 0.35f), new Color(1.00f, 0.75f, 0.35f, 0.35f),
            new Color(1.00f, 1.00f, 0.45f, 0.35f), new Color(0.50f, 1.00f, 0.50f, 0.35f),
            new Color(0.45f, 0.70f, 1.00f, 0.35f), new Color(0.75f, 0.50f, 1.00f, 0.35f),
        };
    }
}
