using ElteRel.Progression;
using ElteRel.UI.Tutorial;
using UnityEngine;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>The tutorial tour's jobs, from the menu as the start builds it, through the console.</summary>
    public class TutorialJobsTests
    {
        /// <summary>A first launch: the login offer is declined, and the tour starts by itself.</summary>
        static Play FirstLaunch()
        {
            var play = new Play();
            play.Run("frames 60", "click PlayOffline", "frames 60");
            return play;
        }

        static int SavedState => PlayerDataService.Data.tutorialState;

        /// <summary>Where an object of the overlay shows on the screen.</summary>
        static Vector2 Centre(string name)
        {
            var corners = new Vector3[4];
            ((RectTransform)GameObject.Find(name).transform).GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }

        [Fact]
        public void FirstLaunchTourWithItsDemoIsFinishedSavedAndOpensStoryMode()
        {
            using var play = FirstLaunch();
            Assert.Contains("Step 1 of 24", play.Run("tree Progress"));
            Assert.Equal(TutorialProgress.InProgress, SavedState);

            var overlay = Object.FindAnyObjectByType<TutorialOverlay>();
            while (overlay.CurrentStep.Id != "ballinhand") play.Run("click Next", "frames 20");
            // The demo: the white ball picked up and put down on a free spot.
            var ball = Centre("Ball0");
            play.Run($"drag {ball.x:0} {ball.y:0} {ball.x + 60:0} {ball.y - 30:0} 0.5");
            Assert.Contains("Placed!", play.Run("tree Status"));
            Assert.Contains("\"Nice! Next →\"", play.Run("tree Next"));

            while (overlay.IsOpen) play.Run("click Next", "frames 20");
            Assert.Equal(TutorialProgress.Completed, SavedState);
            play.Run("frames 10");
            Assert.Contains("Meet Mr Pool", play.Run("tree StoryScreen"));
        }

        [Fact]
        public void SkipIsSavedAndTheChooserAndSettingsReplayTheTour()
        {
            using var play = FirstLaunch();
            play.Run("click SkipTutorial", "frames 90", "click Back");
            Assert.Equal(TutorialProgress.Skipped, SavedState);

            foreach (var (option, steps, section) in new[]
            {
                ("menu", 14, "MAIN MENU"), ("basics", 5, "HOW TO PLAY"), ("fouls", 3, "FOULS & BALL IN HAND"),
                ("abilities", 2, "ABILITIES"), ("full", 24, "MAIN MENU"),
            })
            {
                play.Run("click MoreButton", "click TutorialButton");
                Assert.Contains("What would you like to see?", play.Run("tree Chooser"));
                play.Run("click Option_" + option);
                Assert.Contains($"Step 1 of {steps}", play.Run("tree Progress"));
                Assert.Contains("MR POOL  ·  " + section, play.Run("tree Section"));
                play.Run("click SkipTutorial");
            }
            play.Run("click MoreButton", "click TutorialButton", "click Option_close");
            Assert.DoesNotContain("Chooser", play.Run("tree TutorialOverlay"));
            // A skip from a tour opened later leaves the saved outcome as it was.
            Assert.Equal(TutorialProgress.Skipped, SavedState);

            play.Run("click MoreButton", "click SettingsButton", "click ReplayTutorial");
            Assert.Contains("Step 1 of 24", play.Run("tree Progress"));
        }
    }
}
