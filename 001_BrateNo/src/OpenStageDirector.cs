using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// An open level: break the Blood Seals across the map to open the final gate to the boss, while gate wardens hold
    /// the walled areas.
    /// </summary>
    public class OpenStageDirector : StageDirector
    {
        public readonly List<Seal> seals = new List<Seal>();
        public readonly List<Warden> wardens = new List<Warden>();

        /// <summary>Boss lairs on the way: each is ticked every frame and told of every kill (see <see cref="BossLair"/>).</summary>
        public readonly List<BossLair> lairs = new List<BossLair>();

        /// <summary>Shortcut doors: they block navigation while shut (see <see cref="ShortcutDoor"/>).</summary>
        public readonly List<ShortcutDoor> doors = new List<ShortcutDoor>();

        [Tooltip("The areas behind the wardens' gates (nothing spawns there until one opens).")]
        public int[] walledZones;

        [Tooltip("Area lookup order: the first of these areas with a volume containing the point wins.")]
        public int[] zoneOrder;
        [Tooltip("The area anything outside every volume belongs to.")]
        public int defaultZone;

        /// <summary>The boss-area index: off limits until the last seal breaks.</summary>
        public int bossZone;

        [Tooltip("The whole map (x, z).")]
        public Rect area;

        [Tooltip("World.MaxZ: the back of the map. Nothing past it can be stood on (the boss's area is inside it, under the yard).")]
        public float lockedMaxZ;

        /// <summary>The way into the boss area (opens on the last seal).</summary>
        public ZoneGate finalGate;

        [Tooltip("Invisible wall in front of the boss area, gone when the final gate opens.")]
        public GameObject finalBarrier;
        public Vector3 merchant;

        private const float SealSightRange = 30f; // the straight-line marking radius for seals (metres)

        // What counts as "down in the crypts" vs above: a seal is only noticed from its own side of this height.
        private const float CryptsBelow = -3f;

        /// <summary>
        /// How close you have to come to a dormant warden's post to wake it. While wardens sleep,
        /// <see cref="WardenWakeEarly"/> applies instead.
        /// </summary>
        private const float WardenWake = 24f;

        /// <summary>Wake distance while wardens sleep (0: coming close never wakes them).</summary>
        private const float WardenWakeEarly = 0f;

        /// <summary>How long a level's wardens stay asleep.</summary>
        private const float WardenEarlySeconds = 180f;

        /// <summary>Further than this from its post, a dormant warden goes away, and an awake one gives up once it's also far from you.</summary>
        private const float WardenLeash = 80f;

        /// <summary>How far from you an awake warden past the leash has to be before it gives up and goes back to its post.</summary>
        private const float WardenLostSight = 40f;

        /// <summary>Within this of its post a warden is raised, dormant.</summary>
        private const float WardenShow = 70f;

        /// <summary>Close enough to its post to count as having seen it.</summary>
        private const float WardenSeen = 45f;

        /// <summary>Within this of the post of a warden that isn't up yet, the floor is hushed.</summary>
        private const float WardenHush = 18f;

        private int broken;
        private EnemySpawner spawner;
        private int pacingZone;

        private static readonly Color RecoilColor = new Color(0.7f, 0.85f, 1f);

        private static readonly Color ReturnColor = new Color(1f, 0.35f, 0.25f);
        private int currentZone = -1;
        private readonly HashSet<int> visited = new HashSet<int>();

        /// <summary>
        /// The horde's pressure: the beat's own value while one owns the floor (a seal ring, a boss/warden/lair/trial
        /// fight, or the recoil after a seal), else easing to the current area's.
        /// </summary>
        private float pressure = 1f;

        // after a seal: the horde slips off and its pressure stays down; a species is favoured once it returns
        private float recoilUntil = -1f;

        private float featuredUntil = -1f;
        private int featured = -1;

        protected override void Start()
        {
            ApplyBounds();
            RebuildNavigation();
            Phase = CampaignPhase.Combat;
            foreach (Seal s in seals) s.evt?.Attach(this, s);
            foreach (BossLair l in lairs) l.Attach(this);
        }

        protected override void Update()
        {
            if (GameManager.Instance != null && !GameManager.Instance.WorldActive) return;
            Player player = Player.Instance;
            if (player == null) return;

            Vector3 p = player.Position;
            int inZone = ZoneIndexAt(p);
            // Until the last seal breaks, the boss area and the back of the map are off limits
            if (!FinalOpen)
            {
                // The 1-unit slack past lockedMaxZ lets the player touch the back edge without
                // being sent back.
                if (inZone == bossZone || p.z > lockedMaxZ + 1f)
                {
                    SendBack(player);
                    // Returning here skips pacing, seals and wardens for this frame, so nothing
                    // ticks against the position the player was just moved from.
                    return;
                }
            }
            // off the sides or the front of the map
            if (p.x < area.xMin - 1f || p.x > area.xMax + 1f || p.z < area.yMin - 1f)
            {
                SendBackInBounds(player);
                return;
            }

            UpdatePacing(inZone, player);

            // a new area counts once you've landed in it
            if (inZone != currentZone && (player.Controller.IsGrounded || currentZone < 0))
            {
                // Before the final gate opens, the boss area never becomes the current area, so
                // its checkpoint is never saved.
                if (FinalOpen || inZone != bossZone)
                {
                    currentZone = inZone;
                    ZoneName = zones[inZone].name;
                    player.Controller.SetCheckpoint(zones[inZone].checkpoint);
                    // HashSet.Add returns false for an area already visited, so each area shows
                    // its banner once.
                    if (visited.Add(inZone))
                    {
                        Seal seal = SealIn(inZone);
                        string subtitle = stage > 1 ? string.Format("{0}  ·  STAGE {1}: the horde is stronger", RegionName, stage) : RegionName;
                        // The first area visited shows the region or stage line; after that, an
                        // area with an unbroken seal gets the seal warning instead of its own
                        // subtitle.
                        ShowBanner(zones[inZone].name, visited.Count == 1 ? subtitle : seal != null && !seal.broken ? "A Blood Seal holds this place" : zones[inZone].subtitle);
                    }
                }
            }

            for (int i = 0; i < seals.Count; i++)
            {
                Seal seal = seals[i];
                // Once found, a seal stays found, even after the player moves away.
                if (!seal.found && Near(seal, p)) seal.found = true;
                // the host runs the seals; a client sees them through the host
                if (!seal.broken && !Coop.IsClient)
                {
                    int at = SealZoneFor(seal, inZone);
                    if (seal.evt != null) seal.evt.Tick(player, at);
                    else UpdateSeal(seal, at);
                }
            }

            for (int i = 0; i < wardens.Count; i++)
            {
                Warden w = wardens[i];
                // marked once you've come close enough to its post
                if (!w.seen && (w.post - p).sqrMagnitude < WardenSeen * WardenSeen) w.seen = true;
                // Co-op: the fight belongs to whoever's nearest to it
                UpdateWarden(w, Coop.Active ? PlayerTargets.NearestPresent(w.post).Position : p);
            }

            for (int i = 0; i < lairs.Count; i++) lairs[i].Tick(player, !Coop.IsClient);

            // Clients stop here; the boss summons only on the host, though a client standing in
            // the arena still counts through PlayerTargets.
            if (Coop.IsClient) return; // one client's wandering never summons the boss for all of them
            // The boss wakes for whoever's standing at its arena: the local player, or a client standing in it.
            bool waking = WakesBoss(p);
            if (Coop.Active)
            {
                foreach (PlayerTarget t in PlayerTargets.All)
                    if (t.Valid && WakesBoss(t.Position)) waking = true;
            }
            // bossSummoned keeps the coroutine from being started again on later frames while the
            // player stays in the arena.
            if (!FinalOpen || bossSummoned || !waking) return;
            StartCoroutine(SummonBoss());
        }

        /// <summary>Whether a standing point is far enough into the boss's yard to wake it (below the portal's height).</summary>
        private bool WakesBoss(Vector3 q)
        {
            // The height limit keeps a player standing above the yard, at portal height or more,
            // from waking the boss.
            return ZoneIndexAt(q) == bossZone && q.z >= bossTriggerZ && q.y < bossPoint.y + 8f;
        }

        /// <summary>The area a seal is judged by: in co-op, the seal's own area while any player stands in it.</summary>
        private int SealZoneFor(Seal seal, int inZone)
        {
            // A seal's ward advances when any player stands in its area, not only the local one.
            if (!Coop.Active || inZone == seal.zone) return inZone;
            foreach (PlayerTarget t in PlayerTargets.All)
                if (t.Valid && ZoneIndexAt(t.Position) == seal.zone) return seal.zone;
            return inZone;
        }

        private void SendBack(Player player)
        {
            // Sending the player back resets their checkpoint to the start, so a respawn cannot
            // land them back in the locked area.
            player.Controller.Teleport(playerStart, 0f);
            player.Controller.SetCheckpoint(playerStart);
            player.Health.TakeFlatDamage(1f);
            ShowBanner("THE GATE IS SEALED", string.Format("Break the Blood Seals first ({0} / {1})", broken, seals.Count));
        }

        /// <summary>Out of the map: back to the current area's checkpoint.</summary>
        private void SendBackInBounds(Player player)
        {
            // The index check covers currentZone still being -1 before any area has been taken.
            Vector3 to = currentZone >= 0 && currentZone < zones.Count ? zones[currentZone].checkpoint : playerStart;
            // The 2-unit lift keeps the teleport from dropping the player into the ground at the
            // checkpoint.
            player.Controller.Teleport(to + Vector3.up * 2f, 0f);
            player.Health.TakeFlatDamage(1f);
            ShowBanner("OUT OF BOUNDS", "Nothing out there was meant to be stood on");
        }

        /// <summary>
        /// The floor's pacing beat (see CurrentBeat): a seal ring, a warden's or the boss's fight, or the horde's recoil
        /// after a seal sets the pressure; once every beat clears it eases back to the current area's.
        /// </summary>
        private void UpdatePacing(int inZone, Player player)
        {
            // Stored for EliteScale, which is read outside Update and needs the area from the last
            // frame.
            pacingZone = inZone; // the current area's knobs
            Beat beat = CurrentBeat;
            if (beat != Beat.None)
            {
                pressure = beat switch
                {
                    Beat.Recoil => recoilPressure,
                    Beat.Seal => zones[RunningSeal.zone].pressure * RunningEvent.ringPressure,
                    Beat.Warden => wardenPressure,
                    Beat.Boss => bossPressure,
                    Beat.Lair => lairPressure,
                    Beat.Trial => CastleRooms.TrialPressure,
                    _ => recoilPressure // Beat.None is filtered above; this keeps the switch exhaustive
                };
            }
            else
            {
                // the current area's own pace, easing from wherever a beat left us
                float t = 1f - Mathf.Exp(-Time.deltaTime * 3f / Mathf.Max(0.1f, pressureEase));
                pressure = Mathf.Lerp(pressure, zones[inZone].pressure, t);
            }

            if (recoilUntil > 0f && Time.time >= recoilUntil)
            {
                // Clearing recoilUntil first makes this block run once per recoil, even though
                // Time.time stays past the old deadline.
                recoilUntil = -1f;
                // A species from the roster is favoured once the horde returns, one further along per seal broken.
                int bambi = 2 + broken;
                // The featured index is 2 plus seals broken, so after the first seal it is roster
                // slot 3; if the stage roster is too short, nothing is favoured.
                featured = bambi < CampaignDefinition.ForStage(stage).roster.Length ? bambi : -1;
                featuredUntil = featured >= 0 ? Time.time + featuredSeconds : -1f;
                DamagePopups.Spawn(player.Position + Vector3.up * 3.2f,
                    "THEY RETURN", ReturnColor, 2.2f);
                // a warning, not a triumph
                Stingers.Play(StingerId.Screech, 0.6f, 0.8f, AudioBus.Effects);
            }
        }

        /// <summary>
        /// After a seal breaks: the horde recoils (pressure held down while ordinary enemies withdraw off-screen), with a
        /// popup, so it's shown, not just felt.
        /// </summary>
        private void StartRecoil()
        {
            recoilUntil = Time.time + recoilSeconds;
            pressure = recoilPressure;
            // Any favoured species is cancelled at once; a new one is chosen when this recoil
            // ends.
            featuredUntil = -1f;
            int withdrawn = EnemySpawner.Instance != null ? EnemySpawner.Instance.Withdraw(recoilWithdraw) : 0;
            Player player = Player.Instance;
            if (player != null)
                DamagePopups.Spawn(player.Position + Vector3.up * 3.2f,
                    "THE HORDE RECOILS", RecoilColor, 2.2f);
            Debug.Log($"[Pacing] Seal broken: the horde recoils for {recoilSeconds:0}s ({withdrawn} withdrew).");
        }

        private void UpdateSeal(Seal seal, int inZone)
        {
            EncounterObjective objective = Kind(seal);
            if (objective == EncounterObjective.Seal)
            {
                // A slaying seal has no area rule: kills are counted by encounter id in CountKill
                // wherever they happen.
                if (seal.kills >= seal.quota) Break(seal);
                return;
            }

            // Outside the seal's area the countdown holds.
            if (inZone != seal.zone) return;
            // The ritual timer only grows while the local or a co-op player is in the seal's area;
            // it is never reset.
            seal.ritual += Time.deltaTime;

            if (spawner == null)
                spawner = FindAnyObjectByType<EnemySpawner>();
            if (spawner == null) return;

            // A hunt uses only slot 0 of required/done; anchors and rituals use all 3.
            int anchors = objective == EncounterObjective.Hunt ? 1 : 3;
            for (int i = 0; i < anchors; i++)
            {
                if (seal.done[i]) continue;
                // A slot is respawned when its enemy is gone but not yet killed, for example after
                // being despawned; a killed one has done set and is skipped.
                if (seal.required[i] != null && seal.required[i].IsAlive) continue;
                // The leader/anchors rise at their own points, else at the seal
                Vector3 at = seal.objectivePoints != null && i < seal.objectivePoints.Length ? seal.objectivePoints[i] : seal.point;
                Enemy member = StageDirector.SpawnRequired(spawner,
                    objective == EncounterObjective.Hunt ? CampaignDefinition.Enemy(Encounter(seal).leader, false) : StageDirector.anchor,
                    at, objective == EncounterObjective.Hunt);
                // A failed spawn leaves the slot empty, so it is retried next frame.
                if (member != null) seal.required[i] = member;
            }

            bool all = true;
            for (int i = 0; i < anchors; i++) all &= seal.done[i];
            if (!all) return;

            // A ritual needs both the anchors destroyed and 60 seconds spent in the area; the
            // other kinds break once the anchors or leader are done.
            if (objective != EncounterObjective.Ritual || seal.ritual >= 60f) Break(seal);
        }

        /// <summary>Near enough to notice, on the same side of the crypts line.</summary>
        private static bool Near(Seal seal, Vector3 p)
        {
            // Players above and below the crypts line never notice each other's seals, even when
            // directly overhead.
            if ((p.y < CryptsBelow) != (seal.point.y < CryptsBelow)) return false;
            float dx = p.x - seal.point.x, dz = p.z - seal.point.z;
            return dx * dx + dz * dz <= SealSightRange * SealSightRange;
        }

        private void UpdateWarden(Warden w, Vector3 p)
        {
            // its invisible walls go the moment its gate opens, for everyone
            if (w.barriers != null && w.GateOpen)
            {
                foreach (GameObject barrier in w.barriers)
                    if (barrier != null) barrier.SetActive(false);
                // Setting barriers to null makes this run once per warden.
                w.barriers = null;
            }
            // The host fights; a client watches.
            if (w.slain || Coop.IsClient) return;

            // Measured to the post, and only on the same level.
            float dx = p.x - w.post.x, dz = p.z - w.post.z;
            float stride = dx * dx + dz * dz;
            // Within 14 units of height counts as the same level; waking also needs to be within 6
            // units.
            bool sameLevel = Mathf.Abs(p.y - w.post.y) < 14f;

            // Not up: raise it dormant at its post once you come near.
            if (w.enemy == null || !w.enemy.IsAlive)
            {
                w.enemy = null;
                // With a despawn radius (WardenLeash) larger than the spawn radius (WardenShow), a
                // dormant warden does not flicker at the edge.
                if (sameLevel && stride < WardenShow * WardenShow) w.enemy = SpawnWarden(w, dormant: true);
                return;
            }

            // Dormant: gone once you're far, woken once you're close enough.
            if (w.enemy.Dormant)
            {
                if (!sameLevel || stride > WardenLeash * WardenLeash) { Unshow(w); return; }
                float wake = WardensSleep ? WardenWakeEarly : WardenWake;
                // A wake distance of 0 while wardens sleep means only RattleWakes can rouse them.
                if (wake <= 0f || stride > wake * wake || Mathf.Abs(p.y - w.post.y) > 6f) return;
                Rouse(w);
                return;
            }

            // Left far behind: it goes away (the fight restarts from the top when you return).
            Vector3 since = w.enemy.Position - p;
            // An awake warden is only dropped when both its post is past the leash from the player
            // and its body is more than WardenLostSight away.
            if (stride > WardenLeash * WardenLeash && since.x * since.x + since.z * since.z > WardenLostSight * WardenLostSight)
            {
                w.enemy.Despawn();
                w.enemy = null;
            }
        }

        /// <summary>Raises a warden on the first reachable ground around its post, dormant or fighting.</summary>
        private Enemy SpawnWarden(Warden w, bool dormant)
        {
            if (spawner == null) spawner = FindAnyObjectByType<EnemySpawner>();
            if (spawner == null) return null;
            EnemyDefinition roster = CampaignDefinition.Warden(w.model);

            for (int i = 0; i < 12; i++)
            {
                // Tries a 3-wide grid stepping back from the post: i=0..2 gives x offsets -3, 0,
                // +3 at z 0, i=3..5 the same at z -3, down to z -9 at i=9..11; the first spot that
                // is reachable and has ground wins.
                Vector3 at = w.post + new Vector3((i % 3 - 1) * 3f, 0f, -(i / 3) * 3f);
                // only somewhere the navigation agrees is reachable
                if (CampaignNavigation.Current != null && !CampaignNavigation.Current.Reachable(at + Vector3.up)) continue;
                if (!World.TryGround(at, w.post.y, out float ground)) continue;
                at.y = ground;
                // When dormant, the fallback yaw is WardenEarlySeconds read as degrees, so a
                // warden without a look faces 180 degrees.
                return Raise(w, roster, at, dormant ? (Quaternion?)Quaternion.Euler(0f, w.look != null ? w.look.restYaw : WardenEarlySeconds, 0f) : null, dormant);
            }
            return null;
        }

        // One staging for both: the fight when woken, the dormant shape when not.
        private Enemy Raise(Warden w, EnemyDefinition definition, Vector3 point, Quaternion? facing, bool dormant)
        {
            Enemy enemy = spawner.Spawn(definition, point, false, true);
            enemy.IsWarden = true;
            if (facing.HasValue) enemy.transform.rotation = facing.Value;
            if (dormant)
            {
                enemy.Dormant = true;
                enemy.Asleep = WardensSleep;
                enemy.SkipEmerge();
                return enemy;
            }
            enemy.BeginFight(w.model switch
            {
                EnemyModel.Gaoler => new GaolerFight(),
                EnemyModel.Gatehound => new GatehoundFight(),
                _ => null
            });
            return enemy;
        }

        /// <summary>The dormant shape wakes where it is, keeps its direction, and the first wakeup gets the banner.</summary>
        private void Rouse(Warden w)
        {
            if (w.enemy == null || !w.enemy.Dormant) return;
            Vector3 at = w.enemy.FeetPosition;
            Quaternion facing = w.enemy.transform.rotation;
            EnemyDefinition roster = w.enemy.Definition;
            // The dormant body is removed before the fighting one is raised, so there are never
            // two bodies for one warden.
            Unshow(w);
            w.enemy = Raise(w, roster, at, facing, false);
            // Raise has just spawned a fresh body at the dormant one's feet, so the emerge
            // animation is skipped to avoid it rising twice.
            w.enemy.SkipEmerge(); // it's already standing there
            if (w.met) return;
            w.met = true;
            ShowBanner(w.name.ToUpperInvariant(), w.title);
            Stingers.Play(StingerId.Boom, 0.6f, 0.7f, AudioBus.Effects);
        }

        private static void Unshow(Warden w)
        {
            if (w.enemy == null) return;
            // Both flags are cleared before Despawn because a dormant body yields without being
            // queued, which would leave it behind.
            w.enemy.Dormant = w.enemy.Asleep = false; // so Despawn queues it fully (a dormant body yields without queueing)
            w.enemy.Despawn();
            w.enemy = null;
        }

        /// <summary>A disturbed warden wakes, once the opening stretch is over.</summary>
        public void RattleWakes(Warden w)
        {
            if (Coop.IsClient || w.slain || WardensSleep) return;
            Rouse(w);
        }

        /// <summary>The opening stretch of a level, while its wardens sleep.</summary>
        public bool WardensSleep => GameManager.Instance != null && GameManager.Instance.RunTime < WardenEarlySeconds;

        /// <summary>Near the post of a warden that's not slain, not awake, and whose gate is still shut.</summary>
        public override bool Hushed(Vector3 p)
        {
            foreach (Warden w in wardens)
                if (!w.slain && !w.GateOpen && !w.Awake)
                {
                    float dx = p.x - w.post.x, dz = p.z - w.post.z;
                    if (dx * dx + dz * dz < WardenHush * WardenHush) return true;
                }
            return false;
        }

        /// <summary>A warden dies: its gate opens.</summary>
        internal void Slay(Warden w)
        {
            w.slain = true;
            w.enemy = null;
            // This is read before Open so the banner can tell whether the gate was already open.
            bool alreadyOpen = w.GateOpen;
            if (w.door != null) w.door.Open();
            Stingers.Play(StingerId.Boom, 0.7f, 0.9f, AudioBus.Effects);
            ShowBanner(w.name.ToUpperInvariant() + " IS SLAIN",
                alreadyOpen ? "Its gate already stands open" : w.opens);
            CoopWorld.WardenSlain(this, w);
        }

        /// <summary>Opens every warden's gate.</summary>
        public void OpenGates()
        {
            foreach (Warden w in wardens)
                if (w.door != null) w.door.Open();
        }

        /// <summary>The warden closest to (or fighting) a point, for the HUD's boss bar: null once the walls are open.</summary>
        public Warden NearestWarden(Vector3 p)
        {
            if (KeepOpen) return null;
            Warden best = null; float bestD = float.MaxValue;
            foreach (Warden w in wardens)
            {
                if (w.slain || w.GateOpen) continue;
                // Awake is checked first so enemy is non-null when its position is used.
                float d = ((w.Awake ? w.enemy.Position : w.post) - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = w; }
            }
            return best;
        }

        protected override void CountKill(Enemy enemy)
        {
            if (Coop.IsClient) return; // the session is the host's fight

            // A warden's body died (the gate it kept stands open for good).
            foreach (Warden w in wardens)
                if (!w.slain && w.enemy == enemy) Slay(w);

            for (int i = 0; i < lairs.Count; i++) lairs[i].Killed(enemy);

            foreach (Seal seal in seals)
            {
                if (seal.broken) continue;
                // Any kill with the seal's encounter id counts, including ones by other players or
                // with the seal's area left.
                if (enemy.EncounterId == seal.encounter) seal.kills++;
                for (int i = 0; i < seal.required.Length; i++)
                {
                    if (seal.required[i] != enemy) continue;
                    seal.done[i] = true;
                    // Clearing the slot stops UpdateSeal from treating it as dead and spawning a
                    // replacement.
                    seal.required[i] = null;
                }
            }
        }

        public override string Objective
        {
            get
            {
                if (bossDead) return PortalObjective;
                if (bossSummoned) return "Destroy " + BossName;

                // A warden's fight is the level's objective while it's up.
                Warden warden = AwakeWarden;
                if (warden != null)
                    return warden.GateOpen ? "Slay " + warden.name : "Slay " + warden.name + " to open its gate";

                // and a boss's lair, the same way
                BossLair lair = ActiveLair;
                if (lair != null) return lair.Objective;

                if (!KeepOpen)
                    return WardensSleep
                        ? "Walls shut. Something sleeps at the gates: grow strong first"
                        : "Walls shut. The gate wardens are awake";

                // A seal's ring run is the objective.
                SealEvent run = RunningEvent;
                if (run != null) return run.Objective;

                // A castle trial: its room's own objective
                TrialRoom trial = CastleRooms.RunningTrial;
                if (trial != null) return trial.Objective;

                Seal here = currentZone >= 0 ? SealIn(currentZone) : null;
                if (here != null && !here.broken)
                {
                    if (here.evt != null) return here.evt.Objective;
                    switch (Kind(here))
                    {
                        case EncounterObjective.Hunt:
                            return here.name + ": hunt down the marked " + CampaignDefinition.Enemy(Encounter(here).leader, false).name;
                        case EncounterObjective.Anchors:
                            return string.Format("{0}: find and destroy the anchors {1} / 3", here.name, Done(here));
                        case EncounterObjective.Ritual:
                            return string.Format("{0}: survive {1}s · anchors {2} / 3", here.name, Mathf.CeilToInt(Mathf.Max(0f, 60f - here.ritual)), Done(here));
                        default:
                            return string.Format("{0}: slay {1} / {2} here", here.name, Mathf.Min(here.kills, here.quota), here.quota);
                    }
                }

                if (!FinalOpen)
                {
                    List<string> unbroken = new List<string>();
                    foreach (Seal s in seals) if (!s.broken) unbroken.Add(s.where);
                    return string.Format("Break the Blood Seals ({0} / {1}): {2}", broken, seals.Count, string.Join(" · ", unbroken));
                }
                return bossApproach;
            }
        }

        public void Break(Seal seal)
        {
            // This guard makes Break safe to call again, for example from CoopWorld or BreakSeal,
            // without counting twice.
            if (seal.broken) return;
            seal.broken = true;
            seal.found = true;
            broken++;
            // The break is counted before the gate and final-gate logic, so FinalOpen below
            // already includes this seal.
            RunEconomy.Instance?.EncounterComplete(seal.encounter);
            for (int i = 0; i < seal.required.Length; i++)
            {
                if (seal.required[i] != null && seal.required[i].IsAlive) seal.required[i].Despawn();
                seal.required[i] = null;
            }
            seal.evt?.End(); // the ring's fight ends with the seal
            // With chest null, the chest falls back to the seal point.
            RunEconomy.Instance?.DropChest((seal.chest ?? seal.point), true, false);
            if (seal.gate != null)
            {
                seal.gate.Open();
                Block(seal.gate.footprint, false); // its way is open
            }
            if (seal.lamp != null) seal.lamp.SetActive(false);
            Stingers.Play(StingerId.Boom, 0.7f, 0.9f, AudioBus.Effects); // a seal falling: struck down, not won
            // Recoil starts even on the last seal, so the route to the boss opens with a thin
            // horde.
            StartRecoil();
            if (FinalOpen)
                OpenFinalGate();
            else
                ShowBanner(seal.name.ToUpperInvariant() + " IS BROKEN",
                    seal.opens ?? string.Format("{0} seals remain", SealsRemaining));
            CoopWorld.SealBroken(this, seal); // and every other player's copy of the level breaks it too
        }

        /// <summary>The last seal: the final gate opens, the barrier falls, and the level is yours to cross.</summary>
        private void OpenFinalGate()
        {
            if (finalGate != null) { finalGate.Open(); Block(finalGate.footprint, false); }
            if (finalBarrier != null) finalBarrier.SetActive(false);
            // Bounds are applied again after the barrier falls; the navigation is then refreshed
            // so agents route through the opened gate.
            ApplyBounds();
            CampaignNavigation.Current?.Refresh();
            Phase = CampaignPhase.Combat;
            ShowBanner("THE LAST SEAL IS BROKEN", bossApproach);
        }

        /// <summary>Breaks the seal of the area you're in, else the nearest unbroken one.</summary>
        public override void BreakSeal()
        {
            Vector3 p = Player.Instance != null ? Player.Instance.Position : playerStart;
            int inZone = ZoneIndexAt(p);
            Seal best = null;
            float bestD = float.MaxValue;
            foreach (Seal seal in seals)
            {
                if (seal.broken) continue;
                // A seal in the player's area gets distance -1, so it beats every other seal;
                // among the rest, the nearest wins.
                float d = seal.zone == inZone ? -1f : (seal.point - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = seal; }
            }
            if (best != null) Break(best);
        }

        public override void ApplyBounds()
        {
            // HalfSize is taken from the wider side, so an uneven area like xMin -40, xMax 60
            // gives 60.
            World.HalfSize = Mathf.Max(-area.xMin, area.xMax);
            World.MinZ = area.yMin;
            // The back stays at lockedMaxZ even after the final gate opens; the boss area lies
            // within it.
            World.MaxZ = lockedMaxZ;
        }

        /// <summary>The base obstacles plus every seal gate, the final gate and the shortcut doors.</summary>
        public override List<GameObject> NavigationObstacles()
        {
            var obstacles = base.NavigationObstacles();
            foreach (Seal seal in seals)
                if (seal.gate != null) obstacles.Add(seal.gate.gameObject);
            if (finalGate != null) obstacles.Add(finalGate.gameObject);
            foreach (ShortcutDoor door in doors)
                if (door != null && door.door != null) obstacles.Add(door.door.gameObject);
            return obstacles;
        }

        public override void OnNavigationBuilt(CampaignNavigation navigation)
        {
            foreach (Seal seal in seals)
                if (seal.gate != null && !seal.gate.IsOpen) Block(seal.gate.footprint, true, navigation);
            if (finalGate != null && !finalGate.IsOpen) Block(finalGate.footprint, true, navigation);
            foreach (ShortcutDoor door in doors)
                if (door != null && !door.IsOpen) Block(door.footprint, true, navigation);
        }

        // A gate or door shuts or opens the route: its footprint is blocked or cleared on the navigation
        public static void Block(Bounds footprint, bool on, CampaignNavigation navigation = null)
        {
            if (navigation == null) navigation = CampaignNavigation.Current;
            // A zero-size footprint means the gate has no navigation footprint, so nothing is
            // blocked.
            if (navigation == null || footprint.size == Vector3.zero) return;
            navigation.SetBlocked(footprint, on);
        }

        [Header("Horde pacing")]
        [Tooltip("Seconds the horde stays thin after a seal breaks.")]
        public float recoilSeconds = 20f;

        [Tooltip("Pressure while the horde recoils.")]
        public float recoilPressure = 0.2f;

        [Tooltip("When a seal breaks, ordinary enemies out of view and further than this slip off into the dark.")]
        public float recoilWithdraw = 25f;

        [Tooltip("Seconds the species a seal let in is favoured once the horde returns.")]
        public float featuredSeconds = 30f;

        [Tooltip("Pressure while a warden is on its feet, so its tells read.")]
        public float wardenPressure = 0.75f;

        [Tooltip("Pressure while the boss is up (it brings its own adds).")]
        public float bossPressure = 0.3f;

        [Tooltip("Pressure while a lair's boss is up (it brings its own adds too).")]
        public float lairPressure = 0.3f;

        [Tooltip("Seconds an area's pressure takes to ease in. Beats start at once and ease out over the same time.")]
        public float pressureEase = 4f;

        /// <summary>One of the Blood Seals: where it is, its ward, and what breaking it opens.</summary>
        public class Seal
        {
            public string name;

            [Tooltip("Short name of where it is, for the objective line.")]
            public string where;

            public int zone, encounter;

            [Tooltip("Kills needed, for a slaying seal.")]
            public int quota;

            [Tooltip("The seal itself (the map marks it here).")]
            public Vector3 point;

            [Tooltip("Where the hunt leader or the anchors appear (the leader uses the first).")]
            public Vector3[] objectivePoints;

            [Tooltip("What opens when it breaks (at least the seal's own glow).")]
            public ZoneGate gate;

            [Tooltip("Its lamp on the final gate, put out when it breaks.")]
            public GameObject lamp;

            [Tooltip("Banner subtitle when it breaks.")]
            public string opens;

            [Tooltip("Whether the player has come across it (the map only marks seals they have found).")]
            public bool found;

            public bool broken;
            public int kills;
            public float ritual;

            [Tooltip("Fought as a set piece (see SealEvent) instead of its encounter's objective; null = the encounter's objective.")]
            public SealEvent evt;

            [Tooltip("Where its free chest drops when it breaks (null = at the seal itself).")]
            public Vector3? chest;

            public readonly Enemy[] required = new Enemy[3];
            public readonly bool[] done = new bool[3];
        }

        /// <summary>A boss guarding a route, its post, its gate, and what it wakes.</summary>
        public class Warden
        {
            public string name;

            [Tooltip("Where it stands, for the objective line (\"drawbridge\").")]
            public string where;

            [Tooltip("Banner subtitle the first time it rises.")]
            public string title;

            [Tooltip("Banner subtitle when it dies.")]
            public string opens;

            public EnemyModel model;

            [Tooltip("Where it waits (ground).")]
            public Vector3 post;

            public ShortcutDoor door;

            [Tooltip("Invisible walls along the walls it keeps (so nothing air-jumps over them), gone once its gate opens.")]
            public GameObject[] barriers;

            [Tooltip("Its body: standing at its post, dormant (asleep for the first minutes), or up and fighting.")]
            public Enemy enemy;

            [Tooltip("Whether the player has seen it rise (the first time gets the banner).")]
            public bool met;

            [Tooltip("Whether the player has come in sight of its post (the map then marks it).")]
            public bool seen;

            public bool slain;

            [Tooltip("Its chain, keys, snoring and rattling gate (WardenPost).")]
            public WardenPost look;

            public bool GateOpen => door == null || door.IsOpen;
            public bool Awake => enemy != null && enemy.IsAlive && !enemy.Dormant;
        }

        // What owns the floor right now, in priority order: the boss, an awake warden, a lair's boss, a seal's set piece,
        // a castle trial, the recoil after a seal, else nothing (the pacing default).
        private enum Beat { None, Recoil, Seal, Warden, Lair, Trial, Boss }
        private Beat CurrentBeat
        {
            get
            {
                // The order of checks sets the priority: the boss outranks a warden, a warden a
                // lair, and so on down to the recoil.
                if (Phase == CampaignPhase.Boss) return Beat.Boss;
                if (AwakeWarden != null) return Beat.Warden;
                if (ActiveLair != null) return Beat.Lair;
                if (RunningEvent != null) return Beat.Seal;
                if (CastleRooms.RunningTrial != null) return Beat.Trial;
                return Time.time < recoilUntil ? Beat.Recoil : Beat.None;
            }
        }

        /// <summary>The lair whose boss is up, or null.</summary>
        public BossLair ActiveLair
        {
            get { foreach (var l in lairs) if (l.Boss != null) return l; return null; }
        }

        /// <summary>The first lair that shows its hint.</summary>
        public BossLair LairHint
        {
            get { foreach (var l in lairs) if (l.ShowsHint) return l; return null; }
        }

        /// <summary>A seal's ring set piece running right now: it's the level's beat until it's won.</summary>
        public SealEvent RunningEvent
        {
            get { foreach (var s in seals) if (!s.broken && s.evt != null && s.evt.Running) return s.evt; return null; }
        }
        private Seal RunningSeal
        {
            get { foreach (var s in seals) if (!s.broken && s.evt != null && s.evt.Running) return s; return null; }
        }

        /// <summary>Whether every seal is broken (the final gate is open).</summary>
        public bool FinalOpen
        {
            // With no seals, FinalOpen is true from the start.
            get { return broken >= seals.Count; }
        }

        /// <summary>Whether the walls are open: no wardens, or any warden's gate stands open.</summary>
        public bool KeepOpen
        {
            get
            {
                if (wardens.Count == 0) return true;
                // Any single open gate opens every walled area.
                foreach (Warden w in wardens) if (w.GateOpen) return true;
                return false;
            }
        }

        // The awake warden's body, or null.
        public Enemy ActiveWarden => AwakeWarden?.enemy;

        /// <summary>The warden that's up and fighting, or null.</summary>
        private Warden AwakeWarden
        {
            get { foreach (Warden w in wardens) if (w.Awake) return w; return null; }
        }

        public override int UnlockedZone => broken;
        public override int SealsRemaining => seals.Count - broken;
        public override int SpawnTier => broken;
        public override Rect NavigationArea => area;

        /// <summary>The whole map's the navigation area.</summary>
        public override bool NavigationIncludes(Vector3 p) => true;

        public override Vector3 MerchantPoint => merchant;

        /// <summary>The boss's arena.</summary>
        public override bool IsBossArea(Vector3 p) => ZoneIndexAt(p) == bossZone;

        /// <summary>The current pacing pressure.</summary>
        public override float HordePressure => pressure;

        /// <summary>Which area a point's in: the first volume containing it (in <see cref="zoneOrder"/>), else the default.</summary>
        public override int ZoneIndexAt(Vector3 p)
        {
            // Areas not listed in zoneOrder are never matched by volume; a point in none of them
            // gets defaultZone.
            if (zoneOrder != null)
                foreach (int z in zoneOrder)
                {
                    var volumes = zones[z].volumes;
                    if (volumes != null)
                        for (int i = 0; i < volumes.Length; i++)
                            if (volumes[i].Contains(p)) return z;
                }
            return defaultZone;
        }

        public override int EncounterAt(Vector3 p) => zones[ZoneIndexAt(p)].encounter;

        /// <summary>Whether a point can be reached: not the boss area before the last seal, not a walled area while the walls are shut.</summary>
        public override bool IsAccessible(Vector3 p)
        {
            int zone = ZoneIndexAt(p);
            if (!FinalOpen && zone == bossZone) return false;
            if (walledZones != null && !KeepOpen)
            {
                foreach (int walled in walledZones)
                    if (walled == zone) return false;
            }
            return true;
        }

        public override Palette PaletteAt(Vector3 p) => zones[ZoneIndexAt(p)].palette;

        /// <summary>Elite frequency reads per area here too.</summary>
        public override float EliteScale => zones.Count > 0 ? zones[pacingZone].eliteScale : 1f;

        /// <summary>Swarms and events hold while any beat owns the floor.</summary>
        public override bool SwarmsHeld => CurrentBeat != Beat.None;
        public override bool HoldEvents => CurrentBeat != Beat.None;
        /// <summary>
        /// Once featuredUntil passes, -1 is returned even though featured keeps its old value.
        /// </summary>
        public override int FeaturedSpecies => Time.time < featuredUntil ? featured : -1;
        public override bool SealEventRunning => RunningEvent != null;

        /// <summary>The spawner's cap on living enemies (900 without a spawner).</summary>
        public override int BossSummonLimit => EnemySpawner.Instance != null ? EnemySpawner.Instance.maxAlive : 900;

        // The current beat, described with its count-downs.
        public override string PacingBeat
        {
            get
            {
                switch (CurrentBeat)
                {
                    case Beat.Recoil: return string.Format("recoil {0}s, swarms held", Mathf.CeilToInt(recoilUntil - Time.time));
                    // Only reached for Beat.Seal, when RunningEvent is non-null.
                    case Beat.Seal: return RunningEvent.Title.ToLowerInvariant() + " " + RunningEvent.Step.ToLowerInvariant() + ", swarms held";
                    case Beat.Warden: return "warden up, swarms held";
                    case Beat.Lair: return ActiveLair.Title.ToLowerInvariant() + " up, swarms held";
                    case Beat.Trial: return CastleRooms.RunningTrial.name.ToLowerInvariant() + " trial, swarms held";
                    case Beat.Boss: return "boss up, swarms held";
                    default:
                        if (FeaturedSpecies < 0) return "";
                        EnemyModel[] roster = CampaignDefinition.ForStage(stage).roster;
                        return FeaturedSpecies < roster.Length
                            ? string.Format("favouring {0} {1}s", roster[FeaturedSpecies], Mathf.CeilToInt(featuredUntil - Time.time))
                            : "";
                }
            }
        }

        public Seal SealIn(int zone)
        {
            // The first seal in the area is returned, so a second seal in the same area is never
            // shown by SealIn.
            foreach (Seal seal in seals) if (seal.zone == zone) return seal;
            return null;
        }

        /// <summary>A seal's encounter definition.</summary>
        private EncounterDefinition Encounter(Seal seal) => CampaignDefinition.ForStage(stage).encounters[seal.encounter];

        /// <summary>What its ward asks.</summary>
        private EncounterObjective Kind(Seal seal) => Encounter(seal).objective;

        private static int Done(Seal seal)
        {
            int n = 0;
            foreach (bool d in seal.done) if (d) n++;
            return n;
        }
    }
}
