/*
 * Wraps the ranked, leaderboard, profile and picture-pack calls to the account server in static
 * async methods, each sending an AccountClient.Body to a /v1 path through AccountClient.CallAsync.
 * Replies that describe the local player (queue and poll, the default leaderboard, the player's
 * own profile, an equip) go through SetMe, which keeps Me and raises Changed. Own-profile replies
 * also merge server packs into local player data, and SyncPacksAsync pushes packs that exist only
 * locally up to the server. Hook ties that sync to story pack unlocks. The nested serializable
 * classes mirror the reply shapes, and ResetStatics clears the shared static state when the Unity
 * subsystem registers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElteRel.Progression;
using ElteRel.Story;
using UnityEngine;

namespace ElteRel.Net
{
    public static class RankedClient
    {
        /// <summary>
        /// The local player's latest ranked entry as reported by the server or by the simulator; it
        /// is null until the first accepted reply and after ResetStatics.
        /// </summary>
        public static Entry Me { get; private set; }
        public static event Action Changed;

        /// <summary>
        /// Guards Hook so the PackUnlocked handler is added at most once until ResetStatics clears
        /// it.
        /// </summary>
        static bool hooked;
        static void SetMe(Entry e)
        {
            // Replies carrying an empty id are ignored, so the blank Entry that reply classes
            // start with never overwrites a known Me or fires Changed.
            if (e == null || string.IsNullOrEmpty(e.id))
                return;
            Me = e;
            Changed?.Invoke();
        }

        public static void SetSimulated(Entry e)
        {
            // Unlike SetMe there is no id check, so developer mode can set any entry, null
            // included; outside developer mode the call does nothing.
            if (!DevMode.IsActive)
                return;
            Me = e;
            Changed?.Invoke();
        }

        /// <summary>
        /// Ranked calls make sense only when logged in, not in developer mode, and with a server
        /// set; EquipAsync, SyncPacksAsync and RankedSession.Search all check this.
        /// </summary>
        public static bool Available => AccountClient.LoggedIn && !DevMode.IsActive
                                        && NetSession.HasServer;

        // -------- config ------------------------------------------------------

        public static async Task<RankedConfig> ConfigAsync()
        {
            var r = await AccountClient.CallAsync<ConfigReply>(
                "/v1/ranked/config", new AccountClient.Body(), true);
            var c = new RankedConfig
            {
                startElo = r.startElo, k = r.k, provisionalK = r.provisionalK,
                provisionalGames = r.provisionalGames, silver = r.silver, gold = r.gold,
                diamond = r.diamond, diamondMinGames = r.diamondMinGames,
                divisions = r.divisions, searchRange = r.searchRange,
                widenEvery = r.widenEvery, widenBy = r.widenBy,
                maxRange = r.maxRange, minRatedSeconds = r.minRatedSeconds,
                reportWait = r.reportWait, disconnectGrace = r.disconnectGrace,
                pairDailyRated = r.pairDailyRated
            };
            // A reply replaces Current only when its thresholds rise strictly: the defaults 1000 <
            // 1400 < 1900 pass, but silver 1000 with gold 1000 is dropped and the previous Current
            // is returned unchanged.
            if (c.silver < c.gold && c.gold < c.diamond)
                RankedConfig.Current = c;
            return RankedConfig.Current;
        }

        // -------- matchmaking ---------------------------------------------------

        public static async Task<PollReply> QueueAsync()
            => Heard(await AccountClient.CallAsync<PollReply>("/v1/ranked/queue", new AccountClient.Body(), true));

        /// <summary>
        /// Queue, poll and pvp join all pass through Heard, so Me follows the server's view of the
        /// player on every matchmaking reply.
        /// </summary>
        public static async Task<PollReply> PollAsync()
            => Heard(await AccountClient.CallAsync<PollReply>("/v1/ranked/poll", new AccountClient.Body(), true));

        /// <summary>
        /// Cancel, room and start discard their reply content; only failure, as a thrown exception,
        /// reaches the caller.
        /// </summary>
        public static Task CancelAsync()
            => AccountClient.CallAsync<AccountClient.Reply>("/v1/ranked/cancel", new AccountClient.Body(), true);

        /// <summary>
        /// The match id goes in the Body's id field and the room join code in payload.
        /// </summary>
        public static Task RoomAsync(string match, string code)
            => AccountClient.CallAsync<AccountClient.Reply>("/v1/ranked/room",
                new AccountClient.Body { id = match, payload = code }, true);

        public static Task StartAsync(string match)
            => AccountClient.CallAsync<AccountClient.Reply>("/v1/ranked/start",
                new AccountClient.Body { id = match }, true);

        /// <summary>
        /// The winner's player id travels in the Body's name field.
        /// </summary>
        public static async Task<Result> ResultAsync(string match, string winnerId)
        {
            var r = await AccountClient.CallAsync<ResultReply>("/v1/ranked/result",
                new AccountClient.Body { id = match, name = winnerId }, true);
            return r.ToResult();
        }

        public static async Task<Result> ForfeitAsync(string match)
        {
            var r = await AccountClient.CallAsync<ResultReply>("/v1/ranked/forfeit",
                new AccountClient.Body { id = match }, true);
            return r.ToResult();
        }

        public static async Task<PollReply> JoinGameAsync(string key)
            => Heard(await AccountClient.CallAsync<PollReply>("/v1/pvp/join",
                new AccountClient.Body { id = key }, true));

        // -------- boards ------------------------------------------------------

        public static async Task<LeaderboardReply> LeaderboardAsync(int offset, int limit, string board = "")
        {
            var r = await AccountClient.CallAsync<LeaderboardReply>(
                "/v1/leaderboard", new AccountClient.Body
                    { offset = offset, limit = limit, board = board ?? "" }, true);
            // Only the default board's "you" entry is applied to Me; a named board's standing is
            // returned but does not change Me.
            if (string.IsNullOrEmpty(board))
                SetMe(r.you);
            return r;
        }

        public static async Task<ProfileReply> ProfileAsync(string id = "")
        {
            var r = await AccountClient.CallAsync<ProfileReply>(
                "/v1/profile", new AccountClient.Body { id = id ?? "" }, true);
            // An empty id or the player's own id both count as the own profile, so only then are
            // Me and local packs updated.
            if (string.IsNullOrEmpty(id) || id == AccountClient.PlayerId)
            {
                SetMe(r.player);
                MergePacks(r.packs);
            }
            return r;
        }

        public static async Task EquipAsync(string pfp)
        {
            // A locked pack fails before any local or network change, with error code 0.
            if (!PfpCatalog.Available(pfp))
                throw new AccountException("Unlock that pack first.", 0);
            PfpCatalog.Equip(pfp);              // optimistic: the badge updates at once
            // Without a server the equip stays local only; PfpCatalog has already applied it.
            if (!Available)
                return;
            var r = await AccountClient.CallAsync<EntryReply>("/v1/pfp/equip",
                new AccountClient.Body { payload = pfp ?? "" }, true);
            // The equip reply has no leaderboard position, so the previous Me position is kept, or
            // 0 when Me is null.
            SetMe(new Entry
            {
                id = r.id, name = r.name, elo = r.elo, tier = r.tier, division = r.division,
                games = r.games, wins = r.wins, losses = r.losses, pfp = r.pfp,
                position = Me?.position ?? 0
            });
        }

        /// <summary>
        /// Pulls the account down and pushes up anything newer locally: packs you have
        /// here but not there are unlocked there, and a server equip wins back.
        /// </summary>
        public static async Task SyncPacksAsync()
        {
            if (!Available)
                return;
            // ProfileAsync("") already merges server packs into local data, so after it local
            // packs hold the union and the loop below sends only packs the server lacks.
            var profile = await ProfileAsync("");
            var server = new HashSet<string>(profile.packs ?? Array.Empty<string>());
            // Iterates a copy, so the local list can change during the awaits inside the loop
            // without breaking enumeration.
            foreach (var pack in PlayerDataService.Data.pfpPacks.ToArray())
                if (!server.Contains(pack))
                    await AccountClient.CallAsync<ProfileReply>("/v1/pfp/unlock",
                        new AccountClient.Body { payload = pack }, true);

            // The server's equip is taken only when it is set, differs from the local one and is
            // unlocked locally.
            if (!string.IsNullOrEmpty(profile.player.pfp)
                && profile.player.pfp != PlayerDataService.Data.pfp
                && PfpCatalog.Available(profile.player.pfp))
                PfpCatalog.Equip(profile.player.pfp);
        }

        static void MergePacks(string[] packs)
        {
            // A null or empty server list leaves local data untouched.
            if (packs == null || packs.Length == 0)
                return;
            // Missing packs are gathered first so Mutate runs only when something will change;
            // inside it Contains is checked again so no pack is added twice.
            var add = new List<string>();
            foreach (var p in packs)
                if (!string.IsNullOrEmpty(p) && !PlayerDataService.Data.pfpPacks.Contains(p))
                    add.Add(p);
            if (add.Count == 0)
                return;
            PlayerDataService.Mutate(d =>
            {
                foreach (var p in add)
                    if (!d.pfpPacks.Contains(p))
                        d.pfpPacks.Add(p);
                return true;
            });
        }

        static PollReply Heard(PollReply r)
        {
            // A null reply is passed through unchanged; a reply whose me has an empty id is
            // dropped by SetMe.
            if (r?.me != null)
                SetMe(r.me);
            return r;
        }

        /// <summary>
        /// Prefers the server's picture on Me and falls back to the locally saved one when Me is
        /// null or has none.
        /// </summary>
        public static string MyPfp => string.IsNullOrEmpty(Me?.pfp)
            ? PlayerDataService.Data.pfp
            : Me.pfp;

        public static void Hook()
        {
            if (hooked)
                return;
            hooked = true;
            // Each unlocked pack triggers a full sync through SafeAsync, so a failure is logged
            // instead of escaping into the event's raiser; the pack argument itself is not used.
            StoryProgress.PackUnlocked += pack => SafeAsync(SyncPacksAsync);
        }

        /// <summary>
        /// Runs a call and never rethrows: AccountException is logged as its message, any other
        /// exception as a warning with its full text.
        /// </summary>
        public static async Task SafeAsync(Func<Task> call)
        {
            try
            {
                await call();
            }
            catch (AccountException e)
            {
                Debug.Log("[ElteRel][Ranked] " + e.Message);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ElteRel][Ranked] " + e);
            }
        }

        /// <summary>
        /// Runs at subsystem registration, so statics from an earlier play session in the editor do
        /// not carry over into the next one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Me = null;
            hooked = false;
            RankedConfig.Current = new RankedConfig();
        }

        [Serializable]
        public class Entry
        {
            public string id = "", name = "", tier = "", pfp = "";
            public int position, elo, division, games, wins, losses;
            public RankInfo Rank => RankInfo.Of(elo, games);
            /// <summary>
            /// Seven wins in 10 games gives 0.7; with 0 games it returns 0 rather than dividing by
            /// zero.
            /// </summary>
            public float WinRate => games > 0 ? (float)wins / games : 0f;
        }

        [Serializable]
        public sealed class ConfigReply : AccountClient.Reply
        {
            public int startElo = 800, k = 24, provisionalK = 32, provisionalGames = 15,
                silver = 1000, gold = 1400, diamond = 1900, diamondMinGames = 30,
                divisions = 3, searchRange = 100, widenEvery = 5, widenBy = 50, maxRange = 600,
                minRatedSeconds = 60, reportWait = 90, disconnectGrace = 60, pairDailyRated = 3;
        }

        [Serializable]
        public sealed class PollReply : AccountClient.Reply
        {
            public string state = "", match = "", role = "", code = "";
            public int waited, range, queued;
            /// <summary>
            /// Opponent and me start as empty entries, so code reading their fields gets blanks
            /// instead of null, and an empty me is ignored by SetMe.
            /// </summary>
            public Entry opponent = new(), me = new();
        }

        [Serializable]
        public sealed class Result
        {
            public string kind = "", note = "", match = "", state = "", reason = "",
                tierFrom = "", tierTo = "";
            public bool won;
            public int before, after, delta, divFrom, divTo, gamesFrom;
            public RankInfo From => RankInfo.Of(before, gamesFrom);
            /// <summary>
            /// A rated match ("done") counts one more game: with gamesFrom 14 the new rank is
            /// computed at 15 games, so game-count rules such as diamondMinGames see the match just
            /// played.
            /// </summary>
            public RankInfo To => RankInfo.Of(after, gamesFrom + (state == "done" ? 1 : 0));
        }

        [Serializable]
        public sealed class ResultReply : AccountClient.Reply
        {
            public string match = "", state = "", reason = "", tierFrom = "", tierTo = "",
                kind = "", note = "";
            public bool won;
            public int before, after, delta, divFrom, divTo, gamesFrom;

            /// <summary>
            /// Copies the reply field for field into the public Result type.
            /// </summary>
            public Result ToResult() => new Result
            {
                match = match, state = state, reason = reason, tierFrom = tierFrom, tierTo = tierTo,
                kind = kind, note = note, won = won, before = before, after = after, delta = delta,
                divFrom = divFrom, divTo = divTo, gamesFrom = gamesFrom
            };
        }

        [Serializable]
        public sealed class LeaderboardReply : AccountClient.Reply
        {
            public int total;
            public Entry[] entries = Array.Empty<Entry>();
            public Entry you = new();
        }

        [Serializable]
        public sealed class HistoryItem
        {
            public bool won;
            public int delta;
            public long at;
            public string opponent = "", state = "";
        }

        [Serializable]
        public sealed class ProfileReply : AccountClient.Reply
        {
            public Entry player = new();
            public int peak;
            public string[] packs = Array.Empty<string>();
            public HistoryItem[] history = Array.Empty<HistoryItem>();
            public string relation = "";
        }

        /// <summary>
        /// Used only by EquipAsync, which turns it into an Entry for SetMe.
        /// </summary>
        [Serializable]
        sealed class EntryReply : AccountClient.Reply
        {
            public string id = "", name = "", tier = "", pfp = "";
            public int position, elo, division, games, wins, losses;
        }
    }
}
