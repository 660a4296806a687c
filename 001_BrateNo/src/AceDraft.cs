using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Look-ahead card scoring for the Ace. Weights live on the active BotGenome.
    /// </summary>
    public static class AceDraft
    {
        /// <summary>
        /// Creates and installs a default genome on first use when none is active, so every later
        /// read sees the same instance.
        /// </summary>
        static BotGenome G => BotGenome.Active ?? (BotGenome.Active = new BotGenome());

        /// <summary>Desirability of one more unit of a stat right now: a base
        /// value for the run minute, scaled by the genome's want.</summary>
        public static float StatWant(StatType s, float minutes)
            => BaseWant(s, minutes) * G.Want(s);

        static float BaseWant(StatType s, float minutes)
        {
            switch (s)
            {
                case StatType.Damage:           return 10f;
                case StatType.AttackSpeed:      return 10f;
                case StatType.ProjectileCount:  return 9f;
                case StatType.Area:             return 8f;
                case StatType.CritChance:       return 7f;
                case StatType.Evasion:          return 7f;
                case StatType.CritDamage:       return 6f;
                // Survival stats gain value after minute 10, while XpGain, Greed and PickupRange
                // lose value at minutes 20, 15 and 10.
                case StatType.MaxHealth:        return minutes < 10f ? 5f : 7f;
                case StatType.Armor:            return minutes < 10f ? 5f : 7f;
                case StatType.HealthRegen:      return 5f;
                case StatType.MoveSpeed:        return 6f;
                case StatType.XpGain:           return minutes < 20f ? 9f : 3f;
                case StatType.Luck:             return 5f;
                case StatType.Greed:            return minutes < 15f ? 5f : 2f;
                case StatType.Duration:         return 4f;
                case StatType.PickupRange:      return minutes < 10f ? 5f : 2f;
                case StatType.ProjectileSpeed:  return 2f;
                case StatType.Difficulty:       return 1f;          // strictly stronger enemies
                default:                        return 1f;
            }
        }

        /// <summary>
        /// Indexed by rarity; out-of-range rarities clamp to the ends, so rarity 5 uses 3.5.
        /// </summary>
        static readonly float[] RarityMult = { 1f, 1.5f, 2.25f, 3.5f };

        /// <summary>Heuristic desirability of a card right now: boons by stat want,
        /// bonus bursts by rarity, transformations, perks, level-ups, new weapons,
        /// ability cards and sigils by genome weights, plus breakpoint progress.</summary>
        public static float Score(UpgradeOption o, float minutes)
        {
            // Null cards sort below every real card, so Pick and Best skip them as long as a real
            // card exists.
            if (o == null) return float.NegativeInfinity;
            float rm = RarityMult[Mathf.Clamp((int)o.Rarity, 0, RarityMult.Length - 1)];
            // A Rare boon with Damage want 1 scores 10 × 2.25 = 22.5.
            if (o.Boon is StatType b) return StatWant(b, minutes) * rm;
            // Bonus bursts ignore the genome and rarity multiplier: rarity index 2 gives a flat 6.
            if (o.Bonus) return 4f + (int)o.Rarity; // XP/gold burst
            string k = o.Key ?? "";
            var d = G;
            float base_;
            if (o.Transformation) base_ = 90f;
            else if (k.StartsWith("perk:")) base_ = d.cardPerk;
            else if (k.StartsWith("level:")) base_ = d.cardLevel + (IsSignature(k) ? d.cardSignature : 0f);
            else if (k.StartsWith("new:"))
            {
                // the first added weapon is weighted apart from later ones
                base_ = SharedWeapons() == 0 ? d.cardFirstWeapon : d.cardNewWeapon;
            }
            else if (k.StartsWith("ability:"))
            {   // an ability card that advances a breakpoint is weighted separately
                // Any Breakpoint above zero uses the break weight; sigils below instead separate
                // Breakpoint 1 and 2.
                base_ = o.Breakpoint > 0 ? d.cardAbilityBreak : d.cardAbility;
            }
            else if (k.StartsWith("sigil:"))
            {
                // sigils score by stat want plus a bonus for breakpoint progress
                if (Enum.TryParse<StatType>(k.Substring(6), out var bs))
                    base_ = StatWant(bs, minutes) * rm
                        + (o.Breakpoint == 2 ? d.sigilBreak2 : o.Breakpoint == 1 ? d.sigilBreak1 : 0f);
                else base_ = 5f * rm;
            }
            else base_ = 5f * rm;
            // Breakpoint progress: a completion takes priority over everything else.
            if (o.Completes != null) base_ += 100f;
            else if (o.Advances != null) base_ += d.cardAdvances;
            // The +100 for a completion outweighs the fixed bases here, such as 90 for a
            // transformation, unless genome weights are set larger.
            return base_;
        }

        /// <summary>The card with the best look-ahead score.</summary>
        public static int Pick(IList<UpgradeOption> hand, float minutes)
        {
            // An empty hand, or one of only null cards, still returns index 0, so callers must
            // check the count.
            int best = 0;
            float bs = float.NegativeInfinity;
            for (int i = 0; i < hand.Count; i++)
            {
                float s = Score(hand[i], minutes);
                // Strict comparison keeps the earliest card on ties.
                if (s > bs) { bs = s; best = i; }
            }
            return best;
        }

        /// <summary>The best score among the options in the hand.</summary>
        public static float Best(IList<UpgradeOption> hand, float minutes)
        {
            // Negative infinity for an empty hand, which is why ShouldReroll tests Count first.
            float bs = float.NegativeInfinity;
            foreach (var o in hand) bs = Mathf.Max(bs, Score(o, minutes));
            return bs;
        }

        /// <summary>Reroll a weak batch: true when the hand is non-empty and its
        /// best card scores below the genome's reroll threshold.</summary>
        public static bool ShouldReroll(IList<UpgradeOption> hand, float minutes)
            => hand.Count > 0 && Best(hand, minutes) < G.rerollBelow;

        /// <summary>Banish the least-wanted sigil below the genome's banish threshold.
        /// -1 when nothing here merits it (only plain stat sigils are candidates --
        /// never a breakpoint-progress sigil).</summary>
        public static int BanishTarget(IList<UpgradeOption> hand, float minutes)
        {
            int best = -1;
            // Starts at the threshold, so a sigil is chosen only when its want is strictly below
            // banishBelow; the lowest want wins.
            float worst = G.banishBelow;
            for (int i = 0; i < hand.Count; i++)
            {
                string k = hand[i].Key;
                if (k is null || !k.StartsWith("sigil:") || hand[i].Breakpoint > 0) continue;
                if (!Enum.TryParse<StatType>(k.Substring(6), out var s)) continue;
                float w = StatWant(s, minutes);
                if (w < worst) { worst = w; best = i; }
            }
            return best;
        }

        /// <summary>The shop choice: the best affordable, useful equipment card
        /// (highest tier index wins), or an affordable relic only when
        /// <paramref name="allowRelic"/> permits. -1 when nothing here is a good buy.</summary>
        public static int BestVendorOffer(EquipmentStation st, RunEconomy eco, bool allowRelic = false)
        {
            if (st == null || eco == null) return -1;
            long cash = eco.Wallet.Cash;
            // Returns st.Items.Count, one past the last item, as the relic's slot; a relic when
            // allowed and affordable beats every item.
            if (allowRelic && st.Relic != null && cash >= eco.RelicPrice) return st.Items.Count;
            var inv = EquipmentCombat.Inventory;
            int best = -1, bestTier = -1;
            for (int i = 0; i < st.Items.Count; i++)
            {
                var def = EquipmentCatalog.Get(st.Items[i]);
                if (def == null || def.Bargain) continue;
                // With no inventory, every item counts as addable.
                if (inv != null && !inv.CanAdd(def.Id)) continue;
                if (eco.ItemPrice(def.Id) > cash) continue;
                int t = (int)def.Tier;
                // Higher tier wins at any price; among equal tiers the first listed stays.
                if (t > bestTier) { bestTier = t; best = i; }
            }
            return best;
        }

        /// <summary>Cheapest useful equipment offer (bargains excluded) -- the
        /// wallet benchmark, since the shop picker prefers higher tier at any
        /// price. -1 when nothing useful is on offer.</summary>
        public static int CheapestUsefulPrice(EquipmentStation st, RunEconomy eco)
        {
            if (st == null || eco == null) return -1;
            var inv = EquipmentCombat.Inventory;
            int ca = -1;
            foreach (var id in st.Items)
            {
                var def = EquipmentCatalog.Get(id);
                if (def == null || def.Bargain) continue;
                if (inv != null && !inv.CanAdd(def.Id)) continue;
                int pr = eco.ItemPrice(def.Id);
                // Returns a price, not an index, despite matching BestVendorOffer's -1 for nothing
                // found.
                if (ca < 0 || pr < ca) ca = pr;
            }
            return ca;
        }

        /// <summary>Whether a level card's weapon type matches an owned weapon
        /// that is the player's signature weapon.</summary>
        static bool IsSignature(string levelKey)
        {
            var p = Player.Instance;
            if (p == null) return false;
            // Substring(6) drops the six-character "level:" prefix, and the rest is compared to
            // the weapon's runtime class name.
            string type = levelKey.Substring(6);
            foreach (var w in p.Weapons.Weapons)
                if (w.GetType().Name == type) return w.Signature;
            return false;
        }

        static int SharedWeapons()
        {
            var p = Player.Instance;
            if (p == null) return 0;
            int n = 0;
            // Counts only non-signature weapons, so the first "new:" card is judged while the
            // player holds nothing but signature weapons.
            foreach (var w in p.Weapons.Weapons) if (!w.Signature) n++;
            return n;
        }
    }
}
