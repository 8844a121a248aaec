// Stand-in for the game's server (not the real one): the /v1 JSON API. Every request is a JSON body of the
// game's AccountClient.Body; every reply is the JSON object the game's reply class reads, or {"error": "..."}
// with an HTTP status (400 bad input, 401 a dead or missing token, 403 refused, 404 unknown, 409 conflict).
// State lives in memory, behind one lock; the routes are split over Accounts.cs, Social.cs, Ranked.cs and
// Lobbies.cs.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ElteRel.GameServer
{
    /// <summary>The request body: the fields of the game's AccountClient.Body.</summary>
    public sealed class Body
    {
        public string id = "", name = "", payload = "", state = "", reason = "", to = "", query = "", board = "";
        public bool keep;
        public int offset, limit;

        internal void Clean()
        {
            id ??= ""; name ??= ""; payload ??= ""; state ??= ""; reason ??= ""; to ??= ""; query ??= ""; board ??= "";
        }
    }

    /// <summary>A refusal with its HTTP status and a message the game shows as it is.</summary>
    public sealed class ApiError : Exception
    {
        public readonly int Status;
        public ApiError(int status, string message) : base(message) { Status = status; }
    }

    public sealed partial class Api
    {
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        readonly object gate = new object();
        readonly Options options;
        readonly Dictionary<string, (bool authed, Func<Account, Body, object> handler)> routes;

        public Api(Options options)
        {
            this.options = options;
            routes = new Dictionary<string, (bool, Func<Account, Body, object>)>
            {
                // Accounts.cs
                ["/v1/account/signup"] = (false, SignUp),
                ["/v1/account/login"] = (false, LogIn),
                ["/v1/account/guest"] = (false, Guest),
                ["/v1/account/resume"] = (false, Resume),
                ["/v1/account/logout"] = (true, LogOut),
                // Social.cs
                ["/v1/sync"] = (true, Sync),
                ["/v1/request"] = (true, Request),
                ["/v1/accept"] = (true, Accept),
                ["/v1/decline"] = (true, Decline),
                ["/v1/cancel"] = (true, CancelRequest),
                ["/v1/remove"] = (true, Remove),
                ["/v1/block"] = (true, Block),
                ["/v1/unblock"] = (true, Unblock),
                ["/v1/report"] = (true, Report),
                ["/v1/send"] = (true, SendMail),
                ["/v1/search"] = (true, Search),
                // Ranked.cs
                ["/v1/ranked/config"] = (true, Config),
                ["/v1/ranked/queue"] = (true, Queue),
                ["/v1/ranked/poll"] = (true, Poll),
                ["/v1/ranked/cancel"] = (true, CancelQueue),
                ["/v1/ranked/room"] = (true, RoomCode),
                ["/v1/ranked/start"] = (true, Start),
                ["/v1/ranked/result"] = (true, Result),
                ["/v1/ranked/forfeit"] = (true, Forfeit),
                ["/v1/pvp/join"] = (true, PvpJoin),
                ["/v1/leaderboard"] = (true, Leaderboard),
                ["/v1/profile"] = (true, Profile),
                ["/v1/pfp/equip"] = (true, Equip),
                ["/v1/pfp/unlock"] = (true, Unlock),
                ["/v1/ai/result"] = (true, AiResult),
                ["/v1/people/result"] = (true, PeopleResult),
                // Lobbies.cs
                ["/v1/lobby/create"] = (false, LobbyCreate),
                ["/v1/lobby/join"] = (false, LobbyJoin),
                ["/v1/lobby/member"] = (false, LobbyMember),
                ["/v1/lobby/lock"] = (false, LobbyLock),
                ["/v1/lobby/rotate"] = (false, LobbyRotate),
                ["/v1/lobby/beat"] = (false, LobbyBeat),
                ["/v1/lobby/close"] = (false, LobbyClose),
            };
        }

        /// <summary>One request: (status, JSON reply).</summary>
        public (int status, string json) Handle(string method, string path, string token, string text)
        {
            if (method != "POST" && method != "GET") return (405, Error("Use POST."));
            if (!routes.TryGetValue(path, out var route)) return (404, Error("No such route: " + path));
            Body body;
            try { body = string.IsNullOrWhiteSpace(text) ? new Body() : JsonSerializer.Deserialize<Body>(text, Json) ?? new Body(); }
            catch (JsonException) { return (400, Error("The request body isn't JSON.")); }
            body.Clean();
            lock (gate)
            {
                try
                {
                    CurrentToken = token ?? "";
                    Account me = null;
                    if (route.authed || token != "") tokens.TryGetValue(token ?? "", out me);
                    if (route.authed && me == null)
                        throw new ApiError(401, token == "" ? "Log in to your ElteRel account first." : "Your log-in has expired. Log in again.");
                    object reply = route.handler(me, body) ?? new { };
                    return (200, JsonSerializer.Serialize(reply, reply.GetType(), Json));
                }
                catch (ApiError e) { return (e.Status, Error(e.Message)); }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[api] " + path + ": " + e);
                    return (500, Error("The server failed: " + e.Message));
                }
            }
        }

        public static string Error(string message) => JsonSerializer.Serialize(new { error = message }, Json);

        // ------------------------------------------------------------------ shared helpers

        static DateTime Now => DateTime.UtcNow;
        static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>Lower-case hex from the system's random source.</summary>
        static string NewId(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        Account Player(string id)
        {
            if (id != "" && accounts.TryGetValue(id, out Account a)) return a;
            throw new ApiError(404, "No such player.");
        }
    }
}
