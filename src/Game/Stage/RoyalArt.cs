using UnityEngine;

namespace ElteRel.Game.Stage
{
    /// <summary>Stage textures drawn in code: an emerald carpet field, a woven border for the same field,
    /// a gilded crest, a mahogany wall panel, a tufted green chesterfield and a warm globe lamp.</summary>
    public static class RoyalArt
    {
        /// <summary>
        /// Each texture or sprite is built on first access and then reused. ResetStatics drops the
        /// references when play starts.
        /// </summary>
        static Texture2D field;
        static Sprite border, crest, panel, chair, lamp;

        static readonly Color Emerald = new Color(0.03f, 0.20f, 0.12f);
        static readonly Color Ebony = new Color(0.05f, 0.035f, 0.03f);
        static readonly Color Gold = new Color(0.86f, 0.66f, 0.30f);
        static readonly Color Mahogany = new Color(0.30f, 0.10f, 0.06f);
        static readonly Color Ivory = new Color(0.95f, 0.93f, 0.86f);

        // Classic 8-ball: black sphere with the white numeral panel and a bold black 8.
        static Color EightBall(float x, float y)
        {
            // x and y are in ball radii, with the ball centred at 0. Anything farther than 1 from
            // the centre is transparent.
            float rr = Mathf.Sqrt(x * x + y * y);
            if (rr > 1f) return Color.clear;
            // Shading peaks at the upper-left point (-0.4, 0.4). The factor is 1.3 there and falls
            // to 0.7 at a distance of 1 or more.
            Vector2 w = new Vector2(x + 0.4f, y - 0.4f);
            Color c = new Color(0.04f, 0.04f, 0.05f) * (0.7f + 0.6f * Mathf.Clamp01(1f - w.magnitude)); // dark sphere shading
            if (new Vector2(x + 0.1f, y - 0.1f).magnitude < 0.45f) c = Ivory; // white numeral panel
            // The numeral is two stroked rings: radius 0.1 at (-0.1, 0.03) and radius 0.08 at
            // (-0.1, 0.20), each stroke 0.08 wide.
            Vector2 p = new Vector2(x + 0.1f, y - 0.03f);
            float ring = Mathf.Abs(p.magnitude - 0.1f);
            p = new Vector2(x + 0.1f, y - 0.20f);
            // The panel test is repeated so the strokes never reach the black sphere.
            if (Mathf.Min(ring, Mathf.Abs(p.magnitude - 0.08f)) < 0.04f
                && new Vector2(x + 0.1f, y - 0.1f).magnitude < 0.45f) c = Ebony;
            // Alpha rises from 0 at the rim to 1 at radius 0.95, a 0.05-wide soft edge.
            c.a = Mathf.Clamp01((1f - rr) * 20f);
            return c;
        }

        /// <summary>The main field: emerald velvet crossed by a gold diamond lattice, every other cell
        /// holding a gold-ringed 8-ball — seamless and drawn once.</summary>
        public static Texture2D CarpetField
        {
            get
            {
                // Unity's bool test is also false for a destroyed texture, so a destroyed cache is
                // rebuilt.
                if (field) return field;
                // 256 holds four 64-pixel lattice periods, so lines and roundels continue across
                // the wrap.
                const int n = 256;
                Color32[] px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Dyed velvet: emerald pile with a fine and a coarse noise.
                        float noise = 0.88f + 0.14f * Mathf.PerlinNoise(x * 0.9f, y * 0.9f) + 0.05f * Mathf.PerlinNoise(x * 0.12f, y * 0.12f);
                        Color c = Emerald * 1.15f * noise;

                        // Diamond lattice: thin gold lines along the diagonals, with a darker band beside them.
                        float u = (x + y) / 64f, v = (x - y) / 64f;
                        // dr is the distance to the nearest lattice line in u or v, times 64.
                        // Below 1.2 gold blends in; from 1.2 to 3 a darker band is drawn.
                        float dr = Mathf.Min(0.5f - Mathf.Abs(Mathf.Repeat(u, 1f) - 0.5f),
                            0.5f - Mathf.Abs(Mathf.Repeat(v, 1f) - 0.5f)) * 64f;
                        if (dr < 1.2f) c = Color.Lerp(c, Gold * 0.8f * noise, Mathf.Clamp01(1.2f - dr));
                        else if (dr < 3f) c *= 0.82f;

                        float cxI = Mathf.Floor(u), cyI = Mathf.Floor(v);
                        // Only cells whose index sum is even get a roundel, giving a chequerboard.
                        // Negative sums still work, because -2 % 2 is 0.
                        if (((int)cxI + (int)cyI) % 2 == 0)
                        {
                            // This maps u and v back to pixels: x = (u + v) / 2 * 64, y = (u - v)
                            // / 2 * 64. Cell (0, 0) is centred at pixel (32, 0).
                            float cx = (cxI + 0.5f + cyI + 0.5f) * 0.5f * 64f;
                            float cy = (cxI + 0.5f - (cyI + 0.5f)) * 0.5f * 64f;
                            // Offsets wrap into [-128, 128), so a roundel centred on an edge, like
                            // (32, 0), is drawn on both sides of the seam.
                            float px2 = Mathf.Repeat(x - cx + 128f, 256f) - 128f;
                            float py = Mathf.Repeat(y - cy + 128f, 256f) - 128f;
                            float r = new Vector2(px2, py).magnitude;
                            // The gold ring spans radii 7.6 to 9 px. The ball inside has a 6 px
                            // radius.
                            if (r < 9f && r > 7.6f) c = Gold * 0.85f * noise;
                            Color b = EightBall(px2 / 6f, py / 6f);
                            if (b.a > 0f) c = Color.Lerp(c, b, b.a);
                        }
                        // Always opaque. The ball's alpha only steers the blend.
                        c.a = 1f;
                        px[y * n + x] = c;
                    }
                field = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "RoyalCarpet", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
                field.SetPixels32(px);
                // This builds mipmaps, then drops the CPU copy, so the pixels can't be read or set
                // again.
                field.Apply(true, true);
                return field;
            }
        }

        /// <summary>The carpet's woven border: an ebony edge and gold hems framing a dark ground with a
        /// sinuous gold vine with hooks, a mahogany inner band, gold-ringed roundels holding 8-balls at the
        /// four corners, and a clear centre (9-patch, 256px, 72px borders).</summary>
        public static Sprite CarpetBorder
        {
            get
            {
                if (border) return border;
                const int n = 256;
                Color[] px = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float dx = x, dxr = (n - 1) - x, dy = y, dyr = (n - 1) - y;
                        // e is the distance in pixels to the nearest edge and picks the band.
                        float e = Mathf.Min(Mathf.Min(dx, dxr), Mathf.Min(dy, dyr));
                        // The left and right rails run along y, the top and bottom along x. At the
                        // diagonals, ties go to the left and right rails.
                        float t = (e == dx || e == dxr) ? y : x; // coordinate along the rail
                        float noise = 0.88f + 0.14f * Mathf.PerlinNoise(x * 0.9f, y * 0.9f);
                        // 72 matches the 9-slice border set below, so the stretched centre is
                        // fully transparent.
                        if (e >= 72f) { px[y * n + x] = Color.clear; continue; } // the playing cloth
                        Color c;
                        // Bands by e: 0-5 ebony, 5-9 gold hem, 9-56 ground with vine, 56-60 gold
                        // hem, 60-72 mahogany.
                        if (e < 5f) c = Ebony * noise;
                        else if (e < 9f) c = Gold * 0.85f * noise;
                        else if (e < 56f)
                        {
                            c = Ebony * 1.4f * noise; // the woolly ground
                            // a golden vine weaving along the ground
                            float centre = 32.5f + 8f * Mathf.Sin(t / 32f * Mathf.PI * 2f);
                            // The vine swings 8 px either side of e = 32.5 with a 32 px period, so
                            // each 256 px rail holds exactly eight waves.
                            float vine = Mathf.Abs(e - centre);
                            // A hook circle of radius 6 px sits every 32 px along the rail, at t =
                            // 16 mod 32.
                            float hook = Mathf.Abs(new Vector2(Mathf.Repeat(t, 32f) - 16f, e - 32.5f).magnitude - 6f);
                            c = Color.Lerp(c, Gold * noise, Mathf.Max(Mathf.Clamp01(1.4f - vine), 0.8f * Mathf.Clamp01(1.1f - hook)));
                        }
                        else if (e < 60f) c = Gold * 0.85f * noise;
                        else c = Mahogany * 0.6f * noise;

                        // Gold-ringed roundels at the corners, each holding a miniature 8-ball.
                        Vector2 corner = new Vector2(
                            x < n / 2 ? 36f : 220f,
                            y < n / 2 ? 36f : 220f);
                        // Centres at 36 and 220 (256 - 36) with radius 31 keep each roundel 5 to
                        // 67 px from the edges, inside the unstretched 9-slice corners.
                        float dr = new Vector2(x - corner.x, y - corner.y).magnitude;
                        if (dr < 31f)
                        {
                            c = Ebony * noise;
                            if (Mathf.Abs(dr - 28f) < 1.8f || Mathf.Abs(dr - 23f) < 0.9f) c = Gold * noise;
                            // The ball radius is 18 px; the gold rings sit at 23 and 28 px.
                            Color b = EightBall((x - corner.x) / 18f, (y - corner.y) / 18f);
                            if (b.a > 0f) c = Color.Lerp(c, b, b.a);
                        }

                        c.a = 1f;
                        px[y * n + x] = c;
                    }
                Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "RoyalCarpetBorder", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
                tex.SetPixels(px);
                tex.Apply(false, true);
                // At 256 pixels per unit the sprite is 1 unit square, and its 72 px borders are
                // 0.28 units before scaling.
                border = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 256, 0, SpriteMeshType.FullRect, new Vector4(72, 72, 72, 72));
                border.name = "RoyalCarpetBorder"; border.hideFlags = HideFlags.DontSave;
                return border;
            }
        }

        static readonly Color[] flagColours = { new Color(0.86f, 0.15f, 0.13f), new Color(0.98f, 0.78f, 0.10f), new Color(0.13f, 0.32f, 0.82f) };

        /// <summary>A dark roundel in a gold ring with a dashed gold ribbon below, an 8-ball at its centre,
        /// and three shaded red, gold and blue discs over a gold bar above it.</summary>
        public static Sprite Crest
        {
            get
            {
                if (crest) return crest;
                // The seal is centred 0.1 below the sprite centre. Where shapes overlap, the one
                // drawn later wins.
                return crest = Build("RoyalCrest", 128, 128, (x, y) =>
                {
                    float r = Mathf.Sqrt(x * x + (y + 0.1f) * (y + 0.1f));
                    Color c = Color.clear;
                    // Dark roundel in a gold ring, with a dashed gold ribbon beneath.
                    if (r < 0.78f) c = Ebony;
                    if (Mathf.Abs(r - 0.72f) < 0.05f) c = Gold;
                    float a = Mathf.Atan2(y + 0.1f, x);
                    // The ribbon covers the lower arc, from -2.95 to -0.2 rad, at radius 0.84.
                    // Repeat(a * 6) makes dashes 1/6 rad long, 60% filled.
                    if (a < -0.2f && a > -2.95f && Mathf.Abs(r - 0.84f) < 0.06f && Mathf.Repeat(a * 6f, 1f) < 0.6f) c = Gold * 0.9f;
                    // The classic 8-ball badge at the centre of the seal.
                    Color b = EightBall(x / 0.45f, (y + 0.1f) / 0.45f);
                    if (b.a > 0f) c = Color.Lerp(c, b, b.a);
                    // Three shaded discs above: red on the left, gold raised in the middle, blue on the right.
                    Color[] flags = flagColours;
                    for (int f = 0; f < 3; f++)
                    {
                        // The disc centres sit at x = -0.32, 0 and 0.32, with the middle disc 0.08
                        // higher.
                        Vector2 o = new Vector2(x - (f - 1) * 0.32f, y - (f == 1 ? 0.86f : 0.78f));
                        // Brightness runs from 0.75 to 1.15, lighter toward the upper left.
                        if (o.magnitude < 0.13f) c = flags[f] * (0.75f + 0.4f * Mathf.Clamp01(-o.x * 4f + o.y * 4f + 0.5f));
                    }
                    // Drawn after the discs, so it covers their lower edges: the discs reach down
                    // to 0.65, and the bar spans 0.63 to 0.73.
                    if (Mathf.Abs(y - 0.68f) < 0.05f && Mathf.Abs(x) < 0.5f) c = Gold; // chief divide
                    // Any coverage becomes fully opaque, so the edge is hard, with no partial
                    // alpha.
                    c.a = c.a <= 0 ? 0 : 1; return c;
                });
            }
        }

        public static Sprite WallPanel
        {
            get
            {
                if (panel) return panel;
                return panel = Build("RoyalPanel", 128, 128, (x, y) =>
                {
                    // The noise changes 15 times faster along y than along x, which gives a
                    // streaked grain.
                    float n = 0.85f + 0.15f * Mathf.PerlinNoise(x * 2f + 3f, y * 30f);
                    Color c = Mahogany * n;
                    // Taking the larger of |x| and |y| makes square rings.
                    float d = Mathf.Max(Mathf.Abs(x), Mathf.Abs(y));
                    if (d > 0.62f && d < 0.70f) c = Gold * (0.8f + 0.25f * (y > 0 ? 1f : 0f)); // gilded moulding
                    if (d < 0.62f) c *= 1.12f;
                    // Applied last, so the outer frame overrides everything inside it.
                    if (d > 0.94f) c = Mahogany * 0.55f;
                    c.a = 1; return c;
                });
            }
        }

        public static Sprite Chesterfield
        {
            get
            {
                if (chair) return chair;
                return chair = Build("Chesterfield", 112, 112, (x, y) =>
                {
                    Color shade = new Color(0.06f, 0.20f, 0.12f);
                    // The sofa is the union of two arms, a back and a seat.
                    bool side = Mathf.Abs(x) > 0.62f && Mathf.Abs(x) < 0.95f && y > -0.8f && y < 0.75f,
                        back = y > 0.5f && y < 0.95f && Mathf.Abs(x) < 0.95f,
                        seat = Mathf.Abs(x) < 0.66f && y > -0.8f && y < 0.55f;
                    if (!(side || back || seat)) return Color.clear;
                    Color c = shade * ((back || side) ? 0.85f : 1.05f);
                    // Tufts sit on a grid of 0.25-unit cells. The test u² + v² < 0.02 makes a
                    // dimple about 0.14 of a cell in radius.
                    float u = Mathf.Repeat(x * 4f, 1f) - 0.5f, v = Mathf.Repeat(y * 4f, 1f) - 0.5f;
                    if (u * u + v * v < 0.02f) c *= 0.55f; // buttoned tufts
                    if ((side || back) && Mathf.Repeat((x + y) * 12f, 1f) < 0.12f
                        && (Mathf.Abs(Mathf.Abs(x) - 0.64f) < 0.03f || Mathf.Abs(y - 0.52f) < 0.03f)) c = Gold; // piping
                    // Light comes from the upper left and scales the colour by 0.85 to 1.15.
                    c *= 0.85f + 0.3f * Mathf.Clamp01(-x * 0.4f + y * 0.4f + 0.5f);
                    c.a = 1; return c;
                });
            }
        }

        public static Sprite Lamp
        {
            get
            {
                if (lamp) return lamp;
                return lamp = Build("RoyalLamp", 64, 64, (x, y) =>
                {
                    float r = Mathf.Sqrt(x * x + y * y);
                    if (r > 0.95f) return Color.clear;
                    // cos(16θ) gives the globe 16 ribs, and the ring from 0.85 to 0.95 is gold.
                    Color c = r > 0.85f ? Gold : new Color(0.98f, 0.9f, 0.72f) * (0.85f + 0.15f * Mathf.Cos(Mathf.Atan2(y, x) * 16f));
                    if (r < 0.18f) c = Gold * 1.1f;
                    // The edge fades out over the last 1/30 of the radius.
                    c.a = Mathf.Clamp01((0.95f - r) * 30f); return c;
                });
            }
        }

        static Sprite Build(string name, int w, int h, System.Func<float, float, Color> f)
        {
            Color[] p = new Color[w * h];
            // Pixel centres map into [-1, 1]. For w = 128, pixel 0 gives -0.992 and pixel 127
            // gives 0.992.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    p[y * w + x] = f((x + 0.5f) / w * 2 - 1, (y + 0.5f) / h * 2 - 1);
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            t.SetPixels(p);
            t.Apply(true, true);
            // Pixels per unit equals the longer side, so every sprite is 1 unit across that side.
            Sprite s = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), Mathf.Max(w, h), 0, SpriteMeshType.FullRect);
            s.name = name; s.hideFlags = HideFlags.DontSave; return s;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads. With domain reload off, statics
        /// would otherwise keep objects from the last play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { field = null; border = crest = panel = chair = lamp = null; }
    }
}
