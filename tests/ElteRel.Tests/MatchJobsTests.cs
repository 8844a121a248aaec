using System;
using System.Globalization;
using System.Linq;
using ElteRel.Game;
using ElteRel.Input;
using ElteRel.Progression;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ElteRel.Tests
{
    /// <summary>
    /// A match as a player plays it: the program started on scene "Main", GameSession asked through the console's
    /// `session` command as the menu asks, and every shot, placement and click made with the console's pointer.
    /// </summary>
    public class MatchJobsTests
    {
        // ------------------------------------------------------------------ job 1: practice

        [Fact]
        public void PracticeTablePlaysFreeShotsUntilClearedAndRacksAgain()
        {
            using var p = new Play("Main");
            var g = Table.Start(p, "practice");
            Assert.Equal(GameMode.Practice, g.Mode);

            Table.Shoot(p, g, Vector2.right, 1f);
            Assert.Contains("pocketed", Table.Status(p));
            Assert.True(g.ShotCount == 1 && Enumerable.Range(1, 15).Count(g.IsBallActive) < 15);

            // A scratch is re-spotted; the last ball down clears the table.
            for (int b = 2; b <= 15; b++) g.RemoveBall(b);
            Table.Lay(g, (0, new Vector2(1.9f, 0.3f)), (1, new Vector2(1.0f, 0.9f)));
            Table.Shoot(p, g, Table.Toward(g, 0, Table.Pocket(g, 2)), 0.5f);
            Assert.Equal("Cue ball pocketed - re-spotted", Table.Status(p));
            Assert.True(g.IsBallActive(0));
            Table.Pot(p, g, 1, 5);
            Assert.Equal("Table cleared! Press Reset to re-rack", Table.Status(p));

            p.Run("click MENU", "click Restart Match", "frames 5");
            Assert.Equal(15, Enumerable.Range(1, 15).Count(g.IsBallActive));
            Assert.Equal(0, g.ShotCount);
        }

        // ------------------------------------------------------------------ job 2: against Mr Pool

        [Fact]
        public void BotMatchTakesSpinAimAndPowerFromThePlayerPlaysItsTurnsAndPaysTheWin()
        {
            using var p = new Play("Main");
            var g = Table.Start(p, "bot Normal");
            Assert.Equal(GameMode.VersusBot, g.Mode);
            var cue = Object.FindAnyObjectByType<CueController>();
            Table.UntilHumanTurn(p, g);

            // The spin pad, the aim by pointer with its guide, then the power bar pulled down: the shot goes.
            var face = Table.Centre("SpinControl", "Face");
            p.Run(Table.Drag(face, face + new Vector2(0f, -40f)));
            Assert.True(cue.Spin.Vertical < -0.3f);
            Assert.StartsWith("Draw", Table.Text(p, "Caption", "SpinControl"));
            // Pressed beside the cue ball and turned round it without pulling: the aim turns, nothing is shot.
            var ball = Table.Screen(g, g.CueBallPosition);
            float grab = Table.GrabPixels(g, cue);
            p.Run(Table.Drag(ball - new Vector2(grab, 0f), ball + grab * new Vector2(-Mathf.Cos(0.05f), Mathf.Sin(0.05f))));
            Assert.True(cue.AimDirection.x > 0.99f && cue.AimDirection.y < -0.03f);
            Assert.Contains("GhostBall", p.Run("tree TrajectoryView"));
            int shots = g.ShotCount;
            var meter = Table.Centre("PowerMeter");
            p.Run(Table.Drag(meter + new Vector2(0f, 150f), meter + new Vector2(0f, -60f)));
            Table.Settle(p, g);
            Assert.Equal(shots + 1, g.ShotCount);

            // Mr Pool plays until it is the player's turn again.
            if (g.CurrentPlayer == 0) Table.Shoot(p, g, Vector2.up, 0.15f);
            int before = g.ShotCount;
            Table.UntilHumanTurn(p, g);
            Assert.True(g.ShotCount > before);

            Table.WinFromHere(p, g);
            Assert.Equal(GameState.GameOver, g.State);
            var card = p.Run("tree MatchResult");
            Assert.Contains("You win!", card);
            var gold = PlayerDataService.Data.gold;
            Assert.InRange(gold, 100, 200);
            Assert.Contains("+" + gold + " Gold", card);
            Assert.Contains("All-time (saved, local leaderboard): 1 win in 1 match vs Mr Pool", card);
            Assert.Matches("\"gold\":\\s*" + gold + "\\b", System.IO.File.ReadAllText(System.IO.Path.Combine(p.DataDir, "elterel-player.json")));
        }

        // ------------------------------------------------------------------ job 3: two players on one device

        [Fact]
        public void TwoPlayersShareTheTableTheDecisionsAndTheScore()
        {
            using var p = new Play("Main");
            var g = Table.Start(p, "two");
            Assert.Equal(GameMode.TwoPlayer, g.Mode);
            Assert.Equal("Player 1 breaks", Table.Text(p, "Headline", "TurnBanner"));

            // A soft break is illegal: Player 2 is asked on this screen, and takes the table as it lies.
            Table.Shoot(p, g, Vector2.right, 0.1f);
            Assert.Equal("PLAYER 2: YOUR CALL", Table.Text(p, "Eyebrow", "DecisionPrompt"));
            p.Run("click Play the table as it lies", "frames 5");
            Assert.Equal(GameState.Aiming, g.State);
            Assert.Equal(1, g.CurrentPlayer);
            Assert.True(g.AcceptsHumanInput);

            Table.WinFromHere(p, g);
            Assert.Equal("Player 2 wins!", Table.Text(p, "Winner", "MatchResult"));
            Assert.Contains("this session: Player 1 0 – 1 Player 2", Table.Text(p, "Series", "MatchResult"));
            Assert.Equal(0, PlayerDataService.Data.gold);
        }

        // ------------------------------------------------------------------ job 5: Smart Shot and the shot clock

        [Fact]
        public void DoubleTapPlaysASmartShotOnEasyAndTheClockShootsOnHard()
        {
            using var p = new Play("Main");
            var g = Table.Start(p, "bot Easy");
            p.Run("click MENU", "click Settings", "click Smart Shot: OFF", "click Close", "click Resume");
            Assert.True(PlayerDataService.Data.doubleTapSmartShot);
            var ball = Table.Screen(g, g.CueBallPosition);
            p.Run(Table.At(ball), "down", "up", "down", "up", "frames 2");
            Assert.StartsWith("Smart Shot", Table.Text(p, "Text", "Toasts"));
            p.Run("frames 90");
            Table.Settle(p, g);
            Assert.Equal(1, g.ShotCount);

            g = Table.Start(p, "bot Hard");
            Assert.Equal("YOUR SHOT", Table.Text(p, "ClockCaption", "TurnTimer"));
            p.Run("frames 1830");
            Assert.Equal("Time's up: shot played for you.", Table.Text(p, "Text", "Toasts"));
            Table.Settle(p, g);
            Assert.Equal(1, g.ShotCount);
        }

        // ------------------------------------------------------------------ job 8: emotes

        [Fact]
        public void EmotesPlayAgainstTheBotButNotInPractice()
        {
            using var p = new Play("Main");
            Table.Start(p, "practice");
            Assert.Null(Table.Text(p, "Label", "EmoteMenu"));

            Table.Start(p, "bot Normal");
            p.Run("click EmoteButton", "click Laugh", "frames 2");
            Assert.Contains(p.Log, l => l.Contains("emote emote.Laugh for player 1"));
            Assert.Contains("Fx", p.Run("tree FxLayer"));
        }

        // ------------------------------------------------------------------ job 9: the pause menu

        [Fact]
        public void PauseMenuResumesOpensSettingsAndGuideRestartsAndLeavesWithConfirmation()
        {
            using var p = new Play("Main");
            var g = Table.Start(p, "bot Normal");
            Table.Shoot(p, g, Vector2.right, 1f);
            Table.UntilHumanTurn(p, g);
            p.Run("key Escape");
            Assert.True(g.Paused);
            Assert.Equal("PAUSED", Table.Text(p, "Title", "PauseOverlay"));
            p.Run("click Resume");
            Assert.False(g.Paused);

            p.Run("click MENU", "click Settings");
            Assert.Equal("Settings", Table.Text(p, "Title", "SettingsPanel"));
            Assert.True(g.Paused);
            p.Run("click Close", "click Guide");
            Assert.Equal("Eight-Ball Rules", Table.Text(p, "Text", "Tab_Rules"));
            p.Run("click ← Back");

            int rack = g.RackCount;
            p.Run("click Restart Match");
            Assert.Equal("Restart the match?", Table.Text(p, "Title", "Confirm"));
            p.Run("click Restart");
            Assert.Equal((rack + 1, 0), (g.RackCount, g.ShotCount));
            Assert.False(g.Paused);

            Table.Shoot(p, g, Vector2.right, 1f);
            p.Run("click MENU", "click Main Menu");
            Assert.Equal("Leave the match?", Table.Text(p, "Title", "Confirm"));
            p.Run("click Keep playing");
            Assert.Null(Table.Text(p, "Title", "Confirm"));
            p.Run("click Main Menu", "click Leave match", "frames 5");
            Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        // ------------------------------------------------------------------ job 10: the end

        [Fact]
        public void ResultCardOffersTheNextGameAndTheWayHome()
        {
            using var p = new Play("Main");
            var g = Table.Start(p, "bot Hard");
            Table.Shoot(p, g, Vector2.right, 1f);
            Table.UntilHumanTurn(p, g);
            // An early 8 loses: the card says so and a loss pays nothing.
            if (g.State != GameState.GameOver) Table.Pot(p, g, 8, 0);
            Assert.Equal(GameState.GameOver, g.State);
            Assert.Equal("Mr Pool wins", Table.Text(p, "Winner", "MatchResult"));
            Assert.Equal(0, PlayerDataService.Data.gold);

            int rack = g.RackCount;
            p.Run("click Continue Match ▶", "frames 10");
            Assert.Equal(rack + 1, g.RackCount);
            Assert.Equal(1, g.CurrentPlayer);
            Table.UntilHumanTurn(p, g);
            Table.WinFromHere(p, g);
            Assert.Equal("You win!", Table.Text(p, "Winner", "MatchResult"));
            Assert.StartsWith("+" + PlayerDataService.Data.gold + " Gold", Table.Text(p, "Reward"));
            p.Run("click View table");
            Assert.Null(Table.Text(p, "Winner", "MatchResult"));
            p.Run("click Results");
            Assert.Equal("You win!", Table.Text(p, "Winner", "MatchResult"));
            p.Run("click Main Menu", "frames 5");
            Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }
    }

    /// <summary>The table seen and played through the console: screen points of table points, shots made by
    /// dragging back from the cue ball, frames run until the balls rest.</summary>
    static class Table
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static PoolGameManager Game => Object.FindAnyObjectByType<PoolGameManager>();

        /// <summary>Asks GameSession for the match and lets the loading screen go.</summary>
        public static PoolGameManager Start(Play p, string what)
        {
            // An unattended run: seat 0 (the player) breaks a new match, and the seeds are fixed.
            GameSession.AutomatedRun = true;
            UnityEngine.Random.InitState(5);
            p.Run("session " + what, "frames 60");
            var g = Game;
            Assert.True(g && g.IsInitialized);
            return g;
        }

        public static Vector2 Screen(PoolGameManager g, Vector2 table)
        {
            var s = Camera.main.WorldToScreenPoint(g.TableToWorld(table));
            return new Vector2(s.x, s.y);
        }

        public static string At(Vector2 s) => string.Format(Inv, "pointer {0:0.#} {1:0.#}", s.x, s.y);

        public static Vector2 Pocket(PoolGameManager g, int i) => g.PhysicsWorld.Pockets[i].Position;

        public static Vector2 Toward(PoolGameManager g, int ball, Vector2 to) => (to - g.GetBall(ball).Position).normalized;

        /// <summary>Sets balls where a test wants them, at rest (PoolGameManager.PlaceBalls).</summary>
        public static void Lay(PoolGameManager g, params (int ball, Vector2 at)[] balls)
            => g.PlaceBalls(balls.Select(b => b.ball).ToArray(), balls.Select(b => b.at).ToArray());

        /// <summary>
        /// Presses beside the cue ball (off its pick-up reach, inside its aim grab), drags back along the aim and lets
        /// go: the aim runs from the pointer through the ball, the pull past the press sets the power.
        /// </summary>
        public static void Shoot(Play p, PoolGameManager g, Vector2 direction, float power, bool settle = true)
        {
            var s = g.Settings;
            var ball = Screen(g, g.CueBallPosition);
            float perMetre = (Screen(g, g.CueBallPosition + Vector2.right) - ball).x;
            float grab = GrabPixels(g, Object.FindAnyObjectByType<CueController>());
            float pull = s.maxDragDistance * Mathf.Pow(power, 1f / s.powerCurveExponent) * perMetre;
            var from = ball - direction * grab;
            var to = ball - direction * (grab + pull);
            p.Run(At(from), "down", At(Vector2.Lerp(from, to, 0.5f)), At(to), At(to), At(to), "up");
            if (settle) Settle(p, g);
        }

        /// <summary>How far from the cue ball's centre a press takes the cue (off the ball's pick-up reach, inside its
        /// aim grab), in pixels.</summary>
        public static float GrabPixels(PoolGameManager g, CueController cue)
        {
            var ball = Screen(g, g.CueBallPosition);
            float perMetre = (Screen(g, g.CueBallPosition + Vector2.right) - ball).x;
            return (cue.PickUpRadius(ball) + cue.AimGrabRadius(ball)) * 0.5f * perMetre;
        }

        /// <summary>Lays the ball 0.35 m from the pocket on its way there and the cue ball for a 25° cut into it
        /// (the cue ball glances off instead of following it in), and shoots it in.</summary>
        public static void Pot(Play p, PoolGameManager g, int ball, int pocket, float power = 0.4f)
        {
            var mouth = Pocket(g, pocket);
            var towards = (mouth - g.GetBall(ball).Position).normalized;
            var at = mouth - towards * 0.35f;
            var ghost = at - towards * 2f * g.Settings.ballRadius;
            // Of the two cuts, the one that leaves the cue ball further from the cushions.
            Vector2 Turn(float a) => new Vector2(towards.x * Mathf.Cos(a) - towards.y * Mathf.Sin(a), towards.x * Mathf.Sin(a) + towards.y * Mathf.Cos(a));
            float Room(Vector2 c) => Mathf.Min(Mathf.Min(c.x, g.Settings.table.length - c.x), Mathf.Min(c.y, g.Settings.table.width - c.y));
            var aim = Room(ghost - Turn(0.44f) * 0.3f) > Room(ghost - Turn(-0.44f) * 0.3f) ? Turn(0.44f) : Turn(-0.44f);
            // Ball in hand behind the head string keeps the cue ball there.
            float back = g.BallInHand == BallInHandZone.Kitchen ? Mathf.Min(0.3f, (g.HeadStringX * 0.95f - ghost.x) / Mathf.Abs(aim.x)) : 0.3f;
            Lay(g, (ball, at), (0, ghost - aim * back));
            Shoot(p, g, aim, power);
        }

        /// <summary>Ball in hand: presses on the cue ball, carries it to the table point and lets go; returns what
        /// the ball-in-hand view says after (why a spot was refused).</summary>
        public static string Carry(Play p, PoolGameManager g, Vector2 to)
        {
            var from = Screen(g, g.CueBallPosition);
            var dest = Screen(g, to);
            p.Run(At(from), "down", At(Vector2.Lerp(from, dest, 0.5f)), At(dest), At(dest), "up");
            return p.Run("tree Verdict");
        }

        /// <summary>Runs frames until the shot has played out and the table waits for someone.</summary>
        public static void Settle(Play p, PoolGameManager g, int maxFrames = 3000)
        {
            var cue = Object.FindAnyObjectByType<CueController>();
            for (int n = 0; n < maxFrames; n += 20)
            {
                p.Run("frames 20");
                if (g.State != GameState.Simulating && !(cue && cue.IsStriking) && !g.BoardSettling) return;
            }
            throw new TimeoutException("the table never came to rest");
        }

        /// <summary>Plays on (the bot's turns, a decision it owes) until the player may shoot.</summary>
        public static void UntilHumanTurn(Play p, PoolGameManager g, int maxFrames = 12000)
        {
            for (int n = 0; n < maxFrames; n += 30)
            {
                if (g.State == GameState.Aiming && g.IsHumanTurn && g.AcceptsHumanInput) return;
                if (g.State == GameState.GameOver) return;
                p.Run("frames 30");
            }
            throw new TimeoutException("the player's turn never came");
        }

        /// <summary>
        /// From the shooter's turn: clears the shooter's group down to one ball (the table open, the 1), pots it,
        /// calls the 8 with a tap on the pocket and sinks it there. One ball of the other group stays.
        /// </summary>
        public static void WinFromHere(Play p, PoolGameManager g)
        {
            var rules = (ElteRel.Game.Rules.IRulesHud)g.Rules;
            int seat = g.CurrentPlayer;
            var mine = rules.GroupOf(seat);
            int last = mine == ElteRel.Game.Rules.BallGroup.Stripes ? 9 : 1, theirs = last == 1 ? 15 : 7;
            for (int b = 1; b <= 15; b++) if (b != last && b != theirs && b != 8) g.RemoveBall(b);
            Lay(g, (8, new Vector2(1.6f, 0.9f)), (theirs, new Vector2(2.3f, 1.1f)));
            Pot(p, g, last, 0);
            Assert.Equal(seat, g.CurrentPlayer);
            var pocket = Screen(g, Pocket(g, 3));
            p.Run(string.Format(Inv, "pointer {0:0} {1:0}", pocket.x, pocket.y), "down", "up");
            Assert.Equal(3, g.PendingCall.Pocket);
            Pot(p, g, 8, 3);
        }

        /// <summary>The screen centre of the active object of that name (under a parent of that name).</summary>
        public static Vector2 Centre(string name, string child = null)
        {
            var rt = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).First(r => r.name == name && r.gameObject.activeInHierarchy);
            if (child != null) rt = (RectTransform)rt.Find(child);
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }

        /// <summary>Console lines that press at one point, move in steps to another (resting there) and let go.</summary>
        public static string[] Drag(Vector2 from, Vector2 to)
            => new[] { At(from), "down", At(Vector2.Lerp(from, to, 0.33f)), At(Vector2.Lerp(from, to, 0.66f)), At(to), At(to), "up" };

        /// <summary>The text of the first active object of that name (under another one), or null.</summary>
        public static string Text(Play p, string name, string under = null)
        {
            var tree = p.Run("tree " + (under ?? name)).Split('\n');
            var line = tree.Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(name + "  \""));
            return line == null ? null : line.Substring(name.Length + 3, line.Length - name.Length - 4);
        }

        /// <summary>The game's status line, as the HUD strip or the rules board shows it.</summary>
        public static string Status(Play p)
        {
            var line = p.Run("tree StatusText").Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith("StatusText  \""));
            return line == null ? null : line.Substring("StatusText  \"".Length).TrimEnd('"');
        }
    }
}
