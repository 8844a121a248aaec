using System.Collections.Generic;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// Cue-ball placement validity — pure, no Unity scene needed.
    /// </summary>
    public static class CueBallPlacement
    {
        public const float PocketClearance = 0.5f;

        /// <summary>How close to count as touching, as a factor of two radii: 1.0 is exact
        /// contact, which is allowed.</summary>
        public const float ContactFactor = 1f;

        /// <summary>Everything placement needs to know, in metres, table coordinates.</summary>
        public static PlacementVerdict Check(Vector2 p, BallInHandZone zone,
            float tableLength, float tableWidth, float radius,
            float headStringX, IReadOnlyList<PocketInfo> pockets,
            IReadOnlyList<Vector2> otherBalls)
        {
            if (zone == BallInHandZone.None) return PlacementVerdict.NotAllowed;
            // NaN fails every comparison below, so without this test it would come out Valid.
            if (!float.IsFinite(p.x) || !float.IsFinite(p.y)) return PlacementVerdict.OffTable;

            // Pockets are tested before the bounds, so a drop near a mouth, which is also near an
            // edge, reads InPocket.
            if (pockets != null)
            {
                for (int i = 0; i < pockets.Count; i++)
                {
                    var pk = pockets[i];
                    // Inside the mouth (or capture radius), padded by half a ball radius, counts
                    // as in the pocket.
                    float reach = Mathf.Max(pk.mouthRadius, pk.captureRadius) + radius * 0.5f;
                    if ((p - pk.Position).sqrMagnitude < reach * reach) return PlacementVerdict.InPocket;
                }
            }

            if (p.x < radius || p.y < radius || p.x > tableLength - radius || p.y > tableWidth - radius)
                return PlacementVerdict.OffTable;

            // Kitchen: behind the head string, across the full width.
            if (zone == BallInHandZone.Kitchen && p.x > headStringX) return PlacementVerdict.OutsideKitchen;

            if (otherBalls != null)
            {
                float minC = 2f * radius * ContactFactor;
                for (int i = 0; i < otherBalls.Count; i++)
                    if ((p - otherBalls[i]).sqrMagnitude < minC * minC) return PlacementVerdict.OverlapsBall;
            }
            return PlacementVerdict.Valid;
        }

        /// <summary>One-line reason for the HUD, positive not alarming.</summary>
        public static string Describe(PlacementVerdict v)
        {
            switch (v)
            {
                case PlacementVerdict.Valid: return "Release to place";
                case PlacementVerdict.OffTable: return "Keep the ball on the table";
                case PlacementVerdict.InPocket: return "Not in a pocket";
                case PlacementVerdict.OverlapsBall: return "Touching another ball";
                case PlacementVerdict.OutsideKitchen: return "Behind the head string only";
                case PlacementVerdict.Blocked: return "Something's in the way";
                // Covers NotAllowed and any verdict not listed.
                default: return "You can't move the cue ball now";
            }
        }

        /// <summary>Clamp a requested drop into the table surface — used while DRAGGING so
        /// the ball is never offered off a cushion where it can't be released.</summary>
        public static Vector2 ClampToSurface(Vector2 p, float tableLength, float tableWidth, float radius)
        {
            // These are the same bounds as the strict OffTable test, so a clamped point never
            // fails it. Pockets, the kitchen and other balls are still left to Check.
            return new Vector2(Mathf.Clamp(p.x, radius, tableLength - radius),
                               Mathf.Clamp(p.y, radius, tableWidth - radius));
        }
    }
}
