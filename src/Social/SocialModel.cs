using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ElteRel.Game;

namespace ElteRel.Social
{
    /// <summary>
    /// One entry in the friends list, merged from Unity Friends data.
    /// </summary>
    public sealed class SocialRelation
    {
        public string Id = "";
        public string Name = "";
        public string Pfp = "";
        public string Tier = "";
        public RelationKind Kind;
        public FriendStatus Status;
        public PresenceActivity Activity;
        public DateTime LastSeenUtc;
        public int Elo;
    }

    /// <summary>
    /// Rich presence stored with UGS presence. It is only used to show a friend's
    /// status, never trusted for rank or rewards.
    /// </summary>
    [Serializable]
    public sealed class PresenceActivity
    {
        /// <summary>"menu", "in-match" or "playing".</summary>
        public string state = "menu";
        /// <summary>
        /// Unix milliseconds, UTC. StatusFrom counts a beat of 0 or less, or one older than
        /// PresenceStaleSeconds, as stale.
        /// </summary>
        public long beat;
    }

    /// <summary>
    /// A message between friends, sent as JSON through Unity Friends: chat, acks,
    /// and match invites with their replies and cancellations.
    /// </summary>
    [Serializable]
    public sealed class SocialMessage
    {
        /// <summary>Always 1. Anything else is dropped.</summary>
        public int v = 1;
        /// <summary>One of the constants below. Unknown types are dropped.</summary>
        public string type = "";
        /// <summary>32 hex chars.</summary>
        public string id = "";
        /// <summary>UTC milliseconds since the Unix epoch.</summary>
        public long sent;
        public string text = "";
        /// <summary>Invite: the inviter's lobby id.</summary>
        public string lobby = "";
        /// <summary>Invite: a random token for that lobby.</summary>
        public string token = "";
        /// <summary>Invite, in seconds from <see cref="sent"/>. 1..120.</summary>
        public int ttl;
        /// <summary>InviteReply: one of the reply constants below.</summary>
        public string reply = "";
        /// <summary>AI difficulty.</summary>
        public int level;
        /// <summary>The sender's name.</summary>
        public string name = "";
        /// <summary>Invite: the inviter's map pick; empty uses the player's saved pick.</summary>
        public string map = "";

        public const string Chat = "chat";
        public const string Ack = "ack";
        public const string Invite = "invite";
        public const string InviteReply = "invite-reply";
        public const string InviteCancel = "invite-cancel";

        public const string Accepted = "accepted";
        public const string Declined = "declined";
        public const string Busy = "busy";
        public const string Unavailable = "unavailable";
    }

    /// <summary>
    /// A chat message as stored and shown on this device.
    /// </summary>
    [Serializable]
    public sealed class ChatMessage
    {
        /// <summary>The message's <see cref="SocialMessage.id"/>.</summary>
        public string id = "";
        public string from = "";
        public string text = "";
        public long sentUnixMs;

        // Local delivery state of this copy.
        public bool incoming;
        public bool delivered;
        public bool failed;
        public bool stored;

        public DateTime SentLocal => DateTimeOffset.FromUnixTimeMilliseconds(sentUnixMs).LocalDateTime;
    }

    /// <summary>
    /// One invitation being tracked, sent or received.
    /// </summary>
    public sealed class Invitation
    {
        public string Id = "";
        public string FriendId = "";
        public string FriendName = "";
        public string LobbyId = "";
        public string Token = "";
        public string Note = "";
        /// <summary>The inviter's map pick; empty uses the saved pick.</summary>
        public string MapId = "";
        public bool Incoming;
        public InviteState State;
        /// <summary>In unscaled local seconds.</summary>
        public float ExpiresAt;
        public float AcceptedAt = -1f;
        public FriendDifficulty Level;

        /// <summary>
        /// Never negative: 0 once the deadline has passed. IsExpired already counts the deadline
        /// instant itself as expired.
        /// </summary>
        public float SecondsLeft(float now) { return Math.Max(0f, ExpiresAt - now); }
        public bool IsExpired(float now) { return now >= ExpiresAt; }
    }

    /// <summary>
    /// Pure rules, kept separate from the UGS wrappers so the security-relevant
    /// parts (plausibility caps, id validation, token checks) are unit-testable.
    /// </summary>
    public static class SocialRules
    {
        public const int MaxMessageLength = 300;
        public const int MaxNameLength = 40;
        public const int InviteTtlSeconds = 60;
        /// <summary>The most a message is allowed to claim.</summary>
        public const int MaxInviteTtlSeconds = 120;
        public const int HistoryPerFriend = 100;
        public const int ChatLifetimeDays = 7;
        /// <summary>
        /// Must stay equal to ChatLifetimeDays in milliseconds: 7 × 24 × 3600 × 1000 = 604,800,000.
        /// </summary>
        public const long ChatLifetimeMs = 604800000L;

        /// <summary>How often a presence refresh is offered.</summary>
        public const float PresenceBeatSeconds = 60f;
        /// <summary>How long a reported state counts as current without a beat to back it up.</summary>
        public const float PresenceStaleSeconds = 180f;
        /// <summary>How long a lobby handshake waits for the host before giving up.</summary>
        public const float AckTimeoutSeconds = 12f;

        /// <summary>A new 32-hex-char id.</summary>
        public static string NewId() { return Guid.NewGuid().ToString("N"); }

        /// <summary>
        /// One line of plain text: control characters and whitespace become single
        /// spaces, angle brackets are replaced, format characters are dropped.
        /// </summary>
        public static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            var space = false;
            foreach (char raw in text)
            {
                var c = raw;
                // Tabs, newlines and other control characters become spaces, so the result is
                // always a single line.
                if (char.IsControl(c) || char.IsWhiteSpace(c)) c = ' ';
                else if (c == '<') c = '‹';
                else if (c == '>') c = '›';
                else if (char.GetUnicodeCategory(c) == UnicodeCategory.Format) continue;
                if (c == ' ')
                {
                    if (space) continue;
                    space = true;
                }
                else space = false;
                sb.Append(c);
            }
            // The run collapse leaves at most one leading and one trailing space, and Trim removes
            // them.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// The only path text takes for display and for storage: sanitized first,
        /// then filtered.
        /// </summary>
        public static string CleanChat(string text) { return ChatFilter.Mask(Sanitize(text)); }

        /// <summary>
        /// Why the send button stays off, or null when the message may be sent.
        /// </summary>
        public static string CheckChat(string text)
        {
            // The limit applies to the sanitized text, so a raw message with long runs of
            // whitespace can still pass.
            var clean = Sanitize(text);
            if (clean.Length == 0) return "Type a message first.";
            if (clean.Length > MaxMessageLength)
                return $"Messages can be at most {MaxMessageLength} characters.";
            return null;
        }

        /// <summary>
        /// Lowercase only, which matches the output of Guid.ToString("N") in NewId.
        /// </summary>
        private static readonly Regex Guid32 = new Regex("^[0-9a-f]{32}$");
        private static readonly Regex LobbyId = new Regex("^[A-Za-z0-9_-]{6,64}$");
        private static readonly Regex Token = new Regex("^[A-Za-z0-9]{8,64}$");
        /// <summary>A tagged friend name — "Sam#4821".</summary>
        private static readonly Regex Tagged = new Regex("^[A-Za-z0-9_-]{1,50}#\\d{1,8}$");
        /// <summary>A UGS player id.</summary>
        private static readonly Regex PlayerId = new Regex("^[A-Za-z0-9_-]{8,64}$");

        /// <summary>
        /// True when the add-friend box holds a tagged name or a player id;
        /// <paramref name="byName"/> tells which.
        /// </summary>
        public static bool IsFriendQuery(string query, out bool byName)
        {
            query = (query ?? "").Trim();
            // A tagged name contains '#', which PlayerId never matches, so byName is unambiguous.
            byName = Tagged.IsMatch(query);
            return byName || PlayerId.IsMatch(query);
        }

        public static string SafeName(string name)
        {
            var s = Sanitize(name);
            // Truncated to 40 after sanitizing. An empty or whitespace-only name becomes "Player".
            return s.Length > MaxNameLength ? s.Substring(0, MaxNameLength) : (s.Length == 0 ? "Player" : s);
        }

        /// <summary>
        /// Strict validation of anything that arrived over the wire. Anything that
        /// fails is dropped so a malformed or hostile message can't poison the
        /// app's state.
        /// </summary>
        public static bool Validate(SocialMessage m, out string why)
        {
            why = null;
            if (m == null) { why = "empty"; return false; }
            if (m.v != 1) { why = "version"; return false; }
            if (m.id == null || !Guid32.IsMatch(m.id)) { why = "id"; return false; }
            // Applies to every type and checks the raw length. Display names still go through
            // SafeName, which cuts them to 40.
            if ((m.name ?? "").Length > 64) { why = "name"; return false; }

            switch (m.type)
            {
                case SocialMessage.Chat:
                    // The raw text may be up to twice the limit, so collapsible whitespace passes
                    // while huge payloads are refused before Sanitize runs. The sanitized text
                    // must then be 1..300 characters, the same rule as CheckChat.
                    if (m.text == null || m.text.Length > MaxMessageLength * 2 || Sanitize(m.text).Length == 0
                        || Sanitize(m.text).Length > MaxMessageLength) { why = "text"; return false; }
                    return true;
                case SocialMessage.Ack:
                // Neither type carries a field of its own, so only version, id and name are
                // checked.
                case SocialMessage.InviteCancel:
                    return true;
                case SocialMessage.Invite:
                    if (m.lobby == null || !LobbyId.IsMatch(m.lobby)) { why = "lobby"; return false; }
                    if (m.token == null || !Token.IsMatch(m.token)) { why = "token"; return false; }
                    // Validate enforces 1..120 seconds. InviteExpiry clamps again so it stays
                    // bounded on input that was never validated.
                    if (m.ttl <= 0 || m.ttl > MaxInviteTtlSeconds) { why = "ttl"; return false; }
                    return true;
                case SocialMessage.InviteReply:
                    // Exact, case-sensitive match against the four reply constants.
                    if (m.reply != SocialMessage.Accepted && m.reply != SocialMessage.Declined
                        && m.reply != SocialMessage.Busy && m.reply != SocialMessage.Unavailable)
                    { why = "reply"; return false; }
                    return true;
                default:
                    // Null, empty and unknown types all end here.
                    why = "type"; return false;
            }
        }

        /// <summary>
        /// The invitation deadline in local seconds: the clamped ttl, less the time
        /// that has passed since the inviter sent it.
        /// </summary>
        public static float InviteExpiry(SocialMessage m, long nowUnixMs, float nowLocal)
        {
            var ttl = Math.Min(Math.Max(1, m.ttl), MaxInviteTtlSeconds);
            // Age is measured on the sender's clock. A negative age, when the sender's clock is
            // ahead, is floored at 0, so it can never stretch the ttl.
            var aged = Math.Max(0d, (nowUnixMs - m.sent) / 1000.0);
            var remaining = Math.Min(ttl, ttl - aged);
            // With ttl 60, a message sent 15 s ago and nowLocal 100, the result is 145. A message
            // sent 90 s ago gives 100, which is already expired.
            return nowLocal + (float)Math.Max(0, remaining);
        }

        /// <summary>Combine server availability and a (possibly tampered) activity into what the UI shows.</summary>
        public static FriendStatus StatusFrom(string availability, PresenceActivity activity, long nowUnixMs)
        {
            // A missing, non-positive or older-than-180-s beat is stale. For example, a beat 200 s
            // old turns "Online" into Offline.
            bool stale = activity == null || activity.beat <= 0 || (nowUnixMs - activity.beat) / 1000.0 > PresenceStaleSeconds;
            switch (availability)
            {
                case "Online":
                case "Busy":
                    if (stale) return FriendStatus.Offline;
                    // Any other state string, tampered ones included, shows as Online.
                    return activity.state == "in-match" || activity.state == "playing"
                        ? FriendStatus.InMatch : FriendStatus.Online;
                case "Away": return stale ? FriendStatus.Offline : FriendStatus.Away;
                case "Offline":
                case "Invisible": return FriendStatus.Offline;
                // Availability names not listed here, including new enum values, show as Unknown.
                default: return FriendStatus.Unknown;
            }
        }

        public static string Describe(FriendStatus s)
        {
            switch (s)
            {
                case FriendStatus.Online: return "Online";
                case FriendStatus.InMatch: return "In Match";
                case FriendStatus.Away: return "Away";
                case FriendStatus.Offline: return "Offline";
                default: return "Status unknown";
            }
        }

        /// <summary>Unix milliseconds, UTC.</summary>
        public static long NowUnixMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
    }

    /// <summary>Rolling-window rate limiter: at most N events per window.</summary>
    public sealed class SlidingLimiter
    {
        private readonly int max;
        private readonly float window;
        private readonly float[] times;
        private int count;
        private int head;

        public SlidingLimiter(int max, float window)
        {
            // Kept at least 1 so the buffer is never empty and the modulo never divides by zero.
            this.max = Math.Max(1, max);
            this.window = window;
            times = new float[this.max];
        }

        public bool TryUse(float now)
        {
            // Evicts from the oldest end only, so `now` must not go backwards. An event exactly
            // `window` seconds old no longer counts. With max 3 and window 10, events at 0, 1 and
            // 2 pass, one at 5 is refused, and one at 10 passes.
            while (count > 0 && now - times[head] >= window)
            {
                head = (head + 1) % max;
                count--;
            }
            if (count >= max) return false;
            // Ring buffer: the new time goes in the slot just after the newest entry.
            times[(head + count) % max] = now;
            count++;
            return true;
        }

        /// <summary>Seconds until the next event is allowed (0 if one already is).</summary>
        public float Wait(float now) { return count < max ? 0f : Math.Max(0f, times[head] + window - now); }
    }
}
