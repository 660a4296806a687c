using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The Night Fisherman's rod. Each lure casts at the busiest foe in reach that no other lure is working and reels
    /// the catch in; a reeled foe takes damage that grows with the crowd. Level 6 adds a second lure. The fish gathered
    /// on the lures fill the kit's meter.
    /// </summary>
    public class BaitAndSwitchWeapon : Weapon
    {
        // Fusion dressing levels.
        public int FireLevel, ZapLevel, HolyLevel, HookLevel;
        private NightFishermanKit kit;

        public bool LiveWireCharges;

        /// <summary>The rod flick for a cast - a sidearm flick once a hook dress is on.</summary>
        private ArmMove CastMove => HookLevel > 0 ? ArmMoves.RodSidearm : ArmMoves.RodCast;
        /// <summary>A heavier reel for a hot or crowded lure, or a high holy dress.</summary>
        private bool HeavyReel(FishingLure l) => l.Heat > 0 || l.Gathered >= 8 || HolyLevel >= 8;

        /// <summary>Apply the dress levels to a lure.</summary>
        private void Dress(FishingLure lure) => lure.Dress(FireLevel, ZapLevel, HolyLevel, HookLevel);

        /// <summary>
        /// Unity's bool conversion on the kit also treats a destroyed kit as absent, so every rank
        /// reads 0.
        /// </summary>
        private int Heavy => kit ? kit.Rank("heavy") : 0;
        private int ExtraRod => kit ? kit.Rank("extrarod") : 0;
        private int GlowRank => kit ? kit.Rank("glow") : 0;
        public bool LiveWire => kit != null && kit.Rank("livewire") > 0;
        public bool Frenzy => kit != null && kit.Rank("frenzy") > 0;

        /// <summary>
        /// Casting is timed by each lure's own wait in Update, not by the base weapon cooldown.
        /// </summary>
        protected override float BaseCooldown => 0f;  // gated by the reel pause below
        /// <summary>
        /// Each extra rod rank costs 12% damage; at level 3 with one heavy rank and no extra rods
        /// it is 30 × 1.35 = 40.5.
        /// </summary>
        public float ReelDamage => (20f + 5f * (Level - 1)) * (1f + 0.35f * Heavy) * (1f - 0.12f * ExtraRod);
        /// <summary>
        /// The square root makes the radius follow area as a surface, so 4× area doubles the
        /// radius.
        /// </summary>
        public float HookRadius => 1.2f * (1f + 0.3f * Heavy) * Mathf.Sqrt(AreaMultiplier);
        public float Attraction => 7f * (1f + 0.4f * GlowRank) * Mathf.Sqrt(AreaMultiplier) * AttractionScale;
        /// <summary>How long a lure soaks, longer with the glow rank.</summary>
        public float SoakTime => 2.4f + 0.5f * GlowRank;
        /// <summary>Damage of a single zap.</summary>
        public float ZapDamage => 4f + 1.2f * (Level - 1);
        public float SharkDamage => (14f + 3f * (Level - 1)) * SharkScale;

        /// <summary>The lures afloat.</summary>
        public List<FishingLure> Lures => lures;

        /// <summary>Fires when a catch starts reeling in, with the lure.</summary>
        public event System.Action<FishingLure> ReelStarted;
        public void RaiseReelStarted(FishingLure l)
        {
            bool heavy = HeavyReel(l);
            ReelStarted?.Invoke(l);
            // The strike: the rod snaps back toward the catch, heaving overhead for a heavy reel.
            if (kit != null && kit.ModelAnimator != null && Time.time >= strikeReady)
            {
                strikeReady = Time.time + 0.4f;
                kit.ModelAnimator.Play(heavy ? ArmMoves.RodHeave : ArmMoves.RodStrike, true, l.Position - Owner.position);
            }
        }
        private float strikeReady;

        /// <summary>The nearest soaking lure within range of a point, or null.</summary>
        public FishingLure SoakingLureNear(Vector3 p, float range)
        {
            FishingLure best = null;
            // Starts at range squared, so only lures strictly inside range can win.
            float bestSq = range * range;
            foreach (var l in lures)
            {
                if (l == null || !l.IsSoaking) continue;
                float sq = (l.Position - p).sqrMagnitude;
                if (sq < bestSq) { best = l; bestSq = sq; }
            }
            return best;
        }

        /// <summary>
        /// The floor of 0.1 stops zero attack speed from dividing by zero. At speed 1 and level 1
        /// the pause is 0.9 s, and at level 6 it is 0.72 s.
        /// </summary>
        private float Pause => 0.9f / Mathf.Max(0.1f, Stats.Get(StatType.AttackSpeed)) * (1f - 0.04f * (Level - 1));
        private int Rods => 1 + ExtraRod + (Level >= 6 ? 1 : 0) + ExtraProjectiles;

        public override string NextLevelDescription =>
            Level + 1 == 6 ? "+1 lure, +5 reel damage" : "+5 reel damage, shorter pause between casts";

        public float range = 12f;
        private readonly List<FishingLure> lures = new List<FishingLure>();
        private readonly List<float> waits = new List<float>();
        public float AttractionScale = 1f, SharkScale = 1f;  // fusion mods
        /// <summary>
        /// This list is static and shared, and it is refilled by each TryCast before it is read.
        /// </summary>
        private static readonly List<Enemy> nearby = new List<Enemy>();

        protected override void Awake()
        {
            base.Awake();
            kit = GetComponentInParent<NightFishermanKit>();
        }

        private void OnDestroy()
        {
            foreach (var l in lures) if (l != null) Object.Destroy(l.gameObject);
        }

        protected override void Update()
        {
            if (!IsPlaying) return;
            float dt = Time.deltaTime;
            // Lures are only ever added; a drop in the rod count never removes an extra lure. Each
            // new one waits 0.6 s longer than the one before.
            while (lures.Count < Rods)
            {
                lures.Add(FishingLure.Create(this));
                waits.Add(lures.Count * 0.6f);  // stagger the casts
            }
            int gathered = 0;
            bool reeling = false, casting = false;
            // waits keeps the same index as lures, so the two lists must grow together.
            for (int i = 0; i < lures.Count; i++)
            {
                FishingLure lure = lures[i];
                if (lure == null) continue;
                // A busy lure skips its countdown, so the pause only starts once the lure is free
                // again.
                if (lure.Busy)
                {
                    gathered += lure.Gathered;
                    reeling |= lure.IsReeling;
                    casting = true;
                    continue;
                }
                // Count down the pause, then cast.
                waits[i] -= dt;
                if (waits[i] > 0f) continue;
                if (!TryCast(lure, i)) waits[i] = 0.2f;  // nothing in reach - look again shortly
                else waits[i] = Rearm(waits[i], Pause, dt);
            }
            if (kit != null) { kit.Gathered = gathered; kit.Reeling = reeling; kit.Casting = casting; }
        }

        /// <summary>Cast at the busiest foe in reach (not one another busy lure is already near).</summary>
        private bool TryCast(FishingLure lure, int index)
        {
            EnemyRegistry.GetNearest(Owner.position, range, 10, nearby);
            if (nearby.Count == 0) return false;
            // Falls back to the nearest foe if every candidate is near a busy lure, so a cast
            // never fails once anything is in reach.
            Enemy target = nearby[0];
            int bestCrowd = -1;
            for (int i = 0; i < nearby.Count; i++)
            {
                Enemy candidate = nearby[i];
                bool taken = false;
                foreach (var other in lures)
                    if (other != null && other != lure && other.Busy && (other.Position - candidate.Position).sqrMagnitude < 16f)
                        taken = true;
                if (taken) continue;
                int crowd = 0;
                foreach (var n in nearby)
                    if ((n.Position - candidate.Position).sqrMagnitude < 16f) crowd++;
                // Strict greater-than keeps the earlier, nearer candidate on a tie in crowd size.
                if (crowd > bestCrowd) { bestCrowd = crowd; target = candidate; }
            }
            Vector3 point = target.FeetPosition;
            // Snaps the landing point to the ground found within a unit above the foe's feet, so a
            // lure does not float on slopes.
            if (World.TryGround(point, point.y + 1f, out float ground)) point.y = ground;
            CharacterRig rig = kit != null ? kit.ModelRig : null;
            Transform rodTip = (rig != null && rig.Point("RodTip") != null) ? rig.Point("RodTip") : Owner;
            float wind = (kit != null && kit.ModelAnimator != null) ? kit.ModelAnimator.Play(CastMove, true, point - Owner.position) : 0f;
            lure.Cast(rodTip, point, wind);
            Dress(lure);
            Sfx.Play(SfxId.Whoosh, 0.35f, 1.2f, 0.06f);
            return true;
        }

        /// <summary>Pull a catch toward the lure and sting it (the lure calls this as it reels in).</summary>
        public void ReelHit(Enemy e, Vector3 toward, int crowd)
        {
            // Each foe in the crowd adds 5%, capped at 15 foes, so the most it can reach is +75%.
            float dmg = ReelDamage * (1f + 0.05f * Mathf.Min(crowd, 15));
            DealDamage(e, dmg, toward * 5f);
        }
    }
}
