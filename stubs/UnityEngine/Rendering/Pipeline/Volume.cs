// Stand-in for Unity's UnityEngine.Rendering volume framework (Volume, VolumeProfile, VolumeComponent,
// VolumeParameter<T>, FloatParameter), written from the game's callers: profiles and overrides are kept; no
// post-processing runs.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// A volume only stores its fields. Unlike Unity's volume, it registers with no volume manager,
    /// so its priority and isGlobal flag change nothing.
    /// </summary>
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority = 0f;
        public VolumeProfile sharedProfile = null;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var component = (T)ScriptableObject.CreateInstance(typeof(T));
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }

        internal bool Has<T>() where T : VolumeComponent
        {
            foreach (var c in components) if (c is T) return true;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal void SetAllOverridesTo(bool state)
        {
            foreach (var field in GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                if (typeof(VolumeParameter).IsAssignableFrom(field.FieldType) && field.GetValue(this) is VolumeParameter p)
                    p.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }

        protected VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }
}
