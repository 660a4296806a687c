using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Chests and vendors. `Title` names the station: a chest by whether it is
    /// free, a vendor by its tier.
    /// </summary>
    public sealed class EquipmentStation : MonoBehaviour
    {
        public StationKind Kind;
        public Rarity Tier;
        public bool Free, Plain, Exhausted;
        public GoldenChest Chest;
        public string Relic;
        public readonly System.Collections.Generic.List<int> Items = new System.Collections.Generic.List<int>();

        public string Title => Kind == StationKind.Chest
            ? (Free ? "Free Chest" : "Chest")
            : VendorName(Tier);

        public static string VendorName(Rarity tier)
        {
            switch (tier)
            {
                case Rarity.Legendary: return "The Velvet Fence";
                case Rarity.Epic: return "The Hollow Hermit";
                case Rarity.Rare: return "Trenchcoat Salesman";
                default: return "Junk Peddler";
            }
        }

        // How far out the ground must stay level under each prop, and how much
        // height difference still counts as level.
        const float ChestReach = 1.05f, VendorReach = 2f, LevelSlack = 0.2f;

        public static bool ChestFits(Vector3 ground) => LevelAround(ground, ChestReach);
        public static bool VendorFits(Vector3 ground) => LevelAround(ground, VendorReach);

        /// <summary>
        /// Does the ground hold still over `reach`? A point test can't tell a
        /// level stretch from the top of a ridge, so probe rings outward until
        /// a sample fails.
        /// </summary>
        static bool LevelAround(Vector3 ground, float reach)
        {
            if (!LevelUnder(ground, 0f, 0f)) return false;
            // Ring count is reach divided by a 0.6 step, rounded up: a chest reach of 1.05 gives 2
            // rings at 0.525 and 1.05, and a vendor reach of 2 gives 4 rings spaced 0.5 apart.
            for (int radius = Mathf.CeilToInt(reach / 0.6f), ring = 1; ring <= radius; ring++)
            {
                float d = reach * ring / radius;
                // Ring spacing keeps neighbouring samples about 0.6 apart along the circumference,
                // with at least 6 per ring. A ring at distance 2 gets ceil(12.57 / 0.6) = 21
                // samples.
                int samples = Mathf.Max(6, Mathf.CeilToInt(2f * Mathf.PI * d / 0.6f));
                for (int s = 0; s < samples; s++)
                {
                    // Odd rings shift by half a step so their samples fall between those of the
                    // ring inside, leaving no straight radial gap unprobed.
                    float a = (s + 0.5f * (ring & 1)) * Mathf.PI * 2f / samples;
                    if (!LevelUnder(ground, Mathf.Cos(a) * d, Mathf.Sin(a) * d)) return false;
                }
            }
            return true;
        }

        static bool LevelUnder(Vector3 ground, float dx, float dz)
        {
            // The ray starts 2 above the ground height and reaches 2.2, so it only finds surfaces
            // from 2 above to 0.2 below. A drop-off deeper than that counts as a miss and fails
            // the test.
            if (!Physics.Raycast(new Vector3(ground.x + dx, ground.y + 2f, ground.z + dz),
                    Vector3.down, out RaycastHit probe, 2.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return false;
            // Both the height and the slope have to pass. A normal.y of 0.7 or more allows a tilt
            // of up to about 45 degrees.
            return Mathf.Abs(probe.point.y - ground.y) <= LevelSlack && probe.normal.y >= 0.7f;
        }

        /// <summary>
        /// Searches rings outward from `near` for ground a chest fits on. A
        /// candidate off the centre must lie within a step of the centre's
        /// height and be reachable without a wall in between (Linecast). When
        /// no ring holds a fitting spot, `near` is returned unchanged.
        /// </summary>
        public static Vector3 LevelChestSpot(Vector3 near)
        {
            // Only used if the centre probe misses. After that, the height of the first hit at
            // ring 0 becomes the reference.
            float first = near.y;
            for (int ring = 0; ring <= 6; ring++)
            {
                // Ring 0 is the centre point alone. Ring n has 8n samples at radius n, so ring 6
                // tries 48 points and the search tries 169 in all.
                int samples = Mathf.Max(1, ring * 8);
                for (int s = 0; s < samples; s++)
                {
                    // Each ring is rotated by 0.37 rad so its samples do not line up with the
                    // samples of the ring inside.
                    float a = ring * 0.37f + s * Mathf.PI * 2f / samples;
                    var candidate = near + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ring;
                    if (!Physics.Raycast(candidate + Vector3.up * 2f, Vector3.down, out RaycastHit hit,
                            4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                    // The candidate drops to the surface the ray hit. It has to be on the ground
                    // before the height and fit checks run.
                    candidate.y = hit.point.y;
                    if (ring == 0) first = candidate.y;
                    // Past ~a knee off the first patch it is a ledge, not a step.
                    else if (Mathf.Abs(candidate.y - first) > 1.1f
                             || Physics.Linecast(near + Vector3.up, candidate + Vector3.up,
                                 Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                    if (ChestFits(candidate)) return candidate;
                }
            }
            // The first spot that fits wins. When nothing fits, the caller gets its own point back
            // and the chest may stand on uneven ground.
            return near;
        }

        public static EquipmentStation CreateChest(Vector3 ground, bool free)
        {
            // The GameObject name differs from Title, which reads "Chest" for a paid chest.
            var go = new GameObject(free ? "Free Chest" : "Item Chest");
            go.transform.SetParent(World.Root);
            go.transform.position = ground;
            go.transform.rotation = Quaternion.Euler(0, Random.Range(0f, 360f), 0);
            var station = go.AddComponent<EquipmentStation>();
            station.Kind = StationKind.Chest;
            station.Free = free;
            station.Chest = GoldenChest.Create(go.transform);
            // Raises the chest model 0.6 above the station pivot, which sits on the ground.
            station.Chest.transform.localPosition = new Vector3(0, 0.6f, 0);
            return station;
        }

        public static EquipmentStation CreateVendor(Vector3 ground, Rarity tier)
        {
            var go = new GameObject(VendorName(tier));
            go.transform.SetParent(World.Root);
            go.transform.position = ground;
            go.transform.rotation = Quaternion.Euler(0, Random.Range(0f, 360f), 0);
            var station = go.AddComponent<EquipmentStation>();
            station.Kind = StationKind.Vendor;
            station.Tier = tier;
            VendorWizard.Build(go.transform, tier);
            return station;
        }
    }

    /// <summary>
    /// Guaranteed drops rolled against catalog source tags: an undiscovered,
    /// eligible item of the given source that is not already lying in the
    /// world. A boss roll falls back to the Hunt pool when its own is empty.
    /// A failed roll allocates nothing.
    /// </summary>
    public sealed class VaultDrop : MonoBehaviour
    {
        /// <summary>
        /// These are probabilities in [0, 1] checked against Random.value. A value of 1 makes the
        /// roll always pass, and 0 makes it never pass.
        /// </summary>
        public static float BossChance = 1f, WardenChance = 0.5f, DemiBossChance = 0.35f;

        /// <summary>
        /// Declared but not read anywhere in this class.
        /// </summary>
        public static float KinChance = 0.00025f;

        const float PickupRadius = 2.2f;
        const float PullRadius = 7f;

        int item;
        bool claimed;

        /// <summary>
        /// Clears the static list when the play session starts so that stale ids do not carry over
        /// while domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => lying.Clear();

        public static VaultDrop Roll(Vector3 ground, float chance, VaultSource from, string shout = "RARE DROP!")
        {
            // The roll is decided before the pool is built, so a failed roll allocates no list.
            if (!Progression.Tracking || Player.Instance == null || Random.value >= chance) return null;
            var pool = new System.Collections.Generic.List<int>();
            Fill(pool, from);
            // The fallback to the Hunt pool only applies to boss rolls. Every other source returns
            // null when its pool is empty.
            if (pool.Count == 0 && from == VaultSource.Boss) Fill(pool, VaultSource.Hunt);
            return pool.Count > 0 ? Spawn(pool[Random.Range(0, pool.Count)], ground, shout) : null;
        }

        /// <summary>
        /// Holds the ids of drops currently in the world so the same item cannot drop twice at
        /// once. Spawn adds each id, and Claim and OnDestroy remove it.
        /// </summary>
        static readonly System.Collections.Generic.List<int> lying =
            new System.Collections.Generic.List<int>();

        static void Fill(System.Collections.Generic.List<int> pool, VaultSource from)
        {
            // An item is pooled only if it matches the source, is not yet discovered, is eligible
            // for the player and is not already lying in the world.
            foreach (var item in EquipmentCatalog.All)
                if (Progression.Source(item) == from && !Progression.Discovered(item.Id)
                    && item.Eligible(Player.Instance) && !lying.Contains(item.Id)) pool.Add(item.Id);
        }

        /// <summary>
        /// Called directly, Spawn does not check the lying list or discovery, so the same item can
        /// be spawned twice.
        /// </summary>
        public static VaultDrop Spawn(int itemId, Vector3 ground, string shout = "RARE DROP!")
        {
            var def = EquipmentCatalog.Get(itemId);
            if (def == null) return null;
            // Snaps to a floor found anywhere from 3 above down to 9 below. On a miss, the given
            // point is kept.
            if (Physics.Raycast(ground + Vector3.up * 3f, Vector3.down, out RaycastHit floor,
                12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                ground = floor.point;
            var colour = def.TierColor;
            var bright = Color.Lerp(colour, Color.white, 0.35f);

            var go = new GameObject("Vault Drop: " + def.Name);
            var stage = StageDirector.Current;
            // The drop is parented to the active stage when there is one, so it goes away along
            // with the stage.
            go.transform.SetParent(stage != null ? stage.transform : World.Root, false);
            go.transform.position = ground;

            var drop = go.AddComponent<VaultDrop>();
            drop.item = itemId;

            // Hovers here so a pull from the ground reads as leaving the floor.
            const float hover = 1.5f;
            // baseY is a local height above the drop root. Update compares it with the player's
            // height difference.
            drop.baseY = hover;
            // The id is registered before the visuals are built, so it is listed even if a later
            // step throws.
            lying.Add(itemId);

            drop.core = Prims.Make(PrimitiveType.Cube, def.Color, go.transform, "Vault item", false, true).transform;
            drop.core.localScale = Vector3.one * 0.55f;

            // Cage bars and rings in the tier colour around the core.
            drop.cage = new GameObject("Cage").transform;
            drop.cage.SetParent(go.transform, false);
            const int bars = 6;
            for (int i = 0; i < bars; i++)
            {
                float a = i * (Mathf.PI * 2f / bars);
                var bar = Prims.Make(PrimitiveType.Cube, colour, drop.cage, "Bar", false, true).transform;
                bar.localScale = new Vector3(0.07f, 1.3f, 0.07f);
                bar.localPosition = new Vector3(Mathf.Cos(a) * 0.62f, 0f, Mathf.Sin(a) * 0.62f);
            }
            foreach (float y in new[] { -0.68f, 0.68f })
            {
                var rail = Prims.Make(PrimitiveType.Cylinder, colour, drop.cage, "Ring", false, true).transform;
                rail.localScale = new Vector3(1.38f, 0.04f, 1.38f);
                rail.localPosition = new Vector3(0f, y, 0f);
            }

            var beam = Prims.Make(PrimitiveType.Cylinder, bright, go.transform, "Beam", false, true).transform;
            beam.localScale = new Vector3(0.22f, 9f, 0.22f);
            // Anchored to the hover point so it keeps reading as one footing.
            beam.localPosition = Vector3.up * (hover + 8f);

            // Applies the starting pose right away so the first frame does not show the core and
            // cage at the root.
            drop.Place(0f);
            Fx.Ring(ground + Vector3.up * 0.2f, colour, 4.5f, 24, 0.4f);
            Fx.Burst(FxKind.Spark, ground + Vector3.up * hover, bright, 30, 7f, 0.14f, 0.7f, 0.1f);
            DamagePopups.Spawn(ground + Vector3.up * (hover + 1.7f), shout, bright, 1.5f);
            Sfx.Play(SfxId.CardRare, 0.8f, 0.9f, 0f);
            Debug.Log($"[Vault] {def.Name} dropped");
            return drop;
        }

        Transform core;
        Transform cage;
        float baseY;

        void Place(float t)
        {
            float bob = Mathf.Sin(t * 2.4f) * 0.22f;
            // The core and cage bob together, 0.22 up and down, at 2.4 rad/s.
            cage.localPosition = core.localPosition = Vector3.up * (baseY + bob);
            cage.localRotation = Quaternion.Euler(0, t * 40f, 0);
            core.localRotation = Quaternion.Euler(45f, -t * 110f, 45f);
        }

        void Update()
        {
            // Skips updates while paused, when deltaTime is 0, and after the drop is claimed.
            if (Time.deltaTime <= 0f || claimed) return;
            Place(Time.time);
            var player = Player.Instance;
            if (player == null || player.Health.IsDead) return;
            var toPlayer = player.Position - transform.position;
            // height compares the player with the hover point, not the root. A player standing 1.5
            // below the root gets a height of 3.
            float height = Mathf.Abs(toPlayer.y - baseY);
            toPlayer.y = 0f;
            float dist = toPlayer.magnitude;
            // Both the pickup and the pull only work within a vertical band.
            if (dist < PickupRadius && height < 3.5f) { Claim(player); Destroy(gameObject); return; }
            if (dist < PullRadius && height < 3.5f)
                transform.position += toPlayer / dist * Mathf.Min(dist, 6f * Time.deltaTime);
        }

        /// <summary>Marks the item discovered, adds it to the inventory and shows the pickup.</summary>
        void Claim(Player player)
        {
            // Guards against a second claim, since Update and OnDestroy can both reach this
            // method.
            if (claimed) return;
            claimed = true;
            lying.Remove(item);
            var def = EquipmentCatalog.Get(item);
            Progression.Discover(item);
            var inventory = EquipmentCombat.Inventory;
            // The pickup is shown only when the inventory accepted the item. left is the stack
            // count after adding it.
            int left = inventory != null && inventory.Add(item) > 0 ? inventory.Stacks(item) : 0;
            if (left > 0) RunEconomy.Instance?.ShowItem(item, left, "VAULT DROP");
            if (player != null)
            {
                var sight = player.Position + Vector3.up * 2f;
                Fx.Ring(player.Position + Vector3.up * 0.2f, def.TierColor, 5f, 24, 0.4f);
                Fx.Burst(FxKind.Spark, sight, def.TierColor, 28, 6f, 0.12f, 0.6f, 0.1f);
                DamagePopups.Spawn(sight, def.Name.ToUpperInvariant(), def.TierColor, 1.6f);
            }
            Sfx.Play(SfxId.Jackpot, 0.7f, 1.1f, 0f);
            Debug.Log($"[Vault] claimed {def.Name}");
        }

        void OnDestroy()
        {
            lying.Remove(item);
            // When the drop is destroyed during a stage transition and the player is alive, it is
            // claimed rather than lost.
            if (!claimed && GameBootstrap.Instance != null && GameBootstrap.Instance.IsTransitioning
                && Player.Instance != null && !Player.Instance.Health.IsDead) Claim(Player.Instance);
        }
    }
}
