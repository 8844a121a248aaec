using System;

namespace ElteRel.Social
{
    /// <summary>A social backend failure with a message fit for the player.</summary>
    public sealed class SocialException : Exception
    {
        /// <summary>
        /// ServerSocialBackend sets this when the account server answers with status 403.
        /// </summary>
        public readonly bool Unreachable;

        public SocialException(string message, bool unreachable = false, Exception inner = null)
            : base(message, inner)
        {
            Unreachable = unreachable;
        }
    }
}
