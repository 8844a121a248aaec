using System;
using ElteRel.Game.Abilities;
using ElteRel.Net;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// Scores each two-player game as it ends: one match per rack, keyed by difficulty and a fresh
    /// id, recorded once (a game ends once, but the tracker stays defensive). Solo practice has no
    /// winner and is ignored. Resetting the rack clears the current match's id, so an aborted match
    /// is simply never counted.
    /// </summary>
    public class MatchScoreTracker : MonoBehaviour
    {
        public PoolGameManager game;
        public string MatchId { get; private set; }
        public SessionScore.Result? LastResult { get; private set; }

        public event Action<SessionScore.Result> MatchCompleted;

        private void Awake()
        {
            if (!game) game = GetComponent<PoolGameManager>();
            if (!game) game = FindAnyObjectByType<PoolGameManager>();
        }

        private void OnEnable()
        {
            if (!game) return;
            game.RackReset += NewMatch;
            game.ModeChanged += OnMode;
            game.GameEnded += OnGameEnded;
        }

        private void OnDisable()
        {
            if (!game) return;
            game.RackReset -= NewMatch;
            game.ModeChanged -= OnMode;
            game.GameEnded -= OnGameEnded;
        }

        private void Start() => NewMatch();

        private void OnMode(GameMode mode) => NewMatch();

        private bool TwoPlayer => game && PoolGameManager.IsMatch(game.Mode);

        private void NewMatch()
        {
            // The id is 32 hex digits with no hyphens. It is null outside two-player modes, which
            // makes OnGameEnded ignore the game.
            MatchId = TwoPlayer ? Guid.NewGuid().ToString("N") : null;
            LastResult = null;

            // An online match registers its new game with the rated session.
            if (game && game.Mode == GameMode.Online)
                RatedMatchSession.GameStarted(game);
        }

        private void OnGameEnded(ShotOutcome outcome)
        {
            if (!TwoPlayer || MatchId == null) return;
            // Record refuses an id it already holds, and then nothing else below runs.
            if (!SessionScore.Record(MatchId, game.Difficulty, game.Mode, outcome.Winner)) return;

            // One named match that recorded a winner — same match-id gate as the score line above,
            // so the scoreboard and the win boards can never disagree.
            // Only a plain CPU match (no special opponent) goes on the leaderboard.
            WinBoards.GameEnded(game, MatchId, outcome);
            if (game.Mode == GameMode.VersusBot && BotOpponent.Current == null)
                Leaderboard.Record(MatchId, game.Difficulty, outcome.Winner == 0);

            // LastResult is set before the event, so handlers can read it.
            LastResult = new SessionScore.Result(MatchId, outcome.Winner,
                                                 SessionScore.For(game.Difficulty, game.Mode));
            MatchCompleted?.Invoke(LastResult.Value);
        }
    }
}
