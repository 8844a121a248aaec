// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; UnityEngine.SceneManagement, written from the game's calls.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityStandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    // A handle to a scene that the start registered with Engine.RegisterScene (or the DontDestroyOnLoad scene).
    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal SceneData Data => SceneData.ByHandle(m_Handle);

        public int handle => m_Handle;
        public string name => Data?.name;
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data != null && Data.isLoaded;
        public bool IsValid() => Data != null && (Data.isLoaded || Data.loading);

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            var d = Data;
            if (d != null)
                foreach (var go in d.roots)
                    if (!go.m_Destroyed) list.Add(go);
            return list.ToArray();
        }

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public override string ToString() => name ?? "";
    }

    // Loading runs the builder registered for the name. Called during a frame, LoadScene takes effect at the
    // end of that frame and LoadSceneAsync completes at the end of the next frame.
    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene(SceneLoader.Active.handle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => SceneLoader.Request(sceneName, mode, null);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!SceneLoader.IsRegistered(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            SceneLoader.Request(sceneName, mode, op);
            return op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            var target = scene.Data;
            if (!Object.Alive(go) || target == null) { Debug.LogError("MoveGameObjectToScene: invalid object or scene."); return; }
            if (go.transform.parent != null) { Debug.LogError("Gameobject is not a root in a scene"); return; }
            SceneLoader.MoveRoot(go, target);
        }

        // Each listener runs on its own, so one that throws is logged and the rest still run.
        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode)
        {
            if (sceneLoaded == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> d in sceneLoaded.GetInvocationList()) Guard(() => d(scene, mode));
        }

        internal static void RaiseActiveChanged(Scene from, Scene to)
        {
            if (activeSceneChanged == null) return;
            foreach (UnityAction<Scene, Scene> d in activeSceneChanged.GetInvocationList()) Guard(() => d(from, to));
        }

        static void Guard(Action call)
        {
            try { call(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void ClearListeners()
        {
            sceneLoaded = null;
            activeSceneChanged = null;
        }
    }
}
