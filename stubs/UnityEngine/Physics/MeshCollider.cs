// Stand-in for Unity's MeshCollider, written from the game's callers: the triangles of sharedMesh (taken from the
// object's MeshFilter when the collider is added, as in Unity) under the object's transform, non-uniform scale and
// mirroring included. Rays and sweeps hit the front of triangles only (Unity's default: no back faces). The mesh is
// baked once per Mesh into a hierarchy of boxes and baked again when the mesh's data changes.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Collides only as a surface of triangles and has no convex option, unlike Unity's
    /// MeshCollider, which can also be set to convex so that the mesh's convex hull is used
    /// instead.
    /// </summary>
    public class MeshCollider : Collider
    {
        Mesh m_Mesh;

        [NonSerialized] MeshBvh m_Bvh;
        [NonSerialized] Mesh m_BuiltMesh;
        [NonSerialized] int m_BuiltMeshVersion;
        [NonSerialized] bool m_Flip;
        [NonSerialized] Affine m_ToLocal;

        public MeshCollider()
        {
            GameObject go = gameObject;
            if ((object)go != null)
            {
                MeshFilter filter = go.GetComponent<MeshFilter>();
                if ((object)filter != null) m_Mesh = filter.sharedMesh;
            }
        }

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; m_ShapeVersion++; }
        }

        internal override bool SourceChanged()
        {
            Mesh mesh = m_Mesh;
            if (!ReferenceEquals(mesh, m_BuiltMesh)) return true;
            return (object)mesh != null && mesh.version != m_BuiltMeshVersion;
        }

        internal override bool RebuildShape()
        {
            Mesh mesh = m_Mesh;
            m_BuiltMesh = mesh;
            m_BuiltMeshVersion = (object)mesh != null ? mesh.version : 0;
            m_Bvh = (object)mesh != null && !mesh.m_Destroyed ? MeshBvh.For(mesh) : null;
            if (m_Bvh == null || m_Bvh.triangleCount == 0) return false;
            if (!m_World.TryInverse(out m_ToLocal)) return false;
            m_Flip = m_World.Determinant < 0;
            Aabb local = m_Bvh.Bounds;
            m_WorldBounds = Aabb.Around(m_World.Point(local.Center), m_World.AbsVector(local.Half));
            return true;
        }

        // Triangle i of the hierarchy in world space, wound so that its front is the mesh's front.
        void Triangle(int i, out D3 a, out D3 b, out D3 c)
        {
            int[] ix = m_Bvh.indices;
            D3[] v = m_Bvh.vertices;
            a = m_World.Point(v[ix[i * 3]]);
            b = m_World.Point(v[ix[i * 3 + 1]]);
            c = m_World.Point(v[ix[i * 3 + 2]]);
            if (m_Flip) { D3 s = b; b = c; c = s; }
        }

        // The local box around a world capsule (segment a b, radius r).
        Aabb LocalBox(D3 a, D3 b, double r)
        {
            var world = new Aabb(D3.Min(a, b), D3.Max(a, b)).Expanded(r);
            return Aabb.Around(m_ToLocal.Point(world.Center), m_ToLocal.AbsVector(world.Half));
        }

        struct RayVisitor : ITriangleVisitor
        {
            public MeshCollider owner;
            public D3 o, d;
            public SweepHit best;
            public bool hit;

            public void Visit(int i, ref double tmax)
            {
                owner.Triangle(i, out D3 a, out D3 b, out D3 c);
                if (Geo.RayTriangle(o, d, a, b, c, Math.Min(tmax, best.t), false, out double t, out D3 n)
                    && Geo.Take(ref best, t, n, o + d * t, n, true))
                {
                    hit = true;
                    if (best.t < tmax) tmax = best.t;
                }
            }
        }

        internal override bool Raycast(D3 o, D3 d, double tmax, ref SweepHit best)
        {
            var v = new RayVisitor { owner = this, o = o, d = d, best = best };
            double limit = Math.Min(tmax, best.t);
            m_Bvh.Ray(m_ToLocal.Point(o), m_ToLocal.Vector(d), D3.Zero, ref limit, ref v);
            if (v.hit) best = v.best;
            return v.hit;
        }

        struct SweepVisitor : ITriangleVisitor
        {
            public MeshCollider owner;
            public D3 a, b, d;
            public double r, tmax;
            public bool slide;
            public SweepHit best;
            public bool hit;

            public void Visit(int i, ref double limit)
            {
                owner.Triangle(i, out D3 ta, out D3 tb, out D3 tc);
                if (slide)
                {
                    double d2 = Geo.SegmentTriangle(a, b, ta, tb, tc, out D3 onSeg, out D3 onTri);
                    if (d2 < r * r)
                    {
                        D3 fn = D3.Cross(tb - ta, tc - ta).Normalized;
                        double dist = Math.Sqrt(d2);
                        D3 n = dist > 1e-9 ? (onSeg - onTri) / dist : fn;
                        // touching from behind, or moving off it: passed through
                        if (D3.Dot(n, fn) < 0 || D3.Dot(d, n) >= -1e-9) return;
                        if (Geo.Take(ref best, 0, n, onTri, fn, D3.Dot(n, fn) > 1 - 1e-9))
                        {
                            best.startOverlap = true;
                            hit = true;
                            limit = 0;
                        }
                        return;
                    }
                }
                if (Geo.SweepCapsuleTriangle(a, b, r, d, tmax, ta, tb, tc, true, ref best))
                {
                    hit = true;
                    if (best.t < limit) limit = best.t;
                }
            }
        }

        internal override bool Sweep(D3 a, D3 b, double r, D3 d, double tmax, bool slide, ref SweepHit best)
        {
            var v = new SweepVisitor { owner = this, a = a, b = b, d = d, r = r, tmax = tmax, slide = slide, best = best };
            D3 mid = (a + b) * 0.5, half = D3.Abs(b - a) * 0.5;
            // the mover's local extent around its middle
            D3 expand = m_ToLocal.AbsVector(half) + m_ToLocal.RowLengths * r;
            double limit = Math.Min(tmax, best.t);
            m_Bvh.Ray(m_ToLocal.Point(mid), m_ToLocal.Vector(d), expand, ref limit, ref v);
            if (v.hit) best = v.best;
            return v.hit;
        }

        struct OverlapVisitor : ITriangleVisitor
        {
            public MeshCollider owner;
            public D3 a, b;
            public double r;
            public bool found;

            public void Visit(int i, ref double stop)
            {
                if (found) return;
                owner.Triangle(i, out D3 ta, out D3 tb, out D3 tc);
                if (Geo.SegmentTriangle(a, b, ta, tb, tc, out _, out _) < r * r) { found = true; stop = -1; }
            }
        }

        internal override bool Overlap(D3 a, D3 b, double r)
        {
            var v = new OverlapVisitor { owner = this, a = a, b = b, r = r };
            m_Bvh.Overlap(LocalBox(a, b, r), ref v);
            return v.found;
        }

        struct ContactVisitor : ITriangleVisitor
        {
            public MeshCollider owner;
            public D3 a, b;
            public double r;
            public D3 normal;
            public double depth;

            public void Visit(int i, ref double stop)
            {
                owner.Triangle(i, out D3 ta, out D3 tb, out D3 tc);
                double d2 = Geo.SegmentTriangle(a, b, ta, tb, tc, out D3 onSeg, out D3 onTri);
                if (d2 >= r * r) return;
                D3 fn = D3.Cross(tb - ta, tc - ta).Normalized;
                double dist = Math.Sqrt(d2);
                D3 n;
                double push;
                if (dist > 1e-9)
                {
                    n = (onSeg - onTri) / dist;
                    if (D3.Dot(n, fn) < 0) return;     // behind the triangle: no contact from that side
                    push = r - dist;
                }
                else
                {
                    // the segment crosses the triangle: out along its front, the whole segment clear
                    n = fn;
                    push = r - Math.Min(0, Math.Min(D3.Dot(a - ta, fn), D3.Dot(b - ta, fn)));
                }
                if (push > depth) { depth = push; normal = n; }
            }
        }

        internal override bool Contact(D3 a, D3 b, double r, out D3 normal, out double depth)
        {
            var v = new ContactVisitor { owner = this, a = a, b = b, r = r };
            m_Bvh.Overlap(LocalBox(a, b, r), ref v);
            normal = v.normal;
            depth = v.depth;
            return depth > 0;
        }

        internal override D3 ClosestPointInternal(D3 p)
        {
            double best = double.PositiveInfinity;
            D3 at = p;
            for (int i = 0; i < m_Bvh.triangleCount; i++)
            {
                Triangle(i, out D3 a, out D3 b, out D3 c);
                D3 q = Geo.ClosestOnTriangle(p, a, b, c);
                double d2 = (q - p).LengthSq;
                if (d2 < best) { best = d2; at = q; }
            }
            return at;
        }
    }
}
