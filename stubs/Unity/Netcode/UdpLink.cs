// Stand-in for the Unity engine (not Unity's code): the UDP connection layer behind UnityTransport, written from the game's calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// One UDP socket and its connections. A background thread receives, acknowledges, resends, keeps
    /// connections alive and times them out; what the game must see (connects, whole messages,
    /// disconnects) is queued for the main thread, which drains it in NetworkManager's Update.
    ///
    /// Datagram: 'U', version 1, type, the connection's 32-bit token (the client picks it), then by type:
    ///   C connect (client → server, resent every ConnectTimeoutMS, MaxConnectAttempts times)
    ///   A accept (server → client, the answer to every C of a known or new token)
    ///   D data: flags (1 reliable, 2 sequenced), u32 sequence, u16 fragment index, u16 fragment count, bytes
    ///   K acknowledgements: u8 count, then that many u32 reliable sequence numbers
    ///   P keep-alive, sent after HeartbeatTimeoutMS without sending anything else
    ///   X close: the reason as UTF-8 (sent three times; it is not acknowledged)
    /// Reliable messages are cut into fragments of at most one datagram, each with its own sequence
    /// number, resent until acknowledged and delivered whole and in order. Unreliable ones share one
    /// sequence number for all their fragments; a sequenced one older than the last delivered is dropped.
    /// </summary>
    internal sealed class UdpLink
    {
        const byte Magic = (byte)'U', Version = 1;
        const byte TConnect = (byte)'C', TAccept = (byte)'A', TData = (byte)'D', TAck = (byte)'K', TPing = (byte)'P', TClose = (byte)'X';
        const int Header = 7;
        const int DataHeader = Header + 9;
        /// <summary>Kept under the game's ServerTunnel frame limit (1500 bytes of payload).</summary>
        public const int MaxDatagram = 1400;
        const int Chunk = MaxDatagram - DataHeader;
        const byte FReliable = 1, FSequenced = 2;
        const int ResendMs = 200;
        const int Window = 8192;           // reliable packets accepted ahead of the next expected one

        sealed class Outgoing { public byte[] Packet; public long SentAt; }

        sealed class Conn
        {
            public ulong Id;
            public uint Token;
            public EndPoint Remote;
            public bool Open;
            public long LastHeard, LastSent, ConnectSentAt;
            public int Attempts;
            public uint NextReliable = 1, Expected = 1, NextUnreliable = 1, LastUnreliable;
            public readonly Dictionary<uint, Outgoing> Unacked = new Dictionary<uint, Outgoing>();
            public readonly Dictionary<uint, (ushort index, ushort count, byte[] chunk)> Early = new Dictionary<uint, (ushort, ushort, byte[])>();
            public readonly List<byte[]> Parts = new List<byte[]>();
            public uint PartialSeq;
            public byte[][] Partial;
            public int PartialGot;
        }

        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        static long Now => Clock.ElapsedMilliseconds;

        readonly object gate = new object();
        readonly ConcurrentQueue<LinkEvent> events = new ConcurrentQueue<LinkEvent>();
        readonly Dictionary<uint, Conn> byToken = new Dictionary<uint, Conn>();
        readonly Dictionary<ulong, Conn> byId = new Dictionary<ulong, Conn>();
        readonly HashSet<uint> closedTokens = new HashSet<uint>();
        readonly bool server;
        readonly int connectTimeout, maxAttempts, disconnectTimeout, heartbeat;
        Socket socket;
        Thread thread;
        volatile bool running;
        ulong nextId = 1;

        public UdpLink(bool server, int connectTimeoutMs, int maxConnectAttempts, int disconnectTimeoutMs, int heartbeatMs)
        {
            this.server = server;
            connectTimeout = Math.Max(1, connectTimeoutMs);
            maxAttempts = Math.Max(1, maxConnectAttempts);
            disconnectTimeout = Math.Max(1, disconnectTimeoutMs);
            heartbeat = Math.Max(1, heartbeatMs);
        }

        /// <summary>The server binds <paramref name="endpoint"/>; a client binds any port and dials it.</summary>
        public void Start(IPEndPoint endpoint)
        {
            socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.ExclusiveAddressUse = true;
                socket.Bind(server ? endpoint : new IPEndPoint(endpoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            }
            catch
            {
                socket.Close();
                throw;
            }
            if (!server)
            {
                uint token;
                do token = (uint)Random.Shared.Next(int.MinValue, int.MaxValue); while (token == 0);
                var c = new Conn { Id = 0, Token = token, Remote = endpoint, LastHeard = Now };
                byToken[token] = c;
                byId[0] = c;
                SendConnect(c);
            }
            running = true;
            thread = new Thread(Loop) { IsBackground = true, Name = "Netcode UDP link" };
            thread.Start();
        }

        public int LocalPort => ((IPEndPoint)socket.LocalEndPoint).Port;

        public bool Poll(out LinkEvent e) => events.TryDequeue(out e);

        public void Send(ulong id, byte[] message, NetworkDelivery delivery)
        {
            bool reliable = delivery != NetworkDelivery.Unreliable && delivery != NetworkDelivery.UnreliableSequenced;
            byte flags = reliable ? FReliable : delivery == NetworkDelivery.UnreliableSequenced ? FSequenced : (byte)0;
            int count = Math.Max(1, (message.Length + Chunk - 1) / Chunk);
            if (count > ushort.MaxValue) throw new OverflowException("The message is too large to send (" + message.Length + " bytes).");
            lock (gate)
            {
                if (!byId.TryGetValue(id, out Conn c) || !c.Open) return;
                uint useq = reliable ? 0 : c.NextUnreliable++;
                long now = Now;
                for (int i = 0; i < count; i++)
                {
                    int offset = i * Chunk, length = Math.Min(Chunk, message.Length - offset);
                    uint seq = reliable ? c.NextReliable++ : useq;
                    byte[] packet = Packet(TData, c.Token, DataHeader + length);
                    packet[Header] = flags;
                    WriteU32(packet, Header + 1, seq);
                    WriteU16(packet, Header + 5, (ushort)i);
                    WriteU16(packet, Header + 7, (ushort)count);
                    Buffer.BlockCopy(message, offset, packet, DataHeader, length);
                    if (reliable) c.Unacked[seq] = new Outgoing { Packet = packet, SentAt = now };
                    Raw(packet, c.Remote);
                }
                c.LastSent = now;
            }
        }

        /// <summary>Tell one peer it is disconnected (with the reason) and forget it; no event is queued.</summary>
        public void Disconnect(ulong id, string reason)
        {
            lock (gate)
            {
                if (!byId.TryGetValue(id, out Conn c)) return;
                SendClose(c.Token, c.Remote, reason, 3);
                Drop(c, null, false);
            }
        }

        /// <summary>Stop: optionally resend what is still unacknowledged once, tell every peer, close the socket.</summary>
        public void Close(bool flush)
        {
            running = false;
            if (thread != null && thread != Thread.CurrentThread) thread.Join(500);
            lock (gate)
            {
                foreach (Conn c in byId.Values)
                {
                    if (flush && c.Open)
                        foreach (Outgoing o in c.Unacked.Values) Raw(o.Packet, c.Remote);
                    SendClose(c.Token, c.Remote, "", 2);
                }
                byId.Clear();
                byToken.Clear();
                socket?.Close();
            }
        }

        // ------------------------------------------------------------------ background thread

        void Loop()
        {
            var buffer = new byte[65536];
            long lastTick = 0;
            try
            {
                while (running)
                {
                    if (socket.Poll(10000, SelectMode.SelectRead))
                    {
                        EndPoint from = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                        int n = -1;
                        try { n = socket.ReceiveFrom(buffer, ref from); }
                        catch (SocketException) { } // a refused earlier send, or an oversized datagram: carry on
                        if (n >= 0) lock (gate) Handle(buffer, n, from);
                    }
                    long now = Now;
                    if (now - lastTick >= 10)
                    {
                        lastTick = now;
                        lock (gate) Tick(now);
                    }
                }
            }
            catch (ObjectDisposedException) { }
            catch (Exception e)
            {
                if (!running) return;
                running = false;
                events.Enqueue(new LinkEvent { Kind = LinkEventKind.Failure, Reason = e.Message });
            }
        }

        void Handle(byte[] b, int n, EndPoint from)
        {
            if (n < Header || b[0] != Magic || b[1] != Version) return;
            byte type = b[2];
            uint token = ReadU32(b, 3);
            if (!byToken.TryGetValue(token, out Conn c))
            {
                if (!server) return;
                if (type == TConnect && token != 0 && !closedTokens.Contains(token))
                {
                    c = new Conn { Id = nextId++, Token = token, Remote = from, Open = true, LastHeard = Now, LastSent = Now };
                    byToken[token] = c;
                    byId[c.Id] = c;
                    events.Enqueue(new LinkEvent { Kind = LinkEventKind.Connect, Id = c.Id });
                }
                else
                {
                    // A peer this side no longer knows (it restarted, or closed the connection):
                    // tell it, so it doesn't wait for the time-out.
                    if (type == TData || type == TPing) SendClose(token, from, "", 1);
                    return;
                }
            }
            if (server) c.Remote = from;
            c.LastHeard = Now;
            switch (type)
            {
                case TConnect:
                    if (server) Raw(Packet(TAccept, c.Token, Header), c.Remote);
                    break;
                case TAccept:
                    Opened(c);
                    break;
                case TData:
                    if (n < DataHeader) return;
                    Opened(c); // data can only come after the accept, even if the accept was lost
                    OnData(c, b, n);
                    break;
                case TAck:
                    if (n < Header + 1) return;
                    for (int i = 0, count = b[Header]; i < count && Header + 1 + i * 4 + 4 <= n; i++)
                        c.Unacked.Remove(ReadU32(b, Header + 1 + i * 4));
                    break;
                case TClose:
                    Drop(c, Encoding.UTF8.GetString(b, Header, n - Header), true);
                    break;
            }
        }

        void Opened(Conn c)
        {
            if (c.Open) return;
            c.Open = true;
            c.LastSent = Now;
            events.Enqueue(new LinkEvent { Kind = LinkEventKind.Connect, Id = c.Id });
        }

        void OnData(Conn c, byte[] b, int n)
        {
            byte flags = b[Header];
            uint seq = ReadU32(b, Header + 1);
            ushort index = ReadU16(b, Header + 5), count = Math.Max((ushort)1, ReadU16(b, Header + 7));
            if (index >= count) return;
            var chunk = new byte[n - DataHeader];
            Buffer.BlockCopy(b, DataHeader, chunk, 0, chunk.Length);

            if ((flags & FReliable) != 0)
            {
                if (seq >= c.Expected + Window) return; // too far ahead: not acknowledged, so it comes again
                var ack = Packet(TAck, c.Token, Header + 5);
                ack[Header] = 1;
                WriteU32(ack, Header + 1, seq);
                Raw(ack, c.Remote);
                c.LastSent = Now;
                if (seq < c.Expected || c.Early.ContainsKey(seq)) return; // a repeat
                c.Early[seq] = (index, count, chunk);
                while (c.Early.Remove(c.Expected, out var part))
                {
                    c.Expected++;
                    c.Parts.Add(part.chunk);
                    if (part.index != part.count - 1) continue;
                    Deliver(c, Concat(c.Parts));
                    c.Parts.Clear();
                }
                return;
            }

            bool sequenced = (flags & FSequenced) != 0;
            if (sequenced && seq <= c.LastUnreliable) return;
            if (count == 1)
            {
                if (sequenced) c.LastUnreliable = seq;
                Deliver(c, chunk);
                return;
            }
            if (c.Partial == null || c.PartialSeq != seq || c.Partial.Length != count)
            {
                if (sequenced && c.Partial != null && seq < c.PartialSeq) return;
                c.PartialSeq = seq;
                c.Partial = new byte[count][];
                c.PartialGot = 0;
            }
            if (c.Partial[index] != null) return;
            c.Partial[index] = chunk;
            if (++c.PartialGot < count) return;
            if (sequenced) c.LastUnreliable = seq;
            Deliver(c, Concat(c.Partial));
            c.Partial = null;
        }

        void Deliver(Conn c, byte[] message) => events.Enqueue(new LinkEvent { Kind = LinkEventKind.Data, Id = c.Id, Data = message });

        void Tick(long now)
        {
            List<Conn> dead = null;
            foreach (Conn c in byId.Values)
            {
                if (!c.Open)
                {
                    if (now - c.ConnectSentAt < connectTimeout) continue;
                    if (c.Attempts >= maxAttempts) (dead ??= new List<Conn>()).Add(c);
                    else SendConnect(c);
                    continue;
                }
                if (now - c.LastHeard >= disconnectTimeout) { (dead ??= new List<Conn>()).Add(c); continue; }
                foreach (Outgoing o in c.Unacked.Values)
                {
                    if (now - o.SentAt < ResendMs) continue;
                    Raw(o.Packet, c.Remote);
                    o.SentAt = now;
                    c.LastSent = now;
                }
                if (now - c.LastSent >= heartbeat)
                {
                    Raw(Packet(TPing, c.Token, Header), c.Remote);
                    c.LastSent = now;
                }
            }
            if (dead != null) foreach (Conn c in dead) Drop(c, null, true);
        }

        void SendConnect(Conn c)
        {
            c.Attempts++;
            c.ConnectSentAt = Now;
            Raw(Packet(TConnect, c.Token, Header), c.Remote);
        }

        void Drop(Conn c, string reason, bool notify)
        {
            byToken.Remove(c.Token);
            byId.Remove(c.Id);
            closedTokens.Add(c.Token);
            if (notify) events.Enqueue(new LinkEvent { Kind = LinkEventKind.Disconnect, Id = c.Id, Reason = reason });
        }

        void SendClose(uint token, EndPoint to, string reason, int times)
        {
            byte[] text = Encoding.UTF8.GetBytes(reason ?? "");
            int length = Math.Min(text.Length, MaxDatagram - Header);
            byte[] packet = Packet(TClose, token, Header + length);
            Buffer.BlockCopy(text, 0, packet, Header, length);
            for (int i = 0; i < times; i++) Raw(packet, to);
        }

        void Raw(byte[] packet, EndPoint to)
        {
            try { socket.SendTo(packet, to); }
            catch (SocketException) { } // unreachable right now: resends and the time-out take care of it
            catch (ObjectDisposedException) { }
        }

        static byte[] Packet(byte type, uint token, int length)
        {
            var p = new byte[length];
            p[0] = Magic;
            p[1] = Version;
            p[2] = type;
            WriteU32(p, 3, token);
            return p;
        }

        static byte[] Concat(IEnumerable<byte[]> parts)
        {
            int total = 0;
            foreach (byte[] p in parts) total += p.Length;
            var all = new byte[total];
            int at = 0;
            foreach (byte[] p in parts) { Buffer.BlockCopy(p, 0, all, at, p.Length); at += p.Length; }
            return all;
        }

        static void WriteU32(byte[] b, int at, uint v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24); }
        static void WriteU16(byte[] b, int at, ushort v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); }
        static uint ReadU32(byte[] b, int at) => (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24);
        static ushort ReadU16(byte[] b, int at) => (ushort)(b[at] | b[at + 1] << 8);
    }
}
