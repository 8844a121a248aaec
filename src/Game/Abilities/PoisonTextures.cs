using System;
using UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>
    /// Procedural textures for the Poison Plate look.
    ///
    /// Everything is deterministic (plain integer hashing and a fixed seed), so two
    /// runs write the same pixels.
    /// </summary>
    public static class PoisonTextures
    {
        /// <summary>
        /// Runs before any scene loads, so cached textures from an earlier play session are dropped
        /// and rebuilt even when statics survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            halo = ooze = null;
            smokePuffs = null;
            bubble = null;
        }

        static Texture2D ooze;
        static Texture2D halo;
        static Sprite[] smokePuffs;
        static Sprite bubble;

        /// <summary>
        /// Cheap 2-D integer hash into [0,1). No statics, no System.Random, so it is
        /// thread-safe and fully reproducible.
        /// </summary>
        static float Hash(int x, int y, int seed)
        {
            // The multiplications overflow on purpose; the wraparound is part of the hash, and a
            // checked context would throw OverflowException instead.
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + seed * 982451653;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                // Keeps only the low 16 bits, so results step in units of 1/65535.
                return (uint)((h ^ (int)((uint)h >> 16)) & 0xffff) / 65535f;
            }
        }

        /// <summary>
        /// Smoothly noise. <paramref name="periodX"/> wraps horizontally (0 = none), so
        /// the same function tiles across a cylinder seam.
        /// </summary>
        static float Noise(float x, float y, int periodX, int seed)
        {
            int x0 = Mathf.FloorToInt(x);
            int y0 = Mathf.FloorToInt(y);
            float fx = x - x0;
            float fy = y - y0;

            // Smoothstep the interpolation weights so ridges do not show as creases.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);

            int ax = x0;
            int bx = x0 + 1;
            // Only the x lattice wraps, so cell periodX-1 blends into cell 0 and the left and
            // right texture edges match.
            if (periodX > 0)
            {
                // C# % keeps the sign of the dividend, so a second add-and-mod is needed for
                // negative cells: -1 with period 8 gives ((-1 % 8) + 8) % 8 = 7.
                ax = ((ax % periodX) + periodX) % periodX;
                bx = ((bx % periodX) + periodX) % periodX;
            }

            float a = Hash(ax, y0, seed);
            float b = Hash(bx, y0, seed);
            float c = Hash(ax, y0 + 1, seed);
            float d = Hash(bx, y0 + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        /// <summary>
        /// Hermite falloff between two edges.
        /// </summary>
        static float Edge(float e0, float e1, float x)
        {
            // Example: Edge(0.35, 1, 0.675) gives t = 0.5 and returns 0.5.
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        static float Fbm(float x, float y, int periodX, int seed, int octaves = 4)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            for (int o = 0; o < octaves; o++)
            {
                sum += Noise(x, y, periodX, seed + o * 31) * amp;
                norm += amp;
                x *= 2f; y *= 2f; amp *= 0.5f;
                // x doubles every octave, so the period doubles too and each octave still wraps at
                // the same u. Ooze's broad layer wraps at 8, then 16, 32 and 64.
                if (periodX > 0) periodX *= 2;
            }
            // With 4 octaves, norm = 0.5 + 0.25 + 0.125 + 0.0625 = 0.9375. Dividing by it keeps
            // the sum in Noise's own range.
            return sum / norm;
        }

        static Texture2D NewTexture(int w, int h, string name, TextureWrapMode wrapU)
        {
            // The texture has a mip chain; Apply(true, false) rebuilds the mips and leaves the
            // pixels readable.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true)
            {
                name = name,
                hideFlags = HideFlags.DontSave,
                wrapModeU = wrapU,
                wrapModeV = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 2,
            };
            return t;
        }

        /// <summary>
        /// The main mid-dark ooze body. U is a full 360° around the cup cylinder, V runs
        /// from the rim (top) to the cup's lower lip (bottom); the slime is thickest
        /// midway between the two.
        /// </summary>
        public static Texture2D Ooze
        {
            get
            {
                // A destroyed texture tests false here, so it is rebuilt rather than returned.
                if (ooze) return ooze;
                var t = NewTexture(256, 64, "PoisonOoze", TextureWrapMode.Repeat);
                var px = new Color32[256 * 64];

                // A fixed ring of "hot" spots placed once, deterministically, so the
                // brightest streams never line up into a pattern.
                var rnd = new System.Random(7);
                var hot = new System.Collections.Generic.List<(float u, float v, float r)>();
                for (int i = 0; i < 16; i++)
                    hot.Add(((float)rnd.NextDouble(), 0.25f + 0.5f * (float)rnd.NextDouble(),
                             0.025f + 0.045f * (float)rnd.NextDouble()));

                var deep = new Color(0.04f, 0.28f, 0.08f);
                var mid  = new Color(0.20f, 0.66f, 0.16f);
                var hi   = new Color(0.66f, 1.00f, 0.38f);

                for (int j = 0; j < 64; j++)
                {
                    // v = 0 is the rim; 1 is the lower lip.
                    float v = j / 63f;
                    for (int i = 0; i < 256; i++)
                    {
                        // Divides by 256, not 255, so the last column stops one step short of u =
                        // 1 and does not repeat the first column under Repeat wrap.
                        float u = i / 256f;

                        // Two noise layers, one per purpose, both tileable across u.
                        float broad = Fbm(u * 8f, v * 2f, 8, 11);            // slow streaks
                        // The 3.1 offset still tiles: at u = 1, x is 16 + 3.1, which wraps to 3.1,
                        // the same value as at u = 0.
                        float ripple = Fbm(u * 8f * 2f + 3.1f, v * 4f, 16, 23, 3); // cross-hatch

                        // Depth away from both the rim and the lower lip.
                        float depth = 1f - Mathf.Abs(v * 2f - 1f);

                        // Coverage fades out toward the rim and the lip, with a noisy edge.
                        float drip = Mathf.SmoothStep(0f, 1f,
                            Mathf.Clamp01((depth - 0.18f + (broad - 0.5f) * 0.45f) / 0.22f));

                        // Bright ridges where the ooze is deepest.
                        float spine = Mathf.Pow(Mathf.Clamp01(depth * 1.15f + (ripple - 0.5f) * 0.5f), 2.2f);

                        var c = Color.Lerp(deep, mid, Mathf.Clamp01(depth * 1.6f + (broad - 0.5f)));
                        c = Color.Lerp(c, hi, spine * (0.55f + 0.45f * ripple));

                        // Hot spots read as active undulation or bubbles. Falloff wraps.
                        float glint = 0f;
                        foreach (var (hu, hv, hr) in hot)
                        {
                            float du = Mathf.Abs(u - hu);
                            // Takes the shorter way round the seam, so spots near u = 0 also light
                            // pixels near u = 1. The u distance is doubled, and the v distance is
                            // weighted by 0.25 under the root.
                            du = Mathf.Min(du, 1f - du) * 4f * 0.5f;
                            float d = Mathf.Sqrt(du * du + (v - hv) * (v - hv) * 0.25f) / hr;
                            // The glint peaks on a ring at d = 0.85 and is zero past d = 1.05.
                            // Inside the ring it adds 0.25. Max, not a sum, so overlapping spots
                            // never brighten each other.
                            if (d < 1.2f)
                                glint = Mathf.Max(glint, Mathf.Clamp01(1f - Mathf.Abs(d - 0.85f) / 0.2f) * 0.9f
                                                         + (d < 0.85f ? 0.25f : 0f));
                        }
                        // Scaled by drip, so no glint appears where there is no ooze.
                        c = Color.Lerp(c, new Color(0.85f, 1f, 0.7f), glint * drip * 0.6f);

                        float alpha = drip * (0.78f + 0.22f * ripple);
                        px[j * 256 + i] = new Color(c.r, c.g, c.b, alpha);
                    }
                }
                t.SetPixels32(px);
                t.Apply(true, false);
                return ooze = t;
            }
        }

        /// <summary>
        /// A soft white band for the rim halo; its alpha carries the falloff.
        /// </summary>
        public static Texture2D Halo
        {
            get
            {
                if (halo) return halo;
                var t = NewTexture(4, 64, "PoisonHalo", TextureWrapMode.Clamp);
                var px = new Color32[4 * 64];
                for (int j = 0; j < 64; j++)
                {
                    // Peaks midway down the strip and feathers to zero at both ends.
                    // Four equal columns: the band only varies along v.
                    float t1 = 1f - Mathf.Abs(j / 63f * 2f - 1f);
                    float k = Mathf.SmoothStep(0f, 1f, t1);
                    for (int i = 0; i < 4; i++)
                    {
                        // The alpha carries the falloff; the colour stays white.
                        px[j * 4 + i] = new Color(1f, 1f, 1f, k * k);
                    }
                }
                t.SetPixels32(px);
                t.Apply(true, false);
                return halo = t;
            }
        }

        /// <summary>
        /// Three smoke puff sprites, all of one family so the billowing cloud does not
        /// look stamped out of different sources. A little 2-D value-noise, shaped down
        /// hard toward the sheet edge so individual sprites never show a square rim even
        /// at full size.
        /// </summary>
        public static Sprite[] SmokePuffs
        {
            get
            {
                // Only the first sprite is checked; if it has been destroyed, all three are
                // rebuilt.
                if (smokePuffs != null && smokePuffs.Length > 0 && smokePuffs[0]) return smokePuffs;
                smokePuffs = new Sprite[3];
                for (int s = 0; s < smokePuffs.Length; s++)
                {
                    // One tile across, clamped: a puff must never wrap its own edge.
                    var t = NewTexture(128, 128, "PoisonSmoke" + s, TextureWrapMode.Clamp);
                    t.wrapModeV = TextureWrapMode.Clamp;
                    var px = new Color32[128 * 128];
                    for (int j = 0; j < 128; j++)
                    {
                        for (int i = 0; i < 128; i++)
                        {
                            // Dividing by 127 maps the corner pixels to exactly ±1.
                            float y = j / 127f * 2f - 1f, x = i / 127f * 2f - 1f;
                            float r = Mathf.Sqrt(x * x + y * y);

                            // Distort the radial falloff with noise to break the disc;
                            // the +s offset gives each sheet its own silhouette.
                            float n = Fbm(x * 2.2f + s * 5.3f, y * 2.2f + s * 2.1f, 0, 40 + s, 5);
                            // Fully opaque out to r = 0.35 and zero at r = 1. The noise shifts r
                            // by up to ±0.275.
                            float soft = 1f - Edge(0.35f, 1f, r + (n - 0.5f) * 0.55f);
                            // Thin in patches, so it does not fade evenly.
                            float body = Mathf.Clamp01(0.35f + 0.9f * (n - 0.3f));
                            float a = soft * body;

                            float v = 0.82f + 0.18f * n;
                            px[j * 128 + i] = new Color(v, v, v, a);
                        }
                    }
                    t.SetPixels32(px);
                    t.Apply(true, false);
                    // 128 pixels per unit makes each puff one world unit wide, so localScale is
                    // its world size.
                    smokePuffs[s] = Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 128f);
                    smokePuffs[s].hideFlags = HideFlags.DontSave;
                }
                return smokePuffs;
            }
        }

        /// <summary>A single glossy bubble: a soft ring rim, a small specular dot.</summary>
        public static Sprite Bubble
        {
            get
            {
                if (bubble) return bubble;
                const int N = 32;
                var t = NewTexture(N, N, "PoisonBubble", TextureWrapMode.Clamp);
                var px = new Color32[N * N];
                for (int j = 0; j < N; j++)
                    for (int i = 0; i < N; i++)
                    {
                        float x = i / (N - 1f) * 2f - 1f, y = j / (N - 1f) * 2f - 1f;
                        float r = Mathf.Sqrt(x * x + y * y);

                        // Ring: peaks at 0.78 of the radius, with a soft falloff either
                        // side so the edge is round, not stamped.
                        float ring = Mathf.Clamp01(1f - Mathf.Abs(r - 0.78f) / 0.18f);

                        // Faint body fill so the bubble reads as translucent slime.
                        float body = r < 0.80f ? 0.25f : 0f;

                        // A small primary specular, upper-left, gone before the rim.
                        float glint = Mathf.Clamp01(1f - new Vector2(x + 0.30f, y - 0.35f).magnitude / 0.22f);

                        // Multiplied by zero for r ≥ 1, so the corners outside the disc are always
                        // clear.
                        px[j * N + i] = new Color(1f, 1f, 1f, Mathf.Clamp01(ring + body + glint)
                                                              * (r < 1f ? 1f : 0f));
                    }
                t.SetPixels32(px);
                t.Apply(true, false);
                // N pixels per unit makes the bubble one world unit wide.
                bubble = Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), N);
                bubble.hideFlags = HideFlags.DontSave;
                return bubble;
            }
        }
    }
}
