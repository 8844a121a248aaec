/*
 * Runs a pool-table-styled on-screen keyboard that edits registered InputFields itself, appending
 * and removing characters rather than passing input through the field. Create builds the panel and
 * leaves it hidden. Register covers each field with a transparent tap catcher, which calls Focus
 * while the keyboard is enabled. Focus shows the panel, moves the gold caret into the field,
 * refreshes the preview line and the GO/NEXT caption, then lifts moveTarget so the field clears
 * the panel. On-screen keys, physical text input and Update's backspace, enter, tab and escape
 * handling all go through Type, Backspace, Next and Hide. The on/off choice persists in
 * PlayerPrefs, and Hide puts moveTarget back where it was.
 */
using System;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// The game's own on-screen keyboard, drawn as a pool table: a wooden rail
    /// with diamond sights, felt inside, and the character keys as table balls.
    /// The player switches it on or off. It drives an InputField directly, so
    /// one control serves every menu.
    public class PoolKeyboard : MonoBehaviour
    {
        /// <summary>
        /// Rows for the letter page, top to bottom. BuildKeys places row 3 between SHIFT and DEL,
        /// and the number row is the same on both pages.
        /// </summary>
        private static readonly string[] LetterRows =
            {"1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm"};
        /// <summary>
        /// The escaped double quote is one character, so the last row has seven keys: apostrophe,
        /// quote, comma, period, question mark, slash and bar.
        /// </summary>
        private static readonly string[] SymbolRows =
            {"1234567890", "!@#$%^&*()", "-_=+[]{};:", "'\",.?/|"};
        /// <summary>
        /// BuildKeys deals these colours in turn from a running counter. On the letter page, the
        /// ten number keys take indices 0 to 9, so the q key gets 10 % 7 = 3. The bottom row uses
        /// fixed indices instead.
        /// </summary>
        private static readonly Color[] BallColors =
        {
            new Color(0.98f, 0.78f, 0.10f), // 1 ball
            new Color(0.13f, 0.32f, 0.82f), // 2 ball
            new Color(0.86f, 0.15f, 0.13f), // 3 ball
            new Color(0.44f, 0.20f, 0.66f), // 4 ball
            new Color(0.97f, 0.50f, 0.10f), // 5 ball
            new Color(0.08f, 0.55f, 0.28f), // 6 ball
            new Color(0.55f, 0.10f, 0.12f), // 7 ball
        };
        /// <summary>
        /// PlayerPrefs key holding Enabled as 1 or 0.
        /// </summary>
        const string EnabledKey = "ElteRel.PoolKeyboard";
        /// <summary>
        /// Look codes for Special, which tests the literals 1 and 2. These constants match those
        /// values.
        /// </summary>
        const int CueBall = 0;
        const int Cue = 1;
        const int EightBall = 2;

        /// <summary>
        /// One transparent tap catcher per registered field; the Enabled setter shows or hides them
        /// together.
        /// </summary>
        readonly List<GameObject> catchers = new List<GameObject>();
        /// <summary>
        /// panel is the whole rail, and its active state is IsOpen. keyArea holds the keys that are
        /// rebuilt, moveTarget is what KeepVisible lifts, and caret is reparented into each focused
        /// field.
        /// </summary>
        RectTransform panel, keyArea, moveTarget, caret;
        /// <summary>
        /// Caption of the current GO key; it is replaced each time BuildKeys runs.
        /// </summary>
        Text goKey;
        /// <summary>
        /// Kept in registration order, which sets NEXT traversal and OpenInbuilt's default choice.
        /// </summary>
        readonly List<InputField> fields = new List<InputField>();
        readonly Dictionary<InputField, string> labels = new Dictionary<InputField, string>();
        /// <summary>
        /// Ball keys are keyed by their character and special keys by id. A later key with the same
        /// text replaces the earlier entry, so on the symbol page the bottom-row period replaces
        /// the one from the last symbol row.
        /// </summary>
        readonly Dictionary<string, Button> keys = new Dictionary<string, Button>();
        /// <summary>
        /// Invoked by Next once the last visible field is passed.
        /// </summary>
        Action submit;
        Page page = Page.Letters;
        bool shift;
        /// <summary>
        /// Either empty or text already wrapped in a colour tag by SetMessage.
        /// </summary>
        string message = "";
        /// <summary>
        /// moveHome is moveTarget's position before the first lift. moved marks a lift in progress,
        /// so a later Focus does not record an already lifted position as home.
        /// </summary>
        Vector2 moveHome;
        bool moved;

        /// <summary>
        /// False before Build has made the panel.
        /// </summary>
        public bool IsOpen => panel && panel.gameObject.activeSelf;
        public InputField Target { get; private set; }
        public IReadOnlyDictionary<string, Button> Keys => keys;
        public Button HideButton { get; private set; }
        public Button PhoneKeyboardButton { get; private set; }
        public Text PreviewText { get; private set; }

        /// Off until switched on, so nothing changes for a player who uses the
        /// phone keyboard or a browser input.
        public bool Enabled
        {
            // Defaults to 0, so a player who never switches it on reads as off.
            get => PlayerPrefs.GetInt(EnabledKey, 0) != 0;
            set
            {
                // Saved at once, then every catcher is matched to the new value. Switching off
                // also closes the panel through Hide.
                PlayerPrefs.SetInt(EnabledKey, value ? 1 : 0);
                PlayerPrefs.Save();
                // Unity's bool test skips catchers whose objects have been destroyed.
                foreach (var c in catchers)
                    if (c) c.SetActive(value);
                if (!value) Hide();
            }
        }

        /// Open the game's own keyboard on a field and switch it on, so the
        /// phone keyboard is not also raised over it.
        public void OpenInbuilt(InputField field = null)
        {
            Enabled = true;
            // Picks the first visible empty field, else the first visible field. If neither
            // exists, Focus gets null and returns without opening.
            if (!field)
                field = fields.Find(f => f && f.gameObject.activeInHierarchy && f.text.Length == 0)
                    ?? fields.Find(f => f && f.gameObject.activeInHierarchy);
            // A field already focused by Unity's own input handling is deactivated first, so the
            // system keyboard does not stay up under this one.
            if (field && field.isFocused) field.DeactivateInputField();
            Focus(field);
        }

        /// The other choice. Switches the built-in keyboard off and hands the
        /// field to the phone's, so the two are never open together.
        public void UsePhoneKeyboard()
        {
            // Target is read before switching off, because the setter calls Hide, which clears
            // Target.
            var field = Target;
            Enabled = false;
            if (field) field.ActivateInputField();
        }

        public static PoolKeyboard Create(RectTransform parent, RectTransform moveTarget, Action submit)
        {
            var go = new GameObject("PoolKeyboard", typeof(RectTransform));
            // Layer 5 is Unity's built-in UI layer.
            go.layer = 5;
            go.transform.SetParent(parent, false);
            UiKit.Stretch((RectTransform)go.transform);
            var keyboard = go.AddComponent<PoolKeyboard>();
            // moveTarget and submit must be set before Build. Hide then closes the freshly built
            // panel.
            keyboard.moveTarget = moveTarget;
            keyboard.submit = submit;
            keyboard.Build();
            keyboard.Hide();
            return keyboard;
        }

        /// Make a field use the game's keyboard instead of the system one.
        public void Register(InputField field, string label)
        {
            // Null or repeated registrations are ignored. The label is shown in the preview line.
            if (!field || fields.Contains(field)) return;
            fields.Add(field);
            labels[field] = label;

            var keeper = field.GetComponent<KeyboardKeeper>();
            // The delegate reads Enabled each time it is called, so it follows later toggles.
            if (keeper) keeper.Blocked = () => Enabled;

            // An invisible catcher on top, so tapping anywhere on the box brings
            // the game's keyboard up. Sitting on top, Unity's own touch
            // handling never sees the tap, so the system keyboard is not
            // raised over it.
            var catcher = UiKit.Panel("KeyboardTap", field.transform, new Color(0, 0, 0, 0));
            UiKit.Stretch(catcher.rectTransform);
            var button = catcher.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => Focus(field));
            catchers.Add(catcher.gameObject);
            // The catcher starts in step with the current setting.
            catcher.gameObject.SetActive(Enabled);
        }

        public void SetMessage(string text, bool error)
        {
            // Null or empty text clears the message. Otherwise it is tinted red-orange for errors
            // and cream for other messages.
            message = string.IsNullOrEmpty(text) ? ""
                : "<color=" + (error ? "#FF9A80" : "#F7F2DB") + ">" + text + "</color>";
            UpdatePreview();
        }

        public void Focus(InputField field)
        {
            // A null or hidden field is ignored, and the panel stays as it was.
            if (!field || !field.gameObject.activeInHierarchy) return;
            Target = field;
            panel.gameObject.SetActive(true);
            // A caret of its own, mirroring the field's current text each frame,
            // because the field's may be drawn behind the keyboard.
            caret.SetParent(field.textComponent.transform.parent, false);
            caret.gameObject.SetActive(true);
            UpdateGoKey();
            UpdatePreview();
            // Forces layout so the world corners read in KeepVisible include the panel just shown.
            Canvas.ForceUpdateCanvases();
            KeepVisible();
        }

        public void Hide()
        {
            Target = null;
            if (panel) panel.gameObject.SetActive(false);
            if (caret) caret.gameObject.SetActive(false);
            // moveTarget is restored only if a lift was recorded.
            if (moved && moveTarget) moveTarget.anchoredPosition = moveHome;
            moved = false;
        }

        /// <summary>
        /// Returns whether a character was appended. Text is always added at the end, whatever the
        /// field's own caret position.
        /// </summary>
        public bool Type(char c)
        {
            if (!Target) return false;
            if (shift && char.IsLetter(c)) c = char.ToUpperInvariant(c);
            // A characterLimit of 0 means no limit. With a limit of 8 and 8 characters present,
            // the character is rejected.
            if (Target.characterLimit > 0 && Target.text.Length >= Target.characterLimit) return false;
            if (Target.onValidateInput != null)
                c = Target.onValidateInput(Target.text, Target.text.Length, c);
            // A validator returning '\0' rejects the character.
            if (c == 0) return false;
            Target.text += c;
            // Shift lasts for one accepted character; after it, letters are relabelled lowercase.
            if (shift)
            {
                shift = false;
                Relabel();
            }
            UpdatePreview();
            return true;
        }
        public void Backspace()
        {
            // Does nothing with no target or empty text.
            if (!Target || Target.text.Length == 0) return;
            Target.text = Target.text.Substring(0, Target.text.Length - 1);
            UpdatePreview();
        }
        public void Next()
        {
            // Only fields visible now take part. If Target is not the last of them, focus moves
            // on. Otherwise, including when Target is missing from the list and i is -1, the
            // keyboard hides and submit runs. For example, with three visible fields and Target at
            // index 2, GO submits.
            var open = fields.FindAll(f => f && f.gameObject.activeInHierarchy);
            var i = open.IndexOf(Target);
            if (i >= 0 && i < open.Count - 1) { Focus(open[i + 1]); return; }
            Hide();
            submit?.Invoke();
        }

        void TogglePage()
        {
            // Every key object is rebuilt, so Button references taken from Keys before the toggle
            // belong to destroyed keys.
            page = page == Page.Letters ? Page.Symbols : Page.Letters;
            BuildKeys();
        }
        void ToggleShift()
        {
            // Relabel shows the new case on the letter keys and tints the SHIFT key.
            shift = !shift;
            Relabel();
        }

        // Blinks the caret and reads the physical keyboard's editing keys
        // each frame while open.
        void Update()
        {
            if (!IsOpen) return;
            // If the target field's page is hidden, the keyboard closes with it.
            if (Target && !Target.gameObject.activeInHierarchy)
            {
                Hide();
                return;
            }
            if (caret && Target)
            {
                // Unscaled time keeps the caret blinking while the game is paused; it shows for
                // 0.55 s of every second.
                caret.gameObject.SetActive(Mathf.Repeat(Time.unscaledTime, 1f) < 0.55f);
                var text = Target.textComponent;
                // The caret's x is the text's left offset plus its rendered width, clamped 2 short
                // of the rect, plus 2. With a preferred width of 120 in a 100-wide rect, the width
                // is 98 and the caret sits at offsetMin.x + 100.
                var width = Mathf.Min(text.preferredWidth, text.rectTransform.rect.width - 2f);
                caret.anchoredPosition = new Vector2(
                    text.rectTransform.offsetMin.x + width + 2f, 0);
            }

            // Input System keyboard; null on devices without one.
            var k = Keyboard.current;
            if (k == null) return;
            if (k.backspaceKey.wasPressedThisFrame) Backspace();
            // Enter, numpad enter and tab advance exactly as the GO key does.
            if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame
                || k.tabKey.wasPressedThisFrame)
                Next();
            if (k.escapeKey.wasPressedThisFrame) Hide();
        }

        void OnEnable()
        {
            // Paired with the unsubscribe in OnDisable, so each enable adds one handler.
            if (Keyboard.current != null) Keyboard.current.onTextInput += OnPhysicalKey;
        }
        void OnDisable()
        {
            if (Keyboard.current != null) Keyboard.current.onTextInput -= OnPhysicalKey;
        }
        void OnPhysicalKey(char c)
        {
            // Control characters are skipped because Update handles backspace and enter. Shift is
            // suspended around Type, so physical keys keep their own case and do not use up the
            // on-screen shift.
            if (!IsOpen || char.IsControl(c)) return;
            var wasShift = shift;
            shift = false;
            Type(c);
            shift = wasShift;
        }

        /// Keep the field being typed into above the keyboard, which is what
        /// the phone's keyboard does by resizing the window.
        void KeepVisible()
        {
            if (!moveTarget || !Target) return;
            // Home is captured only on the first lift of a session.
            if (!moved) { moveHome = moveTarget.anchoredPosition; moved = true; }

            // In this parent's own space, the space UI moves are made in.
            var self = (RectTransform)transform;
            var corners = new Vector3[4];
            ((RectTransform)Target.transform).GetWorldCorners(corners);
            // corners[0] is the field's bottom-left corner and corners[1] the panel's top-left.
            // Both are converted into this object's local space.
            var top = self.InverseTransformPoint(corners[0]).y;

            panel.GetWorldCorners(corners);
            // A 70-unit margin is kept between the field and the keyboard's top edge.
            var keyboardTop = self.InverseTransformPoint(corners[1]).y + 70;

            // How far the page must lift for the box to clear the keyboard.
            var lift = keyboardTop - top;
            if (lift > 0)
                moveTarget.anchoredPosition += new Vector2(0, lift);
        }

        void UpdatePreview()
        {
            if (!PreviewText) return;
            if (!Target) { PreviewText.text = message; return; }
            // Password fields show one bullet per character.
            var shown = Target.contentType == InputField.ContentType.Password
                ? new string('•', Target.text.Length) : Target.text;
            var label = labels.TryGetValue(Target, out var l) ? l : "";
            // The label is shown in gold capitals, then the escaped text, then any message after a
            // gap.
            PreviewText.text = "<color=#F2C46B><b>" + label.ToUpperInvariant() + "</b></color>   "
                + Escape(shown) + (message.Length > 0 ? "      " + message : "");
        }

        /// <summary>
        /// A zero-width space after each '&lt;' stops typed text from opening a rich-text tag in
        /// the preview.
        /// </summary>
        static string Escape(string s) => s.Replace("<", "<\u200B");

        void UpdateGoKey()
        {
            if (!goKey) return;
            var open = fields.FindAll(f => f && f.gameObject.activeInHierarchy);
            // Shows NEXT while Target is not the last visible field. A target that is absent
            // (index -1) also shows NEXT whenever any field is visible, and GO only when none are.
            goKey.text = open.IndexOf(Target) < open.Count - 1 ? "NEXT" : "GO";
        }

        // --- Layout ---

        void Build()
        {
            var self = (RectTransform)transform;
            // Anchored to the bottom edge across the full width, 430 units tall.
            var rail = UiKit.Panel("Rail", self, Color.white, 18, raycast: true);
            panel = rail.rectTransform;
            UiKit.Anchor(panel, new Vector2(0, 0), new Vector2(1, 0),
                new Vector2(0, 0), new Vector2(0, 430));

            // The rail is wood.
            var wood = UiKit.Rect("Wood", panel).gameObject.AddComponent<RawImage>();
            wood.texture = TableTextures.WoodStrip(new Color(0.36f, 0.20f, 0.10f), 512, 32, 1.2f, 0.05f);
            wood.uvRect = new Rect(0, 0, 3, 1);
            wood.raycastTarget = false;
            UiKit.Stretch(wood.rectTransform);
            rail.color = new Color(0.25f, 0.14f, 0.07f);

            // Diamond sights along the top rail.
            for (int i = 1; i < 8; i++)
            {
                var sight = UiKit.Panel("Sight", panel, new Color(0.94f, 0.9f, 0.8f), raycast: false);
                sight.raycastTarget = false;
                sight.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
                UiKit.Anchor(sight.rectTransform, new Vector2(i / 8f, 1), new Vector2(i / 8f, 1),
                    new Vector2(-4, -11), new Vector2(4, -3));
            }

            // The felt is inset 16 on the sides and top and 12 at the bottom.
            var felt = UiKit.Panel("Felt", panel,
                ItemCatalog.ClassicGreen * 1.15f, 12, raycast: false);
            felt.raycastTarget = false;
            UiKit.Anchor(felt.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(16, 12), new Vector2(-16, -16));
            var weave = UiKit.Rect("Weave", felt.transform).gameObject.AddComponent<RawImage>();
            weave.texture = TableTextures.FeltGrain;
            weave.color = new Color(1, 1, 1, 0.22f);
            weave.uvRect = new Rect(0, 0, 40, 8);
            weave.raycastTarget = false;
            UiKit.Stretch(weave.rectTransform);

            PreviewText = UiKit.Label("Preview", felt.transform, "",
                22, TextAnchor.MiddleLeft, UiKit.Cream);
            PreviewText.supportRichText = true;
            PreviewText.raycastTarget = false;
            PreviewText.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The preview stops 440 from the right, leaving room for the two buttons at -420 to
            // -190 and -180 to -12.
            UiKit.Anchor(PreviewText.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(20, -50), new Vector2(-440, -4));

            PhoneKeyboardButton = UiKit.Button("PhoneKeyboard", felt.transform, "Phone keyboard",
                UsePhoneKeyboard, UiKit.ButtonStyle.Ghost, 18, 40f);
            UiKit.Anchor((RectTransform)PhoneKeyboardButton.transform, new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-420, -48), new Vector2(-190, -6));

            HideButton = UiKit.Button("Hide", felt.transform, "Hide", Hide,
                UiKit.ButtonStyle.Ghost, 18, 40f);
            UiKit.Anchor((RectTransform)HideButton.transform, new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-180, -48), new Vector2(-12, -6));

            keyArea = UiKit.Rect("Keys", felt.transform);
            UiKit.Anchor(keyArea, Vector2.zero, Vector2.one, new Vector2(10, 8), new Vector2(-10, -56));

            // Created under the keyboard root; Focus reparents it into the field. It covers 20% to
            // 80% of the parent's height and is 3 units wide.
            var c = UiKit.Panel("Caret", transform, UiKit.Gold, raycast: false);
            c.raycastTarget = false;
            caret = c.rectTransform;
            caret.anchorMin = new Vector2(0, 0.2f);
            caret.anchorMax = new Vector2(0, 0.8f);
            caret.pivot = new Vector2(0, 0.5f);
            caret.sizeDelta = new Vector2(3, 0);

            BuildKeys();
        }

        void BuildKeys()
        {
            // The old keys and their dictionary entries are cleared before the current page is
            // laid out.
            UiKit.Clear(keyArea);
            keys.Clear();
            var rows = page == Page.Letters ? LetterRows : SymbolRows;

            int colour = 0;
            // Five rows, each a fifth of the key area. Row r spans 1-(r+1)/5 to 1-r/5, so row 0
            // covers 0.8 to 1.
            for (int r = 0; r < 5; r++)
            {
                var row = UiKit.Rect("Row" + r, keyArea);
                UiKit.Anchor(row, new Vector2(0, 1 - (r + 1) / 5f), new Vector2(1, 1 - r / 5f),
                    new Vector2(0, 3), new Vector2(0, -3));
                var layout = UiKit.Row(row, 8, 0, TextAnchor.MiddleCenter);
                layout.childControlWidth = layout.childControlHeight = true;
                layout.childForceExpandWidth = false;
                layout.childForceExpandHeight = true;

                // Rows 0 to 3 come from the page strings, with SHIFT and DEL flanking row 3.
                if (r < 4)
                {
                    var line = rows[r];
                    if (r == 3)
                        Special(row, "SHIFT", page == Page.Letters ? "Aa" : "#+=", 1.5f, ToggleShift);
                    foreach (var ch in line)
                    {
                        // Each closure types its own character.
                        var typed = ch;
                        BallKey(row, typed.ToString(), BallColors[colour++ % BallColors.Length],
                            () => Type(typed));
                    }
                    if (r == 3)
                        Special(row, "DEL", "DEL", 1.5f, Backspace, repeat: true);
                    continue;
                }

                // Bottom row: page toggle, underscore on the letter page only, the space bar as a
                // cue, period, and GO as the eight ball.
                Special(row, "123", page == Page.Letters ? "?123" : "ABC", 1.3f, TogglePage);
                if (page == Page.Letters) BallKey(row, "_", BallColors[4], () => Type('_'));
                Special(row, "SPACE", "space", 4.6f, () => Type(' '), Cue);
                BallKey(row, ".", BallColors[1], () => Type('.'));
                var go = Special(row, "GO", "GO", 1.6f, Next, EightBall);
                // Found by the child name that Special gives its caption.
                goKey = go.transform.Find("Caption").GetComponent<Text>();
            }
            // Restores the GO/NEXT caption and shift labels for the new keys.
            UpdateGoKey();
            Relabel();
        }

        /// A key drawn as a table ball, its character on the white spot.
        Button BallKey(RectTransform row, string ch, Color color, Action press)
        {
            var button = Key(row, "Key_" + ch, color, 1f, press);
            var spot = UiKit.Panel("Spot", button.transform, new Color(0.98f, 0.97f, 0.93f), raycast: false);
            spot.sprite = UiKit.Circle;
            spot.raycastTarget = false;
            spot.rectTransform.anchorMin = spot.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            // The fitter sizes the spot's width from its height, between 14% and 86% of the key,
            // so it stays round.
            spot.gameObject.AddComponent<AspectRatioFitter>().aspectMode = AspectRatioFitter.AspectMode.HeightControlsWidth;
            UiKit.Anchor(spot.rectTransform, new Vector2(0.5f, 0.14f), new Vector2(0.5f, 0.86f));

            var txt = UiKit.Label("Char", spot.transform, ch,
                28, TextAnchor.MiddleCenter, new Color(0.08f, 0.07f, 0.06f), FontStyle.Bold);
            txt.raycastTarget = false;
            txt.resizeTextForBestFit = true;
            txt.resizeTextMinSize = 14;
            txt.resizeTextMaxSize = 30;
            UiKit.Stretch(txt.rectTransform, 2);
            // Keyed by the typed character, which Relabel relies on.
            keys[ch] = button;
            return button;
        }

        Button Special(RectTransform row, string id, string caption, float widthUnits,
            Action press, int look = CueBall, bool repeat = false)
        {
            // Look 2 is black, look 1 is cue-wood, and the rest are ivory.
            var fill = look == 2 ? new Color(0.06f, 0.06f, 0.07f)
                 : look == 1 ? new Color(0.78f, 0.60f, 0.36f)
                 : new Color(0.95f, 0.93f, 0.87f);
            var button = Key(row, "Key_" + id, fill, widthUnits, press, repeat);

            // The space bar is a cue: a dark butt on the left and the ivory
            // ferrule on the right.
            if (look == 1)
            {
                var butt = UiKit.Panel("Butt", button.transform, new Color(0.25f, 0.12f, 0.07f), raycast: false);
                butt.raycastTarget = false;
                UiKit.Anchor(butt.rectTransform, new Vector2(0, 0.20f), new Vector2(0.28f, 0.80f),
                    new Vector2(8, 0));
                var ferrule = UiKit.Panel("Ferrule", button.transform, new Color(0.96f, 0.95f, 0.9f), raycast: false);
                ferrule.raycastTarget = false;
                UiKit.Anchor(ferrule.rectTransform, new Vector2(0.94f, 0.20f), new Vector2(1f, 0.8f),
                    new Vector2(0, 0), new Vector2(-8, 0));
            }

            // The GO key is the black ball, its spot at the left end.
            if (look == 2)
            {
                var spot = UiKit.Panel("Spot", button.transform, new Color(0.98f, 0.97f, 0.93f), raycast: false);
                spot.sprite = UiKit.Circle;
                spot.raycastTarget = false;
                UiKit.Anchor(spot.rectTransform, new Vector2(0.5f, 0.12f), new Vector2(0.5f, 0.88f));
                spot.gameObject.AddComponent<AspectRatioFitter>().aspectMode = AspectRatioFitter.AspectMode.HeightControlsWidth;
                var eight = UiKit.Label("Eight", spot.transform, "8",
                    16, TextAnchor.MiddleCenter, new Color(0.08f, 0.07f, 0.06f), FontStyle.Bold);
                eight.raycastTarget = false;
                UiKit.Stretch(eight.rectTransform);
                spot.rectTransform.anchorMin = new Vector2(0.08f, 0.18f);
                spot.rectTransform.anchorMax = new Vector2(0.08f, 0.82f);
                spot.rectTransform.pivot = new Vector2(0, 0.5f);
            }

            var txt = UiKit.Label("Caption", button.transform, caption,
                22, TextAnchor.MiddleCenter, look == 2 ? Color.white : new Color(0.12f, 0.10f, 0.08f),
                FontStyle.Bold);
            txt.raycastTarget = false;
            UiKit.Stretch(txt.rectTransform, 4);
            // The GO caption is shifted 40 to the right to clear the spot on its left.
            if (look == 2) txt.rectTransform.offsetMin = new Vector2(40, txt.rectTransform.offsetMin.y);
            keys[id] = button;
            return button;
        }

        Button Key(RectTransform row, string name, Color color, float widthUnits,
            Action press, bool repeat = false)
        {
            var face = UiKit.Panel(name, row, color, 14, raycast: true);
            var layout = face.gameObject.AddComponent<LayoutElement>();
            // Keys share a row by flexible units. Row 3 on the letter page is 1.5 + 7 + 1.5 = 10
            // units, so each ball gets a tenth of the row.
            layout.flexibleWidth = widthUnits;
            // With a preferred width of 0, width comes only from the flexible share, down to 20.
            layout.preferredWidth = 0;
            layout.minWidth = 20;

            // Glass and depth, so each key reads as a physical key.
            var shine = UiKit.Panel("Shine", face.transform, new Color(1, 1, 1, 0.28f), 10, raycast: false);
            shine.raycastTarget = false;
            UiKit.Anchor(shine.rectTransform, new Vector2(0.06f, 0.62f), new Vector2(0.5f, 0.92f));
            var shadow = face.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, 0.45f);
            shadow.effectDistance = new Vector2(2, -3);

            var button = face.gameObject.AddComponent<Button>();
            button.targetGraphic = face;
            var colors = button.colors;
            colors.pressedColor = new Color(0.75f, 0.75f, 0.75f);
            colors.highlightedColor = Color.white;
            button.colors = colors;

            // Repeating keys fire from pointer down through RepeatPress rather than onClick, so
            // one press is not counted twice.
            if (repeat)
            {
                // Holding backspace keeps going, as a real key does.
                var r = face.gameObject.AddComponent<RepeatPress>();
                r.onPress = press;
            }
            else button.onClick.AddListener(() => press());
            return button;
        }

        void Relabel()
        {
            // Only single-letter keys change case. GetComponentInChildren returns the ball's Char
            // label, the first Text under the key.
            foreach (var pair in keys)
                if (pair.Key.Length == 1 && char.IsLetter(pair.Key[0]))
                {
                    var t = pair.Value.GetComponentInChildren<Text>();
                    if (t) t.text = shift ? pair.Key.ToUpperInvariant() : pair.Key;
                }
            if (keys.TryGetValue("SHIFT", out var shiftKey))
                shiftKey.targetGraphic.color = shift ? UiKit.Gold : new Color(0.95f, 0.93f, 0.87f);
        }

        enum Page { Letters, Symbols }

        /// A key that types again while held, starting as phone keys do.
        sealed class RepeatPress : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            public Action onPress;
            bool held;
            float next;

            public void OnPointerDown(PointerEventData e) { held = true; next = Time.unscaledTime + 0.45f; onPress?.Invoke(); }
            public void OnPointerUp(PointerEventData e) => held = false;
            public void OnPointerExit(PointerEventData e) => held = false;

            void Update()
            {
                if (!held || Time.unscaledTime < next) return;
                next = Time.unscaledTime + 0.06f;
                onPress?.Invoke();
            }
        }
    }
}
