using System.Collections.Generic;
using UnityEngine;
using ElteRel.Core;
using ElteRel.Progression;

namespace ElteRel.UI
{
    /// <summary>The aim wheel's strip: the skin's wood wrapped around a
    /// cylinder seen side-on, with cap bands at the top and bottom, groove
    /// lines across the wood and an inlay once per period.  Each skin is
    /// rendered once into a texture of 16 frames, one per phase step of a
    /// period, so turning the aim only picks a frame.
    /// </summary>
    public static class AimWheelArt
    {
        public const int Width = 192;
        public const int Height = 64;
        /// <summary>
        /// Each frame advances the pattern by PeriodGrooves / Frames = 0.25 groove.
        /// </summary>
        public const int Frames = 16;
        public const float VisibleGrooves = 20f;   // roll angle spanning the strip
        public const float PeriodGrooves = 4f;     // the strip's pattern repeats this often

        private static readonly Dictionary<string, Texture2D> strips = new();

        public static Rect FrameRect(int frame)
        {
            // Frame n samples v from n/16 to (n+1)/16. Frame 0 is the texture's bottom rows, where
            // SetPixels32 writes first.
            return new Rect(0f, frame / (float)Frames, 1f, 1f / Frames);
        }

        /// <summary>The strip texture for a skin, all frames stacked
        /// vertically, cached per skin id and colours.</summary>
        public static Texture2D Strip(AimWheelDefinition skin)
        {
            // Colours and gloss (to two decimals) are part of the key, so an edited skin renders
            // afresh; earlier textures stay in the cache.
            string key = $"{skin.id}|{(Color32)skin.wood}|{(Color32)skin.inlay}|{(Color32)skin.cap}|{skin.gloss:0.00}";
            // The Unity null check re-renders a texture that has been destroyed.
            if (strips.TryGetValue(key, out var cached) && cached) { return cached; }
            // 192 × 64 × 16 = 196,608 pixels, about 768 KB as RGBA32.
            var pixels = new Color32[Width * Height * Frames];
            for (int frame = 0; frame < Frames; frame++)
            {
                float phase = frame / (float)Frames * PeriodGrooves;
                for (int y = 0; y < Height; y++)
                {
                    for (int x = 0; x < Width; x++)
                    {
                        float xn = (x + 0.5f) / Width * 2f - 1f;
                        float yn = (y + 0.5f) / Height;
                        pixels[(frame * Height + y) * Width + x] = (Color32)Pixel(skin, xn, yn, phase);
                    }
                }
            }
            var texture = new Texture2D(Width, Height * Frames, TextureFormat.RGBA32, false)
            {
                name = "AimWheel_" + skin.id,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            texture.SetPixels32(pixels);
            // No mipmaps, and the CPU copy is released, so the pixels cannot be read back.
            texture.Apply(false, true);
            strips[key] = texture;
            return texture;
        }

        private static readonly Vector3 Light = new Vector3(-0.45f, 0.3f, 0.84f).normalized;

        /// <summary>Pixel at normalized roll angle xn (the strip curves away
        /// like a cylinder's surface) and height yn.</summary>
        private static Color Pixel(AimWheelDefinition skin, float xn, float yn, float phase)
        {
            // The 0.985 factor keeps asin off ±90 degrees, so the edge columns still face partly
            // forward and the groove spacing stays finite.
            float ang = Mathf.Asin(Mathf.Clamp(xn * 0.985f, -1f, 1f));
            // Half a turn (π) spans VisibleGrooves, so a full edge-to-edge view would show 20
            // grooves; the 0.985 factor trims that to about 17.
            float groove = ang / Mathf.PI * AimWheelArt.VisibleGrooves + phase;
            // Surface normal on an upright cylinder: shade is how square the
            // surface faces a key light.
            var normal = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
            float facing = Mathf.Max(0f, Vector3.Dot(normal, Light));
            // 0.22 is the ambient floor; a surface facing the light square-on reaches 1.17.
            float shade = 0.22f + 0.95f * facing;
            // A specular highlight on the lit side of the roll.
            float spec = Mathf.Exp(-Mathf.Pow((ang + 0.28f) / 0.16f, 2f));
            // The bottom and top 15% of the strip are the caps.
            if (yn < 0.15f || yn > 0.85f)
            {
                float wool = Mathf.Abs(Mathf.Repeat(groove * 3f, 1f) - 0.5f) * 2f;
                float grain = Mathf.Min(Mathf.Abs(yn - 0.15f), Mathf.Abs(yn - 0.85f));
                float rim = Mathf.Min(yn, 1f - yn);
                Color c = skin.cap * (shade * (0.82f + 0.18f * wool));
                c += Color.white * (0.55f * spec);
                if (grain < 0.025f) { c *= 0.65f; }  // seam against the wood
                if (rim < 0.03f) { c *= 0.7f; }      // outer rim
                c.a = 1f;
                return c;
            }
            float pos = (yn - 0.15f) / 0.7f;
            var material = TableTextures.Wood(skin.wood, pos * 0.05f, groove * 0.0045f, 7, out float fill);
            Color px = material * shade; // the surface material
            // Dark groove lines, one per groove.
            float groovePhase = Mathf.Repeat(groove, 1f);
            // A Gaussian dark line with a half-width of 0.07 groove, centred on each whole groove.
            float carrier = Mathf.Exp(-Mathf.Pow(Mathf.Min(groovePhase, 1f - groovePhase) / 0.07f, 2f));
            // A faint light line just after each groove.
            float lens = Mathf.Exp(-Mathf.Pow((groovePhase - 0.12f) / 0.05f, 2f));
            px *= 1f - 0.6f * carrier;
            px += Color.white * (0.06f * lens * facing);
            // Below 1 this marks a diamond centred where groove is 2 modulo 4 and pos is 0.5. It
            // reaches 0.42 groove across and 0.2 of the wood's height, giving one inlay per
            // period.
            float isomer = Mathf.Abs(Mathf.Repeat(groove + 2f, 4f) - 2f) / 0.42f
                + Mathf.Abs(pos - 0.5f) / 0.2f;
            if (isomer < 1f)
            {
                // The inlay's outer sixth blends in; inside isomer 5/6 it is fully inlay.
                float glow = Mathf.Clamp01((1f - isomer) * 6f);
                // Each inlay takes a small brightness wobble so it reads as
                // polished rather than flat.
                float facet = 0.9f + 0.15f * Mathf.Sin(groove * 9f + pos * 13f);
                px = Color.Lerp(px, skin.inlay * ((0.45f + 0.75f * facing) * facet), glow);
            }
            px += Color.white * (skin.gloss * 0.5f * spec * (1f - 0.7f * carrier));
            // The wood's fill darkens the surface, less on glossy skins.
            px *= 1f - 0.15f * fill * (1f - skin.gloss);
            px.a = 1f;
            return px;
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Cleared at startup so entering play mode without a domain reload starts with an
            // empty cache.
            strips.Clear();
        }
    }
}
