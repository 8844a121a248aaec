using System;
using System.Collections.Generic;
using ElteRel.Physics;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>Something the fire did to a ball.</summary>
    public readonly struct FireHit
    {
        public readonly int Ball;
        public readonly Vector2 Position;

        /// <summary>Where the ball was heading, and where it ended up.</summary>
        public readonly Vector2 VelocityBefore;
        public readonly Vector2 VelocityAfter;

        /// <summary>How deep in the flame it was, 0.4 at the burn's edge, 1 at its heart.</summary>
        public readonly float Intensity;

        public FireHit(int ball, Vector2 position, Vector2 before, Vector2 after, float intensity)
        {
            Ball = ball;
            Position = position;
            VelocityBefore = before;
            VelocityAfter = after;
            Intensity = intensity;
        }
    }

    /// <summary>
    /// A burn on the table that bends whatever crosses it.
    ///
    /// Anything passing through a fire gets scorched: its path deflects and it is shoved a little.
    /// A fire holds the table for <see cref="FireFieldSettings.lifetime"/> seconds and is then
    /// removed.
    ///
    /// <para><b>Determinism.</b> The shove is spun off a hash of the seed, the ball and the hit
    /// count - never <see cref="UnityEngine.Random"/> or wall time - so a fire plays out identically
    /// on both clients of an online game.</para>
    /// </summary>
    public sealed class FireField : IBoardStepEffect
    {
        /// <summary>Below this a ball is left alone; it rides across untouched.</summary>
        public const float MinSpeed = 0.05f;

        public event Action<FireHit> Scorched;

        public readonly Vector2 Center;
        public readonly float Radius;
        public readonly FireFieldSettings Settings;
        public readonly int Seed;

        public float Age { get; private set; }
        /// <summary>
        /// Alive turns false once Age reaches lifetime; a lifetime of zero or less is never alive.
        /// </summary>
        public bool Alive => Age < Settings.lifetime;

        /// <summary>How many balls it has shoved, over all.</summary>
        public int Pushes { get; private set; }

        // when it last struck each ball and how often: a ball caught in the fire is not hammered
        // with a hit every physics step. id -> (age of last push, count)
        readonly Dictionary<int, (float age, int count)> history = new Dictionary<int, (float, int)>();

        BallState[] balls = Array.Empty<BallState>();

        public FireField(Vector2 center, float radius, FireFieldSettings settings, int seed)
        {
            Center = center;
            // The floor keeps reach above zero, so dist / reach in Step is always defined.
            Radius = Mathf.Max(0.01f, radius);
            Settings = settings;
            Seed = seed;
        }

        /// <summary>
        /// A ball that was never struck reports 0.
        /// </summary>
        public int HitsOn(int ball) => history.TryGetValue(ball, out var h) ? h.count : 0;

        // ----- board effect ------------------------------------------------

        public void AfterStep(PoolGameManager game, float dt)
        {
            // The fire removes itself on the first step after it expires; Step guards on Alive
            // too.
            if (!Alive) { game.RemoveStepEffect(this); return; }
            Step(game.PhysicsWorld, dt, game.Settings.physics.maxSpeed, game.Settings.ballRadius);
        }

        // ----- the rule ----------------------------------------------------

        /// <summary>Advance the fire one step and scorch anything in it. Returns the number of hits.
        /// Called from <see cref="AfterStep"/>.</summary>
        public int Step(IPoolPhysicsWorld world, float dt, float maxSpeed, float ballRadius)
        {
            if (!Alive || world == null) return 0;
            // A negative dt is ignored, so Age never runs backwards.
            Age += Mathf.Max(0f, dt);

            int count = world.GetBalls(ref balls);
            int struck = 0;
            // A ball counts as inside when its edge overlaps the burn, not only its centre.
            float reach = Radius + ballRadius;

            for (int i = 0; i < count; i++)
            {
                BallState ball = balls[i];
                if (!ball.IsActive) continue;

                Vector2 v = ball.Velocity;
                float speed = v.magnitude;
                // This also keeps speed away from zero for the sideways push below.
                if (speed < MinSpeed) continue;

                Vector2 to = ball.Position - Center;
                float dist = to.magnitude;
                if (dist > reach) continue;

                // With no entry, h is (0, 0), which means no hits yet.
                history.TryGetValue(ball.id, out var h);
                // A maxHitsPerBall below 1 is treated as 1.
                if (h.count >= Mathf.Max(1, Settings.maxHitsPerBall)) continue;
                // After the first hit, the next one waits until Age has moved on by interval
                // seconds.
                if (h.count > 0 && Age - h.age < Settings.interval) continue;

                // deepest at the centre of the flame; a ball skimming the rim is only grazed
                float depth = Mathf.Lerp(1f, 0.4f, Mathf.Clamp01(dist / reach));

                // turn it a little, off a hash of the seed, the ball and the hit - this has to
                // agree on both clients
                uint roll = Hash((uint)Seed, (uint)ball.id, (uint)h.count);
                float r = (roll & 0xFFFFu) / 65536f;          // which way
                float side = ((roll >> 16) & 0xFFFFu) / 65536f;  // how far

                float sign = r < 0.5f ? -1f : 1f;
                // Example: deflectDegrees 20, depth 0.7 and side 0.5 give 20 × 0.7 × 0.75 = 10.5
                // degrees.
                float turn = sign * Settings.deflectDegrees * depth * (0.5f + 0.5f * side);

                // ...and a shove outwards, off the middle of the flame
                Vector2 push = dist > 1e-4f ? to / dist : new Vector2(-v.y, v.x) / speed * sign;

                Vector2 after = Rotate(v, turn) + push * (Settings.impulse * depth);

                // The shove adds at most impulse to the speed, and the result also stays under
                // maxSpeed when that is positive. Example: speed 2, impulse 0.5, maxSpeed 2.2
                // gives a cap of 2.2.
                float cap = speed + Settings.impulse;
                if (maxSpeed > 0f) cap = Mathf.Min(cap, maxSpeed);
                float c = after.magnitude;
                if (c > cap) after *= cap / c;
                // A non-finite result is dropped before anything is written, so the ball, history
                // and counts stay as they were.
                if (!float.IsFinite(after.x) || !float.IsFinite(after.y)) continue;

                world.SetBall(ball.id, ball.Position, after, true);
                // History is updated only on a push that went through, and the event fires only
                // after the new velocity is set.
                history[ball.id] = (Age, h.count + 1);
                Pushes++;
                struck++;
                Scorched?.Invoke(new FireHit(ball.id, ball.Position, v, after, depth));
            }

            return struck;
        }

        // ----- placement ---------------------------------------------------

        /// <summary>
        /// Where a fire starts out, off the cue ball along its aim - and pulled off the pockets and
        /// the rails. <paramref name="radius"/> is returned shrunk where it would still reach a pocket.
        /// </summary>
        public static Vector2 Place(Vector2 cueBall, Vector2 direction, FireFieldSettings s,
                                    float tableLength, float tableWidth,
                                    IReadOnlyList<PocketInfo> pockets, float ballRadius, out float radius)
        {
            // The radius is kept at 0.05 or more, and no more than half the shorter side less a
            // ball radius and 0.01. Example: a 2.54 by 1.27 table with ballRadius 0.028 gives at
            // most 0.597.
            radius = Mathf.Clamp(s.radius, MinSpeed,
                Mathf.Max(MinSpeed, Mathf.Min(tableLength, tableWidth) * 0.5f - ballRadius - 0.01f));

            // A zero direction falls back to +x.
            Vector2 aim = direction.sqrMagnitude > 1e-8f ? direction.normalized : Vector2.right;
            Vector2 at = Clamp(cueBall + aim * s.distance, radius, ballRadius, tableLength, tableWidth);

            // Without pockets, only the rail clamp applies and the radius is not shrunk for
            // pockets.
            if (pockets == null) return at;

            // a few passes, pushing it off whatever it landed on; always leave it ON the table
            for (int pass = 0; pass < 3; pass++)
            {
                bool moved = false;
                foreach (PocketInfo p in pockets)
                {
                    float clearance = Mathf.Max(p.mouthRadius, p.captureRadius) + radius + ballRadius * 0.5f;
                    Vector2 d = at - p.Position;
                    float dist = d.magnitude;
                    if (dist >= clearance) continue;

                    Vector2 centre = new Vector2(tableLength * 0.5f, tableWidth * 0.5f) - p.Position;
                    // A centre sitting exactly on a pocket is pushed towards the table's middle.
                    at = p.Position + (dist > 1e-4f ? d / dist : centre.normalized) * clearance;
                    at = Clamp(at, radius, ballRadius, tableLength, tableWidth);
                    moved = true;
                }
                if (!moved) break;
            }

            // what was left might still clip a pocket: shrink rather than lie in one
            foreach (PocketInfo p in pockets)
            {
                float reach = Mathf.Max(p.mouthRadius, p.captureRadius);
                float clearance = (at - p.Position).magnitude - reach - ballRadius * 0.5f;
                // The shrink never goes below 0.05.
                if (clearance < radius)
                    radius = Mathf.Max(MinSpeed, clearance);
            }

            return at;
        }

        /// <summary>Keep a burn of this size within the cushions, on a table spanning 0..length
        /// by 0..width.</summary>
        static Vector2 Clamp(Vector2 c, float radius, float ballRadius, float length, float width)
        {
            float m = radius + ballRadius;
            // On a table too small for the margin, both bounds collapse to the middle, so min
            // never exceeds max. Example: length 1 with m = 0.6 gives 0.5..0.5.
            c.x = Mathf.Clamp(c.x, Mathf.Min(m, length * 0.5f), Mathf.Max(length - m, length * 0.5f));
            c.y = Mathf.Clamp(c.y, Mathf.Min(m, width * 0.5f), Mathf.Max(width - m, width * 0.5f));
            return c;
        }

        /// <summary>A seed for "the n-th shot this match" - deterministic on both clients, and unique
        /// per placement without any wall clock.</summary>
        public static int SeedFor(int shot, Vector2 center)
            => (int)Hash((uint)(0x5EEDF1u + shot), (uint)Mathf.RoundToInt(center.x * 1000f),
                         (uint)Mathf.RoundToInt(center.y * 1000f));

        /// <summary>integer scramble; pure arithmetic, so it depends on nothing outside the inputs</summary>
        static uint Hash(uint a, uint b, uint c)
        {
            // uint arithmetic wraps modulo 2^32. * binds tighter than ^, so this is three products
            // XORed together.
            uint h = a * 0x9E3779B1u ^ (b + 0x7F4A7C15u) * 0x85EBCA77u ^ (c + 0x165667B1u) * 0xC2B2AE3Du;
            h = (h ^ (h >> 15)) * 0x2C1B3C6Du;
            h = (h ^ (h >> 12)) * 0x297A2D39u;
            return h ^ (h >> 15);
        }

        /// <summary>
        /// With y up, positive degrees turn the vector counter-clockwise.
        /// </summary>
        static Vector2 Rotate(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(r);
            float s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }
    }
}
