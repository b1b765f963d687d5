// Instantiate of the UnityEngine stand-in (see README): copies a hierarchy with its components'
// field values; references into the copied hierarchy point at the copies, others stay shared.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, (Vector3 pos, Quaternion rot)? placement)
        {
            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, placement);
                case Component c:
                {
                    GameObject copy = CloneHierarchy(c.m_GameObject, placement);
                    return copy.components[c.m_GameObject.components.IndexOf(c)];
                }
                default:
                {
                    Object copy = original.CloneAsset();
                    copy.name = original.name + "(Clone)";
                    return copy;
                }
            }
        }

        static GameObject CloneHierarchy(GameObject original, (Vector3 pos, Quaternion rot)? placement)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = Build(original, null, map, pairs);
            root.name = original.name + "(Clone)";
            root.m_ActiveSelf = false;
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
            Transform t = root.m_Transform;
            t.m_LocalPosition = placement?.pos ?? original.m_Transform.position;
            t.m_LocalRotation = placement?.rot ?? original.m_Transform.rotation;
            t.m_LocalScale = original.m_Transform.m_LocalScale;
            foreach (var (_, dst) in pairs) EngineLoop.Register(dst);
            root.m_ActiveSelf = original.m_ActiveSelf;
            Lifecycle.RefreshHierarchy(t);
            return root;
        }

        static GameObject Build(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.m_Transform.GetType());
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.m_Tag = src.m_Tag;
            go.layer = src.layer;
            map[src] = go;
            if (parent != null)
            {
                go.m_Transform.m_Parent = parent;
                parent.m_Children.Add(go.m_Transform);
            }
            map[src.m_Transform] = go.m_Transform;
            pairs.Add((src.m_Transform, go.m_Transform));
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = go;
                go.components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in src.m_Transform.m_Children)
                Build(child.m_GameObject, go.m_Transform, map, pairs);
            return go;
        }

        static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        /// <summary>The fields Instantiate copies: instance fields below UnityEngine.Object, not readonly, not [NonSerialized], not delegates.</summary>
        static List<FieldInfo> FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out var list)) return list;
            list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity copies only serialized fields (public or [SerializeField]) into a
                    // clone; this stub also copies private fields, so a clone takes over its
                    // source's private runtime state as well.
                    if (f.IsInitOnly || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    list.Add(f);
                }
            fieldCache[type] = list;
            return list;
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
            {
                object v = f.GetValue(src);
                if (Copy(v, f.FieldType, map, out object copied)) f.SetValue(dst, copied);
            }
        }

        /// <summary>The value a field of the copy gets; false keeps the copy's own (constructor) value.</summary>
        static bool Copy(object v, Type declared, Dictionary<object, object> map, out object result)
        {
            result = v;
            // A null field stays null in the clone here, while Unity's serializer fills a null
            // field of a [Serializable] class with a new instance.
            if (v == null) return true;
            if (v is Object o) { result = map.TryGetValue(o, out object m) ? m : o; return true; }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return true;
            if (t.IsValueType)
            {
                object boxed = RuntimeCopy(v);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType.IsPrimitive || f.FieldType.IsEnum) continue;
                    if (Copy(f.GetValue(v), f.FieldType, map, out object fv)) f.SetValue(boxed, fv);
                }
                result = boxed;
                return true;
            }
            if (v is Array arr)
            {
                Type et = t.GetElementType();
                var copy = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    if (Copy(arr.GetValue(i), et, map, out object e)) copy.SetValue(e, i);
                result = copy;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = t.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)v)
                    copy.Add(Copy(item, et, map, out object e) ? e : null);
                result = copy;
                return true;
            }
            if (t.IsSerializable && t.GetConstructor(Type.EmptyTypes) != null && !typeof(IEnumerable).IsAssignableFrom(t))
            {
                // Two fields that shared one plain object still share its copy here; Unity's
                // serializer, without [SerializeReference], gives each field a separate copy.
                if (map.TryGetValue(v, out object done)) { result = done; return true; }
                object copy = Activator.CreateInstance(t);
                map[v] = copy;
                CopyFields(v, copy, map);
                result = copy;
                return true;
            }
            return false;
        }

        static object RuntimeCopy(object boxedStruct) =>
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(boxedStruct, null);
    }
}
