/*
 * Carries per-attack equipment modifiers from an attack to the damage it lands. Current holds the
 * active attack, and Capture snapshots it onto spawned objects. Deal recovers the right snapshot
 * from the damage source and passes it to the enemy.
 */
using UnityEngine;
using BrateNo;

namespace BrateNo
{
    public struct EquipmentAttack
    {
        public float Multiplier;
        public bool Echo;
        public float Air;
        public float Warranty;
        public float Rhythm;
        /// <summary>
        /// A zero or negative Multiplier, as in a default struct, scales by 1, so an unstamped
        /// attack is left unchanged.
        /// </summary>
        public float Scale { get { return Multiplier > 0f ? Multiplier : 1f; } }
    }
    public sealed class EquipmentPayload : MonoBehaviour
    {
        public EquipmentAttack Attack;
        public static void Capture(Component c)
        {
            // Attaches nothing while Current has no positive multiplier, so Stamp later falls back
            // to Current for that object.
            if (EquipmentCombat.Current.Multiplier <= 0f) return;
            var p = c.GetComponent<EquipmentPayload>();
            if (p == null) p = c.gameObject.AddComponent<EquipmentPayload>();
            p.Attack = EquipmentCombat.Current;
        }
    }
    public static class EquipmentCombat
    {
        public static EquipmentAttack Current;
        public static EquipmentInventory Inventory { get { return EquipmentInventory.Instance; } }
        public static bool Has(int id) { return Inventory != null && Inventory.Has(id); }
        public static int Stacks(int id) { return Inventory == null ? 0 : Inventory.Stacks(id); }
        /// <summary>
        /// Checks in order: a Weapon's own EquipmentAttack, then a captured payload, then Current,
        /// which also covers a null source.
        /// </summary>
        public static EquipmentAttack Stamp(Component source)
        {
            var w = source as Weapon; if (w != null) return w.EquipmentAttack;
            var p = source != null ? source.GetComponent<EquipmentPayload>() : null; return p == null ? Current : p.Attack;
        }
        public static void Deal(Enemy enemy, float damage, bool crit = false, Vector3 knock = default, EquipmentDamage kind = EquipmentDamage.Other, Component source = null)
        {
            if (enemy == null || !enemy.IsAlive) return;
            var a = Stamp(source);
            enemy.TakeDamage(damage, crit, knock, kind, a, source != null ? source.transform.position : Vector3.zero);
        }
        public static Enemy SummonTarget(Vector3 origin, float range)
        {
            var inv = Inventory;
            // Needs item 25. Returns the last target only while it is valid and strictly inside
            // range, compared squared (range 8 means under 64).
            if (inv != null && Has(25) && inv.LastTarget.Valid && (inv.LastTarget.Enemy.Position - origin).sqrMagnitude < range*range) return inv.LastTarget.Enemy;
            return null;
        }
    }
}
