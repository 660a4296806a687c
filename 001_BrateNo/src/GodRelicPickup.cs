using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A region's god relic lying where a boss fell or a chest opened: its voxel model spins and
    /// bobs in a light of its colour until the player walks up to it, which claims it
    /// (<see cref="GodRelics.Claim"/>).
    /// </summary>
    public sealed class GodRelicPickup : MonoBehaviour
    {
        const float VoxelSize = 0.06f;
        const float Hover = 1.4f;
        const float Reach = 2f;

        /// <summary>One model per relic, in the order of GodRelicCatalog.All.</summary>
        static readonly Mesh[] meshes = new Mesh[GodRelicCatalog.All.Length];
        static readonly Material[] materials = new Material[GodRelicCatalog.All.Length];

        public string Region { get; private set; }
        GodRelicDefinition definition;
        float baseY;
        bool claimed;

        /// <summary>The relic of <paramref name="regionId"/> at a ground point; null for a region with no relic.</summary>
        public static GodRelicPickup Spawn(string regionId, Vector3 groundPoint)
        {
            GodRelicDefinition def = GodRelicCatalog.ForRegion(regionId);
            if (def == null) return null;
            int i = System.Array.IndexOf(GodRelicCatalog.All, def);

            var go = new GameObject("God Relic (" + def.Name + ")");
            go.transform.SetParent(World.Root, false);
            Pickup.VoxelModel(def.Name, () => RelicVoxels.Build(regionId), ref meshes[i], ref materials[i], go.transform, VoxelSize);
            VoxelProps.AddLight(go.transform, Vector3.zero, def.Color, 8f, 2.5f);

            var relic = go.AddComponent<GodRelicPickup>();
            relic.Region = regionId;
            relic.definition = def;
            relic.baseY = groundPoint.y + Hover;
            go.transform.position = new Vector3(groundPoint.x, relic.baseY, groundPoint.z);
            Fx.Ring(groundPoint + Vector3.up * 0.2f, def.Color, 3, 24);
            Debug.Log($"[GodRelic] {def.Name} dropped at {groundPoint}");
            return relic;
        }

        void Update()
        {
            if (claimed || Time.deltaTime <= 0f) return;
            transform.Rotate(0f, 60f * Time.deltaTime, 0f, Space.World);
            transform.position = new Vector3(transform.position.x, baseY + Mathf.Sin(Time.time * 2f) * 0.2f, transform.position.z);
            if (Random.value < Time.deltaTime * 6f)
                Fx.Burst(FxKind.Spark, transform.position + Random.insideUnitSphere * 0.8f, definition.Color, 1, 0.8f, 0.12f, 0.6f, 0.1f);

            Player player = Player.Instance;
            if (player == null || player.Health.IsDead) return;
            Vector3 flat = player.Position - transform.position;
            float gap = Mathf.Abs(flat.y);
            flat.y = 0f;
            if (flat.sqrMagnitude > Reach * Reach || gap > Hover + 2f) return;
            // The relic stays put when it cannot be claimed (no relic tracker on the player).
            if (!GodRelics.Claim(Region)) return;
            claimed = true;
            Sfx.Play(SfxId.Jackpot, 0.7f, 0.9f, 0f);
            Destroy(gameObject);
        }
    }
}
