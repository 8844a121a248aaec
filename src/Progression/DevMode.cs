using System;
using System.IO;
using UnityEngine;

namespace ElteRel.Progression
{
    /// <summary>
    /// Development accounting: unlimited balances and a separate, resettable local
    /// save. It is active only in builds compiled with <see cref="Define"/> and
    /// launched with <see cref="LaunchArg"/>, so a release binary changes none of it.
    ///
    /// It changes no monetisation truth: the server still checks real purchases.
    /// </summary>
    public static class DevMode
    {
        /// <summary>The compile gate, and the scripting define that drives it.</summary>
        public const string Define = "ELTEREL_DEV";
        public const string LaunchArg = "-devMode";
        public const string SaveFileName = "elterel-player-dev.json";

        private static bool? fromCommandLine;
        private static bool forcedForTests;

        /// <summary>True only when the build was compiled with the define.</summary>
        public static bool CompiledIn
        {
#if ELTEREL_DEV
            get => true;
#else
            get => false;
#endif
        }

        /// <summary>Only builds with the define; nothing else can turn it on.</summary>
        public static bool IsActive
        {
            get
            {
                if (forcedForTests) return true;
                if (!CompiledIn) return false;
                return fromCommandLine ??= HasLaunchArg();
            }
        }

        /// <summary>Whether the process was launched with <see cref="LaunchArg"/>.</summary>
        private static bool HasLaunchArg()
        {
            foreach (var arg in Environment.GetCommandLineArgs())
                if (arg == LaunchArg) return true;
            return false;
        }

        /// <summary>Separate sandbox file: a personal account is never touched.</summary>
        public static string SavePath =>
            System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, SaveFileName);

        /// <summary>Overwrite the save with a fresh one and reload it.</summary>
        public static bool ResetDevSave()
        {
            if (!IsActive) return false;
            PlayerDataService.Store.Write(UnityEngine.JsonUtility.ToJson(PlayerDataService.Defaults.CreateNew(), true));
            PlayerDataService.Reload();
            return true;
        }

        /// <summary>Tests: clear the cached flag and any forcing.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            fromCommandLine = null;
            forcedForTests = false;
        }
    }
}
