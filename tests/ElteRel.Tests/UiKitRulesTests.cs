using ElteRel.Audio;
using ElteRel.Game.Abilities;
using ElteRel.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>
    /// The rules the new classes hold that screens and matches rest on: the kit's buttons and their click
    /// sound, the double-tap guard, and the bot's Anchor Drop schedule.
    /// </summary>
    public class UiKitRulesTests
    {
        [Fact]
        public void KitButtonRunsItsActionAndClicksOnlyWhileButtonSoundsIsOn()
        {
            using var play = new Play();
            new GameObject("EventSystem", typeof(EventSystem));
            var canvas = UiKit.OverlayCanvas("Test");
            int pressed = 0;
            var button = UiKit.Button("Go", canvas.transform, "Let's go", () => pressed++, UiKit.ButtonStyle.Primary, 24);

            play.Run("click Let's go");
            Assert.Equal((1, 1), (pressed, ClickSound.Plays));

            AudioPrefs.ButtonSounds = false;
            play.Run("click Go");
            Assert.Equal((2, 1), (pressed, ClickSound.Plays));

            UiKit.SetInteractable(button, false);
            play.Run("click Go");
            Assert.Equal((2, 1), (pressed, ClickSound.Plays));
        }

        [Fact]
        public void ConfirmGuardConfirmsOnlyASecondTapOfTheSameKeyInTime()
        {
            using var play = new Play();
            var guard = new UiKit.ConfirmGuard(3f);
            Assert.False(guard.Confirm("remove ann"));
            Assert.True(guard.IsArmed("remove ann"));
            play.Run("frames 120");
            Assert.True(guard.Confirm("remove ann"));
            Assert.False(guard.IsArmed("remove ann"));

            // Too late: the tap arms again instead.
            Assert.False(guard.Confirm("block ann"));
            play.Run("frames 200");
            Assert.False(guard.IsArmed("block ann"));
            Assert.False(guard.Confirm("block ann"));
            // Another key disarms the first.
            Assert.False(guard.Confirm("block bob"));
            Assert.False(guard.Confirm("block ann"));
        }

        [Fact]
        public void AnchorScheduleFallsDueAsTurnsPassAndLapsesAfterItsWindow()
        {
            // Every 3 turns with no hold: due on the 3rd and 4th turn, then a fresh count.
            var schedule = new AnchorSchedule(3, 0);
            var seen = "";
            for (int turn = 0; turn < 9; turn++)
            {
                seen += schedule.Due ? "D" : ".";
                schedule.OnTurnPassed();
            }
            Assert.Equal("...DD..DD", seen);

            // A hold keeps it due two turns longer per turn held; a drop starts a full count.
            var held = new AnchorSchedule(3, 1);
            for (int i = 0; i < 6; i++) held.OnTurnPassed();
            Assert.True(held.Due);
            held.OnDropped();
            Assert.False(held.Due);

            // Never due every turn.
            var eager = new AnchorSchedule(1, -2);
            eager.OnTurnPassed();
            Assert.False(eager.Due);
            eager.OnTurnPassed();
            Assert.True(eager.Due);
        }
    }
}
