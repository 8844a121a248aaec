/*
 * Plays Story Mode end to end through a Play session's console, reading the live scene to choose
 * each human turn. Menu and OpenChapter bring a fresh session to a chapter. PlayOut advances
 * frames, answers decisions and places the cue ball, then calls one shot helper (SmartShot,
 * Scratch or SoftShot) until the match ends or a stop condition holds; Win repeats that until a
 * game is won. Table points go through the main camera to screen points, so taps and drags land on
 * them.
 */
using System;
using System.Collections.Generic;
using ElteRel.Game;
using ElteRel.Game.Rules;
using ElteRel.Input;
using ElteRel.Progression;
using ElteRel.UI.Story;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ElteRel.Tests
{
    /// <summary>
    /// Story Mode's jobs, from the menu as the start builds it, through the console: the player's shots are
    /// the console's own taps and drags on the table.
    /// </summary>
    public class StoryJobsTests
    {
        /// <summary>
        /// Looked up on every access, so a game rebuilt by Play Again is found.
        /// </summary>
        static PoolGameManager Game => Object.FindAnyObjectByType<PoolGameManager>();
        static CueController Cue => Object.FindAnyObjectByType<CueController>();
        static PlayerData Saved => PlayerDataService.Data;

        /// <summary>A first launch with the login offer declined, the tour skipped and the daily tasks closed.</summary>
        internal static Play Menu(bool smartShot = false)
        {
            var play = new Play();
            play.Run("frames 60", "click PlayOffline", "frames 60", "click SkipTutorial", "frames 90", "click Back");
            // The tests that win through SmartShot and Win open the menu with this setting on.
            if (smartShot) play.Run("click MoreButton", "click SettingsButton", "click SmartShotToggle", "key Escape");
            return play;
        }

        /// <summary>Story Mode from the carousel, on a chapter (its intro skipped on a first visit).</summary>
        internal static void OpenChapter(Play play, string chapterId)
        {
            var keys = new List<string>();
            // Seven Left presses bring the carousel to its left end, then two Right presses reach
            // the card that Enter opens.
            for (int i = 0; i < 7; i++) keys.Add("key Left");
            keys.AddRange(new[] { "key Right", "key Right", "frames 30", "key Enter", "frames 5" });
            play.Run(keys.ToArray());
            play.Run("click Tab_" + chapterId, "frames 30");
            // The intro shows on a first visit only, so its skip is clicked only when present.
            if (play.Run("tree Intro").Contains("IntroSkip")) play.Run("click IntroSkip");
        }

        static Vector2 Screen(Vector2 table) => Camera.main.WorldToScreenPoint(table);

        /// <summary>Plays the human's turns with the given shot until the match is over (or until asked to stop).</summary>
        internal static string PlayOut(Play play, Action<Play, PoolGameManager> shot, Func<bool> until = null)
        {
            // 1500 rounds of 30 frames bound a match; until is checked before each round and again
            // before the shot, so a stop fires no further shot.
            for (int i = 0; i < 1500 && Game.State != GameState.GameOver && !(until?.Invoke() ?? false); i++)
            {
                play.Run("frames 30");
                var game = Game;
                var decision = game.PendingDecision;
                // A decision pending for player 0 takes its first option.
                if (game.State == GameState.AwaitingDecision && decision != null && decision.Player == 0)
                    play.Run("click Option_" + decision.Options[0].Id);
                // No shot while input is refused or a Smart Shot is pending.
                if (!game.AcceptsHumanInput || Cue.SmartShot.HasValue || (until?.Invoke() ?? false)) continue;
                if (game.BallInHand != BallInHandZone.None && !game.CueBallPlacementConfirmed) PlaceCueBall(play, game);
                shot(play, game);
            }
            // null tells the caller the stop condition ended the loop, not a finished match.
            if (until != null && until()) return null;
            var g = Game;
            // A stuck match fails with the game's state flags and on-screen texts.
            Assert.True(g.State == GameState.GameOver, $"{g.State} accepts {g.AcceptsHumanInput} human {g.IsHumanTurn} paused {g.Paused} frozen {g.Frozen} blocked {g.InputBlocked} bih {g.BallInHand} {g.CueBallPlacementConfirmed} smart {Cue.SmartShot.HasValue} call {g.PendingCall.IsSet} decision {g.PendingDecision?.Kind}/{g.PendingDecision?.Player} held {g.CueBallHeld} cue {g.IsBallActive(0)} {g.CueBallPosition} bot {Object.FindAnyObjectByType<PoolBot>().CurrentPhase} "
                + play.Run("tree StatusText", "tree Toasts", "tree AimText", "tree DuelOverlay"));
            return play.Run("tree MatchResult");
        }

        /// <summary>Ball in hand: the cue ball put down where it lies (a tap), or carried to a free spot.</summary>
        static void PlaceCueBall(Play play, PoolGameManager game)
        {
            var from = Screen(game.CueBallPosition);
            // A tap first, which may confirm the ball where it lies.
            play.Run($"pointer {from.x:0} {from.y:0}", "down", "up", "frames 3");
            var table = game.Settings.table;
            // Otherwise the table is searched on a grid, x in tenths and y in fifths of its size,
            // for a spot the game accepts; the ball is dragged there, and the search stops once
            // placement is confirmed.
            for (float x = 0.1f; x < 1f && !game.CueBallPlacementConfirmed; x += 0.1f)
                for (float y = 0.2f; y < 1f; y += 0.2f)
                {
                    var spot = new Vector2(table.length * x, table.width * y);
                    if (game.CheckCueBallPlacement(spot) != PlacementVerdict.Valid) continue;
                    var to = Screen(spot);
                    play.Run($"drag {from.x:0} {from.y:0} {to.x:0} {to.y:0} 0.3", "frames 3");
                    break;
                }
        }

        /// <summary>Smart Shot: the 8's pocket tapped when a call is due (the one Smart Shot pots it in, else the
        /// nearest), then a double tap on the cue ball.</summary>
        internal static void SmartShot(Play play, PoolGameManager game)
        {
            if (game.Rules is IRulesHud hud && hud.CallRequired(game, 0) && !game.PendingCall.IsSet)
            {
                // A Standard bot planner picks the shot; a pocket index of 0 or more is the pocket
                // it plans, otherwise the pocket nearest the 8 is called.
                var plan = new BotPlanner { Skill = BotPlanner.SkillLevel.Standard }.PlanNow(game);
                var pocket = plan.HasValue && plan.Value.Pocket >= 0
                    ? game.PhysicsWorld.Pockets[plan.Value.Pocket].Position
                    : Nearest(game, game.GetBall(8).Position);
                var tap = Screen(pocket);
                play.Run($"pointer {tap.x:0} {tap.y:0}", "down", "up", "frames 20");
            }
            var cue = Screen(game.CueBallPosition);
            // Two taps on the cue ball, six frames apart.
            play.Run($"pointer {cue.x:0} {cue.y:0}", "down", "up", "frames 6", "down", "up");
        }

        /// <summary>A drag back from the cue ball that sends it towards a point on the table.</summary>
        static void ShootAt(Play play, PoolGameManager game, Vector2 target, float pull)
        {
            var cue = Screen(game.CueBallPosition);
            // The drag runs pull pixels from the cue ball on the side away from the target.
            var away = (cue - Screen(target)).normalized * pull;
            play.Run($"drag {cue.x:0} {cue.y:0} {cue.x + away.x:0} {cue.y + away.y:0} 0.3");
        }

        static Vector2 Nearest(PoolGameManager game, Vector2 to)
        {
            // default marks that no pocket is picked yet.
            Vector2 nearest = default;
            foreach (var p in game.PhysicsWorld.Pockets)
                if (nearest == default || (p.Position - to).sqrMagnitude < (nearest - to).sqrMagnitude)
                    nearest = p.Position;
            return nearest;
        }

        /// <summary>The cue ball sent into its nearest pocket: a scratch.</summary>
        static void Scratch(Play play, PoolGameManager game) =>
            ShootAt(play, game, Nearest(game, game.CueBallPosition), 150f);

        /// <summary>A soft shot at the nearest ball the player may hit first (the 8 called in its nearest pocket).</summary>
        internal static void SoftShot(Play play, PoolGameManager game)
        {
            if (game.Rules is IRulesHud calls && calls.CallRequired(game, 0) && !game.PendingCall.IsSet)
            {
                var tap = Screen(Nearest(game, game.GetBall(8).Position));
                play.Run($"pointer {tap.x:0} {tap.y:0}", "down", "up", "frames 20");
            }
            var hud = (IRulesHud)game.Rules;
            // mine is null while no group is assigned, and then any ball but the 8 is legal; with
            // a group whose balls are all gone, only the 8 is.
            var mine = hud.GroupOf(0) == BallGroup.None ? null : hud.BallsLeftFor(game, 0);
            Vector2 target = default;
            for (int b = 1; b < 16; b++)
            {
                bool legal = mine == null ? b != 8 : mine.Count == 0 ? b == 8 : ((IList<int>)mine).Contains(b);
                if (!legal || !game.IsBallActive(b)) continue;
                // The closest legal ball still on the table is the target; the 120 pull below
                // keeps the shot soft.
                var at = game.GetBall(b).Position;
                if (target == default || (at - game.CueBallPosition).sqrMagnitude < (target - game.CueBallPosition).sqrMagnitude)
                    target = at;
            }
            ShootAt(play, game, target, 120f);
        }

        /// <summary>Smart Shots until a win; a lost game is played again.</summary>
        internal static string Win(Play play)
        {
            for (int attempt = 0; attempt < 6; attempt++)
            {
                var card = PlayOut(play, SmartShot);
                if (card.Contains("You win!")) return card;
                play.Run("click Play Again ▶", "frames 5");
            }
            throw new Xunit.Sdk.XunitException("no win in six games");
        }

        [Fact]
        public void TutorialGateThenChaptersIntroLevelCardsAndObjective()
        {
            using var play = new Play();
            // Story Mode opened before the first-launch tour comes up.
            play.Run("frames 3", "click PlayOffline", "click Card_story", "frames 20", "click Card_story", "frames 5");
            // The gate takes the place of the level list until the tutorial has been played.
            var gate = play.Run("tree Gate");
            Assert.Contains("Story Mode starts once you've played the tutorial", gate);
            Assert.Contains("Start Tutorial ▶", gate);
            Assert.Contains("Learn the basics in the tutorial first.", play.Run("tree Line"));
            Assert.DoesNotContain("Level_1", play.Run("tree StoryScreen"));

            // With the tour skipped, the first chapter now opens with its intro.
            play.Run("frames 60", "click SkipTutorial", "frames 90", "click Back", "click ← Back");
            OpenChapterWithIntro(play);
            var levels = play.Run("tree Levels");
            Assert.Contains("\"Play ▶\"", levels);
            // Splitting on the quoted word yields one piece more than its count: five levels are
            // locked.
            Assert.Equal(5, levels.Split("\"Locked\"").Length - 1);
            play.Run("click Level_3");
            Assert.Contains("Level 3 · Thinking Ahead", play.Run("tree Detail"));

            play.Run("click NextCharacter", "frames 30");
            Assert.Contains("Meet Reruru", play.Run("tree Intro"));
            play.Run("click IntroSkip");
            Assert.DoesNotContain("IntroNext", play.Run("tree StoryScreen"));
            // Skipping the second intro still records it as seen.
            Assert.Contains("intro:chapter.reruru", Saved.storySeen);
        }

        /// <summary>The first chapter's intro, line by line, ends on Play Level 1.</summary>
        static void OpenChapterWithIntro(Play play)
        {
            play.Run("click Card_story", "frames 5");
            Assert.Contains("Meet Mr Pool", play.Run("tree Intro"));
            var first = play.Run("tree Line");
            play.Run("click IntroNext");
            Assert.NotEqual(first, play.Run("tree Line"));
            // Clicks on, ten times at most, until the button reads Play Level 1.
            for (int i = 0; i < 10 && !play.Run("tree IntroNext").Contains("Play Level 1"); i++) play.Run("click IntroNext");
            Assert.Contains("Play Level 1 ▶", play.Run("tree IntroNext"));
            play.Run("click IntroSkip");
        }

        [Fact]
        public void LevelIsPlayedAgainstTheCharacterAWinGrantsAndUnlocksALossGrantsNothing()
        {
            using var play = Menu(smartShot: true);
            OpenChapter(play, "chapter.mrpool");
            play.Run("click Play ▶", "frames 5");
            var director = Object.FindAnyObjectByType<StoryMatchDirector>();
            Assert.Equal("mrpool.1", director.Level.id);
            Assert.Contains("MR POOL · LV 1", play.Run("tree Caption"));
            Assert.NotEmpty(director.Portrait.Line);
            // Level 1 also brings GoldenInsurance into the scene.
            Assert.NotNull(Object.FindAnyObjectByType<ElteRel.Game.Stage.GoldenInsurance>());

            var won = Win(play);
            // A first win pays 150 Gold, records mrpool.1 as cleared and unlocks Level 2.
            Assert.Contains("Level 1 cleared!  +150 Gold  ·  Level 2 unlocked", won);
            Assert.Equal(150, Saved.gold);
            Assert.Equal(new[] { "mrpool.1" }, Saved.storyCleared);

            play.Run("click Next Level ▶", "frames 5");
            Assert.Equal("mrpool.2", Object.FindAnyObjectByType<StoryMatchDirector>().Level.id);
            Assert.Contains("MR POOL · LV 2", play.Run("tree Caption"));

            // Level 2 lost on purpose, a scratch every turn (a game the bot throws away is played again).
            string lost = null;
            // A scratch every turn should lose; up to four games are tried, and a loss must leave
            // gold and cleared levels as they were.
            for (int game = 0; game < 4 && lost == null; game++)
            {
                long gold = Saved.gold;
                int cleared = Saved.storyCleared.Count;
                var card = PlayOut(play, Scratch);
                if (card.Contains("Mr Pool wins this one."))
                {
                    lost = card;
                    Assert.Equal(gold, Saved.gold);
                    Assert.Equal(cleared, Saved.storyCleared.Count);
                }
                play.Run("click Play Again ▶", "frames 5");
            }
            Assert.NotNull(lost);
            // The lost card offers no Next Level, and Play Again brings back the same level at
            // aiming with no shots.
            Assert.DoesNotContain("NextLevel", lost);
            Assert.Equal(GameState.Aiming, Game.State);
            Assert.Equal(0, Game.ShotCount);
            Assert.Equal("mrpool.2", Object.FindAnyObjectByType<StoryMatchDirector>().Level.id);
        }

        [Fact]
        public void ShowdownInAHolsterLevelHandsTheTurnToTheCloserStop()
        {
            using var play = Menu(smartShot: true);
            OpenChapter(play, "chapter.holster");
            play.Run("click Play ▶", "frames 5");
            Win(play);
            play.Run("click Next Level ▶", "frames 5");

            // Soft shots at the player's own balls pass the table back and forth until Holster calls a Showdown.
            StoryDuelDirector duel = null;
            // UnityEngine.Object's bool conversion treats a missing or destroyed duel director as
            // false.
            for (int game = 0; game < 6 && !(duel && duel.Running); game++)
            {
                duel = Object.FindAnyObjectByType<StoryDuelDirector>();
                Assert.NotNull(duel);
                // PlayOut gives null once the showdown starts; a game that ends first is replayed.
                if (PlayOut(play, SoftShot, () => duel.Running) != null) play.Run("click Play Again ▶", "frames 5");
            }
            Assert.True(duel.Running);
            Assert.Contains("HOLSTER CALLS A SHOWDOWN", play.Run("tree DuelOverlay"));
            play.Run("click Ready", "frames 50", "key Space", "frames 80");
            // The result is kept before the overlay closes, to compare with the turn below.
            var result = duel.Overlay.LastResult.Value;
            Assert.Matches("WINS? THE SHOWDOWN|DEAD EVEN", play.Run("tree Result"));
            play.Run("frames 200");
            Assert.False(duel.Running);
            // Once the overlay closes, the showdown's winner holds the turn, and the status line
            // names the outcome.
            Assert.Equal(result.Winner, Game.CurrentPlayer);
            Assert.Contains(result.Tie ? "Showdown: dead even." : result.Winner == 0 ? "You won the Showdown" : "Holster won the Showdown",
                play.Run("tree StatusText"));
        }

        [Fact]
        public void AfterwordOfAFirstWinIsSaidByMrPoolBackInTheMenu()
        {
            using var play = Menu(smartShot: true);
            OpenChapter(play, "chapter.reruru");
            play.Run("click Play ▶", "frames 5");
            Win(play);
            // Going back to the menu after the first Reruru win brings up Mr Pool's afterword.
            play.Run("click MainMenu", "frames 120");
            var card = play.Run("tree StoryAfterword");
            Assert.Contains("BACK AT THE HALL  ·  AFTER RERURU LEVEL 1", card);
            Assert.Contains("MR POOL", card);
            Assert.Contains("Ah, Reruru.", card);
            play.Run("click Next ▶");
            Assert.Contains("\"Done\"", play.Run("tree StoryAfterword"));
            play.Run("click Done");
            // Done records the afterword as seen and removes the card.
            Assert.Contains("after:reruru.1", Saved.storySeen);
            Assert.DoesNotContain("Card", play.Run("tree StoryAfterword"));
        }
    }
}
