// Stand-in for the scene inside Unity's physics (not Unity API): the registry of colliders and the query loops
// behind Physics and CharacterController. Every query sees the transforms as they are at that moment. A collider
// takes part when it is enabled, not destroyed, its GameObject is active in the hierarchy, its layer is in the mask
// and, for a trigger, the query asks for triggers. Each collider's world box (recomputed when its transform changed)
// is tested before its shape.
// Broadphase: a collider whose pose and shape stayed the same over two frames goes to sleep in a grid of cells over
// x and z (or, when large, in a list always looked at); awake ones are looked at by every query. Once a frame (and on
// Physics.SyncTransforms) the sleepers under a transform written since then, or whose shape changed, are checked and
// any that changed wake up, and a sleeper a query meets that changed wakes at once. So a sleeper moved during a
// frame may be seen where it was until the next frame, as Unity, which syncs transforms to physics once a step, also
// does; everything else is exact.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal struct ColliderHit
    {
        public Collider collider;
        public SweepHit hit;
    }

    internal static class PhysicsWorld
    {
        static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly List<Collider> s_Awake = new List<Collider>();
        static readonly List<Collider> s_Sleepers = new List<Collider>();
        static readonly List<Collider> s_Large = new List<Collider>();
        static readonly Dictionary<long, List<Collider>> s_Cells = new Dictionary<long, List<Collider>>();
        static readonly List<Collider> s_Candidates = new List<Collider>();
        static int s_SyncedFrame = int.MinValue;
        static int s_Stamp;

        const double CellSize = 8.0;
        const int MaxCellsPerCollider = 36;
        const int StillFramesToSleep = 2;
        static int s_QueriesSinceSweep;

        internal static void Register(Collider c)
        {
            if (c.m_RegistryIndex >= 0) return;
            c.m_RegistryIndex = s_Colliders.Count;
            s_Colliders.Add(c);
            c.m_Sleep = 0;
            c.m_StillFrames = 0;
            AddTo(s_Awake, c, ref c.m_ListIndex);
        }

        internal static void Unregister(Collider c)
        {
            int i = c.m_RegistryIndex;
            if (i < 0 || i >= s_Colliders.Count || !ReferenceEquals(s_Colliders[i], c)) return;
            int last = s_Colliders.Count - 1;
            Collider moved = s_Colliders[last];
            s_Colliders[i] = moved;
            moved.m_RegistryIndex = i;
            s_Colliders.RemoveAt(last);
            c.m_RegistryIndex = -1;
            if (c.m_Sleep == 0) RemoveFrom(s_Awake, c, ref c.m_ListIndex);
            else Unsleep(c);
        }

        static void AddTo(List<Collider> list, Collider c, ref int index)
        {
            index = list.Count;
            list.Add(c);
        }

        // Swap-remove; index is the collider's slot in that list (m_ListIndex or m_SleeperIndex).
        static void RemoveFrom(List<Collider> list, Collider c, ref int index)
        {
            int i = index;
            if (i < 0 || i >= list.Count || !ReferenceEquals(list[i], c)) { index = -1; return; }
            int last = list.Count - 1;
            Collider moved = list[last];
            list[i] = moved;
            if (ReferenceEquals(list, s_Sleepers)) moved.m_SleeperIndex = i; else moved.m_ListIndex = i;
            list.RemoveAt(last);
            index = -1;
        }

        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        static int Cell(double v)
        {
            double c = Math.Floor(v / CellSize);
            return c < -1e9 ? -1000000000 : c > 1e9 ? 1000000000 : (int)c;
        }

        static void Sleep(Collider c)
        {
            RemoveFrom(s_Awake, c, ref c.m_ListIndex);
            c.m_SeenChangeCount = c.m_ChangeCount;
            AddTo(s_Sleepers, c, ref c.m_SleeperIndex);
            Aabb b = c.m_WorldBounds;
            int x0 = Cell(b.min.x), x1 = Cell(b.max.x), z0 = Cell(b.min.z), z1 = Cell(b.max.z);
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > MaxCellsPerCollider)
            {
                c.m_Sleep = 2;
                AddTo(s_Large, c, ref c.m_ListIndex);
                return;
            }
            c.m_Sleep = 1;
            c.m_CellX0 = x0; c.m_CellX1 = x1; c.m_CellZ0 = z0; c.m_CellZ1 = z1;
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long key = Key(x, z);
                    if (!s_Cells.TryGetValue(key, out List<Collider> list)) s_Cells[key] = list = new List<Collider>();
                    list.Add(c);
                }
        }

        // Out of the sleepers (the grid or the large list), into no list.
        static void Unsleep(Collider c)
        {
            if (c.m_Sleep == 2) RemoveFrom(s_Large, c, ref c.m_ListIndex);
            else if (c.m_Sleep == 1)
            {
                for (int x = c.m_CellX0; x <= c.m_CellX1; x++)
                    for (int z = c.m_CellZ0; z <= c.m_CellZ1; z++)
                    {
                        long key = Key(x, z);
                        if (!s_Cells.TryGetValue(key, out List<Collider> list)) continue;
                        int at = list.IndexOf(c);
                        if (at >= 0) { list[at] = list[list.Count - 1]; list.RemoveAt(list.Count - 1); }
                        if (list.Count == 0) s_Cells.Remove(key);
                    }
            }
            RemoveFrom(s_Sleepers, c, ref c.m_SleeperIndex);
            c.m_Sleep = 0;
        }

        static void Wake(Collider c)
        {
            Unsleep(c);
            c.m_StillFrames = 0;
            c.m_SeenChangeCount = c.m_ChangeCount;
            AddTo(s_Awake, c, ref c.m_ListIndex);
        }

        // Once a frame: sleepers that changed wake (those under a transform written since the last look, and any
        // whose shape settings or mesh changed), awake ones that kept still for long enough sleep.
        static void Sync(bool force)
        {
            int frame = Time.frameCount;
            if (!force && frame == s_SyncedFrame) return;
            bool newFrame = frame != s_SyncedFrame;
            s_SyncedFrame = frame;
            List<Transform> moved = Transform.s_Moved;
            for (int i = 0; i < moved.Count; i++)
            {
                moved[i].m_Moved = false;
                RecheckUnder(moved[i]);
            }
            moved.Clear();
            for (int i = s_Sleepers.Count - 1; i >= 0; i--)
            {
                if (i >= s_Sleepers.Count) continue;
                Collider c = s_Sleepers[i];
                if (c.ShapeChanged) Recheck(c);
            }
            if (!newFrame) return;
            s_QueriesSinceSweep = 0;
            SweepAwake();
        }

        static void Recheck(Collider c)
        {
            c.Refresh();
            if (c.m_ChangeCount != c.m_SeenChangeCount || !c.m_ShapeValid) Wake(c);
        }

        static void RecheckUnder(Transform t)
        {
            List<Component> components = t.m_GameObject.m_Components;
            for (int i = 0; i < components.Count; i++)
                if (components[i] is Collider c && c.m_Sleep != 0) Recheck(c);
            for (int i = 0; i < t.m_Children.Count; i++) RecheckUnder(t.m_Children[i]);
        }

        // Awake ones that kept still since the last sweep for long enough sleep. Besides once a frame, this runs every
        // few queries while many are awake, so a burst of queries in one frame (a navigation build right after a
        // stage is made) doesn't look at every new collider each time.
        static void SweepAwake()
        {
            for (int i = s_Awake.Count - 1; i >= 0; i--)
            {
                if (i >= s_Awake.Count) continue;
                Collider c = s_Awake[i];
                c.Refresh();
                if (c.m_ChangeCount != c.m_SeenChangeCount) { c.m_SeenChangeCount = c.m_ChangeCount; c.m_StillFrames = 0; continue; }
                if (++c.m_StillFrames >= StillFramesToSleep && c.m_ShapeValid) Sleep(c);
            }
        }

        internal static void SyncTransforms()
        {
            Sync(true);
        }

        // Every collider that may touch box: the awake ones, the large ones and the sleepers in the cells it covers.
        static List<Collider> Candidates(Aabb box)
        {
            Sync(false);
            if (s_Awake.Count > 64 && ++s_QueriesSinceSweep >= 16) { s_QueriesSinceSweep = 0; SweepAwake(); }
            List<Collider> into = s_Candidates;
            into.Clear();
            into.AddRange(s_Awake);
            into.AddRange(s_Large);
            if (s_Sleepers.Count == 0) return into;
            double spanX = (box.max.x - box.min.x) / CellSize, spanZ = (box.max.z - box.min.z) / CellSize;
            if (!(spanX < 1e6 && spanZ < 1e6) || (spanX + 1) * (spanZ + 1) > Math.Max(16, s_Sleepers.Count / 4))
            {
                into.AddRange(s_Sleepers);
                return into;
            }
            int stamp = ++s_Stamp;
            int x0 = Cell(box.min.x), x1 = Cell(box.max.x), z0 = Cell(box.min.z), z1 = Cell(box.max.z);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    if (!s_Cells.TryGetValue(Key(x, z), out List<Collider> list)) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        Collider c = list[i];
                        if (c.m_Stamp == stamp) continue;
                        c.m_Stamp = stamp;
                        into.Add(c);
                    }
                }
            return into;
        }

        static Aabb RayBox(D3 o, D3 d, double maxDistance)
        {
            double reach = Math.Min(maxDistance, 1e7);
            var box = new Aabb(o, o);
            box.Add(o + d * reach);
            return box;
        }

        static bool Accept(Collider c, int layerMask, QueryTriggerInteraction query)
        {
            if (!c.enabled || c.m_Destroyed) return false;
            GameObject go = c.m_GameObject;
            if ((object)go == null || go.m_Destroyed || !go.activeInHierarchy) return false;
            int layer = go.layer;
            if ((uint)layer > 31 || (layerMask & (1 << layer)) == 0) return false;
            if (c.isTrigger && (query == QueryTriggerInteraction.Ignore
                                || (query == QueryTriggerInteraction.UseGlobal && !Physics.queriesHitTriggers))) return false;
            bool valid = c.Refresh();
            if (c.m_Sleep != 0 && c.m_ChangeCount != c.m_SeenChangeCount) Wake(c);
            return valid;
        }

        // ---- rays ---------------------------------------------------------------------------------------------

        internal static bool Raycast(D3 o, D3 d, double maxDistance, int layerMask, QueryTriggerInteraction query,
                                     out SweepHit best, out Collider hitCollider)
        {
            best = new SweepHit { t = double.PositiveInfinity };
            hitCollider = null;
            D3 inv = Aabb.Inverse(d);
            List<Collider> candidates = Candidates(RayBox(o, d, maxDistance));
            for (int i = 0; i < candidates.Count; i++)
            {
                Collider c = candidates[i];
                if (!Accept(c, layerMask, query)) continue;
                double limit = Math.Min(maxDistance, best.t);
                if (!c.m_WorldBounds.Expanded(1e-7).RayOverlaps(o, inv, limit, out _)) continue;
                if (c.Raycast(o, d, maxDistance, ref best)) hitCollider = c;
            }
            return hitCollider != null;
        }

        internal static void RaycastAll(D3 o, D3 d, double maxDistance, int layerMask, QueryTriggerInteraction query, List<ColliderHit> hits)
        {
            D3 inv = Aabb.Inverse(d);
            List<Collider> candidates = Candidates(RayBox(o, d, maxDistance));
            for (int i = 0; i < candidates.Count; i++)
            {
                Collider c = candidates[i];
                if (!Accept(c, layerMask, query)) continue;
                if (!c.m_WorldBounds.Expanded(1e-7).RayOverlaps(o, inv, maxDistance, out _)) continue;
                var best = new SweepHit { t = double.PositiveInfinity };
                if (c.Raycast(o, d, maxDistance, ref best)) hits.Add(new ColliderHit { collider = c, hit = best });
            }
            SortByDistance(hits);
        }

        // ---- sphere sweeps (a collider the sphere starts in is not hit; the All form reports it at distance 0) --

        internal static bool SphereCast(D3 o, double r, D3 d, double maxDistance, int layerMask, QueryTriggerInteraction query,
                                        out SweepHit best, out Collider hitCollider)
        {
            best = new SweepHit { t = double.PositiveInfinity };
            hitCollider = null;
            D3 inv = Aabb.Inverse(d);
            List<Collider> candidates = Candidates(RayBox(o, d, maxDistance).Expanded(r));
            for (int i = 0; i < candidates.Count; i++)
            {
                Collider c = candidates[i];
                if (!Accept(c, layerMask, query)) continue;
                double limit = Math.Min(maxDistance, best.t);
                if (!c.m_WorldBounds.Expanded(r + 1e-7).RayOverlaps(o, inv, limit, out _)) continue;
                if (c.Overlap(o, o, r)) continue;
                if (c.Sweep(o, o, r, d, maxDistance, false, ref best)) hitCollider = c;
            }
            return hitCollider != null;
        }

        internal static void SphereCastAll(D3 o, double r, D3 d, double maxDistance, int layerMask, QueryTriggerInteraction query,
                                           List<ColliderHit> hits)
        {
            D3 inv = Aabb.Inverse(d);
            List<Collider> candidates = Candidates(RayBox(o, d, maxDistance).Expanded(r));
            for (int i = 0; i < candidates.Count; i++)
            {
                Collider c = candidates[i];
                if (!Accept(c, layerMask, query)) continue;
                if (!c.m_WorldBounds.Expanded(r + 1e-7).RayOverlaps(o, inv, maxDistance, out _)) continue;
                if (c.Overlap(o, o, r))
                {
                    // as Unity reports a start inside: distance 0, point zero, normal against the sweep
                    hits.Add(new ColliderHit { collider = c, hit = new SweepHit { t = 0, point = D3.Zero, normal = -d, startOverlap = true } });
                    continue;
                }
                var best = new SweepHit { t = double.PositiveInfinity };
                if (c.Sweep(o, o, r, d, maxDistance, false, ref best)) hits.Add(new ColliderHit { collider = c, hit = best });
            }
            SortByDistance(hits);
        }

        static void SortByDistance(List<ColliderHit> hits)
        {
            if (hits.Count > 1) hits.Sort((x, y) => x.hit.t.CompareTo(y.hit.t));
        }

        // ---- overlaps (capsule a b of radius r; a sphere when a == b) -----------------------------------------

        internal static bool CheckCapsule(D3 a, D3 b, double r, int layerMask, QueryTriggerInteraction query)
        {
            Aabb box = new Aabb(D3.Min(a, b), D3.Max(a, b)).Expanded(r);
            List<Collider> candidates = Candidates(box);
            for (int i = 0; i < candidates.Count; i++)
            {
                Collider c = candidates[i];
                if (!Accept(c, layerMask, query)) continue;
                if (!c.m_WorldBounds.Overlaps(box)) continue;
                if (c.Overlap(a, b, r)) return true;
            }
            return false;
        }

        internal static void OverlapCapsule(D3 a, D3 b, double r, int layerMask, QueryTriggerInteraction query, List<Collider> found)
        {
            Aabb box = new Aabb(D3.Min(a, b), D3.Max(a, b)).Expanded(r);
            List<Collider> candidates = Candidates(box);
            for (int i = 0; i < candidates.Count; i++)
            {
                Collider c = candidates[i];
                if (!Accept(c, layerMask, query)) continue;
                if (!c.m_WorldBounds.Overlaps(box)) continue;
                if (c.Overlap(a, b, r)) found.Add(c);
            }
        }

        // ---- the character controller's moves: every solid collider but itself --------------------------------

        internal static bool ControllerSweep(Collider self, D3 a, D3 b, double r, D3 d, double distance, out SweepHit best, out Collider hitCollider)
        {
            best = new SweepHit { t = double.PositiveInfinity };
            hitCollider = null;
            Aabb box = new Aabb(D3.Min(a, b), D3.Max(a, b));
            box.Add(new Aabb(D3.Min(a, b) + d * distance, D3.Max(a, b) + d * distance));
            box = box.Expanded(r + 1e-6);
            List<Collider> candidates = Candidates(box);
            for (int i = 0; i < candidates.Count; i++)
            {
                Collider c = candidates[i];
                if (ReferenceEquals(c, self) || !Accept(c, Physics.AllLayers, QueryTriggerInteraction.Ignore)) continue;
                if (!c.m_WorldBounds.Overlaps(box)) continue;
                if (c.Sweep(a, b, r, d, distance, true, ref best)) hitCollider = c;
            }
            return hitCollider != null;
        }

        internal static bool ControllerDeepestContact(Collider self, D3 a, D3 b, double r, out D3 normal, out double depth)
        {
            normal = default;
            depth = 0;
            Aabb box = new Aabb(D3.Min(a, b), D3.Max(a, b)).Expanded(r);
            List<Collider> candidates = Candidates(box);
            for (int i = 0; i < candidates.Count; i++)
            {
                Collider c = candidates[i];
                if (ReferenceEquals(c, self) || !Accept(c, Physics.AllLayers, QueryTriggerInteraction.Ignore)) continue;
                if (!c.m_WorldBounds.Overlaps(box)) continue;
                if (c.Contact(a, b, r, out D3 n, out double dep) && dep > depth) { depth = dep; normal = n; }
            }
            return depth > 0;
        }
    }
}
