/*
 * Builds white placeholder sprites in code and hands them out as shared, cached instances. Each
 * shape property builds its sprite on first access through Build and keeps it in a static field.
 * The `!field` check is Unity's destroyed-object test, so a destroyed sprite is rebuilt on the
 * next read. The pixel functions map pixel indices to coordinates from -1 to 1 around the centre
 * and return white with alpha carrying the shape, so the renderer tint supplies the colour. Stripe
 * caches one sprite per band colour, and CreateRenderer puts any sprite on a new child object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Core
{
    /// <summary>
    /// Generates tiny procedural sprites so the table, balls and cue work with zero art assets:
    /// a square, a hard-edged disc, a ring, a soft disc and striped ball badges. Sprite pixels are
    /// tinted by the SpriteRenderer, so one white sprite covers every colour.
    /// </summary>
    public static class PlaceholderSprites
    {
        /// <summary>
        /// Side length in pixels for every sprite except Square. The pixel functions also divide by
        /// this value, so they only line up with textures of exactly this size.
        /// </summary>
        private const int Resolution = 128;

        private static Sprite square;
        private static Sprite circle;   // solid disc, hard 1-px edge
        private static Sprite ring;
        private static Sprite softDisc; // bright core, soft falloff rim
        private static readonly Dictionary<Color, Sprite> stripes = new Dictionary<Color, Sprite>();

        public static Sprite Square
        {
            get
            {
                if (!square)
                {
                    // Four pixels are enough for a flat colour, and it still covers one world unit
                    // because pixelsPerUnit equals the size.
                    square = Build(4, (_, _) => Color.white, "PlaceholderSquare");
                }
                return square;
            }
        }

        public static Sprite Circle
        {
            get
            {
                if (!circle)
                {
                    circle = Build(Resolution, CirclePixel, "PlaceholderCircle");
                }
                return circle;
            }
        }

        public static Sprite Ring
        {
            get
            {
                if (!ring)
                {
                    ring = Build(Resolution, RingPixel, "PlaceholderRing");
                }
                return ring;
            }
        }

        /// <summary>White disc with a soft falloff toward the rim.</summary>
        public static Sprite SoftDisc
        {
            get
            {
                if (!softDisc)
                {
                    softDisc = Build(Resolution, SoftDiscPixel, "PlaceholderSoftDisc");
                }
                return softDisc;
            }
        }

        /// <summary>
        /// Ball badge: a solid circle whose middle band is <paramref name="band"/>. Cached per
        /// colour.
        /// </summary>
        public static Sprite Stripe(Color band)
        {
            // The `&& cached` test skips an entry whose sprite has been destroyed, so it is
            // rebuilt and overwritten below.
            if (stripes.TryGetValue(band, out Sprite cached) && cached)
            {
                return cached;
            }

            Sprite sprite = Build(Resolution, (x, y) =>
            {
                Color disc = CirclePixel(x, y);
                // Rows in the middle half of the height (|v| < 0.5) form the band; at 128 pixels
                // that is rows 32 to 95.
                float v = (y + 0.5f) / Resolution * 2f - 1f;
                bool inBand = Mathf.Abs(v) < 0.5f;
                Color c = inBand ? band : new Color(0.96f, 0.95f, 0.88f);
                // Alpha comes from the circle, so the stripe keeps the same hard rim as Circle.
                return new Color(c.r, c.g, c.b, disc.a);
            }, "PlaceholderStripe");

            stripes[band] = sprite;
            return sprite;
        }

        private static Color CirclePixel(int x, int y)
        {
            float fx = (x + 0.5f) / Resolution * 2f - 1f;
            float fy = (y + 0.5f) / Resolution * 2f - 1f;
            float dist = Mathf.Sqrt((fx * fx) + (fy * fy));
            const float edgeSoftness = 1.0f / Resolution;
            // Alpha falls from 1 to 0 as dist goes from 1 - 1/128 to 1, which is half a pixel. For
            // example, dist 0.996 gives 0.004 × 128 = 0.512.
            float alpha = Mathf.Clamp01((1f - dist) / edgeSoftness);
            return new Color(1f, 1f, 1f, alpha);
        }

        // Quadratic falloff: bright core, fading low-alpha edges.
        private static Color SoftDiscPixel(int x, int y)
        {
            float fx = (x + 0.5f) / Resolution * 2f - 1f;
            float fy = (y + 0.5f) / Resolution * 2f - 1f;
            // Alpha is (1 - r²)², which is 1 at the centre, 0.5625 at half radius and 0 at the
            // rim.
            float falloff = Mathf.Clamp01(1f - ((fx * fx) + (fy * fy)));
            float alpha = falloff * falloff;
            return new Color(1f, 1f, 1f, alpha);
        }

        private static Color RingPixel(int x, int y)
        {
            float fx = (x + 0.5f) / Resolution * 2f - 1f;
            float fy = (y + 0.5f) / Resolution * 2f - 1f;
            float dist = Mathf.Sqrt((fx * fx) + (fy * fy));
            const float bandWidth = 1.0f / Resolution;
            float outer = Mathf.Clamp01((1f - dist) / bandWidth);
            // The inner ramp starts at distance 0.85. Multiplying it by the outer rim fade leaves
            // a ring covering roughly the outer 15% of the radius.
            float inner = Mathf.Clamp01((dist - 0.85f) / bandWidth);
            return new Color(1f, 1f, 1f, outer * inner);
        }

        private static Sprite Build(int size, System.Func<int, int, Color> pixel, string name)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };

            Color[] colors = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Rows are stored one after another, and Texture2D.SetPixels reads them bottom
                    // row first.
                    colors[(y * size) + x] = pixel(x, y);
                }
            }

            texture.SetPixels(colors);
            // Dropping the CPU copy saves memory, but the texture pixels can no longer be read or
            // changed afterwards.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                pixelsPerUnit: size);
            sprite.name = name;
            // DontSave keeps the sprite out of saved scenes and stops it being unloaded as unused
            // while the static fields still hold it.
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        /// <summary>Creates a child GameObject holding a tinted SpriteRenderer.</summary>
        public static SpriteRenderer CreateRenderer(string name, Transform parent, Sprite sprite, Color color, int sortingOrder)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, worldPositionStays: false);
            SpriteRenderer spriteRenderer = go.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = sprite;
            spriteRenderer.color = color;
            spriteRenderer.sortingOrder = sortingOrder;
            return spriteRenderer;
        }
    }
}
