using System;
using ElteRel.Game;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Mr Pool as a friend who is always online: the row at the top of every friends list. Tapping
    /// it plays him at once, on the difficulty chosen last.
    /// </summary>
    public static class MrPoolFriend
    {
        const string Name = "Mr Pool";
        const string Picture = "char:mrpool:casual";

        /// <summary>The whole row is the returned button; it runs <paramref name="onPlay"/>.</summary>
        public static Button Row(Transform parent, Action onPlay, float height)
        {
            var row = UiKit.Panel("MrPool", parent, new Color(UiKit.Primary.r, UiKit.Primary.g, UiKit.Primary.b, 0.22f), 12, true);
            UiKit.Size(row, height);
            var layout = UiKit.Row(row, 10f);
            layout.padding = new RectOffset(10, 10, 6, 6);
            var button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = row;
            if (onPlay != null) button.onClick.AddListener(() => onPlay());

            // The text comes before the picture in the hierarchy, so the row's caption is his name;
            // the picture is moved to the front of the row afterwards.
            float face = Mathf.Max(24f, height - 16f);
            var text = UiKit.Rect("Text", row.transform);
            UiKit.Size(text, face, 0f, 1f);
            var name = UiKit.Label("Name", text, Name, 21, TextAnchor.UpperLeft, UiKit.Cream, FontStyle.Bold);
            UiKit.Anchor(name.rectTransform, new Vector2(0f, 0.5f), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
            string level = DifficultyConfig.Get(GameSession.SelectedDifficulty).displayName;
            var sub = UiKit.Label("Sub", text, "● Always online · plays you on " + level, 16, TextAnchor.LowerLeft, UiKit.Success);
            UiKit.Anchor(sub.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0.5f), Vector2.zero, Vector2.zero);

            var holder = UiKit.Rect("Avatar", row.transform);
            UiKit.Size(holder, face, face);
            holder.SetAsFirstSibling();
            var view = PfpView.Create(holder, Picture, Name, face);
            view.anchorMin = view.anchorMax = new Vector2(0.5f, 0.5f);
            view.anchoredPosition = Vector2.zero;

            var pill = UiKit.Panel("Play", row.transform, UiKit.Primary, 12, false);
            UiKit.Size(pill, Mathf.Min(44f, face), 100f);
            UiKit.Stretch(UiKit.Label("Text", pill.transform, "Play", 19, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold).rectTransform);
            return button;
        }
    }
}
