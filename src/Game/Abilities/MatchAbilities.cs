/*
 * Runs the ability layer of one pool screen. When the rack resets, the mode changes or a remote
 * loadout arrives, it builds a new AbilityMatch with one or two seats. Each frame it ticks
 * cooldowns, advances the Black Hole warp and feeds the trajectory, playback-speed and
 * smoke-blindness views. Game callbacks drive the board effects: a shot start picks the ability
 * for that shot and starts fire or a poison trail or queues sand and smoke, turn and state changes
 * age or launch them, and the outcome filter applies poison penalties. On a mirror, presses go out
 * through RemoteRequest and the peer's state comes back through the Mirror methods, while
 * HandleRemote answers requests on the authoritative side through the same press paths as local
 * play. Cooldowns that carry over live in a static ledger that is saved before every rebuild and
 * restored after it.
 */
using System;
using System.Collections.Generic;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.Serialization;

namespace ElteRel.Game.Abilities
{
    /// <summary>
    /// One screen's ability runtime: builds the match from the players' loadouts,
    /// answers presses from this screen and from the network, plays the board
    /// effects (fire, poison trail, desert sand, smoke, anchor, black hole, freeze)
    /// and drives the bot's ability and defensive-item plans.
    /// </summary>
    public class MatchAbilities : MonoBehaviour, IShotOutcomeFilter, IShotModifierSource
    {
        /// <summary>
        /// Filled in by Awake when left unassigned. Most entry points return early while it is
        /// missing, so the component does nothing without a game manager.
        /// </summary>
        public PoolGameManager game;
        public CueView cueView;
        public TrajectoryView trajectory;

        /// <summary>
        /// Seat indices used by the bot code. IsBotSeat treats seat 1 as the bot only in VersusBot,
        /// so in every other mode both constants are ordinary seats.
        /// </summary>
        public const int Human = 0;
        public const int Bot = 1;

        [Header("Bot (Play with Bot)")]
        [Tooltip("Ability the bot's house cue carries (empty = none).")]
        public string botAbility = "ability.power_shot";
        /// <summary>
        /// These counts, and the chance and reaction fields below, reach the bot only through
        /// ClassicPolicy. That policy is used when there is no current bot opponent or the opponent
        /// has no ability plan of its own.
        /// </summary>
        [Min(0)] public int botShields = 1;
        [Min(0)] public int botBreakers = 1;
        [Min(0)] public int botCurses = 1;
        [Tooltip("Chance the bot arms its ability when it's ready at the start of its turn.")]
        [Range(0f, 1f)] public float botAbilityChance = 0.4f;
        [Tooltip("Chance the bot answers your armed ability with a Breaker.")]
        [Range(0f, 1f)] public float botBreakerChance = 0.35f;
        [Tooltip("Chance per bot turn that it casts its Sealing Curse on you.")]
        [Range(0f, 1f)] public float botCurseChance = 0.2f;
        [Tooltip("Seconds the bot waits before reacting to your armed ability (your window to shoot first).")]
        [Min(0f)] public float botReactionSeconds = 0.9f;
        /// <summary>
        /// Combined with the policy's own UsesItems flag, both when the bot seat is built in
        /// Rebuild and in BotBrain. Either one being false keeps the bot off items.
        /// </summary>
        public bool botUsesItems = true;
        /// <summary>
        /// Rebuild adds the rack count times 7919 to this, so each rack gets its own repeatable
        /// random stream. For example, seed 4242 on rack 2 gives 4242 + 15838 = 20080.
        /// </summary>
        public int seed = 4242;
        [Header("Black Hole timing (seconds)")]
        [Tooltip("From the hole opening to the cue ball vanishing into it.")]
        [Min(0.1f), FormerlySerializedAs("warpAt")] public float pullSeconds = 0.9f;
        [Tooltip("From the cue ball coming out at the destination to the hole being gone; aiming resumes then.")]
        [Min(0.1f)] public float ejectSeconds = 0.8f;

        public MatchAbilities() { }

        /// <summary>The bot's ability plan (or the Classic plan); a clone of the
        /// house policy so per-match decrements never touch the asset.</summary>
        public BotAbilityPolicy BotPolicy { get; private set; } = BotAbilityPolicy.Classic();

        /// <summary>
        /// Null before the first Rebuild and after OnDisable. Every Rebuild replaces it with a new
        /// instance, so a reference held from earlier points to a discarded match.
        /// </summary>
        public AbilityMatch Match { get; private set; }
        public GameMode Mode { get; private set; }
        /// <summary>The local seat's match is live: aiming or simulating, not paused, no Black Hole in progress.</summary>
        public bool MatchRunning => MatchRunningFor(LocalPlayer);

        /// <summary>This screen follows another device's authoritative match.</summary>
        public bool IsMirror => game && game.IsRemoteMirror;

        /// <summary>
        /// Used for anytime abilities. Unlike CanAct it accepts the Simulating state and any seat
        /// on roll, but it still rejects Experiment mode, a pause on that seat's own device and a
        /// Black Hole in any phase.
        /// </summary>
        bool MatchRunningFor(int p)
        {
            return game && game.IsInitialized && !PausedFor(p)
                   && (game.State == GameState.Aiming || game.State == GameState.Simulating)
                   && Mode != GameMode.Experiment && BlackHolePhase == BlackHolePhase.None;
        }

        /// <summary>
        /// Raised for each match event after Forward has handled the freeze side effect, and also
        /// for events replayed on a mirror through MirrorEvent.
        /// </summary>
        public event Action<AbilityEvent> Notified;
        public event Action<ShotInfo, AbilityDefinition> ShotTaken;

        /// <summary>The ability being fired this shot, if any (Power Shot's extra force).</summary>
        public AbilityDefinition ShotAbility { get; private set; }
        /// <summary>
        /// -1 whenever no ability applies to the current shot. OnShotStarted sets it, and each
        /// return to Aiming clears it.
        /// </summary>
        public int ShotAbilityOwner { get; private set; } = -1;
        public Loadout LocalLoadout { get; private set; }
        /// <summary>
        /// Indexed by seat when ApplyCueLook tints the cue. Practice and Experiment hold a single
        /// entry, so a seat index past the end falls back to LocalLoadout.
        /// </summary>
        Loadout[] loadouts = Array.Empty<Loadout>();

        public event Action<FireField> FireStarted;
        public event Action<FireField> FireEnded;
        public FireField CurrentFire { get; private set; }

        public PoisonTrail CurrentTrail { get; private set; }
        public event Action<PoisonTrail> TrailStarted;
        public event Action<PoisonTrail> TrailEnded;
        public event Action<PoisonTrail> TrailTouched;
        public event Action<PoisonTrail, int> TrailPenalty;
        public int TrailPenalties { get; private set; }
        /// <summary>The botched shot already cost a turn, so the toucher's next shot turn is skipped too.</summary>
        public event Action<int> PoisonTurnSkipped;
        /// <summary>
        /// The seat whose next turn is to be skipped, or -1. Filter sets it. The next outcome that
        /// would pass the turn away from another seat's shot consumes it.
        /// </summary>
        public int PoisonSkipPending { get; private set; } = -1;

        /// <summary>The table right now: layout, drag and expiry. Null between placements.</summary>
        public DesertSand CurrentSand { get; private set; }
        /// <summary>Each patch plays out during the shot AFTER the one that laid it — the shot comes first.</summary>
        public int SandPendingOwner { get; private set; } = -1;
        /// <summary>
        /// Set from the shot start and consumed by StartSand at the next Aiming state, so the sand
        /// is laid after the shot that paid for it.
        /// </summary>
        AbilityDefinition sandPendingAbility;
        public event Action<DesertSand> SandStarted;
        public event Action<DesertSand> SandEnded;
        /// <summary>
        /// The shot count at which the sand last aged. Entering Aiming again with the same shot
        /// count does not age it a second time.
        /// </summary>
        int lastSandShot = -1;

        public SmokeCloud CurrentSmoke { get; private set; }
        /// <summary>
        /// True only while a cloud exists and has not ended. ApplyBlindness reads it every frame to
        /// hide the trajectory and the aim aids.
        /// </summary>
        public bool TableObscured => CurrentSmoke != null && !CurrentSmoke.Ended;
        public event Action<SmokeCloud> SmokeStarted;
        public event Action<SmokeCloud> SmokeEnded;
        public SmokeSchedule BotSmoke { get; private set; }
        public int SmokeDrops { get; private set; }
        /// <summary>
        /// The seat whose queued Smoke Bomb has not dropped yet, or -1. QueueSmoke ignores a second
        /// request while this is set or while a cloud is up.
        /// </summary>
        public int SmokePendingOwner { get; private set; } = -1;
        AbilityDefinition smokePendingAbility;
        /// <summary>
        /// The shot count at which the cloud last aged, so OnState ages it once per shot rather
        /// than once per Aiming entry.
        /// </summary>
        int smokeStartShot = -1;
        /// <summary>
        /// Set when the turn leaves the pending owner outside the Aiming state. The next Aiming
        /// entry then drops the cloud and clears the flag.
        /// </summary>
        bool smokeDropReady;

        /// <summary>The table right now: center, age, landed flag. Null between closings.</summary>
        public AnchorDrop CurrentAnchor { get; private set; }
        public event Action<AnchorDrop> AnchorStarted;
        public event Action<AnchorDrop> AnchorLanded;
        public event Action<AnchorDrop> AnchorReleased;
        public event Action<AnchorDrop> AnchorEnded;
        public AnchorSchedule BotAnchor { get; private set; }
        public int AnchorDrops { get; private set; }
        /// <summary>
        /// The shot count of the last anchor drop. AnchorWindow compares it with the live shot
        /// count to allow one drop per shot.
        /// </summary>
        int anchorUsedShot = -1;
        /// <summary>
        /// The unscaled time at which the bot lets go of its falling anchor, or -1 while it has not
        /// aimed yet. AnchorBrain uses -1 to know the next frame is the aiming frame.
        /// </summary>
        float botAnchorReleaseAt = -1f;
        /// <summary>
        /// Limits the bot's forecast to one look every 0.1 seconds of unscaled time while the
        /// anchor window is open.
        /// </summary>
        float nextAnchorLook;
        /// <summary>
        /// Created on the first bot look and reused afterwards. The previous forecast object is
        /// passed back into Predict on each look.
        /// </summary>
        Physics.ShotSimulator anchorSim;
        Physics.ShotSimulator.Forecast anchorForecast;
        PoolBot bot;

        /// <summary>Black Hole in progress: which phase and which seat set it up.</summary>
        public BlackHolePhase BlackHolePhase { get; private set; }
        /// <summary>
        /// -1 whenever BlackHolePhase is None. SetPhase and EndBlackHole both clear it.
        /// </summary>
        public int TargetingPlayer { get; private set; } = -1;
        public bool IsTargeting => BlackHolePhase == BlackHolePhase.PlacingBlackHole || BlackHolePhase == BlackHolePhase.PlacingDestination;
        /// <summary>The targeting circle belongs to THIS screen — true only on the seat's own device.</summary>
        public bool IsLocalTargeting => IsTargeting && game && game.IsLocallyControlled(TargetingPlayer);
        public event Action<bool> TargetingChanged;
        public event Action<BlackHolePhase> BlackHolePhaseChanged;
        public BlackHoleWarp Warp { get; private set; }
        public event Action<BlackHoleWarp> BlackHoleOpened;
        public event Action<BlackHoleWarp> BallSwallowed;
        public event Action<BlackHoleWarp> BallWarped;
        public event Action<BlackHoleWarp> BlackHoleClosed;

        AbilityDefinition mirrorShotAbility;
        int mirrorShotOwner = -1;
        int mirrorFreezeOwner = -1;
        /// <summary>
        /// A private token passed to SetFrozen, so the mirrored freeze is set and cleared under
        /// this component's own key.
        /// </summary>
        readonly object mirrorFreezeKey = new object();
        /// <summary>
        /// The shot count at which BotBrain last planned a bot turn. It stops the shield, curse and
        /// arming rolls from repeating every frame of one turn.
        /// </summary>
        int botTurnShotCount = -1;
        /// <summary>
        /// The human's arming time, rounded to whole milliseconds, that the bot has already
        /// answered. Each arming gets one Breaker decision.
        /// </summary>
        int reactedToArming = -1;
        /// <summary>
        /// Set by Forward when seat 0 arms in VersusBot. BotBrain measures its reaction delay from
        /// it.
        /// </summary>
        float humanArmedAt = -1f;
        System.Random rng;

        /// <summary>
        /// Part of the IShotModifierSource contract registered in OnEnable. With no match it
        /// returns ShotModifiers.None.
        /// </summary>
        public ShotModifiers ModifiersFor(int player)
        {
            return Match == null ? ShotModifiers.None : Match.Modifiers(player);
        }

        /// <summary>Same-install ledger: opening a fresh screen (match over, rematch,
        /// tutorial) keeps what your ability cost this session; nothing is written out.</summary>
        public static bool PracticeCooldowns;
        /// <summary>
        /// Static, so it outlives this component and a screen change within one run. It maps
        /// LedgerKey to remaining cooldown shots, and only SaveCooldowns writes to it.
        /// </summary>
        static readonly Dictionary<string, int> cooldownLedger = new Dictionary<string, int>();

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads. The static ledger and the
        /// practice flag therefore start empty in each play session, even when domain reload is
        /// turned off.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            cooldownLedger.Clear();
            PracticeCooldowns = false;
        }

        /// <summary>Test seam only: empty the process-wide ledger between fixtures.</summary>
        public static void ClearCooldownLedger() { cooldownLedger.Clear(); }

        /// <summary>
        /// Fills in missing references: first from this object, then from the scene, then from the
        /// game's children. It adds BoardAbilityFx to the game object and each poison, sand, smoke
        /// and anchor presenter to this object, but only when it is not already attached.
        /// </summary>
        void Awake()
        {
            if (!game) game = GetComponent<PoolGameManager>();
            if (!game) game = FindAnyObjectByType<PoolGameManager>();
            if (!cueView && game) cueView = game.GetComponentInChildren<CueView>(true);
            if (!trajectory && game) trajectory = game.GetComponentInChildren<TrajectoryView>(true);
            if (game && !game.GetComponent<BoardAbilityFx>()) game.gameObject.AddComponent<BoardAbilityFx>();
            if (!GetComponent<PoisonTrailFx>()) PoisonTrailFx.Attach(this);
            if (!GetComponent<DesertSandFx>()) DesertSandFx.Attach(this);
            if (!GetComponent<SmokeBombFx>()) SmokeBombFx.Attach(this);
            if (!GetComponent<AnchorDropFx>()) AnchorDropFx.Attach(this);
        }

        /// <summary>
        /// Each subscription made here is undone in OnDisable. The closing Rebuild builds the match
        /// for the mode the game is in now.
        /// </summary>
        void OnEnable()
        {
            if (!game) return;
            game.AddShotModifierSource(this);
            game.RackReset += Rebuild;
            game.ModeChanged += OnMode;
            game.ShotStarted += OnShotStarted;
            game.TurnChanged += OnTurnChanged;
            game.StateChanged += OnState;
            PlayerDataService.Changed += OnDataChanged;
            PracticeLocker.Changed += OnLockerChanged;
            Rebuild();
        }

        void OnLockerChanged()
        {
            // A practice match reads your equipped look live; a tournament keeps its picks.
            if (game && game.Mode == GameMode.Practice) Rebuild();
        }

        /// <summary>
        /// Gives back the trajectory and aim aids that smoke may have hidden. It saves cooldowns
        /// before the match is dropped, and it ends the board effects with announce false, so the
        /// fire is discarded without a FireEnded event.
        /// </summary>
        void OnDisable()
        {
            if (trajectory) trajectory.Suppressed = false;
            if (cueView) cueView.SuppressAimAids = false;
            PlayerDataService.Changed -= OnDataChanged;
            PracticeLocker.Changed -= OnLockerChanged;
            if (!game) return;
            SaveCooldowns();
            game.RemoveShotModifierSource(this);
            game.RackReset -= Rebuild;
            game.ModeChanged -= OnMode;
            game.ShotStarted -= OnShotStarted;
            game.TurnChanged -= OnTurnChanged;
            game.StateChanged -= OnState;
            game.ClearPresentationSpeed(this);
            EndBoardEffects(false);
            MirrorFreeze(-1);
            ResetVisuals();
            Match = null;
        }

        /// <summary>Called by the network layer for the remote player's look and kit.</summary>
        public void SetRemoteLoadout(Loadout loadout)
        {
            // Stored and applied at once through a full Rebuild. Any running board effects and
            // Black Hole therefore end when a remote loadout arrives.
            remoteLoadout = loadout;
            Rebuild();
        }
        /// <summary>
        /// Kept across rebuilds. Only the Online case reads it, and it uses the house loadout while
        /// this is null.
        /// </summary>
        Loadout? remoteLoadout;

        void OnMode(GameMode mode) { Rebuild(); }
        /// <summary>
        /// Player data changes only re-tint the cue. The match and its cooldowns stay as they are.
        /// </summary>
        void OnDataChanged() { ApplyCueLook(); }

        /// <summary>Builds the match from the current players and flags. Safe to call any time.</summary>
        public void Rebuild()
        {
            // Callable at any time: it tears down the old match and every effect, then rebuilds
            // the seats for the current mode.
            if (!game) return;
            // Saving before unhooking the old match writes its cooldowns to the ledger, and
            // RestoreCooldowns reads them back below into the new seats.
            if (Match != null) { SaveCooldowns(); Match.Event -= Forward; }
            EndBoardEffects();
            MirrorFreeze(-1);
            holeRequested = destinationRequested = cancelRequested = false;
            mirrorShotAbility = null; mirrorShotOwner = -1;
            game.ClearPresentationSpeed(this);
            Mode = game.Mode;
            var catalog = ItemCatalog.Current;
            LocalLoadout = Loadout.Local();
            var botLoadout = BotLoadout();
            // Cloned so per-match changes never reach the opponent asset. Falls back to the
            // Classic plan built from the inspector fields when there is no opponent or it has no
            // ability plan.
            BotPolicy = BotOpponent.Current?.Abilities?.Clone() ?? ClassicPolicy();
            // Reseeded on every rebuild, so the bot's rolls repeat for the same seed and rack
            // count.
            rng = new System.Random(seed + game.RackCount * 7919);
            botTurnShotCount = reactedToArming = -1;
            PoisonSkipPending = SandPendingOwner = SmokePendingOwner = -1;
            sandPendingAbility = null;
            smokePendingAbility = null;
            smokeStartShot = -1;
            smokeDropReady = false;
            SmokeDrops = AnchorDrops = 0;
            anchorUsedShot = -1;
            ShotAbility = null;
            ShotAbilityOwner = -1;

            switch (Mode)
            {
                case GameMode.VersusBot:
                {
                    loadouts = new[] { LocalLoadout, botLoadout };
                    // The bot's defensive kit comes from its policy counts. The human in VersusBot
                    // starts with a fresh SavedInventory.
                    var inv = new KitInventory()
                        .Add(catalog.Consumable(DefensiveKind.AbilityShield), BotPolicy.shields)
                        .Add(catalog.Consumable(DefensiveKind.AbilityBreaker), BotPolicy.breakers)
                        .Add(catalog.Consumable(DefensiveKind.SealingCurse), BotPolicy.curses);
                    Match = new AbilityMatch(catalog, new[]
                    {
                        new PlayerAbilities(0, "You", LocalLoadout.Ability, LocalLoadout.Stats, abilitiesEnabled: true, itemsEnabled: true,
                            items: new SavedInventory()),
                        new PlayerAbilities(1, BotOpponent.Current?.Name ?? "Mr Pool", botLoadout.Ability, default,
                            abilitiesEnabled: true, itemsEnabled: botUsesItems && BotPolicy.UsesItems, items: inv),
                    });
                    break;
                }
                case GameMode.TwoPlayer:
                    // Both seats share this device's loadout, so pass-and-play shows one look and
                    // one ability on both sides.
                    loadouts = new[] { LocalLoadout, LocalLoadout };
                    Match = new AbilityMatch(catalog, new[]
                    {
                        new PlayerAbilities(0, "Player 1", LocalLoadout.Ability, LocalLoadout.Stats),
                        new PlayerAbilities(1, "Player 2", LocalLoadout.Ability, LocalLoadout.Stats),
                    });
                    break;
                case GameMode.Online:
                {
                    // Clamped, so an out-of-range local seat still maps to 0 or 1. The other seat
                    // is always 1 minus it.
                    int me = Mathf.Clamp(game.LocalPlayer, 0, 1);
                    int them = 1 - me;
                    Loadout theirLoadout = remoteLoadout ?? Loadout.House(null);
                    loadouts = new Loadout[2];
                    loadouts[me] = LocalLoadout;
                    loadouts[them] = theirLoadout;
                    var seats = new PlayerAbilities[2];
                    seats[me] = new PlayerAbilities(me, "You", LocalLoadout.Ability, LocalLoadout.Stats);
                    seats[them] = new PlayerAbilities(them, OpponentName(them), theirLoadout.Ability, theirLoadout.Stats);
                    Match = new AbilityMatch(catalog, seats);
                    break;
                }
                case GameMode.Experiment:
                    loadouts = new[] { LocalLoadout };
                    Match = new AbilityMatch(catalog, new[]
                    {
                        new PlayerAbilities(0, "You", null, default, abilitiesEnabled: false, itemsEnabled: false),
                    });
                    break;
                default:
                    // Practice: the ability is off cooldown unless practice cooldowns are on.
                    LocalLoadout = PracticeLocker.Loadout();
                    loadouts = new[] { LocalLoadout };
                    Match = new AbilityMatch(catalog, new[]
                    {
                        new PlayerAbilities(0, "You", LocalLoadout.Ability, LocalLoadout.Stats, abilitiesEnabled: true)
                        { Unlimited = !PracticeCooldowns },
                    });
                    break;
            }
            // Runs after the switch, so Mode and the new seats are in place for CarriesCooldown
            // and LedgerKey.
            RestoreCooldowns();
            BotSmoke = null;
            // A bot whose ability is an automatic Smoke Bomb plays it on a schedule. The interval
            // is the policy's value, else the ability's own; a fast-ability opponent uses 2. The
            // bot seat is marked Unlimited, which leaves the pacing to the schedule.
            if (Mode == GameMode.VersusBot && BotPolicy.smokeAuto && botLoadout.Ability != null
                && botLoadout.Ability.board == BoardEffect.SmokeBomb)
            {
                int every = BotPolicy.smokeEveryTurns > 0 ? BotPolicy.smokeEveryTurns : botLoadout.Ability.smoke.everyTurns;
                if (BotOpponent.Current != null && BotOpponent.Current.FastAbilities) every = 2;
                BotSmoke = new SmokeSchedule(every, BotPolicy.smokeHoldTurns);
                var botP = Match.Player(1);
                if (botP != null) botP.Unlimited = true;
            }
            BotAnchor = null;
            if (Mode == GameMode.VersusBot && BotPolicy.anchorAuto && botLoadout.Ability != null
                && botLoadout.Ability.board == BoardEffect.AnchorDrop)
            {
                // The same scheme as the smoke schedule, here for an automatic Anchor Drop. Both
                // blocks mark the same bot seat Unlimited.
                int every = BotPolicy.anchorEveryTurns > 0 ? BotPolicy.anchorEveryTurns : botLoadout.Ability.anchor.everyTurns;
                if (BotOpponent.Current != null && BotOpponent.Current.FastAbilities) every = 2;
                BotAnchor = new AnchorSchedule(every, BotPolicy.anchorHoldTurns);
                var botP = Match.Player(1);
                if (botP != null) botP.Unlimited = true;
            }
            Match.Event += Forward;
            ResetVisuals();
            ApplyCueLook();
        }

        /// <summary>
        /// Seat 0 reads Player1Name and seat 1 reads Player2Name. An empty or null name shows as
        /// "Opponent".
        /// </summary>
        string OpponentName(int seat)
        {
            string name = seat == 0 ? game.Options.Player1Name : game.Options.Player2Name;
            return string.IsNullOrEmpty(name) ? "Opponent" : name;
        }

        /// <summary>
        /// Combines mode, seat and ability id, so a different ability or seat starts with its own
        /// entry. Callers only pass seats that have an ability.
        /// </summary>
        string LedgerKey(PlayerAbilities s) { return $"{Mode}:{s.Index}:{s.Ability.id}"; }

        /// <summary>Cooldowns survive a rematch within one install, so the window
        /// between rounds doesn't hand the ability back for free.</summary>
        bool CarriesCooldown(int player)
        {
            // Only human seats outside Practice carry over. Online, only the seat this device
            // controls, and only on the authoritative screen, so a mirror neither reads nor writes
            // the ledger.
            return Mode != GameMode.Practice && !IsBotSeat(player)
                   && (Mode != GameMode.Online || !IsMirror && game.IsLocallyControlled(player));
        }

        /// <summary>
        /// Does nothing without a match. For each eligible seat it stores one number or removes the
        /// entry.
        /// </summary>
        void SaveCooldowns()
        {
            if (Match == null) return;
            foreach (var s in Match.Players)
            {
                if (s.Ability == null || !s.Ability.cooldownCarriesOver || !CarriesCooldown(s.Index)) continue;
                // While the ability is still active, the full cooldownTurns is stored; otherwise
                // the remaining cooldown shots. For example, an ability with cooldownTurns 4 and 2
                // seconds still running stores 4, while an idle one with 1 shot left stores 1.
                int ledger = s.ActiveSecondsLeft > 0 ? s.Ability.cooldownTurns : s.CooldownShots;       // shots + seconds: one number
                // A zero result removes the entry, so a later restore leaves the seat's starting
                // cooldown untouched.
                if (ledger > 0) cooldownLedger[LedgerKey(s)] = ledger;
                else cooldownLedger.Remove(LedgerKey(s));
            }
        }

        /// <summary>
        /// Called only from Rebuild, after Match has been assigned, so Match.Players is never read
        /// here while Match is null.
        /// </summary>
        void RestoreCooldowns()
        {
            foreach (var s in Match.Players)
            {
                if (s.Ability == null || !s.Ability.cooldownCarriesOver || !CarriesCooldown(s.Index)) continue;
                // Clamped to 0..cooldownTurns. A ledger value of 6 against an ability whose
                // cooldownTurns is now 4 restores 4.
                if (cooldownLedger.TryGetValue(LedgerKey(s), out int left))
                    s.CooldownShots = Mathf.Clamp(left, 0, Mathf.Max(0, s.Ability.cooldownTurns));
            }
        }

        bool IsBotSeat(int player)
        {
            return Mode == GameMode.VersusBot && player == 1;
        }

        /// <summary>
        /// Every event from the match passes through here before outside listeners see it.
        /// </summary>
        void Forward(AbilityEvent e)
        {
            // Records when the human armed, on unscaled time. BotBrain waits reactionSeconds from
            // this moment before rolling its Breaker.
            if (e.Kind == AbilityEventKind.Armed && e.Player == 0 && Mode == GameMode.VersusBot)
                humanArmedAt = Time.unscaledTime;
            // The freeze is started and ended by the authoritative screen only.
            if (e.Ability != null && e.Ability.board == BoardEffect.FreezeBoard && !IsMirror)
            {
                // On the authoritative screen, the freeze effect's Started and Ended events begin
                // and end the game's time freeze. Mirrors get theirs through MirrorFreeze.
                if (e.Kind == AbilityEventKind.Started) game.BeginTimeFreeze(e.Player);
                else if (e.Kind == AbilityEventKind.Ended) game.EndTimeFreeze();
            }
            Notified?.Invoke(e);
        }

        bool PausedFor(int p)
        {
            // A linked seat's pause overlay belongs to that device ONLY — it never
            // freezes the other screen's cooldown ring or recorded timer.
            return game.Paused && (Mode != GameMode.Online || game.IsLocallyControlled(p));
        }

        /// <summary>
        /// Requires the seat on roll while aiming, so a turn-shot ability cannot be armed while
        /// balls are rolling.
        /// </summary>
        bool CanAct(int p)
        {
            // A paused or frozen screen must not arm or fire.
            return game && game.IsInitialized && game.State == GameState.Aiming
                   && !PausedFor(p) && !game.Frozen && game.CurrentPlayer == p;
        }

        /// <summary>A freeze can start: the game allows one, or on a mirror no freeze is running yet.</summary>
        bool FreezeAvailable
        {
            get
            {
                // On the authoritative screen the game decides. A mirror checks only that no
                // mirrored freeze is running and that the match is aiming or rolling.
                if (!IsMirror) return game.CanStartTimeFreeze;
                return mirrorFreezeOwner < 0 && (game.State == GameState.Aiming || game.State == GameState.Simulating);
            }
        }

        /// <summary>Whether a seat may activate THIS frame (anytime abilities any time in a running match).</summary>
        bool CanUse(int p)
        {
            // The checks run in order. Anchor Drop uses its own rolling-ball window first, an
            // ability that is not anytime (or no ability) needs CanAct, and an anytime one needs a
            // running match plus, for Freeze, an open freeze slot.
            var eff = Match?.Player(p)?.Ability;
            if (eff != null && eff.board == BoardEffect.AnchorDrop) return AnchorWindow(p);
            if (eff == null || !eff.anytime) return CanAct(p);
            return MatchRunningFor(p) && (eff.board != BoardEffect.FreezeBoard || FreezeAvailable);
        }

        public AbilityFailure Check(int p)
        {
            // With no match, Disabled is returned without calling CanUse, which would touch the
            // game.
            return Match == null ? AbilityFailure.Disabled : Match.Check(p, game.CurrentPlayer, CanUse(p), game.SpinAvailable);
        }

        public AbilityFailure PressAbility(int player)
        {
            // Routes one button press by ability kind: a mirror forwards it, an anchor drops or
            // releases, an armed ability disarms, a targeted one enters or leaves Black Hole
            // setup, and anything else tries to activate.
            if (Match == null) return AbilityFailure.Disabled;
            if (IsMirror) return PressOnGuest(player);
            var p = Match.Player(player);
            // An anchor is two buttons in one: press to drop, press again to
            // release every ball on the hook in its current spread.
            if (p?.Ability != null && p.Ability.board == BoardEffect.AnchorDrop)
            {
                // A press drops a new anchor unless this seat's own anchor is still falling; only
                // then does the press release it.
                if (CurrentAnchor == null || CurrentAnchor.Owner != player || CurrentAnchor.State != AnchorPhase.Falling)
                    return DropAnchor(player);
                return ReleaseRequest(player);
            }
            // Pressing while armed takes the arming back through the match, before any targeting
            // or activation check.
            if (p != null && p.Armed) return Match.Disarm(player);
            if (p?.Ability != null && p.Ability.activation == AbilityActivation.Targeted)
            {
                // One button: press to set up, press again in the SAME mode to back out.
                if (TargetingPlayer == player)
                {
                    // Once the ball is being pulled in or pushed out, the setup cannot be backed
                    // out of, so the press reports AlreadyActive.
                    if (BlackHolePhase == BlackHolePhase.PullingBallIn || BlackHolePhase == BlackHolePhase.EjectingBall)
                        return AbilityFailure.AlreadyActive;
                    CancelTargeting();
                    return AbilityFailure.None;
                }
                return BeginTargeting(player);
            }
            // Activation uses the same CanUse result and spin flag as Check, so the button state
            // and the press agree.
            return Match.TryActivate(player, game.CurrentPlayer, CanUse(player), game.SpinAvailable);
        }

        public AbilityFailure UseItem(int player, DefensiveKind kind)
        {
            // With no match this reports ItemsDisabled rather than Disabled. The seat on roll is
            // passed to the match.
            return Match == null
                ? AbilityFailure.ItemsDisabled
                : Match.UseItem(player, kind, game.CurrentPlayer);
        }

        /// <summary>The human's seat: the screen owner in Online, the player on roll in
        /// Pass and Play, seat 0 in Classic practice and against a bot.</summary>
        public int LocalPlayer
        {
            get
            {
                // Without a game this is seat 0. In TwoPlayer it follows the seat on roll, so it
                // changes at every turn.
                if (!game) return 0;
                if (Mode == GameMode.Online) return game.LocalPlayer;
                return Mode == GameMode.TwoPlayer ? game.CurrentPlayer : 0;
            }
        }

        /// <summary>Pull a seat's cooldown ring straight from the match truth (network seat).</summary>
        public void MirrorSeat(int player, int cooldownShots, int uses, bool armed, bool sealedNow, bool sealPending, float activeSecondsLeft)
        {
            // Overwrites the seat with the authoritative values, flooring negatives at zero. Armed
            // and active time are cleared for a seat with no ability. Ignored on the authoritative
            // screen.
            var s = Match?.Player(player);
            if (s == null || !IsMirror) return;
            s.CooldownShots = Mathf.Max(0, cooldownShots);
            s.Uses = Mathf.Max(0, uses);
            s.Armed = armed && s.Ability != null;
            s.Sealed = sealedNow;
            s.SealPending = sealPending;
            s.ActiveSecondsLeft = s.Ability != null ? Mathf.Max(0f, activeSecondsLeft) : 0f;
        }

        /// <summary>Mirror events forwarded by the network layer: only state the wire
        /// doesn't carry directly (a turn-shot Fired effect) goes through here.</summary>
        public void MirrorEvent(AbilityEventKind kind, int player, int other, AbilityDefinition ability)
        {
            if (!IsMirror || Match == null) return;
            // A fired next-shot ability is held until OnShotStarted claims it for the matching
            // shooter. Every other kind is only re-raised to listeners.
            if (kind == AbilityEventKind.Fired && ability != null && ability.activation == AbilityActivation.NextShot)
            {
                mirrorShotAbility = ability;
                mirrorShotOwner = player;
            }
            Notified?.Invoke(new AbilityEvent(kind, player, ability, other, null));
        }

        /// <summary>The Black Hole on a mirror screen: the authoritative machine's
        /// phases decide what plays here; stale ones are dropped.</summary>
        public void MirrorBlackHole(BlackHolePhase phase, int player, Vector2 from, Vector2 hole, Vector2 to, bool current)
        {
            // Only current reports on a mirror are applied. Phases then move forward one step at a
            // time, with each step's event raised.
            if (!IsMirror || !current) return;
            // None or placing ends any local warp, except while this screen is placing a hole it
            // has not requested yet. In that case a late report does not wipe the local setup.
            if (phase == BlackHolePhase.None || phase == BlackHolePhase.PlacingBlackHole)
            {
                if (BlackHolePhase == BlackHolePhase.PlacingBlackHole && !holeRequested) return;
                if (BlackHolePhase != BlackHolePhase.None) EndBlackHole();
                return;
            }
            // A pulling or later phase means the peer acted, so the one-shot request flags reset.
            holeRequested = destinationRequested = cancelRequested = false;
            // The warp opens the first time a pulling-or-later phase arrives. For example, an
            // EjectingBall report arriving while idle opens it (PullingBallIn), then steps to
            // PlacingDestination (Swallowed), then to EjectingBall (Warped), all in one call.
            if (Warp == null || BlackHolePhase == BlackHolePhase.None || BlackHolePhase == BlackHolePhase.PlacingBlackHole)
            {
                Warp = new BlackHoleWarp { Player = player, From = from, Hole = hole };
                TargetingPlayer = player;
                SetPhase(BlackHolePhase.PullingBallIn);
                BlackHoleOpened?.Invoke(Warp);
            }
            Warp.From = from;
            Warp.Hole = hole;
            // The >= test relies on EjectingBall being declared after PlacingDestination in the
            // phase enum.
            if (phase >= BlackHolePhase.PlacingDestination && BlackHolePhase == BlackHolePhase.PullingBallIn)
            {
                SetPhase(BlackHolePhase.PlacingDestination);
                BallSwallowed?.Invoke(Warp);
            }
            if (phase == BlackHolePhase.EjectingBall && BlackHolePhase == BlackHolePhase.PlacingDestination)
            {
                Warp.To = to;
                SetPhase(BlackHolePhase.EjectingBall);
                BallWarped?.Invoke(Warp);
            }
        }

        /// <summary>The Fire Field on a mirror screen: the wire delivers its footprint.</summary>
        public void MirrorFire(bool on, Vector2 center, float radius, int seed, AbilityDefinition ability)
        {
            // Off, or a missing ability, ends the field. Otherwise a report with a new seed or
            // center replaces it.
            if (!IsMirror) return;
            if (!on || ability == null)
            {
                EndFire();
                return;
            }
            // A report with the same seed and a center within 0.0001 units keeps the existing
            // field, so its effects don't restart.
            if (CurrentFire != null && CurrentFire.Seed == seed && (CurrentFire.Center - center).sqrMagnitude < 1e-8f) return;
            EndFire();
            CurrentFire = new FireField(center, radius, ability.fire, seed);
            FireStarted?.Invoke(CurrentFire);
        }

        /// <summary>Mirror the authoritative freeze: a seat's freeze holds this screen too.</summary>
        public void MirrorFreeze(int owner)
        {
            // -1 clears it. Rebuild and OnDisable also pass -1, so a mirrored freeze does not
            // outlive its match.
            mirrorFreezeOwner = owner;
            if (game) game.SetFrozen(mirrorFreezeKey, owner >= 0);
        }

        /// <summary>
        /// Only enters the placing phase; nothing is charged here. CanAct limits it to the seat on
        /// roll while aiming, and a failure is passed through Match.Report.
        /// </summary>
        public AbilityFailure BeginTargeting(int player)
        {
            if (Match == null) return AbilityFailure.Disabled;
            if (BlackHolePhase != BlackHolePhase.None) return AbilityFailure.AlreadyActive;
            var failure = Match.Check(player, game.CurrentPlayer, CanAct(player), game.SpinAvailable);
            if (failure != AbilityFailure.None) return Match.Report(player, failure);
            TargetingPlayer = player;
            SetPhase(BlackHolePhase.PlacingBlackHole);
            return AbilityFailure.None;
        }

        /// <summary>Abandon the current Black Hole. Once the ball is coming out,
        /// it can't be unwound.</summary>
        public void CancelTargeting()
        {
            // Nothing to undo while idle, and an eject that has started runs to its end.
            if (BlackHolePhase == BlackHolePhase.None || BlackHolePhase == BlackHolePhase.EjectingBall) return;
            if (IsMirror)
            {
                // Once a request is out, the cancel goes to the authoritative peer too.
                if (holeRequested || BlackHolePhase != BlackHolePhase.PlacingBlackHole)
                {
                    // On a mirror, once a hole request is out or the peer drove a later phase, the
                    // cancel goes to the peer once and only from the owning device. Only a
                    // still-placing setup ends here; later phases end when the peer reports None.
                    if (!cancelRequested && game.IsLocallyControlled(TargetingPlayer))
                        cancelRequested = Request(RemoteAbilityAction.Cancel, TargetingPlayer, default);
                    if (BlackHolePhase != BlackHolePhase.PlacingBlackHole) return;
                }
                EndBlackHole();
                return;
            }
            // While the exit is being chosen the ball sits in the hole, so cancelling tries to put
            // it back where it started. If that spot is taken, it stays at the hole.
            if (Warp is { } w && BlackHolePhase == BlackHolePhase.PlacingDestination
                && !game.TryTeleportBall(0, w.From))
                Debug.Log("[ElteRel] Black Hole cancelled: the cue ball's old spot is taken; it stays at the hole.");
            EndBlackHole();
        }

        /// <summary>Anywhere the cue ball may rest: inside the bands, off the pockets and balls.</summary>
        public bool IsBlackHoleSpot(Vector2 p)
        {
            // Ball 0 is the cue ball. The game's own spot check decides legality.
            return game && game.IsValidBallSpot(p, 0);
        }

        /// <summary>Where the cue ball may come out: a playable spot away from the hole itself.</summary>
        public bool IsBlackHoleExit(Vector2 p)
        {
            // The exit must be at least two ball radii from the hole. With a radius of 0.03, any
            // spot closer than 0.06 to the hole is refused.
            return Warp != null && IsBlackHoleSpot(p) && (p - Warp.Hole).magnitude >= game.Settings.ballRadius * 2f;
        }

        /// <summary>Validate the landing spot and start pulling the cue ball in.
        /// Nothing is charged yet: the activation is paid when the exit is chosen.</summary>
        public AbilityFailure PlaceBlackHole(int player, Vector2 spot)
        {
            // Each guard runs in order: no match, wrong phase or seat, bad spot, then the match
            // check.
            if (Match == null) return AbilityFailure.Disabled;
            if (BlackHolePhase != BlackHolePhase.PlacingBlackHole || TargetingPlayer != player) return AbilityFailure.NotNow;
            if (!IsBlackHoleSpot(spot)) return AbilityFailure.BadTarget;
            // Checked again because the turn or state may have changed while the player was
            // placing. A failure tears the setup down before reporting.
            var failure = Match.Check(player, game.CurrentPlayer, CanAct(player), game.SpinAvailable);
            if (failure != AbilityFailure.None)
            {
                EndBlackHole();
                return Match.Report(player, failure);
            }
            if (IsMirror)
            {
                // The fee and the cue-ball pull belong to the authoritative machine:
                // it charges on delivery and drives the phases back through the wire.
                if (holeRequested) return AbilityFailure.None;
                // The request is sent once; holeRequested stops repeat clicks from sending more.
                if (!Request(RemoteAbilityAction.PlaceHole, player, spot)) return AbilityFailure.NotNow;
                holeRequested = true;
                return AbilityFailure.None;
            }
            // From is captured now, so a cancel during destination choice can return the ball
            // there.
            Warp = new BlackHoleWarp { Player = player, From = game.CueBallPosition, Hole = spot };
            SetPhase(BlackHolePhase.PullingBallIn);
            BlackHoleOpened?.Invoke(Warp);
            return AbilityFailure.None;
        }

        /// <summary>Validate the exit, charge the activation, move the cue ball.
        /// If the move fails the cue ball comes out at the hole.</summary>
        public AbilityFailure ChooseDestination(int player, Vector2 to)
        {
            // Needs the PlacingDestination phase, the same seat and a live warp.
            if (Match == null) return AbilityFailure.Disabled;
            if (BlackHolePhase != BlackHolePhase.PlacingDestination || TargetingPlayer != player || Warp == null)
                return AbilityFailure.NotNow;
            if (!IsBlackHoleExit(to)) return AbilityFailure.BadTarget;
            if (IsMirror)
            {
                // Checked failures never arrive back on the wire — once sent, stop
                // re-requesting.
                if (destinationRequested) return AbilityFailure.None;
                // The local pre-check only gives feedback at once; the peer runs the real
                // activation.
                var preCheck = Match.Check(player, game.CurrentPlayer, CanAct(player), game.SpinAvailable);
                if (preCheck != AbilityFailure.None) return preCheck;
                if (!Request(RemoteAbilityAction.Destination, player, to)) return AbilityFailure.NotNow;
                destinationRequested = true;
                return AbilityFailure.None;
            }
            // The only step that charges the ability. A failure cancels the setup, which in this
            // phase tries to return the ball to From.
            var failure = Match.TryActivateTargeted(player, game.CurrentPlayer, CanAct(player), game.SpinAvailable);
            if (failure != AbilityFailure.None) { CancelTargeting(); return failure; }
            if (!game.TryTeleportBall(0, to))
            {
                // The spot looked right in the ring but the engine rejects it:
                // the ball still comes out at the hole, never flung to (0,0).
                Debug.LogWarning($"[ElteRel] Black Hole: the cue ball couldn't be moved to {to}; it stays at the hole.");
                // Falls back to the ball's current spot, which is the hole, so the eject still
                // plays.
                to = game.CueBallPosition;
            }
            Warp.To = to;
            SetPhase(BlackHolePhase.EjectingBall);
            BallWarped?.Invoke(Warp);
            return AbilityFailure.None;
        }

        /// <summary>
        /// All phase changes go through here. It resets phase time, clears the seat on None and
        /// blocks input only while the ball moves in or out. TargetingChanged is raised only when
        /// the placing status flips; BlackHolePhaseChanged is raised every time.
        /// </summary>
        void SetPhase(BlackHolePhase phase)
        {
            bool wasTargeting = IsTargeting;
            BlackHolePhase = phase;
            if (Warp != null)
            {
                Warp.Phase = phase;
                Warp.PhaseTime = 0f;
            }
            if (phase == BlackHolePhase.None) TargetingPlayer = -1;
            if (game) game.SetInputBlocked(this, phase == BlackHolePhase.PullingBallIn || phase == BlackHolePhase.EjectingBall);
            if (wasTargeting != IsTargeting) TargetingChanged?.Invoke(IsTargeting);
            BlackHolePhaseChanged?.Invoke(phase);
        }

        /// <summary>
        /// Uses unscaled time, so Time.timeScale has no effect on the pull and eject.
        /// </summary>
        void UpdateWarp()
        {
            var w = Warp;
            // A pause on the owner's device holds both clocks.
            if (w == null || PausedFor(w.Player)) return;
            w.Age += Time.unscaledDeltaTime;
            w.PhaseTime += Time.unscaledDeltaTime;
            // A mirror only ages the warp for visuals; its phases come from MirrorBlackHole.
            if (IsMirror) return;
            if (BlackHolePhase == BlackHolePhase.PullingBallIn && w.PhaseTime >= pullSeconds)
            {
                // The ball jumps into the hole at the end of the pull. If the engine refuses, the
                // Black Hole ends; the fee is charged only in ChooseDestination, so none has been
                // taken yet.
                if (!game.TryTeleportBall(0, w.Hole))
                {
                    Debug.LogWarning($"[ElteRel] Black Hole: the cue ball couldn't reach the hole at {w.Hole}; cancelled.");
                    EndBlackHole();
                    return;
                }
                SetPhase(BlackHolePhase.PlacingDestination);
                BallSwallowed?.Invoke(w);
            }
            else if (BlackHolePhase == BlackHolePhase.EjectingBall && w.PhaseTime >= ejectSeconds)
            {
                EndBlackHole();
            }
        }

        /// <summary>
        /// Can be called while idle. It clears the warp and request flags, then the phase, then the
        /// input block, and announces the close only if a warp existed.
        /// </summary>
        void EndBlackHole()
        {
            var ended = Warp;
            Warp = null;
            holeRequested = destinationRequested = cancelRequested = false;
            if (BlackHolePhase != BlackHolePhase.None) SetPhase(BlackHolePhase.None);
            TargetingPlayer = -1;
            if (game) game.SetInputBlocked(this, false);
            if (ended != null) BlackHoleClosed?.Invoke(ended);
        }

        void EndBoardEffects(bool announce = true)
        {
            // With announce false the fire reference is dropped first, so EndFire finds nothing:
            // no FireEnded and no step-effect removal for it. The other effects still end with
            // their events.
            if (!announce) CurrentFire = null;
            EndBlackHole();
            EndFire();
            EndTrail();
            EndSand();
            SandPendingOwner = -1;
            sandPendingAbility = null;
            EndSmoke();
            SmokePendingOwner = -1;
            smokePendingAbility = null;
            EndAnchor();
            EndGhost(relocate: false);
            if (game) game.CancelTimeFreeze();
        }

        /// <summary>
        /// Removes the field from the game's step effects before announcing, so listeners see it
        /// already off the physics.
        /// </summary>
        void EndFire()
        {
            var f = CurrentFire;
            if (f == null) return;
            CurrentFire = null;
            if (game) game.RemoveStepEffect(f);
            FireEnded?.Invoke(f);
        }

        /// <summary>A shot begins: settle which ability rides on it and start or
        /// queue its board effect. A mirror takes the ability its log announced.</summary>
        void OnShotStarted(ShotInfo info)
        {
            // No match, nothing to settle. A mirror and an authoritative screen part ways just
            // below.
            if (Match == null) return;
            if (IsMirror)
            {
                // The mirrored ability applies only if the logged Fired came from this shooter,
                // and it is used up either way. A mirror starts no fire here; fire comes through
                // MirrorFire.
                ShotAbility = mirrorShotOwner == info.Player ? mirrorShotAbility : null;
                ShotAbilityOwner = ShotAbility != null ? info.Player : -1;
                mirrorShotAbility = null;
                mirrorShotOwner = -1;
                var mirrored = ShotAbility != null ? ShotAbility.board : BoardEffect.None;
                // The mirror's trail is not authoritative: it records and checks but adds no step
                // effect, starts no ghost and draws no penalty in Filter.
                if (mirrored == BoardEffect.PoisonTrail) StartTrail(info.Player, ShotAbility, false);
                if (mirrored == BoardEffect.DesertDrift) QueueSand(info.Player, ShotAbility);
                if (mirrored == BoardEffect.SmokeBomb) QueueSmoke(info.Player, ShotAbility);
                ShotTaken?.Invoke(info, ShotAbility);
                return;
            }
            // Shooting ends any unfinished Black Hole setup before the match settles which ability
            // applies to the shot.
            CancelTargeting();
            // The match returns the ability that applies to this shot, or null. Sand and smoke are
            // only queued here and start at the next aim.
            ShotAbility = Match.OnShotStarted(info.Player);
            ShotAbilityOwner = ShotAbility != null ? info.Player : -1;
            var board = ShotAbility != null ? ShotAbility.board : BoardEffect.None;
            if (board == BoardEffect.FireField) StartFire(info, ShotAbility);
            if (board == BoardEffect.PoisonTrail) StartTrail(info.Player, ShotAbility, true);
            if (board == BoardEffect.DesertDrift) QueueSand(info.Player, ShotAbility);
            if (board == BoardEffect.SmokeBomb) QueueSmoke(info.Player, ShotAbility);
            ShotTaken?.Invoke(info, ShotAbility);
        }

        // ----- Anchor Drop -------------------------------------------------------

        /// <summary>An anchor drops while the seat's cue ball is still rolling, once per
        /// shot, never online.</summary>
        bool AnchorWindow(int p)
        {
            // Needs an offline authoritative screen, no anchor on the table, no drop yet at this
            // shot count, and the seat's cue ball still rolling by CueRolling's test with 0.08.
            return Mode != GameMode.Online && !IsMirror && CurrentAnchor == null
                   && anchorUsedShot != game.ShotCount && AnchorDrop.CueRolling(game, p, 0.08f);
        }

        public AbilityFailure DropAnchor(int player)
        {
            var seat = Match?.Player(player);
            if (seat?.Ability == null || seat.Ability.board != BoardEffect.AnchorDrop) return AbilityFailure.NoAbility;
            // Online the match reports NotNow for an anchor.
            if (Mode == GameMode.Online) return Match.Report(player, AbilityFailure.NotNow);
            // Charged through the targeted path, with the anchor window used as the can-use flag.
            var failure = Match.TryActivateTargeted(player, game.CurrentPlayer, AnchorWindow(player), game.SpinAvailable);
            if (failure != AbilityFailure.None) return failure;
            var settings = seat.Ability.anchor;
            // A non-positive keepSpeed is treated as unset, and the defaults are used.
            if (settings.keepSpeed <= 0f) settings = AnchorDropSettings.Default;
            var anchor = AnchorDrop.Drop(game, player, settings);
            if (anchor == null) return AbilityFailure.NotNow;
            anchorUsedShot = game.ShotCount;
            CurrentAnchor = anchor;
            anchor.Released += OnAnchorReleased;
            AnchorDrops++;
            // Tells the bot's schedule a drop happened, so its turn count restarts.
            if (IsBotSeat(player)) BotAnchor?.OnDropped();
            // Started and Landed are raised together, one after the other, as soon as the drop
            // succeeds.
            AnchorStarted?.Invoke(anchor);
            AnchorLanded?.Invoke(anchor);
            return AbilityFailure.None;
        }

        public void AimAnchor(int player, Vector2 direction)
        {
            if (CurrentAnchor != null && CurrentAnchor.Owner == player) CurrentAnchor.SetAim(direction);
        }

        public void ReleaseAnchor(int player)
        {
            if (CurrentAnchor != null && CurrentAnchor.Owner == player) CurrentAnchor.Release();
        }

        /// <summary>
        /// Always reports success, even when no anchor of this seat exists to release.
        /// </summary>
        AbilityFailure ReleaseRequest(int player)
        {
            ReleaseAnchor(player);
            return AbilityFailure.None;
        }

        /// <summary>
        /// Ignores release events from an anchor that is no longer the current one.
        /// </summary>
        void OnAnchorReleased(AnchorDrop anchor)
        {
            if (anchor == CurrentAnchor) AnchorReleased?.Invoke(anchor);
        }

        void EndAnchor()
        {
            var anchor = CurrentAnchor;
            if (anchor == null) return;
            CurrentAnchor = null;
            // The handler is removed before End runs, then AnchorEnded is raised.
            anchor.Released -= OnAnchorReleased;
            anchor.End();
            AnchorEnded?.Invoke(anchor);
        }

        /// <summary>The bot's anchor: aim and let go a beat after it lands; otherwise
        /// look ahead and drop it when the cue ball is headed for a pocket or for nothing.</summary>
        void AnchorBrain()
        {
            // Does nothing unless the bot's ability is Anchor Drop.
            var seat = Match.Player(Bot);
            if (seat?.Ability == null || seat.Ability.board != BoardEffect.AnchorDrop) return;
            var anchor = CurrentAnchor;
            if (anchor != null && anchor.Owner == Bot && anchor.State == AnchorPhase.Falling)
            {
                // On the first frame of a falling bot anchor, the bot aims and sets the release
                // for 0.9 seconds of unscaled time later; it returns every frame until then.
                if (botAnchorReleaseAt < 0f)
                {
                    anchor.SetAim(BotRedirect(anchor.Spot));
                    botAnchorReleaseAt = Time.unscaledTime + 0.9f;
                }
                else if (Time.unscaledTime >= botAnchorReleaseAt)
                {
                    botAnchorReleaseAt = -1f;
                    anchor.Release();
                }
                return;
            }
            // With a schedule, the bot looks ahead only when the schedule says a drop is due.
            if (BotAnchor != null && !BotAnchor.Due) return;
            if (!AnchorWindow(Bot) || Time.unscaledTime < nextAnchorLook) return;
            nextAnchorLook = Time.unscaledTime + 0.1f;

            var world = game.PhysicsWorld;
            if (anchorSim == null) anchorSim = new Physics.ShotSimulator(world.Table, world.Params);
            // The live world and obstacles are copied into the private simulator, so the forecast
            // never moves real balls. It looks 2.5 seconds ahead with at least a 0.0001-second
            // step.
            anchorSim.CopyFrom(world);
            anchorSim.Obstacles.CopyFrom(game.Obstacles);
            anchorForecast = anchorSim.Predict(Mathf.Max(game.Settings.fixedTimeStep, 0.0001f), 2.5f, anchorForecast);
            // A scratch is forecast when ball 0, the cue ball, appears among the balls pocketed.
            bool scratching = false;
            foreach (var pocketed in anchorForecast.Pocketed)
                if (pocketed.ball == 0) scratching = true;
            // A miss needs all three: no contact yet this shot, no forecast first contact for the
            // cue ball, and a cue speed under 1.2.
            bool missing = game.CurrentShot != null && game.CurrentShot.FirstContactBall < 0
                           && float.IsPositiveInfinity(anchorForecast.FirstContact[0])
                           && world.GetBall(0).Velocity.magnitude < 1.2f;
            if (scratching || missing)
            {
                botAnchorReleaseAt = -1f;
                DropAnchor(Bot);
            }
        }

        /// <summary>Where the bot sends the cue ball off its anchor: the cleanest line
        /// to pot one of its balls, else the nearest one, with its usual aim error.</summary>
        Vector2 BotRedirect(Vector2 from)
        {
            // Targets are the bot's remaining group once groups are set, otherwise every active
            // object ball except the 8. The 8 is used only when nothing else is left.
            var world = game.PhysicsWorld;
            float r = game.Settings.ballRadius;
            var targets = new List<int>();
            if (game.Rules is Game.Rules.IRulesHud hud && hud.GroupOf(Bot) != Game.Rules.BallGroup.None)
            {
                var left = hud.BallsLeftFor(game, Bot);
                if (left != null) foreach (int b in left) if (game.IsBallActive(b)) targets.Add(b);
            }
            else
            {
                for (int b = 1; b < 16; b++) if (b != 8 && game.IsBallActive(b)) targets.Add(b);
            }
            if (targets.Count == 0 && game.IsBallActive(8)) targets.Add(8);

            Vector2 dir = Vector2.zero;
            float bestScore = float.MaxValue;
            foreach (int b in targets)
            {
                var ball = world.GetBall(b).Position;
                foreach (var pocket in world.Pockets)
                {
                    var toPocket = (pocket.Position - ball).normalized;
                    // The contact point is two radii behind the ball on its line to the pocket,
                    // where the cue ball must be at impact.
                    var contact = ball - toPocket * 2f * r;
                    var approach = contact - from;
                    if (approach.magnitude < 0.01f) continue;
                    // Cuts over 65 degrees and blocked paths are skipped. The score adds the cut
                    // in degrees, 20 times the approach distance and 10 times the pocket distance.
                    // Cut 30, approach 0.5 and pocket 0.4 give 30 + 10 + 4 = 44; the lowest score
                    // wins.
                    float cut = Vector2.Angle(approach, toPocket);
                    if (cut > 65f || !PathClear(from, contact, b) || !PathClear(ball, pocket.Position, b)) continue;
                    float score = cut + 20f * approach.magnitude + 10f * (pocket.Position - ball).magnitude;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        dir = approach.normalized;
                    }
                }
            }
            // With no pottable line, the bot aims straight at the nearest target ball.
            if (dir == Vector2.zero)
            {
                float nearest = float.MaxValue;
                foreach (int b in targets)
                {
                    var to = world.GetBall(b).Position - from;
                    if (to.magnitude < nearest)
                    {
                        nearest = to.magnitude;
                        dir = to.normalized;
                    }
                }
            }
            // With no targets at all, it keeps the direction the anchor caught, or +x without an
            // anchor.
            if (dir == Vector2.zero) dir = CurrentAnchor != null ? CurrentAnchor.CaughtDirection : Vector2.right;
            // The error is uniform within plus or minus botAimErrorDegrees, converted to radians.
            // With 4 degrees, anything from -4 to +4 is possible.
            float error = Mathf.Max(0f, game.DifficultyProfile.botAimErrorDegrees) * ((float)rng.NextDouble() * 2f - 1f) * Mathf.Deg2Rad;
            float cos = Mathf.Cos(error), sin = Mathf.Sin(error);
            // A standard 2D rotation of dir by the error angle.
            return new Vector2(dir.x * cos - dir.y * sin, dir.x * sin + dir.y * cos);
        }

        /// <summary>
        /// A path is blocked when an active object ball other than the ignored one lies within two
        /// radii of the segment. The cue ball (index 0) is never checked. Board obstacles are
        /// checked last, with a one-radius clearance.
        /// </summary>
        bool PathClear(Vector2 from, Vector2 to, int ignore)
        {
            float r = game.Settings.ballRadius;
            for (int b = 1; b < 16; b++)
            {
                if (b == ignore || !game.IsBallActive(b)) continue;
                var at = game.GetBall(b).Position;
                if (Physics.BoardObstacles.SegmentDistance(from, to, at, at) < 2f * r) return false;
            }
            return game.Obstacles.Count == 0 || game.Obstacles.SegmentClear(from, to, r);
        }

        // ----- Smoke Bomb --------------------------------------------------------

        /// <summary>One screen, one player: practice or the experiment table.</summary>
        bool SingleSeat => Mode == GameMode.Practice || Mode == GameMode.Experiment;

        /// <summary>
        /// Only one smoke waits at a time, and none is queued while a cloud is up. A duplicate
        /// request is dropped.
        /// </summary>
        void QueueSmoke(int owner, AbilityDefinition ability)
        {
            if (CurrentSmoke != null || SmokePendingOwner >= 0) return;
            SmokePendingOwner = owner;
            smokePendingAbility = ability;
        }

        /// <summary>
        /// The queue is cleared first, so a start that is refused still empties it.
        /// </summary>
        void StartSmoke()
        {
            int owner = SmokePendingOwner;
            var ability = smokePendingAbility;
            SmokePendingOwner = -1;
            smokePendingAbility = null;
            if (owner < 0 || ability == null || !game || game.State == GameState.GameOver || CurrentSmoke != null) return;
            // The cloud is told the seat on roll and whether the table has one seat; SmokeCloud
            // uses them to age and cover seats.
            CurrentSmoke = new SmokeCloud(owner, ability.smoke, game.CurrentPlayer, SingleSeat);
            smokeStartShot = game.ShotCount;
            SmokeDrops++;
            if (IsBotSeat(owner)) BotSmoke?.OnDropped();
            SmokeStarted?.Invoke(CurrentSmoke);
        }

        /// <summary>
        /// Ends and announces the cloud; ApplyBlindness lifts the suppression on the next frame.
        /// </summary>
        void EndSmoke()
        {
            var cloud = CurrentSmoke;
            if (cloud == null) return;
            CurrentSmoke = null;
            cloud.End();
            SmokeEnded?.Invoke(cloud);
        }

        /// <summary>Developer shortcut: drop a Smoke Bomb for a seat right now.</summary>
        public bool DevDropSmoke(int owner)
        {
            // Works only in dev mode, while aiming, with no cloud up and the ability in the
            // catalog. It goes through the normal queue-then-start path.
            var ability = ItemCatalog.Current.Ability("ability.smoke_bomb");
            if (!DevMode.IsActive || ability == null || CurrentSmoke != null || !game || game.State != GameState.Aiming)
                return false;
            SmokePendingOwner = owner;
            smokePendingAbility = ability;
            StartSmoke();
            return CurrentSmoke != null;
        }

        /// <summary>The bot's Smoke Bomb on its schedule, saved for when it's not ahead
        /// or the human has an easy pot if its policy plays it strategically.</summary>
        void SmokeBrain()
        {
            // Runs only for a bot with an automatic smoke schedule, and only while it aims on its
            // own turn.
            var schedule = BotSmoke;
            var seat = Match.Player(Bot);
            if (schedule == null || seat?.Ability == null || seat.Ability.board != BoardEffect.SmokeBomb) return;
            if (game.State != GameState.Aiming || game.CurrentPlayer != Bot) return;
            // A drop is possible only after the break, with no cloud or queue, the bot ready and
            // not armed, no Black Hole and no ball in hand.
            bool canDrop = game.ShotCount > 0 && CurrentSmoke == null && SmokePendingOwner < 0 && !seat.Armed
                           && seat.Status == AbilityStatus.Ready && BlackHolePhase == BlackHolePhase.None
                           && game.BallInHand == BallInHandZone.None;
            // A non-strategic policy always wants the drop. A strategic one wants it when the bot
            // is level or behind, or when the human has an easy pot.
            bool wanted = !BotPolicy.smokeStrategic || BotDeficit() >= 0 || HumanHasEasyPot();
            // The schedule makes the final call. Activation passes canUse true because the checks
            // above stand in for it.
            if (schedule.ShouldArm(game.ShotCount, canDrop, wanted))
                Match.TryActivate(Bot, Bot, true, game.SpinAvailable);
        }

        bool HumanHasEasyPot()
        {
            if (!(game.Rules is Game.Rules.IRulesHud hud)) return false;
            var left = hud.BallsLeftFor(game, Human);
            if (left == null) return false;
            // True when any of the human's active balls sits within 0.32 of a pocket center.
            // Without rules that report groups, it is false.
            foreach (int b in left)
                if (game.IsBallActive(b) && NearestPocketDistance(game.GetBall(b).Position) < 0.32f) return true;
            return false;
        }

        // ----- Desert Sand -------------------------------------------------------

        void QueueSand(int owner, AbilityDefinition ability)
        {
            // Unlike smoke, a newer queued sand replaces an older one.
            SandPendingOwner = owner;
            sandPendingAbility = ability;
        }

        /// <summary>The drift an owner lays; the bot's policy scales its drag and, when
        /// weak, takes a patch away.</summary>
        public DesertDriftSettings DriftSettingsFor(int owner, AbilityDefinition ability)
        {
            // With no ability the default drift is used.
            var settings = ability != null ? ability.drift : DesertDriftSettings.Default;
            if (IsBotSeat(owner) && BotPolicy != null)
            {
                // The bot's strength is clamped to 0.25..1.5 and scales the drag; below 0.7 one
                // patch is removed, keeping at least one. For example, strength 0.5 on drag 2 with
                // 3 patches gives drag 1 and 2 patches.
                float strength = Mathf.Clamp(BotPolicy.driftStrength, 0.25f, 1.5f);
                settings.drag *= strength;
                if (strength < 0.7f) settings.patches = Mathf.Max(1, settings.patches - 1);
            }
            return settings;
        }

        /// <summary>
        /// The queue is cleared first, and nothing starts after game over.
        /// </summary>
        void StartSand()
        {
            int owner = SandPendingOwner;
            var ability = sandPendingAbility;
            SandPendingOwner = -1;
            sandPendingAbility = null;
            if (owner < 0 || ability == null || !game || game.State == GameState.GameOver) return;
            EndSand();
            var settings = DriftSettingsFor(owner, ability);
            var t = game.Settings.table;
            // Seeded from the rack, shot count and owner, so the same rack, shot and owner give
            // the same seed. Pockets are passed only when a physics world exists.
            var patches = DesertSand.Layout(settings, DesertSand.SeedFor(game.RackCount, game.ShotCount, owner), t.length, t.width,
                game.PhysicsWorld != null ? game.PhysicsWorld.Pockets : null, game.Settings.ballRadius);
            // Only the authoritative screen adds the sand as a step effect; a mirror just shows
            // it.
            CurrentSand = new DesertSand(owner, settings, patches, game.CurrentPlayer, !IsMirror);
            lastSandShot = game.ShotCount;
            if (!IsMirror) game.AddStepEffect(CurrentSand);
            SandStarted?.Invoke(CurrentSand);
        }

        /// <summary>
        /// Removes the step effect too, which covers authoritative sand.
        /// </summary>
        void EndSand()
        {
            var sand = CurrentSand;
            if (sand == null) return;
            CurrentSand = null;
            sand.End();
            if (game) game.RemoveStepEffect(sand);
            SandEnded?.Invoke(sand);
        }

        /// <summary>Applies the Poison Trail's penalties to a shot's outcome, and a
        /// pending poisoned turn skip.</summary>
        public ShotOutcome Filter(PoolGameManager g, ShotRecord shot, ShotOutcome outcome)
        {
            // Runs as the game's outcome filter, which Update registers only on a non-mirror
            // screen. The pending skip is handled first, then the trail penalty.
            if (shot == null) return outcome;
            // A pending skip applies to another seat's shot that would pass the turn back to the
            // poisoned seat; that shooter keeps the turn instead.
            if (PoisonSkipPending >= 0 && shot.Shot.Player != PoisonSkipPending && outcome.SwitchTurn)
            {
                int skipper = PoisonSkipPending;
                PoisonSkipPending = -1;
                // If that outcome gives ball in hand, the skip is used up with no effect.
                if (!outcome.BallInHand)
                {
                    outcome.SwitchTurn = false;
                    outcome.Message = Append(outcome.Message, NameOf(g, skipper) + " is poisoned and skips the turn.");
                    PoisonTurnSkipped?.Invoke(skipper);
                }
            }
            var trail = CurrentTrail;
            // A penalty needs an authoritative trail that has been touched and not yet spent, and
            // only for the toucher's own shot.
            if (trail == null || !trail.Authoritative || !trail.Touched || trail.Spent || shot.Shot.Player != trail.TouchedBy)
                return outcome;

            string who = NameOf(g, trail.TouchedBy);
            // Three cases. A ghost that touched nothing, with no scratch and ball in hand, loses
            // the foul but passes the turn and skips the next. A shooter who would keep the turn
            // loses it. A shooter already losing the turn also skips their next one.
            if (ghostFirstContact < 0 && !shot.CueBallPocketed && outcome.BallInHand)
            {
                // The ghosted cue ball touched nothing: no foul, but the turn passes
                // and the next one is skipped.
                outcome.BallInHand = false;
                outcome.BallInHandZone = BallInHandZone.None;
                outcome.SwitchTurn = true;
                PoisonSkipPending = trail.TouchedBy;
                outcome.Message = who + " touched the Poison Trail: the ghost ball passed through everything, and their next turn is skipped.";
            }
            else if (!outcome.SwitchTurn)
            {
                outcome.SwitchTurn = true;
                outcome.Message = who + " touched the Poison Trail and loses the turn.";
            }
            else
            {
                // The shooter lost the turn anyway: the botched shot skips their next turn too.
                PoisonSkipPending = trail.TouchedBy;
                outcome.Message = Append(outcome.Message, who + " touched the Poison Trail: their next turn is skipped.");
            }
            // Spending the trail limits it to one penalty per touch.
            trail.Spend();
            TrailPenalties++;
            TrailPenalty?.Invoke(trail, trail.TouchedBy);
            return outcome;
        }

        /// <summary>
        /// Uses the rules' player names when available, otherwise "Player 1" or "Player 2".
        /// </summary>
        static string NameOf(PoolGameManager g, int player)
        {
            return g.Rules is IPoolPlayerInfo info ? info.PlayerName(player) : "Player " + (player + 1);
        }

        /// <summary>
        /// Joins with one space, or returns the addition alone when the message is empty.
        /// </summary>
        static string Append(string message, string more)
        {
            return string.IsNullOrEmpty(message) ? more : message + " " + more;
        }

        /// <summary>Mirror screens follow the trail from the cue ball: record it while
        /// its owner shoots, then check the others' shots for touches.</summary>
        void MirrorTrail()
        {
            // Only for a non-authoritative trail while balls roll and the cue ball is on the
            // table.
            var trail = CurrentTrail;
            if (trail == null || trail.Authoritative || !game.IsBallActive(0) || game.State != GameState.Simulating)
                return;
            // During the owner's shot the trail records the cue ball's path; once recording is
            // finished, other shots are checked for touches.
            if (trail.Recording && game.CurrentPlayer == trail.Owner)
                trail.Record(game.CueBallPosition);
            else if (!trail.Recording)
                trail.Check(game.CurrentPlayer, game.CueBallPosition, game.ShotCount);
        }

        /// <summary>Lays this shot's fire field ahead of the cue ball.</summary>
        void StartFire(ShotInfo info, AbilityDefinition ability)
        {
            // Any earlier field ends first, so one fire is on the table at a time.
            EndFire();
            var t = game.Settings.table;
            // Place finds the center from the cue ball and shot direction and returns the radius.
            // The seed comes from the shot count and that center.
            var center = FireField.Place(game.CueBallPosition, info.Direction, ability.fire, t.length, t.width,
                game.PhysicsWorld.Pockets, game.Settings.ballRadius, out float radius);
            CurrentFire = new FireField(center, radius, ability.fire, FireField.SeedFor(game.ShotCount, center));
            game.AddStepEffect(CurrentFire);
            FireStarted?.Invoke(CurrentFire);
        }

        void OnTurnChanged(int previous, int current)
        {
            // Trail and sand age on every turn event, even when the same seat keeps the turn.
            if (CurrentTrail != null)
            {
                CurrentTrail.OnTurn(current);
                if (CurrentTrail.Ended) EndTrail();
            }
            if (CurrentSand != null)
            {
                CurrentSand.OnTurn(current);
                if (CurrentSand.Ended) EndSand();
            }
            // Smoke and the bot schedules count only real seat changes.
            if (previous != current)
            {
                if (CurrentSmoke != null)
                {
                    CurrentSmoke.OnTurn(current);
                    if (CurrentSmoke.Ended) EndSmoke();
                }
                // In two-seat modes a queued smoke drops once the turn leaves its owner: at once
                // if aiming, otherwise at the next Aiming via smokeDropReady.
                if (SmokePendingOwner >= 0 && current != SmokePendingOwner && !SingleSeat)
                {
                    smokeDropReady = true;
                    if (game.State == GameState.Aiming) { smokeDropReady = false; StartSmoke(); }
                }
                // The bot's schedules count passed turns once play has started.
                if (game.ShotCount > 0) BotSmoke?.OnTurnPassed();
                if (game.ShotCount > 0) BotAnchor?.OnTurnPassed();
            }
            // Only the authoritative screen moves the match's turn state; a mirror gets seat state
            // through MirrorSeat.
            if (!IsMirror) Match?.OnTurnChanged(previous, current);
            ApplyCueLook();
        }

        void OnState(GameState state)
        {
            // Ghosting lasts only while balls roll, and the cue ball is moved off any ball it
            // overlaps.
            if (state != GameState.Simulating) EndGhost();
            // Game over clears sand, smoke and the anchor and drops any queued smoke, but leaves
            // fire and trail in place.
            if (state == GameState.GameOver)
            {
                EndSand();
                EndSmoke();
                EndAnchor();
                SmokePendingOwner = -1;
                smokePendingAbility = null;
                smokeDropReady = false;
                return;
            }
            if (state == GameState.Aiming)
            {
                // Ages the cloud once per shot count, before a pending one may drop, so a new
                // cloud does not age on its first aim.
                if (CurrentSmoke != null && smokeStartShot != game.ShotCount)
                {
                    smokeStartShot = game.ShotCount;
                    CurrentSmoke.OnShot();
                    if (CurrentSmoke.Ended) EndSmoke();
                }
                // On one seat a queued smoke drops at the next aim; otherwise only once
                // smokeDropReady was set by a turn change.
                if (SmokePendingOwner >= 0 && (SingleSeat || smokeDropReady)) StartSmoke();
                smokeDropReady = false;
                // The same age-then-start order as smoke, so new sand is not aged on the aim where
                // it appears.
                if (CurrentSand != null && lastSandShot != game.ShotCount)
                {
                    lastSandShot = game.ShotCount;
                    CurrentSand.OnShot();
                    if (CurrentSand.Ended) EndSand();
                }
                if (SandPendingOwner >= 0) StartSand();
                // Fire ends at every aim, so a field lasts one shot.
                EndFire();
                if (CurrentTrail != null)
                {
                    // A recording trail is finished at the next aim; a touched one is spent.
                    if (CurrentTrail.Recording) CurrentTrail.Finish(game.CurrentPlayer);
                    else if (CurrentTrail.Touched) CurrentTrail.Spend();
                    if (CurrentTrail.Ended) EndTrail();
                }
                // An anchor that was released is gone at the next aim; a falling one stays.
                if (CurrentAnchor != null && CurrentAnchor.State != AnchorPhase.Falling) EndAnchor();
                ShotAbility = null;
                ShotAbilityOwner = -1;
                ApplyCueLook();
            }
        }

        /// <summary>
        /// Set once the outcome filter is registered. That is done in Update, not OnEnable, and
        /// only on a non-mirror screen.
        /// </summary>
        bool filterAdded;
        int ghostFirstContact = -1;          // cue ball's first contact in the GHOSTED shot (-1 = none)
        /// <summary>
        /// False until the cue view reports it is built, so Update keeps retrying the tint.
        /// </summary>
        bool lookApplied;

        void Update()
        {
            if (Match == null || !game || !game.IsInitialized) return;
            if (!lookApplied) ApplyCueLook();           // cue model finished building late
            // A mirror follows the peer through TickMirror. The authoritative screen ticks unless
            // paused offline.
            if (IsMirror) Match.TickMirror(Time.unscaledDeltaTime);
            else if (!game.Paused || Mode == GameMode.Online)
            {
                // Online play keeps the cooldown clock running through a pause.
                Match.Tick(Time.unscaledDeltaTime);
            }
            // A Black Hole setup is cancelled as soon as its seat loses the right to act, for
            // example on a turn change, a pause or a freeze.
            if (IsTargeting && !CanAct(TargetingPlayer)) CancelTargeting();
            UpdateWarp();
            if (CurrentFire != null && !CurrentFire.Alive) EndFire();
            if (!filterAdded && !IsMirror) { game.AddOutcomeFilter(this); filterAdded = true; }
            if (IsMirror) MirrorTrail();
            // The anchor ticks on unscaled time and stops while paused.
            if (CurrentAnchor != null && !game.Paused) CurrentAnchor.Tick(Time.unscaledDeltaTime);
            // An anchor that has let go ends once the shot settles.
            if (CurrentAnchor != null && CurrentAnchor.State != AnchorPhase.Falling && game.State != GameState.Simulating)
                EndAnchor();

            ApplyGuide();
            ApplyPresentation();
            ApplyBlindness();
            // The three bot routines run every frame in VersusBot unless paused or frozen; each
            // one does its own gating inside.
            if (Mode == GameMode.VersusBot && !game.Paused && !game.Frozen)
            {
                SmokeBrain();
                AnchorBrain();
                BotBrain();
            }
        }

        /// <summary>Smoke on the table hides the trajectory and the cue's aim aids;
        /// against a bot, a cloud that covers the bot adds to its aim error.</summary>
        void ApplyBlindness()
        {
            // Runs every frame, so ending the cloud restores the trajectory and aim aids on the
            // next frame.
            bool blind = TableObscured;
            if (trajectory) trajectory.Suppressed = blind;
            if (cueView) cueView.SuppressAimAids = blind;
            if (Mode != GameMode.VersusBot) return;
            if (!bot) bot = game.GetComponentInChildren<PoolBot>(true);
            if (!bot) bot = FindAnyObjectByType<PoolBot>();
            // The bot's blind aim applies only while the cloud covers seat 1; otherwise it is
            // reset to zero.
            if (bot) bot.BlindAimDegrees = blind && CurrentSmoke.Covers(1)
                ? Mathf.Max(0f, CurrentSmoke.Settings.blindAimDegrees) : 0f;
        }

        /// <summary>The trajectory preview's length and rebounds for the aiming player.</summary>
        void ApplyGuide()
        {
            // Reads the guide settings for the seat on roll each frame.
            if (!trajectory) return;
            int aimer = game.CurrentPlayer;
            trajectory.LengthMultiplier = Match.GuideMultiplier(aimer);
            trajectory.ExtraRebounds = Match.ExtraRebounds(aimer);
        }
        /// <summary>Slows the shot's playback while the shooter's abilities ask for it.</summary>
        void ApplyPresentation()
        {
            // Outside a rolling shot the speed is 1.
            var shot = game.CurrentShot;
            float speed = game.State == GameState.Simulating && shot != null
                ? Match.PresentationSpeed(shot.Shot.Player) : 1f;
            // Values at or above 0.999 count as normal speed and clear this component's override.
            if (speed < 0.999f) game.SetPresentationSpeed(this, speed);
            else game.ClearPresentationSpeed(this);
        }

        /// <summary>
        /// Puts the guide back to length 1 and no extra rebounds; ApplyGuide sets it again on the
        /// next frame.
        /// </summary>
        void ResetVisuals()
        {
            if (trajectory)
            {
                trajectory.LengthMultiplier = 1f;
                trajectory.ExtraRebounds = 0;
            }
        }

        /// <summary>Re-tint the cue whenever the player ON THIS SCREEN changes:
        /// your style always shows here, and the opponent's shows at their turn.</summary>
        void ApplyCueLook()
        {
            // Skipped without a cue view or game; lookApplied records whether the cue model was
            // ready.
            if (!cueView || !game) return;
            lookApplied = cueView.IsBuilt;
            int p = game.CurrentPlayer;
            // Starts from the seat's stored loadout, falling back to the local one.
            var look = p >= 0 && p < loadouts.Length ? loadouts[p] : LocalLoadout;
            // A seat played on this device reloads the live loadout, so equipment changes show at
            // once: online the locally controlled seat, against a bot seat 0, and in the other
            // modes every seat.
            if (Mode == GameMode.Online ? game.IsLocallyControlled(p) : Mode != GameMode.VersusBot || p == 0)
                look = Mode == GameMode.Practice ? PracticeLocker.Loadout() : Loadout.Local();
            cueView.SetPalette(CueModel.PaletteFor(look.Cue, look.Chalk));
        }

        // ----- online execution ------------------------------------------------

        /// <summary>Forward a button press to the authoritative peer (the one that owns the rules).</summary>
        bool Request(RemoteAbilityAction action, int player, Vector2 spot)
        {
            // Returns false when no handler is installed; callers report that as NotNow.
            return RemoteRequest != null && RemoteRequest(action, player, spot);
        }
        /// <summary>
        /// Set by the network layer. It returns whether the request was sent.
        /// </summary>
        public System.Func<RemoteAbilityAction, int, Vector2, bool> RemoteRequest;

        // Black Hole requests already sent to the authoritative peer, so each is sent once.
        bool holeRequested, destinationRequested, cancelRequested;

        /// <summary>On a guest screen a press goes to the authoritative peer: request
        /// it there, show nothing until its log says so.</summary>
        AbilityFailure PressOnGuest(int player)
        {
            // Only seats this device controls may press.
            var p = Match.Player(player);
            if (p == null || !game.IsLocallyControlled(player)) return AbilityFailure.Disabled;
            if (p.Ability != null && p.Ability.activation == AbilityActivation.Targeted)
            {
                if (TargetingPlayer != player) return BeginTargeting(player);
                if (BlackHolePhase == BlackHolePhase.PullingBallIn || BlackHolePhase == BlackHolePhase.EjectingBall)
                    return AbilityFailure.AlreadyActive;
                CancelTargeting();
                return AbilityFailure.None;
            }
            // A press while armed is forwarded without a pre-check, so disarming still reaches the
            // peer; any other press is checked locally first.
            if (!p.Armed)
            {
                var precheck = Match.Check(player, game.CurrentPlayer, CanUse(player), game.SpinAvailable);
                if (precheck != AbilityFailure.None) return precheck;
            }
            if (!Request(RemoteAbilityAction.Press, player, default)) return AbilityFailure.NotNow;
            return AbilityFailure.None;
        }

        /// <summary>Answer a forwarded request on the authoritative side: the SAME
        /// press/Black-Hole paths as local play, so cost, cancel and warp rules all hold.
        /// Player/spot are untrusted (wire): everything is seat-validated.</summary>
        public AbilityFailure HandleRemote(RemoteAbilityAction action, int player, Vector2 spot)
        {
            // Refuses seats this device controls, non-online modes and mirror screens, so a peer
            // can only act for its own seat.
            if (Match == null || IsMirror || Mode != GameMode.Online || game.IsLocallyControlled(player))
                return AbilityFailure.Disabled;
            var p = Match.Player(player);
            if (p == null) return AbilityFailure.Disabled;
            bool targeted = p.Ability != null && p.Ability.activation == AbilityActivation.Targeted;
            switch (action)
            {
                case RemoteAbilityAction.Press:
                    // A targeted seat that is not already targeting cannot press; its Black Hole
                    // starts only through PlaceHole.
                    return targeted && TargetingPlayer != player ? AbilityFailure.NotNow : PressAbility(player);
                case RemoteAbilityAction.PlaceHole:
                {
                    if (!targeted) return AbilityFailure.BadTarget;
                    // PlaceHole begins the setup if idle, then places the hole. A failed placement
                    // ends this seat's unfinished setup, so nothing is left half-built.
                    if (BlackHolePhase == BlackHolePhase.None)
                    {
                        var began = BeginTargeting(player);
                        if (began != AbilityFailure.None) return began;
                    }
                    var result = PlaceBlackHole(player, spot);
                    if (result != AbilityFailure.None && BlackHolePhase == BlackHolePhase.PlacingBlackHole
                                                      && TargetingPlayer == player)
                        EndBlackHole();
                    return result;
                }
                case RemoteAbilityAction.Destination:
                    return ChooseDestination(player, spot);
                // Any other action is treated as a cancel by the targeting seat.
                default:
                    if (TargetingPlayer == player) CancelTargeting();
                    return AbilityFailure.None;
            }
        }

        // ----- the bot, using the players' very own abilities and items -------

        /// <summary>Plays the bot's item plans and its cue's ability once per turn, and
        /// answers the human's armed ability with a Breaker after its reaction time.</summary>
        void BotBrain()
        {
            var policy = BotPolicy;
            bool useItems = botUsesItems && policy.UsesItems;
            // Returns early when the bot uses no items and has no chance or situational rule for
            // its ability.
            if (!useItems && policy.abilityChance <= 0f && !policy.abilitySituational) return;
            var human = Match.Player(0);

            // Plans once per bot turn, keyed on the shot count.
            if (game.State == GameState.Aiming && game.CurrentPlayer == 1 && botTurnShotCount != game.ShotCount)
            {
                botTurnShotCount = game.ShotCount;
                var bot = Match.Player(1);
                // The bot sees the human as a threat while they hold a curse or a breaker.
                bool humanArming = human != null && (Match.ItemCount(0, DefensiveKind.SealingCurse) > 0
                                                     || Match.ItemCount(0, DefensiveKind.AbilityBreaker) > 0);
                // && binds first: the shield is used on a seen threat when shieldOnThreat is set,
                // otherwise on a chance roll. The roll only draws a random number when the first
                // part is false.
                bool useShield = policy.shieldOnThreat && humanArming || Roll(policy.shieldChance);
                if (useItems && useShield && Match.CheckItem(1, DefensiveKind.AbilityShield, 1) == AbilityFailure.None)
                    Match.UseItem(1, DefensiveKind.AbilityShield, 1);
                // Curse the human while they're ready to be cursed (smart) — otherwise gamble on the roll.
                bool curseHuman = policy.curseSmart
                    ? human != null && human.Status == AbilityStatus.Ready && human.Ability != null
                    : Roll(policy.curseChance);
                // curseHuman comes from the smart readiness test or a chance roll; the item check
                // then confirms the curse can be used.
                if (useItems && curseHuman && Match.CheckItem(1, DefensiveKind.SealingCurse, 1) == AbilityFailure.None)
                    Match.UseItem(1, DefensiveKind.SealingCurse, 1);
                // With no ability the board is None, and that falls into the situational or chance
                // branch.
                BoardEffect botBoard = bot.Ability != null ? bot.Ability.board : BoardEffect.None;
                // Anchor Drop is never armed here. Smoke is armed only without a schedule and with
                // nothing queued or up. Trail and drift use their own reads. A situational policy
                // arms when behind or with five or fewer object balls; otherwise it rolls.
                bool arm = botBoard != BoardEffect.AnchorDrop && (botBoard == BoardEffect.SmokeBomb
                    ? BotSmoke == null && CurrentSmoke == null && SmokePendingOwner < 0 && game.ShotCount > 0 && Roll(policy.abilityChance)
                    : botBoard == BoardEffect.PoisonTrail ? TrailWorthIt(policy)
                    : botBoard == BoardEffect.DesertDrift ? DriftWorthIt(policy)
                    : policy.abilitySituational ? BotDeficit() > 0 || game.ActiveObjectBallCount <= 5
                    : Roll(policy.abilityChance));
                if (bot.Status == AbilityStatus.Ready && arm)
                    Match.TryActivate(1, 1, true, game.SpinAvailable);
            }

            // The Breaker reply waits reactionSeconds after the human armed, giving them a window
            // to shoot first.
            if (useItems && human != null && human.Armed && humanArmedAt >= 0f
                && reactedToArming != Mathf.RoundToInt(humanArmedAt * 1000f)
                && Time.unscaledTime - humanArmedAt >= policy.reactionSeconds)
            {
                // Marked before the roll, so a failed roll is not retried for the same arming.
                reactedToArming = Mathf.RoundToInt(humanArmedAt * 1000f);
                // A smart breaker only answers abilities that change the shot.
                if ((!policy.breakerSmart || ChangesTheShot(human.Ability))
                    && Roll(policy.breakerChance) && Match.CheckItem(1, DefensiveKind.AbilityBreaker, game.CurrentPlayer) == AbilityFailure.None)
                    Match.UseItem(1, DefensiveKind.AbilityBreaker, game.CurrentPlayer);
            }
        }

        /// <summary>
        /// A zero chance draws no random number, so the random sequence depends on which chances
        /// are set.
        /// </summary>
        bool Roll(float chance)
        {
            return chance > 0f && rng.NextDouble() < chance;
        }

        /// <summary>How many points behind the bot is (>0 = behind), after the current shot.</summary>
        int BotDeficit()
        {
            // Zero until groups are assigned or when the rules report none.
            var rules = game.Rules;
            if (!(rules is Game.Rules.IRulesHud hud) || hud.GroupOf(1) == Game.Rules.BallGroup.None) return 0;
            // Counts each seat's remaining balls, not counting the 8. The bot with 5 left against
            // the human's 3 gives 2, meaning it is behind.
            int Left(int p) { int n = 0; var l = hud.BallsLeftFor(game, p); if (l != null) foreach (int b in l) if (b != 8) n++; return n; }
            return Left(1) - Left(0);
        }

        /// <summary>The bot's read on its Poison Trail: does the table ask for one now?</summary>
        bool TrailWorthIt(BotAbilityPolicy policy)
        {
            // Before the first shot or with a trail already down, the answer is no.
            if (CurrentTrail != null || game.ShotCount == 0) return false;                 // one at a time, and not on the break
            if (!policy.abilitySituational) return Roll(policy.abilityChance);
            // Counts the human's remaining group balls. Before groups exist, half the active
            // object balls are used: 9 gives 4.
            int objects = 0;
            if (game.Rules is Game.Rules.IRulesHud hud && hud.GroupOf(0) != Game.Rules.BallGroup.None)
            {
                var left = hud.BallsLeftFor(game, 0);
                if (left != null) foreach (int b in left) if (b != 8) objects++;
            }
            else objects = game.ActiveObjectBallCount / 2;                                  // no group yet to count
            var t = game.Settings.table;
            var cue = game.CueBallPosition;
            // The cue ball must be more than five radii from each cushion edge.
            float band = game.Settings.ballRadius * 5f;                                     // the cue has room to curve
            bool inField = cue.x > band && cue.x < t.length - band && cue.y > band && cue.y < t.width - band;
            return objects >= 3 && inField && Roll(policy.trailChance);
        }

        /// <summary>The bot's read on its Desert Sand: the human's balls far from the pockets, or the bot behind.</summary>
        bool DriftWorthIt(BotAbilityPolicy policy)
        {
            // One sand at a time, and none on the break.
            if (CurrentSand != null || SandPendingOwner >= 0 || game.ShotCount == 0) return false;
            if (!policy.abilitySituational) return Roll(policy.abilityChance);
            float depth = 0f; int n = 0;
            if (game.Rules is Game.Rules.IRulesHud hud && hud.GroupOf(0) != Game.Rules.BallGroup.None)
            {
                var left = hud.BallsLeftFor(game, 0);
                if (left != null) foreach (int b in left)
                    if (game.IsBallActive(b)) { depth += NearestPocketDistance(game.GetBall(b).Position); n++; }
            }
            // Yes when the human's balls average more than 0.45 from the pockets or the bot is
            // behind, then a roll on the drift chance.
            return (n > 0 && depth / n > 0.45f || BotDeficit() > 0) && Roll(policy.driftChance);
        }

        /// <summary>
        /// Falls back to 0 when there is no physics world or no pocket.
        /// </summary>
        float NearestPocketDistance(Vector2 p)
        {
            float best = float.MaxValue;
            if (game.PhysicsWorld != null)
                foreach (var pk in game.PhysicsWorld.Pockets) best = Mathf.Min(best, (pk.Position - p).magnitude);
            return best == float.MaxValue ? 0f : best;
        }

        /// <summary>
        /// A board effect or a power or spin boost counts. The 1.001 bound ignores multipliers at
        /// 1.
        /// </summary>
        static bool ChangesTheShot(AbilityDefinition a)
        {
            return a != null && (a.board != BoardEffect.None
                                 || a.effects.powerMultiplier > 1.001f || a.effects.spinMultiplier > 1.001f);
        }

        /// <summary>
        /// shieldChance 1 makes the Classic bot use a shield on each of its turns while it has one.
        /// </summary>
        BotAbilityPolicy ClassicPolicy()
        {
            return new BotAbilityPolicy
            {
                shields = botShields, breakers = botBreakers, curses = botCurses,
                shieldChance = 1f,
                abilityChance = botAbilityChance, breakerChance = botBreakerChance, curseChance = botCurseChance,
                reactionSeconds = botReactionSeconds
            };
        }

        /// <summary>The bot opponent's cue, chalk and (if its cue carries one) ability;
        /// the house loadout when it has no cue of its own.</summary>
        Loadout BotLoadout()
        {
            // With no opponent the cue id is empty.
            var catalog = ItemCatalog.Current;
            var cue = catalog.Cue(BotOpponent.Current?.CueId ?? "");
            // Without an opponent the cue's ability is kept.
            bool cueAbility = BotOpponent.Current == null || BotOpponent.Current.CueAbility;
            // With no cue found, the house loadout with botAbility is used.
            if (cue == null) return Loadout.House(botAbility);
            return new Loadout(cue, catalog.StarterChalk, cueAbility ? catalog.Ability(cue.abilityId) : null);
        }

        /// <summary>The cue ball passes through other balls after touching a Poison Trail.</summary>
        public bool CueGhost { get; private set; }

        /// <summary>Turn on ghosting for the cue ball, remembering the first thing the
        /// shot touched so the filter can tell a shot that hit something from one that didn't.</summary>
        void StartGhost()
        {
            // Records the first contact made before ghosting, then turns ghosting on only if it is
            // not already on and a physics world exists.
            if (CueGhost || !game || game.PhysicsWorld == null) return;
            ghostFirstContact = game.CurrentShot != null ? game.CurrentShot.FirstContactBall : -1;
            // CueGhost takes the engine's answer, so a refused ghost leaves it false.
            CueGhost = game.PhysicsWorld.SetBallGhost(0, true);
        }

        /// <summary>Drops the ghosting and, when asked, puts the cue ball back somewhere
        /// legal: ghosted, it may have ended exactly where another ball sits.</summary>
        void EndGhost(bool relocate = true)
        {
            // Does nothing unless ghosting is on; the flag is cleared before the world is checked.
            if (!CueGhost) return;
            CueGhost = false;
            if (!game || game.PhysicsWorld == null) return;
            game.PhysicsWorld.SetBallGhost(0, false);
            // Only when asked, and only when the cue ball is still on the table.
            if (!relocate || !game.IsBallActive(0)) return;
            var from = game.CueBallPosition;
            // A legal spot is left where it is.
            if (game.IsValidBallSpot(from, 0)) return;
            float r = game.Settings.ballRadius;
            // Searches outward in rings half a radius apart, with 8 + 4 × ring points each. Ring 1
            // tries 12 points at 0.5r, and ring 40 tries 168 points at 20r.
            for (int ring = 1; ring <= 40; ring++)
            {
                float d = ring * r * 0.5f;
                int steps = 8 + ring * 4;
                for (int i = 0; i < steps; i++)
                {
                    float a = i * Mathf.PI * 2f / steps;
                    var candidate = from + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d;
                    if (game.IsValidBallSpot(candidate, 0))
                    {
                        // The first legal point found is used, with the ball at rest.
                        game.PhysicsWorld.SetBall(0, candidate, Vector2.zero, active: true);
                        game.RefreshViews();
                        return;
                    }
                }
            }
            // no free nearby spot: keep where it ended instead of snapping it to the head.
        }

        // ----- The Poison Trail -------------------------------------------------

        void StartTrail(int owner, AbilityDefinition ability, bool authoritative)
        {
            // Any earlier trail ends first, so only one is on the table.
            EndTrail();
            // Starts at the cue ball's spot with 0.6 of the ball radius as its width argument.
            CurrentTrail = new PoisonTrail(owner, ability.poison, game.CueBallPosition, authoritative,
                game.Settings.ballRadius * 0.6f);
            // Ghosting starts only for an authoritative trail; a mirror just raises the touch
            // event.
            CurrentTrail.TouchedEvent += t =>
            {
                if (t.Authoritative) StartGhost();
                TrailTouched?.Invoke(t);
            };
            // Only an authoritative trail joins the physics steps.
            if (authoritative) game.AddStepEffect(CurrentTrail);
            TrailStarted?.Invoke(CurrentTrail);
        }

        void EndTrail()
        {
            // Removes the step effect, ends the trail and announces it. Nothing happens if there
            // is no trail.
            var t = CurrentTrail;
            if (t == null) return;
            CurrentTrail = null;
            if (game) game.RemoveStepEffect(t);
            t.End();
            TrailEnded?.Invoke(t);
        }
    }
}
