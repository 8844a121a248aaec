using UnityEngine;
using ElteRel.Game;

namespace ElteRel.Progression
{
    /// <summary>
    /// Gold won against Mr Pool on local play.
    ///
    /// The reward is the contest level's own configured range, lerped by how
    /// much of Mr Pool's group was still standing when the player won: no
    /// balls left pays the floor of the range, all seven left pays the top.
    /// Losses are a flat per-level token.
    /// </summary>
    public static class MatchRewardRules
    {
        /// <summary>The group's starting size.</summary>
        public const int GroupSize = 7;
        /// <summary>For reference: the flat online win grant.</summary>
        public const int OnlineWinGold = 1000;
        /// <summary>
        /// MatchTicket refuses to pay until the human has taken at least this many shots.
        /// </summary>
        public const int MinHumanShots = 1;

        /// <summary>
        /// The gold a local contest level pays, by the level's own config.
        /// botBallsLeft counts Mr Pool's unpotted balls (0-7). Pure: no side effects.
        /// </summary>
        public static int Calculate(DifficultyProfile level, MatchResult result, int botBallsLeft)
        {
            if (level == null) return 0;
            // Any result other than a win pays the loss token, and a negative configured token
            // pays 0.
            if (result != MatchResult.Win) return Mathf.Max(0, level.lossReward);

            // Example: range 100–400 with 3 balls left gives 3/7 ≈ 0.43, so 100 + 300 × 0.43 ≈
            // 228.6, rounded to 229. Values outside 0–7 are clamped first.
            float cleared = Mathf.Clamp(botBallsLeft, 0, GroupSize)
                            / (float)GroupSize;
            return Mathf.RoundToInt(Mathf.Lerp(level.winRewardMin,
                level.winRewardMax, cleared));
        }

        /// <summary>
        /// Same as above, resolving the difficulty's configured level.
        /// </summary>
        public static int Calculate(Difficulty difficulty, MatchResult result, int botBallsLeft)
            => Calculate(DifficultyConfig.Get(difficulty), result, botBallsLeft);

        /// <summary>Short, panel-sized explanation, e.g. for the results panel.</summary>
        public static string Breakdown(DifficultyProfile level, MatchResult result, int botBallsLeft)
        {
            if (level == null) return "";
            int range = Calculate(level, result, botBallsLeft);
            if (result != MatchResult.Win)
                return range > 0 ? $"{level.displayName} loss: {range}"
                                 : $"{level.displayName}: losses pay no Gold";
            // Clamped the same way as in Calculate, so the shown count matches the amount paid.
            int left = Mathf.Clamp(botBallsLeft, 0, GroupSize);
            return $"{level.displayName} win ({level.RewardRangeText}): " +
                   $"bot had {left}/{GroupSize} balls left = {range}";
        }
    }
}
