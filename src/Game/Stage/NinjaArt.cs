/*
 * Paints the stage art on the CPU: a night backdrop fitted to the table, a tiling cloth texture, a
 * nine-sliced cloth border, and small sprites for a kunai, its shadow, a crest and a stone
 * lantern. Each asset is built on first access, pixel by pixel, then cached in a static field and
 * handed back on later calls. Panorama is the only one that takes inputs, and it rebuilds only
 * when the rectangle worked out from table length, width and rail changes. The public layout
 * helpers use the same world coordinates as the painted backdrop (x along the table length, y
 * across its width), so other code can line up with its moon and margins. The crest and lantern go
 * through one shared 2×2 supersampling rasteriser, and the kunai uses its own copy of that loop.
 */
using System.Collections.Generic;
using ElteRel.Core;
using UnityEngine;

namespace ElteRel.Game.Stage
{
    public static class NinjaArt
    {
        /// <summary>
        /// Shared palette for the backdrop, cloth, border and emblems; Lantern also colours the lit
        /// windows in the panorama.
        /// </summary>
        public static readonly Color Midnight = new Color(0.03f, 0.05f, 0.12f);
        public static readonly Color Navy = new Color(0.05f, 0.09f, 0.22f);
        public static readonly Color Ink = new Color(0.02f, 0.022f, 0.03f);
        public static readonly Color Gunmetal = new Color(0.20f, 0.215f, 0.235f);
        public static readonly Color Silver = new Color(0.80f, 0.82f, 0.86f);
        public static readonly Color Lantern = new Color(1.00f, 0.70f, 0.35f);

        /// <summary>
        /// panorama is stored along with panoramaRect, the rectangle it was painted for, so a call
        /// with the same table geometry returns the cached texture.
        /// </summary>
        static Texture2D panorama;
        static Texture2D carpetField;
        static Rect panoramaRect;
        /// <summary>
        /// World-unit radius of the moon disc; the sky glow also starts to fall off from this
        /// radius.
        /// </summary>
        public const float MoonRadius = 0.17f;
        /// <summary>
        /// Matches the kunai texture, which is 64 pixels tall by 256 wide (64/256 = 0.25).
        /// </summary>
        public const float KunaiAspect = 0.25f;

        /// <summary>
        /// Runs before the first scene loads, so each cache starts empty even when statics survive
        /// between play sessions; clearing panoramaRect makes the next Panorama call repaint.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            carpetField = null;
            panorama = null;
            kunaiShadow = null;
            kunai = null;
            lantern = null;
            crest = null;
            carpetBorder = null;
            panoramaRect = default(Rect);
        }

        /// <summary>
        /// The horizon sits a quarter of the way across the table; a width of 2 puts it at y = 0.5.
        /// </summary>
        public static float HorizonY(float tableWidth) { return tableWidth * 0.25f; }
        /// <summary>
        /// A negative side picks the margin 0.3 beyond the left rail, and any other value picks the
        /// right one; with length 4 and rail 0.2 that gives -0.5 or 4.5.
        /// </summary>
        public static float MarginX(float side, float length, float rail)
        {
            return side < 0f ? -rail - 0.3f : length + rail + 0.3f;
        }
        /// <summary>
        /// The moon hangs over the left margin at 84% of the table width, the same x as the left
        /// group of buildings.
        /// </summary>
        public static Vector2 MoonCentre(float length, float width, float rail)
        {
            return new Vector2(MarginX(-1f, length, rail), width * 0.84f);
        }
        /// <summary>
        /// The backdrop reaches 1.9 past the rails at each end and 1.2 above and below; with length
        /// 4, width 2 and rail 0.2 it spans x -2.1..6.1 and y -1.4..3.4, which is 8.2 by 4.8.
        /// </summary>
        public static Rect PanoramaRect(float length, float width, float rail)
        {
            return Rect.MinMaxRect(-rail - 1.9f, -rail - 1.2f, length + rail + 1.9f, width + rail + 1.2f);
        }

        /// <summary>
        /// One pagoda in the skyline: cx is its centre x, half its half-width, eave the height of
        /// its lowest roof base, rise the roof height, and tiers the number of stacked roofs.
        /// Top(x) returns the silhouette height at x, or negative infinity where nothing covers x.
        /// </summary>
        struct Building
        {
            public float cx, half, eave, rise;
            public int tiers;
            public float Top(float x)
            {
                var best = float.NegativeInfinity;
                var level = eave;
                var span = half;
                var thick = rise;
                // A tiers value of zero or less is drawn as one tier. Each tier has a wall out to
                // 72% of its span, up to its level, with a roof on top. The next tier starts above
                // that roof plus a gap of 0.55·rise, is 0.78 times as wide and has a roof 0.92
                // times as thick; with rise 0.065 the second level is eave + 0.10075.
                for (int t = 0; t < Mathf.Max(1, tiers); t++)
                {
                    if (Mathf.Abs(x - cx) < span * 0.72f) best = Mathf.Max(best, level);
                    best = Mathf.Max(best, Roof(x, cx, span, level, thick));
                    level += thick + rise * 0.55f;
                    span *= 0.78f;
                    thick *= 0.92f;
                }
                // Buildings with more than one tier get a spire 0.008 either side of the centre,
                // reaching 0.6·rise above the level past the top tier.
                if (tiers > 1 && Mathf.Abs(x - cx) < 0.008f) best = Mathf.Max(best, level + rise * 0.6f);
                return best;
            }
        }

        // Pagoda roof silhouette: a wide eave curving up to a peak.
        static float Roof(float x, float cx, float halfWidth, float eave, float rise)
        {
            // t is the distance from the centre as a fraction of the half-width. Anything beyond
            // the half-width returns negative infinity, so that x is left to other buildings.
            var t = Mathf.Abs(x - cx) / halfWidth;
            if (t > 1f) return float.NegativeInfinity;
            var curve = eave + rise * Mathf.Pow(1f - t, 1.8f);
            // eaves flare up very slightly at the corners
            var flare = rise * 0.30f * Mathf.SmoothStep(0.8f, 1f, t);
            // the finial and the ridge
            var ridge = t < 0.16f ? rise * 0.12f : 0f;
            // At the centre (t = 0) the curve gives eave + rise, the ridge adds 0.12·rise and the
            // flare adds nothing, so the peak is eave + 1.12·rise; at the rim (t = 1) the flare
            // lifts the corner to eave + 0.30·rise.
            return curve + flare + ridge;
        }


        /// <summary>
        /// The height of the highest building covering x. It is negative infinity for an empty
        /// layer or a gap, so the caller's y &lt; top test fails and the sky shows through.
        /// </summary>
        static float Skyline(List<Building> layer, float x)
        {
            var top = float.NegativeInfinity;
            foreach (var b in layer) top = Mathf.Max(top, b.Top(x));
            return top;
        }

        /// <summary>
        /// Rows run from the bottom up, in the same world units as the table. The loop paints back
        /// to front: sky, stars, haze, moon, the three building layers, horizon mist, then the
        /// courtyard and the bamboo fence, with later layers overwriting earlier ones.
        /// </summary>
        public static Texture2D Panorama(float length, float width, float rail)
        {
            var rect = PanoramaRect(length, width, rail);
            // Unity's boolean check on the texture is also false for a destroyed texture, which
            // then forces a repaint.
            if (panorama && rect == panoramaRect) return panorama;
            panoramaRect = rect;
            const int W = 1024;
            // The height comes from the rectangle's aspect ratio and px is world units per pixel;
            // an 8.2×4.8 rectangle gives H = round(599.4) = 599 and px ≈ 0.008.
            int H = Mathf.RoundToInt(W * rect.height / rect.width);
            var px = rect.width / W;
            var horizonY = HorizonY(width);
            var moon = MoonCentre(length, width, rail);
            var span = length;
            var far = new List<Building>();
            var mid = new List<Building>();
            var near = new List<Building>();
            // A fixed seed gives the same skyline on every build. Rnd draws in a fixed order, so
            // adding or reordering a building shifts every building generated after it.
            var rng = new System.Random(5);
            float Rnd(float a, float b) { return a + (b - a) * (float)rng.NextDouble(); }
            // The left margin (s = -1) is filled first. Each side gets five far buildings and two
            // near halls; the mid layer gets three buildings on the left and two on the right.
            foreach (var s in new[] { -1f, 1f })
            {
                var cx = MarginX(s, span, rail);
                foreach (var o in new[] { -0.42f, -0.20f, 0.04f, 0.26f, 0.50f })
                    far.Add(new Building { cx = cx + o + Rnd(-0.03f, 0.03f), half = Rnd(0.11f, 0.15f), eave = horizonY + Rnd(0.36f, 0.48f), rise = Rnd(0.06f, 0.08f), tiers = 1 });
                foreach (var o in s > 0f ? new[] { -0.30f, 0.30f } : new[] { -0.28f, 0.02f, 0.30f })
                    mid.Add(new Building { cx = cx + o + Rnd(-0.03f, 0.03f), half = Rnd(0.14f, 0.19f), eave = horizonY + Rnd(0.17f, 0.25f), rise = Rnd(0.08f, 0.10f), tiers = 1 });
                foreach (var o in new[] { -0.20f, 0.22f })
                    near.Add(new Building { cx = cx + o + Rnd(-0.02f, 0.02f), half = Rnd(0.20f, 0.25f), eave = horizonY + Rnd(0.0f, 0.04f), rise = Rnd(0.10f, 0.12f), tiers = 1 });
            }
            // A five-tier pagoda centred on the right margin with fixed sizes; it draws nothing
            // from rng, so it leaves the random buildings unchanged.
            mid.Add(new Building { cx = MarginX(1f, span, rail), half = 0.19f, eave = horizonY + 0.16f, rise = 0.065f, tiers = 5 });

            var pixels = new Color[W * H];
            for (int row = 0; row < H; row++)
            {
                // Samples are taken at pixel centres; row 0 is the bottom row of the texture, at
                // rect.yMin.
                var y = rect.yMin + (row + 0.5f) * px;
                for (int col = 0; col < W; col++)
                {
                    var x = rect.xMin + (col + 0.5f) * px;

                    // Sky: faint, low contrast, brightening towards the moon.
                    var u = Mathf.Clamp01((y - horizonY) / (rect.yMax - horizonY));
                    var sky = Color.Lerp(new Color(0.06f, 0.10f, 0.22f), new Color(0.012f, 0.018f, 0.045f), Mathf.Pow(u, 0.7f));
                    var mp = new Vector2(x, y) - moon;
                    float mm = mp.magnitude;
                    // The glow is at full strength inside the moon's radius and drops by a factor
                    // of e for every 0.35 units beyond its edge.
                    sky += new Color(0.12f, 0.15f, 0.24f) * Mathf.Exp(-Mathf.Max(0f, mm - MoonRadius) / 0.35f);

                    // scattered stars, kept clear of the moon
                    var strataX = Mathf.FloorToInt(x / 0.12f); var strataY = Mathf.FloorToInt(y / 0.12f);
                    if (RuneArt.Hash(strataX, strataY, 41) < 0.35f && mm > 0.374f)
                    {
                        var cx2 = (strataX + 0.15f + 0.7f * RuneArt.Hash(strataX, strataY, 42)) * 0.12f;
                        var cy2 = (strataY + 0.15f + 0.7f * RuneArt.Hash(strataX, strataY, 43)) * 0.12f;
                        var d = new Vector2(x - cx2, y - cy2).magnitude;
                        sky = Color.Lerp(sky, new Color(0.85f, 0.88f, 1f), Mathf.Clamp01(1f - d / (px * 1.3f)) * (0.35f + 0.5f * RuneArt.Hash(strataX, strataY, 44)));
                    }

                    // a thin veil of haze over the deep blue where the horizon lifts
                    var haze = Mathf.PerlinNoise(x * 1.6f + 3f, y * 7.0f) * Mathf.PerlinNoise(x * 0.5f, y * 2.2f + 9f);
                    // The haze fades in over the first third of the sky above the horizon (u·3 is
                    // clamped to 1) and tints by at most 35%.
                    sky = Color.Lerp(sky, new Color(0.16f, 0.20f, 0.32f), Mathf.SmoothStep(0.28f, 0.50f, haze) * 0.35f * Mathf.Clamp01(u * 3f));

                    // The extra pixel lets the edge pixels of the disc through the test. cover is
                    // 1 well inside the disc and 0.5 exactly on the radius, and it reaches 0 half
                    // a pixel outside, which anti-aliases the rim.
                    if (mm < MoonRadius + px)
                    {
                        // The moon: a worn disc with dark mare, not a flat circle.
                        var mu = (new Vector2(x, y) - moon) / MoonRadius;
                        var mare = Mathf.PerlinNoise(mu.x * 2.2f + 5f, mu.y * 2.2f + 1f) * 0.6f + Mathf.PerlinNoise(mu.x * 6f, mu.y * 6f) * 0.4f;
                        var globe = Mathf.Sqrt(Mathf.Max(0f, 1f - mu.sqrMagnitude));
                        var disc = Color.Lerp(new Color(0.72f, 0.76f, 0.84f), new Color(0.95f, 0.96f, 0.98f), Mathf.SmoothStep(0.35f, 0.65f, mare)) * (0.82f + 0.18f * globe);
                        var cover = Mathf.Clamp01((MoonRadius - mm) / px + 0.5f);
                        // Thick haze dims the disc by up to 45%, so the moon looks veiled where
                        // the haze pattern is strong.
                        sky = Color.Lerp(sky, disc, cover * (1f - 0.45f * Mathf.SmoothStep(0.3f, 0.5f, haze)));
                    }

                    // Houses break the horizon.
                    var top = Skyline(far, x);
                    // The far layer is translucent: it keeps 25% of the sky colour, so stars and
                    // glow still show faintly through it.
                    if (y < top) sky = Color.Lerp(new Color(0.08f, 0.11f, 0.20f), sky, 0.25f);

                    top = Skyline(mid, x);
                    // Mid buildings are opaque and overwrite the far layer wherever both cover a
                    // pixel.
                    if (y < top)
                    {
                        sky = new Color(0.04f, 0.055f, 0.10f);
                        // a hairline of silver along the eaves on the moon's side
                        if (top - y < 0.006f && x < moon.x + 3f) sky = new Color(0.25f, 0.30f, 0.42f);
                        // a few lit windows
                        var wx = Mathf.FloorToInt(x / 0.07f); var wy = Mathf.FloorToInt((y - horizonY) / 0.07f);
                        if (y > horizonY + 0.02f && top - y > 0.05f && RuneArt.Hash(wx, wy, 51) < 0.12f)
                        {
                            var fx = Mathf.Repeat(x / 0.07f, 1f); var fy = Mathf.Repeat((y - horizonY) / 0.07f, 1f);
                            if (fx > 0.3f && fx < 0.7f && fy > 0.3f && fy < 0.75f) sky = Lantern * 0.75f;
                        }
                    }

                    // the near halls in silhouette, with a lit ridge and dark ribs
                    top = Skyline(near, x);
                    // The near halls are drawn last, so they overwrite both other layers.
                    if (y < top)
                    {
                        float d = top - y;
                        sky = new Color(0.018f, 0.022f, 0.035f);
                        // The ridge line is full strength on the moon's half of the table and 60%
                        // on the other half. Below it, vertical ribs every 0.022 units, 12% of
                        // that period wide, run down to 0.12 under the roofline.
                        if (d < 0.008f) sky = new Color(0.32f, 0.37f, 0.50f) * (x < span * 0.5f ? 1f : 0.6f);
                        else if (d < 0.12f && Mathf.Repeat(x / 0.022f, 1f) < 0.12f) sky = new Color(0.04f, 0.05f, 0.075f);
                    }

                    // mist along the horizon
                    var fog = Mathf.Exp(-Mathf.Abs(y - horizonY) / 0.08f) * (0.6f + 0.4f * Mathf.PerlinNoise(x * 3f, 4f));
                    sky = Color.Lerp(sky, new Color(0.18f, 0.22f, 0.34f), fog * 0.4f);

                    // Below the horizon: the paved courtyard.
                    if (y < horizonY - 0.02f)
                    {
                        // one slab per cell in staggered rows, so each has its own light
                        var stepx = x / 0.20f; var stepy = y / 0.14f;
                        var cellY = Mathf.Floor(stepy);
                        var betweenX = Mathf.Abs(Mathf.Repeat(stepx + cellY * 0.5f, 1f) - 0.5f);
                        var betweenY = Mathf.Abs(Mathf.Repeat(stepy, 1f) - 0.5f);
                        var bevel = 0.75f + 0.25f * Mathf.PerlinNoise(x * 9f, y * 9f) + 0.1f * (RuneArt.Hash(Mathf.FloorToInt(stepx + cellY * 0.5f), (int)cellY, 61) - 0.5f);
                        sky = new Color(0.05f, 0.06f, 0.09f) * bevel;
                        if (betweenX > 0.47f || betweenY > 0.46f) sky = new Color(0.015f, 0.018f, 0.025f);
                    }

                    // Bamboo fencing beyond each end of the table, in silhouette.
                    var railLine = x < span * 0.5f ? -rail - 0.62f : span + rail + 0.62f;
                    var railSign = x < span * 0.5f ? 1f : -1f;
                    var ry = (x - railLine) * railSign;
                    if (ry > -0.10f && ry < 0.24f && y < width * 0.78f)
                    {
                        // lean shifts the slat boundaries as y rises, so the stalks tilt. Slats
                        // are 0.06 wide, vy is the position across a slat, and the stalk fills the
                        // middle 26% of it.
                        var lean = (y + rail) * 0.05f;
                        var wy = (ry - lean) / 0.06f; var slat = Mathf.FloorToInt(wy);
                        var vy = wy - slat;
                        // each stalk ends at its own height
                        var end = width * (0.45f + 0.30f * RuneArt.Hash(slat, 9, 73));
                        // Joints repeat every 0.15 units up each stalk, with a different phase per
                        // slat.
                        var joint = y / 0.15f + RuneArt.Hash(slat, 4, 72);
                        if (Mathf.Abs(vy - 0.5f) < 0.13f && y < end)
                        {
                            sky = new Color(0.025f, 0.04f, 0.04f);
                            if (Mathf.Abs(vy - 0.42f) < 0.04f) sky = new Color(0.07f, 0.10f, 0.12f);
                            if (Mathf.Repeat(joint, 1f) < 0.05f) sky = new Color(0.09f, 0.12f, 0.13f);
                        }

                        // leaves near the top, one per joint, alternating sides
                        var along = Mathf.Repeat(joint, 1f) * 0.15f;
                        var flip = Mathf.FloorToInt(joint) % 2 == 0 ? 1f : -1f;
                        var side = (vy - 0.5f) * 0.06f * flip;
                        var back = 0.075f - along;
                        var leafU = side * 0.8f + back * 0.6f;
                        var leafV = Mathf.Abs(-side * 0.6f + back * 0.8f);
                        if (y > end * 0.55f && y < end + 0.04f && leafU > 0.005f && leafU < 0.075f && leafV < 0.007f * (1f - leafU / 0.075f) + 0.0015f)
                            sky = new Color(0.02f, 0.045f, 0.04f);
                    }

                    // Multiplying a Unity Color by a float also scales its alpha, so alpha is set
                    // back to opaque here.
                    sky.a = 1f;
                    pixels[row * W + col] = sky;
                }
            }
            // The old texture is destroyed before it is replaced; this line is only reached when
            // the rectangle has changed.
            if (panorama) Object.Destroy(panorama);
            panorama = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "NinjaNightPanorama", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            panorama.SetPixels(pixels);
            // This builds the mipmaps and drops the CPU copy; the texture can't be read back
            // afterwards.
            panorama.Apply(true, true);
            return panorama;
        }

        // ---- the cloth ------------------------------------------------------

        public static Texture2D CarpetField
        {
            get
            {
                // The cloth takes no parameters, so it is painted only once.
                if (carpetField) return carpetField;
                const int S = 256;
                // hex ≈ 55.43 px is the row height of a triangular lattice with 64-pixel sides
                // (S/4 · √3/2).
                float hex = S / 4f * Mathf.Sqrt(3f) * 0.5f;
                var pixels = new Color32[S * S];
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        // coarse weave in the ground, a finer cross-hatch on top
                        float th = 0.88f + 0.14f * Mathf.PerlinNoise(x * 0.9f, y * 0.9f) + 0.05f * Mathf.PerlinNoise(x * 0.12f, y * 0.12f);
                        var col = Navy * 0.95f * th;
                        // pitch stretches y so that a whole number of rows fits the tile.
                        // round(256/55.43) = 5 rows, so at y = 256 pitch is exactly 5·hex and the
                        // rows repeat without a seam top to bottom.
                        float pitch = y * (Mathf.Round(S / hex) * hex / S);
                        float q = Mathf.Abs(Mathf.Repeat(pitch, hex) - hex * 0.5f);
                        float qu = x * 0.5f + pitch * 0.8660254f, qv = -x * 0.5f + pitch * 0.8660254f;
                        // q, qu and qv measure distance to the lattice lines in three directions,
                        // 60° apart. The largest of the three marks where a line is, and lattice
                        // goes dark about 1.2 px from it.
                        float qRhombus = Mathf.Max(q, Mathf.Max(Mathf.Abs(Mathf.Repeat(qu, hex) - hex * 0.5f), Mathf.Abs(Mathf.Repeat(qv, hex) - hex * 0.5f)));
                        float lX = Mathf.Abs(Mathf.Repeat(x, 32f) - 16f);
                        float lU = Mathf.Abs(Mathf.Repeat(x * 0.5f + pitch * 0.8660254f * 0.5773503f * 1.7320508f * 0.5f, 32f) - 16f);
                        float lV = Mathf.Abs(Mathf.Repeat(-x * 0.5f + pitch * 0.8660254f * 0.5773503f * 1.7320508f * 0.5f, 32f) - 16f);
                        // The second term adds a finer set of lines on a 32-pixel period at 65%
                        // strength on top of the coarse lattice.
                        float lattice = Mathf.Max(Mathf.Clamp01((qRhombus - (hex * 0.5f - 1.2f)) * 1.2f), 0.65f * Mathf.Clamp01((Mathf.Max(lX, Mathf.Max(lU, lV)) - 15.2f) * 1.2f));
                        col = Color.Lerp(col, Ink * th, lattice);
                        // a brighter stud at each knot of the hex centre-lines,
                        // on a half-column stagger
                        float hQx = Mathf.Repeat(x + (Mathf.FloorToInt(pitch / hex) % 2) * 64f * 0.5f, 64f) - 32f;
                        float hQz = Mathf.Repeat(pitch + hex * 0.5f, hex) - hex * 0.5f;
                        float studs = Mathf.Clamp01(2.2f - Mathf.Sqrt(hQx * hQx + hQz * hQz));
                        if ((Mathf.FloorToInt(x / 64f) + Mathf.FloorToInt(pitch / hex)) % 2 == 0)
                            col = Color.Lerp(col, Silver * 0.80f * th, studs);
                        col.a = 1f;
                        pixels[y * S + x] = col;
                    }
                // Repeat wrapping lets the tile cover the whole cloth.
                carpetField = new Texture2D(S, S, TextureFormat.RGBA32, true) { name = "NinjaCarpet", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
                carpetField.SetPixels32(pixels);
                carpetField.Apply(true, true);
                return carpetField;
            }
        }

        static Sprite carpetBorder;

        public static Sprite CarpetBorder
        {
            get
            {
                if (carpetBorder) return carpetBorder;
                const int S = 256;
                var pixels = new Color[S * S];
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        // These are the distances to each of the four edges of the tile. The
                        // nearest edge picks which band a pixel falls in, and across is the
                        // coordinate along that edge: y for the left and right edges, x for the
                        // top and bottom.
                        float inFromEdge = x; float toTop = S - 1 - x; float inFromSide = y; float toSide = S - 1 - y;
                        float nearest = Mathf.Min(Mathf.Min(inFromEdge, toTop), Mathf.Min(inFromSide, toSide));
                        float across = nearest == inFromEdge || nearest == toTop ? y : x;
                        float th = 0.88f + 0.14f * Mathf.PerlinNoise(x * 0.9f, y * 0.9f);
                        // Pixels 72 or more from every edge are left clear; this matches the
                        // 72-pixel nine-slice border below, so the stretched centre is empty.
                        if (nearest >= 72f) { pixels[y * S + x] = Color.clear; continue; }

                        Color col;
                        // Bands from the outside in: ink 0–6, silver 6–8, rosettes 8–58, silver
                        // 58–60, navy 60–66, ink 66–72.
                        if (nearest < 6f) col = Ink * th;              // ground out at the very edge
                        else if (nearest < 8f) col = Silver * 0.7f * th;
                        else if (nearest < 58f)
                        {
                            col = Ink * 1.1f * th;
                            float d = nearest - 8f;
                            // rosettes of concentric rings along the band
                            float bandIndex = Mathf.Floor(d / 8f);
                            float wTan = Mathf.Repeat(across + (bandIndex % 2f) * 16f, 32f) - 16f;
                            float wRad = d - bandIndex * 16f * 0.5f;
                            float wg = Mathf.Sqrt(wTan * wTan + wRad * wRad);
                            if (wg < 16f)
                            {
                                float k = Mathf.Abs(Mathf.Repeat(wg, 4.571429f) - 2.2857144f);
                                col = Navy * 1.15f * th;
                                if (k > 1.1857144f) col = Silver * 0.62f * th;
                            }
                        }
                        else if (nearest < 60f) col = Silver * 0.7f * th; // banding line
                        else if (nearest < 66f) col = Navy * 0.8f * th;
                        else col = Ink * th;

                        // medallions in the four corners, each with a diamond ring
                        var corners = new[] { new Vector2(36f, 36f), new Vector2(220f, 36f), new Vector2(36f, 220f), new Vector2(220f, 220f) };
                        foreach (var corner in corners)
                        {
                            float r = new Vector2(x - corner.x, y - corner.y).magnitude;
                            if (r >= 31f) continue;
                            col = Ink * 1.05f * th;
                            if (Mathf.Abs(r - 28f) < 1.4f) col = Silver * 0.85f * th;
                            if (r < 20f) col = Color.Lerp(Navy * 1.2f, new Color(0.7f, 0.74f, 0.82f), 0.35f) * th;
                            float tails = Mathf.Abs(x - corner.x) + Mathf.Abs(y - corner.y);
                            if (tails < 12f && tails > 7f) col = Silver * th;
                        }

                        col.a = 1f;
                        pixels[y * S + x] = col;
                    }
                // The border has no mipmaps, and the texture is made unreadable once uploaded.
                var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = "NinjaCarpetBorder", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
                tex.SetPixels(pixels); tex.Apply(false, true);
                // With pixelsPerUnit equal to S the sprite is one unit across. The 72-pixel border
                // on each side makes it nine-sliced, so the edges keep their size when the sprite
                // is stretched.
                carpetBorder = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), S, 0, SpriteMeshType.FullRect, new Vector4(72, 72, 72, 72));
                carpetBorder.name = "NinjaCarpetBorder"; carpetBorder.hideFlags = HideFlags.DontSave;
                return carpetBorder;
            }
        }

        // ---- rasterised emblems --------------------------------------------
        // Drawn at twice the resolution and averaged down, so small emblems keep
        // smooth edges instead of crawling as the camera moves.

        delegate Color Pixel(float u, float v);

        // u runs from -1 to 1 across the width; v from 0 at the bottom up to 2h/w, on the same scale
        static Sprite Build(string name, int w, int h, Vector2 pivot, float ppu, Pixel f)
        {
            // Each pixel averages four subsamples after multiplying their colour by alpha, then
            // divides the alpha back out. That way clear samples don't pull the edge colour
            // towards black. One opaque white sample and three clear ones give white at alpha
            // 0.25.
            var pixels = new Color[w * h];
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                {
                    Color sum = Color.clear;
                    for (int sy = 0; sy < 2; sy++)
                        for (int sx = 0; sx < 2; sx++)
                        {
                            var u = ((col + (sx + 0.5f) / 2f) / w - 0.5f) * 2f;
                            var v = ((row + (sy + 0.5f) / 2f) / h) * 2f * h / w;
                            var c = f(u, v);
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= 4f;
                    // The alpha threshold avoids dividing by a near-zero alpha; those pixels
                    // become fully clear instead.
                    pixels[row * w + col] = sum.a > 0.0001f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            tex.SetPixels(pixels);
            tex.Apply(true, true);
            // The pivot and pixels-per-unit come from the caller; a full-rect mesh keeps the quad
            // plain.
            var s = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, ppu, 0, SpriteMeshType.FullRect);
            s.name = name;
            s.hideFlags = HideFlags.DontSave;
            return s;
        }

        static Sprite crest, lantern, kunai, kunaiShadow;

        public static Sprite KunaiShadow
        {
            get
            {
                // The shadow and the knife are cached separately; each is built once with its own
                // flag.
                if (!kunaiShadow) kunaiShadow = BuildKunai(true);
                return kunaiShadow;
            }
        }

        public static Sprite Kunai
        {
            get
            {
                if (!kunai) kunai = BuildKunai(false);
                return kunai;
            }
        }

        // Hand-rasterised, two-by-two supersampled like the other emblems. Ring, then
        // grip, tether plate and blade. u runs along the knife, 0 at the ring end
        // to 1 at the point; v across it.
        static Sprite BuildKunai(bool shadow)
        {
            // The texture is 256 by 64, with u from 0 to 1 along the knife and v from -1 to 1
            // across it. It uses the same premultiplied 2×2 averaging as Build.
            var pixels = new Color[256 * 64];
            for (int row = 0; row < 64; row++)
                for (int col = 0; col < 256; col++)
                {
                    Color sum = Color.clear;
                    for (int sy = 0; sy < 2; sy++)
                        for (int sx = 0; sx < 2; sx++)
                        {
                            float u = (col + (sx + 0.5f) / 2f) / 256f;
                            float v = ((row + (sy + 0.5f) / 2f) / 64f - 0.5f) * 2f;
                            var c = KunaiPixel(u, v);
                            // Shadow subsamples are black but keep the knife's coverage, so the
                            // shadow has the knife's outline.
                            if (shadow && c.a > 0f) c = new Color(0f, 0f, 0f, c.a);
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= 4f;
                    pixels[row * 256 + col] = sum.a > 0.0001f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            // The blur is a box 13 pixels wide (7 taps, 2 apart) and 7 rows tall, clamped at the
            // texture edges, then scaled by 0.55. A fully covered neighbourhood comes out at alpha
            // 0.55.
            if (shadow)
            {
                // Soft, but not by much: a crisp contact shadow reads as dirt.
                var blur = new Color[256 * 64];
                for (int row = 0; row < 64; row++)
                    for (int col = 0; col < 256; col++)
                    {
                        float a = 0f; int n = 0;
                        for (int ox = -3; ox <= 3; ox++)
                            for (int oy = -3; oy <= 3; oy++)
                            {
                                int sx = Mathf.Clamp(col + ox * 2, 0, 255), sy = Mathf.Clamp(row + oy, 0, 63);
                                a += pixels[sy * 256 + sx].a; n++;
                            }
                        blur[row * 256 + col] = new Color(0, 0, 0, a / n * 0.55f);
                    }
                pixels = blur;
            }
            // Trilinear filtering blends between mip levels as the knife shrinks on screen.
            var tex = new Texture2D(256, 64, TextureFormat.RGBA32, true) { name = shadow ? "KunaiShadow" : "Kunai", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, hideFlags = HideFlags.DontSave };
            tex.SetPixels(pixels);
            tex.Apply(true, true);
            // At 256 pixels per unit the knife is one unit long and KunaiAspect units tall.
            var s = Sprite.Create(tex, new Rect(0, 0, 256, 64), new Vector2(0.5f, 0.5f), 256, 0, SpriteMeshType.FullRect);
            s.name = tex.name; s.hideFlags = HideFlags.DontSave;
            return s;
        }

        static Color KunaiPixel(float u, float v)
        {
            float a = Mathf.Abs(v);
            var light = new Vector2(-0.6f, 0.8f).normalized;
            // The ring is centred at u = 0.16, with u stretched fourfold. It fills 0.36 < d < 0.62
            // with a clear hole; tone peaks mid-band (d = 0.49 gives 1), and both edges fade out
            // over 0.05.
            var c0 = new Vector2((u - 0.16f) * 4f, v);
            float d = c0.magnitude;
            // The ring is tested first. It reaches u = 0.315 along the axis, past where the grip
            // starts at 0.29, so where they overlap the ring wins.
            if (d < 0.62f)
            {
                if (d < 0.36f) return Color.clear;
                float tone = Mathf.Sin((d - 0.36f) / 0.26f * Mathf.PI);
                float rim = 0.6f + 0.30f * tone + 0.25f * Vector2.Dot(c0 / Mathf.Max(d, 0.001f), light);
                var ring = Silver * rim;
                ring.a = Mathf.Clamp01((0.62f - d) * 20f) * Mathf.Clamp01((d - 0.36f) * 20f);
                return ring;
            }
            if (u >= 0.29f && u < 0.50f)
            {
                // The grip, dark and wrapped on the diagonal
                if (a > 0.30f) return Color.clear;
                // The wrap is diagonal stripes, 34 per unit of u and slanted by v, with a darker
                // seam over the first 8% of each stripe.
                float cells = Mathf.Repeat(u * 34f + v * 1.4f, 1f);
                var eye = new Color(0.06f, 0.06f, 0.08f) * (0.7f + 0.8f * Mathf.Sin(cells * Mathf.PI)) * (1f - 0.4f * a);
                if (cells < 0.08f) eye *= 0.4f;
                eye.a = Mathf.Clamp01((0.30f - a) * 30f);
                return eye;
            }
            if (u >= 0.50f && u < 0.535f)
            {
                // The tether: a short flattened plate carrying the strap
                if (a > 0.40f) return Color.clear;
                // The upper half of the plate (v > 0) is a little brighter than the lower half.
                var band = Silver * (0.75f + 0.20f * (v > 0 ? 1f : 0f));
                band.a = Mathf.Clamp01((0.40f - a) * 30f);
                return band;
            }
            if (u >= 0.535f && u <= 1f)
            {
                // The tang and blade
                float w = (u - 0.535f) / 0.465f;
                // w runs from 0 at the tang to 1 at the point. The half-width swells from 0.42 to
                // 0.98 over the first 30%, then narrows along a cosine to 0 at the tip; w = 0.3
                // gives 0.98.
                float half = w < 0.30f ? Mathf.Lerp(0.42f, 0.98f, Mathf.Sin(w / 0.3f * Mathf.PI * 0.5f)) : 0.98f * Mathf.Pow(Mathf.Cos((w - 0.30f) / 0.70f * Mathf.PI * 0.5f), 0.85f);
                if (a > half) return Color.clear;
                float f = a / Mathf.Max(half, 0.001f);
                var col = Gunmetal * (v > 0 ? 1.15f : 0.85f);
                // The outer 28% of the half-width blends towards silver as a bevel, lighter on the
                // top side. A centre line within 0.035 of the axis is drawn silver.
                if (f > 0.72f) col = Color.Lerp(col, Silver * (v > 0 ? 1.05f : 0.75f), Mathf.Clamp01((f - 0.72f) / 0.10f));
                if (a < 0.035f) col = Silver * 0.7f;
                // twin rings near the base of the blade
                foreach (var ge in new[] { 0.18f, 0.32f })
                {
                    // The twin rings are bands of a stretched diamond distance around w = 0.18 and
                    // w = 0.32.
                    float g = Mathf.Abs(w - ge) * 5f + Mathf.Abs(v) * 1.6f;
                    if (g < 0.32f && g > 0.20f) col = Silver * 0.6f;
                }
                col.a = Mathf.Clamp01((half - a) * 40f);
                return col;
            }
            return Color.clear;
        }

        public static Sprite Crest
        {
            get
            {
                if (crest) return crest;
                // A round crest: a dark disc with silver rings around a pale centre.
                crest = Build("NinjaCrest", 128, 128, new Vector2(0.5f, 0.5f), 128, (u, v) =>
                {
                    // A 128-square sprite gives v from 0 to 2, so y = v - 1 puts the centre of the
                    // crest at the origin.
                    float x = u, y = v - 1f;
                    float r = Mathf.Sqrt(x * x + y * y);
                    if (r > 0.98f) return Color.clear;
                    var col = Ink;
                    if (Mathf.Abs(r - 0.9f) < 0.03f || Mathf.Abs(r - 0.8f) < 0.015f) col = Silver * 0.9f;
                    if (r < 0.66f)
                    {
                        // The pale centre is partly covered by a navy disc offset to (0.24, 0.12),
                        // which leaves a pale sliver on the far side of the centre.
                        col = new Color(0.62f, 0.66f, 0.75f) * (0.85f + 0.15f * Mathf.PerlinNoise(x * 6f + 3f, y * 6f));
                        var olf = new Vector2(x - 0.24f, y - 0.12f);
                        if (olf.magnitude < 0.60f) col = Navy * 1.1f;
                    }
                    // a diamond in the middle, with a smaller one inside it
                    float m = Mathf.Abs(x) + Mathf.Abs(y + 0.05f);
                    if (m < 0.36f && m > 0.22f) col = Silver;
                    if (Mathf.Abs(m - 0.12f) < 0.03f) col = Silver * 0.8f;
                    // and two arcs below it
                    foreach (var sx in new[] { -0.5f, -0.38f })
                    {
                        // Each arc is part of a circle of radius 0.55 centred 0.55 above sx. Only
                        // its lower stretch, below sx + 0.1 and inside r 0.78, is drawn.
                        var s = new Vector2(x, y - sx - 0.55f);
                        if (Mathf.Abs(s.magnitude - 0.55f) < 0.025f && y < sx + 0.1f && r < 0.78f) col = Silver * 0.75f;
                    }
                    return col;
                });
                return crest;
            }
        }

        public static Sprite StoneLantern
        {
            get
            {
                if (lantern) return lantern;
                // The 64×96 sprite gives v from 0 to 3, so t runs from 0 to 1.5. The pivot at 5%
                // height stands the lantern on its base, and 96 pixels per unit makes it one unit
                // tall.
                lantern = Build("StoneLantern", 64, 96, new Vector2(0.5f, 0.05f), 96, (u, v) =>
                {
                    float a = Mathf.Abs(u), t = v * 0.5f;
                    var stone = new Color(0.20f, 0.21f, 0.24f) * (0.8f + 0.3f * Mathf.PerlinNoise(u * 9f, v * 9f));

                    // The plinth, the post, the platform and the fire chamber
                    if (t < 0.15f && a < 0.8f) return stone * 0.8f;
                    if (t < 0.55f && a < 0.22f) return stone;
                    if (t < 0.62f && a < 0.60f) return stone * 0.9f;
                    if (t < 0.92f && a < 0.45f)
                        return a < 0.30f && t > 0.67f && t < 0.88f ? Lantern * (1.1f - 0.4f * a) : stone * 0.85f;

                    // Cap with eaves curling slightly at the corners, then the finial
                    float eave = 0.92f + 0.22f * (1f - a * a) + 0.08f * Mathf.SmoothStep(0.7f, 1f, a);
                    if (t < eave && a < 0.95f) return stone * (0.75f + 0.25f * (t - 0.92f) / 0.30f);
                    if (t < 1.28f && t > eave && a < 0.12f) return stone;
                    return Color.clear;
                });
                return lantern;
            }
        }
    }
}
