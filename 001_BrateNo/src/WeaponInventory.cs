using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The player's active weapons. Rewards either add a new weapon (up to <see cref="maxWeapons"/>)
    /// or level up one already held.
    /// </summary>
    public class WeaponInventory : MonoBehaviour
    {
        /// <summary>
        /// Cap on distinct weapon types held; levels on a held weapon never count against it.
        /// </summary>
        public int maxWeapons = 4;

        /// <summary>
        /// Insertion order is kept, and Remove takes an entry out without reordering the rest.
        /// </summary>
        public List<Weapon> Weapons { get; } = new List<Weapon>();

        /// <summary>Fired whenever the held set or a level changes.</summary>
        public event Action Changed;

        /// <summary>
        /// Keyed by type and never cleared on Remove, so a weapon stripped and re-added gets a
        /// fresh time while one never added reads 0.
        /// </summary>
        private readonly Dictionary<Type, float> addedAt = new Dictionary<Type, float>();
        private Transform holder;

        /// <summary>
        /// Add does not check this itself, so callers decide whether a new type may come in when
        /// the slots are full.
        /// </summary>
        public bool HasFreeSlot => Weapons.Count < maxWeapons;

        /// <summary>When this type was added to the build — for the inventory's newest-first order.
        /// Levels don't reset it. 0 for one never seen.</summary>
        public float AddedAt(Type type)
            => addedAt.TryGetValue(type, out var t) ? t : 0f;

        /// <summary>
        /// Matches the exact runtime type, so a subclass of the requested type is not found.
        /// </summary>
        public Weapon Get(Type type)
        {
            foreach (var w in Weapons)
                if (w.GetType() == type) return w;
            return null;
        }

        public Weapon Add(Type type)
        {
            // Rejects non-weapon types before any GameObject is made, so a bad call leaves the
            // scene untouched.
            if (!typeof(Weapon).IsAssignableFrom(type))
                throw new ArgumentException(type + " is not a Weapon");

            var existing = Get(type);
            // A second Add of a held type levels it instead of making a duplicate; it fires no
            // Changed here, so LevelUp or its caller must signal.
            if (existing != null) { existing.LevelUp(); return existing; }

            // The holder is made lazily on first add and reused, keeping every weapon under one
            // child of this object.
            if (holder == null)
            {
                holder = new GameObject("Weapons").transform;
                // false keeps the holder's local pose at identity instead of preserving a world
                // pose.
                holder.SetParent(transform, false);
                AttackFx.Watch(holder);
            }

            var go = new GameObject(type.Name);
            go.transform.SetParent(holder, false);

            // AddComponent runs Awake, where weapons build their sprites — tag what they make
            // as this weapon's.
            Weapon w;
            using (AttackFx.Begin()) w = (Weapon)go.AddComponent(type);
            Weapons.Add(w);
            // Only set for new weapons, so levelling never moves a weapon in the newest-first
            // order.
            addedAt[type] = Time.time;

            NotifyChanged();
            return w;
        }

        /// <summary>Strip a weapon from the build outright.</summary>
        /// <returns>Whether it was held.</returns>
        public bool Remove(Type type)
        {
            var w = Get(type);
            if (w == null) return false;
            Weapons.Remove(w);
            // Destroy is deferred to the end of the frame, but the list entry is gone at once so
            // Get already returns null.
            Destroy(w.gameObject);
            NotifyChanged();
            return true;
        }

        /// <summary>Signals listeners that the build changed.</summary>
        public void NotifyChanged() => Changed?.Invoke();
    }
}
