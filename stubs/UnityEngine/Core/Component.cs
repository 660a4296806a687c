// Stand-in for Unity's Component, written from the game's callers: gameObject, transform, name and tag, and the
// GetComponent forms, which search its GameObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        // The GameObject that AddComponent is building the component for (see GameObject.CreateComponentInstance).
        [ThreadStatic] internal static GameObject s_Constructing;

        internal GameObject m_GameObject;

        public Component()
        {
            m_GameObject = s_Constructing;
        }

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.m_Transform;

        internal override string GetNameInternal()
        {
            return (object)m_GameObject != null ? m_GameObject.name : base.GetNameInternal();
        }

        internal override void SetNameInternal(string value)
        {
            if ((object)m_GameObject != null) m_GameObject.name = value;
            else base.SetNameInternal(value);
        }

        public string tag
        {
            get { return m_GameObject.tag; }
            set { m_GameObject.tag = value; }
        }

        public bool CompareTag(string tag) { return m_GameObject.CompareTag(tag); }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }

        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }

        public bool TryGetComponent<T>(out T component) { return m_GameObject.TryGetComponent(out component); }

        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }

        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive) { return m_GameObject.GetComponentInParent<T>(includeInactive); }

        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { m_GameObject.GetComponentsInChildren(includeInactive, result); }
    }
}
