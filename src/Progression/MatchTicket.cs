using System;

namespace ElteRel.Progression
{
    /// <summary>
    /// Bounded human participation in a local Mr Pool prize match. A ticket
    /// pays at most once per match id, only after the human took at least
    /// one shot, and never once it has been voided.
    /// </summary>
    public sealed class MatchTicket
    {
        public readonly string Id;
        public int HumanShots;

        public bool Redeemed { get; private set; }
        public bool Voided { get; private set; }

        public MatchTicket(string id = null)
        {
            // With no id given, the ticket gets a random 32-hex-digit id with no hyphens.
            Id = id ?? Guid.NewGuid().ToString("N");
        }

        public void Void() => Voided = true;

        /// <summary>
        /// One-time redemption of the match's Gold.
        /// </summary>
        public RewardStatus Redeem(int amount, out int granted)
        {
            granted = 0;
            // Checks both this instance and the persisted list, so a new ticket reusing a settled
            // id is also refused.
            if (Redeemed || PlayerDataService.Data.rewardedMatches.Contains(Id)) return RewardStatus.AlreadyClaimed;
            if (Voided || HumanShots < MatchRewardRules.MinHumanShots) return RewardStatus.NotEligible;

            // A negative amount pays 0, but the id is still recorded as settled.
            amount = Math.Max(0, amount);
            string id = Id;
            bool ok = PlayerDataService.Mutate(data =>
            {
                // Checked again inside the mutation against the data being changed.
                if (data.rewardedMatches.Contains(id)) return false;
                // The balance is capped at MaxBalance, but lifetime earnings count the full
                // amount.
                data.gold = Math.Min(PlayerData.MaxBalance, data.gold + amount);
                data.lifetimeGoldEarned += amount;
                data.matchesRewarded++;
                data.rewardedMatches.Add(id);
                return true;
            });
            // Set before looking at ok, so a failed mutation still uses up this ticket.
            Redeemed = true;
            if (!ok) return RewardStatus.Failed;
            granted = amount;
            return RewardStatus.Granted;
        }
    }
}
