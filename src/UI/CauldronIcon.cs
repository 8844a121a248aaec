/*
 * Draws an animated cauldron icon procedurally and plays it in a UI RawImage. The Strip property
 * renders all 16 frames once, on first use, into one shared texture by sampling Pixel four times
 * per pixel, and keeps it in a static field that is cleared when play mode starts. Create builds a
 * RawImage showing that strip and attaches a CauldronIcon wired to it. Each Update then picks the
 * frame from unscaled time and moves the image's uvRect onto that frame's column. Pixel builds the
 * picture back to front from signed-distance shapes, blended with Over and antialiased with Cover.
 */
namespace ElteRel.UI
{
    using UnityEngine;
    using UnityEngine.UI;

    // The brewing stir-stick: straight-alpha 72x72 antialiased frames packed into one strip
    // (16 frames at 72px → 1,152x72), bubbles travelling up the brew in a seamless loop.

    public sealed class CauldronIcon : MonoBehaviour
    {
        public const int Frames = 16;
        public const int FrameSize = 72;
        public const float FramesPerSecond = 9f;

        /// <summary>
        /// Index of the frame on show, 0 to 15; Update writes it only when the computed frame
        /// changes.
        /// </summary>
        public int Frame { get; private set; }

        private RawImage image;
        /// <summary>
        /// Shared by every icon instance; built lazily by Strip and cleared by ResetStatics.
        /// </summary>
        private static Texture2D strip;

        private const float RimY = 0.12f;
        private const float RimRx = 0.7f;
        private const float RimRy = 0.17f;
        private const float BrewRx = 0.6f;
        private const float BrewRy = 0.12f;

        /// <summary>
        /// Create is what wires up image: a CauldronIcon added any other way has no image, and its
        /// Update returns at once. The RawImage starts on frame 0 and ignores raycasts, so the icon
        /// does not block clicks on what lies beneath it.
        /// </summary>
        public static CauldronIcon Create(Transform parent, string name = "CauldronIcon")
        {
            RectTransform rt = UiKit.Rect(name, parent);
            RawImage img = rt.gameObject.AddComponent<RawImage>();
            img.texture = Strip;
            img.raycastTarget = false;
            img.uvRect = FrameRect(0);
            CauldronIcon cauldron = rt.gameObject.AddComponent<CauldronIcon>();
            cauldron.image = img;
            return cauldron;
        }

        public static Rect FrameRect(int frame)
        {
            // Each frame is a 1/16-wide column of the strip; frame 5, for example, gives x = 5/16
            // = 0.3125 and width 0.0625.
            return new Rect(frame / (float)Frames, 0f, 1f / Frames, 1f);
        }

        private void Update()
        {
            if (!image) return;
            // Unscaled time keeps the loop running while Time.timeScale is zero. At 9 fps the 16
            // frames repeat every 16/9 ≈ 1.78 s; at 2.0 s, floor(18) % 16 = 2.
            int f = Mathf.FloorToInt(Time.unscaledTime * FramesPerSecond) % Frames;
            // Skips the uvRect write when the frame is unchanged, but still rewrites it if the
            // rect's width has become zero or negative.
            if (f == Frame && image.uvRect.width > 0f) return;
            Frame = f;
            image.uvRect = FrameRect(f);
        }

        // ---------------- the strip ----------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at play-mode start, so with domain reload turned off a texture left from an
            // earlier session is not reused.
            strip = null;
        }

        public static Texture2D Strip
        {
            get
            {
                // Unity's object test is also false for a destroyed texture, so a destroyed strip
                // is rebuilt rather than returned.
                if (strip) return strip;
                int frames = Frames;
                int size = FrameSize;
                int width = frames * size;
                Color[] pixels = new Color[width * size];
                for (int f = 0; f < frames; f++)
                {
                    // t runs 0, 1/16 … 15/16 and never reaches 1, so the steam, the stick and the
                    // swirl, which repeat exactly at t = 1, lead from the last frame back into
                    // frame 0 without showing one picture twice.
                    float t = f / (float)frames;
                    for (int py = 0; py < size; py++)
                    {
                        for (int px = 0; px < size; px++)
                        {
                            // Supersample 2x2 smooths the stick's diagonal and the rim arcs.
                            Color sum = Color.clear;
                            for (int k = 0; k < 4; k++)
                            {
                                // Sub-samples sit at the quarter and three-quarter points of the
                                // pixel, k's low bit choosing the column and its high bit the row,
                                // then map to -1..1; for px = 0 and k = 0, u = 0.25/72·2 − 1 ≈
                                // -0.993.
                                float u = (px + 0.25f + 0.5f * (k & 1)) / size * 2f - 1f;
                                float v = (py + 0.25f + 0.5f * (k >> 1)) / size * 2f - 1f;
                                sum += Pixel(u, v, t);
                            }
                            // Frame f fills columns f·72 to f·72+71 of every row, and the four
                            // samples count equally. SetPixels treats row 0 as the bottom row, so
                            // v = +1 is the top of the icon.
                            pixels[py * width + f * size + px] = sum * 0.25f;
                        }
                    }
                }
                // DontSave keeps the generated texture out of saved scenes and assets; clamp
                // wrapping stops bilinear sampling at either end of the strip from reading the
                // other end.
                strip = new Texture2D(width, size, TextureFormat.RGBA32, false)
                {
                    name = "CauldronStrip",
                    hideFlags = HideFlags.DontSave,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                strip.SetPixels(pixels);
                // No mipmaps are built and the pixel data stays readable.
                strip.Apply(false, false);
                return strip;
            }
        }

        private static readonly Color Iron = new Color(0.16f, 0.13f, 0.20f);
        private static readonly Color IronLight = new Color(0.42f, 0.38f, 0.50f);
        private static readonly Color Brew = new Color(0.30f, 0.88f, 0.28f);
        private static readonly Color BrewLight = new Color(0.70f, 1.00f, 0.50f);
        private static readonly Color Wood = new Color(0.62f, 0.40f, 0.20f);
        private static readonly Color WoodDark = new Color(0.38f, 0.23f, 0.11f);
        private static readonly Color Steam = new Color(0.72f, 0.95f, 0.65f);

        /// <summary>
        /// Straight-alpha over: draws c at opacity a on top of under. The result's alpha is a +
        /// under.a·(1 − a), and its colour is the alpha-weighted mix divided by that; over a clear
        /// pixel at a = 0.5, alpha becomes 0.5 and the colour stays exactly c.
        /// </summary>
        private static Color Over(Color under, Color c, float a)
        {
            a = Mathf.Clamp01(a);
            float alpha = a + under.a * (1f - a);
            // Guards the division when both layers are transparent.
            if (alpha <= 1e-5f) return Color.clear;
            Vector4 mix = ((Vector4)c * a + (Vector4)under * under.a * (1f - a)) / alpha;
            return new Color(mix.x, mix.y, mix.z, alpha);
        }

        /// <summary>
        /// Maps a signed distance (negative inside) to coverage: 1 at d ≤ -0.015, 0 at d ≥ 0.015,
        /// 0.5 on the edge. With 2 quad units spread over 72 pixels, the ramp is about one pixel
        /// wide.
        /// </summary>
        private static float Cover(float d)
        {
            return Mathf.Clamp01(0.5f - d / 0.03f);
        }

        // Approximate signed distance to an ellipse; the sign is what coverage needs.
        private static float Ellipse(float u, float v, float cx, float cy, float rx, float ry)
        {
            float x = (u - cx) / rx;
            float y = (v - cy) / ry;
            // The centre gives -min(rx, ry) and the outline gives 0. Scaling by the smaller radius
            // matches the true distance near the outline on the short axis and understates it
            // elsewhere.
            return (Mathf.Sqrt(x * x + y * y) - 1f) * Mathf.Min(rx, ry);
        }

        private static float Segment(float u, float v, Vector2 a, Vector2 b, float r)
        {
            Vector2 p = new Vector2(u, v);
            Vector2 ab = b - a;
            // Projects the point onto a→b and clamps it to the ends, giving a capsule of radius r;
            // the 1e-6 floor makes a zero-length segment a circle instead of a division by zero.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude - r;
        }

        // The straight-alpha pixel colour of the brewing icon at quad position (-1..1) and frame
        // time t in [0,1) — cauldron with two feet on the stand, steaming brew, the stick circling
        // in the brew, bubbles drifting up the brew.
        private static Color Pixel(float u, float v, float t)
        {
            Color c = Color.clear;
            // s is the loop angle, 0 to 2π across the frames, driving the stick and the swirl.
            float s = t * Mathf.PI * 2f;

            // steam — background
            for (int i = 0; i < 3; i++)
            {
                // Three puffs a third of a loop apart; as q goes from 0 to 1 each rises from v =
                // 0.25 to 0.93 and grows from radius 0.09 to 0.19.
                float q = Mathf.Repeat(t + i / 3f, 1f);
                float sx = -0.28f + i * 0.28f + 0.07f * Mathf.Sin((q * 2f + i) * Mathf.PI);
                float sy = 0.25f + q * 0.68f;
                float sr = 0.09f + 0.10f * q;
                float d = new Vector2(u - sx, v - sy).magnitude - sr;
                // Opacity follows sin(q·π), which is zero at birth and at the top, so q wrapping
                // from 1 back to 0 shows no jump; the 0.12 divisor gives the puffs a much softer
                // edge than Cover.
                c = Over(c, Steam, Mathf.Clamp01(0.5f - d / 0.12f) * 0.55f * Mathf.Sin(q * Mathf.PI));
            }

            // stir-stick in the brew, its tip circling the pot once per loop
            Vector2 tip = new Vector2(0.32f * Mathf.Cos(s), 0.14f + 0.07f * Mathf.Sin(s));
            // The tip moves round an ellipse of half-widths 0.32 by 0.07 about (0, 0.14) while the
            // upper end swings round a smaller ellipse near the top right, so the stick leans and
            // sways.
            Vector2 riderTop = new Vector2(0.42f + 0.16f * Mathf.Cos(s), 0.90f + 0.04f * Mathf.Sin(s));
            // True for the first half of the loop, while the tip is above v = 0.14; only the rim
            // code reads it.
            bool burntTip = Mathf.Sin(s) > 0f;

            // two feet on the stand
            foreach (float fx in new float[] { -0.42f, 0.42f })
                c = Over(c, Iron, Cover(Segment(u, v, new Vector2(fx, -0.62f), new Vector2(fx * 1.12f, -0.86f), 0.07f)));

            // pot: the iron basin shell, lit from the upper left
            float shell = Mathf.Max(Ellipse(u, v, 0f, -0.18f, 0.72f, 0.60f), v - 0.12f);
            // Max of the two distances intersects the shapes, so the basin is the ellipse cut off
            // above v = 0.12. The 0.05 test only skips pixels well outside, where Cover would give
            // zero anyway. The feet are drawn first, so the basin covers their tops.
            if (shell < 0.05f)
            {
                // Rises as u falls and as v grows, clamped to 0..1; at (-0.35, -0.2) it is exactly
                // 0.55.
                float light = Mathf.Clamp01(0.55f + 0.60f * (-(u + 0.35f) * 0.6f + (v + 0.2f) * 0.3f));
                // A round highlight of radius 0.5 centred at (-0.32, -0.05) blends toward
                // IronLight, squared so that it falls off quickly; the light term then darkens the
                // result toward Iron.
                Color iron = Color.Lerp(Iron * 0.8f, IronLight, Mathf.Pow(Mathf.Clamp01(1f - new Vector2(u + 0.32f, v + 0.05f).magnitude / 0.5f), 2f) * 0.8f);
                iron = Color.Lerp(iron, Iron, 1f - light);
                // Iron * 0.8 also scales alpha down to 0.8, so full opacity is restored here.
                iron.a = 1f;
                c = Over(c, iron, Cover(shell));
            }
            // Same ellipse as the rim's inner edge, so the brew surface fills the mouth exactly.
            float liquid = Ellipse(u, v, 0f, 0.12f, 0.6f, 0.12f);
            if (liquid < 0.05f)
            {
                // Normalised radius within the surface: 0 at its centre, 1 at its edge.
                float depth = Mathf.Clamp01(new Vector2(u / 0.6f, (v - 0.12f) / 0.12f).magnitude);
                // A two-armed swirl: the angle term turns with -2s, a whole number of turns per
                // loop, and depth·5 bends the arms into spirals; bubble is its 0..1 brightness.
                float bubble = 0.5f + 0.5f * Mathf.Sin(Mathf.Atan2((v - 0.12f) / 0.12f, u / 0.6f) * 2f - s * 2f + depth * 5f);
                Color brew = Color.Lerp(BrewLight, Brew, depth * 0.8f);
                // The brew is lighter toward the centre, and the swirl brightens it only there,
                // weighted by 1 − depth.
                brew = Color.Lerp(brew, BrewLight, bubble * 0.35f * (1f - depth));
                c = Over(c, brew, Cover(liquid));
                // bubbles rising through the brew: born below, gone before the mouth, wobbling
                for (int i = 0; i < 3; i++)
                {
                    // Each phase runs 1.5 cycles per loop, offset by 0.37 per bubble. The centres
                    // stay fixed at (-0.32, 0.06), (-0.02, 0.10) and (0.28, 0.14) while the radius
                    // grows from 0.03 to 0.105.
                    float q = Mathf.Repeat(t * 1.5f + i * 0.37f, 1f);
                    float bx = -0.32f + i * 0.30f;
                    float by = 0.10f + 0.04f * (i - 1);
                    float br = 0.03f + 0.075f * q;
                    // Scaling the vertical offset by 1.4 flattens each bubble to match the
                    // foreshortened surface.
                    float dist = new Vector2(u - bx, (v - by) * 1.4f).magnitude;
                    // For 85% of its cycle a bubble shows a body, a thin light ring and a white
                    // glint up and to the left; the last 15% is the pop.
                    if (q < 0.85f)
                    {
                        c = Over(c, Brew * 1.1f, Cover(dist - br) * 0.9f);
                        c = Over(c, BrewLight, Cover(Mathf.Abs(dist - br) - 0.012f));
                        c = Over(c, Color.white, Cover(new Vector2(u - bx + br * 0.35f, v - by - br * 0.40f).magnitude - br * 0.22f) * 0.8f);
                    }
                    else
                    {
                        // the bubble popped: a brightening ring just under the mouth
                        float pop = (q - 0.85f) / 0.15f;
                        // pop runs from 0 to 1 over that last 15%; the ring widens from br to 2·br
                        // while its opacity falls to zero.
                        c = Over(c, BrewLight, Cover(Mathf.Abs(dist - br * (1f + pop)) - 0.010f) * (1f - pop));
                    }
                }
            }

            // wooden stick, drawn over the basin and the liquid
            float d2 = Segment(u, v, tip, riderTop, 0.055f);
            // Inside the brew ellipse and below v = 0.096 the stick is skipped, so its lower part
            // looks sunk in the liquid; elsewhere it is drawn over basin and brew.
            if (d2 < 0.05f && (v > 0.096f || liquid > 0f))
            {
                float along = Mathf.Clamp01((v - tip.y) / Mathf.Max(0.01f, riderTop.y - tip.y));
                // along is 0 at the tip's height and 1 at the top end's; the sine makes grain
                // bands, mixing 0 to 70% toward WoodDark.
                Color wood = Color.Lerp(Wood, WoodDark, 0.35f + 0.35f * Mathf.Sin(along * 18f));
                c = Over(c, wood, Cover(d2));
            }

            // iron rim ring over the stick, except where the stick crosses the far rim
            float ringOuter = Ellipse(u, v, 0f, 0.12f, 0.7f, 0.17f);
            float ringInner = Ellipse(u, v, 0f, 0.12f, 0.6f, 0.12f);
            // Inside the outer ellipse and outside the inner one, the same ellipse as the brew
            // surface, which gives a ring.
            float ring = Mathf.Max(ringOuter, -ringInner);
            bool rimTop = v < 0.12f;
            // Full strength on the lower half (v < 0.12), during the second half of the loop, or
            // away from the stick; otherwise, where the stick crosses the upper half while
            // burntTip is true, the branch below draws the rim at 85%.
            if (ring < 0.05f && (rimTop || !burntTip || d2 > 0.02f))
            {
                // Lighter on the upper half as v rises above 0.12, and by a further 0.25 left of u
                // = -0.2.
                Color rim = Color.Lerp(Iron, IronLight, Mathf.Clamp01(0.4f + (v - 0.12f) * 3f + (u < -0.2f ? 0.25f : 0f)));
                c = Over(c, rim, Cover(ring));
            }
            else if (ring < 0.05f)
            {
                // the stick crossing the far rim: a fainter rim over it
                Color rim = Color.Lerp(Iron, IronLight, 0.5f);
                c = Over(c, rim, Cover(ring) * 0.85f);
            }

            // faint green glow around the pot on otherwise empty pixels
            if (c.a < 0.05f)
            {
                // Min of the distances gives the union of basin and rim; the glow is 0.18 at their
                // edge and fades to nothing 0.12 units out. Only pixels that are still almost
                // transparent receive it.
                float frothBand = Mathf.Min(Mathf.Max(Ellipse(u, v, 0f, -0.18f, 0.72f, 0.60f), v - 0.12f), ringOuter);
                c = Over(c, new Color(0.4f, 1f, 0.4f), Mathf.Clamp01(1f - frothBand / 0.12f) * 0.18f);
            }
            return c;
        }
    }
}
