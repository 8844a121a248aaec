/*
 * Tests the online-play rules in four groups: the binary wire protocol, the chat filter, the
 * account-screen checks, and the on-device chat store. The protocol tests encode each message type
 * with NetProtocol.Encode and decode it with the matching Decode method, checking that every field
 * survives. They also check that bad input throws InvalidDataException and that some limits are
 * capped instead. The chat-store tests make new ChatStore instances for the same account to show
 * what persists, and set the Now clock to move time forward without waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Game.Rules;
using ElteRel.Net;
using ElteRel.Physics;
using ElteRel.Social;
using UnityEngine;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>
    /// The rules online play rests on: the wire protocol between two players, the chat filter, the chat
    /// history kept on the device, and what the account screen refuses.
    /// </summary>
    public class NetRulesTests
    {
        /// <summary>
        /// Builds a physics event whose A field varies by caller, so a decoded list can be matched
        /// back to its position; B, Speed and Position are fixed so the state test can check them
        /// after the round trip.
        /// </summary>
        static NetProtocol.FxEvent Event(int a) =>
            new NetProtocol.FxEvent { Type = (PhysicsEventType)1, A = a, B = 3, Speed = 1.5f, Position = new Vector2(0.25f, -0.5f) };

        /// <summary>
        /// Round-trips one instance of every message kind through Encode and its Decode
        /// counterpart, comparing tuples of fields so a single Assert covers many values at once.
        /// </summary>
        [Fact]
        public void EveryMessageSurvivesTheWire()
        {
            var loadout = new NetProtocol.LoadoutIds { Cue = "cue.power", Chalk = "chalk.standard", Ability = "ability.power_shot" };
            // The loadout record is compared by value after decoding, so all three ids (cue,
            // chalk, ability) must come back intact for the tuple to match.
            var hello = NetProtocol.DecodeHello(NetProtocol.Encode(new NetProtocol.HelloMsg
                { Version = NetProtocol.Version, Name = "Ann", PlayerId = "p-1", DevMode = true, Loadout = loadout }));
            Assert.Equal((NetProtocol.Version, "Ann", "p-1", true, loadout), (hello.Version, hello.Name, hello.PlayerId, hello.DevMode, hello.Loadout));

            var start = NetProtocol.DecodeStart(NetProtocol.Encode(new NetProtocol.StartMsg
            {
                MatchId = "m", Game = 2, Seed = -7, FirstBreaker = 1, HostName = "Ann", GuestName = "Bob",
                HostLoadout = loadout, MapId = "pirate_cove", Difficulty = FriendDifficulty.Easy
            }));
            // HostName is set but not asserted, so only the guest name, map id and difficulty
            // prove the string fields of the start message.
            Assert.Equal(("m", 2, -7, 1, "Bob", "pirate_cove", FriendDifficulty.Easy, loadout),
                (start.MatchId, start.Game, start.Seed, start.FirstBreaker, start.GuestName, start.MapId, start.Difficulty, start.HostLoadout));

            // Uses a non-default value in every field, including a called safety shot, so a field
            // dropped or swapped on the wire would change the decoded tuple.
            var shot = NetProtocol.DecodeShot(NetProtocol.Encode(new RemoteShotRequest
            {
                Player = 1, Rack = 3, ShotCount = 9, Direction = new Vector2(0.6f, 0.8f), Power = 0.7f, Spin = new ShotSpin(0.1f, -0.2f),
                CueBall = new Vector2(-0.4f, 0.1f), PlacedByHand = true, Call = new CalledShot { Ball = 8, Pocket = 5, Safety = true }
            }));
            // Only the vertical spin component is checked here, while the state test below checks
            // the side component of ShotInfo spin.
            Assert.Equal((1, 3, 9, new Vector2(0.6f, 0.8f), 0.7f, -0.2f, new Vector2(-0.4f, 0.1f), true, 8, 5, true),
                (shot.Player, shot.Rack, shot.ShotCount, shot.Direction, shot.Power, shot.Spin.Vertical, shot.CueBall, shot.PlacedByHand,
                 shot.Call.Ball, shot.Call.Pocket, shot.Call.Safety));

            // A nested state with rules, a pending decision, a last shot and two balls, one
            // inactive, exercises the deepest message the protocol carries.
            var state = NetProtocol.DecodeState(NetProtocol.Encode(new NetProtocol.StateMsg
            {
                Time = 12.5f, Events = new List<NetProtocol.FxEvent> { Event(4) },
                State = new RemoteMatchState
                {
                    Sequence = 5, Rack = 1, ShotCount = 7, State = (GameState)1, CurrentPlayer = 1, BallInHand = (BallInHandZone)1,
                    Status = "Bob to shoot", StageTurn = 12,
                    Rules = new NetRulesState { Breaker = 1, GameOver = true, Winner = -1, LastFoul = 3, Fouls1 = 2, Group0 = 1, Group1 = 2 },
                    Decision = new RuleDecision(0, "push", "Push out?", new DecisionOption("yes", "Yes", "take it"), new DecisionOption("no", "No")),
                    LastShot = new ShotInfo(1, new Vector2(1f, 0f), 0.5f, new Vector2(2f, 0f), new ShotSpin(0.3f, 0f)),
                    Balls = new[] { new BallState { active = 1, x = 0.5f, y = -0.25f, vx = 1f }, new BallState { active = 0, x = 9f } }
                }
            }));
            var s = state.State;
            // Time lives on the outer message, not on the match state, so it is read from state
            // rather than s.
            Assert.Equal((5, 7, 1, "Bob to shoot", 12, 12.5f), (s.Sequence, s.ShotCount, s.CurrentPlayer, s.Status, s.StageTurn, state.Time));
            Assert.Equal((1, true, -1, 3, 2, 1, 2), (s.Rules.Breaker, s.Rules.GameOver, s.Rules.Winner, s.Rules.LastFoul, s.Rules.Fouls1, s.Rules.Group0, s.Rules.Group1));
            // The second option was built without a detail string, so only Options[0].Detail is
            // checked; the count of 2 proves both options crossed.
            Assert.Equal(("push", "Push out?", 2, "take it"), (s.Decision.Kind, s.Decision.Prompt, s.Decision.Options.Length, s.Decision.Options[0].Detail));
            Assert.Equal((1, 0.3f, new Vector2(2f, 0f)), (s.LastShot.Value.Player, s.LastShot.Value.Spin.Side, s.LastShot.Value.Velocity));
            // Balls[1].id comes back as 1 even though no id was set, so the decoder assigns ids
            // from array position. IsActive follows the active field: 1 reads as true and 0 as
            // false.
            Assert.Equal((2, 1, true, -0.25f, false), (s.Balls.Length, s.Balls[1].id, s.Balls[0].IsActive, s.Balls[0].y, s.Balls[1].IsActive));
            Assert.Equal((4, 3, new Vector2(0.25f, -0.5f)), (state.Events[0].A, state.Events[0].B, state.Events[0].Position));

            var sync = NetProtocol.DecodeAbilitySync(NetProtocol.Encode(new NetProtocol.AbilitySyncMsg
            {
                Sequence = 4, Game = 1, Handled = 2, HolePhase = 3, HolePlayer = -1, Hole = new Vector2(0.1f, 0.2f), Fire = true,
                FireRadius = 50f, FireSeed = 99, FireAbility = "ability.dragon", FreezeOwner = 1,
                Seats = new[] { new NetProtocol.AbilitySeat { CooldownShots = 2, Armed = true }, new NetProtocol.AbilitySeat { Uses = 3 }, new NetProtocol.AbilitySeat() },
                Events = new List<NetProtocol.AbilityEventMsg> { new NetProtocol.AbilityEventMsg { Kind = 2, Player = 1, Other = -1, Ability = "x" } }
            }));
            // A third seat isn't sent and a fire radius past 5 is clamped.
            Assert.Equal((2, 2, true, 3, 3, -1, 5f, "ability.dragon", 1, -1),
                (sync.Seats.Length, sync.Seats[0].CooldownShots, sync.Seats[0].Armed, sync.Seats[1].Uses, (int)sync.HolePhase, sync.HolePlayer,
                 sync.FireRadius, sync.FireAbility, sync.FreezeOwner, sync.Events[0].Other));

            // Destination is the only action tried here, and its Spot vector must come back
            // unchanged.
            var request = NetProtocol.DecodeAbilityRequest(NetProtocol.Encode(new NetProtocol.AbilityRequestMsg
                { Id = 6, Player = 1, Action = RemoteAbilityAction.Destination, Spot = new Vector2(0.3f, 0.4f) }));
            Assert.Equal((6, 1, RemoteAbilityAction.Destination, new Vector2(0.3f, 0.4f)), (request.Id, request.Player, request.Action, request.Spot));
            var emote = NetProtocol.DecodeEmote(NetProtocol.Encode(new NetProtocol.EmoteMsg { Player = 1, Emote = 4, Sequence = 2 }));
            Assert.Equal((1, 4, 2), (emote.Player, (int)emote.Emote, emote.Sequence));
            var fx = NetProtocol.DecodeFx(NetProtocol.Encode(new NetProtocol.FxMsg { EventId = 8, Player = 0, Effect = "fx.spark" }));
            Assert.Equal((8, 0, "fx.spark"), (fx.EventId, fx.Player, fx.Effect));
            var decision = NetProtocol.DecodeDecision(NetProtocol.Encode(new NetProtocol.DecisionMsg { Player = 1, Option = "yes" }));
            Assert.Equal((1, "yes"), (decision.Player, decision.Option));
            // A negative value shows the int encoding keeps the sign.
            Assert.Equal(-42, NetProtocol.DecodeInt(NetProtocol.EncodeInt(-42)));
            // A 600-character string decodes to exactly MaxString characters. Decoding refuses an
            // over-long string (see the last refused case), so the cut must happen when encoding.
            Assert.Equal(NetProtocol.MaxString, NetProtocol.DecodeText(NetProtocol.EncodeText(new string('a', 600))).Length);

            var events = new List<NetProtocol.FxEvent>();
            // Seventy events with distinct A values exceed the event cap.
            for (int i = 0; i < 70; i++) events.Add(Event(i));
            var balls = NetProtocol.DecodeBalls(NetProtocol.Encode(new NetProtocol.BallsMsg
                { StateSequence = 3, Sequence = 11, Time = 1.25f, Balls = new[] { new BallState { active = 1, x = 0.1f } }, Events = events }));
            // The event list comes back at exactly MaxEvents entries, so a longer list is trimmed
            // rather than refused, unlike a ball array that is too long.
            Assert.Equal((3, 11, 1.25f, 1, NetProtocol.MaxEvents), (balls.StateSequence, balls.Sequence, balls.Time, balls.Balls.Length, balls.Events.Count));
        }

        /// <summary>
        /// Every case below must fail with InvalidDataException specifically. Any other exception
        /// type, or no exception at all, fails the test and names the case index.
        /// </summary>
        [Fact]
        public void WireRefusesMalformedAndOutOfRangeMessages()
        {
            // A minimal valid shot is the base for the truncated and padded copies.
            var shot = new RemoteShotRequest { Player = 0, Direction = new Vector2(1f, 0f), Power = 0.5f };
            byte[] good = NetProtocol.Encode(shot);
            // Drops the last byte so the decoder runs out of data partway through the message.
            byte[] cut = new byte[good.Length - 1];
            Array.Copy(good, cut, cut.Length);
            // Adds one trailing zero byte. Its rejection shows the decoder requires the whole
            // buffer to be used, not just a valid prefix.
            byte[] longer = new byte[good.Length + 1];
            Array.Copy(good, longer, good.Length);

            // Shows the valid ranges by failure: player index 2, a called ball of 16, seventeen
            // balls, a negative game number, nine players, GameState 200 and RemoteAbilityAction 9
            // are all out of range. A NaN power, a zero direction, an empty or over-long effect
            // id, and an emote message with zero sequence are also refused.
            var refused = new Action[]
            {
                () => NetProtocol.DecodeShot(null),
                () => NetProtocol.DecodeShot(cut),
                () => NetProtocol.DecodeShot(longer),
                () => NetProtocol.DecodeShot(NetProtocol.Encode(new RemoteShotRequest { Direction = new Vector2(1f, 0f), Power = float.NaN })),
                () => NetProtocol.DecodeShot(NetProtocol.Encode(new RemoteShotRequest { Direction = Vector2.zero, Power = 0.5f })),
                () => NetProtocol.DecodeShot(NetProtocol.Encode(new RemoteShotRequest { Player = 2, Direction = new Vector2(1f, 0f) })),
                () => NetProtocol.DecodeShot(NetProtocol.Encode(new RemoteShotRequest { Direction = new Vector2(1f, 0f), Call = new CalledShot { Ball = 16 } })),
                () => NetProtocol.DecodeEmote(NetProtocol.Encode(new NetProtocol.EmoteMsg { Player = 0, Sequence = 0 })),
                () => NetProtocol.DecodeFx(NetProtocol.Encode(new NetProtocol.FxMsg { Effect = new string('x', NetProtocol.MaxEffectId + 1) })),
                () => NetProtocol.DecodeFx(NetProtocol.Encode(new NetProtocol.FxMsg { Effect = "" })),
                () => NetProtocol.DecodeAbilityRequest(NetProtocol.Encode(new NetProtocol.AbilityRequestMsg { Player = 2 })),
                () => NetProtocol.DecodeAbilityRequest(NetProtocol.Encode(new NetProtocol.AbilityRequestMsg { Action = (RemoteAbilityAction)9 })),
                () => NetProtocol.DecodeAbilitySync(NetProtocol.Encode(new NetProtocol.AbilitySyncMsg { HolePlayer = 2 })),
                () => NetProtocol.DecodeBalls(NetProtocol.Encode(new NetProtocol.BallsMsg { Balls = new BallState[17] })),
                () => NetProtocol.DecodeStart(NetProtocol.Encode(new NetProtocol.StartMsg { Game = -1 })),
                () => NetProtocol.DecodeWelcome(NetProtocol.Encode(new NetProtocol.WelcomeMsg { Players = 9 })),
                () => NetProtocol.DecodeState(NetProtocol.Encode(new NetProtocol.StateMsg { State = new RemoteMatchState { State = (GameState)200 } })),
                () => NetProtocol.DecodeText(LongString(NetProtocol.MaxString + 1)),
            };
            for (int i = 0; i < refused.Length; i++)
            {
                // Record.Exception returns null when the action does not throw, which the message
                // reports as "no error".
                var e = Record.Exception(refused[i]);
                Assert.True(e is InvalidDataException, "case " + i + " gave " + (e?.GetType().Name ?? "no error"));
            }

            // A map id of other characters decays to none and an unknown difficulty to Standard, without refusing the message.
            byte[] welcome = NetProtocol.Encode(new NetProtocol.WelcomeMsg { MatchId = "m", Players = 2, MapId = "Pool-2", Difficulty = (FriendDifficulty)9 });
            // Decoding the welcome must succeed; only the two soft fields are replaced, while
            // MatchId and Players pass through unchanged.
            var w = NetProtocol.DecodeWelcome(welcome);
            Assert.Equal(("m", 2, "", FriendDifficulty.Standard), (w.MatchId, w.Players, w.MapId, w.Difficulty));
        }

        /// <summary>
        /// Writes the raw form BinaryWriter uses for a string, a length prefix followed by the
        /// characters. This gets past the encoder's trimming and gives the decoder a string longer
        /// than MaxString.
        /// </summary>
        static byte[] LongString(int length)
        {
            using var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms)) writer.Write(new string('a', length));
            return ms.ToArray();
        }

        /// <summary>
        /// Masking swaps each letter of a matched word for an asterisk and keeps its length, case
        /// aside, and any separators. "FUUUCK" becomes six asterisks, and "f.u.c.k" keeps its dots.
        /// </summary>
        [Fact]
        public void ChatFilterMasksBlockedWordsInTheirDisguisesOnly()
        {
            Assert.Equal("you ***!", ChatFilter.Mask("you ass!"));
            Assert.Equal("************ off", ChatFilter.Mask("motherfucker off"));
            Assert.Equal("****** that", ChatFilter.Mask("FUUUCK that"));
            // A digit or symbol that stands in for a letter still matches, and every character of
            // the match is masked.
            Assert.Equal("****", ChatFilter.Mask("sh1t"));
            Assert.Equal("***", ChatFilter.Mask("a$$"));
            Assert.Equal("* * * * it", ChatFilter.Mask("f u c k it"));
            Assert.Equal("*.*.*.*", ChatFilter.Mask("f.u.c.k"));
            // A blocked word inside a longer word must not match, so "class" and "Scunthorpe" stay
            // as typed. Single spaced letters that spell nothing are left alone as well.
            foreach (var clean in new[] { "class pass assist", "Scunthorpe cocktail", "the therapist", "a b c" })
            {
                Assert.Equal(clean, ChatFilter.Mask(clean));
                Assert.False(ChatFilter.HasBlockedWord(clean));
            }
            // A null message masks to an empty string and is never reported as blocked.
            Assert.Equal("", ChatFilter.Mask(null));
            Assert.False(ChatFilter.HasBlockedWord(null));
        }

        /// <summary>
        /// Check returns null when both fields pass, otherwise the first complaint. The username is
        /// checked before the password.
        /// </summary>
        [Fact]
        public void AccountScreenRefusesBadNamesAndPasswords()
        {
            Assert.Equal("Enter a username.", AccountClient.Check("", "secret1"));
            // A username must be 3 to 16 characters of letters, digits or underscore. Two
            // characters, a space, a dash and a 17-character name all fail.
            foreach (var name in new[] { "ab", "has space", "dash-name", "seventeen_letters" })
                Assert.Contains("3-16 letters", AccountClient.Check(name, "secret1"));
            // Unlike chat, a username is refused even when the blocked word sits inside it,
            // including a digit-for-letter form.
            foreach (var name in new[] { "big_ass", "xXfuckXx", "Sh1thead" })
                Assert.Contains("isn't allowed", AccountClient.Check(name, "secret1"));
            Assert.Equal("Enter a password.", AccountClient.Check("pool_shark", ""));
            // A password needs 6 to 64 characters. Both bounds are inclusive: "secret" (6) and 64
            // p's pass, while 5 and 65 fail.
            Assert.Contains("6-64", AccountClient.Check("pool_shark", "12345"));
            Assert.Contains("6-64", AccountClient.Check("pool_shark", new string('p', 65)));
            Assert.Null(AccountClient.Check("pool_shark", "secret"));
            // "Classic_Pass" passes even though its letters contain a blocked word that the name
            // check catches inside "big_ass".
            Assert.Null(AccountClient.Check("Classic_Pass", new string('p', 64)));
        }

        /// <summary>
        /// Incoming messages come from "ann" and outgoing ones from "me", so the incoming flag
        /// alone decides which count as unread.
        /// </summary>
        static ChatMessage Message(string id, long sent, bool incoming, string text = "hi") =>
            new ChatMessage { id = id, from = incoming ? "ann" : "me", text = text, sentUnixMs = sent, incoming = incoming };

        [Fact]
        public void ChatHistoryIsKeptPerAccountAcrossRestartsWithoutRepeats()
        {
            // The Play instance is disposed when the test ends.
            using var play = new Play();
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // With persist set, each ChatStore made for the same account id loads what earlier
            // instances saved.
            var chat = new ChatStore("player-1", persist: true);
            Assert.True(chat.Add("ann", Message("m1", now - 1000, true, "you ass")));
            // Add returns true only for a new id. A repeated id is refused even when its text
            // differs, and an empty id is never stored.
            Assert.False(chat.Add("ann", Message("m1", now - 1000, true)));
            Assert.True(chat.Add("ann", Message("m2", now, false)));
            Assert.False(chat.Add("ann", Message("", now, true)));
            // Only incoming messages count as unread: m1 counts and the outgoing m2 does not.
            Assert.Equal(1, chat.Unread("ann"));

            var reopened = new ChatStore("player-1", persist: true);
            Assert.Equal(2, reopened.Messages("ann").Count);
            // Text saved before masking is masked as it loads.
            Assert.Equal("you ***", reopened.Get("ann", "m1").text);
            // The set of seen ids persists too, so a fresh store still refuses a redelivery of m1.
            Assert.False(reopened.Add("ann", Message("m1", now - 1000, true)));
            Assert.Equal(1, reopened.TotalUnread);
            reopened.MarkRead("ann");
            // MarkRead is saved, so a third store built afterwards also reports zero unread.
            Assert.Equal(0, new ChatStore("player-1", persist: true).Unread("ann"));
            // History is kept per account, so player-2 sees none of player-1's chat with ann.
            Assert.Empty(new ChatStore("player-2", persist: true).Messages("ann"));
        }

        [Fact]
        public void ChatDeliveryStateIsRecordedForOutgoingMessagesOnly()
        {
            using var play = new Play();
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var chat = new ChatStore("player-1", persist: true);
            chat.Add("ann", Message("in", now, true));
            chat.Add("ann", Message("out", now, false));

            // The first call marks the message as stored on the server and not yet delivered. A
            // fresh store reads back the same flags, so delivery state persists.
            chat.SetDelivery("ann", "out", delivered: false, failed: false, stored: true);
            var m = new ChatStore("player-1", persist: true).Get("ann", "out");
            Assert.Equal((false, false, true), (m.delivered, m.failed, m.stored));
            chat.SetDelivery("ann", "out", delivered: true, failed: false, stored: true);
            // Get returns the live message object, so m below shows later SetDelivery calls
            // without another lookup.
            m = chat.Get("ann", "out");
            // Marking the message delivered clears stored even though stored was passed as true.
            Assert.Equal((true, false, false), (m.delivered, m.failed, m.stored));
            chat.SetDelivery("ann", "out", delivered: false, failed: true, stored: true);
            // Marking it failed clears both delivered and stored, so at most one of the three
            // flags is ever set.
            Assert.Equal((false, true, false), (m.delivered, m.failed, m.stored));

            // SetDelivery leaves an incoming message unchanged.
            chat.SetDelivery("ann", "in", delivered: false, failed: true);
            Assert.False(chat.Get("ann", "in").failed);
        }

        [Fact]
        public void ChatKeepsSevenDaysAndTheNewestHundredPerFriend()
        {
            using var play = new Play();
            const long day = 24L * 3600 * 1000;
            long t0 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Now is an injectable clock, used here instead of the system time so ageing can be
            // tested without waiting.
            var chat = new ChatStore("player-1", persist: true) { Now = () => t0 };
            chat.Add("ann", Message("old", t0 - 6 * day, true));
            chat.Add("ann", Message("new", t0 - 3600 * 1000, true));
            Assert.Equal(2, chat.Unread("ann"));

            // Moving the clock one day and one millisecond ahead makes "old" seven days and one
            // millisecond old, which drops it and its unread count. "new", 25 hours old, stays.
            chat.Now = () => t0 + day + 1;
            Assert.Equal("new", Assert.Single(chat.Messages("ann")).id);
            Assert.Equal(1, chat.Unread("ann"));
            // A late redelivery of an expired message is remembered but never shown.
            Assert.False(chat.Add("ann", Message("late", t0 - 7 * day, true)));
            Assert.True(chat.HasSeen("late"));
            Assert.Single(chat.Messages("ann"));

            // Eight days on, "new" is past seven days too. Expiry also reaches saved data, because
            // a fresh store finds nothing.
            chat.Now = () => t0 + 8 * day;
            Assert.Empty(chat.Messages("ann"));
            Assert.Equal(0, chat.TotalUnread);
            Assert.Empty(new ChatStore("player-1", persist: true).Messages("ann"));

            // Without persistence the cap still applies. Messages b0 to b100 are 101 in all, so
            // the oldest, b0, is dropped and b1 becomes the first kept.
            var busy = new ChatStore("player-2", persist: false);
            for (int i = 0; i <= 100; i++) busy.Add("bob", Message("b" + i, t0 + i, false));
            var kept = busy.Messages("bob");
            Assert.Equal(("b1", 100), (kept[0].id, kept.Count));
            // Re-adding the dropped b0 is refused, so trimming does not make an id new again.
            Assert.False(busy.Add("bob", Message("b0", t0, false)));
        }
    }
}
