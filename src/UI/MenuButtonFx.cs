using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Hover and press feedback for a button, set up by UiKit.Button and UiTheme.Style. While the
    /// pointer is over it the plate, frame, label and icon ease to their hover colours and the
    /// accent brightens; while it is held the plate takes its pressed colour. It grows to hoverScale
    /// on hover and shrinks to pressScale when pressed, and breathes gently while the event system
    /// has it selected. A button that can't be pressed is drawn faded and doesn't react.
    /// Parts left null are skipped.
    /// </summary>
    public class MenuButtonFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public Text label;
        public Color labelColor = Color.white, hoverLabelColor = Color.white;
        public Image background;
        public Color backgroundColor = Color.white, hoverBackgroundColor = Color.white, pressedBackgroundColor = Color.white;
        public Image accent;
        public Image frame;
        public Color frameColor = Color.white, hoverFrameColor = Color.white;
        public RawImage icon;
        public Color iconColor = Color.white, hoverIconColor = Color.white;
        public float hoverScale = 1f, pressScale = 1f;

        /// <summary>Alpha kept by a button that can't be pressed.</summary>
        const float Faded = 0.45f;
        /// <summary>Reaches full hover in 1/8 s.</summary>
        const float EaseRate = 8f;

        Selectable selectable;
        bool over, down;
        float hover;

        void Awake() => selectable = GetComponent<Selectable>();

        public void OnPointerEnter(PointerEventData e) => over = true;
        public void OnPointerExit(PointerEventData e) => over = false;
        public void OnPointerDown(PointerEventData e) => down = true;
        public void OnPointerUp(PointerEventData e) => down = false;

        void OnDisable()
        {
            // A button hidden mid-press comes back at rest.
            over = down = false;
            hover = 0f;
            transform.localScale = Vector3.one;
        }

        void Update()
        {
            bool live = !selectable || selectable.interactable;
            // Unscaled, so menus over a paused match still respond.
            hover = Mathf.MoveTowards(hover, live && over ? 1f : 0f, Time.unscaledDeltaTime * EaseRate);
            bool pressed = live && down;
            float alpha = live ? 1f : Faded;

            if (background) background.color = Fade(pressed ? pressedBackgroundColor : Color.Lerp(backgroundColor, hoverBackgroundColor, hover), alpha);
            if (label) label.color = Fade(Color.Lerp(labelColor, hoverLabelColor, hover), alpha);
            if (frame) frame.color = Fade(Color.Lerp(frameColor, hoverFrameColor, hover), alpha);
            if (icon) icon.color = Fade(Color.Lerp(iconColor, hoverIconColor, hover), alpha);
            if (accent)
            {
                var c = accent.color;
                c.a = Mathf.Lerp(0.75f, 1f, hover) * alpha;
                accent.color = c;
            }

            float scale = pressed ? pressScale : Mathf.Lerp(1f, hoverScale, hover);
            var events = EventSystem.current;
            // A slow 1.5% swell, about one breath every 1.6 s.
            if (live && events && events.currentSelectedGameObject == gameObject)
                scale *= 1f + 0.015f * Mathf.Sin(Time.unscaledTime * 4f);
            transform.localScale = new Vector3(scale, scale, 1f);
        }

        static Color Fade(Color c, float alpha) => new Color(c.r, c.g, c.b, c.a * alpha);
    }
}
