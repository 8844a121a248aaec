using UnityEngine;
using ElteRel.Physics;

namespace ElteRel.Game.Stage
{
    /// <summary>One alive branch of the maze: a root, a direction, a reach and a trunk radius.</summary>
    public readonly struct MazeBranch : System.IEquatable<MazeBranch>
    {
        public readonly Vector2 root;
        public readonly Vector2 dir;
        public readonly float length;
        public readonly float radius;

        public MazeBranch(Vector2 root, Vector2 dir, float length, float radius)
        {
            this.root = root;
            // Normalised so length is in world units; a zero direction stays zero and the tip
            // collapses onto the root.
            this.dir = dir.normalized;
            this.length = length;
            this.radius = radius;
        }

        /// <summary>The full reach of the branch.</summary>
        public Vector2 Tip => root + dir * length;

        /// <summary>The obstacle the branch projects once grown to <paramref name="grown"/> (0..1), thin while young and full width when grown.</summary>
        public BoardObstacle Shape(float grown, int tag = 0)
            => new BoardObstacle(root, root + dir * (length * Mathf.Clamp01(grown)), radius * Mathf.Clamp01(0.35f + grown * 2.6f), tag);

        /// <summary>
        /// Equality uses tolerances: root and direction within 1e-4 (squared distance under 1e-8),
        /// length and radius within 1e-5.
        /// </summary>
        public bool Equals(MazeBranch o) => (root - o.root).sqrMagnitude < 1e-8f
            && (dir - o.dir).sqrMagnitude < 1e-8f
            && Mathf.Abs(length - o.length) < 1e-5f && Mathf.Abs(radius - o.radius) < 1e-5f;
        public override bool Equals(object obj) => obj is MazeBranch m && Equals(m);
    }
}
