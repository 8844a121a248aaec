using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ElteRel.Net;
using UnityEngine;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>
    /// Online and social jobs between two players on this machine. The game reads -server from
    /// Environment.GetCommandLineArgs, which a test host can't set, so each player is a player process
    /// (player.dll with its own --data folder and -netProfile, and -server 127.0.0.1:PORT) driven through its
    /// console on standard input and read on standard output, against the server stand-in that the test
    /// starts on a free loopback port (GameServer.dll --port 0).
    /// </summary>
    public sealed class OnlineJobsTests
    {
        [Fact]
        public void AccountSignUpLogInGuestLogOutAndAnOfflineGuestResumed()
        {
            using var server = new GameServer();
            string data;
            using (var p = Online.Start(server, "acct"))
            {
                data = p.DataDir;
                p.KeepData = true;
                p.Run("frames 30");
                // A wrong password and a name the game refuses come back with the game's own messages.
                p.Run("type Username alice", "type Password wrongpass");
                PlayerProcess.Until(() => Online.Text(p, "Message") == "Wrong username or password.", 10, p);
                p.Run("click SignUpTab", "type Username bastard99", "type Password secret1", "type Confirm secret1");
                Assert.Equal("That username isn't allowed. Choose another.", Online.Text(p, "Message"));
                Online.SignUp(p, "alice");
                Online.SkipTutorial(p);
                // Log out from the account page (Friends, then Account / Log Out), and back in.
                p.Run("click FriendsButton", "frames 10", "click CopyCode", "frames 5");
                Assert.Contains("Logged in as <b>alice</b>", p.Run("tree AccountScreen"));
                p.Run("click LogOut", "frames 5");
                Assert.Equal("Logged out.", Online.Text(p, "Message"));
                p.Run("type Username alice", "type Password secret1");
                PlayerProcess.Until(() => p.All.Split("Logged in as alice").Length == 3, 10, p);
                p.Quit();
            }
            // The log-in survives a restart in the player's data.
            using (var p = Online.Start(server, "acct", data))
            {
                PlayerProcess.Until(() => p.All.Contains("[ElteRel][Social] Ready as alice"), 10, p);
                Assert.Contains("no active object named AccountScreen", p.Run("tree AccountScreen"));
            }

            // Play as guest while the server can't be reached: an offline guest, resumed on the next start.
            var dead = new TcpListener(IPAddress.Loopback, 0);
            dead.Start();
            int deadPort = ((IPEndPoint)dead.LocalEndpoint).Port;
            dead.Stop();
            string guest;
            using (var p = new PlayerProcess(null, "-server", "127.0.0.1:" + deadPort, "-netProfile", "guest"))
            {
                data = p.DataDir;
                p.KeepData = true;
                p.Run("frames 30", "click PlayAsGuest");
                PlayerProcess.Until(() => Online.Text(p, "Message").Contains("(offline guest)"), 10, p);
                guest = Regex.Match(Online.Text(p, "Message"), "You're (Guest[0-9]+)").Groups[1].Value;
                Assert.NotEqual("", guest);
                p.Quit();
            }
            using (var p = Online.Start(server, "guest", data))
            {
                PlayerProcess.Until(() => p.All.Contains("[ElteRel][Account] Logged in as " + guest + " (guest)"), 10, p);
                PlayerProcess.Until(() => p.All.Contains("[ElteRel][Social] Ready as " + guest), 10, p);
            }
        }

        [Fact]
        public void PrivateMatchWithACodeShotsDecisionEmotesRematchAndLeaving()
        {
            using var server = new GameServer();
            using var host = Online.Start(server, "host");
            using var guest = Online.Start(server, "guest");
            foreach (var p in new[] { host, guest }) { Online.Offline(p); Online.OpenOnline(p); }
            host.Run("click HostOnline");
            PlayerProcess.Until(() => Online.Text(host, "Code").Length == 6, 10, host);
            string code = Online.Text(host, "Code");

            guest.Run("type CodeInput ZZZZZZ", "click JoinWithCode");
            PlayerProcess.Until(() => Online.Text(guest, "Status").StartsWith("No game found for that code."), 10, guest);
            guest.Run("type CodeInput " + code.ToLowerInvariant(), "click JoinWithCode");
            var both = new[] { host, guest };
            PlayerProcess.Until(() => Online.Text(host, "Headline").Length > 0 && Online.Text(guest, "Headline").Length > 0, 20, both);
            Assert.Contains("[ElteRel][Net] Joined match", guest.All);

            // Emotes both ways.
            guest.Run("click EmoteButton", "frames 5", "click ThumbsUp");
            host.Run("click EmoteButton", "frames 5", "click Laugh");
            PlayerProcess.Until(() => host.All.Contains("emote emote.ThumbsUp for player 2") && guest.All.Contains("emote emote.Laugh for player 1"), 10, both);

            // The breaker is drawn: the host breaks softly (an illegal break) and the guest's decision reaches the host;
            // else the guest's game is played out first and the host breaks the rematch.
            bool hostBreaks = Online.Text(host, "Headline") == "You break";
            if (!hostBreaks)
            {
                Online.PlayToTheEight(guest, host);
                guest.Run("click Continue Match ▶");
                PlayerProcess.Until(() => Online.Text(host, "Headline") == "You break", 15, both);
            }
            host.Run(Online.Table(host).Shoot(0.25f));
            PlayerProcess.Until(() => both.All(p => Online.Status(p).StartsWith("Illegal break")), 20, both);
            guest.Run("click Option_rerack-opponent");
            PlayerProcess.Until(() => both.All(p => Online.Status(p).EndsWith("breaks again.")), 10, both);
            Assert.Equal(Online.Table(host).Text, Online.Table(guest).Text);
            if (hostBreaks)
            {
                // The re-racked game is played out: the guest's shots reach the host, and the guest asks for the rematch.
                Online.PlayToTheEight(host, guest);
                guest.Run("click Continue Match ▶");
                PlayerProcess.Until(() => Online.Text(guest, "Headline") == "You break", 15, both);
            }

            // Leaving ends it for both.
            guest.Run("click MenuButton", "frames 5", "click MainMenuButton", "click Leave");
            PlayerProcess.Until(() => host.Run("tree OnlineEndedCanvas").Contains("left the match."), 10, both);
            Assert.Contains("Online match ended", host.Run("tree OnlineEndedCanvas"));
        }

        [Fact]
        public void QuickMatchSeatsTwoGuestsInOneMatch()
        {
            using var server = new GameServer();
            using var a = Online.Start(server, "qa");
            using var b = Online.Start(server, "qb");
            foreach (var p in new[] { a, b })
            {
                p.Run("frames 30", "click PlayAsGuest");
                PlayerProcess.Until(() => p.All.Contains("[ElteRel][Social] Ready as Guest"), 10, p);
                Online.SkipTutorial(p);
                Online.OpenOnline(p);
                p.Run("click QuickMatch", "frames 5");
            }
            PlayerProcess.Until(() => a.All.Contains(" joined match ") && b.All.Contains("Joined match "), 20, a, b);
            string match = Regex.Match(b.All, "Joined match ([0-9a-f]+)").Groups[1].Value;
            Assert.Contains("joined match " + match, a.All);
        }

        [Fact]
        public void LanHostAndJoinWithoutAServerAThirdTurnedAwayAndTheNotLinkedMessageWithServerNone()
        {
            using var host = new PlayerProcess(null, "-server", "none", "-lanHost", "-netProfile", "lanA");
            using var guest = new PlayerProcess(null, "-server", "none", "-lanJoin", "127.0.0.1", "-netProfile", "lanB");
            PlayerProcess.Until(() => host.All.Contains(" joined match ") && guest.All.Contains("Joined match "), 20, host, guest);
            Assert.Contains("[ElteRel][Net] Hosting via LAN UDP port 7788", host.All);
            Assert.Contains("[ElteRel][Net] Joining LAN game at 127.0.0.1:7788", guest.All);
            // A third player is turned away by the host's connection approval, with its reason.
            using (var third = new PlayerProcess(null, "-server", "none", "-lanJoin", "127.0.0.1", "-netProfile", "lanC"))
                PlayerProcess.Until(() => third.All.Contains("[warning] [ElteRel][Net] This game already has two players."), 20, host, guest, third);

            // The Unity Relay route this build isn't linked to.
            guest.Run("click MenuButton", "frames 5", "click MainMenuButton", "click Leave", "frames 30");
            Online.SkipTutorial(guest);
            Online.OpenOnline(guest);
            guest.Run("click HostOnline", "frames 10");
            Assert.Equal(NetSession.NotLinkedMessage, Online.Text(guest, "Status"));
        }

        [Fact]
        public void RankedPlayersArePairedAndEachSeesTheResultTheBadgeAndTheEloBoard()
        {
            using var server = new GameServer("--min-rated-seconds", "0");
            using var a = Online.Start(server, "ra");
            using var b = Online.Start(server, "rb");
            Online.SignUp(a, "anna");
            Online.SignUp(b, "bert");
            foreach (var p in new[] { a, b }) { Online.SkipTutorial(p); Online.OpenOnline(p); p.Run("click Ranked", "frames 5"); }
            PlayerProcess.Until(() => a.All.Contains(" joined match ") || b.All.Contains(" joined match "), 20, a, b);
            var host = a.All.Contains(" joined match ") ? a : b;
            var guest = host == a ? b : a;
            PlayerProcess.Until(() => Online.Text(guest, "Headline").Length > 0 && Online.Text(host, "Headline").Length > 0, 15, a, b);
            // They play: the breaker breaks.
            var breaker = Online.Text(host, "Headline") == "You break" ? host : guest;
            string before = Online.Status(breaker);
            breaker.Run(Online.Table(breaker).Shoot(1f));
            PlayerProcess.Until(() => Online.Status(a) != before && Online.Status(a) == Online.Status(b), 20, a, b);

            // The guest walks out: the host keeps the match ended, reports its win and both see the result.
            guest.Run("click MenuButton", "frames 5", "click MainMenuButton", "click Leave");
            PlayerProcess.Until(() => Online.Text(host, "Headline", "RankedResult").Contains("VICTORY")
                                      && Online.Text(guest, "Headline", "RankedResult").Contains("DEFEAT"), 20, a, b);
            // The rating counts up to its new value.
            PlayerProcess.Until(() => Online.Text(host, "Elo", "RankedResult").StartsWith("816 ")
                                      && Online.Text(guest, "Elo", "RankedResult").StartsWith("784 "), 10, a, b);
            Assert.Contains("+16 Elo", Online.Text(host, "Elo", "RankedResult"));
            Assert.Contains("-16 Elo", Online.Text(guest, "Elo", "RankedResult"));

            // The badge and the Elo board follow.
            host.Run("click Continue ▶", "click MainMenu", "frames 30");
            Assert.EndsWith("816", Online.Text(host, "Label", "RankBadge"));
            host.Run("click MoreButton", "frames 5", "click LeaderboardButton");
            Online.AwaitBoard(host);
            host.Run("click Tab_Elo");
            Online.AwaitBoard(host);
            Assert.Equal("784 Elo", Online.Text(host, "Elo", "Row 2"));
            Assert.Equal("816 Elo", Online.Text(host, "Elo", "Row 1"));
        }

        [Fact]
        public void RatedGameIsRecordedAndShowsOnTheBoardsInTheProfileAndWithThePicture()
        {
            using var server = new GameServer("--min-rated-seconds", "0");
            using var a = Online.Start(server, "ga");
            using var b = Online.Start(server, "gb");
            Online.SignUp(a, "anna");
            Online.SignUp(b, "bert");
            foreach (var p in new[] { a, b }) { Online.SkipTutorial(p); Online.OpenOnline(p); }
            a.Run("click HostOnline");
            PlayerProcess.Until(() => Online.Text(a, "Code").Length == 6, 10, a);
            b.Run("type CodeInput " + Online.Text(a, "Code"), "click JoinWithCode");
            PlayerProcess.Until(() => Online.Text(a, "AimText").Length > 0 && Online.Text(b, "AimText").Length > 0, 20, a, b);

            // A game played to its end is rated: each sees the result with the Elo change.
            bool aBreaks = Online.Text(a, "Headline") == "You break";
            var winner = Online.PlayToTheEight(aBreaks ? a : b, aBreaks ? b : a);
            var loser = winner == a ? b : a;
            PlayerProcess.Until(() => Online.Text(winner, "Headline", "RankedResult").Contains("VICTORY")
                                      && Online.Text(loser, "Headline", "RankedResult").Contains("DEFEAT"), 20, a, b);
            Assert.Equal("R A T E D   G A M E", Online.Text(winner, "Eyebrow", "RankedResult"));
            PlayerProcess.Until(() => Online.Text(winner, "Elo", "RankedResult").StartsWith("816 ")
                                      && Online.Text(loser, "Elo", "RankedResult").StartsWith("784 "), 10, a, b);

            // The loser takes a picture; the winner reads the boards and the loser's profile from the server.
            string loserName = loser == a ? "anna" : "bert";
            loser.Run("click Continue ▶", "click MainMenu", "frames 30", "click FriendsButton", "frames 10", "click CopyCode", "frames 5", "click ChangePicture", "frames 5");
            // The Basic pack's first picture, where the picker lays it out at 1920x1080.
            loser.Run("pointer 432 643", "down", "up", "frames 5");
            PlayerProcess.Until(() => !loser.Run("tree Preview").Contains("Initials"), 10, loser);
            winner.Run("click Continue ▶", "click MainMenu", "frames 30", "click MoreButton", "frames 5", "click LeaderboardButton");
            Online.AwaitBoard(winner);
            Assert.Equal("1 win", Online.Text(winner, "Elo", "Row 1"));
            Assert.Equal(winner == a ? "anna" : "bert", Online.Text(winner, "Name", "Row 1"));
            Assert.Equal("", Online.Text(winner, "Elo", "Row 2"));
            winner.Run("click Tab_Ai");
            Assert.Equal("You: not on this board yet. Finish a game against the AI while logged in.", Online.AwaitBoard(winner));
            winner.Run("click Tab_Elo");
            Online.AwaitBoard(winner);
            Assert.Equal("784 Elo", Online.Text(winner, "Elo", "Row 2"));
            Assert.Equal(loserName, Online.Text(winner, "Name", "Row 2"));
            Assert.DoesNotContain("Initials", winner.Run("tree Row 2"));
            winner.Run("click Row 2");
            PlayerProcess.Until(() => winner.Run("tree Profile").Contains("RECENT RANKED GAMES"), 10, winner);
            var profile = winner.Run("tree Profile");
            Assert.Contains("\"vs  " + (winner == a ? "anna" : "bert") + "\"", profile);
            Assert.Contains("-16 Elo", profile);
        }

        [Fact]
        public void FriendsFindRequestAcceptPresenceChatInvitesBlockUnblockAndRemove()
        {
            using var server = new GameServer();
            using var a = Online.Start(server, "fa");
            using var b = Online.Start(server, "fb");
            Online.SignUp(a, "anna");
            Online.SignUp(b, "bert");
            var both = new[] { a, b };
            foreach (var p in both) { Online.SkipTutorial(p); p.Run("click FriendsButton", "frames 10"); }

            // Bert finds Anna by name and sends a request; Anna accepts it.
            b.Run("click Add", "type AddInput anna");
            PlayerProcess.Until(() => b.Run("tree List").Contains("AddFriend"), 10, b);
            b.Run("click AddFriend");
            PlayerProcess.Until(() => Online.Text(a, "Text", "Requests") == "Requests (1)", 10, both);
            a.Run("click Requests", "frames 5", "click Accept", "frames 5", "click Friends");
            b.Run("click Friends");
            PlayerProcess.Until(() => a.Run("tree List").Contains("Friend bert") && b.Run("tree List").Contains("Friend anna"), 10, both);

            // Presence: Anna sees Bert go into a game and come back.
            b.Run("click Back", "key Right", "key Right", "key Right", "key Right", "key Right", "key Enter");
            PlayerProcess.Until(() => Online.Text(a, "Sub", "Friend bert") == "● In Match", 15, both);
            b.Run("click MenuButton", "frames 5", "click MainMenuButton", "frames 30", "click FriendsButton", "frames 10");
            PlayerProcess.Until(() => Online.Text(a, "Sub", "Friend bert") == "● Online", 15, both);

            // Chat both ways, delivered.
            a.Run("click Friend bert", "type ChatInput hello bert");
            b.Run("click Friend anna");
            PlayerProcess.Until(() => b.Run("tree Detail").Contains("\"hello bert\""), 10, both);
            b.Run("type ChatInput hi anna");
            PlayerProcess.Until(() => a.Run("tree Detail").Contains("\"hi anna\"") && a.Run("tree Detail").Contains("✓ delivered"), 10, both);
            Assert.Contains("[ElteRel][Social] Chat from anna: hello bert", b.All);

            // An invitation declined on the other side, then (after the game's 15 s between invitations) one accepted:
            // both land in one match.
            a.Run("click InviteToGame");
            PlayerProcess.Until(() => Online.Text(b, "Title", "Invitation") == "anna invites you to a game", 10, both);
            b.Run("click DeclineInvite");
            PlayerProcess.Until(() => a.Run("tree SocialOverlay").Contains("bert declined the invitation."), 10, both);
            a.Run("frames 960", "click InviteToGame");
            PlayerProcess.Until(() => Online.Text(b, "Title", "Invitation") == "anna invites you to a game", 10, both);
            b.Run("click JoinInvite");
            PlayerProcess.Until(() => a.All.Contains(" joined match ") && b.All.Contains("Joined match "), 20, both);
            b.Run("click MenuButton", "frames 5", "click MainMenuButton", "click Leave", "frames 30");
            b.Quit();
            b.KeepData = true;
            PlayerProcess.Until(() => a.Run("tree OnlineEndedCanvas").Contains("bert left the match."), 10, a);
            a.Run("click MainMenu", "frames 30", "click FriendsButton", "frames 10");

            // The chat is kept after a restart.
            using var b2 = Online.Start(server, "fb", b.DataDir);
            PlayerProcess.Until(() => b2.All.Contains("[ElteRel][Social] Ready as bert"), 10, b2, a);
            b2.Run("click FriendsButton", "frames 10", "click Friend anna", "frames 5");
            var kept = b2.Run("tree Detail");
            Assert.Contains("\"hello bert\"", kept);
            Assert.Contains("\"hi anna\"", kept);

            // Anna blocks Bert (he loses her), unblocks him, becomes his friend again and removes him.
            a.Run("click Friend bert", "click Block", "click Block");
            PlayerProcess.Until(() => !b2.Run("tree List").Contains("Friend anna"), 10, a, b2);
            a.Run("click Blocked", "frames 5");
            Assert.Contains("blocked: can't send you requests, invitations or messages", a.Run("tree List"));
            a.Run("click Unblock");
            PlayerProcess.Until(() => Online.Text(a, "Notice") == "Unblocked. Send a new friend request to be friends again.", 10, a);
            b2.Run("click Add", "type AddInput anna");
            PlayerProcess.Until(() => b2.Run("tree List").Contains("AddFriend"), 10, b2);
            b2.Run("click AddFriend", "click Friends");
            PlayerProcess.Until(() => Online.Text(a, "Text", "Requests") == "Requests (1)", 10, a, b2);
            a.Run("click Requests", "frames 5", "click Accept", "frames 5", "click Friends");
            PlayerProcess.Until(() => b2.Run("tree List").Contains("Friend anna"), 10, a, b2);
            a.Run("click Friend bert", "click RemoveFriend", "click RemoveFriend");
            PlayerProcess.Until(() => Online.Text(a, "Notice") == "Friend removed.", 10, a);
            PlayerProcess.Until(() => !b2.Run("tree List").Contains("Friend anna"), 10, a, b2);
        }

        // ------------------------------------------------------------------ error paths

        [Fact]
        public async Task RelayRefusesAWrongCodeAndAFullRoomAndClosesTheGuestsRoomWhenTheHostLeaves()
        {
            using var server = new GameServer();
            var relay = new IPEndPoint(IPAddress.Loopback, server.Port);
            using var host = new ServerTunnel(relay);
            using var guest = new ServerTunnel(relay);
            using var third = new ServerTunnel(relay);

            var wrong = await Assert.ThrowsAsync<ServerTunnel.RefusedException>(() => third.JoinAsync("ZZZZZZ").WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(ServerTunnel.ReasonNoRoom, wrong.Reason);
            Assert.StartsWith("No game found for that code.", wrong.Message);

            ServerTunnel.Seat hosted = await host.HostAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(hosted.Host);
            Assert.Matches("^[A-Z0-9]{6}$", hosted.Code);
            ServerTunnel.Seat joined = await guest.JoinAsync(hosted.Code.ToLowerInvariant()).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(joined.Host);
            Assert.Equal(hosted.Code, joined.Code);

            var full = await Assert.ThrowsAsync<ServerTunnel.RefusedException>(() => third.JoinAsync(hosted.Code).WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(ServerTunnel.ReasonFull, full.Reason);

            host.Dispose();
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!guest.ClosedByServer && DateTime.UtcNow < until) await Task.Delay(50);
            Assert.True(guest.ClosedByServer);
            var gone = await Assert.ThrowsAsync<ServerTunnel.RefusedException>(() => third.JoinAsync(hosted.Code).WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(ServerTunnel.ReasonNoRoom, gone.Reason);
        }

        [Fact]
        public void ADeadCredentialLogsThePlayerOutAndFriendsAskForALogIn()
        {
            using var first = new GameServer();
            int port = first.Port;
            using var p = Online.Start(first, "dead");
            Online.SignUp(p, "anna");
            Online.SkipTutorial(p);
            p.Run("click FriendsButton", "frames 10");
            Assert.Equal("Connected.", Online.Text(p, "Status", "FriendsScreen"));
            // The server restarts on the same port and no longer knows the log-in.
            first.Dispose();
            using var second = new GameServer(port);
            PlayerProcess.Until(() => p.All.Contains("[ElteRel][Account] The server no longer accepts this log-in."), 15, p);
            PlayerProcess.Until(() => Online.Text(p, "Status", "FriendsScreen") == "Log in or sign up to add friends and see who's online.", 5, p);
            Assert.Equal("Log In / Sign Up", Online.Text(p, "Text", "Retry"));
        }
    }

    /// <summary>The server stand-in as a process on a free loopback port (the port its first line names).</summary>
    sealed class GameServer : IDisposable
    {
        readonly Process process;
        public readonly int Port;

        public GameServer(params string[] args) : this(0, args) { }

        public GameServer(int port, params string[] args)
        {
            // Built beside the tests' own build, in stubs/GameServer/bin/CONFIGURATION/FRAMEWORK.
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Program.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            var build = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(root, "stubs", "GameServer", "bin", build.Parent.Name, build.Name, "GameServer.dll"));
            start.ArgumentList.Add("--port");
            start.ArgumentList.Add(port.ToString());
            foreach (string a in args) start.ArgumentList.Add(a);
            process = Process.Start(start);
            string first = process.StandardOutput.ReadLine() ?? "";
            var m = Regex.Match(first, @"listening on 127\.0\.0\.1:(\d+)");
            if (!m.Success) throw new Xunit.Sdk.XunitException("The server didn't start: " + first + process.StandardError.ReadToEnd());
            Port = int.Parse(m.Groups[1].Value);
            process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
        }

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    /// <summary>
    /// One player process: `dotnet player.dll --data DIR [args]`, its console on standard input, what it
    /// prints collected. Run sends lines and returns what they printed, once the console has reached a
    /// marker line sent after them.
    /// </summary>
    sealed class PlayerProcess : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        readonly object gate = new object();
        int seen, marks;
        public readonly string DataDir;
        /// <summary>Keeps the data folder when disposed, for a later process of the same player.</summary>
        public bool KeepData;

        public PlayerProcess(string dataDir, params string[] args)
        {
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "elterel-tests", Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "player.dll"));
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(DataDir);
            foreach (string a in args) start.ArgumentList.Add(a);
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (gate) output.Append(e.Data).Append('\n'); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (gate) output.Append("[stderr] ").Append(e.Data).Append('\n'); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>Everything printed so far.</summary>
        public string All { get { lock (gate) return output.ToString(); } }

        public void Send(params string[] lines)
        {
            foreach (string line in lines) process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>Sends the lines and waits until the console has run them; returns what was printed since the last Run.</summary>
        public string Run(params string[] lines)
        {
            string mark = "no active object named sync" + (++marks);
            Send(lines);
            Send("tree sync" + marks);
            var clock = Stopwatch.StartNew();
            while (true)
            {
                lock (gate)
                {
                    string all = output.ToString();
                    int at = all.IndexOf(mark, seen, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        string said = all.Substring(seen, at - seen);
                        seen = at + mark.Length;
                        return said;
                    }
                }
                if (process.HasExited || clock.Elapsed > TimeSpan.FromSeconds(90))
                    throw new Xunit.Sdk.XunitException("The player stopped answering. It printed:\n" + All);
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>Quits as the console's quit does, and waits for the process to end.</summary>
        public void Quit()
        {
            Send("quit");
            if (!process.WaitForExit(10000)) throw new Xunit.Sdk.XunitException("The player didn't quit. It printed:\n" + All);
        }

        /// <summary>Runs frames on every player, a quarter second at a time, until the condition holds.</summary>
        public static void Until(Func<bool> done, double seconds, params PlayerProcess[] players)
            => Until(done, seconds, "wait 0.25", players);

        /// <summary>Runs the step (a quarter second of frames, paced in real time or not) on every player until the
        /// condition holds.</summary>
        public static void Until(Func<bool> done, double seconds, string step, params PlayerProcess[] players)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    throw new Xunit.Sdk.XunitException("Waited in vain. The players printed last:\n"
                        + string.Join("\n----\n", players.Select(p => p.All.Length > 3000 ? p.All.Substring(p.All.Length - 3000) : p.All)));
                foreach (var p in players) p.Send(step);
                foreach (var p in players) p.Run();
            }
        }

        public void Dispose()
        {
            try
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(5000)) process.Kill();
            }
            catch (InvalidOperationException) { }
            process.Dispose();
            if (!KeepData) try { Directory.Delete(DataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>What the tests do as a player does it: the menus, and shots on the table read from the tree.</summary>
    static class Online
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A player process on this server, with its own data folder and -netProfile.</summary>
        public static PlayerProcess Start(GameServer server, string profile, string dataDir = null)
            => new PlayerProcess(dataDir, "-server", "127.0.0.1:" + server.Port, "-netProfile", profile);

        /// <summary>The text of the first active object of that name (in the tree under another), or "".</summary>
        public static string Text(PlayerProcess p, string name, string under = null)
        {
            string prefix = name + "  \"";
            foreach (var line in p.Run("tree " + (under ?? name)).Split('\n'))
            {
                var t = line.Trim();
                if (t.StartsWith(prefix)) return t.Substring(prefix.Length, t.LastIndexOf('"') - prefix.Length);
            }
            return "";
        }

        /// <summary>Skips the tutorial the menu starts by itself for a new player, and closes the daily tasks that follow.</summary>
        public static void SkipTutorial(PlayerProcess p)
        {
            for (int i = 0; i < 20; i++)
                if (!p.Run("frames 10", "tree SkipTutorial").StartsWith("no active object")) { p.Run("click SkipTutorial"); break; }
            for (int i = 0; i < 10; i++)
                if (!p.Run("frames 10", "tree DailyTasksPanel").StartsWith("no active object")) { p.Run("click Back", "frames 5"); return; }
        }

        /// <summary>Closes the account offer without an account.</summary>
        public static void Offline(PlayerProcess p)
        {
            p.Run("frames 30", "click PlayOffline");
            SkipTutorial(p);
        }

        public static void SignUp(PlayerProcess p, string name)
        {
            p.Run("frames 30", "click SignUpTab", "type Username " + name, "type Password secret1", "type Confirm secret1");
            PlayerProcess.Until(() => p.All.Contains("[ElteRel][Account] Logged in as " + name), 10, p);
        }

        /// <summary>The carousel's last card, Play with Code, opens Play Online.</summary>
        public static void OpenOnline(PlayerProcess p)
        {
            p.Run(Enumerable.Repeat("key Right", 7).Append("key Enter").Append("frames 5").ToArray());
            Assert.Equal("Play Online", Text(p, "Title", "OnlinePanel"));
        }

        public static string Status(PlayerProcess p) => Text(p, "StatusText");

        /// <summary>Waits for the global leaderboard to load; returns its "You:" line.</summary>
        public static string AwaitBoard(PlayerProcess p)
        {
            PlayerProcess.Until(() => Text(p, "Status", "RankedLeaderboard") != "Loading the leaderboard…", 10, p);
            return Text(p, "Text", "You");
        }

        /// <summary>Plays until the 8 goes down (8-ball's quickest end): the breaker breaks, then whoever is to shoot
        /// shoots at the 8, or with ball in hand anywhere lays the cue ball behind it and pots it. Returns the winner.</summary>
        public static PlayerProcess PlayToTheEight(PlayerProcess breaker, PlayerProcess other)
        {
            var both = new[] { breaker, other };
            string before = Status(breaker);
            breaker.Run(Table(breaker).Shoot(1f));
            for (int shot = 0; shot < 14; shot++)
            {
                PlayerProcess.Until(() => Status(breaker) != before && Status(other) == Status(breaker)
                                          && (both.Any(p => Text(p, "AimText").StartsWith("Aim ")) || Status(breaker).Contains(" wins!")), 20, "frames 15", both);
                before = Status(breaker);
                // The shot came to rest the same on both sides.
                Assert.Equal(Table(breaker).Text, Table(other).Text);
                if (before.Contains(" wins!"))
                {
                    return Text(breaker, "Winner", "MatchResult") == "You win!" ? breaker : other;
                }
                var shooter = Text(breaker, "AimText").StartsWith("Aim ") ? breaker : other;
                var table = Table(shooter);
                if (!before.Contains("ball in hand anywhere")) { shooter.Run(table.AtEight(0.5f)); continue; }
                // Ball in hand anywhere: the first spot behind the 8 where the cue ball stays, then the 8 from there.
                bool taken = false;
                foreach (var spot in table.SpotsBehindTheEight())
                {
                    shooter.Run(table.Carry(spot));
                    var now = Table(shooter);
                    if ((now.At["CueBall"] - spot).magnitude > 0.01f) { table = now; continue; }
                    shooter.Run(now.Shoot(0.45f, spot, now.At["Ball_8"] - spot));
                    taken = true;
                    break;
                }
                if (!taken) throw new Xunit.Sdk.XunitException("No spot behind the 8 took the cue ball (" + Text(shooter, "AimText") + "):\n" + Table(shooter).Text);
            }
            throw new Xunit.Sdk.XunitException("The game didn't end: " + before);
        }

        /// <summary>The table once the camera has come to rest (it moves in as a game starts).</summary>
        public static TableView Table(PlayerProcess p)
        {
            var view = new TableView(p.Run("tree PoolGame"));
            for (int i = 0; i < 60; i++)
            {
                var again = new TableView(p.Run("frames 5", "tree PoolGame"));
                if (again.Pixels == view.Pixels) return again;
                view = again;
            }
            throw new Xunit.Sdk.XunitException("The camera never came to rest.");
        }

        /// <summary>The balls and pockets as the tree shows them (table metres and screen pixels), and the lines
        /// that shoot: a press just off the cue ball, dragged back along the aim.</summary>
        public sealed class TableView
        {
            const float Radius = 0.0441f, Grab = 0.105f, MaxPull = 0.35f, PowerCurve = 1.6f;
            public readonly Dictionary<string, Vector2> At = new Dictionary<string, Vector2>();
            public readonly string Text;
            /// <summary>Where the pockets are on the screen.</summary>
            public readonly string Pixels;
            readonly Vector2 origin, originPixels, scale;

            public TableView(string tree)
            {
                var text = new StringBuilder();
                var pixels = new Dictionary<string, Vector2>();
                foreach (Match m in Regex.Matches(tree, @"^\s*(CueBall|Ball_\d+|Pocket_\d)  @ \(([-\d.]+), ([-\d.]+), [-\d.]+\)  screen \((-?\d+), (-?\d+)\)", RegexOptions.Multiline))
                {
                    At[m.Groups[1].Value] = new Vector2(float.Parse(m.Groups[2].Value, Inv), float.Parse(m.Groups[3].Value, Inv));
                    pixels[m.Groups[1].Value] = new Vector2(float.Parse(m.Groups[4].Value, Inv), float.Parse(m.Groups[5].Value, Inv));
                    if (!m.Groups[1].Value.StartsWith("Pocket")) text.Append(m.Value.Trim()).Append('\n');
                }
                Text = text.ToString();
                Pixels = string.Join(" ", pixels.Where(p => p.Key.StartsWith("Pocket")).Select(p => p.Value.ToString()));
                origin = At["Pocket_0"];
                originPixels = pixels["Pocket_0"];
                var span = At["Pocket_5"] - origin;
                var spanPixels = pixels["Pocket_5"] - originPixels;
                scale = new Vector2(spanPixels.x / span.x, spanPixels.y / span.y);
            }

            string Point(Vector2 table)
            {
                var s = originPixels + Vector2.Scale(table - origin, scale);
                return string.Format(Inv, "pointer {0} {1}", (int)s.x, (int)s.y);
            }

            /// <summary>A shot from where the cue ball lies (or lies after a placement) along a direction.</summary>
            public string[] Shoot(float power, Vector2? from = null, Vector2? direction = null)
            {
                var cue = from ?? At["CueBall"];
                var aim = (direction ?? Vector2.right).normalized;
                float pull = MaxPull * Mathf.Pow(power, 1f / PowerCurve);
                var press = cue - aim * Grab;
                var back = cue - aim * (Grab + pull);
                return new[] { Point(press), "down", Point((press + back) * 0.5f), Point(back), Point(back), Point(back), "up" };
            }

            public string[] AtEight(float power) => Shoot(power, null, At["Ball_8"] - At["CueBall"]);

            /// <summary>Spots behind the 8 on its line to a pocket, clear of the other balls and the cushions, the
            /// clearest way first; then spots around the 8, for a shot at it that at least moves the game on.</summary>
            public IEnumerable<Vector2> SpotsBehindTheEight()
            {
                var eight = At["Ball_8"];
                bool Free(Vector2 c) => c.x > 2f * Radius && c.x < 2.54f - 2f * Radius && c.y > 2f * Radius && c.y < 1.27f - 2f * Radius
                                        && !At.Where(b => b.Key.StartsWith("Ball_")).Any(b => (b.Value - c).magnitude < 2.2f * Radius);
                var spots = new List<(float clear, Vector2 spot)>();
                for (int i = 0; i < 6; i++)
                    foreach (float back in new[] { 0.3f, 0.2f, 0.45f })
                    {
                        var pocket = At["Pocket_" + i];
                        var c = eight - (pocket - eight).normalized * back;
                        if (Free(c)) spots.Add((Mathf.Min(Clearance(eight, pocket), Clearance(c, eight)), c));
                    }
                var around = new List<(float clear, Vector2 spot)>();
                for (int a = 0; a < 360; a += 30)
                {
                    var c = eight + new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad)) * 0.3f;
                    if (Free(c)) around.Add((Clearance(c, eight), c));
                }
                return spots.OrderByDescending(s => s.clear).Concat(around.OrderByDescending(s => s.clear)).Select(s => s.spot);
            }

            /// <summary>Picks the cue ball up and carries it to a spot.</summary>
            public string[] Carry(Vector2 spot)
            {
                var lines = new List<string> { Point(At["CueBall"]), "down" };
                for (int k = 1; k <= 4; k++) lines.Add(Point(Vector2.Lerp(At["CueBall"], spot, k / 4f)));
                lines.AddRange(new[] { Point(spot), "up", "frames 2" });
                return lines.ToArray();
            }

            /// <summary>The least distance of another ball's centre from the path between two points.</summary>
            float Clearance(Vector2 a, Vector2 b)
            {
                var u = (b - a).normalized;
                float length = (b - a).magnitude, least = 9f;
                foreach (var ball in At)
                {
                    if (!ball.Key.StartsWith("Ball_") || ball.Key == "Ball_8") continue;
                    var d = ball.Value - a;
                    float along = Vector2.Dot(d, u);
                    if (along < -2f * Radius || along > length + 2f * Radius) continue;
                    least = Mathf.Min(least, Mathf.Abs(d.x * u.y - d.y * u.x));
                }
                return least;
            }
        }
    }
}
