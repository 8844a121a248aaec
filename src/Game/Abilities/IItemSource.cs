using ElteRel.Progression;

namespace ElteRel.Game.Abilities
{
    /// <summary>
    /// Consume reports through its bool whether an item was actually used.
    /// </summary>
    public interface IItemSource
    {
        int Count(ConsumableDefinition item);
        bool Consume(ConsumableDefinition item);
    }
}
