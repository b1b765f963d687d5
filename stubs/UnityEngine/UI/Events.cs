// Stand-in for UnityEngine.Events (part of the UnityEngine stand-in, see README): UnityAction and
// UnityEvent with runtime listeners. Listeners are not copied by Instantiate, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] readonly List<Delegate> m_Calls = new List<Delegate>();

        private protected void AddCall(Delegate call)
        {
            if (call != null) m_Calls.Add(call);
        }

        private protected void RemoveCall(Delegate call) => m_Calls.RemoveAll(c => c.Equals(call));

        /// <summary>The listeners of one Invoke: ones added or removed meanwhile take effect from the next.</summary>
        private protected Delegate[] Calls() => m_Calls.ToArray();

        public void RemoveAllListeners() => m_Calls.Clear();

        /// <summary>The stand-in has no serialized (inspector) listeners.</summary>
        public int GetPersistentEventCount() => 0;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);

        public void Invoke()
        {
            foreach (Delegate d in Calls()) ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Calls()) ((UnityAction<T0>)d)(arg0);
        }
    }
}
