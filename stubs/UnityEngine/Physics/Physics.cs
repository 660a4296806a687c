// Stand-in for Unity's Physics, written from the game's callers: Raycast, Linecast, SphereCast, CheckSphere,
// CheckCapsule and the NonAlloc forms, computed exactly against the registered colliders (see PhysicsWorld) with
// layer masks and trigger handling. Queries see the current transforms (colliders that kept still for frames are
// checked once a frame, and by SyncTransforms: see PhysicsWorld). Hits come nearest first (NonAlloc forms sorted too).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        // Unity's default: queries hit triggers unless told otherwise.
        internal static bool queriesHitTriggers = true;

        [System.ThreadStatic] static List<ColliderHit> s_Hits;
        [System.ThreadStatic] static List<Collider> s_Found;

        static bool Direction(Vector3 direction, out D3 d)
        {
            d = new D3(direction);
            double l = d.Length;
            if (!(l > 1e-20) || !double.IsFinite(l)) return false;
            d = d / l;
            return true;
        }

        static bool Usable(Vector3 origin, float maxDistance)
        {
            return !float.IsNaN(maxDistance) && maxDistance >= 0f
                && float.IsFinite(origin.x) && float.IsFinite(origin.y) && float.IsFinite(origin.z);
        }

        /// <summary>
        /// Only the point, normal, distance and collider are filled in. Unity's RaycastHit also
        /// reports the triangle index and barycentric coordinate of a MeshCollider hit, and this
        /// conversion leaves those at their defaults.
        /// </summary>
        static RaycastHit ToHit(in SweepHit h, Collider c)
        {
            return new RaycastHit
            {
                m_Point = h.point.ToVector3(),
                m_Normal = h.normal.ToVector3(),
                m_Distance = (float)h.t,
                m_Collider = c,
            };
        }

        // ---- Raycast ------------------------------------------------------------------------------------------

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
                                   int layerMask = DefaultRaycastLayers,
                                   QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
                                   int layerMask = DefaultRaycastLayers,
                                   QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (!Usable(origin, maxDistance) || !Direction(direction, out D3 d)) return false;
            if (!PhysicsWorld.Raycast(new D3(origin), d, maxDistance, layerMask, queryTriggerInteraction, out SweepHit h, out Collider c))
                return false;
            hitInfo = ToHit(h, c);
            return true;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
                                          int layerMask = DefaultRaycastLayers,
                                          QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null || results.Length == 0) return 0;
            if (!Usable(origin, maxDistance) || !Direction(direction, out D3 d)) return 0;
            List<ColliderHit> hits = s_Hits ??= new List<ColliderHit>();
            hits.Clear();
            PhysicsWorld.RaycastAll(new D3(origin), d, maxDistance, layerMask, queryTriggerInteraction, hits);
            return Fill(hits, results);
        }

        static int Fill(List<ColliderHit> hits, RaycastHit[] results)
        {
            int n = System.Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = ToHit(hits[i].hit, hits[i].collider);
            hits.Clear();
            return n;
        }

        // ---- Linecast -----------------------------------------------------------------------------------------

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
                                    QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
                                    QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            D3 a = new D3(start), b = new D3(end);
            D3 dir = b - a;
            double length = dir.Length;
            if (!(length > 1e-20) || !double.IsFinite(length)) return false;
            if (!PhysicsWorld.Raycast(a, dir / length, length, layerMask, queryTriggerInteraction, out SweepHit h, out Collider c))
                return false;
            hitInfo = ToHit(h, c);
            return true;
        }

        // ---- SphereCast ---------------------------------------------------------------------------------------

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
                                      float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
                                      QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (!Usable(origin, maxDistance) || !Direction(direction, out D3 d) || float.IsNaN(radius)) return false;
            if (!PhysicsWorld.SphereCast(new D3(origin), System.Math.Max(0f, radius), d, maxDistance, layerMask, queryTriggerInteraction,
                                         out SweepHit h, out Collider c))
                return false;
            hitInfo = ToHit(h, c);
            return true;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
                                             float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
                                             QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null || results.Length == 0) return 0;
            if (!Usable(origin, maxDistance) || !Direction(direction, out D3 d) || float.IsNaN(radius)) return 0;
            List<ColliderHit> hits = s_Hits ??= new List<ColliderHit>();
            hits.Clear();
            PhysicsWorld.SphereCastAll(new D3(origin), System.Math.Max(0f, radius), d, maxDistance, layerMask, queryTriggerInteraction, hits);
            return Fill(hits, results);
        }

        // ---- overlaps -----------------------------------------------------------------------------------------

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
                                       QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (!Usable(position, 0f) || float.IsNaN(radius)) return false;
            D3 p = new D3(position);
            return PhysicsWorld.CheckCapsule(p, p, System.Math.Max(0f, radius), layerMask, queryTriggerInteraction);
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
                                        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (!Usable(start, 0f) || !Usable(end, 0f) || float.IsNaN(radius)) return false;
            return PhysicsWorld.CheckCapsule(new D3(start), new D3(end), System.Math.Max(0f, radius), layerMask, queryTriggerInteraction);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
                                                QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null || results.Length == 0) return 0;
            if (!Usable(position, 0f) || float.IsNaN(radius)) return 0;
            List<Collider> found = s_Found ??= new List<Collider>();
            found.Clear();
            D3 p = new D3(position);
            PhysicsWorld.OverlapCapsule(p, p, System.Math.Max(0f, radius), layerMask, queryTriggerInteraction, found);
            int n = System.Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            found.Clear();
            return n;
        }

        // Queries read the transforms of awake colliders as they are; this also checks the sleeping ones now.
        public static void SyncTransforms()
        {
            PhysicsWorld.SyncTransforms();
        }
    }
}
