/*
 * Builds the guided tour's ordered list of steps from the current main menu, and defines what one
 * step holds. Build checks which menu controls exist and are active, or sit inside the More panel,
 * and adds a menu step only for those. The Basics and Fouls steps are always added. The two
 * Abilities steps are added only when the item catalog lists at least one ability. Each step's
 * Targets, Enter, Exit and AdvanceWhen are closures over the same menu, so they look controls up
 * again on every call instead of holding references fixed at build time. Enter hooks that open the
 * More panel, the difficulty screen or the Guide are paired with Exit hooks that close them again.
 */
using ElteRel.Game;
using ElteRel.Progression;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI.Tutorial
{
    /// <summary>
    /// One screen of the guided tour: a short Mr Pool explanation, a spot to pin it next to, and hooks that
    /// set the game/menu into the right state (and back again) when the step appears and when it ends.
    /// </summary>
    public sealed class TutorialStep
    {
        public string Id;                       // stable id of the step
        /// <summary>
        /// Decides which page heading the step is listed under; SectionName turns it into the
        /// heading text.
        /// </summary>
        public TutorialSection Section;
        public string Title;
        public string Body;
        public Func<RectTransform[]> Targets;   // returns 0, 1 or 2 rects to highlight / park the bubble near
        public bool InteractiveTarget;          // the highlighted control really works
        public Action<RectTransform, TutorialOverlay> Illustration;  // drawn as part of the bubble (e.g. the recreated table)
        /// <summary>
        /// Space reserved for the Illustration inside the bubble. The steps below use values from
        /// 110 to 300, and leave it at zero when no Illustration is set.
        /// </summary>
        public float IllustrationHeight;
        public Action Enter;                    // called when the step becomes current
        public Action Exit;                     // called when it is left (Next / Back)
        public Func<bool> AdvanceWhen;          // auto-advance once this turns true (the tap-to-continue steps)
    }

    /// <summary>
    /// Holds the tour's content and the small helpers that turn menu controls into lazily resolved
    /// highlight targets.
    /// </summary>
    public static class TutorialSteps
    {
        /// <summary>The page heading a section's steps live under.</summary>
        public static string SectionName(TutorialSection s)
        {
            // Menu, Basics and Fouls have their own headings; any other section value, Abilities
            // included, falls to the default heading.
            switch (s)
            {
                case TutorialSection.Menu:
                    return "Main menu";
                case TutorialSection.Basics:
                    return "How to play";
                case TutorialSection.Fouls:
                    return "Fouls & ball in hand";
                default:
                    return "Abilities";
            }
        }

        /// <summary>Target built from a single control: null while the control doesn't exist, its rect once it does.</summary>
        static Func<RectTransform[]> T(Func<Component> c)
        {
            // Unity's bool test on a Component also treats a destroyed object as missing, so a
            // removed control yields null here rather than a stale rect. The cast relies on the
            // control being a UI element whose transform is a RectTransform.
            return () => { Component x = c(); return x ? new[] { (RectTransform)x.transform } : null; };
        }

        /// <summary>Up to two possible targets: null when neither exists, a single rect once exactly one exists, both when
        /// both do.</summary>
        static Func<RectTransform[]> T(Func<Component> a, Func<Component> b)
        {
            // Example: if a is missing but b exists, the result is b's rect alone and the bubble
            // has one target. With both present it gets the pair in a-then-b order.
            return () =>
            {
                Component x = a(), y = b();
                if (!x && !y) return null;
                if (!x) return new[] { (RectTransform)y.transform };
                if (!y) return new[] { (RectTransform)x.transform };
                return new[] { (RectTransform)x.transform, (RectTransform)y.transform };
            };
        }

        /// <summary>
        /// A control counts as usable only if it exists and it and all of its parents are active. A
        /// button inside a closed panel fails this test even though it exists.
        /// </summary>
        static bool Usable(Component c) => c && c.gameObject.activeInHierarchy;

        /// <summary>Whether one of the main page's buttons is reachable right now: its own button, or a card in the More panel
        /// it belongs to.</summary>
        static bool OnMenu(MainMenu menu, Component c) => Usable(c)
            || (c && menu.MorePanel && c.transform.IsChildOf(menu.MorePanel.transform));

        /// <summary>Open the More panel if it isn't open yet.</summary>
        static void ShowMore(MainMenu menu) { if (!menu.IsMoreOpen) menu.ToggleMore(); }

        /// <summary>
        /// Returns the steps in the order they are shown. The presence checks run only here, so a
        /// control that appears or disappears later neither adds nor removes a step, though its
        /// Targets still follow the live menu.
        /// </summary>
        public static List<TutorialStep> Build(MainMenu menu)
        {
            List<TutorialStep> steps = new List<TutorialStep>();
            // Steps are appended in call order, so the order of the add calls below is the order
            // of the tour.
            void add(TutorialStep s) { if (s != null) steps.Add(s); }

            // The welcome step has no Targets, so it has nothing to highlight or park beside. It
            // is added even when menu is null.
            add(new TutorialStep
            {
                Id = "welcome",
                Section = TutorialSection.Menu,
                Title = "Welcome to ElteRel",
                Body = "Good evening. I'm Mr Pool, and this is my hall. Allow me to show you around: the menu, how to play " +
                       "Eight-Ball on a touchscreen, fouls and ball in hand, and the abilities. Tap Next to go on, or Skip " +
                       "Tutorial on the right if you think you know it all already.",
            });

            // Carousel lookup that yields null when menu is null or destroyed, so the helpers
            // below can still be called after the menu is gone.
            ModeCarousel Car() => menu ? menu.Carousel : null;
            // Target for one mode card. It resolves the carousel and the card again on every call
            // and returns null when either is missing.
            Func<RectTransform[]> CarCard(string id) { return () => { var b = Car() ? Car().CardButton(id) : null; return b ? new[] { (RectTransform)b.transform } : null; }; }
            // Selects the card with this id through SelectInstant. Nothing happens when the
            // carousel is missing.
            void GoTo(string id) { ModeCarousel c = Car(); if (c) c.SelectInstant(c.IndexOf(id)); }

            // Five steps (play, play-friends, difficulty, story, practice) depend on the carousel
            // being active at build time. An inactive carousel leaves all of them out.
            if (menu && Usable(menu.Carousel))
                add(new TutorialStep
                {
                    Id = "play",
                    Section = TutorialSection.Menu,
                    Title = "Choose a game",
                    Body = "Every way to play is on these cards. Swipe left or right (or use the arrows), then tap the card in the middle to play.",
                    Enter = () => GoTo("friends"),
                    Targets = T(() => menu.Carousel),
                });

            // Enter selects the friends card again although the previous step already did. The
            // difficulty step leaves the carousel on the bot card with no Exit to undo it, so
            // coming back here from there would otherwise show the wrong card.
            if (menu && Usable(menu.Carousel))
                add(new TutorialStep
                {
                    Id = "play-friends",
                    Section = TutorialSection.Menu,
                    Title = "Play with Friends",
                    Body = "Tap a friend who's online and they get your invitation; the game starts when they join. I'm always " +
                           "online too: tap me to play at once. Games with friends give 30 seconds a shot.",
                    Enter = () => GoTo("friends"),
                    Targets = CarCard("friends"),
                });

            // Targets stays null until the difficulty screen exists and has a live Normal button.
            // It then highlights the button's grandparent, the whole card, not the button alone.
            if (menu && Usable(menu.Carousel))
                add(new TutorialStep
                {
                    Id = "difficulty",
                    Section = TutorialSection.Menu,
                    Title = "Play with Mr Pool",
                    Body = "A game against me asks for a difficulty: Easy, Normal or Hard. Harder means better aim and a shorter " +
                           "guide; a win pays more Gold. (The tour won't start a match.)",
                    Enter = () =>
                    {
                        // The carousel moves to the bot card first, then the difficulty screen is
                        // opened over it.
                        GoTo("mrpool");
                        // The matching Exit closes this screen when the step is left by Next or
                        // Back, so the screen does not stay open over later steps.
                        menu.OpenPlayWithBot();
                    },
                    Exit = () => { if (menu.Difficulty) menu.Difficulty.Close(); },
                    // With the difficulty screen open: the Normal button's card.
                    Targets = () => menu.Difficulty && menu.Difficulty.PlayButtons.TryGetValue(Difficulty.Normal, out Button b) && b
                        ? new[] { (RectTransform)b.transform.parent.parent }
                        : null,
                });

            // No Exit here: the carousel stays on the story card through the online, friends and
            // currency-free steps until the practice step's Enter moves it.
            if (menu && Usable(menu.Carousel))
                add(new TutorialStep
                {
                    Id = "story",
                    Section = TutorialSection.Menu,
                    Title = "Story Mode",
                    Body = "Third card: six levels against each character. Beat them to win their cues and pictures. It opens " +
                           "when this tour is done.",
                    Enter = () => GoTo("story"),
                    Targets = CarCard("story"),
                });

            // The online and friends steps point at buttons outside the carousel, so each is kept
            // whenever its own button is active, whatever the carousel checks decided.
            if (menu && Usable(menu.onlineButton))
                add(new TutorialStep
                {
                    Id = "online",
                    Section = TutorialSection.Menu,
                    Title = "Online Multiplayer",
                    Body = "Play a friend online: invite them from Friends, or host a private game and share its code. The host's " +
                           "game referees the rules.",
                    Targets = T(() => menu.onlineButton),
                });

            if (menu && Usable(menu.FriendsButton))
                add(new TutorialStep
                {
                    Id = "friends",
                    Section = TutorialSection.Menu,
                    Title = "Friends",
                    Body = "Your friends, requests, chat and game invitations. The red badge counts unread messages and requests.",
                    Targets = T(() => menu.FriendsButton),
                });

            // Exit returns the carousel to the friends card, so leaving this step by either Next
            // or Back does not leave the menu on Practice.
            if (menu && Usable(menu.Carousel))
                add(new TutorialStep
                {
                    Id = "practice",
                    Section = TutorialSection.Menu,
                    Title = "More ways to play",
                    Body = "Further along: Quick Match, Ranked Match, Practice (a table with no rules), ElteRel Labs " +
                           "(play with the physics) and, last, Play with Code.",
                    Enter = () => GoTo("practice"),
                    Exit = () => GoTo("friends"),
                    Targets = CarCard("practice"),
                });

            if (menu && Usable(menu.shopButton))
                add(new TutorialStep
                {
                    Id = "shop",
                    Section = TutorialSection.Menu,
                    Title = "Shop",
                    Body = "Cues, chalk, defensive items, carpets, table cloths and aim-wheel designs. Some cues come with a " +
                           "special ability. Everything is bought once with Gold (two cues cost Gems). The tour never buys " +
                           "anything.",
                    Targets = T(() => menu.shopButton),
                });

            // Only the currency bar's existence is checked here, not whether it is active, unlike
            // the buttons around it.
            if (menu && menu.CurrencyBar)
                add(new TutorialStep
                {
                    Id = "currency",
                    Section = TutorialSection.Menu,
                    Title = "Gold and Gems",
                    Body = "Your balances. Win matches against the bot to earn Gold.",
                    Targets = T(() => menu.CurrencyBar),
                });

            // The More step only highlights the button; it does not open the panel. Opening is
            // left to the steps that follow.
            if (menu && Usable(menu.MoreButton))
                add(new TutorialStep
                {
                    Id = "more",
                    Section = TutorialSection.Menu,
                    Title = "More",
                    Body = "Everything else is one tap away in More: the Guide, ElteRel Labs, the Leaderboard, Settings, " +
                           "this Tutorial and Quit.",
                    Targets = T(() => menu.MoreButton),
                });

            // OnMenu also accepts a button that sits inside the More panel while that panel is
            // closed and the button inactive, which is why these steps open More in Enter. The
            // guide and back steps are added together or not at all.
            if (menu && OnMenu(menu, menu.guideButton))
            {
                // InteractiveTarget lets the player press the real Guide button. AdvanceWhen moves
                // on as soon as the Guide reports open, without a tap on Next.
                add(new TutorialStep
                {
                    Id = "guide",
                    Section = TutorialSection.Menu,
                    Title = "Guide",
                    Body = "The full rules, the controls and every item. Tap Guide now to open it.",
                    Enter = () => ShowMore(menu),
                    Exit = () => menu.CloseMore(),
                    Targets = T(() => menu.guideButton),
                    InteractiveTarget = true,
                    AdvanceWhen = () => menu.Guide && menu.Guide.IsOpen,
                });

                // Enter opens the Guide itself if it is not open, so this step also works when
                // reached by Back. The step advances once the Guide closes, and Exit closes it if
                // the player left by Next or Back instead.
                add(new TutorialStep
                {
                    Id = "back",
                    Section = TutorialSection.Menu,
                    Title = "Back",
                    Body = "Every screen has a ← Back button (your phone's Back button works too). Tap ← Back to return to the menu.",
                    Enter = () => { if (!menu.Guide || !menu.Guide.IsOpen) menu.OpenGuide(); },
                    Exit = () => { if (menu.Guide && menu.Guide.IsOpen) menu.Guide.Close(); },
                    Targets = T(() => menu.Guide ? menu.Guide.BackButton : null),
                    InteractiveTarget = true,
                    AdvanceWhen = () => menu.Guide && !menu.Guide.IsOpen,
                });
            }

            // The step is kept when either button is reachable. Its Targets map an inactive button
            // to null, so with one active only that one is highlighted, and with neither active
            // Targets is null.
            if (menu && (OnMenu(menu, menu.leaderboardButton) || OnMenu(menu, menu.settingsButton)))
                add(new TutorialStep
                {
                    Id = "settings",
                    Section = TutorialSection.Menu,
                    Title = "Leaderboard and Settings",
                    Body = "Leaderboard: your record against the bot at each level. Settings: sound and music, your name, " +
                           "animations, Double-Tap Smart Shot, and Replay Tutorial.",
                    Enter = () => ShowMore(menu),
                    Exit = () => menu.CloseMore(),
                    Targets = T(() => Usable(menu.leaderboardButton) ? menu.leaderboardButton : null,
                                () => Usable(menu.settingsButton) ? menu.settingsButton : null),
                });

            // Like the guide step, Enter opens More so the button is showing, and Exit closes the
            // panel again.
            if (menu && OnMenu(menu, menu.TutorialButton))
                add(new TutorialStep
                {
                    Id = "tutorial",
                    Section = TutorialSection.Menu,
                    Title = "Tutorial",
                    Body = "Replay this tour, or just one part of it, whenever you like. Your progress and purchases are never touched.",
                    Enter = () => ShowMore(menu),
                    Exit = () => menu.CloseMore(),
                    Targets = T(() => menu.TutorialButton),
                });

            // From here on the steps need no menu controls and are always added. Their content is
            // drawn by the Illustration callbacks in the height reserved for each.
            add(new TutorialStep
            {
                Id = "goal",
                Section = TutorialSection.Basics,
                Title = "The goal",
                Body = "Use the white cue ball to pocket your group, the solids (1–7) or the stripes (9–15). " +
                       "Then pocket the black 8 to win.",
                Illustration = TutorialIllustrations.Groups,
                IllustrationHeight = 150f,
            });

            add(new TutorialStep
            {
                Id = "aim",
                Section = TutorialSection.Basics,
                Title = "Aim",
                Body = "Put your finger on the white cue ball and drag away from it: the cue points from your finger through " +
                       "the ball, and the guide shows where the balls will run. (With a mouse, press on the cue ball and drag.)",
                Illustration = TutorialIllustrations.Aim,
                IllustrationHeight = 230f,
            });

            add(new TutorialStep
            {
                Id = "power",
                Section = TutorialSection.Basics,
                Title = "Power and shot",
                Body = "Keep your finger down: the further you drag from the ball, the harder you hit, like a slingshot. " +
                       "Swing your finger around the ball to turn the cue. Lift your finger to shoot. Slide back to the ball " +
                       "and lift to cancel.",
                Illustration = TutorialIllustrations.Power,
                IllustrationHeight = 230f,
            });

            add(new TutorialStep
            {
                Id = "aim-wheel",
                Section = TutorialSection.Basics,
                Title = "The aim wheel",
                Body = "Finding it hard to aim by dragging? Use the wooden aim wheel under your ability card, on the left of " +
                       "the table. Slide your finger across it to turn the cue: slowly for tiny changes, quickly to swing it " +
                       "round. Tap ‹ or › for the smallest nudge (hold to repeat). Then drag back from the cue ball for power: " +
                       "the cue keeps the aim you set with the wheel. Wheel designs are in the Shop.",
                Illustration = TutorialIllustrations.AimWheel,
                IllustrationHeight = 300f,
            });

            add(new TutorialStep
            {
                Id = "groups",
                Section = TutorialSection.Basics,
                Title = "Your group",
                Body = "After the break the table is open. The first player to legally pocket a solid or a stripe gets that " +
                       "group; the other player gets the rest. Balls pocketed on the break don't count. From then on the cue " +
                       "ball must hit one of YOUR balls first.",
                Illustration = TutorialIllustrations.GroupChip,
                IllustrationHeight = 110f,
            });

            add(new TutorialStep
            {
                Id = "fouls",
                Section = TutorialSection.Fouls,
                Title = "Fouls",
                Body = "A foul ends your turn and gives your opponent ball in hand:",
                Illustration = TutorialIllustrations.Fouls,
                IllustrationHeight = 210f,
            });

            // No AdvanceWhen is set, so placing the ball in the demo does not move the tour on;
            // the player still taps Next.
            add(new TutorialStep
            {
                Id = "ballinhand",
                Section = TutorialSection.Fouls,
                Title = "Ball in hand: try it",
                Body = "Touch and hold the white ball: a hand pinches it. Drag it: green ring = allowed, red = over a pocket, " +
                       "off the table or touching a ball. Lift your finger on green to put it down.",
                Illustration = TutorialIllustrations.BallInHandDemo,
                IllustrationHeight = 300f,
            });

            add(new TutorialStep
            {
                Id = "eight",
                Section = TutorialSection.Fouls,
                Title = "The 8-ball",
                Body = "Clear your whole group first, then pocket the 8 in the pocket you call (tap that pocket before you shoot). " +
                       "The 8 too early, on a foul such as a scratch, or in another pocket loses the game. On the break an 8 is " +
                       "simply re-spotted.",
                Illustration = TutorialIllustrations.Eight,
                IllustrationHeight = 120f,
            });

            // The catalog is read once, at build time. With no abilities, both ability steps are
            // skipped and the tour ends on the 8-ball step.
            if (ItemCatalog.Current.abilities.Count > 0)
            {
                add(new TutorialStep
                {
                    Id = "abilities",
                    Section = TutorialSection.Abilities,
                    Title = "Abilities",
                    Body = "Some cues carry a special ability. You unlock it once by buying the cue; using it is free, and a " +
                           "cooldown (counted in your own shots) limits how often:",
                    Illustration = TutorialIllustrations.Abilities,
                    IllustrationHeight = 280f,
                });

                // After the menu steps, this is the only step with neither Targets nor
                // Illustration, so the bubble shows its body text alone.
                add(new TutorialStep
                {
                    Id = "use-ability",
                    Section = TutorialSection.Abilities,
                    Title = "Using an ability",
                    Body = "Against the bot, your equipped cue's ability waits in the panel on the left of the table. Tap it " +
                           "when it's ready (Black Hole then asks for two spots on the table). Abilities are off online, and they " +
                           "never bend the rules: fouls, ball in hand and the 8 work the same.",
                });
            }

            // With menu null and no abilities the list still has nine steps: the welcome step plus
            // the eight Basics and Fouls steps.
            return steps;
        }
    }
}
