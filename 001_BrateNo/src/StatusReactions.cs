/*
 * Keeps a table of reactions, each pairing two enemy conditions, and runs the matching effect when
 * an enemy holds both. Check tests contact rows when a condition changes, and OnHurlImpact tests
 * hurl rows when a thrown enemy lands. Both go through TryFire, which applies the per-enemy
 * cooldown and a run-wide cap of twelve fires per second, counts the fire, computes power, runs
 * the effect in a quiet element context and then raises Fired. Each effect clears the conditions
 * it consumes and hurts, ignites, stuns or pushes the target and neighbours found through a rented
 * hit list, which it returns afterwards. Counts, the ring of fire times and the knobs are static,
 * and ResetRun, ResetMods and the load hook reset them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BrateNo
{
    /// <summary>A catalogue of (A, B) status pairs, each firing a named effect when a
    /// target has both.</summary>
    public static class StatusReactions
    {
        /// <summary>
        /// One reaction: the two conditions that must both be held, the trigger path that tests it,
        /// and the seconds before the same enemy can fire this row again. The row's index in Rows
        /// is also its ReactionId value and its slot in Counts and in the enemy's per-reaction
        /// ready times.
        /// </summary>
        private readonly struct Row
        {
            public readonly ReactionId Id;
            public readonly string Name;
            public readonly ReactionCond A, B;
            public readonly Trigger When;
            public readonly float Cooldown;
            /// <summary>
            /// Rows that omit the last two arguments are contact reactions with the default 1.5
            /// second cooldown.
            /// </summary>
            public Row(ReactionId id, string name, ReactionCond a, ReactionCond b, Trigger when = Trigger.Contact, float cooldown = DefaultCooldown)
            { Id = id; Name = name; A = a; B = b; When = when; Cooldown = cooldown; }
        }

        /// <summary>
        /// Check scans only Contact rows and OnHurlImpact scans only HurlImpact rows. Lightning Rod
        /// and Brand are reached through their own public methods, and no loop here matches Label.
        /// </summary>
        private enum Trigger : byte { Contact, HurlImpact, Targeting, BurnTick, Label }

        /// <summary>
        /// Tints for reactions without a shared status colour. The rust and bug colours also tint
        /// the debris bursts of Rust, Carrion and Firebugs.
        /// </summary>
        private static readonly Color SteamColor = new Color(0.9f, 0.93f, 1f, 0.7f);
        private static readonly Color RustColor = new Color(0.72f, 0.38f, 0.16f);
        private static readonly Color BugColor = new Color(0.75f, 0.95f, 0.2f);

        // Rows are scanned in order; where conditions overlap, the earlier row fires first.
        private static readonly Row[] Rows =
        {
            new Row(ReactionId.Electrocute,  "ELECTROCUTE!",   ReactionCond.Wet,      ReactionCond.Charged),
            new Row(ReactionId.Steam,        "STEAM!",         ReactionCond.Wet,      ReactionCond.Burning),
            new Row(ReactionId.Flashfire,    "FLASHFIRE!",     ReactionCond.Slimed,   ReactionCond.Burning),
            new Row(ReactionId.Firebugs,     "FIREBUGS!",      ReactionCond.Burning,  ReactionCond.Infested),
            new Row(ReactionId.Conduct,      "CONDUCT!",       ReactionCond.Charged,  ReactionCond.Snared),
            new Row(ReactionId.Cauterize,    "CAUTERIZE!",     ReactionCond.Bleeding, ReactionCond.Burning),
            new Row(ReactionId.Carrion,      "CARRION!",       ReactionCond.Bleeding, ReactionCond.Infested),
            new Row(ReactionId.Purge,        "PURGE!",         ReactionCond.Blessed,  ReactionCond.Burning),
            new Row(ReactionId.Judgement,    "JUDGEMENT!",     ReactionCond.Blessed,  ReactionCond.Charged, cooldown: JudgementCooldown),
            new Row(ReactionId.Baptism,      "BAPTISM",        ReactionCond.Blessed,  ReactionCond.Wet),
            new Row(ReactionId.Overload,     "OVERLOAD!",      ReactionCond.Slowed,   ReactionCond.Charged),
            new Row(ReactionId.Pressure,     "PRESSURE",       ReactionCond.Stopped,  ReactionCond.Burning,   Trigger.Label),
            new Row(ReactionId.Comet,        "COMET!",         ReactionCond.Hurled,   ReactionCond.Burning,   Trigger.HurlImpact),
            new Row(ReactionId.BallLightning,"BALL LIGHTNING!",ReactionCond.Hurled,   ReactionCond.Charged,   Trigger.HurlImpact),
            new Row(ReactionId.LightningRod, "LIGHTNING ROD",  ReactionCond.Marked,   ReactionCond.Charged,   Trigger.Targeting),
            new Row(ReactionId.Brand,        "BRAND",          ReactionCond.Marked,   ReactionCond.Burning,   Trigger.BurnTick),
            new Row(ReactionId.Rust,         "RUST!",          ReactionCond.Bleeding, ReactionCond.Wet),
        };

        /// <summary>
        /// Counts holds how many times each row fired this run, indexed like Rows. TryFire,
        /// LightningRod and Brand increment it, and ResetRun zeroes it.
        /// </summary>
        public static readonly int Count = Rows.Length;
        public static readonly int[] Counts = new int[Rows.Length];

        // ---- Kit numbers -------------------------------------------------------------
        public const int MaxPerSecond = 12;
        public const float BasePower = 12f;
        public const float PowerPerLevel = 2.5f;
        public const float DefaultCooldown = 1.5f;
        /// <summary>
        /// Infested counts as held once Infestation reaches 0.3, with the boundary included.
        /// </summary>
        public const float InfestedAt = 0.3f;

        /// <summary>
        /// Share constants multiply reaction power. For example, at power 20 Electrocute deals 12
        /// to the target and 10 to each of up to three wet neighbours within 4 units.
        /// </summary>
        public const float ElectrocuteStun = 0.6f;
        public const float ElectrocuteShare = 0.6f;
        public const float ElectrocuteArcShare = 0.5f;
        public const float ElectrocuteRange = 4f;
        public const int ElectrocuteArcs = 3;
        public const float ElectrocuteSelfShare = 0.04f;
        public const float SteamRadius = 2.5f;
        public const float SteamSeconds = 2f;
        public const float SteamSlow = 0.4f;
        public const float FlashfireShare = 0.5f;
        public const float FlashfireLink = 3f;
        public const float FlashfireSeconds = 3f;
        public const float FlashfirePickupRadius = 2f;
        public const int FlashfireMaxTargets = 12;
        public const float FirebugsShare = 1.2f;
        public const float FirebugsRadius = 3.3f;
        /// <summary>
        /// Added to Time.time to set how long Firebugs blocks new infestation on the consumed
        /// enemy.
        /// </summary>
        public const float FirebugsLockout = 4f;
        public const float ConductShare = 0.5f;
        public const float ConductRange = 8f;
        public const int ConductMaxTargets = 8;
        public const float CauterizeSharePerStack = 0.35f;
        public const float CarrionInfestPerStack = 0.12f;
        public const float PurgeShare = 1f;
        public const float PurgeEliteMult = 2f;
        public const float JudgementShare = 1.6f;
        public const float JudgementRadius = 3f;
        public const float JudgementPush = 12f;
        /// <summary>
        /// Used only on the Judgement row, so the same enemy can trigger it again after 6 seconds
        /// instead of 1.5.
        /// </summary>
        public const float JudgementCooldown = 6f;
        public const float BaptismRadius = 2.5f;
        public const float BaptismSeconds = 3f;
        public const float BaptismHealPerSecond = 0.01f;

        public const float OverloadStun = 1f;
        public const float CometShare = 0.8f;
        public const float CometRadius = 2.5f;
        public const float BallLightningShare = 0.5f;
        public const float BallLightningRange = 2.5f;
        public const int BallLightningArcs = 2;
        public const float LightningRodChance = 0.6f;
        public const int BrandMaxTargets = 6;
        public const float RustExpose = 0.15f;
        public const float RustSeconds = 5f;

        // ---- Capstone knobs ----------------------------------------------------------
        /// <summary>Multiplier on Overload's stun.</summary>
        public static float OverloadStunScale = 1f;
        /// <summary>
        /// These range knobs multiply the base ranges at query time. ResetMods sets all three knobs
        /// back to 1.
        /// </summary>
        public static float ConductRangeScale = 1f;
        public static float ElectrocuteRangeScale = 1f;

        /// <summary>How many reactions the per-second cap refused this run.</summary>
        public static int Dropped;
        /// <summary>
        /// Raised after each successful TryFire with the target, the reaction and its power.
        /// RunJump, LightningRod and Brand do not raise it.
        /// </summary>
        public static event Action<Enemy, ReactionId, float> Fired;
        /// <summary>Lets a reaction fire through the target's own cooldown.</summary>
        public static bool IgnoreCooldown;
        /// <summary>
        /// Ring of the last twelve fire times. recentHead points at the oldest entry, which is
        /// overwritten next.
        /// </summary>
        static readonly float[] recent = new float[12];
        static int recentHead;

        /// <summary>
        /// Shared scratch buffers for Flashfire's chain search, so only one chain can use them at a
        /// time.
        /// </summary>
        static readonly HashSet<Enemy> visited = new HashSet<Enemy>();
        static readonly List<Enemy> frontier = new List<Enemy>();

        /// <summary>Clears the event, the per-run counts and the capstone knobs.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Fired = null; ResetRun(); ResetMods(); }

        /// <summary>Clears the capstone knobs back to their defaults.</summary>
        public static void ResetMods()
        {
            // A chained assignment: all three knobs become 1.
            OverloadStunScale = ConductRangeScale = ElectrocuteRangeScale = 1f;
        }

        /// <summary>
        /// Starts a run. Every ring slot is filled with -10, so each slot is more than a second
        /// older than any game time and the first twelve fires pass the cap.
        /// </summary>
        public static void ResetRun()
        {
            Array.Clear(Counts, 0, Counts.Length);
            for (int i = 0; i < recent.Length; i++) recent[i] = -10f;
            recentHead = 0;
            Dropped = 0;
        }

        /// <summary>
        /// Casting the id straight to a row index requires Rows to be listed in ReactionId order.
        /// </summary>
        public static string NameOf(ReactionId id) => Rows[(int)id].Name;
        /// <summary>
        /// Builds the text from the enum names of the two conditions. For example, Steam gives "Wet
        /// + Burning".
        /// </summary>
        public static string Describe(ReactionId id) { var r = Rows[(int)id]; return $"{r.A} + {r.B}"; }

        /// <summary>
        /// Maps each condition to the enemy's state. The default arm answers Marked and any other
        /// unlisted value with IsMarked.
        /// </summary>
        static bool Has(Enemy e, ReactionCond c) => c switch
        {
            ReactionCond.Burning => e.IsBurning,
            ReactionCond.Charged => e.IsCharged,
            ReactionCond.Bleeding => e.IsBleeding,
            ReactionCond.Blessed => e.IsBlessed,
            ReactionCond.Wet => e.IsWet,
            ReactionCond.Slimed => e.IsSlimed,
            ReactionCond.Infested => e.Infestation >= InfestedAt,
            ReactionCond.Snared => e.SnareStacks > 0,
            ReactionCond.Slowed => e.IsSlowed,
            ReactionCond.Stopped => e.IsStunned,
            ReactionCond.Hurled => e.IsHurled,
            _ => e.IsMarked,
        };

        /// <summary>Reaction damage: the hit's damage, floored by a power that scales with the
        /// player's level and Damage stat.</summary>
        static float Power(float hit)
        {
            // With no player the floor stays at BasePower, 12.
            var player = Player.Instance;
            float floor = BasePower;
            if (player != null)
                floor = (BasePower + PowerPerLevel * (player.Experience.Level - 1))
                        * player.Stats.Get(StatType.Damage);
            // Example: a level 5 player with Damage 1.2 gets a floor of (12 + 2.5 × 4) × 1.2 =
            // 26.4. A hit of 10 yields 26.4, and a hit of 40 yields 40.
            return Mathf.Max(hit, floor);
        }

        /// <summary>Fires each contact row that involves the changed condition and whose both
        /// conditions the target has.</summary>
        public static void Check(Enemy e, ReactionCond changed, float hit = 0f)
        {
            // A suppressed context is a secondary hit: it cannot open a new reaction.
            if (ElementContext.Suppress || !e.IsAlive) return;
            // Scans in table order, so where conditions overlap, earlier rows fire first.
            for (int i = 0; i < Rows.Length; i++)
            {
                var r = Rows[i];
                if (r.When != Trigger.Contact) continue;
                // Only pairs that involve the condition that just changed are tested. For example,
                // a Wet enemy that becomes Burning tests Steam, Cauterize and Purge, but not
                // Electrocute.
                if (r.A != changed && r.B != changed) continue;
                if (!Has(e, r.A) || !Has(e, r.B)) continue;
                // A row refused by cooldown or by the cap does not stop the scan. The scan stops
                // only once a fired reaction has killed the target.
                if (TryFire(e, i, hit) && !e.IsAlive) break;
            }
        }

        /// <summary>Comet and Ball Lightning: a hurled enemy carrying both conditions reacts
        /// as it lands on another enemy.</summary>
        public static void OnHurlImpact(Enemy flying, Enemy other)
        {
            // Same guards as Check. The reaction runs on the flying enemy, and the enemy it hit is
            // not used.
            if (ElementContext.Suppress || !flying.IsAlive) return;
            for (int i = 0; i < Rows.Length; i++)
            {
                var r = Rows[i];
                // Hurl rows fire no matter which condition changed last. Both conditions only have
                // to be present at impact.
                if (r.When != Trigger.HurlImpact || !Has(flying, r.A) || !Has(flying, r.B)) continue;
                if (TryFire(flying, i, 0f) && !flying.IsAlive) break;
            }
        }

        /// <summary>
        /// Returns false when the enemy's cooldown for this row or the global cap refuses the fire,
        /// and true once the effect has run.
        /// </summary>
        static bool TryFire(Enemy e, int i, float hit)
        {
            float now = Time.time;
            // The cooldown is per enemy and per row. IgnoreCooldown skips this check only: the cap
            // still applies and a new ready time is still stored.
            if (now < e.ReactionReadyAt(i) && !IgnoreCooldown) return false;
            // A ring of the latest fire times: no more reactions than it holds within one second.
            if (now - recent[recentHead] < 1f) { Dropped++; return false; }
            // Example: with fires every 0.05 s from t=0.00 to 0.55, the ring is full. At t=0.60
            // the head holds 0.00, so the fire is dropped. At t=1.00 the difference is exactly 1,
            // so it fires.
            recent[recentHead] = now;
            recentHead = (recentHead + 1) % recent.Length;
            // The cooldown and count are recorded before the effect runs, so nothing triggered
            // during the effect can fire this row again on this enemy.
            e.SetReactionReady(i, now + Rows[i].Cooldown);
            Counts[i]++;
            // Power is computed once and shared by both runs and by the Fired event.
            float power = Power(hit);
            using (ElementContext.Quiet())
            {
                Run(e, (ReactionId)i, power);
                // The second run happens only if the first left the target alive.
                if (e.IsAlive && SigilEffects.ReactionTwice) Run(e, (ReactionId)i, power);
            }
            // Raised after the quiet context has been disposed.
            Fired?.Invoke(e, (ReactionId)i, power);
            return true;
        }

        /// <summary>Runs a reaction's effect alone, on its own power, in a quiet element context.</summary>
        public static void RunJump(Enemy e, ReactionId id, float power)
        {
            // Runs the effect without the cooldown, the cap, Counts or Fired.
            if (e == null || !e.IsAlive) return;
            using (ElementContext.Quiet()) Run(e, id, power);
        }

        /// <summary>
        /// Shows the popup first, then runs the effect. Pressure, Lightning Rod and Brand only get
        /// the popup.
        /// </summary>
        static void Run(Enemy e, ReactionId id, float power)
        {
            Popup(e, id);
            switch (id)
            {
                case ReactionId.Electrocute: Electrocute(e, power); break;
                case ReactionId.Steam: Steam(e); break;
                case ReactionId.Flashfire: Flashfire(e, power); break;
                case ReactionId.Firebugs: Firebugs(e, power); break;
                case ReactionId.Conduct: Conduct(e, power); break;
                case ReactionId.Cauterize: Cauterize(e, power); break;
                case ReactionId.Carrion: Carrion(e); break;
                case ReactionId.Purge: Purge(e, power); break;
                case ReactionId.Judgement: Judgement(e, power); break;
                case ReactionId.Baptism: Baptism(e); break;
                case ReactionId.Overload: Overload(e); break;
                case ReactionId.Comet: Comet(e, power); break;
                case ReactionId.BallLightning: BallLightning(e, power); break;
                case ReactionId.Rust: Rust(e); break;
                // Pressure, Lightning Rod and Brand have no effect here.
            }
        }

        /// <summary>Announces the reaction only when it happens near the player.</summary>
        static void Popup(Enemy e, ReactionId id)
        {
            var player = Player.Instance;
            // Compares squared distances, so the popup shows within 35 units of the player.
            if (player == null || (player.Position - e.Position).sqrMagnitude > 35f * 35f) return;
            DamagePopups.Spawn(e.Position + Vector3.up * (e.HalfHeight + 0.9f), Rows[(int)id].Name, ColorOf(id), 1.05f);
        }

        /// <summary>The effect's own element, for the announcement's tint.</summary>
        public static Color ColorOf(ReactionId id) => id switch
        {
            ReactionId.Electrocute or ReactionId.Conduct or ReactionId.Overload
                or ReactionId.BallLightning or ReactionId.LightningRod => StatusTuning.ShockColor,
            ReactionId.Steam => SteamColor,
            ReactionId.Purge or ReactionId.Judgement or ReactionId.Baptism => StatusTuning.HolyColor,
            ReactionId.Carrion => BugColor,
            ReactionId.Rust => RustColor,
            ReactionId.Cauterize => StatusTuning.BleedColor,
            _ => StatusTuning.BurnColor,
        };

        /// <summary>
        /// Consumes Wet and Charged, stuns and damages the target, and arcs to nearby wet enemies.
        /// </summary>
        static void Electrocute(Enemy e, float power)
        {
            e.ClearStatus(StatusKind.Wet);
            e.ClearStatus(StatusKind.Charged);
            // The position is taken before the stun and damage, and it is used for the query, the
            // arcs and the player check.
            var at = e.Position;
            e.Stun(ElectrocuteStun);
            e.TakeDamage(power * ElectrocuteShare);
            var near = AreaHits.Rent();
            float range = ElectrocuteRange * ElectrocuteRangeScale;
            EnemyRegistry.Query(at, range, near, true);
            // Only the first three qualifying enemies in query order are arced. Skipped enemies do
            // not count toward the three.
            int done = 0;
            foreach (var c in near)
            {
                if (done >= ElectrocuteArcs) break;
                if (c == e || !c.IsAlive || !c.IsWet) continue;
                done++;
                ZapArc.Play(at + Vector3.up * 0.4f, c.Position + Vector3.up * 0.4f, StatusTuning.ShockColor, 0.25f, 0.08f);
                c.TakeDamage(power * ElectrocuteArcShare);
            }
            AreaHits.Return(near);
            // A wet player within reach is in the circuit too.
            var p = Player.Instance;
            // The player takes 4% of max health when standing within the scaled range while wet.
            if (p != null && (p.Position - at).sqrMagnitude < range * range && StatusSources.PlayerIsWet())
                p.Health.TakeDamage(p.Health.Max * ElectrocuteSelfShare, null);
            Fx.Burst(FxKind.Spark, at, StatusTuning.ShockColor, 10, 6f, 0.12f, 0.3f, 0.3f);
            Sfx.Play(SfxId.Zap, 0.35f, 1.3f, 0.06f);
        }

        /// <summary>
        /// Replaces Wet and Burning on the enemy with a steam zone at its feet.
        /// </summary>
        static void Steam(Enemy e)
        {
            e.ClearStatus(StatusKind.Wet);
            e.ClearStatus(StatusKind.Burning);
            StatusZone.Spawn(StatusZone.Kind.Steam, e.FeetPosition, SteamRadius, SteamSeconds, StatusKind.Burning, 0, false);
            Sfx.Play(SfxId.Splash, 0.25f, 1.5f, 0.06f);
        }

        // At most FlashfireMaxTargets enemies burn per chain.
        static void Flashfire(Enemy e, float power)
        {
            // A breadth-first chain that starts at the target and spreads to slimed enemies within
            // 3 units of each burning link.
            visited.Clear(); frontier.Clear();
            frontier.Add(e); visited.Add(e);
            var near = AreaHits.Rent();
            // The index cap counts processed entries, including dead ones that are skipped.
            // Enemies queued past the twelfth entry are never ignited.
            for (int b = 0; b < frontier.Count && b < FlashfireMaxTargets; b++)
            {
                var cur = frontier[b];
                if (!cur.IsAlive) continue;
                var at = cur.Position;
                // Slime is consumed, so the same enemy cannot be chained again by a later
                // Flashfire.
                cur.ClearStatus(StatusKind.Slimed);
                cur.Ignite(power, FlashfireSeconds);
                Fx.Burst(FxKind.Spark, at, StatusTuning.BurnColor, 8, 4f, 0.2f, 0.5f, cur.Radius);
                StatusSources.BurnPickups(at, FlashfirePickupRadius);
                StatusSources.IgniteSlimeGround(at, cur.Radius);
                cur.TakeDamage(power * FlashfireShare);
                EnemyRegistry.Query(at, FlashfireLink, near, true);
                foreach (var c in near)
                    if (c.IsAlive && c.IsSlimed && visited.Add(c)) frontier.Add(c);
            }
            AreaHits.Return(near);
            // Emptied afterwards so the static buffers keep no enemy references between chains.
            frontier.Clear();
            visited.Clear();
            Sfx.Play(SfxId.Whoosh, SteamSlow, 0.7f, 0.06f);
        }

        static void Firebugs(Enemy e, float power)
        {
            // Consumes the burn and the infestation and blocks reinfestation for 4 seconds.
            // Everything in the radius is then ignited and hit for 1.2× power.
            e.ClearStatus(StatusKind.Burning);
            e.Infestation = 0;
            e.InfestBlockedUntil = Time.time + FirebugsLockout;
            var at = e.Position;
            var near = AreaHits.Rent();
            EnemyRegistry.Query(at, FirebugsRadius, near, true);
            foreach (var c in near)
            {
                if (!c.IsAlive) continue;
                c.Ignite(power, FlashfireSeconds);
                // The knockback points away from the reaction point with strength 4.
                c.TakeDamage(power * FirebugsShare, false, (c.Position - at).normalized * 4f, EquipmentDamage.Other);
            }
            AreaHits.Return(near);
            Fx.Burst(FxKind.Spark, at, StatusTuning.BurnColor, 16, 6f, 0.18f, 0.5f, 0.4f);
            Fx.Burst(FxKind.Debris, at, BugColor, 8, 4f, 0.06f, 0.6f, 0.1f);
            Fx.Ring(at + Vector3.down * e.HalfHeight * CometShare, StatusTuning.BurnColor, FirebugsRadius, 20, SteamSlow);
            Sfx.Play(SfxId.Squelch, 0.45f, CometShare, 0.06f);
        }

        /// <summary>
        /// Consumes Charged and arcs to up to eight snared enemies within the scaled range, each
        /// taking half power.
        /// </summary>
        static void Conduct(Enemy e, float power)
        {
            e.ClearStatus(StatusKind.Charged);
            var at = e.Position;
            var near = AreaHits.Rent();
            EnemyRegistry.Query(at, ConductRange * ConductRangeScale, near, true);
            int done = 0;
            foreach (var c in near)
            {
                if (done >= ConductMaxTargets) break;
                if (c == e || !c.IsAlive || c.SnareStacks <= 0) continue;
                done++;
                ZapArc.Play(at + Vector3.up * InfestedAt, c.Position + Vector3.up * InfestedAt, StatusTuning.ShockColor, 0.25f, 0.07f);
                c.TakeDamage(power * ConductShare);
            }
            AreaHits.Return(near);
            Sfx.Play(SfxId.Zap, InfestedAt, 1.1f, 0.06f);
        }

        static void Cauterize(Enemy e, float power)
        {
            // Stacks are read before Bleeding is cleared. Example: power 20, 3 stacks and scale 1
            // deal 20 × 0.35 × 3 = 21. With zero stacks it deals nothing.
            int n = e.BleedStacks;
            e.ClearStatus(StatusKind.Bleeding);
            e.ClearStatus(StatusKind.Burning);
            Fx.Burst(FxKind.Puff, e.Position, new Color(0.35f, 0.3f, 0.28f, 0.7f), 4, FirebugsShare, 0.5f, 0.6f, 0.1f);
            Fx.Burst(FxKind.Spark, e.Position, StatusTuning.BurnColor, 8, 3f, 0.14f, 0.35f, 0.1f);
            e.TakeDamage(power * CauterizeSharePerStack * n * Capstones.CauterizeScale);
        }

        static void Carrion(Enemy e)
        {
            // Converts bleed stacks into infestation. Example: 4 stacks give 0.48.
            int n = e.BleedStacks;
            e.ClearStatus(StatusKind.Bleeding);
            Fx.Burst(FxKind.Debris, e.Position, BugColor, 6 + n, 2.5f, 0.06f, 0.6f, e.Radius * 0.5f);
            float amount = n * CarrionInfestPerStack;
            // With an ExterminatorKit, the kit applies the infestation. Otherwise it is added
            // directly and capped at 0.99, and a negative Infestation is left untouched.
            if (Player.Instance != null && Player.Instance.Kit is ExterminatorKit ek) ek.Infest(e, amount);
            else if (e.Infestation >= 0) e.Infestation = Mathf.Min(0.99f, e.Infestation + amount);
        }

        static void Purge(Enemy e, float power)
        {
            e.ClearStatus(StatusKind.Blessed);
            // Elite, boss or undead targets take double. Example: power 20 deals 40 instead of 20.
            float mult = e.IsElite || e.IsBoss || e.IsUndead ? PurgeEliteMult : 1f;
            Fx.Burst(FxKind.Spark, e.Position, StatusTuning.HolyColor, 12, 5f, 0.16f, 0.45f, InfestedAt);
            Fx.Ring(e.FeetPosition + Vector3.up * 0.1f, StatusTuning.BurnColor, 1.2f, 16, InfestedAt);
            e.TakeDamage(power * PurgeShare * mult);
        }

        public static void Judgement(Enemy e, float power)
        {
            e.ClearStatus(StatusKind.Blessed);
            e.ClearStatus(StatusKind.Charged);
            var at = e.Position;
            var feet = e.FeetPosition;
            // Five spark bursts stacked 1.4 units apart above the feet.
            for (int i = 0; i < 5; i++)
                Fx.Burst(FxKind.Spark, feet + Vector3.up * (i * 1.4f), StatusTuning.HolyColor, 4, 1f, InfestedAt, 0.45f, 0.2f);
            Fx.Ring(feet + Vector3.up * 0.1f, StatusTuning.HolyColor, JudgementRadius, 28, SteamSlow);
            Sfx.Play(SfxId.Zap, SteamSlow, 0.7f, 0.06f);
            e.TakeDamage(power * JudgementShare);
            var near = AreaHits.Rent();
            EnemyRegistry.Query(at, JudgementRadius, near, true);
            foreach (var c in near)
            {
                if (c == e || !c.IsAlive) continue;
                var dir = c.Position - at;
                dir.y = 0;
                // Other enemies in the radius are pushed outward horizontally with strength 12. An
                // enemy almost exactly at the centre is pushed along world forward instead.
                c.Push((dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward) * JudgementPush);
            }
            AreaHits.Return(near);
        }

        static void Baptism(Enemy e)
        {
            e.ClearStatus(StatusKind.Blessed);
            // Consumes Blessed and leaves a baptism zone at the target's feet.
            StatusZone.Spawn(StatusZone.Kind.Baptism, e.FeetPosition, BaptismRadius, BaptismSeconds, StatusKind.Burning, 0);
        }

        static void Overload(Enemy e)
        {
            // Consumes both the slow and the charge, and the stun scales with OverloadStunScale.
            e.ClearSlow();
            e.ClearStatus(StatusKind.Charged);
            e.Stun(OverloadStun * OverloadStunScale);
            Fx.Burst(FxKind.Spark, e.Position, StatusTuning.ShockColor, 10, 3f, 0.1f, 0.5f, e.Radius);
        }

        static void Comet(Enemy e, float power)
        {
            e.ClearStatus(StatusKind.Burning);
            var at = e.Position;
            var near = AreaHits.Rent();
            EnemyRegistry.Query(at, CometRadius, near, true);
            foreach (var c in near)
            {
                if (!c.IsAlive) continue;
                // Neighbours are ignited, but the comet itself is not. Every live enemy in the
                // radius, the comet included, takes 0.8× power with outward knockback.
                if (c != e) c.Ignite(power, 3f);
                c.TakeDamage(power * CometShare, false, (c.Position - at).normalized * 5f);
            }
            AreaHits.Return(near);
            StatusSources.IgniteSlimeGround(at, CometRadius);
            Fx.Burst(FxKind.Spark, at, StatusTuning.BurnColor, 18, 7f, 0.2f, 0.5f, InfestedAt);
            Fx.Ring(at, StatusTuning.BurnColor, CometRadius, 24, SteamSlow);
            Sfx.Play(SfxId.Bonk, 0.5f, 0.6f, 0.06f);
        }

        /// <summary>
        /// Consumes Charged and arcs to the first two other live enemies within 2.5 units, each
        /// taking half power.
        /// </summary>
        static void BallLightning(Enemy e, float power)
        {
            e.ClearStatus(StatusKind.Charged);
            var at = e.Position;
            var near = AreaHits.Rent();
            EnemyRegistry.Query(at, BallLightningRange, near, true);
            int done = 0;
            foreach (var c in near)
            {
                if (done >= BallLightningArcs) break;
                if (c == e || !c.IsAlive) continue;
                done++;
                ZapArc.Play(at, c.Position, StatusTuning.ShockColor, 0.2f, 0.08f);
                c.TakeDamage(power * BallLightningShare);
            }
            AreaHits.Return(near);
        }

        /// <summary>
        /// Trades Wet for 15% exposure lasting 5 seconds.
        /// </summary>
        static void Rust(Enemy e)
        {
            e.ClearStatus(StatusKind.Wet);
            e.Expose(RustExpose, RustSeconds);
            Fx.Burst(FxKind.Debris, e.Position, RustColor, 6, DefaultCooldown, 0.07f, 0.6f, e.Radius * 0.5f);
        }

        /// <summary>Lightning Rod: a 60% chance to pick a live Marked and Charged enemy
        /// from the candidates.</summary>
        public static Enemy LightningRod(List<Enemy> candidates)
        {
            // Random.value lies in [0, 1], so the roll passes 60% of the time. On a pass, the
            // first qualifying candidate in list order is chosen and counted.
            if (Random.value >= LightningRodChance) return null;
            foreach (var c in candidates)
                if (c.IsAlive && c.IsMarked && c.IsCharged) { Counts[(int)ReactionId.LightningRod]++; return c; }
            return null;
        }

        /// <summary>Brand: a burn tick on a Marked enemy also hits other marked enemies.</summary>
        public static void Brand(Enemy source, float tick)
        {
            int n = 0;
            var list = EnemyRegistry.All;
            // Walks the registry from the end and hits up to six marked enemies other than the
            // source.
            for (int i = list.Count - 1; i >= 0 && n < BrandMaxTargets; i--)
            {
                // Skips indexes past the end of the list in case the registry shrinks during the
                // loop.
                if (i >= list.Count) continue;
                var c = list[i];
                if (c == source || !c.IsAlive || !c.IsMarked) continue;
                n++;
                // Each hit lands in a quiet context and deals the full tick.
                using (ElementContext.Quiet()) c.TakeDamage(tick);
            }
            // Counted once per call, no matter how many enemies were hit.
            if (n > 0) Counts[(int)ReactionId.Brand]++;
        }
    }
}
