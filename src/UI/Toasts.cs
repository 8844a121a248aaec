/*
 * Stacks short message pills in a column anchored near the top centre. Show picks a background by
 * kind, builds a pill that sizes to its text, records it, and keeps only the four newest. Update
 * fades each pill in and out by unscaled time and destroys it when its life ends. The entries list
 * and the pill objects under the stack stay paired through Remove, which destroys the object and
 * drops its entry.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI {
    /// <summary>Small message pills that fade in and out.</summary>
    public class Toasts : MonoBehaviour {
        public enum Kind { Info, Good, Warning, Ability }

        /// <summary>
        /// Born is in unscaled time and Life is in seconds, so fades keep running while the game is
        /// paused or time-scaled.
        /// </summary>
        struct Entry {
            public RectTransform Rect;
            public CanvasGroup Group;
            public float Born;
            public float Life;
        }

        readonly List<Entry> entries = new List<Entry>();
        RectTransform stack;

        /// <summary>The newest message, for tests and anything that wants to echo it.</summary>
        public string Last { get; private set; } = "";

        public static Toasts Create(Transform parent) {
            var rt = UiKit.Rect("Toasts", parent);
            UiKit.Anchor(rt, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(-420f, -490f), new Vector2(420f, -266f));

            var t = rt.gameObject.AddComponent<Toasts>();
            t.stack = rt;

            var col = UiKit.Column(rt, 8f, 0, TextAnchor.UpperCenter, true);
            col.childForceExpandWidth = false;
            return t;
        }

        public void Show(string message, Kind kind = Kind.Info, float seconds = 3.2f) {
            // Null or empty messages are ignored, and so is everything before Create assigns the
            // stack. Last is not updated in those cases.
            if (string.IsNullOrEmpty(message) || !stack) return;
            Last = message;

            Color bg;
            switch (kind) {
                case Kind.Good:    bg = new Color(0.06f, 0.24f, 0.13f, 0.95f); break;
                case Kind.Warning: bg = new Color(0.30f, 0.12f, 0.06f, 0.95f); break;
                case Kind.Ability: bg = new Color(0.08f, 0.10f, 0.26f, 0.95f); break;
                default:           bg = new Color(0.08f, 0.09f, 0.10f, 0.94f); break;
            }

            var pill = UiKit.Panel("Toast", stack, bg, 12, false);
            var olane = pill.gameObject.AddComponent<Outline>();
            olane.effectColor = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.35f);

            var size = pill.gameObject.AddComponent<ContentSizeFitter>();
            size.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            size.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var lay = UiKit.Row(pill, spacing: 0f, anchor: TextAnchor.MiddleCenter);
            lay.padding = new RectOffset(22, 22, 10, 10);

            var label = UiKit.Label("Text", pill.transform, message, 21, TextAnchor.MiddleCenter, UiKit.Cream);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;

            var pg = pill.gameObject.AddComponent<CanvasGroup>();
            // Pills do not block raycasts, so clicks pass through to the table beneath.
            pg.blocksRaycasts = false;

            // After adding, index 0 (the oldest pill) is removed until no more than four remain.
            entries.Add(new Entry {
                Rect = pill.rectTransform, Group = pg, Born = Time.unscaledTime, Life = seconds,
            });
            while (entries.Count > 4) Remove(0);
        }

        void Update() {
            // The loop walks backward so that RemoveAt does not skip the entry that follows.
            for (int i = entries.Count - 1; i >= 0; i--) {
                var e = entries[i];
                // A pill destroyed elsewhere is dropped from the list without a second Destroy.
                if (!e.Rect) { entries.RemoveAt(i); continue; }

                float age = Time.unscaledTime - e.Born;
                float fade = 0.15f;
                // The pill fades in over 0.15 s and out over its last 0.4 s. With Life 3.2, age
                // 0.075 gives 0.5 × 1 = 0.5, and age 3.0 gives 1 × 0.2/0.4 = 0.5. At age 3.2 or
                // later the alpha is 0 and the pill is removed.
                float alpha = Mathf.Clamp01(age / fade) * Mathf.Clamp01((e.Life - age) / 0.4f);
                e.Group.alpha = alpha;

                if (age >= e.Life) Remove(i);
            }
        }

        void Remove(int i) {
            // Destroys the object only if it still exists, and removes the entry either way.
            if (entries[i].Rect) Object.Destroy(entries[i].Rect.gameObject);
            entries.RemoveAt(i);
        }
    }
}
