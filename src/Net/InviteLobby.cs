using System;
using System.Threading.Tasks;
using UnityEngine;

namespace ElteRel.Net
{
    /// <summary>
    /// A private lobby on the ElteRel server that holds one hosted game open for one invited friend.
    ///
    /// The host creates it with the game's join code and sends its id and token in the invitation.
    /// The friend trades the id and token for the join code, which also puts the friend's player id
    /// on the lobby; the host then lets in only a player whose hello carries that id, and locks the
    /// seat. A new token withdraws an invitation nobody has used yet. The host beats every
    /// <see cref="BeatSeconds"/>; a lobby left without beats closes on the server by itself.
    ///
    /// Routes: /v1/lobby/create, join, member, lock, rotate, beat, close. No account is needed: the
    /// host proves itself with the key it got at creation, the friend with the key it got on joining.
    /// </summary>
    public sealed class InviteLobby
    {
        public const float BeatSeconds = 15f;

        [Serializable]
        sealed class LobbyReply : AccountClient.Reply
        {
            public string id = "", token = "", key = "", code = "";
            public bool member;
        }

        /// <summary>6-64 letters, digits, _ or -; travels in the invitation.</summary>
        public string LobbyId { get; private set; }
        /// <summary>8-64 letters and digits; travels in the invitation.</summary>
        public string Token { get; private set; }
        public bool Closed { get; private set; }

        readonly string key;
        float nextBeat;

        InviteLobby(string lobbyId, string token, string key)
        {
            LobbyId = lobbyId;
            Token = token;
            this.key = key;
            nextBeat = Time.unscaledTime + BeatSeconds;
        }

        /// <summary>Host: open a lobby for the game with this join code.</summary>
        public static async Task<InviteLobby> CreateAsync(string joinCode, string hostName)
        {
            LobbyReply r = await AccountClient.CallAsync<LobbyReply>("/v1/lobby/create",
                new AccountClient.Body { payload = joinCode ?? "", name = hostName ?? "" });
            return new InviteLobby(r.id, r.token, r.key);
        }

        /// <summary>Friend: claim the seat an invitation offers, and learn the host's join code.</summary>
        public static async Task<(InviteLobby lobby, string code)> JoinAsync(string lobbyId, string token)
        {
            // The id the host will see in our hello.
            LobbyReply r = await AccountClient.CallAsync<LobbyReply>("/v1/lobby/join",
                new AccountClient.Body { id = lobbyId ?? "", payload = token ?? "", name = UgsServices.PlayerId });
            return (new InviteLobby(lobbyId, token, r.key), r.code);
        }

        /// <summary>Host: is this the friend who claimed the invitation? False when unsure.</summary>
        public async Task<bool> IsMemberAsync(string playerId)
        {
            if (Closed) return false;
            try
            {
                LobbyReply r = await AccountClient.CallAsync<LobbyReply>("/v1/lobby/member",
                    new AccountClient.Body { id = LobbyId, payload = key, name = playerId ?? "" });
                return r.member;
            }
            catch (AccountException e)
            {
                Debug.LogWarning("[ElteRel][Lobby] Couldn't check the invited player: " + e.Message);
                return false;
            }
        }

        /// <summary>Host: the friend is in; the seat is taken for good.</summary>
        public Task LockAsync() => Quietly("/v1/lobby/lock", new AccountClient.Body { id = LobbyId, payload = key });

        /// <summary>Host: a fresh token, so the invitation already sent stops working.</summary>
        public async Task RotateTokenAsync()
        {
            if (Closed) return;
            try
            {
                LobbyReply r = await AccountClient.CallAsync<LobbyReply>("/v1/lobby/rotate",
                    new AccountClient.Body { id = LobbyId, payload = key });
                Token = r.token;
            }
            catch (AccountException e)
            {
                Debug.LogWarning("[ElteRel][Lobby] Couldn't withdraw the invitation: " + e.Message);
                if (e.Status == 404) Closed = true;
            }
        }

        /// <summary>Called every frame: the host keeps its lobby alive.</summary>
        public void Tick(bool isHost)
        {
            if (Closed || !isHost || Time.unscaledTime < nextBeat) return;
            nextBeat = Time.unscaledTime + BeatSeconds;
            _ = Quietly("/v1/lobby/beat", new AccountClient.Body { id = LobbyId, payload = key });
        }

        /// <summary>The host deletes the lobby; the friend gives its seat back.</summary>
        public void Close(bool isHost, string playerId)
        {
            if (Closed) return;
            Closed = true;
            _ = Quietly("/v1/lobby/close", new AccountClient.Body
            {
                id = LobbyId, payload = key, name = playerId ?? "",
                reason = isHost ? "the host closed the game" : "the friend left",
            }, evenClosed: true);
        }

        /// <summary>A player-readable message for a failed lobby step.</summary>
        public static string Describe(Exception e)
        {
            switch (e)
            {
                case AccountException a when a.Status == 0 && !NetSession.HasServer:
                    return "Friend invitations go through the ElteRel server, and this game has none set.";
                case AccountException a when a.Status == 404:
                    return "That invitation has expired: your friend's game is gone.";
                case AccountException a when a.Status == 409:
                    return "Someone else already joined that game.";
                case AccountException a:
                    return a.Message;
                case TimeoutException timeout:
                    return timeout.Message + " Check your connection and try again.";
                default:
                    return "The invitation failed: " + e.Message;
            }
        }

        /// <summary>A fire-and-forget step: failures are logged, and a vanished lobby counts as closed.</summary>
        async Task Quietly(string path, AccountClient.Body body, bool evenClosed = false)
        {
            if (Closed && !evenClosed) return;
            try { await AccountClient.CallAsync<AccountClient.Reply>(path, body); }
            catch (AccountException e)
            {
                Debug.LogWarning("[ElteRel][Lobby] " + path + ": " + e.Message);
                if (e.Status == 404) Closed = true;
            }
        }
    }
}
