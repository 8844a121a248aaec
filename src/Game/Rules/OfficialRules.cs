/*
 * Shared base for the official rulesets. It sets up seat names by game mode, racks and chooses the
 * breaker, and runs each shot through OnShotStarted, then the subclass Snapshot, then
 * EvaluateShot, which calls the subclass Judge once per shot and latches game over. Subclasses
 * judge through StandardFoul and the outcome builders KeepShooting, TurnOver, FoulOutcome and
 * GameWon. State moves between devices through ExportNetState and ImportNetState. Forecast turns a
 * physics prediction into a ShotRecord and judges it on a memberwise clone marked dryRun.
 */
using UnityEngine;

using System;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Physics;

namespace ElteRel.Game.Rules
{
    /// <summary>Shared machinery for the official rulesets: setup, the standard foul model
    /// (scratch / no contact / kitchen violation / wrong ball / no rail), break handling
    /// and a dry-run shot forecast so the aids ("this shot wins") are always the real rules.
    ///
    /// A foul switches the turn and may give the opponent ball in hand in the zone the
    /// ruleset names. The cue ball on a break is always behind the head string.</summary>
    public abstract class OfficialRules : IPoolRules, IPoolPlayerInfo, IBreakOrder,
                                          IDecisionRules, IRulesHud, ITargetRules, IRewardInfo
    {
        /// <summary>
        /// The remaining state is per rack and is reset in OnNewRack; names and humans are fixed at
        /// construction.
        /// </summary>
        protected readonly MatchOptions options;
        readonly string[] names;
        readonly bool[] humans;
        public RulesetInfo Info { get; }
        public Foul LastFoul { get; protected set; }
        public bool IsGameOver { get; protected set; }
        public int Winner { get; protected set; } = -1;

        /// <summary>
        /// Seat that breaks the current rack; OnNewRack chooses it.
        /// </summary>
        protected int breaker;
        /// <summary>
        /// -1 means no re-rack decision is pending.
        /// </summary>
        protected int nextBreaker = -1;          // set by a re-rack decision
        /// <summary>
        /// Counts racks started, for alternating breaks.
        /// </summary>
        int gamesStarted;
        protected bool breakPending;
        protected int[] consecutiveFouls = new int[2];
        protected int[] potted = new int[2];
        protected System.Random rng;
        /// <summary>
        /// True only on forecast clones; SpotBall then leaves the real table untouched.
        /// </summary>
        protected bool dryRun;
        /// <summary>
        /// The last manager passed into an entry point; several entry points refresh it.
        /// </summary>
        protected PoolGameManager game;

        /// <summary>
        /// Versus bot gives seat 0 to the human and seat 1 to the bot. Online takes the names from
        /// the options and falls back to Host and Guest when a name is empty.
        /// </summary>
        protected OfficialRules(RulesetInfo info, MatchOptions options, GameMode mode)
        {
            Info = info;
            this.options = options;
            if (mode == GameMode.VersusBot)
                { names = new[] { "You", PoolPlayers.BotSeatName }; humans = new[] { true, false }; }
            else if (mode == GameMode.Online)
            {
                // Seat names come from the match options, so both devices agree.
                names = new[] { string.IsNullOrEmpty(options.Player1Name) ? "Host" : options.Player1Name,
                                string.IsNullOrEmpty(options.Player2Name) ? "Guest" : options.Player2Name };
                humans = new[] { true, true };
            }
            else { names = new[] { "Player 1", "Player 2" }; humans = new[] { true, true }; }
        }

        /// <summary>
        /// Hooks each ruleset supplies: ResetGame runs at the end of OnNewRack, and Judge runs from
        /// both EvaluateShot and Forecast.
        /// </summary>
        protected abstract void ResetGame();
        protected abstract ShotOutcome Judge(PoolGameManager game, ShotRecord shot);
        public abstract string Objective(PoolGameManager game, int player);
        public abstract bool IsLegalFirstContact(PoolGameManager game, int player, int ball);

        // ---- IPoolRules ----
        public string DisplayName => Info.Name;
        public int PlayerCount => 2;
        /// <summary>
        /// Seats outside the array get "Player" instead of an exception.
        /// </summary>
        public string PlayerName(int player) => player >= 0 && player < names.Length ? names[player] : "Player";
        public bool IsHuman(int player) => player >= 0 && player < humans.Length && humans[player];
        public virtual int Score(int player) => player >= 0 && player < 2 ? potted[player] : 0;
        public virtual int BallsPotted(int player) => player >= 0 && player < 2 ? potted[player] : 0;
        public int Breaker => breaker;
        public BallInHandZone BreakZone => BallInHandZone.Kitchen;
        public bool IsBreakPending => breakPending;

        /// <summary>
        /// Assumes seats 0 and 1.
        /// </summary>
        protected static int Opp(int p) => 1 - p;
        protected string Who(int p) => PlayerName(p);

        /// <summary>
        /// The breaker is chosen before gamesStarted is incremented. Example: FirstBreaker 1 with
        /// alternation gives seat 1 in game 0 and (1+1)%2 = 0 in game 1. A pending re-rack breaker
        /// overrides the rotation once.
        /// </summary>
        public virtual void OnNewRack(PoolGameManager game)
        {
            this.game = game;
            if (nextBreaker >= 0) { breaker = nextBreaker; nextBreaker = -1; }
            else breaker = ((options.FirstBreaker == 1 ? 1 : 0) + (Info.AlternateBreak ? gamesStarted : 0)) % 2;
            gamesStarted++;
            // The seed is derived from the match seed and the rack count, so a given seed and rack
            // always produce the same layout.
            rng = new System.Random(options.Seed * 7919 + game.RackCount);
            RackLayout.Apply(game, Info.Rack, rng);
            breakPending = true;
            consecutiveFouls[0] = consecutiveFouls[1] = 0;
            potted[0] = potted[1] = 0;
            LastFoul = Foul.None;
            IsGameOver = false;
            Winner = -1;
            ResetGame();
        }

        /// <summary>
        /// The break flag and the lowest ball must be set before Snapshot, since subclass snapshots
        /// can depend on them.
        /// </summary>
        public void OnShotStarted(PoolGameManager game, ShotRecord shot)
        {
            this.game = game;
            shot.IsBreak = breakPending;
            shot.LowestBallAtStart = Lowest(game);
            Snapshot(game, shot);
        }

        protected virtual void Snapshot(PoolGameManager game, ShotRecord shot) { }

        public void OnCollision(PoolGameManager game, ShotRecord shot, CollisionInfo collision) { }
        public void OnBallPocketed(PoolGameManager game, ShotRecord shot, BallPocketedInfo pocketed) { }

        /// <summary>
        /// Each ShotRecord is judged once: the outcome is cached on the shot, and a later call
        /// returns the cached result.
        /// </summary>
        public ShotOutcome EvaluateShot(PoolGameManager game, ShotRecord shot)
        {
            if (shot.Judged) return shot.Outcome;   // already judged
            this.game = game;
            LastFoul = Foul.None;
            // Once the game is over, further shots report the same winner and skip Judge.
            if (IsGameOver)
            {
                var over = ShotOutcome.Continue(null);
                over.GameOver = true;
                over.Winner = Winner;
                shot.MarkJudged(over);
                return over;
            }
            ShotOutcome o = Judge(game, shot);
            // Latches game over and the winner for later shots and for the HUD.
            if (o.GameOver) { IsGameOver = true; Winner = o.Winner; }
            shot.MarkJudged(o);     // the engine never re-judges a marked shot
            return o;
        }

        public virtual ShotOutcome ApplyDecision(PoolGameManager game, RuleDecision decision, string optionId) => ShotOutcome.Continue(null);
        public virtual string BotDecision(PoolGameManager game, RuleDecision decision) => decision.Options.Length > 0 ? decision.Options[0].Id : null;

        // ---- ball helpers ----
        protected bool Active(PoolGameManager g, int ball) => g.IsBallActive(ball);

        /// <summary>
        /// Lowest active number among the ruleset's balls, or -1 when none are active.
        /// </summary>
        public int Lowest(PoolGameManager g)
        {
            int best = -1;
            foreach (int b in Info.Balls)
                if (g.IsBallActive(b) && (best < 0 || b < best)) best = b;
            return best;
        }

        protected int ActiveCount(PoolGameManager g)
        {
            int n = 0;
            foreach (int b in Info.Balls) if (g.IsBallActive(b)) n++;
            return n;
        }

        /// <summary>
        /// Does nothing on forecast clones.
        /// </summary>
        protected void SpotBall(int ball)
        {
            if (!dryRun) game.SpotBall(ball);
        }

        // ---- standard foul model ----
        protected Foul StandardFoul(ShotRecord s, Func<int, bool> legalFirstContact)
        {
            // The first match wins, in this order: scratch, no contact, kitchen violation, wrong
            // ball, no rail. Example: a scratch that also hit the wrong ball first is reported
            // only as a scratch.
            if (s.CueBallPocketed) return Foul.Scratch;
            if (s.FirstContactBall < 0) return Foul.NoContact;
            // A cue ball in hand behind the head string must cross it before first contact.
            if (s.CueBallFrom == BallInHandZone.Kitchen && !s.CueCrossedHeadStringBeforeContact)
                return Foul.KitchenViolation;
            if (!legalFirstContact(s.FirstContactBall)) return Foul.WrongBallFirst;
            // The no-rail rule applies only when nothing was pocketed; any object ball down
            // satisfies it.
            if (s.PocketedObjectBalls.Count == 0 && s.CushionHitsAfterFirstContact == 0) return Foul.NoRail;
            return Foul.None;
        }

        public static string Describe(Foul f, ShotRecord s = null)
        {
            switch (f)
            {
                case Foul.Scratch: return "scratch (cue ball pocketed)";
                case Foul.NoContact: return "the cue ball hit no ball";
                // Names the ball hit when the shot record is given and a ball was contacted.
                case Foul.WrongBallFirst: return s != null && s.FirstContactBall > 0 ? $"wrong ball first (hit the {s.FirstContactBall})" : "wrong ball first";
                case Foul.NoRail: return "no ball reached a cushion after contact";
                case Foul.KitchenViolation: return "the cue ball must leave the head-string area before hitting a ball";
                case Foul.IllegalBreak: return "illegal break";
                case Foul.OpponentBall: return "pocketed the opponent's ball";
                default: return "";
            }
        }

        /// <summary>The short name of a foul, same vocabulary as
        /// <see cref="Describe"/>.</summary>
        public static string ShortName(Foul f)
        {
            switch (f)
            {
                case Foul.Scratch: return "Scratch";
                case Foul.NoContact: return "No Ball Hit";
                case Foul.WrongBallFirst: return "Wrong Ball First";
                case Foul.NoRail: return "No Rail After Contact";
                case Foul.KitchenViolation: return "Bad Play from the Kitchen";
                case Foul.IllegalBreak: return "Illegal Break";
                case Foul.OpponentBall: return "Opponent's Ball Pocketed";
                default: return "";
            }
        }

        /// <summary>
        /// Pre-increment, so it returns the updated count.
        /// </summary>
        protected int CountFoul(int p) => ++consecutiveFouls[p];
        protected void CountLegal(int p) => consecutiveFouls[p] = 0;
        public int ConsecutiveFouls(int player) => player >= 0 && player < 2 ? consecutiveFouls[player] : 0;

        /// <summary>
        /// Keeps the same shooter; TurnOver differs only in setting SwitchTurn.
        /// </summary>
        protected static ShotOutcome KeepShooting(string msg) => ShotOutcome.Continue(msg);
        protected static ShotOutcome TurnOver(string msg)
        {
            var o = ShotOutcome.Continue(msg);
            o.SwitchTurn = true;
            return o;
        }

        /// <summary>
        /// A foul always switches the turn and respots the cue ball if it was pocketed. Ball in
        /// hand is given unless the zone is None. Example text: "Foul by You: scratch (cue ball
        /// pocketed). Bot: ball in hand behind the head string."
        /// </summary>
        protected ShotOutcome FoulOutcome(Foul foul, ShotRecord s, BallInHandZone zone, string extra = null)
        {
            LastFoul = foul;
            var o = ShotOutcome.Continue(
                "Foul by " + Who(s.Shot.Player) + ": " + Describe(foul, s) + "."
                + (extra != null ? " " + extra : "") + BallInHandText(zone, Opp(s.Shot.Player)));
            o.SwitchTurn = true;
            o.RespotCueBall = s.CueBallPocketed;
            o.BallInHand = zone != BallInHandZone.None;
            o.BallInHandZone = zone;
            return o;
        }

        protected string BallInHandText(BallInHandZone zone, int player)
        {
            switch (zone)
            {
                case BallInHandZone.Anywhere: return " " + Who(player) + ": ball in hand anywhere.";
                case BallInHandZone.Kitchen: return " " + Who(player) + ": ball in hand behind the head string.";
                default: return "";
            }
        }

        /// <summary>
        /// Every win message gets the same trailing prompt.
        /// </summary>
        protected ShotOutcome GameWon(int winner, string msg)
        {
            var o = ShotOutcome.Continue(msg + " Continue Match plays the next game.");
            o.GameOver = true;
            o.Winner = winner;
            return o;
        }

        /// <summary>
        /// Defaults for rulesets without groups; ExportNetState then sends None for both seats.
        /// </summary>
        public virtual BallGroup GroupOf(int player) => BallGroup.None;
        public virtual IReadOnlyList<int> BallsLeftFor(PoolGameManager game, int player) => null;

        /// <summary>The lowest active ball in lowest-ball-first games; -1 in all
        /// others.</summary>
        public virtual int NextBall(PoolGameManager game) => Info.LowestBallFirst ? Lowest(game) : -1;

        public virtual string ScoreText(int player) => null;
        public virtual bool CanPushOut(PoolGameManager game) => false;
        /// <summary>
        /// Calls are never required on the break.
        /// </summary>
        public virtual bool CallRequired(PoolGameManager game, int player) => Info.CallsRequired && !breakPending;

        // ---- state: forecast clones and network sync ----
        protected virtual OfficialRules CloneForForecast()
        {
            // MemberwiseClone shares reference fields, so the counters are copied to keep a
            // forecast from changing them. names, humans, options and rng stay shared.
            var c = (OfficialRules)MemberwiseClone();
            c.consecutiveFouls = (int[])consecutiveFouls.Clone();
            c.potted = (int[])potted.Clone();
            return c;
        }

        /// <summary>
        /// Groups are read through GroupOf, so a ruleset without groups exports None without
        /// overriding this.
        /// </summary>
        public virtual NetRulesState ExportNetState() => new NetRulesState
        {
            Breaker = breaker, BreakPending = breakPending, GameOver = IsGameOver, Winner = Winner,
            LastFoul = (int)LastFoul, Fouls0 = consecutiveFouls[0], Fouls1 = consecutiveFouls[1],
            Group0 = (int)GroupOf(0), Group1 = (int)GroupOf(1)
        };

        /// <summary>
        /// Restores the fields shared by every ruleset; potted and the rack counters are not part
        /// of the state.
        /// </summary>
        public virtual void ImportNetState(PoolGameManager game, NetRulesState s)
        {
            this.game = game;
            breaker = s.Breaker;
            breakPending = s.BreakPending;
            IsGameOver = s.GameOver;
            Winner = s.Winner;
            LastFoul = (Foul)s.LastFoul;
            consecutiveFouls[0] = s.Fouls0;
            consecutiveFouls[1] = s.Fouls1;
            // Group0/Group1 are restored by the rulesets that keep groups.
        }

        // ---- shot forecast: run the shot through the engine's prediction and judge it ----
        public Forecast Forecast(PoolGameManager game, int player, ShotPrediction p, CalledShot call)
        {
            // Only the fields that Judge and StandardFoul read are filled from the prediction; the
            // ShotInfo carries the player.
            var shot = new ShotRecord
            {
                Shot = new ShotInfo(player, Vector2.right, 1f, Vector2.zero, new ShotSpin()),
                FirstContactBall = p.TargetBall,
                CueBallPocketed = p.CuePocketed,
                CushionHitsAfterFirstContact = p.CushionHitsAfterContact,
                Call = call,
                CueBallFrom = game.BallInHand,
                CueCrossedHeadStringBeforeContact = true,
            };
            // Balls and pockets are paired by index; a ball with no matching pocket gets -1.
            for (int i = 0; i < p.PocketedBalls.Count; i++)
                shot.Pocketed.Add(new BallPocketedInfo(p.PocketedBalls[i],
                    i < p.PocketedPockets.Count ? p.PocketedPockets[i] : -1, 0f));
            // The cue ball is appended as ball 0 with its predicted pocket.
            if (p.CuePocketed) shot.Pocketed.Add(new BallPocketedInfo(0, p.CuePocket, 0f));
            foreach (int b in p.ObjectBallsToCushion) shot.BallsThatHitCushion.Add(b);
            // A target before the head string when the cue started there counts as not crossed.
            if (game.BallInHand == BallInHandZone.Kitchen && p.TargetBall > 0 && game.GetBall(p.TargetBall).x <= game.HeadStringX)
                shot.CueCrossedHeadStringBeforeContact = false;

            // Judge a throwaway clone so the aids never disturb the live game state.
            var clone = CloneForForecast();
            // Marks the clone so any SpotBall it reaches leaves the table alone.
            clone.dryRun = true;
            clone.game = game;
            // Snapshots the clone against the current table, as a real shot start would.
            clone.OnShotStartedDry(game, shot);
            ShotOutcome o = clone.Judge(game, shot);
            // A game-over outcome is checked first, then a foul, and only then the turn switch. So
            // a foul that loses the game reports Loss, not Foul.
            if (o.GameOver) return o.Winner == player ? ElteRel.Game.Rules.Forecast.Win : ElteRel.Game.Rules.Forecast.Loss;
            if (clone.LastFoul != Foul.None) return ElteRel.Game.Rules.Forecast.Foul;
            return o.SwitchTurn ? ElteRel.Game.Rules.Forecast.TurnOver : ElteRel.Game.Rules.Forecast.Continue;
        }

        /// <summary>
        /// Mirrors OnShotStarted without touching the game reference, which Forecast has already
        /// set.
        /// </summary>
        void OnShotStartedDry(PoolGameManager game, ShotRecord shot)
        {
            shot.IsBreak = breakPending;
            shot.LowestBallAtStart = Lowest(game);
            Snapshot(game, shot);
        }
    }
}
