/*
 * Turns a level into a tier through FireRopeLooks.Tier, then maps that tier to callout strings and
 * colours for four element families and to a recoloured fire rope look. Every lookup clamps its
 * index, so a tier or level outside a table's range gets the table's first or last entry instead
 * of throwing. Fire looks are built lazily on the first Fire call and reused by FireBurst,
 * FireRing and BurningFeathers, which scale their Fx calls from the level and the look's Burst
 * value. Motes uses only the tier colour and spawns individually randomised particles through
 * DreamMotes.
 */
using UnityEngine;

namespace BrateNo
{
    // One clock (FireRopeLooks.Tier) drives the companions' callout names and colours.
    public static class DreamLooks
    {
        /// <summary>
        /// Each name row has six entries, indexed by tier 0 to 5.
        /// </summary>
        static readonly string[] FireNames  = { "", "PILLOW FIRE!",  "FEVER DREAM!", "BURNING FEATHERS!", "NIGHT FEVER!", "HELL'S BEDROOM!" };
        static readonly string[] HolyNames  = { "", "SWEET DREAMS!", "GUARDIAN DREAM!", "LUCID DREAM!", "HOLY NIGHTMARE!", "DAYBREAK!" };
        static readonly string[] ZapNames   = { "", "STATIC DREAMS!", "I'VE SEEN THIS!", "THIRD EYE OPEN!", "BAD OMEN!", "PROPHECY!" };
        static readonly string[] GhostNames = { "", "SPOOKED!", "HAUNTED!", "POLTERGEIST!", "BANSHEE BLADES!", "SLEEP DEMONS!" };

        /// <summary>
        /// Entries 0 and 1 are the same colour, so tier 0 and tier 1 look identical; this holds for
        /// MoteRow and StaticRow as well.
        /// </summary>
        static readonly Color[] HolyRow  = { InsomniacKit.Dream, InsomniacKit.Dream, new Color(0.6f, 0.68f, 1f), new Color(0.72f, 0.74f, 1f), new Color(0.88f, 0.84f, 0.98f), new Color(1f, 0.84f, 0.55f) };
        static readonly Color[] MoteRow  = { new Color(0.85f, 0.85f, 1f), new Color(0.85f, 0.85f, 1f), new Color(0.9f, 0.9f, 1f), new Color(1f, 0.95f, 0.75f), new Color(1f, 0.92f, 0.6f), new Color(1f, 0.82f, 0.4f) };
        static readonly Color[] StaticRow = { InsomniacKit.Dream, InsomniacKit.Dream, new Color(0.68f, 0.6f, 1f), new Color(0.8f, 0.7f, 1f), new Color(0.92f, 0.86f, 1f), new Color(1f, 0.95f, 1f) };

        /// <summary>
        /// Stays null until the first Fire call fills all eight levels at once.
        /// </summary>
        static FireRopeLook[] fire;

        public static int Tier(int level)              { return FireRopeLooks.Tier(level); }
        public static string FireName(int tier)        { return Pick(FireNames, tier); }
        public static string HolyName(int tier)        { return Pick(HolyNames, tier); }
        public static string ZapName(int tier)         { return Pick(ZapNames, tier); }
        public static string GhostName(int tier)       { return Pick(GhostNames, tier); }
        /// <summary>
        /// Clamping means tier -2 reads index 0 and tier 9 reads index 5.
        /// </summary>
        static string Pick(string[] row, int tier)     { return row[Mathf.Clamp(tier, 0, row.Length - 1)]; }

        public static Color Holy(int tier)             { return HolyRow[Mathf.Clamp(tier, 0, HolyRow.Length - 1)]; }
        public static Color Mote(int tier)             { return MoteRow[Mathf.Clamp(tier, 0, MoteRow.Length - 1)]; }
        public static Color Static(int tier)           { return StaticRow[Mathf.Clamp(tier, 0, StaticRow.Length - 1)]; }

        // Pillow Fire recoloured by tier: violet at the low tiers, a white core at tier 4, a cold pale core above.
        // Built once and cached for levels 1-8.
        public static FireRopeLook Fire(int level)
        {
            if (fire == null)
            {
                fire = new FireRopeLook[8];
                for (int l = 1; l <= 8; l++) fire[l - 1] = Recolour(FireRopeLooks.For(l), Tier(l));
            }
            // A level of 0 or less gets level 1's look, and 12 gets level 8's look.
            return fire[Mathf.Clamp(level, 1, 8) - 1];
        }

        static FireRopeLook Recolour(FireRopeLook l, int tier)
        {
            // The default branch covers tier 5 and any tier outside 1 to 4 that FireRopeLooks.Tier
            // might return.
            switch (tier)
            {
                case 1: case 2:
                    // The red channel rises with tier, giving 0.66 at tier 1 and 0.70 at tier 2.
                    l.Outer = new Color(0.62f + 0.04f * tier, 0.32f, 1f, 0.9f); l.OuterTip = new Color(0.32f, 0.06f, 0.55f, 0.4f);
                    l.Core = new Color(0.95f, 0.75f, 1f, 1f); l.CoreTip = new Color(0.75f, 0.4f, 1f, 0.25f); l.Crack = new Color(0.8f, 0.4f, 1f);
                    l.SmokeColor = new Color(0.2f, 0.12f, 0.3f, 0.45f);
                    break;
                case 3:
                    l.Outer = new Color(0.7f, 0.38f, 1f, 0.95f); l.OuterTip = new Color(0.38f, 0.06f, 0.6f, 0.35f);
                    l.Core = new Color(1f, 0.94f, 1f, 1f); l.CoreTip = new Color(0.85f, 0.55f, 1f, 0.3f); l.Crack = new Color(0.95f, 0.7f, 1f);
                    l.SmokeColor = new Color(0.14f, 0.08f, 0.22f, 0.55f);
                    break;
                case 4:
                    l.Outer = new Color(0.78f, 0.3f, 1f, 1f); l.OuterTip = new Color(0.5f, 0.02f, 0.32f, 0.45f);
                    l.Core = Color.white; l.CoreTip = new Color(0.92f, 0.5f, 1f, 0.3f); l.Crack = new Color(1f, 0.82f, 1f);
                    l.SmokeColor = new Color(0.07f, 0.03f, 0.11f, 0.6f);
                    break;
                default:
                    l.Outer = new Color(0.56f, 0.34f, 1f, 1f); l.OuterTip = new Color(0.22f, 0.04f, 0.5f, 0.45f);
                    l.Core = new Color(0.6f, 0.92f, 1f, 1f); l.CoreTip = new Color(0.92f, 0.97f, 1f, 0.3f); l.Crack = new Color(0.72f, 0.95f, 1f);
                    l.SmokeColor = new Color(0.06f, 0.03f, 0.1f, 0.6f);
                    break;
            }
            // Set after the switch so the glow matches the crack colour in every branch.
            l.GlowColor = l.Crack;
            return l;
        }

        // ----- shared VFX bursts (the companions' one-shots) -----

        public static void FireBurst(Vector3 at, int level, float scale = 1f)
        {
            // Levels of 0 or less draw nothing, so Fire's clamp to level 1 never shows here.
            if (level <= 0) return;
            FireRopeLook f = Fire(level);
            float s = f.Burst * scale;
            // With s = 1 the integer argument here works out to 4 + 6 = 10, and in the puff below
            // to 2 + 3 = 5.
            Fx.Burst(FxKind.Spark, at, f.Crack, 4 + Mathf.RoundToInt(6 * s), 3f + 3f * s, 0.07f + 0.04f * s, 0.35f, 0.08f);
            Fx.Burst(FxKind.Puff, at + Vector3.up * 0.2f, f.Outer, 2 + Mathf.RoundToInt(3 * s), 1.2f + s, 0.22f + 0.22f * s, 0.32f, 0.12f * s);
            // The extra core-coloured puff appears only from level 5 upward.
            if (level >= 5) Fx.Burst(FxKind.Puff, at + Vector3.up * 0.1f, f.Core, 1 + Mathf.RoundToInt(2 * s), 0.8f, 0.18f + 0.15f * s, 0.22f, 0.05f);
        }

        public static void FireRing(Vector3 at, int level, float radius)
        {
            if (level <= 0) return;
            FireRopeLook f = Fire(level);
            // The integer argument grows with level; at level 8 it is 20 + 16 = 36, and the last
            // value becomes 0.3 + 0.24 = 0.54.
            Fx.Ring(at, f.Outer, radius, 20 + 2 * level, 0.3f + 0.03f * level);
            // From level 7 upward a second, smaller ring at 70% of the radius is drawn in the core
            // colour.
            if (level >= 7) Fx.Ring(at + Vector3.up * 0.15f, f.Core, radius * 0.7f, 16, 0.25f);
        }

        public static void BurningFeathers(Vector3 at, int level, int count, float speed = 3.5f)
        {
            Fx.Burst(FxKind.Debris, at, InsomniacKit.Feather, count, speed, 0.07f, 0.9f, 0.25f);
            // The fire-coloured debris uses half the feather count with a floor of one, so count 5
            // gives 2 and count 0 still gives 1.
            if (level > 0) Fx.Burst(FxKind.Debris, at, Fire(level).Crack, Mathf.Max(1, count / 2), speed * 1.1f, 0.06f, 0.6f, 0.2f);
        }

        public static void Motes(Vector3 centre, float radius, int tier, int count)
        {
            Color c = Mote(tier);
            for (int i = 0; i < count; i++)
            {
                // The offset is a random point in a disc of the given radius, placed on the XZ
                // plane 0.15 above the centre.
                Vector2 o = Random.insideUnitCircle * radius;
                // About 45% of motes are glints; a glint at tier 3 gets 0.22 + 0.075 = 0.295 as
                // its size argument, and a plain mote gets 0.235.
                bool glint = Random.value < 0.45f;
                DreamMotes.Spawn(centre + new Vector3(o.x, 0.15f, o.y),
                    Vector3.up * Random.Range(0.5f, 0.9f) + Random.insideUnitSphere * 0.15f,
                    c, (glint ? 0.22f : 0.16f) + 0.025f * tier, Random.Range(1.1f, 1.7f), glint);
            }
        }
    }
}
