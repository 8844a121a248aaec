using ElteRel.Game.Abilities;
using ElteRel.Game.Rules;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// Feeds one match's events into the daily-task counters: matches played,
    /// wins (against the bot, on Normal or Hard, online), balls pocketed and
    /// ability uses by the local player. Only matches against the bot and
    /// online matches count, never automated runs.
    /// </summary>
    public class DailyTaskTracker : MonoBehaviour
    {
        public PoolGameManager game;
        public MatchAbilities abilities;

        int shooter = -1;     // the current shot's shooter (the manager's shot fields die at rack end)
        int endedRack = -1;   // dedupe: GameEnded fires continuously once the rack is over
        bool subscribed;

        public static DailyTaskTracker Create(PoolGameManager game)
        {
            // AddComponent runs OnEnable before game is assigned. That Subscribe returns early, so
            // subscribing happens here, and the flag prevents a double subscription.
            var t = game.gameObject.AddComponent<DailyTaskTracker>();
            t.game = game;
            t.abilities = game.GetComponent<MatchAbilities>();
            if (t.isActiveAndEnabled) t.Subscribe();
            return t;
        }

        void OnEnable() => Subscribe();

        void Subscribe()
        {
            if (subscribed || !game) return;
            subscribed = true;
            game.ShotStarted += OnShot;
            game.BallPocketed += OnPocket;
            game.GameEnded += OnGameEnded;
            if (abilities) abilities.Notified += OnAbility;
        }

        void OnDisable()
        {
            if (!subscribed) return;
            subscribed = false;
            if (game)
            {
                game.ShotStarted -= OnShot;
                game.BallPocketed -= OnPocket;
                game.GameEnded -= OnGameEnded;
            }
            if (abilities) abilities.Notified -= OnAbility;
        }

        // The match shapes the daily list works on. Automated runs never feed
        // user progress.
        bool Counts
        {
            get
            {
                if (!game) return false;
                if (game.Mode == GameMode.VersusBot) return !GameSession.AutomatedRun;
                if (game.Mode == GameMode.Online) return !GameSession.AutomatedRun;
                return false;
            }
        }

        /// <summary>
        /// Against the bot the local player is always seat 0.
        /// </summary>
        int Me => game.Mode == GameMode.Online ? game.LocalPlayer : 0;

        void OnShot(ShotInfo info) => shooter = info.Player;

        void OnPocket(BallPocketedInfo p)
        {
            // Only the local shooter's pots count, and ball 0 never counts.
            if (!Counts || shooter != Me || p.Ball == 0) return;
            // When both the player's group and the ball's group are known, a ball
            // of another group does not count.
            if (game.Rules is IRulesHud hud)
            {
                var own = hud.GroupOf(Me);
                var potted = EightBallRules.GroupOfBall(p.Ball);
                // While groups are still open (None), every pot counts. Once both groups are
                // known, only the player's own group counts.
                if (own != BallGroup.None && potted != BallGroup.None && potted != own) return;
            }
            DailyTasks.Report(DailyTaskKind.PocketBalls, 1);
        }

        void OnAbility(AbilityEvent e)
        {
            if (!Counts || e.Player != Me) return;
            // Every start counts, as does a fired event that carries its ability.
            if (e.Kind == AbilityEventKind.Started
                || (e.Kind == AbilityEventKind.Fired && e.Ability != null))
                DailyTasks.Report(DailyTaskKind.UseAbility, 1);
        }

        void OnGameEnded(ShotOutcome outcome)
        {
            // GameEnded keeps firing after the rack ends, so each RackCount is reported once.
            if (!Counts || endedRack == game.RackCount) return;
            endedRack = game.RackCount;
            // Played matches count whatever the result; only the reports below need a win.
            DailyTasks.Report(DailyTaskKind.PlayMatches, 1);
            if (outcome.Winner != Me) return;
            if (game.Mode == GameMode.Online) DailyTasks.Report(DailyTaskKind.WinOnline, 1);
            else
            {
                DailyTasks.Report(DailyTaskKind.WinBotMatches, 1);
                if (game.Difficulty == Difficulty.Normal || game.Difficulty == Difficulty.Hard)
                    DailyTasks.Report(DailyTaskKind.WinNormalOrHard, 1);
            }
        }
    }
}
