/*
 * Exposes the breaking player and the ball-in-hand zone for the break.
 */
namespace ElteRel.Game
{
    public interface IBreakOrder
    {
        int Breaker { get; }
        BallInHandZone BreakZone { get; }
    }
}
