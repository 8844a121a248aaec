using UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>
    /// Procedural sprites for the smoke effects, so a cloud can be squashed, grown, spun and stretched
    /// non-uniformly without ever showing a square or a blocky edge.
    /// </summary>
    public static class SmokeArt
    {
        private static Sprite puff;
        private static Sprite blanket;
        private static Sprite ring;
        private static Sprite bomb;

        /// <summary>
        /// Generic puff (the round dust clouds under the leaping ball); the wavy, noisy rim keeps it from reading
        /// as a smoke ring.
        /// </summary>
        public static Sprite Puff
        {
            get
            {
                // Unity's overloaded bool test is also false for a destroyed sprite, so a sprite
                // lost to a scene unload is rebuilt here rather than returned dead.
                if (!puff)
                {
                    puff = Build("SmokePuff", 128, 128, (nx, ny) =>
                    {
                        var r = Mathf.Sqrt(nx * nx + ny * ny);
                        var ang = Mathf.Atan2(ny, nx);
                        // The rim radius wobbles around 0.78 by up to ±0.2, and alpha ramps over
                        // 0.35 inside it. With both sines at zero, r = 0.78 is clear and r = 0.43
                        // is opaque.
                        var edge = (0.78f + 0.12f * Mathf.Sin(ang * 5f + 1.3f) + 0.08f * Mathf.Sin(ang * 9f) - r) / 0.35f;
                        var a = Mathf.Clamp01(edge);
                        var fade = 0.6f + 0.4f * Mathf.PerlinNoise(nx * 3f + 10f, ny * 3f + 4f);
                        // Squaring the ramp keeps the rim thin and soft while the noise only dims
                        // the interior, down to 60%.
                        return new Color(1, 1, 1, a * a * fade);
                    });
                }
                return puff;
            }
        }

        /// <summary>Long flat ground slab for the big smoke; a round dot scaled non-uniformly smears into a square</summary>
        public static Sprite Blanket
        {
            get
            {
                if (!blanket)
                {
                    blanket = Build("SmokeBlanket", 128, 64, (nx, ny) =>
                    {
                        var along = 1f - Mathf.Abs(nx);
                        var across = 1f - Mathf.Abs(ny);
                        var wavy = 0.04f * Mathf.PerlinNoise(nx * 4f + 7f, ny * 4f);
                        // Alpha reaches full about 0.09 in from the nearest edge, up to 0.04 more
                        // where the noise pushes it. Doubling the cross distance makes the slab
                        // fade at the long ends before the sides.
                        var core = Mathf.Clamp01((Mathf.Min(along, across * 2f) - wavy) / 0.09f);
                        var grain = 0.92f + 0.08f * Mathf.PerlinNoise(nx * 6f, ny * 3f + 2f);
                        return new Color(1, 1, 1, Mathf.SmoothStep(0f, 1f, core) * grain);
                    });
                }
                return blanket;
            }
        }

        /// <summary>Soft ring (the rippling burst outline)</summary>
        public static Sprite Ring
        {
            get
            {
                if (!ring)
                {
                    ring = Build("SmokeRing", 128, 128, (nx, ny) =>
                    {
                        var r = Mathf.Sqrt(nx * nx + ny * ny);
                        // Alpha peaks at radius 0.85 and is zero outside 0.73–0.97, so the centre
                        // stays transparent.
                        var a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.85f) / 0.12f);
                        return new Color(1, 1, 1, a);
                    });
                }
                return ring;
            }
        }

        /// <summary>Black bomb with a lit fuse, a specular gloss and a faint spherical lambert</summary>
        public static Sprite Bomb
        {
            get
            {
                if (!bomb)
                {
                    bomb = Build("SmokeBomb", 64, 64, (nx, ny) =>
                    {
                        var r = Mathf.Sqrt(nx * nx + ny * ny);
                        // The fuse and spark are tested before the body cutoff because they lie
                        // outside the radius-0.7 ball.
                        if (Mathf.Abs(nx - 0.25f) < 0.09f && ny > 0.55f && ny < 0.85f) return new Color(0.75f, 0.68f, 0.55f, 1f);
                        if (new Vector2(nx - 0.32f, ny - 0.9f).magnitude < 0.09f) return new Color(1f, 0.8f, 0.4f, 1f);
                        if (r > 0.7f) return Color.clear;
                        // This is a sphere normal for radius 0.7 (0.49 = 0.7²), so the lighting
                        // falls to the rim at the edge of the ball.
                        var n = new Vector3(nx / 0.7f, ny / 0.7f, Mathf.Sqrt(Mathf.Max(0f, 1f - r * r / 0.49f)));
                        var diff = Mathf.Max(0f, Vector3.Dot(n, new Vector3(-0.5f, 0.6f, 0.62f).normalized));
                        var c = new Color(0.07f, 0.075f, 0.09f) * (0.6f + 0.9f * diff) + Color.white * Mathf.Pow(diff, 24f) * 0.5f;
                        // The edge is antialiased over 0.025: alpha is 1 at r ≤ 0.675 and 0 at r =
                        // 0.7.
                        c.a = Mathf.Clamp01((0.7f - r) * 40f);
                        return c;
                    });
                }
                return bomb;
            }
        }

        private static Sprite Build(string name, int w, int h, System.Func<float, float, Color> f)
        {
            var pixels = new Color[w * h];
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    // Pixel centres map onto -1..1 on each axis. For w = 128, x = 0 gives -0.992
                    // and x = 127 gives 0.992.
                    pixels[y * w + x] = f((x + 0.5f) / w * 2f - 1f, (y + 0.5f) / h * 2f - 1f);
                }
            }
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            texture.SetPixels(pixels);
            // This drops the CPU pixel copy; the texture can't be read or rewritten afterwards.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            // Pixels per unit equals the longer side, so the sprite is 1 world unit along that
            // side. The blanket is 1 × 0.5.
            var sprite = Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), w > h ? w : h);
            sprite.name = name;
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        // Drop the cached sprites when the runtime assembly (re)loads.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            puff = blanket = ring = bomb = null;
        }
    }
}
