// Stand-in for Unity's engine API (JsonUtility, Resources, Application), written for this project; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>Which fields Unity would serialize: public or [SerializeField], not static, readonly or [NonSerialized].</summary>
    static class Serial
    {
        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        internal static bool IsObjectCollection(Type t) =>
            (t.IsArray && typeof(Object).IsAssignableFrom(t.GetElementType())) ||
            (IsList(t) && typeof(Object).IsAssignableFrom(t.GetGenericArguments()[0]));

        internal static bool IsSerializableClass(Type t) =>
            t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsInterface &&
            !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);

        /// <summary>A type Unity can store in a field: primitives, enums, strings, [Serializable] classes and structs,
        /// one level of array or List of those, and (when allowed) engine Objects.</summary>
        internal static bool Storable(Type t, bool allowObjects, bool inCollection = false)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return allowObjects;
            if (t.IsArray) return !inCollection && t.GetArrayRank() == 1 && Storable(t.GetElementType(), allowObjects, true);
            if (IsList(t)) return !inCollection && Storable(t.GetGenericArguments()[0], allowObjects, true);
            return IsSerializableClass(t);
        }
    }

    /// <summary>Unity's JSON rules on System.Text.Json: serialized fields only (no properties), enums as numbers,
    /// engine Object fields left out; null strings and lists are written empty.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_Compact = Options(false), s_Pretty = Options(true);

        static JsonSerializerOptions Options(bool pretty)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(UseUnityFields);
            return new JsonSerializerOptions
            {
                TypeInfoResolver = resolver,
                WriteIndented = pretty,
                IndentSize = 4,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            };
        }

        static void UseUnityFields(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            var chain = new List<Type>();
            for (var t = info.Type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object); t = t.BaseType)
                chain.Insert(0, t);
            var seen = new HashSet<string>();
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serial.IsSerialized(f) || !Serial.Storable(f.FieldType, false) || !seen.Add(f.Name)) continue;
                    var field = f;
                    var p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                    p.Get = o => field.GetValue(o) ?? EmptyFor(field.FieldType);
                    p.Set = field.SetValue;
                    info.Properties.Add(p);
                }
            var type = info.Type;
            if (type.IsValueType || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) != null) return;
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes) != null)
                info.CreateObject = () => Activator.CreateInstance(type, true);
            else
                info.CreateObject = () => RuntimeHelpers.GetUninitializedObject(type);
        }

        static object EmptyFor(Type t) =>
            t == typeof(string) ? "" : t.IsArray ? Array.CreateInstance(t.GetElementType(), 0) : t.IsGenericType ? Activator.CreateInstance(t) : null;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? s_Pretty : s_Compact);

        public static T FromJson<T>(string json)
        {
            if (typeof(Object).IsAssignableFrom(typeof(T)))
                throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{typeof(T).Name}'.");
            return string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, s_Compact);
        }

        /// <summary>Sets only the fields present in the JSON; the rest (and engine Object fields) keep their values.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            var info = s_Compact.GetTypeInfo(objectToOverwrite.GetType());
            using var doc = JsonDocument.Parse(json);
            foreach (var member in doc.RootElement.EnumerateObject())
            {
                var p = info.Properties.FirstOrDefault(x => x.Name == member.Name);
                if (p != null) p.Set(objectToOverwrite, member.Value.Deserialize(p.PropertyType, s_Compact));
            }
        }
    }

    public static class Resources
    {
        /// <summary>Reads Resources/&lt;path&gt;/*.json beside the program (by file name) into new instances named for their files.</summary>
        private static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>();

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Resources", path.Replace('/', Path.DirectorySeparatorChar));
            // Only ScriptableObject types stored as .json files beside the program load here, and
            // any other T gives an empty array; Unity's LoadAll reads assets built into the player
            // and also returns prefabs, textures and other asset types.
            if (!Directory.Exists(dir) || !typeof(ScriptableObject).IsAssignableFrom(typeof(T)) || typeof(T).IsAbstract)
                return new T[0];
            var result = new List<T>();
            foreach (var file in Directory.GetFiles(dir, "*.json").OrderBy(Path.GetFileName, StringComparer.Ordinal))
            {
                // Like Unity's assets, a file loads once: later loads hand back the same instance.
                if (Loaded.TryGetValue(file, out var asset) && asset != null)
                {
                    if (asset is T same) result.Add(same);
                    continue;
                }
                var so = ScriptableObject.Make(typeof(T));
                so.name = Path.GetFileNameWithoutExtension(file);
                try { JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so); }
                catch (Exception e)
                {
                    Debug.LogError($"Resources.LoadAll: {Path.GetFileName(file)}: {e.Message}");
                    continue;
                }
                ScriptableObject.Wake(so);
                Loaded[file] = so;
                result.Add((T)(Object)so);
            }
            return result.ToArray();
        }
    }

    public static class Application
    {
        /// <summary>$BRARINIX_DATA if set, else ~/.local/share/Brarinix; created on first use.</summary>
        public static string persistentDataPath
        {
            get
            {
                // Unity builds this path per platform from the company and product names and reads
                // no environment variable.
                var dir = Environment.GetEnvironmentVariable("BRARINIX_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Brarinix");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Only sets PlayerLoop.QuitRequested; Unity's Quit shuts down the running player and is
        /// ignored in the Editor.
        /// </summary>
        public static void Quit() => PlayerLoop.QuitRequested = true;
    }
}
