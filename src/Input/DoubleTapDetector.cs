using UnityEngine;

namespace ElteRel.Input
{
    /// Double-tap recognizer for touch play. Both taps must begin on the cue ball (<c>Press(screen, time, onCueBall)</c>),
    /// each must be released within <see cref="MaxTapSeconds"/> and stay within <see cref="MaxMovePixels"/>
    /// of where it went down. The second press must follow the first release within <see cref="MaxGapSeconds"/>
    /// and land within <see cref="MaxMovePixels"/> of the first tap.
    public sealed class DoubleTapDetector
    {
        public float MaxTapSeconds = 0.30f;
        public float MaxGapSeconds = 0.35f;
        public float MaxMovePixels = 12f;

        bool pressActive, pressOnBall;
        float pressTime;
        Vector2 pressPos;
        bool haveFirstTap;
        float firstTapEnd;
        Vector2 firstTapPos;

        public void Press(Vector2 screen, float time, bool onCueBall)
        {
            pressActive = true;
            pressOnBall = onCueBall;
            pressTime = time;
            pressPos = screen;

            // A pending first tap only still counts if this press also begins on the cue ball, comes within
            // the gap, and lands near the first tap; otherwise it's discarded and this press starts over.
            if (haveFirstTap)
            {
                // The gap runs from the first tap's release to this press, and the distance is
                // measured to where the first tap lifted, not where it went down.
                if (!onCueBall || time - firstTapEnd > MaxGapSeconds
                    || (screen - firstTapPos).magnitude > MaxMovePixels)
                    haveFirstTap = false;
            }
        }

        /// Track how far the press has travelled while it's down. Too big a step means the pointer is
        /// aiming or power-charging: this press can no longer be a tap and any pending first tap is
        /// forgotten. No-ops when no press is active.
        public void Move(Vector2 screen)
        {
            if (pressActive && (screen - pressPos).magnitude > MaxMovePixels)
            {
                // Clearing pressOnBall disqualifies the press for good, so returning to the start
                // point before release still won't count as a tap.
                pressOnBall = false;
                haveFirstTap = false;
            }
        }

        /// Returns whether this release completes a double tap. A release counts as a tap only if its own
        /// press began on the cue ball, was short enough and stayed within the move threshold.
        public bool Release(Vector2 screen, float time)
        {
            // A release with no matching press, such as one after Reset, never counts.
            if (!pressActive) return false;
            pressActive = false;

            if (!(pressOnBall && time - pressTime <= MaxTapSeconds
                  && (screen - pressPos).magnitude <= MaxMovePixels))
            {
                // Not itself a tap: any pending first tap is forgotten.
                haveFirstTap = false;
                return false;
            }

            if (haveFirstTap)
            {
                // The pair is consumed, so a third tap starts a new pair instead of completing a
                // second double tap.
                haveFirstTap = false;
                return true;
            }

            // A first tap is timed and placed by its release.
            haveFirstTap = true;
            firstTapEnd = time;
            firstTapPos = screen;
            return false;
        }

        /// Forget all in-flight taps.
        public void Reset()
        {
            pressActive = false;
            haveFirstTap = false;
        }
    }
}
