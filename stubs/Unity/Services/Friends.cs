// Stand-in for the Unity engine (not Unity's code): Unity Friends for a build not linked to a cloud project, written from the game's calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Core;
using Unity.Services.Friends.Models;
using Unity.Services.Friends.Notifications;
using Unity.Services.Friends.Options;

namespace Unity.Services.Friends
{
    public interface IFriendsService
    {
        event Action<IRelationshipAddedEvent> RelationshipAdded;
        event Action<IRelationshipDeletedEvent> RelationshipDeleted;
        event Action<IPresenceUpdatedEvent> PresenceUpdated;
        event Action<IMessageReceivedEvent> MessageReceived;
        event Action<INotificationsConnectivityChangedEvent> NotificationsConnectivityChanged;

        IReadOnlyList<Relationship> Friends { get; }
        IReadOnlyList<Relationship> IncomingFriendRequests { get; }
        IReadOnlyList<Relationship> OutgoingFriendRequests { get; }
        IReadOnlyList<Relationship> Blocks { get; }

        Task InitializeAsync(InitializeOptions options = null);
        Task ForceRelationshipsRefreshAsync();
        Task<Relationship> AddFriendAsync(string memberId);
        Task<Relationship> AddFriendByNameAsync(string memberName);
        Task DeleteIncomingFriendRequestAsync(string memberId);
        Task DeleteOutgoingFriendRequestAsync(string memberId);
        Task DeleteFriendAsync(string memberId);
        Task<Relationship> AddBlockAsync(string memberId);
        Task DeleteBlockAsync(string memberId);
        Task SetPresenceAsync<T>(Availability availability, T activity);
        Task<Message<T>> MessageAsync<T>(string memberId, T message);
    }

    public static class FriendsService
    {
        public static IFriendsService Instance { get; } = new Unreachable();

        /// <summary>Empty lists, no events; every call that would reach the cloud fails as not linked.</summary>
        sealed class Unreachable : IFriendsService
        {
            static readonly Relationship[] None = new Relationship[0];

            /// <summary>
            /// None of these events is ever raised by this stub; Unity's service raises them as
            /// notifications arrive after an initialization with events enabled.
            /// </summary>
            public event Action<IRelationshipAddedEvent> RelationshipAdded;
            public event Action<IRelationshipDeletedEvent> RelationshipDeleted;
            public event Action<IPresenceUpdatedEvent> PresenceUpdated;
            public event Action<IMessageReceivedEvent> MessageReceived;
            public event Action<INotificationsConnectivityChangedEvent> NotificationsConnectivityChanged;

            /// <summary>
            /// Always empty here; Unity's service fills these lists from the cloud after
            /// InitializeAsync succeeds.
            /// </summary>
            public IReadOnlyList<Relationship> Friends => None;
            public IReadOnlyList<Relationship> IncomingFriendRequests => None;
            public IReadOnlyList<Relationship> OutgoingFriendRequests => None;
            public IReadOnlyList<Relationship> Blocks => None;

            public Task InitializeAsync(InitializeOptions options = null) => NotLinked.Fail();
            public Task ForceRelationshipsRefreshAsync() => NotLinked.Fail();
            public Task<Relationship> AddFriendAsync(string memberId) => NotLinked.Fail<Relationship>();
            public Task<Relationship> AddFriendByNameAsync(string memberName) => NotLinked.Fail<Relationship>();
            public Task DeleteIncomingFriendRequestAsync(string memberId) => NotLinked.Fail();
            public Task DeleteOutgoingFriendRequestAsync(string memberId) => NotLinked.Fail();
            public Task DeleteFriendAsync(string memberId) => NotLinked.Fail();
            public Task<Relationship> AddBlockAsync(string memberId) => NotLinked.Fail<Relationship>();
            public Task DeleteBlockAsync(string memberId) => NotLinked.Fail();
            public Task SetPresenceAsync<T>(Availability availability, T activity) => NotLinked.Fail();
            public Task<Message<T>> MessageAsync<T>(string memberId, T message) => NotLinked.Fail<Message<T>>();
        }
    }
}

namespace Unity.Services.Friends.Models
{
    public enum Availability { Unknown, Online, Busy, Away, Invisible, Offline }

    public enum FriendsEventConnectionState { Unknown, Unsubscribed, Subscribing, Subscribed, Unsynced, Error }

    public class Profile
    {
        public string Name { get; set; }
    }

    public class Presence
    {
        public Availability Availability { get; set; }
        public DateTime LastSeen { get; set; }
        public object Activity { get; set; }

        public T GetActivity<T>() => Activity is T activity ? activity : default;
    }

    public class Member
    {
        public string Id { get; set; }
        public Profile Profile { get; set; }
        public Presence Presence { get; set; }
    }

    public class Relationship
    {
        public string Id { get; set; }
        public Member Member { get; set; }
    }

    public class Message<T>
    {
        public T Payload { get; set; }
    }
}

namespace Unity.Services.Friends.Notifications
{
    public interface IRelationshipAddedEvent { }

    public interface IRelationshipDeletedEvent { }

    public interface IPresenceUpdatedEvent { }

    public interface IMessageReceivedEvent
    {
        string UserId { get; }
        T GetAs<T>();
    }

    public interface INotificationsConnectivityChangedEvent
    {
        FriendsEventConnectionState State { get; }
    }
}

namespace Unity.Services.Friends.Options
{
    public class InitializeOptions
    {
        internal bool Events, MemberPresence, MemberProfile;

        public InitializeOptions WithEvents(bool enabled) { Events = enabled; return this; }
        public InitializeOptions WithMemberPresence(bool enabled) { MemberPresence = enabled; return this; }
        public InitializeOptions WithMemberProfile(bool enabled) { MemberProfile = enabled; return this; }
    }
}

namespace Unity.Services.Friends.Exceptions
{
    public enum FriendsErrorCode
    {
        Unknown = 0,
        RelationshipAlreadyExists = 24003,
        CantBlockRemotePlayer = 24008,
        BlockPlayerFailedAlreadyBlocked = 24011,
        BlockPlayerFailed = 24012,
        CantBlockPlayerByBlockedPlayer = 24013,
        MessageSizeLimitExceeded = 24022,
        ServiceNotAvailable = 24024,
        FriendThresholdReached = 24044,
        OutgoingRequestsThresholdReached = 24045,
        TargetFriendThresholdReached = 24046,
        BlockListThresholdReached = 24047,
        NotYetInitialized = 24602,
        PlayerNotFound = 24603,
    }

    public class FriendsServiceException : RequestFailedException
    {
        public new FriendsErrorCode ErrorCode { get; }
        public int StatusCode { get; }

        public FriendsServiceException(FriendsErrorCode errorCode, int statusCode, string message, Exception innerException = null)
            : base((int)errorCode, message, innerException)
        {
            ErrorCode = errorCode;
            StatusCode = statusCode;
        }
    }
}
