using System.Collections.Generic;
using ElteRel.Audio;
using ElteRel.Fx;
using ElteRel.Input;
using ElteRel.Progression;
using ElteRel.Story;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ElteRel.UI.Story
{
    // Story Mode: the character selector. A two-page character carousel (the chapter's character on one
    // side, the chapter's levels in a grid on the other) with a short pre-story in his own voice.
    public class StoryScreen : MonoBehaviour
    {
        public const float SwipeDistance = 110f;
        public const float SwitchCooldown = 0.2f;

        /// <summary>
        /// Reads root, not this object, because only root is toggled by Open and Close.
        /// </summary>
        public bool IsOpen => root && root.gameObject.activeSelf;
        public StoryChapter Chapter { get; private set; }
        public StoryCharacter Character { get; private set; }
        public CharacterPortrait Portrait { get; private set; }
        public Button BackButton { get; private set; }
        public Button TutorialButton { get; private set; }
        public Button IntroNextButton { get; private set; }
        public Button IntroSkipButton { get; private set; }
        public bool InIntro => introIndex >= 0;
        public IReadOnlyDictionary<string, Button> LevelButtons => levelButtons;

        // The chapter's progress line and the selected level's description.
        public Text ProgressText { get; private set; }
        public Text DetailText { get; private set; }
        public IReadOnlyDictionary<string, Button> ChapterTabs => tabs;
        public StoryDevPanel DevPanel { get; private set; }

        // Past the tutorial, but this chapter is not unlocked yet.
        public bool Locked
        {
            // False before the tutorial is done. The gate covers that case instead.
            get { return StoryProgress.TutorialDone && !StoryProgress.ChapterUnlocked(Chapter); }
        }

        // The character carousel: steps to the neighbouring chapter, wrapping around.
        public Button PrevCharacterButton { get; private set; }
        public Button NextCharacterButton { get; private set; }

        // The whole menu lives under this, dirt simple: enabling it shows everything, disabling hides it.
        RectTransform root;
        RectTransform grid;
        RectTransform introBar;
        RectTransform gate;
        Text gateText;
        MainMenu menu;

        public static StoryScreen Create(Transform canvas, MainMenu menu, StoryChapter chapter)
        {
            GameObject go = new GameObject("StoryScreen", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform, 0f);

            // Its own canvas with a raised sorting order, parented to the canvas.
            Canvas own = go.AddComponent<Canvas>();
            // A nested canvas that overrides sorting needs its own GraphicRaycaster, or its
            // buttons receive no clicks.
            own.overrideSorting = true;
            own.sortingOrder = 24;
            go.AddComponent<GraphicRaycaster>();

            StoryScreen screen = go.AddComponent<StoryScreen>();
            screen.menu = menu;
            screen.Chapter = chapter;
            // Build reads Character.displayName and Character.title without null checks, so a
            // chapter whose characterId does not resolve throws here.
            screen.Character = StoryCatalog.Current.Character(chapter.characterId);
            // Chapter and Character must be set before Build, which reads both.
            screen.Build();
            screen.root.gameObject.SetActive(false);
            return screen;
        }

        // --- opening & closing ----------------------------------------------------------------------

        // When opened from a neighbour with the arrows, it slides in from that direction (-1 from the
        // left, 1 from the right). Opened any other way it appears as-is.
        float enterT = 1f;
        int enterDir;
        Vector2 portraitHome;
        CanvasGroup cardGroup;

        public void Open()
        {
            Open(0);
        }

        public void Open(int fromDir)
        {
            root.gameObject.SetActive(true);
            enterDir = fromDir;
            // A direction of 0 means no slide: enterT is already complete, so the first ApplyEnter
            // puts everything at rest.
            enterT = fromDir == 0 ? 1f : 0f;
            ApplyEnter();
            Refresh();

            // First visit to an unlocked chapter: his pre-story plays as an intro, with PLAY LEVEL 1 at
            // the end.
            if (StoryProgress.ChapterUnlocked(Chapter) && !StoryProgress.Seen(StoryProgress.IntroKey(Chapter)))
            {
                StartIntro();
            }
            else if (!StoryProgress.TutorialDone)
            {
                // The tutorial's rails are the only way in until the player has been through them.
                Say(new DialogueLine("Learn the basics in the tutorial first. I'll wait.", CharacterPose.Casual, EmoteId.None));
            }
            else
            {
                Greet();
            }
        }

        public void Close()
        {
            // Close does not mark the intro seen, so the next Open starts it again from the first
            // line.
            introIndex = -1;

            if (introBar)
            {
                introBar.gameObject.SetActive(false);
            }

            // Finishing the slide on close leaves the portrait at home and the card at full alpha,
            // even when closed mid-slide.
            enterT = 1f;
            ApplyEnter();
            root.gameObject.SetActive(false);
        }

        void Update()
        {
            // This component sits on the outer object, which stays active while only root is
            // hidden. Update therefore keeps running when the screen is closed, and this guard
            // stops music claims and key steps from happening then.
            if (!IsOpen)
            {
                return;
            }

            // The chapter's character leads his own music while this screen is up.
            MusicPlayer.ClaimTheme(Character?.id);

            if (enterT < 1f)
            {
                // Unscaled time, so the slide still plays when time scale is 0. Going from 0 to 1
                // takes 0.18 s.
                enterT = Mathf.Min(1f, enterT + Time.unscaledDeltaTime / 0.18f);
                ApplyEnter();
            }

            // Returns right away so an arrow press in the same frame cannot also switch chapters.
            if (PointerInput.EscapePressedThisFrame())
            {
                Close();
                return;
            }

            // Keyboard switching, when the player is not typing into a field: left/right steps the
            // carousel, exactly like the arrows and a swipe.
            if (KeyStep(out int keyDir))
            {
                StepCharacter(keyDir);
            }
        }

        // The enter animation: a short ease on the card's fade and, if it came from a neighbour, a push
        // of the portrait along that direction that settles back home.
        void ApplyEnter()
        {
            // Quadratic ease-out. At enterT = 0.5, ease = 0.75.
            float ease = 1f - (1f - enterT) * (1f - enterT);

            if (cardGroup)
            {
                cardGroup.alpha = Mathf.Lerp(0.35f, 1f, ease);
            }

            if (portraitRect)
            {
                // Starts 70 units off home on the entry side and settles back. At enterT 0.5 with
                // enterDir 1, the offset is (1 - 0.75) * 70 = 17.5.
                portraitRect.anchoredPosition = portraitHome + new Vector2((1f - ease) * 70f * enterDir, 0f);
            }
        }

        // Left/right arrow steps carousel neighbours — except while a text field has focus, where the
        // arrow keys are the field's own job. Pure and side-effect-free: it only reports.
        static bool KeyStep(out int dir)
        {
            dir = 0;

            EventSystem es = EventSystem.current;

            if (es && es.currentSelectedGameObject && es.currentSelectedGameObject.GetComponent<InputField>())
            {
                return false;
            }

            Keyboard kb = Keyboard.current;

            if (kb == null)
            {
                return false;
            }

            if (kb.leftArrowKey.wasPressedThisFrame)
            {
                dir = -1;
            }
            else if (kb.rightArrowKey.wasPressedThisFrame)
            {
                dir = 1;
            }

            return dir != 0;
        }

        // A character line through the character portrait, with the balloon held open.
        void Say(DialogueLine line)
        {
            // 3600 s keeps the balloon up for as long as the screen is realistically open. The
            // next Say replaces it.
            Portrait.Say(line, 3600f);
        }

        void Greet()
        {
            StoryLevel next = StoryProgress.NextLevel(Chapter);

            // The all-cleared line is checked before the next level's own line.
            if (StoryProgress.ClearedCount(Chapter) == Chapter.levels.Count)
            {
                Say(new DialogueLine(
                    "You've beaten every level. Fancy a rematch?",
                    CharacterPose.Playful, EmoteId.None));
            }
            else if (next != null && next.introduction.Count > 0)
            {
                Say(next.introduction[0]);
            }
            else
            {
                Say(new DialogueLine("Pick a level.", CharacterPose.Casual, EmoteId.None));
            }
        }

        // --- the intro -------------------------------------------------------------------------------

        // His chapter pre-story: a stepped line-by-line exchange in his own voice on the bar over the
        // level list. NEXT reads through his authored introduction; on the end the button goes straight
        // into Level 1.
        public void StartIntro()
        {
            // A chapter with no pre-story skips straight to FinishIntro. It is still marked seen
            // and greeted, and the bar never appears.
            if (Chapter.introduction.Count == 0)
            {
                FinishIntro();
                return;
            }

            introIndex = 0;
            introBar.gameObject.SetActive(true);
            ShowIntroLine();
        }

        void ShowIntroLine()
        {
            Say(Chapter.introduction[introIndex]);
            // With a single line, the first line is also the last, so the button reads Play Level
            // 1 immediately.
            bool last = introIndex >= Chapter.introduction.Count - 1;
            UiKit.SetCaption(IntroNextButton, last ? "Play Level 1 ▶" : "Next ▶");
            // Refreshes so the level cards' play buttons are rebuilt disabled while introIndex >=
            // 0.
            Refresh();
        }

        public void IntroNext()
        {
            // Ignores presses that arrive when no intro is running.
            if (introIndex < 0)
            {
                return;
            }

            if (introIndex < Chapter.introduction.Count - 1)
            {
                introIndex++;
                ShowIntroLine();
                return;
            }

            // The intro is marked seen before the launch. If PlayLevel then refuses (no levels, or
            // a start already under way), the intro will not replay.
            FinishIntro();
            PlayLevel(Chapter.levels.Count > 0 ? Chapter.levels[0] : null);
        }

        // Skip/end: the bar goes away and the intro is marked seen.
        public void FinishIntro()
        {
            introIndex = -1;
            introBar.gameObject.SetActive(false);
            StoryProgress.MarkSeen(StoryProgress.IntroKey(Chapter));
            Refresh();
            Greet();
        }

        // --- playing a level -------------------------------------------------------------------------

        // Hands a story level to the menu to launch. Returns false (and says why, mildly) while it is
        // still locked or another start is already under way.
        public bool PlayLevel(StoryLevel level)
        {
            // Refuses while the menu is already starting something, so double clicks cannot launch
            // twice.
            if (level == null || (menu && menu.IsStarting))
            {
                return false;
            }

            // Dev testing skips the unlock check and goes through the test launch path instead.
            if (StoryProgress.DevTestingAllowed)
            {
                return menu ? menu.PlayStoryTest(Chapter, level) : StoryProgress.PlayForTest(Chapter, level);
            }

            if (!StoryProgress.IsUnlocked(Chapter, level))
            {
                Say(new DialogueLine(
                    "Patience. Beat the level before that one first.", CharacterPose.Playful, EmoteId.None));
                return false;
            }

            return menu ? menu.PlayStory(Chapter, level) : StoryProgress.Play(Chapter, level);
        }

        void Select(StoryLevel level)
        {
            DetailText.text = Describe(level, "");

            // Selecting a level gives his own line for it, when he has one.
            if (level.introduction.Count > 0)
            {
                Say(level.introduction[0]);
            }
        }

        // The level's label: its tier, or whether it is an extreme challenge or the final boss.
        public static string KindLabel(StoryLevel level)
        {
            switch (StoryStandards.Kind(level))
            {
                case StoryStandards.LevelKind.ExtremeChallenge: return "Extreme Challenge";
                case StoryStandards.LevelKind.FinalBoss: return "Final Boss";
                default: return level.tier;
            }
        }

        // First-win reward line: the level's own reward, plus the picture pack for the final boss.
        public static string RewardLine(StoryLevel level, StoryCharacter character)
        {
            string line = level.RewardText(ItemName(level.rewardItemId));

            if (StoryStandards.Kind(level) == StoryStandards.LevelKind.FinalBoss)
            {
                // Without a character, the pack is named without an owner.
                line += " + " + (character != null ? character.displayName + "'s " : "") + "picture pack";
            }

            return line;
        }

        string Describe(StoryLevel level, string prefix)
        {
            StoryStandards.LevelKind kind = StoryStandards.Kind(level);
            string flag = kind == StoryStandards.LevelKind.FinalBoss
                ? "<color=#" + ColorUtility.ToHtmlStringRGB(BossColor) + ">Optional · Final Boss</color>"
                : kind == StoryStandards.LevelKind.ExtremeChallenge
                    ? "<color=#" + ColorUtility.ToHtmlStringRGB(ExtremeColor) + ">Optional · Extreme Challenge</color>"
                    : "(" + level.tier + ")";
            return $"<b>{prefix}Level {level.number} · {level.title}</b>  {flag}\n"
                   + level.objective + "\n"
                   + $"<color=#F2C46B>First win: {RewardLine(level, Character)}</color>";
        }

        static string ItemName(string id)
        {
            // An empty or null id gives a null name to RewardText, as does an id the catalog
            // cannot find.
            return string.IsNullOrEmpty(id) ? null : ItemCatalog.Current.Item(id)?.displayName;
        }

        // --- building --------------------------------------------------------------------------------

        // The portrait's rect, cached for the enter slide.
        RectTransform portraitRect;

        void Build()
        {
            Image dim = UiKit.Panel("Dim", transform, new Color(0.01f, 0.012f, 0.014f, 0.86f), 0, true);
            root = dim.rectTransform;
            UiKit.Stretch(root, 0f);

            Image card = UiKit.CardPanel("Card", root);
            UiKit.FitToScreen(card.rectTransform, 20f);
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-800f, -410f), new Vector2(800f, 410f));

            Text eyebrow = UiKit.Label("Eyebrow", card.transform, "S T O R Y   M O D E",
                18, TextAnchor.UpperLeft, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(eyebrow.rectTransform, new Vector2(0f, 1f), new Vector2(0.6f, 1f),
                new Vector2(44f, -56f), new Vector2(0f, -28f));

            Text title = UiKit.Heading("Title", card.transform, Chapter.title, 54);
            UiKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(0.6f, 1f),
                new Vector2(40f, -126f), new Vector2(0f, -52f));

            Text summary = UiKit.Label("Summary", card.transform, Chapter.summary,
                19, TextAnchor.UpperLeft, UiKit.Muted);
            UiKit.Anchor(summary.rectTransform, new Vector2(0f, 1f), new Vector2(0.62f, 1f),
                new Vector2(44f, -176f), new Vector2(0f, -130f));

            ProgressText = UiKit.Label("Progress", card.transform, "", 20, TextAnchor.UpperLeft, UiKit.Cream, FontStyle.Bold);
            UiKit.Anchor(ProgressText.rectTransform, new Vector2(0f, 1f), new Vector2(0.62f, 1f),
                new Vector2(44f, -210f), new Vector2(0f, -180f));

            BackButton = UiKit.Button("Back", card.transform, "← Back", Close, UiKit.ButtonStyle.Ghost, 22, 56f);
            UiKit.Anchor(BackButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-210f, -96f), new Vector2(-40f, -40f));

            // The character, with his name and title as a nameplate and his own balloon shown at the
            // top. The page flip slides the whole portrait.
            Portrait = CharacterPortrait.Create(card.transform, Character,
                Character.displayName.ToUpperInvariant(), Character.title);
            Portrait.Crop(Character.screenCrop);
            UiKit.Anchor(Portrait.transform, new Vector2(0.655f, 0f), new Vector2(1f, 0.6f),
                new Vector2(30f, 40f), new Vector2(-30f, 0f));

            // The balloon opens up over his head and spans this page's width.
            UiKit.Anchor(Portrait.Bubble, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(-30f, Portrait.BubbleGap), new Vector2(30f, Portrait.BubbleGap + 86f));
            Portrait.LineText.resizeTextMaxSize = 26;
            Portrait.LineText.resizeTextMinSize = 16;

            portraitRect = (RectTransform)Portrait.transform;
            // Captured only after Anchor, so the home position matches the final layout the slide
            // returns to.
            portraitHome = portraitRect.anchoredPosition;
            // A CanvasGroup on the card fades every child at once during the enter animation.
            cardGroup = card.gameObject.AddComponent<CanvasGroup>();

            // Character arrows down his page's edges, with a swipe area over the whole screen besides.
            // Only when there is somebody to step to — one chapter, no neighbours, no arrows.
            if (StoryCatalog.Current.chapters.Count > 1)
            {
                PrevCharacterButton = CharacterArrow(card.transform, "PrevCharacter", "‹", -1, new Vector2(0.655f, 0.42f), 30f);
                NextCharacterButton = CharacterArrow(card.transform, "NextCharacter", "›", 1, new Vector2(1f, 0.42f), -30f);
                root.gameObject.AddComponent<SwipeArea>().Screen = this;
            }

            // The level grid: three columns of cards, filled by Refresh from the chapter's current state
            // (locked cards show their reward but no way in yet).
            grid = UiKit.Rect("Levels", card.transform);
            UiKit.Anchor(grid, new Vector2(0f, 0f), new Vector2(0.62f, 1f),
                new Vector2(40f, 150f), new Vector2(0f, -226f));
            GridLayoutGroup gl = grid.gameObject.AddComponent<GridLayoutGroup>();
            gl.cellSize = new Vector2(286f, 196f);
            gl.spacing = new Vector2(14f, 14f);
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // Three columns: 3 × 286 + 2 × 14 = 886 units of width per row.
            gl.constraintCount = 3;

            // The selected level, described under the grid.
            DetailText = UiKit.Label("Detail", card.transform, "", 18, TextAnchor.UpperLeft, UiKit.Cream);
            DetailText.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.Anchor(DetailText.rectTransform, new Vector2(0f, 0f), new Vector2(0.62f, 0f),
                new Vector2(44f, 24f), new Vector2(0f, 140f));

            // The tutorial gate, shown in the grid's place until the chapter opens.
            gate = UiKit.Rect("Gate", card.transform);
            // Uses the same anchors as the grid so the gate takes its exact place.
            UiKit.Anchor(gate, new Vector2(0f, 0f), new Vector2(0.62f, 1f),
                new Vector2(40f, 150f), new Vector2(0f, -226f));
            gateText = UiKit.Label("Text", gate,
                "Story Mode starts once you've played the tutorial: it shows how to aim, shoot, "
                + "place the cue ball and use abilities.",
                22, TextAnchor.MiddleCenter, UiKit.Cream);
            UiKit.Anchor(gateText.rectTransform, new Vector2(0f, 0.45f), new Vector2(1f, 0.9f),
                new Vector2(20f, 0f), new Vector2(-20f, 0f));
            TutorialButton = UiKit.Button("StartTutorial", gate, "Start Tutorial ▶",
                () => StartTutorial(), UiKit.ButtonStyle.Primary, 26, 70f);
            UiKit.Anchor(TutorialButton.transform, new Vector2(0.2f, 0.2f), new Vector2(0.8f, 0.2f),
                new Vector2(0f, 0f), new Vector2(0f, 70f));

            // The chapter intro: a panel with his name and the two buttons the player presses through,
            // or skips, to reach the table.
            introBar = UiKit.Panel("Intro", card.transform, new Color(0.075f, 0.065f, 0.055f, 1f),
                16, true).rectTransform;
            UiKit.Anchor(introBar, new Vector2(0f, 0f), new Vector2(0.62f, 1f),
                new Vector2(40f, 24f), new Vector2(0f, -226f));

            Text introLabel = UiKit.Label("Text", introBar, "Meet " + Character.displayName,
                30, TextAnchor.MiddleCenter, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(introLabel.rectTransform, new Vector2(0f, 0.55f), new Vector2(1f, 0.85f),
                Vector2.zero, Vector2.zero);

            IntroNextButton = UiKit.Button("IntroNext", introBar, "Next ▶", IntroNext, UiKit.ButtonStyle.Primary, 26, 70f);
            UiKit.Anchor(IntroNextButton.transform, new Vector2(0.15f, 0.25f), new Vector2(0.62f, 0.25f),
                new Vector2(0f, 0f), new Vector2(0f, 70f));
            IntroSkipButton = UiKit.Button("IntroSkip", introBar, "Skip", FinishIntro, UiKit.ButtonStyle.Ghost, 22, 70f);
            UiKit.Anchor(IntroSkipButton.transform, new Vector2(0.65f, 0.25f), new Vector2(0.85f, 0.25f),
                new Vector2(0f, 0f), new Vector2(0f, 70f));
            introBar.gameObject.SetActive(false);

            DevPanel = StoryDevPanel.TryCreate(this, card.rectTransform, menu);

            // Chapter tabs along the top edge, to the LEFT of BACK: one per chapter, its
            // tab reading the character's name and, once past the tutorial, progress. The active one is
            // primary; the others switch through SwitchTo.
            List<StoryChapter> chapters = StoryCatalog.Current.chapters;

            if (chapters.Count > 1)
            {
                // Tabs are laid right to left from -230, just left of BACK, whose left edge is at
                // -210. Each tab leaves a 10-unit gap. With three chapters at 200 wide, the last
                // tab spans -430 to -240 and the first spans -830 to -640, so the chapters read in
                // order from left to right.
                float ex = -230f;
                float tabWidth = chapters.Count > 4 ? 150f : chapters.Count > 3 ? 168f : 200f;
                int tabFont = chapters.Count > 4 ? 14 : chapters.Count > 3 ? 15 : 18;

                for (int i = chapters.Count - 1; i >= 0; i--)
                {
                    StoryChapter ch = chapters[i];
                    string label = TabLabel(ch);
                    StoryChapter captured = ch;
                    Button tab = UiKit.Button("Tab_" + ch.id, card.transform, label,
                        () => SwitchTo(captured),
                        captured == Chapter ? UiKit.ButtonStyle.Primary : UiKit.ButtonStyle.Ghost, tabFont, 56f);
                    UiKit.Anchor(tab.transform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                        new Vector2(ex - tabWidth, -96f), new Vector2(ex - 10f, -40f));

                    // Keyed by chapter id, so two chapters sharing an id keep only the later-built
                    // tab.
                    tabs[ch.id] = tab;
                    ex -= tabWidth;
                }
            }
        }

        // One of the page's two character arrows: a tall ghost button with a big glyph.
        Button CharacterArrow(Transform parent, string name, string glyph, int dir,
                              Vector2 anchor, float x)
        {
            Button arrow = UiKit.Button(name, parent, glyph, () => StepCharacter(dir),
                UiKit.ButtonStyle.Ghost, 46, 84f);
            RectTransform r = (RectTransform)arrow.transform;
            r.anchorMin = r.anchorMax = anchor;
            r.sizeDelta = new Vector2(56f, 96f);
            r.anchoredPosition = new Vector2(x, 0f);
            return arrow;
        }

        // --- the character carousel ------------------------------------------------------------------

        // Which chapter is the option in the given direction (-1 = the one before, 1 = the one after),
        // wrapping at the ends of the chapter order. Null with fewer than two chapters.
        public StoryChapter Neighbour(int dir)
        {
            List<StoryChapter> chapters = StoryCatalog.Current.chapters;
            int i = chapters.IndexOf(Chapter);
            int count = chapters.Count;

            if (count < 2 || i < 0)
            {
                return null;
            }

            // C#'s % keeps the sign of the dividend, so the count is added back before the second
            // % to wrap. With 3 chapters and i = 0, dir = -1: -1 % 3 = -1, plus 3 is 2, and 2 % 3
            // = 2, the last chapter.
            return chapters[((i + dir) % count + count) % count];
        }

        // Arrow/swipe/key step: switches to that neighbour with the same slide.
        public bool StepCharacter(int dir)
        {
            // Only the sign of dir counts. Any positive value steps once forward.
            return dir != 0 && SwitchTo(Neighbour(dir > 0 ? 1 : -1), dir > 0 ? 1 : -1);
        }

        // Switches to any chapter through the menu — tabs and carousel. No-op without an open screen,
        // a menu to launch through, or for the current one.
        public void SwitchTo(StoryChapter chapter)
        {
            SwitchTo(chapter, 0);
        }

        bool SwitchTo(StoryChapter chapter, int dir)
        {
            if (chapter is null || chapter == Chapter || !IsOpen || !menu || menu.IsStarting)
            {
                return false;
            }

            float now = Time.unscaledTime;

            // A second switch within 0.2 s of the last one is refused, whether it comes from a
            // tab, an arrow, a key or a swipe.
            if (now - lastSwitchAt < SwitchCooldown)
            {
                return false;
            }

            // The timestamp is taken before the switch, so the cooldown also covers the new
            // screen's first frames.
            lastSwitchAt = now;

            if (dir == 0)
            {
                List<StoryChapter> chapters = StoryCatalog.Current.chapters;
                // A direction for a tab click comes from the chapter order, so the slide matches
                // where the tab sits.
                dir = chapters.IndexOf(chapter) < chapters.IndexOf(Chapter) ? -1 : 1;
            }

            // This screen closes first so its intro state and slide are reset before the menu
            // shows the next one.
            Close();
            menu.SwitchStory(chapter, dir);
            return true;
        }

        public static void ResetSwitchCooldownForTests()
        {
            // Returns to the starting value so the next switch passes regardless of
            // Time.unscaledTime.
            lastSwitchAt = -999f;
        }

        void StartTutorial()
        {
            Close();

            if (menu)
            {
                menu.OpenTutorial(true);
            }
        }

        // A chapter tab's wording: the character's name, with progress appended once tutorial is done.
        static string TabLabel(StoryChapter ch)
        {
            string who = StoryCatalog.Current.Character(ch.characterId)?.displayName ?? ch.title;
            // Progress is shown only after the tutorial. Before that the tab holds only the name.
            return who + (StoryProgress.TutorialDone ? $"  {StoryProgress.ClearedCount(ch)}/{ch.levels.Count}" : "");
        }

        // --- refresh ---------------------------------------------------------------------------------

        public void Refresh()
        {
            // Every tab wears its chapter's character and current progress. Tutorial not done hides the
            // whole level grid/detail, and the gate is shown instead.
            foreach (StoryChapter ch in StoryCatalog.Current.chapters)
            {
                if (ch != null && tabs.TryGetValue(ch.id, out Button tab))
                {
                    UiKit.SetCaption(tab, TabLabel(ch));
                }
            }

            bool devTesting = StoryProgress.DevTestingAllowed;
            bool unlocked = StoryProgress.ChapterUnlocked(Chapter) || devTesting;
            // Past the tutorial, a locked chapter still shows its grid, with its cards marked
            // Locked. The gate shows only when the tutorial is not done and the chapter is not
            // unlocked, unless dev testing is on.
            bool active = unlocked || StoryProgress.TutorialDone;
            gate.gameObject.SetActive(!active);
            TutorialButton.gameObject.SetActive(!StoryProgress.TutorialDone);
            if (gateText)
            {
                gateText.text = "Story Mode starts once you've played the tutorial: it shows how to aim, shoot, "
                                + "place the cue ball and use abilities.";
            }
            grid.gameObject.SetActive(active);
            DetailText.gameObject.SetActive(active);

            int cleared = StoryProgress.ClearedCount(Chapter);
            int mainCleared = StoryProgress.MainClearedCount(Chapter);

            int mainTotal = 0;

            foreach (StoryLevel l in Chapter.levels)
            {
                if (l != null && !StoryStandards.IsOptional(l))
                {
                    mainTotal++;
                }
            }

            // Optional counts are whatever is left after the main path. With 8 levels, 6 of them
            // main, 7 cleared and 6 of those main, this gives "Main path 6 / 6 ✓ · Optional 1 /
            // 2".
            int optionalCleared = cleared - mainCleared;
            int optionalTotal = Chapter.levels.Count - mainTotal;
            // Stays empty while the chapter is locked.
            ProgressText.text = !unlocked
                ? ""
                : cleared == Chapter.levels.Count
                    ? $"✓ All {Chapter.levels.Count} levels cleared, Final Boss included"
                    : $"Main path {mainCleared} / {mainTotal}" + (mainCleared == mainTotal ? " ✓" : "")
                      + (optionalTotal > 0 ? $"   ·   Optional {optionalCleared} / {optionalTotal}" : "");

            // Refill the grid: each card shows its level, its reward, and where it stands.
            UiKit.Clear(grid);
            // The old cards were destroyed with the grid's children, so their buttons are dropped
            // here too.
            levelButtons.Clear();

            foreach (StoryLevel level in Chapter.levels)
            {
                LevelCard(level);
            }

            // The detail line: the next open level, when there is one.
            StoryLevel next = StoryProgress.NextLevel(Chapter);

            // When there is no next level, DetailText keeps whatever it last showed.
            if (unlocked && next != null)
            {
                // An uncleared optional level as the next one gets the main-path-complete wording.
                DetailText.text = StoryStandards.IsOptional(next) && !StoryProgress.IsCleared(next.id)
                    ? "<b>Main path complete!</b> " + Describe(next, "Up for more? ")
                    : Describe(next, "Next: ");
            }
        }

        // One level card: eyebrow (level + tier), title, reward/status, a play button, and the border in
        // the tier's colours that doubles as its lighting.
        void LevelCard(StoryLevel level)
        {
            bool devTesting = StoryProgress.DevTestingAllowed;
            // Dev testing opens every card, which also switches every caption to the test label.
            bool open = StoryProgress.IsUnlocked(Chapter, level) || devTesting;
            bool cleared = StoryProgress.IsCleared(level.id);
            StoryStandards.LevelKind kind = StoryStandards.Kind(level);
            bool optional = kind != StoryStandards.LevelKind.Main;
            Color accent = kind == StoryStandards.LevelKind.FinalBoss ? BossColor
                : kind == StoryStandards.LevelKind.ExtremeChallenge ? ExtremeColor
                : UiKit.Gold;

            // Locked boss and extreme cards fall to 0.55 alpha. Cleared cards use one green fill
            // whatever their kind.
            Color fill = cleared
                ? new Color(0.06f, 0.16f, 0.1f, 0.95f)
                : kind == StoryStandards.LevelKind.FinalBoss
                    ? new Color(0.17f, 0.05f, 0.2f, open ? 0.96f : 0.55f)
                : kind == StoryStandards.LevelKind.ExtremeChallenge
                    ? new Color(0.22f, 0.08f, 0.04f, open ? 0.96f : 0.55f)
                : open ? UiKit.CardLight : new Color(1f, 1f, 1f, 0.03f);
            Image cardImage = UiKit.Panel("Level_" + level.number, grid, fill, 14, true);

            Outline glow = cardImage.gameObject.AddComponent<Outline>();
            glow.effectColor = optional
                ? new Color(accent.r, accent.g, accent.b, open ? 0.85f : 0.35f)
                : open && !cleared ? new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.7f) : new Color(1f, 1f, 1f, 0.08f);
            glow.effectDistance = new Vector2(1.5f, -1.5f);

            // The whole card selects the level for closer reading in the detail line.
            Button pick = cardImage.gameObject.AddComponent<Button>();
            pick.transition = Selectable.Transition.None;
            StoryLevel captured = level;
            pick.onClick.AddListener(() => Select(captured));

            Text eyebrow = UiKit.Label("Eyebrow", cardImage.transform,
                $"LEVEL {level.number}  ·  {KindLabel(level).ToUpperInvariant()}",
                14, TextAnchor.UpperLeft, open ? accent : optional ? new Color(accent.r, accent.g, accent.b, 0.6f) : UiKit.Muted, FontStyle.Bold);
            UiKit.Anchor(eyebrow.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(14f, -32f), new Vector2(optional ? -70 : -14, -10f));

            // Optional levels wear an OPTIONAL chip in the corner in their colour, so they read as a
            // choice, not a gate.
            if (optional)
            {
                eyebrow.fontSize = 12;
                eyebrow.horizontalOverflow = HorizontalWrapMode.Overflow;

                Image chipPanel = UiKit.Panel("Optional", cardImage.transform,
                    new Color(accent.r, accent.g, accent.b, 0.22f), 8, false);
                UiKit.Anchor(chipPanel.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                    new Vector2(-64f, -29f), new Vector2(-8f, -13f));
                Text chip = UiKit.Label("Text", chipPanel.transform, "OPTIONAL",
                    9, TextAnchor.MiddleCenter, accent, FontStyle.Bold);
                UiKit.Anchor(chip.rectTransform, Vector2.zero, Vector2.one,
                    Vector2.zero, Vector2.zero);
            }

            Text title = UiKit.Heading("Title", cardImage.transform, level.title, 24);
            UiKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(14f, -70f), new Vector2(-14f, -32f));
            title.color = open ? UiKit.Cream : UiKit.Muted;
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 16;
            title.resizeTextMaxSize = 24;

            string rewardLabel = cleared
                ? "✓ Cleared"
                : kind == StoryStandards.LevelKind.FinalBoss
                    ? "★ " + RewardLine(level, Character) : RewardLine(level, Character);
            Text reward = UiKit.Label("Reward", cardImage.transform, rewardLabel, 15, TextAnchor.UpperLeft,
                cleared ? UiKit.Success : kind == StoryStandards.LevelKind.FinalBoss
                    ? BossColor : new Color(0.95f, 0.77f, 0.42f));
            UiKit.Anchor(reward.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(14f, -112f), new Vector2(-14f, -72f));
            reward.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Dev testing decides the caption before lock or clear state does.
            string caption = devTesting ? "Test ▶ (no save)" : !open ? "Locked" : cleared ? "Replay" : optional ? "Take it on ▶" : "Play ▶";
            Button play = UiKit.Button("Play", cardImage.transform, caption, () => PlayLevel(captured),
                !open || cleared || optional ? UiKit.ButtonStyle.Ghost : UiKit.ButtonStyle.Primary, 20, 50f);
            UiKit.Anchor(play.transform, new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(12f, 12f), new Vector2(-12f, 62f));
            // Play buttons stay disabled during the intro. ShowIntroLine and FinishIntro refresh
            // so this is reapplied.
            UiKit.SetInteractable(play, open && introIndex < 0);

            // Keyed by level id. A later level with the same id replaces the earlier one's entry.
            levelButtons[level.id] = play;
        }

        // --- state -----------------------------------------------------------------------------------

        readonly Dictionary<string, Button> tabs = new Dictionary<string, Button>();
        readonly Dictionary<string, Button> levelButtons = new Dictionary<string, Button>();
        int introIndex = -1;
        /// <summary>
        /// Static, so the cooldown is shared by every StoryScreen instance, including the one the
        /// menu opens after a switch. The starting value of -999 lets the first switch through.
        /// </summary>
        static float lastSwitchAt = -999f;

        // The extra-level colours, one place for the cards, the detail line and the optional chip.
        public static readonly Color ExtremeColor = new Color(1f, 0.52f, 0.24f);
        public static readonly Color BossColor = new Color(0.93f, 0.42f, 1f);

        // Over the whole screen, below the arrows (which are later siblings, so above it): a drag with a
        // mostly-horizontal delta steps the carousel by one.
        public sealed class SwipeArea : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public StoryScreen Screen;

            Vector2 start;
            Canvas canvas;

            public void OnBeginDrag(PointerEventData e)
            {
                start = e.position;

                if (!canvas)
                {
                    // The canvas is cached on first use. Swiped looks it up as well, so it also
                    // works when called directly.
                    canvas = GetComponentInParent<Canvas>();
                }
            }

            /// <summary>
            /// The event system picks the drag target by looking for IDragHandler, so this empty
            /// handler must stay or OnBeginDrag and OnEndDrag are never delivered here.
            /// </summary>
            public void OnDrag(PointerEventData e)
            {
            }

            public void OnEndDrag(PointerEventData e)
            {
                Swiped(e.position - start);
            }

            // Pure step-or-not, in screen pixels: decisive horizontal motion past the distance steps
            // the carousel (left = next, right = previous) and reports true.
            public bool Swiped(Vector2 screenDelta)
            {
                if (!canvas)
                {
                    canvas = GetComponentInParent<Canvas>();
                }

                // Converts screen pixels into canvas units, so SwipeDistance stays the same on any
                // resolution. Max(0.01) keeps a zero scale factor from dividing by zero. At scale
                // factor 2, a 200 px drag is 100 units, which is under 110, so it does not step.
                float scale = canvas ? Mathf.Max(0.01f, canvas.rootCanvas.scaleFactor) : 1f;
                Vector2 delta = screenDelta / scale;

                // The horizontal motion must pass the distance and also beat 1.3 times the
                // vertical motion. A drag of (150, 120) fails because 150 < 156.
                if (Mathf.Abs(delta.x) < SwipeDistance || Mathf.Abs(delta.x) < Mathf.Abs(delta.y) * 1.3f
                    || !Screen)
                {
                    return false;
                }

                // Dragging left (negative x) goes to the next chapter. Dragging right goes to the
                // previous one.
                return Screen.StepCharacter(delta.x < 0f ? 1 : -1);
            }
        }
    }
}
