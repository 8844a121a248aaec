/*
 * Draws pool-ball icons in code and caches one sprite per ball number for the scoreboard. Sprite
 * paints a 64x64 antialiased disc in the ball's catalog colour, with off-white ends for stripes,
 * simple shading and a white centre spot on numbered balls. Create wraps that sprite in a UI image
 * and lays the number over it as a label. The cache is emptied on subsystem registration, so each
 * play session builds its sprites again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ElteRel.Core;

namespace ElteRel.UI
{
    /// <summary>Round ball icons for the scoreboard: the ball's colour with a
    /// number spot, drawn into a cached 64x64 sprite so the hud needs no
    /// asset files.</summary>
    public static class BallIcons
    {
        private static readonly Color[] colors = BallCatalog.DefaultColors();
        private static readonly Dictionary<int, Sprite> sprites = new();

        /// <summary>
        /// Numbers outside the colour table, negatives included, fall back to grey instead of
        /// throwing.
        /// </summary>
        public static Color ColorOf(int ball)
        {
            return ball >= 0 && ball < colors.Length ? colors[ball] : Color.grey;
        }

        public static Sprite Sprite(int ball)
        {
            // A destroyed sprite can still sit in the dictionary, so the entry must also test live
            // before reuse; otherwise it is rebuilt and replaced.
            if (sprites.TryGetValue(ball, out var cached) && cached) { return cached; }
            const int s = 64;
            var pixels = new Color32[s * s];
            var body = ColorOf(ball);
            bool stripe = BallCatalog.KindOf(ball) == BallKind.Stripe;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    // Pixel centres map to -1..1 on both axes, so r = 1 marks the disc's edge.
                    float u = (x + 0.5f) / s * 2f - 1f;
                    float v = (y + 0.5f) / s * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // One pixel spans 1/32 of r, so at r = 1 - 1/32 alpha is (1/32) * 32 = 1,
                    // fading to 0 at the edge.
                    float alpha = Mathf.Clamp01((1f - r) * s * 0.5f);  // ~1px antialiased edge
                    // Stripes keep the body colour only where |v| < 0.5, the middle half; the top
                    // and bottom quarters are off-white.
                    Color c = stripe ? (Mathf.Abs(v) < 0.5f ? body : new Color(0.96f, 0.95f, 0.9f)) : body;
                    if (ball == 0) { c = new Color(0.96f, 0.95f, 0.9f); }
                    // A little shading and specular so it reads as a ball.
                    float spec = Mathf.Clamp01(1f - 0.35f * Vector2.Distance(new Vector2(u, v), new Vector2(-0.35f, 0.4f)));
                    c *= 0.7f + 0.35f * spec;
                    // White number spot at the centre of the body.
                    if (ball > 0 && u * u + v * v < 0.36f * 0.36f)
                    {
                        c = new Color(0.97f, 0.97f, 0.95f);
                    }
                    c.a = alpha;
                    pixels[y * s + x] = c;
                }
            }
            // Mipmaps with trilinear filtering keep small icons smooth; Apply(true, true) builds
            // them and drops the CPU-side pixel copy.
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, true)
            {
                name = "BallIcon" + ball, hideFlags = HideFlags.DontSave,
                filterMode = FilterMode.Trilinear
            };
            tex.SetPixels32(pixels);
            tex.Apply(true, true);
            var sprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.DontSave;
            sprites[ball] = sprite;
            return sprite;
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            sprites.Clear();
        }

        /// <summary>A circle image of the ball, returning its RectTransform.</summary>
        public static RectTransform Create(Transform parent, int ball, float size, bool dim = false)
        {
            var image = UiKit.Panel("Ball" + ball, parent, dim ? new Color(1f, 1f, 1f, 0.25f) : Color.white,
                0, false);
            image.sprite = Sprite(ball);
            image.type = Image.Type.Simple;
            image.preserveAspect = true;
            UiKit.Size(image, size, size);
            image.rectTransform.sizeDelta = new Vector2(size, size);
            if (ball > 0)
            {
                // Font size is 32% of the icon, so a 40-unit ball gets size 13.
                var number = UiKit.Label("N", image.transform, ball.ToString(), Mathf.RoundToInt(size * 0.32f),
                    TextAnchor.MiddleCenter, new Color(0.08f, 0.08f, 0.08f, dim ? 0.3f : 1f), FontStyle.Bold);
                UiKit.Stretch(number.rectTransform, 0f);
            }
            return image.rectTransform;
        }
    }
}
