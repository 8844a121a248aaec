using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// A hand drawn in 2-D screen space from stretched capsule images: a sleeved arm, a
    /// palm with three curled fingers, and an index finger and thumb that close on the
    /// ball and squeeze it, then open and move away with the wrist.
    ///
    /// The mirrored configuration (an arm reaching in from the other side) is a reflection.
    /// </summary>
    public sealed class PinchHand : MonoBehaviour
    {
        // skin and sleeve
        static readonly Color Skin = new Color(0.98f, 0.80f, 0.66f);
        static readonly Color SkinShade = new Color(0.90f, 0.68f, 0.54f);
        static readonly Color Nail = new Color(1f, 0.93f, 0.90f);
        static readonly Color Sleeve = new Color(0.24f, 0.44f, 0.86f);
        static readonly Color Cuff = new Color(0.92f, 0.94f, 0.98f);

        // proportions, in ball radii
        const float PalmDistance = 2.75f;   // from the wrist to the knuckles
        const float IndexProximal = 1.35f;
        const float IndexDistal = 1.05f;
        const float IndexWidth = 0.66f;
        const float ThumbProximal = 1.30f;
        const float ThumbDistal = 1.05f;
        const float ThumbWidth = 0.78f;
        const float GripRadius = 1.1f;
        const float OpenSpread = 0.85f;     // fingertip separation when the hand is open
        const float OpenDrawBack = 0.35f;   // and pulled further back
        const float AwayDistance = 2.6f;    // how far the wrist sits off the ball at full approach
        static Sprite capsule;

        Image forearm, cuff, palm, thumbA, thumbB, indexA, indexB;
        Image thumbNail, indexNail;
        readonly Image[] curled = new Image[3];
        CanvasGroup group;

        public Vector2 IndexTip { get; private set; }
        public Vector2 ThumbTip { get; private set; }
        public bool Visible { get { return gameObject.activeSelf; } }

        public static PinchHand Create(Transform parent, string name = "Hand")
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Parts are placed about this zero-size centre, so Pose coordinates are local to this
            // object.
            rt.sizeDelta = Vector2.zero;

            var hand = go.AddComponent<PinchHand>();
            hand.group = go.AddComponent<CanvasGroup>();
            // The overlay must not take clicks; each part also turns off raycastTarget.
            hand.group.blocksRaycasts = false;
            hand.group.interactable = false;

            // Parts are siblings in creation order and later siblings draw on top, so this order
            // layers sleeve, cuff, thumb, palm, curled fingers, then the index.
            hand.forearm = hand.Part("Forearm", Sleeve);
            hand.cuff = hand.Part("Cuff", Cuff);
            hand.thumbA = hand.Part("Thumb1", SkinShade);
            hand.thumbB = hand.Part("Thumb2", SkinShade);
            hand.thumbNail = hand.Part("ThumbNail", Nail);
            hand.palm = hand.Part("Palm", Skin);
            // the three curled fingers are drawn over the thumb and palm
            for (int i = 0; i < 3; i++)
                hand.curled[i] = hand.Part("Finger" + (i + 3), i == 0 ? Skin : SkinShade);
            hand.indexA = hand.Part("Index1", Skin);
            hand.indexB = hand.Part("Index2", Skin);
            hand.indexNail = hand.Part("IndexNail", Nail);

            // Starts hidden; Pose shows it.
            go.SetActive(false);
            return hand;
        }

        Image Part(string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var image = go.AddComponent<Image>();
            image.sprite = Capsule;
            image.type = Image.Type.Sliced;
            image.color = color;
            image.raycastTarget = false;
            var rect = image.rectTransform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            return image;
        }

        public void Hide()
        {
            if (gameObject.activeSelf) gameObject.SetActive(false);
        }

        /// <summary>Draws the hand for one frame. <paramref name="ball"/> is the ball's
        /// position, <paramref name="r"/> its radius, <paramref name="pinch"/> the squeeze
        /// (1 = shut tight, 0 = open), <paramref name="approach"/> how far off the ball the
        /// wrist sits (0 = over the ball), <paramref name="alpha"/> the
        /// fade. All lengths scale with <paramref name="r"/>.</summary>
        public void Pose(Vector2 ball, float r, float pinch, float approach, float alpha,
            float tiltDegrees = 0f, bool mirror = false)
        {
            // A near-zero radius would make degenerate bones and divide by almost nothing in the
            // finger solve.
            if (r <= 0.01f)
            {
                Hide();
                return;
            }
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            group.alpha = Mathf.Clamp01(alpha);
            pinch = Mathf.Clamp01(pinch);

            // hand direction: the arm lies down-right (down-left when mirrored)
            var dir = Dir((mirror ? -135f : -45f) + tiltDegrees);
            // Negating the perpendicular makes the mirrored pose a reflection: dir (0.71, -0.71)
            // has side (0.71, 0.71); mirrored, dir (-0.71, -0.71) has side (-0.71, 0.71), so the
            // index keeps the upper side.
            var side = mirror ? Rot90(dir) * -1f : Rot90(dir);

            // Negative approach counts as zero, so the wrist never passes through the ball; values
            // above 1 push it further out.
            var wrist = ball + dir * (AwayDistance * r * Mathf.Max(0f, approach));
            var knuckles = wrist + dir * (PalmDistance * r);
            var pad = knuckles + dir * (1.05f * r);

            // forearm past the wrist, a cuff just inside it, the palm
            Bone(forearm, pad + dir * (0.5f * r), pad + dir * (4.6f * r), 1.95f * r);
            Bone(cuff, pad + dir * (0.25f * r), pad + dir * (0.75f * r), 2.15f * r);
            Bone(palm, knuckles - dir * (OpenDrawBack * r), knuckles + dir * (0.45f * r), 2.2f * r);
            for (int i = 0; i < 3; i++)
            {
                // The curled fingers sit 0.2r, -0.3r and -0.8r across and point back towards the
                // ball, each shorter and thinner than the last.
                float across = (0.2f - 0.5f * i) * r;
                var root = knuckles - dir * (0.95f * r) + side * across;
                var tip = root - dir * ((0.42f - 0.06f * i) * r) - side * (0.12f * r);
                Bone(curled[i], root, tip, (0.64f - 0.05f * i) * r);
            }

            // the index knuckle sits out to one side and the thumb opposite it; the
            // fingertips close around the wrist point and draw back as the hand opens.
            float open = 1f - pinch;
            var indexRoot = knuckles - dir * (0.8f * r) + side * (0.75f * r);
            var thumbRoot = knuckles - dir * (0.6f * r) - side * (0.95f * r);
            // Shut, each tip sits 1.1r to one side of the wrist point, just outside a ball of
            // radius r centred there; fully open, the tips are 1.95r to each side and 0.35r
            // further along dir.
            var indexTarget = wrist + side * ((GripRadius + OpenSpread * open) * r)
                + dir * (OpenDrawBack * open * r);
            var thumbTarget = wrist - side * ((GripRadius + OpenSpread * open) * r)
                + dir * (OpenDrawBack * open * r);

            IndexTip = Finger(indexA, indexB, indexNail, indexRoot, indexTarget,
                IndexProximal * r, 1.05f * r, IndexWidth * r, wrist);
            ThumbTip = Finger(thumbA, thumbB, thumbNail, thumbRoot, thumbTarget,
                ThumbProximal * r, 1.05f * r, ThumbWidth * r, wrist);
        }

        /// <summary>A two-bone finger: its knuckle fixed, its tip at (or pulled short of)
        /// <paramref name="target"/>, bending away from <paramref name="ball"/>.
        /// Returns the fingertip.</summary>
        Vector2 Finger(Image proximal, Image distal, Image nail, Vector2 root, Vector2 target,
            float l1, float l2, float width, Vector2 ball)
        {
            var delta = target - root;
            // Clamping keeps the triangle solvable and the cosine below within -1..1; a target
            // beyond l1 + l2 leaves the tip short on the line to it. With l1 = 1.35r and l2 =
            // 1.05r, reach runs from 0.3r to 2.4r.
            float reach = Mathf.Clamp(delta.magnitude, Mathf.Abs(l1 - l2) + 0.001f,
                l1 + l2 - 0.001f);
            // A target on the root gives no direction, so +x is used instead of a zero vector.
            var forward = delta.sqrMagnitude > 1e-8f ? delta.normalized : Vector2.right;
            // Law of cosines: the angle at the root between the line to the tip and the first
            // bone.
            float cosAtRoot = Mathf.Clamp((l1 * l1 + reach * reach - l2 * l2) / (2f * l1 * reach),
                -1f, 1f);
            float sinAtRoot = Mathf.Sqrt(1f - cosAtRoot * cosAtRoot);
            var side = Rot90(forward);
            var a = root + forward * (l1 * cosAtRoot) + side * (l1 * sinAtRoot);
            var b = root + forward * (l1 * cosAtRoot) - side * (l1 * sinAtRoot);
            // Both elbow points solve the triangle; the one farther from the ball point is kept so
            // the finger bends outward and never folds across the grip.
            var knuckle = (a - ball).sqrMagnitude >= (b - ball).sqrMagnitude ? a : b;
            var tip = root + forward * reach;
            Bone(proximal, root, knuckle, width);
            Bone(distal, knuckle, tip, width * 0.92f);
            var along = (tip - knuckle).normalized;
            Bone(nail, tip - along * (0.42f * width), tip - along * (0.12f * width), width * 0.5f);
            return tip;
        }

        /// <summary>Stretches one capsule image along a segment, with rounded ends of the
        /// given thickness, in the image's own (screen) coordinates.</summary>
        static void Bone(Image img, Vector2 from, Vector2 to, float thickness)
        {
            var d = to - from;
            float len = d.magnitude;
            var rt = img.rectTransform;
            rt.anchoredPosition = (from + to) * 0.5f;
            // The added thickness lets each rounded end reach half a thickness past its endpoint.
            rt.sizeDelta = new Vector2(len + thickness, thickness);
            // A zero-length segment gets an angle of 0 and draws as a circle of the given
            // thickness.
            rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            // scale the sliced ends so they stay round whatever the thickness
            img.pixelsPerUnitMultiplier = 64f / Mathf.Max(0.5f, thickness);
        }

        static Vector2 Dir(float degrees)
        {
            return new Vector2(Mathf.Cos(degrees * Mathf.Deg2Rad), Mathf.Sin(degrees * Mathf.Deg2Rad));
        }

        static Vector2 Rot90(Vector2 v) { return new Vector2(-v.y, v.x); }

        public static float EaseOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            float u = 1f - t;
            // 0.5 gives 0.875; inputs outside 0..1 are clamped to the ends.
            return 1f - u * u * u;
        }

        public static float EaseInCubic(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * t;
        }

        public static float EaseInOut(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep: 0.25 gives 0.15625, 0.5 gives 0.5, with zero slope at both ends.
            return t * t * (3f - 2f * t);
        }

        /// <summary>One shaded capsule, bright along its middle and darker towards the rim,
        /// with a soft highlight band and a dark edge; sliced so it stretches lengthwise.</summary>
        static Sprite Capsule
        {
            get
            {
                // Built once and shared by every hand; Unity's null check also rebuilds it if the
                // sprite was destroyed.
                if (capsule) return capsule;
                const int W = 128, H = 64;
                var tex = new Texture2D(W, H, TextureFormat.RGBA32, true);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                tex.hideFlags = HideFlags.DontSave;
                tex.name = "PinchHandCapsule";
                var pixels = new Color32[W * H];
                var edgeShade = new Color(0.36f, 0.20f, 0.11f);
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        // distance from the capsule's centre line, radius 32 px
                        float fx = x + 0.5f, fy = y + 0.5f;
                        // Clamping x to the 32..96 segment makes both ends half-circles of radius
                        // 32, matching the 32 px slice borders of the sprite.
                        float cx = Mathf.Clamp(fx, 32f, 96f);
                        float dist = new Vector2(fx - cx, fy - 32f).magnitude;
                        float inside = 32f - dist;
                        // Coverage is exactly 0.5 on the 32 px circle.
                        float cover = Mathf.Clamp01(inside + 0.5f); // ~1px antialias band
                        // light: bright along the centre line, darker towards the rim
                        float lum = Mathf.Clamp01(dist / 32f);
                        lum = lum * lum;
                        // a soft highlight band just above the centre line
                        float bulge = Mathf.Lerp(1f, ThumbWidth, lum) + 0.08f * Mathf.Clamp01(
                            1f - Mathf.Abs(fy - 40f) / 11.2f);
                        // Brightness runs from 1 on the centre line to 0.78 at the rim, plus up to
                        // 0.08 in the band; the cap at 1 flattens the band near the centre.
                        var baseColor = new Color(Mathf.Min(1f, bulge), Mathf.Min(1f, bulge),
                            Mathf.Min(1f, bulge));
                        // a thin soft shadow band just inside the rim
                        float rim = Mathf.Clamp01(3.2f - inside + 0.5f);
                        var shaded = Color.Lerp(baseColor, edgeShade, rim);
                        pixels[y * W + x] = new Color(shaded.r, shaded.g, shaded.b, cover);
                    }
                tex.SetPixels32(pixels);
                // Rebuilds the mipmaps the trilinear filter uses and drops the CPU copy, so the
                // pixels cannot be read or rewritten later.
                tex.Apply(true, true);
                capsule = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f),
                    100f, 0, SpriteMeshType.FullRect, new Vector4(W / 4f, 0, W / 4f, 0));
                capsule.name = "PinchHandCapsule";
                capsule.hideFlags = HideFlags.DontSave;
                return capsule;
            }
        }
    }
}
