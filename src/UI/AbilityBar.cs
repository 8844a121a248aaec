/*
 * Builds and runs the local player's ability column on a canvas: an ability button with name,
 * state line and cooldown bar, then description, aim-wheel and practice-locker controls, the
 * defensive item buttons, an opponent summary and a hint line, plus a full-canvas tint behind
 * everything. Create wires in the dependencies and calls Build while the object is still inactive,
 * and only then activates it, so OnEnable can subscribe to abilities.Notified. From then on,
 * Update polls abilities.Match every frame and redraws each part of the column from that state.
 * Notified events become toasts, and button clicks call into MatchAbilities, with any failure
 * shown as a hint that clears after 3.5 seconds. An optional UseCompactLayout call moves the
 * column to the top-left and puts the item buttons in a popup beside it.
 */
using System;
using System.Collections.Generic;
using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Input;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// The player's ability panel: the ability button, its description, the aim wheel, the
    /// defensive items and the opponent's ability state.  Everything in here is click-driven.
    /// </summary>
    public class AbilityBar : MonoBehaviour
    {
        /// <summary>The popup's scale.  One knob instead of re-calculating every size by hand.</summary>
        public const float ColumnScale = 1.25f;

        public MatchAbilities abilities;
        public PoolGameManager game;
        public Toasts toasts;
        /// <summary>
        /// Read only for its Prompt text while this player is in a black-hole phase. When it is
        /// unset, the prompt line stays empty.
        /// </summary>
        public BlackHoleTargeting targeting;

        /// <summary>
        /// Holds the last text passed to Hint. Unlike the on-screen hint label, it is not cleared
        /// when the hint times out.
        /// </summary>
        public string LastHint { get; private set; } = "";

        public UnityEngine.UI.Button AbilityButton { get; private set; }
        public UnityEngine.UI.Button DescriptionButton { get; private set; }
        public AbilityDescriptionPanel Descriptions { get; private set; }

        public UnityEngine.UI.Button LockerButton { get; private set; }
        public AimWheel Wheel { get; private set; }
        public PracticeLockerPanel Locker { get; private set; }

        // ------------------------------------------------------------------
        // Construction
        // ------------------------------------------------------------------

        public static AbilityBar Create(Transform canvas, MatchAbilities abilities, PoolGameManager game, Toasts toasts)
        {
            // Behind everything: the field dims briefly while this player's Time Freeze is running.
            var timeTint = UiKit.Panel("TimeFreezeTint", canvas, new Color(0.35f, 0.6f, 1f, 0f), 0, false);
            // The tint starts fully transparent, and RefreshTint fades its alpha in and out.
            // Stretching it over the canvas and making it the first sibling draws it under every
            // other canvas child.
            UiKit.Stretch(timeTint.rectTransform);
            timeTint.transform.SetAsFirstSibling();

            // Anchored to the left edge, vertically centred.  UseCompactLayout re-seeds it for
            // the compact layout.
            var root = UiKit.Rect("AbilityBar", canvas);
            root.pivot = new Vector2(0, 0.5f);
            UiKit.Anchor(root, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(18, -300), new Vector2(218, 300));
            // The object stays inactive while the component is added and its fields are filled in.
            // OnEnable, which subscribes to abilities.Notified, therefore first runs at activation
            // below, when abilities is already set.
            root.gameObject.SetActive(false);

            var bar = root.gameObject.AddComponent<AbilityBar>();
            bar.abilities = abilities;
            bar.game = game;
            bar.toasts = toasts;
            bar.TimeTint = timeTint;
            bar.Build(root);
            // The description panel is created on the canvas rather than under root, so it is not
            // stacked by the column's layout group.
            bar.Descriptions = AbilityDescriptionPanel.Create(canvas, game);
            root.gameObject.SetActive(true);
            return bar;
        }

        public UnityEngine.UI.Image TimeTint { get; private set; }

        /// <summary>
        /// Filled once in Build with four entries keyed by DefensiveKind. RefreshItems walks it
        /// every frame, and itemLabels holds the matching label for each key.
        /// </summary>
        private readonly Dictionary<DefensiveKind, UnityEngine.UI.Button> itemButtons = new Dictionary<DefensiveKind, UnityEngine.UI.Button>();

        public IReadOnlyDictionary<DefensiveKind, UnityEngine.UI.Button> ItemButtons => itemButtons;
        private readonly Dictionary<DefensiveKind, UnityEngine.UI.Text> itemLabels = new Dictionary<DefensiveKind, UnityEngine.UI.Text>();
        private UnityEngine.UI.Image abilitySwatch;
        /// <summary>
        /// Its width tracks the anchorMax.x that RefreshAbility writes: 0 is an empty bar and 1 is
        /// full width.
        /// </summary>
        private UnityEngine.UI.Image cooldownFill;
        private CauldronIcon abilityCauldron;
        private CauldronIcon opponentCauldron;
        /// <summary>
        /// Created under the column by Build. UseCompactLayout reparents it into ItemsPopup.
        /// </summary>
        private RectTransform itemsGroup;
        private UnityEngine.UI.Text itemsNote;

        /// <summary>The defensive items live in a popup beside the column instead of
        /// stacking on the ability panel.  This is the popup's root.</summary>
        public RectTransform ItemsPopup { get; private set; }
        public UnityEngine.UI.Button ItemsButton { get; private set; }

        /// <param name="topBar">
        /// Height to reserve at the top (in canvas pixels) so the ability panel doesn't run
        /// behind the status bar.
        /// </param>
        public void UseCompactLayout(float topBar)
        {
            RectTransform self = (RectTransform)transform;
            self.anchorMin = self.anchorMax = new Vector2(0, 1);
            self.pivot = new Vector2(0, 1);
            self.sizeDelta = new Vector2(200, self.sizeDelta.y);
            self.anchoredPosition = new Vector2(14, -topBar - 12);
            // With scale 1.25, the 200-unit width covers 250 canvas pixels. The column's right
            // edge therefore sits at 14 + 250 = 264.
            self.localScale = Vector3.one * ColumnScale;

            // The column sits directly on the table, so it needs a scrim to be readable.
            var scrim = gameObject.AddComponent<Image>();
            scrim.sprite = UiKit.Rounded(12);
            scrim.type = Image.Type.Sliced;
            scrim.color = new Color(0.04f, 0.035f, 0.03f, 0.82f);
            scrim.raycastTarget = false;

            var group = GetComponent<VerticalLayoutGroup>();
            if (group)
            {
                group.padding = new RectOffset(8, 8, 6, 10);
            }

            // Put the item buttons behind a toggle button that opens a popup beside the column.
            var section = self.Find("ItemsTitle");
            // The toggle button takes the sibling slot of the "ItemsTitle" eyebrow, or of the
            // items group if no title is found, so it appears in the same place in the vertical
            // stack once those move into the popup.
            int itemsIndex = section ? section.GetSiblingIndex() : itemsGroup.GetSiblingIndex();
            ItemsButton = UiKit.Button("ItemsToggle", self, "Defensive Items  ›", ToggleItems, UiKit.ButtonStyle.Plate, 18, 50);
            ItemsButton.transform.SetSiblingIndex(itemsIndex);

            var popup = UiKit.CardPanel("ItemsPopup", self.parent);
            ItemsPopup = popup.rectTransform;
            ItemsPopup.anchorMin = ItemsPopup.anchorMax = new Vector2(0, 1);
            ItemsPopup.pivot = new Vector2(0, 1);
            ItemsPopup.sizeDelta = new Vector2(230, 0);
            // x = 276 places the popup 12 px past the column's scaled right edge (14 + 200 × 1.25
            // = 264). It also shares the column's top y.
            ItemsPopup.anchoredPosition = new Vector2(276, -topBar - 12);
            ItemsPopup.localScale = Vector3.one * ColumnScale;

            var vertical = UiKit.Column(popup, 8, 12);
            vertical.childForceExpandWidth = true;
            // The zero height set above is replaced by the fitter with the column's preferred
            // height.
            popup.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            if (section)
            {
                // The reparenting order sets the popup's child order: title, item group, note,
                // then the Close button added last.
                section.SetParent(ItemsPopup, false);
            }
            itemsGroup.SetParent(ItemsPopup, false);
            foreach (var button in itemButtons.Values)
            {
                UiKit.Size(button, height: 54);
            }
            itemsNote.transform.SetParent(ItemsPopup, false);

            UiKit.Button("Close", ItemsPopup, "Close", CloseItems, UiKit.ButtonStyle.Ghost, 18, 46);

            // The popup starts hidden. ToggleItems, CloseItems, OnDisable, a successful UseItem
            // and RefreshItems (when items are off) decide whether it shows.
            popup.gameObject.SetActive(false);
        }

        public void ToggleItems()
        {
            // Until UseCompactLayout has built the popup, ItemsPopup is null and this does
            // nothing.
            if (ItemsPopup)
            {
                ItemsPopup.gameObject.SetActive(!ItemsPopup.gameObject.activeSelf);
            }
        }

        public void CloseItems()
        {
            if (ItemsPopup)
            {
                ItemsPopup.gameObject.SetActive(false);
            }
        }

        private void OnDisable()
        {
            if (abilities)
            {
                // Pairs with the subscription in OnEnable, so disabling and re-enabling the bar
                // never leaves a second handler attached.
                abilities.Notified -= OnEvent;
            }
            // The items popup must not linger once the bar is hidden.
            CloseItems();
        }

        private void OnEnable()
        {
            if (abilities)
            {
                abilities.Notified += OnEvent;
            }
        }

        /// <summary>
        /// The vertical layout stacks children in the order they are created here. That order is
        /// the on-screen top-to-bottom order, and UseCompactLayout looks up "ItemsTitle" by name.
        /// </summary>
        private void Build(RectTransform root)
        {
            var layout = UiKit.Column(root, 8, 0);
            layout.childForceExpandWidth = true;
            root.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            UiKit.Eyebrow("AbilityTitle", root, "Ability");
            AbilityButton = UiKit.Button("Ability", root, "", PressAbility, UiKit.ButtonStyle.Plate, 20, height: 104);
            var abilityLabel = AbilityButton.GetComponentInChildren<Text>(true);
            // The button's own label is hidden, and the Name and State labels added below are
            // drawn in its place.
            abilityLabel.gameObject.SetActive(false);
            abilitySwatch = UiKit.Panel("Swatch", AbilityButton.transform, Color.white, 6);
            UiKit.Anchor(abilitySwatch.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -30), new Vector2(30, -12));
            // Stands in for the colour swatch; only shown while a Poison Trail ability is equipped.
            abilityCauldron = CauldronIcon.Create(AbilityButton.transform, "Cauldron");
            UiKit.Anchor((RectTransform)abilityCauldron.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(2, -40), new Vector2(38, -4));
            abilityCauldron.gameObject.SetActive(false);
            abilityName = UiKit.Label("Name", AbilityButton.transform, "", 20, color: UiKit.Cream, style: FontStyle.Bold);
            UiKit.Anchor(abilityName.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(38, -34), new Vector2(-8, -8));
            abilityName.verticalOverflow = VerticalWrapMode.Truncate;
            abilityName.resizeTextForBestFit = true;
            abilityName.resizeTextMinSize = 14;
            abilityName.resizeTextMaxSize = 20;
            abilityState = UiKit.Label("State", AbilityButton.transform, "", 16, color: UiKit.Muted);
            // The state line stretches across the button between the name row and the cooldown
            // track, and shrinks to as little as 12 pt to fit.
            UiKit.Anchor(abilityState.rectTransform, new Vector2(0, 0), new Vector2(1, 1), new Vector2(12, 18), new Vector2(-8, -38));
            abilityState.verticalOverflow = VerticalWrapMode.Truncate;
            abilityState.resizeTextForBestFit = true;
            abilityState.resizeTextMinSize = 12;
            abilityState.resizeTextMaxSize = 16;

            var track = UiKit.Panel("CooldownTrack", AbilityButton.transform, new Color(1f, 1f, 1f, 0.08f), 3);
            UiKit.Anchor(track.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(12, 8), new Vector2(-12, 14));
            cooldownFill = UiKit.Panel("Fill", track.transform, UiKit.Gold, 3);
            cooldownFill.rectTransform.anchorMin = Vector2.zero;
            cooldownFill.rectTransform.anchorMax = new Vector2(0, 1);
            // The fill is anchored to the track's left edge with zero offsets. Its width is
            // therefore anchorMax.x times the track width, starting at zero.
            cooldownFill.rectTransform.offsetMin = cooldownFill.rectTransform.offsetMax = Vector2.zero;

            DescriptionButton = UiKit.Button("ViewDescription", root, "View Description", ShowDescription, UiKit.ButtonStyle.Ghost, 17, height: 44);

            Wheel = AimWheel.Create(root, game);

            promptText = UiKit.Label("Prompt", root, "", 16, color: new Color(0.72f, 0.61f, 1f));
            LockerButton = UiKit.Button("TryEverything", root, "Try Everything  ›", OpenLocker, UiKit.ButtonStyle.Primary, 18, height: 50);
            LockerButton.gameObject.SetActive(false);

            UiKit.Eyebrow("ItemsTitle", root, "Defensive items");
            itemsGroup = UiKit.Rect("Items", root);
            UiKit.Column(itemsGroup, 6, 0);
            foreach (var (kind, name) in new[]
            {
                (DefensiveKind.AbilityShield, "Shield"),
                (DefensiveKind.AbilityBreaker, "Breaker"),
                (DefensiveKind.SealingCurse, "Curse"),
                (DefensiveKind.CooldownReset, "Reset"),
            })
            {
                DefensiveKind captured = kind;
                // Each button's text starts empty. RefreshItems writes the action name and count
                // every frame, and a click calls UseItem with this button's kind.
                var button = UiKit.Button("Item_" + kind, itemsGroup, "", () => UseItem(captured), UiKit.ButtonStyle.Plate, 18, height: 46);
                var label = button.GetComponentInChildren<Text>(true);
                label.alignment = TextAnchor.MiddleLeft;
                // The 48 px left inset keeps the text clear of the icon, which is anchored between
                // x 10 and 40.
                label.rectTransform.offsetMin = new Vector2(48, 0);

                // Each defensive item gets its own icon.
                var icon = UiKit.Rect("Icon", button.transform).gameObject.AddComponent<RawImage>();
                icon.texture = ItemIcons.Defensive(kind);
                icon.raycastTarget = false;
                UiKit.Anchor(icon.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(10, -15), new Vector2(40, 15));

                itemButtons[kind] = button;
                itemLabels[kind] = label;
            }

            itemsNote = UiKit.Label("ItemsNote", root, "", 15, color: UiKit.Muted, style: FontStyle.Italic);

            // The cauldron is hidden unless the opponent runs a Poison Trail ability, then it
            // takes the same drawing as the player's own ability above.
            opponentText = UiKit.Label("Opponent", root, "", 16, color: UiKit.Cream);
            // The cauldron is a child of the opponent label, pinned to that label's top-right
            // corner.
            opponentCauldron = CauldronIcon.Create(opponentText.transform, "OpponentCauldron");
            UiKit.Anchor((RectTransform)opponentCauldron.transform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-46, -46), new Vector2(-2, -2));
            opponentCauldron.gameObject.SetActive(false);
            hintText = UiKit.Label("Hint", root, "", 15, color: new Color(1f, 0.75f, 0.55f));
        }

        private UnityEngine.UI.Text abilityName;
        private UnityEngine.UI.Text abilityState;
        private UnityEngine.UI.Text promptText;
        private UnityEngine.UI.Text opponentText;
        private UnityEngine.UI.Text hintText;
        /// <summary>
        /// The unscaled time at which the hint label is cleared. A value of 0 means no clear is
        /// pending.
        /// </summary>
        private float hintUntil;

        /// <summary>
        /// Falls back to player 0 when abilities is not assigned.
        /// </summary>
        private int Me => abilities ? abilities.LocalPlayer : 0;

        /// <summary>
        /// Opens the description popup for the ability this player has equipped.
        /// </summary>
        public void ShowDescription()
        {
            // The match's own copy of the player's loadout, so it matches exactly what
            // this match will use.  Falls back to the saved loadout otherwise.
            AbilityDefinition ability = abilities && abilities.Match != null
                ? abilities.Match.Player(Me)?.Ability
                : null;
            // The fallback also covers the case where the match exists but its entry for this
            // player has no ability. In that case the saved loadout's ability is used.
            ability ??= abilities ? abilities.LocalLoadout.Ability : null;
            if (ability == null)
            {
                Hint("Your cue has no ability. Buy and equip one in the Shop.");
                return;
            }
            if (Descriptions)
            {
                Descriptions.Show(ability);
            }
        }

        public void OpenLocker()
        {
            if (!Locker)
            {
                // The locker is created on first use under this column's parent, which is the
                // canvas given to Create, and is reused after that.
                Locker = PracticeLockerPanel.Create(transform.parent, game);
            }
            Locker.Open();
        }

        public void PressAbility()
        {
            if (!abilities)
            {
                return;
            }
            // Success gives no direct feedback here. The resulting state shows up through the next
            // Update refresh and any Notified events.
            AbilityFailure why = abilities.PressAbility(Me);
            if (why != AbilityFailure.None)
            {
                Hint(AbilityMatch.Explain(why));
            }
        }

        /// <summary>
        /// Click an item button.  The popup closes on success only; a failure keeps it open
        /// so the reason being shown isn't swallowed.
        /// </summary>
        public void UseItem(DefensiveKind kind)
        {
            if (!abilities)
            {
                return;
            }
            AbilityFailure why = abilities.UseItem(Me, kind);
            if (why != AbilityFailure.None)
            {
                Hint(AbilityMatch.Explain(why));
                return;
            }
            // The popup closes only on success. After a failure it stays open beside the hint that
            // explains why.
            CloseItems();
        }

        private void Hint(string text)
        {
            LastHint = text;
            if (hintText)
            {
                hintText.text = text;
            }
            // Unscaled time keeps the countdown independent of Time.timeScale. For example, a hint
            // set at unscaled time 10 is cleared on the first frame after 13.5.
            hintUntil = Time.unscaledTime + 3.5f;
        }

        private void Update()
        {
            // Ordinary hints (from pressing ability/item buttons) fade out after a few seconds.
            // Persistent states like "Sealed this turn" are shown in the ability button's state
            // line instead, so they never disappear here.
            if (hintText && hintUntil > 0 && Time.unscaledTime > hintUntil)
            {
                hintText.text = "";
                hintUntil = 0;
            }

            AbilityMatch match = abilities ? abilities.Match : null;
            if (match == null || !game)
            {
                return;
            }

            PlayerAbilities me = match.Player(Me);
            if (me == null)
            {
                return;
            }

            // The refresh steps run only when there is a match, a game manager and a
            // PlayerAbilities entry for this player.
            RefreshAbility(me);
            RefreshItems(match);
            RefreshOpponent(match);
            RefreshTint(match);
        }

        private void RefreshAbility(PlayerAbilities me)
        {
            AbilityDefinition definition = me.Ability;
            // With no ability equipped, the swatch is shown as a faint white square.
            abilitySwatch.color = definition != null ? ItemIcons.AbilityColor(definition.effects.visual) : new Color(1, 1, 1, 0.15f);
            // Poison Trail abilities show the cauldron in place of the colour swatch.
            bool showPotion = definition != null && definition.board == BoardEffect.PoisonTrail;
            // SetActive is called only when visibility actually changes, not on every frame.
            if (abilityCauldron.gameObject.activeSelf != showPotion)
            {
                abilityCauldron.gameObject.SetActive(showPotion);
            }
            abilitySwatch.enabled = !showPotion;
            abilityName.text = definition != null ? definition.displayName : (me.Status == AbilityStatus.Disabled ? "Abilities off" : "No ability");

            // The fraction of the cooldown bar to fill. It stays 0 (empty) for Disabled, None,
            // Sealed and UsedUp.
            float cooldown = 0f;
            string state;
            string prompt = "";

            // This local variable hides the targeting field, which is why the prompt below goes
            // through this.targeting.
            bool targeting = abilities.BlackHolePhase != BlackHolePhase.None && abilities.TargetingPlayer == Me;
            switch (me.Status)
            {
                case AbilityStatus.Disabled:
                    state = "Off in Lab experiments";
                    break;
                case AbilityStatus.None:
                    state = abilities.Mode == Game.GameMode.Practice ? "Pick a cue: Try Everything" : "Equip one in the Shop";
                    break;
                case AbilityStatus.Ready:
                    if (targeting)
                    {
                        state = abilities.IsTargeting ? "<color=#B79BFF>Choosing</color> · right-click cancels" : "<color=#B79BFF>Warping…</color>";
                        // The bar is full while targeting, and the prompt line shows the targeting
                        // component's instruction.
                        prompt = this.targeting ? this.targeting.Prompt : "";
                        cooldown = 1f;
                    }
                    else if (me.Unlimited && abilities.Check(Me) == AbilityFailure.None)
                    {
                        state = "<color=#73D98C>Ready</color> · no cooldown";
                        cooldown = 1f;
                    }
                    else
                    {
                        // The numeric format "0.#" drops a zero decimal. A 4-second ability that
                        // can be used any time reads "4 s, any time", and 4.5 reads "4.5 s".
                        string duration = definition.activation == AbilityActivation.NextShot
                            ? (definition.TakesEffectWhenArmed ? "whole turn" : "next shot")
                            : definition.activation == AbilityActivation.Targeted
                                ? "two clicks"
                                : definition.anytime ? $"{definition.durationSeconds:0.#} s, any time" : $"{definition.durationSeconds:0.#} s";
                        AbilityFailure why = abilities.Check(Me);
                        // NotYourTurn and NotNow still show Ready with the duration, because they
                        // depend only on turn and timing. Every other failure replaces the line
                        // with ShortReason's text in orange.
                        state = why is AbilityFailure.None or AbilityFailure.NotYourTurn or AbilityFailure.NotNow
                            ? $"<color=#73D98C>Ready</color> · {duration}"
                            : $"<color=#FF9966>{ShortReason(why)}</color>";
                        cooldown = 1f;
                    }
                    break;
                case AbilityStatus.Armed:
                    state = definition.TakesEffectWhenArmed ? "<color=#F2C46B>Active</color> · click to cancel" : "<color=#F2C46B>Armed</color> · click to cancel";
                    cooldown = 1f;
                    break;
                case AbilityStatus.Active:
                    state = $"<color=#73BFFF>Active {me.ActiveSecondsLeft:0.0} s</color>";
                    // The bar drains as the effect runs. For example, 3 s left of a 6 s duration
                    // fills it to 0.5, and a zero duration gives an empty bar instead of dividing
                    // by zero.
                    cooldown = definition.durationSeconds > 0 ? me.ActiveSecondsLeft / definition.durationSeconds : 0f;
                    break;
                case AbilityStatus.Sealed:
                    state = "<color=#C08CFF>Sealed this turn</color>";
                    break;
                case AbilityStatus.UsedUp:
                    state = "No uses left this match";
                    break;
                default:
                    // This branch covers the remaining statuses. With 1 shot left and
                    // cooldownTurns 3, it reads "Cooldown: 1 shot" and fills 1 − 1/3 ≈ 0.67, so
                    // the bar grows as the cooldown runs out.
                    state = $"Cooldown: {me.CooldownShots} shot{(me.CooldownShots == 1 ? "" : "s")}";
                    cooldown = definition.cooldownTurns > 0 ? 1f - (float)me.CooldownShots / definition.cooldownTurns : 0f;
                    break;
            }

            abilityState.text = state;
            // Unchanged prompt text is not reassigned, and the prompt line is hidden whenever the
            // prompt is empty.
            if (promptText.text != prompt)
            {
                promptText.text = prompt;
            }
            promptText.gameObject.SetActive(prompt.Length > 0);
            // Only useful once there is something to describe.
            DescriptionButton.gameObject.SetActive(definition != null);

            // Clamp01 keeps the fill inside the track even if the computed fraction goes outside
            // 0–1.
            cooldownFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(cooldown), 1f);
            cooldownFill.color = me.Status == AbilityStatus.Active ? new Color(0.45f, 0.75f, 1f) : UiKit.Gold;

            // Highlight the ability button when it can be pressed / is active, so the option is up front.
            bool actionable = (me.Status == AbilityStatus.Ready && abilities.Check(Me) == AbilityFailure.None) || me.Status == AbilityStatus.Armed || targeting;
            var fx = AbilityButton.GetComponent<MenuButtonFx>();
            if (fx)
            {
                fx.backgroundColor = me.Status == AbilityStatus.Armed ? new Color(0.35f, 0.26f, 0.05f, 0.95f)
                    : (me.Status == AbilityStatus.Active ? new Color(0.06f, 0.16f, 0.32f, 0.95f) : UiKit.Plate);
            }
            // The CanvasGroup is added the first time it is needed and reused after that. It dims
            // the button to 0.78 alpha unless it is actionable or Active.
            if (!AbilityButton.TryGetComponent(out CanvasGroup group))
            {
                group = AbilityButton.gameObject.AddComponent<CanvasGroup>();
            }
            group.alpha = actionable || me.Status == AbilityStatus.Active ? 1f : 0.78f;
        }

        private void RefreshItems(AbilityMatch match)
        {
            PlayerAbilities me = match.Player(Me);
            // The Try Everything locker only applies to Practice matches.
            bool practice = abilities.Mode == Game.GameMode.Practice;
            // The locker button is visible only in Practice mode. An open locker is closed once
            // the mode is anything else.
            if (LockerButton.gameObject.activeSelf != practice)
            {
                LockerButton.gameObject.SetActive(practice);
            }
            if (!practice && Locker && Locker.IsOpen)
            {
                Locker.Close();
            }

            bool enabled = me.ItemsEnabled;
            // When items are off, the item group and toggle are hidden, the popup is closed and
            // the note explains why, and the loop below is skipped.
            itemsGroup.gameObject.SetActive(enabled);
            if (ItemsButton)
            {
                ItemsButton.gameObject.SetActive(enabled);
                if (!enabled)
                {
                    CloseItems();
                }
            }
            itemsNote.text = enabled ? "" : "Defensive items are used in matches against the bot.";
            if (!enabled)
            {
                return;
            }
            foreach (var pair in itemButtons)
            {
                int count = match.ItemCount(Me, pair.Key);
                string what = pair.Key switch
                {
                    DefensiveKind.AbilityShield => me.ShieldRaised ? "Shield <color=#73BFFF>UP</color>" : "Raise Shield",
                    DefensiveKind.AbilityBreaker => "Break",
                    DefensiveKind.SealingCurse => "Curse",
                    _ => "Reset CD",
                };
                // For example, two shields in stock and no shield raised gives "Raise Shield  ×2",
                // with the count in a separate colour.
                itemLabels[pair.Key].text = $"{what}  <color=#C9B98A>×{count}</color>";
                if (!pair.Value.TryGetComponent(out CanvasGroup group))
                {
                    group = pair.Value.gameObject.AddComponent<CanvasGroup>();
                }
                // Items are checked against the game's current player. A raised shield stays at
                // full alpha even when CheckItem refuses it, so its "UP" state does not look
                // greyed out.
                AbilityFailure canUse = match.CheckItem(Me, pair.Key, game.CurrentPlayer);
                group.alpha = canUse == AbilityFailure.None || (pair.Key == DefensiveKind.AbilityShield && me.ShieldRaised) ? 1f : 0.7f;
            }
        }

        /// <summary>The opponent's ability state, so players are not blind.</summary>
        private void RefreshOpponent(AbilityMatch match)
        {
            // In TwoPlayer mode, or with no opponent, the summary is emptied and the cauldron
            // stays hidden.
            PlayerAbilities opponent = match.Opponent(Me);
            // Same glyph as the player's own, shown only while the opponent actually has
            // one to read.
            bool showPotion = opponent != null && opponent.Ability != null && opponent.Ability.board == BoardEffect.PoisonTrail && abilities.Mode != Game.GameMode.TwoPlayer;
            if (opponentCauldron.gameObject.activeSelf != showPotion)
            {
                opponentCauldron.gameObject.SetActive(showPotion);
            }
            if (opponent == null || abilities.Mode == Game.GameMode.TwoPlayer)
            {
                opponentText.text = "";
                return;
            }
            // The layout is the opponent's name, then at most one line for armed, running or
            // status, then separate shield and seal lines. For example, an opponent on a 2-shot
            // cooldown with a shield up gives "Name", "X: cooldown 2", "Shield up".
            var lines = new List<string> { $"<color=#E8C46A><b>{opponent.Name}</b></color>" };
            if (opponent.Armed)
            {
                lines.Add($"<color=#FF9966>⚠ {opponent.Ability.displayName} armed!</color> Break it now.");
            }
            else if (opponent.ActiveSecondsLeft > 0)
            {
                lines.Add($"{opponent.Ability.displayName} running");
            }
            else if (opponent.Ability != null)
            {
                // "sealed" appears here only when there is no cooldown. The separate Sealed line
                // below is added regardless.
                lines.Add($"{opponent.Ability.displayName}: {(opponent.CooldownShots > 0 ? $"cooldown {opponent.CooldownShots}" : opponent.Sealed ? "sealed" : "ready")}");
            }
            if (opponent.ShieldRaised)
            {
                lines.Add("Shield up");
            }
            if (opponent.Sealed || opponent.SealPending)
            {
                lines.Add($"Sealed{(opponent.SealPending ? " next turn" : "")}");
            }
            opponentText.text = string.Join("\n", lines);
        }

        // The brief field dim while this player's Time Freeze is running.
        private void RefreshTint(AbilityMatch match)
        {
            if (!TimeTint)
            {
                return;
            }
            // Only the local player's own Time Stop ability drives the tint.
            PlayerAbilities timeCaster = match.Player(Me);
            bool active = timeCaster != null && timeCaster.ActiveSecondsLeft > 0 && timeCaster.Ability != null && timeCaster.Ability.effects.visual == AbilityVisual.TimeStop;
            Color color = TimeTint.color;
            // Alpha moves 0.5 per unscaled second toward its target, so fading from 0 to 0.12
            // takes 0.24 s and fading out takes the same time.
            color.a = Mathf.MoveTowards(color.a, active ? 0.12f : 0f, Time.unscaledDeltaTime * 0.5f);
            TimeTint.color = color;
        }

        private void OnEvent(AbilityEvent e)
        {
            // Events are dropped when there is nowhere to show them or no match is running. Names
            // come from the match, with "Player" used when a player entry is missing.
            if (!toasts || abilities == null || abilities.Match == null)
            {
                return;
            }
            bool mine = e.Player == Me;
            string who(int p) => abilities.Match.Player(p)?.Name ?? "Player";
            string itemName = e.Item.HasValue ? ItemName(e.Item.Value) : "";
            switch (e.Kind)
            {
                case AbilityEventKind.Armed:
                    // For abilities that take effect when armed, arming is their use. The later
                    // Fired event is therefore skipped below to avoid a second toast.
                    if (e.Ability.TakesEffectWhenArmed)
                    {
                        toasts.Show(mine ? $"{e.Ability.displayName}: longer guide for this turn" : $"{who(e.Player)} used {e.Ability.displayName}", Toasts.Kind.Ability, 3.2f);
                    }
                    else
                    {
                        toasts.Show(mine ? $"{e.Ability.displayName} armed for your next shot" : $"{who(e.Player)} armed {e.Ability.displayName}!",
                            mine ? Toasts.Kind.Info : Toasts.Kind.Warning, 3.2f);
                    }
                    break;
                case AbilityEventKind.Fired:
                case AbilityEventKind.Started:
                    if (!(e.Kind == AbilityEventKind.Fired && e.Ability.TakesEffectWhenArmed))
                    {
                        // Started events always toast. Fired events toast only for abilities that
                        // don't take effect when armed, with the opponent's name prefixed when the
                        // event is theirs.
                        toasts.Show($"{(mine ? "" : who(e.Player) + ": ")}{e.Ability.displayName}!", Toasts.Kind.Ability, 2.2f);
                    }
                    break;
                case AbilityEventKind.Ended:
                    // Ended, Disarmed, SealStarted, CooldownReset and Ready are shown only for
                    // this player's own events. The other kinds use different wording for each
                    // side.
                    if (mine)
                    {
                        toasts.Show($"{e.Ability.displayName} ended", Toasts.Kind.Info, 1.8f);
                    }
                    break;
                case AbilityEventKind.Disarmed:
                    if (mine)
                    {
                        toasts.Show($"{e.Ability.displayName} cancelled (not used)", Toasts.Kind.Info, 2.0f);
                    }
                    break;
                case AbilityEventKind.ShieldRaised:
                    toasts.Show(mine ? "Ability Shield raised: it blocks the next attack on you" : $"{who(e.Player)} raised an Ability Shield", Toasts.Kind.Info, 3.2f);
                    break;
                case AbilityEventKind.Blocked:
                    // Here e.Player owns the shield and e.Other used the blocked item. The toast
                    // kind is Good for the shield owner and Warning for the other player.
                    toasts.Show(mine ? $"Your Ability Shield blocked {who(e.Other)}'s {itemName}!" : $"{who(e.Player)}'s shield blocked your {itemName}", mine ? Toasts.Kind.Good : Toasts.Kind.Warning, 3.6f);
                    break;
                case AbilityEventKind.Broken:
                    toasts.Show(mine ? $"You broke {who(e.Other)}'s {e.Ability?.displayName}!" : $"{who(e.Player)} broke your {e.Ability?.displayName}!", mine ? Toasts.Kind.Good : Toasts.Kind.Warning, 3.6f);
                    break;
                case AbilityEventKind.Cursed:
                    toasts.Show(mine ? $"Sealing Curse cast: {who(e.Other)} can't use abilities next turn" : $"{who(e.Player)} cast a Sealing Curse on you!", mine ? Toasts.Kind.Good : Toasts.Kind.Warning, 3.6f);
                    break;
                case AbilityEventKind.SealStarted:
                    if (mine)
                    {
                        toasts.Show("Sealed: no abilities this turn (aiming and shooting are unaffected)", Toasts.Kind.Warning, 3.6f);
                    }
                    break;
                case AbilityEventKind.CooldownReset:
                    if (mine)
                    {
                        toasts.Show($"{e.Ability.displayName} is ready again", Toasts.Kind.Good, 3.2f);
                    }
                    break;
                case AbilityEventKind.Ready:
                    if (mine)
                    {
                        toasts.Show($"{e.Ability.displayName} ready", Toasts.Kind.Info, 1.8f);
                    }
                    break;
                case AbilityEventKind.ActivationBlocked:
                    toasts.Show(mine ? $"Sealing Curse: your {e.Ability?.displayName} was blocked (no cooldown used)." : $"{who(e.Player)}'s {e.Ability?.displayName} was blocked by your Sealing Curse!", mine ? Toasts.Kind.Warning : Toasts.Kind.Good, 3.6f);
                    break;
            }
        }

        /// <summary>
        /// Called only for failures other than None, NotYourTurn and NotNow. Any reason not listed
        /// reads "Unavailable".
        /// </summary>
        private static string ShortReason(AbilityFailure why) => why switch
        {
            AbilityFailure.Sealed => "Sealed this turn",
            AbilityFailure.OnCooldown => "Cooling down",
            AbilityFailure.UsedUp => "Used up",
            AbilityFailure.SpinUnavailable => "Needs spin",
            AbilityFailure.AlreadyActive => "Already active",
            AbilityFailure.AlreadyArmed => "Already armed",
            _ => "Unavailable",
        };

        /// <summary>
        /// The default arm covers CooldownReset and any other kind not listed.
        /// </summary>
        private static string ItemName(DefensiveKind kind) => kind switch
        {
            DefensiveKind.AbilityShield => "Ability Shield",
            DefensiveKind.AbilityBreaker => "Ability Breaker",
            DefensiveKind.SealingCurse => "Sealing Curse",
            _ => "Cooldown Reset",
        };

    }
}
