/*
 * Builds and deals the cards offered on a level-up screen. Candidates gathers a weighted pool of
 * weapon levels, new weapons, kit perks, the kit ability and sigils, removes banished cards, adds
 * bonus cards once only sigils remain, raises cards that advance a BuildLedger recipe, and trims
 * low rarities on legendary packs. Roll empties the results list, forces owed cards in through
 * ForcePick, then fills the open seats by WeightedIndex without replacement, and updates the kit's
 * pity counters. RollOne draws a single banish replacement from the same pool and leaves those
 * counters alone. Weights are relative shares of their pool's total, not probabilities.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static class UpgradeSystem
    {
        /// <summary>
        /// Relative draw weights. Sigils multiply theirs by the per-sigil weight, so the Leech
        /// (0.5) weighs 1.5 × 0.5 = 0.75 against 3.0 for any weapon level.
        /// </summary>
        private const float WeaponLevelWeight = 3.0f;
        private const float NewWeaponWeight = 2.5f;
        private const float SigilWeight = 1.5f;
        private const float PerkWeight = 2.2f;
        private const float TransformationWeight = 4.0f;
        private const float AbilityWeight = 2.6f;
        // Recipe cards get a boost when visible. The odds never turn into a guarantee.
        public const float RecipeWeight = 1.3f;

        // Pity timers. After this many screens without one, the next screen is guaranteed one.
        public const int TransformationScreen = 3;
        /// <summary>
        /// Compared against ScreensSinceCharacter with &gt;=, so after two screens without a
        /// character card the third one forces one.
        /// </summary>
        public const int CharacterDrought = 2;

        // Bonus luck at which a screen forces the rarity floor up.
        public const float LegendaryLuck = 49.0f;
        /// <summary>
        /// The comparison is inclusive: a bonus luck of 49 qualifies, 48.9 does not.
        /// </summary>
        public static bool IsLegendaryPack(float bonusLuck) => bonusLuck >= LegendaryLuck;
        public static Rarity RollRarity(float luck)
        {
            // Luck divides the roll and pulls it toward zero, so every threshold below is hit more
            // often. At luck 1 the roll is at most 0.5: Legendary when Random.value < 0.04 (4%),
            // Epic 12%, Rare 34%, Common 50%. Negative luck is clamped to 0, so the odds never
            // fall below the base percentages noted at luck 0.
            float roll = Random.value / (1.0f + Mathf.Max(0.0f, luck));
            if (roll < 0.02f) return Rarity.Legendary;  // 2%
            if (roll < 0.08f) return Rarity.Epic;       // 6%
            if (roll < 0.25f) return Rarity.Rare;       // 17%
            return Rarity.Common;
        }

        // The offer, before it is dealt. Each card carries its weight so the draw
        // can favour cards that advance a recipe. Banished cards are not in the pool;
        // once nothing but sigils is left, bonus cards are added.
        internal static List<(UpgradeOption option, float weight)> Candidates(Player player, float bonusLuck,
            out bool prototype, out bool transformed, out bool exhausted)
        {
            var candidates = new List<(UpgradeOption option, float weight)>();
            var inventory = player.Weapons;

            foreach (var weapon in inventory.Weapons)
            {
                // A maxed weapon offers no level card. Non-maxed weapons each get exactly one
                // card, with a Key unique to the weapon type.
                if (weapon.IsMaxLevel) continue;
                // Apply and Adds capture this weapon, so a card picked later levels the weapon it
                // was built for.
                var w = weapon;
                candidates.Add((new UpgradeOption
                {
                    Title = $"{w.DisplayName}  Lv {w.Level + 1}",
                    Description = w.NextLevelDescription,
                    Rarity = Rarity.Common,
                    Apply = () => w.LevelUp(),
                    Adds = new BuildLedger.Hypothesis { LevelWeapon = w.GetType() },
                    Key = "level:" + w.GetType().Name,
                }, WeaponLevelWeight));
            }

            // A kit with a transformation perk takes part in the pity timers.
            var kit = player.Kit;
            // Set if any perk in the kit definition is a transformation, at any rank. Roll runs
            // the pity timers only when it is true.
            prototype = false;
            if (kit != null && kit.Definition != null)
                foreach (var perk in kit.Definition.Perks)
                    if (perk.Transformation) prototype = true;

            {
                // Signature weapons are not counted. New-weapon cards appear only while fewer than
                // SecondaryWeaponSlots sidearms are held and the inventory has a free slot. With
                // one sidearm, every unowned non-signature catalog weapon becomes a card.
                int sidearms = 0;
                foreach (var weapon in inventory.Weapons)
                    if (!weapon.Signature) sidearms++;
                if (sidearms < SecondaryWeaponSlots && inventory.HasFreeSlot)
                    foreach (var entry in WeaponCatalog.All)
                    {
                        if (entry.Signature || inventory.Get(entry.Type) != null) continue;
                        var type = entry.Type;
                        candidates.Add((new UpgradeOption
                        {
                            Title = "NEW: " + entry.Name,
                            Description = entry.Description,
                            Rarity = Rarity.Rare,
                            Apply = () => inventory.Add(type),
                            Adds = new BuildLedger.Hypothesis { NewWeapon = type },
                            Key = "new:" + type.Name,
                        }, NewWeaponWeight));
                    }
            }

            transformed = false;
            var ledger = BuildLedger.Instance;
            if (kit != null && kit.Definition != null)
            {
                foreach (var perk in kit.Definition.Perks)
                {
                    int rank = kit.Rank(perk.Id);
                    // Checked before the max-rank skip, so a transformation perk already at max
                    // rank still marks the kit as transformed.
                    if (perk.Transformation && rank > 0) transformed = true;
                    if (rank >= perk.MaxRank) continue;
                    bool hidden = false;
                    // Any gate perk with a rank above zero hides this perk.
                    foreach (var gate in perk.HiddenBy) if (kit.Rank(gate) > 0) hidden = true;
                    if (hidden) continue;
                    // A dead card is never offered again this run.
                    if (ledger != null && ledger.IsDeadCard(perk.Id)) continue;
                    var p = perk;
                    // The catch line is appended only when the perk states a catch.
                    string catchLine = string.IsNullOrEmpty(p.Catch) ? "" : $"\n<color=#ff9a8a>Catch: {p.Catch}</color>";
                    candidates.Add((new UpgradeOption
                    {
                        Title = p.MaxRank > 1 ? $"{p.Name} {Roman(rank + 1)}" : p.Name,
                        Description = p.Description + catchLine,
                        Rarity = Rarity.Epic,
                        Label = p.Path.ToUpper(),
                        LabelColor = kit.Definition.Accent,
                        Apply = () => kit.AddRank(p.Id),
                        Character = true,
                        Transformation = p.Transformation,
                        Adds = new BuildLedger.Hypothesis { Perk = p.Id },
                        Key = "perk:" + p.Id,
                    }, p.Transformation ? TransformationWeight : PerkWeight));
                }
            }

            // The ability card stays in the pool until the ability is maxed.
            if (kit != null && kit.Definition != null && !kit.AbilityMaxed)
            {
                // The two breakpoint levels make the card Epic instead of Rare and set Breakpoint
                // to 1 at level 3 and 2 at level 5.
                int next = kit.AbilityLevel + 1;
                var def = kit.Definition;
                bool applet = next == 3 || next == 5; // the two breakpoint levels
                candidates.Add((new UpgradeOption
                {
                    Title = $"{def.AbilityName}  Lv {next}",
                    Description = AbilityLevels.Describe(kit.AbilityTrack, next),
                    Rarity = applet ? Rarity.Epic : Rarity.Rare,
                    Label = "ABILITY",
                    LabelColor = def.Accent,
                    Apply = () => kit.LevelUpAbility(),
                    Key = "ability:" + def.Id,
                    Breakpoint = next == 5 ? 2 : next == 3 ? 1 : 0,
                }, AbilityWeight));
            }

            // Luck combines the stat and the screen's bonus, and each sigil below rolls its own
            // rarity with it, so one screen can show sigils of different tiers.
            float luck = player.Stats.Get(StatType.Luck) + bonusLuck;
            bool hasProjectileStat = false;
            foreach (var w in inventory.Weapons)
                if (w.UsesProjectileSpeed) hasProjectileStat = true;
            foreach (var s in Sigils)
            {
                // Gale is offered only when some held weapon uses projectile speed.
                if (s.Stat == StatType.ProjectileSpeed && !hasProjectileStat) continue;
                var tier = RollRarity(luck);
                // Integer stats ignore Amount and give 2 at Epic or better, otherwise 1. Other
                // stats scale by the tier's multiplier: Wrath's 0.10 at a tier whose multiplier is
                // 1.5 gives 0.15, shown as +15% Damage.
                float amount = PlayerStats.IsInteger(s.Stat) ? (tier >= Rarity.Epic ? 2 : 1) : s.Amount * RarityMultiplier[(int)tier];
                var sigil = s;
                // The stack count this card would reach. SigilProgress uses it to describe the
                // next breakpoint.
                int next = SigilEffects.Stacks(s.Stat) + 1;
                string progress = SigilProgress(sigil, next, out int breakpoint);
                candidates.Add((new UpgradeOption
                {
                    Title = sigil.Name,
                    Description = FormatBonus(s.Stat, amount, s.Percent) + progress,
                    Rarity = tier,
                    Key = "sigil:" + s.Stat,
                    Breakpoint = breakpoint,
                    Adds = new BuildLedger.Hypothesis { Sigil = s.Stat, HasSigil = true },
                    Apply = () =>
                    {
                        // Applies the amount rolled when the card was built, not a fresh roll.
                        if (sigil.Percent) player.Stats.AddPercent(sigil.Stat, amount);
                        else player.Stats.AddFlat(sigil.Stat, amount);
                        player.Stats.CountSigil(sigil.Stat);
                        // Ox also heals by the amount it adds.
                        if (sigil.Stat == StatType.MaxHealth) player.Health.Heal(amount, true, true);
                    },
                }, SigilWeight * s.Weight));
            }

            // Banished cards are gone for the run. If nothing but sigils is left,
            // bonus cards join the pool.
            var draft = DraftCharges.Current;
            // Banishing matches on Key, so banishing one sigil card drops every card sharing that
            // key.
            if (draft != null) candidates.RemoveAll(c => draft.IsBanished(c.option.Key));
            // True when no non-sigil card is left, including when the pool is empty.
            exhausted = !candidates.Exists(c => !c.option.Key.StartsWith("sigil:"));
            if (exhausted)
            {
                // BonusCards appends to the same list. Banished bonus cards are dropped right
                // after.
                BonusCards.Add(player, candidates);
                // Banished bonus cards are dropped too.
                if (draft != null) candidates.RemoveAll(c => c.option.Bonus && draft.IsBanished(c.option.Key));
            }

            // Cards that advance a recipe say so and weigh more.
            // It is a raise, not a guarantee.
            if (ledger != null)
                for (int i = 0; i < candidates.Count; i++)
                {
                    // The tuple is written back at the end, so the raised weight is what the draw
                    // sees. A weapon level card that advances a recipe goes from 3.0 to 3.9.
                    var (option, w) = candidates[i];
                    // Bonus cards get neither the recipe tag nor the weight raise.
                    if (option.Bonus) continue;
                    option.Advances = ledger.Advances(option.Adds);
                    if (option.Advances != null)
                    {
                        option.Completes = ledger.Completes(option.Adds);
                        option.Description += option.Completes != null
                            ? $"\n<color=#ffd75a><b>COMPLETES: {option.Completes.Name.ToUpperInvariant()}</b></color>"
                            : $"\n<color=#ffd75a>Toward: {option.Advances.Name}</color>";
                        candidates[i] = (option, w * RecipeWeight);
                    }
                }

            // On a legendary pack that holds an Epic or better card, lower cards leave
            // unless they complete a recipe or are bonus cards.
            if (IsLegendaryPack(bonusLuck) && candidates.Exists(c => (int)c.option.Rarity >= (int)Rarity.Epic))
                candidates.RemoveAll(c => (int)c.option.Rarity < (int)Rarity.Epic && c.option.Completes == null && !c.option.Bonus);
            // The pool can come back empty, for example when banishing removed every card and no
            // bonus card was added. Every caller checks the count before drawing.
            return candidates;
        }

        public static void Roll(Player player, int count, float bonusLuck, List<UpgradeOption> results)
        {
            // Results are cleared first, so a null player yields an empty hand.
            results.Clear();
            if (player == null) return;

            var candidates = Candidates(player, bonusLuck, out bool prototype, out bool transformed, out bool exhausted);

            var kit = player.Kit;
            // Runs before the pity timers, so an exhausted pool seats a bonus card first whenever
            // one exists and count is above zero.
            if (exhausted) ForcePick(candidates, results, count, c => c.Bonus);

            // Pity timers: an overdue transformation, or a character card after a
            // drought, is forced into the hand.
            if (prototype)
            {
                // Counts this screen too and is never reset here. With TransformationScreen at 3,
                // the third screen owes a transformation if none is owned yet.
                kit.RewardScreens++;
                bool owedTrans = !transformed && kit.RewardScreens >= TransformationScreen;
                bool owedChar = kit.ScreensSinceCharacter >= CharacterDrought;

                // Claim the safety nets before the open draw.
                // A forced transformation also counts as the character card.
                if (owedTrans) ForcePick(candidates, results, count, c => c.Transformation);
                // Skipped when the hand already holds a character card. A forced transformation
                // perk card has Character set, so it settles both debts with one seat.
                if (owedChar && !results.Exists(r => r.Character)) ForcePick(candidates, results, count, c => c.Character);
            }

            // Forced cards were already removed from the pool, and each draw removes its pick, so
            // no card appears twice. The loop stops early if the pool runs out, which leaves fewer
            // than count cards.
            for (int i = results.Count; i < count && candidates.Count > 0; i++)
            {
                int pick = WeightedIndex(candidates);
                results.Add(candidates[pick].option);
                candidates.RemoveAt(pick);
            }

            // Forced cards should not occupy a predictable seat on the level-up screen.
            if (exhausted && results.Count > 1)
            {
                // Only the first bonus card is moved. The random seat may be its own, in which
                // case the swap changes nothing.
                int bonus = results.FindIndex(o => o.Bonus);
                int seat = Random.Range(0, results.Count);
                if (bonus >= 0) (results[bonus], results[seat]) = (results[seat], results[bonus]);
            }

            // Counted after the draw, so a character card dealt by the open draw also resets the
            // drought.
            if (prototype)
                kit.ScreensSinceCharacter = results.Exists(r => r.Character) ? 0 : kit.ScreensSinceCharacter + 1;

            // Logs each title, with the recipe it advances when there is one.
            var offer = new System.Text.StringBuilder("[Build] Offer:");
            foreach (var r in results) offer.Append(" | ").Append(r.Title).Append(r.Advances != null ? " -> " + r.Advances.Name : "");
            Debug.Log(offer.ToString());
        }

        // One replacement card for a banish, drawn from the same pool as the offer.
        // Unlike Roll, this does not force anything: a banish replaces exactly the
        // card it banished and leaves the rest of the hand alone.
        public static UpgradeOption RollOne(Player player, float bonusLuck, List<UpgradeOption> hand)
        {
            if (player == null) return null;
            // The out flags are discarded, so a replacement never forces cards or moves the pity
            // counters.
            var candidates = Candidates(player, bonusLuck, out _, out _, out _);

            // Never hand back a card the player is already holding a copy of.
            candidates.RemoveAll(c => hand.Exists(h => h.Key == c.option.Key));
            // Returns null when every remaining card duplicates the hand's keys.
            if (candidates.Count == 0) return null;

            var pick = candidates[WeightedIndex(candidates)].option;
            Debug.Log($"[Build] Banish replacement: {pick.Title}");
            return pick;
        }

        /// <summary>
        /// Weights 3.0, 1.5 and 2.5 total 7. Random.value 0.5 gives 3.5; subtracting 3.0 leaves
        /// 0.5, and subtracting 1.5 goes below zero, so index 1 is picked.
        /// </summary>
        private static int WeightedIndex(List<(UpgradeOption option, float weight)> candidates)
        {
            float total = 0;
            foreach (var c in candidates) total += c.weight;
            float pick = Random.value * total;
            for (int i = 0; i < candidates.Count; i++)
            {
                pick -= candidates[i].weight;
                if (pick <= 0) return i;
            }
            // Reached only if float rounding leaves a positive remainder. An empty list would give
            // -1, which the callers avoid.
            return candidates.Count - 1;
        }

        // Tells the draft that the next copy of this sigil does something new.
        private static string SigilProgress(Sigil s, int next, out int breakpoint)
        {
            breakpoint = 0;
            // The short name drops the "Sigil of" prefix, so "Sigil of the Ox" shows as "Ox".
            string name = s.Name.Replace("Sigil of the ", "").Replace("Sigil of ", "");
            string five = SigilEffects.Describe(s.Stat, 1);
            string ten = SigilEffects.Describe(s.Stat, 2);
            // A stat with no first-tier effect gets no progress text and breakpoint 0.
            if (five == null) return "";

            // The card that makes the third stack awakens the sigil (breakpoint 1). The one that
            // makes the sixth ascends it (breakpoint 2), if there is a second-tier effect.
            if (next == 3)
            {
                breakpoint = 1;
                return $"\n<color=#d6a8ff><b>{name.ToUpperInvariant()} AWAKENS:</b> {five}</color>";
            }
            if (next == 6 && ten != null)
            {
                breakpoint = 2;
                return $"\n<color=#ffd75a><b>{name.ToUpperInvariant()} ASCENDS:</b> {ten}</color>";
            }
            // For example, next 2 reads "Ox 2 / 3 · at 3: …". Next 4 with a second tier reads "/
            // 6". Past the last threshold, the line reports the sigil fully awakened or ascended.
            if (next < 3)
                return $"\n<color=#b49cd0>{name} {next} / 3  ·  at 3: {five}</color>";
            if (ten != null && next < 6)
                return $"\n<color=#b49cd0>{name} {next} / 6  ·  at 6: {ten}</color>";
            return $"\n<color=#8c8c9c>{name} {next}  ·  fully {(ten != null ? "ascended" : "awakened")}</color>";
        }

        // Index of the rarest card in the hand.
        public static int Rarest(List<UpgradeOption> options)
        {
            // Returns -1 for an empty hand. The earliest card keeps a rarity tie unless a later
            // card advances a recipe and it does not.
            int best = -1;
            for (int i = 0; i < options.Count; i++)
            {
                if (best < 0) { best = i; continue; }
                var a = options[i];
                var b = options[best];
                // A card that advances a recipe wins a tie.
                if ((int)a.Rarity > (int)b.Rarity
                    || (a.Rarity == b.Rarity && a.Advances != null && b.Advances == null)) best = i;
            }
            return best;
        }

        // Draws one matching card by weight into the hand, if there is room and a match.
        private static void ForcePick(List<(UpgradeOption option, float weight)> candidates, List<UpgradeOption> results,
            int count, System.Func<UpgradeOption, bool> match)
        {
            // Draws only among matching cards, weighted among themselves. A hand already at count
            // takes nothing, and no match, or matches whose weights sum to zero or less, leaves
            // both lists unchanged.
            if (results.Count >= count) return;
            float total = 0;
            foreach (var c in candidates)
                if (match(c.option)) total += c.weight;
            if (total <= 0) return;
            float pick = Random.value * total;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (!match(candidates[i].option)) continue;
                pick -= candidates[i].weight;
                // Taking the last remaining match guarantees a pick even when rounding leaves a
                // positive remainder. With matching weights 2.2 and 4.0 and Random.value 0.5, pick
                // is 3.1; it stays at 0.9 after the first, and the second is the last match, so
                // the second is taken.
                if (pick <= 0 || i == candidates.Count - 1 || !AnyAfter(candidates, i, match))
                {
                    results.Add(candidates[i].option);
                    candidates.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Whether any card after index still matches, so ForcePick can settle on its final
        /// candidate.
        /// </summary>
        private static bool AnyAfter(List<(UpgradeOption option, float weight)> candidates, int index,
            System.Func<UpgradeOption, bool> match)
        {
            for (int i = index + 1; i < candidates.Count; i++)
                if (match(candidates[i].option)) return true;
            return false;
        }

        /// <summary>
        /// Base amounts per sigil. Percent entries add a fraction through AddPercent, and the
        /// optional last argument scales the draw weight (default 1).
        /// </summary>
        private static readonly Sigil[] Sigils =
        {
            new Sigil("Sigil of the Ox", StatType.MaxHealth, 20, false),
            new Sigil("Sigil of the Leech", StatType.HealthRegen, 0.5f, false, 0.5f),
            new Sigil("Sigil of Iron", StatType.Armor, 2, false),
            new Sigil("Sigil of the Hare", StatType.MoveSpeed, 0.08f, true),
            new Sigil("Sigil of Wrath", StatType.Damage, 0.10f, true),
            new Sigil("Sigil of Frenzy", StatType.AttackSpeed, 0.10f, true),
            new Sigil("Sigil of the Maw", StatType.Area, 0.10f, true),
            new Sigil("Sigil of the Legion", StatType.ProjectileCount, 1, false),
            new Sigil("Sigil of the Gale", StatType.ProjectileSpeed, 0.15f, true),
            new Sigil("Sigil of the Viper", StatType.CritChance, 0.05f, false),
            new Sigil("Sigil of Hunger", StatType.PickupRange, 0.2f, true),
            new Sigil("Sigil of Memory", StatType.XpGain, 0.10f, true),
            new Sigil("Sigil of the Raven", StatType.Luck, 0.1f, false),
            new Sigil("Sigil of the Bat", StatType.ExtraJumps, 1, false),
        };

        private struct Sigil
        {
            public string Name;
            public StatType Stat;
            public float Amount;
            public bool Percent;
            public float Weight;

            public Sigil(string name, StatType stat, float amount, bool percent, float weight = 1.0f)
            {
                Name = name;
                Stat = stat;
                Amount = amount;
                Percent = percent;
                Weight = weight;
            }
        }

        /// <summary>
        /// Ranks above 4 fall back to plain digits.
        /// </summary>
        private static string Roman(int n) => n switch { 1 => "I", 2 => "II", 3 => "III", 4 => "IV", _ => n.ToString() };

        // Indexed by rarity, Common to Legendary.
        public static readonly float[] RarityMultiplier = { 1.0f, 1.5f, 2.25f, 3.5f };
        /// <summary>
        /// Same order as RarityMultiplier, indexed by rarity.
        /// </summary>
        public static readonly Color[] RarityColors =
        {
            new Color(0.85f, 0.85f, 0.85f),
            new Color(0.35f, 0.7f, 1.0f),
            new Color(0.75f, 0.4f, 1.0f),
            new Color(1.0f, 0.7f, 0.2f),
        };

        // Secondary weapon slots; signature weapons do not count toward them.
        public static int SecondaryWeaponSlots = 2;

        /// <summary>
        /// A fraction shows as a percent with up to one decimal (0.15 shows "+15% …"); a flat
        /// amount shows up to two decimals (20 shows "+20 …").
        /// </summary>
        private static string FormatBonus(StatType stat, float amount, bool percent)
        {
            string name = PlayerStats.DisplayName(stat);
            return percent || PlayerStats.ShowAsPercent(stat) ? $"+{amount * 100:0.#}% {name}" : $"+{amount:0.##} {name}";
        }
    }
}
