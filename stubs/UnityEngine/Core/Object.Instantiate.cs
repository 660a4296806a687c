// Stand-in for Unity's Object.Instantiate: deep-clones a GameObject hierarchy with its components and their field
// values. References to objects inside the cloned hierarchy are pointed at the clones, as in Unity.
// Game classes: the fields Unity would serialize are copied (public or [SerializeField], not static, readonly or
// [NonSerialized]; serializable classes, arrays and lists copied deeply); the others keep their initial values.
// Stand-in engine components (this assembly): every instance field below Component is copied, arrays and lists
// as copies, except [NonSerialized] ones (a stand-in marks its own registry bookkeeping so).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null, false);
        }

        // The clone's local position, rotation and scale under parent are the original's local ones.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, true);
        }

        static Object CloneObject(Object original, Transform parent, bool underParent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if ((object)parent != null && parent.m_Destroyed) parent = null;
            GameObject sourceRoot = original as GameObject;
            if ((object)sourceRoot == null && original is Component component) sourceRoot = component.gameObject;
            if ((object)sourceRoot == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneNode(sourceRoot, map, pairs);
            root.name = sourceRoot.name + "(Clone)";
            Transform rootTransform = root.m_Transform;
            if (underParent)
            {
                if (parent != null)
                {
                    rootTransform.m_Parent = parent;
                    parent.m_Children.Add(rootTransform);
                }
            }
            else
            {
                rootTransform.m_LocalPosition = sourceRoot.m_Transform.position;
                rootTransform.m_LocalRotation = sourceRoot.m_Transform.rotation;
            }
            foreach (KeyValuePair<Component, Component> pair in pairs)
                CopyFields(pair.Key, pair.Value, map);
            // Awake and OnEnable for the whole clone, now that it is complete.
            root.RefreshActive();
            return map[original];
        }

        static GameObject CloneNode(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var clone = new GameObject(source.name, false);
            clone.m_ActiveSelf = source.m_ActiveSelf;
            clone.layer = source.layer;
            clone.tag = source.tag;
            clone.hideFlags = source.hideFlags;
            Transform from = source.m_Transform, to = clone.m_Transform;
            to.m_LocalPosition = from.m_LocalPosition;
            to.m_LocalRotation = from.m_LocalRotation;
            to.m_LocalScale = from.m_LocalScale;
            to.hideFlags = from.hideFlags;
            map[source] = clone;
            map[from] = to;
            foreach (Component component in source.m_Components)
            {
                if (component is Transform || component.m_Destroyed) continue;
                Component copy = clone.CreateComponentInstance(component.GetType());
                copy.hideFlags = component.hideFlags;
                if (component is Behaviour behaviour) ((Behaviour)copy).m_Enabled = behaviour.m_Enabled;
                clone.m_Components.Add(copy);
                map[component] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(component, copy));
            }
            foreach (Transform child in from.m_Children.ToArray())
            {
                GameObject childClone = CloneNode(child.m_GameObject, map, pairs);
                childClone.m_Transform.m_Parent = to;
                to.m_Children.Add(childClone.m_Transform);
            }
            return clone;
        }

        // A Mesh, Material or other asset: a field-by-field copy with its own arrays and lists.
        static Object CloneAsset(Object original)
        {
            var copy = (Object)original.MemberwiseClone();
            copy.m_InstanceID = Interlocked.Increment(ref s_NextInstanceID);
            copy.m_Destroyed = false;
            for (Type type = original.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(original);
                    if (value is Array || IsList(value)) field.SetValue(copy, CopyValue(value, null, true, 0));
                }
            }
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Component) && type != typeof(Behaviour)
                 && type != typeof(MonoBehaviour) && type != typeof(Object); type = type.BaseType)
            {
                bool engine = type.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized) continue;
                    if (!engine && !IsSerializedField(field)) continue;
                    // Unity also calls OnBeforeSerialize and OnAfterDeserialize around this copy
                    // for types that implement ISerializationCallbackReceiver; no such callback is
                    // made here.
                    field.SetValue(target, CopyValue(field.GetValue(source), map, engine, 0));
                }
            }
        }

        static bool IsSerializedField(FieldInfo field)
        {
            if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsNotSerialized) return false;
            if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializableType(field.FieldType, true);
        }

        static bool IsSerializableType(Type type, bool allowCollections)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray)
                return allowCollections && type.GetArrayRank() == 1 && IsSerializableType(type.GetElementType(), false);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return allowCollections && IsSerializableType(type.GetGenericArguments()[0], false);
            if (type.Assembly == typeof(Object).Assembly) return true;
            if (typeof(Delegate).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface) return false;
            return type.IsSerializable;
        }

        static bool IsList(object value)
        {
            if (value == null) return false;
            Type type = value.GetType();
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        // A copy of one field's value: references into the cloned hierarchy remapped, arrays and lists copied; for
        // game fields, serializable classes and structs copied field by field (to Unity's depth limit of 10).
        static object CopyValue(object value, Dictionary<Object, Object> map, bool engine, int depth)
        {
            // A null field stays null in the clone, unlike Unity, whose serializer gives a null
            // field of a serializable class a new default instance.
            if (value == null) return null;
            if (value is Object obj)
                return map != null && map.TryGetValue(obj, out Object clone) ? clone : obj;
            if (value is string) return value;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), map, engine, depth + 1), i);
                return copy;
            }
            if (IsList(value))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map, engine, depth + 1));
                return copy;
            }
            if (engine || type.Assembly == typeof(Object).Assembly || depth >= 10 || !type.IsSerializable
                || typeof(Delegate).IsAssignableFrom(type))
                return value;
            object copied = type.IsValueType ? value : CreateUninitialized(type);
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerializedField(field)) continue;
                    field.SetValue(copied, CopyValue(field.GetValue(value), map, false, depth + 1));
                }
            }
            return copied;
        }

        static object CreateUninitialized(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(type, true);
            return RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
