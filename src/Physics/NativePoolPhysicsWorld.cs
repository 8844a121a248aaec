/*
 * Wraps a native pool-physics world handle behind the IPoolPhysicsWorld interface, turning each
 * member into a P/Invoke call on PoolPhysicsNative. Along the way it splits Unity vectors into
 * separate float arguments and turns native int results into bools. The constructor creates the
 * native world, and it must succeed before any other member works. Every call goes through the
 * Handle property, which throws once Dispose has zeroed the handle. A managed copy of the table
 * and of the pocket list lets reads skip native calls, and RefreshPockets rebuilds the pockets
 * whenever the table changes. The structs below mirror native layouts field by field and add only
 * read-only helper properties.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Physics
{
    /// <summary>
    /// The physics world backed by the PoolPhysics native plugin. Owns the native handle;
    /// Dispose releases it, and any use after that throws ObjectDisposedException.
    /// </summary>
    public sealed class NativePoolPhysicsWorld : IPoolPhysicsWorld, IDisposable
    {
        /// <summary>
        /// Native world pointer; IntPtr.Zero means disposed, which both Handle and Dispose test
        /// for.
        /// </summary>
        private IntPtr handle;
        /// <summary>
        /// Managed copy returned by the Table getter without a native round trip; it is never read
        /// back from the plugin, so it holds whatever was last passed in.
        /// </summary>
        private PoolTableConfig table;
        /// <summary>
        /// Cached pocket list exposed through Pockets; RefreshPockets rebuilds it in place, so a
        /// caller holding the IReadOnlyList sees updates.
        /// </summary>
        private readonly List<PocketInfo> pockets = new List<PocketInfo>();
        /// <summary>
        /// Scratch buffer reused by DrainEvents so that polling allocates nothing; 256 is only the
        /// batch size per native poll, not a cap on events, because DrainEvents keeps polling until
        /// none remain.
        /// </summary>
        private readonly PhysicsEvent[] eventBuffer = new PhysicsEvent[256];

        public NativePoolPhysicsWorld(PoolTableConfig table, PoolPhysicsParams parameters)
        {
            // Passing by ref hands the plugin pointers to this method's own copies of the structs,
            // so any write the plugin makes lands in those copies and not in the caller's values.
            handle = PoolPhysicsNative.pp_world_create(ref table, ref parameters);
            // Throwing here leaves no native handle behind, so a failed construction needs no
            // Dispose.
            if (handle == IntPtr.Zero) throw new InvalidOperationException("pp_world_create failed");
            this.table = table;
            // Pockets are read from the native world rather than computed here, so this step has
            // to follow creation.
            RefreshPockets();
        }

        public PoolPhysicsParams Params
        {
            // Read from the plugin on every access, so the result is the plugin's current values
            // rather than a cached copy.
            get { PoolPhysicsNative.pp_world_get_params(Handle, out var p); return p; }
            set { PoolPhysicsNative.pp_world_set_params(Handle, ref value); }
        }

        public PoolTableConfig Table
        {
            get => table;
            set
            {
                table = value;
                PoolPhysicsNative.pp_world_set_table(Handle, ref value);
                // Pocket data comes from the native world after its table is replaced, so the
                // cache is rebuilt on every table change; without this, Pockets would keep
                // describing the old table.
                RefreshPockets();
            }
        }

        public IReadOnlyList<PocketInfo> Pockets => pockets;

        public int AddBall(Vector2 position, float radius, float mass)
            => PoolPhysicsNative.pp_world_add_ball(Handle, position.x, position.y, radius, mass);

        public void ClearBalls() => PoolPhysicsNative.pp_world_clear_balls(Handle);

        public int BallCount => PoolPhysicsNative.pp_world_ball_count(Handle);

        public BallState GetBall(int id)
        {
            // The native int result is discarded; only the out struct is returned.
            PoolPhysicsNative.pp_world_get_ball(Handle, id, out var state);
            return state;
        }

        /// <summary>Fill the buffer with every ball, growing it when it is too small.</summary>
        public int GetBalls(ref BallState[] buffer)
        {
            // Example: with 16 balls and a 10-element buffer, a new 16-element array replaces it;
            // with a 32-element buffer the array is reused and the plugin is told it may write up
            // to 32.
            int count = BallCount;
            if (buffer == null || buffer.Length < count) buffer = new BallState[count];
            // Returns the plugin's count, which callers should use instead of buffer.Length
            // because a reused buffer can be longer than the number of balls.
            return PoolPhysicsNative.pp_world_get_balls(Handle, buffer, buffer.Length);
        }

        public void SetBall(int id, Vector2 position, Vector2 velocity, bool active)
            => PoolPhysicsNative.pp_world_set_ball(Handle, id, position.x, position.y, velocity.x, velocity.y, active ? 1 : 0);

        public bool SetBallSpin(int id, Vector3 spin)
            => PoolPhysicsNative.pp_world_set_ball_spin(Handle, id, spin.x, spin.y, spin.z) != 0;

        public bool SetBallMass(int id, float mass)
            => PoolPhysicsNative.pp_world_set_ball_mass(Handle, id, mass) != 0;

        /// <summary>Mark a ball as a ghost. Returns false on a plugin that lacks the call.</summary>
        public bool SetBallGhost(int id, bool ghost)
        {
            try
            {
                return PoolPhysicsNative.pp_world_set_ball_ghost(Handle, id, ghost ? 1 : 0) != 0;
            }
            catch (EntryPointNotFoundException)
            {
                // Reached only when the loaded plugin has no pp_world_set_ball_ghost export, so
                // the call reports false instead of failing the caller.
                return false;
            }
        }

        public bool Shoot(int id, Vector2 velocity)
            => PoolPhysicsNative.pp_world_shoot(Handle, id, velocity.x, velocity.y) != 0;

        public bool Shoot(int id, Vector2 velocity, ShotSpin spin)
            => PoolPhysicsNative.pp_world_shoot_spin(Handle, id, velocity.x, velocity.y, spin.Side, spin.Vertical) != 0;

        public void Step(float dt) => PoolPhysicsNative.pp_world_step(Handle, dt);

        public bool AllAtRest => PoolPhysicsNative.pp_world_all_at_rest(Handle) != 0;

        /// <summary>Append every pending event to `into`.</summary>
        public void DrainEvents(List<PhysicsEvent> into)
        {
            int count;
            // Each poll copies at most eventBuffer.Length events, and the loop repeats until the
            // plugin returns 0 or less, so a backlog of more than 256 events is drained over
            // several batches, in order.
            while ((count = PoolPhysicsNative.pp_world_poll_events(Handle, eventBuffer, eventBuffer.Length)) > 0)
            {
                // Events are copied out at once because the next poll overwrites the shared
                // buffer.
                for (int i = 0; i < count; i++) into.Add(eventBuffer[i]);
            }
        }

        public bool IsPositionFree(Vector2 position, float radius, int ignoreId = -1)
            => PoolPhysicsNative.pp_world_is_position_free(Handle, position.x, position.y, radius, ignoreId) != 0;

        public bool IsPathClear(Vector2 from, Vector2 to, float radius, int ignoreA = -1, int ignoreB = -1)
            => PoolPhysicsNative.pp_world_is_path_clear(Handle, from.x, from.y, to.x, to.y, radius, ignoreA, ignoreB) != 0;

        public CastHit CastBall(int id, Vector2 direction, float maxDistance)
        {
            // The native int result is discarded; hit.Type tells what, if anything, was hit.
            PoolPhysicsNative.pp_world_cast_ball(Handle, id, direction.x, direction.y, maxDistance, out var hit);
            return hit;
        }

        public float DragPowerFraction(float dragLength, float maxDragLength, float exponent)
            => PoolPhysicsNative.pp_drag_power_fraction(dragLength, maxDragLength, exponent);

        /// <summary>Rack positions for a triangle: the first call asks for the count, the second fills them.</summary>
        public Vector2[] RackTriangle(Vector2 apex, Vector2 direction, float radius, float gap, int rows)
        {
            int count = PoolPhysicsNative.pp_rack_triangle(apex.x, apex.y, direction.x, direction.y, radius, gap, rows, null, 0);
            // x and y are interleaved, so the array holds two floats per point.
            var xy = new float[count * 2];
            PoolPhysicsNative.pp_rack_triangle(apex.x, apex.y, direction.x, direction.y, radius, gap, rows, xy, count);
            var points = new Vector2[count];
            // Point i reads xy[2i] and xy[2i+1]; for i = 2 that is elements 4 and 5.
            for (int i = 0; i < count; i++) points[i] = new Vector2(xy[2 * i], xy[2 * i + 1]);
            return points;
        }

        private void RefreshPockets()
        {
            // Cleared first so that a shorter pocket list after a table change leaves no stale
            // entries.
            pockets.Clear();
            int count = PoolPhysicsNative.pp_world_pocket_count(Handle);
            for (int i = 0; i < count; i++)
            {
                // Pockets for which the plugin returns 0 are skipped, so if any are skipped, list
                // positions no longer match native pocket indices.
                if (PoolPhysicsNative.pp_world_get_pocket(Handle, i, out var pocket) != 0) pockets.Add(pocket);
            }
        }

        private IntPtr Handle
        {
            get
            {
                // Every native call except the one in Dispose goes through here, so use after
                // Dispose raises ObjectDisposedException instead of passing a null pointer to the
                // plugin.
                if (handle == IntPtr.Zero) throw new ObjectDisposedException("NativePoolPhysicsWorld");
                return handle;
            }
        }

        public void Dispose()
        {
            // Safe to call twice: a second Dispose sees IntPtr.Zero and does nothing, and because
            // it reads the field rather than Handle it never throws.
            if (handle != IntPtr.Zero)
            {
                PoolPhysicsNative.pp_world_destroy(handle);
                // Zeroing after the destroy call is what makes every later member throw through
                // Handle.
                handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Marshalled PoolPhysicsParams — field order and sizes must stay in lockstep with
    /// native/include/pool_physics/pool_physics.h.
    /// </summary>
    [Serializable]
    public struct PoolPhysicsParams
    {
        /// <summary>
        /// Fields are marshalled by value in declaration order (C# structs default to sequential
        /// layout), so reordering, inserting or retyping one breaks every native call that takes
        /// this struct; the Tooltip and Range attributes only affect the Unity inspector, not the
        /// layout.
        /// </summary>
        [Tooltip("Ball-ball coefficient of restitution (0..1).")]
        [Range(0f, 1f)] public float ballRestitution;
        [Tooltip("Ball-cushion coefficient of restitution (0..1).")]
        [Range(0f, 1f)] public float cushionRestitution;
        [Tooltip("Rolling resistance coefficient; deceleration = rollingFriction * gravity.")]
        public float rollingFriction;
        [Tooltip("m/s^2")]
        public float gravity;
        [Tooltip("Speed (m/s) below which a ball snaps to rest.")]
        public float restSpeed;
        [Tooltip("A resting ball only starts moving above this speed (0 = off).")]
        public float staticFrictionThreshold;
        [Tooltip("Hard speed cap (m/s) for shots and collisions.")]
        public float maxSpeed;
        [Tooltip("Max distance (m) any ball moves per substep (anti-tunnelling).")]
        public float maxSubstepDistance;
        public int maxSubsteps;
        [Tooltip("Overlap (m) left unresolved by overlap correction.")]
        public float overlapSlop;
        [Tooltip("Balls faster than this (m/s) rattle out of pockets (0 = off).")]
        public float pocketRattleSpeed;

        // Ball spin (v2 fields). 0 = spin model off: balls always roll, as in API v1.
        [Tooltip("Ball-cloth sliding friction coefficient (draw, follow, object balls just " +
                 "after impact). 0 = spin model off: balls always roll, no draw/follow/english " +
                 "(API v1 behaviour).")]
        public float slidingFriction;
        [Tooltip("Sidespin (english) decay, as a friction coefficient.")]
        public float spinFriction;
        [Tooltip("Ball-cushion friction (0..1): how much english changes the rebound angle.")]
        [Range(0f, 1f)] public float cushionFriction;

        /// <summary>True when the spin model is on.</summary>
        public bool SpinEnabled => slidingFriction > 1e-6f;
    }

    /// <summary>Marshalled PoolTableConfig — lockstep with pool_physics.h.</summary>
    [Serializable]
    public struct PoolTableConfig
    {
        /// <summary>
        /// Same layout rule as PoolPhysicsParams. The spot helpers below are properties, not
        /// fields, so they add nothing to the layout; on a 2.54 by 1.27 table, HeadSpot is (0.635,
        /// 0.635) and FootSpot is (1.905, 0.635).
        /// </summary>
        [Tooltip("Playing-surface length (m), cushion nose to cushion nose.")]
        public float length;
        [Tooltip("Playing-surface width (m).")]
        public float width;
        public float cornerPocketMouthRadius;
        public float cornerPocketCaptureRadius;
        public float cornerPocketOffset;
        public float sidePocketMouthRadius;
        public float sidePocketCaptureRadius;
        public float sidePocketOffset;

        /// <summary>The conventional head spot (the short string: a quarter of the way from the head rail).</summary>
        public Vector2 HeadSpot => new Vector2(length * 0.25f, width * 0.5f);
        /// <summary>The conventional foot spot.</summary>
        public Vector2 FootSpot => new Vector2(length * 0.75f, width * 0.5f);
        /// <summary>The centre of the cloth.</summary>
        public Vector2 Center => new Vector2(length * 0.5f, width * 0.5f);
    }

    /// <summary>One pocket as the backend sees it.</summary>
    public struct PocketInfo
    {
        /// <summary>
        /// Field order mirrors the native pocket struct; PocketAssist treats captureRadius plus its
        /// reach as the zone where steering starts.
        /// </summary>
        public float x;
        public float y;
        public float mouthRadius;
        public float captureRadius;

        public Vector2 Position => new Vector2(x, y);
    }

    /// <summary>Mirror of pp_ball_state — id/active/x/y/vx/vy/radius/mass match API v1;
    /// wx/wy/wz (rad/s spin) were appended in API v2.</summary>
    public struct BallState
    {
        /// <summary>
        /// active is an int rather than a bool because bool is not blittable; IsActive converts it.
        /// </summary>
        public int id;
        /// <summary>0 = pocketed / removed.</summary>
        public int active;
        public float x;
        public float y;
        public float vx;
        public float vy;
        public float radius;
        public float mass;

        /// <summary>Angular velocity, rad/s.</summary>
        public float wx;
        public float wy;
        public float wz;

        /// <summary>
        /// These helpers are properties, so they change nothing in the marshalled layout.
        /// </summary>
        public bool IsActive => active != 0;
        public Vector2 Position => new Vector2(x, y);
        public Vector2 Velocity => new Vector2(vx, vy);
        public Vector3 Spin => new Vector3(wx, wy, wz);
    }

    /// <summary>
    /// The shot's spin as control coordinates:
    ///   Side     +1 = right english
    ///   Vertical +1 = follow, -1 = draw, 0 = true roll
    /// The backend converts it to rad/s at the strike.
    /// </summary>
    [Serializable]
    public struct ShotSpin : IEquatable<ShotSpin>
    {
        /// <summary>
        /// Not part of any native struct; the two values cross into the plugin as separate float
        /// arguments to pp_world_shoot_spin.
        /// </summary>
        public float Side;
        public float Vertical;

        /// <summary>Vertical spin used for a stun shot.</summary>
        public const float StunVertical = -4f / 9f;
        /// <summary>Largest spin magnitude Scaled allows.</summary>
        public const float MaxFactor = 1.5f;

        public ShotSpin(float side, float vertical) { Side = side; Vertical = vertical; }

        public static ShotSpin None => default;

        /// <summary>
        /// IsNone tolerates tiny float noise while Equals compares exactly, so a spin can count as
        /// IsNone without being equal to None.
        /// </summary>
        public bool IsNone => Mathf.Approximately(Side, 0f) && Mathf.Approximately(Vertical, 0f);

        /// <summary>Scale the spin by k (non-finite or negative k = 0), capped to MaxFactor.</summary>
        public ShotSpin Scaled(float k)
        {
            // NaN or infinite components become 0 before scaling, so a bad input gives no spin on
            // that axis.
            float s = float.IsFinite(Side) ? Side : 0f, v = float.IsFinite(Vertical) ? Vertical : 0f;
            k = float.IsFinite(k) ? Mathf.Max(0f, k) : 0f;
            var set = new Vector2(s, v) * k;
            // The cap applies to the combined magnitude and keeps the side-to-vertical ratio: (1,
            // 1) scaled by 1.2 is (1.2, 1.2), magnitude about 1.70, so it is rescaled to about
            // (1.06, 1.06).
            if (set.magnitude > MaxFactor) set = set.normalized * MaxFactor;
            return new ShotSpin(set.x, set.y);
        }

        public bool Equals(ShotSpin o) => Side == o.Side && Vertical == o.Vertical;
        public override bool Equals(object obj) => obj is ShotSpin q && Equals(q);
        public override int GetHashCode() => (Side, Vertical).GetHashCode();
        public override string ToString() => $"(side {Side:0.00}, vertical {Vertical:0.00})";
    }

    /// <summary>Mirror of pp_event (lockstep). `other` is a ball id, pocket index or cushion enum.</summary>
    public struct PhysicsEvent
    {
        /// <summary>
        /// type stays a raw int so the layout matches pp_event; Type casts without checking, so an
        /// unknown native value becomes an unnamed PhysicsEventType value.
        /// </summary>
        public int type;
        public int ballA;
        public int other;
        public float speed;
        public float x;
        public float y;

        public PhysicsEventType Type => (PhysicsEventType)type;
        public Vector2 Position => new Vector2(x, y);
    }

    /// <summary>Mirror of pp_hit (lockstep).</summary>
    public struct CastHit
    {
        /// <summary>
        /// As with PhysicsEvent, type is a raw int, and the Type property casts it unchecked.
        /// </summary>
        public int type;
        public int other;
        public float distance;
        public float x;
        public float y;

        public CastHitType Type => (CastHitType)type;
        public Vector2 Position => new Vector2(x, y);
    }
}
