/*
 * Holds the ranked tuning values and turns an Elo rating plus games played into a tier, division,
 * progress and points to the next division. RankInfo.Of reads its thresholds from a RankedConfig,
 * Current by default; Elo computes expected scores and rating changes on its own.
 */
using UnityEngine;

namespace ElteRel.Progression
{
    [System.Serializable]
    public sealed class RankedConfig
    {
        public static RankedConfig Current { get; set; } = new RankedConfig();

        public int startElo = 800, k = 24, provisionalK = 32, provisionalGames = 15;
        public int silver = 1000, gold = 1400, diamond = 1900, diamondMinGames = 30, divisions = 3;
        public int searchRange = 100, widenEvery = 5, widenBy = 50, maxRange = 600;
        public int minRatedSeconds = 60, reportWait = 90, disconnectGrace = 60;
        public int pairDailyRated = 3;

        /// <summary>
        /// With the defaults, a player with 14 games gets provisionalK 32 and one with 15 games
        /// gets k 24.
        /// </summary>
        public int KFor(int games) => games >= provisionalGames ? k : provisionalK;

        /// <summary>The minimum rating of each tier. Division thresholds are
        /// derived by splitting the span these floors carve out.</summary>
        public int Floor(RankTier tier) => tier switch
        {
            RankTier.Silver => silver,
            RankTier.Gold => gold,
            RankTier.Diamond => diamond,
            _ => 0,
        };

        /// <summary>
        /// The range widens in whole steps: at 12 seconds, (int)(12/5) = 2, so 100 + 2*50 = 200. It
        /// reaches maxRange 600 at 50 seconds; widenEvery 0 turns widening off.
        /// </summary>
        public int SearchRange(float seconds) =>
            Mathf.Min(maxRange, searchRange + (widenEvery > 0 ? (int)(seconds / widenEvery) * widenBy : 0));
    }

    public readonly struct RankInfo
    {
        public readonly RankTier Tier;
        public readonly int Division; // 0 only for Diamond
        public readonly int Elo, ToNext;
        public readonly float Progress;
        public readonly bool DiamondPending; // Diamond rating but too few games

        public RankInfo(RankTier tier, int division, int elo, float progress, int toNext, bool diamondPending)
        { Tier = tier; Division = division; Elo = elo; Progress = progress; ToNext = toNext; DiamondPending = diamondPending; }

        /// <summary>"Bronze I".."Gold III", "Diamond"</summary>
        public string Label => Tier == RankTier.Diamond ? "Diamond" : $"{Tier} {Roman(Division)}";

        public static string Roman(int d) => d switch { 1 => "I", 2 => "II", 3 => "III", 4 => "IV", 5 => "V", _ => "" };

        public static RankInfo Of(int elo, int games, RankedConfig c = null)
        {
            c = c ?? RankedConfig.Current;
            elo = Mathf.Max(0, elo);
            // Diamond needs both the rating and diamondMinGames; a Diamond-level rating with fewer
            // games falls through and comes back as Gold division 1 with DiamondPending set.
            if (elo >= c.diamond && games >= c.diamondMinGames)
                return new RankInfo(RankTier.Diamond, 0, elo, 1f, 0, false);

            var tier = elo < c.gold ? (elo < c.silver ? RankTier.Bronze : RankTier.Silver) : RankTier.Gold;
            // The upper bound is the next tier's floor, and Gold's is the diamond threshold:
            // Bronze spans 0 to 1000 with the defaults.
            int lo = c.Floor(tier), hi = tier == RankTier.Gold ? c.diamond : c.Floor((RankTier)((int)tier + 1));
            var divisions = Mathf.Max(1, c.divisions);
            float span = Mathf.Max(1f, (hi - lo) / (float)divisions);
            if (elo >= c.diamond)
                return new RankInfo(RankTier.Gold, 1, elo, 1f, 0, true);

            int practiceIndex = Mathf.Clamp((int)((elo - lo) / span), 0, divisions - 1);
            float divLow = lo + practiceIndex * span;
            float progress = Mathf.Clamp01((elo - divLow) / span);
            // Ceiling: say how much more there is, and never 0
            // while there still is some.
            int needed = Mathf.Max(0, Mathf.CeilToInt(divLow + span - elo));
            return new RankInfo(tier, divisions - practiceIndex, elo, progress, needed, false);
        }

        public static RankTier Parse(string tier) => tier switch
        {
            "silver" => RankTier.Silver,
            "gold" => RankTier.Gold,
            "diamond" => RankTier.Diamond,
            _ => RankTier.Bronze,
        };

        public int CompareTo(RankInfo o) => Tier != o.Tier ? Tier.CompareTo(o.Tier) : o.Division.CompareTo(Division);
    }

    public static class Elo
    {
        /// <summary>
        /// A player 400 points above the opponent expects 1/(1+10^-1), about 0.909.
        /// </summary>
        public static double Expected(int player, int opponent) => 1.0 / (1.0 + System.Math.Pow(10, (opponent - player) / 400.0));

        /// <summary>
        /// With equal ratings, a win and k 24: 24 * (1 - 0.5) = 12. Rounding goes away from zero,
        /// so 0.5 becomes 1 and -0.5 becomes -1.
        /// </summary>
        public static int Change(int player, int opponent, double score, int k, double farm = 1.0) =>
            (int)System.Math.Round(k * (score - Expected(player, opponent)) * farm, System.MidpointRounding.AwayFromZero);
    }
}
