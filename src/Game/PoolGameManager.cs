using System;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Game.Abilities;
using ElteRel.Game.Rules;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// Awake and Update run before scripts at default order.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class PoolGameManager : MonoBehaviour
    {
        [SerializeField] private PoolSettings settings;
        [SerializeField] private TableView tableView;
        [Tooltip("Parent for spawned ball views. Created if empty.")]
        [SerializeField] private Transform ballRoot;

        [Tooltip("Play on a private copy of the settings (the Physics Lab preview). Off: practice uses RuntimeSettings.ForPractice, competitive matches a fresh production copy.")]
        [SerializeField] private bool isolatedSettings;

        private enum SettingsCategory
        {
            Unresolved,     // first Initialize() resolves it
            Source,         // not playing: the asset itself (EditMode)
            Practice,       // shared practice runtime copy
            Production,     // fresh production copy (IsMatch(mode))
            Isolated        // owned copy of the assigned asset (Physics Lab preview)
        }

        private SettingsCategory category;
        private bool ownsSettings;          // DestroySafe touches only our copies, never the asset or a rebuilt object
        private PoolSettings sourceSettings; // the assigned asset; runtime categories copy from it
        private IPoolRules practiceRules;
        private IPoolRules rules;
        public PoolSettings Settings => settings;

        /// <summary>The physics world the table runs on; null until initialized.</summary>
        public IPoolPhysicsWorld PhysicsWorld => world;

        /// <summary>
        /// Picks the settings object for a mode: isolated and experiment sessions get an owned copy
        /// of the asset, matches a fresh production copy, everything else the shared practice copy.
        /// Outside play mode the asset itself is used.
        /// </summary>
        private void ResolveSettings(GameMode mode)
        {
            if (!Application.isPlaying)
            {
                category = SettingsCategory.Source; // pure-logic EditMode scenes run on the asset itself
                return;
            }

            // Experiment mode always gets an isolated copy, even with isolatedSettings off.
            var wanted = isolatedSettings || mode == GameMode.Experiment
                ? SettingsCategory.Isolated
                : IsMatch(mode)
                    ? SettingsCategory.Production
                    : SettingsCategory.Practice;
            // Production is rebuilt on every call, so each match starts from a fresh copy. The
            // other categories keep their object.
            if (wanted == category && category != SettingsCategory.Production)
                return; // practice/isolated/source categories are stable objects; production always rebuilds

            // The previous owned copy is destroyed before being replaced. The practice copy and
            // the asset are never owned, so they survive.
            ReleaseOwnedSettings();
            if (wanted == SettingsCategory.Isolated)
            {
                var profile = mode == GameMode.Experiment ? GameSession.ExperimentProfile : null;
                settings = RuntimeSettings.CreateIsolated(sourceSettings, profile,
                    mode == GameMode.Experiment ? "experiment" : "preview");
                // A null profile gives the name "Custom". Outside experiment mode the name is
                // cleared.
                ExperimentName = mode == GameMode.Experiment ? profile?.name ?? "Custom" : null;
                ownsSettings = true;
            }
            else if (wanted == SettingsCategory.Production)
            {
                settings = RuntimeSettings.CreateProduction(sourceSettings);
                // MatchGuideDetail reads Mode and Options, so both must be set before this runs.
                settings.guideDetail = MatchGuideDetail;
                ownsSettings = true;
            }
            else
            {
                // The shared practice copy is not owned. ownsSettings stays false from
                // ReleaseOwnedSettings, so it is never destroyed here.
                settings = RuntimeSettings.ForPractice(sourceSettings);
            }

            category = wanted;
            // swapping the settings object of an already-built manager must not leave the
            // world (physics params, table geometry) on the old category: re-point both
            if (world != null)
            {
                world.Params = settings.physics;
                world.Table = settings.table;
                tableView.Build(settings, world.Pockets);
                // The preview solver was built on the old table and physics. It is dropped and
                // rebuilt lazily by PredictShot.
                simulator?.Dispose();
                simulator = null;
                SettingsVersion++;
            }
        }

        private IPoolPhysicsWorld world;
        private ShotSimulator simulator;
        /// <summary>
        /// Table seconds banked but not yet stepped.
        /// </summary>
        private float accumulator;

        private BallView[] ballViews = Array.Empty<BallView>();
        private BallState[] ballStates = Array.Empty<BallState>();
        private readonly List<PhysicsEvent> eventScratch = new List<PhysicsEvent>();

        // ---------------------------------------------------------------- events
        public event Action<GameState> StateChanged;
        public event Action<ShotInfo> ShotStarted;
        public event Action<CollisionInfo> CollisionOccurred;
        public event Action<BallPocketedInfo> BallPocketed;
        public event Action<BallPocketedInfo> CueBallPocketed;
        public event Action AllBallsStopped;
        public event Action<ShotRecord, ShotOutcome> ShotCompleted;
        public event Action<ShotOutcome> GameEnded;
        public event Action<int, int> TurnChanged;
        public event Action RackReset;
        public event Action<string> StatusChanged;
        public event Action<GameMode> ModeChanged;
        public event Action<bool> PausedChanged;
        public event Action SettingsApplied;
        public event Action<RuleDecision> DecisionRequested;
        public event Action<BallInHandZone> BallInHandChanged;

        /// <summary>The cue ball was placed by hand at this table position.</summary>
        public event Action<Vector2> CueBallPlaced;

        /// <summary>An obstacle standing on the board moved a ball.</summary>
        public event Action<ObstacleHit> ObstacleBounced;

        // ---------------------------------------------------------------- state
        public GameState State { get; private set; }
        public string StatusMessage { get; private set; } = "";
        public string ErrorMessage { get; private set; }
        public int CurrentPlayer { get; private set; }
        public int PlayerCount => Mathf.Max(1, Rules?.PlayerCount ?? 1);
        public ShotRecord CurrentShot { get; private set; }
        public ShotRecord LastShot { get; private set; }
        public int ShotCount { get; private set; }
        public int RackCount { get; private set; }
        public bool IsInitialized => world != null;

        // ---------------------------------------------------------------- competitive game
        public GameMode Mode { get; private set; }
        public RulesetId Ruleset { get; private set; } = RulesetId.Practice;
        public string ExperimentName { get; private set; }
        public MatchOptions Options { get; private set; } = MatchOptions.Default(RulesetId.Practice);

        /// <summary>The shot the shooter has called for the next stroke.</summary>
        public CalledShot PendingCall { get; set; } = CalledShot.None;

        /// <summary>True when the manager runs on its own settings copy instead of the source asset
        /// (the Physics Lab preview: workbench edits must never write into the asset).</summary>
        public bool UsesIsolatedSettings => category == SettingsCategory.Isolated;

        /// <summary>True in every mode where settings participate in scoring or fairness.</summary>
        public bool SettingsLocked => IsMatch(Mode);

        /// <summary>The real match modes; every other mode plays on practice settings.</summary>
        public static bool IsMatch(GameMode mode) => mode == GameMode.VersusBot || mode == GameMode.TwoPlayer || mode == GameMode.Online;

        /// <summary>Bot difficulty: only the bot and two-player modes use it; every other mode plays Normal.</summary>
        public Difficulty Difficulty => Mode == GameMode.VersusBot || Mode == GameMode.TwoPlayer ? Options.Difficulty : Difficulty.Normal;

        /// <summary>Online match slot (0=host, 1=guest); -1 when not an online match. Decisions and input route data-driven through this.</summary>
        public int LocalPlayer => Mode == GameMode.Online ? Options.LocalPlayer : -1;

        /// <summary>Online non-host: applies authoritative updates, never simulates.</summary>
        public bool IsRemoteMirror { get; private set; }

        /// <summary>Guest: a shot request is in flight until the authoritative update arrives.</summary>
        public bool AwaitingAuthority { get; private set; }

        public event Action RemoteStateApplied;

        /// <summary>Does this local session own <paramref name="player"/>? Bots are never local; everyone is
        /// local in a single-device mode. Online: the slot set in <see cref="MatchOptions.LocalPlayer"/>.</summary>
        public bool IsLocallyControlled(int player)
        {
            // Bots are never local, online or not.
            if (rules is IPoolPlayerInfo roster && !roster.IsHuman(player)) return false;
            int local = LocalPlayer;
            // Outside online play every human seat is local.
            return local < 0 || player == local;
        }

        /// <summary>The profile the bot actually plays, after a bot opponent's override.</summary>
        public DifficultyProfile DifficultyProfile =>
            Mode == GameMode.VersusBot && BotOpponent.Current?.Profile != null
                ? BotOpponent.Current.Profile
                : DifficultyConfig.Get(Difficulty);

        public BallInHandZone BallInHand { get; private set; }

        /// <summary>The shooter declared a push-out for this shot.</summary>
        public bool PushOutDeclared { get; set; }

        /// <summary>The rule decision the match is waiting on; null otherwise.</summary>
        public RuleDecision PendingDecision { get; private set; }

        /// <summary>Bumped after settings copies are loaded into view objects.</summary>
        public int SettingsVersion { get; private set; }

        /// <summary>The imperial line between the kitchen and the playfield.</summary>
        public float HeadStringX => settings != null ? settings.table.HeadSpot.x : 0f;

        /// <summary>True as long as any pause requester is held.</summary>
        public bool Paused => pauseRequests.Count > 0;

        /// <summary>Is a human expected to act right now?</summary>
        public bool IsHumanTurn => !(rules is IPoolPlayerInfo roster) || roster.IsHuman(CurrentPlayer);

        /// <summary>True when input objects are allowed to act.</summary>
        public bool AcceptsHumanInput =>
            State == GameState.Aiming && !Paused && !Frozen && inputBlocks.Count == 0 &&
            !AwaitingAuthority && IsHumanTurn && IsLocallyControlled(CurrentPlayer);

        /// <summary>Requesters currently blocking human input, and those freezing the board.</summary>
        private readonly HashSet<object> inputBlocks = new HashSet<object>();
        private readonly HashSet<object> freezeRequests = new HashSet<object>();

        public void SetInputBlocked(object requester, bool blocked)
        {
            if (requester == null) return;
            if (blocked) inputBlocks.Add(requester);
            else inputBlocks.Remove(requester);
        }

        /// <summary>True while an overlay or UI feature owns the table.</summary>
        public bool InputBlocked => inputBlocks.Count > 0;

        /// <summary>True while any freeze requester is held.</summary>
        public bool Frozen => freezeRequests.Count > 0;
        public event Action<bool> FrozenChanged;

        /// <summary>
        /// Freezes or releases the board on behalf of <paramref name="requester"/> (any
        /// object: a ball call overlay, a network wait, a synced lesson). The board
        /// unfreezes once every requester has let go.
        /// </summary>
        public void SetFrozen(object requester, bool frozen)
        {
            if (requester == null) return;
            bool was = Frozen;
            if (frozen) freezeRequests.Add(requester);
            else freezeRequests.Remove(requester);
            // Listeners and the accumulator react only when the board actually flips between
            // frozen and unfrozen.
            if (was == Frozen) return;
            // A partial step left over from before the flip is dropped.
            accumulator = 0f;
            FrozenChanged?.Invoke(Frozen);
        }

        // ---------------------------------------------------------------- match rules

        /// <summary>The rules singleton in charge of this match. Never null.</summary>
        public IPoolRules Rules
        {
            get => rules;
            // Assigning null installs a fresh PracticeRules.
            set => rules = value ?? new PracticeRules();
        }

        private void Awake()
        {
            if (!IsInitialized) Initialize();
        }

        /// <summary>Builds the physics world, pockets, table, balls and lighting. Call once (Awake does it in play mode).</summary>
        public bool Initialize()
        {
            if (IsInitialized) return true;

            if (settings == null)
            {
                // Fallback only: in a real game the designer assigns an asset.
                settings = ScriptableObject.CreateInstance<PoolSettings>();
                settings.name = "PoolSettings (runtime default)";
            }

            // The asset must be captured before ResolveSettings. ResolveSettings may replace
            // settings with a copy, and later categories would then copy from a copy.
            sourceSettings = settings;     // the asset, whatever category follows
            // The requested mode is only peeked here. Start consumes it and rebuilds production
            // settings for a match.
            ResolveSettings(GameSession.RequestedMode.GetValueOrDefault());

            // EnsureNativeDefaults runs only after TryVerify succeeds. When verification passes
            // but the defaults fail, nativeError is null and the fixed message is used.
            if (!PoolPhysicsNative.TryVerify(out var nativeError) || !settings.EnsureNativeDefaults())
            {
                // No shadow defaults: if the native plugin is missing, say so loudly.
                Fail(nativeError ?? "Could not load physics defaults from the native plugin.");
                return false;
            }

            try
            {
                // The world is built after settings are resolved, so it runs on the copy for this
                // category rather than the asset.
                world = new NativePoolPhysicsWorld(settings.table, settings.physics);
            }
            catch (Exception e)
            {
                Fail("Failed to create the physics world: " + e.Message);
                return false;
            }

            if (rules == null)
            {
                var component = GetComponent<IPoolRules>();
                // The component is compared as a UnityEngine.Object so that Unity's overloaded
                // null check applies. A destroyed or placeholder component then falls back to
                // PracticeRules.
                rules = component as UnityEngine.Object != null
                    ? component
                    : new PracticeRules();
            }
            // StartMatch returns to this same instance whenever the Practice ruleset is chosen
            // again.
            practiceRules = rules;

            if (tableView == null) tableView = GetComponentInChildren<TableView>();
            if (tableView == null) tableView = new GameObject("Table").AddComponent<TableView>();
            // Only an unparented view is moved under the manager. A view placed elsewhere in the
            // hierarchy stays put.
            if (tableView.transform.parent == null) tableView.transform.SetParent(transform, false);

            if (ballRoot == null)
            {
                var go = new GameObject("Balls");
                ballRoot = go.transform;
                ballRoot.SetParent(transform, false);
            }

            // The search covers the whole scene, so a scene gets one lighting object no matter how
            // many managers it has.
            if (FindAnyObjectByType<TableLighting>() == null)
            {
                var go = new GameObject("Lighting");
                go.transform.SetParent(transform, false);
                go.AddComponent<TableLighting>().game = this;
            }

            // The table view needs the world's pockets, so it is built after the world is created.
            tableView.Build(settings, world.Pockets);
            NewRack();
            return true;
        }

        private void Start()
        {
            if (IsInitialized && GameSession.TryConsumeRequestedMode(out var mode))
            {
                if (GameSession.TryConsumeOptions(out var options)) StartMatch(mode, options);
                else StartGame(mode);
            }
        }

        private void Update()
        {
            if (IsRemoteMirror)
            {
                // no authoritative answer in time: let the shooter try again
                if (AwaitingAuthority && Time.unscaledTime - awaitingSince > 10f) AwaitingAuthority = false;
                return;
            }

            // online matches keep simulating while an overlay pauses the local view
            if (State == GameState.Simulating && (!Paused || Mode == GameMode.Online))
                Advance(Time.deltaTime * Mathf.Max(0f, settings.simulationSpeed) * PresentationSpeed);
        }

        /// <summary>Enters an error state that disables gameplay until the scene is fixed.</summary>
        private void Fail(string message)
        {
            ErrorMessage = message;
            Debug.LogError("[ElteRel] " + message);
            SetStatus(message);
            SetState(GameState.Error);
        }

        private void OnDestroy()
        {
            world?.Dispose();
            simulator?.Dispose();
            simulator = null;
            world = null;
            presentationRequests.Clear();
            ReleaseOwnedSettings();
        }

        /// <summary>Destroys this manager's own settings copy (never the shared practice copy or the asset).</summary>
        private void ReleaseOwnedSettings()
        {
            // The identity check keeps the asset alive even if it were flagged as owned.
            if (ownsSettings && settings != null && settings != sourceSettings)
            {
                if (Application.isPlaying) Destroy(settings);
                else DestroyImmediate(settings);
            }
            ownsSettings = false;
        }

        /// <summary>
        /// Starts a competitive game with default options. The ruleset comes from the mode:
        /// one for the bot and the two-player mode, another for every other mode. Pass MatchOptions
        /// to <see cref="StartMatch"/> to choose the ruleset, bot difficulty or other options.
        /// </summary>
        public void StartGame(GameMode mode)
        {
            var id = mode == GameMode.VersusBot || mode == GameMode.TwoPlayer
                ? RulesetId.EightBall
                : RulesetId.Practice;
            StartMatch(mode, MatchOptions.Default(id));
        }

        /// <summary>Starts a competitive game with explicit options.</summary>
        public void StartMatch(GameMode mode, MatchOptions options)
        {
            if (!IsInitialized) return;
            // Mode and Options must be set before ResolveSettings, because production settings
            // read MatchGuideDetail from them.
            Mode = mode;
            Options = options;
            // The host is slot 0. Any other online slot mirrors the host and never simulates.
            IsRemoteMirror = mode == GameMode.Online && options.LocalPlayer != 0;
            AwaitingAuthority = false;
            ResolveSettings(mode);
            Ruleset = options.Ruleset;
            // ExperimentRules takes ExperimentName, which ResolveSettings has just set, so this
            // must follow it.
            Rules = mode == GameMode.Experiment
                ? new ExperimentRules(ExperimentName)
                : options.Ruleset == RulesetId.Practice
                    ? practiceRules   // the instance registered at Initialize
                    : RulesFactory.Create(options, mode);
            // Outside online matches the assist gets the default value.
            PocketAssist = mode == GameMode.Online ? FriendDifficultyRules.Assist(options.FriendLevel) : default;
            PocketAssistNudges = 0;
            // NewRack runs after Rules is set because it calls OnNewRack and reads the break order
            // from the new rules.
            NewRack();
            ModeChanged?.Invoke(mode);
        }

        /// <summary>Requesters holding the game paused (chat, experiment controls or another external interface).</summary>
        private readonly HashSet<object> pauseRequests = new HashSet<object>();

        /// <summary>
        /// Pauses the game on behalf of <paramref name="requester"/>. The game stays paused
        /// until every requester has resumed.
        /// </summary>
        public void SetPaused(object requester, bool paused)
        {
            if (requester == null) return;
            bool was = Paused;
            if (paused) pauseRequests.Add(requester);
            else pauseRequests.Remove(requester);
            if (Paused != was) PausedChanged?.Invoke(Paused);
        }

        // ---------------------------------------------------------------- board rebuild

        /// <summary>Racks all balls behind the foot spot (starting the break order on the foot spot) and resets the turn state.</summary>
        public void NewRack()
        {
            if (!IsInitialized) return;

            world.ClearBalls();

            var table = settings.table;
            float r = settings.ballRadius;

            // balls 2..16 rack in one zone behind the foot spot, the apex on the foot spot;
            // the rack order is validated and defaulted per game right after this
            var rack = world.RackTriangle(table.FootSpot, Vector2.right, r, settings.rackGap, 5);
            var positions = new Vector2[16];
            positions[0] = table.HeadSpot;
            int[] order = ValidRackOrder();
            for (int i = 0; i < rack.Length && i < order.Length; i++)
                positions[order[i]] = rack[i];

            // Balls are added in index order, so world index equals ball number, with 0 as the cue
            // ball.
            for (int i = 0; i < 16; i++)
                world.AddBall(positions[i], r, settings.MassOf(i));

            BuildBallViews();
            SyncViews();
            accumulator = 0f;
            CurrentShot = null;
            LastShot = null;
            ShotCount = 0;
            RackCount++;
            // Adding balls can queue events. They are thrown away so the first shot's record
            // starts empty.
            eventScratch.Clear();
            world.DrainEvents(eventScratch); // rack pushes are not shot events
            eventScratch.Clear();

            // match state of the previous frame must not leak into the new rack
            PendingDecision = null;
            PendingCall = CalledShot.None;
            PushOutDeclared = false;
            // The rules see the new rack only after the board and the decision state are reset.
            rules.OnNewRack(this);

            // the breaker starts on the head spot behind the head string (some rules run a wider
            // circle); pocketing the cue ball on the break is a scratch (switch turns, opponent
            // gets ball in hand on the playfield)
            var broken = rules as IBreakOrder;
            SetBallInHand(broken != null ? broken.BreakZone : BallInHandZone.None);
            stepEffects.Clear(); // one-board-visit stickers die with the rack
            shotHolds.Clear();
            CancelTimeFreeze();  // a freeze item never carries into the next rack
            RackReset?.Invoke();
            // force makes TurnChanged fire even when the breaker already holds the turn.
            SetTurn(broken != null ? broken.Breaker : 0, force: true);
            SetStatus(broken != null
                ? $"{rules.DisplayName} - break: place the cue ball behind the head string, then drag back to shoot"
                : $"{rules.DisplayName} - drag back from the cue ball to shoot");
            SetState(GameState.Aiming);
        }

        private void SetBallInHand(BallInHandZone zone)
        {
            // The flags reset and the event fires only on a real zone change.
            if (BallInHand == zone) return;
            BallInHand = zone;
            CueBallPlacementConfirmed = false; // each spotting starts with a fresh pick
            CueBallHeld = false; // a new spotting never inherits a grabbed ball
            BallInHandChanged?.Invoke(zone);
        }

        /// <summary>The shooter has lifted the cue ball off its previewed spot and is still choosing.</summary>
        public bool CueBallHeld { get; private set; }

        /// <summary>The shooter picked a spot and locked it in (setting the ball down on a solved spot also counts).</summary>
        public bool CueBallPlacementConfirmed { get; private set; }

        /// <summary>
        /// Grabs or sets down the cue ball before committing it. Grabbing is only allowed while
        /// spotting is genuinely in progress; setting down always succeeds (the placement unit
        /// gets the final word on validity).
        /// </summary>
        public bool SetCueBallHeld(bool held)
        {
            // Grabbing needs an open spotting. Setting the ball down is never refused.
            if (held && (State != GameState.Aiming || BallInHand == BallInHandZone.None || CueBallPlacementConfirmed || Frozen))
                return false;
            CueBallHeld = held;
            return true;
        }

        /// <summary>
        /// Locks the current spot in (eight-ball style): the shooter can swing back to aim
        /// without dragging the ball along. The shot itself re-validates the chosen point.
        /// </summary>
        public bool ConfirmCueBallPlacement()
        {
            if (State != GameState.Aiming || BallInHand == BallInHandZone.None) return false;
            CueBallHeld = false;
            CueBallPlacementConfirmed = true;
            return true;
        }

        /// <summary>Reusable list of the standing object balls that may block a ball in hand spot.</summary>
        private readonly List<Vector2> placementBlockers = new List<Vector2>();

        /// <summary>Why a ball in hand spot is (not) available here. See <see cref="PlacementVerdict"/>.</summary>
        public PlacementVerdict CheckCueBallPlacement(Vector2 p)
        {
            // Once a spot is confirmed, every point reports NotAllowed until the zone changes.
            if (!IsInitialized || State != GameState.Aiming || BallInHand == BallInHandZone.None || CueBallPlacementConfirmed)
                return PlacementVerdict.NotAllowed;

            placementBlockers.Clear();
            // GetBalls may resize ballStates. n is the count of valid entries.
            int n = world.GetBalls(ref ballStates);
            for (int i = 1; i < n; i++) // index 0 is the cue ball; it may be the one being moved
                if (ballStates[i].IsActive) placementBlockers.Add(ballStates[i].Position);

            var table = settings.table;
            var verdict = CueBallPlacement.Check(p, BallInHand, table.length, table.width,
                settings.ballRadius, HeadStringX, world.Pockets, placementBlockers);
            // the cue must never be spotted overlapping an obstacle standing on the board
            if (verdict == PlacementVerdict.Valid && Obstacles.Overlaps(p, settings.ballRadius * 1.05f))
                verdict = PlacementVerdict.Blocked;
            return verdict;
        }

        /// <summary>True when the cue ball can be spotted here.</summary>
        public bool CanPlaceCueBall(Vector2 p) => CheckCueBallPlacement(p) == PlacementVerdict.Valid;

        /// <summary>Places the cue ball in ball in hand mode, returns false if denied.</summary>
        public bool TryPlaceCueBall(Vector2 p)
        {
            if (!CanPlaceCueBall(p)) return false;

            // Velocity and spin are zeroed so a hand-placed ball carries no motion.
            world.SetBall(0, p, Vector2.zero, true);
            world.SetBallSpin(0, Vector3.zero);
            SyncViews();
            CueBallPlaced?.Invoke(p);
            return true;
        }

        // ---------------------------------------------------------------- ball view sync

        /// <summary>Parent of all ball views (view sync point).</summary>
        public Transform BallRoot => ballRoot;

        /// <summary>
        /// True when Fire can be pressed: the cue ball is on the table and, in kitchen spotting,
        /// behind the head string (a ball just set behind the line must be shotable without
        /// grabbing it once — the placement itself is always allowed within the kitchen).
        /// </summary>
        public bool CueBallReadyToShoot =>
            !CueBallHeld && (BallInHand != BallInHandZone.Kitchen || CueBallPosition.x <= HeadStringX);

        /// <summary>Moves an object ball onto the foot-spot area, spaced away from other balls. Used for reracks and penalties.</summary>
        public void SpotBall(int number) => SpotBallNear(number, settings.table.FootSpot);

        /// <summary>Moves an object ball onto a specific area, spaced away from other balls (reracks past the foot spot).</summary>
        public void SpotBallNear(int number, Vector2 spot)
        {
            // Unlike RemoveBall, index 0 is accepted, so the cue ball can be spotted this way.
            if (!IsInitialized || number < 0 || number >= world.BallCount) return;

            float r = settings.ballRadius;
            var table = settings.table;
            var point = spot;
            bool found = false;

            // The scan runs along the spot's row in steps of 0.002, first toward the far end and
            // then back toward x = r. If no free point is found, the ball is set on spot itself.
            for (float x = spot.x; x <= table.length - r && !found; x += 0.002f)
                if (world.IsPositionFree(new Vector2(x, spot.y), r, number)) { point = new Vector2(x, spot.y); found = true; }
            for (float x = spot.x; x >= r && !found; x -= 0.002f)
                if (world.IsPositionFree(new Vector2(x, spot.y), r, number)) { point = new Vector2(x, spot.y); found = true; }

            world.SetBall(number, point, Vector2.zero, true);
            SyncViews();
        }

        /// <summary>Replaces board positions (restorable scenarios).</summary>
        public void PlaceBalls(IReadOnlyList<int> numbers, IReadOnlyList<Vector2> positions)
        {
            if (!IsInitialized) return;
            for (int i = 0; i < numbers.Count && i < positions.Count; i++)
                world.SetBall(numbers[i], positions[i], Vector2.zero, true);
            SyncViews();
        }

        /// <summary>Removes an object ball from the table (scratch, or used in workbench setup).</summary>
        public void RemoveBall(int number)
        {
            // Index 0 is rejected, so the cue ball is never removed this way.
            if (!IsInitialized || number <= 0 || number >= world.BallCount) return;
            // An inactive ball is parked at the origin.
            world.SetBall(number, Vector2.zero, Vector2.zero, false);
            SyncViews();
        }

        /// <summary>
        /// Answers the pending rule decision with one of its options. A mirror forwards the pick
        /// to the host; otherwise the rules apply it and the outcome is played out.
        /// </summary>
        public bool ResolveDecision(int player, string optionId)
        {
            var decision = PendingDecision;
            // Only the decision's own player may answer, and only with one of its listed options.
            if (State != GameState.AwaitingDecision || decision == null || player != decision.Player || !decision.Has(optionId))
                return false;

            // The mirror does not clear PendingDecision. The host's next state update replaces it.
            if (IsRemoteMirror)
                return IsLocallyControlled(player) && RemoteDecision != null && RemoteDecision(player, optionId);

            // Rules without IDecisionRules leave the decision pending.
            if (!(rules is IDecisionRules decisionRules)) return false;
            // The decision is cleared before ApplyDecision, so a follow-up decision set through
            // ApplyOutcome is not wiped.
            PendingDecision = null;
            var outcome = decisionRules.ApplyDecision(this, decision, optionId);
            // There is no shot record here, so ShotCompleted is not raised.
            ApplyOutcome(outcome, null);
            return true;
        }

        private int[] ValidRackOrder()
        {
            var configured = settings.rackOrder;
            // The order must be a permutation of 1..15. For example, {1,1,3,...} fails on the
            // repeated 1.
            bool valid = configured != null && configured.Length == 15;
            if (valid)
            {
                var seen = new HashSet<int>();
                foreach (int n in configured)
                    if (n < 1 || n > 15 || !seen.Add(n)) { valid = false; break; }
            }
            if (!valid)
            {
                Debug.LogWarning("[ElteRel] PoolSettings.rackOrder must list balls 1-15 exactly once; using the default order.");
                return BallCatalog.DefaultRackOrder();
            }
            return configured;
        }

        /// <summary>Pushes the current physics params into the physics world (without rebuild).</summary>
        public void ApplyPhysicsSettings()
        {
            if (!IsInitialized) return;
            if (SettingsLocked)
            {
                Debug.LogWarning("[ElteRel] Physics settings are locked during competitive matches.");
                return;
            }

            // Only Params are pushed here. Ball masses are left as they were (ApplySettingsLive
            // refreshes them).
            world.Params = settings.physics;
            SettingsVersion++; // full params (restitution...) refreshed by ApplyTableSettings / rack
        }

        /// <summary>Hot-applies friction, restitution, speed and mass without resetting the board or holding a table rebuild.</summary>
        public void ApplySettingsLive()
        {
            if (!IsInitialized) return;
            if (SettingsLocked)
            {
                Debug.LogWarning("[ElteRel] Physics settings are locked during competitive matches.");
                return;
            }
            SettingsVersion++;
            world.Params = settings.physics;
            int n = world.BallCount;
            for (int i = 0; i < n; i++) world.SetBallMass(i, settings.MassOf(i));
            SettingsApplied?.Invoke();
        }

        /// <summary>Stops every ball without rerack. Practice-only: unavailable during a match.</summary>
        public bool StopAllBalls()
        {
            if (!IsInitialized || SettingsLocked) return false;
            int n = world.BallCount;
            for (int i = 0; i < n; i++)
            {
                var b = world.GetBall(i);
                // Inactive balls are skipped so pocketed balls stay off the table.
                if (!b.IsActive) continue;
                world.SetBall(i, b.Position, Vector2.zero, true);
                world.SetBallSpin(i, Vector3.zero);
            }
            return true;
        }

        /// <summary>Rebuilds the table visuals + world (call after the dimensions or pockets changed).</summary>
        public void ApplyTableSettings()
        {
            if (!IsInitialized) return;
            // The table is reracked because old positions may fall outside the new geometry or
            // pockets.
            world.Table = settings.table;
            tableView.Build(settings, world.Pockets);
            NewRack();
        }

        private void BuildBallViews()
        {
            foreach (var v in ballViews)
                if (v != null) DestroySafe(v.gameObject);

            // This is a fixed 16 views, matching the 16 balls NewRack adds.
            ballViews = new BallView[16];
            for (int i = 0; i < 16; i++)
            {
                var go = new GameObject(i == 0 ? "CueBall" : $"Ball_{i}");
                go.transform.SetParent(ballRoot, false);
                var view = go.AddComponent<BallView>();
                view.Setup(i, settings.ballRadius, settings.ColorOf(i), settings.ballMaterial, settings.contactShadowOpacity);
                ballViews[i] = view;
            }
        }

        private static void DestroySafe(UnityEngine.Object o)
        {
            // Destroy is not allowed outside play mode, so edit mode destroys immediately.
            if (Application.isPlaying) Destroy(o);
            else DestroyImmediate(o);
        }

        /// <summary>Shoots the cue ball without spin; invalid input is ignored.</summary>
        public bool TryShoot(Vector2 direction, float power) => TryShoot(direction, power, ShotSpin.None);

        /// <summary>Shoots the cue ball with optional tip induced spin; returns false when the shot is not allowed.</summary>
        public bool TryShoot(Vector2 direction, float power, ShotSpin spin)
        {
            // A NaN direction passes the sqrMagnitude test because NaN < 1e-8 is false. The next
            // check catches it. Power is checked before clamping, because Clamp01 would not turn
            // NaN into a number.
            if (State != GameState.Aiming || Frozen || BoardSettling || direction.sqrMagnitude < 1e-8f || !float.IsFinite(power))
                return false;
            if (!float.IsFinite(direction.x) || !float.IsFinite(direction.y))
                return false;
            if (!CueBallReadyToShoot) return false; // held, or behind the head string in kitchen spotting

            // A guest forwards the raw stroke. ForwardShot does its own clamping and minimum speed
            // check, and the local world is never stepped.
            if (IsRemoteMirror) return ForwardShot(direction, power, spin);

            power = Mathf.Clamp01(power);
            var velocity = ShotVelocity(direction, power);
            if (velocity.magnitude < settings.minShotSpeed) return false;

            var shotSpin = EffectiveSpin(spin);
            var shot = new ShotInfo(CurrentPlayer, direction.normalized, power, velocity, shotSpin);
            var record = new ShotRecord
            {
                Shot = shot, Call = PendingCall, PushOut = PushOutDeclared,
                CueBallFrom = BallInHand, CueCrossedHeadStringBeforeContact = CueBallPosition.x > HeadStringX
            };
            // CurrentShot is assigned before OnShotStarted so the rules can read the record
            // through the manager.
            CurrentShot = record;
            rules.OnShotStarted(this, record);

            // If the world refuses the stroke, ShotCount, the call, the push-out and ball in hand
            // all stay as they were. The shooter can try again.
            if (!world.Shoot(0, velocity, shotSpin))
            {
                CurrentShot = null;
                return false;
            }

            ShotCount++;
            // Time banked before the stroke must not reach the shot's first frame.
            accumulator = 0f;
            PendingCall = CalledShot.None;
            PushOutDeclared = false;
            // Ball in hand ends with every stroke. The next foul therefore always reaches
            // SetBallInHand as a real change.
            SetBallInHand(BallInHandZone.None);
            // The state switches to Simulating before ShotStarted, so listeners already see a
            // moving table.
            SetState(GameState.Simulating);
            ShotStarted?.Invoke(shot);
            return true;
        }

        // ---------------------------------------------------------------- online authority

        /// <summary>Mirror -> Authority: ship a shot. Returns false if there is no transport or this isn't local's turn.</summary>
        public System.Func<RemoteShotRequest, bool> RemoteShot;

        /// <summary>Mirror -> Authority: ship a decision pick (player, option id). Returns false if it could not be sent.</summary>
        public System.Func<int, string, bool> RemoteDecision;

        private float awaitingSince;
        private int awaitedShotCount = -1;

        private bool ForwardShot(Vector2 direction, float power, ShotSpin spin)
        {
            // Only one request may be in flight. A missing transport or a turn not owned locally
            // refuses the shot.
            if (AwaitingAuthority || RemoteShot == null || !IsLocallyControlled(CurrentPlayer)) return false;
            power = Mathf.Clamp01(power);
            if (ShotVelocity(direction, power).magnitude < settings.minShotSpeed) return false;
            var request = new RemoteShotRequest
            {
                Player = CurrentPlayer, Rack = RackCount, ShotCount = ShotCount,
                Direction = direction.normalized, Power = power, Spin = spin,
                CueBall = CueBallPosition, PlacedByHand = BallInHand != BallInHandZone.None,
                Call = PendingCall
            };
            if (!RemoteShot(request)) return false;
            // The call is cleared only after the transport accepted the request. A failed send
            // keeps it.
            PendingCall = CalledShot.None;
            AwaitingAuthority = true;
            // This stamp starts the 10 s unscaled timeout checked in Update.
            awaitingSince = Time.unscaledTime;
            return true;
        }

        /// <summary>Mirror: overwrites the local balls with the host's positions and velocities.</summary>
        public void ApplyRemoteBalls(BallState[] balls)
        {
            if (!IsRemoteMirror || !IsInitialized || balls == null) return;
            // Extra entries are ignored. A shorter array leaves the remaining balls untouched.
            for (int i = 0; i < balls.Length && i < world.BallCount; i++)
                world.SetBall(i, balls[i].Position, balls[i].Velocity, balls[i].IsActive);
            SyncViews();
        }

        /// <summary>Mirror: applies the host's authoritative match state and raises the matching events.</summary>
        public void ApplyRemoteState(RemoteMatchState s)
        {
            if (!IsRemoteMirror || !IsInitialized || s == null) return;

            // Balls, counters and rules state are imported before any turn or state event, so
            // listeners see the new board.
            ApplyRemoteBalls(s.Balls);
            ShotCount = s.ShotCount;
            RackCount = s.Rack;
            if (rules is OfficialRules official) official.ImportNetState(this, s.Rules);

            // a new shot, a moving table or a turn change answers the request in flight
            if (s.ShotCount != awaitedShotCount || s.State != GameState.Aiming || s.CurrentPlayer != CurrentPlayer)
                AwaitingAuthority = false;
            awaitedShotCount = s.ShotCount;

            SetTurn(s.CurrentPlayer);
            SetBallInHand(s.BallInHand);
            if (s.Status != StatusMessage) SetStatus(s.Status);
            PendingDecision = s.Decision;

            // GameEnded fires only on the transition into GameOver. It reads s.Rules, so such an
            // update must carry rules state.
            if (s.State == GameState.GameOver && State != GameState.GameOver)
            {
                var outcome = ShotOutcome.Continue(s.Status);
                outcome.GameOver = true;
                outcome.Winner = s.Rules.Winner;
                GameEnded?.Invoke(outcome);
            }

            // The host's stroke is replayed as ShotStarted only on entering Simulating with a
            // known last shot. Otherwise the state is copied as-is.
            if (s.State == GameState.Simulating && State != GameState.Simulating && s.LastShot.HasValue)
            {
                AwaitingAuthority = false;
                SetState(GameState.Simulating);
                ShotStarted?.Invoke(s.LastShot.Value);
            }
            else
            {
                SetState(s.State);
            }

            if (s.State == GameState.AwaitingDecision && s.Decision != null)
                DecisionRequested?.Invoke(s.Decision);
            RemoteStateApplied?.Invoke();
        }

        /// <summary>Mirror: replays a physics event the host reported, for feedback only (nothing is judged).</summary>
        public void RaiseRemoteEvent(PhysicsEventType type, int ballA, int other, float speed, Vector2 position)
        {
            if (!IsRemoteMirror) return;
            switch (type)
            {
                case PhysicsEventType.BallCollision:
                    CollisionOccurred?.Invoke(new CollisionInfo(CollisionKind.Ball, ballA, other, speed, position));
                    return;
                case PhysicsEventType.CushionHit:
                    CollisionOccurred?.Invoke(new CollisionInfo(CollisionKind.Cushion, ballA, other, speed, position));
                    return;
                case PhysicsEventType.BallPocketed:
                    var pocketed = new BallPocketedInfo(ballA, other, speed);
                    if (ballA == 0) CueBallPocketed?.Invoke(pocketed);
                    else BallPocketed?.Invoke(pocketed);
                    return;
            }
        }

        /// <summary>Shoot on behalf of a specific player (only that player's turn).</summary>
        public bool TryShootAs(int player, Vector2 direction, float power) =>
            player == CurrentPlayer && TryShoot(direction, power);

        /// <summary>Shoot on behalf of a specific player with explicit spin.</summary>
        public bool TryShootAs(int player, Vector2 direction, float power, ShotSpin spin) =>
            player == CurrentPlayer && TryShoot(direction, power, spin);

        // ---------------------------------------------------------------- derived shot modifiers

        /// <summary>Converts the 0..1 aim strength to the configured maximum speed times the shooter's power multiplier (1 normally).</summary>
        public Vector2 ShotVelocity(Vector2 direction, float power)
        {
            // For example, power 0.5 × maxShotSpeed 6 × power modifier 1.2 = 3.6. The result is
            // capped by physics.maxSpeed when that is above 0.
            float speed = Mathf.Clamp01(power) * settings.maxShotSpeed
                          * Mathf.Max(0f, ModifiersFor(CurrentPlayer).Power);
            if (settings.physics.maxSpeed > 0f) speed = Mathf.Min(speed, settings.physics.maxSpeed);
            return direction.normalized * speed;
        }

        /// <summary>The requested tip transform after the global setting, finite bounds and permitted spin multipliers.</summary>
        public ShotSpin EffectiveSpin(ShotSpin tip)
        {
            if (!settings.physics.SpinEnabled) return ShotSpin.None;
            // The spin modifier is already limited to 0..3 by ModifiersFor.
            return tip.Scaled(settings.spinStrength * ModifiersFor(CurrentPlayer).Spin);
        }

        /// <summary>True when the aim UI may offer spin.</summary>
        public bool SpinAvailable => settings != null && settings.physics.SpinEnabled &&
                                     settings.spinStrength > 0.001f;

        private readonly List<IShotModifierSource> modifierSources = new List<IShotModifierSource>();

        public void AddShotModifierSource(IShotModifierSource source)
        {
            if (source != null && !modifierSources.Contains(source)) modifierSources.Add(source);
        }

        public void RemoveShotModifierSource(IShotModifierSource source) => modifierSources.Remove(source);

        /// <summary>Safely composes every supplier; NaN, infinity and negatives cannot escape this method.</summary>
        public ShotModifiers ModifiersFor(int player)
        {
            var sum = ShotModifiers.None;
            // Sources multiply together. For example, 1.5 × 2 = 3, which is clamped to 2 for
            // power. A NaN or infinite product falls back to 1.
            foreach (var source in modifierSources)
                if (source != null) sum *= source.ModifiersFor(player);
            sum.Power = float.IsFinite(sum.Power) ? Mathf.Clamp(sum.Power, 0.25f, 2f) : 1f;
            sum.Spin = float.IsFinite(sum.Spin) ? Mathf.Clamp(sum.Spin, 0f, 3f) : 1f;
            return sum;
        }

        // ---------------------------------------------------------------- shot preview

        /// <summary>Predicts a shot without spin on a copy of the current table.</summary>
        public ShotPrediction PredictShot(Vector2 direction, float power, ShotSimulator.Options options, ShotPrediction into = null) =>
            PredictShot(direction, power, ShotSpin.None, options, into);

        /// <summary>
        /// Predicts a shot on a copy of the current table (balls, obstacles and pocket assist).
        /// The preview solver is built on first use and reused; <paramref name="into"/> is filled when given.
        /// </summary>
        public ShotPrediction PredictShot(Vector2 direction, float power, ShotSpin spin, ShotSimulator.Options options, ShotPrediction into = null)
        {
            if (!IsInitialized || direction.sqrMagnitude < 1e-8f)
            {
                into?.Clear();
                return into ?? new ShotPrediction();
            }

            // The solver is built on first use. ResolveSettings discards it when the settings
            // object changes.
            if (simulator == null) simulator = new ShotSimulator(settings.table, settings.physics);
            // Each call copies the live board, so the preview never moves the real balls.
            simulator.CopyFrom(world);
            simulator.Obstacles.CopyFrom(Obstacles);
            simulator.Assist = PocketAssist;
            return simulator.Simulate(0, ShotVelocity(direction, power), EffectiveSpin(spin),
                Mathf.Max(settings.fixedTimeStep, 0.0001f), options, into);
        }

        // ---------------------------------------------------------------- timing windows

        /// <summary>
        /// Slow-motion requests by requester: the slowest one sets the presentation speed.
        /// 1 is normal; values below 1 slow the board.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<object, float> presentationRequests =
            new System.Collections.Generic.Dictionary<object, float>();

        public void SetPresentationSpeed(object requester, float speed)
        {
            if (requester == null) return;
            // Requests at or above 0.999, or non-finite ones, are removed. The rest are clamped to
            // 0.05..1, so a negative speed becomes 0.05.
            if (!float.IsFinite(speed) || speed >= 0.999f) presentationRequests.Remove(requester);
            else presentationRequests[requester] = Mathf.Clamp(speed, 0.05f, 1f);
        }

        /// <summary>Removes this requester's presentation speed request.</summary>
        public void ClearPresentationSpeed(object requester)
        {
            if (requester != null) presentationRequests.Remove(requester);
        }
        public float PresentationSpeed
        {
            get
            {
                float speed = 1f;
                // The slowest request wins. For example, requests of 0.5 and 0.2 give 0.2.
                foreach (float requested in presentationRequests.Values) speed = Mathf.Min(speed, requested);
                return speed;
            }
        }

        // ---------------------------------------------------------------- short-lived visual holds

        /// <summary>
        /// Physics has reached rest, but a visual effect must read before the next shot is allowed.
        /// Counted rather than boolean so two holders never unlock each other early.
        /// </summary>
        private readonly HashSet<object> boardHolds = new HashSet<object>();
        public bool BoardSettling => boardHolds.Count > 0;

        /// <summary>While held, a shot is not completed even when every ball rests.</summary>
        public bool ShotHeld => shotHolds.Count > 0;
        private readonly HashSet<object> shotHolds = new HashSet<object>();

        public void HoldShot(object key, bool hold)
        {
            if (key == null) return;
            if (hold) shotHolds.Add(key); else shotHolds.Remove(key);
        }

        public void HoldBoard(object key, bool hold)
        {
            if (key == null) return;
            if (hold) boardHolds.Add(key);
            else boardHolds.Remove(key);
        }

        // ---------------------------------------------------------------- board step effects
        //
        // Every registered effect sees each physics step's delta time and may move balls.
        // The list is walked backwards with a bounds check, so an effect that removes itself
        // cannot disturb the walk over the others.

        private readonly List<IBoardStepEffect> stepEffects = new List<IBoardStepEffect>();

        public void AddStepEffect(IBoardStepEffect effect)
        {
            if (effect != null && !stepEffects.Contains(effect)) stepEffects.Add(effect);
        }

        public void RemoveStepEffect(IBoardStepEffect effect) => stepEffects.Remove(effect);
        public int StepEffectCount => stepEffects.Count;

        // ---------------------------------------------------------------- outcome filters

        /// <summary>Filters that may adjust an ordinary shot outcome (no game over, rerack or decision) before it applies.</summary>
        private readonly List<IShotOutcomeFilter> outcomeFilters = new List<IShotOutcomeFilter>();

        public void AddOutcomeFilter(IShotOutcomeFilter filter)
        {
            if (filter != null && !outcomeFilters.Contains(filter)) outcomeFilters.Add(filter);
        }

        public void RemoveOutcomeFilter(IShotOutcomeFilter filter) => outcomeFilters.Remove(filter);

        /// <summary>A scripted move relocated a ball (from then to): deliberate travel, never a shot.</summary>
        public event Action<int, Vector2, Vector2> BallTeleported;

        // ---------------------------------------------------------------- teleport placement

        /// <summary>
        /// A pre-flight check a spawning effect can use before committing a relocation: on the
        /// table, clear of every pocket, every obstacle and every standing ball, NaN-safe.
        /// </summary>
        public bool IsValidBallSpot(Vector2 p, int ignoreBall = -1)
        {
            if (!IsInitialized || !float.IsFinite(p.x) || !float.IsFinite(p.y)) return false;
            float r = settings.ballRadius;
            // Spots must keep a quarter radius clear of the cushions. With r = 0.028, x must be at
            // least 0.035.
            float wall = r * 0.25f; // keep a quarter radius off the cushions
            var table = settings.table;
            if (p.x < r + wall || p.y < r + wall || p.x > table.length - r - wall || p.y > table.width - r - wall)
                return false;
            // Pockets are cleared by the larger of mouth and capture radius plus 1.5 radii.
            foreach (var pocket in world.Pockets)
                if ((p - pocket.Position).magnitude < Mathf.Max(pocket.mouthRadius, pocket.captureRadius) + r * 1.5f)
                    return false;
            // a relocated ball never lands on an obstacle
            if (Obstacles.Overlaps(p, r * 1.05f)) return false;
            // The moving ball is excluded so its own current spot does not block it.
            return world.IsPositionFree(p, r * 1.02f, ignoreBall);
        }

        /// <summary>
        /// Relocates a resting ball while aiming: a scripted move is deliberate travel, not a shot.
        /// Refuses inactive balls and invalid spots (<see cref="IsValidBallSpot"/>), zeroes the
        /// ball's velocity and spin, syncs the views and raises <see cref="BallTeleported"/>.
        /// </summary>
        public bool TryTeleportBall(int ball, Vector2 to)
        {
            // A mirror never relocates balls, because the host's updates own the board.
            if (!IsInitialized || IsRemoteMirror || State != GameState.Aiming || Frozen || CueBallHeld) return false;
            if (ball < 0 || ball >= world.BallCount) return false;
            var state = world.GetBall(ball);
            if (!state.IsActive || !IsValidBallSpot(to, ball)) return false;
            // board zoning: the cue ball must not teleport out of the kitchen while spotting there
            if (ball == 0 && BallInHand == BallInHandZone.Kitchen && to.x > HeadStringX) return false;

            var from = state.Position;
            world.SetBall(ball, to, Vector2.zero, true);
            world.SetBallSpin(ball, Vector3.zero);
            SyncViews();
            BallTeleported?.Invoke(ball, from, to);
            return true;
        }

        // ---------------------------------------------------------------- time freeze

        /// <summary>Raised when a time freeze ends, with the player who plays next.</summary>
        public event Action<int> TimeFreezeEnded;
        /// <summary>
        /// This is a private key, so only the time freeze code can release its own freeze request.
        /// Freezes held by other requesters stay in force.
        /// </summary>
        private readonly object timeFreezeKey = new object();
        public int TimeFreezeOwner { get; private set; } = -1;

        /// <summary>A freeze may arm whenever the table is live: mid-shot, or aiming before a stroke.</summary>
        public bool CanStartTimeFreeze =>
            IsInitialized && !IsRemoteMirror &&
            TimeFreezeOwner < 0 &&
            (State == GameState.Aiming || State == GameState.Simulating);

        /// <summary>
        /// Arms a freeze on behalf of <paramref name="activator"/>: every ball stops at once and
        /// the board freezes through the counted <see cref="SetFrozen"/> request until
        /// <see cref="EndTimeFreeze"/>.
        /// </summary>
        public bool BeginTimeFreeze(int activator)
        {
            if (!CanStartTimeFreeze) return false;
            TimeFreezeOwner = activator;
            // Motion is stopped before the freeze is taken, so the balls halt where they are at
            // activation.
            ZeroAllBallMotion();
            SetFrozen(timeFreezeKey, true);
            SetStatus("Time Freeze: every ball is stopped");
            return true;
        }

        /// <summary>
        /// Ends a freeze: the balls stay where they stopped, a shot in flight is judged as it
        /// stands, and the turn passes to the player after the activator.
        /// </summary>
        public void EndTimeFreeze()
        {
            if (TimeFreezeOwner < 0) return;
            // The owner is cleared first. A re-entrant EndTimeFreeze then returns early, and
            // CanStartTimeFreeze can arm again.
            int banker = TimeFreezeOwner;
            TimeFreezeOwner = -1;

            // total stop, no motion carries over
            ZeroAllBallMotion();
            eventScratch.Clear();
            world.DrainEvents(eventScratch); // throw away the events frozen steps chewed through
            eventScratch.Clear();

            // the turn passes to the player after the activator
            int nextPlayer = PlayerCount > 1 ? (banker + 1) % PlayerCount : CurrentPlayer;
            string interrupted = PlayerCount > 1
                ? $"Time Freeze over: {PlayerLabel(banker)} gives up the turn"
                : "Time Freeze over";

            ShotRecord record = null;
            ShotOutcome outcome;
            if (State == GameState.Simulating)
            {
                record = CurrentShot ?? new ShotRecord();
                // A record already judged keeps its verdict, so the rules never evaluate a shot
                // twice.
                var verdict = record.Judged ? record.Outcome : rules.EvaluateShot(this, record);
                record.MarkJudged(verdict);
                LastShot = record;
                CurrentShot = null;

                if (verdict.GameOver)
                {
                    outcome = verdict;
                }
                else
                {
                    outcome = ShotOutcome.Continue(interrupted);
                    // A cue ball lost during the frozen shot comes back as ball in hand anywhere
                    // on the table.
                    if (record.CueBallPocketed || !IsBallActive(0))
                    {
                        outcome.RespotCueBall = true;
                        outcome.BallInHand = true;
                        outcome.BallInHandZone = BallInHandZone.Anywhere;
                    }
                }
            }
            else
            {
                // frozen while aiming: no shot is judged, the spotting state carries over
                outcome = ShotOutcome.Continue(interrupted);
                outcome.BallInHand = BallInHand != BallInHandZone.None;
                outcome.BallInHandZone = BallInHand;
                PendingDecision = null;
            }

            // SwitchTurn is relative to CurrentPlayer, and ApplyOutcome advances one seat. With
            // two players, banker 0 and current 0: nextPlayer is 1, the switch is on, and play
            // moves to seat 1.
            if (!outcome.GameOver) outcome.SwitchTurn = CurrentPlayer != nextPlayer;

            AwaitingAuthority = false;
            // The outcome is applied while the freeze key is still held. The board is released
            // only after the respot and the turn change are done.
            ApplyOutcome(outcome, record);
            SetFrozen(timeFreezeKey, false);
            ZeroAllBallMotion(); // settle again after the outcome: no ball may drift
            TimeFreezeEnded?.Invoke(nextPlayer);
        }

        /// <summary>Ends a freeze without judging anything (a new rack, a destroyed effect).</summary>
        public void CancelTimeFreeze()
        {
            TimeFreezeOwner = -1;
            SetFrozen(timeFreezeKey, false);
        }

        /// <summary>
        /// Brings every ball to rest at its present position with spin zeroed, keeping each
        /// ball's active state.
        /// </summary>
        public void ZeroAllBallMotion()
        {
            if (!IsInitialized) return;
            int count = world.GetBalls(ref ballStates);
            for (int i = 0; i < count; i++)
            {
                var state = ballStates[i];
                // Active state is kept so pocketed balls stay off the table.
                world.SetBall(i, state.Position, Vector2.zero, state.IsActive);
                world.SetBallSpin(i, Vector3.zero);
            }

            accumulator = 0f; // no fixed-step time banked from before the freeze
            SyncViews();
        }

        private string PlayerLabel(int player)
        {
            if (!(rules is IPoolPlayerInfo info)) return $"Player {player + 1}";
            return info.PlayerName(player);
        }

        /// <summary>The view of a ball, null for an unused index.</summary>
        public BallView BallViewOf(int id) => id >= 0 && id < ballViews.Length ? ballViews[id] : null;

        // ---------------------------------------------------------------- public query methods

        /// <summary>The physics state of a ball.</summary>
        public BallState GetBall(int number) => world.GetBall(number);

        /// <summary>True when the ball exists and is not scratched.</summary>
        public bool IsBallActive(int number) => IsInitialized && world.GetBall(number).IsActive;

        /// <summary>Cue ball position in table space, mainly for tests and save code.</summary>
        public Vector2 CueBallPosition => IsInitialized ? world.GetBall(0).Position : Vector2.zero;

        /// <summary>Number of active object balls excluding the cue ball.</summary>
        public int ActiveObjectBallCount
        {
            get
            {
                if (!IsInitialized) return 0;
                world.GetBalls(ref ballStates);
                int count = 0;
                for (int i = 1; i < ballStates.Length && i < 16; i++)
                    if (ballStates[i].IsActive) count++;
                return count;
            }
        }

        /// <summary>Converts a world position into table space.</summary>
        public Vector2 WorldToTable(Vector3 worldPoint) => transform.InverseTransformPoint(worldPoint);

        /// <summary>Converts a table-space point into world space, independent of the table rotation/position.</summary>
        public Vector3 TableToWorld(Vector2 tablePoint) => transform.TransformPoint(tablePoint);

        /// <summary>Index of the nearest pocket for a point, -1 if uninitialised.</summary>
        public int NearestPocket(Vector2 tablePoint)
        {
            if (!IsInitialized) return -1;
            int best = -1;
            float bestDist = float.MaxValue;
            var pockets = world.Pockets;
            for (int i = 0; i < pockets.Count; i++)
            {
                float d = (pockets[i].Position - tablePoint).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = i; }
            }

            return best;
        }

        // ---------------------------------------------------------------- view queries

        /// <summary>Ball view of a number to show or animate a specific ball directly, null for an unused index.</summary>
        public BallView GetBallView(int number)
        {
            if (number < 0 || number >= ballViews.Length) return null;
            return ballViews[number];
        }

        /// <summary>Re-syncs every ball view with the physics world.</summary>
        public void RefreshViews()
        {
            if (IsInitialized) SyncViews();
        }

        private void SyncViews()
        {
            int n = world.GetBalls(ref ballStates);
            for (int i = 0; i < n && i < ballViews.Length; i++)
                if (ballViews[i]) ballViews[i].Sync(in ballStates[i]);
        }

        // ---------------------------------------------------------------- pocket assist

        /// <summary>Pocket assist applied after every physics step (online friend matches).</summary>
        public PocketAssistSettings PocketAssist { get; set; }

        /// <summary>Aiming guide detail for the current match: the bot profile's, adjusted by the friend level online.</summary>
        public float MatchGuideDetail => Mode == GameMode.Online
            ? FriendDifficultyRules.GuideDetail(Options.FriendLevel, DifficultyProfile.guideDetail)
            : DifficultyProfile.guideDetail;

        /// <summary>Nudges applied in the current match.</summary>
        public int PocketAssistNudges { get; private set; }

        private int assistBudgetShot = -1;
        private int assistBudgetRack = -1;
        private float[] assistBudget;

        /// <summary>Obstacles standing on the board; resolved after every physics step.</summary>
        public BoardObstacles Obstacles { get; } = new BoardObstacles();

        private readonly List<ObstacleHit> obstacleHits = new List<ObstacleHit>();

        /// <summary>
        /// Advances the simulation by a pre-computed interval (fixed steps).
        /// Used in tests and to bring the table to rest without Update.
        /// </summary>
        public void Advance(float seconds)
        {
            // While frozen no time is banked, so releasing a freeze never produces a burst of
            // catch-up steps.
            if (State != GameState.Simulating || Frozen) return;

            float step = Mathf.Max(settings.fixedTimeStep, 0.0001f);
            accumulator += seconds;

            int steps = 0;
            // At most maxStepsPerFrame fixed steps run per call. With fixedTimeStep 0.002 and a
            // cap of 16, one frame advances the table by at most 0.032 s.
            while (accumulator >= step && steps < settings.maxStepsPerFrame)
            {
                // The snapshot must be taken before the step so Resolve can compare each ball
                // before and after it. The snapshot is skipped when no obstacle stands.
                bool standing = Obstacles.Count > 0;
                if (standing) Obstacles.Snapshot(world);
                world.Step(step);
                if (standing)
                {
                    obstacleHits.Clear();
                    if (Obstacles.Resolve(world, obstacleHits) > 0)
                        foreach (var hit in obstacleHits) ObstacleBounced?.Invoke(hit);
                }

                // the pocket assist runs right after the step it corrects, always before the events drain
                var assist = PocketAssist;
                if (assist.Enabled)
                {
                    // budgets are per shot, cleared on the first step of a new shot
                    if (assistBudgetShot != ShotCount || RackCount != assistBudgetRack)
                    {
                        ElteRel.Physics.PocketAssist.ResetBudget(ref assistBudget, world.BallCount);
                        assistBudgetShot = ShotCount;
                        assistBudgetRack = RackCount;
                    }
                    PocketAssistNudges += ElteRel.Physics.PocketAssist.Apply(world, Obstacles, in assist, step, 0, assistBudget);
                }

                accumulator -= step;
                steps++;

                // Events are drained and judged after every single step, after the assist and
                // before the step effects. The record therefore sees collisions in step order.
                ProcessEvents();
                TrackCueBeforeContact();
                // step effects: AFTER events are judged, so a relocation scripted here never
                // changes that same step's verdict and a destruction lands on the final board
                for (int i = stepEffects.Count - 1; i >= 0; i--)
                    if (i < stepEffects.Count) stepEffects[i].AfterStep(this, step);
            }

            // Once the cap is reached the leftover time is discarded. A slow frame then plays
            // slower rather than catching up with a burst of steps on the next frame.
            if (steps >= settings.maxStepsPerFrame) accumulator = 0f; // drop the backlog instead of a spike
            // This drains events queued after the last in-loop drain, such as those from a step
            // effect. With no step this frame it runs on whatever the world still holds.
            ProcessEvents();

            SyncViews();

            // The shot completes only when every ball rests and no HoldShot key is held. A call
            // that ran zero steps can still complete a shot that was already at rest.
            if (world.AllAtRest && !ShotHeld) CompleteShot();
        }

        /// <summary>Advances the simulation until the table rests. Returns true if it actually rested within the time limit.</summary>
        public bool SimulateUntilRest(float maxSeconds = 120f)
        {
            float elapsed = 0f;
            float step = Mathf.Max(settings.fixedTimeStep, 0.0001f);
            while (State == GameState.Simulating && elapsed < maxSeconds)
            {
                // While frozen, Advance does nothing, so this loop runs to maxSeconds and returns
                // false.
                Advance(step);
                elapsed += step;
            }

            return State != GameState.Simulating;
        }

        private void TrackCueBeforeContact()
        {
            var record = CurrentShot;
            // Tracking stops once the cue has touched a ball or the flag is already set.
            if (record == null || record.FirstContactBall >= 0 || record.CueCrossedHeadStringBeforeContact) return;
            var cue = world.GetBall(0);
            if (cue.IsActive && cue.x > HeadStringX) record.CueCrossedHeadStringBeforeContact = true;
        }

        private void ProcessEvents()
        {
            eventScratch.Clear();
            world.DrainEvents(eventScratch);
            // Obstacles filter the batch before any event reaches the record or the rules.
            Obstacles.DropUnpocketed(eventScratch);
            Obstacles.ClearUnpocketed();

            var record = CurrentShot; // null only for events that occur outside a shot
            foreach (var ev in eventScratch)
                RecordEvent(record, ev.Type, ev.ballA, ev.other, ev.speed, ev.Position);
        }

        // ---------------------------------------------------------------- events: feedback and shared record

        /// <summary>
        /// Single event sink for the shot record, the rules and the feedback events. Events for a
        /// ball already pocketed in this shot are ignored, so feedback never fires for a ball that
        /// has left the table.
        /// </summary>
        public bool RecordEvent(ShotRecord shot, PhysicsEventType type, int ballA, int other,
            float speed, Vector2 position)
        {
            switch (type)
            {
                case PhysicsEventType.BallCollision:
                    // Once a ball is pocketed in this shot, its later events are ignored.
                    if (shot != null && (shot.WasPocketed(ballA) || shot.WasPocketed(other))) return false;
                    var collision = new CollisionInfo(CollisionKind.Ball, ballA, other, speed, position);
                    if (shot != null)
                    {
                        shot.BallCollisions++;
                        // Only collisions involving the cue set the first contact. Object ball
                        // pairs do not.
                        if (shot.FirstContactBall < 0)
                        {
                            if (ballA == 0) shot.FirstContactBall = other;
                            else if (other == 0) shot.FirstContactBall = ballA;
                        }
                        rules.OnCollision(this, shot, collision);
                    }
                    CollisionOccurred?.Invoke(collision);
                    return true;

                case PhysicsEventType.CushionHit:
                    if (shot != null && shot.WasPocketed(ballA)) return false;
                    var cushion = new CollisionInfo(CollisionKind.Cushion, ballA, other, speed, position);
                    if (shot != null)
                    {
                        // Cushion hits count toward the shot's total only after first contact. Cue
                        // cushions are tallied separately.
                        if (shot.FirstContactBall >= 0) shot.CushionHitsAfterFirstContact++;
                        if (ballA != 0) shot.BallsThatHitCushion.Add(ballA); else shot.CueCushionHits++;
                        rules.OnCollision(this, shot, cushion);
                    }
                    CollisionOccurred?.Invoke(cushion);
                    return true;

                case PhysicsEventType.BallPocketed:
                    var pocketed = new BallPocketedInfo(ballA, other, speed);
                    if (shot != null)
                    {
                        // A ball already recorded as pocketed is dropped without feedback.
                        if (!shot.RecordPocket(pocketed)) return false;
                        rules.OnBallPocketed(this, shot, pocketed);
                    }
                    if (ballA == 0) CueBallPocketed?.Invoke(pocketed);
                    else BallPocketed?.Invoke(pocketed);
                    return true;
            }
            return false;
        }

        /// <summary>The table is at rest after a stroke: judge the shot and apply the rule outcome.</summary>
        private void CompleteShot()
        {
            // AllBallsStopped fires before the judged check, on every call.
            AllBallsStopped?.Invoke();

            // With no current shot, an empty record is judged.
            var record = CurrentShot ?? new ShotRecord();
            // a record is judged at most once (ShotRecord.MarkJudged)
            if (record.Judged) return;
            var outcome = rules.EvaluateShot(this, record);
            if (!outcome.GameOver && !outcome.Rerack && outcome.Decision == null)
                foreach (var filter in outcomeFilters.ToArray())
                    outcome = filter.Filter(this, record, outcome);
            record.MarkJudged(outcome);
            LastShot = record;
            CurrentShot = null;
            ApplyOutcome(outcome, record);
        }

        /// <summary>Hands a judged outcome to the table: rerack, respot, turn hand-over, status, state change.</summary>
        private void ApplyOutcome(ShotOutcome outcome, ShotRecord shot)
        {
            // A rerack together with game over falls through to the game-over branch.
            if (outcome.Rerack && !outcome.GameOver)
            {
                NewRack();
                if (!string.IsNullOrEmpty(outcome.Message)) SetStatus(outcome.Message);
                if (shot != null) ShotCompleted?.Invoke(shot, outcome);
                return;
            }

            // An inactive cue ball is respotted even when the outcome does not ask for it.
            if (outcome.RespotCueBall || !IsBallActive(0)) RespotCueBall();
            if (!string.IsNullOrEmpty(outcome.Message)) SetStatus(outcome.Message);
            // For example, with 2 players seat 1 passes to seat 0.
            if (outcome.SwitchTurn) SetTurn((CurrentPlayer + 1) % PlayerCount);
            // Ball in hand with zone None means Anywhere.
            var next = outcome.BallInHand
                ? outcome.BallInHandZone == BallInHandZone.None ? BallInHandZone.Anywhere : outcome.BallInHandZone
                : BallInHandZone.None;
            SetBallInHand(outcome.GameOver ? BallInHandZone.None : next);
            if (next == BallInHandZone.Kitchen && CueBallPosition.x > HeadStringX) RespotCueBall(); // kitchen rule: the cue ball starts inside the kitchen

            if (outcome.GameOver)
            {
                PendingDecision = null;
                // a game never ends twice
                if (State != GameState.GameOver) GameEnded?.Invoke(outcome);
                SetState(GameState.GameOver);
            }
            else if (outcome.Decision != null)
            {
                PendingDecision = outcome.Decision;
                SetState(GameState.AwaitingDecision);
                DecisionRequested?.Invoke(outcome.Decision);
            }
            else
            {
                SetState(GameState.Aiming);
            }

            // ShotCompleted fires last, after the new state is set.
            if (shot != null) ShotCompleted?.Invoke(shot, outcome);
        }

        /// <summary>
        /// Moves the cue ball onto the head spot (or the nearest free position around it).
        /// </summary>
        public void RespotCueBall()
        {
            var table = settings.table;
            float r = settings.ballRadius;
            var head = table.HeadSpot;
            var spot = head;
            // deterministic: start at the head spot, fan out around it (balls are deliberately
            // placed on the head spot in scenarios, so blockers are expected)
            for (int attempt = 0; attempt < 200; attempt++)
            {
                // Attempts 0,1,2,3,4 give lateral offsets 0, -r, +r, -2r, +2r. Every 40 attempts
                // the row moves 2r further toward lower x, so 200 attempts cover 5 rows. If all
                // are blocked, the head spot is used.
                float lateral = (attempt % 2 == 0 ? 1 : -1) * ((attempt + 1) / 2) * r;
                float depth = -(attempt / 40) * (2 * r);
                var candidate = head + new Vector2(depth, lateral);
                if (world.IsPositionFree(candidate, r, 0)) { spot = candidate; break; }
            }

            world.SetBall(0, spot, Vector2.zero, true);
            SyncViews();
        }

        /// <summary>
        /// Switches the turn to the given player (firing TurnChanged only when it actually changes, except on force).
        /// </summary>
        public void SetTurn(int player, bool force = false)
        {
            // Out-of-range seats are clamped. For example, 5 with 2 players becomes 1.
            player = Mathf.Clamp(player, 0, PlayerCount - 1);
            if (player == CurrentPlayer && !force) return;
            int previous = CurrentPlayer;
            CurrentPlayer = player;
            TurnChanged?.Invoke(previous, player);
        }

        private void SetState(GameState state)
        {
            if (State == state) return;
            State = state;
            StateChanged?.Invoke(state);
        }

        public void SetStatus(string message)
        {
            StatusMessage = message ?? "";
            StatusChanged?.Invoke(StatusMessage);
        }
    }
}
