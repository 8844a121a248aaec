/*
 * Builds a physics-lab screen entirely in code, with sliders that edit a cloned physics profile
 * (Working), a live preview table, and controls to save, load, delete and hand configurations to
 * Practice or an experiment. Start picks the active experiment, then the Practice profile, then
 * defaults, clones and sanitizes it, builds the widgets, pushes the values into the preview game
 * and refreshes every widget. Each later edit follows one path: SetValue writes the value,
 * MarkModified renames Working to Custom, ApplyWorking pushes it to the preview, and RefreshValues
 * redraws the labels. Working, SourceName and IsModified are the state that every Refresh method
 * reads. The syncing flag stops slider callbacks from running SetValue again while RefreshValues
 * moves the sliders. Saves and deletes go through PlayerDataService.Mutate, and one shared
 * ConfirmGuard asks for a second press before an overwrite or a delete.
 */
using System;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Game;
using ElteRel.Physics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace ElteRel.UI
{
    /// <summary>
    /// Physics Lab. The left column is a scrolling list of live sliders, grouped the way
    /// the engine groups its constants. The right column places a live preview above an
    /// opaque configuration card. A bottom bar holds Back, Reset to Defaults, Use in
    /// Practice and Start Experiment.
    /// </summary>
    public class PhysicsLabScreen : MonoBehaviour
    {
        /// <summary>
        /// Found in Awake when unassigned. ApplyWorking writes into its Settings, and ValueText
        /// reads those Settings back to show the launch speed.
        /// </summary>
        [Tooltip("The preview's game manager (isolated settings).")]
        public PoolGameManager game;
        /// <summary>
        /// May be missing. Every method that uses it checks it first. The demo bar sets its kind,
        /// spin and autoReplay, and LateUpdate copies its Report into the report line.
        /// </summary>
        public LabDemo demo;
        /// <summary>
        /// Falls back to Camera.main in Awake. FitPreviewCamera sets its viewport rect, and
        /// BuildBackdrop removes layer 5 from its culling mask.
        /// </summary>
        [Tooltip("Camera that renders the preview table; its viewport is fitted to the preview frame.")]
        public Camera previewCamera;
        /// <summary>
        /// When assigned, its maxShotSpeed is the cap passed to ApplyTo. Otherwise ApplyWorking
        /// uses RuntimeSettings.BaseShotSpeed of the game's settings.
        /// </summary>
        [Tooltip("The PoolSettings asset (what Shot power 1.0 means).")]
        public PoolSettings settingsAsset;

        /// <summary>
        /// The profile being edited. It is assigned only from Clone results, so slider writes never
        /// land in a preset, a saved entry or the active experiment object.
        /// </summary>
        public PhysicsProfile Working { get; private set; }
        /// <summary>Name of the preset or saved configuration the current values came from.</summary>
        public string SourceName { get; private set; }
        /// <summary>True while the values differ from anything saved.</summary>
        public bool IsModified { get; private set; }
        /// <summary>
        /// Set at the start of Build, so a second Build call creates nothing.
        /// </summary>
        public bool IsBuilt { get; private set; }

        public Button BackButton { get; private set; }
        public Button ResetButton { get; private set; }
        public Button ApplyButton { get; private set; }
        public Button ExperimentButton { get; private set; }
        public Button SaveButton { get; private set; }
        public InputField NameInput { get; private set; }
        /// <summary>
        /// Keyed by setting definition Id, the same key used by SetValue and the values map.
        /// </summary>
        public IReadOnlyDictionary<string, Slider> Sliders => sliders;

        /// <summary>
        /// Filled once in BuildSliderRow and read by RefreshValues. A lookup miss there is skipped.
        /// </summary>
        readonly Dictionary<string, Slider> sliders = new Dictionary<string, Slider>();
        readonly Dictionary<string, Text> values = new Dictionary<string, Text>();
        /// <summary>
        /// Keyed by preset name, so RefreshHeaderState can highlight the button whose name matches
        /// Working.name.
        /// </summary>
        readonly Dictionary<string, Button> presetButtons = new Dictionary<string, Button>();
        /// <summary>
        /// The demo kind and spin each button selects, kept beside the button so RefreshDemoButtons
        /// can highlight the active choice.
        /// </summary>
        readonly List<(LabDemoKind kind, Button button)> demoButtons = new List<(LabDemoKind, Button)>();
        readonly List<(ShotSpin spin, Button button)> spinButtons = new List<(ShotSpin, Button)>();
        /// <summary>
        /// Shared by Save and Delete. Keys are prefixed "save:" or "delete:", so arming an
        /// overwrite of a name does not confirm deleting it, or the reverse.
        /// </summary>
        readonly UiKit.ConfirmGuard confirm = new UiKit.ConfirmGuard(3f);

        /// <summary>
        /// The transparent rect whose screen area the preview camera is fitted to each frame.
        /// </summary>
        RectTransform previewFrame;
        RectTransform savedList;
        Text editingLabel, appliedLabel, messageText, reportText;
        Button autoButton;
        Button useDefaultsButton;
        Canvas canvas;
        /// <summary>
        /// True only while RefreshValues is running. Slider callbacks check it so that programmatic
        /// updates do not count as user edits.
        /// </summary>
        bool syncing;
        /// <summary>
        /// Unscaled time at which the status line clears. Zero means no clear is pending.
        /// </summary>
        float messageUntil;
        /// <summary>The text currently shown in the status line (for tests and diagnostics).</summary>
        public string LastMessage { get; private set; } = "";

        /// <summary>
        /// Static, so the generated backdrop texture is built once and shared by every instance of
        /// the screen.
        /// </summary>
        static Texture2D spaceTexture;

        /// <summary>
        /// Falls back to scene lookups only for references not assigned in the inspector.
        /// </summary>
        void Awake()
        {
            if (!game) game = FindAnyObjectByType<PoolGameManager>();
            if (!demo) demo = FindAnyObjectByType<LabDemo>();
            if (!previewCamera) previewCamera = Camera.main;
        }

        /// <summary>
        /// Build must run before ApplyWorking and RefreshAll, because the refreshes write into
        /// widgets that Build creates.
        /// </summary>
        void Start()
        {
            // Priority order: a running experiment, then the current Practice profile, then a
            // fresh default profile.
            var source = GameSession.ActiveExperiment ?? RuntimeSettings.PracticeProfile ?? PhysicsProfile.Defaults();
            Working = source.Clone();
            // Cloning before sanitizing keeps the source object untouched even when Sanitize
            // changes values.
            Working.Sanitize();
            SourceName = Working.name;
            Build();
            // No replay on entry. Load is the path that replays the demo.
            ApplyWorking(replay: false);
            RefreshAll();
            // Subscribed so the saved list redraws when player data changes elsewhere. OnDestroy
            // removes the same handlers.
            ElteRel.Progression.PlayerDataService.Changed += RefreshSaved;
            if (demo) demo.Finished += OnDemoFinished;
        }

        void OnDestroy()
        {
            ElteRel.Progression.PlayerDataService.Changed -= RefreshSaved;
            if (demo) demo.Finished -= OnDemoFinished;
        }

        /// <summary>
        /// Runs after layout each frame, so screen or layout changes re-fit the preview. Unscaled
        /// time lets messages expire even when timeScale is zero.
        /// </summary>
        void LateUpdate()
        {
            FitPreviewCamera();
            if (messageText && messageUntil > 0 && Time.unscaledTime > messageUntil)
            {
                messageText.text = "";
                messageUntil = 0f;
            }
            // Mirrors the demo's current report every frame.
            if (reportText && demo) reportText.text = demo.Report;
        }

        // ------------------------------------------------------------------ editing

        /// <summary>Sets one physics value (clamped to the lab's safe range) and applies it live.</summary>
        public void SetValue(string id, float value)
        {
            var def = PhysicsProfile.Find(id);
            if (def == null) return;
            def.Write(Working, value, PhysicsProfile.Defaults());
            // Runs before ApplyWorking, so the first edit already renames Working to Custom.
            MarkModified();
            ApplyWorking(replay: false);
            // Reads back from Working, so the label and slider show the value as Write stored it.
            RefreshValues();
        }

        /// <summary>
        /// Unknown preset names do nothing and show no message.
        /// </summary>
        public void LoadPreset(string name)
        {
            var preset = PhysicsPresets.Find(name);
            if (preset == null) return;
            Load(preset, $"Loaded preset “{preset.name}”.");
        }

        /// <summary>Loads a previously saved configuration by name.</summary>
        public void LoadSaved(string name)
        {
            // The entry may have been deleted after its row was drawn, so a lookup miss shows a
            // warning instead.
            var saved = ElteRel.Progression.PlayerDataService.Data.FindProfile(name);
            if (saved == null) { Message("That configuration no longer exists.", warning: true); return; }
            Load(saved, $"Loaded “{saved.name}”.");
        }

        /// <summary>
        /// Shared by preset loads, saved loads and ResetToDefaults. It clones, sanitizes, clears
        /// the modified state, replays the demo and refreshes everything.
        /// </summary>
        void Load(PhysicsProfile p, string message)
        {
            Working = p.Clone();
            Working.Sanitize();
            SourceName = Working.name;
            IsModified = false;
            // The name field is prefilled only for non-preset names, because Save rejects preset
            // names anyway.
            if (NameInput && !PhysicsPresets.IsPresetName(Working.name)) NameInput.SetTextWithoutNotify(Working.name);
            ApplyWorking(replay: true);
            RefreshAll();
            Message(message);
        }

        public void ResetToDefaults()
        {
            // Goes through Load, so the Default preset becomes the source and the header shows it
            // as unmodified.
            Load(PhysicsPresets.Default, "Restored the default physics.");
        }

        /// <summary>
        /// Saves the current values under the name typed above. Built-in preset names are
        /// rejected so they cannot be shadowed; an existing name needs one confirming
        /// press to overwrite; the save list is capped with a clear message.
        /// </summary>
        public bool Save()
        {
            // Without a name field, the current Working name is used.
            var typed = NameInput ? NameInput.text : Working.name;
            if (string.IsNullOrWhiteSpace(typed)) { Message("Type a name for this configuration first.", warning: true); return false; }
            // Sanitized before every check below, so the preset check and the duplicate check both
            // see the stored form.
            var name = PhysicsProfile.SanitizeName(typed);
            if (PhysicsPresets.IsPresetName(name)) { Message($"“{name}” is a built-in preset name. Choose another.", warning: true); return false; }

            var data = ElteRel.Progression.PlayerDataService.Data;
            bool exists = data.FindProfile(name) != null;
            // An existing name skips the 30-item cap, because overwriting does not grow the list.
            // With 30 saved, re-saving an existing name works after confirmation, but a new name
            // is refused. The cap is checked before confirmation, so a full list never arms the
            // guard.
            if (!exists && data.savedProfiles.Count >= 30)
            { Message($"You can keep up to {30} configurations. Delete one first.", warning: true); return false; }
            // The first press arms the guard and returns with a prompt. A later press with the
            // same key passes and overwrites.
            if (exists && !confirm.Confirm("save:" + name))
            { Message($"“{name}” exists. Click Save again to overwrite it.", warning: true); return false; }

            var snapshot = Working.Renamed(name);
            // Mutate's returned bool decides success. On failure the stored list and the Working
            // state stay as they were.
            bool stored = ElteRel.Progression.PlayerDataService.Mutate(d =>
            {
                // Removes every case-insensitive match and then appends, so each name appears at
                // most once. Sorting keeps the list alphabetical regardless of case.
                d.savedProfiles.RemoveAll(p => p != null && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));
                d.savedProfiles.Add(snapshot);
                d.savedProfiles.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
                return true;
            });
            if (!stored) { Message("Couldn't save. Your previous configurations are unchanged.", warning: true); return false; }
            // Working takes the saved name, so CanApply now finds it and the Apply button becomes
            // available.
            Working.name = name;
            SourceName = name;
            IsModified = false;
            if (NameInput) NameInput.SetTextWithoutNotify(name);
            RefreshAll();
            Message($"Saved “{name}”.");
            return true;
        }

        /// <summary>Deletes a saved configuration (two presses: arm, then confirm).</summary>
        public void Delete(string name)
        {
            // The first press arms and redraws the list, so RefreshSaved can relabel that row's
            // button as Confirm. The second press deletes.
            if (!confirm.Confirm("delete:" + name)) { Message($"Click Delete again to remove “{name}”.", warning: true); RefreshSaved(); return; }
            // The Mutate result is not checked, so the status line reports a delete even when no
            // entry matched.
            ElteRel.Progression.PlayerDataService.Mutate(d => d.savedProfiles.RemoveAll(p => p != null && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)) > 0);
            // If the source configuration was deleted, the values no longer match anything saved.
            // Setting IsModified makes CanApply refuse them, and the header then shows them as
            // edited.
            if (string.Equals(SourceName, name, StringComparison.OrdinalIgnoreCase)) IsModified = true;
            RefreshAll();
            Message($"Deleted “{name}”. Practice keeps the configuration it uses until you change it.");
        }

        /// <summary>
        /// Uses the current values in Practice. Only saved configurations (or presets) can
        /// be used: unsaved edits are rejected with a clear status instead of silently
        /// driving the table while the table keeps something else.
        /// </summary>
        public bool UseInPractice()
        {
            // CanApply supplies the reason that is shown when Practice cannot take the values.
            if (!CanApply(out var why)) { Message(why, warning: true); return false; }
            if (!RuntimeSettings.UseInPractice(Working)) { Message("Couldn't apply the configuration.", warning: true); return false; }
            RefreshAll();
            Message($"Practice now uses “{Working.name}”. Matches always use the standard physics.");
            return true;
        }

        /// <summary>Drops any saved Practice configuration so the table uses defaults.</summary>
        public void UseDefaultsInPractice()
        {
            // Passing null clears the Practice profile. RefreshHeaderState then shows "Standard
            // physics" and disables this button.
            RuntimeSettings.UseInPractice(null);
            RefreshAll();
            Message("Practice uses the standard physics again.");
        }

        /// <summary>True when the current values correspond to something saved (or a preset).</summary>
        public bool CanApply(out string why)
        {
            why = null;
            if (IsModified)
            { why = "Save this configuration first (only saved configurations or presets can be used in Practice)."; return false; }
            bool saved = PhysicsPresets.Find(Working.name) != null
                || ElteRel.Progression.PlayerDataService.Data.FindProfile(Working.name) != null;
            if (!saved) { why = "Save this configuration first."; return false; }
            return true;
        }

        /// <summary>Starts an experiment with the current values.</summary>
        public void StartExperiment()
        {
            // Passes Working without the CanApply check, so unsaved edits can be used for an
            // experiment.
            GameSession.StartExperiment(Working);
        }

        public void Back()
        {
            GameSession.ReturnToMenu();
        }

        /// <summary>
        /// Switching the demo kind replays at once and updates the button highlights.
        /// </summary>
        void SetDemo(LabDemoKind kind)
        {
            if (!demo) return;
            demo.kind = kind;
            demo.Replay();
            RefreshDemoButtons();
        }

        void SetDemoSpin(ShotSpin spin)
        {
            if (!demo) return;
            demo.spin = spin;
            demo.Replay();
            RefreshDemoButtons();
        }

        /// <summary>
        /// Only flips the flag and the caption. It does not replay.
        /// </summary>
        void ToggleAuto()
        {
            if (!demo) return;
            demo.autoReplay = !demo.autoReplay;
            RefreshDemoButtons();
        }

        /// <summary>
        /// Acts only on the first edit after a load or save. SourceName is left alone, so the
        /// header can say which configuration the edits came from.
        /// </summary>
        void MarkModified()
        {
            if (IsModified) return;
            IsModified = true;
            Working.name = "Custom";
            RefreshHeaderState();
        }

        /// <summary>
        /// Writes the current values into the preview's settings and applies them live.
        /// </summary>
        void ApplyWorking(bool replay)
        {
            // Does nothing until the preview game is initialized. The values reach it on a later
            // ApplyWorking call.
            if (!game || !game.IsInitialized) return;
            // The cap passed with the profile comes from the asset when present, otherwise from
            // the game's own settings.
            float cap = settingsAsset ? settingsAsset.maxShotSpeed : RuntimeSettings.BaseShotSpeed(game.Settings);
            Working.ApplyTo(game.Settings, cap);
            game.ApplySettingsLive();
            if (replay && demo) demo.Replay();
        }

        /// <summary>
        /// LastMessage is set even without a status label, so tests can read it. Warnings use an
        /// orange tint, and every message clears after 5 unscaled seconds.
        /// </summary>
        void Message(string text, bool warning = false)
        {
            LastMessage = text;
            if (!messageText) return;
            messageText.text = text;
            messageText.color = warning ? new Color(1f, 0.72f, 0.55f) : UiKit.Success;
            messageUntil = Time.unscaledTime + 5f;
        }

        /// <summary>
        /// Handler for the demo's Finished event, which writes the final report into the report
        /// line.
        /// </summary>
        void OnDemoFinished(string report)
        {
            if (reportText) reportText.text = report;
        }

        // ------------------------------------------------------------------ building

        void Build()
        {
            // Guarded by IsBuilt. The backdrop gets its own camera and canvas first, then the
            // overlay canvas with sort order 10 holds all controls.
            if (IsBuilt) return;
            IsBuilt = true;

            BuildBackdrop();

            canvas = UiKit.OverlayCanvas("LabUI", transform, sortOrder: 10);
            var root = canvas.transform as RectTransform;

            // Header.
            var header = UiKit.Rect("Header", root);
            // The header is stretched across the top and is 124 units tall, matching the 136-unit
            // top offset left by the columns below it.
            UiKit.Anchor(header, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0, -124), Vector2.zero);
            UiKit.Anchor(UiKit.Label("Eyebrow", header, "P H Y S I C S   L A B", 20,
                TextAnchor.UpperCenter, UiKit.Lab, FontStyle.Bold).rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0, -44), new Vector2(0, -18));
            UiKit.Anchor(UiKit.Heading("Title", header, "ElteRel Labs", 58).rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0, -110), new Vector2(0, -40));
            UiKit.Anchor(UiKit.Panel("Rule", header, new Color(UiKit.Lab.r, UiKit.Lab.g, UiKit.Lab.b, 0.6f)).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-70, -116), new Vector2(70, -114));

            BuildSliderPanel(root);
            BuildRightColumn(root);
            BuildBottomBar(root);
        }

        /// <summary>Scrolling list of live sliders on a card.</summary>
        void BuildSliderPanel(RectTransform root)
        {
            var card = UiKit.CardPanel("SettingsCard", root);
            // The left card spans 2%–40.5% of the width. It leaves 112 units at the bottom for the
            // bottom bar and 136 at the top for the header.
            UiKit.Anchor(card.rectTransform, new Vector2(0.02f, 0f), new Vector2(0.405f, 1f),
                new Vector2(0, 112), new Vector2(0, -136));
            UiKit.Stretch((UiKit.ScrollList("Settings", card.transform, out var content, spacing: 6f)).transform as RectTransform, 18f);

            // Extra padding keeps headings clear of the card's top and the scrollbar.
            var layout = content.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(8, 14, 4, 12);

            // A heading and note are emitted whenever the group changes between consecutive
            // definitions. A group that appears again later in the list gets a second heading.
            SettingGroup? lastGroup = null;
            foreach (var def in PhysicsProfile.Definitions)
            {
                if (lastGroup != def.Group)
                {
                    lastGroup = def.Group;
                    // The visual group uses the lab colour and the other groups use gold, matching
                    // the value labels and slider tint in BuildSliderRow.
                    UiKit.Size(UiKit.Eyebrow("Group_" + def.Group, content, GroupTitle(def.Group),
                        def.Group == SettingGroup.Visual ? UiKit.Lab : UiKit.Gold), 40);
                    UiKit.Size(UiKit.Label("GroupNote", content, GroupNote(def.Group), 16,
                        TextAnchor.UpperLeft, UiKit.Muted, FontStyle.Italic), 24);
                }
                BuildSliderRow(content, def);
            }
        }

        /// <summary>
        /// Any group other than Physics and Shot gets the aiming-guide title.
        /// </summary>
        static string GroupTitle(SettingGroup g) => g switch
        {
            SettingGroup.Physics => "Physics — the simulation",
            SettingGroup.Shot => "Shot — how the cue strikes",
            _ => "Aiming guide — visual only",
        };

        /// <summary>
        /// Follows the same fallback as GroupTitle, so any third group gets the visual-only note.
        /// </summary>
        static string GroupNote(SettingGroup g) => g switch
        {
            SettingGroup.Physics => "Applied to the native simulation the moment you move a slider.",
            SettingGroup.Shot => "Used for every shot (and by the guide's prediction).",
            _ => "Changes how much of the prediction is drawn. The physics is identical.",
        };

        /// <summary>
        /// One row holds the label, a live value readout, the slider, and help text that shows the
        /// lab range.
        /// </summary>
        void BuildSliderRow(Transform parent, PhysicsSettingDef def)
        {
            var row = UiKit.Rect("Row_" + def.Id, parent);
            UiKit.Column(row, spacing: 2f).padding = new RectOffset(0, 0, 2, 8);

            var top = UiKit.Rect("Top", row);
            UiKit.Size(top, 30);
            UiKit.Anchor(UiKit.Label("Label", top, def.Label, 23, TextAnchor.MiddleLeft, UiKit.Cream).rectTransform,
                Vector2.zero, new Vector2(0.62f, 1f), Vector2.zero, Vector2.zero);
            var value = UiKit.Label("Value", top, "", 23, TextAnchor.MiddleRight,
                def.Group == SettingGroup.Visual ? UiKit.Lab : UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(value.rectTransform, new Vector2(0.55f, 0f), Vector2.one, Vector2.zero, Vector2.zero);
            // Stored so RefreshValues can rewrite the readout after any change.
            values[def.Id] = value;

            // The starting value is read from Working. The callback is ignored while syncing, so
            // RefreshValues moving the slider does not mark the profile modified.
            var slider = UiKit.Slider("Slider", row, def.Min, def.Max, def.Read(Working),
                v => { if (!syncing) SetValue(def.Id, v); }, def.Group == SettingGroup.Visual ? UiKit.Lab : default(Color?));
            sliders[def.Id] = slider;

            var unit = UnitText(def);
            string suffix = unit.Length > 0 ? " " + unit : "";
            // The normal-play range is added only when it is narrower on either side. For example,
            // Min 0 and Max 2 with normal 0.5–1.5 gives "Lab 0–2; normal play 0.5–1.5", each
            // number shown through Format.
            string range = "Lab " + def.Format(def.Min) + "–" + def.Format(def.Max) + suffix
                + (def.NormalMin > def.Min || def.NormalMax < def.Max
                    ? "; normal play " + def.Format(def.NormalMin) + "–" + def.Format(def.NormalMax) + suffix : "");
            UiKit.Label("Help", row, def.Help + $"  <color=#8C8A80>({range})</color>", 16,
                TextAnchor.UpperLeft, UiKit.Muted);
        }

        /// <summary>
        /// A unit of "e" is shown as no unit, and any other unit is shown as it stands.
        /// </summary>
        static string UnitText(PhysicsSettingDef def) => def.Unit == "e" ? "" : def.Unit;

        /// <summary>Preview, demo controls and the configuration card.</summary>
        void BuildRightColumn(RectTransform root)
        {
            var column = UiKit.Rect("RightColumn", root);
            // The right column spans 42%–98% of the width, with the same top and bottom margins as
            // the slider card.
            UiKit.Anchor(column, new Vector2(0.42f, 0f), new Vector2(0.98f, 1f),
                new Vector2(0, 112), new Vector2(0, -136));

            // Preview above the configuration card, with the demo bar in the gap between them.
            var frame = UiKit.Panel("PreviewFrame", column, new Color(0f, 0f, 0f, 0f), raycast: false);
            previewFrame = frame.rectTransform;
            // The preview takes the column's upper 53%. Its bottom edge at 0.47 is the line the
            // demo bar and config card are placed against.
            UiKit.Anchor(previewFrame, new Vector2(0f, 0.47f), Vector2.one, Vector2.zero, Vector2.zero);
            // Border only: the interior stays a transparent viewport for the camera, with a
            // soft outline in the lab colour.
            var border = UiKit.Panel("Border", previewFrame, new Color(0, 0, 0, 0), radius: 16, raycast: false);
            UiKit.Stretch(border.rectTransform, -3f);
            var ring = border.gameObject.AddComponent<Outline>();
            ring.effectColor = new Color(UiKit.Lab.r, UiKit.Lab.g, UiKit.Lab.b, 0.45f);
            ring.effectDistance = new Vector2(2f, -2f);
            border.color = new Color(1f, 1f, 1f, 0.001f);
            // "● LIVE" pinned to the frame's top-left corner.
            UiKit.Anchor(UiKit.Label("Live", previewFrame, "● LIVE PREVIEW", 16, TextAnchor.UpperLeft,
                    new Color(1f, 0.45f, 0.4f), FontStyle.Bold).rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(14, -30), new Vector2(0, -8));

            // Demo controls below the preview.
            var bar = UiKit.Rect("DemoBar", column);
            // The demo bar sits just under the preview line, from 8 to 104 units below it, inside
            // the 112-unit gap the config card leaves.
            UiKit.Anchor(bar, new Vector2(0f, 0.47f), new Vector2(1f, 0.47f), new Vector2(0, -104), new Vector2(0, -8));
            UiKit.Column(bar, spacing: 6f);

            var buttons = UiKit.Rect("Buttons", bar);
            UiKit.Row(buttons, spacing: 8f);
            UiKit.Size(buttons, 44);
            foreach (var kind in new[] { LabDemoKind.Break, LabDemoKind.Straight, LabDemoKind.Bank })
            {
                // Copied into a local so each button's callback selects its own kind.
                var k = kind;
                var b = UiKit.Button("Demo_" + kind, buttons,
                    kind == LabDemoKind.Straight ? "Straight" : kind.ToString(),
                    () => SetDemo(k), UiKit.ButtonStyle.Plate, 19, 42);
                UiKit.Size(b, 42, 112);
                demoButtons.Add((kind, b));
            }
            UiKit.Size(UiKit.Rect("Gap", buttons), 10, 14);
            // The spin pairs map Draw and Follow to -1 and +1 on the second component, and Left
            // and Right to -1 and +1 on the first.
            foreach (var spin in new (string label, ShotSpin spin)[]
            {
                ("Centre", ShotSpin.None), ("Draw", new ShotSpin(0, -1)), ("Follow", new ShotSpin(0, 1)),
                ("Left", new ShotSpin(-1, 0)), ("Right", new ShotSpin(1, 0)),
            })
            {
                var s = spin.spin;
                var b = UiKit.Button("Spin_" + spin.label, buttons, spin.label,
                    () => SetDemoSpin(s), UiKit.ButtonStyle.Plate, 18, 42);
                UiKit.Size(b, 42, 86);
                spinButtons.Add((s, b));
            }
            // A flexible spacer pushes Auto and Replay to the right end of the row.
            UiKit.Size(UiKit.Rect("Flex", buttons), 10, 0, flexible: 1f);
            // The starting caption is replaced by RefreshDemoButtons to match demo.autoReplay.
            autoButton = UiKit.Button("Auto", buttons, "Auto ✓", ToggleAuto, UiKit.ButtonStyle.Plate, 18, 42);
            UiKit.Size(autoButton, 42, 96);
            // Replay ignores the call when there is no demo.
            UiKit.Size(UiKit.Button("Replay", buttons, "↻ Replay", () => { if (demo) demo.Replay(); },
                UiKit.ButtonStyle.Primary, 19, 42), 42, 120);

            reportText = UiKit.Label("Report", bar, "", 18, TextAnchor.MiddleLeft, UiKit.Cream);
            UiKit.Size(reportText, 30);

            // Configuration underneath the preview, also over its own opaque card.
            var config = UiKit.CardPanel("ConfigCard", column);
            // The config card fills the column below the 0.47 line, with its top lowered 112 units
            // to clear the demo bar.
            UiKit.Anchor(config.rectTransform, Vector2.zero, new Vector2(1f, 0.47f), Vector2.zero, new Vector2(0, -112));
            var content = UiKit.Rect("Inner", config.transform);
            UiKit.Stretch(content, 16f);
            UiKit.Column(content, spacing: 8f);

            var nameRow = UiKit.Rect("TitleRow", content);
            UiKit.Size(nameRow, 30);
            UiKit.Anchor(UiKit.Eyebrow("ConfigTitle", nameRow, "Configurations").rectTransform,
                Vector2.zero, new Vector2(0.4f, 1f), Vector2.zero, Vector2.zero);
            editingLabel = UiKit.Label("Editing", nameRow, "", 19, TextAnchor.MiddleRight, UiKit.Cream);
            UiKit.Anchor(editingLabel.rectTransform, new Vector2(0.3f, 0f), Vector2.one, Vector2.zero, Vector2.zero);

            var presetRow = UiKit.Rect("Presets", content);
            UiKit.Row(presetRow, spacing: 8f);
            UiKit.Size(presetRow, 40);
            // One flexible-width button per preset, so they share the row equally. Each callback
            // captures its own copy of the name.
            foreach (var preset in PhysicsPresets.All)
            {
                var name = preset.name;
                var b = UiKit.Button("Preset_" + name, presetRow, name,
                    () => LoadPreset(name), UiKit.ButtonStyle.Plate, 18, 40);
                UiKit.Size(b, 40, 0, flexible: 1);
                presetButtons[name] = b;
            }

            var saveRow = UiKit.Rect("SaveRow", content);
            UiKit.Row(saveRow, spacing: 8f);
            UiKit.Size(saveRow, 44);
            NameInput = UiKit.Input("Name", saveRow, "Name this configuration…", 32, 44);
            UiKit.Size(NameInput, 44, 0, flexible: 1);
            // The click handler discards Save's bool result. The status line reports the outcome.
            SaveButton = UiKit.Button("Save", saveRow, "Save", () => Save(), UiKit.ButtonStyle.Primary, 19, 44);
            UiKit.Size(SaveButton, 44, 110);

            // Flexible so the saved list absorbs whatever height the rows leave and
            // never pushes below the card.
            UiKit.Size(UiKit.ScrollList("Saved", content, out savedList, spacing: 4f), 60, -1, 1, 1);

            var appliedRow = UiKit.Rect("AppliedRow", content);
            UiKit.Size(appliedRow, 34);
            appliedLabel = UiKit.Label("Applied", appliedRow, "", 18, TextAnchor.MiddleLeft, UiKit.Muted);
            UiKit.Anchor(appliedLabel.rectTransform, Vector2.zero, new Vector2(0.72f, 1f), Vector2.zero, Vector2.zero);
            // Enabled only while a Practice profile is set, as RefreshHeaderState decides.
            useDefaultsButton = UiKit.Button("UseDefaults", appliedRow, "Use defaults",
                UseDefaultsInPractice, UiKit.ButtonStyle.Ghost, 17, 32);
            UiKit.Anchor(useDefaultsButton.transform as RectTransform, new Vector2(0.74f, 0f), Vector2.one, Vector2.zero, Vector2.zero);
        }

        void BuildBottomBar(RectTransform root)
        {
            var bar = UiKit.Rect("BottomBar", root);
            // The bottom bar is a fixed strip from 24 to 88 units above the bottom edge, below the
            // columns' 112-unit margin.
            UiKit.Anchor(bar, new Vector2(0.02f, 0f), new Vector2(0.98f, 0f), new Vector2(0, 24), new Vector2(0, 88));
            UiKit.Row(bar, spacing: 14f);

            BackButton = UiKit.Button("Back", bar, "← Back", Back, UiKit.ButtonStyle.Plate, 24, 60);
            UiKit.Size(BackButton, 60, 170);
            ResetButton = UiKit.Button("ResetDefaults", bar, "Reset to Defaults", ResetToDefaults, UiKit.ButtonStyle.Plate, 22, 60);
            UiKit.Size(ResetButton, 60, 250);
            // The flexible status label between the button groups is where Message writes.
            messageText = UiKit.Label("Message", bar, "", 19, TextAnchor.MiddleCenter, UiKit.Success);
            UiKit.Size(messageText, 60, 0, flexible: 1);
            ApplyButton = UiKit.Button("Apply", bar, "Use in Practice", () => UseInPractice(),
                UiKit.ButtonStyle.Plate, 22, 60);
            UiKit.Size(ApplyButton, 60, 260);
            ExperimentButton = UiKit.Button("StartExperiment", bar, "Start Experiment ▶", StartExperiment,
                UiKit.ButtonStyle.Primary, 24, 60);
            UiKit.Size(ExperimentButton, 60, 290);
        }

        // ------------------------------------------------------------------ backdrop

        /// <summary>
        /// Full-screen menu backdrop: its own camera, drawn behind the preview board's
        /// viewport (which has no background color, so the backdrop shows through). The
        /// cosmos is a one-time procedural texture (noise nebula + stars) displayed with
        /// a RawImage.
        /// </summary>
        void BuildBackdrop()
        {
            // The backdrop camera draws 10 depth units before the preview camera and clears to a
            // near-black colour. It renders only layer 5, so only the star canvas shows in it.
            var go = new GameObject("BackdropCamera");
            go.transform.SetParent(transform, false);
            var cam = go.AddComponent<Camera>();
            cam.depth = (previewCamera ? previewCamera.depth : 0) - 10f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.010f, 0.012f, 0.030f);
            cam.cullingMask = 1 << 5; // UI layer only
            cam.orthographic = true;
            if (previewCamera) previewCamera.cullingMask &= ~(1 << 5); // preview camera skips the backdrop

            var host = new GameObject("Backdrop", typeof(RectTransform));
            // Layer 5 matches the backdrop camera's culling mask.
            host.layer = 5;
            host.transform.SetParent(transform, false);
            var drawCanvas = host.AddComponent<Canvas>();
            // A ScreenSpaceCamera canvas bound to the backdrop camera, so the stars render through
            // that camera rather than over the controls.
            drawCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            drawCanvas.worldCamera = cam;
            drawCanvas.planeDistance = 5f;
            var raw = UiKit.Rect("Stars", host.transform).gameObject.AddComponent<RawImage>();
            UiKit.Stretch(raw.rectTransform, 0f);
            raw.texture = SpaceTexture();
            raw.raycastTarget = false;
            // EnvelopeParent with the texture's 1024:576 ratio covers the whole screen without
            // stretching the texture and crops any overflow.
            var fit = raw.gameObject.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fit.aspectRatio = 1024f / 576f;
        }

        /// <summary>
        /// Procedural deep-space texture, built once: layered value noise gives the
        /// nebula, higher-octave noise gives dust, a dark radial vignette adds depth,
        /// and a few hundred stars sit on top.
        /// </summary>
        static Texture2D SpaceTexture()
        {
            // Returns the cached texture when it exists, so every later screen reuses the first
            // build.
            if (spaceTexture) return spaceTexture;
            const int w = 1024, h = 576;
            var px = new Color32[w * h];
            // A fixed seed places the same stars every time the texture is built.
            var rng = new System.Random(7);
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float u = x / (float)w, v = y / (float)h;
                // v is scaled by 0.56, close to 576/1024, so distance is roughly round in pixels.
                // dist × 1.4 reaches 1 at about 0.71, so the blue glow fades to near-black toward
                // the corners.
                float dist = Vector2.Distance(new Vector2(u, v * 0.56f), new Vector2(0.5f, 0.35f));
                var c = Color.Lerp(new Color(0.030f, 0.050f, 0.110f), new Color(0.006f, 0.008f, 0.020f),
                    Mathf.SmoothStep(0f, 1f, dist * 1.4f));
                // The product of two noise layers leaves the nebula patchy. SmoothStep then maps
                // only the 0.15–0.50 band into the violet tint.
                float neb = Mathf.PerlinNoise(u * 3.2f + 4f, v * 2.1f) * Mathf.PerlinNoise(u * 7f, v * 5f + 9f);
                c += new Color(0.12f, 0.05f, 0.20f) * Mathf.SmoothStep(0.15f, 0.50f, neb) * 0.5f;
                c += new Color(0.02f, 0.12f, 0.16f) * Mathf.SmoothStep(0.20f, 0.55f,
                    Mathf.PerlinNoise(u * 4f + 20f, v * 3f + 3f) * neb * 2f) * 0.4f;
                // Row-major indexing, row y times width plus x, the layout SetPixels32 expects.
                px[y * w + x] = c;
            }
            for (int i = 0; i < 900; i++)
            {
                int sx = rng.Next(w), sy = rng.Next(h);
                float mag = (float)rng.NextDouble();
                // Squaring the random magnitude skews stars toward dim values, with brightness
                // between 0.1 and 1.0.
                float bright = mag * mag * 0.9f + 0.1f;
                var tint = Color.Lerp(new Color(0.75f, 0.82f, 1.00f), new Color(1.00f, 0.92f, 0.80f), (float)rng.NextDouble());
                Blend(px, w, h, sx, sy, tint, bright);
                // Magnitudes above 0.93 are about 7% of the 900 stars. They get neighbours at
                // distance 1 and 2 blended at 0.45 and 0.225 of their brightness.
                if (mag > 0.93f) // a couple of bright stars get a small cross glow
                    for (int k = 1; k <= 2; k++)
                    {
                        float a = bright * (0.45f / k);
                        Blend(px, w, h, sx + k, sy, tint, a); Blend(px, w, h, sx - k, sy, tint, a);
                        Blend(px, w, h, sx, sy + k, tint, a); Blend(px, w, h, sx, sy - k, tint, a);
                    }
            }
            // DontSave keeps the generated texture out of saved scenes. Clamp stops edge pixels
            // wrapping.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "LabSpace", hideFlags = HideFlags.DontSave, wrapMode = TextureWrapMode.Clamp };
            spaceTexture = tex;
            spaceTexture.SetPixels32(px);
            // No mipmaps, and makeNoLongerReadable drops the CPU-side copy after upload.
            spaceTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return spaceTexture;
        }

        /// <summary>
        /// Points outside the texture are ignored, so star glows near the edges are drawn
        /// partially.
        /// </summary>
        static void Blend(Color32[] px, int w, int h, int x, int y, Color c, float a)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            // Mixes toward the star tint by a clamped 0–1 amount instead of overwriting the pixel.
            px[y * w + x] = Color.Lerp(px[y * w + x], c, Mathf.Clamp01(a));
        }

        // ------------------------------------------------------------------ preview viewport

        /// <summary>Points the preview camera at the on-screen preview frame.</summary>
        void FitPreviewCamera()
        {
            // Converts the frame's corners into a normalized viewport. Corners 0 and 2 are
            // bottom-left and top-right, read as screen pixels. At 1920×1080, corners (806,540)
            // and (1882,944) give rect (0.42, 0.5, 0.56, 0.374).
            if (!previewCamera || !previewFrame) return;
            var corners = new Vector3[4];
            previewFrame.GetWorldCorners(corners);
            // Clamped to at least 1 so a zero-sized screen cannot divide by zero.
            float sw = Mathf.Max(1, Screen.width), sh = Mathf.Max(1, Screen.height);
            var rect = new Rect(corners[0].x / sw, corners[0].y / sh,
                (corners[2].x - corners[0].x) / sw, (corners[2].y - corners[0].y) / sh);
            // Tiny rects, such as before layout has run, are skipped. The rect is assigned only
            // when it changes.
            if (rect.width > 0.01f && rect.height > 0.01f && previewCamera.rect != rect) previewCamera.rect = rect;
        }

        // ------------------------------------------------------------------ refresh

        void RefreshAll()
        {
            RefreshValues();
            RefreshHeaderState();
            RefreshSaved();
            RefreshDemoButtons();
        }

        void RefreshValues()
        {
            // Raised for the whole loop, so any slider callback fired here is ignored by the
            // syncing check.
            syncing = true;
            foreach (var def in PhysicsProfile.Definitions)
            {
                var v = def.Read(Working);
                // Sliders already at the value are skipped, and the rest are moved without firing
                // their change event.
                if (sliders.TryGetValue(def.Id, out var s) && !Mathf.Approximately(s.value, v)) s.SetValueWithoutNotify(v);
                if (values.TryGetValue(def.Id, out var t)) t.text = ValueText(def, v);
            }
            syncing = false;
        }

        string ValueText(PhysicsSettingDef def, float v)
        {
            var unit = UnitText(def);
            // Shot power also shows the lower of the shot cap and the physics speed cap. For
            // either mass, cue mass ÷ object mass is added, with the divisor floored at 0.0001.
            // For example, 0.17 and 0.16 give a ratio of 1.06.
            string text = unit.Length > 0 ? def.Format(v) + " " + unit : def.Format(v);
            // Shot power shows its resulting launch speed.
            if (def.Id == "shotPower" && game)
                text += $"  <size=17>({Mathf.Min(game.Settings.maxShotSpeed, game.Settings.physics.maxSpeed):0.0} m/s)</size>";
            // Mass shows the cue/object ratio that actually drives the collision.
            if (def.Id == "objectBallMass" || def.Id == "cueBallMass")
                text += $"  <size=17>(ratio {Working.cueBallMass / Mathf.Max(0.0001f, Working.objectBallMass):0.00})</size>";
            // Values the definition reports as extreme get an orange tag.
            if (def.IsExtreme(v)) text += "  <size=16><color=#FF9A55>EXTREME</color></size>";
            return text;
        }

        /// <summary>
        /// Shows the edit state, highlights the preset that matches an unmodified Working, reports
        /// what Practice uses, and enables buttons to match.
        /// </summary>
        void RefreshHeaderState()
        {
            if (editingLabel)
            {
                var name = IsModified ? $"<color=#F2C46B>Custom</color> <size=16>(edited from {SourceName}, not saved)</size>"
                                      : $"<color=#F2C46B>{Working.name}</color>";
                editingLabel.text = "Editing: " + name;
            }
            foreach (var kv in presetButtons)
            {
                var fx = kv.Value.GetComponent<MenuButtonFx>();
                // Matches ignore case, and no preset stays highlighted once the values are edited.
                bool current = !IsModified && string.Equals(kv.Key, Working.name, StringComparison.OrdinalIgnoreCase);
                if (fx) fx.backgroundColor = current ? UiKit.PlateHover : UiKit.Plate;
            }
            var applied = RuntimeSettings.PracticeProfile;
            if (appliedLabel)
                appliedLabel.text = applied == null
                    ? "Practice uses: <color=#F7F2DB>Standard physics</color>   <size=15>(matches always do)</size>"
                    : $"Practice uses: <color=#F2C46B>{applied.name}</color>";
            UiKit.SetInteractable(useDefaultsButton, applied != null);
            string why;
            // Apply follows the same rule as UseInPractice, so the button is disabled exactly when
            // a press would be refused.
            UiKit.SetInteractable(ApplyButton, CanApply(out why));
        }

        /// <summary>
        /// Rebuilds every saved row from scratch on each call. Each Delete button's caption comes
        /// from the confirm guard's armed state.
        /// </summary>
        void RefreshSaved()
        {
            if (!savedList) return;
            UiKit.Clear(savedList);
            var data = ElteRel.Progression.PlayerDataService.Data;
            // With no saved entries the placeholder is the only row, because the loop below adds
            // nothing.
            if (data.savedProfiles.Count == 0)
                UiKit.Size(UiKit.Label("Empty", savedList, "No saved configurations yet. Tune the sliders, name it and press Save.",
                    17, TextAnchor.MiddleLeft, UiKit.Muted, FontStyle.Italic), 34);
            foreach (var p in data.savedProfiles)
            {
                var name = p.name;
                var row = UiKit.Panel("Saved_" + name, savedList, new Color(1f, 1f, 1f, 0.04f), radius: 8);
                UiKit.Size(row, 40);
                UiKit.Row(row, 8f, 4, TextAnchor.MiddleLeft);
                row.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(12, 6, 3, 3);
                // An unmodified Working whose name matches this entry marks it with an arrow and
                // gold text.
                bool current = !IsModified && string.Equals(name, Working.name, StringComparison.OrdinalIgnoreCase);
                UiKit.Size(UiKit.Label("Name", row.transform, (current ? "▸ " : "") + name, 19, TextAnchor.MiddleLeft,
                    current ? UiKit.Gold : UiKit.Cream), 34, 180);
                UiKit.Size(UiKit.Label("Summary", row.transform, Summary(p), 15, TextAnchor.MiddleLeft, UiKit.Muted), 34, 0, flexible: 1);
                UiKit.Size(UiKit.Button("Load", row.transform, "Load", () => LoadSaved(name), UiKit.ButtonStyle.Plate, 16, 32), 32, 76);
                bool armed = confirm.IsArmed("delete:" + name);
                UiKit.Size(UiKit.Button("Delete", row.transform, armed ? "Confirm" : "Delete",
                    () => Delete(name), UiKit.ButtonStyle.Danger, 16, 32), 32, 84);
            }
            // Runs last because whether the Apply button is enabled depends on the saved list just
            // redrawn.
            RefreshHeaderState();
        }

        /// <summary>
        /// A short one-line summary of the key values. Masses are multiplied by 1000 and labelled
        /// in grams.
        /// </summary>
        static string Summary(PhysicsProfile p) =>
            $"e {p.ballRestitution:0.00}/{p.cushionRestitution:0.00} · μ {p.rollingFriction:0.000}/{p.slidingFriction:0.00} · " +
            $"{p.objectBallMass * 1000f:0}/{p.cueBallMass * 1000f:0} g · spin {p.spinStrength:0.0}× · power {p.shotPower:0.00}×";

        /// <summary>
        /// Highlights the active demo kind and spin and sets the Auto caption. Spins are compared
        /// by value with Equals.
        /// </summary>
        void RefreshDemoButtons()
        {
            if (!demo) return;
            foreach (var (kind, b) in demoButtons)
            {
                var fx = b.GetComponent<MenuButtonFx>();
                if (fx) fx.backgroundColor = demo.kind == kind ? UiKit.PlateHover : UiKit.Plate;
            }
            foreach (var (spin, b) in spinButtons)
            {
                var fx = b.GetComponent<MenuButtonFx>();
                if (fx) fx.backgroundColor = demo.spin.Equals(spin) ? UiKit.PlateHover : UiKit.Plate;
            }
            if (autoButton) UiKit.SetCaption(autoButton, demo.autoReplay ? "Auto ✓" : "Auto ✕");
        }
    }
}
