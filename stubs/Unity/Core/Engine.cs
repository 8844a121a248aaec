// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; the driver the start and the tests run the game with.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace UnityStandIn
{
    public static class Engine
    {
        static readonly MainThreadContext context = new MainThreadContext();
        static string dataPath;
        static bool dataPathMade;

        // Raised when a frame starts, before any script runs (the input driver takes its per-frame state here).
        public static event Action FrameStarted;

        // Every Debug line: (level "log" | "warning" | "error", message).
        public static event Action<string, string> Logged;

        public static bool InFrame => CoreLoop.InFrame;
        public static bool QuitRequested { get; internal set; }

        // Application.persistentDataPath: the player's --data folder, else ~/.elterel; made on first use.
        public static string DataPath
        {
            get
            {
                var path = dataPath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elterel");
                if (!dataPathMade) { Directory.CreateDirectory(path); dataPathMade = true; }
                return path;
            }
            set
            {
                dataPath = string.IsNullOrEmpty(value) ? null : Path.GetFullPath(value);
                dataPathMade = false;
                PlayerPrefs.Forget();
            }
        }

        public static void RegisterScene(string name, Action build) => SceneLoader.Register(name, build);

        // Installs the main-thread SynchronizationContext, runs the [RuntimeInitializeOnLoadMethod] methods in
        // Unity's order around loading the first scene.
        public static void Boot(string firstScene)
        {
            if (CoreLoop.InFrame) throw new InvalidOperationException("Engine.Boot() was called from inside a frame.");
            context.Install();
            var methods = StartupMethods.Find();
            StartupMethods.Run(methods, RuntimeInitializeLoadType.SubsystemRegistration);
            StartupMethods.Run(methods, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            StartupMethods.Run(methods, RuntimeInitializeLoadType.BeforeSplashScreen);
            SceneLoader.PrepareBoot(firstScene);
            StartupMethods.Run(methods, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneLoader.Boot(firstScene);
            StartupMethods.Run(methods, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        // One frame: FrameStarted, pending Starts, FixedUpdate, Update, Invokes, coroutines, posted continuations,
        // LateUpdate, end-of-frame coroutines, pending destroys, pending scene loads.
        public static void Frame()
        {
            if (CoreLoop.InFrame) throw new InvalidOperationException("Engine.Frame() was called from inside a frame.");
            var previous = context.Enter();
            CoreLoop.InFrame = true;
            try { CoreLoop.RunFrame(context); }
            finally
            {
                CoreLoop.InFrame = false;
                context.Leave(previous);
            }
        }

        // n frames at once (fewer if the game quits).
        public static void Frames(int n)
        {
            for (int i = 0; i < n && !QuitRequested; i++) Frame();
        }

        // ceil(seconds * 60) frames; with realTime, each frame takes at least 1/60 s of wall time.
        public static void Run(float seconds, bool realTime)
        {
            int n = (int)Math.Ceiling(seconds * 60.0 - 1e-6);
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < n && !QuitRequested; i++)
            {
                Frame();
                if (!realTime) continue;
                var wait = TimeSpan.FromSeconds((i + 1) / 60.0) - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
        }

        // Sets a field by name as Unity's scene loading does: private [SerializeField] fields and fields of base
        // classes too; arrays and lists are converted to the field's type.
        public static void SetField(object target, string field, object value)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f == null) continue;
                f.SetValue(target, Convert(value, f.FieldType));
                return;
            }
            throw new ArgumentException("No field '" + field + "' on " + target.GetType().FullName + ".", nameof(field));
        }

        static object Convert(object value, Type to)
        {
            if (value == null) return to.IsValueType ? Activator.CreateInstance(to) : null;
            if (to.IsInstanceOfType(value)) return value;
            if (value is IEnumerable items && !(value is string))
            {
                if (to.IsArray)
                {
                    var elem = to.GetElementType();
                    var list = new List<object>();
                    foreach (var item in items) list.Add(Convert(item, elem));
                    var array = Array.CreateInstance(elem, list.Count);
                    for (int i = 0; i < list.Count; i++) array.SetValue(list[i], i);
                    return array;
                }
                if (to.IsGenericType && to.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var elem = to.GetGenericArguments()[0];
                    var list = (IList)Activator.CreateInstance(to);
                    foreach (var item in items) list.Add(Convert(item, elem));
                    return list;
                }
            }
            if (to.IsEnum) return value is string s ? Enum.Parse(to, s) : Enum.ToObject(to, value);
            return System.Convert.ChangeType(value, to, System.Globalization.CultureInfo.InvariantCulture);
        }

        // For tests: destroys every object (DontDestroyOnLoad ones too), forgets pending work and the loaded
        // scene. Registered scene builders, the clocks and the data path stay.
        public static void Reset()
        {
            if (CoreLoop.InFrame) throw new InvalidOperationException("Engine.Reset() was called from inside a frame.");
            var previous = context.Enter();
            try
            {
                CoreLoop.ResetAll();
                context.Clear();
                QuitRequested = false;
                PlayerPrefs.Forget();
                GUIUtility.systemCopyBuffer = "";
            }
            finally { context.Leave(previous); }
        }

        // Every root GameObject: the loaded scene's, then the DontDestroyOnLoad ones, in order.
        public static GameObject[] Roots() => new List<GameObject>(SceneLoader.Roots()).ToArray();

        internal static void RaiseFrameStarted()
        {
            var handlers = FrameStarted;
            if (handlers == null) return;
            foreach (Action d in handlers.GetInvocationList())
            {
                try { d(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void RaiseLogged(string level, string message)
        {
            var handlers = Logged;
            if (handlers == null) return;
            foreach (Action<string, string> d in handlers.GetInvocationList())
            {
                try { d(level, message); }
                catch (Exception) { }
            }
        }
    }

    // Unity's main-thread context: Post queues work that runs during the frame (after the coroutines),
    // Send runs inline on the main thread.
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback callback, object state, ManualResetEventSlim done)> queue =
            new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();
        int mainThread = -1;

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state, null));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == mainThread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                queue.Enqueue((d, state, done));
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void Install()
        {
            mainThread = Environment.CurrentManagedThreadId;
            SetSynchronizationContext(this);
        }

        // Makes this the calling thread's context for a while (the thread that drives frames is the main one).
        internal SynchronizationContext Enter()
        {
            mainThread = Environment.CurrentManagedThreadId;
            var previous = Current;
            if (!ReferenceEquals(previous, this)) SetSynchronizationContext(this);
            return previous;
        }

        internal void Leave(SynchronizationContext previous)
        {
            if (!ReferenceEquals(previous, this)) SetSynchronizationContext(previous);
        }

        // Runs what was queued before this call; work queued meanwhile waits for the next frame.
        internal void RunPosted()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
            {
                try { item.callback(item.state); }
                catch (Exception e) { Debug.LogException(e); }
                finally { item.done?.Set(); }
            }
        }

        internal void Clear()
        {
            while (queue.TryDequeue(out var item)) item.done?.Set();
        }
    }

    // Finds and runs the [RuntimeInitializeOnLoadMethod] static methods of the game's assemblies.
    internal static class StartupMethods
    {
        static List<(MethodInfo, RuntimeInitializeLoadType)> cached;
        static int cachedAssemblies;

        // Cached while no assembly has been loaded since the last search.
        internal static List<(MethodInfo method, RuntimeInitializeLoadType when)> Find()
        {
            LoadReferences();
            int count = AppDomain.CurrentDomain.GetAssemblies().Length;
            if (cached != null && count == cachedAssemblies) return cached;
            var found = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || IsFramework(asm.GetName().Name)) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var type in types)
                {
                    if (type == null || type.ContainsGenericParameters) continue;
                    foreach (var m in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) found.Add((m, attr.loadType));
                    }
                }
            }
            cachedAssemblies = count;
            return cached = found;
        }

        internal static void Run(List<(MethodInfo method, RuntimeInitializeLoadType when)> methods, RuntimeInitializeLoadType when)
        {
            foreach (var (m, w) in methods)
            {
                if (w != when) continue;
                try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // The entry assembly's references (and theirs) are loaded first, so that their methods are found.
        static void LoadReferences()
        {
            var seen = new HashSet<string>();
            var todo = new Queue<Assembly>();
            var entry = Assembly.GetEntryAssembly();
            if (entry != null) todo.Enqueue(entry);
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                if (!asm.IsDynamic && !IsFramework(asm.GetName().Name)) todo.Enqueue(asm);
            while (todo.Count > 0)
            {
                var asm = todo.Dequeue();
                if (!seen.Add(asm.FullName)) continue;
                foreach (var reference in asm.GetReferencedAssemblies())
                {
                    if (IsFramework(reference.Name) || seen.Contains(reference.FullName)) continue;
                    try { todo.Enqueue(Assembly.Load(reference)); }
                    catch (Exception) { }
                }
            }
        }

        static bool IsFramework(string name) =>
            name == null || name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft.", StringComparison.Ordinal)
            || name == "mscorlib" || name == "netstandard" || name.StartsWith("xunit", StringComparison.Ordinal)
            || name.StartsWith("testhost", StringComparison.Ordinal) || name.StartsWith("NuGet", StringComparison.Ordinal);
    }

    // Debug's output: a line on standard output per message, then Engine.Logged.
    internal static class CoreLog
    {
        static readonly object gate = new object();

        internal static void Write(string level, object message)
        {
            string text = message is Exception e ? Describe(e) : message?.ToString() ?? "Null";
            WriteLine("[" + level + "] " + text);
            Engine.RaiseLogged(level, text);
        }

        internal static void WriteLine(string line)
        {
            lock (gate)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        static string Describe(Exception e) => e.ToString();
    }
}
