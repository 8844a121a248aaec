/*
 * Shows the notification log from GameNotifications as a full-screen inbox overlay. Create adds
 * the component on its own sorting canvas, builds the fixed layout once and hides it. Open shows
 * the overlay, regenerates every row from GameNotifications.All, then marks the log read, so
 * unread highlighting reflects the state before opening. Friend-request and message rows close the
 * panel and ask a MainMenu to show the friends screen.
 */
namespace ElteRel.UI
{
    using ElteRel.Notifications;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// The in-game inbox. Lists the notification log as a readable feed.
    /// </summary>
    public class NotificationsPanel : MonoBehaviour
    {
        /// <summary>
        /// The dimmed backdrop; its active state is the open/closed flag that IsOpen reports and
        /// Open/Close toggle, while the component's own GameObject stays active.
        /// </summary>
        private RectTransform root;
        private RectTransform list;
        private Text empty;

        public bool IsOpen => root != null && root.gameObject.activeSelf;
        public RectTransform List => list;

        /// <summary>
        /// Must run before Open or Close, because Build assigns root, list and empty. Override
        /// sorting with order 25 draws this canvas above canvases with a lower sorting order.
        /// </summary>
        public static NotificationsPanel Create(Transform canvas)
        {
            var go = new GameObject("NotificationsPanel", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            var c = go.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = 25;
            go.AddComponent<GraphicRaycaster>();
            var panel = go.AddComponent<NotificationsPanel>();
            panel.Build();
            panel.root.gameObject.SetActive(false);
            return panel;
        }

        private void Build()
        {
            // raycast is true so the backdrop catches clicks and stops them reaching UI behind the
            // open inbox.
            var dim = UiKit.Panel("Dim", transform, new Color(0.010f, 0.012f, 0.014f, 0.82f), raycast: true);
            root = dim.rectTransform;
            UiKit.Stretch(root);

            var card = UiKit.CardPanel("Card", root);
            UiKit.FitToScreen(card.rectTransform, 20f);
            // Centred card of 1120 by 760 units, from offsets of ±560 and ±380 around the middle
            // anchor.
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-560f, -380f), new Vector2(560f, 380f));

            var eyebrow = UiKit.Label("Eyebrow", card.transform, "I N B O X", 18, TextAnchor.UpperLeft, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(eyebrow.rectTransform, new Vector2(0f, 1f), new Vector2(0.7f, 1f), new Vector2(44f, -56f), new Vector2(0f, -28f));
            var title = UiKit.Heading("Title", card.transform, "Notifications", 54, TextAnchor.UpperLeft);
            UiKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(0.7f, 1f), new Vector2(40f, -126f), new Vector2(0f, -52f));

            var back = UiKit.Button("Back", card.transform, "← Back", Close, UiKit.ButtonStyle.Ghost, fontSize: 22, height: 56f);
            UiKit.Anchor(back.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-210f, -96f), new Vector2(-40f, -40f));

            // Rows are parented to list; the scroll area is inset 44 at each side, 110 at the
            // bottom (above the Clear row at 34–92) and 146 at the top (below the title).
            var scroll = UiKit.ScrollList("List", card.transform, out list, spacing: 10f);
            UiKit.Anchor(scroll.transform as RectTransform, Vector2.zero, Vector2.one,
                new Vector2(44f, 110f), new Vector2(-44f, -146f));

            // Placed over the same region as the scroll list and shown by Rebuild only when the
            // log is empty.
            empty = UiKit.Label("Empty", card.transform, "Nothing new. Friend requests, messages, daily tasks and rewards show up here.", 22,
                TextAnchor.MiddleCenter, UiKit.Muted);
            UiKit.Anchor(empty.rectTransform, Vector2.zero, Vector2.one, new Vector2(80f, 110f), new Vector2(-80f, -146f));

            // Rebuilds straight after clearing so the feed empties and the empty message appears
            // without reopening.
            var clear = UiKit.Button("Clear", card.transform, "Clear all", () =>
            {
                GameNotifications.Clear();
                Rebuild();
            }, UiKit.ButtonStyle.Plate, fontSize: 22, height: 58f);
            UiKit.Anchor(clear.transform as RectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(44f, 34f), new Vector2(284f, 92f));

            var note = UiKit.Label("Setting", card.transform, "Banners and phone reminders can be switched off in Settings.", 18,
                TextAnchor.MiddleLeft, UiKit.Muted);
            UiKit.Anchor(note.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(310f, 34f), new Vector2(-44f, 92f));
        }

        public void Open()
        {
            root.gameObject.SetActive(true);
            // Moves the panel after its siblings so it draws on top of them.
            transform.SetAsLastSibling();
            // Rebuild runs before MarkAllRead; swapping them would draw every row with the read
            // colour.
            Rebuild();
            GameNotifications.MarkAllRead();
        }

        public void Close() => root.gameObject.SetActive(false);

        private void Rebuild()
        {
            // Rows are destroyed and regenerated on each call, so no row state carries over
            // between openings.
            UiKit.Clear(list);
            var all = GameNotifications.All;
            empty.gameObject.SetActive(all.Count == 0);

            foreach (var n in all)
            {
                // Read items use CardLight; unread ones get a green tint.
                var row = UiKit.Panel("Item", list, n.Read ? UiKit.CardLight : new Color(0.13f, 0.20f, 0.15f, 0.95f), 14, raycast: true);
                UiKit.Size(row, height: 92f);

                var dot = UiKit.Panel("Kind", row.transform, KindColor(n.Kind));
                dot.sprite = UiKit.Circle;
                UiKit.Anchor(dot.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(22f, -9f), new Vector2(40f, 9f));

                var t = UiKit.Label("Title", row.transform, n.Title, 23, TextAnchor.LowerLeft, UiKit.Cream, FontStyle.Bold);
                UiKit.Anchor(t.rectTransform, new Vector2(0f, 0.5f), new Vector2(1f, 1f), new Vector2(58f, 0f), new Vector2(-170f, -10f));

                var b = UiKit.Label("Body", row.transform, n.Body, 19, TextAnchor.UpperLeft, UiKit.Muted);
                // Truncate cuts long bodies off inside the 92-unit row instead of letting text
                // spill past it.
                b.verticalOverflow = VerticalWrapMode.Truncate;
                UiKit.Anchor(b.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0.5f), new Vector2(58f, 8f), new Vector2(-24f, -2f));

                var ago = UiKit.Label("Ago", row.transform, GameNotifications.Ago(n.At), 17, TextAnchor.UpperRight, UiKit.Muted);
                UiKit.Anchor(ago.rectTransform, new Vector2(1f, 0.5f), new Vector2(1f, 1f), new Vector2(-160f, 0f), new Vector2(-24f, -12f));

                // Friend / message notifications route to the friends screen.
                if (n.Kind == NotificationKind.FriendRequest || n.Kind == NotificationKind.Message)
                {
                    // Only these two kinds get a Button, so other rows react to no click.
                    var btn = row.gameObject.AddComponent<Button>();
                    btn.targetGraphic = row;
                    // If no MainMenu is found, the panel still closes and nothing else happens.
                    btn.onClick.AddListener(() => { Close(); FindAnyObjectByType<MainMenu>()?.OpenFriends(); });
                }
            }
        }

        /// <summary>
        /// Invite shares the gold dot with friend and message items but gets no click action; kinds
        /// not listed fall back to Muted.
        /// </summary>
        private static Color KindColor(NotificationKind k) => k switch
        {
            NotificationKind.Reward => UiKit.Success,
            NotificationKind.DailyTasks => new Color(0.62f, 0.85f, 1f),
            NotificationKind.FriendRequest or NotificationKind.Message or NotificationKind.Invite => UiKit.Gold,
            _ => UiKit.Muted
        };
    }
}
