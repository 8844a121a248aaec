/*
 * Renders cue previews on the CPU, one pixel at a time, into textures. Render lays the cue along a
 * fixed diagonal, asks CueModel for its palette, radius profile, metal mask and surface shade, and
 * lights each covered pixel as the surface of a cylinder; wizard-staff cues also get an orb from
 * Crystal. Thumbnail calls Render at turn 0 and caches the result per cue id in a static
 * dictionary that is emptied when play mode starts. A caller animating a turntable can pass its
 * last texture back as into to avoid allocating one per frame.
 */
namespace ElteRel.UI
{
    using System.Collections.Generic;
    using ElteRel.Game;
    using ElteRel.Progression;
    using UnityEngine;

    // The cues' product look, rendered analytically, per pixel, with no art assets, so the
    // shop card, an unlock reveal and the other cue previews all read as one material. The
    // silhouette and surface maths are CueModel's.

    public static class CueProductArt
    {
        public const int ThumbWidth = 512;
        public const int ThumbHeight = 150;

        // The product composition: the cue long and slim, tiny tip, big butt.
        private const float Thickness = 1.7f;
        private const float Length = 1.45f;
        private const float TipRadius = 0.0065f;
        private const float ButtRadius = 0.0152f;

        /// <summary>
        /// Keyed by cue id; an entry whose texture has been destroyed is rendered again on the next
        /// request.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> thumbs = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Light from the upper left, toward the viewer; HalfVec is the Blinn-Phong half vector for
        /// a viewer looking along +z.
        /// </summary>
        private static readonly Vector3 LightDir = new Vector3(-0.45f, 0.65f, 0.62f).normalized;
        private static readonly Vector3 HalfVec = (LightDir + Vector3.forward).normalized;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            thumbs.Clear();
        }

        // A reusable anti-aliased preview at the cosmetic's product pose.
        public static Texture2D Thumbnail(CueDefinition cue)
        {
            if (cue == null) return null;
            Texture2D t;
            // Unity's object test is also false for a destroyed texture.
            if (thumbs.TryGetValue(cue.id, out t) && t) return t;
            t = Render(cue, ThumbWidth, ThumbHeight, 0f, null);
            t.name = "CueProduct_" + cue.id;
            thumbs[cue.id] = t;
            return t;
        }

        // The turntable frame: the product pose at a rolled angle. turn is in turns, 0 is the
        // thumbnail's pose. Reuses `into` at the same size; otherwise allocates.
        public static Texture2D Render(CueDefinition cue, int width, int height, float turn, Texture2D into)
        {
            CueModel.Palette p = CueModel.PaletteFor(cue, ItemCatalog.Current.StarterChalk);
            bool staff = p.Style == CueStyle.WizardStaff;

            Color32[] pixels = new Color32[width * height];
            float pad = width * 0.05f;
            // Pixel row 0 is the bottom, so the tip sits low at the left and the butt high at the
            // right. For a staff the tip moves in by 3% of the width to leave room for the orb.
            Vector2 tip = new Vector2(pad + (staff ? width * 0.03f : 0f), height * 0.30f);
            Vector2 buttEnd = new Vector2(width - pad, height * 0.70f);
            Vector2 axis = (buttEnd - tip);
            float length = axis.magnitude;
            Vector2 ax = axis / length;        // tip → butt
            Vector2 side = new Vector2(-ax.y, ax.x);
            // At 512×150 without a staff: pad 25.6, axis (460.8, 60), length ≈ 464.7 and pxPerUnit
            // ≈ 544.8, so the tip radius is about 3.5 px and the butt radius about 8.3 px.
            float pxPerUnit = length / Length * Thickness;   // radii in render pixels
            // Shadow offset: a little to the right and 11% of the height down.
            Vector2 drop = new Vector2(width * 0.012f, -height * 0.11f);
            float orbR = ButtRadius * pxPerUnit * 2.6f;
            // About 21.5 px at thumbnail size, centred 0.6 radii back past the tip, beyond the
            // shaft's end.
            Vector2 orbCenter = tip - ax * orbR * 0.6f;

            for (int py = 0; py < height; py++)
            {
                for (int px = 0; px < width; px++)
                {
                    Vector2 fc = new Vector2(px + 0.5f, py + 0.5f);

                    // dark vignetted backdrop
                    float cuv = (fc.x / width - 0.5f) * 1.2f, tub = fc.y / height - 0.62f;
                    // Elliptical falloff centred at 50% of the width and 62% of the height;
                    // squared before blending, so the dark edge takes up most of the frame.
                    float vig = Mathf.Clamp01(1f - Mathf.Sqrt(cuv * cuv + tub * tub * 2.2f));
                    Color px0 = Color.Lerp(new Color(0.070f, 0.075f, 0.085f), new Color(0.22f, 0.225f, 0.24f), vig * vig);

                    // soft ground shadow under the cue
                    Vector2 sd = fc - drop - tip;
                    float sAxis = Vector2.Dot(sd, ax), sSide = Vector2.Dot(sd, side);
                    // The shadow uses the axis shifted by drop and extended 10 px beyond each end.
                    if (sAxis > -10f && sAxis < length + 10f)
                    {
                        // Half-width is the cue radius scaled 2.4 times plus 3 px; darkness falls
                        // off quadratically across it and fades over 30 px at the ends, darkening
                        // by at most 45%.
                        float halfW = CueModel.Radius(1f - Mathf.Clamp01(sAxis / length), TipRadius, ButtRadius) * pxPerUnit * 2.4f + 3f;
                        float cover = Mathf.Clamp01(1f - Mathf.Abs(sSide) / halfW);
                        float fade = Mathf.Clamp01(Mathf.Min(sAxis + 10f, length + 10f - sAxis) / 30f);
                        px0 = Color.Lerp(px0, Color.black, 0.45f * cover * cover * fade);
                    }

                    // the cue: the shared silhouette and the shared surface, lit
                    Vector2 sd2 = fc - tip;
                    float a = Vector2.Dot(sd2, ax), s = Vector2.Dot(sd2, side);
                    if (a >= -1f && a <= length + 1f)
                    {
                        // u is 1 at the tip and 0 at the butt, the parameter CueModel's functions
                        // take.
                        float u = 1f - Mathf.Clamp01(a / length);
                        // The 0.8 px floor keeps the thin tip from vanishing.
                        float r = Mathf.Max(0.8f, CueModel.Radius(u, TipRadius, ButtRadius) * pxPerUnit);
                        // Product of three half-pixel ramps: across the sides and at the two end
                        // caps.
                        float cov = Mathf.Clamp01(r - Mathf.Abs(s) + 0.5f) * Mathf.Clamp01(a + 0.5f) * Mathf.Clamp01(length - a + 0.5f);
                        if (cov > 0f)
                        {
                            float sn = Mathf.Clamp(s / r, -1f, 1f);
                            float theta = Mathf.Asin(sn);                       // surface angle
                            // Seen from the front, the visible half of the round shaft spans theta
                            // -π/2..π/2, so turns runs from turn to turn + 0.5 across it; changing
                            // turn rolls the pattern round the axis.
                            float turns = turn + theta / (Mathf.PI * 2f) + 0.25f;
                            // Normal of a cylinder whose axis lies in the picture plane: the
                            // sideways part is sn and the depth part makes up the rest of the unit
                            // length.
                            Vector3 n = new Vector3(side.x * sn, side.y * sn, Mathf.Sqrt(Mathf.Max(0f, 1f - sn * sn)));
                            float diff = Mathf.Max(0f, Vector3.Dot(n, LightDir));
                            float metal = CueModel.MetalAt(u, p);
                            // Metal gets a tighter, stronger highlight (exponent 60, weight 0.9)
                            // than the rest (28, 0.35).
                            float spec = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(n, HalfVec)), metal > 0f ? 60f : 28f) * (metal > 0f ? 0.9f : 0.35f);
                            Color shade = CueModel.ShadeAt(u, turns, p);
                            Color surf = shade * (0.28f + 0.85f * diff);
                            // Where there is metal, up to half of the colour moves toward a
                            // higher-contrast shade driven by diff squared.
                            if (metal > 0f) surf = Color.Lerp(surf, shade * (0.15f + 1.3f * diff * diff), metal * 0.5f);
                            surf += Color.white * spec;
                            surf += new Color(0.25f, 0.30f, 0.38f) * Mathf.Pow(Mathf.Clamp01(-sn), 6f) * 0.5f; // grazing rim light
                            surf.a = 1f;
                            px0 = Color.Lerp(px0, surf, cov);
                        }
                    }

                    // wizard staff: the crystal orb at the tip end
                    if (staff)
                    {
                        Vector2 orb = (fc - orbCenter) / orbR;
                        if (orb.sqrMagnitude < 1f)
                        {
                            Color orbCol = Crystal(orb.x, orb.y);
                            // The orb blends in by Crystal's alpha and is drawn after the shaft,
                            // so it covers it.
                            px0 = Color.Lerp(px0, new Color(orbCol.r, orbCol.g, orbCol.b, 1f), orbCol.a);
                        }
                    }

                    // Every output pixel is opaque.
                    px0.a = 1f;
                    pixels[py * width + px] = px0;
                }
            }

            Texture2D t;
            // into is reused only if it still exists and has the requested size; otherwise a new
            // texture is made and into is left as it is.
            if (!into || into.width != width || into.height != height)
            {
                t = new Texture2D(width, height, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                t.hideFlags = HideFlags.DontSave;
                t.name = "CueProduct";
            }
            else t = into;
            t.SetPixels32(pixels);
            // No mipmaps are built and the pixels stay readable.
            t.Apply(false, false);
            return t;
        }

        // The crystalline orb: violet rays under a sharp amber five-point star, with a faint
        // violet bloom behind — straight-alpha pixel colour at the orb-local position (−1…1),
        // coverage in alpha.
        private static Color Crystal(float fx, float fy)
        {
            float r = Mathf.Sqrt(fx * fx + fy * fy);
            // The angle is measured from straight up, so one star point faces up.
            float ang = Mathf.Atan2(fy, fx) - Mathf.PI / 2f;
            // w is a triangle wave over each 72° sector, 1 on the sector boundaries and 0 midway,
            // so the star radius is 0.80 at the five points and 0.36 between them. Straight up, fx
            // = 0 and fy = 0.5 give ang 0, w = 1 and star 0.80, so r = 0.5 falls inside the star.
            float w = Mathf.Abs(Mathf.Repeat(ang / (Mathf.PI * 2f / 5f), 1f) - 0.5f) * 2f;
            float star = Mathf.Lerp(0.36f, 0.80f, w * w);
            // Outside the star only the violet bloom shows, 45% opaque at the centre and falling
            // to zero at r = 1.
            Color col = new Color(0.75f, 0.45f, 1f, Mathf.Clamp01(0.45f * (1f - r)));
            // A solid amber band 0.06 wide outlines the star.
            if (r < star + 0.06f) col = new Color(1f, 0.82f, 0.38f, 1f);
            if (r < star)
            {
                float rays = 0.6f + 0.4f * Mathf.Sin(ang * 5f + r * 4f);
                col = Color.Lerp(new Color(0.50f, 0.20f, 0.85f), new Color(0.92f, 0.80f, 1f), rays * (1f - r / Mathf.Max(star, 0.01f)) + 0.15f);
                col.a = 1f;
            }
            // Fades every layer over the outer 1/12 of the radius for an antialiased edge.
            col.a *= Mathf.Clamp01((1f - r) * 12f);
            return col;
        }
    }
}
