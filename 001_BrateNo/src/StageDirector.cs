/*
 * Runs a linear stage made of zones ordered along Z, where each sealed zone opens only after its
 * encounter is done and the last zone holds the boss. Each frame, Update shows the banner and
 * checkpoint for the zone the player reaches. On the host it then checks the unlocked zone's
 * encounter: it counts kills for a Seal, or keeps three anchors or one hunt leader alive for the
 * other kinds. Kill events feed CountKill, which updates the counters and required-enemy slots
 * that Update and UpdateObjective read. BreakSeal advances unlockedZone, resets that encounter
 * state, widens the world bounds and rebuilds navigation. Once the final zone is unlocked and a
 * player passes bossTriggerZ, SummonBoss runs once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public class StageDirector : MonoBehaviour
    {
        public class Zone
        {
            public string name;
            public float startZ;
            public float endZ;
            public float halfWidth;
            /// <summary>
            /// A quota above zero marks a sealed zone. The zone whose quota is 0 is where Update
            /// may summon the boss, and BreakSeal refuses to advance past it.
            /// </summary>
            [Tooltip("Kills needed to break this zone's seal. 0 = final zone (boss).")] public int killQuota;
            public ZoneGate gate;
            public Palette palette;
            public Vector3 checkpoint;
            [Tooltip("Floor height of the area (the catacombs are underground, the ramparts high up).")] public float floorY;
            [Tooltip("Half-width of the open ground the test bot farms in (0 = halfWidth - 8).")] public float botHalfWidth;
            [Tooltip("Where this encounter's anchors, ritual sources or hunt leader appear (the leader uses the first). Empty = in front of the entrance.")] public Vector3[] objectivePoints;
            [Tooltip("Open maps: the boxes this area covers. Empty = the band startZ..endZ.")] public Bounds[] volumes;
            [Tooltip("Open maps: where the map writes the area's name.")] public Vector3 label;
            [Tooltip("Open maps: the line under the area's title card the first time you walk in (null = none).")] public string subtitle;
            [Tooltip("Open maps: an area you can only drop into (the Deep, down the oubliette). The campaign validator checks it from its checkpoint instead of the entrance, and that it joins the rest once its shortcut door opens.")] public bool oneWayIn;
            [Tooltip("Open maps: how rich the hidden XP caches here are (XpCache.Kind): 0 = the forest's, 1 = the castle's, 2 = the crypts'.")] public int xpCacheTier;
            [Tooltip("Open maps: the encounter fought here (-1 = none).")] public int encounter = -1;
            [Tooltip("Open maps: how thick the horde is here (spawn rate, living ceiling and swarm size ×this). 1 = the run's usual horde.")] public float pressure = 1f;
            [Tooltip("Open maps: elite chance ×this here.")] public float eliteScale = 1f;
        }

        /// <summary>
        /// Zones must be in ascending Z order with at least one entry, because ZoneIndexAt returns
        /// the first zone whose endZ exceeds z and many members index zones[0] directly.
        /// </summary>
        public readonly List<Zone> zones = new List<Zone>();
        public int stage = 1;
        [Tooltip("Chests scattered on top of the usual 40-50 (big maps).")] public int extraChests;
        [Tooltip("Charge torches scattered over the reachable ground each run (see ChargeTorch). 0 = none.")] public int torchCount;
        [Tooltip("Objective text on the way into the boss arena.")] public string bossApproach = "Approach the Demon Gate...";
        /// <summary>
        /// Start sets this to Combat. It becomes Boss when the boss is summoned and Cleared once
        /// the boss is defeated.
        /// </summary>
        public CampaignPhase Phase { get; protected set; } = CampaignPhase.Introduction;
        /// <summary>
        /// Awake sets this, and OnDestroy clears it only if it still points at this director.
        /// </summary>
        public static StageDirector Current { get; private set; }
        public string RegionName { get { return CampaignDefinition.ForStage(stage).name; } }
        public string BossName { get { return CampaignDefinition.Enemy(CampaignDefinition.ForStage(stage).boss, boss: true).name; } }
        public System.Func<Vector3, bool> torchSiteOk;
        /// <summary>
        /// A single shared definition that UpdateObjective spawns for both anchor and ritual
        /// encounters.
        /// </summary>
        protected static readonly EnemyDefinition anchor = new EnemyDefinition { name = "Ritual Anchor", model = EnemyModel.OrbitingEyes, health = 110, speed = 0, damage = 8, xp = 12 };

        /// <summary>
        /// Kill events are static, so OnDisable removes these handlers again to stop a disabled
        /// director from counting kills.
        /// </summary>
        void OnEnable()
        {
            Enemy.Killed += CountKill;
            Enemy.KilledByTeammate += CountKill;
        }

        void OnDisable()
        {
            Enemy.Killed -= CountKill;
            Enemy.KilledByTeammate -= CountKill;
        }

        /// <summary>
        /// Indexed by unlockedZone. The Objective getter short-circuits on killQuota first, so the
        /// final boss zone's entry is never looked up there.
        /// </summary>
        EncounterDefinition Encounter { get { return CampaignDefinition.ForStage(stage).encounters[unlockedZone]; } }
        EncounterObjective ObjectiveKind { get { return Encounter.objective; } }
        /// <summary>
        /// Three slots for required enemies. Anchor and ritual encounters use all three, while a
        /// hunt uses only slot 0.
        /// </summary>
        private readonly Enemy[] required = new Enemy[3];
        private readonly bool[] completed = new bool[3];
        /// <summary>
        /// Kills count only on the host and only for enemies tagged with the unlocked encounter. A
        /// required enemy that dies is marked completed and its slot is cleared, so UpdateObjective
        /// will not spawn it again.
        /// </summary>
        protected virtual void CountKill(Enemy enemy)
        {
            if (Coop.IsClient) return;
            if (enemy.EncounterId == unlockedZone) encounterKills++;
            for (var i = 0; i < required.Length; i++)
                if (required[i] == enemy) { completed[i] = true; required[i] = null; }
        }

        /// <summary>
        /// These accessors let co-op sync read and overwrite the encounter state. NetCompleted
        /// hands out the live array.
        /// </summary>
        internal int NetKills { get { return encounterKills; } set { encounterKills = value; } }
        internal float NetRitual { get { return ritualTime; } set { ritualTime = value; } }
        internal bool[] NetCompleted { get { return completed; } }

        // false clears it, so the boss can be summoned again
        internal bool NetBossSummoned { get { return bossSummoned; } set { bossSummoned = value; if (value && !bossDead) Phase = CampaignPhase.Boss; } }

        public string Banner { get; private set; }
        public string BannerSub { get; private set; }
        public float BannerStart { get; private set; } = -100;
        public string ZoneName { get; protected set; } = "";
        /// <summary>
        /// Falls back to playerStart when there is no player instance.
        /// </summary>
        public Zone PlayerZone { get { return zones[ZoneIndexAt(Player.Instance != null ? Player.Instance.Position : playerStart)]; } }
        int Kills { get { return GameManager.Instance != null ? GameManager.Instance.Kills : 0; } }
        protected bool bossSummoned, bossDead;
        protected const string PortalObjective = "Enter the portal: back to the start, harder";
        /// <summary>
        /// The cases are checked in priority order: non-Seal encounter progress, then seal kills,
        /// then boss slain, then boss active, then still behind the final zone, then the approach
        /// text. For example, with ritualTime at 12.3 and one anchor done, the text reads "Survive
        /// the ritual: 48s · 1 / 3".
        /// </summary>
        public virtual string Objective
        {
            get
            {
                var zone = zones[unlockedZone];
                if (zone.killQuota > 0 && ObjectiveKind != EncounterObjective.Seal)
                {
                    var complete = 0;
                    foreach (var value in completed) if (value) complete++;
                    if (ObjectiveKind == EncounterObjective.Hunt) return "Defeat the marked hunt leader";
                    return (ObjectiveKind == EncounterObjective.Ritual ? "Survive the ritual: " + Mathf.CeilToInt(Mathf.Max(0, 60 - ritualTime)) + "s · " : "Destroy tethered anchors: ") + complete + " / 3";
                }
                if (zone.killQuota > 0)
                    return "Break the Blood Seal: slay " + Mathf.Min(encounterKills, zone.killQuota) + " / " + zone.killQuota;
                if (bossDead)
                    return PortalObjective;
                if (bossSummoned)
                    return "Destroy " + BossName;
                if (Player.Instance != null && Player.Instance.Position.z < zone.startZ)
                    return "The gate is open. Press on.";
                return bossApproach;
            }
        }
        private int killsAtSealStart;
        /// <summary>
        /// Starting at -1 lets zone 0 show its banner on first entry.
        /// </summary>
        private int shownZone = -1;
        int encounterKills;
        float ritualTime;

        void Awake()
        {
            Current = this;
        }

        void OnDestroy()
        {
            if (Current == this) Current = null;
        }

        /// <summary>
        /// Sets the world bounds, builds or refreshes navigation for the starting unlock, then
        /// enters Combat.
        /// </summary>
        protected virtual void Start()
        {
            killsAtSealStart = Kills;
            ApplyBounds();
            RebuildNavigation();
            Phase = CampaignPhase.Combat;
        }

        protected void RebuildNavigation()
        {
            // The first call adds a CampaignNavigation component and builds it from this director.
            // Later calls only refresh the existing instance.
            if (CampaignNavigation.Current == null) gameObject.AddComponent<CampaignNavigation>().Build(this);
            else CampaignNavigation.Current.Refresh();
        }

        protected virtual void Update()
        {
            if (GameManager.Instance != null && !GameManager.Instance.WorldActive) return;

            var player = Player.Instance;
            if (player == null) return;

            var z = player.Position.z;

            var index = ZoneIndexAt(z);
            // A banner shows only for a zone beyond the highest one already shown, and only once
            // the player is 3 units inside it, so walking back does not repeat it. If zone 1
            // starts at z 100, its banner fires past z 103, and only zone 0 gets the region name
            // as a subtitle.
            if (index > shownZone && z > zones[index].startZ + 3)
            {
                shownZone = index;
                ZoneName = zones[index].name;
                ShowBanner(zones[index].name, index == 0 ? RegionName : null);
                player.Controller.SetCheckpoint(zones[index].checkpoint);
            }

            // Everything below changes objective state, so only the host or a solo game runs it.
            if (Coop.IsClient) return;

            var zone = zones[unlockedZone];
            if (zone.killQuota > 0)
            {
                if (ObjectiveKind == EncounterObjective.Seal)
                {
                    if (encounterKills >= zone.killQuota) BreakSeal();
                }
                else UpdateObjective();
            }

            // In co-op the boss trigger uses the farthest valid player rather than the local one.
            if (Coop.Active) foreach (var target in PlayerTargets.All) if (target.Valid) z = Mathf.Max(z, target.Position.z);

            // SummonBoss sets bossSummoned before its first yield, so only one coroutine starts.
            if (zone.killQuota == 0 && !bossSummoned && z >= bossTriggerZ)
                StartCoroutine(SummonBoss());
        }

        public virtual int UnlockedZone { get { return unlockedZone; } }
        public virtual float HordePressure { get { return 1f; } }
        public virtual float EliteScale { get { return 1f; } }
        public virtual bool SwarmsHeld { get { return false; } }
        public virtual bool HoldEvents { get { return false; } }
        public virtual int FeaturedSpecies { get { return -1; } }
        public virtual int BossSummonLimit { get { return 30; } }
        public virtual string PacingBeat { get { return ""; } }
        public virtual bool SealEventRunning { get { return false; } }
        /// <summary>
        /// Counts the unlocked zone and every later zone that still has a kill quota.
        /// </summary>
        public virtual int SealsRemaining
        {
            get
            {
                var n = 0;
                for (var i = unlockedZone; i < zones.Count; i++) if (zones[i].killQuota > 0) n++;
                return n;
            }
        }
        public virtual int SpawnTier { get { return unlockedZone; } }
        public virtual int EncounterAt(Vector3 p) { return ZoneIndexAt(p.z); }
        public virtual bool IsAccessible(Vector3 p) { return EncounterAt(p) <= unlockedZone; }
        public virtual bool Hushed(Vector3 p) { return false; }
        int unlockedZone;
        /// <summary>
        /// Progress, including the ritual timer, advances only while some valid player is inside
        /// the unlocked encounter. Any required slot that is neither completed nor alive is
        /// refilled each frame. Without objective points, the fallback origins sit at x -10, 0 and
        /// 10, at startZ + 26 on the zone floor.
        /// </summary>
        private void UpdateObjective()
        {
            if (Player.Instance == null) return;
            var active = false;
            foreach (var target in PlayerTargets.All) if (target.Valid && EncounterAt(target.Position) == unlockedZone) { active = true; break; }
            if (!active) return;
            ritualTime += Time.deltaTime;
            var count = ObjectiveKind == EncounterObjective.Hunt ? 1 : 3;
            var spawner = FindAnyObjectByType<EnemySpawner>();
            if (spawner == null) return;
            for (var i = 0; i < count; i++)
            {
                if (completed[i] || (required[i] != null && required[i].IsAlive)) continue;
                var zone = zones[unlockedZone];
                var origin = zone.objectivePoints != null && i < zone.objectivePoints.Length ? zone.objectivePoints[i] : new Vector3((i - 1) * 10, zone.floorY, zone.startZ + 26);
                var enemy = SpawnRequired(spawner, ObjectiveKind == EncounterObjective.Hunt ? CampaignDefinition.Enemy(Encounter.leader, false) : anchor, origin, ObjectiveKind == EncounterObjective.Hunt);
                if (enemy != null) required[i] = enemy;
            }
            var all = true;
            for (var i = 0; i < count; i++) all &= completed[i];
            // Anchors and hunts finish when all their slots are completed. A ritual also needs 60
            // seconds of accumulated time.
            if (all && (ObjectiveKind != EncounterObjective.Ritual || ritualTime >= 60)) BreakSeal();
        }

        /// <summary>
        /// Tries up to 12 spots around origin: x offsets -3, 0 and 3 across rows at z +0, +3, +6
        /// and +9. Spots that are unreachable or have no ground are skipped, and the first valid
        /// one spawns the enemy marked indefinitely. Null leaves the slot empty for the next frame
        /// to retry.
        /// </summary>
        protected static Enemy SpawnRequired(EnemySpawner spawner, EnemyDefinition definition, Vector3 origin, bool elite)
        {
            for (var i = 0; i < 12; i++)
            {
                var p = origin + new Vector3((i % 3 - 1) * 3, 0, (i / 3) * 3);
                if (CampaignNavigation.Current != null && !CampaignNavigation.Current.Reachable(p + Vector3.up)) continue;
                float ground;
                if (!World.TryGround(p, origin.y, out ground)) continue;
                p.y = ground;
                var enemy = spawner.Spawn(definition, p, elite, false);
                enemy.MarkedUntil = float.MaxValue;
                return enemy;
            }
            return null;
        }

        public virtual void BreakSeal()
        {
            // Returns immediately on the boss zone, so extra calls cannot push unlockedZone past
            // it.
            if (zones[unlockedZone].killQuota <= 0) return;
            var zone = zones[unlockedZone];
            RunEconomy.Instance?.EncounterComplete(unlockedZone);
            if (zone.gate != null) zone.gate.Open();
            unlockedZone++;
            encounterKills = 0;
            ritualTime = 0;
            // Leftover anchors or leaders are despawned, and the slots are reset for the next
            // encounter.
            for (var i = 0; i < required.Length; i++)
            {
                if (required[i] != null && required[i].IsAlive) required[i].Despawn();
                required[i] = null; completed[i] = false;
            }
            // The bounds and navigation steps must run after unlockedZone is incremented, because
            // both read the new unlock.
            killsAtSealStart = Kills;
            ApplyBounds();
            RebuildNavigation();
            Phase = CampaignPhase.Combat;
            ShowBanner("THE SEAL IS BROKEN", "The gate grinds open...");
            CoopWorld.LinearSealBroken();
        }

        protected IEnumerator SummonBoss()
        {
            bossSummoned = true;
            Phase = CampaignPhase.Boss;
            ShowBanner("IT AWAKENS", BossName + " awakens");
            // The banner shows for 2.5 seconds before the boss spawns. If the spawner or
            // GameManager is missing, bossSummoned stays true and no boss appears.
            yield return new WaitForSeconds(2.5f);
            var spawner = FindAnyObjectByType<EnemySpawner>();
            var manager = GameManager.Instance;
            if (spawner == null || manager == null) yield break;
            manager.BossSpawned = true;
            manager.Boss = spawner.SpawnBossAt(bossPoint);
        }

        /// <summary>
        /// The bossDead guard makes repeat calls do nothing.
        /// </summary>
        public void OnBossDefeated()
        {
            if (bossDead) return;
            bossDead = true;
            Phase = CampaignPhase.Cleared;
            CoopWorld.BossDefeated();
            if (portal != null) portal.Activate();
            ShowBanner(BossName.ToUpperInvariant() + " IS SLAIN", "The portal leads back to the start. It will be worse.");
        }

        /// <summary>
        /// The width is the largest half-width among unlocked zones, so halfWidths of 20 and 30
        /// give 30 once zone 1 is open. Z spans from the first zone's start to the unlocked zone's
        /// end.
        /// </summary>
        public virtual void ApplyBounds()
        {
            float hw = 0;
            for (var i = 0; i <= unlockedZone; i++) hw = Mathf.Max(hw, zones[i].halfWidth);
            World.HalfSize = hw;
            World.MinZ = zones[0].startZ;
            World.MaxZ = zones[unlockedZone].endZ;
        }
        /// <summary>
        /// Covers every zone regardless of lock, using the widest half-width.
        /// </summary>
        public virtual Rect NavigationArea
        {
            get
            {
                var half = 0f;
                foreach (var zone in zones) half = Mathf.Max(half, zone.halfWidth);
                return Rect.MinMaxRect(-half, zones[0].startZ, half, zones[zones.Count - 1].endZ);
            }
        }
        /// <summary>
        /// Keeps a 2-unit margin inside the half-width of the zone at p.
        /// </summary>
        public virtual bool NavigationIncludes(Vector3 p) { return Mathf.Abs(p.x) <= zones[ZoneIndexAt(p.z)].halfWidth - 2; }
        public virtual List<GameObject> NavigationObstacles()
        {
            var result = new List<GameObject>();
            foreach (var zone in zones) if (zone.gate != null) result.Add(zone.gate.gameObject);
            return result;
        }
        public virtual void OnNavigationBuilt(CampaignNavigation navigation) { }
        /// <summary>
        /// Uses the second-to-last zone's checkpoint, or zone 0's when only one zone exists.
        /// </summary>
        public virtual Vector3 MerchantPoint { get { return zones[Mathf.Max(0, zones.Count - 2)].checkpoint; } }
        public virtual bool IsBossArea(Vector3 p) { return ZoneIndexAt(p) == zones.Count - 1; }

        public void ShowBanner(string title, string sub)
        {
            Banner = title; BannerSub = sub; BannerStart = Time.time;
        }

        /// <summary>
        /// Z values before the first zone map to index 0, and those past the last endZ map to the
        /// last zone.
        /// </summary>
        public int ZoneIndexAt(float z)
        {
            for (var i = 0; i < zones.Count; i++) if (z < zones[i].endZ) return i;
            return zones.Count - 1;
        }

        public virtual int ZoneIndexAt(Vector3 p) { return ZoneIndexAt(p.z); }

        /// <summary>
        /// Blends over a 40-unit window centred on each zone boundary, and the blend is continuous
        /// across it. With a boundary at z 100, z 90 gives t = 0.25 toward the next palette, z 100
        /// gives 0.5, and z 110 gives 0.75.
        /// </summary>
        public virtual Palette PaletteAt(Vector3 p)
        {
            var index = ZoneIndexAt(p.z);
            var zone = zones[index];
            if (index + 1 < zones.Count && p.z > zone.endZ - 20)
                return Palette.Lerp(zone.palette, zones[index + 1].palette, (p.z - (zone.endZ - 20)) / 40f);
            if (index > 0 && p.z < zone.startZ + 20)
                return Palette.Lerp(zones[index - 1].palette, zone.palette, 0.5f + (p.z - zone.startZ) / 40f);
            return zone.palette;
        }

        public readonly List<Vector3> chestSpots = new List<Vector3>();
        public Vector3 playerStart;
        public Vector3 bossPoint;
        public float bossTriggerZ;
        public StagePortal portal;
        public readonly List<Vector3> hoardSpots = new List<Vector3>();

        /// <summary>
        /// Returns numerals for 1 through 10 and a decimal string otherwise, so 4 gives "IV" and 11
        /// gives "11".
        /// </summary>
        private static string RomanNumeral(int n)
        {
            string[] numerals = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };
            return n >= 1 && n <= numerals.Length ? numerals[n - 1] : n.ToString();
        }
    }
}
