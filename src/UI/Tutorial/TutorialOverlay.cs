/*
 * Runs a full-screen guided tour that darkens the screen, leaves one rectangle lit and explains it
 * in a floating panel. Create makes a sorted overlay canvas, and Build adds the dim strips, a
 * click blocker, gold frame strips, a generated arrow sprite, the text panel, a skip button and a
 * section chooser, all hidden under root. StartTour filters the steps from TutorialSteps.Build by
 * section, and Show then runs each step: it exits the previous step, enters the new one, fills the
 * text, sizes the panel and saves progress on a first launch. Every LateUpdate recomputes the
 * target in root-local space, tiles the dims around it, places the panel and the arrow, and polls
 * AdvanceWhen. End saves the result code and raises the static Ended event, while Close only hides
 * the overlay.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ElteRel.Input;
using ElteRel.Progression;
using ElteRel.Story;
using ElteRel.UI.Story;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI.Tutorial
{
    /// <summary>
    /// Full-screen teaching tour. It dims everything except one spotlighted rectangle, points at it
    /// with a bobbing arrow, explains it in a word-wrapped panel and moves step-by-step.
    /// </summary>
    public sealed class TutorialOverlay : MonoBehaviour
    {
        /// <summary>
        /// Passed to UiKit.OverlayCanvas in Create as the overlay canvas sort order.
        /// </summary>
        public const int SortingOrder = 60;
        private const float Margin = 24f;
        /// <summary>
        /// Width of the skip button column at the bottom right. PanelWidth and PlacePanel both
        /// subtract it so the panel keeps clear of the button.
        /// </summary>
        private const float SkipWidth = 132f;
        private const float SkipHeight = 210f;
        /// <summary>
        /// Padding added on every side of the target rectangle. It is also the panel's column
        /// spacing and the arrow's bob amplitude.
        /// </summary>
        private const float HolePad = 10f;

        public MainMenu menu;

        /// <summary>
        /// Parent of every overlay piece. Its active state defines IsOpen, and its rect is the
        /// coordinate space for all spotlight geometry.
        /// </summary>
        RectTransform root;
        /// <summary>
        /// Four dark strips that UpdateTarget tiles around the hole: above, below, left and right.
        /// They take raycasts, so clicks outside the hole are swallowed.
        /// </summary>
        readonly Image[] dims = new Image[4];
        /// <summary>
        /// Four thin gold strips drawn just outside the hole. Their alpha pulses each frame.
        /// </summary>
        readonly Image[] frame = new Image[4];
        RectTransform chooser;
        /// <summary>
        /// Transparent panel sized to the hole unless the step's target is interactive. It blocks
        /// clicks on the highlighted control.
        /// </summary>
        RectTransform holeBlocker;
        RectTransform bodyViewport;
        RectTransform pictureHolder;
        Image arrowImage;
        ScrollRect bodyScroll;
        Text eyebrow;
        /// <summary>
        /// Unscaled time when Show last ran. LateUpdate measures the 0.25 second grace before
        /// AdvanceWhen from this value.
        /// </summary>
        float stepShownAt;
        const float HostHeight = 116f;

        /// <summary>
        /// Shared by all overlays. The ArrowSprite getter builds it on first use.
        /// </summary>
        static Sprite arrowSprite;

        public bool IsOpen => root && root.gameObject.activeSelf;
        public bool ChooserOpen => chooser && chooser.gameObject.activeSelf;
        public bool FirstLaunch { get; private set; }
        public int StepIndex { get; private set; }
        public int StepCount => steps.Count;
        /// <summary>
        /// Null when StepIndex is -1, which is the value set before the first Show and after
        /// closing.
        /// </summary>
        public TutorialStep CurrentStep => StepIndex >= 0 && StepIndex < steps.Count ? steps[StepIndex] : null;
        public IReadOnlyList<TutorialStep> Steps => steps;
        public Button NextButton { get; private set; }
        public Button BackButton { get; private set; }
        public Button SkipButton { get; private set; }
        public RectTransform Panel { get; private set; }
        public RectTransform Arrow { get; private set; }
        public RectTransform Chooser => chooser;
        public IReadOnlyDictionary<string, Button> ChooserButtons => chooserButtons;
        public Text TitleText { get; private set; }

        public CharacterPortrait Host { get; private set; }

        public Text BodyText { get; private set; }
        public Text ProgressText { get; private set; }
        public Rect HighlightRect { get; private set; }
        public bool HasTarget { get; private set; }
        public Vector2 ArrowTip { get; private set; }
        public bool DemoDone { get; private set; }
        /// <summary>
        /// Title and body of the current step, plus any text added through RecordShownText. Show
        /// resets it for each step.
        /// </summary>
        public string ShownText => shown.ToString();
        public event Action Closed;
        /// <summary>
        /// Static, and raised only from End with 2 for finish or 3 for skip. Close and
        /// CloseInternal raise the instance Closed event instead.
        /// </summary>
        public static event Action<int> Ended;
        readonly List<TutorialStep> steps = new List<TutorialStep>();
        readonly Dictionary<string, Button> chooserButtons = new Dictionary<string, Button>();
        readonly StringBuilder shown = new StringBuilder();
        /// <summary>
        /// Scratch buffer that TryTargetRect reuses for every target each frame, instead of
        /// allocating a new array.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// The overlay comes back hidden, so the caller must follow up with StartFirstLaunch or
        /// OpenChooser.
        /// </summary>
        public static TutorialOverlay Create(MainMenu menu)
        {
            Canvas canvas = UiKit.OverlayCanvas("TutorialOverlay", null, SortingOrder);
            TutorialOverlay overlay = canvas.gameObject.AddComponent<TutorialOverlay>();
            overlay.menu = menu;
            overlay.Build((RectTransform)canvas.transform);
            return overlay;
        }

        /// <summary>
        /// Later siblings draw on top, so the order here sets the layering. Dims, blocker and
        /// frames are at the bottom, the arrow and panel above them, then the skip button, and the
        /// chooser covers everything.
        /// </summary>
        void Build(RectTransform canvasRect)
        {
            root = UiKit.Rect("Root", canvasRect);
            UiKit.Stretch(root);

            // Corner gives each piece a centred anchor and pivot. SetBox relies on this when it
            // writes a rectangle's center and size as anchoredPosition and sizeDelta.
            for (int i = 0; i < 4; i++) { dims[i] = UiKit.Panel("Dim" + i, root, new Color(0, 0, 0, 0.66f), raycast: true); Corner(dims[i].rectTransform); }
            // Alpha 0 makes it invisible, while raycast true still lets it catch clicks over the
            // hole.
            Image blocker = UiKit.Panel("HoleBlocker", root, new Color(0, 0, 0, 0f), raycast: true);
            holeBlocker = blocker.rectTransform;
            Corner(holeBlocker);
            for (int i = 0; i < 4; i++)
            {
                frame[i] = UiKit.Panel("Frame" + i, root, UiKit.Gold, raycast: false);
                // Frames and arrow ignore raycasts, so they never intercept clicks aimed at the
                // spotlighted control.
                frame[i].raycastTarget = false;
                Corner(frame[i].rectTransform);
            }

            arrowImage = UiKit.Panel("Arrow", root, UiKit.Gold, raycast: false);
            arrowImage.sprite = ArrowSprite;
            arrowImage.raycastTarget = false;
            Arrow = arrowImage.rectTransform;
            Arrow.anchorMin = Arrow.anchorMax = new Vector2(0.5f, 0.5f);
            // PlaceArrow steps back half of this 96-unit width from the tip to find the arrow's
            // center.
            Arrow.sizeDelta = new Vector2(96f, 96f);
            Shadow shadow = arrowImage.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, 0.6f);
            shadow.effectDistance = new Vector2(3f, -3f);

            BuildPanel();
            BuildSkip();
            BuildChooser();
            // Everything stays hidden until OpenChooser or StartTour activates root.
            root.gameObject.SetActive(false);
        }

        static void Corner(RectTransform rt)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
        }

        /// <summary>
        /// The panel is a vertical stack: host header, scrolling body, picture slot and footer. The
        /// ContentSizeFitter makes its height follow the children, so LayoutPanel only sets the
        /// width and the body and picture heights.
        /// </summary>
        void BuildPanel()
        {
            Image panel = UiKit.CardPanel("Panel", root);
            panel.raycastTarget = true;
            Panel = panel.rectTransform;
            Corner(Panel);
            Outline outline = panel.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.45f);
            outline.effectDistance = new Vector2(2f, -2f);

            VerticalLayoutGroup column = UiKit.Column(panel, HolePad, padding: 0, anchor: TextAnchor.UpperLeft, stretch: true);
            column.padding = new RectOffset(30, 30, 24, 22);
            column.childForceExpandHeight = false;
            panel.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            RectTransform host = UiKit.Rect("Host", Panel);
            UiKit.Size(host, HostHeight);
            // The portrait is added only if the story catalog returns a character for "mrpool".
            // Otherwise heading stays 0 and the eyebrow and title start at the left edge.
            StoryCharacter mrPool = StoryCatalog.Current.Character("mrpool");
            float heading = 0f;
            if (mrPool != null)
            {
                Host = CharacterPortrait.Create(host, mrPool, circle: true, caption: "MR POOL");
                Host.Crop(mrPool.portraitCrop);
                Host.Bubble.gameObject.SetActive(false);
                RectTransform ht = (RectTransform)Host.transform;
                ht.anchorMin = new Vector2(0f, 0f);
                ht.anchorMax = new Vector2(0f, 1f);
                ht.pivot = new Vector2(0f, 0.5f);
                ht.sizeDelta = new Vector2(HostHeight * 0.9f, -14f);
                ht.anchoredPosition = new Vector2(0f, -4f);
                // Text indent past the portrait: 116 × 0.9 + 18 = 122.4 units.
                heading = HostHeight * 0.9f + 18f;
            }
            eyebrow = UiKit.Label("Section", host, "", 16, color: UiKit.Gold, style: FontStyle.Bold);
            UiKit.Anchor(eyebrow.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(heading, -40f), new Vector2(0f, -16f));
            TitleText = UiKit.Heading("Title", host, "", 36, TextAnchor.UpperLeft);
            UiKit.Anchor(TitleText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(heading, 4f), new Vector2(0f, -42f));
            TitleText.resizeTextForBestFit = true;
            TitleText.resizeTextMinSize = 22;
            TitleText.resizeTextMaxSize = 36;

            RectTransform content;
            // The body sits in a scroll list whose viewport height LayoutPanel sets per step, so
            // long text scrolls instead of growing the panel.
            bodyScroll = UiKit.ScrollList("Body", Panel, out content, 0f, padding: 0);
            bodyViewport = (RectTransform)bodyScroll.transform;
            BodyText = UiKit.Label("Text", content, "", 22, color: UiKit.Cream);
            BodyText.horizontalOverflow = HorizontalWrapMode.Wrap;
            BodyText.verticalOverflow = VerticalWrapMode.Overflow;

            pictureHolder = UiKit.Rect("Picture", Panel);
            // Starts with zero height. LayoutPanel sets the height and visibility from each step's
            // illustration.
            UiKit.Size(pictureHolder, 0f);

            RectTransform footer = UiKit.Rect("Footer", Panel);
            UiKit.Size(footer, 66f);
            HorizontalLayoutGroup row = UiKit.Row(footer, 12f, padding: 0, anchor: TextAnchor.MiddleLeft);
            row.childControlHeight = true;
            row.childForceExpandHeight = true;
            ProgressText = UiKit.Label("Progress", footer, "", 18, color: UiKit.Muted, alignment: TextAnchor.MiddleLeft, style: FontStyle.Bold);
            UiKit.Size(ProgressText, 66f, 0f, 1f);
            // Back and Next are wired to the same public methods that Escape and AdvanceWhen use,
            // so every input path shares their guards.
            BackButton = UiKit.Button("Back", footer, "← Back", Back, UiKit.ButtonStyle.Ghost, 22, 64f);
            UiKit.Size(BackButton, 64f, 150f);
            NextButton = UiKit.Button("Next", footer, "Next →", Next, UiKit.ButtonStyle.Primary, 24, 64f);
            UiKit.Size(NextButton, 64f, 190f);
        }

        /// <summary>
        /// The skip button is pinned to the bottom-right corner, 12 units from the right edge and
        /// Margin from the bottom. It is SkipHeight tall and SkipWidth wide.
        /// </summary>
        void BuildSkip()
        {
            SkipButton = UiKit.Button("SkipTutorial", root, "Skip\nTutorial", Skip, UiKit.ButtonStyle.Plate, 26, SkipHeight);
            RectTransform rt = (RectTransform)SkipButton.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(SkipWidth, SkipHeight);
            rt.anchoredPosition = new Vector2(-12f, Margin);

            // A touch of gold so it reads as an escape hatch rather than a mystery button.
            Outline outline = SkipButton.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.7f);
            outline.effectDistance = new Vector2(2f, -2f);
        }

        /// <summary>
        /// Builds a full-screen 70% black scrim holding a card of options. Each option starts a
        /// tour limited to one section, or to no filter.
        /// </summary>
        void BuildChooser()
        {
            Image scrim = UiKit.Panel("Chooser", root, new Color(0f, 0f, 0f, 0.7f), raycast: true);
            chooser = scrim.rectTransform;
            UiKit.Stretch(chooser);
            Image card = UiKit.CardPanel("Card", chooser);
            card.raycastTarget = true;
            RectTransform crt = card.rectTransform;
            Corner(crt);
            crt.sizeDelta = new Vector2(620f, 0f);
            VerticalLayoutGroup col = UiKit.Column(card, 12f, padding: 0, anchor: TextAnchor.UpperCenter, stretch: true);
            col.padding = new RectOffset(32, 32, 26, 28);
            card.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            UiKit.Size(UiKit.Label("Eyebrow", crt, "T U T O R I A L", 16, color: UiKit.Gold, alignment: TextAnchor.MiddleCenter, style: FontStyle.Bold), 24f);
            UiKit.Size(UiKit.Heading("Title", crt, "What would you like to see?", 34, TextAnchor.MiddleCenter), 48f);
            // Null means no section filter, so every step from TutorialSteps.Build is kept.
            Option("full", "Full Tutorial", () => StartTour(null), UiKit.ButtonStyle.Primary);
            Option("menu", "The main menu", () => StartTour(new[] { TutorialSection.Menu }));
            Option("basics", "How to play", () => StartTour(new[] { TutorialSection.Basics }));
            Option("fouls", "Fouls & ball in hand", () => StartTour(new[] { TutorialSection.Fouls }));
            // This option exists only when the item catalog has abilities, so ChooserButtons may
            // lack the "abilities" key.
            if (ItemCatalog.Current.abilities.Count > 0)
                Option("abilities", "Abilities", () => StartTour(new[] { TutorialSection.Abilities }));
            Option("close", "Close", () => Close(), UiKit.ButtonStyle.Ghost);
            chooser.gameObject.SetActive(false);

            // Adds a button to the card and registers it in chooserButtons under id. A repeated id
            // would overwrite the earlier entry.
            void Option(string id, string caption, Action action, UiKit.ButtonStyle style = UiKit.ButtonStyle.Plate)
            {
                Button b = UiKit.Button("Option_" + id, crt, caption, () => action(), style, 24, 64f);
                UiKit.Size(b, 64f);
                chooserButtons[id] = b;
            }
        }

        /// <summary>
        /// Draws a right-pointing arrow once into a 64×64 white texture, with the shape carried in
        /// alpha. The Image tints it gold. The bar spans x 4–38 with half-height 8 about y 32, and
        /// the head narrows from x 34 to its tip at x 62.
        /// </summary>
        static Sprite ArrowSprite
        {
            get
            {
                if (arrowSprite) return arrowSprite;
                const int n = 64;
                // Antialias the arrow shape by 4x4 supersampling so it stays smooth at any size.
                Color32[] px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        int hits = 0;
                        for (int sy = 0; sy < 4; sy++)
                            for (int sx = 0; sx < 4; sx++)
                            {
                                float fx = x + (sx + 0.5f) / 4f;
                                float fy = y + (sy + 0.5f) / 4f;
                                bool inBar = fx >= 4f && fx <= 38f && Mathf.Abs(fy - 32f) <= 8f;
                                bool inHead = fx >= 34f && fx <= 62f && Mathf.Abs(fy - 32f) <= (62f - fx) * 0.92f;
                                if (inBar || inHead) hits++;
                            }
                        // Coverage becomes alpha. For example, 8 of 16 subsamples inside gives 255
                        // × 8 / 16 = 127 after integer division.
                        byte a = (byte)(255 * hits / 16);
                        px[y * n + x] = new Color32(255, 255, 255, a);
                    }
                Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "TutorialArrow", wrapMode = TextureWrapMode.Clamp };
                tex.SetPixels32(px);
                // The second argument makes the texture unreadable from script after upload, so no
                // CPU copy is kept.
                tex.Apply(false, true);
                // The pivot is centred, so the rotation in PlaceArrow turns the arrow about its
                // middle.
                arrowSprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
                return arrowSprite;
            }
        }

        // ---------- Lifecycle ----------

        /// <summary>First ever launch: the chooser is skipped, the full tour starts, and every step
        /// change is written to the profile so a force-quit resumes instead of replaying.</summary>
        public void StartFirstLaunch()
        {
            PlayerData data = PlayerDataService.Data;
            // The saved step is resumed only while tutorialState is 1, the value StartTour writes
            // when a first-launch tour starts. StartTour clamps the saved index into range.
            int resume = data.tutorialState == 1 ? data.tutorialStep : 0;
            StartTour(null, firstLaunch: true, startAt: resume);
        }

        /// <summary>Opened from the menu: chooser first, then one tutorial on top.</summary>
        public void OpenChooser()
        {
            // Root must be active for IsOpen. The tour pieces are hidden so only the chooser scrim
            // shows.
            root.gameObject.SetActive(true);
            SetTourVisible(false);
            chooser.gameObject.SetActive(true);
            FirstLaunch = false;
        }

        /// <summary>
        /// Order of work: filter steps, show the overlay, mark the first launch as in progress,
        /// then show the starting step.
        /// </summary>
        public void StartTour(IEnumerable<TutorialSection> sections, bool firstLaunch = false, int startAt = 0)
        {
            HashSet<TutorialSection> wanted = sections != null ? new HashSet<TutorialSection>(sections) : null;
            steps.Clear();
            foreach (TutorialStep step in TutorialSteps.Build(menu))
                if (wanted == null || wanted.Contains(step.Section)) steps.Add(step);
            // An empty selection closes at once, which raises Closed without Ended.
            if (steps.Count == 0) { Close(); return; }

            FirstLaunch = firstLaunch;
            chooser.gameObject.SetActive(false);
            root.gameObject.SetActive(true);
            SetTourVisible(true);
            // The lambda returns false when the state is already 1, reporting no change.
            if (firstLaunch) PlayerDataService.Mutate(d =>
            {
                if (d.tutorialState == 1) return false;
                d.tutorialState = 1;
                return true;
            });
            // Show(-1) from nothing: CurrentStep is null so no Exit, then Enter for the first step.
            StepIndex = -1;
            // The clamp keeps a stale saved index usable. With 20 steps, a saved 99 becomes 19 and
            // a negative value becomes 0.
            Show(Mathf.Clamp(startAt, 0, steps.Count - 1));
        }

        void SetTourVisible(bool on)
        {
            foreach (Image dim in dims) dim.gameObject.SetActive(on);
            foreach (Image f in frame) f.gameObject.SetActive(on);
            holeBlocker.gameObject.SetActive(on);
            Arrow.gameObject.SetActive(on);
            Panel.gameObject.SetActive(on);
            SkipButton.gameObject.SetActive(on);
        }

        /// <summary>
        /// The precondition is 0 ≤ index &lt; steps.Count, since step is dereferenced without a
        /// null check. Re-showing the same index skips Exit but runs Enter again.
        /// </summary>
        void Show(int index)
        {
            TutorialStep previous = CurrentStep;
            if (previous != null && index != StepIndex) previous.Exit?.Invoke();
            StepIndex = index;
            TutorialStep step = CurrentStep;
            // Demo completion belongs to one step, so it resets on every step change.
            DemoDone = false;
            stepShownAt = Time.unscaledTime;
            step.Enter?.Invoke();

            shown.Clear();
            eyebrow.text = "MR POOL  ·  " + TutorialSteps.SectionName(step.Section).ToUpperInvariant();
            // Basics uses the thinking pose, Fouls and Abilities the playful pose, and every other
            // section the casual pose.
            if (Host) Host.SetPose(
                step.Section == TutorialSection.Basics ? CharacterPose.Thinking
                : step.Section == TutorialSection.Fouls || step.Section == TutorialSection.Abilities ? CharacterPose.Playful
                : CharacterPose.Casual, animate: false);
            TitleText.text = step.Title;
            BodyText.text = step.Body;
            ProgressText.text = $"Step {index + 1} of {steps.Count}";
            shown.AppendLine(step.Title).AppendLine(step.Body);
            BackButton.gameObject.SetActive(index > 0);
            // The last step's Next becomes Finish, which routes to End(2) through Next.
            UiKit.SetCaption(NextButton, index == steps.Count - 1 ? "Finish ✓" : "Next →");
            LayoutPanel(step);

            // The current index is saved on every step of a first launch, so a restart resumes
            // here through StartFirstLaunch.
            if (FirstLaunch) PlayerDataService.Mutate(d =>
            {
                if (d.tutorialStep == index) return false;
                d.tutorialStep = index;
                return true;
            });
            // Runs at once so the spotlight and panel position are right before the next
            // LateUpdate.
            UpdateTarget();
        }

        public void Next()
        {
            // Ignored while closed, while the chooser is up, or with no step. On the last step it
            // finishes instead of advancing.
            if (!IsOpen || ChooserOpen || CurrentStep == null) return;
            if (StepIndex >= steps.Count - 1) Finish();
            else Show(StepIndex + 1);
        }

        public void Back()
        {
            // Does nothing on the first step, so Escape there leaves the tour open.
            if (!IsOpen || ChooserOpen || StepIndex <= 0) return;
            Show(StepIndex - 1);
        }

        public void Skip() => End(3);

        void Finish() => End(2);

        /// <summary>
        /// result is written to tutorialState: 2 for finished, 3 for skipped.
        /// </summary>
        void End(int result)
        {
            // persist must be read before CloseInternal, which clears FirstLaunch. It is true on a
            // first launch, when ShouldAutoStart approves the saved state, or when finishing and
            // the state is not already 2.
            bool persist = FirstLaunch || TutorialProgress.ShouldAutoStart(PlayerDataService.Data.tutorialState)
                || (result == 2 && PlayerDataService.Data.tutorialState != 2);
            CloseInternal();
            if (persist)
                PlayerDataService.Mutate(d =>
                {
                    // The saved step resets to 0, so a later resume cannot start mid-tour.
                    d.tutorialState = result;
                    d.tutorialStep = 0;
                    return true;
                });
            Ended?.Invoke(result);
        }

        public void Close() => CloseInternal();

        void CloseInternal()
        {
            // Lets the active step undo whatever its Enter set up before the overlay hides.
            CurrentStep?.Exit?.Invoke();
            steps.Clear();
            StepIndex = -1;
            FirstLaunch = false;
            // Destroys any illustration built for the last step.
            UiKit.Clear(pictureHolder);
            if (root) root.gameObject.SetActive(false);
            Closed?.Invoke();
        }

        /// <summary>A demo step was completed. Marks it done and updates the Next caption.</summary>
        public void NotifyDemoDone()
        {
            DemoDone = true;
            // On the last step the caption stays Finish ✓. Otherwise the caption acknowledges the
            // demo.
            UiKit.SetCaption(NextButton, StepIndex == steps.Count - 1 ? "Finish ✓" : "Nice! Next →");
        }

        /// <summary>Appends extra text to the record of what the current step has shown.</summary>
        public void RecordShownText(string text) => shown.AppendLine(text);

        // ---------- Geometry ----------

        Rect CanvasRect => root.rect;

        /// <summary>
        /// Targeted steps use 700 units and plain steps 860, capped by the width left after the
        /// skip column and three margins. On a 1920-wide canvas that room is 1920 − 132 − 72 =
        /// 1716, so the preferred width is used.
        /// </summary>
        float PanelWidth(bool hasTarget)
        {
            float room = CanvasRect.width - SkipWidth - Margin * 3f;
            return Mathf.Clamp(hasTarget ? 700f : 860f, 360f, room);
        }

        void LayoutPanel(TutorialStep step)
        {
            bool hasTarget = step.Targets != null;
            float width = PanelWidth(hasTarget);
            Panel.sizeDelta = new Vector2(width, Panel.sizeDelta.y);
            // Removes the panel's 30-unit left and right padding.
            float inner = width - 60f;

            UiKit.Clear(pictureHolder);
            // Steps without an illustration collapse the picture slot to zero height and hide it.
            float pictureH = step.Illustration != null ? step.IllustrationHeight : 0f;
            LayoutElement pictureElement = pictureHolder.GetComponent<LayoutElement>();
            pictureElement.preferredHeight = pictureElement.minHeight = pictureH;
            pictureHolder.gameObject.SetActive(pictureH > 0f);
            if (step.Illustration != null)
            {
                RectTransform area = UiKit.Rect("Area", pictureHolder);
                area.anchorMin = area.anchorMax = new Vector2(0.5f, 0.5f);
                area.sizeDelta = new Vector2(inner, pictureH);
                // The illustration callback builds its content inside a fresh Area rect sized to
                // the inner width.
                step.Illustration(area, this);
            }

            // Whatever does not fit scrolls. The body is sized to its real wrapped height first so the
            // scrollbar never appears on a step that fits and never hides text on one that does not.
            Text body = BodyText;
            // Measures the body at the width it will wrap to, so textHeight matches the rendered
            // text.
            TextGenerationSettings settings = body.GetGenerationSettings(new Vector2(inner - 16f, 0f));
            // The generator reports pixels, so the result is divided by pixelsPerUnit. The 0.01
            // floor avoids dividing by zero.
            float textHeight = body.cachedTextGeneratorForLayout.GetPreferredHeight(body.text, settings) / Mathf.Max(0.01f, body.pixelsPerUnit);
            float room = CanvasRect.height - Margin * 2f;
            // Fixed parts of the panel's height: 46 is the column's 24 + 22 vertical padding, then
            // the host header, the 66-unit footer, spacing and any picture.
            float chrome = 46f + HostHeight + 66f + HolePad * 3f + pictureH + (pictureH > 0f ? HolePad : 0f);
            // Example: a 1080-tall canvas with no picture gives room 1032 and chrome 258, so bodyH
            // is capped at 774. A 200-unit text gets 206, and a very short one still gets 30.
            float bodyH = Mathf.Clamp(textHeight + 6f, 30f, Mathf.Max(60f, room - chrome));
            LayoutElement le = bodyViewport.GetComponent<LayoutElement>();
            if (!le) le = bodyViewport.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = le.minHeight = bodyH;
            le.flexibleHeight = 0f;
            // Each new step starts scrolled to the top.
            bodyScroll.verticalNormalizedPosition = 1f;
            // Rebuilds now so Panel.rect.size holds the new height when PlacePanel reads it later
            // in this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(Panel);
        }

        void LateUpdate()
        {
            if (!IsOpen) return;
            if (PointerInput.EscapePressedThisFrame())
            {
                // Predictable close: chooser closes the tutorial, a tutorial goes back a step.
                if (ChooserOpen) Close(); else Back();
            }
            // Runs every frame so the spotlight follows moving targets and the frame keeps
            // pulsing.
            if (ChooserOpen || CurrentStep == null) return;
            UpdateTarget();
            TutorialStep step = CurrentStep;
            // The 0.25 second grace stops a condition that is already true when the step appears
            // from advancing it immediately.
            if (step?.AdvanceWhen != null && Time.unscaledTime - stepShownAt > 0.25f && step.AdvanceWhen()) Next();
        }

        /// <summary>
        /// Unions the screen corners of every active target into root-local space. It returns false
        /// when the step has no target callback, nothing is active, or the union is 1 unit or less
        /// in either direction.
        /// </summary>
        bool TryTargetRect(TutorialStep step, out Rect rect)
        {
            rect = new Rect();
            RectTransform[] targets = step.Targets?.Invoke();
            if (targets == null) return false;
            bool any = false;
            Vector2 min = default, max = default;
            foreach (RectTransform t in targets)
            {
                if (!t || !t.gameObject.activeInHierarchy) continue;
                Canvas c = t.GetComponentInParent<Canvas>();
                // Targets on overlay canvases convert with no camera. Other canvases use their
                // root canvas's world camera.
                Camera cam = c && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
                t.GetWorldCorners(corners);
                for (int i = 0; i < 4; i++)
                {
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, corners[i]);
                    // The null camera treats root's canvas as screen-space overlay. Corners that
                    // fail to convert are skipped.
                    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screen, null, out Vector2 local)) continue;
                    if (!any) { min = max = local; any = true; }
                    else { min = Vector2.Min(min, local); max = Vector2.Max(max, local); }
                }
            }
            if (!any) return false;
            rect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            return rect.width > 1f && rect.height > 1f;
        }

        void UpdateTarget()
        {
            TutorialStep step = CurrentStep;
            if (step == null) return;
            HasTarget = TryTargetRect(step, out Rect r);
            Rect canvas = CanvasRect;

            if (!HasTarget)
            {
                // With no target, one dim covers the whole canvas and the other strips collapse.
                // The frames and arrow hide.
                SetBox(dims[0].rectTransform, canvas);
                for (int i = 1; i < 4; i++) SetBox(dims[i].rectTransform, Rect.zero);
                SetBox(holeBlocker, Rect.zero);
                foreach (Image f in frame) f.gameObject.SetActive(false);
                Arrow.gameObject.SetActive(false);
                // -66 is half of SkipWidth, which shifts the centred panel left of the skip
                // column.
                Panel.anchoredPosition = new Vector2(-66f, 0f);
                return;
            }

            // Example: a 100×40 target becomes a 120×60 hole with HolePad 10.
            Rect hole = Rect.MinMaxRect(r.xMin - HolePad, r.yMin - HolePad, r.xMax + HolePad, r.yMax + HolePad);
            HighlightRect = hole;
            // The top and bottom strips span the full width, while the left and right strips only
            // span the hole's height, so the four tile the canvas around the hole without overlap.
            SetBox(dims[0].rectTransform, Rect.MinMaxRect(canvas.xMin, hole.yMax, canvas.xMax, canvas.yMax));
            SetBox(dims[1].rectTransform, Rect.MinMaxRect(canvas.xMin, canvas.yMin, canvas.xMax, hole.yMin));
            SetBox(dims[2].rectTransform, Rect.MinMaxRect(canvas.xMin, hole.yMin, hole.xMin, hole.yMax));
            SetBox(dims[3].rectTransform, Rect.MinMaxRect(hole.xMax, hole.yMin, canvas.xMax, hole.yMax));
            // Interactive steps leave the hole open to clicks. Otherwise the transparent blocker
            // covers it.
            SetBox(holeBlocker, step.InteractiveTarget ? Rect.zero : hole);

            // Alpha swings between 0.3 and 1.0, with one cycle about every 1.57 seconds.
            float pulse = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 4f);
            // The top and bottom strips extend 4 units past each side to fill the frame's corners.
            SetBox(frame[0].rectTransform, Rect.MinMaxRect(hole.xMin - 4f, hole.yMax, hole.xMax + 4f, hole.yMax + 4f));
            SetBox(frame[1].rectTransform, Rect.MinMaxRect(hole.xMin - 4f, hole.yMin - 4f, hole.xMax + 4f, hole.yMin));
            SetBox(frame[2].rectTransform, Rect.MinMaxRect(hole.xMin - 4f, hole.yMin, hole.xMin, hole.yMax));
            SetBox(frame[3].rectTransform, Rect.MinMaxRect(hole.xMax, hole.yMin, hole.xMax + 4f, hole.yMax));
            foreach (Image f in frame)
            {
                f.gameObject.SetActive(true);
                f.color = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, pulse);
            }

            // The panel is placed first because PlaceArrow aims from the panel's new position.
            PlacePanel(hole);
            PlaceArrow(hole);
        }

        static void SetBox(RectTransform rt, Rect r)
        {
            rt.anchoredPosition = r.center;
            // A negative size collapses to zero, for example a dim strip when the hole reaches
            // past the canvas edge.
            rt.sizeDelta = new Vector2(Mathf.Max(0f, r.width), Mathf.Max(0f, r.height));
        }

        /// <summary>
        /// Tries four spots next to the hole, grown by 70 units: right, left, below, then above.
        /// Each is clamped inside the margins and left of the skip column. The first spot with no
        /// overlap wins, otherwise the smallest overlap does.
        /// </summary>
        void PlacePanel(Rect hole)
        {
            Rect room = CanvasRect;
            Vector2 size = Panel.rect.size;
            float rightBound = room.xMax - SkipWidth - 36f;
            float minX = room.xMin + Margin;
            float maxY = room.yMax - Margin;
            float minY = room.yMin + Margin;
            Rect legal = Rect.MinMaxRect(minX, minY, rightBound, maxY);

            Rect avoid = Rect.MinMaxRect(hole.xMin - 70f, hole.yMin - 70f, hole.xMax + 70f, hole.yMax + 70f);
            // When the panel is larger than the legal area, Max pins it to the lower and left
            // bounds instead of inverting the clamp range.
            Vector2 Clamp(Vector2 c) => new Vector2(
                Mathf.Clamp(c.x, legal.xMin + size.x * 0.5f, Mathf.Max(legal.xMin + size.x * 0.5f, legal.xMax - size.x * 0.5f)),
                Mathf.Clamp(c.y, legal.yMin + size.y * 0.5f, Mathf.Max(legal.yMin + size.y * 0.5f, legal.yMax - size.y * 0.5f)));
            Vector2[] candidates =
            {
                Clamp(new Vector2(avoid.xMax + size.x * 0.5f, hole.center.y)),
                Clamp(new Vector2(avoid.xMin - size.x * 0.5f, hole.center.y)),
                Clamp(new Vector2(hole.center.x, avoid.yMin - size.y * 0.5f)),
                Clamp(new Vector2(hole.center.x, avoid.yMax + size.y * 0.5f)),
            };
            Vector2 best = candidates[0];
            float bestScore = float.MaxValue;
            foreach (Vector2 c in candidates)
            {
                float overlap = Overlap(new Rect(c - size * 0.5f, size), avoid);
                // A later candidate replaces the current best only if it overlaps by more than 1
                // square unit less, so near-ties keep the earlier spot.
                if (overlap < bestScore - 1f) { bestScore = overlap; best = c; }
                if (overlap <= 0f) break;
            }
            Panel.anchoredPosition = best;
        }

        static float Overlap(Rect a, Rect b)
        {
            float w = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            float h = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            // Returns the intersection area, or 0 when the rectangles only touch or are apart.
            return w <= 0f || h <= 0f ? 0f : w * h;
        }

        void PlaceArrow(Rect hole)
        {
            // The pointer's tip rests just outside the spotlight rim, bobbing back and forth
            // so it is the one moving thing on an otherwise still screen.
            Arrow.gameObject.SetActive(true);
            Vector2 from = Panel.anchoredPosition;
            Vector2 to = hole.center;
            Vector2 dir = to - from;
            // If the panel center sits on the hole center, the arrow defaults to pointing down.
            if (dir.sqrMagnitude < 1f) dir = Vector2.down;
            dir.Normalize();
            // Distance from the hole center to its edge along dir is the smaller of the distances
            // to the vertical and horizontal edges. Example: a 200×100 hole with dir (1,0) puts
            // rim 100 units left of center.
            float toHole = Mathf.Abs(dir.x) > 0.0001f ? hole.width * 0.5f / Mathf.Abs(dir.x) : float.MaxValue;
            float toHoleY = Mathf.Abs(dir.y) > 0.0001f ? hole.height * 0.5f / Mathf.Abs(dir.y) : float.MaxValue;
            Vector2 rim = to - dir * Mathf.Min(toHole, toHoleY);
            float bob = HolePad * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f));
            // The tip sits 8 to 18 units outside the rim as bob moves between 0 and HolePad.
            ArrowTip = rim - dir * (8f + bob);

            // Moves the arrow's center half its width back along dir so its leading edge meets
            // ArrowTip.
            Arrow.anchoredPosition = ArrowTip - dir * (Arrow.sizeDelta.x * 0.5f);
            // The sprite points along +x, so the angle of dir turns it toward the hole.
            Arrow.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
        }
    }
}
