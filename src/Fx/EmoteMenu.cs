/*
 * Builds the bottom-left emote picker under a canvas and keeps it in step with the director.
 * Create attaches the component to a stretched rect and runs Build once, which makes the round
 * toggle with its radial cooldown overlay and a hidden two-column grid holding one card per
 * catalog emote. A card click goes through Pick to the director, which may refuse, and the grid
 * closes either way. Each frame, Update polls the director to show or hide the toggle, size the
 * overlay from the remaining wait, and, only while the grid is open, enable the cards once no wait
 * is left. Create must run before any other member, because Build assigns ToggleButton, Grid and
 * the overlay.
 */
using System.Collections.Generic;
using ElteRel.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.Fx
{
    /// <summary>
    /// The in-game emote picker, anchored above the bottom-left cluster. A round toggle reveals a two-column grid of
    /// cards; picking one closes the panel and asks the director to play it (which also starts its cooldown).
    /// The toggle shows that cooldown and the whole cluster hides whenever emotes are unavailable.
    /// </summary>
    public sealed class EmoteMenu : MonoBehaviour
    {
        private FxDirector director;
        /// <summary>
        /// Filled by Build and keyed by emote, so an emote listed twice in the catalog gets two
        /// cards, but only the last card's button stays in this map.
        /// </summary>
        private readonly Dictionary<EmoteId, Button> buttons = new Dictionary<EmoteId, Button>();
        private Image cooldown;
        private RectTransform root;

        public Button ToggleButton { get; private set; }
        public RectTransform Grid { get; private set; }
        /// <summary>
        /// Unity's bool check on Grid makes this false before Build or after the grid object is
        /// destroyed, instead of throwing.
        /// </summary>
        public bool IsOpen => Grid && Grid.gameObject.activeSelf;
        public IReadOnlyDictionary<EmoteId, Button> Buttons => buttons;

        public static EmoteMenu Create(RectTransform canvas, FxDirector director)
        {
            var rect = UiKit.Rect("EmoteMenu", canvas);
            UiKit.Stretch(rect);
            var menu = rect.gameObject.AddComponent<EmoteMenu>();
            menu.director = director;
            menu.root = rect;
            // Runs after director and root are set, because Build parents every element to root.
            menu.Build();
            return menu;
        }

        private void Build()
        {
            // The toggle: a small gold-rimmed lens that reads as "face / say something" without claiming a letter.
            var button = UiKit.Panel("EmoteButton", root, new Color(0.06f, 0.065f, 0.07f, 0.92f), 40);
            button.sprite = UiKit.Circle;
            UiKit.Anchor(button.rectTransform, Vector2.zero, Vector2.zero, new Vector2(26f, 132f), new Vector2(110f, 216f));
            var border = button.gameObject.AddComponent<Outline>();
            border.effectColor = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.55f);
            border.effectDistance = new Vector2(2f, -2f);
            ToggleButton = button.gameObject.AddComponent<Button>();
            ToggleButton.targetGraphic = button;
            // The toggle only flips the grid's visibility; playing an emote happens through the
            // cards.
            ToggleButton.onClick.AddListener(Toggle);

            var face = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
            face.transform.SetParent(button.transform, false);
            face.sprite = FxSprites.Get(FxCatalog.EmoteSheet(EmoteId.Laugh));
            face.raycastTarget = false;
            UiKit.Stretch(face.rectTransform, 8f);

            // Overlay that covers whatever fraction of the cooldown is left, so the disabled state reads at a glance.
            cooldown = new GameObject("Cooldown", typeof(RectTransform)).AddComponent<Image>();
            cooldown.transform.SetParent(button.transform, false);
            cooldown.sprite = UiKit.Circle;
            // A filled image lets fillAmount alone decide how much of the lens is darkened; Update
            // sets it every frame.
            cooldown.type = Image.Type.Filled;
            cooldown.fillMethod = Image.FillMethod.Radial360;
            // origin Top + CounterClockwise => the wedge shrinks clockwise starting at 12 o'clock (a clock hand).
            cooldown.fillOrigin = (int)Image.Origin360.Top;
            cooldown.fillClockwise = false;
            cooldown.color = new Color(0f, 0f, 0f, 0.6f);
            cooldown.raycastTarget = false;
            UiKit.Stretch(cooldown.rectTransform, 4f);

            var hint = UiKit.Label("Label", button.transform, "EMOTE", 13, TextAnchor.MiddleCenter, UiKit.Muted, FontStyle.Bold);
            UiKit.Anchor(hint.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(-12f, -24f), new Vector2(12f, -2f));
            hint.raycastTarget = false;

            // The grid: two columns of cards above the toggle, hidden until opened.
            var panel = UiKit.Panel("EmoteGrid", root, new Color(0.05f, 0.055f, 0.06f, 0.95f), 18);
            Grid = panel.rectTransform;
            UiKit.Anchor(Grid, Vector2.zero, Vector2.zero, new Vector2(20f, 228f), new Vector2(232f, 670f));
            panel.gameObject.AddComponent<Outline>().effectColor = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.35f);
            var layout = panel.gameObject.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(94f, 98f);
            layout.spacing = new Vector2(8f, 6f);
            layout.padding = new RectOffset(8, 8, 10, 8);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = 2;

            foreach (var emote in FxCatalog.Emotes)
            {
                var card = UiKit.Panel(emote.ToString(), Grid, new Color(1f, 1f, 1f, 0.04f), 14);
                var pick = card.gameObject.AddComponent<Button>();
                pick.targetGraphic = card;
                // ColorBlock is a struct, so the copy is edited and then assigned back; changing
                // pick.colors in place would have no effect.
                var colours = pick.colors;
                colours.highlightedColor = new Color(1.6f, 1.6f, 1.6f, 1f);
                pick.colors = colours;
                // The lambda captures this local, so each card passes its own emote to Pick.
                var picked = emote;
                pick.onClick.AddListener(() => Pick(picked));

                var portrait = new GameObject("Face", typeof(RectTransform)).AddComponent<Image>();
                portrait.transform.SetParent(card.transform, false);
                portrait.sprite = FxSprites.Get(FxCatalog.EmoteSheet(emote));
                portrait.raycastTarget = false;
                UiKit.Anchor(portrait.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-33f, -70f), new Vector2(33f, -4f));

                var word = UiKit.Label("Name", card.transform, FxCatalog.EmoteName(emote), 13, TextAnchor.MiddleCenter, UiKit.Cream);
                UiKit.Anchor(word.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(2f, 2f), new Vector2(-2f, 26f));
                word.raycastTarget = false;

                buttons[emote] = pick;
            }
            // The grid starts closed after being filled; Toggle is the only way to open it besides
            // setting it active directly.
            Grid.gameObject.SetActive(false);
        }

        /// <summary>
        /// Mobile place: a roomier toggle and a slightly enlarged grid, both docked nearer the bottom-left corner.
        /// </summary>
        public void UseCompactLayout()
        {
            UiKit.Anchor(ToggleButton.transform as RectTransform, Vector2.zero, Vector2.zero, new Vector2(30f, 40f), new Vector2(140f, 150f));
            // With the pivot at the bottom-left, the 1.12 scale grows the grid up and to the right
            // from that corner, so it stays clear of the screen edges.
            Grid.pivot = Vector2.zero;
            UiKit.Anchor(Grid, Vector2.zero, Vector2.zero, new Vector2(20f, 186f), new Vector2(232f, 628f));
            Grid.localScale = Vector3.one * 1.12f;
        }

        public void Toggle() => Grid.gameObject.SetActive(!Grid.gameObject.activeSelf);
        public void Close() => Grid.gameObject.SetActive(false);

        public bool Pick(EmoteId emote)
        {
            // A missing or destroyed director gives false without a call; the panel closes
            // afterwards even when the play is refused.
            var played = director && director.TryLocalEmote(emote);
            Close();
            return played;
        }

        private void Update()
        {
            var available = director && director.EmotesAvailable;
            // The code acts only when availability changes, so SetActive and Close are not called
            // every frame.
            if (ToggleButton.gameObject.activeSelf != available)
            {
                ToggleButton.gameObject.SetActive(available);
                if (!available)
                {
                    Close();
                }
            }
            // Past this point the director is known to exist, because available needs it.
            if (!available)
            {
                return;
            }
            var wait = director.EmoteWait;
            // For example, a wait of 1.5 with a cooldown of 3 darkens half the lens. Clamp01 keeps
            // a longer wait at full cover, and a wait of zero or less skips the division and shows
            // no overlay.
            cooldown.fillAmount = wait > 0f ? Mathf.Clamp01(wait / director.LocalLimiter.Cooldown) : 0f;
            // Cards are refreshed only while the grid is open, so a card's state can lag until the
            // first frame after reopening.
            if (IsOpen)
            {
                foreach (var pick in buttons.Values)
                {
                    // All cards share one wait, so they become pickable together when the cooldown
                    // ends.
                    pick.interactable = wait <= 0f;
                }
            }
        }
    }
}
