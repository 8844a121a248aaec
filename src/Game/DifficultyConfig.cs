/*
 * Holds the per-level settings for matches against the bot and serves them through one lazily
 * built, shared config. DifficultyConfig.Current either loads a designer asset from Resources as a
 * copy or falls back to a default instance. It then runs Normalize, which fills any null profile,
 * forces each profile's level to match its slot and clamps every value through
 * DifficultyProfile.Sanitize. Callers read a profile with Get or For, and any level other than
 * Easy or Hard resolves to the Normal profile. Override swaps the cached config, and ResetStatics
 * clears it when play mode starts, so the next read loads it again.
 */
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>Official difficulty levels for PvE matches, in display order (Easy, Normal, Hard).</summary>
    public static class Difficulties
    {
        /// <summary>
        /// The three levels in menu order; For maps each of them to its own profile slot.
        /// </summary>
        public static readonly Difficulty[] All =
        {
            Difficulty.Easy,
            Difficulty.Normal,
            Difficulty.Hard
        };
    }

    /// <summary>
    /// One difficulty level of the PvE opponents: bot skill, player help and
    /// gold rewards. Values are plain data; nothing here simulates or decides.
    /// </summary>
    [System.Serializable]
    public sealed class DifficultyProfile
    {
        /// <summary>
        /// Normalize overwrites this with the level of the slot that holds the profile, so an
        /// edited value here never moves a profile to another level.
        /// </summary>
        public Difficulty level;
        public string displayName = "";
        [TextArea(2, 4)] public string description = "";

        /// <summary>
        /// Sanitize clamps each numeric field below to the same bounds as its Range attribute.
        /// Values set from code or typed into a hand-edited asset therefore also end up in range.
        /// </summary>
        [Header("Bot skill")]
        [Tooltip("Random aim error of the bot (degrees, triangular distribution, deterministic per shot). 0 = perfect aim.")]
        [Range(0f, 6f)] public float botAimErrorDegrees = 0.6f;
        [Tooltip("Random power error of the bot (± percent of the planned power).")]
        [Range(0f, 30f)] public float botPowerErrorPercent;
        /// <summary>
        /// Sanitize clamps this to 1..24, so the count is at least one even if set to zero or less.
        /// </summary>
        [Tooltip("How many pot candidates (ball x pocket, best geometry first) the bot simulates before choosing.")]
        [Range(1, 24)] public int botPotCandidates = 12;
        [Tooltip("Minimum thinking time before the bot lines up (seconds).")]
        [Range(0f, 3f)] public float botThinkSeconds = 0.6f;

        [Header("Bot decisions (story levels tune these; 0 / 1 / off = the bot as it always played)")]
        [Tooltip("The bot also values where its cue ball stops: a shot that leaves another pot for it scores higher.")]
        public bool botPositionPlay;
        [Tooltip("How much a good leave (another clear pot for the bot next) counts, with position play on. 1 = standard.")]
        [Range(0f, 3f)] public float botPositionWeight = 1f;
        [Tooltip("With no pot available, the bot prefers a legal shot that leaves YOU no clear pot (a safety).")]
        public bool botSafetyPlay;
        [Tooltip("How much leaving YOU no clear pot counts, with safety play on. 1 = standard.")]
        [Range(0f, 3f)] public float botSafetyWeight = 1f;
        [Tooltip("The bot also tries each pot with follow and with stun (more options to place the cue ball). Needs the spin model.")]
        public bool botCueControl;
        [Tooltip("Imperfect judgement: random points added to each option's score (0 = it always picks its best evaluated option; a pot is worth ~100).")]
        [Range(0f, 120f)] public float botDecisionNoise;
        [Tooltip("Chance per turn that the bot only weighs its first couple of options (a hasty decision).")]
        [Range(0f, 1f)] public float botHastyChance;
        [Tooltip("High-percentage play: each pot is also tried slightly off line by the bot's OWN aim/power error (fixed offsets, never the real random draw); pots that only drop when perfect lose value, more so when a miss would leave the opponent open.")]
        public bool botShotConfidence;
        [Tooltip("Recovery: from a hard position (no good pot) the bot widens its search -- kicks and banks in many directions at two speeds -- and weighs safeties against risky pots instead of stopping at the first pot.")]
        public bool botRecovery;
        [Tooltip("Look-ahead: when the turn will pass, the bot judges how EASY the opponent's best reply would be (cut and distance), not only how many pots it leaves.")]
        public bool botLookAhead;

        [Header("Player")]
        [Tooltip("Visual only: how much of the predicted path the aiming guide draws (1 = standard). The prediction itself is the real simulation at every level.")]
        [Range(0.5f, 2f)] public float guideDetail = 1f;
        [Tooltip("The optional Double-Tap Smart Shot works at this level (it also has to be switched on in Settings; it is off by default).")]
        public bool smartShotAllowed;

        /// <summary>
        /// Sanitize keeps winRewardMin &lt;= winRewardMax &lt;= 100000 and 0 &lt;= lossReward &lt;=
        /// winRewardMin.
        /// </summary>
        [Header("Gold for a completed match against the bot")]
        [Tooltip("Gold for a win when the bot still had none of its group on the table (a close game).")]
        [Min(0)] public int winRewardMin = 100;
        [Tooltip("Gold for a win when the bot still had all seven of its group balls on the table (a dominant win).")]
        [Min(0)] public int winRewardMax = 200;
        [Tooltip("Gold for a completed loss. 0 by default: an Eight-Ball loss can be forced in one shot (pot the 8 early), so paying for losses would let anyone farm Gold.")]
        [Min(0)] public int lossReward;

        /// <summary>
        /// Equal bounds show a single amount: 100 and 100 give "100 Gold", while 50 and 100 give
        /// "50–100 Gold".
        /// </summary>
        public string RewardRangeText => winRewardMin == winRewardMax
            ? $"{winRewardMin} Gold"
            : $"{winRewardMin}–{winRewardMax} Gold";

        /// <summary>
        /// A shallow copy of all fields. Every field is a value type or a string, so editing the
        /// copy leaves the source profile unchanged.
        /// </summary>
        public DifficultyProfile Clone() => (DifficultyProfile)MemberwiseClone();

        /// <summary>Clamps every value into its documented range; a non-finite value becomes the fallback.</summary>
        public bool Sanitize()
        {
            // Both local functions capture this flag and set it when a clamped value differs from
            // its input. The return value tells the caller whether the profile was altered.
            bool changed = false;
            float F(float v, float lo, float hi, float fallback)
            {
                // NaN and infinities take the given fallback instead of going through Mathf.Clamp,
                // so a non-finite value never reaches a bound or stays NaN.
                float r = float.IsFinite(v) ? Mathf.Clamp(v, lo, hi) : fallback;
                // A non-finite input is replaced by a finite fallback, so it always compares
                // unequal here and marks the profile as changed.
                if (!r.Equals(v)) changed = true;
                return r;
            }
            int I(int v, int lo, int hi)
            {
                int r = Mathf.Clamp(v, lo, hi);
                if (r != v) changed = true;
                return r;
            }
            // The fallbacks match the field initializers. For example, an aim error of 9 becomes
            // 6, and a NaN aim error becomes 0.6.
            botAimErrorDegrees = F(botAimErrorDegrees, 0f, 6f, 0.6f);
            botPowerErrorPercent = F(botPowerErrorPercent, 0f, 30f, 0f);
            botPotCandidates = I(botPotCandidates, 1, 24);
            botThinkSeconds = F(botThinkSeconds, 0f, 3f, 0.6f);
            botPositionWeight = F(botPositionWeight, 0f, 3f, 1f);
            botSafetyWeight = F(botSafetyWeight, 0f, 3f, 1f);
            botDecisionNoise = F(botDecisionNoise, 0f, 120f, 0f);
            botHastyChance = F(botHastyChance, 0f, 1f, 0f);
            guideDetail = F(guideDetail, 0.5f, 2f, 1f);
            // Order matters here: the minimum is clamped first, then the maximum is raised to at
            // least that new minimum. For example, a min of 300 and a max of 200 end as 300 and
            // 300, and a lossReward of 400 is then capped at 300.
            winRewardMin = I(winRewardMin, 0, 100000);
            winRewardMax = I(winRewardMax, winRewardMin, 100000);
            // A loss never pays more than the smallest possible win.
            lossReward = I(lossReward, 0, winRewardMin);
            return changed;
        }
    }

    /// <summary>
    /// Designer-tunable custom difficulty asset for the PvE (bot) opponents.
    /// Optional data - when Resources/ElteRelDifficulty does not exist, the
    /// built-in defaults (the shipped Easy/Normal/Hard profiles) are used
    /// without any warning.
    /// </summary>
    [CreateAssetMenu(menuName = "ElteRel/Difficulty Config", fileName = "ElteRelDifficulty")]
    public sealed class DifficultyConfig : ScriptableObject
    {
        /// <summary>Resources path (without extension) tried at runtime, see the class comment.</summary>
        public const string ResourcePath = "ElteRelDifficulty";

        /// <summary>Normal is the standard bot; used when nothing selects a level.</summary>
        public const Difficulty Default = Difficulty.Normal;

        /// <summary>
        /// Each slot starts with its own fresh default profile. Deserializing an asset replaces
        /// these with the stored values, and a slot stored as null is refilled by Normalize.
        /// </summary>
        public DifficultyProfile easy = Defaults(Difficulty.Easy);
        public DifficultyProfile normal = Defaults(Difficulty.Normal);
        public DifficultyProfile hard = Defaults(Difficulty.Hard);

        /// <summary>
        /// Cache behind Current, set either by the first read or by Override.
        /// </summary>
        static DifficultyConfig current;

        /// <summary>The active config: tests override, otherwise Resources or defaults.</summary>
        public static DifficultyConfig Current
        {
            get
            {
                // Unity's bool conversion treats a destroyed config as missing, so a destroyed
                // cached or override config is replaced by a fresh lookup.
                if (current) return current;
                // A missing asset yields null and leads to CreateDefault, with no warning.
                var asset = Resources.Load<DifficultyConfig>(ResourcePath);
                // Instantiate copies the loaded asset, so Normalize and any runtime edits change
                // the copy and not the loaded asset.
                current = asset ? Instantiate(asset) : CreateDefault();
                // DontSave keeps this runtime object from being saved with a scene and from being
                // released by unused-asset unloading.
                current.hideFlags = HideFlags.DontSave;
                current.Normalize();
                return current;
            }
        }

        /// <summary>Makes a config active (runtime override, e.g. for tests); null restores the default lookup.</summary>
        public static void Override(DifficultyConfig config)
        {
            // Null clears the cache, so the next Current read loads again. A non-null config is
            // normalized in place, which alters the passed object itself.
            current = config;
            current?.Normalize();
        }

        /// <summary>A config holding the shipped default profiles.</summary>
        public static DifficultyConfig CreateDefault()
        {
            // CreateInstance runs the field initializers, so the new config already holds the
            // three default profiles.
            var c = CreateInstance<DifficultyConfig>();
            c.name = "ElteRelDifficulty (defaults)";
            return c;
        }

        /// <summary>
        /// Anything other than Easy or Hard, including an undefined enum value, falls through to
        /// the Normal profile.
        /// </summary>
        public DifficultyProfile For(Difficulty level) => level switch
        {
            Difficulty.Easy => easy,
            Difficulty.Hard => hard,
            _ => normal
        };

        /// <summary>
        /// Reads through Current, so the first call may load and normalize the config.
        /// </summary>
        public static DifficultyProfile Get(Difficulty level) => Current.For(level);

        /// <summary>Backfills missing profiles and clamps every value into its range.</summary>
        void Normalize()
        {
            // A null slot, for example from an asset saved without that entry, gets the built-in
            // default for its level.
            if (easy == null) easy = Defaults(Difficulty.Easy);
            if (normal == null) normal = Defaults(Difficulty.Normal);
            if (hard == null) hard = Defaults(Difficulty.Hard);
            // Each profile's level is forced to match its slot, whatever was stored in it.
            easy.level = Difficulty.Easy;
            normal.level = Difficulty.Normal;
            hard.level = Difficulty.Hard;
            // Clamps each profile in place; the changed flags are ignored here.
            easy.Sanitize();
            normal.Sanitize();
            hard.Sanitize();
        }

        /// <summary>The shipped defaults.</summary>
        public static DifficultyProfile Defaults(Difficulty level) => level switch
        {
            Difficulty.Easy => new DifficultyProfile
            {
                level = Difficulty.Easy,
                displayName = "Easy",
                description = "A relaxed bot that often misses. Longer aiming guide. Optional Double-Tap Smart Shot (Settings).",
                botAimErrorDegrees = 2.5f,
                botPowerErrorPercent = 12f,
                botPotCandidates = 5,
                botPositionPlay = false,
                botSafetyPlay = false,
                botThinkSeconds = 0.9f,
                guideDetail = 1.6f,
                smartShotAllowed = true,
                winRewardMin = 50,
                winRewardMax = 100
            },
            Difficulty.Hard => new DifficultyProfile
            {
                level = Difficulty.Hard,
                displayName = "Hard",
                description = "An accurate bot that plays position and safeties. Short aiming guide. Same rules and physics.",
                botAimErrorDegrees = 0.15f,
                botPowerErrorPercent = 2f,
                botPotCandidates = 20,
                botPositionPlay = true,
                botSafetyPlay = true,
                botThinkSeconds = 0.6f,
                guideDetail = 0.6f,
                smartShotAllowed = false,
                winRewardMin = 200,
                winRewardMax = 500
            },
            _ => new DifficultyProfile
            {
                level = Difficulty.Normal,
                displayName = "Normal",
                description = "The standard game: a competent bot and the standard aiming guide.",
                botAimErrorDegrees = 0.6f,
                botPowerErrorPercent = 0f,
                botPotCandidates = 12,
                botPositionPlay = false,
                botSafetyPlay = false,
                botThinkSeconds = 0.6f,
                guideDetail = 1f,
                smartShotAllowed = false,
                winRewardMin = 100,
                winRewardMax = 200
            }
        };

        // Drops the cached config when play mode starts without a domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => current = null;
    }
}
