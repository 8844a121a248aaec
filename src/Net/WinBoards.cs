using UnityEngine;
using ElteRel.Progression;
using ElteRel.Game;

namespace ElteRel.Net
{
    /// <summary>
    /// Tells the server who won, so the boards (regional, global) can rank people.
    ///
    /// Nothing on the client decides anything: it only says what happened, and the server is the one
    /// that writes the boards, keeping its own account of results.
    ///
    /// Who we send:
    /// - a finished bot match (VersusBot)
    /// - an online match with a match id that isn't already rated or ranked elsewhere
    ///
    /// What we DON'T send:
    /// - online with no match id: there's nothing to tie the result to, so those are left unrecorded.
    /// - competitive (ranked) matches, which the server records itself.
    /// - any other mode.
    /// </summary>
    public static class WinBoards
    {
        /// <summary>
        /// Reports go out only with a logged-in account and a server, and never in dev mode or an
        /// automated run. Otherwise a finished match is silently not reported.
        /// </summary>
        static bool Enabled =>
            AccountClient.LoggedIn && !DevMode.IsActive && NetSession.HasServer && !GameSession.AutomatedRun;

        /// <summary>One result, reported once.</summary>
        public static void GameEnded(PoolGameManager game, string localMatchId, ShotOutcome outcome)
        {
            if (!game || !Enabled) return;
            try
            {
                if (game.Mode == GameMode.VersusBot)
                {
                    // A bot match without a local id is dropped, like an online match without a
                    // match id.
                    if (string.IsNullOrEmpty(localMatchId)) return;
                    // In a bot match, a win for seat 0 counts as won.
                    Send("/v1/ai/result", localMatchId, outcome.Winner == 0);
                }
                else if (game.Mode == GameMode.Online)
                {
                    var r = ElteRel.Net.RankedSession.Instance;
                    if (r != null && r.Active) return;  // competitive is recorded by the server
                    var net = NetSession.Instance;
                    if (!net || string.IsNullOrEmpty(net.MatchId)) return;
                    var mid = RatedMatchSession.KeyFor(net);
                    // A match already rated under this key is skipped, so one result isn't counted
                    // twice.
                    if (RatedMatchSession.Rates(mid)) return;
                    Send("/v1/people/result", mid, outcome.Winner == game.LocalPlayer);
                }
            }
            catch (System.Exception ex)
            {
                // Errors are only logged, so ending the game never fails because of reporting.
                Debug.LogWarning("[ElteRel][Boards] " + ex.Message);
            }
        }

        /// <summary>The last result sent, as one line.</summary>
        public static string LastSent { get; private set; } = "";

        /// <summary>
        /// Reports a result, formatting the won/lost payload centrally. Both routes
        /// (/v1/ai/result and /v1/people/result) expect payload exactly "won" or "lost".
        /// Never throws: endpoint refusals and transport failures are swallowed.
        /// </summary>
        static async void Send(string path, string id, bool won)
        {
            // This is set before the call, so it shows the attempt even when sending fails.
            LastSent = $"{path} {id} {(won ? "won" : "lost")}";
            try
            {
                // Send is async void, so GameEnded returns before the reply arrives, and its own
                // catch never sees these failures.
                await AccountClient.CallAsync<AccountClient.Reply>(path,
                    new AccountClient.Body { id = id, payload = won ? "won" : "lost" }, true);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[ElteRel][Boards] couldn't send {path}: {ex.Message}");
            }
        }
    }
}
