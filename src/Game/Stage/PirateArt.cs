/*
 * Paints every harbour texture and sprite pixel by pixel on the CPU and keeps each in a static
 * field, so only the first read of a property (or the first Harbour call for a given table size)
 * does the work and later reads return the same object. HarbourRect, DockRect and SunGlow give the
 * table-unit geometry that Harbour paints against, so callers can place the texture over the same
 * area. Most sprites go through Build, which hands a per-pixel lambda coordinates in -1..1.
 * CarpetBorder uses BuildSliced with pixel coordinates and nine-slice borders. SideShip
 * supersamples SideShipPixel, which stacks layers back to front with Over, and exposes its hull
 * line functions for rig layout. ResetStatics empties every cache at play start, so the next read
 * repaints.
 */
using System;
using UnityEngine;
using ElteRel.Core;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// Table-top pirate harbour art, painted procedurally; each texture or sprite
    /// is built on first use and cached.
    /// </summary>
    public static class PirateArt
    {
        /// <summary>
        /// Shared palette used by the painters below and open to other code; each is a single Color
        /// value fixed when the class initialises.
        /// </summary>
        public static readonly Color Navy = new Color(0.04f, 0.08f, 0.20f);
        public static readonly Color Sea = new Color(0.05f, 0.27f, 0.36f);
        public static readonly Color DeepSea = new Color(0.03f, 0.14f, 0.24f);
        public static readonly Color Sunset = new Color(1.0f, 0.62f, 0.30f);
        public static readonly Color Gold = new Color(0.90f, 0.70f, 0.32f);
        public static readonly Color Brass = new Color(0.78f, 0.58f, 0.28f);
        public static readonly Color ShipWood = new Color(0.27f, 0.15f, 0.08f);
        public static readonly Color DarkWood = new Color(0.15f, 0.08f, 0.045f);
        public static readonly Color Sand = new Color(0.86f, 0.72f, 0.50f);
        public static readonly Color Sail = new Color(0.93f, 0.88f, 0.76f);
        public static readonly Color Iron = new Color(0.17f, 0.18f, 0.20f);

        /// <summary>
        /// Last painted harbour texture; it is valid only for the rectangle stored in harbourRect.
        /// </summary>
        private static Texture2D harbour;
        private static Texture2D carpetField;
        /// <summary>
        /// Rectangle that harbour was painted for; Harbour compares against it to decide whether to
        /// repaint. ResetStatics leaves it alone, but a null harbour forces a repaint anyway.
        /// </summary>
        private static Rect harbourRect;
        /// <summary>
        /// Sprite caches, each null until its property is first read and then filled for the rest
        /// of the session.
        /// </summary>
        private static Sprite carpetBorder;
        private static Sprite crest;
        private static Sprite anchor;
        private static Sprite anchorShadow;
        private static Sprite ship;
        private static Sprite tableShip;
        private static Sprite sideShip;
        private static Sprite wake;
        private static Sprite boom;
        private static Sprite palm;
        private static Sprite barrel;
        private static Sprite chest;
        private static Sprite glint;
        private static Sprite gull;

        /// <summary>
        /// Unity runs this at play start before the first scene loads; clearing the references
        /// makes the next read of each property paint a fresh object instead of returning one from
        /// an earlier session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            harbour = null; carpetField = null; carpetBorder = null; crest = null; anchor = null;
            anchorShadow = null; ship = null; tableShip = null; sideShip = null; wake = null; boom = null;
            palm = null; barrel = null; chest = null; glint = null; gull = null;
        }

        /// <summary>
        /// Shared visible surface rectangle in table units: the world footprint
        /// (0..length, 0..width) grown by the perimeter rail plus 1.9 at the ends
        /// and 1.2 at the sides.
        /// </summary>
        public static Rect HarbourRect(float length, float width, float rail) =>
            Rect.MinMaxRect(-rail - 1.9f, -rail - 1.2f, length + rail + 1.9f, width + rail + 1.2f);

        /// <summary>
        /// Table-unit rectangle of the dock planking around the table.
        /// </summary>
        public static Rect DockRect(float length, float width, float rail) =>
            Rect.MinMaxRect(-rail - 0.2f, -rail - 0.34f, length + rail + 0.2f, width + rail + 0.34f);

        /// <summary>The sunset glow sits just past the table's far corner.</summary>
        public static Vector2 SunGlow(float length, float width, float rail) =>
            new Vector2(length + rail + 0.45f, width + rail + 0.2f);

        // ----------------------------------------------------------------------
        //  Full-bleed harbour: sea, wooden wharf and piers, painted once
        //  (per table size) over the whole world area
        // ----------------------------------------------------------------------

        private static float Smooth(float edge0, float edge1, float x) =>
            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((x - edge0) / (edge1 - edge0)));

        /// <summary>
        /// Example: length 10, width 5, rail 0.3 give a rect of x -2.2..12.2 (14.4 units) and y
        /// -1.5..6.5 (8 units), so h = round(1024 × 8 / 14.4) = 569 and scale ≈ 0.01406 table units
        /// per pixel.
        /// </summary>
        public static Texture2D Harbour(float length, float width, float rail)
        {
            Rect rect = HarbourRect(length, width, rail);
            // The cache is keyed on the whole rectangle, so any change to length, width or rail
            // repaints, while repeat calls with the same size return the same texture object.
            if (harbour != null && rect == harbourRect) return harbour;
            // Stored before painting so the next call can compare against the size this texture is
            // built for.
            harbourRect = rect;
            // The width is fixed at 1024 and the height follows the aspect ratio, so one pixel
            // covers the same table distance on both axes.
            const int w = 1024;
            int h = Mathf.RoundToInt(w * rect.height / rect.width);
            // A single scale serves both axes because h was derived from the same aspect ratio.
            float scale = rect.width / w;
            // The dock rect drives three things below: the water depth, the mooring shadow and the
            // planked decking.
            Rect dock = DockRect(length, width, rail);
            Vector2 sunGlow = SunGlow(length, width, rail);
            // Centre of the table footprint; the wharf test measures distances from it.
            Vector2 center = new Vector2(length, width) * 0.5f;
            // Two piers reach out from opposite ends of the dock, one at 62% of the width and one
            // at 18%. Each is 0.20 units deep and 0.76 long, and overlaps the dock by 0.01 so no
            // water shows at the joint.
            Rect[] piers =
            {
                Rect.MinMaxRect(dock.xMin - 0.75f, width * 0.62f, dock.xMin + 0.01f, width * 0.62f + 0.20f),
                Rect.MinMaxRect(dock.xMax - 0.01f, width * 0.18f, dock.xMax + 0.75f, width * 0.18f + 0.20f),
            };

            // Row-major with y = 0 as the bottom row, which is the order Texture2D.SetPixels
            // expects.
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                // Sampling at pixel centres (y + 0.5) keeps the painted image symmetric about the
                // rectangle's middle.
                float wy = rect.yMin + (y + 0.5f) * scale;
                for (int x = 0; x < w; x++)
                {
                    float wx = rect.xMin + (x + 0.5f) * scale;
                    Vector2 world = new Vector2(wx, wy);

                    // Depth: shallower near the dock, deep offshore.
                    float depth = Mathf.Max(0f, Mathf.Max(Mathf.Max(dock.xMin - wx, wx - dock.xMax), Mathf.Max(dock.yMin - wy, wy - dock.yMax)));
                    // depth is 0 on the dock and otherwise the larger of the x and y distances
                    // beyond its edge. Smooth fades Sea into DeepSea between 0.20 and 1.60 units
                    // out; at depth 0.9 the input is 0.5 and the blend is halfway.
                    Color col = Color.Lerp(Sea, DeepSea, Smooth(0.20f, 1.60f, depth));

                    // Swell rolling towards the rail: crest lines with lit faces.
                    float swell = wy * 34f + Mathf.PerlinNoise(wx * 1.3f, wy * 2.5f) * 9f + Mathf.Sin(wx * 3.1f) * 0.6f;
                    // Raising the swell sine to the 14th power keeps only narrow bands near each
                    // crest (a sine of 0.9 gives 0.95^14 ≈ 0.49). The noise mask then breaks those
                    // crest lines into patches.
                    float lit = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(swell), 14f) * Smooth(0.42f, 0.66f, Mathf.PerlinNoise(wx * 2.6f + 7f, wy * 5f));
                    // The shadow band trails the crest by 0.9 radians of phase and is softer
                    // (power 10) and half strength.
                    float shadow = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(swell - 0.9f), 10f) * 0.5f;
                    float ripple = Mathf.PerlinNoise(wx * 14f, wy * 30f);
                    // The shadow darkens the water by at most 12%.
                    col *= 1f - 0.12f * shadow;
                    // The ripple noise nudges the highlight weight by at most ±0.03, giving fine
                    // texture without its own bands.
                    col = Color.Lerp(col, new Color(0.50f, 0.76f, 0.80f), lit * 0.55f + (ripple - 0.5f) * 0.06f);

                    // Evening light over the water beside the setting sun.
                    float sun = (world - sunGlow).magnitude;
                    // The sunset tint falls off exponentially with distance from the SunGlow
                    // point: full 0.45 weight at the point, and about e^-1 of that 1.1 units away.
                    float goldenSun = Mathf.Exp(-sun / 1.1f);
                    col = Color.Lerp(col, new Color(0.90f, 0.50f, 0.28f), goldenSun * 0.45f);

                    // A gold glitter of light on the water near the sunset.
                    float path = Smooth(0.70f, 0.78f, Mathf.PerlinNoise(wx * 18f, wy * 46f)) * Mathf.Exp(-sun / 0.70f);
                    // Noise thresholded between 0.70 and 0.78 leaves sparse specks. They fade
                    // faster with distance (0.70 scale) than the broad tint, so the glitter stays
                    // close to the sun.
                    col = Color.Lerp(col, new Color(1f, 0.86f, 0.55f), path * 0.8f);

                    // Wooden wharf beyond the table, with a pale line along its edge.
                    float overX = Mathf.Abs(wx - center.x) - (length * 0.5f + rail + 0.75f);
                    float overY = Mathf.Abs(wy - center.y) - (width * 0.5f + rail + 0.25f);
                    // Because Min is taken, outside rises past the threshold only where a point is
                    // beyond both the end limit and the side limit, which is the four corner
                    // regions of the harbour rect. The noise term adds up to 0.08 of wobble to
                    // that edge.
                    float outside = Mathf.Min(overX, overY) + 0.08f * Mathf.PerlinNoise(wx * 4f, wy * 4f);
                    // Water-only pixels skip all the wood work.
                    if (outside > -0.06f)
                    {
                        // Over -0.06..0.03 the wood blends in from zero to full.
                        float inWood = Smooth(-0.06f, 0.03f, outside);
                        float bright = 0.92f + 0.12f * Mathf.PerlinNoise(wx * 60f, wy * 60f);
                        // Close to the edge the boards are grey-brown; from 0.02 to 0.14 further
                        // out they shade into Sand.
                        Color wood = Color.Lerp(new Color(0.62f, 0.48f, 0.32f), Sand, Smooth(0.02f, 0.14f, outside)) * bright;
                        wood = Color.Lerp(wood, new Color(1f, 0.70f, 0.42f), goldenSun * 0.30f);
                        col = Color.Lerp(col, wood, inWood);
                        // A triangular peak centred at outside = -0.02 with a half-width of 0.025
                        // draws the pale line along the wharf edge, and noise varies its strength
                        // along the run.
                        float joist = Mathf.Clamp01(1f - Mathf.Abs(outside + 0.02f) / 0.025f) * (0.6f + 0.4f * Mathf.PerlinNoise(wx * 20f, wy * 20f));
                        col = Color.Lerp(col, new Color(0.92f, 0.95f, 0.92f), joist * 0.70f);
                    }

                    // Shadowed water around the dock and piers, planked decking on them.
                    bool onDeck = dock.Contains(world);
                    // Piers are tested separately because their planks run the other way from the
                    // dock's.
                    bool onPier = piers[0].Contains(world) || piers[1].Contains(world);
                    // moor holds the strongest shadow from any of the three deck rects just
                    // outside their edges.
                    float moor = 0f;
                    // The dock and both piers share one shadow pass.
                    Rect[] decks = { dock, piers[0], piers[1] };
                    foreach (var r in decks)
                    {
                        float dx = Mathf.Max(r.xMin - wx, wx - r.xMax);
                        float dy = Mathf.Max(r.yMin - wy, wy - r.yMax);
                        float outD = Mathf.Max(dx, dy);
                        // Only points outside a rect add shade. It is 1 right at the edge and
                        // falls to 0 at 0.07 units out, and Max keeps the nearest deck's value.
                        if (outD > 0f) moor = Mathf.Max(moor, 1f - Smooth(0f, 0.07f, outD));
                    }
                    // The mooring shadow darkens the water by at most 35%.
                    col *= 1f - 0.35f * moor;
                    // On a deck or pier the water colour worked out above is thrown away and the
                    // planks replace it, keeping only the sunset tint.
                    if (onDeck || onPier)
                    {
                        // The dock's planks stack along y; the pier's stack along x.
                        bool horizontal = onPier;            // pier planks run across the pier
                        float caw = horizontal ? wx : wy;
                        float taw = horizontal ? wy : wx;
                        // Planks are 0.09 units wide. A cross position of 0.40 gives plank index 4
                        // at 0.04 into that plank.
                        float plank = 0.09f;
                        int pIdx = Mathf.FloorToInt(caw / plank);
                        float pPos = caw - pIdx * plank;
                        // The shade comes from RuneArt.Hash of the plank index, so one plank keeps
                        // the same tone along its whole length.
                        float pShade = 0.7f + 0.3f * RuneArt.Hash(pIdx, 5, 61);
                        // The plank index offsets the grain noise, so neighbouring planks do not
                        // line up.
                        float grain = Mathf.PerlinNoise(taw * 8f + pIdx * 2.3f, pPos * 120f);
                        Color deck = Color.Lerp(new Color(0.36f, 0.24f, 0.15f), new Color(0.55f, 0.40f, 0.26f), grain) * pShade;
                        // The seam weight reaches 1 at either plank edge and 0 at 0.004 in; at
                        // pPos = 0.002 it is 0.5.
                        float seam = Mathf.Clamp01(1f - Mathf.Min(pPos, plank - pPos) / 0.004f);
                        // Seams darken the boards to 35%, and the result takes a quarter-strength
                        // share of the sunset tint.
                        col = Color.Lerp(Color.Lerp(deck, deck * 0.35f, seam), new Color(1f, 0.78f, 0.50f), goldenSun * 0.25f);
                    }
                    px[y * w + x] = col;
                }
            }

            // Clamp wrap suits this texture because it covers the whole area once and never tiles.
            harbour = MakeTexture("PirateHarbour", w, h, px, TextureWrapMode.Clamp);
            return harbour;
        }

        // ----------------------------------------------------------------------
        //  Carpet field + baked border: navy weave with stitched arcs and two
        //  gold anchors; the border has a gold band and a compass rose at
        //  every corner
        // ----------------------------------------------------------------------

        public static Texture2D CarpetField
        {
            get
            {
                // Unlike Harbour, this tile does not depend on table size, so one copy serves all
                // tables.
                if (carpetField != null) return carpetField;
                // The 256-pixel tile uses Repeat wrap so it can tile; u and v are pixel centres in
                // 0..1.
                const int w = 256;
                Color[] px = new Color[w * w];
                for (int y = 0; y < w; y++)
                    for (int x = 0; x < w; x++)
                    {
                        float u = (x + 0.5f) / w, v = (y + 0.5f) / w;
                        // The base navy varies by ±5% with noise.
                        Color col = Navy * (0.95f + 0.10f * Mathf.PerlinNoise(u * 40f, v * 40f));

                        // Fine stitched pattern: offset rows of seam arcs.
                        float rowsF = v * 8f;
                        // There are eight stitch rows per tile, and rowFrac is the position within
                        // a row.
                        float rowFrac = rowsF - Mathf.Floor(rowsF);
                        // Odd rows are shifted half a cell, staggering the arcs like brickwork.
                        float stag = u * 8f + Mathf.FloorToInt(rowsF) % 2 * 0.5f;
                        float along = stag - Mathf.Floor(stag) - 0.5f;
                        // seam is the distance to a circle of radius 0.42 centred 0.15 up in each
                        // cell. At along = 0 and rowFrac = 0.57 the point lies on that circle and
                        // seam is 0.
                        float seam = Mathf.Abs(Mathf.Sqrt(along * along + (rowFrac - 0.15f) * (rowFrac - 0.15f)) - 0.42f);
                        // Only the part of the circle above rowFrac 0.15 is kept, which turns each
                        // circle into an arc; the line is 0.03 wide.
                        float seamMask = Mathf.Clamp01(1f - seam / 0.03f) * (rowFrac > 0.15f ? 1f : 0f);
                        col = Color.Lerp(col, new Color(0.12f, 0.24f, 0.42f), seamMask * 0.8f);

                        // Two gold anchors along the diagonal.
                        foreach (float cx in new[] { 0.25f, 0.75f })
                        {
                            // Because cy equals cx, the anchors sit at (0.25, 0.25) and (0.75,
                            // 0.75).
                            float cy = cx;
                            // Local coordinates are scaled so that 0.085 of the tile becomes one
                            // unit.
                            float du = (u - cx) / 0.085f, dv = (v - cy) / 0.085f;
                            // Pixels outside a 1.3-unit box around each centre skip the RuneArt
                            // call.
                            if (Mathf.Abs(du) < 1.3f && Mathf.Abs(dv) < 1.3f)
                            {
                                // The RuneArt.Anchor result is used directly as the blend weight
                                // toward dimmed gold.
                                float ah = RuneArt.Anchor(du, dv, 0.06893382f);
                                col = Color.Lerp(col, Gold * 0.85f, ah);
                            }
                        }

                        // Woven diamond weft hints.
                        float weft = Mathf.Abs(u - v);
                        // diamond switches on for 45% of each of the 22 repeats per unit along u +
                        // v, which cuts the weft line into dashes.
                        float diamond = Mathf.Repeat((u + v) * 22f, 1f) < 0.45f ? 1f : 0f;
                        // The weft mark lies only within 0.004 of the diagonal u = v, drawn dashed
                        // at 35% strength.
                        col = Color.Lerp(col, new Color(0.62f, 0.50f, 0.30f), Mathf.Clamp01(1f - weft / 0.004f) * diamond * 0.35f);
                        px[y * w + x] = col;
                    }
                carpetField = MakeTexture("PirateCarpetField", w, w, px, TextureWrapMode.Repeat);
                return carpetField;
            }
        }

        /// <summary>
        /// A nine-sliced frame sprite; its 64-pixel borders keep the corners and band at a fixed
        /// size while the sprite stretches.
        /// </summary>
        public static Sprite CarpetBorder
        {
            get
            {
                if (carpetBorder != null) return carpetBorder;
                // border is both how deep the band is painted and the slice border given to the
                // sprite; n is the size used for mirrored edge distances.
                const int size = 256, border = 64, n = size;
                carpetBorder = BuildSliced("PirateCarpetBorder", size, border, (x, y) =>
                {
                    // d is the distance in pixels to the nearest edge; BuildSliced passes
                    // pixel-centre coordinates.
                    float d = Mathf.Min(Mathf.Min(x, n - 1f - x), Mathf.Min(y, n - 1f - y));
                    // Beyond 64 pixels from every edge the centre is transparent.
                    if (d > border) return Color.clear;
                    // Deep band with a gold braid along each side.
                    Color col = Color.Lerp(new Color(0.02f, 0.04f, 0.11f), Navy, Smooth(0f, 10f, d));
                    // side is the coordinate that runs along the nearest edge: y for the left and
                    // right edges, x for the top and bottom. This keeps the braid running along
                    // each side.
                    float side = d == Mathf.Min(x, n - 1f - x) ? y : x;
                    // The braid is centred 32 pixels in, with a half-width of 9.
                    float fromEdge = Mathf.Abs(d - 32f);
                    if (fromEdge < 9f)
                    {
                        // The braid repeats every 9 pixels along the side, and the fromEdge term
                        // slants each strand.
                        float ch = Mathf.Repeat((side + fromEdge * 1.2f) / 9f, 1f);
                        float rel = 0.55f + 0.45f * Mathf.Sin(ch * Mathf.PI);
                        // The braid weight stays at 1 until 8 pixels from its centre and fades to
                        // 0 at 9.
                        col = Color.Lerp(col, Gold * rel, Mathf.Clamp01(9f - fromEdge));
                    }
                    // Two thin gold lines, each about 1.2 pixels, run 14 and 50 pixels in from the
                    // edge.
                    col = Color.Lerp(col, Gold * 0.8f, Mathf.Clamp01(1.2f - Mathf.Abs(d - 14f)) + Mathf.Clamp01(1.2f - Mathf.Abs(d - 50f)));

                    // Corner medallions with an etched compass rose.
                    float cx2 = x < size * 0.5f ? 32f : size - 33f, cy2 = y < size * 0.5f ? 32f : size - 33f;
                    // Each quadrant centres its medallion 32 pixels from its corner, measured the
                    // same way d is, and a 26-pixel radius becomes one unit. The value is computed
                    // for every pixel but used only inside the box below.
                    float cg = RuneArt.Compass((x - cx2) / 26f, (y - cy2) / 26f, 0.04615385f); // 6/130
                    // The medallion is confined to a 32-pixel square around each corner centre, so
                    // the middle of each side keeps the plain braid.
                    if (Mathf.Abs(x - cx2) < 32f && Mathf.Abs(y - cy2) < 32f)
                    {
                        // A navy disc about 30 pixels across, with a one-pixel soft edge, goes
                        // down under the compass.
                        col = Color.Lerp(col, Navy, Mathf.Clamp01(30f - new Vector2(x - cx2, y - cy2).magnitude));
                        col = Color.Lerp(col, Gold, cg);
                    }
                    // Every band pixel comes out opaque whatever the blends left in alpha.
                    col.a = 1f;
                    return col;
                });
                return carpetBorder;
            }
        }

        // ----------------------------------------------------------------------
        //  Crest, anchor, ships and props
        // ----------------------------------------------------------------------

        public static Sprite Crest
        {
            get
            {
                // Crest is a round badge painted in Build's -1..1 space.
                if (crest != null) return crest;
                crest = Build("PirateCrest", 128, 128, (x, y) =>
                {
                    // Everything outside the unit disc is transparent.
                    float d = Mathf.Sqrt(x * x + y * y);
                    if (d > 1f) return Color.clear;
                    Color col = Navy;
                    // Gilded stitched rim and a compass rose
                    float ring = Mathf.Abs(d - 0.90f);
                    // The atan2 term gives about 75 stitches around the rim (12 per radian), and
                    // the d term twists them so they interlace.
                    float ringA = Mathf.Repeat(Mathf.Atan2(y, x) * 12f + d * 20f, 1f);        // interlaced stitch
                    // The rim is a band around radius 0.90. It is fully gold within 0.05 of that
                    // radius and fades out by 0.07.
                    col = Color.Lerp(col, Gold * (0.6f + 0.4f * Mathf.Sin(ringA * Mathf.PI)), Mathf.Clamp01((0.07f - ring) / 0.02f));
                    // The compass is scaled to a 0.82 radius and drawn at 60% strength under the
                    // anchor.
                    col = Color.Lerp(col, Gold * 0.7f, RuneArt.Compass(x / 0.82f, y / 0.82f, 0.02f) * 0.6f);

                    // Big gold anchor
                    col = Color.Lerp(col, Gold, RuneArt.Anchor(x / 0.5f, y / 0.5f, 0.04f));

                    // Alpha fades over the outermost 0.02 of radius to smooth the disc edge.
                    col.a = Mathf.Clamp01((1f - d) / 0.02f);
                    return col;
                });
                return crest;
            }
        }

        public static Sprite Anchor
        {
            get
            {
                // The anchor is shaded entirely from RuneArt.AnchorDistance, which this code
                // treats as a signed distance that is negative inside the shape.
                if (anchor != null) return anchor;
                anchor = Build("Anchor", 160, 160, (x, y) =>
                {
                    // Samples more than 0.0125 outside the shape are transparent.
                    float d = RuneArt.AnchorDistance(x, y);
                    if (d > 0.0125f) return Color.clear;
                    // rim is how far inside the shape a sample lies.
                    float rim = -d;

                    // Facet lighting from the analytic field's own gradient
                    float gx = RuneArt.AnchorDistance(x + 0.01f, y) - RuneArt.AnchorDistance(x - 0.01f, y);
                    float gy = RuneArt.AnchorDistance(x, y + 0.01f) - RuneArt.AnchorDistance(x, y - 0.01f);
                    // Light falls from the upper left, so slopes facing that way go above 0.5; 18
                    // scales the small differences into a usable range.
                    float lit = Mathf.Clamp01(0.5f + (-gx * 0.7f + gy * 0.7f) * 18f);
                    // wire is 1 at the outline and 0 by 0.05 inside, so the outline turns gold and
                    // the interior stays iron.
                    float wire = Mathf.Clamp01(1f - rim / 0.05f);
                    Color iron = Iron * (0.75f + 0.5f * Mathf.PerlinNoise(x * 9f + 3f, y * 9f));
                    Color col = Color.Lerp(iron, Gold * (0.6f + 0.6f * lit), wire);
                    // Gold wire rim highlight along the hook's outer silhouette
                    col = Color.Lerp(col, Color.Lerp(iron, Gold, 0.2f) * (0.8f + 0.5f * lit),
                        Mathf.Clamp01(1f - Mathf.Abs(rim - 0.07f) / 0.015f) * 0.5f);
                    // Alpha is 1 at d ≤ -0.00625, 0.5 at d = 0 and 0 at d = 0.00625, giving a
                    // one-texel soft edge. Samples between 0.00625 and 0.0125 pass the early
                    // return but end up transparent.
                    col.a = Mathf.Clamp01(-d / 0.0125f + 0.5f);
                    return col;
                });
                return anchor;
            }
        }

        public static Sprite AnchorShadow
        {
            get
            {
                // The shadow uses the same distance field at 96 pixels with no early return, so it
                // spreads past the shape.
                if (anchorShadow != null) return anchorShadow;
                anchorShadow = Build("AnchorShadow", 96, 96, (x, y) =>
                {
                    float d = RuneArt.AnchorDistance(x, y);
                    // a is 1 at d = -0.02 and 0 at 0.12 outside. Squaring it gives a soft falloff,
                    // and the result is capped at 55% black.
                    float a = Mathf.Clamp01(1f - (d + 0.02f) / 0.14f);
                    return new Color(0f, 0f, 0f, a * a * 0.55f);
                });
                return anchorShadow;
            }
        }

        public static Sprite Ship
        {
            get
            {
                // The sprite is 256×112, but Build maps both axes to -1..1, so a circle in these
                // coordinates comes out wider than it is tall.
                if (ship != null) return ship;
                ship = Build("PirateShip", 256, 112, (x, y) =>
                {
                    // x: -1 bow ... +1 stern, y: -1..1 top-down port..starboard
                    float half = x < 0.55f ? Mathf.Lerp(0.66f, 0.80f, Mathf.Clamp01((x + 1f) / 0.6f)) : 0.80f * Mathf.Sqrt(Mathf.Clamp01((1f - x) / 0.45f));
                    // The half-width grows from 0.66 at the bow to 0.80 by x = -0.4, holds until
                    // 0.55, then narrows as a square root to 0 at x = 1. The override cuts the
                    // last 0.05 at the bow to a point.
                    if (x < -0.95f) half = 0f;                          // pointed bow
                    // hullMask is positive inside the hull and grows toward the centreline.
                    float hullMask = half - Mathf.Abs(y);
                    Color col = Color.clear;
                    if (hullMask > 0f)
                    {
                        // Plank lines repeat nine times per unit across y, darkening 8% of each
                        // plank.
                        float plank = Mathf.Repeat(y * 9f, 1f);
                        col = ShipWood * (0.85f + 0.2f * Mathf.PerlinNoise(x * 30f, y * 4f)) * (plank < 0.08f ? 0.6f : 1f);
                        // gunwale trim
                        if (hullMask < 0.07f) col = Color.Lerp(Gold * 0.85f, DarkWood, Smooth(0.03f, 0.07f, hullMask));
                        // gun ports
                        if (hullMask > 0.07f && hullMask < 0.14f && Mathf.Repeat(x * 7f, 1f) < 0.3f && x > -0.7f && x < 0.45f)
                            col = new Color(0.06f, 0.05f, 0.05f);
                        // Alpha ramps over 0.02 of hullMask to smooth the hull edge.
                        col.a = Mathf.Clamp01(hullMask / 0.02f);
                    }

                    // Three masts: gold foot, sails
                    float[] mastsX = { -0.55f, -0.05f, 0.42f };
                    // mh divides the x offset from the mast, so it sets how far each sail spreads
                    // along x.
                    float[] heights = { 0.14f, 0.17f, 0.13f };
                    for (int i = 0; i < 3; i++)
                    {
                        float mx = mastsX[i], mh = heights[i];
                        float tx = (x - mx) / mh;
                        // taper shifts each sail toward +x most at the centreline, bowing it.
                        float taper = 0.18f * (1f - y * y);
                        // sail is positive where |tx - taper| < 1/1.4 ≈ 0.71, so each sail spans
                        // about 1.43 × mh in x.
                        float sail = 1f - Mathf.Abs(tx - taper) * 1.4f;
                        if (Mathf.Abs(y) < 0.98f && sail > 0f)
                        {
                            float edge = 0.82f + 0.18f * (1f - Mathf.Abs(y));
                            Color sc = Sail * edge;
                            // Only the middle mast, at -0.05, falls inside this range and gets the
                            // sigil.
                            if (mx > -0.10f && mx < 0f) sc = Color.Lerp(sc, Gold,
                                RuneArt.Anchor((x - mx) / 0.12f, y / 0.4f, 0.06f));   // stitched sigil
                            col = Color.Lerp(col, sc, Mathf.Clamp01(sail / 0.08f));
                            // Sails can reach past the hull outline, so alpha is raised here
                            // rather than left as the hull's.
                            col.a = Mathf.Max(col.a, Mathf.Clamp01(sail / 0.08f));
                        }
                        // The mast foot has radius 0.05 in normalised units, which is about 6.4
                        // pixels across x but 2.8 pixels across y on this 256×112 sprite.
                        if (new Vector2(x - mx, y).magnitude < 0.05f) { col = Color.Lerp(DarkWood, Gold, 0.3f); col.a = 1f; }
                    }

                    // Painted red streamer
                    if (x < -0.05f && x > -0.4f && Mathf.Abs(y - 0.05f * Mathf.Sin(x * 18f)) < 0.04f * (x + 0.4f) / 0.35f)
                    { col = new Color(0.75f, 0.1f, 0.08f); col.a = 1f; }
                    // Pixels outside the hull, sails, mast feet and streamer stay Color.clear.
                    return col;
                });
                return ship;
            }
        }

        // ----------------------------------------------------------------------
        //  Hand-painted pirate ship seen from the side: three masts with square
        //  sails and two jibs, a black flag and red pennants, a hull with a
        //  gun-port band, stern windows and a lantern, each form composited
        //  over the last
        // ----------------------------------------------------------------------

        /// <summary>Pivot height of the keel as a fraction of the side ship texture.</summary>
        public const float SideShipKeel = 0.075f;
        /// <summary>
        /// The broadside texture's layout constants. SideShipHullStart is the stern-most hull u.
        /// SideShipHullEnd is used below both as the bow end of the rigging (a u value) and as the
        /// third mast's top (a v value).
        /// </summary>
        public const float SideShipHullStart = 0.1f;
        public const float SideShipHullEnd = 0.86f;
        /// <summary>
        /// 0.875 equals the texture's 448/512 height-to-width ratio.
        /// </summary>
        public const float SideShipAspect = 0.875f;
        /// <summary>
        /// 0.36 matches the raised stern deck, where SideShipDeckLine reaches 0.27 + 0.09.
        /// </summary>
        public const float SideShipHullTop = 0.36f;

        /// <summary>
        /// Gunwale line of the broadside hull: a level run raised towards both ends.
        /// </summary>
        public static float SideShipDeckLine(float u) =>
            0.27f + 0.09f * Smooth(0.30f, 0.20f, u) + 0.05f * Smooth(0.70f, 0.82f, u);

        /// <summary>
        /// Keel line: lowest at mid-hull, where it sits on <see cref="SideShipKeel"/>,
        /// rising towards both ends.
        /// </summary>
        public static float SideShipKeelLine(float u) =>
            SideShipKeel + 0.055f * Mathf.Pow((u - 0.5f) / 0.38f, 2f);

        /// <summary>
        /// Bow stem line, measured from the keel: a rake that leans forward
        /// towards the deck.
        /// </summary>
        public static float SideShipBowLine(float v, float keel) =>
            0.80f + 0.1f * Mathf.Clamp01((v - keel) / 0.28f);

        /// <summary>Stern line: a slight rake aft of the hull start.</summary>
        public static float SideShipSternLine(float v) =>
            SideShipHullStart + 0.015f * Mathf.Clamp01((v - 0.20f) / 0.16f);

        /// <summary>The hull silhouette test the painter also uses, exposed for the rig layout.</summary>
        public static bool SideShipHullContains(float u, float v)
        {
            // The keel is worked out first because the bow line depends on it.
            float keel = SideShipKeelLine(u);
            // This is the same test SideShipPixel uses for inHull, so rig layout agrees with the
            // painted hull.
            return v > keel && v < SideShipDeckLine(u) && u > SideShipSternLine(v) && u < SideShipBowLine(v, keel);
        }

        /// <summary>
        /// Distance from (px,py) to the segment from (ax,ay) to (bx,by).
        /// </summary>
        static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            // The projection parameter t is clamped to the segment. Max guards the zero-length
            // case, where the result becomes the distance to (ax, ay).
            float dx = bx - ax, dy = by - ay;
            // t is 0 at a and 1 at b, and anything beyond is pinned to the nearest end.
            float t = Mathf.Clamp01((((px - ax) * dx + (py - ay) * dy)) / Mathf.Max(1e-8f, dx * dx + dy * dy));
            float ex = px - (ax + dx * t), ey = py - (ay + dy * t);
            return Mathf.Sqrt(ex * ex + ey * ey);
        }


        /// <summary>Over-composite of (top, alpha a) onto (under, under.a).</summary>
        static Color Over(Color under, Color top, float a)
        {
            // The effective coverage is the requested alpha times the top colour's own alpha.
            a = Mathf.Clamp01(a) * top.a;
            if (a <= 0f) return under;
            // Result alpha follows the over rule. Example: a top white at 0.5 over opaque red
            // gives ua = 1 and an even pink.
            float ua = a + under.a * (1f - a);
            // Both layers transparent gives Color.clear and avoids dividing by zero.
            if (ua <= 0f) return Color.clear;
            // Colours are weighted by coverage and divided back by ua, so the result is a straight
            // (not premultiplied) colour. The alpha channel of this arithmetic is overwritten on
            // the next line.
            Color rgb = (top * a + under * under.a * (1f - a)) / ua;
            rgb.a = ua;
            return rgb;
        }

        public static Sprite SideShip
        {
            get
            {
                // The sprite is 512×448. With pixels-per-unit equal to w, it is one unit wide and
                // 0.875 tall.
                if (sideShip != null) return sideShip;
                const int w = 512, h = 448;
                Color[] px = new Color[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        // 2x2 supersampled for clean rope and sail edges
                        Color acc = Color.clear;
                        // Four samples sit at quarter-pixel offsets inside each pixel.
                        for (int sy = 0; sy < 2; sy++)
                            for (int sx = 0; sx < 2; sx++)
                            {
                                float u = (x + 0.25f + 0.5f * sx) / w, v = (y + 0.25f + 0.5f * sy) / h;
                                Color s = SideShipPixel(u, v);
                                // Samples are premultiplied by alpha so transparent samples do not
                                // pull edge colours toward black.
                                acc += new Color(s.r * s.a, s.g * s.a, s.b * s.a, s.a);
                            }
                        // The average of four samples gives partial alpha along edges.
                        acc /= 4f;
                        // The average is un-premultiplied back to a straight colour; near-zero
                        // alpha becomes clear to avoid the division.
                        px[y * w + x] = acc.a > 0.0001f ? new Color(acc.r / acc.a, acc.g / acc.a, acc.b / acc.a, acc.a) : Color.clear;
                    }
                // The pivot is centred horizontally and sits at SideShipKeel vertically, the
                // keel's lowest point at mid-hull, so placing the sprite puts the keel at its
                // position.
                sideShip = Sprite.Create(MakeTexture("SideShip", w, h, px, TextureWrapMode.Clamp),
                    new Rect(0, 0, w, h), new Vector2(0.5f, SideShipKeel), w,
                    0, SpriteMeshType.FullRect);
                sideShip.name = "SideShip";
                // DontSave keeps the runtime sprite out of scene serialisation.
                sideShip.hideFlags = HideFlags.DontSave;
                return sideShip;
            }
        }

        /// <summary>One sample of the broadside ship; u runs stern to bow, v keel to masthead.</summary>
        private static Color SideShipPixel(float u, float v)
        {
            // Layers are painted back to front: rigging, sails, masts, flags, then hull and foam.
            // Each later Over covers what came before.
            Color col = Color.clear;

            // ---- hull: curved keel, raised ends, raked bow and stern ----
            float keel = SideShipKeelLine(u), deck = SideShipDeckLine(u);
            // The bow line depends on height, so the stem rakes.
            float bow = SideShipBowLine(v, keel);
            float stern = SideShipSternLine(v);
            // inHull uses the same four bounds as SideShipHullContains.
            bool inHull = v > keel && v < deck && u > stern && u < bow;
            // edgeDist is the distance to the nearest of the four hull bounds; it drives the dark
            // outline later on.
            float edgeDist = Mathf.Min(Mathf.Min(v - keel, deck - v), Mathf.Min(u - stern, bow - u));

            // ---- standing rigging: stays from each mast top down to both hull ends ----
            float[] masts = { 0.28f, 0.50f, 0.70f };
            // The third mast's top reuses SideShipHullEnd (0.86) as its height.
            float[] tops = { 0.80f, 0.93f, SideShipHullEnd };
            // beltD starts at MaxValue so the first Min sets it.
            float beltD = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                // Each mast top gets one stay down to (0.11, 0.37) near the stern and one to
                // (0.86, 0.32) near the bow.
                beltD = Mathf.Min(beltD, SegDist(u, v, masts[i], tops[i], 0.11f, 0.37f));
                beltD = Mathf.Min(beltD, SegDist(u, v, masts[i], tops[i], SideShipHullEnd, 0.32f));
            }
            // One extra stay runs from the third mast top out past the bow to (0.98, 0.41).
            beltD = Mathf.Min(beltD, SegDist(u, v, 0.70f, SideShipHullEnd, 0.98f, 0.41f));
            // The rope half-width is 0.0016 with a one-texel edge: coverage is 0.5 exactly at that
            // distance, then multiplied by the colour's 0.85 alpha.
            col = Over(col, new Color(0.12f, 0.09f, 0.07f, 0.85f), Mathf.Clamp01((0.0016f - beltD) / (1f / 512f) + 0.5f));

            // ---- two jibs ahead of the foremast ----
            foreach (var jib in new (float top, float tip)[] { (0.82f, 0.97f), (0.70f, 0.92f) })
            {
                Vector2 ta = new Vector2(0.71f, jib.top);
                // The tip's height follows tip: tip 0.97 gives v = 0.32 + 0.13 × 0.6 = 0.398.
                Vector2 tb = new Vector2(jib.tip, 0.32f + (jib.tip - 0.84f) * 0.6f);
                Vector2 tc = new Vector2(0.72f, 0.36f);
                // The jib brightens toward the bow, over 0.20 of u.
                if (InTri(new Vector2(u, v), ta, tb, tc)) { float g = 0.85f + 0.15f * Mathf.Clamp01((u - 0.72f) / 0.20f); col = Over(col, Sail * g, 1f); }
            }

            // ---- square sails: bellied panels with seams and a bolt rope ----
            foreach (var course in new (float mast, float low, float high, float half)[]
            {
                (0.28f, 0.42f, 0.57f, 0.075f), (0.28f, 0.61f, 0.74f, 0.058f),
                (0.50f, 0.36f, 0.60f, 0.125f), (0.50f, 0.64f, 0.81f, 0.095f), (0.50f, 0.84f, 0.90f, 0.06f),
                (0.70f, 0.36f, 0.55f, 0.10f), (0.70f, 0.59f, 0.76f, 0.08f),
            })
            {
                // The tuple fields are copied to short locals: mast u, bottom v, top v and
                // half-width.
                float sm = course.mast, belt = course.low, tid = course.high, wb = course.half;
                // Rows outside a course's height, plus a small margin for the rope, are skipped.
                if (v < belt - 0.01f || v > tid + 0.012f) continue;
                // t runs from 0 at the foot of the sail to 1 at its head.
                float t = (v - belt) / (tid - belt);
                // The half-width narrows by 12% from foot to head, and bulge adds up to 0.012 at
                // mid-height so the sides curve.
                float edge = wb * (1.08f - 0.12f * t);
                float bulge = 0.012f * Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
                float qx = Mathf.Abs(u - sm) - edge - bulge;
                // The foot of the sail arches, sitting 0.012 higher at the mast than at the
                // leeches.
                float sail = belt + 0.012f * (1f - Mathf.Pow((u - sm) / Mathf.Max(edge, 0.001f), 2f));
                if (qx < 0f && v > sail && v < tid)
                {
                    // side is 0 at the mast and 1 at the edge, and it drives the shading.
                    float side = Mathf.Abs(u - sm) / edge;
                    // Shading falls off toward the sides and slightly toward the top, so the sail
                    // looks bellied.
                    float curve = 0.72f + 0.28f * (1f - side * side) - 0.08f * t;
                    Color sc = Sail * curve;
                    // seam columns
                    if (Mathf.Repeat((u - sm) / (edge * 0.5f) + 10f, 1f) < 0.04f) sc *= 0.9f;
                    // The anchor goes only on the lowest course of the middle mast, the one whose
                    // head is below 0.62.
                    if (Mathf.Approximately(sm, 0.50f) && tid < 0.62f) sc = Color.Lerp(sc, Gold, RuneArt.Anchor((u - sm) / 0.055f, (v - 0.48f) / 0.06285714f, 0.05f));
                    // Coverage antialiases over one texel at the side edges.
                    col = Over(col, sc, Mathf.Clamp01(-qx / (1f / 512f) * 0.7f + 0.5f));
                    // A thin darker rim runs just inside each side edge, within 0.0018, at 35%
                    // strength.
                    col = Over(col, new Color(0.35f, 0.3f, 0.24f), Mathf.Clamp01((0.0018f + qx) / (1f / 512f)) * 0.35f * (qx < 0f ? 1f : 0f));
                }
                // bolt rope along the upper edge
                float ds = SegDist(u, v, sm - wb * 1.02f, tid + 0.004f, sm + wb * 1.02f, tid + 0.004f);
                // A rope is drawn along every course's head, slightly wider than the sail (1.02).
                // It is drawn even when the current sample is outside the sail.
                col = Over(col, DarkWood, Mathf.Clamp01((0.0035f - ds) / (1f / 512f) + 0.5f));
            }

            // ---- masts: three tapering poles ----
            for (int i = 0; i < 3; i++)
            {
                // A mast's half-width tapers from 0.0065 at v 0.30 to 0.0045 at 0.90, and its
                // shading darkens toward its sides. Masts are drawn only between v 0.25 and their
                // top.
                float dy = Mathf.Abs(u - masts[i]), half = 0.0065f - 0.002f * Mathf.Clamp01((v - 0.30f) / 0.6f);
                if (v > 0.25f && v < tops[i])
                    col = Over(col, Color.Lerp(DarkWood, ShipWood, 0.4f) * (1f - 0.4f * dy / half), Mathf.Clamp01((half - dy) / (1f / 512f) + 0.5f));
            }
            // ---- mainmast top ----
            if (Mathf.Abs(u - 0.50f) < 0.022f && v > 0.815f && v < 0.835f) col = Over(col, ShipWood, 1f);

            // ---- gaff over the sails ----
            float ds2 = SegDist(u, v, 0.83f, 0.30f, 0.985f, 0.41f);
            // The gaff runs from (0.83, 0.30) to (0.985, 0.41) with a half-width of 0.005.
            col = Over(col, DarkWood, Mathf.Clamp01((0.005f - ds2) / (1f / 512f) + 0.5f));

            // ---- black flag off the mainmast top with a gold anchor ----
            float uu = (0.50f - u) / 0.11f;                                    // 0 at the mast, 1 at the fly
            // The flag flies toward smaller u. Its band is centred 0.03 above 0.90 with a
            // half-height of 0.03, and a sine wave offsets it along its length.
            float profile = v - 0.90f - 0.012f * Mathf.Sin(uu * 6f);
            if (uu > 0f && uu < 1f && Mathf.Abs(profile - 0.03f) < 0.03f)
            {
                Color flag = new Color(0.06f, 0.06f, 0.07f);
                // The anchor is scaled to the flag's band, and its centre sits halfway along the
                // fly.
                flag = Color.Lerp(flag, Gold, RuneArt.Anchor((uu - 0.50f) / 0.32f, (profile - 0.03f) / 0.027428571f, 0.12f));
                col = Over(col, flag, 1f);
            }
            // red pennants off the other two mast tops
            foreach (var pennant in new (float pos, float start)[] { (0.28f, 0.8f), (0.70f, SideShipHullEnd) })
            {
                // As with the flag, pennants run toward smaller u from their mast.
                float t = (pennant.pos - u) / 0.07f;                           // 0 at the mast, 1 at the tip
                float rv = v - pennant.start - 0.008f * Mathf.Sin(t * 7f);
                // Half-width is 0.012 at the mast and tapers to nothing at the tip.
                if (t > 0f && t < 1f && Mathf.Abs(rv) < 0.012f * (1f - t))
                    col = Over(col, new Color(0.75f, 0.1f, 0.08f), 1f);
            }
            // The hull is painted after masts, sails and stays, so it covers whatever parts of
            // them fall inside its outline.
            if (inHull)
            {
                Color wood = ShipWood * (0.8f + 0.25f * Mathf.PerlinNoise(u * 40f, v * 6f));
                // Seams repeat every 0.022 measured up from the keel line, so they follow the
                // keel's curve.
                if (Mathf.Repeat((v - keel) / 0.022f, 1f) < 0.1f) wood *= 0.62f;   // plank seams
                // The hull is darker near the keel: 0.75 at the keel, rising to 1.10 at 0.20 above
                // it.
                wood *= 0.75f + 0.35f * Mathf.Clamp01((v - keel) / 0.20f);
                // red gun-port band with gold-framed dark ports
                if (v > 0.19f && v < 0.235f && u > 0.26f && u < 0.78f)
                {
                    // The gun-port band covers v 0.19..0.235 and u 0.26..0.78 and replaces the
                    // plank colour there.
                    wood = new Color(0.36f, 0.06f, 0.05f) * (0.9f + 0.15f * Mathf.PerlinNoise(u * 30f, v * 30f));
                    // Ports repeat every 0.065 of u; portV spans -1..1 across 0.2125 ± 0.016.
                    float port = Mathf.Repeat((u - 0.26f) / 0.065f, 1f);
                    float portV = (v - 0.2125f) / 0.016f;
                    // The centre of a port is dark. The ring where |port - 0.5| is 0.15..0.2, or
                    // |portV| is 0.75..1, becomes the gold frame.
                    if (Mathf.Abs(port - 0.5f) < 0.2f && Mathf.Abs(portV) < 1f)
                        wood = Mathf.Abs(port - 0.5f) > 0.15f || Mathf.Abs(portV) > 0.75f ? Gold * 0.85f : new Color(0.04f, 0.03f, 0.03f);
                }
                // The gilt rim brightens away from the deck line: 0.75 at the deck, 1.05 at 0.012
                // below it.
                if (deck - v < 0.012f) wood = Gold * (0.75f + 0.30f * Mathf.Clamp01((deck - v) / 0.012f));  // gilt rim
                // A gold line at v 0.30 runs only over the raised stern section, u < 0.30.
                if (Mathf.Abs(v - 0.30f) < 0.005f && u < 0.30f) wood = Gold * 0.8f;
                // lit stern cabin windows
                if (u > 0.13f && u < 0.27f && v > 0.315f && v < 0.345f)
                {
                    // Panes repeat every 0.035 of u; the middle 60% of each is lit glass and the
                    // rest gold frame.
                    float pane = Mathf.Repeat((u - 0.13f) / 0.035f, 1f);
                    wood = pane > 0.2f && pane < 0.8f ? new Color(1f, 0.82f, 0.45f) : Gold * 0.7f;
                }
                // Within 0.006 of any hull bound the wood darkens by up to 70%, outlining the
                // hull.
                wood = Color.Lerp(wood, new Color(0.05f, 0.03f, 0.02f), Mathf.Clamp01(1f - edgeDist / 0.006f) * 0.7f);
                col = Over(col, wood, 1f);
            }

            // bulwark slots above the deck and a gold cap rail
            if (v > deck && v < deck + 0.022f && u > stern && u < bow - 0.02f
                && Mathf.Repeat(u / 0.018f, 1f) < 0.25f) col = Over(col, DarkWood, 1f);
            if (Mathf.Abs(v - (deck + 0.022f)) < 0.003f && u > stern && u < bow - 0.02f) col = Over(col, Gold * 0.8f, 1f);

            // stern lantern
            float gm = new Vector2(u - 0.11f, (v - 0.415f) * 448f / 512f).magnitude;
            // v is scaled by 448/512 so the lantern is round in pixels. The core has a 0.009
            // radius with a one-texel edge.
            col = Over(col, new Color(1f, 0.85f, 0.45f), Mathf.Clamp01((0.009f - gm) / (1f / 512f) + 0.5f));
            // The halo reaches 0.03 and uses a half-alpha colour, so Over's coverage is halved
            // again.
            col = Over(col, new Color(1f, 0.75f, 0.35f, 0.5f), Mathf.Clamp01(1f - gm / 0.03f) * 0.6f);

            // foam along the waterline
            if (u > stern - 0.03f && u < bow + 0.04f)
            {
                // The foam band sits just above the keel line, half-width 0.018, and reaches 0.03
                // past the stern and 0.04 past the bow.
                float cw = Mathf.Abs(v - keel - 0.004f);
                float fm = Mathf.Clamp01(1f - cw / 0.018f) * (0.55f + 0.45f * Mathf.PerlinNoise(u * 60f, v * 30f));
                col = Over(col, new Color(0.95f, 0.97f, 0.98f), fm * 0.85f);
            }
            // Samples that no layer covered stay Color.clear.
            return col;
        }

        /// <summary>
        /// Edge-sign test: p is inside when the three edge functions do not disagree in sign, which
        /// works for either winding and counts points on an edge as inside.
        /// </summary>
        private static bool InTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            // A zero value counts as neither sign, so an edge point cannot make neg and pos both
            // true.
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        public static Sprite TableShip
        {
            get
            {
                // This is a second top-down ship, 256×96, with a rounded bow instead of Ship's
                // pointed one.
                if (tableShip != null) return tableShip;
                // As with Ship, Build maps both axes to -1..1 on a non-square sprite.
                tableShip = Build("TableShip", 256, 96, (x, y) =>
                {
                    // hull mask: rounded bow, cut-off stern (x>0.55)
                    float sx = Mathf.Clamp(x, -0.66f, 0.66f);
                    // Clamping x to ±0.66 makes the hull a stadium whose ends have radius 0.34 in
                    // x. Dividing y by 0.907 sets its half-width, so hull is 1 on the centreline
                    // and 0 at the rim.
                    float hx = (x - sx) / 0.34f, hy = y / 0.907f;
                    float hull = 1f - Mathf.Sqrt(hx * hx + hy * hy);
                    // Past x = 0.55 a wedge cuts the stern off flat.
                    if (x > 0.55f) hull = Mathf.Min(hull, 1f - Mathf.Abs(y) / 0.907f - (x - 0.55f) * 1.1f);
                    // Sails and masts are drawn only inside the hull, unlike Ship, whose sails can
                    // spill past it.
                    if (hull <= 0f) return Color.clear;
                    // Like Ship's hullMask, depth runs from 0 at the rim to 1 on the centreline.
                    float depth = hull;                       // 0 at rim
                    Color col = ShipWood * (0.85f + 0.2f * Mathf.PerlinNoise(x * 30f, y * 4f));
                    // Plank lines repeat eight times per unit across y.
                    if (Mathf.Repeat(y * 8f, 1f) < 0.08f) col *= 0.6f;     // plank lines
                    // The rim band covers the outer 0.12 of depth, gold at the edge fading to dark
                    // wood.
                    if (depth < 0.12f) col = Color.Lerp(Gold * 0.9f, DarkWood, Smooth(0.05f, 0.12f, depth));
                    // Gun ports sit in the band just inside the rim, at depth 0.12..0.20.
                    if (depth > 0.12f && depth < 0.20f && Mathf.Repeat(x * 7f, 1f) < 0.3f && x > -0.60f && x < 0.45f)
                        col = new Color(0.06f, 0.05f, 0.05f);          // gun ports
                    // masts + sails: gold-foot, white square sails with a gold sigil
                    foreach (var m in new[] { (-0.50f, 0.10f), (-0.02f, 0.12f), (0.42f, 0.09f) })
                    {
                        // Each tuple holds a mast's x and its sail spread.
                        float mx = m.Item1, mh = m.Item2;
                        float tx = (x - mx) / mh;
                        // The sail fades to nothing as |y| nears 0.78, over a 0.15 band.
                        float sail = (1f - Mathf.Abs(tx - 0.15f * (1f - y * y))) * Smooth(0f, 0.15f, 0.78002f - Mathf.Abs(y));
                        if (sail > 0f)
                        {
                            Color sc = Sail * (0.8f + 0.2f * (1f - Mathf.Abs(y)));
                            // Only the middle mast gets the gold anchor.
                            if (mx > -0.10f && mx < 0.10f) sc = Color.Lerp(sc, Gold, RuneArt.Anchor((x - mx) / 0.10f, y / 0.45f, 0.06f));
                            col = Color.Lerp(col, sc, Mathf.Clamp01(sail / 0.10f));
                        }
                        // The mast foot disc has a 0.06 radius and is stretched by the sprite's
                        // aspect like Ship's.
                        if (new Vector2(x - mx, y).magnitude < 0.06f) col = Color.Lerp(DarkWood, Gold, 0.3f);
                    }
                    // red streamer
                    if (x < -0.05f && x > -0.38f && Mathf.Abs(y - 0.05f * Mathf.Sin(x * 18f)) < 0.05f * (x + 0.38f) / 0.33f)
                        col = new Color(0.75f, 0.1f, 0.08f);
                    // Alpha follows the hull distance over 0.03, so sails and streamer share the
                    // hull's soft edge.
                    col.a = Mathf.Clamp01(hull / 0.03f);
                    return col;
                });
                return tableShip;
            }
        }

        public static Sprite Wake
        {
            get
            {
                // The wake is white foam whose shape is carried entirely by alpha.
                if (wake != null) return wake;
                wake = Build("ShipWake", 192, 96, (x, y) =>
                {
                    // along: 0 at the left edge .. 1 at the right; the vee narrows and brightens with it
                    float along = (x + 1f) * 0.5f;
                    // The vee's half-width narrows from 0.95 on the left to 0.15 on the right.
                    float half = Mathf.Lerp(0.95f, 0.15f, along);
                    // dVee is the distance to the two arms, which sit at 90% of the half-width.
                    float dVee = Mathf.Abs(Mathf.Abs(y) - half * 0.9f);
                    // The arms brighten with the square of along, and the fill between them adds
                    // up to 0.25. At the right edge, a point on an arm scores just over 1 and
                    // clamps.
                    float foam = Mathf.Clamp01(1f - dVee / 0.12f) * along * along + Mathf.Clamp01(1f - Mathf.Abs(y) / half) * 0.25f * along;
                    float fx = 0.7f + 0.3f * Mathf.PerlinNoise(x * 12f, y * 12f);
                    // Noise varies the foam between 70% and 100%.
                    return new Color(0.95f, 0.98f, 1f, Mathf.Clamp01(foam * fx));
                });
                return wake;
            }
        }

        public static Sprite Boom
        {
            get
            {
                // The boom is a strip of logs with bollards on it.
                if (boom != null) return boom;
                // The 192×40 sprite is mapped to -1..1 on both axes.
                boom = Build("ShipBoom", 192, 40, (x, y) =>
                {
                    Color col = Color.clear;
                    // log boom along the middle
                    float lat = Mathf.Abs(y) / 0.22f;
                    if (lat < 1f)
                    {
                        // Diagonal stripes repeat 24 times per unit of x, and the sine shades each
                        // stripe like a rounded log.
                        float ch = Mathf.Repeat(x * 24f + y * 3f, 1f);
                        col = new Color(0.62f, 0.48f, 0.30f) * (0.6f + 0.4f * Mathf.Sin(ch * Mathf.PI));
                        // Alpha fades over the outer 20% of the band's half-width.
                        col.a = Mathf.Clamp01((1f - lat) / 0.2f);
                    }
                    // three bollards with a brass band
                    foreach (float bx in new[] { -0.72f, 0f, 0.72f })
                    {
                        // Each bollard is a box 0.16 wide in x with a parabolic falloff in y; r is
                        // positive inside.
                        float da = Mathf.Abs(x - bx) / 0.16f, db = Mathf.Abs(y) / 0.9f;
                        float r = 1f - Mathf.Max(da, db * db);
                        if (r > 0f)
                        {
                            Color cb = Color.Lerp(new Color(0.30f, 0.17f, 0.08f), new Color(0.55f, 0.35f, 0.18f), 1f - da);
                            // A brass band wraps each bollard at |y| 0.45..0.6.
                            if (Mathf.Abs(y) > 0.45f && Mathf.Abs(y) < 0.6f) cb = Brass * 0.8f;
                            col = Color.Lerp(col, cb, Mathf.Clamp01(r / 0.08f));
                            // Alpha is raised to the bollard's coverage because bollards reach
                            // beyond the log band.
                            col.a = Mathf.Max(col.a, Mathf.Clamp01(r / 0.08f));
                        }
                    }
                    return col;
                });
                return boom;
            }
        }

        public static Sprite Palm
        {
            get
            {
                // The palm is seen from above: fronds radiate from a trunk disc.
                if (palm != null) return palm;
                palm = Build("Palm", 160, 160, (x, y) =>
                {
                    float r = Mathf.Sqrt(x * x + y * y);
                    // nine curved fronds, each split along its midrib
                    float ang = Mathf.Repeat(Mathf.Atan2(y, x) / (Mathf.PI * 2f) * 9f + 0.5f, 1f) - 0.5f;
                    // The frond centre drifts with radius, which curves each frond.
                    float center = 0.12f * r;
                    // A frond is widest at mid-radius (the sine) and never narrower than 0.02.
                    float band = 0.22f * Mathf.Sin(Mathf.Clamp01(r) * Mathf.PI) + 0.02f - Mathf.Abs(ang - center) * 0.9f;
                    Color col = Color.clear;
                    if (r < 0.98f && band > 0f)
                    {
                        // The midrib, within 0.015 of the frond centre, is darker so the frond
                        // looks split.
                        float fx = Mathf.Abs(ang - center) < 0.015f ? 0.7f : 1f;   // split
                        // Leaflet banding darkens a quarter of each step along the frond.
                        float lf = Mathf.Repeat(r * 18f + Mathf.Abs(ang) * 6f, 1f) < 0.25f ? 0.82f : 1f;
                        col = Color.Lerp(new Color(0.12f, 0.32f, 0.12f), new Color(0.35f, 0.58f, 0.20f), 1f - r) * fx * lf;
                        // A fixed 12% warm blend stands in for sunlight.
                        col = Color.Lerp(col, new Color(0.85f, 0.55f, 0.25f), 0.12f);  // sun
                        // Alpha softens both the frond sides and the outer tip at radius 0.98.
                        col.a = Mathf.Clamp01(band / 0.03f) * Mathf.Clamp01((0.98f - r) / 0.05f);
                    }
                    // The trunk top is an opaque disc of radius 0.12 drawn over the frond bases.
                    if (r < 0.12f) { col = new Color(0.35f, 0.24f, 0.12f) * (0.8f + 0.4f * (1f - r / 0.12f)); col.a = 1f; }
                    return col;
                });
                return palm;
            }
        }

        public static Sprite Barrel
        {
            get
            {
                // The barrel is a round top view: staves, an iron hoop and a dark rim.
                if (barrel != null) return barrel;
                barrel = Build("Barrel", 96, 96, (x, y) =>
                {
                    // Everything outside the unit disc is transparent.
                    float d = Mathf.Sqrt(x * x + y * y);
                    if (d > 1f) return Color.clear;
                    Color col = new Color(0.48f, 0.30f, 0.16f) * (0.8f + 0.2f * Mathf.PerlinNoise(x * 8f, y * 30f));
                    // Stave lines repeat four times per unit of x and stop at the hoop.
                    if (Mathf.Repeat(x * 4f, 1f) < 0.06f && d < 0.78f) col *= 0.6f;   // staves
                    // The hoop is the ring at radius 0.78..0.90.
                    if (d > 0.78f && d < 0.90f) col = Iron * 1.4f;           // hoops
                    // Outside the hoop the rim is darker.
                    if (d > 0.90f) col *= 0.65f;
                    // Alpha fades over the last 0.04 of radius.
                    col.a = Mathf.Clamp01((1f - d) / 0.04f);
                    return col;
                });
                return barrel;
            }
        }

        public static Sprite Chest
        {
            get
            {
                // The chest has a lid over a body filled with coins.
                if (chest != null) return chest;
                // The 128×112 sprite is mapped to -1..1 on both axes.
                chest = Build("Chest", 128, 112, (x, y) =>
                {
                    Color col = Color.clear;
                    // The body spans y -0.85..0.25 and the lid 0.25..0.85; the >= puts the shared
                    // row in the lid.
                    bool body = Mathf.Abs(x) < 0.85f && y > -0.85f && y < 0.25f;
                    bool lid = Mathf.Abs(x) < 0.85f && y >= 0.25f && y < 0.85f;
                    if (lid) col = new Color(0.35f, 0.20f, 0.10f) * (0.85f + 0.15f * Mathf.PerlinNoise(x * 6f, y * 20f));
                    if (body)
                    {
                        col = new Color(0.44f, 0.26f, 0.13f);
                        // gold coin grid
                        float cx = Mathf.Repeat(x * 6f, 1f) - 0.5f, cy = Mathf.Repeat(y * 6f + Mathf.Floor(x * 6f) * 0.5f, 1f) - 0.5f;
                        // Coins are drawn in an inset area. Each coin is brightest at its cell
                        // centre: 0.75 + 0.45 × 0.45 × 2 ≈ 1.16.
                        if (Mathf.Abs(x) < 0.72f && y > -0.72f && y < 0.18f)
                            col = Gold * (0.75f + 0.45f * Mathf.Clamp01(0.45f - Mathf.Sqrt(cx * cx + cy * cy)) * 2f);
                    }
                    if (body || lid)
                    {
                        // Brass covers the bands at |x| ≈ 0.55, the sides beyond 0.78 and the hasp
                        // line at y 0.25, overriding coins and lid.
                        if (Mathf.Abs(Mathf.Abs(x) - 0.55f) < 0.06f || Mathf.Abs(x) > 0.78f || Mathf.Abs(y - 0.25f) < 0.05f)
                            col = Brass * 0.9f;                  // brass bands + hasp
                    }
                    // Body and lid come out opaque; everything else stays clear.
                    if (body || lid) col.a = 1f;
                    return col;
                });
                return chest;
            }
        }

        public static Sprite Glint
        {
            get
            {
                // The glint is a small sparkle: a soft halo plus a four-arm cross.
                if (glint != null) return glint;
                glint = Build("Glint", 32, 32, (x, y) =>
                {
                    // d is the distance from the sprite centre.
                    float d = Mathf.Sqrt(x * x + y * y);
                    // star cross + soft halo
                    float cross = Mathf.Clamp01(1f - Mathf.Min(Mathf.Abs(x), Mathf.Abs(y)) / 0.08f) * Mathf.Clamp01(1f - d);
                    // Alpha is the larger of the halo (radius 0.35) and the cross (arm half-width
                    // 0.08, fading to the sprite edge) at 80%.
                    float a = Mathf.Max(Mathf.Clamp01(1f - d / 0.35f), cross * 0.8f);
                    return new Color(1f, 0.92f, 0.7f, a);
                });
                return glint;
            }
        }

        public static Sprite Gull
        {
            get
            {
                // The gull is a small V-shaped silhouette.
                if (gull != null) return gull;
                gull = Build("Gull", 64, 32, (x, y) =>
                {
                    // A gull in flight: two thin wings swept up from the centre,
                    // with dark wingtips
                    float curve = Mathf.Abs(y - 0.6f * Mathf.Abs(x) + 0.2f);
                    // curve is the vertical distance to the V line y = 0.6|x| - 0.2. Points within
                    // 0.16 of it and inside |x| < 0.95 are wing.
                    if (curve > 0.16f || Mathf.Abs(x) > 0.95f) return Color.clear;
                    // Wingtips beyond |x| 0.7 are dark grey.
                    Color col = Mathf.Abs(x) > 0.7f ? new Color(0.20f, 0.20f, 0.22f) : new Color(0.96f, 0.95f, 0.92f);
                    // Alpha fades over the outer 0.05 of the wing's thickness.
                    col.a = Mathf.Clamp01((0.16f - curve) / 0.05f);
                    return col;
                });
                return gull;
            }
        }

        // ----------------------------------------------------------------------
        //  Low-level helpers
        // ----------------------------------------------------------------------

        private static Texture2D MakeTexture(string name, int w, int h, Color[] px, TextureWrapMode wrap)
        {
            // RGBA32 with mipmaps and bilinear filtering; DontSave keeps these runtime textures
            // out of scene saving.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name, wrapMode = wrap, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            // px must hold exactly w × h colours in bottom-up row order.
            t.SetPixels(px);
            // Apply(true, true) builds the mip chain and then makes the texture non-readable,
            // dropping its CPU copy, so its pixels cannot be read back afterwards.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Build samples f at each pixel centre mapped to -1..1 on both axes, whatever the aspect.
        /// Pixels-per-unit is the longer side, so that side spans one world unit; Ship's 256×112
        /// comes out 1 × 0.4375.
        /// </summary>
        private static Sprite Build(string name, int w, int h, Func<float, float, Color> f)
        {
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = f((x + 0.5f) / w * 2f - 1f, (y + 0.5f) / h * 2f - 1f);
            // The pivot is the sprite centre, and FullRect keeps a plain quad mesh.
            var s = Sprite.Create(MakeTexture(name, w, h, px, TextureWrapMode.Clamp), new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), Mathf.Max(w, h), 0, SpriteMeshType.FullRect);
            s.name = name;
            s.hideFlags = HideFlags.DontSave;
            return s;
        }

        /// <summary>
        /// BuildSliced passes f pixel-centre coordinates (0.5 to size - 0.5) rather than normalised
        /// ones. Pixels-per-unit equals size, so the sprite is one unit square.
        /// </summary>
        private static Sprite BuildSliced(string name, int size, int border, Func<float, float, Color> f)
        {
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    px[y * size + x] = f(x + 0.5f, y + 0.5f);
            // The same border value is given for all four sides (left, bottom, right, top), so
            // every corner piece is border pixels square.
            var s = Sprite.Create(MakeTexture(name, size, size, px, TextureWrapMode.Clamp), new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            s.name = name;
            s.hideFlags = HideFlags.DontSave;
            return s;
        }
    }
}
