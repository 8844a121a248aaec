/*
 * Paints, in code, the artwork that surrounds a story portrait: a nine-sliced moulded frame, a
 * crest that sits over it, a clasp, a backdrop texture for each frame style, and one shared
 * sparkle. The public getters and the *For switches build a piece the first time it is asked for
 * and keep it in a static field. Each sprite builder samples small shape functions (Moulding,
 * Rosette, SheriffStar, StarOrb and the others) at nine points per pixel, stacks their layers with
 * Over, averages them with premultiplied alpha, and passes the pixels to MakeSprite. The backdrop
 * builders fill mipmapped textures directly, one sample per pixel. ResetStatics clears the cached
 * references it names when a play session starts.
 */
using System;
using UnityEngine;
using ElteRel.Core;

namespace ElteRel.UI.Story
{
    // Story portrait artwork generated in code: a nine-sliced frame, the
    // crest set over it, the clasp and the backdrop behind the portrait,
    // one set per frame style. Each piece is built once and cached.
    public static class StoryFrameArt
    {
        // The frame is a single 256px sprite, sliced at a 76px border.
        const int Size = 256;
        /// <summary>
        /// 76 is also the depth at which Moulding returns Color.clear, so each sliced border holds
        /// the whole moulding and its inner shadow. The 104-pixel middle of the 256-pixel sprite
        /// (256 - 2 * 76) is transparent and is the only part that stretches.
        /// </summary>
        const int Border = 76;
        /// <summary>
        /// A float copy of the slice border for other code. BuildCrown also uses it as the height
        /// of its middle point.
        /// </summary>
        public const float BorderPixels = Border;

        /// <summary>
        /// Cached sprites, filled by the getters and switches below. Because the getters use
        /// Unity's object truth test, a field that is null or holds a destroyed object is rebuilt
        /// on the next request.
        /// </summary>
        static Sprite frame, crown, clasp, wFrame, wCrest, wClasp, sparkle;
        static Sprite fFrame, fCrest, fClasp, sFrame, sCrest, sClasp;
        static Sprite nFrame, nCrest;
        /// <summary>
        /// Backdrops stay as plain mipmapped textures rather than sprites. They are returned as
        /// Texture2D and have no slicing border.
        /// </summary>
        static Texture2D backdrop, wBackdrop, fBackdrop, sBackdrop, nBackdrop;

        // Brushed steel moulding: graphite in shadow, cold silver on the strokes.
        static Color Silver(float shade)
        {
            // A three-stop ramp with its split at 0.6, so the dark half gets more of the range.
            // For example, shade 0.3 lands halfway between SilverDark and SilverMid, and 0.8
            // halfway between SilverMid and SilverLight. Values outside 0 to 1 are clamped first.
            shade = Mathf.Clamp01(shade);
            return shade < 0.6f ? Color.Lerp(SilverDark, SilverMid, shade / 0.6f)
                                : Color.Lerp(SilverMid, SilverLight, (shade - 0.6f) / 0.4f);
        }

        // Tarnished brass: dark in the moulding shadows, unpolished on the
        // flats, a little highlight where the light catches.
        static Color Brass(float shade)
        {
            // Uses the same split and signature as Silver and Gold, so Moulding and BuildClasp can
            // pick any of the three as their metal delegate.
            shade = Mathf.Clamp01(shade);
            return shade < 0.6f ? Color.Lerp(BrassDark, BrassMid, shade / 0.6f)
                                : Color.Lerp(BrassMid, BrassLight, (shade - 0.6f) / 0.4f);
        }

        /// <summary>
        /// Unity's implicit bool on the field is false for null and for a destroyed object. Either
        /// way the assignment inside the conditional builds the sprite again and stores it.
        /// </summary>
        public static Sprite Frame { get { return frame ? frame : frame = BuildFrame(); } }
        public static Sprite Crown { get { return crown ? crown : crown = BuildCrown(); } }
        public static Sprite Clasp { get { return clasp ? clasp : clasp = BuildClasp(); } }
        public static Texture2D Backdrop { get { return backdrop ? backdrop : backdrop = BuildBackdrop(); } }

        /// <summary>
        /// Nautical passes frontier as well as nauticalFrame. Its moulding therefore uses the brass
        /// metal, the leather well and the frontier fillet accent, while its panel colour, panel
        /// motif and corner ornament come from nauticalFrame.
        /// </summary>
        public static Sprite FrameFor(ElteRel.Story.PortraitFrameStyle style)
        {
            switch (style)
            {
            case ElteRel.Story.PortraitFrameStyle.Nautical: return nFrame ? nFrame : nFrame = BuildFrame(false, frontier: true, nauticalFrame: true);
            case ElteRel.Story.PortraitFrameStyle.Shadow: return sFrame ? sFrame : sFrame = BuildFrame(false, shadow: true);
            case ElteRel.Story.PortraitFrameStyle.Frontier: return fFrame ? fFrame : fFrame = BuildFrame(false, frontier: true);
            case ElteRel.Story.PortraitFrameStyle.Wizard: return wFrame ? wFrame : wFrame = BuildFrame(true);
            // Any style not listed, including the default one, falls through to the shared cached
            // Frame.
            default: return Frame;
            }
        }
        // The ornament over the frame.
        public static Sprite CrownFor(ElteRel.Story.PortraitFrameStyle style)
        {
            switch (style)
            {
            case ElteRel.Story.PortraitFrameStyle.Nautical: return nCrest ? nCrest : nCrest = BuildAnchorCrest();
            case ElteRel.Story.PortraitFrameStyle.Shadow: return sCrest ? sCrest : sCrest = BuildMoonCrest();
            // The Frontier crest is the badge, a large sheriff's star on a leather band.
            case ElteRel.Story.PortraitFrameStyle.Frontier: return fCrest ? fCrest : fCrest = BuildBadge();
            case ElteRel.Story.PortraitFrameStyle.Wizard: return wCrest ? wCrest : wCrest = BuildCrest();
            default: return Crown;
            }
        }
        public static Sprite ClaspFor(ElteRel.Story.PortraitFrameStyle style)
        {
            switch (style)
            {
            // Nautical and Frontier both store into fClasp and build it with the same frontier
            // arguments. Whichever style asks first builds the brass clasp, and the other receives
            // the same sprite.
            case ElteRel.Story.PortraitFrameStyle.Nautical: return fClasp ? fClasp : fClasp = BuildClasp(false, frontier: true);
            case ElteRel.Story.PortraitFrameStyle.Shadow: return sClasp ? sClasp : sClasp = BuildClasp(false, shadow: true);
            case ElteRel.Story.PortraitFrameStyle.Frontier: return fClasp ? fClasp : fClasp = BuildClasp(false, frontier: true);
            case ElteRel.Story.PortraitFrameStyle.Wizard: return wClasp ? wClasp : wClasp = BuildClasp(true);
            default: return Clasp;
            }
        }
        /// <summary>
        /// Each style has its own backdrop cache, so this switch only ever builds the style that is
        /// asked for.
        /// </summary>
        public static Texture2D BackdropFor(ElteRel.Story.PortraitFrameStyle style)
        {
            switch (style)
            {
            case ElteRel.Story.PortraitFrameStyle.Nautical: return nBackdrop ? nBackdrop : nBackdrop = BuildSeaBackdrop();
            case ElteRel.Story.PortraitFrameStyle.Shadow: return sBackdrop ? sBackdrop : sBackdrop = BuildMoonlitBackdrop();
            case ElteRel.Story.PortraitFrameStyle.Frontier: return fBackdrop ? fBackdrop : fBackdrop = BuildSunsetBackdrop();
            case ElteRel.Story.PortraitFrameStyle.Wizard: return wBackdrop ? wBackdrop : wBackdrop = BuildNightBackdrop();
            default: return Backdrop;
            }
        }

        /// <summary>
        /// Unlike the frame pieces, the sparkle does not depend on the style.
        /// </summary>
        public static Sprite Sparkle { get { return sparkle ? sparkle : sparkle = BuildSparkle(); } }

        /// <summary>
        /// The gold ramp used by the default and Wizard mouldings and their ornaments. It has the
        /// same 0.6 split as Silver.
        /// </summary>
        static Color Gold(float shade)
        {
            shade = Mathf.Clamp01(shade);
            return shade < 0.6f ? Color.Lerp(GoldDark, GoldMid, shade / 0.6f)
                                : Color.Lerp(GoldMid, GoldLight, (shade - 0.6f) / 0.4f);
        }

        static readonly Color SilverDark = new Color(0.16f, 0.17f, 0.19f);
        static readonly Color SilverMid = new Color(0.50f, 0.52f, 0.57f);
        static readonly Color SilverLight = new Color(0.92f, 0.94f, 0.98f);

        static readonly Color NightInk = new Color(0.020f, 0.025f, 0.040f);
        static readonly Color NightNavy = new Color(0.05f, 0.09f, 0.22f);

        static readonly Color Leather = new Color(0.16f, 0.08f, 0.035f);
        static readonly Color Oxblood = new Color(0.40f, 0.07f, 0.06f);
        static readonly Color BrassDark = new Color(0.33f, 0.20f, 0.08f);
        static readonly Color BrassMid = new Color(0.70f, 0.50f, 0.24f);
        static readonly Color BrassLight = new Color(0.96f, 0.84f, 0.56f);

        static readonly Color Violet = new Color(0.32f, 0.14f, 0.50f);
        static readonly Color VioletDeep = new Color(0.09f, 0.04f, 0.14f);
        /// <summary>
        /// The light direction in pixel space, pointing up and to the left, with y growing upward
        /// because pixel rows start at the bottom. (-0.6, 0.8) already has length 1, so normalizing
        /// leaves it unchanged. Faces that point towards it come out brighter.
        /// </summary>
        static readonly Vector2 Light = new Vector2(-0.6f, 0.8f).normalized;

        static readonly Color GoldDark = new Color(0.45f, 0.29f, 0.07f);
        static readonly Color GoldMid = new Color(0.86f, 0.64f, 0.24f);
        static readonly Color GoldLight = new Color(1f, 0.90f, 0.58f);

        // The moulding profile by distance d from the outer edge and
        // position t along it: dark well, metal bead, broad moulded band,
        // a glinting fillet, the inner panel carrying the style's
        // signature motifs, a final bead and a soft inner shadow.
        static Color Moulding(float d, float t, Vector2 side, bool wizard = false, bool frontier = false, bool shadow = false, bool nauticalFrame = false)
        {
            // side points inward from the nearest edge, so -side points outward. lit comes out as
            // 0.6 on the left edge, 0.8 on the top, -0.6 on the right and -0.8 on the bottom.
            var lit = Vector2.Dot(-side, Light);
            // The first true flag picks the colour. The nautical frame also passes frontier, so it
            // gets Leather here.
            var well = wizard ? VioletDeep : frontier ? Leather : shadow ? NightInk : Ebony;
            System.Func<float, Color> metal = frontier ? Brass : shadow ? Silver : Gold;
            Color fill;

            // The bands by depth d in pixels: well 0-5, bead 5-10, broad band 10-32, groove 32-34,
            // fillet 34-40, well 40-44, panel 44-58, bead 58-61, and a translucent shadow 61-76.
            if (d < 5f)
            {
                var u = d / 5f;
                // The sine peaks in the middle of the 5-pixel well. The scale runs from 0.7 at the
                // rim up to 1.8 at the centre of a fully lit edge.
                fill = well * (0.7f + 1.1f * Mathf.Sin(u * Mathf.PI) * (0.5f + 0.5f * lit));
            }
            else if (d < 10f)
            {
                var u = (d - 5f) / 5f;
                // The sine rounds the bead and the cosine term adds lit only on the outer half and
                // subtracts it on the inner half. At d = 5 on the top edge the shade is 0.35 + 0 +
                // 0.3 * 0.8 = 0.59.
                fill = metal(0.35f + 0.55f * Mathf.Sin(u * Mathf.PI)
                               + 0.30f * Mathf.Cos(u * Mathf.PI) * lit);
            }
            else if (d < 32f)
            {
                var u = (d - 10f) / 22f;
                // The cosine makes both ends of the band bright and the middle dark, and the -lit
                // term darkens the middle of lit edges. At u = 0.5 on the top edge the surface is
                // 0.23 - 0.256, about -0.03, which clamps to the dark stop. On the bottom edge it
                // is 0.23 + 0.256, about 0.49.
                var surface = 0.42f + 0.19f * Mathf.Cos(u * Mathf.PI * 2f)
                                    + 0.32f * Mathf.Sin(u * Mathf.PI) * -lit;
                // A slow ripple along the edge with a period of 7 pixels. The Sin(u) factor fades
                // it to zero at both rims of the band.
                var wave = 0.06f * Mathf.Cos(t * Mathf.PI * 2f / 7f) * Mathf.Sin(u * Mathf.PI);
                // Perlin noise adds up to about 0.08 of grain. It varies faster across the band
                // than along it.
                var grain = Mathf.PerlinNoise(t * 0.08f, d * 0.2f) * 0.08f;
                fill = metal(surface + wave + grain);
            }
            else if (d < 34f)
            {
                // A thin dark groove two pixels wide, set at 1.2 times the well colour.
                fill = well * 1.2f;
            }
            else if (d < 40f)
            {
                var u = (d - 34f) / 6f;
                // (t + 1.1 d) / 6 makes diagonal glint stripes with a 6-pixel period that lean
                // with depth. The second Sin(u) fades them out at both rims of the fillet.
                var repeat = Mathf.Repeat((t + d * 1.1f) / 6f, 1f);
                var glint = Mathf.Sin(repeat * Mathf.PI);
                fill = metal(0.30f + 0.6f * glint * Mathf.Sin(u * Mathf.PI) + 0.15f * lit);

                // Alternating stretches of the fillet take the style's accent colour.
                if (wizard && Mathf.Repeat((t + d * 1.1f) / 12f, 1f) > 0.5f)
                    fill = Color.Lerp(fill, Violet * 1.6f, 0.55f);
                // Uses the same diagonal coordinate with a period of 12, so half of each 12-pixel
                // stretch takes the accent. Nautical frames pass frontier, so they take the
                // leather accent as well.
                if (frontier && Mathf.Repeat((t + d * 1.1f) / 12f, 1f) > 0.5f)
                    fill = Color.Lerp(fill, Leather * 2.6f, 0.7f);
                if (shadow && Mathf.Repeat((t + d * 1.1f) / 12f, 1f) > 0.5f)
                    fill = Color.Lerp(fill, NightNavy * 1.8f, 0.6f);
            }
            else if (d < 44f)
            {
                // The well colour rises from 0.9 at d = 40 to 1.3 at d = 42 and falls back to 0.9
                // at d = 44.
                fill = well * (0.9f + 0.4f * Mathf.Sin((d - 40f) / 4f * Mathf.PI));
            }
            else if (d < 58f)
            {
                // Inner panel with the style's repeating motif.
                var u = (d - 44f) / 14f;
                // A noise factor of about 0.9 to 1 that mottles the panel.
                var id = 0.9f + 0.1f * Mathf.PerlinNoise(t * 0.35f, d * 0.35f);
                // nauticalFrame is tested before frontier because nautical frames also pass
                // frontier. The SmoothStep term darkens the panel toward the outer side, from 0.55
                // at d = 44 to full strength at d = 58.
                fill = (wizard ? Violet : nauticalFrame ? NightNavy * 1.5f : frontier ? Oxblood : shadow ? NightNavy * 1.3f : ElteRel.Progression.ItemCatalog.ClassicGreen) * 0.72f * id * Mathf.Lerp(0.55f, 1f, Mathf.SmoothStep(0f, 1f, u));
                if (shadow)
                {
                    // A row of thin silver arcs.
                    var arcX = Mathf.Repeat(t, 11f) - 5.5f;
                    // Arc centres sit every 11 px along the edge at d = 47 with radius 5. Only the
                    // half with arcY > 0, the half further in from the outer edge, is drawn, with a
                    // stroke 0.7 px either side of the circle.
                    var arcY = d - 47f;
                    var fromArc = Mathf.Abs(Mathf.Sqrt(arcX * arcX + arcY * arcY) - 5f);
                    if (fromArc < 0.7f && arcY > 0f)
                        fill = Color.Lerp(fill, Silver(0.75f), 0.6f * (1f - fromArc / 0.7f));
                }
                // The else-if keeps nautical frames, which also pass frontier, from drawing
                // frontier stars over their anchors.
                if (nauticalFrame)
                {
                    // Motifs repeat in 24-pixel cells and are centred at depth 51, the middle of
                    // the 44-58 panel. One cell unit equals 5.6 pixels, and the last argument is
                    // one pixel in cell units. For example, t = 30 gives cell 1, centred at t =
                    // 36, so cellX = -6 / 5.6, about -1.07.
                    int cell = Mathf.FloorToInt(t / 24f);
                    float cellX = (t - (cell + 0.5f) * 24f) / 5.6f;
                    float cellY = (d - 51f) / 5.6f;
                    fill = Color.Lerp(fill, Brass(0.75f), RuneArt.Anchor(cellX, cellY, 1f / 5.6f) * 0.75f);
                }
                else if (frontier)
                {
                    // The frontier stars use 22-pixel cells, a 5.2-pixel unit and a 0.42 inner
                    // ratio.
                    int cell = Mathf.FloorToInt(t / 22f);
                    float cellX = (t - (cell + 0.5f) * 22f) / 5.2f;
                    float cellY = (d - 51f) / 5.2f;
                    fill = Color.Lerp(fill, Brass(0.7f), RuneArt.Star(cellX, cellY, 1f / 5.2f, 0.42f) * 0.7f);
                }
                // This is a separate if rather than an else-if. A wizard frame passes neither
                // nauticalFrame nor frontier, so only this block adds a motif.
                if (wizard)
                {
                    int cell = Mathf.FloorToInt(t / 22f);
                    float cellX = (t - (cell + 0.5f) * 22f) / 5.2f;
                    float cellY = (d - 51f) / 5.2f;
                    // Even cells get a star and odd cells a glyph. cell / 2 numbers the glyph cells
                    // 0, 1, 2 for cells 1, 3, 5.
                    var mark = cell % 2 == 0
                                 ? RuneArt.Star(cellX, cellY, 1f / 5.2f, 0.42f) : RuneArt.Glyph(cell / 2, cellX, cellY, 0.17f, 1f / 5.2f);
                    // The marks are drawn in the wizard's metal, which is gold, and blended at up
                    // to 75 percent.
                    fill = Color.Lerp(fill, metal(0.7f), mark * 0.75f);
                }
            }
            else if (d < 61f)
            {
                // The sign of the light term is the reverse of lit, so this inner bead is darker
                // on the left and top edges and brighter on the right and bottom.
                var u = (d - 58f) / 3f;
                fill = metal(0.55f + 0.45f * Mathf.Sin(u * Mathf.PI)
                                   + 0.20f * Vector2.Dot(side, Light));
            }
            else if (d < Border)
            {
                // This band returns early with its own alpha, skipping the opaque assignment
                // below. Black at 0.55 alpha fades quadratically to 0 at d = 76. At d = 68.5, u =
                // 0.5 and alpha = 0.55 * 0.25, about 0.14.
                var u = (d - 61f) / 15f;
                return new Color(0f, 0f, 0f, 0.55f * (1f - u) * (1f - u));
            }
            else return Color.clear;

            // Each band that falls through to here is fully opaque.
            fill.a = 1f;
            return fill;
        }

        // The corner rosette: a ten-lobed gold boss.
        static Color Rosette(Vector2 p, float r)
        {
            var dist = p.magnitude;
            var theta = Mathf.Atan2(p.y, p.x);
            // The radius swings between 0.8r and r over ten lobes. With r = 31 that is 24.8 to 31
            // pixels.
            var radius = r * (0.9f + 0.1f * Mathf.Cos(theta * 10));
            // The half-pixel margin leaves room for the one-pixel alpha ramp set at the end.
            if (dist > radius + 0.5f) return Color.clear;
            var norm = dist / radius;
            // The height of a unit dome at this point: 1 at the centre and 0 at the lobe edge.
            var microFacet = Mathf.Sqrt(Mathf.Max(0f, 1f - norm * norm));
            // The centre is lit by the dome height, and toward the edge the direction of the light
            // takes over as the dome term shrinks.
            var shade = 0.35f + 0.5f * microFacet
                                    + 0.35f * Vector2.Dot(p / Mathf.Max(dist, 0.001f), Light) * (1f - microFacet);
            var cut = 0.08f * Mathf.Cos(theta * 10) * norm;
            var fill = Gold(shade + cut);
            // Alpha goes from 1 inside to 0 half a pixel beyond the lobe edge.
            fill.a = Mathf.Clamp01(radius + 0.5f - dist);
            return fill;
        }

        // A six-pointed sheriff's star in brass with a ball at each tip.
        static Color SheriffStar(Vector2 p, float r)
        {
            var dist = p.magnitude;
            // The tip balls reach 0.86r + 0.15r = 1.01r, so a margin of r + 2 keeps them inside
            // the early-out test.
            if (dist > r + 2f) return Color.clear;

            // face is 1 along the six tip directions (90 degrees plus multiples of 60) and 0
            // halfway between them.
            var face = Mathf.Abs(Mathf.Repeat((Mathf.Atan2(p.y, p.x) - Mathf.PI / 2) / (Mathf.PI / 3), 1f) - 0.5f) * 2f;
            // The star outline reaches 0.82r at the tips and 0.5r between them. The squared face
            // term sharpens the points.
            var outer = r * Mathf.Lerp(0.5f, 0.82f, face * face);

            Color fill = Color.clear;
            if (dist < outer)
            {
                fill = Brass(0.5f + 0.35f * Vector2.Dot(p / Mathf.Max(dist, 0.001f), Light) * (dist / outer)
                           + 0.2f * (1f - dist / outer));
                // A round boss within 0.24r of the centre, brightest in its middle.
                if (dist < r * 0.24f)
                    fill = Brass(0.35f + 0.5f * (1f - dist / (r * 0.24f)));
                fill.a = Mathf.Clamp01(outer - dist + 0.5f);
            }
            // Each ball sits at 0.86r along a tip direction with radius 0.15r. With r = 40 that is
            // centres 34.4 pixels out and 6 pixels across.
            for (var i = 0; i < 6; i++)
            {
                var angle = Mathf.PI / 2 + i * Mathf.PI / 3f;
                var centre = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r * 0.86f;
                var ball = (p - centre).magnitude;
                if (ball < r * 0.15f)
                {
                    var b = Brass(0.55f + 0.45f * (1f - ball / (r * 0.15f)));
                    b.a = Mathf.Clamp01(r * 0.15f - ball + 0.5f);
                    fill = Over(fill, b);
                }
            }
            return fill;
        }

        static readonly Color Ebony = new Color(0.07f, 0.045f, 0.03f);

        /// <summary>
        /// The parameterless overload that the Frame getter uses for the default style.
        /// </summary>
        static Sprite BuildFrame() => BuildFrame(false);

        static Sprite BuildFrame(bool wizard, bool frontier = false, bool shadow = false, bool nauticalFrame = false)
        {
            // Row-major from the bottom row up, which is the order Texture2D.SetPixels reads.
            var px = new Color[Size * Size];
            for (var y = 0; y < Size; y++)
                for (var x = 0; x < Size; x++)
                {
                    // 3x3 super-sampling so the contour steps and the corner
                    // ornaments blend instead of stepping.
                    var sum = Color.clear;
                    for (var sy = 0; sy < 3; sy++)
                        for (var sx = 0; sx < 3; sx++)
                        {
                            // Sub-samples sit at 1/6, 1/2 and 5/6 of each pixel on both axes.
                            var fx = x + (sx + 0.5f) / 3f;
                            var fy = y + (sy + 0.5f) / 3f;
                    var dl = fx;
                    var dr = Size - fx;
                    var db = fy;
                    var dt = Size - fy;
                    // d is the distance to the nearest of the four edges. It drives Moulding's
                    // band choice, so each edge shows the same profile.
                    var d = Mathf.Min(Mathf.Min(dl, dr), Mathf.Min(db, dt));
                    // When the nearest edge is left or right, the moulding runs vertically and t
                    // follows y. On the corner diagonals, ties resolve to the left or right edge
                    // first.
                    var onH = d == dl || d == dr;
                    // The inward normal of the nearest edge, for example Vector2.right on the left
                    // edge.
                    var side = d == dl ? Vector2.right : d == dr ? Vector2.left
                             : d == db ? Vector2.up : Vector2.down;
                    var t = onH ? fy : fx;
                    var m = Moulding(d, t, side, wizard, frontier, shadow, nauticalFrame);

                    // Corner rosettes are the overlap.
                    var center = new Vector2(x < Size / 2f ? 33f : 223f,
                                             y < Size / 2f ? 33f : 223f);
                    // Offset from the centre of this pixel's corner ornament. The centres sit at
                    // 33 and 223 (256 - 33), so each quadrant draws its own corner.
                    var local = new Vector2(fx - center.x, fy - center.y);
                    // Both layers are composited on every sample. Where an ornament is clear, Over
                    // leaves the moulding as it was. Shadow frames get the diamond guard alone;
                    // the others get a rosette with a smaller style ornament on top.
                    m = Over(m, shadow ? HishiGuard(local, 30f) : Rosette(local, 31f));
                    if (!shadow)
                        m = Over(m, nauticalFrame ? CompassRose(local, 22f) : wizard ? StarOrb(local, 19f) : frontier ? SheriffStar(local, 21f) : EightBall(local, 19f));

                            // Colours are summed premultiplied, so fully transparent samples add
                            // nothing to the colour.
                            sum += new Color(m.r * m.a, m.g * m.a, m.b * m.a, m.a);
                        }
                    sum /= 9f;
                    // Dividing by the averaged alpha removes premultiplication. For example, 3
                    // opaque red samples out of 9 give alpha 1/3 and colour (1/3) / (1/3) = pure
                    // red, with no dark fringe.
                    px[y * Size + x] = sum.a > 1e-4f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            // The border Vector4 is left, bottom, right, top. All four are set to the 76-pixel
            // slice.
            return MakeSprite(nauticalFrame ? "StoryFrameNautical" : wizard ? "StoryFrameWizard" : frontier ? "StoryFrameFrontier" : shadow ? "StoryFrameShadow" : "StoryFrame", px, Size, Size,
                              new Vector4(Border, Border, Border, Border));
        }

        // A brass compass rose on a navy disc with a brass rim.
        static Color CompassRose(Vector2 p, float r)
        {
            var d = p.magnitude;
            if (d > r + 1f) return Color.clear;
            // The navy disc brightens toward its centre: 1.5 times at the centre, 1 times at the
            // rim.
            var c = new Color(0.04f, 0.08f, 0.20f) * (1f + 0.5f * (1f - d / r));
            // The rose fills 0.92r, and the last argument is 1.2 pixels in the rose's units.
            var rose = RuneArt.Compass(p.x / (r * 0.92f), p.y / (r * 0.92f), 1.2f / r);
            var shade = 0.55f + 0.35f * Vector2.Dot(p / Mathf.Max(d, 0.001f), Light) * (d / r);
            c = Color.Lerp(c, Brass(shade + 0.2f), rose);
            // The rim ring overrides everything at 0.96r, within 1.4 pixels. For r = 22 that is
            // about 21.1 pixels out.
            if (Mathf.Abs(d - r * 0.96f) < 1.4f) c = Brass(0.8f);
            c.a = Mathf.Clamp01(r + 0.5f - d);
            return c;
        }

        // Nautical crest: a brass anchor inside a brass ring on a navy disc.
        static Sprite BuildAnchorCrest()
        {
            // A 160 by 100 sprite built with the same 3x3 premultiplied supersampling as the
            // frame.
            var px = new Color[160 * 100];
            for (int y = 0; y < 100; y++)
                for (int x = 0; x < 160; x++)
                {
                    Color sum = Color.clear;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            float fx = x + (sx + 0.5f) / 3f;
                            float fy = y + (sy + 0.5f) / 3f;
                            Color c = Color.clear;

                            // Despite its name, shade is the offset from the disc centre at (80,
                            // 52).
                            var shade = new Vector2(fx - 80f, fy - 52f);
                            var r = shade.magnitude;
                            // A navy disc of radius 40, brighter toward the centre, with a
                            // half-pixel edge ramp.
                            if (r < 40)
                            {
                                var micro = new Color(0.04f, 0.08f, 0.20f) * (1.1f + 0.4f * (1f - r / 40));
                                micro.a = Mathf.Clamp01(40 - r + 0.5f);
                                c = Over(c, micro);
                            }
                            // The ring round the disc.
                            var rim = Mathf.Abs(r - 37);
                            // The ring covers radii 33 to 41 around 37, fully opaque within 3
                            // pixels of 37. Its facet pattern repeats every 1/9 radian and shifts
                            // slightly with depth.
                            if (rim < 4)
                            {
                                var facet = Mathf.Repeat(Mathf.Atan2(shade.y, shade.x) * 9f + rim * 0.4f, 1f);
                                var tone = Brass(0.45f + 0.5f * Mathf.Sin(facet * Mathf.PI));
                                tone.a = Mathf.Clamp01(4 - rim);
                                c = Over(c, tone);
                            }
                            // The anchor is scaled so that 28 pixels equal one unit, with 1.2
                            // pixels as the edge width.
                            var a = RuneArt.Anchor(shade.x / 28f, shade.y / 28f, 1.2f / 28f);
                            if (a > 0)
                            {
                                var tone = Brass(0.65f + 0.3f * Vector2.Dot(shade.normalized, Light));
                                tone.a = a;
                                c = Over(c, tone);
                            }
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= 9f;
                    px[y * 160 + x] = sum.a > 1e-4f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            // Crests have no slicing border.
            return MakeSprite("StoryCrestNautical", px, 160, 100, Vector4.zero);
        }

        // Sunset over the sea: a low sun, a silhouetted tower and masts,
        // and glints on the water.
        static Texture2D BuildSeaBackdrop()
        {
            var w = 128; var h = 128;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var u = (x + 0.5f) / w;
                    var v = (y + 0.5f) / h;
                    Color c;
                    // The horizon is at v = 0.34. Rows 0 to 43 are sea and rows 44 and up are sky.
                    if (v > 0.34f)
                    {
                        var vy = (v - 0.34f) / (1f - 0.34f);
                        // Sky goes from orange at the horizon to violet at the top. The 0.8 power
                        // holds the warm colour a little higher.
                        c = Color.Lerp(new Color(1f, 0.62f, 0.32f), new Color(0.20f, 0.16f, 0.36f), Mathf.Pow(vy, 0.8f));
                        var d = new Vector2(u - 0.72f, v - 0.45f).magnitude;
                        // The sun's glow falls off exponentially over about 0.12 of the width
                        // around (0.72, 0.45).
                        c += new Color(0.5f, 0.3f, 0.1f) * Mathf.Exp(-d / 0.12f);
                        // The sun disc has radius 0.07. Multiplying by w turns the distance into
                        // pixels, so the edge blends over one pixel.
                        if (d < 0.07f) c = Color.Lerp(c, new Color(1f, 0.9f, 0.6f), Mathf.Clamp01((0.07f - d) * w));
                        // Silhouetted tower and masts.
                        var edge = 0.36f - Mathf.Abs(u - 0.27f) * 0.25f;
                        // With |u - 0.27| < 0.08, the top edge runs from 0.36 down to 0.34. The
                        // tower is a low peak at most 0.02 (about 2.5 rows) above the horizon.
                        if (Mathf.Abs(u - 0.27f) < 0.08f && v < edge) c = new Color(0.12f, 0.08f, 0.12f);
                        // Three masts at 0.22, 0.27 and 0.32 widen as they rise. The middle one
                        // reaches v = 0.44 and the side ones reach 0.39.
                        foreach (var mx in new float[] {0.22f, 0.27f, 0.32f})
                            if (Mathf.Abs(u - mx) < 0.018f + (v - 0.34f) * 0.05f && v > 0.34f && v < 0.44f - Mathf.Abs(mx - 0.27f))
                                c = new Color(0.16f, 0.10f, 0.14f);
                    }
                    else
                    {
                        var vy = (0.34f - v) / 0.34f;
                        c = Color.Lerp(new Color(0.55f, 0.32f, 0.30f), new Color(0.04f, 0.14f, 0.24f), Mathf.Pow(vy, 0.6f));
                        // Perlin noise stretched across rows gives horizontal streaks on the
                        // water.
                        var glint = Mathf.PerlinNoise(u * 22f, v * 70f);
                        // Only noise above 0.62 glints, and only in a column under the sun. For
                        // example, noise 0.72 at u = 0.72 gives a blend of 0.5 * 1 * 0.8 = 0.4.
                        c = Color.Lerp(c, new Color(1f, 0.75f, 0.45f), Mathf.Clamp01((glint - 0.62f) * 5f) * Mathf.Exp(-Mathf.Abs(u - 0.72f) / 0.12f) * 0.8f);
                        c *= 0.92f + 0.12f * glint;
                    }
                    c.a = 1f;
                    px[y * w + x] = c;
                }
            // Backdrops get mipmaps, unlike the sprites, because they are drawn at varying sizes.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.name = "StoryBackdropSea";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.DontSave;
            t.SetPixels(px);
            // Builds the mip chain and frees the CPU copy, so the texture cannot be read or
            // written from script afterwards.
            t.Apply(true, true);
            return t;
        }

        // The Shadow frame's corner: a silver diamond in stepped bands
        // around a navy jewel.
        static Color HishiGuard(Vector2 p, float r)
        {
            // An L1 distance, so the shape is a diamond with tips on the axes.
            var dist = Mathf.Abs(p.x) + Mathf.Abs(p.y);
            if (dist > r + 1f) return Color.clear;
            var band = dist / r;
            // Each quadrant gets a fixed offset. Upper-left is 0.42 + 0.38 = 0.80 and lower-right
            // is 0.42 - 0.22 = 0.20, which gives a faceted look lit from the upper left.
            var step = (p.x < 0 ? 0.2f : -0.1f) + (p.y > 0 ? 0.18f : -0.12f);
            // The sine term brightens the outer 20 percent of the diamond.
            var m = Silver(0.42f + step + 0.25f * Mathf.Sin(Mathf.Clamp01((band - 0.8f) / 0.2f) * Mathf.PI));
            // A bright silver line at 62 percent of the radius, 0.07 wide.
            if (Mathf.Abs(band - 0.62f) < 0.07f) m = Silver(0.95f);
            // The inner 34 percent becomes a domed navy jewel with a sharp white highlight from
            // the power of 18.
            if (band < 0.34f)
            {
                var n = new Vector3(p.x / (r * 0.34f), p.y / (r * 0.34f), 0.6f).normalized;
                var glint = Mathf.Max(0f, Vector3.Dot(n, new Vector3(-0.5f, 0.6f, 0.62f).normalized));
                m = NightNavy * (1.2f + 1.6f * glint) + Color.white * Mathf.Pow(glint, 18f) * 0.45f;
            }
            // A half-pixel alpha ramp along the diamond's outline.
            m.a = Mathf.Clamp01(r + 0.5f - dist);
            return m;
        }

        // Shadow crest: two silver arcs over a crescent moon in a silver
        // ring, with a small silver diamond beside it.
        static Sprite BuildMoonCrest()
        {
            // Same layout and supersampling as the other 160 by 100 crests.
            var px = new Color[160 * 100];
            for (int y = 0; y < 100; y++)
                for (int x = 0; x < 160; x++)
                {
                    Color sum = Color.clear;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            float fx = x + (sx + 0.5f) / 3f;
                            float fy = y + (sy + 0.5f) / 3f;
                            Color c = Color.clear;

                            // Two arcs of radius 52 centred below the sprite at y = -30 and y =
                            // -21, so their tops reach rows 22 and 31. Each arc is cut at 34 +
                            // lift and limited to 62 pixels either side of the middle.
                            foreach (var lift in new float[] { 0f, 9f })
                            {
                                var arc = Mathf.Abs(new Vector2(fx - 80f, fy - (10f + lift) + 40f).magnitude - 52f);
                                if (arc < 2.2f && fy < 34f + lift && Mathf.Abs(fx - 80f) < 62f)
                                    c = Over(c, new Color(SilverMid.r * 1.4f, SilverMid.g * 1.4f, SilverMid.b * 1.4f, Mathf.Clamp01(2.2f - arc)));
                            }

                            var r = new Vector2(fx - 80f, fy - 56f);
                            var rr = r.magnitude;
                            // A silver disc of radius 34 at (80, 56), with noise and a slight
                            // darkening toward its edge.
                            if (rr < 34)
                            {
                                var ivory = Silver(0.75f + 0.25f * Mathf.PerlinNoise(fx * 0.12f + 3, fy * 0.12f) - 0.15f * (rr / 34));
                                var dRel = r - new Vector2(13f, 6f);
                                // A second disc of radius 30, offset (13, 6), covers the disc in
                                // navy. Only the left and lower sliver stays silver, which forms
                                // the crescent.
                                if (dRel.magnitude < 30) ivory = Color.Lerp(ivory, NightNavy * 1.6f, 0.85f);
                                ivory.a = Mathf.Clamp01(34 - rr + 0.5f);
                                c = Over(c, ivory);
                            }
                            // A thin light ring at radius 37, 1.6 pixels either side.
                            if (Mathf.Abs(rr - 37) < 1.6f)
                                c = Over(c, new Color(SilverLight.r, SilverLight.g, SilverLight.b, Mathf.Clamp01(1.6f - Mathf.Abs(rr - 37))));

                            // A small L1 diamond of radius 9 at (66, 56), brighter at its centre.
                            var diamond = Mathf.Abs(fx - 66f) + Mathf.Abs(fy - 56f);
                            if (diamond < 9f)
                            {
                                var sw = Silver(0.95f - diamond / 20f);
                                sw.a = Mathf.Clamp01(9f - diamond + 0.5f);
                                c = Over(c, sw);
                            }
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= 9f;
                    px[y * 160 + x] = sum.a > 1e-4f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            return MakeSprite("StoryCrestShadow", px, 160, 100, Vector4.zero);
        }

        // The Shadow's backdrop: a navy night sky, a full moon upper
        // right, dark hills and a faint mist line.
        static Texture2D BuildMoonlitBackdrop()
        {
            var w = 128; var h = 128;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var u = (x + 0.5f) / w;
                    var v = (y + 0.5f) / h;
                    // The sky goes from a lighter navy low down to near black at the top, using
                    // SmoothStep between v = 0.2 and 1.
                    var c = Color.Lerp(new Color(0.07f, 0.11f, 0.24f), new Color(0.015f, 0.02f, 0.05f), Mathf.SmoothStep(0.2f, 1f, v));
                    var dl = new Vector2(u - 0.74f, v - 0.74f).magnitude;
                    // A halo around the moon that starts at its edge and falls off over about 0.2
                    // of the width.
                    c += new Color(0.10f, 0.13f, 0.22f) * Mathf.Exp(-Mathf.Max(0f, dl - 0.16f) / 0.2f);
                    // The moon disc has radius 0.16 at (0.74, 0.74), noise-mottled, with a
                    // one-pixel edge.
                    if (dl < 0.16f) c = Color.Lerp(c, new Color(0.82f, 0.85f, 0.92f) * (0.88f + 0.12f * Mathf.PerlinNoise(u * 14f, v * 14f)), Mathf.Clamp01((0.16f - dl) * w));
                    // Twin hills.
                    var ridge = 0.20f + 0.07f * (1f - Mathf.Pow(Mathf.Abs(u - 0.30f) / 0.32f, 1.7f))
                                      + 0.02f * Mathf.SmoothStep(0.8f, 1f, Mathf.Abs(u - 0.30f) / 0.32f);
                    // The far hill is centred at u = 0.82, half-width 0.22, rising from 0.26 to
                    // 0.31. It is drawn before the near hill, so the near hill covers the small
                    // overlap between u = 0.60 and 0.62.
                    var crest = 0.26f + 0.05f * (1f - Mathf.Pow(Mathf.Abs(u - 0.82f) / 0.22f, 1.7f));
                    if (Mathf.Abs(u - 0.82f) < 0.22f && v < crest) c = new Color(0.06f, 0.08f, 0.14f);
                    // The near hill is centred at u = 0.30, half-width 0.32, peaking at 0.27. The
                    // SmoothStep term lifts its ends by up to 0.02.
                    if (Mathf.Abs(u - 0.30f) < 0.32f && v < ridge) c = new Color(0.025f, 0.03f, 0.05f);
                    // Ground below v = 0.14 overrides both hills.
                    if (v < 0.14f) c = new Color(0.02f, 0.025f, 0.04f);
                    // The mist is blended after the hills, so the band around v = 0.2 crosses
                    // both. It reaches at most 25 percent.
                    c = Color.Lerp(c, new Color(0.2f, 0.24f, 0.36f), Mathf.Exp(-Mathf.Abs(v - 0.2f) / 0.04f) * 0.25f);
                    // A faint per-pixel noise of up to 3 percent keeps flat areas from looking
                    // banded.
                    c *= 0.97f + 0.03f * Mathf.PerlinNoise(x * 0.9f, y * 0.9f);
                    c.a = 1f;
                    px[y * w + x] = c;
                }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.name = "StoryBackdropMoonlit";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.DontSave;
            t.SetPixels(px);
            t.Apply(true, true);
            return t;
        }

        // Frontier crest: a large brass sheriff's star over a leather
        // band, with a small brass star either side.
        static Sprite BuildBadge()
        {
            var px = new Color[160 * 100];
            for (int y = 0; y < 100; y++)
                for (int x = 0; x < 160; x++)
                {
                    Color sum = Color.clear;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            float fx = x + (sx + 0.5f) / 3f;
                            float fy = y + (sy + 0.5f) / 3f;
                            Color c = Color.clear;

                            // The leather band behind the star.
                            if (Mathf.Abs(fy - 34) < 9 && fx > 22 && fx < 138)
                            {
                                // A leather band between rows 25 and 43 and columns 22 and 138.
                                // The sine brightens its middle to give a rounded section.
                                c = Leather * (1.6f + 0.6f * Mathf.Sin((fy - 25) / 18 * Mathf.PI));
                                c.a = 1f;
                            }
                            // A star of radius 40 at (80, 50), drawn over the band. It spans
                            // roughly rows 10 to 92.
                            c = Over(c, SheriffStar(new Vector2(fx - 80, fy - 50), 40));

                            // Two small stars at (26, 62) and (134, 62), scaled 9 pixels per unit,
                            // in flat light brass.
                            foreach (var sd in new (float sx, float sy, float s)[] { (26, 62, 9), (134, 62, 9) })
                            {
                                var lit = RuneArt.Star((fx - sd.sx) / sd.s, (fy - sd.sy) / sd.s, 1f / sd.s, 0.42f);
                                if (lit > 0)
                                    c = Over(c, new Color(BrassLight.r, BrassLight.g, BrassLight.b, lit));
                            }
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= 9f;
                    px[y * 160 + x] = sum.a > 1e-4f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            return MakeSprite("StoryCrestFrontier", px, 160, 100, Vector4.zero);
        }

        // Golden-hour Frontier: a warm sunset sky over a stepped mesa.
        static Texture2D BuildSunsetBackdrop()
        {
            var w = 128; var h = 128;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var u = (x + 0.5f) / w;
                    var v = (y + 0.5f) / h;
                    // The sky goes from orange low down to dusky purple at the top.
                    var c = Color.Lerp(new Color(0.95f, 0.55f, 0.24f), new Color(0.28f, 0.14f, 0.26f), Mathf.SmoothStep(0.15f, 0.95f, v));
                    // Horizontal distance is scaled by 1.3, so the sun's glow is narrower than it
                    // is tall: about 0.27 wide against 0.35 high. Squaring it softens the falloff.
                    var sun = Mathf.Clamp01(1f - new Vector2((u - 0.5f) * 1.3f, v - 0.3f).magnitude / 0.35f);
                    c = Color.Lerp(c, new Color(1f, 0.85f, 0.5f), sun * sun * 0.7f);
                    // Mesa silhouette.
                    var mesa = 0.22f + 0.06f * Mathf.Round(Mathf.PerlinNoise(u * 4f, 2.3f) * 3f) / 3f;
                    // The mesa height comes from Perlin noise rounded to thirds, giving flat steps
                    // at 0.22, 0.24, 0.26 and 0.28. For example, noise 0.4 gives 1.2, which rounds
                    // to 1, so the height is 0.24. Rock lightens toward the mesa top.
                    if (v < mesa) c = Color.Lerp(new Color(0.24f, 0.11f, 0.08f), new Color(0.40f, 0.18f, 0.10f), v / mesa);
                    c *= 0.97f + 0.03f * Mathf.PerlinNoise(x * 0.9f, y * 0.9f);
                    c.a = 1f;
                    px[y * w + x] = c;
                }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.name = "StoryBackdropSunset";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.DontSave;
            t.SetPixels(px);
            t.Apply(true, true);
            return t;
        }

        // The wizard's corner: a violet orb with a gold star inside and a
        // gold ring around it.
        static Color StarOrb(Vector2 p, float r)
        {
            var dist = p.magnitude;
            if (dist > r + 3f) return Color.clear;
            // Between r and r + 3 the ornament is a gold ring lit by direction, fading out by r +
            // 3.5.
            if (dist > r)
            {
                var ring = Gold(0.7f + 0.3f * Vector2.Dot(p / Mathf.Max(dist, 0.001f), Light));
                ring.a = Mathf.Clamp01(r + 3.5f - dist);
                return ring;
            }
            // The normal of a sphere of radius r at this point. It is used for the orb's diffuse
            // glint.
            var n = new Vector3(p.x / r, p.y / r, Mathf.Sqrt(Mathf.Max(0f, 1f - dist * dist / (r * r))));
            var glint = Mathf.Max(0f, Vector3.Dot(n, new Vector3(Light.x, Light.y, 0.9f).normalized));
            var orb = Color.Lerp(new Color(0.16f, 0.05f, 0.28f), new Color(0.55f, 0.28f, 0.85f), glint);
            // A gold star inside the orb, spanning 0.62r.
            var star = RuneArt.Star(p.x / (r * 0.62f), p.y / (r * 0.62f), 1f / (r * 0.62f), 0.42f);
            orb = Color.Lerp(orb, Gold(0.85f), star);
            // A tight specular highlight from the power of 30, added on top of the star.
            var spec = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(n, new Vector3(-0.45f, 0.6f, 0.66f).normalized)), 30f);
            orb += Color.white * spec * 0.7f;
            orb.a = Mathf.Clamp01(r + 0.5f - dist);
            return orb;
        }

        // The wizard crest: a gold dome, a violet star with a gold halo
        // over it, and three small gold stars around.
        static Sprite BuildCrest()
        {
            var px = new Color[160 * 100];
            for (int y = 0; y < 100; y++)
                for (int x = 0; x < 160; x++)
                {
                    Color sum = Color.clear;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            float px3 = x + (sx + 0.5f) / 3f;
                            float py3 = y + (sy + 0.5f) / 3f;
                            Color c = Color.clear;

                            // The dome, cut by a second circle above.
                            var shade = new Vector2(px3 - 80f, py3 - 52f);
                            // dome is positive inside a circle of radius 36 at (80, 52). collar is
                            // positive outside a circle of radius 30 centred 15 pixels higher.
                            var dome = 36f - shade.magnitude;
                            var collar = (shade - new Vector2(0, 15)).magnitude - 30f;
                            // The smaller of the two keeps only the part inside the dome and
                            // outside the upper circle, a curved lower band. drum is its distance
                            // to the nearest edge in pixels.
                            var drum = Mathf.Min(dome, collar);
                            if (drum > -1)
                            {
                                // The band brightens toward the left and in the middle of its
                                // depth.
                                c = Gold(0.55f + 0.4f * Mathf.Clamp01(-shade.x / 36f + 0.3f)
                                       + 0.15f * Mathf.Sin(Mathf.Clamp01(drum / 8f) * Mathf.PI));
                                c.a = Mathf.Clamp01(drum + 0.5f);
                            }
                            // A star centred at (80, 64) at 17 pixels per unit. Its colour goes
                            // from violet to pale lilac between rows 54 and 76.
                            var star = RuneArt.Star((px3 - 80f) / 17f, (py3 - 64f) / 17f, 1f / 17f, 0.42f);
                            if (star > 0)
                            {
                                var d = Color.Lerp(new Color(0.42f, 0.18f, 0.72f), new Color(0.85f, 0.7f, 1f),
                                                   Mathf.Clamp01((py3 - 54f) / 22f));
                                d.a = star;
                                c = Over(c, d);
                            }
                            // A gold halo just outside the star.
                            var halo = RuneArt.Star((px3 - 80f) / 19f, (py3 - 64f) / 19f, 1f / 19f, 0.42f) - star;
                            // The same star at 19 pixels per unit, minus the smaller star, leaves
                            // only a thin outline just outside it.
                            if (halo > 0)
                                c = Over(c, new Color(1f, 0.85f, 0.45f, halo));

                            // Three small gold stars at sizes 10, 8 and 6 pixels per unit.
                            foreach (var sd in new (float x, float y, float s)[] { (34, 70, 10), (126, 74, 8), (24, 44, 6) })
                            {
                                var lit = RuneArt.Star((px3 - sd.x) / sd.s, (py3 - sd.y) / sd.s, 1f / sd.s, 0.42f);
                                if (lit > 0)
                                    c = Over(c, new Color(1f, 0.88f, 0.5f, lit));
                            }
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= 9f;
                    px[y * 160 + x] = sum.a > 1e-4f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            return MakeSprite("StoryCrestWizard", px, 160, 100, Vector4.zero);
        }

        // The wizard's backdrop: a violet room under a warm glow and a
        // sparse field of twinkling stars.
        static Texture2D BuildNightBackdrop()
        {
            var w = 128; var h = 128;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var u = (x + 0.5f) / w - 0.5f;
                    // Coordinates are centred horizontally and at v = 0.62, so the glow sits above
                    // the middle.
                    var v = (y + 0.5f) / h - 0.62f;
                    var d = Mathf.Sqrt(u * u * 1.3f + v * v);
                    // Horizontal distance is weighted by 1.3 so the glow is taller than it is
                    // wide. gold falls from 1.2 at the centre to 0.35 at distance 0.75.
                    var gold = Mathf.Lerp(1.2f, 0.35f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(d / 0.75f)));
                    // The blend weight gold - 0.35 runs from 0.85 at the centre to 0 at the edges.
                    var c = Color.Lerp(new Color(0.10f, 0.05f, 0.18f), new Color(0.30f, 0.14f, 0.46f), gold - 0.35f);
                    c *= 0.97f + 0.03f * Mathf.PerlinNoise(x * 0.9f, y * 0.9f);
                    // Stars: a jittered grid with the odd empty cell.
                    var cx = x / 16; var cy = y / 16;
                    // The texture is split into 16-pixel cells, 8 by 8 in all. A cell gets a star
                    // only when its hash is below 0.45, and the three hash calls use third
                    // arguments 11, 12 and 13.
                    if (RuneArt.Hash(cx, cy, 11) < 0.45f)
                    {
                        // The star sits 3 pixels plus ten times a hash value into its cell on each
                        // axis.
                        var sx = cx * 16 + 3 + 10 * RuneArt.Hash(cx, cy, 12);
                        var sy = cy * 16 + 3 + 10 * RuneArt.Hash(cx, cy, 13);
                        var sd = Mathf.Sqrt((x - sx) * (x - sx) + (y - sy) * (y - sy));
                        // A star is a soft dot with a radius of 1.6 pixels.
                        if (sd < 1.6f) c = Color.Lerp(c, new Color(0.95f, 0.88f, 1f), 0.6f * (1f - sd / 1.6f));
                    }
                    c.a = 1f;
                    px[y * w + x] = c;
                }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.name = "StoryBackdropNight";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.DontSave;
            t.SetPixels(px);
            t.Apply(true, true);
            return t;
        }

        // A four-pointed white highlight.
        static Sprite BuildSparkle()
        {
            const int n = 32;
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Pixel centres are mapped to -1..1 on each axis.
                    var ox = (x + 0.5f) / n * 2f - 1f;
                    var oy = (y + 0.5f) / n * 2f - 1f;
                    // Each arm is nonzero only within 1/8 of the centre line, about 2 pixels
                    // across, and tapers linearly to its tip.
                    var plus = Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(ox) * 8f) * (1f - Mathf.Abs(oy)),
                                         Mathf.Clamp01(1f - Mathf.Abs(oy) * 8f) * (1f - Mathf.Abs(ox)));
                    // A round core fading out at 0.4 of the half-size, about 6.4 pixels.
                    var core = Mathf.Clamp01(1f - Mathf.Sqrt(ox * ox + oy * oy) * 2.5f);
                    // Squaring the arms thins them before the core is added. Colour is always
                    // white, and only alpha carries the shape.
                    px[y * n + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(plus * plus + core));
                }
            return MakeSprite("StorySparkle", px, n, n, Vector4.zero);
        }

        /// <summary>
        /// Straight-alpha over compositing. For example, white at alpha 0.5 over opaque black gives
        /// alpha 1 and colour 0.5 grey.
        /// </summary>
        static Color Over(Color under, Color top)
        {
            var a = top.a + under.a * (1f - top.a);
            // When both layers are transparent, the clear result avoids dividing by zero.
            if (a <= 1e-5f) return Color.clear;
            var c = (top * top.a + under * under.a * (1f - top.a)) / a;
            c.a = a;
            return c;
        }

        /// <summary>
        /// The parameterless overload used by the Clasp getter for the default style.
        /// </summary>
        static Sprite BuildClasp() => BuildClasp(false);

        // The clasp: a metal lozenge with a round jewel in its centre,
        // in the style's metal and jewel colour.
        static Sprite BuildClasp(bool wizard, bool frontier = false, bool shadow = false)
        {
            // The same metal choice as the frame, so a clasp matches its frame's moulding.
            System.Func<float, Color> metal = frontier ? Brass : shadow ? Silver : Gold;
            var px = new Color[96 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 96; x++)
                {
                    var sum = Color.clear;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            float fx = x + (sx + 0.5f) / 3f - 48f;
                            float fy = y + (sy + 0.5f) / 3f - 32f;
                            var c = Color.clear;

                            // An L1 ellipse with half-width 44 and half-height 28, centred on the
                            // 96 by 64 sprite.
                            var lozenge = Mathf.Abs(fx) / 44f + Mathf.Abs(fy) / 28f;
                            if (lozenge < 1f)
                            {
                                // The upper-left quadrant is brightest (0.6 + 0.45, which clamps
                                // to 1) and the lower-right darkest (0.35), matching the light.
                                var step = (fx < 0 ? 0.25f : -0.1f) + (fy > 0 ? 0.2f : -0.15f);
                                // The outer 22 percent of the lozenge gets a raised rim from the
                                // sine term.
                                var rim = Mathf.Clamp01((lozenge - 0.78f) / 0.22f);
                                c = metal(0.6f + step + 0.25f * Mathf.Sin(rim * Mathf.PI));
                                // Alpha ramps over about one pixel at the horizontal tips and a
                                // little less at the top and bottom.
                                c.a = Mathf.Clamp01((1f - lozenge) * 44f);
                            }
                            var gem = new Vector2(fx, fy);
                            // A round jewel of radius 11.5 replaces the metal at the centre.
                            if (gem.magnitude < 11.5f)
                            {
                                // The normal uses radius 11. Max(0, ...) keeps the square root
                                // real in the last half pixel out to 11.5.
                                var n = new Vector3(gem.x / 11f, gem.y / 11f,
                                    Mathf.Sqrt(Mathf.Max(0f, 1f - gem.sqrMagnitude / 121f)));
                                var glint = Mathf.Max(0f, Vector3.Dot(n,
                                    new Vector3(-0.5f, 0.6f, 0.62f).normalized));
                                var jewel = wizard ? new Color(0.62f, 0.32f, 0.95f)
                                          : frontier ? new Color(0.25f, 0.62f, 0.6f)
                                          : shadow ? new Color(0.14f, 0.24f, 0.55f)
                                          : new Color(0.97f, 0.95f, 0.9f);
                                // The jewel colour depends on the style, and the default is
                                // near-white. A power-20 highlight is added on top.
                                c = jewel * (0.55f + 0.5f * glint) + Color.white * Mathf.Pow(glint, 20f) * 0.5f;
                                c.a = Mathf.Clamp01(11.5f - gem.magnitude);
                            }
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= 9f;
                    px[y * 96 + x] = sum.a > 1e-4f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            // The name follows the first true flag. Nautical requests arrive with frontier set, so
            // they get the frontier name.
            return MakeSprite(wizard ? "StoryClaspWizard" : frontier ? "StoryClaspFrontier" : shadow ? "StoryClaspShadow" : "StoryClasp", px, 96, 64, Vector4.zero);
        }

        // The default corner: a glossy black eight ball in a gold ring.
        static Color EightBall(Vector2 p, float r)
        {
            var dist = p.magnitude;
            if (dist > r + 3f) return Color.clear;
            // The gold ring is the same as StarOrb's, from r to r + 3.
            if (dist > r)
            {
                var ring = Gold(0.7f + 0.3f * Vector2.Dot(p / Mathf.Max(dist, 0.001f), Light));
                ring.a = Mathf.Clamp01(r + 3.5f - dist);
                return ring;
            }
            var n = new Vector3(p.x / r, p.y / r, Mathf.Sqrt(Mathf.Max(0f, 1f - dist * dist / (r * r))));
            var glint = Mathf.Max(0f, Vector3.Dot(n, new Vector3(Light.x, Light.y, 0.9f).normalized));
            var m = new Color(0.04f, 0.04f, 0.05f) * (0.6f + 0.8f * glint);
            // A white disc of radius 0.46r, shifted up and to the left of the ball's centre.
            var d = p - new Vector2(-r * 0.12f, r * 0.12f);
            var f = r * 0.46f;
            if (d.magnitude < f)
            {
                m = new Color(0.97f, 0.96f, 0.92f);
                var v = f * 0.26f;
                var w = f * 0.11f;
                // Inside the disc two ring outlines are stacked, the upper one smaller, each
                // stroked w either side. For r = 19: f is about 8.74, v about 2.27 and w about
                // 0.96.
                var ball = Mathf.Abs((d - new Vector2(0, v * 0.92f)).magnitude - v * 0.82f);
                var tri = Mathf.Abs((d - new Vector2(0, -v * 0.92f)).magnitude - v);
                if (Mathf.Min(ball, tri) < w) m = new Color(0.06f, 0.06f, 0.07f);
            }
            // A power-30 specular highlight on top of the black ball and its disc.
            var spec = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(n, new Vector3(-0.45f, 0.6f, 0.66f).normalized)), 30f);
            m += Color.white * spec * 0.8f;
            m.a = Mathf.Clamp01(r + 0.5f - dist);
            return m;
        }

        // The default crown: a gold band with ivory diamonds and three
        // gold points, each tipped with a coloured jewel.
        static Sprite BuildCrown()
        {
            var px = new Color[160 * 100];
            // Jewel colours for the left, middle and right points, in that order.
            var plume = new[]
            {
                new Color(0.86f, 0.15f, 0.13f),
                new Color(0.98f, 0.78f, 0.10f),
                new Color(0.13f, 0.32f, 0.82f),
            };
            for (int y = 0; y < 100; y++)
                for (int x = 0; x < 160; x++)
                {
                    var sum = Color.clear;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            float fx = x + (sx + 0.5f) / 3f;
                            float fy = y + (sy + 0.5f) / 3f;
                            var c = Color.clear;

                            // The band.
                            if (fy > 6 && fy < 30 && fx > 12 && fx < 148)
                            {
                                // The band spans rows 6 to 30 and columns 12 to 148. The sine
                                // rounds it vertically and the second term ripples it along its
                                // length.
                                var u = (fy - 6f) / 24f;
                                c = Gold(0.45f + 0.45f * Mathf.Sin(u * Mathf.PI)
                                       + 0.10f * Mathf.Sin(fx * 0.5f));
                                // Ivory diamonds repeat every 22 pixels from column 12, centred at
                                // 23, 45 and so on, on row 18 with an L1 radius of 5.
                                var dx2 = Mathf.Repeat(fx - 12f, 22f) - 11f;
                                var dy2 = fy - 18f;
                                if (Mathf.Abs(dx2) + Mathf.Abs(dy2) < 5f) // ivory diamond
                                    c = new Color(0.95f, 0.93f, 0.85f);
                            }
                            // The three points and their jewels; the middle one is taller.
                            for (int k = 0; k < 3; k++)
                            {
                                // The point centres are at columns 35.2, 80 and 124.8.
                                var cx = 160f * (0.22f + 0.28f * k);
                                var size = k == 1 ? 26f : 22f;
                                // The middle point rises to row 76 and the outer ones to row 66.
                                var top = k == 1 ? BorderPixels : 66f;
                                var u = (fy - 28) / (top - 28);
                                // Each point is a triangle narrowing from its half-width at row 28
                                // to nothing at its top. It is drawn after the band, so it covers
                                // the band in rows 28 to 30. The Sign term makes the right half of
                                // each point brighter than the left.
                                if (fy >= 28 && fy <= top && Mathf.Abs(fx - cx) < size * (1f - u))
                                    c = Gold(0.55f + 0.40f * Mathf.Sign(cx - fx) * -0.5f
                                           + 0.25f * (1f - u));
                                // The jewel sits 8 pixels above its point. The middle one is
                                // centred at row 84 with radius 11, so it ends by row 95 of 100.
                                var p = new Vector2(fx - cx, fy - (top + 8f));
                                var rad = k == 1 ? 11f : 9.5f;
                                if (p.magnitude < rad)
                                {
                                    var n = new Vector3(p.x / rad, p.y / rad,
                                        Mathf.Sqrt(Mathf.Max(0f, 1f - p.sqrMagnitude / (rad * rad))));
                                    var glint = Mathf.Max(0f, Vector3.Dot(n,
                                        new Vector3(-0.5f, 0.6f, 0.62f).normalized));
                                    // A domed jewel in the plume colour with a power-24 white
                                    // highlight. It overrides the point beneath it.
                                    c = plume[k] * (0.45f + 0.75f * glint) + Color.white
                                      * Mathf.Pow(glint, 24f) * 0.8f;
                                    c.a = Mathf.Clamp01(rad + 0.5f - p.magnitude);
                                }
                            }
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }
                    sum /= 9f;
                    px[y * 160 + x] = sum.a > 1e-4f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
                }
            return MakeSprite("StoryCrown", px, 160, 100, Vector4.zero);
        }

        // The default backdrop: table felt under a soft overhead light.
        static Texture2D BuildBackdrop()
        {
            var w = 128; var h = 128;
            var px = new Color[w * h];
            // The felt takes its colour from ItemCatalog.ClassicGreen, the same colour the default
            // frame uses for its panel.
            var field = ElteRel.Progression.ItemCatalog.ClassicGreen;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var u = (x + 0.5f) / w - 0.5f;
                    var v = (y + 0.5f) / h - 0.62f;
                    var d = Mathf.Sqrt(u * u * 1.3f + v * v);
                    // The glow is the same elliptical falloff as the night backdrop, from 1.25 at
                    // the centre to 0.32 at distance 0.75.
                    var gold = Mathf.Lerp(1.25f, 0.32f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(d / 0.75f)));
                    var wood = 0.97f + 0.03f * Mathf.PerlinNoise(x * 0.9f, y * 0.9f);
                    // Colour is the field colour times the glow and a noise factor of up to 3
                    // percent.
                    var c = field * gold * wood;
                    c.a = 1f;
                    px[y * w + x] = c;
                }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.name = "StoryBackdrop";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.DontSave;
            t.SetPixels(px);
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Wraps a pixel array in a texture and a sprite that covers all of it.
        /// </summary>
        static Sprite MakeSprite(string name, Color[] px, int w, int h, Vector4 border)
        {
            // Sprites get no mipmaps. They are drawn close to their pixel size.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.name = name;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.DontSave;
            t.SetPixels(px);
            // Uploads the pixels and frees the CPU copy, so the texture cannot be read from script
            // later.
            t.Apply(false, true);
            // The pivot is the centre at 100 pixels per unit, with no extrusion. FullRect gives a
            // plain quad that sliced drawing can cut into nine using the border.
            var s = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f,
                                  0, SpriteMeshType.FullRect, border);
            s.name = name;
            // DontSave keeps the sprite and its texture out of saved scenes and out of
            // unused-asset unloading.
            s.hideFlags = HideFlags.DontSave;
            return s;
        }

        /// <summary>
        /// SubsystemRegistration runs when a play session starts, including when domain reload is
        /// off. Nulling the fields listed here makes their getters build fresh art rather than
        /// return references left from the last session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            sClasp = sCrest = sFrame = null;
            fClasp = fCrest = fFrame = null;
            sparkle = wClasp = wCrest = wFrame = clasp = crown = frame = null;
            sBackdrop = fBackdrop = wBackdrop = backdrop = null;
        }
    }
}
