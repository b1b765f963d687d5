// Stand-in for Unity's JsonUtility (part of the UnityEngine stand-in, see README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>
    /// JSON with Unity's serializer rules, on top of System.Text.Json: an object's public instance
    /// fields and its non-public ones marked [SerializeField] are written (never properties,
    /// static, readonly, const or [NonSerialized] fields), if their type is serializable:
    /// primitives, strings, enums (as numbers), [Serializable] classes and structs, and 1-D arrays
    /// or List&lt;T&gt; of those. Dictionaries, nested collections and UnityEngine.Object
    /// references are skipped. Null strings and collections are written as "" and [].
    /// Reading builds the object with its default constructor, so fields missing from the
    /// JSON keep their initialisers; unknown JSON members are ignored.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions compact = MakeOptions(false);
        static readonly JsonSerializerOptions pretty = MakeOptions(true);
        static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            CheckDocument(json);
            try
            {
                return JsonSerializer.Deserialize(json, type, compact);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        /// <summary>Reads the JSON into an existing object: only the fields present in the JSON change.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            CheckDocument(json);
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = false });
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                foreach (FieldInfo f in SerializedFields(objectToOverwrite.GetType()))
                {
                    if (doc.RootElement.TryGetProperty(f.Name, out JsonElement value))
                        f.SetValue(objectToOverwrite, value.Deserialize(f.FieldType, compact));
                }
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        static void CheckDocument(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON parse error: The document is empty.");
        }

        static JsonSerializerOptions MakeOptions(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(UnityContract);
            return new JsonSerializerOptions
            {
                TypeInfoResolver = resolver,
                WriteIndented = indented,
                IndentSize = 4,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                MaxDepth = 64,
            };
        }

        /// <summary>Replaces System.Text.Json's property-based contract with Unity's field-based one.</summary>
        static void UnityContract(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            foreach (FieldInfo field in SerializedFields(info.Type))
            {
                FieldInfo f = field;
                JsonPropertyInfo p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                Type ft = f.FieldType;
                if (ft == typeof(string))
                    p.Get = o => f.GetValue(o) ?? "";
                else if (ft.IsArray)
                    p.Get = o => f.GetValue(o) ?? Array.CreateInstance(ft.GetElementType(), 0);
                else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
                    p.Get = o => f.GetValue(o) ?? Activator.CreateInstance(ft);
                else
                    p.Get = o => f.GetValue(o);
                // Structs are deserialised boxed, so SetValue on the box works for them too.
                p.Set = (o, v) => f.SetValue(o, v);
                info.Properties.Add(p);
            }
            Type t = info.Type;
            if (!t.IsAbstract && !t.IsInterface && info.CreateObject == null)
            {
                // Like Unity, build with the (possibly non-public) default constructor so field
                // initialisers run; without one, start from an uninitialised object.
                try { info.CreateObject = () => Create(t); }
                catch (InvalidOperationException) { /* converter builds it another way */ }
            }
        }

        static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        /// <summary>The fields Unity would serialise, base class first, in declaration order.</summary>
        static FieldInfo[] SerializedFields(Type type) => fieldCache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (Type c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType)
                chain.Insert(0, c);
            var result = new List<FieldInfo>();
            var names = new HashSet<string>();
            foreach (Type c in chain)
            {
                foreach (FieldInfo f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (!IsSerializableType(f.FieldType, true)) continue;
                    if (names.Add(f.Name)) result.Add(f);
                }
            }
            return result.ToArray();
        });

        static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t == typeof(string) || t.IsEnum) return true;
            if (t.IsArray)
                return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            if (t.IsAbstract || t.IsInterface || t.IsPointer || t.IsByRef || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)) return false;
            if (IsEngineObject(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>UnityEngine.Object references are written by instance id in Unity; this stand-in skips them.</summary>
        static bool IsEngineObject(Type t)
        {
            for (Type c = t; c != null; c = c.BaseType)
                if (c.FullName == "UnityEngine.Object") return true;
            return false;
        }
    }
}
