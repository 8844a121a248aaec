/*
 * Target checks: whether a break is pending, whether a first contact is legal, and a forecast of a
 * predicted shot's result.
 */
using ElteRel.Physics;

namespace ElteRel.Game.Rules
{
    public interface ITargetRules
    {
        bool IsBreakPending { get; }
        bool IsLegalFirstContact(PoolGameManager game, int player, int ball);
        Forecast Forecast(PoolGameManager game, int player, ShotPrediction prediction, CalledShot call);
    }
}
