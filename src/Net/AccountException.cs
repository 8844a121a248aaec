using System;

namespace ElteRel.Net
{
    /// <summary>
    /// An ElteRel account server call that failed, with a message fit for the player.
    /// </summary>
    public sealed class AccountException : Exception
    {
        /// <summary>
        /// The HTTP status the server answered with: 400 bad input, 401 the log-in is dead, 403
        /// refused, 404 unknown, 409 a conflict. 0 when no answer came (no server set, unreachable,
        /// timed out) or the game refused before asking.
        /// </summary>
        public int Status { get; }

        public AccountException(string message, int status) : base(message)
        {
            Status = status;
        }
    }
}
