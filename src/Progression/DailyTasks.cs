using System;
using System.Collections.Generic;
using System.Globalization;
using ElteRel.Notifications;

namespace ElteRel.Progression
{
    public enum DailyTaskKind
    {
        PlayMatches,      // finish N matches, bot or online
        WinBotMatches,    // win N against Mr Pool
        UseAbility,       // cast a cue ability N times in matches
        WinNormalOrHard,  // beat Mr Pool on Normal or Hard
        WinOnline,        // win one online match
        PocketBalls,      // pocket N of your balls in matches
    }

    /// <summary>One task on the card. A card that doesn't hold the full set of
    /// tasks is redrawn by <see cref="DailyTasks.Ensure"/>.</summary>
    [Serializable]
    public struct DailyTask
    {
        public int kind;
        public int target;
        public int progress;

        /// <summary>
        /// An int from the save that is out of range gives an unnamed kind, which Describe shows as
        /// "Play a match".
        /// </summary>
        public DailyTaskKind Kind => (DailyTaskKind)kind;
        /// <summary>
        /// A target of 0 or less counts as done from the start.
        /// </summary>
        public bool Done => progress >= target;
    }

    /// <summary>
    /// Three random tasks per day (refreshed at local midnight), and a Gem for
    /// finishing each. The tasks are stored in the save with their progress, drawn
    /// from the day and the player's own seed.
    /// </summary>
    public static class DailyTasks
    {
        public const int TaskCount = 3;
        public const int GemReward = 1;

        /// <summary>Tests inject the date; the app keeps the real one.</summary>
        public static Func<DateTime> Clock;
        private static DateTime Now => Clock != null ? Clock() : DateTime.Now;

        public static event Action<DailyTask> TaskCompleted;
        public static event Action AllCompleted;

        public static string Today => Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// For example, at 22:30 this is 1 h 30 min.
        /// </summary>
        public static TimeSpan UntilReset => Now.Date.AddDays(1) - Now;

        public static IReadOnlyList<DailyTask> Current
        {
            get { Ensure(); return PlayerDataService.Data.dailyTasks; }
        }

        /// <summary>
        /// Reads the bonus flag, not the tasks' progress.
        /// </summary>
        public static bool AllDone { get { Ensure(); return PlayerDataService.Data.dailyRewardClaimed; } }
        public static int DoneCount { get { var n = 0; foreach (var t in Current) if (t.Done) n++; return n; } }

        /// <summary>Call whenever the menu opens: a card left over from yesterday becomes today's.</summary>
        public static void Ensure()
        {
            var data = PlayerDataService.Data;
            var today = Today;
            // A card for today with the right size is left alone, so progress survives reopening
            // the menu.
            if (data.dailyDay == today && data.dailyTasks.Count == TaskCount) return;
            PlayerDataService.Mutate(d =>
            {
                // Created once and kept in the save. Never 0, because Next's lower bound is 1.
                if (d.dailySeed == 0) d.dailySeed = new System.Random().Next(1, int.MaxValue);
                d.dailyDay = today;
                d.dailyTasks = Draw(today, d.dailySeed);
                // A new card re-arms the all-done flag.
                d.dailyRewardClaimed = false;
                return true;
            });
        }

        // `string.GetHashCode` is seeded per process in modern .NET, so it can't anchor
        // a per-day card. This hash is deterministic on every device and runtime.
        private static int StableHash(string s)
        {
            var h = 23;
            // For example, "ab" gives 23 × 31 + 97 = 810, then 810 × 31 + 98 = 25208.
            foreach (var c in s) unchecked { h = h * 31 + c; }
            return h;
        }

        /// <summary>
        /// Deterministic draw: seeded by the day and the player's seed, so two
        /// players sharing a day don't share a card.
        /// </summary>
        public static List<DailyTask> Draw(string day, int seed)
        {
            // The same day and seed always give the same card, so a same-day redraw returns the
            // same tasks with progress at 0.
            var rng = new System.Random(unchecked(StableHash(day) ^ seed));
            var kinds = new List<DailyTaskKind>((DailyTaskKind[])Enum.GetValues(typeof(DailyTaskKind)));
            var chosen = new List<DailyTask>();
            // Drawn without replacement, so no kind appears twice. The loop stops at 3 tasks or
            // when the kinds run out.
            while (chosen.Count < TaskCount && kinds.Count > 0)
            {
                // Draw order is index first, then target. Changing the order or the number of rng
                // calls changes every card.
                var i = rng.Next(kinds.Count);
                var kind = kinds[i];
                kinds.RemoveAt(i);
                chosen.Add(new DailyTask { kind = (int)kind, target = Target(kind, rng), progress = 0 });
            }
            return chosen;
        }

        private static int Target(DailyTaskKind kind, System.Random rng)
        {
            switch (kind)
            {
                // Next's upper bound is exclusive.
                case DailyTaskKind.PlayMatches: return rng.Next(2, 4);    // 2-3 matches
                case DailyTaskKind.WinBotMatches: return rng.Next(1, 3);  // 1-2 wins
                case DailyTaskKind.PocketBalls: return new[] { 8, 12, 16 }[rng.Next(3)];
                case DailyTaskKind.UseAbility: return rng.Next(2, 5);     // 2-4 casts
                default: return 1;                                        // win-kind tasks
            }
        }

        public static void Report(DailyTaskKind kind, int amount = 1)
        {
            // Zero or negative amounts change nothing.
            if (amount <= 0) return;
            Ensure();
            var finished = new List<DailyTask>();
            bool allDone = false;
            PlayerDataService.Mutate(d =>
            {
                bool changed = false;
                for (var i = 0; i < d.dailyTasks.Count; i++)
                {
                    var t = d.dailyTasks[i];
                    // Finished tasks are skipped, so each one pays its Gem only once.
                    if (t.Kind != kind || t.Done) continue;
                    // Progress is clamped to the target: target 8, progress 6 and amount 5 give 8.
                    t.progress = Math.Min(t.target, t.progress + amount);
                    d.dailyTasks[i] = t;
                    changed = true;
                    if (!t.Done) continue;
                    finished.Add(t);
                    // Capped, so a corrupted save can't overflow the balance.
                    d.premium = Wallet.SaturatingAdd(d.premium, GemReward, 1000000000L);
                }
                if (!changed) return false;
                // Set only once per card, so AllCompleted fires once a day.
                if (!d.dailyRewardClaimed && d.dailyTasks.TrueForAll(t => t.Done))
                    d.dailyRewardClaimed = allDone = true;
                return true;
            });
            // Events and notifications go out only after Mutate returns, so DoneCount reads the
            // saved progress.
            foreach (var t in finished)
            {
                TaskCompleted?.Invoke(t);
                GameNotifications.Post(NotificationKind.Reward,
                    $"Daily task done: +{GemReward} Gem", $"{Describe(t)} ({DoneCount}/{TaskCount})");
            }
            if (allDone)
            {
                AllCompleted?.Invoke();
                // 1 + 2 = 3 matches TaskCount × GemReward only while those stay 3 and 1. No extra
                // Gems are granted here.
                GameNotifications.Post(NotificationKind.Reward, "All daily tasks done!",
                    $"{GemReward + 2} Gems today. New tasks at midnight.");
            }
        }

        public static string Describe(DailyTask t) => Describe(t.Kind, t.target);

        private static string Describe(DailyTaskKind kind, int target)
        {
            switch (kind)
            {
                case DailyTaskKind.PlayMatches: return $"Finish {target} matches against Mr Pool or online";
                case DailyTaskKind.WinBotMatches:
                    return target == 1 ? "Win a match against Mr Pool" : $"Win {target} matches against Mr Pool";
                case DailyTaskKind.WinOnline: return "Win an online match";
                case DailyTaskKind.PocketBalls: return $"Pocket {target} of your balls in matches";
                case DailyTaskKind.UseAbility: return $"Use your cue's ability {target} times in matches";
                case DailyTaskKind.WinNormalOrHard: return "Beat Mr Pool on Normal or Hard";
                default: return "Play a match";
            }
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Clears statics when play mode starts, so handlers and a test clock don't carry over
            // when domain reload is off.
            TaskCompleted = null;
            AllCompleted = null;
            Clock = null;
        }
    }
}
