using System;
using UnityEngine;

namespace ElteRel.Progression
{
    /// <summary>Selectable table.</summary>
    [Serializable]
    public struct WagerPolicy
    {
        public Currency currency;
        public long entryFee;
        public long minStake;
        public long maxStake;
        /// <summary>Platform rake.</summary>
        public float rake;

        /// <summary>Cheap pre-check only. The server repeats every decision.</summary>
        public bool ClientPreCheck(long balance, long stake, out string reason)
        {
            reason = null;
            // Range is inclusive of both bounds and is checked before sign, so a negative stake
            // below minStake gets the range message.
            if (stake < minStake || stake > maxStake)
            {
                reason = $"Stake must be between {minStake:N0} and {maxStake:N0}.";
                return false;
            }
            if (entryFee < 0 || stake < 0) { reason = "Invalid stake."; return false; }
            // Only fee plus stake must be covered, e.g. fee 100 and stake 500 need a balance of at
            // least 600. The rake does not enter this check.
            if (balance < entryFee + stake)
            {
                reason = "Not enough balance for this table.";
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Server data only; the client never locally declares a winner.
    /// </summary>
    [Serializable]
    public sealed class WagerTicket
    {
        public string serverMatchId;
        public string playerA;
        public string playerB;
        public long stakeEach;
        public WagerPolicy policy;
        public WagerState state;
        public string winner;

        public WagerTicket() { }
    }

    /// <summary>
    /// Placeholder online-money authority. It never fabricates a result; every
    /// request reports that the service is unavailable.
    /// </summary>
    public sealed class UnavailableEconomyAuthority : IEconomyAuthority
    {
        public const string Reason = "Online wagers need the ElteRel relay server, " +
            "which isn't available yet.";

        /// <summary>
        /// Lets callers tell this placeholder apart from a real authority.
        /// </summary>
        public bool IsAuthoritative => false;
        public void RequestWager(WagerPolicy policy, long stake,
            Action<WagerTicket, string> done) => done?.Invoke(null, Reason);
        public void ReportMatchFinished(string serverMatchId,
            Action<WagerTicket, string> done) => done?.Invoke(null, Reason);
    }

    public static class OnlineEconomy
    {
        /// <summary>
        /// Future relay/server adapter. The default is deliberately
        /// unavailable rather than a locally simulated money referee.
        /// </summary>
        public static IEconomyAuthority Authority { get; set; }
            = new UnavailableEconomyAuthority();
    }
}
