/*
 * Counts how many times each region's relic has been granted to the player and applies its stat
 * bonuses on every grant. Grant does the stat and rank work, and Claim wraps it with the warden
 * unlock, popup, effects and banner.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public sealed class GodRelics : MonoBehaviour
    {
        /// <summary>
        /// Maps a region to its grant count, and a missing region reads as 0 through Rank.
        /// </summary>
        readonly Dictionary<string, int> ranks = new Dictionary<string, int>();
        public static GodRelics Instance { get; private set; }
        Player player;

        void Awake()
        {
            Instance = this;
            player = GetComponent<Player>();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public int Rank(string region)
        {
            ranks.TryGetValue(region, out int rank);
            return rank;
        }

        public IEnumerable<KeyValuePair<string, int>> Owned => ranks;

        /// <summary>
        /// Bonuses stack with each grant. Health keeps its fraction but is raised to at least half,
        /// so 30 of 100 becomes 0.5.
        /// </summary>
        public bool Grant(string region)
        {
            var definition = GodRelicCatalog.ForRegion(region);
            if (definition == null || player == null) return false;
            var stats = player.Stats;
            float fraction = player.Health.Current / Mathf.Max(1, player.Health.Max);
            foreach (var (stat, amount, percent) in definition.Bonuses)
            {
                if (percent) stats.AddPercent(stat, amount);
                else stats.AddFlat(stat, amount);
            }
            player.Health.SetFraction(Mathf.Max(fraction, 0.5f));
            ranks[region] = Rank(region) + 1;
            Debug.Log($"[GodRelic] {definition.Name} rank {ranks[region]}");
            return true;
        }

        /// <summary>
        /// Needs the instance, a definition and a player, and a failed Grant skips all effects.
        /// </summary>
        public static bool Claim(string region)
        {
            var relics = Instance;
            var definition = GodRelicCatalog.ForRegion(region);
            var player = Player.Instance;
            if (relics == null || definition == null || player == null || !relics.Grant(region))
                return false;
            if (GodRelicCatalog.IsWardenRelic(region)) Progression.UnlockRelic(region);
            Vector3 at = player.Position + Vector3.up * 2;
            DamagePopups.Spawn(at, definition.Name.ToUpperInvariant(), definition.Color, 1.8f);
            Fx.Ring(player.Position + Vector3.up * 0.2f, definition.Color, 5, 24);
            Fx.Burst(FxKind.Spark, at, definition.Color, 24, 6, 0.12f, 0.6f, 0.1f);
            // The banner adds the rank only from the second grant on.
            if (StageDirector.Current != null)
                StageDirector.Current.ShowBanner("GOD RELIC", relics.Rank(region) > 1
                    ? $"{definition.Name} (rank {relics.Rank(region)})" : definition.Name);
            return true;
        }
    }
}
