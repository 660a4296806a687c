/*
 * Scatters XP caches over a stage's floor points, places one larger hoard per run, and runs each
 * cache's proximity behaviour until it opens. Scatter is the entry point: it picks spots in
 * relaxing passes, creates a cache for each spot through Create, adds every placed point to the
 * caller's taken list, and then tries the director's hoard spots. While enabled, each cache sits
 * in the static All list. Update watches the player's distance to spark, to chime for the hoard,
 * and to call Open within reach. Open sets Opened, turns a share of the upcoming level costs into
 * XP, and starts Pour, which spawns magnetised gems and then destroys the cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // A stone cache tucked away off the walked routes. Reaching it pours out a share of the XP needed
    // for the next levels as gems that fly straight to the player. Each run also gets one larger hoard
    // at one of the director's hoard spots, which glints and chimes as the player closes in.
    public sealed class XpCache : MonoBehaviour
    {
        /// <summary>
        /// Forest, Castle and Crypt are values 0 to 2 and match a zone's tier. Hoard is 3 and is
        /// only created from the hoard spots. The numeric value also indexes Levels and Gems and
        /// picks the prop model.
        /// </summary>
        public enum Kind { Forest, Castle, Crypt, Hoard }

        // Floor area per cache, clamped to a count range, and the spacing the scatter relaxes down from.
        const float GroundPerCache = 4500f;

        /// <summary>
        /// CacheGap is the first scatter pass's minimum distance between caches. TakenGap keeps
        /// caches off points already in the caller's taken list. StartClear is the radius left
        /// empty around the player start.
        /// </summary>
        const float CacheGap = 32f;
        const float TakenGap = 4f;
        const float StartClear = 20f;
        /// <summary>
        /// Bounds on the scatter's target count. Scatter can still place fewer caches if every pass
        /// runs out of valid floor.
        /// </summary>
        const int MinCaches = 14;
        const int MaxCaches = 36;

        /// <summary>
        /// Indexed by Kind, this is how many levels' worth of XP each cache pours: a Crypt gives
        /// 1.1 levels and the hoard 3.5. Gems is the matching number of gems that XP is split into.
        /// </summary>
        public static float[] Levels = { 0.35f, 0.7f, 1.1f, 3.5f };
        static readonly int[] Gems = { 7, 10, 14, 40 };

        /// <summary>
        /// Horizontal distances from the cache: within OpenReach it opens, within GlintRange it
        /// sparks, and within ChimeRange the hoard chimes. OpenReach is also the top of the hoard's
        /// headroom capsule.
        /// </summary>
        const float OpenReach = 1.6f;
        const float GlintRange = 9f;
        const float ChimeRange = 26f;

        /// <summary>
        /// Kept in step with every enabled cache by OnEnable and OnDisable. Found counts the caches
        /// opened since the statics were last reset.
        /// </summary>
        public static readonly List<XpCache> All = new List<XpCache>();
        public static int Found;

        public Kind kind;
        public bool Opened { get; private set; }

        Vector3 ground;
        Transform model;
        Light glint;
        float nextSpark;
        float chimePhase;

        /// <summary>
        /// Runs before the first scene loads, so the statics start empty even when the domain is
        /// not reloaded between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            All.Clear();
            Found = 0;
        }

        // Relaxed scatter: start at the widest gap and shrink it until the target count is met. At wide
        // gaps a cache must be tucked among solids, at narrow ones open ground will do. The start and
        // boss areas stay clear.
        public static int Scatter(StageDirector dir,
                                  List<Vector3> floors,
                                  List<Vector3> taken,
                                  System.Random random)
        {
            if (dir == null || floors == null || floors.Count == 0)
                return 0;

            // The target scales with the floor count. 10000 floor points give 10000 * 9 / 4500 =
            // 20 caches, while 2000 points give 4, which is raised to MinCaches, 14.
            int target = Mathf.Clamp(Mathf.RoundToInt(floors.Count * 9f / GroundPerCache),
                                     MinCaches, MaxCaches);
            Vector3 playerStart = dir.playerStart;
            var spots = new List<Vector3>();
            var counts = new int[3];

            // The gap runs 32, 24, 18, 13.5, 10.1 and 7.6 and stops below 6, so there are at most
            // six passes. Spots kept from earlier passes stay, and only new candidates are tested
            // against the current, smaller gap.
            for (float gap = CacheGap; spots.Count < target && gap > 6f; gap *= 0.75f)
            {
                // Open ground is allowed only when the gap is below 12.8, which means the 10.1 and
                // 7.6 passes; the first four passes demand Tucked.
                bool open = gap < CacheGap * 0.4f;

                foreach (Vector3 floor in floors)
                {
                    if (spots.Count >= target)
                        break;

                    // The cheap distance tests run first. A floor point must also pass
                    // EquipmentStation.ChestFits before the raycasts in Tucked are spent on it.
                    if ((floor - playerStart).sqrMagnitude < StartClear * StartClear
                        || dir.IsBossArea(floor)
                        || !FarFromAll(floor, spots, gap)
                        || !FarFromAll(floor, taken, TakenGap)
                        || !EquipmentStation.ChestFits(floor))
                        continue;

                    if (open || Tucked(floor))
                        spots.Add(floor);
                }
            }

            foreach (Vector3 floor in spots)
            {
                // The zone's tier picks the kind and is clamped to 0..2, so a scattered cache is
                // never a hoard.
                int kind = Mathf.Clamp(dir.zones[dir.ZoneIndexAt(floor)].xpCacheTier, 0, 2);
                counts[kind]++;
                Create(dir, floor, (Kind)kind, random);
                // Placed spots go into taken, so anything the caller places afterwards can keep
                // its distance from them.
                taken.Add(floor);
            }

            // The hoard goes to one of the director's hoard spots that has ground and headroom above it.
            string hoard = "no hoard";
            var clear = new List<Vector3>();

            foreach (Vector3 spot in dir.hoardSpots)
            {
                if (!World.TryGround(spot + Vector3.up, spot.y + 1f, out float seat))
                    continue;

                // Headroom test: a capsule of radius 0.5, from 0.7 to 1.6 above the found ground,
                // must touch no non-trigger collider.
                if (!Physics.CheckCapsule(new Vector3(spot.x, seat + 0.7f, spot.z),
                                          new Vector3(spot.x, seat + OpenReach, spot.z),
                                          0.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    clear.Add(new Vector3(spot.x, seat, spot.z));
            }

            if (clear.Count > 0)
            {
                // Drawn with the caller's random, like each cache's yaw, and not with
                // UnityEngine.Random.
                Vector3 spot = clear[random.Next(clear.Count)];
                Create(dir, spot, Kind.Hoard, random);
                taken.Add(spot);
                hoard = $"hoard at ({spot.x:F0}, {spot.y:F0}, {spot.z:F0}), one of {clear.Count} clear spots of {dir.hoardSpots.Count}";
            }

            Debug.Log($"[XP caches] {spots.Count} hidden caches ({counts[0]} forest, {counts[1]} castle, {counts[2]} crypt), {hoard}");
            // The return value is only the scattered count and does not include the hoard.
            return spots.Count;
        }

        /// <summary>
        /// Compares squared distances. An empty list always passes.
        /// </summary>
        static bool FarFromAll(Vector3 p, List<Vector3> others, float gap)
        {
            foreach (Vector3 o in others)
                if ((o - p).sqrMagnitude < gap * gap)
                    return false;
            return true;
        }

        // Tucked means solids within arm's reach in at least two of eight compass directions.
        static bool Tucked(Vector3 p)
        {
            // Rays start 0.6 above the floor point and reach 3 units. The method returns as soon
            // as the second hit is found.
            Vector3 eye = p + Vector3.up * 0.6f;
            int hits = 0;

            for (int i = 0; i < 8; i++)
            {
                // The angles step by 45 degrees, giving the eight compass directions on the
                // horizontal plane.
                float a = i * Mathf.PI / 4f;

                if (Physics.Raycast(eye, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)), 3f,
                                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    if (++hits >= 2)
                        return true;
            }

            return false;
        }

        static XpCache Create(StageDirector dir, Vector3 ground, Kind kind, System.Random random)
        {
            var go = new GameObject(kind == Kind.Hoard ? "XP hoard" : "XP cache");
            go.transform.SetParent(dir.transform, false);
            go.transform.position = ground;

            var cache = go.AddComponent<XpCache>();
            cache.kind = kind;
            cache.ground = ground;

            // The yaw is drawn from the passed random. The hoard's model is placed at 1.25 scale.
            float yaw = (float)random.NextDouble() * 360f;
            cache.model = VoxelProps.Place(go.transform, VoxelProps.XpCache((int)kind), ground, yaw,
                                           kind == Kind.Hoard ? 1.25f : 1f);
            // The hoard has no colour of its own and uses tier 2's colour, here and in Update and
            // Open.
            cache.glint = VoxelProps.AddLight(go.transform,
                Vector3.up * (kind == Kind.Hoard ? 1.4f : 0.7f), XpGem.TierColor(Mathf.Min((int)kind, 2)),
                kind == Kind.Hoard ? 5f : 2.6f, kind == Kind.Hoard ? 1.1f : 0.7f, 0.35f);

            dir.GetComponent<LevelLights>()?.Collect(new[] { go.transform });
            return cache;
        }

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        void Update()
        {
            if (Opened)
                return;

            var player = Player.Instance;

            if (player == null || GameManager.Instance == null || !GameManager.Instance.WorldActive)
                return;

            Vector3 p = player.Position;
            float dx = p.x - ground.x, dz = p.z - ground.z;
            float horizontal = Mathf.Sqrt(dx * dx + dz * dz);

            // Well above or below the cache, it neither opens nor glints.
            if (Mathf.Abs(p.y - 1f - ground.y) > 4f)
                return;

            // Opening depends on horizontal distance only, once the height check above has passed.
            if (horizontal < OpenReach)
                Open(player);
            else
            {
                Color tier = XpGem.TierColor(Mathf.Min((int)kind, 2));
                Vector3 mouth = ground + Vector3.up * (kind == Kind.Hoard ? 1.2f : 0.5f);

                if (horizontal < GlintRange && Time.time >= nextSpark)
                {
                    // Sparks repeat at a random interval of 0.6 to 1.4 seconds, tracked per cache
                    // in nextSpark.
                    nextSpark = Time.time + UnityEngine.Random.Range(0.6f, 1.4f);
                    Fx.Burst(FxKind.Spark, mouth, tier, kind == Kind.Hoard ? 3 : 1, 1.2f, 0.08f, 0.5f, 0.4f);
                }

                // The hoard chimes, faster and higher the closer the player gets.
                if (kind == Kind.Hoard && horizontal < ChimeRange)
                {
                    // The phase advances by 1 per period. The period runs from 0.35 s at the cache
                    // to 1.8 s at ChimeRange, so at 13 units it is about 1.08 s.
                    chimePhase += Time.deltaTime / Mathf.Lerp(0.35f, 1.8f, horizontal / ChimeRange);

                    if (chimePhase >= 1f)
                    {
                        chimePhase = 0f;
                        Sfx.PlayAt(SfxId.XpTick, ground + Vector3.up, 0.45f, 36f,
                                   Mathf.Lerp(OpenReach, 1.1f, horizontal / ChimeRange), 4f);
                    }
                }
            }
        }

        void Open(Player player)
        {
            // Opened is set first, so Update returns early from now on while Pour runs.
            Opened = true;
            Found++;

            // The share of upcoming levels is divided by the XpGain stat, which is floored at 0.1.
            // With XpGain 1.25, a cache worth 100 XP yields 80.
            float xp = Worth(player.Experience, Levels[(int)kind]) / Mathf.Max(0.1f, player.Stats.Get(StatType.XpGain));
            Color tier = XpGem.TierColor(Mathf.Min((int)kind, 2));

            // The model and light are hidden at once. The object itself lives on until Pour has
            // spawned every gem.
            if (glint != null) glint.enabled = false;
            if (model != null) model.gameObject.SetActive(false);

            Fx.Burst(FxKind.Debris, ground + Vector3.up * 0.4f,
                     kind == Kind.Forest ? new Color(0.17f, 0.13f, 0.09f) : new Color(0.6f, 0.57f, 0.5f),
                     kind == Kind.Hoard ? 30 : 12, 4f, 0.14f, 0.8f, 0.5f);
            Fx.Burst(FxKind.Spark, ground + Vector3.up * 0.8f, tier, kind == Kind.Hoard ? 50 : 18,
                     kind == Kind.Hoard ? 7f : 4.5f, 0.14f, 0.9f, 0.5f);

            Sfx.Play(SfxId.Shatter, 0.35f, 1.5f, 0.06f);
            Sfx.Play(kind == Kind.Hoard ? SfxId.XpTick : SfxId.ChestCreak,
                     kind == Kind.Hoard ? 0.6f : 0.35f, kind == Kind.Hoard ? 1f : 1.6f, 0.06f);

            if (kind == Kind.Hoard)
                StageDirector.Current?.ShowBanner("THE BONE HOARD", "What the dead learned, they left to you");

            StartCoroutine(Pour(xp));
        }

        // The XP required for the next ``levels`` levels, counting only the fraction of the last one.
        static float Worth(PlayerExperience exp, float levels)
        {
            float xp = 0f;

            // Whole levels count in full and the last one only by its fraction. With levels 1.1 at
            // level L, the loop adds RequiredAt(L) plus 0.1 * RequiredAt(L + 1); with 0.35 it adds
            // only 0.35 * RequiredAt(L).
            for (int i = 0; levels > i; i++)
                xp += exp.RequiredAt(exp.Level + i) * Mathf.Min(1f, levels - i);

            return xp;
        }

        // Spawns the XP as a stream of gems around the cache, each one magnetised straight to the player.
        IEnumerator Pour(float xp)
        {
            PickupSpawner spawner = PickupSpawner.Instance;
            int gems = Gems[(int)kind];
            // The XP is split evenly across the gems. The stream lasts about 0.45 s for a normal
            // cache (7 Forest gems come 0.064 s apart) and 1.6 s for the hoard's 40 gems.
            float each = xp / gems;

            float gap = (kind == Kind.Hoard ? 1.6f : 0.45f) / gems;

            // Without a spawner no gems are spawned, but the cache is still destroyed below.
            for (int i = 0; i < gems && spawner != null; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float d = UnityEngine.Random.Range(0.4f, kind == Kind.Hoard ? 2.4f : 1.4f);
                // Each gem goes down at a random angle, 0.4 to 1.4 units out (up to 2.4 for the
                // hoard). It is snapped to the ground when TryGround finds a height.
                Vector3 p = ground + new Vector3(Mathf.Cos(a) * d, 0.3f, Mathf.Sin(a) * d);

                if (World.TryGround(p, ground.y + 1f, out float y))
                    p.y = y;

                // Init appends to Active, so a grown count means the last entry is the gem just
                // spawned. Only in that case is it magnetised.
                int before = XpGem.Active.Count;
                spawner.SpawnXp(p, each);

                if (XpGem.Active.Count > before)
                    XpGem.Active[XpGem.Active.Count - 1].Magnetize();

                yield return new WaitForSeconds(gap);
            }

            Destroy(gameObject, 0.1f);
        }
    }
}
