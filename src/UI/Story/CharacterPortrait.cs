using ElteRel.Story;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI.Story
{
    /// <summary>
    /// A story character's talking portrait: the pose art over the backdrop of the character's
    /// frame style, in that style's frame with its crest and clasp (or in a round cameo with a gold
    /// ring), a nameplate, and a speech bubble that shows a line for a while. A character with the
    /// parrot companion gets a <see cref="ParrotCompanion"/> on the portrait.
    /// The caller places the portrait and its bubble; the bubble starts above the portrait,
    /// <see cref="BubbleGap"/> clear of its top.
    /// </summary>
    public sealed class CharacterPortrait : MonoBehaviour
    {
        // The frame sprite's 76 px border is drawn this wide, and the picture starts this far in.
        const float FrameBorder = 22f;
        const float WindowInset = 14f;
        const float DefaultBubbleHeight = 72f;
        const float PopSeconds = 0.12f, FadeSeconds = 0.25f, PoseSeconds = 0.18f, ThrowSeconds = 0.45f;

        static readonly Color BubbleColour = new Color(0.98f, 0.95f, 0.86f, 0.97f);
        static readonly Color Ink = new Color(0.13f, 0.09f, 0.06f);
        static readonly Color PlateColour = new Color(0.05f, 0.04f, 0.03f, 0.84f);

        static Texture2D blank;

        StoryCharacter character;
        bool faceLeft, circle;
        RectTransform body, tail;
        RawImage poseImage;
        CanvasGroup bubbleGroup;
        string line = "";
        float speakUntil = -1f, bubbleShownAt = -1f, poseAt = -1f, throwAt = -1f;

        /// <summary>The speech bubble, a child of the portrait. Callers anchor it; it is never
        /// deactivated here (it fades), so a caller may switch it off for good.</summary>
        public RectTransform Bubble { get; private set; }

        /// <summary>The line's text in the bubble; its best-fit sizes are the callers' to set.</summary>
        public Text LineText { get; private set; }

        public CharacterPose Pose { get; private set; }

        /// <summary>Whether a line is up. It goes false the moment the line's time is over.</summary>
        public bool Speaking => Time.unscaledTime < speakUntil;

        /// <summary>The line being spoken, or empty when none is.</summary>
        public string Line => Speaking ? line : "";

        /// <summary>The room between the portrait's top and the bubble: a framed portrait's crest
        /// stands up into it.</summary>
        public float BubbleGap => circle ? 10f : 30f;

        /// <summary>
        /// Builds the portrait under <paramref name="parent"/>. <paramref name="caption"/> (and
        /// <paramref name="subtitle"/> under it) go on a nameplate at the bottom; without a caption
        /// there is no nameplate. <paramref name="faceLeft"/> mirrors the pose art, and
        /// <paramref name="circle"/> shows it in a round cameo instead of the frame.
        /// </summary>
        public static CharacterPortrait Create(Transform parent, StoryCharacter character,
            string caption = null, string subtitle = null, bool faceLeft = false, bool circle = false)
        {
            var root = UiKit.Rect("Portrait", parent);
            root.sizeDelta = new Vector2(240f, 260f);
            var portrait = root.gameObject.AddComponent<CharacterPortrait>();
            portrait.character = character;
            portrait.faceLeft = faceLeft;
            portrait.circle = circle;
            portrait.Build(root, caption, subtitle);
            if (character != null && character.companion == "parrot")
            {
                ParrotCompanion.Attach(root);
            }
            return portrait;
        }

        /// <summary>The art of a pose from Resources, or a blank placeholder when it isn't there.</summary>
        public static Texture2D Texture(StoryCharacter character, CharacterPose pose)
        {
            var path = character?.PoseResource(pose);
            var tex = string.IsNullOrEmpty(path) ? null : Resources.Load<Texture2D>(path);
            return tex ? tex : Blank;
        }

        static Texture2D Blank
        {
            get
            {
                if (blank) return blank;
                blank = new Texture2D(4, 4, TextureFormat.RGBA32, false)
                {
                    name = "PortraitPlaceholder",
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave
                };
                // Clear, so the backdrop shows where the character would stand.
                blank.SetPixels32(new Color32[16]);
                blank.Apply(false, true);
                return blank;
            }
        }

        void Build(RectTransform root, string caption, string subtitle)
        {
            var style = character != null ? character.frameStyle : PortraitFrameStyle.Royal;
            body = UiKit.Rect("Body", root);
            UiKit.Stretch(body);

            // The picture: the style's backdrop with the pose over it, clipped to the window.
            RectTransform window;
            if (circle)
            {
                var disc = UiKit.Panel("Disc", body, Color.white, 0, false);
                disc.sprite = UiKit.Circle;
                disc.preserveAspect = true;
                UiKit.Stretch(disc.rectTransform);
                disc.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                window = disc.rectTransform;
            }
            else
            {
                window = UiKit.Rect("Window", body);
                UiKit.Stretch(window, WindowInset);
                window.gameObject.AddComponent<RectMask2D>();
            }
            var backdrop = UiKit.Rect("Backdrop", window).gameObject.AddComponent<RawImage>();
            backdrop.texture = StoryFrameArt.BackdropFor(style);
            backdrop.raycastTarget = false;
            UiKit.Stretch(backdrop.rectTransform);
            poseImage = UiKit.Rect("Pose", window).gameObject.AddComponent<RawImage>();
            poseImage.raycastTarget = false;
            UiKit.Stretch(poseImage.rectTransform);
            poseImage.rectTransform.localScale = new Vector3(faceLeft ? -1f : 1f, 1f, 1f);
            SetPose(CharacterPose.Casual, false);

            if (circle)
            {
                var ring = UiKit.Panel("Ring", body, UiKit.Gold, 0, false);
                ring.sprite = UiKit.Ring;
                ring.preserveAspect = true;
                UiKit.Stretch(ring.rectTransform, -3f);
            }
            else
            {
                if (!string.IsNullOrEmpty(caption)) Nameplate(window, caption, subtitle, false);
                var frame = UiKit.Panel("Frame", body, Color.white, 0, false);
                frame.sprite = StoryFrameArt.FrameFor(style);
                frame.type = Image.Type.Sliced;
                frame.pixelsPerUnitMultiplier = StoryFrameArt.BorderPixels / FrameBorder;
                UiKit.Stretch(frame.rectTransform);
                // The crest stands on the top of the frame, the clasp hangs over its bottom edge.
                var crest = UiKit.Panel("Crest", body, Color.white, 0, false);
                crest.sprite = StoryFrameArt.CrownFor(style);
                crest.preserveAspect = true;
                UiKit.Anchor(crest.rectTransform, new Vector2(0.32f, 1f), new Vector2(0.68f, 1f),
                    new Vector2(0f, -22f), new Vector2(0f, 26f));
                var clasp = UiKit.Panel("Clasp", body, Color.white, 0, false);
                clasp.sprite = StoryFrameArt.ClaspFor(style);
                clasp.preserveAspect = true;
                UiKit.Anchor(clasp.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                    new Vector2(-22f, -12f), new Vector2(22f, 14f));
            }
            if (circle && !string.IsNullOrEmpty(caption)) Nameplate(body, caption, subtitle, true);

            BuildBubble(root);
        }

        // A dark plate along the bottom: the caption in gold and the subtitle under it. The
        // cameo's is a small pill over the bottom of the ring.
        void Nameplate(RectTransform parent, string caption, string subtitle, bool pill)
        {
            bool two = !string.IsNullOrEmpty(subtitle);
            var plate = UiKit.Panel("Nameplate", parent, PlateColour, pill ? 8 : 0, false);
            if (pill)
            {
                UiKit.Anchor(plate.rectTransform, new Vector2(0.08f, 0f), new Vector2(0.92f, 0f),
                    new Vector2(0f, -6f), new Vector2(0f, two ? 30f : 16f));
            }
            else
            {
                UiKit.Anchor(plate.rectTransform, Vector2.zero, new Vector2(1f, 0f),
                    Vector2.zero, new Vector2(0f, two ? 46f : 20f));
            }
            var name = UiKit.Label("Caption", plate.transform, caption, 18, TextAnchor.MiddleCenter,
                UiKit.Gold, FontStyle.Bold);
            Fit(name, 9, pill ? 13 : 18);
            UiKit.Anchor(name.rectTransform, new Vector2(0f, two ? 0.5f : 0f), Vector2.one,
                new Vector2(6f, 0f), new Vector2(-6f, 0f));
            if (two)
            {
                var sub = UiKit.Label("Subtitle", plate.transform, subtitle, 14, TextAnchor.MiddleCenter,
                    UiKit.Cream, FontStyle.Italic);
                Fit(sub, 8, pill ? 11 : 15);
                UiKit.Anchor(sub.rectTransform, Vector2.zero, new Vector2(1f, 0.5f),
                    new Vector2(6f, 2f), new Vector2(-6f, 0f));
            }
        }

        static void Fit(Text text, int min, int max)
        {
            text.fontSize = max;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = min;
            text.resizeTextMaxSize = max;
            text.verticalOverflow = VerticalWrapMode.Truncate;
        }

        void BuildBubble(RectTransform root)
        {
            Bubble = UiKit.Rect("Bubble", root);
            // Grows out of its bottom middle when it pops up.
            Bubble.pivot = new Vector2(0.5f, 0f);
            UiKit.Anchor(Bubble, new Vector2(0f, 1f), Vector2.one,
                new Vector2(0f, BubbleGap), new Vector2(0f, BubbleGap + DefaultBubbleHeight));
            bubbleGroup = Bubble.gameObject.AddComponent<CanvasGroup>();
            bubbleGroup.alpha = 0f;
            bubbleGroup.blocksRaycasts = false;
            bubbleGroup.interactable = false;

            // The tail is a diamond behind the bubble; the half that pokes out points at the face.
            var tailImage = UiKit.Panel("Tail", Bubble, BubbleColour, 0, false);
            tail = tailImage.rectTransform;
            tail.sizeDelta = new Vector2(18f, 18f);
            tail.localRotation = Quaternion.Euler(0f, 0f, 45f);
            var back = UiKit.Panel("Back", Bubble, BubbleColour, 14, false);
            UiKit.Stretch(back.rectTransform);
            var rim = back.gameObject.AddComponent<Outline>();
            rim.effectColor = new Color(UiTheme.Brass.r, UiTheme.Brass.g, UiTheme.Brass.b, 0.6f);
            rim.effectDistance = new Vector2(1.5f, -1.5f);

            LineText = UiKit.Label("Line", Bubble, "", 20, TextAnchor.MiddleCenter, Ink);
            Fit(LineText, 12, 20);
            UiKit.Anchor(LineText.rectTransform, Vector2.zero, Vector2.one, new Vector2(14f, 6f), new Vector2(-14f, -6f));
        }

        /// <summary>Which part of the pose art shows (texture coordinates, 0..1).</summary>
        public void Crop(Rect r)
        {
            poseImage.uvRect = r;
        }

        /// <summary>Shows a line in the bubble for <paramref name="seconds"/> (unscaled), in the
        /// line's pose. A new line replaces the one that is up.</summary>
        public void Say(DialogueLine dialogue, float seconds)
        {
            // The bubble only pops when it was out of sight; a line after a line just changes text.
            if (bubbleGroup.alpha < 0.5f) bubbleShownAt = Time.unscaledTime;
            line = dialogue.text ?? "";
            LineText.text = line;
            speakUntil = Time.unscaledTime + Mathf.Max(0.1f, seconds);
            if (dialogue.pose != Pose) SetPose(dialogue.pose);
        }

        /// <summary>Makes the bubble <paramref name="h"/> tall, keeping its gap above the portrait.</summary>
        public void SetBubbleHeight(float h)
        {
            Bubble.offsetMin = new Vector2(Bubble.offsetMin.x, BubbleGap);
            Bubble.offsetMax = new Vector2(Bubble.offsetMax.x, BubbleGap + h);
        }

        /// <summary>Shows another pose; animated, the new art fades and settles in.</summary>
        public void SetPose(CharacterPose pose, bool animate = true)
        {
            Pose = pose;
            poseImage.texture = Texture(character, pose);
            poseAt = animate ? Time.unscaledTime : -1f;
            if (!animate) ShowPose(1f);
        }

        /// <summary>The character throws something (a smoke bomb, kunai): a quick lunge the way the
        /// portrait faces.</summary>
        public void Throw()
        {
            throwAt = Time.unscaledTime;
        }

        void ShowPose(float t)
        {
            var c = poseImage.color;
            c.a = Mathf.Lerp(0.35f, 1f, t);
            poseImage.color = c;
            float s = Mathf.Lerp(0.97f, 1f, t);
            poseImage.rectTransform.localScale = new Vector3(faceLeft ? -s : s, s, 1f);
        }

        void Update()
        {
            float now = Time.unscaledTime;
            if (Speaking)
            {
                float t = bubbleShownAt >= 0f ? Mathf.Clamp01((now - bubbleShownAt) / PopSeconds) : 1f;
                bubbleGroup.alpha = t;
                Bubble.localScale = Vector3.one * Mathf.Lerp(0.9f, 1f, EaseOut(t));
            }
            else if (bubbleGroup.alpha > 0f)
            {
                bubbleGroup.alpha = Mathf.MoveTowards(bubbleGroup.alpha, 0f, Time.unscaledDeltaTime / FadeSeconds);
            }

            if (poseAt >= 0f)
            {
                float t = Mathf.Clamp01((now - poseAt) / PoseSeconds);
                ShowPose(EaseOut(t));
                if (t >= 1f) poseAt = -1f;
            }

            if (throwAt >= 0f)
            {
                float t = Mathf.Clamp01((now - throwAt) / ThrowSeconds);
                // Out and back on one sine arch, leaning into it.
                float arch = Mathf.Sin(t * Mathf.PI);
                float dir = faceLeft ? -1f : 1f;
                body.anchoredPosition = new Vector2(dir * 18f * arch, 0f);
                body.localRotation = Quaternion.Euler(0f, 0f, -dir * 7f * arch);
                if (t >= 1f) throwAt = -1f;
            }
        }

        void LateUpdate()
        {
            PlaceTail();
        }

        // Puts the tail on the bubble's side facing the portrait's centre, wherever the caller
        // anchored the bubble: below it in a match, beside it in the afterword.
        void PlaceTail()
        {
            var br = Bubble.rect;
            Vector2 centre = ((RectTransform)transform).rect.center - (Vector2)Bubble.localPosition;
            Vector2 at;
            if (centre.x > br.xMax) at = new Vector2(br.xMax, Mathf.Clamp(centre.y, br.yMin + 16f, br.yMax - 16f));
            else if (centre.x < br.xMin) at = new Vector2(br.xMin, Mathf.Clamp(centre.y, br.yMin + 16f, br.yMax - 16f));
            else at = new Vector2(Mathf.Clamp(centre.x, br.xMin + 24f, br.xMax - 24f), centre.y < br.yMin ? br.yMin : br.yMax);
            // Anchored at the bubble's pivot, which is its local origin.
            tail.anchorMin = tail.anchorMax = Bubble.pivot;
            tail.anchoredPosition = at;
        }

        static float EaseOut(float t) => 1f - (1f - t) * (1f - t) * (1f - t);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            blank = null;
        }
    }
}
