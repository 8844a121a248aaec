using System;
using ElteRel.Core;
using UnityEngine;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// The presentation of a match: the surroundings around the table, the
    /// environmental hazard, the table's cloth and frame, and the shared carpet.
    /// </summary>
    [Serializable]
    public sealed class MatchStage
    {
        /// <summary>
        /// How strong the hazard is this level (0 = off); the hazard defines the rest.
        /// </summary>
        [Tooltip("How strong the hazard is in this level (0 = off; the hazard defines the rest).")]
        [Min(0)]
        public int hazardLevel;

        /// <summary>
        /// Surroundings drawn around the table (StageEnvironments id);
        /// empty = the carpet.
        /// </summary>
        [Tooltip("Surroundings drawn around the table instead of the carpet (StageEnvironments id), or empty.")]
        public string environment = "";

        /// <summary>
        /// Cloth and frame style (TableThemes id); empty = the player's own.
        /// </summary>
        [Tooltip("The table's cloth and frame for this stage (TableThemes id), or empty for the player's own cloth.")]
        public string tableTheme = "";

        /// <summary>
        /// The character's environmental effect (StageHazards id); empty = none.
        /// </summary>
        [Tooltip("The character's environmental hazard (StageHazards id), or empty.")]
        public string hazard = "";

        /// <summary>
        /// The carpet everyone sees (an ItemCatalog carpet id); empty = the player's own.
        /// </summary>
        [Tooltip("The carpet everyone sees (an ItemCatalog carpet id), instead of each player's own; empty = the player's own.")]
        public string carpet = "";

        /// <summary>
        /// Supplies the stage of an online match; null when none is set.
        /// </summary>
        public static Func<MatchStage> OnlineStage;

        /// <summary>
        /// A shallow copy of this stage.
        /// </summary>
        public MatchStage Clone()
        {
            // All instance fields are an int and strings, and strings are immutable, so the
            // shallow copy can be edited without changing this stage. The static OnlineStage is
            // not part of the copy.
            return (MatchStage)MemberwiseClone();
        }

        /// <summary>
        /// The Stage for the match in progress: the bot's stage or the online one.
        /// Null for local matches.
        /// </summary>
        public static MatchStage For(PoolGameManager game)
        {
            // Unity's bool conversion also treats a destroyed manager as missing, so it returns
            // null instead of throwing.
            if (!game) return null;
            if (game.Mode == GameMode.VersusBot)
                return ElteRel.Game.Abilities.BotOpponent.Current?.Stage;
            if (game.Mode == GameMode.Online)
                return OnlineStage?.Invoke();
            return null;
        }

        /// <summary>
        /// Runs before each play session loads, so a provider left over from the previous session
        /// is never called when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            OnlineStage = null;
        }
    }

}
