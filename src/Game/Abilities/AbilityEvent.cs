using ElteRel.Progression;

namespace ElteRel.Game.Abilities
{
    /// <summary>What the engine announced about a player's abilities, for the visuals
    /// to react to. Everything here has already happened by the time it is reported:
    /// the event is a notification, never a question.</summary>
    public readonly struct AbilityEvent
    {
        public readonly AbilityEventKind Kind;
        public readonly int Player;
        /// <summary>
        /// Stays -1 unless the caller passes an opponent.
        /// </summary>
        public readonly int Other;                 // the opponent, when there is one
        public readonly AbilityDefinition Ability; // the active ability, when there is one
        /// <summary>
        /// Null unless the event is about a defensive item.
        /// </summary>
        public readonly DefensiveKind? Item;
        /// <summary>
        /// Optional parameters let a caller pass only the fields that apply to its kind of event.
        /// </summary>
        public AbilityEvent(AbilityEventKind kind, int player, AbilityDefinition ability = null,
            int other = -1, DefensiveKind? item = null)
        {
            Kind = kind; Player = player; Ability = ability; Other = other; Item = item;
        }
    }
}
