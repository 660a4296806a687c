using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Base class for a weapon the player auto-fires. Owns its own cooldown timer and
    /// level, reads the player's PlayerStats each time it fires, and knows how to deal
    /// damage and apply its element. Subclasses only decide *what* a volley does
    /// (TryFire) and *how* a level changes (OnLevelUp) - the timing plumbing is all here.
    /// </summary>
    public abstract class Weapon : MonoBehaviour
    {
        /// <summary>Set by the -frametimers switch: at most one volley per frame, and each rearm drops any time the weapon was owed.</summary>
        public static readonly bool FrameLockedTimers = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-frametimers") >= 0;
        /// <summary>Most volleys one weapon fires in a single frame.</summary>
        public static int MaxShotsPerFrame => FrameLockedTimers ? 1 : 4;
        /// <summary>Cooldown after a volley: the interval on top of what is left of the timer, owing at most one frame; just the interval with frame-locked timers.</summary>
        public static float Rearm(float timer, float interval, float dt) =>
            FrameLockedTimers ? interval : Mathf.Max(timer, -dt) + interval;

        /// <summary>The equipment attack of the volley being fired.</summary>
        public EquipmentAttack EquipmentAttack;
        /// <summary>
        /// May go slightly negative; the time owed carries into the next rearm.
        /// </summary>
        protected float cooldownTimer;

        /// <summary>Seconds between volleys: the base cooldown over attack speed, shortened by doctrine for the signature weapon.</summary>
        public float VolleyInterval => BaseCooldown / Mathf.Max(0.1f, Stats.Get(StatType.AttackSpeed) * (EquipmentCombat.Inventory?.AttackSpeed ?? 1f)) * (Signature ? Doctrines.SignatureCooldown : 1f);

        /// <summary>The interval applied after the most recent volley.</summary>
        public float LastCooldown { get; private set; }

        /// <summary>Whether a run is in progress.</summary>
        protected static bool IsPlaying => GameManager.Instance != null && GameManager.Instance.IsPlaying;

        /// <summary>Pushes the next volley back by the given seconds.</summary>
        public void Delay(float seconds) => cooldownTimer += seconds;

        /// <summary>Line shown on the level-up card, e.g. "+1 swing".</summary>
        public abstract string NextLevelDescription { get; }

        /// <summary>The weapon's cooldown before any stat scaling, in seconds.</summary>
        protected abstract float BaseCooldown { get; }

        /// <summary>Whether the catalog marks this as a signature weapon; looked up once.</summary>
        public bool Signature
        {
            get
            {
                // Type lookup is cached; a weapon missing from the catalog counts as not
                // signature.
                if (!signatureKnown) { signature = WeaponCatalog.Find(GetType())?.Signature ?? false; signatureKnown = true; }
                return signature;
            }
        }
        bool signature, signatureKnown;

        /// <summary>Weapons cap at this level.</summary>
        public virtual int MaxLevel => 8;
        public bool IsMaxLevel => Level >= MaxLevel;
        /// <summary>The weapon's catalog name, so the log and every surface that names it agree.</summary>
        public string DisplayName => WeaponCatalog.Find(GetType())?.Name ?? GetType().Name;

        /// <summary>Player stats, found up the hierarchy.</summary>
        protected PlayerStats Stats { get; private set; }

        /// <summary>The transform carrying the player stats.</summary>
        protected Transform Owner { get; private set; }

        /// <summary>True for weapons whose numbers depend on projectile speed.</summary>
        public virtual bool UsesProjectileSpeed => false;

        /// <summary>Extra projectiles per volley from the ProjectileCount stat.</summary>
        protected int ExtraProjectiles => Mathf.RoundToInt(Stats.Get(StatType.ProjectileCount));

        /// <summary>Size multiplier for areas (the Area stat, times the doctrine's bonus for a signature weapon).</summary>
        protected float AreaMultiplier => Stats.Get(StatType.Area) * (Signature ? Doctrines.SignatureArea : 1f);

        /// <summary>The element this weapon deals: the signature carrier's attunement, or none.</summary>
        public virtual Element Element => Signature ? Attunement.ElementFor(CarrierType.Signature) : Element.None;

        public CarrierType Carrier => Signature ? CarrierType.Signature : CarrierType.None;

        /// <summary>Opens this weapon's element for the damage dealt inside it.</summary>
        public ElementContext.Saved ElementScope() => ElementContext.Set(Element, Carrier);

        /// <summary>Raised once for every volley fired.</summary>
        public event System.Action<Weapon> Fired;
        /// <summary>Raised for the damage this weapon dealt.</summary>
        public event System.Action<Weapon, Enemy, float, bool> Hit;

        protected void RaiseHit(Enemy enemy, float damage, bool crit) => Hit?.Invoke(this, enemy, damage, crit);

        protected void RaiseFired() => Fired?.Invoke(this);

        protected virtual void Awake()
        {
            Stats = GetComponentInParent<PlayerStats>();
            // Requires a PlayerStats in a parent; without one this throws.
            Owner = Stats.transform;
        }

        protected virtual void Update()
        {
            using (AttackFx.Begin())
                Tick();
        }

        void Tick()
        {
            if (!IsPlaying) return;
            var dt = Time.deltaTime;
            cooldownTimer -= dt;
            // Silenced weapons still count down but don't fire; the signature weapon is exempt.
            if (!Signature && WeaponMods.IsSilenced(Element)) return;
            // Caps the owed time at one frame, so a long hitch can't bank many volleys.
            if (cooldownTimer < -dt) cooldownTimer = -dt;
            // Catches up to four volleys per frame when the interval is shorter than the frame.
            for (var shot = 0; cooldownTimer <= 0f && shot < MaxShotsPerFrame; shot++)
            {
                BeginEquipmentAttack();
                bool fired;
                using (ElementScope())
                {
                    try { fired = TryFire(); }
                    finally { EquipmentCombat.Current = default(EquipmentAttack); }
                }
                // A dry volley leaves the timer at or below zero, so the weapon retries next
                // frame.
                if (!fired) return;
                var interval = VolleyInterval;
                // For example, a timer of -0.01, an interval of 0.5 and dt 0.016 gives 0.49,
                // keeping the cadence.
                cooldownTimer = Rearm(cooldownTimer, interval, dt);
                LastCooldown = interval;
                // An echo fires a second volley with no extra cooldown; its result is ignored.
                if (Signature && (EquipmentCombat.Inventory?.TriggerEcho() ?? false))
                {
                    BeginEquipmentAttack(true);
                    using (ElementScope())
                    {
                        try { TryFire(); }
                        finally { EquipmentCombat.Current = default(EquipmentAttack); }
                    }
                }
                Fired?.Invoke(this);
            }
        }

        /// <summary>Fires one volley; returns false when there was nothing to fire at, so the cooldown doesn't restart.</summary>
        protected virtual bool TryFire() => false;

        /// <summary>Fires one volley from the given point at the given scale; false when this weapon can't.</summary>
        public virtual bool FireFrom(UnityEngine.Vector3 origin, float scale) => false;

        public void ReportFired() => RaiseFired();

        public bool FireVolleyFrom(UnityEngine.Vector3 origin, float scale = 1f)
        {
            if (!FireFrom(origin, scale)) return false;
            RaiseFired();
            return true;
        }

        public PlayerStats PlayerStats => Stats;

        public void LevelUp()
        {
            if (IsMaxLevel) return;
            Level++;
            OnLevelUp();
            var inventory = GetComponentInParent<WeaponInventory>();
            if (inventory != null) inventory.NotifyChanged();
        }

        protected virtual void OnLevelUp() { }

        /// <summary>Starts the equipment attack for a volley - only a signature weapon carries one - and makes it current.</summary>
        protected void BeginEquipmentAttack(bool echo = false)
        {
            EquipmentAttack = Signature && EquipmentCombat.Inventory != null ? EquipmentCombat.Inventory.BeginAttack(echo) : default(EquipmentAttack);
            EquipmentCombat.Current = EquipmentAttack;
        }

        protected void DealDamage(Enemy enemy, float baseDamage, UnityEngine.Vector3 knockback)
        {
            if (enemy == null || !enemy.IsAlive) return;
            var damage = Stats.RollDamage(baseDamage, out var crit);
            using (ElementScope())
                EquipmentCombat.Deal(enemy, damage, crit, knockback, Signature ? EquipmentDamage.Signature : EquipmentDamage.Other, this);
            // Raised after the damage resolves, with the rolled value and crit.
            Hit?.Invoke(this, enemy, damage, crit);
        }

        protected static UnityEngine.Vector3 Flat(UnityEngine.Vector3 v)
        {
            // Near-zero vectors return zero rather than an unstable direction.
            v.y = 0f; return v.sqrMagnitude > 0.0001f ? v.normalized : UnityEngine.Vector3.zero;
        }

        /// <summary>Where the target's feet will be after the given seconds: 85% of its horizontal travel, at most 4 units; a stunned enemy stays put.</summary>
        protected static UnityEngine.Vector3 Lead(Enemy e, float seconds)
        {
            if (e.IsStunned)
                return e.FeetPosition;
            var v = e.Velocity;
            v.y = 0f;
            return e.FeetPosition + UnityEngine.Vector3.ClampMagnitude(v * (seconds * 0.85f), 4f);
        }

        /// <summary>Power level of this weapon, starting at 1.</summary>
        public int Level { get; private set; } = 1;
    }
}
