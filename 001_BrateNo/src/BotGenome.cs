/*
 * Holds the bot's tuning as float fields, each tagged with a group, a range and a help line, and
 * exposes them as one table built once by reflection. Get and Set read and write a gene through
 * that table, and Set clamps to its range. Clone, Mutant and Clamped produce new or repaired
 * brains, Changes and DescribeChanges compare one brain against a baseline, and Load and Save move
 * a brain to and from JSON files. Load runs Clamped, so a file with out-of-range or non-finite
 * values still yields a usable brain. Active is the shared instance the rest of the program reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BrateNo
{
    /// <summary>The bot's brain, as numbers only code reads.</summary>
    [Serializable]
    public class BotGenome
    {
        /// <summary>
        /// Not a gene, because it is a string with no Gene attribute, so the table skips it. Clone
        /// still copies it, and Mutant overwrites it with the child's label.
        /// </summary>
        public string name = "default";
        /// <summary>
        /// Mutant sets this to the name of the brain the child was copied from.
        /// </summary>
        public string parent = "";

        // ---- steer: how the step is chosen -------------------------------------
        [Gene("steer", 2.5f, 10f, "distance it keeps from the horde (m)")]
        public float standoff = 4.5f;
        [Gene("steer", 0f, 10f, "extra distance it keeps from a boss (m)")]
        public float bossStandoff = 3f;
        [Gene("steer", 0.2f, 1f, "health share below which it widens its berth")]
        public float hurtBelow = 0.5f;
        [Gene("steer", 0f, 24f, "how much wider the berth gets as health falls")]
        public float hurtBerth = 8f;
        [Gene("steer", 0.3f, 1.6f, "caution while rushing to a goal (1 = full caution)")]
        public float rushDanger = 0.85f;
        [Gene("steer", 3f, 50f, "penalty for a heading that walks into an enemy's reach")]
        public float dangerHit = 14f;
        [Gene("steer", 1f, 40f, "penalty for a heading that lets the horde close inside the berth")]
        public float dangerNear = 10f;
        [Gene("steer", 0.5f, 2.2f, "how far ahead it walks each heading out (x the base 1.1 s)")]
        public float lookAhead = 1f;
        [Gene("steer", 0f, 1.5f, "slack added to every enemy's reach (m)")]
        public float reachSlack = 0.35f;
        [Gene("steer", 1f, 4f, "how much more an elite is feared than a grunt")]
        public float eliteWeight = 1.8f;
        [Gene("steer", 1f, 6f, "how much more a boss is feared than a grunt")]
        public float bossWeight = 2.5f;
        [Gene("steer", 0.2f, 3f, "fear of slams, bolts, arrows, fly dashes and dragon rings")]
        public float hazardScale = 1f;
        [Gene("steer", 0.2f, 3f, "fear of toxic bog, burning ground and deep water")]
        public float groundScale = 1f;
        [Gene("steer", 0f, 20f, "pull toward enemies that are too far away to hit")]
        public float engagePull = 8f;
        [Gene("steer", 4f, 32f, "pull toward the goal while rushing (seal, warden, gate)")]
        public float goalPull = 16f;
        [Gene("steer", 3f, 30f, "pull toward an errand (torch, chest, vendor)")]
        public float errandPull = 12f;
        [Gene("steer", 0f, 10f, "how strongly it keeps its current heading")]
        public float inertia = 3f;
        [Gene("steer", 0.5f, 6f, "fear of drops and pits (the moat, the cliff over the abyss) against the horde's danger")]
        public float edgeFear = 1f;
        /// <summary>
        /// The only gene whose range lies below zero, from -150 to -10, so its Span is 140.
        /// </summary>
        [Gene("steer", -150f, -10f, "heading score below which it counts as boxed in")]
        public float panicScore = -60f;
        [Gene("steer", 1f, 8f, "how close the nearest enemy must be for boxed in to fire the escape ability (m)")]
        public float panicNear = 3f;
        /// <summary>
        /// With no initializer this starts at 0, which is inside its range, and 0 is also what the
        /// table records as its Default.
        /// </summary>
        [Gene("steer", 0f, 6f, "steer away from where the horde is thick beyond the near 6 m (looks out to 36 m)")]
        public float crowdAvoid;
        [Gene("steer", 0f, 12f, "prefer headings with open ground ahead (walls within 10 m count against)")]
        public float roomPull;

        // ---- loot: how much gems and pickups are worth -------------------------
        [Gene("loot", 0f, 14f, "pull toward XP gems")]
        public float gemWeight = 5f;
        [Gene("loot", 0f, 30f, "most the gems lying about can pull a heading")]
        public float gemCap = 9f;
        [Gene("loot", 1f, 4f, "gem pull (and its cap) multiplier when no enemy is near")]
        public float gemSafeBoost = 1f;
        [Gene("loot", 3f, 20f, "how far the nearest enemy must be for that (m)")]
        public float gemSafeDist = 10f;
        [Gene("loot", 0f, 40f, "pull toward a heart when below 60% health")]
        public float heartPull = 14f;
        [Gene("loot", 0f, 14f, "pull toward a heart when above 60% health")]
        public float heartPullHigh = 2f;
        [Gene("loot", 0f, 14f, "pull toward other pickups (magnet, nuke, gold rush)")]
        public float pickupPull = 4f;

        // ---- ability: when it fires the escape --------------------------------
        [Gene("ability", 0.05f, 0.9f, "health share below which a close enemy triggers the escape ability")]
        public float escapeHp = 0.35f;
        [Gene("ability", 1.5f, 9f, "how close an enemy must be for that (m)")]
        public float escapeNear = 4f;
        [Gene("ability", 2f, 14f, "enemies within 8 m that count as being swarmed")]
        public float swarmCount = 5f;
        [Gene("ability", 1.5f, 7f, "how close the nearest must be to count as swarmed (m)")]
        public float swarmNear = 3.5f;
        [Gene("ability", 0f, 2f, "chance per second to use the ability to cover ground on the way to a goal")]
        public float rushAbility = 0.6f;

        // ---- errand: torches, chests, vendors ---------------------------------
        [Gene("errand", 0.15f, 0.95f, "health share below which it runs no errands")]
        public float errandHp = 0.5f;
        [Gene("errand", 0.2f, 0.98f, "health share needed to start for a torch")]
        public float torchHp = 0.55f;
        [Gene("errand", 0.1f, 0.9f, "health share below which it walks off a torch on the way")]
        public float torchGoHp = 0.45f;
        [Gene("errand", 0.05f, 0.8f, "health share below which it gives up holding a torch ring")]
        public float torchHoldHp = 0.3f;
        [Gene("errand", 3f, 80f, "most enemies near it before it skips torches")]
        public float torchCrowd = 30f;
        [Gene("errand", 15f, 160f, "furthest torch it walks to (m)")]
        public float torchRange = 90f;
        [Gene("errand", 15f, 160f, "furthest chest it walks to (m)")]
        public float chestRange = 70f;
        [Gene("errand", 15f, 160f, "furthest vendor it walks to (m)")]
        public float vendorRange = 90f;
        [Gene("errand", 0.1f, 0.9f, "health share below which it drops a chest or vendor errand")]
        public float stationHp = 0.35f;

        // ---- cards: which upgrade it takes -------------------------------------
        [Gene("cards", 10f, 60f, "value of a hero perk card")]
        public float cardPerk = 32f;
        [Gene("cards", 10f, 60f, "value of a weapon level")]
        public float cardLevel = 30f;
        [Gene("cards", 0f, 30f, "extra value when that weapon is the signature")]
        public float cardSignature = 6f;
        [Gene("cards", 10f, 60f, "value of a new shared weapon")]
        public float cardNewWeapon = 28f;
        [Gene("cards", 10f, 60f, "value of the first shared weapon")]
        public float cardFirstWeapon = 34f;
        [Gene("cards", 0f, 50f, "value of an ability level")]
        public float cardAbility = 15f;
        [Gene("cards", 10f, 80f, "value of an ability level at a breakpoint")]
        public float cardAbilityBreak = 42f;
        [Gene("cards", 0f, 50f, "bonus for a sigil at its first breakpoint")]
        public float sigilBreak1 = 20f;
        [Gene("cards", 0f, 60f, "bonus for a sigil at its second breakpoint")]
        public float sigilBreak2 = 28f;
        [Gene("cards", 0f, 40f, "bonus for a card that advances a named build")]
        public float cardAdvances = 10f;
        [Gene("cards", 0f, 40f, "reroll a hand whose best card is worth less than this")]
        public float rerollBelow = 14f;
        [Gene("cards", 0f, 8f, "banish a sigil worth less than this")]
        public float banishBelow = 2.5f;

        // ---- stats: how much each stat is wanted -------------------------------
        [Gene("stats", 0.1f, 3f, "want for Damage")]
        public float wDamage = 1f;
        [Gene("stats", 0.1f, 3f, "want for Attack Speed")]
        public float wAttackSpeed = 1f;
        [Gene("stats", 0.1f, 3f, "want for Projectiles")]
        public float wProjectileCount = 1f;
        [Gene("stats", 0.1f, 3f, "want for Area")]
        public float wArea = 1f;
        [Gene("stats", 0.1f, 3f, "want for Crit Chance")]
        public float wCritChance = 1f;
        [Gene("stats", 0.1f, 3f, "want for Crit Damage")]
        public float wCritDamage = 1f;
        [Gene("stats", 0.1f, 3f, "want for Evasion")]
        public float wEvasion = 1f;
        [Gene("stats", 0.1f, 3f, "want for Max Health")]
        public float wMaxHealth = 1f;
        [Gene("stats", 0.1f, 3f, "want for Armor")]
        public float wArmor = 1f;
        [Gene("stats", 0.1f, 3f, "want for Regen")]
        public float wHealthRegen = 1f;
        [Gene("stats", 0.1f, 3f, "want for Move Speed")]
        public float wMoveSpeed = 1f;
        [Gene("stats", 0.1f, 3f, "want for XP Gain")]
        public float wXpGain = 1f;
        [Gene("stats", 0.1f, 3f, "want for Luck")]
        public float wLuck = 1f;
        [Gene("stats", 0.1f, 3f, "want for Greed")]
        public float wGreed = 1f;
        [Gene("stats", 0.1f, 3f, "want for Duration")]
        public float wDuration = 1f;
        [Gene("stats", 0.1f, 3f, "want for Pickup Range")]
        public float wPickupRange = 1f;
        [Gene("stats", 0.1f, 3f, "want for Projectile Speed")]
        public float wProjectileSpeed = 1f;
        [Gene("stats", 0.1f, 3f, "want for Extra Jumps")]
        public float wExtraJumps = 1f;
        [Gene("stats", 0.1f, 3f, "want for Difficulty (more enemies, more XP)")]
        public float wDifficulty = 1f;

        // ---- dodge: walking out of a red zone before the boss lands it ----------
        [Gene("dodge", 0f, 0.8f, "margin it wants beyond a red zone's edge (m)")]
        public float dodgeClear = 0.3f;
        [Gene("dodge", 0f, 0.4f, "slack a walk-out must leave before the strike lands (s)")]
        public float dodgeReact = 0.12f;
        [Gene("dodge", 0f, 0.1f, "seconds between steering decisions while it stands in a red zone (0.1 = as always, 0 = every frame)")]
        public float dodgeTick = 0.1f;
        [Gene("dodge", 0.1f, 0.9f, "uses the escape ability when still in a red zone this many seconds before it lands")]
        public float strikeEscapeIn = 0.3f;

        // ---- plan: when it goes after the big goals ----------------------------
        [Gene("plan", 0f, 40f, "player level before it goes after wardens and seals (below it farms and runs errands)")]
        public float huntFromLevel;
        [Gene("plan", 0f, 60f, "player level before it walks into the Demon Gate's circle and calls the boss")]
        public float bossFromLevel;

        /// <summary>
        /// Tagged "dodge" but declared after the plan genes, so the table lists it after them.
        /// Groups keeps first-appearance order, so "dodge" still comes before "plan".
        /// </summary>
        [Gene("dodge", 0f, 3f, "walk out of a red slam ring or lane the quickest way before it lands (0 = only the old where-will-I-be check)")]
        public float slamDodge;
        [Gene("dodge", 0f, 2f, "uses the escape ability as soon as walking out can't beat the strike (x safety; 0 = off)")]
        public float dodgeAbility;
        [Gene("dodge", 0f, 3f, "fear of fire that burns it too: its own patches, the volcano, swamp gas (steering and routes)")]
        public float ownFireAvoid;


        // ---- gene table --------------------------------------------------------

        public sealed class GeneInfo
        {
            /// <summary>
            /// The reflected field behind the gene. Get and Set go through it rather than naming
            /// fields directly.
            /// </summary>
            public FieldInfo Field;
            public string Name;
            public string Group;
            public string Help;
            public float Min;
            public float Max;
            /// <summary>
            /// Read from a freshly constructed BotGenome, so it is the field's initializer, or 0
            /// where there is none.
            /// </summary>
            public float Default;
            /// <summary>
            /// The unit for mutation step size, the SameAs tolerance and the Changes threshold.
            /// Every declared gene has Max above Min, so it is positive.
            /// </summary>
            public float Span => Max - Min;
        }

        /// <summary>
        /// Cache shared by all instances. It stays null until the first read of Genes fills it.
        /// </summary>
        static GeneInfo[] genes;
        /// <summary>
        /// Filled in the same pass as genes and read only through Groups.
        /// </summary>
        static string[] groups;
        /// <summary>
        /// Maps a stat to its want weight. Any stat not listed falls through to a neutral 1.
        /// </summary>
        public float Want(StatType s)
        {
            switch (s)
            {
                case StatType.Damage: return wDamage;
                case StatType.AttackSpeed: return wAttackSpeed;
                case StatType.ProjectileCount: return wProjectileCount;
                case StatType.Area: return wArea;
                case StatType.CritChance: return wCritChance;
                case StatType.CritDamage: return wCritDamage;
                case StatType.Evasion: return wEvasion;
                case StatType.MaxHealth: return wMaxHealth;
                case StatType.Armor: return wArmor;
                case StatType.HealthRegen: return wHealthRegen;
                case StatType.MoveSpeed: return wMoveSpeed;
                case StatType.XpGain: return wXpGain;
                case StatType.Luck: return wLuck;
                case StatType.Greed: return wGreed;
                case StatType.Duration: return wDuration;
                case StatType.PickupRange: return wPickupRange;
                case StatType.ProjectileSpeed: return wProjectileSpeed;
                case StatType.ExtraJumps: return wExtraJumps;
                case StatType.Difficulty: return wDifficulty;
            }
            return 1f;
        }

        public static GeneInfo[] Genes
        {
            get
            {
                // After the first build, every later call returns the same array.
                if (genes != null) return genes;
                // A throwaway instance whose values are the field initializers, used only to
                // record each gene's Default.
                var defaults = new BotGenome();
                var list = new List<GeneInfo>();
                var fields = typeof(BotGenome).GetFields(BindingFlags.Public | BindingFlags.Instance);
                // Sorting by metadata token puts the fields in declaration order, so the table
                // order and group order stay stable from run to run.
                Array.Sort(fields, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                foreach (var f in fields)
                {
                    var g = f.GetCustomAttribute<GeneAttribute>();
                    if (g == null || f.FieldType != typeof(float)) continue;
                    list.Add(new GeneInfo
                    {
                        Field = f, Name = f.Name, Group = g.Group, Help = g.Help,
                        Min = g.Min, Max = g.Max, Default = (float)f.GetValue(defaults),
                    });
                }
                genes = list.ToArray();
                var gs = new List<string>();
                // Groups come out in order of first appearance: steer, loot, ability, errand,
                // cards, stats, dodge, plan.
                foreach (var g in genes) if (!gs.Contains(g.Group)) gs.Add(g.Group);
                groups = gs.ToArray();
                return genes;
            }
        }

        /// <summary>
        /// Reading Genes forces the build, which is also what fills groups.
        /// </summary>
        public static string[] Groups { get { var _ = Genes; return groups; } }

        // ---- access ------------------------------------------------------------

        public float Get(GeneInfo g) => (float)g.Field.GetValue(this);
        /// <summary>
        /// Out-of-range values are pinned to the nearest edge. For example, setting standoff to 12
        /// stores 10, and setting it to 1 stores 2.5.
        /// </summary>
        public void Set(GeneInfo g, float v) => g.Field.SetValue(this, Mathf.Clamp(v, g.Min, g.Max));

        /// <summary>
        /// A JSON round trip copies every serialized field, name and parent included, into a new
        /// instance, so later Set calls on the copy leave this one unchanged.
        /// </summary>
        public BotGenome Clone()
        {
            var o = new BotGenome();
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(this), o);
            return o;
        }

        /// <summary>Pulls every gene back inside its range and away from NaN.</summary>
        public BotGenome Clamped()
        {
            // Works in place and returns this, which lets Load chain it. For example, hurtBelow
            // 1.5 becomes 1, and a NaN standoff becomes its default 4.5.
            foreach (var g in Genes)
            {
                float v = Get(g);
                Set(g, float.IsNaN(v) || float.IsInfinity(v) ? g.Default : v);
            }
            return this;
        }

        /// <summary>
        /// Equal when every gene is within one ten-thousandth of its span, for standoff 7.5 ×
        /// 0.0001 = 0.00075. Name and parent are ignored.
        /// </summary>
        public bool SameAs(BotGenome other)
        {
            if (other == null) return false;
            foreach (var g in Genes)
                if (Mathf.Abs(Get(g) - other.Get(g)) > g.Span * 0.0001f) return false;
            return true;
        }

        /// <summary>The child: a copy with a handful of genes nudged. Same gene, same nudge.</summary>
        public BotGenome Mutant(System.Random rng, float sigma, int count, float sign, string label)
        {
            // The child starts as an exact copy, so only the chosen genes below differ from this
            // brain.
            var o = Clone();
            o.name = label;
            o.parent = name;
            var gs = Genes;
            var chosen = new HashSet<int>();
            // At most count genes change, and no gene changes twice. The loop also stops once
            // every gene has been used.
            for (int n = 0; n < count && chosen.Count < gs.Length; n++)
            {
                // A group is drawn first, uniformly, and then a gene within it. Each of the two
                // plan genes is therefore picked far more often than any of the nineteen stats
                // genes.
                string grp = Groups[rng.Next(Groups.Length)];
                var avail = new List<int>();
                for (int i = 0; i < gs.Length; i++)
                    if (gs[i].Group == grp && !chosen.Contains(i)) avail.Add(i);
                // When the drawn group has no unused genes left, the round is retried without
                // counting against count.
                if (avail.Count == 0) { n--; continue; }
                int idx = avail[rng.Next(avail.Count)];
                chosen.Add(idx);
                var g = gs[idx];
                // A standard normal draw scaled by sigma and by the gene's span. For standoff with
                // sigma 0.1, a draw of 0.5 gives 0.5 × 0.1 × 7.5 = 0.375.
                float step = Gaussian(rng) * sigma * g.Span;
                // A zero draw moves nothing, and then no child is ever different.
                if (Mathf.Abs(step) < g.Span * 0.02f) step = (step < 0 ? -1f : 1f) * g.Span * 0.02f;
                // Sign scales the step, so two calls with identically seeded generators and
                // opposite signs move the same genes in opposite directions. Set stops a move at
                // the range edge.
                o.Set(g, Get(g) + sign * step);
            }
            return o;
        }

        /// <summary>
        /// The Box–Muller transform, giving a normal value with mean 0 and spread 1.
        /// </summary>
        static float Gaussian(System.Random rng)
        {
            // NextDouble lies in [0, 1), so u1 lies in (0, 1] and the logarithm never sees 0.
            double u1 = 1.0 - rng.NextDouble();
            double u2 = rng.NextDouble();
            return (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2));
        }

        // ---- reading a brain ---------------------------------------------------

        /// <summary>Every gene set away from <paramref name="baseline"/>, biggest move first.</summary>
        public List<(GeneInfo g, float from, float to)> Changes(BotGenome baseline)
        {
            var list = new List<(GeneInfo, float, float)>();
            foreach (var g in Genes)
            {
                float a = baseline.Get(g), b = Get(g);
                // Differences under 1% of span are treated as unchanged, which filters out float
                // noise and tiny nudges.
                if (Mathf.Abs(b - a) > g.Span * 0.01f) list.Add((g, a, b));
            }
            // Sorted by move relative to span, largest first. Standoff going 4.5 to 6 (1.5 / 7.5 =
            // 0.2) ranks ahead of gemCap going 9 to 12 (3 / 30 = 0.1).
            list.Sort((x, y) => (Mathf.Abs(y.Item3 - y.Item2) / y.Item1.Span)
                .CompareTo(Mathf.Abs(x.Item3 - x.Item2) / x.Item1.Span));
            return list;
        }

        public string DescribeChanges(BotGenome baseline, int max = 12)
        {
            var list = Changes(baseline);
            if (list.Count == 0) return "same as the default brain";
            var sb = new StringBuilder();
            // Lists at most max entries, as "name from→to" joined by "; ".
            for (int i = 0; i < list.Count && i < max; i++)
            {
                if (i > 0) sb.Append("; ");
                sb.Append(list[i].g.Name).Append(' ').Append(F(list[i].from)).Append("→")
                  .Append(F(list[i].to));
            }
            // For example, fifteen changes with max 12 end with "; +3 more".
            if (list.Count > max) sb.Append($"; +{list.Count - max} more");
            return sb.ToString();
        }

        /// <summary>
        /// Magnitudes of 10 or more get up to one decimal, smaller ones up to two, so 12.5 prints
        /// as "12.5", 0.35 as "0.35" and 3 as "3". The invariant culture keeps the decimal point as
        /// '.' on every machine.
        /// </summary>
        static string F(float v) => v.ToString(Mathf.Abs(v) >= 10 ? "0.#" : "0.##",
            CultureInfo.InvariantCulture);

        // ---- files -------------------------------------------------------------

        public static BotGenome Load(string path)
        {
            // Fields missing from the file keep their initializer values, because
            // FromJsonOverwrite only overwrites the fields the JSON contains.
            var o = new BotGenome();
            JsonUtility.FromJsonOverwrite(File.ReadAllText(path), o);
            return o.Clamped();
        }

        public void Save(string path)
        {
            // Resolving to a full path first gives a directory even when the path is a bare file
            // name.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Write then move, so a Ctrl+C mid-write leaves the old file intact.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonUtility.ToJson(this, true));
            // File.Move without an overwrite flag refuses an existing destination, so the old file
            // is deleted just before the move.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
        /// <summary>The brain the bot is playing with right now.</summary>
        public static BotGenome Active = new BotGenome();
    }
}
