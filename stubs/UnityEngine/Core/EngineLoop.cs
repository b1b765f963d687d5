// The frame loop of the UnityEngine stand-in (see README). It stands in for the Unity player's own
// loop: Boot runs the [RuntimeInitializeOnLoadMethod] methods, Frame runs one frame (input, Start,
// Update, coroutines, LateUpdate, end of frame, deferred Destroy), Reset empties the world for tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity's own loop also runs FixedUpdate, physics and rendering; this loop calls none of them
    /// and passes a fixed 1/60 s to Time.Advance each frame.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Fixed frame time of the stand-in: 1/60 s per frame.</summary>
        public const float FrameTime = 1f / 60f;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Component> tickers = new List<Component>();
        static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();

        /// <summary>True while a frame is running.</summary>
        public static bool InFrame { get; private set; }

        /// <summary>Raised by Reset, so other stand-ins (e.g. Mirror) can drop their own state.</summary>
        public static event Action Resetting;

        /// <summary>Runs every [RuntimeInitializeOnLoadMethod] of the assemblies: BeforeSceneLoad first, then AfterSceneLoad.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            var before = new List<MethodInfo>();
            var after = new List<MethodInfo>();
            foreach (Assembly asm in assemblies)
            foreach (Type t in asm.GetTypes())
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (attr == null || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                (attr.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? before : after).Add(m);
            }
            foreach (MethodInfo m in before.Concat(after))
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        /// <summary>Runs one frame of 1/60 s.</summary>
        public static void Frame()
        {
            InFrame = true;
            try
            {
                Time.Advance(FrameTime);
                InputSystem.InputState.BeginFrame();

                foreach (MonoBehaviour b in behaviours.ToArray())
                {
                    if (b.started || b.destroyed || !b.isActiveAndEnabled) continue;
                    b.started = true;
                    var m = Lifecycle.For(b.GetType());
                    if (m.StartRoutine != null)
                    {
                        try { b.StartCoroutine(m.StartRoutine(b)); }
                        catch (Exception e) { Debug.LogException(e, b); }
                    }
                    else Lifecycle.Send(b, m.Start);
                }

                foreach (MonoBehaviour b in behaviours.ToArray())
                    if (b.started && b.isActiveAndEnabled) Lifecycle.Send(b, Lifecycle.For(b.GetType()).Update);

                Coroutines.Tick(false);

                foreach (Component c in tickers.ToArray())
                {
                    if (c.destroyed || !c.m_GameObject.activeInHierarchy) continue;
                    try { c.EngineTick(); }
                    catch (Exception e) { Debug.LogException(e, c); }
                }

                foreach (MonoBehaviour b in behaviours.ToArray())
                    if (b.started && b.isActiveAndEnabled) Lifecycle.Send(b, Lifecycle.For(b.GetType()).LateUpdate);

                Coroutines.Tick(true);
                FlushDestroys();
            }
            finally { InFrame = false; }
        }

        /// <summary>Runs frames for the given seconds of game time.</summary>
        public static void Run(float seconds)
        {
            int n = Mathf.CeilToInt(seconds / FrameTime - 1e-4f);
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>Destroys everything and clears the clock, input and event subscribers: an empty world.</summary>
        public static void Reset()
        {
            Resetting?.Invoke();
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.m_Transform.m_Parent == null) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            tickers.Clear();
            pendingDestroy.Clear();
            Coroutines.Clear();
            Time.Reset();
            InputSystem.InputState.Reset();
            Application.ResetForTests();
            RenderSettings.Reset();
            QualitySettings.Reset();
        }

        // ---- registry ----

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Register(Component c)
        {
            if (c.Ticks) tickers.Add(c);
        }

        internal static void RegisterBehaviour(MonoBehaviour b) => behaviours.Add(b);

        internal static IEnumerable<T> FindObjects<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) { yield return g; continue; }
                foreach (Component c in go.components.ToArray())
                    if (!c.destroyed && c is T t) yield return t;
            }
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            pendingDestroy.Add((obj, delay > 0f ? Time.time + delay : 0f));
        }

        static void FlushDestroys()
        {
            if (pendingDestroy.Count == 0) return;
            var due = pendingDestroy.Where(p => p.at <= Time.time).ToList();
            pendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var (obj, _) in due)
                if (!obj.destroyed) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    Lifecycle.Teardown(c);
                    c.destroyed = true;
                    c.m_GameObject?.components.Remove(c);
                    Forget(c);
                    break;
                default:
                    obj.destroyed = true;
                    obj.OnEngineDestroy();
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            var all = new List<GameObject>();
            Collect(go.m_Transform, all);
            foreach (GameObject g in all)
                foreach (Component c in g.components.ToArray())
                    Lifecycle.Disable(c);
            foreach (GameObject g in all)
                foreach (Component c in g.components.ToArray())
                    if (!c.destroyed) Lifecycle.Teardown(c);
            if (go.m_Transform.m_Parent != null) go.m_Transform.m_Parent.m_Children.Remove(go.m_Transform);
            go.m_Transform.m_Parent = null;
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components) { c.destroyed = true; Forget(c); }
                g.destroyed = true;
                objects.Remove(g);
            }
        }

        static void Collect(Transform t, List<GameObject> into)
        {
            into.Add(t.m_GameObject);
            foreach (Transform c in t.m_Children) Collect(c, into);
        }

        static void Forget(Component c)
        {
            if (c is MonoBehaviour b) behaviours.Remove(b);
            if (c.Ticks) tickers.Remove(c);
            c.OnEngineDestroy();
        }
    }
}
