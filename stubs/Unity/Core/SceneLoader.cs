// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; scenes as builders registered by the start.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityStandIn
{
    internal sealed class SceneData
    {
        static readonly Dictionary<int, SceneData> byHandle = new Dictionary<int, SceneData>();
        static int lastHandle;

        public readonly int handle;
        public string name;
        public int buildIndex;
        public bool isLoaded, loading;
        public readonly List<GameObject> roots = new List<GameObject>();

        public SceneData(string name, int buildIndex)
        {
            handle = ++lastHandle;
            this.name = name;
            this.buildIndex = buildIndex;
            byHandle[handle] = this;
        }

        public static SceneData ByHandle(int handle) => handle != 0 && byHandle.TryGetValue(handle, out var d) ? d : null;
    }

    internal static class SceneLoader
    {
        sealed class LoadRequest
        {
            public string name;
            public LoadSceneMode mode;
            public AsyncOperation operation; // null for LoadScene
            public int readyFrame;
        }

        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static readonly List<string> buildOrder = new List<string>();
        static readonly List<SceneData> loaded = new List<SceneData>();
        static readonly List<LoadRequest> pending = new List<LoadRequest>();
        static SceneData placeholder, dontDestroy;
        static bool loading;

        internal static SceneData Active;
        internal static SceneData Building;
        internal static SceneData Target => Building ?? Active;
        internal static SceneData DontDestroy => dontDestroy;

        static SceneLoader() { ResetScenes(); }

        // Before any scene loads, objects live in an unnamed scene that the first scene takes over.
        internal static void ResetScenes()
        {
            loaded.Clear();
            pending.Clear();
            placeholder = new SceneData("", -1) { isLoaded = true };
            Active = placeholder;
            loaded.Add(placeholder);
            dontDestroy = new SceneData("DontDestroyOnLoad", -1) { isLoaded = true };
            Building = null;
            loading = false;
        }

        internal static void ClearPending() => pending.Clear();

        internal static void Register(string name, Action build)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A scene needs a name.", nameof(name));
            if (!builders.ContainsKey(name)) buildOrder.Add(name);
            builders[name] = build ?? (() => { });
        }

        /// <summary>
        /// Only an exact registered name is found here, while Unity's LoadScene also accepts a
        /// scene's path.
        /// </summary>
        internal static bool IsRegistered(string name) => name != null && builders.ContainsKey(name);

        internal static IEnumerable<GameObject> Roots()
        {
            foreach (var s in loaded)
                foreach (var go in s.roots)
                    if (!go.m_Destroyed) yield return go;
            foreach (var go in dontDestroy.roots)
                if (!go.m_Destroyed) yield return go;
        }

        internal static void MoveRoot(GameObject go, SceneData target)
        {
            if (go.m_Scene == target) return;
            go.m_Scene?.roots.Remove(go);
            go.m_Scene = target;
            target.roots.Add(go);
        }

        internal static void Request(string name, LoadSceneMode mode, AsyncOperation operation)
        {
            if (!IsRegistered(name))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            // A LoadScene call made outside a frame, with no other load running, builds the scene
            // before returning, while in Unity LoadScene never completes during the call and the
            // scene loads in the next frame.
            if (operation == null && !Engine.InFrame && !loading)
            {
                Load(name, mode, false);
                while (!Engine.InFrame && pending.Count > 0 && pending[0].operation == null)
                {
                    var next = pending[0];
                    pending.RemoveAt(0);
                    Load(next.name, next.mode, false);
                }
                return;
            }
            pending.Add(new LoadRequest { name = name, mode = mode, operation = operation, readyFrame = Time.frameCount + 1 });
        }

        // At the end of a frame: LoadScene requests, and LoadSceneAsync requests from an earlier frame.
        internal static void RunPending()
        {
            if (pending.Count == 0) return;
            int frame = Time.frameCount;
            foreach (var r in pending.ToArray())
            {
                if (r.operation != null && (frame < r.readyFrame || !r.operation.allowSceneActivation))
                {
                    r.operation.SetProgress(0.9f);
                    continue;
                }
                pending.Remove(r);
                Load(r.name, r.mode, false);
                r.operation?.Complete();
            }
        }

        // The first scene is the active one from before BeforeSceneLoad on, as in Unity.
        internal static void PrepareBoot(string firstScene)
        {
            if (!ReferenceEquals(Active, placeholder) || !IsRegistered(firstScene)) return;
            placeholder.name = firstScene;
            placeholder.buildIndex = buildOrder.IndexOf(firstScene);
            placeholder.loading = true;
        }

        internal static void Boot(string firstScene) => Load(firstScene, LoadSceneMode.Single, true);

        static void Load(string name, LoadSceneMode mode, bool adoptPlaceholder)
        {
            if (!builders.TryGetValue(name ?? "", out var build))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            bool wasLoading = loading;
            loading = true;
            try
            {
                var previous = Active;
                SceneData scene;
                if (adoptPlaceholder && ReferenceEquals(Active, placeholder) && mode == LoadSceneMode.Single)
                {
                    scene = placeholder;
                    scene.name = name;
                    scene.buildIndex = buildOrder.IndexOf(name);
                    placeholder = null;
                }
                else
                {
                    scene = new SceneData(name, buildOrder.IndexOf(name));
                    if (mode == LoadSceneMode.Single)
                    {
                        foreach (var old in loaded.ToArray()) Unload(old);
                        loaded.Clear();
                        Active = scene;
                    }
                    loaded.Add(scene);
                }
                scene.isLoaded = false;
                scene.loading = true;
                Building = scene;
                CoreLoop.BeginDefer();
                try { build(); }
                catch (Exception e) { Debug.LogException(e); }
                finally
                {
                    Building = null;
                    CoreLoop.EndDefer();
                }
                scene.loading = false;
                scene.isLoaded = true;
                if (mode == LoadSceneMode.Single && !ReferenceEquals(previous, scene))
                    SceneManager.RaiseActiveChanged(new Scene(previous.handle), new Scene(scene.handle));
                SceneManager.RaiseLoaded(new Scene(scene.handle), mode);
            }
            finally { loading = wasLoading; }
        }

        /// <summary>
        /// Nothing here raises a scene-unloaded event, while Unity raises
        /// SceneManager.sceneUnloaded for each scene that a Single load unloads.
        /// </summary>
        static void Unload(SceneData scene)
        {
            foreach (var root in scene.roots.ToArray()) CoreLoop.DestroyNow(root);
            scene.roots.Clear();
            scene.isLoaded = false;
            if (ReferenceEquals(scene, placeholder)) placeholder = null;
        }
    }
}
