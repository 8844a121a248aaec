/*
 * Paints the Garden stage's sprites and floor texture pixel by pixel on first request and keeps
 * each result in a static cache. Each public accessor returns its cached object if present.
 * Variant accessors first fold their index into range with Abs and modulo. Otherwise the accessor
 * calls a Build method, which fills a colour array by compositing shapes back to front with Over
 * and hands it to MakeSprite. Most of these builders average a 2x2 grid of sub-pixel samples in
 * premultiplied alpha. The ground instead becomes a repeating, mipmapped Texture2D made from
 * PeriodicNoise and RuneArt.Hash. ResetStatics empties every cache when play starts, so the next
 * access rebuilds.
 */
using ElteRel.Core;
using UnityEngine;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// Pixel art for the Garden stage: a mottled ground with crystals, a bark log with a curled snag, leaves,
    /// carved pumpkins, glow mushrooms, trees, a table shadow and twinkle stars. These are runtime 2x2
    /// supersampled sprites.
    /// </summary>
    public static class StageArt
    {
        /// <summary>
        /// Cache for BranchSprite. The accessor's truth test uses UnityEngine.Object's bool
        /// conversion, so a null or a destroyed sprite both count as missing and cause a rebuild.
        /// </summary>
        private static Sprite branch;

        /// <summary>
        /// A bark log, 288x64 pixels, pivoted at its left edge. The first tile is the full-width body with
        /// two dark knots; beyond it the log tapers and a darkwood snag curls into a spiral over the end.
        /// </summary>
        public static Sprite BranchSprite => branch ? branch : (branch = BuildBranch());

        /// <summary>
        /// Fills the 288x64 grid by sampling BranchPixel at four points per pixel. Columns 0 to 255
        /// hold the repeating body and columns 256 to 287 hold the tapered tip.
        /// </summary>
        private static Sprite BuildBranch()
        {
            // tile is the body length in pixels, so the remaining w - tile = 32 columns are the
            // tip; ss = 2 gives 2x2 samples per pixel.
            const int w = 288, h = 64, tile = 256, ss = 2;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var sum = Color.clear;
                    for (int sy = 0; sy < ss; sy++)
                        for (int sx = 0; sx < ss; sx++)
                        {
                            // Maps the sample row to v in -1..1 across the log; e.g. the first
                            // sample of row 0 lands at (0 + 0.25) / 64 * 2 - 1 ≈ -0.992.
                            float v = (y + (sy + 0.5f) / ss) / h * 2f - 1f;
                            var c = BranchPixel(x + (sx + 0.5f) / ss, v, tile, h);
                            // Samples are summed premultiplied by alpha, so fully transparent
                            // samples add nothing to the colour and cannot pull edge pixels toward
                            // black.
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= ss * ss;
                    // Un-premultiplies the average. A pixel whose samples are all (nearly)
                    // transparent becomes clear instead of dividing by zero.
                    px[y * w + x] = sum.a > 0.0001f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            // At 64 pixels per unit the sprite is 4.5 units long and 1 unit thick. The 32-pixel
            // right border covers exactly the tip columns, so Unity's sliced or tiled draw modes
            // stretch or repeat only the body and leave the snag intact.
            return MakeSprite("MazeBranch", px, w, h, new Vector2(0f, 0.5f), 64f, new Vector4(0, 0, 32, 0));
        }

        /// <summary>The darkwood snag's centreline: a spiral that winds inward from the log's tip, in the
        /// log's end coordinates.</summary>
        static Vector2[] curl;
        /// <summary>
        /// Builds the 90 points once and keeps them in curl. BranchPixel calls this for every tip
        /// sample, so the cache avoids rebuilding the array each time.
        /// </summary>
        static Vector2[] Curl()
        {
            if (curl != null) return curl;
            const int n = 90;
            var points = new Vector2[n];
            var centre = new Vector2(0.52f, 0.42f);
            // The spiral starts at (0.62, 0) on the log's axis; its offset from the centre is
            // (0.10, -0.42), giving r0 ≈ 0.432 and a0 ≈ -1.34 rad.
            var offset = new Vector2(0.62f, 0.00f) - centre;
            float r0 = offset.magnitude, a0 = Mathf.Atan2(offset.y, offset.x);
            for (int i = 0; i < n; i++)
            {
                float u = i / (n - 1f);
                // The radius shrinks linearly to 18% (≈0.078) while the angle advances 3.1π, about
                // one and a half turns, so the last point lies close to the centre.
                float r = r0 * (1f - 0.82f * u), angle = a0 + u * Mathf.PI * 3.1f;
                points[i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
            }
            return curl = points;
        }

        // fx in pixels along the log (the body up to tile, the tapered end beyond it); v from -1 to 1 across it.
        static Color BranchPixel(float fx, float v, int tile, int h)
        {
            // a is the distance past the body in pixels and is negative on the body. u expresses
            // it in half-heights (32 px), the same scale as v, so distances measured in (u, v) are
            // round on screen.
            float a = fx - tile;
            float u = a / (h * 0.5f);
            // d is the log's half-thickness in v units: about 0.9, with a wobble of up to ±0.08
            // along its length.
            float d = 0.9f + 0.05f * Mathf.Sin(fx / 37f) + 0.03f * Mathf.Sin(fx / 13f);
            // In the tip the thickness falls as (1 - u/0.66)^0.75 and reaches zero at u = 0.66,
            // about 21 pixels past the body; e.g. u = 0.33 scales d by 0.5^0.75 ≈ 0.59.
            if (a > 0f) d *= Mathf.Pow(Mathf.Clamp01(1f - u / 0.66f), 0.75f);
            var col = new Color(0, 0, 0, 0);

            float av = Mathf.Abs(v);
            // The 0.01 floor skips the bark where the taper has pinched to nothing, leaving only
            // the snag there.
            if (d > 0.01f && av < d)
            {
                float n = av / d;
                // rot is the height of a unit circle at the normalised offset n, which shades the
                // log as a cylinder: 1 on its axis and 0 at its silhouette.
                float rot = Mathf.Sqrt(Mathf.Max(0f, 1f - n * n));
                // z is a sine across the log whose phase drifts with fx, so the bark grooves run
                // lengthwise and wander.
                float z = Mathf.Sin(v / d * 7.5f + 0.9f * Mathf.Sin(fx / 23f) + 0.5f * Mathf.Sin(fx / 9.3f));
                var c = Color.Lerp(BarkDark, BarkMid, 0.5f + 0.5f * z);
                if (z < -0.75f) c = Color.Lerp(c, BarkDark * 0.7f, 0.6f); // a deep cut line
                // Lightens more toward the axis and the upper half (v > 0) than the underside.
                c = Color.Lerp(c, BarkLight, Mathf.Clamp01(rot * 0.45f + v * 0.25f) * 0.6f);
                c *= 0.6f + 0.5f * rot;
                if (a <= 0f) // the knots: two dark blotches repeating every tile
                    foreach (var (ri, roff) in new[] { (70f, 0.25f), (190f, -0.3f) })
                    {
                        // Wraps fx - ri into -tile/2..tile/2 so each knot recurs every 256 pixels,
                        // then divides by h*0.32 ≈ 20.5. With dv over 0.2, each knot is an ellipse
                        // about 41 pixels long and 13 pixels thick.
                        float du = (Mathf.Repeat(fx - ri + tile * 0.5f, tile) - tile * 0.5f) / (h * 0.32f);
                        float dv = (v - roff) / 0.2f;
                        float q = Mathf.Sqrt(du * du + dv * dv);
                        if (q < 1f) c = Color.Lerp(c, BarkDark * 0.7f, Mathf.Pow(1f - q, 1.4f) * 0.75f);
                    }
                // Darken toward the edges.
                c = Color.Lerp(c, new Color(0.08f, 0.05f, 0.03f), Mathf.Clamp01((n - 0.8f) / 0.2f) * 0.7f);
                // One v unit is h*0.5 = 32 pixels, so (d - av) * 32 is the distance to the
                // silhouette in pixels, and alpha ramps over the outermost pixel.
                c.a = Mathf.Clamp01((d - av) * h * 0.5f);
                col = c;
            }

            if (a > 0f) // the darkwood snag: nearest point on the spiral, thinning toward its inner end
            {
                // u and v share the same pixel scale here, so p can be compared directly with the
                // spiral points.
                var p = new Vector2(u, v);
                var points = Curl();
                const float S = 9f;
                int bs = 0;
                // The search starts at squared distance S = 9. If no point were nearer than 3, bs
                // would stay 0 and dist would be 3, which exceeds every stroke width, so nothing
                // would be drawn.
                float s2 = S;
                for (int i = 0; i < points.Length; i++)
                {
                    float dd = (p - points[i]).sqrMagnitude;
                    if (dd < s2) { s2 = dd; bs = i; }
                }
                // t is the nearest point's place along the spiral, 0 at the outer start and 1 at
                // the inner end. It sets the stroke half-width from 0.17 down to 0.05.
                float t = bs / (points.Length - 1f);
                float th = Mathf.Lerp(0.17f, 0.05f, t), dist = Mathf.Sqrt(s2);
                if (dist < th)
                {
                    var c = Color.Lerp(BarkMid, BarkLight, 0.35f) * (0.75f + 0.25f * (1f - dist / th));
                    // Uses the same one-pixel edge ramp as the bark, with the shared h*0.5 scale.
                    c.a = Mathf.Clamp01((th - dist) * h * 0.5f);
                    // Composited over the bark, so the snag covers the log where the two overlap.
                    col = Over(col, c);
                }
            }
            return col;
        }

        /// <summary>
        /// Caches for the leaf, twinkle and table-shadow sprites, filled by their accessors and
        /// cleared by ResetStatics.
        /// </summary>
        private static Sprite leaf;
        private static Sprite twinkle;
        private static Sprite tableShadow;

        /// <summary>
        /// A 48x32 leaf, one unit long, pivoted at the middle of its stem end.
        /// </summary>
        public static Sprite LeafSprite => leaf ? leaf : (leaf = BuildLeaf());

        /// <summary>
        /// Uses the same 2x2 premultiplied supersampling as BuildBranch. Each sample starts with
        /// the stem, then composites the blade over it.
        /// </summary>
        private static Sprite BuildLeaf()
        {
            const int lw = 48, lh = 32, ss = 2;
            var px = new Color[lw * lh];
            var light = new Color(0.55f, 0.85f, 0.3f);
            var dark = new Color(0.16f, 0.45f, 0.14f);
            for (int y = 0; y < lh; y++)
                for (int x = 0; x < lw; x++)
                {
                    var sum = Color.clear;
                    for (int sy = 0; sy < ss; sy++)
                        for (int sx = 0; sx < ss; sx++)
                        {
                            // u runs 0..1 from the stem end to the tip; v runs -1..1 across the
                            // leaf.
                            float u = (x + (sx + 0.5f) / ss) / lw;
                            float v = (y + (sy + 0.5f) / ss) / lh * 2f - 1f;
                            var c = Color.clear;
                            if (u < 0.16f && Mathf.Abs(v) < 0.07f) c = new Color(0.32f, 0.36f, 0.14f); // stem
                            // t remaps the blade's span u = 0.12..1 to 0..1, so the blade overlaps
                            // the stem's last 0.04.
                            float t = Mathf.Clamp01((u - 0.12f) / 0.88f);
                            // This is the blade's half-width: a sine bulge skewed toward the stem
                            // by the 0.8 power and nicked by a 7% serration. E.g. at t = 0.5 it is
                            // about 0.82 * sin(π * 0.574)^0.9 ≈ 0.80.
                            float sweep = 0.82f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.8f)), 0.9f)
                                          * (1f - 0.07f * Mathf.Abs(Mathf.Sin(t * 38f)));
                            if (u > 0.12f && Mathf.Abs(v) < sweep)
                            {
                                float margin = Mathf.Abs(v) / Mathf.Max(sweep, 0.001f);
                                var l = Color.Lerp(light, dark, 0.35f + 0.45f * margin + 0.2f * t);
                                // Brightens the upper half and darkens the lower half, so the
                                // blade reads as folded along its midrib.
                                l *= v > 0f ? 1.08f : 0.86f;
                                if (Mathf.Abs(v) < 0.05f) l *= 0.75f; // midrib
                                // Repeating u*7 minus |v|*2.2 gives seven bands that slant back
                                // from the midrib on both sides; these are darkened as side veins.
                                if (Mathf.Abs(Mathf.Repeat(u * 7f - Mathf.Abs(v) * 2.2f, 1f) - 0.5f) < 0.06f) l *= 0.85f;
                                // Darkens the outer 15% of the half-width toward a deep green
                                // edge.
                                l = Color.Lerp(l, new Color(0.06f, 0.2f, 0.05f), Mathf.Clamp01((margin - 0.85f) / 0.15f) * 0.6f);
                                // One v unit is lh*0.5 = 16 pixels, so the alpha ramps over the
                                // blade's outermost pixel.
                                l.a = Mathf.Clamp01((sweep - Mathf.Abs(v)) * lh * 0.5f);
                                c = Over(c, l);
                            }
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= ss * ss;
                    px[y * lw + x] = sum.a > 0.0001f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            return MakeSprite("MazeLeaf", px, lw, lh, new Vector2(0f, 0.5f), lw);
        }

        public static Sprite Twinkle => twinkle ? twinkle : (twinkle = BuildTwinkle());

        private static Sprite BuildTwinkle()
        {
            const int s = 32;
            var px = new Color[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float cx = (x + 0.5f) / s * 2f - 1f, cy = (y + 0.5f) / s * 2f - 1f;
                    // Two crossed bars, each 1/9 of the half-size wide and fading linearly toward
                    // their ends. Squaring a below sharpens the rays; e.g. on the horizontal axis
                    // at cx = 0.5 the bar gives 0.5, so the ray adds 0.25 alpha.
                    float a = Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(cx) * 9f) * (1f - Mathf.Abs(cy)),
                                        Mathf.Clamp01(1f - Mathf.Abs(cy) * 9f) * (1f - Mathf.Abs(cx)));
                    // A round core of radius 1/2.2 ≈ 0.45 is added to the rays and clamped, so the
                    // centre is fully opaque.
                    float dot = Mathf.Clamp01(1f - Mathf.Sqrt(cx * cx + cy * cy) * 2.2f);
                    px[y * s + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a * a + dot));
                }
            // Sampled once per pixel without supersampling, pivoted at the centre, and one unit
            // square.
            return MakeSprite("Twinkle", px, s, s, new Vector2(0.5f, 0.5f), s);
        }

        /// <summary>
        /// A 64x64 soft black square, pivoted at its centre.
        /// </summary>
        public static Sprite TableShadow => tableShadow ? tableShadow : (tableShadow = BuildShadow());

        private static Sprite BuildShadow()
        {
            const int s = 64;
            var px = new Color[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Distance from the square centre block (pixels beyond it).
                    float dx = Mathf.Max(0f, Mathf.Max(28 - x, x - 35));
                    float dy = Mathf.Max(0f, Mathf.Max(28 - y, y - 35));
                    // d is the distance in 28-pixel units, so alpha falls from 0.75 at the centre
                    // block to zero at each edge; e.g. x = 14 on a centre row gives d = 0.5 and
                    // alpha 0.75 * 0.5^1.6 ≈ 0.25.
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / 28f;
                    px[y * s + x] = new Color(0f, 0f, 0f, 0.75f * Mathf.Pow(Mathf.Clamp01(1f - d), 1.6f));
                }
            // Columns and rows 28 to 35 form a flat 8x8 centre. Borders of 28 pixels on all sides
            // make that centre the only stretched region under sliced drawing, so the fall-off
            // keeps its width at any size.
            return MakeSprite("GardenTableShadow", px, s, s, new Vector2(0.5f, 0.5f), s, new Vector4(28, 28, 28, 28));
        }

        /// <summary>
        /// One cache slot per pumpkin variant. Pumpkin folds its index by this length, so the
        /// length sets the count of variants.
        /// </summary>
        static Sprite[] pumpkins = new Sprite[3];
        /// <summary>
        /// Glow colour for the tree's small flower dots.
        /// </summary>
        static readonly Color LeafGlow = new Color(0.4f, 1f, 0.5f);
        /// <summary>
        /// Bark palette shared by the log body and its snag in BranchPixel.
        /// </summary>
        static readonly Color BarkDark = new Color(0.20f, 0.12f, 0.06f);
        static readonly Color BarkMid = new Color(0.40f, 0.26f, 0.13f);
        static readonly Color BarkLight = new Color(0.62f, 0.44f, 0.25f);

        /// <summary>A carved gourd: an orange pumpkin with a glowing face and a green stem. Variant 1 has no
        /// face; variant 2 is lighter and squatter.</summary>
        public static Sprite Pumpkin(int variant)
        {
            // Any int, negative included, folds into 0..2; e.g. -4 gives 4 % 3 = 1, the faceless
            // pumpkin.
            variant = Mathf.Abs(variant) % pumpkins.Length;
            return pumpkins[variant] ? pumpkins[variant] : (pumpkins[variant] = BuildPumpkin(variant));
        }

        private static Sprite BuildPumpkin(int variant)
        {
            bool drawFace = variant != 1, tapered = variant == 2;
            // p scales the vertical sizes of the body, stem and face, making variant 2 squatter.
            float p = tapered ? 0.82f : 1f;
            const int w = 160, h = 136, ss = 2;
            var px = new Color[w * h];
            var body = variant == 2 ? new Color(1f, 0.62f, 0.2f) : new Color(1f, 0.5f, 0.08f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var sum = Color.clear;
                    for (int sy = 0; sy < ss; sy++)
                        for (int sx = 0; sx < ss; sx++)
                        {
                            float u = (x + (sx + 0.5f) / ss) / w * 2f - 1f;
                            // Both u and v divide by w, so they share one scale: u spans -1..1
                            // across the width, and v runs from 0 at the bottom to about 1.7 at
                            // the top.
                            float v = (y + (sy + 0.5f) / ss) / w * 2f;
                            var c = Color.clear;
                            // Shadow under the body.
                            float sh = (u * u) / 0.8f + (v - 0.05f) * (v - 0.05f) / 0.004f;
                            // The ground shadow is a wide, very flat ellipse centred at v = 0.05.
                            if (sh < 1f) c = new Color(0f, 0f, 0f, 0.45f * (1f - sh));
                            // Segments of the body (vertical ellipses).
                            float bcy = 0.42f * p + 0.05f;
                            // Pass 0 draws the two outer segments and pass 1 the three inner ones,
                            // so the inner segments are composited on top.
                            for (int kind = 0; kind < 2; kind++)
                                for (int i = 0; i < 5; i++)
                                {
                                    int off = i - 2; bool outer = Mathf.Abs(off) == 2;
                                    if ((kind == 0) != outer) continue;
                                    float hw = outer ? 0.3f : 0.34f, hh = (outer ? 0.34f : 0.4f) * p;
                                    // Segment centres sit at u = off * 0.25, i.e. -0.5, -0.25, 0,
                                    // 0.25 and 0.5.
                                    float nx = (u - off * 0.25f) / hw, ny = (v - bcy) / hh;
                                    float r = nx * nx + ny * ny;
                                    if (r >= 1f) continue;
                                    float roll = Mathf.Sqrt(1f - r);
                                    // Shading comes from the ellipse's bulge and is brighter
                                    // toward negative nx and positive ny, so the light appears to
                                    // come from the upper left.
                                    float sun = 0.45f + 0.55f * roll - 0.18f * nx + 0.2f * ny;
                                    var s2 = body * sun * (outer ? 0.82f : 1f);
                                    // Darkens toward each segment's rim, reaching 75% of the rind
                                    // colour at r = 1, so the seams between segments read as
                                    // grooves.
                                    s2 = Color.Lerp(s2, new Color(0.45f, 0.14f, 0.02f), Mathf.Clamp01((r - 0.75f) * 3f));
                                    // Alpha ramps over the last 1/40 of r, giving a thin edge.
                                    s2.a = Mathf.Clamp01((1f - r) * 40f);
                                    c = Over(c, s2);
                                }
                            // Stem.
                            float sx2 = u - 0.02f - (v - (bcy + 0.36f * p)) * 0.35f;
                            if (v > bcy + 0.30f * p && v < bcy + 0.52f * p && Mathf.Abs(sx2) < 0.055f)
                                c = Over(c, new Color(0.24f, 0.32f, 0.12f) * (0.8f + 0.4f * (0.055f - Mathf.Abs(sx2)) / 0.055f) + new Color(0, 0, 0, 1));
                            // Draws a thin ring of radius 0.07 beside the stem, keeping only the
                            // part right of u = 0.1.
                            if (Mathf.Abs(Mathf.Sqrt((u - 0.16f) * (u - 0.16f) + (v - (bcy + 0.38f * p)) * (v - (bcy + 0.38f * p))) - 0.07f) < 0.012f && u > 0.1f)
                                c = Over(c, new Color(0.3f, 0.6f, 0.25f));
                            // Face: two eye arcs and a smile.
                            if (drawFace)
                            {
                                float g = 0f;
                                foreach (float ex in new[] { -0.20f, 0.20f })
                                {
                                    float dx = u - ex, dy = v - (bcy + 0.06f * p);
                                    // Each eye is a ring of radius 0.08 and half-width 0.022,
                                    // centred 0.04 below the eye line. Keeping only dy > -0.02
                                    // leaves its upper part, an arch.
                                    if (Mathf.Abs(Mathf.Sqrt(dx * dx + (dy + 0.04f) * (dy + 0.04f)) - 0.08f) < 0.022f && dy > -0.02f) g = 1f;
                                }
                                var munx = u; var muny = v - (bcy - 0.04f * p);
                                // The smile is a ring of radius 0.30 centred 0.20 above the mouth
                                // reference. Only its lower arc passes muny < 0.02, and |munx| <
                                // 0.24 trims its ends.
                                if (Mathf.Abs(Mathf.Sqrt(munx * munx + (muny - 0.20f) * (muny - 0.20f)) - 0.30f) < 0.035f
                                    && muny < 0.02f && Mathf.Abs(munx) < 0.24f) g = 1f;
                                if (g > 0f) c = Over(c, new Color(1f, 0.86f, 0.35f));
                            }
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= ss * ss;
                    px[y * w + x] = sum.a > 0.0001f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            // The pivot sits 4% up from the bottom (about 5.4 pixels, v ≈ 0.068), near the
            // shadow's centre line; the sprite is one unit wide.
            return MakeSprite("Pumpkin" + variant, px, w, h, new Vector2(0.5f, 0.04f), w);
        }

        /// <summary>
        /// One cache slot per mushroom colour set.
        /// </summary>
        static Sprite[] mushrooms = new Sprite[2];
        /// <summary>
        /// Variant 0's three cap colours, in the same order as the caps.
        /// </summary>
        static readonly Color[] CapGlows = { new Color(0.72f, 0.36f, 1f), new Color(0.35f, 0.95f, 0.85f), new Color(1f, 0.48f, 0.8f) };

        /// <summary>Three cap-and-stem toadstools with glowing spores. Colour sets: 0 = violet, teal and pink;
        /// 1 = green, violet and blue.</summary>
        public static Sprite Mushrooms(int variant)
        {
            // Folds any int into 0..1.
            variant = Mathf.Abs(variant) % mushrooms.Length;
            return mushrooms[variant] ? mushrooms[variant] : (mushrooms[variant] = BuildMushrooms(variant));
        }

        private static Sprite BuildMushrooms(int variant)
        {
            const int s = 128, ss = 2;
            var px = new Color[s * s];
            // One glow colour per cap: glow[i] lights caps[i].
            var glow = variant == 1 ? new[] { new Color(0.45f, 1f, 0.55f), new Color(0.78f, 0.42f, 1f), new Color(0.5f, 0.8f, 1f) }
                                    : new[] { CapGlows[0], CapGlows[1], CapGlows[2] };
            // {cap centre fx, fy, radius}
            var caps = new[] { new[] { -0.38f, 0.55f, 0.30f }, new[] { 0.12f, 0.95f, 0.42f }, new[] { 0.50f, 0.42f, 0.24f } };
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    var sum = Color.clear;
                    for (int sy = 0; sy < ss; sy++)
                        for (int sx = 0; sx < ss; sx++)
                        {
                            float u = (x + (sx + 0.5f) / ss) / s * 2f - 1f;
                            // u spans -1..1 across the square texture and v runs 0..2 upward.
                            float v = (y + (sy + 0.5f) / ss) / s * 2f;
                            var c = Color.clear;
                            float sh = u * u / 0.75f + (v - 0.04f) * (v - 0.04f) / 0.006f;
                            if (sh < 1f) c = new Color(0f, 0f, 0f, 0.4f * (1f - sh));
                            // Caps are drawn in array order, each with its glow, stem and dome
                            // composited over everything before it, so later caps overlay earlier
                            // ones.
                            for (int i = 0; i < caps.Length; i++)
                            {
                                float cx = caps[i][0], cy = caps[i][1], rad = caps[i][2];
                                // Spore glow about the cap.
                                float gx = u - cx, gy = v - cy, gr = Mathf.Sqrt(gx * gx + gy * gy * 2f);
                                // The halo's vertical distance is weighted by √2, which flattens
                                // it. Its alpha falls from 0.22 at the cap centre to zero at 1.9
                                // radii.
                                if (gr < rad * 1.9f) c = Over(c, new Color(glow[i].r, glow[i].g, glow[i].b, 0.22f * (1f - gr / (rad * 1.9f))));
                                // Stem under the cap.
                                float stw = rad * 0.28f * (1f + 0.25f * (1f - v / cy));
                                // The stem runs from just above the ground up to the cap centre.
                                // Its half-width is rad*0.28, widened by up to 25% at the base,
                                // and it sways with a sine of the height.
                                if (v > 0.02f && v < cy && Mathf.Abs(u - cx - Mathf.Sin(v * 3f) * 0.03f) < stw)
                                    c = Over(c, new Color(0.9f, 0.84f, 0.95f) * (0.75f + 0.3f * (1f - Mathf.Abs(u - cx) / stw))
                                                        + new Color(0, 0, 0, 1));
                                // Cap dome, darker on its underside.
                                float nx = (u - cx) / rad, ny = (v - cy) / (rad * 0.62f);
                                // The dome is an ellipse 0.62 times as tall as it is wide; the ny
                                // > -0.25 cut flattens its underside.
                                if (ny > -0.25f && nx * nx + ny * ny < 1f)
                                {
                                    float roll = Mathf.Sqrt(Mathf.Max(0f, 1f - nx * nx - ny * ny));
                                    var cc = glow[i] * (0.55f + 0.6f * roll + 0.15f * ny);
                                    // Little toadstool specks.
                                    float speck = 0f;
                                    // Four fixed speck centres in the cap's normalised
                                    // coordinates, each a disc of radius 0.13 with an edge 1/30
                                    // wide.
                                    foreach (var sp in new[] { new[] { -0.4f, 0.3f }, new[] { 0.25f, 0.55f }, new[] { 0.5f, 0.10f }, new[] { -0.05f, 0.05f } })
                                    {
                                        float dd = Mathf.Sqrt((nx - sp[0]) * (nx - sp[0]) + (ny - sp[1]) * (ny - sp[1]));
                                        speck = Mathf.Max(speck, Mathf.Clamp01((0.13f - dd) * 30f));
                                    }
                                    cc = Color.Lerp(cc, new Color(1f, 0.98f, 1f), speck * 0.85f);
                                    // Darkens the band below ny = -0.1 as the cap's underside.
                                    if (ny < -0.1f) cc *= 0.75f;
                                    cc.a = Mathf.Clamp01((1f - (nx * nx + ny * ny)) * 30f);
                                    c = Over(c, cc);
                                }
                            }
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= ss * ss;
                    px[y * s + x] = sum.a > 0.0001f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            // The pivot sits 2% up from the bottom; the sprite is one unit wide.
            return MakeSprite("Mushrooms" + variant, px, s, s, new Vector2(0.5f, 0.02f), s);
        }

        static Sprite[] trees = new Sprite[2];

        /// <summary>A swamp tree: a twisted trunk tapering upward, two dark vine bands running out to the sides,
        /// a lobed canopy and glow flowers and stars across the top. Variant 1 is mirrored.</summary>
        public static Sprite Tree(int variant)
        {
            variant = Mathf.Abs(variant) % trees.Length;
            return trees[variant] ? trees[variant] : (trees[variant] = BuildTree(variant));
        }

        private static Sprite BuildTree(int variant)
        {
            // m = -1 flips u for variant 1, mirroring every shape of the tree.
            float m = variant == 0 ? 1f : -1f;
            const int w = 200, h = 152, ss = 2;
            var px = new Color[w * h];
            var dark = new Color(0.16f, 0.08f, 0.16f);
            var light = new Color(0.26f, 0.13f, 0.24f);
            var canopy = new[] { new Color(0.12f, 0.2f, 0.16f), new Color(0.24f, 0.14f, 0.32f) };
            // Seven round canopy masses {fx, fy, r}.
            var masses = new[] { new[] { 0f, 0.95f, 0.36f }, new[] { -0.32f, 0.82f, 0.26f }, new[] { 0.33f, 0.86f, 0.27f },
                                 new[] { -0.12f, 1.12f, 0.24f }, new[] { 0.2f, 1.10f, 0.22f }, new[] { -0.50f, 0.66f, 0.17f },
                                 new[] { 0.52f, 0.7f, 0.18f } };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var sum = Color.clear;
                    for (int sy = 0; sy < ss; sy++)
                        for (int sx = 0; sx < ss; sx++)
                        {
                            float u = ((x + (sx + 0.5f) / ss) / w * 2f - 1f) * m;
                            // v uses the width's scale, like u, and reaches about 1.52 at the top
                            // row.
                            float v = (y + (sy + 0.5f) / ss) / w * 2f;
                            var c = Color.clear;
                            // Shadow.
                            float sh = u * u / 0.5f + (v - 0.03f) * (v - 0.03f) / 0.004f;
                            if (sh < 1f) c = new Color(0f, 0f, 0f, 0.5f * (1f - sh));
                            // Trunk: narrow body with slow lean wobble, tapering up.
                            float tx = 0.12f * Mathf.Sin(v * 5.2f) + 0.05f * Mathf.Sin(v * 13f);
                            // The trunk's half-width tapers from 0.13 at the ground to 0.05 from v
                            // = 0.9 upward.
                            float th = Mathf.Lerp(0.13f, 0.05f, Mathf.Clamp01(v / 0.9f));
                            float td = Mathf.Abs(u - tx) / th;
                            if (v > 0.02f && v < 0.95f && td < 1f)
                            {
                                // Brighter toward negative u - tx, so the trunk is lit from one
                                // side, which swaps with the mirror.
                                float sun = 0.6f + 0.4f * Mathf.Sqrt(1f - td * td) - 0.2f * (u - tx) / th;
                                var bark = Color.Lerp(dark, light, 0.5f + 0.5f * Mathf.Sin(v * 40f + u * 20f)) * sun;
                                bark.a = Mathf.Clamp01((1f - td) * 12f);
                                c = Over(c, bark);
                            }
                            // Dark vine bands running out from the trunk, one to each side.
                            foreach (var rp in new[] { new[] { 0.05f, 0.52f, -1f }, new[] { 0.02f, 0.66f, 1f } })
                            {
                                // Each entry is {start u, start v, side}. x0 is the distance out
                                // from the start in the band's direction, and only 0..0.45 is
                                // drawn.
                                float rx = rp[0], ry = rp[1], s = rp[2];
                                float x0 = (u - rx) * s;
                                if (x0 < 0f || x0 > 0.45f) continue;
                                // Each band rises 0.55 per unit outward plus a sine wave, and
                                // thins from 0.045 to 0.012 along its length.
                                float cy = ry + x0 * 0.55f + 0.12f * Mathf.Sin(x0 * 9f);
                                float band = Mathf.Lerp(0.045f, 0.012f, x0 / 0.45f);
                                float rd = Mathf.Abs(v - cy) / band;
                                if (rd < 1f) c = Over(c, new Color(0.20f, 0.10f, 0.20f, Mathf.Clamp01((1f - rd) * 8f)));
                            }
                            // Canopy: wobbly round masses, lighter toward their tops.
                            foreach (var ms in masses)
                            {
                                float cx = ms[0], cy = ms[1], r = ms[2];
                                float dx = u - cx, dy = v - cy;
                                // Seven bumps around each mass's rim, phase-shifted by cx so
                                // neighbouring masses do not line up.
                                float wob = 1f + 0.12f * Mathf.Sin(Mathf.Atan2(dy, dx) * 7f + cx * 10f);
                                float d = Mathf.Sqrt(dx * dx + dy * dy) / (r * wob);
                                if (d >= 1f) continue;
                                // Brightness goes from 0.65 at a mass's bottom to 1.15 from 0.4
                                // radii above its centre.
                                var g = Color.Lerp(canopy[0], canopy[1], 0.5f + 0.5f * Mathf.Sin(dx * 30f + dy * 24f)) * (0.65f + 0.5f * Mathf.Clamp01(dy / r + 0.6f));
                                g.a = Mathf.Clamp01((1f - d) * 14f);
                                c = Over(c, g);
                            }
                            // Glow flowers across the top.
                            for (int k = 0; k < 14; k++)
                            {
                                // Each k gives a fixed spot with fx within ±0.55 and fy between
                                // 0.78 and 1.14.
                                float fx = Mathf.Sin(k * 2.39f) * 0.55f;
                                float fy = 0.78f + 0.36f * Mathf.Abs(Mathf.Cos(k * 1.7f));
                                float fd = Mathf.Sqrt((u - fx) * (u - fx) + (v - fy) * (v - fy));
                                // k = 0, 4, 8 and 12 give four gold stars with a soft halo of
                                // radius 0.1; the other ten spots are small green dots.
                                if (k % 4 == 0)
                                {
                                    // Any positive value from RuneArt.Star is used directly as the
                                    // star's alpha.
                                    float star = RuneArt.Star((u - fx) / 0.045f, (v - fy) / 0.045f, 0.02f, 0.42f);
                                    if (star > 0f) c = Over(c, new Color(1f, 0.85f, 0.4f, star));
                                    if (fd < 0.1f) c = Over(c, new Color(1f, 0.8f, 0.35f, 0.25f * (1f - fd / 0.1f)));
                                }
                                else if (fd < 0.03f) c = Over(c, new Color(LeafGlow.r, LeafGlow.g, LeafGlow.b, Mathf.Clamp01((0.03f - fd) * 60f)));
                            }
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= ss * ss;
                    px[y * w + x] = sum.a > 0.0001f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            return MakeSprite("GardenTree" + variant, px, w, h, new Vector2(0.5f, 0.02f), w);
        }

        /// <summary>
        /// Cache for Ground.
        /// </summary>
        private static Texture2D ground;

        /// <summary>The floor: mottled purple and green soil with scattered crystals, built from value noise on
        /// grids that divide the texture, so it tiles seamlessly.</summary>
        public static Texture2D Ground => ground ? ground : (ground = BuildGround());

        /// <summary>
        /// Builds the ground once per pixel, without supersampling, into a 256x256 Color32 array.
        /// </summary>
        static Texture2D BuildGround()
        {
            const int s = 256;
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Three octaves of periodic noise with cell sizes 16, 32 and 64; their weights
                    // sum to 1.
                    float n = PeriodicNoise(x, y, 16, 1) * 0.55f + PeriodicNoise(x, y, 32, 2) * 0.3f + PeriodicNoise(x, y, 64, 3) * 0.15f;
                    // Smoothstep sets the blend: below 0.3 the soil is the purple tone, above 0.7
                    // the green one.
                    var baseCol = Color.Lerp(new Color(0.10f, 0.06f, 0.14f), new Color(0.08f, 0.15f, 0.10f), Mathf.SmoothStep(0.3f, 0.7f, n));
                    // For noise in 0..1, this scales brightness between 0.85 and 1.15 using a
                    // single coarse 128-pixel octave.
                    baseCol *= 0.85f + 0.3f * PeriodicNoise(x, y, 128, 4);
                    // Scattered quartz crystals.
                    int cell = x / 16, gy = y / 16;
                    // A cell gets a crystal when its hash falls below 0.18.
                    if (RuneArt.Hash(cell % 16, gy % 16, 9) < 0.18f)
                    {
                        // Each crystal is centred in its cell with a radius of 2.2 pixels, well
                        // inside the 8 pixels to the cell edge, so crystals never cross the
                        // texture's wrap edge.
                        float cx = (cell + 0.5f) * 16f, cy = (gy + 0.5f) * 16f;
                        float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                        // A second hash, with seed 2, picks violet or green per cell.
                        if (d < 2.2f) baseCol = Color.Lerp(baseCol, RuneArt.Hash(cell, gy, 2) < 0.5f ? new Color(0.75f, 0.6f, 1f) : new Color(0.6f, 1f, 0.7f), 0.7f * (1f - d / 2.2f));
                    }
                    baseCol.a = 1f;
                    px[y * s + x] = baseCol;
                }
            // Mipmapped with Repeat wrap, so the texture tiles across the floor.
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, true) { name = "GardenGround", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            tex.SetPixels32(px);
            // Apply(true, true) generates the mip levels and drops the CPU-side copy, making the
            // texture non-readable afterwards.
            tex.Apply(true, true);
            return tex;
        }

        // Bilinear value noise over a grid that divides the texture: 0..1.
        static float PeriodicNoise(int x, int y, int cell, int seed)
        {
            // n is the lattice size per side. cell must divide 256, as the callers' 16, 32, 64 and
            // 128 do, for the wrap to be exact.
            int n = 256 / cell;
            float gx = (float)x / cell, gy = (float)y / cell;
            int x0 = Mathf.FloorToInt(gx), y0 = Mathf.FloorToInt(gy);
            float tx = gx - x0, ty = gy - y0;
            tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty); // smoothstep
            // Lattice indices wrap modulo n, so the point past the last cell is the first one;
            // e.g. cell = 16, x = 250 gives gx = 15.625, x0 = 15, and x0 + 1 = 16 wraps to 0,
            // matching x = 0.
            float a = RuneArt.Hash(x0 % n, y0 % n, seed), b = RuneArt.Hash((x0 + 1) % n, y0 % n, seed);
            float c = RuneArt.Hash(x0 % n, (y0 + 1) % n, seed), d = RuneArt.Hash((x0 + 1) % n, (y0 + 1) % n, seed);
            // Blends the four corner hashes, first across x and then across y.
            return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
        }

        /// <summary>
        /// Straight-alpha "over" compositing: the result colour is the alpha-weighted mix divided
        /// by the combined alpha.
        /// </summary>
        static Color Over(Color under, Color top)
        {
            // E.g. top alpha 0.5 over an opaque under gives a = 0.5 + 1 * 0.5 = 1, and the colour
            // is the even mix of the two.
            float a = top.a + under.a * (1f - top.a);
            // Returns clear when both layers are nearly transparent, avoiding a division by almost
            // zero.
            if (a <= 1e-5f) return Color.clear;
            var c = (top * top.a + under * under.a * (1f - top.a)) / a;
            c.a = a;
            return c;
        }

        static Sprite MakeSprite(string name, Color[] px, int w, int h, Vector2 pivot,
                                 float ppu, Vector4 border = default)
        {
            // No mipmaps, and Clamp wrap so bilinear filtering does not bleed colour in from the
            // opposite edge.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            tex.SetPixels(px);
            // Uploads without mipmaps and drops the readable CPU copy.
            tex.Apply(false, true);
            // A FullRect mesh with the given border; ppu sets the size in world units as w/ppu by
            // h/ppu.
            var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, ppu, 0, SpriteMeshType.FullRect, border);
            sprite.name = name;
            // DontSave keeps the generated texture and sprite out of saved scenes and exempts them
            // from unloading of unused assets.
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        /// <summary>
        /// SubsystemRegistration runs each time play starts, before the first scene loads. With
        /// domain reload disabled, the statics would otherwise carry references over from the
        /// previous session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Null fields make each accessor rebuild on its next use.
            leaf = tableShadow = twinkle = branch = null;
            curl = null;
            // The arrays are recreated with the same lengths as their declarations, since those
            // lengths set the variant counts.
            pumpkins = new Sprite[3];
            mushrooms = new Sprite[2];
            trees = new Sprite[2];
            ground = null;
        }
    }
}
