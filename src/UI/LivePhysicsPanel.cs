/*
 * Builds a hidden card, anchored left, that lists the physics presets and each setting in
 * PhysicsProfile.Definitions as a labelled slider, plus pause, reset and stop-balls controls for
 * the running match. Profile is the panel's working copy of the settings; it is seeded from the
 * game's current settings the first time the panel is enabled. Every edit, whether from a slider,
 * a preset or a reset, follows the same path: change Profile, Push it into game.Settings and the
 * session, then Refresh the widgets from Profile. Edits are ignored while the game reports its
 * settings as locked.
 */
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Game;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Live physics panel - every physics setting of the running match, adjustable by
    /// preset or slider. Each change is pushed straight into the running game settings.
    /// </summary>
    public class LivePhysicsPanel : MonoBehaviour
    {
        public PoolGameManager game;
        private Text stateText;
        /// <summary>
        /// Set only while Refresh writes slider values, so the slider callbacks do not feed those
        /// writes back into SetValue.
        /// </summary>
        private bool syncing;

        public PhysicsProfile Profile { get; private set; }
        public IReadOnlyDictionary<string, Slider> Sliders => sliders;
        public Button PauseButton { get; private set; }
        public Button ResetDefaultButton { get; private set; }
        public Button StopBallsButton { get; private set; }
        public bool IsPaused { get; private set; }

        public static LivePhysicsPanel Create(Transform canvas, PoolGameManager game)
        {
            var panel = UiKit.CardPanel("LivePhysics", canvas);
            UiKit.Anchor(panel.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                new Vector2(14, -400), new Vector2(276, 370));
            // The object is deactivated before the component is added, so OnEnable, and with it
            // Begin, does not run until the panel is first shown.
            panel.gameObject.SetActive(false);
            var comp = panel.gameObject.AddComponent<LivePhysicsPanel>();
            comp.game = game;
            comp.Build(panel.rectTransform);
            return comp;
        }

        private void Build(RectTransform root)
        {
            var scroll = UiKit.ScrollList("Content", root, out var col, 3f, 0);
            UiKit.Stretch((RectTransform)scroll.transform, 10);
            col.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(4, 10, 2, 6);

            UiKit.Size(UiKit.Label("Title", col, "LIVE PHYSICS", 17, style: FontStyle.Bold,
                color: UiKit.Lab), 24);
            stateText = UiKit.Label("State", col, "", 14, color: UiKit.Success, style: FontStyle.Bold);
            UiKit.Size(stateText, 20);

            // Presets, two to a row.
            var presets = PhysicsPresets.All;
            // Steps two presets at a time; with five presets, rows start at 0, 2 and 4, and the
            // last row holds one button.
            for (int i = 0; i < presets.Count; i += 2)
            {
                var row = UiKit.Rect("Presets" + i, col);
                UiKit.Row(row, 6f, anchor: TextAnchor.MiddleLeft);
                UiKit.Size(row, 30);
                for (int j = i; j < i + 2 && j < presets.Count; j++)
                {
                    var preset = presets[j];
                    var btn = UiKit.Button("Preset_" + preset.name, row, preset.name,
                        () => Load(preset), UiKit.ButtonStyle.Plate, 13, 30);
                    UiKit.Size(btn, 30, 0, 1);
                }
            }

            // One compact row per setting: caption and value on one line, the slider below,
            // and the timing note underneath. Visual settings show their value and slider
            // in a different color.
            foreach (var def in PhysicsProfile.Definitions)
            {
                var row = UiKit.Rect("Top_" + def.Id, col);
                UiKit.Size(row, 20);

                var labelText = UiKit.Label("Label", row, def.Label, 14, color: UiKit.Cream);
                UiKit.Anchor(labelText.rectTransform, Vector2.zero, new Vector2(0.62f, 1), Vector2.zero, Vector2.zero);

                var val = UiKit.Label("Value", row, "", 14, TextAnchor.MiddleRight,
                    def.Group == SettingGroup.Visual ? UiKit.Lab : UiKit.Gold, FontStyle.Bold);
                UiKit.Anchor(val.rectTransform, new Vector2(0.55f, 0), Vector2.one, Vector2.zero, Vector2.zero);
                values[def.Id] = val;

                // The id is copied into a local so each slider's callback captures its own setting
                // id.
                var id = def.Id;
                // The slider starts at def.Min only until Refresh sets it to the profile's value.
                var s = UiKit.Slider("Slider_" + def.Id, col, def.Min, def.Max, def.Min,
                    v => { if (!syncing) SetValue(id, v); },
                    def.Group == SettingGroup.Visual ? UiKit.Lab : (Color?)null);
                UiKit.Size(s, 22);
                sliders[def.Id] = s;

                UiKit.Label("When", col, def.TimingText, 11, TextAnchor.UpperLeft, UiKit.Muted, FontStyle.Italic);
            }

            PauseButton = UiKit.Button("Pause", col, "❚❚ Pause", TogglePause, UiKit.ButtonStyle.Primary, 16, 38);
            UiKit.Size(PauseButton, 38);

            var tools = UiKit.Rect("Tools", col);
            UiKit.Row(tools, 6f, anchor: TextAnchor.MiddleLeft);
            UiKit.Size(tools, 34);
            ResetDefaultButton = UiKit.Button("ResetDefault", tools, "Reset to Default",
                ResetToDefault, UiKit.ButtonStyle.Plate, 14, 34);
            UiKit.Size(ResetDefaultButton, 34, 0, 1);
            StopBallsButton = UiKit.Button("StopBalls", tools, "■ Stop balls",
                () => { if (game) game.StopAllBalls(); }, UiKit.ButtonStyle.Plate, 14, 34);
            UiKit.Size(StopBallsButton, 34, 0, 1);

            UiKit.Label("Note", col, "Changes go into the running simulation between physics steps" +
                " (every 1/120 s), never in the middle of a collision. Positions and speeds are" +
                " never reset by a slider.", 11, TextAnchor.UpperLeft, UiKit.Muted, FontStyle.Normal);
        }

        private readonly Dictionary<string, Slider> sliders = new Dictionary<string, Slider>();
        private readonly Dictionary<string, Text> values = new Dictionary<string, Text>();
        /// <summary>
        /// This fallback of 7 is used until Begin derives the real base speed.
        /// </summary>
        private float baseShotSpeed = 7f;

        private void OnEnable()
        {
            if (!game) game = FindAnyObjectByType<PoolGameManager>();
            // Begin runs only while Profile is still null, so hiding and showing the panel keeps
            // the edited profile.
            if (game && Profile == null) Begin();
        }

        private void OnDisable()
        {
            // Hiding the panel releases any pause held under this panel.
            if (game) game.SetPaused(this, false);
            IsPaused = false;
        }

        /// <summary>Starts from the values the match is playing right now.</summary>
        public void Begin()
        {
            var experiment = GameSession.ActiveExperiment ?? PhysicsProfile.Defaults();
            // The base speed is the shot speed at a power factor of 1. For example, a maxShotSpeed
            // of 14 with shotPower 2 gives 7. The 0.01 floor keeps a zero power from dividing by
            // zero.
            baseShotSpeed = game.Settings.maxShotSpeed / Mathf.Max(0.01f, experiment.shotPower);
            Profile = PhysicsProfile.From(game.Settings, baseShotSpeed, experiment.name);
            Refresh();
        }

        public void SetValue(string id, float v)
        {
            var def = PhysicsProfile.Find(id);
            if (def == null || !game || Profile == null || game.SettingsLocked) return;
            // A fresh Defaults() profile is passed to Write together with the new value.
            def.Write(Profile, v, PhysicsProfile.Defaults());
            Push();
            Refresh();
        }

        public void ResetToDefault()
        {
            Load(PhysicsPresets.Default);
        }

        private void Load(PhysicsProfile preset)
        {
            if (!game || game.SettingsLocked) return;
            // The preset is cloned so that later slider edits change only the working copy and not
            // the shared preset.
            Profile = preset.Clone();
            Push();
            Refresh();
        }

        private void Push()
        {
            // The profile is written back into the live settings using the same baseShotSpeed it
            // was read with in Begin.
            Profile.ApplyTo(game.Settings, baseShotSpeed);
            game.ApplySettingsLive();
            GameSession.UpdateExperiment(Profile);
        }

        /// <summary>
        /// The pause is registered with this panel as its owner, which lets OnDisable release it.
        /// </summary>
        public void TogglePause()
        {
            IsPaused = !IsPaused;
            game.SetPaused(this, IsPaused);
            Refresh();
        }

        private void Refresh()
        {
            if (Profile == null) return;
            syncing = true;
            foreach (var def in PhysicsProfile.Definitions)
            {
                var v = def.Read(Profile);
                // SetValueWithoutNotify does not fire the slider's change callback. The syncing
                // flag also guards any other path into it.
                if (sliders.TryGetValue(def.Id, out var s)) s.SetValueWithoutNotify(v);
                if (values.TryGetValue(def.Id, out var t))
                    t.text = (def.Unit == "e" ? def.Format(v) : def.Format(v) + " " + def.Unit)
                        + (def.IsExtreme(v) ? " <color=#FF9A55>EXTREME</color>" : "");
            }
            syncing = false;

            // The state caption, its color and the pause button caption are updated together here,
            // so one Refresh keeps all three matching IsPaused.
            if (stateText) stateText.text = IsPaused ? "❚❚ PAUSED" : "● RUNNING";
            if (stateText) stateText.color = IsPaused ? new Color(1, 0.75f, 0.4f) : UiKit.Success;
            if (PauseButton) UiKit.SetCaption(PauseButton, IsPaused ? "▶ Resume" : "❚❚ Pause");
        }

    }
}
