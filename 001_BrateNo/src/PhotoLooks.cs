/*
 * Holds the look tables and small effect helpers for the photographer's camera modes. Each mode
 * has a name ladder and colour rows, indexed by a tier that Tier derives from a level. ConeLight
 * and ConeAt give the colour and the shape points of the camera cone. FilmCut plays the Reel hit
 * effect: rays, debris and sparks, plus a slice sound. That sound is rate-limited through the
 * shared lastSlice timestamp.
 */
using UnityEngine;

namespace BrateNo
{
    public static class PhotoLooks
    {
        // ---- ladder names ----
        private static readonly string[] HolyNames = {"", "SAY AMEN!", "HOLY EXPOSURE!", "SAINTS' PORTRAITS!", "HEAVENLY LIGHT!", "SAY HALLELUJAH!"};
        private static readonly string[] FireNames = {"", "HOT SHOT!", "FLASH FIRE!", "FILM BURN!", "BURNT NEGATIVES!", "HELL'S PAPARAZZI!"};
        private static readonly string[] ZapNames = {"", "STATIC SHOT!", "FLASHBULB!", "STRIKES TWICE!", "STROBE STORM!", "THUNDERFLASH!"};
        private static readonly Color[] IconRow =
        {PhotographerKit.Ghost, new Color(1f, .90f, .62f), new Color(1f, .92f, .68f), new Color(1f, .94f, .74f), new Color(1f, .96f, .82f), new Color(1f, .98f, .9f)};
        private static readonly Color[] NegativeRow =
        {PhotographerKit.Ghost, new Color(1f, .42f, .12f), new Color(1f, .50f, .14f), new Color(1f, .66f, .28f), new Color(1f, .84f, .55f), new Color(.72f, .86f, 1f)};
        private static readonly Color[] StormRow =
        {PhotographerKit.Ghost, new Color(.42f, .66f, 1f), new Color(.48f, .72f, 1f), new Color(.6f, .82f, 1f), new Color(.8f, .92f, 1f), new Color(.86f, .78f, 1f)};
        private static readonly Color[] ArcRow =
        {StatusTuning.ShockColor, StatusTuning.ShockColor, StatusTuning.ShockColor, new Color(.65f, .88f, 1f), new Color(.86f, .95f, 1f), new Color(.88f, .76f, 1f)};

        /// <summary>
        /// Clamps the tier into the row's bounds, so out-of-range tiers never throw. On a six-entry
        /// row, tier 9 reads index 5 and tier -2 reads index 0.
        /// </summary>
        private static T Pick<T>(T[] row, int tier) => row[Mathf.Clamp(tier, 0, row.Length - 1)];

        public static string HolyName(int tier) => Pick(HolyNames, tier);
        public static Color Icon(int tier) => Pick(IconRow, tier);
        public static Color Halo(int tier) => KitchenLooks.Halo(tier);
        public static readonly Color HolyLight = new Color(1f, .9f, .62f);

        /// <summary>
        /// Every per-level lookup in this class, FilmCut included, goes through this shared
        /// mapping, so changing it shifts all the ladders together.
        /// </summary>
        public static int Tier(int level) => FireRopeLooks.Tier(level);
        public static string FireName(int tier) => Pick(FireNames, tier);
        public static string ZapName(int tier) => Pick(ZapNames, tier);
        public static Color Negative(int tier) => Pick(NegativeRow, tier);
        public static Color Storm(int tier) => Pick(StormRow, tier);
        /// <summary>
        /// The first three ArcRow entries are the same colour, so tiers 0 to 2 look identical here.
        /// </summary>
        public static Color Arc(int tier) => Pick(ArcRow, tier);
        public static readonly Color FireLight = new Color(1f, .7f, .4f);
        public static readonly Color ZapLight = new Color(.62f, .8f, 1f);
        public static readonly Color Char = new Color(.12f, .08f, .06f);
        public static readonly Color Ash = new Color(.3f, .28f, .27f, .6f);

        // The cone colours, one per mode.
        private static readonly Color ConeWhite = new Color(1f, 1f, 1f, 0.35f);
        private static readonly Color ConeFire = new Color(1f, 0.78f, 0.50f, 0.38f);
        private static readonly Color ConeZap = new Color(0.75f, 0.88f, 1f, 0.38f);
        private static readonly Color ConeHoly = new Color(1f, 0.95f, 0.78f, 0.4f);
        private static readonly Color ConeReel = new Color(1f, 0.9f, 0.72f, 0.35f);
        // The most potent lit channel picks the colour, in one order (Fire > Zap >
        // Holy > Reel).
        public static Color ConeLight(in PhotoLook l)
        {
            if (l.Fire > 0) return ConeFire;
            if (l.Zap > 0) return ConeZap;
            if (l.Holy > 0) return ConeHoly;
            return l.Reel > 0 ? ConeReel : ConeWhite;
        }
        /// <summary>
        /// Returns null when there is no player or when the player's kit is not a PhotographerKit.
        /// </summary>
        public static SayCheeseWeapon Camera => Player.Instance != null ? (Player.Instance.Kit as PhotographerKit)?.Camera : null;

        /// <summary>A cone point at depth d, lens height easing to near the ground over its reach.</summary>
        public static Vector3 ConeAt(Vector3 lens, Vector3 from, Vector3 dir, float angle, float d, float range)
        {
            // Rotates dir about the vertical axis by angle degrees and pushes it out to depth d.
            var at = from + Quaternion.Euler(0f, angle, 0f) * dir * d;
            // The height eases over the first 35% of range, never less than 0.5. With range 10 the
            // easing distance is 3.5: at d 1.75 the height is halfway between lens.y and from.y -
            // 0.2, and from d 3.5 on it stays at from.y - 0.2.
            at.y = Mathf.Lerp(lens.y, from.y - 0.2f, Mathf.Clamp01(d / Mathf.Max(0.5f, range * 0.35f)));
            return at;
        }

        // ---- the Reel ----
        private static readonly string[] ReelNames = {"", "ROLLING!", "ACTION!", "STOP MOTION!", "MONTAGE!", "DIRECTOR'S CUT!"};
        private static readonly Color[] SepiaRow =
        {PhotographerKit.Ghost, new Color(.86f, .74f, .56f), new Color(.90f, .76f, .54f), new Color(.94f, .78f, .50f), new Color(.98f, .81f, .48f), new Color(1f, .87f, .55f)};
        /// <summary>
        /// Time of the last slice sound, read by FilmCut's rate limit.
        /// </summary>
        private static float lastSlice;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetReelStatics() { lastSlice = -1f; }

        public static string ReelName(int tier) => Pick(ReelNames, tier);
        public static Color Sepia(int tier) => Pick(SepiaRow, tier);
        public static readonly Color ReelLight = new Color(1f, .84f, .58f);
        public static readonly Color FilmAmber = new Color(.55f, .36f, .14f);
        public static readonly Color FilmDark = new Color(.1f, .1f, .11f);
        public static readonly Color Gilt = new Color(1f, .78f, .32f);
        public static readonly Color FilmGlow = new Color(.82f, .54f, .21f);
        private static readonly Color CutColor = new Color(1f, .9f, .7f, .95f);

        // The hit effect: angled cut rays, film debris and sparks, and a rate-limited slice sound.
        public static void FilmCut(Vector3 at, Vector3 along, int level)
        {
            // A zero or negative level plays nothing at all, sound included.
            if (level <= 0) return;
            int tier = Tier(level);
            along.y = 0f;
            // A vertical or zero direction would normalise badly after flattening, so it falls
            // back to world forward.
            if (along.sqrMagnitude < 1e-4f) along = Vector3.forward;
            along.Normalize();
            // The flattened direction turned a quarter turn in the horizontal plane; the cut rays
            // lean between this and straight up.
            var across = new Vector3(-along.z, 0f, along.x);
            // Integer division makes the seam count step every two tiers: tiers 1 and 2 give 1
            // seam, 3 and 4 give 2, and 5 gives 3.
            int seams = 1 + (tier - 1) / 2;
            float span = 0.8f + 0.1f * tier;
            using (AttackFx.Begin())
            {
                for (int i = 0; i < seams; i++)
                {
                    // Each seam offset, tilted, angled.
                    float ang = (40f + (i - (seams - 1) * 0.5f) * 55f + Random.Range(-10f, 10f)) * Mathf.Deg2Rad;
                    var d = across * Mathf.Cos(ang) + Vector3.up * Mathf.Sin(ang);
                    // Each later seam is lifted 0.2 and nudged 0.06 further along the cut, so
                    // parallel rays do not overlap exactly.
                    var mid = at + Vector3.up * 0.2f + along * (0.06f * i);
                    FlashRay.Play(mid - d * span * 0.5f, mid + d * span * 0.5f, 0.07f + 0.012f * tier, CutColor, 0.16f, true);
                }
                Fx.Burst(FxKind.Debris, at + Vector3.up * 0.3f, FilmDark, 2 + tier / 2, 3f, 0.06f, 0.5f, 0.1f);
                Fx.Burst(FxKind.Debris, at + Vector3.up * 0.3f, FilmAmber, 2 + tier / 2, 3f, 0.05f, 0.5f, 0.1f);
                Fx.Burst(FxKind.Spark, at, Sepia(tier), 3 + tier, 3.5f, 0.07f, 0.2f, 0.15f);
            }
            // Skips the sound when another slice played less than 0.07 s ago. Calls at 1.00 and
            // 1.05 give one sound; a third call at 1.08 plays again.
            if (Time.time >= lastSlice && Time.time < lastSlice + 0.07f) return;
            lastSlice = Time.time;
            Sfx.Play(SfxId.Slice, 0.12f + 0.02f * tier, Random.Range(1.2f, 1.4f), 0.06f);
        }
    }
}
