/*
 * Picks the nearest enemy in range, plays an arm animation and either shoots at once or queues the
 * shot until the animation's wind-up ends, when Update fires it. A shot (Snap) first sends out any
 * silhouettes the kit develops, fanned around the aim. It then runs Flash, which gathers enemies
 * in a flat cone, offers them to the kit for capture with the highest max health first, damages
 * the live ones and draws the cone. Element levels stack extra cone visuals on top. The static
 * caught list is shared by every instance; each Flash refills it, and the holy and zap visuals
 * read it afterwards.
 */
using System;
using System.Collections.Generic;
using VelraLia.Net;
using UnityEngine;

namespace BrateNo
{
    public class SayCheeseWeapon : Weapon
    {
        public int FireLevel;

        public int ZapLevel;

        public int HolyLevel;

        public int ReelLevel;

        /// <summary>
        /// Only read by PickMove, where a positive value together with FireLevel selects the
        /// muzzle-kick move.
        /// </summary>
        public int Loaded;

        /// <summary>
        /// Cap on queued shots; Hold fires the oldest early rather than grow past it.
        /// </summary>
        private const int MaxHeld = 4;

        private const float Follow = 40f;

        /// <summary>
        /// Base reach before Range applies the wide rank and the area multiplier.
        /// </summary>
        public float range = 10f;

        /// <summary>
        /// Found in Awake and null-checked at every use, so the weapon still fires without a kit,
        /// using zero ranks and default scales.
        /// </summary>
        private PhotographerKit kit;

        /// <summary>
        /// Static, so every instance shares it; its contents are only meaningful until the next
        /// Flash of any instance clears it.
        /// </summary>
        private static readonly List<Enemy> caught = new List<Enemy>();

        private readonly List<Held> held = new List<Held>(MaxHeld);

        /// <summary>
        /// Reused buffer that Snap clears and the kit fills each shot.
        /// </summary>
        private readonly List<Silhouette> releasing = new List<Silhouette>();

        protected override void Awake()
        {
            base.Awake();
            kit = GetComponentInParent<PhotographerKit>();
        }

        /// <summary>
        /// Returns the animator's result, or 0 with no kit or animator; when the flattened owner
        /// forward has squared length 0.01 or less, world forward is used as the facing instead.
        /// </summary>
        public float Raise()
        {
            if (kit == null || kit.ModelAnimator == null)
            {
                return 0f;
            }
            Vector3 v = Flat(Owner.forward);
            return kit.ModelAnimator.PlayAttack(ArmMoves.HaloRaise, true, (v.sqrMagnitude > 0.01f) ? v : Vector3.forward, 0f);
        }

        /// <summary>
        /// The number of rays grows with tier and shrinks with weight. For example, at tier 2 and
        /// weight 0.5, a narrow cone gives round(4 × 0.5) = 2 rays and a wide cone (half angle 150
        /// or more) gives round(10 × 0.5) = 5.
        /// </summary>
        private void HolyCone(Vector3 lens, Vector3 from, Vector3 dir, float range, float halfCone, float weight, bool camera)
        {
            int tier = PhotoLooks.Tier(HolyLevel);
            Color color = PhotoLooks.Halo(tier);
            Color c = Color.Lerp(color, Color.white, 0.35f);
            c.a = 0.5f + 0.06f * tier;
            bool wide = halfCone >= 150f;
            int rays = Mathf.Max(1, Mathf.RoundToInt(((wide ? (6 + 2 * tier) : (2 + tier)))* weight));
            float spread = wide ? 180f : (Mathf.Min(halfCone, 170f) * 0.85f);
            for (int i = 0; i < rays; i++)
            {
                // Each ray lands at a random point in the middle part of its own equal slice of
                // the spread, so rays stay in order across the arc and never stack on one bearing.
                float angle = Mathf.Lerp(0f - spread, spread, (i + UnityEngine.Random.Range(0.2f, 0.8f)) / rays);
                Vector3 end = PhotoLooks.ConeAt(lens, from, dir, angle, range * UnityEngine.Random.Range(0.7f, 1f), range);
                FlashRay.Play(lens, end, (0.24f + 0.05f * tier) * (wide ? 1.3f : 1f), c, 0.26f + 0.03f * tier, false);
                Fx.Burst(FxKind.Spark, end, Color.Lerp(color, Color.white, 0.4f), 1 + tier / 2, 1.2f, 0.07f, 0.45f, 0.2f);
            }
            // Only on camera flashes at tier 4 or higher. It marks the first enemy from the last
            // Flash, which is the one with the highest max health when that flash captured.
            if (camera && tier >= 4 && caught.Count > 0 && caught[0] != null)
            {
                KitchenBeam.Play(caught[0].FeetPosition, 0.6f + 0.1f * tier, 5 + tier, color, 0.45f);
            }
            if (camera && tier >= 5)
            {
                Fx.Ring(PhotoLooks.ConeAt(lens, from, dir, 0f, range * 0.7f, range), color, range * 0.35f, 24, 0.3f);
            }
            Sfx.Play(SfxId.Ding, (0.05f + 0.01f * tier) * weight, 1.6f, 0.08f);
        }

        /// <summary>
        /// Builds a new snapshot of the four levels on every read.
        /// </summary>
        public PhotoLook Look => new PhotoLook
        {
            Fire = FireLevel,
            Zap = ZapLevel,
            Holy = HolyLevel,
            Reel = ReelLevel
        };

        /// <summary>
        /// Checked in priority order: fire (only with rounds loaded), zap (only with developed
        /// shots in the kit), reel, then the plain snapshot.
        /// </summary>
        private ArmMove PickMove()
        {
            if (FireLevel > 0 && Loaded > 0)
            {
                return ArmMoves.MuzzleKick;
            }
            if (ZapLevel > 0 && kit != null && kit.Developed > 0)
            {
                return ArmMoves.StrobeJolt;
            }
            if (ReelLevel > 0)
            {
                return ArmMoves.FilmCrank;
            }
            return ArmMoves.Snapshot;
        }

        /// <summary>
        /// When the queue is full, the oldest entry is removed and fired before the new one is
        /// added, so no more than MaxHeld are ever pending. Stamp records the combat attack that is
        /// current at queue time.
        /// </summary>
        private void Hold(Enemy target, Vector3 dir, float release, ArmMove move)
        {
            if (held.Count >= MaxHeld)
            {
                Held held = this.held[0];
                this.held.RemoveAt(0);
                Shoot(held);
            }
            this.held.Add(new Held
            {
                Target = new EnemyRef(target),
                Dir = dir,
                At = Time.time + release,
                Stamp = EquipmentCombat.Current,
                Move = move
            });
        }

        /// <summary>
        /// Pending shots stay queued while the game is not playing and fire once it resumes.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            if (held.Count == 0 || !Weapon.IsPlaying)
            {
                return;
            }
            for (int i = 0; i < held.Count; i++)
            {
                // Fires once the due time is reached or has passed.
                if (!(Time.time < held[i].At))
                {
                    Held h = held[i];
                    // Stepping i back keeps the next entry from being skipped after the removal.
                    held.RemoveAt(i--);
                    Shoot(h);
                }
            }
        }

        /// <summary>
        /// Turns toward the target's current position only if that bearing is within 40 degrees of
        /// the queued aim. A target that drifted 30 degrees is tracked; one that moved 50 degrees
        /// is ignored and the original direction is kept.
        /// </summary>
        private void Shoot(Held h)
        {
            Vector3 aim = h.Dir;
            if (h.Target.Valid)
            {
                Vector3 toTarget = Flat(h.Target.Enemy.Position - Owner.position);
                if (toTarget.sqrMagnitude > 0.01f && Vector3.Angle(toTarget, aim) <= 40f)
                {
                    aim = toTarget;
                }
            }
            EquipmentAttack current = EquipmentCombat.Current;
            // Restores the attack stamped at queue time so this shot counts as that attack. The
            // finally block puts the previous value back even if Snap throws, after both scopes
            // have been disposed.
            EquipmentCombat.Current = h.Stamp;
            try
            {
                using AttackFx.Scope scope = AttackFx.Begin();
                using ElementContext.Saved saved = ElementScope();
                Snap(aim, h.Move);
            }
            finally
            {
                EquipmentCombat.Current = current;
            }
        }

        private Color ConeLight()
        {
            PhotoLook look = Look;
            return PhotoLooks.ConeLight(in look);
        }

        /// <summary>
        /// Camera flashes start their effects at the rig's lens point at full weight. Other flashes
        /// start 0.3 above the origin at half weight. Each element with a level above zero adds its
        /// own effects, so several can stack.
        /// </summary>
        private void DressCone(Vector3 from, Vector3 dir, float range, float halfCone, bool camera)
        {
            PhotoLook look = Look;
            if (!look.Any)
            {
                return;
            }
            CharacterRig characterRig = (kit != null) ? kit.ModelRig : null;
            Vector3 lens = (camera && characterRig != null) ? characterRig.PointPosition("Lens") : (from + Vector3.up * 0.3f);
            float weight = camera ? 1f : 0.5f;
            using AttackFx.Scope scope = AttackFx.Begin();
            if (look.Fire > 0)
            {
                FireCone(lens, from, dir, range, halfCone, weight);
            }
            if (look.Zap > 0)
            {
                ZapCone(lens, from, dir, range, halfCone, weight);
            }
            if (look.Holy > 0)
            {
                HolyCone(lens, from, dir, range, halfCone, weight, camera);
            }
            if (look.Reel > 0)
            {
                ReelCone(lens, from, dir, range, halfCone, weight);
            }
        }

        /// <summary>
        /// Does nothing without a kit or when every element level is zero.
        /// </summary>
        private void SnapLooks(Vector3 lens, Vector3 dir, ArmMove move)
        {
            if (!(kit == null))
            {
                PhotoLook look = Look;
                if (look.Any)
                {
                    using AttackFx.Scope scope = AttackFx.Begin();
                    kit.FlashLooks(lens, dir, in look, move);
                }
            }
        }

        private void FireCone(Vector3 lens, Vector3 from, Vector3 dir, float range, float halfCone, float weight)
        {
            int fireLevel = FireLevel;
            int tier = PhotoLooks.Tier(fireLevel);
            FireRopeLook fireRopeLook = FireRopeLooks.For(fireLevel);
            float step = Mathf.Min(halfCone, 170f) * 0.6f;
            RopeFire.Burst(lens, fireLevel, 0.5f * weight);
            // For example, tier 0 at weight 1 gives round(3 × 1) = 3 rings; at weight 0.5 it gives
            // round(3 × 0.8) = 2, and the floor of 2 holds.
            int rings = Mathf.Max(2, Mathf.RoundToInt(((3 + tier / 2) * Mathf.Lerp(0.6f, 1f, weight))));
            for (int i = 1; i <= rings; i++)
            {
                float t = (float)i / rings;
                float range2 = range * t * 0.92f;
                for (int j = -1; j <= 1; j++)
                {
                    // Three bearings per ring, left, centre and right. The parity of i + j
                    // alternates outer and core colours in a checkerboard.
                    Fx.Burst(FxKind.Puff, PhotoLooks.ConeAt(lens, from, dir, j * step, range2, range), ((i + j) % 2f == 0f) ? fireRopeLook.Outer : fireRopeLook.Core, 1, 1.1f, (0.22f + 0.06f * tier) * (0.7f + 0.6f * t), 0.32f, 0.12f);
                }
            }
            if (tier >= 2)
            {
                for (int k = -1; k <= 1; k++)
                {
                    RopeFire.Burst(PhotoLooks.ConeAt(lens, from, dir, k * step, range * 0.85f, range), fireLevel, 0.45f * weight);
                }
            }
            if (tier >= 3)
            {
                for (int l = 1; l <= 3; l++)
                {
                    Fx.Burst(FxKind.Puff, PhotoLooks.ConeAt(lens, from, dir, 0f, range * 0.22f * l, range), fireRopeLook.Core, 1, 0.6f, 0.18f + 0.04f * tier, 0.22f, 0.04f);
                }
            }
            if (tier >= 4)
            {
                // Puff count here is 2 + tier − 3, that is tier − 1, so 3 puffs at tier 4.
                Fx.Burst(FxKind.Puff, PhotoLooks.ConeAt(lens, from, dir, 0f, range * 0.6f, range) + Vector3.up * 0.7f, fireRopeLook.SmokeColor, 2 + tier - 3, 0.6f, 0.45f + 0.05f * tier, 0.9f, range * 0.12f);
            }
            Sfx.Play(SfxId.FireballLaunch, (0.1f + 0.03f * tier) * weight, 1.55f, 0.06f);
        }

        private void ZapCone(Vector3 lens, Vector3 from, Vector3 dir, float range, float halfCone, float weight)
        {
            int tier = PhotoLooks.Tier(ZapLevel);
            Color color = PhotoLooks.Arc(tier);
            float spread = Mathf.Min(halfCone, 170f) * 0.85f;
            float width = 0.035f + 0.012f * tier;
            // Same weighting as the other cones: tier 2 at half weight gives round(1.5), which is
            // 2 arcs.
            int arcs = Mathf.Max(1, Mathf.RoundToInt((1 + tier) * weight));
            for (int i = 0; i < arcs; i++)
            {
                Vector3 p = PhotoLooks.ConeAt(lens, from, dir, UnityEngine.Random.Range(0f - spread, spread), range * UnityEngine.Random.Range(0.45f, 0.95f), range);
                ZapArc.Play(lens, p, color, 0.1f + 0.02f * tier, width);
                if (tier >= 3)
                {
                    Vector3 mid = Vector3.Lerp(lens, p, UnityEngine.Random.Range(0.4f, 0.7f));
                    ZapArc.Play(mid, mid + UnityEngine.Random.onUnitSphere * range * 0.15f, color, 0.08f, width * 0.6f);
                }
                Fx.Burst(FxKind.Spark, p, color, 2 + tier / 2, 3f, 0.06f, 0.2f, 0.1f);
            }
            // From tier 3, draws arcs from the lens to up to tier living enemies, in caught order,
            // skipping destroyed or dead entries.
            if (tier >= 3)
            {
                int linked = 0;
                foreach (Enemy enemy in caught)
                {
                    if (linked >= tier)
                    {
                        break;
                    }
                    if (!(enemy == null) && enemy.IsAlive)
                    {
                        ZapArc.Play(lens, enemy.Position, color, 0.12f, width);
                        linked++;
                    }
                }
            }
            Sfx.Play(SfxId.Zap, (0.12f + 0.03f * tier) * weight, 1.35f, 0.06f);
        }

        /// <summary>
        /// Draws one beam down the centre of the cone, and from tier 2 a spark burst at mid-range.
        /// </summary>
        private void ReelCone(Vector3 lens, Vector3 from, Vector3 dir, float range, float halfCone, float weight)
        {
            int tier = PhotoLooks.Tier(ReelLevel);
            Color reelLight = PhotoLooks.ReelLight;
            reelLight.a = 0.45f;
            FlashRay.Play(lens, PhotoLooks.ConeAt(lens, from, dir, 0f, range * 0.9f, range), (0.6f + 0.1f * tier) * weight, reelLight, 0.12f, false);
            if (tier >= 2)
            {
                Fx.Burst(FxKind.Spark, PhotoLooks.ConeAt(lens, from, dir, 0f, range * 0.5f, range), PhotoLooks.ReelLight, 2 + tier, 0.4f, 0.04f, 0.8f, range * 0.2f);
            }
        }

        /// <summary>
        /// Raised at the start of every Flash with origin, direction, range, half angle and camera
        /// flag, before any enemy is gathered.
        /// </summary>
        public event Action<Vector3, Vector3, float, float, bool> Flashed;

        /// <summary>
        /// Raised for each non-null silhouette just before it is released, with the lens and fanned
        /// heading it will use.
        /// </summary>
        public event Action<Silhouette, Vector3, Vector3> Released;

        protected override float BaseCooldown
        {
            get
            {
                // Faster with level and with shutter rank. Level 1 with shutter 0 gives 2 s; level
                // 6 with shutter 2 gives 1.6 / 1.5, about 1.07 s.
                return (2f - 0.08f * (Level - 1)) / (1f + 0.25f * Shutter);
            }
        }

        public float FlashDamage
        {
            get
            {
                // Each shutter rank removes 10% of damage while speeding up the cooldown; level 1
                // with shutter 2 gives 14 × 0.8 = 11.2.
                return (14f + 4f * (Level - 1)) * (1f - 0.1f * Shutter);
            }
        }

        /// <summary>
        /// The square root of the area multiplier makes the covered area, not the radius, scale
        /// with it. Base 10 with wide 2 and multiplier 1 gives 17.
        /// </summary>
        public float Range => range * (1f + 0.35f * Wide) * Mathf.Sqrt(AreaMultiplier);

        public float HalfCone
        {
            get
            {
                // Half angle on each side of the aim, 35 degrees at wide rank 0 and 47.25 at rank
                // 1, before the kit's cone scale.
                float cone = 35f * (1f + 0.35f * Wide);
                return cone * ((kit != null) ? kit.ConeScale : 1f);
            }
        }

        public float GhostDamage => (18f + 4f * (Level - 1)) * (1f + 0.5f * Exposure);

        public int GhostPierce
        {
            get
            {
                // Pierce starts at 2 and adds exposure rank, extra projectiles and the kit's
                // bonus.
                int bonus = Exposure + ExtraProjectiles + ((kit != null) ? kit.GhostPierceBonus : 0);
                return 2 + bonus;
            }
        }

        public override string NextLevelDescription => "+4 flash damage, +4 silhouette damage, faster flashes";

        private int Shutter => (kit != null) ? kit.Rank("shutter") : 0;

        private int Wide => (kit != null) ? kit.Rank("wide") : 0;

        private int Exposure => (kit != null) ? kit.Rank("exposure") : 0;

        /// <summary>
        /// Returns false when no enemy is within Range. A wind-up longer than 0.01 s defers the
        /// shot to the held queue; otherwise it fires at once.
        /// </summary>
        protected override bool TryFire()
        {
            float range = Range;
            Enemy enemy = AreaHits.Nearest(Owner.position, range, null);
            if (enemy == null)
            {
                return false;
            }
            Vector3 aim = Flat(enemy.Position - Owner.position);
            ArmMove move = PickMove();
            float windUp = ((kit != null && kit.ModelAnimator != null) ? kit.ModelAnimator.PlayAttack(move, true, aim, VolleyInterval) : 0f);
            if (windUp > 0.01f)
            {
                Hold(enemy, aim, windUp, move);
            }
            else
            {
                Snap(aim, move);
            }
            return true;
        }

        private void Snap(Vector3 dir, ArmMove move)
        {
            CharacterRig characterRig = (kit != null) ? kit.ModelRig : null;
            // Falls back to the owner position when there is no rig.
            Vector3 lens = ((characterRig != null) ? characterRig.PointPosition("Lens") : Owner.position);
            releasing.Clear();
            if (kit != null)
            {
                kit.Develop(releasing);
            }
            for (int i = 0; i < releasing.Count; i++)
            {
                Silhouette silhouette = releasing[i];
                if (!(silhouette == null))
                {
                    // Spreads silhouettes 9 degrees apart, centred on the aim; three give -9, 0
                    // and +9 degrees.
                    Vector3 heading = Quaternion.Euler(0f, (i - (releasing.Count - 1) * 0.5f) * 9f, 0f) * dir;
                    this.Released?.Invoke(silhouette, lens, heading);
                    silhouette.Release(this, lens, heading, kit != null && kit.SilhouettesShootOnly);
                }
            }
            // The damage cone starts at the owner, not the lens. Only here are capture and camera
            // on.
            Flash(Owner.position, dir, Range, HalfCone, FlashDamage, capture: true, camera: true);
            if (kit != null)
            {
                kit.Pop(1f);
            }
            SnapLooks(lens, dir, move);
        }

        /// <summary>
        /// Only flattened offsets are tested, so height does not matter. An enemy is caught if it
        /// is within 1 unit horizontally, whatever its angle, or within halfCone degrees of dir.
        /// </summary>
        public void Flash(Vector3 from, Vector3 dir, float range, float halfCone, float damage, bool capture, bool camera = false)
        {
            this.Flashed?.Invoke(from, dir, range, halfCone, camera);
            caught.Clear();
            AreaHits.ForEach(from, range, delegate (Enemy e)
            {
                Vector3 offset = e.Position - from;
                offset.y = 0f;
                if (!(offset.sqrMagnitude > 1f) || !(Vector3.Angle(dir, offset) > halfCone))
                {
                    caught.Add(e);
                }
            }, false);
            if (capture && kit != null)
            {
                // Largest max health is offered first, and the loop stops at the first refusal, so
                // smaller enemies are not captured once the kit declines one.
                caught.Sort((Enemy a, Enemy b) => b.MaxHealth.CompareTo(a.MaxHealth));
                foreach (Enemy enemy in caught)
                {
                    if (!kit.Capture(enemy))
                    {
                        break;
                    }
                }
            }
            // Every caught enemy that is still alive after capture is damaged, with a push along
            // twice the aim.
            foreach (Enemy enemy in caught)
            {
                if (enemy.IsAlive)
                {
                    DealDamage(enemy, damage, dir * 2f);
                }
            }
            Color color = ConeLight();
            // Puff rows sit at fifths of the range along three bearings, the centre and ±0.7 of
            // the half angle, 0.2 below the origin. They grow larger with distance.
            for (int i = 1; i <= 5; i++)
            {
                float range2 = range * i / 5f;
                for (int j = -1; j <= 1; j++)
                {
                    Vector3 position = from + Quaternion.Euler(0f, j * halfCone * 0.7f, 0f) * dir * range2 + Vector3.down * 0.2f;
                    Fx.Burst(FxKind.Puff, position, color, 1, 0.4f, 0.4f + 0.18f * i, 0.18f, 0.2f);
                }
            }
            DressCone(from, dir, range, halfCone, camera);
        }

        /// <summary>
        /// A queued shot. At is an absolute game time, and Stamp is the combat attack that Shoot
        /// restores while firing.
        /// </summary>
        private struct Held
        {
            public EnemyRef Target;

            public Vector3 Dir;

            public float At;

            public EquipmentAttack Stamp;

            public ArmMove Move;
        }
    }
}
