// Stand-in for the Unity engine (not Unity's code): Unity Transport's UnityTransport component over real UDP, written from the game's calls.
using System;
using System.Net;
using System.Net.Sockets;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// Carries Netcode traffic over a plain UDP link to the address and port in ConnectionData,
    /// resolving a host name to its IPv4 address where it has one. Relay data set through
    /// SetRelayServerData is never used to connect: StartLink then logs an error and fails, whereas
    /// Unity's transport connects through the Relay service.
    /// </summary>
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };
        public int ConnectTimeoutMS = 1000;
        public int MaxConnectAttempts = 60;
        public int DisconnectTimeoutMS = 30000;
        public int HeartbeatTimeoutMS = 500;

        RelayServerData relayData;
        bool useRelay;
        UdpLink link;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
            useRelay = false;
        }

        public void SetRelayServerData(RelayServerData serverData)
        {
            relayData = serverData;
            useRelay = true;
        }

        internal override bool StartLink(bool server)
        {
            StopLink(false);
            if (useRelay)
            {
                Debug.LogError("[Netcode] Unity Relay can't be reached: this build isn't linked to a Unity Cloud project.");
                return false;
            }
            string address = server && !string.IsNullOrEmpty(ConnectionData.ServerListenAddress)
                ? ConnectionData.ServerListenAddress : ConnectionData.Address;
            IPAddress ip = Resolve(string.IsNullOrEmpty(address) ? (server ? "0.0.0.0" : "127.0.0.1") : address);
            if (ip == null)
            {
                Debug.LogError("[Netcode] Invalid network address: " + address);
                return false;
            }
            var candidate = new UdpLink(server, ConnectTimeoutMS, MaxConnectAttempts, DisconnectTimeoutMS, HeartbeatTimeoutMS);
            try { candidate.Start(new IPEndPoint(ip, ConnectionData.Port)); }
            catch (SocketException e)
            {
                Debug.LogError("[Netcode] " + (server ? "Couldn't listen on " : "Couldn't dial ") + ip + ":" + ConnectionData.Port + ": " + e.Message);
                return false;
            }
            link = candidate;
            return true;
        }

        internal override void Send(ulong connection, byte[] data, NetworkDelivery delivery) => link?.Send(connection, data, delivery);

        internal override bool Poll(out LinkEvent e)
        {
            if (link != null) return link.Poll(out e);
            e = default;
            return false;
        }

        internal override void DisconnectRemote(ulong connection, string reason) => link?.Disconnect(connection, reason);

        internal override void StopLink(bool flush)
        {
            link?.Close(flush);
            link = null;
        }

        protected virtual void OnDestroy() => StopLink(false);

        static IPAddress Resolve(string address)
        {
            if (IPAddress.TryParse(address, out IPAddress ip)) return ip;
            try
            {
                IPAddress[] all = Dns.GetHostAddresses(address);
                return Array.Find(all, a => a.AddressFamily == AddressFamily.InterNetwork) ?? (all.Length > 0 ? all[0] : null);
            }
            catch (Exception) { return null; }
        }
    }
}
