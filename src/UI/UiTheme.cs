using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Procedural "leather & brass" pub skin, drawn in code: sliced panel sprites, a rim, a gloss,
    /// a slider bar and a set of vector icons, plus the shared button and bar styling.
    ///
    ///   - sliced panels: a rounded plate, a thin rim line, a top-edge gloss and a slider track,
    ///     each one small RGBA texture drawn with Image.Type.Sliced
    ///   - vector icons: signed distance fields rendered once per icon into a mipmapped texture
    ///   - button feedback (hover and press) is handled by MenuButtonFx
    /// </summary>
    public static class UiTheme
    {
        /// <summary>The plate colour families a button can use.</summary>
        public enum Variant { Leather, Felt, Oxblood }

        // ------------------------------------------------------------------
        // Palette
        // ------------------------------------------------------------------

        public static readonly Color Leather = new Color(0.105f, 0.092f, 0.085f, 0.97f);
        public static readonly Color LeatherHover = new Color(0.24f, 0.15f, 0.085f, 1f);
        public static readonly Color LeatherPressed = new Color(0.07f, 0.055f, 0.045f, 1f);
        public static readonly Color Felt = new Color(0.09f, 0.36f, 0.22f, 0.98f);
        public static readonly Color FeltHover = new Color(0.13f, 0.47f, 0.29f, 1f);
        public static readonly Color Oxblood = new Color(0.34f, 0.08f, 0.07f, 0.97f);
        public static readonly Color OxbloodHover = new Color(0.50f, 0.12f, 0.10f, 1f);
        public static readonly Color Brass = new Color(0.86f, 0.69f, 0.38f);
        public static readonly Color BrassLight = new Color(1f, 0.86f, 0.55f);
        public static readonly Color Walnut = new Color(0.085f, 0.058f, 0.042f, 0.94f);
        public static readonly Color Ink = new Color(0.035f, 0.032f, 0.03f, 0.96f);

        /// <summary>
        /// x and y are texel coordinates with row 0 at the bottom. inside is the antialiased
        /// coverage from 0 to 1. edge is the distance in pixels in from the outer edge.
        /// </summary>
        internal delegate Color Shader(int x, int y, float inside, float edge);

        public static Color PlateColor(Variant v) => v switch
        {
            Variant.Felt => Felt,
            Variant.Oxblood => Oxblood,
            _ => Leather
        };

        public static Color HoverColor(Variant v) => v switch
        {
            Variant.Felt => FeltHover,
            Variant.Oxblood => OxbloodHover,
            _ => LeatherHover
        };

        // ------------------------------------------------------------------
        // Textures (generated once, then shared)
        // ------------------------------------------------------------------

        static Sprite plate, frame, track, bar, gloss;
        const int PlateSize = 64;
        const int PlateRadius = 14;

        /// <summary>A rounded cushion. Vertical shade, a lit upper rim and a darker lower rim so it
        /// reads raised at any size.</summary>
        public static Sprite Plate
        {
            get
            {
                // A destroyed sprite tests false here too, so it is rebuilt.
                if (plate) { return plate; }
                return plate = RoundedSprite("ThemePlate", PlateSize, PlateRadius, shade: (x, y, inside, edge) =>
                {
                    float t = y / (float)(PlateSize - 1);                 // 0 bottom, 1 top
                    float body = Mathf.Lerp(0.66f, 0.92f, t);             // lighter towards the lit top
                    // A triangular ramp that peaks 1.5 px in from the edge and is zero at 0 and 3
                    // px, applied only in the top 40%. At the top row body 0.92 + 0.35 clamps to
                    // 1. dip mirrors this in the bottom 40%.
                    float lit = Mathf.Clamp01(1f - Mathf.Abs(edge - 1.5f) / 1.5f) * (t > 0.6f ? 1f : 0f);
                    float dip = Mathf.Clamp01(1f - Mathf.Abs(edge - 1.5f) / 1.5f) * (t < 0.4f ? 1f : 0f);
                    float v = Mathf.Clamp01(body + lit * 0.35f - dip * 0.25f);
                    return new Color(v, v, v, inside); // greyscale so the panel Color tints it
                });
            }
        }

        /// <summary>A thin rim line along the rounded edge, lighter towards the top.</summary>
        public static Sprite Frame
        {
            get
            {
                if (frame) { return frame; }
                return frame = RoundedSprite("ThemeFrame", PlateSize, PlateRadius, shade: (x, y, inside, edge) =>
                {
                    // Fully opaque for edge ≤ 1.2 px and fading out by 2.2 px, which gives a line
                    // about 2 px wide. Multiplying by inside keeps the curve antialiased.
                    float k = Mathf.Clamp01(2.2f - edge) * inside;
                    // Brightness runs from 0.55 at the bottom row to 1.0 at the top.
                    float t = (y / (float)(PlateSize - 1)) * 0.45f + 0.55f;
                    return new Color(t, t, t, k);
                });
            }
        }

        /// <summary>The slider groove: a recessed channel with an inner shadow along the top.</summary>
        public static Sprite Track
        {
            get
            {
                if (track) { return track; }
                return track = RoundedSprite("ThemeTrack", PlateSize, PlateRadius, shade: (x, y, inside, edge) =>
                {
                    // Darkest at the outer edge and gone 7 px in, and only above t = 0.35,
                    // reaching full strength from t = 0.75. At edge 0 on the top row v = 0.75 -
                    // 0.55 = 0.2.
                    float shadow = Mathf.Clamp01(1f - edge / 7f) * Mathf.Clamp01((y / (float)(PlateSize - 1) - 0.35f) * 2.5f);
                    // A thin highlight peaking 1 px in from the edge, applied only in the bottom
                    // 30%.
                    float inner = Mathf.Clamp01(1f - Mathf.Abs(edge - 1f)) * (y / (float)(PlateSize - 1) < 0.3f ? 1f : 0f);
                    float v = Mathf.Clamp01(0.75f - shadow * 0.55f + inner * 0.25f);
                    return new Color(v, v, v, inside);
                });
            }
        }

        public static Sprite Gloss
        {
            get
            {
                if (gloss) { return gloss; }
                return gloss = RoundedSprite("ThemeGloss", PlateSize, PlateRadius, shade: (x, y, inside, edge) =>
                {
                    // Alpha is 0 below t = 0.45 and rises to 0.55 from t = 0.95 up.
                    float k = Mathf.Clamp01((y / (float)(PlateSize - 1) - 0.45f) * 2f) * 0.55f * inside;
                    return new Color(1f, 1f, 1f, k);
                });
            }
        }

        /// <summary>A narrow bar strip with a vertical shade, brightest in the middle.</summary>
        public static Sprite Bar
        {
            get
            {
                if (bar) { return bar; }
                var tex = NewTexture("ThemeBar", 4, PlateSize, mips: false);
                var px = new Color32[4 * PlateSize];
                for (int y = 0; y < PlateSize; y++)
                {
                    float t = y / (float)(PlateSize - 1);
                    float k = 0.7f + 0.3f * Mathf.Sin(t * Mathf.PI);
                    var c = (Color32)new Color(k, k, k, 1f);
                    for (int x = 0; x < 4; x++) { px[y * 4 + x] = c; }
                }
                tex.SetPixels32(px);
                // The CPU copy is dropped after upload, so this texture can't be read or rewritten
                // afterwards. Any change needs a new texture.
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                // Border is left, bottom, right, top. On a 4 px wide strip, 1 + 1 horizontal
                // border leaves a 2 px column to stretch.
                bar = Sprite.Create(tex, new Rect(0, 0, 4, PlateSize), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(1, 2, 1, 2));
                bar.name = tex.name;
                bar.hideFlags = HideFlags.DontSave;
                return bar;
            }
        }

        internal static Sprite RoundedSprite(string name, int size, int radius, Shader shade)
        {
            var tex = NewTexture(name, size, size, mips: false);
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Each pixel centre is clamped into the inner square [radius, size - radius],
                    // so d is its distance to the nearest corner-circle centre and is zero outside
                    // the four corner blocks. With size 64 and radius 14, pixel (0,0) has d =
                    // 13.5·√2 ≈ 19.1, so it falls fully outside.
                    float cx = Mathf.Clamp(x + 0.5f, radius, size - radius);
                    float cy = Mathf.Clamp(y + 0.5f, radius, size - radius);
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                    // Gives alpha 1 for d ≤ radius - 0.5 and 0 for d ≥ radius + 0.5, with a linear
                    // ramp between. With radius 14, d = 14 gives 0.5.
                    float inside = Mathf.Clamp01(radius - d + 0.5f); // 1px antialias band on the curve
                    float edge = Mathf.Max(0f, radius - d);          // distance in from the outer edge
                    // In the straight edge strips the corner formula would give edge = radius for
                    // every pixel, so edge is replaced by the distance to the nearer outer side.
                    // Row 0 gets 0.5 and row 63 gets 0.5.
                    if (x >= radius && x < size - radius) { edge = Mathf.Min(y + 0.5f, size - y - 0.5f); }
                    else if (y >= radius && y < size - radius) { edge = Mathf.Min(x + 0.5f, size - x - 0.5f); }
                    px[y * size + x] = (Color32)shade(x, y, inside, edge);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // The slice border has to be at least the radius so the corners are never stretched.
            // With radius 14 it is 16 px per side, which leaves 32 px in the middle of a 64 px
            // texture to stretch. Keep 2·stretch below size.
            float stretch = radius + 2f; // slice border covers the rounded corners
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(stretch, stretch, stretch, stretch));
            sprite.name = name;
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        internal static Texture2D NewTexture(string name, int w, int h, bool mips)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, mips);
            tex.name = name;
            // DontSave keeps the object out of saved scenes and out of unused-asset unloading, so
            // nothing frees these textures implicitly.
            tex.hideFlags = HideFlags.DontSave;
            // Clamp stops bilinear sampling from pulling the opposite edge into the border pixels.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        // ------------------------------------------------------------------
        // Icons: signed distance fields, so they scale to whatever the button is
        // ------------------------------------------------------------------

        static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();

        /// <summary>Two rounded bars.</summary>
        public static Texture2D PauseIcon => Icon("pause", p => Mathf.Min(
            Box(p - new Vector2(-0.30f, 0f), new Vector2(0.14f, 0.52f), 0.07f),
            Box(p - new Vector2(0.30f, 0f), new Vector2(0.14f, 0.52f), 0.07f)));

        /// <summary>A rounded right-pointing play triangle.</summary>
        public static Texture2D PlayIcon => Icon("play", p => RoundedTriangle(p - new Vector2(0.08f, 0f), 0.50f));

        /// <summary>A hamburger: three rounded bars stacked top to bottom.</summary>
        public static Texture2D MenuIcon => Icon("menu", p =>
        {
            // 9 is larger than any distance reachable in the [-1, 1] square, so the first Min
            // always takes the shape.
            float d = 9f;
            for (int i = -1; i <= 1; i++)
            {
                d = Mathf.Min(d, Box(p - new Vector2(0f, i * 0.36f), new Vector2(0.56f, 0.075f), 0.075f));
            }
            return d;
        });

        /// <summary>A toothed gear.</summary>
        public static Texture2D GearIcon => Icon("gear", p =>
        {
            float r = p.magnitude;
            // cos(8·angle) gives eight teeth. Scaling by 3 and clamping flattens crests and roots
            // into plateaus, mapped to 0..1. The outer radius then runs 0.50 between teeth and
            // 0.66 on them.
            float teeth = Mathf.Clamp(Mathf.Cos(Mathf.Atan2(p.y, p.x) * 8f) * 3f, -1f, 1f) * 0.5f + 0.5f;
            float disc = r - (0.50f + 0.16f * teeth);
            float bore = 0.20f - r;
            // The max subtracts a central hole of radius 0.20.
            return Mathf.Max(disc, bore);
        });

        /// <summary>A solid house with a doorway.</summary>
        public static Texture2D HomeIcon => Icon("home", p =>
        {
            // Two slanted half-planes meet at an apex at y = 0.62, and the roof is cut off below y
            // = 0.06.
            float d = Mathf.Max(Mathf.Abs(p.x) * 0.8f + (p.y - 0.62f) * 1.0f, -(p.y - 0.06f));
            float body = Box(p - new Vector2(0f, -0.25f), new Vector2(0.40f, 0.33f), 0.04f);
            float door = Box(p - new Vector2(0f, -0.38f), new Vector2(0.11f, 0.20f), 0.03f);
            // The roof field is scaled by 0.75 before the union, then the door is subtracted.
            return Mathf.Max(Mathf.Min(d * 0.75f, body), -door);
        });

        /// <summary>A book with text lines cut out, for the shot guide.</summary>
        public static Texture2D BookIcon => Icon("guide", p =>
        {
            float book = Box(p, new Vector2(0.40f, 0.54f), 0.08f);
            float lines = 9f;
            for (int i = 0; i < 3; i++)
            {
                lines = Mathf.Min(lines, Box(p - new Vector2(i == 2 ? -0.08f : 0f, 0.22f - i * 0.22f), new Vector2(i == 2 ? 0.16f : 0.24f, 0.045f), 0.04f));
            }
            return Mathf.Max(book, -lines);
        });

        /// <summary>The reset button reuses the pause menu's back-arrow icon.</summary>
        public static Texture2D ResetIcon => PauseMenu.BackArrowIcon();

        /// <summary>A pool cue: a round tip beside a tapering shaft.</summary>
        public static Texture2D CueIcon => Icon("cue", p =>
        {
            float tip = (p - new Vector2(0.5f, 0f)).magnitude - 0.26f;
            // InverseLerp clamps, so the half-width runs 0.13 to 0.06 and holds outside [-0.95,
            // 0.12].
            float taper = Mathf.InverseLerp(-0.95f, 0.12f, p.x);             // 0 at the thick end, 1 at the thin end
            float half = Mathf.Lerp(0.13f, 0.06f, taper);
            float body = Mathf.Max(Mathf.Abs(p.y) - half, Mathf.Max(-0.95f - p.x, p.x - 0.12f));
            return Mathf.Min(tip, body);
        });

        /// <summary>A music note: two note heads, the stems that rise from them, and the flag that joins
        /// them across the top.</summary>
        public static Texture2D MusicIcon => Icon("music", p =>
        {
            // Dividing x by 1.25 stretches the head into an ellipse. The result is an approximate
            // distance, not an exact one.
            float headLeft = new Vector2((p.x + 0.30f) / 1.25f, p.y + 0.38f).magnitude - 0.15f;
            float headRight = new Vector2((p.x - 0.32f) / 1.25f, p.y + 0.26f).magnitude - 0.15f;
            float stemLeft = Box(p - new Vector2(-0.13f, 0.06f), new Vector2(0.045f, 0.44f), 0.02f);
            float stemRight = Box(p - new Vector2(0.49f, 0.18f), new Vector2(0.045f, 0.44f), 0.02f);
            Vector2 f = p - new Vector2(0.18f, 0.55f);
            const float tilt = -0.20f; // radians
            // This is a standard rotation of f by tilt, so the flag box appears turned by -tilt,
            // about 11.5 degrees.
            Vector2 fr = new Vector2(f.x * Mathf.Cos(tilt) - f.y * Mathf.Sin(tilt), f.x * Mathf.Sin(tilt) + f.y * Mathf.Cos(tilt));
            float flag = Box(fr, new Vector2(0.34f, 0.07f), 0.02f);
            return Mathf.Min(Mathf.Min(headLeft, headRight), Mathf.Min(Mathf.Min(stemLeft, stemRight), flag));
        });

        /// <summary>A bell: a dome over a mouth flange, a clapper below and a knob on top.</summary>
        public static Texture2D BellIcon => Icon("bell", p =>
        {
            float dome = Box(p - new Vector2(0f, 0.02f), new Vector2(0.36f, 0.36f), 0.30f);
            float mouth = Box(p - new Vector2(0f, -0.30f), new Vector2(0.52f, 0.07f), 0.06f);
            float clapper = (p - new Vector2(0f, -0.50f)).magnitude - 0.11f;
            float knob = (p - new Vector2(0f, 0.46f)).magnitude - 0.08f;
            return Mathf.Min(Mathf.Min(dome, mouth), Mathf.Min(clapper, knob));
        });

        /// <summary>Two figures, each a head over rounded shoulders; the front one cuts a gap out of the
        /// one behind it.</summary>
        public static Texture2D FriendsIcon => Icon("friends", p =>
        {
            // Static, so it captures nothing. s scales every dimension of the figure.
            static float Person(Vector2 q, float s)
            {
                float head = (q - new Vector2(0f, 0.30f * s)).magnitude - 0.17f * s;
                float torso = Box(q - new Vector2(0f, -0.28f * s), new Vector2(0.30f * s, 0.26f * s), 0.24f * s);
                torso = Mathf.Max(torso, -(q.y + 0.42f * s));
                return Mathf.Min(head, torso);
            }
            float back = Person(p - new Vector2(0.26f, 0.06f), 0.9f);
            float front = Person(p - new Vector2(-0.18f, -0.04f), 1.0f);
            // The front figure scaled up by 1.18 cuts a gap around the front figure out of the
            // back one.
            float hole = Person(p - new Vector2(-0.18f, -0.04f), 1.18f);
            return Mathf.Min(front, Mathf.Max(back, -hole));
        });

        /// <summary>A globe: a ring, a narrow ellipse down the middle and the equator line.</summary>
        public static Texture2D GlobeIcon => Icon("globe", p =>
        {
            float radius = p.magnitude;
            float outerRing = Mathf.Abs(radius - 0.52f) - 0.06f;
            // An approximate ellipse distance, scaled by 0.24 back toward icon units.
            float meridian = Mathf.Abs(new Vector2(p.x / 0.24f, p.y / 0.52f).magnitude - 1f) * 0.24f - 0.05f;
            float equator = Box(p, new Vector2(0.52f, 0.045f), 0.02f);
            // The meridian and equator are clipped to inside the ring radius.
            float mapped = Mathf.Max(Mathf.Min(meridian, equator), radius - 0.52f);
            return Mathf.Min(outerRing, mapped);
        });

        /// <summary>Hash: two slanted bars crossing two straight ones.</summary>
        public static Texture2D HashIcon => Icon("hash", p =>
        {
            // Shearing x by 0.18·y slants the two vertical bars.
            Vector2 s = new Vector2(p.x - p.y * 0.18f, p.y);
            float d1 = Box(s - new Vector2(-0.18f, 0f), new Vector2(0.065f, 0.50f), 0.03f);
            float d2 = Box(s - new Vector2(0.18f, 0f), new Vector2(0.065f, 0.50f), 0.03f);
            float h1 = Box(p - new Vector2(0f, 0.18f), new Vector2(0.50f, 0.065f), 0.03f);
            float h2 = Box(p - new Vector2(0f, -0.18f), new Vector2(0.50f, 0.065f), 0.03f);
            return Mathf.Min(Mathf.Min(d1, d2), Mathf.Min(h1, h2));
        });

        /// <summary>A bag: a rounded box with a handle loop.</summary>
        public static Texture2D BagIcon => Icon("bag", p =>
        {
            float body = Box(p - new Vector2(0f, -0.16f), new Vector2(0.44f, 0.38f), 0.08f);
            // A ring of radius 0.21 and width 0.12, kept only above y = 0.20.
            float handle = Mathf.Max(Mathf.Abs((p - new Vector2(0f, 0.22f)).magnitude - 0.21f) - 0.06f, 0.20f - p.y);
            return Mathf.Min(body, handle);
        });

        /// <summary>A ball: a disc with a smaller disc punched out.</summary>
        public static Texture2D BallIcon => Icon("ball", p =>
        {
            float disc = p.magnitude - 0.56f;
            float slot = (p - new Vector2(0.08f, 0.10f)).magnitude - 0.22f;
            return Mathf.Max(disc, -slot);
        });

        /// <summary>Three dots in a row.</summary>
        public static Texture2D DotsIcon => Icon("dots", p =>
        {
            float d = 9f;
            for (int i = -1; i <= 1; i++)
            {
                d = Mathf.Min(d, (p - new Vector2(i * 0.40f, 0f)).magnitude - 0.13f);
            }
            return d;
        });

        /// <summary>A check mark inside a rounded box outline.</summary>
        public static Texture2D TasksIcon => Icon("tasks", p =>
        {
            // Taking the absolute value of a filled box leaves its outline, 0.12 wide.
            float box = Mathf.Abs(Box(p, new Vector2(0.48f, 0.48f), 0.14f)) - 0.06f;
            float a = Box(Rotate(p - new Vector2(-0.14f, -0.06f), -45f), new Vector2(0.15f, 0.06f), 0.05f);
            float b = Box(Rotate(p - new Vector2(0.08f, 0.02f), 50f), new Vector2(0.26f, 0.06f), 0.05f);
            return Mathf.Min(box, Mathf.Min(a, b));
        });

        /// <summary>A trophy cup with handles, a stem and a foot.</summary>
        public static Texture2D TrophyIcon => Icon("trophy", p =>
        {
            float bowl = Mathf.Max(Box(p - new Vector2(0f, 0.12f), new Vector2(0.36f, 0.34f), 0.30f), p.y - 0.42f);
            // Mirroring with |x| draws both handles from one ring.
            float handles = Mathf.Abs((new Vector2(Mathf.Abs(p.x), p.y) - new Vector2(0.36f, 0.20f)).magnitude - 0.14f) - 0.05f;
            float stem = Box(p - new Vector2(0f, -0.30f), new Vector2(0.07f, 0.14f), 0.02f);
            float foot = Box(p - new Vector2(0f, -0.48f), new Vector2(0.30f, 0.06f), 0.04f);
            return Mathf.Min(Mathf.Min(bowl, handles), Mathf.Min(stem, foot));
        });

        /// <summary>A flask: a narrow neck with a lip over a widening base.</summary>
        public static Texture2D FlaskIcon => Icon("flask", p =>
        {
            float neck = Box(p - new Vector2(0f, 0.32f), new Vector2(0.12f, 0.24f), 0.03f);
            float lip = Box(p - new Vector2(0f, 0.54f), new Vector2(0.20f, 0.05f), 0.04f);
            // taper is 0 at y = 0.10 and 1 at y = -0.52, clamped, so the half-width widens from
            // 0.12 to 0.50.
            float taper = Mathf.InverseLerp(0.10f, -0.52f, p.y);
            float bowl = Mathf.Max(Mathf.Abs(p.x) - Mathf.Lerp(0.12f, 0.50f, taper), Mathf.Max(p.y - 0.12f, -0.52f - p.y));
            return Mathf.Min(Mathf.Min(neck, lip), bowl - 0.02f);
        });

        /// <summary>The classic power symbol, an open ring broken by a stroke.</summary>
        public static Texture2D PowerIcon => Icon("power", p =>
        {
            // The second term removes the ring where |x| < 0.17. The ×9 penalty for y < 0 cancels
            // the cut there, so the opening is only at the top.
            float ring = Mathf.Max(Mathf.Abs(p.magnitude - 0.44f) - 0.07f, -(Mathf.Abs(p.x) - 0.17f) - Mathf.Max(0f, -p.y) * 9f);
            float stroke = Box(p - new Vector2(0f, 0.22f), new Vector2(0.07f, 0.32f), 0.06f);
            return Mathf.Min(ring, stroke);
        });

        /// <summary>A question mark inside a ring: an open arc, a stem and a dot.</summary>
        public static Texture2D HelpIcon => Icon("help", p =>
        {
            float ring = Mathf.Abs(p.magnitude - 0.52f) - 0.06f;
            // Removes the part of the arc below y = 0.06 on the left, keeping the top and the
            // right side.
            float arc = Mathf.Max(Mathf.Abs((p - new Vector2(0f, 0.12f)).magnitude - 0.17f) - 0.06f, -(p.y - 0.06f) - Mathf.Max(0f, p.x) * 9f);
            float stem = Box(p - new Vector2(0f, -0.08f), new Vector2(0.055f, 0.10f), 0.04f);
            float dot = (p - new Vector2(0f, -0.30f)).magnitude - 0.07f;
            return Mathf.Min(Mathf.Min(ring, arc), Mathf.Min(stem, dot));
        });

        static Texture2D Icon(string name, System.Func<Vector2, float> sdf)
        {
            // A Unity object that has been destroyed tests false, so a destroyed icon is rebuilt
            // instead of returned. Entries are keyed by name alone, so two icons given the same
            // name would share whichever shape was drawn first.
            if (icons.TryGetValue(name, out var cached) && cached) { return cached; }
            const int size = 96;
            var tex = NewTexture("ThemeIcon_" + name, size, size, mips: true);
            // Trilinear filtering blends between mip levels, so it depends on the texture being
            // created with mips.
            tex.filterMode = FilterMode.Trilinear; // clean downscale for the small tile icon
            var px = new Color32[size * size];
            // p spans 2 units across 96 pixels, so one pixel is 2/96 ≈ 0.0208 in icon space.
            float fade = 2f / size; // one pixel in icon space
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps pixel centres to [-1, 1] with +y up, because texture row 0 is the
                    // bottom row. Pixel 0 maps to -0.9896.
                    var p = new Vector2((x + 0.5f) / size * 2f - 1f, (y + 0.5f) / size * 2f - 1f);
                    // Gives alpha 1 at sdf ≤ -fade/2 and 0 at sdf ≥ fade/2, so the zero contour
                    // lands at half coverage. For example, sdf = 0 gives a = 0.5, stored as 127.
                    float a = Mathf.Clamp01(0.5f - sdf(p) / fade);
                    // The RGB is always white, so RawImage.color alone sets the icon tint.
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            icons[name] = tex;
            return tex;
        }

        /// <summary>
        /// Signed distance to a rounded rectangle centred on the origin, negative inside. half is
        /// the outer half-size and r is the corner radius. Example: p = 0, half (0.14, 0.52), r
        /// 0.07 gives -0.14, which is the distance to the nearer side.
        /// </summary>
        static float Box(Vector2 p, Vector2 half, float r)
        {
            var q = new Vector2(Mathf.Abs(p.x), Mathf.Abs(p.y)) - half + Vector2.one * r;
            return new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - r;
        }

        /// <summary>
        /// Turns the point by -degrees. A shape evaluated at the result therefore appears turned by
        /// +degrees.
        /// </summary>
        static Vector2 Rotate(Vector2 q, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(r);
            float s = Mathf.Sin(r);
            return new Vector2(c * q.x + s * q.y, -s * q.x + c * q.y);
        }

        // A rounded right-pointing equilateral triangle distance.
        static float RoundedTriangle(Vector2 p, float size)
        {
            // Equilateral triangle distance. 1.7320508 is √3. The swap of axes turns the upward
            // triangle to point right.
            var q = new Vector2(-p.y, p.x); // make it point right
            q.x = Mathf.Abs(q.x) - size;
            q.y += size / 1.7320508f;
            if (q.x + 1.7320508f * q.y > 0f) { q = new Vector2(q.x - 1.7320508f * q.y, -1.7320508f * q.x - q.y) / 2f; }
            q.x -= Mathf.Clamp(q.x, -2f * size, 0f);
            // Subtracting 0.06 rounds every corner and grows the shape by the same amount.
            return -q.magnitude * Mathf.Sign(q.y) - 0.06f;
        }

        // ------------------------------------------------------------------
        // Buttons and widgets
        // ------------------------------------------------------------------

        /// <summary>An action button: leather panel, brass rim, vector icon, large caption.</summary>
        public static Button Button(string name, Transform parent, string caption, Texture2D icon,
            UnityAction onClick, Variant variant = Variant.Leather, int fontSize = 22, float height = 58f)
        {
            var image = UiKit.Panel(name, parent, PlateColor(variant));
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;

            // The caption label; Style picks it up and finishes it.
            UiKit.Stretch(UiKit.Label("Text", image.transform, caption, fontSize, TextAnchor.MiddleCenter, UiKit.Cream).rectTransform);
            Style(button, caption, icon, variant, fontSize);
            if (onClick != null) { button.onClick.AddListener(onClick); }
            UiKit.Size(image, height);
            return button;
        }

        /// <summary>Restyles a button wholesale: stock Unity colour tinting is switched off (transition
        /// None) because every tintable state lerps away from our palette, and MenuButtonFx animates the
        /// plate, the label and the icon instead.</summary>
        public static void Style(Button button, string caption, Texture2D icon, Variant variant = Variant.Leather, int fontSize = 22)
        {
            if (!button) { return; }
            var image = button.GetComponent<Image>();
            if (image)
            {
                image.sprite = Plate;
                image.type = Image.Type.Sliced;
                // Reset to 1 so the 16 px slice border keeps its drawn size.
                image.pixelsPerUnitMultiplier = 1f;
                image.color = PlateColor(variant);
            }
            // DestroyImmediate removes the outline at once rather than at frame end.
            foreach (var outline in button.GetComponents<Outline>()) { Object.DestroyImmediate(outline); }
            var oldAccent = button.transform.Find("Accent");
            // The accent is only hidden. fx.accent is set to null below, so nothing animates it.
            if (oldAccent) { oldAccent.gameObject.SetActive(false); }
            button.transition = Selectable.Transition.None;

            // Children are found and reused rather than assumed.
            var frame = Child<Image>(button.transform, "Frame");
            frame.sprite = Frame;
            frame.type = Image.Type.Sliced;
            frame.raycastTarget = false;
            frame.color = new Color(Brass.r, Brass.g, Brass.b, 0.55f);
            UiKit.Stretch(frame.rectTransform);
            // As first child it draws over the plate but under the label and icon.
            frame.transform.SetAsFirstSibling();

            // Existing Shadow and MenuButtonFx components are reused, so calling Style again does
            // not stack effects.
            if (!button.TryGetComponent<Shadow>(out var shadow)) { shadow = button.gameObject.AddComponent<Shadow>(); }
            shadow.effectColor = new Color(0f, 0f, 0f, 0.45f);
            shadow.effectDistance = new Vector2(0f, -3f);

            // The first Text found, inactive ones included, is the one styled as the caption.
            var label = button.GetComponentInChildren<Text>(true);
            RawImage iconImage = null;
            if (icon)
            {
                iconImage = Child<RawImage>(button.transform, "Icon");
                iconImage.texture = icon;
                iconImage.raycastTarget = false;
                iconImage.color = BrassLight;
            }
            else
            {
                // The old icon is hidden, not destroyed. Child reactivates it when a later call
                // passes an icon.
                var oldIcon = button.transform.Find("Icon");
                if (oldIcon) { oldIcon.gameObject.SetActive(false); }
            }
            if (label)
            {
                label.text = caption; label.font = UiKit.Font; label.fontSize = fontSize;
                label.fontStyle = FontStyle.Bold; label.color = UiKit.Cream; label.alignment = TextAnchor.MiddleCenter;
                label.resizeTextForBestFit = true;
                // fontSize 22 gives a best-fit range of 14 to 22.
                label.resizeTextMinSize = Mathf.Max(12, fontSize - 8);
                label.resizeTextMaxSize = fontSize;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.verticalOverflow = VerticalWrapMode.Truncate;
            }
            LayoutContent(button, label, iconImage, fontSize);
            if (!button.TryGetComponent<MenuButtonFx>(out var fx)) { fx = button.gameObject.AddComponent<MenuButtonFx>(); }
            fx.label = label; fx.labelColor = UiKit.Cream; fx.hoverLabelColor = BrassLight;
            fx.background = image; fx.backgroundColor = PlateColor(variant);
            // Every variant uses LeatherPressed when pressed.
            fx.hoverBackgroundColor = HoverColor(variant); fx.pressedBackgroundColor = LeatherPressed;
            fx.accent = null;
            fx.frame = frame; fx.frameColor = new Color(Brass.r, Brass.g, Brass.b, 0.5f);
            fx.hoverFrameColor = new Color(BrassLight.r, BrassLight.g, BrassLight.b, 0.95f);
            fx.icon = iconImage; fx.iconColor = new Color(Brass.r, Brass.g, Brass.b, 1f); fx.hoverIconColor = BrassLight;
            fx.hoverScale = 1.03f; fx.pressScale = 0.96f;
        }

        /// <summary>Places the icon and the caption: with a caption the icon is a square pinned to the
        /// left edge and the caption fills the rest of the tile; without one the icon is centred.
        /// The icon square is 1.3 times the font size.</summary>
        static void LayoutContent(Button button, Text label, RawImage icon, int fontSize)
        {
            // fontSize 22 gives 28.6, rounded to 29.
            float tile = Mathf.Round(fontSize * 1.3f);
            // An empty caption counts as none, so the icon is centred.
            bool hasText = label && !string.IsNullOrEmpty(label.text);
            if (icon)
            {
                if (hasText) { UiKit.Anchor(icon.rectTransform, new Vector2(0f, .5f), new Vector2(0f, .5f), new Vector2(16f, -tile / 2f), new Vector2(16f + tile, tile / 2f)); }
                else { UiKit.Anchor(icon.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-tile / 2f, -tile / 2f), new Vector2(tile / 2f, tile / 2f)); }
            }
            // With an icon and caption at fontSize 22 the label starts at 16 + 29 + 4 = 49.
            // Otherwise it starts at 10.
            if (label) { UiKit.Anchor(label.rectTransform, Vector2.zero, Vector2.one, new Vector2((icon && hasText) ? 16f + tile + 4f : 10f, 4f), new Vector2(-12f, -4f)); }
        }

        static T Child<T>(Transform parent, string name) where T : Graphic
        {
            // Transform.Find with a plain name looks only at direct children.
            var t = parent.Find(name);
            if (!t) { t = UiKit.Rect(name, parent); }
            // Reactivates a child that an earlier call hid.
            t.gameObject.SetActive(true);
            if (!t.TryGetComponent(out T graphic)) { graphic = t.gameObject.AddComponent<T>(); }
            return graphic;
        }

        /// <summary>The shared bar look: a walnut bar with a brass hairline and a soft shade on one edge.</summary>
        public static void StyleBar(Image bar, bool hairlineAtBottom)
        {
            if (!bar) { return; }
            bar.sprite = Bar;
            bar.type = Image.Type.Sliced;
            bar.color = Walnut;
            var hairline = Child<Image>(bar.transform, "Hairline");
            // With no sprite the Image draws a solid rectangle.
            hairline.sprite = null;
            hairline.raycastTarget = false;
            hairline.color = new Color(Brass.r, Brass.g, Brass.b, 0.55f);
            if (hairlineAtBottom) { UiKit.Anchor(hairline.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, 2f)); }
            else { UiKit.Anchor(hairline.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -2f), new Vector2(0f, 0f)); }
            var shade = Child<Image>(bar.transform, "Shade");
            shade.raycastTarget = false;
            shade.color = new Color(0f, 0f, 0f, 0.28f);
            if (hairlineAtBottom) { UiKit.Anchor(shade.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, -6f), new Vector2(0f, 0f)); }
            else { UiKit.Anchor(shade.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 0f), new Vector2(0f, 6f)); }
            hairline.transform.SetAsFirstSibling();
            // Called after the hairline, so the shade ends up first and the hairline second, both
            // behind any other children.
            shade.transform.SetAsFirstSibling();
        }

        /// <summary>
        /// Drops every cached sprite and icon texture at subsystem registration, so a new play session
        /// started without a domain reload regenerates them instead of using stale objects.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            gloss = null;
            bar = null;
            track = null;
            frame = null;
            plate = null;
            icons.Clear();
        }
    }
}
