using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Physics
{
    /// <summary>
    /// Everything one shot will do, computed by the physics engine without animating it.
    ///
    /// The path lists are reused between shots (cleared, not reallocated), so holding one
    /// instance and refilling it each frame does not churn the garbage collector.
    /// </summary>
    public sealed class ShotPrediction
    {
        /// <summary>Bumped by Clear each time the prediction is reset, so a renderer can tell
        /// fresh data from what it has already drawn.</summary>
        public int Version { get; private set; }

        /// <summary>
        /// -1 means no ball is hit, and HitBall tests exactly this.
        /// </summary>
        public int TargetBall = -1;
        public Vector2 ContactPosition;

        /// <summary>True when the cue ball hits a ball.</summary>
        public bool HitBall => TargetBall >= 0;

        /// <summary>Path of the cue ball up to the object ball.</summary>
        public readonly List<Vector2> CuePath = new List<Vector2>();

        /// <summary>Path of the cue ball after it has struck the object ball.</summary>
        public readonly List<Vector2> CueAfterPath = new List<Vector2>();

        /// <summary>Path of the object ball.</summary>
        public readonly List<Vector2> TargetPath = new List<Vector2>();

        /// <summary>Balls the shot will pocket.</summary>
        public readonly List<int> PocketedBalls = new List<int>();

        /// <summary>Pocket indices parallel to PocketedBalls (index into Pockets).</summary>
        public readonly List<int> PocketedPockets = new List<int>();

        /// <summary>
        /// After Clear this is (0,0), the corner of the table coordinates, not a no-value marker;
        /// check RanToRest and the paths before using it.
        /// </summary>
        public Vector2 CueFinalPosition;

        /// <summary>Cushion hits of the cue ball before contact.</summary>
        public int CushionHitsBeforeContact;

        /// <summary>Cushion hits of the cue ball after the object ball was struck.</summary>
        public int CushionHitsAfterContact;

        /// <summary>Object balls that reach a cushion.</summary>
        public readonly HashSet<int> ObjectBallsToCushion = new HashSet<int>();

        /// <summary>True when the target ball ends the simulated shot pocketed.</summary>
        public bool TargetPocketed;

        /// <summary>True when the cue ball ends the simulated shot pocketed.</summary>
        public bool CuePocketed;

        /// <summary>True when the simulation ran until every ball came to rest.</summary>
        public bool RanToRest;

        /// <summary>Pocket hit by the target ball's path (-1 = none).</summary>
        public int TargetPocket = -1;

        /// <summary>Pocket hit by the cue ball (-1 = none).</summary>
        public int CuePocket = -1;

        /// <summary>Rail cuts the target ball takes on its way into the pocket.</summary>
        public int TargetCushionsBeforePocket;

        /// <summary>True if the target ball brushes a pocket jaw before dropping.</summary>
        public bool TargetKissedBeforePocket;

        /// <summary>Interior table obstacles the cue ball crosses before contact.</summary>
        public int ObstacleHitsBeforeContact;

        /// <summary>Interior table obstacles the target ball's own path crosses before it pockets.</summary>
        public int TargetObstacleHits;

        /// <summary>True when this is a clean direct entry with nothing in the way: no rail, no
        /// interior obstacle, no rail of the target's own, no kiss.</summary>
        public bool IsDirectPot => TargetPocketed && TargetPocket >= 0
            && CushionHitsBeforeContact == 0 && ObstacleHitsBeforeContact == 0
            && TargetCushionsBeforePocket == 0 && !TargetKissedBeforePocket
            && TargetObstacleHits == 0;

        /// <summary>Clear all path and result data so it can be refilled without allocating.</summary>
        public void Clear()
        {
            // Version is bumped on every Clear, even if the refilled data turns out identical, so
            // a renderer redraws whenever its last seen Version differs.
            Version++;
            // Every result field is reset here. A field added to this class must also be reset
            // here, or it carries over from the previous shot.
            CuePocket = -1;
            CuePath.Clear();
            CueAfterPath.Clear();
            TargetPath.Clear();
            PocketedBalls.Clear();
            PocketedPockets.Clear();
            ObjectBallsToCushion.Clear();
            CushionHitsAfterContact = 0;
            TargetBall = -1;
            ContactPosition = default;
            CushionHitsBeforeContact = 0;
            ObstacleHitsBeforeContact = TargetObstacleHits = 0;
            CuePocketed = TargetPocketed = RanToRest = false;
            TargetPocket = -1;
            TargetCushionsBeforePocket = 0;
            TargetKissedBeforePocket = false;
            CueFinalPosition = default;
        }
    }
}
