using UnityEngine;

namespace ElteRel.Notifications
{
    /// <summary>
    /// Created on mobile platforms after the first scene loads; forwards the app's focus changes
    /// and quitting to PhoneNotifications.
    /// </summary>
    public sealed class NotificationsDriver : MonoBehaviour
    {
        /// <summary>
        /// Runs once after the first scene load, on mobile only.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (!Application.isMobilePlatform) return;
            GameObject go = new GameObject("NotificationsDriver");
            // Survives scene changes so pause and quit callbacks keep arriving.
            DontDestroyOnLoad(go);
            go.AddComponent<NotificationsDriver>();
        }

        private void Start()
        {
            PhoneNotifications.RequestPermission();
            // Clears anything scheduled by the previous session.
            PhoneNotifications.OnReturn();
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused) PhoneNotifications.OnLeave();
            else PhoneNotifications.OnReturn();
        }

        /// <summary>
        /// Quitting schedules the plan just like pausing.
        /// </summary>
        private void OnApplicationQuit()
        {
            PhoneNotifications.OnLeave();
        }
    }
}
