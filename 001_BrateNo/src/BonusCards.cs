using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Cards every player gets, whatever they are playing with: cash, a free chest, a heal,
    /// rerolls, a banish. Nothing here touches a weapon or a perk — these are offered once those
    /// are all taken, so a full build still arrives at a decision.
    /// </summary>
    public static class BonusCards
    {
        // Fraction of the price a chest is charging right now, with a floor.
        private const float CashShare = 0.30f;
        /// <summary>
        /// Worked number: with a chest price of 200 the card pays 60; below a price of about 84 the
        /// floor of 25 takes over.
        /// </summary>
        private const int MinCash = 25;

        // Flat max HP added on top of the full heal.
        private const float SecondWindHealth = 15f;

        // How many rerolls one Loaded Dice grants.
        private const int LoadedDiceRerolls = 2;

        // Draft weights of the bonus cards.
        private const float CashWeight = 3f;
        private const float ChestWeight = 0.6f;
        private const float HealWeight = 2f;
        private const float RerollWeight = 1.4f;
        private const float BanishWeight = 1f;

        public static void Add(Player player, List<(UpgradeOption, float)> into)
        {
            // Only a run with an economy has a wallet and chests to drop.
            var economy = RunEconomy.Instance;

            if (economy != null)
            {
                // The amount is fixed when the card is offered, so the text shown and the cash
                // paid always agree even if the chest price changes before it is picked.
                int cash = Mathf.Max(MinCash, Mathf.RoundToInt(economy.ChestPrice * CashShare));
                into.Add((Card("Pocket Change",
                    $"+${cash} cash", Rarity.Rare, "cash", delegate
                    {
                        // Looked up again at pick time, so a run whose economy has gone by then
                        // pays nothing instead of throwing.
                        RunEconomy.Instance?.Wallet.Earn(cash);
                        Popup(player, $"+{cash} CASH", new Color(1f, 0.8f, 0.3f));
                    }), CashWeight));

                into.Add((Card("Lucky Find",
                    "A free chest drops beside you.", Rarity.Legendary, "chest", delegate
                    {
                        // The live player is read at pick time rather than the one the card was
                        // built for, and nothing drops if either it or the economy is gone.
                        var owner = Player.Instance;

                        if (owner == null || RunEconomy.Instance == null) return;

                        // Ahead along the camera's flattened view, or the player's own facing without a camera.
                        Camera cam = Camera.main;
                        Vector3 ahead = cam != null
                            ? Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized
                            : owner.transform.forward;
                        // Looking straight down flattens the camera forward to nearly zero, and
                        // normalizing that gives no usable direction, so world forward stands in.
                        if (ahead.sqrMagnitude < 0.01f)
                        {
                            ahead = Vector3.forward;
                        }

                        // Land the chest on the ground ahead; without a hit it drops just below the player.
                        Vector3 at = owner.Position + Vector3.down * 0.9f;
                        // The ray starts 2.5 ahead and 2 up and reaches 8 down, so ground up to 6
                        // below the player still counts; the Ignore Raycast layer and triggers are
                        // left out.
                        if (Physics.Raycast(owner.Position + ahead * 2.5f + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 8f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                        {
                            at = hit.point;
                        }

                        RunEconomy.Instance.DropChest(at, true, false);
                    }), ChestWeight));
            }

            // Offered in every run, with or without an economy, so the pool is never empty of
            // bonus cards.
            into.Add((Card("Second Wind",
                $"Heal to full and +{SecondWindHealth:0} Max HP.", Rarity.Common, "heal", delegate
                {
                    // Max HP is raised before the heal so the heal fills the new, larger maximum.
                    player.Stats.AddFlat(StatType.MaxHealth, SecondWindHealth);
                    player.Health.Heal(player.Health.Max, true, true);
                }), HealWeight));

            into.Add((Card("Loaded Dice",
                $"+{LoadedDiceRerolls} rerolls for the level-up cards (R).", Rarity.Rare, "reroll", delegate
                {
                    // With no draft charges present the card does nothing; its weight is still
                    // counted in the draft.
                    DraftCharges.Current?.Grant(DraftCharge.Reroll, LoadedDiceRerolls, player.Position);
                }), RerollWeight));

            into.Add((Card("Clean Slate",
                "+1 banish: take a card out of the pool for good (B).", Rarity.Epic, "banish", delegate
                {
                    DraftCharges.Current?.Grant(DraftCharge.Banish, 1, player.Position);
                }), BanishWeight));
        }

        /// <summary>
        /// Every bonus card gets the shared footnote, a "bonus:" key prefix and the Bonus flag,
        /// which keeps its key apart from weapon and perk keys.
        /// </summary>
        private static UpgradeOption Card(string title, string description, Rarity rarity, string key, Action apply)
        {
            return new UpgradeOption
            {
                Title = title,
                Description = description + "\n<color=#8c8c9c>Your weapons and perks are all taken.</color>",
                Rarity = rarity,
                Label = "BONUS",
                LabelColor = UpgradeSystem.RarityColors[(int)rarity],
                Apply = apply,
                Key = "bonus:" + key,
                Bonus = true,
            };
        }

        // Text pops above the player's head.
        private static void Popup(Player player, string text, Color color)
        {
            if (player != null)
            {
                DamagePopups.Spawn(player.Position + Vector3.up * 2.4f, text, color, 1.2f);
            }
        }
    }
}
