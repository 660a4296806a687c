using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Drops what kills leave behind: XP gems from a pool, the odd heart, magnet, gold rush coin or
    /// nuke, and an elite's chance at a chest. Lives on the run's Managers object.
    /// </summary>
    public sealed class PickupSpawner : MonoBehaviour
    {
        public static PickupSpawner Instance { get; private set; }

        /// <summary>Past this many gems on the ground a new drop joins a gem near it instead.</summary>
        public static int MergeAbove = 150;
        /// <summary>Past this many gems a new drop always joins the nearest one.</summary>
        public static int MaxGems = 600;
        public static float MergeRadius = 6f;

        public static float EliteChestChance = 0.1f;
        public static float HeartChance = 0.01f;
        public static float EliteHeartChance = 0.2f;
        public static float MagnetChance = 0.002f;
        public static float GoldChance = 0.0015f;
        public static float NukeChance = 0.001f;

        ComponentPool<XpGem> gems;

        void Awake()
        {
            Instance = this;
            gems = new ComponentPool<XpGem>(XpGem.Create);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Drops <paramref name="xp"/> as a gem at the ground point, or adds it to a gem
        /// already lying near it once the ground is crowded.</summary>
        public void SpawnXp(Vector3 groundPoint, float xp)
        {
            if (xp <= 0f) return;
            int count = XpGem.Active.Count;
            if (count >= MergeAbove)
            {
                XpGem near = Nearest(groundPoint, count >= MaxGems ? float.MaxValue : MergeRadius * MergeRadius);
                if (near != null)
                {
                    near.AddValue(xp);
                    return;
                }
            }
            XpGem gem = gems.Get();
            gem.Init(groundPoint, xp, gems.Release);
        }

        static XpGem Nearest(Vector3 p, float maxSqr)
        {
            XpGem best = null;
            float bestSqr = maxSqr;
            foreach (XpGem gem in XpGem.Active)
            {
                if (gem == null) continue;
                Vector3 d = gem.transform.position - p;
                d.y = 0f;
                if (d.sqrMagnitude < bestSqr) { bestSqr = d.sqrMagnitude; best = gem; }
            }
            return best;
        }

        /// <summary>Whether an elite's kill also leaves a free chest.</summary>
        public bool EliteChest(Vector3 feet)
        {
            return Random.value < EliteChestChance;
        }

        /// <summary>The odd pickup a kill leaves: a heart (an elite's far more often), and rarely a
        /// magnet, a gold rush coin or a nuke. At most one per kill.</summary>
        public void BonusDrop(Vector3 feet, bool elite)
        {
            float roll = Random.value;
            float heart = (elite ? EliteHeartChance : HeartChance) / Curses.HeartShare;
            if (roll < heart) { Pickup.Spawn(PickupKind.Health, feet); return; }
            roll -= heart;
            if (roll < MagnetChance) { Pickup.Spawn(PickupKind.Magnet, feet); return; }
            roll -= MagnetChance;
            if (roll < GoldChance) { Pickup.Spawn(PickupKind.Gold, feet); return; }
            roll -= GoldChance;
            if (roll < NukeChance) Pickup.Spawn(PickupKind.Nuke, feet);
        }
    }
}
