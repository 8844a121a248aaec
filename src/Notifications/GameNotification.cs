/*
 * A mutable record for one in-app notification; MarkAllRead sets Read in place.
 */
using System;

namespace ElteRel.Notifications
{
    public sealed class GameNotification
    {
        public NotificationKind Kind;
        public string Title;
        public string Body;
        public DateTime At;
        public bool Read;
    }
}
