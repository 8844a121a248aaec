/*
 * Builds and caches procedural Unity textures for a pool table: a rail frame set (albedo, normal,
 * metallic/gloss), a greyscale cloth shade plus a shared tiling weave and its normal map, cloth
 * preview swatches, pocket-hole sprites and plain wood strips. Each builder walks texel centres in
 * world metres, with the origin at the playfield corner and the rails at negative coordinates. It
 * measures distances to the playfield edge and to the pocket mouths, and from them accumulates
 * colour, gloss, metalness and a height field. Heights are turned into tangent-space normals by
 * NormalsFromHeights. String keys or dictionaries return earlier textures when the inputs match,
 * and ResetStatics clears every cache at subsystem registration.
 */
using System.Collections.Generic;
using System.Text;
using ElteRel.Physics;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Core
{
    /// <summary>Procedural textures for the table - generated once, cached, and shared by every scene:
    /// the woven cloth (shade + weave detail), the rail frame (oriented "towards the light" so the
    /// metal highlights follow the rotation), and the pocket holes as billboards.</summary>
    public static class TableTextures
    {
        // Texture cache per frame/cloth-kind/rotation/cloth-colour/level.
        static string frameKey, clothKey;
        /// <summary>
        /// The three maps always come out of one BuildFrame call. Albedo alpha holds frame
        /// coverage, MetallicGloss holds metalness in red and smoothness in alpha, and Normal and
        /// MetallicGloss are created as linear textures.
        /// </summary>
        public sealed class FrameMaps { public Texture2D Albedo, Normal, MetallicGloss; }
        /// <summary>
        /// Shade is built for each table and look, while WeaveDetail and WeaveNormal are the same
        /// shared textures in every instance and are not destroyed when Shade is replaced.
        /// ColorBoost is 1 plus the positive amplitude, the same factor BuildClothShade divides out
        /// of the shade values.
        /// </summary>
        public sealed class ClothMaps { public Texture2D Shade, WeaveDetail, WeaveNormal; public float WeaveTileMetres; public float ColorBoost = 1f; }
        /// <summary>
        /// feltGrain is filled lazily by the FeltGrain getter; weaveDetail and weaveNormal are
        /// built together on the first GetCloth call and reused afterwards.
        /// </summary>
        static Texture2D feltGrain, weaveDetail, weaveNormal;
        /// <summary>
        /// The most recent frame set; GetFrame returns it while frameKey matches and destroys its
        /// textures before building a replacement.
        /// </summary>
        static FrameMaps frameCache;
        /// <summary>
        /// The most recent cloth set, matched against clothKey; only its Shade is destroyed on
        /// rebuild.
        /// </summary>
        static ClothMaps clothCache;

        // The weave map spans 6 mm of cloth.
        const float WeaveTile = 0.006f;
        /// <summary>
        /// One weave tile is 128 texels square and holds 16 strands, so each strand cell is 8
        /// texels wide.
        /// </summary>
        const int FieldRes = 128, BasketStrands = 16;
        /// <summary>
        /// Peak height in metres of a raised strand in the weave height field; with the 6 mm tile
        /// this sets how steep the weave normals come out.
        /// </summary>
        const float WorldWeaveBump = 0.00012f;

        /// <summary>Colours and inlays of a frame style.</summary>
        public struct FrameLook
        {
            /// <summary>
            /// When null, BuildFrame falls back to PoolSettings.railColor for the plain wood, and
            /// Gunslinger and Shinobi use their own dark default tones.
            /// </summary>
            public Color? Wood;
            /// <summary>
            /// Metal colours inlays, plates and liner noses; Sight colours the sight markers;
            /// CapLeather is the base colour of the pocket liner.
            /// </summary>
            public Color Metal, Sight, CapLeather;
            /// <summary>
            /// Runes, Western and Nautical are tested one after another, so any of them can be
            /// drawn over the base band chosen by the flags below.
            /// </summary>
            public bool Runes, Western;
            /// <summary>
            /// A value selects the embossed-leather band; it is only reached when Shinobi,
            /// Gunslinger and Silver are all false. Gunslinger also uses it for its outer band.
            /// </summary>
            public Color? Leather;
            /// <summary>
            /// BuildFrame picks the band base in the order Shinobi, Gunslinger, Silver, Leather,
            /// then wood, so the first true flag wins and the others are ignored for the base.
            /// </summary>
            public bool Silver, Gunslinger, Shinobi, Nautical;

            /// <summary>
            /// Only the three colours are set: both nullables stay null and every flag stays false,
            /// so the rail is plain wood in railColor with a metal liner nose.
            /// </summary>
            public static FrameLook Classic => new FrameLook
            {
                Metal = new Color(0.86f, 0.68f, 0.36f),
                Sight = new Color(0.94f, 0.92f, 0.86f),
                CapLeather = new Color(0.07f, 0.05f, 0.04f)
            };

            /// <summary>
            /// Each colour is cast to Color32, so looks that differ by less than one byte step give
            /// the same key. Null colours are written as "-". GetFrame appends this key to the
            /// geometry key.
            /// </summary>
            public string Key => string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}",
                Wood.HasValue ? ((Color32)Wood.Value).ToString() : "-", (Color32)Metal, (Color32)Sight, (Color32)CapLeather,
                Runes, Western, Leather.HasValue ? ((Color32)Leather.Value).ToString() : "-", Silver, Gunslinger, Shinobi, Nautical);
        }

        /// <summary>The hole stops at the jaw line: no wall may extend past the mouth (the catcher hangs
        /// inside it), so nothing ever pokes out - the hole below it is simply drawn a little deeper.</summary>
        public static float PocketHoleRadius(PocketInfo p)
        {
            // The result is at least 78% of the mouth and never larger than it. Example: mouth
            // 0.06, capture 0.04 gives max(0.044, 0.0468) = 0.0468; with capture 0.06 the max is
            // 0.066 and the min caps it at 0.06.
            return Mathf.Min(p.mouthRadius,
                Mathf.Max(p.captureRadius * 1.1f, p.mouthRadius * 0.78f));
        }

        /// <summary>Felt weave + grain as a small repeating map anchored to the world, so the
        /// weave keeps one scale and orientation wherever it lands. Built once, on first use.</summary>
        public static Texture2D FeltGrain => feltGrain
            ? feltGrain
            : feltGrain = BuildWeave(out _, whiteBase: true);

        /// <summary>
        /// The maps returned are owned by the cache: a later call with a different key destroys
        /// them. Callers should therefore not keep using an earlier set after asking for another
        /// table, look or light.
        /// </summary>
        public static FrameMaps GetFrame(PoolSettings s, IReadOnlyList<PocketInfo> pockets,
            Vector2 towardLight, int maxSize = 2048, Color? clothColor = null, FrameLook? look = null)
        {
            // An explicit cloth colour overrides the settings, and it is part of the key, so the
            // liner edge colour rebuilds when the felt colour changes.
            Color cloth = clothColor ?? s.clothColor;
            // With no look given, the classic brass-and-wood frame is used and keyed like any
            // other.
            FrameLook frameLook = look ?? FrameLook.Classic;
            // The key covers table size, rail and cushion widths, rail and cloth colours, light
            // direction rounded to two decimals, texture size, every pocket and the look. Small
            // camera wobbles therefore reuse the cached maps.
            string key = FrameKey(s, cloth, pockets, towardLight, maxSize) + "|" + frameLook.Key;
            // The bool cast is Unity's object check, so an Albedo destroyed elsewhere forces a
            // rebuild even when the key matches.
            if (frameCache != null && (bool)frameCache.Albedo && key == frameKey) return frameCache;
            // These textures carry HideFlags.DontSave and are not unloaded with a scene, so the
            // replaced set is destroyed here.
            if (frameCache != null)
                foreach (var t in new[] { frameCache.Albedo, frameCache.Normal, frameCache.MetallicGloss })
                    if ((bool)t) DestroySafe(t);
            // The key is stored only after the build returns, so the new key always describes the
            // maps in frameCache.
            frameCache = BuildFrame(s, cloth, pockets, towardLight, maxSize, frameLook);
            frameKey = key;
            return frameCache;
        }

        /// <summary>Albedo half - for the table scene, which paints over the exact mesh rails.</summary>
        public static Texture2D Frame(PoolSettings s, IReadOnlyList<PocketInfo> pockets,
            Vector2 towardLight = default, int maxSize = 2048)
        {
            // This path does not use the cache and always uses the classic look. The caller owns
            // the returned albedo, and the other two maps are destroyed at once.
            FrameMaps m = BuildFrame(s, s.clothColor, pockets, towardLight, maxSize, FrameLook.Classic);
            DestroySafe(m.Normal);
            DestroySafe(m.MetallicGloss);
            return m.Albedo;
        }

        /// <summary>
        /// Builds the geometry half of the frame cache key. Pockets are appended in list order, so
        /// the same pockets in another order give a different key and a rebuild.
        /// </summary>
        static string FrameKey(PoolSettings s, Color cloth, IReadOnlyList<PocketInfo> pockets,
            Vector2 light, int size)
        {
            // Table length and width, the rail and cushion widths and both colours go first, each
            // separated by '|'.
            var b = new StringBuilder();
            // Colours go through Color32 so sub-byte differences do not change the key; the light
            // components are formatted to two decimals.
            b.Append(s.table.length).Append('|').Append(s.table.width).Append('|')
                .Append(s.railWidth).Append('|').Append(s.cushionWidth).Append('|')
                .Append((Color32)s.railColor).Append('|').Append((Color32)cloth).Append('|')
                .Append(light.x.ToString("0.00")).Append(light.y.ToString("0.00")).Append('|').Append(size);
            // Each pocket adds its centre and mouth radius, which are the same values BuildFrame
            // uses to cut the frame.
            foreach (var p in pockets) b.Append('|').Append(p.x).Append(',').Append(p.y).Append(',').Append(p.mouthRadius);
            return b.ToString();
        }

        // ---------------------------------------------------------------- rail frame

        /// <summary>The rails, cushions and pocket liners as one set of maps (albedo, normal,
        /// metallic/gloss) over the whole table, with the chosen look's inlays.
        /// <paramref name="towardLight"/> (camera space) decides which faces catch the highlight.</summary>
        static FrameMaps BuildFrame(PoolSettings s, Color cloth,
            IReadOnlyList<PocketInfo> pockets, Vector2 towardLight, int maxSize, FrameLook look)
        {
            // A zero-length light falls back to a fixed up-left direction. Normalising keeps the
            // facing dot products in -1..1 for the lit/unlit blends below.
            towardLight = towardLight.sqrMagnitude > 1e-6f ? towardLight.normalized : new Vector2(-0.57f, 0.82f);
            PoolTableConfig t = s.table;
            float rail = s.railWidth;
            // The texture spans the playfield plus a rail on each side, so x runs from -rail to
            // length + rail.
            float totalLength = t.length + 2f * rail;
            float totalWidth = t.width + 2f * rail;
            // Width is fixed at maxSize and height follows the aspect ratio, with at least 8 rows.
            // Example: a 2.54 x 1.27 table with 0.1 rails is 2.74 x 1.47 m, so 2048 gives 1099
            // rows at about 1.34 mm per texel.
            int texW = maxSize, texH = Mathf.Max(8, Mathf.RoundToInt(maxSize * totalWidth / totalLength));
            float mpp = totalLength / texW;
            // Clamping keeps the cushion inside the rail, so band = rail - cushion is never
            // negative; a cushion wider than the rail leaves no wood band.
            float cushion = Mathf.Clamp(s.cushionWidth, 0f, rail);
            float band = rail - cushion;

            Color wood = look.Wood ?? s.railColor;
            // The sight colour, later mixed into each sight marker.
            Color famous = look.Sight;
            // A fixed near-black brown that is blended in inside the drilled pocket hole.
            Color inlay = new Color(0.075f, 0.05f, 0.035f);
            Color capLeather = look.CapLeather;
            Color metal = look.Metal;
            // Sight markers are at most 9 mm in half-diagonal and never more than 30% of the wood
            // band.
            float sightR = Mathf.Min(0.009f, band * 0.30f);
            // The sight centres are computed once per build and tested against every texel.
            List<Vector2> sights = Sights(t, rail, cushion);

            // pix, mask and h are row-major per-texel buffers; h is in metres and only becomes the
            // normal map at the end.
            var pix = new Color32[texW * texH];
            var mask = new Color32[texW * texH];
            var h = new float[texW * texH];

            for (int ty = 0; ty < texH; ty++)
            {
                // Row centre in metres; the half texel puts each sample at the texel centre.
                float y = -rail + (ty + 0.5f) * mpp;
                for (int tx = 0; tx < texW; tx++)
                {
                    int idx = ty * texW + tx;
                    float x = -rail + (tx + 0.5f) * mpp;
                    // Box distance along x: negative inside the playfield length, positive over
                    // the end rails.
                    var sdfT = Mathf.Max(-x, x - t.length);
                    // The same along y: positive over the long side rails.
                    var sdfS = Mathf.Max(-y, y - t.width);
                    var sdf = Mathf.Max(sdfT, sdfS);                         // distance out from the playfield edge
                    // Coverage ramps over one texel around the playfield edge: 0 at sdf = -mpp/2,
                    // 0.5 on the edge, 1 at +mpp/2, which antialiases the cut.
                    float cover = Mathf.Clamp01(sdf / mpp + 0.5f);

                    // Nearest pocket mouth: the frame is cut away around it.
                    float relief = float.MaxValue;
                    // relief is the distance to the nearest mouth circle, negative inside a mouth.
                    // With no pockets it stays float.MaxValue, so nothing is cut and the liner and
                    // hole steps never run.
                    foreach (var p in pockets)
                        relief = Mathf.Min(relief, Mathf.Sqrt((x - p.x) * (x - p.x) + (y - p.y) * (y - p.y)) - p.mouthRadius);
                    // Taking the minimum cuts each mouth out of the frame with the same one-texel
                    // antialiased edge.
                    cover = Mathf.Min(cover, Mathf.Clamp01(relief / mpp + 0.5f));

                    // Texels fully on the cloth side are transparent and skip all frame shading.
                    if (cover <= 0f)                                       // cloth side of the lip: scrub it
                    {
                        // The cloth colour with alpha 0, so bilinear filtering at the edge blends
                        // toward felt rather than black.
                        pix[idx] = new Color32((byte)(cloth.r * 255f), (byte)(cloth.g * 255f), (byte)(cloth.b * 255f), 0);
                        // Metalness 0 and a low smoothness for the uncovered area.
                        mask[idx] = new Color32(0, 0, 0, 20);
                        // A fixed depth well below the cushion heights, so the height step across
                        // the lip shapes the normals of the neighbouring frame texels.
                        h[idx] = -0.017f;
                        continue;
                    }

                    // The side (long) rails win where y dominates, including the exact diagonal at
                    // the corners.
                    bool sideRail = sdfS >= sdfT;
                    // A unit vector from the rail toward the playfield: +y for the near long rail,
                    // -y for the far one, and ±x for the end rails.
                    Vector2 outward = sideRail ? new Vector2(0, y < 0 ? 1 : -1) : new Vector2(x < 0 ? 1 : -1, 0);
                    // Positive when the light direction runs from that rail toward the table; lit
                    // highlights on inlays and liners scale with it.
                    float facing = Vector2.Dot(outward, towardLight);

                    Color albedo;
                    // Plain wood and leather stay non-metallic. lookSmooth is only read for the
                    // Gunslinger and Shinobi looks, whose helpers set it.
                    float metalness = 0f, lookSmooth = 0.4f;
                    float smooth, height;
                    // The cushion occupies the first cushion metres out from the playfield edge;
                    // beyond it is the wood band.
                    if (sdf < cushion)
                    {
                        // Cushion: cloth-covered rubber rounding down to the nose at the playfield edge.
                        float t01 = sdf / Mathf.Max(cushion, 0.0001f);
                        // t01 runs from 0 at the nose to 1 at the rail, so height climbs linearly
                        // from -11.8 mm to -1.8 mm.
                        height = -0.0018f - 0.010f * (1 - t01);
                        // Within 7 mm of the nose the profile drops further along a quarter
                        // circle: at sdf = 0, d2 = 1 and the extra drop is the full 7 mm.
                        if (sdf < 0.007f) { float d2 = 1f - sdf / 0.007f; height -= 0.007f * (1f - Mathf.Sqrt(Mathf.Max(0, 1f - d2 * d2))); }
                        // High-frequency Perlin noise varies the cloth tone by ±3% on the cushion.
                        float micro0 = 0.97f + 0.06f * Mathf.PerlinNoise(x * 900f, y * 900f);
                        // The cushion cloth darkens toward the nose, from 0.96 of the felt colour
                        // at the rail to 0.86 at the edge.
                        albedo = cloth * (0.86f + 0.10f * t01) * micro0;
                        smooth = 0.1f;
                    }
                    else
                    {
                        // hinge is the distance from the cushion into the band; half is the
                        // distance to the outer edge of the rail.
                        float hinge = sdf - cushion;
                        float half = rail - sdf;
                        height = 0;
                        // The outer edge rounds down, and a shallow groove runs behind the cushion.
                        if (half < 0.011f) { float d2 = 1f - half / 0.011f; height -= 0.011f * (1f - Mathf.Sqrt(Mathf.Max(0f, 1f - d2 * d2))); }
                        // A linear groove within 3.5 mm behind the cushion, 0.6 m of depth per
                        // metre, so at most 2.1 mm deep.
                        if (hinge < 0.0035f) height -= (0.0035f - hinge) * 0.6f;

                        // Side rails run along x and end rails along y; across is the distance
                        // from the playfield edge.
                        float along = sideRail ? x : y;       // coordinate along the rail
                        float across = sideRail ? sdfS : sdfT;
                        // Each rail piece is its own plank with its own grain.
                        int across1 = sideRail ? ((y < 0 ? 0 : 2) * 2 + (x < t.length * 0.5f ? 0 : 1)) : (x < 0 ? 9 : 11);
                        // pore is set by every branch below and then dulls the gloss.
                        float pore;
                        if (look.Shinobi)
                        {
                            // The band width is passed as the helper's wood parameter and hinge as
                            // its offset, so the helper works in fractions of the band.
                            Shinobi(look, along, hinge, band, sdfT, sdfS, cushion, x, y, t, facing, mpp,
                                out albedo, out pore, out metalness, out lookSmooth, out float rise);
                            // The helper's relief adds to the rounded edge and groove computed
                            // above.
                            height += rise;
                        }
                        else if (look.Gunslinger)
                        {
                            // Same parameter mapping as the Shinobi call.
                            Gunslinger(look, along, hinge, band, sdfT, sdfS, cushion, x, y, t, facing, mpp,
                                out albedo, out pore, out metalness, out lookSmooth, out float rise);
                            height += rise;
                        }
                        else if (look.Silver)
                        {
                            Color m = look.Metal;
                            // Noise stretched far more across the rail (4200) than along it (40),
                            // giving streaks that run lengthwise like brushed metal.
                            float burn = Mathf.PerlinNoise(along * 40f, across * 4200f) * 0.6f
                                + Mathf.PerlinNoise(along * 9f, across * 900f) * 0.4f;   // cold brushed streaking
                            // bevel is 0 at the cushion and 1 at the outer edge of the band.
                            float bevel = Mathf.Clamp01(hinge / Mathf.Max(band, 0.0001f));
                            // sin(bevel·π) brightens the middle of the band: 0.84 at both edges,
                            // 0.94 in the centre.
                            float ring = 0.84f + 0.10f * Mathf.Sin(bevel * Mathf.PI);
                            albedo = m * ring * (0.90f + 0.14f * burn);
                            pore = burn * 0.3f;
                            // Silver sets metalness to 0.5; the smoothness for it is chosen from
                            // pore after the branches.
                            metalness = 0.5f;
                        }
                        else if (look.Leather.HasValue)
                        {
                            // Embossed leather, darker toward both edges of the band.
                            Color l = look.Leather.Value;
                            // Two Perlin octaves make the embossed grain; pat also serves as the
                            // pore value.
                            float pat = Mathf.PerlinNoise(x * 520f, y * 520f) * 0.6f
                                      + Mathf.PerlinNoise(x * 1400f, y * 1400f) * 0.4f;
                            // The smaller of the two edge distances is measured against a quarter
                            // of the band. The shade is 0.62 at either edge and reaches full
                            // brightness a quarter band inside.
                            albedo = l * (0.78f + 0.3f * pat)
                                   * Mathf.Lerp(0.62f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(hinge, half) / Mathf.Max(band * 0.25f, 0.0001f))));
                            pore = pat;
                            // A dashed gilt border runs the length of each band (outer edge + inner
                            // cushion edge), with a dark blind-tooled dash between the gilt ones.
                            foreach (float lineW in new[] { cushion + band * 0.07f, cushion + band * 0.93f })
                            {
                                // Gilt lines sit at 7% and 93% across the band, measured from the
                                // playfield edge.
                                float d2 = Mathf.Abs(across - lineW);
                                // Dashes repeat every 8.5 mm, with 5.5 mm of gilt and 3 mm of gap.
                                bool dash = Mathf.Repeat(along, 0.0085f) < 0.0055f;
                                // The gilt has a 0.75 mm half-width and a one-texel antialiased
                                // edge, and is drawn only on the dash part.
                                float lin = dash ? Mathf.Clamp01((0.00075f - d2) / mpp + 0.5f) : 0f;
                                // In the gaps a narrower line darkens at half strength instead.
                                float inset = (!dash) ? Mathf.Clamp01((0.0006f - d2) / mpp + 0.5f) * 0.5f : 0f;
                                albedo = Color.Lerp(albedo, new Color(0.90f, 0.82f, 0.64f), lin);
                                albedo = Color.Lerp(albedo, albedo * 0.50f, inset);
                                // Gilt is raised and the blind-tooled dash sunk by up to 0.2 mm.
                                height += 0.0002f * lin - 0.0002f * inset;
                            }
                        }
                        else
                            albedo = Wood(wood, along, across, across1, out pore);

                        // Gloss per look; the pores dull it a touch.
                        smooth = look.Gunslinger || look.Shinobi ? lookSmooth : look.Silver ? Mathf.Lerp(0.52f, 0.46f, pore) : look.Leather.HasValue ? Mathf.Lerp(0.34f, 0.26f, pore) : Mathf.Lerp(0.45f, 0.42f, pore);

                        // Texels within 0.9 texel of the diagonal where both rails meet, outside
                        // the cushion, form the mitre seam. The two looks whose helpers draw
                        // corner plates skip it.
                        if (!look.Gunslinger && !look.Shinobi && Mathf.Abs(sdfT - sdfS) < mpp * 0.9f && sdfT > cushion && sdfS > cushion)
                        { albedo *= 0.55f; smooth = 0.35f; height -= 0.0006f; }        // mitre seam at the corner

                        // The rune overlay runs after the base band, so it draws over any base
                        // look.
                        if (look.Runes)
                        {
                            // Rune brass inlay, centred in the band, one per plank.
                            float plank = sideRail ? t.length / 8f : t.width / 4f;
                            // The inlays sit in the middle of the band; planks are length/8 on
                            // side rails and width/4 on end rails, one inlay per plank.
                            float cross = cushion + band * 0.5f;
                            int slot = Mathf.FloorToInt(along / plank);
                            float size = Mathf.Min(0.0105f, band * 0.30f);
                            // u and v place the texel relative to the plank's inlay centre in
                            // units of the inlay size, which is at most 10.5 mm or 30% of the
                            // band.
                            float u = (along - (slot + 0.5f) * plank) / size;
                            float v = (across - cross) / size;
                            float g = 0f;
                            // Inlays are only evaluated within 1.4 size units. Every third (slot +
                            // across1) uses RuneArt.Star, the rest a RuneArt.Glyph seeded by
                            // slot·7 + across1, so pieces differ.
                            if (Mathf.Abs(u) < 1.4f && Mathf.Abs(v) < 1.4f)
                                g = (slot + across1) % 3 == 0 ? RuneArt.Star(u, v, mpp / size, 0.42f) : RuneArt.Glyph(slot * 7 + across1, u, v, 0.16f, mpp / size);
                            // A 0.7 mm half-width rule at 86% across the band, combined with the
                            // inlays by max.
                            float rule = Mathf.Clamp01((0.0007f - Mathf.Abs(across - (cushion + band * 0.86f))) / mpp + 0.5f);
                            g = Mathf.Max(g, rule);                                  // a thin inlaid rule beside them
                            if (g > 0f)
                            {
                                // The inlay colour is the look's metal, brightened with facing,
                                // and blended by coverage along with gloss, metalness and a 0.3 mm
                                // rise.
                                albedo = Color.Lerp(albedo, metal * (0.85f + 0.30f * Mathf.Clamp01(facing + 0.5f)), g);
                                smooth = Mathf.Lerp(smooth, 0.65f, g);
                                metalness = Mathf.Lerp(metalness, 0.5f, g);
                                height += 0.0003f * g;
                            }
                        }

                        if (look.Western)
                        {
                            // A wavy engraved vine with curls along the band, two thin inlaid rules,
                            // and a star plate at each corner.
                            float coil = cushion + band * 0.5f;
                            // The vine swings 17% of the band either side of the band centre with
                            // an 11 cm wavelength.
                            float amp = band * 0.17f, wl = 0.11f;
                            float ang = along / wl * Mathf.PI * 2f;
                            // Distance from the texel to the sine curve across the rail.
                            float dist = Mathf.Abs(across - (coil + amp * Mathf.Sin(ang)));
                            // seg snaps along to the nearest half wavelength, giving one curl per
                            // half period.
                            float seg = Mathf.Round(along / (wl * 0.5f)) * wl * 0.5f;
                            // am puts the curl on the side the wave is swinging toward at that
                            // point.
                            float am = Mathf.Sin(seg / wl * Mathf.PI * 2f) >= 0f ? 1f : -1f;
                            Vector2 c0 = new Vector2(seg + wl * 0.12f, coil + am * amp * 0.35f);
                            // The curl is a circle outline of radius 0.55·amp, centred a little
                            // ahead of seg and offset 0.35·amp from the band centre.
                            float arc = Mathf.Abs(new Vector2(along - c0.x, across - c0.y).magnitude - amp * 0.55f);
                            // The vine is 0.6 mm wide at full strength and the curls 0.5 mm wide
                            // at 80%, each with a one-texel antialiased edge.
                            float sel = Mathf.Max(Mathf.Clamp01((0.0006f - dist) / mpp + 0.5f),
                                                  0.8f * Mathf.Clamp01((0.0005f - arc) / mpp + 0.5f));
                            if (sel > 0f)
                            {
                                // Engraved lines are darkened, mixed part way toward the metal,
                                // and sunk by 0.25 mm.
                                albedo = Color.Lerp(albedo, Color.Lerp(albedo * 0.45f, metal * 0.75f, 0.55f), sel);
                                height -= 0.00025f * sel;
                                metalness = Mathf.Lerp(metalness, 0.3f, sel);
                            }
                            // Two 0.45 mm rules at 14% and 86% of the band, blended toward
                            // brightened metal.
                            float rules = Mathf.Max(Mathf.Clamp01((0.00045f - Mathf.Abs(across - (cushion + band * 0.14f))) / mpp + 0.5f),
                                                    Mathf.Clamp01((0.00045f - Mathf.Abs(across - (cushion + band * 0.86f))) / mpp + 0.5f));
                            if (rules > 0f)
                            {
                                albedo = Color.Lerp(albedo, metal * (0.85f + 0.3f * Mathf.Clamp01(facing + 0.5f)), rules);
                                smooth = Mathf.Lerp(smooth, 0.65f, rules);
                                metalness = Mathf.Lerp(metalness, 0.55f, rules);
                            }
                            // Only the corner squares, where both distances are past the cushion,
                            // get a plate.
                            if (sdfT > cushion && sdfS > cushion)
                            {
                                // The plate centre is the middle of the band on both axes, inside
                                // the corner nearest the texel.
                                float sa = x < 0 ? -cushion - band * 0.5f : t.length + cushion + band * 0.5f;
                                float sb = y < 0 ? -cushion - band * 0.5f : t.width + cushion + band * 0.5f;
                                float up = Mathf.Abs(x - sa), vp = Mathf.Abs(y - sb);
                                float starR = band * 0.42f;
                                // The Chebyshev distance makes the plate square, with half-size
                                // 42% of the band.
                                float edge = Mathf.Max(up, vp);
                                float plate = Mathf.Clamp01((starR - edge) / mpp + 0.5f);
                                if (plate > 0f)
                                {
                                    // dome rises from 0 at the plate edge to 1 six percent of a
                                    // band inside, giving the plate a raised rim highlight.
                                    float dome = Mathf.Clamp01((starR - edge) / (band * 0.06f));
                                    // A RuneArt.Star inside the plate, scaled to 62% of the plate
                                    // half-size; it darkens the plate colour and adds 0.4 mm of
                                    // relief.
                                    float star = RuneArt.Star((x - sa) / (starR * 0.62f), (y - sb) / (starR * 0.62f), mpp / (starR * 0.62f), 0.42f);
                                    Color plateCol = metal * (0.65f + 0.45f * dome * Mathf.Clamp01(0.6f + facing)) * (1f - 0.25f * star) + metal * 0.35f * star;
                                    albedo = Color.Lerp(albedo, plateCol, plate);
                                    smooth = Mathf.Lerp(smooth, 0.72f, plate);
                                    metalness = Mathf.Lerp(metalness, 0.85f, plate);
                                    height += 0.0012f * plate * dome + 0.0004f * star;
                                }
                            }
                        }

                        // Nautical layers rope, a dark line, anchors and corner compass cards over
                        // the chosen base.
                        if (look.Nautical)
                        {
                            // Rope along both ledges, a dotted line, a brass anchor per plank and a
                            // compass card at each corner.
                            foreach (float ry in new[] { cushion + band * 0.13f, cushion + band * 0.87f })
                            {
                                // Two rope lines at 13% and 87% across the band, each 1.6 mm in
                                // half-width.
                                float d2 = Mathf.Abs(across - ry);
                                // The rope lay repeats every 9 mm along the rail, slanted by 1.4
                                // times the offset across the line.
                                float twist = Mathf.Repeat((along + (across - ry) * 1.4f) / 0.009f, 1f);
                                float dash = Mathf.Clamp01((0.0016f - d2) / mpp + 0.5f);
                                if (dash > 0f)
                                {
                                    // lit goes 0.55 to 1 and back within each lay, brightening the
                                    // middle of every twist.
                                    float lit = 0.55f + 0.45f * Mathf.Sin(twist * Mathf.PI);
                                    albedo = Color.Lerp(albedo, metal * (0.55f + 0.6f * lit) * (0.85f + 0.3f * Mathf.Clamp01(facing + 0.5f)), dash);
                                    smooth = Mathf.Lerp(smooth, 0.6f, dash);
                                    metalness = Mathf.Lerp(metalness, 0.7f, dash);
                                    height += 0.0005f * dash * lit;
                                }
                            }
                            {
                                // A 0.7 mm line at 22% of the band, darkened to 45% and sunk 0.3
                                // mm.
                                float dotLine = Mathf.Clamp01((0.0007f - Mathf.Abs(across - (cushion + band * 0.22f))) / mpp + 0.5f);
                                if (dotLine > 0f) { albedo = Color.Lerp(albedo, albedo * 0.45f, dotLine); height -= 0.0003f * dotLine; }
                            }
                            {
                                // The same plank spacing as the rune inlays, so one anchor sits
                                // per plank.
                                float plank = sideRail ? t.length / 8f : t.width / 4f;
                                int slot = Mathf.FloorToInt(along / plank);
                                // Anchors are at most 12 mm or 30% of the band in size and sit at
                                // 55% across.
                                float size = Mathf.Min(0.012f, band * 0.30f);
                                float u = (along - (slot + 0.5f) * plank) / size;
                                float v = (across - (cushion + band * 0.55f)) / size;
                                // u is mirrored on the end rails; RuneArt.Anchor is only evaluated
                                // within 1.3 size units of the centre.
                                float pin = Mathf.Abs(u) < 1.3f && Mathf.Abs(v) < 1.3f ? RuneArt.Anchor(sideRail ? u : -u, v, mpp / size) : 0f;
                                if (pin > 0f)
                                {
                                    albedo = Color.Lerp(albedo, metal * (0.9f + 0.35f * Mathf.Clamp01(facing + 0.5f)), pin);
                                    smooth = Mathf.Lerp(smooth, 0.7f, pin);
                                    metalness = Mathf.Lerp(metalness, 0.8f, pin);
                                    height += 0.0004f * pin;
                                }
                            }
                            // Compass card at each corner, with four brass studs.
                            if (sdfT > cushion && sdfS > cushion)
                            {
                                // The card centre is the middle of the band on both axes, as for
                                // the Western plates.
                                float sa = x < 0 ? -cushion - band * 0.5f : t.length + cushion + band * 0.5f;
                                float sb = y < 0 ? -cushion - band * 0.5f : t.width + cushion + band * 0.5f;
                                float up = Mathf.Abs(x - sa), vp = Mathf.Abs(y - sb);
                                // The card is a square of half-size 46% of the band, found with
                                // the Chebyshev distance.
                                float rb = band * 0.46f;
                                float cover2 = Mathf.Max(up, vp);
                                float cardW = Mathf.Clamp01((rb - cover2) / mpp + 0.5f);
                                if (cardW > 0f)
                                {
                                    // dot ramps from the card edge inward over 6% of the band and
                                    // drives the raised rim.
                                    float dot = Mathf.Clamp01((rb - cover2) / (band * 0.06f));
                                    // RuneArt.Compass draws the rose at 72% of the card half-size;
                                    // it darkens the card and sinks 0.3 mm.
                                    float rose = RuneArt.Compass((x - sa) / (rb * 0.72f), (y - sb) / (rb * 0.72f), mpp / (rb * 0.72f));
                                    float studs = 0f;
                                    // Four stud discs of radius 10% of rb sit at 78% of rb along
                                    // each diagonal, brightened to 1.35 times the metal.
                                    foreach (var (ux, vy) in new[] { (1f, 1f), (-1f, 1f), (1f, -1f), (-1f, -1f) })
                                        studs = Mathf.Max(studs, Mathf.Clamp01((rb * 0.10f - new Vector2(x - sa - ux * rb * 0.78f, y - sb - vy * rb * 0.78f).magnitude) / mpp + 0.5f));
                                    Color cardCol = metal * (0.55f + 0.45f * dot * Mathf.Clamp01(facing + 0.6f));
                                    cardCol = Color.Lerp(cardCol, metal * 0.42f, rose * 0.85f);
                                    cardCol = Color.Lerp(cardCol, metal * 1.35f, studs);
                                    albedo = Color.Lerp(albedo, cardCol, cardW);
                                    smooth = Mathf.Lerp(smooth, 0.7f, cardW);
                                    metalness = Mathf.Lerp(metalness, 0.85f, cardW);
                                    // The card rises up to 1.2 mm at its rim, with the rose sunk
                                    // and the studs raised.
                                    height += 0.0012f * cardW * dot - 0.0003f * rose + 0.0004f * studs;
                                }
                            }
                        }

                        // Sights.
                        foreach (var q in sights)
                        {
                            // Manhattan distance makes each sight a diamond with half-diagonal
                            // sightR.
                            float du = Mathf.Abs(x - q.x) + Mathf.Abs(y - q.y);
                            // Coverage with the usual one-texel antialiased edge.
                            float drawSight = Mathf.Clamp01((sightR - du) / mpp + 0.5f);
                            // For Gunslinger the diamond coverage is replaced by a RuneArt.Star
                            // 1.25 times the sight radius.
                            if (look.Gunslinger)
                            {
                                // Star-shaped sights.
                                drawSight = RuneArt.Star((x - q.x) / (sightR * 1.25f), (y - q.y) / (sightR * 1.25f), mpp / (sightR * 1.25f), 0.42f);
                            }
                            if (drawSight > 0f)
                            {
                                // Fine noise varies the sight colour by up to 8%.
                                float burn = 0.94f + 0.08f * Mathf.PerlinNoise(x * 2000f, y * 2000f);
                                albedo = Color.Lerp(albedo, famous * burn, drawSight);
                                smooth = Mathf.Lerp(smooth, 0.6f, drawSight);
                                // Sights are raised by up to 0.4 mm and get a smoothness of 0.6.
                                height += 0.0004f * drawSight;
                            }
                        }
                    }

                    // A dark kerf where the cushion meets the rail.
                    float skirt = Mathf.Abs(sdf - cushion);
                    // The kerf band is 1.8 mm either side of the cushion line, so it also darkens
                    // the cushion's top edge.
                    if (skirt < 0.0018f)
                    {
                        // blend is 1 on the line and 0 at 1.8 mm, so the kerf is at most 1.44 mm
                        // deep and 45% darker.
                        float blend = 1f - skirt / 0.0018f;
                        height -= 0.00144f * blend;                       // kerf depth
                        albedo *= 1f - 0.45f * blend;
                        smooth = Mathf.Lerp(smooth, 0.25f, blend);
                    }
                    // The liner covers the 24 mm around each mouth, but only on the rail side of
                    // the kerf; cushion texels keep their cloth shading.
                    if (sdf >= cushion + 0.0018f && relief < 0.024f)        // pocket liner around the mouth
                    {
                        // open is 0 at the mouth edge and 1 at 24 mm out.
                        float open = Mathf.Clamp01(relief / 0.024f);
                        // The outer edge of the liner is antialiased over one texel.
                        float blend = Mathf.Clamp01((0.024f - relief) / mpp + 0.5f);
                        float micro = 0.92f + 0.12f * Mathf.PerlinNoise(x * 700f, y * 700f);
                        // Liner gloss ranges from 0.8 to 1.25 with facing.
                        float gloss = 0.8f + 0.45f * Mathf.Clamp01(facing + 0.3f);
                        Color liner = capLeather * micro * gloss;
                        // A rounded swell, 1.5 mm at the mouth, falling to 0 at the liner's outer
                        // edge.
                        float shadow = 0.0015f * Mathf.Sqrt(Mathf.Clamp01(1f - open * open));
                        // A dashed stitch line at a fixed distance from the mouth; the dashes
                        // alternate with Atan2(y, x), on for 55% of each repeat.
                        float lineW = Mathf.Abs(relief - 0.01488f) < 0.0007f
                            && Mathf.Repeat(Mathf.Atan2(y, x) * 900f, 1f) < 0.55f ? 1f : 0f;
                        liner = Color.Lerp(liner, new Color(0.32f, 0.26f, 0.20f), lineW * 0.7f);
                        // lip peaks at a fixed distance near the liner's outer edge and fades to 0
                        // over 1.4 mm either side.
                        float lip = Mathf.Clamp01(1f - Mathf.Abs(relief - 0.0226f) / 0.0014f);
                        // The lip is steered toward the look's metal by smoothstep(lip·1.6),
                        // reaching full metal before lip reaches 1.
                        Color nose = Color.Lerp(liner, metal * (0.75f + 0.45f * Mathf.Clamp01(facing + 0.4f)),
                            Mathf.SmoothStep(0f, 1f, lip * 1.6f));
                        float noseSmooth = Mathf.Lerp(0.32f, 0.70f, lip);
                        // The default nose is only partly metallic, up to 0.4 at the peak.
                        float noseMetal = 0.4f * lip;
                        // The three looks below replace the nose colour, gloss and metalness;
                        // other looks keep the leather liner.
                        if (look.Shinobi)
                        {
                            // Raised blued-steel liner with a faint shoulder rib and fine stitching.
                            float a = Mathf.Atan2(y, x);
                            // Grain is noise in angle and distance from the mouth, so it runs
                            // round each pocket.
                            float grain = Mathf.PerlinNoise(a * 40f, open * 30f);
                            Color pol = look.Sight * (0.62f + 0.18f * grain) * gloss;
                            // A rib within 0.05 of the liner's middle (open 0.55), tinted toward
                            // the look's metal.
                            float line = Mathf.Abs(open - 0.55f) < 0.05f ? 1f : 0f;             // faint shoulder rib
                            Color bl = Color.Lerp(pol, look.Metal * 0.9f, line * 0.8f);
                            // Short stitches near open 0.32, 12% of each tenth of a radian.
                            float lip2 = Mathf.Abs(open - 0.32f) < 0.09f && Mathf.Repeat(a * 10f, 1f) < 0.12f ? 1f : 0f; // fine stitching
                            nose = Color.Lerp(Color.Lerp(bl, look.Sight * 1.15f, lip2), look.Sight * (1.05f + 0.25f * Mathf.Clamp01(facing + 0.4f)), Mathf.SmoothStep(0f, 1f, lip * 1.6f));
                            noseSmooth = Mathf.Lerp(0.58f, 0.74f, Mathf.Max(lip, lip2));
                            noseMetal = 0.85f;
                        }
                        else if (look.Nautical)
                        {
                            // Brass ring with a worn band and a bright rim.
                            float a = Mathf.Atan2(y, x);
                            // The Nautical liner uses brass: the look's metal with noise grain.
                            float grain = Mathf.PerlinNoise(x * 900f, y * 900f);
                            Color flesh = metal * (0.5f + 0.22f * grain) * gloss;
                            // A worn band near open 0.62 with a stripe pattern from angle and
                            // distance.
                            float tarnish = Mathf.Abs(open - 0.62f) < 0.07f
                                ? 0.55f + 0.45f * Mathf.Sin(Mathf.Repeat(a * 18f + open * 12f, 1f) * Mathf.PI) : 0f;
                            Color bl = Color.Lerp(flesh, metal * 1.3f * gloss, tarnish * 0.7f);
                            // Short bright marks near open 0.32, like the Shinobi stitching.
                            float lip2 = Mathf.Abs(open - 0.32f) < 0.10f && Mathf.Repeat(a * 9f, 1f) < 0.14f ? 1f : 0f;
                            nose = Color.Lerp(Color.Lerp(bl, metal * 1.6f, lip2), metal * (1.3f + 0.4f * Mathf.Clamp01(facing + 0.4f)), Mathf.SmoothStep(0f, 1f, lip * 1.6f));
                            noseSmooth = Mathf.Lerp(0.5f, 0.72f, Mathf.Max(lip, lip2));
                            noseMetal = 0.8f;
                        }
                        else if (look.Gunslinger)
                        {
                            // A rifling star around the mouth and a bullet-hole bore under it.
                            float a = Mathf.Atan2(y, x);
                            // Rifling lines where |sin(60a + 9·open)| is small, limited to the
                            // middle of the liner (open 0.25–0.8).
                            float rifling = Mathf.Abs(Mathf.Sin(a * 60f + open * 9f)) < 0.22f && open > 0.25f && open < 0.8f ? 1f : 0f;
                            float metal2 = Mathf.PerlinNoise(x * 3000f, y * 3000f);
                            Color pol = Color.Lerp(metal * (0.55f + 0.25f * metal2) * gloss, metal * 1.45f * gloss, rifling * 0.8f);
                            // Bright bore marks near open 0.5, 16% of each repeat of 14 per
                            // radian.
                            float bv = Mathf.Abs(open - 0.5f) < 0.12f && Mathf.Repeat(a * 14f, 1f) < 0.16f ? 1f : 0f;
                            nose = Color.Lerp(Color.Lerp(pol, metal * 1.7f, bv), metal * (1.5f + 0.4f * Mathf.Clamp01(facing + 0.4f)), Mathf.SmoothStep(0f, 1f, lip * 1.6f));
                            noseSmooth = Mathf.Lerp(0.5f, 0.7f, Mathf.Max(lip, rifling));
                            noseMetal = 0.75f;
                        }
                        // The nose result is blended in by the antialiased liner coverage, so its
                        // outer edge stays soft.
                        albedo = Color.Lerp(albedo, nose, blend);
                        smooth = Mathf.Lerp(smooth, noseSmooth, blend);
                        metalness = Mathf.Lerp(metalness, noseMetal, blend);
                        // Height at least zero plus the swell and a 0.8 mm lip, so the liner
                        // stands above any groove it overlaps.
                        height = Mathf.Lerp(height, Mathf.Max(height, 0f) + shadow + 0.0008f * lip, blend);
                    }
                    // Within 9 mm of the mouth, and inside it, the frame falls into the hole.
                    if (relief < 0.009f)                                  // dark inside the drilled hole
                    {
                        // inside is 1 at and inside the mouth edge and 0 at 9 mm out; the drop
                        // follows inside², so it steepens toward the mouth.
                        float inside = 1f - Mathf.Clamp01(relief / 0.009f);
                        height -= 0.00809999979f * inside * inside;
                        float baize = 0.75f + 0.5f * Mathf.Clamp01(facing + 0.3f);
                        // The hole colour is scaled by facing (0.75–1.25) and reaches full
                        // strength by smoothstep(inside·1.6).
                        albedo = Color.Lerp(albedo, inlay * baize, Mathf.SmoothStep(0f, 1f, inside * 1.6f));
                        smooth = Mathf.Lerp(smooth, 0.45f, inside);
                    }

                    // Alpha is the frame coverage, 0 over cloth and mouths and 1 on the rails,
                    // which the renderer can use to mask the frame over the cloth.
                    albedo.a = cover;
                    pix[idx] = albedo;
                    // Red holds metalness and alpha smoothness, green and blue are 0; both are
                    // clamped to 0..1 before the byte cast.
                    mask[idx] = new Color32((byte)(Mathf.Clamp01(metalness) * 255f), 0, 0, (byte)(Mathf.Clamp01(smooth) * 255f));
                    h[idx] = height;
                }
            }

            // The albedo is created with linear false, so it is treated as sRGB colour data; the
            // gloss and normal maps are linear.
            var albedoTex = NewTexture("TableFrame", texW, texH, false, TextureWrapMode.Clamp);
            albedoTex.SetPixels32(pix);
            albedoTex.Apply(true, true);          // upload with mips and free the CPU copy

            var maskTex = NewTexture("TableFrameGloss", texW, texH, true, TextureWrapMode.Clamp);
            maskTex.SetPixels32(mask);
            maskTex.Apply(true, true);

            var normalTex = NewTexture("TableFrameNormal", texW, texH, true, TextureWrapMode.Clamp);
            // Heights and mpp are both in metres, so strength 1 gives normals at true scale.
            normalTex.SetPixels32(NormalsFromHeights(h, texW, texH, mpp, 1f));
            normalTex.Apply(true, true);

            // The caller (GetFrame or Frame) takes ownership of all three textures.
            return new FrameMaps { Albedo = albedoTex, Normal = normalTex, MetallicGloss = maskTex };
        }

        /// <summary>
        /// Draws the Gunslinger band. u runs along the rail, e is the distance past the cushion,
        /// wood the band width, ex and ey the two box distances. Across the band it is a wood cap
        /// (0–13%), an engraved metal band (13–66%) and stitched leather (66–100%), then dotted
        /// rules and corner plates on top.
        /// </summary>
        static void Gunslinger(FrameLook look, float u, float e, float wood, float ex, float ey, float cushion,
            float px, float py, PoolTableConfig t, float facing, float mpp,
            out Color c, out float pore, out float metal, out float smooth, out float hgt)
        {
            // The look's Metal is the polished metal, and Wood and Leather fall back to a dark
            // brown and to CapLeather.
            Color bone = look.Metal;
            Color top = look.Wood ?? new Color(0.15f, 0.09f, 0.06f);
            Color leather = look.Leather ?? look.CapLeather;
            // A brightness of 0.85 to 1.15 from the facing value, applied to the metal parts.
            float lit = 0.85f + 0.30f * Mathf.Clamp01(facing + 0.4f);
            // across is the fraction of the band, 0 at the cushion and 1 at the outer edge.
            // Example: a 70 mm band puts the wood cap in the first 9.1 mm and the metal up to 46.2
            // mm.
            float across = e / Mathf.Max(wood, 0.0001f);

            // Local line coverage: `it` is a band fraction, halfWidth is in metres, and the edge
            // is antialiased over one texel.
            float Line(float it, float halfWidth) =>
                Mathf.Clamp01((halfWidth - Mathf.Abs(across - it) * wood) / mpp + 0.5f);

            // Defaults that each zone below overwrites as needed.
            pore = 0; metal = 0; smooth = 0.40f; hgt = 0;
            if (across < 0.13f)                                  // dark wood cap by the cushion
            {
                // Wood grain with plank seed 3, slightly darkened.
                c = Wood(top, u, e, 3, out pore) * 0.95f;
                smooth = 0.55f;
            }
            else if (across < 0.66f)                             // polished metal band with an engraved vine
            {
                // v is the offset from the metal band's centre line in metres, ±0.265 of the band
                // width.
                float v = ((across - 0.13f) / 0.53f - 0.5f) * 0.53f * wood;      // band coordinate, centred
                // The vine amplitude is about 0.138 of the band width, a little over half the
                // metal band's half-width.
                float bandHalf = 0.53f * wood * 0.5f * 0.52f;
                // A 13 cm wave along the band, a curl at every half period and a leaf beside it.
                float period = 0.13f;
                // The vine waves with a 13 cm period along the rail.
                float freq = u / period * Mathf.PI * 2f;
                float wave = bandHalf * Mathf.Sin(freq);
                // seam is the distance from the texel to the wave.
                float seam = Mathf.Abs(v - wave);
                // r0 snaps to the nearest half period, giving one curl per half period.
                float r0 = Mathf.Round(u / (period * 0.5f)) * period * 0.5f;
                // vSign puts the curl on the side opposite the wave's swing at r0.
                float vSign = Mathf.Sin(r0 / period * Mathf.PI * 2f) >= 0f ? -1f : 1f;
                Vector2 hC = new Vector2(r0 + period * 0.1f, vSign * bandHalf * 0.55f);
                // The curl is a circle outline of radius half the amplitude.
                float arc = Mathf.Abs(new Vector2(u - hC.x, v - hC.y).magnitude - bandHalf * 0.50f);
                Vector2 keyC = new Vector2(r0 + period * 0.27f, -vSign * bandHalf * 0.25f);
                Vector2 kq = new Vector2(u - keyC.x, v - keyC.y);
                // The leaf is an ellipse; kArc < 1 inside it.
                float kArc = kq.x * kq.x / (bandHalf * bandHalf * 0.9f) + kq.y * kq.y / (bandHalf * bandHalf * 0.12f);
                float p = Mathf.Max(Mathf.Clamp01((0.0009f - seam) / mpp + 0.5f),
                                    Mathf.Clamp01((0.0007f - arc) / mpp + 0.5f));
                // (1 - kArc)·3 gives a filled leaf that reaches full coverage a third of the way
                // in.
                p = Mathf.Max(p, Mathf.Clamp01((1f - kArc) * 3f));
                // Two octaves of fine noise make burnishing on the polished metal.
                float burn = Mathf.PerlinNoise(px * 2600f, py * 2600f) * 0.6f + Mathf.PerlinNoise(px * 900f, py * 900f) * 0.4f;
                Color pol = bone * (0.62f + 0.30f * burn), bril = bone * 1.75f + new Color(0.05f, 0.05f, 0.06f);
                // Engraved parts go to a bright variant (1.75 times the metal plus a cool lift),
                // and the result is scaled by facing.
                c = Color.Lerp(pol, bril, p) * lit;
                // Two thin bright rules along the band.
                float glyph = Mathf.Max(Line(0.17f, 0.00035f), Line(0.62f, 0.00035f));
                // Two thin bright rules at 17% and 62% of the band.
                c = Color.Lerp(c, bone * 1.6f, glyph);
                pore = burn;
                metal = 0.8f;
                // The engraved and ruled parts are glossier, 0.38 up to 0.66.
                smooth = Mathf.Lerp(0.38f, 0.66f, Mathf.Max(p, glyph));
                // Engraved parts stand 0.35 mm proud and the plain metal sits 0.2 mm lower.
                hgt = 0.00035f * p - 0.0002f * (1 - p);
            }
            else                                                 // stitched leather outer band
            {
                // The leather is split into 12 mm cells along and across the band.
                float pu = Mathf.Repeat(u / 0.012f, 1f), pv = Mathf.Repeat((across - 0.66f) * wood / 0.012f, 1f);
                // The checker parity alternates the stitch direction from cell to cell.
                bool parity = (Mathf.FloorToInt(u / 0.012f) + Mathf.FloorToInt((across - 0.66f) * wood / 0.012f)) % 2 == 0;
                float stitch = parity ? Mathf.Sin(pu * Mathf.PI) : Mathf.Sin(pv * Mathf.PI);
                float grain = Mathf.PerlinNoise(px * 1300f, py * 1300f);
                // inner is 1 up to 92% of the band and 0 at the outer edge, darkening the leather
                // toward the outside.
                float inner = Mathf.Clamp01((1f - across) / 0.08f);
                c = leather * (0.62f + 0.24f * stitch + 0.1f * grain) * Mathf.Lerp(0.6f, 0.95f, inner);
                // A tooled dashed line at 90% of the band: 4.5 mm on, 2.5 mm off.
                float glyph = Mathf.Repeat(u, 0.007f) < 0.0045f ? Line(0.90f, 0.0006f) : 0f;
                c = Color.Lerp(c, new Color(0.62f, 0.50f, 0.36f), glyph * 0.85f);
                pore = grain;
                // The leather is matte, with smoothness 0.14 to 0.20 following the stitch pattern.
                smooth = 0.14f + 0.06f * stitch;
                hgt = 0.0003f * stitch;
            }

            // Dotted bright rules at both edges of the metal band.
            foreach (float rr in new[] { 0.135f, 0.655f })
            {
                // Bright rules at 13.5% and 65.5%, the two edges of the metal band.
                float d = Line(rr, 0.0011f);
                if (d <= 0) continue;
                // Every 35 mm, a 2.6 mm stretch is brighter (2.4 times instead of 1.9).
                bool apex = Mathf.Repeat(u, 0.035f) < 0.0026f;
                Color dot = bone * (apex ? 2.4f : 1.9f) * lit;
                c = Color.Lerp(c, dot, d);
                metal = Mathf.Lerp(metal, 0.85f, d);
                smooth = Mathf.Lerp(smooth, 0.72f, d);
                // The rules stand up to 0.7 mm proud.
                hgt = hgt + 0.0007f * d;
            }
            // Corner plates are only drawn where both box distances are past the cushion.
            if (ex > cushion && ey > cushion)
            {
                // The plate centre is the middle of the band on both axes.
                float caseX = px < 0 ? -cushion - wood * 0.5f : t.length + cushion + wood * 0.5f;
                float caseY = py < 0 ? -cushion - wood * 0.5f : t.width + cushion + wood * 0.5f;
                float outX = Mathf.Abs(px - caseX), outY = Mathf.Abs(py - caseY);
                // Corner plates with a star, only where both rails meet.
                {
                    // With a half-size of half the band, the square plate fills the whole corner
                    // square from cushion to outer edge.
                    float caseW = wood * 0.5f;
                    float cover = Mathf.Max(outX, outY);
                    float plate = Mathf.Clamp01((caseW - cover) / mpp + 0.5f);
                    if (plate > 0f)
                    {
                        // dot rises over the first 7% of the band in from the plate edge; where it
                        // is below 1 the plate edge is brightened.
                        float dot = Mathf.Clamp01((caseW - cover) / (wood * 0.07f));
                        float cs = caseW * 0.62f;
                        float rose = RuneArt.Star((px - caseX) / cs, (py - caseY) / cs, mpp / cs, 0.42f);
                        // Four small inlaid squares near the plate's corners, at 82% of the
                        // half-size on both axes.
                        bool inlay = Mathf.Abs(outX - caseW * 0.82f) < caseW * 0.08f
                                  && Mathf.Abs(outY - caseW * 0.82f) < caseW * 0.08f;
                        float burn = Mathf.PerlinNoise(px * 2600f, py * 2600f);
                        Color cc = bone * (0.70f + 0.25f * burn) * lit;
                        // The star and the edge bevel are pushed toward twice the metal
                        // brightness.
                        cc = Color.Lerp(cc, bone * 2f * lit, Mathf.Max(rose, dot < 1f ? 1f - dot : 0f));
                        if (inlay) cc = bone * 2.3f * lit;
                        c = Color.Lerp(c, cc, plate);
                        metal = Mathf.Lerp(metal, 0.85f, plate);
                        smooth = Mathf.Lerp(smooth, Mathf.Lerp(0.45f, 0.7f, rose), plate);
                        // Plate relief: up to 1.4 mm at the bevel, plus 0.4 mm for the star and
                        // 0.5 mm for each inlay.
                        hgt = hgt + plate * (0.0014f * Mathf.Min(1f, dot)
                                           + 0.0004f * rose + (inlay ? 0.0005f : 0f));
                    }
                }
            }
            // Alpha is set to 1 here; BuildFrame later overwrites it with coverage.
            c.a = 1f;
        }

        /// <summary>
        /// Draws the Shinobi band, with the same parameters as Gunslinger. Across the band it is a
        /// dark wood cap (0–14%), a blackened-steel band with raised diamonds and scalloped
        /// engraving (14–82%) and an outer wood border, then dotted rules and diamond-ringed corner
        /// plates.
        /// </summary>
        static void Shinobi(FrameLook look, float u, float e, float wood, float ex, float ey, float cushion,
            float px, float py, PoolTableConfig t, float facing, float mpp,
            out Color c, out float pore, out float metal, out float smooth, out float hgt)
        {
            Color steel = look.Metal;
            // With no Wood colour, a near-black blue-grey is used for the cap and border.
            Color top = look.Wood ?? new Color(0.07f, 0.075f, 0.085f);
            Color famous = look.Sight;
            float lit = 0.85f + 0.30f * Mathf.Clamp01(facing + 0.4f);
            // across is again the fraction of the band from the cushion.
            float across = e / Mathf.Max(wood, 0.0001f);

            // The same local line helper as in Gunslinger: a band fraction, a half-width in metres
            // and a one-texel edge.
            float Line(float it, float halfWidth) =>
                Mathf.Clamp01((halfWidth - Mathf.Abs(across - it) * wood) / mpp + 0.5f);

            // Noise stretched across the rail for a brushed look; it also varies the wood tone and
            // the plates.
            float n = Mathf.PerlinNoise(u * 45f, across * 4000f) * 0.6f + Mathf.PerlinNoise(u * 8f, across * 700f) * 0.4f;
            // Defaults: steel metalness and mid gloss, with pore a third of the noise.
            pore = n * 0.3f; metal = 0.8f; smooth = 0.50f; hgt = 0f;

            if (across < 0.14f)         // dark wood cap by the cushion
            {
                // The cap is flat toned wood, not the plank-grain function.
                c = top * (0.9f + 0.2f * n) * lit;
                smooth = 0.46f;
            }
            else if (across < 0.82f)    // blackened-steel band with raised diamonds
            {
                // v is the offset from the steel band's centre, ±0.34 of the band width.
                float v = ((across - 0.14f) / 0.68f - 0.5f) * 0.68f * wood;   // centred in the band
                // The base steel, varied by noise and lit by facing.
                c = steel * (0.82f + 0.30f * n) * lit;
                // Diamonds 32 cm long, each built from two mirrored 16 cm halves.
                float plank = 0.16f;
                // Position within one 16 cm half, 0 to 1.
                float along = Mathf.Repeat(u, plank) / plank;                // 0..1 across one half
                // Even halves count up and odd halves count down, so two halves mirror into one
                // diamond.
                float prof = (Mathf.FloorToInt(u / plank) % 2 == 0 ? along : 1f - along);
                // The diamond's half-height grows from prof 0.08 to 0.63, holds, then tapers to 0
                // between 0.82 and 0.95. Example: prof 0.5 gives 0.764 of the maximum, about 0.083
                // of the band width.
                float halfH = 0.68f * wood * plank * Mathf.Clamp01((prof - 0.08f) / 0.55f)   // half-height
                            * (prof < 0.82f ? 1f : Mathf.Clamp01((0.95f - prof) / 0.13f));
                float dV = Mathf.Abs(v);
                // The diamond outline is a 0.5 mm line at |v| = halfH, only where prof is between
                // 0.06 and 0.95.
                float seam = Mathf.Clamp01((0.0005f - Mathf.Abs(dV - halfH)) / mpp + 0.5f) * (prof > 0.06f && prof < 0.95f ? 1f : 0f);
                // A thin centre line through the middle of each diamond.
                float edge = Mathf.Clamp01((0.0003f - dV) / mpp + 0.5f) * (prof > 0.2f && prof < 0.8f ? 1f : 0f);
                // Inside a diamond, bevel is 1 and the steel brightens by 35%.
                float bevel = dV < halfH ? 1f : 0f;
                c = Color.Lerp(c, steel * 1.35f * lit, bevel * 0.35f);
                // outward is positive beyond about 15% of the band width from the centre line.
                float outward = Mathf.Abs(v) - 0.68f * wood * 0.5f * 0.44f;
                // Scallops are only engraved outside the diamonds and away from the centre.
                if (bevel == 0f && outward > 0f)     // scalloped engraving outside the diamonds
                {
                    // d and h place the texel in an 18 mm by 9 mm cell.
                    float d = Mathf.Repeat(u, 0.018f) - 0.009f;
                    float h = Mathf.Repeat(outward, 0.009f);
                    // Each cell holds a 7 mm-radius arc outline.
                    float dash = Mathf.Abs(Mathf.Sqrt(d * d + h * h) - 0.0070f);
                    // The arcs are 0.4 mm wide at 60% strength and darken and sink the steel.
                    float lip = Mathf.Clamp01((0.0004f - dash) / mpp + 0.5f) * 0.6f;
                    c = Color.Lerp(c, steel * 0.45f, lip);
                    hgt -= 0.0002f * lip;
                }
                // The outline and centre line share one dark tint partly mixed with the sight
                // colour.
                float ledge = Mathf.Max(seam, edge);
                c = Color.Lerp(c, Color.Lerp(steel * 0.4f, famous * 0.7f, 0.35f), ledge);
                // Thin rules at 18% and 78% in the sight colour.
                float sight = Mathf.Max(Line(0.18f, 0.00035f), Line(0.78f, 0.00035f));
                c = Color.Lerp(c, famous * 0.75f * lit, sight);
                metal = 0.85f;
                // The diamonds are glossier (0.6 against 0.48); the dark lines dull it by up to
                // 0.08.
                smooth = Mathf.Lerp(0.48f, 0.6f, bevel) - 0.08f * ledge;
                // Diamonds rise 0.25 mm and the outline and centre line sink 0.3 mm.
                hgt = hgt + 0.00025f * bevel - 0.0003f * ledge;
            }
            else                        // outer wood border, darker toward the outside
            {
                // The border is full brightness at 82% of the band and darkens to 0.65 toward the
                // outer edge.
                float inner = Mathf.Clamp01((1f - across) / 0.18f);
                c = top * Mathf.Lerp(0.65f, 1.05f, inner) * (0.92f + 0.12f * n) * lit;
                smooth = 0.42f;
            }

            // Dotted rules at both edges of the steel band.
            foreach (float rr in new[] { 0.145f, 0.815f })
            {
                // Dotted rules at 14.5% and 81.5%, the edges of the steel band.
                float d = Line(rr, 0.0011f);
                if (d <= 0) continue;
                // A brighter 2.6 mm stretch every 42 mm.
                bool apex = Mathf.Repeat(u, 0.042f) < 0.0026f;
                c = Color.Lerp(c, famous * (apex ? 1.15f : 0.95f) * lit, d);
                metal = Mathf.Lerp(metal, 0.9f, d);
                smooth = Mathf.Lerp(smooth, 0.72f, d);
                hgt = hgt + 0.0007f * d;
            }

            {
                // Corner plates with a ringed crest, only where both rails meet.
                if (ex > cushion && ey > cushion)
                {
                    // The plate centre is the middle of the band on both axes, so the plate fills
                    // the corner square as in Gunslinger.
                    float caseX = px < 0 ? -cushion - wood * 0.5f : t.length + cushion + wood * 0.5f;
                    float caseY = py < 0 ? -cushion - wood * 0.5f : t.width + cushion + wood * 0.5f;
                    float outX = Mathf.Abs(px - caseX), outY = Mathf.Abs(py - caseY);
                    float caseW = wood * 0.5f;
                    float cover = Mathf.Max(outX, outY);
                    float plate = Mathf.Clamp01((caseW - cover) / mpp + 0.5f);
                    if (plate > 0f)
                    {
                        float dot = Mathf.Clamp01((caseW - cover) / (wood * 0.07f));
                        // Manhattan distance from the plate centre, giving diamond-shaped rings.
                        float d = outX + outY;
                        float mon = caseW * 0.62f;
                        // Full inside mon, minus 0.65 inside 0.62·mon: a ring of strength 1 with a
                        // 0.35 centre.
                        float rose = Mathf.Clamp01((mon - d) / mpp + 0.5f)
                                   - Mathf.Clamp01((mon * 0.62f - d) / mpp + 0.5f) * 0.65f;   // diamond ring
                        // Four small inlay squares at 80% of the half-size on both axes.
                        bool inlay = Mathf.Abs(outX - caseW * 0.80f) < caseW * 0.08f
                                  && Mathf.Abs(outY - caseW * 0.80f) < caseW * 0.08f;
                        Color cc = steel * (0.75f + 0.25f * n) * lit;
                        // The bevel brightens the steel where dot is below 1, along the plate
                        // edge.
                        cc = Color.Lerp(cc, steel * 1.7f * lit, dot < 1f ? 1f - dot : 0f);
                        cc = Color.Lerp(cc, famous * 0.95f * lit, Mathf.Clamp01(rose));
                        // Inlays take the sight colour outright.
                        if (inlay) cc = famous * 1.05f * lit;
                        c = Color.Lerp(c, cc, plate);
                        metal = Mathf.Lerp(metal, 0.88f, plate);
                        smooth = Mathf.Lerp(smooth, Mathf.Lerp(0.5f, 0.72f, Mathf.Clamp01(rose)), plate);
                        // The same relief recipe as the Gunslinger plates, with the ring in place
                        // of the star.
                        hgt = hgt + plate * (0.0014f * Mathf.Min(1f, dot)
                                           + 0.0004f * Mathf.Clamp01(rose) + (inlay ? 0.0005f : 0f));
                    }
                }
            }
            // Alpha is forced to 1; BuildFrame replaces it with coverage.
            c.a = 1f;
        }

        /// <summary>Oak grain for one plank: bent long-grain lines, broad figure, fine streaks, pitch
        /// pockets and a per-plank tone. The pore field is returned too, so callers can dull the gloss.</summary>
        public static Color Wood(Color baseColor, float u, float v, int plank, out float pore)
        {
            // Each plank number shifts every noise lookup, so planks with different numbers get
            // different grain from the same formulas.
            float seed = plank * 17.31f;
            // bend warps the grain lines: a slow swing along the board plus a small wobble.
            float bend = (Mathf.PerlinNoise(u * 1.1f + seed, 3.7f + seed) - 0.5f) * 0.035f
                       + (Mathf.PerlinNoise(u * 4.3f + seed, v * 9f) - 0.5f) * 0.006f;
            // Grain lines repeat every 1/52 m (about 19 mm) across the board, offset by the bend.
            float fiber = Mathf.Repeat((v + bend) * 52f + seed, 1f);           // tight long-grain lines
            // A soft dark stripe rises from fibre 0.55, peaks at 0.82 and fades out by 1.
            float band = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.82f, fiber))
                       * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.82f, 1f, fiber)));
            // Broad figure varies slowly along the board and faster across it.
            float figure = Mathf.PerlinNoise(u * 2.2f + seed, v * 160f + seed);
            float tight = Mathf.PerlinNoise(u * 38f + seed, v * 900f);
            // Pores only appear where the noise exceeds 0.68, reaching full strength at 0.88.
            pore = Mathf.Clamp01((Mathf.PerlinNoise(u * 260f + seed, v * 1400f) - 0.68f) * 5f);
            // A per-plank brightness between 0.93 and 1.07, the same along the whole board.
            float plankTone = 0.93f + 0.14f * Mathf.PerlinNoise(seed * 3.1f, 0.5f);  // board-to-board
            // dark holds the warmer, brighter tone (red up to 1.18 times the base) and light the
            // dim one (0.58 times).
            var dark = new Color(baseColor.r * 1.18f, baseColor.g * 1.08f, baseColor.b * 0.98f);
            var light = baseColor * 0.58f;
            // t centres on 0.62, moves with the figure and fine noise, and drops by up to 0.42 on
            // the grain stripe.
            float t = 0.62f + 0.28f * (figure - 0.5f) + 0.12f * (tight - 0.5f) - 0.42f * band;
            Color col = Color.Lerp(light, dark, Mathf.Clamp01(t)) * plankTone;
            // Pores darken the colour by up to 22%.
            col *= 1f - 0.22f * pore;                                          // pitch pockets
            col.a = 1f;
            return col;
        }

        /// <summary>
        /// Smooth line coverage: 1 within halfWidth of zero, fading to 0 over soft. Example:
        /// halfWidth 2 mm and soft 1.5 mm at a distance of 2.5 mm gives smoothstep(1/3) = 0.26, so
        /// 0.74.
        /// </summary>
        static float Line(float distance, float halfWidth, float soft = 0.0015f) =>
            1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Mathf.Abs(distance) - halfWidth) / soft));

        /// <summary>
        /// The signed offset from v to the nearest multiple of cell, in -cell/2..cell/2. Example: v
        /// 0.23, cell 0.1 gives frac(2.8) = 0.8, so 0.03.
        /// </summary>
        static float Grid(float v, float cell) => (Mathf.Repeat(v / cell + 0.5f, 1f) - 0.5f) * cell;

        /// <summary>Straight-grain piece (for the underside/cavity), same engine as the running rail.</summary>
        public static Texture2D WoodStrip(Color color, int width = 1024, int height = 64,
            float metresAlong = 1f, float metresAcross = 0.06f)
        {
            // Repeat wrap lets the strip tile along and across.
            var tex = NewTexture("WoodStrip", width, height, false, TextureWrapMode.Repeat);
            // One texel maps metresAlong/width metres along and metresAcross/height across.
            var pix = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Long boards running along the strip.
                    float u = x * metresAlong / width, v = y * metresAcross / height;
                    // Every texel uses plank seed 1, so all strips show the same grain, only the
                    // colour changes.
                    pix[y * width + x] = Wood(color, u, v, 1, out _);
                }
            tex.SetPixels32(pix);
            // Uploads with mipmaps and drops the CPU copy; the caller owns the texture.
            tex.Apply(true, true);
            return tex;
        }

        // ----------------------------------------------------------------- cloth shade

        /// <summary>The cloth's shared look: its distinguishing pattern and how strongly it carries
        /// (the colour multiplier <c>amplitude</c>, -0.9..1).</summary>
        public struct ClothLook { public ClothPattern Pattern; public float Amplitude;
            /// <summary>
            /// Amplitude 0 makes BuildClothShade skip the motif entirely.
            /// </summary>
            public static ClothLook Plain => new ClothLook { Pattern = ClothPattern.Plain, Amplitude = 0f };
            /// <summary>
            /// Converts a cloth definition into the pattern and a signed amplitude.
            /// </summary>
            public static ClothLook Of(ClothDefinition cloth)
            {
                // A null cloth gives the plain look.
                if (cloth == null) return Plain;
                // Amplitude is 0.1 times patternStrength. Showdown and Shinobi get a negative
                // value clamped to -0.9..0; the others are non-negative with no upper clamp.
                // Example: strength 3 gives 0.3, or -0.3 for the two darkening patterns.
                return new ClothLook
                {
                    Pattern = cloth.pattern,
                    // Showdown and Shinobi motifs darken the felt; the others lighten it.
                    Amplitude = cloth.pattern == ClothPattern.Plain ? 0f :
                        (cloth.pattern == ClothPattern.Showdown || cloth.pattern == ClothPattern.Shinobi
                            ? -Mathf.Clamp(0.1f * cloth.patternStrength, 0f, 0.9f) : 0.1f * Mathf.Max(0f, cloth.patternStrength))
                };
            }
        }

        /// <summary>
        /// The simple overload: no motif and the fixed default light direction.
        /// </summary>
        public static ClothMaps GetCloth(PoolSettings s, IReadOnlyList<PocketInfo> pockets)
            => GetCloth(s, pockets, ClothLook.Plain, new Vector2(-0.57f, 0.82f));

        /// <summary>
        /// Returns the cached cloth maps for this table, look and light, rebuilding only the shade
        /// when the key changes.
        /// </summary>
        public static ClothMaps GetCloth(PoolSettings s, IReadOnlyList<PocketInfo> pockets, ClothLook look,
            Vector2 towardLight)
        {
            PoolTableConfig t = s.table;
            // The same zero-length fallback and normalisation as the frame, so the pocket bowls
            // light consistently with the rails.
            towardLight = towardLight.sqrMagnitude > 1e-6f ? towardLight.normalized : new Vector2(-0.57f, 0.82f);

            // The key holds geometry, pattern, amplitude to three decimals, light to two, and
            // every pocket. The felt colour is absent because the shade map is greyscale.
            var key = new StringBuilder();
            key.Append(t.length).Append('|').Append(t.width).Append('|').Append(s.railWidth).Append('|')
               .Append(look.Pattern).Append('|').Append(look.Amplitude.ToString("0.000")).Append('|')
               .Append(towardLight.x.ToString("0.00")).Append(towardLight.y.ToString("0.00"));
            // Pocket order matters here too: a reordered list gives a new key.
            foreach (var p in pockets) key.Append('|').Append(p.x).Append(',').Append(p.y).Append(',').Append(p.mouthRadius);
            string keyStr = key.ToString();
            // The Unity check on Shade forces a rebuild if the shade was destroyed elsewhere.
            if (clothCache != null && (bool)clothCache.Shade && keyStr == clothKey) return clothCache;
            // Only Shade is destroyed; the weave textures are shared with every ClothMaps and live
            // until ResetStatics.
            if (clothCache?.Shade) DestroySafe(clothCache.Shade);

            // The weave and its normal are built together on first use and reused for all tables.
            if (!weaveDetail) weaveDetail = BuildWeave(out weaveNormal, whiteBase: false);

            var maps = new ClothMaps
            {
                Shade = BuildClothShade(t, s.railWidth, pockets, look, towardLight),
                WeaveDetail = weaveDetail,
                WeaveNormal = weaveNormal,
                WeaveTileMetres = WeaveTile,
                ColorBoost = 1f + Mathf.Max(0f, look.Amplitude)
            };
            // The key is stored with the new maps, so the next call with identical inputs returns
            // them.
            clothKey = keyStr;
            return clothCache = maps;
        }

        /// <summary>Soft shading over the whole surface so the cloth reads as a real playing field
        /// rather than a flat colour: faint mottling, a slight slope and vignette, the cloth motif,
        /// a darker ring along the rails, and each pocket's bowl shaded toward the light.
        /// Covers the cushion band and rail edge so it blends under the rubber.</summary>
        static Texture2D BuildClothShade(PoolTableConfig t, float rail,
            IReadOnlyList<PocketInfo> pockets, ClothLook look, Vector2 towardLight)
        {
            // Positive amplitudes get a 2048-wide map for the finer motif; plain cloth and the
            // negative patterns use 1024.
            int texW = look.Amplitude > 0f ? 2048 : 1024;      // higher-detail only on pattern tables
            float totalLength = t.length + 2f * rail;
            float totalWidth = t.width + 2f * rail;
            // Height follows the aspect ratio of table plus rails, with a minimum of 8 rows, like
            // the frame map.
            int texH = Mathf.Max(8, Mathf.RoundToInt(texW * totalWidth / totalLength));
            // The shade covers the same area as the frame texture, rails included, so both share
            // one mapping.
            float mpp = totalLength / texW;

            // Only positive amplitudes count here; a darkening pattern leaves fillScale at 1.
            float amp = Mathf.Max(0f, look.Amplitude);                   // overall visibility of the pattern
            // Dividing by 1 + amp keeps motif peaks, up to about 1 + amp, inside the byte range.
            // Example: amp 0.3 gives fillScale 0.769, and ColorBoost 1.3 carries the factor back.
            float fillScale = 1f / (1f + amp);                           // keep the field at its base luminance

            var holeR = new float[pockets.Count];
            // Hole radii are computed once, not per texel.
            for (int i = 0; i < pockets.Count; i++) holeR[i] = PocketHoleRadius(pockets[i]);

            var pix = new Color32[texW * texH];
            for (int ty = 0; ty < texH; ty++)
            {
                // The second texture axis maps to pocket y in playfield metres.
                float z = -rail + (ty + 0.5f) * mpp;
                for (int tx = 0; tx < texW; tx++)
                {
                    float x = -rail + (tx + 0.5f) * mpp;
                    // Two Perlin octaves make faint mottling, ±2% around 0.975.
                    float noise = Mathf.PerlinNoise(x * 3.2f + 7f, z * 3.2f + 7f) * 0.6f
                                + Mathf.PerlinNoise(x * 11f + 5f, z * 11f + 5f) * 0.4f;
                    float f = 0.975f + 0.04f * (noise - 0.5f);
                    // A faint slope along the length and a soft vignette toward the rails.
                    f *= 1f - 0.012f * Mathf.Clamp01(x / t.length);
                    // vx and vz are scaled so the vignette ellipse reaches 1 at 62% of the length
                    // and 75% of the width from the centre.
                    float vx = (x - t.length * 0.5f) / (t.length * 0.62f);
                    float vz = (z - t.width * 0.5f) / (t.width * 0.75f);
                    // The vignette is 1.02 at the centre, falling to 0.92 at and beyond the
                    // ellipse.
                    f *= 1.02f - 0.1f * Mathf.Clamp01(vx * vx + vz * vz);

                    // Pattern (relative to the felt colour, so it holds up when the felt is dyed).
                    // Deliberately restrained: you should be able to play a live frame.
                    if (look.Amplitude != 0f && x >= 0f && z >= 0f && x <= t.length && z <= t.width)
                    {
                        // The motif is only drawn inside the playfield, so rails and cushions stay
                        // plain.
                        float du = float.MaxValue;
                        // du is the distance to the nearest mouth edge.
                        foreach (var p in pockets) du = Mathf.Min(du, Mathf.Sqrt((x - p.x) * (x - p.x) + (z - p.y) * (z - p.y)) - p.mouthRadius);
                        // The motif fades out near pockets: none within 10 mm of a mouth, full
                        // strength by 60 mm.
                        f *= 1f + look.Amplitude * Motif(look.Pattern, x, z, t)
                              * Mathf.SmoothStep(0, 1, Mathf.Clamp01((du - 0.010f) / 0.05f));
                    }

                    // Distances to the nearest end and side of the playfield; outside it they go
                    // negative and saturate the ring.
                    float dEdge = Mathf.Min(x, t.length - x);
                    float dSide = Mathf.Min(z, t.width - z);
                    // Each edge darkens by up to 16%, fading out over 28 mm.
                    float edgeCover = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dEdge / 0.028f));
                    float sideCover = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dSide / 0.028f));
                    // The two combine as 1 - (1-a)(1-b): 16% along one rail and 29.4% in a corner
                    // where both apply.
                    float ring = 1f - (1f - 0.16f * edgeCover) * (1f - 0.16f * sideCover);

                    // inner keeps the strongest pocket influence; lozenge holds the light
                    // alignment of that same pocket.
                    float inner = 0f, lozenge = 0f;
                    for (int i = 0; i < pockets.Count; i++)
                    {
                        PocketInfo p = pockets[i];
                        float dx = x - p.x, dz = z - p.y;
                        float dist = Mathf.Sqrt(dx * dx + dz * dz);
                        // c is 0 from 20 mm beyond the mouth outward and 1 at the hole radius.
                        float c = Mathf.Clamp01(Mathf.InverseLerp(p.mouthRadius + 0.02f, holeR[i], dist));
                        // A weaker pocket is skipped, so only the strongest one shades each texel.
                        if (c <= inner) continue;
                        inner = c;
                        // The dot of the direction toward the pocket centre with the light;
                        // exactly at the centre it is 0.
                        float along = dist > 0.0001f ? Vector2.Dot(new Vector2(-dx, -dz) / dist, towardLight) : 0f;
                        lozenge = along;
                    }
                    // The pocket bowl: darker toward the hole, with the face toward the light brighter.
                    float bowl = inner * inner * (3f - 2f * inner);
                    // The bowl adds darkness on top of the ring, up to 50% at the hole edge, with
                    // a cubic onset.
                    ring = 1f - (1f - ring) * (1f - 0.5f * bowl * bowl * bowl);
                    // The mid-slope of the bowl brightens or darkens by up to 22%, depending on
                    // whether the slope faces the light.
                    f *= 1f + 0.22f * Mathf.Sin(bowl * Mathf.PI) * lozenge;

                    // The combined ring, vignette and bowl darkness are applied last.
                    f *= 1f - ring;

                    // Stored as grey in all three channels; the felt colour is applied elsewhere.
                    byte v = (byte)(Mathf.Clamp01(f * fillScale) * 255f);
                    pix[ty * texW + tx] = new Color32(v, v, v, 255);
                }
            }

            // Clamp wrap keeps the edges from bleeding between opposite rails.
            var tex = NewTexture("ClothShade", texW, texH, false, TextureWrapMode.Clamp);
            tex.SetPixels32(pix);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>Luminance field for a named cloth motif, in cloth (playfield) coordinates:
        /// - Diamond: a pin-stripe cross-hatch that reads as diamonds, with dots and crossing rings.
        /// - Pinstripe: stripes across the width plus a dashed band following the cushions.
        /// - Showdown: a border band, a line inside it, and a five-point star outline in a ring at the centre.
        /// - Shinobi: a border band, a thin ring line, wave scales in the corners and a centre circle.
        /// - Planks: soft oak planks across the cloth with staggered joints, knots, gaps and nails.
        /// - Medallion: a centre rose with rays, ticks round its band, and framing rules.
        /// - Starry: scattered stars and a centre band of stars and glyphs.</summary>
        static float Motif(ClothPattern pattern, float px, float py, PoolTableConfig t)
        {
            // Centred coordinates, so rings and stars sit on the table centre.
            float x = px - t.length * 0.5f, z = py - t.width * 0.5f;          // table-centred coords
            switch (pattern)
            {
                case ClothPattern.Diamond:
                {
                    // Diamond cells are one eighth of the table width. Example: a 1.27 m wide
                    // table gives 0.159 m cells.
                    float cell = t.width / 8f;
                    // The skewed axes make the lines run at twice the slope across the width,
                    // giving elongated diamonds.
                    float u = (x + z * 2f) * 0.5f, v = (x - z * 2f) * 0.5f;   // skewed axes
                    float gu = Grid(u, cell), gv = Grid(v, cell);
                    // Pin-stripes 2.2 mm in half-width along both skewed grids.
                    float stripes = Mathf.Max(Line(gu, 0.0022f, 0.0015f), Line(gv, 0.0022f, 0.0015f));
                    // Cell indices on both skewed axes; their parity lifts alternate cells by
                    // 0.25.
                    int iu = Mathf.FloorToInt(u / cell + 0.5f), iv = Mathf.FloorToInt(v / cell + 0.5f);
                    // Alternate cells are lifted a little.
                    float dot = ((iu + iv) & 1) == 0 ? 0.25f : 0f;
                    // A small ring at every crossing.
                    float barTop = Line(Mathf.Sqrt(gu * gu + gv * gv), 0.008f, 0.002f);
                    // The stripes are drawn at 85% and merged with the crossing discs and the cell
                    // lift by max.
                    return Mathf.Max(Mathf.Max(stripes * 0.85f, barTop), dot);
                }
                case ClothPattern.Pinstripe:
                {
                    // Distance to the nearest cushion line.
                    float toRail = Mathf.Min(Mathf.Min(px, t.length - px), Mathf.Min(py, t.width - py));
                    // Stripes across the width, stopping short of a band 7.5 cm in from the cushions.
                    float da = Mathf.Abs(toRail - 0.075f);
                    // Stripes every width/16 across the width at 75% strength, cut off within 91
                    // mm of the cushions.
                    float pair = Line(Grid(z, t.width / 16f), 0.0016f, 0.0015f) * 0.75f
                        * (toRail > 0.075f + 0.016f ? 1f : 0f);
                    // The band itself, dashed along the nearest cushion.
                    float join = 0f;
                    // The dashed band is only evaluated within 13 mm of the 75 mm line.
                    if (da < 0.013f)
                    {
                        // The dash phase runs along whichever rail is nearer, with an 18 mm
                        // period.
                        float along = Mathf.Repeat(((Mathf.Min(px, t.length - px) < Mathf.Min(py, t.width - py) ? py : px) + (toRail - 0.075f)) / 0.018f, 1f);
                        // The band's strength pulses from 0.4 to 1 along each dash.
                        join = Line(da, 0.011f, 0.0015f) * (0.4f + 0.6f * Mathf.Sin(along * Mathf.PI));
                    }
                    return Mathf.Max(pair, join);
                }
                case ClothPattern.Showdown:
                {
                    // Distance to the nearest cushion line for the border band.
                    float wall = Mathf.Min(Mathf.Min(px, t.length - px), Mathf.Min(py, t.width - py));
                    // The border is full within 85 mm and fades to 0 by 105 mm.
                    float bar = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((wall - 0.085f) / 0.020f));
                    float oval = Line(Mathf.Abs(wall - 0.135f), 0.004f, 0.0015f);
                    // A five-point star outline in a ring at the centre.
                    float core = Mathf.Sqrt(x * x + z * z);
                    // petal is 0 at the middle of each of five sectors and 1 at their boundaries,
                    // with the first sector centred on the +z axis.
                    float petal = Mathf.Abs(Mathf.Repeat((Mathf.Atan2(z, x) - Mathf.PI * 0.5f) / (Mathf.PI * 2f / 5f), 1f) - 0.5f) * 2f;
                    // The star outline radius runs from 0.09 m (petal 0) to 0.2 m (petal 1), which
                    // makes the five points.
                    float starR = 0.2f * Mathf.Lerp(0.45f, 1f, petal * petal);
                    // The star outline is clipped at 0.21 m from the centre.
                    float star = Line(Mathf.Abs(core - starR), 0.0035f, 0.0015f) * (core < 0.21f ? 1f : 0f);
                    // A 3 mm ring at 0.24 m encloses the star.
                    float circle = Line(Mathf.Abs(core - 0.24f), 0.003f, 0.0015f);
                    return Mathf.Max(Mathf.Max(bar, oval), Mathf.Max(star, circle));
                }
                case ClothPattern.Shinobi:
                {
                    // The same nearest-cushion distance as Showdown.
                    float wall = Mathf.Min(Mathf.Min(px, t.length - px), Mathf.Min(py, t.width - py));
                    // A border band at 72% strength, full within 60 mm and gone by 80 mm.
                    float box = (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((wall - 0.060f) / 0.020f))) * 0.72f;
                    // A thin ring line just inside the border band.
                    float ring = Line(Mathf.Abs(wall - 0.095f), 0.0011f, 0.0015f);
                    // Wave scales in each corner, fading out toward the middle of the table.
                    float bands = box;
                    // dwx and dwy measure from the nearest end and side, so all four corners
                    // mirror.
                    float dwx = Mathf.Min(px, t.length - px), dwy = Mathf.Min(py, t.width - py);
                    float r = Mathf.Sqrt(dwx * dwx + dwy * dwy);
                    // Scales only appear past the border and within 0.42 m of a corner.
                    if (wall > 0.100f && r < 0.420f)
                    {
                        // Rows 22.5 mm high, with each odd row shifted half a cell along x.
                        float arc = Mathf.Repeat(dwy, 0.0450f * 0.5f);
                        float sq = Mathf.Repeat(dwx + Mathf.FloorToInt(dwy / (0.0450f * 0.5f)) % 2 * 0.0450f * 0.5f, 0.0450f) - 0.0450f * 0.5f;
                        // Each scale is an arc outline of radius 0.84 of the half-cell.
                        float band = Line(Mathf.Sqrt(sq * sq + arc * arc) - 0.0225f * 0.84f, 0.0009f, 0.0015f);
                        // Scales at 32% strength, fading out between 0.25 m and 0.42 m from the
                        // corner.
                        bands = Mathf.Max(bands, band * 0.32f * (1f - Mathf.SmoothStep(0.25f, 0.42f, r)));
                    }
                    // A circle at the centre; the lines are drawn darker than the felt.
                    float sakura = Line(Mathf.Sqrt(x * x + z * z) - 0.17f, 0.0012f, 0.0015f);
                    // The ring and the 0.17 m centre circle return a negative value, the opposite
                    // sign to the border and scales, and they replace those where present.
                    return ring > 0.01f || sakura > 0.01f ? -0.38f * Mathf.Max(ring, sakura) : bands;
                }
                case ClothPattern.Planks:
                {
                    // Soft oak planks across the playfield: bands of boards with staggered end joints,
                    // the odd knot, dark hairline gaps and a pair of nails at each board end.
                    const float bandW = 0.1155f;
                    // Board rows are 115.5 mm wide across the table; bz is the position inside the
                    // row.
                    int band = Mathf.FloorToInt(py / bandW);
                    float bz = py - band * bandW;
                    // RuneArt.Hash values keyed by row, board and a salt pick each row's joint
                    // shift and board length, so joints stagger between rows.
                    float bandShift = RuneArt.Hash(band, 7, 31) * 1.1f;
                    float boardL = 0.95f + 0.6f * RuneArt.Hash(band, 3, 32);
                    float along = px + bandShift;
                    // board counts boards along the shifted row; bx is the position inside it.
                    int board = Mathf.FloorToInt(along / boardL);
                    float bx = along - board * boardL;
                    // A per-board tone drawn from a hash, scaled into the range starting at 0.42.
                    float v = 0.42f + 0.38f * RuneArt.Hash(band, board, 33);
                    float gr = Mathf.PerlinNoise(px * 9f + board * 3.1f, bz * 160f + band * 5.7f);
                    float micro = Mathf.PerlinNoise(px * 40f, bz * 900f + band);
                    // Tone times grain noise and micro streaks.
                    float f = v * (0.78f + 0.28f * gr + 0.10f * (micro - 0.5f));
                    // e1 and y1 place a possible knot within the board.
                    float e1 = (board + 0.30f + 0.4f * RuneArt.Hash(band, board, 34)) * boardL - bandShift;
                    float y1 = band * bandW + bandW * (0.30f + 0.4f * RuneArt.Hash(band, board, 35));
                    // About a third of boards get a knot, chosen by hash threshold 0.35.
                    if (RuneArt.Hash(band, board, 36) < 0.35f)                      // a knot in some boards
                    {
                        // un is the distance from the knot centre on an ellipse 20 mm long and 8
                        // mm across.
                        float un = new Vector2((px - e1) / 0.02f, (py - y1) / 0.008f).magnitude;
                        // The knot centre darkens by up to 45%, with a thin dark ring around it at
                        // un 1.6.
                        f *= 1f - 0.45f * Mathf.Clamp01(1.2f - un) - 0.12f * Line(un - 1.6f, 0.25f, 0.3f);
                    }
                    // Hairline gaps at the row edges and the board ends.
                    float gap = Mathf.Max(Line(Mathf.Min(bz, bandW - bz), 0.0011f, 0.0012f),
                                          Line(Mathf.Min(bx, boardL - bx), 0.0011f, 0.0012f));
                    // The gaps pull the value down to 0.04.
                    f = Mathf.Lerp(f, 0.04f, gap);                          // the dark hairline between boards
                    // End-joint nails: a pair at every plank end.
                    float nail = 0f;
                    // Nails sit 12 mm from each board end, at a quarter and three quarters of the
                    // row width, 2.8 mm in radius.
                    foreach (float nu in new[] { 0.012f, boardL - 0.012f })
                        foreach (float nvatBand in new[] { bandW * 0.25f, bandW * 0.75f })
                            nail = Mathf.Max(nail, Line(new Vector2(bx - nu, bz - nvatBand).magnitude, 0.0028f, 0.0012f));
                    // Nails pull the value toward 0.12 at 85% strength.
                    return Mathf.Lerp(f, 0.12f, nail * 0.85f);
                }
                case ClothPattern.Medallion:
                {
                    // Centre rose with rays, ticks around its band, and framing rules along the rails
                    // with quarter rings in the corners.
                    float r2 = Mathf.Sqrt(x * x + z * z);
                    // The angle from the table centre, measured from the +x axis.
                    float ang = Mathf.Atan2(z, x);
                    float f = 0f;
                    // Two concentric rules, at 0.29 m and 0.268 m, bound the rose band.
                    f = Mathf.Max(f, Line(r2 - 0.29f, 0.003f, 0.0015f));              // outer edge of the rose band
                    f = Mathf.Max(f, Line(r2 - 0.268f, 0.0016f, 0.0015f));            // inner edge of the rose band
                    // A 0.11 m circle at the centre.
                    f = Mathf.Max(f, Line(r2 - 0.11f, 0.0016f, 0.0015f));             // the centre circle
                    // Rays: longest on the diagonals, shorter on the axes and in between.
                    float diagCos = Mathf.Abs(Mathf.Cos(2f * ang));                  // 0 between, 1 on an axis or diagonal
                    // |cos 4a| is 1 on the axes and diagonals and 0 halfway between.
                    float noImpress = Mathf.Abs(Mathf.Cos(4f * ang));
                    // Ray length traced: at 0° it is 0.25 m, at 45° 0.13 m, and at 22.5° about
                    // 0.08 m (0.6 times 0.134).
                    float ray = Mathf.Lerp(0.13f, 0.25f, Mathf.Pow(diagCos, 10f))
                              * Mathf.Lerp(0.6f, 1f, Mathf.Pow(noImpress, 4f));
                    // Inside a ray the value ramps from 0.55 at the centre down to 0.30 at the
                    // ray's tip.
                    if (r2 < ray) f = Mathf.Max(f, 0.30f + 0.25f * (1f - r2 / ray));
                    // Ray outlines, left out within 12 mm of the centre.
                    f = Mathf.Max(f, Line(r2 - ray, 0.0022f, 0.0015f) * (r2 > 0.012f ? 1f : 0f));
                    // Ticks every 15 degrees within the rose band.
                    if (r2 > 0.268f && r2 < 0.29f)
                    {
                        // du is the angular offset to the nearest 15° tick, in fractions of a
                        // tick.
                        float du = Mathf.Repeat(ang / (15f * Mathf.Deg2Rad) + 0.5f, 1f) - 0.5f;
                        // Multiplying by r2·π/12 (15° in radians) turns that offset into arc
                        // length, so ticks keep their width across the band.
                        f = Mathf.Max(f, Line(du * r2 * Mathf.PI / 12f, 0.0016f, 0.0015f));
                    }
                    // Framing rules along all four rails.
                    float das = Mathf.Min(px, t.length - px), dbs = Mathf.Min(py, t.width - py);
                    // The distance to the nearest cushion line.
                    float da = Mathf.Min(das, dbs);
                    // Framing rules 60 mm and 74 mm in from the cushions.
                    f = Mathf.Max(f, Line(da - 0.06f, 0.0026f, 0.0015f));
                    f = Mathf.Max(f, Line(da - 0.074f, 0.0014f, 0.0015f));
                    // ra and rb measure from the inner corner of the 60 mm frame rule.
                    float ra = das - 0.06f, rb = dbs - 0.06f;
                    if (ra > 0f && rb > 0f)
                    {
                        // Distance from that corner, used for the quarter rings.
                        float o2 = Mathf.Sqrt(ra * ra + rb * rb);
                        // Quarter rings in each corner.
                        if (o2 < 0.10f) f = Mathf.Max(f, Line(o2 - 0.07f, 0.0022f, 0.0015f));
                        // A second ring at 45 mm around each frame corner.
                        f = Mathf.Max(f, Line(o2 - 0.045f, 0.0014f, 0.0015f));
                    }
                    return f;
                }
                case ClothPattern.Starry:
                {
                    // Stars scattered on a 15 cm grid, with a ring band of stars and glyphs at the centre.
                    int cx = Mathf.FloorToInt(px / 0.15f), cz = Mathf.FloorToInt(py / 0.15f);
                    // Stars fall on a 15 cm grid of cells.
                    float star = 0f;
                    // About 55% of cells get a star, chosen by hash.
                    if (RuneArt.Hash(cx, cz, 3) < 0.55f)
                    {
                        // The star is placed by hash inside its cell, starting 20% in on each
                        // axis.
                        float sx = (cx + 0.2f + 0.6f * RuneArt.Hash(cx, cz, 1)) * 0.15f;
                        float sz = (cz + 0.2f + 0.6f * RuneArt.Hash(cx, cz, 2)) * 0.15f;
                        // Star size is 7 mm plus a hashed extra of up to 8 mm.
                        float size = 0.007f + 0.008f * RuneArt.Hash(cx, cz, 4);
                        float dx = px - sx, dz = py - sz;
                        // The star is only evaluated near its centre, and its brightness is varied
                        // per cell by hash.
                        if (dx * dx + dz * dz < size * size * 1.5f)
                            star = RuneArt.Star(dx / size, dz / size, 0.0014f / size, 0.42f) * (0.55f + 0.45f * RuneArt.Hash(cx, cz, 5));
                    }
                    // Two faint rings at 0.2 m and 0.25 m bound a band around the centre.
                    float r = Mathf.Sqrt(x * x + z * z);
                    star = Mathf.Max(star, Line(r - 0.2f, 0.0014f, 0.0015f) * 0.7f);
                    star = Mathf.Max(star, Line(r - 0.25f, 0.0014f, 0.0015f) * 0.7f);
                    if (r > 0.2f && r < 0.25f)
                    {
                        float ang = Mathf.Atan2(z, x);
                        // The band is split into 16 slots of 22.5°, centred on the slot angles.
                        int slot = Mathf.FloorToInt(Mathf.Repeat(ang / (Mathf.PI * 2f) * 16f + 0.5f, 16f));
                        // u is the arc-length offset from the slot centre at the band's mid radius
                        // (0.225 m), in 16 mm units.
                        float u = Mathf.DeltaAngle(slot * 2f * Mathf.PI / 16f * Mathf.Rad2Deg, ang * Mathf.Rad2Deg) * Mathf.Deg2Rad * 0.225f / 0.016f;
                        // v is the radial offset from the mid radius in the same units.
                        float v = (r - 0.225f) / 0.016f;
                        // Every fourth slot holds a star, the others a glyph seeded by the slot
                        // number, drawn at 85%.
                        star = Mathf.Max(star, (slot % 4 == 0 ? RuneArt.Star(u, v, 0.0875f, 0.42f) : RuneArt.Glyph(slot, u, v, 0.14f, 0.0875f)) * 0.85f);
                    }
                    return star;
                }
                default:
                    // Plain and any other pattern add nothing, so the felt is unchanged.
                    return 0f;
            }
        }

        // ------------------------------------------------------------------ cloth swatch

        static readonly Dictionary<string, Texture2D> swatches = new Dictionary<string, Texture2D>();

        /// <summary>A flat preview of a cloth - the felt colour plus the same restrained motif the
        /// table renders, with a fine weave and a soft vignette standing in for the table's shading
        /// (no pockets or geometry in a swatch). Cached per (cloth, size, metres).
        /// Null when the cloth is unknown.</summary>
        public static Texture2D ClothSwatch(ClothDefinition cloth, int width = 512,
            int height = 160, float metresWide = 0.75f)
        {
            // Without a cloth there is nothing to preview, and no texture is created.
            if (cloth == null) return null;
            // The key covers id, colour, pattern, strength to two decimals, size and span, so any
            // change rebuilds.
            string key = string.Format("{0}|{1}|{2}|{3:0.00}|{4}x{5}|{6:0.00}",
                cloth.id, (Color32)cloth.color, cloth.pattern, cloth.patternStrength, width, height, metresWide);
            // A cached texture that was destroyed elsewhere fails the Unity check and is rebuilt.
            if (swatches.TryGetValue(key, out Texture2D cached) && cached) return cached;

            // A fixed 2.54 x 1.27 m table gives Motif its centre and border distances.
            var t = new PoolTableConfig { length = 2.54f, width = 1.27f };      // the classic 2:1 table
            ClothLook look = ClothLook.Of(cloth);
            // Metres per texel from the preview's width. Example: 0.75 m over 512 texels is about
            // 1.46 mm.
            float metresPerTexel = metresWide / width;

            var pix = new Color32[width * height];
            for (int ty = 0; ty < height; ty++)
                for (int tx = 0; tx < width; tx++)
                {
                    // The swatch is centred on the table centre, so central motifs show. Example:
                    // tx 0 at 512 wide and 0.75 m maps to x ≈ 0.896 m.
                    float cx = t.length * 0.5f + (tx + 0.5f - width * 0.5f) * metresPerTexel;
                    float cz = t.width * 0.5f + (ty + 0.5f - height * 0.5f) * metresPerTexel;
                    // The motif multiplier uses the same signed amplitude as the table shade.
                    float multiplier = 1f + look.Amplitude * Motif(look.Pattern, cx, cz, t);
                    float noise = Mathf.PerlinNoise(cx * 3.2f + 7f, cz * 3.2f + 7f);
                    // Mottling of ±3%, with one noise octave.
                    multiplier *= 0.96f + 0.06f * noise;
                    // A fine weave in 3-texel blocks.
                    int bx = tx / 3, by = ty / 3;
                    // In 3-texel blocks, two of every three blocks take their phase from tx and
                    // the rest from ty.
                    float slot = (((bx + by) % 3) != 0 ? tx : ty) % 3 + 0.5f;
                    // Slots 0.5, 1.5 and 2.5 give sin(π/6), sin(π/2) and sin(5π/6), so the weave
                    // varies between 0.98 and 1.01.
                    multiplier *= 0.95f + 0.06f * Mathf.Sin(slot / 3f * Mathf.PI);
                    // A soft vignette standing in for the table's shading.
                    float sx = (tx + 0.5f) / width - 0.5f, sy = ((ty + 0.5f) / height - 0.5f) * height / width;
                    // The vignette is 1.08 in the centre. In the corners of a 512 x 160 swatch it
                    // is about 0.83, since sy is aspect-corrected.
                    multiplier *= 1.08f - 0.9f * (sx * sx + sy * sy);
                    // The felt colour times the multiplier; values above 1 are clamped when stored
                    // as Color32.
                    Color col = cloth.color * multiplier;
                    col.a = 1f;
                    pix[ty * width + tx] = col;
                }

            var tex = NewTexture("ClothSwatch_" + cloth.id, width, height, false, TextureWrapMode.Clamp);
            tex.SetPixels32(pix);
            tex.Apply(true, true);
            // Swatches stay cached until ResetStatics; nothing here evicts them.
            swatches[key] = tex;
            return tex;
        }

        /// <summary>Build the weave: a broad over-and-under basket of 16 strands plus per-texel fibre
        /// noise, 128 texels spanning one <see cref="WeaveTile"/>. With <paramref name="whiteBase"/> it
        /// is the bright felt-grain variant and no normal map is kept.</summary>
        /// <param name="normal">Receives a matching tangent-space bump map.</param>
        static Texture2D BuildWeave(out Texture2D normal, bool whiteBase)
        {
            // A fixed seed gives the same weave every build, so the felt-grain and cloth-weave
            // variants share one pattern.
            var rng = new System.Random(1234);
            // 32 strand tones: the first 16 for horizontal strands, the next 16 for vertical ones.
            var coarse = new float[BasketStrands * 2];   // per-strand luminance (across, then along)
            for (int i = 0; i < coarse.Length; i++) coarse[i] = (float)rng.NextDouble();

            var height = new float[FieldRes * FieldRes];
            var pix = new Color32[FieldRes * FieldRes];
            for (int y = 0; y < FieldRes; y++)
                for (int x = 0; x < FieldRes; x++)
                {
                    // The broad strands: an over-and-under basket.
                    float BroadU = x * (float)BasketStrands / FieldRes, BroadV = y * (float)BasketStrands / FieldRes;
                    // The integer cell of the 16 x 16 strand grid.
                    int BroadX = (int)BroadU, BroadY = (int)BroadV;
                    // Two of every three cells run horizontally, giving an over-and-under rhythm.
                    bool horizontal = (BroadX + BroadY) % 3 != 0;
                    // raise goes 0 to 1 to 0 across each strand, along its own axis.
                    float raise = Mathf.Sin((horizontal ? Mathf.Repeat(BroadU, 1f) : Mathf.Repeat(BroadV, 1f)) * Mathf.PI);
                    // Each strand carries one tone across the whole tile.
                    float colourVariance = horizontal ? coarse[BroadX % BasketStrands] : coarse[BasketStrands + BroadY % BasketStrands];
                    // Per-texel fibre noise comes from the same sequence, so the loop order fixes
                    // the pattern.
                    float fibre = (float)rng.NextDouble();
                    // The weights add up to 1, so w stays within 0..1.
                    float w = 0.55f * raise + 0.25f * colourVariance + 0.20f * fibre;
                    // Only the strand profile goes into the height field; the tones and fibre
                    // affect colour only.
                    height[y * FieldRes + x] = WorldWeaveBump * raise;
                    // The felt-grain variant is bright, 0.86 to 1. The detail variant stays near
                    // mid-grey (0.5 ± 0.035), so it shades around neutral.
                    byte v = (byte)(Mathf.Clamp01((whiteBase ? 0.86f + 0.14f * w : 0.5f + (w - 0.5f) * 0.07f)) * 255f);
                    pix[y * FieldRes + x] = new Color32(v, v, v, 255);
                }

            // Repeat wrap lets the 6 mm tile cover the whole cloth.
            var tex = NewTexture(whiteBase ? "FeltGrain" : "ClothWeave", FieldRes, FieldRes, false, TextureWrapMode.Repeat);
            tex.anisoLevel = 4;
            tex.SetPixels32(pix);
            tex.Apply(true, true);

            normal = NewTexture("ClothWeaveNormal", FieldRes, FieldRes, true, TextureWrapMode.Repeat);
            // wrap: true keeps the normals seamless across tile edges; one texel is 6 mm/128,
            // about 0.047 mm.
            normal.SetPixels32(NormalsFromHeights(height, FieldRes, FieldRes, WeaveTile / FieldRes, 1f, wrap: true));
            normal.Apply(true, true);

            // The felt-grain call discards the normal it built and returns null through the out
            // parameter.
            if (whiteBase) { DestroySafe(normal); normal = null; }
            return tex;
        }

        // ------------------------------------------------------------------ pocket holes

        /// <summary>A round (256 px) sprite of a pocket hole, lit toward the light: dark hole, cloth
        /// lip brightening on the lit side, a shadow band and a frame rim at the edge.
        /// Cached per hole colour and light direction (to the degree).</summary>
        static readonly Dictionary<(Color, int), Sprite> pocketSprites = new Dictionary<(Color, int), Sprite>();
        public static Sprite PocketSprite(Color hole, Vector2 towardLight)
        {
            // The same zero-length fallback and normalisation as the other builders.
            towardLight = towardLight.sqrMagnitude > 1e-6f ? towardLight.normalized : new Vector2(-0.57f, 0.82f);
            // Light direction is rounded to whole degrees for the cache key, so small turns reuse
            // a sprite.
            int quantized = Mathf.RoundToInt(Mathf.Atan2(towardLight.y, towardLight.x) * Mathf.Rad2Deg);
            // Keyed by the exact hole colour and the degree; a sprite destroyed elsewhere is
            // rebuilt.
            if (pocketSprites.TryGetValue((hole, quantized), out Sprite cached) && cached) return cached;
            var cloth = new Color(0.13f, 0.09f, 0.065f);
            var frame = new Color(0.11f, 0.07f, 0.05f);
            // A linear Color buffer, since the per-pixel values are fractional.
            var pix = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Texel centres mapped to -1..1 on both axes.
                    float px = (x + 0.5f) / 256f * 2f - 1f, py = (y + 0.5f) / 256f * 2f - 1f;
                    float r = Mathf.Sqrt(px * px + py * py);                  // 0 centre, 1 the rim edge
                    // The direction from the centre; at the very centre it is zero and the lit
                    // term below is 0.
                    Vector2 dir = r > 1e-4f ? new Vector2(px, py) / r : Vector2.zero;
                    // The side whose inward direction points along the light is lit; the far side
                    // gets 0.
                    float lit = Mathf.Max(0f, Vector2.Dot(-dir, towardLight));
                    // The cloth lip folds in at the mouth's edge, brighter on the lit side.
                    float insetMask = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.50f, 0.93f, r));
                    // The lip blend rises from r 0.5 to 0.93 and is squared, so the dark hole
                    // holds longer.
                    float inset = insetMask * insetMask;
                    // The hole at 60% of its colour blends into the lip cloth, lit from 0.3 up to
                    // 1.7.
                    Color c = Color.Lerp(hole * 0.6f, cloth * (0.3f + 1.4f * lit), inset);
                    // A shadow band just inside the rim.
                    float shadow = Mathf.Exp(-Mathf.Pow((r - 0.88f) / 0.05f, 2f));
                    // A gaussian shadow centred at r 0.88 darkens by up to 35%.
                    c *= 1f - 0.35f * shadow;
                    // The frame rim takes over between r 0.9 and 0.965.
                    float rim = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.9f, 0.965f, r));
                    // A narrow highlight at r 0.94 brightens the lit side of the rim.
                    float rimLight = 0.75f + 0.7f * lit * Mathf.Exp(-Mathf.Pow((r - 0.94f) / 0.025f, 2f));
                    c = Color.Lerp(c, frame * rimLight, rim);
                    // Alpha falls from 1 to 0 over the last 1/128 of the radius, about one texel,
                    // and is 0 beyond the circle.
                    c.a = Mathf.Clamp01((1f - r) * 256f * 0.5f);
                    pix[y * 256 + x] = c;
                }
            var tex = NewTexture("PocketHole", 256, 256, false, TextureWrapMode.Clamp);
            tex.SetPixels(pix);
            tex.Apply(true, true);
            // 256 pixels per unit makes the sprite one world unit across, pivoted at its centre.
            var sprite = Sprite.Create(tex, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 256f);
            sprite.name = "PocketHole";
            // DontSave keeps the sprite out of saved scenes; it stays in the dictionary until
            // ResetStatics.
            sprite.hideFlags = HideFlags.DontSave;
            pocketSprites[(hole, quantized)] = sprite;
            return sprite;
        }

        /// <summary>
        /// Sight centres in playfield metres: six on each long rail, skipping the centre eighth,
        /// and three on each end rail, 18 in all.
        /// </summary>
        static List<Vector2> Sights(PoolTableConfig t, float rail, float cushion)
        {
            // Centred in the wood band, at the eighths of the long rails and quarters of the short ones.
            float off = cushion + (rail - cushion) * 0.5f;
            // Example for a 2.54 m length: the long-rail sights sit at 0.3175, 0.635, 0.9525,
            // 1.5875, 1.905 and 2.2225 m.
            var s = new List<Vector2>();
            // i = 4 is the middle of each long rail and is skipped.
            for (int i = 1; i < 8; i++) if (i != 4)
            {
                float x = t.length * i / 8f;
                // Each position gets a sight on both long rails, in the middle of the wood band.
                s.Add(new Vector2(x, -off));
                s.Add(new Vector2(x, t.width + off));
            }
            for (int i = 1; i < 4; i++)
            {
                float y = t.width * i / 4f;
                // The end rails get sights at the quarters of the width.
                s.Add(new Vector2(-off, y));
                s.Add(new Vector2(t.length + off, y));
            }
            return s;
        }

        static Color32[] NormalsFromHeights(float[] height, int w, int h,
            float metresPerTexel, float strength, bool wrap = false)
        {
            // Tangent-space normals from central differences, wrapping or clamping at the edges.
            int Wrap(int v, int n) => wrap ? ((v % n) + n) % n : Mathf.Clamp(v, 0, n - 1);
            // Returns encoded normals and creates no texture; the caller uploads them.
            var pix = new Color32[w * h];
            // The central difference spans two texels, hence the 2. Example: a 0.1 mm rise across
            // two 1 mm texels gives a slope of 0.05.
            float scale = strength / (2f * Mathf.Max(metresPerTexel, 1e-6f));  // height is in metres already
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Slope along x between the right and left neighbours, wrapped or clamped by
                    // Wrap.
                    float dx = (height[y * w + Wrap(x + 1, w)] - height[y * w + Wrap(x - 1, w)]) * scale;
                    // The same along y between the rows above and below.
                    float dy = (height[Wrap(y + 1, h) * w + x] - height[Wrap(y - 1, h) * w + x]) * scale;
                    // A slope vector normalised with z up, as a tangent-space normal.
                    var n = new Vector3(-dx, -dy, 1f).normalized;
                    // Each component is mapped from -1..1 into 0..255; a flat surface encodes as
                    // (127, 127, 255).
                    pix[y * w + x] = new Color32(
                        (byte)((n.x * 0.5f + 0.5f) * 255f),
                        (byte)((n.y * 0.5f + 0.5f) * 255f),
                        (byte)((n.z * 0.5f + 0.5f) * 255f), 255);
                }
            return pix;
        }

        static Texture2D NewTexture(string name, int w, int h, bool linear, TextureWrapMode wrap)
        {
            // Every texture is RGBA32 with a mip chain, trilinear filtering and 4x anisotropy.
            // DontSave means it is not saved or unloaded with scenes and must be destroyed
            // explicitly.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: true, linear: linear)
            {
                name = name,
                wrapMode = wrap,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
                hideFlags = HideFlags.DontSave
            };
            return tex;
        }

        /// <summary>
        /// Destroys an object with the call that suits the mode: Destroy in play mode,
        /// DestroyImmediate in the editor.
        /// </summary>
        static void DestroySafe(Object o)
        {
            // A null or already-destroyed object is ignored.
            if (!o) return;
            if (Application.isPlaying) Object.Destroy(o);
            else Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so static caches from an
        /// earlier play session are not reused.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Only the references are cleared; the textures they pointed to are not destroyed
            // here.
            frameCache = null; clothCache = null; clothKey = null; frameKey = null;
            weaveNormal = null; weaveDetail = null; feltGrain = null;
            // Clearing the dictionaries makes the next requests rebuild the swatches and pocket
            // sprites.
            pocketSprites.Clear(); swatches.Clear();
        }
    }
}
