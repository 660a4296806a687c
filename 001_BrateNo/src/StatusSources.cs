using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The player and the pickups as status sources.
    /// </summary>
    public static class StatusSources
    {
        public const float SlimeFireSeconds = 3f;
        public const float SlimeFirePower = 10f;

        /// <summary>True when the player stands on wet ground, in a wet patch
        /// or inside a steam or baptism zone.</summary>
        public static bool PlayerIsWet()
        {
            var p = Player.Instance;
            if (p == null) return false;
            if (ElementalGround.PlayerWet) return true;
            // Tested one unit below the player's position, so the check is near the feet.
            Vector3 at = p.Position + Vector3.down;
            // SHALLOW vertically so a ground pool does not read as wet above
            // or below it.
            foreach (WetPatch w in WetPatch.Active)
            {
                Vector3 d = at - w.transform.position;
                // A patch counts only within 1.5 units vertically. Horizontally the test compares
                // squared XZ distance with the squared radius.
                if (Mathf.Abs(d.y) < 1.5f && d.x * d.x + d.z * d.z < w.Radius * w.Radius) return true;
            }
            foreach (StatusZone z in StatusZone.Active)
            {
                if ((z.ZoneKind == StatusZone.Kind.Steam || z.ZoneKind == StatusZone.Kind.Baptism)
                    && z.Contains(at)) return true;
            }
            return false;
        }

        /// <summary>Burns the XP pickups and heats the food pickups within a
        /// radius of a point.</summary>
        public static void BurnPickups(Vector3 at, float radius)
        {
            float r2 = radius * radius;
            // Iterates in reverse so that if Burn or Heat removes an entry from the Active list,
            // no element is skipped.
            for (int i = Pickup.Active.Count - 1; i >= 0; i--)
            {
                Pickup p = Pickup.Active[i];
                if (p == null || p.Kind != PickupKind.Xp) continue;
                Vector3 d = p.transform.position - at;
                // Horizontal distance only; height is ignored.
                if (d.x * d.x + d.z * d.z < r2) p.Burn();
            }
            for (int i = FoodPickup.Active.Count - 1; i >= 0; i--)
            {
                FoodPickup f = FoodPickup.Active[i];
                Vector3 d = f.transform.position - at;
                if (d.x * d.x + d.z * d.z < r2) f.Heat(true);
            }
        }

        /// <summary>Ignites the slop puddles that reach into a radius.</summary>
        public static void IgniteSlimeGround(Vector3 at, float radius)
        {
            for (int i = SlopPuddle.Active.Count - 1; i >= 0; i--)
            {
                // Guards the index in case an Ignite removed more than one puddle from the list.
                if (i >= SlopPuddle.Active.Count) continue;
                SlopPuddle p = SlopPuddle.Active[i];
                Vector3 d = p.transform.position - at;
                // A puddle counts if its own radius overlaps the circle, not only if its centre is
                // inside.
                float reach = radius + p.Radius;
                if (d.x * d.x + d.z * d.z < reach * reach) p.Ignite();
            }
        }

        /// <summary>Spawns a fire zone whose power scales with the player's
        /// level and damage, and burns the pickups inside it.</summary>
        public static void SlimeFire(Vector3 at, float radius, float seconds = SlimeFireSeconds)
        {
            Player p = Player.Instance;
            float power = SlimeFirePower;
            // Power grows by 2.5 per level past 1, then scales by Damage. For example, level 5 at
            // Damage 1.2 gives (10 + 10) × 1.2 = 24. With no player, power stays 10.
            if (p != null) power = (SlimeFirePower + 2.5f * (p.Experience.Level - 1)) * p.Stats.Get(StatType.Damage);
            StatusZone.Spawn(StatusZone.Kind.Fire, at, radius, seconds, StatusKind.Burning, power);
            BurnPickups(at, radius);
        }
    }
}
