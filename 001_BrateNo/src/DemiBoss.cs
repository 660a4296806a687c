/*
 * Builds one randomly generated boss for a stage. Generate picks a base model through PickModel,
 * rolls a trait set, rolls a family name, then derives stats into a fresh EnemyDefinition. The
 * caller passes usedModels and usedNames, and Generate adds to both, so sharing the sets across
 * calls discourages repeats within a round. Every roll comes from the single System.Random passed
 * in, so the same seed and call order give the same boss. Traits index the Info table by their
 * numeric value, so the table order must match DemiTrait.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A generated apex enemy for Unbounded mode. Each one is a small combination of traits,
    /// a procedurally made name, and a unit built out of an existing enemy model.
    /// </summary>
    public sealed class DemiBoss
    {
        /// <summary>
        /// Display data for one trait. The active flag marks traits that may be drawn as the
        /// guaranteed first trait when the caller gives none.
        /// </summary>
        private struct TraitInfo
        {
            public string word;
            public Color color;
            public string[] epithets;
            public bool active;

            public TraitInfo(string word, Color color, bool active, params string[] epithets)
            {
                this.word = word;
                this.color = color;
                this.active = active;
                this.epithets = epithets;
            }
        }

        /// <summary>
        /// Indexed by (int)DemiTrait. The first four entries are plain stat traits with active
        /// false. Each entry carries four epithets for the boss name.
        /// </summary>
        private static readonly TraitInfo[] Info = new[]
        {
            new TraitInfo("Hulking", new Color(0.78f, 0.60f, 0.42f), false, "the Vast", "the Mountain", "Bonecrusher", "the Looming"),
            new TraitInfo("Swift", new Color(0.50f, 0.95f, 0.72f), false, "the Quick", "Fleetfoot", "the Darting", "Quickclaw"),
            new TraitInfo("Brutal", new Color(0.95f, 0.32f, 0.22f), false, "the Butcher", "Skullsplitter", "the Cruel", "Gutripper"),
            new TraitInfo("Ironhide", new Color(0.62f, 0.68f, 0.78f), false, "the Unbroken", "Ironhide", "the Stubborn", "Stonehide"),
            new TraitInfo("Vampiric", new Color(0.90f, 0.08f, 0.20f), true, "the Thirsting", "Bloodmouth", "the Leech", "Redmaw"),
            new TraitInfo("Regenerating", new Color(0.45f, 0.92f, 0.32f), true, "the Undying", "the Festering", "Scabhide", "the Mending"),
            new TraitInfo("Warcaller", new Color(1f, 0.70f, 0.28f), true, "the Warcaller", "Packmaster", "the Horn", "the Many-Voiced"),
            new TraitInfo("Phasing", new Color(0.68f, 0.40f, 1f), true, "the Unseen", "Shadowstep", "the Flickering", "the Hollow-Walker"),
            new TraitInfo("Infernal", new Color(1f, 0.45f, 0.10f), true, "the Burning", "Ashmaw", "Cinderhide", "the Smouldering"),
            new TraitInfo("Frostbound", new Color(0.55f, 0.85f, 1f), true, "the Frostbitten", "Rimeheart", "the Cold", "Palefrost"),
            new TraitInfo("Berserk", new Color(1f, 0.18f, 0.10f), true, "the Furious", "the Mad", "Rageborn", "the Seething"),
            new TraitInfo("Brood-Bearing", new Color(0.78f, 0.86f, 0.25f), true, "the Swarming", "Manyborn", "the Brood-Bearer", "the Teeming"),
            new TraitInfo("Spitting", new Color(0.82f, 1f, 0.35f), true, "the Spitter", "Venomtongue", "the Hailing", "Thornspitter"),
            new TraitInfo("Quaking", new Color(0.80f, 0.74f, 0.62f), true, "the Earthshaker", "Quakefist", "the Thunderous", "Groundbreaker"),
        };

        public string name;
        public string title;
        public EnemyModel model;
        public readonly List<DemiTrait> traits = new List<DemiTrait>();
        public Color color;
        public EnemyDefinition definition;
        public string id;

        public bool Has(DemiTrait t) { return traits.Contains(t); }

        /// <summary>
        /// Joins trait words in the order the traits were added, e.g. Vampiric then Swift gives
        /// "Vampiric · Swift". It returns an empty string when there are no traits.
        /// </summary>
        public string TraitLine
        {
            get
            {
                string[] parts = new string[traits.Count];
                for (int i = 0; i < traits.Count; i++) parts[i] = Info[(int)traits[i]].word;
                return string.Join(" · ", parts);
            }
        }

        public static string Word(DemiTrait t) { return Info[(int)t].word; }
        public static Color TraitColor(DemiTrait t) { return Info[(int)t].color; }

        private static readonly string[] Heads = { "Gor", "Mor", "Vel", "Skar", "Ul", "Bra", "Dra", "Kro", "Thal", "Zag", "Grim", "Ash", "Vor", "Mal", "Rhu", "Bel", "Nar", "Ost", "Hrag", "Uth", "Sev", "Cra", "Ygg", "Fen" };
        private static readonly string[] Joins = { "", "", "", "a", "o", "u", "e" };
        private static readonly string[] Tails = { "gath", "mok", "rak", "thul", "drek", "vash", "gor", "nak", "zul", "mire", "grub", "lach", "rot", "fang", "bane", "rix", "dun", "mar", "gul", "wick", "skal", "voth" };
        private static readonly string[] Ranks = { "Chieftain", "Warlord", "Tyrant", "Overlord", "Dread", "Elder", "Champion", "Alpha" };

        /// <summary>
        /// Builds head + join + tail, with an empty join in three of seven rolls. For example "Gor"
        /// with "rak" and an empty join shares an 'r', so the join becomes "a" and the result is
        /// "Gorarak".
        /// </summary>
        private static string RollName(System.Random random)
        {
            string head = Heads[random.Next(Heads.Length)];
            string tail = Tails[random.Next(Tails.Length)];
            string join = Joins[random.Next(Joins.Length)];
            // Keep the same letter from doubling up where head and tail meet.
            if (join.Length == 0 && head[head.Length - 1] == tail[0]) join = "a";
            return head + join + tail;
        }

        /// <summary>
        /// The index argument only feeds the id. The first trait in the final list leads, setting
        /// the epithet and the colour.
        /// </summary>
        public static DemiBoss Generate(int stage, System.Random random, HashSet<EnemyModel> usedModels, HashSet<string> usedNames, int index, int extraTraits = 0, DemiTrait[] given = null)
        {
            DemiBoss boss = new DemiBoss();
            boss.model = PickModel(stage, random, usedModels);
            usedModels.Add(boss.model);

            int tier = CampaignDefinition.Tier(stage);
            // Base of 2, plus one extra with chance 0.25 + 0.10 × ((stage − 1) mod 6), plus the
            // tier. The chance runs from 25% at stage 1 to 75% at stage 6, then cycles; at stage 3
            // it is 45%.
            int traitCount = 2 + (random.NextDouble() < 0.25 + 0.10 * ((stage - 1) % 6) ? 1 : 0) + tier;
            // Negative extras are ignored, and the total is capped at 4.
            traitCount = Mathf.Min(traitCount + Mathf.Max(0, extraTraits), 4);

            List<DemiTrait> active = new List<DemiTrait>();
            List<DemiTrait> all = new List<DemiTrait>();
            for (int i = 0; i < Info.Length; i++)
            {
                all.Add((DemiTrait)i);
                if (Info[i].active) active.Add((DemiTrait)i);
            }

            // Traits the caller has already decided this boss must have. They go in first, so
            // every random pick below is made against the traits it will keep.
            if (given != null)
                foreach (DemiTrait t in given)
                    if (!boss.traits.Contains(t)) boss.traits.Add(t);

            // With no given traits, the lead is drawn only from active traits, so a plain stat
            // trait never leads a purely random boss.
            if (boss.traits.Count == 0) boss.traits.Add(active[random.Next(active.Count)]);
            // This guarantees at least one random trait beyond the given ones while staying under
            // the cap. Two given traits with traitCount 2 raise the target to 3. Four or more
            // given traits add nothing.
            traitCount = Mathf.Max(traitCount, Mathf.Min(boss.traits.Count + 1, 4));
            // Duplicates and clashes are skipped without retrying the slot, so the 64-draw limit
            // stops the loop, and a boss can end with fewer traits than targeted.
            for (int attempt = 0; boss.traits.Count < traitCount && attempt < 64; attempt++)
            {
                DemiTrait pick = all[random.Next(all.Count)];
                if (boss.traits.Contains(pick)) continue;
                // Infernal and Frostbound exclude each other here, but only for random picks, not
                // for traits in the given list.
                if (pick == DemiTrait.Infernal && boss.Has(DemiTrait.Frostbound)) continue;
                if (pick == DemiTrait.Frostbound && boss.Has(DemiTrait.Infernal)) continue;
                boss.traits.Add(pick);
            }

            string family = RollName(random);
            // The name is rerolled up to 16 times while it is taken; after that a repeated name is
            // accepted and still recorded.
            for (int attempt = 0; usedNames.Contains(family) && attempt < 16; attempt++) family = RollName(random);
            usedNames.Add(family);

            TraitInfo lead = Info[(int)boss.traits[0]];
            boss.name = family + " " + lead.epithets[random.Next(lead.epithets.Length)];
            // Base definition of the chosen model; its name prefixes the title, e.g. "<model name>
            // Warlord".
            EnemyDefinition model = CampaignDefinition.Enemy(boss.model, false);
            boss.title = model.name + " " + Ranks[random.Next(Ranks.Length)];
            boss.color = lead.color;
            // Stage 4, index 1 and family "Velmok" give "4:1:Velmok".
            boss.id = string.Format("{0}:{1}:{2}", stage, index, family);

            // Uses the same spawnWeight threshold PickModel treats as common. Common models get a
            // larger scale boost and a bigger speed cut.
            bool small = model.spawnWeight >= 10f;
            // Grows by 20% of the base per stage after the first, e.g. 200 at stage 1 and 400 at
            // stage 6.
            float health = 200f * (1f + 0.2f * (stage - 1));
            float damage = 16f;
            float speed = model.speed * (small ? 0.8f : 0.95f);
            float scale = small ? 1.6f : 1.15f;

            // Trait multipliers stack: Hulking plus Ironhide at stage 1 gives 200 × 1.4 × 1.75 =
            // 490 health.
            if (boss.Has(DemiTrait.Hulking))
            {
                scale *= 1.4f;
                health *= 1.4f;
                speed *= 0.85f;
            }
            if (boss.Has(DemiTrait.Swift)) speed *= 1.4f;
            if (boss.Has(DemiTrait.Brutal)) damage *= 1.45f;
            if (boss.Has(DemiTrait.Ironhide)) health *= 1.75f;
            // These mid-rank traits are mostly defensive or cheap to escape on their own, so
            // each one shaves a little off the headline figure rather than stacking brutally.
            if (boss.Has(DemiTrait.Regenerating)) health *= 0.9f;
            if (boss.Has(DemiTrait.Phasing)) health *= 0.9f;

            // XP follows the same 20%-per-stage growth as health, from 14 at stage 1.
            boss.definition = new EnemyDefinition
            {
                name = boss.name,
                model = boss.model,
                health = health,
                damage = damage,
                speed = speed,
                xp = 14f * (1f + 0.2f * (stage - 1)),
                scale = scale,
                flying = model.flying,
                spawnWeight = 0f
            };
            return boss;
        }

        /// <summary>
        /// Rolls a base model from one roster, weighting rare models above common ones and fading
        /// models already in the used set. The roster is assumed non-empty.
        /// </summary>
        private static EnemyModel PickModel(int stage, System.Random random, HashSet<EnemyModel> used)
        {
            // A 25% chance to draw from the visitor roster instead of the stage's own roster.
            RegionDefinition stageInfo = random.NextDouble() < 0.25 ? CampaignDefinition.Visitors : CampaignDefinition.ForStage(stage);
            EnemyModel[] roster = stageInfo.roster;
            // Weighted roll over the roster: rarer models count three times as much as the
            // common ones, and models already used this round count for a quarter.
            float total = 0f;
            float[] marks = new float[roster.Length];
            for (int i = 0; i < roster.Length; i++)
            {
                EnemyDefinition enemy = CampaignDefinition.Enemy(roster[i], false);
                marks[i] = (enemy.spawnWeight >= 10f ? 1f : 3f) * (used.Contains(roster[i]) ? 0.25f : 1f);
                total += marks[i];
            }
            // Walks the cumulative weights. With marks [1, 3, 0.75], total 4.75 and point 2.0, the
            // first step leaves 1.0 and the second leaves −2.0, so the second model is returned.
            double point = random.NextDouble() * total;
            for (int i = 0; i < roster.Length; i++)
            {
                point -= marks[i];
                if (point <= 0) return roster[i];
            }
            // Reached only if float rounding leaves point just above zero after the last mark.
            return roster[roster.Length - 1];
        }
    }
}
