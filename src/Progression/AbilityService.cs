/*
 * Holds the serializable data that shapes cue-ball abilities: one settings struct per board
 * effect, a block of shot multipliers, and AbilityDefinition, which carries one of each alongside
 * its activation, cooldown and use rules. Each settings struct exposes a Default property that
 * builds a fresh value on every read. AbilityDefinition initialises its fields from these, so a
 * new definition starts inside every inspector Range rather than at all zeros. Only
 * TakesEffectWhenArmed and Summary compute anything here; Summary composes the menu line from
 * activation, duration, cooldown and use count.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ElteRel.Progression
{
    /// <summary>The falling anchor's shaping numbers.</summary>
    [Serializable]
    public struct AnchorDropSettings
    {
        /// <summary>The settings the ability behaves with by default.</summary>
        public static AnchorDropSettings Default => new AnchorDropSettings
        {
            dropDelay = 0.3f,
            size = 0.2f,
            keepSpeed = 0.9f,
            minSpeed = 0.5f,
            aimSeconds = 10f,
            everyTurns = 3,
        };

        /// <summary>
        /// The Range attributes on these fields bound values in the Unity inspector only; values
        /// assigned from code are not clamped by them.
        /// </summary>
        [Tooltip("Seconds the anchor takes to fall onto the cue ball (the picture; the ball stops the moment it is dropped).")]
        [Range(0.1f, 1.5f)] public float dropDelay;
        /// <summary>
        /// At the default 0.2 m the anchor spans a little over two ball diameters of 0.088 m each.
        /// </summary>
        [Tooltip("The anchor's size on the table (m, from the ring to the crown). A ball is 0.044 m in radius.")]
        [Range(0.1f, 0.3f)] public float size;
        /// <summary>
        /// Works with minSpeed below. By the tooltips, a ball caught at 2 m/s with the default 0.9
        /// goes on at 1.8 m/s. One caught at 0.3 m/s would get 0.27 m/s, which is under minSpeed
        /// 0.5, so it goes on at 0.5 m/s.
        /// </summary>
        [Tooltip("Share of the cue ball's speed (when caught) it goes on at after release (a change of direction, never extra power).")]
        [Range(0.3f, 1f)] public float keepSpeed;
        [Tooltip("The least speed (m/s) it goes on at, so a ball caught nearly at rest still moves.")]
        [Range(0.1f, 2f)] public float minSpeed;
        /// <summary>
        /// With the default 10 s the owner has that long to aim before the release happens along
        /// whatever aim is current.
        /// </summary>
        [Tooltip("Seconds its owner may aim before it releases by itself along the current aim (a shot never stalls).")]
        [Range(2f, 30f)] public float aimSeconds;
        /// <summary>
        /// Counts hand-overs of the table between players, not individual shots, so at the default
        /// 3 a use is allowed once per three hand-overs.
        /// </summary>
        [Tooltip("A story opponent may use it every this many real turns (a turn = the table passing from one player to the other).")]
        [Range(2, 12)] public int everyTurns;
    }

    /// <summary>The smoke screen's shaping numbers.</summary>
    [Serializable]
    public struct SmokeBombSettings
    {
        /// <summary>The settings the ability behaves with by default.</summary>
        public static SmokeBombSettings Default => new SmokeBombSettings
        {
            turns = 1,
            maxShots = 4,
            density = 0.95f,
            blindAimDegrees = 2.5f,
            everyTurns = 4,
        };

        /// <summary>
        /// The smoke ends at whichever limit comes first: this turn count or maxShots below.
        /// </summary>
        [Tooltip("The opponent's turns the smoke lasts (it clears when the turn comes back to its owner after these).")]
        [Range(1, 2)] public int turns;
        [Tooltip("Shots after which the smoke clears whatever happens (a safety net: it never lingers).")]
        [Range(1, 8)] public int maxShots;
        [Tooltip("How thick the smoke is at its heart (0..1 opacity). The balls and pockets must not show through.")]
        [Range(0.6f, 1f)] public float density;
        /// <summary>
        /// Default 2.5 degrees. The tooltip limits it to a bot that cannot see the table.
        /// </summary>
        [Tooltip("Fairness: extra aim error (degrees) a bot shooting blind in the smoke gets, as a player would. Never applied to anyone who can see.")]
        [Range(0f, 6f)] public float blindAimDegrees;
        [Tooltip("A story opponent drops one automatically every this many real turns (a turn = the table passing from one player to the other).")]
        [Range(2, 12)] public int everyTurns;
    }

    /// <summary>The sand drift's shaping numbers.</summary>
    [Serializable]
    public struct DesertDriftSettings
    {
        /// <summary>The settings the ability behaves with by default.</summary>
        public static DesertDriftSettings Default => new DesertDriftSettings
        {
            patches = 3,
            radius = 0.26f,
            drag = 2.2f,
            entryLoss = 0.8f,
            turns = 1,
            maxShots = 6,
        };

        /// <summary>
        /// Per-patch limits come from turns and maxShots below; like the smoke, the sand goes at
        /// whichever is reached first.
        /// </summary>
        [Tooltip("How many sand patches settle on the table.")]
        [Range(1, 6)] public int patches;
        [Tooltip("Radius of a patch (m). The table is 2.54 x 1.27 m; a ball is 0.044 m in radius.")]
        [Range(0.08f, 0.45f)] public float radius;
        /// <summary>
        /// By the tooltip's exponential rule, the default 2.2 per second leaves about e^-1.1 ≈ 33%
        /// of a ball's speed after half a second inside a patch.
        /// </summary>
        [Tooltip("How fast a ball inside a patch loses speed (per second, exponential): 2 = 63% of its speed gone in half a second of sand.")]
        [Range(0.2f, 6)] public float drag;
        /// <summary>
        /// At the default 0.8, a ball rolling into a patch at 2 m/s goes on at 0.4 m/s. A second
        /// patch in the same shot takes its own 80%.
        /// </summary>
        [Tooltip("Speed a ball loses the moment it rolls into a patch (0.8 = 80% gone), once per patch per shot.")]
        [Range(0, 0.95f)] public float entryLoss;
        [Tooltip("The opponent's turns the sand lasts (it blows away when the turn comes back to its owner after these).")]
        [Range(1, 3)] public int turns;
        [Tooltip("Shots after which the sand blows away whatever happens (a safety net: it never lingers).")]
        [Range(1, 12)] public int maxShots;
    }

    /// <summary>The poison trail's shaping numbers.</summary>
    [Serializable]
    public struct PoisonTrailSettings
    {
        /// <summary>The settings the ability behaves with by default.</summary>
        public static PoisonTrailSettings Default => new PoisonTrailSettings
        {
            halfWidth = 0.022f,
            turns = 1,
            maxLength = 6f,
        };

        /// <summary>
        /// The default 0.022 m is half a ball radius, so contact needs the cue ball's centre within
        /// 0.022 m of the recorded path.
        /// </summary>
        [Tooltip("Half the trail's width (m): the opponent's cue ball touches it when its centre comes this close to the path. A ball is 0.044 m in radius.")]
        [Range(0.005f, 0.06f)] public float halfWidth;
        [Tooltip("The opponent's turns the trail lasts (it goes once the turn comes back to its owner after these).")]
        [Range(1, 3)] public int turns;
        /// <summary>
        /// With the default 6 m, roughly two and a third table lengths of 2.54 m can be recorded.
        /// </summary>
        [Tooltip("Longest trail recorded (m).")]
        [Range(0.5f, 12f)] public float maxLength;
    }

    /// <summary>
    /// The fire field's shaping numbers.
    /// </summary>
    [Serializable]
    public struct FireFieldSettings
    {
        /// <summary>The settings the ability behaves with by default.</summary>
        public static FireFieldSettings Default => new FireFieldSettings
        {
            radius = 0.3f,
            distance = 0.6f,
            lifetime = 3.5f,
            impulse = 0.55f,
            deflectDegrees = 28f,
            interval = 0.3f,
            maxHitsPerBall = 3,
        };

        [Tooltip("Radius of the fire field (m). The table is 2.54 x 1.27 m.")]
        [Range(0.05f, 0.5f)] public float radius;
        /// <summary>
        /// With the defaults the field's centre sits 0.6 m ahead and its 0.3 m radius reaches from
        /// 0.3 m to 0.9 m along the shot line.
        /// </summary>
        [Tooltip("How far ahead of the cue ball, along the shot, the field is centred (m).")]
        [Range(0f, 1.5f)] public float distance;
        [Tooltip("Simulated seconds the fire burns.")]
        [Range(0.5f, 10f)] public float lifetime;
        [Tooltip("Push away from the fire's centre at full intensity (m/s).")]
        [Range(0f, 2f)] public float impulse;
        [Tooltip("Largest turn of a ball's path at full intensity (degrees).")]
        [Range(0f, 60f)] public float deflectDegrees;
        /// <summary>
        /// With interval 0.3 s and maxHitsPerBall 3, a ball staying in the fire gets at most three
        /// pushes spanning 0.6 s, well inside the 3.5 s lifetime.
        /// </summary>
        [Tooltip("Seconds before the same ball can be pushed again.")]
        [Range(0.05f, 2f)] public float interval;
        [Tooltip("Most pushes one ball can get from one fire.")]
        [Range(1, 10)] public int maxHitsPerBall;
    }

    /// <summary>
    /// Multipliers/flags an ability applies while active.
    /// </summary>
    [Serializable]
    public struct AbilityEffects
    {
        /// <summary>The neutral block (identity multipliers, no visual).</summary>
        public static AbilityEffects Neutral => new AbilityEffects
        {
            powerMultiplier = 1f,
            spinMultiplier = 1f,
            guideMultiplier = 1f,
            presentationSpeed = 1f,
        };

        /// <summary>
        /// Neutral sets the four float multipliers to 1 because a default-constructed block would
        /// hold them at 0, below every Range minimum here. guideExtraRebounds stays 0 and visual at
        /// its default.
        /// </summary>
        [Tooltip("Shot speed multiplier (still capped by the physics max speed).")]
        [Range(1f, 1.5f)] public float powerMultiplier;
        [Tooltip("Spin multiplier for the shot. Needs the spin model (sliding friction > 0, spin strength > 0).")]
        [Range(1f, 2f)] public float spinMultiplier;
        [Tooltip("Aiming-guide length multiplier (visual; the guide stays a true prediction).")]
        [Range(1f, 3f)] public float guideMultiplier;
        [Tooltip("Extra cushion rebounds the guide draws.")]
        [Range(0, 2)] public int guideExtraRebounds;
        [Tooltip("Playback speed of YOUR OWN shot while active (1 = normal). Presentation only: the simulation result is identical.")]
        [Range(0.1f, 1f)] public float presentationSpeed;
        public AbilityVisual visual;
    }

    /// <summary>
    /// An activated cue-ball ability.
    /// </summary>
    [Serializable]
    public sealed class AbilityDefinition
    {
        /// <summary>
        /// The key that a cue's abilityId and the player's unlocked-ability list refer to.
        /// </summary>
        public string id;
        public string displayName;
        [TextArea(2, 4)] public string description;
        public AbilityActivation activation;
        [Tooltip("Timed abilities: how long they last (seconds).")]
        [Min(0f)] public float durationSeconds;
        [Tooltip("Uses per match (0 = unlimited, cooldown permitting).")]
        [Min(0)] public int maxUsesPerMatch;
        /// <summary>
        /// Summary prints this count and writes "shot" only when it is exactly 1.
        /// </summary>
        [Tooltip("How many of your own shots must pass before it can be used again (counted after it is used up).")]
        [Min(0)] public int cooldownTurns = 2;
        [Tooltip("Whether a Cooldown Reset item may clear this ability's cooldown.")]
        public bool resettable = true;
        public AbilityTarget target;
        /// <summary>
        /// Pairs with spinMultiplier, whose tooltip names the same spin-model requirement.
        /// </summary>
        [Tooltip("Can't be used unless the spin model is on.")]
        public bool requiresSpin;
        [Tooltip("Its cooldown carries over a re-rack or a new match in the same session (so a reset can't make it ready early).")]
        public bool cooldownCarriesOver;
        [Tooltip("Can be used at any moment of a match (either player's turn, balls moving), not only on your own turn.")]
        public bool anytime;
        /// <summary>
        /// Picks which one of the five settings blocks below applies. Per their tooltips, the
        /// others go unused.
        /// </summary>
        public BoardEffect board;
        [Tooltip("Dragon's Wrath fire field (used when board = FireField).")]
        public FireFieldSettings fire = FireFieldSettings.Default;
        [Tooltip("Poison Trail (used when board = PoisonTrail).")]
        public PoisonTrailSettings poison = PoisonTrailSettings.Default;
        [Tooltip("Desert Drift (used when board = DesertDrift).")]
        public DesertDriftSettings drift = DesertDriftSettings.Default;
        [Tooltip("Smoke Bomb (used when board = SmokeBomb).")]
        public SmokeBombSettings smoke = SmokeBombSettings.Default;
        [Tooltip("Anchor Drop (used when board = AnchorDrop): a mid-shot stop and redirect.")]
        public AnchorDropSettings anchor = AnchorDropSettings.Default;
        /// <summary>
        /// Starts from Neutral so a new definition changes no power, spin, guide or playback speed
        /// until edited.
        /// </summary>
        public AbilityEffects effects = AbilityEffects.Neutral;

        /// <summary>True for next-shot abilities whose effect is on the aiming guide (longer guide or extra rebounds).</summary>
        public bool TakesEffectWhenArmed => activation == AbilityActivation.NextShot
                                            && (effects.guideMultiplier > 1.001f
                                                || effects.guideExtraRebounds > 0);

        /// <summary>Menu/tooltip summary.</summary>
        public string Summary
        {
            get
            {
                // NextShot reads "your turn" when TakesEffectWhenArmed holds. That check uses a
                // 1.001 threshold, so a guide multiplier left at exactly 1 does not count. Every
                // activation other than NextShot and Targeted shows its duration: 2.5 gives "2.5
                // s" and 3 gives "3 s".
                string when = activation switch
                {
                    AbilityActivation.NextShot => TakesEffectWhenArmed ? "your turn" : "next shot",
                    AbilityActivation.Targeted => "instant",
                    _ => $"{durationSeconds:0.#} s",
                };
                // Left empty when maxUsesPerMatch is 0, the unlimited case.
                string uses = maxUsesPerMatch > 0 ? $", {maxUsesPerMatch}x per match" : "";
                // With cooldownTurns 1 and maxUsesPerMatch 2 the tail reads "(next shot, cooldown
                // 1 shot, 2x per match, activation: free)". A cooldown of 0 prints "0 shots".
                return $"{displayName}: {description} ({when}, cooldown {cooldownTurns} shot{(cooldownTurns == 1 ? "" : "s")}{uses}, activation: free)";
            }
        }
    }
}
