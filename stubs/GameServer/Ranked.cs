// Stand-in for the game's server (not the real one): ranked matchmaking, results and Elo, rated casual games,
// the win boards, leaderboards, profiles and picture packs (the routes of src/Net/RankedClient.cs). All authed.
//   /v1/ranked/config -> the RankedConfig fields
//   /v1/ranked/queue, /v1/ranked/poll -> Poll {state: waiting|matched|idle, match, role: host|guest, code, waited,
//       range, queued, opponent: Entry, me: Entry}. Two queued players pair when their Elo gap is inside both
//       search ranges (which widen while they wait); the one who queued first hosts.
//   /v1/ranked/cancel -> {} (leaves the queue; a matched game that never started is cancelled)
//   /v1/ranked/room {id: match, payload: relay code} -> {} (the host publishes its room; the guest's poll carries it)
//   /v1/ranked/start {id} -> {}
//   /v1/ranked/result {id, name: winner id}, /v1/ranked/forfeit {id} -> Result {match, state: waiting|done|void|
//       cancelled, reason, kind: ranked|room, note, won, before, after, delta, tierFrom, tierTo, divFrom, divTo,
//       gamesFrom}. Both reports agreeing decide the game; one report stands alone after reportWait seconds;
//       a forfeit gives the game to the other player. Games shorter than minRatedSeconds, or past pairDailyRated
//       between the same two players in a day, are not rated.
//   /v1/pvp/join {id: "<match id>:<game>"} -> Poll: the two players of one online game are paired into a rated
//       game (kind "room") when both have called with the same key.
//   /v1/leaderboard {offset, limit, board: ""|people|ai} -> {total, entries[Entry], you: Entry}
//   /v1/profile {id ("" = me)} -> {player: Entry, peak, packs[], history[{won, delta, at, opponent, state}], relation}
//   /v1/pfp/equip {payload: picture id} -> Entry fields; /v1/pfp/unlock {payload: pack id} -> Profile
//   /v1/ai/result {id: 32 hex, payload: won|lost}, /v1/people/result {id: game key, payload} -> {} (counted once per id)
// Entry = {id, name, tier: bronze|silver|gold|diamond, pfp, position, elo, division, games, wins, losses}.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElteRel.GameServer
{
    public sealed class HistoryItem
    {
        public bool won;
        public int delta;
        public long at;
        public string opponent = "", state = "";
    }

    public sealed partial class Api
    {
        const int RankedStartElo = 800;

        /// <summary>The game's RankedConfig, as this server plays it (names as the game reads them).</summary>
        public sealed class RankedConfig
        {
            public int startElo = RankedStartElo, k = 24, provisionalK = 32, provisionalGames = 15,
                silver = 1000, gold = 1400, diamond = 1900, diamondMinGames = 30, divisions = 3,
                searchRange = 100, widenEvery = 5, widenBy = 50, maxRange = 600,
                minRatedSeconds = 60, reportWait = 90, disconnectGrace = 60, pairDailyRated = 3;
        }

        sealed class Queued
        {
            public string Id;
            public DateTime Since, LastPoll;
        }

        sealed class Outcome
        {
            public bool Won;
            public int Before, After, Delta, GamesFrom, DivFrom, DivTo;
            public string TierFrom, TierTo, Note;
        }

        sealed class Match
        {
            public string Id, Kind, Host, Guest, Code = "", Key = "";
            public string State = "pending";                 // pending, playing, done, void, cancelled
            public string Reason = "";
            public DateTime Started;
            public DateTime FirstReport;
            public readonly Dictionary<string, string> Reports = new Dictionary<string, string>();
            public readonly Dictionary<string, Outcome> Outcomes = new Dictionary<string, Outcome>();
            public bool Decided => State is "done" or "void" or "cancelled";
            public bool Has(string id) => Host == id || Guest == id;
            public string Other(string id) => Host == id ? Guest : Host;
        }

        static readonly Regex GameKey = new Regex("^[A-Za-z0-9:_-]{3,80}$");
        static readonly Regex Hex32 = new Regex("^[0-9a-f]{32}$");
        static readonly Regex PackId = new Regex("^[A-Za-z0-9_-]{1,48}$");
        static readonly Regex RoomCodePattern = new Regex("^[A-Z0-9]{6,12}$");

        RankedConfig config;
        RankedConfig Cfg => config ??= new RankedConfig { minRatedSeconds = options.MinRatedSeconds, reportWait = options.ReportWait };

        readonly List<Queued> queue = new List<Queued>();
        readonly Dictionary<string, Match> matches = new Dictionary<string, Match>();
        readonly Dictionary<string, (string first, DateTime at)> pvpWaits = new Dictionary<string, (string, DateTime)>();
        readonly Dictionary<string, Match> pvpMatches = new Dictionary<string, Match>();
        readonly Dictionary<string, int> pairGames = new Dictionary<string, int>();

        // ------------------------------------------------------------------ ranks (as RankInfo.Of)

        (string tier, int division) Rank(int elo, int games)
        {
            RankedConfig c = Cfg;
            elo = Math.Max(0, elo);
            if (elo >= c.diamond && games >= c.diamondMinGames) return ("diamond", 0);
            int tier = elo < c.gold ? (elo < c.silver ? 0 : 1) : 2;
            int lo = tier == 0 ? 0 : tier == 1 ? c.silver : c.gold;
            int hi = tier == 0 ? c.silver : tier == 1 ? c.gold : c.diamond;
            string name = tier == 0 ? "bronze" : tier == 1 ? "silver" : "gold";
            if (elo >= c.diamond) return ("gold", 1);
            int divisions = Math.Max(1, c.divisions);
            float span = Math.Max(1f, (hi - lo) / (float)divisions);
            int index = Math.Clamp((int)((elo - lo) / span), 0, divisions - 1);
            return (name, divisions - index);
        }

        string Tier(Account a) => Rank(a.Elo, a.Games).tier;

        object Entry(Account a, int position, string board = "")
        {
            (string tier, int division) = Rank(a.Elo, a.Games);
            int games = board == "people" ? a.PeopleGames : board == "ai" ? a.AiGames : a.Games;
            int wins = board == "people" ? a.PeopleWins : board == "ai" ? a.AiWins : a.Wins;
            int losses = board == "" ? a.Losses : games - wins;
            return new { id = a.Id, name = a.Name, tier, pfp = a.Pfp, position, elo = a.Elo, division, games, wins, losses };
        }

        static object NoEntry() => new { id = "", name = "", tier = "", pfp = "", position = 0, elo = 0, division = 0, games = 0, wins = 0, losses = 0 };

        List<Account> Board(string board) => board switch
        {
            "people" => accounts.Values.Where(a => a.PeopleWins > 0).OrderByDescending(a => a.PeopleWins)
                .ThenBy(a => a.PeopleGames).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            "ai" => accounts.Values.Where(a => a.AiWins > 0).OrderByDescending(a => a.AiWins)
                .ThenBy(a => a.AiGames).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            _ => accounts.Values.Where(a => a.Games > 0).OrderByDescending(a => a.Elo)
                .ThenByDescending(a => a.Wins).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList(),
        };

        int Position(Account a, string board = "") => Board(board).IndexOf(a) + 1;

        // ------------------------------------------------------------------ matchmaking

        object Config(Account me, Body b) => Cfg;

        int SearchRange(double seconds)
        {
            RankedConfig c = Cfg;
            return Math.Min(c.maxRange, c.searchRange + (c.widenEvery > 0 ? (int)(seconds / c.widenEvery) * c.widenBy : 0));
        }

        string PairKey(string a, string b) => DateTime.UtcNow.ToString("yyyy-MM-dd") + "|" + (string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a);
        int PairCount(string a, string b) => pairGames.TryGetValue(PairKey(a, b), out int n) ? n : 0;

        Match LiveRanked(Account me) => matches.Values.FirstOrDefault(m => m.Kind == "ranked" && !m.Decided && m.Has(me.Id));

        object Queue(Account me, Body b) => PollFor(me, join: true);
        object Poll(Account me, Body b) => PollFor(me, join: false);

        object PollFor(Account me, bool join)
        {
            queue.RemoveAll(q => Now - q.LastPoll > TimeSpan.FromSeconds(15) || !accounts.ContainsKey(q.Id));
            Match live = LiveRanked(me);
            if (live != null) return Matched(me, live);
            Queued mine = queue.Find(q => q.Id == me.Id);
            if (mine == null && join) queue.Add(mine = new Queued { Id = me.Id, Since = Now });
            if (mine == null)
                return new { state = "idle", match = "", role = "", code = "", waited = 0, range = 0, queued = queue.Count, opponent = NoEntry(), me = Entry(me, Position(me)) };
            mine.LastPoll = Now;
            Match paired = TryPair(mine);
            if (paired != null) return Matched(me, paired);
            double waited = (Now - mine.Since).TotalSeconds;
            return new { state = "waiting", match = "", role = "", code = "", waited = (int)waited, range = SearchRange(waited), queued = queue.Count, opponent = NoEntry(), me = Entry(me, Position(me)) };
        }

        Match TryPair(Queued mine)
        {
            Account me = accounts[mine.Id];
            int myRange = SearchRange((Now - mine.Since).TotalSeconds);
            foreach (Queued other in queue.OrderBy(q => q.Since))
            {
                if (other == mine || !accounts.TryGetValue(other.Id, out Account them)) continue;
                int gap = Math.Abs(me.Elo - them.Elo);
                if (gap > myRange || gap > SearchRange((Now - other.Since).TotalSeconds)) continue;
                if (PairCount(me.Id, them.Id) >= Cfg.pairDailyRated) continue;
                bool theyHost = other.Since <= mine.Since;
                var m = new Match { Id = NewId(8), Kind = "ranked", Host = theyHost ? them.Id : me.Id, Guest = theyHost ? me.Id : them.Id };
                matches[m.Id] = m;
                queue.Remove(other);
                queue.Remove(mine);
                Console.WriteLine("[api] ranked match " + m.Id + ": " + accounts[m.Host].Name + " hosts " + accounts[m.Guest].Name);
                return m;
            }
            return null;
        }

        object Matched(Account me, Match m)
        {
            accounts.TryGetValue(m.Other(me.Id), out Account them);
            return new
            {
                state = "matched", match = m.Id, role = m.Kind == "ranked" ? (m.Host == me.Id ? "host" : "guest") : "",
                code = m.Code, waited = 0, range = 0, queued = queue.Count,
                opponent = them != null ? Entry(them, Position(them)) : NoEntry(), me = Entry(me, Position(me)),
            };
        }

        object CancelQueue(Account me, Body b)
        {
            queue.RemoveAll(q => q.Id == me.Id);
            Match live = LiveRanked(me);
            if (live != null && live.State == "pending") { live.State = "cancelled"; live.Reason = "The match was cancelled before it started"; }
            return new { };
        }

        Match MatchOf(Account me, string id)
        {
            if (!matches.TryGetValue(id, out Match m)) throw new ApiError(404, "No such match.");
            if (!m.Has(me.Id)) throw new ApiError(403, "That isn't your match.");
            return m;
        }

        object RoomCode(Account me, Body b)
        {
            Match m = MatchOf(me, b.id);
            if (m.Host != me.Id) throw new ApiError(403, "Only the host opens the room.");
            if (m.Decided) throw new ApiError(409, "That match is over.");
            string code = b.payload.Trim().ToUpperInvariant();
            if (!RoomCodePattern.IsMatch(code)) throw new ApiError(400, "That isn't a room code.");
            m.Code = code;
            return new { };
        }

        object Start(Account me, Body b)
        {
            Match m = MatchOf(me, b.id);
            if (m.State == "pending") { m.State = "playing"; m.Started = Now; }
            return new { };
        }

        // ------------------------------------------------------------------ results

        object Result(Account me, Body b)
        {
            Match m = MatchOf(me, b.id);
            if (!m.Decided)
            {
                string winner = b.name.Trim();
                if (!m.Has(winner)) throw new ApiError(400, "Name the winner: one of the two players.");
                // A report before the start counts as starting now (and so is too short to rate).
                if (m.State == "pending") { m.State = "playing"; m.Started = Now; }
                if (m.Reports.Count == 0) m.FirstReport = Now;
                m.Reports.TryAdd(me.Id, winner);
                Settle(m);
            }
            return ResultFor(me, m);
        }

        object Forfeit(Account me, Body b)
        {
            Match m = MatchOf(me, b.id);
            if (!m.Decided)
            {
                if (m.State == "pending") { m.State = "cancelled"; m.Reason = "The match never started"; }
                else Decide(m, m.Other(me.Id));
            }
            return ResultFor(me, m);
        }

        void Settle(Match m)
        {
            if (m.Reports.Count == 2)
            {
                string[] winners = m.Reports.Values.Distinct().ToArray();
                if (winners.Length == 1) Decide(m, winners[0]);
                else { m.State = "void"; m.Reason = "The two players reported different winners"; }
            }
            else if (m.Reports.Count == 1 && (Now - m.FirstReport).TotalSeconds >= Cfg.reportWait)
                Decide(m, m.Reports.Values.First());          // the other player never reported
        }

        void Decide(Match m, string winnerId)
        {
            RankedConfig c = Cfg;
            accounts.TryGetValue(winnerId, out Account w);
            accounts.TryGetValue(m.Other(winnerId), out Account l);
            string reason = null;
            if (w == null || l == null) reason = "The other player's account is gone";
            else if ((Now - m.Started).TotalSeconds < c.minRatedSeconds) reason = "The game was too short to be rated (under " + c.minRatedSeconds + " s)";
            else if (PairCount(w.Id, l.Id) >= c.pairDailyRated) reason = "You've played your " + c.pairDailyRated + " rated games against each other today";
            if (reason != null) { m.State = "void"; m.Reason = reason; return; }

            int count = pairGames[PairKey(w.Id, l.Id)] = PairCount(w.Id, l.Id) + 1;
            int dw = Change(w.Elo, l.Elo, 1, w.Games >= c.provisionalGames ? c.k : c.provisionalK);
            int dl = Change(l.Elo, w.Elo, 0, l.Games >= c.provisionalGames ? c.k : c.provisionalK);
            Apply(m, w, l, true, dw, count);
            Apply(m, l, w, false, dl, count);
            m.State = "done";
            Console.WriteLine("[api] " + m.Kind + " " + m.Id + ": " + w.Name + " beat " + l.Name + " (" + dw + "/" + dl + ")");
        }

        void Apply(Match m, Account a, Account opponent, bool won, int delta, int pairCount)
        {
            RankedConfig c = Cfg;
            var from = Rank(a.Elo, a.Games);
            var o = new Outcome { Won = won, Before = a.Elo, Delta = delta, GamesFrom = a.Games, TierFrom = from.tier, DivFrom = from.division };
            a.Elo = Math.Max(0, a.Elo + delta);
            a.Games++;
            if (won) { a.Wins++; a.PeopleWins++; } else a.Losses++;
            a.PeopleGames++;
            a.Peak = Math.Max(a.Peak, a.Elo);
            var to = Rank(a.Elo, a.Games);
            o.After = a.Elo; o.TierTo = to.tier; o.DivTo = to.division;
            o.Note = m.Kind == "room"
                ? "Rated game " + pairCount + " of " + c.pairDailyRated + " against " + opponent.Name + " today."
                : a.Games < c.provisionalGames ? "Placement game " + a.Games + " of " + c.provisionalGames + ": ratings move faster until then." : "";
            m.Outcomes[a.Id] = o;
            a.History.Insert(0, new HistoryItem { won = won, delta = delta, at = NowMs, opponent = opponent.Name, state = "done" });
            if (a.History.Count > 50) a.History.RemoveAt(a.History.Count - 1);
        }

        /// <summary>The game's Elo.Change.</summary>
        static int Change(int player, int opponent, double score, int k)
        {
            double expected = 1.0 / (1.0 + Math.Pow(10, (opponent - player) / 400.0));
            return (int)Math.Round(k * (score - expected), MidpointRounding.AwayFromZero);
        }

        object ResultFor(Account me, Match m)
        {
            if (m.State == "done" && m.Outcomes.TryGetValue(me.Id, out Outcome o))
                return new
                {
                    match = m.Id, state = "done", reason = "", kind = m.Kind, note = o.Note ?? "", won = o.Won,
                    before = o.Before, after = o.After, delta = o.Delta, tierFrom = o.TierFrom, tierTo = o.TierTo,
                    divFrom = o.DivFrom, divTo = o.DivTo, gamesFrom = o.GamesFrom,
                };
            var now = Rank(me.Elo, me.Games);
            return new
            {
                match = m.Id, state = m.Decided ? m.State : "waiting", reason = m.Reason, kind = m.Kind, note = "", won = false,
                before = me.Elo, after = me.Elo, delta = 0, tierFrom = now.tier, tierTo = now.tier,
                divFrom = now.division, divTo = now.division, gamesFrom = me.Games,
            };
        }

        // ------------------------------------------------------------------ rated casual games

        object PvpJoin(Account me, Body b)
        {
            string key = b.id.Trim();
            if (!GameKey.IsMatch(key)) throw new ApiError(400, "That isn't a game key.");
            foreach (string old in pvpWaits.Where(p => Now - p.Value.at > TimeSpan.FromMinutes(10)).Select(p => p.Key).ToList())
                pvpWaits.Remove(old);
            if (pvpMatches.TryGetValue(key, out Match m))
            {
                if (!m.Has(me.Id)) throw new ApiError(409, "That game already has its two rated players.");
                return Matched(me, m);
            }
            if (pvpWaits.TryGetValue(key, out var wait) && wait.first != me.Id && accounts.TryGetValue(wait.first, out Account them))
            {
                if (PairCount(me.Id, them.Id) >= Cfg.pairDailyRated)
                    throw new ApiError(403, "You've played your " + Cfg.pairDailyRated + " rated games against " + them.Name + " today.");
                m = new Match { Id = NewId(8), Kind = "room", Host = them.Id, Guest = me.Id, Key = key, State = "playing", Started = Now };
                matches[m.Id] = m;
                pvpMatches[key] = m;
                pvpWaits.Remove(key);
                Console.WriteLine("[api] rated game " + m.Id + " (" + key + "): " + them.Name + " vs " + me.Name);
                return Matched(me, m);
            }
            if (!pvpWaits.ContainsKey(key) || !accounts.ContainsKey(pvpWaits[key].first)) pvpWaits[key] = (me.Id, Now);
            return new { state = "waiting", match = "", role = "", code = "", waited = 0, range = 0, queued = 0, opponent = NoEntry(), me = Entry(me, Position(me)) };
        }

        // ------------------------------------------------------------------ boards, profiles, pictures

        object Leaderboard(Account me, Body b)
        {
            string board = b.board.Trim();
            if (board != "" && board != "people" && board != "ai") throw new ApiError(400, "No such board: " + board + ".");
            List<Account> list = Board(board);
            int offset = Math.Max(0, b.offset), limit = b.limit <= 0 ? 50 : Math.Min(b.limit, 100);
            var entries = list.Skip(offset).Take(limit).Select((a, i) => Entry(a, offset + i + 1, board)).ToList();
            return new { total = list.Count, entries, you = Entry(me, list.IndexOf(me) + 1, board) };
        }

        object Profile(Account me, Body b)
        {
            Account who = b.id.Trim() == "" ? me : Player(b.id.Trim());
            return new
            {
                player = Entry(who, Position(who)), peak = who.Peak, packs = who.Packs.ToArray(),
                history = who.History.Take(20).ToArray(), relation = RelationOf(me, who),
            };
        }

        object Equip(Account me, Body b)
        {
            string pfp = b.payload.Trim();
            var picture = Regex.Match(pfp, "^char:([A-Za-z0-9_-]{1,48}):[a-z]{1,24}$");
            if (picture.Success)
            {
                if (!me.Packs.Contains(picture.Groups[1].Value)) throw new ApiError(403, "Unlock that pack first.");
            }
            else if (pfp != "" && !Regex.IsMatch(pfp, "^basic:[a-z]{1,24}$")) throw new ApiError(400, "That isn't a profile picture.");
            me.Pfp = pfp;
            return Entry(me, Position(me));
        }

        object Unlock(Account me, Body b)
        {
            string pack = b.payload.Trim();
            if (!PackId.IsMatch(pack)) throw new ApiError(400, "That isn't a picture pack.");
            if (!me.Packs.Contains(pack) && me.Packs.Count < 500) me.Packs.Add(pack);
            return Profile(me, new Body());
        }

        object AiResult(Account me, Body b)
        {
            if (!Hex32.IsMatch(b.id)) throw new ApiError(400, "That isn't a match id.");
            bool won = WonOrLost(b.payload);
            if (me.Reported.Add("ai:" + b.id)) { me.AiGames++; if (won) me.AiWins++; }
            return new { };
        }

        object PeopleResult(Account me, Body b)
        {
            if (!GameKey.IsMatch(b.id)) throw new ApiError(400, "That isn't a game key.");
            bool won = WonOrLost(b.payload);
            // A game that was rated is on the boards already.
            bool rated = pvpMatches.TryGetValue(b.id, out Match m) && m.Has(me.Id) && m.State == "done";
            if (!rated && me.Reported.Add("people:" + b.id)) { me.PeopleGames++; if (won) me.PeopleWins++; }
            return new { };
        }

        static bool WonOrLost(string payload) => payload switch
        {
            "won" => true,
            "lost" => false,
            _ => throw new ApiError(400, "The result is \"won\" or \"lost\"."),
        };
    }
}
