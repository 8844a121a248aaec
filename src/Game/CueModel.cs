/*
 * Builds a pool cue procedurally: a lathed mesh whose radius profile comes from Radius, and a 1024
 * by 32 texture whose every texel Shade colours from a Palette. Both share one normalized station
 * u, 0 at the tip and 1 at the butt. The section-end constants mark the same bands in the
 * geometry, the texture, the metal mask and the stations exposed to callers. PaletteFor turns a
 * cue and chalk into a Palette, and Shade dispatches on its Style to one of four themed shaders or
 * to the classic path, which draws the forearm with Inlay. ShadeAt and MetalAt answer per-point
 * queries from the same palette, and CrystalSprite builds and caches one small star sprite.
 */
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// The cue, built in code: a lathed mesh with flat caps at tip and butt, and a texture
    /// shaded per style from the equipped cue's palette. Every boundary station is doubled so
    /// the bands stay crisp.
    /// </summary>
    public static class CueModel
    {
        /// <summary>
        /// Faces around each ring; BuildMesh stores Sides + 1 vertices per ring so the seam vertex
        /// can carry V = 1 while the first carries V = 0.
        /// </summary>
        private const int Sides = 32;
        /// <summary>
        /// The texture has 1024 texels along the cue and 32 around it; with V repeating, the 32
        /// texels wrap once around the circumference.
        /// </summary>
        private const int TextureLength = 1024, TextureAround = 32;

        /// <summary>
        /// Section ends as fractions of cue length from the tip, strictly increasing. Radius, every
        /// shade method and MetalAt test them in this order with u &lt; End, so each band runs from
        /// the previous end up to but not including its own. WrapEnd's value is also used as a 0.9
        /// brightness factor throughout the shaders, so changing it shifts those tones too.
        /// </summary>
        private const float TipEnd = 0.007f;
        private const float FerruleEnd = 0.024f;
        private const float ShaftEnd = 0.52f;
        private const float JointEnd = 0.53f;
        private const float ForearmEnd = 0.74f;
        private const float WrapEnd = 0.9f;
        /// <summary>
        /// The butt band runs from SleeveEnd to 1, and nothing but u = 1 marks its end.
        /// </summary>
        private const float SleeveEnd = 0.985f;

        /// <summary>
        /// Colours, glow and look of one cue; a value type, so PaletteFor edits its own copy of
        /// Default.
        /// </summary>
        public struct Palette
        {
            /// <summary>
            /// What each colour paints depends on Style: the themed shaders reuse Rings, Points and
            /// Sleeve as metal and accent tones, e.g. Nautical takes its brass from Points and its
            /// pale trim from Rings.
            /// </summary>
            public Color Chalk, Shaft, Forearm, Points, Wrap, Sleeve, Rings;
            /// <summary>
            /// Glow brightens rings and inlays; every reader clamps it to 0..2 except the classic
            /// inlay's whitening term.
            /// </summary>
            public float Glow;
            public CueStyle Style;
            public CueDecor Decor;

            /// <summary>
            /// Maple shaft, rosewood forearm and sleeve, silver rings and zero glow, with Style and
            /// Decor left at their enums' default values.
            /// </summary>
            public static Palette Default => new Palette
            {
                Chalk = CueModel.Chalk, Shaft = Maple, Forearm = Rosewood, Points = Maple,
                Wrap = Linen, Sleeve = Rosewood, Rings = Silver, Glow = 0f,
            };

            public bool SameAs(Palette o)
            {
                // True only when every field matches; colours go through Color's ==, Glow through
                // Mathf.Approximately, and Style and Decor must be equal exactly.
                return Chalk == o.Chalk && Shaft == o.Shaft && Forearm == o.Forearm && Points == o.Points
                    && Wrap == o.Wrap && Sleeve == o.Sleeve && Rings == o.Rings
                    && Mathf.Approximately(Glow, o.Glow) && Style == o.Style && Decor == o.Decor;
            }
        }

        /// <summary>The palette for a cue and chalk; the defaults stand where either is missing.</summary>
        public static Palette PaletteFor(CueDefinition cue, ChalkDefinition chalk)
        {
            // Starting from Default means a null cue keeps the default woods and a null chalk
            // keeps the default chalk colour; the two inputs apply independently.
            Palette p = Palette.Default;
            if (cue != null)
            {
                // Style and Decor are copied too, so the cue's skin alone picks which shader Shade
                // runs.
                CueSkin skin = cue.skin;
                p.Shaft = skin.shaft;
                p.Forearm = skin.forearm;
                p.Points = skin.points;
                p.Wrap = skin.wrap;
                p.Sleeve = skin.sleeve;
                p.Rings = skin.rings;
                p.Glow = skin.glow;
                p.Style = skin.style;
                p.Decor = skin.decor;
            }
            // Chalk is applied after the cue, so the chalk's colour decides the tip whatever the
            // cue is.
            if (chalk != null) p.Chalk = chalk.color;
            return p;
        }

        /// <summary>
        /// Station radius: tapered tip, the shaft's cone, the buffed joint, the
        /// forearm taper, and the butt that flares toward the rubber bumper.
        /// </summary>
        public static float Radius(float u, float tipRadius, float buttRadius)
        {
            // The joint radius lies 62% of the way from tip to butt radius; e.g. tip 0.006 and
            // butt 0.015 give 0.01158, and the neck below is 6% wider at about 0.0123. The shaft
            // cone ends at this value and the butt taper starts from it, so the only steps are at
            // the tip, the ferrule and the neck.
            float jointR = Mathf.Lerp(tipRadius, buttRadius, 0.62f);
            if (u < TipEnd) return tipRadius * 0.96f;                           // chalked tip, just shy of the ferrule
            if (u < FerruleEnd) return tipRadius;                               // white ferrule band
            // The 1.6 power keeps the shaft slim for longer before it swells: halfway along the
            // shaft, t = 0.5 covers only about 33% of the way to jointR.
            if (u < ShaftEnd)                                                   // the long shaft, tapering out to the joint
            { float t = Mathf.InverseLerp(FerruleEnd, ShaftEnd, u); return Mathf.Lerp(tipRadius, jointR, Mathf.Pow(t, 1.6f)); }
            if (u < JointEnd) return jointR * 1.06f;                            // buffed joint neck
            // Past the joint the radius rises linearly from jointR at JointEnd to exactly
            // buttRadius at u = 1, the same value BuildMesh gives the butt cap.
            return Mathf.Lerp(jointR, buttRadius, Mathf.InverseLerp(JointEnd, 1f, u));
        }

        /// <summary>
        /// Lays rings of vertices at sorted stations along -X, stitches neighbouring rings into
        /// quads, then adds the two caps; the tip sits at the origin and the butt at x = -length.
        /// </summary>
        public static Mesh BuildMesh(float length, float tipRadius, float buttRadius)
        {
            var stations = new List<float>();
            // About 80 evenly spaced stations; float accumulation can add one more just under 1.
            for (float u = 0f; u < 1f; u += 1f / 80f) stations.Add(u);          // the long shaft body
            // Denser stations every 0.0015 over the tip and ferrule, where the profile is short
            // and steps twice.
            for (float u = 0.0015f; u < FerruleEnd; u += 0.0015f) stations.Add(u);
            // Each boundary gets one station 0.0001 before it and one at it, so the radius step
            // and the band change happen within one near-flat slice instead of a long slope; for 1
            // the pair closes the body at the butt.
            foreach (float s in new[] { TipEnd, FerruleEnd, ShaftEnd, JointEnd, ForearmEnd, WrapEnd, SleeveEnd, 1f })
            { stations.Add(s - 0.0001f); stations.Add(s); }                     // crisp boundaries
            // The triangle loop only joins consecutive entries, so unsorted stations would fold
            // the surface back on itself.
            stations.Sort();

            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            // Vertices per ring; ring s starts at index s * ring.
            int ring = Sides + 1;
            foreach (float u in stations)
            {
                // Radius is evaluated per station, so the station 0.0001 before a boundary still
                // takes the previous section's radius.
                float r = Radius(Mathf.Clamp01(u), tipRadius, buttRadius);
                for (int j = 0; j <= Sides; j++)
                {
                    float theta = j * 2f * Mathf.PI / Sides;
                    // The ring lies in the YZ plane because the cue's axis is X; dir is a unit
                    // vector and doubles as the smooth normal.
                    var dir = new Vector3(0f, Mathf.Cos(theta), Mathf.Sin(theta));
                    v.Add(new Vector3(-u * length, dir.y * r, dir.z * r));
                    n.Add(dir);                                                 // lighting only; the shader lays the grain
                    uv.Add(new Vector2(Mathf.Clamp01(u), j / (float)Sides));    // wraps the texture exactly once around
                }
            }
            for (int s = 0; s + 1 < stations.Count; s++)
                for (int j = 0; j < Sides; j++)
                {
                    // a and c are neighbours on ring s, b and d the matching ones on ring s + 1; j
                    // stops before Sides because c and d already reach the seam vertex at index
                    // Sides.
                    int a = s * ring + j, b = (s + 1) * ring + j, c = a + 1, d = b + 1;
                    // The two triangles share edge b–c, and the winding is the same for every quad
                    // so all faces turn the same way.
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(b); tris.Add(d); tris.Add(c);
                }
            // The tip cap's radius matches Radius for u < TipEnd, and its U of 0.001 samples the
            // chalk texels.
            AddCap(v, n, uv, tris, 0f, tipRadius * 0.96f, Vector3.right, 0.001f);                   // leather face
            // The butt cap uses Radius(1) so its rim meets the last ring, and U 0.999 so it
            // samples the last band.
            AddCap(v, n, uv, tris, -length, Radius(1f, tipRadius, buttRadius), Vector3.left, 0.999f); // rubber butt

            // DontSave keeps the generated mesh out of saved scenes and assets, which leaves
            // destroying it to the caller.
            var mesh = new Mesh { name = "PoolCue", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
            // Tangents are computed from the vertices, normals and UVs set above, so this call
            // must come after them.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddCap(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tris,
                                   float x, float r, Vector3 normal, float u)
        {
            // The caps get their own vertices instead of reusing the last ring, so they carry the
            // flat axial normal and the edge stays hard.
            int centre = v.Count;
            v.Add(new Vector3(x, 0f, 0f));
            n.Add(normal);
            // Every cap vertex shares one U, so the whole cap shows a single column of the
            // texture.
            uv.Add(new Vector2(u, 0.5f));
            for (int j = 0; j <= Sides; j++)
            {
                float theta = j * 2f * Mathf.PI / Sides;
                v.Add(new Vector3(x, Mathf.Cos(theta) * r, Mathf.Sin(theta) * r));
                n.Add(normal);
                uv.Add(new Vector2(u, j / (float)Sides));
            }
            for (int j = 0; j < Sides; j++)
            {
                int a = centre + 1 + j, b = a + 1;
                // The tip cap faces +X and the butt cap -X; swapping a and b turns each triangle
                // to face its own normal.
                if (normal.x > 0f) { tris.Add(centre); tris.Add(a); tris.Add(b); }
                else { tris.Add(centre); tris.Add(b); tris.Add(a); }            // wound the other way for the butt
            }
        }

        /// <summary>The cue texture in the default palette.</summary>
        public static Texture2D BuildTexture() => BuildTexture(Palette.Default);

        /// <summary>
        /// The cue texture: along the cue in U, around it in V, clamped lengthwise and
        /// repeating around.
        /// </summary>
        public static Texture2D BuildTexture(Palette palette)
        {
            // Row-major: row y is one position around the cue and x runs along it, the layout
            // SetPixels reads from the bottom row up.
            var px = new Color[TextureLength * TextureAround];
            for (int y = 0; y < TextureAround; y++)
            {
                // Sampling at texel centres means u runs from 0.5/1024 to 1023.5/1024 and never
                // hits 0 or 1 exactly.
                float v = (y + 0.5f) / TextureAround;
                for (int x = 0; x < TextureLength; x++)
                    px[y * TextureLength + x] = Shade((x + 0.5f) / TextureLength, v, palette);
            }
            // Mipmaps are on and linear is off, so the colours are treated as sRGB. Clamping U
            // keeps the tip and butt texels from bleeding into each other, while repeating V keeps
            // the seam continuous.
            var tex = new Texture2D(TextureLength, TextureAround, TextureFormat.RGBA32, true, false)
            {
                name = "PoolCueTexture", wrapModeU = TextureWrapMode.Clamp, wrapModeV = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear, anisoLevel = 4, hideFlags = HideFlags.DontSave,
            };
            tex.SetPixels(px);
            // Apply rebuilds the mip chain and marks the texture no longer readable, which drops
            // the CPU pixel copy; ShadeAt is the way to read colours back.
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>A five-pointed star of radius r centred at (u0, v0), wrapping around the cue.</summary>
        private static float Star(float u, float v, float u0, float v0, float r)
        {
            // The along-cue offset is scaled by a fixed factor before it is compared with the
            // around-cue offset, so r is measured in around-cue units.
            float du = (u - u0) * 20.714287f;
            // dv is wrapped into -0.5..0.5, so a star centred near v = 0 or 1 continues across the
            // texture seam.
            float dv = Mathf.Repeat(v - v0 + 0.5f, 1f) - 0.5f;
            float d = Mathf.Sqrt(du * du + dv * dv);
            if (d > r) return 0f;
            // arm is 0 in the middle of each angular sector and 1 at its edges.
            float arm = Mathf.Abs(Mathf.Repeat(Mathf.Atan2(dv, du) / 1.2566371f, 1f) - 0.5f) * 2f;
            // The outline radius runs from 0.42 r in a sector's middle to r at its edges, and
            // coverage fades to 0 over 0.02 past it; at the centre, d = 0 gives at least 0.42 r /
            // 0.02, which clamps to 1 for any r above about 0.048.
            return Mathf.Clamp01((r * Mathf.Lerp(0.42f, 1f, arm * arm) - d) / 0.02f);
        }

        /// <summary>CPU mirror of the wizard staff style: gold bands and stars over a wine
        /// shaft, an azure forearm, a cord-crossed wrap and the chalk tip.</summary>
        private static Color WizardShade(float u, float v, Palette p, float grain)
        {
            // Wizard takes gold from Rings and wine from Sleeve; the palette's Shaft and Points
            // colours go unused in this style.
            Color gold = p.Rings, wine = p.Sleeve;
            // Tip chalk is scaled by 0.9 plus up to 0.2 of noise, the same formula every style
            // uses for the tip.
            if (u < TipEnd) return p.Chalk * (WrapEnd + 0.2f * Mathf.PerlinNoise(v * 40f, u * 900f));
            if (u < FerruleEnd) return Ivory;                                   // the ferrule
            Color c;
            if (u < ShaftEnd)
            {
                // The shaft is 25% brighter at the ferrule and darkens to plain wine at the joint.
                c = Color.Lerp(wine * 1.25f, wine, Mathf.InverseLerp(FerruleEnd, ShaftEnd, u)) * (0.88f + 0.18f * grain);
                // u * 28 + v makes a helix that climbs one turn every 1/28 of the length; the 5%
                // slice near 0 is gold, shaded by a sine across its width.
                float bc = Mathf.Repeat(u * 28f + v, 1f);
                if (bc < 0.05f) c = gold * (0.85f + 0.3f * Mathf.Sin(bc / 0.05f * Mathf.PI));
                float stars = 0f;
                // Six stars at u = 0.1, 0.17 … 0.45, alternating between v = 0.25 and 0.75; Max
                // keeps the strongest coverage where two overlap.
                for (int k = 0; k < 6; k++) stars = Mathf.Max(stars, Star(u, v, 0.1f + k * 0.07f, (k % 2) * 0.5f + 0.25f, 0.1f));
                c = Color.Lerp(c, gold * 1.15f, stars);
            }
            else if (u < JointEnd) c = gold;
            else if (u < ForearmEnd)
            {
                c = p.Forearm * (0.85f + 0.3f * grain);                         // azure drum
                // Four rows from u ≈ 0.56 in steps of 0.05, three around, odd rows turned by 0.16.
                float stars = 0f;
                for (int k = 0; k < 4; k++)                                     // rows of stars, staggered
                    for (int j = 0; j < 3; j++)
                        stars = Mathf.Max(stars, Star(u, v, 0.55999994f + k * 0.05f, j / 3f + (k % 2) * 0.16f, 0.13f));
                c = Color.Lerp(c, gold * 1.2f, stars);
            }
            else if (u < WrapEnd)
            {
                c = p.Wrap * (0.8f + 0.5f * Mathf.PerlinNoise(u * 900f, v * 60f)); // wrap
                // Two helices of opposite slope, 60 per unit length with four turns around; a
                // texel within 0.05 of the middle of either is cord.
                float d1 = Mathf.Abs(Mathf.Repeat(u * 60f + v * 4f, 1f) - 0.5f);
                float d2 = Mathf.Abs(Mathf.Repeat(u * 60f - v * 4f, 1f) - 0.5f);
                if (Mathf.Min(d1, d2) < 0.05f) c = gold * WrapEnd;               // criss-cross cord
            }
            else if (u < SleeveEnd) c = wine * (0.75f + 0.3f * grain);
            else c = gold * 0.85f;
            // Rings come last so they override every band; TipEnd and ShaftEnd are not in the list
            // and get no ring.
            foreach (float s in new[] { FerruleEnd, JointEnd, ForearmEnd, WrapEnd, SleeveEnd })
            {
                float dist = Mathf.Abs(u - s);
                // Within 0.004 of a boundary the ring is gold, up to 60% brighter with Glow; from
                // 0.004 to 0.006 the colour is darkened by half, edging each ring on both sides.
                if (dist < 0.004f) c = gold * (1f + 0.3f * Mathf.Clamp(p.Glow, 0f, 2f));
                else if (dist < 0.006f) c = Color.Lerp(c, Color.black, 0.5f);
            }
            // Colour-times-float products also scale alpha, so it is forced back to 1.
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// CPU mirror of the Frontier style: a bronze collar, bronze scrolls and star inlays on
        /// the forearm, a stitched wrap, and a corded sleeve with sparkles.
        /// </summary>
        private static Color FrontierShade(float u, float v, Palette p, float grain)
        {
            // Frontier's inlay colour comes from Points and its bronze from Rings.
            Color lac = p.Points, bronze = p.Rings;
            if (u < TipEnd) return p.Chalk * (WrapEnd + 0.2f * Mathf.PerlinNoise(v * 40f, u * 900f));
            if (u < FerruleEnd) return Ivory;
            Color c;
            if (u < ShaftEnd) c = p.Shaft * (WrapEnd + 0.14f * grain);
            else if (u < JointEnd) c = bronze * (0.85f + 0.2f * Mathf.PerlinNoise(u * 3000f, v * 4f));   // collar
            else if (u < ForearmEnd)
            {
                // t runs 0..1 across the forearm, so the scroll wiggle is tied to the band and not
                // the whole cue.
                float t = Mathf.InverseLerp(JointEnd, ForearmEnd, u);
                c = p.Forearm * (WrapEnd + 0.25f * Mathf.PerlinNoise(u * 2500f, v * 3f));
                foreach (float off in new[] { 0f, 0.5f })                       // bronze scrolls twining between the paired longitudes
                {
                    // Each strand is a longitude displaced by a sine of t; offsets 0 and 0.5 give
                    // two strands half a turn apart.
                    float strand = Mathf.Repeat(v + off + 0.12f * Mathf.Sin(t * 20f), 1f);
                    // d is 0 where the wrapped position is 0.25 or 0.75, so each pass draws two
                    // lines; texels within 0.012 take the bronze scroll colour.
                    float d = Mathf.Abs(strand - 0.5f) - 0.25f;
                    if (Mathf.Abs(d) < 0.012f) c = Color.Lerp(c, bronze * 0.55f, 0.8f);
                    // Short marks appear where this sine is near zero and the texel is within 0.06
                    // of a scroll line.
                    float stem = Mathf.Abs(Mathf.Sin(t * 40f + v * 12.566f + off * 6f));
                    if (Mathf.Abs(d) < 0.06f && stem < 0.08f) c = Color.Lerp(c, bronze * 0.6f, 0.6f);
                }
                // Three rows at u = 0.565, 0.635 and 0.705, four around, the middle row turned by
                // an eighth; they take Points rather than bronze.
                float stars = 0f;
                for (int k = 0; k < 3; k++)                                     // stars down the forearm
                    for (int j = 0; j < 4; j++)
                        stars = Mathf.Max(stars, Star(u, v, 0.565f + k * 0.07f, j / 4f + (k % 2) * 0.125f, 0.09f));
                c = Color.Lerp(c, lac * (1.05f + 0.15f * grain), stars);
            }
            else if (u < WrapEnd)
            {
                c = p.Wrap * (0.85f + 0.5f * Mathf.PerlinNoise(u * 1400f, v * 90f));   // leather
                // The seams lie at v = 0.25 and 0.75, where Repeat(v, 0.5) is 0.25; the Min with 1
                // never changes the result since the distance is at most 0.25.
                float seam = Mathf.Min(Mathf.Abs(Mathf.Repeat(v, 0.5f) - 0.25f), 1f);
                if (seam < 0.012f) c = p.Wrap * 0.5f;
                // Between 0.018 and 0.03 off each seam the stitches show for half of every 1/600
                // of length.
                if (seam > 0.018f && seam < 0.03f && Mathf.Repeat(u * 600f, 1f) < 0.5f) c = lac * 0.7f;
            }
            else if (u < SleeveEnd)
            {
                float t = Mathf.InverseLerp(WrapEnd, SleeveEnd, u);
                c = p.Sleeve * (WrapEnd + 0.25f * Mathf.PerlinNoise(u * 2500f, v * 3f));
                // Four wavy cords around the sleeve, each 0.02 wide.
                if (Mathf.Abs(Mathf.Repeat(v + 0.2f * Mathf.Sin(t * 12f), 0.25f) - 0.125f) < 0.01f)
                    c = Color.Lerp(c, bronze * 0.6f, 0.7f);
                float stars = 0f;
                // Three stars at one station mid-sleeve, a third of a turn apart.
                for (int j = 0; j < 3; j++) stars = Mathf.Max(stars, Star(u, v, 0.9425f, j / 3f, 0.11f));
                c = Color.Lerp(c, lac * 1.1f, stars);                           // sparkles between the cords
            }
            else c = bronze * WrapEnd;
            foreach (float s in new[] { FerruleEnd, JointEnd, ForearmEnd, WrapEnd, SleeveEnd })
            {
                float dist = Mathf.Abs(u - s);
                // Only the JointEnd and WrapEnd rings use Points; the rest are bronze. Rings here
                // are narrower than Wizard's: 0.0025 bright, dark out to 0.004.
                if (dist < 0.0025f) c = (s == JointEnd || s == WrapEnd ? lac : bronze) * (1f + 0.2f * Mathf.Clamp(p.Glow, 0f, 2f));
                else if (dist < 0.004f) c = Color.Lerp(c, Color.black, 0.55f);
            }
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// CPU mirror of the Shinobi style: a lacquered shaft, a brass guard, a forearm with
        /// four brass grooves, a hatched cord wrap, and a brass pommel with one dim strip.
        /// </summary>
        private static Color ShinobiShade(float u, float v, Palette p, float grain)
        {
            // Shinobi takes all its metal from Rings; Points is unused.
            Color brass = p.Rings;
            if (u < TipEnd) return p.Chalk * (WrapEnd + 0.2f * Mathf.PerlinNoise(v * 40f, u * 900f));
            if (u < FerruleEnd) return Ivory;
            Color c;
            if (u < ShaftEnd) c = p.Shaft * (WrapEnd + 0.14f * grain);           // lacquer: micro-grain, never metallic
            else if (u < JointEnd) c = brass * (0.85f + 0.2f * Mathf.PerlinNoise(u * 3000f, v * 4f));   // guard
            else if (u < ForearmEnd)
            {
                float t = Mathf.InverseLerp(JointEnd, ForearmEnd, u);
                c = p.Forearm * (0.88f + 0.28f * Mathf.PerlinNoise(u * 2600f, v * 3f));
                for (int k = 0; k < 4; k++)                                     // grooves widening down the forearm, a bright centreline
                {
                    // Groove centres at v = 0.125, 0.375, 0.625 and 0.875.
                    float arc = k / 4f + 0.125f;
                    // DeltaAngle gives the shortest wrapped difference, so d is the around-cue
                    // distance in turns, at most 0.5, with no break at the seam.
                    float d = Mathf.Abs(Mathf.DeltaAngle(v * 360f, arc * 360f)) / 360f;
                    // Width is 0 until t = 0.12 and grows linearly to 0.07 at t = 1; while it is 0
                    // only the 0.006 dark line draws, so each groove starts as a thin dark score.
                    float w = 0.07f * Mathf.Clamp01((t - 0.12f) / 0.88f);
                    if (d < w)
                    {
                        // rel is 0 at the groove's centre and 1 at its edge, so the brass is
                        // brightest in the middle.
                        float rel = d / Mathf.Max(w, 1e-4f);
                        c = brass * (0.78f + 0.3f * (1f - rel)) * (0.95f + 0.1f * grain);
                        if (d < 0.004f) c = p.Forearm * 1.4f;
                    }
                    else if (d < w + 0.006f) c = Color.Lerp(c, Color.black, 0.6f);
                }
                // Hatching follows a sine around the cue against seven repeats down the forearm
                // and only touches texels whose largest channel is under 0.3, which leaves the
                // brass grooves alone.
                if (Mathf.Abs(Mathf.Sin(v * 50.27f) * 0.5f + 0.5f - Mathf.Repeat(t * 7f, 1f)) < 0.04f
                    && c.maxColorComponent < 0.3f) c = Color.Lerp(c, brass * 0.5f, 0.45f);
            }
            else if (u < WrapEnd)
            {
                // Two diagonal families, 220 per unit length and eight turns around, running in
                // opposite directions.
                float along = Mathf.Repeat(u * 220f + v * 8f, 1f), across = Mathf.Repeat(u * 220f - v * 8f, 1f);
                // seam is the larger distance from the middle of either cell, 0..0.5; above 0.32 a
                // texel lies near a diagonal and shows cord, below it shows darkened Sleeve, and a
                // 0.025 margin around 0.32 is dimmed as an outline.
                float seam = Mathf.Max(Mathf.Abs(along - 0.5f), Mathf.Abs(across - 0.5f));   // hatch on plain cord
                c = seam > 0.32f ? p.Wrap * (0.8f + 0.5f * Mathf.PerlinNoise(u * 3000f, v * 60f)) : p.Sleeve * 0.6f;
                if (Mathf.Abs(seam - 0.32f) < 0.025f) c *= 0.6f;
            }
            else if (u < SleeveEnd)
            {
                float t = Mathf.InverseLerp(WrapEnd, SleeveEnd, u);
                c = p.Sleeve * (WrapEnd + 0.25f * Mathf.PerlinNoise(u * 2500f, v * 3f));
                // Six wavy brass stripes around the sleeve.
                if (Mathf.Abs(Mathf.Repeat(v * 6f + 0.15f * Mathf.Sin(t * 18f), 1f) - 0.5f) < 0.03f)
                    c = Color.Lerp(c, brass * 0.8f, 0.7f);
            }
            else
            {
                float t = Mathf.InverseLerp(SleeveEnd, 1f, u);                  // pommel: one dim strip
                // Brightness follows half a sine, 0.85 at both ends and 1.0 mid-butt; the dim
                // strip spans t 0.47 to 0.63.
                c = brass * (0.85f + 0.15f * Mathf.Sin(t * Mathf.PI));
                if (Mathf.Abs(t - 0.55f) < 0.08f) c *= 0.45f;
            }
            foreach (float s in new[] { FerruleEnd, JointEnd, ForearmEnd, WrapEnd, SleeveEnd })
            {
                float dist = Mathf.Abs(u - s);
                // Brass rings at 1.05, rising to 1.45 at full Glow.
                if (dist < 0.0025f) c = brass * (1.05f + 0.2f * Mathf.Clamp(p.Glow, 0f, 2f));
                else if (dist < 0.004f) c = Color.Lerp(c, Color.black, 0.55f);
            }
            c.a = 1f;
            return c;
        }

        /// <summary>CPU mirror of the Nautical style: anchors on the forearm, a rope wrap and brass trim.</summary>
        private static Color NauticalShade(float u, float v, Palette p, float grain)
        {
            // Nautical's brass comes from Points and its pale trim from Rings.
            Color brass = p.Points, pale = p.Rings;
            if (u < TipEnd) return p.Chalk * (WrapEnd + 0.2f * Mathf.PerlinNoise(v * 40f, u * 900f));
            if (u < FerruleEnd) return Ivory;
            Color c;
            if (u < ShaftEnd) c = p.Shaft * (WrapEnd + 0.14f * grain);
            else if (u < JointEnd) c = pale * (0.8f + 0.25f * Mathf.PerlinNoise(u * 2000f, v * 5f));
            else if (u < ForearmEnd)
            {
                float t = Mathf.InverseLerp(JointEnd, ForearmEnd, u);
                // grain enters the noise's second coordinate here, shifting the broad forearm
                // pattern.
                c = p.Forearm * (0.85f + 0.3f * Mathf.PerlinNoise(u * 300f, v * 2f + grain));
                foreach (float yy in new[] { 0.32f, 0.72f })                     // two staggered rows of anchors
                    for (int k = 0; k < 3; k++)
                    {
                        // Three anchors a third of a turn apart per row; the row at 0.72 is turned
                        // by half a spacing, a sixth of a turn.
                        float x = k / 3f + (yy > 0.5f ? 0.5f / 3f : 0f);
                        // dx and dy are local coordinates around each anchor: wrapped angle over
                        // 0.075 of a turn and the negated forearm offset over 0.16. Only texels
                        // within 1.3 on both axes call RuneArt.Anchor, whose result is the blend
                        // weight toward brass.
                        float dx = Mathf.DeltaAngle(v * 360f, x * 360f) / 360f / 0.075f;
                        float dy = -(t - yy) / 0.16f;
                        if (Mathf.Abs(dx) < 1.3f && Mathf.Abs(dy) < 1.3f)
                            c = Color.Lerp(c, brass * (0.85f + 0.3f * grain), RuneArt.Anchor(dx, dy, 0.08f));
                    }
                // Two brass lines frame the forearm at t = 0.06 and 0.94.
                if (Mathf.Abs(t - 0.06f) < 0.008f || Mathf.Abs(t - 0.94f) < 0.008f) c = brass;
            }
            else if (u < WrapEnd)
            {
                // One rope strand every 1/520 of length with a slight twist, crossed by a finer
                // pattern three times as dense the other way; strand edges are dimmed.
                float seam = Mathf.Repeat(u * 520f + v * 1.5f, 1f), woven = Mathf.Repeat(u * 1560f - v * 6f, 1f);
                c = p.Wrap * (0.7f + 0.35f * Mathf.Sin(seam * Mathf.PI)) * (WrapEnd + 0.15f * Mathf.Sin(woven * Mathf.PI));
                if (seam < 0.06f || seam > 0.94f) c *= 0.55f;
            }
            else if (u < SleeveEnd)
            {
                float t = Mathf.InverseLerp(WrapEnd, SleeveEnd, u);
                c = p.Sleeve * (0.85f + 0.3f * Mathf.PerlinNoise(u * 280f, v * 2f));
                // Only the middle of the sleeve, t 0.41 to 0.59, carries diagonal brass marks.
                if (Mathf.Abs(t - 0.5f) < 0.09f)
                {
                    float mark = Mathf.Repeat(u * 900f + v * 4f, 1f);
                    c = brass * (0.6f + 0.45f * Mathf.Sin(mark * Mathf.PI));
                }
            }
            else
            {
                float t = Mathf.InverseLerp(SleeveEnd, 1f, u);
                c = pale * (0.8f + 0.25f * Mathf.Sin(t * Mathf.PI));
                // Four dim bands across the butt, one in the middle of each quarter.
                if (Mathf.Abs(Mathf.Repeat(t * 4f, 1f) - 0.5f) < 0.08f) c *= 0.55f;
            }
            foreach (float s in new[] { FerruleEnd, JointEnd, ForearmEnd, WrapEnd, SleeveEnd })
            {
                float dist = Mathf.Abs(u - s);
                if (dist < 0.0025f) c = pale * (1.05f + 0.2f * Mathf.Clamp(p.Glow, 0f, 2f));
                else if (dist < 0.004f) c = Color.Lerp(c, Color.black, 0.55f);
            }
            c.a = 1f;
            return c;
        }

        /// <summary>The classic forearm inlays, with a veneer flag for their outlines.</summary>
        private static float Inlay(CueDecor decor, float u, float t, float v, out bool veneer)
        {
            // Returns inlay coverage from 0, bare forearm, up to 1; t is the position across the
            // forearm from joint (0) to wrap (1). veneer is reset first, so any path that does not
            // set it reports false.
            veneer = false;
            switch (decor)
            {
                case CueDecor.SharpPoints:                   // six points narrowing down the forearm, outlined
                {
                    // Six points around, half-width shrinking from 0.16 at the joint to 0 at the
                    // wrap; at t = 0.5 it is 0.08, so points fill 16% of each sixth, and their
                    // 0.04 outline stops at t = 0.97.
                    float wx = 0.16f * (1f - t), ay = Mathf.Abs(Mathf.Repeat(v * 6f, 1f) - 0.5f);
                    veneer = ay >= wx && ay < wx + 0.04f && t < 0.97f;
                    return ay < wx ? 1f : 0f;
                }
                case CueDecor.Diamonds:                      // three staggered rows of outlined diamonds
                {
                    float v0 = 0f;
                    for (int k = 0; k < 3; k++)
                    {
                        // Rows centred at t = 0.2, 0.5 and 0.8, four diamonds around, the middle
                        // row shifted by half.
                        float lx = (t - (0.2f + k * 0.3f)) * 9f;
                        float ly = Mathf.Repeat(v * 4f + (k % 2) * 0.5f, 1f) - 0.5f;
                        // A texel outlined by one row and filled by another reports both, and
                        // Shade lets the fill win by blending it after the outline.
                        float d = Mathf.Abs(lx) + Mathf.Abs(ly) * 2.2f;
                        if (d < 0.5f) v0 = 1f;
                        else if (d < 0.6f) veneer = true;
                    }
                    return v0;
                }
                case CueDecor.Spiral:                        // one outlined band spiralling around
                {
                    // Three turns of the band along the forearm; the first 0.16 of each cycle is
                    // band and the next 0.04 its outline.
                    float l = Mathf.Repeat(t * 3f + v, 1f);
                    veneer = l >= 0.16f && l < 0.2f;
                    return l < 0.16f ? 1f : 0f;
                }
                case CueDecor.Clockwork:                     // toothed gear rings with a hub
                {
                    float v0 = 0f;
                    for (int k = 0; k < 3; k++)
                    {
                        // Gears at t = 0.18, 0.5 and 0.82, two around, each row turned a further
                        // 0.3.
                        float lx = (t - (0.18f + k * 0.32f)) * 7f;
                        float ly = (Mathf.Repeat(v * 2f + k * 0.3f, 1f) - 0.5f) * 2.4f;
                        float d = Mathf.Sqrt(lx * lx + ly * ly), ang = Mathf.Atan2(ly, lx);
                        // The sine runs ten cycles per turn of the angle, so the rim alternates
                        // between 0.35 and 0.49 in ten teeth.
                        float rim = 0.42f + 0.07f * Mathf.Sign(Mathf.Sin(ang * 10f));
                        // The fill is the ring between 0.22 and the rim plus a hub under 0.1;
                        // Clockwork sets no veneer.
                        if (d < rim && d > 0.22f) v0 = 1f;
                        if (d < 0.1f) v0 = 1f;
                    }
                    return v0;
                }
                case CueDecor.Lightning:                     // zigzag bolts, outlined
                {
                    // A triangle wave going 0 to 1 and back, five times down the forearm.
                    float band = Mathf.Abs(Mathf.Repeat(t * 5f, 1f) - 0.5f) * 2f;
                    // Within each third of a turn the bolt swings between 0.25 and 0.75 with band,
                    // tracing the zigzag; the fill stops at t = 0.95.
                    float line = Mathf.Abs(Mathf.Repeat(v * 3f, 1f) - (0.25f + 0.5f * band));
                    veneer = line >= 0.05f && line < 0.09f;
                    return line < 0.05f && t < 0.95f ? 1f : 0f;
                }
                case CueDecor.Scales:                        // rows of round scales with a soft core
                {
                    // Nine rows down the forearm, eight scales around, odd rows shifted half a
                    // scale.
                    float rx = t * 9f, ay = v * 8f + Mathf.FloorToInt(rx) % 2 * 0.5f;
                    // cx runs 0..1 from each row's start, so only the first half of a row can hold
                    // the disc.
                    float cx = Mathf.Repeat(rx, 1f), cy = Mathf.Repeat(ay, 1f) - 0.5f;
                    float d = Mathf.Sqrt(cx * cx + cy * cy);
                    veneer = Mathf.Abs(d - 0.55f) < 0.06f;                         // rim outline
                    // Coverage is 1 at a disc's centre, falls to 0.55 at its rim, then drops to 0;
                    // the outline spans d = 0.49 to 0.61.
                    return d < 0.5f ? 0.55f + 0.45f * (1f - d / 0.5f) : 0f;
                }
                case CueDecor.Cosmos:                        // a field of stars
                {
                    float v0 = 0f;
                    // Twelve stars, four rows from u ≈ 0.555 in steps of 0.05, three around with
                    // odd rows turned by 0.17, radius alternating 0.06 and 0.09; no veneer is set.
                    for (int k = 0; k < 4; k++)
                        for (int j = 0; j < 3; j++)
                            v0 = Mathf.Max(v0, Star(u, v, 0.55499995f + k * 0.05f, j / 3f + (k % 2) * 0.17f, 0.06f + 0.03f * ((k + j) % 2)));
                    if (Mathf.Abs(t - 0.62f - 0.08f * Mathf.Sin(v * 6.283f)) < 0.012f) v0 = 1f;   // one wavy streak around the forearm
                    return v0;
                }
                default:
                {
                    // Every other decor gets four wider points, half-width 0.22 at the joint, with
                    // a 0.035 outline.
                    float wx = 0.22f * (1f - t), ay = Mathf.Abs(Mathf.Repeat(v * 4f, 1f) - 0.5f);
                    veneer = ay >= wx && ay < wx + 0.035f && t < 0.97f;
                    return ay < wx ? 1f : 0f;
                }
            }
        }

        /// <summary>
        /// The four themed styles get their own shaders and every other style takes the classic
        /// path below; grain is two octaves of Perlin noise, 60 and 400 cycles along the cue,
        /// weighted 0.6 and 0.4, the same for all.
        /// </summary>
        private static Color Shade(float u, float v, Palette p)
        {
            if (p.Style == CueStyle.WizardStaff)
                return WizardShade(u, v, p, Mathf.PerlinNoise(u * 60f, v * 3f) * 0.6f + Mathf.PerlinNoise(u * 400f, v * 9f) * 0.4f);
            if (p.Style == CueStyle.Frontier)
                return FrontierShade(u, v, p, Mathf.PerlinNoise(u * 60f, v * 3f) * 0.6f + Mathf.PerlinNoise(u * 400f, v * 9f) * 0.4f);
            if (p.Style == CueStyle.Shinobi)
                return ShinobiShade(u, v, p, Mathf.PerlinNoise(u * 60f, v * 3f) * 0.6f + Mathf.PerlinNoise(u * 400f, v * 9f) * 0.4f);
            if (p.Style == CueStyle.Nautical)
                return NauticalShade(u, v, p, Mathf.PerlinNoise(u * 60f, v * 3f) * 0.6f + Mathf.PerlinNoise(u * 400f, v * 9f) * 0.4f);
            float grain = Mathf.PerlinNoise(u * 60f, v * 3f) * 0.6f + Mathf.PerlinNoise(u * 400f, v * 9f) * 0.4f;
            // Glow 1 gives 1.35, and any Glow of 2 or more caps at 1.7.
            float light = 1f + 0.35f * Mathf.Clamp(p.Glow, 0f, 2f);

            Color c;
            if (u < TipEnd) c = p.Chalk * (WrapEnd + 0.2f * Mathf.PerlinNoise(v * 40f, u * 900f));  // chalked tip, shy of the ferrule
            else if (u < FerruleEnd) c = Ivory;                                                    // ferrule band
            else if (u < ShaftEnd) c = p.Shaft * (WrapEnd + 0.14f * grain);                       // the shaft
            else if (u < JointEnd) c = p.Rings;                                                  // buffed joint neck
            else if (u < ForearmEnd)                                                             // forearm: inlay band only
            {
                float t = Mathf.InverseLerp(JointEnd, ForearmEnd, u);
                float diamond = Inlay(p.Decor, u, t, v, out bool veneer);
                c = p.Forearm * (0.8f + 0.35f * grain);                                          // dark hue showing through the gaps
                if (veneer) c = Color.Lerp(p.Rings, Color.black, 0.35f);                         // ink hairlines around each panel
                if (diamond > 0f)
                {
                    // Glow is not clamped here, but Color.Lerp clamps its weight; Glow 1 over full
                    // coverage blends the inlay 35% toward white.
                    float warm = p.Glow > 0f ? 0.35f * p.Glow * diamond : 0f;                    // glow brightens the inlay
                    c = Color.Lerp(c, Color.Lerp(p.Points * (0.92f + 0.1f * grain) * light, Color.white, warm),
                                   Mathf.Clamp01(diamond));
                }
            }
            else if (u < WrapEnd)                                                                // wrap: woven hatch
            {
                // Two opposite diagonal sines multiplied give a checked weave from 0 to 1.
                float weave = 0.5f + 0.5f * Mathf.Sin((u * 900f + v * 40f) * 3.1f) * Mathf.Sin((u * 900f - v * 40f) * 3.1f);
                c = p.Wrap * (0.75f + 0.35f * weave + 0.25f * Mathf.PerlinNoise(u * 900f, v * 60f));
            }
            else if (u < SleeveEnd)                                                              // sleeve
            {
                c = p.Sleeve * (0.65f + 0.3f * grain);
                // Eight diamond crests around the sleeve's middle; Plain decor skips them.
                if (p.Decor != CueDecor.Plain && Mathf.Abs(Mathf.InverseLerp(WrapEnd, SleeveEnd, u) - 0.5f) * 6f
                    + Mathf.Abs(Mathf.Repeat(v * 8f, 1f) - 0.5f) * 2f < 0.55f)                   // small crests around the sleeve
                    c = Color.Lerp(p.Points, Color.white, 0.25f) * light;
            }
            else c = Bumper;                                                                     // rubber bumper

            foreach (float s in new[] { FerruleEnd, JointEnd, ForearmEnd, WrapEnd, SleeveEnd })  // boundary ink rings
            {
                float dist = Mathf.Abs(u - s);
                // The classic rings are the narrowest of all styles: 0.0015 bright, then dark out
                // to 0.003.
                if (dist < 0.0015f) c = p.Rings * WrapEnd * light;
                else if (dist < 0.003f) c = Color.Lerp(c, Color.black, 0.6f);
            }
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// Besides seeding Default, Chalk, Ivory and Bumper are read directly: Ivory paints every
        /// ferrule and Bumper the classic butt.
        /// </summary>
        private static readonly Color Chalk = new Color(0.16f, 0.32f, 0.62f);
        private static readonly Color Ivory = new Color(0.95f, 0.93f, 0.86f);
        private static readonly Color Maple = new Color(0.93f, 0.81f, 0.60f);
        private static readonly Color Silver = new Color(0.82f, 0.82f, 0.85f);
        private static readonly Color Rosewood = new Color(0.30f, 0.13f, 0.06f);
        private static readonly Color Linen = new Color(0.07f, 0.07f, 0.08f);
        private static readonly Color Bumper = new Color(0.03f, 0.03f, 0.03f);

        /// <summary>
        /// A violet five-pointed star with a gold rim and a soft halo, built on the CPU once
        /// and cached.
        /// </summary>
        public static Sprite CrystalSprite
        {
            get
            {
                // Unity's object test also fails once the sprite has been destroyed, which
                // triggers a rebuild.
                if (crystal) return crystal;
                const int n = 96;
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // dx and dy run -1..1 across the square, so r = 1 touches the edges.
                        float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        // Subtracting a quarter turn lines the sectors up so one point faces +Y.
                        float ang = Mathf.Atan2(dy, dx) - Mathf.PI / 2f;
                        float arm = Mathf.Abs(Mathf.Repeat(ang / 1.2566371f, 1f) - 0.5f) * 2f;
                        float edge = Mathf.Lerp(0.36f, 0.8f, arm * arm);
                        var c = new Color(0.75f, 0.45f, 1f, Mathf.Clamp01(0.45f * (1f - r)));   // halo
                        // Halo, rim and fill are tested in that order, each overriding the one
                        // before.
                        if (r < edge + 0.06f) c = new Color(1f, 0.82f, 0.38f, 1f);              // gold rim
                        if (r < edge)
                        {
                            float swirl = 0.6f + 0.4f * Mathf.Sin(ang * 5f + r * 4f);
                            c = Color.Lerp(new Color(0.5f, 0.2f, 0.85f), new Color(0.92f, 0.8f, 1f),
                                           swirl * (1f - r / Mathf.Max(edge, 0.01f)) + 0.15f);
                            c.a = 1f;
                        }
                        // Alpha fades to 0 over the last twelfth of the radius and stays 0 beyond
                        // r = 1, so the corners are transparent.
                        c.a *= Mathf.Clamp01((1f - r) * 12f);
                        px[y * n + x] = c;
                    }
                var t = new Texture2D(n, n, TextureFormat.RGBA32, false)
                {
                    name = "WizardCrystal", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave,
                };
                t.SetPixels(px);
                t.Apply(false, true);
                // Pivot at the centre, 96 pixels per unit, so the sprite is one unit across.
                crystal = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), n);
                crystal.hideFlags = HideFlags.DontSave;
                return crystal;
            }
        }

        private static Sprite crystal;

        /// <summary>The cue's colour at a point, shaded on the CPU.</summary>
        public static Color ShadeAt(float u, float v, Palette p) => Shade(Mathf.Clamp01(u), Mathf.Repeat(v, 1f), p);

        /// <summary>0 matte, 1 polished metal, 0.85 gilt, and the boundary rings between.</summary>
        public static float MetalAt(float u, Palette p)
        {
            // Any point within 0.003 of a boundary returns 0.9, WrapEnd's value, for every style,
            // whatever width that style draws its rings.
            foreach (float s in new[] { FerruleEnd, JointEnd, ForearmEnd, WrapEnd, SleeveEnd })
                if (Mathf.Abs(u - s) < 0.003f) return WrapEnd;
            if (u >= ShaftEnd && u < JointEnd) return 1f;                       // joint neck
            // Frontier and Shinobi mark forearm, sleeve and butt as gilt but leave the wrap matte;
            // the classic and Wizard styles have metal only at rings and joint. u is not clamped,
            // so values past 1 count as butt.
            if ((p.Style == CueStyle.Frontier || p.Style == CueStyle.Shinobi) &&
                ((u >= JointEnd && u < ForearmEnd) || (u >= WrapEnd && u < SleeveEnd) || u >= SleeveEnd))
                return 0.85f;                                                   // forearm, sleeve and butt: gilt only
            if (p.Style == CueStyle.Nautical && u >= SleeveEnd) return 0.85f;    // butt: gilt
            return 0f;
        }

        /// <summary>The joint's own station along the cue.</summary>
        public static float JointAt => JointEnd;

        /// <summary>Where the forearm ends and the wrap begins.</summary>
        public static float WrapStart => ForearmEnd;
    }
}
