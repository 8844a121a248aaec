using System.Collections.Generic;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// Composes each carpet's textures from its palette by tinting the shared masks under
    /// ElteRelCarpets/, rather than carrying separate art for every colourway. If a mask is
    /// missing or not readable, the pieces are composed from fallback masks built in code.
    ///
    /// Mask channel map (ElteRelCarpets/*.png):
    ///   R — the pattern itself, solid
    ///   G — the trim line running through it
    ///   B — weave shading, BASE-CENTRED: 128 is "as dyed", below is darker, above is lighter
    ///   A — coverage
    /// </summary>
    public static class CarpetArt
    {
        /// <summary>
        /// Resources path prefix, so every mask must sit in a Resources folder under
        /// ElteRelCarpets/.
        /// </summary>
        public const string Folder = "ElteRelCarpets/";

        /// <summary>The border's plain middle, in source texels — the corners' width. Border
        /// passes it into Sprite.Create as the 9-slice border.</summary>
        public const int BorderSlice = 192;

        /// <summary>The border sprite's physical size on the table, and how far its rail-facing
        /// edge reaches under the rail. CarpetView sizes the border from them, and the built-in
        /// fallback below is drawn from them too — so a missing asset changes the artwork, never
        /// the proportions.</summary>
        public const float BorderMetres = 0.24f;
        public const float BorderUnderRail = 0.04f;

        /// <summary>
        /// Cached per carpet id, so a palette edited under the same id keeps the texture already
        /// composed.
        /// </summary>
        static readonly Dictionary<string, Texture2D> tiles = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Texture2D> thumbs = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Sprite> borders = new Dictionary<string, Sprite>();
        static Sprite vignette;

        /// <summary>World metres per pattern tile.</summary>
        public static float TileMetres(CarpetPattern p)
        {
            switch (p)
            {
                case CarpetPattern.Lattice: return 0.5f;
                case CarpetPattern.Dragon:  return 1.05f;
                case CarpetPattern.Tiger:   return 0.9f;
                // Any pattern not listed falls back to damask sizing, matching MaskName.
                default:                    return 0.62f;
            }
        }

        public static string MaskName(CarpetPattern p)
        {
            switch (p)
            {
                case CarpetPattern.Lattice: return "pattern_lattice";
                case CarpetPattern.Dragon:  return "pattern_dragon";
                case CarpetPattern.Tiger:   return "pattern_tiger";
                default:                    return "pattern_damask";
            }
        }

        /// <summary>Seamless field tile at the mask's full resolution.</summary>
        public static Texture2D Tile(CarpetDefinition c)
        {
            if (c == null) return null;
            // A cached object Unity has since destroyed tests false, so it is composed again
            // rather than handed back dead.
            if (tiles.TryGetValue(c.id, out var t) && t) return t;
            t = Compose(c, MaskName(c.pattern), 1, repeat: true);
            t.name = "Carpet_" + c.id;
            tiles[c.id] = t;
            return t;
        }

        /// <summary>Half-size copy for the avatar panel's mini table.</summary>
        public static Texture2D Thumbnail(CarpetDefinition c)
        {
            if (c == null) return null;
            if (thumbs.TryGetValue(c.id, out var t) && t) return t;
            // Step 2 takes every second texel of every second row, nearest-neighbour with no
            // averaging, so a 512 mask gives 256.
            t = Compose(c, MaskName(c.pattern), 2, repeat: true);
            t.name = "CarpetThumb_" + c.id;
            thumbs[c.id] = t;
            return t;
        }

        /// <summary>The outer band — one sprite for all four sides; it bends at the corners
        /// because CarpetView draws it 9-sliced.</summary>
        public static Sprite Border(CarpetDefinition c)
        {
            if (c == null) return null;
            if (borders.TryGetValue(c.id, out var s) && s) return s;
            var t = Compose(c, "border", 1, repeat: false);
            t.name = "CarpetBorder_" + c.id;
            // 800 px to the metre, the scale the fallback border is drawn at.
            const float ppm = 800f;
            // 192 px at 800 px/m is 0.24 m, so the sliced corners come out exactly BorderMetres
            // wide.
            s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f),
                ppm, 0, SpriteMeshType.FullRect, new Vector4(BorderSlice, BorderSlice, BorderSlice, BorderSlice));
            s.name = t.name;
            s.hideFlags = HideFlags.HideAndDontSave;
            borders[c.id] = s;
            return s;
        }

        /// <summary>Rest shadow around the carpet — a fixed alpha ramp, so the carpet's colour
        /// never changes how much the surround darkens.</summary>
        public static Sprite Vignette
        {
            get
            {
                if (vignette) return vignette;
                // 66 texels at 32 px/m give a 32-texel shadow edge on each side of a 2-texel plain
                // middle, texels 32 and 33.
                const int res = 66;
                var t = new Texture2D(res, res, TextureFormat.RGBA32, false)
                    { name = "CarpetVignette", hideFlags = HideFlags.HideAndDontSave,
                      wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                var px = new Color32[res * res];
                for (int y = 0; y < res; y++)
                    for (int x = 0; x < res; x++)
                    {
                        // Distance past the sprite's plain middle, in metres at 32 px/m: 0 inside,
                        // with the shadow at full strength 0.42 m out.
                        float ex = Mathf.Max(0f, Mathf.Max(32f - (x + 0.5f), x + 0.5f - 34f)) / 32f;
                        float ez = Mathf.Max(0f, Mathf.Max(32f - (y + 0.5f), y + 0.5f - 34f)) / 32f;
                        float s = Mathf.Clamp01(Mathf.Sqrt(ex * ex + ez * ez) / 0.42f);
                        // Past 0.42 m the alpha holds at 0.62 (byte 158). The outermost texel,
                        // 31.5/32 ≈ 0.98 out, is already at full strength.
                        float a = Mathf.SmoothStep(0f, 1f, s) * 0.62f;
                        px[y * res + x] = new Color32(0, 0, 0, (byte)(a * 255));
                    }
                t.SetPixels32(px); t.Apply(false, true);
                vignette = Sprite.Create(t, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f),
                    32f, 0, SpriteMeshType.FullRect, new Vector4(32, 32, 32, 32));
                vignette.name = t.name; vignette.hideFlags = HideFlags.HideAndDontSave;
                return vignette;
            }
        }

        /// <summary>The per-pixel arithmetic: the palette lerped by the mask's R pattern / G trim,
        /// then shaded by the B weave at a 2x boost.</summary>
        public static Color Shade(CarpetDefinition c, Color32 mask)
        {
            float m = mask.r / 255f, trim = mask.g / 255f, w = mask.b / 255f;
            Color col = Color.Lerp(c.baseColor, c.patternColor, m);
            col = Color.Lerp(col, c.trimColor, trim);
            // B 128 gives ×1.004, 255 gives ×2 and 0 gives black. Compose clamps channels above 1
            // when it stores Color32, and alpha is set after, so the boost never reaches it.
            col *= w * 2f;   // boosted: mid-grey B is the cloth as dyed
            col.a = mask.a / 255f;
            return col;
        }

        static Texture2D Compose(CarpetDefinition c, string maskName, int step, bool repeat)
        {
            var mask = Resources.Load<Texture2D>(Folder + maskName);
            Color32[] px = null;
            int mw = 0, mh = 0;
            // GetPixels32 throws on a texture imported without Read/Write, so an unreadable mask
            // takes the fallback path too.
            if (mask && mask.isReadable)
            {
                px = mask.GetPixels32(); mw = mask.width; mh = mask.height;
            }
            else
            {
                // Say so, and weave something, so the carpet still draws rather than going blank.
                UnityEngine.Debug.LogWarning(mask
                    ? "[ElteRel] Carpet art " + maskName + " isn't readable; using a plain weave."
                    : "[ElteRel] Carpet art " + Folder + maskName + " is missing (py Tools/fxart/carpets.py); using a plain weave.");
                // Only the name "border" gets the band fallback; every pattern mask falls back to
                // the flat weave.
                px = FallbackMask(maskName == "border", out mw, out mh);
            }
            // Integer division drops an odd last row or column at step 2: 65 texels give 32.
            int w = Mathf.Max(1, mw / step), h = Mathf.Max(1, mh / step);
            var outPx = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    outPx[y * w + x] = Shade(c, px[y * step * mw + x * step]);
            // Only the repeating field gets a mip chain, which trilinear filtering needs; the
            // clamped border has none.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, repeat)
                { hideFlags = HideFlags.HideAndDontSave,
                  wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp,
                  filterMode = repeat ? FilterMode.Trilinear : FilterMode.Bilinear,
                  anisoLevel = repeat ? 2 : 1 };
            t.SetPixels32(outPx);
            // The CPU copy is dropped because nothing reads these textures back.
            t.Apply(repeat, /*makeNoLongerReadable*/ true);
            // The pixels were already copied out, so the source mask is released whether it was
            // readable or not.
            if (mask) Resources.UnloadAsset(mask);
            return t;
        }

        /// <summary>Flat weave standing in for the mask when none is there — built in code, never
        /// Resources.Load.</summary>
        static Color32[] FallbackMask(bool border, out int w, out int h)
        {
            if (border)
            {
                // Distances in table metres at the sprite's 800 px/m: the rail-facing edge sits
                // BorderUnderRail under the rail, a 6 mm trim thread runs 5 cm in, and the
                // shading fades over 7 cm.
                w = h = 448;
                var band = new Color32[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        float d = Mathf.Max(BorderSlice - x, x - (w - BorderSlice));   // out from rail
                        float s = Mathf.Max(BorderSlice - y, y - (h - BorderSlice));   // along rail
                        // Each texel is 0.24/192 = 1.25 mm. After taking off the 4 cm under the
                        // rail, the slice line sits at -0.04 m and the outer edge at +0.20 m.
                        float inner = Mathf.Max(d, s) * BorderMetres / BorderSlice - BorderUnderRail;
                        // Only texels 73–76 past the slice line fall in this window, about 5 mm at
                        // 800 px/m.
                        bool line = inner > 0.05f && inner < 0.056f;                   // a 6 mm trim thread
                        float fade = Mathf.Clamp01(1f - Mathf.Max(0f, inner) / 0.07f);  // 7 cm of falloff
                        // R stays 0, so the band is the base colour, with the thread lerped 90% to
                        // trim. B runs from 28 at the rail to 128 by 7 cm out, where alpha reaches
                        // 0 except on the thread.
                        band[y * w + x] = new Color32(0, (byte)(line ? 230 : 0),
                            (byte)(128f - fade * 100f), (byte)(Mathf.Max(line ? 1f : 0f, fade * 0.85f) * 255));
                    }
                return band;
            }
            w = h = 64;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    // A faint check so a blank field reads as fabric, not a flat fill.
                    px[y * w + x] = new Color32(0, 0, (byte)(((x + y) & 1) == 0 ? 132 : 122), 255);
            return px;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads. With domain reload off, the
        /// statics would otherwise hold objects from the previous play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            tiles.Clear(); thumbs.Clear(); borders.Clear(); vignette = null;
        }
    }
}
