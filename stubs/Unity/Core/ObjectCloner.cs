// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; Instantiate's copying by Unity's serialization rules.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    // Game types copy their public and [SerializeField] fields; stand-in types copy every instance field.
    // [NonSerialized] and readonly fields are never copied (the copy keeps its constructor's value), nor are
    // the engine's own bookkeeping fields. Object references into the copied hierarchy point at the copies;
    // [Serializable] objects, arrays and List<T> are copied deeply by the same rules.
    internal static class ObjectCloner
    {
        const int MaxDepth = 10;
        static readonly Assembly standIn = typeof(Object).Assembly;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();
        static readonly ConcurrentDictionary<Type, bool> plainStructs = new ConcurrentDictionary<Type, bool>();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, parent, worldPositionStays, out _);
                case Component c:
                    if (c.gameObject == null) throw new ArgumentException("The component to instantiate has no GameObject.");
                    CloneHierarchy(c.gameObject, parent, worldPositionStays, out var map);
                    return (Object)map[c];
                case ScriptableObject so:
                    return CloneScriptable(so);
                default:
                    return CloneAsset(original);
            }
        }

        static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldPositionStays, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var root = CopyObject(src, null, map, pairs);
            foreach (var (s, d) in pairs)
            {
                d.hideFlags = s.hideFlags;
                if (s is Transform st)
                {
                    var dt = (Transform)d;
                    dt.m_LocalPosition = st.m_LocalPosition;
                    dt.m_LocalRotation = st.m_LocalRotation;
                    dt.m_LocalScale = st.m_LocalScale;
                }
                if (s is Behaviour sb) ((Behaviour)d).m_Enabled = sb.m_Enabled;
                CopyFields(s, d, map, 0);
            }
            root.name = src.name + "(Clone)";

            var rt = root.m_Transform;
            var srcT = src.m_Transform;
            if (parent != null)
            {
                rt.Relink(parent);
                if (worldPositionStays)
                {
                    rt.rotation = srcT.rotation;
                    Vector3 lossy = srcT.lossyScale, pl = parent.lossyScale;
                    rt.localScale = new Vector3(pl.x == 0f ? 0f : lossy.x / pl.x, pl.y == 0f ? 0f : lossy.y / pl.y, pl.z == 0f ? 0f : lossy.z / pl.z);
                    rt.position = srcT.position;
                }
            }
            else if (srcT.m_Parent != null)
            {
                rt.localRotation = srcT.rotation;
                rt.localPosition = srcT.position;
            }

            if (root.activeInHierarchy) CoreLoop.Activate(root);
            return root;
        }

        static GameObject CopyObject(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var dst = GameObject.CreateRaw(src.name, src.m_Transform.GetType());
            dst.tag = src.tag;
            dst.layer = src.layer;
            dst.hideFlags = src.hideFlags;
            dst.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = dst;
            map[src.m_Transform] = dst.m_Transform;
            pairs.Add((src.m_Transform, dst.m_Transform));
            foreach (var c in src.m_Components.ToArray())
            {
                if (c.m_Destroyed || c is Transform) continue;
                var d = CoreLoop.AddComponentRaw(dst, c.GetType());
                if (d == null) continue;
                map[c] = d;
                pairs.Add((c, d));
            }
            if (parent != null) dst.m_Transform.Relink(parent);
            foreach (var child in src.m_Transform.m_Children.ToArray())
                if (!child.m_Destroyed) CopyObject(child.m_GameObject, dst.m_Transform, map, pairs);
            return dst;
        }

        static ScriptableObject CloneScriptable(ScriptableObject src)
        {
            var copy = (ScriptableObject)Activator.CreateInstance(src.GetType(), true);
            copy.hideFlags = src.hideFlags;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [src] = copy };
            CopyFields(src, copy, map, 0);
            copy.name = src.name + "(Clone)";
            CoreLoop.WakeScriptable(copy);
            return copy;
        }

        // Other assets (materials, textures, meshes, ...): a memberwise copy whose arrays and lists are its own.
        static Object CloneAsset(Object src)
        {
            var copy = src.ShallowCopy();
            copy.m_InstanceID = Object.NextInstanceId();
            copy.m_Destroyed = false;
            for (var t = src.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var v = f.GetValue(src);
                    if (v is Array a) f.SetValue(copy, a.Clone());
                    else if (v != null && IsList(v.GetType())) f.SetValue(copy, Activator.CreateInstance(v.GetType(), v));
                }
            copy.name = src.name + "(Clone)";
            return copy;
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static bool IsEngineBase(Type t) =>
            MessageTable.IsEngineBase(t) || t == typeof(Transform) || t == typeof(GameObject) || t == typeof(ValueType);

        static FieldInfo[] Fields(Type declaring) => fieldCache.GetOrAdd(declaring, t =>
        {
            bool ownType = t.Assembly == standIn;
            var list = new List<FieldInfo>();
            foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false) && (ownType || f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
                    list.Add(f);
            return list.ToArray();
        });

        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            for (var t = src.GetType(); t != null && !IsEngineBase(t); t = t.BaseType)
                foreach (var f in Fields(t))
                    if (Copy(f.GetValue(src), map, depth, out var value)) f.SetValue(dst, value);
        }

        // False when the value is not copied (delegates, collections other than arrays and List<T>,
        // non-serializable classes): the copy keeps its own value.
        static bool Copy(object v, Dictionary<object, object> map, int depth, out object value)
        {
            value = v;
            if (v == null) return true;
            if (v is Object o) { if (map.TryGetValue(o, out var mapped)) value = mapped; return true; }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return true;
            if (depth >= MaxDepth || v is Delegate || v is MemberInfo) return false;
            // Arrays nested in arrays or lists (int[][], List<int[]>) are copied deeply here by
            // the same recursion, while Unity's serializer does not serialize nested collections
            // and so leaves such a field out of the clone.
            if (t.IsArray)
            {
                if (t.GetArrayRank() != 1) return false;
                var a = (Array)v;
                var elem = t.GetElementType();
                var copy = Array.CreateInstance(elem, a.Length);
                for (int i = 0; i < a.Length; i++)
                    if (Copy(a.GetValue(i), map, depth + 1, out var item)) copy.SetValue(item, i);
                value = copy;
                return true;
            }
            if (IsList(t))
            {
                var list = (IList)v;
                var elem = t.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(t, list.Count);
                foreach (var x in list)
                    copy.Add(Copy(x, map, depth + 1, out var item) ? item : elem.IsValueType ? Activator.CreateInstance(elem) : null);
                value = copy;
                return true;
            }
            if (t.Assembly != standIn && !(t.IsDefined(typeof(SerializableAttribute), false) && !IsFramework(t))) return false;
            if (t.IsValueType)
            {
                if (IsPlainStruct(t)) return true;
                CopyFields(v, v, map, depth + 1); // v is a boxed copy already
                return true;
            }
            bool plainConstructor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
            if (!plainConstructor && t.Assembly == standIn) return false; // the copy's constructor made its own
            // The copy is built from the value's runtime type, so a derived instance stays
            // derived; Unity's serializer, without [SerializeReference], stores a plain
            // serializable field by its declared type, so a derived instance comes back as the
            // declared type.
            var instance = plainConstructor ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, instance, map, depth + 1);
            value = instance;
            return true;
        }

        static bool IsFramework(Type t) => t.Assembly == typeof(object).Assembly || (t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);

        // A struct with no reference-typed field anywhere inside copies by value.
        static bool IsPlainStruct(Type t) => plainStructs.GetOrAdd(t, type =>
        {
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var ft = f.FieldType;
                if (!ft.IsValueType || (!ft.IsPrimitive && !ft.IsEnum && ft != type && !IsPlainStruct(ft))) return false;
            }
            return true;
        });
    }
}
