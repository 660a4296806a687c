// Stand-in for the geometry inside Unity's physics queries (not Unity API): double-precision vectors, affine
// transforms, boxes, and the exact ray, sweep and distance tests the colliders are built from.
using System;

namespace UnityEngine
{
    internal struct D3
    {
        public double x, y, z;

        public D3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public D3(Vector3 v) { x = v.x; y = v.y; z = v.z; }

        public static readonly D3 Zero = new D3(0, 0, 0);
        public static readonly D3 Up = new D3(0, 1, 0);

        public static D3 operator +(D3 a, D3 b) => new D3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static D3 operator -(D3 a, D3 b) => new D3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static D3 operator -(D3 a) => new D3(-a.x, -a.y, -a.z);
        public static D3 operator *(D3 a, double s) => new D3(a.x * s, a.y * s, a.z * s);
        public static D3 operator *(double s, D3 a) => new D3(a.x * s, a.y * s, a.z * s);
        public static D3 operator /(D3 a, double s) => new D3(a.x / s, a.y / s, a.z / s);

        public static double Dot(D3 a, D3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static D3 Cross(D3 a, D3 b) => new D3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static D3 Min(D3 a, D3 b) => new D3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static D3 Max(D3 a, D3 b) => new D3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static D3 Abs(D3 a) => new D3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z));

        public double LengthSq => x * x + y * y + z * z;
        public double Length => Math.Sqrt(x * x + y * y + z * z);
        public double MaxAbs => Math.Max(Math.Abs(x), Math.Max(Math.Abs(y), Math.Abs(z)));

        public D3 Normalized
        {
            get
            {
                double l = Length;
                return l > 1e-300 ? new D3(x / l, y / l, z / l) : Zero;
            }
        }

        public bool IsFinite => double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z);

        public Vector3 ToVector3() => new Vector3((float)x, (float)y, (float)z);

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    internal struct Aabb
    {
        public D3 min, max;

        public Aabb(D3 min, D3 max) { this.min = min; this.max = max; }

        public static Aabb Empty => new Aabb(new D3(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
                                            new D3(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));

        public static Aabb Around(D3 c, D3 half) => new Aabb(c - half, c + half);

        public void Add(D3 p) { min = D3.Min(min, p); max = D3.Max(max, p); }
        public void Add(Aabb b) { min = D3.Min(min, b.min); max = D3.Max(max, b.max); }
        public Aabb Expanded(double r) => new Aabb(min - new D3(r, r, r), max + new D3(r, r, r));
        public Aabb Expanded(D3 e) => new Aabb(min - e, max + e);

        public bool Overlaps(in Aabb b) =>
            min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;

        public D3 Center => (min + max) * 0.5;
        public D3 Half => (max - min) * 0.5;

        // Slab test of the ray o + t d, t in [0, tmax], with invD = 1/d per axis (infinite for a zero component).
        public bool RayOverlaps(D3 o, D3 invD, double tmax, out double tEnter)
        {
            double t0 = 0, t1 = tmax;
            tEnter = 0;
            if (!Slab(o.x, invD.x, min.x, max.x, ref t0, ref t1)) return false;
            if (!Slab(o.y, invD.y, min.y, max.y, ref t0, ref t1)) return false;
            if (!Slab(o.z, invD.z, min.z, max.z, ref t0, ref t1)) return false;
            tEnter = t0;
            return true;
        }

        static bool Slab(double o, double inv, double lo, double hi, ref double t0, ref double t1)
        {
            if (double.IsInfinity(inv))
                return o >= lo && o <= hi;
            double a = (lo - o) * inv, b = (hi - o) * inv;
            if (a > b) { double s = a; a = b; b = s; }
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            return t0 <= t1;
        }

        public static D3 Inverse(D3 d) => new D3(d.x != 0 ? 1.0 / d.x : double.PositiveInfinity,
                                                d.y != 0 ? 1.0 / d.y : double.PositiveInfinity,
                                                d.z != 0 ? 1.0 / d.z : double.PositiveInfinity);

        public Bounds ToBounds() => new Bounds(Center.ToVector3(), (max - min).ToVector3());
    }

    // x' = c0 * x + c1 * y + c2 * z + t
    internal struct Affine
    {
        public D3 c0, c1, c2, t;

        public static Affine Identity => new Affine { c0 = new D3(1, 0, 0), c1 = new D3(0, 1, 0), c2 = new D3(0, 0, 1), t = D3.Zero };

        public D3 Point(D3 p) => c0 * p.x + c1 * p.y + c2 * p.z + t;
        public D3 Vector(D3 v) => c0 * v.x + c1 * v.y + c2 * v.z;

        public double Determinant => D3.Dot(c0, D3.Cross(c1, c2));

        // Unity's Quaternion * Vector3 as a matrix (the same formula, so an unnormalised rotation acts alike).
        public static Affine TRS(D3 p, double qx, double qy, double qz, double qw, D3 s)
        {
            double x2 = qx * 2, y2 = qy * 2, z2 = qz * 2;
            double xx = qx * x2, yy = qy * y2, zz = qz * z2, xy = qx * y2, xz = qx * z2, yz = qy * z2;
            double wx = qw * x2, wy = qw * y2, wz = qw * z2;
            var m = new Affine
            {
                c0 = new D3(1 - (yy + zz), xy + wz, xz - wy) * s.x,
                c1 = new D3(xy - wz, 1 - (xx + zz), yz + wx) * s.y,
                c2 = new D3(xz + wy, yz - wx, 1 - (xx + yy)) * s.z,
                t = p,
            };
            return m;
        }

        // this * b (b applied first)
        public Affine Then(Affine parent)
        {
            return new Affine { c0 = parent.Vector(c0), c1 = parent.Vector(c1), c2 = parent.Vector(c2), t = parent.Point(t) };
        }

        public bool TryInverse(out Affine inv)
        {
            double det = Determinant;
            inv = default;
            double scale = Math.Max(c0.LengthSq, Math.Max(c1.LengthSq, c2.LengthSq));
            if (!(Math.Abs(det) > 1e-18 * scale * Math.Sqrt(scale)) || !double.IsFinite(det)) return false;
            // Rows of the inverse are the cross products of the columns over the determinant.
            D3 r0 = D3.Cross(c1, c2) / det, r1 = D3.Cross(c2, c0) / det, r2 = D3.Cross(c0, c1) / det;
            inv.c0 = new D3(r0.x, r1.x, r2.x);
            inv.c1 = new D3(r0.y, r1.y, r2.y);
            inv.c2 = new D3(r0.z, r1.z, r2.z);
            inv.t = -inv.Vector(t);
            return true;
        }

        // Half extents of the world box around this transform applied to a box of local half extents h.
        public D3 AbsVector(D3 h) => D3.Abs(c0) * h.x + D3.Abs(c1) * h.y + D3.Abs(c2) * h.z;

        // Length of each row: how far a unit world distance can reach along each local axis (for the inverse).
        public D3 RowLengths => new D3(Math.Sqrt(c0.x * c0.x + c1.x * c1.x + c2.x * c2.x),
                                       Math.Sqrt(c0.y * c0.y + c1.y * c1.y + c2.y * c2.y),
                                       Math.Sqrt(c0.z * c0.z + c1.z * c1.z + c2.z * c2.z));
    }

    // The result of a sweep or ray test against one collider: distance along the unit direction, contact normal
    // (pointing from the collider toward the mover), contact point on the collider, and the surface normal of the
    // feature touched (the face normal for a triangle face; for an edge or vertex the best face beside it).
    internal struct SweepHit
    {
        public double t;
        public D3 normal;
        public D3 point;
        public D3 surfaceNormal;
        public bool onFace;
        public bool startOverlap;
    }

    internal static class Geo
    {
        public const double Eps = 1e-12;

        // ---- closest points ----------------------------------------------------------------------------------

        public static D3 ClosestOnSegment(D3 p, D3 a, D3 b, out double s)
        {
            D3 ab = b - a;
            double l2 = ab.LengthSq;
            s = l2 > Eps * Eps ? Math.Clamp(D3.Dot(p - a, ab) / l2, 0, 1) : 0;
            return a + ab * s;
        }

        // Ericson, Real-Time Collision Detection 5.1.9: closest points of segments p1q1 and p2q2.
        public static double SegmentSegment(D3 p1, D3 q1, D3 p2, D3 q2, out D3 c1, out D3 c2)
        {
            D3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            double a = d1.LengthSq, e = d2.LengthSq, f = D3.Dot(d2, r);
            double s, t;
            const double tiny = 1e-24;
            if (a <= tiny && e <= tiny) { c1 = p1; c2 = p2; return (c1 - c2).LengthSq; }
            if (a <= tiny) { s = 0; t = Math.Clamp(f / e, 0, 1); }
            else
            {
                double c = D3.Dot(d1, r);
                if (e <= tiny) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                else
                {
                    double b = D3.Dot(d1, d2);
                    double denom = a * e - b * b;
                    s = denom > 1e-18 * a * e ? Math.Clamp((b * f - c * e) / denom, 0, 1) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                    else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return (c1 - c2).LengthSq;
        }

        // Ericson 5.1.5: closest point of triangle abc to p.
        public static D3 ClosestOnTriangle(D3 p, D3 a, D3 b, D3 c)
        {
            D3 ab = b - a, ac = c - a, ap = p - a;
            double d1 = D3.Dot(ab, ap), d2 = D3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            D3 bp = p - b;
            double d3 = D3.Dot(ab, bp), d4 = D3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            D3 cp = p - c;
            double d5 = D3.Dot(ab, cp), d6 = D3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double denom = 1.0 / (va + vb + vc);
            double v = vb * denom, w = vc * denom;
            return a + ab * v + ac * w;
        }

        // Where segment pq crosses triangle abc, if it does.
        public static bool SegmentCrossesTriangle(D3 p, D3 q, D3 a, D3 b, D3 c, out D3 at)
        {
            at = default;
            D3 dir = q - p;
            D3 e1 = b - a, e2 = c - a;
            D3 h = D3.Cross(dir, e2);
            double det = D3.Dot(e1, h);
            double scale = e1.Length * e2.Length * dir.Length;
            if (Math.Abs(det) <= 1e-14 * scale) return false;
            double inv = 1.0 / det;
            D3 s = p - a;
            double u = D3.Dot(s, h) * inv;
            if (u < 0 || u > 1) return false;
            D3 qv = D3.Cross(s, e1);
            double v = D3.Dot(dir, qv) * inv;
            if (v < 0 || u + v > 1) return false;
            double t = D3.Dot(e2, qv) * inv;
            if (t < 0 || t > 1) return false;
            at = p + dir * t;
            return true;
        }

        // Squared distance between segment pq and triangle abc, with the closest points.
        public static double SegmentTriangle(D3 p, D3 q, D3 a, D3 b, D3 c, out D3 onSeg, out D3 onTri)
        {
            if (SegmentCrossesTriangle(p, q, a, b, c, out D3 x)) { onSeg = x; onTri = x; return 0; }
            onTri = ClosestOnTriangle(p, a, b, c);
            onSeg = p;
            double best = (p - onTri).LengthSq;
            if ((q - p).LengthSq > 0)
            {
                D3 tq = ClosestOnTriangle(q, a, b, c);
                double dq = (q - tq).LengthSq;
                if (dq < best) { best = dq; onSeg = q; onTri = tq; }
                D3 s1, s2;
                double d = SegmentSegment(p, q, a, b, out s1, out s2);
                if (d < best) { best = d; onSeg = s1; onTri = s2; }
                d = SegmentSegment(p, q, b, c, out s1, out s2);
                if (d < best) { best = d; onSeg = s1; onTri = s2; }
                d = SegmentSegment(p, q, c, a, out s1, out s2);
                if (d < best) { best = d; onSeg = s1; onTri = s2; }
            }
            return best;
        }

        // ---- ray tests (unit direction d, hits with t in [0, tmax]; a ray starting inside reports nothing) ----

        // Entry into the sphere of radius r at c.
        public static bool RaySphere(D3 o, D3 d, D3 c, double r, double tmax, out double t, out D3 n)
        {
            t = 0; n = default;
            if (r <= 0) return false;
            D3 m = o - c;
            double b = D3.Dot(m, d);
            double cc = m.LengthSq - r * r;
            if (cc <= 0) return false;     // inside or touching: not an entry
            if (b > 0) return false;       // outside and moving away
            double disc = b * b - cc;
            if (disc < 0) return false;
            t = -b - Math.Sqrt(disc);
            if (t < 0) t = 0;
            if (t > tmax) return false;
            n = (o + d * t - c) / r;
            return true;
        }

        // Entry into the capsule of radius r around segment ab.
        public static bool RayCapsule(D3 o, D3 d, D3 a, D3 b, double r, double tmax, out double t, out D3 n)
        {
            t = 0; n = default;
            if (r <= 0) return false;
            D3 ab = b - a;
            double l2 = ab.LengthSq;
            if (l2 <= 1e-24) return RaySphere(o, d, a, r, tmax, out t, out n);
            // starting inside: not an entry
            ClosestOnSegment(o, a, b, out double s0);
            if ((o - (a + ab * s0)).LengthSq <= r * r) return false;
            double len = Math.Sqrt(l2);
            D3 axis = ab / len;
            // the infinite cylinder, in the plane across the axis
            D3 m = o - a;
            double md = D3.Dot(m, axis), dd = D3.Dot(d, axis);
            D3 mp = m - axis * md, dp = d - axis * dd;
            double A = dp.LengthSq, B = D3.Dot(mp, dp), C = mp.LengthSq - r * r;
            bool found = false;
            double best = double.PositiveInfinity;
            D3 bestN = default;
            if (A > 1e-24)
            {
                double disc = B * B - A * C;
                if (disc >= 0 && C > 0 && B < 0)
                {
                    double tc = (-B - Math.Sqrt(disc)) / A;
                    if (tc < 0) tc = 0;
                    double along = md + dd * tc;
                    if (along >= 0 && along <= len && tc <= tmax)
                    {
                        best = tc;
                        D3 hp = o + d * tc;
                        n = (hp - (a + axis * along)) / r;
                        bestN = n;
                        found = true;
                    }
                }
            }
            if (RaySphere(o, d, a, r, Math.Min(tmax, best), out double ta, out D3 na) && ta < best)
            {
                best = ta; bestN = na; found = true;
            }
            if (RaySphere(o, d, b, r, Math.Min(tmax, best), out double tb, out D3 nb) && tb < best)
            {
                best = tb; bestN = nb; found = true;
            }
            if (!found) return false;
            t = best; n = bestN;
            return true;
        }

        // Ray against the front of triangle abc (front: the side Cross(b-a, c-a) points to); both sides when
        // twoSided. n is the face normal on the side hit.
        public static bool RayTriangle(D3 o, D3 d, D3 a, D3 b, D3 c, double tmax, bool twoSided, out double t, out D3 n)
        {
            t = 0; n = default;
            D3 e1 = b - a, e2 = c - a;
            D3 fn = D3.Cross(e1, e2);
            double fl = fn.Length;
            if (fl <= 1e-30) return false;
            fn = fn / fl;
            double dn = D3.Dot(d, fn);
            if (dn >= 0 && !twoSided) return false;
            if (Math.Abs(dn) < 1e-15) return false;
            D3 h = D3.Cross(d, e2);
            double det = D3.Dot(e1, h);
            double inv = 1.0 / det;
            D3 s = o - a;
            double u = D3.Dot(s, h) * inv;
            if (u < -1e-12 || u > 1 + 1e-12) return false;
            D3 q = D3.Cross(s, e1);
            double v = D3.Dot(d, q) * inv;
            if (v < -1e-12 || u + v > 1 + 1e-12) return false;
            t = D3.Dot(e2, q) * inv;
            if (t < 0 || t > tmax) return false;
            n = dn < 0 ? fn : -fn;
            return true;
        }

        // Ray against the parallelogram p0 + u e1 + v e2 (u, v in [0,1]) offset by r along its normal on the side
        // the ray comes from. The normal returned is the offset direction.
        public static bool RayRoundedParallelogramFace(D3 o, D3 d, D3 p0, D3 e1, D3 e2, double r, double tmax, out double t, out D3 n)
        {
            t = 0; n = default;
            D3 fn = D3.Cross(e1, e2);
            double fl = fn.Length;
            if (fl <= 1e-12 * Math.Max(e1.LengthSq, e2.LengthSq)) return false;
            fn = fn / fl;
            double dn = D3.Dot(d, fn);
            if (Math.Abs(dn) < 1e-15) return false;
            D3 side = dn < 0 ? fn : -fn;
            D3 b0 = p0 + side * r;
            // plane entry
            double dist = D3.Dot(o - b0, side);
            if (dist < 0) return false;          // already past the offset plane on this side
            double tp = dist / -D3.Dot(d, side);
            if (tp < 0 || tp > tmax) return false;
            D3 hp = o + d * tp - b0;
            // solve hp = u e1 + v e2
            double e11 = D3.Dot(e1, e1), e12 = D3.Dot(e1, e2), e22 = D3.Dot(e2, e2);
            double h1 = D3.Dot(hp, e1), h2 = D3.Dot(hp, e2);
            double den = e11 * e22 - e12 * e12;
            if (Math.Abs(den) < 1e-30) return false;
            double u = (h1 * e22 - h2 * e12) / den, v = (h2 * e11 - h1 * e12) / den;
            if (u < -1e-12 || u > 1 + 1e-12 || v < -1e-12 || v > 1 + 1e-12) return false;
            t = tp; n = side;
            return true;
        }

        // Same for the triangle a, b, c.
        public static bool RayRoundedTriangleFace(D3 o, D3 d, D3 a, D3 b, D3 c, double r, double tmax, out double t, out D3 n)
        {
            t = 0; n = default;
            D3 fn = D3.Cross(b - a, c - a);
            double fl = fn.Length;
            if (fl <= 1e-30) return false;
            fn = fn / fl;
            double dn = D3.Dot(d, fn);
            if (Math.Abs(dn) < 1e-15) return false;
            D3 side = dn < 0 ? fn : -fn;
            D3 off = side * r;
            D3 a2 = a + off, b2 = b + off, c2 = c + off;
            if (D3.Dot(o - a2, side) < 0) return false;
            return RayTriangle(o, d, a2, b2, c2, tmax, true, out t, out n);
        }

        // ---- sweeps of a capsule (segment a0 b0, radius r; a sphere when a0 == b0) along unit d -----------------

        // Against triangle tri (ta, tb, tc). With cull, a triangle whose front faces away from the motion is not
        // hit. The caller checks for a start inside first: the mover must start clear of the triangle.
        public static bool SweepCapsuleTriangle(D3 a0, D3 b0, double r, D3 d, double tmax, D3 ta, D3 tb, D3 tc, bool cull,
                                                 ref SweepHit best)
        {
            D3 fnRaw = D3.Cross(tb - ta, tc - ta);
            double fl = fnRaw.Length;
            if (fl <= 1e-30) return false;
            D3 fn = fnRaw / fl;
            if (cull && D3.Dot(d, fn) > 0) return false;
            bool sphere = (b0 - a0).LengthSq <= 1e-24;
            double limit = Math.Min(tmax, best.t);
            bool hit = false;
            double t; D3 n;
            if (r <= 0 && sphere)
            {
                if (RayTriangle(a0, d, ta, tb, tc, limit, !cull, out t, out n)) return Take(ref best, t, n, a0 + d * t, fn, true);
                return false;
            }
            // faces: the triangle offset from each end of the segment
            if (RayRoundedTriangleFace(a0, d, ta, tb, tc, r, limit, out t, out n) && (!cull || D3.Dot(n, fn) > 0))
            {
                hit |= Take(ref best, t, n, a0 + d * t - n * r, fn, true); limit = Math.Min(tmax, best.t);
            }
            if (!sphere && RayRoundedTriangleFace(b0, d, ta, tb, tc, r, limit, out t, out n) && (!cull || D3.Dot(n, fn) > 0))
            {
                hit |= Take(ref best, t, n, b0 + d * t - n * r, fn, true); limit = Math.Min(tmax, best.t);
            }
            // edges against each end of the segment (the capsule ends are the vertex spheres)
            hit |= EdgeCapsule(a0, d, ta, tb, r, fn, ref best, ref limit, tmax);
            hit |= EdgeCapsule(a0, d, tb, tc, r, fn, ref best, ref limit, tmax);
            hit |= EdgeCapsule(a0, d, tc, ta, r, fn, ref best, ref limit, tmax);
            if (!sphere)
            {
                hit |= EdgeCapsule(b0, d, ta, tb, r, fn, ref best, ref limit, tmax);
                hit |= EdgeCapsule(b0, d, tb, tc, r, fn, ref best, ref limit, tmax);
                hit |= EdgeCapsule(b0, d, tc, ta, r, fn, ref best, ref limit, tmax);
                // each vertex against the segment: ray from the origin of the motion against the capsule around
                // (v - a0, v - b0)
                hit |= VertexSegment(a0, b0, d, ta, r, fn, ref best, ref limit, tmax);
                hit |= VertexSegment(a0, b0, d, tb, r, fn, ref best, ref limit, tmax);
                hit |= VertexSegment(a0, b0, d, tc, r, fn, ref best, ref limit, tmax);
                // each edge against the segment's inside: the parallelogram (edge - segment) offset by r
                hit |= EdgeSegment(a0, b0, d, ta, tb, r, fn, ref best, ref limit, tmax);
                hit |= EdgeSegment(a0, b0, d, tb, tc, r, fn, ref best, ref limit, tmax);
                hit |= EdgeSegment(a0, b0, d, tc, ta, r, fn, ref best, ref limit, tmax);
            }
            return hit;
        }

        static bool EdgeCapsule(D3 o, D3 d, D3 p, D3 q, double r, D3 fn, ref SweepHit best, ref double limit, double tmax)
        {
            if (!RayCapsule(o, d, p, q, r, limit, out double t, out D3 n)) return false;
            D3 hp = o + d * t - n * r;
            if (!Take(ref best, t, n, hp, fn, false)) return false;
            limit = Math.Min(tmax, best.t);
            return true;
        }

        static bool VertexSegment(D3 a0, D3 b0, D3 d, D3 v, double r, D3 fn, ref SweepHit best, ref double limit, double tmax)
        {
            if (!RayCapsule(D3.Zero, d, v - a0, v - b0, r, limit, out double t, out D3 n)) return false;
            if (!Take(ref best, t, n, v, fn, false)) return false;
            limit = Math.Min(tmax, best.t);
            return true;
        }

        static bool EdgeSegment(D3 a0, D3 b0, D3 d, D3 p, D3 q, double r, D3 fn, ref SweepHit best, ref double limit, double tmax)
        {
            // x-space: {e - s} = (p - a0) + u (q - p) + v (a0 - b0)
            if (!RayRoundedParallelogramFace(D3.Zero, d, p - a0, q - p, a0 - b0, r, limit, out double t, out D3 n)) return false;
            // contact point on the edge: closest points of the moved segment and the edge
            SegmentSegment(a0 + d * t, b0 + d * t, p, q, out _, out D3 onEdge);
            if (!Take(ref best, t, n, onEdge, fn, false)) return false;
            limit = Math.Min(tmax, best.t);
            return true;
        }

        // Keeps the nearer hit; on a tie a face beats an edge, then the surface most against the motion.
        public static bool Take(ref SweepHit best, double t, D3 n, D3 point, D3 surface, bool onFace)
        {
            const double tie = 1e-9;
            if (t < best.t - tie || (t <= best.t + tie && Better(onFace, surface, n, best)))
            {
                best.t = t;
                best.normal = n;
                best.point = point;
                best.surfaceNormal = surface;
                best.onFace = onFace;
                best.startOverlap = false;
                return true;
            }
            return false;
        }

        static bool Better(bool onFace, D3 surface, D3 n, in SweepHit best)
        {
            if (onFace != best.onFace) return onFace;
            return surface.y > best.surfaceNormal.y + 1e-9;
        }

        // Against the capsule of radius cr around segment (ca, cb) (a sphere when ca == cb).
        public static bool SweepCapsuleCapsule(D3 a0, D3 b0, double r, D3 d, double tmax, D3 ca, D3 cb, double cr, ref SweepHit best)
        {
            double R = r + cr;
            double limit = Math.Min(tmax, best.t);
            bool hit = false;
            bool moverPoint = (b0 - a0).LengthSq <= 1e-24, shapePoint = (cb - ca).LengthSq <= 1e-24;
            // x-space region: (shape segment - mover segment) rounded by R
            D3 p0 = ca - a0, p1 = cb - a0, p2 = ca - b0, p3 = cb - b0;
            hit |= CapsuleEdge(d, p0, p1, R, ref best, ref limit, tmax, a0, b0, ca, cb, r);
            if (!moverPoint)
            {
                hit |= CapsuleEdge(d, p2, p3, R, ref best, ref limit, tmax, a0, b0, ca, cb, r);
                hit |= CapsuleEdge(d, p0, p2, R, ref best, ref limit, tmax, a0, b0, ca, cb, r);
                if (!shapePoint) hit |= CapsuleEdge(d, p1, p3, R, ref best, ref limit, tmax, a0, b0, ca, cb, r);
                if (!shapePoint && RayRoundedParallelogramFace(D3.Zero, d, p0, cb - ca, a0 - b0, R, limit, out double t, out D3 n))
                {
                    SegmentSegment(a0 + d * t, b0 + d * t, ca, cb, out _, out D3 on);
                    if (Take(ref best, t, n, on + n * cr, n, true)) { hit = true; limit = Math.Min(tmax, best.t); }
                }
            }
            return hit;
        }

        static bool CapsuleEdge(D3 d, D3 p, D3 q, double R, ref SweepHit best, ref double limit, double tmax,
                                D3 a0, D3 b0, D3 ca, D3 cb, double r)
        {
            if (!RayCapsule(D3.Zero, d, p, q, R, limit, out double t, out D3 n)) return false;
            SegmentSegment(a0 + d * t, b0 + d * t, ca, cb, out D3 onMover, out D3 onShape);
            D3 point = onMover - n * r;
            if (!Take(ref best, t, n, point, n, true)) return false;
            limit = Math.Min(tmax, best.t);
            return true;
        }
    }
}
