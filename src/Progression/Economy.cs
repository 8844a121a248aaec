using System;

namespace ElteRel.Progression
{
    /// <summary>
    /// The outcome of a shop purchase or equip.
    /// </summary>
    public readonly struct PurchaseResult
    {
        public readonly PurchaseStatus Status;
        public readonly string Message;
        public readonly long BalanceAfter;
        public bool Succeeded => Status == PurchaseStatus.Purchased || Status == PurchaseStatus.Equipped;

        public PurchaseResult(PurchaseStatus status, string message, long balanceAfter)
        {
            Status = status;
            Message = message;
            BalanceAfter = balanceAfter;
        }
    }

    /// <summary>
    /// Gold and premium wallet over the player's save. Balances are capped, and
    /// under <see cref="DevMode"/> every balance is unlimited.
    /// </summary>
    public static class Wallet
    {
        /// <summary>Just the balance, for the spend logic.</summary>
        public static long Balance(Currency c) =>
            DevMode.IsActive ? 1000000000L : PlayerDataService.Data.Balance(c);

        /// <summary>
        /// A negative amount is never affordable, even in dev mode.
        /// </summary>
        public static bool CanAfford(Currency c, long amount) =>
            amount >= 0 && (DevMode.IsActive || Balance(c) >= amount);

        /// <summary>True only under the dev switch, which is the only place unlimited balances exist.</summary>
        public static bool Unlimited => DevMode.IsActive;

        /// <summary>Add Gold (win rewards, day gold). Returns false for a no-op amount.</summary>
        public static bool GrantGold(long amount, string reason)
        {
            if (amount <= 0) return false;
            return PlayerDataService.Mutate(d =>
            {
                d.gold = SaturatingAdd(d.gold, amount, 1000000000L);
                // The lifetime cap is 2^62 − 1.
                d.lifetimeGoldEarned = SaturatingAdd(d.lifetimeGoldEarned, amount, 4611686018427387903L);
                return true;
            });
        }

        /// <summary>
        /// <c>a + b</c>, never above <paramref name="max"/>, so a corrupted save can't
        /// overflow a balance.
        /// </summary>
        public static long SaturatingAdd(long a, long b, long max)
        {
            // A non-positive b adds nothing but still clamps a: a = 1,200,000,000 with b = 0 gives
            // 1,000,000,000.
            if (b <= 0) return Math.Min(a, max);
            // Compares against max − b so a + b is never computed past max and can't overflow.
            // With max 1e9, a = 999,999,999 and b = 5, the result is 1e9.
            return a < max - b ? a + b : max;
        }

        /// <summary>
        /// The only gate that may create premium currency. It needs a server-verified
        /// receipt, which this build can't check, so it refuses every grant.
        /// </summary>
        public static bool GrantPremiumFromTrustedSource(long amount, string receipt)
        {
            UnityEngine.Debug.LogWarning("[ElteRel] Premium currency grants need a server-verified receipt; not available in this build.");
            return false;
        }

        /// <summary>
        /// Changes d in place and leaves it untouched on refusal. Dev mode spends nothing.
        /// </summary>
        internal static bool TrySpend(PlayerData d, Currency c, long amount)
        {
            if (amount < 0) return false;
            if (DevMode.IsActive) return true;
            // Any currency other than Premium debits gold.
            if (c == Currency.Premium)
            {
                if (d.premium < amount) return false;
                d.premium -= amount;
            }
            else
            {
                if (d.gold < amount) return false;
                d.gold -= amount;
            }
            return true;
        }
    }
}
