// Stand-in for the Unity engine (not Unity's code): Unity Relay for a build not linked to a cloud project, written from the game's calls.
using System;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Core;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay
{
    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService
    {
        public static IRelayService Instance { get; } = new Unreachable();

        sealed class Unreachable : IRelayService
        {
            public Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null) => NotLinked.Fail<Allocation>();
            public Task<string> GetJoinCodeAsync(Guid allocationId) => NotLinked.Fail<string>();
            public Task<JoinAllocation> JoinAllocationAsync(string joinCode) => NotLinked.Fail<JoinAllocation>();
        }
    }

    public enum RelayExceptionReason
    {
        Unknown, InvalidRequest, Unauthorized, Forbidden, EntityNotFound, InactiveProject, RateLimited,
        AllocationNotFound, JoinCodeNotFound, NoSuitableRelay, RegionNotFound,
    }

    public class RelayServiceException : RequestFailedException
    {
        public RelayExceptionReason Reason { get; }

        public RelayServiceException(RelayExceptionReason reason, string message, Exception innerException = null)
            : base((int)reason, message, innerException) { Reason = reason; }
    }
}

namespace Unity.Services.Relay.Models
{
    public class Allocation
    {
        public Guid AllocationId { get; set; }
    }

    public class JoinAllocation
    {
        public Guid AllocationId { get; set; }
    }

    public static class AllocationUtils
    {
        /// <summary>
        /// Only the allocation id and connection type are passed on here; Unity's helper builds the
        /// relay server data from the allocation's endpoints, keys and connection data.
        /// </summary>
        public static RelayServerData ToRelayServerData(Allocation allocation, string connectionType)
            => new RelayServerData(allocation.AllocationId, connectionType);

        public static RelayServerData ToRelayServerData(JoinAllocation allocation, string connectionType)
            => new RelayServerData(allocation.AllocationId, connectionType);
    }
}
