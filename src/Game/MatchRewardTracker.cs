using System;
using ElteRel.Game.Rules;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// The outcome of one rewarded match, in the shape the results screen shows.
    /// </summary>
    public readonly struct RewardSummary
    {
        public readonly RewardStatus Status;
        public readonly MatchResult Result;
        public readonly int Amount;
        public readonly int BotBallsLeft;
        public readonly string Breakdown;
        public readonly long Balance;

        /// <summary>
        /// balls becomes BotBallsLeft. Friend matches pass the opponent's count here instead.
        /// </summary>
        public RewardSummary(RewardStatus status, MatchResult result, int amount, int balls,
                             string breakdown, long balance)
        {
            Status = status;
            Result = result;
            Amount = amount;
            BotBallsLeft = balls;
            Breakdown = breakdown;
            Balance = balance;
        }
    }

    /// <summary>
    /// Arms a <see cref="MatchTicket"/> when CPU/online play starts and redeems it when the game
    /// ends — exactly once. Daily limits and verification live in the progression code;
    /// this class only reports what happened.
    /// </summary>
    public class MatchRewardTracker : MonoBehaviour
    {
        public PoolGameManager game;

        public MatchTicket Ticket { get; private set; }
        public RewardSummary? LastReward { get; private set; }

        public event Action<RewardSummary> RewardResolved;

        private void Awake()
        {
            if (!game) game = GetComponent<PoolGameManager>();
            if (!game) game = FindAnyObjectByType<PoolGameManager>();
        }

        private void OnEnable()
        {
            if (!game) return;
            game.RackReset += OnRack;
            game.ModeChanged += OnMode;
            game.ShotStarted += OnShot;
            game.ShotCompleted += OnShotCompleted;
            game.GameEnded += OnGameEnded;
        }

        private void OnDisable()
        {
            if (game)
            {
                game.RackReset -= OnRack;
                game.ModeChanged -= OnMode;
                game.ShotStarted -= OnShot;
                game.ShotCompleted -= OnShotCompleted;
                game.GameEnded -= OnGameEnded;
            }
            // A disabled tracker voids its ticket, so the match in progress can never pay.
            // OnEnable issues no new ticket; Ticket stays null until the next rack reset or mode
            // change.
            Ticket?.Void();
            Ticket = null;
        }

        private void Start() => IssueTicket();

        private void OnRack() => IssueTicket();
        private void OnMode(GameMode mode) => IssueTicket();

        // Rewarded: single-player matches and online friend matches.
        private void IssueTicket()
        {
            // The old ticket is voided before it is replaced, so an abandoned match cannot be
            // redeemed later.
            Ticket?.Void();
            bool rewarded = game != null && (game.Mode == GameMode.VersusBot || game.Mode == GameMode.Online);
            // Online matches derive the ticket id from replicated facts, so both machines redeem
            // the SAME ticket and the wallet pays once globally. Single-player matches have one
            // local wallet and keep a locally-unique id (null).
            Ticket = rewarded ? new MatchTicket(OnlineTicketId()) : null;
            // Clearing LastReward is what lets OnGameEnded resolve the next online game.
            LastReward = null;
        }

        private string OnlineTicketId()
        {
            if (game == null || game.Mode != GameMode.Online || string.IsNullOrEmpty(game.Options.OnlineMatchId))
                return null;
            // Each rack gets its own id. Match id "abc", seed 42, rack 3 gives "net:abc:42:3".
            return $"net:{game.Options.OnlineMatchId}:{game.Options.Seed}:{game.RackCount}";
        }

        /// <summary>Balls on the table for player <paramref name="player"/> (the 8 excluded).</summary>
        private int BallsLeftFor(int player)
        {
            // The count is zero when the rules expose no HUD or the player's group is still Open.
            if (!(game.Rules is IRulesHud hud) || hud.GroupOf(player) == BallGroup.None) return 0;
            var left = hud.BallsLeftFor(game, player);
            if (left == null) return 0;
            int n = 0;
            foreach (int b in left) if (b != 8) n++;
            return n;
        }

        /// <summary>
        /// Seat 1 is treated as the CPU. OnShotCompleted treats seat 0 as the human.
        /// </summary>
        private int BotBallsLeft() => BallsLeftFor(1);

        private void OnShot(ShotInfo info)
        {
            if (Ticket == null) return;
            // A single-player match has exactly one human; an online match's local player is a
            // human seat even when their group or rack differs from the other client.
            bool human = game.Mode != GameMode.Online &&
                         game.Rules is IPoolPlayerInfo pi && pi.IsHuman(info.Player);
            // Online, the locally controlled seat always counts as human, whatever the rules
            // report.
            if (game.Mode == GameMode.Online && game.IsLocallyControlled(info.Player)) human = true;
            if (human) Ticket.HumanShots++;
        }

        private void OnShotCompleted(ShotRecord shot, ShotOutcome outcome)
        {
            // Single-player matches are paid here on the CPU curve; online matches are paid
            // by OnGameEnded below.
            if (!outcome.GameOver || Ticket == null || game.Mode != GameMode.VersusBot) return;
            if (!(game.Rules is IPoolPlayerInfo)) return; // safety: never pay a mode without a clear HUMAN/CPU concept

            // A negative Winner is a draw. Seat 0 winning is the human's win.
            var result =
                outcome.Winner < 0 ? MatchResult.Draw :
                outcome.Winner == 0 ? MatchResult.Win
                                    : MatchResult.Loss;
            int ballsLeft = BotBallsLeft();
            var profile = game.DifficultyProfile;
            int expected = MatchRewardRules.Calculate(profile, result, ballsLeft);

            // The summary shows what Redeem granted, not the calculated amount.
            var status = Ticket.Redeem(expected, out int granted);
            var summary = new RewardSummary(status, result, granted, ballsLeft,
                MatchRewardRules.Breakdown(profile, result, ballsLeft),
                Wallet.Balance(Currency.Gold));
            LastReward = summary;
            RewardResolved?.Invoke(summary);
        }

        /// <summary>
        /// An online friend match. Both machines compute the same ticket id and the same amount;
        /// the wallet's id ledger makes the payout arrive exactly once.
        /// </summary>
        private void OnGameEnded(ShotOutcome outcome)
        {
            if (Ticket == null || game == null || game.Mode != GameMode.Online) return;
            // A second GameEnded for the same rack changes nothing.
            if (LastReward.HasValue) return; // a reward already resolved is never overwritten

            int me = game.LocalPlayer;
            var result = outcome.Winner < 0 ? MatchResult.Draw
                       : outcome.Winner == me ? MatchResult.Win
                       : MatchResult.Loss;
            var level = game.Options.FriendLevel;
            if (FriendDifficultyRules.IsChosen(level))
            {
                PayFriendMatch(level, result, me);
                return;
            }
            // With no chosen friend level, a win pays a flat 1000. Any other result still redeems
            // the ticket, with 0.
            int expected = result == MatchResult.Win ? 1000 : 0;
            var status = Ticket.Redeem(expected, out int granted);
            var sum = new RewardSummary(status, result, granted, 0,
                result == MatchResult.Win ? "Online win" : "Online: only wins pay Gold",
                Wallet.Balance(Currency.Gold));
            LastReward = sum;
            RewardResolved?.Invoke(sum);
        }

        /// <summary>
        /// A friend match on its own difficulty curve. The level comes from the match's
        /// options (both players run the same code path, so both compute the same
        /// amount and the same ticket id). A draw, a too-short game and an exhausted daily
        /// per-opponent allowance all end at zero with the reason on the results screen.
        /// </summary>
        private void PayFriendMatch(FriendDifficulty level, MatchResult result, int me)
        {
            // Seats are 0 and 1, so the opponent is always the other one.
            int oppBallsLeft = BallsLeftFor(1 - me);
            string opponent = me == 0 ? game.Options.Player2Name : game.Options.Player1Name;
            var (expected, breakdown) = FriendReward(
                level, result, Ticket.HumanShots, oppBallsLeft, opponent);
            // A zero amount voids the ticket as NotEligible instead of redeeming it.
            var status = expected > 0 ? Ticket.Redeem(expected, out int grantedNow) : RedeemNothing(out grantedNow);
            // Count a paid win against today's per-opponent allowance.
            if (status == RewardStatus.Granted && grantedNow > 0)
                FriendRewardLimit.Record(opponent);
            var sum = new RewardSummary(status, result, grantedNow, oppBallsLeft, breakdown,
                Wallet.Balance(Currency.Gold));
            LastReward = sum;
            RewardResolved?.Invoke(sum);
        }

        /// <summary>
        /// The friend amount and its breakdown line — pure, so the results-screen explanation and
        /// the tests share one formula. Limit state is read, not consumed.
        /// </summary>
        public static (int amount, string breakdown) FriendReward(
            FriendDifficulty level, MatchResult result, int myShots, int opponentBallsLeft, string opponent)
        {
            string name = FriendDifficultyRules.Name(level);
            // Checks run in a fixed order and the first failure is the reason shown. A loss with 2
            // shots reports "only wins pay", not "too short".
            if (result != MatchResult.Win)
                return (0, $"{name} friend match: only wins pay Gold ({FriendDifficultyRules.RewardText(level)})");
            if (myShots < 3)
                return (0, $"{name} friend win: too short to pay (fewer than {3} shots of yours)");
            if (!FriendRewardLimit.CanPay(opponent))
                return (0, $"{name} friend win: today's {5} paid wins against {opponent} are used up. Play again tomorrow!");
            int amount = FriendDifficultyRules.WinReward(level, opponentBallsLeft);
            return (amount, $"{name} friend win ({FriendDifficultyRules.MinWin(level):N0}–{FriendDifficultyRules.MaxWin(level):N0}): " +
                            $"opponent had {Mathf.Clamp(opponentBallsLeft, 0, 7)}/7 balls left = {amount:N0}");
        }

        private RewardStatus RedeemNothing(out int granted)
        {
            granted = 0;
            Ticket.Void();
            return RewardStatus.NotEligible;
        }
    }
}
