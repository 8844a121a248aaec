// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; GameObject, written from the game's calls.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityStandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal bool m_Destroying;
        [NonSerialized] internal SceneData m_Scene; // meaningful for root objects only

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform)) { }

        // A Transform-derived type among the components (RectTransform) becomes the object's transform.
        public GameObject(string name, params Type[] components) : this(name, TransformTypeOf(components))
        {
            if (components == null) return;
            foreach (var t in components)
                if (t != null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        GameObject(string name, Type transformType)
        {
            this.name = name;
            m_Transform = (Transform)CoreLoop.CreateComponent(this, transformType);
            m_Components.Add(m_Transform);
            CoreLoop.RegisterGameObject(this);
        }

        internal static GameObject CreateRaw(string name, Type transformType) => new GameObject(name, transformType);

        static Type TransformTypeOf(Type[] components)
        {
            if (components != null)
                foreach (var t in components)
                    if (t != null && typeof(Transform).IsAssignableFrom(t) && !t.IsAbstract) return t;
            return typeof(Transform);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// Any string is accepted as a tag here, and CompareTag and the tag searches are plain
        /// string comparisons, unlike Unity, which throws when a tag that is not defined in the
        /// project is set or searched for.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored here, unlike Unity, which rejects a layer outside 0 to 31 with an
        /// error.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => m_ActiveSelf;
        public Scene scene => CoreLoop.SceneOf(this);
        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) CoreLoop.Activate(this);
            else CoreLoop.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) { Debug.LogError("AddComponent on a destroyed GameObject."); return null; }
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            foreach (var required in CoreLoop.RequiredComponents(componentType))
                if (GetComponent(required) == null) AddComponent(required);
            var c = CoreLoop.AddComponentRaw(this, componentType);
            if (c != null && activeInHierarchy && c is MonoBehaviour mb) CoreLoop.WakeAndEnable(mb);
            return c;
        }

        // Adding a RectTransform replaces the Transform in place: same parent, children and sibling index.
        Transform ReplaceTransform(Type type)
        {
            var old = m_Transform;
            if (!type.IsSubclassOf(old.GetType())) return old;
            var nt = (Transform)CoreLoop.CreateComponent(this, type);
            if (nt == null) return null;
            nt.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = nt;
            foreach (var child in old.m_Children) { child.m_Parent = nt; nt.m_Children.Add(child); }
            old.m_Children.Clear();
            m_Components[m_Components.IndexOf(old)] = nt;
            m_Transform = nt;
            old.m_Destroyed = true;
            nt.localRotation = old.localRotation;
            nt.localScale = old.localScale;
            nt.localPosition = old.localPosition;
            return nt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_Components)
                if (!c.m_Destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(m_Transform, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(m_Transform, includeInactive, list, false);
            return list.ToArray();
        }

        static bool CollectInChildren<T>(Transform t, bool includeInactive, List<T> list, bool firstOnly)
        {
            var go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (var c in go.m_Components)
                if (!c.m_Destroyed && c is T found)
                {
                    list.Add(found);
                    if (firstOnly) return true;
                }
            foreach (var child in t.m_Children.ToArray())
                if (CollectInChildren(child, includeInactive, list, firstOnly) && firstOnly) return true;
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                var go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.m_Components)
                    if (!c.m_Destroyed && c is T found) return found;
            }
            return default;
        }

        // Active objects only; "a/b" walks a path below an object named "a" ("/a/b": a root named "a").
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rootOnly = name[0] == '/';
            string[] parts = name.Trim('/').Split('/');
            foreach (var go in CoreLoop.LiveGameObjects())
            {
                if (go.name != parts[0] || !go.activeInHierarchy) continue;
                if (rootOnly && go.m_Transform.m_Parent != null) continue;
                if (parts.Length == 1) return go;
                var t = go.m_Transform.Find(string.Join("/", parts, 1, parts.Length - 1));
                if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
            }
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (var go in CoreLoop.LiveGameObjects())
                if (go.tag == tag && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var list = new List<GameObject>();
            foreach (var go in CoreLoop.LiveGameObjects())
                if (go.tag == tag && go.activeInHierarchy) list.Add(go);
            return list.ToArray();
        }

        // A unit primitive with a MeshFilter, a MeshRenderer and a Collider (nothing is drawn).
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // This stub adds a plain Collider and an empty Mesh for every primitive type. Unity
            // adds the engine's built-in mesh and a collider that fits the shape: a BoxCollider
            // for a cube, a SphereCollider for a sphere, a CapsuleCollider for a capsule or
            // cylinder, and a MeshCollider for a plane or quad.
            go.AddComponent<Collider>();
            return go;
        }
    }
}
