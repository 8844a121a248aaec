using ElteRel.Core;
using ElteRel.Story;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Draws a profile picture as a circle.
    ///
    /// Everything is drawn in code: a filled UiKit circle, a procedural ball
    /// or star for the basic pictures, StoryFrameArt's backdrops under the
    /// characters, and initials for everyone else.
    ///
    /// A character portrait is clipped by a circular mask, with the backdrop
    /// drawn on the square and the character on top, and a shaded ring is
    /// laid over the rim.
    /// </summary>
    public static class PfpView
    {
        static readonly System.Collections.Generic.Dictionary<string, Sprite> basics = new System.Collections.Generic.Dictionary<string, Sprite>();
        static readonly System.Collections.Generic.Dictionary<int, Sprite> rings = new System.Collections.Generic.Dictionary<int, Sprite>();
        static readonly System.Collections.Generic.Dictionary<int, Sprite> plainRings = new System.Collections.Generic.Dictionary<int, Sprite>();
        static Sprite maskCircle;

        public const float RingWidth = 0.08f;
        /// <summary>The portrait sits just inside the frame, so the ring covers
        /// its edge.</summary>
        public const float PortraitInset = 0.04f;
        public const float SpecialFaceInset = 0.125f;
        public const float BadgeSize = 0.3f;

        /// <summary>
        /// An empty circle the right size and shape: a portrait clipped to a
        /// circle and a ring over it.
        ///
        /// Fill it with <see cref="Fill"/>, which replaces the portrait and
        /// keeps the objects of the frame.
        /// </summary>
        public static RectTransform Create(Transform parent, string pfp,
                                           string name, float size, string colorSeed = null)
        {
            var circle = UiKit.Panel("Pfp", parent, Color.clear, 0, false);
            circle.sprite = UiKit.Circle;
            circle.raycastTarget = false;
            var rt = circle.rectTransform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            // Keeps the circle square whatever the parent's layout does to it.
            var fit = ((Component)circle).gameObject.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.WidthControlsHeight;
            fit.aspectRatio = 1f;
            var portrait = UiKit.Panel("Portrait", rt, Color.white, 0, false);
            portrait.sprite = MaskCircle;
            portrait.raycastTarget = false;
            // The portrait's edge ends 0.5 − 0.04 = 0.46 of the diameter from the middle. That is
            // inside the ring band (0.42 to 0.5), so the ring hides the mask's soft rim.
            Inset(portrait.rectTransform, PortraitInset);
            ((Component)portrait).gameObject.AddComponent<Mask>().showMaskGraphic = true;
            var ring = UiKit.Panel("Ring", rt, Color.white, 0, false);
            ring.raycastTarget = false;
            ring.preserveAspect = true;
            UiKit.Stretch(ring.rectTransform, 0f);
            // Fill runs last because it looks the ring up by name.
            Fill(rt, pfp, name, colorSeed);
            return rt;
        }

        /// <summary>
        /// Sets what a circle made by <see cref="Create"/> shows, and how the
        /// frame around it is lit.
        /// </summary>
        public static void Fill(RectTransform circle, string pfp,
                                string name, string colorSeed = null)
        {
            // Fill finds its parts by the names Create gives them: "Portrait", "Ring" and "Badge".
            // A circle without a Portrait child is left untouched.
            var portrait = circle.Find("Portrait") as RectTransform;
            if (!portrait) return;
            var option = PfpCatalog.Find(pfp);
            FillPortrait(portrait, option, name, colorSeed, circle.sizeDelta.x);

            var ringT = circle.Find("Ring");
            if (ringT)
            {
                var ringImg = ringT.GetComponent<Image>();
                // With no option, or a basic one, the ring takes the default colours, because a
                // null style falls to the switch's default.
                ringImg.sprite = RingFor(option == null || option.IsBasic ? (PortraitFrameStyle?)null : option.Character.frameStyle);
                // This keeps the ring above the portrait. The badge is added after it, so the
                // badge ends up on top of both.
                ringT.SetAsLastSibling();
            }
            // A framed portrait gets a gold star; an old star goes first.
            var old = circle.Find("Badge");
            if (old) Object.Destroy(((Component)old).gameObject);
            if (option != null && option.Framed)
            {
                var badge = UiKit.Panel("Badge", circle, new Color(1f, 0.82f, 0.4f, 1f), 0, false);
                badge.sprite = Story.DuelArt.Star;
                badge.raycastTarget = false;
                badge.preserveAspect = true;
                // Lower right, on the rim.
                const float d = 0.825266f, q = 0.15f;
                UiKit.Anchor(badge.rectTransform,
                    new Vector2(d - q, 1f - d - q), new Vector2(d + q, 1f - d + q),
                    Vector2.zero, Vector2.zero);
                badge.rectTransform.SetAsLastSibling();
            }
        }

        static void FillPortrait(RectTransform portrait, PfpOption option,
                                 string name, string colorSeed, float size)
        {
            for (int i = portrait.childCount - 1; i >= 0; i--)
                Object.Destroy(portrait.GetChild(i).gameObject);
            var bg = portrait.GetComponent<Image>();

            if (option == null)
            {
                // A handle nobody has set a picture for still gets a face:
                // the player had to think to be anonymous.
                int hash = (colorSeed ?? name ?? "").GetHashCode();
                // hash % 360 can be negative, hence Abs; the hue is one of 360 steps in [0, 1).
                // Within a run, the same seed always gets the same colour.
                bg.color = Color.HSVToRGB(Mathf.Abs(hash % 360) / 360f, 0.45f, 0.55f);
                var initials = UiKit.Label("Initials", portrait, Initials(name),
                    Mathf.Max(8, Mathf.RoundToInt(size * 0.38f)), TextAnchor.MiddleCenter, Color.white, FontStyle.Bold);
                initials.supportRichText = false;   // a name is text, not markup
                initials.raycastTarget = false;
                UiKit.Stretch(initials.rectTransform, 0f);
                return;
            }

            // Near-black behind the image too.
            bg.color = new Color(RingWidth, 0.07f, 0.06f, 1f);
            if (option.IsBasic)
            {
                var img = UiKit.Panel("Basic", portrait, Color.white, 0, false);
                img.sprite = Basic(option.Id);
                img.raycastTarget = false;
                img.preserveAspect = true;
                UiKit.Stretch(img.rectTransform, 0f);
                return;
            }

            // Backdrop on the whole square, dimmed for a portrait that is not framed.
            var back = UiKit.Rect("Backdrop", portrait).gameObject.AddComponent<RawImage>();
            back.texture = Story.StoryFrameArt.BackdropFor(option.Character.frameStyle);
            back.raycastTarget = false;
            back.color = option.Framed ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f);
            UiKit.Stretch(back.rectTransform, 0f);

            // A quiet portrait is not framed, it is just a face, so the inner
            // circle is only for the framed ones.
            RectTransform content = portrait;
            if (option.Framed)
            {
                var circleIn = UiKit.Panel("FaceCircle", portrait, Color.white, 0, false);
                circleIn.sprite = MaskCircle;
                circleIn.raycastTarget = false;
                // SpecialFaceInset of the whole circle, measured inside the inset portrait.
                Inset(circleIn.rectTransform, 0.092391305f);
                ((Component)circleIn).gameObject.AddComponent<Mask>().showMaskGraphic = false;
                content = circleIn.transform as RectTransform;
            }

            var tex = Story.CharacterPortrait.Texture(option.Character, option.Pose);
            var face = UiKit.Rect("Face", content).gameObject.AddComponent<RawImage>();
            face.texture = tex;
            face.uvRect = PfpCatalog.SquareCrop(option.Character, tex);
            face.raycastTarget = false;
            UiKit.Stretch(face.rectTransform, 0f);
        }

        /// <summary>
        /// A ring around a picture, for settings that already have a picture
        /// and only need to say WHICH one is selected.
        /// <para>
        /// This is not the frame: it sits on its own rect around the outside,
        /// as a sibling of the picture, placed and sized from it.
        /// </para>
        /// </summary>
        public static Image Halo(Transform parent, RectTransform pic,
                                 Color color, float gap = 0.03f, float width = 0.045f)
        {
            var ring = UiKit.Panel("Selected", parent, color, 0, false);
            // Fractions of the picture's diameter; the ring's inner radius is
            // given relative to the halo's own quad, which is bigger than the
            // picture.
            float quad = 0.5f + gap + width;
            float inner = 0.5f + gap;
            ring.sprite = PlainRing(inner / quad);
            ring.raycastTarget = false;
            ring.preserveAspect = true;
            var rt = ring.rectTransform;
            // Anchors, pivot, size and position are copied once from pic. The halo lines up only
            // when parent is pic's own parent, pic is sized by sizeDelta, and pic does not move
            // afterwards.
            rt.anchorMin = pic.anchorMin;
            rt.anchorMax = pic.anchorMax;
            rt.pivot = pic.pivot;
            rt.sizeDelta = pic.sizeDelta * (quad * 2f);
            rt.anchoredPosition = pic.anchoredPosition;
            return ring;
        }

        static void Inset(RectTransform rt, float fraction)
        {
            UiKit.Anchor(rt, new Vector2(fraction, fraction), new Vector2(1f - fraction, 1f - fraction),
                Vector2.zero, Vector2.zero);
        }

        static Sprite MaskCircle
        {
            get
            {
                if (maskCircle) return maskCircle;
                var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "PfpMask", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
                const int res = 256; const float center = 128f;
                var pixels = new Color32[res * res];
                for (int y = 0; y < res; y++)
                for (int x = 0; x < res; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(center, center));
                    // Alpha works out to 128 − d, clamped. It is opaque out to radius 127 and
                    // fades to zero over the last pixel before 128.
                    pixels[y * res + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(center - .5f - d + .5f) * 255f));
                }
                tex.SetPixels32(pixels);
                tex.Apply(false, true);
                maskCircle = Sprite.Create(tex, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 100f);
                maskCircle.hideFlags = HideFlags.DontSave;
                return maskCircle;
            }
        }

        /// <summary>A plain white ring, tinted by the Image that shows it.</summary>
        static Sprite PlainRing(float inner)
        {
            // Ratios are keyed to the thousandth, so 0.9217 and 0.9221 share sprite 922.
            int key = Mathf.RoundToInt(inner * 1000f);
            // The truth test catches a cached sprite that Unity has destroyed. Such a sprite is
            // rebuilt and replaces the entry.
            if (plainRings.TryGetValue(key, out var cached) && cached) return cached;
            return plainRings[key] = RingSprite("PfpHalo", inner, (t, lit) => Color.white);
        }

        static Sprite RingFor(PortraitFrameStyle? style)
        {
            int key = style.HasValue ? (int)style.Value : -1;
            if (rings.TryGetValue(key, out var ring) && ring) return ring;
            Color dark, mid, light;
            Color? inlay = null;
            Color edge;
            switch (style)
            {
                case PortraitFrameStyle.Wizard:
                    dark  = new Color(.45f, .29f, .07f);
                    mid   = new Color(.86f, .64f, .24f);
                    light = new Color(1f, .90f, .58f);
                    edge  = new Color(.09f, .04f, .14f);
                    inlay = new Color(.42f, .20f, .66f);
                    break;
                // Wrought gold and weathered leather.
                case PortraitFrameStyle.Frontier:
                    dark  = new Color(.33f, .20f, .08f);
                    mid   = new Color(.70f, .50f, .24f);
                    light = new Color(.96f, .84f, .56f);
                    edge  = new Color(.16f, .08f, .035f);
                    break;
                case PortraitFrameStyle.Shadow:
                    dark  = new Color(.16f, .17f, .19f);
                    mid   = new Color(.50f, .52f, .57f);
                    light = new Color(.92f, .94f, .98f);
                    edge  = new Color(.02f, .025f, .04f);
                    inlay = new Color(.07f, .12f, .30f);
                    break;
                case PortraitFrameStyle.Nautical:
                    dark  = new Color(.33f, .20f, .08f);
                    mid   = new Color(.78f, .58f, .28f);
                    light = new Color(.98f, .86f, .56f);
                    edge  = new Color(.03f, .05f, .12f);
                    inlay = new Color(.05f, .10f, .26f);
                    break;
                default:
                    dark  = new Color(.45f, .29f, .07f);
                    mid   = new Color(.86f, .64f, .24f);
                    light = new Color(1f, .90f, .58f);
                    edge  = new Color(.07f, .045f, .03f);
                    break;
            }
            // This is 1 − 2 × RingWidth. The band runs from 0.42 to 0.5 of the diameter, so it is
            // RingWidth (0.08) wide and covers the portrait's edge at 0.46.
            const float inner = 0.84000003f;
            return rings[key] = RingSprite("PfpRing", inner, (t, lit) =>
            {
                float shade = Mathf.Sin(t * Mathf.PI);
                // shade is 0 at both edges and 1 mid-band, which gives a rounded tube. The lit
                // term changes sign across the band: on the side facing the light, the outer half
                // brightens and the inner half darkens, which reads as a bevel. At t = 0.5 the lit
                // term drops out and h = 0.8.
                float h = Mathf.Clamp01(0.3f + 0.5f * shade + 0.35f * lit * (t - 0.5f) * 2f);
                // Below h = 0.6 the colour blends dark to mid, and above it mid to light, so h =
                // 0.8 is halfway from mid to light.
                var c = h < 0.6f ? Color.Lerp(dark, mid, h / 0.6f)
                                 : Color.Lerp(mid, light, (h - 0.6f) / 0.4f);
                // The inlay fills the middle fifth of the band, and the edge colour darkens the
                // outer tenth at each side.
                if (inlay.HasValue && t > .4f && t < .6f)
                    c = Color.Lerp(c, inlay.Value, .75f);
                if (t < .1f || t > .9f)
                    c = Color.Lerp(c, edge, .7f);
                return c;
            });
        }

        /// <summary>
        /// One ring sprite: a round band whose edges are anti-aliased.
        /// <paramref name="colorAt"/> gets how far across the band the pixel is
        /// (0 inner .. 1 outer) and how much that spot faces the light from the
        /// upper left (-1 .. 1).
        /// </summary>
        static Sprite RingSprite(string name, float inner, System.Func<float, float, Color> colorAt)
        {
            const int res = 256;
            const float center = res * .5f;
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, true)
                     { name = name, filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            // 127.5 puts the outer rim on the texture border. The outermost pixel centres are
            // 127.5 from the middle, so they come out half covered.
            const float outer = center - .5f;
            float innerR = outer * inner;
            // Texture rows run bottom to top, so positive y is up on screen.
            var lightDir = new Vector2(-0.6f, 0.8f).normalized;
            var pixels = new Color[res * res];
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    var p = new Vector2(x + .5f - center, y + .5f - center);
                    float r = p.magnitude;
                    // Each factor is a one-pixel ramp centred on a radius: it is 0.5 at r = outer
                    // and 0 half a pixel beyond. Both rims come out anti-aliased, and pixels
                    // outside the band stay clear without calling colorAt.
                    float reach = Mathf.Clamp01(outer - r + .5f) * Mathf.Clamp01(r - innerR + .5f);
                    if (reach <= 0f) { pixels[y * res + x] = Color.clear; continue; }
                    // The Max keeps the division finite when inner is 1 and the band has no width.
                    float t = Mathf.Clamp01((r - innerR) / Mathf.Max(.001f, outer - innerR));
                    float lit = r > .001f ? Vector2.Dot(p / r, lightDir) : 0f;
                    var c = colorAt(t, lit);
                    c.a = reach;
                    pixels[y * res + x] = c;
                }
            }
            tex.SetPixels(pixels);
            // This builds the mipmaps and drops the CPU copy, so the texture can no longer be read
            // back. With trilinear filtering the ring stays smooth when drawn small.
            tex.Apply(true, true);
            var sprite = Sprite.Create(tex, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        static string Initials(string name)
        {
            name = (name ?? "").Trim();
            // This takes the first two characters of the trimmed name, not the first letters of
            // separate words: "ann lee" gives "AN". A blank or null name gives "?".
            return name.Length == 0 ? "?" : name.Substring(0, Mathf.Min(2, name.Length)).ToUpperInvariant();
        }

        // ───────── The basic pictures ──────────────────────
        //
        // Drawn rather than shipped: a procedural picture can never be missing.

        /// <summary>
        /// A picture for the basic choices: the eight ball, the cue ball with
        /// its red dot, a gold star on green, and a red ball with a gold band
        /// and stripes for any other id.
        /// Cached because every settings page wants the same sprites.
        /// </summary>
        static Sprite Basic(string id)
        {
            // A null id would throw from the dictionary lookup.
            if (basics.TryGetValue(id, out var cached) && cached) return cached;
            const int res = 128;
            var pixels = new Color[res * res];
            for (int y = 0; y < res; y++)
            for (int x = 0; x < res; x++)
            {
                // u and v run from −1 to 1 across the texture, so d is the distance from the
                // middle in ball radii.
                float u = (x + .5f) / res * 2f - 1f, v = (y + .5f) / res * 2f - 1f;
                float d = Mathf.Sqrt(u * u + v * v);

                // A ball shaded on a fixed sphere: the lit edge is up and to the left.
                var normal = new Vector3(u, v, Mathf.Sqrt(Mathf.Max(0f, 1f - d * d)));
                float lit = Mathf.Max(0f, Vector3.Dot(normal, new Vector3(-.45f, .6f, .66f).normalized));
                Color c;
                switch (id)
                {
                    case "basic:eight":
                        c = new Color(.05f, .05f, .06f) * (.5f + .8f * lit);
                        if (new Vector2(u + .1f, v - .1f).magnitude < .4f) c = new Color(.97f, .96f, .92f);
                        float r = Mathf.Abs(new Vector2(u + .1f, v).magnitude - .11f);
                        if (Mathf.Min(Mathf.Abs(new Vector2(u + .1f, v - .2f).magnitude - .09f), r) < .035f)
                            c = new Color(.06f, .06f, .07f);
                        c += Color.white * Mathf.Pow(lit, 30f) * .8f;
                        break;
                    case "basic:cue":
                        c = new Color(.96f, .95f, .90f) * (0.55f + 0.5f * lit)
                          + Color.white * Mathf.Pow(lit, 30f) * .6f;
                        if (new Vector2(u - .10f, v + .10f).magnitude < .08f) c = new Color(.85f, .15f, .12f);
                        break;
                    case "basic:star":
                        // A gold star on a dark green ball, its points brighter
                        // towards the top.
                        c = new Color(0.10f, 0.25f, 0.18f) * (0.7f + 0.3f * lit);
                        float star = RuneArt.Star(u / 0.75f, v / 0.75f, 1f / 48f, 0.42f);
                        c = Color.Lerp(c, new Color(1f, 0.82f, 0.36f) * (0.8f + 0.4f * v), star);
                        break;
                    // Any id not matched above gets this ball, and each id is cached under its own
                    // key.
                    default:
                        c = new Color(.3f, .06f, .08f) * (.7f + .3f * lit);
                        bool stripe = v >= -.1f && v < .45f && Mathf.Abs(u) < .55f
                            && Mathf.Abs(Mathf.Repeat(u + .55f, .37f) - .185f) < .185f * (1f - (v + .1f) / .55f);
                        bool band = v > -.35f && v < -.1f && Mathf.Abs(u) < .55f;
                        if (band || stripe) c = new Color(1f, .8f, .34f) * (.75f + .4f * (.5f - u * .3f));
                        break;
                }
                // One pixel is 1/64 in d, so (1 − d) × 64 ramps from 0 at the rim to 1 one pixel
                // inside.
                float alpha = Mathf.Clamp01((1f - d) * res * 0.5f);   // one pixel of AA at the rim
                c.a = alpha;
                pixels[y * res + x] = c;
            }
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, true) { name = id, filterMode = FilterMode.Trilinear, hideFlags = HideFlags.DontSave };
            tex.SetPixels(pixels);
            tex.Apply(true, true);
            var sprite = Sprite.Create(tex, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.DontSave;
            return basics[id] = sprite;
        }

        // Clears the caches at start-up, so nothing from an earlier play
        // session is reused when the domain is not reloaded.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            basics.Clear();
            rings.Clear();
            plainRings.Clear();
            maskCircle = null;
        }
    }

    /// <summary>
    /// A small framed badge naming the account's current rank: the tier
    /// emblem beside its label. Clicking it raises <see cref="Clicked"/>.
    /// </summary>
    public class RankBadge : MonoBehaviour
    {
        UnityEngine.UI.Image emblem;
        UnityEngine.UI.Text label;
        Progression.RankTier tier;

        /// <summary>Invoked when the badge is clicked.</summary>
        public System.Action Clicked;

        public static RankBadge Create(Transform parent, Vector2 anchor, Vector2 offset,
                                       float height = 46f)
        {
            var frame = UiKit.Panel("RankBadge", parent, new Color(0.04f, 0.045f, 0.05f, 0.86f), 22, true);
            var rt = frame.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            rt.anchoredPosition = offset;
            rt.sizeDelta = new Vector2(230f, height);

            var badge = frame.gameObject.AddComponent<RankBadge>();

            badge.emblem = UiKit.Panel("Emblem", rt, Color.white, 0, false);
            badge.emblem.raycastTarget = false;
            UiKit.Anchor(badge.emblem.rectTransform,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(6f, -height * 0.42f), new Vector2(6f + height * 0.84f, height * 0.42f));

            badge.label = UiKit.Label("Label", rt, "", 18, TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold);
            badge.label.raycastTarget = false;
            // Best fit shrinks a long label down to size 11 so that it fits.
            badge.label.resizeTextForBestFit = true;
            badge.label.resizeTextMinSize = 11;
            badge.label.resizeTextMaxSize = 18;
            UiKit.Anchor(badge.label.rectTransform,
                Vector2.zero, Vector2.one,
                new Vector2(height * 0.90f + 10f, 2f), new Vector2(-10f, -2f));

            var button = frame.gameObject.AddComponent<UnityEngine.UI.Button>();
            // With no transition, the frame keeps its colour on hover and press.
            button.transition = UnityEngine.UI.Selectable.Transition.None;
            button.onClick.AddListener(() => badge.Clicked?.Invoke());

            badge.Refresh();
            return badge;
        }

        /// <summary>
        /// A static event holds on to its subscribers, so OnDisable removes Refresh again.
        /// </summary>
        void OnEnable()  => Net.RankedClient.Changed += Refresh;
        void OnDisable() => Net.RankedClient.Changed -= Refresh;

        /// <summary>Redraws from the cached stats (no network).</summary>
        public void Refresh()
        {
            // On an active object, AddComponent runs OnEnable before Create has set the emblem and
            // label. A Changed event in between must therefore find nothing to draw.
            if (!label) return;
            var entry = Net.RankedClient.Me;
            if (entry == null)
            {
                // Bronze also keeps Update from shimmering, and the 0.45 alpha shows the emblem as
                // a placeholder.
                tier = Progression.RankTier.Bronze;
                emblem.sprite = RankArt.Emblem(tier);
                emblem.color = new Color(1f, 1f, 1f, 0.45f);
                label.text = Net.AccountClient.LoggedIn ? "<color=#C9C2A8>Ranked: play to place</color>" : "<color=#C9C2A8>Log in for ranked</color>";
                return;
            }

            var info = entry.Rank;
            tier = info.Tier;
            emblem.sprite = RankArt.Emblem(tier);
            emblem.color = Color.white;
            // The tier name carries its tier colour; the elo stays cream.
            label.text = $"<color=#{RankArt.Hex(info.Tier)}>{info.Label}</color>  ·  {entry.elo}";
        }

        void Update()
        {
            // Diamond shimmers the emblem between white and pale cyan, unless
            // the player has turned gameplay animations off.
            if (tier != Progression.RankTier.Diamond || !emblem
                || !Progression.PlayerDataService.Data.gameplayAnimations)
                return;
            // t swings between 0 and 1 with a period of 2π / 2.4 ≈ 2.6 s. It uses unscaled time,
            // so it keeps moving when the time scale is zero.
            float t = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.4f);
            emblem.color = Color.Lerp(Color.white, new Color(0.8f, 1f, 1f), t);
        }
    }
}
