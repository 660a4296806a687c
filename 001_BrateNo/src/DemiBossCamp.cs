using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A generated demi-boss (<see cref="DemiBoss"/>) sitting by its campfire inside a ring of
    /// stakes, with a few guards of its own kind. The camp is marked on the map once seen; the
    /// demi-boss and its guards are raised asleep when a player comes near, and wake when one
    /// steps into the ring. Slaying it pays a free chest, a cash bounty and a pile of XP.
    /// While enabled a camp stays listed in All, so the counts only see the current map's camps.
    /// </summary>
    public sealed class DemiBossCamp : MonoBehaviour
    {
        /// <summary>The ring of stakes; stepping inside it wakes the camp.</summary>
        public const float Radius = 10f;
        const float SightRange = 55f;
        /// <summary>The sleeping camp is raised when a player comes this close, well inside the
        /// spawner's 65 m recycle range, so it is not recycled while someone is near.</summary>
        const float RaiseRange = 50f;
        /// <summary>How near the HUD shows the camp's name and traits.</summary>
        const float WatchRange = 32f;
        const float StartClear = 50f;
        const float ReservedClear = 30f;
        const float CampGap = 80f;
        const float MinCampGap = 50f;
        const int DemiCash = 50;
        const int XpGems = 10;

        static readonly List<DemiBossCamp> all = new List<DemiBossCamp>();
        public static IEnumerable<DemiBossCamp> All => all;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => all.Clear();

        void OnEnable()
        {
            all.Add(this);
            Enemy.Killed += OnKilled;
            Enemy.KilledByTeammate += OnKilled;
        }

        void OnDisable()
        {
            all.Remove(this);
            Enemy.Killed -= OnKilled;
            Enemy.KilledByTeammate -= OnKilled;
        }

        void OnDestroy() => Release();

        /// <summary>The roused, living demi-boss nearest the local player: the fight under way.</summary>
        public static DemiBossCamp Engaged
        {
            get
            {
                Player p = Player.Instance;
                DemiBossCamp best = null;
                float bestSqr = float.MaxValue;
                foreach (DemiBossCamp camp in all)
                {
                    if (camp == null || !camp.Roused) continue;
                    float d = p != null ? (camp.Enemy.Position - p.Position).sqrMagnitude : 0f;
                    if (d < bestSqr) { bestSqr = d; best = camp; }
                }
                return best;
            }
        }

        /// <summary>The nearest found camp still asleep within WatchRange of the local player.</summary>
        public static DemiBossCamp Watched
        {
            get
            {
                Player p = Player.Instance;
                if (p == null) return null;
                DemiBossCamp best = null;
                float bestSqr = WatchRange * WatchRange;
                foreach (DemiBossCamp camp in all)
                {
                    if (camp == null || !camp.Discovered || camp.roused || camp.Slain || camp.Boss == null) continue;
                    float d = Flat(camp.Center, p.Position);
                    if (d < bestSqr) { bestSqr = d; best = camp; }
                }
                return best;
            }
        }

        public static int SlainCount
        {
            get { int n = 0; foreach (DemiBossCamp camp in all) if (camp != null && camp.Slain) n++; return n; }
        }

        public DemiBoss Boss { get; private set; }
        public Vector3 Center { get; private set; }
        public string FirstName => Boss != null ? Boss.name.Split(' ')[0] : "";
        public bool Discovered { get; private set; }
        /// <summary>Awake and fighting: only while its body is alive, so a roused camp always has an Enemy.</summary>
        public bool Roused => roused && !Slain && Enemy != null;
        public bool Slain { get; private set; }

        /// <summary>The demi-boss's living body, or null while it is not raised (or is dead).</summary>
        public Enemy Enemy => fighter != null ? fighter.Enemy : null;

        bool roused;
        int stage;
        Vector3 gate;
        Enemy body;
        int bodyLife;
        DemiBossFighter fighter;
        readonly List<Enemy> guards = new List<Enemy>();
        readonly List<int> guardLives = new List<int>();

        /// <summary>
        /// Places this map's camps on free floor from <paramref name="pool"/>: clear of the start,
        /// of every <paramref name="reserved"/> spot and of each other, on open walkable ground.
        /// Each spot taken is added to reserved. Returns how many were placed.
        /// </summary>
        public static int Scatter(StageDirector dir, CampaignNavigation nav, List<Vector3> pool, List<Vector3> reserved, System.Random random)
        {
            if (dir == null || nav == null || pool == null) return 0;
            int stage = dir.stage;
            // Three camps a map, one more from tier 2 and another from tier 4.
            int count = 3 + CampaignDefinition.Tier(stage) / 2;
            Vector3 start = dir.playerStart;

            var spots = new List<Vector3>();
            // The gap between camps starts at CampGap and narrows to MinCampGap when the map has
            // no room for them all.
            for (float gap = CampGap; spots.Count < count && gap >= MinCampGap; gap -= 15f)
                foreach (Vector3 f in pool)
                {
                    if (spots.Count >= count) break;
                    if (Flat(f, start) < StartClear * StartClear) continue;
                    if (!FarFromAll(f, reserved, ReservedClear) || !FarFromAll(f, spots, gap)) continue;
                    if (!Roomy(nav, f)) continue;
                    spots.Add(f);
                }

            var usedModels = new HashSet<EnemyModel>();
            var usedNames = new HashSet<string>();
            for (int i = 0; i < spots.Count; i++)
            {
                DemiBoss boss = DemiBoss.Generate(stage, random, usedModels, usedNames, i);
                Create(dir.transform, spots[i], boss, stage, start);
                reserved.Add(spots[i]);
            }
            Debug.Log($"[Camps] {spots.Count} of {count} demi-boss camps placed");
            return spots.Count;
        }

        static DemiBossCamp Create(Transform parent, Vector3 ground, DemiBoss boss, int stage, Vector3 start)
        {
            var go = new GameObject("Demi-boss Camp (" + boss.name + ")");
            go.transform.SetParent(parent, false);
            go.transform.position = ground;
            var camp = go.AddComponent<DemiBossCamp>();
            camp.Boss = boss;
            camp.Center = ground;
            camp.stage = stage;
            // The gate faces the way the players come from.
            Vector3 toStart = start - ground; toStart.y = 0f;
            camp.gate = toStart.sqrMagnitude > 0.01f ? toStart.normalized : Vector3.forward;
            camp.Build();
            return camp;
        }

        /// <summary>The campfire, its light and embers, and the ring of stakes with a gap for the gate.</summary>
        void Build()
        {
            Vector3 c = Center;
            VoxelProps.Place(transform, VoxelProps.Bonfire(0), c, 0f, 1f, false, default, "Campfire");
            VoxelProps.AddLight(transform, new Vector3(0f, 1.2f, 0f), Color.Lerp(new Color(1f, 0.55f, 0.2f), Boss.color, 0.35f), 14f, 2.2f);
            Particles.Embers(transform, new Vector3(0f, 0.4f, 0f), 1.2f);

            float gateYaw = Mathf.Atan2(gate.x, gate.z) * Mathf.Rad2Deg;
            const int Sections = 18;
            for (int i = 0; i < Sections; i++)
            {
                float yaw = gateYaw + i * 360f / Sections;
                // The section facing the start is left out: that is the gate.
                if (i == 0) continue;
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                Vector3 at = c + dir * Radius;
                float y = World.TryGround(at, c.y + 2.5f, out float g) && Mathf.Abs(g - c.y) < 3f ? g : c.y;
                // The model's row of stakes runs along its x, so at this yaw it lies along the ring.
                VoxelProps.Place(transform, VoxelProps.Stakes(i % 3), new Vector3(at.x, y, at.z), yaw, 1f, false, default, "Stakes");
                if (i % 6 == 3)
                    VoxelProps.Place(transform, VoxelProps.Skull(), new Vector3(at.x, y, at.z) - dir * 1.2f, yaw + 180f, 1f, false, default, "Skull");
            }
        }

        void Update()
        {
            Player player = Player.Instance;
            if (player == null || Slain) return;
            Vector3 p = player.Position;
            float flat = Flat(Center, p);
            if (!Discovered && flat < SightRange * SightRange && Mathf.Abs(p.y - Center.y) < 14f) Discovered = true;

            // Only the host raises and wakes the camp; its enemies reach the clients through the
            // co-op enemy sync.
            if (Coop.IsClient) return;

            // A body recycled or lost without a kill (a kill sets Slain first): the camp settles
            // back down and raises it again when someone returns.
            if (!ReferenceEquals(body, null) && Enemy == null)
            {
                Release();
                roused = false;
            }

            float nearest = PlayerTargets.NearestDistance(Center);
            if (ReferenceEquals(body, null) && nearest < RaiseRange) Raise();
            if (Enemy != null && !roused && nearest < Radius) Rouse();
            if (Roused) fighter.Tick(player, Mathf.Sqrt(Flat(Enemy.Position, p)));
        }

        /// <summary>The demi-boss and its guards, asleep around the fire.</summary>
        void Raise()
        {
            EnemySpawner spawner = EnemySpawner.Instance;
            if (spawner == null) return;
            Vector3 at = Stand(Center + gate * -3f);
            Enemy e = spawner.Spawn(Boss.definition, at, true, false);
            if (e == null) return;
            e.NoLoot = true;    // the camp pays its own chest
            e.Dormant = true;
            e.transform.rotation = Quaternion.LookRotation(gate);
            body = e;
            bodyLife = e.Life;
            // The fighter sits on the enemy itself, so a kill can tell it was a camp's demi-boss.
            fighter = DemiBossFighter.Attach(e.gameObject, Boss, stage);
            fighter.Bind(e);

            EnemyDefinition kin = CampaignDefinition.Enemy(Boss.model, false);
            int n = 2 + CampaignDefinition.Tier(stage) / 2;
            for (int i = 0; i < n; i++)
            {
                float a = (i + 0.5f) * Mathf.PI * 2f / n;
                Vector3 spot = Stand(Center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 5.5f);
                Enemy g = spawner.Spawn(kin, spot, false, false);
                if (g == null) continue;
                g.Dormant = true;
                guards.Add(g);
                guardLives.Add(g.Life);
            }
        }

        void Rouse()
        {
            roused = true;
            Discovered = true;
            fighter.Wake(FirstName.ToUpperInvariant() + " WAKES!");
            for (int i = 0; i < guards.Count; i++)
                if (guards[i] != null && guards[i].IsAlive && guards[i].Life == guardLives[i]) guards[i].Dormant = false;
            guards.Clear();
            guardLives.Clear();
            Debug.Log($"[Camps] {Boss.name} roused");
        }

        void OnKilled(Enemy e)
        {
            if (Slain || e == null || e != body || e.Life != bodyLife) return;
            Slain = true;
            Vector3 feet = e.FeetPosition;
            if (fighter != null) fighter.Died(feet);
            ProgressionWatcher.DemiBossSlain(feet);
            RunEconomy economy = RunEconomy.Instance;
            if (economy != null)
            {
                economy.DropChest(feet + Vector3.right * 2.5f, true);
                economy.Award($"{stage}:demi:{Boss.id}", Mathf.RoundToInt(DemiCash * (1f + 0.25f * (stage - 1))));
            }
            // The pile: XpGems gems, together worth five times the kill's own XP.
            PickupSpawner pickups = PickupSpawner.Instance;
            if (pickups != null)
                for (int i = 0; i < XpGems; i++)
                {
                    float a = i * Mathf.PI * 2f / XpGems;
                    pickups.SpawnXp(feet + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.6f, e.XpValue * 5f / XpGems);
                }
            StageDirector.Current?.ShowBanner("DEMI-BOSS SLAIN", Boss.name);
            Debug.Log($"[Camps] {Boss.name} slain");
            // The fighter leaves the pooled body once its death has played out.
            StartCoroutine(ReleaseLater(8f));
        }

        System.Collections.IEnumerator ReleaseLater(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            Release();
        }

        /// <summary>Takes the fighter and its aura off the pooled body so a later enemy reusing it is not dressed as this one.</summary>
        void Release()
        {
            if (fighter != null)
            {
                Transform host = fighter.transform;
                foreach (string part in new[] { "Demi-boss Aura", "Tell" })
                {
                    Transform t = host.Find(part);
                    if (t != null) Destroy(t.gameObject);
                }
                Destroy(fighter);
            }
            fighter = null;
            body = null;
            guards.Clear();
            guardLives.Clear();
        }

        static Vector3 Stand(Vector3 p) => World.TryGround(p, p.y + 2.5f, out float y) ? new Vector3(p.x, y, p.z) : p;

        static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        static bool FarFromAll(Vector3 p, List<Vector3> others, float gap)
        {
            if (others == null) return true;
            foreach (Vector3 o in others) if (Flat(o, p) < gap * gap) return false;
            return true;
        }

        /// <summary>The ring and the fire need walkable ground at about the same height all round.</summary>
        static bool Roomy(CampaignNavigation nav, Vector3 p)
        {
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                {
                    int col = nav.MapColumn(p + new Vector3(dx, 0f, dz) * (Radius / 2f));
                    if (col < 0) return false;
                    bool ok = false;
                    for (int l = 0; l < nav.MapLayers && !ok; l++)
                        ok = nav.MapWalkable(col, l) && Mathf.Abs(nav.MapHeight(col, l) - p.y) < 2f;
                    if (!ok) return false;
                }
            return true;
        }
    }
}
