using System;
using System.Globalization;
using ElteRel.Game;
using UnityEngine;

namespace ElteRel.Progression
{
    /// <summary>
    /// How often beating the same friendly opponent pays again. Five wins a
    /// day against one named opponent; beating a *different* friend keeps its
    /// own full allowance, and the day rolls over on its own.
    ///
    /// The clock can be replaced, so the day boundary is unit-testable.
    /// </summary>
    public static class FriendRewardLimit
    {
        /// <summary>Injected for tests; the real device clock otherwise.</summary>
        public static Func<DateTime> Clock;

        /// <summary>
        /// Local device date in a fixed format. The invariant culture keeps the key stable across
        /// locales, and changing the device clock changes the day.
        /// </summary>
        private static string Today =>
            (Clock != null ? Clock() : DateTime.Now)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Case and surrounding spaces are ignored. Null and blank names share one key and so one
        /// allowance.
        /// </summary>
        public static string Key(string opponent) => (opponent ?? "").Trim().ToLowerInvariant();

        public static int PaidToday(string opponent)
        {
            var data = PlayerDataService.Data;
            // A tally from any earlier day counts as zero without being cleared. Record clears it.
            if (data.friendRewardDay != Today) return 0; // a new day it pays in full again
            string key = Key(opponent);
            int count = 0;
            foreach (var name in data.friendRewardWins)
                if (name == key) count++;
            return count;
        }

        /// <summary>
        /// The daily cap per opponent key is 5; PaidToday counts entries for this key only.
        /// </summary>
        public static bool CanPay(string opponent) => PaidToday(opponent) < 5;

        public static void Record(string opponent)
        {
            string key = Key(opponent);
            // The day is read once, so the rollover check and the entry added use the same date.
            string today = Today;
            PlayerDataService.Mutate(data =>
            {
                if (data.friendRewardDay != today) // rollover clears every tally
                {
                    data.friendRewardDay = today;
                    data.friendRewardWins.Clear();
                }
                data.friendRewardWins.Add(key);
                return true;
            });
        }

        /// <summary>
        /// Runs when the subsystems register, so a test clock is dropped before play starts even if
        /// static state would otherwise survive.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Clock = null;
    }
}
