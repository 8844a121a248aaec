/*
 * Ruleset contract: a display name and player count, callbacks for a new rack, shot start, each
 * collision and each pocketed ball, then EvaluateShot turns the shot record into an outcome.
 */
namespace ElteRel.Game
{
    public interface IPoolRules
    {
        string DisplayName { get; }
        int PlayerCount { get; }
        void OnNewRack(PoolGameManager game);
        void OnShotStarted(PoolGameManager game, ShotRecord shot);
        void OnCollision(PoolGameManager game, ShotRecord shot, CollisionInfo collision);
        void OnBallPocketed(PoolGameManager game, ShotRecord shot, BallPocketedInfo pocketed);
        ShotOutcome EvaluateShot(PoolGameManager game, ShotRecord shot);
    }
}
