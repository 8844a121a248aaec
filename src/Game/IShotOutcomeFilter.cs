/*
 * Takes a shot's outcome and returns a possibly altered outcome.
 */
namespace ElteRel.Game
{
    public interface IShotOutcomeFilter
    {
        ShotOutcome Filter(PoolGameManager game, ShotRecord shot, ShotOutcome outcome);
    }
}
