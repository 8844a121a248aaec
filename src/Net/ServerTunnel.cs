using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ElteRel.Net
{
    /// <summary>
    /// Plays over the ElteRel backend server instead of Unity Relay: the same
    /// transport, but its UDP datagrams are wrapped in server frames and carried
    /// through a relay.
    ///
    /// The transport itself is unchanged; it talks to a loopback socket here, and this
    /// class splices those datagrams to and from the relay.
    ///
    /// The order is:
    ///   1. Send requests to the relay over UDP, resent until answered.
    ///   2. Host asks to open a room and learns a 6-character code.
    ///   3. Guest asks to join by that code.
    ///   4. Only then does the transport start and start dialling, locally.
    /// </summary>
    public sealed class ServerTunnel : IDisposable
    {
        public const byte Version = 1;
        /// <summary>
        /// Fixed 32-byte request: 3 header bytes, an 8-byte nonce at bytes 3-10, the code at bytes
        /// 11-16, and zeros after that.
        /// </summary>
        public const int RequestSize = 32;
        const int Header = 3;            // two magic bytes + type

        /// <summary>The largest datagram payload carried in one frame.</summary>
        const int MaxPacket = 1500;
        /// <summary>
        /// One ASCII byte per character, both in requests and in the code read back from a reply.
        /// </summary>
        public const int CodeLength = 6;

        /// <summary>
        /// Also the receive timeout of both sockets, so each loop wakes at least every 500 ms to
        /// resend, send a keepalive or notice closing.
        /// </summary>
        const int RetryMs = 500;
        const int KeepaliveMs = 2000;

        const byte Magic0 = (byte)'P';
        const byte Magic1 = 1;
        const byte MsgData = (byte)'D';
        const byte MsgRpcError = (byte)'E';
        const byte MsgRpcResult = (byte)'G';
        const byte MsgRpcOk = (byte)'O';
        const byte MsgClosed = (byte)'X';
        const byte MsgPong = (byte)'F';
        const byte MsgPing = (byte)'K';
        const byte MsgLeave = (byte)'X';
        const byte MsgRpcHost = (byte)'H';
        const byte MsgRpcJoin = (byte)'J';
        const byte MsgRpcQuickMatch = (byte)'Q';

        // Why the relay refused, in the error reply's first byte after the nonce (0 = not given).
        public const byte ReasonNoRoom = 1;
        public const byte ReasonFull = 2;
        public const byte ReasonServerFull = 3;

        public sealed class RefusedException : Exception
        {
            public readonly byte Reason;
            public RefusedException(byte reason) : base(Explain(reason)) { Reason = reason; }
            static string Explain(byte reason) => reason switch
            {
                ReasonNoRoom => "No game found for that code. Check it; a code stops working when its host leaves.",
                ReasonFull => "That game already has two players.",
                ReasonServerFull => "The ElteRel server is full right now. Try again in a minute.",
                _ => $"The ElteRel server refused (reason {reason})."
            };
        }

        public readonly struct Seat
        {
            public readonly string Code;
            public readonly bool Host;
            public Seat(string code, bool host) { Code = code; Host = host; }
        }

        readonly Socket remote;              // UDP to the relay
        readonly IPEndPoint server;
        readonly object gate = new object();

        Socket local;                        // loopback, facing our own transport
        IPEndPoint localTarget;              // loopback port the transport listens on
        volatile bool closed;
        bool disposed;
        volatile bool closedByServer;

        // An opening request in flight: the last request frame, resent until answered.
        byte[] request;
        long nonce;
        TaskCompletionSource<Seat> pending;
        long lastSentTicks;
        /// <summary>
        /// -1 never equals a byte, so the host's first data frame always creates a fresh local
        /// socket.
        /// </summary>
        int generation = -1;

        public Seat Room { get; private set; }
        public int LocalPort { get; private set; }
        public bool ClosedByServer => closedByServer;

        public long PacketsUp, PacketsDown;

        public ServerTunnel(IPEndPoint server)
        {
            this.server = server;
            remote = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IgnoreConnectionResets(remote);
            // connect() so the kernel filters to the server and datagrams don't need sendto.
            remote.Connect(server);
            remote.ReceiveTimeout = RetryMs;
            new Thread(RemoteLoop) { IsBackground = true, Name = "ElteRel server tunnel (remote)" }.Start();
            new Thread(LocalLoop) { IsBackground = true, Name = "ElteRel server tunnel (local)" }.Start();
        }

        /// <summary>Ask the server to open a room. The transport starts dialling only once the code exists.</summary>
        public Task<Seat> HostAsync() => Request(MsgRpcHost, null);

        public Task<Seat> JoinAsync(string code) => Request(MsgRpcJoin, code);

        public Task<Seat> QuickMatchAsync() => Request(MsgRpcQuickMatch, null);

        Task<Seat> Request(byte kind, string code)
        {
            var frame = new byte[RequestSize];
            frame[0] = Magic0;
            frame[1] = Magic1;
            frame[2] = kind;
            // The reply must echo this nonce, so answers to an earlier request are ignored.
            long n = DateTime.UtcNow.Ticks ^ ((long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 20);
            BitConverter.GetBytes(n).CopyTo(frame, 3);
            if (code != null)
            {
                // A shorter code leaves zero bytes behind it; a longer one is cut to 6 characters.
                for (int i = 0; i < CodeLength && i < code.Length; i++) frame[11 + i] = (byte)code[i];
            }

            // Continuations don't run inline on the receive thread that completes the task.
            var tcs = new TaskCompletionSource<Seat>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only one request is tracked. A newer one replaces the nonce and task of the older
            // one, and replies to the older one no longer match.
            lock (gate)
            {
                nonce = n;
                request = frame;
                pending = tcs;
            }
            // This is only the first send; RemoteLoop resends every 500 ms until a matching reply
            // clears request.
            SendRemote(frame, frame.Length);
            return tcs.Task;
        }

        /// <summary>The host's own transport already owns a port; its bytes go there.</summary>
        public void ForwardToHost(int port)
        {
            // The host's local socket is created when data arrives (see the generation check);
            // only the target is fixed here.
            lock (gate) localTarget = new IPEndPoint(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The guest's transport dials instead: open our loopback port up front so its
        /// address is what the transport dials, then forward whatever the relay sends
        /// to wherever the transport's own socket turns out to be.
        /// </summary>
        public void OpenGuestPort()
        {
            lock (gate)
            {
                // The socket exists before the guest's transport dials, so LocalPort can be passed
                // to it.
                local = NewLocalSocket();
                LocalPort = ((IPEndPoint)local.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// A free loopback port, for the host's transport to bind.
        /// </summary>
        public static ushort FreeLocalPort()
        {
            // The port is released when the socket is disposed, so it is free on return but not
            // reserved.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return (ushort)((IPEndPoint)socket.LocalEndPoint).Port;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // The pending request is cancelled at once, so callers don't wait for the deferred
            // shutdown.
            lock (gate) pending?.TrySetCanceled();
            // Best-effort goodbye, so the relay frees the room now rather than idling
            // it out; then stop.
            _ = Task.Run(async () =>
            {
                await Task.Delay(300);
                SendRemote(new[] { Magic0, Magic1, MsgLeave }, 3);
                // The loops keep running until this is set; they exit on their next wake.
                closed = true;
                lock (gate)
                {
                    local?.Close();
                    local = null;
                }
                remote.Close();
            });
        }

        void RemoteLoop()
        {
            var buf = new byte[MaxPacket + 64];
            while (!closed)
            {
                int n;
                // A receive timeout arrives as SocketException and counts as no packet, so resends
                // and keepalives still run.
                try { n = remote.Receive(buf); }
                catch (SocketException) { n = 0; }
                catch (ObjectDisposedException) { break; }

                if (n >= Header && buf[0] == Magic0 && buf[1] == Magic1)
                {
                    try { OnServerPacket(buf, n); }
                    catch (Exception e) { Debug.LogWarning($"[ElteRel][Server] {e.Message}"); }
                }
                ResendOrKeepAlive();
            }
        }

        void OnServerPacket(byte[] buf, int n)
        {
            switch (buf[2])
            {
                case MsgData:
                {
                    // Byte 3 is the generation and the payload starts at byte 4: a 104-byte frame
                    // forwards 100 bytes.
                    if (n < Header + 1) return;
                    Interlocked.Increment(ref PacketsDown);
                    Socket dest;
                    IPEndPoint target;
                    lock (gate)
                    {
                        // A new generation means the transport behind us is a fresh one:
                        // a connect already in flight on the old socket must not be
                        // answered onto the new one.
                        if (Room.Host && buf[3] != generation)
                        {
                            generation = buf[3];
                            local?.Close();
                            local = NewLocalSocket();
                        }
                        dest = local;
                        target = localTarget;
                    }
                    if (dest == null || target == null) return;    // transport not listening yet
                    // A failed loopback send loses only this datagram; the loop carries on.
                    try { dest.SendTo(buf, Header + 1, n - Header - 1, SocketFlags.None, target); }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                    break;
                }

                case MsgRpcResult:
                case MsgRpcError:
                case MsgRpcOk:
                {
                    // The nonce echo occupies bytes 3-10, so anything shorter is dropped.
                    if (n < Header + 8) return;
                    long echo = BitConverter.ToInt64(buf, Header);
                    TaskCompletionSource<Seat> tcs;
                    lock (gate)
                    {
                        if (pending == null || echo != nonce) return;
                        tcs = pending;
                        pending = null;
                        request = null;
                        // Room is set only from non-error replies carrying the 6 code bytes at
                        // 11-16; Host is true only for MsgRpcOk.
                        if (buf[2] != MsgRpcError && n >= Header + 8 + CodeLength)
                            Room = new Seat(Encoding.ASCII.GetString(buf, Header + 8, CodeLength), buf[2] == MsgRpcOk);
                    }
                    if (buf[2] == MsgRpcError)
                        tcs.TrySetException(new RefusedException(n > Header + 8 ? buf[Header + 8] : (byte)0));
                    else if (n >= Header + 8 + CodeLength)
                        tcs.TrySetResult(Room);
                    break;
                }

                case MsgClosed:
                    closedByServer = true;
                    break;

                case MsgPong:
                    // Keepalive answer; nothing to do.
                    break;
            }
        }

        void ResendOrKeepAlive()
        {
            byte[] req;
            lock (gate) req = request;
            // Measured from the last successful send of any kind, so outgoing data also postpones
            // resends and keepalives.
            long sinceGap = (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastSentTicks)) / TimeSpan.TicksPerMillisecond;
            if (req != null && sinceGap >= RetryMs) SendRemote(req, req.Length);
            else if (req == null && Room.Code != null && sinceGap >= KeepaliveMs)
                SendRemote(new[] { Magic0, Magic1, MsgPing }, 3);
        }

        void LocalLoop()
        {
            // Packets from our own transport, framed and shipped through the server.
            var frame = new byte[MaxPacket + Header];
            frame[0] = Magic0;
            frame[1] = Magic1;
            frame[2] = MsgData;

            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (!closed)
            {
                Socket sock;
                lock (gate) sock = local;
                // The host has no socket before its first data frame, and the guest none before
                // OpenGuestPort; poll every 5 ms until then.
                if (sock == null) { Thread.Sleep(5); continue; }

                int n;
                try { n = sock.ReceiveFrom(frame, Header, frame.Length - Header, SocketFlags.None, ref from); }
                catch (SocketException) { continue; }          // ConnectionReset: an earlier send was refused; carry on
                catch (ObjectDisposedException) { continue; }

                if (!Room.Host)
                {
                    // The guest's transport is wherever its packets come from; the
                    // host's target was set by ForwardToHost.
                    lock (gate) localTarget = (IPEndPoint)from;
                }
                Interlocked.Increment(ref PacketsUp);
                // A 200-byte datagram goes out as a 203-byte frame.
                SendRemote(frame, n + Header);
            }
        }

        void SendRemote(byte[] data, int length)
        {
            try
            {
                remote.Send(data, 0, length, SocketFlags.None);
                // Updated only after a send succeeds.
                Interlocked.Exchange(ref lastSentTicks, DateTime.UtcNow.Ticks);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        static Socket NewLocalSocket()
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IgnoreConnectionResets(socket);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // The timeout lets LocalLoop re-check closed and pick up a replaced socket.
            socket.ReceiveTimeout = RetryMs;
            return socket;
        }

        static void IgnoreConnectionResets(Socket s)
        {
            // Windows reports ICMP port-unreachable on a UDP socket as ConnectionReset.
            if (Application.platform != RuntimePlatform.WindowsPlayer &&
                Application.platform != RuntimePlatform.WindowsEditor) return;
            // A failure to apply the setting is ignored; the receive loops also catch
            // SocketException.
            try { s.IOControl(-1744830452, new byte[] { 0, 0, 0, 0 }, null); } catch (Exception) { }
        }

        /// <summary>Parse "host:port" (bracketed for IPv6) and resolve the host. Throws on junk.</summary>
        public static async Task<IPEndPoint> ResolveAsync(string address)
        {
            if (!NetSession.TryParseLanAddress(address, out string host, out ushort port))
                throw new FormatException($"\"{address}\" isn't a server address.");
            // An IP literal skips DNS.
            if (IPAddress.TryParse(host, out var ip)) return new IPEndPoint(ip, port);
            var addresses = await Dns.GetHostAddressesAsync(host);
            // The relay is reached over IPv4; "localhost" may resolve to ::1 first.
            var v4 = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork)
                     ?? throw new SocketException((int)SocketError.HostNotFound);
            return new IPEndPoint(v4, port);
        }
    }
}
