/*
 * Plans the bot's shot a few simulations at a time. Begin resets all per-turn state, takes a
 * per-turn copy of the skill settings (cut down when a hasty roll succeeds), and then either ends
 * at once (no usable table, or a pending break) or builds the pot candidates. Each Step call works
 * through the candidate list, and Evaluate predicts each shot and files it as the best scoring
 * plan, the best turnover or the best of anything. When a list runs out, Step either stops or
 * builds the next stage's list. ChooseCuePlacement is separate, static and stateless, and picks a
 * ball-in-hand spot.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using ElteRel.Physics;
using ElteRel.Game.Rules;

namespace ElteRel.Game
{
    // One budgeted step of the bot's decision. Each update evaluates a bounded
    // number of candidate shots, simulates each once with the real predictor,
    // and keeps the best result across frames. The search stages escalate: pots,
    // then a direct legal hit, then a full angular sweep. Without targeted rules
    // a simple potting score is used instead.
    public sealed class BotPlanner
    {
        /// <summary>
        /// Power is a fraction of the settings' maximum shot speed. TargetBall and Pocket are -1
        /// when a plan has no nominated ball or pocket, as with break, sweep and (for Pocket)
        /// direct plans.
        /// </summary>
        public struct Plan
        {
            public Vector2 Direction;
            public float Power;
            public ShotSpin Spin;
            public CalledShot Call;
            public int TargetBall;
            public int Pocket;
            public string Kind;
            public float Score;
            public ShotPrediction Outcome;
            /// <summary>
            /// Power is shown to two decimals and Score to one.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0}: ball {1} -> pocket {2}, power {3:0.00}, spin {4}, score {5:0.0}",
                    Kind, TargetBall, Pocket, Power, Spin, Score);
            }
        }

        // Difficulty expressed as decision-making constraints.
        public struct SkillLevel
        {
            /// <summary>
            /// Number of top-ranked pot geometries that get expanded into variants; From floors it
            /// at 1.
            /// </summary>
            public int PotCandidates;
            public bool PositionPlay;
            public bool SafetyPlay;
            public float PositionWeight;
            public float SafetyWeight;
            public bool CueControl;
            public float DecisionNoise;
            public float HastyChance;
            public bool Confidence;
            public bool Recovery;
            public bool LookAhead;
            public float AimErrorDegrees;
            public float PowerErrorPercent;

            /// <summary>
            /// Only the pot count and the weights are set, so every flag is false and noise and
            /// errors are zero: the standard bot does no position, safety, confidence, recovery or
            /// look-ahead scoring.
            /// </summary>
            public static SkillLevel Standard
            {
                get { return new SkillLevel { PotCandidates = 12, PositionWeight = 1f, SafetyWeight = 1f }; }
            }

            /// <summary>
            /// A null profile falls back to Standard.
            /// </summary>
            public static SkillLevel From(DifficultyProfile p)
            {
                if (p == null) return Standard;
                return new SkillLevel
                {
                    PotCandidates = Mathf.Max(1, p.botPotCandidates),
                    PositionPlay = p.botPositionPlay,
                    SafetyPlay = p.botSafetyPlay,
                    PositionWeight = p.botPositionWeight,
                    SafetyWeight = p.botSafetyWeight,
                    CueControl = p.botCueControl,
                    DecisionNoise = p.botDecisionNoise,
                    HastyChance = p.botHastyChance,
                    Confidence = p.botShotConfidence,
                    Recovery = p.botRecovery,
                    LookAhead = p.botLookAhead,
                    AimErrorDegrees = p.botAimErrorDegrees,
                    PowerErrorPercent = p.botPowerErrorPercent,
                };
            }
        }

        /// <summary>
        /// Pots cut more finely than this are dropped; the test compares cosines, and cos 75° ≈
        /// 0.259.
        /// </summary>
        const float MaxCutDegrees = 75f;
        public SkillLevel Skill = SkillLevel.Standard;

        /// <summary>
        /// The shared counter is incremented atomically, so planners created within the same tick
        /// still get different seeds.
        /// </summary>
        readonly System.Random rng = new System.Random(Environment.TickCount * 31 + Interlocked.Increment(ref planners));
        static int planners;
        /// <summary>
        /// Per-decision copy of Skill; every stage and scoring step reads this copy, so a hasty
        /// downgrade lasts for one decision only.
        /// </summary>
        SkillLevel turn;
        public bool WasHasty { get; private set; }

        struct Candidate
        {
            public Vector2 Direction;
            public float Power;
            public ShotSpin Spin;
            public int Ball;
            public int Pocket;
            public float Geometry;
            public string Kind;
        }

        PoolGameManager game;
        readonly List<Candidate> candidates = new List<Candidate>();
        /// <summary>
        /// Index of the next unevaluated entry in candidates.
        /// </summary>
        int next;
        Plan? best;
        Plan? bestSafe;
        Plan? bestAny;
        /// <summary>
        /// Stage 0 holds pots, 1 direct hits, 2 the sweep; 3 means finished.
        /// </summary>
        int stage;

        public bool Done { get { return stage >= 3; } }
        public bool HasPlan { get { return Result.HasValue; } }

        public Plan? Result
        {
            // A scoring plan outranks a safety. bestAny may hold a foul or loss, so it is exposed
            // only after the search has finished and found nothing better.
            get { return best ?? bestSafe ?? (Done ? bestAny : (Plan?)null); }
        }

        // Start a decision. Only the pot candidates are built here; later stages
        // are built by Step when they are needed.
        public void Begin(PoolGameManager game)
        {
            this.game = game;
            turn = Skill;
            // With a zero chance no random number is drawn, so the rng sequence advances only for
            // bots that can rush.
            WasHasty = Skill.HastyChance > 0f && rng.NextDouble() < Skill.HastyChance;
            if (WasHasty)
            {
                // A rush samples far fewer candidates and skips the richer
                // stages, so the decision genuinely arrives sooner.
                turn.PotCandidates = Mathf.Min(turn.PotCandidates, 2);
                turn.PositionPlay = turn.SafetyPlay = turn.CueControl = turn.Confidence = turn.Recovery = turn.LookAhead = false;
            }
            // Cleared before the early exits so that a plan from the previous turn can never
            // surface as Result.
            best = bestSafe = bestAny = null;
            next = 0;
            stage = 0;
            candidates.Clear();
            // Unity's object bool conversion also treats a destroyed manager as missing. This exit
            // sets stage 3 with no plan, so Result stays null.
            if (!game || !game.IsInitialized || !game.IsBallActive(0) || game.ActiveObjectBallCount == 0)
            {
                stage = 3;
                return;
            }
            var targeted = GameRules as ITargetRules;
            // A pending break skips the search: the cue is aimed at the foot spot at full power
            // with no call, and stage 3 makes Step a no-op.
            if (targeted != null && targeted.IsBreakPending)
            {
                Vector2 head = game.Settings.table.FootSpot;
                best = new Plan
                {
                    Direction = (head - game.CueBallPosition).normalized,
                    Power = 1f,
                    TargetBall = -1,
                    Pocket = -1,
                    Kind = "break",
                    Score = 1f,
                    Call = CalledShot.None,
                };
                stage = 3;
                return;
            }
            BuildPotCandidates();
        }

        /// <summary>
        /// Null when there is no game, so the rule checks below then treat every ball as legal.
        /// </summary>
        IPoolRules GameRules { get { return game ? game.Rules : null; } }

        // Nominees are restricted to balls the active rules allow to be struck
        // first, so the planner never proposes a first-contact foul itself.
        bool Legal(int ball)
        {
            var t = GameRules as ITargetRules;
            return t == null || t.IsLegalFirstContact(game, game.CurrentPlayer, ball);
        }
        bool SafetyAllowed
        {
            // False for rules that do not provide HUD info, in which case non-pot candidates call
            // CalledShot.None.
            get { var r = GameRules as IRulesHud; return r != null && r.Info.SafetyAllowed; }
        }

        // Straight-line clearance between two points, checking both balls and
        // table obstacles; shared by every shot and cue placement considered.
        static bool Clear(PoolGameManager game, IPoolPhysicsWorld world, Vector2 a, Vector2 b, float r, int ignoreA, int ignoreB)
        {
            // The obstacle test is skipped entirely when the table has none.
            return world.IsPathClear(a, b, r, ignoreA, ignoreB) && (game.Obstacles.Count == 0 || game.Obstacles.SegmentClear(a, b, r));
        }

        /// <summary>
        /// Returns null when there is no ball in hand. Otherwise, for each legal ball with a clear
        /// line to a pocket, it places the cue straight behind the ghost ball at the first standoff
        /// that is placeable and has a clear path. It keeps the spot with the highest ease: a ball
        /// 0.5 from the pocket at standoff 0.18 scores -0.5 - 0.054 = -0.554.
        /// </summary>
        public static Vector2? ChooseCuePlacement(PoolGameManager game)
        {
            if (!game || game.BallInHand == BallInHandZone.None) return null;
            var s = game.Settings;
            var table = s.table;
            float r = s.ballRadius;
            var world = game.PhysicsWorld;
            var targeted = game.Rules as ITargetRules;
            if (targeted != null && targeted.IsBreakPending)
            {
                // On a break only the head spot is offered; if it is blocked there is no placement
                // at all.
                return game.CanPlaceCueBall(table.HeadSpot) ? table.HeadSpot : (Vector2?)null;
            }
            Vector2? best = null;
            float bestEase = float.MinValue;
            for (int ball = 1; ball < 16; ball++)
            {
                if (!game.IsBallActive(ball)) continue;
                if (targeted != null && !targeted.IsLegalFirstContact(game, game.CurrentPlayer, ball)) continue;
                Vector2 bp = game.GetBall(ball).Position;
                for (int p = 0; p < world.Pockets.Count; p++)
                {
                    Vector2 pp = world.Pockets[p].Position;
                    Vector2 op = (pp - bp).normalized;
                    if (!Clear(game, world, bp, pp, r, ball, 0)) continue;
                    // Prefer the point behind the ball, not the middle of the pocket:
                    // a standoff keeps the natural cut and stays off the jaws.
                    Vector2 aim = bp - op * (2f * r);
                    foreach (float standoff in new[] { 0.18f, 0.30f, 0.45f })
                    {
                        Vector2 cue = aim - op * standoff;
                        if (!game.CanPlaceCueBall(cue) || !Clear(game, world, cue, aim, r, 0, ball)) continue;
                        float ease = -(pp - bp).magnitude - 0.30f * standoff;
                        // Standoffs are tried in increasing order and ease falls as the standoff
                        // grows, so if the first feasible one does not beat the best, the later
                        // ones cannot either.
                        if (ease <= bestEase) break;
                        bestEase = ease;
                        best = cue;
                        break;
                    }
                }
            }
            if (best.HasValue) return best;
            // Fallback when no pot setup works: a 0.05 grid scan from the corner, limited to the
            // head string for kitchen placement, returns the first placeable point or null.
            float maxX = game.BallInHand == BallInHandZone.Kitchen ? game.HeadStringX : table.length - r;
            for (float x = r * 2f; x <= maxX; x += 0.05f)
            for (float y = r * 2f; y <= table.width - r * 2f; y += 0.05f)
            {
                if (game.CanPlaceCueBall(new Vector2(x, y))) return new Vector2(x, y);
            }
            return null;
        }

        // Evaluates up to budget candidates. Once a stage is exhausted, a good
        // enough pot ends the search; otherwise the next stage is built.
        public bool Step(int budget)
        {
            // Stage changes also consume budget, so a call may return with budget unspent on
            // simulations.
            while (budget-- > 0 && !Done)
            {
                if (next < candidates.Count) { Evaluate(candidates[next++]); continue; }
                // A recovering bot needs a plan above 60 to stop early, so a Continue pot dragged
                // down by a confidence penalty keeps the search going. Otherwise any positive best
                // stops it.
                float satisfied = turn.Recovery ? 60f : 0f;
                // This check runs again after the sweep is exhausted. Either way stage ends at 3,
                // and Done becomes true.
                if (best.HasValue && best.Value.Score > satisfied) { stage = 3; break; }
                stage++;
                candidates.Clear();
                next = 0;
                if (stage == 1) BuildDirectCandidates();
                else if (stage == 2)
                {
                    // A safety found so far ends the search, unless a recovering
                    // bot holds only a poor safety and no scoring shot.
                    if (bestSafe.HasValue && !(turn.Recovery && bestSafe.Value.Score < -20f && !(best.HasValue && best.Value.Score > 0f))) { stage = 3; break; }
                    BuildSweepCandidates();
                }
            }
            return Done;
        }

        // Synchronous convenience (tests): run to quiescence.
        public Plan? PlanNow(PoolGameManager game)
        {
            Begin(game);
            // Step returns Done, so this loops until every needed stage has run or an early stop
            // occurs.
            while (!Step(64)) { }
            return Result;
        }

        // Pots on legal balls, best geometry first, each with power and spin
        // variants.
        void BuildPotCandidates()
        {
            var s = game.Settings;
            var table = s.table;
            float r = s.ballRadius;
            var world = game.PhysicsWorld;
            Vector2 cue = game.CueBallPosition;
            // Floored so the square roots below never see a zero deceleration.
            float rollDecel = Mathf.Max(0.001f, world.Params.rollingFriction * world.Params.gravity);
            float restitution = world.Params.ballRestitution;
            var pots = new List<Candidate>();
            for (int ball = 1; ball < 16; ball++)
            {
                var b = game.GetBall(ball);
                if (!b.IsActive || !Legal(ball)) continue;
                for (int k = 0; k < world.Pockets.Count; k++)
                {
                    Vector2 pp = world.Pockets[k].Position;
                    Vector2 diff = pp - b.Position;
                    float objDist = diff.magnitude;
                    if (objDist < 0.0001f) continue;
                    diff /= objDist;
                    // Ghost-ball point: two radii behind the object ball along the pocket line,
                    // where the cue ball's centre must be at contact.
                    Vector2 aim = b.Position - diff * (2f * r);
                    // Ghost positions closer than one radius to a table edge cannot be occupied,
                    // so those pots are skipped.
                    if (aim.x < r || aim.x > table.length - r || aim.y < r || aim.y > table.width - r) continue;
                    Vector2 ca = aim - cue;
                    float cueDist = ca.magnitude;
                    if (cueDist < 0.0001f) continue;
                    Vector2 dir = ca / cueDist;
                    // Cosine of the cut angle: 1 for a straight pot.
                    float dot = Vector2.Dot(dir, diff);
                    if (dot < Mathf.Cos(MaxCutDegrees * Mathf.Deg2Rad)) continue;
                    if (!Clear(game, world, cue, aim, r, 0, ball)) continue;
                    if (!Clear(game, world, b.Position, pp, r, ball, 0)) continue;
                    // Speed the object ball needs to reach the pocket under rolling
                    // deceleration, carried back through the cut to the cue ball.
                    float travel = Mathf.Sqrt(2f * rollDecel * objDist) + 0.4f;
                    if (world.Params.SpinEnabled) travel *= 1.4f;
                    // The divisor approximates the share of cue speed passed along the line of
                    // centres, floored at 0.15 for thin cuts. The cue's starting speed then adds
                    // back its own roll to the ghost point. Example: decel 0.2, both distances 1,
                    // straight, restitution 0.9: sqrt(0.4) + 0.4 = 1.032, /0.95 = 1.086, then
                    // sqrt(1.18 + 0.4) = 1.257, which is 0.25 of a 5.0 maximum speed.
                    float speedAtObject = travel / Mathf.Max(0.15f, dot * (1f + restitution) * 0.5f);
                    float power = Mathf.Clamp(Mathf.Sqrt(speedAtObject * speedAtObject + 2f * rollDecel * cueDist) / s.maxShotSpeed, MinPower(s), 1f);
                    // Favours straight, short pots: a straight shot with both distances 0.5 gives
                    // 1 / 2 = 0.5. Evaluate adds ten times this, so it mainly breaks ties.
                    float geometry = dot * dot / (1f + cueDist + objDist);
                    pots.Add(new Candidate { Direction = dir, Power = power, Ball = ball, Pocket = k, Geometry = geometry, Kind = "pot" });
                }
            }
            // Descending order, so the loop below expands the best geometries first.
            pots.Sort((a, b) => b.Geometry.CompareTo(a.Geometry));
            // Each of the best pots also gains a firmer variant and, where spin
            // is available, draw and (with cue control) follow and stun variants.
            for (int i = 0; i < pots.Count && i < Mathf.Max(1, turn.PotCandidates); i++)
            {
                candidates.Add(pots[i]);
                var firm = pots[i];
                firm.Power = Mathf.Min(1f, firm.Power * 1.35f);
                // The small geometry cuts on each variant let the plain shot win when outcomes
                // score equally.
                firm.Geometry *= 0.95f;
                candidates.Add(firm);
                if (!game.SpinAvailable) continue;
                var draw = pots[i]; draw.Spin = new ShotSpin(0f, -0.7f);
                draw.Power = Mathf.Min(1f, draw.Power * 1.1f);
                draw.Geometry *= 0.97f;
                draw.Kind = "pot (draw)";
                candidates.Add(draw);
                if (turn.CueControl)
                {
                    var follow = pots[i]; follow.Spin = new ShotSpin(0f, 0.6f);
                    follow.Power = Mathf.Min(1f, follow.Power * 1.05f);
                    follow.Geometry *= 0.96f;
                    follow.Kind = "pot (follow)";
                    candidates.Add(follow);
                    // Stun: little speed carried along the pot line, so the cue
                    // all but checks at the first contact.
                    var stun = pots[i]; stun.Spin = new ShotSpin(0f, -0.3f);
                    stun.Geometry *= 0.96f;
                    stun.Kind = "pot (stun)";
                    candidates.Add(stun);
                }
            }
        }

        void BuildDirectCandidates()
        {
            var s = game.Settings;
            Vector2 cue = game.CueBallPosition;
            var directs = new List<Candidate>();
            for (int ball = 1; ball < 16; ball++)
            {
                var b = game.GetBall(ball);
                if (!b.IsActive || !Legal(ball)) continue;
                Vector2 dir = (b.Position - cue).normalized;
                // The candidate is kept when the cast's first hit within distance 5 is a ball.
                var hit = game.PhysicsWorld.CastBall(0, dir, 5f);
                if (hit.Type != CastHitType.Ball) continue;
                float d = (b.Position - cue).magnitude;
                // Power rises 0.15 per unit of distance from 0.35 and is capped at 0.8; at
                // distance 2 it is 0.65.
                directs.Add(new Candidate { Direction = dir, Power = Mathf.Clamp(0.35f + d * 0.15f, MinPower(s), 0.8f), Ball = ball, Pocket = -1, Geometry = 1f / (1f + d), Kind = "direct" });
            }
            directs.Sort((a, b) => b.Geometry.CompareTo(a.Geometry));
            // At most six direct candidates, nearest first.
            for (int i = 0; i < directs.Count && i < 6; i++) candidates.Add(directs[i]);
        }

        // Last stage: shots around the whole circle. Recovery doubles the angles
        // and tries two powers.
        void BuildSweepCandidates()
        {
            int n = turn.Recovery ? 48 : 24;
            float[] powers = turn.Recovery ? new[] { 0.4f, 0.7f } : new[] { 0.55f };
            foreach (float power in powers)
            for (int i = 0; i < n; i++)
            {
                // A power above 0.5 shifts its angles by half a step. With 24 angles the 0.55
                // sweep sits at 7.5°, 22.5° and so on. In recovery the 0.4 and 0.7 sweeps
                // interleave at 3.75° offsets on a 7.5° grid.
                float a = (i + (power > 0.5f ? 0.5f : 0f)) * Mathf.PI * 2f / n;
                candidates.Add(new Candidate { Direction = new Vector2(Mathf.Cos(a), Mathf.Sin(a)), Power = power, Ball = -1, Pocket = -1, Geometry = 0f, Kind = "sweep" });
            }
        }

        /// <summary>
        /// Highest ease of any reachable pot within a 60° cut that the given player could legally
        /// take from the cue position; 0 when none qualifies. Balls the outcome pockets are
        /// excluded.
        /// </summary>
        float BestPotEase(Vector2 cue, int player, ShotPrediction outcome)
        {
            float r = game.Settings.ballRadius;
            var world = game.PhysicsWorld;
            float best = 0f, minCos = Mathf.Cos(60f * Mathf.Deg2Rad);
            for (int ball = 1; ball < 16; ball++)
            {
                var b = game.GetBall(ball);
                if (!b.IsActive || outcome.PocketedBalls.Contains(ball)) continue;
                var t = GameRules as ITargetRules;
                if (t == null || t.IsLegalFirstContact(game, player, ball))
                for (int k = 0; k < world.Pockets.Count; k++)
                {
                    Vector2 pp = world.Pockets[k].Position;
                    Vector2 diff = pp - b.Position;
                    float d = diff.magnitude;
                    if (d < 0.0001f) continue;
                    diff /= d;
                    Vector2 aim = b.Position - diff * (2f * r);
                    Vector2 ca = aim - cue;
                    float cd = ca.magnitude;
                    if (cd < 0.0001f) continue;
                    float dot = Vector2.Dot(ca / cd, diff);
                    if (dot < minCos) continue;
                    if (!Clear(game, world, cue, aim, r, 0, ball)) continue;
                    if (!Clear(game, world, b.Position, pp, r, ball, 0)) continue;
                    // Example: straight pot with cue and pocket distances summing to 1 gives 1 /
                    // 1.8 ≈ 0.556.
                    float ease = dot * dot / (1f + 0.8f * (cd + d));
                    if (ease > best) best = ease;
                }
            }
            return best;
        }

        // Difficulty as degraded execution: perturb aim and power, predict the
        // imperfect strike, and charge the plan for the rule outcomes those errors
        // make likely (a miss becomes a turnover, a scratch becomes a foul).
        float ConfidencePenalty(Candidate c, ITargetRules rules, CalledShot call)
        {
            // Floors keep some error even for a perfect bot. A 5% power error becomes a factor of
            // 0.035.
            float aimErr = Mathf.Max(0.12f, turn.AimErrorDegrees * 0.7f);
            float powerErr = Mathf.Max(0.01f, turn.PowerErrorPercent * 0.007f);
            float penalty = 0f;
            int shooter = game.CurrentPlayer;
            // The two trials pair a clockwise aim error with extra power and an anticlockwise one
            // with less power.
            foreach (float sign in new[] { -1f, 1f })
            {
                Vector2 d = Rotate(c.Direction, aimErr * sign);
                float v = Mathf.Clamp01(c.Power * (1f - powerErr * sign));
                var limp = game.PredictShot(d, v, c.Spin, ShotSimulator.Options.FullShot, null);
                var f = rules.Forecast(game, shooter, limp, call);
                if (f == Forecast.Win || f == Forecast.Continue) continue;
                // Each failing trial costs 32. A foul or loss costs 40 more, so two fouled trials
                // cost 144.
                penalty += 32f;
                if (f == Forecast.Foul || f == Forecast.Loss) penalty += 40f;
                else if (!limp.CuePocketed)
                {
                    // A miss that leaves open balls for the opponent is far
                    // worse than one that leaves nothing on.
                    penalty += 9f * turn.SafetyWeight * Mathf.Min(4, OpenPots(limp.CueFinalPosition, 1 - shooter, limp));
                }
            }
            return penalty;
        }

        /// <summary>
        /// Rotates anticlockwise by the given degrees in the usual x-right, y-up orientation.
        /// </summary>
        static Vector2 Rotate(Vector2 v, float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        // Number of legal balls the player could pot from the given cue position,
        // using the same reachability checks as the pot candidates.
        int OpenPots(Vector2 cue, int player, ShotPrediction outcome)
        {
            float r = game.Settings.ballRadius;
            var world = game.PhysicsWorld;
            int count = 0;
            float minCos = Mathf.Cos(60f * Mathf.Deg2Rad);
            for (int ball = 1; ball < 16; ball++)
            {
                var b = game.GetBall(ball);
                if (!b.IsActive || outcome.PocketedBalls.Contains(ball)) continue;
                var t = GameRules as ITargetRules;
                if (t != null && !t.IsLegalFirstContact(game, player, ball)) continue;
                for (int k = 0; k < world.Pockets.Count; k++)
                {
                    Vector2 pp = world.Pockets[k].Position;
                    Vector2 diff = (pp - b.Position).normalized;
                    Vector2 aim = b.Position - diff * (2f * r);
                    Vector2 ca = aim - cue;
                    // Skips a cue already at the ghost point (distance under 0.001).
                    if (ca.sqrMagnitude < 0.000001f) continue;
                    if (Vector2.Dot(ca.normalized, diff) < minCos) continue;
                    if (!Clear(game, world, cue, aim, r, 0, ball)) continue;
                    if (!Clear(game, world, b.Position, pp, r, ball, 0)) continue;
                    count++;
                    break;
                }
            }
            return count;
        }

        float Noise()
        {
            if (turn.DecisionNoise <= 0f) return 0f;
            // Uniform in [-DecisionNoise, +DecisionNoise]; this is the only place decision noise
            // enters the score.
            return (float)(rng.NextDouble() * 2 - 1) * turn.DecisionNoise;
        }

        static float MinPower(ElteRel.Core.PoolSettings s)
        {
            // Three times the minimum shot speed as a fraction of the maximum: min 0.2 and max 6
            // give 0.1.
            return Mathf.Clamp01(s.minShotSpeed * 3f / Mathf.Max(s.maxShotSpeed, 0.001f));
        }

        // Scoring shots compete for the best plan, turnovers for the best safety.
        // The best "any" result is kept solely for a table where nothing the
        // planner found qualifies.
        void Evaluate(Candidate c)
        {
            // One full simulation per candidate, which is what the Step budget is measuring.
            var outcome = game.PredictShot(c.Direction, c.Power, c.Spin, ShotSimulator.Options.FullShot, null);
            var rules = GameRules as ITargetRules;
            if (rules != null)
            {
                // Pot candidates call their ball and pocket. Direct and sweep candidates declare a
                // safety where the rules allow it, and make no call otherwise.
                var call = c.Ball > 0 && c.Pocket >= 0 ? CalledShot.Of(c.Ball, c.Pocket) : SafetyAllowed ? CalledShot.DeclareSafety : CalledShot.None;
                var result = rules.Forecast(game, game.CurrentPlayer, outcome, call);
                // Win 1000, Continue 100, TurnOver 0, Foul -150; Loss and any other forecast
                // -2000.
                float score = result == Forecast.Win ? 1000f : result == Forecast.Continue ? 100f
                    : result == Forecast.TurnOver ? 0f : result == Forecast.Foul ? -150f : -2000f;
                score += 10f * c.Geometry;
                int shooter = game.CurrentPlayer;
                if (turn.PositionPlay && result == Forecast.Continue && !outcome.CuePocketed)
                    score += 15f * turn.PositionWeight * Mathf.Min(3, OpenPots(outcome.CueFinalPosition, shooter, outcome));
                if (turn.SafetyPlay && result == Forecast.TurnOver && !outcome.CuePocketed)
                {
                    // Subtracts 12 times the weight for each ball the opponent is left to pot,
                    // counting at most 4.
                    score -= 12f * turn.SafetyWeight * Mathf.Min(4, OpenPots(outcome.CueFinalPosition, 1 - shooter, outcome));
                    // After a safety, charge the opponent's best immediate pot by
                    // its geometric ease.
                    if (turn.LookAhead) score -= 40f * turn.SafetyWeight * BestPotEase(outcome.CueFinalPosition, 1 - shooter, outcome);
                }
                // Only candidates with a target ball are stress-tested, and only when they already
                // win or continue.
                if (turn.Confidence && c.Ball > 0 && (result == Forecast.Continue || result == Forecast.Win))
                    score -= ConfidencePenalty(c, rules, call);
                score += Noise();
                var plan = new Plan
                {
                    Direction = c.Direction, Power = c.Power, Spin = c.Spin,
                    Call = call, TargetBall = c.Ball, Pocket = c.Pocket, Kind = c.Kind,
                    Score = score, Outcome = outcome,
                };
                // Fouls and losses never enter best or bestSafe; they can only become bestAny.
                if (result == Forecast.Win || result == Forecast.Continue)
                { if (!best.HasValue || score > best.Value.Score) best = plan; }
                else if (result == Forecast.TurnOver)
                { if (!bestSafe.HasValue || score > bestSafe.Value.Score) bestSafe = plan; }
                if (!bestAny.HasValue || score > bestAny.Value.Score) bestAny = plan;
                return;
            }
            // No targeted rules: reward pots, punish scratches and misses.
            int pottedCount = outcome.PocketedBalls.Count;
            float legacy = 0f;
            if (c.Ball > 0 && outcome.PocketedBalls.Contains(c.Ball)) legacy += 100f;
            legacy += 40f * pottedCount;
            if (outcome.CuePocketed) legacy -= 200f;
            if (!outcome.HitBall) legacy -= 50f;
            legacy += 10f * c.Geometry;
            legacy += Noise();
            var plan2 = new Plan
            {
                Direction = c.Direction, Power = c.Power, Spin = c.Spin,
                TargetBall = c.Ball, Pocket = c.Pocket, Kind = c.Kind, Score = legacy, Outcome = outcome,
            };
            // A pot without a scratch is a scoring plan, and a clean contact with nothing potted
            // is a safety. Scratches and misses reach only bestAny.
            if (pottedCount > 0 && !outcome.CuePocketed)
            { if (!best.HasValue || legacy > best.Value.Score) best = plan2; }
            else if (!outcome.CuePocketed && outcome.HitBall)
            { if (!bestSafe.HasValue || legacy > bestSafe.Value.Score) bestSafe = plan2; }
            if (!bestAny.HasValue || legacy > bestAny.Value.Score) bestAny = plan2;
        }
    }
}
