using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Notifications
{
    /// <summary>
    /// In-app notification store: the source of truth for the bell screen. New entries are
    /// mirrored to the device through PhoneNotifications while the app is not focused.
    /// </summary>
    public static class GameNotifications
    {
        /// <summary>
        /// Beyond 40 entries, the oldest are dropped.
        /// </summary>
        public const int MaxKept = 40;
        /// <summary>
        /// Newest entries are kept at index 0.
        /// </summary>
        private static readonly List<GameNotification> items = new();
        /// <summary>
        /// A missing key reads as enabled.
        /// </summary>
        private const string EnabledKey = "ElteRel.Notifications";

        public static IReadOnlyList<GameNotification> All => items;
        /// <summary>
        /// Counted on every read, over at most MaxKept entries.
        /// </summary>
        public static int Unread
        {
            get
            {
                int n = 0;
                foreach (GameNotification x in items) if (!x.Read) n++;
                return n;
            }
        }
        /// <summary>Push to the device too? (the bell screen itself is always on)</summary>
        public static bool Enabled
        {
            get => PlayerPrefs.GetInt(EnabledKey, 1) != 0;
            // Returns early when unchanged, so Changed fires only on a real change. The value is
            // saved at once.
            set { if (Enabled == value) return; PlayerPrefs.SetInt(EnabledKey, value ? 1 : 0); PlayerPrefs.Save(); Changed?.Invoke(); }
        }

        /// <summary>A fresh one: newest first, capped.</summary>
        public static event Action<GameNotification> Posted;
        public static event Action Changed;

        public static GameNotification Post(NotificationKind kind, string title, string body)
        {
            // Null title or body is stored as empty text.
            GameNotification n = new()
            {
                Kind = kind, Title = title ?? "", Body = body ?? "", At = DateTime.Now,
            };
            items.Insert(0, n);
            while (items.Count > MaxKept) items.RemoveAt(items.Count - 1);
            // Posted fires before Changed, after the cap has been applied.
            Posted?.Invoke(n);
            Changed?.Invoke();
            // Mirror to the device while the app is not focused.
            if (Enabled && !Application.isFocused) PhoneNotifications.ShowNow(n.Title, n.Body);
            return n;
        }
        /// <summary>
        /// GameNotification does not override Equals, so this matches the same instance only.
        /// </summary>
        public static bool Has(GameNotification n) => n != null && items.Contains(n);

        /// <summary>Text changed in place (e.g. a chat line being finished).</summary>
        public static void Updated(GameNotification n)
        {
            // Entries already dropped by the cap or by Clear raise nothing.
            if (n != null && items.Contains(n)) Changed?.Invoke();
        }
        public static void MarkAllRead()
        {
            bool any = false;
            foreach (GameNotification n in items) if (!n.Read) { n.Read = true; any = true; }
            if (any) Changed?.Invoke();
        }
        public static void Clear()
        {
            items.Clear();
            Changed?.Invoke();
        }

        // Resets the static state at the start of every play session, also when domain reload is disabled.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            items.Clear();
            Posted = null;
            Changed = null;
        }

        public static string Ago(DateTime at)
        {
            // Values are truncated: 90 s shows "1 min ago" and 25 h shows "1 d ago". A future time
            // shows "just now".
            TimeSpan d = DateTime.Now - at;
            if (d.TotalMinutes < 1) return "just now";
            if (d.TotalHours < 1) return $"{(int)d.TotalMinutes} min ago";
            if (d.TotalDays < 1) return $"{(int)d.TotalHours} h ago";
            return $"{(int)d.TotalDays} d ago";
        }
    }
}
