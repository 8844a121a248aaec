using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ElteRel.Social;
using UnityEngine;

namespace ElteRel.Net
{
    /// <summary>
    /// The player's ElteRel account and every call to the ElteRel server's API.
    ///
    /// The API is HTTP with JSON bodies on the same host and port as the room relay
    /// (<see cref="NetSession.ServerAddress"/>, port 7788 unless one is given). Each request body is a
    /// <see cref="Body"/>; each reply is the caller's <see cref="Reply"/> class, or {"error": "..."}
    /// with the HTTP status carried by <see cref="AccountException"/>.
    ///
    /// The log-in (token, player id, username, guest flag and a guest's key) is kept in PlayerPrefs,
    /// so it survives a restart. It belongs to the server it was made on: pointed at another server,
    /// the game counts as logged out there (a guest is then an offline guest, resumed on that server).
    ///
    /// A guest has no password. When the server can't be reached, "Play as guest" still makes a
    /// name on this device (an offline guest), which <see cref="ResumeGuestAsync"/> brings onto the
    /// server once it answers; the guest's key lets the same guest back in.
    /// </summary>
    public static class AccountClient
    {
        /// <summary>What every API call sends. Each route reads the fields it needs.</summary>
        [Serializable]
        public class Body
        {
            public string id = "", name = "", payload = "", state = "", reason = "", to = "", query = "", board = "";
            public bool keep;
            public int offset, limit;
        }

        /// <summary>Base of every reply class; the routes add their own fields.</summary>
        [Serializable]
        public class Reply
        {
        }

        [Serializable]
        sealed class ErrorReply : Reply
        {
            public string error = "";
        }

        /// <summary>The reply of sign-up, log-in, guest and resume.</summary>
        [Serializable]
        sealed class SessionReply : Reply
        {
            public string id = "", username = "", token = "", key = "";
            public bool guest;
        }

        /// <summary>What PlayerPrefs keeps between runs.</summary>
        [Serializable]
        sealed class Saved
        {
            public string token = "", id = "", username = "", key = "", server = "";
            public bool guest;
        }

        public const float TimeoutSeconds = 15f;
        const string PrefsKey = "ElteRel.Account";
        const string NoServerMessage = "No ElteRel server is set for this game.";
        static readonly Regex UsernamePattern = new Regex("^[A-Za-z0-9_]{3,16}$");
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };

        /// <summary>Raised on the main thread whenever the player logs in, logs out or loses the log-in.</summary>
        public static event Action Changed;

        static Saved saved;

        static Saved Current
        {
            get
            {
                if (saved != null) return saved;
                saved = new Saved();
                try
                {
                    string json = PlayerPrefs.GetString(Key, "");
                    // A damaged entry counts as no log-in rather than stopping the game.
                    if (!string.IsNullOrEmpty(json)) saved = JsonUtility.FromJson<Saved>(json) ?? new Saved();
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[ElteRel][Account] Couldn't read the saved log-in: " + e.Message);
                }
                return saved;
            }
        }

        /// <summary>Two games on one PC with different -netProfile values keep different log-ins.</summary>
        static string Key
        {
            get
            {
                string profile = UgsServices.Profile();
                return profile == "default" ? PrefsKey : PrefsKey + "." + profile;
            }
        }

        static void Save()
        {
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(Current));
            PlayerPrefs.Save();
        }

        // ------------------------------------------------------------------ who is playing

        /// <summary>True with a log-in made on the server this game is pointed at.</summary>
        public static bool LoggedIn => !string.IsNullOrEmpty(Current.token) && NetSession.HasServer
                                       && Current.server == NetSession.ServerAddress;

        /// <summary>
        /// The account's name, or a guest's. After a log-out it still holds the last account name,
        /// so the log-in form can offer it again.
        /// </summary>
        public static string Username => Current.username ?? "";

        /// <summary>The account id on the server ("" when logged out).</summary>
        public static string PlayerId => LoggedIn ? Current.id ?? "" : "";

        /// <summary>A guest, logged in or waiting offline.</summary>
        public static bool IsGuest => Current.guest && !string.IsNullOrEmpty(Current.username);

        /// <summary>The guest's name ("" when not a guest).</summary>
        public static string GuestName => IsGuest ? Current.username : "";

        /// <summary>A guest made on this device that the server doesn't know yet (or no longer accepts).</summary>
        public static bool IsOfflineGuest => IsGuest && !LoggedIn;

        // ------------------------------------------------------------------ the account screen's rules

        /// <summary>3-16 letters, digits or _.</summary>
        public static bool IsValidUsername(string name) => UsernamePattern.IsMatch(name ?? "");

        /// <summary>Why this username and password can't be used, or null when they can.</summary>
        public static string Check(string username, string password)
        {
            if (string.IsNullOrEmpty(username)) return "Enter a username.";
            if (!IsValidUsername(username)) return "Usernames are 3-16 letters, numbers or _ (no spaces).";
            // The chat filter's list is also the list of names nobody may take.
            if (ChatFilter.HasBlockedWord(username)) return "That username isn't allowed. Choose another.";
            if (string.IsNullOrEmpty(password)) return "Enter a password.";
            if (password.Length < 6 || password.Length > 64) return "Passwords are 6-64 characters.";
            return null;
        }

        // ------------------------------------------------------------------ logging in and out

        /// <summary>
        /// Create an account. A logged-in guest becomes that account, keeping its friends and rating.
        /// Returns null on success, else the message to show.
        /// </summary>
        public static Task<string> SignUpAsync(string username, string password)
        {
            string problem = Check(username, password) ?? (NetSession.HasServer ? null : NoServerMessage);
            if (problem != null) return Task.FromResult(problem);
            bool upgrade = LoggedIn && IsGuest;
            return StartSession("/v1/account/signup", new Body { name = username, payload = password }, upgrade);
        }

        /// <summary>Returns null on success, else the message to show.</summary>
        public static Task<string> LogInAsync(string username, string password)
        {
            string problem = Check(username, password) ?? (NetSession.HasServer ? null : NoServerMessage);
            if (problem != null) return Task.FromResult(problem);
            return StartSession("/v1/account/login", new Body { name = username, payload = password }, false);
        }

        /// <summary>
        /// Play as a guest the server names. When the server can't be reached, the guest is made
        /// on this device instead (<see cref="GuestName"/> is set) and the reason is returned.
        /// </summary>
        public static async Task<string> GuestSignUpAsync()
        {
            if (LoggedIn) return null;
            if (IsGuest) return await ResumeGuestAsync();
            string key = Guid.NewGuid().ToString("N");
            try
            {
                Adopt(await CallAsync<SessionReply>("/v1/account/guest", new Body { payload = key }));
                return null;
            }
            catch (AccountException e)
            {
                // Refused: no guest. Unanswered: an offline guest, brought online later.
                if (e.Status != 0 && e.Status < 500) return e.Message;
                Saved s = Current;
                s.token = s.id = s.server = "";
                s.username = "Guest" + UnityEngine.Random.Range(1000, 10000);
                s.key = key;
                s.guest = true;
                Save();
                Debug.Log("[ElteRel][Account] Offline guest " + s.username + ": " + e.Message);
                Changed?.Invoke();
                return e.Message;
            }
        }

        /// <summary>
        /// Bring an offline guest onto the server: the same guest when the server still has it,
        /// else a new one under the same name (or another, when that name was taken meanwhile).
        /// Returns null on success, else the reason.
        /// </summary>
        public static async Task<string> ResumeGuestAsync()
        {
            if (LoggedIn) return null;
            if (!IsGuest) return "There's no guest to resume.";
            try
            {
                Adopt(await CallAsync<SessionReply>("/v1/account/resume",
                    new Body { name = Current.username, payload = Current.key }));
                return null;
            }
            catch (AccountException e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Log out at once. The server forgets the log-in; a guest has no password, so it is
        /// deleted there and here.
        /// </summary>
        public static void LogOut()
        {
            Saved s = Current;
            if (LoggedIn) _ = Forget(s.token);
            s.token = s.id = s.server = "";
            if (s.guest)
            {
                s.guest = false;
                s.username = s.key = "";
            }
            Save();
            Changed?.Invoke();
        }

        static async Task Forget(string token)
        {
            // Best effort: the log-in is already gone on this device.
            try { await Send("/v1/account/logout", new Body(), token); }
            catch (AccountException e) { Debug.Log("[ElteRel][Account] Log-out not confirmed: " + e.Message); }
        }

        static async Task<string> StartSession(string path, Body body, bool authed)
        {
            try
            {
                Adopt(await CallAsync<SessionReply>(path, body, authed));
                return null;
            }
            catch (AccountException e)
            {
                return e.Message;
            }
        }

        static void Adopt(SessionReply r)
        {
            if (string.IsNullOrEmpty(r.token) || string.IsNullOrEmpty(r.id))
                throw new AccountException("The ElteRel server sent an incomplete log-in.", 0);
            Saved s = Current;
            s.token = r.token;
            s.id = r.id;
            s.username = r.username ?? "";
            s.guest = r.guest;
            // A guest keeps its key to come back with; an account has its password instead.
            s.key = r.guest ? (string.IsNullOrEmpty(r.key) ? s.key : r.key) : "";
            s.server = NetSession.ServerAddress;
            Save();
            Debug.Log("[ElteRel][Account] Logged in as " + s.username + (s.guest ? " (guest)" : ""));
            Changed?.Invoke();
        }

        /// <summary>The server no longer knows this log-in: log out here, keeping a guest to resume.</summary>
        static void DropSession()
        {
            Saved s = Current;
            s.token = s.id = s.server = "";
            Save();
            Debug.Log("[ElteRel][Account] The server no longer accepts this log-in.");
            Changed?.Invoke();
        }

        // ------------------------------------------------------------------ calls

        /// <summary>
        /// One API call. <paramref name="authed"/> sends the log-in; a 401 answer to it ends the
        /// log-in here too. Throws <see cref="AccountException"/> for every failure.
        /// </summary>
        public static async Task<T> CallAsync<T>(string path, Body body, bool authed = false) where T : Reply
        {
            if (authed && !LoggedIn)
                throw new AccountException(NetSession.HasServer ? "Log in to your ElteRel account first." : NoServerMessage,
                                           NetSession.HasServer ? 401 : 0);
            string text = await Send(path, body, authed ? Current.token : "");
            T reply;
            try { reply = JsonUtility.FromJson<T>(text); }
            catch (Exception) { reply = null; }
            if (reply == null) throw new AccountException("The ElteRel server sent a reply this game can't read.", 0);
            return reply;
        }

        static async Task<string> Send(string path, Body body, string token)
        {
            string address = NetSession.ServerAddress;
            if (string.IsNullOrEmpty(address)) throw new AccountException(NoServerMessage, 0);
            if (!NetSession.TryParseLanAddress(address, out string host, out ushort port))
                throw new AccountException("\"" + address + "\" isn't a server address.", 0);

            using (var request = new HttpRequestMessage(HttpMethod.Post, "http://" + host + ":" + port + path))
            {
                request.Content = new StringContent(JsonUtility.ToJson(body ?? new Body()), Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                int status;
                string text;
                try
                {
                    // Not ConfigureAwait(false): callers go on to touch Unity objects, so the
                    // continuation comes back on the main thread.
                    using (HttpResponseMessage response = await Http.SendAsync(request))
                    {
                        status = (int)response.StatusCode;
                        text = await response.Content.ReadAsStringAsync();
                    }
                }
                catch (TaskCanceledException)
                {
                    throw new AccountException("Timed out reaching the ElteRel server.", 0);
                }
                catch (HttpRequestException e)
                {
                    throw new AccountException("Couldn't reach the ElteRel server (" + e.Message + ").", 0);
                }

                if (status >= 200 && status < 300) return string.IsNullOrEmpty(text) ? "{}" : text;
                string message = null;
                try { message = JsonUtility.FromJson<ErrorReply>(text)?.error; }
                catch (Exception) { }
                if (string.IsNullOrEmpty(message)) message = "The ElteRel server refused (" + status + ").";
                // Only a refusal of the log-in still in use ends it; one replaced meanwhile doesn't.
                if (status == 401 && !string.IsNullOrEmpty(token) && token == Current.token) DropSession();
                throw new AccountException(message, status);
            }
        }

        /// <summary>Read the saved log-in afresh at each play start.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => saved = null;
    }
}
