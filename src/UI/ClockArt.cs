using System;
using UnityEngine;

namespace ElteRel.UI
{
    /// <summary>
    /// The turn clock's two sprites, drawn in code in white so the Image colour tints them: the
    /// face (a disc, a shade darker towards its rim, with twelve faint hour ticks) and the ring
    /// that sits just inside the face's edge, used both as the dim track and as the radial fill
    /// that runs down.
    /// </summary>
    public static class ClockArt
    {
        const int Size = 128;
        const float Half = Size / 2f;

        static Sprite disc, ring;

        public static Sprite Disc => disc ? disc : disc = Make("ClockDisc", (x, y) =>
        {
            float r = new Vector2(x, y).magnitude;
            float cover = Mathf.Clamp01(Half - r);
            float shade = Mathf.Lerp(1f, 0.82f, r / Half);
            // Twelve ticks, each 3 px wide, from 70% to 82% of the radius.
            float a = Mathf.Atan2(y, x);
            float step = Mathf.PI / 6f;
            float off = Mathf.Abs(Mathf.Repeat(a + step / 2f, step) - step / 2f) * r;
            bool tick = r > Half * 0.70f && r < Half * 0.82f && off < 1.5f;
            float v = tick ? 1f : shade;
            return new Color(v, v, v, cover);
        });

        /// <summary>Outer edge at 94% of the radius, 14% of the radius thick.</summary>
        public static Sprite Ring => ring ? ring : ring = Make("ClockRing", (x, y) =>
        {
            float r = new Vector2(x, y).magnitude;
            float outer = Half * 0.94f, inner = Half * 0.80f;
            return new Color(1f, 1f, 1f, Mathf.Clamp01(outer - r) * Mathf.Clamp01(r - inner));
        });

        /// <summary>`pixel(x, y)` gets the pixel centre relative to the texture's centre.</summary>
        static Sprite Make(string name, Func<float, float, Color> pixel)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.name = name;
            tex.hideFlags = HideFlags.DontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    px[y * Size + x] = pixel(x + 0.5f - Half, y + 0.5f - Half);
            tex.SetPixels32(px);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            var sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            disc = null;
            ring = null;
        }
    }
}
