/*
 * Records the path of the owner's cue ball as a polyline capped at Settings.maxLength, then tests
 * the cue ball on each opponent stroke against that line and raises TouchedEvent on the first hit.
 * AfterStep drives it every physics step. While Recording, it feeds Record only on the owner's
 * turn; after that, it calls Check with the shot count. Finish closes recording, OnTurn counts
 * opponent turns and retires the trail after Settings.turns of them, and Spend or End retire it at
 * once. Changed fires whenever a point is added or the trail ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ElteRel.Progression;

namespace ElteRel.Game.Abilities
{
    /// <summary>The poison streak one ability lays down, and the truths of it.</summary>
    public sealed class PoisonTrail : IBoardStepEffect
    {
        public readonly int Owner;
        public readonly PoisonTrailSettings Settings;
        /// <summary>
        /// Starts true and only ever turns false; once off, Record ignores new positions and Check
        /// becomes able to fire.
        /// </summary>
        public bool Recording { get; private set; } = true;
        public bool Touched { get; private set; }
        public int TouchedBy { get; private set; } = -1;
        public Vector2 TouchPoint { get; private set; }
        public bool Spent { get; private set; }
        public bool Ended { get; private set; }
        public int OpponentTurns { get; private set; }
        public readonly bool Authoritative;
        public readonly float TouchRadius;
        public const float StartSafeRadius = 0.13f;

        readonly List<Vector2> points = new List<Vector2>();
        float length;
        Vector2 shotStart;
        /// <summary>
        /// Starts at -1 so the first Check of any stroke treats it as new and stores the ball's
        /// position as that stroke's start.
        /// </summary>
        int checkedShot = -1;

        public PoisonTrail(int owner, PoisonTrailSettings settings, Vector2 start,
                           bool authoritative, float touchRadius = 0)
        {
            Owner = owner; Settings = settings; Authoritative = authoritative;
            // A negative radius is clamped to zero, so Covers never tests a band narrower than
            // halfWidth.
            TouchRadius = Mathf.Max(0, touchRadius);
            points.Add(start);
        }
        public IReadOnlyList<Vector2> Points => points;

        public event Action<PoisonTrail> TouchedEvent;
        public event Action<PoisonTrail> Changed;

        /// <summary>Record the cue ball's mark as it moves. Runs out -> stops recording,
        /// keeps what it has.</summary>
        public void Record(Vector2 p)
        {
            if (!Recording || Ended) return;
            Vector2 last = points[points.Count - 1];
            float d = (p - last).magnitude;
            // Moves under 0.025 are dropped without updating the last point, so slow motion
            // accumulates until it clears the threshold and a resting ball adds nothing.
            if (d < 0.025f) return;
            // The overflowing segment is discarded and recording stops for good; e.g. length 0.9,
            // maxLength 1.0, d 0.15 stops with the trail at 0.9.
            if (length + d > Settings.maxLength) { Recording = false; return; }
            points.Add(p);
            length += d;
            Changed?.Invoke(this);
        }

        /// <summary>Done recording. One that never left its start is withdrawn.</summary>
        public void Finish(int current)
        {
            Recording = false;
            // A trail holding only its start point has no segment to touch, so it is withdrawn
            // immediately.
            if (points.Count < 2) { End(); return; }
            // Finishing on an opponent's turn counts that turn toward Settings.turns.
            if (current != Owner) OpponentTurns++;
        }

        /// <summary>Distance from a point to the painted line.</summary>
        public float DistanceTo(Vector2 p)
        {
            float best = float.PositiveInfinity;
            for (int i = 1; i < points.Count; i++)
            {
                Vector2 a = points[i - 1], b = points[i] - a;
                // Projects p onto segment a to a+b and clamps to its ends; a zero-length segment
                // falls back to point a. E.g. a=(0,0), b=(1,0), p=(2,1): h clamps to 1, giving
                // distance 1 from (1,0).
                float h = b.sqrMagnitude > 1e-9f
                    ? Mathf.Clamp01(Vector2.Dot(p - a, b) / b.sqrMagnitude) : 0;
                best = Mathf.Min(best, (p - (a + b * h)).magnitude);
            }
            // With a single point the loop never runs and this stays infinite, so Covers is false.
            return best;
        }
        public bool Covers(Vector2 p) =>
            DistanceTo(p) <= Settings.halfWidth + TouchRadius;

        /// <summary>Whether an opponent's cue ball has run onto the trail;
        /// shotNumber separates strokes.</summary>
        public bool Check(int shooter, Vector2 cueBall, int shotNumber)
        {
            if (Ended || Recording || Spent || Touched || shooter == Owner || shooter < 0)
                return false;
            if (shotNumber != checkedShot) { checkedShot = shotNumber; shotStart = cueBall; }
            // The ball must first travel StartSafeRadius from where it sat when the stroke was
            // first checked, so a ball resting on the trail is not poisoned before it moves.
            if ((cueBall - shotStart).magnitude < StartSafeRadius) return false;
            if (!Covers(cueBall)) return false;
            Touched = true; TouchedBy = shooter; TouchPoint = cueBall;
            TouchedEvent?.Invoke(this);
            return true;
        }
        public void Spend() { Spent = true; End(); }
        public void OnTurn(int current)
        {
            if (Ended || Recording) return;
            if (current != Owner) { OpponentTurns++; return; }
            // Only the owner's turn retires the trail, once opponents have had Settings.turns
            // turns.
            if (OpponentTurns >= Settings.turns) End();  // used or not, gone
        }
        public void End()
        {
            if (Ended) return;
            Ended = true; Recording = false;
            Changed?.Invoke(this);
        }
        public void AfterStep(PoolGameManager game, float dt)
        {
            if (Ended || !game.IsBallActive(0)) return;
            Vector2 c = game.CueBallPosition;
            if (Recording)
            {
                if (game.CurrentPlayer == Owner) Record(c);
                return;
            }
            Check(game.CurrentPlayer, c, game.ShotCount);
        }
    }
}
