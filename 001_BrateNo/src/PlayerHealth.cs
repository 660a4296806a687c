using System;
using UnityEngine;

namespace BrateNo
{
    [RequireComponent(typeof(PlayerStats))]
    public class PlayerHealth : MonoBehaviour
    {
        /// <summary>Ignore all damage.</summary>
        [Tooltip("Ignore all damage (god mode in the cheat panel).")]
        public bool Invulnerable;

        public float Current { get; private set; }
        public float Max => stats.Get(StatType.MaxHealth);
        public bool IsDead { get; private set; }

        [Tooltip("Seconds of invulnerability after taking a hit.")]
        public float invulnerabilityTime = 0.4f;

        public event Action<float> Damaged;
        public event Action<float, Enemy> DamagedBy;
        public event Action<float> Overhealed;
        public event Action Dodged;

        PlayerStats stats;
        float invulnerableTimer;
        float dodgeTimer;
        float shieldTimer;

        public bool IsDodging => dodgeTimer > 0f;
        /// <summary>Seconds of dodge or iframes left.</summary>
        public float GuardLeft => Mathf.Max(0f, Mathf.Max(invulnerableTimer, dodgeTimer));
        public bool Shielded => shieldTimer > 0f;
        public float ShieldLeft => Mathf.Max(0f, shieldTimer);
        /// <summary>Ceiling on the chance to evade a hit.</summary>
        public const float MaxEvasion = 0.6f;
        /// <summary>Ceiling on the share of a hit that armor takes away.</summary>
        public const float MaxArmorReduction = 0.75f;

        /// <summary>Absorbs incoming damage (a shield or an ally): returns what's left over after it.</summary>
        public Func<float, float> Absorb;

        /// <summary>Armor counted as useful tops out here.</summary>
        public const float ArmorCap = 30f;
        public static float UsefulArmor(float armor) => Mathf.Clamp(armor, 0, ArmorCap);

        void Awake()
        {
            stats = GetComponent<PlayerStats>();
            Current = Max;
        }

        void Update()
        {
            if (IsDead) return;
            invulnerableTimer -= Time.deltaTime;
            dodgeTimer -= Time.deltaTime;
            shieldTimer -= Time.deltaTime;
            float regen = stats.Get(StatType.HealthRegen);
            if (regen > 0 && !Coop.LocalInMenu) Regenerate(regen * Time.deltaTime);
            // Regen only rises up to Max, but this also brings health down if a stat lowered Max
            // since the last frame.
            Current = Mathf.Min(Current, Max); // max health may have dropped
        }

        public void Regenerate(float amount)
        {
            if (IsDead || amount <= 0f) return;
            Current = Mathf.Min(Max, Current + amount);
        }

        /// <summary>Sets health to a fraction of max, at least 1.</summary>
        public void SetFraction(float fraction) => Current = Mathf.Max(1f, Max * Mathf.Clamp01(fraction));

        /// <summary>Blocks all damage for a while. Never shortens a running shield.</summary>
        public void Shield(float seconds)
            => shieldTimer = Mathf.Max(shieldTimer, seconds);

        /// <summary>Takes damage straight off health, skipping armor, evasion and absorbers, unless shielded.</summary>
        public void ApplyDeferred(float amount)
        {
            if (IsDead || amount <= 0f || Shielded) return;
            Current -= amount;
            ResolveDeath();
        }

        void ResolveDeath()
        {
            if (Current > 0f) return;
            // Equipment gets the first chance to save the player, then SecondWind, and only then
            // does the death finish. A save leaves 1 HP.
            if (EquipmentCombat.Inventory?.SaveFromDeath() ?? false) { Current = 1f; return; }
            if (SecondWind.Offer(this)) { Current = 1f; return; }
            FinishDeath();
        }

        /// <summary>Ends the run with the player dead.</summary>
        public void FinishDeath()
        {
            if (IsDead) return;
            Current = 0f;
            IsDead = true;
            GameManager.Instance?.PlayerDied();
        }

        public void TakeDamage(float amount, Enemy attacker = null)
        {
            if (IsDead || amount <= 0f) return;
            if (Coop.LocalShielded) return;
            // A dodge takes priority over iframes and shields only to the extent that it alone
            // fires Dodged.
            if (dodgeTimer > 0f) { Dodged?.Invoke(); return; }
            if (invulnerableTimer > 0f || Invulnerable || Shielded) return;

            float evade = Mathf.Min(MaxEvasion, stats.Get(StatType.Evasion));
            if (evade > 0f && UnityEngine.Random.value < evade)
            {
                // An evaded hit still grants iframes, so a burst of hits can't keep re-rolling
                // evasion.
                invulnerableTimer = invulnerabilityTime;
                DamagePopups.Spawn(transform.position + Vector3.up * 1.5f, "EVADE", new Color(0.7f, 0.9f, 1f), 1f);
                return;
            }

            float armor = Mathf.Max(0, stats.Get(StatType.Armor));
            // armor: damage × 10 / (10 + armor), never less than a quarter
            float taken = amount * Mathf.Max(1f - MaxArmorReduction, 10f / (10f + armor));
            if (Coop.Active) taken *= CoopRevive.IncomingScale;
            // a weakened attacker hits a fifth softer
            if (attacker != null && Time.time < attacker.EquipmentWeakUntil) taken *= 0.8f;
            taken *= Curses.Hurt;
            // absorbers take their share
            if (Absorb != null)
            {
                // Fully absorbed damage still grants iframes but fires no damage events.
                taken = Absorb(taken);
                if (taken <= 0f)
                {
                    invulnerableTimer = invulnerabilityTime;
                    return;
                }
            }
            if (EquipmentCombat.Inventory != null)
                taken = EquipmentCombat.Inventory.BeforeDamage(taken);
            Current -= taken;
            EquipmentCombat.Inventory?.AfterDamage(taken, attacker);
            invulnerableTimer = invulnerabilityTime;
            Damaged?.Invoke(taken);
            DamagedBy?.Invoke(taken, attacker);
            DamagePopups.Spawn(transform.position + Vector3.up * 1.5f, Mathf.CeilToInt(taken).ToString(), new Color(1f, 0.3f, 0.3f), 1.2f);

            ResolveDeath();
        }

        /// <summary>Damage that ignores armor, evasion, dodges and absorbers.</summary>
        public void TakeFlatDamage(float amount)
        {
            if (IsDead || Invulnerable || Shielded || amount <= 0f) return;
            if (Coop.LocalShielded) return;
            Current -= amount;
            Damaged?.Invoke(amount);
            DamagePopups.Spawn(transform.position + Vector3.up * 1.5f, Mathf.CeilToInt(amount).ToString(), new Color(1f, 0.3f, 0.3f), 1.2f);
            ResolveDeath();
        }

        /// <summary>Grants i-frames from any damage that arrives. Never shortens them.</summary>
        public void GrantInvulnerability(float seconds)
            => invulnerableTimer = Mathf.Max(invulnerableTimer, seconds);

        /// <summary>Grants evade-everything time. Never shortens it.</summary>
        public void GrantDodge(float seconds)
            => dodgeTimer = Mathf.Max(dodgeTimer, seconds);

        /// <summary>Reverses a death: back at a fraction of max health, with at least 2 s of i-frames.</summary>
        public void Revive(float fraction)
        {
            if (!IsDead) return;
            IsDead = false;
            Current = Mathf.Max(1f, Max * Mathf.Clamp01(fraction));
            invulnerableTimer = Mathf.Max(invulnerableTimer, 2f);
        }

        /// <param name="showPopup">Set false when the caller shows its own popup.</param>
        /// <param name="equipment">False to skip the equipment effect that turns overflow healing into shield.</param>
        public void Heal(float amount, bool showPopup = true, bool equipment = true)
        {
            if (IsDead || amount <= 0f) return;
            // overflow healing turns into shield with this equipment
            if (equipment && EquipmentCombat.Has(22))
                EquipmentCombat.Inventory.AddShield(Mathf.Max(0f, Current + amount - Max));
            float before = Current;
            if (Current + amount > Max) Overhealed?.Invoke(Current + amount - Max);
            Current = Mathf.Min(Max, Current + amount);
            if (showPopup && Current - before >= 1f) // 0.x heals add up silently in the bar — floaters stay whole-number events
                DamagePopups.Spawn(transform.position + Vector3.up * 1.5f, "+" + Mathf.RoundToInt(Current - before),
                                   new Color(0.4f, 1f, 0.4f), 1.2f);
        }
    }
}
