// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; Application, Debug and start-up attributes, written from the game's calls.
using System;
using System.Globalization;
using UnityStandIn;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        AfterAssembliesLoaded = 2,
        BeforeSplashScreen = 3,
        SubsystemRegistration = 4
    }

    // Marks a static method that Engine.Boot runs once at start, at the given point.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; set; }
    }

    // A Linux player run headless (no display, as with -batchmode), not linked to a cloud project.
    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string cloudProjectId => "";
        public static string persistentDataPath => Engine.DataPath;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;

        // Runs OnApplicationQuit on every script and asks the driver to stop.
        public static void Quit() => CoreLoop.Quit();

        public static void OpenURL(string url) => CoreLog.WriteLine("[open] " + url);
    }

    // Lines go to standard output as "[log] ...", "[warning] ...", "[error] ..." and to Engine.Logged.
    public static class Debug
    {
        public static void Log(object message) => CoreLog.Write("log", message);
        public static void LogWarning(object message) => CoreLog.Write("warning", message);
        public static void LogError(object message) => CoreLog.Write("error", message);
        public static void LogException(Exception exception) => CoreLog.Write("error", exception);
        public static void LogFormat(string format, params object[] args) => CoreLog.Write("log", Format(format, args));

        public static void Assert(bool condition) { if (!condition) CoreLog.Write("error", "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) CoreLog.Write("error", message); }

        static string Format(string format, object[] args) => string.Format(CultureInfo.InvariantCulture, format ?? "", args ?? new object[0]);
    }
}
