// Stand-in for the Unity engine (not Unity's code): Netcode's NetworkManager (host, client, approval, callbacks), written from the game's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Hosts or joins over the transport set in NetworkConfig. Above the transport's connections it
    /// speaks three reliable messages: a client's request (its ConnectionData), the server's
    /// approval (the client's id) and named messages; a refusal closes the connection with the
    /// response's Reason. Every callback and handler runs on the main thread, from Update.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        internal const byte KindRequest = 1, KindApproved = 2, KindNamed = 3;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public bool Pending;
            public string Reason;
        }

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnTransportFailure;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        public string DisconnectReason { get; private set; } = "";

        public CustomMessagingManager CustomMessagingManager => messaging ??= new CustomMessagingManager(this);

        CustomMessagingManager messaging;
        NetworkTransport transport;
        readonly List<ulong> connected = new List<ulong>();
        readonly HashSet<ulong> requested = new HashSet<ulong>();
        readonly List<(ulong id, ConnectionApprovalResponse response)> pendingApprovals = new List<(ulong, ConnectionApprovalResponse)>();
        readonly Queue<byte[]> toSelf = new Queue<byte[]>();

        protected virtual void OnEnable() { Singleton = this; }

        protected virtual void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        /// <summary>
        /// This stub handles network events in its own Update, so another script's Update may run
        /// before or after them in the same frame. Unity's Netcode processes incoming traffic in an
        /// early stage of the player loop, before any Update.
        /// </summary>
        protected virtual void Update() { Poll(); }

        public bool StartHost() => StartAs(server: true, client: true);
        public bool StartServer() => StartAs(server: true, client: false);
        public bool StartClient() => StartAs(server: false, client: true);

        bool StartAs(bool server, bool client)
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] Can't start: this NetworkManager is already running.");
                return false;
            }
            NetworkConfig ??= new NetworkConfig();
            transport = NetworkConfig.NetworkTransport ? NetworkConfig.NetworkTransport : GetComponent<NetworkTransport>();
            if (!transport)
            {
                Debug.LogError("[Netcode] No transport is set in NetworkConfig.NetworkTransport.");
                return false;
            }
            ResetState();
            DisconnectReason = "";
            if (!transport.StartLink(server)) return false;
            IsServer = server;
            IsClient = client;
            IsHost = server && client;
            IsListening = true;
            LocalClientId = ServerClientId;
            if (IsHost)
            {
                // The host's own client passes through approval too.
                ConnectionApprovalResponse response = Approve(ServerClientId, NetworkConfig.ConnectionData);
                if (!response.Approved && !response.Pending)
                {
                    Debug.LogWarning("[Netcode] The host's own client was not approved" + (string.IsNullOrEmpty(response.Reason) ? "." : ": " + response.Reason));
                    Shutdown(true);
                    return false;
                }
                connected.Add(ServerClientId);
                IsConnectedClient = true;
                OnClientConnectedCallback?.Invoke(ServerClientId);
            }
            return true;
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            // Shutdown finishes before it returns in this stub: IsListening is false and
            // ShutdownInProgress is back to false by then. Unity's Netcode only marks the shutdown
            // here and completes it later in its update loop, so there ShutdownInProgress and
            // IsListening stay true until then.
            ShutdownInProgress = true;
            try { transport.StopLink(flush: !discardMessageQueue); }
            finally
            {
                ResetState();
                messaging?.Clear();
                ShutdownInProgress = false;
            }
        }

        public void DisconnectClient(ulong clientId) => DisconnectClient(clientId, "");

        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server can disconnect clients.");
            if (clientId == ServerClientId) throw new InvalidOperationException("The server can't disconnect its own client; call Shutdown.");
            transport.DisconnectRemote(clientId, reason ?? "");
            requested.Remove(clientId);
            pendingApprovals.RemoveAll(p => p.id == clientId);
            if (connected.Remove(clientId)) OnClientDisconnectCallback?.Invoke(clientId);
        }

        void ResetState()
        {
            IsServer = IsClient = IsHost = IsListening = IsConnectedClient = false;
            connected.Clear();
            requested.Clear();
            pendingApprovals.Clear();
            toSelf.Clear();
        }

        /// <summary>Sends one framed message (from CustomMessagingManager) to a client id.</summary>
        internal void SendRaw(ulong target, byte[] message, NetworkDelivery delivery)
        {
            if (!IsListening) return;
            if (IsServer)
            {
                if (target == ServerClientId) { if (IsHost) toSelf.Enqueue(message); }
                else if (connected.Contains(target)) transport.Send(target, message, delivery);
            }
            else if (target == ServerClientId && IsConnectedClient) transport.Send(ServerClientId, message, delivery);
        }

        void Poll()
        {
            if (!IsListening) return;
            NetworkTransport link = transport;
            while (IsListening && transport == link && toSelf.Count > 0)
                CustomMessagingManager.Deliver(ServerClientId, toSelf.Dequeue());
            while (IsListening && transport == link && link.Poll(out LinkEvent e))
            {
                switch (e.Kind)
                {
                    case LinkEventKind.Connect:
                        if (!IsServer)
                        {
                            byte[] data = NetworkConfig.ConnectionData ?? new byte[0];
                            var request = new byte[1 + data.Length];
                            request[0] = KindRequest;
                            Buffer.BlockCopy(data, 0, request, 1, data.Length);
                            link.Send(ServerClientId, request, NetworkDelivery.ReliableSequenced);
                        }
                        break; // the server waits for the request
                    case LinkEventKind.Data:
                        OnData(e.Id, e.Data);
                        break;
                    case LinkEventKind.Disconnect:
                        OnDisconnect(e.Id, e.Reason);
                        break;
                    case LinkEventKind.Failure:
                        Debug.LogError("[Netcode] Transport failure: " + e.Reason);
                        Shutdown(true);
                        OnTransportFailure?.Invoke();
                        break;
                }
            }
            for (int i = 0; IsListening && transport == link && i < pendingApprovals.Count; i++)
            {
                (ulong id, ConnectionApprovalResponse response) = pendingApprovals[i];
                if (response.Pending) continue;
                pendingApprovals.RemoveAt(i--);
                Finish(id, response);
            }
        }

        void OnData(ulong id, byte[] data)
        {
            if (data == null || data.Length == 0) return;
            switch (data[0])
            {
                case KindRequest when IsServer:
                    if (!requested.Add(id)) return;
                    var payload = new byte[data.Length - 1];
                    Buffer.BlockCopy(data, 1, payload, 0, payload.Length);
                    ConnectionApprovalResponse response = Approve(id, payload);
                    if (response.Pending) pendingApprovals.Add((id, response));
                    else Finish(id, response);
                    return;
                case KindApproved when !IsServer:
                    if (IsConnectedClient || data.Length < 9) return;
                    LocalClientId = BitConverter.ToUInt64(data, 1);
                    IsConnectedClient = true;
                    connected.Clear();
                    connected.Add(LocalClientId);
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    return;
                case KindNamed:
                    if (IsServer ? connected.Contains(id) : IsConnectedClient)
                        CustomMessagingManager.Deliver(IsServer ? id : ServerClientId, data);
                    return;
            }
        }

        void OnDisconnect(ulong id, string reason)
        {
            if (IsServer)
            {
                requested.Remove(id);
                pendingApprovals.RemoveAll(p => p.id == id);
                if (connected.Remove(id)) OnClientDisconnectCallback?.Invoke(id);
                return;
            }
            // A client whose server is gone (refused, disconnected, timed out, or never reached) stops.
            ulong self = LocalClientId;
            DisconnectReason = reason ?? "";
            Shutdown(true);
            OnClientDisconnectCallback?.Invoke(self);
        }

        ConnectionApprovalResponse Approve(ulong id, byte[] payload)
        {
            // CreatePlayerObject starts as true, as in Unity's Netcode, but nothing in this stub
            // reads it, so no player object is ever spawned. Unity's Netcode spawns the configured
            // player prefab for an approved client when this is true.
            var response = new ConnectionApprovalResponse { CreatePlayerObject = true };
            if (!NetworkConfig.ConnectionApproval) { response.Approved = true; return response; }
            Action<ConnectionApprovalRequest, ConnectionApprovalResponse> callback = ConnectionApprovalCallback;
            if (callback == null)
            {
                Debug.LogWarning("[Netcode] Connection approval is on but no ConnectionApprovalCallback is set; refusing client " + id + ".");
                return response;
            }
            try { callback(new ConnectionApprovalRequest { ClientNetworkId = id, Payload = payload }, response); }
            catch (Exception e)
            {
                Debug.LogError("[Netcode] ConnectionApprovalCallback threw: " + e);
                response.Approved = response.Pending = false;
            }
            return response;
        }

        void Finish(ulong id, ConnectionApprovalResponse response)
        {
            if (!requested.Contains(id)) return; // gone while pending
            if (!response.Approved)
            {
                requested.Remove(id);
                transport.DisconnectRemote(id, response.Reason ?? "");
                return;
            }
            var approved = new byte[9];
            approved[0] = KindApproved;
            BitConverter.GetBytes(id).CopyTo(approved, 1);
            transport.Send(id, approved, NetworkDelivery.ReliableSequenced);
            connected.Add(id);
            OnClientConnectedCallback?.Invoke(id);
        }
    }
}
