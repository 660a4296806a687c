/*
 * Runs a boss hunt in which one enemy comes alive at a randomly picked statue and runs between
 * preset stops, keeping away from the player, while it drops short-lived blood marks and spawns
 * other enemies behind it according to the distance it covers. OnTick turns the boss's health
 * fraction into a stage through the stages thresholds. Crossing a threshold stuns the boss and
 * sends it either to a fresh stop or, at the final stage, to standPoint, where it stops and holds
 * its ground. Rise runs on begin, on resume, and on any tick where the boss is missing and done[0]
 * is unset. Pause despawns the boss and shows the statue again, but keeps stage, so the boss comes
 * back at that stage's starting health.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo {
    /// <summary>
    /// The Mourner. One of the gate's statues, picked at random, comes down alive and runs through the graveyard,
    /// tearing graves open as it passes and leaving its blood behind. At each health stage it reels and runs
    /// again, and at the last it makes for the <b>royal antechamber</b> and turns at bay there.
    /// </summary>
    public sealed class MournerEvent : SealEvent {
        /// <summary>
        /// Body and head are hidden together while the boss is up. They are shown again on pause,
        /// and on end unless done[0] is set.
        /// </summary>
        public struct Statue { public Transform body; public Transform head; }
        [Tooltip("The statues it may come down from (one is picked each time it rises).")]
        public Statue[] statues;

        [Tooltip("Its health, before threat and difficulty.")] public float health = 2400f;
        public float damage = 16f;
        [Tooltip("How fast it runs (m/s, before threat).")] public float speed = 6.0f;
        /// <summary>
        /// OnTick reads only the first two entries: above stages[0] is stage 0, above stages[1] is
        /// stage 1, anything lower is stage 2. With the defaults, a fraction of 0.55 gives stage 1.
        /// </summary>
        [Tooltip("Its share of health left when it reels and runs again, then when it makes its last stand.")]
        public float[] stages = { 0.70f, 0.40f };
        [Tooltip("How far it runs from one stop to the next (m).")] public float hopMin = 18f, hopMax = 55f;
        [Tooltip("It tears a grave open every this many metres it runs, and this many come out.")]
        public float graveEvery = 12f;
        public int graveMin = 2, graveMax = 4;
        [Tooltip("Its graves may fill the graveyard to this × its usual living ceiling.")]
        public float burstCeiling = 1.2f;
        [Tooltip("Its speed × this once it turns at bay.")] public float standSpeed = 0.55f;
        [Tooltip("Where it may run: open ground across the graveyard (the paths' crossings and ends, in among the " +
                 "plots, behind the tombs).")] public Vector3[] stops;
        [Tooltip("Where it turns at bay (the royal antechamber).")] public Vector3 standPoint;
        [Tooltip("A drop of its blood every this many metres it runs, lasting trailSeconds.")]
        public float trailEvery = 2f, trailSeconds = 25f;

        private EnemyDefinition definition;
        private Material skin;
        /// <summary>
        /// Navigation fields keyed by stop index. A failed fill is cached as null, so that stop is
        /// never filled again.
        /// </summary>
        private readonly Dictionary<int, int[]> fields = new Dictionary<int, int[]>();
        /// <summary>
        /// -1 means none. statue stays -1 when statues is empty, so ShowStatue does nothing and
        /// Rise uses ringCenter.
        /// </summary>
        private int statue = -1, stop = -1, prevStop = -1;
        private int stage;
        private bool bayRun, atBay;
        /// <summary>
        /// runSinceGrave and runSinceDrop add up horizontal metres run since the last grave or
        /// drop. stuckClock and bestToGoal detect a lack of progress toward a stop. bayClock times
        /// the run to standPoint.
        /// </summary>
        private float runSinceGrave, runSinceDrop, stuckClock, bestToGoal, bayClock;
        private Vector3 lastPos;
        private int[] standField;

        private const int Slot = 0;
        private static readonly Color Stone = new Color(0.62f, 0.64f, 0.6f);
        private static readonly Color StoneGlow = new Color(0.55f, 0.95f, 0.8f);
        private static readonly Color BloodColor = new Color(0.55f, 0.04f, 0.03f);
        private static readonly Color Dirt = new Color(0.17f, 0.12f, 0.08f);
        private static readonly Color Fog = new Color(0.45f, 0.55f, 0.52f);
        private static readonly Color Call = new Color(0.6f, 1f, 0.85f);
        private static readonly Color Lapse = new Color(0.7f, 0.85f, 1f);

        /// <summary>
        /// Built once on first use from the current field values, so later edits to health, damage
        /// or speed do not reach it.
        /// </summary>
        private EnemyDefinition Definition {
            get {
                EnemyDefinition d = definition;
                if (d == null) {
                    definition = d = new EnemyDefinition {
                        name = "The Mourner", model = EnemyModel.VeiledStalker, scale = 1.15f,
                        health = health, damage = damage, speed = speed, xp = 60f, spawnWeight = 0f
                    };
                }
                return d;
            }
        }
        /// <summary>
        /// Null both when the slot is empty and when its enemy is dead, so callers treat absence
        /// and death alike.
        /// </summary>
        private Enemy Mourner => required[0] != null && required[0].IsAlive ? required[0] : null;
        /// <summary>
        /// The health fraction the current stage begins at: 1 for stage 0, then 0.70 and 0.40 with
        /// the defaults. The index is clamped so a short stages array cannot overrun.
        /// </summary>
        private float StageStart => stage == 0 ? 1f : stages[Mathf.Min(stage - 1, stages.Length - 1)];

        public override string Title => "THE MOURNER";
        /// <summary>
        /// Mathf.Min caps the count at 2, so stages 1 and 2 both read FLIGHT 2 / 2 until the tomb
        /// run starts.
        /// </summary>
        public override string Step => !atBay && !bayRun ? "FLIGHT " + Mathf.Min(stage + 1, 2) + " / 2" : "AT BAY";
        public override float Progress01 {
            // At 960 of 2400 health the fraction is 0.4, so progress is 0.6. With no live boss,
            // the stage's starting fraction stands in.
            get { Enemy e = Mourner; return 1f - (e != null ? Mathf.Clamp01(e.Health / Mathf.Max(1f, e.MaxHealth)) : StageStart); }
        }

        private float DistanceToIt {
            get { Enemy e = Mourner; Player p = Player.Instance; return e != null && p != null ? Flat(e.Position, p.Position) : 0f; }
        }
        public override string Detail {
            get {
                float away = AwayLeft;
                // A non-negative AwayLeft outranks every other line.
                if (away >= 0f) return "RETURN TO " + arenaName + "  ·  " + Mathf.CeilToInt(away) + "s";
                if (Mourner == null) return "the statues watch...";
                if (atBay) return "it turns at bay: slay it";
                if (bayRun) return "it makes for the royal tomb  ·  " + Mathf.RoundToInt(DistanceToIt) + " m";
                return "it flees: follow the blood  ·  " + Mathf.RoundToInt(DistanceToIt) + " m";
            }
        }
        protected override string ActiveLine =>
            !atBay ? (bayRun ? "the Mourner makes for the royal tomb: after it"
                             : "hunt the Mourner through the graves (" + Mathf.RoundToInt(DistanceToIt) + " m)")
                   : "slay the Mourner in the royal antechamber";
        protected override string PausedLine => "the Mourner has gone back to its plinth. Go back to the graveyard to take up the hunt";
        protected override string LapseLine => "the hunt is lost";

        /// <summary>
        /// Ignores height, so reaching a stop or measuring a run uses x and z only.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        protected override void OnBegin() {
            CoopWorld.Banner(Director, Title, "One of them was never stone. Hunt it down.", true);
            Stingers.Play(StingerId.Screech, 0.9f, 0.7f);
            Stingers.Play(StingerId.Bell, 0.6f, 0.75f);
            // Resetting stage before Rise makes the first rise start at full health and head for a
            // stop.
            stage = 0;
            Rise();
        }

        /// <summary>The statue comes down and is alive again, where it stood (or at the ring's centre).</summary>
        private void Rise() {
            if (statues != null && statues.Length > 0) statue = Random.Range(0, statues.Length);
            // A statue with no body, or no statues at all, puts the boss at ringCenter.
            Vector3 at = statue >= 0 && statues[statue].body != null ? statues[statue].body.position : ringCenter;
            Enemy e = SpawnMarked(Slot, Definition, at, false);
            // If spawning fails, Mourner stays null, and the next OnTick calls Rise again.
            if (e == null) return;
            ShowStatue(false);
            e.SkipEmerge();
            // One material is made and reused on every later rise.
            if (skin == null) skin = StoneSkin(e);
            e.SetSkin(skin);
            // Damage taken within the current stage is not kept across a pause. A stage 1 rise
            // restarts at 70%.
            if (StageStart < 1f) e.SetHealthFraction(StageStart);
            e.Stun(1.2f);
            Fx.Burst(FxKind.Debris, at + Vector3.up * 1.5f, Stone, 30, 5f, 0.25f, 1.2f, 0.8f);
            Fx.Burst(FxKind.Puff, at + Vector3.up, Fog, 16, 2f, 1.4f, 1.6f, 0.8f);
            Stingers.PlayAt(StingerId.Grind, at, 1f, 50f, 0.8f, AudioBus.Effects);
            // Resetting lastPos keeps the jump from the old body's position out of the run
            // tallies.
            lastPos = e.Position;
            runSinceGrave = runSinceDrop = 0f;
            stop = prevStop = -1;
            bayRun = atBay = false;
            // A boss that rises at stage 2 goes straight to the tomb instead of fleeing.
            if (stage >= 2) MakeForTheTomb(e); else NextStop(e);
        }

        private void ShowStatue(bool on) {
            if (statue < 0 || statues == null) return;
            if (statues[statue].body != null) statues[statue].body.gameObject.SetActive(on);
            if (statues[statue].head != null) statues[statue].head.gameObject.SetActive(on);
        }

        private static Material StoneSkin(Enemy e) {
            // Copies the species' normal material and tints whichever of the colour properties its
            // shader has.
            Material m = new Material(e.Species.Rig.Normal) { name = "The Mourner" };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Stone);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Stone);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", StoneGlow * 2f);
            return m;
        }

        protected override void OnTick(float dt) {
            // done[0] is checked before the boss's presence, so a finished event completes instead
            // of rising again.
            if (done[0]) { Complete(); return; }
            Enemy e = Mourner;
            if (e == null) { Rise(); return; }
            // Max(1, ...) keeps a zero MaxHealth from dividing by zero.
            float frac = e.Health / Mathf.Max(1f, e.MaxHealth);
            // With one stages entry, both tests read stages[0], so the stage jumps from 0 straight
            // to 2.
            int target = frac > stages[0] ? 0 : frac > stages[Mathf.Min(1, stages.Length - 1)] ? 1 : 2;
            // The stage only ever rises, and it can skip one. A fall from 0.75 to 0.35 in one tick
            // reels once, straight into the tomb run. The return skips steering for this tick.
            if (target > stage) { stage = target; Reel(e); return; }
            // Stunned or at bay, it neither steers nor leaves blood or graves.
            if (atBay || e.IsStunned) return;

            if (bayRun) {
                bayClock += dt;
                // It turns at bay within 3 m of standPoint or after 20 s, whichever comes first,
                // so a blocked route still ends.
                if (Flat(e.Position, standPoint) < 3f || bayClock > 20f) { StandAtBay(e); }
            } else if (!e.HasGoal || stop < 0 || Flat(e.Position, stops[stop]) < 3f) {
                NextStop(e);
            } else {
                float d = Flat(e.Position, e.Goal);
                // Only a gain of more than 2 m on the best distance counts as progress. Going from
                // 30 to 28.5 m does not, and 4 s of this picks another stop.
                if (d < bestToGoal - 2f) { bestToGoal = d; stuckClock = 0f; }
                else if ((stuckClock += dt) > 4f) NextStop(e);   // stuck behind a tomb: take another run
            }

            Vector3 p = e.Position;
            float d2 = Flat(p, lastPos); lastPos = p;
            // Each tally resets to 0 instead of subtracting the threshold, so any overshoot is
            // dropped and there is at most one drop and one grave per tick.
            runSinceDrop += d2; runSinceGrave += d2;
            if (runSinceDrop >= trailEvery) { runSinceDrop = 0f; Drop(p); }
            if (runSinceGrave >= graveEvery) { runSinceGrave = 0f; TearGrave(e); }
        }

        /// <summary>The next stop: reachable open ground far from the party, a real distance on.</summary>
        private void NextStop(Enemy e) {
            Player p = Player.Instance;
            // With no player, distance is scored from ringCenter.
            Vector3 me = e.Position, hunter = p != null ? p.Position : ringCenter;
            CampaignNavigation nav = CampaignNavigation.Current;
            int pick = -1; float best = float.MinValue;
            // Prefer a stop within the hop range; fall back to any reachable one.
            for (int pass = 0; pass < 2 && pick < 0; pass++) {
                for (int i = 0; i < stops.Length; i++) {
                    // Skipping the current and previous stops stops it bouncing back. With two or
                    // fewer stops this can leave nothing to pick.
                    if (i == stop || i == prevStop) continue;
                    float hop = Flat(stops[i], me);
                    if (pass == 0 && (hop < hopMin || hop > hopMax)) continue;
                    if (nav != null && !nav.Reachable(stops[i] + Vector3.up)) continue;
                    // Distance from the player plus up to 15 m of chance. A stop 30 m away beats
                    // one 40 m away only when its roll is more than 10 m higher.
                    float score = Flat(stops[i], hunter) + Random.Range(0f, 15f);   // farther from the party, with luck
                    if (score > best) { best = score; pick = i; }
                }
            }
            // The goal is left as it was, so the boss keeps its old target or stands.
            if (pick < 0) return;   // nowhere reachable: hold
            prevStop = stop;
            stop = pick;
            e.SetGoal(stops[stop], Field(stop));
            // The stuck check restarts from the full distance to the new stop.
            stuckClock = 0f; bestToGoal = Flat(me, stops[stop]);
        }

        /// <summary>The ground field toward one stop, cached: several stops are reached from many points.</summary>
        private int[] Field(int i) {
            CampaignNavigation nav = CampaignNavigation.Current;
            if (nav == null) return null;
            if (fields.TryGetValue(i, out int[] f)) return f;
            f = nav.NewField();
            // A fill that fails yields a null field, which SetGoal then receives.
            if (f != null && !nav.Fill(stops[i] + Vector3.up, f)) f = null;
            fields[i] = f;
            return f;
        }

        /// <summary>At each health stage: it reels, screams, and runs again.</summary>
        private void Reel(Enemy e) {
            // The stun keeps OnTick from steering for a moment after the scream.
            e.Stun(1f);
            Fx.Burst(FxKind.Puff, e.Position, Fog, 30, 3f, 1.8f, 2f, 1.2f);
            Stingers.PlayAt(StingerId.Shriek, e.Position, 1f, 50f, 0.8f, AudioBus.Effects);
            if (stage >= 2) { Callout("IT MAKES FOR THE ROYAL TOMB", Call, 2.2f); MakeForTheTomb(e); }
            else { Callout("THE MOURNER FLEES AGAIN", Call, 2.2f); NextStop(e); }
        }

        private void MakeForTheTomb(Enemy e) {
            bayRun = true; bayClock = 0f;
            CampaignNavigation nav = CampaignNavigation.Current;
            // Built once and kept across rises. If the fill fails, it stays null and is tried
            // again on the next tomb run.
            if (standField == null && nav != null) {
                standField = nav.NewField();
                if (standField != null && !nav.Fill(standPoint + Vector3.up, standField)) standField = null;
            }
            e.SetGoal(standPoint, standField);
        }

        private void StandAtBay(Enemy e) {
            bayRun = false; atBay = true;
            // Clearing the goal, and atBay skipping OnTick's steering, leaves the boss free to
            // fight where it stands.
            e.ClearGoal();
            e.Empower(standSpeed, 1f);
            Callout("THE MOURNER TURNS AT BAY", Call, 2.4f);
            Stingers.PlayAt(StingerId.Scream, e.Position, 1f, 60f, 0.8f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.3f);
        }

        /// <summary>A drop of its blood: it lies where it ran, lasting.</summary>
        private void Drop(Vector3 at) {
            float y;
            // Without ground below, no mark is made, yet the tally has already reset.
            if (!World.TryGround(at, at.y, out y)) return;
            // Parented under the Director and destroyed after trailSeconds.
            GameObject g = Prims.Make(PrimitiveType.Cube, BloodColor, Director.transform,
                "Mourner's Blood", false, true);
            g.transform.SetPositionAndRotation(
                new Vector3(at.x + Random.Range(-0.3f, 0.3f), y + 0.03f, at.z + Random.Range(-0.3f, 0.3f)),
                Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            g.transform.localScale = new Vector3(Random.Range(0.4f, 0.8f), 0.04f, Random.Range(0.4f, 0.8f));
            g.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Object.Destroy(g, trailSeconds);
        }

        /// <summary>It tears a grave open behind it as it runs: earth flies, the dead come out, and it runs on.</summary>
        private void TearGrave(Enemy e) {
            // The ceiling is checked once per tear, not per spawn, so one tear can add its full
            // count when just under the cap.
            if (SealEvent.Spawner == null || EnemyRegistry.All.Count >= Ceiling) return;
            // Aims 2.5 m opposite its heading to the goal. With no goal, or a goal almost straight
            // above, it uses world forward instead.
            Vector3 behind = e.HasGoal ? (e.Goal - e.Position) : Vector3.forward;
            behind.y = 0f;
            Vector3 at = e.Position - (behind.sqrMagnitude > 0.01f ? behind.normalized : Vector3.forward) * 2.5f;
            Fx.Burst(FxKind.Debris, at, Dirt, 22, 7f, 0.22f, 1.1f, 0.4f);
            Fx.Burst(FxKind.Puff, at + Vector3.up * 0.3f, Dirt * 0.8f, 8, 2f, 1.2f, 1.4f, 0.4f);
            Stingers.PlayAt(StingerId.Burst, at, 1f, 30f, Random.Range(0.8f, 1.1f), AudioBus.Effects);
            // The integer Random.Range excludes its max, so +1 makes graveMax inclusive: 2 to 4
            // with the defaults.
            int n = Random.Range(graveMin, graveMax + 1);
            for (int i = 0; i < n; i++) {
                // A spot that cannot be placed skips just that one spawn.
                if (!TryPlace(at, 2.5f, out Vector3 s)) continue;
                EnemyDefinition def = SealEvent.Spawner.PickSpecies();
                // With no species to pick, the rest of the tear is abandoned.
                if (def == null) return;
                SealEvent.Spawner.Spawn(def, s, SealEvent.Spawner.RollElite());
            }
        }

        /// <summary>
        /// A base of 20, pressure 1 and burstCeiling 1.2 give 24, lowered to maxAlive if that is
        /// smaller. With no spawner it is 0, which also blocks tearing.
        /// </summary>
        private int Ceiling => SealEvent.Spawner
            ? Mathf.Min(SealEvent.Spawner.maxAlive,
                        Mathf.RoundToInt(SealEvent.Spawner.BasePopulationLimit * Director.zones[zone].pressure * burstCeiling))
            : 0;

        /// <summary>
        /// stage survives the pause, and stop and prevStop clear so the next flight starts fresh.
        /// </summary>
        protected override void OnPause() {
            Enemy e = Mourner;
            if (e != null) e.Despawn();
            required[0] = null;
            ShowStatue(true);
            bayRun = atBay = false;
            stop = prevStop = -1;
            Callout("THE MOURNER RETURNS TO ITS PLINTH", Lapse, 2f);
        }
        protected override void OnResume() {
            Callout("THE MOURNER STIRS", Call, 2f);
            Rise();
        }
        protected override void OnEnd() { if (!done[0]) ShowStatue(true); }

        /// <summary>
        /// Below the last threshold it kills outright. Otherwise it sets health just under the next
        /// threshold, 0.69 from stage 0, so the next tick reels.
        /// </summary>
        public override void CheatSkip() {
            Enemy e = Mourner;
            if (Status != State.Active || e == null) return;
            if (stage >= stages.Length) e.TakeDamage(1e9f, false, Vector3.zero, EquipmentDamage.Other, default(EquipmentAttack));
            else e.SetHealthFraction(stages[stage] - 0.01f);
        }
    }
}
