// Stand-in for Unity's CapsuleCollider, written from the game's callers (CreatePrimitive(Capsule) and (Cylinder) add
// one): center, radius, height and direction (0 = x, 1 = y, 2 = z) in the object's space. As in Unity it stays a
// capsule under non-uniform scale: the height takes the scale along its axis, the radius the largest other one.
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        Vector3 m_Center = new Vector3(0f, 0f, 0f);
        float m_Radius = 0.5f;
        float m_Height = 2f;
        int m_Direction = 1;

        [System.NonSerialized] D3 m_A, m_B;
        [System.NonSerialized] double m_R;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; m_ShapeVersion++; }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; m_ShapeVersion++; }
        }

        public float height
        {
            get { return m_Height; }
            set { m_Height = value; m_ShapeVersion++; }
        }

        public int direction
        {
            get { return m_Direction; }
            set { m_Direction = value; m_ShapeVersion++; }
        }

        internal override bool RebuildShape()
        {
            D3 axis = m_Direction == 0 ? m_World.c0 : m_Direction == 2 ? m_World.c2 : m_World.c1;
            double across = m_Direction == 0 ? MaxScale(m_World.c1, m_World.c2)
                          : m_Direction == 2 ? MaxScale(m_World.c0, m_World.c1)
                          : MaxScale(m_World.c0, m_World.c2);
            bool ok = BuildCapsule(m_World.Point(new D3(m_Center)), axis, m_Height, m_Radius, across, out m_A, out m_B, out m_R);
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
    }
}
