using System;
using System.Collections.Generic;
using ElteRel.Physics;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>One rounded patch of Desert Drift sand, laid at a turn start.</summary>
    public readonly struct SandPatch
    {
        public readonly Vector2 Center;
        public readonly float Radius;

        public SandPatch(Vector2 center, float radius)
        {
            Center = center;
            Radius = radius;
        }

        /// <summary>
        /// How deep into the patch the point sits: 1 in the middle, 0 at the
        /// rim and beyond, eased across the last 35% of the radius so a ball
        /// crossing the rim feels it gradually.
        /// </summary>
        public float Coverage(Vector2 p)
        {
            // d is the distance in radii. The floor on Radius keeps a zero-radius patch from
            // dividing by zero.
            float d = (p - Center).magnitude / Mathf.Max(Radius, 1e-4f);
            if (d >= 1f) return 0f;
            // Coverage is full inside 65% of the radius and eases to zero at the rim. At d =
            // 0.825, t = 0.5, and the smoothstep gives 0.5.
            float t = Mathf.Clamp01((1f - d) / 0.35f);
            return t * t * (3f - 2f * t);  // smoothstep
        }
    }

    /// <summary>
    /// One Desert Drift cast -- scattered rounded patches of sand the opponent
    /// must cross. <see cref="Layout"/> scatters a deterministic layout of patches;
    /// balls inside a patch lose speed and spin in proportion to how deep in the
    /// sand they lie, which is what makes a deep crossing cost more than a
    /// glancing one.
    /// </summary>
    public sealed class DesertSand : IBoardStepEffect
    {
        /// <summary>
        /// Raised once each time a ball goes from clear cloth into the sand and is slowed. After it
        /// leaves, or after the next shot, it can fire again.
        /// </summary>
        public event Action<int, Vector2> BallInSand;

        /// <summary>
        /// Balls slower than this are left alone. Their inSand state is kept, so a ball stopping in
        /// the sand is not reported again.
        /// </summary>
        public const float MinSpeed = 0.02f;
        /// <summary>Coverage depth from which a ball counts as having entered a
        /// patch -- the point at which the one-time entry loss applies.</summary>
        public const float EntryDepth = 0.25f;

        public readonly int Owner;
        public readonly DesertDriftSettings Settings;
        public readonly bool Authoritative;
        public readonly IReadOnlyList<SandPatch> Patches;

        /// <summary>The first opponent turn has begun since it was laid.</summary>
        public bool OpponentTurnStarted { get; private set; }
        /// <summary>Opponent turns seen since it was laid.</summary>
        public int OpponentTurns { get; private set; }
        /// <summary>Shots fired through the sand since it was laid.</summary>
        public int Shots { get; private set; }
        public bool Ended { get; private set; }
        /// <summary>Ball-slowing adjustments applied (read by tests).</summary>
        public int Slowed { get; private set; }
        /// <summary>Times a travelling ball first entered a patch during a shot
        /// (read by tests).</summary>
        public int Bites { get; private set; }

        /// <summary>
        /// Reused every step. Only the first n entries returned by GetBalls are read.
        /// </summary>
        BallState[] balls = Array.Empty<BallState>();
        readonly HashSet<int> inSand = new HashSet<int>();
        /// <summary>
        /// Keys are ball id × 64 + patch index, unique while there are fewer than 64 patches.
        /// Layout makes at most 6. Ball 3 in patch 2 gives key 194.
        /// </summary>
        readonly HashSet<long> bitten = new HashSet<long>();

        public DesertSand(int owner, DesertDriftSettings settings,
            IReadOnlyList<SandPatch> patches, int currentPlayer, bool authoritative)
        {
            Owner = owner;
            Settings = settings;
            // Null patches mean no sand anywhere: Coverage is 0 and nothing is ever slowed.
            Patches = patches ?? Array.Empty<SandPatch>();
            Authoritative = authoritative;
            // Laid during the opponent's turn, that turn already counts as the first opponent
            // turn.
            if (currentPlayer != owner)
            {
                OpponentTurnStarted = true;
                OpponentTurns = 1;
            }
        }

        /// <summary>Deepest coverage of any patch at the point (0 in clear table).</summary>
        public float Coverage(Vector2 p)
        {
            float best = 0f;
            foreach (var patch in Patches) best = Mathf.Max(best, patch.Coverage(p));
            return best;
        }

        /// <summary>The factor a ball keeps of its speed this integration step at
        /// <paramref name="coverage"/> depth -- the single place the drag rule lives.
        /// Zero coverage keeps it whole; deeper and longer in the sand keeps less.</summary>
        public float Keep(float coverage, float dt)
        {
            // Exponential in dt, so two half steps keep the same as one full step at steady
            // coverage. With drag 2, coverage 1 and dt 0.01 it keeps e^-0.02 ≈ 0.980. Negative
            // drag or dt keeps everything.
            return Mathf.Clamp01(Mathf.Exp(
                -Mathf.Max(0f, Settings.drag) * Mathf.Clamp01(coverage) * Mathf.Max(0f, dt)));
        }

        /// <summary>
        /// Scheduler entry (<see cref="IBoardStepEffect"/>): slows every ball in the
        /// sand after this step's physics, and removes the effect once it has ended.
        /// </summary>
        /// <param name="game">The match running the step.</param>
        /// <param name="dt">The integration step just taken, in seconds.</param>
        public void AfterStep(PoolGameManager game, float dt)
        {
            // Removal waits for the first step after End, since End itself does not touch the
            // scheduler.
            if (Ended)
            {
                game.RemoveStepEffect(this);
                return;
            }
            Step(game.PhysicsWorld, dt);
        }

        /// <summary>
        /// One integration step of the drag: every moving ball within a patch
        /// has its velocity and spin scaled by how much it should keep,
        /// never its direction; a ball at zero coverage is untouched and drops
        /// out of the set (so it is reported again next time it crosses in).
        /// Returns how many balls were slowed this step.
        /// </summary>
        public int Step(IPoolPhysicsWorld world, float dt)
        {
            if (Ended || world == null || dt <= 0f) return 0;
            int n = world.GetBalls(ref balls);
            int slowed = 0;
            for (int i = 0; i < n; i++)
            {
                var b = balls[i];
                if (!b.IsActive || b.Velocity.magnitude < MinSpeed) continue;

                float coverage = Coverage(b.Position);
                // Dropping the ball from the set here is what lets BallInSand fire again on its
                // next crossing.
                if (coverage <= 0f) { inSand.Remove(b.id); continue; }

                // A one-time loss the moment a travelling ball first reaches a patch's
                // entry depth, then the steady drag for every step it stays in.
                float keep = Keep(coverage, dt);
                for (int p = 0; p < Patches.Count; p++)
                {
                    // A ball deep in two overlapping patches pays both entry losses. The 0.95 cap
                    // always leaves at least 5% of its speed. With entryLoss 0.3, a keep of 0.98
                    // becomes 0.686.
                    if (Patches[p].Coverage(b.Position) < EntryDepth) continue;
                    long key = b.id * 64L + p;                  // one charge per ball per patch
                    if (!bitten.Add(key)) continue;
                    keep *= 1f - Mathf.Clamp(Settings.entryLoss, 0f, 0.95f);
                    Bites++;
                }
                // Negligible adjustments are skipped. Such a ball is not slowed, counted or
                // reported this step.
                if (keep >= 0.99999f) continue;                 // barely coated: no result

                var v = b.Velocity * keep;
                // A non-finite result is never written into the physics world.
                if (!float.IsFinite(v.x) || !float.IsFinite(v.y)) continue;
                world.SetBall(b.id, b.Position, v, true);
                world.SetBallSpin(b.id, b.Spin * keep);
                Slowed++; slowed++;
                if (inSand.Add(b.id)) BallInSand?.Invoke(b.id, b.Position);
            }
            return slowed;
        }

        /// <summary>A game turn changed. Ends the sand after the configured
        /// number of opponent turns once they have begun.</summary>
        public void OnTurn(int current)
        {
            if (Ended) return;
            if (current != Owner)
            {
                OpponentTurnStarted = true;
                OpponentTurns++;
                return;
            }
            // Ends only when play returns to the owner. A turns setting of zero or less acts as 1.
            // With turns = 2 and the sand laid on the owner's turn, it lasts through two opponent
            // turns and ends at the owner's next one.
            if (OpponentTurnStarted &&
                OpponentTurns >= Mathf.Max(1, Settings.turns)) End();
        }

        /// <summary>A shot went through the sand. Ends it after the configured
        /// number of shots.</summary>
        public void OnShot()
        {
            if (Ended) return;
            // Each new shot starts clean, so entry losses and BallInSand apply again to every
            // ball.
            inSand.Clear();
            bitten.Clear();
            Shots++;
            // A maxShots of zero or less ends the sand after the first shot.
            if (Shots >= Mathf.Max(1, Settings.maxShots)) End();
        }

        public void End() => Ended = true;

        /// <summary>
        /// Scatters the patches for one sand cast: count from the cue
        /// (patches), sizes a little spread around the cue's radius, the whole
        /// layout inside the standard table, no patch overlapping a pocket mouth.
        /// </summary>
        public static List<SandPatch> Layout(DesertDriftSettings s, int seed,
            float tableLength, float tableWidth, IReadOnlyList<PocketInfo> pockets, float ballRadius)
        {
            var patches = new List<SandPatch>();
            int count = Mathf.Clamp(s.patches, 1, 6);
            // Capped at 30% of the short side. A 2.54 × 1.27 table gives at most 0.381.
            float baseRadius = Mathf.Clamp(s.radius, 0.05f, Mathf.Min(tableLength, tableWidth) * 0.3f);
            var rnd = new System.Random(seed);
            // Each patch's centre lies in the middle 60% of its own column, so neighbouring
            // centres are at least 0.4 slot apart. With 3 patches on 2.54, patch 0 sits between x
            // 0.169 and 0.677.
            float slot = tableLength / count;                      // one patch per column keeps them apart
            for (int i = 0; i < count; i++)
            {
                float fx = (float)rnd.NextDouble();
                float fy = (float)rnd.NextDouble();
                var c = new Vector2(slot * (i + 0.2f + 0.6f * fx),
                    Mathf.Lerp(tableWidth * EntryDepth, tableWidth * 0.75f, fy));
                // Each radius is 0.8 to 1.2 times the base.
                float r = baseRadius * (0.8f + 0.4f * (float)rnd.NextDouble());
                c = Clamp(c, r, tableLength, tableWidth);

                // Keep every patch off every pocket's opening: push it away from a
                // pocket that is too close, and shrink it if the table edge keeps it
                // from moving far enough.
                if (pockets != null)
                    foreach (var pk in pockets)
                    {
                        // The clearance puts the patch rim one ball radius outside the larger of
                        // the pocket's mouth and capture radii.
                        var away = Mathf.Max(pk.mouthRadius, pk.captureRadius) + r + ballRadius;
                        var v = c - pk.Position;
                        var d0 = v.magnitude;
                        if (d0 >= away) continue;
                        // A centre exactly on the pocket has no direction of its own, so it is
                        // pushed toward the table's middle.
                        var n0 = d0 > 1e-4f ? v / d0 : (new Vector2(tableLength * 0.5f, tableWidth * 0.5f) - pk.Position).normalized;
                        c = Clamp(pk.Position + n0 * away, r, tableLength, tableWidth);
                        // Clamping back onto the table can undo part of the push. The radius
                        // shrinks to the room actually left, but never below 0.05.
                        float margin = (c - pk.Position).magnitude - Mathf.Max(pk.mouthRadius, pk.captureRadius) - ballRadius;
                        if (margin < r) r = Mathf.Max(0.05f, margin);
                    }

                patches.Add(new SandPatch(c, r));
            }
            return patches;
        }

        static Vector2 Clamp(Vector2 c, float r, float length, float width)
        {
            // The min/max pair keeps the bounds from crossing. A patch wider than the table is
            // centred. Length 1 with r 0.6 pins x to 0.5.
            c.x = Mathf.Clamp(c.x, Mathf.Min(r, length * 0.5f), Mathf.Max(length - r, length * 0.5f));
            c.y = Mathf.Clamp(c.y, Mathf.Min(r, width * 0.5f), Mathf.Max(width - r, width * 0.5f));
            return c;
        }

        /// <summary>Seed of one cast's layout.</summary>
        public static int SeedFor(int rack, int shot, int owner) =>
            716627 + rack * 7919 + shot * 104729 + owner * 15485863;
    }
}
