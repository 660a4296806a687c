/*
 * Holds the lookup tables and one-shot effect routines for the junk-wand attacks. Each attack
 * family (flock, fire, hex, stink) has a name row and colour rows indexed by tier, and every row
 * read through Tether, Hex, Stink, Fog or Pick clamps the index, so a tier past either end gets
 * the nearest end entry. Levels become tiers through FireRopeLooks.Tier. The effect methods then
 * scale particle counts, sizes, sound volume and camera shake from that tier. Most effect methods
 * spawn their particles inside an AttackFx.Begin using block and play sound or shake only after
 * that block has closed.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>Wand-junk presentation: tier names, colours and attack effects.</summary>
    public static class JunkLooks
    {
        /// <summary>
        /// Index 0 is tier 0 and index 5 is the top tier, so tiers above 5 all share the last name.
        /// </summary>
        private static readonly string[] FlockNames =
        {
            "",
            "SCRAP FLOCK!",
            "CURB ALERT!",
            "APPLIANCE STORM!",
            "SCRAPYARD!",
            "JUNKYARD KING!",
        };

        /// <summary>
        /// FlockName(3) returns "APPLIANCE STORM!", and FlockName(9) clamps to index 5.
        /// </summary>
        public static string FlockName(int tier) => Pick(FlockNames, tier);

        // ---------------- KENTUCKY HEX — the electric rope's wand looks ----------------

        private static readonly Color[] TetherRow =
        {
            TrashWizardKit.MagicGreen,
            new Color(0.45f, 1.00f, 0.38f),
            new Color(0.52f, 1.00f, 0.42f),
            new Color(0.62f, 1.00f, 0.50f),
            new Color(0.75f, 1.00f, 0.65f),
            new Color(0.90f, 1.00f, 0.85f),
        };

        // ---------------- SCRAPYARD FIRE — the fire rail's wand looks ---

        private static readonly string[] FireNames =
        {
            "",
            "HOT GARBAGE!",
            "DUMPSTER FIRE!",
            "TIRE FIRE!",
            "INCINERATOR!",
            "HELL'S LANDFILL!",
        };

        /// <summary>
        /// Uses the same six-slot tier layout as the other name rows, read through HexName.
        /// </summary>
        private static readonly string[] HexNames =
        {
            "",
            "HEXED!",
            "CURSED CURRENT!",
            "VOODOO VOLTS!",
            "HEX STORM!",
            "ELDRITCH STATIC!",
        };

        /// <summary>
        /// Replaces the hex row colour at tier 5 and above when Hex gets a roll under 0.40. It also
        /// fills every third bulb slot of an element-2 strand at tier 5 and above.
        /// </summary>
        public static readonly Color Eldritch = new Color(0.72f, 0.45f, 1.00f);

        /// <summary>
        /// Read only through Hex, which clamps the tier. Entry 0 is the kit's MagicGreen.
        /// </summary>
        private static readonly Color[] HexRow =
        {
            TrashWizardKit.MagicGreen,
            new Color(0.45f, 1.00f, 0.45f),
            new Color(0.52f, 1.00f, 0.50f),
            new Color(0.70f, 1.00f, 0.62f),
            new Color(0.86f, 1.00f, 0.82f),
            new Color(0.75f, 1.00f, 0.70f),
        };

        /// <summary>
        /// Tether(-2) returns entry 0, and Tether(7) returns entry 5.
        /// </summary>
        public static Color Tether(int tier) => TetherRow[Mathf.Clamp(tier, 0, TetherRow.Length - 1)];

        /// <summary>Shed junk grade, as the fire rope grades a level.</summary>
        public static int Tier(int level) => FireRopeLooks.Tier(level);

        /// <summary>
        /// FireName and HexName share Pick's clamping, so FireName(4) is "INCINERATOR!".
        /// </summary>
        public static string FireName(int tier) => Pick(FireNames, tier);

        public static string HexName(int tier) => Pick(HexNames, tier);

        /// <summary>
        /// Clamps the tier into 0..row.Length-1, so a negative or oversized tier reads an end entry
        /// instead of throwing; every row passed here has six entries.
        /// </summary>
        private static string Pick(string[] row, int tier) => row[Mathf.Clamp(tier, 0, row.Length - 1)];

        /// <summary>The electric rope's corona crawl. 5+ may cast eldritch.</summary>
        public static Color Hex(int tier, float roll = 1f)
            => tier >= 5 && roll < 0.40f ? Eldritch : HexRow[Mathf.Clamp(tier, 0, HexRow.Length - 1)];

        /// <summary>KENTUCKY WIZARD's strand colours by BAG level.
        /// Element 0 = toxic sludge, 1 = fire, 2 = hex (eldritch at 5+).</summary>
        private static readonly Color[] FireBulbs =
        {
            new Color(1.00f, 0.38f, 0.06f), // blaze orange
            new Color(1.00f, 0.72f, 0.22f), // gold
            new Color(1.00f, 0.20f, 0.08f), // hot red
            new Color(1.00f, 0.92f, 0.60f), // flashbulb cream
        };

        private static readonly Color[] HexBulbs =
        {
            new Color(0.45f, 1.00f, 0.45f),
            new Color(0.88f, 1.00f, 0.88f),
            new Color(0.60f, 1.00f, 0.20f), // toxic yellow-green
            new Color(0.20f, 0.65f, 0.25f), // deep green
        };

        // The sludge flow's bulbs: stink green, dark slime, skull-brown and the rank cloud's fumes.
        private static readonly Color[] StinkBulbs =
        {
            new Color(0.55f, 0.78f, 0.22f), // stink — the rank pale yellow-green
            new Color(0.78f, 0.66f, 0.15f), // slime — the pale gold family's own dark
            new Color(0.50f, 0.32f, 0.12f), // skull-brown
            new Color(0.42f, 0.52f, 0.15f), // toxic — the cloud itself
        };

        /// <summary>The KENTUCKY bulb colour for a bag's element and grade.</summary>
        public static Color Bulb(int element, int tier, int i)
        {
            // Element 2 selects hex bulbs and 1 selects fire bulbs. Any other value, including 0,
            // falls through to the stink bulbs.
            Color[] row = element == 2 ? HexBulbs : element == 1 ? FireBulbs : StinkBulbs;
            // The bulb index wraps modulo the row length of 4, so a strand of any length cycles
            // its colours. At tier 5 and above, every slot where i % 4 == 2 is replaced for any
            // non-zero element: with Eldritch for element 2, otherwise with a pale blue. For
            // example, Bulb(1, 5, 6) gives pale blue, while Bulb(0, 5, 6) keeps StinkBulbs[2].
            return tier >= 5 && i % row.Length == 2 && element != 0 ? (element == 2 ? Eldritch : new Color(0.6f, 0.85f, 1f)) : row[i % row.Length];
        }

        /// <summary>The SHED flash: a small rope-fire burst.</summary>
        public static void Shed(Vector3 at, int level)
        {
            // A level of zero or below plays nothing. Erupt and FlashFire return the same way.
            if (level <= 0)
                return;
            using (AttackFx.Scope _ = AttackFx.Begin())
                RopeFire.Burst(at, level, 0.75f);
        }

        // ---------------- SCRAPYARD FIRE ----------------

        /// <summary>The scrapyard-fire bag's signature: the fire-rail eruption itself.</summary>
        public static void Erupt(Vector3 at, int level)
        {
            if (level <= 0)
                return;
            // At tier 3 this gives a burst scale of 1.75, a ring of 1.4, 19 sparks, 5 smoke puffs
            // and a volume of 0.28.
            int tier = Tier(level);
            FireRopeLook look = FireRopeLooks.For(level);
            using (AttackFx.Scope _ = AttackFx.Begin())
            {
                RopeFire.Burst(at, level, 1.3f + 0.15f * tier);
                RopeFire.Ring(at + Vector3.down * 0.3f, level, 0.8f + 0.2f * tier);
                Fx.Burst(FxKind.Spark, at, look.Crack, 10 + 3 * tier, 5f, 0.10f, 0.4f, 0.2f);
                Fx.Burst(FxKind.Puff, at + Vector3.up * 0.5f, look.SmokeColor, 2 + tier, 0.8f, 0.4f, 0.9f, 0.2f);
            }
            // The pitch is rerolled between 1.2 and 1.45 on each call, so repeated eruptions don't
            // sound identical.
            Sfx.Play(SfxId.FireballBoom, 0.16f + 0.04f * tier, Random.Range(1.2f, 1.45f), 0.06f);
            // Shake starts at tier 3 and grows 0.03 per tier above 2, so tier 5 shakes 0.09.
            if (tier >= 3)
                ThirdPersonCamera.Shake(0.03f * (tier - 2));
        }

        public static void FlashFire(Vector3 pile, int level, float radius)
        {
            if (level <= 0)
                return;
            using (AttackFx.Scope _ = AttackFx.Begin())
            {
                RopeFire.Burst(pile, level, 1f);
                // The caller's radius sizes the ring directly. Only the burst is fixed at scale 1.
                RopeFire.Ring(pile + Vector3.down * 0.3f, level, radius);
            }
            Sfx.Play(SfxId.FireballLaunch, 0.14f, Random.Range(1.3f, 1.6f), 0.06f);
        }

        public static void PyreBlast(Vector3 at, int level, float radius)
        {
            // Unlike Erupt, this clamps the level up to 1 instead of returning, so a pyre blast
            // always plays.
            level = Mathf.Max(1, level);
            int tier = Tier(level);
            FireRopeLook look = FireRopeLooks.For(level);
            using (AttackFx.Scope _ = AttackFx.Begin())
            {
                RopeFire.Burst(at, level, 1.8f);
                RopeFire.Ring(at + Vector3.down * 0.4f, level, radius);
                // The puffs stack 0.4 apart and alternate between the Outer and Core colours. At
                // tier 2 there are 4 puffs, at heights 0.3, 0.7, 1.1 and 1.5.
                for (int i = 0; i < 2 + tier; i++)
                    Fx.Burst(FxKind.Puff, at + Vector3.up * (0.3f + 0.4f * i),
                        i % 2 == 0 ? look.Outer : look.Core, 2, 1.4f, 0.4f + 0.06f * tier, 0.4f, 0.3f);
                Fx.Burst(FxKind.Puff, at + Vector3.up * (1.2f + 0.3f * tier), look.SmokeColor, 3 + tier, 0.9f, 0.6f, 1f, 0.4f);
            }
            // The shake always happens and grows with tier; tier 2 gives 0.09.
            ThirdPersonCamera.Shake(0.05f + 0.02f * tier);
        }

        /// <summary>FRANKENSTEIN'S FRIENDS: violent caster bolts from above — the electric rope's
        /// own caster look.</summary>
        public static void Frankenstein(Vector3 ground, int tier)
        {
            // This method takes a tier, not a level, and forces it to at least 1.
            tier = Mathf.Max(1, tier);
            // The bolts start overhead; tier 1 puts them 2.4 above the ground.
            Vector3 shoulder = ground + Vector3.up * (2.2f + 0.2f * tier);
            using (AttackFx.Scope _ = AttackFx.Begin())
            {
                for (int i = 0; i < 2 + tier; i++)
                {
                    Vector2 h = Random.insideUnitCircle * 0.5f;
                    // Each bolt keeps 30% of its horizontal jitter at the ground end, so the bolts
                    // converge as they fall. Passing Random.value as the roll lets about 40% of
                    // the arcs turn Eldritch at tier 5 and above.
                    ZapArc.Play(shoulder + new Vector3(h.x, 0, h.y), ground + new Vector3(h.x * 0.3f, 0.2f, h.y * 0.3f),
                        Hex(tier, Random.value), 0.22f, 0.05f + 0.012f * tier);
                }
                for (int i = 0; i < 3 + tier; i++)
                {
                    Vector3 d = Random.onUnitSphere;
                    // Folding y non-negative and flattening it to 40% keeps the ground crackles
                    // spreading outward, just above the ground.
                    d.y = Mathf.Abs(d.y) * 0.4f;
                    ZapArc.Play(ground + Vector3.up * 0.3f, ground + Vector3.up * 0.2f + d * (0.8f + 0.15f * tier),
                        Hex(tier, Random.value), 0.16f, 0.04f);
                }
                // A roll of 1 never passes the under-0.40 test, so the ring and sparks always use
                // the plain hex row colour.
                Fx.Ring(ground + Vector3.up * 0.1f, Hex(tier, 1f), 1.2f + 0.2f * tier, 20, 0.3f);
                Fx.Burst(FxKind.Spark, ground + Vector3.up * 0.4f, Hex(tier, 1f), 10 + 2 * tier, 5f, 0.08f, 0.3f, 0.2f);
            }
            Sfx.Play(SfxId.Zap, 0.4f, 0.8f, 0.06f);
        }

        // ---- the aerial flares ----

        public static void TorchFlare(Vector3 tip, int level)
        {
            level = Mathf.Max(1, level);
            int tier = Tier(level);
            FireRopeLook look = FireRopeLooks.For(level);
            // Each higher puff grows 0.3 wider but starts 0.03 smaller, with a floor of 0.12. This
            // loop runs without an AttackFx scope.
            for (int i = 0; i < 2 + tier; i++)
                Fx.Burst(FxKind.Puff, tip + Vector3.up * (0.12f + 0.28f * i),
                    i % 2 == 0 ? look.Outer : look.Core, 2, 1.4f + 0.3f * i,
                    Mathf.Max(0.12f, 0.30f + 0.05f * tier - 0.03f * i), 0.32f, 0.06f);
            RopeFire.Burst(tip, level, 1.5f);
            Fx.Burst(FxKind.Spark, tip, StatusTuning.BurnColor, 14, 4f, 0.12f, 0.35f, 0.15f);
            Sfx.Play(SfxId.FireballLaunch, 0.3f, 1.35f, 0.06f);
            Sfx.Play(SfxId.FireballBoom, 0.2f, 1.6f, 0.06f);
        }

        public static void HexFlare(Vector3 tip, Vector3 hand, int level)
        {
            // The level is clamped before the tier conversion, so a zero or negative level plays
            // as level 1.
            int tier = Tier(Mathf.Max(1, level));
            for (int i = 0; i < 3 + tier; i++)
            {
                Vector3 d = Random.onUnitSphere;
                // Forcing y non-negative keeps the tip arcs in the upper hemisphere.
                d.y = Mathf.Abs(d.y);
                ZapArc.Play(tip, tip + d * (0.6f + 0.15f * tier), Hex(tier, Random.value), 0.14f, 0.04f + 0.01f * tier);
            }
            // This single arc joins the hand to the wand tip, apart from the random crackles.
            ZapArc.Play(hand, tip, Hex(tier, 1f), 0.18f, 0.05f);
            Fx.Burst(FxKind.Spark, tip, Hex(tier, 1f), 12 + 2 * tier, 4f, 0.08f, 0.3f, 0.12f);
            Sfx.Play(SfxId.Zap, 0.35f, 1.3f, 0.06f);
        }

        // ---------------- STINK — the sludge flow's looks ----------------

        private static readonly string[] StinkNames =
        {
            "",
            "PEE-YEW!",
            "FUNKY!",
            "RANK!",
            "MIASMA!",
            "HOLY STENCH!",
        };

        public static string StinkName(int tier) => Pick(StinkNames, tier);

        // Shown tints: pale greens, with the rank cloud's own fumes.
        private static readonly Color[] StinkRow =
        {
            new Color(0.55f, 0.78f, 0.22f), // stink — the cloud's base
            new Color(0.60f, 0.82f, 0.28f),
            new Color(0.58f, 0.80f, 0.24f),
            new Color(0.55f, 0.76f, 0.20f),
            new Color(0.50f, 0.72f, 0.18f),
            new Color(0.66f, 0.80f, 0.20f), // highest rank's stench, brightened to stay pale
        };

        /// <summary>
        /// The alpha rises with tier, from 0.30 to 0.62, so a higher tier gives a thicker fog.
        /// </summary>
        private static readonly Color[] FogRow =
        {
            new Color(0.60f, 0.80f, 0.30f, 0.30f),
            new Color(0.60f, 0.80f, 0.30f, 0.34f),
            new Color(0.57f, 0.76f, 0.26f, 0.42f),
            new Color(0.54f, 0.72f, 0.23f, 0.50f),
            new Color(0.50f, 0.68f, 0.20f, 0.56f),
            new Color(0.58f, 0.70f, 0.20f, 0.62f),
        };

        /// <summary>
        /// The clamp lets StinkPuff pass its raw tier safely, even though that raw tier also drives
        /// its counts.
        /// </summary>
        public static Color Stink(int tier) => StinkRow[Mathf.Clamp(tier, 0, StinkRow.Length - 1)];

        public static Color Fog(int tier) => FogRow[Mathf.Clamp(tier, 0, FogRow.Length - 1)];

        /// <summary>
        /// A near-black colour used for the fly-like sparks of StinkPuff and Rot.
        /// </summary>
        private static readonly Color FlyDark = new Color(0.06f, 0.06f, 0.04f);

        public static void StinkPuff(Vector3 at, int tier, float scale)
        {
            Color c = Stink(tier);
            // The stink colour's alpha is overridden to 0.55, and scale multiplies both the spread
            // and the start size.
            Fx.Burst(FxKind.Puff, at, new Color(c.r, c.g, c.b, 0.55f), 2 + tier, 1.2f * scale, (0.30f + 0.05f * tier) * scale, 0.8f, 0.15f);
            // Integer division halves the fly count's growth; tier 3 gives 2 + 1 = 3 sparks.
            Fx.Burst(FxKind.Spark, at, FlyDark, 2 + tier / 2, 2.5f, 0.05f, 0.4f, 0.1f);
        }

        public static void Rot(Vector3 at, int tier)
        {
            // Forcing the tier to at least 1 makes Rot look like tier 1 even when called with 0.
            tier = Mathf.Max(1, tier);
            Color c = Stink(tier);
            using (AttackFx.Scope _ = AttackFx.Begin())
            {
                Fx.Burst(FxKind.Puff, at + Vector3.up * 0.3f, new Color(c.r, c.g, c.b, 0.6f), 8 + 2 * tier, 2f, 0.5f + 0.05f * tier, 1f, 0.3f);
                Fx.Ring(at, c, 1f + 0.2f * tier, 20, 0.45f);
                Fx.Burst(FxKind.Spark, at + Vector3.up * 0.4f, FlyDark, 6 + tier, 3f, 0.05f, 0.6f, 0.3f);
            }
            Sfx.Play(SfxId.Squelch, 0.35f, 0.8f, 0.06f);
        }

        public static void Seep(Vector3 center, float radius, int tier)
        {
            // Only the red, green and blue of the fog colour are used, because the puff replaces
            // the alpha with 0.4.
            Color c = Fog(tier);
            // Tier 0 or 1 gives one puff and tier 5 gives three.
            using (AttackFx.Scope _ = AttackFx.Begin())
                for (int i = 0; i < 1 + tier / 2; i++)
                {
                    // Puffs land within 85% of the radius and 0.75 below the centre, so the seep
                    // stays inside the area and low to the ground.
                    Vector2 p = Random.insideUnitCircle * radius * 0.85f;
                    Fx.Burst(FxKind.Puff, center + new Vector3(p.x, -0.75f, p.y), new Color(c.r, c.g, c.b, 0.4f), 1, 0.5f, 0.4f + 0.06f * tier, 1.3f, 0.05f);
                }
        }
    }
}
