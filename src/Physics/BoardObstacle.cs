using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Physics
{
    /// <summary>One obstacle: a capsule (segment plus radius).</summary>
    public struct BoardObstacle
    {
        public Vector2 a, b;
        public float radius;
        public int tag;

        public BoardObstacle(Vector2 a, Vector2 b, float radius, int tag = 0)
        { this.a = a; this.b = b; this.radius = radius; this.tag = tag; }

        public Vector2 Closest(Vector2 p)
        {
            var ab = b - a;
            float d = ab.sqrMagnitude;
            // A degenerate segment makes a circle around a. The threshold avoids dividing by
            // nearly zero.
            if (d < 1e-10f) return a;
            // Clamping t to [0,1] makes the ends behave as round caps.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / d);
            return a + ab * t;
        }

        /// <summary>Signed distance from the surface, negative when inside.</summary>
        public float Distance(Vector2 p) => (p - Closest(p)).magnitude - radius;
    }

    /// <summary>
    /// Fixed obstacles on the felt - bricks, posts, blockers. Balls rebound
    /// off them.
    /// </summary>
    public sealed class BoardObstacles
    {
        private readonly List<BoardObstacle> items = new List<BoardObstacle>();
        /// <summary>
        /// Keys are compared with == on object, which is reference identity, so an owner must pass
        /// the same instance every time.
        /// </summary>
        private readonly List<(object key, BoardObstacle[] items)> layers = new List<(object key, BoardObstacle[] items)>();
        private readonly List<BoardObstacle> baseItems = new List<BoardObstacle>();
        /// <summary>
        /// These buffers only grow. Entries past the current ball count keep stale values.
        /// </summary>
        private Vector2[] last = System.Array.Empty<Vector2>();
        private Vector2[] lastVelocity = System.Array.Empty<Vector2>();
        private bool[] lastActive = System.Array.Empty<bool>();
        private BallState[] states = System.Array.Empty<BallState>();
        private readonly List<int> unpocketed = new List<int>();
        private BoardObstacles copiedFrom;

        public float Restitution = 0.7f;
        public float Grip = 0.94f;

        /// <summary>The unpocketed balls from the last Resolve.</summary>
        public IReadOnlyList<int> Unpocketed => unpocketed;

        /// <summary>
        /// Step 1 of 2. A ball an obstacle kept off its pocket is not
        /// pocketed, so its pocket event is dropped. Call after Resolve,
        /// which fills the set.
        /// </summary>
        public void DropUnpocketed(List<PhysicsEvent> events)
        {
            if (unpocketed.Count == 0 || events == null) return;
            // Relies on Resolve having filled the set during this step. Ball indices match the
            // ballA of the pocket event.
            events.RemoveAll(e => e.Type == PhysicsEventType.BallPocketed && unpocketed.Contains(e.ballA));
        }

        /// <summary>Step 2 of 2: call once the events are handled.</summary>
        public void ClearUnpocketed() => unpocketed.Clear();

        /// <summary>The current shape: the base plus every active layer. What
        /// a simulation or a renderer reads; set its layers through
        /// <see cref="SetLayer"/> rather than editing this directly.</summary>
        public IReadOnlyList<BoardObstacle> Items => items;
        public int Count => items.Count;

        /// <summary>
        /// Bumps on every change (Set, Clear, SetLayer). Lets a renderer
        /// notice that the geometry changed under it.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>Replaces the preset layout.</summary>
        public void Set(IEnumerable<BoardObstacle> obstacles)
        {
            baseItems.Clear();
            if (obstacles != null) baseItems.AddRange(obstacles);
            Rebuild();
        }

        public void Clear()
        {
            // A clear over nothing is no change: rebuilding would bump
            // Version every iteration of a per-frame caller and force the
            // renderer to repaint shapes that never moved.
            if (baseItems.Count == 0 && copiedFrom == null) return;
            baseItems.Clear();
            Rebuild();
        }

        /// <summary>
        /// Keyed obstacles on top of the preset layout, kept apart from it so
        /// an owner replaces and later removes exactly their own layer.
        /// An empty or null set removes the layer.
        /// </summary>
        public void SetLayer(object key, IEnumerable<BoardObstacle> obstacles)
        {
            if (key == null) return;
            int existing = layers.FindIndex(l => l.key == key);
            // Copied into an array, so later edits to the caller's collection do not change the
            // layer.
            var fresh = obstacles == null ? System.Array.Empty<BoardObstacle>() : new List<BoardObstacle>(obstacles).ToArray();
            // Removing a layer that does not exist returns before Rebuild, so Version does not
            // bump.
            if (fresh.Length == 0) { if (existing < 0) return; layers.RemoveAt(existing); }
            else if (existing >= 0) layers[existing] = (key, fresh);
            else layers.Add((key, fresh));
            Rebuild();
        }

        public void ClearLayer(object key) => SetLayer(key, null);

        /// <summary>Distance from the segment [a,b] to the nearest obstacle,
        /// over every layer EXCEPT <paramref name="key"/>'s.</summary>
        public float DistanceToOthers(object key, Vector2 a, Vector2 b)
        {
            float best = float.PositiveInfinity;
            // Reads the base and the layers directly rather than the combined list, so the result
            // reflects each layer as stored.
            foreach (var o in baseItems) best = Mathf.Min(best, SegmentDistance(a, b, o.a, o.b) - o.radius);
            foreach (var layer in layers)
            {
                if (layer.key == key) continue;
                foreach (var o in layer.items) best = Mathf.Min(best, SegmentDistance(a, b, o.a, o.b) - o.radius);
            }
            return best;
        }

        /// <summary>How many obstacles a layer currently holds.</summary>
        public int LayerCount(object key)
        {
            foreach (var layer in layers) if (layer.key == key) return layer.items.Length;
            return 0;
        }

        private void Rebuild()
        {
            items.Clear();
            items.AddRange(baseItems);
            foreach (var layer in layers) items.AddRange(layer.items);
            Version++;
            copiedFrom = null;
        }

        /// <summary>
        /// Makes this set's current shape, restitution and grip equal to
        /// another's.
        /// </summary>
        /// <remarks>
        /// Skipped when the same source's version and count already match, so a caller
        /// copying every frame does not copy identical shapes again.
        /// </remarks>
        public void CopyFrom(BoardObstacles other)
        {
            if (other == null) { Clear(); return; }
            // Only the combined shape is copied. This set's own base and layers stay as they were,
            // so a later Rebuild here replaces the copied shape.
            if (other == copiedFrom && other.Version == Version && other.items.Count == items.Count) return;
            items.Clear();
            items.AddRange(other.items);
            Restitution = other.Restitution;
            Grip = other.Grip;
            Version = other.Version;
            copiedFrom = other;
        }

        /// <summary>Nearest distance from a point to any obstacle.</summary>
        public float Distance(Vector2 p)
        {
            float best = float.PositiveInfinity;
            // With no obstacles the result is positive infinity.
            for (int i = 0; i < items.Count; i++) best = Mathf.Min(best, items[i].Distance(p));
            return best;
        }

        /// <summary>True when a ball of radius r overlaps any obstacle.</summary>
        public bool Overlaps(Vector2 p, float r) => items.Count > 0 && Distance(p) < r;

        /// <summary>Whether a straight segment of width r touches nothing.</summary>
        public bool SegmentClear(Vector2 from, Vector2 to, float r)
        {
            for (int i = 0; i < items.Count; i++)
                if (SegmentDistance(from, to, items[i].a, items[i].b) < r + items[i].radius) return false;
            return true;
        }

        /// <summary>Distance between two segments.</summary>
        public static float SegmentDistance(Vector2 p1, Vector2 q1, Vector2 p2, Vector2 q2)
        {
            // Segments that do not cross are nearest at one of the four endpoints.
            if (SegmentsCross(p1, q1, p2, q2)) return 0f;
            return Mathf.Min(Mathf.Min(PointSegment(p1, p2, q2), PointSegment(q1, p2, q2)),
                             Mathf.Min(PointSegment(p2, p1, q1), PointSegment(q2, p1, q1)));
        }

        private static float PointSegment(Vector2 p, Vector2 a, Vector2 b) => (p - new BoardObstacle(a, b, 0).Closest(p)).magnitude;
        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        private static bool SegmentsCross(Vector2 p1, Vector2 q1, Vector2 p2, Vector2 q2)
        {
            var r = q1 - p1;
            var s = q2 - p2;
            float den = Cross(r, s);
            // Parallel segments never count as crossing. Overlapping collinear segments still
            // yield 0 through the endpoint distances.
            if (Mathf.Abs(den) < 1e-10f) return false;
            // t and u are positions along each segment. Both lie in [0,1] only when the crossing
            // point is on both segments.
            float t = Cross(p2 - p1, s) / den;
            float u = Cross(p2 - p1, r) / den;
            return t >= 0 && t <= 1 && u >= 0 && u <= 1;
        }

        /// <summary>
        /// Remembers where the balls stand before a physics step, so Resolve
        /// can sweep each ball's path through the step.
        /// </summary>
        public void Snapshot(IPoolPhysicsWorld world)
        {
            // With no obstacles Resolve also returns early, so no snapshot is needed.
            if (items.Count == 0 || world == null) return;
            int n = world.GetBalls(ref states);
            if (last.Length < n)
            {
                last = new Vector2[n];
                lastVelocity = new Vector2[n];
                lastActive = new bool[n];
            }
            for (int i = 0; i < n; i++)
            {
                last[i] = states[i].Position;
                lastVelocity[i] = states[i].Velocity;
                lastActive[i] = states[i].IsActive;
            }
        }

        public int Resolve(IPoolPhysicsWorld world, List<ObstacleHit> hits = null)
        {
            unpocketed.Clear();
            if (items.Count == 0 || world == null) return 0;
            int count = world.GetBalls(ref states);
            int moved = 0;
            // Balls beyond the snapshot's length have no previous position and are skipped.
            for (int i = 0; i < count && i < last.Length; i++)
            {
                var b = states[i];
                // A ball the engine just pocketed: if an obstacle stood on its
                // way to the pocket it is brought back out and listed in
                // Unpocketed, so its pocket event can be dropped.
                if (!b.IsActive && lastActive[i] && i < lastVelocity.Length)
                {
                    // A ball that reports no radius uses the fixed fallback radius.
                    if (KeptOutOfPocket(world, i, b.radius > 0f ? b.radius : 0.0286f, hits)) moved++;
                    continue;
                }
                // A ball must be on the table both before and after the step to be swept.
                if (!b.IsActive || !lastActive[i]) continue;
                var from = last[i];
                var to = b.Position;
                // A ball that neither moved nor has speed is left alone; one
                // that starts on a face is bounced off at once by the sweep.
                var w = b.Velocity;
                if ((to - from).sqrMagnitude < 1e-12f && w.sqrMagnitude < 1e-8f) { }
                else if (Sweep(from, to, b.radius, out var t, out var which))
                {
                    // The hit records the speed into the face before the bounce.
                    var at = Vector2.Lerp(from, to, t);
                    var o = items[which];
                    var q = o.Closest(at);
                    var n = at - q;
                    // When the ball's centre sits on the segment, the direction from the start
                    // position is used, and Vector2.up as a last resort.
                    n = n.sqrMagnitude > 1e-12f ? n.normalized : ((from - q).sqrMagnitude > 1e-12f ? (from - q).normalized : Vector2.up);
                    if (t <= 0f && Vector2.Dot(n, w) > 0f && w.sqrMagnitude > 1e-8f) n = -n;
                    // The extra 1e-4 puts the ball just beyond Sweep's overlap tolerance, so the
                    // next sweep does not see it as starting inside.
                    at = q + n * (o.radius + b.radius + 1e-4f);
                    float com = Vector2.Dot(w, n);
                    var tan = w - com * n;
                    // Only a velocity heading into the face bounces. Example: w (1,-2) against n
                    // (0,1) gives com -2 and vAfter (0.94, 1.4) with the default grip and
                    // restitution.
                    var vAfter = com < 0f ? tan * Grip - com * Restitution * n : w;
                    SettleOutside(ref at, ref vAfter, b.radius);
                    world.SetBall(i, at, vAfter, true);
                    // Updating last makes a second Resolve in the same step sweep from the
                    // corrected spot.
                    last[i] = at;
                    moved++;
                    hits?.Add(new ObstacleHit { ball = i, obstacle = which, position = at - n * b.radius, speed = Mathf.Abs(com) });
                }
            }
            // The count includes balls taken back out of a pocket.
            return moved;
        }

        /// <summary>
        /// Pushes the ball out of any obstacle it still overlaps, reflecting
        /// the velocity component that points into the face.
        /// </summary>
        private void SettleOutside(ref Vector2 at, ref Vector2 velocity, float r)
        {
            // Several passes: pushing out of one obstacle can push the ball
            // into another.
            for (int pass = 0; pass < 6; pass++)
            {
                // Only the deepest overlap is corrected in each pass. After six passes the ball
                // can still overlap.
                int worst = -1;
                float depth = 0f;
                for (int i = 0; i < items.Count; i++)
                {
                    float g = items[i].Distance(at) - r;
                    // Overlaps shallower than 1e-5 are ignored, so a ball resting at the 1e-4
                    // margin is not pushed again.
                    if (g < -1e-5f && g < depth)
                    {
                        depth = g;
                        worst = i;
                    }
                }
                if (worst < 0) return;
                var o = items[worst];
                var from = o.Closest(at);
                var n = at - from;
                n = n.sqrMagnitude > 1e-12f ? n.normalized : Vector2.up;
                at = from + n * (o.radius + r + 1e-4f);
                float com = Vector2.Dot(velocity, n);
                // Reflects only the normal part. Example: com -2 with restitution 0.7 becomes
                // +1.4. The tangential part is kept unchanged here.
                if (com < 0f) velocity -= (1f + Restitution) * com * n;
            }
        }

        /// <summary>
        /// Pulls a ball the engine just pocketed back over the felt when an
        /// obstacle lies on its straight path from its last position towards
        /// the nearest pocket. Returns true on a correction, when the ball is
        /// listed in Unpocketed so its pocket event can be dropped.
        /// </summary>
        private bool KeptOutOfPocket(IPoolPhysicsWorld world, int i, float r, List<ObstacleHit> hits)
        {
            var pockets = world.Pockets;
            if (pockets == null || pockets.Count == 0) return false;
            var p0 = last[i];
            int which = 0; // nearest pocket
            // The nearest pocket is measured from the pre-step position. On a tie the lower index
            // wins.
            for (int j = 1; j < pockets.Count; j++) if ((pockets[j].Position - p0).sqrMagnitude < (pockets[which].Position - p0).sqrMagnitude) which = j;
            var pocket = pockets[which];
            var to = pocket.Position - p0;
            float len = to.magnitude;
            if (len < 1e-6f) return false;
            // Only the path up to the pocket's capture radius is checked.
            var p1 = p0 + to / len * Mathf.Max(0f, len - pocket.captureRadius);
            if ((p1 - p0).sqrMagnitude < 1e-12f) return false;
            if (!Sweep(p0, p1, r, out var t, out var hit)) return false;

            var at = Vector2.Lerp(p0, p1, t);
            var o = items[hit];
            var q = o.Closest(at);
            var n = at - q;
            // The fallback normal points back along the path, away from the pocket.
            n = n.sqrMagnitude > 1e-12f ? n.normalized : ((p0 - q).sqrMagnitude > 1e-12f ? (p0 - q).normalized : -to / len);
            at = q + n * (o.radius + r + 1e-4f);

            // Uses the velocity recorded before the step.
            var w = lastVelocity[i];
            float com = Vector2.Dot(w, n);
            var tan = w - com * n;
            var vAfter = com < 0f ? tan * Grip - com * Restitution * n : w;
            SettleOutside(ref at, ref vAfter, r);
            world.SetBall(i, at, vAfter, true);
            last[i] = at;
            unpocketed.Add(i);
            hits?.Add(new ObstacleHit { ball = i, obstacle = hit, position = at - n * r, speed = Mathf.Abs(com) });
            return true;
        }

        /// <summary>Earliest crossing of a straight ball path with any obstacle.</summary>
        private bool Sweep(Vector2 p0, Vector2 p1, float r, out float tHit, out int which)
        {
            tHit = 1f;
            which = -1;
            float len = (p1 - p0).magnitude;
            for (int i = 0; i < items.Count; i++)
            {
                var o = items[i];
                float rr = o.radius + r;
                // Quick rejection: the path never comes within the combined radius.
                if (SegmentDistance(p0, p1, o.a, o.b) >= rr) continue;
                // This tolerance matches the 1e-4 placement margin in Resolve.
                if (o.Distance(p0) < r - 1e-4f)
                {
                    // Already overlapping at the start: treat as an immediate bounce.
                    if (0f < tHit || which < 0) { tHit = 0f; which = i; }
                    continue;
                }
                // Samples are at most a quarter of the combined radius apart, with at least 2 of
                // them. Example: length 0.5 with rr 0.0572 gives 35 steps.
                int steps = Mathf.Max(2, Mathf.CeilToInt(len / Mathf.Max(0.002f, rr * 0.25f)));
                float prev = 0f;
                for (int s = 1; s <= steps; s++)
                {
                    float t = s / (float)steps;
                    // Samples past the best hit already found on an earlier obstacle cannot win.
                    if (which >= 0 && t >= tHit) break;
                    if (o.Distance(Vector2.Lerp(p0, p1, t)) < r)
                    {
                        float lo = prev, hi = t; // first crossing in (prev, t]
                        // Ten halvings shrink the interval 1024-fold. lo stays on the free side,
                        // so the ball is placed short of the contact.
                        for (int k = 0; k < 10; k++)
                        {
                            float mid = (lo + hi) * 0.5f;
                            if (o.Distance(Vector2.Lerp(p0, p1, mid)) < r) hi = mid; else lo = mid;
                        }
                        // The earliest contact across all obstacles wins.
                        if (lo < tHit || which < 0) { tHit = lo; which = i; }
                        break;
                    }
                    prev = t;
                }
            }
            return which >= 0;
        }
    }
}
