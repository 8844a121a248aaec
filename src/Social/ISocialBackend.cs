/*
 * Defines the contract for a friends, presence and messaging backend. It is set up once with
 * InitializeAsync, after which action methods run and three events report relation changes,
 * incoming messages and connection state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElteRel.Social
{
    public interface ISocialBackend
    {
        bool Ready { get; }
        string LocalId { get; }
        string LocalName { get; }
        /// <summary>
        /// ServerSocialBackend ignores displayName and takes the name from the account instead.
        /// </summary>
        Task InitializeAsync(string displayName);
        IReadOnlyList<SocialRelation> Relations { get; }
        Task RefreshAsync();
        Task SendRequestAsync(string query);
        Task AcceptAsync(string id);
        Task DeclineAsync(string id);
        Task CancelAsync(string id);
        Task RemoveFriendAsync(string id);
        Task BlockAsync(string id);
        Task UnblockAsync(string id);
        Task SetPresenceAsync(bool inMatch, PresenceActivity activity);
        Task SendAsync(string friendId, SocialMessage message);
        event Action RelationsChanged;
        /// <summary>
        /// ServerSocialBackend passes the sender's id as the string.
        /// </summary>
        event Action<string, SocialMessage> MessageReceived;
        event Action<bool> ConnectionChanged;
    }
}
