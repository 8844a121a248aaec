/*
 * Drives the Lab scene through Play's console commands, then checks the live PhysicsLabScreen,
 * PoolGameManager and PlayerDataService rather than printed output alone. The first test covers
 * the sliders, the presets, the save, overwrite, load and delete cycle, a demo shot, applying a
 * profile, and the return to the menu into a practice table. The second starts an Experiment from
 * the Lab, edits physics while playing, and goes back to check that the Lab reopens on those
 * edits. Each test owns a Play that is disposed at its end. Table physics is always read back
 * through PhysicsProfile.From, so assertions compare what the table actually runs on.
 */
using System;
using System.Linq;
using ElteRel.Core;
using ElteRel.Game;
using ElteRel.Progression;
using ElteRel.UI;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>The Physics Lab's jobs, from the scene "Lab" as the start builds it, through the console.</summary>
    public class LabJobsTests
    {
        static PhysicsLabScreen Lab(Play play)
        {
            // Five frames let the scene build its objects before the lookup; FindAnyObjectByType
            // returns whichever instance it finds, so the scene is expected to hold a single lab
            // screen.
            play.Run("frames 5");
            return Object.FindAnyObjectByType<PhysicsLabScreen>();
        }

        /// <summary>
        /// Looked up again on every access: a scene change replaces the manager, and a cached
        /// reference would point at the old one.
        /// </summary>
        static PoolGameManager Game => Object.FindAnyObjectByType<PoolGameManager>();

        /// <summary>The physics a table runs on, read back as a profile.</summary>
        static PhysicsProfile TablePhysics() => PhysicsProfile.From(Game.Settings, 7f);

        [Fact]
        public void SlidersPresetsSaveLoadDeleteDemosAndUseInPractice()
        {
            using var play = new Play("Lab");
            var lab = Lab(play);

            // Every slider edits the working values (and the preview table) and marks them unsaved.
            foreach (var def in PhysicsProfile.Definitions)
            {
                var slider = lab.Sliders[def.Id];
                // Takes 40% of the slider's range, rounded to hundredths; a range of 0 to 2 gives
                // 0.8. The rounding keeps the text sent to the slider and the value read back
                // equal to three decimals.
                float value = Mathf.Round(Mathf.Lerp(slider.minValue, slider.maxValue, 0.4f) * 100f) / 100f;
                // Invariant formatting keeps a dot as the decimal separator whatever the machine's
                // culture.
                play.Run(FormattableString.Invariant($"slide Row_{def.Id}/Slider {value}"));
                Assert.Equal(value, def.Read(lab.Working), 3);
            }
            // Once values are edited by hand, the editing label reads Custom instead of a preset
            // name.
            Assert.Contains("Custom", play.Run("tree Editing"));
            // The preview table runs on the working values, so its rolling friction follows the
            // last slider edit.
            Assert.Equal(lab.Working.rollingFriction, TablePhysics().rollingFriction, 4);

            foreach (var preset in PhysicsPresets.All)
            {
                play.Run("click Preset_" + preset.name);
                Assert.Contains("Editing: <color=#F2C46B>" + preset.name + "</color>", play.Run("tree Editing"));
            }

            play.Run("type Name Mine", "click Save");
            Assert.Equal("Mine", Assert.Single(PlayerDataService.Data.savedProfiles).name);
            // Saving again under an existing name only warns the first time, and the stored value
            // stays as it was until the second click.
            play.Run("slide Row_spinStrength/Slider 2", "click Save");
            Assert.Contains("Click Save again to overwrite", lab.LastMessage);
            Assert.NotEqual(2f, PlayerDataService.Data.FindProfile("Mine").spinStrength);
            play.Run("click Save");
            Assert.Equal(2f, PlayerDataService.Data.FindProfile("Mine").spinStrength);

            // Switching to Default first proves that Load brings back the saved spin strength
            // rather than leaving it in place.
            play.Run("click Preset_Default", "click Load");
            Assert.Equal(2f, lab.Working.spinStrength);
            Assert.Contains("Editing: <color=#F2C46B>Mine</color>", play.Run("tree Editing"));

            // Delete takes two steps: the first click only shows a Confirm button in the saved
            // row, and the profile still exists.
            play.Run("click Delete");
            Assert.Contains("\"Confirm\"", play.Run("tree Saved_Mine"));
            Assert.NotNull(PlayerDataService.Data.FindProfile("Mine"));
            play.Run("click Confirm");
            Assert.Empty(PlayerDataService.Data.savedProfiles);

            // The live preview replays its demo shots and reports what they did.
            play.Run("click Bank", "click Follow");
            string report = "";
            // Polls at most 20 times, 60 frames each (1200 frames in all), until the report says
            // settled, so a slow demo fails at the assert instead of looping forever.
            for (int i = 0; i < 20 && !report.Contains("settled"); i++) report = play.Run("frames 60", "tree Report");
            Assert.Contains("Bank shot · settled in", report);

            // Apply stores the preset as the player's applied profile. ResetDefaults only resets
            // the editor, which is why the practice check below still sees High Bounce.
            play.Run("click Preset_High Bounce", "click Apply");
            Assert.Equal("High Bounce", PlayerDataService.Data.appliedProfile.name);
            play.Run("click ResetDefaults");
            Assert.Contains("Editing: <color=#F2C46B>Default</color>", play.Run("tree Editing"));

            // Back to the menu, then a practice table plays on the configuration Practice uses.
            play.Run("click Back", "frames 3");
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            play.Run("session practice");
            Assert.Equal(GameMode.Practice, Game.Mode);
            // Practice plays on the applied profile, not on the editor's values, which were reset
            // to Default.
            Assert.Equal(PhysicsPresets.HighBounce.cushionRestitution, TablePhysics().cushionRestitution, 3);
        }

        [Fact]
        public void ExperimentPlaysOnTheLabPhysicsAndTheLabReopensOnItsEdits()
        {
            using var play = new Play("Lab");
            Lab(play);
            play.Run("click Preset_Low Friction", "click StartExperiment", "frames 3");
            Assert.Equal(GameMode.Experiment, Game.Mode);
            Assert.Contains("EXPERIMENTAL MODE", play.Run("tree ExperimentBanner"));
            Assert.Equal(PhysicsPresets.LowFriction.rollingFriction, TablePhysics().rollingFriction, 4);

            // In the experiment the slider lives in the in-game panel under a different name; 60
            // frames give the change time to reach the table.
            play.Run("slide Slider_spinStrength 2.5", "frames 60");
            Assert.Equal(2.5f, TablePhysics().spinStrength, 3);

            var cue = Camera.main.WorldToScreenPoint(Game.CueBallPosition);
            // Drags 250 pixels to the left of the cue ball over half a second, pulling back for a
            // shot to the right.
            play.Run($"drag {cue.x:0} {cue.y:0} {cue.x - 250:0} {cue.y:0} 0.5", "frames 20");
            Assert.Equal("AimText  \"Balls rolling...\"", play.Run("tree AimText").Trim());
            Assert.Equal(GameState.Simulating, Game.State);
            play.Run("click ResetExperiment", "frames 3");
            Assert.Equal(GameState.Aiming, Game.State);
            // Reset returns the table to aiming with all 16 balls (cue ball and 15 object balls)
            // active.
            Assert.Equal(16, Enumerable.Range(0, 16).Count(Game.IsBallActive));

            play.Run("click BackToLab", "frames 3");
            var lab = Lab(play);
            // The Lab reopens on both the live slider edit and the preset value chosen before the
            // experiment.
            Assert.Equal(2.5f, lab.Sliders["spinStrength"].value, 3);
            Assert.Equal(PhysicsPresets.LowFriction.rollingFriction, lab.Sliders["rollingFriction"].value, 4);
        }
    }
}
