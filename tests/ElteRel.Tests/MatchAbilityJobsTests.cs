/*
 * Exercises cue abilities and defensive items on the Main scene, using Table helpers and Play
 * console commands. Assertions read the MatchAbilities component on the game manager's object and
 * the effect lines in Play's log. Practice's locker lends a cue for the test; the Ability button
 * then arms it, and the next shot fires it. A log line of the form "effect fx.NAME for player N"
 * is the common proof that an effect ran, where player 1 is the human and player 2 the bot. For
 * the bot match, items, the cue and its ability are seeded with PlayerDataService.Mutate before
 * the table starts, so they are in place when the match loads.
 */
using System.Linq;
using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Progression;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ElteRel.Tests
{
    /// <summary>Job 6: the cue abilities and defensive items, tried in Practice's locker and used against the bot.</summary>
    public class MatchAbilityJobsTests
    {
        /// <summary>
        /// The abilities component sits on the same GameObject as the manager.
        /// </summary>
        static MatchAbilities Abilities(PoolGameManager g) => g.GetComponent<MatchAbilities>();

        /// <summary>
        /// Opens the locker's try-everything view, picks the cue by the part of its id after
        /// "cue.", closes the view, and runs two frames so the ability bar updates. The button
        /// label must match exactly, including its spaces and chevron.
        /// </summary>
        static void Lend(Play p, string cue) => p.Run("click Try Everything  ›", "click Item_cue." + cue, "click Close", "frames 2");

        /// <summary>
        /// Only active object balls 1 to 15 are considered, ordered by squared distance to the cue
        /// ball. First throws if none are left, so callers need at least one on the table.
        /// </summary>
        static Vector2 NearestBall(PoolGameManager g)
            => Enumerable.Range(1, 15).Where(g.IsBallActive).Select(b => g.GetBall(b).Position)
                .OrderBy(b => (b - g.CueBallPosition).sqrMagnitude).First();

        [Fact]
        public void PracticeLockerLendsEveryNextShotAbilityAndEachFiresWithTheShot()
        {
            using var p = new Play("Main");
            var g = Table.Start(p, "practice");
            var a = Abilities(g);
            // Pairs each lent cue with the effect name its ability logs when it fires.
            foreach (var (cue, fx) in new[]
            {
                ("power", "power_shot"), ("precision", "precision_aim"), ("spin", "spin_control"), ("thunder", "thunder"),
                ("dragon", "dragon_flight"), ("wizard_stick", "poison_trail"), ("holster", "desert_drift"), ("ninja", "smoke_bomb"),
            })
            {
                Lend(p, cue);
                p.Run("click Ability", "frames 2");
                Assert.Matches("Armed|Active", Table.Text(p, "State", "AbilityBar"));
                // settle: false lets the 30 frames that follow watch the balls while they still
                // roll. Fire and trail exist only during the shot, while sand and smoke are
                // checked after settling.
                Table.Shoot(p, g, Table.Toward(g, 0, NearestBall(g)), 0.5f, settle: false);
                p.Run("frames 30");
                Assert.Contains(p.Log, l => l.Contains($"effect fx.{fx} for player 1"));
                if (cue == "dragon") Assert.NotNull(a.CurrentFire);
                if (cue == "wizard_stick") Assert.NotNull(a.CurrentTrail);
                Table.Settle(p, g);
                if (cue == "holster") Assert.NotNull(a.CurrentSand);
                if (cue == "ninja") Assert.True(a.TableObscured);
            }
        }

        [Fact]
        public void TimeFreezeBlackHoleAndAnchorDropAnswerThePlayersClicksAndPointer()
        {
            using var p = new Play("Main");
            var g = Table.Start(p, "practice");
            var a = Abilities(g);

            Lend(p, "chrono");
            Table.Shoot(p, g, Vector2.right, 1f, settle: false);
            // The freeze is triggered 12 frames into a full-power shot, so ball 1 is caught
            // mid-roll; it must not move at all over the next 60 frames.
            p.Run("frames 12", "click Ability", "frames 2");
            var frozen = g.GetBall(1).Position;
            p.Run("frames 60");
            Assert.Equal(frozen, g.GetBall(1).Position);
            Assert.Contains(p.Log, l => l.Contains("effect fx.time_freeze for player 1"));
            Table.Settle(p, g);
            // 360 more frames let the freeze run out, so the status line reports its end.
            p.Run("frames 360");
            Assert.Equal("Time Freeze over", Table.Status(p));

            // Black Hole: a click opens the hole on a free spot, the cue ball falls in, a second click lets it out.
            Lend(p, "space");
            // Both points are in table coordinates. Any ball within 0.2 of either one is removed,
            // so the hole and the exit are on free spots.
            var hole = new Vector2(1.3f, 0.25f);
            var exit = new Vector2(0.5f, 1.0f);
            foreach (var b in Enumerable.Range(1, 15).Where(b => g.IsBallActive(b)
                         && ((g.GetBall(b).Position - hole).magnitude < 0.2f || (g.GetBall(b).Position - exit).magnitude < 0.2f)))
                g.RemoveBall(b);
            // Points at the hole, clicks, and waits 90 frames for the cue ball to fall in, after
            // which the ability waits for an exit spot.
            p.Run("click Ability", Table.At(Table.Screen(g, hole)), "down", "up", "frames 90");
            Assert.Equal(BlackHolePhase.PlacingDestination, a.BlackHolePhase);
            p.Run(Table.At(Table.Screen(g, exit)), "down", "up", "frames 120");
            // The cue ball must come out within 0.02 of the clicked exit point.
            Assert.True((g.CueBallPosition - exit).magnitude < 0.02f);
            Assert.Equal(BlackHolePhase.None, a.BlackHolePhase);

            // Anchor Drop: dropped on the rolling cue ball, turned by the pointer, let go with a second click.
            Lend(p, "anchor");
            // Only the cue ball is left, placed at a known spot so the rolling shot and the anchor
            // stay predictable.
            foreach (var b in Enumerable.Range(1, 15)) g.RemoveBall(b);
            Table.Lay(g, (0, new Vector2(1.27f, 0.3f)));
            Table.Shoot(p, g, Vector2.right, 0.6f, settle: false);
            p.Run("frames 20", "click Ability", "frames 20");
            Assert.NotNull(a.CurrentAnchor);
            var spotAt = g.CueBallPosition;
            // The pointer goes first straight above the anchored ball, then to a point 0.01 right
            // and 0.6 up, so the aim ends nearly straight up before the second click lets go.
            p.Run(Table.At(Table.Screen(g, spotAt + new Vector2(0f, 0.5f))), "frames 10",
                Table.At(Table.Screen(g, spotAt + new Vector2(0.01f, 0.6f))), "frames 30", "click Ability");
            Assert.True(a.CurrentAnchor.Aim.y > 0.99f);
            Table.Settle(p, g);
            // Released with an upward aim, the cue ball ends more than 0.2 above the spot where it
            // was anchored.
            Assert.True(g.CueBallPosition.y > spotAt.y + 0.2f);
        }

        [Fact]
        public void DefensiveItemsAndTheSmokeBombWorkAgainstTheBotAndTheBotPlaysItsOwn()
        {
            using var p = new Play("Main");
            PlayerDataService.Mutate(d =>
            {
                // One of each defensive item, so every later use also empties its count.
                foreach (var id in new[] { "item.ability_shield", "item.ability_breaker", "item.sealing_curse", "item.cooldown_reset" })
                    d.consumables.Add(new ItemCount { id = id, count = 1 });
                d.ownedCues.Add("cue.ninja");
                d.unlockedAbilities.Add("ability.smoke_bomb");
                d.equippedCue = "cue.ninja";
                return true;
            });
            var g = Table.Start(p, "bot Normal");
            var a = Abilities(g);
            // The bar shows the equipped cue's ability before any item is used.
            Assert.Equal("Smoke Bomb", Table.Text(p, "Name", "Ability"));

            p.Run("click Defensive Items  ›", "click Item_AbilityShield", "frames 2");
            Assert.Contains(p.Log, l => l.Contains("effect fx.shield_raised for player 1"));
            p.Run("click Defensive Items  ›", "click Item_SealingCurse", "frames 2");
            Assert.True(a.Match.Player(1).SealPending);
            // Using the curse takes the player's only copy, and the seal waits on the bot's next
            // turn.
            Assert.DoesNotContain(PlayerDataService.Data.consumables, c => c.id == "item.sealing_curse" && c.count > 0);

            // The bomb goes off when the turn passes: Mr Pool aims in smoke, sealed, and raises its own shield.
            p.Run("click Ability");
            Table.Shoot(p, g, Vector2.right, 1f);
            while (g.CurrentPlayer == 0 && g.State == GameState.Aiming) Table.Shoot(p, g, Vector2.up, 0.15f);
            Assert.True(a.TableObscured);
            Assert.True(a.Match.Player(1).Sealed);
            Table.UntilHumanTurn(p, g);
            Assert.Contains(p.Log, l => l.Contains("effect fx.shield_raised for player 2"));

            // The bomb's cooldown, reset with the item.
            Assert.True(a.Match.Player(0).CooldownShots > 0);
            p.Run("click Defensive Items  ›", "click Item_CooldownReset", "frames 2");
            Assert.Equal(0, a.Match.Player(0).CooldownShots);

            // Mr Pool arms its Power Shot on one of its turns: the Breaker meets the shield it raised, which takes it.
            for (int turn = 0; turn < 12 && !a.Match.Player(1).Armed; turn++)
            {
                if (g.State == GameState.GameOver) break;
                if (g.CurrentPlayer == 0) Table.Shoot(p, g, Vector2.up, 0.15f);
                for (int n = 0; n < 600 && g.CurrentPlayer == 1 && !a.Match.Player(1).Armed; n++) p.Run("frames 1");
            }
            Assert.True(a.Match.Player(1).Armed);
            // The Breaker hits the shield the bot raised earlier: the shield is used up, and the
            // item's count drops to zero.
            p.Run("click Defensive Items  ›", "click Item_AbilityBreaker", "frames 1");
            Assert.Contains(p.Log, l => l.Contains("effect fx.shield_blocked for player 2"));
            Assert.False(a.Match.Player(1).ShieldRaised);
            Assert.Equal(0, PlayerDataService.Data.Count("item.ability_breaker"));
        }
    }
}
