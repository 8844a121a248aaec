/*
 * Tests the main menu's behaviour through the console, mostly in-process: Menu starts a Play on
 * the first scene and clears away whichever of the login offer, tutorial and daily tasks came up,
 * and ToCard steers the carousel before a test clicks or presses keys. Other tests run the player
 * as its own dotnet process through RunPlayer, write console lines to its standard input, and
 * check what it printed followed by its saved player file. Tests that need the game's server start
 * one through Server, which asks the OS for a port and reads back the address. Tests that need no
 * server pass an address from FreePort instead, where nothing listens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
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
            // With no scene named, the program starts the way a fresh start does, and args are
            // passed through unchanged, so "--data" can point a second run at an earlier run's
            // saved data.
            var play = new Play(null, args);
            // The first screen needs frames to come up before Showing can find it.
            play.Run("frames 60");
            // Each overlay is checked only after the frames that bring it up. Checking earlier
            // would find it absent and leave it over the menu for the test to trip on.
            if (Showing(play, "AccountScreen")) play.Run("click PlayOffline", "frames 60");
            if (Showing(play, "TutorialOverlay")) play.Run("click SkipTutorial");
            // The daily tasks panel comes after the tutorial, so it is looked for only after these
            // further frames.
            play.Run("frames 90");
            if (Showing(play, "DailyTasksPanel")) play.Run("click Back");
            return play;
        }

        /// <summary>Whether the named object is active with something shown under it.</summary>
        static bool Showing(Play play, string name) => play.Run("tree " + name).TrimEnd().Contains("\n");

        static string Tree(Play play, string name) => play.Run("tree " + name);

        /// <summary>
        /// Steers the carousel to a card by its place (friends 0, mrpool 1, story 2, quick 3, ranked 4, practice 5,
        /// lab 6, code 7): the menu opens on the card last settled on in this run, so first back to the first one.
        /// </summary>
        static void ToCard(Play play, int place)
        {
            // Seven Left presses reach place 0 from any of the eight places (0 to 7). For place 5
            // the list is seven Lefts, then five Rights, then 30 frames for the carousel to
            // settle.
            var keys = new List<string>();
            for (int i = 0; i < 7; i++) keys.Add("key Left");
            for (int i = 0; i < place; i++) keys.Add("key Right");
            keys.Add("frames 30");
            play.Run(keys.ToArray());
        }

        /// <summary>
        /// The player as its own process (the game reads -server from its command line), fed the console lines
        /// on standard input; returns what it printed.
        /// </summary>
        static string RunPlayer(string[] lines, params string[] args)
        {
            // Each run gets its own empty data directory, so the player starts as on a first
            // launch. The finally block deletes it even when an assertion fails.
            var data = Path.Combine(Path.GetTempPath(), "elterel-tests", Guid.NewGuid().ToString("N"));
            // player.dll is expected beside the test assembly, and Dotnet has already set standard
            // output to be redirected.
            var start = Dotnet(Path.Combine(AppContext.BaseDirectory, "player.dll"));
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(data);
            foreach (var a in args) start.ArgumentList.Add(a);
            start.RedirectStandardInput = true;
            try
            {
                // Reading standard output starts before anything is written to standard input. The
                // player can then fill its output pipe without blocking while the test is still
                // writing.
                using var player = Process.Start(start);
                var output = player.StandardOutput.ReadToEndAsync();
                // A final "quit" ends the run once the lines are done. Closing standard input
                // tells the player there is nothing more.
                player.StandardInput.Write(string.Join("\n", lines) + "\nquit\n");
                player.StandardInput.Close();
                // After 120 s the player and any processes it started are killed, so a hung run
                // cannot keep the test waiting forever.
                if (!player.WaitForExit(120000)) player.Kill(true);
                // output.Result waits for the player's output to end. The saved player JSON is
                // appended so one string holds both what the player printed and what it wrote to
                // disk.
                return output.Result + File.ReadAllText(Path.Combine(data, "elterel-player.json"));
            }
            finally { try { Directory.Delete(data, true); } catch (IOException) { } }
        }

        /// <summary>The game's server stand-in on a free port of this machine.</summary>
        sealed class Server : IDisposable
        {
            /// <summary>
            /// The server process, killed in Dispose. Address holds "host:port" as parsed from the
            /// server's first output line, and is empty if no match is found.
            /// </summary>
            readonly Process process;
            public readonly string Address;

            public Server()
            {
                // Climbs from the test binaries' directory until it reaches the one holding
                // Program.sln. The server's build is then looked up from there.
                var root = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "Program.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
                // The last two directory names of the test build, its parent's and its own, are
                // reused so the server is taken from the same build layout under
                // stubs/GameServer/bin.
                var build = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
                var start = Dotnet(Path.Combine(root, "stubs", "GameServer", "bin", build.Parent.Name, build.Name, "GameServer.dll"));
                // Port 0 leaves the choice of port to the OS. The port actually used is known only
                // from the address the server prints.
                start.ArgumentList.Add("--port");
                start.ArgumentList.Add("0");
                // ReadLine blocks until the server prints its first line, so the constructor
                // returns only once the server has announced where it listens.
                process = Process.Start(start);
                // "… listening on 127.0.0.1:PORT (UDP relay + HTTP /v1)"
                Address = Regex.Match(process.StandardOutput.ReadLine() ?? "", @" on (\S+)").Groups[1].Value;
            }

            /// <summary>
            /// Kill(true) also ends any processes the server started, and Dispose then releases the
            /// Process handle.
            /// </summary>
            public void Dispose()
            {
                process.Kill(true);
                process.Dispose();
            }
        }

        /// <summary>
        /// DOTNET_HOST_PATH is used when it is set, and otherwise "dotnet" is found on the PATH.
        /// UseShellExecute must be false for the stream redirection that both callers rely on.
        /// </summary>
        static ProcessStartInfo Dotnet(string dll)
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(dll);
            return start;
        }

        /// <summary>
        /// Binds port 0 on loopback, reads which port the OS assigned, and releases it. The player
        /// is then given an address that nothing answers on.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void TheMenuComesUpOnAFirstLaunch()
        {
            // Scripts a whole first launch in one run: login offer, tutorial and daily tasks are
            // each dumped and dismissed, then a match against the bot is started and left back to
            // the menu, and the same overlays are dumped again.
            var output = RunPlayer(new[]
            {
                "frames 30", "tree AccountScreen", "click PlayOffline", "frames 60", "tree TutorialOverlay", "click SkipTutorial",
                "frames 90", "tree DailyTasksPanel", "click Back", "tree Canvas",
                // Back on the menu in the same run: the login and the tasks don't open again.
                "click Card_mrpool", "frames 30", "click Card_mrpool", "click Play_Easy", "frames 120", "key Escape",
                "click MainMenuButton", "click Leave", "frames 120", "tree again", "tree Guide", "tree AccountScreen", "tree DailyTasksPanel",
            }, "-server", "127.0.0.1:" + FreePort());
            // No object is named "again", so its not-found line acts as a marker. Everything
            // printed before it belongs to the first visit to the menu, and everything after it to
            // the return.
            int again = output.IndexOf("no active object named again");
            // again > 0 also rules out -1, meaning the script never got that far. The whole output
            // is passed as the failure message.
            Assert.True(again > 0, output);
            string first = output.Substring(0, again), back = output.Substring(again);
            foreach (var shown in new[]
            {
                "Title  \"Log In\"", "Title  \"Welcome to ElteRel\"", "Title  \"Daily Tasks\"", "Gold  \"0 <size=16>",
                "Label  \"<color=#C9C2A8>Log in for ranked</color>\"", "Card_friends  [button]", "\"Play with Mr. Pool\"",
                "DailyButton  [button]", "BellButton  [button]", "FriendsButton  [button]", "ShopButton  [button]", "MoreButton  [button]",
            })
                Assert.Contains(shown, first);
            // After leaving the match, the guide shows the text of the Mr Pool card, and the login
            // offer and the daily tasks stay closed.
            Assert.Contains("A game against me, any time.", back);
            Assert.Contains("no active object named AccountScreen", back);
            Assert.Contains("no active object named DailyTasksPanel", back);
        }

        [Fact]
        public void CarouselCardsOpenTheirModes()
        {
            using var play = Menu();
            ToCard(play, 0);
            Assert.Contains("\"Choose a friend\"", play.Run("key Enter", "tree FriendPicker"));
            play.Run("click Back", "key Right", "frames 30");
            Assert.Contains("\"A game against me, any time.", Tree(play, "Guide"));
            Assert.Contains("\"Choose a difficulty\"", play.Run("key Enter", "tree DifficultyPanel"));
            play.Run("click Back", "key Right", "frames 30");
            Assert.Contains("\"Mr Pool's Table\"", play.Run("key Enter", "frames 5", "tree StoryScreen"));
            // From the story card at place 2, five Rights lead to place 7, whose Enter opens the
            // online panel. The two Lefts on the next line bring it back to place 5, Practice.
            play.Run("key Escape", "key Right", "key Right", "key Right", "key Right", "key Right", "frames 30");
            Assert.Contains("\"Play Online\"", play.Run("key Enter", "tree OnlinePanel"));
            play.Run("click Back", "key Left", "key Left", "frames 30");
            // Practice goes straight to a loading screen with no panel first, and the next frames
            // land in the scene "Main".
            Assert.Contains("\"Practice\"", play.Run("key Enter", "tree Context"));
            play.Run("frames 10");
            Assert.Equal("Main", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void MrPoolStartsAMatchAtTheChosenDifficulty()
        {
            using var play = Menu();
            ToCard(play, 1);
            Assert.Contains("\"Play Hard\"", play.Run("click Card_mrpool", "tree DifficultyPanel"));
            // The loading screen's context is dumped in the same console call as the click, before
            // any frame has run.
            var loading = play.Run("click Play_Hard", "tree Context");
            Assert.Contains("Eight-Ball vs Mr. Pool  ·  Hard", loading);
            play.Run("frames 10");
            Assert.Equal("Main", SceneManager.GetActiveScene().name);
            Assert.Equal(Difficulty.Hard, GameSession.SelectedDifficulty);
        }

        [Fact]
        public void TheLoadingScreenCoversTheWayToAMatchAndBackToTheMenu()
        {
            using var play = Menu();
            ToCard(play, 5);
            Assert.Contains("\"Practice\"", play.Run("key Enter", "tree Context"));
            // The loading screen shows as soon as Enter is pressed, and it has gone once the scene
            // "Main" has loaded 120 frames later.
            Assert.True(LoadingScreen.Instance.IsShowing);
            play.Run("frames 120");
            Assert.Equal("Main", SceneManager.GetActiveScene().name);
            Assert.False(LoadingScreen.Instance.IsShowing);

            play.Run("key Escape", "click MainMenuButton", "click Leave");
            Assert.Contains("\"Main menu\"", Tree(play, "Context"));
            Assert.True(LoadingScreen.Instance.IsShowing);
            play.Run("frames 60");
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.False(LoadingScreen.Instance.IsShowing);
            // The menu comes back on the card last played.
            Assert.Contains("Try any shot you like", Tree(play, "Guide"));

            // A scene change announced with no load after it still fades within the 8 s cap.
            LoadingScreen.Instance.Show("Main", "Practice");
            // After 470 frames the screen is still up, and 40 frames later (510 in all) it has
            // gone, which brackets the point where it gives up waiting.
            play.Run("frames 470");
            Assert.True(LoadingScreen.Instance.IsShowing);
            play.Run("frames 40");
            Assert.False(LoadingScreen.Instance.IsShowing);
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
        public void ShopSellsForGoldAndTheEquippedCuePlaysTheNextMatch()
        {
            using var play = Menu();
            play.Run("click ShopButton", "click Item_cue.spin", "click Action");
            // With 0 gold, the 1,500-Gold Spin Cue cannot be bought, and the notice gives the
            // whole price as the amount missing.
            Assert.Contains("Not enough Gold: you need 1,500 more.", Tree(play, "Notice"));
            Assert.Contains("\"Ability Shield\"", play.Run("click Tab_Items", "tree Detail"));

            Wallet.GrantGold(2000, "test");
            // 2000 granted minus 1,500 spent leaves the 500 that the currency bar and the saved
            // file show. The second click on Action, on the now-owned item, equips it.
            play.Run("click Tab_Cues", "click Item_cue.spin", "click Action");
            Assert.Contains("Bought Spin Cue for 1,500 Gold.", Tree(play, "Notice"));
            play.Run("click Action");
            Assert.Contains("Spin Cue equipped.", Tree(play, "Notice"));
            Assert.Contains("\"500 <size=16>", play.Run("click Back", "tree CurrencyBar"));
            var saved = File.ReadAllText(Path.Combine(play.DataDir, "elterel-player.json"));
            Assert.Contains("\"equippedCue\": \"cue.spin\"", saved);
            Assert.Contains("\"gold\": 500", saved);

            ToCard(play, 1);
            play.Run("click Card_mrpool", "click Play_Normal", "frames 120");
            // The next match against Mr Pool shows the ability of the cue just equipped on its
            // ability bar.
            Assert.Contains("Name  \"Spin Control\"", Tree(play, "AbilityBar"));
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
            // Task3's absence bounds how many rows the panel shows, and the count of three is
            // checked on the saved data.
            Assert.DoesNotContain("Task3", panel);
            Assert.Contains("0 of 3 collected today", panel);
            Assert.Equal(3, PlayerDataService.Data.dailyTasks.Count);
        }

        [Fact]
        public void AMatchWonAgainstTheBotCountsOnTheDeviceBoardAndInTheDailyTasks()
        {
            using var play = Menu();
            // A player whose card of the day, as the game draws it, holds a task one win on Normal finishes.
            int seed = 1;
            while (!DailyTasks.Draw(DailyTasks.Today, seed).Exists(t => t.Kind == DailyTaskKind.WinNormalOrHard)) seed++;
            PlayerDataService.Mutate(d => { d.dailySeed = seed; d.dailyDay = ""; return true; });
            var before = play.Run("frames 1", "click DailyButton", "tree DailyTasksPanel");
            Assert.Contains("\"Beat Mr Pool on Normal or Hard\"", before);
            Assert.Contains("0 of 3 collected today", before);

            play.Run("click Back");
            ToCard(play, 1);
            // A player's run (the tasks don't count in unattended ones), with the bot's shots seeded.
            GameSession.AutomatedRun = false;
            UnityEngine.Random.InitState(5);
            play.Run("click Card_mrpool", "click Play_Normal", "frames 60");
            var game = Table.Game;
            Table.UntilHumanTurn(play, game);
            Table.WinFromHere(play, game);
            Assert.Contains("You win!", Tree(play, "MatchResult"));
            play.Run("click Main Menu", "frames 60");
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);

            var after = play.Run("click DailyButton", "tree DailyTasksPanel");
            // \s* allows the line break and indentation between the task's caption and its "1 / 1"
            // count in the tree dump.
            Assert.True(System.Text.RegularExpressions.Regex.IsMatch(after, "Beat Mr Pool on Normal or Hard\"\\s*Count  \"1 / 1\""), after);
            long gems = PlayerDataService.Data.premium;
            // Each finished task pays one Gem and the player starts with none, so the Gem balance
            // equals the number of tasks done.
            Assert.True(gems >= 1 && gems == DailyTasks.DoneCount);
            Assert.Contains(gems + " of 3 collected today", after);
            Assert.Contains("\"" + gems + " <size=16><color=#B9A3E0>Gems", play.Run("click Back", "tree CurrencyBar"));
            Assert.Contains("\"Daily task done: +1 Gem\"", play.Run("click BellButton", "tree NotificationsPanel"));

            var board = play.Run("click Back", "click MoreButton", "click LeaderboardButton", "click ThisDevice", "tree Leaderboard");
            // The device board's first row is the player, with a 1 in each of the two columns that
            // follow the name.
            Assert.Matches("Row 1[\\s\\S]*\"Player\"[\\s\\S]*\"1\"[\\s\\S]*\"1\"", board);
            Assert.Contains("Won per level: Normal 1/1", board);
        }

        [Fact]
        public void TheBellListsReadsAndClearsNotifications()
        {
            using var play = Menu();
            GameNotifications.Post(NotificationKind.Reward, "+1 Gem", "A daily task is done.");
            // One frame is run after posting so the bell's unread badge can show the new count.
            Assert.Contains("Count  \"1\"", play.Run("frames 1", "tree BellButton"));
            var inbox = play.Run("click BellButton", "tree NotificationsPanel");
            Assert.Contains("Title  \"+1 Gem\"", inbox);
            // Opening the panel marks the notification read, so the badge's Count line is gone.
            Assert.DoesNotContain("Count", Tree(play, "BellButton"));
            Assert.Contains("Nothing new.", play.Run("click Clear", "tree NotificationsPanel"));
            Assert.Empty(GameNotifications.All);
        }

        [Fact]
        public void SettingsChangeAndAreKeptAcrossARestart()
        {
            using var first = Menu();
            // Changes every setting once and closes the panel, which leaves them saved in the
            // first run's data directory.
            first.Run("click MoreButton", "click SettingsButton",
                "slide VolumeSlider 0.3", "slide MusicVolumeSlider 0.2", "click MuteMusicToggle", "click ButtonSoundsToggle",
                "slide AimSensitivitySlider 1.5", "type NameInput Alice", "click SmartShotToggle", "click NotificationsToggle",
                "click GameplayAnimationsToggle", "click EmoteAnimationsToggle", "click CloseButton");

            // The second run reads the same data directory, so the panel must show every changed
            // value. Both runs stay open until the test ends.
            using var again = Menu("--data", first.DataDir);
            var panel = again.Run("click MoreButton", "click SettingsButton", "tree SettingsPanel");
            foreach (var shown in new[]
            {
                "Effects: 30%   Music: muted", "VolumeSlider  [slider 0.3", "MusicVolumeSlider  [slider 0.2", "Music: MUTED",
                "Button Sounds: OFF", "AimSensitivityValue  \"1.5×\"", "[input \"Alice\"]", "Smart Shot: ON",
                "Notifications: OFF", "Animations: OFF", "Emote Animations: OFF",
            })
                Assert.Contains(shown, panel);

            // Defaults puts every setting back: effects at 80%, music at 50% and unmuted, the
            // toggles back to their starting states.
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
        public void TheProfileAsksForALoginWithoutAnAccount()
        {
            using var play = Menu();
            Assert.Contains("Log in to see ranked profiles and your own rank.", play.Run("click RankBadge", "frames 5", "tree Profile"));
            Assert.Contains("Title  \"Log In\"", play.Run("click LogIn", "tree AccountScreen"));
        }

        [Fact]
        public void AnInviteIsSharedByWhatsAppEmailOrCopy()
        {
            // These runs log in as a guest, which needs a server that answers. The wait lines give
            // its replies time to arrive.
            using var server = new Server();
            var output = RunPlayer(new[]
            {
                "frames 30", "click PlayAsGuest", "wait 1", "click SkipTutorial", "frames 90", "click Back", "click FriendsButton",
                "wait 0.5", "click Add", "click ShareElteRel", "click WhatsApp", "click ShareElteRel", "click Email",
                "click ShareElteRel", "click Copy Message", "tree Notice",
            }, "-server", server.Address);
            // Each share choice is printed as an "[open]" line with the invite text already
            // URL-encoded into it. The copy choice reports through the notice instead.
            Assert.Contains("[open] https://wa.me/?text=Hi%2C%0AI%27m%20playing%20ElteRel", output);
            Assert.Contains("[open] mailto:?subject=Join%20me%20on%20ElteRel%21&body=Hi%2C", output);
            Assert.Contains("Invite message copied. Paste it to a friend in any app.", output);
            Assert.DoesNotContain("is covered", output);
        }

        [Fact]
        public void TheProfileAndItsPicture()
        {
            using var server = new Server();
            var output = RunPlayer(new[]
            {
                "frames 30", "click PlayAsGuest", "wait 1", "click SkipTutorial", "frames 90", "click Back", "click RankBadge",
                "wait 0.5", "tree Profile", "click Back", "click FriendsButton", "wait 0.5", "click CopyCode", "click ChangePicture",
                // The second basic picture ("basic:cue") on a 1920x1080 screen.
                "pointer 567 643", "down", "up", "wait 0.5",
            }, "-server", server.Address);
            Assert.Matches("Name  \"Guest\\d+\"", output);
            Assert.Contains("Bronze I</color>   800 Elo", output);
            Assert.Contains("\"pfp\": \"basic:cue\"", output);
        }

        [Fact]
        public void QuitEndsTheRun()
        {
            using var play = Menu();
            play.Run("click MoreButton", "click QuitButton");
            // Quitting from the More overlay is seen as the engine's quit request being set, not
            // as the process ending.
            Assert.True(UnityStandIn.Engine.QuitRequested);
        }
    }
}
