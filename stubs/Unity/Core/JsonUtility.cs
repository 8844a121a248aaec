// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; JsonUtility on System.Text.Json, written from the game's calls.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    // Unity's serialization rules: public fields and non-public [SerializeField] ones (not [NonSerialized],
    // not readonly), no properties; nested [Serializable] classes and structs, arrays and List<T>; enums as
    // numbers. Reading keeps the constructor's values for missing keys and ignores unknown ones. Writing
    // gives "" for a null string, [] for a null array or list and {} for a null object.
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var type = obj.GetType();
            if (!IsObjectType(type) && !typeof(Object).IsAssignableFrom(type)) return "{}";
            using var stream = new MemoryStream();
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var w = new Utf8JsonWriter(stream, options)) WriteObject(w, obj, type, 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => FromJson(json, typeof(T)) is T value ? value : default;

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = Create(type);
            Overwrite(json, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            Overwrite(json, objectToOverwrite);
        }

        static void Overwrite(string json, object target)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadInto(doc.RootElement, target, target.GetType(), 0);
            }
        }

        // ---- which fields ----

        static FieldInfo[] Fields(Type type) => fieldCache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Insert(0, b);
            var fields = new List<FieldInfo>();
            foreach (var b in chain)
                foreach (var f in b.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (Serialized(f)) fields.Add(f);
            return fields.ToArray();
        });

        static bool Serialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false)
            && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))
            && Supported(f.FieldType, true);

        static bool Supported(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (allowCollection && t.IsArray && t.GetArrayRank() == 1) return Supported(t.GetElementType(), false);
            if (allowCollection && IsList(t)) return Supported(t.GetGenericArguments()[0], false);
            return IsObjectType(t);
        }

        static bool IsObjectType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsArray || t.IsAbstract || t.IsInterface) return false;
            if (typeof(Delegate).IsAssignableFrom(t) || t.ContainsGenericParameters) return false;
            if (t.Assembly == typeof(Object).Assembly) return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && !IsFramework(t);
        }

        static bool IsFramework(Type t) => t.Assembly == typeof(object).Assembly || (t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static object Create(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);

        // ---- writing ----

        static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            if (obj != null && depth <= MaxDepth)
                foreach (var f in Fields(type))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
                }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
        {
            if (type == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
            if (type == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
            if (type == typeof(float)) { WriteFloat(w, (float)value); return; }
            if (type == typeof(double)) { WriteDouble(w, (double)value); return; }
            if (type.IsEnum) { w.WriteNumberValue(System.Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (type == typeof(char)) { w.WriteNumberValue((char)value); return; }
            if (type == typeof(ulong)) { w.WriteNumberValue((ulong)value); return; }
            if (type.IsPrimitive) { w.WriteNumberValue(System.Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", value is Object o && o ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            if (type.IsArray || IsList(type))
            {
                var elem = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                w.WriteStartArray();
                if (value != null)
                    foreach (var item in (IEnumerable)value) WriteValue(w, item, elem, depth);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, value, type, depth);
        }

        static void WriteFloat(Utf8JsonWriter w, float v)
        {
            if (float.IsFinite(v)) w.WriteNumberValue(v);
            else w.WriteStringValue(float.IsNaN(v) ? "NaN" : v > 0 ? "Infinity" : "-Infinity");
        }

        static void WriteDouble(Utf8JsonWriter w, double v)
        {
            if (double.IsFinite(v)) w.WriteNumberValue(v);
            else w.WriteStringValue(double.IsNaN(v) ? "NaN" : v > 0 ? "Infinity" : "-Infinity");
        }

        // ---- reading ----

        static void ReadInto(JsonElement e, object target, Type type, int depth)
        {
            if (depth > MaxDepth) return;
            var fields = Fields(type);
            foreach (var p in e.EnumerateObject())
            {
                FieldInfo f = null;
                foreach (var candidate in fields)
                    if (candidate.Name == p.Name) f = candidate;
                if (f == null) continue;
                if (Read(p.Value, f.FieldType, f.GetValue(target), depth + 1, out var value)) f.SetValue(target, value);
            }
        }

        // False when the JSON value does not fit the type: the field keeps its value.
        static bool Read(JsonElement e, Type t, object existing, int depth, out object value)
        {
            value = null;
            switch (e.ValueKind)
            {
                case JsonValueKind.Null:
                    if (t.IsValueType) return false;
                    if (t == typeof(string)) return true;
                    if (t.IsArray || IsList(t)) { value = EmptyCollection(t); return true; }
                    return !typeof(Object).IsAssignableFrom(t);
                case JsonValueKind.True:
                case JsonValueKind.False:
                    if (t == typeof(bool)) { value = e.GetBoolean(); return true; }
                    if (t.IsPrimitive && t != typeof(char)) { value = System.Convert.ChangeType(e.GetBoolean() ? 1 : 0, t); return true; }
                    return false;
                case JsonValueKind.Number:
                    return ReadNumber(e, t, out value);
                case JsonValueKind.String:
                    if (t == typeof(string)) { value = e.GetString(); return true; }
                    if (t == typeof(float) || t == typeof(double))
                    {
                        if (!double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return false;
                        value = t == typeof(float) ? (object)(float)d : d;
                        return true;
                    }
                    // An enum name given as a JSON string is parsed here, ignoring case, unlike
                    // Unity's JsonUtility, which reads enums only from numbers.
                    if (t.IsEnum && Enum.TryParse(t, e.GetString(), true, out var en)) { value = en; return true; }
                    return false;
                case JsonValueKind.Array:
                    return ReadArray(e, t, depth, out value);
                case JsonValueKind.Object:
                    if (!IsObjectType(t) || typeof(Object).IsAssignableFrom(t)) return false;
                    var target = existing != null && existing.GetType() == t ? existing : Create(t); // a struct comes boxed
                    ReadInto(e, target, t, depth);
                    value = target;
                    return true;
            }
            return false;
        }

        static bool ReadNumber(JsonElement e, Type t, out object value)
        {
            value = null;
            if (t == typeof(float)) { value = (float)e.GetDouble(); return true; }
            if (t == typeof(double)) { value = e.GetDouble(); return true; }
            if (t == typeof(bool)) { value = e.GetDouble() != 0; return true; }
            if (!t.IsPrimitive && !t.IsEnum) return false;
            object n;
            if (e.TryGetInt64(out long l)) n = l;
            else if (e.TryGetUInt64(out ulong ul)) n = ul;
            else n = (long)Math.Truncate(e.GetDouble());
            try
            {
                value = t.IsEnum ? Enum.ToObject(t, n) : t == typeof(char) ? (char)System.Convert.ToUInt16(n) : System.Convert.ChangeType(n, t, CultureInfo.InvariantCulture);
                return true;
            }
            catch (OverflowException) { return false; }
        }

        static bool ReadArray(JsonElement e, Type t, int depth, out object value)
        {
            value = null;
            if (!t.IsArray && !IsList(t)) return false;
            var elem = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
            var items = new List<object>();
            foreach (var item in e.EnumerateArray())
                items.Add(Read(item, elem, null, depth, out var v) ? v : elem.IsValueType ? Activator.CreateInstance(elem) : null);
            if (t.IsArray)
            {
                var array = Array.CreateInstance(elem, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                value = array;
            }
            else
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items) list.Add(item);
                value = list;
            }
            return true;
        }

        static object EmptyCollection(Type t) => t.IsArray ? Array.CreateInstance(t.GetElementType(), 0) : Activator.CreateInstance(t);
    }
}
