using UnityEngine;

namespace BrateNo
{
    /// <summary>Shared helpers the fusions reach for, so none of them re-declares a hit rule.</summary>
    public static class FusionUtil
    {
        /// <summary>Everything a beam runs through, one hit each.</summary>
        public static int LineHit(PlayerStats stats, Vector3 a, Vector3 b, float width, float damage,
            Element element, CarrierType carrier = CarrierType.None)
        {
            Vector3 d = b - a;
            d.y = 0f;
            float len2 = d.sqrMagnitude;
            var near = AreaHits.Rent();
            EnemyRegistry.Query((a + b) * 0.5f, Mathf.Sqrt(len2) * 0.5f + width, near, true);
            int hit = 0;
            using (ElementContext.Set(element, carrier))
                foreach (Enemy e in near)
                    if (e.IsAlive)
                    {
                        Vector3 to = e.Position - a;
                        to.y = 0f;
                        // The projection is clamped to the segment, so the distance is to the
                        // nearest point including the ends; a near zero length beam treats a as a
                        // point.
                        float along = len2 > 0.001f ? Mathf.Clamp01(Vector3.Dot(to, d) / len2) : 0f;
                        // Enemy radius widens the strip, so large enemies are hit at their edge.
                        float miss = width + e.Radius;
                        if ((to - d * along).sqrMagnitude > miss * miss) continue;
                        bool c = false;
                        float dmg = stats != null ? stats.RollDamage(damage, out c) : damage;
                        EquipmentCombat.Deal(e, dmg, c, Vector3.zero, EquipmentDamage.Other, null);
                        hit++;
                    }
            // Every rented list is returned before leaving; all exits here pass through this.
            AreaHits.Return(near);
            return hit;
        }

        /// <summary>Whether the player is standing within a strip between two points.</summary>
        public static bool PlayerOnLine(Vector3 a, Vector3 b, float width)
        {
            var p = Player.Instance;
            if (p == null) return false;
            Vector3 d = b - a, to = p.Position - a;
            d.y = 0f;
            to.y = 0f;
            float len2 = d.sqrMagnitude;
            float along = len2 > 0.001f ? Mathf.Clamp01(Vector3.Dot(to, d) / len2) : 0f;
            // Unlike LineHit, the player's own radius is not added.
            return (to - d * along).sqrMagnitude <= width * width;
        }

        /// <summary>Nearest live enemy that is not the given one.</summary>
        public static Enemy NearestExcept(Vector3 c, float range, Enemy except)
        {
            var near = AreaHits.Rent();
            EnemyRegistry.Query(c, range, near, false);
            Enemy best = null;
            float bd = float.MaxValue;
            foreach (Enemy e in near)
                if (e != except && e.IsAlive)
                {
                    float d = (e.Position - c).sqrMagnitude;
                    if (d < bd) { best = e; bd = d; }
                }
            AreaHits.Return(near);
            return best;
        }

        /// <summary>
        /// Something to emit against: a random live enemy within range of a point, or null
        /// when none is found.
        /// </summary>
        public static Enemy RandomNear(Vector3 c, float range)
        {
            var near = AreaHits.Rent();
            EnemyRegistry.Query(c, range, near, false);
            Enemy pick = null;
            // At most four random tries, so a crowd of mostly dead enemies can yield null even
            // when a live one is in range.
            for (int i = 0; i < 4 && near.Count > 0 && pick == null; i++)
            {
                Enemy e = near[Random.Range(0, near.Count)];
                if (e.IsAlive) pick = e;
            }
            AreaHits.Return(near);
            return pick;
        }
    }
}
