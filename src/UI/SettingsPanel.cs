/*
 * Builds and runs a settings panel: hidden legacy physics sliders, an effects volume row, and rows
 * built in code for music, aim sensitivity, the leaderboard name and two-column preference
 * toggles. Awake and OnEnable both call BuildLayout, which runs only once. OnEnable wires the
 * stock sliders and buttons and subscribes to preference change events, and OnDisable undoes both.
 * Each handler writes one preference, and Pull copies every stored value back into the controls
 * and captions. Show and Hide pause and resume the game manager under this panel's own key.
 */
using ElteRel.Audio;
using ElteRel.Fx;
using ElteRel.Game;
using ElteRel.Core;
using ElteRel.Input;
using ElteRel.Notifications;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    // Settings panel: effects and music volume, aim sensitivity, the
    // leaderboard name and the on/off preference rows, with a defaults
    // button. The legacy physics sliders are hidden; matches always use the
    // standard physics.
    public class SettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// Used only when the panel has no Canvas of its own and Awake adds one with overridden
        /// sorting.
        /// </summary>
        public const int SortingOrder = 30;
        public PoolGameManager game;
        public PoolAudio audioPlayer;
        // The settings asset (kept for the scene builder; the panel no longer edits physics).
        [Tooltip("The settings asset (kept for the scene builder; the panel no longer edits physics).")]
        public PoolSettings settings;
        /// <summary>
        /// Used as the effects volume when there is no audio player and no saved volume, and as the
        /// value Defaults restores to the player.
        /// </summary>
        const float DefaultVolume = AudioPrefs.DefaultEffectsVolume;

        [Header("Legacy physics rows (hidden; physics lives in ElteRel Labs)")]
        public Slider maxShotSpeed;
        public Slider rollingFriction;
        public Slider cushionRestitution;
        public Slider ballRestitution;
        [Header("Shown")]
        public Slider volume;
        public Button defaultsButton;
        public Button closeButton;
        public Text valuesText;
        /// <summary>
        /// Set while Pull writes stored values into sliders, so that value-changed handlers return
        /// early instead of writing those same values back.
        /// </summary>
        bool syncing;
        /// <summary>
        /// Awake and OnEnable both call BuildLayout. Without this flag the code-built rows would be
        /// created twice and the panel would grow by another 100 at each edge.
        /// </summary>
        bool built;

        // Music volume slider and music mute toggle.
        public Slider MusicVolume { get; private set; }
        public Button MuteMusicToggle { get; private set; }
        // The leaderboard display name.
        public InputField NameInput { get; private set; }
        // Double-Tap Smart Shot toggle and its explanatory note.
        public Button SmartShotToggle { get; private set; }
        public Text SmartShotNote { get; private set; }
        public Button GameplayAnimationsToggle { get; private set; }

        // Animation controls: gameplay effects and in-match emotes.
        public Button EmoteAnimationsToggle { get; private set; }

        // Aim sensitivity slider and its value readout.
        public Slider AimSensitivity { get; private set; }
        public Text AimSensitivityValue { get; private set; }
        /// <summary>
        /// Ignored during Pull. The readout shows the stored sensitivity read back from AimPrefs
        /// rather than the raw slider value v.
        /// </summary>
        public void SetAimSensitivity(float v)
        {
            if (syncing) return;
            AimPrefs.Sensitivity = v;
            if (AimSensitivityValue) AimSensitivityValue.text = AimPrefs.Describe(AimPrefs.Sensitivity);
        }

        // Button-sound and notification toggles.
        public void SetButtonSounds(bool on)
        {
            AudioPrefs.ButtonSounds = on;
            // Refreshes captions so the toggle's label and selected state match the new value at
            // once.
            Pull();
        }

        public void SetNotifications(bool on)
        {
            GameNotifications.Enabled = on;
            Pull();
        }

        // Reopens the main menu's tutorial; the panel closes first so the
        // tutorial runs over the live menu.
        public void ReplayTutorial()
        {
            // If the scene has no MainMenu, the panel stays open and nothing happens.
            var menu = Object.FindAnyObjectByType<MainMenu>();
            if (!menu) return;
            Hide();
            menu.OpenTutorial(true);
        }

        public Button FullscreenToggle { get; private set; }
        public Button ReplayTutorialButton { get; private set; }
        public Button ButtonSoundsToggle { get; private set; }
        public Button NotificationsToggle { get; private set; }

        /// <summary>
        /// Live volume from the audio player when one is set, otherwise the saved volume, falling
        /// back to DefaultVolume when nothing is saved.
        /// </summary>
        float Volume => audioPlayer ? audioPlayer.volume : PoolAudio.SavedVolume(DefaultVolume);

        void Awake()
        {
            // An existing Canvas is left as it is, so its sorting order is not forced to
            // SortingOrder.
            if (!GetComponent<Canvas>())
            {
                var canvas = gameObject.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingOrder = SortingOrder;
                gameObject.AddComponent<GraphicRaycaster>();
            }
            BuildLayout();
        }

        void OnEnable()
        {
            // These lookups repeat on each enable as long as the fields stay unassigned.
            if (!game) game = UnityEngine.Object.FindAnyObjectByType<PoolGameManager>();
            if (!audioPlayer) audioPlayer = UnityEngine.Object.FindAnyObjectByType<PoolAudio>();

            // Usually a no-op, because Awake already built the layout.
            BuildLayout();

            if (volume)
            {
                volume.minValue = 0f;
                volume.maxValue = 1f;
                // Listeners added here are removed in OnDisable, so repeated enable and disable
                // cycles never stack handlers.
                volume.onValueChanged.AddListener(OnVolume);
            }
            if (defaultsButton) defaultsButton.onClick.AddListener(OnDefaults);
            if (closeButton) closeButton.onClick.AddListener(Hide);
            // Edits to audio or aim preferences made elsewhere refresh the panel while it is
            // enabled.
            AudioPrefs.Changed += Pull;
            AimPrefs.Changed += Pull;
            Pull();
        }

        void OnDisable()
        {
            AudioPrefs.Changed -= Pull;
            AimPrefs.Changed -= Pull;
            // Flush any pending aim-sensitivity change.
            AimPrefs.Save();
            if (volume) volume.onValueChanged.RemoveListener(OnVolume);
            if (defaultsButton) defaultsButton.onClick.RemoveListener(OnDefaults);
            if (closeButton) closeButton.onClick.RemoveListener(Hide);
            // Releases the pause even when the object is deactivated some way other than Hide.
            if (game) game.SetPaused(this, false);
        }

        public void Show()
        {
            gameObject.SetActive(true);
            // Passes the panel itself as the pause owner. The same reference releases the pause in
            // Hide and OnDisable.
            if (game) game.SetPaused(this, true);

            Pull();
        }

        public void Hide()
        {
            // Commits the name before deactivating, so text that never got an end-edit event is
            // still saved. Deactivation then runs OnDisable, which saves aim preferences and
            // unpauses again.
            CommitName();
            AimPrefs.Save();
            gameObject.SetActive(false);
            if (game) game.SetPaused(this, false);
        }

        public void Toggle()
        {
            if (gameObject.activeSelf) Hide();
            else Show();
        }

        public bool IsOpen => gameObject.activeSelf;

        // Preference setters write through the player-data service and
        // refresh the panel.
        public void SetSmartShot(bool on)
        {
            // The lambda returns false when the stored value already matches and true after
            // writing, telling the service whether anything changed.
            PlayerDataService.Mutate(d => { if (d.doubleTapSmartShot == on) return false; d.doubleTapSmartShot = on; return true; });
            Pull();
        }

        /// <summary>
        /// Flips the stored value, not a cached one, so repeated clicks alternate correctly.
        /// </summary>
        public void ToggleSmartShot() => SetSmartShot(!PlayerDataService.Data.doubleTapSmartShot);

        // Animation controls.
        public void SetGameplayAnimations(bool on)
        {
            FxSettings.SetGameplayAnimations(on);
            Pull();
        }

        // Flips fullscreen and relabels the row after a short delay, once the
        // display mode has changed.
        public void ToggleFullscreen()
        {
            if (DisplaySetup.Instance) DisplaySetup.Instance.ToggleFullscreen();
            // Pull is delayed 0.2 s because IsFullscreen may not reflect the new mode in the same
            // frame.
            Invoke(nameof(Pull), 0.2f);
        }

        public void SetMusicVolume(float v)
        {
            if (syncing) return;
            // Unlike the effects slider, this handler does not call RefreshLabel itself.
            AudioPrefs.MusicVolume = v;
        }

        public void SetMusicMuted(bool on)
        {
            AudioPrefs.MusicMuted = on;
        }

        public void SetEmoteAnimations(bool on)
        {
            FxSettings.SetEmoteAnimations(on);
            Pull();
        }

        // Sanitize + save + echo the sanitized form. Reached from the field's
        // commit event and the panel's close.
        public void CommitName()
        {
            if (!NameInput) return;
            // SetDisplayName returns the stored, sanitized form. Writing it back without notify
            // keeps onEndEdit from firing CommitName again.
            string name = Leaderboard.SetDisplayName(NameInput.text);
            NameInput.SetTextWithoutNotify(name);
        }

        void OnVolume(float v)
        {
            // Also skips values equal to the current volume, such as the echo when Pull sets the
            // slider to Volume.
            if (syncing || Mathf.Approximately(v, Volume)) return;
            if (audioPlayer) audioPlayer.volume = v;
            PoolAudio.SaveVolume(v);
            RefreshLabel();
        }

        void OnDefaults()
        {
            // Only the live player is set here. The calls after it each write their preference and
            // run Pull, so the panel ends showing the defaults.
            if (audioPlayer) audioPlayer.volume = DefaultVolume;
            // Audio and aim preferences return to their stored defaults.
            AudioPrefs.ResetToDefaults();
            AimPrefs.ResetToDefault();
            // Smart Shot off; notifications and animations on.
            SetSmartShot(false);
            SetNotifications(true);
            SetGameplayAnimations(true);
            SetEmoteAnimations(true);
        }

        void Pull()
        {
            syncing = true;
            // This line assigns value with notification, unlike the rows below, so OnVolume fires,
            // but syncing makes it return at once.
            if (volume) volume.value = Volume;
            if (MusicVolume) MusicVolume.SetValueWithoutNotify(AudioPrefs.MusicVolume);
            if (AimSensitivity) AimSensitivity.SetValueWithoutNotify(AimPrefs.Sensitivity);
            if (AimSensitivityValue) AimSensitivityValue.text = AimPrefs.Describe(AimPrefs.Sensitivity);
            // Don't yank the name out from under someone mid-type.
            if (NameInput && !NameInput.isFocused)
                NameInput.SetTextWithoutNotify(PlayerDataService.Data.displayName);
            syncing = false;
            // Captions are set after syncing is cleared, because setting caption or selection
            // fires no value-changed handler.
            bool smart = PlayerDataService.Data.doubleTapSmartShot;
            if (SmartShotToggle)
            {
                UiKit.SetCaption(SmartShotToggle, smart ? "Smart Shot: ON" : "Smart Shot: OFF");
                UiKit.SetSelected(SmartShotToggle, smart);
            }
            if (MuteMusicToggle)
            {
                UiKit.SetCaption(MuteMusicToggle, AudioPrefs.MusicMuted ? "Music: MUTED" : "Mute Music");
                UiKit.SetSelected(MuteMusicToggle, AudioPrefs.MusicMuted);
            }
            if (ButtonSoundsToggle)
            {
                UiKit.SetCaption(ButtonSoundsToggle, AudioPrefs.ButtonSounds ? "Button Sounds: ON" : "Button Sounds: OFF");
                UiKit.SetSelected(ButtonSoundsToggle, AudioPrefs.ButtonSounds);
            }
            if (NotificationsToggle)
            {
                UiKit.SetCaption(NotificationsToggle, GameNotifications.Enabled ? "Notifications: ON" : "Notifications: OFF");
                UiKit.SetSelected(NotificationsToggle, GameNotifications.Enabled);
            }
            // The music slider is locked while music is muted, but it keeps its stored level.
            if (MusicVolume) MusicVolume.interactable = !AudioPrefs.MusicMuted;
            var d = PlayerDataService.Data;
            if (FullscreenToggle)
            {
                UiKit.SetCaption(FullscreenToggle, DisplaySetup.IsFullscreen ? "Fullscreen: ON (F11)" : "Fullscreen: OFF (F11)");
                UiKit.SetSelected(FullscreenToggle, DisplaySetup.IsFullscreen);
            }
            if (ReplayTutorialButton)
                ReplayTutorialButton.gameObject.SetActive(Object.FindAnyObjectByType<MainMenu>() != null);
            if (GameplayAnimationsToggle)
            {
                UiKit.SetCaption(GameplayAnimationsToggle, d.gameplayAnimations ? "Animations: ON" : "Animations: OFF");
                UiKit.SetSelected(GameplayAnimationsToggle, d.gameplayAnimations);
            }
            if (EmoteAnimationsToggle)
            {
                UiKit.SetCaption(EmoteAnimationsToggle, d.emoteAnimations ? "Emote Animations: ON" : "Emote Animations: OFF");
                UiKit.SetSelected(EmoteAnimationsToggle, d.emoteAnimations);
            }
            RefreshLabel();
        }

        void RefreshLabel()
        {
            if (!valuesText) return;
            // With Volume 0.75 and music at 0.4 unmuted, this reads "Effects: 75%   Music: 40%".
            // When music is muted, the music part reads "muted".
            valuesText.text =
                $"Effects: {Volume * 100f:0}%   Music: {(AudioPrefs.MusicMuted ? "muted" : $"{AudioPrefs.MusicVolume * 100f:0}%")}\n" +
                "Physics can only be changed in ElteRel Labs; matches always use the standard physics.";
        }

        // Rows laid out top-down, with the legacy physics rows hidden.
        void BuildLayout()
        {
            if (built) return;
            built = true;
            // Each legacy slider and its sibling label are hidden. The label is found by replacing
            // "Slider" with "Label" in the slider's name.
            foreach (var s in new[] { maxShotSpeed, rollingFriction, cushionRestitution, ballRestitution })
            {
                if (!s) continue;
                s.gameObject.SetActive(false);
                var label = s.transform.parent ? s.transform.parent.Find((s.name.Replace("Slider", "Label"))) : null;
                if (label) label.gameObject.SetActive(false);
            }

            var root = (RectTransform)transform;

            if (volume)
            {
                var volLabel = volume.transform.parent.Find(volume.name.Replace("Slider", "Label"));
                // The row is centred at y=-110: label -130..-90, slider -122..-98 with the default
                // half height of 12.
                PlaceRow(volLabel as RectTransform, (RectTransform)volume.transform, -110f);
                if (volLabel && volLabel.TryGetComponent<Text>(out var volText)) volText.text = "Effects volume";
            }

            // Button Sounds toggle beside the effects volume slider.
            ButtonSoundsToggle = UiKit.Button("ButtonSoundsToggle", root, "", () => SetButtonSounds(!AudioPrefs.ButtonSounds),
                UiKit.ButtonStyle.Plate, 20, 52f);
            // Pinned to the top-right corner, 220 wide and 52 tall (-136..-84), centred on the
            // effects row at -110.
            UiKit.Anchor(ButtonSoundsToggle.transform as RectTransform,
                new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-250f, -136f), new Vector2(-30f, -84f));
            // The slider's right edge is pulled in to -270 so it stops 20 short of the toggle at
            // -250.
            if (volume)
            {
                ((RectTransform)volume.transform).offsetMax = new Vector2(-270f, ((RectTransform)volume.transform).offsetMax.y);
            }

            // Music volume: a label then slider at y=-176, and the Mute Music toggle.
            var musicVolumeLabel = UiKit.Label("MusicVolumeLabel", root, "Music volume", 24, TextAnchor.MiddleLeft,
                UiKit.Cream);
            MusicVolume = UiKit.Slider("MusicVolumeSlider", root, 0f, 1f, AudioPrefs.MusicVolume, SetMusicVolume);
            // With half height 15 the slider spans -191..-161. The next line keeps that top and
            // narrows the right edge to -270.
            PlaceRow(musicVolumeLabel.rectTransform, MusicVolume.transform as RectTransform, -176f, 15f);
            ((RectTransform)MusicVolume.transform).offsetMax = new Vector2(-270f, -161f);
            MuteMusicToggle = UiKit.Button("MuteMusicToggle", root, "", () => SetMusicMuted(!AudioPrefs.MusicMuted),
                UiKit.ButtonStyle.Plate, 20, 52f);
            // Spans -202..-150, centred on the music row at -176.
            UiKit.Anchor(
                        MuteMusicToggle.transform as RectTransform,
                        new Vector2(1f, 1f), new Vector2(1f, 1f),
                        new Vector2(-250f, -202f), new Vector2(-30f, -150f)
                    );

            // Aim sensitivity: a label and slider at y=-238, with the value
            // readout on the right.
            var aimSensitivityLabel = UiKit.Label("AimSensitivityLabel", root, "Aim sensitivity", 24, TextAnchor.MiddleLeft,
                UiKit.Cream);
            // Sensitivity ranges from 0.3 to 2. The slider starts at the stored value and feeds
            // SetAimSensitivity.
            AimSensitivity = UiKit.Slider(
                "AimSensitivitySlider", root, 0.3f, 2f,
                AimPrefs.Sensitivity, SetAimSensitivity);
            PlaceRow(aimSensitivityLabel.rectTransform, AimSensitivity.transform as RectTransform, -238f, 15f);
            ((RectTransform)AimSensitivity.transform).offsetMax = new Vector2(-270f, -223f);
            AimSensitivityValue = UiKit.Label("AimSensitivityValue", root, "", 20, TextAnchor.MiddleCenter,
                UiKit.Cream, FontStyle.Bold);
            // The readout box spans -262..-214, centred on the aim row at -238, in the same right
            // column as the toggles above.
            UiKit.Anchor(
                        AimSensitivityValue.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                        new Vector2(-250f, -262f), new Vector2(-30f, -214f)
                    );

            // Display name: a label and field at y=-300.
            var nameLabel = UiKit.Label("NameLabel", root, "Leaderboard name", 24, TextAnchor.MiddleLeft,
                UiKit.Cream);
            NameInput = UiKit.Input("NameInput", root, "Your name", 20, 52f);
            NameInput.onEndEdit.AddListener(_ => CommitName());
            // A half height of 26 makes the field 52 tall (-326..-274), the same height it was
            // created with.
            PlaceRow(nameLabel.rectTransform, NameInput.transform as RectTransform, -300f, 26f);

            // Grow the panel by 100 at the top and the bottom so the added
            // rows fit.
            root.offsetMin -= new Vector2(0f, 100f);
            root.offsetMax += new Vector2(0f, 100f);
            // Two-column toggle rows: Smart Shot + Notifications at y=-342, Animations
            // + Emote Animations at y=-408, Fullscreen + Replay Tutorial at y=-474.
            // Fullscreen is shown on desktop only; otherwise Replay Tutorial takes
            // the first column.
            Button Row(string name, UnityEngine.Events.UnityAction action, int row, int col)
            {
                var b = UiKit.Button(name, root, "", action, UiKit.ButtonStyle.Plate, 21, 60f);
                // Rows are 66 apart and each button is 58 tall, leaving an 8 gap. Row 2 gives y0 =
                // -474 and spans -532..-474.
                float y0 = -342f - row * 66f;
                // Column 0 covers the left half of the panel and column 1 the right half. The 30
                // outer margins and 6 inner insets leave a 12 gap between columns.
                UiKit.Anchor(b.transform as RectTransform,
                    new Vector2(col * 0.5f, 1f), new Vector2(col * 0.5f + 0.5f, 1f),
                    new Vector2(col == 0 ? 30f : 6f, y0 - 58f), new Vector2(col == 0 ? -6f : -30f, y0));
                return b;
            }
            SmartShotToggle = Row("SmartShotToggle", ToggleSmartShot, 0, 0);
            NotificationsToggle = Row("NotificationsToggle", () => SetNotifications(!GameNotifications.Enabled), 0, 1);
            GameplayAnimationsToggle = Row("GameplayAnimationsToggle", () => SetGameplayAnimations(!PlayerDataService.Data.gameplayAnimations), 1, 0);
            EmoteAnimationsToggle = Row("EmoteAnimationsToggle", () => SetEmoteAnimations(!PlayerDataService.Data.emoteAnimations), 1, 1);
            bool desktopPlatform = !Application.isMobilePlatform;
            FullscreenToggle = Row("FullscreenToggle", ToggleFullscreen, 2, 0);
            // On mobile the fullscreen row is hidden, and the next line moves Replay Tutorial into
            // column 0 in its place.
            FullscreenToggle.gameObject.SetActive(desktopPlatform);
            ReplayTutorialButton = Row("ReplayTutorial", ReplayTutorial, 2, desktopPlatform ? 1 : 0);
            // Replay Tutorial gets its fixed caption and icon here. The other toggle captions are
            // written by Pull.
            UiTheme.Style(ReplayTutorialButton, "Replay Tutorial", UiTheme.HelpIcon, UiTheme.Variant.Leather, 21);
            // Theme the stock buttons.
            if (defaultsButton) UiTheme.Style(defaultsButton, "Defaults", UiTheme.ResetIcon, UiTheme.Variant.Leather, 22);
            if (closeButton) UiTheme.Style(closeButton, "Close", null, UiTheme.Variant.Felt, 22);
            // The Smart Shot note below the toggle rows, then valuesText at
            // -644..-602.
            SmartShotNote = UiKit.Label("SmartShotNote",
                root, "Smart Shot (Easy only): double-tap the cue ball to play a suggested shot with the normal physics. " +
                "Animations off: effects and emotes show as a short icon. Notifications: banners in the game and reminders on your phone.",
                17, TextAnchor.UpperLeft, UiKit.Muted);
            // The note spans -598..-542 across the panel width, just below the last toggle row,
            // which ends at -532.
            UiKit.Anchor(SmartShotNote.rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(32f, -598f), new Vector2(-30f, -542f));
            // valuesText is optional. When absent, RefreshLabel returns early and no summary line
            // is shown.
            if (valuesText)
                UiKit.Anchor(valuesText.rectTransform,
                    new Vector2(0f, 1f), new Vector2(1f, 1f),
                    new Vector2(32f, -644f), new Vector2(-30f, -602f));
            // Site links row at the bottom (-654..-690), added once.
            if (!root.Find("SiteLinks"))
                UiKit.Anchor(SiteLinks.Row(root, 19, TextAnchor.MiddleCenter), new Vector2(0f, 1f), new Vector2(1f, 1f),
                    new Vector2(32f, -690f), new Vector2(-30f, -654f));
        }

        static void PlaceRow(RectTransform label, RectTransform control, float y, float halfHeight = 12f)
        {
            // Labels get a fixed box from 30 to 280 in from the left edge, 40 tall around y.
            // Controls stretch from 290 on the left to 30 short of the right edge, 2 × halfHeight
            // tall.
            if (label) UiKit.Anchor(label, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(30f, y - 20), new Vector2(280f, y + 20));
            if (control) UiKit.Anchor(control, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(290f, y - halfHeight), new Vector2(-30f, y + halfHeight));
        }
    }
}
