/*
 * Reports an id with a reason text, asynchronously.
 */
using System.Threading.Tasks;

namespace ElteRel.Social
{
    public interface IReportable
    {
        Task ReportAsync(string id, string reason);
    }
}
