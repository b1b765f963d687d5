// Stand-in for UnityEngine.GameObject (part of the UnityEngine stand-in, see README): components,
// activation (Awake/OnEnable/OnDisable) and component lookups by class or interface.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    /// <summary>
    /// Unity's GameObject also has Find, FindWithTag and SendMessage, which this stub lacks.
    /// </summary>
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            foreach (Type t in components)
                if (typeof(Transform).IsAssignableFrom(t)) transformType = t;
            m_Transform = (Transform)Activator.CreateInstance(transformType, true);
            m_Transform.m_GameObject = this;
            this.components.Add(m_Transform);
            EngineLoop.Register(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !destroyed;
            }
        }

        public string tag
        {
            get => m_Tag;
            // Any string is taken as a tag here; Unity throws when the tag is not defined in the
            // project's tag list.
            set => m_Tag = value;
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        /// <summary>
        /// Any int is taken here; Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Lifecycle.RefreshHierarchy(m_Transform);
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
                return ReplaceTransform(componentType);
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            // An abstract type makes Activator.CreateInstance throw here, whereas Unity logs an
            // error and returns null.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            components.Add(c);
            c.OnAddedToGameObject();
            EngineLoop.Register(c);
            Lifecycle.Attach(c);
            return c;
        }

        Transform ReplaceTransform(Type type)
        {
            var old = m_Transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = this;
            t.CopyFrom(old);
            components[components.IndexOf(old)] = t;
            m_Transform = t;
            old.destroyed = true;
            return t;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
                if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T t in Walk<T>(m_Transform, includeInactive)) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (T t in Walk<T>(m_Transform, includeInactive)) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy && t != m_Transform) continue;
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) list.AddRange(t.m_GameObject.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>
        /// Depth first over a hierarchy. The object itself is always searched; children that are
        /// not active in the hierarchy are skipped unless asked for.
        /// </summary>
        static IEnumerable<T> Walk<T>(Transform root, bool includeInactive, bool isRoot = true)
        {
            GameObject go = root.m_GameObject;
            if (!includeInactive && !isRoot && !go.activeInHierarchy) yield break;
            foreach (Component c in go.components.ToArray())
                if (!c.destroyed && c is T t) yield return t;
            foreach (Transform child in root.m_Children.ToArray())
                foreach (T t in Walk<T>(child, includeInactive, false)) yield return t;
        }
    }
}
