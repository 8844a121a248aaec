// Stand-in for the Unity engine (not Unity's code): Netcode's named messages, written from the game's calls.
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
                                     NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            manager.SendRaw(clientId, Frame(messageName, messageStream), networkDelivery);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
                                     NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
            byte[] message = Frame(messageName, messageStream);
            foreach (ulong id in clientIds) manager.SendRaw(id, message, networkDelivery);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
                                          NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] message = Frame(messageName, messageStream);
            if (!manager.IsServer) { manager.SendRaw(NetworkManager.ServerClientId, message, networkDelivery); return; }
            foreach (ulong id in new List<ulong>(manager.ConnectedClientsIds)) manager.SendRaw(id, message, networkDelivery);
        }

        internal void Clear() => handlers.Clear();

        /// <summary>Kind byte, u16 name length, the name in UTF-8, then the writer's bytes.</summary>
        static byte[] Frame(string name, FastBufferWriter writer)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            // Unity's Netcode puts a hash of the message name on the wire. This stub sends the
            // name's UTF-8 bytes themselves, so its frames can't be exchanged with real Netcode
            // peers, and names longer than 65535 bytes are refused.
            byte[] text = Encoding.UTF8.GetBytes(name);
            if (text.Length > ushort.MaxValue) throw new ArgumentException("Message name too long.", nameof(name));
            byte[] body = writer.ToArray();
            var message = new byte[3 + text.Length + body.Length];
            message[0] = NetworkManager.KindNamed;
            message[1] = (byte)text.Length;
            message[2] = (byte)(text.Length >> 8);
            Buffer.BlockCopy(text, 0, message, 3, text.Length);
            Buffer.BlockCopy(body, 0, message, 3 + text.Length, body.Length);
            return message;
        }

        internal void Deliver(ulong sender, byte[] message)
        {
            if (message.Length < 3) return;
            int length = message[1] | message[2] << 8;
            if (3 + length > message.Length) return;
            string name = Encoding.UTF8.GetString(message, 3, length);
            if (!handlers.TryGetValue(name, out HandleNamedMessageDelegate handler) || handler == null) return;
            using (var reader = new FastBufferReader(message, Allocator.Temp, message.Length - 3 - length, 3 + length))
            {
                try { handler(sender, reader); }
                catch (Exception e) { Debug.LogError("[Netcode] Named message handler for " + name + " threw: " + e); }
            }
        }
    }
}
