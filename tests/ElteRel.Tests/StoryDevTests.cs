/*
 * Builds the player with ELTEREL_DEV, starts it with -devMode and drives the story developer panel
 * by writing console lines to its standard input and reading the answers from its standard output.
 * Player owns that process and a temporary data folder, Run sends one batch of lines and returns
 * what was printed for it, and Points turns tree output into screen coordinates for taps. The test
 * ends on a won test level whose dev save still lists no cleared story levels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>
    /// The story developer panel: a player built with ELTEREL_DEV (into a folder of its own, so the normal build
    /// keeps none of it) and started with -devMode, as DevMode requires, driven through its console.
    /// </summary>
    public class StoryDevTests
    {
        /// <summary>The dev build of the player, with the define given for that build only, into the checkout's own
        /// obj/elterel-dev (so that two checkouts never build into one folder).</summary>
        static string DevPlayer()
        {
            // Climbs from the test binaries to the folder with Program.sln; the trailing slash is
            // trimmed since GetDirectoryName of a path ending in a separator returns that same
            // folder.
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Program.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            var artifacts = Path.Combine(root, "obj", "elterel-dev");
            var build = Dotnet("build", Path.Combine(root, "player", "player.csproj"), "--artifacts-path", artifacts,
                "-p:DefineConstants=ELTEREL_DEV");
            using (var process = Process.Start(build))
            {
                // Output is read to the end before waiting, so a full pipe can't stall the build,
                // and it serves as the assertion's message.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
            }
            return Path.Combine(artifacts, "bin", "player", "debug", "player.dll");
        }

        static ProcessStartInfo Dotnet(params string[] args)
        {
            // DOTNET_HOST_PATH, when set, names the dotnet host running the tests; otherwise
            // dotnet is found on the PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            foreach (var a in args) start.ArgumentList.Add(a);
            return start;
        }

        /// <summary>The player process, answered one batch of console lines at a time.</summary>
        sealed class Player : IDisposable
        {
            readonly Process process;
            /// <summary>
            /// A folder of its own per player, passed as --data and deleted by Dispose.
            /// </summary>
            public readonly string DataDir = Path.Combine(Path.GetTempPath(), "elterel-tests", Guid.NewGuid().ToString("N"));

            public Player(string dll, params string[] args)
            {
                var start = Dotnet(dll, "--data", DataDir);
                foreach (var a in args) start.ArgumentList.Add(a);
                process = Process.Start(start);
            }

            public string Run(params string[] lines)
            {
                foreach (var line in lines) process.StandardInput.WriteLine(line);
                // A query for a name no object has: its error line marks the end of this batch's
                // output, so reading stops there with no timeout.
                process.StandardInput.WriteLine("tree end-of-batch");
                var said = new StringBuilder();
                string read;
                while ((read = process.StandardOutput.ReadLine()) != null && read != "no active object named end-of-batch")
                    said.AppendLine(read);
                return said.ToString();
            }

            public string Save => File.ReadAllText(Path.Combine(DataDir, "elterel-player-dev.json"));

            public void Dispose()
            {
                // Closing input lets the player exit; after 20 seconds it is killed with its child
                // processes. A delete failing on a file still in use is ignored.
                process.StandardInput.Close();
                if (!process.WaitForExit(20000)) process.Kill(true);
                process.Dispose();
                try { Directory.Delete(DataDir, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Captures a tree line's first word, the object name, and its screen (x, y), negative
        /// values included.
        /// </summary>
        static readonly Regex ScreenPoint = new Regex(@"^\s*(\S+)\s+@ .*screen \((-?\d+), (-?\d+)\)", RegexOptions.Multiline);

        static Dictionary<string, (int x, int y)> Points(string tree)
        {
            // TryAdd below keeps the first line for a repeated name.
            var points = new Dictionary<string, (int, int)>();
            foreach (Match m in ScreenPoint.Matches(tree))
                points.TryAdd(m.Groups[1].Value, (int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)));
            return points;
        }

        /// <summary>
        /// The test run played out with Smart Shot: a double tap on the cue ball on each turn of the player, the 8
        /// called in the pocket nearest to it when the call is due. A lost game is played again.
        /// </summary>
        static string WinTestRun(Player player)
        {
            var pockets = Points(player.Run("tree Table"));
            for (int game = 0; game < 6; game++)
            {
                // Up to 600 rounds of 30 frames per game; a round shoots only when the aim prompt
                // shows, and the game stops at the winner line.
                for (int i = 0; i < 600; i++)
                {
                    var said = player.Run("frames 30", "tree MatchResult", "tree AimText", "tree Balls", "tree Toasts");
                    if (said.Contains("Winner  \"")) break;
                    if (!said.Contains("AimText  \"Aim ")) continue;
                    var balls = Points(said);
                    var cue = balls["CueBall"];
                    if (said.Contains("Call the 8 first") && balls.TryGetValue("Ball_8", out var eight))
                    {
                        // The pocket nearest the 8 by squared screen distance, which orders
                        // pockets as distance does; tapping it calls the 8 there.
                        var near = ("", (x: 0, y: 0));
                        double best = double.MaxValue;
                        foreach (var p in pockets)
                        {
                            if (!p.Key.StartsWith("Pocket_")) continue;
                            double d = Math.Pow(p.Value.x - eight.x, 2) + Math.Pow(p.Value.y - eight.y, 2);
                            if (d < best) { best = d; near = (p.Key, p.Value); }
                        }
                        player.Run($"pointer {near.Item2.x} {near.Item2.y}", "down", "up", "frames 20");
                    }
                    // The shot follows its second of preview; a press before then would call it off.
                    player.Run($"pointer {cue.x} {cue.y}", "down", "up", "frames 6", "down", "up", "frames 90");
                }
                var card = player.Run("tree MatchResult");
                // A lost game is replayed, six at most, then the test fails.
                if (card.Contains("You win!")) return card;
                player.Run("click Play Again ▶", "frames 5");
            }
            throw new Xunit.Sdk.XunitException("no win in six test games");
        }

        [Fact]
        public void DevPanelTestsALevelWithoutSavingRunsAShowdownAndShowsPosesLinesAndRewards()
        {
            using var player = new Player(DevPlayer(), "-devMode", "-server", "none");
            player.Run("frames 60", "click SkipTutorial", "frames 90", "click Back",
                "click MoreButton", "click SettingsButton", "click SmartShotToggle", "key Escape",
                "click Card_story", "frames 20", "click Card_story", "frames 5", "click IntroSkip");
            Assert.Contains("\"Test ▶ (no save)\"", player.Run("tree Level_6"));
            player.Run("click DevTools");
            Assert.Contains("DEVELOPER TOOLS · Mr Pool's Table", player.Run("tree DevPanel"));

            player.Run("click Rewards");
            var info = player.Run("tree Info");
            Assert.Contains("First-win rewards (preview only, nothing granted)", info);
            Assert.Contains("L6 The Master's Table: 1,500 Gold + 2 Gems + Mr. Pool Cue", info);

            player.Run("click pose4");
            Assert.Contains("Pose: Upset → Resources/Characters/MrPool/", player.Run("tree Info"));
            player.Run("click NextLine");
            var first = player.Run("tree Bubble");
            player.Run("click NextLine");
            Assert.Contains("Line 2/", player.Run("tree Info"));
            Assert.NotEqual(first, player.Run("tree Bubble"));

            player.Run("click duel3", "frames 10");
            Assert.Contains("MR POOL CALLS A SHOWDOWN", player.Run("tree DuelOverlay"));
            // The showdown can end either way or even, so any of its result texts is accepted.
            player.Run("click Ready", "frames 50", "key Space", "frames 80");
            Assert.Matches("WINS? THE SHOWDOWN|DEAD EVEN", player.Run("tree Result"));
            player.Run("frames 200");
            Assert.Matches("Showdown L3: (YOU won|Mr Pool won|tie)", player.Run("tree Info"));

            player.Run("click test1", "frames 10");
            Assert.Contains("MR POOL · LV 1 · TEST", player.Run("tree Caption"));
            var card = WinTestRun(player);
            Assert.True(card.Contains("DEV TEST</color> · Level 1 won. Nothing saved."), card);
            Assert.Contains("A real first win gives: 150 Gold", card);
            // The dev build saves to elterel-player-dev.json; an empty storyCleared shows the won
            // test level wasn't recorded.
            Assert.Contains("\"storyCleared\": []", player.Save);
        }
    }
}
