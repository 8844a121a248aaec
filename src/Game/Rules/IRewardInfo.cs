/*
 * Reports how many balls a given player has potted.
 */
namespace ElteRel.Game.Rules
{
    public interface IRewardInfo
    {
        int BallsPotted(int player);
    }
}
