using System;
using System.Linq;
using ElteRel.Game;
using ElteRel.Game.Rules;
using UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>
    /// How one opponent uses the abilities -- per difficulty for the classic
    /// ladder, per story level for story play. Plain data the bot reads each
    /// turn; no ScriptableObject, so each story level can carry its own.
    /// </summary>
    [Serializable]
    public sealed class BotAbilityPolicy
    {
        /// <summary>
        /// Items the bot starts each match with. [Min(0)] only limits inspector input, so a
        /// negative count set in code would still lower the sum UsesItems checks.
        /// </summary>
        [Header("Kit (per match)")]
        [Min(0)] public int shields = 1;
        [Min(0)] public int breakers = 1;
        [Min(0)] public int curses = 1;

        [Header("Shield")]
        [Tooltip("Chance per own turn of raising a Shield when none is up (1 = always).")]
        [Range(0f, 1f)] public float shieldChance = 1f;
        /// <summary>
        /// When set and the opponent holds a Curse or Breaker, the Shield goes up whatever
        /// shieldChance says.
        /// </summary>
        [Tooltip("Smart: always raise it when the opponent holds a Curse or Breaker " +
                 "(a real threat), whatever the chance above.")]
        public bool shieldOnThreat;

        [Header("Own ability")]
        [Tooltip("Chance of arming the ability when it's ready at the start of a turn.")]
        [Range(0f, 1f)] public float abilityChance = 0.4f;
        [Tooltip("Poison Trail with judgement: the chance of laying one when the " +
                 "moment is right (several balls left for the opponent, open table).")]
        [Range(0f, 1f)] public float trailChance = 0.5f;
        [Tooltip("Desert Drift with judgement: the chance of raising the sand when " +
                 "the moment is right (the opponent's balls lie far from the pockets, " +
                 "or it is behind).")]
        [Range(0f, 1f)] public float driftChance = 0.5f;
        /// <summary>
        /// Multiplies the sand's drag. The range keeps this bot's sand between a quarter and one
        /// and a half times the cue's own.
        /// </summary>
        [Tooltip("Desert Drift's strength for this opponent (multiplies the sand's " +
                 "drag; 1 = the cue's own).")]
        [Range(0.25f, 1.5f)] public float driftStrength = 1f;
        [Tooltip("Smart: arm it only in a pressing moment (the opponent ahead, or " +
                 "the end of the rack), and then always.")]
        public bool abilitySituational;

        [Header("Smoke Bomb (a story opponent's own, automatic)")]
        [Tooltip("Drops its Smoke Bomb on its own every few real turns (SmokeSchedule) " +
                 "instead of by the chances above.")]
        public bool smokeAuto;
        /// <summary>
        /// Zero means the ability's own interval is used, not a bomb every turn.
        /// </summary>
        [Tooltip("Real turns between two bombs (0 = the ability's own setting, 4).")]
        [Min(0)] public int smokeEveryTurns;
        [Tooltip("Strategic: a due bomb may wait up to this many extra turns for a " +
                 "better moment (0 = drop as soon as it's due).")]
        [Min(0)] public int smokeHoldTurns;
        [Tooltip("Smart: drop it when the player is level or ahead, or has an easy " +
                 "pot to hide (within the hold above).")]
        public bool smokeStrategic;

        [Header("Anchor Drop (a story opponent's own, automatic)")]
        [Tooltip("Drops its anchor on its own every few real turns (AnchorSchedule) " +
                 "instead of by the chances above.")]
        public bool anchorAuto;
        [Tooltip("Real turns between two anchors -- the ability's cooldown for this " +
                 "story level (0 = the ability's own setting, 3).")]
        [Min(0)] public int anchorEveryTurns;
        [Tooltip("Strategic: a due anchor may wait up to this many extra turns for a " +
                 "better moment (0 = as soon as it's due).")]
        [Min(0)] public int anchorHoldTurns;
        [Tooltip("Smart: drop it when level or ahead, or late in the rack (within the " +
                 "hold above).")]
        public bool anchorStrategic;

        /// <summary>
        /// True when any item count is above zero. With all three at zero the bot carries no items.
        /// </summary>
        public bool UsesItems => shields + breakers + curses > 0;
        [Header("Breaker (answers the opponent's armed ability)")]
        [Range(0f, 1f)] public float breakerChance = 0.35f;
        [Tooltip("Seconds before reacting to an armed ability (the opponent's " +
                 "window to shoot first).")]
        [Min(0f)] public float reactionSeconds = 0.9f;
        [Tooltip("Smart: only break abilities that change the shot (power, spin, " +
                 "fire, freeze), never a guide-only one.")]
        public bool breakerSmart;

        [Header("Sealing Curse")]
        [Tooltip("Chance per own turn of casting the Curse.")]
        [Range(0f, 1f)] public float curseChance = 0.2f;
        [Tooltip("Smart: curse only when the opponent's ability is ready to use, " +
                 "and then always.")]
        public bool curseSmart;

        /// <summary>The classic bot: unlimited kit, the original rates.</summary>
        public static BotAbilityPolicy Classic() => new BotAbilityPolicy();

        /// <summary>
        /// A shallow copy is enough: every field is an int, float or bool, so tuning a story
        /// level's clone never changes the policy it came from.
        /// </summary>
        public BotAbilityPolicy Clone() => (BotAbilityPolicy)MemberwiseClone();
    }

    /// <summary>
    /// Who is playing player 2, and under which rules. Null = the classic
    /// opponent at the difficulty in PlayerData; a value here makes the AI a
    /// themed Story Mode opponent (own name, own bot, own cue/rack pair, own
    /// ability policy, optional dev speed-up).
    /// </summary>
    public sealed class BotOpponent
    {
        /// <summary>
        /// Null selects the classic opponent at PlayerData's difficulty. Any value turns the AI
        /// into this themed opponent.
        /// </summary>
        public static BotOpponent Current { get; set; }

        /// <summary>
        /// Runs at each play start before scenes load. With domain reload off in the editor, a
        /// story opponent from an earlier play session would otherwise carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Current = null;

        /// <summary>The bot's player tag.</summary>
        public string Name = "Mr Pool";

        /// <summary>Cue id from the cue catalogue; empty = a spare plain cue.</summary>
        public string CueId = "";
        /// <summary>Rack id from the rack catalogue; empty = default rack.</summary>
        public string Tag = "";
        /// <summary>The bot's character id; empty = the stock character.</summary>
        public string CharacterId = "";

        public DifficultyProfile Profile;
        public BotAbilityPolicy Abilities;
        public ElteRel.Game.Stage.MatchStage Stage;

        /// <summary>
        /// The rack's cue may be used by the bot -- or by its own opponent.
        /// A themed bot only uses what its player has unlocked; a story
        /// opponent's cue is locked, so it plays without its ability.
        /// </summary>
        public bool CueAbility = true;

        /// <summary>Dev test level: the guide halo and confirm button time
        /// faster, so QA playthroughs run fast.</summary>
        public bool DevTest;

        /// <summary>
        /// Fast cue abilities (dev test only): a short charge breath
        /// instead of the long wind-up.
        /// </summary>
        public bool FastAbilities;
    }
}
