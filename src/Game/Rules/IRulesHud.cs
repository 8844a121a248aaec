/*
 * Read-only rule data for the HUD: ruleset info, per-player objective, group, balls left, foul
 * count and score text, the next ball, push-out and call checks, and the last foul.
 */
using System.Collections.Generic;

namespace ElteRel.Game.Rules
{
    public interface IRulesHud
    {
        RulesetInfo Info { get; }
        string Objective(PoolGameManager game, int player);
        BallGroup GroupOf(int player);
        IReadOnlyList<int> BallsLeftFor(PoolGameManager game, int player);
        int NextBall(PoolGameManager game);
        int ConsecutiveFouls(int player);
        string ScoreText(int player);
        bool CanPushOut(PoolGameManager game);
        Foul LastFoul { get; }
        bool CallRequired(PoolGameManager game, int player);
    }
}
