using System;
using System.Threading.Tasks;
using ElteRel.Game;
using ElteRel.UI;
using UnityEngine;

namespace ElteRel.Net
{
    /// <summary>
    /// Connects one online game to the ranked service. The game is registered under
    /// its key until the service answers "matched"; the winner (or a forfeit) is then
    /// reported and polled until a result comes back, which is shown to the player.
    ///
    /// Registering gives up after <see cref="RegisterSeconds"/>.
    ///
    /// Everything here is best-effort. Every refusal leaves the game itself unrated,
    /// which is what it always was, because a missing account or a flaky connection
    /// should never be able to take the game down with it.
    /// </summary>
    public sealed class RatedMatchSession : MonoBehaviour
    {
        /// <summary>
        /// Registering polls until "matched". Playing watches the session. Reporting polls until a
        /// result arrives. Done and Unrated are terminal until the next Begin.
        /// </summary>
        public enum Step { Idle, Registering, Playing, Reporting, Done, Unrated }

        public const float RegisterSeconds = 60f;

        PoolGameManager game;
        NetSession session;
        bool busy, gameOver, localWon, opponentLeft;
        float registeredAt, nextPoll;

        public static RatedMatchSession Instance { get; private set; }

        public string Key { get; private set; } = "";
        public string MatchId { get; private set; } = "";
        public Step Current { get; private set; }
        public RankedClient.Entry Opponent { get; private set; }
        public RankedClient.Result LastResult { get; private set; }
        public event Action<RankedClient.Result> ResultReady;

        /// <summary>
        /// Every condition must hold: online mode, ranked client available, not an automated run,
        /// no other ranked session active, and a connected session with a non-empty match id.
        /// </summary>
        public static bool Eligible(PoolGameManager g)
        {
            if (!g || g.Mode != GameMode.Online || !RankedClient.Available) return false;
            if (GameSession.AutomatedRun) return false;           // bots and demos don't rate
            if (RankedSession.Instance && RankedSession.Instance.Active) return false;  // a different rating
            var net = NetSession.Instance;
            return net && net.IsConnected && !string.IsNullOrEmpty(net.MatchId);
        }

        /// <summary>Identifies one game of a match.</summary>
        public static string KeyFor(NetSession net) => net ? $"{net.MatchId}:{net.GameNumber}" : "";

        /// <summary>
        /// True only for the current game's key, and only once "matched" has supplied a match id;
        /// before that the game counts as unrated.
        /// </summary>
        public static bool Rates(string key) =>
            Instance && Instance.Key == key && !string.IsNullOrEmpty(Instance.MatchId);

        /// <summary>
        /// The single instance is created on first use and survives scene loads, so one object
        /// follows consecutive games of a match.
        /// </summary>
        public static void GameStarted(PoolGameManager g)
        {
            if (!Eligible(g)) return;
            if (!Instance)
            {
                var host = new GameObject(nameof(RatedMatchSession));
                DontDestroyOnLoad(host);
                Instance = host.AddComponent<RatedMatchSession>();
            }
            Instance.Begin(g, NetSession.Instance);
        }

        void Begin(PoolGameManager g, NetSession net)
        {
            string key = KeyFor(net);
            if (key == Key && Current is not (Step.Idle or Step.Done or Step.Unrated)) return;   // a manager firing twice

            // Handlers are rewired only when the manager or session object changes, so repeated
            // Begin calls never subscribe twice.
            Hook(g, net);
            Key = key;
            MatchId = "";
            Opponent = null;
            LastResult = null;
            gameOver = localWon = opponentLeft = false;
            // Unscaled time, so a paused or slowed game doesn't stretch the registration window.
            registeredAt = Time.unscaledTime;
            // Zero makes the first Update send the join request straight away.
            nextPoll = 0f;
            Current = Step.Registering;
        }

        void Hook(PoolGameManager g, NetSession net)
        {
            if (game != g)
            {
                if (game) game.GameEnded -= OnGameEnded;
                game = g;
                if (game) game.GameEnded += OnGameEnded;
            }
            if (session != net)
            {
                if (session) session.OpponentLeft -= OnOpponentLeft;
                session = net;
                if (session) session.OpponentLeft += OnOpponentLeft;
            }
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (game) game.GameEnded -= OnGameEnded;
            if (session) session.OpponentLeft -= OnOpponentLeft;
        }

        void OnOpponentLeft(string _)
        {
            // A departure only counts during play and before the end, so leaving after a finished
            // game doesn't change the reported winner.
            if (Current != Step.Playing || gameOver) return;
            opponentLeft = true;
        }

        void OnGameEnded(ShotOutcome outcome)
        {
            if (!game || game.Mode != GameMode.Online || gameOver) return;
            gameOver = true;
            localWon = outcome.Winner == game.LocalPlayer;

            if (Current == Step.Registering)
            {
                // The game ended while /join was still pending. A late "matched"
                // reply still moves on to reporting (see Apply).
                Current = Step.Unrated;
                return;
            }
            if (Current == Step.Playing)
            {
                Current = Step.Reporting;
                // Report on the next Update instead of waiting out the current poll interval.
                nextPoll = 0f;
            }
        }

        /// <summary>
        /// The local player wins by winning or by the opponent leaving; otherwise it's the
        /// opponent's id, or "" when no opponent was received.
        /// </summary>
        string WinnerId => localWon || opponentLeft ? AccountClient.PlayerId : Opponent?.id ?? "";

        void Update()
        {
            // busy keeps at most one request in flight; a slow reply delays the next poll rather
            // than stacking calls.
            if (busy || Time.unscaledTime < nextPoll) return;

            switch (Current)
            {
                case Step.Registering:
                    // Measured from Begin: with registeredAt at 10, registration gives up once
                    // unscaled time passes 70.
                    if (Time.unscaledTime - registeredAt > RegisterSeconds) { Current = Step.Unrated; break; }
                    nextPoll = Time.unscaledTime + 2f;
                    Call(() => RankedClient.JoinGameAsync(Key), Apply);
                    break;

                case Step.Playing:
                    // The session ended before the game did: forfeit, unless the
                    // opponent left, in which case the win is reported.
                    if ((!session || session.Phase == NetPhase.Ended || session.Phase == NetPhase.Failed ||
                         session.Phase == NetPhase.Idle) && !gameOver)
                    {
                        gameOver = true;
                        // No forfeit is sent when the opponent left; the Reporting step then names
                        // the local player as winner.
                        if (opponentLeft) Current = Step.Reporting;
                        else
                        {
                            string match = MatchId;
                            Current = Step.Reporting;
                            Call(() => RankedClient.ForfeitAsync(match), Finish);
                        }
                    }
                    nextPoll = Time.unscaledTime + 1f;
                    break;

                case Step.Reporting:
                    nextPoll = Time.unscaledTime + 3f;
                    // MatchId and WinnerId are read afresh on each 3-second poll, until Finish
                    // receives a reply that isn't "waiting".
                    Call(() => RankedClient.ResultAsync(MatchId, WinnerId), Finish);
                    break;
            }
        }

        void Apply(RankedClient.PollReply r)
        {
            // Replies are accepted while registering, or after the game ended during registration.
            // Any other Unrated (timeout, refusal) ignores late replies.
            if (r == null || (Current != Step.Registering && !(gameOver && Current == Step.Unrated))) return;
            if (r.state != "matched" || string.IsNullOrEmpty(r.match)) return;
            MatchId = r.match;
            Opponent = r.opponent;
            // A match that arrives after the game ended goes straight to reporting.
            Current = gameOver ? Step.Reporting : Step.Playing;
        }

        void Finish(RankedClient.Result r)
        {
            // Runs once per game: "waiting" keeps polling, and any reply after Done is dropped.
            if (r == null || r.state == "waiting" || Current == Step.Done) return;
            LastResult = r;
            Current = Step.Done;
            ResultReady?.Invoke(r);
            RankedResultPanel.Show(r, Opponent);

            // Refresh the cached profile so the new rating shows elsewhere.
            RankedClient.SafeAsync(async () => { await RankedClient.ProfileAsync(""); });
        }

        /// <summary>
        /// Errors are logged, never thrown into Update. busy is cleared in finally, so a failed
        /// call can't stop polling. A reply that arrives once the next game has begun is dropped,
        /// so it never lands on that game.
        /// </summary>
        async Task Call<T>(Func<Task<T>> request, Action<T> apply)
        {
            busy = true;
            string key = Key;
            try
            {
                T reply = await request();
                if (key == Key) apply(reply);
            }
            catch (AccountException e)
            {
                Debug.LogWarning($"[ElteRel][Rated] {e.Message}");
                // Not in the ladder at all or the server wants no more from us.
                // Stop asking rather than fail every 2 seconds.
                if (Current == Step.Registering &&
                    e.Status is 403 or 409 or 400) Current = Step.Unrated;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ElteRel][Rated] {e.Message}");
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Clears a stale instance when play mode starts without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Instance = null;
    }
}
