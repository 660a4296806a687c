/*
 * Runs a rope weapon with four attacks, chosen each frame from the kit's mode: thrown ropes, a
 * whirled swing, a cast web, and lassos dropped on packs of foes. Ropes and webs are not launched
 * at once; each is queued with a release time taken from the arm animation's hold, and
 * ReleaseQueued launches it from the update loop. The swing and the lassos launch pooled objects
 * straight away. Hit callbacks roll damage from Damage, apply snares through the kit, and consume
 * the one-shot fuse flags that Light and Charge set when an attack fires.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>The rope: ropes thrown at the nearest foes, a whirled head (Wrecking), a cast web,
    /// and lassos through groups. RopeBoyKit supplies the ranks, the rig and the snares.</summary>
    public class RopeWeapon : Weapon
    {
        /// <summary>
        /// Only CinchLiveHoly reads these two levels, and it does nothing while both are zero or
        /// below.
        /// </summary>
        public int ZapLevel;
        public int HolyLevel;

        /// <summary>
        /// Base launch speed; ReleaseQueued multiplies it by 1.1 for webs and by the
        /// ProjectileSpeed stat.
        /// </summary>
        public float speed = 22f;

        /// <summary>
        /// Found in a parent during Awake and may be null; every rank then reads 0, and snares,
        /// strands and arm animation are skipped.
        /// </summary>
        private RopeBoyKit kit;
        private ComponentPool<RopeThrow> pool;
        private ComponentPool<RopeStrand> strands;
        private ComponentPool<LassoLoop> loops;
        private RopeMode mode;
        /// <summary>
        /// Holds the last swing launched; ActiveSwing exposes it only while it is still swinging.
        /// </summary>
        private RopeThrow swing;
        /// <summary>
        /// Flipped before each swing, so the first swing turns with -1 and later swings alternate
        /// direction.
        /// </summary>
        private int swingDir = 1;

        private const float SwingArc = 230f;
        private const float SwingTime = 0.42f;
        private const float SwingDamage = 1.30f;
        private const float SwingCadence = 1.25f;
        private const float SwingReach = 0.50f;
        /// <summary>
        /// Swing radius is Reach × SwingReach clamped to these bounds: at level 1 Reach is 10,
        /// giving a radius of 5 before the area scale.
        /// </summary>
        private const float SwingMin = 3.2f, SwingMax = 7.5f, SwingBall = 1.6f;
        private const int MaxSweeps = 4;

        /// <summary>
        /// StrandShare serves as the fraction of Damage a strand deals and as the per-ReachRank
        /// growth of the snap length.
        /// </summary>
        private const float StrandLife = 4f, StrandReach = 5.5f, StrandSnap = 9f, StrandShare = 0.20f;

        private const float TripwireLife = 3.5f;

        private const int BaseStrands = 4;
        private const float LassoWindUp = 0.32f, LassoFlight = 0.30f;
        private const float LassoRadius = 2.4f;
        private const float LassoCinch = 0.35f, LassoShare = 1.15f, LassoCadence = 1.15f, LassoGap = 0.15f;
        private const int LassoGroup = 6;
        /// <summary>
        /// Centres of the lassos in the current throw; its length of 8 caps how many lassos one
        /// throw can make.
        /// </summary>
        private readonly Vector3[] groups = new Vector3[8];

        /// <summary>
        /// Shared by every instance; GetNearest refills it before Queue and AimAt index it with i %
        /// Count, so it must be non-empty when they run.
        /// </summary>
        private static readonly List<Enemy> targets = new List<Enemy>();

        /// <summary>
        /// One rope or web waiting for its release time.
        /// </summary>
        private struct Queued
        {
            public bool web;
            public bool lit;
            public bool charged;
            public Transform hand;        // the arm that throws it — see Hand()
            public EnemyRef target;
            public Vector3 dir;
            /// <summary>
            /// Yaw offset in degrees for ropes beyond the number of foes: ±25, alternating by
            /// index, otherwise 0.
            /// </summary>
            public float fan;
            /// <summary>
            /// Time.time at which ReleaseQueued launches this entry.
            /// </summary>
            public float at;
        }

        private readonly List<Queued> queued = new List<Queued>();

        /// <summary>
        /// Consulted by Light; once it returns true, flare stays set until the next Flared call
        /// consumes it.
        /// </summary>
        public System.Func<bool> LightFuse;
        private bool flare;

        public int FireLevel;
        /// <summary>
        /// Consulted by Charge in the same way, setting live until Flared consumes it.
        /// </summary>
        public System.Func<bool> LiveFuse;
        private bool live;

        /// <summary>
        /// Fires both shock and halo effects at a lasso's cinch, each with radius 1.4 + 0.1 × its
        /// level; ZapLevel 3 gives 1.7. It only skips when both levels are zero or below.
        /// </summary>
        private void CinchLiveHoly(Vector3 centre)
        {
            if (ZapLevel <= 0 && HolyLevel <= 0) return;
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                RopeShock.Cinch(centre, ZapLevel, 1.4f + 0.1f * ZapLevel);
                RopeHalo.Cinch(centre, HolyLevel, 1.4f + 0.1f * HolyLevel);
            }
        }

        /// <summary>
        /// Ranks are read from the kit by key on every access, so rank changes apply at once.
        /// </summary>
        private int Heavy     { get { return kit == null ? 0 : kit.Rank("heavy"); } }
        private int Fast      { get { return kit == null ? 0 : kit.Rank("fast"); } }
        private int Extra     { get { return kit == null ? 0 : kit.Rank("extra"); } }
        private int ReachRank { get { return kit == null ? 0 : kit.Rank("reach"); } }

        protected override float BaseCooldown
        {
            get
            {
                // Level 1 with no ranks gives 1.25 s; Fast 1 turns that into 1.25 / 1.22 ≈ 1.02 s,
                // and each level beyond 1 subtracts 0.06 first.
                float cd = (SwingCadence - 0.06f * (Level - 1)) * (1f + 0.12f * Heavy) / (1f + 0.22f * Fast);
                // The mode then scales it: Wrecking by 1.25, Lasso by 1.15, ropes and webs by 1.
                return cd * (mode == RopeMode.Wrecking ? SwingCadence : mode == RopeMode.Lasso ? LassoCadence : 1f);
            }
        }

        /// <summary>
        /// Level 3 with Heavy 1: 22 × 1.35 = 29.7; Fast and Extra each lower it by 10% and 12% per
        /// rank.
        /// </summary>
        private float Damage     { get { return (14f + 4f * (Level - 1)) * (1f + LassoCinch * Heavy) * (1f - 0.10f * Fast) * (1f - 0.12f * Extra); } }
        /// <summary>
        /// Level 1 gives 10; ReachRank 2 raises that to 15.
        /// </summary>
        private float Reach      { get { return (10f + 0.6f * (Level - 1)) * (1f + 0.25f * ReachRank); } }
        /// <summary>
        /// One rope at levels 1–3, two at 4–6, three from 7, plus ExtraProjectiles and the Extra
        /// rank.
        /// </summary>
        private int Ropes        { get { return 1 + (Level >= 4 ? 1 : 0) + (Level >= 7 ? 1 : 0) + ExtraProjectiles + Extra; } }

        private float WeightSize
        {
            // Scales with the square root of the area stat, so AreaMultiplier 4 doubles the size.
            get { return 0.40f * (1f + 0.25f * Heavy) * Mathf.Sqrt(AreaMultiplier); }
        }

        /// <summary>The swing while it is still whirling, otherwise null.</summary>
        public RopeThrow ActiveSwing { get { return swing != null && swing.Swinging ? swing : null; } }

        public event System.Action<Enemy, Vector3> Struck;

        /// <summary>
        /// Returns true at most once until Flared clears flare, so only one attack carries the fuse
        /// at a time.
        /// </summary>
        private bool Light()
        {
            if (flare || LightFuse == null || !LightFuse()) return false;
            flare = true;
            return true;
        }

        public event System.Action<Enemy, Vector3> Shocked;

        private bool Charge()
        {
            if (live || LiveFuse == null || !LiveFuse()) return false;
            live = true;
            return true;
        }

        /// <summary>
        /// Raises Struck or Shocked once for whatever pending fuse there is, then clears it; every
        /// hit path calls this.
        /// </summary>
        private void Flared(Enemy e, Vector3 at)
        {
            if (flare) { flare = false; Struck?.Invoke(e, at); }
            if (live) { live = false; Shocked?.Invoke(e, at); }
        }

        /// <summary>
        /// The cap on live strands: 4 + 2 per Extra rank + 1 per Fast rank.
        /// </summary>
        private int MaxStrands { get { return BaseStrands + 2 * Extra + Fast; } }

        /// <summary>
        /// 9 at ReachRank 0, 10.8 at ReachRank 1.
        /// </summary>
        public float StrandSnapLength { get { return StrandSnap * (1f + StrandShare * ReachRank); } }
        public override bool UsesProjectileSpeed => true;

        public override string NextLevelDescription
        {
            // Matches Ropes, which gains a rope when Level reaches 4 and 7.
            get { int n = Level + 1; return n == 4 || n == 7 ? "+1 rope, +4 damage" : "+4 damage, faster throws, longer reach"; }
        }

        // ---- lifecycle ----------------------------------------------------

        protected override void Awake()
        {
            base.Awake();
            kit = GetComponentInParent<RopeBoyKit>();
            // Each pooled object is handed its pool's Release as a callback when launched, so it
            // returns itself to the pool.
            pool = new ComponentPool<RopeThrow>(RopeThrow.Create);
            strands = new ComponentPool<RopeStrand>(RopeStrand.Create);
            loops = new ComponentPool<LassoLoop>(LassoLoop.Create);
        }

        protected override void Update()
        {
            // Copied before base.Update so the mode is current for the rest of the frame.
            if (kit != null) mode = kit.Mode;

            base.Update();
            // Runs after base.Update so an entry queued with zero hold, as when there is no kit,
            // is released in the same frame.
            ReleaseQueued();
        }

        private float ThrowRate
        {
            // With VolleyInterval 0.25 the ratio is 2.2; with 1 it is 0.55, clamped up to 1. The
            // 0.05 floor avoids dividing by zero.
            get { return Mathf.Clamp(0.55f / Mathf.Max(0.05f, VolleyInterval), 1f, 2.2f); }
        }

        // ---- firing -------------------------------------------------------

        private void Queue(bool web, int i, Vector3 origin, float delay, bool lit, bool charged)
        {
            // Stores the foe, the fallback direction (already fanned by AimAt) and the fan so the
            // release can re-aim at the foe's new position.
            queued.Add(new Queued
            {
                web = web, lit = lit, charged = charged, hand = Hand(i, web),
                target = new EnemyRef(targets[i % targets.Count]),
                dir = AimAt(origin, i),
                fan = i >= targets.Count ? (i % 2 == 0 ? 1f : -1f) * 25f : 0f,
                at = Time.time + delay
            });
        }

        private void ReleaseQueued()
        {
            if (queued.Count == 0) return;

            // While anything is queued, the animator keeps turning toward the first entry's foe,
            // even before its release time.
            var anim = kit != null ? kit.ModelAnimator : null;
            if (anim != null)
            {
                var Q = queued[0];
                if (Q.target.Valid) anim.Retarget(Flat(queued[0].target.Enemy.Position - Owner.position));
            }

            bool web = false, spent = false;
            using (AttackFx.Scope fx = AttackFx.Begin())
            for (int i = 0; i < queued.Count; i++)
            {
                var Q = queued[i];
                if (Time.time < Q.at) continue;
                // The decrement keeps the loop index on the entry that slides into the removed
                // slot.
                queued.RemoveAt(i--);

                // Aim at where the FOE is NOW, so the cast and the release agree even if he moved.
                Vector3 d = (Q.target.Valid) ? Flat(Q.target.Enemy.Position - Owner.position) : Vector3.zero;
                // A gone or overlapping foe gives a zero direction, so the stored, already-fanned
                // direction is used; a live foe gets the fan applied fresh.
                if (d == Vector3.zero) d = Q.dir;
                else if (Q.fan != 0f) d = Quaternion.Euler(0f, Q.fan, 0f) * d;

                Transform from = Q.hand != null ? Q.hand : Owner;
                Vector3 release = kit != null ? kit.ReleasePoint(from) : from.position;
                RopeThrow t = pool.Get();
                // Speed 22 gives 24.2 for a web before the stat scale.
                float v = speed * (Q.web ? 1.1f : 1f) * Stats.Get(StatType.ProjectileSpeed);
                if (Q.web) t.LaunchWeb(this, from, Owner, release, d, Reach, v, WeightSize * 0.7f, Heavy, Level,
                    pool.Release);
                else
                    t.Launch(this, from, Owner, release, d, Reach, v, WeightSize, Heavy, Level, pool.Release);
                // Callers set lit and charged only on index 0, so at most one rope per volley
                // carries each fuse.
                if (Q.lit) t.Light();
                if (Q.charged) t.Electrify();
                web |= Q.web;
                spent = true;
            }

            // One sound covers everything released this frame, pitched differently when a web was
            // among them.
            if (spent) Sfx.Play(SfxId.Whoosh, 0.4f, web ? SwingDamage : 1.15f, 0.06f);
        }

        /// <summary>
        /// Drops pending releases so stale entries do not launch when the weapon is enabled again.
        /// </summary>
        private void OnDisable() { queued.Clear(); }

        /// <summary>
        /// Each attack returns false when it finds no foe in range.
        /// </summary>
        protected override bool TryFire()
        {
            switch (mode)
            {
                case RopeMode.Wrecking:  return Swing();
                case RopeMode.Web:       return CastWeb();
                case RopeMode.Lasso:     return ThrowLassos();
                default:                 return ThrowRopes();
            }
        }

        private bool ThrowRopes()
        {
            Vector3 origin = Owner.position;
            // Gathers up to Ropes foes within Reach + 1.5.
            EnemyRegistry.GetNearest(origin, Reach + 1.5f, Ropes, targets);
            if (targets.Count == 0) return false;

            // The two-armed throw is used only with more than one rope and at least one Extra
            // rank.
            bool both = Ropes > 1 && Extra > 0;
            // The kit's returned hold delays every release; with no kit it is 0.
            float hold = kit != null ? kit.BeginThrow(both ? ArmMoves.DoubleOverhand : ArmMoves.Overhand, true, AimAt(origin, 0), ThrowRate) : 0f;
            bool lit = Light(), charged = Charge();
            for (int i = 0; i < Ropes; i++) Queue(false, i, origin, hold, lit && i == 0, charged && i == 0);
            Sfx.Play(SfxId.Whoosh, 0.18f, 0.8f, 0.06f);
            return true;
        }

        /// <summary>Each rope aims at its own foe; ropes beyond the number of foes fan out 25 degrees.</summary>
        private Vector3 AimAt(Vector3 origin, int i)
        {
            // With 1 foe and 3 ropes, rope 0 aims straight, rope 1 is turned -25° and rope 2 +25°,
            // all at the same foe.
            Vector3 d = Flat(targets[i % targets.Count].Position - origin);
            if (i >= targets.Count) d = Quaternion.Euler(0f, (i % 2 == 0 ? 1f : -1f) * 25f, 0f) * d;
            // A foe directly on the owner yields a zero vector, so the owner's facing is used.
            return d == Vector3.zero ? Owner.forward : d;
        }

        /// <summary>
        /// Falls back to the owner when there is no rig, and to the right hand or then the owner
        /// when a chosen hand is missing.
        /// </summary>
        private Transform Hand(int i, bool web = false)
        {
            CharacterRig rig = kit != null ? kit.ModelRig : null;
            if (rig == null) return Owner;
            // Odd ropes go to the left hand when there is Extra or the cast is a web.
            if (i % 2 == 1 && (Extra > 0 || web))
            {
                if (rig.HandL != null) return rig.HandL;
            }
            return rig.HandR != null ? rig.HandR : Owner;
        }

        protected override void OnLevelUp()
        {
            // Effects scale with the new level; sparks number 12 + 2 × Level.
            RopeLook look = RopeLooks.For(Level);
            Vector3 at = Owner.position + Vector3.up * 0.8f;
            Fx.Ring(at, look.Glow, 2.5f, 32, 0.35f);
            Fx.Burst(FxKind.Spark, at, look.Glow, 12 + 2 * Level, 6f, 0.14f, 0.45f, 0.10f);
            Sfx.Play(SfxId.Whoosh, 0.5f, 0.9f + 0.05f * Level, 0.06f);
        }

        // ---- a rope hit a foe --------------------------------------------

        public void OnRopeHit(Enemy e, Vector3 travelDir, bool returning)
        {
            // Hits on the way back deal 1.5 × Damage and shove along -travelDir at 2.5, against 4
            // forward on the way out.
            bool crit; float hit = Stats.RollDamage(Damage * (returning ? 1.5f : 1f), out crit);
            Vector3 shove = returning ? -travelDir * 2.5f : travelDir * 4f;
            using (ElementContext.Saved fx = ElementScope())
            {
                EquipmentCombat.Deal(e, hit, crit, shove, EquipmentDamage.Signature, this);
                if (kit != null) kit.ApplySnare(e, 1 + Heavy, travelDir);
            }
            Sfx.Play(SfxId.Thwack, returning ? 0.45f : 0.30f, returning ? 0.85f : 1f, 0.06f);
            // Only outgoing hits consume a pending fuse.
            if (!returning) Flared(e, e.Position);
        }

        // ---- SWING: whirl the head round --------------------------------

        private bool Swing()
        {
            Vector3 origin = Owner.position;
            float rad = Mathf.Clamp(Reach * SwingReach, SwingMin, SwingMax) * Mathf.Sqrt(AreaMultiplier);
            // No swing happens unless a foe lies within the radius plus 1.5.
            Enemy near = AreaHits.Nearest(origin, rad + 1.5f);
            if (near == null) return false;

            Vector3 aim = Flat(near.Position - origin);
            if (aim == Vector3.zero) aim = Owner.forward;

            // A swing has at most 4 sweeps, however many ropes there are.
            int ends = Mathf.Min(MaxSweeps, Ropes);

            // Faster projectiles shorten each sweep: a stat of 4 gives 0.21 s, and the 0.5 floor
            // caps it at about 0.59 s.
            float hold = SwingTime / Mathf.Sqrt(Mathf.Max(0.5f, Stats.Get(StatType.ProjectileSpeed)));

            CharacterRig rig = kit != null ? kit.ModelRig : null;
            Transform hand = rig != null && rig.HandR != null ? rig.HandR : Owner;
            swingDir = -swingDir;

            swing = pool.Get();
            // Atan2(x, z) gives the yaw in degrees measured from +z toward +x.
            swing.LaunchSwing(this, hand, Owner, Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg,
                rad, ends, swingDir, SwingArc, hold, WeightSize * SwingBall, Heavy, Level, t => pool.Release(t));
            if (Light()) swing.Light();
            if (Charge()) swing.Electrify();
            // The kit is given the full swing length, sweeps × hold.
            if (kit != null) kit.BeginSwing(ends * hold);
            Sfx.Play(SfxId.Whoosh, 0.5f, 0.65f, 0.06f);
            return true;
        }

        public void OnSwingHit(Enemy e, Vector3 tangent, Vector3 outward)
        {
            bool crit; float hit = Stats.RollDamage(Damage * SwingDamage, out crit);
            // Read before the hit and snare so only foes snared by an earlier hit get flung.
            bool wasSnared = e.SnareStacks > 0;
            using (ElementContext.Saved fx = ElementScope())
            {
                EquipmentCombat.Deal(e, hit, crit, tangent * 6f + outward * 5f, EquipmentDamage.Signature, this);
                if (kit != null && e.IsAlive)
                {
                    kit.ApplySnare(e, 1 + Heavy, tangent);
                    // A foe that was already snared is flung along the swing.
                    if (wasSnared && e.IsAlive) kit.Fling(e, tangent * 0.75f + outward * 0.65f, 1.1f, 0.8f, "FORE!");
                }
            }
            Sfx.Play(SfxId.Thwack, 0.5f, 0.7f, 0.06f);
            Flared(e, e.Position);
        }

        // ---- WEB: every end stands where it lands -----------------------

        private bool CastWeb()
        {
            Vector3 origin = Owner.position;
            EnemyRegistry.GetNearest(origin, Reach + 1.5f, Ropes, targets);
            if (targets.Count == 0) return false;

            // The web opens with the cast arm move, aimed at the first foe.
            float hold = kit != null ? kit.BeginThrow(ArmMoves.Cast, true, AimAt(origin, 0), ThrowRate) : 0f;
            bool lit = Light(), charged = Charge();
            for (int i = 0; i < Ropes; i++) Queue(true, i, origin, hold, lit && i == 0, charged && i == 0);
            Sfx.Play(SfxId.Whoosh, 0.18f, 0.9f, 0.06f);
            return true;
        }

        // ---- strands and tripwires ---------------------------------------

        public void PlantStrand(Enemy first, Vector3 at, Vector3 dir)
        {
            // Strands are tracked in the kit, so without it nothing is planted.
            if (kit == null) return;
            // The strand's anchor is the first foe if there is one, otherwise the landing point.
            Vector3 o = first != null ? first.Position : at;
            Flared(first, o);

            Enemy far = null;
            // Search radius is 5.5 × (1 + 0.25 × ReachRank).
            float best = float.MaxValue, reach = StrandReach * (1f + 0.25f * ReachRank);
            var near = AreaHits.Rent();
            EnemyRegistry.Query(o, reach, near);
            foreach (var g in near)
            {
                // Skips dead or hurled foes, the first foe itself, and any foe already tied to it.
                if (!g.IsAlive || g == first || g.IsHurled || Tied(first, g)) continue;
                float d = (g.Position - o).sqrMagnitude;
                if (d < best) { best = d; far = g; }
            }
            AreaHits.Return(near);

            // A strand needs at least one foe at either end.
            if (first == null && far == null) return;

            // Snaps the oldest strands until there is room; the 32 bound keeps the loop finite.
            for (int i = 0; kit.Strands.Count >= MaxStrands && i < 32; i++) kit.Strands[0].Snap(false);
            // Lifetime grows 15% per Fast rank: Fast 2 gives 5.2 s.
            strands.Get().Tie(this, kit, first, Ground(at), far, Ground(o + dir * 2.5f),
                StrandLife * (1f + LassoGap * Fast), false, RopeLooks.For(Level), s => strands.Release(s));
            Sfx.Play(SfxId.Whoosh, 0.25f, 1.8f, 0.06f);
        }

        /// <summary>Lays a tripwire tied to no foe; it lasts TripwireLife.</summary>
        public void PlantTripwire(Vector3 from, Vector3 to)
        {
            if (kit == null) return;
            // Tripwires may bring the count to one above MaxStrands.
            for (int i = 0; kit.Strands.Count >= MaxStrands + 1 && i < 32; i++) kit.Strands[0].Snap(false);
            strands.Get().Tie(this, kit, null, Ground(from), null, Ground(to), TripwireLife,
                true, RopeLooks.For(Level), s => strands.Release(s));
            Sfx.Play(SfxId.Whoosh, 0.35f, SwingBall, 0.06f);
        }

        /// <summary>
        /// True when some strand in the kit has a at one end and b at the other.
        /// </summary>
        private bool Tied(Enemy a, Enemy b)
        {
            if (a == null || kit == null) return false;
            foreach (var s in kit.Strands) if (s.Other(a) == b) return true;
            return false;
        }

        private static Vector3 Ground(Vector3 p)
        {
            float g;
            // Snaps the point to ground found from 1.5 above it, otherwise drops it 0.9.
            return World.TryGround(p, p.y + 1.5f, out g) ? new Vector3(p.x, g, p.z) : p + Vector3.down * 0.9f;
        }

        public void StrandHit(Enemy e, float scale, Vector3 along)
        {
            // A strand deals 20% of Damage times scale, with no shove and a single snare stack.
            bool crit; float hit = Stats.RollDamage(Damage * StrandShare * scale, out crit);
            using (ElementContext.Saved fx = ElementScope())
            {
                EquipmentCombat.Deal(e, hit, crit, Vector3.zero, EquipmentDamage.Signature, this);
                if (kit != null && e.IsAlive) kit.ApplySnare(e, 1, along);
            }
        }

        // ---- LASSO--------------------------------------------------------

        private bool ThrowLassos()
        {
            // Takes three times as many candidates as ropes, since several may fall into one pack.
            EnemyRegistry.GetNearest(Owner.position, Reach + 1.5f, Ropes * 3, targets);
            if (targets.Count == 0) return false;

            // Serves both as the lasso radius and as the minimum spacing between lasso centres.
            float gap = LassoRadius * Mathf.Sqrt(AreaMultiplier) * (1f + LassoGap * ReachRank);
            CharacterRig rig = kit != null ? kit.ModelRig : null;
            Transform hand = rig != null && rig.HandR != null ? rig.HandR : Owner;

            RopeLook look = RopeLooks.For(Level);
            int n = 0;
            bool lit = Light(), charged = Charge();
            // The first candidate always gets a lasso; later ones only if no chosen centre is
            // within gap.
            for (int i = 0; i < targets.Count && n < Ropes && n < groups.Length; i++)
            {
                Vector3 at = GroupCentre(targets[i], gap);
                bool taken = false;
                for (int j = 0; j < n; j++) if (FlatSqr(groups[j], at) < gap * gap) taken = true;   // one cast per pack
                if (taken) continue;

                groups[n] = at;
                var l = loops.Get();
                // Wind-ups stagger by 0.15 s: 0.32, 0.47, 0.62 for the first three lassos.
                l.Launch(this, hand, Owner, at, gap, LassoWindUp + n * LassoGap, LassoFlight, LassoCinch, look, x => loops.Release(x));
                if (lit && n == 0) l.Light();
                if (charged && n == 0) l.Electrify();
                n++;
            }
            // The kit is told the last lasso's wind-up and the first pack's centre.
            if (kit != null && n > 0) kit.BeginLasso(LassoWindUp + (n - 1) * LassoGap, groups[0]);
            Sfx.Play(SfxId.Whoosh, LassoFlight, 0.9f, 0.06f);
            return true;
        }

        private static Vector3 GroupCentre(Enemy e, float radius)
        {
            var near = AreaHits.Rent();
            // Averages the feet of living foes within 0.9 × radius, falling back to the foe's own
            // feet, then lifts the point 0.4.
            EnemyRegistry.Query(e.Position, radius * 0.9f, near);
            Vector3 c = Vector3.zero; int count = 0;
            foreach (var g in near) if (g.IsAlive) { c += g.FeetPosition; count++; }
            AreaHits.Return(near);
            return (count > 0 ? c / count : e.FeetPosition) + Vector3.up * 0.4f;
        }

        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            // Squared distance on the ground plane, ignoring height.
            float x = a.x - b.x, z = a.z - b.z;
            return x * x + z * z;
        }

        // ---- hand-board, driven out of the throw's phases ------------------

        internal void HandOut(Transform hand) { if (kit != null) kit.RopeOut(hand); }
        /// <summary>
        /// These forward the throw's phases to the kit and do nothing without it.
        /// </summary>
        internal void HandHome(Transform hand, bool caught) { if (kit != null) kit.RopeHome(hand, caught); }
        internal void Tend(Transform hand, Vector3 weight, bool returning) { if (kit != null) kit.Tend(hand, weight, returning); }
        internal void Turned(Transform hand, Vector3 weight) { if (kit != null) kit.HaulBack(hand, weight); }
        internal void Heaved() { if (kit != null) kit.Heave(); }

        // ---- LASSO: the arm's part -----------------------------------------

        /// <summary>How long ahead the arm starts the cast that releases the lasso.</summary>
        internal float LassoLead { get { return ArmMoves.LassoToss.Release; } }

        internal void LassoToss(Vector3 target)
        {
            WalkAnimator anim = kit != null ? kit.ModelAnimator : null;
            // Plays the toss arm move facing the target on the ground plane.
            if (anim != null) anim.Play(ArmMoves.LassoToss, true, Flat(target - Owner.position), 1f);
        }

        internal void LassoThrown() { Sfx.Play(SfxId.Whoosh, 0.4f, 1.05f, 0.06f); }

        internal void LassoLanded(Vector3 centre)
        {
            WalkAnimator anim = kit != null ? kit.ModelAnimator : null;
            if (anim == null) return;
            // Holds the reel pose and turns the body toward the landed loop.
            anim.Pose(BodyPose.Reel, 0.45f);
            anim.Face(Flat(centre - Owner.position), 0.5f, 0.6f, 1f, 70f);
        }

        internal void Cinched(Vector3 centre, List<EnemyRef> caught)
        {
            // A cinch consumes any pending fuse with no foe.
            Flared(null, centre);
            int pulled = 0;
            using (ElementContext.Saved fx = ElementScope())
            foreach (var r in caught)
            {
                if (!r.Valid) continue;
                Enemy e = r.Enemy;

                // Each caught foe takes 1.15 × Damage.
                float hit; bool crit; hit = Stats.RollDamage(Damage * LassoShare, out crit);
                EquipmentCombat.Deal(e, hit, crit, Vector3.zero, EquipmentDamage.Signature, this);
                if (kit == null || !e.IsAlive) continue;
                // Two snare stacks plus Heavy, pulled toward the owner.
                kit.ApplySnare(e, 2 + Heavy, Owner.position - e.Position);
                // At most 6 foes are flung per cinch; only the first gets the label.
                if (!e.IsAlive || e.IsHurled || pulled >= 6) continue;
                kit.Fling(e, Owner.position - e.Position, 0.8f, 0.55f, pulled == 0 ? "HOG-TIED!" : null);
                pulled++;
            }
            WalkAnimator b = kit != null ? kit.ModelAnimator : null;
            if (b != null) { b.Play(ArmMoves.YankBoth, true, Flat(centre - Owner.position), 1f); b.Recoil(4f); }
            Fx.Ring(centre, RopeBoyKit.RopeColor, 1.2f, 18, 0.35f);
            // Fire ring radius is 1.6 + 0.1 × FireLevel, set only with a positive FireLevel.
            if (FireLevel > 0) { RopeFire.Ring(centre, FireLevel, SwingBall + 0.1f * FireLevel); RopeFire.Burst(centre, FireLevel, 1f); }
            CinchLiveHoly(centre);
            Sfx.Play(SfxId.Thwack, 0.55f, 0.7f, 0.06f);
        }
    }
}
