using UnityEngine;
using Debug = UnityEngine.Debug;
using System.Collections.Generic;

namespace BrateNo
{
    /// <summary>
    /// Limited mulligans for the level-up screen (and for a torch's boon): redraw the hand, strike
    /// one card from the pool for the rest of the run, or pass for cash. You start with two rerolls
    /// and one each of the others; the merchant sells more and kills drop them. Reroll and Banish
    /// re-deal the pending choice; Skip closes it and pays out. All three work on a torch's three
    /// boons, which are the same card hand.
    /// </summary>
    public sealed class DraftCharges
    {
        const float PriceGrowth = 1.5f;
        const float SkipCashShare = 0.1f;
        const int MinSkipCash = 10;

        /// <summary>
        /// Starting counts and price shares are indexed by DraftCharge: Reroll, Banish, Skip.
        /// Names, Keys and Colors follow the same order.
        /// </summary>
        static readonly int[] Start = { 2, 1, 1 };
        static readonly float[] PriceShare = { 0.75f, 1.25f, 0.5f };
        public static readonly string[] Names = { "Reroll", "Banish", "Skip" };
        public static readonly string[] Keys = { "R", "B", "X" };
        public static readonly Color[] Colors =
        {
            new Color(0.45f, 0.8f, 1f),
            new Color(1f, 0.45f, 0.4f),
            new Color(0.8f, 0.8f, 0.85f),
        };

        public static DraftCharges Current =>
            GameManager.Instance != null ? GameManager.Instance.Draft : null;

        /// <summary>
        /// Each instance starts from its own copy of Start, so spending charges never changes the
        /// shared defaults.
        /// </summary>
        readonly int[] count = (int[])Start.Clone();
        readonly int[] bought = new int[3];
        readonly HashSet<string> banished = new HashSet<string>();

        public bool BanishArmed { get; private set; }
        public string ShopMessage { get; private set; } = "";

        /// <summary>How many cards have been struck from the pool so far this run.</summary>
        public int BanishedCount => banished.Count;

        public int Count(DraftCharge c) => count[(int)c];
        public bool IsBanished(string key) => key != null && banished.Contains(key);

        // ---- Earning / losing -------------------------------------------------------

        /// <summary>Give the player some charges (kill drops, in-run rewards); pops a + over them.</summary>
        public void Grant(DraftCharge c, int n, Vector3 at)
        {
            // Zero or negative grants do nothing, so a grant can never take charges away or show a
            // "+0" popup.
            if (n <= 0) return;
            count[(int)c] += n;
            DamagePopups.Spawn(at + Vector3.up * 2.0f, $"+{n} {Names[(int)c].ToUpperInvariant()}",
                Colors[(int)c], 1.3f);
        }

        // ---- Using them on the level-up screen -------------------------------------

        static bool OnHand(GameManager gm) =>
            gm.State == GameState.LevelUp && gm.RevealIndex < 0;

        /// <summary>
        /// Reroll and banish also need a rolled hand. Skip doesn't, so it can pass on a choice that
        /// was never rolled.
        /// </summary>
        public bool CanReroll(GameManager gm) => count[(int)DraftCharge.Reroll] > 0 && OnHand(gm) && gm.ChoiceRolled;
        public bool CanBanish(GameManager gm) => count[(int)DraftCharge.Banish] > 0 && OnHand(gm) && gm.ChoiceRolled;
        public bool CanSkip(GameManager gm) => count[(int)DraftCharge.Skip] > 0 && OnHand(gm);

        /// <summary>What a skip pays out: a tenth of a chest's price, and never under $10.</summary>
        public static int SkipCash =>
            RunEconomy.Instance != null
                ? Mathf.Max(MinSkipCash, Mathf.RoundToInt(RunEconomy.Instance.ChestPrice * SkipCashShare))
                : 0;

        /// <summary>
        /// Handles the keys on the level-up card screen: R reroll, B arm the banish step then the
        /// card number, X skip. Returns true if it used one of them this frame.
        /// </summary>
        public bool HandleInput(GameManager gm)
        {
            if (BotInput.Active || !OnHand(gm))
            {
                BanishArmed = false;
                return false;
            }
            // While banish is armed, a card-number key banishes that card instead of picking it,
            // so this branch must run before the ready check and before anything else that reads
            // the number keys.
            if (BanishArmed)
            {
                for (int i = 0; i < gm.Choices.Count; i++)
                    if (GameInput.ChoicePressed(i))
                    {
                        Banish(gm, i);
                        return true;
                    }
                // Pressing banish again or back disarms it and uses up the press, so the same key
                // press doesn't fall through and re-arm banish below.
                if (GameInput.BanishPressed || GameInput.BackPressed)
                {
                    BanishArmed = false;
                    Sfx.Play(SfxId.Click, 0.5f, 1.0f);
                    return true;
                }
            }
            // The three actions wait until the hand is ready to take input; an armed banish can
            // still be cancelled or aimed before that.
            if (!gm.ChoiceReady) return false;
            if (GameInput.RerollPressed) { Reroll(gm); return true; }
            if (GameInput.BanishPressed) { ArmBanish(gm); return true; }
            if (GameInput.SkipPressed) { Skip(gm); return true; }
            return false;
        }

        public void Reroll(GameManager gm)
        {
            if (!CanReroll(gm)) { Refuse(); return; }
            // The charge is spent before the re-roll. The current hand is passed in as the list to
            // fill.
            count[(int)DraftCharge.Reroll]--;
            BanishArmed = false;
            UpgradeSystem.Roll(Player.Instance, gm.choicesPerUpgrade, gm.ChoiceLuck, gm.Choices);
            Sfx.Play(SfxId.Whoosh, 0.55f, 1.25f);
            gm.Redeal();
        }

        public void ArmBanish(GameManager gm)
        {
            if (BanishArmed) { BanishArmed = false; Sfx.Play(SfxId.Click, 0.5f, 1.0f); return; }
            if (!CanBanish(gm)) { Refuse(); return; }
            BanishArmed = true;
            // Pause the autopick so the player can poke around at the cards first.
            gm.HoldAutoPick();
            Sfx.Play(SfxId.Click, 0.6f, 0.8f);
        }

        public void Banish(GameManager gm, int index)
        {
            BanishArmed = false;
            // Banish is disarmed before the checks, so a refused banish (bad index, card with no
            // key) also leaves the armed state.
            if (!CanBanish(gm) || index < 0 || index >= gm.Choices.Count || gm.Choices[index].Key == null)
            { Refuse(); return; }

            UpgradeOption gone = gm.Choices[index];
            count[(int)DraftCharge.Banish]--;
            // Banished cards are tracked by key, so banishing a second copy with the same key adds
            // nothing and BanishedCount stays the same.
            banished.Add(gone.Key);
            Debug.Log($"[Build] Banished {gone.Key} ({gone.Title}) for the run");

            // Deal a replacement into that slot if there is an unseen card left; otherwise the
            // hand just gets smaller. Either way the picked card stays out.
            UpgradeOption replacement = UpgradeSystem.RollOne(Player.Instance, gm.ChoiceLuck, gm.Choices);
            // The replacement takes the banished card's slot, so the other cards keep their
            // numbers. With no replacement the hand shrinks by one and later cards move down a
            // number.
            if (replacement != null) gm.Choices[index] = replacement;
            else gm.Choices.RemoveAt(index);

            Sfx.Play(SfxId.Poof, 0.7f, 0.8f);
            // If banishing the last card empties the hand, nothing is left to re-deal, so the
            // choice is closed instead.
            if (gm.Choices.Count == 0) { gm.DismissChoice(); return; }
            gm.Redeal();
        }

        /// <summary>
        /// Sit this level-up out: no card is taken, and the player gets cash instead.
        /// </summary>
        public void Skip(GameManager gm)
        {
            if (!CanSkip(gm)) { Refuse(); return; }
            count[(int)DraftCharge.Skip]--;
            BanishArmed = false;
            // If there is no economy, SkipCash is 0. The charge is still spent and the choice
            // still closes, but nothing is paid.
            int cash = SkipCash;
            var econ = RunEconomy.Instance;
            if (cash > 0 && econ != null)
            {
                econ.Wallet.Earn(cash);
                if (Player.Instance != null)
                    DamagePopups.Spawn(Player.Instance.Position + Vector3.up * 2.4f,
                        $"SKIPPED  +{cash} CASH", new Color(1f, 0.8f, 0.3f), 1.1f);
            }
            Sfx.Play(SfxId.Whoosh, 0.45f, 0.8f);
            gm.DismissChoice();
        }

        static void Refuse() => Sfx.Play(SfxId.Click, 0.7f, 0.6f);

        // ---- The merchant's stock ---------------------------------------------------

        /// <summary>Next charge of this kind: a fraction of a common card's price, up 50% on the last one.</summary>
        public int Price(DraftCharge c)
        {
            if (RunEconomy.Instance == null) return 0;
            float set = RunEconomy.Instance.VendorItemPrice(Rarity.Common) * PriceShare[(int)c];
            // Each purchase raises the price by 1.5x. If a common card costs 100, rerolls cost 75,
            // then 113 (112.5 rounded), then 169.
            return Mathf.RoundToInt(set * Mathf.Pow(PriceGrowth, bought[(int)c]));
        }

        /// <summary>The shop card's description of a charge, including what the key does mid-choice.</summary>
        public string Explain(DraftCharge c)
        {
            string use = c switch
            {
                DraftCharge.Reroll => $"Throws away the level-up hand and deals you a fresh one. Press {KeyBindings.Prompt(GameAction.Restart, "?")} on the card screen.",
                DraftCharge.Banish => $"Takes one level-up card out of the pool for the rest of the run and deals a new card in its place. On the card screen press {KeyBindings.Prompt(GameAction.Banish, "?")}, then the card's number (or click it).",
                _ => $"Passes on a level-up hand without picking and pays you ${SkipCash} cash instead. Press {KeyBindings.Prompt(GameAction.Skip, "?")} on the card screen. Works on a torch's boons too.",
            };
            // A growth of 1.5 shows as "50% more".
            return use + $"\n<color=#aaaaaa>You have {count[(int)c]}. Buying one here doesn't use up the vendor's sale; each costs {Mathf.RoundToInt(PriceGrowth * 100 - 100)}% more than the last.</color>";
        }

        public bool Buy(DraftCharge c)
        {
            var econ = RunEconomy.Instance;
            // Charges can only be bought during the Shopping state.
            if (econ == null || GameManager.Instance == null
                || GameManager.Instance.State != GameState.Shopping) return false;
            int cost = Price(c);
            // The count and purchase tally go up only inside the purchase callback, so a failed
            // payment leaves the next price unchanged.
            if (!econ.Wallet.Purchase(cost, () => { count[(int)c]++; bought[(int)c]++; return true; }))
            {
                ShopMessage = $"Not enough cash for a {Names[(int)c].ToLowerInvariant()} (${cost:N0}).";
                Refuse();
                return false;
            }
            ShopMessage = $"+1 {Names[(int)c]}  ·  you have {count[(int)c]}";
            Sfx.Play(SfxId.Ding, 0.5f, 1.2f, 0f);
            Debug.Log($"[Economy] bought a {Names[(int)c]} charge for {cost}; wallet {econ.Wallet.Cash}");
            return true;
        }

        public void ClearShopMessage() => ShopMessage = "";
    }
}
