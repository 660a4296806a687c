using System.Collections;
using UnityEngine;
using BrateNo;

namespace BrateNo
{
    /// <summary>
    /// A wave arena: step in and the bars fall, the way out seals, and for every one of `guards` a named
    /// elite rises out of the floor or the shelves (a `risesFrom` prop, switched off the moment it does) —
    /// kill them all for a free chest, or wander off and it all lapses. Its elites are the dungeon's
    /// own guard, one notch stronger (spawned directly, not counted toward the wave). Nothing rises when
    /// nobody is in the circle to read it.
    /// </summary>
    public sealed class TrialRoom : RoomObjective
    {
        private enum State { Dormant, Active }
        public struct Bar { public Vector3 at; public float yaw; public float width; public float height; }

        [Tooltip("The banner when it wakes (\"THE GARRISON WAKES\").")]
        public string title = "THE TRIAL";
        public string sub = "";
        [Tooltip("What its guards are called (\"Dead Guardsman\").")]
        public string guardName = "Guard";
        [Tooltip("The waking ring (floor). Radius 0: something else wakes it (the Signet).")]
        public Vector3 ringCenter;
        public float ringRadius = 2.5f;
        public Bar[] bars = new Bar[0];
        [Tooltip("Where each guard rises (floor).")]
        public Vector3[] guards = new Vector3[0];
        [Tooltip("Props each guard rises out of (hidden while it lives), by guard; may be null.")]
        public Transform[][] risesFrom;
        [Tooltip("A guard's health as an elite, before threat and difficulty.")]
        public float guardHealth = 900f;
        [Tooltip("Where its free chest drops (floor).")]
        public Vector3 reward;
        [Tooltip("Further than this from it (flat) for a few seconds and it lapses.")]
        public float leaveRange = 40f;
        public float wakeSeconds = 1.5f;

        private State state = State.Dormant;
        private float charge;
        private float away;
        private SealRing ring;
        private Bounds[] footprints;
        private Enemy[] alive;
        private bool[] slain;
        private EnemyDefinition definition;
        private int definedFor = -1;
        private readonly System.Collections.Generic.List<Transform> barProps = new System.Collections.Generic.List<Transform>();

        private static readonly Color Blood = new Color(1f, 0.25f, 0.18f);
        private static readonly Color LapseColor = new Color(0.7f, 0.85f, 1f);

        // ---------- read by the compass, the map and the HUD ----------

        public bool Running => state == State.Active && !Done;
        public int Count => guards.Length;
        /// <summary>
        /// Counts slain guards; zero until the guard arrays are built in OnAttach.
        /// </summary>
        public int Slain { get { int n = 0; if (slain != null) foreach (bool d in slain) if (d) n++; return n; } }
        private Vector3 Center => ringRadius > 0f ? ringCenter : point;

        /// <summary>
        /// A living guard adds up to half a kill by its lost health, so the bar creeps as you wound
        /// it. With 4 guards, 1 slain and one at half health: (1 + 0.5 × 0.5 / 4) / 4 ≈ 0.27.
        /// </summary>
        public float Progress01
        {
            get
            {
                float progress = Slain;
                if (alive != null)
                    for (int i = 0; i < alive.Length; i++)
                        if (!slain[i] && alive[i] != null && alive[i].IsAlive)
                            progress += 0.5f * (1f - Mathf.Clamp01(alive[i].Health / Mathf.Max(1f, alive[i].MaxHealth))) / Mathf.Max(1, Count);
                return Mathf.Clamp01(progress / Mathf.Max(1, Count));
            }
        }

        public string Objective => $"{name}: slay the {guardName.ToLowerInvariant()}s ({Slain} / {Count})";
        /// <summary>
        /// The countdown mirrors the four-second lapse in Tick: at away = 1.3 it shows "COME BACK ·
        /// 3s".
        /// </summary>
        public string Detail => away > 0f
            ? $"COME BACK  \u00b7  {Mathf.CeilToInt(Mathf.Max(0f, 4f - away))}s"
            : $"{guardName.ToLowerInvariant()}s {Slain} / {Count}  \u00b7  free chest";

        public override string HintTitle => !Done && ringRadius > 0f ? name : null;
        public override string HintLine => "stand in the circle to wake it  \u00b7  marked guards  \u00b7  free chest";
        public override Color HintColor => Blood;
        public override MapIcon Icon => MapIcon.Skull;
        public override Color Tint => Blood;
        public override string MapLine => Done ? "won" : (!Running ? "trial \u00b7 free chest" : "under way");
        /// <summary>
        /// A ring radius of zero means it has no circle, so the compass points at the room's own
        /// point instead.
        /// </summary>
        public override Vector3 Approach => (ringRadius > 0f ? ringCenter : point) + Vector3.up * 1.5f;

        protected override void OnAttach()
        {
            // Both arrays are indexed by guard, in step with guards; Slain and Killed rely on the
            // same length.
            slain = new bool[guards.Length];
            alive = new Enemy[guards.Length];
            if (ringRadius > 0f) ring = SealRing.Create(Rooms.transform, ringCenter, ringRadius);
            footprints = new Bounds[bars.Length];
            for (int i = 0; i < bars.Length; i++)
            {
                var b = bars[i];
                var gate = VoxelProps.Place(Rooms.transform, VoxelProps.Portcullis(b.width, b.height), b.at, b.yaw, 1f, collider: true, name: "Trial Bars");
                // The bars stay hidden until the trial wakes; MoveBars shows them as they fall.
                gate.gameObject.SetActive(false);
                barProps.Add(gate);
                // what it blocks while it's down: its width along its own facing, three units tall.
                Vector3 size = Quaternion.Euler(0f, b.yaw, 0f) * new Vector3(b.width, 3f, 4f);
                footprints[i] = new Bounds(b.at + Vector3.up * 0.5f, new Vector3(Mathf.Abs(size.x), 3f, Mathf.Abs(size.z)));
            }
        }

        public override void Tick(Player player, float dt, bool host)
        {
            if (Done) return;
            Vector3 p = player.Position;
            if (state == State.Dormant)
            {
                // Only the host charges the ring, and a ringless trial never wakes from here;
                // Begin must be called from elsewhere.
                if (ringRadius <= 0f || !host) { ring?.Show(false, 0f, false); return; }
                bool open = CanWake();
                // The player's position is taken one unit above the floor, hence the offset; the
                // inside test allows 2 below to 6 above the ring.
                float dx = p.x - ringCenter.x, dz = p.z - ringCenter.z, dy = p.y - 1f - ringCenter.y;
                bool inside = open && dx * dx + dz * dz <= ringRadius * ringRadius && dy > -2f && dy < 6f && !player.Health.IsDead;
                // Charge drains at the same rate it fills, so stepping out briefly costs only the
                // time spent outside.
                charge = inside ? charge + dt : Mathf.Max(0f, charge - dt);
                // The ring is drawn only within 30 units and on roughly the same level, and only
                // when the trial is allowed to wake.
                ring.Show(open && dx * dx + dz * dz < 30f * 30f && Mathf.Abs(dy) < 6f, Mathf.Clamp01(charge / wakeSeconds), inside);
                if (charge >= wakeSeconds) Begin();
                return;
            }
            // the run itself is verdict traffic: open/lapse/won travel as Room Objective actions, and the
            // survivors are plain spawner enemies whose deaths the host sees — so it's just the host's call.
            if (!host) return;
            // Being dead counts as being away, so a dead host lets the trial lapse after four
            // seconds.
            bool gone = Flat(p, Center) > leaveRange || player.Health.IsDead;
            away = gone ? away + dt : 0f;
            // Four seconds is also the figure shown in Detail; change both together.
            if (away >= 4f) { Lapse(); return; }
            // a guard that's gone without being slain rises again.
            for (int i = 0; i < guards.Length; i++)
                if (!slain[i] && (alive[i] == null || !alive[i].IsAlive))
                    RaiseGuard(i);
            // Win is checked after the respawn pass; Killed itself never ends the trial.
            if (Slain >= Count) Win(true);
        }

        /// <summary>It wakes only when nothing else is under way and the castle carries on here.</summary>
        private bool CanWake()
        {
            if (Director == null || !Rooms.Allowed) return false;
            // Only one trial may run at a time across the castle.
            var other = CastleRooms.RunningTrial;
            return other == null || other == this;
        }

        public void Begin()
        {
            if (Done || state == State.Active) return;
            state = State.Active;
            charge = away = 0f;
            ring?.Show(false, 0f, false);
            // Rooms.Trial is what RunningTrial reads, so this claims the castle's single trial
            // slot.
            Rooms.Trial = this;
            Director?.ShowBanner(title, sub);
            Stingers.Play(StingerId.Slam, 0.9f, 0.8f, AudioBus.Effects);
            Stingers.PlayAt(StingerId.Moan, Center, 1f, 50f, 0.85f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.35f);
            DropBars(true);
            for (int i = 0; i < guards.Length; i++) RaiseGuard(i);
            // Action 1 tells the other players to wake it; they drop the bars but raise no guards
            // of their own.
            CastleRooms.Net(this, 1);
        }

        private void RaiseGuard(int i)
        {
            if (slain[i] || RoomObjective.Spawner == null) return;
            Vector3 p = Floor(guards[i]);
            // Raised elite, outside the wave tally, and the mark never expires so they stay marked
            // on the HUD.
            var e = RoomObjective.Spawner.Spawn(GuardDefinition(), p, true);
            e.MarkedUntil = float.MaxValue;
            alive[i] = e;
            // The prop the guard rises from is hidden while it lives.
            Show(i, false);
            Fx.Burst(FxKind.Debris, p + Vector3.up * 0.4f, new Color(0.45f, 0.4f, 0.36f), 14, 5f, 0.2f, 0.9f, 0.6f);
        }

        /// <summary>The dungeon's own guard, an elite notch in, cached while its inputs stand still.</summary>
        private EnemyDefinition GuardDefinition()
        {
            var species = TopSpecies();
            // The cache is keyed only on the species model; changing guardName or guardHealth at
            // runtime will not rebuild it.
            if (definition != null && definedFor == (int)species.model) return definition;
            definedFor = (int)species.model;
            definition = new EnemyDefinition
            {
                name = guardName,
                model = species.model,
                scale = species.scale,
                health = guardHealth / 6f,
                speed = species.speed,
                damage = species.damage,
                xp = species.xp * 3f,
                flying = species.flying,
                spawnWeight = 0f,
            };
            return definition;
        }

        /// <summary>Routed from CastleRooms.</summary>
        public void Killed(Enemy e)
        {
            if (alive == null || Done) return;
            for (int i = 0; i < alive.Length; i++)
                if (alive[i] == e && !slain[i])
                {
                    slain[i] = true;
                    alive[i] = null;
                    int down = Slain;
                    // No callout for the last kill, since the win banner follows on the next tick.
                    if (down < Count) Callout($"{guardName.ToUpperInvariant()} FALLS ({down} / {Count})", Blood, 1.8f);
                }
        }

        private void Lapse()
        {
            state = State.Dormant;
            away = 0f;
            // Living guards are removed without counting as kills; slain ones stay slain, so a
            // later run needs only the rest.
            for (int i = 0; i < alive.Length; i++)
            {
                if (alive[i] != null && alive[i].IsAlive) alive[i].Despawn();
                alive[i] = null;
                if (!slain[i]) Show(i, true);    // what was left of it stands again, where you found it
            }
            DropBars(false);
            // Releases the castle's trial slot only if it still holds this trial.
            if (Rooms.Trial == this) Rooms.Trial = null;
            Callout("THE TRIAL LAPSES", LapseColor, 2f);
            // Action 2 is the lapse sent to the other players.
            CastleRooms.Net(this, 2);
        }

        private void Win(bool tell)
        {
            if (Done) return;
            Done = true;
            state = State.Dormant;
            if (Rooms.Trial == this) Rooms.Trial = null;
            DropBars(false);
            // The ring is gone for good once won, so Tick's ring?.Show calls see null.
            if (ring != null) Object.Destroy(ring.gameObject);
            RunEconomy.Instance?.DropChest(Floor(reward), free: true);
            Director?.ShowBanner($"{name} IS WON", "A free chest waits");
            Stingers.Play(StingerId.Boom, 0.7f, 1.1f, AudioBus.Effects);
            // tell is false when the win came over the wire, so it isn't echoed back.
            if (tell) CastleRooms.Net(this, 0);
        }

        // ---------- props ----------

        private void Show(int guard, bool visible)
        {
            // risesFrom may be null or shorter than guards; missing entries just mean no prop.
            if (risesFrom == null || guard >= risesFrom.Length) return;
            var bodies = risesFrom[guard];
            if (bodies == null) return;
            foreach (var t in bodies) if (t != null) t.gameObject.SetActive(visible);
        }

        private void DropBars(bool down)
        {
            for (int i = 0; i < barProps.Count; i++)
            {
                var t = barProps[i];
                if (t == null) continue;
                // bars and barProps share indices; both are filled together in OnAttach.
                Rooms.StartCoroutine(MoveBars(t, bars[i], down));
                // the sealed-off part of the castle: nothing finds its way in while the bars are down.
                OpenStageDirector.Block(footprints[i], down);
            }
            if (barProps.Count > 0) Stingers.PlayAt(down ? StingerId.Slam : StingerId.Grind, Center, 1f, 45f, down ? 0.9f : 1f, AudioBus.Effects);
        }

        /// <summary>Slams them down from the sky, or hoists them back into it (then hides them).</summary>
        private static IEnumerator MoveBars(Transform t, Bar b, bool down)
        {
            Vector3 floor = b.at, high = b.at + Vector3.up * (b.height + 0.5f);
            // Falling eases in with k² over 0.25 s to slam; rising is linear over 1.2 s.
            Vector3 from = down ? high : floor, to = down ? floor : high;
            t.gameObject.SetActive(true);
            float time = down ? 0.25f : 1.2f;
            for (float k = 0f; k < 1f; k += Time.deltaTime / time)
            {
                t.position = Vector3.Lerp(from, to, down ? k * k : k);
                yield return null;
            }
            // Snaps to the end, since the loop stops short of k = 1.
            t.position = to;
            if (down) ThirdPersonCamera.Shake(0.25f);
            else t.gameObject.SetActive(false);
        }

        // ---------- the wire ----------

        public override void ApplyNet(int action)
        {
            if (action == 1 && !Done && state == State.Dormant)
            {
                state = State.Active;
                ring?.Show(false, 0f, false);
                Rooms.Trial = this;
                Director?.ShowBanner(title, sub);
                DropBars(true);
                // Clients don't spawn guards; they only hide the props, and the guards come from
                // the host's spawner.
                for (int i = 0; i < guards.Length; i++) Show(i, false);
            }
            else if (action == 2 && state == State.Active)
            {
                state = State.Dormant;
                if (Rooms.Trial == this) Rooms.Trial = null;
                DropBars(false);
                for (int i = 0; i < guards.Length; i++) Show(i, true);
            }
            else if (action == 0) Win(false);
        }

        /// <summary>Cheat: waking it wakes its elites too; killing them is how the chest comes.</summary>
        public override void CheatComplete()
        {
            if (Done) return;
            if (state == State.Dormant) Begin();
            // Damage kills them through the normal death path, so Killed counts them and Tick
            // awards the chest.
            for (int i = 0; i < alive.Length; i++)
                if (alive[i] != null && alive[i].IsAlive)
                    alive[i].TakeDamage(1e9f, false, Vector3.zero);
        }
    }
}
