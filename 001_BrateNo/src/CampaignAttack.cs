/*
 * Runs each campaign enemy's telegraphed attack as a loop. The loop waits out a cooldown, reserves
 * one of at most four global wind-up slots, shows a warning shape, optionally leaps, then checks
 * hits against every player and starts follow-up effects. The enemy model and a count of finished
 * attacks decide whether the warning is a fan, a lane, a ground circle, or none. Movement code
 * reads ModifyMovement and JumpOffset, and other systems read the Strike properties to see what is
 * coming. ResetAttack must assign an owner first, because Update cancels everything while the
 * owner is null or dead.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A telegraphed critical strike for campaign enemies and bosses.
    /// </summary>
    public sealed class CampaignAttack : MonoBehaviour
    {
        /// <summary>
        /// Instances add themselves in OnEnable and remove themselves in OnDisable. ResetStatics
        /// clears this list along with the slot count.
        /// </summary>
        public static readonly List<CampaignAttack> All = new List<CampaignAttack>();

        const float LeapTime = 0.65f;
        const float LaneHalf = 1.6f;
        const float LimbHalf = 1.8f;
        const float WarningBoss = 1.35f;
        const float WarningRegular = 0.9f;
        const float FanLift = 0.15f;
        const float LaneRange = 22f;
        const float SlamRange = 60f;
        const float SupportRange = 12f;
        const float ChainPeriod = 3f;

        Enemy owner;
        LineRenderer tell;
        AttackZone zone;
        LineRenderer tethers;
        float supportUntil;
        float timer;
        float cooldown;
        float dashTime;
        float hazardTime;
        Vector3 dashDirection;
        Vector3 from;
        Vector3 target;
        bool winding;
        bool leaping;
        bool lateInside;
        int cycle;
        /// <summary>
        /// Counts wind-ups in progress across all instances. The reserved flag records that this
        /// instance holds one of them, so Cancel releases each slot exactly once.
        /// </summary>
        static int active;
        bool reserved;
        readonly Enemy[] supported = new Enemy[3];
        readonly int[] supportedLives = new int[3];

        public void ModifyMovement(ref Vector3 direction, ref float speed)
        {
            // A leaper's dash speed covers the whole distance from start to target in LeapTime, so
            // 13 units give 13 / 0.65 = 20 units per second. Other enemies dash at 3.5 times their
            // speed.
            if (dashTime > 0f) { direction = dashDirection; speed = Leap ? Vector3.Distance(from, target) / LeapTime : owner.Speed * 3.5f; }
            else if (Recovering) speed *= 0.35f;
        }
        bool Leap => owner.Definition.model == EnemyModel.Falseborn || owner.Definition.model == EnemyModel.BelfryFiend;
        /// <summary>
        /// The leap height follows a sine arc that peaks at 3 units halfway through. With the timer
        /// at 0.325, the phase is 0.5 and the height is 3.
        /// </summary>
        public float JumpOffset => leaping ? Mathf.Sin(Mathf.Clamp01(1f - timer / LeapTime) * Mathf.PI) * 3f : 0f;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetStatics()
        { active = 0; All.Clear(); }
        public bool Preparing => winding && !leaping;
        /// <summary>
        /// A strike sets the cooldown to 4, so this slowdown lasts its first 1.5 s. Cooldowns of
        /// 1.5 or 2 are never above 2.5, so they bring no slowdown.
        /// </summary>
        public bool Recovering => !winding && cooldown > 2.5f;

        public bool Telegraphing => owner != null && ((winding && (Slam || Lane)) || hazardTime > 0f);
        public bool StrikeIsLane => hazardTime > 0f || Lane;
        public Vector3 StrikeFrom => from;
        public Vector3 StrikeAt => target;
        public float StrikeReach => hazardTime > 0f ? LimbHalf : Lane ? LaneHalf : Radius;
        /// <summary>
        /// Before a leaper takes off, LeapTime is added, because the hit lands only after the leap.
        /// </summary>
        public float StrikeIn => hazardTime > 0f ? hazardTime : timer + (Leap && !leaping ? LeapTime : 0f);
        void OnEnable() { if (!All.Contains(this)) All.Add(this); }

        public void ResetAttack(Enemy enemy)
        {
            // Cancel runs first, so a slot still held from an earlier owner is released.
            Cancel(); dashTime = 0f; hazardTime = 0f; owner = enemy; timer = 0f; cycle = 0;
            // The random starting cooldown spreads out the first attacks of enemies that are reset
            // together.
            cooldown = Random.Range(1f, 3f); supportUntil = 0f;
            for (int i = 0; i < 3; i++) supported[i] = null;
            if (tell == null)
            {
                GameObject g = new GameObject("Attack warning"); g.transform.SetParent(transform, false);
                tell = g.AddComponent<LineRenderer>(); tell.useWorldSpace = true;
                tell.sharedMaterial = Prims.UnlitMat(AttackZone.Red); tell.startWidth = tell.endWidth = 0.1f; tell.enabled = false;
            }
        }

        void OnDisable()
        { All.Remove(this); Cancel(); if (tethers != null) tethers.enabled = false; }
        void OnDestroy()
        { if (zone != null) Destroy(zone.gameObject); }

        void Cancel()
        {
            // The Max guard keeps the shared count from going below zero.
            if (reserved) { active = Mathf.Max(0, active - 1); reserved = false; }
            winding = false; leaping = false; lateInside = false; hazardTime = 0f; dashTime = 0f;

            // The Flash material a lane may have switched to is set back to Red.
            if (tell != null) { tell.enabled = false; tell.sharedMaterial = Prims.UnlitMat(AttackZone.Red); }
            if (zone != null) zone.Hide();
        }

        /// <summary>
        /// Shapes can change with cycle. UnbornSky fans on even cycles, and Gatehound fans on
        /// cycles 1, 4, 7 and so on. Gatehound is also always a lane, so on those cycles both flags
        /// hold, and the code tests Fan first.
        /// </summary>
        bool Fan => owner.Definition.model == EnemyModel.Cagebearer || owner.Definition.model == EnemyModel.StarvedSeraph || owner.Definition.model == EnemyModel.OrbitingEyes
            || (owner.Definition.model == EnemyModel.UnbornSky && cycle % 2 == 0) || (owner.Definition.model == EnemyModel.Gatehound && cycle % 3 == 1);
        /// <summary>
        /// Mother uses a lane on cycles 1, 4, 7 and so on, and is a slam or fan on other cycles.
        /// </summary>
        bool Lane => (owner.Definition.model == EnemyModel.RatKing && cycle % 2 == 0) || (owner.Definition.model == EnemyModel.Mother && cycle % 3 == 1)
            || (owner.Definition.model == EnemyModel.Procession && cycle % 2 == 1)
            || owner.Definition.model == EnemyModel.Chainbound || owner.Definition.model == EnemyModel.AntleredPursuer || owner.Definition.model == EnemyModel.GallowsHound
            || owner.Definition.model == EnemyModel.ChoirWailer || owner.Definition.model == EnemyModel.VeiledStalker || owner.Definition.model == EnemyModel.MothersHand
            || owner.Definition.model == EnemyModel.Gatehound || owner.Definition.model == EnemyModel.Gaoler;
        float Radius => owner.IsBoss ? 4.5f : 2.4f;
        /// <summary>
        /// AshDeacon has no shape at all. Its strike deals no hit and instead supports nearby
        /// allies.
        /// </summary>
        bool Slam => !Fan && !Lane && owner.Definition.model != EnemyModel.AshDeacon;

        void Update()
        {
            if (owner == null || !owner.IsAlive) { Cancel(); return; }
            GameManager game = GameManager.Instance;
            PlayerTarget pt = PlayerTargets.Nearest(owner.Position);
            // Returns without cancelling, so a paused or inactive world keeps the attack's state.
            if (game == null || !game.WorldActive || !pt.Valid) return;
            // Any interruption drops the attack and sets a fixed 2 s cooldown.
            if (owner.IsStunned || owner.IsHurled || owner.Dormant || owner.HasGoal || owner.IsLeaping)

            { Cancel(); cooldown = 2f; return; }
            float dt = Time.deltaTime; dashTime = Mathf.Max(0f, dashTime - dt);
            if (tethers != null)
            {
                tethers.enabled = Time.time < supportUntil;
                for (int i = 0; i < 3; i++)
                {
                    tethers.SetPosition(i * 2, owner.Position);
                    // A tether collapses onto the owner once its enemy is gone, dead, or its Life
                    // no longer matches the value recorded at support time.
                    tethers.SetPosition(i * 2 + 1, supported[i] != null && supported[i].IsAlive && supported[i].Life == supportedLives[i] ? supported[i].Position : owner.Position);
                }
            }
            // Lingering lane hazard along the start-to-target segment. Each player's feet are
            // projected onto the segment. With the segment from (0,0,0) to (10,0,0) and the player
            // at (4,0,1), the closest point is (4,0,0), at distance 1, which is less than 1.8, so
            // the player is hit.
            if (hazardTime > 0f)
            {
                hazardTime -= dt;
                Vector3 span = target - from;
                foreach (PlayerTarget player in PlayerTargets.All)
                {
                    if (!player.Valid) continue;
                    Vector3 feet = player.Position; feet.y = from.y;
                    Vector3 closest = from + span * Mathf.Clamp01(Vector3.Dot(feet - from, span) / Mathf.Max(0.01f, span.sqrMagnitude));
                    if (Vector3.Distance(feet, closest) < LimbHalf)
                    {
                        // Chainbound slows a player on every frame they stand inside. Other models
                        // hurt only on the frame the hazard ends.
                        if (owner.Definition.model == EnemyModel.Chainbound) player.HazardSlow(0.15f);
                        else if (hazardTime <= 0f) player.Hurt(owner.Damage, owner);
                    }
                }
                if (hazardTime <= 0f) tell.enabled = false;
            }
            if (!winding)
            {
                cooldown -= dt;
                // A wind-up starts only when the cooldown has run out, fewer than four wind-ups
                // are active, and the nearest player is within 24 units (for bosses or fans) or
                // within 12.
                if (cooldown > 0f || active >= 4 || Vector3.Distance(pt.Position, owner.Position) > ((owner.IsBoss || Fan) ? 24f : 12f)) return;
                reserved = true;
                active++; winding = true; timer = owner.IsBoss ? WarningBoss : WarningRegular;
                // The target is flattened to the start height, so all later distance tests work in
                // that plane.
                from = owner.FeetPosition + Vector3.up * FanLift; target = pt.Position; target.y = from.y;

                // The lane reaches 4 units past the player, up to 22 units. A player 10 units away
                // gives a 14-unit lane, and one 20 units away gives 22.
                if (Lane) { Vector3 aim = (target - from).normalized; target = from + aim * Mathf.Min(LaneRange, Vector3.Distance(target, from) + 4f); }
                tell.enabled = Fan || Lane; Vector3 edge = target;
                if (Fan) AttackZone.LayFan(tell, from, target, FanLift);
                else if (Lane) AttackZone.LayLane(tell, from, target, LaneHalf, FanLift);
                else if (Slam)
                {
                    // The circle sits at the ground point World.Standing gives for the player,
                    // lowered by one unit. The zone is told not to strike on its own, because
                    // Update triggers its strike.
                    edge = World.Standing(pt.Position, SlamRange) + Vector3.down;
                    if (zone == null) zone = AttackZone.Make("Attack warning zone");
                    // The shown duration includes the leap, so the zone's end lines up with the
                    // real hit.
                    zone.Show(edge, Radius, timer + (Leap ? LeapTime : 0f), false);
                }
                if (Fan || Lane || Slam) CoopWorld.Tell(owner, Fan ? CoopWorld.TellShape.Fan : Lane ? CoopWorld.TellShape.Lane : CoopWorld.TellShape.Circle, from, edge, Radius, timer + (Leap ? LeapTime : 0f));
                Fx.Burst(FxKind.Spark, owner.Position + Vector3.up * 0.4f, AttackZone.Red, 6, 2.5f, 0.12f, 0.35f, 0.1f);
                Sfx.Play(SfxId.Growl, 0.25f, owner.IsBoss ? 0.65f : 1.3f, 0.05f);

                return;
            }
            timer -= dt;
            // During the last BonkBack.Window seconds of a slam or lane, the lane warning flashes.
            // The code also notes whether the local player was ever inside, and for leapers this
            // starts only once they are airborne.
            if ((Slam || Lane) && !Fan && (!Leap || leaping) && timer <= BonkBack.Window && BonkBack.On)
            {
                if (Lane && tell != null) tell.sharedMaterial = Prims.UnlitMat(AttackZone.Flash);
                if (Inside(PlayerTargets.Local)) lateInside = true;
            }
            if (timer > 0f) return;
            // For a leaper, the first expiry starts the leap and restarts the timer, and the hit
            // resolves on the second expiry.
            if (Leap && !leaping) { leaping = true; timer = LeapTime; dashTime = LeapTime; dashDirection = (target - from).normalized; return; }
            if (Slam && zone != null) zone.Strike();
            // A player who was inside during the late window and is now outside triggers
            // BonkBack.Perfect.
            if (lateInside && PlayerTargets.Local.Valid && !Inside(PlayerTargets.Local)) BonkBack.Perfect(owner);
            lateInside = false;
            Vector3 heading = target - from;
            foreach (PlayerTarget player in PlayerTargets.All)
            {
                if (!player.Valid) continue;
                Vector3 feet = player.Position; feet.y = from.y;
                // A lane tests the closest point on its segment, and every other shape tests the
                // wind-up target. The hit radius is added, and players more than 3.5 units above
                // or below are ignored.
                Vector3 closest = Lane ? from + heading * Mathf.Clamp01(Vector3.Dot(feet - from, heading) / Mathf.Max(0.01f, heading.sqrMagnitude)) : target;
                if (!Fan && owner.Definition.model != EnemyModel.AshDeacon && Vector3.Distance(feet, closest) < (Lane ? LaneHalf : Radius) + player.HitRadius && Mathf.Abs(player.Position.y - from.y) < 3.5f)
                    player.Hurt(owner.Damage, owner);
            }
            // A fan deals no direct hit. It fires three projectiles along the same -25, 0 and +25
            // degree directions that LayFan drew.
            if (Fan)
            {
                Vector3 aim = (target - from).normalized;
                for (int i = -1; i <= 1; i++)
                    HostileProjectile.Fire(owner, from + Vector3.up * 0.8f, Quaternion.Euler(0f, i * 25f, 0f) * aim, HostileProjectile.Look.Ember);
            }
            // The count is raised after the hit is resolved, so the next wind-up chooses its shape
            // from the new value.
            cycle++;
            if (owner.Definition.model == EnemyModel.AshDeacon)
            {
                // Supports up to three nearby non-boss enemies for 3 s and records each one's Life
                // for the tether check.
                int found = 0;
                foreach (Enemy other in EnemyRegistry.All)
                    if (other != owner && !other.IsBoss && Vector3.Distance(other.Position, owner.Position) < SupportRange && found < 3)
                    {
                        other.SupportBy(owner, 3f); supported[found] = other; supportedLives[found] = other.Life; found++;
                    }
                for (int i = found; i < 3; i++) supported[i] = null;
                if (tethers == null)
                {
                    GameObject g = new GameObject("Support tethers"); g.transform.SetParent(transform, false);
                    tethers = g.AddComponent<LineRenderer>(); tethers.useWorldSpace = true; tethers.sharedMaterial = Prims.GlowMat(new Color(0.4f, 1f, 0.6f));
                    // Six points, one pair for each tether.
                    tethers.positionCount = 6; tethers.startWidth = tethers.endWidth = 0.08f;
                }
                supportUntil = Time.time + 3f;
            }
            // Every third strike, a boss summons, but only below the enemy cap: the stage limit
            // when a director exists and the owner is not a warden, and 30 otherwise.
            if (owner.IsBoss && cycle % 3 == 0)
            {
                if (EnemyRegistry.All.Count < ((StageDirector.Current != null && !owner.IsWarden) ? StageDirector.Current.BossSummonLimit : 30))
                {
                EnemySpawner spawner = Object.FindAnyObjectByType<EnemySpawner>();
                int summons = owner.Definition.model == EnemyModel.RatKing && CastleRooms.KingsHeartBurned ? 1 : 3;
                if (spawner != null) for (int i = 0; i < summons; i++)
                {
                    // The summons stand 4 units apart and 5 units back on the z axis. For three
                    // summons, the x offsets are -4, 0 and +4.
                    Vector3 spot = from + new Vector3((i - (summons - 1) * 0.5f) * 4f, 0f, -5f);
                    if (World.InBounds(spot, 2f) && World.TryGround(spot, from.y, out float floor))
                    {
                        spot.y = floor;
                        Enemy guard = spawner.Spawn(CampaignDefinition.Enemy(owner.Definition.model == EnemyModel.RatKing ? EnemyModel.GraveRat : EnemyModel.AshDeacon, false), spot, false, false);
                        guard.EquipmentNoReward = true;
                    }
                }
                }
            }
            // The model is read before Cancel. Cancel clears the dash and hazard times, so the
            // follow-ups below must be set after it.
            EnemyModel model = owner.Definition.model; owner.Expose(owner.IsBoss ? 0.5f : 0.25f, 1.5f); Cancel();
            if (model == EnemyModel.GraveRat || model == EnemyModel.GallowsHound || model == EnemyModel.AntleredPursuer || model == EnemyModel.RatKing || model == EnemyModel.VeiledStalker)
            { dashTime = 0.5f; dashDirection = (target - from).normalized; }
            if (model == EnemyModel.Chainbound)
            { hazardTime = ChainPeriod; tell.enabled = true; CoopWorld.Tell(owner, CoopWorld.TellShape.Lane, from, target, LaneHalf, hazardTime); }
            if (model == EnemyModel.VeiledStalker)
            { hazardTime = 1.2f; tell.enabled = true; CoopWorld.Tell(owner, CoopWorld.TellShape.Lane, from, target, LaneHalf, hazardTime); }
            // SplitBloomjaw's gaps alternate. After the cycle count becomes odd the cooldown is
            // 1.5 s, and otherwise it is 4 s.
            cooldown = owner.Definition.model == EnemyModel.SplitBloomjaw && cycle % 2 == 1 ? 1.5f : 4f;
        }
        /// <summary>
        /// Uses the same hit test as the strike, and also skips players who are not alive.
        /// </summary>
        bool Inside(PlayerTarget pt)
        {
            if (!pt.Valid || !pt.Alive) return false;
            Vector3 feet = pt.Position; feet.y = from.y; Vector3 heading = target - from;
            Vector3 closest = Lane ? from + heading * Mathf.Clamp01(Vector3.Dot(feet - from, heading) / Mathf.Max(0.01f, heading.sqrMagnitude)) : target;
            return Vector3.Distance(feet, closest) < (Lane ? LaneHalf : Radius) + pt.HitRadius && Mathf.Abs(pt.Position.y - from.y) < 3.5f;
        }
    }
}
