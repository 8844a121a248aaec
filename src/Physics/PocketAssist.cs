using System;
using UnityEngine;

namespace ElteRel.Physics
{
    /// <summary>
    /// Pocket assist: a tiny, rate-limited steering of a rolling ball toward a pocket it is
    /// already heading for. Video-game abstraction, not physics.
    ///
    /// It helps ENTRY only: nothing is applied until the ball is inside a pocket's capture radius
    /// plus a reach. Speed is left untouched — only the direction of travel (and the spin with
    /// it) is turned.
    /// </summary>
    [Serializable]
    public struct PocketAssistSettings
    {
        [Tooltip("How far (m) beyond a pocket's capture radius the help reaches. A ball is 0.0572 m across.")]
        public float reach;

        [Tooltip("Only a ball already heading within this many degrees of the pocket's centre is helped "
               + "(a reasonable entry line).")]
        public float maxAngle;

        [Tooltip("The most the ball's direction is turned (degrees per second of simulation, scaled up as "
               + "it nears the pocket). Its speed never changes.")]
        public float turnRate;

        [Tooltip("Balls slower than this (m/s) are left alone (about to stop), and faster than the max "
               + "(they rattle anyway).")]
        public float minSpeed;
        [Tooltip("Balls slower than this (m/s) are left alone (about to stop), and faster than the max "
               + "(they rattle anyway).")]
        public float maxSpeed;

        public bool Enabled => reach > 0f && turnRate > 0f && maxAngle > 0f;

        /// <summary>The "Easy" preset.</summary>
        public static PocketAssistSettings Easy => new PocketAssistSettings
        {
            reach = 0.200f,       // 20 cm beyond each pocket — about 3.5 ball widths
            maxAngle = 28f,
            turnRate = 24f,
            minSpeed = 0.06f,
            maxSpeed = 2.4f,
        };
    }

    /// <summary>
    /// The assist itself. Takes the world and the obstacle map, returns how many balls were steered.
    /// </summary>
    public static class PocketAssist
    {
        /// <summary>The most the helper can turn one ball over a whole shot, in degrees.</summary>
        public const float MaxDegreesPerShot = 12f;

        /// <summary>How many balls were steered in the last Apply (diagnostics).</summary>
        public static int LastNudged { get; private set; }

        /// <summary>
        /// Arm one budget entry per ball, for one shot's worth of simulation. Application may span
        /// many Apply calls, so the per-shot cap lives in a buffer the caller resets once per shot
        /// and passes to every call.
        /// </summary>
        public static void ResetBudget(ref float[] budget, int balls)
        {
            // At least 16 entries are allocated, and every entry, including spares past `balls`,
            // is refilled.
            if (budget == null || budget.Length < balls) budget = new float[Mathf.Max(balls, 16)];
            for (int i = 0; i < budget.Length; i++) budget[i] = MaxDegreesPerShot;
        }

        /// <summary>Steer every rolling, pocket-bound, clear-to-centre ball toward the nearest such
        /// pocket. `budget` (one entry per ball, see ResetBudget) caps how far a shot can be turned
        /// in total; pass null to apply the given strength uncapped.</summary>
        public static int Apply(IPoolPhysicsWorld world, BoardObstacles obstacles,
            in PocketAssistSettings s, float dt, int cueBall = 0, float[] budget = null)
        {
            LastNudged = 0;
            if (world == null || !s.Enabled || dt <= 0f) return 0;
            var pockets = world.Pockets;
            if (pockets == null || pockets.Count == 0) return 0;

            int n = world.BallCount;
            for (int b = 0; b < n; b++)
            {
                if (b == cueBall) continue;
                // A ball id past the end of the budget is skipped rather than steered uncapped.
                if (budget != null && (b >= budget.Length || budget[b] <= 0f)) continue;
                BallState st = world.GetBall(b);
                if (!st.IsActive) continue;
                Vector2 v = st.Velocity;
                float speed = v.magnitude;
                if (speed < s.minSpeed || speed > s.maxSpeed) continue;

                Vector2 pos = st.Position;

                // The pocket this ball is heading for: one we're within reach of whose centre sits
                // near the way we're already going.
                int best = -1;
                float bestAngle = float.MaxValue, bestDist = 0f, captureLimit = 1f;
                for (int k = 0; k < pockets.Count; k++)
                {
                    var to = pockets[k].Position - pos;
                    float dist = to.magnitude;
                    float limit = pockets[k].captureRadius + s.reach;
                    // A ball almost exactly on the centre is skipped, since the direction to the
                    // pocket is undefined there.
                    if (dist > limit || dist < 1e-4f) continue;
                    float angle = Vector2.Angle(v, to);
                    // The comparison is strict, so on a tie the first pocket wins.
                    if (angle > s.maxAngle || angle >= bestAngle) continue;
                    best = k; bestAngle = angle; bestDist = dist; captureLimit = limit;
                }
                // Under 0.05° the ball is already on line, and no turn is applied.
                if (best < 0 || bestAngle < 0.05f) continue;

                Vector2 target = pockets[best].Position;
                if (!world.IsPathClear(pos, target, st.radius * 0.95f, ignoreA: b))
                    continue; // another ball is in the way

                if (obstacles != null && obstacles.Count > 0 && !obstacles.SegmentClear(pos, target, st.radius))
                    continue; // the rail is in the way — never steer a ball into a rail

                // Gentle near the capture radius, stronger as the ball approaches the pocket, capped
                // both per step and by what is left of this shot's budget.
                float closeness = 1f - Mathf.Clamp01(bestDist / captureLimit);
                // closeness runs from 0 at the reach limit to 1 at the pocket centre. With
                // turnRate 24 and dt 1/60 the cap runs from 0.14° to 0.4° per step. It is never
                // more than bestAngle, so the ball cannot be turned past the pocket line.
                float maxThisStep = Mathf.Min(bestAngle, s.turnRate * dt * (0.35f + 0.65f * closeness));
                // The budget is charged with exactly what is applied. Once it hits 0 the ball is
                // skipped; 12° at 0.4° per step lasts at least 30 steps.
                if (budget != null) { maxThisStep = Mathf.Min(maxThisStep, budget[b]); budget[b] -= maxThisStep; }
                if (maxThisStep <= 0f) continue;

                var want = target - pos;
                // The sign of the 2D cross product picks the turn direction, counterclockwise when
                // positive, so the velocity always turns toward the pocket.
                float sign = Mathf.Sign(v.x * want.y - v.y * want.x);
                float radians = sign * maxThisStep * Mathf.Deg2Rad;
                float cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
                var turned = new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);

                // Turn the spin by exactly the same rotation as the velocity.
                Vector3 w = st.Spin;
                // Only x and y are rotated, because the turn is about the z axis. This keeps spin
                // aligned with travel, as the velocity rotation does.
                Vector3 spinTurned = new Vector3(w.x * cos - w.y * sin, w.x * sin + w.y * cos, w.z);

                // A pure rotation leaves the speed unchanged, and the position is written back as
                // read.
                world.SetBall(b, pos, turned, true);
                world.SetBallSpin(b, spinTurned);
                LastNudged++;
            }
            return LastNudged;
        }
    }
}
