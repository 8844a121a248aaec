// Stand-in for the Unity engine (not Unity's code): Netcode's config, delivery kinds, transport base and Allocator, written from the game's calls.
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval;
        public byte[] ConnectionData = new byte[0];
        public bool EnableSceneManagement = true;
        public uint TickRate = 30;
    }

    internal enum LinkEventKind { Connect, Data, Disconnect, Failure }

    internal struct LinkEvent
    {
        public LinkEventKind Kind;
        public ulong Id;
        public byte[] Data;
        public string Reason;
    }

    /// <summary>What NetworkManager needs from a transport component: connections by id, bytes in and out.</summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
        internal abstract bool StartLink(bool server);
        internal abstract void Send(ulong connection, byte[] data, NetworkDelivery delivery);
        internal abstract bool Poll(out LinkEvent e);
        internal abstract void DisconnectRemote(ulong connection, string reason);
        internal abstract void StopLink(bool flush);
    }
}
