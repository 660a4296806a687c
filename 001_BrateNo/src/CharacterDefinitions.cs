/*
 * Describes playable characters and their perks as plain data, and provides an abstract component
 * base for each character's active ability. CharacterDefinition turns raw stats into 1 to 5
 * ratings through fixed thresholds. CharacterKit runs a charge-based ability: every playing frame,
 * Update recharges first, then reads input, calls the subclass's TryActivate, spends a charge and
 * starts a recharge if none is running. LevelUpAbility raises the level and grants any new charge
 * slots. Guard seen or reported by an ability stretches cooldowns to at least twice that guard.
 * The kit also stores perk ranks and offers an area-damage helper backed by one static enemy
 * buffer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public class PerkDefinition
    {
        public string Id;
        public string Name;
        public string Path;
        public string Description;
        public string Catch;
        public int MaxRank = 3;
        /// <summary>
        /// Starts as an empty array, not null, so a default instance can be iterated without a null
        /// check.
        /// </summary>
        public string[] HiddenBy = Array.Empty<string>();
        public bool Transformation;
    }

    public class CharacterDefinition
    {
        public string Id;
        public string Name;
        public string Title;
        public string Quote;
        public string Description;
        public Color Accent;

        public Type WeaponType;
        public string WeaponName;
        public string WeaponText;
        public Type KitType;
        public string MechanicName;
        public string MechanicText;
        public string AbilityName;
        public string AbilityText;
        public string Weakness;
        public string Playstyle;
        public string LateRunGoal;

        /// <summary>
        /// BaseStat reads these pairs, and the first entry for a stat wins; a stat with no entry
        /// uses the caller's fallback.
        /// </summary>
        public (StatType, float)[] Stats = Array.Empty<(StatType, float)>();
        public float Soak;      // flat damage absorbed each hit
        public float HitRadius = 0.55f;

        public float BossDamage = 1f;
        public float CrowdDamage = 1f;

        /// <summary>
        /// With the defaults (100 health, no armor, no soak), EffectiveHealth is 100, which is at
        /// least 85 but below 105, so the rating is 2.
        /// </summary>
        public int Durability
        {
            get
            {
                return Band(EffectiveHealth, 85f, 105f, 125f, 145f);
            }
        }

        /// <summary>
        /// A definition with no MoveSpeed entry falls back to 8.0, which meets the 8.0 threshold
        /// and rates 4.
        /// </summary>
        public int Mobility
        {
            get
            {
                return Band(BaseStat(StatType.MoveSpeed, 8.0f), 7.0f,
                    7.5f, 8.0f, 8.5f);
            }
        }

        public int Crowd
        {
            get { return Band(CrowdDamage, 0.5f, 0.8f, 1.25f, 2f); }
        }

        public int Boss
        {
            get { return Band(BossDamage, 0.5f, 0.8f, 1.25f, 2f); }
        }

        /// <summary>
        /// Averages the two ratings, rounding halves up: Crowd 3 and Boss 4 give (3+4+1)/2 = 4,
        /// while 3 and 3 give 7/2 = 3.
        /// </summary>
        public int Damage
        {
            get { return (Crowd + Boss + 1) / 2; }
        }
        public int Chaos;
        public int Complexity = 2;
        public float ArmSwing = 30;
        public float ArmRestL;
        public float ArmRestR;
        public float Sway;
        public bool FirstRunPick;

        public Func<Transform, CharacterRig> BuildModel;

        public PerkDefinition[] Perks = Array.Empty<PerkDefinition>();

        float BaseStat(StatType stat, float fallback)
        {
            foreach ((StatType, float) mod in Stats)
                if (mod.Item1 == stat) return mod.Item2;
            return fallback;
        }

        /// <summary>
        /// Thresholds are tested from highest to lowest, so they must be passed in ascending order.
        /// A value equal to a threshold gets that band, and anything below `two` gets 1.
        /// </summary>
        static int Band(float v, float two, float three, float four,
            float five)
        {
            if (v >= five) return 5;
            if (v >= four) return 4;
            if (v >= three) return 3;
            if (v >= two) return 2;
            return 1;
        }

        /// <summary>
        /// Armor scales health by (10 + armor) / 10: 100 health, 5 armor and no soak give 100 * 15
        /// / 10 = 150. Negative armor is clamped to 0, so the result never drops below health plus
        /// soak.
        /// </summary>
        public float EffectiveHealth
        {
            get
            {
                float health = BaseStat(StatType.MaxHealth, 100.0f) + Soak;
                float armor = Mathf.Max(0.0f, BaseStat(StatType.Armor, 0.0f));
                return health * (10.0f + armor) / 10.0f;
            }
        }
    }

    public abstract class CharacterKit : MonoBehaviour, IDoctrineTarget
    {
        public bool AbilityMastered { get { return AbilityLevel >= 5; } }

        /// <summary>
        /// Minimum spacing between casts, even when spare charges remain.
        /// </summary>
        const float RecastGap = 0.25f;
        float nextCast;

        public float CooldownLeft { get; protected set; }
        float rechargeLength;

        public abstract float AbilityCooldown { get; }
        protected abstract bool TryActivate();

        public event Action<int> AbilityLevelled;

        /// <summary>
        /// Does nothing at level 5. When the new level adds charge slots, the added count is
        /// granted on top of current charges, capped at the maximum. A full stock clears the
        /// cooldown. The subclass hook runs before the event, so listeners see the subclass already
        /// updated.
        /// </summary>
        public void LevelUpAbility()
        {
            if (AbilityMaxed) return;
            int beforeMax = MaxCharges;
            AbilityLevel++;

            if (MaxCharges > beforeMax)
                Charges = Mathf.Min(MaxCharges, Charges + (MaxCharges - beforeMax));
            if (Charges >= MaxCharges) CooldownLeft = 0.0f;

            Color ring = Definition != null ? Definition.Accent : Color.white;
            DamagePopups.Spawn(transform.position + Vector3.up * 2.6f,
                AbilityLevels.Shout(AbilityTrack, AbilityLevel,
                    Definition != null ? Definition.AbilityName : null),
                Color.Lerp(ring, Color.white, 0.3f),
                AbilityLevel == 3 || AbilityLevel == 5 ? 1.45f : 1.2f);
            Fx.Ring(transform.position + Vector3.down * 0.9f, ring, 2.4f, 28, 0.45f);
            Sfx.Play(SfxId.Confirm, 0.55f, 1.15f, 0.06f);

            OnAbilityLevel(AbilityLevel);
            AbilityLevelled?.Invoke(AbilityLevel);
        }

        protected virtual void OnAbilityLevel(int level)
        {
        }

        /// <summary>
        /// Fills every charge, but still keeps the cast lock at least twice the last guard after
        /// the last cast: a cast at t=10 with guard 1.5 keeps nextCast at 13 or later.
        /// </summary>
        public void RefundAbility()
        {
            Charges = MaxCharges;
            CooldownLeft = 0.0f;
            nextCast = Mathf.Max(nextCast, lastCast + 2.0f * abilityGuard);
        }

        // Stretches the running recharge so it lasts at least twice the
        // reported guard.
        protected void ReportGuard(float seconds)
        {
            // The guard only ever grows. A running recharge is lengthened only when one is active
            // and shorter than twice the guard, and the added length goes onto the time left. For
            // example, a 4 s recharge with 3 s left and guard 3 becomes a 6 s recharge with 5 s
            // left.
            if (seconds <= abilityGuard) return;
            abilityGuard = seconds;
            float stretched = 2f * seconds;
            if (Charges >= MaxCharges || CooldownLeft <= 0.0f || rechargeLength >= stretched)
                return;
            CooldownLeft += stretched - rechargeLength;
            rechargeLength = stretched;
        }

        protected Player Player { get; private set; }
        protected PlayerStats Stats { get; private set; }
        protected PlayerController Controller { get; private set; }
        protected PlayerHealth Health { get; private set; }
        protected CharacterRig Rig { get; private set; }
        protected WalkAnimator Anim { get; private set; }
        public CharacterRig ModelRig { get { return Rig; } }
        public WalkAnimator ModelAnimator { get { return Anim; } }

        public CharacterDefinition Definition { get; set; }
        public PlayerStats PlayerStats { get { return Stats; } }

        public int AbilityLevel { get; private set; } = 1;
        public int Charges { get; private set; } = 1;
        public int MaxCharges { get { return AbilityLevels.Charges(AbilityLevel); } }

        public float AbilityReady
        {
            // Reads 1 while any charge is available; at zero charges it shows recharge progress
            // instead.
            get { return Charges <= 0 ? AbilityRecharge : 1f; }
        }

        public float AbilityRecharge
        {
            get
            {
                // Progress of the current charge: length 8 with 2 s left gives 0.75.
                if (Charges < MaxCharges && rechargeLength > 0f)
                    return 1f - Mathf.Clamp01(CooldownLeft / rechargeLength);
                return 1f;
            }
        }

        public bool CanUseAbility
        {
            get
            {
                // Dashing blocks the ability only while charges are below maximum.
                return Charges > 0 && Time.time >= nextCast
                    && (Charges >= MaxCharges || Controller == null || !Controller.IsDashing);
            }
        }

        public string DoctrineForm { get; private set; } = "";
        public virtual void ApplyForm(string formId) { DoctrineForm = formId ?? ""; }

        /// <summary>
        /// Reads a form id ending in a dot and one character, and returns that character, or '\0'
        /// when the id is shorter or lacks the dot. For example, "x.a" gives 'a'. The band 'h' also
        /// needs a host that either forces 'h' or has both rank counts above zero.
        /// </summary>
        protected char ReworkForm
        {
            get
            {
                string form = DoctrineForm ?? "";
                if (form.Length < 2 || form[form.Length - 2] != '.') return '\0';
                char band = form[form.Length - 1];
                if (band == 'h')
                {
                    DoctrineHost host = DoctrineHost.Instance;
                    if (host == null
                        || (host.Forced != 'h' && (host.RanksA <= 0 || host.RanksB <= 0)))
                        return '\0';
                }
                return band;
            }
        }

        public virtual string DescribeLoadout() { return null; }
        public virtual void ResetFusionMods()
        {
        }

        public const float GuardRatio = 2f;
        /// <summary>
        /// Latest guard duration attributed to the ability, set by ReportGuard or by Update after a
        /// cast raised Health.GuardLeft; it feeds CurrentCooldown and RefundAbility.
        /// </summary>
        float abilityGuard;
        AbilityTrack abilityTrack;
        /// <summary>
        /// Looked up once and cached, so a Definition assigned after the first read does not change
        /// the track; Carriers below behaves the same way.
        /// </summary>
        public AbilityTrack AbilityTrack
        {
            get
            {
                return abilityTrack
                    ?? (abilityTrack = AbilityLevels.For(Definition != null ? Definition.Id : ""));
            }
        }

        /// <summary>
        /// Base time is scaled by level and doctrine, then divided by ability speed but kept above
        /// min(scaled, 40% of base), and finally kept at least twice the guard. Base 10 at scale 1
        /// gives 10 with floor 4; speed 2 gives 5; speed 4 gives 2.5, raised to 4; guard 3 raises
        /// it to 6.
        /// </summary>
        public float CurrentCooldown
        {
            get
            {
                float level = AbilityCooldown * AbilityLevels.CooldownScale(AbilityLevel)
                    * Doctrines.AbilityCooldown;
                float floor = Mathf.Min(level, 0.4f * AbilityCooldown);
                float floored = Mathf.Max(level / SigilEffects.AbilitySpeed(Stats), floor);
                return Mathf.Max(floored, 2f * abilityGuard);
            }
        }

        /// <summary>
        /// Starts far in the past so RefundAbility's max cannot push nextCast ahead before any cast
        /// has happened.
        /// </summary>
        float lastCast = -100f;

        public bool AbilityMaxed { get { return AbilityLevel >= 5; } }
        public float AbilityPower
        {
            get { return AbilityLevels.Power(AbilityLevel); }
        }
        public float AbilitySize
        {
            get { return AbilityLevels.Size(AbilityLevel); }
        }

        public float AbilityReach
        {
            get { return AbilityLevels.Reach(AbilityLevel); }
        }

        public bool AbilityAwakened { get { return AbilityLevel >= 3; } }

        /// <summary>
        /// Lets a subclass pause a recharge already in progress; a recharge that has not started
        /// still starts.
        /// </summary>
        protected virtual bool RechargeHeld { get { return false; } }

        /// <summary>
        /// Adds at most one charge per call and carries leftover time into the next charge: 0.1 s
        /// left with dt 0.3 ends at -0.2, so one charge is gained and the next recharge of length L
        /// starts with L - 0.2 left.
        /// </summary>
        void Recharge(float dt)
        {
            if (Charges >= MaxCharges)
            {
                CooldownLeft = 0.0f;
                return;
            }

            if (RechargeHeld && CooldownLeft > 0.0f)
                return;

            if (CooldownLeft <= 0.0f)
                StartRecharge();

            CooldownLeft -= dt;
            if (CooldownLeft > 0.0f) return;

            Charges++;
            if (Charges >= MaxCharges)
            {
                CooldownLeft = 0.0f;
                return;
            }
            float surplus = -CooldownLeft;
            StartRecharge();
            CooldownLeft -= surplus;
        }

        void StartRecharge()
        {
            // The 0.05 s minimum keeps rechargeLength positive, which AbilityRecharge requires
            // before dividing by it.
            rechargeLength = Mathf.Max(0.05f, CurrentCooldown);
            CooldownLeft = rechargeLength;
        }

        protected static bool IsPlaying { get { return GameManager.Instance != null && GameManager.Instance.IsPlaying; } }

        CarrierType[] carriers;
        public CarrierType[] Carriers
        {
            get
            {
                return carriers ?? (carriers = Attunement.CarriersOf(Definition != null ? Definition.Id : ""));
            }
        }

        public virtual string MeterLabel { get { return null; } }
        public virtual float MeterValue { get { return 0.0f; } }
        public virtual string MeterText { get { return null; } }

        public virtual UnityEngine.Color MeterColor
        {
            get { return Definition != null ? Definition.Accent : UnityEngine.Color.white; }
        }

        public virtual bool MeterAlert { get { return false; } }
        /// <summary>
        /// Caches sibling and child components, which stay null when absent. Overrides must call
        /// this base method, or every protected component property stays unset.
        /// </summary>
        protected virtual void Awake()
        {
            Player = GetComponent<Player>();
            Stats = GetComponent<PlayerStats>();
            Controller = GetComponent<PlayerController>();
            Health = GetComponent<PlayerHealth>();
            Rig = GetComponentInChildren<CharacterRig>();
            Anim = GetComponentInChildren<WalkAnimator>();
        }

        public virtual bool PromoteCarrier() { return false; }

        /// <summary>
        /// Recharge runs before input, so a charge finished this frame can be spent in the same
        /// frame. Presses are ignored while BuildMoments.Holding is set.
        /// </summary>
        protected virtual void Update()
        {
            if (!IsPlaying) return;
            Recharge(Time.deltaTime);
            if (GameInput.AbilityPressed && !BuildMoments.Holding)
            {
                if (CanUseAbility)
                {
                    Vector3 origin = transform.position;
                    // GuardLeft is compared before and after activation. A rise of more than 0.01
                    // is treated as guard granted by the ability and replaces abilityGuard
                    // outright.
                    float guardBefore = Health != null ? Health.GuardLeft : 0.0f;
                    if (TryActivate())
                    {
                        float guardAfter = Health != null ? Health.GuardLeft : 0.0f;
                        if (guardAfter > guardBefore + 0.01f)
                            abilityGuard = guardAfter;

                        Charges--;
                        lastCast = Time.time;
                        nextCast = Time.time + RecastGap;
                        // Starts a recharge only when none is running; otherwise the current one
                        // keeps its progress.
                        if (CooldownLeft <= 0.0f)
                            StartRecharge();
                        EquipmentCombat.Inventory?.Ability(origin);
                        AbilityUsed?.Invoke(origin);
                    }
                }
                else if (Charges <= 0)
                {
                    Sfx.Play(SfxId.Click, 0.3f, 0.6f, 0.06f);
                }
            }
        }

        public int RewardScreens;
        public int ScreensSinceCharacter;

        public event Action<Vector3> AbilityUsed;

        /// <summary>
        /// Rank count per perk id; AddRank does not check it against the perk's MaxRank.
        /// </summary>
        readonly Dictionary<string, int> ranks = new Dictionary<string, int>();

        public int Rank(string perkId)
        {
            int have;
            return ranks.TryGetValue(perkId, out have) ? have : 0;
        }

        public event Action<string> PerkAdded;

        /// <summary>
        /// Increments the rank, then runs the subclass hook, then raises PerkAdded.
        /// </summary>
        public void AddRank(string perkId)
        {
            ranks[perkId] = Rank(perkId) + 1;

            OnPerkChanged(perkId);
            PerkAdded?.Invoke(perkId);
        }
        
        protected virtual void OnPerkChanged(string perkId) { }

        /// <summary>
        /// One list shared by every kit; each DamageArea call refills it through the query, so its
        /// contents hold only until the next call.
        /// </summary>
        protected static readonly List<Enemy> buffer = new List<Enemy>();

        /// <summary>
        /// Each live enemy in range gets its own damage and crit roll and a horizontal knockback
        /// pointing away from the center. An enemy at the center is pushed in a random direction
        /// that can include height. Elemental hits run inside a scoped context that is restored
        /// after each hit. Returns how many live enemies were struck.
        /// </summary>
        protected int DamageArea(Vector3 center, float radius, float damage,
            float knockback, bool flat = true, Element element = Element.None,
            CarrierType carrier = CarrierType.None)
        {
            EnemyRegistry.Query(center, radius, buffer, flat);
            int hit = 0;
            foreach (Enemy enemy in buffer)
            {
                if (!enemy.IsAlive) continue;
                bool crit;
                float roll = Stats.RollDamage(damage, out crit);
                Vector3 delta = enemy.Position - center;
                delta.y = 0.0f;
                Vector3 shove = (delta.sqrMagnitude > 0.001f
                    ? delta.normalized : UnityEngine.Random.insideUnitSphere)
                    * knockback;

                if (element == Element.None)
                    enemy.TakeDamage(roll, crit, shove, EquipmentDamage.Other,
                        default(EquipmentAttack), default(Vector3));
                else
                {
                    using (ElementContext.Saved context = ElementContext.Set(element, carrier))
                        enemy.TakeDamage(roll, crit, shove, EquipmentDamage.Other,
                            default(EquipmentAttack), default(Vector3));
                }
                hit++;
            }

            return hit;
        }

        /// <summary>
        /// Shows the text 2 units above the character, lower than the 2.6 used by level-up shouts.
        /// </summary>
        protected void Popup(string text, Color color, float size = 1.2f)
        {
            DamagePopups.Spawn(transform.position + Vector3.up * 2.0f,
                text, color, size);
        }
    }
}
