using ElteRel.Game;
using ElteRel.Input;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// The in-match pause overlay: Resume, Restart (new rack), Return to Main Menu, and a gear that
    /// slides in the full <see cref="SettingsPanel"/> without losing the pause. Open it with the
    /// Escape key; it pauses the simulation (single-player / hot-seat) or blocks aiming (online,
    /// where matches can't be paused) while shown.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class PauseMenu : MonoBehaviour
    {
        public PoolGameManager game;                 // resolved at runtime
        [Tooltip("The overlay shown/hidden by Open/Close (a child of this object).")]
        public GameObject panelRoot;
        public Button resumeButton;
        public Button mainMenuButton;

        /// <summary>True while the overlay is open.</summary>
        public bool IsOpen => panelRoot && panelRoot.activeSelf;

        CueController cue;
        CanvasGroup fade;            // overlay fade + card scale, played when the overlay opens
        RectTransform card;          // the centred card (scaled a touch in on open)
        const float FadeSeconds = 0.18f;

        /// <summary>Built-at-runtime controls (beyond panel.prefab's Resume / Main Menu).</summary>
        public Button SettingsButton { get; private set; }
        public Button GuideButton { get; private set; }
        public Button RestartButton { get; private set; }
        /// <summary>The themed in-app confirmation shown for Leave Match (and New Match mid-rack).</summary>
        public GameObject ConfirmDialog { get; private set; }
        public Text ConfirmTitle { get; private set; }
        public Text ConfirmText { get; private set; }
        public Button ConfirmLeaveButton { get; private set; }
        public Button ConfirmStayButton { get; private set; }

        static Texture2D arrow;      // circular back-arrow glyph for the guide's close button
        System.Action confirmAction;
        /// <summary>True while the leave/restart confirmation is showing.</summary>
        public bool IsConfirming => ConfirmDialog && ConfirmDialog.activeSelf;
        /// <summary>The in-match guide reachable from these controls (Rules + Abilities).</summary>
        public GuideScreen Guide { get; private set; }
        /// <summary>The full settings panel reachable from these controls.</summary>
        public SettingsPanel Settings { get; private set; }

        void Awake()
        {
            if (!game) game = FindAnyObjectByType<PoolGameManager>();
            cue = FindAnyObjectByType<CueController>();
            // Inactive objects are included because the settings window starts hidden.
            Settings = FindAnyObjectByType<SettingsPanel>(FindObjectsInactive.Include); // the settings window (hidden by default)

            if (resumeButton) resumeButton.onClick.AddListener(Close);
            if (mainMenuButton) mainMenuButton.onClick.AddListener(ReturnToMainMenu);

            BuildExtras();   // Settings / Guide / Restart controls and the confirmation
            // The overlay is hidden after the extras are built, so the cloned buttons and
            // confirmation start hidden with it.
            if (panelRoot) panelRoot.SetActive(false);
        }

        void OnDestroy()
        {
            // If the game object goes away mid-pause, don't leave time stopped.
            if (game)
            {
                // Both holds are released, because either one may have been set depending on the
                // mode when the menu opened.
                game.SetPaused(this, false);
                game.SetInputBlocked(this, false);
            }
        }

        bool Online => game && game.Mode == GameMode.Online;

        void Update()
        {
            // A restart begins a fresh rack, so it's unavailable online (the session carries on).
            if (RestartButton) RestartButton.gameObject.SetActive(!Online);

            // Scale the overlay's fade gently and ease the panel in a touch, so the pause menu
            // breathes rather than snapping open.
            if (IsOpen && fade)
            {
                // Unscaled time keeps the fade independent of the time scale. For example, 0.09 s
                // after opening gives t = 0.5, eased = 0.75 and a scale of 0.985.
                float t = Mathf.Clamp01((Time.unscaledTime - openedAt) / FadeSeconds);
                // A quadratic ease-out: fast at first, settling at 1.
                float eased = 1f - (1f - t) * (1f - t);
                fade.alpha = eased;
                if (card) card.localScale = Vector3.one * Mathf.Lerp(0.94f, 1f, eased);
            }

            if (!PointerInput.EscapePressedThisFrame()) return;
            // Escape closes the innermost thing first (confirmation, then the guide, then settings),
            // and otherwise toggles pause. It never fires while the player is lining up a shot,
            // or while an ability offer is asking for a target.
            if (!IsOpen && cue && cue.IsDragging) return;
            if (!IsOpen && cue && cue.AbilityInterceptor != null) return;
            if (!IsOpen && AbilityDescriptionPanel.AnyOpen) return;   // a description popover closes first

            // This order closes the innermost layer first. Only when none of them is open does
            // Escape toggle the overlay.
            if (IsConfirming) { ConfirmDialog.SetActive(false); return; }
            if (Guide && Guide.IsOpen) { Guide.Close(); return; }
            if (Settings && Settings.IsOpen) { Settings.Hide(); return; }
            if (IsOpen) Close(); else Open();
        }

        /// <summary>Show the overlay and hold the match (single-player / hot-seat).</summary>
        public void Open()
        {
            // The open time is reset only when the overlay goes from hidden to shown, so calling
            // Open while it is open doesn't replay the fade.
            if (panelRoot && !panelRoot.activeSelf)
            {
                openedAt = Time.unscaledTime;
                if (fade) fade.alpha = 0f;
            }
            if (panelRoot) panelRoot.SetActive(true);
            // A stale confirmation from an earlier Ask never reappears on open.
            if (ConfirmDialog) ConfirmDialog.SetActive(false);
            SetHold(true);
        }

        /// <summary>Hide the overlay and give control back.</summary>
        public void Close()
        {
            if (panelRoot) panelRoot.SetActive(false);
            if (ConfirmDialog) ConfirmDialog.SetActive(false);
            if (Guide) Guide.Close();
            SetHold(false);
        }

        /// <summary>
        /// Holds the match while the menu is up: online the game itself is never paused (the
        /// session carries on), so the shot/aim input gate is what keeps this client still.
        /// </summary>
        void SetHold(bool on)
        {
            if (!game) return;

            // Only one kind of hold is ever set by this menu, and the other is released. Switching
            // mode while open therefore never leaves a stale pause or block.
            if (Online)
            {
                game.SetPaused(this, false);
                game.SetInputBlocked(this, on);
            }
            else
            {
                game.SetInputBlocked(this, false);
                game.SetPaused(this, on);
            }
        }

        /// <summary>
        /// True while a match is in progress — leaving (or restarting) then abandons the game,
        /// so the confirmation is asked first.
        /// </summary>
        public bool MatchInProgress =>
            game && PoolGameManager.IsMatch(game.Mode)
                 && game.State != GameState.GameOver && game.State != GameState.Error;

        /// <summary>Go back to the main menu — asking first in a live match.</summary>
        public void ReturnToMainMenu()
        {
            // Outside a live match, or without the dialog, this leaves immediately.
            if (MatchInProgress && ConfirmDialog)
            {
                Ask("Leave the match?",
                    Online
                        ? "Leave the online match? Your opponent will be told you left, and the game won't count."
                        : "Leave this match? An unfinished match pays no Gold and isn't recorded.",
                    "Leave match", LeaveNow);
                return;
            }
            LeaveNow();
        }

        /// <summary>
        /// Leave the match right now: close the pause overlay and hand over to the session to
        /// return to the main menu.
        /// </summary>
        public void LeaveNow()
        {
            Close();
            // Close runs first so this menu's pause or input block is released before the session
            // moves on.
            GameSession.ReturnToMenu();
        }

        /// <summary>Begin a fresh rack — asking first mid-rack, once shots have been taken.</summary>
        public void RestartMatch()
        {
            if (Online || !game) return;   // online matches can't be restarted mid-session

            // A rack with no shots taken restarts without asking, since nothing would be lost.
            if (MatchInProgress && game.ShotCount > 0 && ConfirmDialog)
            {
                Ask("Restart the match?",
                    "Start again from a new rack? This game is abandoned: it pays no Gold and isn't recorded.",
                    "Restart", RestartNow);
                return;
            }
            RestartNow();
        }

        /// <summary>Close the overlay and begin a fresh rack (what the settings panel invokes too).</summary>
        public void RestartNow()
        {
            // The guard is repeated because the settings panel calls this directly, bypassing
            // RestartMatch.
            if (Online || !game) return;   // online matches can't be restarted mid-session
            Close();
            game.NewRack();
        }

        void Ask(string title, string text, string confirmCaption, System.Action onConfirm)
        {
            confirmAction = onConfirm;
            if (ConfirmTitle) ConfirmTitle.text = title;
            ConfirmText.text = text;
            UiKit.SetCaption(ConfirmLeaveButton, confirmCaption);
            ConfirmDialog.SetActive(true);
        }

        void Confirmed()
        {
            // With nothing stored, the Leave button falls back to leaving. The action is cleared
            // before it runs, so an Ask made inside it keeps its own action.
            var action = confirmAction ?? (System.Action)LeaveNow;
            confirmAction = null;
            action();
        }

        /// <summary>Slide the full settings panel over the overlay (the pause stays in force).</summary>
        public void OpenSettings()
        {
            if (Settings) Settings.Show();
        }

        /// <summary>The in-match guide — opened from the pause overlay.</summary>
        public void OpenGuide()
        {
            // The guide is built lazily on first use and then reused.
            if (!Guide) Guide = GuideScreen.Create(transform, 26);
            Guide.Open(GuideScreen.Tab.Rules);
        }

        // ---- wiring the extra controls onto prefab panel.prefab --------------------------

        void BuildExtras()
        {
            if (resumeButton && resumeButton.transform.parent)
            {
                var column = resumeButton.transform.parent;   // PauseOverlay's button column

                // Three extra buttons cloned off Resume keep the panel's own look; they sit
                // between Resume (0) and Main Menu, at indices 1 to 3.
                SettingsButton = CloneButton(resumeButton, "SettingsButton", "Settings", () => OpenSettings(), 1);
                GuideButton = CloneButton(resumeButton, "GuideButton", "Guide", () => OpenGuide(), 2);
                RestartButton = CloneButton(resumeButton, "RestartButton", "Restart Match", () => RestartMatch(), 3);

                if (column.TryGetComponent<VerticalLayoutGroup>(out var layout)) layout.spacing = 12f;

                // The card is only resized and scaled when the parent is named "Card". Otherwise
                // card stays null and the open animation only fades.
                if (column.parent is RectTransform panelCard && panelCard.name == "Card")
                {
                    // Room for the extra buttons.
                    card = panelCard;
                    // Offsets of -282 to 282 make the card 564 units tall.
                    UiKit.Anchor(card, card.anchorMin, card.anchorMax,
                        new Vector2(card.offsetMin.x, -282f), new Vector2(card.offsetMax.x, 282f));
                    var title = card.transform.Find("Title")?.GetComponent<Text>();
                    if (title) title.text = "PAUSED";

                    // A brass inner frame on the pause card.
                    var framer = UiKit.Panel("Frame", card, new Color(UiTheme.Brass.r, UiTheme.Brass.g, UiTheme.Brass.b, 0.45f), 0, false);
                    framer.sprite = UiTheme.Frame; framer.type = Image.Type.Sliced;
                    UiKit.Stretch(framer.rectTransform, 8f);
                    // Placed first so the frame draws behind the card's title and buttons.
                    framer.transform.SetAsFirstSibling();

                    // The home link, as a strip just below the card.
                    UiKit.Anchor((RectTransform)SiteLinks.HomeLink(card, 19, TextAnchor.MiddleCenter).transform,
                        new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, -36f), new Vector2(0f, -4f));
                }

                UiTheme.Style(resumeButton, "Resume", UiTheme.PlayIcon, UiTheme.Variant.Felt, 26);
                UiTheme.Style(SettingsButton, "Settings", UiTheme.GearIcon, UiTheme.Variant.Leather, 26);
                UiTheme.Style(GuideButton, "Guide", UiTheme.BookIcon, UiTheme.Variant.Leather, 26);
                UiTheme.Style(RestartButton, "Restart Match", UiTheme.ResetIcon, UiTheme.Variant.Leather, 26);

                if (mainMenuButton) UiTheme.Style(mainMenuButton, "Main Menu", UiTheme.HomeIcon, UiTheme.Variant.Oxblood, 26);
            }

            if (panelRoot)
            {
                // An existing CanvasGroup is reused, so a second one is never added.
                fade = panelRoot.TryGetComponent<CanvasGroup>(out var existing) ? existing : panelRoot.AddComponent<CanvasGroup>();
                // The confirmation exists only with a panelRoot. Without it, ConfirmDialog is null
                // and leaving or restarting happens at once.
                BuildConfirm();
            }
        }

        /// <summary>Clone a prefab button (keeps its look), rebind it, and slot it into the column.</summary>
        static Button CloneButton(Button template, string name, string caption, UnityAction action, int index)
        {
            var go = Instantiate(template.gameObject, template.transform.parent);
            go.name = name;
            go.transform.SetSiblingIndex(index);
            var btn = go.GetComponent<Button>();
            // Only script-added listeners are removed. Listeners set in the inspector on the
            // template carry over to the clone.
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(action);
            UiKit.SetCaption(btn, caption);
            return btn;
        }

        /// <summary>The themed leave/restart confirmation (sits over the pause card).</summary>
        void BuildConfirm()
        {
            var scrim = UiKit.Panel("Confirm", panelRoot.transform, new Color(0f, 0f, 0f, 0.60f), 0, true);
            UiKit.Stretch(scrim.rectTransform, 0f);
            ConfirmDialog = scrim.gameObject;

            var card = UiKit.CardPanel("Card", scrim.transform);
            UiKit.FitToScreen(card.rectTransform, 20f);   // the warning text is variable; fit the screen
            // This makes a 680 × 260 card centred on screen.
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-340f, -130f), new Vector2(340f, 130f));
            UiKit.Column(card, 16f, 0, TextAnchor.MiddleCenter, true).padding = new RectOffset(30, 30, 26, 26);

            ConfirmTitle = UiKit.Heading("Title", card.transform, "Leave the match?", 40, TextAnchor.MiddleCenter);
            UiKit.Size(ConfirmTitle, 52f);
            ConfirmText = UiKit.Label("Text", card.transform, "", 20, TextAnchor.MiddleCenter, UiKit.Cream);
            UiKit.Size(ConfirmText, 60f);

            var row = UiKit.Rect("Buttons", card.transform);
            UiKit.Row(row, 14f, 0, TextAnchor.MiddleLeft);
            UiKit.Size(row, 58f);
            ConfirmStayButton = UiTheme.Button("Stay", row, "Keep playing", UiTheme.PlayIcon,
                () => ConfirmDialog.SetActive(false), UiTheme.Variant.Felt, 21, 56f);
            UiKit.Size(ConfirmStayButton, 56f, 0f, 1f);
            ConfirmLeaveButton = UiTheme.Button("Leave", row, "Leave match", null, Confirmed, UiTheme.Variant.Oxblood, 21, 56f);
            UiKit.Size(ConfirmLeaveButton, 56f, 0f, 1f);

            // The dialog stays hidden until Ask shows it.
            ConfirmDialog.SetActive(false);
        }

        /// <summary>
        /// An open ring with an arrowhead at one end, for the guide's close button — the ring is
        /// a soft antialiased band; the arrowhead is a crisp solid triangle.
        /// </summary>
        public static Texture2D BackArrowIcon()
        {
            // One texture is built once and shared by every PauseMenu.
            if (arrow) return arrow;
            const int s = 96;
            arrow = new Texture2D(s, s, TextureFormat.RGBA32, false);
            arrow.name = "PauseArrow";
            arrow.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[s * s];
            // For s = 96 this gives c = 47.5, ring = 30.72 and stroke = 5.28, all in pixels.
            float c = (s - 1) / 2f, ring = s * 0.32f, stroke = s * 0.055f;

            // Ring: a band along the stroke with a gentle antialiased edge, open between
            // 330° and 40°.
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float dx = x - c, dy = y - c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float ang = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg; if (ang < 0) ang += 360f;
                    float a = 0f;
                    // The gap runs from 330° through 0° to 40°, so only this wrapped range is
                    // drawn.
                    if (ang is >= 40f and <= 330f)
                        a = Mathf.Clamp01(stroke + 0.75f - Mathf.Abs(r - ring));
                    px[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }

            // Arrowhead at the ring's open end (40°), centred on it, via an edge-sign test
            // (needs no winding order).
            float theta = 40f * Mathf.Deg2Rad;
            Vector2 cc = new Vector2(c + Mathf.Cos(theta) * ring, c + Mathf.Sin(theta) * ring);
            // This is the tangent toward decreasing angle, so the tip points into the gap. The tip
            // is 15.36 px out and the base half-width is 13.44 px when s = 96.
            Vector2 u = new Vector2(Mathf.Sin(theta), -Mathf.Cos(theta)); // along the ring
            Vector2 w = new Vector2(Mathf.Cos(theta), Mathf.Sin(theta));  // out from the centre
            Vector2 tip = cc + u * s * 0.16f, p1 = cc + w * s * 0.14f, p2 = cc - w * s * 0.14f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                    if (InTriangle(new Vector2(x, y), tip, p1, p2))
                        px[y * s + x] = new Color32(255, 255, 255, 255);

            // Passing true frees the CPU-side copy after upload, so the cached texture can't be
            // read or redrawn afterwards. Mipmaps are off for a small UI glyph.
            arrow.SetPixels32(px); arrow.Apply(false, true);
            return arrow;
        }

        static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(p, a, b), d2 = Cross(p, b, c), d3 = Cross(p, c, a);
            // A point is inside when no two edge tests disagree in sign. Zeros count as inside, so
            // the edges are filled.
            bool negative = d1 < 0 || d2 < 0 || d3 < 0, positive = d1 > 0 || d2 > 0 || d3 > 0;
            return !(negative && positive);
        }
        static float Cross(Vector2 p, Vector2 a, Vector2 b) => (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);

        /// <summary>
        /// -1 until the first open sets it.
        /// </summary>
        float openedAt = -1f;
    }
}
