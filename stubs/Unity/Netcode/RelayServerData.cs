// Stand-in for the Unity engine (not Unity's code): Unity Transport's relay server data, written from the game's calls.
using System;

namespace Unity.Networking.Transport.Relay
{
    /// <summary>Where a relay allocation lives. Never usable here: the build is not linked to a cloud project.</summary>
    public struct RelayServerData
    {
        public readonly Guid AllocationId;
        public readonly string ConnectionType;

        public RelayServerData(Guid allocationId, string connectionType)
        {
            AllocationId = allocationId;
            ConnectionType = connectionType;
        }
    }
}
