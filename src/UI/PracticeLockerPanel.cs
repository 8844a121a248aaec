/*
 * Builds and runs a modal panel for trying any catalog item in practice. Create builds the whole
 * hierarchy once and hides its root, while the component's own GameObject stays active so Update
 * can watch for Escape. Open shows the root, blocks game input and fills the list for the
 * remembered tab. Tab buttons go through Show, which records the tab, highlights its button and
 * calls Rebuild to refill the scroll list from Items. Each row click goes to Choose, and the
 * footer button to UseMine; both hand the change to PracticeLocker, then rebuild so the IN USE
 * mark follows the current pick.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ElteRel.Game;
using ElteRel.Progression;

namespace ElteRel.UI
{
    /// <summary>
    /// A practice-room wardrobe. Tap a cue, carpet, chalk, cloth, table or aim wheel and
    /// the room plays with it until you pick another or go back to your own. Each cue
    /// carries its ability, so trying everything is also a preview of the abilities.
    /// Nothing is bought or saved.
    /// </summary>
    public class PracticeLockerPanel : MonoBehaviour
    {
        public enum Tab { Cues, Chalk, Carpets, Cloths, Wheels, Tables }

        public PoolGameManager game;

        RectTransform root;
        RectTransform list;
        readonly Dictionary<Tab, Button> tabs = new Dictionary<Tab, Button>();
        readonly Dictionary<string, Button> itemButtons = new Dictionary<string, Button>();

        public bool IsOpen => root && root.gameObject.activeSelf;
        public Tab Current { get; private set; }
        public Text NoticeText { get; private set; }
        public IReadOnlyDictionary<string, Button> ItemButtons => itemButtons;

        /// <summary>The panel sits under the screen's own Canvas, so taps and the room
        /// behind it have to be parked explicitly. Taps and Escape belong to the
        /// panel for as long as it is open; closing hands them straight back.</summary>
        public static PracticeLockerPanel Create(Transform canvas, PoolGameManager game)
        {
            // Layer 5 is Unity's built-in UI layer.
            var go = new GameObject("PracticeLocker", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            // A nested Canvas with its own sorting order draws the panel above
            // the rest of the screen.
            var sheet = go.AddComponent<Canvas>();
            sheet.overrideSorting = true;
            sheet.sortingOrder = 30;
            go.AddComponent<GraphicRaycaster>();
            var panel = go.AddComponent<PracticeLockerPanel>();
            panel.game = game;
            panel.Build();
            // Only the dim root is hidden, not this GameObject, so closing the panel does not
            // trigger OnDisable and Update still runs every frame.
            panel.root.gameObject.SetActive(false);
            return panel;
        }

        void Build()
        {
            // This full-screen dim graphic is the root that Open and Close toggle. Because it
            // takes raycasts, it catches taps so they do not reach the screen behind it.
            var dim = UiKit.Panel("Dim", transform, new Color(0.010f, 0.012f, 0.014f, 0.8f), raycast: true);
            root = dim.rectTransform;
            UiKit.Stretch(root);

            var card = UiKit.CardPanel("Card", root);
            UiKit.FitToScreen(card.rectTransform, 20f);
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-680f, -420f), new Vector2(680f, 420f));

            UiKit.Anchor(UiKit.Label("Eyebrow", card.transform, "P R A C T I C E", 18, TextAnchor.UpperLeft, UiKit.Gold,
                FontStyle.Bold).rectTransform, new Vector2(0f, 1f), new Vector2(0.70f, 1f),
                new Vector2(44f, -56f), new Vector2(0f, -28f));
            UiKit.Anchor(UiKit.Heading("Title", card.transform, "Try Everything", 54, TextAnchor.UpperLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0.70f, 1f),
                new Vector2(40f, -126f), new Vector2(0f, -52f));
            UiKit.Anchor(UiKit.Label("Subtitle", card.transform, "Every cue, ability, chalk, carpet, table cloth and aim wheel" +
                " in the game, free to try here. In Practice abilities have no cooldown: use them as often as you" +
                " like. Nothing is bought or saved, and matches use your own items.", 19, TextAnchor.UpperLeft,
                UiKit.Muted).rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(44f, -190f), new Vector2(-44f, -128f));

            UiKit.Anchor(UiKit.Button("Close", card.transform, "Close", Close, UiKit.ButtonStyle.Ghost, 21, 50f)
                .transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-196f, -84f), new Vector2(-40f, -34f));

            var tabRow = UiKit.Rect("Tabs", card.transform);
            UiKit.Anchor(tabRow, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(44f, -262f), new Vector2(-44f, -202f));
            var row = UiKit.Row(tabRow, 12f);
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = true;
            // The buttons are laid out in this array's order, so Tables comes before Aim Wheel
            // even though the enum lists Wheels first.
            foreach (var (tab, label) in new[]
            {
                (Tab.Cues, "Cues & Abilities"), (Tab.Chalk, "Chalk"), (Tab.Carpets, "Carpets"),
                (Tab.Cloths, "Table Cloth"), (Tab.Tables, "Tables"), (Tab.Wheels, "Aim Wheel"),
            })
            {
                var t = tab;
                tabs[tab] = UiKit.Button("Tab_" + tab, tabRow, label, () => Show(t), UiKit.ButtonStyle.Plate,
                    22, 56f);
            }

            UiKit.Anchor(UiKit.ScrollList("List", card.transform, out list, 10f, 4).transform, Vector2.zero, Vector2.one,
                new Vector2(44f, 108f), new Vector2(-44f, -278f));

            UiKit.Anchor(UiKit.Button("UseMine", card.transform, "Use my own items", UseMine, UiKit.ButtonStyle.Plate, 20, 54f)
                .transform, Vector2.zero, Vector2.zero, new Vector2(44f, 36f), new Vector2(364f, 90f));

            NoticeText = UiKit.Label("Notice", card.transform, "", 18, TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Normal);
            UiKit.Anchor(NoticeText.rectTransform, Vector2.zero, new Vector2(1f, 0f),
                new Vector2(390f, 36f), new Vector2(-44f, 90f));
        }

        public void Open()
        {
            root.gameObject.SetActive(true);
            // Moving to the last sibling draws the panel over siblings created after it.
            transform.SetAsLastSibling();
            // The panel passes itself to SetInputBlocked, and Close and OnDisable later release
            // that same block.
            if (game) game.SetInputBlocked(this, true);
            NoticeText.text = "";
            // On the first open Current still holds the enum default, Tab.Cues. Later opens return
            // to whichever tab was last shown.
            Show(Current);
        }

        public void Close()
        {
            root.gameObject.SetActive(false);
            if (game) game.SetInputBlocked(this, false);
        }

        void OnDisable()
        {
            // This also releases the block if the panel object is disabled or destroyed while it
            // is open.
            if (game) game.SetInputBlocked(this, false);
        }

        void Update()
        {
            // Escape is only checked while the root is visible, so a closed panel ignores it.
            if (IsOpen && Input.PointerInput.EscapePressedThisFrame()) Close();
        }

        public void Show(Tab tab)
        {
            Current = tab;
            foreach (var pair in tabs) UiKit.SetSelected(pair.Value, pair.Key == tab);
            Rebuild();
        }

        /// <summary>
        /// Lazily yields the non-null items from the catalog list for the current tab. The tables
        /// list may itself be null, and then nothing is yielded. Any tab not named in a case, which
        /// here is only Wheels, falls through to the wheels list.
        /// </summary>
        IEnumerable<ShopItem> Items()
        {
            var c = ItemCatalog.Current;
            switch (Current)
            {
                case Tab.Cues: foreach (var i in c.cues) if (i != null) yield return i; break;
                case Tab.Chalk: foreach (var i in c.chalk) if (i != null) yield return i; break;
                case Tab.Carpets: foreach (var i in c.carpets) if (i != null) yield return i; break;
                case Tab.Cloths: foreach (var i in c.cloths) if (i != null) yield return i; break;
                case Tab.Tables:
                    if (c.tables != null) foreach (var i in c.tables) if (i != null) yield return i;
                    break;
                default: foreach (var i in c.wheels) if (i != null) yield return i; break;
            }
        }

        void Rebuild()
        {
            // The old rows and the id map are cleared together, so ItemButtons only ever holds
            // rows from the tab being shown.
            UiKit.Clear(list);
            itemButtons.Clear();
            var catalog = ItemCatalog.Current;
            foreach (var item in Items())
            {
                // The click lambda captures this local, so each row passes its own item to Choose.
                var locked = item;
                bool chosen = PracticeLocker.IsChosen(item);
                var row = UiKit.Button("Item_" + item.id, list, "", () => Choose(locked),
                    chosen ? UiKit.ButtonStyle.Primary : UiKit.ButtonStyle.Plate, 20, 76f);
                var label = row.GetComponentInChildren<Text>();
                label.alignment = TextAnchor.MiddleLeft;
                label.supportRichText = true;
                // Only the left offset changes, which indents the text 24 units and keeps the
                // label's vertical offsets.
                label.rectTransform.offsetMin = new Vector2(24f, label.rectTransform.offsetMin.y);
                // Picks the type text. A cue shows its ability's name, or "No ability" if the
                // catalog cannot resolve its abilityId. A carpet with a non-empty environment
                // shows "Whole room". Any other item, including a carpet with no environment,
                // falls through to "Room carpet".
                string kind = item is CueDefinition c
                    ? (catalog.Ability(c.abilityId) is AbilityDefinition a ? "Ability: " + a.displayName : "No ability")
                    : item is ChalkDefinition ? "Chalk" : item is ClothDefinition ? "Table cloth" :
                      item is AimWheelDefinition ? "Aim wheel" : item is TableDefinition ? "Table" :
                      (item as CarpetDefinition) != null && !string.IsNullOrEmpty(((CarpetDefinition)item).environment) ? "Whole room" : "Room carpet";
                // Owned items and starter items both read "yours". Anything else shows the shop
                // purchase text.
                string price = Shop.Owns(item.id) || item.starter ? "yours" : "in the Shop: " + AbilityDescriptionPanel.PurchaseText(item);
                // In the gold tag, the first two characters after # are red, the next two green
                // and the last two blue.
                string mark = chosen ? "  <color=#F2C46B><b>IN USE</b></color>" : "";
                // This gives a bold name, the optional IN USE tag, and then a smaller muted line.
                // For example, an owned chalk reads "rarity · Chalk · yours".
                label.text = $"<b>{item.displayName}</b>{mark}\n" +
                             $"<size=16><color=#C9C2A8>{item.rarity} · {kind} · {price}</color></size>";
                // Rows are keyed by item id. If two items share an id, the later row replaces the
                // earlier one in the map, but both rows stay in the list.
                itemButtons[item.id] = row;
            }
        }

        /// <summary>Refused while a shot is in flight, and the notice says so.</summary>
        public bool Choose(ShopItem item)
        {
            // The pick is refused while balls are moving. It returns before PracticeLocker is
            // touched, so the current selection stays as it was.
            if (game && game.State == GameState.Simulating)
            {
                NoticeText.text = "Wait for the balls to stop, then pick again.";
                return false;
            }
            // If PracticeLocker refuses the item, this returns false without changing the notice
            // or the list.
            if (!PracticeLocker.Choose(item)) return false;
            // The extra sentence is added only for a cue whose ability the catalog can resolve.
            string extra = item is CueDefinition cue && ItemCatalog.Current.Ability(cue.abilityId) is AbilityDefinition a
                ? $" Its {a.displayName} is ready: the ability card on the left uses it." : "";
            NoticeText.text = $"Now using {item.displayName}.{extra}";
            // Rebuilding moves the Primary style and the IN USE mark onto the new choice.
            Rebuild();
            return true;
        }

        void UseMine()
        {
            // Reset clears the practice picks, and the rebuild that follows drops every IN USE
            // mark that goes with them.
            PracticeLocker.Reset();
            NoticeText.text = "Back to your own cue, chalk, carpet, table cloth and aim wheel.";
            Rebuild();
        }
    }
}
