/*
 * Generates the desert stage's art at runtime: two tiling ground textures and a set of sprites,
 * each computed pixel by pixel from math and noise. Every public property or method checks its own
 * static cache and builds only when that cache is empty, so later calls return the same object.
 * Most sprites pass a per-pixel colour function to Build, which supersamples it and wraps the
 * result in a texture and sprite. The ground tiles and the rug write their pixels directly, using
 * Periodic noise or wrapped coordinates so their edges repeat. ResetStatics clears every cache
 * when the runtime subsystems register, so the next access rebuilds.
 */
using UnityEngine;
using static ElteRel.Core.RuneArt;


namespace ElteRel.Game.Stage {
    /// <summary>
    /// Procedural textures and sprites for the showpiece stage - a sun-baked Wild West set:
    /// adobe clay ground, cacti, mesas and tumbleweeds, all drawn from procedural noise (sprites are 2x2
    /// supersampled once, tiles via tiled noise), matching the solid characters of the table. Cached. Runtime-only.
    /// </summary>
    public static class DesertArt {
        /// <summary>Desert floor: tiling noise sand plus faint wind streaks and scattered pebbles.</summary>
        public static Texture2D Ground {
            // The cache check uses Unity's object truth test, so a null texture and a destroyed
            // one both trigger a rebuild. The 256x256 tile blends three octaves of Periodic noise
            // with weights .5, .3 and .2, which sum to 1, so n is a weighted average of the
            // octaves.
            get {
                if (ground) return ground;
                var px = new Color32[256 * 256];
                for (int y = 0; y < 256; ++y) {
                    for (int x = 0; x < 256; ++x) {
                        float n = Periodic(x, y, 16, 1) * .5f + Periodic(x, y, 32, 2) * .3f + Periodic(x, y, 64, 3) * .2f;
                        Color c = Color.Lerp(new Color(.55f, .36f, .2f), new Color(.78f, .56f, .32f), n); // baked sun: orange-brown sand
                        // Wind streaks come from a sine with exactly 9 periods across the
                        // 256-pixel width, so it tiles. Its phase is shifted by 6 times a noise
                        // value, which bends the lines. streak runs 0..1 and scales brightness
                        // between .92 and 1.02.
                        float streak = .5f + .5f * Mathf.Sin((x + 6 * Periodic(x, y, 64, 5)) / 256f * Mathf.PI * 2f * 9f);
                        c *= .92f + .1f * streak;
                        // Pebbles: the tile is split into an 8x8 grid of 32-pixel cells. Cells
                        // whose hash falls below .3 get a darkened disc of radius 3.2 at their
                        // centre. Cell indices are taken mod 8, so the pattern matches across the
                        // wrap.
                        int cx = x / 32, cy = y / 32;
                        if (Hash(cx % 8, cy % 8, 4) < .3f) { // pebbles
                            // Distance from the cell centre. For example, x=50 lies in cell cx=1,
                            // whose centre is 48, so dx=2. On the centre row di=2, which blends
                            // .7*(1-2/3.2) ≈ .26 toward pebble grey.
                            float di = Mathf.Sqrt((x - (cx + .5f) * 32) * (x - (cx + .5f) * 32) + (y - (cy + .5f) * 32) * (y - (cy + .5f) * 32));
                            if (di < 3.2f) c = Color.Lerp(c, new Color(.42f, .33f, .27f), .7f * (1 - di / 3.2f));
                        }
                        // Cracks are thin contour lines where a fourth noise layer passes within
                        // .012 of .5.
                        if (Mathf.Abs(Periodic(x, y, 32, 9) - .5f) < .012f) c *= .82f; // dried cracks
                        c.a = 1;
                        px[y * 256 + x] = c;
                    }
                }
                // The texture is mipmapped and uses Repeat wrap so it can be tiled across the
                // floor. HideFlags.DontSave keeps the generated asset out of saved scenes.
                ground = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "DesertGround", wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
                ground.SetPixels32(px);
                // Apply(true, true) generates the mip chain and then drops the CPU-side copy, so
                // the pixels can't be read or rewritten afterwards.
                ground.Apply(true, true);
                return ground;
            }
        }

        /// <summary>
        /// Per-variant caches. The array lengths set how many variants Cactus and Rock accept,
        /// because variants are reduced modulo Length.
        /// </summary>
        static Sprite[] cacti = new Sprite[2];
        static Sprite[] rocks = new Sprite[2];
        static Texture2D ground;


        /// <summary>Tall (0) or short (1) saguaro with two arms.</summary>
        public static Sprite Cactus(int variant) {
            // Any int is folded into 0..Length-1 through its absolute value; with two slots, -3
            // becomes 1.
            variant = Mathf.Abs(variant) % cacti.Length;
            if (cacti[variant]) return cacti[variant];
            bool tall = variant == 0;
            // The sprite is 96x128 pixels at 128 pixels per unit, so 0.75 by 1 world units, with
            // the pivot near the base. Build supplies u across -1..1 and v from 0 up to 128/96, so
            // the cactus is laid out in those units.
            return cacti[variant] = Build("Cactus" + variant, 96, 128, new Vector2(.5f, .02f), 128, (u, v) => {
                Color col = Color.clear;
                // Soft ground shadow: a flat ellipse centred at v=.02 whose alpha fades linearly
                // to zero at its rim.
                float bd = u * u / .25f + (v - .02f) * (v - .02f) / .0015f;
                if (bd < 1) col = new Color(0, 0, 0, .4f * (1 - bd));
                // q holds the normalised horizontal position across whichever limb covers the
                // pixel, with -2 meaning none. Later shapes overwrite earlier ones, so arms and
                // elbows draw over the trunk.
                float q = -2;
                float s = Limb(0, .02f, tall ? .82f : .66f, .13f, u, v);
                if (s > -1.5f) q = s;
                // Arm x offsets and base heights. Each arm top is its base plus .26 for the tall
                // variant or .18 for the short one.
                float[] sx = { -.32f, .3f }, sy = { tall ? .38f : .3f, tall ? .5f : .38f };
                for (int k = 0; k < 2; ++k) {
                    float t = Limb(sx[k], sy[k], sy[k] + (tall ? .26f : .18f), .085f, u, v);
                    if (t > -1.5f) q = t;
                    // Elbow: a horizontal band .08 above and below the arm base, spanning from
                    // u=.05 out to the arm's centre on that arm's side. It reuses q with the
                    // vertical offset, which reaches ±.4 at the band edges, so the elbow shades
                    // like a horizontal cylinder.
                    if (v > sy[k] - .08f && v < sy[k] + .08f && u * Mathf.Sign(sx[k]) > .05f && u * Mathf.Sign(sx[k]) < Mathf.Abs(sx[k])) q = (v - sy[k]) / .08f * .4f; // elbow joint
                }
                if (q > -1.5f) {
                    // Cylindrical shading from q: a cosine falloff plus a tilt that lights the
                    // negative side. At q=0 shade is .9, at q=1 about .55+.35*.17-.2 ≈ .41, and at
                    // q=-1 about .81.
                    float shade = .55f + .35f * Mathf.Cos(q * 1.4f) - .2f * q;
                    Color cc = new Color(.27f, .47f, .24f) * shade;
                    if (Mathf.Abs(Mathf.Sin(q * 7f)) < .18f) cc *= .8f; // spine grooves
                    cc.a = 1;
                    col = cc;
                }
                return col;
            });
        }


        // signed horizontal offset across a vertical limb with a rounded top; below -1.5 when outside it
        internal static float Limb(float x0, float y0, float y1, float w, float uu, float vv) {
            if (vv < y0 || vv > y1 + w) return -2;
            float dy = Mathf.Max(0, vv - y1), dx = uu - x0;
            return Mathf.Sqrt(dx * dx + dy * dy) < w ? dx / w : -2;
        }


        /// <summary>A low mesa with layered strata - reads as heavier cover.</summary>
        public static Sprite Rock(int variant) {
            // Folds any variant into the two cached slots, as Cactus does.
            variant = Mathf.Abs(variant) % rocks.Length;
            if (rocks[variant]) return rocks[variant];
            // Variant 0 uses a flatter ellipse, .55 tall against .7.
            float squash = variant == 0 ? .55f : .7f;
            // The sprite is 96x64 at 96 pixels per unit, so v runs from 0 to 64/96 here.
            return rocks[variant] = Build("Rock" + variant, 96, 64, new Vector2(.5f, .05f), 96, (u, v) => {
                float ex = u / .9f, ey = (v - .3f) / squash;
                // d is the squared ellipse radius, centred at v=.3 with horizontal radius .9. A
                // sine whose phase shifts with the variant ripples it, giving each variant a
                // different lumpy outline. d<=1 is inside the mesa.
                float d = ex * ex + ey * ey + .08f * Mathf.Sin(u * 13f + variant);
                // The bottom rows below v=.04 stay transparent before any shadow test.
                if (v < .04f) return Color.clear;
                Color cc;
                if (d > 1) {
                    // Outside the mesa, a wide, thin shadow ellipse sits at v=.08 with a vertical
                    // radius of about .18 and fades to clear.
                    float bd = u * u + (v - .08f) * (v - .08f) * 30f;
                    return bd < 1 ? new Color(0, 0, 0, .35f * (1 - bd)) : Color.clear;
                }
                // Dome shading is brightest toward the middle, where sqrt(1-d) peaks. It darkens
                // to the right and lightens upward.
                float shade = .6f + .4f * Mathf.Sqrt(Mathf.Max(0, 1 - d)) - .25f * ex + .15f * ey;
                cc = new Color(.72f, .5f, .34f) * shade;
                if (Mathf.Abs(Mathf.Sin(v * 30f + u * 4f)) < .08f) cc *= .85f; // strata
                // Edge antialiasing: alpha ramps from 0 at d=1 to full at d≈.967, a band 1/30 of
                // the radius wide.
                cc.a = Mathf.Clamp01((1 - d) * 30);
                return cc;
            });
        }


        /// <summary>Cactus in a clay pot - tall (0) or short (1) column with a single arm.</summary>
        public static Sprite PottedCactus(int variant) {
            // Folds any variant into the two potted slots and returns the cached sprite if
            // present.
            variant = Mathf.Abs(variant) % potted.Length;
            if (potted[variant]) return potted[variant];
            // The sprite is 64x96, so Build's v reaches 1.5; vy rescales it to 0..1 over the
            // sprite height, while u keeps -1..1 across the width.
            return potted[variant] = Build("PottedCactus" + variant, 64, 96, new Vector2(.5f, .03f), 96, (u, v) => {
                Color clay = new Color(.72f, .38f, .2f);
                float vy = v * 64f / 96f;
                Color c = Color.clear;
                float shadow = u * u / .6f + (vy - .02f) * (vy - .02f) / .0006f;
                if (shadow < 1) c = new Color(0, 0, 0, .45f * (1 - shadow));
                // The pot flares from half-width .42 at its base to .5 by vy=.32 and is clamped
                // there. Its body spans vy .02 to .34.
                float potW = .42f + .08f * Mathf.Clamp01((vy - .02f) / .3f);
                if (vy > .02f && vy < .34f && Mathf.Abs(u) < potW) {
                    float pu = u / potW;
                    // pu runs -1..1 across the pot, and the same cosine-plus-tilt lighting used
                    // for the cacti rounds it.
                    c = clay * (.55f + .5f * Mathf.Cos(pu * 1.4f) - .15f * pu);
                    c.a = 1;
                    if (Mathf.Abs(vy - .29f) < .025f) c = new Color(.86f, .55f, .3f) * (.9f + .1f * Mathf.Cos(pu)); // pot rim
                }
                // Stem width and height differ per variant. The stem starts at .33, overlapping
                // the pot top at .34, and ends in a semicircle of radius stemW above top.
                float stemW = variant == 0 ? .2f : .17f, top = variant == 0 ? .92f : .78f;
                float su = Mathf.Abs(u) / stemW;
                if ((vy >= .33f && vy < top && su < 1) || (vy >= top && new Vector2(u, vy - top).magnitude < stemW)) {
                    Color g = new Color(.26f, .48f, .25f) * (.55f + .45f * Mathf.Cos(Mathf.Min(su, 1) * 1.3f) - .15f * u / stemW);
                    // Ribs darken where sin(5u/stemW) is near zero. Inside the stem that happens
                    // on the centre line and at about ±.63 of the half-width.
                    if (Mathf.Abs(Mathf.Sin(u / stemW * 5f)) < .2f) g *= .82f; // ribs
                    c = g;
                    c.a = 1;
                }
                // The single arm sits right of the stem for variant 0 and left for variant 1. It
                // is a vertical segment from vy .5 to .68 around armX, plus a horizontal elbow
                // from the stem centre out to armX between .48 and .56. It is drawn last, so it
                // covers the stem.
                float armX = variant == 0 ? .3f : -.28f;
                if ((vy > .5f && vy < .68f && Mathf.Abs(u - armX) < .09f) || (vy >= .48f && vy < .56f && u * Mathf.Sign(armX) > 0 && u * Mathf.Sign(armX) < Mathf.Abs(armX))) {
                    c = new Color(.24f, .44f, .23f) * .9f; // arm
                    c.a = 1;
                }
                return c;
            });
        }


        /// <summary>Wooden barrel - staves with metal hoops.</summary>
        public static Sprite Barrel {
            get {
                if (barrel) return barrel;
                // The sprite is 80x104 at 80 pixels per unit, so v runs 0..1.3 and the body fills
                // .05 to 1.25.
                return barrel = Build("Barrel", 80, 104, new Vector2(.5f, .03f), 80, (u, v) => {
                    if (v < .05f || v > 1.25f) return Color.clear;
                    // The half-width bulges from .36 at the ends to .42 at mid-height, following a
                    // half sine over the body.
                    float bulge = .36f + .06f * Mathf.Sin(Mathf.Clamp01((v - .05f) / 1.2f) * Mathf.PI);
                    if (Mathf.Abs(u) > bulge) return Color.clear;
                    float ux = u / bulge;
                    float shade = .55f + .45f * Mathf.Cos(ux * 1.4f) - .2f * ux;
                    Color cc = new Color(.34f, .17f, .08f) * shade;
                    // Seams fall where ux*3.5 crosses an integer, seven across the width. Pixels
                    // within .04 of each crossing are darkened.
                    if (Mathf.Abs(Mathf.Repeat(ux * 3.5f, 1f) - .5f) > .46f) cc *= .75f; // stave seams
                    // vv renormalises the height to 0..1 over the body. Hoops are bands at 18% and
                    // 82% of it, lit by the same shade.
                    float vv = (v - .05f) / 1.2f;
                    if (Mathf.Abs(vv - .18f) < .035f || Mathf.Abs(vv - .82f) < .035f) cc = new Color(.86f, .63f, .3f) * (.55f + .5f * shade); // hoops
                    // Soft side edges: alpha reaches 1 once a pixel is 1/60 unit inside the bulge.
                    cc.a = Mathf.Clamp01((bulge - Mathf.Abs(u)) * 60);
                    return cc;
                });
            }
        }


        /// <summary>Spoked wagon wheel.</summary>
        public static Sprite WagonWheel {
            get {
                if (wheel) return wheel;
                // The sprite is 96x96 at 96 pixels per unit with a centre pivot. The wheel is
                // centred at u=0, v=.5 and built as concentric bands by radius.
                return wheel = Build("WagonWheel", 96, 96, new Vector2(.5f, .5f), 96, (u, v) => {
                    float x = u, y = v - .5f;
                    float r = Mathf.Sqrt(x * x + y * y);
                    Color wood = new Color(.45f, .29f, .15f);
                    if (r > .48f) return Color.clear;
                    // The outer band from .4 to .48 is the iron tyre, whose alpha fades over the
                    // last 1/60 of radius. Further in come the wooden felloe (.34 to .4) and the
                    // hub (below .08).
                    if (r > .4f) return new Color(.28f, .27f, .26f, Mathf.Clamp01((.48f - r) * 60)); // iron tyre
                    if (r > .34f) return wood * .9f + new Color(0, 0, 0, 1);
                    if (r < .08f) return wood * .75f + new Color(0, 0, 0, 1);
                    float ang = Mathf.Atan2(y, x);
                    // Angle steps of PI/5 give 10 sectors. A pixel is a spoke when it lies within
                    // .08 of a sector boundary, so there are 10 spokes, and the gaps between them
                    // stay transparent.
                    if (Mathf.Abs(Mathf.Repeat(ang / (Mathf.PI / 5f), 1f) - .5f) > .42f) return wood * 1.05f + new Color(0, 0, 0, 1); // spokes
                    return Color.clear;
                });
            }
        }


        /// <summary>Tumbleweed - tangled ring loops in mottled brown.</summary>
        public static Sprite Tumbleweed {
            get {
                if (tumbleweed) return tumbleweed;
                // A fixed seed gives the same loop layout on each build. The loops are computed
                // before Build, so the colour lambda only reads them.
                var rng = new System.Random(12);
                var loops = new (Vector2 c, float r, float w)[18];
                // There are 18 rings, with centres within ±.25 of the middle, radii from .18 to
                // .44 and line half-widths from .012 to .022. All of these are doubled below to
                // match p's scale.
                for (int i = 0; i < loops.Length; ++i) loops[i] = (new Vector2((float)rng.NextDouble() - .5f, (float)rng.NextDouble() - .5f) * .5f, .18f + .26f * (float)rng.NextDouble(), .012f + .01f * (float)rng.NextDouble());
                return tumbleweed = Build("Tumbleweed", 128, 128, new Vector2(.5f, .5f), 128, (u, v) => {
                    // p is (u, v-.5) doubled, so the sprite maps to x -2..2 and y -1..1, clipped
                    // to a disc of radius .98.
                    Vector2 p = new(u, v - .5f);
                    p *= 2;
                    if (p.magnitude > .98f) return Color.clear;
                    float best = 0;
                    foreach (var l in loops) {
                        // Coverage per ring falls linearly from 1 on the ring to 0 at its doubled
                        // width, and the pixel keeps the strongest ring.
                        float d = Mathf.Abs((p - l.c * 2).magnitude - l.r * 2);
                        best = Mathf.Max(best, Mathf.Clamp01(1 - d / (l.w * 2)));
                    }
                    // An outer rim ring at radius .9 and width .05, at 80% strength, binds the
                    // loops into a ball.
                    best = Mathf.Max(best, Mathf.Clamp01(1 - Mathf.Abs(p.magnitude - .9f) / .05f) * .8f);
                    // Colour comes from Perlin noise alone and alpha from coverage, so the gaps
                    // between strands are transparent.
                    Color c = Color.Lerp(new Color(.42f, .27f, .13f), new Color(.82f, .66f, .42f), Mathf.PerlinNoise(u * 9 + 3, v * 9));
                    c.a = best;
                    return c;
                });
            }
        }


        // 2x2 supersampled sprite builder.
        delegate Color Pixel(float u, float v);
        /// <summary>
        /// Samples f four times per pixel on a 2x2 grid at quarter offsets. u spans -1..1 across
        /// the width, while v is the row position divided by the width, so it runs 0..h/w;
        /// non-square callers rescale v themselves. Samples are averaged premultiplied: two opaque
        /// red and two clear samples give alpha .5, and after dividing back by alpha the pixel is
        /// full red rather than dark red.
        /// </summary>
        static Sprite Build(string name, int w, int h, Vector2 pivot, float ppu, Pixel f) {
            var px = new Color[w * h];
            for (int y = 0; y < h; ++y)
                for (int x = 0; x < w; ++x) {
                    Color acc = Color.clear;
                    for (int s = 0; s < 4; ++s) {
                        float u = ((x + .25f + .5f * (s & 1)) / w) * 2 - 1;
                        float v = (y + .25f + .5f * (s >> 1)) / w;
                        Color c = f(u, v);
                        acc += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                    }
                    acc *= .25f;
                    // Near-zero coverage becomes clear instead of dividing by almost nothing.
                    px[y * w + x] = acc.a > 1e-4f ? new Color(acc.r / acc.a, acc.g / acc.a, acc.b / acc.a, acc.a) : Color.clear;
                }
            // Clamp wrap stops bilinear filtering from bleeding across opposite edges. No mipmaps
            // are generated.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            tex.SetPixels(px);
            // Apply uploads the pixels and drops the CPU copy, leaving the texture unreadable.
            tex.Apply(false, true);
            // The sprite covers the whole texture, with no extrusion and a full-rect mesh. ppu
            // sets its world size.
            var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, ppu, 0, SpriteMeshType.FullRect);
            sprite.name = name;
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }


        // periodic value noise so the ground tile has no seams
        static float Periodic(int x, int y, int cell, int seed) {
            int w = 256 / cell;
            float fx = (float)x / cell, fy = (float)y / cell;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float ax = fx - x0, ay = fy - y0;
            ax = ax * ax * (3 - 2 * ax); ay = ay * ay * (3 - 2 * ay);
            float a = Hash(x0 % w, y0 % w, seed), b = Hash((x0 + 1) % w, y0 % w, seed), c = Hash(x0 % w, (y0 + 1) % w, seed), d = Hash((x0 + 1) % w, (y0 + 1) % w, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, ax), Mathf.Lerp(c, d, ax), ay);
        }


        /// <summary>
        /// Shared saloon palette. Colours are scaled freely, for example Gunmetal*3, and are not
        /// clamped here.
        /// </summary>
        static readonly Color Oxblood = new(.196f, .098f, .106f), Midnight = new(.09f, .098f, .106f), WalnutDark = new(.149f, .09f, .059f),
            Gold = new(.596f, .443f, .231f), HideDark = new(.286f, .208f, .169f), Gunmetal = new(.161f, .176f, .196f);
        static Sprite[] potted = new Sprite[2];
        static Sprite barrel, wheel, tumbleweed, cueRack, post, lantern, rug, wall, chair, crest;
        static Texture2D floorboards;


        /// <summary>
        /// Runs when runtime subsystems register, before the first scene loads. With domain reload
        /// disabled, this drops cached references from the previous play session so they rebuild on
        /// next access. Each cache field has to be cleared here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() {
            ground = null;
            cacti = new Sprite[2];
            rocks = new Sprite[2];
            tumbleweed = null;
            wheel = null;
            barrel = null;
            floorboards = null;
            cueRack = null;
            post = null;
            lantern = null;
            rug = null;
            wall = null;
            chair = null;
            crest = null;
            potted = new Sprite[2];
        }


        /// <summary>Saloon floor: plush oxblood carpet with a diamond lattice, gold stars and horseshoes. 256px tile.</summary>
        public static Texture2D Floorboards {
            // Despite the field name, this builds the saloon carpet tile. grain mixes fine and
            // broad Perlin noise for pile texture.
            get {
                if (floorboards) return floorboards;
                var px = new Color32[256 * 256];
                for (int y = 0; y < 256; ++y)
                    for (int x = 0; x < 256; ++x) {
                        float grain = .88f + .14f * Mathf.PerlinNoise(x * .9f, y * .9f) + .05f * Mathf.PerlinNoise(x * .12f, y * .12f);
                        Color c = Oxblood * 1.25f * grain; // plush carpet, darker and deeper than it looks
                        // u and v rotate the grid 45 degrees into 64-pixel diamond cells. cu and
                        // cv measure the offset from the cell centre on each axis, and sd is the
                        // distance to the nearest diamond edge scaled by 64. Below 3.2 is walnut
                        // edging; below 1.2 or near 3.6 is midnight.
                        float u = (x + y) / 64f, v = (x - y) / 64f;
                        float cu = Mathf.Abs(Mathf.Repeat(u, 1) - .5f), cv = Mathf.Abs(Mathf.Repeat(v, 1) - .5f);
                        float sd = Mathf.Min(.5f - cu, .5f - cv) * 64;
                        if (sd < 3.2f) c = WalnutDark * 1.3f * grain; // edging across the diamond points
                        if (sd < 1.2f || Mathf.Abs(sd - 3.6f) < .6f) c = Midnight * grain; // fringe and thread at the borders
                        // Stars sit on lattice corners. Rounding u and v finds the nearest corner,
                        // and inverting the rotation gives its pixel position; for example pu=1,
                        // pv=0 maps to x=32, y=32.
                        float pu = Mathf.Round(u), pv = Mathf.Round(v);
                        float cx = (pu + pv) * .5f * 64, cy = (pu - pv) * .5f * 64;
                        // Offsets are wrapped into -128..128, so a star centred near one edge also
                        // draws across the opposite edge of the tile.
                        float ddx = Mathf.Repeat(x - cx + 128, 256) - 128, ddy = Mathf.Repeat(y - cy + 128, 256) - 128;
                        float s = Star(ddx / 9f, ddy / 9f, 9f / 81f, .42f); // repeating gold star lattice
                        if (s > 0) c = Color.Lerp(c, Gold * grain, s);
                        // Horseshoes sit at the centres of checkerboard cells where du+dv is even.
                        // Moving one full tile shifts u and v by 4 each, or by +4 and -4, so
                        // parity and every motif line up across the seam. For negative sums C# %
                        // yields -1 on odd values, so only even cells match.
                        float du = Mathf.Floor(u), dv = Mathf.Floor(v);
                        if (((int)du + (int)dv) % 2 == 0) {
                            float ccx = (du + .5f + dv + .5f) * .5f * 64, ccy = (du + .5f - (dv + .5f)) * .5f * 64;
                            float dx = Mathf.Repeat(x - ccx + 128, 256) - 128, dy = Mathf.Repeat(y - ccy + 128, 256) - 128;
                            float h = Horseshoe(dx, dy, 8);
                            if (h > 0) c = Color.Lerp(c, Gold * .85f * grain, h); // repeating horseshoe lattice
                        }
                        c.a = 1f;
                        px[y * 256 + x] = c;
                    }
                // The texture is mipmapped and repeating, like the ground.
                var t = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "SaloonCarpet", wrapMode = TextureWrapMode.Repeat, // plush carpet, not floorboards
                    filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
                // The field is assigned before the pixels are filled; mips are built and the CPU
                // copy is dropped.
                floorboards = t; floorboards.SetPixels32(px); floorboards.Apply(true, true);
                return floorboards;
            }
        }


        // -------------------------------------------------------------- set pieces ---

        // horseshoe ring with its open end cut away at -y
        static float Horseshoe(float x, float y, float r) {
            float d = Mathf.Sqrt(x * x + y * y);
            float band = Mathf.Clamp01((r * .22f - Mathf.Abs(d - r * .78f)) * 128f / r * 2);
            return y < -r * .25f && Mathf.Abs(x) < r * .45f ? 0 : band;
        }


        /// <summary>Nine-sliced carpet rug border - dark bands, a wavy gold vine with curls, leaves and horseshoes, starred corner medallions. 256x256.</summary>
        public static Sprite Rug {
            // Draws 256x256 border art for nine-slicing. i is how far the pixel lies inside the
            // nearest edge. edge is the coordinate along that edge: y for the side runners and x
            // for top and bottom, so the vine runs along each side.
            get {
                if (rug) return rug;
                var px = new Color[256 * 256];
                for (int y = 0; y < 256; ++y)
                    for (int x = 0; x < 256; ++x) {
                        float dl = x, dr = 255 - x, db = y, dt = 255 - y;
                        float i = Mathf.Min(Mathf.Min(dl, dr), Mathf.Min(db, dt)); // depth into the border
                        float edge = i == dl || i == dr ? y : x; // distance along the runner
                        float grain = .88f + .14f * Mathf.PerlinNoise(x * .9f, y * .9f);
                        // Pixels 72 or more from every edge stay clear. The 72-pixel sprite
                        // borders below cut the sprite there, so only the frame carries art.
                        if (i >= 72) { px[y * 256 + x] = Color.clear; continue; } // centre is left to the slice
                        Color c;
                        // Bands by depth: midnight 0 to 5, oxblood 5 to 9, gold 9 to 11, then the
                        // patterned band from 11 to 56. After that come gold, oxblood and midnight
                        // again toward 72.
                        if (i < 5) c = Midnight * grain;
                        else if (i < 9) c = Oxblood * .8f * grain;
                        else if (i < 11) c = Gold * .8f * grain;
                        else if (i < 56) {
                            c = Midnight * 1.15f * grain;
                            float mid = 33.5f, amp = 9f;
                            // The vine weaves around depth 33.5 with amplitude 9 and a 32-pixel
                            // period along the edge. Coverage is 1.4 minus the distance, so the
                            // stroke reaches about 1.4 pixels to each side.
                            float vine = Mathf.Abs(i - (mid + amp * Mathf.Sin(edge / 32f * Mathf.PI * 2f))); // wavy gold vine
                            // Nodes every 16 pixels carry a curl ring of radius 4.5 and an
                            // elongated leaf ellipse. These sit on opposite sides of the band
                            // centre, with the side chosen from the vine's sine at the node. k
                            // keeps the strongest of vine, curl and leaf.
                            float node = Mathf.Round(edge / 16f) * 16f;
                            float side = Mathf.Sin(node / 32f * Mathf.PI * 2f) >= 0 ? -1 : 1;
                            float curl = Mathf.Abs(new Vector2(edge - node - 2, i - mid - side * 6).magnitude - 4.5f);
                            float leaf = Mathf.Pow((edge - node - 7) / 4.5f, 2) + Mathf.Pow((i - mid + side * 5) / 1.8f, 2);
                            float k = Mathf.Max(Mathf.Clamp01(1.4f - vine), Mathf.Max(Mathf.Clamp01(1.1f - curl), Mathf.Clamp01((1 - leaf) * 3)));
                            // A horseshoe of radius 9 is centred at 32 mod 64 along the edge, on
                            // the band centre. Its opening faces smaller i, toward the outer edge.
                            float hx = Mathf.Repeat(edge, 64) - 32;
                            if (Mathf.Abs(hx) < 12) k = Mathf.Max(k, Horseshoe(hx, i - mid, 9)); // repeating horseshoes along the band
                            c = Color.Lerp(c, Gold * grain, k);
                        }
                        else if (i < 58) c = Gold * .8f * grain;
                        else if (i < 62) c = Oxblood * .8f * grain;
                        else c = Midnight * grain;
                        // Corner medallions of radius 31, centred 36 pixels in from each corner,
                        // cover the squares where runners meet. A gold ring at radius 28 and a
                        // star are drawn over whatever band lay there.
                        foreach (var (mx, my) in new[] { (36f, 36f), (220f, 36f), (36f, 220f), (220f, 220f) }) { // corner medallions
                            float d = new Vector2(x - mx, y - my).magnitude;
                            if (d < 31) {
                                c = Midnight * 1.1f * grain;
                                if (Mathf.Abs(d - 28) < 1.6f) c = Gold * grain;
                                float st = Star((x - mx) / 22f, (y - my) / 22f, 1f / 22f, .42f);
                                c = Color.Lerp(c, Gold * (.85f + .2f * ((y - my) / 22f)) * grain, st);
                            }
                        }
                        c.a = 1;
                        px[y * 256 + x] = c;
                    }
                var t = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "SaloonCarpetBorder", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
                t.SetPixels(px); t.Apply(false, true);
                // A border of 72 on every side sets the nine-slice insets, matching the clear
                // centre. At 256 pixels per unit the sprite is one unit square.
                rug = Sprite.Create(t, new Rect(0, 0, 256, 256), new Vector2(.5f, .5f), 256, 0, SpriteMeshType.FullRect, new Vector4(72, 72, 72, 72));
                rug.name = "SaloonCarpetBorder";
                rug.hideFlags = HideFlags.DontSave;
                return rug;
            }
        }


        /// <summary>Round crest - oxblood disc in a gold-ticked ring with a gold fringe, star and horseshoe. 128x128.</summary>
        public static Sprite Crest {
            get {
                if (crest) return crest;
                // y is remapped from 0..1 to -1..1 so it spans the same range as u. r is the
                // radius in that space, clipped at .98.
                return crest = Build("Crest", 128, 128, new Vector2(.5f, .5f), 128, (xp, yp) => {
                    float x = xp, y = yp * 2 - 1;
                    float r = Mathf.Sqrt(x * x + y * y);
                    if (r > .98f) return Color.clear;
                    Color c = Oxblood * 1.1f;
                    // Layer order: an oxblood base, midnight outside .86, a ticked gold ring at
                    // .8, then a midnight disc inside .74.
                    if (r > .86f) c = Midnight;
                    // The sine of 40 times the angle modulates brightness, giving 40 lighter ticks
                    // around the ring.
                    if (Mathf.Abs(r - .8f) < .035f) c = Gold * (.75f + .25f * Mathf.Sin(Mathf.Atan2(y, x) * 40f)); // ticked gold ring
                    if (r < .74f) c = Midnight * 1.15f;
                    float ang = Mathf.Atan2(y, x);
                    // Fringe: tassels in the band from .6 to .72, below y=.1, where |sin 9θ|
                    // exceeds .6.
                    if (y < .1f && r > .6f && r < .72f && Mathf.Abs(Mathf.Sin(ang * 9f)) > .6f) c = Gold * .85f; // fringe
                    float st = Star(x / .52f, (y + .06f) / .52f, .030048078f, .42f);
                    c = Color.Lerp(c, Gold * (.9f + .25f * y), st);
                    // Scaling coordinates by 128 puts the horseshoe in a pixel-like space with
                    // radius 18, centred at y=.56 above the star.
                    float h = Horseshoe(x * 128, (y - .56f) * 128, 18);
                    c = Color.Lerp(c, Gold, h);
                    c.a = Mathf.Clamp01((.98f - r) * 60);
                    return c;
                });
            }
        }


        /// <summary>Hide armchair, top-down - rounded back and arms, button-tufted seat, gunmetal studs along the rim. 112x112.</summary>
        public static Sprite Armchair {
            get {
                if (chair) return chair;
                // v is remapped to -1..1. dseat is a signed distance to a rounded rectangle with
                // half-width .62, half-height .5 above centre and .66 below, and corner radius .3
                // at the back and .18 at the front. It is negative inside.
                return chair = Build("Armchair", 112, 112, new Vector2(.5f, .5f), 112, (xp, yp) => {
                    float u = xp, v = yp * 2 - 1;
                    float dq = Mathf.Max(0, Mathf.Abs(u) - .62f), dv = Mathf.Max(0, Mathf.Abs(v) - (v > 0 ? .5f : .66f));
                    float dseat = Mathf.Sqrt(dq * dq + dv * dv) - (v > 0 ? .3f : .18f);
                    // Drop shadow: a softened copy of the outline shifted by -.05 in u and -.07 in
                    // v, with alpha up to .5. Outside the chair it is returned as is.
                    Color ground2 = new(0, 0, 0, .5f * Mathf.Clamp01((.06f - (Mathf.Sqrt(Mathf.Pow(Mathf.Max(0, Mathf.Abs(u + .05f) - .62f), 2) + Mathf.Pow(Mathf.Max(0, Mathf.Abs(v + .07f) - .6f), 2)) - .3f)) * 10));
                    if (dseat > 0) return ground2;
                    Color c = HideDark;
                    // Regions: the back lies above v=.38, the arms outside |u|=.56, and the seat
                    // in between. Back and arms get a half-sine bulge across their depth, and the
                    // right arm is slightly darker than the left.
                    bool back = v > .38f;
                    bool arm = !back && Mathf.Abs(u) > .56f;
                    if (back) { float face = Mathf.Clamp01((v - .38f) / .5f); c = c * (.55f + .55f * Mathf.Sin(face * Mathf.PI)); }
                    else if (arm) { float face = Mathf.Clamp01((Mathf.Abs(u) - .56f) / .36f); c = c * (.55f + .55f * Mathf.Sin(face * Mathf.PI)) * (u < 0 ? 1.05f : .92f); }
                    else {
                        // The seat has radial shade centred lower, at v=-.25. A grid of 1.5 cells
                        // per unit dims toward each cell centre, ending in dark button holes
                        // within .07.
                        float x = u / .56f, y = (v + .25f) / .62f;
                        float shade = 1 - .35f * (x * x + y * y);
                        float cell = Mathf.Repeat(x * 1.5f + .5f, 1) - .5f, cell2 = Mathf.Repeat(y * 1.5f + .5f, 1) - .5f;
                        float tile = Mathf.Sqrt(cell * cell + cell2 * cell2);
                        c = c * (.75f + .4f * shade) * (.82f + .35f * Mathf.Clamp01(tile * 2.2f));
                        if (tile < .07f) c = HideDark * .4f;
                    }
                    // Studs sit in a ring between .015 and .05 inside the outline. It is broken
                    // into dashes where the angle times 9 has a fractional part under .35, giving
                    // about 56 studs around the chair.
                    float edge = -dseat; if (edge < .05f && edge > .015f && Mathf.Repeat(Mathf.Atan2(v, u) * 9, 1) < .35f) c = Gunmetal * 3;
                    // Outline alpha ramps over 1/60 unit. The lerp runs from the shadow to the
                    // chair, so the edge fades into shadow rather than to clear.
                    c.a = Mathf.Clamp01(-dseat * 60);
                    return Color.Lerp(ground2, c, c.a) + new Color(0, 0, 0, 0);
                });
            }
        }


        /// <summary>Saloon wall panel - walnut grain, dark frame and bright inset line, gunmetal medallion with a starburst. 128x128.</summary>
        public static Sprite WallPanel {
            get {
                if (wall) return wall;
                return wall = Build("WallPanel", 128, 128, new Vector2(.5f, .5f), 128, (xp, yp) => {
                    // y is remapped to -1..1. The grain noise varies much faster in y than in x,
                    // so it reads as horizontal streaks.
                    float x = xp, y = yp * 2 - 1;
                    float grain = Mathf.PerlinNoise(x * 3 + 7, y * 40) * .6f + Mathf.PerlinNoise(x * 9, y * 120) * .4f;
                    Color c = WalnutDark * (.85f + .4f * grain);
                    // The Chebyshev distance dd gives square bands: a dark frame beyond .9 and a
                    // bright inset line at .78.
                    float ax = Mathf.Abs(x), ay = Mathf.Abs(y), dd = Mathf.Max(ax, ay);
                    if (dd > .9f) c = WalnutDark * .6f;
                    else if (Mathf.Abs(dd - .78f) < .03f) c = WalnutDark * 1.6f;
                    float d = Mathf.Sqrt(x * x + y * y);
                    // The medallion has radius .3, brightens toward its centre and has a bright
                    // rim at .27, with a star on top. The panel is opaque everywhere.
                    if (d < .3f) {
                        c = Gunmetal * 1.6f * (.85f + .15f * (1 - d / .3f)); if (Mathf.Abs(d - .27f) < .02f) c = Gunmetal * 2.4f;
                        float h = Star(x / .19f, y / .19f, .08223684f, .42f);
                        c = Color.Lerp(c, Gunmetal * 3, h); // starburst cut-tin medallion
                    }
                    c.a = 1; return c;
                });
            }
        }


        /// <summary>Brass oil lamp - round glass globe around a warm flame and brass collar on a brass plinth. 64x112 top-down.</summary>
        public static Sprite Lantern {
            get {
                if (lantern) return lantern;
                // The sprite is 64x112 at 64 pixels per unit, so v runs 0..1.75. Parts stack
                // upward: plinth .04 to .16, glass body .16 to 1.12, tapering collar 1.12 to 1.3,
                // and a chain ring centred at 1.45.
                return lantern = Build("Lantern", 64, 112, new Vector2(.5f, .03f), 64, (xp, yp) => {
                    Color brass2 = new Color(.82f, .6f, .28f);
                    float u = xp, v = yp;
                    float shadow = u * u / .5f + (v - .04f) * (v - .04f) / .004f; // plinth shadow
                    Color c = shadow < 1 ? new Color(0, 0, 0, .45f * (1 - shadow)) : Color.clear;
                    if (v > .04f && v < .16f && Mathf.Abs(u) < .62f) c = brass2 * (.6f + .4f * (1 - Mathf.Abs(u))) + new Color(0, 0, 0, 1); // chunky plinth
                    if (v >= .16f && v < 1.12f && Mathf.Abs(u) < .5f) {
                        float r = Mathf.Abs(u) / .5f;
                        // Flame colour runs from pale yellow on the centre line to orange at the
                        // sides and dims slightly away from v=.6.
                        c = Color.Lerp(new Color(1, .86f, .5f), new Color(1, .55f, .18f), r) * (1 - .15f * Mathf.Abs(v - .6f)); // warm flame body
                        c.a = 1;
                        // Mullions are brass at the sides beyond .44 and thin bars where u is near
                        // ±.25.
                        if (Mathf.Abs(u) > .44f || Mathf.Abs(Mathf.Repeat(u + .5f, .5f) - .25f) < .025f) c = brass2 * .7f + new Color(0, 0, 0, 1); // glass mullions
                        float eye = u * u / .012f + (v - .5f) * (v - .5f) / .03f;
                        if (eye < 1) c = Color.Lerp(c, new Color(1, .97f, .8f), 1 - eye); // bright core
                    }
                    // The collar narrows by 2.5 per unit of height, from half-width .62 to .17 at
                    // its top.
                    if (v >= 1.12f && v < 1.3f && Mathf.Abs(u) < .62f - (v - 1.12f) * 2.5f) c = brass2 * .75f + new Color(0, 0, 0, 1); // collar
                    if (v >= 1.3f && v < 1.6f) {
                        if (Mathf.Abs(new Vector2(u, v - 1.45f).magnitude - .12f) < .035f) c = brass2 * .8f + new Color(0, 0, 0, 1); // chain ring
                    }
                    return c;
                });
            }
        }


        /// <summary>Hitching post - upright dark wood post with three iron bands and a clamp near the foot. 48x160 top-down.</summary>
        public static Sprite Post {
            get {
                if (post) return post;
                // The sprite is 48x160 at 160 pixels per unit, so .3 by 1 unit. v reaches 160/48,
                // so ypx rescales it to 0..1 over the height, while the shadow ellipse still uses
                // raw v.
                return post = Build("Post", 48, 160, new Vector2(.5f, .02f), 160, (xp, yp) => {
                    Color iron = new Color(.84f, .86f, .9f);
                    float u = xp, v = yp, shadow = u * u / .9f + (v - .02f) * (v - .02f) / (.02f * .02f);
                    Color c = shadow < 1 ? new Color(0, 0, 0, .5f * (1 - shadow)) : Color.clear;
                    float ypx = yp * 48f / 160f;
                    if (Mathf.Abs(u) < .62f && ypx > .01f && ypx < .98f) {
                        float shade = .55f + .45f * Mathf.Cos(u * 1.3f) - .2f * u;
                        c = new Color(.15f, .09f, .06f) * shade * (.8f + .4f * Mathf.PerlinNoise(u * 4, v * 40));
                        c.a = 1;
                        // Iron bands sit at 6%, 50% and 92% of the height, lit by the post's
                        // shade. A small clamp block narrower than the post sits just above the
                        // lowest band.
                        foreach (float cv in new[] { .06f, .5f, .92f }) if (Mathf.Abs(ypx - cv) < .012f) { c = iron * (.32f + .18f * shade); c.a = 1; }
                        if (ypx > .07f && ypx < .12f && Mathf.Abs(u) < .25f) { c = iron * .42f; c.a = 1; }
                    }
                    return c;
                });
            }
        }


        /// <summary>Pool cue rack - two dark rails with brass trim holding six stained cues. 160x64 top-down.</summary>
        public static Sprite CueRack {
            get {
                if (cueRack) return cueRack;
                // The sprite is 160x64 at 160 pixels per unit, so v only reaches .4 and dividing
                // by .4 gives 0..1 over the height. Rows under .06 form a faint shadow strip, and
                // nothing is drawn above 1.
                return cueRack = Build("CueRack", 160, 64, new Vector2(.5f, .05f), 160, (xp, yp) => {
                    Color brass2 = new Color(.84f, .62f, .3f), iron = new Color(.24f, .11f, .05f);
                    Color c = Color.clear;
                    float v = yp / .4f;
                    if (v < .06f || v > 1) { if (Mathf.Abs(xp) < .98f && v < .06f && v > 0) return new Color(0, 0, 0, .35f); return Color.clear; }
                    if (Mathf.Abs(xp) < .96f) {
                        // Rails fill the bottom band (v<.2) and the top band (v>.84) with noisy
                        // dark wood, each with a brass trim line.
                        if (v < .2f || v > .84f) {
                            c = iron * (.8f + .3f * Mathf.PerlinNoise(xp * 20, v * 4)); c.a = 1;
                            if (Mathf.Abs(v - .13f) < .02f || Mathf.Abs(v - .92f) < .02f) c = brass2 * .85f + new Color(0, 0, 0, 1);
                        }
                    }
                    for (int d2 = 0; d2 < 6; ++d2) { // six cues across the two rails
                        // Cues are spaced .3 apart from -.75 to .75 and taper from half-width .035
                        // at the bottom to .02 at the top. They are drawn after the rails and
                        // cover them.
                        float ux = -.75f + d2 * .3f, v0 = v;
                        float tw = Mathf.Lerp(.035f, .02f, v0);
                        if (Mathf.Abs(xp - ux) < tw && v0 > .1f && v0 < .98f) {
                            // Below .45 the butts alternate dark and mid stain, and above that is
                            // ivory, with a brass ferrule from .43 to .47.
                            Color cc = v0 < .45f ? (d2 % 2 == 0 ? new Color(.12f, .05f, .03f) : new Color(.3f, .12f, .06f)) : new Color(.88f, .78f, .58f); // dark and mid stained butts, ivory tip
                            if (v0 > .43f && v0 < .47f) cc = brass2;
                            c = cc * (.75f + .35f * (1 - Mathf.Abs(xp - ux) / tw)); c.a = 1;
                        }
                    }
                    return c;
                });
            }
        }
    }
}
