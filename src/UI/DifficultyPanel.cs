/*
 * Builds a dimmed overlay with one card per difficulty level, and a component that shrinks a rect
 * to fit its parent. Create builds the whole layout once and leaves it hidden. Open clears the
 * last pick, rewrites every card's details text through Describe, and then shows the overlay. A
 * Play button goes through Choose, which takes only the first pick per opening, stores it in
 * GameSession and runs the callback. FitInParent rescales its own rect whenever its size or its
 * parent's size changes.
 */
using System;
using System.Collections.Generic;
using ElteRel.Game;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Pick a level for the opponent. Choosing one stores it in
    /// <see cref="GameSession.SelectedDifficulty"/> and runs the supplied callback.
    /// </summary>
    public class DifficultyPanel : MonoBehaviour
    {
        /// <summary>
        /// The dim backdrop, a child of this object; IsOpen, Open and Close show or hide it while
        /// the component itself stays active.
        /// </summary>
        private RectTransform root;
        /// <summary>
        /// Both maps are keyed by level and filled by LevelCard during Build; Refresh rewrites the
        /// details texts each time Open runs.
        /// </summary>
        private readonly Dictionary<Difficulty, Button> playButtons = new Dictionary<Difficulty, Button>();
        private readonly Dictionary<Difficulty, Text> details = new Dictionary<Difficulty, Text>();
        private Action<Difficulty> onChoose;

        /// <summary>
        /// Unity's bool test on root is false before Build assigns it or after it is destroyed, so
        /// IsOpen is false rather than throwing.
        /// </summary>
        public bool IsOpen => root && root.gameObject.activeSelf;
        public Button BackButton { get; private set; }
        public IReadOnlyDictionary<Difficulty, Button> PlayButtons => playButtons;
        public IReadOnlyDictionary<Difficulty, Text> Details => details;
        /// <summary>The level chosen since the last <see cref="Open"/>, or null if cancelled.</summary>
        public Difficulty? Chosen { get; private set; }

        /// <summary>
        /// Build must run before the SetActive call, because root is only assigned inside Build.
        /// </summary>
        public static DifficultyPanel Create(Transform canvas, Action<Difficulty> onChoose)
        {
            var go = new GameObject("DifficultyPanel", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            var canvasComponent = go.AddComponent<Canvas>();
            // With overrideSorting, this nested canvas draws by its own sortingOrder instead of
            // its parent's order, and the GraphicRaycaster lets its buttons receive clicks.
            canvasComponent.overrideSorting = true;
            canvasComponent.sortingOrder = 24;
            go.AddComponent<GraphicRaycaster>();
            var panel = go.AddComponent<DifficultyPanel>();
            panel.onChoose = onChoose;
            panel.Build();
            panel.root.gameObject.SetActive(false);
            return panel;
        }

        public void Open()
        {
            // Clearing Chosen re-arms Choose for this opening, and Refresh runs before showing so
            // the cards never show stale text.
            Chosen = null;
            Refresh();
            root.gameObject.SetActive(true);
        }

        public void Close() => root.gameObject.SetActive(false);

        /// <summary>
        /// Only the first call after Open has any effect, so a double click or a second Play button
        /// is ignored. This method does not hide the panel; the callback decides what happens next.
        /// </summary>
        public void Choose(Difficulty level)
        {
            if (Chosen.HasValue)
                return;
            Chosen = level;
            GameSession.SelectedDifficulty = level;
            onChoose?.Invoke(level);
        }

        private void Build()
        {
            // raycast: true makes the full-screen dim layer catch clicks, so UI beneath the
            // overlay cannot be pressed while it is open.
            var dim = UiKit.Panel("Dim", transform, new Color(0.01f, 0.012f, 0.014f, 0.82f), raycast: true);
            root = dim.rectTransform;
            UiKit.Stretch(root);

            var card = UiKit.CardPanel("Card", root);
            UiKit.FitToScreen(card.rectTransform, 20f);
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-760, -310), new Vector2(760, 310));

            UiKit.Anchor(UiKit.Label("Eyebrow", card.transform, "P L A Y   W I T H   M R   P O O L", 18, alignment: TextAnchor.UpperLeft,
                    color: UiKit.Gold, style: FontStyle.Bold).rectTransform,
                new Vector2(0f, 1f), new Vector2(0.7f, 1f), new Vector2(44, -56), new Vector2(0, -28));

            UiKit.Anchor(UiKit.Heading("Title", card.transform, "Choose a difficulty", 54, alignment: TextAnchor.UpperLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0.7f, 1f), new Vector2(40, -126), new Vector2(0, -52));

            UiKit.Anchor(UiKit.Label("Subtitle", card.transform,
                    "Eight-Ball against Mr Pool, the house bot. Every level plays the same rules on the same physics; only how well " +
                    "Mr Pool plays and the aiming guide change.",
                    19, color: UiKit.Muted, alignment: TextAnchor.UpperLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(44, -164), new Vector2(-44, -128));

            // Back only hides the panel and leaves Chosen null, which is how a cancel shows up.
            BackButton = UiKit.Button("Back", card.transform, "← Back", Close, UiKit.ButtonStyle.Ghost, 21, 50f);
            UiKit.Anchor(BackButton.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-196, -84), new Vector2(-40, -34));

            var levels = UiKit.Rect("Levels", card.transform);
            UiKit.Anchor(levels, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(40, 40), new Vector2(-40, -186));
            // Forcing child height makes every card fill the row's height, and each card gets
            // flexible width 1, so all cards share the width equally.
            var row = UiKit.Row(levels, 22f);
            row.childControlHeight = true;
            row.childForceExpandHeight = true;

            // Cards appear left to right in the order of Difficulties.All.
            foreach (var level in Difficulties.All)
                LevelCard(levels, level);
        }

        private void LevelCard(RectTransform row, Difficulty level)
        {
            var profile = DifficultyConfig.Get(level);
            // Normal gets the green fill, a gold outline, a DEFAULT tag and the green Play button;
            // every other level gets the plain card style.
            var highlighted = level == Difficulty.Normal;
            var card = UiKit.Panel("Level_" + level,
                row, highlighted ? new Color(0.06f, 0.15f, 0.10f, 0.95f) : UiKit.CardLight,
                16, raycast: true);
            UiKit.Size(card, flexible: 1);
            var outline = card.gameObject.AddComponent<Outline>();
            outline.effectColor = highlighted ? new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.7f) : new Color(1, 1, 1, 0.08f);
            outline.effectDistance = new Vector2(2, -2);

            UiKit.Anchor(UiKit.Heading("Name", card.transform, profile.displayName, 46, alignment: TextAnchor.UpperLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(26, -86), new Vector2(-26, -20));

            if (highlighted)
                UiKit.Anchor(UiKit.Label("Default", card.transform, "DEFAULT", 15, alignment: TextAnchor.UpperRight, color: UiKit.Gold, style: FontStyle.Bold).rectTransform,
                    new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0, -50), new Vector2(-26, -24));

            // Starts empty and is filled by Refresh when the panel opens.
            var body = UiKit.Label("Details", card.transform, "", 18, color: UiKit.Cream, alignment: TextAnchor.UpperLeft);
            UiKit.Anchor(body.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(26, 92), new Vector2(-26, -96));
            details[level] = body;

            // The lambda captures this copy, so each Play button reports its own level.
            var chosen = level;
            var play = UiKit.Button("Play_" + level, card.transform, "Play " + profile.displayName,
                () => Choose(chosen),
                highlighted ? UiKit.ButtonStyle.Green : UiKit.ButtonStyle.Dark, 24, height: 60);
            UiKit.Anchor(play.transform as RectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(22, 22), new Vector2(-22, 82));
            playButtons[level] = play;
        }
        /// <summary>The plain-language card text for a difficulty profile.</summary>
        public static string Describe(DifficultyProfile p, Difficulty? level = null)
        {
            // The description comes first, then an empty entry that becomes a blank line when the
            // list is joined with newlines.
            var lines = new List<string>();
            lines.Add(p.description);
            lines.Add("");
            // With aim error 1.5 and power error 0, this line reads "about 1.5°"; the power part
            // appears only for a value above zero.
            lines.Add($"• Bot aim error: about {p.botAimErrorDegrees:0.##}°"
                      + (p.botPowerErrorPercent > 0 ? $", power ±{p.botPowerErrorPercent:0.#}%" : ""));
            // There are three outcomes: both flags give "position and safeties", one flag names
            // only that skill, and neither flag gives the best-pot line.
            lines.Add(p.botPositionPlay || p.botSafetyPlay
                ? "• Bot plays " + (p.botPositionPlay && p.botSafetyPlay ? "position and safeties" :
                                     p.botPositionPlay ? "position" : "safeties")
                : "• Bot goes for the best pot it sees");
            // The bounds are exclusive. A guideDetail of 1.1 gives "longer (1.1×)", while exactly
            // 0.95 or 1.05 still counts as "standard".
            var guideSize = p.guideDetail > 1.05f ? "longer" : p.guideDetail < 0.95f ? "shorter" : "standard";
            lines.Add($"• Aiming guide: {guideSize} ({p.guideDetail:0.0#}×)");
            if (p.smartShotAllowed)
                lines.Add("• Double-Tap Smart Shot allowed (Settings)");
            // Added only when a level is passed and that level is Hard; with the default null it
            // is left out.
            if (level == Difficulty.Hard)
                lines.Add($"• <color=#FF9A6A><b>{30f:0} s per shot</b></color>: when time runs out, the shot is played for you");
            // A lossReward of zero or less prints "losses pay nothing" instead of an amount.
            lines.Add($"• <color=#F2C46B><b>Win: {p.RewardRangeText}</b></color>" +
                      (p.lossReward > 0 ? $" · loss: {p.lossReward}" : " · losses pay nothing"));
            return string.Join("\n", lines);
        }

        private void Refresh()
        {
            // The profile is fetched again on every refresh, so config changes show up the next
            // time the panel opens.
            foreach (var pair in details)
                pair.Value.text = Describe(DifficultyConfig.Get(pair.Key), pair.Key);
        }
    }

    /// <summary>
    /// Fits a UI panel inside its (RectTransform) parent by scaling it down, never up, so it
    /// always shows in full at whatever resolution the screen is.
    ///
    /// Set the card's pivot to its centre and let this shrink it to fit its container.
    /// </summary>
    public sealed class FitInParent : MonoBehaviour
    {
        /// <summary>Keep at least this much of the parent on every side.</summary>
        public float margin = 20f;

        /// <summary>
        /// These store the sizes seen at the last Fit; LateUpdate compares against them to skip
        /// refitting when nothing has changed.
        /// </summary>
        private Vector2 lastParent;
        private Vector2 lastSize;

        /// <summary>
        /// Fits as soon as the component is enabled, so the first frame shown is already scaled.
        /// </summary>
        private void OnEnable() => Fit();

        private void LateUpdate()
        {
            var self = (RectTransform)transform;
            var parent = self.parent as RectTransform;
            if (parent == null)
                return;
            if (parent.rect.size == lastParent && self.rect.size == lastSize)
                return;
            Fit();
        }

        public void Fit()
        {
            var self = (RectTransform)transform;
            var parent = self.parent as RectTransform;
            if (parent == null)
                return;

            // The sizes are cached before the zero check, so a rect with zero size is not retried
            // every frame until one of the sizes changes.
            lastParent = parent.rect.size;
            lastSize = self.rect.size;
            // Stops a division by zero in the ratio below.
            if (lastSize.x <= 0f || lastSize.y <= 0f)
                return;

            // Only ever shrink, never enlarge past the authored size.
            var fit = Mathf.Min(1f,
                (lastParent.x - 2f * margin) / lastSize.x,
                (lastParent.y - 2f * margin) / lastSize.y);
            // With parent 1280×720, card 1520×620 and margin 20, the ratios are 1240/1520 ≈ 0.816
            // and 680/620 ≈ 1.097, so the scale is 0.816. The 0.3 floor means a very small parent
            // can still leave the rect overflowing. rect.size ignores localScale, so applying the
            // scale does not feed back into the next check.
            self.localScale = Vector3.one * Mathf.Max(0.3f, fit);
        }
    }
}
