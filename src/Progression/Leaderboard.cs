using System;
using System.Collections.Generic;
using ElteRel.Game;

namespace ElteRel.Progression
{
    /// <summary>
    /// One row of the on-device leaderboard. Values are honest win/played
    /// counters, overall and per difficulty.
    /// </summary>
    public readonly struct LeaderboardRow
    {
        /// <summary>
        /// Name is shown as given; for the player it is the stored display name, and for AI rows it
        /// carries the difficulty's display name.
        /// </summary>
        public readonly string Name;
        public readonly bool IsPlayer;
        public readonly int Wins;
        public readonly int Played;

        /// <summary>
        /// Indexed like Difficulties.All: each entry is (won, played) at that level, and AI rows
        /// fill only their own level's slot.
        /// </summary>
        public readonly (int won, int played)[] ByDifficulty;

        public LeaderboardRow(string name, bool isPlayer, int wins, int played, (int won, int played)[] byDifficulty)
        {
            Name = name;
            IsPlayer = isPlayer;
            Wins = wins;
            Played = played;
            ByDifficulty = byDifficulty;
        }

        /// <summary>
        /// A row with no games rates 0, and WinRateText shows a dash instead of "0%"; e.g. 2 wins
        /// of 3 gives "67%".
        /// </summary>
        public float WinRate => Played > 0 ? (float)Wins / Played : 0f;
        public string WinRateText => Played > 0 ? $"{Math.Round(WinRate * 100f)}%" : "–";
    }

    public static class Leaderboard
    {
        /// <summary>
        /// Enters a finished AI match into the ledger. Idempotent on the match id.
        /// </summary>
        public static bool Record(string matchId, Difficulty difficulty, bool playerWon)
        {
            // An empty id cannot be deduplicated, so it is refused rather than counted.
            if (string.IsNullOrEmpty(matchId)) return false;

            return PlayerDataService.Mutate(data =>
            {
                // Returning false for an id already seen keeps a re-fired result from counting
                // twice.
                if (data.recordedMatches.Contains(matchId)) return false;
                data.recordedMatches.Add(matchId);

                // StatsFor may return a fresh bucket that is not in the list yet, so the change
                // only lands through SetStats.
                var s = data.StatsFor((int)difficulty);
                s.played++;
                if (playerWon) s.won++;
                data.SetStats(s);
                return true;
            });
        }

        /// <summary>
        /// Whether this match already counted. Lets a caller skip affordances
        /// that only make sense on the *first* ledger entry.
        /// </summary>
        public static bool WasRecorded(string matchId)
            => matchId != null && PlayerDataService.Data.recordedMatches.Contains(matchId);

        public static bool IsEmpty => PlayerDataService.Data.TotalPlayed == 0;

        /// <summary>
        /// Rows ranked by wins (then win rate). An AI row appears only once
        /// that difficulty has actually been played — an empty "Hard" row is
        /// noise, not information.
        /// </summary>
        public static List<LeaderboardRow> Rows()
        {
            var data = PlayerDataService.Data;
            var rows = new List<LeaderboardRow>();
            // No games at all gives an empty list, not a lone player row.
            if (data.TotalPlayed == 0) return rows;

            var blend = new(int won, int played)[Difficulties.All.Length];
            for (int i = 0; i < Difficulties.All.Length; i++)
            {
                var s = data.StatsFor((int)Difficulties.All[i]);
                blend[i] = (s.won, s.played);
            }

            rows.Add(new LeaderboardRow(data.displayName, true, data.TotalWins, data.TotalPlayed, blend));

            for (int i = 0; i < Difficulties.All.Length; i++)
            {
                var difficulty = Difficulties.All[i];
                var s = data.StatsFor((int)difficulty);
                if (s.played == 0) continue;
                // Other slots stay (0, 0), so an AI row reports only its own level.
                var single = new(int won, int played)[Difficulties.All.Length];
                // "Wins" for the AI row = matches the player lost at that level.
                single[i] = (s.played - s.won, s.played);
                // The AI's wins are the player's losses at that level; e.g. 10 played with 7
                // player wins gives the AI row 3 of 10.
                rows.Add(new LeaderboardRow(
                    $"Mr Pool ({DifficultyConfig.Get(difficulty).displayName})",
                    false,
                    s.played - s.won, s.played, single));
            }

            rows.Sort((a, b) =>
            {
                int byWins = b.Wins.CompareTo(a.Wins);
                if (byWins != 0) return byWins;
                int byRate = b.WinRate.CompareTo(a.WinRate);
                if (byRate != 0) return byRate;
                // The player's own row wins a dead tie — it's "you", and an
                // ordinal-name tiebreak would otherwise bury a real achievement
                // on a brand-new account (0 wins tie → "Mr Pool" < "Player").
                if (a.IsPlayer != b.IsPlayer) return a.IsPlayer ? -1 : 1;
                // Ordinal comparison, so the final order does not depend on culture.
                return string.CompareOrdinal(a.Name, b.Name);
            });
            return rows;
        }

        public static string SetDisplayName(string name)
        {
            string clean = PlayerDataValidator.SanitizeName(name);
            PlayerDataService.Mutate(data =>
            {
                if (data.displayName == clean) return false;
                data.displayName = clean;
                return true;
            });
            // Returns the stored name, not the sanitized input, so the caller shows what the
            // profile holds.
            return PlayerDataService.Data.displayName;
        }
    }
}
