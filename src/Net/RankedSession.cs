/*
 * Runs one ranked match on the client as a persistent singleton state machine. Search queues with
 * the server, Update polls on unscaled time, and Apply reacts to each poll: the host opens a
 * NetSession room and reports its code, while the guest joins with the code a later poll brings.
 * Once the session reaches InMatch the server is told the game started, and either the pool game's
 * end or the session ending moves to Reporting, where the result is polled until Finish gets a
 * verdict and shows it. Server calls run through Call, whose busy flag stops Update from
 * overlapping requests and turns AccountException into Failed.
 */
using System;
using ElteRel.Game;
using ElteRel.Progression;
using ElteRel.UI;
using UnityEngine;

namespace ElteRel.Net
{
    public sealed class RankedSession : MonoBehaviour
    {
        /// <summary>
        /// Active covers Searching through Reporting; from Idle, Done or Failed a new Search may
        /// start.
        /// </summary>
        public enum Step { Idle, Searching, Matched, Playing, Reporting, Done, Failed }

        public static RankedSession Instance { get; private set; }

        public Step Current { get; private set; } = Step.Idle;
        public string Status { get; private set; } = "";

        public string MatchId { get; private set; } = "";
        public RankedClient.Entry Opponent { get; private set; }
        public RankedClient.Result LastResult { get; private set; }

        /// <summary>How long the current search has been going, and how wide it has opened.</summary>
        public int Waited { get; private set; }
        public int Range { get; private set; }

        public bool Active => Current == Step.Searching || Current == Step.Matched
                              || Current == Step.Playing  || Current == Step.Reporting;

        public event Action Changed;
        public event Action<RankedClient.Result> ResultReady;

        public static RankedSession GetOrCreate()
        {
            // Unity's bool test also fails for a destroyed instance, so a destroyed singleton is
            // replaced; DontDestroyOnLoad keeps the new one across scene loads.
            if (Instance)
                return Instance;
            var go = new GameObject("RankedSession");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<RankedSession>();
            return Instance;
        }

        void OnDestroy()
        {
            // Clears Instance only if it is this one, then drops the session and game
            // subscriptions.
            if (Instance == this)
                Instance = null;
            if (session)
                session.OpponentLeft -= OnOpponentLeft;
            Unhook();
        }

        void Set(Step step, string status)
        {
            // Every state change goes through here, so Changed listeners always see the step and
            // status together.
            Current = step;
            Status  = status;
            Changed?.Invoke();
        }

        // ---------------------------------------------------------------- search

        NetSession session;
        string role = "";

        public async void Search()
        {
            // Refuses while a server call is in flight or a match is under way.
            if (Active || busy)
                return;
            if (!RankedClient.Available)
            {
                Set(Step.Failed, DevModeReason());
                return;
            }

            session = NetSession.GetOrCreate();
            // Removing before adding keeps repeated searches on the same NetSession from stacking
            // handlers.
            session.OpponentLeft -= OnOpponentLeft;
            session.OpponentLeft += OnOpponentLeft;
            if (session.Busy || session.IsConnected)
            {
                Set(Step.Failed, "Leave the current online game first.");
                return;
            }

            // Clears everything from the previous match before queueing again.
            MatchId     = "";
            Opponent    = null;
            LastResult  = null;
            role = "";
            joined = started = opponentLeft = gameOverSeen = false;

            Set(Step.Searching, "Searching for a ranked opponent…");
            await Call(async () =>
            {
                // The config is fetched first so RankedConfig.Current is up to date before the
                // first queue reply is applied.
                await RankedClient.ConfigAsync();
                Apply(await RankedClient.QueueAsync());
            });
        }

        static string DevModeReason()
        {
            // Reports why Available was false, checking developer mode, then login, then server.
            if (DevMode.IsActive)
                return "Ranked play is off in developer mode (use the developer simulator in Profile).";
            return AccountClient.LoggedIn
                ? "No ElteRel server is set for this game."
                : "Log in to play ranked: your rating is kept on your account.";
        }

        public async void Cancel()
        {
            // Once a game is running, cancelling becomes a forfeit through Leave.
            if (Current == Step.Playing || Current == Step.Reporting)
            {
                Leave();
                return;
            }
            // Going Idle first makes Active false, so Apply drops any poll reply still in flight.
            Set(Step.Idle, "");
            await Call(RankedClient.CancelAsync);
            if (session)
                session.Leave("cancelled");
        }

        /// <summary>Walking away forfeits (and rates) the match.</summary>
        public async void Leave()
        {
            // There is nothing to forfeit without a match id, for example while still searching.
            if (string.IsNullOrEmpty(MatchId))
                return;
            // Copies the id so the forfeit uses the match current at this call.
            var match = MatchId;
            Set(Step.Reporting, "Leaving the ranked match…");
            await Call(async () =>
            {
                var r = await RankedClient.ForfeitAsync(match);
                Finish(r);
            });
            if (session)
                session.Leave("left");
        }

        // ----------------------------------------------------------------- loop

        float nextPoll;
        void Update()
        {
            // Between polls, while busy or when inactive, only the game watcher runs; WatchSession
            // runs only on poll ticks.
            if (!Active || busy || Time.unscaledTime < nextPoll)
            {
                WatchGame();
                return;
            }
            // Reporting polls every 3 s, searching and matching every 1.5 s.
            nextPoll = Time.unscaledTime + (Current == Step.Reporting ? 3f : 1.5f);

            // A guest keeps polling after a match until it has joined, because the host's room
            // code arrives in a later poll; a host stops polling once matched.
            if (Current == Step.Searching || (Current == Step.Matched && role == "guest" && !joined))
                Call(async () => Apply(await RankedClient.PollAsync()));
            else if (Current == Step.Reporting)
                Call(async () => Finish(await RankedClient.ResultAsync(MatchId, WinnerId)));
            WatchSession();
            WatchGame();
        }

        void Apply(RankedClient.PollReply r)
        {
            // Replies that arrive after a cancel or failure are dropped.
            if (r == null || !Active)
                return;
            switch (r.state)
            {
                case "waiting":
                    Waited = r.waited;
                    Range  = r.range;
                    Set(Step.Searching, $"Searching for a ranked opponent near {r.me.elo} Elo (±{r.range})… {r.waited}s · {r.queued} searching");
                    return;
                case "matched":
                {
                    // The same match repeats in later polls; only the first one announces it and
                    // makes the host open a room.
                    var first = MatchId != r.match;
                    MatchId   = r.match;
                    role       = r.role;
                    Opponent   = r.opponent;
                    if (first)
                        Set(Step.Matched, $"Matched with {r.opponent.name} ({r.opponent.Rank.Label}, {r.opponent.elo} Elo). Connecting…");
                    if (role == "host" && first)
                        Call(HostRoom);
                    else if (role == "guest" && !joined && !string.IsNullOrEmpty(r.code))
                        Call(() => JoinRoom(r.code));
                    return;
                }
                case "idle":
                    // An idle reply fails only a search; once matched it is ignored.
                    if (Current == Step.Searching)
                        Set(Step.Failed, "The search stopped. Try again.");
                    return;
            }
        }

        async System.Threading.Tasks.Task HostRoom()
        {
            // A failed host or an empty join code cancels on the server so the opponent is not
            // left waiting.
            if (!await session.HostAsync() || string.IsNullOrEmpty(session.JoinCode))
            {
                Set(Step.Failed, "Couldn't open the ranked room: " + session.Error);
                await RankedClient.CancelAsync();
                return;
            }
            await RankedClient.RoomAsync(MatchId, session.JoinCode);
            joined = true;
        }

        async System.Threading.Tasks.Task JoinRoom(string code)
        {
            // Set before the await, so polls during a slow join do not start a second join.
            joined = true;
            if (!await session.JoinAsync(code))
            {
                Set(Step.Failed, "Couldn't join the ranked room: " + session.Error);
                await RankedClient.CancelAsync();
            }
        }

        // ------------------------------------------------------------- the match

        bool joined, started, opponentLeft, gameOverSeen;
        PoolGameManager game;
        bool localWon;

        void WatchSession()
        {
            if (!session)
                return;
            // Moves from Matched to Playing the first time the session is InMatch; started keeps
            // StartAsync from being sent again.
            if (Current == Step.Matched && session.Phase == NetPhase.InMatch && !started)
            {
                started = true;
                Call(() => RankedClient.StartAsync(MatchId));
                Set(Step.Playing, "Ranked match vs " + Opponent?.name);
            }
            // Ended, Failed and Idle all count as the online game being over.
            var over = session.Phase == NetPhase.Ended || session.Phase == NetPhase.Failed
                       || session.Phase == NetPhase.Idle;
            // gameOverSeen is shared with OnGameEnded, so only the first of a game end or a
            // session end acts.
            if (Current == Step.Playing && over && !gameOverSeen)
            {
                gameOverSeen = true;
                // An opponent who left before the end is reported, and WinnerId then names the
                // local player.
                if (opponentLeft)
                    Set(Step.Reporting, "Your opponent left. Waiting for the server's verdict…");
                else
                    Leave();             // walking out before the frame result forfeits
            }
        }

        /// <summary>Subscribes to the game the moment it exists.</summary>
        void WatchGame()
        {
            if (Current != Step.Playing)
                return;
            // The scene is searched only while no live game is held; a destroyed game compares
            // false and is searched for again.
            var found = game ? game : FindAnyObjectByType<PoolGameManager>();
            if (found != game)
            {
                Unhook();
                game = found;
                if (game)
                    game.GameEnded += OnGameEnded;
            }
        }

        void Unhook()
        {
            if (game)
                game.GameEnded -= OnGameEnded;
            game = null;
        }

        void OnOpponentLeft(string _)
        {
            // A departure counts only during play and before the game's own end was seen.
            if (Current == Step.Playing && !gameOverSeen)
                opponentLeft = true;
        }

        void OnGameEnded(ShotOutcome outcome)
        {
            // Offline games and repeat end events are ignored.
            if (Current != Step.Playing || gameOverSeen || !game
                || game.Mode != GameMode.Online)
                return;
            gameOverSeen = true;
            localWon     = outcome.Winner == game.LocalPlayer;
            Set(Step.Reporting, "Game over. Confirming the result with the server…");
            // Zeroing nextPoll makes the next Update report the result at once.
            nextPoll = 0f;
        }

        /// <summary>
        /// The winner as we see it. An opponent who walked out loses, whatever
        /// the scoreboard says.
        /// </summary>
        string WinnerId => opponentLeft || localWon
            ? AccountClient.PlayerId
            : Opponent?.id ?? "";

        void Finish(RankedClient.Result r)
        {
            // A "waiting" verdict keeps the session in Reporting, so polling goes on.
            if (r == null || r.state == "waiting")
                return;
            LastResult = r;
            Unhook();
            // A delta of 12 reads "Victory: +12 Elo" and -8 reads "Defeat: -8 Elo"; any state
            // other than "done" shows the server's reason.
            Set(Step.Done, r.state == "done"
                ? (r.won ? $"Victory: {r.delta:+0;-0} Elo" : $"Defeat: {r.delta:+0;-0} Elo")
                : "Match not rated: " + r.reason);
            ResultReady?.Invoke(r);
            RankedResultPanel.Show(r, Opponent);
            // Refreshes the own profile so Me picks up the new rating; SafeAsync logs any failure.
            RankedClient.SafeAsync(async () => await RankedClient.ProfileAsync(""));
        }

        // ---------------------------------------------------------------- utility

        bool busy;

        async System.Threading.Tasks.Task Call(Func<System.Threading.Tasks.Task> f)
        {
            // Only AccountException is turned into Failed, and only while still Active; busy is
            // cleared in every case.
            busy = true;
            try
            {
                await f();
            }
            catch (AccountException e)
            {
                if (Active)
                    Set(Step.Failed, e.Message);
            }
            finally
            {
                busy = false;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Clears the singleton at subsystem registration so a new play session does not see an
            // object from the last one.
            Instance = null;
        }
    }
}
