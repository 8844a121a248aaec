using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Play: every way to play on one page, the same modes the carousel's cards offer. A tile opens
    /// its mode; a mode that can't be played now says why and can't be pressed.
    /// </summary>
    public class PlayPanel : MonoBehaviour
    {
        private MainMenu menu;
        private RectTransform root, grid;
        private readonly List<(ModeCarousel.Mode mode, Button tile, Text line)> tiles = new List<(ModeCarousel.Mode, Button, Text)>();

        public bool IsOpen => root && root.gameObject.activeSelf;

        public static PlayPanel Create(Transform canvas, MainMenu menu)
        {
            // Layer 5 is Unity's built-in UI layer.
            var go = new GameObject("PlayPanel", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            var c = go.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = 24;
            go.AddComponent<GraphicRaycaster>();
            var panel = go.AddComponent<PlayPanel>();
            panel.menu = menu;
            panel.Build();
            panel.root.gameObject.SetActive(false);
            return panel;
        }

        public void Open()
        {
            // The tiles are made on the first open, once the menu has built its carousel.
            if (tiles.Count == 0) BuildTiles();
            Refresh();
            root.gameObject.SetActive(true);
            transform.SetAsLastSibling();
        }

        public void Close() => root.gameObject.SetActive(false);

        private void Build()
        {
            var dim = UiKit.Panel("Dim", transform, new Color(0.01f, 0.012f, 0.014f, 0.82f), 0, true);
            root = dim.rectTransform;
            UiKit.Stretch(root);

            var card = UiKit.CardPanel("Card", root);
            UiKit.FitToScreen(card.rectTransform, 20f);
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-580f, -380f), new Vector2(580f, 380f));

            UiKit.Anchor(UiKit.Label("Eyebrow", card.transform, "P L A Y", 18, TextAnchor.UpperLeft, UiKit.Gold, FontStyle.Bold).rectTransform,
                new Vector2(0f, 1f), new Vector2(0.7f, 1f), new Vector2(44f, -56f), new Vector2(0f, -28f));
            UiKit.Anchor(UiKit.Heading("Title", card.transform, "Choose a game", 54, TextAnchor.UpperLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0.7f, 1f), new Vector2(40f, -126f), new Vector2(0f, -52f));
            var back = UiKit.Button("Back", card.transform, "← Back", Close, UiKit.ButtonStyle.Ghost, 22, 56f);
            UiKit.Anchor((RectTransform)back.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-210f, -96f), new Vector2(-40f, -40f));

            grid = UiKit.Rect("Modes", card.transform);
            UiKit.Anchor(grid, Vector2.zero, Vector2.one, new Vector2(44f, 40f), new Vector2(-44f, -150f));
            var layout = grid.gameObject.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(524f, 118f);
            layout.spacing = new Vector2(24f, 16f);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = 2;
            layout.childAlignment = TextAnchor.UpperCenter;
        }

        private void BuildTiles()
        {
            if (!menu || !menu.Carousel) return;
            foreach (var mode in menu.Carousel.Modes)
            {
                var m = mode;
                var tile = UiKit.Button("Mode_" + m.Id, grid, m.Title, () => Choose(m), UiKit.ButtonStyle.Plate, 28, 118f);
                // The title takes the upper half, the tag line the lower; an icon, if any, sits at the left.
                float left = m.Icon ? 104f : 24f;
                var title = tile.GetComponentInChildren<Text>(true);
                title.alignment = TextAnchor.LowerLeft;
                title.fontStyle = FontStyle.Bold;
                UiKit.Anchor(title.rectTransform, new Vector2(0f, 0.5f), Vector2.one, new Vector2(left, 0f), new Vector2(-20f, -10f));
                var line = UiKit.Label("Tag", tile.transform, m.Tag, 19, TextAnchor.UpperLeft, UiKit.Muted);
                UiKit.Anchor(line.rectTransform, Vector2.zero, new Vector2(1f, 0.5f), new Vector2(left, 10f), new Vector2(-20f, -4f));
                if (m.Icon)
                {
                    var icon = UiKit.Rect("Icon", tile.transform).gameObject.AddComponent<RawImage>();
                    icon.texture = m.Icon;
                    icon.color = UiTheme.Brass;
                    icon.raycastTarget = false;
                    UiKit.Anchor(icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(24f, -32f), new Vector2(88f, 32f));
                }
                tiles.Add((m, tile, line));
            }
        }

        private void Refresh()
        {
            foreach (var (mode, tile, line) in tiles)
            {
                string blocked = mode.Blocked?.Invoke();
                string status = mode.Status?.Invoke();
                line.text = blocked ?? (string.IsNullOrEmpty(status) ? mode.Tag : mode.Tag + "  ·  " + status);
                line.color = blocked != null ? UiKit.Danger : UiKit.Muted;
                UiKit.SetInteractable(tile, blocked == null);
            }
        }

        private void Choose(ModeCarousel.Mode mode)
        {
            // Checked again at the tap: the reason may have appeared since the panel opened.
            if (mode.Blocked?.Invoke() != null) { Refresh(); return; }
            Close();
            mode.Open?.Invoke();
        }
    }
}
