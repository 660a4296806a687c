// Stand-in for Unity's Object (UnityEngine.Object), written from the game's callers: instance ids, name, a destroyed
// object that compares equal to null, Destroy at the end of the frame, DestroyImmediate, DontDestroyOnLoad and the
// Find forms over live objects.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public partial class Object
    {
        static int s_NextInstanceID;

        int m_InstanceID;
        string m_Name = "";
        // Set once the object is destroyed: from then on it compares equal to null.
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = Interlocked.Increment(ref s_NextInstanceID);
        }

        public string name
        {
            get { return GetNameInternal(); }
            set { SetNameInternal(value); }
        }

        internal virtual string GetNameInternal() { return m_Name; }
        internal virtual void SetNameInternal(string value) { m_Name = value ?? ""; }

        // Stored only: nothing is saved and there is no editor.
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return m_InstanceID; }

        public override int GetHashCode() { return m_InstanceID; }

        public override bool Equals(object other)
        {
            Object otherAsObject = other as Object;
            if (otherAsObject == null && other != null) return false;
            return CompareBaseObjects(this, otherAsObject);
        }

        public override string ToString()
        {
            return m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";
        }

        public static implicit operator bool(Object exists)
        {
            return !CompareBaseObjects(exists, null);
        }

        public static bool operator ==(Object x, Object y) { return CompareBaseObjects(x, y); }

        public static bool operator !=(Object x, Object y) { return !CompareBaseObjects(x, y); }

        static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null;
            bool rhsNull = (object)rhs == null;
            if (lhsNull && rhsNull) return true;
            if (rhsNull) return lhs.m_Destroyed;
            if (lhsNull) return rhs.m_Destroyed;
            return ReferenceEquals(lhs, rhs);
        }

        // ---- lifetime ----------------------------------------------------------------------------------------

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        // At the end of the frame (once t seconds have passed): the whole hierarchy of a GameObject, OnDisable then
        // OnDestroy.
        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            PlayerLoop.DestroyLater(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyNow(obj);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            DestroyNow(obj);
        }

        // Kept when SceneManager.LoadScene replaces the scene: marks the root of the object's hierarchy.
        public static void DontDestroyOnLoad(Object target)
        {
            if ((object)target == null || target.m_Destroyed) return;
            GameObject go = target as GameObject;
            if ((object)go == null && target is Component component) go = component.gameObject;
            if ((object)go == null) return;
            go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        // The loop's end-of-frame destroy, and DestroyImmediate: at once, with the whole hierarchy (OnDisable, then
        // OnDestroy), out of every lookup.
        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                go.DestroyHierarchyNow();
                return;
            }
            if (obj is Transform)
            {
                // Unity does not allow it: a Transform goes with its GameObject.
                return;
            }
            if (obj is Component component)
            {
                component.gameObject.DestroyComponentNow(component);
                return;
            }
            obj.m_Destroyed = true;
            obj.OnDestroyedInternal();
        }

        // Application.Quit: every live object goes, OnDisable then OnDestroy, root by root.
        internal static void DestroyAllOnQuit()
        {
            foreach (GameObject root in GameObject.LiveRoots())
                DestroyNow(root);
        }

        // For stand-in types: called once when this object is destroyed (after OnDestroy for a behaviour), e.g. to
        // drop it from a registry.
        internal virtual void OnDestroyedInternal() { }

        // ---- find --------------------------------------------------------------------------------------------

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            List<T> found = Find<T>(findObjectsInactive == FindObjectsInactive.Include, true);
            return found.Count > 0 ? found[0] : null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = Find<T>(findObjectsInactive == FindObjectsInactive.Include, false);
            if (sortMode == FindObjectsSortMode.InstanceID)
                found.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return found.ToArray();
        }

        // Live GameObjects and components of type T (base types and interfaces included), in creation order.
        // Components on inactive GameObjects only with includeInactive; disabled behaviours are found.
        static List<T> Find<T>(bool includeInactive, bool firstOnly) where T : Object
        {
            var found = new List<T>();
            bool wantsGameObjects = typeof(T).IsAssignableFrom(typeof(GameObject));
            bool wantsComponents = typeof(T) == typeof(Object) || typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T).IsInterface;
            List<GameObject> live = GameObject.LiveList;
            for (int n = 0; n < live.Count; n++)
            {
                GameObject go = live[n];
                if (go.m_Destroyed) continue;
                if (!includeInactive && !go.m_ActiveInHierarchy) continue;
                if (wantsGameObjects && go is T g)
                {
                    found.Add(g);
                    if (firstOnly) return found;
                }
                if (!wantsComponents) continue;
                List<Component> components = go.m_Components;
                for (int i = 0; i < components.Count; i++)
                {
                    if (components[i] is T t && !components[i].m_Destroyed)
                    {
                        found.Add(t);
                        if (firstOnly) return found;
                    }
                }
            }
            return found;
        }
    }
}
