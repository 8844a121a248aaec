/*
 * Categories a notification can belong to.
 */
namespace ElteRel.Notifications
{
    public enum NotificationKind
    {
        FriendRequest,
        Message,
        Invite,
        DailyTasks,
        Reward,
        Reminder,
        Info
    }
}
