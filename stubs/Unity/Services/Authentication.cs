// Stand-in for the Unity engine (not Unity's code): Unity Authentication for a build not linked to a cloud project, written from the game's calls.
using System;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        string PlayerName { get; }
        Task SignInAnonymouslyAsync();
        Task<string> UpdatePlayerNameAsync(string playerName);
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new SignedOut();

        /// <summary>Stays signed out: signing in needs the cloud.</summary>
        sealed class SignedOut : IAuthenticationService
        {
            public bool IsSignedIn => false;
            public string PlayerId => null;
            public string PlayerName => null;
            public Task SignInAnonymouslyAsync() => NotLinked.Fail();
            public Task<string> UpdatePlayerNameAsync(string playerName) => NotLinked.Fail<string>();
        }
    }

    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message, Exception innerException = null)
            : base(errorCode, message, innerException) { }
    }
}
