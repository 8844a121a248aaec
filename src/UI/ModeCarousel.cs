using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// The main menu's mode cards in a row: the selected card sits in the middle, its neighbours
    /// shrink and fade to the sides. Swipe, the arrows or the arrow keys move it; tapping a side card
    /// brings it to the middle, tapping the middle card (or Enter) opens its mode.
    /// </summary>
    public class ModeCarousel : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>One card: what it says, what it shows and what it opens.</summary>
        public sealed class Mode
        {
            public string Id = "";
            public string Title = "";
            public string Tag = "";
            /// <summary>The line Mr Pool speaks while this card is in the middle.</summary>
            public string Hint = "";
            public Texture2D Icon;
            /// <summary>Draws the card's picture into the given area, when there is no icon.</summary>
            public Action<RectTransform> Art;
            public Action Open;
            /// <summary>A live line under the tag, or null.</summary>
            public Func<string> Status;
            /// <summary>Why the mode can't be opened now, or null when it can.</summary>
            public Func<string> Blocked;
            /// <summary>A lesser way to play: a smaller card.</summary>
            public bool Minor;
        }

        // The card is 340 tall around 55% of the area's height; MainMenu.CarouselCardBottom counts on
        // both. Spacing is the distance between the centres of neighbouring cards.
        const float CardWidth = 460f;
        const float CardHeight = 340f;
        const float AnchorY = 0.55f;
        const float Spacing = 500f;

        static readonly Color CentreColor = new Color(0.06f, 0.15f, 0.10f, 0.96f);

        sealed class Card
        {
            public RectTransform Rect;
            public Image Plate;
            public Outline Rim;
            public Button Button;
            public CanvasGroup Group;
            public Text Status;
            public Text Play;
        }

        readonly List<Card> cards = new List<Card>();
        List<Mode> modes = new List<Mode>();
        RectTransform area;
        Button prev, next;
        Canvas canvas;

        int index;
        /// <summary>Where the row stands, in cards: equals <see cref="index"/> once settled.</summary>
        float pos;
        bool settled = true;
        bool dragging;
        float dragStartPos;
        Vector2 dragStart;
        float dragEndedAt = -999f;
        float nextStatus;

        public List<Mode> Modes => modes;

        /// <summary>While this answers true the keys leave the carousel alone.</summary>
        public Func<bool> KeysBlocked { get; set; }

        /// <summary>The carousel came to rest on a card (its index).</summary>
        public event Action<int> Settled;

        public static ModeCarousel Create(RectTransform parent, List<Mode> modes)
        {
            var rect = UiKit.Rect("Carousel", parent);
            UiKit.Stretch(rect);
            // Clear but a raycast target, so a swipe that starts between the cards still moves them.
            rect.gameObject.AddComponent<Image>().color = Color.clear;
            var carousel = rect.gameObject.AddComponent<ModeCarousel>();
            carousel.area = rect;
            carousel.modes = modes ?? new List<Mode>();
            carousel.Build();
            return carousel;
        }

        /// <summary>The index of the card with this id, or -1.</summary>
        public int IndexOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            return modes.FindIndex(m => m.Id == id);
        }

        /// <summary>The card's button (the whole card), or null for an unknown id.</summary>
        public Button CardButton(string id)
        {
            int i = IndexOf(id);
            return i >= 0 ? cards[i].Button : null;
        }

        /// <summary>Jumps to a card without the slide. An index out of range changes nothing.</summary>
        public void SelectInstant(int i)
        {
            if (i < 0 || i >= cards.Count) return;
            index = i;
            pos = i;
            dragging = false;
            settled = true;
            Layout();
            Settled?.Invoke(index);
        }

        /// <summary>Slides to a card; <see cref="Settled"/> follows when it comes to rest.</summary>
        void Select(int i)
        {
            if (cards.Count == 0) return;
            i = Mathf.Clamp(i, 0, cards.Count - 1);
            // Already resting there: nothing moves and nothing settles again.
            if (i == index && settled) return;
            index = i;
            settled = false;
        }

        void Step(int dir) => Select(index + dir);

        /// <summary>Opens the middle card's mode unless it is blocked.</summary>
        void OpenSelected()
        {
            if (index < 0 || index >= modes.Count) return;
            var mode = modes[index];
            if (mode.Blocked?.Invoke() != null) return;
            mode.Open?.Invoke();
        }

        void Build()
        {
            for (int i = 0; i < modes.Count; i++) cards.Add(BuildCard(modes[i], i));
            prev = Arrow("Previous", "‹", -1);
            next = Arrow("Next", "›", 1);
            RefreshText();
            Layout();
        }

        Card BuildCard(Mode mode, int i)
        {
            var plate = UiKit.Panel("Card_" + mode.Id, area, UiKit.CardLight, 18, true);
            var rect = plate.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, AnchorY);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(CardWidth, CardHeight);
            var rim = plate.gameObject.AddComponent<Outline>();
            rim.effectDistance = new Vector2(2f, -2f);
            var shadow = plate.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.45f);
            shadow.effectDistance = new Vector2(0f, -6f);

            var button = plate.gameObject.AddComponent<Button>();
            button.targetGraphic = plate;
            button.transition = Selectable.Transition.None;
            int captured = i;
            button.onClick.AddListener(() => Clicked(captured));

            // Title first, so the card's caption (its first Text) is the mode's name.
            var title = UiKit.Heading("Title", rect, mode.Title, mode.Minor ? 30 : 36, TextAnchor.MiddleCenter);
            UiKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(16f, -226f), new Vector2(-16f, -182f));
            var tag = UiKit.Label("Tag", rect, mode.Tag, 20, TextAnchor.MiddleCenter, UiKit.Muted);
            UiKit.Anchor(tag.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(16f, -256f), new Vector2(-16f, -226f));
            var status = UiKit.Label("Status", rect, "", 18, TextAnchor.MiddleCenter, UiKit.Success, FontStyle.Bold);
            UiKit.Anchor(status.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(16f, -286f), new Vector2(-16f, -258f));
            var play = UiKit.Label("Play", rect, "TAP TO PLAY", 16, TextAnchor.MiddleCenter, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(play.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(16f, 12f), new Vector2(-16f, 40f));

            var art = UiKit.Rect("Art", rect);
            UiKit.Anchor(art, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -180f), new Vector2(0f, -16f));
            if (mode.Icon)
            {
                var icon = UiKit.Rect("Icon", art).gameObject.AddComponent<RawImage>();
                icon.texture = mode.Icon;
                icon.color = UiTheme.Brass;
                icon.raycastTarget = false;
                UiKit.Anchor(icon.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-56f, -56f), new Vector2(56f, 56f));
            }
            else mode.Art?.Invoke(art);

            return new Card
            {
                Rect = rect, Plate = plate, Rim = rim, Button = button,
                Group = plate.gameObject.AddComponent<CanvasGroup>(), Status = status, Play = play,
            };
        }

        Button Arrow(string name, string glyph, int dir)
        {
            var arrow = UiKit.Button(name, area, glyph, () => Step(dir), UiKit.ButtonStyle.Ghost, 46, 96f);
            var r = (RectTransform)arrow.transform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, AnchorY);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(56f, 96f);
            // In the gap between the middle card and its shrunken neighbours.
            r.anchoredPosition = new Vector2(dir * (CardWidth * 0.5f + 40f), 0f);
            return arrow;
        }

        void Clicked(int i)
        {
            // The release of a swipe is not a tap.
            if (dragging || Time.unscaledTime - dragEndedAt < 0.15f) return;
            if (i != index) Select(i);
            else OpenSelected();
        }

        void Update()
        {
            if (cards.Count == 0) return;
            if (KeysAllowed())
            {
                var kb = Keyboard.current;
                if (kb.leftArrowKey.wasPressedThisFrame) Step(-1);
                else if (kb.rightArrowKey.wasPressedThisFrame) Step(1);
                else if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) OpenSelected();
            }

            if (!dragging && !settled)
            {
                // Eases towards the card and comes to rest within a third of a second.
                pos = Mathf.Lerp(pos, index, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
                if (Mathf.Abs(pos - index) < 0.01f)
                {
                    pos = index;
                    settled = true;
                    Layout();
                    Settled?.Invoke(index);
                }
                else Layout();
            }

            // Status and blocked lines are live (friends come online, a server goes away).
            if (Time.unscaledTime >= nextStatus)
            {
                nextStatus = Time.unscaledTime + 0.5f;
                RefreshText();
            }
        }

        bool KeysAllowed()
        {
            if (Keyboard.current == null || (KeysBlocked != null && KeysBlocked())) return false;
            // Arrow keys in a text field are the field's own.
            var es = EventSystem.current;
            return !(es && es.currentSelectedGameObject && es.currentSelectedGameObject.GetComponent<InputField>());
        }

        void RefreshText()
        {
            for (int i = 0; i < cards.Count; i++)
            {
                var mode = modes[i];
                var card = cards[i];
                string blocked = mode.Blocked?.Invoke();
                string status = blocked ?? mode.Status?.Invoke() ?? "";
                if (card.Status.text != status) card.Status.text = status;
                card.Status.color = blocked != null ? UiKit.Danger : UiKit.Success;
                card.Play.text = blocked != null ? "NOT AVAILABLE" : "TAP TO PLAY";
                card.Play.color = blocked != null ? UiKit.Muted : UiKit.Gold;
            }
        }

        /// <summary>Places every card for the current position: size, fade and draw order by distance
        /// from the middle.</summary>
        void Layout()
        {
            for (int i = 0; i < cards.Count; i++)
            {
                var card = cards[i];
                float d = i - pos;
                float a = Mathf.Abs(d);
                // One card out sits a full step away; further ones bunch up behind it.
                float x = Mathf.Sign(d) * Spacing * (a <= 1f ? a : 1f + (a - 1f) * 0.55f);
                float scale = (1f - 0.18f * Mathf.Min(a, 1.5f)) * (modes[i].Minor ? 0.92f : 1f);
                card.Rect.anchoredPosition = new Vector2(x, 0f);
                card.Rect.localScale = new Vector3(scale, scale, 1f);
                card.Group.alpha = Mathf.Clamp01(1.25f - 0.5f * a);
                bool visible = a < 2.4f;
                if (card.Rect.gameObject.activeSelf != visible) card.Rect.gameObject.SetActive(visible);
                bool middle = i == index;
                card.Plate.color = middle ? CentreColor : UiKit.CardLight;
                card.Rim.effectColor = middle ? new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.7f) : new Color(1f, 1f, 1f, 0.08f);
                card.Play.gameObject.SetActive(middle);
            }

            // The nearest card draws last, over its neighbours; the arrows stay on top.
            var order = new List<int>();
            for (int i = 0; i < cards.Count; i++) order.Add(i);
            order.Sort((p, q) => Mathf.Abs(q - pos).CompareTo(Mathf.Abs(p - pos)));
            for (int i = 0; i < order.Count; i++) cards[order[i]].Rect.SetSiblingIndex(i);
            prev.transform.SetAsLastSibling();
            next.transform.SetAsLastSibling();
            UiKit.SetInteractable(prev, index > 0);
            UiKit.SetInteractable(next, index < cards.Count - 1);
        }

        public void OnBeginDrag(PointerEventData e)
        {
            if (cards.Count == 0) return;
            if (!canvas) canvas = GetComponentInParent<Canvas>();
            dragging = true;
            settled = false;
            dragStart = e.position;
            dragStartPos = pos;
        }

        public void OnDrag(PointerEventData e)
        {
            if (!dragging) return;
            // Screen pixels to canvas units, so the card follows the finger on any resolution.
            float scale = canvas ? Mathf.Max(0.01f, canvas.rootCanvas.scaleFactor) : 1f;
            float moved = (e.position.x - dragStart.x) / scale / Spacing;
            pos = Mathf.Clamp(dragStartPos - moved, -0.4f, cards.Count - 0.6f);
            Layout();
        }

        public void OnEndDrag(PointerEventData e)
        {
            if (!dragging) return;
            dragging = false;
            dragEndedAt = Time.unscaledTime;
            int target = Mathf.RoundToInt(pos);
            // A short flick still turns one card.
            if (target == Mathf.RoundToInt(dragStartPos) && Mathf.Abs(pos - dragStartPos) > 0.15f)
                target += pos > dragStartPos ? 1 : -1;
            Select(target);
        }
    }
}
