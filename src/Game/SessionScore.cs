/*
 * Keeps in-memory tallies of finished matches per (difficulty, opponent) pair and overall,
 * counting each match id at most once. Record rejects empty or already-seen ids, updates the
 * pair's Series (created lazily by For) and the overall counters, then raises Recorded. Unity
 * calls ResetStatics at subsystem registration, so the counters and event handlers start empty
 * each play session.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// Session-only results of finished matches by player and opponent type.
    /// </summary>
    public static class SessionScore
    {
        public sealed class Series
        {
            public readonly Difficulty Difficulty;
            public readonly GameMode Opponent;
            public int Played;
            public int Draws;
            /// <summary>
            /// Indexed by player 0 or 1. Record also counts draws in Played, so it keeps Played
            /// equal to Wins[0] + Wins[1] + Draws.
            /// </summary>
            public readonly int[] Wins = new int[2];

            public Series(Difficulty difficulty, GameMode opponent)
            {
                Difficulty = difficulty;
                Opponent = opponent;
            }
        }

        public readonly struct Result
        {
            public readonly string MatchId;
            public readonly int Winner;
            /// <summary>
            /// A reference to the live Series, not a snapshot, so later results for the same pair
            /// change what it shows.
            /// </summary>
            public readonly Series Series;

            public Result(string id, int winner, Series series)
            {
                MatchId = id;
                Winner = winner;
                Series = series;
            }
        }

        private static readonly Dictionary<(Difficulty, GameMode), Series> series = new();
        private static readonly HashSet<string> recorded = new();
        private static readonly int[] overallWins = new int[2];

        public static int OverallPlayed { get; private set; }
        public static int OverallDraws { get; private set; }

        /// <summary>
        /// Any other player index reads as 0 instead of throwing.
        /// </summary>
        public static int OverallWins(int player) =>
            player == 0 || player == 1 ? overallWins[player] : 0;

        public static event Action<Result> Recorded;

        public static Series For(Difficulty difficulty, GameMode opponent)
        {
            // Creates and stores the Series on first use, so every call with the same pair returns
            // the same instance.
            if (!series.TryGetValue((difficulty, opponent), out var result))
                series[(difficulty, opponent)] = result = new Series(difficulty, opponent);
            return result;
        }

        public static bool WasRecorded(string matchId) =>
            matchId != null && recorded.Contains(matchId);

        /// <returns>True only the first time a result is recorded.</returns>
        public static bool Record(string matchId, Difficulty difficulty, GameMode opponent, int winner)
        {
            // HashSet.Add both checks and marks the id: recording "m1" twice returns false the
            // second time and leaves all counters unchanged.
            if (string.IsNullOrEmpty(matchId) || !recorded.Add(matchId))
                return false;
            var result = For(difficulty, opponent);
            result.Played++;
            OverallPlayed++;
            // Any other winner, such as -1, counts as a draw.
            if (winner == 0 || winner == 1)
            {
                result.Wins[winner]++;
                overallWins[winner]++;
            }
            else
            {
                result.Draws++;
                OverallDraws++;
            }
            // Raised after all counters are updated, so handlers see the new totals.
            Recorded?.Invoke(new Result(matchId, winner, result));
            return true;
        }

        public static void Reset()
        {
            series.Clear();
            recorded.Clear();
            overallWins[0] = overallWins[1] = 0;
            OverallPlayed = 0;
            OverallDraws = 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Reset();
            Recorded = null;
        }
    }
}
