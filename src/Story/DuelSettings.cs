using System;
using UnityEngine;

namespace ElteRel.Story
{
    /// <summary>
    /// One level's Showdown rules (a timing contest for the next turn).  Off by default.
    /// </summary>
    [Serializable]
    public sealed class DuelSettings
    {
        /// <summary>
        /// With this off the scheduler never reports a Showdown as available, whatever the other
        /// fields say.
        /// </summary>
        [Tooltip("The level has Showdowns at all.")] public bool enabled;
        [Min(2), Tooltip("A Showdown becomes available every this many turns (a turn = the table passing from one player to the other).")]
        public int everyTurns = 4;
        [Tooltip("Explain the Showdown before the first one of the match (and wait for the player).")]
        public bool tutorial;
        [Range(0f, 1f), Tooltip("Chance the character calls an available Showdown at a turn start it may use (else it waits for a later one).")]
        public float challengeChance = 1f;
        [Tooltip("Smart: call it at the start of the player's turn when the player is level or ahead (to take the table back), rarely otherwise.")]
        public bool strategic;

        [Header("The character's own timing (controlled randomness; never touches the player's meter)")]
        [Range(0f, 0.5f), Tooltip("How far from the zone's centre the character stops, on average (standard deviation, fraction of the bar).")]
        public float aiError = 0.15f;
        [Range(0f, 1f), Tooltip("Chance the character fumbles outright (stops nowhere near).")]
        public float aiMissChance = 0.1f;

        [Header("The meter (the same for both)")]
        [Range(0.3f, 2f), Tooltip("Seconds for the marker to cross the bar once (it goes back and forth).")]
        public float sweepSeconds = 0.8f;
        [Range(0.03f, 0.25f), Tooltip("Half the gold zone's width (fraction of the bar).")]
        public float zoneHalfWidth = 0.08f;
        [Range(1, 6), Tooltip("Passes before an untouched meter counts as a miss.")]
        public int maxSweeps = 3;

        public DuelSettings Clone()
        {
            // Every field is a value type, so this shallow copy is fully independent of the
            // original.
            return (DuelSettings)MemberwiseClone();
        }

        /// <summary>
        /// The Showdown settings for a level (1..6): off in L1, challenges from L2,
        /// strategic from L3, as the character's timing sharpens.
        /// </summary>
        public static DuelSettings ForLevel(int level)
        {
            // Levels outside 1..6 get the nearest end's settings, which keeps the index below
            // within 0..5.
            level = Mathf.Clamp(level, 1, 6);
            // Each table holds six entries indexed by level - 1. As the level rises, the error and
            // miss chance fall, the sweep quickens and the zone narrows.
            float[] error = { 0.22f, 0.16f, 0.115f, 0.085f, 0.065f, 0.05f };
            float[] miss = { 0.20f, 0.15f, 0.10f, 0.07f, 0.05f, 0.04f };
            float[] sweep = { 0.95f, 0.9f, 0.85f, 0.8f, 0.75f, 0.7f };
            float[] half = { 0.100f, 0.090f, 0.080f, 0.070f, 0.065f, 0.060f };
            return new DuelSettings
            {
                enabled = level >= 2,
                everyTurns = 4,
                tutorial = level == 2,
                challengeChance = new[] { 0f, 0.6f, 0.7f, 0.85f, 0.9f, 1f }[level - 1],
                strategic = level >= 3,
                aiError = error[level - 1],
                aiMissChance = miss[level - 1],
                sweepSeconds = sweep[level - 1],
                zoneHalfWidth = half[level - 1],
                maxSweeps = 3,
            };
        }
    }

    /// <summary>
    /// Decides when a Showdown is available and when the character calls one — pure,
    /// so the rules are testable without a match: a turn = the table passing once from
    /// one player to the other; every <see cref="DuelSettings.everyTurns"/> turns
    /// allow; a hold defers a full interval; the character may challenge at most once
    /// per turn, and a Showdown never nests inside another.
    /// </summary>
    public sealed class DuelScheduler
    {
        private readonly DuelSettings settings;
        private int turns;
        /// <summary>
        /// -1 marks "no turn considered yet", so the first turn id is checked.
        /// </summary>
        private int consideredAt = -1;

        public DuelScheduler(DuelSettings settings)
        {
            // Null gives defaults with enabled false, so the scheduler stays off instead of
            // throwing.
            this.settings = settings ?? new DuelSettings();
        }

        public bool Enabled => settings.enabled;

        /// <summary>May a Showdown happen at a turn start right now?</summary>
        public bool Available => settings.enabled && turns >= Mathf.Max(2, settings.everyTurns);

        /// <summary>Turns until the next Showdown is available (for the "later" tooltip).</summary>
        public int TurnsUntil => Mathf.Max(0, Mathf.Max(2, settings.everyTurns) - turns);

        /// <summary>Showdowns held this match (the match ledger's record).</summary>
        public int Held { get; private set; }

        /// <summary>A turn passed (the table changed hands).</summary>
        public void OnTurnPassed() { turns++; }

        /// <summary>The player held: a full interval before the next one.</summary>
        public void OnHeld()
        {
            // Counting restarts from zero. With everyTurns 4, four more OnTurnPassed calls are
            // needed before Available is true again.
            turns = 0;
            Held++;
        }

        /// <summary>A new match (or a new session part of one).</summary>
        public void Reset()
        {
            turns = 0;
            // Cleared so a turn id reused in the new match is considered again. Held is left as it
            // is.
            consideredAt = -1;
        }

        /// <summary>
        /// Should the character call a Showdown at this turn start?  Checked at most once
        /// per distinct turn id; never when a Showdown is already awaiting its answer.
        /// </summary>
        public bool ShouldChallenge(int turnId, DuelBlock block, bool playerTurn, bool playerLevelOrAhead, System.Random rng)
        {
            // The turn is stamped only after these gates pass. A turn refused because nothing was
            // available yet, or a Showdown was pending, can be checked again under the same id.
            if (!Available || block != DuelBlock.None || consideredAt == turnId) return false;
            // The turn is stamped before the roll, so a failed roll is not retried for the same
            // turn.
            consideredAt = turnId;
            if (settings.strategic)
            {
                // Mostly at the start of the player's turn when the player is level or
                // ahead (taking the table back); rarely otherwise.
                float chance = playerTurn && playerLevelOrAhead ? settings.challengeChance : settings.challengeChance * 0.25f;
                // With challengeChance 0.8, the chance is 0.8 on the player's turn when the player
                // is level or ahead, else 0.2.
                return rng.NextDouble() < chance;
            }
            // NextDouble is in [0, 1), so 0 never challenges and 1 always does.
            return rng.NextDouble() < settings.challengeChance;
        }
    }

    /// <summary>
    /// One finished Showdown: both timings and the verdict.  Pure values — the match's
    /// turn bookkeeping applies the verdict.
    /// </summary>
    public readonly struct DuelResult
    {
        public readonly float PlayerError;      // fraction of the bar from the zone's centre
        public readonly float CharacterError;
        public readonly int Winner;             // the table's player index
        public readonly bool Tie;               // within TieMargin, or a double miss: the turn holder wins
        public readonly bool PlayerHitZone;     // neither miss
        public readonly bool CharacterHitZone;

        public DuelResult(float playerError, float characterError, int winner, bool tie, bool playerHit, bool characterHit)
        {
            PlayerError = playerError;
            CharacterError = characterError;
            Winner = winner;
            Tie = tie;
            PlayerHitZone = playerHit;
            CharacterHitZone = characterHit;
        }
    }

    /// <summary>
    /// The meter's pure arithmetic (testable headless): where the marker is when time
    /// passes, and which of two timings is better — a miss (no stop inside the bar) is
    /// worse than any in-bar stop; within <see cref="TieMargin"/> of each other the
    /// turn's holder wins.
    /// </summary>
    public static class DuelJudge
    {
        /// <summary>Errors closer than this are a tie (the table's holder wins).</summary>
        public const float TieMargin = 0.01f;

        /// <summary>The centre band's width, as a fraction of the zone's half-width — the "perfect" band.</summary>
        public const float PerfectFraction = 0.2f;

        /// <summary>A miss is worse than being anywhere in the bar.</summary>
        public const float Miss = 1f;

        /// <summary>Is an error inside the centre band (a perfect stop)?</summary>
        public static bool IsPerfect(float error, float zoneHalfWidth)
        {
            // With zoneHalfWidth 0.08, a perfect stop is within 0.016 of the centre.
            return error <= zoneHalfWidth * PerfectFraction;
        }

        /// <summary>
        /// Sweep position for an elapsed time: 0..1..0..1 over <paramref name="sweepSeconds"/>
        /// per lap (the marker goes back and forth).
        /// </summary>
        public static float MeterPosition(float seconds, float sweepSeconds)
        {
            // Repeat over 2 gives a triangle wave. The 0.05 floor avoids dividing by zero, and
            // negative time counts as 0. Example: 1.2 s at 0.8 s per pass gives x = 1.5, which
            // mirrors to 0.5 on the way back.
            float x = Mathf.Repeat(Mathf.Max(0f, seconds) / Mathf.Max(0.05f, sweepSeconds), 2f);
            // The second half of each lap runs the marker back from 1 to 0.
            return x <= 1f ? x : 2f - x;
        }

        /// <summary>The auto zone's centre for a pass (away from the edges so it is always winnable).</summary>
        public static float ZoneCenter(System.Random rng)
        {
            // The centre falls in 0.30..0.70, so even the widest zone (half-width 0.25) stays
            // within 0.05..0.95.
            return 0.30f + 0.40f * (float)rng.NextDouble();
        }

        /// <summary>A stop's error from the zone's centre; a timeout counts as a miss.</summary>
        public static float Error(float stop, float zoneCenter)
        {
            // A negative stop is a timeout. An in-bar stop is at most 0.70 from any centre, so
            // Miss (1) is always worse.
            return stop < 0f ? Miss : Mathf.Abs(stop - zoneCenter);
        }

        public static bool InZone(float error, float zoneHalfWidth)
        {
            return error <= zoneHalfWidth;
        }

        /// <summary>
        /// The character's stop for a pass: usually near the centre (controlled
        /// randomness — the error magnitude and miss chance are the fairness levers),
        /// sometimes a fumble, never an unplaceable one.
        /// </summary>
        public static float CharacterStop(DuelSettings s, float zoneCenter, System.Random rng)
        {
            // -1 is the same value a timeout uses, so Error scores a fumble as Miss.
            if (rng.NextDouble() < s.aiMissChance) return -1f;
            // 1 - NextDouble lies in (0, 1], so Log never sees 0. Box–Muller turns two uniforms
            // into one standard normal value.
            double u1 = 1.0 - rng.NextDouble();
            double u2 = rng.NextDouble();
            float gaussian = (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2));
            // Clamping keeps a non-fumble inside the bar, so it is never scored as a miss. With
            // aiError 0.15, about two thirds of stops land within 0.15 of the centre.
            return Mathf.Clamp01(zoneCenter + gaussian * s.aiError);
        }

        public static DuelResult Decide(float playerError, float characterError, float zoneHalfWidth, int player, int character, int turnHolder)
        {
            // Two misses differ by 0, so a double miss is a tie and the turn holder keeps the
            // table.
            bool tie = Mathf.Abs(playerError - characterError) <= TieMargin;
            // Outside a tie, the player wins only with a strictly smaller error.
            int winner = tie ? turnHolder : playerError < characterError ? player : character;
            // Miss (1) exceeds any allowed half-width (at most 0.25), so a missed stop never
            // counts as in the zone.
            return new DuelResult(playerError, characterError, winner, tie, InZone(playerError, zoneHalfWidth), InZone(characterError, zoneHalfWidth));
        }
    }
}
