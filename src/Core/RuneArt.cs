/*
 * Procedural shape masks for runes, a star, an anchor and a compass, plus an integer hash that
 * gives values in [0,1). Each mask takes a point in a local frame where the shape spans about -1
 * to 1 and returns coverage from 0 to 1. A signed edge distance is divided by the pixel size and
 * offset by .5, so the edge fades over about one pixel. Segment-based shapes share
 * SegmentDistance, and AnchorDistance is exposed on its own as a raw distance.
 */
using UnityEngine;

namespace ElteRel.Core
{
    public static class RuneArt
    {
        /// <summary>
        /// Each non-null row lists line segments as groups of four values, x0, y0, x1, y1; the null
        /// row selects the disc-based shape drawn in Glyph.
        /// </summary>
        private static readonly float[][] glyphs =
        {
            new[] { -.4f,-1f,-.4f,1f, -.4f,.3f,.5f,.9f, -.4f,-.2f,.5f,.4f },
            new[] { 0f,-1f,0f,1f, 0f,.2f,-.6f,.9f, 0f,.2f,.6f,.9f },
            new[] { 0f,-1f,.6f,0f, .6f,0f,0f,1f, 0f,1f,-.6f,0f, -.6f,0f,0f,-1f },
            new[] { .5f,.9f,-.4f,0f, -.4f,0f,.5f,-.9f },
            new[] { -.6f,-1f,-.6f,1f, .6f,-1f,.6f,1f, -.6f,.4f,.6f,-.4f },
            null
        };

        public const int GlyphCount = 6;

        public static float Glyph(int index, float x, float y, float stroke, float pixel)
        {
            // Wraps any index into range, including negatives: -1 gives ((-1 % 6) + 6) % 6 = 5,
            // the null glyph.
            index = (index % GlyphCount + GlyphCount) % GlyphCount;
            if (Mathf.Abs(x) > 1.3f || Mathf.Abs(y) > 1.3f) return 0f;
            if (glyphs[index] == null)
            {
                var dist = Mathf.Sqrt(x * x + y * y);
                var aim = Mathf.Sqrt((x - .45f) * (x - .45f) + (y - .25f) * (y - .25f));
                // Positive only inside a disc of radius .95 and outside a circle of radius .75
                // centred at (.45, .25), which carves a crescent.
                return Mathf.Clamp01(Mathf.Min(.95f - dist, aim - .75f) / Mathf.Max(pixel, .0001f) + .5f);
            }
            var s = glyphs[index];
            var best = float.MaxValue;
            // A trailing group of fewer than four values is skipped by this loop condition.
            for (int j = 0; j + 3 < s.Length; j += 4)
                best = Mathf.Min(best, SegmentDistance(x, y, s[j], s[j + 1], s[j + 2], s[j + 3]));
            return Mathf.Clamp01((stroke - best) / Mathf.Max(pixel, .0001f) + .5f);
        }

        public static float Star(float x, float y, float pixel, float inner = .42f)
        {
            var r = Mathf.Sqrt(x * x + y * y);
            if (r > 1.2f) return 0f;
            // Folds the angle into one of five sectors measured from +y. The sector edge gives 1
            // and its middle gives 0, so a point sits straight up and the inner notches sit at
            // radius `inner`.
            var halfWedge = Mathf.Abs(Mathf.Repeat((Mathf.Atan2(y, x) - Mathf.PI * .5f) / (Mathf.PI * 2f / 5f), 1f) - .5f) * 2f;
            return Mathf.Clamp01((Mathf.Lerp(inner, 1f, halfWedge * halfWedge) - r) / Mathf.Max(pixel, .0001f) + .5f);
        }

        /// <summary>
        /// Signed distance to an anchor, negative inside, built as a union (min) of parts; using ax
        /// mirrors the crossbar and flukes across x = 0.
        /// </summary>
        public static float AnchorDistance(float x, float y)
        {
            var ax = Mathf.Abs(x);
            var ring = Mathf.Abs(Mathf.Sqrt(x * x + (y - .74f) * (y - .74f)) - .17f) - .065f;
            var d = Mathf.Min(ring, SegmentDistance(ax, y, 0f, .47f, .46f, .47f) - .07f);
            // A zero-length segment is a point, so this adds a round knob of radius .1 at the
            // crossbar end.
            d = Mathf.Min(d, SegmentDistance(ax, y, .46f, .47f, .46f, .47f) - .1f);
            d = Mathf.Min(d, SegmentDistance(x, y, 0f, .57f, 0f, -.78f) - .085f);
            var ay = y + .12f;
            var angle = Mathf.Atan2(ay, x) * Mathf.Rad2Deg;
            var aRing = Mathf.Abs(Mathf.Sqrt(x * x + ay * ay) - .66f) - .075f;
            // Keeps only the lower arc of the ring of radius .66 centred at (0, -.12), between
            // -162 and -18 degrees.
            if (angle < -18f && angle > -162f) d = Mathf.Min(d, aRing);
            var la = -18f * Mathf.Deg2Rad;
            var lx = .66f * Mathf.Cos(la);
            var ly = .66f * Mathf.Sin(la) - .12f;
            d = Mathf.Min(d, SegmentDistance(ax, y, lx - .02f, ly - .04f, lx + .12f, ly + .3f) - .11f);
            d = Mathf.Min(d, SegmentDistance(ax, y, lx, ly, lx - .2f, ly + .06f) - .08f);
            // An L1 distance, so the tip at (0, -.84) is a diamond.
            d = Mathf.Min(d, Mathf.Abs(x) + Mathf.Abs(y + .84f) - .13f);
            return d;
        }

        public static float Anchor(float x, float y, float pixel)
        {
            if (Mathf.Abs(x) > 1.2f || Mathf.Abs(y) > 1.2f) return 0f;
            return Mathf.Clamp01(-AnchorDistance(x, y) / Mathf.Max(pixel, .0001f) + .5f);
        }

        public static float Compass(float x, float y, float pixel)
        {
            var dist = Mathf.Sqrt(x * x + y * y);
            if (dist > 1.2f) return 0f;
            var angle = Mathf.Atan2(y, x);
            // The power of 14 sharpens the lobes: cardinal is 1 only near 0, 90, 180 and 270
            // degrees, giving rays of length 1, while diagonals reach .62.
            var cardinal = Mathf.Pow(Mathf.Abs(Mathf.Cos(2f * angle)), 14f);
            var diagonal = Mathf.Pow(Mathf.Abs(Mathf.Sin(2f * angle)), 14f);
            var cross = Mathf.Clamp01((Mathf.Max(Mathf.Lerp(.16f, 1f, cardinal), Mathf.Lerp(.16f, .62f, diagonal)) - dist) / Mathf.Max(pixel, .0001f) + .5f);
            var ring = Mathf.Clamp01((.06f - Mathf.Abs(dist - .5f)) / Mathf.Max(pixel, .0001f) + .5f);
            return Mathf.Max(cross, ring * .8f);
        }

        private static float SegmentDistance(float px, float py, float ax, float ay, float bx, float by)
        {
            var dx = bx - ax; var dy = by - ay;
            var len = dx * dx + dy * dy;
            // Clamping t keeps the nearest point on the segment; a zero-length segment falls back
            // to its start point.
            var t = len > 1e-8f ? Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / len) : 0f;
            var ex = px - (ax + dx * t); var ey = py - (ay + dy * t);
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        public static float Hash(int x, int y, int seed = 0)
        {
            // Integer multiplications here wrap around under C#'s default unchecked arithmetic.
            var h = x * 374761393 + y * 668265263 + seed * int.MaxValue;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Keeps the low 24 bits and divides by 2^24, so the result is in [0, 1).
            return ((h ^ (int)((uint)h >> 16)) & 0xffffff) / 16777216f;
        }
    }
}
