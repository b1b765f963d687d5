// Stand-in for UnityEngine.Rendering.Volume, VolumeProfile, VolumeComponent and the volume parameters
// (part of the UnityEngine stand-in, see README). Values are stored and clamped like URP's; no
// post-processing is applied, since nothing is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float blendDistance;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        [NonSerialized] VolumeProfile m_InternalProfile;

        /// <summary>
        /// This volume's own profile: the first read copies sharedProfile's components (or makes an
        /// empty profile); assigning replaces it.
        /// </summary>
        public VolumeProfile profile
        {
            get
            {
                if (m_InternalProfile == null)
                {
                    m_InternalProfile = new VolumeProfile();
                    if (sharedProfile != null)
                    {
                        m_InternalProfile.name = sharedProfile.name;
                        // A null entry in sharedProfile stays null in the copy here, whereas in
                        // Unity the Instantiate call on a null component throws an
                        // ArgumentException.
                        foreach (VolumeComponent c in sharedProfile.components)
                            m_InternalProfile.components.Add(c != null ? c.Copy() : null);
                    }
                }
                return m_InternalProfile;
            }
            set => m_InternalProfile = value;
        }

        public bool HasInstantiatedProfile() => m_InternalProfile != null;
    }

    public sealed class VolumeProfile : Object
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>The component of exactly type T in the profile.</summary>
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
                if (c != null && c.GetType() == typeof(T)) { component = (T)c; return true; }
            component = null;
            return false;
        }

        public bool Has<T>() where T : VolumeComponent => TryGet<T>(out _);

        /// <summary>Adds a new component of type T (one per type), optionally with every parameter overridden.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = new T { name = typeof(T).Name };
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        /// <summary>Instantiate gives an independent profile: every component and parameter is copied.</summary>
        internal override Object CloneAsset()
        {
            var copy = (VolumeProfile)base.CloneAsset();
            copy.components = new List<VolumeComponent>();
            foreach (VolumeComponent c in components) copy.components.Add(c != null ? c.Copy() : null);
            return copy;
        }
    }

    public class VolumeComponent : Object
    {
        public bool active = true;

        /// <summary>The VolumeParameter fields of the component, in declaration order.</summary>
        public IReadOnlyList<VolumeParameter> parameters
        {
            get
            {
                var list = new List<VolumeParameter>();
                foreach (FieldInfo f in ParameterFields(GetType())) if (f.GetValue(this) is VolumeParameter p) list.Add(p);
                return list;
            }
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter p in parameters) p.overrideState = state;
        }

        static IEnumerable<FieldInfo> ParameterFields(Type t)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType)) yield return f;
        }

        /// <summary>A copy whose parameters are copies too.</summary>
        internal VolumeComponent Copy()
        {
            var copy = (VolumeComponent)CloneAsset();
            copy.name = name;
            foreach (FieldInfo f in ParameterFields(GetType()))
                if (f.GetValue(this) is VolumeParameter p) f.SetValue(copy, p.Clone());
            return copy;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal VolumeParameter Clone() => (VolumeParameter)MemberwiseClone();
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }
        protected VolumeParameter(T value, bool overrideState) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value { get => m_Value; set => m_Value = value; }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    /// <summary>A float kept at or above min.</summary>
    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    /// <summary>A float kept within min..max.</summary>
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true, showEyeDropper = true;
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState)
        {
            this.hdr = hdr;
            this.showAlpha = showAlpha;
            this.showEyeDropper = showEyeDropper;
        }
    }
}
