/*
 * Runs a repeating three-light cycle around Owner. Walk counts down a wait; Stop halts every enemy
 * within StopRadius and records them; Go damages every enemy within GoRadius and, when the kit's
 * ranks allow, hurls them and sends ghost cars. Update drives the cycle from one timer, copies the
 * light and its progress onto the CrossingGuardKit every frame, and moves to the next phase when
 * the timer runs out. Stop fills the stopped list that SendCars reads after Go, so the cars aim at
 * enemies halted in the same cycle. Every rank reads as zero when no kit is found in the parents.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// RIGHT OF WAY — the crossing guard's signature auto-attack. Phases: WALK (a short readable wait), STOP
    /// (every enemy in the radius is halted), then GO (the whole sweep is damaged and, with Riot, hurled
    /// outward). With Rush Hour, ghost cars drive down the lanes of the enemies that were stopped.
    /// </summary>
    public class RightOfWayWeapon : Weapon
    {
        private CrossingGuardKit kit;
        private CrossingGuardKit.Signal light;
        /// <summary>
        /// Seconds left in the current phase. phaseLength is that phase's full length and is used
        /// only to scale LightProgress.
        /// </summary>
        private float timer = 0.8f;
        private float phaseLength = 0.8f;
        /// <summary>
        /// Enemies halted by the last Stop. The list is filled in Stop and then pruned and sorted
        /// in SendCars, and lanes holds the car directions chosen there.
        /// </summary>
        private readonly System.Collections.Generic.List<Enemy> stopped = new System.Collections.Generic.List<Enemy>();
        private readonly System.Collections.Generic.List<Vector3> lanes = new System.Collections.Generic.List<Vector3>();

        private int RedLight => kit != null ? kit.Rank("redlight") : 0;
        private int BigSign => kit != null ? kit.Rank("bigsign") : 0;
        private bool Riot => kit != null && kit.Rank("riot") > 0;
        private bool RushHour => kit != null && kit.Rank("rushhour") > 0;

        protected override float BaseCooldown => 0f;
        /// <summary>
        /// With RedLight rank 2 and an area multiplier of 1, the radius is 7 × 1.4 = 9.8. StopTime
        /// at that rank is 1.4 × 1.8 = 2.52 seconds.
        /// </summary>
        public float StopRadius => 7f * (1f + 0.2f * RedLight) * AreaMultiplier;
        public float StopTime => 1.4f * (1f + 0.4f * RedLight);
        /// <summary>
        /// At Level 5 with BigSign rank 1, GoRadius is 6.5 × 1.35 × 1.12 ≈ 9.83 and GoDamage is (26
        /// + 28) × 1.35 = 72.9.
        /// </summary>
        public float GoRadius => 6.5f * (1f + 0.35f * BigSign) * AreaMultiplier * (1f + 0.03f * (Level - 1));
        private float GoDamage => (26f + 7f * (Level - 1)) * (1f + 0.35f * BigSign);
        /// <summary>
        /// The wait shrinks by 0.06 per level but grows 15% per RedLight rank, then is divided by
        /// attack speed floored at 0.1. Level 5, rank 0 and speed 1.25 give 1.26 / 1.25 ≈ 1.01
        /// seconds.
        /// </summary>
        private float Wait => (1.5f - 0.06f * (Level - 1)) * (1f + 0.15f * RedLight) / Mathf.Max(0.1f, Stats.Get(StatType.AttackSpeed));
        public float CarDamage => 30f + 6f * (Level - 1);
        /// <summary>
        /// Two cars, a third from Level 5 on, plus ExtraProjectiles.
        /// </summary>
        private int Cars => 2 + (Level >= 5 ? 1 : 0) + ExtraProjectiles;

        public override string NextLevelDescription => "+7 GO damage, a wider sweep, a shorter wait";

        protected override void Awake()
        {
            base.Awake();
            // The kit is looked up once, on this object or its parents. The ranks, Halt, the light
            // mirroring and the animations all depend on it.
            kit = GetComponentInParent<CrossingGuardKit>();
        }

        private TrafficSign Sign()
        {
            // Walks from kit to rig to its "Sign" point to the TrafficSign there, returning null
            // as soon as any link is missing.
            var rig = kit != null ? kit.ModelRig : null;
            var point = rig != null ? rig.Point("Sign") : null;
            return point != null ? point.GetComponent<TrafficSign>() : null;
        }

        /// <summary>
        /// Runs the phase timer itself and doesn't call the base Update.
        /// </summary>
        protected override void Update()
        {
            if (!IsPlaying) return;
            timer -= Time.deltaTime;
            // Mirror the phase onto the kit every frame so pedestrians move to the right light.
            if (kit != null)
            {
                kit.Light = light;
                // Walk progress rises from 0 to 1 as its wait runs out, while Stop and Go fall
                // from 1 to 0. With phaseLength 1.5 and 0.6 seconds left, Walk reads 0.6 and Stop
                // would read 0.4.
                kit.LightProgress = light == CrossingGuardKit.Signal.Walk
                    ? 1f - Mathf.Clamp01(timer / phaseLength) : Mathf.Clamp01(timer / phaseLength);
            }
            if (timer > 0f) return;

            switch (light)
            {
                case CrossingGuardKit.Signal.Walk:
                    // Hold on a green if the whole cycle would catch nobody — no point halting an empty intersection.
                    if (AreaHits.Nearest(Owner.position, StopRadius) == null) { timer = 0.15f; break; }
                    Stop();
                    break;
                case CrossingGuardKit.Signal.Stop:
                    Go();
                    break;
                // Go, and any other light value, leads back to Walk. phaseLength is set inside the
                // Rearm call, so the new wait is what LightProgress scales by.
                default:
                    light = CrossingGuardKit.Signal.Walk;
                    timer = Rearm(timer, phaseLength = Wait, Time.deltaTime);
                    var sign = Sign();
                    if (sign != null) sign.Show(TrafficSign.Face.Stop);
                    if (kit != null) kit.RaiseSignal(light);
                    break;
            }
        }

        private void Stop()
        {
            light = CrossingGuardKit.Signal.Stop;
            timer = Rearm(timer, phaseLength = StopTime, Time.deltaTime);
            stopped.Clear();
            // StopTime is read once, so every enemy in this Stop gets the same hold. Halt adds
            // 0.15 seconds, so the hold lasts past the end of the Stop phase.
            float time = StopTime;
            AreaHits.ForEach(Owner.position, StopRadius, e =>
            {
                if (kit != null) kit.Halt(e, time + 0.15f);
                else e.Stun(time);
                stopped.Add(e);
            });
            Fx.Ring(Owner.position + Vector3.down * 0.9f + Vector3.up * 0.1f, CrossingGuardKit.StopRed, StopRadius * 0.5f, 28, 0.35f);
            DamagePopups.Spawn(Owner.position + Vector3.up * 2.4f, "STOP!", CrossingGuardKit.StopRed, 1.5f);
            Sfx.Play(SfxId.Whistle, 0.6f, 1f, 0.06f);
            var sign = Sign();
            if (sign != null) sign.Show(TrafficSign.Face.Stop);
            var animator = kit != null ? kit.ModelAnimator : null;
            if (kit != null && animator != null)
            {
                // Swing the sign at whatever it just stopped, or at the direction it's facing.
                var target = AreaHits.Nearest(Owner.position, StopRadius);
                animator.Play(ArmMoves.SignStop, true, target != null ? target.Position - Owner.position : Owner.forward);
                animator.Stomp(0.6f);
                animator.Throw(true, -175f, StopTime);
                animator.Throw(false, -95f, StopTime * 0.8f);
            }
            if (kit != null) kit.RaiseSignal(light);
        }

        private void Go()
        {
            // GoNow runs inside a Banking.Signal scope, after Banking.ReleaseAll.
            using (Banking.Signal())
            {
                Banking.ReleaseAll();
                GoNow();
            }
        }

        private void GoNow()
        {
            // Paired with the reset of EquipmentCombat.Current at the end of this method.
            BeginEquipmentAttack();
            light = CrossingGuardKit.Signal.Go;
            timer = Rearm(timer, phaseLength = 0.45f, Time.deltaTime);
            var origin = Owner.position;
            float radius = GoRadius, dmg = GoDamage;
            // Whistle Lanyard magnetises the XP already on the ground before the sweep lands.
            float grab = radius * (0.5f + 0.5f * EquipmentCombat.Stacks(EquipmentId.WhistleLanyard));
            if (EquipmentCombat.Has(EquipmentId.WhistleLanyard))
                foreach (var gem in XpGem.Active)
                    if ((gem.transform.position - origin).sqrMagnitude <= grab * grab) gem.Magnetize();
            bool riot = Riot;
            AreaHits.ForEach(origin, radius, e =>
            {
                // Any stun counts, not only this cycle's halt, and stunned enemies take 1.5 times
                // the damage.
                bool wasStopped = e.IsStunned;
                var away = e.Position - origin; away.y = 0f;
                // An enemy right on the origin has no outward direction, so a random one is used.
                away = away.sqrMagnitude > 0.01f ? away.normalized : Random.insideUnitSphere;
                DealDamage(e, dmg * (wasStopped ? 1.5f : 1f), away * 12f);
                // Riot throws only survivors that are neither bosses nor flying.
                if (riot && e.IsAlive && !e.IsBoss && !e.Definition.flying)
                {
                    e.Hurl(away * 13f, 0.4f, dmg * 0.4f, Stats, 300f);
                    if (kit != null) kit.RaiseLaunched(e, away);
                }
            });
            var gpos = origin + Vector3.down * 0.9f;
            Fx.Ring(gpos + Vector3.up * 0.15f, CrossingGuardKit.GoGreen, radius, 36, 0.55f);
            Fx.Ring(gpos + Vector3.up * 0.3f, new Color(1f, 1f, 1f, 0.7f), radius * 0.7f, 24, 0.35f);
            DamagePopups.Spawn(origin + Vector3.up * 2.4f, "GO!", CrossingGuardKit.GoGreen, 1.6f);
            Sfx.Play(SfxId.Bonk, 0.7f, 0.6f, 0.06f);
            Sfx.Play(SfxId.Whoosh, 0.6f, 0.6f, 0.06f);
            var sign = Sign();
            if (sign != null) sign.Show(TrafficSign.Face.Go);
            var animator = kit != null ? kit.ModelAnimator : null;
            if (kit != null && animator != null)
            {
                var target = AreaHits.Nearest(origin, radius);
                animator.Play(kit.GoMove, true, target != null ? target.Position - origin : Owner.forward);
                animator.Stomp(0.5f);
            }
            // Cars are sent after the sweep, so enemies it killed are removed in SendCars.
            if (RushHour) SendCars(origin);
            if (kit != null) kit.RaiseSignal(light);
            EquipmentCombat.Current = default;
        }

        /// <summary>
        /// One ghost car per stopped enemy still alive, to a cap: the closest threats first, and never two aimed
        /// within 25° of the same lane. Spare cars fan out evenly around the guard's facing.
        /// </summary>
        private void SendCars(Vector3 from)
        {
            lanes.Clear();
            // Dead or destroyed enemies leave the list, and the rest are sorted nearest first so
            // the cap keeps the closest lanes.
            stopped.RemoveAll(e => e == null || !e.IsAlive);
            stopped.Sort((a, b) =>
            {
                var da = a.Position - from; var db = b.Position - from;
                return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
            });
            foreach (var e in stopped)
            {
                var d = e.Position - from; d.y = 0f;
                // An enemy standing on the origin gives no direction and is skipped.
                if (d.sqrMagnitude < 0.01f) continue;
                d.Normalize();
                bool taken = false;
                foreach (var lane in lanes) if (Vector3.Angle(lane, d) < 25f) { taken = true; break; }
                if (taken) continue;
                lanes.Add(d);
                if (lanes.Count >= Cars) break;
            }
            // Unused cars fill in at i × 360 / Cars degrees from Owner.forward. With 3 cars and
            // one lane found, the spares go at 120° and 240°.
            for (int i = lanes.Count; i < Cars; i++) lanes.Add(Quaternion.Euler(0f, i * 360f / Cars, 0f) * Owner.forward);
            // Each car starts 2 units behind the origin on its lane, at the guard's feet, so it
            // drives through the guard's spot toward its target.
            foreach (var lane in lanes) GhostCar.Drive(from + Vector3.down * 0.9f - lane * 2f, lane, CarDamage, Stats);
            Sfx.Play(SfxId.Honk, 0.6f, 0.55f, 0.06f);
            DamagePopups.Spawn(from + Vector3.up * 3f, "RUSH HOUR!", CrossingGuardKit.Orange, 1.3f);
        }
    }
}
