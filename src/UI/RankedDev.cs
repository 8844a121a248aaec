using System;
using ElteRel.Net;
using ElteRel.Progression;
using ElteRel.Story;

namespace ElteRel.UI
{
    /// <summary>
    /// Developer mode's stand-in for the server's leaderboard: a board of simulated players built on
    /// this device, with you placed among them, so the leaderboard screens can be looked at while
    /// developer mode keeps the game offline. Nothing here is sent anywhere, and the same page is
    /// the same every time.
    /// </summary>
    public static class RankedDev
    {
        /// <summary>Players on the simulated board, you included, and your place on it.</summary>
        const int Players = 120;
        const int YourPosition = 37;

        static readonly string[] Names =
        {
            "CueBallWizard", "PocketRocket", "EightBallEmma", "BankShotBo", "ChalkDust", "RailRider",
            "SideSpinSam", "CornerPocket", "BreakMaster", "FeltFox", "MasseMarco", "SafetyFirst",
            "DoubleKiss", "StopShotSue", "LongPotLiam", "ClothCat", "DrawShotDan", "KickShotKai",
        };

        /// <summary>One page of the simulated board, as the server's /v1/leaderboard would send it.</summary>
        public static RankedClient.LeaderboardReply PreviewLeaderboard(int offset, int limit)
        {
            offset = Math.Max(0, offset);
            int end = Math.Min(Players, offset + Math.Max(0, limit));
            var you = Entry(YourPosition);
            var entries = new RankedClient.Entry[Math.Max(0, end - offset)];
            for (int i = 0; i < entries.Length; i++)
                entries[i] = offset + i + 1 == YourPosition ? you : Entry(offset + i + 1);
            // Your simulated entry stands in for your own, as the default board's reply does online.
            RankedClient.SetSimulated(you);
            return new RankedClient.LeaderboardReply { total = Players, entries = entries, you = you };
        }

        /// <summary>
        /// The player at a position. Rating, games and wins fall with the position, so the board
        /// reads in order on every tab; the rest varies by a fixed seed per position.
        /// </summary>
        static RankedClient.Entry Entry(int position)
        {
            var random = new Random(position * 7919);
            int elo = 2150 - position * 11 - random.Next(0, 6);
            int games = Math.Max(12, 320 - position * 2 - random.Next(0, 20));
            float rate = 0.72f - position * 0.0025f + random.Next(-3, 4) * 0.005f;
            int wins = Math.Max(0, (int)Math.Round(games * rate));
            var rank = RankInfo.Of(elo, games);
            var e = new RankedClient.Entry
            {
                position = position, elo = elo, games = games, wins = wins, losses = games - wins,
                tier = rank.Tier.ToString().ToLowerInvariant(), division = rank.Division,
            };
            if (position == YourPosition)
            {
                e.id = AccountClient.LoggedIn ? AccountClient.PlayerId : "dev-you";
                e.name = PlayerDataService.Data.displayName;
                e.pfp = PlayerDataService.Data.pfp;
            }
            else
            {
                e.id = "dev-sim-" + position;
                e.name = Names[position % Names.Length] + (position > Names.Length ? (position / Names.Length).ToString() : "");
                e.pfp = PfpCatalog.Basics[position % PfpCatalog.Basics.Length];
            }
            return e;
        }
    }
}
