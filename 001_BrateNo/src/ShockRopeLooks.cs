/*
 * Maps a rope level to one of eight fixed ShockRopeLook presets, and forwards tier lookups to
 * FireRopeLooks so both rope kinds share one tiering. For clamps the level into the table, so
 * zero, negative and oversized levels still return a preset. Four palettes (blue, ice, tesla,
 * storm) each supply an Arc, ArcHot, Core and Glow colour, and the first three are each shared by
 * two adjacent levels. Down the table the values mostly climb: more arcs, higher duty, wider arcs,
 * larger coronas and more sparks, while the pulse gap shrinks.
 */
using UnityEngine;

namespace BrateNo
{
	public static class ShockRopeLooks
	{
		/// <summary>
		/// Subtracting one after clamping to 1…8 gives an index from 0 to 7. Level 0 returns the
		/// first preset and level 12 the last.
		/// </summary>
		public static ShockRopeLook For(int level) { return Looks[Mathf.Clamp(level, 1, Looks.Length) - 1]; }

		/// <summary>
		/// The tier comes straight from FireRopeLooks.Tier, so shock and fire ropes change tier at
		/// the same levels.
		/// </summary>
		public static int Tier(int level) { return FireRopeLooks.Tier(level); }

		/// <summary>
		/// Each palette has a translucent Arc, with an alpha of 0.6 to 0.7, and brighter colours
		/// for ArcHot, Core and Glow.
		/// </summary>
		private static readonly Color Blue = new Color(0.45f, 0.75f, 1.000f, 0.600f);
		private static readonly Color BlueHot = new Color(0.86f, 0.95f, 1.000f, 1.000f);
		private static readonly Color BlueCore = new Color(0.600f, 0.850f, 1.000f, 0.900f);
		private static readonly Color BlueGlow = new Color(0.300f, 0.55f, 1.000f, 1.000f);
		private static readonly Color Ice = new Color(0.600f, 0.88f, 1.000f, 0.650f);
		private static readonly Color IceHot = new Color(0.950f, 0.99f, 1.000f, 1.000f);
		private static readonly Color IceCore = new Color(0.850f, 0.950f, 1.000f, 1.000f);
		private static readonly Color IceGlow = new Color(0.38f, 0.68f, 1.000f, 1.000f);
		private static readonly Color Tesla = new Color(0.660f, 0.500f, 1.000f, 0.650f);
		private static readonly Color TeslaHot = new Color(0.950f, 0.900f, 1.000f, 1.000f);
		private static readonly Color TeslaCore = new Color(0.88f, 0.82f, 1.000f, 1.000f);
		private static readonly Color TeslaGlow = new Color(0.500f, 0.32f, 1.000f, 1.000f);
		private static readonly Color Storm = new Color(0.6f, 0.680f, 1.000f, 0.700f);
		private static readonly Color StormHot = new Color(1f, 1f, 1f, 1f);
		private static readonly Color StormCore = new Color(1f, 1f, 1f, 1f);
		private static readonly Color StormGlow = new Color(0.42f, 0.42f, 1.000f, 1.000f);

		/// <summary>
		/// Entries that omit Forks, Leaps, LeapReach or Orbit keep the type's defaults for them;
		/// Orbit is set to true only for the last two levels. Names repeat in pairs for the first
		/// three palettes. GlowShow is 0 on the first two levels, and Duty rises from 0.38 to 1.0.
		/// </summary>
		private static readonly ShockRopeLook[] Looks = new[]
		{
			new ShockRopeLook { Name = "LIVE WIRE!",     Arc = Blue,  ArcHot = BlueHot,  Core = BlueCore,  Glow = BlueGlow,  CoreShow = 0.30f, CoreWidth = 0.60f, GlowShow = 0f,    GlowWidth = 0.30f, Arcs = 1, Stray = 0.08f, Duty = 0.38f, ArcWidth = 0.042f, Jolt = 16f, Pulse = 0.55f, PulseSpeed = 9f, PulseGap = 2.4f,  Corona = 3, CoronaReach = 0.15f, BallGlow = 0.30f, Sparks = 1.2f, Burst = 0.45f },
			new ShockRopeLook { Name = "LIVE WIRE!",     Arc = Blue,  ArcHot = BlueHot,  Core = BlueCore,  Glow = BlueGlow,  CoreShow = 0.40f, CoreWidth = 0.60f, GlowShow = 0f,    GlowWidth = 0.30f, Arcs = 1, Stray = 0.10f, Duty = 0.52f, ArcWidth = 0.045f, Jolt = 18f, Pulse = 0.65f, PulseSpeed = 9f, PulseGap = 2.4f, Corona = 4, CoronaReach = 0.19f, BallGlow = 0.35f, Sparks = 1.6f, Burst = 0.55f },
			new ShockRopeLook { Name = "JUICED!",        Arc = Blue,  ArcHot = BlueHot,  Core = BlueCore,  Glow = BlueGlow,  CoreShow = 0.55f, CoreWidth = 0.70f, GlowShow = 0.12f, GlowWidth = 0.34f, Arcs = 2, Stray = 0.13f, Duty = 0.68f, ArcWidth = 0.050f, Jolt = 20f, Pulse = 0.75f, PulseSpeed = 11f, PulseGap = 2.0f, Corona = 5, CoronaReach = 0.24f, BallGlow = 0.42f, Sparks = 2.2f, Burst = 0.70f },
			new ShockRopeLook { Name = "JUICED!",        Arc = Blue,  ArcHot = BlueHot,  Core = BlueCore,  Glow = BlueGlow,  CoreShow = 0.65f, CoreWidth = 0.70f, GlowShow = 0.16f, GlowWidth = 0.38f, Arcs = 2, Stray = 0.15f, Duty = 0.78f, ArcWidth = 0.053f, Jolt = 20f, Pulse = 0.80f, PulseSpeed = 11f, PulseGap = 2.0f, Corona = 6, CoronaReach = 0.28f, BallGlow = 0.48f, Sparks = 2.8f, Burst = 0.85f },
			new ShockRopeLook { Name = "HIGH TENSION!",  Arc = Ice,   ArcHot = IceHot,   Core = IceCore,   Glow = IceGlow,   CoreShow = 0.80f, CoreWidth = 0.80f, GlowShow = 0.22f, GlowWidth = 0.46f, Arcs = 3, Stray = 0.19f, Duty = 0.86f, ArcWidth = 0.058f, Jolt = 22f, Forks = 0.10f, Pulse = 0.90f, PulseSpeed = 13f, PulseGap = 1.6f, Leaps = 0.25f, LeapReach = 0.9f, Corona = 7, CoronaReach = 0.34f, BallGlow = 0.56f, Sparks = 3.5f, Burst = 1.00f },
			new ShockRopeLook { Name = "HIGH TENSION!",  Arc = Ice,   ArcHot = IceHot,   Core = IceCore,   Glow = IceGlow,   CoreShow = 0.88f, CoreWidth = 0.80f, GlowShow = 0.26f, GlowWidth = 0.50f, Arcs = 3, Stray = 0.22f, Duty = 0.92f, ArcWidth = 0.062f, Jolt = 22f, Forks = 0.14f, Pulse = 0.95f, PulseSpeed = 13f, PulseGap = 1.6f, Leaps = 0.35f, LeapReach = 1.05f, Corona = 8, CoronaReach = 0.40f, BallGlow = 0.62f, Sparks = 4.0f, Burst = 1.15f },
			new ShockRopeLook { Name = "TESLA ROPE!",    Arc = Tesla, ArcHot = TeslaHot, Core = TeslaCore, Glow = TeslaGlow, CoreShow = 0.95f, CoreWidth = 0.90f, GlowShow = 0.32f, GlowWidth = 0.60f, Arcs = 4, Stray = 0.27f, Duty = 0.96f, ArcWidth = 0.068f, Jolt = 24f, Forks = 0.20f, Pulse = 1.00f, PulseSpeed = 15f, PulseGap = 1.3f, Leaps = 0.55f, LeapReach = 1.3f, Corona = 9, CoronaReach = 0.46f, BallGlow = 0.72f, Orbit = true, Sparks = 5.0f, Burst = 1.40f },
			new ShockRopeLook { Name = "THUNDER LINE!",  Arc = Storm, ArcHot = StormHot, Core = StormCore, Glow = StormGlow, CoreShow = 1.00f, CoreWidth = 1.00f, GlowShow = 0.40f, GlowWidth = 0.72f, Arcs = 5, Stray = 0.33f, Duty = 1.00f, ArcWidth = 0.075f, Jolt = 26f, Forks = 0.30f, Pulse = 1.00f, PulseSpeed = 18f, PulseGap = 1.05f, Leaps = 0.80f, LeapReach = 1.6f, Corona = 11, CoronaReach = 0.55f, BallGlow = 0.85f, Orbit = true, Sparks = 6.0f, Burst = 1.80f },
		};
	}
}
