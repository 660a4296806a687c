/*
 * Base type for fusions and perk cells: catalog data fields, a Stage that only this assembly sets,
 * and virtual hooks that do nothing by default. Bind stores the host and then calls OnBind. The
 * weapon and player accessors read through Host, so they need Bind to have run first. Fusion adds
 * MaxStage, which defaults to 3, and PerkCell adds a Perk name and a CellRequirement.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public abstract class Interaction
    {
        public string Id;
        public string Name;
        public string CharacterId;
        public Type SharedWeapon;

        public int Stage { get; internal set; }
        protected FusionHost Host { get; private set; }

        protected Player Player { get { return Host.Player; } }
        protected PlayerStats Stats { get { return Host.Player.Stats; } }
        protected MagicBoltWeapon Bolt { get { return Host.Bolt; } }
        protected LightningWeapon Zap { get { return Host.Zap; } }
        protected AuraWeapon Aura { get { return Host.Aura; } }
        protected OrbitWeapon Blades { get { return Host.Blades; } }
        protected Weapon Signature { get { return Host.Signature; } }

        internal void Bind(FusionHost host)
        {
            // Host is set before OnBind so overrides can already read it.
            Host = host;
            OnBind();
        }

        protected virtual void OnBind() { }
        public virtual void OnUnbind() { }
        public virtual void OnStageChanged(int stage) { }
        public virtual void OnWeaponFire(Weapon w) { }
        public virtual void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit) { }
        public virtual void OnKill(Enemy e) { }
        public virtual void OnTick(float dt) { }
        public virtual void ApplyMods() { }
        public virtual float SharedHitScale(Element element, Enemy e) { return 1f; }
        public virtual Enemy PickStrikeTarget(List<Enemy> inRange) { return null; }
        public virtual void SortBoltTargets(List<Enemy> targets) { }

        public virtual bool DivertStrike(Vector3 center, float range, out Vector3 at)
        {
            // The default diverts nothing, and the out value is a zero vector.
            at = default(Vector3);
            return false;
        }

        protected float LevelPower(float baseDamage, float perLevel)
        {
            // Example: base 10, per level 2, level 4 and a Damage stat of 1.5 give (10 + 2 × 3) ×
            // 1.5 = 24.
            return (baseDamage + perLevel * (Player.Experience.Level - 1)) * Stats.Get(StatType.Damage);
        }

        /// <summary>
        /// Hurts the player by a share of their max health, as the game's other self-damage does.
        /// </summary>
        protected void HurtPlayer(float shareOfMax)
        {
            // For example, 0.02 of a max of 200 deals 4. The null check is on Player, which itself
            // reads through Host.
            if (Player != null) Player.Health.TakeDamage(Player.Health.Max * shareOfMax, null);
        }

        protected bool PlayerNear(Vector3 p, float range)
        {
            // Comparing squared lengths avoids a square root; a point exactly at range counts as
            // not near.
            if (Player != null) return (Player.Position - p).sqrMagnitude < range * range;
            return false;
        }
    }

    public abstract class Fusion : Interaction
    {
        public int MaxStage = 3;
    }

    public abstract class PerkCell : Interaction
    {
        public string Perk;
        public CellRequirement Requires;
    }
}
