/*
 * Works out where kunai are thrown during a shot. Observe picks target balls whose current heading
 * passes through a pocket mouth. Decide uses a ShotSimulator forecast to keep only balls that drop
 * straight into that pocket and to judge the timing. PlanVolley lays a first kunai across the
 * ball's predicted path, then adds more at fixed slots around it. Each candidate kunai is checked
 * against the table edges, the pockets, the balls now and at landing time, and the kunai already
 * placed. The lane counters measure how much of a pocket's mouth is still reachable. All
 * randomness comes from the one System.Random passed in.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ElteRel.Physics;
using static ElteRel.Physics.ShotSimulator;

namespace ElteRel.Game.Stage
{
    public static class KunaiAim
    {
        /// <summary>
        /// A ball index paired with the index into w.Pockets of a pocket that ball is lined up
        /// with.
        /// </summary>
        public readonly struct Seen
        {
            public readonly int ball, pocket;
            public Seen(int b, int p) { ball = b; pocket = p; }
        }
        /// <summary>
        /// Adds one entry per pocket an active, moving target ball is lined up with, so one ball
        /// can appear several times. Entries follow the order of targets, then of pocket index.
        /// </summary>
        public static List<Seen> Observe(IPoolPhysicsWorld w, ICollection<int> targets)
        {
            var seen = new List<Seen>();
            var pockets = w.Pockets;
            foreach (int b in targets)
            {
                var s = w.GetBall(b);
                if (!s.IsActive) continue;
                var dir = s.Velocity.magnitude;
                // Slow balls are skipped, which also keeps the next division away from a near-zero
                // speed.
                if (dir < 0.12f) continue;
                var v = s.Velocity / dir;
                for (int p = 0; p < pockets.Count; p++)
                {
                    var toPocket = pockets[p].Position - s.Position;
                    // The pocket must be strictly ahead of the heading; pockets beside or behind
                    // the ball are ignored.
                    if (Vector2.Dot(toPocket, v) <= 0f) continue;
                    // The 2D cross product of the offset with the unit heading is the
                    // perpendicular distance from the pocket centre to the ball's line. For
                    // example, an offset of (0.5, 0.1) with heading (1, 0) gives |0.5·0 − 0.1·1| =
                    // 0.1, which is accepted if 0.95 × mouthRadius exceeds it.
                    if (Mathf.Abs(toPocket.x * v.y - toPocket.y * v.x) < pockets[p].mouthRadius * 0.95f)
                        seen.Add(new Seen(b, p));
                }
            }
            return seen;
        }
        /// <summary>
        /// Finds the ball's first entry in f.Pocketed. It returns that drop time only if the entry
        /// is the given pocket and the ball's FirstContact is not earlier than the drop (within
        /// 1e-4), so the drop is straight, with nothing hit on the way. Otherwise it returns NaN.
        /// </summary>
        public static float StraightDrop(Forecast f, int ball, int pocket)
        {
            foreach (var (b, p, t) in f.Pocketed)
                if (b == ball) return p == pocket && f.FirstContact[ball] >= t - 1e-4f ? t : float.NaN;
            return float.NaN;
        }
        /// <summary>
        /// None means no observed pair drops straight. NotYet means the drop is later than the
        /// reaction time. TooLate means the drop is under 0.27 s away. Go covers the rest.
        /// </summary>
        public enum Verdict { None, NotYet, TooLate, Go }
        /// <summary>
        /// Only the first seen entry with a real drop time decides the verdict, and target and drop
        /// are set from it even for NotYet and TooLate. With reaction 0.5: a drop at 0.8 gives
        /// NotYet, 0.2 gives TooLate and 0.4 gives Go.
        /// </summary>
        public static Verdict Decide(Forecast f, List<Seen> seen, KunaiSettings s,
            out Seen target, out float drop)
        {
            target = default;
            drop = float.NaN;
            foreach (var t in seen)
            {
                float d = StraightDrop(f, t.ball, t.pocket);
                if (float.IsNaN(d)) continue;
                target = t;
                drop = d;
                if (d > s.reaction) return Verdict.NotYet;
                if (d < 0.27f) return Verdict.TooLate;
                return Verdict.Go;
            }
            return Verdict.None;
        }
        /// <summary>
        /// Walks the forecast steps backwards, from just before the drop toward the earliest step a
        /// kunai thrown now could land on. It returns the first candidate laid across the ball's
        /// path just ahead of it that clears every pocket and passes Fits. It returns false if no
        /// step qualifies.
        /// </summary>
        public static bool Plan(Forecast f, Seen s, float drop, IPoolPhysicsWorld w,
            float r, KunaiSettings set, Func<float> gauss, out KunaiSpot spot)
        {
            spot = default;
            float dt = f.Dt;
            var pocket = w.Pockets[s.pocket];
            float length = set.length;
            // Step count covered by the flight; only steps after this one are tried, since a kunai
            // cannot be there sooner.
            int fromStep = Mathf.CeilToInt(KunaiInterceptor.FlightSeconds / dt);
            // The upper bound keeps st + 1 a valid index for the heading estimate. For example, a
            // drop at 0.405 s with dt 0.01 gives floor(40.5) − 1 = 39.
            int toStep = Mathf.Min(f.Steps - 2, Mathf.FloorToInt(drop / dt) - 1);
            for (int st = toStep; st > fromStep; st--)
            {
                // Time between the kunai landing and step st + 1. With dt 0.01, st 39 and a 0.22 s
                // flight this is 0.18 s. Lower steps only shrink it, so falling under 0.03 s ends
                // the search, while over 0.35 s just skips the step.
                float flyFor = (st + 1) * dt - KunaiInterceptor.FlightSeconds;
                if (flyFor < 0.03f) break;
                if (flyFor > 0.35f) continue;
                var at = f.At(st, s.ball);
                // Spots where the ball is already near the mouth are skipped, leaving room for the
                // kunai outside the pocket.
                if ((at - pocket.Position).magnitude < pocket.mouthRadius + 1.8f * r) continue;
                // Central difference over the neighbouring steps gives the ball's heading at st.
                var fwd = f.At(st + 1, s.ball) - f.At(st - 1, s.ball);
                // The ball is almost still here, so no heading can be taken.
                if (fwd.sqrMagnitude < 1e-10f) continue;
                fwd.Normalize();
                var right = new Vector2(-fwd.y, fwd.x);
                // Sideways offset and skew are normal draws scaled by placementError; with
                // placementError 0 the kunai sits exactly on the path.
                float lateral = gauss() * set.placementError * r * 0.6f;
                float skewDeg = gauss() * 12f * set.placementError;
                // The pommel goes one ball radius plus a length-based margin ahead of the ball, so
                // the blade lies in front of the ball rather than on it.
                var pommel = at + fwd * (r + length * 0.11f + 0.004f) + right * lateral;
                var k = new KunaiSpot(pommel, Rotate(right, skewDeg), length, s.ball, s.pocket);
                bool ok = true;
                foreach (var q in w.Pockets)
                    if (k.Distance(q.Position) < q.mouthRadius + r) ok = false;
                // Fits is checked at fromStep, the step at which the kunai lands.
                if (!ok || !Fits(f, k, fromStep, pocket.Position, w, r)) continue;
                spot = k;
                return true;
            }
            return false;
        }
        /// <summary>
        /// The fraction of lanes out of the pocket that this volley leaves open.
        /// </summary>
        public static float OpenLanes(IPoolPhysicsWorld w, PocketInfo pocket, IReadOnlyList<KunaiSpot> kunai, float r)
        {
            int open = OpenLaneCount(w, pocket, kunai, r, out int lanes);
            // With no lanes on the cloth the result is 1, so the pocket counts as fully open
            // instead of dividing by zero.
            return lanes == 0 ? 1f : open / (float)lanes;
        }
        static int OpenLaneCount(IPoolPhysicsWorld w, PocketInfo pocket,
            IReadOnlyList<KunaiSpot> kunai, float r) => OpenLaneCount(w, pocket, kunai, r, out _);
        /// <summary>
        /// Casts 180 rays at 2° intervals from the pocket centre. A ray is a lane only if its point
        /// mouthRadius + 0.06 out lies more than r inside every table edge. A lane is open if no
        /// on-cloth sample, taken from mouthRadius out to 0.5 in 0.012 steps, is within r of any
        /// kunai.
        /// </summary>
        static int OpenLaneCount(IPoolPhysicsWorld w, PocketInfo pocket,
            IReadOnlyList<KunaiSpot> kunai, float r, out int lanes)
        {
            var t = w.Table;
            bool OnCloth(Vector2 p)
            {
                return p.x > r && p.y > r && p.x < t.length - r && p.y < t.width - r;
            }
            int open = 0;
            lanes = 0;
            for (int i = 0; i < 180; i++)
            {
                float a = i * 2f * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                var start = pocket.Position + dir * (pocket.mouthRadius + 0.06f);
                if (!OnCloth(start)) continue;
                lanes++;
                bool clear = true;
                // Putting clear in the loop condition stops sampling a ray at its first blocked
                // point.
                for (float d = pocket.mouthRadius; d <= 0.5f && clear; d += 0.012f)
                {
                    var p = pocket.Position + dir * d;
                    if (!OnCloth(p)) continue;
                    foreach (var k in kunai)
                        if (k.Distance(p) < r) clear = false;
                }
                if (clear) open++;
            }
            return open;
        }
        /// <summary>
        /// Places the first kunai with Plan, so an empty list means Plan found no spot. With count
        /// clamped to 1–5, it then tries Slots in order until count kunai are placed or the slots
        /// run out, so fewer may come back. Each extra kunai must fit, clear the pockets, keep gap
        /// from the others and leave the required number of lanes open.
        /// </summary>
        public static List<KunaiSpot> PlanVolley(Forecast f, Seen s, float drop, IPoolPhysicsWorld w,
            float r, KunaiSettings set, int count, System.Random rng)
        {
            var kunai = new List<KunaiSpot>();
            Func<float> gauss = () => Gauss(rng);
            if (!Plan(f, s, drop, w, r, set, gauss, out var first)) return kunai;
            kunai.Add(first);
            count = Mathf.Clamp(count, 1, 5);
            if (count == 1) return kunai;
            var pocket = w.Pockets[s.pocket];
            // side is perpendicular to the first kunai, turned to point toward the pocket; across
            // runs along the first kunai.
            var side = new Vector2(first.Dir.y, -first.Dir.x);
            if (Vector2.Dot(pocket.Position - first.Centre, side) < 0f) side = -side;
            var across = new Vector2(-side.y, side.x);
            // Gap between kunai is at least 1.05 ball diameters. For example, gapBalls 1.5 with r
            // 0.028 gives 0.084.
            float gap = Mathf.Max(1.05f, set.gapBalls) * 2f * r;
            float span = set.length + gap;
            int landBy = Mathf.CeilToInt(KunaiInterceptor.FlightSeconds / f.Dt);
            // Required open lanes are the fraction minOpenLanes of the lanes open with only the
            // first kunai, and never fewer than 1. For example, 40 lanes at 0.5 gives 20.
            int lanes = Mathf.Max(1, Mathf.CeilToInt(OpenLaneCount(w, pocket, kunai, r)
                * Mathf.Clamp01(set.minOpenLanes)));
            // One coin flip mirrors every slot's sign, so the volley may appear on either side of
            // the first kunai.
            float flip = rng.NextDouble() < 0.5 ? 1f : -1f;
            foreach (var slot in Slots)
            {
                if (kunai.Count >= count) break;
                float lean = gauss() * set.placementError * r * 0.5f;
                float lift = gauss() * set.placementError * r * 0.5f;
                float skew = gauss() * 0.12f * set.placementError;
                float sign = slot.sign * flip;
                // Each slot sits sign × span along the first kunai and along × span back from the
                // pocket side, plus jitter.
                var pommel = first.Centre + across * (sign * span + lean) - side * (slot.along * span + lift);
                // The blade points across, toward the slot's side, tilted away from the pocket by
                // the slot's skew plus jitter.
                var dir = (across * (sign >= 0f ? 1f : -1f) - side * (slot.skew + skew)).normalized;
                var k = new KunaiSpot(pommel, dir, set.length, s.ball, s.pocket);
                if (!Fits(f, k, landBy, pocket.Position, w, r)) continue;
                if (!ClearOfPockets(k, w, r)) continue;
                if (!Apart(k, kunai, gap)) continue;
                kunai.Add(k);
                // A kunai that would close too many lanes is taken back out, and the next slot is
                // tried.
                if (OpenLaneCount(w, pocket, kunai, r) < lanes) kunai.RemoveAt(kunai.Count - 1);
            }
            return kunai;
        }
        /// <summary>
        /// Uses the same mouth radius + 1.8 r margin that Plan applies to the ball's position.
        /// </summary>
        static bool ClearOfPockets(KunaiSpot k, IPoolPhysicsWorld w, float r)
        {
            foreach (var p in w.Pockets)
                if (k.Distance(p.Position) < p.mouthRadius + 1.8f * r) return false;
            return true;
        }
        /// <summary>
        /// Samples nine points from pommel to tip. The kunai is rejected if any point is within gap
        /// plus a length-based half-thickness of a placed kunai.
        /// </summary>
        static bool Apart(KunaiSpot k, List<KunaiSpot> placed, float gap)
        {
            float thick = k.Length * 0.105f;
            const int steps = 8;
            foreach (var q in placed)
            {
                for (int i = 0; i <= steps; i++)
                {
                    var p = Vector2.Lerp(k.Pommel, k.Tip, i / (float)steps);
                    if (q.Distance(p) - thick < gap) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Each slot is an across offset and a back offset in multiples of span, plus a tilt. The
        /// slots come in mirrored pairs, with the last one straight behind the first kunai.
        /// </summary>
        static readonly (float sign, float along, float skew)[] Slots =
        {
            (1f,  0.35f, 0.45f),
            (-1f, 0.35f, 0.45f),
            (0.5f, 1.05f, 0f),
            (-0.5f, 1.05f, 0f),
            (1.8f, 0.9f, 0.6f),
            (-1.8f, 0.9f, 0.6f),
            (0f,  1.7f, 0f),
        };
        /// <summary>
        /// Both ends must lie at least 0.4 r inside the table. At the landing step, no active ball
        /// may touch the kunai, and no ball other than the target may be nearer the pocket than the
        /// kunai's centre. The balls' current positions are checked as well.
        /// </summary>
        static bool Fits(Forecast f, KunaiSpot k, int land, Vector2 pocket, IPoolPhysicsWorld w, float r)
        {
            var t = w.Table;
            foreach (var end in new[] { k.Pommel, k.Tip })
                if (end.x < r * 0.4f || end.y < r * 0.4f || end.x > t.length - r * 0.4f || end.y > t.width - r * 0.4f)
                    return false;
            float clear = (k.Centre - pocket).magnitude;
            for (int b = 0; b < f.Balls; b++)
            {
                if (!f.ActiveAt(land, b)) continue;
                var at = f.At(land, b);
                if (k.Distance(at) < r + 0.006f) return false;
                if (b != k.Ball && (at - pocket).magnitude < clear) return false;
                var now = w.GetBall(b);
                if (now.IsActive && k.Distance(now.Position) < r + 0.006f) return false;
            }
            return true;
        }
        /// <summary>
        /// Box–Muller standard normal. u = 1 − NextDouble lies in (0, 1], so Log(u) stays finite.
        /// </summary>
        public static float Gauss(System.Random rng)
        {
            double u = 1.0 - rng.NextDouble();
            double v = rng.NextDouble();
            return (float)(Math.Sqrt(-2.0 * Math.Log(u)) * Math.Cos(2.0 * Math.PI * v));
        }
        /// <summary>
        /// Rotates counter-clockwise by the given degrees.
        /// </summary>
        static Vector2 Rotate(Vector2 v, float degrees)
        {
            float a = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }
    }
}
