// Stand-in for Unity's Transform (continued): the local-to-world and world-to-local matrices.
namespace UnityEngine
{
    public partial class Transform
    {
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                for (Transform t = m_Parent; t != null; t = t.m_Parent)
                    m = Matrix4x4.TRS(t.m_LocalPosition, t.m_LocalRotation, t.m_LocalScale) * m;
                return m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }
}
