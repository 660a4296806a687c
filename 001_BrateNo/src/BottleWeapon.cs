/*
 * Runs a bottle-throwing weapon whose behaviour depends on the mode read from the kit. When fired
 * it picks nearby enemies and queues one pending bottle per throw with a release time, and Update
 * launches each bottle after the arm swing, which is delayed further when a rag is lit. Each
 * bottle comes from a component pool and calls OnLanded when it touches down; the return value
 * says whether the same shot flies on, which drives champagne skips, the bar-tab return trip by
 * way of a glass patch, and the catch at the hand. Landing damage goes through Shatter, which
 * rolls damage on every living enemy in the radius, can leave a glass patch and raises Shattered.
 * Crits can start new bottles by ricochet or cork, with a limit on how many generations can chain.
 * Upgrade ranks, aim sloppiness and gear hooks come from a kit found in the parents, and fall back
 * to neutral values when there is no kit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>The starter: throws bottles at the nearest enemies. Levels 3 and 6 add a bottle each.
    /// The mode decides what is thrown: beer, a cooler or skipping champagne.</summary>
    public class BottleWeapon : Weapon
    {
        /// <summary>
        /// Share constants multiply Damage, Radius constants scale a radius, and Flight constants
        /// are seconds in the air that Lead also uses to aim ahead. Some constants serve twice:
        /// CoolerCadence is both the base cooldown and the cooler's slowdown factor, FlickRelease
        /// is also the per-level cooldown cut, and ThrowRelease also sets the 10% damage cut per
        /// rank of "more".
        /// </summary>
        private const float CoolerDamage = 1.9f;
        private const float CoolerBurst = 1.3f;
        private const float CoolerCadence = 1.35f;
        private const float CoolerFlight = 0.6f;
        private const float CoolerFlightPerMetre = 0.022f;
        private const float CoolerPuddle = 0.9f;
        private const float MistSeconds = 2.5f;
        private const float ScatterShare = 0.4f;
        private const float ScatterRadius = 0.55f;
        private const float ScatterMin = 1.5f;
        private const float ScatterMax = 3f;
        private const float ScatterFlight = 0.32f;
        private const int ScatterBase = 2;
        private const float ChampagneShare = 0.8f;
        private const float ChampagneRadius = 0.7f;
        private const float ChampagneFlight = 0.3f;
        private const float SkipRange = 6f;
        private const float SkipFlight = 0.22f;
        private const float CorkRange = 9f;
        /// <summary>
        /// Cork cooldown in seconds. It is kept in the instance field corkReady, so it limits every
        /// champagne bottle of this weapon together rather than each bottle separately.
        /// </summary>
        private const float CorkEvery = 0.16666667f;
        private const int BaseSkips = 2;
        private const int CorkGenerations = 3;
        private const float TabShare = 0.85f;
        private const float ReturnFlight = 0.45f;
        private const float PatchShare = 0.5f;
        private const float PatchTopUp = 1.5f;
        private const float PatchReach = 2.5f;
        private const float LooseShare = 0.35f;
        private const float LooseRadius = 1.2f;
        private const float CatchBuzz = 0.02f;
        private const float CatchHold = 0.12f;
        private const float DropShare = 0.6f;
        private const float DropRadius = 1.2f;
        private const float DropFlight = 0.22f;
        private const float BeerFlight = 0.32f;
        private const float BeerFlightPerMetre = 0.014f;
        private const float BeerArc = 0.8f;
        private const float BeerArcPerMetre = 0.05f;
        private const float ImpactShare = 0.6f;
        private const float ImpactShove = 9f;
        private const float ImpactJolt = 0.35f;
        private const float GlassShare = 0.6f;
        private const float ThrowRelease = 0.1f;
        private const float HeaveRelease = 0.16f;
        private const float FlickRelease = 0.06f;
        private const float LightUp = 0.12f;
        private const float Stagger = 0.05f;

        /// <summary>
        /// Search radius for the nearest enemies when firing. It does not limit how far a ricochet,
        /// cork or skip travels.
        /// </summary>
        public float range = 17f;

        // The cooler mode throws slower.
        protected override float BaseCooldown =>
            (CoolerCadence - FlickRelease * (Level - 1)) * (mode == UncMode.Cooler ? CoolerCadence : 1f);

        // "More" thins the glass: more bottles in the air costs damage per bottle.
        private float Damage => (13f + 4f * (Level - 1)) * (1f - ThrowRelease * More);
        /// <summary>
        /// Grows with area, splash rank and level. At level 1 with no splash it is 1.5. At level 5
        /// with splash 2 it is 1.5 × 1.6 × 1.2 = 2.88.
        /// </summary>
        private float Radius => 1.5f * AreaMultiplier * (1f + 0.3f * Splash) * (1f + 0.05f * (Level - 1));

        // Levels 3 and 6 add one, and so does each rank of "more".
        private int Count => 1 + (Level >= 3 ? 1 : 0) + (Level >= 6 ? 1 : 0) + ExtraProjectiles + More;
        /// <summary>
        /// For example, level 6 with one ricochet rank gives 2 + 1 + 1 = 4 skips. Only champagne
        /// bottles get skips, set in Release and PopCork.
        /// </summary>
        private int Skips => BaseSkips + Ricochet + (Level >= 6 ? 1 : 0);

        // Bottles fly lit once the molotov fusion has been reached.
        private static bool Molotov => FusionHost.StageOf("drunkunc.bolt") > 0;
        /// <summary>
        /// Each rank reads 0 when no kit was found, so without a kit every upgrade is absent.
        /// </summary>
        private int More => kit != null ? kit.Rank("more") : 0;
        private int Splash => kit != null ? kit.Rank("splash") : 0;
        private int GlassRank => kit != null ? kit.Rank("glass") : 0;
        private int CritRank => kit != null ? kit.Rank("crit") : 0;
        private int Ricochet => kit != null ? kit.Rank("ricochet") : 0;

        /// <summary>
        /// Raised by every Shatter call with its position, radius, damage per enemy and whether any
        /// hit crit.
        /// </summary>
        public event System.Action<Vector3, float, float, bool> Shattered;

        /// <summary>
        /// Raised with the new target both for crit ricochets and for champagne skips.
        /// </summary>
        public event System.Action<Enemy> Ricocheted;
        /// <summary>
        /// At level 1 with no glass rank this is 3.5. At level 3 with rank 1 it is 5.5 × 1.4 = 7.7.
        /// </summary>
        private float GlassDamage => (3.5f + 1f * (Level - 1)) * (1f + 0.4f * GlassRank);
        /// <summary>
        /// Seconds a patch lasts. With rank 2 and no kit scale it is 1.6 × 2.2 = 3.52.
        /// </summary>
        private float GlassLife => 1.6f * (1f + 0.6f * GlassRank) * (kit != null ? kit.GlassLifeScale : 1f);

        // The patch the last shatter left.
        public GlassPatch LastPatch { get; private set; }

        // A fused bottle went off where it landed.
        public event System.Action<Vector3> Erupted;
        /// <summary>
        /// Looked up once in Awake and may stay null; every use checks for null first.
        /// </summary>
        private DrunkUncKit kit;
        /// <summary>
        /// Bottles waiting for their release time. TryFire appends to it and Update drains it.
        /// </summary>
        private readonly List<Pending> pending = new List<Pending>(8);
        /// <summary>
        /// Shots and patches are handed their pool's Release as a callback so they can return
        /// themselves when finished.
        /// </summary>
        private ComponentPool<BottleShot> bottles;
        private ComponentPool<GlassPatch> glass;
        /// <summary>
        /// Copied from the kit at the start of each Update, so a throw and its landing use the mode
        /// current at that time.
        /// </summary>
        private UncMode mode;
        /// <summary>
        /// A value of -1 means no swing is waiting. It is set only when a fused bottle postpones
        /// the swing.
        /// </summary>
        private float swingAt = -1f;
        private float corkReady;
        private float houseReady;
        // The mode the held swing was struck in.
        private UncMode swingMode;

        // Asked at the throw: whether this bottle carries a fuse.
        public System.Func<bool> LightFuse;

        /// <summary>
        /// Lays a patch at the given point. Unlike Shatter, it does not record the patch as
        /// LastPatch, so a returning bar-tab bottle may still steer to it.
        /// </summary>
        public void DropGlass(Vector3 p, float radius, float lifeScale = 1f)
        {
            glass.Get().Init(p, radius, GlassLife * lifeScale, GlassDamage, Stats, glass.Release);
        }

        public override string NextLevelDescription
        {
            get
            {
                // Matches Count, which adds a bottle on reaching levels 3 and 6.
                int next = Level + 1;
                return next == 3 || next == 6
                    ? "+1 bottle, +4 damage"
                    : "+4 damage, bigger shatter, faster throws";
            }
        }

        /// <summary>
        /// The pools are created here, and everything that throws or lays glass depends on them.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            kit = GetComponentInParent<DrunkUncKit>();
            bottles = new ComponentPool<BottleShot>(BottleShot.Create);
            glass = new ComponentPool<GlassPatch>(GlassPatch.Create);
        }

        protected override void Update()
        {
            // The mode is refreshed before base.Update so that anything base.Update sets off sees
            // the current mode.
            if (kit != null) mode = kit.Mode;
            base.Update();
            // While time is frozen, no delayed swing or release fires.
            if (Time.deltaTime <= 0f) return;

            // A swing postponed for a lit rag starts once its time arrives, using the mode saved
            // when the bottles were picked.
            if (swingAt >= 0f && Time.time >= swingAt)
            {
                swingAt = -1f;
                Swing(swingMode);
            }

            // RemoveAt(i--) steps the index back so the element that slides into slot i is still
            // checked in this pass.
            for (int i = 0; i < pending.Count; i++)
            {
                if (Time.time < pending[i].When) continue;
                Pending p = pending[i];
                pending.RemoveAt(i--);
                Release(p);
            }
        }

        protected override bool TryFire()
        {
            // Fills the shared targets list with up to 8 enemies within range, and the first entry
            // becomes the aim for bottle one. Later bottles pick at random from the list, so
            // several can go to the same enemy.
            EnemyRegistry.GetNearest(Owner.position, range, 8, targets);
            if (targets.Count == 0) return false;

            int count = Count;
            // The kit's bonus chance can add one more bottle on this throw.
            if (kit != null && Random.value < kit.BonusBottleChance) count++;
            // The cooler is heavy: it takes only half the extra bottles.
            if (mode == UncMode.Cooler) count = 1 + (count - 1) / 2;
            BottleLook look = mode == UncMode.Cooler ? BottleLook.Cooler
                : mode == UncMode.WildCard ? BottleLook.Champagne : BottleLook.Beer;

            bool anyFused = false;
            // The static picked buffer holds 16 entries, so no volley throws more bottles than
            // that.
            count = Mathf.Min(count, picked.Length);
            for (int i = 0; i < count; i++)
            {
                Enemy target = i == 0 ? targets[0] : targets[Random.Range(0, targets.Count)];
                // The current EquipmentAttack is stamped here so Release can restore it later. The
                // empowered charge is spent only on the first bottle, a loaded die only in
                // wild-card mode, and LightFuse is asked once per bottle.
                picked[i] = new Pending
                {
                    Look = look,
                    Target = new EnemyRef(target),
                    Aim = target.FeetPosition,
                    First = i == 0,
                    Stamp = EquipmentAttack,
                    Empowered = i == 0 && kit != null && kit.ConsumeEmpowered(),
                    Loaded = mode == UncMode.WildCard && kit != null && kit.ConsumeLoadedDie(),
                    Fused = LightFuse != null && LightFuse()
                };
                anyFused |= picked[i].Fused;
            }

            // A lit rag takes a moment before the swing starts.
            float swingStart = Time.time + (anyFused ? LightUp : 0f);
            if (anyFused) LightRag();

            // For example, an unfused beer volley of three fired at time t releases at t+0.10,
            // t+0.15 and t+0.20. With a fuse each time moves 0.12 later.
            float release = swingStart + (mode == UncMode.Cooler ? HeaveRelease
                : mode == UncMode.WildCard ? FlickRelease : ThrowRelease);
            for (int i = 0; i < count; i++)
            {
                picked[i].When = release + i * Stagger;
                pending.Add(picked[i]);
            }

            // Saved so that a postponed swing plays the move for the mode the bottles were picked
            // in.
            swingMode = mode;
            if (anyFused) swingAt = swingStart;
            else Swing(mode);
            return true;
        }

        // The arm moves for the mode: a heave for the cooler, a flick for the wild card.
        private void Swing(UncMode kind)
        {
            // The arm faces the last bottle queued, which belongs to the newest volley, or faces
            // forward if nothing is queued.
            var anim = kit != null ? kit.ModelAnimator : null;
            Vector3 dir = pending.Count > 0 ? pending[pending.Count - 1].Aim - Owner.position : Owner.forward;
            switch (kind)
            {
                case UncMode.Cooler:
                    if (anim != null)
                    {
                        // The last argument divides the move's own release time by this weapon's
                        // release delay, fitting the move to the delay the bottles use.
                        anim.Play(ArmMoves.CoolerHeave, false, dir, ArmMoves.CoolerHeave.Release / HeaveRelease);
                        anim.Recoil(2f);
                    }
                    Sfx.Play(SfxId.Whoosh, 0.45f, 0.75f);
                    return;
                case UncMode.WildCard:
                    if (anim != null)
                        anim.Play(ArmMoves.CardFlick, true, dir, ArmMoves.CardFlick.Release / FlickRelease);
                    Sfx.Play(SfxId.Whoosh, 0.3f, 1.6f);
                    return;
                default:
                    if (anim != null)
                        anim.Play(ArmMoves.Overhand, true, dir, ArmMoves.Overhand.Release / ThrowRelease);
                    Sfx.Play(SfxId.Whoosh, 0.3f, 1.3f);
                    return;
            }
        }

        private void LightRag()
        {
            var anim = kit != null ? kit.ModelAnimator : null;
            if (anim != null) anim.Pose(BodyPose.Light, 0.17f);

            // LightHand is an offset in the owner's local space, so the flame follows the
            // thrower's facing.
            Vector3 flame = Owner.TransformPoint(LightHand);
            Fx.Burst(FxKind.Spark, flame, new Color(1f, 0.7f, 0.25f), 10, 2.5f, 0.08f, 0.3f, 0.06f);
            Fx.Burst(FxKind.Puff, flame + Vector3.up * 0.15f, new Color(1f, 0.55f, 0.15f, 0.8f), 3, 1.2f, 0.18f, 0.3f, 0.05f);
            Sfx.Play(SfxId.Click, 0.4f, 1.6f);
            Sfx.Play(SfxId.Whoosh, 0.35f, 1.8f);
        }

        // Throws land where the target will be, led from the moment of release.
        private void Release(Pending p)
        {
            // The lead is worked out at release, not at pick time. A target that is no longer
            // valid falls back to the feet position stored when it was picked, aimed at ground
            // height.
            Vector3 from = p.Look == BottleLook.Cooler ? CoolerPosition() : HandPosition();
            Vector3 feet = p.Target.Valid ? Lead(p.Target.Enemy, from, p.Look) : p.Aim;
            float up = p.Target.Valid ? BodyHeight(p.Target.Enemy) : 0f;

            // Only the first bottle of a cooler volley tells the gear that the cooler was thrown.
            if (p.Look == BottleLook.Cooler && p.First && kit != null && kit.Gear != null)
                kit.Gear.ThrowCooler();

            // The stamped attack is made current just for the launch, and finally restores the
            // previous one even if Throw throws.
            EquipmentAttack previous = EquipmentCombat.Current;
            EquipmentCombat.Current = p.Stamp;
            try
            {
                BottleShot shot = Throw(from, feet, p.Empowered, 0, p.Look, p.Loaded, up);
                // Only champagne gets skips. The fuse flag is copied to the shot so Erupt can fire
                // on landing.
                if (p.Look == BottleLook.Champagne) shot.SkipsLeft = Skips;
                shot.Fused = p.Fused;
            }
            finally
            {
                EquipmentCombat.Current = previous;
            }
        }

        private Vector3 HandPosition()
        {
            var rig = kit != null ? kit.ModelRig : null;
            // Without a rig or right hand, throws start half a metre above the owner.
            if (rig == null || rig.HandR == null) return Owner.position + Vector3.up * 0.5f;
            return rig.HandR.position;
        }

        private Vector3 CoolerPosition()
        {
            var rig = kit != null ? kit.ModelRig : null;
            // The cooler model is preferred, then the left hand, then the same fallback as
            // HandPosition.
            if (rig != null && rig.Cooler != null) return rig.Cooler.position + Vector3.up * 0.2f;
            if (rig == null || rig.HandL == null) return Owner.position + Vector3.up * 0.5f;
            return rig.HandL.position;
        }

        private BottleShot Throw(Vector3 from, Enemy target, bool empowered, int generation,
            BottleLook look = BottleLook.Beer, bool loaded = false)
        {
            // Leads the enemy from the launch point and aims at body height.
            return Throw(from, Lead(target, from, look), empowered, generation, look, loaded, BodyHeight(target));
        }

        private static float BodyHeight(Enemy target) => target.HalfHeight * 0.9f;

        /// <summary>
        /// Seconds in the air. At 10 m a beer takes 0.32 + 0.14 = 0.46, a cooler 0.6 + 0.22 = 0.82
        /// and champagne 0.35.
        /// </summary>
        private static float Flight(BottleLook look, float dist)
        {
            switch (look)
            {
                case BottleLook.Champagne: return 0.3f + dist * 0.005f;
                case BottleLook.Cooler: return CoolerFlight + dist * CoolerFlightPerMetre;
                default: return BeerFlight + dist * BeerFlightPerMetre;
            }
        }

        private static Vector3 Lead(Enemy target, Vector3 from, BottleLook look)
        {
            // Distance is measured to the enemy's current feet. That distance gives the flight
            // time, and Weapon.Lead predicts where the enemy will be after it.
            return Weapon.Lead(target, Flight(look, Vector3.Distance(from, target.FeetPosition)));
        }

        private BottleShot Throw(Vector3 from, Vector3 feet, bool empowered, int generation,
            BottleLook look = BottleLook.Beer, bool loaded = false, float up = 0f)
        {
            // Spread grows with distance and kit sloppiness. At 10 m with no sloppiness the bottle
            // lands within 1 m of the aim, or within 0.3 m when empowered.
            float dist = Vector3.Distance(from, feet + Vector3.up * 0.5f);
            float slop = kit != null ? kit.Sloppiness * kit.AimErrorScale : 0f;
            float spread = 0.3f + dist * 0.07f + slop * 2.4f;
            if (empowered) spread *= 0.3f;

            Vector2 miss = Random.insideUnitCircle * spread;
            Vector3 land = feet + new Vector3(miss.x, 0f, miss.y);
            // The landing point is snapped to ground found by probing from 1 m above the aim, and
            // keeps its height if none is found.
            if (World.TryGround(land, feet.y + 1f, out var gy)) land.y = gy;

            // Any crit rank or a loaded die marks the shot as a crit throw.
            bool crit = CritRank > 0 || loaded;
            float flight = Flight(look, dist);
            float arc;
            switch (look)
            {
                case BottleLook.Champagne: arc = 0.5f + dist * 0.02f; break;
                case BottleLook.Cooler: arc = 3.4f + dist * 0.15f; break;
                default: arc = BeerArc + dist * BeerArcPerMetre; break;
            }

            // Coolers aim at the ground. Other bottles aim at body height, and then FallThrough
            // and FloorY let them drop on to the floor after passing that height.
            Vector3 aim = look == BottleLook.Cooler ? land : land + Vector3.up * up;
            BottleShot shot = bottles.Get();
            shot.Launch(from, aim, flight, arc, look, empowered, crit, generation, OnLanded, bottles.Release);
            shot.FallThrough = aim.y > land.y + 0.2f;
            shot.FloorY = land.y;
            shot.Loaded = loaded;
            shot.Lit = Molotov;
            // Only beer thrown in bar-tab mode makes the return trip after landing.
            shot.Tab = mode == UncMode.BarTab && look == BottleLook.Beer;
            return shot;
        }

        public void DropBottle(Vector3 from, Vector3 at)
        {
            BottleShot shot = bottles.Get();
            // A straight drop with no target and no empowered charge. It lands on the Drop leg,
            // which shatters for 60% damage.
            shot.Launch(from, at, DropFlight, 0.35f, BottleLook.Beer, false, CritRank > 0, 0, OnLanded, bottles.Release);
            shot.Leg = BottleLeg.Drop;
            shot.Lit = Molotov;
        }

        // Returns true when the bottle flies on instead of being spent.
        private bool OnLanded(BottleShot shot)
        {
            // OnLanded's return value tells the shot whether to keep flying (true) or be spent.
            Vector3 p = shot.transform.position;
            bool empowered = shot.Empowered;
            // For example, an empowered shot from a loaded die adds 2 to the kit's crit bonus.
            float critBonus = (kit != null ? kit.CritBonus : 0f) + (empowered ? 1f : 0f) + (shot.Loaded ? 1f : 0f);

            // A direct hit deals impact damage first, and the shatter then moves down to that
            // enemy's feet.
            Enemy body = shot.TakeBody();
            if (body != null)
            {
                Smack(shot, body, p, critBonus);
                p.y = body.FeetPosition.y;
            }

            // Later legs of a flight are handled here. Only a bottle on its first leg falls
            // through to the mode-specific landing below.
            switch (shot.Leg)
            {
                case BottleLeg.Scatter:
                    Shatter(p, Radius * ScatterRadius, Damage * ScatterShare, false, critBonus, 0.75f, shot, 0.6f);
                    return false;
                case BottleLeg.Drop:
                    Shatter(p, DropRadius * AreaMultiplier, Damage * DropShare, false, critBonus, 0.6f, shot, 0.6f);
                    return false;
                case BottleLeg.Back:
                    return Skim(shot, p, critBonus);
                case BottleLeg.Home:
                    Catch(shot);
                    return false;
            }

            // At level 1 with no "more" rank, Damage is 13. An empowered landing deals 32.5 over
            // 1.6 times the radius.
            float radius = Radius * (empowered ? 1.6f : 1f);
            float damage = Damage * (empowered ? 2.5f : 1f);
            if (empowered)
                DamagePopups.Spawn(p + Vector3.up * 2f, "SPECIAL DELIVERY!", new Color(1f, 0.8f, 0.2f), 1.5f);

            if (shot.Look == BottleLook.Cooler)
            {
                BurstCooler(shot, p, radius * CoolerBurst, damage * CoolerDamage, critBonus);
                Erupt(shot, p);
                return false;
            }
            if (shot.Look == BottleLook.Champagne)
            {
                bool skipped = Champagne(shot, p, radius * ChampagneRadius, damage * ChampagneShare, critBonus);
                Erupt(shot, p);
                return skipped;
            }

            // Bar-tab beer deals 85% of Damage. Because of the &&, ComeBack only runs for tab
            // bottles, and it always keeps them flying.
            bool anyCrit = Shatter(p, radius, damage * (shot.Tab ? TabShare : 1f), empowered, critBonus,
                GlassShare, shot, empowered ? 2.5f : 1f);
            if (mode != UncMode.WildCard) LuckyRicochet(shot, p, anyCrit);
            Erupt(shot, p);
            return shot.Tab && ComeBack(shot, p);
        }

        // The bottle hit someone on the way down.
        private void Smack(BottleShot shot, Enemy e, Vector3 at, float critBonus)
        {
            if (!e.IsAlive) return;

            // At level 1 a beer smack deals 13 × 0.6 = 7.8. A cooler smack deals 7.8 × 1.9 =
            // 14.82.
            float amount = Damage * ImpactShare * (shot.Empowered ? 2.5f : 1f)
                * (shot.Look == BottleLook.Cooler ? CoolerDamage : shot.Look == BottleLook.Champagne ? ChampagneShare : 1f);
            Vector3 push = Weapon.Flat(shot.Heading);
            // A shot with no flat heading, such as one falling straight down, pushes the enemy
            // away from the owner instead.
            if (push == Vector3.zero) push = Weapon.Flat(e.Position - Owner.position);

            using (ElementScope())
            {
                // Each CritRank adds 0.5 to crit damage. The hit is dealt inside the element scope
                // and reported through RaiseHit.
                float dealt = Stats.RollDamage(amount, out bool crit, critBonus, 0.5f * CritRank);
                EquipmentCombat.Deal(e, dealt, crit, push * ImpactShove, EquipmentDamage.Signature, this);
                RaiseHit(e, dealt, crit);
            }
            e.Jolt(push, ImpactJolt);

            Fx.Burst(FxKind.Debris, at, Random.value < 0.6f ? GlassBrown : GlassGreen, 8, 4f, 0.08f, 0.45f);
            Fx.Burst(FxKind.Puff, at, Foam, 4, 2f, 0.35f);
            Sfx.Play(SfxId.Bonk, 0.45f, Random.Range(0.75f, 0.9f));
        }

        private void Erupt(BottleShot shot, Vector3 p)
        {
            // Clearing Fused means a skipping champagne bottle erupts only at its first landing.
            if (!shot.Fused) return;
            shot.Fused = false;
            Erupted?.Invoke(p);
        }

        // Area damage, effects and an optional glass patch. Returns whether anything crit.
        private bool Shatter(Vector3 p, float radius, float damage, bool empowered, float critBonus,
            float patch, BottleShot shot, float fx = 1f)
        {
            float critDamage = 0.5f * CritRank;
            // Fills the shared static splash list, so its contents are valid only until the next
            // query.
            EnemyRegistry.Query(p, radius, splash, true);
            int hits = 0;
            bool anyCrit = false;

            using (ElementScope())
            {
                foreach (Enemy e in splash)
                {
                    if (!e.IsAlive) continue;
                    float dealt = Stats.RollDamage(damage, out bool crit, critBonus, critDamage);
                    // Every enemy in the radius is pushed straight away from the centre with
                    // strength 4.
                    EquipmentCombat.Deal(e, dealt, crit, Weapon.Flat(e.Position - p) * 4f, EquipmentDamage.Signature, this);
                    if (empowered && EquipmentCombat.Has(36))
                        e.EquipmentWeakUntil = Time.time + 3 * EquipmentCombat.Stacks(36);
                    anyCrit |= crit;
                    hits++;
                    RaiseHit(e, dealt, crit);
                    if (shot != null) shot.Struck(e);
                }
            }

            if (kit != null) kit.OnBottleHit(hits);

            Color shard = Random.value < 0.6f ? GlassBrown : GlassGreen;
            // fx scales the effects: fx 1 gives 12 shards and 6 puffs, and fx 2.5 gives 30 and 15.
            // The sound is pitched lower above 1.5 and higher below 1.
            Fx.Burst(FxKind.Debris, p + Vector3.up * 0.2f, shard, Mathf.RoundToInt(12f * fx), 5f * Mathf.Sqrt(fx), 0.09f, 0.6f);
            Fx.Burst(FxKind.Puff, p + Vector3.up * 0.2f, Foam, Mathf.RoundToInt(6f * fx), 2.5f, 0.45f, 0.5f);
            Sfx.Play(SfxId.Shatter, Mathf.Clamp(0.4f * fx, 0.25f, 0.8f), fx > 1.5f ? 0.8f : fx < 1f ? 1.2f : 1f);

            // A patch of 0 lays no glass, which Skim uses when it only refreshes an existing
            // patch. Otherwise the new patch becomes LastPatch.
            if (patch > 0f)
            {
                GlassPatch g = glass.Get();
                g.Init(p, radius * patch, GlassLife, GlassDamage, Stats, glass.Release);
                LastPatch = g;
            }

            Shattered?.Invoke(p, radius, damage, anyCrit);
            if (anyCrit && kit != null && kit.Gear != null) kit.Gear.Crit();
            return anyCrit;
        }

        // A crit may send a fresh bottle on to another enemy nearby.
        private void LuckyRicochet(BottleShot shot, Vector3 p, bool anyCrit)
        {
            // Each ricochet rank adds a 35% chance, so three ranks always succeed. Chains stop at
            // generation 4.
            if (!anyCrit || Ricochet <= 0 || shot.Generation >= 4 || Random.value >= 0.35f * Ricochet) return;

            EnemyRegistry.GetNearest(p, CorkRange, 6, targets);
            // Entry 0 is the enemy nearest the landing point and is never picked, so at least two
            // enemies are needed.
            if (targets.Count <= 1) return;

            Enemy next = targets[Random.Range(1, targets.Count)];
            // The new bottle uses Throw's default look, so every ricochet flies as beer.
            Throw(p + Vector3.up * 0.5f, next, false, shot.Generation + 1);
            DamagePopups.Spawn(p + Vector3.up * 1.5f, "RICOCHET!", new Color(1f, 0.9f, 0.4f));
            Ricocheted?.Invoke(next);
        }

        // The cooler bursts into steam and scatters loose bottles around.
        private void BurstCooler(BottleShot shot, Vector3 p, float radius, float damage, float critBonus)
        {
            bool anyCrit = Shatter(p, radius, damage, shot.Empowered, critBonus, CoolerPuddle, shot, 1.8f);
            StatusZone.Spawn(StatusZone.Kind.Steam, p, radius, MistSeconds, StatusKind.Burning, 0f, false);
            Fx.Burst(FxKind.Puff, p + Vector3.up * 0.4f, Mist, 14, 3.5f, 0.6f, 0.8f, radius * 0.4f);
            Fx.Burst(FxKind.Debris, p + Vector3.up * 0.4f, Ice, 8, 6f, 0.12f, 0.7f);
            Fx.Burst(FxKind.Debris, p + Vector3.up * 0.4f, CoolerBlue, 5, 5f, 0.16f, 0.7f);
            Sfx.Play(SfxId.Bonk, 0.6f, 0.6f);

            // For example, with count 3 the slots are 120° apart, and each bottle is placed up to
            // 72° into its slot and 1.5 to 3 m out.
            int count = ScatterBase + More;
            for (int i = 0; i < count; i++)
            {
                float angle = (i + Random.value * 0.6f) / count * 360f;
                Vector3 at = p + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * Random.Range(ScatterMin, ScatterMax);
                if (World.TryGround(at, p.y + 1f, out var gy)) at.y = gy;

                BottleShot piece = bottles.Get();
                // Scatter pieces land on the Scatter leg and deal 40% damage over 55% of the
                // radius. They keep the parent's Lit flag.
                piece.Launch(p + Vector3.up * 0.4f, at, ScatterFlight, 1.4f, BottleLook.Beer, false, CritRank > 0,
                    shot.Generation + 1, OnLanded, bottles.Release);
                piece.Leg = BottleLeg.Scatter;
                piece.Lit = shot.Lit;
            }

            LuckyRicochet(shot, p, anyCrit);
        }

        // Champagne pops a cork on a crit and skips on to the next enemy it hasn't struck.
        private bool Champagne(BottleShot shot, Vector3 p, float radius, float damage, float critBonus)
        {
            // A cork pops only when the shatter crit, the bottle is below generation 3 and the
            // shared cork cooldown has passed.
            if (Shatter(p, radius, damage, shot.Empowered, critBonus, 0.6f, shot, shot.Empowered ? 2f : 0.8f)
                && shot.Generation < CorkGenerations && Time.time >= corkReady)
                PopCork(shot, p);

            if (shot.SkipsLeft <= 0) return false;

            // The next skip goes to the nearest enemy within 6 m that this shot has not struck
            // yet.
            Enemy next = AreaHits.Nearest(p, SkipRange, e => !shot.HasStruck(e));
            if (next == null) return false;

            shot.SkipsLeft--;
            // Empowered damage applies to the first landing only.
            shot.Empowered = false;
            Vector3 at = next.FeetPosition;
            if (World.TryGround(at, at.y + 1f, out var gy)) at.y = gy;

            float dist = Vector3.Distance(p, at);
            shot.Relaunch(at, SkipFlight + dist * 0.01f, 0.45f + dist * 0.04f);
            Ricocheted?.Invoke(next);
            // The pitch drops as the skips left run out.
            Sfx.Play(SfxId.Ding, 0.25f, 1.6f + 0.1f * shot.SkipsLeft);
            return true;
        }

        private void PopCork(BottleShot from, Vector3 p)
        {
            EnemyRegistry.GetNearest(p, CorkRange, 6, targets);
            if (targets.Count == 0) return;
            corkReady = Time.time + CorkEvery;
            // The cork becomes a new champagne bottle one generation on, with a full set of skips.
            // It picks at random among the six nearest enemies, which can include the one just
            // hit.
            var next = Throw(p + Vector3.up * 0.5f, targets[Random.Range(0, targets.Count)],
                false, from.Generation + 1, BottleLook.Champagne);
            next.SkipsLeft = Skips;
            Fx.Burst(FxKind.Puff, p + Vector3.up * 0.6f, Foam, 8, 4f, 0.25f);
            Fx.Burst(FxKind.Spark, p + Vector3.up * 0.6f, new Color(1f, 0.85f, 0.4f), 6, 5f, 0.1f, 0.3f);
            DamagePopups.Spawn(p + Vector3.up * 1.6f, "POP!", new Color(1f, 0.9f, 0.5f));
            Sfx.Play(SfxId.Pop, 0.45f, 1.1f);
        }
        private bool ComeBack(BottleShot shot, Vector3 p)
        {
            Vector3 hand = HandPosition();
            Vector3 back = hand - p;
            back.y = 0f;
            float handDist = back.magnitude;

            // Pick the glass patch lying nearest the line back to the hand.
            GlassPatch via = null;
            // The limit compares squared distances, so a patch counts only within 2.5 m sideways
            // of the line.
            float nearest = PatchReach * PatchReach;

            for (int i = 0; i < GlassPatch.Active.Count; i++)
            {
                var g = GlassPatch.Active[i];
                // The patch this landing just laid and patches below 0.45 remaining are skipped.
                if (g == LastPatch || g.Remaining < 0.45f) continue;

                Vector3 off = g.transform.position - p; off.y = 0f;
                float along = handDist > 0.01f ? Vector3.Dot(off, back) / handDist : 0f;
                // along is the distance of the patch's projection along the path home. Patches
                // outside 15% to 90% of the way are rejected.
                if (along < handDist * 0.15f || along > handDist * 0.9f) continue;

                // By Pythagoras this is the squared sideways distance. For a hand 10 m away, a
                // patch 5 m along and 1 m off gives 1, which is within the 6.25 limit.
                float sideways = off.sqrMagnitude - along * along;
                if (sideways >= nearest) continue;

                nearest = sideways;
                via = g;
            }

            // No patch on the way: the bottle touches down halfway home.
            Vector3 aim = via != null ? via.transform.position : Vector3.Lerp(p, hand, 0.5f);
            if (via == null && World.TryGround(aim, aim.y + 1f, out var gy)) aim.y = gy;

            shot.Via = via;
            shot.Leg = BottleLeg.Back;
            shot.Dress(BottleLook.Neck, false);
            shot.Lit = false;

            float outward = Vector3.Distance(p, aim);
            float inward = Vector3.Distance(aim, hand);
            // The return's flight time is split by distance: with 5 m out and 5 m in, this first
            // hop takes 0.45 × 5/10 = 0.225 s.
            shot.Relaunch(aim,
                ReturnFlight * outward / Mathf.Max(0.1f, outward + inward),
                0.7f + 0.05f * outward);
            return true;
        }

        // The returning bottle touches down: it refreshes the patch it aimed at, or breaks loose,
        // then flies on to the hand.
        private bool Skim(BottleShot shot, Vector3 p, float critBonus)
        {
            var patch = shot.Via;
            // The patch may have expired during the flight, and then the bottle breaks loose where
            // it touched down instead.
            if (patch != null && patch.isActiveAndEnabled)
            {
                patch.TopUp(PatchTopUp);
                LastPatch = patch;
                // A refresh deals half of Damage across the patch's own radius and lays no new
                // glass.
                Shatter(patch.transform.position, patch.Radius, Damage * PatchShare, false, critBonus, 0f,
                    shot, 0.5f);
                Fx.Burst(FxKind.Spark, patch.transform.position + Vector3.up * 0.2f, new Color(1f, 0.9f, 0.6f),
                    6, 3f, 0.08f, 0.3f, patch.Radius * 0.5f);
            }
            else
            {
                // A loose touchdown deals 35% of Damage over 1.2 m scaled by area, and lays a
                // patch of 0.75 of that radius.
                Shatter(p, LooseRadius * AreaMultiplier, Damage * LooseShare, false, critBonus, 0.75f, shot, 0.5f);
            }
            shot.Via = null;

            var rig = kit != null ? kit.ModelRig : null;
            Transform hand = rig != null && rig.HandR != null ? rig.HandR : Owner;
            float back = 0.225f;
            // The last hop follows the hand for 0.225 s. The arm animation holds for that time
            // plus CatchHold, 0.345 s in total.
            shot.Leg = BottleLeg.Home;
            shot.Follow = hand;
            shot.Relaunch(hand.position, back, 0.8f);
            var anim = kit != null ? kit.ModelAnimator : null;
            if (anim != null) anim.Throw(true, -150f, back + CatchHold);
            return true;
        }

        // The bottle is caught: a little buzz, and the popup at most every four seconds.
        private void Catch(BottleShot shot)
        {
            if (kit != null) kit.AddBuzz(CatchBuzz);
            Fx.Burst(FxKind.Spark, shot.transform.position, new Color(1f, 0.9f, 0.5f),
                4, 2f, 0.06f, 0.25f, 0.1f);
            Sfx.Play(SfxId.Click, 0.35f, 1.5f);

            // houseReady limits the popup to once every 4 seconds, while the buzz and effects
            // happen on every catch.
            if (Time.time < houseReady) return;
            houseReady = Time.time + 4f;
            DamagePopups.Spawn(Owner.position + Vector3.up * 2.2f, "ON THE HOUSE",
                new Color(1f, 0.85f, 0.4f));
        }

        /// <summary>
        /// Shared by every instance. They are reused by TryFire, LuckyRicochet, PopCork and
        /// Shatter, so each use reads them straight after filling.
        /// </summary>
        private static readonly List<Enemy> targets = new List<Enemy>();
        private static readonly List<Enemy> splash = new List<Enemy>();

        private static readonly Color GlassBrown = new Color(0.55f, 0.32f, 0.10f);
        private static readonly Color GlassGreen = new Color(0.35f, 0.70f, 0.30f);
        private static readonly Color Foam = new Color(1f, 0.97f, 0.85f);
        private static readonly Color Mist = new Color(0.82f, 0.92f, 1f, 0.8f);
        private static readonly Color Ice = new Color(0.85f, 0.95f, 1f);
        private static readonly Color CoolerBlue = new Color(0.18f, 0.44f, 0.84f);

        // Where the lit rag sits relative to the thrower.
        private static readonly Vector3 LightHand = new Vector3(0.07f, 0.24f, 0.46f);

        /// <summary>
        /// A shared scratch buffer for one volley. Its entries are copied into pending before
        /// TryFire returns.
        /// </summary>
        private static readonly Pending[] picked = new Pending[16];
        private struct Pending
        {
            public BottleLook Look;
            public EnemyRef Target;
            /// <summary>
            /// Aim is the enemy's feet when picked, used if the target is gone by release time.
            /// When is the release time, and Stamp is the attack restored while throwing.
            /// </summary>
            public Vector3 Aim;
            public bool Empowered;
            public bool Loaded;
            public bool Fused;
            public bool First;
            public float When;
            public EquipmentAttack Stamp;
        }
    }
}
