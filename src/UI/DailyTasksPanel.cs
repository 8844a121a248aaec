/*
 * Builds a full-screen dimmed card with three task rows and keeps the live text and bar references
 * in arrays for later updates. Create gives the host its own Canvas and raycaster, runs Build,
 * then hides the dim root. Open shows it and calls Refresh at once, and Update calls Refresh again
 * every frame while it is open. Refresh reads DailyTasks for rows, counts, bars, the reward line
 * and the reset countdown. Close only hides the root, so the same panel is reused each time it
 * opens.
 */
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// The three daily tasks. A fresh set appears every day; finishing one pays one Gem
    /// immediately, not at the end of the day. Refreshes every frame while open so the
    /// player sees the progress land.
    /// </summary>
    public class DailyTasksPanel : MonoBehaviour
    {
        public bool IsOpen => root && root.gameObject.activeSelf;
        public Text RewardText { get; private set; }
        /// <summary>
        /// Sized to three to match the fixed three-row loops in Build and Refresh, so a
        /// DailyTasks.Current list longer than three shows only its first three entries.
        /// </summary>
        public Text[] TaskTexts { get; } = new Text[3];

        /// <summary>
        /// The dim overlay, not the host object; showing and hiding this is what IsOpen, Open and
        /// Close act on.
        /// </summary>
        RectTransform root;
        readonly Image[] fills = new Image[3];
        readonly Text[] counts = new Text[3];
        Text resetText;

        public static DailyTasksPanel Create(Transform canvas)
        {
            var go = new GameObject("DailyTasksPanel", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);

            // Its own sorting order, so it still opens while other full screens are in
            // front of the main menu.
            Canvas ui = go.AddComponent<Canvas>();
            ui.overrideSorting = true;
            ui.sortingOrder = 24;
            go.AddComponent<GraphicRaycaster>();

            var panel = go.AddComponent<DailyTasksPanel>();
            panel.Build();
            // Hides the dim child rather than the host, so the component stays enabled and Update
            // can keep checking IsOpen.
            panel.root.gameObject.SetActive(false);
            return panel;
        }

        void Build()
        {
            Image dim = UiKit.Panel("Dim", transform, new Color(0.010f, 0.012f, 0.014f, 0.82f),
                                    0, raycast: true);
            root = dim.rectTransform;
            UiKit.Stretch(root);

            Image card = UiKit.CardPanel("Card", root);
            UiKit.FitToScreen(card.rectTransform);
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                         new Vector2(-600f, -380f), new Vector2(600f, 380f));

            Text eyebrow = UiKit.Label("Eyebrow", card.transform, "N E W   E V E R Y   D A Y",
                                       18, TextAnchor.UpperLeft, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(eyebrow.rectTransform, new Vector2(0f, 1f), new Vector2(0.7f, 1f),
                         new Vector2(44f, -56f), new Vector2(0f, -28f));

            Text title = UiKit.Heading("Title", card.transform, "Daily Tasks", 54);
            UiKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(0.7f, 1f),
                         new Vector2(40f, -126f), new Vector2(0f, -52f));

            Text subtitle = UiKit.Label("Subtitle", card.transform,
                "Each task pays 1 Gem as soon as it's done. " +
                "They count in matches against Mr Pool and online (not in Practice).",
                19, TextAnchor.UpperLeft, UiKit.Muted);
            UiKit.Anchor(subtitle.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                         new Vector2(44f, -176f), new Vector2(-44f, -128f));

            Button back = UiKit.Button("Back", card.transform, "← Back", Close,
                                       UiKit.ButtonStyle.Ghost, 21);
            UiKit.Anchor(back.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                         new Vector2(-196f, -84f), new Vector2(-40f, -34f));

            for (int i = 0; i < 3; i++)
            {
                // Rows start 200 below the card's top and step down by 132. Each is 116 tall,
                // leaving a 16 gap: row 0 spans -200 to -316 and row 2 spans -464 to -580.
                float y = -200 - i * 132f;
                Image row = UiKit.Panel("Task" + i, card.transform, UiKit.CardLight, 16, raycast: false);
                UiKit.Anchor(row.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                             new Vector2(44f, y - 116f), new Vector2(-44f, y));

                TaskTexts[i] = UiKit.Label("Text", row.transform, "", 26,
                                            TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold);
                UiKit.Anchor(TaskTexts[i].rectTransform, new Vector2(0f, 0.40f), new Vector2(1f, 1f),
                             new Vector2(28f, 0f), new Vector2(-180f, -8f));

                counts[i] = UiKit.Label("Count", row.transform, "", 26,
                                         TextAnchor.MiddleRight, UiKit.Gold, FontStyle.Bold);
                UiKit.Anchor(counts[i].rectTransform, new Vector2(1f, 0.40f), new Vector2(1f, 1f),
                             new Vector2(-170f, 0f), new Vector2(-28f, -8f));

                // Progress bar along the bottom of the row.
                Image track = UiKit.Panel("Track", row.transform, new Color(1f, 1f, 1f, 0.08f),
                                          5, raycast: false);
                UiKit.Anchor(track.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f),
                             new Vector2(28f, 22f), new Vector2(-28f, 36f));
                fills[i] = UiKit.Panel("Fill", track.transform, UiKit.Gold, 5, raycast: false);
                // The fill is anchored from the track's left edge with zero offsets, so its width
                // is just anchorMax.x times the track width; Refresh sets that fraction from the
                // task's progress.
                fills[i].rectTransform.anchorMin = Vector2.zero;
                fills[i].rectTransform.anchorMax = new Vector2(0f, 1f);
                fills[i].rectTransform.offsetMin = fills[i].rectTransform.offsetMax = Vector2.zero;
            }

            RewardText = UiKit.Label("Reward", card.transform, "", 24,
                                      TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold);
            UiKit.Anchor(RewardText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f),
                         new Vector2(44f, 70f), new Vector2(-44f, 130f));

            resetText = UiKit.Label("Reset", card.transform, "", 18,
                                     TextAnchor.MiddleLeft, UiKit.Muted);
            UiKit.Anchor(resetText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f),
                         new Vector2(44f, 28f), new Vector2(-44f, 70f));
        }

        public void Open()
        {
            root.gameObject.SetActive(true);
            transform.SetAsLastSibling();
            // Refreshing here fills the rows on the frame the panel appears instead of leaving
            // them empty until the next Update.
            Refresh();
        }

        public void Close() => root.gameObject.SetActive(false);

        void Update()
        {
            if (IsOpen) Refresh();
        }

        void Refresh()
        {
            var tasks = DailyTasks.Current;
            for (int i = 0; i < 3; i++)
            {
                // Guards a list with fewer than three tasks: missing rows get empty labels, an
                // empty bar and the normal colours.
                bool has = i < tasks.Count;
                DailyTask task = has ? tasks[i] : default;
                TaskTexts[i].text = has ? (task.Done ? "✓  " : "") + DailyTasks.Describe(task) : "";
                TaskTexts[i].color = has && task.Done ? UiKit.Success : UiKit.Cream;
                counts[i].text = has ? $"{task.progress} / {task.target}" : "";
                // The ratio is clamped to 0..1, and Max(1, target) avoids dividing by zero.
                // Progress 3 of target 5 gives 0.6. Progress 7 of 5 clamps to 1. Target 0 divides
                // by 1, so any positive progress fills the bar.
                fills[i].rectTransform.anchorMax =
                    new Vector2(has ? Mathf.Clamp01(task.progress / (float)Mathf.Max(1, task.target)) : 0f, 1f);
                fills[i].color = has && task.Done ? UiKit.Success : UiKit.Gold;
            }

            int done = DailyTasks.DoneCount;
            // When AllDone is true the message is fixed text and does not use DoneCount. Otherwise
            // the collected count comes from DoneCount.
            RewardText.text = DailyTasks.AllDone
                ? "<color=#73D98C>All done today: +3 Gems collected.</color>"
                : "Reward: <color=#9FD8FF>1 Gem per task</color> · " +
                  $"{done} of 3 collected today";

            System.TimeSpan left = DailyTasks.UntilReset;
            // Hours come from TotalHours cast to int, so a span over a day still prints as hours
            // (26 h). Minutes is only the 0–59 part, padded to two digits: 5 h 7 min prints as "5
            // h 07 min".
            resetText.text = $"New tasks in {(int)left.TotalHours} h {left.Minutes:00} min (at midnight).";
        }
    }
}
