/*
 * Runs an open-stage "seal" event as a small state machine. A dormant ring charges while the
 * player stands in it, and the event then runs until the player has been outside its arena for
 * leaveGrace seconds; it pauses there and resumes on return. SealEvent.Tick is called each frame
 * with the player and their zone, and it calls the subclass hooks at each change of state. Attach
 * must come first, because it sets the director, the seal and the ring that Tick uses. SealRing
 * draws the ring. SiegeEvent calls three captained waves into the seal's required/done slots,
 * which the director also reads, and spills queued bodies under a population ceiling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// An Open Stage set-piece (a "seal"): a waking ring at its base that starts its event, which
    /// <see cref="OpenStageDirector"/> drives. The base class owns the ring and the arena; a
    /// subclass says what waking gives.
    /// </summary>
    public abstract class SealEvent
    {
        /// <summary>
        /// Dormant becomes Active when the charge fills, and Active and Paused swap as the player
        /// leaves or returns. Done is set only by End.
        /// </summary>
        public enum State
        {
            Dormant,
            Active,
            Paused,
            Done
        }

        /// <summary>
        /// ringCenter is used for the drawn ring, for the InRing disc and height window, and for
        /// the arenaRadius distance check.
        /// </summary>
        [Tooltip("The centre of the waking ring (the seal's base).")]
        public Vector3 ringCenter;
        public float ringRadius = 6f;

        [Tooltip("Seconds of standing in the ring that start the event.")]
        public float wakeSeconds = 2f;

        [Tooltip("How the objective line points at the ring (\"round the well\").")]
        public string ringWhere = "at its base";

        [Tooltip("Open floor inside the ring (the bot walks here to wake it).")]
        public Vector3 wakePoint;

        /// <summary>
        /// When arenaZones is null, only the seal's own zone counts as arena (see InArena).
        /// </summary>
        [Tooltip("The areas it is fought in. Away from them (or past arenaRadius, or below arenaFloor) for leaveGrace seconds, it pauses.")]
        public int[] arenaZones;
        public float arenaRadius = 80f;
        public float arenaFloor = -3f;
        public float leaveGrace = 10f;

        [Tooltip("What the player is told to go back to (\"THE YARD\").")]
        public string arenaName = "THE AREA";

        [Tooltip("While it runs, the usual ring spawns ease to this × the seal area's pressure: the event brings its own waves.")]
        public float ringPressure = 0.5f;

        /// <summary>
        /// Seconds stood in the ring; it drains at the same rate when the player is outside and is
        /// reset to 0 on waking.
        /// </summary>
        private float charge;
        /// <summary>
        /// Seconds spent outside the arena while Active. Zero means "in the arena", and AwayLeft
        /// turns that into -1, meaning no countdown.
        /// </summary>
        private float away;
        private SealRing ring;

        public State Status { get; private set; } = State.Dormant;
        public bool Running => Status == State.Active;
        /// <summary>
        /// Max guards a zero wakeSeconds. With charge 1 and wakeSeconds 2, this gives 0.5.
        /// </summary>
        public float Charge01 => Mathf.Clamp01(charge / Mathf.Max(0.01f, wakeSeconds));
        /// <summary>
        /// With leaveGrace 10 and away 3.2, this gives 6.8, which Objective shows as "7s". It
        /// returns -1 when no countdown is running.
        /// </summary>
        public float AwayLeft => away > 0f ? Mathf.Max(0f, leaveGrace - away) : -1f;

        /// <summary>
        /// Director and Seal stay null until Attach, so Tick, Objective and the subclass members
        /// need Attach first.
        /// </summary>
        protected OpenStageDirector Director { get; private set; }
        protected OpenStageDirector.Seal Seal { get; private set; }
        protected static EnemySpawner Spawner => EnemySpawner.Instance;
        // The seal's own objective slots and zone: the director and the map read the same arrays.
        protected Enemy[] required => Seal.required;
        protected bool[] done => Seal.done;
        protected int zone => Seal.zone;

        public abstract string Title { get; }
        public abstract string Step { get; }
        public abstract string Detail { get; }
        public abstract float Progress01 { get; }
        protected abstract string ActiveLine { get; }
        protected abstract string PausedLine { get; }

        protected abstract void OnBegin();
        protected abstract void OnTick(float dt);
        protected abstract void OnPause();
        protected abstract void OnResume();
        protected abstract void OnEnd();
        public abstract void CheatSkip();

        /// <summary>
        /// Parents the ring to the director's transform, so the ring lives and dies with it unless
        /// End destroys it first.
        /// </summary>
        public void Attach(OpenStageDirector director, OpenStageDirector.Seal seal)
        {
            Director = director;
            Seal = seal;
            ring = SealRing.Create(director.transform, ringCenter, ringRadius);
            OnAttach();
        }

        protected virtual void OnAttach() { }

        /// <summary>True when p is in a fight area: in one of its zones, not below arenaFloor, and
        /// within arenaRadius of the ring.</summary>
        public bool InArena(Vector3 p, int zone)
        {
            // The floor test comes first. The radius test compares squared horizontal distances,
            // so no square root is needed: a radius of 80 becomes 6400.
            if (p.y < arenaFloor) return false;
            float dx = p.x - ringCenter.x;
            float dz = p.z - ringCenter.z;
            if (dx * dx + dz * dz > arenaRadius * arenaRadius) return false;
            // The zone parameter is compared here, not the protected zone property it shadows.
            if (arenaZones == null) return zone == Seal.zone;
            foreach (int z in arenaZones) if (z == zone) return true;
            return false;
        }

        /// <summary>
        /// Horizontal disc of ringRadius plus a height window. The dy bounds accept p.y between
        /// ringCenter.y - 1 and ringCenter.y + 9.
        /// </summary>
        private bool InRing(Vector3 p)
        {
            float dx = p.x - ringCenter.x;
            float dz = p.z - ringCenter.z;
            float dy = p.y - 1f - ringCenter.y;
            return dx * dx + dz * dz <= ringRadius * ringRadius && dy > -2f && dy < 8f;
        }

        /// <summary>
        /// Called each frame. It uses Time.deltaTime, so timings follow scaled game time.
        /// </summary>
        public void Tick(Player player, int zone)
        {
            Vector3 p = player.Position;
            float dt = Time.deltaTime;
            switch (Status)
            {
                case State.Dormant:
                {
                    // A dead player does not charge the ring. With wakeSeconds 2, standing 1.5 s
                    // and then stepping out for 0.5 s leaves a charge of 1.0, so 1 more second in
                    // the ring is needed.
                    bool inRing = InRing(p) && !player.Health.IsDead;
                    charge = inRing ? charge + dt : Mathf.Max(0f, charge - dt);
                    float dx0 = p.x - ringCenter.x, dz0 = p.z - ringCenter.z;
                    // The ring is drawn only within 40 m horizontally and 10 m vertically of its
                    // centre. These limits are fixed and do not depend on ringRadius.
                    ring.Show(dx0 * dx0 + dz0 * dz0 < 40f * 40f && Mathf.Abs(p.y - ringCenter.y) < 10f, Charge01, inRing);
                    if (charge >= wakeSeconds)
                    {
                        // The charge and away timers are reset and the ring hidden before the
                        // status changes, and Status is already Active when OnBegin runs.
                        charge = 0f;
                        away = 0f;
                        ring.Show(false, 0f, false);
                        Status = State.Active;
                        OnBegin();
                    }
                    break;
                }
                case State.Active:
                    // Any frame inside the arena resets the countdown. Leaving and returning
                    // within leaveGrace never pauses.
                    if (InArena(p, zone)) away = 0f;
                    else if ((away += dt) >= leaveGrace)
                    {
                        // The early return skips OnTick on the pausing frame. Zeroing away makes
                        // AwayLeft -1 while the event is Paused.
                        away = 0f;
                        Status = State.Paused;
                        OnPause();
                        return;
                    }
                    // OnTick keeps running during the grace countdown, so waves and spawns go on
                    // while the player is away.
                    OnTick(dt);
                    break;
                // Paused has no timer: the first frame back in the arena resumes the event.
                case State.Paused:
                    if (InArena(p, zone))
                    {
                        Status = State.Active;
                        OnResume();
                    }
                    break;
            }
        }

        public void End()
        {
            // The guard makes End idempotent, so the ring is destroyed and OnEnd runs once.
            if (Status == State.Done) return;
            Status = State.Done;
            if (ring != null) GameObject.Destroy(ring.gameObject);
            OnEnd();
        }

        public string Objective
        {
            get
            {
                switch (Status)
                {
                    case State.Dormant: return Seal.name + ": stand in the circle " + ringWhere + " to challenge it";
                    case State.Paused: return Seal.name + ": " + PausedLine;
                    // The default case covers both Active and Done. While a countdown runs, it
                    // replaces the active line.
                    default:
                        float away = AwayLeft;
                        return away >= 0f ? "RETURN TO " + arenaName + " (" + Mathf.CeilToInt(away) + "s) or " + LapseLine
                            : Seal.name + ": " + ActiveLine;
                }
            }
        }
        protected virtual string LapseLine => "it lapses";

        /// <summary>Skip the wait to wake (cheats): it comes up on the next tick.</summary>
        public void CheatBegin()
        {
            if (Status == State.Dormant) charge = wakeSeconds;
        }

        /// <summary>
        /// Hands the seal to Director.Break. SiegeEvent calls this from OnTick once all its
        /// captains are slain.
        /// </summary>
        protected void Complete() { Director.Break(Seal); }

        /// <summary>A spawn point <paramref name="spread"/> m from near (the same point first) that
        /// stands on ground a grounded enemy can reach, or near at its own height when none does.</summary>
        protected static bool TryPlace(Vector3 near, float spread, out Vector3 point)
        {
            // Six attempts: the first at near itself, then random points within spread metres on
            // the horizontal plane. A spot is skipped when a CampaignNavigation exists and reports
            // it unreachable, tested 1 m above. Otherwise the spot takes the ground height that
            // World.TryGround finds from near.y.
            for (int i = 0; i < 6; i++)
            {
                Vector2 d = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * spread;
                Vector3 spot = near + new Vector3(d.x, 0f, d.y);
                if (CampaignNavigation.Current != null && !CampaignNavigation.Current.Reachable(spot + Vector3.up)) continue;
                if (World.TryGround(spot, near.y, out float spotY))
                {
                    point = new Vector3(spot.x, spotY, spot.z);
                    return true;
                }
            }
            // On failure the caller still receives near, but the false return is what callers act
            // on.
            point = near;
            return false;
        }

        /// <summary>Stand a marked enemy in the hunt's slot (<paramref name="slot"/>) so a dead one shows
        /// the next time the director looks; the event watches Seal.required for its captains.</summary>
        protected Enemy SpawnMarked(int slot, EnemyDefinition definition, Vector3 near, bool elite)
        {
            // Returns null when there is no spawner or no spot is found. The slot then stays
            // empty, so SiegeEvent's tick retries the captain later.
            if (Spawner == null || !TryPlace(near, 4f, out Vector3 point)) return null;
            Enemy e = Spawner.Spawn(definition, point, elite);
            // float.MaxValue gives the mark no end time.
            e.MarkedUntil = float.MaxValue;
            // Writing the slot replaces whatever enemy was there before.
            Seal.required[slot] = e;
            return e;
        }

        protected static void Callout(string text, Color color, float size = 2f)
        {
            Player p = Player.Instance;
            // Shows the popup 3.4 m above the player, and shows nothing when there is no player
            // instance.
            if (p != null) DamagePopups.Spawn(p.Position + Vector3.up * 3.4f, text, color, size);
        }
    }

    /// <summary>The waking ring at a seal's base: charge fills round the rim while the player
    /// stands in it. Laid to the ground once, when it first appears.</summary>
    public sealed class SealRing : MonoBehaviour
    {
        /// <summary>
        /// The ring is built from 73 points at angles 0..2π, so the last point meets the first and
        /// closes the loop.
        /// </summary>
        private const int Segments = 72;
        private static readonly Color Dim = new Color(0.45f, 0.04f, 0.03f);
        private static readonly Color Bright = new Color(1f, 0.16f, 0.07f);

        private LineRenderer rim, fill;
        private Vector3[] points;
        private Vector3 center;
        private float radius;
        private bool laid;

        public static SealRing Create(Transform parent, Vector3 center, float radius)
        {
            GameObject go = new GameObject("Seal Waking Ring");
            go.transform.SetParent(parent, false);
            // The 90° turn about X points the transform's Z axis straight down, so lines aligned
            // to TransformZ lie flat on the ground.
            go.transform.SetPositionAndRotation(center, Quaternion.Euler(90f, 0f, 0f));
            SealRing ring = go.AddComponent<SealRing>();
            ring.center = center;
            ring.radius = radius;
            ring.points = new Vector3[Segments + 1];
            for (int i = 0; i <= Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                // The points start at -Z from the centre and run toward +X, so the fill grows from
                // that point. Each sits 0.12 m above the centre's height.
                ring.points[i] = center + new Vector3(Mathf.Sin(a) * radius, 0.12f, -Mathf.Cos(a) * radius);
            }
            // The rim is a thin, dim full loop. The fill is wider and brighter, and Show sets its
            // length.
            ring.rim = ring.Line("Rim", Dim, 0.22f);
            ring.rim.positionCount = Segments + 1;
            ring.rim.SetPositions(ring.points);
            ring.fill = ring.Line("Fill", Bright, 0.5f);
            // Hidden at creation; Tick decides when the ring shows.
            ring.Show(false, 0f, false);
            return ring;
        }

        private LineRenderer Line(string name, Color color, float width)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            // World-space positions, so the points are the absolute ring coordinates computed
            // above.
            lr.alignment = LineAlignment.TransformZ;
            lr.sharedMaterial = Prims.GlowMat(color);
            lr.startWidth = lr.endWidth = width;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// <param name="charge01">0..1 fill. waking pulses faster while the player stands in it.</param>
        public void Show(bool visible, float charge01, bool waking)
        {
            // The ground survey is deferred until the ring is first shown.
            if (visible && !laid) Lay();
            // The enabled flags are written only when they change.
            if (rim.enabled != visible) rim.enabled = visible;
            // With charge01 at 0.5, 36 segments are lit and the fill gets 37 points. Hidden means
            // 0 segments lit, and the fill is disabled.
            int lit = visible ? Mathf.Clamp(Mathf.RoundToInt(charge01 * Segments), 0, Segments) : 0;
            if (fill.enabled != lit > 0) fill.enabled = lit > 0;
            if (!visible) return;
            // pulse swings between 0 and 1, three times faster while the player is waking the
            // ring. The rim width moves between 0.18 and 0.30.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * (waking ? 9f : 3f));
            rim.startWidth = rim.endWidth = 0.18f + 0.12f * pulse;
            if (lit == 0) return;
            fill.positionCount = lit + 1;
            for (int i = 0; i <= lit; i++) fill.SetPosition(i, points[i]);
        }

        private void Lay()
        {
            // laid is set before the survey, so a survey that finds no ground is not retried and
            // the flat ring remains.
            laid = true;
            var survey = new GroundRing().Survey(center, radius, Segments, 3f);
            if (!survey.Found) return;
            for (int i = 0; i <= Segments; i++)
            {
                // Each point takes the surveyed ground height plus 0.12. The fill reads the same
                // array, so it follows the ground too.
                points[i].y = survey.At(points[i].x, points[i].z) + 0.12f;
            }
            rim.SetPositions(points);
        }
    }

    /// <summary>
    /// The siege of the well: three waves are called one at a time, each through some of the
    /// openings (the last also up the well) and each with a captain, and it breaks only when every
    /// captain has fallen. Meanwhile bodies keep coming over the well's rim.
    /// </summary>
    public sealed class SiegeEvent : SealEvent
    {
        public struct Opening
        {
            public string name;
            public Vector3 point;
        }

        /// <summary>
        /// Call draws distinct openings from this array for each wave.
        /// </summary>
        public Opening[] openings;

        [Tooltip("The well's centre (ground).")]
        public Vector3 well;

        [Tooltip("How far from the well's centre bodies come over its rim.")]
        public float wellRim = 4.2f;

        [Tooltip("Seconds a wave is called (flares, callout) before it comes.")]
        public float callSeconds = 3f;

        [Tooltip("Seconds a captain may live before the next wave comes anyway.")]
        public float captainTimeout = 40f;

        [Tooltip("Bodies a second over the well's rim (× the horde multiplier).")]
        public float trickle = 1.5f;

        [Tooltip("The siege may fill the yard to this × its usual living ceiling (never past maxAlive).")]
        public float eventCeiling = 2f;

        [Tooltip("A captain's health as an elite, before threat and difficulty.")]
        public float captainHealth = 1170f;

        [Tooltip("Share of the last wave that comes up the well.")]
        public float wellErupt = 0.25f;

        /// <summary>
        /// Both per-wave arrays are indexed by wave, and their last entry is reused when an array
        /// is shorter than Waves.
        /// </summary>
        [Tooltip("Each wave's size × the swarm size right now (before pressure).")]
        public float[] waveSize = { 1f, 1.4f, 1.8f };

        [Tooltip("How many openings each wave comes through.")]
        public int[] waveOpenings = { 1, 2, 4 };

        /// <summary>
        /// Wave i's captain uses slot i of Seal.required and Seal.done, so slots 0..2 belong to the
        /// siege.
        /// </summary>
        private const int Waves = 3;
        /// <summary>
        /// The captain's base health is captainHealth / EliteHealth: 1170 / 6 = 195.
        /// </summary>
        private const float EliteHealth = 6f;
        private static readonly Color Blood = new Color(1f, 0.22f, 0.14f);
        private static readonly Color Lapse = new Color(0.7f, 0.85f, 1f);

        /// <summary>
        /// Which waves have been called since the last pause. OnPause clears the unslain ones so
        /// that they are called again.
        /// </summary>
        private readonly bool[] started = new bool[Waves];
        /// <summary>
        /// Opening indices of the wave most recently called.
        /// </summary>
        private readonly List<int> through = new List<int>();
        /// <summary>
        /// Positions queued by Release; Spill drains them a few per tick.
        /// </summary>
        private readonly Queue<Vector3> pending = new Queue<Vector3>();
        private readonly List<Transform> flares = new List<Transform>();
        /// <summary>
        /// Cached per model, so every captain of one model shares one definition object.
        /// </summary>
        private readonly Dictionary<EnemyModel, EnemyDefinition> captainDefinitions = new Dictionary<EnemyModel, EnemyDefinition>();

        /// <summary>
        /// calling is true between Call and Release, while clock counts down from callSeconds.
        /// After Release, clock counts up toward captainTimeout.
        /// </summary>
        private bool calling;
        /// <summary>
        /// -1 means no wave has been called, either before the first wave or after a pause.
        /// </summary>
        private int wave = -1;
        private float clock;
        /// <summary>
        /// Fractional bodies owed by Trickle, carried over between frames.
        /// </summary>
        private float trickleDebt;
        private string from = "";
        private float nextSpark;
        /// <summary>
        /// Upper bound on the bodies Spill places in one tick.
        /// </summary>
        public int spawnsPerFrame = 10;

        public override string Title => "THE SIEGE OF THE WELL";
        /// <summary>
        /// Empty before the first call and after a pause resets wave to -1.
        /// </summary>
        public override string Step => wave < 0 ? "" : "WAVE " + (wave + 1) + " / " + Waves;

        /// <summary>
        /// Counts the slain flags of the three wave slots.
        /// </summary>
        private int Slain
        {
            get
            {
                int n = 0;
                for (int i = 0; i < Waves; i++) if (Seal.done[i]) n++;
                return n;
            }
        }

        /// <summary>
        /// -1 once every wave has been called.
        /// </summary>
        private int FirstUnstarted
        {
            get
            {
                for (int i = 0; i < Waves; i++) if (!started[i]) return i;
                return -1;
            }
        }

        private int CaptainsAlive
        {
            get
            {
                int n = 0;
                for (int i = 0; i < Waves; i++) if (Seal.required[i] != null && Seal.required[i].IsAlive) n++;
                return n;
            }
        }

        /// <summary>
        /// Slain captains count whole, and the current captain counts by the health it has lost.
        /// One slain plus a current captain at 300/1200 gives (1 + 0.75) / 3 ≈ 0.58. Max(1, …)
        /// guards a zero MaxHealth.
        /// </summary>
        public override float Progress01
        {
            get
            {
                float progress = Slain;
                Enemy current = wave >= 0 ? Seal.required[wave] : null;
                if (current != null && current.IsAlive)
                    progress += 1f - Mathf.Clamp01(current.Health / Mathf.Max(1f, current.MaxHealth));
                return progress / Waves;
            }
        }

        /// <summary>
        /// Priority order: the away countdown, then the wave being called, then the living
        /// captains, then "hold the yard".
        /// </summary>
        public override string Detail
        {
            get
            {
                float away = AwayLeft;
                if (away >= 0f) return "RETURN TO " + arenaName + "  ·  " + Mathf.CeilToInt(away) + "s";
                if (calling) return "FROM " + from + "!";
                int alive = CaptainsAlive;
                if (alive > 1) return "slay the captains (" + alive + " left)";
                // With exactly one captain alive, it is named by its definition's name.
                if (alive == 1)
                    for (int i = 0; i < Waves; i++)
                        if (Seal.required[i] != null && Seal.required[i].IsAlive)
                            return "slay the " + Seal.required[i].Definition.name;
                return "hold the yard";
            }
        }

        protected override string ActiveLine
        {
            get
            {
                if (calling) return "hold the yard · wave " + (wave + 1) + " / " + Waves + " comes from " + from.ToLowerInvariant();
                return "hold the yard · " + Detail + " (wave " + (wave + 1) + " / " + Waves + ")";
            }
        }

        /// <summary>
        /// Max turns a FirstUnstarted of -1 into wave 1 in the text.
        /// </summary>
        protected override string PausedLine => "the siege has lapsed. Go back to the yard to take it up again (wave " + (Mathf.Max(0, FirstUnstarted) + 1) + " / " + Waves + ")";
        protected override string LapseLine => "the siege lapses";

        protected override void OnBegin()
        {
            CoopWorld.Banner(Director, Title, "Hold the yard. They come from below.", true);
            Stingers.Play(StingerId.Bell, 0.9f, 0.85f, AudioBus.Effects);
            Stingers.PlayAt(StingerId.Rumble, well, 1f, 60f, 1f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.3f);
            // After waking, no wave has started, so this calls wave 0.
            Call(FirstUnstarted);
        }

        protected override void OnTick(float dt)
        {
            // Checked first, so a finished siege neither calls nor spawns anything more on this
            // tick.
            if (Slain >= Waves) { Complete(); return; }

            if (calling)
            {
                clock -= dt;
                Sparkle();
                // The called wave arrives when the countdown reaches zero, while the flares
                // sparkle.
                if (clock <= 0f) Release();
            }
            else if (wave >= 0)
            {
                // Captains that are gone without being slain come back; a slain captain, or one
                // that lingers past the timeout, makes way for the next wave.
                clock += dt;
                // Despawned captains, and captains never placed because SpawnMarked failed, are
                // spawned again each tick until placed.
                for (int i = 0; i < Waves; i++)
                    if (started[i] && !Seal.done[i] && (Seal.required[i] == null || !Seal.required[i].IsAlive))
                        SpawnCaptain(i);
                // Advances when the current captain is slain or clock reaches captainTimeout (40 s
                // after release by default). When every wave has started, nothing more is called.
                if (Seal.done[wave] || clock >= captainTimeout)
                {
                    int next = FirstUnstarted;
                    if (next >= 0) Call(next);
                }
            }

            // Spill and Trickle run on every active tick, including during a call.
            Spill();
            Trickle(dt);
        }

        private void Call(int i)
        {
            // -1 from FirstUnstarted means no wave is left, so nothing is called.
            if (i < 0) return;
            wave = i;
            started[i] = true;
            calling = true;
            clock = callSeconds;
            bool deep = i == Waves - 1;
            through.Clear();
            // For index 2 with waveOpenings {1,2,4} and three openings, 4 is clamped to 3.
            int count = Mathf.Clamp(waveOpenings[Mathf.Min(i, waveOpenings.Length - 1)], 1, openings.Length);
            var pool = new List<int>();
            for (int k = 0; k < openings.Length; k++) pool.Add(k);
            // Draws without replacement from pool, so the chosen openings are distinct.
            while (through.Count < count)
            {
                int pick = UnityEngine.Random.Range(0, pool.Count);
                through.Add(pool[pick]);
                pool.RemoveAt(pick);
            }
            var names = new List<string>();
            foreach (int o in through) names.Add(openings[o].name);
            if (deep) names.Add("THE WELL");
            // Builds "A", "A AND B" or "A, B AND THE WELL". The last wave always ends with the
            // well.
            from = names.Count == 1 ? names[0] : string.Join(", ", names.GetRange(0, names.Count - 1)) + " AND " + names[names.Count - 1];

            // The previous wave's flares are removed before the new ones are placed.
            ClearFlares();
            foreach (int o in through) flares.Add(Flare(openings[o].point));
            if (deep) flares.Add(Flare(well));

            Callout("WAVE " + (i + 1) + ": FROM " + from + "!", Blood, 2.2f);
            Stingers.Play(StingerId.Bell, 0.7f, deep ? 0.7f : 0.9f, AudioBus.Effects);
            foreach (int o in through)
                Stingers.PlayAt(StingerId.Howl, openings[o].point, 1f, 70f, UnityEngine.Random.Range(0.85f, 1f), AudioBus.Effects);
        }

        private void Release()
        {
            calling = false;
            clock = 0f;
            bool deep = wave == Waves - 1;
            // Base swarm size (25 without a spawner) times the wave's size factor. For the last
            // wave, 25 × 1.8 = 45.
            int fighters = Mathf.RoundToInt((SealEvent.Spawner != null ? SealEvent.Spawner.BaseSwarmSize : 25) * waveSize[Mathf.Min(wave, waveSize.Length - 1)]);
            // The last wave sends a share up the well: round(45 × 0.25) = 11, leaving 34 for the
            // openings.
            int erupt = deep ? Mathf.RoundToInt(fighters * wellErupt) : 0;
            // Points are dealt round-robin across the chosen openings, each scattered within 3.5
            // m.
            for (int i = 0; i < fighters - erupt; i++) pending.Enqueue(Scatter(openings[through[i % through.Count]].point, 3.5f));
            for (int i = 0; i < erupt; i++) pending.Enqueue(RimPoint());
            // The captain appears at release, not at the call, and the release also resets clock
            // for the timeout.
            SpawnCaptain(wave);
            ClearFlares();
            Stingers.Play(StingerId.Screech, 0.8f, 0.9f, AudioBus.Effects);
            if (deep)
            {
                Fx.Burst(FxKind.Debris, well + Vector3.up * 1.5f, new Color(0.25f, 0.2f, 0.18f), 50, 9f, 0.3f, 1.4f, 1f);
                Fx.Burst(FxKind.Puff, well + Vector3.up * 2f, new Color(0.2f, 0.15f, 0.13f), 24, 3f, 1.6f, 2f, 1f);
                Stingers.PlayAt(StingerId.Burst, well, 1f, 60f, 0.7f, AudioBus.Effects);
                ThirdPersonCamera.Shake(0.6f);
            }
        }

        private void SpawnCaptain(int i)
        {
            // Does nothing for a slain slot or a living captain.
            if (Seal.done[i] || (Seal.required[i] != null && Seal.required[i].IsAlive)) return;
            // Captains of any slot, including older waves, appear near the first opening of the
            // current wave, or near the well when no opening has been chosen.
            Vector3 near = through.Count > 0 ? openings[through[0]].point : well;
            SpawnMarked(i, CaptainDefinition(), near, true);
        }

        private EnemyDefinition CaptainDefinition()
        {
            var model = CampaignDefinition.ForStage(Director.stage);
            // Roster entries 0..tier are considered. With SpawnTier 1, that is entries 0..3,
            // capped at the roster's last index.
            int tier = Mathf.Min(model.roster.Length - 1, 2 + Director.SpawnTier);
            EnemyDefinition strongest = null;
            for (int i = 0; i <= tier; i++)
            {
                var candidate = CampaignDefinition.Enemy(model.roster[i]);
                // >= makes ties go to the later roster entry.
                if (strongest == null || candidate.health >= strongest.health) strongest = candidate;
            }
            // The first captain made for a model fixes its stats, so later captainHealth changes
            // do not reach cached entries.
            if (!captainDefinitions.TryGetValue(strongest.model, out EnemyDefinition captain))
            {
                captain = new EnemyDefinition
                {
                    name = strongest.name + " Captain",
                    model = strongest.model,
                    scale = strongest.scale,
                    health = captainHealth / EliteHealth,
                    speed = strongest.speed,
                    damage = strongest.damage,
                    xp = strongest.xp * 4f,
                    flying = strongest.flying,
                    spawnWeight = 0f
                };
                captainDefinitions[strongest.model] = captain;
            }
            return captain;
        }

        private void Spill()
        {
            if (SealEvent.Spawner == null) return;
            int ceiling = Ceiling;
            // Stops at spawnsPerFrame, an empty queue, or the ceiling. Bodies left in the queue
            // wait for later ticks.
            for (int n = 0; n < spawnsPerFrame && pending.Count > 0 && EnemyRegistry.All.Count < ceiling; n++)
            {
                // The point is dequeued before placement, so a failed placement drops that body.
                if (!SealEvent.TryPlace(pending.Dequeue(), 1.5f, out Vector3 point)) continue;
                EnemyDefinition species = SealEvent.Spawner.PickSpecies();
                // A null species ends this tick's spilling and leaves the rest queued.
                if (species == null) break;
                SealEvent.Spawner.Spawn(species, point, SealEvent.Spawner.RollElite());
            }
        }

        private void Trickle(float dt)
        {
            if (SealEvent.Spawner == null) return;
            // The debt grows by trickle × HordeMult × dt and is capped at 4, so a blocked ceiling
            // never banks more than 4 bodies. At 1.5 × 1 per second, a body is due about every
            // 0.67 s.
            trickleDebt = Mathf.Min(trickleDebt + trickle * SealEvent.Spawner.HordeMult * dt, 4f);
            while (trickleDebt >= 1f && EnemyRegistry.All.Count < Ceiling)
            {
                trickleDebt -= 1f;
                // A failed placement still pays off its unit of debt.
                if (!SealEvent.TryPlace(RimPoint(), 0.4f, out Vector3 point)) continue;
                EnemyDefinition species = SealEvent.Spawner.PickSpecies();
                if (species == null) return;
                SealEvent.Spawner.Spawn(species, point, SealEvent.Spawner.RollElite());
                Fx.Burst(FxKind.Puff, point + Vector3.up * 0.4f, new Color(0.2f, 0.17f, 0.15f), 5, 1.5f, 0.9f, 1f, 0.3f);
            }
        }

        /// <summary>
        /// With BasePopulationLimit 40, zone pressure 0.5 and eventCeiling 2, this gives
        /// min(maxAlive, 40). Without a spawner it is 0, which blocks all siege spawning.
        /// </summary>
        private int Ceiling => SealEvent.Spawner != null
            ? Mathf.Min(SealEvent.Spawner.maxAlive, Mathf.RoundToInt(SealEvent.Spawner.BasePopulationLimit * Director.zones[Seal.zone].pressure * eventCeiling))
            : 0;

        private Vector3 RimPoint()
        {
            float angle = UnityEngine.Random.value * Mathf.PI * 2f;
            // A point on the rim circle at the well's height; TryPlace then finds the ground under
            // it.
            return well + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * wellRim;
        }

        private static Vector3 Scatter(Vector3 at, float radius)
        {
            // Uniform point in a disc of the given radius on the horizontal plane.
            Vector2 r = UnityEngine.Random.insideUnitCircle * radius;
            return at + new Vector3(r.x, 0f, r.y);
        }

        private Transform Flare(Vector3 at)
        {
            // Parented to the director, so flares go when it does, if ClearFlares has not removed
            // them already.
            Transform host = new GameObject("Siege Flare").transform;
            host.SetParent(Director.transform, false);
            host.position = at;
            GameObject beam = Prims.Make(PrimitiveType.Cylinder, Blood, host, "Beam", false);
            beam.transform.localPosition = Vector3.up * 9f;
            // Unity's cylinder is 2 units tall, so a y scale of 9 centred 9 m up makes an 18 m
            // beam rising from the ground.
            beam.transform.localScale = new Vector3(0.8f, 9f, 0.8f);
            beam.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Light light = new GameObject("Flare Light").AddComponent<Light>();
            light.transform.SetParent(host, false);
            light.transform.localPosition = Vector3.up * 3f;
            light.type = LightType.Point;
            light.color = Blood;
            light.range = 22f;
            light.intensity = 5f;
            light.shadows = LightShadows.None;
            Fx.Ring(at + Vector3.up * 0.3f, Blood, 4f, 30, 0.5f);
            return host;
        }

        private void Sparkle()
        {
            // Throttled to one burst per 0.08 s, whatever the frame rate. The light intensity
            // swings between 3 and 8.
            if (Time.time < nextSpark) return;
            nextSpark = Time.time + 0.08f;
            float flicker = 0.5f + 0.5f * Mathf.Sin(Time.time * 14f);
            foreach (Transform flare in flares)
            {
                if (flare == null) continue;
                Fx.Burst(FxKind.Spark, flare.position + Vector3.up * 1.5f, Blood, 4, 7f, 0.22f, 0.5f, 0.8f);
                Light l = flare.GetComponentInChildren<Light>();
                if (l != null) l.intensity = 3f + 5f * flicker;
            }
        }

        private void ClearFlares()
        {
            foreach (Transform f in flares)
                if (f != null) GameObject.Destroy(f.gameObject);
            // The list is emptied even when an entry was already destroyed.
            flares.Clear();
        }

        protected override void OnPause()
        {
            // Slain waves keep their done flags. Every other wave is reset and its captain
            // despawned, so a resume restarts from the first unslain wave.
            for (int i = 0; i < Waves; i++)
            {
                if (Seal.done[i]) continue;
                started[i] = false;
                Enemy captain = Seal.required[i];
                if (captain != null && captain.IsAlive) captain.Despawn();
                Seal.required[i] = null;
            }
            // Queued bodies are discarded, so none arrive after the lapse.
            pending.Clear();
            ClearFlares();
            calling = false;
            wave = -1;
            trickleDebt = 0f;
            Callout("THE SIEGE LAPSES", Lapse, 2f);
        }

        protected override void OnResume()
        {
            Callout("THE SIEGE RESUMES", Blood, 2f);
            Stingers.Play(StingerId.Bell, 0.8f, 0.85f, AudioBus.Effects);
            // Resuming always begins with a fresh call countdown.
            Call(FirstUnstarted);
        }

        protected override void OnEnd()
        {
            ClearFlares();
            pending.Clear();
        }

        /// <summary>Skip the wait of the open wave (cheats): a called wave comes at once, or its captain falls.</summary>
        public override void CheatSkip()
        {
            // Only an active siege can be skipped. During a call the wave is released at once;
            // otherwise the current captain takes 1e9 damage.
            if (Status != State.Active) return;
            if (calling) { Release(); return; }
            Enemy captain = wave >= 0 ? Seal.required[wave] : null;
            if (captain != null && captain.IsAlive)
                captain.TakeDamage(1e9f, false, Vector3.zero, EquipmentDamage.Other);
        }
    }
}
