using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // a reference to an enemy that can be kept across frames and still mean the same enemy
    public struct EnemyRef
    {
        public Enemy Enemy;
        // the pooled instance's number at the time it was given out: IsAlive alone cannot tell a death from a reuse,
        // since the new occupant is alive too
        public int Life;

        public EnemyRef(Enemy e)
        {
            Enemy = e;
            // A null enemy gets -1, so None is never Valid.
            Life = e != null ? e.Life : -1;
        }

        /// <summary>
        /// Fails once the enemy dies or its pooled instance is reused under a new Life number.
        /// </summary>
        public bool Valid => Enemy != null && Enemy.IsAlive && Enemy.Life == Life;

        public static readonly EnemyRef None = new EnemyRef(null);
    }

    // area queries over enemies, with their result lists reused instead of allocated each time.
    // A STACK, not one slot: an action is free to query again before the first set is done with, and must not be handed
    // the list it is iterating
    public static class AreaHits
    {
        static readonly Stack<List<Enemy>> lists = new Stack<List<Enemy>>();

        /// <summary>
        /// The caller owns the list until it passes it back to Return.
        /// </summary>
        public static List<Enemy> Rent() => lists.Count > 0 ? lists.Pop() : new List<Enemy>();

        public static void Return(List<Enemy> list)
        {
            // Cleared before pooling, so the list must not be read after Return.
            list.Clear();
            lists.Push(list);
        }

        // damages every enemy in range, rolling crits through the stats when given, and pushes them away from the center
        public static int Damage(PlayerStats stats, Vector3 center, float radius, float damage, float knockback,
            Action<Enemy> onHit = null, bool skipFlying = false,
            EquipmentDamage equipmentKind = EquipmentDamage.Other, Component equipmentSource = null,
            Element element = Element.None, CarrierType carrier = CarrierType.None)
        {
            // Popped here rather than through Rent, but following the same stack discipline. onHit
            // may query again and gets a different list.
            var buf = lists.Count > 0 ? lists.Pop() : new List<Enemy>();
            EnemyRegistry.Query(center, radius, buf, true);
            int n = 0;
            foreach (var e in buf)
            {
                // Dead entries are skipped, including ones killed by an earlier blow in this same
                // loop.
                if (!e.IsAlive || (skipFlying && e.Definition.flying)) continue;
                bool crit = false;
                float dmg = stats != null ? stats.RollDamage(damage, out crit) : damage;
                var dir = e.Position - center;
                dir.y = 0f;
                // An enemy almost on the center gets a random push. insideUnitSphere is not
                // normalized and has a y part, so that push can be weaker than knockback and
                // vertical.
                var push = (dir.sqrMagnitude > 0.001f ? dir.normalized : UnityEngine.Random.insideUnitSphere) * knockback;
                // an unset element is passed through as-is, so a caller with nothing to say does not erase an attack that was already typed
                if (element == Element.None) EquipmentCombat.Deal(e, dmg, crit, push, equipmentKind, equipmentSource);
                else using (ElementContext.Set(element, carrier)) EquipmentCombat.Deal(e, dmg, crit, push, equipmentKind, equipmentSource);
                // The count covers only enemies actually dealt damage, not every enemy the query
                // returned.
                n++;
                // after the blow lands, with the same enemy
                onHit?.Invoke(e);
            }
            buf.Clear();
            lists.Push(buf);
            return n;
        }

        // for effects that are not damage but still need the enemies caught around a point
        public static int ForEach(Vector3 center, float radius, Action<Enemy> action, bool skipFlying = false, bool includeBosses = true)
        {
            var buf = lists.Count > 0 ? lists.Pop() : new List<Enemy>();
            EnemyRegistry.Query(center, radius, buf, true, includeBosses: includeBosses);
            int n = 0;
            foreach (var e in buf)
            {
                if (!e.IsAlive || (skipFlying && e.Definition.flying)) continue;
                action(e);
                n++;
            }
            buf.Clear();
            lists.Push(buf);
            return n;
        }

        // the closest living, non-dormant enemy within range that passes the filter, or null
        public static Enemy Nearest(Vector3 point, float range, Predicate<Enemy> filter = null)
        {
            var buf = lists.Count > 0 ? lists.Pop() : new List<Enemy>();
            EnemyRegistry.Query(point, range, buf, false);
            Enemy best = null;
            float bd = float.MaxValue;
            foreach (var e in buf)
            {
                if (!e.IsAlive || e.Dormant) continue;
                if (filter != null && !filter(e)) continue;
                // Squared distances compare the same as distances without a square root. On a tie,
                // the first enemy found is kept.
                float d = (e.Position - point).sqrMagnitude;
                if (d < bd) { best = e; bd = d; }
            }
            buf.Clear();
            lists.Push(buf);
            return best;
        }
    }
}
