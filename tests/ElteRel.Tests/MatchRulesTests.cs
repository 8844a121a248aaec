using System.Linq;
using ElteRel.Game;
using ElteRel.Game.Rules;
using UnityEngine;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>
    /// Eight-Ball's rules through play on one screen (two players, so the console plays both seats): the break and
    /// its decision, the open table and the groups, fouls with ball in hand carried by the player, the 8's call.
    /// </summary>
    public class MatchRulesTests
    {
        static PoolGameManager Two(Play p) => Table.Start(p, "two");

        [Fact]
        public void IllegalBreakReracksForWhicheverPlayerTheOpponentNames()
        {
            using var p = new Play("Main");
            var g = Two(p);
            int rack = g.RackCount;
            Table.Shoot(p, g, Vector2.right, 0.1f);
            Assert.StartsWith("Illegal break", Table.Status(p));
            p.Run("click Re-rack: Player 1 breaks again", "frames 5");
            Assert.Equal((rack + 1, 0, GameState.Aiming), (g.RackCount, g.CurrentPlayer, g.State));

            Table.Shoot(p, g, Vector2.right, 0.1f);
            p.Run("click Re-rack and break yourself", "frames 5");
            Assert.Equal((rack + 2, 1, BallInHandZone.Kitchen), (g.RackCount, g.CurrentPlayer, g.BallInHand));
            Assert.Equal(15, Enumerable.Range(1, 15).Count(g.IsBallActive));
        }

        [Fact]
        public void OpenTableGoesToTheFirstGroupPocketedAndAWrongFirstBallGivesBallInHandAnywhere()
        {
            using var p = new Play("Main");
            var g = Two(p);
            var rules = (EightBallRules)g.Rules;
            Table.Shoot(p, g, Vector2.right, 1f);
            Assert.True(rules.TableOpen);

            int shooter = g.CurrentPlayer;
            Table.Pot(p, g, Enumerable.Range(9, 7).First(g.IsBallActive), 3);
            Assert.Equal((BallGroup.Stripes, BallGroup.Solids), (rules.GroupOf(shooter), rules.GroupOf(1 - shooter)));
            Assert.Equal(shooter, g.CurrentPlayer);

            // A solid hit first is a foul: the other player has the cue ball in hand anywhere.
            int solid = Enumerable.Range(1, 7).First(g.IsBallActive);
            Table.Lay(g, (solid, new Vector2(1.2f, 0.64f)), (0, new Vector2(0.7f, 0.64f)));
            foreach (var b in Enumerable.Range(1, 15).Where(b => b != solid && g.IsBallActive(b))) Table.Lay(g, (b, new Vector2(0.1f + 0.15f * b, 1.15f)));
            Table.Shoot(p, g, Vector2.right, 0.3f);
            Assert.StartsWith($"Foul by Player {shooter + 1}: wrong ball first (hit the {solid})", Table.Status(p));
            Assert.Equal((1 - shooter, BallInHandZone.Anywhere), (g.CurrentPlayer, g.BallInHand));

            // A tap on it places nothing; carried onto another ball it is refused and stays; carried past the head
            // string it is placed.
            var start = g.CueBallPosition;
            p.Run(Table.At(Table.Screen(g, start)), "down", "up", "frames 2");
            Assert.Equal(BallInHandZone.Anywhere, g.BallInHand);
            Assert.False(g.CueBallPlacementConfirmed);
            Assert.Contains("Touching another ball", Table.Carry(p, g, g.GetBall(solid).Position + new Vector2(0.02f, 0f)));
            Assert.Equal(start, g.CueBallPosition);
            Table.Carry(p, g, new Vector2(2.0f, 0.5f));
            Assert.True(g.CueBallPlacementConfirmed);
            Assert.True((g.CueBallPosition - new Vector2(2.0f, 0.5f)).magnitude < 1e-3f);
        }

        [Fact]
        public void ScratchOnTheBreakGivesBallInHandBehindTheHeadStringOnly()
        {
            using var p = new Play("Main");
            var g = Two(p);
            // Straight into a corner pocket: an illegal break with a scratch; taken as it lies, from the kitchen.
            Table.Shoot(p, g, Table.Toward(g, 0, Table.Pocket(g, 0)), 0.5f);
            Assert.Equal("Ball in hand behind the head string.", Table.Text(p, "Detail", "DecisionPrompt"));
            p.Run("click Play the table as it lies", "frames 5");
            Assert.Equal((1, BallInHandZone.Kitchen), (g.CurrentPlayer, g.BallInHand));

            // Carried, the ball rides over the felt under the pointer with its verdict under it.
            var start = g.CueBallPosition;
            var over = Table.Screen(g, new Vector2(1.2f, 0.5f));
            p.Run(Table.At(Table.Screen(g, start)), "down", Table.At(over), Table.At(over));
            Assert.True(g.GetBallView(0).IsHeld);
            Assert.Equal("Behind the head string only", Table.Text(p, "Verdict", "BallInHand"));
            p.Run("up");
            Assert.False(g.GetBallView(0).IsHeld);
            Assert.Equal("Behind the head string only", Table.Text(p, "Verdict", "BallInHand"));
            Assert.Equal(start, g.CueBallPosition);
            Table.Carry(p, g, new Vector2(0.4f, 0.9f));
            Assert.True(g.CueBallPlacementConfirmed && g.CueBallPosition.x <= g.HeadStringX);
        }

        [Fact]
        public void TheEightWaitsForItsCallAndLosesInAnotherPocket()
        {
            using var p = new Play("Main");
            var g = Two(p);
            Table.Shoot(p, g, Vector2.right, 1f);
            int seat = g.CurrentPlayer;
            for (int b = 1; b <= 7; b++) g.RemoveBall(b);
            Table.Pot(p, g, Enumerable.Range(9, 7).First(g.IsBallActive), 3);
            Assert.Equal(seat, g.CurrentPlayer);

            // The 8 may not be played before it is called: the cue says so and nothing is shot.
            Table.Lay(g, (8, new Vector2(0.6f, 0.4f)));
            Table.Shoot(p, g, Table.Toward(g, 0, g.GetBall(8).Position), 0.3f);
            Assert.Equal(GameState.Aiming, g.State);
            Assert.Contains("Call the 8 first", p.Run("tree Toasts"));

            // Called in the top-left pocket and sunk in the bottom-left: the game is lost.
            var called = Table.Screen(g, Table.Pocket(g, 3));
            p.Run(Table.At(called), "down", "up");
            Table.Pot(p, g, 8, 0);
            Assert.Equal(GameState.GameOver, g.State);
            Assert.Equal($"Player {2 - seat} wins!", Table.Text(p, "Winner", "MatchResult"));
        }
    }
}
