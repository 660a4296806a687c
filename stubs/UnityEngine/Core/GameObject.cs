// Stand-in for Unity's GameObject, written from the game's callers: components (AddComponent runs Awake and, when
// active, OnEnable at once; [RequireComponent] adds what it names), the GetComponent forms by any base type,
// SetActive with OnEnable/OnDisable through the hierarchy, layer and tag.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal Transform m_Transform;
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_ActiveInHierarchy = true;
        internal bool m_DontDestroyOnLoad;
        internal bool m_Destroying;
        int m_Layer;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            Init(name, true);
        }

        public GameObject(string name, params Type[] components)
        {
            Init(name, true);
            if (components == null) return;
            foreach (Type type in components) AddComponent(type);
        }

        // Instantiate builds its clones inactive and activates the whole hierarchy once it is complete.
        internal GameObject(string name, bool activeInHierarchy)
        {
            Init(name, activeInHierarchy);
        }

        void Init(string name, bool activeInHierarchy)
        {
            this.name = name;
            m_ActiveInHierarchy = activeInHierarchy;
            m_Transform = (Transform)CreateComponentInstance(typeof(Transform));
            m_Components.Add(m_Transform);
            Register(this);
        }

        public GameObject gameObject => this;

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy => m_ActiveInHierarchy;

        public int layer
        {
            get { return m_Layer; }
            // Any int is stored as the layer here, unlike Unity, which accepts only layers 0 to 31
            // and logs an error for others.
            set { m_Layer = value; }
        }

        public string tag
        {
            get { return m_Tag; }
            // Any string is stored as the tag here, with no list of defined tags, unlike Unity,
            // which throws for a tag that is not defined.
            set { m_Tag = value; }
        }

        /// <summary>
        /// A plain string comparison, so an undefined tag just gives false here, unlike Unity,
        /// which reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) { return m_Tag == tag; }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            if (!m_Destroyed) RefreshActive();
        }

        // ---- components ---------------------------------------------------------------------------------------

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (m_Destroyed) return null;
            if (componentType == typeof(Transform)) return m_Transform;
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType.IsInterface)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType.FullName);
                return null;
            }
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type requiredType in required.Types)
                {
                    if (requiredType == null || requiredType == componentType) continue;
                    if (GetComponent(requiredType) == null) AddComponent(requiredType);
                }
            }
            Component component = CreateComponentInstance(componentType);
            m_Components.Add(component);
            if (component is Behaviour behaviour && m_ActiveInHierarchy && !m_Destroying) AwakeAndEnable(behaviour);
            return component;
        }

        // Builds the component with its gameObject already set, so its constructor and field initializers see it.
        internal Component CreateComponentInstance(Type componentType)
        {
            GameObject previous = Component.s_Constructing;
            Component.s_Constructing = this;
            try
            {
                return (Component)Activator.CreateInstance(componentType, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                Component.s_Constructing = previous;
            }
        }

        public T GetComponent<T>()
        {
            List<Component> components = m_Components;
            for (int i = 0; i < components.Count; i++)
                if (components[i] is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            List<Component> components = m_Components;
            for (int i = 0; i < components.Count; i++)
                if (type.IsInstanceOfType(components[i])) return components[i];
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        // Depth first over this object and its descendants; only active ones unless includeInactive.
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !m_ActiveInHierarchy) return default;
            T found = GetComponent<T>();
            if (found != null) return found;
            List<Transform> children = m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++)
            {
                found = children[i].m_GameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        // This object, then its parents up to the root; only active ones unless includeInactive.
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.m_ActiveInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            CollectInChildren(includeInactive, result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            CollectInChildren(includeInactive, result);
        }

        void CollectInChildren<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !m_ActiveInHierarchy) return;
            List<Component> components = m_Components;
            for (int i = 0; i < components.Count; i++)
                if (components[i] is T t) result.Add(t);
            List<Transform> children = m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++)
                children[i].m_GameObject.CollectInChildren(includeInactive, result);
        }

        // ---- activation ---------------------------------------------------------------------------------------

        // After a change of activeSelf or parent: updates activeInHierarchy over the hierarchy, then sends Awake and
        // OnEnable, or OnDisable, to the behaviours of each object whose state changed.
        internal void RefreshActive()
        {
            Transform parent = m_Transform.m_Parent;
            bool parentActive = parent == null || parent.m_GameObject.m_ActiveInHierarchy;
            var changed = new List<GameObject>();
            CollectActiveChanges(this, parentActive, changed);
            if (changed.Count == 0) return;
            bool nowActive = changed[0].m_ActiveInHierarchy;
            foreach (GameObject go in changed)
            {
                if (go.m_Destroyed) continue;
                if (nowActive) go.OnBecameActive();
                else go.OnBecameInactive();
            }
        }

        static void CollectActiveChanges(GameObject go, bool parentActive, List<GameObject> changed)
        {
            bool active = go.m_ActiveSelf && parentActive && !go.m_Destroying && !go.m_Destroyed;
            if (active == go.m_ActiveInHierarchy) return;
            go.m_ActiveInHierarchy = active;
            changed.Add(go);
            List<Transform> children = go.m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++)
                CollectActiveChanges(children[i].m_GameObject, active, changed);
        }

        void OnBecameActive()
        {
            foreach (Component component in m_Components.ToArray())
            {
                if (!m_ActiveInHierarchy || m_Destroying) return;
                if (component is Behaviour behaviour && !behaviour.m_Destroyed) AwakeAndEnable(behaviour);
            }
        }

        void OnBecameInactive()
        {
            foreach (Component component in m_Components.ToArray())
            {
                if (m_ActiveInHierarchy) return;
                if (!(component is Behaviour behaviour) || behaviour.m_Destroyed) continue;
                if (behaviour.m_EnableCalled)
                {
                    behaviour.m_EnableCalled = false;
                    Messages.Send(behaviour, "OnDisable");
                }
                // Coroutines die when their object goes inactive (not when the behaviour is only disabled).
                if (behaviour is MonoBehaviour mono && behaviour.m_Registered) PlayerLoop.StopAllCoroutines(mono);
            }
        }

        // Awake once, then OnEnable if enabled; then the loop schedules Start and the messages.
        internal void AwakeAndEnable(Behaviour behaviour)
        {
            if (!behaviour.m_Awoken)
            {
                behaviour.m_Awoken = true;
                Messages.Send(behaviour, "Awake");
            }
            if (behaviour.m_Destroyed) return;
            if (behaviour.m_Enabled && !behaviour.m_EnableCalled && m_ActiveInHierarchy && !m_Destroying)
            {
                behaviour.m_EnableCalled = true;
                Messages.Send(behaviour, "OnEnable");
            }
            if (behaviour.m_Destroyed || behaviour.m_Registered) return;
            behaviour.m_Registered = true;
            PlayerLoop.AddBehaviour(behaviour);
        }

        // ---- destruction --------------------------------------------------------------------------------------

        internal void DestroyComponentNow(Component component)
        {
            if (component.m_Destroyed) return;
            if (component is Behaviour behaviour)
            {
                if (behaviour.m_EnableCalled)
                {
                    behaviour.m_EnableCalled = false;
                    Messages.Send(behaviour, "OnDisable");
                }
                if (behaviour.m_Awoken) Messages.Send(behaviour, "OnDestroy");
                if (component.m_Destroyed) return;
            }
            m_Components.Remove(component);
            component.m_Destroyed = true;
            if (component is Behaviour registered && registered.m_Registered) PlayerLoop.RemoveBehaviour(registered);
            component.OnDestroyedInternal();
        }

        // The whole hierarchy: OnDisable over it (when active), then OnDestroy object by object, parents first;
        // then it leaves its parent and every lookup.
        internal void DestroyHierarchyNow()
        {
            if (m_Destroyed || m_Destroying) return;
            var nodes = new List<GameObject>();
            CollectSubtree(this, nodes);
            foreach (GameObject go in nodes) go.m_Destroying = true;

            var wasActive = new List<GameObject>();
            foreach (GameObject go in nodes)
            {
                if (!go.m_ActiveInHierarchy) continue;
                go.m_ActiveInHierarchy = false;
                wasActive.Add(go);
            }
            foreach (GameObject go in wasActive) go.OnBecameInactive();

            foreach (GameObject go in nodes)
            {
                foreach (Component component in go.m_Components.ToArray())
                    if (!(component is Transform)) go.DestroyComponentNow(component);
                // Anything added meanwhile goes too.
                while (go.m_Components.Count > 1)
                {
                    Component late = go.m_Components[go.m_Components.Count - 1];
                    if (late is Transform) break;
                    go.DestroyComponentNow(late);
                }
            }

            Transform parent = m_Transform.m_Parent;
            if (parent != null)
            {
                parent.m_Children.Remove(m_Transform);
                m_Transform.m_Parent = null;
            }
            foreach (GameObject go in nodes)
            {
                go.m_Transform.m_Destroyed = true;
                go.m_Transform.OnDestroyedInternal();
                go.m_Destroyed = true;
                go.OnDestroyedInternal();
                s_DeadCount++;
            }
        }

        static void CollectSubtree(GameObject go, List<GameObject> nodes)
        {
            nodes.Add(go);
            List<Transform> children = go.m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++)
                CollectSubtree(children[i].m_GameObject, nodes);
        }

        // ---- the live list (creation order; destroyed entries are dropped now and then) -----------------------

        static readonly List<GameObject> s_All = new List<GameObject>();
        static int s_DeadCount;

        static void Register(GameObject go)
        {
            if (s_DeadCount > 256 && s_DeadCount > s_All.Count / 2)
            {
                s_All.RemoveAll(g => g.m_Destroyed);
                s_DeadCount = 0;
            }
            s_All.Add(go);
        }

        internal static List<GameObject> LiveList => s_All;

        internal static List<GameObject> LiveRoots()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in s_All)
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null) roots.Add(go);
            return roots;
        }
    }
}
