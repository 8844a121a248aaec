/*
 * Builds a profile-picture overlay on demand under a canvas, reusing any picker already under it,
 * and rebuilds a preview and one row per pack each time it is shown. Picking goes through Choose,
 * which checks the catalog and stores the choice on the server when RankedClient is available or
 * on the device otherwise. It then raises Changed and rebuilds the picker that asked. Packs and
 * Pack are static so another screen can lay out the same rows with its own pick callback and
 * button map. AccountBadge places a clickable picture and label that open the picker, and its
 * LivePicture component polls every frame to redraw when the picture or name changes.
 */
using System.Collections.Generic;
using ElteRel.Input;
using ElteRel.Net;
using ElteRel.Story;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// The profile-picture page: a basic set of faces plus one pack per story character.
    /// The chosen picture is the one friends and opponents see.
    /// </summary>
    public sealed class PfpPicker : MonoBehaviour
    {
        /// <summary>
        /// Raised by Choose after a picture is stored, with its id, whether it went to the server
        /// or the device; static so listeners need no picker instance.
        /// </summary>
        public static event System.Action<string> Changed;

        RectTransform root;
        RectTransform body;
        RectTransform preview;
        Text note;
        /// <summary>
        /// Tests the dim panel, not this component's own object, so Update keeps running while the
        /// picker is closed.
        /// </summary>
        public bool IsOpen => root && root.gameObject.activeSelf;

        // Lets the socials see which pictures exist.
        readonly Dictionary<string, Button> pictures = new();
        /// <summary>
        /// Keyed by picture id and filled by Rebuild through Packs; empty until the first Show, and
        /// cleared and refilled on every rebuild.
        /// </summary>
        public IReadOnlyDictionary<string, Button> PictureButtons => pictures;
        public Button CloseButton { get; private set; }

        public static PfpPicker Open(Transform canvas)
        {
            // The search includes inactive children, so repeated opens reuse one hidden picker;
            // with no canvas the search is skipped and a new picker is built.
            var existing = canvas ? canvas.GetComponentInChildren<PfpPicker>(true) : null;
            var picker = existing ? existing : Create(canvas);
            picker.Show();
            return picker;
        }

        static PfpPicker Create(Transform canvas)
        {
            // Layer 5 is Unity's built-in UI layer; the own canvas with override sorting at order
            // 45 draws above lower orders, and the GraphicRaycaster lets its buttons take clicks.
            var go = new GameObject("PfpPicker", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            var own = go.AddComponent<Canvas>();
            own.overrideSorting = true;
            own.sortingOrder = 45;
            go.AddComponent<GraphicRaycaster>();

            var picker = go.AddComponent<PfpPicker>();

            var dim = UiKit.Panel("Dim", go.transform, new Color(0.01f, 0.012f, 0.014f, 0.86f), 0, raycast: true);
            // The dim panel becomes root, so Show and Close toggle it while the PfpPicker
            // component itself stays active.
            picker.root = dim.rectTransform;
            UiKit.Stretch(picker.root);

            var card = UiKit.CardPanel("Card", picker.root);
            UiKit.FitToScreen(card.rectTransform);
            // The card spans 1120 by 880 units around the canvas centre.
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-560, -440), new Vector2(560, 440));

            UiKit.Anchor(UiKit.Label("Eyebrow", card.transform, "A C C O U N T", 18, color: UiKit.Gold, style: FontStyle.Bold).rectTransform,
                new Vector2(0, 1), new Vector2(0.6f, 1), new Vector2(44, -56), new Vector2(0, -28));
            UiKit.Anchor(UiKit.Heading("Title", card.transform, "Profile Picture", 48).rectTransform,
                new Vector2(0, 1), new Vector2(0.7f, 1), new Vector2(40, -120), new Vector2(0, -52));

            picker.CloseButton = UiKit.Button("Done", card.transform, "Done", picker.Close,
                UiKit.ButtonStyle.Primary, 22, 56f);
            UiKit.Anchor(picker.CloseButton.transform as RectTransform,
                new Vector2(1, 1), new Vector2(1, 1), new Vector2(-200, -96), new Vector2(-40, -40));

            // Who you are, with the picture you'd be seen with right now.
            var pv = UiKit.Rect("Preview", card.transform);
            UiKit.Anchor(pv, new Vector2(0, 1), new Vector2(0, 1), new Vector2(44, -230), new Vector2(144, -130));
            picker.preview = pv;
            picker.note = UiKit.Label("Note", card.transform, "", 19, TextAnchor.MiddleLeft, UiKit.Muted);
            picker.note.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.Anchor(picker.note.rectTransform,
                new Vector2(0, 1), new Vector2(1, 1), new Vector2(164, -230), new Vector2(-40, -130));

            // Scrolling, not shrinking: the basic faces plus one pack per character.
            var pack = UiKit.ScrollList("Packs", card.transform, out picker.body, 14f, 8);
            UiKit.Anchor(pack.transform as RectTransform,
                Vector2.zero, Vector2.one, new Vector2(30, 24), new Vector2(-30, -246));

            // Starts hidden; Open calls Show straight after.
            picker.root.gameObject.SetActive(false);
            return picker;
        }

        void Show()
        {
            root.gameObject.SetActive(true);
            // Moving to the last sibling makes the picker draw after everything else under the
            // same parent.
            transform.SetAsLastSibling();
            // Rebuilding on every Show makes the preview, note, lock states and halo reflect the
            // latest data.
            Rebuild();
        }

        public void Close() => root.gameObject.SetActive(false);

        void Update()
        {
            if (IsOpen && PointerInput.EscapePressedThisFrame())
                Close();
        }

        /// <summary>
        /// Order of preference: the logged-in username when non-empty, then the saved display name,
        /// then "You"; logged out with an empty display name gives "You".
        /// </summary>
        public static string MyName =>
            AccountClient.LoggedIn && !string.IsNullOrEmpty(AccountClient.Username)
                ? AccountClient.Username
                : string.IsNullOrEmpty(Progression.PlayerDataService.Data.displayName) ? "You" : Progression.PlayerDataService.Data.displayName;

        void Rebuild()
        {
            UiKit.Clear(preview);
            // The preview rect is 100 by 100, and the picture is created at 100 and centred in it.
            Centre(PfpView.Create(preview, RankedClient.MyPfp, MyName, 100f));

            note.text = RankedClient.Available || Progression.DevMode.IsActive
                ? "Tap a picture to use it. Your friends and opponents see it."
                : "Tap a picture to use it. Log in to show it to your friends and opponents too.";

            UiKit.Clear(body);
            // Passing this lets Choose rebuild this picker so the halo moves; the returned task is
            // not awaited.
            Packs(body, pictures, id => Choose(id, this));
        }

        /// <summary>
        /// Equip a picture: everyone else sees it (online or not), here at once, and the
        /// choice survives a sign-out. Shared with the menu's top corner so both places
        /// stay in step.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> Choose(string id, PfpPicker from = null)
        {
            // Only pictures the player has unlocked.
            if (!PfpCatalog.Available(id))
                return false;

            // When online the server keeps the choice; otherwise it is remembered on this device.
            if (RankedClient.Available)
            {
                // An AccountException falls back to the device so the picture still changes; other
                // exceptions leave Choose before Changed is raised, and a picture that fails the
                // catalog check returns false without raising it.
                try { await RankedClient.EquipAsync(id); }
                catch (AccountException e)
                {
                    Debug.Log($"[ElteRel][Ranked] {e.Message}");
                    PfpCatalog.Equip(id); // still remembered on this device
                }
            }
            else
            {
                PfpCatalog.Equip(id);
            }

            // Listeners hear of the change only after it is stored, and the rebuild reads
            // RankedClient.MyPfp again for the preview and halo.
            Changed?.Invoke(id);
            if (from && from.IsOpen)
                from.Rebuild();
            return true;
        }

        /// <summary>
        /// Every pack — the fixed one and one per story character — laid out in `parent`.
        /// `buttons` (if given) is cleared, then filled with the button of each picture,
        /// so a screen with its own deck can point at them.
        /// </summary>
        public static void Packs(Transform parent, Dictionary<string, Button> buttons, System.Action<string> onPick)
        {
            // buttons may be null; the basic pack is always unlocked with empty lock text.
            buttons?.Clear();
            Pack(parent, "Basic", PfpCatalog.BasicOptions(), true, "", buttons, onPick);

            foreach (var (_, c) in PfpCatalog.Characters())
            {
                // Locked packs are still listed, with dimmed, non-interactive faces and the unlock
                // hint in the title.
                var unlocked = PfpCatalog.PackUnlocked(c.id);
                Pack(parent, $"{c.displayName} Pack", PfpCatalog.Pack(c), unlocked,
                    unlocked ? "" : $"Beat {c.displayName}'s Level 6 in Story Mode to unlock",
                    buttons, onPick);
            }
        }

        static void Pack(Transform parent, string title, List<PfpOption> options, bool unlocked,
            string lockText, Dictionary<string, Button> buttons, System.Action<string> onPick)
        {
            var band = UiKit.Panel($"Pack {title}", parent, unlocked ? UiKit.CardLight : new Color(1, 1, 1, 0.03f), 14);
            UiKit.Size(band, 160f);

            UiKit.Anchor(UiKit.Label("Title", band.transform,
                    unlocked ? title : $"{title}  <color=#C9A6FF>· Locked</color>  <size=16><color=#C9C2A8>{lockText}</color></size>",
                    20, color: UiKit.Cream, style: FontStyle.Bold).rectTransform,
                new Vector2(0, 1), new Vector2(1, 1), new Vector2(16, -36), new Vector2(-16, -8));

            // Faces sit at x = 70, 186, 302 and so on, stepping 96 + 20 = 116 units from the
            // band's bottom-left at y 62, with no wrapping.
            const float face = 96f, gap = 20f;
            var x = 70f;
            var mine = RankedClient.MyPfp;
            foreach (var option in options)
            {
                var cell = PfpView.Create(band.transform, option.Id, option.Name, face);
                cell.anchorMin = cell.anchorMax = new Vector2(0, 0);
                cell.anchoredPosition = new Vector2(x, 62f);
                // The image must be a raycast target for the Button added below to receive clicks.
                cell.GetComponent<Image>().raycastTarget = true;
                if (!unlocked)
                    foreach (var g in cell.GetComponentsInChildren<Graphic>())
                        g.color *= new Color(0.35f, 0.35f, 0.4f, 1f);

                // mine is read once per pack, so the halo marks whichever face matched the current
                // picture when the row was built.
                if (option.Id == mine)
                    PfpView.Halo(band.transform, cell, new Color(0.45f, 0.85f, 0.55f, 1f), 0.03f, 0.045f);

                var button = cell.gameObject.AddComponent<Button>();
                button.transition = Selectable.Transition.None;
                button.interactable = unlocked;
                // Each listener captures its own copy of the id rather than the loop variable.
                var picked = option.Id;
                button.onClick.AddListener(() => onPick?.Invoke(picked));
                // A repeated id overwrites the earlier button in the map.
                if (buttons != null) buttons[option.Id] = button;
                x += face + gap;
            }
        }

        /// <summary>
        /// The picture fills a size-square at offsetMin; the label sits 14 units to its right, 220
        /// wide and 48 high, centred vertically, so size 80 gives it y from 16 to 64 past
        /// offsetMin. canvas is called on each click, so the picker opens under whatever transform
        /// it returns then.
        /// </summary>
        public static Button AccountBadge(Transform parent, Vector2 anchor, Vector2 offsetMin, float size,
            System.Func<Transform> canvas, out RectTransform picture)
        {
            var pic = UiKit.Rect("MyPicture", parent);
            UiKit.Anchor(pic, anchor, anchor, offsetMin, offsetMin + new Vector2(size, size));
            var circle = PfpView.Create(pic, RankedClient.MyPfp, MyName, size);
            Centre(circle);
            circle.GetComponent<Image>().raycastTarget = true;

            // The picture is a button too, as well as the label beside it.
            var open = circle.gameObject.AddComponent<Button>();
            open.transition = Selectable.Transition.None;
            open.onClick.AddListener(() => Open(canvas()));

            // LivePicture lives on the wrapper and redraws the circle in place, keeping its button
            // and listener.
            pic.gameObject.AddComponent<LivePicture>().circle = circle;

            var label = UiKit.Button("ChangePicture", parent, "Change Picture ✎", () => Open(canvas()),
                UiKit.ButtonStyle.Plate, 19, 48);
            UiKit.Anchor(label.transform as RectTransform, anchor, anchor,
                offsetMin + new Vector2(size + 14f, size * 0.5f - 24f),
                offsetMin + new Vector2(size + 234f, size * 0.5f + 24f));

            picture = circle;
            return label;
        }

        static void Centre(RectTransform pic)
        {
            // Centres the picture in its parent at the parent's midpoint.
            pic.anchorMin = pic.anchorMax = new Vector2(0.5f, 0.5f);
            pic.anchoredPosition = Vector2.zero;
        }

        /// <summary>Keeps a badge showing the account's current picture for as long as it's on screen.</summary>
        sealed class LivePicture : MonoBehaviour
        {
            public RectTransform circle;
            string shown;
            string shownName;

            /// <summary>
            /// Redrawing on enable catches changes made while the badge was hidden.
            /// </summary>
            void OnEnable() => Redraw();

            void Update()
            {
                // Compares against the last drawn values every frame, so Fill runs only when the
                // picture or name actually changes.
                if (RankedClient.MyPfp != shown || PfpPicker.MyName != shownName)
                    Redraw();
            }

            void Redraw()
            {
                // If the circle has been destroyed nothing is drawn and shown stays stale, so
                // Update keeps retrying.
                if (!circle)
                    return;

                shown = RankedClient.MyPfp;
                shownName = PfpPicker.MyName;
                PfpView.Fill(circle, shown, shownName);
            }
        }
    }
}
