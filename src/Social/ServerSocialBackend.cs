/*
 * Talks to the account server for friends, presence, player search, reports and offline chat.
 * InitializeAsync requires a logged-in account, awaits one sync, then starts Loop, which syncs
 * every SyncSeconds until it is stopped or gets a 401. Each sync posts the current presence state
 * and receives the player's identity, the full relation list (rebuilt by Apply) and queued mail
 * (raised through MessageReceived). Each relation action is followed by a sync, and calls made
 * through Run surface account errors as SocialException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using ElteRel.Net;

namespace ElteRel.Social
{
    /// <summary>A player here or distant, for the search results and friend suggestions.</summary>
    public sealed class PlayerResult
    {
        public string Id = "";
        public string Name = "";
        public FriendStatus Status;
        /// <summary>
        /// Left at default(DateTime) when the server sent no positive lastSeen.
        /// </summary>
        public DateTime LastSeenUtc;
        /// <summary>Already your friend, mid-request either way, blocked, or nobody.</summary>
        public string Relation = "none";
    }

    /// <summary>One page of a search, with the directory-wide counters attached.</summary>
    public sealed class PlayerPage
    {
        public IReadOnlyList<PlayerResult> Players = Array.Empty<PlayerResult>();
        public int Online;
        /// <summary>
        /// Never below offset plus this page's player count; SearchAsync enforces this.
        /// </summary>
        public int Total;
    }
    /// <summary>
    /// Friends, presence and offline chat against ElteRel's shared server.
    /// One sync call carries everything in both directions: presence goes up,
    /// relations, incoming requests and queued chat come down.
    /// </summary>
    public sealed class ServerSocialBackend : ISocialBackend, IPlayerDirectory, IOfflineMailbox, IReportable
    {
        /// <summary>
        /// Pause in seconds before each background sync in Loop, so the first loop sync comes this
        /// long after InitializeAsync's own sync.
        /// </summary>
        public const float SyncSeconds = 3f;

        /// <summary>
        /// Field names must match the server's JSON keys, because JsonUtility maps values by field
        /// name.
        /// </summary>
        [Serializable]
        private sealed class RelationDto
        {
            public string kind = "", id = "", name = "", status = "", pfp = "", tier = "";
            /// <summary>
            /// Milliseconds since the Unix epoch; zero or less means unknown.
            /// </summary>
            public long lastSeen;
            public int elo;
        }

        [Serializable]
        private sealed class PlayerDto
        {
            public string id = "", name = "", status = "", relation = "", pfp = "", tier = "";
            public int elo;
            public long lastSeen;
        }
        [Serializable]
        private sealed class MailDto { public string from = "", payload = ""; }

        [Serializable]
        private sealed class SyncReply : AccountClient.Reply
        {
            public string id = "", username = "";
            public RelationDto[] relations;
            public MailDto[] mail;
        }

        [Serializable]
        private sealed class SearchReply : AccountClient.Reply
        {
            public PlayerDto[] players;
            public int online;
            public int total;
        }

        public bool Ready { get; private set; }
        public string LocalId { get; private set; } = "";
        public string LocalName { get; private set; } = "";

        public IReadOnlyList<SocialRelation> Relations => relations;

        public event Action RelationsChanged;
        public event Action<string, SocialMessage> MessageReceived;

        /// <summary>
        /// Apply replaces this list as a whole on every sync and never edits it in place.
        /// </summary>
        private List<SocialRelation> relations = new List<SocialRelation>();
        /// <summary>
        /// Concatenation of the fields Apply compares. RelationsChanged fires only when this string
        /// differs.
        /// </summary>
        private string signature = "";
        /// <summary>
        /// Loop checks this flag and exits; it is set by Stop or by a 401.
        /// </summary>
        private bool stopped;
        /// <summary>
        /// Presence string posted with every sync; SetPresenceAsync sets it.
        /// </summary>
        private string state = "menu";

        public async Task InitializeAsync(string displayName)
        {
            // The account holds the public name, so displayName is not used here.
            if (!AccountClient.LoggedIn)
                throw new SocialException("Log in to your ElteRel account to use Friends.");
            // Runs through Run, so a failed first sync throws SocialException and leaves Ready
            // false.
            await Run(SyncAsync);
            Ready = true;
            stopped = false;
            // Started without being awaited, so it keeps syncing in the background.
            Loop();
        }

        /// <summary>
        /// Starts true, so the first ConnectionChanged raised is a loss of connection.
        /// </summary>
        private bool connected = true;
        public event Action<bool> ConnectionChanged;

        public void Stop() { stopped = true; }

        private async Task Loop()
        {
            // The delay comes before the sync, and the state is checked again afterwards, so a
            // Stop or the end of play during the wait skips the sync.
            while (!stopped && Application.isPlaying)
            {
                await Task.Delay(TimeSpan.FromSeconds(SyncSeconds));
                if (stopped || !Application.isPlaying) break;
                try
                {
                    await SyncAsync();
                    SetConnected(true);
                }
                catch (AccountException error)
                {
                    // A transient blip must not drop a signed-in player to "menu".
                    // Only a dead credential does, and then the login screen is right.
                    SetConnected(false);
                    // Only a 401 ends the loop. Other account errors retry on the next pass, while
                    // the false connection state stays in effect.
                    if (error.Status == 401) { stopped = true; Ready = false; RelationsChanged?.Invoke(); }
                }
            }
        }

        private void SetConnected(bool up)
        {
            if (up == connected) return;
            connected = up;
            ConnectionChanged?.Invoke(up);
        }

        public Task RefreshAsync() => Run(SyncAsync);

        private bool syncing;

        private async Task SyncAsync()
        {
            // A caller that arrives while a sync is running returns at once, before that sync's
            // data has been applied.
            if (syncing) return;        // a second caller would drain and redeliver the same mail
            syncing = true;
            try
            {
                SyncReply reply = await AccountClient.CallAsync<SyncReply>("/v1/sync", new AccountClient.Body { state = state }, authed: true);
                LocalId = reply.id;
                LocalName = reply.username;
                // Relations are applied before any mail is raised.
                Apply(reply.relations ?? Array.Empty<RelationDto>());

                foreach (MailDto item in reply.mail ?? Array.Empty<MailDto>())
                {
                    SocialMessage message = null;
                    // A payload that fails to parse, or that parses to null, is dropped without
                    // notice.
                    try { message = JsonUtility.FromJson<SocialMessage>(item.payload); } catch (Exception) { }
                    if (message != null) MessageReceived?.Invoke(item.from, message);
                }
            }
            finally { syncing = false; }
        }

        private void Apply(RelationDto[] list)
        {
            var signatureBuilder = new StringBuilder();
            var next = new List<SocialRelation>(list.Length);
            foreach (RelationDto item in list)
            {
                RelationKind kind;
                switch (item.kind)
                {
                    case "friend": kind = RelationKind.Friend; break;
                    case "incoming": kind = RelationKind.Incoming; break;
                    case "outgoing": kind = RelationKind.Outgoing; break;
                    case "blocked": kind = RelationKind.Blocked; break;
                    // Kinds it does not recognise are left out of the list.
                    default: continue;
                }
                var relation = new SocialRelation
                {
                    Kind = kind,
                    Id = item.id,
                    Name = SocialRules.SafeName(item.name),
                    Status = StatusOf(item.status),
                LastSeenUtc = item.lastSeen > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(item.lastSeen).UtcDateTime : default,
                Pfp = item.pfp ?? "",
                Tier = item.tier ?? "",
                Elo = item.elo,
                };
                next.Add(relation);
            }
            // Sorting by kind, then by id, makes the signature independent of the order the server
            // sends.
            next.Sort((a, b) => string.CompareOrdinal(a.Kind + a.Id, b.Kind + b.Id));
            // Tier, Elo and LastSeenUtc are not part of the signature. A change to only those
            // fields replaces the list but raises no RelationsChanged.
            foreach (SocialRelation relation in next)
                signatureBuilder.Append(relation.Kind).Append(relation.Id).Append(relation.Name)
                                .Append(relation.Status).Append(relation.Pfp).Append('|');
            relations = next;
            string every = signatureBuilder.ToString();
            if (every == signature) return;
            signature = every;
            RelationsChanged?.Invoke();
        }
        /// <summary>Public so the menu maps the account browser onto the same dot.</summary>
        public static FriendStatus StatusOf(string status)
        {
            // A null or unrecognised value maps to Unknown.
            switch (status) { case "online": return FriendStatus.Online; case "in-match": return FriendStatus.InMatch; case "offline": return FriendStatus.Offline; default: return FriendStatus.Unknown; }
        }
        public Task SendRequestAsync(string query) => Act("/v1/request", new AccountClient.Body { name = (query ?? "").Trim() });
        public Task AcceptAsync(string id) => Act("/v1/accept", new AccountClient.Body { id = id });
        public Task DeclineAsync(string id) => Act("/v1/decline", new AccountClient.Body { id = id });
        public Task CancelAsync(string id) => Act("/v1/cancel", new AccountClient.Body { id = id });
        public Task RemoveFriendAsync(string id) => Act("/v1/remove", new AccountClient.Body { id = id });
        public Task BlockAsync(string id) => Act("/v1/block", new AccountClient.Body { id = id });
        public Task UnblockAsync(string id) => Act("/v1/unblock", new AccountClient.Body { id = id });

        public Task ReportAsync(string id, string reason) => Run(async () =>
            await AccountClient.CallAsync<AccountClient.Reply>(
                "/v1/report", new AccountClient.Body { id = id, reason = reason ?? "" }, authed: true));

        /// <summary>Request a known id directly - a suggestion already knows who they are.</summary>
        public Task SendRequestToIdAsync(string id) => Act("/v1/request", new AccountClient.Body { id = id });

        /// <summary>
        /// Syncs right after a successful call so that Relations reflects the change. If the call
        /// fails, it throws before the sync runs.
        /// </summary>
        private async Task Act(string path, AccountClient.Body body)
        {
            await Run(async () => await AccountClient.CallAsync<AccountClient.Reply>(path, body, authed: true));
            await Run(SyncAsync);
        }

        public Task SetPresenceAsync(bool inMatch, PresenceActivity activity)
        {
            // Only stored here; the server sees it on the next sync. A non-null activity state
            // wins; otherwise inMatch picks "in-match" or "menu".
            state = activity?.state ?? (inMatch ? "in-match" : "menu");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The message travels as JSON in payload.
        /// </summary>
        public Task SendAsync(string friendId, SocialMessage message) => Run(async () =>
            await AccountClient.CallAsync<AccountClient.Reply>(
                "/v1/send", new AccountClient.Body { to = friendId, payload = JsonUtility.ToJson(message),
                    keep = message.type == "chat" || message.type == "ack" }, authed: true));   // only chat and acks are kept for offline friends

        public async Task<PlayerPage> SearchAsync(string query, int offset = 0, int limit = 0)
        {
            SearchReply reply = null;
            // A negative offset or limit is sent as 0.
            await Run(async () => reply = await AccountClient.CallAsync<SearchReply>("/v1/search", new AccountClient.Body { query = (query ?? "").Trim(), offset = Math.Max(0, offset), limit = Math.Max(0, limit) }, authed: true));
            var list = new List<PlayerResult>();
            foreach (PlayerDto item in reply.players ?? Array.Empty<PlayerDto>())
                list.Add(new PlayerResult
                {
                    Id = item.id,
                    Name = SocialRules.SafeName(item.name),
                    Status = StatusOf(item.status),
                    Relation = item.relation,
                    LastSeenUtc = item.lastSeen > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(item.lastSeen).UtcDateTime : default,
                });
            // Total is raised to at least offset plus the results returned. For example, offset 20
            // with 5 players and a reported total of 0 gives 25.
            return new PlayerPage { Players = list, Online = reply.online, Total = Math.Max(reply.total, offset + list.Count) };
        }

        /// <summary>
        /// Rethrows AccountException as SocialException and marks status 403 as Unreachable. Other
        /// exceptions pass through unchanged.
        /// </summary>
        private static async Task Run(Func<Task> call)
        {
            try { await call(); }
            catch (AccountException e) { throw new SocialException(e.Message, e.Status == 403, e); }
        }
    }
}
