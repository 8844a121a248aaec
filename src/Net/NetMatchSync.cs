/*
 * Mirrors one online pool match between two machines over the session's named messages. On the
 * host, game and ability events only set flags or queue effects. LateUpdate then sends, once the
 * guest is ready, an ability sync and a full state when a flag is set, or else a ball snapshot at
 * fixed intervals while balls move. On the guest, OnMessage sends states to ApplyState, snapshots
 * to QueueBalls and syncs to ApplyAbilities. Update then advances a SnapshotTimeline that plays
 * back poses and releases held states and events in order. Start must bind handlers before
 * flushing the session's pending messages, and only then does the guest announce it is ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElteRel.Fx;
using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Game.Rules;
using ElteRel.Physics;
using ElteRel.Progression;
using ElteRel.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.Net
{
    /// <summary>
    /// Keeps two machines' copies of a match equal while they play on. The HOST is authoritative: it owns the rules
    /// engine and physics; the guest owns nothing rule-like. The host sends whole states ("ps.state") when something
    /// changes and ball snapshots ("ps.balls") while the balls move; the guest sends "ps.ready", its shots ("ps.shot")
    /// and decisions ("ps.decision"). Every state carries the rack and shot counters, so stale motion is never played
    /// over the current shot.
    /// </summary>
    public sealed class NetMatchSync : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, but only if it still points at this instance, so
        /// a newer instance is never wiped by an older one.
        /// </summary>
        public static NetMatchSync Current { get; private set; }

        /// <summary>
        /// May be set in the inspector; Start falls back to NetSession.Instance when it is empty.
        /// </summary>
        public NetSession session;
        /// <summary>
        /// Always overwritten in Start with the scene's PoolGameManager.
        /// </summary>
        public PoolGameManager game;

        /// <summary>
        /// Minimum unscaled seconds between host ball snapshots; LateUpdate sends at most one per
        /// frame, so at 0.05 that is at most 20 a second.
        /// </summary>
        public const float BallsInterval = 0.05f;
        /// <summary>Playback runs this far behind arrival, so arrival jitter comes out as a fixed offset instead of a
        /// visible snap.</summary>
        public const float InterpolationDelay = 0.1f;
        /// <summary>
        /// Longest a held state may wait, counted from oldestHeld, before Update releases the whole
        /// timeline at once.
        /// </summary>
        public const float MaxStateHold = 1f;

        // ------------------------------------------------------------- the host's outbox

        int stateSequence;
        /// <summary>
        /// Numbers each snapshot; snapshots also carry the stateSequence current when sent, which
        /// the guest compares with the state that began playback.
        /// </summary>
        int ballsSequence;
        /// <summary>
        /// Set by game events, the guest's ready and refusals; cleared only by SendState.
        /// </summary>
        bool dirty;
        /// <summary>
        /// Reset by both SendState and SendBalls, so a snapshot never follows a full state within
        /// BallsInterval.
        /// </summary>
        float lastBalls;
        /// <summary>
        /// Recorded when a shot starts; Capture only includes it while the game is Simulating.
        /// </summary>
        ShotInfo? currentShot;
        /// <summary>
        /// False until a ps.ready carrying this GameNumber arrives and again after BeginGame; until
        /// then the host sends nothing and discards ability events.
        /// </summary>
        bool guestReady;
        /// <summary>
        /// Host collision and pocket events, capped at 64 with later ones dropped, moved into the
        /// next state or snapshot and then cleared.
        /// </summary>
        readonly List<NetProtocol.FxEvent> fx = new List<NetProtocol.FxEvent>();
        /// <summary>
        /// Reused buffer passed by ref to GetBalls; SendBalls copies the first count entries
        /// because each message needs its own exactly sized array.
        /// </summary>
        BallState[] scratch = new BallState[16];

        /// <summary>
        /// False when no session is present, so a missing session behaves like the guest side in
        /// the checks below.
        /// </summary>
        public bool IsHost => session && session.Role == NetRole.Host;
        public bool GuestReady => guestReady;
        /// <summary>
        /// Stamped on ready messages and ability syncs so ones for an earlier game are ignored.
        /// </summary>
        public int GameNumber { get; private set; }
        /// <summary>
        /// Diagnostic counters; this class only ever increments them.
        /// </summary>
        public int StatesSent { get; private set; }
        public int StatesApplied { get; private set; }
        public int SnapshotsSent { get; private set; }
        public int SnapshotsReceived { get; private set; }
        public int SnapshotsApplied { get; private set; }
        public int ShotsSent { get; private set; }
        public int RemoteShotsPlayed { get; private set; }
        public int RemoteDecisionsApplied { get; private set; }
        public int RequestsRefused { get; private set; }
        /// <summary>
        /// Highest ball speed found in any snapshot that QueueBalls accepted.
        /// </summary>
        public float MaxStreamedSpeed { get; private set; }
        /// <summary>
        /// Largest distance a ball moved between two consecutive poses Update put on the table,
        /// counting only balls active in both.
        /// </summary>
        public float MaxStreamedMove { get; private set; }

        // ------------------------------------------------------------- guest playback

        /// <summary>Buffered ball snapshots and held states for the guest, played back in arrival order.</summary>
        readonly SnapshotTimeline<Due> timeline = new SnapshotTimeline<Due>();
        /// <summary>
        /// Filled by the timeline's Advance or ReleaseAll and emptied by HandOut.
        /// </summary>
        readonly List<Due> due = new List<Due>();
        /// <summary>
        /// Starts at -1 so the first state, whose sequence is at least 1 because the host
        /// pre-increments, is accepted.
        /// </summary>
        int receivedSequence = -1;
        /// <summary>
        /// int.MaxValue while idle; ApplyNow sets it to the sequence of the state that began the
        /// current shot's playback.
        /// </summary>
        int playbackSequence = int.MaxValue;
        /// <summary>
        /// Rack and shot count of the motion being played back; only states matching both are held
        /// in the timeline.
        /// </summary>
        int playbackRack;
        int playbackShot;
        /// <summary>
        /// How many states sit in the timeline waiting for their motion to play out.
        /// </summary>
        int heldStates;
        /// <summary>
        /// Unscaled time the current hold window began, or -1 when nothing is held.
        /// </summary>
        float oldestHeld = -1f;
        /// <summary>What was last put on the table, kept so the displacement between two consecutive applied snapshots
        /// can be measured.</summary>
        BallState[] lastApplied;

        /// <summary>
        /// Timeline payload: either one held state or one batch of physics events. HandOut checks
        /// State first, so a Due carrying a state never has its Events played.
        /// </summary>
        struct Due
        {
            public NetProtocol.StateMsg? State;
            public List<NetProtocol.FxEvent> Events;
        }

        // ------------------------------------- abilities, emotes and effects

        readonly List<NetProtocol.AbilityEventMsg> abilityEvents = new List<NetProtocol.AbilityEventMsg>();
        /// <summary>
        /// Highest ability sync sequence applied on the guest; -1 lets the first sync, numbered 1,
        /// through, and BeginGame resets it.
        /// </summary>
        int abilityApplied = -1;

        /// <summary>
        /// Diagnostic counters, only incremented here.
        /// </summary>
        public int EmotesSent { get; private set; }
        public int EmotesReceived { get; private set; }
        public int EffectsSent { get; private set; }
        public int EffectsReceived { get; private set; }
        public int AbilitySyncsSent { get; private set; }
        public int AbilitySyncsApplied { get; private set; }
        public int AbilityRequestsSent { get; private set; }
        public int AbilityRequestsHandled { get; private set; }

        /// <summary>Why the guest's last request was refused, or "".</summary>
        public string LastRefusal { get; private set; } = "";
        /// <summary>Why the match ended mid-way, or "".</summary>
        public string OpponentGoneReason { get; private set; } = "";
        /// <summary>
        /// Never cleared here; once set, OnMessage ignores everything and emotes, effects and
        /// ability requests stop being sent.
        /// </summary>
        public bool OpponentGone { get; private set; }

        /// <summary>
        /// Built on the first departure and reused, with goneText rewritten each time.
        /// </summary>
        GameObject gonePanel;
        Text goneText;
        FxDirector effects;
        MatchAbilities abilities;
        /// <summary>
        /// Makes the next host LateUpdate send an ability sync, provided the guest is ready.
        /// </summary>
        bool abilitiesDirty;
        /// <summary>
        /// Pre-incremented per sync, so the first sync is numbered 1.
        /// </summary>
        int abilitySequence;
        /// <summary>
        /// Highest guest ability request id processed; requests at or below it are ignored, and
        /// each sync echoes it so the guest can tell whether its latest request was seen.
        /// </summary>
        int handledRequest;
        /// <summary>
        /// Advanced only after a successful send, so a failed send reuses the same id next time.
        /// </summary>
        int lastRequestSent;

        /// <summary>The effect director on this machine, for the panel that fires emotes.</summary>
        public FxDirector Fx => effects;

        // --------------------------------------------------------------- lifetime

        void Awake()
        {
            // Registered here rather than in Start so other components can find the instance
            // during their own Start.
            Current = this;
        }

        void OnDestroy()
        {
            // Only clear the static if no newer instance has replaced it.
            if (Current == this) Current = null;
            // Unbind tolerates a Start that never bound, since removing an unsubscribed handler
            // from a C# event does nothing.
            Unbind();
        }

        void Start()
        {
            // Both must exist; without them nothing is bound and this component stays inert.
            if (!session) session = NetSession.Instance;
            game = FindAnyObjectByType<PoolGameManager>();
            if (!session || !game)
            {
                Debug.LogError("[ElteRel][Net] No session or game for the online match.");
                return;
            }
            // Taken from the session, because the guest's first ready must carry the number the
            // host expects.
            GameNumber = session.GameNumber;
            abilities = game.GetComponent<MatchAbilities>();
            if (!abilities) abilities = FindAnyObjectByType<MatchAbilities>();
            // The loadout is installed before Bind, so no ability message is handled against the
            // wrong loadout.
            ApplyRemoteLoadout();
            Bind();
            // Comes after Bind so messages the session buffered before this scene loaded reach
            // OnMessage.
            session.FlushPendingMessages();
            if (!IsHost) SendReady();
            AnnounceDifficulty();
        }

        void AnnounceDifficulty()
        {
            FriendDifficulty difficulty = session.Difficulty;
            // No announcement when no difficulty was chosen for this friend match.
            if (!FriendDifficultyRules.IsChosen(difficulty)) return;
            SocialOverlay overlay = SocialOverlay.Instance;
            string text = "<b>" + FriendDifficultyRules.Name(difficulty) + " friend match</b>  " + FriendDifficultyRules.RewardText(difficulty);
            Debug.Log("[ElteRel][Net] Friend match difficulty: " + FriendDifficultyRules.Name(difficulty));
            // Shown for 5 seconds, and only if the social overlay and its toasts exist; the log
            // line is written either way.
            if (overlay && overlay.Toasts) overlay.Toasts.Show(text, Toasts.Kind.Info, 5f);
        }

        void Bind()
        {
            // Every rule-state event funnels into a MarkDirty overload; their parameters differ
            // only to match each event's signature.
            session.MatchMessage += OnMessage;
            session.OpponentLeft += OnOpponentLeft;
            game.StateChanged += MarkDirty;
            game.TurnChanged += MarkDirty;
            game.BallInHandChanged += MarkDirty;
            game.StatusChanged += MarkDirty;
            game.RackReset += MarkDirty;
            game.CueBallPlaced += MarkDirty;
            game.DecisionRequested += MarkDirty;
            game.ShotStarted += OnShotStarted;
            game.CollisionOccurred += OnCollision;
            game.BallPocketed += OnPocketed;
            game.CueBallPocketed += OnPocketed;
            game.BallTeleported += MarkDirty;
            if (abilities)
            {
                // The host watches ability changes to sync them; the guest instead sends every
                // ability use to the host through RemoteRequest.
                if (IsHost)
                {
                    abilities.Notified += OnAbilityEvent;
                    abilities.FireStarted += OnAbilityChanged;
                    abilities.FireEnded += OnAbilityChanged;
                    abilities.BlackHolePhaseChanged += OnAbilityChanged;
                    game.FrozenChanged += OnAbilityChanged;
                }
                else abilities.RemoteRequest = SendAbilityRequest;
            }
            // Effects are optional; without a director, emotes and effects are neither sent nor
            // shown.
            effects = FindAnyObjectByType<FxDirector>();
            if (effects)
            {
                effects.LocalEmote += SendEmote;
                // Only the host forwards presentation effects, so the guest never echoes them
                // back.
                if (IsHost) effects.EffectEvent += SendEffect;
            }
            // The guest's game gets delegates that send its shots and decisions to the host;
            // Unbind sets them back to null.
            if (!IsHost)
            {
                game.RemoteShot = SendShot;
                game.RemoteDecision = SendDecision;
            }
        }

        void Unbind()
        {
            if (session)
            {
                session.MatchMessage -= OnMessage;
                session.OpponentLeft -= OnOpponentLeft;
            }
            if (effects)
            {
                effects.LocalEmote -= SendEmote;
                effects.EffectEvent -= SendEffect;
            }
            if (abilities)
            {
                abilities.Notified -= OnAbilityEvent;
                abilities.FireStarted -= OnAbilityChanged;
                abilities.FireEnded -= OnAbilityChanged;
                abilities.BlackHolePhaseChanged -= OnAbilityChanged;
                // Cleared only while it still holds this instance's delegate, since delegate
                // equality compares target and method, so a newer owner's handler survives.
                if (abilities.RemoteRequest == (Func<RemoteAbilityAction, int, Vector2, bool>)SendAbilityRequest)
                    abilities.RemoteRequest = null;
            }
            // The game-side handlers, delegates and input block can only be released while the
            // game still exists.
            if (!game) return;
            game.FrozenChanged -= OnAbilityChanged;
            game.BallTeleported -= MarkDirty;
            game.StateChanged -= MarkDirty;
            game.TurnChanged -= MarkDirty;
            game.BallInHandChanged -= MarkDirty;
            game.StatusChanged -= MarkDirty;
            game.RackReset -= MarkDirty;
            game.CueBallPlaced -= MarkDirty;
            game.DecisionRequested -= MarkDirty;
            game.ShotStarted -= OnShotStarted;
            game.CollisionOccurred -= OnCollision;
            game.BallPocketed -= OnPocketed;
            game.CueBallPocketed -= OnPocketed;
            game.RemoteShot = null;
            game.RemoteDecision = null;
            // Lifts the block OnOpponentLeft may have set, keyed by this component.
            game.SetInputBlocked(this, false);
        }

        /// <summary>Host: what the guest has to be able to REPLAY. Counters, the black hole's phase, who owns the
        /// field, the fire field's geometry and seed.</summary>
        public static NetProtocol.AbilitySyncMsg CaptureAbilities(MatchAbilities a, PoolGameManager game)
        {
            // Player indices are clamped to -1..1, so an out-of-range 3 is sent as 1 and -5 as -1.
            var m = new NetProtocol.AbilitySyncMsg
            {
                Seats = new NetProtocol.AbilitySeat[2],
                HolePhase = (byte)a.BlackHolePhase,
                HolePlayer = Mathf.Clamp(a.TargetingPlayer, -1, 1),
                FreezeOwner = Mathf.Clamp(game.TimeFreezeOwner, -1, 1),
                FireAbility = "",
                Events = new List<NetProtocol.AbilityEventMsg>()
            };
            // A seat with no PlayerAbilities keeps the struct's default values.
            for (int p = 0; p < 2; p++)
            {
                PlayerAbilities pa = a.Match?.Player(p);
                if (pa == null) continue;
                m.Seats[p] = new NetProtocol.AbilitySeat
                {
                    CooldownShots = pa.CooldownShots,
                    Uses = pa.Uses,
                    Armed = pa.Armed,
                    Sealed = pa.Sealed,
                    SealPending = pa.SealPending,
                    ActiveSecondsLeft = pa.ActiveSecondsLeft
                };
            }
            BlackHoleWarp w = a.Warp;
            // The warp's points stay default when no warp exists.
            if (w != null) { m.HoleFrom = w.From; m.Hole = w.Hole; m.HoleTo = w.To; }
            FireField f = a.CurrentFire;
            // Fire is reported only when both the field and the shot's ability exist; otherwise
            // Fire stays false and FireAbility "".
            if (f != null && a.ShotAbility != null)
            {
                m.Fire = true;
                m.FireCenter = f.Center;
                m.FireRadius = f.Radius;
                m.FireSeed = f.Seed;
                m.FireAbility = a.ShotAbility.id;
            }
            return m;
        }

        void SendAbilities()
        {
            // Cleared before the early return, so a match without abilities does not retry every
            // frame.
            abilitiesDirty = false;
            if (!abilities || abilities.Match == null) return;
            var m = CaptureAbilities(abilities, game);
            // The number is used up even if the send fails; the guest only needs each applied sync
            // to be higher than the last.
            m.Sequence = ++abilitySequence;
            m.Game = GameNumber;
            // Echoes the last handled request id, which the guest compares with lastRequestSent in
            // ApplyAbilities.
            m.Handled = handledRequest;
            // Queued events are drained into this sync and cleared even if the send fails.
            m.Events.AddRange(abilityEvents);
            abilityEvents.Clear();
            if (session.Send("ps.absync", NetProtocol.Encode(m), reliable: true)) AbilitySyncsSent++;
        }

        /// <summary>Install the opponent's loadout as the session reports it.</summary>
        void ApplyRemoteLoadout()
        {
            // Runs on both roles, at Start and in BeginGame, with whatever the session reports as
            // the remote loadout.
            if (!abilities || !session) return;
            NetProtocol.LoadoutIds ids = session.RemoteLoadout;
            abilities.SetRemoteLoadout(Loadout.Remote(ids.Cue, ids.Chalk, ids.Ability));
        }

        /// <summary>Host: queue an ability event for the next sync, keeping at most the latest 64.</summary>
        void OnAbilityEvent(AbilityEvent e)
        {
            // Oldest event dropped at 64, so the 65th event pushes out the first.
            if (abilityEvents.Count >= 64) abilityEvents.RemoveAt(0);
            abilityEvents.Add(new NetProtocol.AbilityEventMsg
            {
                Kind = (byte)e.Kind, Player = e.Player, Other = e.Other, Ability = e.Ability?.id ?? ""
            });
            abilitiesDirty = true;
        }
        void OnAbilityChanged(FireField f) => abilitiesDirty = true;
        void OnAbilityChanged(BlackHolePhase p) => abilitiesDirty = true;
        void OnAbilityChanged(bool frozen) => abilitiesDirty = true;

        /// <summary>Host: run an ability the guest asked for, refusing it when it fails.</summary>
        void HandleAbilityRequest(NetProtocol.AbilityRequestMsg m)
        {
            // Duplicate or older request ids are ignored, so a resent request runs only once.
            if (m.Id <= handledRequest) return;
            handledRequest = m.Id;
            AbilityRequestsHandled++;
            abilitiesDirty = true;
            // A request for any seat but the remote one is refused as Disabled without reaching
            // the abilities.
            AbilityFailure failure = m.Player != session.RemotePlayer || !abilities
                ? AbilityFailure.Disabled : abilities.HandleRemote(m.Action, m.Player, m.Spot);
            // The refusal marks the state dirty, so the guest also receives a fresh state.
            if (failure != AbilityFailure.None) Refuse(AbilityMatch.Explain(failure));
        }

        /// <summary>Guest: ask the host to run the ability.</summary>
        bool SendAbilityRequest(RemoteAbilityAction action, int player, Vector2 spot)
        {
            if (OpponentGone) return false;
            // The next id is based on the last id that actually went out.
            int id = lastRequestSent + 1;
            if (!session.Send("ps.abreq",
                              NetProtocol.Encode(new NetProtocol.AbilityRequestMsg { Id = id, Player = player, Action = action, Spot = spot }),
                              reliable: true)) return false;
            lastRequestSent = id;
            AbilityRequestsSent++;
            return true;
        }

        void ApplyAbilities(NetProtocol.AbilitySyncMsg m)
        {
            // Ignores syncs for another game and any sequence not above the last applied.
            if (!abilities || abilities.Match == null || m.Game != GameNumber || m.Sequence <= abilityApplied) return;
            abilityApplied = m.Sequence;
            // Seat index doubles as the player index passed to MirrorSeat.
            for (int i = 0; i < m.Seats.Length; i++)
            {
                NetProtocol.AbilitySeat s = m.Seats[i];
                abilities.MirrorSeat(i, s.CooldownShots, s.Uses, s.Armed, s.Sealed, s.SealPending, s.ActiveSecondsLeft);
            }
            // Events before the black hole, in the order the host raised them.
            ItemCatalog cat = ItemCatalog.Current;
            // Event kinds this build does not define are skipped rather than cast.
            foreach (NetProtocol.AbilityEventMsg e in m.Events)
                if (Enum.IsDefined(typeof(AbilityEventKind), (int)e.Kind))
                    abilities.MirrorEvent((AbilityEventKind)e.Kind, e.Player, e.Other, cat.Ability(e.Ability));
            // current is true only once the host has handled this guest's latest request; with
            // request 4 sent and Handled at 3 it is false.
            abilities.MirrorBlackHole((BlackHolePhase)m.HolePhase, m.HolePlayer, m.HoleFrom, m.Hole, m.HoleTo,
                                      current: m.Handled >= lastRequestSent);
            abilities.MirrorFire(m.Fire, m.FireCenter, m.FireRadius, m.FireSeed, cat.Ability(m.FireAbility));
            abilities.MirrorFreeze(m.FreezeOwner);
            AbilitySyncsApplied++;
        }

        /// <summary>Either seat: the local panel pressed an emote. Sent reliable.</summary>
        void SendEmote(EmoteId emote, int sequence)
        {
            // Also silent after the opponent leaves; EmotesSent counts only sends the session
            // accepted.
            if (OpponentGone) return;
            if (session.Send("ps.emote",
                             NetProtocol.Encode(new NetProtocol.EmoteMsg
                             { Player = session.LocalPlayer, Emote = (byte)emote, Sequence = sequence }), reliable: true))
                EmotesSent++;
        }

        void ReceiveEmote(NetProtocol.EmoteMsg m)
        {
            EmotesReceived++;
            // Emotes claiming to come from any seat but the remote one are logged and dropped,
            // though still counted as received.
            if (m.Player != session.RemotePlayer)
            {
                Debug.LogWarning($"[ElteRel][Net] Dropped an emote claiming to be from player {m.Player + 1}.");
                return;
            }
            if (effects) effects.ReceiveEmote(m.Player, m.Emote, m.Sequence);
        }

        /// <summary>Host: forward a presentation effect, the player it is played for and its event id to the guest.</summary>
        void SendEffect(string effect, int player, int eventId)
        {
            // Guards against being called on the guest or after the opponent left.
            if (!IsHost || OpponentGone) return;
            if (session.Send("ps.fx",
                             NetProtocol.Encode(new NetProtocol.FxMsg { EventId = eventId, Player = player, Effect = effect }),
                             reliable: true)) EffectsSent++;
        }

        /// <summary>
        /// Resets the guest's per-game sequences and playback; the host's state and snapshot
        /// numbering keeps counting across games, which the guest's reset to -1 still accepts.
        /// </summary>
        public void BeginGame(MatchOptions options, int number)
        {
            GameNumber = number;
            guestReady = false;
            receivedSequence = -1;
            ResetPlayback();
            abilityApplied = -1;
            abilityEvents.Clear();
            ApplyRemoteLoadout();
            game.StartMatch(GameMode.Online, options);
            if (!IsHost) SendReady();
        }

        /// <summary>
        /// The host accepts this only when the number equals its own GameNumber.
        /// </summary>
        void SendReady()
        {
            // Reliable: the host sends nothing until it has heard this.
            session.Send("ps.ready", NetProtocol.EncodeInt(GameNumber), reliable: true);
        }

        // --------------------------------------------------------------- the host: building states

        void LateUpdate()
        {
            // Only the host sends from here; guest playback runs in Update.
            if (!game || !session) return;
            if (IsHost)
            {
                // Ability events raised before the guest is ready are discarded.
                if (!guestReady) { abilityEvents.Clear(); return; }
                // The ability sync goes out before the state in the same frame, for either flag.
                if (abilitiesDirty || dirty) SendAbilities();
                // A full state replaces that frame's snapshot; snapshots go out only while balls
                // are simulating and BallsInterval has passed.
                if (dirty) SendState();
                else if (game.State == GameState.Simulating && Time.unscaledTime - lastBalls >= BallsInterval) SendBalls();
            }
        }

        /// <summary>One snapshot of the host's whole rules and physics state, numbered in send order.</summary>
        RemoteMatchState CaptureState()
        {
            // Pre-incremented, so states are numbered from 1 and each one sent is higher than the
            // last.
            return Capture(game, ++stateSequence, currentShot);
        }

        /// <summary>Static, so the snapshot can be taken without a session.</summary>
        public static RemoteMatchState Capture(PoolGameManager game, int sequence, ShotInfo? currentShot)
        {
            // GetBalls may allocate or reuse an array larger than count, so it is trimmed to
            // exactly count entries.
            BallState[] balls = null;
            int count = game.PhysicsWorld.GetBalls(ref balls);
            if (balls.Length != count) Array.Resize(ref balls, count);
            // Decision is set only while awaiting a decision, LastShot only while simulating,
            // Rules is default for non-official rules, and StageTurn is -1 without a tree maze.
            return new RemoteMatchState
            {
                Sequence = sequence,
                Rack = game.RackCount,
                ShotCount = game.ShotCount,
                State = game.State,
                CurrentPlayer = game.CurrentPlayer,
                BallInHand = game.BallInHand,
                Status = game.StatusMessage,
                Rules = (game.Rules as OfficialRules)?.ExportNetState() ?? default,
                Decision = game.State == GameState.AwaitingDecision ? game.PendingDecision : null,
                LastShot = game.State == GameState.Simulating ? currentShot : null,
                Balls = balls,
                StageTurn = game.TryGetComponent(out ElteRel.Game.Stage.TreeMaze maze) ? maze.Turn : -1
            };
        }

        void SendState()
        {
            // Cleared first, so events raised while capturing mark the next frame dirty again.
            dirty = false;
            // The queued events are copied into the message and the queue is cleared even if
            // sending fails.
            var msg = new NetProtocol.StateMsg
            {
                State = CaptureState(),
                Events = new List<NetProtocol.FxEvent>(fx),
                Time = Time.unscaledTime
            };
            fx.Clear();
            if (session.Send("ps.state", NetProtocol.Encode(msg), reliable: true)) StatesSent++;
            // Restarts the snapshot clock, since a full state already carries the poses.
            lastBalls = Time.unscaledTime;
        }

        void SendBalls()
        {
            // Set before sending, so a failed send still waits a full interval.
            lastBalls = Time.unscaledTime;
            int count = game.PhysicsWorld.GetBalls(ref scratch);
            var copy = new BallState[count];
            Array.Copy(scratch, copy, count);
            // StateSequence repeats the last state sent without incrementing it, tying this
            // snapshot to that state.
            var msg = new NetProtocol.BallsMsg
            {
                StateSequence = stateSequence,
                Sequence = ++ballsSequence,
                Time = Time.unscaledTime,
                Balls = copy,
                Events = new List<NetProtocol.FxEvent>(fx)
            };
            fx.Clear();
            // Unreliable: a lost snapshot is not resent, and the guest's interpolation covers the
            // gap.
            if (session.Send("ps.balls", NetProtocol.Encode(msg), reliable: false)) SnapshotsSent++;
        }

        // --------------------------------------------------------------- both machines: receiving

        void OnMessage(string name, byte[] data)
        {
            // Nothing is handled after the opponent leaves or without a game.
            if (!game || OpponentGone) return;
            try
            {
                // Each role handles only the names the other side sends; any other name is
                // ignored.
                if (IsHost)
                {
                    switch (name)
                    {
                        case "ps.ready":
                            // A ready for another game is ignored; a matching one sets dirty so
                            // the first state goes out in the next LateUpdate.
                            if (NetProtocol.DecodeInt(data) == GameNumber) { guestReady = true; dirty = true; }
                            break;
                        case "ps.shot":
                            PlayGuestShot(NetProtocol.DecodeShot(data));
                            break;
                        case "ps.decision":
                            ApplyGuestDecision(NetProtocol.DecodeDecision(data));
                            break;
                        case "ps.emote":
                            ReceiveEmote(NetProtocol.DecodeEmote(data));
                            break;
                        case "ps.abreq":
                            HandleAbilityRequest(NetProtocol.DecodeAbilityRequest(data));
                            break;
                    }
                }
                else
                {
                    switch (name)
                    {
                        case "ps.state":
                            ApplyState(NetProtocol.DecodeState(data));
                            break;
                        case "ps.balls":
                            QueueBalls(NetProtocol.DecodeBalls(data));
                            break;
                        case "ps.absync":
                            ApplyAbilities(NetProtocol.DecodeAbilitySync(data));
                            break;
                        case "ps.emote":
                            ReceiveEmote(NetProtocol.DecodeEmote(data));
                            break;
                        case "ps.fx":
                            // Counted even when no effect director exists to play it.
                            NetProtocol.FxMsg fm = NetProtocol.DecodeFx(data);
                            EffectsReceived++;
                            if (effects) effects.ReceiveEffect(fm.Effect, fm.Player, fm.EventId);
                            break;
                        case "ps.reject":
                            LastRefusal = NetProtocol.DecodeText(data);
                            RequestsRefused++;
                            Toast("The host refused that: " + LastRefusal);
                            break;
                    }
                }
            }
            catch (InvalidDataException e)
            {
                // A malformed message is dropped and never allowed to take the local simulation down with it.
                Debug.LogWarning($"[ElteRel][Net] Malformed {name}: {e.Message}");
            }
        }

        /// <summary>Host: the guest's shot, validated and played through the same gate a local player meets. A refused
        /// shot leaves the table as it was and says why on the guest's banner.</summary>
        void PlayGuestShot(RemoteShotRequest s)
        {
            // A refusal sends ps.reject and marks the state dirty; a played shot only bumps the
            // counter.
            string why = PlayGuestShot(game, s, session.RemotePlayer);
            if (why != null) Refuse(why); else RemoteShotsPlayed++;
        }

        /// <summary>The shot as the host's rules engine meets it: validation, in-hand placement, the call, the shot.
        /// Returns why it was refused, or null.</summary>
        public static string PlayGuestShot(PoolGameManager game, RemoteShotRequest s, int guest)
        {
            string why = null;
            // Checked in order, and the first failure decides the reason; a shot aimed at rack 2,
            // shot 5 reaching a host at shot 6 gets "the table changed".
            if (s.Player != guest) why = "that isn't your player";
            else if (game.State != GameState.Aiming) why = "the balls aren't at rest";
            else if (game.CurrentPlayer != guest) why = "it isn't your turn";
            else if (s.Rack != game.RackCount || s.ShotCount != game.ShotCount)
                why = "the table changed before your shot arrived";
            else
            {
                // Placement is tried only if the guest placed by hand while ball-in-hand is
                // active, and skipped when within 1e-5 units of the current spot (squared 1e-10).
                if (s.PlacedByHand && game.BallInHand != BallInHandZone.None)
                {
                    if ((s.CueBall - game.CueBallPosition).sqrMagnitude > 1e-10f && !game.TryPlaceCueBall(s.CueBall))
                        why = "the cue ball can't be placed there";
                }
                if (why == null)
                {
                    // The previous call is restored if the shot fails, so a refused shot leaves
                    // the call as it was.
                    CalledShot before = game.PendingCall;
                    game.PendingCall = s.Call;
                    // Power is clamped to 0..1 and both spin components to -1..1 before the rules
                    // engine sees them.
                    if (!game.TryShootAs(guest, s.Direction, Mathf.Clamp01(s.Power),
                                         new ShotSpin(Mathf.Clamp(s.Spin.Side, -1f, 1f), Mathf.Clamp(s.Spin.Vertical, -1f, 1f))))
                    { game.PendingCall = before; why = "the shot was too weak or not allowed"; }
                }
            }
            return why;
        }

        void ApplyGuestDecision(NetProtocol.DecisionMsg d)
        {
            // Fails for a decision claiming another seat or one the game rejects.
            if (d.Player != session.RemotePlayer || !game.ResolveDecision(d.Player, d.Option))
            {
                Refuse("that choice isn't available");
                return;
            }
            RemoteDecisionsApplied++;
        }

        void Refuse(string reason)
        {
            // Shared by shot, decision and ability refusals; dirty makes the guest receive the
            // unchanged table state too.
            RequestsRefused++;
            LastRefusal = reason;
            Debug.Log($"[ElteRel][Net] Refused the guest's request: {reason}");
            session.Send("ps.reject", NetProtocol.EncodeText(reason), reliable: true);
            dirty = true;
        }

        bool SendShot(RemoteShotRequest s)
        {
            // ShotsSent counts only sends the session accepted; the bool tells the game whether
            // the shot went out.
            if (!session.Send("ps.shot", NetProtocol.Encode(s), reliable: true)) return false;
            ShotsSent++;
            return true;
        }

        bool SendDecision(int player, string option)
            => session.Send("ps.decision", NetProtocol.Encode(new NetProtocol.DecisionMsg { Player = player, Option = option }), reliable: true);

        // --------------------------------------------------------------- the guest: applying

        void ApplyState(NetProtocol.StateMsg msg)
        {
            RemoteMatchState s = msg.State;
            if (s.Sequence <= receivedSequence) return; // reliable and ordered already: only a defensive guard
            receivedSequence = s.Sequence;
            // A state for the shot being played is held behind its motion; any other state flushes playback and is
            // applied at once.
            if (timeline.Active && s.Rack == playbackRack && s.ShotCount == playbackShot && timeline.Add(msg.Time, s.Balls, hasPayload: true,
                                                          new Due { State = msg }))
            {
                // The held state waits in the timeline, and the hold clock starts with the first
                // held state.
                heldStates++;
                if (oldestHeld < 0f) oldestHeld = Time.unscaledTime;
                return;
            }
            // A state that cannot be held first releases all buffered motion and events, so it is
            // never applied ahead of older ones.
            if (timeline.Active) FlushPlayback();
            ApplyNow(msg);
        }

        /// <summary>Apply a state for real. The stage turn is mirrored before the state is applied, so its plan can be
        /// made afterwards.</summary>
        void ApplyNow(NetProtocol.StateMsg msg)
        {
            RemoteMatchState s = msg.State;
            // True when this state starts a simulation the guest was not already running.
            bool wasSimulating = s.State == GameState.Simulating && game.State != GameState.Simulating;
            var maze = game.GetComponent<ElteRel.Game.Stage.TreeMaze>();
            // The turn is mirrored before the state is applied, and planning waits until the game
            // is back to Aiming.
            bool plan = maze && maze.MirrorTurn(s.StageTurn);
            game.ApplyRemoteState(s);
            if (plan && game.State == GameState.Aiming) maze.Plan();
            // Becomes the reference pose for the next MaxStreamedMove measurement.
            lastApplied = s.Balls;
            StatesApplied++;
            PlayFx(msg.Events);
            // Any non-simulating state ends playback.
            if (s.State != GameState.Simulating) { ResetPlayback(); return; }
            // A new shot's motion: start its own buffer from a rest pose, never blending in the previous shot's tail.
            if (wasSimulating || !timeline.Active)
            {
                // Restarts the timeline from this state's pose and time, so the new shot starts
                // fresh.
                timeline.Reset(msg.Time, s.Balls);
                playbackRack = s.Rack;
                playbackShot = s.ShotCount;
                // Snapshots stamped with an earlier state are rejected; with this at 12, a
                // snapshot stamped 11 is dropped.
                playbackSequence = s.Sequence;
                heldStates = 0;
                oldestHeld = -1f;
            }
        }

        void QueueBalls(NetProtocol.BallsMsg m)
        {
            SnapshotsReceived++;
            // Snapshots arriving while nothing is being played back are counted but dropped.
            if (!timeline.Active || m.StateSequence < playbackSequence) return;
            // Track the fastest streamed ball speed.
            foreach (BallState b in m.Balls) MaxStreamedSpeed = Mathf.Max(MaxStreamedSpeed, b.Velocity.magnitude);
            // A snapshot carrying events is marked as having a payload, so its events are released
            // when its pose is reached.
            bool climax = m.Events != null && m.Events.Count > 0;
            timeline.Add(m.Time, m.Balls, climax, new Due { Events = m.Events });
        }

        /// <summary>Replay the host's physics events through the game's own event entry point.</summary>
        void PlayFx(List<NetProtocol.FxEvent> events)
        {
            // Snapshots and states may carry no event list at all.
            if (events == null) return;
            foreach (NetProtocol.FxEvent e in events) game.RaiseRemoteEvent(e.Type, e.A, e.B, e.Speed, e.Position);
        }

        void ResetPlayback()
        {
            // Returns playback to idle: empty timeline, no held states, snapshots rejected.
            timeline.Clear();
            playbackSequence = int.MaxValue;
            heldStates = 0;
            oldestHeld = -1f;
        }

        /// <summary>Release everything buffered at once, put the last pose on the table, then reset playback.</summary>
        void FlushPlayback()
        {
            due.Clear();
            // t is the last buffered pose; it is applied only while the game is still simulating.
            BallState[] t = timeline.ReleaseAll(due);
            if (t != null && game.State == GameState.Simulating) game.ApplyRemoteBalls(t);
            // Held states and events are handed out after the pose, and ResetPlayback comes last
            // so playback ends idle.
            HandOut();
            ResetPlayback();
        }

        /// <summary>Apply held states and play buffered events, in the order they were queued.</summary>
        void HandOut()
        {
            // Works on a copy with due cleared first, leaving the list free while ApplyNow runs.
            Due[] take = due.ToArray();
            due.Clear();
            for (int i = 0; i < take.Length; i++)
            {
                Due d = take[i];
                if (d.State.HasValue)
                {
                    // With two held states, applying the first leaves one and restarts the hold
                    // clock, giving the other a fresh MaxStateHold.
                    if (heldStates > 0) heldStates--;
                    oldestHeld = heldStates > 0 ? Time.unscaledTime : -1f;
                    ApplyNow(d.State.Value);
                }
                else PlayFx(d.Events);
            }
        }

        void Update()
        {
            // Guest only, and only while a shot's motion is being played back.
            if (!game || IsHost || !timeline.Active) return;
            due.Clear();
            BallState[] now;
            // A state held longer than MaxStateHold releases everything buffered at once.
            bool stale = oldestHeld >= 0f && Time.unscaledTime - oldestHeld > MaxStateHold;
            // Advance moves playback on by the frame's unscaled time, filling due with whatever
            // was released.
            now = stale ? timeline.ReleaseAll(due) : timeline.Advance(Time.unscaledDeltaTime, due);
            if (due.Count > 0) HandOut();
            // Handing out may end playback or leave the game not simulating, and then no pose is
            // applied.
            if (!timeline.Active || now == null || game.State != GameState.Simulating) return;
            // Measured over the indices both arrays share.
            if (lastApplied != null)
                for (int i = 0; i < now.Length && i < lastApplied.Length; i++)
                    if (lastApplied[i].IsActive && now[i].IsActive)
                        MaxStreamedMove = Mathf.Max(MaxStreamedMove, (now[i].Position - lastApplied[i].Position).magnitude);
            // Applied only while the local game is still simulating.
            game.ApplyRemoteBalls(now);
            lastApplied = now;
            SnapshotsApplied++;
        }

        // --------------------------------------------------------------- catching the climax, on the host

        void MarkDirty() => dirty = true;
        /// <summary>
        /// The arguments are ignored; these overloads exist only to match each game event's
        /// signature.
        /// </summary>
        void MarkDirty(GameState s) => dirty = true;
        void MarkDirty(int a, int b) => dirty = true;
        void MarkDirty(BallInHandZone z) => dirty = true;
        void MarkDirty(string s) => dirty = true;
        void MarkDirty(UnityEngine.Vector2 p) => dirty = true;
        void MarkDirty(RuleDecision d) => dirty = true;
        void MarkDirty(int b, UnityEngine.Vector2 from, UnityEngine.Vector2 to) => dirty = true;

        void OnShotStarted(ShotInfo shot)
        {
            // Also marks dirty, so the state announcing the shot carries it as LastShot.
            currentShot = shot;
            dirty = true;
        }

        void OnCollision(CollisionInfo c)
        {
            // Once 64 events are queued, later ones are dropped until the next send clears the
            // queue.
            if (!IsHost || fx.Count >= 64) return;
            fx.Add(new NetProtocol.FxEvent
            {
                Type = c.Kind == CollisionKind.Ball ? PhysicsEventType.BallCollision : PhysicsEventType.CushionHit,
                A = c.Ball, B = c.Other, Speed = c.Speed, Position = c.Position
            });
        }

        void OnPocketed(BallPocketedInfo p)
        {
            if (!IsHost || fx.Count >= 64) return;
            // Pocket events carry the pocket in B and leave Position at its default.
            fx.Add(new NetProtocol.FxEvent { Type = PhysicsEventType.BallPocketed, A = p.Ball, B = p.Pocket, Speed = p.Speed });
        }

        // --------------------------------------------------------------- messages

        void Toast(string message)
        {
            // Searched for on each call; with no overlay or toasts the message is not shown.
            MatchOverlay o = FindAnyObjectByType<MatchOverlay>();
            if (o && o.Toasts) o.Toasts.Show(message, Toasts.Kind.Info, 3f);
        }

        // --------------------------------------------------------------- opponent going away mid-way

        void OnOpponentLeft(string reason)
        {
            // The flag stops message handling and all further sends; local input is then blocked.
            OpponentGone = true;
            OpponentGoneReason = reason;
            if (game) game.SetInputBlocked(this, true);
            ShowGonePanel(reason);
        }

        void ShowGonePanel(string reason)
        {
            // Built once, on the first departure.
            if (!gonePanel)
            {
                // Sort order 40 draws it over the game.
                var canvas = UiKit.OverlayCanvas("OnlineEndedCanvas", transform, 40);
                // The dim layer takes raycasts, so clicks do not reach the table behind the card.
                var dim = UiKit.Panel("Dim", canvas.transform, new Color(0f, 0f, 0f, 0.55f), raycast: true);
                UiKit.Stretch(dim.rectTransform, 0f);
                gonePanel = dim.gameObject;
                var card = UiKit.CardPanel("Card", dim.transform);
                // The card is centred at 660 by 240 units.
                UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                             new Vector2(-330f, -120f), new Vector2(330f, 120f));
                var col = UiKit.Column(card, 14f, 0, TextAnchor.MiddleCenter, stretch: true);
                col.padding = new RectOffset(30, 30, 26, 26);
                UiKit.Size(UiKit.Heading("Title", card.transform, "Online match ended", 40), 56f);
                goneText = UiKit.Label("Reason", card.transform, "", 21, TextAnchor.MiddleCenter, UiKit.Cream);
                UiKit.Size(goneText, 60f);
                UiKit.Size(UiKit.Button("MainMenu", card.transform, "Main Menu", GameSession.ReturnToMenu, UiKit.ButtonStyle.Primary, 22, 54f), 54f);
            }
            // The reason is rewritten each time the panel is shown.
            goneText.text = reason + "\nNo result is recorded for an unfinished online game.";
            gonePanel.SetActive(true);
        }
    }
}
