using System.Collections.Generic;
using System.IO;
using ElteRel.Game;
using ElteRel.Notifications;
using ElteRel.Progression;
using ElteRel.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>
    /// The menu's jobs, from the scene "MainMenu" as the start builds it, through the console's own commands.
    /// In-process runs keep the game's built-in server address (nothing listens there).
    /// </summary>
    public class MenuJobsTests
    {
        /// <summary>
        /// The program on its first scene, with what a fresh start puts in front of the menu out of the way:
        /// the login offer (once a test run), the first-launch tutorial and the daily tasks (once a test run).
        /// </summary>
        static Play Menu(params string[] args)
        {
            var play = new Play(null, args);
            play.Run("frames 60");
            if (Showing(play, "AccountScreen")) play.Run("click PlayOffline", "frames 60");
            if (Showing(play, "TutorialOverlay")) play.Run("click SkipTutorial");
            play.Run("frames 90");
            if (Showing(play, "DailyTasksPanel")) play.Run("click Back");
            return play;
        }

        /// <summary>Whether the named object is active with something shown under it.</summary>
        static bool Showing(Play play, string name) => play.Run("tree " + name).TrimEnd().Contains("\n");

        static string Tree(Play play, string name) => play.Run("tree " + name);

        [Fact]
        public void CarouselCardsOpenTheirModes()
        {
            using var play = Menu();
            // The menu opens on the card last settled on in this run: back to the first one.
            play.Run("key Left", "key Left", "key Left", "key Left", "key Left", "key Left", "key Left", "frames 30");
            Assert.Contains("\"Choose a friend\"", play.Run("key Enter", "tree FriendPicker"));
            play.Run("click Back", "key Right", "frames 30");
            Assert.Contains("\"A game against me, any time.", Tree(play, "Guide"));
            Assert.Contains("\"Choose a difficulty\"", play.Run("key Enter", "tree DifficultyPanel"));
            play.Run("click Back", "key Right", "frames 30");
            Assert.Contains("\"Mr Pool's Table\"", play.Run("key Enter", "frames 5", "tree StoryScreen"));
            play.Run("key Escape", "key Right", "key Right", "key Right", "key Right", "key Right", "frames 30");
            Assert.Contains("\"Play Online\"", play.Run("key Enter", "tree OnlinePanel"));
            play.Run("click Back", "key Left", "key Left", "frames 30");
            Assert.Contains("\"Practice\"", play.Run("key Enter", "tree Context"));
            play.Run("frames 10");
            Assert.Equal("Main", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void MrPoolStartsAMatchAtTheChosenDifficulty()
        {
            using var play = Menu();
            play.Run("click Card_mrpool", "frames 30", "click Card_mrpool");
            Assert.Contains("\"Play Hard\"", Tree(play, "DifficultyPanel"));
            var loading = play.Run("click Play_Hard", "tree Context");
            Assert.Contains("Eight-Ball vs Mr. Pool  ·  Hard", loading);
            play.Run("frames 10");
            Assert.Equal("Main", SceneManager.GetActiveScene().name);
            Assert.Equal(Difficulty.Hard, GameSession.SelectedDifficulty);
        }

        [Fact]
        public void LabsOpensFromTheMoreOverlay()
        {
            using var play = Menu();
            Assert.Contains("\"Labs\"", play.Run("click MoreButton", "tree MorePanel"));
            Assert.Contains("\"ElteRel Labs\"", play.Run("click LabButton", "tree Context"));
            play.Run("frames 10");
            Assert.Equal("Lab", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void ShopSellsForGoldAndEquips()
        {
            using var play = Menu();
            play.Run("click ShopButton", "click Item_cue.power", "click Action");
            Assert.Contains("Not enough Gold: you need 1,200 more.", Tree(play, "Notice"));
            Assert.Contains("\"Ability Shield\"", play.Run("click Tab_Items", "tree Detail"));

            Wallet.GrantGold(2000, "test");
            play.Run("click Tab_Cues", "click Item_cue.power", "click Action");
            Assert.Contains("Bought Power Cue for 1,200 Gold.", Tree(play, "Notice"));
            play.Run("click Action");
            Assert.Contains("Power Cue equipped.", Tree(play, "Notice"));
            Assert.Contains("\"800 <size=16>", play.Run("click Back", "tree CurrencyBar"));
            var saved = File.ReadAllText(Path.Combine(play.DataDir, "elterel-player.json"));
            Assert.Contains("\"equippedCue\": \"cue.power\"", saved);
            Assert.Contains("\"gold\": 800", saved);
        }

        [Fact]
        public void LeaderboardsOpenTheGlobalAndTheDeviceBoards()
        {
            using var play = Menu();
            play.Run("click MoreButton", "click LeaderboardButton", "frames 10");
            Assert.Contains("Log in to see the global leaderboards.", Tree(play, "RankedLeaderboard"));
            var device = play.Run("click ThisDevice", "tree Leaderboard");
            Assert.Contains("\"T H I S   D E V I C E\"", device);
            Assert.Contains("No games against Mr Pool yet.", device);
        }

        [Fact]
        public void DailyTasksShowTheThreeTasksOfTheDay()
        {
            using var play = Menu();
            var panel = play.Run("click DailyButton", "tree DailyTasksPanel");
            Assert.Contains("Task2", panel);
            Assert.DoesNotContain("Task3", panel);
            Assert.Contains("0 of 3 collected today", panel);
            Assert.Equal(3, PlayerDataService.Data.dailyTasks.Count);
        }

        [Fact]
        public void TheBellListsReadsAndClearsNotifications()
        {
            using var play = Menu();
            GameNotifications.Post(NotificationKind.Reward, "+1 Gem", "A daily task is done.");
            Assert.Contains("Count  \"1\"", play.Run("frames 1", "tree BellButton"));
            var inbox = play.Run("click BellButton", "tree NotificationsPanel");
            Assert.Contains("Title  \"+1 Gem\"", inbox);
            Assert.DoesNotContain("Count", Tree(play, "BellButton"));
            Assert.Contains("Nothing new.", play.Run("click Clear", "tree NotificationsPanel"));
            Assert.Empty(GameNotifications.All);
        }

        [Fact]
        public void SettingsChangeAndAreKeptAcrossARestart()
        {
            using var first = Menu();
            first.Run("click MoreButton", "click SettingsButton",
                "slide VolumeSlider 0.3", "slide MusicVolumeSlider 0.2", "click MuteMusicToggle", "click ButtonSoundsToggle",
                "slide AimSensitivitySlider 1.5", "type NameInput Alice", "click SmartShotToggle", "click NotificationsToggle",
                "click GameplayAnimationsToggle", "click EmoteAnimationsToggle", "click CloseButton");

            using var again = Menu("--data", first.DataDir);
            var panel = again.Run("click MoreButton", "click SettingsButton", "tree SettingsPanel");
            foreach (var shown in new[]
            {
                "Effects: 30%   Music: muted", "VolumeSlider  [slider 0.3", "MusicVolumeSlider  [slider 0.2", "Music: MUTED",
                "Button Sounds: OFF", "AimSensitivityValue  \"1.5×\"", "[input \"Alice\"]", "Smart Shot: ON",
                "Notifications: OFF", "Animations: OFF", "Emote Animations: OFF",
            })
                Assert.Contains(shown, panel);

            panel = again.Run("click DefaultsButton", "tree SettingsPanel");
            foreach (var shown in new[] { "Effects: 80%   Music: 50%", "Mute Music", "Button Sounds: ON", "1.0× (standard)",
                "Smart Shot: OFF", "Notifications: ON", "\"Animations: ON", "Emote Animations: ON" })
                Assert.Contains(shown, panel);
        }

        [Fact]
        public void TheGuideShowsItsTabs()
        {
            using var play = Menu();
            Assert.Contains("QUICK RULES", play.Run("click MoreButton", "click GuideButton", "tree Page"));
            Assert.Contains("Heading  \"Controls\"", play.Run("click Tab_Controls", "tree Page"));
            Assert.Contains("Heading  \"Play\"", play.Run("click Tab_Modes", "tree Page"));
        }

        [Fact]
        public void TheRankBadgeOpensTheProfile()
        {
            using var play = Menu();
            Assert.Contains("\"R A N K E D   P R O F I L E\"", play.Run("click RankBadge", "frames 5", "tree Profile"));
        }

        [Fact]
        public void QuitEndsTheRun()
        {
            using var play = Menu();
            play.Run("click MoreButton", "click QuitButton");
            Assert.True(UnityStandIn.Engine.QuitRequested);
        }
    }
}
