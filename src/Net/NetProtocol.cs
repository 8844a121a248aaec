/*
 * Turns each multiplayer message into a byte array and back, and builds a text fingerprint of game
 * state for comparing peers. Encoders run a body against a BinaryWriter through Write. Decoders
 * run through Read, which turns stream, argument and format failures into InvalidDataException and
 * refuses any bytes left unread, so every decoder must read exactly the fields its encoder wrote,
 * in the same order. Readers check counts, player seats, enum values and numeric ranges field by
 * field and throw on most bad values, while a few fields (map id, some floats, difficulty) are
 * clamped or reset instead. Digest rounds ball positions so that two peers whose simulations match
 * produce identical strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Game.Rules;
using ElteRel.Game.Stage;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Net
{
    /// <summary>
    /// The wire contract between clients: message names, payload codecs and
    /// the state digest used by the desync guard.
    /// </summary>
    public static class NetProtocol
    {
        /// <summary>Bumped on any incompatible payload change.</summary>
        public const int Version = 7;

        // Message ids.
        public const string Hello    = "ps.hello";    // client → host: {version, name, devMode, loadout}
        public const string Welcome  = "ps.welcome";  // host → client: {matchId, names, players}
        public const string Start    = "ps.start";    // host → all: {matchId, game, seed, firstBreaker}
        public const string Ready    = "ps.ready";    // client → host: scene loaded
        public const string State    = "ps.state";    // host → client: full RemoteMatchState + fx events
        public const string Balls    = "ps.balls";    // host → client: live ball poses + fx events during a shot
        public const string Shot     = "ps.shot";     // client → host: one RemoteShotRequest
        public const string Decision = "ps.decision"; // client → host: chosen option for the active decision
        public const string Rematch  = "ps.rematch";  // either → host: ask for another game
        public const string Reject   = "ps.reject";   // host → one player: request refused (reason)
        public const string Bye      = "ps.bye";      // either: leaving / abandoning
        public const string Emote    = "ps.emote";    // either → all: a quick emote id
        public const string Fx       = "ps.fx";       // host → all: a one-shot effect event id
        public const string AbilityRequest = "ps.abreq"; // spotter → host: use the ability
        public const string AbilitySync    = "ps.absync"; // host → all: authoritative ability state

        /// <summary>Upper bound on an effect-event id string.</summary>
        public const int MaxEffectId = 48;
        // Collection bounds for attacker-supplied data: a malicious peer can't exhaust memory.
        public const int MaxString = 512;
        /// <summary>
        /// Caps the event lists of FxEvent and ability payloads: encoders drop entries past 64 and
        /// decoders reject a larger count, and the limit fits in the single count byte that
        /// precedes each list.
        /// </summary>
        public const int MaxEvents = 64;

        // ----- framing ------------------------------------------------------------------------

        private static byte[] Write(Action<BinaryWriter> body)
        {
            // Starts with 256 bytes of capacity; the stream grows as needed, so larger payloads
            // still fit.
            using var ms = new MemoryStream(256);
            // The writer is disposed, which flushes its buffer, before ToArray runs; leaveOpen
            // keeps the MemoryStream usable for that call, and its own using disposes it
            // afterward.
            using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true)) body(w);
            return ms.ToArray();
        }

        /// <summary>
        /// Runs one decoder body over the bytes and maps any read or validation failure to
        /// InvalidDataException, so callers handle a single exception type for malformed input.
        /// </summary>
        private static T Read<T>(byte[] data, Func<BinaryReader, T> body)
        {
            // A null array is rejected up front; an empty array reaches the body and fails as a
            // truncated message on its first read.
            if (data == null) throw new InvalidDataException("empty message");
            try
            {
                using var ms = new MemoryStream(data, writable: false);
                using var r = new BinaryReader(ms, System.Text.Encoding.UTF8);
                T value = body(r);
                // Every decoder must consume the whole message: a payload with even one extra byte
                // is refused, so encoder and decoder field lists have to stay in step.
                if (ms.Position != ms.Length) throw new InvalidDataException("trailing bytes");
                return value;
            }
            catch (EndOfStreamException) { throw new InvalidDataException("truncated message"); }
            catch (IOException ex)       { throw new InvalidDataException(ex.Message); }
            catch (ArgumentException ex) { throw new InvalidDataException(ex.Message); }
            catch (FormatException ex)   { throw new InvalidDataException(ex.Message); }
        }

        /// <summary>
        /// BinaryWriter writes a length prefix and then the UTF-8 bytes; null is sent as an empty
        /// string and text past 512 characters is cut, so the reader's length check does not fire
        /// for strings from this encoder.
        /// </summary>
        private static void Str(BinaryWriter w, string s) => w.Write(Clip(s ?? "", MaxString));

        private static string Str(BinaryReader r)
        {
            string s = r.ReadString();
            // The length is checked in characters after reading, and an over-long string throws
            // rather than being trimmed.
            if (s.Length > MaxString) throw new InvalidDataException("string too long");
            return s;
        }

        /// <summary>Trims to at most <paramref name="max"/> characters.</summary>
        private static string Clip(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

        /// <summary>
        /// Used for every float read from the wire, because NaN or infinity would spread through
        /// physics and layout; writers send floats unchecked.
        /// </summary>
        private static float Finite(BinaryReader r)
        {
            float v = r.ReadSingle();
            if (!float.IsFinite(v)) throw new InvalidDataException("non-finite number");
            return v;
        }

        private static void Vec(BinaryWriter w, Vector2 v) { w.Write(v.x); w.Write(v.y); }
        /// <summary>
        /// C# evaluates arguments left to right, so x is read before y, matching the write order.
        /// </summary>
        private static Vector2 Vec(BinaryReader r) => new Vector2(Finite(r), Finite(r));

        /// <summary>
        /// Bounds are inclusive: Range(r, 0, 1) accepts 0 and 1 and throws on 2 or -1.
        /// </summary>
        private static int Range(BinaryReader r, int min, int max)
        {
            int v = r.ReadInt32();
            if (v < min || v > max) throw new InvalidDataException($"value {v} out of range");
            return v;
        }

        /// <summary>
        /// A player's loadout as catalog ids.
        /// </summary>
        public struct LoadoutIds
        {
            public string Cue, Chalk, Ability;
        }

        /// <summary>
        /// Both overloads share the order cue, chalk, ability, each as a clipped string.
        /// </summary>
        private static void Ids(BinaryWriter w, LoadoutIds l) { Str(w, l.Cue); Str(w, l.Chalk); Str(w, l.Ability); }
        private static LoadoutIds Ids(BinaryReader r) => new LoadoutIds { Cue = Str(r), Chalk = Str(r), Ability = Str(r) };

        // ----- payloads -----------------------------------------------------------------------

        public struct HelloMsg { public int Version; public string Name, PlayerId; public bool DevMode; public LoadoutIds Loadout; }
        /// <summary>
        /// Carries what a guest needs to begin a game; its wire order differs from this field order
        /// and is fixed by Encode(StartMsg).
        /// </summary>
        public struct StartMsg
        {
            public string MatchId;
            public int Game, Seed, FirstBreaker;
            public string HostName, GuestName;
            public LoadoutIds HostLoadout;
            public string MapId;
            public FriendDifficulty Difficulty;
        }
        public struct WelcomeMsg
        {
            public string MatchId, HostName, GuestName;
            public int Players;
            public string MapId;
            public FriendDifficulty Difficulty;
        }
        /// <summary>
        /// On the wire, the event list and Time follow the ball array.
        /// </summary>
        public struct StateMsg { public RemoteMatchState State; public float Time; public List<FxEvent> Events; }
        public struct BallsMsg { public int StateSequence, Sequence; public float Time; public BallState[] Balls; public List<FxEvent> Events; }
        public struct DecisionMsg { public int Player; public string Option; }
        public struct EmoteMsg { public int Player; public byte Emote; public int Sequence; }
        public struct FxMsg { public int EventId, Player; public string Effect; }
        /// <summary>
        /// Player is sent as one byte and must decode to 0 or 1.
        /// </summary>
        public struct AbilityRequestMsg
        {
            public int Id;
            public int Player;
            public RemoteAbilityAction Action;
            public Vector2 Spot;
        }

        /// <summary>
        /// One entry per seat; AbilitySync carries at most two.
        /// </summary>
        public struct AbilitySeat
        {
            public int CooldownShots, Uses;
            public bool Armed, Sealed, SealPending;
            public float ActiveSecondsLeft;
        }

        public struct AbilitySyncMsg
        {
            public int Sequence, Game, Handled;
            public AbilitySeat[] Seats;
            public byte HolePhase;
            public int HolePlayer;
            public Vector2 HoleFrom, Hole, HoleTo;
            public bool Fire;
            public Vector2 FireCenter;
            public float FireRadius;
            public int FireSeed;
            public string FireAbility;
            public int FreezeOwner;
            public List<AbilityEventMsg> Events;
        }

        public struct AbilityEventMsg
        {
            public byte Kind;
            public int Player, Other;
            public string Ability;
        }

        /// <summary>
        /// Wire order is version, name, dev mode, player id, loadout, not the declaration order,
        /// and DecodeHello reads the same order. The version number is not compared here.
        /// </summary>
        public static byte[] Encode(HelloMsg m) => Write(w => { w.Write(m.Version); Str(w, m.Name); w.Write(m.DevMode); Str(w, m.PlayerId); Ids(w, m.Loadout); });
        public static HelloMsg DecodeHello(byte[] d) => Read(d, r => new HelloMsg { Version = r.ReadInt32(), Name = Str(r), DevMode = r.ReadBoolean(), PlayerId = Str(r), Loadout = Ids(r) });

        public static byte[] Encode(AbilityRequestMsg m) => Write(w => { w.Write(m.Id); w.Write((byte)m.Player); w.Write((byte)m.Action); Vec(w, m.Spot); });
        public static AbilityRequestMsg DecodeAbilityRequest(byte[] d) => Read(d, r =>
        {
            // Player is read as an unsigned byte, so only the upper bound needs checking; the
            // action byte is cast first and then tested against the enum's defined values.
            var m = new AbilityRequestMsg { Id = r.ReadInt32(), Player = r.ReadByte(), Action = (RemoteAbilityAction)r.ReadByte(), Spot = Vec(r) };
            if (m.Player > 1) throw new InvalidDataException("bad player");
            if (!Enum.IsDefined(typeof(RemoteAbilityAction), m.Action)) throw new InvalidDataException("bad ability action");
            return m;
        });

        public static byte[] Encode(AbilitySyncMsg m) => Write(w =>
        {
            w.Write(m.Sequence); w.Write(m.Game); w.Write(m.Handled);
            // At most two seats are written, and a null array writes a count of zero.
            var seats = Math.Min(m.Seats?.Length ?? 0, 2);
            w.Write((byte)seats);
            for (int i = 0; i < seats; i++)
            {
                var s = m.Seats[i];
                w.Write(s.CooldownShots); w.Write(s.Uses); w.Write(s.Armed); w.Write(s.Sealed); w.Write(s.SealPending); w.Write(s.ActiveSecondsLeft);
            }
            // HolePlayer and FreezeOwner go out as signed bytes, so -1 survives the round trip.
            w.Write(m.HolePhase); w.Write((sbyte)m.HolePlayer); Vec(w, m.HoleFrom); Vec(w, m.Hole); Vec(w, m.HoleTo);
            w.Write(m.Fire); Vec(w, m.FireCenter); w.Write(m.FireRadius); w.Write(m.FireSeed); Str(w, m.FireAbility); w.Write((sbyte)m.FreezeOwner);
            // Events past MaxEvents are dropped without notice, keeping the count within the
            // decoder's limit.
            int events = Math.Min(m.Events?.Count ?? 0, MaxEvents);
            w.Write((byte)events);
            for (int i = 0; i < events; i++)
            {
                var e = m.Events[i];
                w.Write(e.Kind); w.Write((sbyte)e.Player); w.Write((sbyte)e.Other); Str(w, e.Ability);
            }
        });
        public static AbilitySyncMsg DecodeAbilitySync(byte[] d) => Read(d, r =>
        {
            var m = new AbilitySyncMsg { Sequence = r.ReadInt32(), Game = r.ReadInt32(), Handled = r.ReadInt32() };
            int seats = r.ReadByte();
            // More than two seats throws before any array is allocated.
            if (seats > 2) throw new InvalidDataException("too many seats");
            m.Seats = new AbilitySeat[seats];
            // Counters outside their ranges throw, but ActiveSecondsLeft is clamped into 0 to 600
            // instead; a sent 900.5 decodes as 600.
            for (int i = 0; i < seats; i++) m.Seats[i] = new AbilitySeat { CooldownShots = Range(r, 0, 1000), Uses = Range(r, 0, 100000), Armed = r.ReadBoolean(), Sealed = r.ReadBoolean(), SealPending = r.ReadBoolean(), ActiveSecondsLeft = Mathf.Clamp(Finite(r), 0f, 600f) };
            // Phases 0 through 4 are accepted; anything higher rejects the message.
            m.HolePhase = r.ReadByte(); if (m.HolePhase > 4) throw new InvalidDataException("bad black hole phase");
            m.HolePlayer = r.ReadSByte(); m.HoleFrom = Vec(r); m.Hole = Vec(r); m.HoleTo = Vec(r);
            // FireRadius is clamped rather than rejected, so 7.2 arrives as 5; FireSeed takes any
            // int.
            m.Fire = r.ReadBoolean(); m.FireCenter = Vec(r); m.FireRadius = Mathf.Clamp(Finite(r), 0f, 5f); m.FireSeed = r.ReadInt32(); m.FireAbility = Str(r); m.FreezeOwner = r.ReadSByte();
            // The player checks run after both fields are read, but a bad value still discards the
            // whole message.
            if (m.HolePlayer < -1 || m.HolePlayer > 1 || m.FreezeOwner < -1 || m.FreezeOwner > 1) throw new InvalidDataException("bad player");
            int events = r.ReadByte();
            if (events > MaxEvents) throw new InvalidDataException("too many events");
            m.Events = new List<AbilityEventMsg>(events);
            for (int i = 0; i < events; i++)
            {
                // Kind is not checked against any set; only the two player fields are bounded to
                // -1 through 1.
                var e = new AbilityEventMsg { Kind = r.ReadByte(), Player = r.ReadSByte(), Other = r.ReadSByte(), Ability = Str(r) };
                if (e.Player < -1 || e.Player > 1 || e.Other < -1 || e.Other > 1) throw new InvalidDataException("bad player");
                m.Events.Add(e);
            }
            return m;
        });
        public static byte[] Encode(EmoteMsg m) => Write(w => { w.Write((byte)m.Player); w.Write(m.Emote); w.Write(m.Sequence); });
        /// <summary>
        /// Zero or negative sequences are refused, as is a seat above 1; the emote byte itself is
        /// taken as sent.
        /// </summary>
        public static EmoteMsg DecodeEmote(byte[] d) => Read(d, r => { var m = new EmoteMsg { Player = r.ReadByte(), Emote = r.ReadByte(), Sequence = r.ReadInt32() }; if (m.Player > 1) throw new InvalidDataException("bad player"); if (m.Sequence <= 0) throw new InvalidDataException("bad sequence"); return m; });

        public static byte[] Encode(FxMsg m) => Write(w => { w.Write(m.EventId); w.Write((byte)m.Player); Str(w, m.Effect); });
        public static FxMsg DecodeFx(byte[] d) => Read(d, r =>
        {
            var m = new FxMsg { EventId = r.ReadInt32(), Player = r.ReadByte(), Effect = Str(r) };
            if (m.Player > 1) throw new InvalidDataException("bad player");
            // The effect id must be non-empty and at most 48 characters, tighter than the
            // 512-character general string cap.
            if (string.IsNullOrEmpty(m.Effect) || m.Effect.Length > MaxEffectId) throw new InvalidDataException("bad effect id");
            return m;
        });

        /// <summary>
        /// A null map id goes out as empty, and the difficulty is narrowed to one byte.
        /// </summary>
        public static byte[] Encode(WelcomeMsg m) => Write(w => { Str(w, m.MatchId); Str(w, m.HostName); Str(w, m.GuestName); w.Write(m.Players); Str(w, m.MapId ?? ""); w.Write((byte)m.Difficulty); });
        /// <summary>
        /// Player count must be 0 through 8; the map id goes through MapIdOf, and the difficulty
        /// byte passes through FriendDifficultyRules.Sanitize instead of being rejected here.
        /// </summary>
        public static WelcomeMsg DecodeWelcome(byte[] d) => Read(d, r => new WelcomeMsg { MatchId = Str(r), HostName = Str(r), GuestName = Str(r), Players = Range(r, 0, 8), MapId = MapIdOf(r), Difficulty = FriendDifficultyRules.Sanitize(r.ReadByte()) });

        public static byte[] Encode(StartMsg m) => Write(w => { Str(w, m.MatchId); w.Write(m.Game); w.Write(m.Seed); w.Write(m.FirstBreaker); Str(w, m.HostName); Str(w, m.GuestName); Ids(w, m.HostLoadout); Str(w, m.MapId ?? ""); w.Write((byte)m.Difficulty); });
        /// <summary>
        /// Game must be non-negative and FirstBreaker 0 or 1; Seed takes any int.
        /// </summary>
        public static StartMsg DecodeStart(byte[] d) => Read(d, r => new StartMsg { MatchId = Str(r), Game = Range(r, 0, int.MaxValue), Seed = r.ReadInt32(), FirstBreaker = Range(r, 0, 1), HostName = Str(r), GuestName = Str(r), HostLoadout = Ids(r), MapId = MapIdOf(r), Difficulty = FriendDifficultyRules.Sanitize(r.ReadByte()) });

        /// <summary>A host's map id travels to the guest; anything but lowercase letters, digits and '_' decays to "".</summary>
        private static string MapIdOf(BinaryReader r)
        {
            string s = Str(r);
            // More than 32 characters decays to empty, even though Str itself allows 512.
            if (s.Length > 32) return "";
            // Example: "pool_2" passes, while "Pool_2" and "pool-2" both return "" because of the
            // capital and the dash.
            foreach (char c in s) if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_') return "";
            return s;
        }

        /// <summary>
        /// Single-value messages carry just one int or one string under the same framing, so the
        /// trailing-byte check still applies.
        /// </summary>
        public static byte[] EncodeInt(int value) => Write(w => w.Write(value));
        public static int DecodeInt(byte[] d) => Read(d, r => r.ReadInt32());
        public static byte[] EncodeText(string text) => Write(w => Str(w, text));
        public static string DecodeText(byte[] d) => Read(d, r => Str(r));

        public static byte[] Encode(RemoteShotRequest s) => Write(w =>
        {
            // Order is player, rack, shot count, direction, power, spin, cue ball, placed flag,
            // then the call; DecodeShot reads it back the same way.
            w.Write(s.Player); w.Write(s.Rack); w.Write(s.ShotCount);
            Vec(w, s.Direction); w.Write(s.Power);
            w.Write(s.Spin.Side); w.Write(s.Spin.Vertical);
            Vec(w, s.CueBall); w.Write(s.PlacedByHand);
            w.Write(s.Call.Ball); w.Write(s.Call.Pocket); w.Write(s.Call.Safety);
        });
        public static RemoteShotRequest DecodeShot(byte[] d) => Read(d, r =>
        {
            // Rack and ShotCount are taken as sent, while the call's Ball must be -1 through 15
            // and Pocket -1 through 5.
            var s = new RemoteShotRequest
            {
                Player = Range(r, 0, 1), Rack = r.ReadInt32(), ShotCount = r.ReadInt32(),
                Direction = Vec(r), Power = Finite(r),
                Spin = new ShotSpin(Finite(r), Finite(r)),
                CueBall = Vec(r), PlacedByHand = r.ReadBoolean(),
                Call = new CalledShot { Ball = Range(r, -1, 15), Pocket = Range(r, -1, 5), Safety = r.ReadBoolean() }
            };
            // A direction shorter than 1e-4 (squared 1e-8) gives no usable aim and is refused; the
            // vector is not normalized, so any other length passes through.
            if (s.Direction.sqrMagnitude < 1e-8f) throw new InvalidDataException("no shot direction");
            return s;
        });

        public static byte[] Encode(DecisionMsg m) => Write(w => { w.Write(m.Player); Str(w, m.Option); });
        /// <summary>
        /// The option string is not matched against the active decision here.
        /// </summary>
        public static DecisionMsg DecodeDecision(byte[] d) => Read(d, r => new DecisionMsg { Player = Range(r, 0, 1), Option = Str(r) });

        private static void WriteBalls(BinaryWriter w, BallState[] balls)
        {
            // Null writes zero balls. Only the active flag, position and velocity are sent, not
            // ball ids.
            int count = balls != null ? balls.Length : 0;
            w.Write((byte)count);
            for (int i = 0; i < count; i++)
            {
                var b = balls[i];
                // Each ball takes 17 bytes: one flag byte and four floats.
                w.Write((byte)(b.IsActive ? 1 : 0)); w.Write(b.x); w.Write(b.y); w.Write(b.vx); w.Write(b.vy);
            }
        }

        private static BallState[] ReadBalls(BinaryReader r)
        {
            int count = r.ReadByte();
            // At most 16 balls are accepted.
            if (count > 16) throw new InvalidDataException("too many balls");
            var balls = new BallState[count];
            for (int i = 0; i < count; i++)
            {
                // Ids come from the array index, so the sender's ball order defines identity; any
                // nonzero flag byte counts as active.
                var b = new BallState { id = i, active = r.ReadByte() != 0 ? 1 : 0, x = Finite(r), y = Finite(r), vx = Finite(r), vy = Finite(r) };
                balls[i] = b;
            }
            return balls;
        }

        private static void WriteEvents(BinaryWriter w, List<FxEvent> events)
        {
            int count = Math.Min(events?.Count ?? 0, MaxEvents);
            w.Write((byte)count);
            for (int i = 0; i < count; i++)
            {
                var e = events[i];
                // A is cast to one unsigned byte and B is clamped to -1 through 120 before going
                // out as a signed byte, so B = 200 arrives as 120 and B = -5 as -1. Each event
                // takes 15 bytes.
                w.Write((byte)e.Type); w.Write((byte)e.A); w.Write((sbyte)Mathf.Clamp(e.B, -1, 120)); w.Write(e.Speed); Vec(w, e.Position);
            }
        }

        private static List<FxEvent> ReadEvents(BinaryReader r)
        {
            int count = r.ReadByte();
            if (count > MaxEvents) throw new InvalidDataException("too many events");
            var events = new List<FxEvent>(count);
            for (int i = 0; i < count; i++)
            {
                // The type byte is cast without an enum check.
                var type = (PhysicsEventType)r.ReadByte();
                int a = r.ReadByte();
                // A is read back as 0 to 255, while B is signed, so the -1 written by the encoder
                // is preserved.
                int b = r.ReadSByte();
                float speed = Finite(r);
                var pos = Vec(r);
                events.Add(new FxEvent { Type = type, A = a, B = b, Speed = speed, Position = pos });
            }
            return events;
        }

        public struct FxEvent { public PhysicsEventType Type; public int A, B; public float Speed; public Vector2 Position; }

        public static byte[] Encode(BallsMsg m) => Write(w =>
        {
            // Header order is StateSequence, Sequence, Time, then the balls and the events.
            w.Write(m.StateSequence); w.Write(m.Sequence); w.Write(m.Time);
            WriteBalls(w, m.Balls);
            WriteEvents(w, m.Events);
        });
        /// <summary>
        /// Time must be finite; both sequence numbers are taken as sent.
        /// </summary>
        public static BallsMsg DecodeBalls(byte[] d) => Read(d, r => new BallsMsg { StateSequence = r.ReadInt32(), Sequence = r.ReadInt32(), Time = Finite(r), Balls = ReadBalls(r), Events = ReadEvents(r) });

        public static byte[] Encode(StateMsg m) => Write(w =>
        {
            var s = m.State;
            w.Write(s.Sequence); w.Write(s.Rack); w.Write(s.ShotCount);
            // State, current player and ball-in-hand zone each travel as one byte.
            w.Write((byte)s.State); w.Write((byte)s.CurrentPlayer); w.Write((byte)s.BallInHand);
            Str(w, s.Status);
            var r = s.Rules;
            w.Write(r.Breaker); w.Write(r.BreakPending); w.Write(r.GameOver); w.Write(r.Winner); w.Write(r.LastFoul);
            w.Write(r.Fouls0); w.Write(r.Fouls1); w.Write(r.Group0); w.Write(r.Group1);
            // A presence flag comes before the optional decision, and another before LastShot, so
            // the reader knows whether those blocks follow.
            w.Write(s.Decision != null);
            if (s.Decision != null)
            {
                w.Write(s.Decision.Player); Str(w, s.Decision.Kind); Str(w, s.Decision.Prompt);
                // The option count is one byte, and the decoder accepts at most eight.
                w.Write((byte)s.Decision.Options.Length);
                foreach (var o in s.Decision.Options) { Str(w, o.Id); Str(w, o.Label); Str(w, o.Detail); }
            }
            w.Write(s.LastShot.HasValue);
            if (s.LastShot.HasValue)
            {
                var shot = s.LastShot.Value;
                w.Write(shot.Player); Vec(w, shot.Direction); w.Write(shot.Power); Vec(w, shot.Velocity);
                w.Write(shot.Spin.Side); w.Write(shot.Spin.Vertical);
            }
            WriteBalls(w, s.Balls);
            WriteEvents(w, m.Events);
            // Time and StageTurn come last, after the events, and DecodeState reads them in that
            // order.
            w.Write(m.Time);
            w.Write(s.StageTurn);
        });
        public static StateMsg DecodeState(byte[] d) => Read(d, r =>
        {
            // The initializer reads fields in wire order; the enum and player checks run afterward
            // on the filled object.
            var s = new RemoteMatchState
            {
                Sequence = r.ReadInt32(), Rack = r.ReadInt32(), ShotCount = Range(r, 0, int.MaxValue),
                State = (GameState)r.ReadByte(), CurrentPlayer = r.ReadByte(), BallInHand = (BallInHandZone)r.ReadByte(),
                Status = Str(r)
            };
            if (!Enum.IsDefined(typeof(GameState), s.State)) throw new InvalidDataException("bad game state");
            if (!Enum.IsDefined(typeof(BallInHandZone), s.BallInHand)) throw new InvalidDataException("bad ball-in-hand zone");
            if (s.CurrentPlayer > 1) throw new InvalidDataException("bad player");
            // Breaker must be 0 or 1, Winner -1 through 1 and each group 0 through 2; LastFoul and
            // the foul counters are taken as sent.
            s.Rules = new NetRulesState
            {
                Breaker = Range(r, 0, 1), BreakPending = r.ReadBoolean(), GameOver = r.ReadBoolean(), Winner = Range(r, -1, 1), LastFoul = r.ReadInt32(),
                Fouls0 = r.ReadInt32(), Fouls1 = r.ReadInt32(), Group0 = Range(r, 0, 2), Group1 = Range(r, 0, 2)
            };
            if (r.ReadBoolean())
            {
                int player = Range(r, 0, 1);
                string kind = Str(r);
                string prompt = Str(r);
                int count = r.ReadByte();
                // More than eight options is refused.
                if (count > 8) throw new InvalidDataException("too many options");
                var options = new DecisionOption[count];
                // Arguments evaluate left to right, so each option reads id, label and detail in
                // the order they were written.
                for (int i = 0; i < count; i++) options[i] = new DecisionOption(Str(r), Str(r), Str(r));
                s.Decision = new RuleDecision(player, kind, prompt, options);
            }
            if (r.ReadBoolean())
            {
                int player = Range(r, 0, 1);
                var direction = Vec(r);
                float power = Finite(r);
                var velocity = Vec(r);
                var spin = new ShotSpin(Finite(r), Finite(r));
                s.LastShot = new ShotInfo(player, direction, power, velocity, spin);
            }
            // Balls, then events, then time, then stage turn, matching Encode(StateMsg).
            s.Balls = ReadBalls(r);
            var events = ReadEvents(r);
            float time = Finite(r);
            // StageTurn accepts -1 through 1,000,000.
            s.StageTurn = Range(r, -1, 1_000_000);
            return new StateMsg { State = s, Events = events, Time = time };
        });

        // ----- desync guard -------------------------------------------------------------------

        /// <summary>
        /// A cheap, rounded fingerprint of the rule-relevant state. A mismatch between peers
        /// means the simulations diverged.
        /// </summary>
        public static string Digest(PoolGameManager game)
        {
            // Unity's bool conversion also treats a destroyed component as missing, so null,
            // destroyed and uninitialized games all give the fixed string "none".
            if (!game || !game.IsInitialized) return "none";
            var h = new System.Text.StringBuilder();
            // The prefix joins the rack count, shot count, current player, game state name and the
            // ball-in-hand zone as a number.
            h.Append($"r{game.RackCount}s{game.ShotCount}p{game.CurrentPlayer}{game.State}b{(int)game.BallInHand}");
            // Groups are added only when the rules object implements IRulesHud.
            if (game.Rules is IRulesHud hud)
                h.Append($"g{(int)hud.GroupOf(0)}{(int)hud.GroupOf(1)}");
            // The difficulty is appended only when it isn't Standard, so Standard games add nothing
            // for it.
            if (game.Options.FriendLevel != FriendDifficulty.Standard)
                h.Append($"d{(int)game.Options.FriendLevel}");
            // Include the maze's walk depth when the board has one.
            if (game.TryGetComponent(out TreeMaze maze)) h.Append($"m{maze.Turn}");
            // At most the first 16 balls are included, or fewer if the physics world holds fewer.
            for (int i = 0; i < 16 && i < game.PhysicsWorld.BallCount; i++)
            {
                var b = game.GetBall(i);
                // Positions are rounded to thousandths: x 0.12345 gives 123 and y -0.4567 gives
                // -457. Tiny drift usually disappears, but values straddling a rounding boundary
                // can still land on different integers. Inactive balls add "|x".
                h.Append(b.IsActive ? $"|{Mathf.RoundToInt(b.x * 1000)},{Mathf.RoundToInt(b.y * 1000)}" : "|x");
            }
            return h.ToString();
        }

        /// <summary>Every message name.</summary>
        public static readonly string[] AllMessages =
        {
            Hello, Welcome, Start, Ready, State, Balls, Shot, Decision, Rematch, Reject, Bye, Emote, Fx,
            AbilityRequest, AbilitySync
        };
    }
}
