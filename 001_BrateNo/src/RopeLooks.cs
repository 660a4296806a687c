using UnityEngine;

namespace BrateNo
{
    // Colours and shapes per upgrade level, from plain twine up to a white-hot,
    // sparking cable at the top level.
    public static class RopeLooks
    {
        // Levels below 1 use the first look, levels beyond the last use the last.
        public static RopeLook For(int level) => Looks[Mathf.Clamp(level, 1, Looks.Length) - 1];

        // Steel / Cinder / Iron / Black: weight colours.
        // Twine / Hemp / Cable: rope colours. Dust / Hot / Volt / Sun: glow colours,
        // each with its own Tail colour.
        private static readonly Color Steel = new Color(0.55f, 0.57f, 0.62f), Cinder = new Color(0.6f, 0.58f, 0.55f), Iron = new Color(0.3f, 0.3f, 0.34f);
        /// <summary>
        /// Twine takes the kit's shared rope colour, so the first two levels match ropes drawn with
        /// the default style.
        /// </summary>
        private static readonly Color Twine = RopeBoyKit.RopeColor, Hemp = new Color(0.72f, 0.55f, 0.3f), Cable = new Color(0.25f, 0.25f, 0.3f);
        private static readonly Color Dust = new Color(0.9f, 0.85f, 0.7f), DustTail = new Color(0.55f, 0.5f, 0.4f);
        private static readonly Color Hot = new Color(1f, 0.55f, 0.15f), HotTail = new Color(0.8f, 0.1f, 0.05f);
        private static readonly Color Volt = new Color(0.45f, 0.8f, 1f), VoltTail = new Color(0.3f, 0.2f, 0.95f);
        private static readonly Color Sun = new Color(1f, 0.86f, 0.4f), SunTail = new Color(1f, 0.3f, 0.06f), Black = new Color(0.12f, 0.1f, 0.12f);

        /// <summary>
        /// Index is level minus one; fields a look leaves out stay at their defaults, so early
        /// levels have no spikes, strands or shock.
        /// </summary>
        private static readonly RopeLook[] Looks =
        {
            // Plain thin twine.
            new RopeLook { Weight = Steel, Rope = Twine, Glow = Dust, Tail = DustTail, Scale = 0.45f, Round = true, RopeWidth = 0.05f, TrailTime = 0.05f, TrailWidth = 0.3f, TrailAlpha = 0.25f },
            // The same twine, a little fuller.
            new RopeLook { Weight = Steel, Rope = Twine, Glow = Dust, Tail = DustTail, Scale = 0.55f, Round = true, RopeWidth = 0.06f, TrailTime = 0.09f, TrailWidth = 0.35f, TrailAlpha = 0.35f },
            // Hemp, with the first sparks along the cord.
            new RopeLook { Weight = Cinder, Rope = Hemp, Glow = Dust, Tail = DustTail, Scale = 0.72f, Round = true, RopeWidth = 0.075f, TrailTime = 0.14f, TrailWidth = 0.45f, TrailAlpha = 0.45f, Sparks = 4f },
            // Hot hemp with spikes.
            new RopeLook { Weight = Iron, Rope = Hemp, Glow = Hot, Tail = HotTail, Scale = 0.9f, RopeWidth = 0.08f, Spikes = 6, SpikeLength = 0.3f, TrailTime = 0.17f, TrailWidth = 0.5f, TrailAlpha = 0.5f, Halo = 0.12f, Sparks = 6f },
            new RopeLook { Weight = Iron, Rope = Hemp, Glow = Hot, Tail = HotTail, Scale = 1.05f, RopeWidth = 0.085f, Strands = 1, Spikes = 6, SpikeLength = 0.45f, Core = 0.5f, TrailTime = 0.21f, TrailWidth = 0.6f, TrailAlpha = 0.6f, Halo = 0.22f, Sparks = 10f, Shock = true },
            new RopeLook { Weight = Black, Rope = Cable, Glow = Hot, Tail = HotTail, Scale = 1.2f, RopeWidth = 0.09f, Strands = 2, Spikes = 6, SpikeLength = 0.55f, Core = 0.6f, TrailTime = 0.26f, TrailWidth = 0.7f, TrailAlpha = 0.65f, Halo = 0.3f, Sparks = 14f, Shock = true },
            // Volt-coloured cable that crackles.
            new RopeLook { Weight = Black, Rope = Cable, Glow = Volt, Tail = VoltTail, Scale = 1.35f, RopeWidth = 0.1f, Strands = 2, Spikes = 6, SpikeLength = 0.65f, Core = 0.7f, TrailTime = 0.32f, TrailWidth = 0.8f, TrailAlpha = 0.7f, Halo = 0.38f, Sparks = 20f, Crackle = 0.18f, Shock = true },
            // The maxed look: sun-coloured throughout, the fullest cord and the most sparks.
            new RopeLook { Weight = Sun, Rope = Sun, Glow = Sun, Tail = SunTail, Scale = 1.6f, RopeWidth = 0.12f, Strands = 2, Spikes = 6, SpikeLength = 0.8f, Core = 0.85f, TrailTime = 0.42f, TrailWidth = 0.95f, TrailAlpha = 0.8f, Halo = 0.5f, Sparks = 28f, Crackle = 0.25f, Shock = true },
        };
    }
}
