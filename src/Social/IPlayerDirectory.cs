/*
 * Searches players by query text with offset and limit paging.
 */
using System.Threading.Tasks;

namespace ElteRel.Social
{
    public interface IPlayerDirectory
    {
        Task<PlayerPage> SearchAsync(string query, int offset = 0, int limit = 0);
    }
}
