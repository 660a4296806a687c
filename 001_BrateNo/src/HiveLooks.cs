/*
 * Turns a hive upgrade level into a tier and maps it to a banner name, a tint, a wasp variant and
 * particle and sound bursts. Tier comes from FireRopeLooks.Tier. Every table lookup clamps the
 * tier into its array, so tiers past the end reuse the last entry and negative tiers reuse the
 * first. The effect methods combine RopeFire, Fx and Sfx calls scaled by tier or level; the three
 * fire effects do nothing for level ≤ 0.
 */
using UnityEngine;

namespace BrateNo;

public static class HiveLooks
{
	/// <summary>
	/// Indexed by tier; entry 0 is an empty string, so tier 0 or below yields no name.
	/// </summary>
	private static readonly string[] FireNames = new string[6] { "", "SMOKIN' BEES!", "FIRE SWARM!", "BLAZING HIVE!", "INFERNO HIVE!", "HELLFIRE HIVE!" };

	private static readonly string[] ZapNames = new string[6] { "", "STATIC BEES!", "THUNDER BEES!", "STORM HIVE!", "HIGH VOLTAGE HIVE!", "TEMPEST QUEEN!" };

	private static readonly string[] HolyNames = new string[6] { "", "BLESSED BEES!", "HOLY HONEY!", "HALLOWED HIVE!", "HEAVEN'S HIVE!", "SERAPH SWARM!" };

	private static readonly string[] WaspNames = new string[6] { "", "YELLOWJACKETS!", "STINGING RING!", "HORNETS!", "HORNET STORM!", "MURDER HORNETS!" };

	private static readonly Color[] ArcRow = new Color[6]
	{
		StatusTuning.ShockColor,
		StatusTuning.ShockColor,
		StatusTuning.ShockColor,
		new Color(0.65f, 0.88f, 1f),
		new Color(0.85f, 0.95f, 1f),
		new Color(0.82f, 0.74f, 1f)
	};

	private static readonly Color[] HolyRow = new Color[6]
	{
		BeekeeperKit.Honey,
		new Color(1f, 0.85f, 0.4f),
		new Color(1f, 0.88f, 0.5f),
		new Color(1f, 0.92f, 0.62f),
		new Color(1f, 0.96f, 0.8f),
		new Color(1f, 1f, 0.92f)
	};

	public static readonly Color Venom = new Color(0.82f, 1f, 0.3f);

	public static int Tier(int level)
	{
		return FireRopeLooks.Tier(level);
	}

	public static string FireName(int tier)
	{
		return Pick(FireNames, tier);
	}

	public static string ZapName(int tier)
	{
		return Pick(ZapNames, tier);
	}

	public static string HolyName(int tier)
	{
		return Pick(HolyNames, tier);
	}

	public static string WaspName(int tier)
	{
		return Pick(WaspNames, tier);
	}

	/// <summary>
	/// Clamps before indexing: tier 9 reads entry 5 and tier -1 reads entry 0.
	/// </summary>
	private static string Pick(string[] row, int tier)
	{
		return row[Mathf.Clamp(tier, 0, row.Length - 1)];
	}

	public static Color Arc(int tier)
	{
		return ArcRow[Mathf.Clamp(tier, 0, ArcRow.Length - 1)];
	}

	public static Color Holy(int tier)
	{
		return HolyRow[Mathf.Clamp(tier, 0, HolyRow.Length - 1)];
	}

	/// <summary>
	/// Tiers below 3, negatives included, give Yellowjacket, 3 and 4 give Hornet, and 5 or more
	/// give Giant.
	/// </summary>
	public static BeeVoxels.Wasp WaspOf(int tier)
	{
		if (tier < 5)
		{
			if (tier < 3)
			{
				return BeeVoxels.Wasp.Yellowjacket;
			}
			return BeeVoxels.Wasp.Hornet;
		}
		return BeeVoxels.Wasp.Giant;
	}

	/// <summary>
	/// Counts and sizes grow with tier; at t = 3 it emits 19 sparks and 5 puffs. Camera shake
	/// starts only at tier 3, with 0.03 per tier above 2.
	/// </summary>
	public static void EmberBurst(Vector3 at, int level)
	{
		if (level > 0)
		{
			int t = Tier(level);
			FireRopeLook look = FireRopeLooks.For(level);
			RopeFire.Burst(at, level, 1.3f + 0.15f * t);
			RopeFire.Ring(at + Vector3.down * 0.3f, level, 0.9f + 0.2f * t);
			Fx.Burst(FxKind.Spark, at, look.Crack, 10 + 3 * t, 5f, 0.1f, 0.4f, 0.2f);
			Fx.Burst(FxKind.Puff, at + Vector3.up * 0.5f, look.SmokeColor, 2 + t, 0.8f, 0.4f, 0.9f, 0.2f);
			Sfx.Play(SfxId.FireballBoom, 0.16f + 0.04f * t, UnityEngine.Random.Range(1.25f, 1.5f), 0.06f);
			if (t >= 3)
			{
				ThirdPersonCamera.Shake(0.03f * (t - 2));
			}
		}
	}

	public static void LastStingBurst(Vector3 at, int level, float radius)
	{
		if (level > 0)
		{
			RopeFire.Burst(at, level, 1f);
			RopeFire.Ring(at + Vector3.down * 0.2f, level, radius);
			Sfx.Play(SfxId.FireballBoom, 0.1f, UnityEngine.Random.Range(1.5f, 1.8f), 0.06f);
		}
	}

	public static void Phoenix(Vector3 hive, int level)
	{
		if (level > 0)
		{
			FireRopeLook look = FireRopeLooks.For(level);
			RopeFire.Burst(hive, level, 0.9f);
			for (int side = -1; side <= 1; side += 2)
			{
				for (int i = 1; i <= 4; i++)
				{
					Fx.Burst(FxKind.Puff, hive + new Vector3(side * 0.12f * i, 0.05f * i, 0f), ((i % 2 == 0) ? look.Core : look.Outer), 1, 0.6f, 0.16f - 0.02f * i, 0.3f, 0.02f);
				}
			}
		}
	}

	/// <summary>
	/// Four sparks step from the blade to a point 0.3 above the enemy, and only the last is venom
	/// colored. The slice sound plays on about 35% of calls.
	/// </summary>
	public static void WaspSting(Vector3 blade, Vector3 enemy, int tier)
	{
		Vector3 impact = enemy + Vector3.up * 0.3f;
		int segments = 4;
		for (int i = 1; i <= segments; i++)
		{
			Vector3 p = Vector3.Lerp(blade, impact, (float)i / segments);
			Fx.Burst(FxKind.Spark, p, (i == segments) ? Venom : BeekeeperKit.Honey, 1, 0.4f, 0.06f + 0.01f * tier, 0.15f, 0f);
		}
		Fx.Burst(FxKind.Debris, impact, Venom, 2 + tier, 2.5f, 0.05f + 0.01f * tier, 0.5f, 0.1f);
		if (UnityEngine.Random.value < 0.35f)
		{
			Sfx.Play(SfxId.Slice, 0.1f, UnityEngine.Random.Range(1.6f, 1.9f), 0.06f);
		}
	}

	/// <summary>
	/// Places about one spark per 0.6 units of distance, with n clamped to 2..14. The loop runs i =
	/// 0..n, so a distance of 3 gives n = 5 and six sparks.
	/// </summary>
	public static void Homeward(Vector3 from, Vector3 hive, int tier)
	{
		Color color = Holy(tier);
		int n = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(from, hive) / 0.6f), 2, 14);
		for (int i = 0; i <= n; i++)
		{
			Fx.Burst(FxKind.Spark, Vector3.Lerp(from, hive, (float)i / n), color, 1, 0.3f, 0.07f, 0.25f + 0.02f * i, 0.02f);
		}
	}
}
