/*
 * Runs shot previews on a private native physics world, so the real table is never stepped.
 * CopyFrom must load a snapshot first. Predict and Simulate then step that same world and leave it
 * changed, so a second call starts from where the first stopped unless CopyFrom runs again. Both
 * loops follow the same order each tick: obstacle snapshot, physics step, event drain, obstacle
 * resolve, pocket assist, then reading events and ball states. Predict samples every ball each
 * tick. Simulate shoots the cue ball and builds a ShotPrediction of the cue path up to first
 * contact, the cue path after it, and the target ball's path. All buffers are reused across calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Physics
{
    /// <summary>Steps a private, disposable copy of the authoritative world and records the generated shot path. It does not shoot the real table nor advance the real table.</summary>
    public sealed class ShotSimulator : IDisposable
    {
        /// <summary>
        /// Smallest gap between two unforced path points. AddPoint compares squared distances, so
        /// 0.008 is checked as 0.000064.
        /// </summary>
        private const float MinPointSpacing = 0.008f;

        /// <summary>
        /// The only world this class steps. It is created in the constructor and released by
        /// Dispose.
        /// </summary>
        private readonly NativePoolPhysicsWorld world;
        /// <summary>
        /// When Enabled, both loops apply PocketAssist after each step, and the budget is reset at
        /// the start of each call.
        /// </summary>
        public PocketAssistSettings Assist;
        /// <summary>
        /// Passed by ref to ResetBudget, which may resize it, and is sized from world.BallCount.
        /// </summary>
        private float[] assistBudget;
        /// <summary>
        /// Cleared before every drain, so it only ever holds the current step's events.
        /// </summary>
        private readonly List<PhysicsEvent> events = new();
        private readonly List<ObstacleHit> obstacleHits = new();
        /// <summary>
        /// When it has any entries, each step snapshots the world before stepping and resolves
        /// obstacle hits after it.
        /// </summary>
        public readonly BoardObstacles Obstacles = new();
        /// <summary>
        /// Shared GetBalls buffer. CopyFrom fills it from the source world and Predict from this
        /// world. StartPosition reads whichever fill came last.
        /// </summary>
        private BallState[] states = Array.Empty<BallState>();

        public ShotSimulator(PoolTableConfig table, PoolPhysicsParams parameters)
        {
            // Table and params can be replaced later by CopyFrom.
            world = new NativePoolPhysicsWorld(table, parameters);
        }

        /// <summary>
        /// The simulator must not be used after this call.
        /// </summary>
        public void Dispose() => world.Dispose();

        /// <summary>Replaces this simulator's native state with an authoritative snapshot.</summary>
        public void CopyFrom(IPoolPhysicsWorld source)
        {
            PoolTableConfig table = source.Table;
            // Table is reassigned only when it differs from the source's.
            if (!world.Table.Equals(table)) world.Table = table;
            world.Params = source.Params;
            // Balls are rebuilt from scratch, so the ball count and ids follow the source.
            world.ClearBalls();
            // The count can be smaller than states.Length because the buffer only grows, so the
            // loop uses count.
            int count = source.GetBalls(ref states);
            for (int i = 0; i < count; i++)
            {
                BallState ball = states[i];
                // AddBall only places the ball. SetBall and SetBallSpin then copy velocity,
                // activity and spin, so a mid-shot snapshot keeps moving.
                int id = world.AddBall(ball.Position, ball.radius, ball.mass);
                world.SetBall(id, ball.Position, ball.Velocity, ball.IsActive);
                world.SetBallSpin(id, ball.Spin);
            }
            events.Clear();
            // The first Clear drops leftovers and the second drops events raised by adding balls.
            // This way the first Step's drain holds only shot events.
            world.DrainEvents(events); // construction is not a game event
            events.Clear();
        }

        /// <summary>Result of a Predict(): the whole shot as a sampled timeline plus per-ball contact times.</summary>
        public sealed class Forecast
        {
            /// <summary>
            /// Step length after the clamp in Predict.
            /// </summary>
            public float Dt;
            public int Steps;                 // logic steps actually simulated (<= capacity)
            /// <summary>
            /// Row width of Positions and Active.
            /// </summary>
            public int Balls;
            public Vector2[] Positions = Array.Empty<Vector2>();   // [step * Balls + ball]
            public bool[] Active = Array.Empty<bool>();            // row-major, reused; grown only
            /// <summary>
            /// The step is clamped into the recorded rows, so asking past the end returns the last
            /// row. For example, with Steps 50, At(80, 2) reads row 49.
            /// </summary>
            public Vector2 At(int step, int ball) => Positions[Mathf.Clamp(step, 0, Steps - 1) * Balls + ball];
            public bool ActiveAt(int step, int ball) => Active[Mathf.Clamp(step, 0, Steps - 1) * Balls + ball];
            /// <summary>
            /// Entries follow event order, and time is the end of the step that raised the event.
            /// </summary>
            public readonly List<(int ball, int pocket, float time)> Pocketed = new();
            public float[] FirstContact = Array.Empty<float>();    // [ball] seconds; +inf = never hit
        }

        /// <summary>Advance a copy of the current world for <paramref name="seconds"/>, recording every ball's position at the physics tick rate plus when each ball first contacts something (another ball, or a cushion).</summary>
        public Forecast Predict(float dt, float seconds, Forecast into = null)
        {
            // Reusing into avoids new arrays when they are already large enough.
            Forecast f = into ?? new Forecast();
            // The clamp keeps seconds / dt finite.
            dt = Mathf.Max(dt, 0.0001f);
            // The ball count is read once, and every row uses it.
            int count = world.GetBalls(ref states);
            // At least one step is run. For example, seconds 1 with dt 0.3 gives ceil(3.33) = 4
            // steps, and seconds 0 gives 1.
            int maxSteps = Mathf.Max(1, Mathf.CeilToInt(seconds / dt));
            f.Dt = dt; f.Steps = 0; f.Balls = count; f.Pocketed.Clear();
            // Arrays only grow, so entries past Steps * Balls may be stale from earlier runs.
            if (f.Positions.Length < maxSteps * count) { f.Positions = new Vector2[maxSteps * count]; f.Active = new bool[maxSteps * count]; }
            if (f.FirstContact.Length < count) f.FirstContact = new float[count];
            // Infinity marks a ball that nothing has touched yet, so Mathf.Min below keeps the
            // earliest time.
            for (int b = 0; b < count; b++) f.FirstContact[b] = float.PositiveInfinity;
            // Read once, so obstacles added during the run are ignored.
            bool obstacles = Obstacles.Count > 0;
            if (Assist.Enabled)
                PocketAssist.ResetBudget(ref assistBudget, world.BallCount);
            for (int step = 0; step < maxSteps; step++)
            {
                // Taken before the step, for Resolve to use after it.
                if (obstacles) Obstacles.Snapshot(world);
                world.Step(dt);
                // Time at the end of this step. For example, step 0 with dt 0.02 gives 0.02.
                float t = (step + 1) * dt;
                events.Clear(); world.DrainEvents(events);
                if (obstacles)
                {
                    obstacleHits.Clear();
                    Obstacles.Resolve(world, obstacleHits);
                    // Runs before the event loop, so that loop sees the list as DropUnpocketed
                    // leaves it.
                    Obstacles.DropUnpocketed(events);
                    // Obstacle hits count as contacts too, with the index bounds-checked.
                    foreach (ObstacleHit h in obstacleHits)
                        if (h.ball >= 0 && h.ball < count)
                            f.FirstContact[h.ball] = Mathf.Min(f.FirstContact[h.ball], t);
                }
                if (Assist.Enabled)
                    PocketAssist.Apply(world, Obstacles, in Assist, dt, 0, assistBudget);
                foreach (PhysicsEvent e in events)
                {
                    // Pocketing is logged and skipped, so it never sets FirstContact.
                    if (e.Type == PhysicsEventType.BallPocketed) { f.Pocketed.Add((e.ballA, e.other, t)); continue; }
                    if (e.ballA >= 0 && e.ballA < count) f.FirstContact[e.ballA] = Mathf.Min(f.FirstContact[e.ballA], t);
                    // other is read as a ball index only for ball collisions.
                    if (e.Type == PhysicsEventType.BallCollision && e.other >= 0 && e.other < count)
                        f.FirstContact[e.other] = Mathf.Min(f.FirstContact[e.other], t);
                }
                // Read after assist and obstacles, so the recorded positions include their
                // changes.
                world.GetBalls(ref states);
                for (int b = 0; b < count; b++) { f.Positions[step * count + b] = states[b].Position; f.Active[step * count + b] = states[b].IsActive; }
                // Updated every step, so an early break leaves the exact number of filled rows.
                f.Steps = step + 1;
                // Stops once everything is still, leaving later rows unused.
                if (world.AllAtRest) break;
            }
            return f;
        }

        /// <summary>
        /// Shoots the cue ball on this simulator's copy of the world and records the cue path up to
        /// the first contact, the cue path after it and the target ball's path.
        /// </summary>
        public ShotPrediction Simulate(int cueId, Vector2 velocity, float dt, Options options, ShotPrediction into = null)
            => Simulate(cueId, velocity, ShotSpin.None, dt, options, into);

        public ShotPrediction Simulate(int cueId, Vector2 velocity, ShotSpin spin, float dt, Options options, ShotPrediction into = null)
        {
            ShotPrediction prediction = into ?? new ShotPrediction();
            // Reset first, so an early return still yields an empty prediction.
            prediction.Clear();
            dt = Mathf.Max(dt, 0.0001f);
            // Read before shooting. Its position starts the cue path and its radius feeds the
            // contact distance.
            BallState cue = world.GetBall(cueId);
            // An inactive cue ball, or a shot the world refuses, returns the cleared prediction.
            if (!cue.IsActive || !world.Shoot(cueId, velocity, spin)) return prediction;

            // Last cue position, used to measure how far the cue has travelled.
            Vector2 lastPoint = cue.Position;
            prediction.CuePath.Add(lastPoint);
            float cuePathLength = 0f, cueAfterLength = 0f, targetPathLength = 0f;
            // With MaxCueAfterPath at 0 or less (as in FullShot), the after-contact path starts
            // closed and stays empty.
            bool cuePathClosed = false, cueAfterClosed = options.MaxCueAfterPath <= 0f, targetPathClosed = false;
            Vector2 lastTargetPoint = default;

            // Straight-line cast, used to place the first contact exactly.
            CastHit straightHit = world.CastBall(cueId, velocity, options.MaxCuePath);
            // Not clamped to at least one. For example, Guide's 6 s at dt 1/60 gives 360 steps,
            // while MaxSeconds 0 runs no steps.
            int maxSteps = Mathf.CeilToInt(options.MaxSeconds / dt);
            if (Assist.Enabled)
                PocketAssist.ResetBudget(ref assistBudget, world.BallCount);
            bool obstacles = Obstacles.Count > 0;
            for (int step = 0; step < maxSteps; step++)
            {
                if (obstacles) Obstacles.Snapshot(world);
                world.Step(dt);
                events.Clear(); world.DrainEvents(events);
                if (obstacles)
                {
                    obstacleHits.Clear();
                    Obstacles.Resolve(world, obstacleHits);
                    Obstacles.DropUnpocketed(events);
                    foreach (ObstacleHit h in obstacleHits)
                    {
                        // An obstacle hit adds a forced point to whichever path is open for that
                        // ball, so the bend is kept. Target hits are only tracked after contact.
                        if (h.ball == cueId && !prediction.HitBall)
                        {
                            prediction.ObstacleHitsBeforeContact++;
                            if (!cuePathClosed) AddPoint(prediction.CuePath, world.GetBall(cueId).Position, force: true);
                        }
                        else if (h.ball == cueId && prediction.HitBall && !cueAfterClosed)
                            AddPoint(prediction.CueAfterPath, world.GetBall(cueId).Position, force: true);
                        else if (prediction.HitBall && h.ball == prediction.TargetBall)
                        {
                            prediction.TargetObstacleHits++;
                            if (!targetPathClosed) AddPoint(prediction.TargetPath, world.GetBall(h.ball).Position, force: true);
                        }
                    }
                }
                if (Assist.Enabled)
                    PocketAssist.Apply(world, Obstacles, in Assist, dt, cueId, assistBudget);
                // Read after assist and obstacles, so contact and path points use the adjusted
                // position.
                BallState cueNow = world.GetBall(cueId);

                foreach (PhysicsEvent e in events)
                {
                    switch (e.Type)
                    {
                        case PhysicsEventType.BallCollision:
                            // Only the first collision involving the cue ball picks the target.
                            if (!prediction.HitBall && (e.ballA == cueId || e.other == cueId))
                            {
                                prediction.TargetBall = e.ballA == cueId ? e.other : e.ballA;
                                // Pre-shot position of the target, taken from the states buffer.
                                Vector2 targetStart = StartPosition(prediction.TargetBall);
                                prediction.ContactPosition = ContactPoint(prediction, straightHit,
                                    targetStart, e.Position,
                                    cue.radius + world.GetBall(prediction.TargetBall).radius,
                                    cueNow.Position);
                                // The cue path ends exactly at the contact point and closes.
                                if (!cuePathClosed) prediction.CuePath.Add(prediction.ContactPosition);
                                cuePathClosed = true;
                                // Baseline for measuring the target's path length.
                                lastTargetPoint = world.GetBall(prediction.TargetBall).Position;
                                // The target path runs from its pre-shot position to where it is
                                // now.
                                prediction.TargetPath.Add(targetStart);
                                AddPoint(prediction.TargetPath, lastTargetPoint);
                                if (!cueAfterClosed)
                                {
                                    // The after-contact path starts at the same contact point, so
                                    // both cue paths meet.
                                    prediction.CueAfterPath.Add(prediction.ContactPosition);
                                    AddPoint(prediction.CueAfterPath, cueNow.Position);
                                }
                            }
                            else if (prediction.HitBall && (e.ballA == prediction.TargetBall || e.other == prediction.TargetBall) && !prediction.TargetPocketed && !prediction.TargetKissedBeforePocket)
                            {
                                // A later collision of the target before it is pocketed marks a
                                // kiss and closes its path with a forced point. The flag keeps
                                // this to once.
                                prediction.TargetKissedBeforePocket = true;
                                if (!targetPathClosed) { AddPoint(prediction.TargetPath, world.GetBall(prediction.TargetBall).Position, force: true); targetPathClosed = true; }
                            }
                            break;
                        case PhysicsEventType.CushionHit:
                            // Counts cushion hits after contact by any ball, not only the cue ball
                            // or target.
                            if (prediction.HitBall) prediction.CushionHitsAfterContact++;
                            // Added once per cushion event, including before contact.
                            if (e.ballA != cueId) prediction.ObjectBallsToCushion.Add(e.ballA);
                            if (e.ballA == cueId && !prediction.HitBall)
                            {
                                prediction.CushionHitsBeforeContact++;
                                // A forced point at the cushion keeps the bank corner in the drawn
                                // path.
                                if (!cuePathClosed) AddPoint(prediction.CuePath, e.Position, force: true);
                            }
                            else if (e.ballA == prediction.TargetBall)
                            {
                                // Target cushions are counted only while it is not yet pocketed.
                                if (!prediction.TargetPocketed) prediction.TargetCushionsBeforePocket++;
                                if (!targetPathClosed) AddPoint(prediction.TargetPath, e.Position, force: true);
                            }
                            break;
                        case PhysicsEventType.BallPocketed:
                            // The pocket index is clamped into the Pockets range before reading
                            // the centre.
                            Vector2 pocket = world.Pockets[Mathf.Clamp(e.other, 0, world.Pockets.Count - 1)].Position;
                            // The cue ball is pocketed: whichever cue path is still open ends at
                            // the pocket centre and closes.
                            if (e.ballA == cueId)
                            {
                                prediction.CuePocketed = true; prediction.CuePocket = e.other;
                                if (!cuePathClosed) { AddPoint(prediction.CuePath, pocket, force: true); cuePathClosed = true; }
                                else if (!cueAfterClosed) { AddPoint(prediction.CueAfterPath, pocket, force: true); cueAfterClosed = true; }
                            }
                            else
                            {
                                // Parallel lists: index i of each belongs to the same pocketing.
                                prediction.PocketedBalls.Add(e.ballA); prediction.PocketedPockets.Add(e.other);
                                if (e.ballA == prediction.TargetBall)
                                {
                                    prediction.TargetPocketed = true; prediction.TargetPocket = e.other;
                                    if (!targetPathClosed) { AddPoint(prediction.TargetPath, pocket, force: true); targetPathClosed = true; }
                                }
                            }
                            break;
                    }
                }

                // An inactive (for example pocketed) cue ball adds no more points.
                if (cueNow.IsActive)
                {
                    // Measured whenever the cue is active, even with both paths closed, so
                    // lastPoint stays current.
                    float cueDelta = (cueNow.Position - lastPoint).magnitude;
                    lastPoint = cueNow.Position;
                    if (!prediction.HitBall && !cuePathClosed)
                    {
                        cuePathLength += cueDelta; AddPoint(prediction.CuePath, lastPoint);
                        // The cap can overshoot by at most one step. For example, Guide's
                        // MaxCuePath of 4 closes once 4 or more has built up.
                        if (cuePathLength >= options.MaxCuePath) cuePathClosed = true;
                    }
                    else if (prediction.HitBall && !cueAfterClosed)
                    {
                        cueAfterLength += cueDelta; AddPoint(prediction.CueAfterPath, lastPoint);
                        // Same length cap applied to the after-contact path.
                        if (cueAfterLength >= options.MaxCueAfterPath) cueAfterClosed = true;
                    }
                }
                // The target path grows by travelled distance until MaxTargetPath, a kiss or
                // pocketing closes it.
                if (prediction.HitBall && !targetPathClosed)
                {
                    BallState target = world.GetBall(prediction.TargetBall);
                    if (target.IsActive)
                    {
                        targetPathLength += (target.Position - lastTargetPoint).magnitude;
                        lastTargetPoint = target.Position;
                        AddPoint(prediction.TargetPath, lastTargetPoint);
                        if (targetPathLength >= options.MaxTargetPath) targetPathClosed = true;
                    }
                }
                // Rest ends the loop even when RunToRest is false.
                if (world.AllAtRest) { prediction.RanToRest = true; break; }
                // Without RunToRest, the loop stops early. Before contact that happens once the
                // cue path closes, and after contact once both the target and after-contact paths
                // close.
                if (!options.RunToRest && (prediction.HitBall ? targetPathClosed && cueAfterClosed : cuePathClosed)) break;
            }

            BallState cueFinal = world.GetBall(cueId);
            // Taken even when the cue ball is inactive.
            prediction.CueFinalPosition = cueFinal.Position;
            if (!prediction.HitBall) // no collision: end the cue path at the last recorded position
            {
                // A run that ended by step limit or rest, with the path still open, appends the
                // last position. This covers the case where spacing dropped it, as long as it
                // moved more than 1e-4.
                if (prediction.CuePath.Count > 0 && (prediction.CuePath[prediction.CuePath.Count - 1] - lastPoint).sqrMagnitude > 1e-8f && !prediction.CuePocketed && !cuePathClosed)
                    prediction.CuePath.Add(lastPoint);
            }
            return prediction;
        }
        /// <summary>
        /// Treats the id as an index into the states buffer, falling back to the live world.
        /// </summary>
        private Vector2 StartPosition(int id)
            => id >= 0 && id < states.Length ? states[id].Position : world.GetBall(id).Position;

        private static Vector2 ContactPoint(ShotPrediction p, CastHit straightHit, Vector2 targetStart, Vector2 eventMidpoint, float centreDistance, Vector2 cueNow)
        {
            // Preserve the first contact returned by the raw query for a straight, undivided cue interval.
            if (p.CushionHitsBeforeContact == 0 && p.ObstacleHitsBeforeContact == 0 &&
                straightHit.Type == CastHitType.Ball && straightHit.other == p.TargetBall)
                return straightHit.Position;

            // Otherwise the point lies sum-of-radii from the target's start toward the event
            // position. For example, start (0,0), event (0.03,0.04) and distance 0.1 give
            // (0.06,0.08).
            Vector2 fromCue = eventMidpoint - targetStart;
            return fromCue.sqrMagnitude > 1e-12f
                ? targetStart + fromCue.normalized * centreDistance
                : cueNow; // degenerate interpenetration event
        }

        private static void AddPoint(List<Vector2> path, Vector2 point, bool force = false)
        {
            // The first point and forced points are always kept. Otherwise a point must be at
            // least MinPointSpacing away: from (0,0), the point (0.005,0.005) has squared distance
            // 0.00005 < 0.000064 and is dropped.
            if (path.Count == 0 || force || (path[path.Count - 1] - point).sqrMagnitude >= MinPointSpacing * MinPointSpacing)
                path.Add(point);
        }

        public struct Options
        {
            /// <summary>
            /// Divided by dt to get the step limit.
            /// </summary>
            public float MaxSeconds;
            /// <summary>
            /// Turns off the early exit in Simulate, so only rest or the step limit ends the run.
            /// </summary>
            public bool RunToRest;
            public float MaxCuePath;
            /// <summary>
            /// 0 or less disables the after-contact path.
            /// </summary>
            public float MaxCueAfterPath;
            public float MaxTargetPath;

            /// <summary>Current aiming overlay: bounded true cue/object paths.</summary>
            public static Options Guide => new Options
            {
                MaxSeconds = 6f, MaxCuePath = 4f, MaxCueAfterPath = 0.35f, MaxTargetPath = 3f,
            };

            /// <summary>Whole shot, simulated until all balls are at rest.</summary>
            public static Options FullShot => new Options
            {
                MaxSeconds = 25f, RunToRest = true, MaxCuePath = 6f, MaxCueAfterPath = 0f, MaxTargetPath = 6f,
            };
        }
    }
}
