// Stand-in for UnityEngine.Object (part of the UnityEngine stand-in, see README): destroyed objects
// compare equal to null, Destroy is deferred to the end of the frame, Instantiate deep-copies.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int nextInstanceId = 1;

        [NonSerialized] internal bool destroyed;
        [NonSerialized] int instanceId = nextInstanceId++;
        string m_Name = string.Empty;

        /// <summary>The object's name; components share their GameObject's name.</summary>
        public virtual string name
        {
            get => m_Name;
            set => m_Name = value ?? string.Empty;
        }

        public int GetInstanceID() => instanceId;

        internal bool IsAlive => !destroyed;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && destroyed;
        }

        public override int GetHashCode() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Frees engine resources; assets override it to release what they hold.</summary>
        internal virtual void OnEngineDestroy() { }

        /// <summary>A copy of an asset for Instantiate; components and GameObjects are cloned by Cloner.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = nextInstanceId++;
            copy.destroyed = false;
            return copy;
        }

        // ---- statics ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            EngineLoop.DestroyNow(obj);
        }

        /// <summary>There is a single scene in the stand-in, so nothing is ever unloaded.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)Cloner.Clone(original, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)Cloner.Clone(original, (position, rotation));
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (T t in EngineLoop.FindObjects<T>(findObjectsInactive == FindObjectsInactive.Include)) return t;
            return null;
        }

        /// <summary>
        /// Unity returns the first object in instance-id order here; this stub instead returns
        /// whatever EngineLoop.FindObjects yields first, the same object FindAnyObjectByType gives,
        /// and inactive objects are always left out.
        /// </summary>
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();

        public static T[] FindObjectsByType<T>() where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>(EngineLoop.FindObjects<T>(findObjectsInactive == FindObjectsInactive.Include));
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return list.ToArray();
        }
    }
}
