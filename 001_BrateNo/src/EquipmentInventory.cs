/*
 * Tracks the player's stacked equipment items by integer id and applies their effects at each
 * stage of combat. Outgoing hits pass through BeginAttack, ModifyHit and AfterHit. Incoming damage
 * passes through BeforeDamage, SaveFromDeath and AfterDamage. Update runs the per-frame work:
 * shield decay, deferred damage, crowd counting, slide pushes and fall effects. Per-id arrays hold
 * stack counts, cooldown end times, last activation, proc counts, and damage dealt or absorbed,
 * while the transient source field names the item currently dealing damage. EquipmentField and
 * EquipmentChum are timed scene objects spawned at a point that destroy themselves when their time
 * runs out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public sealed class EquipmentInventory : MonoBehaviour
    {
        /// <summary>
        /// These ids index every per-id array below, which all have 51 slots, so an id must stay
        /// under 51. The ids are sparse, and numbers such as 9, 12 and 16 have no named constant
        /// here.
        /// </summary>
        static class EquipmentId
        {
            public const int ScrapMetal = 1;
            public const int Wheels = 2;
            public const int FloorSlime = 3;
            public const int SlipperSigns = 4;
            public const int Freeze = 5;
            public const int ButtCrush = 6;
            public const int CannonballRun = 7;
            public const int ReversingLights = 8;
            public const int Thermostat = 10;
            public const int NoiseCanceller = 11;
            public const int Refund = 13;
            public const int RubberStamp = 14;
            public const int Protocol = 15;
            public const int Grudge = 17;
            public const int Rhythm = 18;
            public const int EscrowAccount = 19;
            public const int CouncilMourning = 20;
            public const int Entitlement = 21;
            public const int CutFee = 22;
            public const int HourlyParking = 23;
            public const int Reinforcing = 24;
            public const int Repeat = 25;
            public const int TutsForTats = 26;
            public const int BackSwipe = 30;
            public const int Crossfire = 31;
            public const int Missile = 32;
            public const int Footprint = 33;
            public const int SpareParts = 34;
            public const int Fulfillment = 38;
            public const int OilSpill = 40;
            public const int Receipts = 43;
            public const int SmokeRebate = 47;
        }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so a
        /// newer instance is not wiped.
        /// </summary>
        public static EquipmentInventory Instance { get; private set; }
        /// <summary>
        /// Update drains the whole ShieldCap over this many seconds; for example, a cap of 40
        /// drains 5 per second.
        /// </summary>
        public const float ShieldFade = 8f;
        /// <summary>
        /// Stack count per item id. Stacks rejects id 0 and out-of-range ids, so slot 0 always
        /// reads as 0 through it.
        /// </summary>
        readonly int[] stacks = new int[51];
        /// <summary>
        /// Ids holding at least one stack, in the order first gained. Add and Remove keep this list
        /// in step with stacks.
        /// </summary>
        readonly List<int> owned = new List<int>();
        /// <summary>
        /// Time.time at which Trigger may fire each id again.
        /// </summary>
        readonly float[] ready = new float[51];
        /// <summary>
        /// Time of the last Pulse or Add per id. Flash reads it, and Once uses it to count at most
        /// one proc per frame.
        /// </summary>
        readonly float[] activated = new float[51];
        readonly int[] procs = new int[51];
        readonly float[] dealt = new float[51];
        readonly float[] soaked = new float[51];
        /// <summary>
        /// Scratch record filled by Part during a single ModifyHit call. Only the first 16 nonzero
        /// bonuses are recorded for crediting, but later bonuses still change the damage.
        /// </summary>
        readonly int[] partIds = new int[16];
        readonly float[] partBonus = new float[16];
        /// <summary>
        /// Enemies already pushed during the current slide. It is cleared when a new slide begins,
        /// so each enemy is pushed once per slide.
        /// </summary>
        readonly HashSet<EnemyRef> slid = new HashSet<EnemyRef>();
        /// <summary>
        /// Reused buffer for the crowd query, so no list is allocated each refresh.
        /// </summary>
        readonly List<Enemy> scan = new List<Enemy>();
        Player player;
        bool wasGrounded, wasSliding;
        /// <summary>
        /// peak is the highest y reached since last grounded; crowdAt is when the crowd count next
        /// refreshes; deferredRate is how much of PendingDamage is applied per second.
        /// </summary>
        float peak, protectedUntil, warrantyUntil, deferredRate, crowdAt, allDealt;
        /// <summary>
        /// source is the id dealing damage right now (0 for none), and parts counts the valid
        /// entries in partIds.
        /// </summary>
        int crowd, sparesUsed, grudgeStacks, source, parts;
        EnemyRef grudge;
        /// <summary>
        /// Region in which sparesUsed was counted. Starting at -1 makes the first SaveFromDeath
        /// reset the counter.
        /// </summary>
        int spareRegion = -1;

        public IReadOnlyList<int> Owned => owned;
        public int Stacks(int id) => id > 0 && id < stacks.Length ? stacks[id] : 0;
        public bool Has(int id) => Stacks(id) > 0;
        /// <summary>
        /// Sums stacks across owned ids; for example, two of id 2 and one of id 7 gives 3.
        /// </summary>
        public int TotalItems { get { int amount = 0; foreach (int id in owned) amount += stacks[id]; return amount; } }
        public EnemyRef LastTarget { get; private set; }
        public float Cooldown(int id) => Mathf.Max(0, ready[id] - Time.time);
        /// <summary>
        /// True for 0.35 seconds after the id's last Pulse or Add.
        /// </summary>
        public bool Flash(int id) => Time.time - activated[id] < 0.35f;
        /// <summary>
        /// Time is split into 4-second windows that alternate. At Time.time 5, floor(5/4) is 1,
        /// which is odd, so the phase is slow.
        /// </summary>
        public bool FastPhase => Mathf.FloorToInt(Time.time / 4f) % 2 == 0;
        /// <summary>
        /// In the fast phase, Rhythm raises attack speed, while in the slow phase BeginAttack adds
        /// damage instead. With 2 stacks in the fast phase this gives 1.5.
        /// </summary>
        public float AttackSpeed => Has(EquipmentId.Rhythm) && FastPhase ? 1f + 0.25f * Stacks(EquipmentId.Rhythm) : 1f;
        public int Region => GameBootstrap.Instance != null ? GameBootstrap.Instance.Stage : 1;
        public float Shield { get; private set; }
        public float PendingDamage { get; private set; }
        /// <summary>
        /// Divides a base interval by the stack count, treating fewer than one stack as one.
        /// Protocol's 8 seconds with 2 stacks becomes 4 seconds.
        /// </summary>
        float Every(int id, float seconds) => seconds / Mathf.Max(1, Stacks(id));
        /// <summary>
        /// Starts Protocol's cooldown and returns false when Protocol is not owned or is still
        /// cooling.
        /// </summary>
        public bool TriggerEcho() => Trigger(EquipmentId.Protocol, Every(EquipmentId.Protocol, 8f));
        public int Procs(int id) => id > 0 && id < procs.Length ? procs[id] : 0;
        public float Dealt(int id) => id > 0 && id < dealt.Length ? dealt[id] : 0;
        public float Soaked(int id) => id > 0 && id < soaked.Length ? soaked[id] : 0;
        public float AllDealt => allDealt;
        public int DealingItem => source;
        public int Crowd => crowd;
        /// <summary>
        /// Reads 0 once the tracked enemy reference is no longer valid, even though grudgeStacks
        /// itself keeps its value.
        /// </summary>
        public int GrudgeStacks => grudge.Valid ? grudgeStacks : 0;
        /// <summary>
        /// Only uses counted in the current region are subtracted. With 2 Entitlement stacks and 1
        /// use here it gives 1, and in a new region it gives 2 even before SaveFromDeath resets the
        /// counter.
        /// </summary>
        public int SparesLeft => Mathf.Max(0, Stacks(EquipmentId.Entitlement) - (spareRegion == Region ? sparesUsed : 0));
        public float ProtectedLeft => Mathf.Max(0, protectedUntil - Time.time);
        public float WarrantyLeft => Mathf.Max(0, warrantyUntil - Time.time);
        /// <summary>
        /// Seconds until FastPhase flips.
        /// </summary>
        public float PhaseLeft => 4f - Mathf.Repeat(Time.time, 4f);
        /// <summary>
        /// Each CutFee or Receipts stack adds another 20% of max health, with a floor of one such
        /// share. At max 200 with one CutFee and two Receipts the cap is 120, and with neither it
        /// is still 40.
        /// </summary>
        public float ShieldCap => player.Health.Max * 0.2f * Mathf.Max(1, Stacks(EquipmentId.CutFee) + Stacks(EquipmentId.Receipts));

        void Awake()
        {
            Instance = this;
            player = GetComponent<Player>();
            peak = transform.position.y;
            // Paired with the unsubscribe in OnDestroy so a destroyed inventory stops counting.
            Enemy.DamageDealt += CountDealt;
        }

        void OnDestroy()
        {
            Enemy.DamageDealt -= CountDealt;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Adds the hit minus any overkill shown as negative enemy health. An amount of 30 leaving
        /// health at -10 counts 20, and the result never goes below zero.
        /// </summary>
        void CountDealt(Enemy e, float amount, Element _, CarrierType __) =>
            allDealt += Mathf.Max(0, amount + Mathf.Min(0, e.Health));

        /// <summary>
        /// A missing catalog entry gives null, which is not true, so the item is refused.
        /// </summary>
        public bool CanAdd(int id) => EquipmentCatalog.Get(id)?.Eligible(player) == true;

        /// <summary>
        /// Returns the new stack count, or 0 when refused. Health is captured as a fraction before
        /// the change and passed back through SetFraction afterwards, and Max(1, ...) avoids
        /// dividing by zero.
        /// </summary>
        public int Add(int id)
        {
            if (!CanAdd(id)) return 0;
            float health = player.Health.Current / Mathf.Max(1, player.Health.Max);
            // Post-increment, so the id joins owned only on its first stack.
            if (stacks[id]++ == 0) owned.Add(id);
            player.Health.SetFraction(health);
            // Lights Flash without counting a proc.
            activated[id] = Time.time;
            Debug.Log($"[Equipment] add {id} x{stacks[id]} region {Region}");
            return stacks[id];
        }

        public bool Remove(int id)
        {
            if (!Has(id)) return false;
            float health = player.Health.Current / Mathf.Max(1, player.Health.Max);
            // Pre-decrement, so the id leaves owned when its last stack goes.
            if (--stacks[id] == 0) owned.Remove(id);
            player.Health.SetFraction(health);
            Debug.Log($"[Equipment] remove {id} x{stacks[id]} region {Region}");
            return true;
        }

        /// <summary>
        /// Cooldown gate for items. Callers chain it with &amp;&amp; so the effect runs only when
        /// it returns true. On success it sets the next ready time and pulses.
        /// </summary>
        public bool Trigger(int id, float seconds)
        {
            if (!Has(id) || Time.time < ready[id]) return false;
            ready[id] = Time.time + seconds;
            Pulse(id);
            return true;
        }

        public void Pulse(int id)
        {
            activated[id] = Time.time;
            procs[id]++;
        }

        /// <summary>
        /// Time.time is fixed within a frame, so several hits in one frame add only one proc.
        /// </summary>
        void Once(int id) { if (activated[id] != Time.time) Pulse(id); }

        /// <summary>
        /// source holds id for the whole TakeDamage call, so anything reading source or DealingItem
        /// during the hit credits this item. The previous value is restored so nested calls unwind
        /// correctly.
        /// </summary>
        public void Deal(int id, Enemy e, float damage, Vector3 knock)
        {
            int old = source;
            source = id;
            Once(id);
            e.TakeDamage(damage, false, knock, EquipmentDamage.Equipment);
            source = old;
        }

        /// <summary>
        /// Records a nonzero bonus for crediting and returns it unchanged so callers can add it
        /// inline.
        /// </summary>
        float Part(int id, float bonus)
        {
            if (bonus != 0 && parts < partIds.Length)
            {
                partIds[parts] = id;
                partBonus[parts++] = bonus;
            }
            return bonus;
        }

        /// <summary>
        /// Scales credit when a hit exceeds the enemy's remaining health. Crediting 10 from a 40
        /// hit on an enemy with 20 health yields 5, and id 0 or any out-of-range id is ignored.
        /// </summary>
        void Credit(int id, float amount, float hit, Enemy e)
        {
            if (id > 0 && id < dealt.Length)
                dealt[id] += hit > e.Health && hit > 0 ? amount * Mathf.Max(0, e.Health) / hit : amount;
        }

        /// <summary>
        /// Freeze protects for 1 + stacks seconds. Refund opens a 5-second window used up by the
        /// next non-echo attack. FloorSlime at 3 stacks lays a patch of radius 4 lasting 5 seconds.
        /// </summary>
        public void Ability(Vector3 start)
        {
            if (Has(EquipmentId.Freeze))
            {
                protectedUntil = Time.time + 1f + Stacks(EquipmentId.Freeze);
                Pulse(EquipmentId.Freeze);
            }
            if (Has(EquipmentId.Refund))
            {
                warrantyUntil = Time.time + 5;
                Pulse(EquipmentId.Refund);
            }
            if (Has(EquipmentId.FloorSlime))
            {
                int stack = Stacks(EquipmentId.FloorSlime);
                EquipmentField.Spawn(start, 2.5f + 0.75f * (stack - 1), 2 + stack);
                Pulse(EquipmentId.FloorSlime);
            }
        }

        /// <summary>
        /// Bonuses add together, and then an echo scales the total by 0.4. An airborne attack with
        /// 1 SlipperSigns and 2 Rhythm in the slow phase gives 1.7, or 0.68 as an echo, which also
        /// never takes the warranty.
        /// </summary>
        public EquipmentAttack BeginAttack(bool echo = false)
        {
            float air = Has(EquipmentId.SlipperSigns) && !player.Controller.IsGrounded
                ? 0.2f * Stacks(EquipmentId.SlipperSigns)
                : 0;
            float warranty = !echo && Has(EquipmentId.Refund) && warrantyUntil > Time.time
                ? 0.25f * Stacks(EquipmentId.Refund)
                : 0;
            if (warranty > 0)
            {
                // Zeroing the window limits the warranty to a single attack.
                warrantyUntil = 0;
                Pulse(EquipmentId.Refund);
            }
            float rhythm = Has(EquipmentId.Rhythm) && !FastPhase ? 0.25f * Stacks(EquipmentId.Rhythm) : 0;
            return new EquipmentAttack
            {
                Multiplier = (1 + air + warranty + rhythm) * (echo ? 0.4f : 1),
                Echo = echo,
                Air = air,
                Warranty = warranty,
                Rhythm = rhythm
            };
        }

        /// <summary>
        /// Enemy damage passes unchanged, and Equipment damage is credited in full to source. Other
        /// kinds collect additive bonuses through Part into one multiplier with a floor of 0.1.
        /// </summary>
        public float ModifyHit(Enemy e, float damage, bool crit, EquipmentDamage kind,
                               EquipmentAttack attack, Vector3 origin)
        {
            if (kind == EquipmentDamage.Enemy) return damage;
            if (kind == EquipmentDamage.Equipment)
            {
                Credit(source, damage, damage, e);
                return damage;
            }

            float general = 0;
            float original = damage;
            // Clears the record from the previous hit.
            parts = 0;
            if (kind == EquipmentDamage.Collision && Has(EquipmentId.CannonballRun))
                general += Part(EquipmentId.CannonballRun, 0.3f * Stacks(EquipmentId.CannonballRun));
            if (kind == EquipmentDamage.Summon)
            {
                // A squared distance of 64 means within 8 units.
                if (Has(EquipmentId.Reinforcing) && (origin - player.transform.position).sqrMagnitude <= 64)
                    general += Part(EquipmentId.Reinforcing, 0.2f * Stacks(EquipmentId.Reinforcing));
                if (Has(EquipmentId.Fulfillment) && Time.time < e.EquipmentRecycleUntil)
                    general += Part(EquipmentId.Fulfillment, 0.25f * Stacks(EquipmentId.Fulfillment));
                // Only non-echo Signature hits set LastTarget, so this rewards summons hitting the
                // player's last attack target.
                if (Has(EquipmentId.Repeat) && LastTarget.Valid && LastTarget.Enemy == e)
                    general += Part(EquipmentId.Repeat, 0.1f * Stacks(EquipmentId.Repeat));
                if (Has(EquipmentId.SmokeRebate) && Time.time < e.EquipmentSmokeUntil)
                    general += Part(EquipmentId.SmokeRebate, 0.15f * Stacks(EquipmentId.SmokeRebate));
                // Summon hits mark the enemy for 2 seconds, and Signature hits on a marked enemy
                // get the bonus further down.
                if (Has(EquipmentId.TutsForTats))
                {
                    e.EquipmentLinkUntil = Time.time + 2;
                    Pulse(EquipmentId.TutsForTats);
                }
            }
            if (kind == EquipmentDamage.Signature)
            {
                // Scale applies before bonuses, while original keeps the unscaled value for the
                // attack-level credits.
                damage *= attack.Scale;
                if (Has(EquipmentId.BackSwipe))
                    general += Part(EquipmentId.BackSwipe, 0.3f * Stacks(EquipmentId.BackSwipe));
                if (Has(EquipmentId.Crossfire) && (e.Position - player.transform.position).sqrMagnitude <= 64)
                    general += Part(EquipmentId.Crossfire, 0.2f * Stacks(EquipmentId.Crossfire));
                // With 5 or more enemies within 8 units the bonus applies, with exactly 1 there is
                // a 0.1 penalty, and 2 to 4 give 0, which Part does not record.
                if (Has(EquipmentId.Footprint))
                    general += Part(EquipmentId.Footprint, crowd >= 5
                        ? 0.2f * Stacks(EquipmentId.Footprint)
                        : crowd == 1 ? -0.1f : 0);
                if (Has(EquipmentId.Missile))
                    general += Part(EquipmentId.Missile, crit
                        ? 0.35f * Stacks(EquipmentId.Missile)
                        : -0.1f);
                if (Has(EquipmentId.OilSpill) && Time.time < e.EquipmentSlipUntil)
                    general += Part(EquipmentId.OilSpill, 0.25f * Stacks(EquipmentId.OilSpill));
                if (Has(EquipmentId.TutsForTats) && Time.time < e.EquipmentLinkUntil)
                    general += Part(EquipmentId.TutsForTats, 0.2f * Stacks(EquipmentId.TutsForTats));
                // Echo hits neither build grudge nor move LastTarget.
                if (!attack.Echo)
                {
                    if (Has(EquipmentId.Grudge))
                    {
                        // Consecutive hits on one enemy build stacks up to 5, and a new target
                        // resets to 0. The nth straight hit therefore has n-1 stacks, and 5 stacks
                        // with one Grudge add 0.25.
                        grudgeStacks = grudge.Valid && grudge.Enemy == e ? Mathf.Min(5, grudgeStacks + 1) : 0;
                        grudge = new EnemyRef(e);
                        general += Part(EquipmentId.Grudge, grudgeStacks * 0.05f * Stacks(EquipmentId.Grudge));
                    }
                    LastTarget = new EnemyRef(e);
                }
            }

            // Penalties cannot drop damage below a tenth. Missile and Footprint penalties together
            // give 0.8 times the damage.
            float result = damage * Mathf.Max(0.1f, 1 + general);
            // An echo's whole damage is credited to Protocol rather than split among items.
            if (kind == EquipmentDamage.Signature && attack.Echo) Credit(EquipmentId.Protocol, result, result, e);
            else
            {
                if (kind == EquipmentDamage.Signature)
                {
                    // Attack-level bonuses are credited from the unscaled original times their
                    // fraction, and part bonuses from the scaled damage.
                    Credit(EquipmentId.SlipperSigns, original * attack.Air, result, e);
                    Credit(EquipmentId.Refund, original * attack.Warranty, result, e);
                    Credit(EquipmentId.Rhythm, original * attack.Rhythm, result, e);
                }
                for (int i = 0; i < parts; i++)
                    Credit(partIds[i], damage * partBonus[i], result, e);
            }
            return result;
        }

        public void AfterHit(Enemy e, float damage, EquipmentDamage kind,
                             EquipmentAttack attack, bool killed, Vector3 at)
        {
            if (kind == EquipmentDamage.Signature && !attack.Echo)
            {
                // Read before Thermostat can apply its slow, so NoiseCanceller only reacts to
                // slows that were already present.
                bool wasSlowed = e.IsSlowed;
                // On a kill the && short-circuits, so Thermostat's cooldown is not started.
                if (!killed && Trigger(EquipmentId.Thermostat, Every(EquipmentId.Thermostat, 5)))
                    e.Slow(0.25f, 2);
                if (wasSlowed && Trigger(EquipmentId.NoiseCanceller, 3))
                    Burst(at, 3, damage * 0.4f * Stacks(EquipmentId.NoiseCanceller),
                        new Color(0.3f, 0.8f, 1), EquipmentId.NoiseCanceller);
                if (killed && Trigger(EquipmentId.RubberStamp, 4))
                    Burst(at, 3, 18 * Stacks(EquipmentId.RubberStamp), new Color(1, 0.6f, 0.2f),
                        EquipmentId.RubberStamp);
            }
            if (kind == EquipmentDamage.Collision && killed && Trigger(EquipmentId.ReversingLights, 2))
                Burst(at, 3, 20 * Stacks(EquipmentId.ReversingLights), Color.yellow,
                    EquipmentId.ReversingLights);
        }

        /// <summary>
        /// Each enemy in the radius takes damage scaled by the player's Damage stat, tagged as
        /// Summon damage and pushed away from the center. With id 0 no proc is counted.
        /// </summary>
        public void Burst(Vector3 at, float radius, float damage, Color color, int id = 0)
        {
            int old = source;
            source = id;
            if (id > 0) Once(id);
            AreaHits.ForEach(at, radius, e => e.TakeDamage(damage * player.Stats.Get(StatType.Damage),
                false, (e.Position - at).normalized * 3, EquipmentDamage.Summon));
            source = old;
            Fx.Ring(at, color, radius);
            Fx.Burst(FxKind.Spark, at, color, 8, 4, 0.1f, 0.3f, 0.1f);
        }

        /// <summary>
        /// Clamped to ShieldCap.
        /// </summary>
        public void AddShield(float amount) => Shield = Mathf.Min(ShieldCap, Shield + amount);

        /// <summary>
        /// The steps run in order: Freeze cuts 20%, a ready EscrowAccount halves the damage, the
        /// shield absorbs, and HourlyParking defers large hits. For 100 damage with Freeze active,
        /// Escrow ready and 10 shield, 80 becomes 40 and then 30.
        /// </summary>
        public float BeforeDamage(float damage)
        {
            if (Has(EquipmentId.Freeze) && Time.time < protectedUntil)
            {
                soaked[EquipmentId.Freeze] += damage * 0.2f;
                damage *= 0.8f;
            }
            if (Trigger(EquipmentId.EscrowAccount, Every(EquipmentId.EscrowAccount, 12)))
            {
                soaked[EquipmentId.EscrowAccount] += damage * 0.5f;
                damage *= 0.5f;
            }
            float soak = Mathf.Min(Shield, damage);
            Shield -= soak;
            damage -= soak;
            // Shield absorption is credited to CutFee if owned, else Receipts, else slot 0, which
            // Soaked never reports.
            soaked[Has(EquipmentId.CutFee) ? EquipmentId.CutFee
                : Has(EquipmentId.Receipts) ? EquipmentId.Receipts : 0] += soak;
            // Applies only to hits above 15% of max health. With one stack and max 100, a 30 hit
            // defers 12 and lets 18 through.
            if (Has(EquipmentId.HourlyParking) && damage > player.Health.Max * 0.15f)
            {
                float taken = damage * (1 - Mathf.Pow(0.6f, Stacks(EquipmentId.HourlyParking)));
                damage -= taken;
                PendingDamage += taken;
                soaked[EquipmentId.HourlyParking] += taken;
                // The rate comes from the whole pending pool, so the pool drains over 4 seconds
                // from the latest deferral.
                deferredRate = PendingDamage / 4;
                Pulse(EquipmentId.HourlyParking);
            }
            return damage;
        }

        /// <summary>
        /// Allows one save per Entitlement stack in each region, and the counter resets on entering
        /// a new region. A save grants one second of invulnerability.
        /// </summary>
        public bool SaveFromDeath()
        {
            if (spareRegion != Region)
            {
                spareRegion = Region;
                sparesUsed = 0;
            }
            if (sparesUsed >= Stacks(EquipmentId.Entitlement)) return false;
            sparesUsed++;
            player.Health.GrantInvulnerability(1);
            Pulse(EquipmentId.Entitlement);
            DamagePopups.Spawn(transform.position + Vector3.up * 2, "SPARE BUTTON!", Color.yellow, 1.3f);
            return true;
        }

        public void AfterDamage(float dealt, Enemy attacker)
        {
            // Retaliates against a living attacker, crediting the hit to SpareParts.
            if (Has(EquipmentId.SpareParts) && attacker != null && attacker.IsAlive)
                Deal(EquipmentId.SpareParts, attacker,
                    20 * Stacks(EquipmentId.SpareParts) * player.Stats.Get(StatType.Damage), Vector3.zero);
            // When health is above 0 but below 30%, pushes enemies within 5 units away from the
            // player.
            if (player.Health.Current > 0 && player.Health.Current < player.Health.Max * 0.3f
                && Trigger(EquipmentId.CouncilMourning, Every(EquipmentId.CouncilMourning, 15)))
                AreaHits.ForEach(transform.position, 5, e => e.Push((e.Position - transform.position).normalized * 15));
        }

        /// <summary>
        /// Applies any pending deferred damage at once and clears the temporary state.
        /// </summary>
        public void Transition()
        {
            if (PendingDamage > 0) player.Health.ApplyDeferred(PendingDamage);
            PendingDamage = 0;
            deferredRate = 0;
            Shield = 0;
            warrantyUntil = protectedUntil = 0;
            LastTarget = grudge = EnemyRef.None;
            grudgeStacks = 0;
            ResetFall();
        }

        /// <summary>
        /// Marking the player as grounded keeps the next landing from counting a fall.
        /// </summary>
        public void ResetFall()
        {
            peak = transform.position.y;
            wasGrounded = true;
        }

        /// <summary>
        /// Finds the alive non-boss enemy under the feet with the highest top. Feet must sit
        /// between the enemy's base and its top plus this frame's fall plus 0.1, so a fast fall
        /// cannot pass through a top within one frame.
        /// </summary>
        Enemy Underfoot(float feet, float fall)
        {
            // The rented list is handed back before returning.
            var hits = AreaHits.Rent();
            Vector3 at = transform.position;
            EnemyRegistry.Query(new Vector3(at.x, feet, at.z), 0.35f, hits, true);
            Enemy result = null;
            float top = float.MinValue;
            foreach (var e in hits)
            {
                if (!e.IsAlive || e.IsBoss) continue;
                float eight = e.Position.y + e.HalfHeight;
                if (feet <= eight + fall + 0.1f && feet >= e.Position.y && eight > top)
                {
                    result = e;
                    top = eight;
                }
            }
            AreaHits.Return(hits);
            return result;
        }

        void Update()
        {
            // Nothing runs while the game is not playing or the player is dead.
            if (GameManager.Instance == null || !GameManager.Instance.IsPlaying || player.Health.IsDead) return;
            float dt = Time.deltaTime;
            if (Shield > 0)
                Shield = Mathf.Max(0, Mathf.Min(ShieldCap, Shield) - ShieldCap / ShieldFade * dt);
            // Deferred damage pauses while Health reports Shielded.
            if (PendingDamage > 0 && !player.Health.Shielded)
            {
                float applied = Mathf.Min(PendingDamage, deferredRate * dt);
                PendingDamage -= applied;
                player.Health.ApplyDeferred(applied);
            }
            // Crowd refreshes every 0.25 seconds within 8 units, and Footprint reads it.
            if (Time.time >= crowdAt)
            {
                crowdAt = Time.time + 0.25f;
                EnemyRegistry.Query(transform.position, 8, scan, true);
                crowd = scan.Count;
            }
            var controller = player.Controller;
            if (controller.IsSliding)
            {
                if (!wasSliding) slid.Clear();
                int wheels = Stacks(EquipmentId.Wheels);
                if (wheels > 0)
                    AreaHits.ForEach(transform.position, 1.2f + 0.4f * wheels, e =>
                    {
                        if (!slid.Add(new EnemyRef(e))) return;
                        Vector3 side = Vector3.Cross(Vector3.up, transform.forward);
                        if (Vector3.Dot(e.Position - transform.position, side) < 0) side = -side;
                        e.Push(side * (6 + 6 * wheels));
                        Pulse(EquipmentId.Wheels);
                    });
            }
            wasSliding = controller.IsSliding;
            if (!controller.IsGrounded)
            {
                peak = Mathf.Max(peak, transform.position.y);
                // Requires falling faster than 2, and the cooldown check avoids the Underfoot
                // query while cooling.
                if (Has(EquipmentId.ButtCrush) && controller.Velocity.y < -2 && Cooldown(EquipmentId.ButtCrush) <= 0)
                {
                    var under = Underfoot(controller.FeetY, -controller.Velocity.y * dt);
                    if (under != null && Trigger(EquipmentId.ButtCrush, 2))
                    {
                        Deal(EquipmentId.ButtCrush, under, 18 * Stacks(EquipmentId.ButtCrush)
                            * player.Stats.Get(StatType.Damage), Vector3.down);
                        // Bounces only after a successful hit.
                        controller.Bounce(10);
                    }
                }
            }
            else
            {
                // Fires on landing after a drop of at least 3 from peak; peak 10 landing at 6.5
                // qualifies. The burst is centered one unit below the player.
                if (!wasGrounded && peak - transform.position.y >= 3 && Trigger(EquipmentId.ScrapMetal, 6))
                    Burst(transform.position + Vector3.down, 3, 24 * Stacks(EquipmentId.ScrapMetal),
                        Color.yellow, EquipmentId.ScrapMetal);
                peak = transform.position.y;
            }
            wasGrounded = controller.IsGrounded;
        }
    }

    /// <summary>
    /// Ground patch that repeatedly slows enemies inside its radius until its time runs out.
    /// </summary>
    public sealed class EquipmentField : MonoBehaviour
    {
        float radius, until, next;

        public static void Spawn(Vector3 at, float radius, float seconds)
        {
            // No patch is made when no ground is found.
            if (!World.TryGround(at, at.y + 1, out float floor)) return;
            var zone = Prims.Make(PrimitiveType.Cylinder, new Color(0.45f, 0.65f, 0.8f),
                World.Root, "Equipment slow patch", false, false);
            zone.transform.position = new Vector3(at.x, floor + 0.04f, at.z);
            // Scale is a diameter, so it is radius times two.
            zone.transform.localScale = new Vector3(radius * 2, 0.025f, radius * 2);
            var field = zone.AddComponent<EquipmentField>();
            field.radius = radius;
            field.until = Time.time + seconds;
        }

        void Update()
        {
            // Skipped on frames where no time passes.
            if (Time.deltaTime <= 0) return;
            if (Time.time >= until) { Destroy(gameObject); return; }
            // Slows every 0.2 seconds for 0.5 seconds each, so an enemy stays slowed while it is
            // inside.
            if (Time.time < next) return;
            next = Time.time + 0.2f;
            AreaHits.ForEach(transform.position, radius, e => e.Slow(0.3f, 0.5f), true);
        }
    }

    /// <summary>
    /// Bait lure with radius 6 and hit radius 0.2 that destroys itself after 3 seconds.
    /// </summary>
    public sealed class EquipmentChum : Lure
    {
        float until;

        public static void Spawn(Vector3 at)
        {
            var bait = Prims.Make(PrimitiveType.Cube, new Color(0.5f, 0.15f, 0.12f),
                World.Root, "Chum bait", false, false);
            bait.transform.position = at;
            bait.transform.localScale = Vector3.one * 0.35f;
            var chum = bait.AddComponent<EquipmentChum>();
            chum.radius = 6;
            chum.hitRadius = 0.2f;
            chum.until = Time.time + 3;
        }

        /// <summary>
        /// Empty, so hits on the bait do nothing here.
        /// </summary>
        public override void TakeHit(float damage) { }

        void Update()
        {
            if (Time.time >= until) Destroy(gameObject);
        }
    }
}
