/*
 * Runs optional boss encounters as a per-lair state machine driven by an OpenStageDirector. Attach
 * builds the waking ring and has to come first. Tick then recounts presence, discovery and the
 * OnLook scenery whatever its host flag says, but only with the host flag set does it move Status:
 * Dormant to Active when the ring is held for wakeSeconds, Active to Paused when the team stays
 * away for leaveGrace, and Paused back to Active when they return. Killed is the only way to Done.
 * Subclasses answer the hooks and raise their boss through Rise, which records the enemy so Boss
 * can tell when it is no longer theirs. MotherLair adds a bell-toll waking and a three-stage
 * fight, and MereTease is a short-lived scenery effect it spawns.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A boss that is found, not walked into. Each one has a lair with a ring to stand in: holding the ring for a while wakes the
    /// boss, leaving the lair for too long puts it back to sleep, and killing it ends the lair for good.
    /// </summary>
    public abstract class BossLair
    {
        /// <summary>
        /// Only the host's Tick and Killed move between these. Done is reached only from Killed,
        /// which needs a boss raised through Rise, and no branch leaves Done.
        /// </summary>
        public enum State
        {
            /// <summary>Asleep. Only the lair's trigger runs.</summary>
            Dormant,
            /// <summary>Awake; everything belongs to the boss now.</summary>
            Active,
            /// <summary>Back asleep after the players left the lair; returning wakes it again.</summary>
            Paused,
            /// <summary>Dead. <see cref="Slain"/> is all the level and the world ever ask of it.</summary>
            Done
        }

        // ---- Authored, per boss ---------------------------------------------

        [Tooltip("The centre of the waking ring.")]
        public Vector3 ringCenter;
        /// <summary>
        /// This is the centre of the arena and sight tests, which ignore height, and the spot where
        /// Rise grounds the boss.
        /// </summary>
        [Tooltip("Where its boss rises (ground).")]
        public Vector3 home;
        /// <summary>
        /// Sets the horizontal radius of the InRing disc and the size handed to the SealRing built
        /// in Attach.
        /// </summary>
        public float ringRadius = 2.2f;
        /// <summary>
        /// The charge climbs by frame time while standing and drains at the same rate otherwise.
        /// With 2 s, standing 1.5 s and then stepping off for 0.5 s leaves 1.0 s, and one more
        /// second of standing wakes it.
        /// </summary>
        [Tooltip("Seconds of standing in the ring that wake it.")]
        public float wakeSeconds = 2f;
        [Tooltip("How the HUD points at the ring (\"under the drowned bell at the jetty's end\").")]
        public string ringWhere = "in its circle";

        [Tooltip("Within this far of home (and above arenaFloor) is the lair. Away from it for leaveGrace seconds, the boss goes back to sleep.")]
        public float arenaRadius = 42f;
        public float arenaFloor = -6f;
        public float leaveGrace = 15f;
        [Tooltip("What the player is told to go back to.")]
        public string arenaName = "THE LAIR";
        /// <summary>
        /// Found also needs PlayerInArena, and both tests measure horizontally from home, so the
        /// effective reach is the smaller of this and arenaRadius.
        /// </summary>
        [Tooltip("The lair is found (and marked on the map) once the player comes this close to home.")]
        public float sightRange = 38f;
        [Tooltip("Its colour on the map.")]
        public Color color = Color.white;

        // ---- Per boss -------------------------------------------------------

        public abstract EnemyModel Model { get; }
        public abstract string Title { get; }
        public abstract string HintTitle { get; }

        /// <summary>Cheat hook: skip ahead in the fight.</summary>
        public abstract void CheatSkip();

        /// <summary>Called the instant the ring is held.</summary>
        protected abstract void OnWake();

        /// <summary>Called every frame while Active. The fight's own clock.</summary>
        protected abstract void OnTick(float dt);

        /// <summary>The player left and the grace ran out. <paramref name="boss"/> is its boss, or null if none had been raised.</summary>
        protected abstract void OnSleep(Enemy boss);

        /// <summary>They came back inside: how the boss re-wakes.</summary>
        protected abstract void OnStir();

        /// <summary>The boss is dead.</summary>
        protected abstract void OnSlain(Enemy boss);

        /// <summary>
        /// Starts as Dormant, the enum's first value.
        /// </summary>
        public State Status { get; private set; }

        /// <summary>Seen: true from first sight and never goes back.</summary>
        public bool Found { get; private set; }
        public bool Slain => Status == State.Done;
        /// <summary>The lair's own test, recounted every frame.</summary>
        public bool PlayerInArena { get; private set; }
        /// <summary>
        /// The raw reference counts only while the enemy is alive and its Life still equals the
        /// value Rise recorded; otherwise callers get null. That null is what OnSleep receives when
        /// nothing valid was raised.
        /// </summary>
        public Enemy Boss { get { return boss != null && boss.IsAlive && boss.Life == bossLife ? boss : null; } }

        /// <summary>Seconds left to return to the lair before the boss goes to sleep again; &lt; 0 when the player is in it.</summary>
        public float AwayLeft { get { return away > 0f ? Mathf.Max(0f, leaveGrace - away) : -1f; } }
        /// <summary>Where to send the player when the level points at this lair.</summary>
        public Vector3 WakePoint => ringCenter;
        /// <summary>Which campaign region this lair's boss belongs to; null if no region lists it.</summary>
        public string HomeRegion => CampaignDefinition.HomeOf(Model);

        /// <summary>
        /// nearRing is the 30-unit horizontal test from Tick. The hint therefore needs the player
        /// inside the arena and near the ring while the boss has never woken.
        /// </summary>
        public bool ShowsHint => Status == State.Dormant && PlayerInArena && nearRing;

        /// <summary>Line 2 of the banner while awake ("the fight"); line 3 is the objective.</summary>
        public virtual string Step { get { return ""; } }
        public virtual string Detail { get { return ""; } }
        public virtual string HintLine { get { return "stand " + ringWhere + " to wake it"; } }

        public virtual string Objective
        {
            get
            {
                // The countdown wins whenever AwayLeft is counting. Otherwise the title is
                // lowered, so MotherLair reads "Slay the mother (optional)".
                return AwayLeft >= 0f
                    ? "RETURN TO " + arenaName + " (" + Mathf.CeilToInt(AwayLeft) + "s) or it sleeps again"
                    : "Slay " + Title.ToLowerInvariant() + " (optional)";
            }
        }

        // ---- The machinery --------------------------------------------------

        /// <summary>Set by <see cref="Attach"/>.</summary>
        protected OpenStageDirector Director { get; private set; }

        /// <summary>
        /// Set by Rise and cleared when the boss is put to sleep or slain. Killed compares against
        /// it by reference.
        /// </summary>
        private Enemy boss;
        /// <summary>
        /// This is the Life snapshot taken in Rise, checked by Boss and by the despawn step in
        /// Tick.
        /// </summary>
        private int bossLife;
        /// <summary>
        /// Seconds of ring progress while Dormant, kept between 0 and roughly wakeSeconds. It is
        /// reset to 0 on waking.
        /// </summary>
        private float charge;
        /// <summary>
        /// Seconds the whole team has been outside the arena during Active. It goes back to 0 on
        /// return, on waking and when the grace runs out.
        /// </summary>
        private float away;
        private bool nearRing;
        /// <summary>
        /// Created in Attach. The Dormant branch of Tick uses it without a null check, so Attach
        /// has to come before the first host Tick.
        /// </summary>
        private SealRing ring;

        /// <summary>The spawner lair bosses are raised through.</summary>
        protected static EnemySpawner Spawner => EnemySpawner.Instance;

        /// <summary>
        /// Call this once, before ticking. It sets Director, builds the ring under the director's
        /// transform, and then lets the subclass build its own scenery in OnAttach.
        /// </summary>
        public void Attach(OpenStageDirector director)
        {
            Director = director;
            ring = SealRing.Create(director.transform, ringCenter, ringRadius);
            OnAttach();
        }

        /// <summary>
        /// The lair is a horizontal disc around home plus a floor. With home at the origin and
        /// arenaRadius 42, the point (30, 5, 30) is out, since 900 + 900 = 1800 exceeds 1764.
        /// Anything below arenaFloor is out at any distance.
        /// </summary>
        public bool InArena(Vector3 p)
        {
            if (p.y < arenaFloor)
            {
                return false;
            }
            float dx = p.x - home.x;
            float dz = p.z - home.z;
            return dx * dx + dz * dz <= arenaRadius * arenaRadius;
        }

        /// <summary>One frame. Only the host advances the lair's state.</summary>
        public void Tick(Player player, bool host)
        {
            // Presence, nearRing, Found and OnLook are recomputed for any caller; only the switch
            // further down is host-only.
            Vector3 p = player.Position;
            float dt = Time.deltaTime;
            PlayerInArena = InArena(p);

            float dx = p.x - ringCenter.x;
            float dz = p.z - ringCenter.z;
            // The test is horizontal only, so 30 units out counts as near at any height. Only
            // ShowsHint reads it.
            nearRing = dx * dx + dz * dz < 30f * 30f;
            // This latches: nothing in the class clears Found once it is set.
            if (!Found && PlayerInArena && Flat(p, home) < sightRange)
            {
                Found = true;
            }
            // OnLook runs before the host check, so subclass scenery animates on every peer that
            // ticks.
            OnLook(p, dt);
            if (!host)
            {
                return;
            }

            switch (Status)
            {
                case State.Dormant:
                {
                    // A dead player does not count as standing, so a corpse left in the ring lets
                    // the charge drain.
                    bool standing = InRing(p) && !player.Health.IsDead;
                    charge = standing ? charge + dt : Mathf.Max(0f, charge - dt);
                    // The ring is drawn only within 40 units horizontally and 10 units vertically
                    // of its centre. The fill is charge/wakeSeconds clamped to 0..1, so 1.0 s of 2
                    // s shows half full.
                    ring.Show(dx * dx + dz * dz < 40f * 40f && Mathf.Abs(p.y - ringCenter.y) < 10f, Mathf.Clamp01(charge / wakeSeconds), standing);
                    if (charge >= wakeSeconds)
                    {
                        // The counters are reset and Status is set before OnWake, so the hook sees
                        // an Active lair with a clean grace counter. The ring is hidden here and
                        // only the Dormant branch ever shows it again.
                        charge = 0f;
                        away = 0f;
                        Found = true;
                        ring.Show(false, 0f, false);
                        Status = State.Active;
                        OnWake();
                    }
                    break;
                }
                case State.Active:
                    // Any player in the arena cancels the countdown at once rather than winding it
                    // back.
                    if (TeamInArena())
                    {
                        away = 0f;
                    }
                    else if ((away += dt) >= leaveGrace)
                    {
                        // Once the grace is spent, OnSleep gets the validated Boss (or null)
                        // before the enemy is despawned, so the hook can still read its position.
                        // The break skips OnTick on that frame.
                        away = 0f;
                        Status = State.Paused;
                        OnSleep(Boss);
                        if (boss != null && boss.IsAlive && boss.Life == bossLife)
                        {
                            boss.Despawn();
                        }
                        boss = null;
                        break;
                    }
                    OnTick(dt);
                    break;
                // Returning wakes the boss straight away with no ring. away is already 0 from the
                // sleep, and raising the boss again is left to OnStir.
                case State.Paused:
                    if (TeamInArena())
                    {
                        Status = State.Active;
                        OnStir();
                    }
                    break;
            }
        }

        /// <summary>Any player standing in the lair counts. Solo trusts the lair's own test and asks nobody else.</summary>
        private bool TeamInArena()
        {
            // The local player is tested first. In co-op each valid target goes through the same
            // InArena, so one player inside keeps the whole lair awake.
            if (PlayerInArena)
            {
                return true;
            }
            if (!Coop.Active)
            {
                return false;
            }
            foreach (PlayerTarget t in PlayerTargets.All)
            {
                if (t.Valid && InArena(t.Position))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A disc with a height, so standing on the bell's platform counts and standing under it does not.</summary>
        private bool InRing(Vector3 p)
        {
            // dy takes one unit off the player's height. With the ring centre at y 0, the player
            // counts from just above y -1 to just below y 9; at y -1.5, dy is -2.5, so standing
            // under the platform does not count.
            float dx = p.x - ringCenter.x;
            float dz = p.z - ringCenter.z;
            float dy = p.y - 1f - ringCenter.y;
            return dx * dx + dz * dz <= ringRadius * ringRadius && dy > -2f && dy < 8f;
        }

        /// <summary>Called when an enemy dies; only this lair's own boss ends the lair.</summary>
        public void Killed(Enemy e)
        {
            // Any enemy other than the recorded boss is ignored, and so is a repeat call once
            // Done. The ring is destroyed before OnSlain runs.
            if (boss == null || e != boss || Status == State.Done)
            {
                return;
            }
            boss = null;
            Status = State.Done;
            if (ring != null)
            {
                Object.Destroy(ring.gameObject);
            }
            OnSlain(e);
        }

        /// <summary>The shared "raise the boss" step: ground it at home; if the terrain will not say where it is, take home's own
        /// height. Returns null when no boss system is running.</summary>
        protected Enemy Rise(EnemyDefinition definition)
        {
            // Returns null before touching anything when there is no spawner. Otherwise it grounds
            // the spawn point at home, flags the enemy as a lair boss, and records it with its
            // Life snapshot for Boss and Killed. A later Rise replaces the recorded boss.
            if (Spawner == null)
            {
                return null;
            }
            Vector3 feet = World.TryGround(home, home.y, out float ground) ? new Vector3(home.x, ground, home.z) : home;
            Enemy e = Spawner.Spawn(definition, feet, false, true);
            e.IsLairBoss = true;
            boss = e;
            bossLife = e.Life;
            return e;
        }

        /// <summary>Cheat hook: drive the waking clock to its end exactly as standing in the ring does. The waking still goes
        /// through OnWake.</summary>
        public void CheatBegin()
        {
            if (Status == State.Dormant)
            {
                charge = wakeSeconds;
            }
        }

        /// <summary>
        /// Runs once at the end of Attach, after Director and the ring exist.
        /// </summary>
        protected virtual void OnAttach() { }
        /// <summary>
        /// Runs on every Tick for any caller, with the ticking player's position, before the
        /// host-only switch.
        /// </summary>
        protected virtual void OnLook(Vector3 player, float dt) { }

        /// <summary>
        /// Returns the distance in the XZ plane, ignoring height.
        /// </summary>
        protected static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>A callout above the player.</summary>
        protected static void Callout(string text, Color c, float size = 2.2f)
        {
            // Floats the text 3.4 units above the local player; with no player it does nothing.
            Player player = Player.Instance;
            if (player != null)
            {
                DamagePopups.Spawn(player.Position + Vector3.up * 3.4f, text, c, size);
            }
        }
    }

    /// <summary>
    /// The Mother's lair: she sleeps beneath the mere. Holding the ring tolls the bell three times, churns the water, and she rises;
    /// her fight runs in three stages.
    /// </summary>
    public sealed class MotherLair : BossLair
    {
        public override EnemyModel Model { get { return EnemyModel.Mother; } }
        public override string Title { get { return "THE MOTHER"; } }
        public override string HintTitle { get { return "THE BLACK MERE  ·  something sleeps beneath the water"; } }

        [Tooltip("The water's surface (ripples and splashes).")]
        public float waterLine = -1f;
        [Tooltip("Where her roots tear up in the last stage (ground).")]
        public Vector3[] roots;
        [Tooltip("Where her Hands crawl out (the drowned chapel's doorway and floor).")]
        public Vector3[] brood;
        [Tooltip("The bell's pivot (it swings as it tolls).")]
        public Transform bell;
        [Tooltip("Her base numbers, before threat and difficulty (a warden is 1,800, the Rat King 5,000).")]
        public float health = 3000f;
        [Tooltip("Her base numbers, before threat and difficulty (a warden is 1,800, the Rat King 5,000).")]
        public float damage = 24f;
        [Tooltip("Her base numbers, before threat and difficulty (a warden is 1,800, the Rat King 5,000).")]
        public float speed = 2f;
        [Tooltip("Her base numbers, before threat and difficulty (a warden is 1,800, the Rat King 5,000).")]
        public float scale = 1.5f;

        /// <summary>Her definition, built once from the authored numbers.</summary>
        private EnemyDefinition Definition
        {
            get
            {
                // Built on first access and then cached, so later edits to health, damage, speed
                // or scale do not reach it. xp is 90 and the spawn weight is 0.
                return definition ?? (definition = new EnemyDefinition { name = "The Mother", model = EnemyModel.Mother, health = health,
                    damage = damage, speed = speed, xp = 90f, spawnWeight = 0f, scale = scale });
            }
        }
        private EnemyDefinition definition;

        /// <summary>
        /// While a fight and a valid boss both exist, this is the live stage. Otherwise it is the
        /// highest stage OnTick recorded, so the banner keeps its place while she sleeps.
        /// </summary>
        private int Stage => fight != null && Boss != null ? fight.Stage : reached;

        public override string Step
        {
            // Blank unless Active or Paused. At stage 1 it reads the stage name followed by "  2 /
            // 3".
            get { return Status != State.Active && Status != State.Paused ? "" : MotherFight.StageName(Stage) + "  " + (Stage + 1) + " / 3"; }
        }

        public override string Detail
        {
            get
            {
                // The return countdown overrides everything, then comes the waiting line before
                // she has risen. Stage 2, and any stage past it, uses the last text.
                if (AwayLeft >= 0f)
                {
                    return "RETURN TO " + arenaName + "  ·  " + Mathf.CeilToInt(AwayLeft) + "s";
                }
                if (Boss == null)
                {
                    return "the Mere stirs...";
                }
                switch (Stage)
                {
                    case 0:  return "her legs come down where you stand: watch for the circles";
                    case 1:  return "her Hands crawl out of the chapel  ·  the choir circles the water";
                    default: return "break the root nearest you, then strike her while she sinks";
                }
            }
        }

        private MotherFight fight;
        /// <summary>
        /// Holds the highest stage reached and is reset only by OnWake. RiseMother hands it to the
        /// new fight and cuts her health to match, so a re-raised Mother resumes where she was.
        /// </summary>
        private int reached;
        /// <summary>
        /// Set once per lair and never reset, so the arm rises only on the first approach.
        /// </summary>
        private bool teased;
        private float nextRipple;
        /// <summary>
        /// Seconds into the waking sequence; -1 means no sequence is running.
        /// </summary>
        private float wakeClock = -1f;
        private int tolls;
        /// <summary>
        /// Swing amplitude in degrees. Toll sets it to 24 and OnLook decays it by 4 per second, so
        /// a toll settles in 6 seconds.
        /// </summary>
        private float bellSwing;
        private Light glow;
        private Quaternion bellRest;
        private static readonly Color Mire = new Color(0.07f, 0.11f, 0.1f);
        private static readonly Color Ember = new Color(1f, 0.42f, 0.1f);
        private static readonly Color Ripple = new Color(0.3f, 0.45f, 0.42f);
        private static readonly Color Call = new Color(0.45f, 0.9f, 1f);
        private static readonly Color Lapse = new Color(0.7f, 0.85f, 1f);

        /// <summary>
        /// The glow starts dark under the director, and OnLook drives its intensity. The bell's
        /// authored rotation is kept as the rest pose the swing is applied on top of.
        /// </summary>
        protected override void OnAttach()
        {
            glow = new GameObject("The Mother's Glow").AddComponent<Light>();
            glow.transform.SetParent(Director.transform, false);
            glow.transform.position = home + Vector3.up * 0.6f;
            glow.type = LightType.Point;
            glow.color = Ember;
            glow.range = 10f;
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;
            if (bell != null)
            {
                bellRest = bell.localRotation;
            }
        }

        protected override void OnLook(Vector3 player, float dt)
        {
            if (bell != null)
            {
                bellSwing = Mathf.MoveTowards(bellSwing, 0f, dt * 4f);
                // The swing is a sine at 2.4 rad/s, scaled by the decaying amplitude and applied
                // on top of the rest pose.
                bell.localRotation = bellRest * Quaternion.Euler(Mathf.Sin(Time.time * 2.4f) * bellSwing, 0f, 0f);
            }
            bool quiet = Status == State.Dormant || Status == State.Paused;
            float d = Flat(player, home);
            if (glow != null)
            {
                // Pulses between 0.2 and 1.0 while she sleeps and the player is within 60 units
                // horizontally, and stays dark otherwise.
                glow.intensity = quiet && d < 60f ? 0.6f + 0.4f * Mathf.Sin(Time.time * 1.3f) : 0f;
            }
            // The tease and the ripples run only while she sleeps and the player is inside the
            // arena.
            if (!quiet || !PlayerInArena)
            {
                return;
            }
            // The tease: the first time the player comes within sight, something rises out of the water beyond home; after that,
            // ripples now and then.
            if (!teased && d < sightRange)
            {
                teased = true;
                // The arm appears 7 units beyond home, on the line from the player through home. A
                // player standing exactly on home falls back to world forward. The first ripple
                // then waits 8 seconds.
                Vector3 outward = home - player;
                outward.y = 0f;
                Vector3 pick = home + (outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.forward) * 7f;
                MereTease.Show(new Vector3(pick.x, waterLine, pick.z));
                nextRipple = Time.time + 8f;
            }
            else if (Time.time >= nextRipple && d < 45f)
            {
                // Every 5 to 8 seconds within 45 units, a ring appears up to 3 units from home on
                // each axis. Because nextRipple starts at 0, this can also fire before the tease
                // when the player is between sightRange and 45 units out.
                nextRipple = Time.time + UnityEngine.Random.Range(5f, 8f);
                Vector3 at = home + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
                Fx.Ring(new Vector3(at.x, waterLine + 0.05f, at.z), Ripple, UnityEngine.Random.Range(2.5f, 4.5f), 22, 0.35f);
            }
        }

        protected override void OnWake()
        {
            // Starts the sequence that OnTick plays out; the actual rise comes 2.9 seconds later.
            wakeClock = 0f;
            tolls = 0;
            reached = 0;
        }

        protected override void OnTick(float dt)
        {
            // A toll fires when the clock passes tolls * 1.4: at the first tick, at 1.4 s and at
            // 2.8 s. The water churns with the second toll and she rises at 2.9 s. The banner and
            // the boom follow only if a boss was raised.
            if (wakeClock >= 0f)
            {
                wakeClock += dt;
                if (tolls < 3 && wakeClock >= tolls * 1.4f)
                {
                    tolls++;
                    Toll();
                    if (tolls == 2)
                    {
                        Churn();
                    }
                }
                if (wakeClock >= 2.9f)
                {
                    wakeClock = -1f;
                    Enemy rose = RiseMother();
                    if (rose != null)
                    {
                        CoopWorld.Banner(Director, Title, "She who waits under the water", true);
                        Stingers.Play(StingerId.Boom, 0.8f, 0.6f, AudioBus.Effects);
                    }
                }
                return;
            }
            // Outside the waking sequence, a missing or invalid boss is raised again on the next
            // Active tick, including after a failed rise.
            if (Boss == null)
            {
                RiseMother();
                return;
            }
            if (fight != null)
            {
                // Keeps the highest stage seen, so a sleep and re-raise does not restart the
                // fight.
                reached = Mathf.Max(reached, fight.Stage);
            }
        }

        private void Toll()
        {
            bellSwing = 24f;
            // The toll sounds from the bell if one is authored, otherwise from the ring centre.
            Vector3 at = bell != null ? bell.position : ringCenter;
            Stingers.PlayAt(StingerId.Bell, at, 1f, 90f, 0.82f, AudioBus.Effects);
        }

        private void Churn()
        {
            Vector3 at = new Vector3(home.x, waterLine, home.z);
            Fx.Burst(FxKind.Puff, at, Mire, 40, 5f, 2f, 2f, 4f);
            Fx.Ring(at, Ripple, 7f, 40, 0.6f);
            Stingers.PlayAt(StingerId.Rumble, at, 1f, 70f, 0.7f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.3f);
        }

        private Enemy RiseMother()
        {
            Enemy e = Rise(Definition);
            if (e == null)
            {
                return null;
            }
            // These health fractions are handed to the fight as stage boundaries, and a resumed
            // fight starts at the matching one. With reached 1 the health is set to 0.66; with
            // reached 2 it is set to 0.33.
            float[] cuts = { 0.66f, 0.33f };
            // The fight is leashed around her grounded feet, while the choir circles the lair's
            // home.
            fight = new MotherFight
            {
                home = e.FeetPosition,
                leash = 15f,
                roots = roots,
                brood = brood,
                choirCenter = home,
                choirRadius = 13f,
                stages = cuts,
                startStage = reached
            };
            e.BeginFight(fight);
            if (reached > 0)
            {
                e.SetHealthFraction(cuts[Mathf.Min(reached, cuts.Length) - 1]);
            }
            // The eruption is placed on the water surface above home, not at her grounded feet.
            Vector3 surface = new Vector3(home.x, waterLine, home.z);
            Fx.Burst(FxKind.Puff, surface, Mire, 30, 4f, 2f, 1.8f, 3f);
            Fx.Burst(FxKind.Debris, surface, new Color(0.12f, 0.1f, 0.08f), 30, 9f, 0.3f, 1.2f, 2f);
            return e;
        }

        protected override void OnSleep(Enemy boss)
        {
            // The splash marks her spot on the water. Clearing fight and wakeClock means OnStir
            // raises her directly, with no tolling.
            if (boss != null)
            {
                Fx.Burst(FxKind.Puff, new Vector3(boss.FeetPosition.x, waterLine, boss.FeetPosition.z), Mire, 30, 4f, 2f, 1.6f, 3f);
            }
            fight = null;
            wakeClock = -1f;
            Callout("THE MOTHER SINKS BACK INTO THE MERE", Lapse);
        }

        protected override void OnStir()
        {
            // Raises her at once, resuming from reached through RiseMother.
            Callout("THE MERE STIRS", Call);
            Churn();
            RiseMother();
        }

        protected override void OnSlain(Enemy boss)
        {
            fight = null;
            // Done is not a quiet state, so OnLook keeps the glow dark from here on.
            if (glow != null)
            {
                glow.intensity = 0f;
            }
            CoopWorld.Banner(Director, "THE MOTHER IS SLAIN", "The Mere is still. Her heart is yours.", true);
            Stingers.Play(StingerId.Boom, 0.8f, 0.9f, AudioBus.Effects);
        }

        public override void CheatSkip()
        {
            Enemy e = Boss;
            // Needs an Active fight with a valid boss. From stage 2 on she is killed outright;
            // before that, her health drops just below the current boundary: 0.65 at stage 0 and
            // 0.32 at stage 1.
            if (Status != State.Active || e == null || fight == null)
            {
                return;
            }
            if (fight.Stage >= 2)
            {
                e.TakeDamage(1e9f, false, Vector3.zero, EquipmentDamage.Other, default(EquipmentAttack), default(Vector3));
            }
            else
            {
                e.SetHealthFraction(fight.stages[fight.Stage] - 0.01f);
            }
        }
    }

    /// <summary>
    /// Something out in the Mere: an arm rises from the water, holds, and sinks again. Timing and no harm.
    /// </summary>
    public sealed class MereTease : MonoBehaviour
    {
        /// <summary>
        /// Phase lengths in seconds, so the whole tease lasts 3.7 s. Rise also sets the width of
        /// the first limb segment.
        /// </summary>
        private const float Rise = 0.9f;
        private const float Hold = 1.3f;
        private const float Sink = 1.5f;
        /// <summary>
        /// Starting depth below the surface, in units.
        /// </summary>
        private const float Height = 5.5f;

        private static readonly Color Bark = new Color(0.11f, 0.08f, 0.07f);
        private static readonly Color BarkLight = new Color(0.2f, 0.15f, 0.12f);
        private static readonly Color Ember = new Color(1f, 0.42f, 0.1f);
        private static readonly Color Mire = new Color(0.07f, 0.11f, 0.1f);

        public static void Show(Vector3 surface)
        {
            GameObject g = new GameObject("Something in the Mere");
            g.transform.SetParent(World.Root, false);
            MereTease t = g.AddComponent<MereTease>();
            t.surface = surface;
            // Starts fully submerged, with a random heading and a 14-degree lean.
            g.transform.SetPositionAndRotation(surface + Vector3.down * Height, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 14f));
            for (int j = 0; j < 3; j++)
            {
                // The segments taper from 0.9 to 0.65 to 0.4 wide and stack at heights 1, 2.8 and
                // 4.6, each tilted 9 degrees more than the last.
                float r = Rise - j * 0.25f;
                Transform limb = Prims.Make(PrimitiveType.Cube, j % 2 == 0 ? Bark : BarkLight, g.transform, "Leg").transform;
                limb.localPosition = new Vector3(0f, 1f + j * 1.8f, j * 0.25f);
                limb.localScale = new Vector3(r, 2f, r);
                limb.localRotation = Quaternion.Euler(j * 9f, 0f, 0f);
                Transform vein = Prims.Make(PrimitiveType.Cube, Ember, limb, "Ember Vein", false, true).transform;
                // At 0.52 of a unit cube, the vein sits just past the limb's front face, so it
                // shows on the surface.
                vein.localPosition = new Vector3(0f, 0f, 0.52f);
                vein.localScale = new Vector3(0.18f, 0.7f, 0.05f);
            }
            Transform claw = Prims.Make(PrimitiveType.Cube, BarkLight, g.transform, "Tip").transform;
            claw.localPosition = new Vector3(0f, 6.1f, 0.8f);
            claw.localScale = new Vector3(0.3f, 1.1f, 0.3f);
            claw.localRotation = Quaternion.Euler(25f, 0f, 0f);
            Fx.Burst(FxKind.Puff, surface, Mire, 26, 4f, 1.6f, 1.6f, 1.2f);
            Fx.Ring(surface, new Color(0.3f, 0.45f, 0.42f), 3.5f, 26, 0.4f);
            Stingers.PlayAt(StingerId.Moan, surface, 1f, 70f, 0.55f, AudioBus.Effects);
            Sfx.Play(SfxId.Growl, 0.6f, 0.4f, 0.02f);
        }

        private Vector3 surface;
        private float age;
        private bool sank;

        private void Update()
        {
            float dt = Time.deltaTime;
            // Frames with no elapsed time are skipped, so a paused game freezes the arm in place.
            if (dt <= 0f)
            {
                return;
            }
            age += dt;
            // The arm rises with ease-out-back over 0.9 s, holds fully up for 1.3 s, then sinks
            // smoothly over 1.5 s starting at age 2.2.
            float rise = age < Rise ? ProcAnim.EaseOutBack(age / Rise, 1.2f)
                : age < Rise + Hold ? 1f : 1f - ProcAnim.Smooth01((age - Rise - Hold) / Sink);
            // The depth is Height times what is left of the rise, plus a 0.05-unit sway along
            // world x.
            transform.position = surface + Vector3.down * (Height * (1f - rise)) + Vector3.right * Mathf.Sin(age * 7f) * 0.05f;
            // Plays one splash as the sink begins, at 2.2 s.
            if (!sank && age >= Rise + Hold)
            {
                sank = true;
                Fx.Burst(FxKind.Puff, surface, Mire, 18, 3f, 1.4f, 1.4f, 1f);
            }
            // Removes itself at 3.7 s, when the sink ends.
            if (age >= Rise + Hold + Sink)
            {
                Destroy(gameObject);
            }
        }
    }
}
