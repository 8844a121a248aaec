/*
 * Hook given the game and the time step after a board step.
 */
namespace ElteRel.Game
{
    public interface IBoardStepEffect
    {
        void AfterStep(PoolGameManager game, float dt);
    }
}
