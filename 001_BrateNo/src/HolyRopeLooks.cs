/*
 * Holds the eight holy-rope looks as a static table indexed by level, with one lookup that clamps
 * any level into the table and a tier lookup shared with the fire rope. The entries climb with
 * level: thread, gilt, core and sheath show rise, pulses quicken and come closer together, and
 * colours move from gold toward white. Rays start at the fifth look, the light column at the
 * seventh, and wings and feathers only at the eighth.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>The eight looks, one per level.</summary>
    public static class HolyRopeLooks
    {
        /// <summary>
        /// Clamps before indexing, so no level can fall outside the array: level 0 or below returns
        /// Looks[0], level 3 returns Looks[2], and level 12 returns Looks[7]. The bound follows
        /// Looks.Length, so adding entries widens it.
        /// </summary>
        public static HolyRopeLook For(int level) => Looks[Mathf.Clamp(level, 1, Looks.Length) - 1];
        /// <summary>
        /// Defers to the fire rope's level-to-tier mapping, so the cues that scale with tier step
        /// up at the same levels for both ropes.
        /// </summary>
        public static int Tier(int level) => FireRopeLooks.Tier(level);

        /// <summary>
        /// These must stay above Looks: static initializers run in textual order, and Color is a
        /// struct, so entries built earlier would copy the default all-zero colour.
        /// </summary>
        static readonly Color Gold = new Color(1.00f, 0.90f, 0.52f), Gilt = new Color(1.00f, 0.86f, 0.42f),
                              PaleGold = new Color(1.00f, 0.93f, 0.66f), Cream = new Color(1.00f, 0.95f, 0.78f),
                              Light = new Color(1.00f, 0.98f, 0.90f), White = new Color(1.00f, 1f, 1f),
                              GoldGlow = new Color(1.00f, 0.82f, 0.40f), PaleGlow = new Color(1.00f, 0.88f, 0.58f),
                              WhiteGlow = new Color(1.00f, 0.93f, 0.72f);

        /// <summary>
        /// Entry i serves level i+1. Fields left unset keep their defaults, so Rays is 0 for the
        /// first four looks (Ball skips rays), and Feathers is 0 with Wings false before the last.
        /// </summary>
        static readonly HolyRopeLook[] Looks =
        {
            new HolyRopeLook { Name = "HOLY ROPE!",       Thread = Gold,     ThreadShow = 0.85f, Gild = Gilt,     GildShow = 0.22f, Core = Cream, CoreShow = 0.22f, CoreWidth = 0.45f, Pulse = 0.60f, PulseSpeed = 5f, PulseGap = 2.6f, Sheath = GoldGlow, SheathShow = 0.07f, SheathWidth = 0.28f, Halo = 1.00f, BallGlow = 0.25f, Motes = 0.6f, Sparkles = 0.5f, Burst = 0.45f },
            new HolyRopeLook { Name = "HOLY ROPE!",       Thread = Gold,     ThreadShow = 0.95f, Gild = Gilt,     GildShow = 0.30f, Core = Cream, CoreShow = 0.28f, CoreWidth = 0.45f, Pulse = 0.65f, PulseSpeed = 5f, PulseGap = 2.6f, Sheath = GoldGlow, SheathShow = 0.09f, SheathWidth = 0.28f, Halo = 1.05f, BallGlow = 0.30f, Motes = 0.8f, Sparkles = 0.7f, Burst = 0.55f },
            new HolyRopeLook { Name = "BLESSED TWINE!",   Thread = Gold,     ThreadShow = 1.00f, Gild = Gilt,     GildShow = 0.50f, Core = Cream, CoreShow = 0.45f, CoreWidth = 0.55f, Pulse = 0.80f, PulseSpeed = 6f, PulseGap = 2.2f, Sheath = GoldGlow, SheathShow = 0.16f, SheathWidth = 0.32f, Halo = 1.10f, BallGlow = 0.40f, Motes = 1.2f, Sparkles = 1.0f, Burst = 0.70f },
            new HolyRopeLook { Name = "BLESSED TWINE!",   Thread = Gold,     ThreadShow = 1.00f, Gild = Gilt,     GildShow = 0.58f, Core = Cream, CoreShow = 0.52f, CoreWidth = 0.60f, Pulse = 0.85f, PulseSpeed = 6f, PulseGap = 2.2f, Sheath = GoldGlow, SheathShow = 0.20f, SheathWidth = 0.36f, Halo = 1.15f, BallGlow = 0.45f, Motes = 1.5f, Sparkles = 1.3f, Burst = 0.85f },
            new HolyRopeLook { Name = "GOLDEN THREAD!",   Thread = PaleGold, ThreadShow = 1.00f, Gild = PaleGold, GildShow = 0.68f, Core = Light, CoreShow = 0.68f, CoreWidth = 0.65f, Pulse = 0.90f, PulseSpeed = 7f, PulseGap = 1.8f, Sheath = PaleGlow, SheathShow = 0.24f, SheathWidth = 0.44f, Halo = 1.25f, Rays = 0.45f, BallGlow = 0.55f, Motes = 1.9f, Sparkles = 1.7f, Burst = 1.00f },
            new HolyRopeLook { Name = "GOLDEN THREAD!",   Thread = PaleGold, ThreadShow = 1.00f, Gild = PaleGold, GildShow = 0.75f, Core = Light, CoreShow = 0.78f, CoreWidth = 0.70f, Pulse = 0.92f, PulseSpeed = 7f, PulseGap = 1.8f, Sheath = PaleGlow, SheathShow = 0.28f, SheathWidth = 0.50f, Halo = 1.30f, Rays = 0.60f, BallGlow = 0.60f, Motes = 2.3f, Sparkles = 2.0f, Burst = 1.15f },
            new HolyRopeLook { Name = "HEAVEN'S LIFELINE!", Thread = Cream,   ThreadShow = 1.00f, Gild = Cream,    GildShow = 0.82f, Core = White, CoreShow = 0.90f, CoreWidth = 0.75f, Pulse = 1.00f, PulseSpeed = 8f, PulseGap = 1.4f, Sheath = PaleGlow, SheathShow = 0.34f, SheathWidth = 0.58f, Halo = 1.40f, Rays = 0.80f, BallGlow = 0.70f, Motes = 2.7f, Sparkles = 2.4f, Column = true, Burst = 1.40f },
            new HolyRopeLook { Name = "DIVINE TWINE!",    Thread = White,    ThreadShow = 1.00f, Gild = Light,    GildShow = 0.90f, Core = White, CoreShow = 1.00f, CoreWidth = 0.85f, Pulse = 1.00f, PulseSpeed = 9f, PulseGap = 1.15f, Sheath = WhiteGlow, SheathShow = 0.40f, SheathWidth = 0.70f, Halo = 1.50f, Rays = 1.00f, Wings = true, BallGlow = 0.85f, Motes = 3.1f, Sparkles = 2.8f, Feathers = 0.8f, Column = true, Burst = 1.80f },
        };
    }
}
