using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ElteRel.Core;
using ElteRel.Game;
using ElteRel.Input;
using ElteRel.Progression;

namespace ElteRel.UI
{
    /// <summary>The aim wheel: a strip of the selected wheel skin with a
    /// sight mark at its centre.  Drag the strip or use the end buttons to
    /// nudge the aim.  Rendering happens in AimWheelArt.
    /// </summary>
    public class AimWheel : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// A full-width drag at base speed turns the aim 12 degrees, before sensitivity, speed-up
        /// and the touch factor are applied.
        /// </summary>
        public const float DegreesPerWidth = 12f;
        public const float MaxSpeedUp = 6f;
        /// <summary>
        /// One nudge step in degrees; the strip scrolls a quarter groove with each step.
        /// </summary>
        public const float NudgeDegrees = 0.1f;

        public static AimWheel Create(Transform parent, PoolGameManager game)
        {
            UiKit.Eyebrow("AimWheelTitle", parent, "Aim wheel");
            var box = UiKit.Panel("AimWheel", parent, new Color(0.09f, 0.06f, 0.045f, 0.98f), 10, true);
            UiKit.Size(box, 66f, -1f, -1f, -1f);
            // A thin brass outline frames the strip.
            var plank = box.gameObject.AddComponent<Outline>();
            plank.effectColor = new Color(UiTheme.Brass.r, UiTheme.Brass.g, UiTheme.Brass.b, 0.55f);
            plank.effectDistance = new Vector2(1.5f, -1.5f);
            var wheel = box.gameObject.AddComponent<AimWheel>();
            wheel.game = game;
            wheel.group = box.gameObject.AddComponent<CanvasGroup>();
            wheel.Build(box.rectTransform);
            return wheel;
        }

        public ElteRel.Input.CueController cue;
        public PoolGameManager game;
        public RawImage Roller { get; private set; }
        public Button LeftButton { get; private set; }
        public Button RightButton { get; private set; }

        /// <summary>The rendered skin.</summary>
        public AimWheelDefinition Skin { get; private set; }
        /// <summary>Total visual grooves turned (sign matches the shot
        /// offset); picks the strip's animation frame.</summary>
        public float Turned { get; private set; }

        private CanvasGroup group;

        private void Build(RectTransform box)
        {
            Roller = UiKit.Rect("Roller", box).gameObject.AddComponent<RawImage>();
            // Presses on the strip must hit it, so that they bubble up to the drag handlers on the
            // panel.
            Roller.raycastTarget = true;
            // The 30-pixel side insets leave room for the nudge buttons, which span 3 to 28 pixels
            // from each end.
            UiKit.Anchor(Roller.rectTransform, Vector2.zero, Vector2.one, new Vector2(30f, 6f), new Vector2(-30f, -6f));
            // The sight: a two-pixel-wide mark at the strip's centre, drawn
            // over its top and bottom bands.
            foreach (var span in new[] { (0f, 0.2f), (0.8f, 1f) })
            {
                var sight = UiKit.Panel("Sight", Roller.transform, new Color(0.98f, 0.95f, 0.85f, 0.9f), 0, false);
                // Not a raycast target, so a drag that starts on the sight still reaches the
                // strip.
                sight.raycastTarget = false;
                UiKit.Anchor(sight.rectTransform, new Vector2(0.5f, span.Item1), new Vector2(0.5f, span.Item2),
                    new Vector2(-1f, 0f), new Vector2(1f, 0f));
            }
            // Nudge buttons overlay the strip's ends.
            LeftButton = Nudge(box, "‹", +1f, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(3f, 6f), new Vector2(28f, -6f));
            RightButton = Nudge(box, "›", -1f, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-28f, 6f), new Vector2(-3f, -6f));
            // Forced so the texture is set on creation whatever the id comparison gives.
            ApplySkin(true);
        }

        private Button Nudge(RectTransform box, string caption, float sign, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            var button = UiKit.Button("Nudge" + (sign > 0 ? "Left" : "Right"), box, caption,
                null, UiKit.ButtonStyle.Ghost, 26, 50f);
            // Taken out of the layout so it can anchor to the strip's ends.
            var layout = button.GetComponent<LayoutElement>();
            if (layout) { layout.ignoreLayout = true; }
            UiKit.Anchor((RectTransform)button.transform, aMin, aMax, oMin, oMax);
            // Press, hold, repeat - a button you have to mash is fiddly and
            // easy to miss.  The repeat rides on top of the click:
            // press-and-release is one nudge, holding it keeps going.
            var hold = button.gameObject.AddComponent<HoldRepeat>();
            // The left button (sign +1) turns the aim +0.1 degrees and scrolls the strip -0.25
            // grooves; the right button mirrors it.
            hold.onStep = () => Turn(sign * NudgeDegrees, -sign * 0.25f);
            // A pointer press has already stepped in OnPointerDown, so the click only steps when
            // no press came before it, as with a submit from keyboard or gamepad.
            button.onClick.AddListener(() => { if (!hold.ConsumePress()) { hold.onStep(); } });
            return button;
        }

        /// <summary>Press steps immediately; holding repeats after a short
        /// delay, faster the longer it goes on.</summary>
        private sealed class HoldRepeat : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            public System.Action onStep;
            private bool held;
            private bool pressed;
            private float since;
            private float next;

            /// <summary>True if the last press was ours (so the button's
            /// click does not nudge a second time).</summary>
            public bool ConsumePress()
            {
                bool was = pressed;
                pressed = false;
                return was;
            }

            public void OnPointerDown(PointerEventData e)
            {
                held = true;
                pressed = true;
                since = Time.unscaledTime;
                // The first repeat comes 0.4 s after the press.
                next = since + 0.4f;
                onStep?.Invoke();
            }

            public void OnPointerUp(PointerEventData e) { held = false; }
            /// <summary>
            /// Leaving stops the repeat and drops the press flag, so a stale flag cannot swallow a
            /// later click's step.
            /// </summary>
            public void OnPointerExit(PointerEventData e) { held = false; pressed = false; }

            private void Update()
            {
                if (!held || Time.unscaledTime < next) { return; }
                float elapsed = Time.unscaledTime - since;
                // Repeats every 0.07 s, then every 0.02 s once held past 1.5 s. At most one step
                // runs per frame, so at 60 fps the fast rate gives a step every second frame.
                // Unscaled time keeps the rate when the time scale changes.
                next = Time.unscaledTime + (elapsed > 1.5f ? 0.02f : 0.07f);
                onStep?.Invoke();
            }
        }

        private void Update()
        {
            // Looked up each frame until found, so the wheel works whichever object is created
            // first.
            if (!cue) { cue = FindAnyObjectByType<CueController>(); }
            if (!game) { game = FindAnyObjectByType<PoolGameManager>(); }
            bool live = cue && cue.CanRotateAim;
            // While the cue cannot be aimed the wheel fades and stops taking input.
            if (group)
            {
                group.alpha = live ? 1f : 0.45f;
                group.interactable = live;
            }
            // Only a change of skin id swaps the texture; new colours under the same id are not
            // picked up here.
            ApplySkin(false);
        }

        private AimWheelDefinition ResolveSkin()
        {
            // Single player wears the practice locker's selection; every
            // other mode wears the shop's equipped wheel.
            return game && game.Mode == GameMode.Practice
                ? PracticeLocker.Wheel() : Shop.EquippedWheel();
        }

        private void ApplySkin(bool force)
        {
            var skin = ResolveSkin();
            // A null skin is recorded but leaves the previous texture showing.
            if (!force && skin?.id == Skin?.id) { return; }
            Skin = skin;
            if (Roller && skin != null)
            {
                Roller.texture = AimWheelArt.Strip(skin);
                ShowFrame();
            }
        }

        private void ShowFrame()
        {
            if (!Roller) { return; }
            // Every four grooves of turn cycle once through the strip's
            // frames, so the pattern scrolls with the aim.
            int frame = Mathf.FloorToInt(Mathf.Repeat(Turned / (AimWheelArt.Frames / AimWheelArt.PeriodGrooves), 1f)
                * AimWheelArt.Frames) % AimWheelArt.Frames;
            // With 16 frames and a period of 4 the divisor above is 4: Turned 1 gives frame 4, and
            // Turned -1 gives frame 12. The modulo stops a rounding result of exactly 1 from
            // indexing frame 16.
            Roller.uvRect = AimWheelArt.FrameRect(frame);
        }

        /// <summary>Turn the aim by a wheel-space angle (the physics range);
        /// the visuals move by a visual-space offset.  Returns false when
        /// the cue refuses (clamped at the limit).</summary>
        public bool Turn(float degrees, float visualGrooves)
        {
            if (!cue) { cue = FindAnyObjectByType<CueController>(); }
            // The strip only scrolls when the cue accepts the turn, so it stops at the aim limit.
            if (!cue || !cue.RotateAim(degrees * AimPrefs.Sensitivity)) { return false; }
            Turned += visualGrooves;
            ShowFrame();
            return true;
        }

        /// <summary>One drag sample: widths per second sets the speed-up.</summary>
        /// <param name="seconds">the unscaled time the sample covers.</param>
        public bool Swipe(float widthFraction, float seconds)
        {
            // The 1 ms floor stops a zero frame time from dividing by zero.
            float swipeSpeed = Mathf.Abs(widthFraction) / Mathf.Max(seconds, 0.001f);
            // Below 0.6 widths per second the turn is 1x; it rises linearly to 6x at 4.6. For
            // example, 2.6 widths per second gives 3.5x.
            float speedUp = Mathf.Lerp(1f, MaxSpeedUp, Mathf.Clamp01((swipeSpeed - 0.6f) / 4f));
            float touchBoost = PointerInput.IsTouch() ? 0.8f : 1f;
            // Dragging right turns the aim negative. The visual offset ignores speed-up, so a
            // full-width drag scrolls 13 grooves.
            bool moved = Turn(-widthFraction * DegreesPerWidth * speedUp * touchBoost,
                -widthFraction * AimWheelArt.VisibleGrooves * 0.65f);
            return moved;
        }

        private bool dragging;
        private Vector2 lastPointer;

        public void OnPointerDown(PointerEventData e)
        {
            dragging = true;
            // The first drag delta is measured from the press point.
            lastPointer = e.position;
        }

        public void OnDrag(PointerEventData e)
        {
            if (!dragging || !Roller) { return; }
            var rect = Roller.rectTransform;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            var cam = e.pressEventCamera;
            float left = RectTransformUtility.WorldToScreenPoint(cam, corners[0]).x;
            float right = RectTransformUtility.WorldToScreenPoint(cam, corners[2]).x;
            // The strip's width in screen pixels, floored at 1 so a collapsed rect cannot divide
            // by zero.
            float width = Mathf.Max(1f, right - left);
            float movedPixels = e.position.x - lastPointer.x;
            lastPointer = e.position;
            // Purely vertical movement does not turn the aim.
            if (Mathf.Abs(movedPixels) <= 0f) { return; }
            // The frame time stands for the sample's duration, on the basis of one drag event per
            // frame.
            float seconds = Time.unscaledDeltaTime;
            Swipe(movedPixels / width, seconds);
        }

        public void OnPointerUp(PointerEventData e) { dragging = false; }
    }
}
