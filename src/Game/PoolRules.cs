using ElteRel.Core;
using ElteRel.Game.Rules;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// Base class for pool-game rule adapters (Eight-Ball, practice, and future named games). MonoBehaviour
    /// so a ruleset is
    /// self-contained and can live on its own GameObject; authored instances are selected as the manager's
    /// <see cref="PoolGameManager.Rules"/> base slot. Override the hooks you care about; the rest
    /// default to no-ops.
    /// </summary>
    public abstract class PoolRulesBehaviour : MonoBehaviour, IPoolRules
    {
        public abstract string DisplayName { get; }
        /// <summary>
        /// Two seats unless a ruleset overrides this.
        /// </summary>
        public virtual int PlayerCount => 2;

        public virtual void OnNewRack(PoolGameManager game) { }
        public virtual void OnShotStarted(PoolGameManager game, ShotRecord shot) { }
        public virtual void OnCollision(PoolGameManager game, ShotRecord shot, CollisionInfo collision) { }
        public virtual void OnBallPocketed(PoolGameManager game, ShotRecord shot, BallPocketedInfo pocketed) { }

        /// <summary>REQUIRED: decide the outcome once this shot's cue ball finally comes to rest.</summary>
        public abstract ShotOutcome EvaluateShot(PoolGameManager game, ShotRecord shot);
    }

    /// <summary>
    /// Open free-play ruleset: no turn order, no fouls, no special shots — every pocketed ball stays
    /// down and the table simply runs out of balls.
    /// </summary>
    public sealed class PracticeRules : IPoolRules
    {
        public string DisplayName => "Practice (no rules)";
        /// <summary>
        /// A single seat: practice has no turn order.
        /// </summary>
        public int PlayerCount => 1;
        public void OnNewRack(PoolGameManager game) {}
        public void OnShotStarted(PoolGameManager game, ShotRecord shot) {}
        public void OnCollision(PoolGameManager game, ShotRecord shot, CollisionInfo collision) {}
        public void OnBallPocketed(PoolGameManager game, ShotRecord shot, BallPocketedInfo pocketed) {}

        /// <summary>
        /// One message per shot. A cue-ball scratch outranks pocketed object balls, which outrank a
        /// miss.
        /// </summary>
        public ShotOutcome EvaluateShot(PoolGameManager game, ShotRecord shot)
        {
            // Practice never switches the turn or calls a foul; only a scratch changes what
            // happens next.
            var outcome = ShotOutcome.Continue();

            if (shot.CueBallPocketed)
            {
                outcome.RespotCueBall = true;
                outcome.Message = "Cue ball pocketed - re-spotted";
            }
            else if (shot.AnyObjectBallPocketed)
            {
                // The cue ball was not pocketed in this branch, so Count here is object balls
                // only.
                outcome.Message = shot.Pocketed.Count == 1
                    ? "Ball pocketed"
                    : $"{shot.Pocketed.Count} balls pocketed";
            }
            else if (shot.FirstContactBall < 0)
            {
                outcome.Message = "No ball contacted";
            }

            // An empty table overrides any earlier message from this shot.
            if (game.ActiveObjectBallCount == 0)
                outcome.Message = "Table cleared! Press Reset to re-rack";

            return outcome;
        }
    }
}
