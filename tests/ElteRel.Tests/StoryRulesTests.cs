/*
 * Story rules are checked in two ways: directly, through the StoryCatalog and StoryProgress
 * queries over state seeded into PlayerDataService, and through Play sessions driven by scripted
 * frames, click, type and tree commands. Each test creates a Play before it touches saved data.
 * The relaunch tests then open more sessions on the first one's DataDir to see what was kept
 * between launches.
 */
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Progression;
using ElteRel.Story;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>
    /// The rules Story Mode, the tutorial and the Lab rest on: the tutorial's gate and level unlocks, a story
    /// reward granted once, the tour's saved states across launches, and saved physics configurations.
    /// </summary>
    public class StoryRulesTests
    {
        /// <summary>
        /// Every caller edits the data in place and returns true from the lambda, which goes
        /// straight to PlayerDataService.Mutate.
        /// </summary>
        static void Save(System.Func<PlayerData, bool> change) => PlayerDataService.Mutate(change);

        [Fact]
        public void ChaptersOpenOnAFinishedOrSkippedTutorialAndLevelsOneAfterAnother()
        {
            using var play = new Play();
            var chapters = StoryCatalog.Current.chapters;
            // Tutorial states 0 and 1 leave every chapter and its first level locked, and states 2
            // and 3 open them. Later tests show that a skip stores 3 and an interrupted tour
            // stores 1.
            foreach (var (state, open) in new[] { (0, false), (1, false), (2, true), (3, true) })
            {
                Save(d => { d.tutorialState = state; return true; });
                foreach (var chapter in chapters)
                {
                    Assert.Equal(open, StoryProgress.ChapterUnlocked(chapter));
                    Assert.Equal(open, StoryProgress.IsUnlocked(chapter, chapter.levels[0]));
                }
            }

            var mrPool = StoryCatalog.Current.Chapter(StoryCatalog.Ids.MrPoolChapter);
            // The loop left tutorialState at 3, but nothing is cleared yet, so the chapter is open
            // while its second level stays locked.
            Assert.False(StoryProgress.IsUnlocked(mrPool, mrPool.levels[1]));
            // An optional level still opens the one after it.
            Save(d => { d.storyCleared.AddRange(new[] { "mrpool.1", "mrpool.2", "mrpool.3", "mrpool.4" }); return true; });
            // With mrpool.1 to mrpool.4 cleared, index 4 (the fifth level) opens. Index 5 stays
            // locked because mrpool.5 is not cleared, and NextLevel points at index 4.
            Assert.True(StoryProgress.IsUnlocked(mrPool, mrPool.levels[4]));
            Assert.False(StoryProgress.IsUnlocked(mrPool, mrPool.levels[5]));
            Assert.Equal(mrPool.levels[4], StoryProgress.NextLevel(mrPool));
        }

        [Fact]
        public void AChaptersLastLevelGrantsItsGoldGemsCueAndPicturePackOnce()
        {
            using var play = new Play();
            var mrPool = StoryCatalog.Current.Chapter(StoryCatalog.Ids.MrPoolChapter);
            var last = mrPool.levels[5];
            Save(d => { d.tutorialState = 2; return true; });
            // Locked: nothing is granted.
            Assert.False(StoryProgress.Complete(mrPool, last).FirstTime);
            Assert.Equal(0, PlayerDataService.Data.gold);

            Save(d => { for (int n = 1; n <= 5; n++) d.storyCleared.Add("mrpool." + n); return true; });
            var packs = new List<string>();
            // The handler collects the id of each pack that gets unlocked. The finally block
            // removes it so the static event keeps no handler from this test.
            StoryProgress.PackUnlocked += packs.Add;
            try
            {
                var reward = StoryProgress.Complete(mrPool, last);
                Assert.True(reward.FirstTime && reward.ChapterComplete);
                Assert.Null(reward.Unlocked);
                Assert.Equal("mrpool", reward.PfpPack);
                var cue = ItemCatalog.Current.Cue(last.rewardItemId);
                var data = PlayerDataService.Data;
                // One first-time completion adds 1500 gold and 2 premium.
                Assert.Equal((1500L, 2L), (data.gold, data.premium));
                Assert.Contains(cue.id, data.ownedCues);
                Assert.Contains(cue.abilityId, data.unlockedAbilities);
                Assert.Equal(new[] { "mrpool" }, data.pfpPacks);

                // A repeat completion reports no first time, leaves the totals unchanged and
                // raises PackUnlocked no second time.
                var again = StoryProgress.Complete(mrPool, last);
                Assert.False(again.FirstTime);
                Assert.Equal((1500L, 2L), (data.gold, data.premium));
                Assert.Equal(new[] { "mrpool" }, packs);
            }
            finally { StoryProgress.PackUnlocked -= packs.Add; }
        }

        [Fact]
        public void AnInterruptedFirstLaunchTourResumesWhereItWasAndASkippedOneStaysClosed()
        {
            using var first = new Play();
            // Three Next clicks move the tour from step 1 to "Step 4 of 24", which is saved as
            // tutorialStep 3 with tutorialState 1.
            first.Run("frames 60", "click PlayOffline", "frames 60", "click Next", "click Next", "click Next");
            Assert.Contains("Step 4 of 24", first.Run("tree Progress"));
            Assert.Equal((1, 3), (PlayerDataService.Data.tutorialState, PlayerDataService.Data.tutorialStep));

            using (var again = new Play(null, "--data", first.DataDir))
            {
                again.Run("frames 60", "click PlayOffline", "frames 60");
                Assert.Contains("Step 4 of 24", again.Run("tree Progress"));
                again.Run("click SkipTutorial");
                // Skipping stores state 3 and resets the step to 0.
                Assert.Equal((3, 0), (PlayerDataService.Data.tutorialState, PlayerDataService.Data.tutorialStep));
            }
            using (var later = new Play(null, "--data", first.DataDir))
            {
                later.Run("frames 60", "click PlayOffline", "frames 120");
                // On the third launch the tour overlay shows no Root.
                Assert.DoesNotContain("Root", later.Run("tree TutorialOverlay"));
            }
        }

        [Fact]
        public void SavedConfigurationsKeepAcrossLaunchesRefusePresetNamesAndStopAtThirty()
        {
            using var first = new Play("Lab");
            // "default" is refused as a built-in preset name.
            first.Run("frames 5", "type Name default", "click Save");
            Assert.Contains("is a built-in preset name", first.Run("tree Message"));
            first.Run("click Preset_Heavy Balls", "type Name Mine", "click Save", "click Apply");

            using (var again = new Play("Lab", "--data", first.DataDir))
            {
                again.Run("frames 5");
                Assert.Contains("Saved_Mine", again.Run("tree Saved"));
                Assert.Contains("Practice uses: <color=#F2C46B>Mine</color>", again.Run("tree Applied"));
                Assert.Equal(PhysicsPresets.HeavyBalls.objectBallMass, RuntimeSettings.PracticeProfile.objectBallMass);

                Save(d =>
                {
                    // The list is padded from its current count (1, for Mine) up to exactly 30
                    // entries.
                    for (int i = d.savedProfiles.Count; i < 30; i++) d.savedProfiles.Add(PhysicsProfile.Defaults().Renamed("Config " + i));
                    return true;
                });
                again.Run("type Name One More", "click Save");
                Assert.Contains("You can keep up to 30 configurations", again.Run("tree Message"));
                // At the cap, saving under the existing name Mine succeeds twice and the count
                // stays 30, so the save replaced the entry rather than adding one.
                again.Run("type Name Mine", "click Save", "click Save");
                Assert.Contains("Saved “Mine”.", again.Run("tree Message"));
                Assert.Equal(30, PlayerDataService.Data.savedProfiles.Count);
            }
        }
    }
}
