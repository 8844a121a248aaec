/*
 * Builds and runs a modal reference card that explains an ability or a shop item, layered over a
 * given canvas. Create builds the hierarchy once and leaves it hidden. Each Show call refills the
 * scrolling body through Begin, then Facts and Paragraph, then End, which opens the card and sizes
 * it to its content. Describe turns an AbilityDefinition plus the catalogue's cues carrying it
 * into the text fields of Info, which both Show overloads lay out. SetOpen keeps a static count of
 * open panels in step with this panel's own flag, and LateUpdate keeps refitting the card while
 * the canvas size or the content height changes.
 */
using System.Collections.Generic;
using ElteRel.Game;
using ElteRel.Input;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Full-screen reference card for any ability anywhere in the game: what it does, what it costs,
    /// how to use it and what stops it. It scrolls inside itself, never clips behind a wider row,
    /// fits small screens, closes on Esc or its button, and blocks game input while open
    /// (it raises PoolGameManager's input-blocked count itself).
    ///
    /// Call Show(ability) or Show(shopItem) at any time, including mid-match: nothing is applied,
    /// it only reads the catalogue. Cues include their stats and the abilities they carry.
    /// </summary>
    public sealed class AbilityDescriptionPanel : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on card width. Fit uses the canvas width minus two margins when that is
        /// smaller, e.g. a 700-wide canvas gives 700 - 64 = 636.
        /// </summary>
        public const float MaxWidth = 760f;
        /// <summary>
        /// Share of the canvas height the card may grow to, though Fit never lets the cap drop
        /// below MinHeight.
        /// </summary>
        public const float MaxHeightFraction = 0.82f;
        const float Margin = 32f;
        const float HeaderHeight = 92f;
        /// <summary>
        /// Space kept clear at the bottom of the card for the rule and Close button; it is both the
        /// scroll view's bottom offset and a term in Fit's height sum.
        /// </summary>
        const float FooterHeight = 88f;
        const float MinHeight = 260f;

        /// <summary>
        /// Shared by every panel instance. ResetStatics zeroes it at subsystem registration, so a
        /// count left over from a previous play session in the same domain starts at zero.
        /// </summary>
        static int openCount;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { openCount = 0; }

        public static bool AnyOpen => openCount > 0;
        /// <summary>
        /// False before Build has run and after root is destroyed, through Unity's object-to-bool
        /// check.
        /// </summary>
        public bool IsOpen => root && root.gameObject.activeSelf;
        public RectTransform Card { get; private set; }
        public RectTransform Root => root;
        public ScrollRect Scroll { get; private set; }
        public Text Title { get; private set; }
        public Button CloseButton { get; private set; }
        public string CurrentId { get; private set; } = "";
        public IReadOnlyList<Text> BodyTexts => bodyTexts;
        public int TimesOpened { get; private set; }

        PoolGameManager game;
        RectTransform root;
        RectTransform content;
        readonly List<Text> bodyTexts = new List<Text>();
        /// <summary>
        /// Cache of the last measured canvas size and content height. The height starts at -1 so
        /// the first comparison can never match a real height.
        /// </summary>
        Vector2 lastCanvasSize;
        float lastContentHeight = -1f;
        /// <summary>
        /// True while this panel contributes one to openCount; it makes SetOpen count only actual
        /// open and close transitions.
        /// </summary>
        bool counted;
        Text eyebrowText;

        /// <summary>
        /// The child gets its own Canvas with override sorting at order 40, so it draws above
        /// sibling UI with lower orders, plus a GraphicRaycaster so its buttons receive clicks
        /// inside the nested canvas. Layer 5 is Unity's built-in UI layer. Only root is hidden
        /// afterwards, so the component stays enabled and Update and LateUpdate keep running.
        /// </summary>
        public static AbilityDescriptionPanel Create(Transform canvas, PoolGameManager game = null)
        {
            var go = new GameObject("AbilityDescription", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            var canvasComp = go.AddComponent<Canvas>();
            canvasComp.overrideSorting = true;
            canvasComp.sortingOrder = 40;
            go.AddComponent<GraphicRaycaster>();
            var panel = go.AddComponent<AbilityDescriptionPanel>();
            panel.game = game;
            panel.Build();
            panel.root.gameObject.SetActive(false);
            return panel;
        }

        void Build()
        {
            var canvas = (RectTransform)transform;
            // The full-screen dim layer has raycasts on, so it catches clicks meant for UI behind
            // the card. It also serves as root, so hiding it hides everything.
            var dim = UiKit.Panel("Dim", canvas, new Color(0.010f, 0.012f, 0.014f, 0.72f), raycast: true);
            root = dim.rectTransform;
            UiKit.Stretch(root);

            var card = UiKit.CardPanel("Card", root);
            Card = card.rectTransform;
            Card.anchorMin = Card.anchorMax = Card.pivot = new Vector2(0.5f, 0.5f);
            Card.anchoredPosition = Vector2.zero;
            // Placeholder size only; Fit replaces both width and height each time the card opens.
            Card.sizeDelta = new Vector2(MaxWidth, 480f);

            var eyebrow = UiKit.Label("Eyebrow", Card, "ABILITY", 15, color: UiKit.Gold, style: FontStyle.Bold);
            UiKit.Anchor(eyebrow.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                         new Vector2(30f, -40f), new Vector2(-30f, -18f));

            Title = UiKit.Heading("Title", Card, "", 36);
            UiKit.Anchor(Title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                         new Vector2(28f, -88f), new Vector2(-28f, -38f));
            // The title wraps and best-fits between 36 and 20 points inside its 50-pixel band, so
            // long names shrink instead of spilling into the body.
            Title.horizontalOverflow = HorizontalWrapMode.Wrap;
            Title.verticalOverflow = VerticalWrapMode.Truncate;
            Title.resizeTextForBestFit = true;
            Title.resizeTextMinSize = 20;
            Title.resizeTextMaxSize = 36;
            eyebrowText = eyebrow;

            // The scroll view spans the card from 98 below the top edge down to the footer. Fit
            // uses the same 98 literal when it adds up the wanted height.
            Scroll = UiKit.ScrollList("Body", Card, out content, 14f);
            UiKit.Anchor((RectTransform)Scroll.transform,
                         Vector2.zero, Vector2.one,
                         new Vector2(30f, FooterHeight), new Vector2(-18f, -98f));
            var pad = content.GetComponent<VerticalLayoutGroup>();
            pad.padding = new RectOffset(0, 10, 2, 8);

            // A one-pixel line at 80–81 from the bottom, just above the Close button's area.
            var rule = UiKit.Panel("Rule", Card, new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.25f), raycast: false);
            UiKit.Anchor(rule.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f),
                         new Vector2(28f, 80f), new Vector2(-28f, 81f));

            CloseButton = UiKit.Button("Close", Card, "Close", Close, UiKit.ButtonStyle.Primary, 22);
            UiKit.Anchor((RectTransform)CloseButton.transform,
                         new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                         new Vector2(-110f, 20f), new Vector2(110f, 70f));
        }

        /// <summary>
        /// If the panel object is disabled or destroyed while open, this releases the open count
        /// and the input block instead of leaving them held.
        /// </summary>
        void OnDisable() => SetOpen(false);

        void Update()
        {
            // Esc is only checked while the card is visible.
            if (IsOpen && PointerInput.EscapePressedThisFrame()) Close();
        }

        // Re-measure against the final canvas size (which is only decided once the panel has laid out).
        void LateUpdate()
        {
            // With force false, Fit returns after one preferred-height query unless the canvas
            // size or content height has changed.
            if (IsOpen) Fit(force: false);
        }

        /// <summary>Everything there is to know about an ability.</summary>
        public void Show(AbilityDefinition ability, ItemCatalog catalog = null)
        {
            // A null ability is ignored, and whatever card was already showing stays as it is.
            if (ability == null) return;
            var info = Describe(ability, catalog ?? ItemCatalog.Current);
            Begin(ability.id, "Ability", info.Name);
            Facts(info);
            Paragraph("", info.Description);
            Paragraph("How to use", info.Usage);
            if (info.Restrictions.Count > 0)
                Paragraph("Restrictions", "• " + string.Join("\n• ", info.Restrictions));
            if (!string.IsNullOrEmpty(info.UnlockedBy))
                Paragraph("Unlocked by", info.UnlockedBy);
            End();
        }

        /// <summary>A shop entry: purchase price plus the ability it carries.</summary>
        public void Show(ShopItem item, ItemCatalog catalog = null)
        {
            if (item == null) return;
            catalog = catalog ?? ItemCatalog.Current;
            // Only cues carry an ability. For any other item kind, ability stays null and the else
            // branch is taken.
            AbilityDefinition ability = item is CueDefinition cue ? catalog.Ability(cue.abilityId) : null;
            // Any kind not named in this chain, such as a consumable, is labelled "Defensive
            // item".
            Begin(item.id, item.Kind == ItemKind.Cue ? "Cue"
                          : item.Kind == ItemKind.Chalk ? "Cue chalk"
                          : item.Kind == ItemKind.Carpet ? "Room carpet"
                          : item.Kind == ItemKind.Cloth ? "Table cloth"
                          : item.Kind == ItemKind.Wheel ? "Aim wheel"
                          : item.Kind == ItemKind.Table ? "Table" : "Defensive item",
                  item.displayName);

            if (ability != null)
            {
                var info = Describe(ability, catalog);
                // Describe's Purchase text is the price of the cheapest cue carrying the ability.
                // It is replaced here because this card is about this particular item.
                info.Purchase = PurchaseText(item);
                Paragraph("", item.description);
                // An empty body makes Paragraph emit only the heading line.
                Paragraph("Ability: " + ability.displayName, "");
                Facts(info);
                Paragraph("", info.Description);
                Paragraph("How to use", info.Usage);
                if (info.Restrictions.Count > 0)
                    Paragraph("Restrictions", "• " + string.Join("\n• ", info.Restrictions));
                // The stats paragraph appears only when Describe on the stats returns non-empty
                // text.
                if (item is CueDefinition withStats && withStats.stats.Describe().Length > 0)
                    Paragraph("Cue stats", withStats.stats.Describe());
            }
            else
            {
                Paragraph("", "<b>Purchase:</b> " + PurchaseText(item));
                Paragraph("", item.description);
                Paragraph("Effect", ShopScreen.EffectText(item));
            }
            End();
        }

        public void Close() => SetOpen(false);

        void Begin(string id, string kind, string title)
        {
            // Begin must run before any Paragraph: it clears both the content children and
            // bodyTexts, so the new card never mixes with the old one.
            CurrentId = id ?? "";
            eyebrowText.text = kind.ToUpperInvariant();
            Title.text = title;
            UiKit.Clear(content);
            bodyTexts.Clear();
        }

        void End()
        {
            // The card is opened before Fit so it is active when measured, since Unity layout
            // skips inactive components. TimesOpened counts every Show, including a re-show while
            // already open.
            SetOpen(true);
            TimesOpened++;
            Fit(force: true);
            // A value of 1 is the top of a vertical ScrollRect. Zeroing velocity stops any
            // leftover inertia from the previous content.
            Scroll.verticalNormalizedPosition = 1f;
            Scroll.velocity = Vector2.zero;
        }

        void SetOpen(bool open)
        {
            // Visibility is set on every call, but the count and input block only change on a real
            // transition, so two Shows in a row count once. The Max keeps openCount from dropping
            // below zero.
            if (root) root.gameObject.SetActive(open);
            if (open == counted) return;
            counted = open;
            openCount = Mathf.Max(0, openCount + (open ? 1 : -1));
            if (game) game.SetInputBlocked(this, open);
        }

        void Facts(Info info)
        {
            // Three lines in one label, using rich-text colour tags for the purchase and
            // activation values.
            Paragraph("", "<b>Purchase:</b> <color=#F2C46B>" + info.Purchase + "</color>\n" +
                          "<b>Activation:</b> <color=#73D98C>" + info.Activation + "</color>\n" +
                          "<b>Cooldown:</b> " + info.Cooldown, size: 20, color: UiKit.Cream);
        }

        /// <summary>
        /// Heading labels are added to bodyTexts as well, so BodyTexts lists headings and bodies in
        /// the order they appear. An empty heading adds no label, and an empty body adds no text.
        /// </summary>
        void Paragraph(string heading, string body, int size = 19, Color? color = null)
        {
            if (!string.IsNullOrEmpty(heading))
                bodyTexts.Add(UiKit.Label("Heading", content, heading.ToUpperInvariant(),
                                          15, TextAnchor.LowerLeft, color: UiKit.Gold, style: FontStyle.Bold));
            if (string.IsNullOrEmpty(body)) return;
            var text = UiKit.Label("Text", content, body, size,
                                   color: color ?? new Color(UiKit.Cream.r, UiKit.Cream.g, UiKit.Cream.b, 0.85f));
            text.lineSpacing = 1.10f;
            bodyTexts.Add(text);
        }

        /// <summary>
        /// Example on a 1920×1080 canvas with 600 of content: the width is min(760, 1856) = 760,
        /// the cap is max(260, 885.6) = 885.6, and wanted is 98 + 600 + 88 + 4 = 790, so the card
        /// is 760×790. With 900 of content, wanted is 1090 and is clamped to 885.6, and the body
        /// scrolls.
        /// </summary>
        void Fit(bool force)
        {
            var canvasSize = ((RectTransform)transform).rect.size;
            // The canvas can be zero-sized before its first layout pass. Fit then does nothing,
            // and LateUpdate retries on a later frame.
            if (canvasSize.x <= 0f || canvasSize.y <= 0f) return;

            float width = Mathf.Min(MaxWidth, canvasSize.x - Margin * 2f);
            // The width is applied and the layout rebuilt before measuring, because text wrapped
            // at a new width changes the content's preferred height.
            if (force || canvasSize != lastCanvasSize)
            {
                Card.sizeDelta = new Vector2(width, Card.sizeDelta.y);
                LayoutRebuilder.ForceRebuildLayoutImmediate(Card);
            }
            float contentHeight = LayoutUtility.GetPreferredHeight(content);
            // When nothing has changed since the last fit, the card is left as it is.
            if (!force && canvasSize == lastCanvasSize && Mathf.Approximately(contentHeight, lastContentHeight))
                return;
            lastCanvasSize = canvasSize;
            lastContentHeight = contentHeight;

            // On a short canvas, e.g. 300 high, 0.82 × 300 = 246 is raised to 260, so MinHeight
            // wins over the fraction.
            float maxHeight = Mathf.Max(MinHeight, canvasSize.y * MaxHeightFraction);
            float wanted = 98f + contentHeight + FooterHeight + Margin * 0.125f;
            float height = Mathf.Clamp(wanted, MinHeight, maxHeight);
            Card.sizeDelta = new Vector2(width, height);
            Card.anchoredPosition = Vector2.zero;
            LayoutRebuilder.ForceRebuildLayoutImmediate(Card);
        }

        /// <summary>Is the body taller than its viewport (i.e. does it need scrolling)?</summary>
        public bool ContentScrolls
        {
            get
            {
                if (!content || !Scroll) return false;
                // The half-pixel tolerance keeps layout rounding from reporting scrolling when the
                // content fits.
                return content.rect.height > Scroll.viewport.rect.height + 0.5f;
            }
        }

        /// <summary>
        /// The price is formatted with N0, which adds group separators in the current culture, e.g.
        /// 1500 becomes "1,500" followed by the currency name. A price of zero or less reads
        /// "Free", and a null item gives an empty string.
        /// </summary>
        public static string PurchaseText(ShopItem item)
        {
            if (item == null) return "";
            if (item.price <= 0) return "Free";
            string cost = string.Format("{0:N0} {1}", item.price, Shop.CurrencyName(item.currency));
            if (item.Kind != ItemKind.Consumable) cost += " (one-time unlock)";
            else cost += " each (one use)";
            return cost;
        }

        // ---------------- description of an ability, derived from its data ----------------

        public struct Info
        {
            public string Name;
            public string Description;
            public string Purchase;
            public string Activation;
            public string Cooldown;
            public string Usage;
            /// <summary>
            /// A reference type inside a struct, so copies of an Info share one Restrictions list.
            /// </summary>
            public List<string> Restrictions;
            public string UnlockedBy;
        }

        /// <summary>
        /// Collects every catalogue cue whose abilityId matches this ability. With a null catalogue
        /// or no match, the ability reads as not sold and UnlockedBy stays null.
        /// </summary>
        public static Info Describe(AbilityDefinition a, ItemCatalog catalog)
        {
            var cues = new List<CueDefinition>();
            if (catalog != null)
                foreach (var cue in catalog.cues)
                    if (cue != null && cue.abilityId == a.id) cues.Add(cue);

            var info = new Info
            {
                Name = a.displayName,
                Description = a.description,
                Activation = "Free",
                Cooldown = a.cooldownTurns <= 0 ? "None"
                    : string.Format("{0} completed shot{1}", a.cooldownTurns, a.cooldownTurns == 1 ? "" : "s"),
                Restrictions = new List<string>()
            };
            if (cues.Count == 0)
            {
                info.Purchase = "Not sold in the shop";
            }
            else
            {
                CueDefinition cheapest = cues[0];
                // The strict less-than keeps the first listed cue when prices tie.
                foreach (var cue in cues) if (cue.price < cheapest.price) cheapest = cue;
                info.Purchase = PurchaseText(cheapest);
                var carriers = new List<string>();
                foreach (var cue in cues)
                {
                    // Owned cues show "owned" in place of their price.
                    string owned = Shop.Owns(cue.id) ? "owned" : PurchaseText(cue);
                    carriers.Add(cue.displayName + " (" + owned + ")");
                }
                info.UnlockedBy = string.Join("\n", carriers) + "\nThe ability works while that cue is equipped.";
            }

            switch (a.activation)
            {
                case AbilityActivation.Timed:
                    // Durations use the 0.# format, so 2.5 prints "2.5" and 3.0 prints "3".
                    info.Usage = a.anytime
                        ? string.Format("Press the ability at any moment of a match, even in your opponent's turn or while balls are rolling. It lasts {0:0.#} s.", a.durationSeconds)
                        : string.Format("Press the ability on your turn. It lasts {0:0.#} s.", a.durationSeconds);
                    break;
                case AbilityActivation.Targeted:
                    if (a.board == BoardEffect.BlackHole)
                        info.Usage = "1. On your turn, with the balls at rest, press the ability.\n" +
                                     "2. Click a free spot on the table: the black hole opens there and pulls in the cue ball.\n" +
                                     "3. Click a different free spot: the cue ball comes out there, at rest.\n" +
                                     "4. Aim and shoot from the new position as normal.\n" +
                                     "Neither click is a shot. Right-click or Esc before the second click cancels and puts the cue ball back.";
                    else
                        info.Usage = "On your turn, press the ability, then click its target on the table.";
                    break;
                default:
                    // Covers every activation that is neither timed nor targeted.
                    // TakesEffectWhenArmed selects between the active-this-turn text and the
                    // fires-with-next-shot text.
                    info.Usage = a.TakesEffectWhenArmed
                        ? "Press the ability on your turn: it is active for the rest of the turn and used up by your shot. Press it again before shooting to cancel."
                        : "Press the ability on your turn to arm it: it fires with your next shot. Press it again before shooting to cancel (nothing is used).";
                    break;
            }

            var r = info.Restrictions;
            // The cooldown line comes first and the last two lines are always added, so every Info
            // from Describe has at least three restrictions.
            r.Add(a.cooldownTurns > 0
                ? string.Format("After use, ready again after {0} of your own shots.", a.cooldownTurns)
                : "No cooldown.");
            if (a.activation == AbilityActivation.Targeted)
                r.Add("The cooldown starts only when the ability completes; cancelling uses nothing.");
            if (a.cooldownCarriesOver) r.Add("The cooldown carries over a re-rack or a new match.");
            if (!a.resettable) r.Add("A Cooldown Reset can't make it ready early.");
            if (a.maxUsesPerMatch > 0)
                r.Add(string.Format("At most {0} use{1} per match.", a.maxUsesPerMatch, a.maxUsesPerMatch == 1 ? "" : "s"));
            if (a.requiresSpin) r.Add("Needs the spin model to be on.");
            // Abilities not marked anytime are limited to the player's own turn with balls at
            // rest, which matches the non-anytime usage text.
            if (!a.anytime) r.Add("Your own turn only, with the balls at rest.");
            r.Add("A Sealing Curse on you blocks it for a turn (no cooldown used).");
            r.Add("Not available in online matches or Lab experiments.");

            return info;
        }
    }
}
