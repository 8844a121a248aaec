// Stand-in for the game's server (not the real one): lobbies for friend invitations (src/Net/InviteLobby.cs).
// A lobby holds a host's room code for one invited friend: the invitation carries its id and token, the friend
// trades them for the code, and the host checks that whoever connects is that friend. No account needed: the
// host proves itself with the key it got at creation, the friend with the key it got when joining.
//   /v1/lobby/create {payload: room code, name: host name}        -> Lobby {id, token, key (host's), code: "", member}
//   /v1/lobby/join   {id, payload: token, name: player id}        -> Lobby {id, token, key (friend's), code}
//       404 the lobby is gone, 403 a wrong or replaced token, 409 someone else already holds the seat
//   /v1/lobby/member {id, payload: host key, name: player id}     -> Lobby {member: true|false}
//   /v1/lobby/lock   {id, payload: host key}                      -> {} (the seat is taken for good)
//   /v1/lobby/rotate {id, payload: host key}                      -> Lobby {token}: the old invitation stops working
//   /v1/lobby/beat   {id, payload: host key}                      -> {} (a lobby not beaten for 60 s is gone)
//   /v1/lobby/close  {id, payload: key, name: player id, reason}   -> {} (the host's key deletes it; the friend's leaves)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElteRel.GameServer
{
    public sealed partial class Api
    {
        static readonly TimeSpan LobbyLife = TimeSpan.FromSeconds(60);
        static readonly Regex LobbyCode = new Regex("^[A-Za-z0-9]{1,64}$");
        static readonly Regex LobbyPlayer = new Regex("^[A-Za-z0-9_-]{0,64}$");

        sealed class Lobby
        {
            public string Id, Token, HostKey, Code, HostName;
            public string Member, MemberKey;         // the one friend who joined, if any
            public bool Locked;
            public DateTime LastBeat;
        }

        readonly Dictionary<string, Lobby> lobbies = new Dictionary<string, Lobby>();

        Lobby FindLobby(string id)
        {
            foreach (string old in lobbies.Where(p => Now - p.Value.LastBeat > LobbyLife).Select(p => p.Key).ToList())
                lobbies.Remove(old);
            if (lobbies.TryGetValue(id, out Lobby lobby)) return lobby;
            throw new ApiError(404, "That invitation has expired: the game is gone.");
        }

        Lobby HostedLobby(Body b)
        {
            Lobby lobby = FindLobby(b.id);
            if (b.payload != lobby.HostKey) throw new ApiError(403, "Only the host can do that.");
            return lobby;
        }

        static object LobbyReply(Lobby l, string key = "", string code = "", bool member = false)
            => new { id = l.Id, token = l.Token, key, code, member };

        object LobbyCreate(Account me, Body b)
        {
            string code = b.payload.Trim();
            if (!LobbyCode.IsMatch(code)) throw new ApiError(400, "That isn't a room code.");
            if (lobbies.Count >= 10_000) throw new ApiError(403, "The server has too many open invitations. Try again in a minute.");
            var lobby = new Lobby
            {
                Id = NewId(8), Token = NewId(16), HostKey = NewId(16), Code = code,
                HostName = b.name.Trim(), LastBeat = Now,
            };
            lobbies[lobby.Id] = lobby;
            return LobbyReply(lobby, lobby.HostKey);
        }

        object LobbyJoin(Account me, Body b)
        {
            Lobby lobby = FindLobby(b.id);
            string player = b.name.Trim();
            if (!LobbyPlayer.IsMatch(player)) throw new ApiError(400, "That isn't a player id.");
            if (b.payload != lobby.Token) throw new ApiError(403, "That invitation is no longer valid. Ask for a new one.");
            if (lobby.MemberKey != null && lobby.Member != player) throw new ApiError(409, "Someone else already joined that game.");
            if (lobby.MemberKey == null) { lobby.Member = player; lobby.MemberKey = NewId(16); }
            return LobbyReply(lobby, lobby.MemberKey, lobby.Code);
        }

        object LobbyMember(Account me, Body b)
        {
            Lobby lobby = HostedLobby(b);
            return LobbyReply(lobby, member: lobby.MemberKey != null && lobby.Member == b.name.Trim());
        }

        object LobbyLock(Account me, Body b)
        {
            HostedLobby(b).Locked = true;
            return new { };
        }

        object LobbyRotate(Account me, Body b)
        {
            Lobby lobby = HostedLobby(b);
            lobby.Token = NewId(16);
            // A friend who claimed the old invitation but never played loses the seat with it.
            if (!lobby.Locked) { lobby.Member = null; lobby.MemberKey = null; }
            return LobbyReply(lobby);
        }

        object LobbyBeat(Account me, Body b)
        {
            HostedLobby(b).LastBeat = Now;
            return new { };
        }

        object LobbyClose(Account me, Body b)
        {
            if (!lobbies.TryGetValue(b.id, out Lobby lobby)) return new { };
            if (b.payload == lobby.HostKey) lobbies.Remove(lobby.Id);
            else if (lobby.MemberKey != null && b.payload == lobby.MemberKey) { lobby.Member = null; lobby.MemberKey = null; lobby.Locked = false; }
            else throw new ApiError(403, "That isn't your invitation.");
            Console.WriteLine("[api] lobby " + lobby.Id + " closed by " + (b.payload == lobby.HostKey ? "its host" : "the friend") + (b.reason != "" ? ": " + b.reason : ""));
            return new { };
        }
    }
}
