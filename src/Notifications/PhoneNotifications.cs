using System;
using System.Collections.Generic;
using ElteRel.Progression;

namespace ElteRel.Notifications
{
    /// <summary>
    /// Local phone notifications: daily-task reminders and "come play" nudges, planned on the
    /// device from known times. When the player leaves the app the plan is scheduled; when they
    /// return it is cancelled.
    /// </summary>
    public static class PhoneNotifications
    {
        public const string ChannelId = "elterel_main";
        /// <summary>
        /// Applied after sorting, so the 12 soonest are kept.
        /// </summary>
        public const int MaxScheduled = 12;

        /// <summary>Rotating texts for the "come play" nudges, sent at growing gaps after leaving the app.</summary>
        private static readonly string[] PlayLines =
        {
            "Mr Pool is chalking his cue. Fancy a game?",
            "The table is racked and waiting for your break.",
            "Your friends might be online: try a Quick Match!",
            "One more game? A win online pays 1,000 Gold.",
            "Practice makes perfect: try every cue in Practice.",
        };
        /// <summary>
        /// Hours after leaving, before Awake and collision shifting.
        /// </summary>
        private static readonly int[] PlayAfterHours = { 4, 8, 12, 24, 30, 48, 72 };

        public readonly struct Reminder
        {
            public readonly DateTime At;
            public readonly string Title, Body;
            public Reminder(DateTime at, string title, string body) { At = at; Title = title; Body = body; }
            public override string ToString() => $"{At:yyyy-MM-dd HH:mm} {Title}: {Body}";
        }

        /// <summary>
        /// The schedule from now on, soonest first:
        /// <list type="bullet">
        /// <item>tonight 19:00 if tasks remain (skipped within 30min or past)</item>
        /// <item>10:00 on each of the next three days: new daily tasks</item>
        /// <item>"come play" at 4h, 8h, 12h, 24h, 30h, 48h, 72h after leaving, moved into
        ///     09:00–21:30 and pushed back 2h (up to four times) when within 2h of another reminder</item>
        /// <item>the whole plan sorted by time, then capped at 12</item>
        /// </list>
        /// </summary>
        public static List<Reminder> Plan(DateTime now, int tasksLeft)
        {
            List<Reminder> plan = new();
            if (tasksLeft > 0)
            {
                DateTime tonight = now.Date.AddHours(19);
                // Added only if 19:00 is more than 30 minutes ahead. Leaving at 18:40 skips it.
                if (tonight > now.AddMinutes(30))
                    plan.Add(new Reminder(tonight, "Daily tasks",
                        $"{tasksLeft} task{(tasksLeft == 1 ? "" : "s")} left today. Each one pays 1 Gem."));
            }
            // Added whatever tasksLeft is.
            for (int d = 1; d <= 3; d++)
                plan.Add(new Reminder(now.Date.AddDays(d).AddHours(10), "New daily tasks",
                    "Three new tasks are ready: 3 Gems to earn today."));
            int day = now.DayOfYear; // phrase rotation starts at the day of the year, not always the first line
            foreach (int h in PlayAfterHours)
            {
                // Leaving at 20:00, +4h is 00:00 the next day, which Awake moves to 10:00. That
                // collides with that morning's task reminder, so it is pushed to 12:00.
                DateTime at = Awake(now.AddHours(h));
                // At most four pushes. Each goes through Awake again, so passing 21:30 jumps to
                // the next 10:00.
                for (int i = 0; i < 4 && plan.Exists(r => Math.Abs((r.At - at).TotalMinutes) < 120); i++)
                    at = Awake(at.AddHours(2));
                // Still within 120 minutes of another reminder after four pushes, the nudge is
                // dropped.
                if (!plan.Exists(r => Math.Abs((r.At - at).TotalMinutes) < 120))
                    plan.Add(new Reminder(at, "ElteRel", PlayLines[day++ % PlayLines.Length]));
            }
            plan.Sort((a, b) => a.At.CompareTo(b.At));
            if (plan.Count > MaxScheduled) plan.RemoveRange(MaxScheduled, plan.Count - MaxScheduled);
            return plan;
        }

        /// <summary>Moves a time before 09:00 or after 21:30 to 10:00 (the same or the next day).</summary>
        public static DateTime Awake(DateTime t)
        {
            // Early times go to 10:00, not 09:00.
            if (t.TimeOfDay < TimeSpan.FromHours(9)) return t.Date.AddHours(10);
            if (t.TimeOfDay > new TimeSpan(21, 30, 0)) return t.Date.AddDays(1).AddHours(10);
            return t;
        }

        public static void RequestPermission() { }
        public static void ShowNow(string title, string body) { }
        public static void Schedule(List<Reminder> reminders) { }
        public static void CancelAll() { }

        /// <summary>Leaving the app: replace any earlier plan with a fresh one.</summary>
        public static void OnLeave()
        {
            // Cancels before the Enabled check, so turning notifications off also clears an
            // earlier plan.
            CancelAll();
            if (!GameNotifications.Enabled) return;
            // Zero or fewer tasks left skips tonight's reminder.
            int tasksLeft = 3 - DailyTasks.DoneCount;
            Schedule(Plan(DateTime.Now, tasksLeft));
        }

        /// <summary>Returning to the app cancels the scheduled notifications.</summary>
        public static void OnReturn()
        {
            CancelAll();
        }
    }
}
