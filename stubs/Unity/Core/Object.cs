// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; UnityEngine.Object, written from the game's calls.
using System;
using System.Threading;
using UnityStandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    // A destroyed object compares equal to null and converts to false, as in Unity.
    public class Object
    {
        static int lastInstanceId;

        [NonSerialized] internal int m_InstanceID;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] string m_Name = "";

        public Object() { m_InstanceID = NextInstanceId(); }

        internal static int NextInstanceId() => Interlocked.Increment(ref lastInstanceId);

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => Alive(this) ? name + " (" + GetType().FullName + ")" : "null";

        internal static bool Alive(Object o) => !(o is null) && !o.m_Destroyed;
        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !Alive(x), yNull = !Alive(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => Alive(exists);

        // Destruction happens at the end of the frame (outside a frame: at the end of the next one).
        public static void Destroy(Object obj) => CoreLoop.DestroyLater(obj);
        public static void DestroyImmediate(Object obj) => CoreLoop.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => CoreLoop.DontDestroyOnLoad(target);

        public static Object Instantiate(Object original) => ObjectCloner.Clone(original, null, false);
        public static Object Instantiate(Object original, Transform parent) => ObjectCloner.Clone(original, parent, false);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            ObjectCloner.Clone(original, parent, instantiateInWorldSpace);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);

        // Searches every live GameObject and component (inactive ones only when asked).
        public static T FindObjectOfType<T>() where T : Object => FindFirst<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindFirst<T>(includeInactive);
        public static T FindAnyObjectByType<T>() where T : Object => FindFirst<T>(false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            FindFirst<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T[] FindObjectsOfType<T>() where T : Object => FindArray<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindArray<T>(includeInactive);
        /// <summary>
        /// The sortMode argument is ignored in this stub, so results keep the order
        /// CoreLoop.FindAll returns even for InstanceID, while Unity sorts by instance ID when
        /// InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindArray<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindArray<T>(findObjectsInactive == FindObjectsInactive.Include);

        static T FindFirst<T>(bool includeInactive) where T : Object
        {
            var found = CoreLoop.FindAll(typeof(T), includeInactive, true);
            return found.Count > 0 ? (T)found[0] : null;
        }

        static T[] FindArray<T>(bool includeInactive) where T : Object
        {
            var found = CoreLoop.FindAll(typeof(T), includeInactive);
            var result = new T[found.Count];
            for (int i = 0; i < result.Length; i++) result[i] = (T)found[i];
            return result;
        }
    }
}
