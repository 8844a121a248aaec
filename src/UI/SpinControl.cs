/*
 * A drag pad that turns a pointer position on a round face into a ShotSpin on the cue, and moves
 * its dot back from the cue's spin every frame. Create builds the plate, title, face, crosshair,
 * limit ring, dot and caption, and wires in the game and cue. Pointer handlers write cue.Spin
 * through Set or Reset. Update only reads cue.Spin, so spin set from anywhere else shows on the
 * pad as well. The group's alpha dims the pad when spin is unavailable or human input is closed.
 */
using ElteRel.Game;
using ElteRel.Input;
using ElteRel.Physics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElteRel.UI {
    /// <summary>The cue-ball spin picker.
    /// <para>
    /// A small drag pad: drag the dot to put side, top-spin and back-spin on the ball.
    /// Double-click or right-click to park it at the middle and kill the spin again.
    /// </para>
    /// </summary>
    public class SpinControl : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerClickHandler {
        public PoolGameManager game;
        public CueController cue;

        public RectTransform face;
        public RectTransform dot;
        public Text caption;

        CanvasGroup group;

        public static SpinControl Create(Transform parent, PoolGameManager game, CueController cue) {
            var rt = UiKit.Rect("SpinControl", parent);
            UiKit.Anchor(rt, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-196f, 104f), new Vector2(-24f, 300f));

            var control = rt.gameObject.AddComponent<SpinControl>();
            control.game = game;
            control.cue = cue;
            control.group = rt.gameObject.AddComponent<CanvasGroup>();

            // A small plate with a title, then the pad itself underneath.
            var plate = UiKit.CardPanel("Plate", rt);
            UiKit.Stretch(plate.rectTransform, 0f);

            var title = UiKit.Label("Title", rt, "SPIN", 16, TextAnchor.UpperCenter, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, -28f), new Vector2(0f, -8f));

            var face = UiKit.Panel("Face", rt, new Color(0.96f, 0.95f, 0.90f), 0, true);
            face.sprite = UiKit.Circle;
            face.type = Image.Type.Simple;
            control.face = face.rectTransform;
            UiKit.Anchor(control.face, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-60f, -52f), new Vector2(60f, 68f));
            var shadow = face.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.5f);
            shadow.effectDistance = new Vector2(0f, -3f);

            var h = UiKit.Panel("H", control.face, new Color(0f, 0f, 0f, 0.18f), 0, false);
            UiKit.Anchor(h.rectTransform, new Vector2(0.08f, 0.5f), new Vector2(0.92f, 0.5f),
                new Vector2(0f, -0.75f), new Vector2(0f, 0.75f));
            var v = UiKit.Panel("V", control.face, new Color(0f, 0f, 0f, 0.18f), 0, false);
            UiKit.Anchor(v.rectTransform, new Vector2(0.5f, 0.08f), new Vector2(0.5f, 0.92f),
                new Vector2(-0.75f, 0f), new Vector2(0.75f, 0f));

            // The ball itself, so the rim is unmistakable.
            var limit = UiKit.Panel("Limit", control.face, new Color(0f, 0f, 0f, 0.16f), 0, false);
            limit.sprite = UiKit.Ring;
            limit.type = Image.Type.Simple;
            UiKit.Anchor(limit.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-46f, -46f), new Vector2(46f, 46f));

            var dot = UiKit.Panel("Tip", control.face, new Color(0.20f, 0.45f, 0.86f), 0, false);
            dot.sprite = UiKit.Circle;
            dot.type = Image.Type.Simple;
            control.dot = dot.rectTransform;
            control.dot.anchorMin = control.dot.anchorMax = new Vector2(0.5f, 0.5f);
            control.dot.sizeDelta = new Vector2(22f, 22f);

            control.caption = UiKit.Label("Caption", rt, "Centre", 15, TextAnchor.LowerCenter, UiKit.Cream);
            UiKit.Anchor(control.caption.rectTransform, Vector2.zero, new Vector2(1f, 0f),
                new Vector2(4f, 6f), new Vector2(-4f, 30f));
            return control;
        }

        /// <summary>
        /// Spin can be set only when both references exist, spin is available and human input is
        /// accepted.
        /// </summary>
        bool Usable => game && cue && game.SpinAvailable && game.AcceptsHumanInput;

        void Update() {
            if (!game || !cue || !face) return;

            bool available = game.SpinAvailable;
            // Alpha is 1 when the pad is usable, 0.6 when spin is available but human input is not
            // accepted, and 0.35 when spin is off.
            if (group) group.alpha = available ? (game.AcceptsHumanInput ? 1f : 0.6f) : 0.35f;

            // Keep the marker in step with the spin, including ends it didn't set itself.
            var spin = cue.Spin;
            // The limit ring's radius over the pad's, so the dot at full spin sits on the ring.
            float radius = face.rect.width * 0.5f * (46f / 60f);
            // The face is 120 wide, from its offsets of -60 and 60, so the radius is 60 × 46/60 =
            // 46. A spin of (1, 0) puts the dot at x = 46, on the ring.
            dot.anchoredPosition = new Vector2(spin.Side, spin.Vertical) * radius;

            if (caption)
                caption.text = available ? Describe(spin) : "Spin off (Lab)";
        }

        /// <summary>A spin written out: the vertical effect and the sidespin.</summary>
        public static string Describe(ShotSpin s) {
            // Each axis has a dead zone of ±0.05. A vertical of -0.7 reads "Draw 70%", and -0.3
            // reads "Stun". A vertical of 0.4 reads "Follow 40%", and a side of 0.25 reads "Right
            // 25%".
            if (s.IsNone) return "Centre · natural roll";
            string vertical = s.Vertical < -0.49444446f
                ? $"Draw {Mathf.Abs(s.Vertical) * 100f:0}%"
                : s.Vertical < -0.05f ? "Stun"
                : s.Vertical > 0.05f ? $"Follow {s.Vertical * 100f:0}%" : "";
            string side = s.Side > 0.05f ? $"Right {s.Side * 100f:0}%"
                : s.Side < -0.05f ? $"Left {-s.Side * 100f:0}%" : "";
            // A middle dot joins the two parts only when both are present. Otherwise the
            // concatenation yields whichever part exists. It yields an empty string when both axes
            // fall in their dead zones but IsNone is false.
            return vertical.Length > 0 && side.Length > 0 ? $"{vertical} · {side}" : vertical + side;
        }

        #region Input
        public void OnPointerDown(PointerEventData e) {
            // A right press clears the spin. Any other press sets the spin at once, so a click
            // with no drag still places the dot.
            if (e.button == PointerEventData.InputButton.Right) Reset(); else Set(e);
        }

        public void OnDrag(PointerEventData e) {
            if (e.button != PointerEventData.InputButton.Left) return;
            Set(e);
        }

        public void OnPointerClick(PointerEventData e) {
            if (e.button != PointerEventData.InputButton.Left) return;
            // Two left clicks within 0.3 s of unscaled time reset the spin, so pausing or time
            // scaling does not stretch the window. The press of each click has already called Set,
            // so the reset undoes it.
            if (Time.unscaledTime - lastClick < 0.3f) Reset();
            lastClick = Time.unscaledTime;
        }

        float lastClick;

        void Set(PointerEventData e) {
            if (!Usable || !cue) return;
            // Gives up if the screen point cannot be mapped into the face's plane.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    face, e.position, e.pressEventCamera, out var point)) return;

            // Out to the limit ring, and anything past it clamps to the ring.
            float radius = face.rect.width * 0.5f * (46f / 60f);
            // The offset is measured from the face centre in units of the ring radius. Max guards
            // a zero-size face. With radius 46, the point (23, -46) gives (0.5, -1). Its magnitude
            // is about 1.118, so it is normalised to about (0.447, -0.894).
            Vector2 offset = (point - face.rect.center) / Mathf.Max(radius, 1f);
            if (offset.magnitude > 1f) offset = offset.normalized;
            cue.Spin = new ShotSpin(offset.x, offset.y);
        }

        public void Reset() {
            // Reset skips the Usable check, so it clears the spin even while input is closed.
            if (cue) cue.Spin = ShotSpin.None;
        }
        #endregion
    }
}
