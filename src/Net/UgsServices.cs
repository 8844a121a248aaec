using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;

namespace ElteRel.Net
{
    /// <summary>
    /// Thin wrapper over the Unity Gaming Services SDK: one initialize + anonymous
    /// sign-in, shared by everything that needs a Unity Gaming Services token.
    ///
    /// Unity Relay requires Unity Gaming Services (a linked project).
    ///
    /// Authentication is anonymous on purpose: it works headless, needs no sign-in UI,
    /// and Relay only needs the resulting access token. Two instances on one machine
    /// need different profiles (see <see cref="ProfileArg"/>) to hold different player IDs.
    /// </summary>
    public static class UgsServices
    {
        /// <summary>
        /// Optional profile override: `-netProfile &lt;alphanumeric, max 30&gt;`. Without
        /// it the profile is "default".
        /// </summary>
        public const string ProfileArg = "-netProfile";

        /// <summary>How long a whole connection step (setup, entering the lobby) may take.</summary>
        public const float StepTimeoutSeconds = 20f;

        /// <summary>
        /// One shared sign-in task, replaced once it completes, so a failed attempt can be retried.
        /// </summary>
        static Task<string> signingIn;

        /// <summary>False when the project isn't linked to a Unity Cloud project, in which case Relay can't work at all.</summary>
        public static bool IsLinked => !string.IsNullOrEmpty(Application.cloudProjectId);
        public static bool IsSignedIn => UnityServices.State == ServicesInitializationState.Initialized
                                         && AuthenticationService.Instance.IsSignedIn;
        public static string PlayerId => IsSignedIn ? AuthenticationService.Instance.PlayerId : "";
        public static string PlayerName => IsSignedIn ? AuthenticationService.Instance.PlayerName ?? "" : "";

        /// <summary>
        /// Starts services and signs in, once. Concurrent callers (hosting and joining
        /// both need a token) share the same operation. Returns null on success or a
        /// player-readable reason on failure.
        /// </summary>
        public static Task<string> EnsureSignedInAsync()
        {
            if (IsSignedIn) return Task.FromResult((string)null);
            // A completed task is replaced even after success; IsSignedIn above returns early in
            // that case.
            if (signingIn == null || signingIn.IsCompleted) signingIn = SignIn();
            return signingIn;
        }

        static async Task<string> SignIn()
        {
            if (!IsLinked)
                return "Online play needs Unity Relay, and this build isn't linked to a Unity Cloud project. " +
                       "(Developers: link the project in Edit > Project Settings > Services and enable Relay in the Unity Dashboard -- see README.)";
            try
            {
                // Each step is skipped if already done, so a retry after a timeout picks up where
                // the last attempt stopped.
                if (UnityServices.State != ServicesInitializationState.Initialized)
                    await WithTimeout(UnityServices.InitializeAsync(new InitializationOptions().SetProfile(Profile())),
                                      "starting Unity Gaming Services");
                if (!AuthenticationService.Instance.IsSignedIn)
                    await WithTimeout(AuthenticationService.Instance.SignInAnonymouslyAsync(), "signing in to Unity Authentication");
                Debug.Log($"[ElteRel][UGS] Signed in anonymously as {AuthenticationService.Instance.PlayerId} (profile {Profile()})");
                return null;
            }
            catch (Exception e)
            {
                // Failures come back as text and are never thrown.
                return NetSession.Describe(e, false);
            }
        }

        /// <summary>
        /// Sets the player name attached to the anonymous identity. UGS stores names
        /// of the form "name#tag"; an unchanged name is left alone.
        /// </summary>
        public static async Task<string> SyncPlayerNameAsync(string displayName)
        {
            if (!IsSignedIn) return "";
            // Only letters, digits, _ and - are kept: "Ann Lee!" becomes "AnnLee". An empty result
            // becomes "Player", and names are cut to 20 characters.
            string cleaned = Regex.Replace(displayName ?? "", @"[^A-Za-z0-9_-]", "");
            if (cleaned.Length == 0) cleaned = "Player";
            if (cleaned.Length > 20) cleaned = cleaned.Substring(0, 20);
            string current = PlayerName;
            int hash = current.IndexOf('#');
            // Compares the part before '#'; hash > 0 requires that part to be non-empty.
            if (hash > 0 && current.Substring(0, hash) == cleaned) return current;
            try
            {
                return await WithTimeout(AuthenticationService.Instance.UpdatePlayerNameAsync(cleaned), "setting your player name");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ElteRel][UGS] Couldn't set the player name: {e.Message}");
                // On failure the previous name is returned.
                return current;
            }
        }

        public static string Profile()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Stops one short of the end, so the flag needs a value. An invalid value is skipped,
            // and the first valid one wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == ProfileArg && Regex.IsMatch(args[i + 1], "^[A-Za-z0-9_-]{1,30}$")) return args[i + 1];
            return "default";
        }

        /// <summary>
        /// Awaits with a deadline. The UGS SDK's own sign-in has no timeout, so a
        /// stalled network would otherwise leave the menu spinning forever in silence.
        /// </summary>
        public static async Task WithTimeout(Task task, string what)
        {
            // A timeout doesn't cancel the task; it keeps running, and its later outcome isn't
            // observed here.
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(StepTimeoutSeconds))) != task)
                throw new TimeoutException($"Timed out {what}.");
            // Rethrows the task's own exception or cancellation.
            await task;
        }

        public static async Task<T> WithTimeout<T>(Task<T> task, string what)
        {
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(StepTimeoutSeconds))) != task)
                throw new TimeoutException($"Timed out {what}.");
            return await task;
        }

        /// <summary>UGS state is static and a domain reload doesn't rerun initializers.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => signingIn = null;
    }
}
