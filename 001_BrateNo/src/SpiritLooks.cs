using UnityEngine;

namespace BrateNo
{
  /// <summary>
  /// How each of the four Spirit charms looks, tier by tier: the callout names,
  /// the tier colours and the particle shapes.
  ///
  ///   Fire — flame jet up from the feet.
  ///   Zap  — scratch slashes around the carrier.
  ///   Holy — halo in the team colour.
  ///   Pom  — cheer callouts: G / SIS / RAH / RAZOR.
  /// </summary>
  public static class SpiritLooks
  {
    public static int Tier(int level) => FireRopeLooks.Tier(level);

    // The callouts, tier by tier. Tier 0 is blank.
    private static readonly string[] FireNames = { "", "FIRED UP!", "HOT STREAK!", "ON FIRE!",
      "BRING THE HEAT!", "HELLFIRE HALFTIME!" };
    private static readonly string[] ZapNames = { "", "MAKE SOME NOISE!", "PUMP IT UP!",
      "POWER PLAY!", "STADIUM BLACKOUT!", "OVERTIME OVERLOAD!" };
    private static readonly string[] HolyNames = { "", "SCHOOL SPIRIT!", "GO, FIGHT, WIN!",
      "SPIRIT SQUAD!", "HALL OF FAME!", "HAIL MARY!" };
    private static readonly string[] PomNames = { "", "GIMME A G!", "SIS BOOM BAH!",
      "RAH RAH RAZOR!", "TOP OF THE PYRAMID!", "CHAMPIONSHIP SQUAD!" };

    /// <summary>
    /// Tiers past the last entry reuse it and negative tiers get the blank tier 0, so out-of-range
    /// tiers never throw.
    /// </summary>
    private static string Pick(string[] row, int tier) =>
      row[Mathf.Clamp(tier, 0, row.Length - 1)];

    public static string FireName(int tier) => Pick(FireNames, tier);
    public static string ZapName(int tier) => Pick(ZapNames, tier);
    public static string HolyName(int tier) => Pick(HolyNames, tier);
    public static string PomName(int tier) => Pick(PomNames, tier);

    public static readonly Color TeamGold = new Color(1.0f, 0.82f, 0.2f);

    /// <summary>
    /// Tiers 0 to 2 share the shock colour; only tiers 3 and up get their own screen tint.
    /// </summary>
    private static readonly Color[] ScreenRow = {
      StatusTuning.ShockColor, StatusTuning.ShockColor, StatusTuning.ShockColor,
      new Color(0.65f, 0.88f, 1.0f), new Color(0.85f, 0.95f, 1.0f), new Color(0.82f, 0.74f, 1.0f),
    };
    private static readonly Color[] HaloRow = {
      TeamGold, TeamGold,
      new Color(1.0f, 0.86f, 0.35f), new Color(1.0f, 0.9f, 0.5f),
      new Color(1.0f, 0.94f, 0.7f), new Color(1.0f, 0.98f, 0.88f),
    };
    private static readonly Color[] FurnaceRow = {
      new Color(0.95f, 0.18f, 0.12f), new Color(0.95f, 0.18f, 0.12f),
      new Color(1.0f, 0.24f, 0.14f), new Color(1.0f, 0.3f, 0.16f),
      new Color(1.0f, 0.38f, 0.2f), new Color(1.0f, 0.5f, 0.28f),
    };

    public static Color Screen(int tier) => ScreenRow[Mathf.Clamp(tier, 0, ScreenRow.Length - 1)];
    public static Color Halo(int tier) => HaloRow[Mathf.Clamp(tier, 0, HaloRow.Length - 1)];
    public static Color Furnace(int tier) => FurnaceRow[Mathf.Clamp(tier, 0, FurnaceRow.Length - 1)];
    /// <summary>
    /// Even and odd streamers alternate; below tier 5 it is fur and gold, from tier 5 up gold and
    /// white.
    /// </summary>
    public static Color Streamer(int tier, int i) =>
      tier < 5 ? (i % 2 == 0 ? MascotKit.Fur : TeamGold) : (i % 2 == 0 ? TeamGold : Color.white);

    /// <summary>Tier-sized flame up to the given height: rings of puffs stacked from the
    /// feet (two to twelve), topped by a burst of sparks.</summary>
    public static void FlameJet(Vector3 foot, int level, float height)
    {
      if (level <= 0) return;
      var look = FireRopeLooks.For(level);
      int tier = Tier(level);
      // One ring per 0.28 units of height, kept between 2 and 12; a height of 1.4 gives 5 rings.
      int rings = Mathf.Clamp(Mathf.RoundToInt(height / 0.28f), 2, 12);
      for (int i = 0; i < rings; i++)
      {
        // t runs from 0 up to (rings-1)/rings and never reaches 1, so the spark burst at the full
        // height sits above the top ring.
        float t = i / (float)rings;
        // Rings alternate outer and core colour; puffs shrink as they rise but never below 0.12.
        // At tier 2 the bottom puff is 0.3 + 0.08 = 0.38.
        Fx.Burst(FxKind.Puff, foot + Vector3.up * (0.1f + height * t),
                 i % 2 == 0 ? look.Outer : look.Core, 2, 1f + 0.8f * t,
                 Mathf.Max(0.12f, 0.3f + 0.04f * tier - 0.14f * t), 0.3f, 0.05f);
      }
      Fx.Burst(FxKind.Spark, foot + Vector3.up * height, look.Crack,
               3 + tier, 4f, 0.07f, 0.35f, 0.1f);
    }

    /// <summary>The scratch: the two end points of a slash through c along dir, on the
    /// given side, and the small offset between neighbouring slashes.</summary>
    public static void Rake(Vector3 c, Vector3 dir, bool right,
                            out Vector3 a, out Vector3 b, out Vector3 gap)
    {
      // aside is not normalised, so the fixed distances below hold only for a horizontal unit dir.
      Vector3 aside = Vector3.Cross(Vector3.up, dir) * (right ? 1f : -1f);
      // a starts high on the chosen side and b ends low on the other side, further along dir.
      a = c + aside * 0.9f + Vector3.up * 0.85f + dir * 1.1f;
      b = c - aside * 0.75f - Vector3.up * 0.45f + dir * 1.55f;
      Vector3 gapDir = b - a;
      // The gap lies across the slash, so neighbouring slashes sit side by side.
      gapDir = Vector3.Cross(gapDir.normalized, dir);
      gap = gapDir.normalized * 0.2f;
    }

    // A line of sparks from a to b, thickest in the middle.
    public static void Streak(Vector3 a, Vector3 b, Color color, float size, int points = 11)
    {
      for (int k = 0; k < points; k++)
      {
        float t = k / (points - 1f);
        // Full size at the midpoint, half size at both ends.
        Fx.Burst(FxKind.Spark, Vector3.Lerp(a, b, t), color, 1, 0.5f,
                 size * (1f - 0.5f * Mathf.Abs(t * 2f - 1f)), 0.14f, 0.02f);
      }
    }

    // One mote on a circle around centre; a0 is the ring's starting angle.
    public static Vector3 OnRing(Vector3 centre, float radius, int i, int count, float a0) =>
      centre + Quaternion.Euler(0f, a0 + i * 360f / count, 0f) * Vector3.forward * radius;
  }
}
