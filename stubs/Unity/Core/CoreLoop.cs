// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; the lifecycle of scripts and objects and the frame's phases.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityStandIn
{
    // The message methods a script type declares (found by name on the type and its bases, public or not),
    // and its execution order from [DefaultExecutionOrder].
    internal sealed class MessageTable
    {
        static readonly ConcurrentDictionary<Type, MessageTable> cache = new ConcurrentDictionary<Type, MessageTable>();

        /// <summary>
        /// Only these nine messages are looked up, so this stub never calls a script's other Unity
        /// messages, such as OnGUI, OnValidate or the collision and trigger callbacks.
        /// </summary>
        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit;
        public int Order;

        public static MessageTable For(Type type) => cache.GetOrAdd(type, Build);

        static MessageTable Build(Type type)
        {
            var attr = type.GetCustomAttribute<DefaultExecutionOrder>(true);
            return new MessageTable
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"),
                FixedUpdate = Find(type, "FixedUpdate"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"),
                OnApplicationQuit = Find(type, "OnApplicationQuit"),
                Order = attr?.order ?? 0
            };
        }

        internal static bool IsEngineBase(Type t) =>
            t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(ScriptableObject)
            || t == typeof(UnityEngine.Object) || t == typeof(object);

        static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t != null && !IsEngineBase(t); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == 0) return m;
            return null;
        }
    }

    internal static class CoreLoop
    {
        public const float FrameSeconds = 1f / 60f;
        // Waits end a little early so that float seconds and summed frame times meet on the expected frame.
        internal const double TimeEpsilon = 1e-5;

        // Clocks (see Time).
        internal static int FrameCount;
        internal static double GameTime, UnscaledTime;
        internal static float DeltaTime = FrameSeconds, TimeScale = 1f;
        internal static bool InFrame;

        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>(); // by (execution order, creation)
        static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> deferred = new List<MonoBehaviour>();
        static readonly List<PendingDestroy> pendingDestroys = new List<PendingDestroy>();
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        static readonly ConcurrentDictionary<Type, Type[]> required = new ConcurrentDictionary<Type, Type[]>();
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> namedMethods = new ConcurrentDictionary<(Type, string), MethodInfo>();
        static long sequence;
        static int deferDepth;
        static bool anyDied;

        [ThreadStatic] static GameObject constructingFor;
        internal static GameObject ConstructingFor => constructingFor;

        struct PendingDestroy
        {
            public UnityEngine.Object obj;
            public int frame;
        }

        sealed class InvokeEntry
        {
            public MonoBehaviour owner;
            public string method;
            public double due;
            public bool cancelled;
        }

        // ---- creation ----

        internal static Component CreateComponent(GameObject go, Type type)
        {
            var previous = constructingFor;
            constructingFor = go;
            try { return (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            catch (Exception e) when (e is MissingMethodException || e is MemberAccessException) { Debug.LogException(e); return null; }
            finally { constructingFor = previous; }
        }

        // Adds the component without running any message.
        internal static Component AddComponentRaw(GameObject go, Type type)
        {
            var c = CreateComponent(go, type);
            if (c == null) return null;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb) AddBehaviour(mb);
            return c;
        }

        static void AddBehaviour(MonoBehaviour mb)
        {
            mb.m_Messages = MessageTable.For(mb.GetType());
            mb.m_Sequence = ++sequence;
            int i = behaviours.Count;
            while (i > 0 && RunsAfter(behaviours[i - 1], mb)) i--;
            behaviours.Insert(i, mb);
        }

        static bool RunsAfter(MonoBehaviour a, MonoBehaviour b) =>
            a.m_Messages.Order > b.m_Messages.Order || (a.m_Messages.Order == b.m_Messages.Order && a.m_Sequence > b.m_Sequence);

        static int CompareOrder(MonoBehaviour a, MonoBehaviour b) => RunsAfter(a, b) ? 1 : RunsAfter(b, a) ? -1 : 0;

        internal static Type[] RequiredComponents(Type type) => required.GetOrAdd(type, t =>
        {
            var list = new List<Type>();
            foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (rt != null && rt != t && !list.Contains(rt)) list.Add(rt);
            return list.ToArray();
        });

        internal static void RegisterGameObject(GameObject go)
        {
            gameObjects.Add(go);
            go.m_Scene = TargetScene;
            go.m_Scene.roots.Add(go);
        }

        internal static SceneData TargetScene => SceneLoader.Target;

        internal static Scene SceneOf(GameObject go)
        {
            var root = go.m_Transform.root.m_GameObject;
            return new Scene(root.m_Scene?.handle ?? 0);
        }

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            foreach (var go in gameObjects.ToArray())
                if (!go.m_Destroyed) yield return go;
        }

        internal static List<UnityEngine.Object> FindAll(Type type, bool includeInactive, bool firstOnly = false)
        {
            var found = new List<UnityEngine.Object>();
            if (type == null) return found;
            bool wantObject = type == typeof(GameObject) || type == typeof(UnityEngine.Object);
            bool wantComponents = typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(UnityEngine.Object);
            foreach (var go in gameObjects)
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (wantObject) found.Add(go);
                if (wantComponents)
                    foreach (var c in go.m_Components)
                        if (!c.m_Destroyed && type.IsInstanceOfType(c)) found.Add(c);
                if (firstOnly && found.Count > 0) break;
            }
            return found;
        }

        // ---- messages ----

        internal static object Call(UnityEngine.Object target, MethodInfo method)
        {
            if (method == null) return null;
            try { return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        // Awake once, then OnEnable when enabled, for a script whose object is active in the hierarchy.
        // While a scene builder runs, both wait until it returns, as Unity's scene loading does.
        internal static void WakeAndEnable(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) return;
            if (deferDepth > 0)
            {
                if (!mb.m_Deferred) { mb.m_Deferred = true; deferred.Add(mb); }
                return;
            }
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Call(mb, mb.m_Messages.Awake);
                if (mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) return;
            }
            if (mb.m_Enabled && !mb.m_EnableCalled) Enable(mb);
        }

        static void Enable(MonoBehaviour mb)
        {
            mb.m_EnableCalled = true;
            if (!mb.m_StartCalled && !mb.m_StartQueued) { mb.m_StartQueued = true; pendingStarts.Add(mb); }
            Call(mb, mb.m_Messages.OnEnable);
        }

        static void Disable(MonoBehaviour mb)
        {
            mb.m_EnableCalled = false;
            Call(mb, mb.m_Messages.OnDisable);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || mb.m_GameObject == null) return;
            if (mb.m_Enabled)
            {
                if (mb.m_Awoken && !mb.m_EnableCalled && mb.m_GameObject.activeInHierarchy) Enable(mb);
            }
            else if (mb.m_EnableCalled) Disable(mb);
        }

        // The object became active in the hierarchy: wake and enable the scripts below it.
        internal static void Activate(GameObject go)
        {
            var list = new List<MonoBehaviour>();
            CollectActive(go.m_Transform, list);
            foreach (var mb in list) WakeAndEnable(mb);
        }

        static void CollectActive(Transform t, List<MonoBehaviour> list)
        {
            var go = t.m_GameObject;
            if (!go.m_ActiveSelf || go.m_Destroyed) return;
            foreach (var c in go.m_Components)
                if (c is MonoBehaviour mb && !mb.m_Destroyed) list.Add(mb);
            foreach (var child in t.m_Children) CollectActive(child, list);
        }

        static void CollectAll(Transform t, List<MonoBehaviour> list, List<GameObject> objects)
        {
            objects?.Add(t.m_GameObject);
            foreach (var c in t.m_GameObject.m_Components)
                if (c is MonoBehaviour mb && !mb.m_Destroyed) list.Add(mb);
            foreach (var child in t.m_Children) CollectAll(child, list, objects);
        }

        // The object became inactive in the hierarchy: OnDisable, and its scripts' coroutines stop.
        internal static void Deactivate(GameObject go)
        {
            var list = new List<MonoBehaviour>();
            CollectAll(go.m_Transform, list, null);
            foreach (var mb in list)
                if (mb.m_EnableCalled && !mb.m_GameObject.activeInHierarchy) Disable(mb);
            foreach (var mb in list)
                if (!mb.m_GameObject.activeInHierarchy) CoroutineScheduler.StopAll(mb);
        }

        internal static void BeginDefer() => deferDepth++;

        internal static void EndDefer()
        {
            if (--deferDepth > 0) return;
            deferDepth = 0;
            while (deferred.Count > 0)
            {
                var batch = deferred.ToArray();
                deferred.Clear();
                Array.Sort(batch, CompareOrder);
                foreach (var mb in batch)
                {
                    mb.m_Deferred = false;
                    WakeAndEnable(mb);
                }
            }
        }

        internal static void WakeScriptable(ScriptableObject so)
        {
            var m = MessageTable.For(so.GetType());
            so.m_Awoken = true;
            Call(so, m.Awake);
            if (so.m_Destroyed) return;
            so.m_EnableCalled = true;
            Call(so, m.OnEnable);
        }

        // ---- destruction ----

        internal static void DestroyLater(UnityEngine.Object obj)
        {
            if (!UnityEngine.Object.Alive(obj)) return;
            pendingDestroys.Add(new PendingDestroy { obj = obj, frame = InFrame ? FrameCount : FrameCount + 1 });
        }

        internal static void DestroyNow(UnityEngine.Object obj)
        {
            if (!UnityEngine.Object.Alive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead. Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    var m = MessageTable.For(so.GetType());
                    if (so.m_EnableCalled) { so.m_EnableCalled = false; Call(so, m.OnDisable); }
                    if (so.m_Awoken) { so.m_Awoken = false; Call(so, m.OnDestroy); }
                    so.m_Destroyed = true;
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroying) return;
            var scripts = new List<MonoBehaviour>();
            var objects = new List<GameObject>();
            CollectAll(go.m_Transform, scripts, objects);
            foreach (var o in objects) o.m_Destroying = true;
            foreach (var mb in scripts)
                if (mb.m_EnableCalled) Disable(mb);
            foreach (var mb in scripts)
            {
                CoroutineScheduler.StopAll(mb);
                CancelInvoke(mb, null);
            }
            foreach (var mb in scripts)
                if (mb.m_Awoken && !mb.m_Destroyed) Call(mb, mb.m_Messages.OnDestroy);

            var t = go.m_Transform;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else go.m_Scene?.roots.Remove(go);
            t.m_Parent = null;

            scripts.Clear();
            objects.Clear();
            CollectAll(t, scripts, objects);
            foreach (var o in objects)
            {
                o.m_Destroyed = true;
                foreach (var c in o.m_Components)
                {
                    c.m_Destroyed = true;
                    if (c is MonoBehaviour mb) CoroutineScheduler.StopAll(mb);
                }
            }
            anyDied = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.m_EnableCalled) Disable(mb);
                CoroutineScheduler.StopAll(mb);
                CancelInvoke(mb, null);
                if (mb.m_Awoken && !mb.m_Destroyed) Call(mb, mb.m_Messages.OnDestroy);
                anyDied = true;
            }
            c.m_GameObject?.m_Components.Remove(c);
            c.m_Destroyed = true;
        }

        static void RunDestroys()
        {
            for (int pass = 0; pass < 16 && pendingDestroys.Count > 0; pass++)
            {
                var due = new List<UnityEngine.Object>();
                var keep = new List<PendingDestroy>();
                foreach (var p in pendingDestroys)
                    if (FrameCount >= p.frame) due.Add(p.obj);
                    else keep.Add(p);
                if (due.Count == 0) break;
                pendingDestroys.Clear();
                pendingDestroys.AddRange(keep);
                foreach (var o in due) DestroyNow(o);
            }
        }

        internal static void DontDestroyOnLoad(UnityEngine.Object target)
        {
            var go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (!UnityEngine.Object.Alive(go)) return;
            if (go.m_Transform.m_Parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            SceneLoader.MoveRoot(go, SceneLoader.DontDestroy);
        }

        // ---- Invoke ----

        internal static MethodInfo FindNamed(Type type, string name) => namedMethods.GetOrAdd((type, name), key =>
        {
            for (var t = key.Item1; t != null && !MessageTable.IsEngineBase(t); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.Name == key.Item2 && !m.IsGenericMethodDefinition && m.GetParameters().Length == 0) return m;
            return null;
        });

        static void InvokeByName(MonoBehaviour target, string methodName)
        {
            var m = methodName == null ? null : FindNamed(target.GetType(), methodName);
            if (m == null)
            {
                Debug.LogError("Trying to Invoke method: " + target.GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }
            Call(target, m);
        }

        internal static void AddInvoke(MonoBehaviour owner, string methodName, float time) =>
            invokes.Add(new InvokeEntry { owner = owner, method = methodName, due = GameTime + Math.Max(0f, time) - TimeEpsilon });

        internal static void CancelInvoke(MonoBehaviour owner, string methodName)
        {
            foreach (var e in invokes)
                if (ReferenceEquals(e.owner, owner) && (methodName == null || e.method == methodName)) e.cancelled = true;
            invokes.RemoveAll(e => e.cancelled);
        }

        static void RunInvokes()
        {
            foreach (var e in invokes.ToArray())
            {
                if (e.cancelled) continue;
                if (!UnityEngine.Object.Alive(e.owner)) { e.cancelled = true; continue; }
                if (GameTime < e.due) continue;
                e.cancelled = true;
                InvokeByName(e.owner, e.method);
            }
            invokes.RemoveAll(e => e.cancelled);
        }

        // ---- quitting ----

        internal static void Quit()
        {
            if (Engine.QuitRequested) return;
            foreach (var mb in behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_Awoken) Call(mb, mb.m_Messages.OnApplicationQuit);
            Engine.QuitRequested = true;
        }

        // ---- the frame ----

        internal static void RunFrame(MainThreadContext context)
        {
            // Every clock advances by exactly a sixtieth of a second per frame, with game time
            // scaled by TimeScale, whereas Unity measures the real time that passed between
            // frames.
            FrameCount++;
            UnscaledTime += 1.0 / 60.0;
            DeltaTime = FrameSeconds * TimeScale;
            GameTime += TimeScale / 60.0;
            CoroutineScheduler.pastEndOfFrame = false;

            Engine.RaiseFrameStarted();
            RunStarts();
            // FixedUpdate runs exactly once per frame here, and no physics or rendering step
            // follows it; Unity runs FixedUpdate zero or more times per frame to keep pace with
            // its fixed timestep.
            RunMessage(m => m.FixedUpdate);
            RunMessage(m => m.Update);
            RunInvokes();
            CoroutineScheduler.RunFrame();
            context.RunPosted();
            RunMessage(m => m.LateUpdate);
            CoroutineScheduler.RunEndOfFrame();
            RunDestroys();
            SceneLoader.RunPending();
            Compact();
        }

        static void RunStarts()
        {
            if (pendingStarts.Count == 0) return;
            var batch = pendingStarts.ToArray();
            pendingStarts.Clear();
            Array.Sort(batch, CompareOrder);
            foreach (var mb in batch)
            {
                mb.m_StartQueued = false;
                if (mb.m_Destroyed || mb.m_StartCalled || !mb.m_EnableCalled) continue;
                mb.m_StartCalled = true;
                if (Call(mb, mb.m_Messages.Start) is IEnumerator routine) CoroutineScheduler.Start(mb, routine);
            }
        }

        static void RunMessage(Func<MessageTable, MethodInfo> pick)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (mb.m_Destroyed || !mb.m_StartCalled || !mb.m_EnableCalled) continue;
                var m = pick(mb.m_Messages);
                if (m != null) Call(mb, m);
            }
        }

        static void Compact()
        {
            if (!anyDied) return;
            anyDied = false;
            behaviours.RemoveAll(b => b.m_Destroyed);
            gameObjects.RemoveAll(g => g.m_Destroyed);
        }

        // Destroys every object (OnDisable/OnDestroy run) and forgets all pending work.
        internal static void ResetAll()
        {
            deferDepth = 0;
            deferred.Clear();
            SceneLoader.ClearPending();
            for (int pass = 0; pass < 8; pass++)
            {
                var roots = gameObjects.FindAll(g => !g.m_Destroyed && g.m_Transform.m_Parent == null);
                if (roots.Count == 0) break;
                foreach (var root in roots) DestroyNow(root);
            }
            foreach (var go in gameObjects)
            {
                go.m_Destroyed = true;
                foreach (var c in go.m_Components) c.m_Destroyed = true;
            }
            gameObjects.Clear();
            behaviours.Clear();
            pendingStarts.Clear();
            pendingDestroys.Clear();
            invokes.Clear();
            CoroutineScheduler.Clear();
            SceneLoader.ResetScenes();
            SceneManager.ClearListeners();
            TimeScale = 1f;
            DeltaTime = FrameSeconds;
            anyDied = false;
        }
    }
}
