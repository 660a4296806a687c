using System.Collections;
using UnityEngine;
using BrateNo;

namespace BrateNo
{
    /// <summary>
    /// A barred door with a key in the lock and something worth taking on the other side: press it with
    /// the key in hand and the bars lift (the key stays yours). What was locked in is the
    /// prize — a free chest, a cache of your own gold at the next chest's price, a freed wizard who
    /// sells you one thing, or nothing but noise.
    /// </summary>
    public sealed class RoomLock : RoomObjective
    {
        public enum Prize { FreeChest, Cache, Wizard, Empty }

        public CastleKey key;
        [Tooltip("What it is (\"cell\", \"tomb\").")]
        public string what = "cell";
        [Tooltip("What lifts when it opens (the bars).")]
        public Transform door;
        public Prize prize;
        [Tooltip("Where the prize appears (floor).")]
        public Vector3 prizePoint;
        [Tooltip("A cache prize: this × the next chest's price.")]
        public float cacheShare = 0.8f;

        public override float Reach => 3.2f;
        /// <summary>
        /// Falls back to the room's point when no door is set.
        /// </summary>
        public override Vector3 InteractPoint => door != null ? door.position : point;

        public override string Prompt(Player player)
        {
            if (Done) return null;
            return Rooms.HasKey(key)
                ? $"Unlock the {what} with the {CastleRooms.KeyName(key)}"
                : $"Locked  \u00b7  the {CastleRooms.KeyName(key)} opens it ({CastleRooms.KeySource(key)})";
        }

        public override bool Ready(Player player) => Rooms.HasKey(key);
        public override MapIcon Icon => Done ? MapIcon.GateOpen : MapIcon.Door;
        public override Color Tint => Gold;
        public override WorldMap.Group MapGroup => WorldMap.Group.Ways;
        public override string MapLine => Done ? "opened" : "locked \u00b7 " + CastleRooms.KeyName(key);
        private static readonly Color Gold = new Color(1f, 0.8f, 0.3f);

        public override void Interact(Player player)
        {
            // The key is checked but never taken away.
            if (Done || !Rooms.HasKey(key)) return;
            // Done is set first, so a second press while the door is lifting does nothing.
            Done = true;
            Stingers.PlayAt(StingerId.Clank, InteractPoint, 1f, 30f, 0.9f, AudioBus.Effects);
            Stingers.PlayAt(StingerId.Grind, InteractPoint, 0.8f, 30f, 1.1f, AudioBus.Effects);
            if (door != null) Rooms.StartCoroutine(Lift(door));
            Vector3 p = Floor(prizePoint);
            switch (prize)
            {
                case Prize.FreeChest:
                    RunEconomy.Instance?.DropChest(p, free: true);
                    Callout($"THE {what.ToUpperInvariant()} OPENS: A FREE CHEST", Gold, 2f);
                    break;
                case Prize.Cache:
                    Rooms.PayCache(this, p, cacheShare);
                    break;
                case Prize.Empty:
                    Stingers.PlayAt(StingerId.Scream, p, 1f, 30f, Random.Range(0.9f, 1.1f), AudioBus.Effects);
                    Callout($"NOTHING IN THE {what.ToUpperInvariant()} BUT THE SCREAMING", new Color(0.7f, 0.85f, 1f), 1.8f);
                    break;
                default:
                    // the tomb's man: a wizard vendor, or a free chest where none can be placed.
                    Fx.Burst(FxKind.Puff, p + Vector3.up, new Color(0.55f, 0.45f, 0.8f), 22, 2.5f, 1.2f, 1.4f, 0.8f);
                    // An Epic vendor is tried 40% of the time; if that can't be placed, a Rare one
                    // is tried, then a free chest, so the prize never comes to nothing.
                    if (RunEconomy.Instance != null && (RunEconomy.Instance.PlaceVendor(p, Random.value < 0.4f ? Rarity.Epic : Rarity.Rare)
                            || RunEconomy.Instance.PlaceVendor(p, Rarity.Rare)))
                        Director?.ShowBanner("A WIZARD, FREED", "He'll sell you one thing for your trouble");
                    else RunEconomy.Instance?.DropChest(p, free: true);
                    break;
            }
        }

        /// <summary>The cell's bars rise out of the ground (then go).</summary>
        private static IEnumerator Lift(Transform t)
        {
            Vector3 floor = t.position, high = floor + Vector3.up * 3.6f;
            // Eases in over 1.2 s with a slight jitter; the door is hidden at the end, not snapped
            // to the top.
            for (float k = 0f; k < 1f; k += Time.deltaTime / 1.2f)
            {
                t.position = Vector3.Lerp(floor, high, k * k) + Random.insideUnitSphere * 0.03f;
                yield return null;
            }
            t.gameObject.SetActive(false);
        }

        /// <summary>Cheat: hand the cell its key and take what's behind it.</summary>
        public override void CheatComplete()
        {
            if (Done) return;
            // The key is handed over first so that Interact's key check passes.
            Rooms.GiveKey(key, 0f);
            Interact(Player.Instance);
        }
    }
}
