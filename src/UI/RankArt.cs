using System.Collections.Generic;
using UnityEngine;
using ElteRel.Core;
using ElteRel.Progression;

namespace ElteRel.UI
{
    /// <summary>
    /// Distinct metal per rank. Bronze, Silver and Gold get a beveled shield with a carved
    /// star; Diamond gets a faceted gem with an emissive core.
    /// </summary>
    public static class RankArt
    {
        static readonly Dictionary<RankTier, Sprite> emblems = new Dictionary<RankTier, Sprite>();

        /// <summary>
        /// With domain reload off in the editor, statics survive between play sessions, and
        /// clearing here drops the previous session's sprites.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => emblems.Clear();

        public static Color Metal(RankTier t)
        {
            switch (t)
            {
                case RankTier.Silver: return new Color(0.82f, 0.85f, 0.9f);
                case RankTier.Gold: return new Color(1f, 0.8f, 0.32f);
                case RankTier.Diamond: return new Color(0.55f, 0.9f, 1f);
                // Bronze, and any tier not listed above.
                default: return new Color(0.8f, 0.5f, 0.28f);
            }
        }

        /// <summary>
        /// Six hex digits with no leading '#'.
        /// </summary>
        public static string Hex(RankTier t) => ColorUtility.ToHtmlStringRGB(Metal(t));

        /// <summary>2x2 supersampling keeps the diagonal diamond and shield edges
        /// off staircases.</summary>
        const int Size = 128;
        /// <summary>
        /// Samples per axis: 2 gives 4 shading calls per pixel, or 65,536 per 128×128 emblem.
        /// </summary>
        const int Samples = 2;

        public static Sprite Emblem(RankTier tier)
        {
            // A destroyed sprite compares equal to null under Unity's overloaded check, so it gets
            // rebuilt.
            if (emblems.TryGetValue(tier, out var cached) && cached) return cached;
            var pixels = new Color[Size * Size];
            var metal = Metal(tier);
            var light = new Vector3(-0.5f, 0.65f, 0.6f).normalized; // top-left key light
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    Color sum = Color.clear;
                    for (int sy = 0; sy < Samples; sy++)
                        for (int sx = 0; sx < Samples; sx++)
                        {
                            // Sub-sample centres: x=0, sx=0 gives -0.996, and x=127, sx=1 gives
                            // 0.996.
                            float u = (x + (sx + 0.5f) / Samples) / Size * 2f - 1f; // -1..1, +v up
                            float v = (y + (sy + 0.5f) / Samples) / Size * 2f - 1f;
                            sum += tier == RankTier.Diamond ? Gem(u, v, light) : Shield(u, v, metal, light);
                        }
                    pixels[y * Size + x] = sum / (Samples * Samples); // area coverage = AA
                }
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
                { name = "Rank" + tier, filterMode = FilterMode.Trilinear, hideFlags = HideFlags.DontSave };
            tex.SetPixels(pixels);
            // Builds the mipmaps, then drops the CPU copy, so the pixels can't be read back
            // afterwards.
            tex.Apply(true, true);
            var sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.DontSave;
            emblems[tier] = sprite;
            return sprite;
        }

        /// <summary>Heater shield: vertical sides above, elliptical taper below, beveled
        /// along every edge.</summary>
        static Color Shield(float u, float v, Color metal, Vector3 light)
        {
            float yt = 0.2f;
            // The taper reaches zero width at v = 0.2 - 1.15 = -0.95, the bottom cutoff; at v =
            // -0.375, half ≈ 0.78 × 0.866 ≈ 0.675.
            float half = v > yt ? 0.78f : 0.78f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((yt - v) / 1.15f, 2f)));
            if (v > 0.85f || v < -0.95f || Mathf.Abs(u) > half) return Color.clear;
            float dE = Mathf.Min(half - Mathf.Abs(u), Mathf.Min(0.85f - v, v + 0.95f));
            // edge is 0 at the rim and reaches 1 at 0.14 inside.
            float edge = Mathf.Clamp01(dE / 0.14f); // one bevel band, all around

            // Beveled: the surface normal leans out near the edge and catches the light.
            var n = new Vector3(-u * (1f - edge) * 2f, v * (1f - edge) * 0.8f, 1f).normalized;
            float ndl = Mathf.Max(0f, Vector3.Dot(n, light));
            Color c = metal * (0.35f + 0.85f * ndl) + Color.white * Mathf.Pow(ndl, 24f) * 0.6f;
            if (edge >= 1f) c = Color.Lerp(c, metal * 0.45f, 0.55f); // flat face sits darker than the bevel
            float star = RuneArt.Star(u / 0.5f, (v + 0.02f) / 0.5f, 4f / Size, 0.42f);
            if (star > 0f) c = Color.Lerp(c, metal * (1.1f + 0.2f * v) + Color.white * 0.15f, star);
            // Alpha ramps over 0.025 in u,v, about 1.6 pixels at Size 128.
            c.a = Mathf.Clamp01(dE * 40f); // soft AA edge all around
            return c;
        }

        /// <summary>Brilliant-cut gem: a wide facet row over a point-down pavilion, with an
        /// emissive core; pure white fires only in a thin top glint.</summary>
        static Color Gem(float u, float v, Vector3 light)
        {
            float yt = 0.25f;
            float dy = v - yt;
            float tr = 0.85f - Mathf.Max(0f, dy) * 0.9f;
            // At dy = 0.4 the crown top is 0.85 - 0.36 = 0.49 each side, and the pavilion narrows
            // to a point at dy = -1.15.
            float half = dy >= 0f ? tr : 0.85f * (1f + dy / 1.15f);
            if (dy > 0.4f || dy < -1.15f || Mathf.Abs(u) > half) return Color.clear;
            // u/half spans -1..1, giving facets 0..4 across (5 only exactly at the rim), and +10
            // gives the crown its own shades.
            int facet = Mathf.FloorToInt((u / Mathf.Max(half, 0.01f) + 1f) * 2.5f) + (dy >= 0f ? 10 : 0);
            float glow = 0.55f + 0.45f * Mathf.Sin(facet * 1.9f + 0.7f);
            Color c = Color.Lerp(new Color(0.25f, 0.55f, 0.95f), new Color(0.75f, 0.97f, 1f), glow);
            if (dy >= 0f && dy < 0.03f) c = Color.white; // thin top glint
            // The hot spot is centred at u = -0.32, dy = 0.2 with radius 0.12 and squared falloff.
            float core = Mathf.Pow(Mathf.Max(0f, 1f - new Vector2(u + 0.32f, dy - 0.2f).magnitude / 0.12f), 2f);
            c += Color.white * core; // emissive hot core
            c.a = Mathf.Clamp01((half - Mathf.Abs(u)) * 40f);
            return c;
        }
    }
}
