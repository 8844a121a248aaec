using ElteRel.Progression;
using ElteRel.Story;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Everything development-only in one component, so nothing in the shipping UI knows
    /// development exists. It is a no-op unless <see cref="DevMode.IsActive"/>.
    /// </summary>
    public class DevModeBadge : MonoBehaviour
    {
        public static DevModeBadge Instance { get; private set; }
        public Text Label { get; private set; }
        public DevLevelPicker Picker { get; private set; }

        /// <summary>
        /// Created on load rather than from a bootstrap scene, so it shows in every scene
        /// without editing each scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void CreateIfDevMode()
        {
            // Runs once, after the first scene loads. DontDestroyOnLoad then carries the badge
            // into later scenes.
            if (DevMode.IsActive) Ensure();
        }

        public static DevModeBadge Ensure()
        {
            // Returns null whenever dev mode is off, so callers must handle null.
            if (!DevMode.IsActive) return null;
            // Unity truthiness: a destroyed badge counts as missing and a new one is built.
            if (Instance) return Instance;

            var host = new GameObject("DevModeBadge");
            DontDestroyOnLoad(host);
            Instance = host.AddComponent<DevModeBadge>();

            var canvas = UiKit.OverlayCanvas("DevModeCanvas", host.transform, 200);

            // A pill along the top edge, with the mode colour, so it is impossible to miss
            // and cannot be mistaken for part of the game's own UI.
            Image pill = UiKit.Panel("Pill", canvas.transform,
                                     new Color(0.55f, 0.08f, 0.06f, 0.92f), 18, raycast: true);
            UiKit.Anchor(pill.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                         new Vector2(-330f, -40f), new Vector2(330f, -6f));

            Instance.Label = UiKit.Label("Text", pill.transform,
                "<b>DEV MODE</b>  ·  separate save  ·  <b><u>tap for STORY LEVELS ▾</u></b>", 17,
                TextAnchor.MiddleCenter, Color.white, FontStyle.Normal);
            // The label ignores raycasts, so taps land on the pill's Image, which the Button
            // listens through.
            Instance.Label.raycastTarget = false;
            UiKit.Stretch(Instance.Label.rectTransform);

            // The entire pill is the button that opens the story level list.
            Button pillButton = pill.gameObject.AddComponent<Button>();
            // No transition, so the pill keeps its colour when pressed.
            pillButton.transition = Selectable.Transition.None;

            // The picker shares the persistent canvas, so it survives scene loads along with the
            // pill.
            Instance.Picker = DevLevelPicker.Create(canvas.transform);
            pillButton.onClick.AddListener(Instance.Picker.Toggle);
            return Instance;
        }

        void OnDestroy()
        {
            // Clears the static only if it still points at this badge, so a newer instance is
            // never unset.
            if (Instance == this) Instance = null;
        }
    }

    /// <summary>
    /// DEV MODE only: play any story level as a test run through
    /// <see cref="StoryProgress.PlayForTest"/>.
    /// </summary>
    public class DevLevelPicker : MonoBehaviour
    {
        public bool IsOpen => panel && panel.gameObject.activeSelf;
        /// <summary>
        /// Keyed by level id and rebuilt on every open. A repeated id keeps only its last button.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, Button> Buttons = new();

        RectTransform panel, grid;
        Text status;

        public static DevLevelPicker Create(Transform canvas)
        {
            var host = new GameObject("DevLevelPicker", typeof(RectTransform));
            host.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)host.transform);
            DevLevelPicker picker = host.AddComponent<DevLevelPicker>();
            picker.Build();
            return picker;
        }

        void Build()
        {
            Image card = UiKit.Panel("Panel", transform, new Color(0.100f, 0.030f, 0.030f, 0.97f),
                                     16, raycast: true);
            panel = card.rectTransform;
            // Below the pill: a drop-down from the tapped indicator.
            UiKit.Anchor(panel, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                         new Vector2(-560f, -470f), new Vector2(560f, -46f));
            Outline outline = card.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(1f, 0.4f, 0.35f, 0.9f);

            Text title = UiKit.Label("Title", panel,
                "DEV · STORY LEVELS  (test runs: nothing is saved)", 18, TextAnchor.MiddleLeft,
                new Color(1f, 0.65f, 0.60f), FontStyle.Bold);
            UiKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                         new Vector2(20f, -46f), new Vector2(-150f, -10f));

            Button close = UiKit.Button("Close", panel, "Close ✕", Toggle,
                                        UiKit.ButtonStyle.Plate, 16, height: 38f);
            UiKit.Anchor(close.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                         new Vector2(-140f, -46f), new Vector2(-14f, -8f));

            grid = UiKit.Rect("Grid", panel);
            UiKit.Anchor(grid, Vector2.zero, Vector2.one,
                         new Vector2(16f, 44f), new Vector2(-16f, -54f));
            UnityEngine.UI.VerticalLayoutGroup layout = UiKit.Column(grid, 8f);
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;

            status = UiKit.Label("Status", panel, "", 16, TextAnchor.MiddleLeft, UiKit.Cream);
            UiKit.Anchor(status.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f),
                         new Vector2(20f, 8f), new Vector2(-20f, 40f));

            panel.gameObject.SetActive(false);
        }

        public void Toggle()
        {
            // Guards against a call before Build has run.
            if (!panel) return;
            bool open = !panel.gameObject.activeSelf;
            panel.gameObject.SetActive(open);
            if (open) Refresh();
        }

        void Refresh()
        {
            // Rebuilt on each open so the highlight matches whatever is playing now.
            UiKit.Clear(grid);
            Buttons.Clear();
            var (chapter, level) = StoryProgress.Playing;

            // Every story level in the catalogue, grouped by its own chapter. Each button's
            // label is its number and the catalogue's tier; tapping one plays it at once.
            foreach (StoryChapter storyChapter in StoryCatalog.Current.chapters)
            {
                RectTransform row = UiKit.Rect("Row " + storyChapter.id, grid);
                UiKit.Size(row, 56f, -1f, -1f, -1f);
                UnityEngine.UI.HorizontalLayoutGroup rowLayout = UiKit.Row(row, 8f, padding: 0);
                rowLayout.childControlWidth = rowLayout.childControlHeight = true;
                rowLayout.childForceExpandWidth = true;

                StoryCharacter character = StoryCatalog.Current.Character(storyChapter.characterId);
                // Falls back to the chapter title when the chapter's character isn't found.
                UiKit.Size(UiKit.Label("Name", row, character?.displayName ?? storyChapter.title, 20,
                                       TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold), -1f, 150f, 0f, -1f);

                foreach (StoryLevel storyLevel in storyChapter.levels)
                {
                    // Copies for the click lambda to capture.
                    StoryChapter captured = storyChapter;
                    StoryLevel byIndex = storyLevel;
                    // The level being played is highlighted.
                    bool current = ReferenceEquals(byIndex, level);
                    // ReferenceEquals matches the exact catalogue object, not an equal id. A null
                    // level highlights nothing.
                    Button levelButton = UiKit.Button("L" + storyLevel.number, row,
                        $"L{storyLevel.number} {storyLevel.tier}", () => Play(captured, byIndex),
                        current ? UiKit.ButtonStyle.Primary : UiKit.ButtonStyle.Ghost, 15);
                    Buttons[storyLevel.id] = levelButton;
                }
            }

            // chapter is only read when a level is playing.
            status.text = level != null
                ? $"Playing: {StoryCatalog.Current.Character(chapter.characterId)?.displayName} " +
                  $"Level {level.number} ({level.title}){(StoryProgress.IsDevTest ? " · test run" : "")}. Tap it to replay."
                : "Tap any level to play it now.";
        }

        public void Play(StoryChapter chapter, StoryLevel level)
        {
            // On refusal the panel stays open, showing why.
            if (!StoryProgress.PlayForTest(chapter, level))
            {
                status.text = "Refused: developer mode is off.";
                return;
            }
            // The run is about to begin and cover the menu; the pill stays for every
            // later play-test, which is why the picker lives on the badge's own canvas.
            panel.gameObject.SetActive(false);
        }
    }
}
