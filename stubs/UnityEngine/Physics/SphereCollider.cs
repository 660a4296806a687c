// Stand-in for Unity's SphereCollider, written from the game's callers (CreatePrimitive(Sphere) adds one): center and
// radius in the object's space. As in Unity it stays a sphere under non-uniform scale, taking the largest axis scale.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        Vector3 m_Center = new Vector3(0f, 0f, 0f);
        float m_Radius = 0.5f;

        [System.NonSerialized] D3 m_C;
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

        internal override bool RebuildShape()
        {
            m_C = m_World.Point(new D3(m_Center));
            m_R = System.Math.Abs(m_Radius) * System.Math.Max(m_World.c0.Length, System.Math.Max(m_World.c1.Length, m_World.c2.Length));
            m_WorldBounds = RoundBounds(m_C, m_C, m_R);
            return m_R > 0;
        }

        internal override bool Raycast(D3 o, D3 d, double tmax, ref SweepHit best) => RoundRaycast(o, d, tmax, m_C, m_C, m_R, ref best);

        internal override bool Sweep(D3 a, D3 b, double r, D3 d, double tmax, bool slide, ref SweepHit best) =>
            RoundSweep(a, b, r, d, tmax, slide, m_C, m_C, m_R, ref best);

        internal override bool Overlap(D3 a, D3 b, double r) => RoundContact(a, b, r, m_C, m_C, m_R, out _, out _);

        internal override bool Contact(D3 a, D3 b, double r, out D3 normal, out double depth) =>
            RoundContact(a, b, r, m_C, m_C, m_R, out normal, out depth);

        internal override D3 ClosestPointInternal(D3 p) => RoundClosest(p, m_C, m_C, m_R);
    }
}
