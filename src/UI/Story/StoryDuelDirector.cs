/*
 * Adds a one-sweep Showdown QTE to story bot matches whose level has an enabled duel. Create
 * clones the duel settings into a scheduler and an overlay. Start subscribes to turn and rack
 * events. OnTurn counts turn changes and marks a turn start as pending, and Update consumes that
 * mark on the first Aiming frame by asking the scheduler, with the current Block reason, whether
 * to challenge. BeginDuel pauses the game and blocks input under a private key. EndDuel releases
 * both holds and may hand the turn to the winner through SetTurn, setting a flag so OnTurn ignores
 * that change. OnRack resets the scheduler and reseeds the random source for each rack.
 */
using System;
using UnityEngine;
using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Game.Rules;
using ElteRel.Story;

namespace ElteRel.UI.Story
{
    /// <summary>
    /// The story matches' Showdown scheduler: at the start of a turn the
    /// scheduler may call for a one-sweep QTE against the character; the
    /// winner takes the turn. Only ever offered at the start of a plain
    /// aiming turn in a bot match (not on the break, with ball in hand or
    /// during a decision), and held while play is busy, a black hole or
    /// time freeze is active, or the cue is being dragged.
    /// </summary>
    public class StoryDuelDirector : MonoBehaviour
    {
        /// <summary>
        /// Identity-only token, so the director sets and clears its own pause and input hold with
        /// the same key.
        /// </summary>
        readonly object pauseKey = new object();

        PoolGameManager game;
        StoryMatchDirector story;
        MatchAbilities abilities;
        ElteRel.Input.CueController cue;
        System.Random rng;
        /// <summary>
        /// True only while EndDuel calls SetTurn, so the TurnChanged event raised by a handover is
        /// not counted as a passed turn.
        /// </summary>
        bool handing;
        /// <summary>
        /// Set by each counted turn change and cleared by Update on the first Aiming frame, or by
        /// OnRack.
        /// </summary>
        bool turnStartPending;
        /// <summary>
        /// Never reset, including on a rack, so the tutorial appears at most once for each
        /// director.
        /// </summary>
        bool tutorialShown;
        int turnId;

        public DuelSettings Settings { get; private set; }
        public DuelScheduler Scheduler { get; private set; }
        public DuelOverlay Overlay { get; private set; }
        public bool Running { get; private set; }
        public DuelResult? LastResult { get; private set; }
        public int TurnsHandedOver { get; private set; }

        /// <summary>Only created when the level has an enabled duel: this
        /// whole component is inert everywhere else.</summary>
        public static StoryDuelDirector Create(StoryMatchDirector story, PoolGameManager game,
            StoryLevel level)
        {
            if (!story || !game || level?.duel == null || !level.duel.enabled)
            {
                return null;
            }
            var director = story.gameObject.AddComponent<StoryDuelDirector>();
            director.story = story;
            director.game = game;
            // The director works on a clone of the level's duel settings.
            director.Settings = level.duel.Clone();
            director.Scheduler = new DuelScheduler(director.Settings);
            director.Overlay = DuelOverlay.Create(story.transform, 150);
            return director;
        }

        void Start()
        {
            // Either lookup may find nothing, and Block checks both for null before using them.
            abilities = game.GetComponent<MatchAbilities>();
            cue = FindAnyObjectByType<ElteRel.Input.CueController>();
            game.TurnChanged += OnTurn;
            game.RackReset += OnRack;
            // Called directly so that the first rack also gets a reset scheduler and a seeded
            // random source.
            OnRack();
        }

        void OnDestroy()
        {
            if (game)
            {
                game.TurnChanged -= OnTurn;
                game.RackReset -= OnRack;
                // Releases the holds in case the component is destroyed in the middle of a duel.
                game.SetPaused(pauseKey, false);
                game.SetInputBlocked(pauseKey, false);
            }
            if (Overlay)
            {
                Destroy(Overlay.gameObject);
            }
        }

        void OnRack()
        {
            // A rack reset during a duel ends it with no result, so there is no handover, status
            // or reaction.
            if (Running)
            {
                EndDuel(null);
            }
            Scheduler.Reset();
            turnStartPending = false;
            // The seed depends only on the options seed and rack count; a seed of 5 on rack 2
            // gives 155 + 15838 + 17 = 16010, so the same match and rack replay the same duel
            // rolls.
            rng = new System.Random(game.Options.Seed * 31 + game.RackCount * 7919 + 17);
        }

        void OnTurn(int previous, int current)
        {
            if (handing)
            {
                return;
            }
            Scheduler.OnTurnPassed();
            turnStartPending = true;
            turnId++;
        }

        public DuelBlock Block()
        {
            // The checks run in order and the first failure decides the reason, so anything that
            // is not an aiming bot match reports NotAtRest.
            if (!game || !game.IsInitialized || game.Mode != GameMode.VersusBot
                || game.State != GameState.Aiming)
            {
                return DuelBlock.NotAtRest;
            }
            // No shots yet means the table is still waiting for the break.
            if (game.ShotCount == 0)
            {
                return DuelBlock.Break;
            }
            if (game.BallInHand != BallInHandZone.None)
            {
                return DuelBlock.BallInHand;
            }
            if (game.PendingDecision != null)
            {
                return DuelBlock.Decision;
            }
            if (game.Paused || game.Frozen || game.InputBlocked
                || game.AwaitingAuthority || game.BoardSettling)
            {
                return DuelBlock.Busy;
            }
            // Active abilities hold the duel.
            if (abilities)
            {
                if (abilities.BlackHolePhase != BlackHolePhase.None
                    || game.TimeFreezeOwner >= 0)
                {
                    return DuelBlock.Busy;
                }
            }
            if (cue)
            {
                if (cue.IsDragging || cue.IsPlacingCueBall || cue.IsPowerDragging)
                {
                    return DuelBlock.Busy;
                }
            }
            return DuelBlock.None;
        }

        /// <summary>True when the player has no more balls left than the
        /// bot, or when the groups are not yet assigned.</summary>
        bool PlayerLevelOrAhead()
        {
            var rules = game.Rules;
            int Left(int p)
            {
                // Counts the listed balls other than the 8. Rules without IRulesHud, or a null
                // list, count as 0.
                var list = (rules as ElteRel.Game.Rules.IRulesHud)?.BallsLeftFor(game, p);
                var left = 0;
                if (list != null)
                {
                    foreach (var ball in list)
                    {
                        if (ball != 8)
                        {
                            left++;
                        }
                    }
                }
                return left;
            }
            var hud = rules as ElteRel.Game.Rules.IRulesHud;
            // Returns true when the rules expose no HUD or player 0 has no group yet.
            if (hud == null || hud.GroupOf(0) == BallGroup.None)
            {
                return true;
            }
            // For example, 3 balls left against the bot's 5 returns true.
            return Left(0) <= Left(1);
        }

        void Update()
        {
            if (!game || Running)
            {
                return;
            }
            // HUD badge: whether a Showdown is ready or how many turns until one.
            story.SetDuelBadge(Scheduler.Available
                ? "★ SHOWDOWN READY"
                : $"Showdown in {Scheduler.TurnsUntil} turn{(Scheduler.TurnsUntil == 1 ? "" : "s")}",
                Scheduler.Available);
            // The pending mark waits until the game reaches Aiming, so the check runs once per
            // turn on its first aiming frame.
            if (!turnStartPending || game.State != GameState.Aiming)
            {
                return;
            }
            // Cleared before Block is read, so a turn that is blocked is not retried later; the
            // scheduler receives the block reason.
            turnStartPending = false;
            var block = Block();
            if (Scheduler.ShouldChallenge(turnId, block,
                    game.CurrentPlayer == 0,
                    PlayerLevelOrAhead(), rng))
            {
                BeginDuel();
            }
        }

        /// <summary>Developer hook: start a Showdown now if play is at a
        /// rest point; returns whether one started.</summary>
        public bool ForceDuel()
        {
            // Bypasses the scheduler and checks only that no duel is running and that Block
            // reports None.
            if (Running || Block() != DuelBlock.None)
            {
                return false;
            }
            BeginDuel();
            return true;
        }

        void BeginDuel()
        {
            Running = true;
            // Play is paused and input blocked before the overlay starts, and EndDuel lifts both
            // with the same key.
            game.SetPaused(pauseKey, true);
            game.SetInputBlocked(pauseKey, true);
            story.React(DialogueCue.DuelChallenge, priority: true);
            var center = DuelJudge.ZoneCenter(rng);
            var stop = DuelJudge.CharacterStop(Settings, center, rng);
            // The tutorial is marked shown even when the settings disable it.
            var showTutorial = Settings.tutorial && !tutorialShown;
            tutorialShown = true;
            // The DuelResult overload of EndDuel below lets it serve as the completion callback.
            Overlay.Run(Settings, story.Character.displayName, center, stop,
                0, 1, game.CurrentPlayer,
                showTutorial, EndDuel);
        }

        void EndDuel(DuelResult? result)
        {
            // Guards against ending twice, for example after a rack abort followed by a late
            // overlay callback.
            if (!Running)
            {
                return;
            }
            Running = false;
            if (Overlay && Overlay.IsRunning)
            {
                Overlay.Abort();
            }
            // The scheduler is told the duel was held even when it ended without a result.
            Scheduler.OnHeld();
            game.SetPaused(pauseKey, false);
            game.SetInputBlocked(pauseKey, false);
            // A null result releases the holds but changes no turn, status or dialogue.
            if (!result.HasValue)
            {
                return;
            }
            var res = result.Value;
            LastResult = res;
            // Hands over the turn only if the winner is not the current player and play is still
            // aiming without ball in hand.
            if (res.Winner != game.CurrentPlayer && game.State == GameState.Aiming
                && game.BallInHand == BallInHandZone.None)
            {
                handing = true;
                // The finally clears handing even if SetTurn throws, so later turns are still
                // counted.
                try
                {
                    game.SetTurn(res.Winner, false);
                }
                finally
                {
                    handing = false;
                }
                TurnsHandedOver++;
            }
            game.SetStatus(res.Tie
                ? "Showdown: dead even. The turn stays put."
                : res.Winner == 0
                    ? "You won the Showdown: your turn."
                    : story.Character.displayName + " won the Showdown and takes the turn.");
            // A tie sets only the status line and triggers no dialogue reaction.
            if (!res.Tie)
            {
                story.React(res.Winner == 0
                    ? DialogueCue.DuelPlayerWins
                    : DialogueCue.DuelCharacterWins, priority: true);
            }
        }

        /// <summary>
        /// Wraps a plain result as a nullable one so that it takes the main EndDuel path.
        /// </summary>
        void EndDuel(DuelResult result)
        {
            DuelResult? value = result;
            EndDuel(value);
        }
    }
}
