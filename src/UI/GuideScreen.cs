/*
 * A full-screen help overlay, with three tabs of rules, controls, and modes and shop, built from
 * UiKit widgets. Create builds the whole frame once (header, tab bar, scroll page) and hides it.
 * Open and the tab buttons go through Show, which clears the page and runs one of the three tab
 * builders. Every Text passed through Add is also appended to a per-tab StringBuilder, which is
 * exposed as ShownText. The Rules and Modes pages are filled from the ruleset catalog, the
 * difficulty config and the item catalog each time they are shown, so they follow whatever those
 * sources hold.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ElteRel.Game;
using ElteRel.Game.Rules;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    public class GuideScreen : MonoBehaviour
    {
        /// <summary>
        /// Selects which builder Show runs; the tab bar in Build creates one button per value
        /// listed in its definitions array.
        /// </summary>
        public enum Tab
        {
            Rules,
            Controls,
            Modes
        }

        /// <summary>
        /// The opaque backdrop panel; toggling its GameObject is what opens and closes the screen,
        /// while the screen's own GameObject stays active.
        /// </summary>
        RectTransform root;
        /// <summary>
        /// The scroll list's content rect; every tab builder adds its widgets here, and Show passes
        /// it to UiKit.Clear first.
        /// </summary>
        RectTransform content;
        ScrollRect scroll;
        readonly Dictionary<Tab, Button> tabs = new Dictionary<Tab, Button>();
        /// <summary>
        /// Text collector for the current tab; it stays null until the first Show, so Add and the
        /// builders only work when called from Show.
        /// </summary>
        StringBuilder shown;

        /// <summary>
        /// Only Show assigns it, so it holds the last tab requested even after Close.
        /// </summary>
        public Tab Current { get; private set; }

        /// <summary>
        /// Unity's bool conversion makes this false when root was never built or has been
        /// destroyed, not just when it is hidden.
        /// </summary>
        public bool IsOpen => root && root.gameObject.activeSelf;
        public Button BackButton { get; private set; }
        public IReadOnlyDictionary<Tab, Button> Tabs => tabs;
        /// <summary>
        /// Raised by Close only, and only when the screen was actually open.
        /// </summary>
        public event Action Closed;

        /// <summary>
        /// Builds the screen under the given canvas and returns it hidden, so Open must be called
        /// to show it.
        /// </summary>
        public static GuideScreen Create(Transform canvas, int sortingOrder = 26)
        {
            var go = new GameObject("Guide", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            // A nested canvas with overrideSorting draws at its own sortingOrder (26 by default)
            // instead of the parent's order, so the guide covers lower-ordered UI.
            Canvas c = go.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = sortingOrder;
            // A nested Canvas needs its own GraphicRaycaster, or the back and tab buttons would
            // not receive clicks.
            go.AddComponent<GraphicRaycaster>();
            var screen = go.AddComponent<GuideScreen>();
            screen.Build();
            // Hiding happens after Build so layout components are created while active; the screen
            // then starts closed and IsOpen is false.
            screen.root.gameObject.SetActive(false);
            return screen;
        }

        /// <summary>
        /// Calling Open while already open simply rebuilds the requested tab and scrolls back to
        /// the top.
        /// </summary>
        public void Open(Tab tab = Tab.Rules)
        {
            root.gameObject.SetActive(true);
            Show(tab);
        }

        public void Close()
        {
            // The guard keeps Closed from firing twice when Back is pressed on an already hidden
            // screen.
            if (!IsOpen) return;
            root.gameObject.SetActive(false);
            // Raised after the backdrop is hidden, so handlers see IsOpen as false.
            Closed?.Invoke();
        }

        /// <summary>
        /// Creates the fixed frame once: backdrop, header with back button and link, the tab bar
        /// and the scroll page; the tab contents are left to Show.
        /// </summary>
        void Build()
        {
            Image backdrop = UiKit.Panel("Background", transform, new Color(0.030f, 0.033f, 0.036f, 1f));
            // The backdrop doubles as root, so everything below is parented to it and hides with
            // it.
            root = backdrop.rectTransform;
            UiKit.Stretch(root);

            // Header: eyebrow, title, back button.
            RectTransform header = UiKit.Rect("Header", root);
            // The header spans the top edge with 60 px side margins and runs from 20 to 118 px
            // below the top.
            UiKit.Anchor(header, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(60f, -118f), new Vector2(-60f, -20f));
            UiKit.Anchor(UiKit.Label("Eyebrow", header, "H O W   T O   P L A Y", 18,
                color: UiKit.Gold, style: FontStyle.Bold).rectTransform,
                new Vector2(0f, 1f), new Vector2(0.6f, 1f), new Vector2(4f, -26f), Vector2.zero);
            UiKit.Anchor(UiKit.Heading("Title", header, "Guide", 54, TextAnchor.UpperLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0.6f, 1f), new Vector2(0f, -98f), new Vector2(0f, -24f));
            // Back is wired straight to Close, so it also fires Closed.
            BackButton = UiKit.Button("Back", header, "← Back", Close, UiKit.ButtonStyle.Plate, 22, 54f);
            UiKit.Anchor((RectTransform)BackButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-170f, -84f), new Vector2(0f, -30f));
            UiKit.Anchor((RectTransform)SiteLinks.Link(header, "More at pool-guide.example", "https://pool-guide.example", 20,
                TextAnchor.MiddleRight).transform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-480f, -84f), new Vector2(-190f, -30f));

            // Tabs.
            RectTransform tabBar = UiKit.Rect("Tabs", root);
            // The tab bar sits in the band from 126 to 178 px below the top, just under the
            // header.
            UiKit.Anchor(tabBar, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(60f, -178f), new Vector2(-60f, -126f));
            UiKit.Row(tabBar, 8f, 0, TextAnchor.MiddleLeft);
            (Tab tab, string title)[] defs =
            {
                (Tab.Rules, "Eight-Ball Rules"), (Tab.Controls, "Controls"), (Tab.Modes, "Modes & Shop")
            };
            foreach (var (tab, title) in defs)
            {
                // The lambda closes over this copy, so each button shows the tab it was made for.
                Tab captured = tab;
                Button button = UiKit.Button("Tab_" + tab, tabBar, title, () => Show(captured),
                    UiKit.ButtonStyle.Plate, 20, 48f);
                UiKit.Size(button, 48f, 0f, 1f, -1f);
                // Keyed by tab, so a repeated entry in defs would replace the earlier button in
                // the dictionary while its button stayed in the bar.
                tabs[tab] = button;
            }

            // Scrollable page.
            scroll = UiKit.ScrollList("Page", root, out content, 14f, 0);
            // The page fills the rest of the screen: 60 px left, 50 px right, 30 px above the
            // bottom and up to 192 px below the top, clear of the tab bar.
            UiKit.Anchor((RectTransform)scroll.transform, Vector2.zero, Vector2.one,
                new Vector2(60f, 30f), new Vector2(-50f, -192f));
            // RectOffset order is left, right, top, bottom: the extra 24 px on the right keeps
            // text off the scrollbar and 40 px at the bottom leaves room after the last card.
            content.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(4, 24, 8, 40);
        }

        /// <summary>
        /// Rebuilds the page for one tab: marks the matching tab button selected, clears the
        /// content, collects text afresh and resets the scroll.
        /// </summary>
        public void Show(Tab tab)
        {
            Current = tab;
            // Every tab button is updated, so exactly the one whose key equals tab is shown
            // selected.
            foreach (var kv in tabs)
                UiKit.SetSelected(kv.Value, kv.Key == tab);
            UiKit.Clear(content);
            // A new builder per call means ShownText only ever reflects the tab just built.
            shown = new StringBuilder();
            switch (tab)
            {
                case Tab.Rules:
                    BuildRules();
                    break;
                case Tab.Controls:
                    BuildControls();
                    break;
                // Modes and any value outside the three named tabs both end up on the Modes page.
                default:
                    BuildModes();
                    break;
            }
            ShownText = shown.ToString();
            // A normalized position of 1 is the top of a vertical ScrollRect, so each tab opens
            // scrolled to its start.
            scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Records a Text's string in shown and hands the same Text back, so it can wrap a creation
        /// call inline; text not passed through here (eyebrows, legend labels, the rack caption) is
        /// left out of ShownText.
        /// </summary>
        Text Add(Text t)
        {
            shown.AppendLine(t.text);
            return t;
        }

        void Heading(string text)
        {
            Add(UiKit.Heading("Heading", content, text, 40));
        }

        /// <summary>
        /// Builds one translucent card whose first label is the title and whose following labels
        /// are the lines in order; with no lines the card holds only its title.
        /// </summary>
        void Section(string title, params string[] lines)
        {
            Image card = UiKit.Panel("Section", content, new Color(1f, 1f, 1f, 0.030f), 12, false);
            // RectOffset(20, 20, 12, 14) gives 20 px sides, 12 px top and 14 px bottom inside the
            // card, with 4 px between labels.
            UiKit.Column(card, 4f).padding = new RectOffset(20, 20, 12, 14);
            Add(UiKit.Label("Title", card.transform, title, 22, color: UiKit.Gold, style: FontStyle.Bold));
            foreach (string line in lines)
                Add(UiKit.Label("Body", card.transform, line, 19, color: UiKit.Cream));
        }

        /// <summary>
        /// Builds the Eight-Ball page from RulesetCatalog, so names, quick rules, sections and
        /// notes come from that entry while the ball-in-hand card is fixed text.
        /// </summary>
        void BuildRules()
        {
            RulesetInfo info = RulesetCatalog.Get(RulesetId.EightBall);

            RectTransform titleRow = UiKit.Rect("TitleRow", content);
            UiKit.Size(titleRow, height: 64f);
            // The name takes the left 70% of the 64 px row and the status label starts at 60%, so
            // long names can overlap the status text.
            UiKit.Anchor(Add(UiKit.Heading("Name", titleRow, info.Name, 42)).rectTransform,
                Vector2.zero, new Vector2(0.7f, 1f), Vector2.zero, Vector2.zero);
            // The status label is upper-cased with the invariant culture so the result does not
            // depend on the player's locale.
            UiKit.Anchor(Add(UiKit.Label("Status", titleRow, info.StatusLabel.ToUpperInvariant(), 17,
                TextAnchor.MiddleRight, UiKit.Success, FontStyle.Bold)).rectTransform,
                new Vector2(0.6f, 0f), Vector2.one, Vector2.zero, Vector2.zero);
            Add(UiKit.Label("Source", content, "<b>Rules:</b> " + info.Source, 18, color: UiKit.Muted));

            // Quick rules plus the rack diagram side by side.
            RectTransform quickRow = UiKit.Rect("QuickRow", content);
            UiKit.Size(quickRow, height: 300f);
            Image quick = UiKit.CardPanel("QuickRules", quickRow, UiKit.CardLight);
            // The quick-rules card takes the left 58% minus 10 px and the diagram starts at 58%
            // plus 10 px, leaving a 20 px gutter between them in the 300 px high row.
            UiKit.Anchor(quick.rectTransform, Vector2.zero, new Vector2(0.58f, 1f), Vector2.zero, new Vector2(-10f, 0f));
            UiKit.Column(quick, 6f).padding = new RectOffset(22, 22, 16, 16);
            UiKit.Eyebrow("QuickTitle", quick.transform, "Quick rules");
            foreach (string q in info.QuickRules)
                Add(UiKit.Label("Rule", quick.transform, "• " + q, 19, color: UiKit.Cream));

            Image diagram = UiKit.CardPanel("Diagram", quickRow, UiKit.CardLight);
            UiKit.Anchor(diagram.rectTransform, new Vector2(0.58f, 0f), Vector2.one, new Vector2(10f, 0f), Vector2.zero);
            BuildDiagram(diagram.rectTransform, info);

            // Detailed sections.
            UiKit.Eyebrow("DetailTitle", content, "The rules in detail");
            // Sections are numbered from 1 for display: index 0 with title "Fouls" becomes "1.
            // Fouls".
            for (int i = 0; i < info.Sections.Count; i++)
            {
                var s = info.Sections[i];
                Section($"{i + 1}. {s.Title}", s.Body);
            }

            UiKit.Eyebrow("BallInHand", content, "Ball in hand");
            Section("Placing the cue ball",
                "After a foul your opponent gets ball in hand: a banner says so (\"Scratch — Ball in Hand\") " +
                "and the cue ball glows. Touch and hold the cue ball: a hand pinches it and lifts it off the " +
                "cloth. Drag it where you want it: the ring under it is green on a legal spot and red (with the " +
                "reason) over a pocket, off the table, touching another ball or outside the allowed area. Lift " +
                "your finger on a green spot to put it down; on a red spot it goes back where it was and you can " +
                "try again.",
                "Once it is down, the cue ball stays there: aim and shoot as usual. You can't shoot while you're " +
                "holding it, and the drag never strikes the ball.",
                "On the break, and after a scratch on the break, the cue ball may only be placed behind the head " +
                "string (the line a quarter of the table from the head end).");

            // The notes heading is only added when the ruleset has at least one note, so an empty
            // list leaves no orphan heading.
            if (info.Notes.Length > 0)
            {
                UiKit.Eyebrow("NotesTitle", content, "How ElteRel applies these rules");
                foreach (string n in info.Notes)
                    Add(UiKit.Label("Note", content, "• " + n, 17, color: UiKit.Muted));
            }
        }

        /// <summary>
        /// Draws the rack as ball icons on the left 55% of box and a solids, stripes and eight
        /// legend on the right.
        /// </summary>
        static void BuildDiagram(RectTransform box, RulesetInfo info)
        {
            UiKit.Eyebrow("DiagramTitle", box, "The rack");
            // Find only searches direct children of box by name, so this relies on Eyebrow
            // creating an object named exactly "DiagramTitle" directly under box.
            UiKit.Anchor(box.Find("DiagramTitle") as RectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(20f, -40f), new Vector2(-20f, -10f));

            RectTransform rack = UiKit.Rect("Rack", box);
            UiKit.Anchor(rack, new Vector2(0f, 0f), new Vector2(0.55f, 1f), new Vector2(20f, 20f), new Vector2(0f, -44f));
            var slots = RackLayout.TriangleSlots(Vector2.zero, 0.028575f, 0.0005f);
            Vector2[] positions = RackLayout.Slots(info.Rack, slots);
            // The fixed seed gives the same ball order every time the tab is built, so the picture
            // doesn't change between visits.
            int[] order = RackLayout.Order(info.Rack, new System.Random(3));
            Vector2 centroid = Vector2.zero;
            // The average of all slot positions is used as the centre, so the triangle is drawn
            // centred on the rack rect whatever origin TriangleSlots used.
            foreach (var p in positions)
                centroid += p;
            centroid /= positions.Length;
            // Stops at the shorter of the two arrays, so an order with fewer entries than slots
            // leaves the remaining slots empty; with no slots nothing is drawn.
            for (int i = 0; i < positions.Length && i < order.Length; i++)
            {
                RectTransform icon = BallIcons.Create(rack, order[i], 32f);
                icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 0.5f);
                // Slot offsets are scaled by 560 into pixels from the rack's centre: a slot 0.05
                // units right of the centroid lands 28 px right of centre.
                icon.anchoredPosition = (positions[i] - centroid) * 560f;
            }
            // Caption.
            UiKit.Anchor(UiKit.Label("Caption", rack,
                "8 in the centre, one solid and one stripe in the back corners; front ball on the foot spot",
                13, TextAnchor.LowerCenter, UiKit.Muted).rectTransform,
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, -16f), new Vector2(0f, 20f));

            // Ball legend.
            RectTransform legend = UiKit.Rect("Legend", box);
            // The legend takes the rack's complement, from 55% across to the right edge, with the
            // same 44 px top inset as the rack so it clears the title.
            UiKit.Anchor(legend, new Vector2(0.55f, 0f), Vector2.one, new Vector2(10f, 20f), new Vector2(-16f, -44f));
            UiKit.Column(legend, 6f);
            LegendRow(legend, "SOLIDS (1–7)", new[] { 1, 2, 3, 4, 5, 6, 7 });
            LegendRow(legend, "STRIPES (9–15)", new[] { 9, 10, 11, 12, 13, 14, 15 });
            LegendRow(legend, "THE 8: LAST", new[] { 8 });
        }

        /// <summary>
        /// Adds a label and a 24 px high row of fixed-size ball icons for the given numbers.
        /// </summary>
        static void LegendRow(RectTransform parent, string label, int[] balls)
        {
            UiKit.Label("Label", parent, label, 14, TextAnchor.LowerLeft, UiKit.Gold, FontStyle.Bold);
            RectTransform line = UiKit.Rect("Balls", parent);
            HorizontalLayoutGroup row = UiKit.Row(line, 3f, 0, TextAnchor.MiddleLeft);
            // Turning off width and height control keeps the layout group from resizing the icons,
            // so they stay at the 22 px they were created with.
            row.childControlWidth = row.childControlHeight = false;
            UiKit.Size(line, height: 24f);
            foreach (int ball in balls)
                BallIcons.Create(line, ball, 22f);
        }

        /// <summary>
        /// Builds the Controls page from fixed text only; nothing here reads game settings.
        /// </summary>
        void BuildControls()
        {
            Heading("Controls");
            Section("Aiming (mouse)",
                "Press the left mouse button ON the cue ball and drag away from it: the cue points from the pointer through the cue ball, like a slingshot. The aiming guide shows where the cue ball and the first ball it hits will go. Between shots the cue stays where you last aimed.",
                "Hold Shift for fine aim (the aim turns much more slowly).");
            Section("Cue power and shooting",
                "Keep the button down: the further you drag from the cue ball, the harder the shot (the power bar and the readout show it). Swing the mouse around the ball to turn the cue. Presses elsewhere on the table don't aim.",
                "Release to shoot. Sliding back to the ball and releasing cancels the shot (the aim stays). Right-click or Escape while pulling cancels too.");
            Section("Spin",
                "Click or drag on the cue-ball picture (bottom right) to choose where the tip strikes: top = follow, bottom = draw, sides = english. Right-click or double-click the picture to reset it. Spin resets after every shot.");
            Section("Ball in hand",
                "When you have ball in hand, press and hold the cue ball and drag it where you want it: " +
                "green ring = allowed, red = not allowed. Release on a green spot to put it down (it then " +
                "stays there for the shot), then aim and shoot. To play from where it already is, just " +
                "tap it.");
            Section("Calling the 8",
                "When the next shot can pocket the 8, its pocket must be called. Before you can take the cue, tap the pocket you call: the pockets pulse until you do, and a gold ring marks your pick. Tap Change pocket to pick another. The 8 in another pocket loses the game.");
            Section("Pause and menus",
                "Escape (or the ↺ button on the left of the table) opens the pause menu: Resume, Settings, Guide, Main Menu. Escape again resumes. Against the bot and in practice the table and the bot pause; online, only your screen pauses -- your opponent's game keeps running.");
            Section("Double-Tap Smart Shot (Easy only, off by default)",
                "Switch it on in Settings. In an Easy match, double-tap the cue ball: the game picks a shot from the real table, shows its direction for a moment, then plays it through the normal physics. It can miss. Press again during the preview to cancel.");
            Section("Touchscreen (Android)",
                "Aim: put your finger ON the cue ball and drag away from it -- the cue points from your finger through the ball, and the guide shows the shot.",
                "Power and shot: the further you drag from the ball, the harder the shot, like a slingshot. Swing your finger around the ball to change the direction. Lift your finger to shoot. Slide back to the ball and lift to cancel.",
                "Aim wheel: the wooden wheel under your ability card turns the cue without touching the ball. Slide across it (slowly = fine, quickly = big turns), or tap ‹ › for a 0.1° nudge (hold to repeat). Then drag back from the cue ball: the pull only sets the power and keeps the wheel's aim (swing your finger well away from that line to go back to slingshot aiming).",
                "Ball in hand: touch and hold the cue ball itself, drag, lift on a green spot (or tap it to keep it where it is). The ↺ button (or the Android Back button) opens the pause menu.");
        }

        /// <summary>
        /// Builds the Modes &amp; Shop page: fixed mode descriptions, one difficulty line per entry
        /// in Difficulties.All, and shop lines read from the current item catalog.
        /// </summary>
        void BuildModes()
        {
            // Used both in the section title and its body so the two can't disagree; the "0"
            // format prints 30f as "30".
            const float shotClockSeconds = 30f;
            Heading("Play");
            Section("The Play menu",
                "Play opens every way to play. Online: Play with Friends (your friends, online ones first: tap Invite and the match starts when they join), Play with a Code (host and share a code, or type a friend's) and Quick Match (a random opponent). Offline: Play with Mr Pool (Easy, Normal, Hard) and Story Mode (Mr Pool's six levels, after the tutorial).");
            Section("Story Mode: Mr Pool's Table",
                "Six games against Mr Pool, unlocked one after another once you've played the tutorial. Each level he plays smarter: he weighs more shots, plays position and safeties, controls the cue ball and uses his Shield, Breaker and Curse at the right moments. He plays on the same physics and rules as you and can always miss.",
                "Each level pays a reward the first time you beat it (Level 6: 1,500 Gold, 2 Gems and the Mr. Pool Cue). Replays pay nothing more, and your progress is saved.");
            Section($"The shot clock ({shotClockSeconds:0} seconds)",
                $"In games with a friend (Play with Friends) and on Hard against Mr Pool, each turn has {shotClockSeconds:0} seconds, shown on the current player's name at the top. It stops while the balls roll (and, against Mr Pool, while the game is paused). If time runs out, the game plays a shot for you: it picks one from the real table and strikes it through the normal physics, so it can miss. Ball in hand stays where the cue ball lies.");
            var donate = new List<string>();
            // One line per difficulty, in the order Difficulties.All gives, followed by one fixed
            // line about the bot.
            foreach (Difficulty d in Difficulties.All)
            {
                DifficultyProfile profile = DifficultyConfig.Get(d);
                donate.Add($"<b>{profile.displayName}</b> — {profile.description} Win: {profile.RewardRangeText}.");
            }
            donate.Add("Every level plays the same Eight-Ball rules on the same physics. The bot is called Mr Pool. Your equipped cue and chalk and your abilities work against him; his house cue carries Power Shot and he may use defensive items too.");
            Section("Play vs Mr Pool (the bot): Easy, Normal, Hard", donate.ToArray());
            Section("Online (Unity Relay)",
                "Host Online creates a private game and shows a join code; your opponent enters it under Join with Code. The host's game is the referee: it runs the physics and the rules, and the guest's shots are sent to it.",
                "Winning an online game pays 1,000 Gold; a loss pays nothing. Your cue abilities work online; defensive items don't, and online games don't count for the leaderboard.");
            Section("Practice and ElteRel Labs",
                "Practice: one player, no rules, no fouls; Reset re-racks.",
                "ElteRel Labs: change the physics (friction, bounce, mass, spin, power) on a private table. Lab settings never reach a match.");

            Heading("Shop & abilities");
            ItemCatalog catalog = ItemCatalog.Current;
            var cues = new List<string>();
            // A price of zero or less is shown as "starter"; otherwise it is formatted with
            // thousands separators and the currency name, e.g. 1500 becomes "1,500" plus the name.
            // Multi-line effect text is joined with " · " to keep each entry on one line.
            foreach (CueDefinition cue in catalog.cues)
                cues.Add($"<b>{cue.displayName}</b> ({(cue.price <= 0 ? "starter" : $"{cue.price:N0} {Shop.CurrencyName(cue.currency)}")}) — {ShopScreen.EffectText(cue).Replace("\n", " · ")}");
            Section("Cues", cues.ToArray());

            var chalk = new List<string>();
            foreach (ChalkDefinition c in catalog.chalk)
                chalk.Add($"<b>{c.displayName}</b> ({(c.price <= 0 ? "starter" : $"{c.price:N0} {Shop.CurrencyName(c.currency)}")}) — {ShopScreen.EffectText(c).Replace("\n", " · ")}");
            Section("Cue chalk", chalk.ToArray());

            var abilities = new List<string>();
            foreach (AbilityDefinition a in catalog.abilities)
                abilities.Add("• " + a.Summary);
            // These fixed lines follow the catalog summaries, so they stay the same whatever the
            // catalog contains.
            abilities.Add("A cue's ability is unlocked by buying the cue and works while that cue is equipped. Use it from the ability panel on the left of the table; after use it has the cooldown shown above (counted in your own shots, and carried over a re-rack or a new match).");
            abilities.Add("<b>Time Freeze</b> (Chrono Cue, Mythic — the rarest) works at any moment of a match, even in the opponent's turn or with balls rolling: every ball stops dead (all momentum is gone, nothing reaches a pocket) and the board stays frozen for 6 s; nobody can shoot. Then your turn is over and your opponent plays from where the balls stopped. Balls already pocketed stay pocketed; the freeze itself is never a foul.");
            abilities.Add("<b>Dragon's Wrath</b> sets a fire field ahead of the cue ball when you shoot. Any ball rolling through it is pushed away from the fire's heart and knocked off line (stronger near the centre, at most a few times per ball), so the shot gets wilder but stays fair: no ball is moved, only pushed.");
            abilities.Add("<b>Black Hole</b> (Space Cue) teleports your cue ball: press the ability, click a free spot on the table to open the black hole (the cue ball is pulled in), then click a different free spot: the cue ball comes out there, at rest, and you aim and shoot from it as normal. Neither click is a shot. Right-click or Esc before the second click cancels and puts the cue ball back; the 10-shot cooldown starts only when the cue ball comes out.");
            abilities.Add("<b>Gems</b>: the Chrono Cue (Time Freeze) and the Space Cue (Black Hole) are bought once for 35 Gems each. Activation is always free; only the cooldown limits them. A Sealing Curse on you blocks your abilities (Time Freeze from the moment it is cast) without using the cooldown.");
            Section("Abilities", abilities.ToArray());

            var items = new List<string>();
            // Unlike cues and chalk, consumables always show a price with no "starter" case, and
            // effect lines are joined with a plain space.
            foreach (ConsumableDefinition item in catalog.consumables)
                items.Add($"<b>{item.displayName}</b> ({item.price:N0} {Shop.CurrencyName(item.currency)}, one use) — {ShopScreen.EffectText(item).Replace("\n", " ")}");
            Section("Defensive items (vs the bot)", items.ToArray());

            Section("Currencies",
                "Gold is earned by winning against Mr Pool (the bot) and by winning online (1,000 Gold a win), and every shop item is priced in Gold. Gems are the premium balance shown next to Gold: the Chrono Cue and the Space Cue cost 35 Gems each (purchase, once; activation free). Each daily task pays 1 Gem (Daily Tasks on the main menu: three random tasks, new ones every midnight), so up to 3 Gems a day. Gems can't be bought (there are no real-money purchases).",
                "Everything is saved on this computer only and can be edited, so it isn't protected against cheating.");
        }

        /// <summary>
        /// Starts as an empty string and is replaced at the end of every Show with the text
        /// collected through Add for that tab.
        /// </summary>
        public string ShownText { get; private set; } = "";
    }
}
