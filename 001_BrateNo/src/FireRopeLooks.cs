/*
 * Holds a fixed table of eight fire presets, one per fire level, plus the colours they share, and
 * turns an integer level into a preset or a coarse tier. All of it is readonly static data built
 * once, so callers only read it. For and Tier take the same level but treat out-of-range input
 * differently: For maps zero or below to the first preset, while Tier reports zero for those.
 * Levels above eight reach the last preset and the top tier in both.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Stateless apart from the static tables below, so any caller can use it without setup.
    /// </summary>
    public static class FireRopeLooks
    {
        // Palette — orange ramping to searing yellow, then white-blue
        // hot-ember cracks. Smoke colours are their own band, independent of the
        // brightness palette.
        private static readonly Color Ember = new Color(1f, 0.38f, 0.06f);
        /// <summary>
        /// Gold replaces Ember as the crack and glow colour for levels 5 and 6.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.72f, 0.22f);
        /// <summary>
        /// Molten serves as both crack and glow colour at level 7 only.
        /// </summary>
        private static readonly Color Molten = new Color(1f, 0.88f, 0.52f);
        /// <summary>
        /// BlueHot is used only for level 8 cracks.
        /// </summary>
        private static readonly Color BlueHot = new Color(0.6f, 0.85f, 1f);
        /// <summary>
        /// Flame and FlameTip give the outer layer of levels 1 to 4; levels 5 to 8 use their own
        /// inline colours.
        /// </summary>
        private static readonly Color Flame = new Color(1f, 0.46f, 0.08f, 0.9f);
        private static readonly Color FlameTip = new Color(0.78f, 0.12f, 0.04f, 0.4f);
        /// <summary>
        /// Yellow and YellowTip give the core for levels 1 to 4.
        /// </summary>
        private static readonly Color Yellow = new Color(1f, 0.8f, 0.3f, 1f);
        private static readonly Color YellowTip = new Color(1f, 0.5f, 0.1f, 0.25f);
        /// <summary>
        /// WhiteHot and WhiteTip give the core for levels 5 and 6.
        /// </summary>
        private static readonly Color WhiteHot = new Color(1f, 0.95f, 0.7f, 1f);
        private static readonly Color WhiteTip = new Color(1f, 0.62f, 0.16f, 0.3f);
        /// <summary>
        /// Smoke colours levels 1 to 4; Soot, darker and more opaque, takes over for levels 5 and
        /// 6.
        /// </summary>
        private static readonly Color Smoke = new Color(0.3f, 0.27f, 0.25f, 0.45f);
        private static readonly Color Soot = new Color(0.12f, 0.1f, 0.1f, 0.55f);

        // One tuned look per fire level, eight in all, each bigger / taller /
        // brighter than the last.
        private static readonly FireRopeLook[] Looks =
        {
            // 1 — ROPE'S ON FIRE!
            new FireRopeLook
            {
                // Levels 1 and 2 set no Glow or GlowColor, unlike levels 3 to 8, so whatever
                // FireRopeLook holds by default applies. Reach grows to 1.0 by level 4 and stays
                // there; Smoke amount dips in the middle levels before rising again.
                Name = "ROPE'S ON FIRE!",
                Height = 0.12f, Reach = 0.40f, Char = 0.55f, Cracks = 0.60f, Crack = Ember,
                Outer = Flame, OuterTip = FlameTip,
                Core = Yellow, CoreTip = YellowTip, CoreShow = 0.50f,
                Ball = 0.14f, Trail = 1.0f,
                Embers = 1.5f,
                Smoke = 1.5f, SmokeColor = Smoke,
                Flicker = 12f, Burst = 0.40f,
            },
            // 2
            new FireRopeLook
            {
                Name = "ROPE'S ON FIRE!",
                Height = 0.16f, Reach = 0.60f,
                Char = 0.60f, Cracks = 0.70f, Crack = Ember,
                Outer = Flame, OuterTip = FlameTip,
                Core = Yellow, CoreTip = YellowTip, CoreShow = 0.60f,
                Ball = 0.18f, Trail = 1.4f,
                Embers = 2.2f,
                Smoke = 1.3f, SmokeColor = Smoke,
                Flicker = 12f, Burst = 0.50f,
            },
            // 3
            new FireRopeLook
            {
                Name = "ABLAZE!", Height = 0.22f, Reach = 0.85f,
                Char = 0.70f, Cracks = 0.80f, Crack = Ember,
                Outer = Flame, OuterTip = FlameTip,
                Core = Yellow, CoreTip = YellowTip, CoreShow = 0.75f,
                Ball = 0.24f, Trail = 1.6f, Glow = 0.15f, GlowColor = Ember,
                Embers = 3.5f,
                Smoke = 1.0f, SmokeColor = Smoke,
                Flicker = 13f, Burst = 0.70f,
            },
            // 4
            new FireRopeLook
            {
                Name = "ABLAZE!", Height = 0.28f, Reach = 1.0f,
                Char = 0.75f, Cracks = 0.85f, Crack = Ember,
                Outer = Flame, OuterTip = FlameTip,
                Core = Yellow, CoreTip = YellowTip, CoreShow = 0.80f,
                Ball = 0.30f, Trail = 2.0f, Glow = 0.25f, GlowColor = Ember,
                Embers = 4.5f,
                Smoke = 1.0f, SmokeColor = Smoke,
                Flicker = 13f, Burst = 0.85f,
            },
            // 5
            new FireRopeLook
            {
                Name = "BLAZING!", Height = 0.36f, Reach = 1.0f, Char = 0.82f, Cracks = 1.0f,
                Crack = Gold,
                Outer = new Color(1f, 0.50f, 0.08f, 0.95f), OuterTip = new Color(1f, 0.22f, 0.04f, 0.35f),
                Core = WhiteHot, CoreTip = WhiteTip, CoreShow = 0.90f,
                Ball = 0.38f, Trail = 2.4f, Glow = 0.40f, GlowColor = Gold,
                Embers = 6.0f,
                Smoke = 0.9f, SmokeColor = Soot,
                Flicker = 14f, Burst = 1.00f,
            },
            // 6
            new FireRopeLook
            {
                Name = "BLAZING!", Height = 0.44f, Reach = 1.0f, Char = 0.85f, Cracks = 1.0f,
                Crack = Gold,
                Outer = new Color(1f, 0.50f, 0.08f, 0.95f), OuterTip = new Color(1f, 0.22f, 0.04f, 0.35f),
                Core = WhiteHot, CoreTip = WhiteTip, CoreShow = 0.90f,
                Ball = 0.46f, Trail = 2.8f, Glow = 0.50f, GlowColor = Gold,
                Embers = 8.0f,
                Smoke = 1.0f, SmokeColor = Soot,
                Flicker = 15f, Burst = 1.15f,
            },
            // 7
            new FireRopeLook
            {
                Name = "INFERNO!", Height = 0.54f, Reach = 1.0f, Char = 0.90f, Cracks = 1f,
                Crack = Molten,
                Outer = new Color(1f, 0.52f, 0.06f, 1f),
                OuterTip = new Color(0.55f, 0.02f, 0.02f, 0.45f),
                Core = new Color(1f, 1f, 0.82f, 1f),
                CoreTip = new Color(1f, 0.70f, 0.20f, 0.30f), CoreShow = 1.00f,
                Ball = 0.56f, Trail = 3.2f, Glow = 0.60f, GlowColor = Molten,
                Embers = 11f, Smoke = 1.3f,
                SmokeColor = new Color(0.08f, 0.06f, 0.06f, 0.6f),
                Flicker = 16f, Burst = 1.40f,
            },
            // 8 — max level
            new FireRopeLook
            {
                Name = "HELLFIRE!", Height = 0.66f, Reach = 1.0f, Char = 0.95f, Cracks = 1f,
                Crack = BlueHot,
                Outer = new Color(1f, 0.55f, 0.10f, 1f),
                OuterTip = new Color(0.65f, 0.02f, 0.14f, 0.45f),
                Core = new Color(0.35f, 0.62f, 1f, 1f),
                CoreTip = new Color(0.92f, 0.96f, 1.00f, 0.30f), CoreShow = 0.90f,
                Ball = 0.68f, Trail = 3.6f, Glow = 0.55f,
                GlowColor = new Color(0.8f, 0.92f, 1f),
                Embers = 15f, Smoke = 1.5f,
                SmokeColor = new Color(0.08f, 0.06f, 0.07f, 0.6f),
                Flicker = 18f, Burst = 1.80f,
            },
        };

        /// <summary>
        /// Returns the preset stored in the table for the given level, never failing on
        /// out-of-range input.
        /// </summary>
        public static FireRopeLook For(int level)
        {
            // Clamping before subtracting one keeps the index within 0 to 7: level 0 or -3 becomes
            // 1 and reads index 0, level 5 reads index 4, and level 12 becomes 8 and reads index
            // 7.
            return Looks[Mathf.Clamp(level, 1, Looks.Length) - 1];
        }

        // Tiers over the looks array: 0 off, 1 looks 1-2, 2 looks 3-4,
        // 3 looks 5-6, 4 look 7, 5 look 8.
        public static int Tier(int level)
        {
            // Level zero or below counts as off here, although For would still hand back the first
            // preset for it.
            if (level <= 0) return 0;
            // The bounds are written out rather than derived from the table length, so adding or
            // removing a preset means updating these checks to match.
            if (level <= 2) return 1;
            if (level <= 4) return 2;
            if (level <= 6) return 3;
            // Levels 7 and 8 each get a tier of their own, while the lower tiers cover two levels
            // each.
            if (level == 7) return 4;
            // Any level above 7, including values past the table such as 20, lands in the top
            // tier, matching For clamping them to the last preset.
            return 5;
        }
    }
}
