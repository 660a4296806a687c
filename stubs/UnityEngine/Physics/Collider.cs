// Stand-in for Unity's Collider, written from the game's callers: enabled, isTrigger, bounds, attachedRigidbody
// (always null: nothing here simulates bodies) and ClosestPoint. Every collider registers itself for the physics
// queries when built; destroyed ones leave, disabled ones and those on inactive objects are skipped at query time.
// The shape in world space is recomputed when its transform chain or its own settings change.
namespace UnityEngine
{
    public class Collider : Component
    {
        [System.NonSerialized] internal int m_RegistryIndex = -1;
        // Broadphase bookkeeping (PhysicsWorld): which list holds it, how long it has kept still, the cells it is in.
        [System.NonSerialized] internal int m_Sleep;
        [System.NonSerialized] internal int m_ListIndex = -1;
        [System.NonSerialized] internal int m_SleeperIndex = -1;
        [System.NonSerialized] internal int m_StillFrames;
        [System.NonSerialized] internal int m_ChangeCount;
        [System.NonSerialized] internal int m_SeenChangeCount;
        [System.NonSerialized] internal int m_Stamp;
        [System.NonSerialized] internal int m_CellX0, m_CellZ0, m_CellX1, m_CellZ1;
        bool m_Enabled = true;

        // World shape cache.
        [System.NonSerialized] internal Affine m_World;
        [System.NonSerialized] internal Aabb m_WorldBounds;
        [System.NonSerialized] internal bool m_ShapeValid;
        internal int m_ShapeVersion;      // raised by the shape's setters
        [System.NonSerialized] int m_BuiltShapeVersion = -1;

        struct Link
        {
            public Transform t;
            public float px, py, pz, qx, qy, qz, qw, sx, sy, sz;
        }

        [System.NonSerialized] Link[] m_Chain = new Link[4];
        [System.NonSerialized] int m_ChainLength = -1;

        public Collider()
        {
            PhysicsWorld.Register(this);
        }

        internal override void OnDestroyedInternal()
        {
            PhysicsWorld.Unregister(this);
            base.OnDestroyedInternal();
        }

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool isTrigger { get; set; }

        // Nothing in the stand-in simulates bodies.
        public Rigidbody attachedRigidbody => null;

        // The world-space box around the collider (empty when it has no shape).
        public Bounds bounds
        {
            get
            {
                if (!Refresh()) return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
                return m_WorldBounds.ToBounds();
            }
        }

        // The point of the collider nearest to position; position itself when it lies inside.
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!Refresh()) return position;
            return ClosestPointInternal(new D3(position)).ToVector3();
        }

        // ---- world shape ----------------------------------------------------------------------------------------

        // Brings the world shape up to date; false when there is none (no transform, degenerate scale, no mesh).
        internal bool Refresh()
        {
            Transform tr = m_GameObject?.m_Transform;
            if ((object)tr == null) return false;
            bool changed = m_BuiltShapeVersion != m_ShapeVersion || ChainChanged(tr) || SourceChanged();
            if (!changed) return m_ShapeValid;
            SnapshotChain(tr);
            m_ChangeCount++;
            m_BuiltShapeVersion = m_ShapeVersion;
            m_ShapeValid = RebuildShape();
            if (m_ShapeValid && !(m_WorldBounds.min.IsFinite && m_WorldBounds.max.IsFinite)) m_ShapeValid = false;
            return m_ShapeValid;
        }

        // The shape's settings or its source changed since it was built (its transforms aside).
        internal bool ShapeChanged => m_BuiltShapeVersion != m_ShapeVersion || SourceChanged();

        bool ChainChanged(Transform tr)
        {
            int i = 0;
            for (Transform t = tr; (object)t != null; t = t.m_Parent, i++)
            {
                if (i >= m_ChainLength) return true;
                ref Link l = ref m_Chain[i];
                if (!ReferenceEquals(l.t, t)) return true;
                Vector3 p = t.m_LocalPosition, s = t.m_LocalScale;
                Quaternion q = t.m_LocalRotation;
                if (l.px != p.x || l.py != p.y || l.pz != p.z || l.qx != q.x || l.qy != q.y || l.qz != q.z || l.qw != q.w
                    || l.sx != s.x || l.sy != s.y || l.sz != s.z) return true;
            }
            return i != m_ChainLength;
        }

        void SnapshotChain(Transform tr)
        {
            int i = 0;
            Affine world = Affine.Identity;
            bool first = true;
            for (Transform t = tr; (object)t != null; t = t.m_Parent, i++)
            {
                if (i >= m_Chain.Length) System.Array.Resize(ref m_Chain, m_Chain.Length * 2);
                Vector3 p = t.m_LocalPosition, s = t.m_LocalScale;
                Quaternion q = t.m_LocalRotation;
                m_Chain[i] = new Link { t = t, px = p.x, py = p.y, pz = p.z, qx = q.x, qy = q.y, qz = q.z, qw = q.w, sx = s.x, sy = s.y, sz = s.z };
                Affine local = Affine.TRS(new D3(p), q.x, q.y, q.z, q.w, new D3(s));
                world = first ? local : world.Then(local);
                first = false;
            }
            for (int j = i; j < m_ChainLength && j < m_Chain.Length; j++) m_Chain[j].t = null;
            m_ChainLength = i;
            m_World = world;
        }

        // Something other than the transform and the settings the shape is built from (a mesh's data) changed.
        internal virtual bool SourceChanged() { return false; }

        // Builds the world shape from m_World and the settings; sets m_WorldBounds.
        internal virtual bool RebuildShape() { return false; }

        // ---- queries (world space, unit direction; called after Refresh returned true) ------------------------

        // The nearest entry of the ray into the collider within best.t; a ray starting inside finds nothing.
        internal virtual bool Raycast(D3 o, D3 d, double tmax, ref SweepHit best) { return false; }

        // The first contact of the capsule (segment a b, radius r) moved along d within best.t.
        // slide false: the capsule starts clear of the collider (the caller checked Overlap).
        // slide true (the controller): a part it already touches stops it at once if the motion goes into it, and
        // is passed through if the motion leaves it.
        internal virtual bool Sweep(D3 a, D3 b, double r, D3 d, double tmax, bool slide, ref SweepHit best) { return false; }

        // Whether the capsule (segment a b, radius r) touches the collider.
        internal virtual bool Overlap(D3 a, D3 b, double r) { return false; }

        // The deepest overlap of the capsule with the collider: the direction to push it out and how far.
        internal virtual bool Contact(D3 a, D3 b, double r, out D3 normal, out double depth)
        {
            normal = default; depth = 0; return false;
        }

        internal virtual D3 ClosestPointInternal(D3 p) { return p; }

        // ---- shared shape code --------------------------------------------------------------------------------

        internal static double MaxScale(D3 a, D3 b) => System.Math.Max(a.Length, b.Length);

        // Start overlap of a capsule mover with a round shape (capsule ca cb, radius cr): the push normal and depth.
        internal static bool RoundContact(D3 a, D3 b, double r, D3 ca, D3 cb, double cr, out D3 normal, out double depth)
        {
            double d2 = Geo.SegmentSegment(a, b, ca, cb, out D3 onMover, out D3 onShape);
            double R = r + cr;
            normal = default; depth = 0;
            if (d2 >= R * R) return false;
            double dist = System.Math.Sqrt(d2);
            if (dist > 1e-9) normal = (onMover - onShape) / dist;
            else
            {
                // centres on each other: push sideways from the shape's axis, or up
                D3 axis = (cb - ca);
                D3 side = D3.Cross(axis, D3.Cross(D3.Up, axis));
                normal = side.LengthSq > 1e-18 ? side.Normalized : D3.Up;
            }
            depth = R - dist;
            return true;
        }

        // Round shape sweep with the start handling described at Sweep.
        internal static bool RoundSweep(D3 a, D3 b, double r, D3 d, double tmax, bool slide, D3 ca, D3 cb, double cr, ref SweepHit best)
        {
            if (slide && RoundContact(a, b, r, ca, cb, cr, out D3 n, out _))
            {
                if (D3.Dot(d, n) >= -1e-9) return false;
                if (Geo.Take(ref best, 0, n, a - n * r, n, true)) { best.startOverlap = true; return true; }
                return false;
            }
            return Geo.SweepCapsuleCapsule(a, b, r, d, tmax, ca, cb, cr, ref best);
        }

        internal static bool RoundRaycast(D3 o, D3 d, double tmax, D3 ca, D3 cb, double cr, ref SweepHit best)
        {
            if (!Geo.RayCapsule(o, d, ca, cb, cr, System.Math.Min(tmax, best.t), out double t, out D3 n)) return false;
            return Geo.Take(ref best, t, n, o + d * t, n, true);
        }

        internal static D3 RoundClosest(D3 p, D3 ca, D3 cb, double cr)
        {
            D3 c = Geo.ClosestOnSegment(p, ca, cb, out _);
            D3 v = p - c;
            double l = v.Length;
            if (l <= cr) return p;
            return c + v * (cr / l);
        }

        // The world segment and radius of a capsule of the given local height and radius along a world axis
        // vector (whose length is the scale along it) with the scale across it.
        internal static bool BuildCapsule(D3 c, D3 axis, float height, float radius, double across, out D3 a, out D3 b, out double r)
        {
            double along = axis.Length;
            r = System.Math.Abs(radius) * across;
            double half = System.Math.Max(0, System.Math.Abs(height) * along * 0.5 - r);
            D3 unit = along > 1e-300 ? axis / along : D3.Up;
            a = c - unit * half;
            b = c + unit * half;
            return r > 0 || half > 0;
        }

        internal static Aabb RoundBounds(D3 ca, D3 cb, double cr)
        {
            var box = new Aabb(D3.Min(ca, cb), D3.Max(ca, cb));
            return box.Expanded(cr);
        }
    }
}
