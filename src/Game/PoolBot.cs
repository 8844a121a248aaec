using System;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// A bot that plays a shot just like the player does: it picks one, shows the cue lining up, and
    /// then pulls it back and strikes — all visibly, at the same pace, and through the same
    /// <see cref="PoolGameManager.TryShootAs"/> entry point, so its shots obey the identical physics.
    /// It sits out online matches.
    /// </summary>
    public class PoolBot : MonoBehaviour
    {
        public PoolGameManager game;

        [Tooltip("Used to show the bot's cue while it lines up. Optional.")]
        public CueView cueView;

        [Tooltip("Shows the bot's predicted shot with the same guide the player gets. Optional.")]
        public TrajectoryView trajectory;

        [Header("Pacing (seconds)")]
        [Min(0f)] public float thinkSeconds = 0.6f;
        [Min(0f)] public float aimSeconds = 0.8f;
        [Min(0f)] public float pullSeconds = 0.45f;

        [Tooltip("Random aim error (degrees, deterministic per shot). 0 = perfect aim. Used only with Override Difficulty.")]
        [Range(0f, 5f)] public float aimErrorDegrees = 0.6f;

        [Header("Play")]
        [Tooltip("Off (default): skill comes from the match difficulty. On: use the values below (tests, tuning).")]
        public bool overrideDifficulty;
        [Tooltip("Random power error (± percent). Used only with Override Difficulty.")]
        [Range(0f, 30f)] public float powerErrorPercent;

        public int seed = 1234;
        [Tooltip("Candidate shots simulated per frame while thinking.")]
        [Range(1, 32)] public int candidatesPerFrame = 3;

        public Phase CurrentPhase { get; private set; }
        public BotPlanner.Plan? CurrentPlan { get; private set; }

        /// <summary>
        /// Fires with the shot the instant it's committed (before the strike animation).
        /// </summary>
        public event Action<BotPlanner.Plan> ShotChosen;

        public enum Phase { Idle, Thinking, Aiming, Pulling, Striking }

        private readonly BotPlanner planner = new BotPlanner();
        private int plannedShotCount = -1;
        private int plannedRack = -1;
        private float timer;
        private Vector2 aimFrom;
        private Vector2 aim;
        private float pull;
        private float plannedPull;
        private float decisionTimer;

        // The preview draws the prediction with the same guide constants the player's own guide
        // uses, so the bot's line doesn't shorten or drop out of view. Cached while aim +
        // power + shot count are unchanged — this runs every frame while the cue lines up.
        private readonly ShotPrediction prediction = new ShotPrediction();
        private Vector2 predictedAim;
        private float predictedPower = -1f;
        private int predictedShotCount = -1;

        private void Start()
        {
            if (!game) game = GetComponent<PoolGameManager>();
            if (!game) game = FindAnyObjectByType<PoolGameManager>();
            if (!cueView && game) cueView = game.GetComponentInChildren<CueView>();
            if (cueView && game && game.Settings) cueView.Build(game.Settings);
            if (!trajectory && game) trajectory = game.GetComponentInChildren<TrajectoryView>();
            if (trajectory && game && game.Settings) trajectory.Build(game.Settings);
        }

        /// <summary>
        /// True while it is the bot's shot: the table is waiting for an aim and the current
        /// player is not human.
        /// </summary>
        private bool IsMyTurn => game && game.IsInitialized &&
                                 game.State == GameState.Aiming &&
                                 !game.IsHumanTurn;

        private void Update()
        {
            // Pausing or freezing halts everything, including the decision timer, which keeps its
            // count.
            if (!game || game.Paused || game.Frozen) return;
            if (game.Mode == GameMode.Online) return;

            // A bot's pending rule decision is answered after the Inspector thinkSeconds, not the
            // profile's ThinkSeconds. The timer resets whenever no bot decision is pending.
            RuleDecision decision = game.State == GameState.AwaitingDecision ? game.PendingDecision : null;
            if (decision != null && game.Rules is IPoolPlayerInfo info && !info.IsHuman(decision.Player) &&
                game.Rules is IDecisionRules rr)
            {
                decisionTimer += Time.deltaTime;
                if (decisionTimer >= thinkSeconds)
                {
                    decisionTimer = 0f;
                    game.ResolveDecision(decision.Player, rr.BotDecision(game, decision));
                }
                return;
            }
            decisionTimer = 0f;

            if (!IsMyTurn)
            {
                // Losing the turn mid-plan hides the cue and the trajectory.
                if (CurrentPhase != Phase.Idle) Abort();
                return;
            }

            switch (CurrentPhase)
            {
                case Phase.Idle:
                    // A plan is made at most once per shot count and rack. Fire clears
                    // plannedShotCount to allow a replan.
                    if (plannedShotCount == game.ShotCount && plannedRack == game.RackCount) break;
                    // This check comes before the plan key is recorded, so planning retries on a
                    // later frame.
                    if (game.BoardSettling) break; // wait out the previous shot's travel speeds
                    plannedShotCount = game.ShotCount;
                    plannedRack = game.RackCount;
                    // The cue ball is placed before planning, so the planner sees its final
                    // position.
                    if (game.BallInHand != default)
                    {
                        Vector2? spot = BotPlanner.ChooseCuePlacement(game);
                        if (spot.HasValue) game.TryPlaceCueBall(spot.Value);
                    }
                    // Skill must be set before Begin so the planner uses it.
                    ApplySkill();
                    planner.Begin(game);
                    timer = 0f;
                    CurrentPhase = Phase.Thinking;
                    break;

                case Phase.Thinking:
                    timer += Time.deltaTime;
                    // Thinking ends only when the planner has finished and ThinkSeconds has
                    // passed, whichever comes later.
                    if (!planner.Step(candidatesPerFrame) || timer < ThinkSeconds) break;
                    BotPlanner.Plan? result = planner.Result;
                    if (!result.HasValue)
                    {
                        plannedShotCount = -1; // allow a replan on a later frame
                        CurrentPhase = Phase.Idle;
                        break;
                    }
                    CurrentPlan = WithError(result.Value);
                    // This invalidates the prediction cache for the new plan.
                    predictedShotCount = -1;
                    aimFrom = DefaultAim();
                    aim = aimFrom;
                    plannedPull = PullFor(CurrentPlan.Value.Power);
                    pull = 0f;
                    timer = 0f;
                    CurrentPhase = Phase.Aiming;
                    break;

                case Phase.Aiming:
                    timer += Time.deltaTime;
                    // u eases from 0 to 1 over aimSeconds. An aimSeconds of 0 jumps straight to
                    // the final aim.
                    float u = aimSeconds > 0f ? Mathf.SmoothStep(0f, 1f, timer / aimSeconds) : 1f;
                    // The cue sweeps the shorter way round. Aiming from right towards up, u = 0.5
                    // gives 45°.
                    aim = Rotate(aimFrom, Vector2.SignedAngle(aimFrom, CurrentPlan.Value.Direction) * u);
                    ShowCue();
                    if (u >= 1f)
                    {
                        // Snapping to the exact planned direction removes float drift from the
                        // sweep.
                        aim = CurrentPlan.Value.Direction;
                        timer = 0f;
                        CurrentPhase = Phase.Pulling;
                    }
                    break;

                case Phase.Striking:
                    break; // the stroke animation owns the cue; its completion awaits the shot

                case Phase.Pulling:
                    timer += Time.deltaTime;
                    float t = pullSeconds > 0f ? Mathf.SmoothStep(0f, 1f, timer / pullSeconds) : 1f;
                    pull = plannedPull * t;
                    ShowCue();
                    if (t >= 1f) Shoot();
                    break;
            }
        }

        private void Shoot()
        {
            var plan = CurrentPlan.Value;
            ShotChosen?.Invoke(plan);
            if (trajectory) trajectory.Hide();
            if (cueView)
            {
                // "Strike" is a held phase: a completion arriving while the board is frozen
                // drops back to Idle (see Fire).
                CurrentPhase = Phase.Striking;
                cueView.Strike(game.CueBallPosition, aim, pull, plan.Power, () => Fire(plan));
            }
            else
            {
                Fire(plan);
            }
        }

        private void Fire(BotPlanner.Plan plan)
        {
            // Idle is set first, so every exit path leaves the bot idle.
            CurrentPhase = Phase.Idle;
            // A changed shot count or rack means the turn moved on during the animation.
            if (!IsMyTurn || game.ShotCount != plannedShotCount || game.RackCount != plannedRack)
                return; // turn changed while the cue animated
            if (game.Frozen)
            {
                plannedShotCount = -1; // retry the same turn once the board thaws
                Abort();
                return;
            }

            int seat = game.CurrentPlayer;
            // The call is set before shooting so the shot carries it.
            game.PendingCall = plan.Call;
            if (!game.TryShootAs(seat, plan.Direction, plan.Power, plan.Spin))
            {
                Debug.LogWarning($"[ElteRel] Bot shot rejected ({plan}); retrying at 50% power.");
                // The fallback uses default spin, and its result is not checked.
                game.TryShootAs(seat, plan.Direction, 0.5f);
            }
        }

        private void Abort()
        {
            CurrentPhase = Phase.Idle;
            CurrentPlan = null;
            if (cueView) cueView.Hide();
            if (trajectory) trajectory.Hide();
        }

        private void ShowCue()
        {
            if (!cueView) return;
            var s = game.Settings;
            Vector2 center = game.CueBallPosition;

            // Same convention as the player's guide: line to wherever the ray lands,
            // otherwise to the projected end.
            var hit = game.PhysicsWorld.CastBall(0, aim, 3f);
            Vector2 end = hit.Type == CastHitType.None ? center + aim * 3f : hit.Position;

            if (trajectory)
            {
                trajectory.Build(s); // in case settings changed at runtime
                float pwr = CurrentPlan.Value.Power;
                // Re-predict only when aim, power, or shot count changes (see the cache fields).
                if (aim != predictedAim || pwr != predictedPower || game.ShotCount != predictedShotCount)
                {
                    game.PredictShot(aim, pwr, CurrentPlan.Value.Spin, ShotSimulator.Options.Guide,
                                     prediction);
                    predictedAim = aim;
                    predictedPower = pwr;
                    predictedShotCount = game.ShotCount;
                }
                trajectory.Show(prediction, game.PhysicsWorld.Pockets);
            }

            // When the prediction guide is drawn, it is the indicator; the cue ball's
            // own arrow then only shows if the guide is switched off.
            cueView.Show(center, aim, s.ballRadius,
                         pull, end, hit.Type == CastHitType.Ball, trajectory == null);
        }

        private Vector2 DefaultAim()
        {
            Vector2 desired = game.Settings.table.Center - game.CueBallPosition;
            // If the cue ball sits on the table centre, the bot aims right.
            return desired.sqrMagnitude > 1e-6f ? desired.normalized : Vector2.right;
        }

        private float PullFor(float power)
        {
            var s = game.Settings;
            // This is the inverse of the power curve. With exponent 2, power 0.25 and
            // maxDragDistance 1, the pull is 0.5. The exponent is floored at 0.1.
            return s.maxDragDistance * Mathf.Pow(Mathf.Clamp01(power), 1f / Mathf.Max(0.1f, s.powerCurveExponent));
        }

        #region Skill

        /// <summary>Per-shot aim error in degrees: the difficulty profile unless overridden in the Inspector.</summary>
        public float AimErrorDegrees => !overrideDifficulty && game
            ? game.DifficultyProfile.botAimErrorDegrees
            : aimErrorDegrees;

        /// <summary>Power error (± percent): the difficulty profile unless overridden in the Inspector.</summary>
        public float PowerErrorPercent => !overrideDifficulty && game
            ? game.DifficultyProfile.botPowerErrorPercent
            : powerErrorPercent;

        public float ThinkSeconds => !overrideDifficulty && game
            ? game.DifficultyProfile.botThinkSeconds
            : thinkSeconds;

        /// <summary>Planning knobs currently in force.</summary>
        public BotPlanner.SkillLevel PlannerSkill => planner.Skill;

        private void ApplySkill()
        {
            // With the override on, planning always uses Standard knobs, whatever the difficulty.
            planner.Skill = overrideDifficulty || !game
                ? BotPlanner.SkillLevel.Standard
                : BotPlanner.SkillLevel.From(game.DifficultyProfile);
        }

        /// <summary>
        /// Extra random aim error (degrees) added on top of the skill profile:
        /// degrades the bot's mechanics, never its planning.
        /// </summary>
        public float BlindAimDegrees { get; set; }

        /// <summary>Returns the plan with this shot's performance error applied (aim spread + power scatter).</summary>
        private BotPlanner.Plan WithError(BotPlanner.Plan plan)
        {
            float aimErr = AimErrorDegrees + Mathf.Max(0f, BlindAimDegrees);
            float powErr = PowerErrorPercent;
            // With no error configured, the plan comes back unchanged and no random numbers are
            // drawn.
            if (aimErr <= 0f && powErr <= 0f) return plan;

            // Deterministic per shot and rack.
            var rng = new System.Random(seed + game.ShotCount * 7919 + game.RackCount * 104729);
            // A difference of two uniform draws is triangular in (-aimErr, aimErr), most often
            // near 0.
            float aimDelta = ((float)rng.NextDouble() - (float)rng.NextDouble()) * aimErr;
            // Percent becomes a fraction: powErr 10 scatters power by up to ±0.1.
            float powDelta = ((float)rng.NextDouble() - (float)rng.NextDouble()) * powErr * 0.01f;

            plan.Direction = Rotate(plan.Direction, aimDelta);
            // A break keeps its power, but its aim still gets the error.
            if (plan.Kind != "break")
                plan.Power = Mathf.Clamp(plan.Power * (1f + powDelta), 0.05f, 1f);
            return plan;
        }

        /// <summary>Rotates a unit vector counter-clockwise by the given degrees.</summary>
        private static Vector2 Rotate(Vector2 v, float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            // Normalising keeps repeated rotations at unit length.
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos).normalized;
        }
        #endregion
    }
}
