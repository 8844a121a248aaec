using ElteRel.Game;
using ElteRel.Net;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// The on-device leaderboard: the player and Mr Pool at each difficulty, ranked by wins over
    /// the plain bot matches played on this device (<see cref="Leaderboard.Rows"/>). Nothing here
    /// goes to a server; the global boards are one tap away when the menu is behind it.
    /// </summary>
    public class LeaderboardScreen : MonoBehaviour
    {
        RectTransform root;
        RectTransform list;
        Text empty;
        Text note;
        Button globalButton;
        MainMenu menu;

        public bool IsOpen => root && root.gameObject.activeSelf;

        public static LeaderboardScreen Create(Transform canvas)
        {
            // Layer 5 is Unity's built-in UI layer.
            var go = new GameObject("Leaderboard", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            // A nested canvas with its own order draws above the menu; it needs its own
            // GraphicRaycaster to receive clicks.
            var c = go.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = 26;
            go.AddComponent<GraphicRaycaster>();
            var screen = go.AddComponent<LeaderboardScreen>();
            screen.menu = canvas ? canvas.GetComponentInParent<MainMenu>() : null;
            screen.Build();
            // Only the dim root is hidden, so the component stays alive while closed.
            screen.root.gameObject.SetActive(false);
            return screen;
        }

        void Build()
        {
            var dim = UiKit.Panel("Dim", transform, new Color(0.010f, 0.012f, 0.014f, 0.86f), raycast: true);
            root = dim.rectTransform;
            UiKit.Stretch(root);

            var card = UiKit.CardPanel("Card", root);
            UiKit.FitToScreen(card.rectTransform, 20f);
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-600f, -420f), new Vector2(600f, 420f));

            UiKit.Anchor(UiKit.Label("Eyebrow", card.transform, "T H I S   D E V I C E", 18, TextAnchor.UpperLeft, UiKit.Gold,
                FontStyle.Bold).rectTransform, new Vector2(0f, 1f), new Vector2(0.6f, 1f), new Vector2(44f, -56f), new Vector2(0f, -28f));
            UiKit.Anchor(UiKit.Heading("Title", card.transform, "Leaderboard", 54, TextAnchor.UpperLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0.6f, 1f), new Vector2(40f, -126f), new Vector2(0f, -52f));
            UiKit.Anchor(UiKit.Label("Subtitle", card.transform,
                "Your matches against Mr Pool on this device, ranked by wins. Mr Pool's row at a level counts the games he won there. " +
                "Online games and story matches don't count here.", 19, TextAnchor.UpperLeft, UiKit.Muted).rectTransform,
                new Vector2(0f, 1f), Vector2.one, new Vector2(44f, -196f), new Vector2(-44f, -132f));

            UiKit.Anchor(UiKit.Button("Back", card.transform, "← Back", Close, UiKit.ButtonStyle.Ghost, 22, 56f).transform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-210f, -96f), new Vector2(-40f, -40f));
            // The way back to the server's boards, the reverse of their "This device" button.
            globalButton = UiKit.Button("Global", card.transform, "Global boards", OpenGlobal, UiKit.ButtonStyle.Plate, 20, 56f);
            UiKit.Anchor(globalButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-420f, -96f), new Vector2(-220f, -40f));
            globalButton.gameObject.SetActive(menu);

            // Column titles over the rows.
            var head = UiKit.Rect("Columns", card.transform);
            UiKit.Anchor(head, new Vector2(0f, 1f), Vector2.one, new Vector2(44f, -236f), new Vector2(-44f, -204f));
            Columns(head, "#", "Player", "Wins", "Played", "Win rate", UiKit.Muted, 16, FontStyle.Bold);

            UiKit.Anchor(UiKit.ScrollList("Rows", card.transform, out list, 8f, 4).transform, Vector2.zero, Vector2.one,
                new Vector2(44f, 100f), new Vector2(-44f, -240f));

            empty = UiKit.Label("Empty", card.transform, "No games against Mr Pool yet. Play one from the menu to start the board.",
                22, TextAnchor.MiddleCenter, UiKit.Muted);
            UiKit.Anchor(empty.rectTransform, Vector2.zero, Vector2.one, new Vector2(80f, 100f), new Vector2(-80f, -240f));

            note = UiKit.Label("Note", card.transform, "", 18, TextAnchor.MiddleLeft, UiKit.Muted);
            UiKit.Anchor(note.rectTransform, Vector2.zero, new Vector2(1f, 0f), new Vector2(44f, 30f), new Vector2(-44f, 90f));
        }

        public void Open()
        {
            root.gameObject.SetActive(true);
            transform.SetAsLastSibling();
            Rebuild();
        }

        public void Close() => root.gameObject.SetActive(false);

        void OpenGlobal()
        {
            if (!menu) return;
            Close();
            // The AI board is the server's view of these same bot games.
            menu.OpenLeaderboards(RankedLeaderboardScreen.Board.Ai);
        }

        void Rebuild()
        {
            UiKit.Clear(list);
            var rows = Leaderboard.Rows();
            empty.gameObject.SetActive(rows.Count == 0);
            for (int i = 0; i < rows.Count; i++) Row(i + 1, rows[i]);
            // Logged in with a server, the same bot games are also reported to the global Wins vs AI board.
            note.text = RankedClient.Available
                ? "Your bot games also count on the global Wins vs AI board while you're logged in."
                : "Log in to also put your wins against the bot on the global boards.";
        }

        void Row(int position, LeaderboardRow r)
        {
            var card = UiKit.Panel("Row " + position, list, r.IsPlayer ? new Color(0.07f, 0.24f, 0.14f, 0.95f) : UiKit.CardLight, 12, false);
            // The player's row carries a second line: the record at each level.
            UiKit.Size(card, height: r.IsPlayer ? 92f : 62f);
            var line = UiKit.Rect("Line", card.transform);
            UiKit.Anchor(line, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -62f), Vector2.zero);
            var name = Columns(line, "#" + position, r.Name, r.Wins.ToString(), r.Played.ToString(), r.WinRateText,
                UiKit.Cream, 22, FontStyle.Bold);
            // The display name is the player's own text, so markup in it shows as typed.
            name.supportRichText = false;
            if (!r.IsPlayer) return;

            var levels = new System.Collections.Generic.List<string>();
            for (int i = 0; i < Difficulties.All.Length && i < r.ByDifficulty.Length; i++)
            {
                var (won, played) = r.ByDifficulty[i];
                if (played > 0) levels.Add($"{DifficultyConfig.Get(Difficulties.All[i]).displayName} {won}/{played}");
            }
            var detail = UiKit.Label("Levels", card.transform, "Won per level: " + string.Join("  ·  ", levels), 17,
                TextAnchor.MiddleLeft, UiKit.Muted);
            UiKit.Anchor(detail.rectTransform, Vector2.zero, new Vector2(1f, 0f), new Vector2(104f, 4f), new Vector2(-16f, 34f));
        }

        /// <summary>One line of the five columns; returns the name's text.</summary>
        static Text Columns(RectTransform parent, string pos, string name, string wins, string played, string rate,
            Color color, int size, FontStyle style)
        {
            UiKit.Anchor(UiKit.Label("Pos", parent, pos, size, TextAnchor.MiddleCenter, pos == "#1" ? UiKit.Gold : color, style).rectTransform,
                Vector2.zero, new Vector2(0f, 1f), new Vector2(8f, 0f), new Vector2(88f, 0f));
            var n = UiKit.Label("Name", parent, name, size, TextAnchor.MiddleLeft, color, style);
            UiKit.Anchor(n.rectTransform, Vector2.zero, new Vector2(0.55f, 1f), new Vector2(104f, 0f), Vector2.zero);
            UiKit.Anchor(UiKit.Label("Wins", parent, wins, size, TextAnchor.MiddleCenter, style == FontStyle.Bold && size > 16 ? UiKit.Gold : color, style).rectTransform,
                new Vector2(0.55f, 0f), new Vector2(0.7f, 1f), Vector2.zero, Vector2.zero);
            UiKit.Anchor(UiKit.Label("Played", parent, played, size, TextAnchor.MiddleCenter, color, FontStyle.Normal).rectTransform,
                new Vector2(0.7f, 0f), new Vector2(0.85f, 1f), Vector2.zero, Vector2.zero);
            UiKit.Anchor(UiKit.Label("Rate", parent, rate, size, TextAnchor.MiddleRight, color, FontStyle.Normal).rectTransform,
                new Vector2(0.85f, 0f), Vector2.one, Vector2.zero, new Vector2(-16f, 0f));
            return n;
        }
    }
}
