// Stand-in for Unity's CharacterController, written from the game's callers: an upright capsule (center, height,
// radius) that Move sweeps through the colliders and slides along them, keeping skinWidth off surfaces. Move goes in
// three passes as Unity's does: up (the upward motion plus stepOffset when there is sideways motion), sideways
// (collide and slide; a surface steeper than slopeLimit is slid along horizontally only), then down (the downward
// motion plus the step lift; a steep landing slides). A step that lands on a steep surface is redone without the
// step. Overlaps left by teleports or moving colliders are pushed out first. Move returns and keeps the
// CollisionFlags (Above, Sides, Below); isGrounded is Below; velocity is the last move over Time.deltaTime.
// The controller is itself a capsule collider for other queries while enabled.
using System;

namespace UnityEngine
{
    public class CharacterController : Collider
    {
        Vector3 m_Center = new Vector3(0f, 0f, 0f);
        float m_Height = 2f;
        float m_Radius = 0.5f;
        float m_SlopeLimit = 45f;
        float m_StepOffset = 0.3f;
        float m_SkinWidth = 0.08f;
        float m_MinMoveDistance = 0.001f;

        [NonSerialized] CollisionFlags m_CollisionFlags;
        [NonSerialized] Vector3 m_Velocity;
        [NonSerialized] D3 m_A, m_B;
        [NonSerialized] double m_R;

        const double Backoff = 1e-4;
        const int SideIterations = 5;
        const int DownIterations = 4;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; m_ShapeVersion++; }
        }

        public float height
        {
            get { return m_Height; }
            set { m_Height = value; m_ShapeVersion++; }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; m_ShapeVersion++; }
        }

        public float slopeLimit
        {
            get { return m_SlopeLimit; }
            set { m_SlopeLimit = Mathf.Clamp(value, 0f, 180f); }
        }

        public float stepOffset
        {
            get { return m_StepOffset; }
            set { m_StepOffset = Mathf.Max(0f, value); }
        }

        public float skinWidth
        {
            get { return m_SkinWidth; }
            set { m_SkinWidth = Mathf.Max(0f, value); }
        }

        public float minMoveDistance
        {
            get { return m_MinMoveDistance; }
            set { m_MinMoveDistance = Mathf.Max(0f, value); }
        }

        public CollisionFlags collisionFlags => m_CollisionFlags;

        public bool isGrounded => (m_CollisionFlags & CollisionFlags.Below) != 0;

        public Vector3 velocity => m_Velocity;

        internal override bool RebuildShape()
        {
            // always upright; the height takes the scale along y, the radius the larger of x and z
            D3 c = m_World.Point(new D3(m_Center));
            bool ok = BuildCapsule(c, D3.Up * m_World.c1.Length, m_Height, m_Radius, MaxScale(m_World.c0, m_World.c2), out m_A, out m_B, out m_R);
            m_WorldBounds = RoundBounds(m_A, m_B, m_R);
            return ok;
        }

        internal override bool Raycast(D3 o, D3 d, double tmax, ref SweepHit best) => RoundRaycast(o, d, tmax, m_A, m_B, m_R, ref best);

        internal override bool Sweep(D3 a, D3 b, double r, D3 d, double tmax, bool slide, ref SweepHit best) =>
            RoundSweep(a, b, r, d, tmax, slide, m_A, m_B, m_R, ref best);

        internal override bool Overlap(D3 a, D3 b, double r) => RoundContact(a, b, r, m_A, m_B, m_R, out _, out _);

        internal override bool Contact(D3 a, D3 b, double r, out D3 normal, out double depth) =>
            RoundContact(a, b, r, m_A, m_B, m_R, out normal, out depth);

        internal override D3 ClosestPointInternal(D3 p) => RoundClosest(p, m_A, m_B, m_R);

        // ---- Move ---------------------------------------------------------------------------------------------

        // The capsule during a move: its centre moves; half is the half length of its segment, along y.
        [NonSerialized] double m_Half, m_MoveRadius, m_Skin, m_MinMove, m_CosLimit;

        public CollisionFlags Move(Vector3 motion)
        {
            GameObject go = gameObject;
            if (!enabled || (object)go == null || !go.activeInHierarchy || m_Destroyed) return CollisionFlags.None;
            Transform tr = transform;
            if (!Refresh()) return CollisionFlags.None;

            D3 start = (m_A + m_B) * 0.5;
            m_Half = (m_B - m_A).Length * 0.5;
            m_MoveRadius = m_R;
            m_Skin = m_SkinWidth;
            m_MinMove = Math.Max(1e-6, m_MinMoveDistance);
            m_CosLimit = Math.Cos(m_SlopeLimit * Math.PI / 180.0);

            D3 m = new D3(motion);
            if (!m.IsFinite) m = D3.Zero;

            D3 pos = start;
            Depenetrate(ref pos);
            D3 before = pos;
            CollisionFlags flags = Passes(ref pos, m, true, out bool steepStep);
            if (steepStep)
            {
                // the step landed on a surface too steep to stand on: the move again, without stepping
                pos = before;
                flags = Passes(ref pos, m, false, out _);
            }

            D3 delta = pos - start;
            if (delta.LengthSq > 0) tr.position = tr.position + delta.ToVector3();
            float dt = Time.deltaTime;
            m_Velocity = dt > 0f ? (delta / dt).ToVector3() : Vector3.zero;
            m_CollisionFlags = flags;
            return flags;
        }

        CollisionFlags Passes(ref D3 pos, D3 m, bool allowStep, out bool steepStep)
        {
            steepStep = false;
            CollisionFlags flags = CollisionFlags.None;
            double v = m.y;
            D3 side = new D3(m.x, 0, m.z);
            double sideLength = side.Length;
            double startY = pos.y;

            // up: the rise, then the step lift
            double step = allowStep && m_StepOffset > 0f && sideLength >= m_MinMove ? m_StepOffset : 0;
            double rise = Math.Max(0, v);
            double up = rise + step;
            double upDone = 0;
            if (up >= m_MinMove)
            {
                upDone = Straight(ref pos, D3.Up, up, out bool blocked);
                if (blocked && rise > 0 && upDone < rise) flags |= CollisionFlags.Above;
            }
            double lift = upDone - Math.Min(upDone, rise);

            // sideways
            if (sideLength >= m_MinMove) flags |= Side(ref pos, side);

            // down: the fall, and the step lift undone
            double down = lift + Math.Max(0, -v);
            if (down >= m_MinMove)
            {
                flags |= Down(ref pos, down, out bool steep, out D3 contact);
                // A step must land on walkable ground no higher than stepOffset above the feet it started from.
                double feet = startY - m_Half - m_MoveRadius;
                if (lift > 0 && pos.y > startY + 1e-4 && (steep || contact.y > feet + m_StepOffset + 1e-3)) steepStep = true;
            }
            return flags;
        }

        bool Cast(D3 pos, D3 d, double distance, out SweepHit hit)
        {
            D3 a = pos - D3.Up * m_Half, b = pos + D3.Up * m_Half;
            return PhysicsWorld.ControllerSweep(this, a, b, m_MoveRadius + m_Skin, d, distance, out hit, out _);
        }

        static void Advance(ref D3 pos, D3 d, in SweepHit hit)
        {
            double go = Math.Max(0, hit.t - Backoff);
            pos = pos + d * go;
        }

        double Straight(ref D3 pos, D3 d, double distance, out bool blocked)
        {
            blocked = Cast(pos, d, distance, out SweepHit hit) && hit.t <= distance;
            if (!blocked)
            {
                pos = pos + d * distance;
                return distance;
            }
            double go = Math.Max(0, hit.t - Backoff);
            pos = pos + d * go;
            return go;
        }

        // A face no steeper than slopeLimit; the down pass also stands on the edges and corners of walkable faces.
        bool Walkable(in SweepHit hit, bool edges)
        {
            return (hit.onFace || edges) && hit.surfaceNormal.y >= m_CosLimit - 1e-6;
        }

        CollisionFlags Side(ref D3 pos, D3 motion)
        {
            CollisionFlags flags = CollisionFlags.None;
            D3 remaining = motion;
            D3 wanted = motion;
            D3 plane0 = default;
            int planes = 0;
            for (int iteration = 0; iteration < SideIterations; iteration++)
            {
                double length = remaining.Length;
                if (length < m_MinMove) break;
                D3 d = remaining / length;
                if (!Cast(pos, d, length, out SweepHit hit) || hit.t > length)
                {
                    pos = pos + remaining;
                    break;
                }
                Advance(ref pos, d, hit);
                flags |= CollisionFlags.Sides;
                D3 rest = d * Math.Max(0, length - hit.t);
                D3 n = hit.normal;
                if (!Walkable(hit, false))
                {
                    // too steep (or an edge): no climbing it, slide along it horizontally
                    D3 flat = new D3(n.x, 0, n.z);
                    if (flat.LengthSq > 1e-12) n = flat.Normalized;
                }
                rest = rest - n * D3.Dot(rest, n);
                if (planes > 0 && D3.Dot(rest, plane0) < -1e-9)
                {
                    // into the previous surface again: along the crease of the two
                    D3 crease = D3.Cross(plane0, n);
                    double cl = crease.Length;
                    rest = cl > 1e-9 ? crease / cl * D3.Dot(rest, crease / cl) : D3.Zero;
                }
                if (D3.Dot(rest, wanted) <= 0) break;   // never back against the wanted motion
                plane0 = n;
                planes++;
                remaining = rest;
            }
            return flags;
        }

        CollisionFlags Down(ref D3 pos, double distance, out bool steep, out D3 contact)
        {
            steep = false;
            contact = new D3(0, double.NegativeInfinity, 0);
            CollisionFlags flags = CollisionFlags.None;
            D3 remaining = new D3(0, -distance, 0);
            for (int iteration = 0; iteration < DownIterations; iteration++)
            {
                double length = remaining.Length;
                if (length < m_MinMove) break;
                D3 d = remaining / length;
                if (!Cast(pos, d, length, out SweepHit hit) || hit.t > length)
                {
                    pos = pos + remaining;
                    break;
                }
                Advance(ref pos, d, hit);
                flags |= CollisionFlags.Below;
                contact = hit.point;
                if (Walkable(hit, true))
                {
                    steep = false;
                    break;
                }
                steep = true;
                // slide down the steep surface with what is left
                D3 rest = d * Math.Max(0, length - hit.t);
                rest = rest - hit.normal * D3.Dot(rest, hit.normal);
                if (rest.y >= 0) break;
                remaining = rest;
            }
            return flags;
        }

        void Depenetrate(ref D3 pos)
        {
            for (int i = 0; i < 4; i++)
            {
                D3 a = pos - D3.Up * m_Half, b = pos + D3.Up * m_Half;
                if (!PhysicsWorld.ControllerDeepestContact(this, a, b, m_MoveRadius, out D3 n, out double depth)) return;
                if (!n.IsFinite || depth > 100) return;
                pos = pos + n * (depth + Backoff);
            }
        }
    }
}
