// Stand-in for Unity's RaycastHit, written from the game's callers: point, normal, distance, collider and transform.
namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point
        {
            get { return m_Point; }
            set { m_Point = value; }
        }

        public Vector3 normal
        {
            get { return m_Normal; }
            set { m_Normal = value; }
        }

        public float distance
        {
            get { return m_Distance; }
            set { m_Distance = value; }
        }

        public Collider collider => m_Collider;

        // The collider's transform (no collider here is attached to a body).
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }
}
