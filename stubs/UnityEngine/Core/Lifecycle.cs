// Lifecycle messages of the UnityEngine stand-in (see README): Awake, OnEnable, Start, Update,
// LateUpdate, OnDisable and OnDestroy found by name on a script and called the way Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        internal sealed class Messages
        {
            public Action<MonoBehaviour> Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy;
            public Func<MonoBehaviour, IEnumerator> StartRoutine;
        }

        static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();

        internal static Messages For(Type type)
        {
            if (cache.TryGetValue(type, out Messages m)) return m;
            m = new Messages
            {
                Awake = Bind(type, "Awake"),
                OnEnable = Bind(type, "OnEnable"),
                Update = Bind(type, "Update"),
                LateUpdate = Bind(type, "LateUpdate"),
                OnDisable = Bind(type, "OnDisable"),
                OnDestroy = Bind(type, "OnDestroy"),
            };
            MethodInfo start = Find(type, "Start");
            if (start != null && typeof(IEnumerator).IsAssignableFrom(start.ReturnType))
                m.StartRoutine = Compile<Func<MonoBehaviour, IEnumerator>>(type, start);
            else if (start != null)
                m.Start = Compile<Action<MonoBehaviour>>(type, start);
            cache[type] = m;
            return m;
        }

        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }

        static Action<MonoBehaviour> Bind(Type type, string name)
        {
            MethodInfo mi = Find(type, name);
            return mi == null ? null : Compile<Action<MonoBehaviour>>(type, mi);
        }

        static TDelegate Compile<TDelegate>(Type type, MethodInfo mi)
        {
            ParameterExpression p = Expression.Parameter(typeof(MonoBehaviour), "b");
            return Expression.Lambda<TDelegate>(Expression.Call(Expression.Convert(p, type), mi), p).Compile();
        }

        /// <summary>Runs a message, logging an exception the way Unity does instead of letting it escape.</summary>
        internal static void Send(MonoBehaviour b, Action<MonoBehaviour> message)
        {
            if (message == null) return;
            try { message(b); }
            catch (Exception e) { Debug.LogException(e, b); }
        }

        /// <summary>A component was just added: Awake and OnEnable when its object is active.</summary>
        internal static void Attach(Component c)
        {
            if (c.m_GameObject.activeInHierarchy) Refresh(c);
        }

        /// <summary>Brings one component's Awake/OnEnable/OnDisable state in line with its object and flag.</summary>
        internal static void Refresh(Component c)
        {
            if (c.destroyed || c.m_GameObject == null) return;
            bool active = c.m_GameObject.activeInHierarchy;
            if (active && !c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour mb)
                {
                    EngineLoop.RegisterBehaviour(mb);
                    Send(mb, For(mb.GetType()).Awake);
                }
                if (c.destroyed) return;
                active = c.m_GameObject.activeInHierarchy;
            }
            bool shouldBeEnabled = active && c.EnabledFlag;
            if (shouldBeEnabled && !c.enabledCalled)
            {
                c.enabledCalled = true;
                if (c is MonoBehaviour mb) Send(mb, For(mb.GetType()).OnEnable);
            }
            else if (!shouldBeEnabled && c.enabledCalled)
            {
                Disable(c);
            }
            if (!active) Coroutines.StopAll(c as MonoBehaviour);
        }

        /// <summary>Activation changed at <paramref name="root"/>: parents first, then children.</summary>
        internal static void RefreshHierarchy(Transform root)
        {
            foreach (Component c in root.m_GameObject.components.ToArray()) Refresh(c);
            foreach (Transform child in root.m_Children.ToArray()) RefreshHierarchy(child);
        }

        /// <summary>OnDisable for a component that is going away, if it is enabled.</summary>
        internal static void Disable(Component c)
        {
            if (!c.enabledCalled) return;
            c.enabledCalled = false;
            if (c is MonoBehaviour mb) Send(mb, For(mb.GetType()).OnDisable);
        }

        /// <summary>OnDisable then OnDestroy for a component that is going away.</summary>
        internal static void Teardown(Component c)
        {
            Disable(c);
            if (c is MonoBehaviour mb)
            {
                if (c.awoken) Send(mb, For(mb.GetType()).OnDestroy);
                Coroutines.StopAll(mb);
            }
        }
    }
}
