using System.Collections.Generic;
using System.Linq;
using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Game.Stage;
using UnityEngine;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>Job 7: a story opponent's match on its stage, its room and its hazard's events met in play.</summary>
    public class MatchStageJobsTests
    {
        static StageDirector Stage(PoolGameManager g) => g.GetComponent<StageDirector>();

        /// <summary>
        /// The player's turns, each a soft shot at the nearest object ball, until the condition holds. The bot may
        /// run the table first (its planner isn't seeded): the match then goes on with its next game.
        /// </summary>
        static bool PlayTurnsUntil(Play p, PoolGameManager g, System.Func<bool> done, int turns = 10)
        {
            for (int t = 0; t < turns && !done(); t++)
            {
                if (g.State == GameState.GameOver) p.Run("click Continue", "frames 10");
                Table.UntilHumanTurn(p, g);
                if (done()) break;
                if (g.State == GameState.GameOver) continue;
                var target = Enumerable.Range(1, 15).Where(b => b != 8 && g.IsBallActive(b)).Select(b => g.GetBall(b).Position)
                    .OrderBy(b => (b - g.CueBallPosition).sqrMagnitude).First();
                Table.Shoot(p, g, Table.Toward(g, 0, target), t == 0 && g.ShotCount == 0 ? 1f : 0.5f);
            }
            return done();
        }

        [Fact]
        public void EachStoryStageBuildsItsRoomAndItsHazardActsInPlay()
        {
            using var p = new Play("Main");
            var g = Table.Start(p, "story 2 6");
            Assert.Equal("WitchGarden", Stage(g).Environment.name);
            var notices = new List<string>();
            Stage(g).Notice += notices.Add;
            Assert.True(PlayTurnsUntil(p, g, () => notices.Contains("The garden will shift after this turn!")));
            Assert.True(g.Obstacles.Count > 0);

            g = Table.Start(p, "story 5 6");
            Assert.Equal("PirateHarbour", Stage(g).Environment.name);
            var ship = (PirateShipEvent)Stage(g).Hazard;
            Assert.True(PlayTurnsUntil(p, g, () => ship.Sailings > 0));
            Assert.True(ship.ChallengeActive && g.Obstacles.Count > 0);

            // Mr Pool's chapter keeps the player's own room; his insurance wards one of his balls.
            g = Table.Start(p, "story 1 4");
            Assert.Null(Stage(g).Environment);
            var insurance = (GoldenInsurance)Stage(g).Hazard;
            Assert.True(PlayTurnsUntil(p, g, () => insurance.Uses > 0));
            Assert.True(insurance.Active && g.IsBallActive(insurance.Shielded));

            g = Table.Start(p, "story 3 1");
            Assert.Equal("GunslingerHall", Stage(g).Environment.name);
            Assert.IsType<DesertDust>(Stage(g).Hazard);

            // The Royal Club: Mr Pool's own table, for a house opponent that brings it.
            GameSession.StartStoryMatch(new BotOpponent { Name = "Mr Pool", Stage = ElteRel.Story.MapCatalog.Get(ElteRel.Story.MapCatalog.MrPoolId).Stage() }, Difficulty.Normal);
            p.Run("frames 60");
            Assert.Equal("RoyalClub", Stage(Table.Game).Environment.name);
        }

        [Fact]
        public void KageThrowsKunaiInThePathOfABallRollingForAPocket()
        {
            using var p = new Play("Main");
            var g = Table.Start(p, "story 4 6");
            Assert.Equal("MoonlitCourtyard", Stage(g).Environment.name);
            var kunai = (KunaiInterceptor)Stage(g).Hazard;
            Table.Shoot(p, g, Vector2.right, 1f);
            // A ball of the player's rolled straight down into the side pocket, the way clear; the throw is a roll
            // of the dice and needs the ball's line and pace, so a few such pots are played.
            foreach (var (y, power) in new[] { (0.85f, 0.4f), (0.9f, 0.45f), (0.85f, 0.45f), (0.8f, 0.4f), (0.9f, 0.4f), (0.85f, 0.35f) })
            {
                Table.UntilHumanTurn(p, g);
                if (kunai.Throws > 0 || g.State == GameState.GameOver) break;
                var rules = (ElteRel.Game.Rules.EightBallRules)g.Rules;
                int ball = Enumerable.Range(1, 15).First(b => b != 8 && g.IsBallActive(b)
                    && (rules.TableOpen || rules.GroupOf(0) == ElteRel.Game.Rules.EightBallRules.GroupOfBall(b)));
                foreach (var b in Enumerable.Range(1, 15).Where(b => b != ball && g.IsBallActive(b)))
                    Table.Lay(g, (b, new Vector2(0.12f * b, 1.15f)));
                var from = new Vector2(1.27f, y);
                Table.Lay(g, (ball, from), (0, from + new Vector2(0f, 0.2f)));
                Table.Shoot(p, g, Vector2.down, power);
            }
            Assert.True(kunai.Throws > 0 && kunai.KunaiThrown > 0);
        }
    }
}
