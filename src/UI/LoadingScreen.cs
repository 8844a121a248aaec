/*
 * Draws and animates a full-screen overlay that covers scene changes. A static hook listens to
 * GameSession.SceneLoading, creates the single persistent instance on demand and calls Show. Awake
 * builds the canvas once, and BuildBall adds each ball, layering shade and gloss sprites that are
 * painted in code and cached in statics. Show resets the animation clock, picks a tip and a
 * pointer line, and makes the overlay opaque. Update then advances the roll through Pose, mirrors
 * GameSession.LoadProgress in the bar, rotates the lines and fades out once SceneReady returns
 * true. SceneReady relies on OnLoaded stamping readyAt from SceneManager.sceneLoaded, with an 8 s
 * cap from Show as the fallback.
 */
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Game;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// The loading screen -- felt, a lamp glow, the ElteRel titlecard, and fifteen balls rolling
    /// in along a rail. The balls land <b>0.11 s</b> apart, the last-numbered first, and settle in
    /// rack order. A tip and a pointer rotate underneath while a gold bar shows load progress.
    /// Shows on any scene change and fades once the scene is ready, never later than 8 s.
    /// </summary>
    public sealed partial class LoadingScreen : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first component to wake and cleared in OnDestroy; Ensure reads it so
        /// a second object is not created.
        /// </summary>
        public static LoadingScreen Instance { get; private set; }

        /// <summary>
        /// Sorting order given to the overlay canvas, so it draws above canvases with lower orders.
        /// </summary>
        public const int SortingOrder = 300;

        /// <summary>
        /// Runs before the first scene loads and empties every static cache and the instance
        /// reference, so a play session entered without a domain reload starts with no stale
        /// sprites, tip history or destroyed instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Instance = null;
            recentTips.Clear();
            recentExplore.Clear();
            faces.Clear();
            gloss = null;
            shade = null;
        }

        /// <summary>The receiver need not exist yet: Ensure() comes up when the first scene loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            // Removing before adding keeps exactly one subscription even if Hook runs more than
            // once.
            GameSession.SceneLoading -= OnSceneLoading;
            GameSession.SceneLoading += OnSceneLoading;
        }

        static void OnSceneLoading(string scene, string context)
        {
            if (!Application.isPlaying) return;  // edit-mode tests must not spawn along with the framework
            // Ensure creates the screen lazily on the first scene change, so the handler works
            // whether or not an instance exists yet.
            Ensure().Show(scene, context);
        }

        /// <summary>
        /// Returns the live instance or builds one. AddComponent runs Awake immediately, which
        /// builds the UI and sets Instance before the return, and DontDestroyOnLoad keeps the
        /// object alive across the scene change it is covering.
        /// </summary>
        public static LoadingScreen Ensure()
        {
            if (Instance) return Instance;
            var go = new GameObject("LoadingScreen");
            DontDestroyOnLoad(go);
            return go.AddComponent<LoadingScreen>();
        }

        /// <summary>
        /// One entry per ball: its root rect (moved), the face rect (rotated by Pose, so the number
        /// turns while shade and gloss stay lit from the same side), the shadow rect, and the
        /// resting x on the line.
        /// </summary>
        readonly List<(RectTransform ball, RectTransform spin, RectTransform shadow, float target)> balls = new();

        /// <summary>Balls roll at a constant 1500 pt/s. Duration is clamped,
        /// so slow balls do not linger at the rail.</summary>
        const float FadeSeconds = .3f, RotateSeconds = 4.5f, MaxHold = 8f,
                    BallSize = 62f, Gap = 8f, RailY = 30f,
                    Stagger = 0.11f,
                    RollSpeed = 1500f;
        /// <summary>
        /// Build sizes the rail from this count, and LinedUp and ArrivalTime treat index 14 as the
        /// last ball.
        /// </summary>
        const int Balls = 15;
        /// <summary>
        /// PlayerPrefs key holding the index of the last tip shown, so the first tip of a new
        /// session avoids the previous session's last one.
        /// </summary>
        const string LastTipKey = "elterel.loading.lastTip";

        public static readonly string[] Tips =
        {
            "Use spin to control where the cue ball stops.",
            "Plan your next shot before you take this one.",
            "A good safety can win as many games as a good pot.",
            "Watch the cushion angles: they come back the same way.",
            "Softer shots are easier to control than hard ones.",
            "Pot the 8 last: clear your group first.",
            "Follow (top spin) carries the cue ball on after the hit.",
            "Draw (back spin) pulls the cue ball back towards you.",
            "Explore different cues to discover their abilities.",
            "Complete story challenges to unlock character rewards.",
            "You can play against Mr. Pool whenever you want.",
            "With ball in hand, place the cue ball for your easiest pot.",
        };

        public static readonly string[] Explore =
        {
            "Challenge your friends in private matches.",
            "Meet the characters in Story Mode.",
            "Unlock exclusive cues and profile pictures.",
            "Explore character-themed pool tables.",
            "Try Quick Match for a random opponent.",
            "Climb the ranks in Ranked Match.",
            "Experiment with the physics in ElteRel Labs.",
            "Daily Tasks pay Gems every day.",
        };
        /// <summary>
        /// Recently picked indices for each list, trimmed by Pick; being static, they outlive a
        /// destroyed instance.
        /// </summary>
        static readonly Queue<int> recentTips = new(), recentExplore = new();

        /// <summary>
        /// Sprite cache keyed by int, cleared with the other statics in ResetStatics.
        /// </summary>
        static readonly Dictionary<int, Sprite> faces = new();

        /// <summary>
        /// Created lazily by the Shade and Gloss getters and shared by all fifteen balls.
        /// </summary>
        static Sprite shade, gloss;

        CanvasGroup group;
        Text contextText, tipText, exploreText, percentText;
        RectTransform lineRoot, track, fill, shimmer;
        /// <summary>
        /// rotateAt is the unscaled time of the next line change; age is the animation clock that
        /// Pose reads, advanced in capped steps by Update.
        /// </summary>
        float rotateAt, age;
        /// <summary>
        /// Set once SceneReady fires for this showing; it stops further readiness checks and line
        /// rotation while the alpha runs down.
        /// </summary>
        bool fading;

        /// <summary>
        /// These three read back the current label text and return an empty string if the labels
        /// have not been built.
        /// </summary>
        public string Tip => tipText ? tipText.text : "";

        public string Pointer => exploreText ? exploreText.text : "";

        public string Context => contextText ? contextText.text : "";

        static readonly Color Felt = new Color(.04f, .20f, .12f),
                              FeltDeep = new Color(.012f, .060f, .035f),
                              Gold = new Color(.86f, .69f, .35f);

        /// <summary>The number disc's centre, as a fraction of the ball's half-size.</summary>
        static readonly Vector2 DiscCentre = new Vector2(.18f, .12f);
        /// <summary>
        /// Counts each Show that actually restarts the screen; a call while visible and not fading
        /// only updates the caption and leaves the counters alone.
        /// </summary>
        public int Shows { get; private set; }
        /// <summary>
        /// Incremented alongside Shows, so the two stay equal. ArrivalTime(14) is zero, so LinedUp
        /// turns true once index 14's own roll ends: its 1435-unit distance gives 1435/1500*2.2 ≈
        /// 2.10 s, clamped to 1.5 s.
        /// </summary>
        public int LineUps { get; private set; }

        /// <summary>Whether the last ball has finished its roll.</summary>
        public bool LinedUp => age >= ArrivalTime(14) + Duration(14);

        /// <summary>
        /// shownAt anchors the 8 s cap; readyAt is when the new scene reported loaded, with -1
        /// meaning not yet.
        /// </summary>
        float shownAt, readyAt = -1f;

        /// <summary>
        /// Visible means alpha above 0.01, so a nearly faded screen already counts as hidden for
        /// Show and OnLoaded.
        /// </summary>
        public bool IsShowing => group && group.alpha > .01f;
        public string ProgressText => percentText ? percentText.text : "";

        /// <summary>
        /// A second component destroys its whole GameObject and skips Build, leaving the first
        /// instance in charge; only the surviving instance subscribes to sceneLoaded.
        /// </summary>
        void Awake()
        {
            if (Instance && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            Build();
            SceneManager.sceneLoaded += OnLoaded;
        }

        void OnDestroy()
        {
            // Unsubscribing here stops the static sceneLoaded event from calling into a destroyed
            // component.
            SceneManager.sceneLoaded -= OnLoaded;
            if (Instance == this) Instance = null;
        }

        void Build()
        {
            // Everything hangs off one overlay canvas whose CanvasGroup starts at alpha 0 with
            // raycasts off, so the screen is built hidden and stays inert until Show raises it.
            var canvas = UiKit.OverlayCanvas("LoadingCanvas", transform, SortingOrder);
            var root = (RectTransform)canvas.transform;
            group = canvas.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;

            UiKit.Stretch(UiKit.Panel("Felt", root, FeltDeep, 0, true).rectTransform, 0f);

            // The oversized uvRect tiles the grain 40 times across and 24 times down, tinted 1.4
            // times brighter than Felt at 55% opacity over the deep base.
            var weave = UiKit.Rect("Weave", root).gameObject.AddComponent<RawImage>();
            weave.texture = TableTextures.FeltGrain;
            weave.color = new Color(Felt.r * 1.4f, Felt.g * 1.4f, Felt.b * 1.4f, .55f);
            weave.uvRect = new Rect(0f, 0f, 40f, 24f);
            weave.raycastTarget = false;
            UiKit.Stretch(weave.rectTransform, 0f);

            // A soft disc larger than the centre area, offset slightly upward, gives the lamp glow
            // behind the title and balls.
            var lamp = UiKit.Panel("Lamp", root, new Color(.12f, .42f, .24f, .55f), 0, false);
            lamp.sprite = PlaceholderSprites.SoftDisc;
            lamp.raycastTarget = false;
            UiKit.Anchor(lamp.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-900f, -560f), new Vector2(900f, 620f));

            // A transparent panel inset 28 from the edges whose Outline draws only the gold frame
            // line.
            var frame = UiKit.Panel("Frame", root, new Color(0f, 0f, 0f, 0f), 0, false);
            frame.raycastTarget = false;
            UiKit.Stretch(frame.rectTransform, 28f);
            var outline = frame.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(Gold.r, Gold.g, Gold.b, .45f);
            outline.effectDistance = new Vector2(2f, -2f);

            var eyebrow = UiKit.Label("Eyebrow", root, "B I L L I A R D S", 18, TextAnchor.MiddleCenter, Gold, FontStyle.Bold);
            eyebrow.raycastTarget = false;
            UiKit.Anchor(eyebrow.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-400f, 236f), new Vector2(400f, 268f));

            var title = UiKit.Heading("Title", root, "ElteRel", 76, TextAnchor.MiddleCenter, null);
            title.raycastTarget = false;
            UiKit.Anchor(title.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-500f, 140f), new Vector2(500f, 240f));

            // Width of the resting row: 15*62 + 14*8 = 1042. The rail extends it by 40 on each
            // side, and BuildBall uses it to centre the row.
            float lineWidth = Balls * BallSize + (Balls - 1) * Gap;
            var rail = UiKit.Panel("Rail", root, new Color(.02f, .1f, .06f, .9f), 10, false);
            rail.raycastTarget = false;
            UiKit.Anchor(rail.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-lineWidth * .5f - 40f, -17f), new Vector2(lineWidth * .5f + 40f, -5f));
            var railEdge = UiKit.Panel("RailEdge", rail.transform, new Color(Gold.r, Gold.g, Gold.b, .6f), 0, false);
            railEdge.raycastTarget = false;
            UiKit.Anchor(railEdge.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -2f), Vector2.zero);

            // Balls are parented to this masked rect, so the RectMask2D clips them while they roll
            // in from StartX at -945.
            var line = UiKit.Rect("Line", root);
            UiKit.Stretch(line, RailY);
            line.gameObject.AddComponent<RectMask2D>();
            lineRoot = line;
            for (int i = 0; i < Balls; i++)
                BuildBall(i, lineWidth);

            contextText = UiKit.Label("Context", root, "", 24, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold);
            contextText.raycastTarget = false;
            UiKit.Anchor(contextText.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-640f, -60f), new Vector2(640f, -24f));

            // The progress track is 400 wide and 6 high, just under the caption.
            var trackImage = UiKit.Panel("Track", root, new Color(1f, 1f, 1f, .08f), 3, false);
            trackImage.raycastTarget = false;
            UiKit.Anchor(trackImage.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-200f, -84f), new Vector2(200f, -78f));
            track = trackImage.rectTransform;

            // Anchored to the track's left edge; Update sets anchorMax.x to the progress fraction,
            // so 0.5 fills half the track.
            var fillImage = UiKit.Panel("Fill", track, Gold, 3, false);
            fillImage.raycastTarget = false;
            fill = fillImage.rectTransform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = new Vector2(0f, 1f);
            fill.offsetMin = fill.offsetMax = Vector2.zero;

            var shimmerImage = UiKit.Panel("Shimmer", track, new Color(Gold.r, Gold.g, Gold.b, .7f), 3, false);
            shimmerImage.raycastTarget = false;
            shimmer = shimmerImage.rectTransform;
            // Anchored at the track's left middle, so x is measured from the left end; Update
            // sweeps the 70-wide band from -35 to width+35 so it fully enters and leaves.
            shimmer.anchorMin = shimmer.anchorMax = new Vector2(0f, .5f);
            shimmer.sizeDelta = new Vector2(70f, 6f);

            percentText = UiKit.Label("Percent", root, "", 18, TextAnchor.MiddleCenter, Gold, FontStyle.Bold);
            percentText.raycastTarget = false;
            UiKit.Anchor(percentText.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(210f, -94f), new Vector2(290f, -68f));

            tipText = UiKit.Label("Tip", root, "", 24, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Normal);
            tipText.raycastTarget = false;
            tipText.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.Anchor(tipText.rectTransform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(-620f, 112f), new Vector2(620f, 152f));

            exploreText = UiKit.Label("Explore", root, "", 19, TextAnchor.MiddleCenter, new Color(Gold.r, Gold.g, Gold.b, .85f), FontStyle.Normal);
            exploreText.raycastTarget = false;
            exploreText.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.Anchor(exploreText.rectTransform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(-620f, 76f), new Vector2(620f, 108f));
        }

        /// <summary>
        /// Builds ball number i+1 on lineRoot. Centres are spaced BallSize+Gap = 70 apart, so index
        /// 0 rests at -490 and index 14 at 490. Layers are added in draw order: shadow behind, then
        /// face with its number, then shade and gloss on top.
        /// </summary>
        void BuildBall(int i, float width)
        {
            int number = i + 1;
            float target = -width * .5f + BallSize * .5f + i * (BallSize + Gap);

            var shadow = UiKit.Panel("Shadow" + number, lineRoot, new Color(0f, 0f, 0f, .5f), 0, false);
            shadow.sprite = PlaceholderSprites.SoftDisc;
            shadow.raycastTarget = false;
            shadow.rectTransform.anchorMin = shadow.rectTransform.anchorMax = new Vector2(.5f, .5f);
            shadow.rectTransform.sizeDelta = new Vector2(BallSize * 1.05f, BallSize * .3f);

            var ball = UiKit.Rect("Ball" + number, lineRoot);
            ball.anchorMin = ball.anchorMax = new Vector2(.5f, .5f);
            ball.sizeDelta = new Vector2(BallSize, BallSize);

            var face = UiKit.Panel("Face", ball, Color.white, 0, false);
            face.sprite = Face(number);
            face.raycastTarget = false;
            UiKit.Stretch(face.rectTransform, 0f);

            var label = UiKit.Label("N", face.transform, number.ToString(), Mathf.RoundToInt(BallSize * .26f), TextAnchor.MiddleCenter, new Color(.06f, .06f, .06f), FontStyle.Bold);
            label.raycastTarget = false;
            var labelRect = label.rectTransform;
            // Converts the disc centre from a fraction of half-size to an anchor fraction: .5 +
            // .18*.5 = .59 across and .5 + .12*.5 = .56 up.
            labelRect.anchorMin = labelRect.anchorMax = new Vector2(.5f + DiscCentre.x * .5f, .5f + DiscCentre.y * .5f);
            labelRect.sizeDelta = new Vector2(BallSize * .4f, BallSize * .34f);

            // The face rotates while rolling, so 6 and 9 get a small bar under the digit to tell
            // them apart upside down.
            if (number == 6 || number == 9)
            {
                var underline = UiKit.Panel("Underline", label.transform, new Color(.06f, .06f, .06f), 0, false);
                underline.raycastTarget = false;
                var underlineRect = underline.rectTransform;
                underlineRect.anchorMin = underlineRect.anchorMax = new Vector2(.5f, .12f);
                underlineRect.sizeDelta = new Vector2(BallSize * .16f, Mathf.Max(1.5f, BallSize * .03f));
            }

            // Shade and Gloss are siblings of the face, not its children, so they do not turn with
            // it and the lighting stays fixed as the ball rolls.
            foreach (var (name, sprite) in new[] { ("Shade", Shade), ("Gloss", Gloss) })
            {
                var layer = UiKit.Panel(name, ball, Color.white, 0, false);
                layer.sprite = sprite;
                layer.raycastTarget = false;
                UiKit.Stretch(layer.rectTransform, 0f);
            }

            balls.Add((ball, face.rectTransform, shadow.rectTransform, target));
        }

        /// <summary>
        /// u and v are the texel centre mapped to [-1, 1], with v increasing up the rows, and d is
        /// its distance from the centre; Paint calls it only inside the unit disc.
        /// </summary>
        delegate Color Painter(float u, float v, float d);

        static Sprite Shade
        {
            get
            {
                // Painted once on first use at 128×128 and reused until ResetStatics clears it.
                if (!shade)
                    shade = MakeSprite("LoadingBallShade", Paint(128, (u, v, d) =>
                    {
                        // The unit-sphere normal at (u, v) is (u, v, sqrt(1-d²)); its dot product
                        // with a light from the upper front left gives the lit amount, clamped to
                        // zero on the far side.
                        float light = Mathf.Clamp01(Vector3.Dot(new Vector3(u, v, Mathf.Sqrt(Mathf.Max(0f, 1f - d * d))), new Vector3(-.4f, .55f, .73f).normalized));
                        // Darkness falls as light rises and gains a steep rim term, d^6 * 0.25,
                        // worth 0.25 at the edge.
                        float dark = Mathf.Clamp01(.62f - light * .75f) + Mathf.Pow(d, 6f) * .25f;
                        var c = new Color(0f, .02f, .01f, Mathf.Clamp01(dark));
                        // On the lower half (v < 0) a greenish bounce grows toward the rim; a Lerp
                        // factor of exactly 0 or 1 keeps whichever of the shade or the bounce has
                        // the higher alpha.
                        float bounce = Mathf.Clamp01(-v) * Mathf.Pow(d, 3f) * .25f;
                        c = Color.Lerp(c, new Color(.15f, .45f, .25f, bounce), bounce > c.a ? 1f : 0f);
                        return c;
                    }), 128);
                return shade;
            }
        }

        static Sprite Gloss
        {
            get
            {
                if (!gloss)
                    gloss = MakeSprite("LoadingBallGloss", Paint(128, (u, v, d) =>
                    {
                        // A tight Gaussian highlight centred at (-.38, .45), upper left, plus a
                        // wider, weaker haze near it.
                        float spot = Mathf.Exp(-((u + .38f) * (u + .38f) + (v - .45f) * (v - .45f)) / .018f);
                        float haze = Mathf.Exp(-((u + .3f) * (u + .3f) + (v - .35f) * (v - .35f)) / .09f) * .25f;
                        // Zero inside d = 0.9 and ramping to full at the edge, stronger toward the
                        // top, giving a thin upper rim light.
                        float rim = Mathf.Clamp01((d - .9f) / .1f) * Mathf.Clamp01(v * .6f + .3f) * .25f;
                        return new Color(1f, 1f, 1f, Mathf.Clamp01(spot * .85f + haze + rim));
                    }), 128);
                return gloss;
            }
        }

        /// <summary>
        /// Fills an n×n array row by row from the bottom, indexed y*n + x to match the order
        /// Texture2D.SetPixels expects.
        /// </summary>
        static Color[] Paint(int n, Painter painter)
        {
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (x + .5f) / n * 2f - 1f;
                    float v = (y + .5f) / n * 2f - 1f;
                    float d = Mathf.Sqrt(u * u + v * v);
                    var c = d > 1f ? Color.clear : painter(u, v, d);
                    // Antialiases the disc edge: at n = 128 the factor is (1-d)*64, so alpha
                    // reaches full strength within one texel of the 64-texel radius.
                    c.a *= Mathf.Clamp01((1f - d) * n * .5f);
                    px[y * n + x] = c;
                }
            return px;
        }

        static Sprite MakeSprite(string name, Color[] px, int n)
        {
            // Mipmaps plus trilinear filtering keep the 128-texel sprites smooth when drawn at 62
            // units.
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.DontSave,
            };
            tex.SetPixels(px);
            // Builds the mip chain and then drops the CPU-side copy, so the pixels cannot be read
            // back or edited afterwards; DontSave keeps the texture and sprite out of saved
            // scenes.
            tex.Apply(true, true);
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(.5f, .5f), 100f);
            sprite.name = name;
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        public void Show(string scene, string context)
        {
            // The caption is refreshed even when the call returns early, so a second load request
            // while visible only changes this text.
            contextText.text = string.IsNullOrEmpty(context) ? "Loading…" : context;
            // While fully shown the roll is not restarted; a call during the fade restarts the
            // whole screen from age 0.
            if (IsShowing && !fading) return;
            Shows++;
            LineUps++;
            shownAt = Time.unscaledTime;
            readyAt = -1f;
            fading = false;
            age = 0f;
            PickLines();
            rotateAt = Time.unscaledTime + RotateSeconds;
            // Raising the alpha with raycasts on makes the overlay block input to whatever is
            // underneath.
            group.alpha = 1f;
            group.blocksRaycasts = true;
            percentText.text = "";
            // Empties the bar; Update only lets the fill grow, so this is the only place it
            // shrinks.
            fill.anchorMax = new Vector2(0f, 1f);
            // Posing at age 0 puts every ball at the start and hides it, since none has t > 0 yet.
            Pose();
        }

        void PickLines()
        {
            // Only tips store their last index in PlayerPrefs; pointer lines rely on the in-memory
            // history alone.
            tipText.text = Tips[Pick(Tips.Length, recentTips, LastTipKey)];
            exploreText.text = Explore[Pick(Explore.Length, recentExplore, null)];
        }

        /// <summary>Picks an index not among the recent ones (and not the last one stored under
        /// <paramref name="prefKey"/>), giving up after 20 tries.</summary>
        static int Pick(int count, Queue<int> recent, string prefKey)
        {
            int last = -1;
            if (prefKey != null)
            {
                try { last = PlayerPrefs.GetInt(prefKey, -1); }
                catch { last = -1; }
            }
            // The history holds at most half the list and at most four entries: 12 tips and 8
            // pointer lines both give 4.
            int memory = Mathf.Min(count / 2, 4);
            int pick = 0;
            // If all 20 draws hit a recent index, the last draw is kept anyway, so a repeat is
            // possible but the loop always ends.
            for (int tries = 0; tries < 20; tries++)
            {
                pick = Random.Range(0, count);
                if (!recent.Contains(pick) && pick != last) break;
            }
            // The pick enters the history even if it is a repeat, then the oldest entries are
            // dropped down to the limit.
            recent.Enqueue(pick);
            while (recent.Count > memory) recent.Dequeue();
            if (prefKey != null)
            {
                // Storage errors are swallowed, so failing PlayerPrefs only loses the
                // cross-session memory.
                try { PlayerPrefs.SetInt(prefKey, pick); }
                catch { }
            }
            return pick;
        }

        void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only stamps a load the screen is covering; a scene load while hidden leaves readyAt
            // at -1.
            if (IsShowing) readyAt = Time.unscaledTime;
        }

        bool SceneReady()
        {
            // The 8 s cap is counted from Show and holds even when no load event follows.
            if (Time.unscaledTime - shownAt > MaxHold) return true;   // something failed to lead
            if (readyAt < 0f) return false;
            // When the loaded scene has a PoolGameManager, waiting continues until it reports
            // initialised; scenes without one skip this check.
            var gm = FindAnyObjectByType<PoolGameManager>();
            if (gm && !gm.IsInitialized) return false;
            // 0.12 s after the scene loaded: its Awakes may still be running.
            return Time.unscaledTime - readyAt > 0.12f;
        }

        /// <summary>The last-numbered ball rolls first; each lands <see cref="Stagger"/> after the one before.</summary>
        static float ArrivalTime(int i) => (14 - i) * Stagger;

        /// <summary>
        /// Returns 0 when no ball exists at i, which yields the minimum 0.45 s duration.
        /// </summary>
        float Distance(int i) => balls.Count <= i ? 0f : balls[i].target - StartX;

        /// <summary>
        /// Every ball starts from this one point left of the row, so farther targets travel
        /// farther.
        /// </summary>
        float StartX => -945f;

        float Duration(int i) => DurationFor(Distance(i));
        /// <summary>
        /// Index 0 travels 455 units: 455/1500*2.2 ≈ 0.67 s. Index 14 travels 1435: about 2.10 s,
        /// clamped to 1.5 s.
        /// </summary>
        static float DurationFor(float distance) => UnityEngine.Mathf.Clamp(distance / RollSpeed * 2.2f, .45f, 1.5f);

        void Pose()
        {
            float radius = BallSize * .5f;
            for (int i = 0; i < balls.Count; i++)
            {
                var b = balls[i];
                float distance = b.target - StartX;
                // Before a ball's start time the elapsed part is negative and clamps to 0, which
                // also keeps it hidden below.
                float t = Mathf.Clamp01((age - ArrivalTime(i)) / DurationFor(distance));
                // Quartic ease-out: at t = 0.5 the ball has covered 1 - 0.0625, about 94% of its
                // distance, then settles slowly.
                float eased = 1f - Mathf.Pow(1f - t, 4f);
                float x = Mathf.Lerp(StartX, b.target, eased);
                float y = RailY;
                b.ball.anchoredPosition = new Vector2(x, y);
                b.shadow.anchoredPosition = new Vector2(x + 3f, y - radius + 2f);
                // Distance travelled over radius is the rolling angle in radians, so the face
                // turns as if rolling without slipping; the minus sign turns it clockwise as it
                // moves right.
                float angle = (x - StartX) / radius * Mathf.Rad2Deg;
                b.spin.localRotation = Quaternion.Euler(0f, 0f, -angle);
                bool visible = t > 0f;
                // SetActive runs only when visibility changes, not every frame, and the shadow
                // follows the ball.
                if (b.ball.gameObject.activeSelf != visible)
                {
                    b.ball.gameObject.SetActive(visible);
                    b.shadow.gameObject.SetActive(visible);
                }
            }
        }

        void Update()
        {
            // Once fully faded, all work stops, including the animation clock and line rotation.
            if (!group || group.alpha <= 0) return;
            float dt = Time.unscaledDeltaTime;
            // Capped so a long frame does not teleport the balls.
            age += Mathf.Min(dt, .05f);
            Pose();

            // The fill never slides back.
            float p = GameSession.LoadProgress;
            // A negative LoadProgress means no progress is being reported.
            bool reporting = p >= 0;
            if (reporting)
            {
                // Taking the max with the current fill means a lower reported value never shrinks
                // the bar.
                fill.anchorMax = new Vector2(Mathf.Max(fill.anchorMax.x, p), 1f);
                // The percentage comes from the fill rather than p, so 0.736 shows 73%.
                percentText.text = $"{Mathf.FloorToInt(fill.anchorMax.x * 100)}%";
            }
            else percentText.text = "";

            // The shimmer runs only while nothing has been reported during this showing.
            shimmer.gameObject.SetActive(!reporting && fill.anchorMax.x <= 0f);
            if (shimmer.gameObject.activeSelf)
            {
                // A band gliding along the track while no progress is reported.
                float width = track.rect.width;
                // Cycles every 1/0.45 ≈ 2.2 s; smoothstep t*t*(3-2t) eases the band at both ends.
                float t = Mathf.Repeat(Time.unscaledTime * .45f, 1);
                shimmer.anchoredPosition = new Vector2(Mathf.Lerp(-35f, width + 35f, t * t * (3f - 2f * t)), 0);
            }

            if (!fading && SceneReady())
            {
                fading = true;
                // Raycasts are released as the fade starts, so input reaches the new scene during
                // the fade.
                group.blocksRaycasts = false;
            }
            if (fading)
            {
                // A step of dt/FadeSeconds takes the alpha from 1 to 0 in 0.3 s of unscaled time.
                group.alpha = Mathf.MoveTowards(group.alpha, 0, dt / FadeSeconds);
                return;
            }

            // While showing and not fading, the tip and pointer change every 4.5 s.
            if (Time.unscaledTime >= rotateAt)
            {
                rotateAt = Time.unscaledTime + RotateSeconds;
                PickLines();
            }
        }
    }
}
