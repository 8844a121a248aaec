using ElteRel.Core;
using ElteRel.Game;
using ElteRel.Physics;
using ElteRel.Game.Rules;
using UnityEngine;

namespace ElteRel.Input
{
    /// <summary>
    /// Drag-to-aim / release-to-shoot, on touchscreens too.
    /// Press near the cue ball and drag away from it to aim and pull back
    /// power; letting go shoots. Grabbing the stick itself only turns the aim.
    /// </summary>
    public class CueController : MonoBehaviour
    {
        public PoolGameManager game;
        public CueView cueView;
        public Camera viewCamera;

        /// <summary>Max length (m) of the aim line when nothing is hit.</summary>
        [Tooltip("Max length (m) of the aim line when nothing is hit.")]
        public float maxAimLineLength = 3f;
        /// <summary>Aim rotation speed multiplier while fine aim (Shift) is held.</summary>
        [Tooltip("Aim rotation speed multiplier while fine aim (Shift) is held.")]
        [Range(0.01f, 1f)] public float fineAimFactor = 0.15f;
        /// <summary>Aim is scaled by this for touch input.</summary>
        public const float TouchAimSensitivity = 0.8f;

        [Tooltip("While aiming, the cue doesn't turn while the pointer is this close (m) to the cue ball's centre: there a little shake is a big angle.")]
        [Range(0f, 0.3f)] public float aimDeadZone = 0.09f;

        [Tooltip("Aim smoothing (s): takes the shake out of a moving finger or mouse. A still pointer is used as is. 0 = none.")]
        [Range(0f, 0.3f)] public float aimSmoothing = 0.06f;

        /// <summary>Draws the predicted cue-ball and target-ball paths. Optional (falls back to the simple aim line).</summary>
        [Tooltip("Draws the predicted cue-ball and target-ball paths. Optional (falls back to the simple aim line).")]
        public TrajectoryView trajectory;

        /// <summary>Power the guide assumes before you start pulling back (the paths after a bounce depend on power).</summary>
        [Tooltip("Power the guide assumes before you start pulling back (the paths after a bounce depend on power).")]
        [Range(0.05f, 1f)] public float previewPower = 0.5f;

        public Vector2 AimDirection { get; private set; } = Vector2.right;
        public bool IsDragging { get; private set; }
        public float CurrentPower { get; private set; }
        public float LastShotPower { get; private set; }
        /// <summary>
        /// Degrees counter-clockwise from +x, in -180..180.
        /// </summary>
        public float AimAngleDegrees => Mathf.Atan2(AimDirection.y, AimDirection.x) * Mathf.Rad2Deg;

        /// <summary>Tells a double tap apart from presses and drags; a double tap asks for a Smart Shot.</summary>
        public readonly DoubleTapDetector DoubleTap = new DoubleTapDetector();

        /// <summary>How long a Smart Shot's direction and guide are shown before the cue strikes (seconds).</summary>
        [Tooltip("How long a Smart Shot's direction and guide are shown before the cue strikes (seconds).")]
        [Range(0.2f, 3f)] public float smartShotPreviewSeconds = 0.9f;
        private float smartShotStart;

        /// <summary>Where the current press began, in screen pixels.</summary>
        private Vector2 pressScreen;

        /// <summary>The hit the shot will make. Ball, cushion, or nothing.</summary>
        public CastHit CurrentAimHit { get; private set; }

        /// <summary>Checked before a press starts a gesture: returning true swallows the press.</summary>
        public System.Func<Vector2, bool> PressInterceptor;

        /// <summary>
        /// Returns a notice when aiming isn't allowed right now, null otherwise.
        /// A refused press or power drag shows the notice instead of grabbing.
        /// </summary>
        public System.Func<string> AimGate;

        /// <summary>While set, presses on the table go to it instead of the cue.</summary>
        public System.Func<Vector2, bool> AbilityInterceptor;

        /// <summary>Short messages for the player.</summary>
        public event System.Action<string> Notice;

        /// <summary>Raised once a shot has actually been struck.</summary>
        public event System.Action ShotTaken;

        /// <summary>The English for the next shot.</summary>
        public ShotSpin Spin { get; set; }

        /// <summary>True while the cue ball is picked up for ball in hand.</summary>
        public bool IsPlacingCueBall { get; private set; }

        /// <summary>True while the cue is grabbed to turn the aim rather than to pull back power.</summary>
        public bool IsDraggingStick { get; private set; }

        private float pullDistance;
        private float grabDistance;
        private float grabAlong;

        /// <summary>How far (degrees) the pointer may stray from the wheel's aim line before dragging takes the aim back.</summary>
        public const float WheelAimReleaseDegrees = 30f;

        private Vector2 lastRawPointer;
        /// <summary>The smoothed aim pointer.</summary>
        private Vector2 smoothedPointer;
        private Vector2 lastPointerTable;
        private bool hasLastPointer;
        private bool showingView;

        /// <summary>Where the pointer is on the table, if there is a pointer.</summary>
        public bool TryGetPointerTable(out Vector2 table)
        {
            table = default;
            if (!viewCamera || !game || !game.IsInitialized || !PointerInput.TryGetScreenPosition(out var screen))
                return false;
            table = ScreenToTable(screen);
            return true;
        }

        // ---- Wheel aim and power drag --------------------------------------

        /// <summary>True while the aim was last set by RotateAim rather than by dragging.</summary>
        public bool AimHeldByWheel { get; private set; }

        /// <summary>
        /// The aim can't be turned during a strike, placement, ability targeting or a Smart Shot
        /// preview.
        /// </summary>
        public bool CanRotateAim => game && game.IsInitialized && game.AcceptsHumanInput && !IsStriking
            && !IsPlacingCueBall && AbilityInterceptor == null && !SmartShot.HasValue;

        /// <summary>Raised with the degrees the aim was turned by.</summary>
        public event System.Action<float> AimRotated;

        /// <summary>Turns the aim by the given angle; a drag in progress keeps its pull.</summary>
        public bool RotateAim(float degrees)
        {
            if (!CanRotateAim || Mathf.Abs(degrees) < 1e-05f) return false;
            AimDirection = Rotate(AimDirection, degrees).normalized;
            AimHeldByWheel = true;
            // Drops the relative-turn baseline, so the next UpdateAim doesn't turn the new aim by
            // pointer motion measured against the old one.
            hasLastPointer = false;
            if (IsDragging)
                grabAlong = Vector2.Dot(game.CueBallPosition - lastRawPointer, AimDirection) - pullDistance;
            AimRotated?.Invoke(degrees);
            UpdateView(game.CueBallPosition);
            return true;
        }

        /// <summary>True while power is set through SetPowerDrag rather than the pointer.</summary>
        public bool IsPowerDragging { get; private set; }

        /// <summary>
        /// A pointer drag and a power drag never run at once.
        /// </summary>
        public bool CanPowerDrag => CanRotateAim && !IsDragging;

        public bool BeginPowerDrag()
        {
            if (!CanPowerDrag) return false;
            var refusal = AimGate?.Invoke();
            if (refusal != null) { Notice?.Invoke(refusal); return false; }
            // Both flags are set so the pointer drag code is skipped while power comes from
            // SetPowerDrag.
            IsDragging = IsPowerDragging = true;
            pullDistance = 0f;
            DoubleTap.Reset();
            return true;
        }

        /// <summary>Sets the pull as a fraction of the longest drag.</summary>
        public void SetPowerDrag(float fraction)
        {
            if (!IsPowerDragging || !game || !game.Settings) return;
            pullDistance = Mathf.Clamp01(fraction) * game.Settings.maxDragDistance;
            CurrentPower = Power(pullDistance);
        }

        /// <summary>Ends the power drag, shooting unless cancelled or too weak. Returns whether it shot.</summary>
        public bool EndPowerDrag(bool cancel = false)
        {
            if (!IsPowerDragging) return false;
            // The flags are cleared first so nothing is left dragging whichever way this ends.
            IsPowerDragging = IsDragging = false;
            float power = Power(pullDistance);
            // Rechecked at release: input may have closed or a strike may have started since the
            // drag began.
            if (!cancel && game && game.AcceptsHumanInput && !IsStriking
                && game.ShotVelocity(AimDirection, power).magnitude >= game.Settings.minShotSpeed)
            {
                Shoot(game.CueBallPosition, power);
                return true;
            }
            pullDistance = 0f;
            CurrentPower = 0f;
            return false;
        }

        private void Start()
        {
            if (!game) game = FindAnyObjectByType<PoolGameManager>();
            if (!viewCamera) viewCamera = Camera.main;
            if (!cueView && game) cueView = game.GetComponentInChildren<CueView>();
            // Views are built only when settings exist; they stay unbuilt otherwise.
            if (cueView && game && game.Settings) cueView.Build(game.Settings);
            if (!trajectory && game) trajectory = game.GetComponentInChildren<TrajectoryView>();
            if (trajectory && game && game.Settings) trajectory.Build(game.Settings);

            if (game)
                game.RackReset += () =>
                {
                    predictedShotCount = -1;   // the shot count resets with a rerack; the guide must not
                };
        }

        private void Update()
        {
            if (IsStriking)
            {
                // If the strike callback never arrives, input unblocks after 2 s. This uses scaled
                // time, so a paused timescale holds the block.
                if (Time.time - strikeStartTime > 2f) IsStriking = false;
                return;
            }

            // With no input accepted, every gesture is dropped, a held cue ball is released
            // unplaced and the view hidden once.
            if (!game || !game.IsInitialized || !game.AcceptsHumanInput || !viewCamera)
            {
                if (IsPlacingCueBall) PutDownCueBall(false);
                IsPowerDragging = IsDragging = false;
                CurrentPower = 0f;
                hasLastPointer = false;
                SmartShot = null;
                DoubleTap.Reset();
                if (showingView)
                {
                    if (cueView) cueView.Hide();
                    if (trajectory) trajectory.Hide();
                    showingView = false;
                }
                return;
            }

            Vector2 cueBall = game.CueBallPosition;

            if (IsPowerDragging)
            {
                // An ability, a Smart Shot or a placement cancels the power drag without shooting.
                if (AbilityInterceptor == null && SmartShot == null && !IsPlacingCueBall)
                {
                    if (PointerInput.CancelPressedThisFrame()) EndPowerDrag(cancel: true);
                    else
                    {
                        CurrentPower = Power(pullDistance);
                        UpdateView(cueBall);
                        // Returning here keeps the pointer from also aiming while the power drag
                        // runs.
                        return;
                    }
                }
                else
                {
                    EndPowerDrag(cancel: true);
                    return;
                }
            }

            if (!PointerInput.TryGetScreenPosition(out var screen))
            {
                if (SmartShot.HasValue)
                {
                    UpdateSmartShot(cueBall);
                    return;
                }
                if (AbilityInterceptor == null && !IsPlacingCueBall && !IsDragging)
                {
                    // Letting go ends the interrupted aim: an uncommitted pull
                    // carrying over would fire a shot with no visible aim line.
                    CurrentPower = 0f;
                    UpdateView(cueBall);
                }
                return;
            }

            var pointer = ScreenToTable(screen);

            // While an ability is targeting, all cue state is cleared each frame and only a fresh
            // press off the UI reaches it.
            if (AbilityInterceptor != null)
            {
                IsDragging = false;
                if (IsPlacingCueBall) PutDownCueBall(false);
                SmartShot = null;
                CurrentPower = 0f;
                pullDistance = 0f;
                DoubleTap.Reset();
                if (showingView)
                {
                    if (cueView) cueView.Hide();
                    if (trajectory) trajectory.Hide();
                    showingView = false;
                }
                if (PointerInput.PrimaryPressedThisFrame() && !PointerInput.IsOverUi(screen))
                    AbilityInterceptor(pointer);
                return;
            }

            if (SmartShot.HasValue)
            {
                UpdateSmartShot(cueBall);
                return;
            }

            // Any movement kills a double-tap that's in progress: a sweep to
            // aim or to bring the cue back is not two taps.
            if (PointerInput.PrimaryHeld()) DoubleTap.Move(screen);

            if (IsPlacingCueBall)
            {
                UpdatePlacement(screen, pointer);
                return;
            }

            if (!IsDragging)
            {
                if (PointerInput.PrimaryPressedThisFrame() && !PointerInput.IsOverUi(screen))
                {
                    // A swallowed press is never given to the double-tap detector.
                    if (PressInterceptor != null && PressInterceptor(pointer)) return;
                    pressScreen = screen;
                    DoubleTap.Press(screen, Time.unscaledTime,
                        (pointer - cueBall).magnitude < game.Settings.ballRadius * 1.6f);
                    // Ball-in-hand: a press on the cue ball picks it up before
                    // anything else gets a say.
                    if (TryPickUpCueBall(screen, pointer, cueBall)) return;
                    // The grab target is bigger than the ball itself: a touch covers it.
                    if ((pointer - cueBall).magnitude <= AimGrabRadius(screen))
                    {
                        var refusal = AimGate?.Invoke();
                        if (refusal != null) { Notice?.Invoke(refusal); return; }
                        IsDragging = true;
                        IsDraggingStick = false;
                        pullDistance = 0f;
                        grabDistance = (pointer - cueBall).magnitude;
                        // Recorded at the press so a later wheel turn can measure the pull along
                        // its own line.
                        grabAlong = Vector2.Dot(cueBall - pointer, AimDirection);
                        smoothedPointer = lastRawPointer = pointer;
                        hasLastPointer = false;
                    }
                    else if (TouchesStick(pointer, cueBall, screen))
                    {
                        var refusal = AimGate?.Invoke();
                        if (refusal != null) { Notice?.Invoke(refusal); return; }
                        IsDragging = true;
                        IsDraggingStick = true;
                        // Grabbing the stick takes the aim back from the wheel.
                        AimHeldByWheel = false;
                        pullDistance = 0f;
                        grabDistance = (pointer - cueBall).magnitude;
                        // The baseline is the press point and hasLastPointer is set, so a stick
                        // drag turns the aim relative to where it was grabbed instead of snapping
                        // it to the pointer.
                        smoothedPointer = lastRawPointer = lastPointerTable = pointer;
                        hasLastPointer = true;
                    }
                }
            }
            else if (PointerInput.CancelPressedThisFrame())
            {
                IsDraggingStick = IsDragging = false;
                pullDistance = 0f;
            }
            else if (IsDraggingStick)
            {
                UpdateAim(pointer, cueBall);
                // A stick drag only turns; it never builds power.
                pullDistance = 0f;
                if (!PointerInput.PrimaryHeld())
                    IsDraggingStick = IsDragging = false;
            }
            else
            {
                // A grab from the shooting wheel ends once the pointer has
                // drifted past the cone the wheel wrote -- dragging on the
                // table is back in charge then, and the pull is measured
                // from the release point again after one dead zone.
                if (AimHeldByWheel)
                {
                    var offset = cueBall - pointer;
                    // The release radius is the larger of the grab distance and the dead zone,
                    // plus 3 cm. With a 0.05 m grab and a 0.09 m dead zone the pointer must be
                    // over 0.12 m from the ball and more than 30 degrees off the aim line.
                    var dz = Mathf.Max(grabDistance, aimDeadZone) + 0.03f;
                    if (offset.magnitude > dz && Vector2.Angle(offset, AimDirection) > WheelAimReleaseDegrees)
                    {
                        AimHeldByWheel = false;
                        grabAlong = 0f;
                    }
                }
                if (AimHeldByWheel)
                {
                    // The pull runs along the wheel's aim line, from where
                    // the grab was made: no dead zone, no turning.
                    lastRawPointer = pointer;
                    // The pull is measured along the aim line and counted from grabAlong, clamped
                    // at zero. With grabAlong 0.05 m and a pointer at 0.25 m along the line, the
                    // pull is 0.20 m.
                    pullDistance = Mathf.Max(0f, Vector2.Dot(cueBall - pointer, AimDirection) - grabAlong);
                }
                else
                {
                    UpdateAim(pointer, cueBall);
                    // Grabbed on the cue ball: pull back from the aim line, as
                    // far as from where the grab was made.
                    pullDistance = Mathf.Max(0f, (pointer - cueBall).magnitude - grabDistance);
                }
                if (!PointerInput.PrimaryHeld())
                {
                    IsDragging = false;
                    float power = Power(pullDistance);
                    // Release is recorded before the shot decision so the detector sees every
                    // lift. A shot then resets it.
                    bool straightShot = DoubleTap.Release(screen, Time.unscaledTime);
                    // A release too weak to reach minShotSpeed never shoots. The pull is dropped,
                    // and only then can a double tap ask for a Smart Shot.
                    if (game.ShotVelocity(AimDirection, power).magnitude >= game.Settings.minShotSpeed)
                    {
                        DoubleTap.Reset();
                        Shoot(cueBall, power);
                        return;
                    }
                    else
                    {
                        pullDistance = 0f;
                        // A double-tap at aim range: Smart Shot (Easy vs bot).
                        if (straightShot && TrySmartShot()) return;
                    }
                }
            }

            CurrentPower = Power(pullDistance);
            UpdateView(cueBall);
        }

        /// <summary>The spin is spent once the shot has gone.</summary>
        private void OnShotTaken()
        {
            // Spin is reset only once the shot has been taken.
            Spin = ShotSpin.None;
            ShotTaken?.Invoke();
        }

        // ---- Ball-in-hand ---------------------------------------------------

        /// <summary>The cue ball's position while it's being picked up and put down.</summary>
        public Vector2 PlacementPosition { get; private set; }
        /// <summary>What the cue ball is for the shot being placed right now.</summary>
        public PlacementVerdict PlacementVerdict { get; private set; }
        /// <summary>Where the cue ball was when this placement began.</summary>
        public Vector2 PlacementStart { get; private set; }
        /// <summary>False until the cue ball has actually moved -- a still placement doesn't confirm anything.</summary>
        public bool PlacementMoved { get; private set; }

        /// <summary>Raised when the cue ball is picked up.</summary>
        public event System.Action CueBallPickedUp;
        /// <summary>A placement was put down: whether it was confirmed, where from, where to, and how it checked out.</summary>
        public event System.Action<bool, Vector2, Vector2, PlacementVerdict> CueBallPutDown;

        /// <summary>A press can pick the cue ball up: the rules have asked for ball in hand, and this one hasn't been confirmed yet.</summary>
        public bool CanPickUpCueBall => game && game.BallInHand != BallInHandZone.None && !game.CueBallPlacementConfirmed;

        /// <summary>
        /// What a finger's tip covers, in device pixels: from the display
        /// density where it's known (never under 40), else 56.
        /// </summary>
        public static float FingertipPixels => Screen.dpi > 1f
            ? Mathf.Max(40f, Screen.dpi * 0.35f) : 56f;

        /// <summary>
        /// The table distance that counts as on the cue ball for a press at
        /// <paramref name="screen"/>: a fingertip's width projected onto the
        /// table, but never less than 2.2 ball radii.
        /// </summary>
        public float PickUpRadius(Vector2 screen)
        {
            // The floor is 2.2 ball radii. A fingertip's width, offset horizontally on screen, is
            // projected onto the table, and the larger of the two wins.
            float floor = game.Settings.ballRadius * 2.2f;
            var tipTable = ScreenToTable(screen + new Vector2(FingertipPixels, 0f));
            var scale = (tipTable - ScreenToTable(screen)).magnitude;
            return Mathf.Max(floor, scale);
        }

        /// <summary>The grab radius around the cue ball that starts aiming: a little wider than the pick-up radius.</summary>
        public float AimGrabRadius(Vector2 screen)
            => PickUpRadius(screen) * 1.2f;

        /// <summary>
        /// Picks the cue ball up if the press is on it while ball in hand is
        /// allowed. Returns false for anything that isn't a pick-up, so the
        /// caller carries on with aiming.
        /// </summary>
        private bool TryPickUpCueBall(Vector2 screen, Vector2 pointer, Vector2 cueBall)
        {
            if (!CanPickUpCueBall || (pointer - cueBall).magnitude > PickUpRadius(screen)
                || !game.SetCueBallHeld(true))
                return false;

            IsPlacingCueBall = true;
            PlacementPosition = cueBall;
            PlacementStart = cueBall;
            PlacementVerdict = game.CheckCueBallPlacement(cueBall);
            PlacementMoved = false;
            grabOffset = cueBall - pointer;
            CueBallPickedUp?.Invoke();
            return true;
        }

        /// <summary>
        /// Where the grabbed cue ball sits relative to the pointer: it's held
        /// exactly where it was put down, so grabbing it doesn't jump it under
        /// your finger first and then move it again once you start dragging -
        /// every placement would otherwise begin by moving the ball by accident.
        /// </summary>
        private Vector2 grabOffset;

        /// <summary>
        /// Carries the held cue ball to where you point, drops it if you let
        /// go, and takes it back if you cancel. A quick tap - no real movement -
        /// doesn't place it at all, so it's never moved by accident.
        /// </summary>
        private void UpdatePlacement(Vector2 screen, Vector2 pointer)
        {
            // No shot to display and none to take while the cue ball is carried.
            if (cueView) cueView.Hide();
            if (trajectory) trajectory.Hide();
            showingView = false;

            if (PointerInput.CancelPressedThisFrame()) { PutDownCueBall(place: false); return; }

            // "Moved" means more than a trembling hand: a tap doesn't move the ball.
            if (!PlacementMoved && (screen - pressScreen).magnitude > DoubleTap.MaxMovePixels)
                PlacementMoved = true;

            if (PlacementMoved)
            {
                var settings = game.Settings;
                var candidate = pointer + grabOffset;
                // The verdict is taken from the unclamped spot; only the shown position is clamped
                // to the surface.
                PlacementVerdict = game.CheckCueBallPlacement(candidate);
                PlacementPosition = CueBallPlacement.ClampToSurface(candidate,
                    settings.table.length, settings.table.width, settings.ballRadius);
            }
            if (PointerInput.PrimaryHeld()) return;

            // Captured before PutDownCueBall clears PlacementMoved.
            bool placed = PlacementMoved;
            bool doubleTap = DoubleTap.Release(screen, Time.unscaledTime);
            PutDownCueBall(place: placed);
            if (!placed && doubleTap) TrySmartShot();   // a placement tap is never a double-tap otherwise
        }

        private void PutDownCueBall(bool place)
        {
            var from = PlacementStart;
            var to = PlacementPosition;
            // A cancel reports Valid, so listeners only see a failing verdict for an attempted
            // placement.
            var placingVerdict = place ? PlacementVerdict : PlacementVerdict.Valid;

            // TryPlaceCueBall runs only for a placement with a Valid verdict; everything else
            // releases the held ball.
            bool confirmed = place && placingVerdict == PlacementVerdict.Valid
                && game.TryPlaceCueBall(to);
            if (confirmed) game.ConfirmCueBallPlacement();
            else game.SetCueBallHeld(false);   // cancelled, out of bounds, or - for a scratch - overlapping another ball

            IsPlacingCueBall = false;
            PlacementMoved = false;
            predictedShotCount = -1;   // the guide is recomputed for the new cue-ball spot
            CueBallPutDown?.Invoke(confirmed, from, to, placingVerdict);
        }

        // ---- Shooting ---------------------------------------------------------

        public bool IsStriking { get; private set; }
        private float strikeStartTime;

        private void Shoot(Vector2 cueBall, float power)
        {
            CurrentPower = 0f;
            LastShotPower = power;
            LastShotTime = Time.unscaledTime;
            AimHeldByWheel = false;
            if (trajectory) trajectory.Hide();

            var direction = AimDirection;
            // The stroke draw uses this much drag, so it never pulls the cue
            // out past where it's meant to rest.
            float committed = Mathf.Min(pullDistance, game.Settings.maxDragDistance);
            pullDistance = 0f;

            // Captured before the strike animates: the shot is taken by who
            // took it, with the spin that went into it.
            int shooter = game.CurrentPlayer;
            var spin = Spin;

            // A called game: an uncalled shot gets the obvious call, if there is one.
            if (RequiresCalls && !game.PendingCall.IsSet && !game.PendingCall.Safety)
            {
                game.PendingCall = ObviousCall(game.PredictShot(direction, power, spin,
                    ShotSimulator.Options.FullShot, null));
            }

            if (!cueView)
            {
                // Headless / no presenter: strike immediately.
                if (game.TryShootAs(shooter, direction, power, spin)) OnShotTaken();
                return;
            }

            IsStriking = true;
            strikeStartTime = Time.time;
            showingView = false; // re-show the aim after the strike
            // Shot and rack counts are captured so the delayed shot fires only if nothing moved
            // on.
            int shotCount = game.ShotCount;
            int rack = game.RackCount;
            cueView.Strike(cueBall, direction, committed, power, () =>
            {
                // Cleared before the rechecks so input resumes even if the shot is refused.
                IsStriking = false;
                // Re-checked: the strike animation takes real time, and the
                // turn or the rack may have moved on meanwhile.
                if (game.State == GameState.Aiming && game.IsHumanTurn
                    && game.ShotCount == shotCount && game.RackCount == rack
                    && game.TryShootAs(shooter, direction, power, spin)) OnShotTaken();
            });
        }

        // ---- Double-tap Smart Shot --------------------------------------------

        /// <summary>True while the saved preference has Smart Shot on.</summary>
        public static bool SmartShotEnabled => Progression.PlayerDataService.Data.doubleTapSmartShot;

        /// <summary>Double-tap Smart Shot is a bot-training helper: Easy vs the bot only.</summary>
        public bool SmartShotAvailable => SmartShotEnabled && game
            && game.Mode == GameMode.VersusBot && game.DifficultyProfile.smartShotAllowed;

        /// <summary>Plans the standard-strength shot, previews its trajectory briefly, then lets the cue do the rest.</summary>
        public bool TrySmartShot()
        {
            // With the preference off this fails silently; the notice is only for an enabled
            // preference the game doesn't allow.
            if (!SmartShotEnabled || !game || !game.AcceptsHumanInput) return false;
            if (!SmartShotAvailable)
            {
                Notice?.Invoke("Double-Tap Smart Shot works on Easy against the bot only.");
                return false;
            }
            var plan = new ElteRel.Game.BotPlanner
                { Skill = ElteRel.Game.BotPlanner.SkillLevel.Standard }
                .PlanNow(game);
            if (plan == null) { Notice?.Invoke("Smart Shot: no shot found."); return false; }

            SmartShot = plan;
            smartShotStart = Time.unscaledTime;
            // A player's Smart Shot can be cancelled by a tap, unlike the shot-clock one.
            smartShotForced = false;
            AimDirection = plan.Value.Direction;
            Spin = plan.Value.Spin;
            pullDistance = 0f;
            IsDragging = false;
            // Names the target ball only when the plan has a ball above 0 and a pocket; anything
            // else is announced as a safety.
            Notice?.Invoke(plan.Value.TargetBall > 0 && plan.Value.Pocket >= 0
                ? $"Smart Shot: the {plan.Value.TargetBall} (physics decides; tap to cancel)"
                : "Smart Shot: safety (tap to cancel)");
            return true;
        }

        public int AutoShotsTaken { get; private set; }

        /// <summary>
        /// Shot clock ran out: a Smart Shot is played for the player, and no
        /// tap can cancel it.
        /// </summary>
        public bool AutoShot()
        {
            if (!game || !game.IsInitialized || !game.AcceptsHumanInput || IsStriking) return false;
            // A carried cue ball is released unplaced; an unconfirmed spot is then confirmed where
            // the ball lies.
            if (IsPlacingCueBall) PutDownCueBall(place: false);
            IsDragging = false;
            pullDistance = 0f;
            DoubleTap.Reset();
            // Unconfirmed ball-in-hand: confirm the cue ball where it is.
            if (game.BallInHand != BallInHandZone.None && !game.CueBallPlacementConfirmed)
                game.ConfirmCueBallPlacement();
            AutoShotsTaken++;

            var plan = new ElteRel.Game.BotPlanner
                { Skill = ElteRel.Game.BotPlanner.SkillLevel.Standard }
                .PlanNow(game);
            // With no plan, a 0.45-power shot goes along the current aim.
            if (plan == null)
            {
                SmartShot = null;
                Notice?.Invoke("Time's up: shot played for you.");
                var s = game.Settings;
                // Sets the drawn pull as max × 0.45^(1/exponent). For example, 0.5 m with exponent
                // 2 gives about 0.335 m. The exponent is floored at 0.1 so the root stays finite.
                pullDistance = s.maxDragDistance * Mathf.Pow(0.45f, 1f / Mathf.Max(0.1f, s.powerCurveExponent));
                Shoot(game.CueBallPosition, 0.45f);
                return true;
            }
            SmartShot = plan;
            smartShotForced = true;
            // Only the last half second of the preview is shown.
            smartShotStart = Time.unscaledTime - Mathf.Max(0f, smartShotPreviewSeconds - 0.5f);
            AimDirection = plan.Value.Direction;
            Spin = plan.Value.Spin;
            Notice?.Invoke("Time's up: shot played for you.");
            return true;
        }

        /// <summary>How many double-tap Smart Shots have been struck.</summary>
        public int SmartShotsTaken { get; private set; }
        /// <summary>When the last shot was actually struck (Time.unscaledTime).</summary>
        public float LastShotTime { get; private set; } = -1f;
        public ElteRel.Game.BotPlanner.Plan? SmartShot { get; private set; }
        private bool smartShotForced;

        private void UpdateSmartShot(Vector2 cueBall)
        {
            var plan = SmartShot.Value;
            // A forced frame (shot clock) has no tap-to-cancel.
            if (!smartShotForced)
            {
                // A fresh press kills the preview: it means "aim myself".
                if (PointerInput.PrimaryPressedThisFrame() || PointerInput.CancelPressedThisFrame())
                {
                    SmartShot = null;
                    DoubleTap.Reset();
                    return;
                }
            }
            AimDirection = plan.Direction;
            CurrentPower = plan.Power;
            UpdateView(cueBall);
            // Until the preview time is up, the planned aim and power are held and shown each
            // frame.
            if (Time.unscaledTime - smartShotStart < smartShotPreviewSeconds) return;

            SmartShot = null;
            // Only player-requested Smart Shots are counted.
            if (smartShotForced) smartShotForced = false;
            else SmartShotsTaken++;
            // A called game takes the plan's call unless the player already made one.
            if (RequiresCalls && plan.Call.IsSet && !game.PendingCall.IsSet)
                game.PendingCall = plan.Call;
            var s = game.Settings;
            // Same pull formula as the timeout shot, with the plan's power clamped to 0..1 first.
            pullDistance = s.maxDragDistance * Mathf.Pow(
                Mathf.Clamp01(plan.Power), 1f / Mathf.Max(0.1f, s.powerCurveExponent));
            Spin = plan.Spin;
            Shoot(cueBall, plan.Power);
        }

        /// <summary>True when the current rules want the player to call the shot.</summary>
        public bool RequiresCalls
        {
            get
            {
                var hud = game
                    ? game.Rules as IRulesHud : null;
                return hud != null && hud.CallRequired(game, game.CurrentPlayer);
            }
        }

        /// <summary>The obvious call for a predicted shot: one ball straight
        /// into one pocket, or None.</summary>
        public static ElteRel.Game.CalledShot ObviousCall(ElteRel.Physics.ShotPrediction p)
            => p == null || !p.IsDirectPot
                ? ElteRel.Game.CalledShot.None
                : ElteRel.Game.CalledShot.Of(p.TargetBall, p.TargetPocket);

        /// <summary>The obvious call for the shot the guide currently predicts, or None.</summary>
        public ElteRel.Game.CalledShot AutoCall { get; private set; } = ElteRel.Game.CalledShot.None;

        // ---- Aiming and the guide ---------------------------------------------

        private void UpdateAim(Vector2 pointer, Vector2 cueBall)
        {
            // A still pointer is used as is; a moving one is smoothed.
            if (pointer == lastRawPointer || aimSmoothing <= 0f)
                smoothedPointer = pointer;
            else
                smoothedPointer = Vector2.Lerp(smoothedPointer, pointer,
                    1f - Mathf.Exp(-Time.unscaledDeltaTime / aimSmoothing));
            lastRawPointer = pointer;

            var offset = cueBall - smoothedPointer;
            // Inside the dead zone the aim is left alone. The 0.001 m floor keeps a near-zero
            // offset from being normalized when the dead zone is 0.
            if (offset.magnitude < Mathf.Max(aimDeadZone, 0.001f)) return;

            var direction = offset.normalized;
            float sensitivity = (PointerInput.FineAimHeld() ? fineAimFactor : 1f)
                * (PointerInput.IsTouch() ? TouchAimSensitivity : 1f)
                * AimPrefs.Sensitivity;
            // The aim turns by the pointer's angular motion around the ball when the stick is
            // dragged or the sensitivity isn't 1. Otherwise the aim points straight from the
            // smoothed pointer through the ball.
            if (hasLastPointer && ((IsDragging && IsDraggingStick) || Mathf.Abs(sensitivity - 1f) > 0.001f))
            {
                // Turn by how far the pointer moved around the cue ball, scaled.
                float delta = Vector2.SignedAngle((cueBall - lastPointerTable).normalized, direction) * sensitivity;
                direction = Rotate(AimDirection, delta);
            }
            AimDirection = direction.normalized;
            lastPointerTable = smoothedPointer;
            hasLastPointer = true;
        }

        /// <summary>True if the press at <paramref name="pointer"/> is on the drawn cue stick behind the cue ball.</summary>
        public bool TouchesStick(Vector2 pointer, Vector2 cueBall, Vector2 screen)
        {
            if (!game || !game.Settings || !game.AcceptsHumanInput || IsPlacingCueBall) return false;
            float radius = game.Settings.ballRadius;
            var offset = cueBall - pointer;
            float along = Vector2.Dot(offset, AimDirection);
            // This is the 2D cross product. Since the aim is unit length, it is the perpendicular
            // distance from the aim line.
            float across = Mathf.Abs(offset.x * AimDirection.y - offset.y * AimDirection.x);
            float reach = Mathf.Min(game.Settings.cueLength, 1.2f) + radius * 2f;
            // The half-width is at least 0.7 of the pick-up radius, so a finger can hit a thin
            // drawn cue.
            float halfWidth = Mathf.Max(game.Settings.cueButtWidth, PickUpRadius(screen) * 0.7f);
            // The stick zone starts 1.5 radii behind the ball, so a press on the ball itself isn't
            // taken as the stick. It reaches the cue length (at most 1.2 m) plus two radii.
            return along > radius * 1.5f && along < reach && across <= halfWidth;
        }

        private float Power(float pull)
        {
            var s = game.Settings;
            return game.PhysicsWorld.DragPowerFraction(pull, s.maxDragDistance, s.powerCurveExponent);
        }

        private void UpdateView(Vector2 cueBall)
        {
            var s = game.Settings;
            CurrentAimHit = game.PhysicsWorld.CastBall(0, AimDirection, maxAimLineLength);
            // With no hit, the line ends maxAimLineLength from the cue ball.
            Vector2 lineEnd = CurrentAimHit.Type == CastHitType.None
                ? cueBall + AimDirection * maxAimLineLength
                : CurrentAimHit.Position;
            float pull = Mathf.Min(pullDistance, s.maxDragDistance);
            if (trajectory)
            {
                trajectory.Build(s);
                trajectory.Show(Predict(), game.PhysicsWorld.Pockets);
            }
            if (cueView)
                cueView.Show(cueBall, AimDirection, s.ballRadius, pull, lineEnd,
                    CurrentAimHit.Type == CastHitType.Ball, !trajectory);
            showingView = true;
        }

        /// <summary>The guide's current prediction, or null while the guide isn't shown.</summary>
        public ShotPrediction CurrentPrediction
            => !trajectory || !trajectory.IsVisible ? null : prediction;

        private readonly ShotPrediction prediction = new ShotPrediction();
        // Recomputed only when the shot actually changes: every other frame
        // reuses the last prediction.
        private float predictedPower = -1f;
        private ElteRel.Game.ShotModifiers predictedModifiers;
        private Vector2 predictedAim;
        private ShotSpin predictedSpin;
        private int predictedShotCount = -1;
        private float predictedDetail = -1f;
        private int predictedSettings = -1;

        private ShotPrediction Predict()
        {
            // Until the pull passes 0.02, the guide uses previewPower. A Smart Shot always shows
            // its planned power.
            float power = SmartShot.HasValue ? SmartShot.Value.Power
                : IsDragging && CurrentPower > 0.02f ? CurrentPower : previewPower;
            // Power is snapped to 0.02 steps so tiny pull changes reuse the cached guide. For
            // example, 0.517 becomes 0.52.
            power = Mathf.Round(power * 50f) / 50f;
            var cueBall = game.CueBallPosition;
            float detail = trajectory ? trajectory.EffectiveDetail : 1f;
            var modifiers = game.ModifiersFor(game.CurrentPlayer);

            // This is the cache key. Any change to shot count, power, aim, spin, detail, settings
            // version or modifiers recomputes. The last check catches a moved cue ball, and an
            // empty path always recomputes.
            bool unchanged = predictedShotCount == game.ShotCount
                && Mathf.Approximately(power, predictedPower)
                && (AimDirection - predictedAim).sqrMagnitude < 1e-10f
                && predictedSpin.Equals(Spin)
                && Mathf.Approximately(detail, predictedDetail)
                && predictedSettings == game.SettingsVersion
                && Mathf.Approximately(modifiers.Power, predictedModifiers.Power)
                && Mathf.Approximately(modifiers.Spin, predictedModifiers.Spin)
                && prediction.CuePath.Count > 0
                && prediction.CuePath[0] == cueBall;
            if (!unchanged)
            {
                game.PredictShot(AimDirection, power, Spin, GuideOptions(detail), prediction);
                predictedAim = AimDirection;
                predictedPower = power;
                predictedShotCount = game.ShotCount;
                predictedSpin = Spin;
                predictedDetail = detail;
                predictedModifiers = modifiers;
                predictedSettings = game.SettingsVersion;
                AutoCall = ObviousCall(prediction);
            }
            return prediction;
        }

        /// <summary>How detailed the guide simulates: more detail buys longer paths and a longer horizon.</summary>
        public static ShotSimulator.Options GuideOptions(float detail)
        {
            var o = ShotSimulator.Options.Guide;
            // Detail below 1 never shortens the guide; detail only lengthens it, up to 6x. The
            // after-contact cue path grows at most 2x, so detail 3 triples the other limits but
            // only doubles that one.
            float scale = Mathf.Clamp(detail, 0.5f, 6f);
            o.MaxCuePath *= Mathf.Max(1f, scale);
            o.MaxTargetPath *= Mathf.Max(1f, scale);
            o.MaxCueAfterPath *= Mathf.Clamp(scale, 1f, 2f);
            o.MaxSeconds *= Mathf.Max(1f, scale);
            return o;
        }

        private Vector2 ScreenToTable(Vector2 screen)
        {
            // Intersect the pointer ray with the plane of the table.
            float depth = Mathf.Abs(viewCamera.transform.position.z - game.transform.position.z);
            Vector3 world = viewCamera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, depth));
            return game.WorldToTable(world);
        }

        private static Vector2 Rotate(Vector2 v, float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
            // A positive angle turns counter-clockwise.
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }
    }
}
