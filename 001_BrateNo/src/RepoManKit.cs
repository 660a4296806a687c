using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The Repo Man. Signature: a chain dash that damages and marks everything it passes; the toughest survivor becomes a
    /// TROPHY that orbits you and boosts a stat until it expires, and once mastered the rest are hurled back toward you.
    /// Passives: TRUCK (trophy cap), warranty (trophy power and life), FULL REPOSSESSION (marked kills return as ghosts),
    /// LATE FEES (marked enemies are exposed).
    /// </summary>
    public class RepoManKit : CharacterKit
    {
        public event Action<Enemy> Hooked;
        public event Action ChainBroke;
        public void RaiseHooked(Enemy e) => Hooked?.Invoke(e);
        public void RaiseChainBroke() => ChainBroke?.Invoke();

        public enum TrophyKind { Teeth, Legs, Hide, Wings, Crown }
        public static readonly Color Spectral = new Color(0.72f, 0.45f, 1f);
        public static readonly Color Gold = new Color(1f, 0.82f, 0.3f);
        public const float CrownEmpowers = 10f;

        static readonly string[] Quips = { "YOU MISSED A PAYMENT", "FINAL NOTICE", "SIGN HERE", "NOTHING PERSONAL" };

        class Trophy
        {
            public TrophyKind Kind;
            public float Expires;
            public float Power;
            public Transform Visual;
            public float Arrive;   // 0..1 the flight from where it was taken to its orbit slot
            public Vector3 From;   // where it was taken
        }

        public float PowerOf(TrophyKind kind)
        {
            float sum = 0f;
            foreach (var t in trophies)
            {
                if (t.Kind == kind)
                {
                    sum += t.Power;
                }
            }
            return sum;
        }

        readonly List<Trophy> trophies = new List<Trophy>();
        readonly List<RepoGhost> ghosts = new List<RepoGhost>();
        readonly HashSet<Enemy> towed = new HashSet<Enemy>();   // who this tow has already hit
        readonly List<EnemyRef> impounded = new List<EnemyRef>();
        public float TrophyLifeScale = 1f;
        private FinalNoticeWeapon notice;
        RopeFire hookFire;                     // the fire riding the hook
        HookGlow hookGlow;                     // the holy light on the hook, built the first time it is needed
        Transform cachedHook;
        Renderer[] dangle;                                       // the cord + hook, hidden while the weapon has hooks out
        MeshRenderer[] hookParts;                                // what the fusion colours paint
        Material[] hookMaterials;                                // their own materials, to give back
        bool dangleShown = true;
        Color? shownMetal;
        int fireLevel, fireTier, zapTier, holyTier, cutTier;     // last seen levels and tiers
        float crackleTimer, moteTimer, glintTimer;
        float trophyFx;
        float orbitAngle;
        bool towing;
        EnemyRef toughest;                                       // the toughest enemy hit this tow
        /// <summary>The chain weapon, looked up lazily off the player's weapons. Null when the player doesn't carry it.</summary>
        FinalNoticeWeapon Notice
        {
            get
            {
                // While the weapon is missing, the lookup is retried on every access; once found,
                // it is kept.
                if (notice == null && Player != null && Player.Weapons != null)
                {
                    notice = Player.Weapons.Get(typeof(FinalNoticeWeapon)) as FinalNoticeWeapon;
                }
                return notice;
            }
        }
        /// <summary>The hook point on the rig. Null without a rig.</summary>
        Transform HookPoint { get { return Rig != null ? Rig.Point("Hook") : null; } }
        Vector3 HookTip { get { return Rig != null ? Rig.PointPosition("Hook") : transform.position; } }
        /// <summary>The ground under you.</summary>
        Vector3 Feet { get { return transform.position + Vector3.down * 0.9f; } }
        /// <summary>The hook's looks, once a frame from Update: shows or hides the dangle with the weapon, follows the
        /// fusion levels and fires a one-shot whenever a tier rises.</summary>
        void UpdateLooks(float dt)
        {
            var n = Notice;
            var hook = HookPoint;                                // re-cached whenever the rig's hook changes
            if (hook != cachedHook)
            {
                Cache(hook);
            }
            // The cord and hook are hidden while the weapon has hooks out, or shown when the
            // player has no chain weapon.
            ShowDangle(n == null || n.HooksOut == 0);
            fireLevel = n != null ? n.FireLevel : 0;
            int zap = n != null ? n.ZapLevel : 0;
            int holy = n != null ? n.HolyLevel : 0;
            int cut = n != null ? n.BladeLevel : 0;
            if (hookFire != null)
            {
                hookFire.Level = dangleShown ? fireLevel : 0;    // no fire on a hook that isn't shown
            }
            if (Rose(ref fireTier, RepoLooks.Tier(fireLevel))) { FireTierUp(fireLevel, fireTier); }
            if (Rose(ref zapTier, RepoLooks.Tier(zap))) { ZapTierUp(zapTier); }
            if (Rose(ref holyTier, RepoLooks.Tier(holy))) { HolyTierUp(holyTier); }
            if (Rose(ref cutTier, RepoLooks.Tier(cut))) { CutTierUp(cutTier); }
            SetHookMetal(RepoLooks.Metal(fireLevel, zap, holy, cut));
            if (holyTier > 0 && hookGlow == null && hook != null)
            {
                hookGlow = HookGlow.On(this, hook);
            }
            if (hookGlow != null)
            {
                hookGlow.Tier = holyTier;
                hookGlow.Shown = dangleShown;                    // dark while the hook is out
            }
            if (dangleShown && Rig != null)
            {
                Idle(dt);
            }
        }
        /// <summary>Finds the dangle's renderers under a new hook and sets the fire on it.</summary>
        void Cache(Transform hook)
        {
            cachedHook = hook;
            dangle = null;                                       // no hook, no parts
            hookParts = null;
            // Fresh renderers carry their own materials. Clearing this makes the next SetHookMetal
            // paint them even if the colour is unchanged.
            shownMetal = null;                                   // fresh parts start uncoloured
            dangleShown = true;
            if (hookGlow != null)                                // a fresh hook gets a fresh light
            {
                Destroy(hookGlow.gameObject);
                hookGlow = null;
            }
            if (hook == null)
            {
                return;
            }
            // Taking the parent's renderers takes in the cord as well as the hook.
            dangle = (hook.parent != null ? hook.parent : hook).GetComponentsInChildren<Renderer>(true);
            hookParts = hook.GetComponentsInChildren<MeshRenderer>(true);
            hookMaterials = new Material[hookParts.Length];
            for (int i = 0; i < hookParts.Length; i++)
            {
                // The original materials are saved before any painting, because SetHookMetal
                // overwrites sharedMaterial and gives these back on null.
                hookMaterials[i] = hookParts[i].sharedMaterial;
            }
            if (hookFire == null)
            {
                hookFire = RopeFire.On(this);
            }
            hookFire.Ball(hook, 0.13f, 0.75f);
        }
        /// <summary>Stores the new tier and reports whether it went up.</summary>
        static bool Rose(ref int tier, int now)
        {
            // A falling tier is stored without firing, so climbing back to it plays the one-shot
            // again.
            if (now == tier)
            {
                return false;
            }
            bool rose = now > tier;
            tier = now;
            return rose;
        }
        /// <summary>Shows or hides the dangle; the fire is rekindled when it shows again.</summary>
        void ShowDangle(bool show)
        {
            // Without a cached dangle this does nothing, and dangleShown keeps its value.
            if (show == dangleShown || dangle == null)
            {
                return;
            }
            dangleShown = show;
            foreach (var r in dangle)
            {
                if (r != null)
                {
                    r.enabled = show;
                }
            }
            if (show && hookFire != null)
            {
                hookFire.Ignite();
            }
        }
        /// <summary>Paints the hook parts with the fusion colour, or gives them their own materials back on null.
        /// Only changes when the colour does.</summary>
        void SetHookMetal(Color? metal)
        {
            // Painting only when the colour changes keeps GlowMat from being called every frame.
            if (hookParts == null || metal == shownMetal)
            {
                return;
            }
            shownMetal = metal;
            for (int i = 0; i < hookParts.Length; i++)
            {
                if (hookParts[i] != null)
                {
                    hookParts[i].sharedMaterial = metal.HasValue ? Prims.GlowMat(metal.Value) : hookMaterials[i];
                }
            }
        }
        /// <summary>The hook's idle effects per tier: lightning arcs, holy motes and steel glints.</summary>
        void Idle(float dt)
        {
            var chunk = HookTip;
            if (zapTier > 0)
            {
                if ((crackleTimer -= dt) <= 0f)
                {
                    // The interval runs from 0.5 s at tier 1 down to 0.1 s at tier 5, jittered
                    // ±40%. Lerp clamps, so tiers past 5 stay at 0.1 s.
                    crackleTimer = Mathf.Lerp(0.5f, 0.1f, (zapTier - 1) / 4f) * UnityEngine.Random.Range(0.6f, 1.4f);
                    var zc = RepoLooks.Arc(zapTier);
                    float zt = 0.025f + 0.008f * zapTier;
                    // Rig is not null here, because Idle is only called when Rig is set.
                    if (zapTier >= 3 && Rig.HandR != null && UnityEngine.Random.value < 0.4f)
                    {
                        ZapArc.Play(chunk, Rig.HandR.position, zc, 0.09f, zt);
                    }
                    else if (zapTier >= 4 && UnityEngine.Random.value < 0.35f)
                    {
                        var foot = UnityEngine.Random.insideUnitCircle * 0.8f;
                        ZapArc.Play(chunk, Feet + new Vector3(foot.x, -0.05f, foot.y), zc, 0.09f, zt);
                    }
                    else
                    {
                        ZapArc.Play(chunk, chunk + UnityEngine.Random.onUnitSphere * (0.25f + 0.08f * zapTier), zc, 0.07f, zt);
                    }
                    Fx.Burst(FxKind.Spark, chunk, zc, 1 + zapTier / 2, 2f, 0.05f, 0.15f, 0.05f);
                }
            }
            if (holyTier > 0)
            {
                if ((moteTimer -= dt) <= 0f)
                {
                    // At tier 1 a mote appears every third of a second; each tier adds 1.5 motes a
                    // second.
                    moteTimer = 1f / (1.5f + 1.5f * holyTier);
                    Fx.Burst(FxKind.Puff, chunk + UnityEngine.Random.insideUnitSphere * 0.08f, RepoLooks.Warrant(holyTier), 1, 0.25f, 0.04f + 0.01f * holyTier, 1.1f, 0f);
                }
            }
            if (cutTier > 0)
            {
                if ((glintTimer -= dt) <= 0f)
                {
                    // A glint comes every 1.2 s at tier 1 down to 0.35 s at tier 5, jittered ±30%.
                    glintTimer = Mathf.Lerp(1.2f, 0.35f, (cutTier - 1) / 4f) * UnityEngine.Random.Range(0.7f, 1.3f);
                    var star = RepoLooks.Cut(cutTier);
                    Fx.Burst(FxKind.Spark, chunk + UnityEngine.Random.insideUnitSphere * 0.1f, star, 1, 0.2f, 0.16f + 0.02f * cutTier, 0.18f, 0f);
                }
            }
        }
        /// <summary>One-shot: the hook's fire flares, a burst at the hook and a fire ring at your feet.</summary>
        void FireTierUp(int level, int tier)
        {
            var look = FireRopeLooks.For(level);
            if (hookFire != null)
            {
                hookFire.Ignite();
            }
            RopeFire.Burst(HookTip, level, 1.6f);
            RopeFire.Ring(Feet, level, 2.2f + 0.3f * tier);
            Popup(RepoLooks.FireName(tier), look.Outer, 1.25f);
            Sfx.Play(SfxId.FireballLaunch, 0.4f, 1.2f, 0.06f);
            if (Anim != null)
            {
                Anim.Pose(BodyPose.Flex, 0.6f);
            }
        }
        /// <summary>One-shot per tier: arcs from the hand to the hook and outward, sparks, and a ring at your feet.</summary>
        void ZapTierUp(int tier)
        {
            var c = RepoLooks.Arc(tier);
            var chunk = HookTip;
            if (Rig != null && Rig.HandR != null)
            {
                ZapArc.Play(chunk, Rig.HandR.position, c, 0.25f, 0.06f);
            }
            for (int i = 0; i < 3 + tier; i++)
            {
                ZapArc.Play(chunk, chunk + UnityEngine.Random.onUnitSphere * 1.2f, c, 0.2f, 0.05f);
            }
            Fx.Burst(FxKind.Spark, chunk, c, 10 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
            Fx.Ring(Feet, c, 2f + 0.3f * tier, 24, 0.35f);
            Popup(RepoLooks.ZapName(tier), c, 1.25f);
            Sfx.Play(SfxId.Zap, 0.5f, 1.1f, 0.06f);
            if (Anim != null)
            {
                Anim.Pose(BodyPose.Flex, 0.6f);
            }
        }
        /// <summary>One-shot per tier: a holy beam onto you, a ring at your feet, the hook flares, and a gag pops up.</summary>
        void HolyTierUp(int tier)
        {
            var look = RepoLooks.Warrant(tier);
            KitchenBeam.Play(Feet, 1.1f + 0.15f * tier, 7f + tier, look, 0.7f);
            Fx.Ring(Feet + Vector3.up * 0.1f, look, 2f + 0.3f * tier, 28, 0.35f);
            Fx.Burst(FxKind.Spark, HookTip, look, 14 + 3 * tier, 5f, 0.12f, 0.45f, 0.15f);
            if (hookGlow != null)
            {
                hookGlow.Flare(1f);
            }
            Popup(RepoLooks.HolyName(tier), look, 1.25f);
            Sfx.Play(SfxId.StingHoly, 0.3f, 1.05f, 0.06f);
            if (Anim != null)
            {
                Anim.Pose(BodyPose.Flex, 0.6f);
            }
        }
        /// <summary>One-shot per tier: a steel ring lands at your feet, the hook flares, and a gag pops up</summary>
        void CutTierUp(int tier)
        {
            var cut = RepoLooks.Cut(tier);
            var blades = RepoLooks.Blades;
            if (blades != null)
            {
                blades.Pulse(1f);
            }
            Fx.Ring(Feet + Vector3.up * 0.3f, cut, 2.4f + 0.3f * tier, 28, 0.2f);
            Fx.Burst(FxKind.Spark, HookTip, cut, 14 + 3 * tier, 5f, 0.1f, 0.35f, 0.1f);
            Popup(RepoLooks.CutName(tier), Color.Lerp(cut, Spectral, 0.35f), 1.25f);
            Sfx.Play(SfxId.StingSteel, 0.3f, 1.05f, 0.06f);
            if (Anim != null)
            {
                Anim.Pose(BodyPose.Flex, 0.6f);
            }
        }
        /// <summary>A trophy in flight trails the effects of every fusion tier the hook carries.</summary>
        void TrophyFlight(Vector3 at, float dt)
        {
            // With no fusion tiers, the accumulator does not build up, so a burst cannot fire the
            // moment a tier appears.
            if (fireTier + zapTier + holyTier + cutTier == 0)
            {
                return;
            }
            // This gives about 14 effect bursts a second. Subtracting one instead of zeroing keeps
            // the remainder, so the rate holds at any frame rate.
            trophyFx += dt * 14f;
            if (trophyFx < 1f)
            {
                return;
            }
            trophyFx--;
            if (fireTier > 0)
            {
                var fire = FireRopeLooks.For(fireLevel);
                Fx.Burst(FxKind.Puff, at, UnityEngine.Random.value < 0.5f ? fire.Crack : fire.Outer, 1, 0.8f, 0.06f + 0.015f * fireTier, 0.4f, 0.04f);
                if (UnityEngine.Random.value < 0.25f)
                {
                    Fx.Burst(FxKind.Puff, at, fire.SmokeColor, 1, 0.4f, 0.14f, 0.6f, 0.04f);
                }
            }
            if (zapTier > 0 && UnityEngine.Random.value < 0.5f)
            {
                ZapArc.Play(at, at + UnityEngine.Random.onUnitSphere * 0.3f, RepoLooks.Arc(zapTier), 0.05f, 0.025f);
            }
            if (holyTier > 0)
            {
                Fx.Burst(FxKind.Spark, at, RepoLooks.Warrant(holyTier), 1, 0.5f, 0.06f, 0.35f, 0.04f);
            }
            if (cutTier > 0)
            {
                Fx.Burst(FxKind.Spark, at, RepoLooks.Cut(cutTier), 1, 1f, 0.05f, 0.2f, 0.04f);
            }
        }

        public int MaxTrophies => 3 + Rank("truck");
        int MaxGhosts => 3 + SigilEffects.CarrierCapBonus;
        /// <summary>
        /// Warranty stretches each trophy's life by 60% per rank. At rank 1 with scale 1 a trophy
        /// lasts 12 × 1.6 = 19.2 seconds.
        /// </summary>
        float TrophyLife => 12f * (1f + 0.6f * Rank("warranty")) * TrophyLifeScale;
        /// <summary>Until when the last crown trophy empowers you.</summary>
        public float CrownUntil { get; private set; }
        public int TrophyCount => trophies.Count;
        public List<RepoGhost> Ghosts => ghosts;

        public override void ResetFusionMods()
        {
            TrophyLifeScale = 1f;
        }
        float TrophyPower => 1f + 0.25f * Rank("warranty");

        /// <summary>FULL REPOSSESSION bought: tow hits mark enemies, and marked kills come back as ghosts.</summary>
        public bool Repossessing => Rank("repossession") > 0;
        /// <summary>LATE FEES rank: marked enemies are exposed by this much per rank.</summary>
        public int LateFees => Rank("fees");
        /// <summary>
        /// Damage grows by 2 per level above the first: at level 5 it is (12 + 8) × AbilityPower.
        /// </summary>
        private float TowDamage => (12f + 2f * (Player.Experience.Level - 1)) * AbilityPower;
        /// <summary>How hard a ghost hits, growing with the player's level.</summary>
        public float GhostDamage => 10f + 2.2f * (Player.Experience.Level - 1);
        public override float AbilityCooldown => 4.5f;
        public override string MeterLabel => "COLLATERAL";
        /// <summary>
        /// With 2 of 3 trophies this gives 0.667, which also drives Rig.Intensity.
        /// </summary>
        public override float MeterValue => (float)trophies.Count / MaxTrophies;
        public override string MeterText
        {
            get
            {
                if (trophies.Count == 0)
                {
                    return ghosts.Count > 0 ? $"{ghosts.Count} ghost{(ghosts.Count > 1 ? "s" : "")} on the payroll" : "Nothing repossessed yet";
                }
                var labels = new List<string>();
                foreach (var t in trophies)
                {
                    labels.Add(t.Kind.ToString().ToUpper());
                }
                return string.Join("  ", labels);
            }
        }

        public override Color MeterColor => Spectral;

        protected override void Awake()
        {
            base.Awake();
            // Killed is a static event, so it is unsubscribed in OnDestroy to stop calls into a
            // destroyed kit.
            Enemy.Killed += OnEnemyKilled;
        }

        void OnDestroy()
        {
            Enemy.Killed -= OnEnemyKilled;
            // Trophy models are parented under World.Root, not this object, so they are destroyed
            // by hand here.
            foreach (var t in trophies)
            {
                if (t.Visual != null)
                {
                    Destroy(t.Visual.gameObject);
                }
            }
        }

        /// <summary>
        /// The checks run in priority order: a flying boss is a Crown, and a fast, tough enemy is
        /// Legs.
        /// </summary>
        public static TrophyKind KindOf(Enemy e)
        {
            if (e.IsBoss)
            {
                return TrophyKind.Crown;
            }
            EnemyDefinition def = e.Definition;
            if (def.flying)
            {
                return TrophyKind.Wings;
            }
            if (def.speed >= 5f)
            {
                return TrophyKind.Legs;
            }
            if (def.health >= 35f)
            {
                return TrophyKind.Hide;
            }
            return TrophyKind.Teeth;
        }

        static string Describe(TrophyKind k)
        {
            switch (k)
            {
                case TrophyKind.Teeth: return "+DAMAGE";
                case TrophyKind.Legs: return "+SPEED";
                case TrophyKind.Hide: return "+ARMOR";
                case TrophyKind.Wings: return "+ATTACK SPEED";
                default: return "+EVERYTHING";
            }
        }

        /// <summary>Takes an enemy as a trophy. At the cap the oldest trophy is returned first; with the Repossession Receipt equipped its
        /// bonus lingers for a few seconds.</summary>
        public void Repossess(Enemy e)
        {
            // At the cap the oldest trophy makes room. Receipt runs up to its first yield before
            // Return, so with the Receipt its copied bonus is added before the original is removed, and
            // the stat never dips between the two.
            if (trophies.Count >= MaxTrophies)
            {
                if (EquipmentCombat.Has(EquipmentId.RepossessionReceipt))
                {
                    StartCoroutine(Receipt(trophies[0]));
                }
                Return(trophies[0]);
            }
            var t = new Trophy
            {
                Kind = KindOf(e),
                Power = TrophyPower * (e.IsElite ? 2f : 1f) * (e.IsBoss ? 2f : 1f),
                Expires = Time.time + TrophyLife,
                From = e.Position + Vector3.up * e.HalfHeight * 0.5f,
                Arrive = 0f
            };
            t.Visual = BuildTrophy(t.Kind, World.Root);
            t.Visual.position = t.From;       // flies to its orbit in UpdateTrophies
            Apply(t, 1f);
            trophies.Add(t);
            if (t.Kind == TrophyKind.Crown)
            {
                // Each crown taken restarts the ten-second empowerment window.
                CrownUntil = Time.time + CrownEmpowers;
            }
            DamagePopups.Spawn(e.Position + Vector3.up * (e.HalfHeight + 0.8f), "REPO'D! " + Describe(t.Kind), Spectral, 1.1f);
            Sfx.Play(SfxId.Chain, 0.4f, 1.1f, 0.06f);
        }

        IEnumerator Receipt(Trophy old)
        {
            // an independent copy of the returned trophy's bonus
            var bonus = new Trophy { Kind = old.Kind, Power = old.Power };
            Apply(bonus, 1f);
            // The copied bonus lasts three seconds per Receipt stack, with a floor of one stack: 2
            // stacks give 6 seconds. The copy is its own Trophy, so removing it later cannot touch
            // a live trophy.
            yield return new WaitForSeconds(3f * Mathf.Max(1, EquipmentCombat.Stacks(EquipmentId.RepossessionReceipt)));
            Apply(bonus, -1f);
        }

        /// <summary>Adds (sign 1) or removes (sign -1) a trophy's stat bonus; the crown grants every kind's bonus.</summary>
        void Apply(Trophy t, float sign)
        {
            // Removal must use the same Power the bonus was added with. Power is fixed when the
            // trophy is made, so a warranty rank bought later cannot leave a remainder when the
            // trophy is returned.
            float p = t.Power * sign;
            switch (t.Kind)
            {
                case TrophyKind.Teeth:
                    Stats.AddPercent(StatType.Damage, 0.1f * p);
                    break;
                case TrophyKind.Legs:
                    Stats.AddPercent(StatType.MoveSpeed, 0.08f * p);
                    break;
                case TrophyKind.Hide:
                    Stats.AddFlat(StatType.Armor, 3f * p);
                    break;
                case TrophyKind.Wings:
                    Stats.AddPercent(StatType.AttackSpeed, 0.12f * p);
                    break;
                default:
                    Stats.AddPercent(StatType.Damage, 0.1f * p);
                    Stats.AddPercent(StatType.MoveSpeed, 0.08f * p);
                    Stats.AddFlat(StatType.Armor, 3f * p);
                    Stats.AddPercent(StatType.AttackSpeed, 0.12f * p);
                    break;
            }
        }

        void Return(Trophy t)
        {
            Apply(t, -1f);
            trophies.Remove(t);
            if (t.Visual != null)
            {
                Fx.Burst(FxKind.Puff, t.Visual.position, Spectral, 6, 1.5f, 0.3f, 0.5f, 0.1f);
                Destroy(t.Visual.gameObject);
            }
        }

        /// <summary>Builds the little trophy model for a kind under the given parent.</summary>
        public static Transform BuildTrophy(TrophyKind kind, Transform parent)
        {
            var root = new GameObject("Trophy " + kind).transform;
            root.SetParent(parent, false);
            var bone = new Color(0.95f, 0.92f, 0.85f);
            var red = new Color(0.75f, 0.25f, 0.3f);
            var hide = new Color(0.55f, 0.42f, 0.35f);
            switch (kind)
            {
                case TrophyKind.Teeth:
                    ModelKit.Part(root, PrimitiveType.Cube, red, Vector3.zero, new Vector3(0.3f, 0.06f, 0.12f));
                    for (int i = 0; i < 5; i++)
                    {
                        ModelKit.Part(root, PrimitiveType.Cube, bone, new Vector3((i - 2) * 0.06f, 0.05f, 0), new Vector3(0.04f, 0.07f, 0.04f), new Vector3(0, 0, 45));
                    }
                    break;
                case TrophyKind.Legs:
                    ModelKit.Part(root, PrimitiveType.Cube, hide, new Vector3(0, 0.08f, 0), new Vector3(0.08f, 0.18f, 0.08f), new Vector3(0, 0, 20));
                    ModelKit.Part(root, PrimitiveType.Cube, hide, new Vector3(0.05f, -0.07f, 0), new Vector3(0.07f, 0.16f, 0.07f), new Vector3(0, 0, -25));
                    ModelKit.Part(root, PrimitiveType.Cube, bone, new Vector3(0.1f, -0.15f, 0.03f), new Vector3(0.1f, 0.03f, 0.12f));
                    break;
                case TrophyKind.Hide:
                    ModelKit.Part(root, PrimitiveType.Cube, hide, Vector3.zero, new Vector3(0.28f, 0.03f, 0.22f), new Vector3(0, 0, 10));
                    for (int i = 0; i < 4; i++)
                    {
                        ModelKit.Part(root, PrimitiveType.Cube, Black, new Vector3((i - 1.5f) * 0.06f, 0.02f, 0), new Vector3(0.01f, 0.01f, 0.06f));
                    }
                    break;
                case TrophyKind.Wings:
                    ModelKit.Part(root, PrimitiveType.Cube, new Color(0.25f, 0.2f, 0.25f), new Vector3(-0.1f, 0, 0), new Vector3(0.22f, 0.02f, 0.14f), new Vector3(0, 0, 20));
                    ModelKit.Part(root, PrimitiveType.Cube, new Color(0.25f, 0.2f, 0.25f), new Vector3(0.1f, 0, 0), new Vector3(0.22f, 0.02f, 0.14f), new Vector3(0, 0, -20));
                    break;
                default:
                    ModelKit.Part(root, PrimitiveType.Cylinder, Gold, Vector3.zero, new Vector3(0.24f, 0.06f, 0.24f), default, true);
                    for (int i = 0; i < 5; i++)
                    {
                        // The five crown points are spaced 72 degrees apart around the band.
                        float a = i * 72f * Mathf.Deg2Rad;
                        ModelKit.Part(root, PrimitiveType.Cube, Gold, new Vector3(Mathf.Cos(a) * 0.11f, 0.09f, Mathf.Sin(a) * 0.11f), new Vector3(0.04f, 0.1f, 0.04f), default, true);
                    }
                    break;
            }
            // The aura sphere is flattened into a thin disc under the model.
            ModelKit.Part(root, PrimitiveType.Sphere, Spectral, Vector3.zero, Vector3.one * 0.32f, default, true, "Aura").localScale = new Vector3(0.36f, 0.02f, 0.36f);
            return root;
        }

        static Color Black => new Color(0.08f, 0.08f, 0.1f);

        /// <summary>Expired trophies are returned, the rest fly to and circle around you, blinking in their last two seconds.</summary>
        void UpdateTrophies(float dt)
        {
            // This loop walks backwards because Return removes from the list.
            for (int i = trophies.Count - 1; i >= 0; i--)
            {
                if (Time.time >= trophies[i].Expires)
                {
                    Return(trophies[i]);
                }
            }
            // The orbit turns at 110 degrees a second, and the model spins at twice that the other
            // way.
            orbitAngle += dt * 110f;
            Vector3 head = transform.position + Vector3.up * 0.3f;
            for (int i = 0; i < trophies.Count; i++)
            {
                var t = trophies[i];
                if (t.Visual == null)
                {
                    continue;
                }
                // Trophies are spread evenly around the circle. When the count changes, their
                // slots jump to the new spacing.
                float phase = (orbitAngle + i * 360f / trophies.Count) * Mathf.Deg2Rad;
                // The orbit has a radius of 1.25 with a small vertical bob, offset per slot.
                Vector3 orbit = head + new Vector3(Mathf.Cos(phase), Mathf.Sin(Time.time * 2f + i) * 0.15f, Mathf.Sin(phase)) * 1.25f;
                // The flight into orbit takes 0.4 seconds (1 / 2.5). Once Arrive reaches 1 the
                // trophy stays on its orbit.
                t.Arrive = Mathf.Min(1f, t.Arrive + dt * 2.5f);
                float e = ProcAnim.Smooth01(t.Arrive);
                t.Visual.position = Vector3.Lerp(t.From, orbit, e) + Vector3.up * ProcAnim.Bump(e) * 1.2f;
                t.Visual.rotation = Quaternion.Euler(0f, -orbitAngle * 2f, 0f);
                if (e < 1f)
                {
                    TrophyFlight(t.Visual.position, dt);
                }
                float left = t.Expires - Time.time;
                // In its last two seconds a trophy blinks eight times a second and is shown 60% of
                // each blink.
                t.Visual.gameObject.SetActive(left > 2f || Mathf.Repeat(Time.time * 8f, 1f) < 0.6f);
            }
        }

        /// <summary>With FULL REPOSSESSION, every marked enemy that dies comes back as a ghost; the oldest ghost vanishes at the cap.</summary>
        void OnEnemyKilled(Enemy e)
        {
            if (!Repossessing || !e.IsMarked)
            {
                return;
            }
            // Destroyed ghosts are pruned first, so the cap counts only live ghosts and ghosts[0]
            // is a real one.
            ghosts.RemoveAll(g => g == null);
            if (ghosts.Count >= MaxGhosts)
            {
                // At the cap the oldest ghost is dismissed to make room for the new one.
                ghosts[0].Vanish();
                ghosts.RemoveAt(0);
            }
            ghosts.Add(RepoGhost.Spawn(this, e));
            DamagePopups.Spawn(e.Position + Vector3.up * (e.HalfHeight + 1f), "FULL REPOSSESSION!", Spectral, 1.2f);
            Sfx.Play(SfxId.Shriek, 0.25f, 1.6f, 0.06f);
        }

        protected override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            // Frames with no time passing, such as while paused, skip all of the kit's per-frame
            // work.
            if (dt <= 0f)
            {
                return;
            }
            UpdateTrophies(dt);
            UpdateLooks(dt);
            ghosts.RemoveAll(g => g == null);
            if (Rig != null)
            {
                Rig.Intensity = MeterValue;
            }
            if (towing)
            {
                UpdateTow();
            }
        }

        protected override bool TryActivate()
        {
            // Activating again mid-tow resolves the old tow first, trophy and hurl included,
            // before the sets below are cleared for the new one.
            if (towing)
            {
                towing = false;
                EndTow();
            }
            Vector3 dir = Controller.AimDirection;
            Controller.Dash(dir * 24f * AbilityReach, 0.4f, 2f, false, 0.45f);
            Health.GrantInvulnerability(0.45f);
            if (Anim != null)
            {
                Anim.Lean(30f, 0.4f);
                Anim.Throw(true, -160f, 0.3f);
            }
            towing = true;
            towed.Clear();
            impounded.Clear();
            toughest = EnemyRef.None;
            Fx.Burst(FxKind.Puff, transform.position, Spectral, 14, 3f, 0.45f, 0.5f, 0.1f);
            Sfx.Play(SfxId.Chain, 0.7f, 0.8f, 0.06f);
            Sfx.Play(SfxId.Whoosh, 0.6f, 0.8f, 0.06f);
            if (UnityEngine.Random.value < 0.5f)
            {
                Popup(Quips[UnityEngine.Random.Range(0, Quips.Length)], Spectral, 1f);
            }
            return true;
        }

        void UpdateTow()
        {
            EnemyRegistry.Query(transform.position, 1.5f * Stats.Get(StatType.Area) * AbilitySize, buffer, true);
            foreach (var e in buffer)
            {
                // HashSet.Add returns false for an enemy already hit, so each enemy takes tow
                // damage once per tow, however many frames it stays in range.
                if (!e.IsAlive || !towed.Add(e))
                {
                    continue;
                }
                float dmg = Stats.RollDamage(TowDamage, out bool crit);
                EquipmentCombat.Deal(e, dmg, crit, Vector3.zero, EquipmentDamage.Other, this);
                Mark(e);
                // Only enemies that survive the hit can be hurled or become the trophy.
                if (e.IsAlive)
                {
                    impounded.Add(new EnemyRef(e));
                    // Ties keep the earlier enemy. Bosses go through this comparison too.
                    if (!toughest.Valid || e.MaxHealth > toughest.Enemy.MaxHealth)
                    {
                        toughest = new EnemyRef(e);
                    }
                }
                Fx.Burst(FxKind.Spark, e.Position, Spectral, 4, 3f, 0.15f, 0.3f, 0.1f);
            }
            // The trail puff is spawned on every other frame only.
            if (UnityEngine.Time.frameCount % 2 == 0)
            {
                Fx.Burst(FxKind.Puff, transform.position, new Color(Spectral.r, Spectral.g, Spectral.b, 0.6f), 2, 0.5f, 0.5f, 0.5f, 0.3f);
            }
            // The tow lasts exactly as long as the dash. The first frame after the dash ends
            // resolves it.
            if (Controller.IsDashing)
            {
                return;
            }
            towing = false;
            EndTow();
        }

        void EndTow()
        {
            if (AbilityAwakened && toughest.Valid)
            {
                Repossess(toughest.Enemy);          // the toughest one hit becomes a trophy
            }
            if (AbilityMastered)
            {
                Vector3 c = transform.position;
                int n = 0;
                foreach (var e in impounded)
                {
                    // An entry can die or be hurled by something else between the hit and the end
                    // of the tow. Bosses are never hurled.
                    if (!e.Valid || e.Enemy.IsBoss || e.Enemy.IsHurled)
                    {
                        continue;
                    }
                    var d = c - e.Enemy.Position;
                    d.y = 0f;
                    // Enemies within one unit are left alone, which keeps the direction from
                    // coming out near zero.
                    if (d.sqrMagnitude < 1f)
                    {
                        continue;
                    }
                    // The velocity covers the distance in 0.35 seconds, capped at 32. An enemy 7
                    // units away gets 20; elites get 70% of that.
                    e.Enemy.Hurl(Vector3.ClampMagnitude(d / 0.35f, 32f) * (e.Enemy.IsElite ? 0.7f : 1f), 0.35f, TowDamage * 0.6f, Stats, 700f);
                    n++;
                }
                if (n > 0)
                {
                    Fx.Ring(c + Vector3.down * 0.9f, Spectral, 3f, 26, 0.45f);
                    Sfx.Play(SfxId.Chain, 0.8f, 0.6f, 0.06f);
                    if (n >= 3)
                    {
                        Popup("IMPOUNDED!", Spectral, 1.25f);
                    }
                }
            }
            // This is cleared on every end of a tow so no stale references carry into the next.
            impounded.Clear();
            toughest = EnemyRef.None;
        }

        /// <summary>Marks an enemy for FULL REPOSSESSION and exposes it by the LATE FEES rank.</summary>
        public void Mark(Enemy e)
        {
            if (Repossessing)
            {
                // The mark lasts six seconds and is refreshed on each hit. OnEnemyKilled checks
                // it.
                e.MarkedUntil = Time.time + 6f;
            }
            if (LateFees > 0)
            {
                // Exposure is 0.25 per LATE FEES rank for 4 seconds: rank 2 gives 0.5.
                e.Expose(0.25f * LateFees, 4f);
            }
        }
    }
}
