// Stand-in for the Unity engine (not Unity's code): Unity Gaming Services Core for a build not linked to a cloud project, written from the game's calls.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; } = ServicesInitializationState.Uninitialized;

        public static Task InitializeAsync() => InitializeAsync(new InitializationOptions());

        /// <summary>Always fails: this build has no cloud project to initialise against.</summary>
        public static Task InitializeAsync(InitializationOptions options) => Task.FromException(NotLinked.Error());
    }

    public class InitializationOptions
    {
        internal string Profile = "default";
    }

    public static class InitializationOptionsExtensions
    {
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile)
        {
            options.Profile = profile;
            return options;
        }
    }

    public class RequestFailedException : Exception
    {
        public int ErrorCode { get; }

        public RequestFailedException(int errorCode, string message, Exception innerException = null)
            : base(message, innerException) { ErrorCode = errorCode; }
    }

    public class ServicesInitializationException : Exception
    {
        public ServicesInitializationException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    /// <summary>What every call that would reach the cloud reports.</summary>
    internal static class NotLinked
    {
        public const string Message =
            "This build isn't linked to a Unity Cloud project (it has no cloud project id), so Unity Gaming Services can't be reached.";

        public static Exception Error() => new ServicesInitializationException(Message);

        public static Task Fail() => Task.FromException(Error());

        public static Task<T> Fail<T>() => Task.FromException<T>(Error());
    }
}
