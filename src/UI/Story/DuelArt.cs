/*
 * Builds the duel screen's sprites in code, each one the first time its property is read, and
 * keeps it in a static field for later reads. Make runs a per-pixel colour function over a fresh
 * texture and wraps the result as a centred sprite with a nine-slice border. Edge gives each
 * pixel's distance to the nearest side, and Engraved supplies the grained metal pattern that the
 * panel, track and plate share. ResetStatics empties the cache when a play session starts.
 */
using UnityEngine;

namespace ElteRel.UI.Story
{
    /// <summary>
    /// Sprites for the duel screen, drawn in code so the scene adds no art
    /// assets: a framed panel, a track, a target zone, a pointer, a plate and
    /// a star.
    /// </summary>
    public static class DuelArt
    {
        /// <summary>
        /// Palette colours. Multiplying a Color by a float scales its alpha too, so a factor such
        /// as 2.6 leaves alpha above 1; the builders set c.a again before they return.
        /// </summary>
        private static readonly Color Gun = new Color(0.161f, 0.176f, 0.196f);
        private static readonly Color Gold = new Color(0.596f, 0.443f, 0.231f);
        private static readonly Color GoldHi = new Color(0.95f, 0.78f, 0.42f);
        private static readonly Color Leather = new Color(0.07f, 0.06f, 0.06f);
        private static readonly Color Ox = new Color(0.32f, 0.08f, 0.09f);

        /// <summary>
        /// Cached sprites, null until their property is first read.
        /// </summary>
        private static Sprite star;
        private static Sprite panel;
        private static Sprite track;
        private static Sprite zone;
        private static Sprite pointer;
        private static Sprite plate;

        /// <summary>
        /// The per-pixel function gets the pixel's column and row plus the texture's width and
        /// height.
        /// </summary>
        delegate Color Px(int x, int y, int w, int h);

        static Sprite Make(string name, int w, int h, Vector4 border, Px f)
        {
            // Pixels are stored row by row from y = 0, which SetPixels takes to be the bottom row,
            // so a larger y is higher on screen.
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) pixels[y * w + x] = f(x, y, w, h);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.name = name;
            // Clamp keeps bilinear filtering from blending one edge with the opposite one.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontSave;
            tex.SetPixels(pixels);
            // Passing true as the second argument makes the texture no longer readable, which
            // frees its CPU-side pixel copy once the upload is done.
            tex.Apply(false, true);
            // Pivot in the centre and 100 pixels per unit. The FullRect mesh together with the
            // border (left, bottom, right, top) lets the sprite stretch as nine slices.
            var s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f),
                                  100f, 0, SpriteMeshType.FullRect, border);
            s.name = name;
            s.hideFlags = HideFlags.DontSave;
            return s;
        }

        /// <summary>
        /// Distance in pixels to the nearest side, 0 on the outermost ring. For (10, 200) in a
        /// 256×256 texture: min(10, 245) and min(200, 55) give 10.
        /// </summary>
        static float Edge(int x, int y, int w, int h)
        {
            return Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
        }

        // Engraved metal: noise-grained gun metal with a wavy rule line along
        // the band and rings repeated along it.
        static Color Engraved(float along, float across, float width, float lit)
        {
            // Perlin grain scales the base brightness between about 0.85 and 1.2 before lighting.
            float n = Mathf.PerlinNoise(along * 0.9f, across * 0.9f);
            Color c = Gun * (0.85f + 0.35f * n) * lit;
            // A wavy rule centred on the band, swinging by 22% of the width with an 18-pixel
            // period along it. Pixels within 0.9 of the curve are brightened.
            if (Mathf.Abs(across - width * 0.5f
                          - width * 0.22f * Mathf.Sin(along / 18f * Mathf.PI * 2)) < 0.9f)
                c = Gun * 2.6f * lit;
            // Snaps along to the nearest multiple of 9, so a ring repeats every 9 pixels, centred
            // 2 pixels past that point. With width 20 the ring radius is 4.4, and it is drawn
            // where the distance is within 0.7 of that.
            float phase = Mathf.Round(along / 9f) * 9f;
            if (Mathf.Abs(new Vector2(along - phase - 2f, across - width * 0.5f).magnitude
                          - width * 0.22f) < 0.7f)
                c = Gun * 2.3f * lit;
            return c;
        }

        public static Sprite Panel
        {
            get
            {
                // Unity's bool test on an Object treats a destroyed sprite as missing, so it gets
                // rebuilt.
                if (panel) return panel;
                // 64-pixel borders hold the whole frame, the piping at 33–35 and the rivets at 14
                // ± 5.5, so stretching only grows the leather field.
                return panel = Make("DuelPanel", 256, 256, new Vector4(64, 64, 64, 64),
                    (x, y, w, h) =>
                    {
                        float edge = Edge(x, y, w, h);
                        // An engraved frame around a leather field, lit from
                        // above.
                        if (edge < 1f) return new Color(0f, 0f, 0f, 0.8f);
                        // Along runs parallel to the nearest side: y when a left or right side is
                        // closer, x otherwise. This keeps the engraving flowing around the
                        // corners.
                        float along = edge == x || edge == w - 1 - x ? y : x;
                        // The upper half is brighter because y grows upwards.
                        float lit = y > h * 0.5f ? 1.15f : 0.9f;
                        Color c;
                        // Bands by distance: 0 is the dark outline, 1–3 a bright rim, 4–23 the
                        // 20-pixel engraved band, 24–26 a bright rule, and the leather beyond.
                        if (edge < 4f) c = Gun * 2.2f * lit;
                        else if (edge < 24f) c = Engraved(along, edge - 4f, 20f, lit);
                        else if (edge < 27f) c = Gun * 2.4f * lit;
                        else
                        {
                            float grain = Mathf.PerlinNoise(x * 0.35f, y * 0.35f) * 0.6f
                                        + Mathf.PerlinNoise(x * 1.1f, y * 1.1f) * 0.4f;
                            c = Leather * (0.75f + 0.5f * grain);
                            // Blood-red piping at the band's inner line.
                            if (edge > 33f && edge < 35f && Mathf.Repeat(along, 7f) < 4f)
                                c = Ox * 1.4f;
                        }
                        // Rivets in the corners.
                        foreach (var rivet in new[] { (14, 14), (w - 15, 14),
                                                      (14, h - 15), (w - 15, h - 15) })
                        {
                            float d = new Vector2(x - rivet.Item1, y - rivet.Item2).magnitude;
                            if (d < 5.5f)
                                c = Color.Lerp(Gun * 3f, Gun * 1.4f, d / 5.5f) * lit;
                        }
                        // Alpha is reset because the colour multiplications above scaled it.
                        c.a = 1f;
                        return c;
                    });
            }
        }

        // The track: engraved gun metal with a rail inset around the edge, a
        // dark channel through the middle and a stud at each end.
        public static Sprite Track
        {
            get
            {
                if (track) return track;
                // The 30-pixel side borders keep the studs (14 ± 6) unstretched. Because the
                // channel starts at x = 30 and y = 23, the stretched middle is all channel.
                return track = Make("DuelTrack", 128, 72, new Vector4(30, 22, 30, 22),
                    (x, y, w, h) =>
                    {
                        float edge = Edge(x, y, w, h);
                        if (edge < 1f) return new Color(0f, 0f, 0f, 0.6f);
                        // Lighting rises from 0.85 at the bottom row to nearly 1.2 at the top.
                        float hang = 0.85f + 0.35f * (y / (float)h);
                        // Across is the distance to the nearer long side, so the engraving mirrors
                        // between top and bottom.
                        Color c = Engraved(x, Mathf.Min(y, h - 1 - y), 20f, hang);
                        // A bright rail about 3 pixels in from every side, covering edge distances
                        // of roughly 2 to 4.
                        if (Mathf.Abs(edge - 3f) < 1.2f) c = Gun * 2.6f * hang;
                        // The dark channel, a little lighter towards the top.
                        if (y > 22 && y < h - 23 && x > 29 && x < w - 30)
                            c = new Color(0.035f, 0.035f, 0.04f)
                              * (1f + 0.4f * (y - 22f) / (h - 45f));
                        // A stud at 14 pixels from each end, centred vertically.
                        foreach (int sx in new[] { 14, w - 15 })
                        {
                            float d = new Vector2(x - sx, y - h * 0.5f).magnitude;
                            if (d < 6f) c = Color.Lerp(Gun * 3.2f, Gun * 1.5f, d / 6f) * hang;
                        }
                        c.a = 1f;
                        return c;
                    });
            }
        }

        // The target zone: a bevelled gold border, a dark inner line and a
        // translucent gold fill.
        public static Sprite Zone
        {
            get
            {
                if (zone) return zone;
                // The 14-pixel borders cover the 7-pixel bevel and inner line, so only the
                // translucent fill stretches.
                return zone = Make("DuelZone", 64, 64, new Vector4(14, 14, 14, 14),
                    (x, y, w, h) =>
                    {
                        float edge = Edge(x, y, w, h);
                        if (edge < 5f)
                        {
                            // A sine over the 5-pixel bevel peaks at 2.5 pixels in, giving a
                            // raised gold ridge.
                            float lift = Mathf.Sin(edge / 5f * Mathf.PI);
                            Color c = Color.Lerp(Gold, GoldHi, lift)
                                    * (y > h * 0.5f ? 1.1f : 0.9f);
                            // The outermost ring gets alpha 0.6 to soften the edge; every pixel
                            // further in is opaque.
                            c.a = Mathf.Clamp01(edge + 0.6f);
                            return c;
                        }
                        // A dark line at edge distances 5 and 6, between the bevel and the fill.
                        if (edge < 7f) return new Color(0.20f, 0.12f, 0.04f, 0.9f);
                        // A translucent gold wash fills the zone.
                        return new Color(GoldHi.r, GoldHi.g, GoldHi.b, 0.26f);
                    });
            }
        }

        // The pointer: a silver diamond shaded across its width, with a
        // highlight and a gold line down its middle.
        public static Sprite Pointer
        {
            get
            {
                if (pointer) return pointer;
                return pointer = Make("DuelPointer", 48, 96, Vector4.zero,
                    (x, y, w, h) =>
                    {
                        // Pixel centres mapped to −1..1 on both axes.
                        float nx = (x + 0.5f) / w * 2f - 1f;
                        float ny = (y + 0.5f) / h * 2f - 1f;
                        // Half-width of the diamond: 0.95 at mid-height, falling linearly to 0 at
                        // the top and bottom tips.
                        float half = 0.95f * (1f - Mathf.Abs(ny));
                        if (Mathf.Abs(nx) > half) return Color.clear;
                        // Position across the row, −1 to 1. The Max guards against division by
                        // zero at the tips.
                        float across = nx / Mathf.Max(half, 0.001f);
                        // Cosine falloff towards the sides, darker to the right and brighter
                        // towards the top.
                        float ring = 0.55f + 0.6f * Mathf.Cos(across * 1.4f)
                                   - 0.25f * across + 0.15f * ny;
                        // A white highlight peaking at across = −0.35, about a third wide, cubed
                        // so it stays narrow.
                        Color c = new Color(0.82f, 0.84f, 0.88f) * ring
                                + Color.white * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs(across + 0.35f) * 3f), 3f) * 0.5f;
                        if (Mathf.Abs(nx) < 0.08f) c = Color.Lerp(c, GoldHi, 0.85f);
                        // Alpha reaches 1 one-thirtieth of a unit inside the edge, which
                        // antialiases the outline.
                        c.a = Mathf.Clamp01((half - Mathf.Abs(nx)) * 30f);
                        return c;
                    });
            }
        }

        // The plate: a bevelled gold frame around a darkened engraved panel.
        public static Sprite Plate
        {
            get
            {
                if (plate) return plate;
                // 20-pixel borders keep the 4-pixel gold bevel unstretched.
                return plate = Make("DuelPlate", 128, 64, new Vector4(20, 20, 20, 20),
                    (x, y, w, h) =>
                    {
                        float edge = Edge(x, y, w, h);
                        if (edge < 1f) return new Color(0f, 0f, 0f, 0.7f);
                        // Lighting rises from 0.8 at the bottom to about 1.25 at the top.
                        float lit = 0.8f + 0.45f * (y / (float)h);
                        if (edge < 4f)
                            return Color.Lerp(Gold, GoldHi,
                                   Mathf.Sin(edge / 4f * Mathf.PI)) * lit + Color.black;
                        // With width 64 on a 64-pixel-high plate, the wavy rule runs along the
                        // vertical middle.
                        Color c = Engraved(x, y, 64, lit) * 0.8f;
                        c.a = 1f;
                        return c;
                    });
            }
        }

        public static Sprite Star
        {
            get
            {
                if (star) return star;
                // A white star whose shape is carried entirely by alpha.
                return star = Make("DuelStar", 64, 64, Vector4.zero, (x, y, w, h) =>
                {
                    float nx = (x + 0.5f) / w * 2f - 1f, ny = (y + 0.5f) / h * 2f - 1f;
                    float d = Mathf.Sqrt(nx * nx + ny * ny);
                    float ang = Mathf.Atan2(ny, nx);
                    // Angles are split into 72° sectors, giving five points. Spike is 1 at a
                    // sector boundary and 0 at its middle, and the π/2 offset puts one point
                    // straight up.
                    float spike = Mathf.Abs(Mathf.Repeat((ang - Mathf.PI * 0.5f) / (Mathf.PI * 0.4f), 1f) - 0.5f) * 2f;
                    // The radius swings from 0.42 in the notches to 0.95 at the points; squaring
                    // spike sharpens them.
                    float r = Mathf.Lerp(0.42f, 0.95f, spike * spike);
                    // One pixel is 2/w in normalised units, so (r − d)·w/2 is the distance in
                    // pixels. The edge therefore fades over about one pixel.
                    return new Color(1, 1, 1, Mathf.Clamp01((r - d) * w * 0.5f));
                });
            }
        }

        // Cleared on load so a play session without a domain reload rebuilds
        // the sprites instead of holding destroyed ones.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            plate = pointer = zone = track = panel = star = null;
        }
    }
}
