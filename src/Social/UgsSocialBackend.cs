/*
 * Wraps the Unity Friends service behind ISocialBackend. InitializeAsync signs in, syncs the
 * display name, initializes Friends once and subscribes to its events once. After that, every
 * relationship or presence event rebuilds a flat list of SocialRelation entries and raises
 * RelationsChanged. Incoming messages are parsed into SocialMessage and forwarded with the
 * sender's member id. Each friend operation goes through Call, which adds a timeout and turns any
 * failure into a SocialException via Wrap, and the list is then rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElteRel.Net;
using UnityEngine;
using Unity.Services.Friends;
using Unity.Services.Friends.Exceptions;
using Unity.Services.Friends.Models;
using Unity.Services.Friends.Notifications;
using Unity.Services.Friends.Options;

namespace ElteRel.Social
{
    /// <summary>
    /// Talks to Unity Friends. Every UGS error is converted into a short readable
    /// message here, so no screen ever shows an SDK exception.
    /// </summary>
    public sealed class UgsSocialBackend : ISocialBackend
    {
        /// <summary>
        /// Exposed read-only through Relations, so readers hold the same list instance that Rebuild
        /// clears and refills on every change.
        /// </summary>
        private readonly List<SocialRelation> relations = new List<SocialRelation>();
        /// <summary>
        /// Set once the handlers are attached, so a repeated InitializeAsync doesn't subscribe them
        /// a second time and double every Rebuild and message.
        /// </summary>
        private bool hooked;

        public bool Ready { get; private set; }
        public string LocalId => UgsServices.PlayerId;
        public string LocalName { get; private set; } = "";
        public IReadOnlyList<SocialRelation> Relations => relations;

        public event Action RelationsChanged;
        public event Action<string, SocialMessage> MessageReceived;
        public event Action<bool> ConnectionChanged;

        private static IFriendsService Friends => FriendsService.Instance;

        public async Task InitializeAsync(string displayName)
        {
            var signIn = await UgsServices.EnsureSignedInAsync();
            // A non-null sign-in result is the failure text, and it is raised before any Friends
            // call is made.
            if (signIn != null) throw new SocialException(signIn, false, null);

            LocalName = await UgsServices.SyncPlayerNameAsync(displayName);

            try
            {
                // Ready also guards against initializing the service twice. It only becomes true
                // after initialization and hooking both succeed, so a failed attempt can be
                // retried.
                if (!Ready)
                    await UgsServices.WithTimeout(Friends.InitializeAsync(
                        new InitializeOptions().WithEvents(true).WithMemberPresence(true).WithMemberProfile(true)),
                        "connecting to Unity Friends");
            }
            catch (Exception e) { throw Wrap(e, "Couldn't connect to Unity Friends"); }

            if (!hooked)
            {
                hooked = true;
                // The event arguments are ignored: any relationship or presence change redraws the
                // whole list rather than patching one entry.
                Friends.RelationshipAdded += _ => Rebuild();
                Friends.RelationshipDeleted += _ => Rebuild();
                Friends.PresenceUpdated += _ => Rebuild();
                Friends.MessageReceived += OnMessage;
                // Friends reports connectivity as events, not as a readable property.
                Friends.NotificationsConnectivityChanged += e =>
                    ConnectionChanged?.Invoke(e.State == FriendsEventConnectionState.Subscribed);
            }

            Ready = true;
            Rebuild();
        }

        private void OnMessage(IMessageReceivedEvent e)
        {
            SocialMessage message;
            try
            {
                // A payload that doesn't deserialize is logged and dropped instead of reaching
                // subscribers. One that does is forwarded as is; it is not validated here.
                message = e.GetAs<SocialMessage>();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ElteRel][Social] Unreadable message dropped: " + ex.Message);
                return;
            }
            // e.UserId is the authenticated UGS member id of the sender. It is
            // the only thing that identifies who a message is from; the payload
            // body is whatever the sender wrote into it.
            MessageReceived?.Invoke(e.UserId, message);
        }

        private void Rebuild()
        {
            relations.Clear();
            // Taken once, so every friend's presence staleness is judged against the same instant.
            var now = SocialRules.NowUnixMs();
            // Each list holds one kind of relationship, so the list decides the kind.
            Add(Friends.Friends, RelationKind.Friend);
            Add(Friends.IncomingFriendRequests, RelationKind.Incoming);
            Add(Friends.OutgoingFriendRequests, RelationKind.Outgoing);
            Add(Friends.Blocks, RelationKind.Blocked);
            RelationsChanged?.Invoke();

            // Entries with no member are skipped. Names fall back to ShortId and then pass through
            // SafeName, which sanitizes them and caps them at 40 characters.
            void Add(IReadOnlyList<Relationship> list, RelationKind kind)
            {
                if (list == null) return;
                foreach (var r in list)
                {
                    if (r?.Member == null) continue;
                    var rel = new SocialRelation
                    {
                        Kind = kind,
                        Id = r.Member.Id ?? "",
                        Name = SocialRules.SafeName(r.Member.Profile?.Name ?? ShortId(r.Member.Id))
                    };
                    // Only friends get presence; request and block entries keep the default
                    // Status, Activity and LastSeenUtc.
                    if (kind == RelationKind.Friend && r.Member.Presence != null)
                    {
                        PresenceActivity activity = null;
                        // A malformed activity is swallowed and left null. StatusFrom treats null
                        // as stale, so the friend shows as Offline, or Unknown for an unrecognized
                        // availability.
                        try { activity = r.Member.Presence.GetActivity<PresenceActivity>(); }
                        catch (Exception) { }
                        rel.Activity = activity;
                        rel.LastSeenUtc = r.Member.Presence.LastSeen;
                        rel.Status = SocialRules.StatusFrom(r.Member.Presence.Availability.ToString(), activity, now);
                    }
                    relations.Add(rel);
                }
            }
        }

        private static string ShortId(string id)
        {
            // For example, an id of "abcdef123" gives "Player abcdef". Ids shorter than six
            // characters are used whole, and a null or empty id gives just "Player".
            return string.IsNullOrEmpty(id) ? "Player" : "Player " + id.Substring(0, Math.Min(6, id.Length));
        }

        public async Task RefreshAsync()
        {
            await Call(Friends.ForceRelationshipsRefreshAsync(), "Couldn't refresh your friends");
            Rebuild();
        }

        public async Task SendRequestAsync(string query)
        {
            query = (query ?? "").Trim();
            // Rejected locally before any network call. The query must be a tagged name like
            // Sam#4821 or a player id, and byName picks AddFriendByNameAsync over AddFriendAsync.
            if (!SocialRules.IsFriendQuery(query, out var byName))
                throw new SocialException("Enter a player name with its tag (like Sam#4821) or a player ID.", false, null);
            // Compared against both the local id and the synced name, so adding yourself by either
            // form fails with a plain message.
            if (query == LocalId || query == LocalName)
                throw new SocialException("That's you.", false, null);
            await Call(byName ? Friends.AddFriendByNameAsync(query) : Friends.AddFriendAsync(query),
                "Couldn't send the friend request");
            Rebuild();
        }

        public async Task AcceptAsync(string id)
        {
            // Accepting is done by adding the requester as a friend, with the same call that sends
            // a request by id.
            await Call(Friends.AddFriendAsync(id), "Couldn't accept the request");
            Rebuild();
        }

        public async Task DeclineAsync(string id)
        {
            await Call(Friends.DeleteIncomingFriendRequestAsync(id), "Couldn't decline the request");
            Rebuild();
        }

        public async Task CancelAsync(string id)
        {
            await Call(Friends.DeleteOutgoingFriendRequestAsync(id), "Couldn't cancel the request");
            Rebuild();
        }

        public async Task RemoveFriendAsync(string id)
        {
            await Call(Friends.DeleteFriendAsync(id), "Couldn't remove the friend");
            Rebuild();
        }

        public async Task BlockAsync(string id)
        {
            await Call(Friends.AddBlockAsync(id), "Couldn't block the player");
            Rebuild();
        }

        public async Task UnblockAsync(string id)
        {
            await Call(Friends.DeleteBlockAsync(id), "Couldn't unblock the player");
            Rebuild();
        }

        public Task SetPresenceAsync(bool inMatch, PresenceActivity activity)
        {
            // In a match the availability is Busy. StatusFrom reads Busy like Online and uses the
            // activity state to tell In Match from Online on the friend's side.
            return Call(Friends.SetPresenceAsync(inMatch ? Availability.Busy : Availability.Online, activity),
                "Couldn't update your status");
        }

        public Task SendAsync(string friendId, SocialMessage message)
        {
            // Messages go straight to the friend's member id.
            return Call(Friends.MessageAsync(friendId, message), "Couldn't send");
        }

        private static async Task Call(Task task, string what)
        {
            // The SDK task has already started by the time it arrives here, so the timeout only
            // bounds the wait. The label is passed lower-cased, so "Couldn't send" becomes
            // "couldn't send".
            try { await UgsServices.WithTimeout(task, what.ToLowerInvariant()); }
            catch (Exception e) { throw Wrap(e, what); }
        }

        /// <summary>
        /// The <b>neutral</b> failure: a player that can't be reached reads exactly
        /// like a player that doesn't exist.
        /// </summary>
        private static SocialException Neutral(string what, Exception e)
        {
            return new SocialException(what + ": that player can't be reached right now. Check the name and tag.", true, e);
        }

        private static SocialException Wrap(Exception e, string what)
        {
            // SocialExceptions, such as those from sign-in or the query checks, pass through
            // unchanged, so wrapping twice keeps the first message.
            if (e is SocialException se) return se;
            if (e is FriendsServiceException svc)
            {
                // Specific error codes are matched first. Only codes with no case here fall
                // through to the HTTP status checks below.
                switch (svc.ErrorCode)
                {
                    // Blocked either way, or not reachable: all NEUTRAL, so an answer
                    // never tells a stranger more than "not reachable".
                    case FriendsErrorCode.BlockPlayerFailedAlreadyBlocked:      // 24011
                    case FriendsErrorCode.CantBlockPlayerByBlockedPlayer:       // 24013
                    case FriendsErrorCode.PlayerNotFound:                       // 24603
                        return Neutral(what, e);
                    case FriendsErrorCode.CantBlockRemotePlayer:                // 24008
                        return new SocialException("That's you.", false, e);
                    case FriendsErrorCode.MessageSizeLimitExceeded:             // 24022
                        return new SocialException("That message is too long.", false, e);

                    case FriendsErrorCode.RelationshipAlreadyExists: // 24003
                    case FriendsErrorCode.BlockPlayerFailed:         // 24012
                        return new SocialException("You're already connected with that player (friends or a request is pending).", false, e);
                    case FriendsErrorCode.FriendThresholdReached:        // 24044
                    case FriendsErrorCode.TargetFriendThresholdReached:  // 24046
                        return new SocialException("Friend list limit reached.", false, e);
                    case FriendsErrorCode.OutgoingRequestsThresholdReached:  // 24045
                        return new SocialException("Too many pending friend requests.", false, e);
                    case FriendsErrorCode.BlockListThresholdReached:         // 24047
                        return new SocialException("Block list limit reached.", false, e);
                    case FriendsErrorCode.ServiceNotAvailable:               // 24024
                        return new SocialException("Unity Friends isn't enabled for this project (Unity Dashboard > Friends).", false, e);
                    case FriendsErrorCode.NotYetInitialized: // 24602
                        return new SocialException(what + ": no connection to Unity Friends.", false, e);
                }
                // A 404 with an unlisted error code is made neutral too, so it reads the same as
                // the not-found and block codes above.
                if (svc.StatusCode == 404)
                    return Neutral(what, e);
                if (svc.StatusCode == 429)
                    return new SocialException("Too many requests. Wait a moment and try again.", false, e);
                // Anything else keeps the operation label and appends the service error code.
                return new SocialException($"{what} (Unity Friends {svc.ErrorCode}).", false, e);
            }
            // Timeouts keep their own message and add a connectivity hint. Any other exception is
            // prefixed with the operation label.
            if (e is TimeoutException) return new SocialException(e.Message + " Check your internet connection.", false, e);
            return new SocialException(what + ": " + e.Message, false, e);
        }
    }
}
