/*
 * Contract for a pool physics world: balls are added and read by integer id, set, spun or shot,
 * then Step advances time and DrainEvents collects the physics events it produced. It also answers
 * placement and path queries, casts a ball along a direction, and gives helpers for drag power and
 * rack layout. It is IDisposable, so the owner disposes it when done.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Physics
{
    public interface IPoolPhysicsWorld : IDisposable
    {
        PoolPhysicsParams Params { get; set; }
        PoolTableConfig Table { get; set; }
        IReadOnlyList<PocketInfo> Pockets { get; }
        int AddBall(Vector2 position, float radius, float mass);
        void ClearBalls();
        int BallCount { get; }
        BallState GetBall(int id);
        /// <summary>
        /// The buffer is passed by ref, so an implementation may hand back a different array; the
        /// int returned is the ball count.
        /// </summary>
        int GetBalls(ref BallState[] buffer);
        void SetBall(int id, Vector2 position, Vector2 velocity, bool active);
        bool SetBallSpin(int id, Vector3 spin);
        bool SetBallMass(int id, float mass);
        bool SetBallGhost(int id, bool ghost);
        bool Shoot(int id, Vector2 velocity);
        bool Shoot(int id, Vector2 velocity, ShotSpin spin);
        void Step(float dt);
        bool AllAtRest { get; }
        /// <summary>
        /// Appends events into the caller's list, so one list can be reused across steps.
        /// </summary>
        void DrainEvents(List<PhysicsEvent> into);
        /// <summary>
        /// An ignore id of -1 is the default, for queries that skip no ball.
        /// </summary>
        bool IsPositionFree(Vector2 position, float radius, int ignoreId = -1);
        /// <summary>
        /// Up to two ball ids can be skipped, for example the cue ball and its target.
        /// </summary>
        bool IsPathClear(Vector2 from, Vector2 to, float radius, int ignoreA = -1, int ignoreB = -1);
        CastHit CastBall(int id, Vector2 direction, float maxDistance);
        float DragPowerFraction(float dragLength, float maxDragLength, float exponent);
        Vector2[] RackTriangle(Vector2 apex, Vector2 direction, float radius, float gap, int rows);
    }
}
