/*
 * Supplies the shot modifiers for a given player index.
 */
namespace ElteRel.Game
{
    public interface IShotModifierSource
    {
        ShotModifiers ModifiersFor(int player);
    }
}
