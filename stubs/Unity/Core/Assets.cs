// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; ScriptableObject, TextAsset, Resources, GUIUtility, written from the game's calls.
using System;
using UnityStandIn;

namespace UnityEngine
{
    // Awake and OnEnable run on creation; OnDisable and OnDestroy when it is destroyed.
    public class ScriptableObject : Object
    {
        [NonSerialized] internal bool m_Awoken, m_EnableCalled;

        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject type.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            CoreLoop.WakeScriptable(so);
            return so;
        }
    }

    public class TextAsset : Object
    {
        readonly string content;

        public TextAsset() : this("") { }
        public TextAsset(string text) { content = text ?? ""; }

        public string text => content;
    }

    // No assets ship with the stand-in: every load finds nothing, and the game's built-in fallbacks apply.
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
        public static void UnloadAsset(Object assetToUnload) { }
    }

    // The clipboard lives in memory.
    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
