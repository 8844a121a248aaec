/*
 * Keeps one social hub alive across scenes. It connects a friends backend and holds the relations,
 * the chat and the game invitations, and it reports the outcome of each user action as a string to
 * display. Backend events come in through OnRelations, OnMessage and OnConnection; user actions go
 * out through Run or through direct sends to the backend. Invitations reach online play through
 * the replaceable HostGame, JoinGame and RevokeGame delegates, and KeepsHosting settles crossed
 * invitations the same way on both machines. Update calls Tick each frame to expire invitations,
 * settle chat that was never acknowledged and publish presence. Nearly every operation needs State
 * to be Ready, which only Connect sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using ElteRel.Game;
using ElteRel.Net;
using ElteRel.Progression;
using ElteRel.Story;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElteRel.Social
{
    /// <summary>Persistent. Owns the backend, the chat store and what the invitation flow
    /// is waiting for.</summary>
    public sealed class SocialHub : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, but only by the hub that owns it. GetOrCreate
        /// returns it while it is alive.
        /// </summary>
        public static SocialHub Instance { get; private set; }

        /// <summary>Set by tests; builds the Unity Friends backend otherwise.</summary>
        public static Func<ISocialBackend> BackendFactory;

        /// <summary>How long after accepting an invitation joining its game can be retried.</summary>
        public const float RetrySeconds = 90f;

        /// <summary>Minimum time between two invitations to the same friend.</summary>
        public const float InvitePerFriendSeconds = 15f;

        /// <summary>
        /// Once set, NotLinked stays: ConnectAsync returns at once and OnAccountChanged leaves it
        /// in place. Only Awake sets it.
        /// </summary>
        public SocialState State { get; private set; } = SocialState.Idle;
        /// <summary>
        /// Created once by Connect and kept across failed attempts. Only an account change clears
        /// it.
        /// </summary>
        public ISocialBackend Backend { get; private set; }
        /// <summary>
        /// Rebuilt on each successful Connect with the backend's local id. It is null until then,
        /// so the chat paths check for null.
        /// </summary>
        public ChatStore Chat { get; private set; }
        /// <summary>
        /// Empty when there is no error. Connect resets it at the start of each attempt and sets it
        /// only when the attempt fails.
        /// </summary>
        public string Error { get; private set; } = "";
        /// <summary>
        /// Holds the last value the backend reported through ConnectionChanged. It starts as true.
        /// </summary>
        public bool LiveConnection { get; private set; } = true;

        /// <summary>
        /// Carries no payload. It fires after almost every change, and listeners read the hub
        /// again.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// Short messages for the user, such as how an invitation ended or how crossed invitations
        /// were settled.
        /// </summary>
        public event Action<string> Notice;
        public event Action<Invitation> InviteReceived;
        public event Action<string, ChatMessage> ChatReceived;

        /// <summary>At most one invitation waited on at a time.</summary>
        public Invitation IncomingInvite { get; private set; }
        /// <summary>
        /// A read-only view of outgoing, keyed by friend id. A new invitation to the same friend
        /// replaces the old entry. An ended invitation stays in the dictionary with its final
        /// State.
        /// </summary>
        public IReadOnlyDictionary<string, Invitation> OutgoingInvites => outgoing;
        /// <summary>
        /// Set in AcceptInviteAsync so that RetryJoinAsync can join again after a failed join.
        /// </summary>
        public Invitation LastAccepted { get; private set; }
        /// <summary>
        /// Goes up by one each time JoinCrossed resolves a crossed invitation by joining the other
        /// player's game.
        /// </summary>
        public int CrossedResolved { get; private set; }
        /// <summary>
        /// Written only by InviteAsync. Ended invitations are marked through their State and are
        /// not removed; only a failed send or an account change removes entries.
        /// </summary>
        readonly Dictionary<string, Invitation> outgoing = new();
        /// <summary>
        /// AddFriendAsync and AddFriendByIdAsync draw on this one limiter, so requests by name and
        /// requests by id share the same budget.
        /// </summary>
        readonly SlidingLimiter requestLimiter = new(10, 60f);
        /// <summary>
        /// SendChatAsync and RetryChatAsync share this limiter, so a retry counts the same as a new
        /// message.
        /// </summary>
        readonly SlidingLimiter chatLimiter = new(5, 10f);
        /// <summary>
        /// InviteAsync checks this only after the per-friend wait has passed, so an attempt refused
        /// by that wait does not use up the limiter.
        /// </summary>
        readonly SlidingLimiter inviteLimiter = new(6, 60f);
        /// <summary>
        /// The time of the last invitation attempt to each friend. It is written before hosting, so
        /// even an attempt whose hosting fails starts the 15 s wait.
        /// </summary>
        readonly Dictionary<string, float> lastInviteTo = new();
        /// <summary>
        /// Ids of invitations already received. OnInvite drops any message whose id is already in
        /// this set.
        /// </summary>
        readonly HashSet<string> seenInvites = new();
        /// <summary>
        /// Friends we are hosting a game for right now. An entry lasts only while InviteAsync
        /// awaits HostGame, so that OnInvite can detect a crossed invitation before ours exists in
        /// outgoing.
        /// </summary>
        readonly HashSet<string> invitingNow = new();
        /// <summary>
        /// A crossed invitation that arrived while we were still hosting, when KeepsHosting said we
        /// lose. InviteAsync joins it once hosting returns.
        /// </summary>
        readonly Dictionary<string, Invitation> joinInstead = new();
        /// <summary>
        /// A crossed invitation held while we keep our own game. FallBackToSetAside joins it if our
        /// hosting or our send fails, and EndOutgoing drops it unless our invitation was accepted.
        /// </summary>
        readonly Dictionary<string, Invitation> setAside = new();
        /// <summary>
        /// Chat messages sent live that are waiting for an "ack" reply. Each entry records when the
        /// message was sent, so that Tick can settle it after 12 s.
        /// </summary>
        readonly List<(string friend, string id, float when)> awaitingAck = new();
        /// <summary>
        /// Starting far in the past makes the first non-forced PublishPresence pass the 60 s
        /// heartbeat test.
        /// </summary>
        float lastBeat = -999f;
        /// <summary>
        /// The activity sent last. PublishPresence skips sending while the activity is unchanged
        /// and the heartbeat is still fresh.
        /// </summary>
        string publishedState = "";

        /// <summary>Host the game an invitation announces. Returns the lobby id, the token
        /// and, when it failed, an error message; a failure is announced and the invitation
        /// fails. Direct-connection builds answer with (server code, match id, null).</summary>
        public static Func<Task<(string lobby, string token, string error)>> HostGame = DefaultHostGame;

        /// <summary>Join an id taken from an invitation. Returns the failure, or null once
        /// the connection is established. Direct builds receive the server code and the match
        /// id in <paramref name="lobby"/>.</summary>
        public static Func<string, string, Task<string>> JoinGame = DefaultJoinGame;

        /// <summary>An invitation ended: take the game down if nothing else uses it.</summary>
        public static Action<string> RevokeGame = DefaultRevoke;

        /// <summary>Injected by tests; <see cref="Time.unscaledTime"/> otherwise.</summary>
        public static Func<float> Clock = () => Time.unscaledTime;

        /// <summary>
        /// Copies the last picked map and difficulty onto NetSession before hosting. With a server,
        /// it hosts through HostForServerInviteAsync and returns the join code, with a fresh id in
        /// the token slot. Otherwise it hosts a lobby and returns the lobby id and token. Either
        /// failure returns nulls with the session's error, and IsFriendMatch is set only when
        /// hosting succeeds.
        /// </summary>
        static async Task<(string lobby, string token, string error)> DefaultHostGame()
        {
            var session = NetSession.GetOrCreate();
            NetSession.RequestedMapId = MapCatalog.LastPicked;
            NetSession.RequestedDifficulty = FriendDifficultyRules.LastPicked;
            if (NetSession.HasServer)
            {
                if (!await session.HostForServerInviteAsync())
                    return (null, null, session.Error);
                session.IsFriendMatch = true;
                return (session.JoinCode, SocialRules.NewId(), null);
            }
            if (!await session.HostForInviteAsync())
                return (null, null, session.Error);
            session.IsFriendMatch = true;
            return (session.Lobby.LobbyId, session.Lobby.Token, null);
        }

        /// <summary>
        /// Works like DefaultHostGame. With a server, only the lobby argument is used and the token
        /// is ignored; otherwise both go to JoinInviteAsync. Returns null on success, or the
        /// session's error.
        /// </summary>
        static async Task<string> DefaultJoinGame(string lobby, string token)
        {
            var session = NetSession.GetOrCreate();
            bool joined = NetSession.HasServer
                ? await session.JoinAsync(lobby)
                : await session.JoinInviteAsync(lobby, token);
            if (joined) session.IsFriendMatch = true;
            return joined ? null : session.Error;
        }

        /// <summary>
        /// Called whenever an invitation ends. It acts only on a session that is hosting this exact
        /// lobby and has no connection yet: a server host leaves, and a lobby host rotates its
        /// token. A connected session is left alone, so ending an invitation does not drop a match
        /// that is under way.
        /// </summary>
        static void DefaultRevoke(string lobby)
        {
            var s = NetSession.Instance;
            if (s && s.UsesServer && s.Role == NetRole.Host && s.JoinCode == lobby && !s.IsConnected)
            {
                s.Leave("invitation ended");
                return;
            }
            // Nobody joined yet: a fresh token keeps the old invitation from being used.
            if (s && s.Lobby != null && s.Lobby.LobbyId == lobby && !s.IsConnected)
                s.Lobby.RotateTokenAsync();
        }

        /// <summary>
        /// Creates the hub on first use and marks it DontDestroyOnLoad. Awake runs inside
        /// AddComponent and assigns Instance, so the component returned is already the Instance.
        /// </summary>
        public static SocialHub GetOrCreate()
        {
            if (Instance) return Instance;
            var go = new GameObject("SocialHub");
            DontDestroyOnLoad(go);
            return go.AddComponent<SocialHub>();
        }

        /// <summary>
        /// A second hub destroys its own GameObject and returns before subscribing, so only the
        /// surviving hub listens to AccountClient. NotLinked is chosen only when there is no
        /// factory, no server and no linked Unity services.
        /// </summary>
        void Awake()
        {
            if (Instance && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            if (BackendFactory == null && !NetSession.HasServer && !ElteRel.Net.UgsServices.IsLinked)
                State = SocialState.NotLinked;
            AccountClient.Changed += OnAccountChanged;
        }

        /// <summary>
        /// Clears everything tied to the previous account. Stop and Unhook run before Backend is
        /// set to null because both need the old backend. Clearing connecting makes the next
        /// ConnectAsync start a new attempt instead of returning the old task. If someone is logged
        /// in, it reconnects at once.
        /// </summary>
        void OnAccountChanged()
        {
            (Backend as ServerSocialBackend)?.Stop();
            Unhook();
            Backend = null;
            Chat = null;
            connecting = null;
            outgoing.Clear();
            setAside.Clear();
            joinInstead.Clear();
            LastAccepted = null;
            IncomingInvite = null;
            if (State != SocialState.NotLinked) State = SocialState.Idle;
            Changed?.Invoke();
            if (AccountClient.LoggedIn) ConnectAsync();
        }

        /// <summary>
        /// Null whenever the current backend does not implement IPlayerDirectory. SearchPageAsync
        /// reports that case as not connected.
        /// </summary>
        public IPlayerDirectory Directory => Backend as IPlayerDirectory;

        /// <summary>All players, online first, so people can be added without knowing anyone's
        /// exact code. The error is set when the service offers no directory.</summary>
        public async Task<(IReadOnlyList<PlayerResult> players, int online, string error)> SearchPlayersAsync(string query)
        {
            // Passes offset 0 and limit 0 on to the directory. On an error, the page is an empty
            // PlayerPage.
            var (page, error) = await SearchPageAsync(query, 0, 0);
            return (page.Players, page.Online, error);
        }

        /// <summary><paramref name="offset"/> pages through.</summary>
        public async Task<(PlayerPage page, string error)> SearchPageAsync(string query, int offset, int limit)
        {
            // Never throws. A missing connection and any exception both become an empty page with
            // a message; a SocialException's text is shown unchanged.
            if (State != SocialState.Ready || Directory == null)
                return (new PlayerPage(), "Not connected to the friends service.");
            try
            {
                return (await Directory.SearchAsync(query, offset, limit), null);
            }
            catch (Exception e)
            {
                return (new PlayerPage(), e is SocialException ? e.Message : "Search failed: " + e.Message);
            }
        }

        public Task<string> AddFriendByIdAsync(string id)
        {
            var backend = Backend;
            // Only a ServerSocialBackend can send a request by id. Copying Backend first means the
            // type test and the later call use the same object.
            if (!(backend is ServerSocialBackend server))
                return Task.FromResult("Not connected to the friends service.");
            if (!requestLimiter.TryUse(Clock()))
                return Task.FromResult("Too many friend requests. Wait a minute and try again.");
            return Run(() => server.SendRequestToIdAsync(id), "Friend request sent.");
        }

        /// <summary>
        /// Runs the same teardown as OnAccountChanged, but keeps the hub's state. Instance is
        /// cleared only if this hub owns it.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            AccountClient.Changed -= OnAccountChanged;
            (Backend as ServerSocialBackend)?.Stop();
            Unhook();
        }

        // ---------------------------------------------------------- queries

        public IEnumerable<SocialRelation> Of(RelationKind kind)
        {
            // Yields nothing until the backend is ready, so lists and counts read as empty while
            // connecting. The iterator is lazy, so Backend is read when the result is enumerated,
            // not when Of is called.
            if (Backend == null || !Backend.Ready) yield break;
            foreach (var r in Backend.Relations)
                if (r.Kind == kind) yield return r;
        }

        /// <summary>
        /// A linear scan that returns the first match. A null kind matches any relation, so
        /// Find(id) returns whichever relation with that id comes first.
        /// </summary>
        public SocialRelation Find(string id, RelationKind? kind = null)
        {
            if (Backend == null || !Backend.Ready || string.IsNullOrEmpty(id)) return null;
            foreach (var r in Backend.Relations)
                if (r.Id == id && (kind == null || r.Kind == kind)) return r;
            return null;
        }

        public bool IsFriend(string id) => Find(id, RelationKind.Friend) != null;
        public bool IsBlocked(string id) => Find(id, RelationKind.Blocked) != null;

        public int IncomingCount
        {
            // Enumerates Of again on every read, so the cost grows with the number of relations.
            get { int n = 0; foreach (var _ in Of(RelationKind.Incoming)) n++; return n; }
        }

        /// <summary>What a hub button shows: unread chat plus requests awaiting an answer.</summary>
        public int BadgeCount => (Chat?.TotalUnread ?? 0) + IncomingCount;

        // ---------------------------------------------------------- connection

        Task connecting;

        /// <summary>Safe to call any number of times and from anywhere.</summary>
        public Task ConnectAsync()
        {
            // Ready and NotLinked both return at once, so calling this after a successful connect
            // costs nothing, and NotLinked never connects.
            if (State == SocialState.Ready || State == SocialState.NotLinked)
                return Task.CompletedTask;
            // Concurrent callers share the attempt already in flight. Once it completes, the next
            // call starts a new one; this is how an Error state gets retried.
            if (connecting != null && !connecting.IsCompleted) return connecting;
            return connecting = Connect();
        }

        /// <summary>
        /// Subscribes to backend events only when it creates the backend, so a retry after an error
        /// reuses the same subscriptions and does not add duplicates. Chat and Ready are set only
        /// after InitializeAsync succeeds; on failure State becomes Error and Chat keeps its
        /// previous value.
        /// </summary>
        async Task Connect()
        {
            State = SocialState.Connecting;
            Error = "";
            Changed?.Invoke();
            try
            {
                if (Backend == null)
                {
                    Backend = BackendFactory != null
                        ? BackendFactory()
                        : NetSession.HasServer ? new ServerSocialBackend() : new UgsSocialBackend();
                    Backend.RelationsChanged += OnRelations;
                    Backend.MessageReceived += OnMessage;
                    Backend.ConnectionChanged += OnConnection;
                }
                await Backend.InitializeAsync(PlayerDataService.Data.displayName);
                Chat = new ChatStore(Backend.LocalId,
                    !(PlayerDataService.Store is InMemoryPlayerDataStore));
                State = SocialState.Ready;
                Debug.Log("[ElteRel][Social] Ready as " + Backend.LocalName + " (" + Backend.LocalId + ")");
                // Forced, so the first presence goes out right after connecting, whatever the
                // heartbeat says.
                PublishPresence(true);
            }
            catch (Exception e)
            {
                State = SocialState.Error;
                Error = e is SocialException ? e.Message : "Couldn't connect to the friends service: " + e.Message;
                Debug.LogWarning("[ElteRel][Social] " + Error);
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Runs before Backend is replaced or the hub is destroyed, so the old backend's events no
        /// longer reach this hub.
        /// </summary>
        void Unhook()
        {
            if (Backend == null) return;
            Backend.RelationsChanged -= OnRelations;
            Backend.MessageReceived -= OnMessage;
            Backend.ConnectionChanged -= OnConnection;
        }

        void OnRelations()
        {
            // A pending invitation is dropped when its sender is no longer among the friends, for
            // example after they remove us.
            if (IncomingInvite != null && IncomingInvite.State == InviteState.Pending
                && !IsFriend(IncomingInvite.FriendId))
                EndIncoming(InviteState.Cancelled, "That invitation is no longer available.");
            Changed?.Invoke();
        }

        void OnConnection(bool up)
        {
            LiveConnection = up;
            // Forced after a reconnect, so friends see the current activity without waiting for
            // the heartbeat.
            if (up) PublishPresence(true);
            Changed?.Invoke();
        }

        // ---------------------------------------------------------- relations

        public Task<string> AddFriendAsync(string query)
        {
            // Validation depends on the backend. Server accounts take a username, trimmed, with
            // null treated as empty; other backends need a query that passes
            // SocialRules.IsFriendQuery. Only a query that passes validation uses up the request
            // limiter.
            if (Backend is ServerSocialBackend)
            {
                if (!AccountClient.IsValidUsername((query ?? "").Trim()))
                    return Task.FromResult(
                        "Enter their username (3-16 letters, numbers or _ (no spaces)).");
            }
            else
            {
                if (!SocialRules.IsFriendQuery(query, out _))
                    return Task.FromResult(
                        "Enter a player name with its tag (like Sam#4821) or a player ID.");
            }
            if (!requestLimiter.TryUse(Clock()))
                return Task.FromResult("Too many friend requests. Wait a minute and try again.");
            return Run(() => Backend.SendRequestAsync(query), "Friend request sent.");
        }

        /// <summary>
        /// Each of these goes through Run, so each needs Ready and returns either its success text
        /// or an error message.
        /// </summary>
        public Task<string> AcceptAsync(string id) => Run(() => Backend.AcceptAsync(id), "You're now friends.");
        public Task<string> DeclineAsync(string id) => Run(() => Backend.DeclineAsync(id), "Request declined.");
        public Task<string> CancelRequestAsync(string id) => Run(() => Backend.CancelAsync(id), "Request cancelled.");

        public async Task<string> RemoveFriendAsync(string id)
        {
            // Invitations with this friend end first, without notifying them, whether or not the
            // removal then succeeds.
            CancelInvitesWith(id);
            return await Run(() => Backend.RemoveFriendAsync(id), "Friend removed.");
        }

        public async Task<string> BlockAsync(string id)
        {
            CancelInvitesWith(id);
            var result = await Run(() => Backend.BlockAsync(id), "Player blocked.");
            // Chat history is forgotten when the block shows up in relations or Run returned its
            // success text. The comparison uses the literal text, so both strings must be changed
            // together.
            if (IsBlocked(id) || result == "Player blocked.")
            {
                Chat?.Forget(id);
                Changed?.Invoke();
            }
            return result;
        }

        public bool CanReport => Backend is IReportable;

        public async Task<string> ReportAsync(string id, string name, string reason)
        {
            // Only a backend implementing IReportable can report. The name passes through
            // SocialRules.SafeName before it goes into the thanks text.
            if (!(Backend is IReportable reportable)) return "Reporting needs a ElteRel account.";
            return await Run(() => reportable.ReportAsync(id, reason),
                "Thanks. " + SocialRules.SafeName(name) +
                " was reported: ElteRel moderators will review your recent chat. You can also block them.");
        }

        public Task<string> UnblockAsync(string id)
            => Run(() => Backend.UnblockAsync(id), "Unblocked. Send a new friend request to be friends again.");

        /// <summary>
        /// Passes null as the success text, so null means success for this call.
        /// </summary>
        public Task<string> RefreshAsync() => Run(() => Backend.RefreshAsync(), null);

        /// <summary>
        /// Shared wrapper for user actions. It refuses unless Ready and raises Changed only after
        /// the action succeeds. A SocialException's message is returned unchanged; any other
        /// exception is logged and returned with a generic prefix.
        /// </summary>
        async Task<string> Run(Func<Task> action, string success)
        {
            if (State != SocialState.Ready) return "Not connected to the friends service.";
            try
            {
                await action();
                Changed?.Invoke();
                return success;
            }
            catch (SocialException e)
            {
                return e.Message;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ElteRel][Social] " + e);
                return "Something went wrong: " + e.Message;
            }
        }

        // ---------------------------------------------------------- chat

        /// <summary>False on Unity Friends, whose messages vanish unless both players are
        /// online. Callers explain rather than send into silence.</summary>
        public bool KeepsOfflineMessages => Backend is IOfflineMailbox;

        /// <summary>
        /// An Unknown status counts as offline for chat decisions.
        /// </summary>
        static bool IsOffline(SocialRelation f)
            => f.Status == FriendStatus.Offline || f.Status == FriendStatus.Unknown;

        /// <summary>Null when chat with this friend can proceed.</summary>
        public string ChatUnavailable(string friendId)
        {
            // Checks run in this order: connection, friendship, then offline without a mailbox. An
            // offline friend can still be messaged when the backend keeps offline messages.
            var f = Find(friendId, RelationKind.Friend);
            if (State != SocialState.Ready) return "Not connected to the friends service.";
            if (f == null) return "You can only message friends.";
            if (IsOffline(f) && !KeepsOfflineMessages)
                return f.Name + " is offline. Messages are delivered only while you are both online (Unity Friends keeps no offline mailbox).";
            return null;
        }

        /// <summary>Explains where the message will go before it is sent, so the user isn't
        /// left guessing; null when the friend will get it live.</summary>
        public string OfflineChatNote(string friendId)
        {
            var f = Find(friendId, RelationKind.Friend);
            // Returns a note only for an offline friend on a backend with a mailbox. Every other
            // case returns null, including when the id is not a friend.
            if (f == null || !IsOffline(f) || !KeepsOfflineMessages) return null;
            return f.Name + " is offline. Your messages wait for them and they're notified when they next open ElteRel.";
        }

        public async Task<string> SendChatAsync(string friendId, string text)
        {
            // Problems with the text are reported before availability. The limiter is used up only
            // once both checks pass.
            var problem = SocialRules.CheckChat(text) ?? ChatUnavailable(friendId);
            if (problem != null) return problem;
            if (!chatLimiter.TryUse(Clock())) return "You're sending messages too fast. Wait a few seconds.";
            // The message gets a fresh id here. RetryChatAsync reuses that id, and the friend's
            // ack refers to it.
            var msg = new ChatMessage
            {
                id = SocialRules.NewId(),
                from = Backend.LocalId,
                text = SocialRules.CleanChat(text),
                sentUnixMs = SocialRules.NowUnixMs(),
                incoming = false
            };
            // Saved first so a dropped connection can't lose what was typed.
            Chat.Add(friendId, msg);
            Changed?.Invoke();
            return await Deliver(friendId, msg);
        }

        /// <summary>A message that failed retries rather than being typed again: the id stays
        /// the same, so it can't arrive twice.</summary>
        public async Task<string> RetryChatAsync(string friendId, string messageId)
        {
            var msg = Chat?.Get(friendId, messageId);
            // A message that is unknown, incoming or already delivered returns null, as if nothing
            // were wrong.
            if (msg == null || msg.incoming || msg.delivered) return null;
            var problem = ChatUnavailable(friendId);
            if (problem != null) return problem;
            if (!chatLimiter.TryUse(Clock())) return "You're sending messages too fast. Wait a few seconds.";
            return await Deliver(friendId, msg);
        }

        /// <summary>
        /// After a successful send, a message still not delivered is marked stored when the backend
        /// has a mailbox and the friend is offline or not found. Otherwise it stays pending and
        /// joins awaitingAck. A message marked delivered during the send is left as it is. Any
        /// exception marks the message failed and returns an error text.
        /// </summary>
        async Task<string> Deliver(string friendId, ChatMessage msg)
        {
            try
            {
                await Backend.SendAsync(friendId, new SocialMessage
                {
                    type = "chat", id = msg.id, text = msg.text,
                    sent = msg.sentUnixMs, name = Backend.LocalName
                });
                if (!msg.delivered)
                {
                    // The friend is looked up after the send, so the status is the one current
                    // when the send finished.
                    var therto = Find(friendId, RelationKind.Friend);
                    if (KeepsOfflineMessages && (therto == null || IsOffline(therto)))
                        // Waits for them in the mailbox.
                        Chat.SetDelivery(friendId, msg.id, delivered: false, failed: false, stored: true);
                    else
                    {
                        Chat.SetDelivery(friendId, msg.id, delivered: false, failed: false, stored: false);
                        // Awaits their acknowledgement; Tick settles it when none comes.
                        awaitingAck.Add((friendId, msg.id, Clock()));
                    }
                }
                Changed?.Invoke();
                return null;
            }
            catch (Exception e)
            {
                Chat.SetDelivery(friendId, msg.id, delivered: false, failed: true, stored: false);
                Changed?.Invoke();
                return e is SocialException ? e.Message : "Couldn't send: " + e.Message;
            }
        }

        public void MarkRead(string friendId)
        {
            // Does nothing when there is nothing unread, so Changed is not raised without a
            // reason.
            if (Chat == null || Chat.Unread(friendId) == 0) return;
            Chat.MarkRead(friendId);
            Changed?.Invoke();
        }

        // ---------------------------------------------------------- invitations

        /// <summary>Null when an invitation can be sent right now.</summary>
        public string InviteUnavailable(string friendId)
        {
            // Online permission is checked first, so its refusal message wins over every other
            // reason.
            if (!NetSession.OnlineAllowed(out var denied)) return denied;
            var f = Find(friendId, RelationKind.Friend);
            if (State != SocialState.Ready) return "Not connected to the friends service.";
            if (f == null) return "You can only invite friends.";
            if (f.Status == FriendStatus.Offline || f.Status == FriendStatus.Unknown)
                return f.Name + " is offline.";
            if (f.Status == FriendStatus.InMatch) return f.Name + " is in a match right now.";
            var s = NetSession.Instance;
            // A guest session counts as already in a game even before it connects.
            if (s && (s.IsConnected || s.Role == NetRole.Guest))
                return "You're already in an online game.";
            // Only a Pending invitation blocks a new one. Ended invitations stay in outgoing but
            // do not block.
            if (outgoing.TryGetValue(friendId, out var o) && o.State == InviteState.Pending)
                return "You've already invited " + f.Name + ".";
            return null;
        }

        /// <summary>Two players can send an invitation at the same instant and receive each
        /// other's. One of the two games has to be given up: the player whose own account id
        /// sorts first keeps hosting, and the other joins that game instead. Both ids are
        /// public, so the two machines reach the same decision without speaking.</summary>
        public static bool KeepsHosting(string localId, string friendId)
            => string.CompareOrdinal(localId ?? "", friendId ?? "") < 0;

        /// <summary>
        /// Returns null on success, or a message. The steps run in order: resolve a pending
        /// invitation from the same friend, check availability, the per-friend wait, the shared
        /// limiter, then host, then send. Returns from the hosting await may be redirected to the
        /// friend's game by joinInstead or setAside.
        /// </summary>
        public async Task<string> InviteAsync(string friendId)
        {
            // Both players may invite at once: each then holds an invitation for a game
            // the other is creating. It is settled here at once, by the same rule on both
            // machines.
            if (IncomingInvite != null && IncomingInvite.State == InviteState.Pending
                && IncomingInvite.FriendId == friendId && !IncomingInvite.IsExpired(Clock()))
            {
                // Theirs arrived already: hosting too would leave two games.
                Debug.Log("[ElteRel][Social] " + IncomingInvite.FriendName +
                          " had already invited us: accepting instead of hosting a second game.");
                Notice?.Invoke(IncomingInvite.FriendName + " had already invited you: joining their game.");
                // Accepting their invitation here skips every later check, including the invite
                // limiters.
                return await AcceptInviteAsync();
            }
            var problem = InviteUnavailable(friendId);
            if (problem != null) return problem;
            var now = Clock();
            if (lastInviteTo.TryGetValue(friendId, out var last) && now - last < InvitePerFriendSeconds)
                return $"Wait {Mathf.CeilToInt(InvitePerFriendSeconds - (now - last))} s before inviting them again.";
            if (!inviteLimiter.TryUse(now)) return "Too many invitations. Wait a minute.";
            lastInviteTo[friendId] = now;
            var friend = Find(friendId, RelationKind.Friend);
            // The finally block removes this mark even when HostGame throws, so OnInvite never
            // keeps treating the friend as someone we are inviting.
            invitingNow.Add(friendId);
            string lobby, token, hostError;
            try
            {
                (lobby, token, hostError) = await HostGame();
            }
            finally
            {
                invitingNow.Remove(friendId);
            }
            // Their invitation arrived while we were hosting: join it instead,
            // rather than telling them their own isn't wanted.
            if (joinInstead.TryGetValue(friendId, out var theirs))
            {
                joinInstead.Remove(friendId);
                // Our game is taken down only if hosting succeeded; a failed host has no lobby to
                // revoke.
                if (hostError == null) RevokeGame?.Invoke(lobby);
                return await JoinCrossed(theirs);
            }
            // Hosting failed. If their crossed invitation was set aside, it is joined; otherwise
            // the host error is returned.
            if (hostError != null) return await FallBackToSetAside(friendId, hostError);
            // Reads the setup after hosting, so the map and level announced are the ones the
            // session now hosts, when it has one.
            var (mapId, level) = AnnouncedSetup();
            var inv = new Invitation
            {
                Id = SocialRules.NewId(),
                FriendId = friendId,
                FriendName = friend?.Name ?? "your friend",
                LobbyId = lobby,
                Token = token,
                Incoming = false,
                ExpiresAt = Clock() + 60f,
                MapId = mapId,
                Level = level,
            };
            // Stored before sending, so a reply or a crossed invitation that arrives during the
            // send finds it Pending.
            outgoing[friendId] = inv;
            try
            {
                await Backend.SendAsync(friendId, new SocialMessage
                {
                    type = "invite", id = inv.Id, lobby = inv.LobbyId, token = inv.Token,
                    ttl = 60, sent = SocialRules.NowUnixMs(),
                    name = Backend.LocalName,
                    map = mapId, level = (byte)level
                });
            }
            catch (Exception e)
            {
                // Removed so that no Pending entry stays behind. lastInviteTo was already written,
                // so the 15 s wait still applies.
                outgoing.Remove(friendId);
                var error = e is SocialException ? e.Message : "Couldn't send the invitation: " + e.Message;
                // Their invitation may still arrive after ours fails: joining theirs is
                // always one step from a game.
                return await FallBackToSetAside(friendId, error);
            }
            // Success returns null. The invitation then waits for a reply, for a cancel, or for
            // Tick to expire it after 60 s.
            Debug.Log($"[ElteRel][Social] Invited {inv.FriendName} ({friendId}) to lobby {inv.LobbyId}");
            Changed?.Invoke();
            return null;
        }

        /// <summary>The setup an invitation announces: the one the host hosted, falling back
        /// to the last picked.</summary>
        static (string mapId, FriendDifficulty level) AnnouncedSetup()
        {
            // Uses the session's map and difficulty only when this machine is the host and a map
            // is set; otherwise it uses the last picked ones.
            var s = NetSession.Instance;
            if (s && s.Role == NetRole.Host && !string.IsNullOrEmpty(s.MapId))
                return (s.MapId, s.Difficulty);
            return (MapCatalog.LastPicked, FriendDifficultyRules.LastPicked);
        }

        /// <summary>When our own game falls through while the other player's crossed
        /// invitation is set aside, join theirs instead.</summary>
        async Task<string> FallBackToSetAside(string friendId, string error)
        {
            // The set-aside invitation is consumed either way. An expired one is dropped and the
            // original error is returned.
            if (!setAside.TryGetValue(friendId, out var theirs)) return error;
            setAside.Remove(friendId);
            if (theirs.IsExpired(Clock())) return error;
            Debug.Log("[ElteRel][Social] Our invitation failed (" + error +
                      "); joining " + theirs.FriendName + "'s crossed invitation instead.");
            return await JoinCrossed(theirs);
        }

        /// <summary>
        /// A different pending incoming invitation is declined first, because IncomingInvite holds
        /// only one. Theirs is then accepted through the normal path, so state, replies and
        /// LastAccepted are handled as for an ordinary accept.
        /// </summary>
        async Task<string> JoinCrossed(Invitation theirs)
        {
            if (IncomingInvite != null && IncomingInvite.State == InviteState.Pending
                && IncomingInvite.FriendId != theirs.FriendId)
                DeclineInvite();
            CrossedResolved++;
            IncomingInvite = theirs;
            Notice?.Invoke("You and " + theirs.FriendName +
                           " invited each other: joining " + theirs.FriendName + "'s game.");
            Changed?.Invoke();
            return await AcceptInviteAsync();
        }

        /// <summary>Joins the last accepted game again. Returns null on success, the
        /// reason when nothing is pending or the game can't be joined.</summary>
        public async Task<string> RetryJoinAsync()
        {
            var inv = LastAccepted;
            // Needs an accepted invitation still inside the RetrySeconds window. A negative
            // AcceptedAt counts as never accepted.
            if (inv == null || inv.AcceptedAt < 0 || Clock() - inv.AcceptedAt > RetrySeconds)
                return "That game is no longer available. Invite your friend again.";
            if (!NetSession.OnlineAllowed(out var denied)) return denied;
            var s = NetSession.Instance;
            // A session that is already connected or busy counts as success, so repeated taps do
            // not start a second join.
            if (s && (s.IsConnected || s.Busy)) return null;
            // A failed session is left first, so the new join starts from a clean session.
            if (s && s.Phase == NetPhase.Failed) s.Leave("retrying");
            Debug.Log("[ElteRel][Social] Retrying the connection to " + inv.FriendName + "'s game");
            var error = await JoinGame(inv.LobbyId, inv.Token);
            if (error != null)
            {
                // The error is kept on the invitation and also returned. The invitation's State is
                // not changed here.
                inv.Note = error;
                Changed?.Invoke();
                return error;
            }
            Changed?.Invoke();
            return null;
        }

        /// <summary>The user started a match by another route: the game is theirs, not one
        /// still worth retrying.</summary>
        public void ForgetLastAccepted() => LastAccepted = null;

        public void CancelInvite(string friendId)
        {
            // Only a pending invitation can be cancelled. The friend is told, and the hosted game
            // is revoked through EndOutgoing.
            if (!outgoing.TryGetValue(friendId, out var inv) || inv.State != InviteState.Pending) return;
            EndOutgoing(inv, InviteState.Cancelled, "Invitation cancelled.", notifyFriend: true);
        }

        public async Task<string> AcceptInviteAsync()
        {
            var inv = IncomingInvite;
            if (inv == null || inv.State != InviteState.Pending) return "There's no invitation to accept.";
            // An expired invitation is ended as Expired before it is reported, so it no longer
            // counts as pending.
            if (inv.IsExpired(Clock())) { EndIncoming(InviteState.Expired, "That invitation has expired."); return "That invitation has expired."; }
            if (!NetSession.OnlineAllowed(out var denied)) return denied;
            // Marked Accepted before the join, so Tick cannot expire it during the await.
            // AcceptedAt starts the retry window.
            inv.State = InviteState.Accepted;
            inv.AcceptedAt = Clock();
            LastAccepted = inv;
            // Any pending invitations we sent are withdrawn, with each friend notified.
            CancelOtherOutgoing(inv.FriendId);
            Changed?.Invoke();
            // Not awaited, so the host hears at once. SafeSend logs send failures instead of
            // throwing.
            _ = Reply(inv, "accepted");
            var error = await JoinGame(inv.LobbyId, inv.Token);
            if (error != null)
            {
                inv.State = InviteState.Failed;
                inv.Note = error;
                // The host's OnMessage has no case for "unavailable", so its default branch ends
                // the invitation as Failed.
                _ = Reply(inv, "unavailable");
                Notice?.Invoke("Couldn't join: " + error);
                Changed?.Invoke();
                return error;
            }
            Changed?.Invoke();
            return null;
        }

        public void DeclineInvite()
        {
            var inv = IncomingInvite;
            // Only a pending invitation is declined. The reply goes out before the local state
            // ends.
            if (inv == null || inv.State != InviteState.Pending) return;
            _ = Reply(inv, "declined");
            EndIncoming(InviteState.Declined, null);
        }

        /// <summary>
        /// Collects the pending outgoing invitations first, then ends each one as Cancelled with
        /// the friend notified and no notice shown.
        /// </summary>
        void CancelOtherOutgoing(string joining)
        {
            // The player is in someone's game now: a second invitation must not also be waiting.
            var others = new List<Invitation>();
            foreach (var o in outgoing.Values)
                if (o.State == InviteState.Pending) others.Add(o);
            foreach (var o in others)
                EndOutgoing(o, InviteState.Cancelled, null, notifyFriend: true);
        }

        /// <summary>
        /// Sends the invitation's own id back, so the receiver's OnMessage can match the reply to
        /// its outgoing entry.
        /// </summary>
        Task Reply(Invitation inv, string reply)
            => SafeSend(inv.FriendId, new SocialMessage
                { type = "invite-reply", id = inv.Id, reply = reply, sent = SocialRules.NowUnixMs(), name = Backend.LocalName });

        /// <summary>
        /// Failures are only logged, which is why callers can discard the task without awaiting it.
        /// </summary>
        async Task SafeSend(string to, SocialMessage m)
        {
            try { await Backend.SendAsync(to, m); }
            catch (Exception e) { Debug.LogWarning("[ElteRel][Social] " + m.type + " to " + to + " not sent: " + e.Message); }
        }

        /// <summary>
        /// Clears IncomingInvite after setting its final state, so a new invitation can be
        /// received. A null notice shows nothing.
        /// </summary>
        void EndIncoming(InviteState state, string notice)
        {
            if (IncomingInvite == null) return;
            IncomingInvite.State = state;
            IncomingInvite = null;
            if (notice != null) Notice?.Invoke(notice);
            Changed?.Invoke();
        }

        /// <summary>
        /// Sets the final state and note but keeps the entry in outgoing. Unless the invitation was
        /// accepted, any set-aside crossed invitation from that friend is dropped. The friend is
        /// told only when notifyFriend is true, and the lobby is always handed to RevokeGame.
        /// </summary>
        void EndOutgoing(Invitation inv, InviteState state, string notice, bool notifyFriend)
        {
            inv.State = state;
            if (state != InviteState.Accepted) setAside.Remove(inv.FriendId);
            inv.Note = notice ?? "";
            if (notifyFriend)
                _ = SafeSend(inv.FriendId, new SocialMessage
                    { type = "invite-cancel", id = inv.Id, sent = SocialRules.NowUnixMs() });
            // No game of ours is left to be found, and no connection to hold open for it.
            RevokeGame?.Invoke(inv.LobbyId);
            if (notice != null) Notice?.Invoke(notice);
            Changed?.Invoke();
        }

        /// <summary>
        /// Used by RemoveFriendAsync and BlockAsync. A pending outgoing invitation ends without
        /// telling the friend, and an incoming one from them is cancelled whatever its state.
        /// </summary>
        void CancelInvitesWith(string id)
        {
            if (outgoing.TryGetValue(id, out var o) && o.State == InviteState.Pending)
                EndOutgoing(o, InviteState.Cancelled, null, notifyFriend: false);
            if (IncomingInvite != null && IncomingInvite.FriendId == id)
                EndIncoming(InviteState.Cancelled, null);
        }

        // ---------------------------------------------------------- incoming

        public void OnMessage(string sender, SocialMessage m)
        {
            // Malformed messages are dropped first, before any lookup.
            if (!SocialRules.Validate(m, out var reason))
            {
                Debug.LogWarning("[ElteRel][Social] Dropped a malformed message (" + reason + ").");
                return;
            }
            // Blocked players and non-friends are dropped, so friend is never null in the cases
            // below.
            if (IsBlocked(sender) || !IsFriend(sender))
            {
                // Strangers never reach the chat store.
                Debug.Log("[ElteRel][Social] Dropped a message from someone who isn't a friend.");
                return;
            }
            var friend = Find(sender, RelationKind.Friend);
            switch (m.type)
            {
                case "chat":
                {
                    // A sent time of zero or less is replaced with now, and a time in the future
                    // is clamped to now.
                    var msg = new ChatMessage
                    {
                        id = m.id,
                        from = sender,
                        text = SocialRules.CleanChat(m.text),
                        sentUnixMs = m.sent > 0 ? Math.Min(m.sent, SocialRules.NowUnixMs()) : SocialRules.NowUnixMs(),
                        incoming = true
                    };
                    // Add reports whether the id was new. A duplicate is still acknowledged, so
                    // the sender stops waiting, but it raises no event.
                    bool isNew = Chat.Add(sender, msg);
                    _ = SafeSend(sender, new SocialMessage
                        { type = "ack", id = m.id, sent = SocialRules.NowUnixMs() });
                    if (isNew)
                    {
                        Debug.Log("[ElteRel][Social] Chat from " + friend.Name + ": " + msg.text);
                        ChatReceived?.Invoke(sender, msg);
                        Changed?.Invoke();
                    }
                    break;
                }
                case "ack":
                    // Proof they have the message.
                    Chat.SetDelivery(sender, m.id, delivered: true, failed: false, stored: false);
                    // Removes by message id alone, across all friends.
                    awaitingAck.RemoveAll(x => x.id == m.id);
                    Changed?.Invoke();
                    break;
                case "invite":
                    OnInvite(sender, friend, m);
                    break;
                case "invite-cancel":
                    // A cancel affects only a pending invitation with the same id, and it also
                    // clears any held crossed invitation with that id.
                    if (IncomingInvite != null && IncomingInvite.Id == m.id
                        && IncomingInvite.State == InviteState.Pending)
                        EndIncoming(InviteState.Cancelled, friend.Name + " cancelled the invitation.");
                    if (setAside.TryGetValue(sender, out var aside) && aside.Id == m.id)
                        setAside.Remove(sender);
                    if (joinInstead.TryGetValue(sender, out var held) && held.Id == m.id)
                        joinInstead.Remove(sender);
                    break;
                case "invite-reply":
                    // Only a reply matching a pending invitation's id counts, so late or repeated
                    // replies are ignored.
                    if (outgoing.TryGetValue(sender, out var inv) && inv.Id == m.id
                        && inv.State == InviteState.Pending)
                    {
                        switch (m.reply)
                        {
                            case "accepted":
                                // An accepted invitation keeps its outgoing entry and does not
                                // call RevokeGame, so the hosted game stays up for the joiner.
                                inv.State = InviteState.Accepted;
                                setAside.Remove(sender);
                                Notice?.Invoke(inv.FriendName + " accepted. Connecting…");
                                Changed?.Invoke();
                                break;
                            case "declined":
                                EndOutgoing(inv, InviteState.Declined, inv.FriendName + " declined the invitation.", false);
                                break;
                            case "busy":
                                EndOutgoing(inv, InviteState.Declined, inv.FriendName + " is busy right now.", false);
                                break;
                            // Covers "unavailable" and any other reply text.
                            default:
                                EndOutgoing(inv, InviteState.Failed, inv.FriendName + " couldn't join the game.", false);
                                break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Decides, in order: ignore a duplicate, settle a crossed invitation, ignore it if they
        /// are already joining our game, answer busy, then show it.
        /// </summary>
        void OnInvite(string sender, SocialRelation friend, SocialMessage m)
        {
            // The id guards against the same invitation arriving twice.
            if (!seenInvites.Add(m.id)) return;
            // Crossed invitations: two players inviting each other at once. Each already
            // holds an invitation for the game the other is creating. Answering "busy" or
            // keeping the waiting one would abandon the match; one game is kept, the other's
            // starter joins it.
            bool weAreInviting = invitingNow.Contains(sender);
            // Our invitation counts only while it is pending; an accepted one is handled by the
            // next check.
            bool weHaveInvited = outgoing.TryGetValue(sender, out var outInv)
                                 && outInv.State == InviteState.Pending;
            if (weAreInviting || weHaveInvited)
            {
                OnCrossedInvite(sender, friend, m, weHaveInvited ? outInv : null);
                return;
            }
            // Our own game is already underway (the connection leg of a match they
            // accepted, with their invitation still waiting): joining theirs would
            // hang up the game we are playing.
            if (outgoing.TryGetValue(sender, out var ours) && ours.State == InviteState.Accepted
                && !ours.IsExpired(Clock()))
            {
                // Nothing is sent back, so their invitation simply expires on their side.
                Debug.Log("[ElteRel][Social] " + friend.Name + " is joining our game; their older invitation is ignored.");
                return;
            }
            // One game at a time: a match in progress, a lobby to watch, or an
            // invitation to answer first.
            var online = NetSession.Instance;
            // Busy means a live or busy session, another pending invitation, or online play not
            // being allowed.
            if ((online && (online.IsConnected || online.Busy))
                || (IncomingInvite != null && IncomingInvite.State == InviteState.Pending)
                || !NetSession.OnlineAllowed(out _))
            {
                Debug.Log("[ElteRel][Social] Invitation from " + friend.Name + " answered 'busy'.");
                _ = SafeSend(sender, new SocialMessage
                    { type = "invite-reply", id = m.id, reply = "busy", sent = SocialRules.NowUnixMs() });
                return;
            }
            var inv = IncomingFrom(sender, friend, m);
            // An invitation that has already expired is dropped silently. Its id is still in
            // seenInvites.
            if (inv.IsExpired(Clock())) return;
            IncomingInvite = inv;
            Debug.Log($"[ElteRel][Social] Invitation from {friend.Name} (lobby {m.lobby}), {inv.SecondsLeft(Clock()):0} s to answer");
            InviteReceived?.Invoke(inv);
            Changed?.Invoke();
        }

        /// <summary>
        /// A map unknown to MapCatalog becomes an empty string, and the level is sanitized. The
        /// expiry comes from SocialRules.InviteExpiry, using both the message and the local clocks.
        /// </summary>
        Invitation IncomingFrom(string sender, SocialRelation friend, SocialMessage m)
            => new Invitation
            {
                Id = m.id,
                FriendId = sender,
                FriendName = friend.Name,
                LobbyId = m.lobby,
                Token = m.token,
                Incoming = true,
                ExpiresAt = SocialRules.InviteExpiry(m, SocialRules.NowUnixMs(), Clock()),
                MapId = MapCatalog.Get(m.map) != null ? m.map : "",
                Level = FriendDifficultyRules.Sanitize(m.level)
            };

        /// <summary>Both players invited the other at once. One of the two games has to
        /// be given up: the player whose own account id sorts first hosts it, the other
        /// joins. Both ids are public, so both machines reach the same decision.</summary>
        void OnCrossedInvite(string sender, SocialRelation friend, SocialMessage m, Invitation mine)
        {
            var theirs = IncomingFrom(sender, friend, m);
            if (theirs.IsExpired(Clock())) return;
            // Example: with the local id "a7" and the sender "b2", CompareOrdinal is negative, so
            // this machine keeps hosting. The sender computes ("b2", "a7"), gets a positive
            // result, and joins. Equal ids give false on both sides.
            if (KeepsHosting(Backend.LocalId, sender))
            {
                Debug.Log("[ElteRel][Social] Crossed invitations with " + friend.Name +
                          ": keeping our game; theirs set aside.");
                // Joined if our own fails; shown nowhere until then.
                setAside[sender] = theirs;
                return;
            }
            Debug.Log("[ElteRel][Social] Crossed invitations with " + friend.Name +
                      ": joining their game, withdrawing ours.");
            // If our invitation already went out, it is withdrawn with the friend notified and
            // theirs is joined without awaiting. Otherwise theirs waits in joinInstead for
            // InviteAsync.
            if (mine != null)
            {
                EndOutgoing(mine, InviteState.Cancelled, null, notifyFriend: true);
                _ = JoinCrossed(theirs);
            }
            else
                // Ours is still being hosted; InviteAsync joins theirs once hosting returns.
                joinInstead[sender] = theirs;
        }

        // ---------------------------------------------------------- the sweep

        void Update() => Tick();

        /// <summary>Public so tests can drive expiry without waiting in real time.</summary>
        public void Tick()
        {
            // Nothing expires while not Ready, so invitations can stay pending through a
            // disconnect.
            if (State != SocialState.Ready) return;
            var now = Clock();
            // The incoming invitation is checked first and ended with a notice naming the sender.
            if (IncomingInvite != null && IncomingInvite.State == InviteState.Pending && IncomingInvite.IsExpired(now))
                EndIncoming(InviteState.Expired, "The invitation from " + IncomingInvite.FriendName + " expired.");
            foreach (var o in outgoing.Values)
                if (o.State == InviteState.Pending && o.IsExpired(now))
                {
                    // The loop stops after one expiry, so several outgoing invitations expiring
                    // together end on successive frames.
                    EndOutgoing(o, InviteState.Expired, o.FriendName + " didn't answer the invitation.", notifyFriend: true);
                    break;
                }
            // Sent only while they're online; nothing has replied in this long.
            for (int i = awaitingAck.Count - 1; i >= 0; i--)
                if (now - awaitingAck[i].when > 12f)
                {
                    // Walking from the end lets RemoveAt drop entries without skipping any. For
                    // example, a message sent at 100 s is settled on the first Tick after 112 s.
                    var (friendId, msgId, _) = awaitingAck[i];
                    awaitingAck.RemoveAt(i);
                    var msg = Chat.Get(friendId, msgId);
                    if (msg != null && !msg.delivered)
                    {
                        // Without an ack, the message counts as stored when the backend has a
                        // mailbox and as failed when it does not.
                        Chat.SetDelivery(friendId, msgId, delivered: false, failed: !KeepsOfflineMessages,
                            stored: KeepsOfflineMessages);
                        Changed?.Invoke();
                    }
                }
            // Not forced: it sends only on an activity change or a stale heartbeat.
            PublishPresence(false);
        }

        // ---------------------------------------------------------- presence

        static string CurrentActivity()
        {
            // Order sets priority: a live connection beats the Main scene, which beats hosting and
            // waiting. Everything else is menu.
            var s = NetSession.Instance;
            if (s && s.IsConnected) return "in-match";
            if (SceneManager.GetActiveScene().name == "Main") return "playing";
            if (s && s.Role == NetRole.Host && s.Phase == NetPhase.WaitingForOpponent)
                return "hosting";
            return "menu";
        }

        /// <summary>Only when what the friends would see changes, plus a slow heartbeat:
        /// friends treat a silent player as gone.</summary>
        void PublishPresence(bool force)
        {
            // Skipped until the backend is ready. Connect forces a publish once it is.
            if (Backend == null || !Backend.Ready) return;
            var state = CurrentActivity();
            var now = Clock();
            // Example: with the activity unchanged and the last beat at 100 s, a call at 130 s
            // sends nothing and a call at 161 s sends a heartbeat.
            if (!force && state == publishedState && now - lastBeat < 60f) return;
            publishedState = state;
            lastBeat = now;
            var activity = new PresenceActivity
                { state = state, beat = SocialRules.NowUnixMs() };
            // Only "in-match" sets the in-match flag. The send is not awaited, and failures are
            // only logged.
            _ = SetPresence(state == "in-match", activity);
        }

        async Task SetPresence(bool inMatch, PresenceActivity activity)
        {
            try { await Backend.SetPresenceAsync(inMatch, activity); }
            catch (Exception e) { Debug.LogWarning("[ElteRel][Social] Presence not updated: " + e.Message); }
        }

        // ---------------------------------------------------------- statics

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Runs at subsystem registration, before a scene loads, so statics from an earlier
            // play session in the editor don't carry over.
            Instance = null;
            BackendFactory = null;
            HostGame = DefaultHostGame;
            JoinGame = DefaultJoinGame;
            RevokeGame = DefaultRevoke;
            Clock = () => Time.unscaledTime;
        }
    }
}
