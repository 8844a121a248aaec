/*
 * Holds the tunable values for the ship obstacle and builds a preset for each story level.
 * ForLevel clamps the requested level into 1 to MaxLevel and returns a new struct. Its values get
 * harder as the level rises: fewer turns between sailings, and a longer, faster hull that roams
 * more and changes speed more.
 */
using UnityEngine;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// The ship's behaviour dials.
    /// </summary>
    [System.Serializable]
    public struct ShipSettings
    {
        [Tooltip("Real turns between two sailings (counted by the turn manager when the " +
                 "table passes, never by time). 2 = every one of your turns.")]
        [Range(1f, 12f)] public int everyTurns;
        [Tooltip("False: a ship only passes far out in the bay (scenery). True: the ship " +
                 "challenge -- a ship sails ON the table, a real obstacle.")]
        public bool challenge;
        [Tooltip("The ship's hull length on the table (m), bow to stern (its footprint; " +
                 "the bowsprit and sails reach a little further). A ball is 0.0572 m across.")]
        [Range(0.20f, 0.44f)] public float hullLength;
        [Tooltip("Sailing speed on the table (m/s) while you aim; it heaves to while balls roll.")]
        [Range(0.03f, 0.40f)] public float speed;
        [Tooltip("How freely it roams: 0 = a fixed loop round the middle of the table " +
                 "(predictable), 1 = anywhere it is allowed, in any order.")]
        [Range(0f, 1f)] public float roam;
        [Tooltip("The ship changes speed as it sails (0 = steady; Level 6 is less predictable).")]
        [Range(0f, 0.8f)] public float speedSwing;
        [Tooltip("Seconds for one lap of the bay (the distant pass only: scenery, no story " +
                 "level uses it now).")]
        [Range(4f, 40f)] public float lapSeconds;
        [Tooltip("The ship also stays for Captain Anchor's own turn (holding still while " +
                 "he lines up; he plans round it).")]
        public bool staysForCaptain;

        /// <summary>
        /// This is the upper bound for ForLevel's clamp, so any level above it gets the level 6
        /// preset.
        /// </summary>
        public const int MaxLevel = 6;

        /// <summary>
        /// Out-of-range input is clamped rather than rejected: level 0 or a negative level yields
        /// the level 1 preset, and level 9 yields level 6. Fields a preset leaves out keep their
        /// default, so lapSeconds stays 0 and staysForCaptain is true only at level 6.
        /// </summary>
        public static ShipSettings ForLevel(int level)
            => Mathf.Clamp(level, 1, MaxLevel) switch
        {
            // Challenge ship on the table (story levels 1, 2, 3, 4, 5, 6).
            1 => new ShipSettings { everyTurns = 7, challenge = true, hullLength = 0.28f, speed = 0.06f, roam = 0f, speedSwing = 0f },
            2 => new ShipSettings { everyTurns = 6, challenge = true, hullLength = 0.31f, speed = 0.07f, roam = 0f, speedSwing = 0f },
            3 => new ShipSettings { everyTurns = 5, challenge = true, hullLength = 0.34f, speed = 0.08f, roam = 0f, speedSwing = 0f },
            4 => new ShipSettings { everyTurns = 4, challenge = true, hullLength = 0.36f, speed = 0.11f, roam = 0.35f, speedSwing = 0.1f },
            5 => new ShipSettings { everyTurns = 3, challenge = true, hullLength = 0.38f, speed = 0.14f, roam = 0.7f, speedSwing = 0.2f },
            _ => new ShipSettings { everyTurns = 2, challenge = true, hullLength = 0.40f, speed = 0.18f, roam = 1f, speedSwing = 0.4f, staysForCaptain = true },
        };
    }
}
