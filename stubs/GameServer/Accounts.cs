// Stand-in for the game's server (not the real one): accounts, guests and log-in tokens.
//   /v1/account/signup {name, payload: password}   -> Session (a guest's token in Authorization upgrades that guest)
//   /v1/account/login  {name, payload: password}   -> Session; 403 for a wrong name or password
//   /v1/account/guest  {payload: guest key}         -> Session of a new guest with a name the server picks
//   /v1/account/resume {name, payload: guest key}   -> Session: the guest with that name and key, or a new
//                                                     guest under that name (another when it is taken)
//   /v1/account/logout (authed)                     -> {}; the token dies, and a guest is deleted
// Session = {id, username, token, guest, key}. Passwords are kept only as salted PBKDF2-SHA256 hashes.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ElteRel.Social;

namespace ElteRel.GameServer
{
    public sealed class Account
    {
        public string Id, Name;
        public bool Guest;
        public string GuestKey = "";
        public byte[] Salt, Hash;

        // Presence: the state of the last /v1/sync and when it came.
        public string State = "menu";
        public long LastSyncMs;

        // Friends: ids. Incoming = they asked me, Outgoing = I asked them, Blocked = I blocked them.
        public readonly HashSet<string> Friends = new HashSet<string>(), Incoming = new HashSet<string>(),
            Outgoing = new HashSet<string>(), Blocked = new HashSet<string>();
        public readonly List<Mail> Mail = new List<Mail>();

        // Ranked and rated games, and the win boards.
        public int Elo, Peak, Games, Wins, Losses;
        public readonly List<HistoryItem> History = new List<HistoryItem>();
        public string Pfp = "";
        public readonly List<string> Packs = new List<string>();
        public int PeopleWins, PeopleGames, AiWins, AiGames;
        public readonly HashSet<string> Reported = new HashSet<string>();
    }

    public sealed partial class Api
    {
        const int Pbkdf2Iterations = 100_000;
        static readonly Regex UsernamePattern = new Regex("^[A-Za-z0-9_]{3,16}$");
        static readonly Regex KeyPattern = new Regex("^[A-Za-z0-9]{16,64}$");

        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, Account> byName = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();

        /// <summary>The account screen's rules (AccountClient.Check), enforced here too.</summary>
        static void CheckUsername(string name)
        {
            if (!UsernamePattern.IsMatch(name))
                throw new ApiError(400, "Usernames are 3-16 letters, numbers or _ (no spaces).");
            if (ChatFilter.HasBlockedWord(name))
                throw new ApiError(400, "That username isn't allowed. Choose another.");
        }

        static void CheckPassword(string password)
        {
            if (password.Length < 6 || password.Length > 64)
                throw new ApiError(400, "Passwords are 6-64 characters.");
        }

        object SignUp(Account me, Body b)
        {
            string name = b.name.Trim();
            CheckUsername(name);
            CheckPassword(b.payload);
            if (byName.TryGetValue(name, out Account taken) && taken != me)
                throw new ApiError(409, "That username is taken. Choose another.");
            Account account;
            if (me != null && me.Guest)
            {
                // A guest signing up keeps everything it has (friends, rating) under its new name.
                account = me;
                byName.Remove(account.Name);
                account.Name = name;
                account.Guest = false;
                account.GuestKey = "";
                byName[name] = account;
            }
            else account = NewAccount(name, guest: false);
            account.Salt = RandomNumberGenerator.GetBytes(16);
            account.Hash = HashPassword(b.payload, account.Salt);
            Console.WriteLine("[api] signed up " + name + (me != null && account == me ? " (was a guest)" : ""));
            return Session(account);
        }

        object LogIn(Account me, Body b)
        {
            string name = b.name.Trim();
            if (!byName.TryGetValue(name, out Account account) || account.Hash == null
                || !CryptographicOperations.FixedTimeEquals(account.Hash, HashPassword(b.payload, account.Salt)))
                throw new ApiError(403, "Wrong username or password.");
            return Session(account);
        }

        object Guest(Account me, Body b)
        {
            string key = GuestKey(b.payload, required: false);
            Account account = NewAccount(FreeGuestName(), guest: true);
            account.GuestKey = key;
            return Session(account);
        }

        object Resume(Account me, Body b)
        {
            string key = GuestKey(b.payload, required: true);
            string name = b.name.Trim();
            if (byName.TryGetValue(name, out Account known) && known.Guest && known.GuestKey == key)
                return Session(known);                       // the same guest, back again
            bool usable = UsernamePattern.IsMatch(name) && !ChatFilter.HasBlockedWord(name) && !byName.ContainsKey(name);
            Account account = NewAccount(usable ? name : FreeGuestName(), guest: true);
            account.GuestKey = key;
            return Session(account);
        }

        object LogOut(Account me, Body b)
        {
            var dead = new List<string>();
            foreach (var pair in tokens)
                if (pair.Value == me && (me.Guest || pair.Key == CurrentToken)) dead.Add(pair.Key);
            foreach (string token in dead) tokens.Remove(token);
            // A guest has no password: logging out deletes it for good. An account shows offline at once.
            if (me.Guest) Delete(me);
            else if (!tokens.ContainsValue(me)) me.LastSyncMs = 0;
            return new { };
        }

        /// <summary>The token of the request being handled (set by Handle, under the lock).</summary>
        string CurrentToken = "";

        static string GuestKey(string key, bool required)
        {
            key = (key ?? "").Trim();
            if (key == "" && !required) return NewId(16);
            if (!KeyPattern.IsMatch(key)) throw new ApiError(400, "A guest key is 16-64 letters and digits.");
            return key;
        }

        string FreeGuestName()
        {
            for (int digits = 4; ; digits++)
                for (int tries = 0; tries < 20; tries++)
                {
                    string name = "Guest" + RandomNumberGenerator.GetInt32((int)Math.Pow(10, digits - 1), (int)Math.Pow(10, digits));
                    if (!byName.ContainsKey(name)) return name;
                }
        }

        Account NewAccount(string name, bool guest)
        {
            var account = new Account { Id = NewId(8), Name = name, Guest = guest, Elo = RankedStartElo, Peak = RankedStartElo };
            accounts[account.Id] = account;
            byName[name] = account;
            return account;
        }

        object Session(Account account)
        {
            string token = NewId(24);
            tokens[token] = account;
            return new { id = account.Id, username = account.Name, token, guest = account.Guest, key = account.GuestKey };
        }

        static byte[] HashPassword(string password, byte[] salt)
            => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);

        /// <summary>Removes an account and every trace of it in others' lists.</summary>
        void Delete(Account account)
        {
            accounts.Remove(account.Id);
            byName.Remove(account.Name);
            foreach (Account other in accounts.Values)
            {
                other.Friends.Remove(account.Id);
                other.Incoming.Remove(account.Id);
                other.Outgoing.Remove(account.Id);
                other.Blocked.Remove(account.Id);
                other.Mail.RemoveAll(m => m.From == account.Id);
            }
            queue.RemoveAll(q => q.Id == account.Id);
            Console.WriteLine("[api] deleted guest " + account.Name);
        }
    }
}
