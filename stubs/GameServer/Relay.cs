// Stand-in for the game's server (not the real one): the UDP room relay that src/Net/ServerTunnel.cs speaks.
//
// Every frame starts 'P', 1, type.
//   client -> server, 32 bytes: 'H' host, 'J' join, 'Q' quick match; bytes 3-10 a nonce (echoed back),
//     bytes 11-16 the room code in ASCII (join only, zero-padded).
//   server -> client: 'O' you host / 'G' you are the guest: nonce, then the 6-byte code (17 bytes);
//     'E' refused: nonce, then the reason (1 no such room, 2 room full, 3 server full).
//   'D' data: from a client the payload follows the 3 header bytes; to a client byte 3 is the room's
//     generation (it changes whenever a new guest takes the seat) and the payload follows it.
//   'K' keep-alive, answered 'F'. 'X' from a client: it leaves; to a client: its room is closed.
// A resent request (same sender, same nonce) is acted on once and gets the same answer again.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ElteRel.GameServer
{
    public sealed class Relay
    {
        const byte Magic0 = (byte)'P', Magic1 = 1;
        const int CodeLength = 6;
        const int MaxRooms = 1000;
        /// <summary>A seat not heard from for this long is freed (clients send a keep-alive every 2 s).</summary>
        static readonly TimeSpan SeatTimeout = TimeSpan.FromSeconds(10);
        const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        sealed class Room
        {
            public string Code;
            public bool Quick;
            public IPEndPoint Host, Guest;
            public byte Generation;
        }

        sealed class Seat
        {
            public Room Room;
            public bool IsHost;
            public DateTime Heard;
            public long LastNonce;
            public byte[] LastReply;
        }

        readonly UdpClient socket;
        readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        readonly Dictionary<IPEndPoint, Seat> seats = new Dictionary<IPEndPoint, Seat>();
        // Answers to requests that opened no seat (refusals), so a resend gets the same refusal.
        readonly Dictionary<IPEndPoint, (long nonce, byte[] reply, DateTime at)> refused = new Dictionary<IPEndPoint, (long, byte[], DateTime)>();
        DateTime lastSweep = DateTime.UtcNow;

        public Relay(UdpClient socket)
        {
            this.socket = socket;
            socket.Client.ReceiveTimeout = 1000;
        }

        public void Run()
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] frame = null;
                try { frame = socket.Receive(ref from); }
                catch (SocketException) { }        // timeout, or an ICMP error from an earlier send
                catch (ObjectDisposedException) { return; }
                try
                {
                    if (frame != null && frame.Length >= 3 && frame[0] == Magic0 && frame[1] == Magic1)
                        OnFrame(frame, from);
                    if (DateTime.UtcNow - lastSweep > TimeSpan.FromSeconds(1)) Sweep();
                }
                catch (Exception e) { Console.Error.WriteLine("[relay] " + e.Message); }
            }
        }

        void OnFrame(byte[] frame, IPEndPoint from)
        {
            seats.TryGetValue(from, out Seat seat);
            if (seat != null) seat.Heard = DateTime.UtcNow;
            switch ((char)frame[2])
            {
                case 'H': case 'J': case 'Q':
                    if (frame.Length >= 11) OnRequest(frame, from, seat);
                    break;
                case 'D':
                    if (seat == null) { Send(Closed(), from); break; }   // its room is gone
                    Forward(seat, frame);
                    break;
                case 'K':
                    Send(seat == null ? Closed() : new[] { Magic0, Magic1, (byte)'F' }, from);
                    break;
                case 'X':
                    if (seat != null) Leave(from, seat);
                    break;
            }
        }

        void OnRequest(byte[] frame, IPEndPoint from, Seat seat)
        {
            long nonce = BitConverter.ToInt64(frame, 3);
            // A resend of what was already answered: the same answer, nothing done twice.
            if (seat != null && seat.LastNonce == nonce && seat.LastReply != null) { Send(seat.LastReply, from); return; }
            if (refused.TryGetValue(from, out var r) && r.nonce == nonce) { Send(r.reply, from); return; }

            // A new request from a seated sender replaces its old seat.
            if (seat != null) Leave(from, seat);
            byte[] reply;
            Room room;
            bool host;
            switch ((char)frame[2])
            {
                case 'J':
                {
                    string code = ReadCode(frame);
                    if (!rooms.TryGetValue(code, out room)) { Refuse(from, nonce, 1); return; }
                    if (room.Guest != null) { Refuse(from, nonce, 2); return; }
                    host = false;
                    break;
                }
                case 'Q':
                    room = null;
                    foreach (Room candidate in rooms.Values)
                        if (candidate.Quick && candidate.Guest == null) { room = candidate; break; }
                    host = room == null;
                    if (host && (room = NewRoom(quick: true)) == null) { Refuse(from, nonce, 3); return; }
                    break;
                default:
                    host = true;
                    if ((room = NewRoom(quick: false)) == null) { Refuse(from, nonce, 3); return; }
                    break;
            }
            if (host) room.Host = from;
            else
            {
                room.Guest = from;
                // The host's tunnel opens a fresh loopback socket when this changes, so its transport
                // sees the new guest as a new client.
                room.Generation++;
            }
            reply = new byte[3 + 8 + CodeLength];
            reply[0] = Magic0; reply[1] = Magic1; reply[2] = (byte)(host ? 'O' : 'G');
            BitConverter.GetBytes(nonce).CopyTo(reply, 3);
            Encoding.ASCII.GetBytes(room.Code).CopyTo(reply, 11);
            seats[from] = new Seat { Room = room, IsHost = host, Heard = DateTime.UtcNow, LastNonce = nonce, LastReply = reply };
            refused.Remove(from);
            Console.WriteLine("[relay] " + from + (host ? " hosts " : " joins ") + room.Code + (room.Quick ? " (quick match)" : ""));
            Send(reply, from);
        }

        void Refuse(IPEndPoint to, long nonce, byte reason)
        {
            var reply = new byte[3 + 8 + 1];
            reply[0] = Magic0; reply[1] = Magic1; reply[2] = (byte)'E';
            BitConverter.GetBytes(nonce).CopyTo(reply, 3);
            reply[11] = reason;
            refused[to] = (nonce, reply, DateTime.UtcNow);
            Send(reply, to);
        }

        static string ReadCode(byte[] frame)
        {
            var code = new StringBuilder();
            for (int i = 11; i < 11 + CodeLength && i < frame.Length && frame[i] != 0; i++) code.Append((char)frame[i]);
            return code.ToString().ToUpperInvariant();
        }

        Room NewRoom(bool quick)
        {
            if (rooms.Count >= MaxRooms) return null;
            string code;
            do
            {
                var chars = new char[CodeLength];
                for (int i = 0; i < CodeLength; i++) chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
                code = new string(chars);
            } while (rooms.ContainsKey(code));
            var room = new Room { Code = code, Quick = quick };
            rooms[code] = room;
            return room;
        }

        void Forward(Seat seat, byte[] frame)
        {
            IPEndPoint to = seat.IsHost ? seat.Room.Guest : seat.Room.Host;
            if (to == null) return;                              // nobody on the other seat yet
            var data = new byte[frame.Length + 1];
            data[0] = Magic0; data[1] = Magic1; data[2] = (byte)'D';
            data[3] = seat.Room.Generation;
            Buffer.BlockCopy(frame, 3, data, 4, frame.Length - 3);
            Send(data, to);
        }

        /// <summary>The host leaving closes the room and tells the guest; a guest leaving frees its seat, and
        /// the code keeps working for the host.</summary>
        void Leave(IPEndPoint who, Seat seat)
        {
            seats.Remove(who);
            Room room = seat.Room;
            if (seat.IsHost)
            {
                rooms.Remove(room.Code);
                if (room.Guest != null)
                {
                    seats.Remove(room.Guest);
                    Send(Closed(), room.Guest);
                }
                Console.WriteLine("[relay] room " + room.Code + " closed");
            }
            else if (Equals(room.Guest, who))
            {
                room.Guest = null;
                Console.WriteLine("[relay] guest left " + room.Code);
            }
        }

        void Sweep()
        {
            DateTime now = DateTime.UtcNow;
            lastSweep = now;
            var stale = new List<KeyValuePair<IPEndPoint, Seat>>();
            foreach (var pair in seats)
                if (now - pair.Value.Heard > SeatTimeout) stale.Add(pair);
            foreach (var pair in stale)
                if (seats.ContainsKey(pair.Key)) Leave(pair.Key, pair.Value);
            var old = new List<IPEndPoint>();
            foreach (var pair in refused)
                if (now - pair.Value.at > TimeSpan.FromSeconds(30)) old.Add(pair.Key);
            foreach (var endpoint in old) refused.Remove(endpoint);
        }

        static byte[] Closed() => new[] { Magic0, Magic1, (byte)'X' };

        void Send(byte[] data, IPEndPoint to)
        {
            try { socket.Send(data, data.Length, to); }
            catch (SocketException) { }
        }
    }
}
