using UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>
    /// Cached sprites for the sand effects.
    ///
    /// What they are:
    ///   Patch   - a sandy patch, solid at the middle and feathering out, ragged at the boundary.
    ///   Billow  - a soft cloud of sand with a noisy edge.
    ///   Streak  - a thin streak that fades along its length.
    ///   Grains  - loose grains scattered over a round area.
    ///
    /// Generated procedurally in a -1..1 unit square.
    /// </summary>
    public static class SandArt
    {
        static Sprite patch, billow, streak, grains;

        /// <summary>
        /// Unity's bool test on an Object is false once it is destroyed, so a destroyed sprite is
        /// rebuilt on next access rather than returned dead.
        /// </summary>
        public static Sprite Patch => patch ? patch : patch = Build("SandPatch", 128, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            float ang = Mathf.Atan2(y, x);

            // ragged edge: two star-shape terms plus noise, so the patch clearly isn't a circle
            float edge = 0.82f + 0.08f * Mathf.Sin(ang * 5f + 1.3f) + 0.05f * Mathf.Sin(ang * 11f)
                         + 0.05f * (Mathf.PerlinNoise(ang * 2f + 3f, 1.7f) - 0.5f);
            if (r > edge) return Color.clear;

            // Alpha ramps from 0 at the ragged edge to full 0.25 inside it; at edge - 0.125, core
            // is 0.5.
            float core = Mathf.Clamp01((edge - r) / 0.25f);
            float tex = 0.5f + 0.5f * Mathf.Sin((x * 0.8f + y * 0.6f) * 26f + Mathf.PerlinNoise(x * 3f, y * 3f) * 4f);
            float grain = Mathf.PerlinNoise(x * 40f + 10f, y * 40f + 10f);

            Color c = Color.Lerp(new Color(0.72f, 0.55f, 0.32f), new Color(0.95f, 0.8f, 0.55f),
                0.35f + 0.35f * tex + 0.3f * grain);

            // a scatter of bright bits, like grains catching the light
            if (Mathf.PerlinNoise(x * 90f, y * 90f) > 0.72f) c = Color.Lerp(c, new Color(1f, 0.93f, 0.75f), 0.6f);

            c.a = core * (0.75f + 0.25f * grain);
            return c;
        });

        public static Sprite Billow => billow ? billow : billow = Build("SandBillow", 96, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);

            // noisy wobbling edge rather than a crisp circle
            float reach = 0.65f + 0.25f * Mathf.PerlinNoise(x * 3f + 5f, y * 3f + 5f);
            if (r > reach) return Color.clear;

            // t is 1 at the centre and 0 at the wobbling edge, and squaring it makes the fade drop
            // off faster near the rim.
            float t = 1f - r / reach;
            Color c = Color.Lerp(new Color(0.78f, 0.62f, 0.4f), new Color(0.98f, 0.87f, 0.65f),
                Mathf.PerlinNoise(x * 6f, y * 6f));
            c.a = t * t * (0.7f + 0.3f * Mathf.PerlinNoise(x * 9f + 2f, y * 9f));
            return c;
        });

        public static Sprite Streak => streak ? streak : streak = Build("SandStreak", 96, (x, y) =>
        {
            // x runs along the streak, y across it
            float a = Mathf.Exp(-y * y * 60f) * Mathf.Clamp01(1f - Mathf.Abs(x));
            // and a fine ripple runs through it
            float along = 0.5f + 0.5f * Mathf.Sin(y * 70f + x * 4f);
            return new Color(1f, 0.92f, 0.75f, a * (0.4f + 0.6f * along));
        });

        public static Sprite Grains => grains ? grains : grains = Build("SandGrains", 96, (x, y) =>
        {
            // a sparse field of specks: a hashed grid so some cells have a grain and some don't
            int gx = Mathf.FloorToInt((x + 1f) * 8f);
            int gy = Mathf.FloorToInt((y + 1f) * 8f);
            // The result is in 0..1 and fixed per cell, so the pattern is the same every time it
            // is built. Only cells at 0.55 or above draw a speck.
            float h = Mathf.Repeat(Mathf.Sin(gx * 12.9898f + gy * 78.233f) * 43758.5453f, 1f);
            if (h < 0.55f) return Color.clear; // no grain in this cell

            // Offset from the cell's centre, in -0.5..0.5 cell widths.
            float cx = (x + 1f) * 8f - gx - 0.5f;
            float cy = (y + 1f) * 8f - gy - 0.5f;
            // The speck fades out a quarter of a cell from the centre; the whole field then fades
            // towards the unit circle.
            float spot = Mathf.Clamp01(1f - Mathf.Sqrt(cx * cx + cy * cy) * 4f);
            float fade = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y));
            return new Color(0.98f, 0.88f, 0.65f, spot * fade);
        });

        delegate Color Pixel(float x, float y);

        static Sprite Build(string name, int n, Pixel f)
        {
            var cols = new Color[n * n];
            // Samples are taken at pixel centres. With n = 128, pixel 0 maps to -0.9922 and pixel
            // 127 to 0.9922, so the edges are never sampled exactly.
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                cols[y * n + x] = f((x + 0.5f) / n * 2f - 1f, (y + 0.5f) / n * 2f - 1f);

            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            tex.SetPixels(cols);
            // No mipmaps, and the CPU copy is released, so the pixels can't be read or set again
            // after this.
            tex.Apply(false, true);

            // n pixels at n pixels per unit makes every sprite one world unit across, pivoted at
            // its middle.
            var s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), n);
            s.name = name;
            s.hideFlags = HideFlags.DontSave;
            return s;
        }

        /// <summary>
        /// This runs before the first scene loads, so a play session never starts out holding
        /// sprites cached by an earlier one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { patch = billow = streak = grains = null; }
    }
}
