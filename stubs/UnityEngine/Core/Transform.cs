// Stand-in for Unity's Transform, written from the game's callers: local position, rotation and scale, with world
// values computed through the parent chain; the hierarchy (SetParent, Find, GetChild, foreach), and the
// point/direction/vector transforms with their inverses.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = new Vector3(0f, 0f, 0f);
        internal Quaternion m_LocalRotation = new Quaternion(0f, 0f, 0f, 1f);
        internal Vector3 m_LocalScale = new Vector3(1f, 1f, 1f);
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        // Transforms written or moved to another parent since physics last looked (PhysicsWorld rechecks only the
        // sleeping colliders under these); m_Moved keeps each on the list once.
        internal static readonly List<Transform> s_Moved = new List<Transform>();
        internal bool m_Moved;

        void Moved()
        {
            if (m_Moved) return;
            m_Moved = true;
            s_Moved.Add(this);
        }

        protected Transform() { }

        // ---- local ------------------------------------------------------------------------------------------

        public Vector3 localPosition
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; Moved(); }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = Quaternion.Normalize(value); Moved(); }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; Moved(); }
        }

        public Vector3 localEulerAngles
        {
            get { return m_LocalRotation.eulerAngles; }
            set { m_LocalRotation = Quaternion.Normalize(Quaternion.Euler(value)); Moved(); }
        }

        // ---- world ------------------------------------------------------------------------------------------

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); Moved(); }
        }

        public Quaternion rotation
        {
            get
            {
                Quaternion r = m_LocalRotation;
                for (Transform t = m_Parent; t != null; t = t.m_Parent) r = t.m_LocalRotation * r;
                return r;
            }
            set { m_LocalRotation = Quaternion.Normalize(m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value); Moved(); }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        // The world scale along the object's own axes (exact unless a parent is non-uniformly scaled under a
        // rotation, where it is, as in Unity, an approximation).
        public Vector3 lossyScale
        {
            get
            {
                if (m_Parent == null) return m_LocalScale;
                Quaternion r = rotation;
                Vector3 ax = TransformVector(new Vector3(1f, 0f, 0f));
                Vector3 ay = TransformVector(new Vector3(0f, 1f, 0f));
                Vector3 az = TransformVector(new Vector3(0f, 0f, 1f));
                return new Vector3(
                    Vector3.Dot(r * new Vector3(1f, 0f, 0f), ax),
                    Vector3.Dot(r * new Vector3(0f, 1f, 0f), ay),
                    Vector3.Dot(r * new Vector3(0f, 0f, 1f), az));
            }
        }

        public Vector3 forward
        {
            get { return rotation * new Vector3(0f, 0f, 1f); }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right
        {
            get { return rotation * new Vector3(1f, 0f, 0f); }
            set { rotation = Quaternion.FromToRotation(new Vector3(1f, 0f, 0f), value); }
        }

        public Vector3 up
        {
            get { return rotation * new Vector3(0f, 1f, 0f); }
            set { rotation = Quaternion.FromToRotation(new Vector3(0f, 1f, 0f), value); }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        // ---- transforms ---------------------------------------------------------------------------------------

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = position;
            for (Transform t = this; t != null; t = t.m_Parent)
                p = t.m_LocalRotation * Mul(t.m_LocalScale, p) + t.m_LocalPosition;
            return p;
        }

        public Vector3 TransformPoint(float x, float y, float z)
        {
            return TransformPoint(new Vector3(x, y, z));
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            return Div(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition), m_LocalScale);
        }

        public Vector3 TransformDirection(Vector3 direction)
        {
            return rotation * direction;
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = vector;
            for (Transform t = this; t != null; t = t.m_Parent)
                v = t.m_LocalRotation * Mul(t.m_LocalScale, v);
            return v;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_Parent == null ? vector : m_Parent.InverseTransformVector(vector);
            return Div(Quaternion.Inverse(m_LocalRotation) * v, m_LocalScale);
        }

        static Vector3 Mul(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        // A zero scale maps to zero rather than to infinity.
        static Vector3 Div(Vector3 a, Vector3 s)
        {
            return new Vector3(s.x != 0f ? a.x / s.x : 0f, s.y != 0f ? a.y / s.y : 0f, s.z != 0f ? a.z / s.z : 0f);
        }

        // ---- rotate and look ------------------------------------------------------------------------------------

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self) { m_LocalRotation = Quaternion.Normalize(m_LocalRotation * q); Moved(); }
            else rotation = q * rotation;
        }

        public void Rotate(Vector3 eulers)
        {
            Rotate(eulers, Space.Self);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) { m_LocalRotation = Quaternion.Normalize(m_LocalRotation * Quaternion.AngleAxis(angle, axis)); Moved(); }
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void Rotate(Vector3 axis, float angle)
        {
            Rotate(axis, angle, Space.Self);
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.x == 0f && d.y == 0f && d.z == 0f) return;
            rotation = Quaternion.LookRotation(d, worldUp);
        }

        public void LookAt(Vector3 worldPosition)
        {
            LookAt(worldPosition, new Vector3(0f, 1f, 0f));
        }

        public void LookAt(Transform target)
        {
            if (target != null) LookAt(target.position, new Vector3(0f, 1f, 0f));
        }

        // ---- hierarchy --------------------------------------------------------------------------------------

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        // worldPositionStays keeps the world position, rotation and (as near as the new parent allows) scale;
        // otherwise the local values are kept.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent != null && parent.m_Destroyed) parent = null;
            if (parent == m_Parent) return;
            if (m_Destroyed) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make a Transform a child of itself or of its own child: " + name);
                return;
            }
            Vector3 worldPosition = default;
            Quaternion worldRotation = default;
            Vector3 worldScale = default;
            if (worldPositionStays)
            {
                worldPosition = position;
                worldRotation = rotation;
                worldScale = lossyScale;
            }
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (parent != null) parent.m_Children.Add(this);
            Moved();
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                m_LocalScale = parent == null ? worldScale : Div(worldScale, parent.lossyScale);
            }
            m_GameObject.RefreshActive();
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        // The number of transforms in this transform's hierarchy: its root and everything under it.
        public int hierarchyCount => CountSubtree(root);

        static int CountSubtree(Transform t)
        {
            int count = 1;
            for (int i = 0; i < t.m_Children.Count; i++) count += CountSubtree(t.m_Children[i]);
            return count;
        }

        // A child by name, or a path of names through children ("a/b").
        public Transform Find(string n)
        {
            if (n == null) throw new System.ArgumentNullException(nameof(n));
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.m_Children)
                {
                    if (child.m_GameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                if (t == parent) return true;
            return false;
        }

        // By index, as Unity does: children that leave during the walk shift the ones after them.
        public IEnumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        sealed class Enumerator : IEnumerator
        {
            readonly Transform outer;
            int currentIndex = -1;

            internal Enumerator(Transform outer) { this.outer = outer; }

            public object Current => outer.GetChild(currentIndex);

            public bool MoveNext()
            {
                return ++currentIndex < outer.childCount;
            }

            public void Reset() { currentIndex = -1; }
        }
    }
}
