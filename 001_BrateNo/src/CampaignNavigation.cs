using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Navigation is a layered height field sampled from the built region:
    // each grid column holds up to eight floors, linked to the floors of
    // neighbouring columns that lie within a step.
    public sealed class CampaignNavigation : MonoBehaviour
    {
        private const float Cell = 3f;

        // Layers a column can stand on at once.
        private const int Layers = 8;
        private const float Step = 3f;
        private const float SampleTop = 90f;
        private const float SampleBottom = -40f;

        // Everything but the Ignore Raycast layer.
        private const int GroundMask = Physics.DefaultRaycastLayers;

        public static CampaignNavigation Current { get; private set; }

        private int width;
        private int depth;
        private float minX;
        private float minZ;
        private float nextRefresh;
        private readonly RaycastHit[] hits = new RaycastHit[128];
        private float[] height;
        private bool[] walkable;
        private bool[] blocked;
        private int[] distance;
        private int[] queue;

        // Which layer of each adjacent column a node walks to -- -1 where it
        // cannot get there.
        private sbyte[] links;
        private int[] offsets;
        private StageDirector director;
        /// <summary>
        /// The start nodes of the last multi-player fill, reused between refreshes to avoid new
        /// lists.
        /// </summary>
        private readonly List<int> coopOrigins = new List<int>();

        // Cached picks, rebuilt only after the field has been refreshed.
        private readonly List<int> band = new List<int>();
        private int bandRefresh = -1;
        private int bandMin;
        private int bandMax;
        private readonly List<int> pocket = new List<int>();
        private int pocketRefresh = -1;
        private int pocketMax;
        private int pocketReach;
        private int refreshes;

        // The grid as a map: its columns, its layers and the area they cover.
        public int MapWidth { get { return width; } }
        public int MapDepth { get { return depth; } }
        public int MapLayers { get { return Layers; } }
        /// <summary>
        /// Column centres start at minX and minZ, so the covered area starts half a cell before
        /// them.
        /// </summary>
        public Rect MapBounds { get { return new Rect(minX - Cell * 0.5f, minZ - Cell * 0.5f, width * Cell, depth * Cell); } }

        public bool MapWalkable(int column)
        {
            if (walkable == null || column < 0 || column >= width * depth) return false;
            for (var L = 0; L < Layers; L++) if (MapWalkable(column, L)) return true;
            return false;
        }

        // A node with no link to any neighbouring column is dead ground, so it
        // counts as walkable only if it links somewhere.
        public bool MapWalkable(int column, int layer)
        {
            var node = column * Layers + layer;
            if (walkable == null || node < 0 || node >= walkable.Length || !walkable[node]) return false;
            for (var d = 0; d < 4; d++) if (links[node * 4 + d] >= 0) return true;
            return false;
        }
        public float MapHeight(int column, int layer) { return height[column * Layers + layer]; }

        // The column under a world position, or -1.
        public int MapColumn(Vector3 p)
        {
            // Rounding picks the nearest column centre, matching the centres placed by Column and
            // Point.
            var x = Mathf.RoundToInt((p.x - minX) / Cell);
            var z = Mathf.RoundToInt((p.z - minZ) / Cell);
            return (x >= 0 && z >= 0 && x < width && z < depth) ? z * width + x : -1;
        }

        private void Awake() { Current = this; }
        private void OnDestroy() { if (Current == this) Current = null; }

        // Build samples every column from above, highest surface first: each
        // upward-facing surface with room to stand on becomes a layer of that
        // column.
        public void Build(StageDirector stage)
        {
            // Obstacles are switched off while sampling, so the ground under
            // them is baked as well.
            var shut = stage.NavigationObstacles();
            // Obstacles are turned back on at the end of Build; SyncTransforms makes the physics
            // queries see the change this frame.
            foreach (var g in shut) if (g != null) g.SetActive(false);
            Physics.SyncTransforms();

            director = stage;
            var bounds = stage.NavigationArea;
            minX = bounds.xMin;
            minZ = bounds.yMin;
            // The +1 samples a column on both edges. For example, an area 64 wide gives ceil(64 /
            // 3) + 1 = 23 columns.
            width = Mathf.CeilToInt(bounds.width / Cell) + 1;
            depth = Mathf.CeilToInt(bounds.height / Cell) + 1;
            var n = width * depth;
            var nodes = n * Layers;
            height = new float[nodes];
            walkable = new bool[nodes];
            blocked = new bool[nodes];
            distance = new int[nodes];
            // Each node enters a search queue at most once, because it is marked before being
            // queued, so this size always suffices.
            queue = new int[nodes];
            // Four links per node, one per neighbour in the order of offsets; sbyte is enough
            // because a layer index is below 8.
            links = new sbyte[nodes * 4];
            for (var i = 0; i < links.Length; i++) links[i] = -1;
            // Left, right, back and forward: the column index steps of the four neighbours, in the
            // order links are stored.
            offsets = new int[] { -1, 1, -width, width };

            for (var c = 0; c < n; c++)
            {
                var p = Column(c);
                if (!stage.NavigationIncludes(p)) continue;
                var count = Physics.RaycastNonAlloc(new Vector3(p.x, SampleTop, p.z), Vector3.down, hits, SampleTop - SampleBottom, GroundMask, QueryTriggerInteraction.Ignore);
                // RaycastNonAlloc does not return hits in distance order, and the layer loop below
                // relies on the highest surface coming first.
                SortByDistance(count);
                var layer = 0;
                for (var h = 0; h < count && layer < Layers; h++)
                {
                    if (hits[h].normal.y < 0.5f) continue; // walls and ceilings are not ground
                    var y = hits[h].point.y;
                    // Hits run top-down after sorting, so this layer is always below the previous
                    // one; a surface within 1.5 of it is the underside or repeat of the same slab
                    // and is skipped.
                    if (layer > 0 && height[c * Layers + layer - 1] - y < 1.5f) continue; // the same slab, seen twice
                    // Enough room above the surface to stand, or it is not a floor.
                    if (Physics.CheckSphere(new Vector3(p.x, y + 1f, p.z), 0.65f, GroundMask, QueryTriggerInteraction.Ignore)) continue;
                    var v = c * Layers + layer;
                    height[v] = y;
                    walkable[v] = true;
                    layer++;
                }
            }
            for (var v = 0; v < nodes; v++) Link(v);
            foreach (var g in shut) if (g != null) g.SetActive(true);
            Physics.SyncTransforms();
            // Let the director use the finished field.
            stage.OnNavigationBuilt(this);
            Refresh();
        }

        // Whether a node walks straight into each neighbouring column, and onto
        // which of its layers: the nearest one within a step, with nothing in
        // the way.
        private void Link(int v)
        {
            var c = v / Layers;
            for (var d = 0; d < 4; d++)
            {
                links[v * 4 + d] = -1;
                if (!walkable[v]) continue;
                var n = c + offsets[d];
                if (n < 0 || n >= width * depth) continue;
                // Left and right steps are plus and minus one index, so at a row end they would
                // wrap to the other side of the grid; a column difference above one catches that
                // wrap.
                if (Mathf.Abs(c % width - n % width) > 1) continue;
                var pick = -1;
                // The limit sits just past Step so that a rise of exactly Step (3) still links;
                // the loop then keeps the closest layer by height, not the first one found.
                var near = Step + 0.001f;
                for (var L = 0; L < Layers; L++)
                {
                    var m = n * Layers + L;
                    if (!walkable[m]) continue;
                    var d2 = Mathf.Abs(height[v] - height[m]);
                    if (d2 >= near) continue;
                    near = d2;
                    pick = L;
                }
                if (pick >= 0 && !Physics.Linecast(Point(v) + Vector3.up, Point(n * Layers + pick) + Vector3.up, GroundMask, QueryTriggerInteraction.Ignore))
                    links[v * 4 + d] = (sbyte)pick;
            }
        }

        // Re-check the nodes inside `volumes` against the geometry that now
        // sits there, instead of re-baking the stage.
        public void Rebake(List<Bounds> volumes)
        {
            if (walkable == null || volumes == null || volumes.Count == 0) return;
            var shut = director.NavigationObstacles();
            foreach (var g in shut) if (g != null) g.SetActive(false);
            Physics.SyncTransforms();

            // First: whatever the new geometry holds is no longer free.
            foreach (var v in volumes)
            {
                int x0, x1, z0, z1;
                Cells(v, 0, out x0, out x1, out z0, out z1);
                for (var z = z0; z <= z1; z++)
                    for (var x = x0; x <= x1; x++)
                        for (var L = 0; L < Layers; L++)
                        {
                            var node = (z * width + x) * Layers + L;
                            if (!walkable[node] || height[node] < v.min.y || height[node] > v.max.y) continue;
                            if (Physics.CheckSphere(Point(node) + Vector3.up, 0.65f, GroundMask, QueryTriggerInteraction.Ignore)) walkable[node] = false;
                        }
            }
            // Then, with every volume cleared, relink the nodes around them.
            foreach (var v in volumes)
            {
                int x0, x1, z0, z1;
                Cells(v, 1, out x0, out x1, out z0, out z1);
                for (var z = z0; z <= z1; z++)
                    for (var x = x0; x <= x1; x++)
                        for (var L = 0; L < Layers; L++)
                        {
                            var node = (z * width + x) * Layers + L;
                            // One cell out, since an edge to a neighbour is
                            // decided by the layer found on the neighbour too.
                            if (height[node] < v.min.y - Step || height[node] > v.max.y + Step) continue;
                            Link(node);
                        }
            }
            foreach (var g in shut) if (g != null) g.SetActive(true);
            Physics.SyncTransforms();
            Refresh();
        }

        // The cell range of a volume, plus `grow` either way.
        private void Cells(Bounds v, int grow, out int x0, out int x1, out int z0, out int z1)
        {
            x0 = Mathf.Max(0, Mathf.FloorToInt((v.min.x - minX) / Cell) - grow);
            x1 = Mathf.Min(width - 1, Mathf.CeilToInt((v.max.x - minX) / Cell) + grow);
            z0 = Mathf.Max(0, Mathf.FloorToInt((v.min.z - minZ) / Cell) - grow);
            z1 = Mathf.Min(depth - 1, Mathf.CeilToInt((v.max.z - minZ) / Cell) + grow);
        }

        private void SortByDistance(int count)
        {
            for (var i = 1; i < count; i++)
            {
                var key = hits[i];
                var j = i - 1;
                while (j >= 0 && hits[j].distance > key.distance) { hits[j + 1] = hits[j]; j--; }
                hits[j + 1] = key;
            }
        }

        private Vector3 Column(int c) { return new Vector3(minX + (c % width) * Cell, 0, minZ + (c / width) * Cell); }

        // The point a node stands at: its column's centre, at its height.
        private Vector3 Point(int node) { var c = node / Layers; return new Vector3(minX + (c % width) * Cell, height == null ? 0f : height[node], minZ + (c / width) * Cell); }

        // The node a world position stands on, or -1.
        private int Index(Vector3 p)
        {
            var c = MapColumn(p);
            if (c < 0 || walkable == null) return -1;
            // The layer the position is actually standing on.
            var best = -1;
            // Above this score no layer counts, and the position reads as off the field (-1).
            var bestScore = 6f;
            for (var L = 0; L < Layers; L++)
            {
                var node = c * Layers + L;
                if (!walkable[node]) continue;
                // A floor below is scored by the drop to it; one above by how
                // far it rises past head height, weighted, so a ledge overhead
                // never reads as close as the ground underfoot.
                var d = height[node] - (p.y + 0.8f);
                var score = d > 0 ? d * 4f : p.y - height[node];
                if (score >= bestScore) continue;
                bestScore = score;
                best = node;
            }
            return best;
        }

        public void SetBlocked(Bounds volume, bool on)
        {
            if (blocked == null) return;
            // Ceil and floor here take only columns whose centre lies inside the volume, unlike
            // Cells, which rounds outward.
            var x0 = Mathf.Max(0, Mathf.CeilToInt((volume.min.x - minX) / Cell));
            var x1 = Mathf.Min(width - 1, Mathf.FloorToInt((volume.max.x - minX) / Cell));
            var z0 = Mathf.Max(0, Mathf.CeilToInt((volume.min.z - minZ) / Cell));
            var z1 = Mathf.Min(depth - 1, Mathf.FloorToInt((volume.max.z - minZ) / Cell));
            for (var z = z0; z <= z1; z++)
                for (var x = x0; x <= x1; x++)
                    for (var L = 0; L < Layers; L++)
                    {
                        var node = (z * width + x) * Layers + L;
                        if (walkable[node] && height[node] >= volume.min.y && height[node] <= volume.max.y) blocked[node] = on;
                    }
        }

        private void Update()
        {
            // The field follows the player every 0.4 seconds rather than every frame.
            if (Time.time >= nextRefresh && Player.Instance != null) { nextRefresh = Time.time + 0.4f; Refresh(); }
        }

        public void Refresh()
        {
            if (distance == null) return;
            refreshes++;
            // With no player yet, the field spreads from the stage's start point.
            var local = Player.Instance != null ? World.Standing(Player.Instance.Position, 60f) : director.playerStart;
            if (Coop.IsHost && PlayerTargets.All.Count > 1)
            {
                // With several players the field spreads from all of them at
                // once, so each node holds the distance to the nearest one.
                FillFromPlayers(local);
                return;
            }
            Fill(local, distance, true);
        }

        // One field out from every player at once: each node takes its
        // distance to the nearest of them.
        private void FillFromPlayers(Vector3 local)
        {
            for (var v = 0; v < walkable.Length; v++) distance[v] = -1;
            coopOrigins.Clear();
            // Fighting players first, then living ones, then any.
            for (var pass = 0; pass < 3 && coopOrigins.Count == 0; pass++)
            foreach (var t in PlayerTargets.All)
            {
                if (!t.Valid) continue;
                if (pass == 0 && !t.Fighting) continue;
                if (pass == 1 && !t.Alive) continue;
                var p = t.IsLocal ? local : World.Standing(t.Position, 60f);
                var c = Index(p);
                // Skipping a node already at 0 keeps two players on the same node from being
                // queued twice.
                if (c < 0 || blocked[c] || distance[c] >= 0) continue;
                distance[c] = 0;
                coopOrigins.Add(c);
            }
            // With no usable origin the field falls back to the local player alone.
            if (coopOrigins.Count == 0) { Fill(local, distance, true); return; }
            var head = 0;
            var tail = 0;
            foreach (var c in coopOrigins) queue[tail++] = c;
            while (head < tail)
            {
                var v = queue[head++];
                var c = v / Layers;
                for (var d = 0; d < 4; d++)
                {
                    var L = links[v * 4 + d];
                    if (L < 0) continue;
                    var n = (c + offsets[d]) * Layers + L;
                    // Nodes within 2 of World.MaxZ are left out, as in Fill with respectBounds.
                    if (distance[n] >= 0 || blocked[n] || Point(n).z > World.MaxZ - 2f) continue;
                    distance[n] = distance[v] + 1;
                    queue[tail++] = n;
                }
            }
        }

        // Fill `field` with the number of cells a body steps to reach the node
        // under `target`, following the links between layers. Unreachable
        // nodes stay negative. With `respectBounds` nodes near the world's far
        // edge are left out; `avoid` marks nodes to route around.
        public bool Fill(Vector3 target, int[] field, bool respectBounds = false, bool[] avoid = null)
        {
            if (walkable == null || field == null || field.Length < walkable.Length) return false;
            // Every node starts unreached (-1); a node is only ever set once, so the first value
            // it gets is its shortest step count.
            for (var v = 0; v < walkable.Length; v++) field[v] = -1;
            var start = Index(target);
            // When the target is off the field or blocked, the search starts from the nearest free
            // node within 10 units (squared distance 100), or fails.
            if (start < 0 || blocked[start])
            {
                start = -1;
                var near = 100f;
                for (var v = 0; v < walkable.Length; v++)
                {
                    if (!walkable[v] || blocked[v]) continue;
                    var d = (Point(v) - target).sqrMagnitude;
                    if (d >= near) continue;
                    near = d;
                    start = v;
                }
                if (start < 0) return false;
            }
            var head = 0;
            var tail = 0;
            queue[tail++] = start;
            field[start] = 0;
            while (head < tail)
            {
                var v = queue[head++];
                var c = v / Layers;
                for (var d = 0; d < 4; d++)
                {
                    var L = links[v * 4 + d];
                    if (L < 0) continue;
                    var n = (c + offsets[d]) * Layers + L;
                    if (field[n] >= 0 || blocked[n]) continue;
                    if (avoid != null && avoid[n]) continue;
                    if (respectBounds && Point(n).z > World.MaxZ - 2f) continue;
                    field[n] = field[v] + 1;
                    queue[tail++] = n;
                }
            }
            return true;
        }

        // Which nodes pass `test`. `into` is reused when it is the right size.
        public bool[] NodeMask(System.Predicate<Vector3> test, bool[] into = null)
        {
            if (walkable == null) return null;
            if (into == null || into.Length != walkable.Length) into = new bool[walkable.Length];
            for (var v = 0; v < walkable.Length; v++) into[v] = walkable[v] && test(Point(v));
            return into;
        }

        // Every floor reachable from `from` by walking alone, found along the
        // links rather than by straight-line distance.
        public void ConnectedFloors(Vector3 from, List<Vector3> into)
        {
            into.Clear();
            var start = Index(from);
            if (start < 0) return;
            // A fresh array per call, so this search does not disturb the distances held in the
            // shared field.
            var seen = new bool[walkable.Length];
            var head = 0;
            var tail = 0;
            queue[tail++] = start;
            seen[start] = true;
            while (head < tail)
            {
                var c = queue[head++];
                into.Add(Point(c));
                var col = c / Layers;
                for (var d = 0; d < 4; d++)
                {
                    var l = links[c * 4 + d];
                    if (l < 0) continue;
                    var n = (col + offsets[d]) * Layers + l;
                    if (seen[n]) continue;
                    seen[n] = true;
                    queue[tail++] = n;
                }
            }
        }

        public int[] NewField() { return walkable != null ? new int[walkable.Length] : null; }
        public bool Reachable(Vector3 p) { var c = Index(p); return c >= 0 && distance != null && distance[c] >= 0; }

        // Path length along walkable nodes from `p` to the player, or -1.
        public float PathToPlayer(Vector3 p) { var d = FieldDistance(distance, p); return d < 0 ? -1f : d * Cell; }

        // Which way to step to walk a field's route to zero from `p`. `fallback`
        // comes back when standing there is the destination (or off the map).
        public Vector3 Direction(Vector3 p, Vector3 fallback) { return Direction(distance, p, fallback); }
        public Vector3 Direction(int[] field, Vector3 p, Vector3 fallback)
        {
            var v = Index(p);
            // At the destination or one step from it there is nothing left to route, so the
            // caller's fallback is used.
            if (v < 0 || field == null || field[v] <= 1) return fallback;
            var best = v;
            var c = v / Layers;
            for (var d = 0; d < 4; d++)
            {
                var L = links[v * 4 + d];
                if (L < 0) continue;
                var n = (c + offsets[d]) * Layers + L;
                // Only neighbours strictly closer to zero are taken; on a plateau best stays v and
                // the fallback comes back.
                if (field[n] >= 0 && field[n] < field[best]) best = n;
            }
            var dir = Point(best) - p;
            // Height is dropped so the step points along the ground even across a layer change.
            dir.y = 0f;
            return best != v ? dir.normalized : fallback;
        }

        public int FieldDistance(int[] field, Vector3 p) { var v = Index(p); return v >= 0 && field != null ? field[v] : -1; }

        // A random node whose route to the player is `minCells`..`maxCells`
        // long. The candidates are cached until the next refresh.
        public bool TryFloorAlongField(int minCells, int maxCells, out Vector3 point)
        {
            point = default;
            if (distance == null) return false;
            // The band is rebuilt when the field has changed or the range asked for differs from
            // the cached one.
            if (bandRefresh != refreshes || bandMin != minCells || bandMax != maxCells)
            {
                band.Clear();
                bandRefresh = refreshes;
                bandMin = minCells;
                bandMax = maxCells;
                for (var i = 0; i < distance.Length; i++)
                {
                    var d = distance[i];
                    if (d >= minCells && d <= maxCells) band.Add(i);
                }
            }
            if (band.Count == 0) return false;
            point = Point(band[Random.Range(0, band.Count)]);
            return true;
        }

        // A random node that walking reaches within `maxCells`, at least
        // `minDistance` from `from` across the ground. The node under the
        // player is never picked.
        public bool TryPocketFloor(int maxCells, Vector3 from, float minDistance, out Vector3 point, out int reach)
        {
            point = default;
            reach = -1;
            if (distance == null) return false;
            if (pocketRefresh != refreshes || pocketMax != maxCells)
            {
                pocket.Clear();
                pocketRefresh = refreshes;
                pocketMax = maxCells;
                pocketReach = -1;
                for (var v = 0; v < distance.Length; v++)
                {
                    var d = distance[v];
                    if (d < 0 || d > maxCells) continue;
                    if (d > pocketReach) pocketReach = d;
                    // Distance 0 is the node under the player, so it is counted toward reach but
                    // never offered as a pick.
                    if (d > 0) pocket.Add(v);
                }
            }
            // Reach is about how far walking gets, not whether this particular
            // pick worked out, so it is reported even when no node in reach is
            // far enough from `from`.
            reach = pocketReach;
            if (pocket.Count == 0) return false;
            // From a random start, every candidate is tried in turn.
            var offset = Random.Range(0, pocket.Count);
            for (var step = 0; step < pocket.Count; step++)
            {
                var p = Point(pocket[(offset + step) % pocket.Count]);
                var dx = p.x - from.x;
                var dz = p.z - from.z;
                if (dx * dx + dz * dz < minDistance * minDistance) continue;
                point = p;
                return true;
            }
            return false;
        }
    }

    // Builds a stage's region out of voxels: one 100-unit section along z per
    // encounter, themed by the stage, with a seal between sections, a boss
    // point near the end and a portal to the next region.
    public static class CampaignRegionBuilder
    {
        public static StageDirector Build(Transform parent, int stage)
        {
            var region = CampaignDefinition.ForStage(stage);
            // Themes cycle through 0..5; stage 1 uses theme 0, stage 7 theme 0 again.
            var theme = (stage - 1) % 6;
            var root = new GameObject(region.name);
            root.transform.SetParent(parent, false);
            var director = root.AddComponent<StageDirector>();
            director.stage = stage;
            var world = new VoxelWorld();
            var palette = new Palette
            {
                fog = region.color * 0.25f,
                ambient = region.color * 0.7f,
                moon = Color.white,
                moonIntensity = 0.7f,
                fogDensity = 0.006f,
                rain = theme == 3 ? 0.4f : 0f
            };
            var floors = new[] { Block.Cobble, Block.DeadGrass, Block.Flagstone, Block.MossStone, Block.Sandstone, Block.Obsidian };
            var count = region.encounters.Length;
            for (var k = 0; k < count; k++)
            {
                // Section k covers z from k * 100 to k * 100 + 100; with three encounters the
                // region runs 0..300.
                float start = k * 100;
                var end = start + 100f;
                world.Box(-32f, -2f, start, 32f, 0f, end, floors[theme]);
                // Two themes break the floor before each seal, leaving only
                // the middle to cross on.
                if (k < count - 1 && (theme == 3 || theme == 5))
                {
                    // These two boxes clear the floor from x -32 to -12 and 12 to 32 over the last
                    // 18 units, leaving a strip 24 wide in the middle to cross.
                    world.Box(-32f, -2f, end - 18f, -12f, 0f, end, Block.Air);
                    world.Box(12f, -2f, end - 18f, 32f, 0f, end, Block.Air);
                }
                // Cover on either side of the middle of the section.
                if (theme == 1 || theme == 2 || theme == 4)
                {
                    for (var side = -1; side <= 1; side += 2)
                    {
                        var cover = theme == 1 ? Block.Beam : theme == 2 ? Block.Bones : Block.Rock;
                        world.Box(side * 17 - 2, 0f, start + 48f, side * 17 + 2, theme == 1 ? 12 : 4, start + 54f, cover);
                    }
                }
                var zone = new StageDirector.Zone
                {
                    name = region.encounters[k].name,
                    startZ = start,
                    endZ = end,
                    halfWidth = 32f,
                    botHalfWidth = 24f,
                    floorY = 0f,
                    killQuota = k == count - 1 ? 0 : region.encounters[k].quota,
                    palette = palette,
                    checkpoint = new Vector3(0f, 1.1f, start + 8f)
                };
                director.zones.Add(zone);
                // Scenery beyond each side wall, and a chest spot per side.
                for (var side = -1; side <= 1; side += 2)
                {
                    float x = side * 38;
                    switch (theme)
                    {
                        case 1:
                            for (var s = 0; s < 5; s++)
                            {
                                var z = start + 10f + s * 18;
                                world.Box(x - 2f, 0f, z - 2f, x + 2f, 18 + s % 3 * 3, z + 2f, Block.Beam);
                                world.Box(x - 6f, 12f, z - 1f, x + 6f, 14f, z + 1f, Block.Charred);
                            }
                            break;
                        case 2:
                            world.Box(x - 2f, 0f, start, x + 2f, 15f, end, Block.DarkStone);
                            for (var u = 0; u < 8; u++)
                                world.Box(x - side * 6 - 0.5f, 0f, start + u * 12, x - side * 6 + 0.5f, 12f, start + u * 12 + 1f, Block.Iron);
                            break;
                        case 3:
                            world.Box(-65f, -3f, start, 65f, -2f, end, Block.Water);
                            world.Box(x - 4f, -2f, start + 30f, x + 4f, 24f, start + 38f, Block.MossStone);
                            world.Box(x - 6f, 24f, start + 28f, x + 6f, 26f, start + 40f, Block.Bones);
                            break;
                        case 4:
                            for (var v = 0; v < 3; v++)
                                world.Box(x - 5f, 0f, start + 10f + v * 30, x + 5f, 12 + v * 5, start + 25f + v * 30, Block.Sandstone);
                            world.Box(-45f, 32f, start + 45f, 45f, 35f, start + 49f, Block.BoneWhite);
                            break;
                        case 5:
                            for (var w = 0; w < 4; w++)
                            {
                                var z = start + w * 25;
                                world.Box(x - 5f, -8 + w * 4, z, x + 5f, -5 + w * 4, z + 9f, Block.Obsidian);
                                world.Box(x - 1f, -5 + w * 4, z + 3f, x + 1f, 2 + w * 4, z + 5f, Block.Rune);
                            }
                            break;
                    }
                    director.chestSpots.Add(new Vector3(side * 25, 0f, start + 45f));
                }
                // Every section but the last ends in a seal that sinks open.
                if (k < count - 1)
                {
                    var seal = new GameObject("Encounter seal");
                    seal.transform.SetParent(root.transform, false);
                    var gate = seal.AddComponent<ZoneGate>();
                    var wall = Prims.Make(PrimitiveType.Cube, region.color, seal.transform, "Seal", true, false);
                    // The wall spans y 0 to 12 across the full 64-wide floor; sinking it by 14
                    // puts its top 2 below the floor surface.
                    wall.transform.position = new Vector3(0f, 6f, end);
                    wall.transform.localScale = new Vector3(64f, 12f, 1f);
                    gate.portcullis = wall.transform;
                    gate.sinkDepth = 14f;
                    zone.gate = gate;
                }
            }
            float length = count * 100;
            // Invisible walls along both sides of the region.
            for (var side = -1; side <= 1; side += 2)
            {
                var edge = Prims.Make(PrimitiveType.Cube, region.color * 0.6f, root.transform, "Region boundary", true, false);
                // At x plus and minus 33 the walls sit just outside the 32 half width of the
                // floor.
                edge.transform.position = new Vector3(side * 33, 25f, length / 2f);
                edge.transform.localScale = new Vector3(2f, 50f, length);
                edge.GetComponent<Renderer>().enabled = false;
            }
            // A short strip of floor behind z 0, so the region does not start at a sheer edge.
            world.Box(-32f, -2f, -3f, 32f, 0f, 0f, floors[theme]);
            var map = new LevelMap(director.NavigationArea);
            // The map takes the voxels before Bake runs.
            map.Add(world);
            world.Bake(root.transform, "Region terrain", true);
            map.Finish();
            map.Paint();
            director.playerStart = new Vector3(0f, 1.1f, 8f);
            // With three sections (length 300) the boss stands at z 260, is triggered at 225, and
            // the portal sits at 290.
            director.bossPoint = new Vector3(0f, 0f, length - 40f);
            director.bossTriggerZ = length - 75f;
            var portal = Prims.Make(PrimitiveType.Cube, new Color(0.5f, 0.2f, 1f), root.transform, "Next region", false, true);
            portal.transform.position = new Vector3(0f, 2f, length - 10f);
            portal.transform.localScale = new Vector3(4f, 4f, 1f);
            director.portal = portal.AddComponent<StagePortal>();
            director.portal.radius = 4f;
            // The portal starts hidden; the director holds it to show later.
            portal.SetActive(false);
            root.AddComponent<Storm>().paletteAt = director.PaletteAt;
            director.ApplyBounds();
            Physics.SyncTransforms();
            return director;
        }
    }

    // A place enemies come out of: the area it covers, which enemies, and how
    // often and how many at once.
    public sealed class CastleCourt
    {
        public string name;
        public Bounds area;
        public EnemyModel[] species;

        [Tooltip("Floor points they come out at.")]
        public Vector3[] points;

        internal float clock;

        public float every = 3.5f;
        public int max = 8;
        internal readonly List<Enemy> alive = new List<Enemy>();
    }
}
