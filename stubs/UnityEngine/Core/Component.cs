// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (part of the UnityEngine stand-in,
// see README). The lifecycle messages are found by name and run by Lifecycle and EngineLoop.
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool enabledCalled;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject != null ? m_GameObject.m_Transform : null;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; }
        }

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        /// <summary>Whether the component takes part in OnEnable/OnDisable (Behaviours follow their enabled flag).</summary>
        internal virtual bool EnabledFlag => true;

        /// <summary>Engine components set themselves up here (e.g. a ParticleSystem adds its renderer).</summary>
        internal virtual void OnAddedToGameObject() { }

        /// <summary>Engine components that simulate every frame override this (see EngineLoop.Frame).</summary>
        internal virtual void EngineTick() { }
        internal virtual bool Ticks => false;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Lifecycle.Refresh(this);
            }
        }

        internal override bool EnabledFlag => m_Enabled;

        public bool isActiveAndEnabled => m_Enabled && !destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    /// <summary>
    /// Unity's MonoBehaviour also offers Invoke, InvokeRepeating and CancelInvoke, which this stub
    /// lacks.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;

        /// <summary>
        /// Unity can also start a coroutine by method name; this stub has only the IEnumerator
        /// overload.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        /// <summary>
        /// Unity also has StopCoroutine overloads that take an IEnumerator or a method name; this
        /// stub takes only a Coroutine.
        /// </summary>
        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(routine);

        public void StopAllCoroutines() => Coroutines.StopAll(this);

        public static void print(object message) => Debug.Log(message);
    }
}
