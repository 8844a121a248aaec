/*
 * Economy authority that requests wagers and reports finished matches, with async callbacks.
 */
using System;

namespace ElteRel.Progression
{
    public interface IEconomyAuthority
    {
        bool IsAuthoritative { get; }
        void RequestWager(WagerPolicy policy, long stake, Action<WagerTicket, string> done);
        void ReportMatchFinished(string serverMatchId, Action<WagerTicket, string> done);
    }
}
