/*
 * Social enums for friend presence, invite state, relation kind and the social service's
 * connection state.
 */
namespace ElteRel.Social
{
    public enum FriendStatus
    {
        /// <summary>
        /// Unknown is zero, so a friend with no presence yet defaults to it.
        /// </summary>
        Unknown,
        Offline,
        Online,
        InMatch,
        Away
    }

    public enum InviteState
    {
        Pending,
        Accepted,
        Declined,
        Expired,
        Failed,
        Cancelled
    }

    public enum RelationKind
    {
        Friend,
        Incoming,
        Outgoing,
        Blocked
    }

    public enum SocialState
    {
        /// <summary>
        /// NotLinked is zero, so the default state means no account is linked.
        /// </summary>
        NotLinked,
        Idle,
        Connecting,
        Ready,
        Error
    }
}
