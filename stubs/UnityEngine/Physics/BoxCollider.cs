// Stand-in for Unity's BoxCollider, written from the game's callers: center and size in the object's space (a unit
// cube by default, as CreatePrimitive(Cube) has it). Under any transform, skew from non-uniform parent scale
// included, the box is the exact image of the local box: twelve outward triangles and a solid inside.
namespace UnityEngine
{
    /// <summary>
    /// Rebuilds the box from the current transform. It keeps eight world corners and twelve
    /// triangles wound outward, with the winding swapped when the transform mirrors. It also keeps
    /// six face normals and an inverse map to the unit cube. The triangles answer raycasts, sweeps
    /// and distances, and the inverse map decides whether a segment lies inside the solid.
    /// </summary>
    public class BoxCollider : Collider
    {
        Vector3 m_Center = new Vector3(0f, 0f, 0f);
        Vector3 m_Size = new Vector3(1f, 1f, 1f);

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; m_ShapeVersion++; }
        }

        public Vector3 size
        {
            get { return m_Size; }
            set { m_Size = value; m_ShapeVersion++; }
        }

        // corner i: bit 0 = +x, bit 1 = +y, bit 2 = +z; two triangles a face, Cross(b-a, c-a) outward
        static readonly int[] s_Triangles =
        {
            1, 3, 7, 1, 7, 5,   // +x
            0, 4, 6, 0, 6, 2,   // -x
            2, 6, 7, 2, 7, 3,   // +y
            0, 1, 5, 0, 5, 4,   // -y
            4, 5, 7, 4, 7, 6,   // +z
            0, 2, 3, 0, 3, 1,   // -z
        };

        [System.NonSerialized] readonly D3[] m_Corners = new D3[8];
        [System.NonSerialized] readonly int[] m_Tri = new int[36];
        [System.NonSerialized] readonly D3[] m_FaceNormal = new D3[6];
        [System.NonSerialized] Affine m_ToLocal;       // world to the unit cube [-0.5, 0.5]^3
        [System.NonSerialized] bool m_Solid;

        internal override bool RebuildShape()
        {
            D3 s = new D3(m_Size);
            Affine box = new Affine
            {
                c0 = m_World.c0 * s.x,
                c1 = m_World.c1 * s.y,
                c2 = m_World.c2 * s.z,
                t = m_World.Point(new D3(m_Center)),
            };
            var bounds = Aabb.Empty;
            for (int i = 0; i < 8; i++)
            {
                D3 local = new D3((i & 1) != 0 ? 0.5 : -0.5, (i & 2) != 0 ? 0.5 : -0.5, (i & 4) != 0 ? 0.5 : -0.5);
                m_Corners[i] = box.Point(local);
                bounds.Add(m_Corners[i]);
            }
            m_WorldBounds = bounds;
            // a mirrored image turns the winding inside out
            bool flip = box.Determinant < 0;
            for (int i = 0; i < 36; i += 3)
            {
                m_Tri[i] = s_Triangles[i];
                m_Tri[i + 1] = flip ? s_Triangles[i + 2] : s_Triangles[i + 1];
                m_Tri[i + 2] = flip ? s_Triangles[i + 1] : s_Triangles[i + 2];
            }
            for (int f = 0; f < 6; f++)
            {
                int k = f * 6;
                m_FaceNormal[f] = D3.Cross(m_Corners[m_Tri[k + 1]] - m_Corners[m_Tri[k]], m_Corners[m_Tri[k + 2]] - m_Corners[m_Tri[k]]).Normalized;
            }
            m_Solid = box.TryInverse(out m_ToLocal);
            return bounds.min.IsFinite && bounds.max.IsFinite;
        }

        // Whether segment a b passes through the solid box.
        bool SegmentInside(D3 a, D3 b)
        {
            if (!m_Solid) return false;
            D3 la = m_ToLocal.Point(a), lb = m_ToLocal.Point(b);
            D3 dir = lb - la;
            double t0 = 0, t1 = 1;
            return Clip(la.x, dir.x, ref t0, ref t1) && Clip(la.y, dir.y, ref t0, ref t1) && Clip(la.z, dir.z, ref t0, ref t1);
        }

        static bool Clip(double o, double d, ref double t0, ref double t1)
        {
            if (System.Math.Abs(d) < 1e-300) return o >= -0.5 && o <= 0.5;
            double a = (-0.5 - o) / d, b = (0.5 - o) / d;
            if (a > b) { double s = a; a = b; b = s; }
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            return t0 <= t1;
        }

        double TriangleDistance(D3 a, D3 b, out D3 onSeg, out D3 onTri)
        {
            double best = double.PositiveInfinity;
            onSeg = a; onTri = a;
            for (int i = 0; i < 36; i += 3)
            {
                double d2 = Geo.SegmentTriangle(a, b, m_Corners[m_Tri[i]], m_Corners[m_Tri[i + 1]], m_Corners[m_Tri[i + 2]], out D3 s, out D3 t);
                if (d2 < best) { best = d2; onSeg = s; onTri = t; }
            }
            return best;
        }

        internal override bool Raycast(D3 o, D3 d, double tmax, ref SweepHit best)
        {
            bool hit = false;
            for (int i = 0; i < 36; i += 3)
            {
                D3 ta = m_Corners[m_Tri[i]], tb = m_Corners[m_Tri[i + 1]], tc = m_Corners[m_Tri[i + 2]];
                if (Geo.RayTriangle(o, d, ta, tb, tc, System.Math.Min(tmax, best.t), false, out double t, out D3 n))
                    hit |= Geo.Take(ref best, t, n, o + d * t, n, true);
            }
            return hit;
        }

        internal override bool Sweep(D3 a, D3 b, double r, D3 d, double tmax, bool slide, ref SweepHit best)
        {
            if (slide && Contact(a, b, r, out D3 n, out _))
            {
                if (D3.Dot(d, n) >= -1e-9) return false;
                if (Geo.Take(ref best, 0, n, ClosestPointInternal((a + b) * 0.5), n, true))
                {
                    best.startOverlap = true;
                    return true;
                }
                return false;
            }
            bool hit = false;
            for (int i = 0; i < 36; i += 3)
                hit |= Geo.SweepCapsuleTriangle(a, b, r, d, tmax, m_Corners[m_Tri[i]], m_Corners[m_Tri[i + 1]], m_Corners[m_Tri[i + 2]], true, ref best);
            return hit;
        }

        internal override bool Overlap(D3 a, D3 b, double r)
        {
            if (SegmentInside(a, b)) return true;
            return TriangleDistance(a, b, out _, out _) < r * r;
        }

        internal override bool Contact(D3 a, D3 b, double r, out D3 normal, out double depth)
        {
            normal = default; depth = 0;
            if (SegmentInside(a, b))
            {
                // out through the face that needs the least push
                double least = double.PositiveInfinity;
                for (int f = 0; f < 6; f++)
                {
                    D3 n = m_FaceNormal[f];
                    D3 p = m_Corners[m_Tri[f * 6]];
                    double push = r - System.Math.Min(D3.Dot(a - p, n), D3.Dot(b - p, n));
                    if (push < least) { least = push; normal = n; }
                }
                depth = least;
                return normal.LengthSq > 0;
            }
            double d2 = TriangleDistance(a, b, out D3 onSeg, out D3 onTri);
            if (d2 >= r * r) return false;
            double dist = System.Math.Sqrt(d2);
            normal = dist > 1e-9 ? (onSeg - onTri) / dist : (onTri - m_WorldBounds.Center).Normalized;
            depth = r - dist;
            return true;
        }

        internal override D3 ClosestPointInternal(D3 p)
        {
            if (SegmentInside(p, p)) return p;
            TriangleDistance(p, p, out _, out D3 onTri);
            return onTri;
        }
    }
}
