/*
 * Holds the kunai ability's per-level tuning and the geometry of one lying kunai.
 * KunaiSettings.ForLevel picks a level's numbers and RollCount draws a volley size from them. A
 * KunaiSpot records a centre, direction and length, and Shapes turns these into two board
 * obstacles, a blade and a handle. Distance reports how close a point comes to either of them.
 */
using System;
using UnityEngine;
using ElteRel.Core;
using ElteRel.Game.Abilities;
using ElteRel.Game.Rules;
using ElteRel.Physics;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// The kunai ability's settings for one level.
    /// </summary>
    [Serializable]
    public struct KunaiSettings
    {
        [Tooltip("Opponent turns that must pass after a throw before he may throw again (counted by the turn manager, never by time).")]
        [Range(0, 8)] public int cooldownTurns;
        [Tooltip("Chance he goes for it when he sees a pot coming (rolled once per shot): below 1, some pots get through untouched.")]
        [Range(0f, 1f)] public float chance;
        [Tooltip("Seconds of warning he needs between seeing a ball run at a pocket and its arrival (his reaction). Larger = only slow, long pots.")]
        [Range(0.3f, 1.5f)] public float reaction;
        [Tooltip("How far off his aim can be (in ball radii, across the ball's path): a wide throw only clips the ball, or misses.")]
        [Range(0f, 2f)] public float placementError;
        [Tooltip("Real turns the kunai stays embedded after the throw (0 = until his next throw replaces it or the rack ends).")]
        [Range(0, 8)] public int lifetimeTurns;
        [Tooltip("Length of the kunai (m). A ball is 0.044 m in radius.")]
        [Range(0.06f, 0.16f)] public float length;
        [Tooltip("Fewest kunai in one interception (rolled between min and max each time; 0 counts as 1).")]
        [Range(0, 5)] public int minKunai;
        [Tooltip("Most kunai in one interception. Fewer land when there isn't safe room for them all.")]
        [Range(0, 5)] public int maxKunai;
        [Tooltip("The narrowest gap left between two kunai, in ball diameters (above 1: a ball can always slip through).")]
        [Range(1.05f, 3f)] public float gapBalls;
        [Tooltip("Of the straight lanes into the guarded pocket that the first kunai leaves open, the share the rest of the volley must leave open too (0..1; at least one lane always stays open).")]
        [Range(0f, 1f)] public float minOpenLanes;
        public const int MaxLevel = 6;
        public const int MaxKunai = 5;

        /// <summary>One volley's size, rolled between min and max.</summary>
        public int RollCount(System.Random rng)
        {
            // The floor is at least 1, so a minKunai of 0 still throws one kunai.
            int lo = Mathf.Clamp(minKunai, 1, MaxKunai);
            // Taking the larger of max and lo keeps the range from inverting. With min 4 and max
            // 2, hi is 4, so the roll is always 4.
            int hi = Mathf.Clamp(Mathf.Max(maxKunai, lo), 1, MaxKunai);
            // The upper bound of Next is exclusive, hence the +1. At level 6 (3..5) this is
            // Next(3, 6), which gives 3, 4 or 5.
            return rng.Next(lo, hi + 1);
        }

        /// <summary>
        /// The level table: higher levels throw more often, with an earlier
        /// warning and truer aim, and in bigger volleys with narrower gaps.
        /// </summary>
        public static KunaiSettings ForLevel(int level)
        {
            // Levels below 1 play as level 1. Level 6 and anything above it fall to the default
            // case.
            switch (Mathf.Clamp(level, 1, MaxLevel))
            {
                case 1: return new KunaiSettings { cooldownTurns = 4, chance = 0.25f, reaction = 1.1f, placementError = 1.4f, lifetimeTurns = 1, length = 0.11f, minKunai = 1, maxKunai = 1, gapBalls = 1.8f, minOpenLanes = 0.7f };
                case 2: return new KunaiSettings { cooldownTurns = 3, chance = 0.35f, reaction = 1.0f, placementError = 1.3f, lifetimeTurns = 2, length = 0.11f, minKunai = 1, maxKunai = 1, gapBalls = 1.6f, minOpenLanes = 0.6f };
                case 3: return new KunaiSettings { cooldownTurns = 3, chance = 0.45f, reaction = 0.9f, placementError = 1.2f, lifetimeTurns = 2, length = 0.11f, minKunai = 1, maxKunai = 2, gapBalls = 1.5f, minOpenLanes = 0.5f };
                case 4: return new KunaiSettings { cooldownTurns = 2, chance = 0.60f, reaction = 0.75f, placementError = 0.8f, lifetimeTurns = 2, length = 0.11f, minKunai = 2, maxKunai = 3, gapBalls = 1.45f, minOpenLanes = 0.5f };
                case 5: return new KunaiSettings { cooldownTurns = 2, chance = 0.7f, reaction = 0.6f, placementError = 0.55f, lifetimeTurns = 2, length = 0.11f, minKunai = 3, maxKunai = 4, gapBalls = 1.4f, minOpenLanes = 0.35f };
                default: return new KunaiSettings { cooldownTurns = 1, chance = 0.95f, reaction = 0.4f, placementError = 0.3f, lifetimeTurns = 2, length = 0.11f, minKunai = 3, maxKunai = 5, gapBalls = 1.2f, minOpenLanes = 0.1f };
            }
        }
    }

    /// <summary>
    /// Where a kunai lies: a blade and a handle, each a round-ended post shape
    /// along Dir.
    /// </summary>
    public readonly struct KunaiSpot
    {
        /// <summary>The kunai's centre.</summary>
        public readonly Vector2 Centre;
        /// <summary>Along the kunai, toward the tip.</summary>
        public readonly Vector2 Dir;
        /// <summary>
        /// This is the full length from pommel to tip, and Pommel and Tip each use half of it.
        /// </summary>
        public readonly float Length;
        /// <summary>The ball it was thrown at, or -1.</summary>
        public readonly int Ball;
        /// <summary>The pocket it guards (index into world.Pockets), or -1.</summary>
        public readonly int Pocket;

        /// <summary>
        /// Ball and pocket default to -1, the value these fields use for a kunai not tied to any
        /// ball or pocket.
        /// </summary>
        public KunaiSpot(Vector2 centre, Vector2 dir, float length, int ball = -1, int pocket = -1)
        {
            Centre = centre;
            // Dir is normalized here so that Pommel, Tip and Shapes can scale it directly by
            // lengths. A zero dir stays zero, and then every point collapses onto Centre.
            Dir = dir.normalized;
            Length = length;
            Ball = ball;
            Pocket = pocket;
        }

        /// <summary>The handle end.</summary>
        public Vector2 Pommel => Centre - Dir * (Length * 0.5f);
        public Vector2 Tip => Centre + Dir * (Length * 0.5f);

        /// <summary>The two round post shapes: the blade, then the handle.</summary>
        public BoardObstacle[] Shapes(int tag)
        {
            // Both the blade and the handle have widths proportional to Length. At 0.11 m the
            // blade's jaw is about 0.0116 and the handle's toe about 0.0083.
            float jaw = Length * 0.105f;
            float toe = Length * 0.075f;
            // The throat, where blade meets handle, sits 0.535 of the length from the pommel. That
            // places it just past the centre, toward the tip.
            Vector2 throat = Pommel + Dir * (Length * 0.535f);
            // Each segment is inset at its far end by its own width, the third argument. For a
            // round-ended post this puts the blade's end at the Tip and the handle's end at the
            // Pommel. The two pieces meet and overlap at the throat.
            return new[]
            {
                new BoardObstacle(throat + Dir * jaw, Tip - Dir * jaw, jaw, tag),
                new BoardObstacle(Pommel + Dir * toe, throat, toe, tag),
            };
        }

        /// <summary>
        /// The result is the smaller of the distances from the point to the blade and to the
        /// handle.
        /// </summary>
        public float Distance(Vector2 p)
        {
            float best = float.MaxValue;
            // Tag 0 is used because only the shapes' distances are read, so the tag value does not
            // matter here.
            foreach (var s in Shapes(0)) best = Mathf.Min(best, s.Distance(p));
            return best;
        }
    }
}
