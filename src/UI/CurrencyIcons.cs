using System;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.UI
{
    /// <summary>
    /// The shop's two currency glyphs, drawn in code so there is no icon asset to import:
    /// a single 3D gold COIN for the hard currency and a single faceted purple GEM for the
    /// store currency.
    ///
    /// Every pixel of a 128px texture is evaluated from the shape. Edge AA is 4x4
    /// supersampling with premultiplied alpha, which keeps the silhouettes from aliasing.
    /// </summary>
    public static class CurrencyIcons
    {
        const int Size = 128;
        const int Samples = 4;                       // Samples x Samples supersample per pixel

        static readonly Vector3 Light = new Vector3(-0.5f, 0.62f, 0.6f).normalized;

        /// <summary>
        /// Built lazily on first use. The getters test with Unity's object truthiness, so a
        /// destroyed sprite also counts as missing and is rebuilt.
        /// </summary>
        static Sprite coin, gem;

        /// <summary>The GEM currency's glyph - a single faceted purple gem.</summary>
        public static Sprite Gem => gem ? gem : gem = Make("GemIcon", GemPixel);

        /// <summary>The COIN currency's glyph - a single 3D gold coin.</summary>
        public static Sprite Coin => coin ? coin : coin = Make("CoinIcon", CoinPixel);

        /// <summary>
        /// Every currency other than Premium falls back to the coin.
        /// </summary>
        public static Sprite For(Currency currency)
            => currency == Currency.Premium ? Gem : Coin;

        static Sprite Make(string name, Func<float, float, Color> pixel)
        {
            Color[] raster = new Color[Size * Size];

            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    Color came = Color.clear;

                    for (int sy = 0; sy < Samples; sy++)
                        for (int sx = 0; sx < Samples; sx++)
                        {
                            // Maps each tap's centre to [-1, 1]. Taps sit at 1/8, 3/8, 5/8 and 7/8
                            // of a pixel. For example, x = 0, sx = 0 gives (0.125 / 128) * 2 - 1 ≈
                            // -0.998.
                            float u = ((x + (sx + 0.5f) / Samples) / Size) * 2f - 1f;
                            float v = ((y + (sy + 0.5f) / Samples) / Size) * 2f - 1f;

                            Color c = pixel(u, v);
                            // premultiplied, so the taps never bleed the colour *behind*
                            // an icon across its silhouette
                            came += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }

                    Color avg = came / (Samples * Samples);
                    // Divides the premultiplied average back out, so edge pixels keep the shape's
                    // colour and only lose alpha. The threshold avoids dividing by a near-zero
                    // alpha.
                    raster[y * Size + x] = avg.a > 0.0001f
                        ? new Color(avg.r / avg.a, avg.g / avg.a, avg.b / avg.a, avg.a)
                        : Color.clear;
                }

            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.DontSave,
            };
            texture.SetPixels(raster);
            // After this the texture is no longer readable from script, so later SetPixels or
            // GetPixels calls on it would fail. The mip chain is built from the raster first.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);

            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size),
                                          new Vector2(0.5f, 0.5f), Size);
            sprite.name = name;
            // DontSave includes DontUnloadUnusedAsset. The texture and sprite therefore survive
            // unused-asset unloads, and only an explicit Destroy releases them.
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        // ---- the coin -------------------------------------------------------------

        /// <summary>
        /// Height of the coin's surface at icon-local (u, v); negative off the piece. A
        /// raised rim with reeding on its outer edge, a flat field with a groove and a ring,
        /// and a raised five-pointed star in the centre. The pixel colour only ever reads
        /// the surface's slope.
        /// </summary>
        const float CoinR = 0.94f;

        static float CoinHeight(float u, float v)
        {
            float r = Mathf.Sqrt(u * u + v * v) / CoinR;
            // r is normalised to the coin radius. The -1 tells CoinPixel and Safe that the point
            // is off the piece.
            if (r > 1f) return -1f;

            float theta = Mathf.Atan2(v, u);
            float h;

            if (r > 0.82f)
            {
                // rim wall: a rounded ring across the last 18% of the radius, so the
                // silhouette is lit as one broad ring wrapping round the whole coin
                float t = (r - 0.91f) / 0.09f;
                // t is 0 at r = 0.91, the rim crest, where h = 1. At r = 0.82, t = -1 and h =
                // 0.55, which equals the field height, so there is no step where the rim meets the
                // field.
                h = 1f - 0.45f * t * t;
                // 64 ridges per turn, only in the outer 5% of the radius.
                if (r > 0.95f) h += 0.025f * Mathf.Sin(theta * 64f);      // reeding
            }
            else
            {
                h = 0.55f;                                 // the flat field
                // a shallow groove and a raised ring inside the rim
                h -= 0.07f * Mathf.Exp(-Mathf.Pow((r - 0.70f) / 0.022f, 2));
                h += 0.050f * Mathf.Exp(-Mathf.Pow((r - 0.75f) / 0.020f, 2));
                // a raised five-pointed star in the centre
                float a = Mathf.Abs(Mathf.Repeat(theta - Mathf.PI / 2f, 2f * Mathf.PI / 5f) /
                                    (2f * Mathf.PI / 5f) - 0.5f) * 2f;
                // a folds the angle into five 72° sectors measured from straight up. It is 1 on
                // sector boundaries (the points, one pointing up) and 0 mid-sector. The outline
                // radius therefore runs from 0.56 at a point to 0.24 at a notch.
                float lip = Mathf.Lerp(0.24f, 0.56f, a * a);      // the star's outline
                // The star rises its full 0.30 over the last 0.05 of radius inside the outline.
                h += 0.30f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((lip - r) / 0.050f));
            }
            return h;
        }

        static Color CoinPixel(float u, float v)
        {
            float centre = CoinHeight(u, v);
            if (centre < 0f) return Color.clear;

            const float e = 0.012f;
            // Central differences with e = 0.012, about 0.77 of a pixel (a pixel spans 2/128 ≈
            // 0.0156).
            float dhdu = (Safe(CoinHeight(u + e, v), centre) - Safe(CoinHeight(u - e, v), centre)) / (2f * e);
            float dhdv = (Safe(CoinHeight(u, v + e), centre) - Safe(CoinHeight(u, v - e), centre)) / (2f * e);
            // Scaling the slopes by 0.35 keeps the relief looking shallow.
            Vector3 normal = new Vector3(-dhdu * 0.35f, -dhdv * 0.35f, 1f).normalized;

            // the rim's slope estimate flips sign right on the silhouette; just use the
            // outward normal there, which is what a lit edge should point at anyway
            float r = Mathf.Sqrt(u * u + v * v) / CoinR;
            if (r > 0.985f) normal = new Vector3(u, v, 0.4f).normalized;

            float diff = Mathf.Max(0f, Vector3.Dot(normal, Light));
            // The reflected light's z is how much of it heads straight at the viewer along +z, and
            // that is all the highlight reads.
            Vector3 half = Vector3.Reflect(-Light, normal);
            float spec = Mathf.Pow(Mathf.Max(0f, half.z), 24f);

            Color shadow = new Color(0.55f, 0.33f, 0.05f);
            Color gold   = new Color(0.96f, 0.72f, 0.2f);
            Color lit    = new Color(1f, 0.93f, 0.62f);
            // shade spans 0.28 to 1.23. For example, full light (diff = 1) lands 23% of the way
            // from gold to lit.
            float shade = 0.28f + 0.95f * diff;
            Color surface = shade < 1f ? Color.Lerp(shadow, gold, shade)
                                       : Color.Lerp(gold, lit, shade - 1f);

            // a broad, restrained specular sweep
            surface += new Color(1f, 0.96f, 0.82f) * (0.55f * spec);

            // a thin diagonal glint stroke, fainter on the rim
            float stroke = Mathf.Exp(-Mathf.Pow(((u - v) * 0.9f + 0.35f), 2f) / 0.04f);
            surface += new Color(1f, 0.95f, 0.75f) * 0.12f * stroke * (r < 0.82f ? 1f : 0.4f);

            // Adding three-component colours also adds their alpha of 1. Alpha must be reset
            // before Make premultiplies by it.
            surface.a = 1f;
            return surface;
        }

        // a sample just off the piece reads as off the piece, so the outline stays crisp
        static float Safe(float h, float fallback) => h < 0f ? fallback - 0.3f : h;

        // ---- the gem --------------------------------------------------------------

        /// <summary>
        /// Heights are in gem-local space: y in gem units above centre (table at +0.62,
        /// girdle at +0.20, tip at -0.92), and the half-width at each height interpolated
        /// from TableHalf and GirdleHalf. The profile is hand-tuned rather than derived from
        /// an idealised cut - the goal is a readable silhouette with a long tip and a broad
        /// table.
        /// </summary>
        const float TableY = 0.62f;
        const float GirdleY = 0.20f;
        const float TipY = -0.92f;
        const float TableHalf = 0.50f;
        const float GirdleHalf = 0.92f;

        static Color GemPixel(float u, float v)
        {
            if (v > TableY || v < TipY) return Color.clear;

            // Half-width grows from 0 at the tip to 0.92 at the girdle, then narrows to 0.50 at
            // the table. For example, v = 0.41 gives 0.71.
            float half = v >= GirdleY
                ? Mathf.Lerp(GirdleHalf, TableHalf, (v - GirdleY) / (TableY - GirdleY))
                : Mathf.Lerp(0f, GirdleHalf, (v - TipY) / (GirdleY - TipY));

            if (Mathf.Abs(u) > half) return Color.clear;

            // normalised horizontal position inside this height's own cross-section, so
            // the facet breakpoints below stay proportional as the silhouette tapers
            float s = u / Mathf.Max(half, 0.0001f);

            Color hue = new Color(0.60f, 0.36f, 0.98f);

            // --- base tone: which facet this point is on, by height band and by s ---
            float light, edge;
            if (v >= GirdleY)
            {
                // crown facets, left to right
                float[] breaks = { -0.62f, -0.20f, GirdleY, TableY };
                // band counts how many breaks s exceeds, so tones needs exactly one more entry
                // than breaks.
                float[] tones  = { 1.20f, 1.35f, 1.05f, 0.85f, 0.68f };
                int band = 0;
                while (band < breaks.Length && s > breaks[band]) band++;
                light = tones[band];
                edge = float.MaxValue;
                // edge is the distance, in icon units (s times half), to the nearest facet line or
                // horizontal edge. Within 0.018 of a line the colour blends up to 45% toward pale.
                foreach (float b in breaks) edge = Mathf.Min(edge, Mathf.Abs(s - b) * half);
                edge = Mathf.Min(edge, Mathf.Abs(v - GirdleY));
                edge = Mathf.Min(edge, Mathf.Abs(v - TableY));
                if (v > 0.57f) light += 0.15f;                 // table: brightest flat face
            }
            else
            {
                // Pavilion facets use the same band rule as the crown: three breaks, four tones.
                float[] breaks = { -0.50f, 0f, 0.50f };
                float[] tones  = { 0.95f, 0.72f, 0.52f, 0.38f };
                int band = 0;
                while (band < breaks.Length && s > breaks[band]) band++;
                light = tones[band];
                edge = float.MaxValue;
                foreach (float b in breaks) edge = Mathf.Min(edge, Mathf.Abs(s - b) * half);
                edge = Mathf.Min(edge, Mathf.Abs(v - GirdleY));
                // Facets darken to 75% at the tip.
                light *= Mathf.Lerp(0.75f, 1f, (v - TipY) / (GirdleY - TipY));  // pavilion depth
            }

            // Tones above 1 brighten toward a pale lilac; tones below 1 fall toward 30% of the
            // hue.
            Color surface = light <= 1f
                ? Color.Lerp(hue * 0.3f, hue, light)
                : Color.Lerp(hue, new Color(0.92f, 0.85f, 1f), light - 1f);

            // thin facet edges so the "cut" reads as discrete planes, not a smooth ball
            surface = Color.Lerp(surface, new Color(0.95f, 0.9f, 1f),
                                 0.45f * (1f - Mathf.Clamp01(edge / 0.018f)));

            // a dark outline along the silhouette's sides
            float rightEdge = half - Mathf.Abs(u);
            // The outline covers the last 0.035 of half-width on both sides, since Abs folds the
            // left side onto the right.
            surface = Color.Lerp(surface, new Color(0.2f, 0.08f, 0.38f),
                                 0.7f * (1f - Mathf.Clamp01(rightEdge / 0.035f)));

            // and along the table's top edge
            if (v > 0.59f)
                surface = Color.Lerp(surface, new Color(0.2f, 0.08f, 0.38f), 0.6f);

            // --- the one star: a pinpoint of fire on the upper-left, plus a soft bloom ---
            float hx = u + 0.42f, hy = v - 0.42f;
            // Two thin diamonds form the horizontal and vertical rays, each reaching 1/9 ≈ 0.11
            // along its long axis, centred at (-0.42, 0.42).
            float ray = Mathf.Max(0f, 1f - (Mathf.Abs(hx) * 9f + Mathf.Abs(hy) * 40f)) +
                        Mathf.Max(0f, 1f - (Mathf.Abs(hx) * 40f + Mathf.Abs(hy) * 9f));
            ray += 0.8f * Mathf.Exp(-(hx * hx + hy * hy) / 0.003f);    // tight bright core
            surface = Color.Lerp(surface, Color.white, Mathf.Clamp01(ray));

            surface.a = 1f;
            return surface;
        }

        /// <summary>
        /// Statics survive between play sessions when domain reload is off. Clearing them makes the
        /// getters rebuild the sprites.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { gem = null; coin = null; }
    }
}
