/*
 * Tracks six pairs of elements and gives each a stage from 0 to 3, based on whether the player has
 * both of the pair's weapons and what level they are. Refresh recomputes every stage from the
 * player's weapons, caches the lightning and aura weapons for later hooks, and subscribes
 * OnReaction to StatusReactions.Fired once. ApplyMods reads the stages to change weapon mods. The
 * On… hooks add stage-gated payoffs to hit, tick and orbit-cycle events. All state is static and
 * read by every hook, so the stages and cached weapons stay as Refresh last left them.
 * ResetStatics clears this state when the subsystem registers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The two-element pairs. A pair is on while both of its weapons are
    /// equipped. Its stage (1-3) follows the levels of those two weapons, and
    /// the stage switches on the pair's weapon mods and on-hit payoffs.
    /// </summary>
    public static class SharedPairs
    {
        /// <summary>
        /// Must equal the length of Names, Elements and the stage array, because each is indexed by
        /// (int)PairId.
        /// </summary>
        public const int Count = 6;

        /// <summary>
        /// Multiplies the Fire and Shock cooldowns by 1/0.9, about 1.11.
        /// </summary>
        public const float ArcFlareCooldown = 1f / 0.9f;
        /// <summary>
        /// Share and angle passed to bolt.Split when a charged bolt that has not already split hits
        /// an enemy.
        /// </summary>
        public const float ArcFlareSplitShare = 0.5f;
        public const float ArcFlareSplitAngle = 28f;

        public const float ConsecratedAuraDamage = 0.8f;

        /// <summary>
        /// Chance per blade hit, at Forge II or higher, to spread an ignite to another enemy.
        /// EmberRange is both that search radius and the range argument to Ignite.
        /// </summary>
        public const float EmberChance = 0.25f;
        public const float EmberRange = 3f;

        public const float ForgeRingRadius = 3.6f;
        public const float ForgeRingShare = 1f;

        /// <summary>
        /// OnAuraTick counts the aura ticks that qualify, and the Judgement strike fires on every
        /// fourth one.
        /// </summary>
        public const int JudgementPulseEvery = 4;
        public const float JudgementZoneSeconds = 3f;
        public const float JudgementZoneRadius = 2.5f;

        public const float StormSpeed = 0.85f;
        public const float StormRadius = 1.25f;
        /// <summary>
        /// Wound arcs deal 40% of the hit to at most WoundArcs enemies within WoundArcRange of the
        /// bleeding target.
        /// </summary>
        public const float WoundArcShare = 0.4f;
        public const float WoundArcRange = 4f;
        public const float StormRingRadius = 1.6f;
        public const float StormRingShare = 0.6f;
        public const int WoundArcs = 2;

        public const float SanctifiedRadius = 0.9f;
        public const float SanctifiedHeal = 0.02f;

        /// <summary>
        /// Cached by Refresh and cleared at its start, so they are null whenever the player lacks
        /// those weapons.
        /// </summary>
        static LightningWeapon zap;
        static AuraWeapon aura;
        /// <summary>
        /// Counts qualifying aura ticks toward JudgementPulseEvery and is reset when a strike
        /// fires.
        /// </summary>
        static int auraPulses;
        /// <summary>
        /// Makes Refresh add OnReaction to StatusReactions.Fired only once.
        /// </summary>
        static bool subscribed;

        /// <summary>Re-scanned on every <see cref="Refresh"/>. Cleared on
        /// subsystem registration so play mode starts inert.</summary>
        static int[] stage = new int[Count];

        /// <summary>
        /// Both arrays follow PairId order. Elements[i] holds the two elements whose weapons must
        /// both be equipped for pair i to be on.
        /// </summary>
        static readonly string[] Names = { "Arc Flare", "Consecrated Flame", "Forge", "Judgement", "Storm Cutters", "Sanctified Steel" };
        static readonly (Element A, Element B)[] Elements =
        {
            (Element.Fire, Element.Shock), (Element.Fire, Element.Holy), (Element.Fire, Element.Steel),
            (Element.Shock, Element.Holy), (Element.Shock, Element.Steel), (Element.Holy, Element.Steel),
        };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            System.Array.Clear(stage, 0, Count);
            zap = null; aura = null; auraPulses = 0; subscribed = false;
        }

        /// <summary>
        /// Returns 0 for a pair that is off.
        /// </summary>
        public static int Stage(PairId p) { return stage[(int)p]; }
        public static string Name(PairId p) { return Names[(int)p]; }

        /// <summary>
        /// True when the pair has reached stage s. The default of 1 means the pair is on at all.
        /// </summary>
        static bool On(PairId p, int s = 1) { return stage[(int)p] >= s; }

        /// <summary>Recomputes every pair's stage from the player's weapons.</summary>
        public static void Refresh(Player player)
        {
            // The subscription is made lazily on the first Refresh, and ResetStatics re-arms it.
            if (!subscribed)
            {
                StatusReactions.Fired += OnReaction;
                subscribed = true;
            }
            zap = null; aura = null;

            for (int i = 0; i < Count; i++)
            {
                // The old stage is kept to detect a change, and the stage is zeroed first so a
                // null player or a missing weapon leaves the pair off.
                int was = stage[i]; stage[i] = 0;
                if (player == null) continue;
                Weapon wa = player.Weapons.Get(TagTable.WeaponOf(Elements[i].A));
                Weapon wb = player.Weapons.Get(TagTable.WeaponOf(Elements[i].B));
                if (wa == null || wb == null)
                {
                    if (was > 0) Debug.Log("[Build] Pair " + Names[i] + ": off");
                    continue;
                }
                // Both weapons present gives stage 1. Either weapon at level 4 or more gives 2.
                // One at 8 and the other at 4 or more gives 3. For example, levels 3 and 5 give 2,
                // levels 8 and 4 give 3, and levels 8 and 3 give only 2.
                int lo = 1;
                if (wa.Level >= 4 || wb.Level >= 4) lo = 2;
                if ((wa.Level >= 8 && wb.Level >= 4) || (wb.Level >= 8 && wa.Level >= 4)) lo = 3;
                stage[i] = lo;
                // The log line and popup appear only when the stage changes, so repeated Refreshes
                // stay silent.
                if (lo != was)
                {
                    Debug.Log("[Build] Pair " + Names[i] + ": stage " + lo);
                    DamagePopups.Spawn(player.Position + Vector3.up * 2.9f,
                        Names[i].ToUpperInvariant() + " " + Roman(lo),
                        new Color(0.8f, 0.9f, 1f), 1.2f);
                }
            }

            if (player != null)
            {
                // Looked up by type after the loop. OnBoltHit, OnAuraTick, HaloRadius and
                // StrikesNeedBlessing read these fields.
                zap = player.Weapons.Get(typeof(LightningWeapon)) as LightningWeapon;
                aura = player.Weapons.Get(typeof(AuraWeapon)) as AuraWeapon;
            }
        }

        /// <summary>Applies the weapon mods of the pairs that are on.</summary>
        public static void ApplyMods()
        {
            // The checks read stage thresholds, so a stage-3 pair also gets its stage-1 mods. For
            // example, Arc Flare III gets both the cooldown change and 99 extra Fire pierce.
            if (On(PairId.ArcFlare, 1))
            {
                WeaponMods.MulCooldown(Element.Fire, ArcFlareCooldown);
                WeaponMods.MulCooldown(Element.Shock, ArcFlareCooldown);
            }
            if (On(PairId.ArcFlare, 3))
            {
                WeaponMods.AddPierce(Element.Fire, 99);
            }
            if (On(PairId.ConsecratedFlame, 1)) WeaponMods.MulDamage(Element.Holy, ConsecratedAuraDamage);
            // Forge takes one Steel projectile or blade off the count.
            if (On(PairId.Forge, 1)) WeaponMods.AddCount(Element.Steel, -1);
            if (On(PairId.StormCutters, 1)) WeaponMods.MulSpeed(Element.Steel, StormSpeed);
            if (On(PairId.StormCutters, 3)) WeaponMods.MulRadius(Element.Steel, StormRadius);
            if (On(PairId.SanctifiedSteel, 1)) WeaponMods.MulRadius(Element.Holy, SanctifiedRadius);
        }

        /// <summary>
        /// Any value other than 1 or 2 yields "III". Callers pass only stages 1 to 3.
        /// </summary>
        static string Roman(int s) { return s == 2 ? "II" : s == 1 ? "I" : "III"; }

        /// <summary>"" when no pair is built, so callers concatenate
        /// unconditionally.</summary>
        public static string Describe()
        {
            // Joins the active pairs, for example "Pairs: Arc Flare II, Forge I". Pairs at stage 0
            // are skipped.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < Count; i++)
            {
                if (stage[i] <= 0) continue;
                sb.Append(sb.Length > 0 ? ", " : "").Append(Names[i]).Append(' ').Append(Roman(stage[i]));
            }
            return sb.Length > 0 ? "Pairs: " + sb : "";
        }

        // --- Pair 1: Arc Flare (Magic Bolt) -----------------------------

        public static void OnBoltHit(MagicBoltWeapon bolt, Projectile p, Enemy e,
            float damage, bool wasCharged, bool split)
        {
            // The split happens before the alive check, so a killing charged bolt still splits.
            // Passing !split keeps split bolts from splitting again.
            if (On(PairId.ArcFlare, 1) && wasCharged && !split)
                bolt.Split(p.transform.position, p.transform.forward, ArcFlareSplitAngle, ArcFlareSplitShare);
            if (!e.IsAlive) return;
            if (On(PairId.ArcFlare, 3)) e.Charge(damage, WoundArcRange);
            // Blesses the enemy only when the cached aura covers its position.
            if (On(PairId.ConsecratedFlame, 2) && aura != null && aura.Covers(e.Position))
                e.Bless(damage, WoundArcRange);
        }

        public static bool PlasmaBolts { get { return On(PairId.ArcFlare, 3); } }
        public static bool StrikesNeedBlessing { get { return On(PairId.Judgement, 1) && aura != null; } }

        /// <summary>A strike on a burning target spreads its burn to the splash.</summary>
        public static void OnStrike(Enemy target, List<Enemy> splash)
        {
            // Needs Arc Flare II and a burning target. The target's burn rate is read once and
            // spread to the splash.
            if (!On(PairId.ArcFlare, 2) || target == null || !target.IsBurning) return;
            float dps = target.BurnDps;
            using (ElementContext.Quiet())
            {
                foreach (Enemy e in splash)
                {
                    if (e == target || !e.IsAlive) continue;
                    // Passes five times the burn rate. For example, a 4 dps burn gives 20. The
                    // target itself and dead enemies are skipped.
                    e.Ignite(dps / 0.2f, EmberRange);
                }
            }
        }

        // --- Pair 2: Consecrated Flame -----------------------------------

        public static void OnAuraTick(AuraWeapon w, List<Enemy> inside, float damage)
        {
            // Because of short-circuiting, auraPulses advances only while Judgement is on and a
            // lightning weapon is cached. The counter resets on the fourth tick even if no enemy
            // inside is blessed.
            if (On(PairId.Judgement, 1) && zap != null
                && ++auraPulses >= JudgementPulseEvery)
            {
                auraPulses = 0;
                foreach (Enemy e in inside)
                {
                    if (!e.IsAlive || !e.IsBlessed) continue;
                    zap.StrikeAt(e, 1f);
                    // Only the first living blessed enemy in the list is struck each pulse.
                    break;
                }
            }

            // At Consecrated Flame III, every living enemy inside is ignited with the tick damage.
            if (On(PairId.ConsecratedFlame, 3))
                foreach (Enemy e in inside)
                    if (e.IsAlive) e.Ignite(damage, EmberRange);
        }

        /// <summary>The aura's current radius at Sanctified Steel III, else 0.</summary>
        public static float HaloRadius
        {
            // Zero whenever the pair is below stage 3 or no aura is cached.
            get { return On(PairId.SanctifiedSteel, 3) && aura != null ? aura.CurrentRadius : 0f; }
        }

        // --- Pair 3: Forge -----------------------------------------------

        public static void OnBladeHit(Enemy e, float damage)
        {
            // Dead enemies get no payoffs. Later steps check IsAlive again because each step can
            // kill.
            if (!e.IsAlive) return;
            if (On(PairId.Forge, 1))
            {
                if (On(PairId.Forge, 2)) e.Ignite(damage, EmberRange);
                else using (ElementContext.Quiet()) e.Ignite(damage, EmberRange);
                if (On(PairId.Forge, 2) && Random.value < EmberChance)
                {
                    // Searches for the nearest enemy within EmberRange of a random point up to
                    // EmberRange from the hit enemy.
                    Enemy spread = AreaHits.Nearest(e.Position + Random.insideUnitSphere * EmberRange, EmberRange);
                    if (spread != null)
                    {
                        using (ElementContext.Quiet())
                            spread.Ignite(damage, EmberRange);
                        Fx.Burst(FxKind.Spark, spread.Position, StatusTuning.BurnColor, 3, 2f, 0.12f, WoundArcShare, 0.1f);
                    }
                }
            }

            if (On(PairId.StormCutters, 1))
            {
                // The fray check is taken before Charge, so WasCharged reflects the state before
                // this hit.
                bool fray = On(PairId.StormCutters, 2) && e.IsBleeding && e.WasCharged;
                e.Charge(damage, WoundArcRange);
                if (fray && e.IsAlive) WoundArc(e, damage);
            }
            if (On(PairId.SanctifiedSteel, 1) && e.IsAlive)
            {
                e.Bless(damage, WoundArcRange);
                // Heals 2% of the hit. For example, a 50-damage hit heals 1 HP when the target is
                // both blessed and bleeding.
                if (On(PairId.SanctifiedSteel, 2) && e.IsBlessed && e.IsBleeding
                    && Player.Instance != null)
                    Player.Instance.Health.Heal(damage * SanctifiedHeal, false, true);
            }
        }

        /// <summary>
        /// A shared buffer that WoundArc fills and clears on each call.
        /// </summary>
        static readonly List<Enemy> near = new List<Enemy>();
        static void WoundArc(Enemy e, float damage)
        {
            EnemyRegistry.Query(e.Position, WoundArcRange, near, true);
            // n counts the enemies arced to and stops at WoundArcs. The source enemy and dead
            // enemies do not count.
            int n = 0;
            using (ElementContext.Quiet())
                for (int i = 0; i < near.Count && n < WoundArcs; i++)
                {
                    Enemy o = near[i];
                    if (o == e || !o.IsAlive) continue;
                    n++;
                    ZapArc.Play(e.Position + Vector3.up * 0.3f, o.Position + Vector3.up * 0.3f, StatusTuning.BleedColor);
                    o.TakeDamage(damage * WoundArcShare, false);
                }
            // Clears the buffer so the next call starts empty.
            near.Clear();
        }

        public static void OnOrbitCycle(OrbitWeapon w, Vector3 center, float damage, IReadOnlyList<Vector3> blades)
        {
            // At Forge III, each orbit cycle also hits a ring of full cycle damage around the
            // centre.
            if (On(PairId.Forge, 3))
            {
                AreaHits.Damage(w.PlayerStats, center, ForgeRingRadius, damage * ForgeRingShare, 3f, null, false,
                    EquipmentDamage.Other, null, Element.Fire);
                Fx.Ring(center + Vector3.down * 0.8f, StatusTuning.BurnColor, ForgeRingRadius, 28, 0.4f);
            }
            // At Storm Cutters III, each blade position gets its own ring at 60% of the damage.
            if (On(PairId.StormCutters, 3))
                for (int i = 0; i < blades.Count; i++)
                {
                    AreaHits.Damage(w.PlayerStats, blades[i], StormRingRadius, damage * StormRingShare, 0f,
                        null, false, EquipmentDamage.Other, null, Element.Shock);
                    Fx.Ring(blades[i], StatusTuning.ShockColor, StormRingRadius, 12, 0.2f);
                }
        }

        // --- Pair 4: Judgement (Shock+Holy) ------------------------------

        static void OnReaction(Enemy e, ReactionId id, float power)
        {
            // Reacts only to Judgement reactions at Judgement III, leaving a consecrated zone at
            // the enemy's feet for 3 s.
            if (id != ReactionId.Judgement || !On(PairId.Judgement, 3)) return;
            StatusZone.Spawn(StatusZone.Kind.Consecrated, e.FeetPosition,
                JudgementZoneRadius, JudgementZoneSeconds,
                StatusKind.Burning, 0f, false);
        }
    }
}
