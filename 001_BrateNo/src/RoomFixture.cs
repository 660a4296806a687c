/*
 * One RoomObjective class serves four fixtures, and `kind` picks the prompt, tint, map line and
 * Interact branch. Ready gates the forge on cash covering Price and the Signet on SignetFree.
 * Interact does nothing while the fixture is done or not ready. The altar grants draft charges,
 * the forge buys a queued upgrade through the wallet, and the map table reveals the castle and
 * marks every room objective and seal found. The Signet goes through TakeSignet: a client only
 * sends the request, while the host also broadcasts it and begins the woken trial.
 */
using UnityEngine;

namespace BrateNo
{
    // A fixture of the level's rooms.
    //
    //   What RoomFixture does: The things the rooms hold that are not props: the altar (one reroll,
    // one banish, one skip), the forge (its price the next chest's price × priceShare, a lucky hand
    // of cards), the map table (Color.white: neutral), and the King's Signet (it costs nothing: it
    // wakes the fight against his guard, and not while another fight is running; Ready() says why not).
    public sealed class RoomFixture : RoomObjective
    {
        /// <summary>
        /// The rectangle the map table hands to WorldMap.RevealArea: -150 to 56 on its first axis
        /// and 60 to 270 on its second.
        /// </summary>
        static readonly Rect CastleSide = Rect.MinMaxRect(-150f, 60f, 56f, 270f);
        public Kind kind;
        [Tooltip("The Signet: the trial it wakes (the King's Guard).")]
        public TrialRoom wakes;           // The Signet: the trial it wakes.
        [Tooltip("The forge: its price × the next chest's.")]
        public float priceShare = 1f;     // The forge: its price × the next chest's.

        public override float Reach => 3.6f;

        /// <summary>
        /// Zero without an economy. Otherwise it is the chest price times priceShare, rounded, with
        /// a floor of 10. For example, ChestPrice 85 at share 1 gives 85, and ChestPrice 6 gives
        /// 10.
        /// </summary>
        int Price => RunEconomy.Instance == null ? 0
            : Mathf.Max(10, Mathf.RoundToInt(RunEconomy.Instance.ChestPrice * priceShare));

        public override string Prompt(Player player)
        {
            if (Done) return null;
            switch (kind)
            {
                case Kind.Altar: return "Pray at the altar  ·  one reroll, one banish, one skip";
                case Kind.Forge: return $"Temper at the forge  ·  ${Price} for a lucky hand of cards";
                case Kind.MapTable:
                    return "Study the map of the castle  ·  its walls, its crypts and every room in them go on your map";
                default:
                    return SignetFree ? "Take the King's Signet  ·  his guard will wake" :
                        "The King's Signet  ·  not while another fight holds the castle";
            }
        }

        // Nothing wakes while another fight holds the castle.
        bool SignetFree => Rooms.Allowed && (CastleRooms.RunningTrial == null || CastleRooms.RunningTrial == wakes);

        /// <summary>
        /// The altar and map table always pass. The Signet passes only when SignetFree holds, so
        /// Interact refuses it during another fight.
        /// </summary>
        public override bool Ready(Player player)
        {
            // With no RunEconomy the forge is never ready, whatever its price.
            if (kind == Kind.Forge)
                return RunEconomy.Instance != null && RunEconomy.Instance.Wallet.Cash >= Price;
            return kind != Kind.Signet || SignetFree;
        }

        public override MapIcon Icon => MapIcon.Flame;

        public override Color Tint
        {
            get
            {
                switch (kind)
                {
                    case Kind.Altar: return new Color(0.45f, 0.8f, 1f);
                    case Kind.Forge: return new Color(1f, 0.5f, 0.15f);
                    case Kind.MapTable: return Color.white;
                    default: return new Color(1f, 0.82f, 0.3f);    // The Signet: the trial's gold.
                }
            }
        }

        public override WorldMap.Group MapGroup => WorldMap.Group.Chests;   // The castle's pricey spots.

        public override string MapLine
        {
            get
            {
                if (Done) return "used";
                switch (kind)
                {
                    case Kind.Altar: return "altar · draft charges";
                    case Kind.Forge: return "forge · a lucky hand";
                    case Kind.MapTable: return "map table · the whole castle";
                }
                return "the King's Signet";
            }
        }

        public override void Interact(Player player)
        {
            if (Done || !Ready(player)) return;
            switch (kind)
            {
                case Kind.Altar:
                    // Without a DraftCharges instance the altar returns before Done is set, so it
                    // stays usable.
                    var charges = DraftCharges.Current;
                    if (charges == null) return;
                    Done = true;
                    var up = point + Vector3.up * 2f;
                    charges.Grant(DraftCharge.Reroll, 1, up);
                    charges.Grant(DraftCharge.Banish, 1, up);
                    charges.Grant(DraftCharge.Skip, 1, up);
                    Stingers.Play(StingerId.Bell, 0.8f, 0.9f, AudioBus.Effects);
                    Fx.Burst(FxKind.Spark, up, new Color(0.45f, 0.8f, 1f), 24, 4f, 0.18f, 1f, 0.6f);
                    break;
                case Kind.Forge:
                    var economy = RunEconomy.Instance;
                    var gm = GameManager.Instance;
                    if (economy == null || gm == null) return;
                    // When Purchase returns false, Done stays false and the forge can be tried
                    // again once the player has the cash.
                    if (!economy.Wallet.Purchase(Price, () => { gm.QueueUpgrade(1f, "THE FORGE"); return true; })) return;   // Refused.
                    Done = true;
                    Stingers.PlayAt(StingerId.Clank, point, 1f, 30f, 0.8f, AudioBus.Effects);
                    Fx.Burst(FxKind.Spark, point + Vector3.up * 1.2f, new Color(1f, 0.5f, 0.15f), 30, 6f, 0.15f, 0.8f, 0.4f);
                    break;
                case Kind.MapTable:
                    Done = true;
                    WorldMap.RevealArea(CastleSide);
                    // Marks every room objective found, not just this one, so each appears on the
                    // map.
                    foreach (var objective in CastleRooms.All) objective.Found = true;
                    if (Director != null) foreach (var seal in Director.seals) seal.found = true;
                    Director?.ShowBanner("THE MAP OF THE CASTLE", "Every room, every seal, the crypts beneath: on your map (M)");
                    Stingers.Play(StingerId.Whisper, 0.7f, 1f, AudioBus.Effects);
                    Fx.Burst(FxKind.Spark, point + Vector3.up * 1.5f, Color.white, 20, 2f, 0.12f, 1.2f, 0.6f);
                    break;
                default:
                    // A client takes nothing here; it only sends action 0 through CastleRooms.Net.
                    // The Signet is then taken when that action reaches ApplyNet or HostRequest.
                    if (Coop.IsClient) { CastleRooms.Net(this, 0); break; }
                    TakeSignet(true);
                    break;
            }
        }

        /// <summary>
        /// The Done check makes a repeated request or broadcast harmless. Only the host call
        /// broadcasts and begins the trial, so a client's own call never starts the fight.
        /// </summary>
        void TakeSignet(bool host)
        {
            if (Done) return;
            Done = true;
            Rooms.GiveKey(CastleKey.Signet);
            Stingers.Play(StingerId.Choir, 0.7f, 0.8f, AudioBus.Effects);
            Fx.Burst(FxKind.Spark, point + Vector3.up * 1.5f, new Color(1f, 0.82f, 0.3f), 20, 3f, 0.15f, 1f, 0.4f);
            if (!host) return;
            CastleRooms.Net(this, 0);
            wakes?.Begin();
        }

        /// <summary>
        /// Only action 0 on a Signet does anything; any other action or kind is ignored.
        /// </summary>
        public override void ApplyNet(int action) { if (action == 0 && kind == Kind.Signet) TakeSignet(false); }
        public override void HostRequest(int action) { if (action == 0 && kind == Kind.Signet) TakeSignet(true); }
        /// <summary>
        /// The Signet goes straight to TakeSignet and skips the SignetFree check in Ready. The
        /// forge is first given cash equal to Price so that Ready passes and Purchase can succeed.
        /// </summary>
        public override void CheatComplete()
        {
            if (kind == Kind.Signet)
            {
                TakeSignet(!Coop.IsClient);
                return;
            }
            if (kind == Kind.Forge)
            {
                RunEconomy.Instance?.CheatCash(Price);
                Interact(Player.Instance);
                return;
            }
            Interact(Player.Instance);
        }

        public enum Kind
        {
            Altar,      // One reroll, one banish, one skip.
            Forge,      // A lucky hand, for the next chest's price.
            Signet,     // The King's: his guard.
            MapTable    // The whole castle, at no cost.
        }
    }
}
