using UnityEngine;
using ElteRel.Game;
using ElteRel.Game.Abilities;

namespace ElteRel.Story
{
    /// <summary>
    /// Story progression tiers. Levels 1-4 are normal progression. Level 5 is
    /// Extreme Challenge. Level 6 and up (Final Boss) is the mastery finale.
    /// </summary>
    public static class StoryStandards
    {
        /// <summary>
        /// Levels 1-4 are Main, level 5 alone is the Extreme Challenge, and 6 and above are the
        /// Final Boss.
        /// </summary>
        public const int EliteLevel = 5;
        public const int MasterLevel = 6;
        public const int MainLevels = 4;

        public const string ExtremeTier = "Extreme Challenge";
        public const string FinalBossTier = "Final Boss";

        public enum LevelKind { Main, ExtremeChallenge, FinalBoss }

        /// <summary>
        /// A null level and any number of 4 or below, including zero or negative, count as Main.
        /// </summary>
        public static LevelKind Kind(StoryLevel level)
        {
            if (level == null) return LevelKind.Main;
            if (level.number <= MainLevels) return LevelKind.Main;
            // With MasterLevel at 6, only level 5 reaches this branch.
            if (level.number < MasterLevel) return LevelKind.ExtremeChallenge;
            return LevelKind.FinalBoss;
        }

        public static bool IsOptional(StoryLevel level) => Kind(level) != LevelKind.Main;

        /// <summary>
        /// Story chapters play with every better-play option on: the table hazard (when
        /// the chapter has one) and character abilities. Hazard levels only ever rise;
        /// character abilities are always switched on here.
        /// </summary>
        public static void ApplyProgression(StoryChapter chapter)
        {
            if (chapter == null) return;
            bool hazard = chapter.stage != null && !string.IsNullOrEmpty(chapter.stage.hazard);

            foreach (StoryLevel level in chapter.levels)
            {
                if (level == null) continue;
                // The hazard only rises to the level number. Level 3 with hazardLevel 1 becomes 3,
                // and an existing 5 stays 5. This applies only when the stage names a hazard.
                if (hazard) level.hazardLevel = Mathf.Max(level.hazardLevel, level.number);
                level.characterAbility = true;
            }
        }

        /// <summary>
        /// Story opponents reason on the shared game engine. Level 5 is a disciplined
        /// technical professional. Level 6 and up is the refinement finale: the
        /// strongest technical reasoning, designed to challenge strong players.
        /// Returns null below the elite level, so main-level profiles stay untouched.
        /// </summary>
        public static DifficultyProfile Floor(int level)
        {
            // Each call builds a new profile, so a caller that edits the result never changes a
            // later floor.
            switch (level)
            {
                case EliteLevel: return new DifficultyProfile
                {
                    botAimErrorDegrees = 0.24f, botPowerErrorPercent = 1.3f,
                    botPotCandidates = 20, botPositionPlay = true, botPositionWeight = 1.4f,
                    botSafetyPlay = true, botSafetyWeight = 1.2f, botCueControl = true,
                    botDecisionNoise = 3f, botHastyChance = 0.02f,
                    botShotConfidence = true, botRecovery = true, botLookAhead = true,
                };
                case MasterLevel: return new DifficultyProfile
                {
                    // Technical finale: exceptional execution with only minor error.
                    botAimErrorDegrees = 0.16f, botPowerErrorPercent = 1.0f,
                    botPotCandidates = 24, botPositionPlay = true, botPositionWeight = 1.6f,
                    botSafetyPlay = true, botSafetyWeight = 1.4f, botCueControl = true,
                    botDecisionNoise = 1.5f, botHastyChance = 0f,
                    botShotConfidence = true, botRecovery = true, botLookAhead = true,
                };
                // Levels above 6 reuse the level 6 floor. Anything below 5 gets null, which Apply
                // treats as "leave alone".
                default: return level > MasterLevel ? Floor(MasterLevel) : null;
            }
        }

        /// <summary>
        /// Raises the extreme levels to their floor and layers escalating ability use
        /// on top: more shields, smarter breakers, more cursing, and strategic smoke
        /// and anchor timing.
        /// </summary>
        public static void Apply(StoryCatalog catalog)
        {
            if (catalog == null) return;
            foreach (StoryChapter chapter in catalog.chapters)
            {
                if (chapter == null) continue;
                // Hazard and ability switches are set for every level. The difficulty floor below
                // then changes only levels 5 and up.
                ApplyProgression(chapter);
                foreach (StoryLevel level in chapter.levels) Apply(level);
            }
        }

        public static void Apply(StoryLevel level)
        {
            DifficultyProfile floor = level != null ? Floor(level.number) : null;
            // A null level or one below the elite level keeps its tier, skill and abilities
            // untouched.
            if (floor == null) return;
            level.tier = level.number >= MasterLevel ? FinalBossTier : ExtremeTier;
            DifficultyProfile p = level.skill ?? (level.skill = new DifficultyProfile());

            // Strictly at least the level floor, only when the old profile was weaker.
            p.botAimErrorDegrees = Mathf.Min(p.botAimErrorDegrees, floor.botAimErrorDegrees);
            p.botPowerErrorPercent = Mathf.Min(p.botPowerErrorPercent, floor.botPowerErrorPercent);
            p.botPotCandidates = Mathf.Max(p.botPotCandidates, floor.botPotCandidates);
            p.botPositionPlay = true;
            p.botPositionWeight = Mathf.Max(p.botPositionWeight, floor.botPositionWeight);
            p.botSafetyPlay = true;
            p.botSafetyWeight = Mathf.Max(p.botSafetyWeight, floor.botSafetyWeight);
            p.botCueControl = true;
            p.botDecisionNoise = Mathf.Min(p.botDecisionNoise, floor.botDecisionNoise);
            p.botHastyChance = Mathf.Min(p.botHastyChance, floor.botHastyChance);
            p.botShotConfidence = p.botRecovery = p.botLookAhead = true;
            // Smart shots are always off for these tiers, whatever the old profile allowed.
            p.smartShotAllowed = false;

            BotAbilityPolicy policy = level.abilities ?? (level.abilities = BotAbilityPolicy.Classic());
            bool finale = level.number >= MasterLevel;

            // Level 5 has at least 2 shields and the finale at least 3. A level that already has 4
            // keeps 4.
            policy.shields = Mathf.Max(policy.shields, finale ? 3 : 2);
            policy.shieldChance = 1f;
            policy.shieldOnThreat = true;
            policy.abilitySituational = true;
            policy.breakerSmart = true;
            policy.breakerChance = Mathf.Max(policy.breakerChance, finale ? 0.85f : 0.75f);
            // Reaction time only shortens: 0.85 s at level 5, 0.75 s at the finale.
            policy.reactionSeconds = Mathf.Min(policy.reactionSeconds, finale ? 0.75f : 0.85f);
            policy.curseSmart = true;
            policy.trailChance = Mathf.Max(policy.trailChance, finale ? 0.95f : 0.85f);
            policy.driftChance = Mathf.Max(policy.driftChance, finale ? 0.95f : 0.85f);
            policy.driftStrength = Mathf.Max(policy.driftStrength, finale ? 1f : 0.9f);

            // Only levels that already use smoke automatically get strategic timing. An interval
            // of 0 or less counts as unset and takes the default. A 6-turn interval becomes 4 (3
            // at the finale), and 2 stays 2.
            if (policy.smokeAuto)
            {
                policy.smokeStrategic = true;
                policy.smokeEveryTurns = policy.smokeEveryTurns > 0
                    ? Mathf.Min(policy.smokeEveryTurns, finale ? 3 : 4)
                    : (finale ? 3 : 4);
            }
            if (policy.anchorAuto)
            {
                policy.anchorStrategic = true;
                // Anchor timing is capped at 3 turns on both tiers.
                policy.anchorEveryTurns = policy.anchorEveryTurns > 0
                    ? Mathf.Min(policy.anchorEveryTurns, 3) : 3;
            }
        }
    }
}
