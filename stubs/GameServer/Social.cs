// Stand-in for the game's server (not the real one): friends, requests, blocks, mail, presence and search
// (the routes of src/Social/ServerSocialBackend.cs). All authed.
//   /v1/sync {state: menu|playing|hosting|in-match} -> {id, username, relations[{kind, id, name, status, pfp, tier,
//       elo, lastSeen}], mail[{from, payload}]}; kind friend|incoming|outgoing|blocked, status online|in-match|offline.
//       The call is the presence heartbeat; queued mail is handed over once.
//   /v1/request {name | id}, /v1/accept {id}, /v1/decline {id}, /v1/cancel {id}, /v1/remove {id}, /v1/block {id},
//   /v1/unblock {id}, /v1/report {id, reason}, /v1/send {to, payload, keep} -> {}
//   /v1/search {query, offset, limit} -> {players[{id, name, status, relation, pfp, tier, elo, lastSeen}], online, total}
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ElteRel.GameServer
{
    public sealed class Mail
    {
        public string From, Payload;
        public long ExpiresMs;
    }

    public sealed partial class Api
    {
        /// <summary>The game syncs every 3 s; a player silent for longer than this is offline.</summary>
        const long OnlineWindowMs = 10_000;
        const int MaxFriends = 200;
        const int MaxMail = 500;
        const long KeptMailMs = 7L * 24 * 3600 * 1000;     // chat and acks wait a week for an offline friend
        const long LiveMailMs = 2L * 60 * 1000;            // invitations and their replies are only worth minutes

        readonly List<(string from, string about, string reason, long at)> reports = new List<(string, string, string, long)>();

        static string Status(Account a)
        {
            if (NowMs - a.LastSyncMs > OnlineWindowMs) return "offline";
            return a.State == "in-match" || a.State == "playing" ? "in-match" : "online";
        }

        static string RelationOf(Account me, Account other)
        {
            if (me == other) return "self";
            if (me.Friends.Contains(other.Id)) return "friend";
            if (me.Incoming.Contains(other.Id)) return "incoming";
            if (me.Outgoing.Contains(other.Id)) return "outgoing";
            if (me.Blocked.Contains(other.Id)) return "blocked";
            return "none";
        }

        object Sync(Account me, Body b)
        {
            me.State = b.state is "menu" or "playing" or "hosting" or "in-match" ? b.state : "menu";
            me.LastSyncMs = NowMs;
            var relations = new List<object>();
            void Add(string kind, IEnumerable<string> ids)
            {
                foreach (string id in ids)
                    if (accounts.TryGetValue(id, out Account o))
                        relations.Add(new { kind, id = o.Id, name = o.Name, status = Status(o), pfp = o.Pfp, tier = Tier(o), elo = o.Elo, lastSeen = o.LastSyncMs });
            }
            Add("friend", me.Friends);
            Add("incoming", me.Incoming);
            Add("outgoing", me.Outgoing);
            Add("blocked", me.Blocked);
            long now = NowMs;
            var mail = me.Mail.Where(m => m.ExpiresMs > now).Select(m => new { from = m.From, payload = m.Payload }).ToList();
            me.Mail.Clear();
            return new { id = me.Id, username = me.Name, relations, mail };
        }

        Account Target(Body b)
        {
            if (b.id != "") return Player(b.id);
            string name = b.name.Trim();
            if (byName.TryGetValue(name, out Account a)) return a;
            throw new ApiError(404, name == "" ? "Enter a username." : "No player called " + name + ".");
        }

        object Request(Account me, Body b)
        {
            Account them = Target(b);
            if (them == me) throw new ApiError(400, "That's you.");
            if (me.Friends.Contains(them.Id)) throw new ApiError(409, "You're already friends with " + them.Name + ".");
            if (me.Blocked.Contains(them.Id)) throw new ApiError(409, "You blocked " + them.Name + ". Unblock them first.");
            if (them.Blocked.Contains(me.Id)) throw new ApiError(403, them.Name + " isn't taking friend requests.");
            if (me.Incoming.Contains(them.Id)) return Befriend(me, them);   // they asked first: that's a yes
            if (me.Friends.Count >= MaxFriends) throw new ApiError(409, "Your friends list is full (" + MaxFriends + ").");
            me.Outgoing.Add(them.Id);
            them.Incoming.Add(me.Id);
            return new { };
        }

        object Befriend(Account me, Account them)
        {
            if (me.Friends.Count >= MaxFriends || them.Friends.Count >= MaxFriends)
                throw new ApiError(409, "A friends list is full (" + MaxFriends + ").");
            me.Incoming.Remove(them.Id); me.Outgoing.Remove(them.Id);
            them.Incoming.Remove(me.Id); them.Outgoing.Remove(me.Id);
            me.Friends.Add(them.Id);
            them.Friends.Add(me.Id);
            return new { };
        }

        object Accept(Account me, Body b)
        {
            Account them = Player(b.id);
            if (!me.Incoming.Contains(them.Id)) throw new ApiError(404, "No friend request from " + them.Name + ".");
            return Befriend(me, them);
        }

        object Decline(Account me, Body b)
        {
            Account them = Player(b.id);
            if (!me.Incoming.Remove(them.Id)) throw new ApiError(404, "No friend request from " + them.Name + ".");
            them.Outgoing.Remove(me.Id);
            return new { };
        }

        object CancelRequest(Account me, Body b)
        {
            Account them = Player(b.id);
            if (!me.Outgoing.Remove(them.Id)) throw new ApiError(404, "No request to " + them.Name + " to cancel.");
            them.Incoming.Remove(me.Id);
            return new { };
        }

        object Remove(Account me, Body b)
        {
            Account them = Player(b.id);
            if (!me.Friends.Remove(them.Id)) throw new ApiError(404, "You aren't friends with " + them.Name + ".");
            them.Friends.Remove(me.Id);
            me.Mail.RemoveAll(m => m.From == them.Id);
            them.Mail.RemoveAll(m => m.From == me.Id);
            return new { };
        }

        object Block(Account me, Body b)
        {
            Account them = Player(b.id);
            if (them == me) throw new ApiError(400, "That's you.");
            me.Friends.Remove(them.Id); me.Incoming.Remove(them.Id); me.Outgoing.Remove(them.Id);
            them.Friends.Remove(me.Id); them.Incoming.Remove(me.Id); them.Outgoing.Remove(me.Id);
            me.Mail.RemoveAll(m => m.From == them.Id);
            them.Mail.RemoveAll(m => m.From == me.Id);
            me.Blocked.Add(them.Id);
            return new { };
        }

        object Unblock(Account me, Body b)
        {
            Account them = Player(b.id);
            if (!me.Blocked.Remove(them.Id)) throw new ApiError(404, them.Name + " isn't blocked.");
            return new { };
        }

        object Report(Account me, Body b)
        {
            Account them = Player(b.id);
            string reason = b.reason.Trim();
            if (reason.Length > 500) reason = reason.Substring(0, 500);
            reports.Add((me.Id, them.Id, reason, NowMs));
            Console.WriteLine("[api] " + me.Name + " reported " + them.Name + ": " + reason);
            return new { };
        }

        object SendMail(Account me, Body b)
        {
            Account them = Player(b.to);
            if (!me.Friends.Contains(them.Id) || me.Blocked.Contains(them.Id) || them.Blocked.Contains(me.Id))
                throw new ApiError(403, "You can only message friends.");
            if (b.payload.Length == 0 || b.payload.Length > 4096) throw new ApiError(400, "A message is 1-4096 characters of JSON.");
            try { using (JsonDocument.Parse(b.payload)) { } }
            catch (JsonException) { throw new ApiError(400, "A message is 1-4096 characters of JSON."); }
            long now = NowMs;
            them.Mail.RemoveAll(m => m.ExpiresMs <= now);
            if (them.Mail.Count >= MaxMail) them.Mail.RemoveAt(0);
            them.Mail.Add(new Mail { From = me.Id, Payload = b.payload, ExpiresMs = now + (b.keep ? KeptMailMs : LiveMailMs) });
            return new { };
        }

        object Search(Account me, Body b)
        {
            string query = b.query.Trim();
            var found = accounts.Values
                .Where(a => a != me && !a.Blocked.Contains(me.Id)
                            && (query == "" || a.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(a => Status(a) == "offline" ? 1 : 0)
                .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            int limit = b.limit <= 0 ? 20 : Math.Min(b.limit, 100);
            var players = found.Skip(Math.Max(0, b.offset)).Take(limit).Select(a => new
            {
                id = a.Id, name = a.Name, status = Status(a), relation = RelationOf(me, a),
                pfp = a.Pfp, tier = Tier(a), elo = a.Elo, lastSeen = a.LastSyncMs,
            }).ToList();
            int online = accounts.Values.Count(a => a != me && Status(a) != "offline");
            return new { players, online, total = found.Count };
        }
    }
}
