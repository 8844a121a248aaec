using System.Threading.Tasks;

namespace ElteRel.Social
{
    /// <summary>A backend the UI can offer player browsing for.</summary>
    public interface IPlayerDirectory
    {
        /// <summary>
        /// ServerSocialBackend sends a negative offset or limit as 0, and reports Total as at least
        /// offset plus the page size.
        /// </summary>
        Task<PlayerPage> SearchAsync(string query, int offset = 0, int limit = 0);
    }

    /// <summary>Server-held chat for friends who are not online.</summary>
    public interface IOfflineMailbox { }

    /// <summary>Player report with an abuse reason.</summary>
    public interface IReportable
    {
        /// <summary>
        /// A null reason is sent as an empty string by ServerSocialBackend.
        /// </summary>
        Task ReportAsync(string id, string reason);
    }
}
