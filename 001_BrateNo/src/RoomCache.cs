/*
 * Places a crate with a gold light at the objective's point when it is attached. While it is
 * unopened and the player is close on the same floor, it throws gold sparks. Opening it marks it
 * done, turns the light off and has Rooms pay out `share` of the chest price. The prompt shows the
 * estimate from CastleRooms.CacheAmount(share).
 */
using UnityEngine;

namespace BrateNo
{
    // The hidden cache.
    //
    //   What RoomCache does: The pile of loot in a side room. Opening it pays out about `share` × the
    // next chest's price.
    public sealed class RoomCache : RoomObjective
    {
        [Tooltip("What [F] says (\"Loot the crates\").")]
        public string what = "Loot it";   // What [F] says ("Loot the crates").
        [Tooltip("× the next chest's price.")]
        public float share = 0.6f;        // × the next chest's price.
        static readonly Color Gold = new Color(1f, 0.8f, 0.3f);

        Light glint;
        /// <summary>
        /// Time before which no spark burst plays. Tick moves it 0.7 s ahead on each check, so
        /// bursts come at most every 0.7 s.
        /// </summary>
        float nextSpark;

        public override float Reach => 3f;

        public override string Prompt(Player player)
            => Done ? null : $"{what}  ·  about ${CastleRooms.CacheAmount(share)}";

        public override MapIcon Icon => MapIcon.Coin;
        public override Color Tint => Gold;
        public override WorldMap.Group MapGroup => WorldMap.Group.Chests;

        public override string MapLine => Done ? "looted" : "cash";

        protected override void OnAttach()
        {
            var crate = VoxelProps.Place(Rooms.transform, VoxelProps.Crate(1), point,
                UnityEngine.Random.Range(0f, 360f), 0.7f, false, default(Vector3), "Cache");
            glint = VoxelProps.AddLight(crate, Vector3.up * 1.2f, Gold, 4.5f, 1.4f, 0.25f);
            Director?.GetComponent<LevelLights>()?.Collect(crate);
        }

        public override void Tick(Player player, float dt, bool host)
        {
            if (Done || Time.time < nextSpark) return;
            nextSpark = Time.time + 0.7f;
            // Sparks only within 12 units of flat distance and within SameLevel's tolerance of 6,
            // so a player on the floor above or below sees none.
            if (Flat(player.Position, point) < 12f && SameLevel(point, player.Position, 6f))
                Fx.Burst(FxKind.Spark, point + Vector3.up * 0.9f, Gold, 3, 1.5f, 0.12f, 0.6f, 0.5f);
        }

        public override void Interact(Player player)
        {
            if (Done) return;
            // Done is set before paying, so a repeated call stops at the check above and the cache
            // pays once.
            Done = true;
            if (glint != null) glint.enabled = false;
            Rooms.PayCache(this, point, share);
        }

        public override void CheatComplete() => Interact(Player.Instance);
    }
}
