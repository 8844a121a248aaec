/*
 * Builds the main menu at run time from buttons already placed in the scene, and sends each tap to
 * the matching panel or session start. Awake wires the scene buttons. Start then creates the
 * top-bar buttons, restyles everything through BuildCompactLayout and BuildCarousel, and picks one
 * of three account paths: offer a login, resume an offline guest, or connect the social hub. It
 * finally starts three coroutines that wait until nothing is in front before opening the tutorial,
 * story afterwords or daily tasks. Panels are created on first open and kept in properties, which
 * AnyPanelOpen, Update's Escape chain and BannerFits read. Starting a match, a story level,
 * practice or the lab sets IsStarting, which stops later opens. LateUpdate re-lays out around the
 * ad banner and refreshes the badges every frame; static fields keep the chosen card, story choice
 * and once-per-run flags across menu instances.
 */
using System.Collections;
using System.Collections.Generic;
using ElteRel.Ads;
using ElteRel.Game;
using ElteRel.Input;
using ElteRel.Net;
using ElteRel.Notifications;
using ElteRel.Progression;
using ElteRel.Social;
using ElteRel.Story;
using ElteRel.UI.Story;
using ElteRel.UI.Tutorial;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Main menu: the mode carousel, the bottom bar, the More overlay and the panels it opens.
    /// Quit goes through <see cref="QuitHandler"/> when one is registered.
    /// </summary>
    public class MainMenu : MonoBehaviour
    {
        /// <summary>How long to wait before the Daily Tasks open by itself after the menu appears.</summary>
        public static float DailyAutoOpenDelay = 0.8f;
        /// <summary>How long to wait before the first-launch tutorial starts by itself.</summary>
        public static float TutorialAutoStartDelay = 0.6f;

        /// <summary>
        /// Denominator of the daily badge and base of the "left" count; with 1 task done the notice
        /// reads "2 tasks left today."
        /// </summary>
        const int DailyTaskCount = 3;
        /// <summary>
        /// Used here only in the reward button caption and in the thank-you notification text.
        /// </summary>
        const int RewardGold = 500;

        /// <summary>
        /// Set true by PlayStory, PlayStoryTest, PlayWithBot, PlayPractice and OpenLab, and cleared
        /// again only when a story start reports failure. While true, the open methods return
        /// early, the auto-open coroutines stop, ToggleMore does nothing and BannerFits is false.
        /// </summary>
        public bool IsStarting { get; private set; }
        /// <summary>
        /// Created in Start when not already set.
        /// </summary>
        public CurrencyBar CurrencyBar { get; private set; }
        /// <summary>
        /// Created by OpenPlayWithBot with PlayWithBot as its start callback.
        /// </summary>
        public DifficultyPanel Difficulty { get; private set; }
        /// <summary>
        /// Created by OpenPlay on first use.
        /// </summary>
        public PlayPanel Play { get; private set; }
        /// <summary>
        /// Built by BuildCarousel; it replaces the Play and Practice buttons and the legacy list.
        /// </summary>
        public ModeCarousel Carousel { get; private set; }
        public FriendPicker FriendPicker { get; private set; }
        /// <summary>
        /// Label in Mr. Pool's speech bubble, rewritten with a card's Hint each time the carousel
        /// settles.
        /// </summary>
        public Text GuideText { get; private set; }
        /// <summary>
        /// Screen of the chapter opened last; each chapter's screen lives in storyScreens.
        /// </summary>
        public StoryScreen Story { get; private set; }
        public StoryAfterword Afterword { get; private set; }
        /// <summary>
        /// When left unassigned in the scene, Awake searches for one, including inactive objects.
        /// </summary>
        public SettingsPanel settingsPanel;
        /// <summary>
        /// Hidden by BuildCarousel, whose cards replace it; the OpenPlay handler added in Awake
        /// stays attached.
        /// </summary>
        [Header("Buttons")]
        [Tooltip("Play: opens the difficulty choice, then an Eight-Ball match vs the bot.")]
        [FormerlySerializedAs("botButton")]
        public Button playButton;
        /// <summary>
        /// Hidden by BuildCompactLayout; online play is reached through the Quick, Ranked and Code
        /// cards, or through a launch request in Start.
        /// </summary>
        [Tooltip("Online Multiplayer: host / join a private game through Unity Relay.")]
        public Button onlineButton;
        /// <summary>
        /// Hidden by BuildCarousel; the Practice card calls the same PlayPractice.
        /// </summary>
        public Button practiceButton;
        [Tooltip("Opens the shop (cues, chalk, defensive items).")]
        public Button shopButton;
        [Tooltip("Opens the Guide (rules, controls, modes and items).")]
        public Button guideButton;
        [Tooltip("Opens ElteRel Labs (Lab.unity).")]
        public Button labButton;
        [Tooltip("Opens the local leaderboard.")]
        public Button leaderboardButton;
        /// <summary>
        /// Moved into the More overlay grid by BuildCompactLayout.
        /// </summary>
        public Button settingsButton;
        /// <summary>
        /// BuildTutorialButton puts a Tutorial copy next to it. BuildCompactLayout then moves it
        /// into the More grid as its only Oxblood button, and the only grid button that does not
        /// close More when tapped.
        /// </summary>
        public Button quitButton;
        /// <summary>
        /// False in automated runs, once a session is starting, or while the online panel is open.
        /// Otherwise it follows TutorialProgress for the saved tutorial state. ShowDailyOnOpen also
        /// reads it, holding the daily tasks back while a tutorial is due.
        /// </summary>
        public bool ShouldAutoStartTutorial
        {
            get
            {
                if (GameSession.AutomatedRun || IsStarting) return false;
                return !(Online && Online.IsOpen) && TutorialProgress.ShouldAutoStart(PlayerDataService.Data.tutorialState);
            }
        }
        /// <summary>Platform hook for quitting; <c>Application.Quit()</c> does nothing in the editor.</summary>
        public static System.Action QuitHandler;
        /// <summary>
        /// Created by OpenOnline; Start also opens it for a pending launch request.
        /// </summary>
        public OnlinePanel Online { get; private set; }
        public ShopScreen Shop { get; private set; }
        public GuideScreen Guide { get; private set; }
        public LeaderboardScreen Leaderboard { get; private set; }
        public FriendsScreen Friends { get; private set; }
        public DailyTasksPanel Daily { get; private set; }
        public NotificationsPanel Inbox { get; private set; }
        /// <summary>
        /// The bell, daily and reward buttons are built in Start; the reward button stays null when
        /// rewarded ads cannot run.
        /// </summary>
        public Button BellButton { get; private set; }
        public Button DailyButton { get; private set; }
        public Button RewardAdButton { get; private set; }
        public AccountScreen Account { get; private set; }
        public Button FriendsButton { get; private set; }
        /// <summary>
        /// Copy of the Guide button built next to Quit; null when there is no Quit button with a
        /// parent.
        /// </summary>
        public Button TutorialButton { get; private set; }
        public TutorialOverlay Tutorial { get; private set; }
        /// <summary>
        /// Reads straight through to GameSession, where PlayWithBot stores each choice.
        /// </summary>
        public ElteRel.Game.Difficulty SelectedDifficulty => GameSession.SelectedDifficulty;

        /// <summary>
        /// Count label; LateUpdate shows or hides its parent panel by the unread count.
        /// </summary>
        Text bellBadge;
        /// <summary>
        /// Static, so the automatic open of the daily tasks happens at most once per run, however
        /// often the menu is rebuilt; ResetTutorialRun does not clear it.
        /// </summary>
        static bool dailyShown;
        /// <summary>
        /// Unscaled time until which the reward button shows its thank-you caption, 2.5 s after a
        /// watched ad.
        /// </summary>
        float rewardThanksUntil;
        /// <summary>
        /// Progress label of the daily badge; unlike the bell and friends badges it is never
        /// hidden.
        /// </summary>
        Text dailyBadge;
        /// <summary>
        /// Static, so the login screen is offered at most once per run.
        /// </summary>
        static bool accountOffered;
        /// <summary>
        /// Count label; LateUpdate shows or hides its parent by the social hub's badge count.
        /// </summary>
        Text friendsBadge;
        /// <summary>
        /// These three rects stay null until BuildCarousel stores them, and ApplyBannerLayout moves
        /// them.
        /// </summary>
        RectTransform guideRect;
        RectTransform barRect;
        RectTransform linksRect;
        /// <summary>
        /// Grey rectangle drawn where the banner would be while AdManager.PreviewDensity is above
        /// zero; created on first need.
        /// </summary>
        Image bannerPreview;

        /// <summary>
        /// Id of the card the carousel last settled on. Kept for the rest of the session, so the menu
        /// reopens on the mode the player picked.
        /// </summary>
        static string lastCard = "";
        /// <summary>
        /// Top-right rank badge; a click opens the local player's profile.
        /// </summary>
        public RankBadge RankBadge { get; private set; }
        public ProfileScreen Profile { get; private set; }
        public RankedLeaderboardScreen RankedLeaderboard { get; private set; }

        /// <summary>
        /// Listeners are added here, before Start moves the buttons around, so they travel with the
        /// buttons into the new rows, bar and grid.
        /// </summary>
        void Awake()
        {
            if (!settingsPanel) settingsPanel = FindAnyObjectByType<SettingsPanel>(FindObjectsInactive.Include);
            Hook(playButton, OpenPlay);
            Hook(onlineButton, OpenOnline);
            Hook(practiceButton, PlayPractice);
            Hook(shopButton, OpenShop);
            Hook(guideButton, OpenGuide);
            Hook(labButton, OpenLab);
            Hook(leaderboardButton, OpenLeaderboards);
            Hook(settingsButton, OpenSettings);
            Hook(quitButton, Quit);
            // The Play button starts out marked as selected.
            if (playButton) UiKit.SetSelected(playButton, true);
        }

        /// <summary>
        /// Order matters here: the friends, daily, bell and tutorial buttons must exist before
        /// BuildCompactLayout, which moves Friends and Tutorial and restyles Daily and Bell.
        /// </summary>
        void Start()
        {
            // A settings panel left open in the scene is closed before the menu shows.
            if (settingsPanel && settingsPanel.IsOpen) settingsPanel.Hide();
            if (!CurrencyBar) CurrencyBar = ElteRel.UI.CurrencyBar.Create(transform, null, null, true);
            DevModeBadge.Ensure();
            if (!RankBadge)
            {
                // Anchored to the top-right corner, 40 units in from the right and 106 down, with
                // size 46.
                RankBadge = ElteRel.UI.RankBadge.Create(transform, new Vector2(1f, 1f), new Vector2(-40f, -106f), 46f);
                RankBadge.Clicked = () => OpenProfile("");
            }
            RankedClient.Hook();
            // Picture reconciliation and pack sync are skipped in automated runs; the sync also
            // needs ranked play to be available.
            if (!GameSession.AutomatedRun)
            {
                PfpCatalog.Reconcile();
                if (RankedClient.Available) RankedClient.SafeAsync(RankedClient.SyncPacksAsync);
            }
            SocialOverlay.Ensure();
            BuildFriendsButton();
            BuildDailyButton();
            BuildRewardAdButton();
            BuildBellButton();
            BuildTutorialButton();
            BuildCompactLayout();
            // When online play is not allowed this caption stays; BuildCompactLayout only renames
            // the button to "Online" when it is allowed.
            if (onlineButton && !NetSession.OnlineAllowed(out _))
                UiKit.SetCaption(onlineButton, "Online (off in dev mode)");
            // A launch request goes straight to the online panel. ShouldOfferAccount is false in
            // that case, so the login screen does not open over it.
            if (OnlinePanel.HasLaunchRequest)
            {
                OpenOnline();
                Online.RunLaunchRequest();
            }
            // Exactly one path runs. Offering the account leaves social to the account screen's
            // Closed handler. An offline guest is resumed first, and ConnectSocial follows it.
            // Otherwise social is connected now.
            if (ShouldOfferAccount)
            {
                accountOffered = true;
                OpenAccount(AccountScreen.Mode.LogIn);
            }
            else if (AccountClient.IsOfflineGuest && NetSession.HasServer && NetSession.OnlineAllowed(out _) && !GameSession.AutomatedRun)
                ResumeGuest();
            else
                ConnectSocial();
            // The three coroutines run side by side. Each waits for AnyPanelOpen to clear, so they
            // do not stack on top of whatever the account or launch path opened.
            StartCoroutine(AutoStartTutorial());
            StartCoroutine(ShowAfterwordOnOpen());
            StartCoroutine(ShowDailyOnOpen());
        }

        /// <summary>Opens the Daily Tasks once per run, after the menu settles and nothing else is in front.</summary>
        IEnumerator ShowDailyOnOpen()
        {
            // The two skipped frames let Start and the other coroutines finish before the timer
            // begins. With the default delays the tutorial check comes at about 0.6 s and this one
            // at about 0.8 s, so a first-launch tutorial opens first and this loop waits while it
            // is open.
            if (dailyShown || GameSession.AutomatedRun) yield break;
            yield return null;
            yield return null;
            float until = Time.unscaledTime + DailyAutoOpenDelay;
            while (Time.unscaledTime < until || AnyPanelOpen || (Tutorial && Tutorial.IsOpen))
            {
                // A session start ends the wait without setting dailyShown, so a later menu
                // instance tries again.
                if (IsStarting) yield break;
                yield return null;
            }
            // dailyShown is checked again after the wait. When a tutorial is still due, the method
            // also returns without marking, leaving the daily tasks for a later visit.
            if (dailyShown || ShouldAutoStartTutorial) yield break;
            // Marked before the all-done check, so a day whose tasks are finished does not keep
            // retrying.
            dailyShown = true;
            if (DailyTasks.AllDone) yield break;
            // Example: 2 done gives left = 1, so the text reads "1 task left today."
            int left = DailyTaskCount - DailyTasks.DoneCount;
            GameNotifications.Post(NotificationKind.DailyTasks, "Daily tasks",
                $"{left} task{(left == 1 ? "" : "s")} left today. Each pays 1 Gem.");
            OpenDaily();
        }

        #region Account

        /// <summary>
        /// True only once per run, outside automated runs and launch requests, with a reachable
        /// server, online play allowed, and a player who is neither logged in nor a guest.
        /// </summary>
        bool ShouldOfferAccount =>
            !accountOffered && !GameSession.AutomatedRun && !OnlinePanel.HasLaunchRequest && NetSession.HasServer
            && NetSession.OnlineAllowed(out _) && !AccountClient.LoggedIn && !AccountClient.IsGuest;

        /// <summary>Resumes a guest that was offline last time, taking over its name once the server answers.</summary>
        static async void ResumeGuest()
        {
            // The guest is resumed; an error only logs a message.
            string error = await AccountClient.ResumeGuestAsync();
            if (error != null)
            {
                Debug.Log("[ElteRel][Account] Guest still offline: " + error);
            }
            else
            {
                string name = AccountClient.Username;
                if (!string.IsNullOrEmpty(name))
                {
                    // Mutate is told whether anything changed: false when the stored display name
                    // already equals the account name, true after copying it over.
                    PlayerDataService.Mutate(d =>
                    {
                        if (d.displayName == name) return false;
                        d.displayName = name;
                        return true;
                    });
                }
            }
            // Runs on success and on failure; ConnectSocial checks LoggedIn itself.
            ConnectSocial();
        }

        public void OpenAccount(AccountScreen.Mode mode = AccountScreen.Mode.LogIn)
        {
            // Closed is subscribed only when the screen is created, so reopening does not add
            // ConnectSocial twice.
            if (!Account) { Account = AccountScreen.Create(transform); Account.Closed += ConnectSocial; }
            Account.Open(mode);
        }

        /// <summary>
        /// The social connection rides the same link as the game server, so it waits until the
        /// player is signed in.
        /// </summary>
        static void ConnectSocial()
        {
            // Every condition is needed: a logged-in account, a server, online play allowed, and a
            // run that is not automated.
            if (AccountClient.LoggedIn && NetSession.HasServer && NetSession.OnlineAllowed(out _) && !GameSession.AutomatedRun)
                SocialHub.GetOrCreate().ConnectAsync();
        }

        #endregion

        #region Tutorial

        /// <summary>Whether the tutorial has been offered in this run already.</summary>
        static bool tutorialOfferedThisRun;

        /// <summary>
        /// Runs as the runtime starts, before the first scene loads, so these statics begin each
        /// play session cleared. The daily and account flags and lastCard are not reset here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetTutorialRun()
        {
            tutorialOfferedThisRun = false;
            chosenStoryChapter = chosenWhileCurrent = "";
        }

        /// <summary>
        /// Lets the next AutoStartTutorial run again; the daily and account flags are left as they
        /// are.
        /// </summary>
        public static void SimulateFreshLaunch() { tutorialOfferedThisRun = false; }

        IEnumerator AutoStartTutorial()
        {
            // The flag is set before waiting, so even a start aborted by IsStarting counts as the
            // run's one offer.
            if (tutorialOfferedThisRun) yield break;
            tutorialOfferedThisRun = true;
            yield return null;
            yield return null;
            float until = Time.unscaledTime + TutorialAutoStartDelay;
            // Unlike the daily wait, this loop does not wait on the tutorial overlay; the final
            // check skips the start when the overlay is already open.
            while (Time.unscaledTime < until || AnyPanelOpen)
            {
                if (IsStarting) yield break;
                yield return null;
            }
            if (ShouldAutoStartTutorial && !(Tutorial && Tutorial.IsOpen))
                StartFirstLaunchTutorial();
        }

        /// <summary>Panels of this menu that sit in front of it.</summary>
        bool AnyPanelOpen =>
            (Account && Account.IsOpen) || (settingsPanel && settingsPanel.IsOpen) || (Friends && Friends.IsOpen)
            || (Daily && Daily.IsOpen) || (Inbox && Inbox.IsOpen) || (Guide && Guide.IsOpen)
            || (Shop && Shop.IsOpen) || (Leaderboard && Leaderboard.IsOpen) || (Online && Online.IsOpen)
            || (Difficulty && Difficulty.IsOpen) || IsMoreOpen || (FriendPicker && FriendPicker.IsOpen)
            || (Play && Play.IsOpen) || (Afterword && Afterword.IsOpen);

        /// <summary>
        /// Created once and parented to the menu's parent rather than the menu, so it sits beside
        /// the menu instead of inside it.
        /// </summary>
        TutorialOverlay EnsureTutorial()
        {
            if (!Tutorial)
            {
                Tutorial = TutorialOverlay.Create(this);
                Tutorial.transform.SetParent(transform.parent, false);
            }
            return Tutorial;
        }

        public void StartFirstLaunchTutorial()
        {
            // No tutorial is started once a session is starting.
            if (IsStarting) return;
            EnsureTutorial().StartFirstLaunch();
        }

        /// <summary>Opens the tutorial chooser, or its tour directly when asked.</summary>
        public void OpenTutorial(bool fullTour)
        {
            // fullTour skips the chooser and starts the tour with a null argument.
            if (IsStarting) return;
            var overlay = EnsureTutorial();
            if (fullTour)
            {
                overlay.StartTour(null);
                return;
            }
            overlay.OpenChooser();
        }

        void BuildTutorialButton()
        {
            // Skipped when it already exists, or when there is no Quit button with a parent to
            // place the row in.
            if (TutorialButton || !quitButton || !quitButton.transform.parent) return;
            var rowParent = quitButton.transform.parent;
            // Row height follows Quit's LayoutElement preferred height, or 56 when Quit has none.
            float h = quitButton.GetComponent<LayoutElement>() is var le && le ? le.preferredHeight : 56f;
            // The new row copies the parent list's spacing when it has a vertical layout group,
            // otherwise uses 10.
            var vActive = rowParent.GetComponent<VerticalLayoutGroup>();

            // A row that holds the new button next to Quit, in Quit's place.
            var row = new GameObject("Row4", typeof(RectTransform));
            row.layer = quitButton.gameObject.layer;
            row.transform.SetParent(rowParent, false);
            // Taking Quit's sibling index puts the row exactly where Quit was in the list.
            row.transform.SetSiblingIndex(quitButton.transform.GetSiblingIndex());
            var hg = row.AddComponent<HorizontalLayoutGroup>();
            hg.spacing = vActive ? vActive.spacing : 10f;
            hg.childControlWidth = hg.childControlHeight = true;
            hg.childForceExpandWidth = hg.childForceExpandHeight = true;
            var rle = row.AddComponent<LayoutElement>();
            rle.minHeight = rle.preferredHeight = h;

            // A copy of the Guide button (or Quit when there is none) with its own click handler.
            var proto = (guideButton ? guideButton : quitButton) as Component;
            // Cloned with worldPositionStays false, so it takes the row's layout instead of its
            // old position.
            var go = Object.Instantiate(proto.gameObject, row.transform, false);
            go.name = "TutorialButton";
            TutorialButton = go.GetComponent<Button>();
            // A new event drops any click handlers serialized on the prototype, so the copy only
            // opens the tutorial.
            TutorialButton.onClick = new Button.ButtonClickedEvent();
            TutorialButton.onClick.AddListener(() => OpenTutorial(false));
            UiKit.SetCaption(TutorialButton, "Tutorial");

            // Quit joins the same row, with a centred label to match.
            quitButton.transform.SetParent(row.transform, false);
            var qLabel = quitButton.GetComponentInChildren<Text>(true);
            var gLabel = proto.GetComponentInChildren<Text>(true);
            if (qLabel)
            {
                qLabel.alignment = TextAnchor.MiddleCenter;
                if (gLabel) qLabel.fontSize = gLabel.fontSize;
                // Zeroing the horizontal offsets makes the label span the whole button width, so
                // centring matches the copied button.
                qLabel.rectTransform.offsetMin = new Vector2(0, qLabel.rectTransform.offsetMin.y);
                qLabel.rectTransform.offsetMax = new Vector2(0, qLabel.rectTransform.offsetMax.y);
            }
        }

        #endregion

        #region Compact layout

        /// <summary>
        /// Also marks the compact layout as built; BuildCompactLayout returns at once when it is
        /// set.
        /// </summary>
        public Button MoreButton { get; private set; }
        public GameObject MorePanel { get; private set; }
        public bool IsMoreOpen => MorePanel && MorePanel.activeSelf;

        /// <summary>
        /// Restyles the legacy menu: the title shrinks to the compact scale, the buttons move into the
        /// carousel's bottom bar or the More overlay, and the old rows are hidden. Idempotent.
        /// </summary>
        void BuildCompactLayout()
        {
            // The guard makes a second call do nothing.
            if (MoreButton) return;
            if (!playButton || !playButton.transform.parent) return;
            // row is the legacy vertical list that holds the Play button; canvasRow is the column
            // that holds that list and the title.
            var row = (RectTransform)playButton.transform.parent;
            var canvasRow = row.parent as RectTransform;

            if (canvasRow)
            {
                // The column becomes a full-height strip 560 units wide, starting 110 units from
                // the left edge.
                UiKit.Anchor(canvasRow, new Vector2(0, 0), new Vector2(0, 1), new Vector2(110f, 0f), new Vector2(670f, 0f));
                // Children are found by name, and any that are missing are skipped.
                var rule = canvasRow.Find("Eyebrow") as RectTransform;
                if (rule) UiKit.Anchor(rule, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(4f, -84f), new Vector2(0f, -50f));
                var title = canvasRow.Find("Title") ? canvasRow.Find("Title").GetComponent<Text>() : null;
                if (title)
                {
                    title.fontSize = 96;
                    UiKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -206f), new Vector2(0f, -84f));
                }
                var tagline = canvasRow.Find("Rule") as RectTransform;
                if (tagline) tagline.gameObject.SetActive(false);
                var footerOld = canvasRow.Find("Footer");
                if (footerOld) footerOld.gameObject.SetActive(false);
            }

            // Legacy rows are collected before RowOnline and RowMain are created. The new rows
            // also start with "Row", but only the earlier ones are hidden at the end.
            var rows = new List<GameObject>();
            foreach (Transform child in row)
                if (child.name.StartsWith("Row")) rows.Add(child.gameObject);

            // The new row takes the Online button's place in the list before the button moves into
            // it.
            var onlineRow = MenuRow("RowOnline", row);
            if (onlineButton)
            {
                onlineRow.transform.SetSiblingIndex(onlineButton.transform.GetSiblingIndex());
                onlineButton.transform.SetParent(onlineRow.transform, false);
            }
            if (FriendsButton) FriendsButton.transform.SetParent(onlineRow.transform, false);
            var mainRow = MenuRow("RowMain", row);
            if (practiceButton) practiceButton.transform.SetParent(mainRow.transform, false);
            if (shopButton) shopButton.transform.SetParent(mainRow.transform, false);
            // More is created inside the list; BuildCarousel later moves it, with Friends and
            // Shop, into the bottom bar.
            MoreButton = UiKit.Button("MoreButton", row, "More", ToggleMore, UiKit.ButtonStyle.Plate, 28, 76f);
            var list = row.GetComponent<VerticalLayoutGroup>();
            if (list) list.spacing = 14f;

            // Size and font step down: Play at 104, Online and Practice at 84, the others at 76.
            BigButton(playButton, 104f, 40, UiTheme.PlayIcon, UiTheme.Variant.Felt);
            if (onlineButton && NetSession.OnlineAllowed(out _)) UiKit.SetCaption(onlineButton, "Online");
            BigButton(onlineButton, 84f, 30, UiTheme.GlobeIcon, UiTheme.Variant.Leather);
            // Hidden because the Quick, Ranked and Code cards open the online panel instead.
            if (onlineButton) onlineButton.gameObject.SetActive(false);
            BigButton(FriendsButton, 76f, 26, UiTheme.FriendsIcon, UiTheme.Variant.Leather);
            BigButton(practiceButton, 84f, 30, UiTheme.BallIcon, UiTheme.Variant.Leather);
            BigButton(shopButton, 76f, 26, UiTheme.BagIcon, UiTheme.Variant.Leather);
            BigButton(MoreButton, 76f, 26, UiTheme.DotsIcon, UiTheme.Variant.Leather);

            // BuildCarousel hides the whole list, so RowOnline, RowMain and the Online button
            // inside them stop showing too.
            BuildCarousel(row);

            // The More overlay: the remaining buttons in a two-column grid, the site links and Back.
            var shade = UiKit.Panel("MorePanel", transform, new Color(0f, 0f, 0f, 0.55f), 0, true);
            MorePanel = shade.gameObject;
            UiKit.Stretch(shade.rectTransform, 0f);
            var card = UiKit.CardPanel("Card", shade.transform);
            UiKit.FitToScreen(card.rectTransform, 20f);
            // The card is 940 × 660, centred.
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-470f, -330f), new Vector2(470f, 330f));
            UiKit.Anchor(UiKit.Heading("Title", card.transform, "More", 52, TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -96f), new Vector2(0f, -20f));
            var gridRect = UiKit.Rect("Grid", card.transform);
            UiKit.Anchor(gridRect, Vector2.zero, Vector2.one, new Vector2(36f, 120f), new Vector2(-36f, -110f));
            var grid = gridRect.gameObject.AddComponent<GridLayoutGroup>();
            // With 36 units of inset each side the grid area is 940 − 72 = 868 wide, exactly two
            // 424-wide cells plus one 20-wide gap. Six entries fill three rows: 3 × 104 + 2 × 20 =
            // 352 of the 430 units of height.
            grid.cellSize = new Vector2(424f, 104f);
            grid.spacing = new Vector2(20f, 20f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 2;
            grid.childAlignment = TextAnchor.UpperCenter;
            foreach (var (button, icon) in new (Button, Texture2D)[]
            {
                (labButton, UiTheme.FlaskIcon), (guideButton, UiTheme.BookIcon), (leaderboardButton, UiTheme.TrophyIcon),
                (settingsButton, UiTheme.GearIcon), (TutorialButton, UiTheme.HelpIcon), (quitButton, UiTheme.PowerIcon),
            })
            {
                // Missing buttons are skipped, such as TutorialButton when it was never built.
                if (!button) continue;
                button.transform.SetParent(gridRect, false);
                BigButton(button, 104f, 30, icon, button == quitButton ? UiTheme.Variant.Oxblood : UiTheme.Variant.Leather);
                // Added after the button's own handler, so the panel it opens appears first and
                // the More overlay then closes; Quit keeps the overlay untouched.
                if (button != quitButton) button.onClick.AddListener(CloseMore);
            }
            UiKit.Anchor(SiteLinks.Row(card.transform, 20, TextAnchor.MiddleCenter),
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(36f, 112f), new Vector2(-36f, 152f));
            var back = UiKit.Button("Back", card.transform, "←  Back", CloseMore, UiKit.ButtonStyle.Ghost, 28, 76f);
            UiKit.Anchor((RectTransform)back.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-170f, 28f), new Vector2(170f, 100f));

            // Legacy rows are hidden only after their buttons have been moved out.
            foreach (var old in rows) old.SetActive(false);
            // The overlay starts closed; ToggleMore and CloseMore drive it.
            MorePanel.SetActive(false);

            if (DailyButton)
            {
                // Moved left of its first spot and widened to 280 units to fit the icon and
                // caption.
                UiKit.Anchor((RectTransform)DailyButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-724f, -112f), new Vector2(-444f, -40f));
                UiTheme.Style(DailyButton, "Daily Tasks", UiTheme.TasksIcon, UiTheme.Variant.Leather, 24);
                // The badge becomes the button's last child, so it renders over the button's other
                // children.
                dailyBadge.transform.parent.SetAsLastSibling();
            }
            if (BellButton)
            {
                UiKit.Anchor((RectTransform)BellButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-820f, -112f), new Vector2(-748f, -40f));
                // The bell keeps the rectangle it was built with, and its badge is moved to the
                // last child.
                bellBadge.transform.parent.SetAsLastSibling();
            }
        }

        /// <summary>A horizontal row of buttons inside the legacy vertical list.</summary>
        static GameObject MenuRow(string name, Transform list)
        {
            // The row takes the list's layer so it renders with the list.
            var row = new GameObject(name, typeof(RectTransform)) { layer = list.gameObject.layer };
            row.transform.SetParent(list, false);
            var hg = row.AddComponent<HorizontalLayoutGroup>();
            hg.spacing = 14f;
            hg.childControlWidth = hg.childControlHeight = true;
            hg.childForceExpandWidth = hg.childForceExpandHeight = true;
            // Every row is 84 units high.
            UiKit.Size(row.GetComponent<RectTransform>(), 84f);
            return row;
        }

        /// <summary>Sizes a button and restyles it with an icon, keeping its caption.</summary>
        static void BigButton(Button b, float height, int fontSize, Texture2D icon = null, UiTheme.Variant variant = UiTheme.Variant.Leather)
        {
            // Missing buttons are ignored, so callers pass optional buttons without checks.
            if (!b) return;
            UiKit.Size(b, height);
            var label = b.GetComponentInChildren<Text>(true);
            // The caption is read from the existing label, so restyling keeps it; with no label it
            // becomes empty.
            UiTheme.Style(b, label ? label.text : "", icon, variant, fontSize);
        }

        public void ToggleMore()
        {
            // Does nothing once a session is starting or before the layout is built.
            if (IsStarting || !MorePanel) return;
            MorePanel.SetActive(!MorePanel.activeSelf);
            // On opening, the overlay is moved to the last sibling so it covers panels created
            // after it.
            if (MorePanel.activeSelf) MorePanel.transform.SetAsLastSibling();
        }
        /// <summary>
        /// Only hides the overlay; nothing is rebuilt.
        /// </summary>
        public void CloseMore() { if (MorePanel) MorePanel.SetActive(false); }

        #endregion

        #region Modes carousel

        /// <summary>The menu reads top to bottom as logo, cards, guidance, actions, site links.</summary>
        void BuildCarousel(RectTransform list)
        {
            // The card area is a full-width band from 214 to 650 units below the top: 436 units
            // high.
            var area = UiKit.Rect("Modes", transform);
            UiKit.Anchor(area, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0f, -650f), new Vector2(0f, -214f));
            // Placed just after the legacy column in sibling order, or first when the list has no
            // parent.
            area.SetSiblingIndex(list.parent ? list.parent.GetSiblingIndex() + 1 : 0);

            // The card list comes from Modes(), so card order is fixed there.
            Carousel = ModeCarousel.Create(area, Modes());
            // Keys only steer the carousel while nothing is open in front of it.
            Carousel.KeysBlocked = () => AnyPanelOpen || (Story && Story.IsOpen) || (Tutorial && Tutorial.IsOpen)
                || (Profile && Profile.IsOpen) || (RankedLeaderboard && RankedLeaderboard.IsOpen);
            // Settling stores the card's Id in the static lastCard and shows its Hint in the
            // bubble.
            Carousel.Settled += i =>
            {
                lastCard = Carousel.Modes[i].Id;
                if (GuideText) GuideText.text = Carousel.Modes[i].Hint;
            };
            // On first open lastCard is empty. A result below zero is clamped to 0, so the menu
            // starts on the first card, Play with Friends.
            int start = Mathf.Max(0, Carousel.IndexOf(lastCard));
            Carousel.SelectInstant(start);

            // Guidance: Mr. Pool with a speech bubble.
            var guide = UiKit.Rect("Guide", transform);
            // The guide strip is 1040 × 64, from 150 to 214 above the bottom centre; these are the
            // GuideMin and GuideMax defaults.
            UiKit.Anchor(guide, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-520f, 150f), new Vector2(520f, 214f));
            var face = PfpView.Create(guide, "char:mrpool:casual", "Mr Pool", 60f);
            face.anchorMax = face.anchorMin = new Vector2(0f, 0.5f);
            face.anchoredPosition = new Vector2(34f, 0f);
            var bubble = UiKit.Panel("Bubble", guide, new Color(0.97f, 0.94f, 0.86f, 0.95f), 16);
            // The bubble takes no raycasts, so taps pass through to whatever is behind it.
            bubble.raycastTarget = false;
            UiKit.Anchor(bubble.rectTransform, Vector2.zero, Vector2.one, new Vector2(78f, 6f), new Vector2(0f, -6f));
            // Starts with the hint of the selected card; later hints come from the Settled
            // handler.
            GuideText = UiKit.Label("Line", bubble.transform, Carousel.Modes[start].Hint, 21, TextAnchor.MiddleLeft,
                new Color(0.12f, 0.10f, 0.08f), FontStyle.Bold);
            GuideText.raycastTarget = false;
            GuideText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Best fit shrinks long hints from 21 down to 14 instead of clipping them.
            GuideText.resizeTextForBestFit = true;
            GuideText.resizeTextMinSize = 14;
            GuideText.resizeTextMaxSize = 21;
            UiKit.Stretch(GuideText.rectTransform, 12f);

            // Actions in one row: the existing buttons are moved rather than rebuilt, so their click
            // handlers and badges stay the ones that already exist.
            var bottom = UiKit.Rect("BottomBar", transform);
            // The bar is 960 × 76, from 54 to 130 above the bottom centre; these are the BarMin
            // and BarMax defaults.
            UiKit.Anchor(bottom, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-480f, 54f), new Vector2(480f, 130f));
            var grid = bottom.gameObject.AddComponent<HorizontalLayoutGroup>();
            grid.spacing = 18f;
            grid.childControlWidth = grid.childControlHeight = true;
            grid.childForceExpandWidth = grid.childForceExpandHeight = true;
            // A null button is skipped; the layout group then sizes the rest evenly across the
            // bar.
            foreach (var b in new[] { FriendsButton, shopButton, MoreButton })
                if (b) b.transform.SetParent(bottom, false);

            // The carousel replaces the play/practice buttons and the old list.
            if (playButton) playButton.gameObject.SetActive(false);
            if (practiceButton) practiceButton.gameObject.SetActive(false);
            // Hiding the list also hides the rows and the Online button that BuildCompactLayout
            // left in it.
            list.gameObject.SetActive(false);

            var links = SiteLinks.Row(transform, 18, TextAnchor.MiddleCenter);
            // The links use the LinksMin and LinksMax defaults, 10 to 46 above the bottom centre.
            UiKit.Anchor(links, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-400f, 10f), new Vector2(400f, 46f));

            // The rects are stored before the first ApplyBannerLayout, which returns early while
            // barRect is null.
            guideRect = guide;
            barRect = bottom;
            linksRect = links;
            ApplyBannerLayout();
        }

        /// <summary>The cards of the carousel, with the short guidance each one speaks.</summary>
        List<ModeCarousel.Mode> Modes()
        {
            // Mr. Pool and the story cast are read from the current story catalog.
            var story = StoryCatalog.Current;
            var mrPool = story.Character("mrpool");

            var cards = new List<ModeCarousel.Mode>();
            // Card order sets the carousel index; lastCard restores a card by Id, not by position.
            cards.Add(new ModeCarousel.Mode {
                Id = "friends", Title = "Play with Friends", Tag = "Invite a friend, or play Mr. Pool",
                Hint = "Pick a friend who's online and they get your invitation. I'm always free, too.",
                Icon = UiTheme.FriendsIcon,
                Open = OpenFriendPicker,
                Status = FriendsOnlineStatus,
            });
            // The Art callback draws Mr. Pool's face through Faces.
            cards.Add(new ModeCarousel.Mode {
                Id = "mrpool", Title = "Play with Mr. Pool", Tag = "Easy, Normal or Hard",
                Hint = "A game against me, any time. Choose how hard I play; wins pay Gold.",
                Art = area => Faces(area, mrPool),
                Open = OpenPlayWithBot,
            });
            // The Story card shows every character in the catalog, one face each.
            cards.Add(new ModeCarousel.Mode {
                Id = "story", Title = "Story Mode", Tag = "Beat the characters, win their cues",
                Hint = "Six levels against each character. Beat them to win their cue and pictures.",
                Art = area => Faces(area, story.characters.ToArray()),
                Open = OpenStory,
                Status = StoryStatus,
            });
            // Quick and Ranked need online play and a game server; the card says why when they are blocked.
            cards.Add(new ModeCarousel.Mode {
                Id = "quick", Title = "Quick Match", Tag = "A random opponent, now",
                Hint = "Someone from anywhere in the world. A good warm-up.",
                Icon = UiTheme.GlobeIcon,
                Blocked = () => OnlineBlockedReason() is { } why ? why : (NetSession.HasServer ? null : "No game server"),
                Open = () => { OpenOnline(); if (Online) Online.QuickMatch(); },
            });
            // Blocked reports the online reason first, then "No game server" when there is none,
            // and null when the card can be used.
            cards.Add(new ModeCarousel.Mode {
                Id = "ranked", Title = "Ranked Match", Tag = "Climb the ranks",
                Hint = "Rated by Elo: win to climb from Bronze to Diamond. Log in to play.",
                Icon = UiTheme.TrophyIcon,
                Blocked = () => OnlineBlockedReason() is { } why ? why : (NetSession.HasServer ? null : "No game server"),
                Open = () => { OpenOnline(); if (Online) Online.ToggleRanked(); },
            });
            // Practice and Lab have no Blocked check; both start at once and set IsStarting.
            cards.Add(new ModeCarousel.Mode {
                Id = "practice", Title = "Practice", Tag = "A free table, no rules",
                Hint = "Try any shot you like, with any cue from the Practice Locker.",
                Icon = UiTheme.BallIcon,
                Open = PlayPractice,
            });
            cards.Add(new ModeCarousel.Mode {
                Id = "lab", Title = "ElteRel Labs", Tag = "Play with the physics",
                Hint = "Change the physics on a private table. Real matches never change.",
                Icon = UiTheme.FlaskIcon,
                Open = OpenLab,
            });
            // Minor is set only on this card.
            cards.Add(new ModeCarousel.Mode {
                Id = "code", Title = "Play with Code", Tag = "Host or join with a code", Minor = true,
                Hint = "Host a game and share its code, or type a friend's code.",
                Icon = UiTheme.HashIcon,
                // Hosting does not need the game server, only online play being allowed.
                Blocked = OnlineBlockedReason,
                Open = OpenOnline,
            });
            // Eight cards in all; the Quick card between Story and Ranked uses the same Blocked
            // test as Ranked.
            return cards;
        }

        /// <summary>The faces of a card's cast, centred in a row.</summary>
        static void Faces(RectTransform area, params StoryCharacter[] cast)
        {
            // The size ramps down with the cast; the centres step by the size plus a fixed gap.
            int n = 0;
            // Only non-null characters count, so null entries take no slot.
            foreach (var c in cast) if (c != null) n++;
            // One face is 120. Two give min(96, 200) = 96, five give 80, eight give 50. With none
            // the loop draws nothing.
            float size = n <= 1 ? 120f : Mathf.Min(96f, 400f / n);
            const float gap = 8f;
            // The first centre sits so the row is centred. With n = 3 and size 96 it starts at
            // −104, giving centres at −104, 0 and 104.
            float x = -(n - 1) * (size + gap) * 0.5f;
            foreach (var c in cast)
            {
                if (c == null) continue;
                var face = PfpView.Create(area, "char:" + c.id + ":casual", c.displayName, size);
                face.anchorMax = face.anchorMin = new Vector2(0.5f, 0.5f);
                face.anchoredPosition = new Vector2(x, 0f);
                x += size + gap;
            }
        }

        /// <summary>Status line of the Friends card: how many friends are online besides Mr. Pool.</summary>
        string FriendsOnlineStatus()
        {
            // Without a ready hub only Mr. Pool is reported.
            var hub = SocialHub.Instance;
            if (!hub || hub.State != SocialState.Ready) return "● Mr. Pool is online";
            int online = 0;
            foreach (var r in hub.Of(RelationKind.Friend))
                if (r.Status == FriendStatus.Online || r.Status == FriendStatus.InMatch) online++;
            // Example: 2 online friends give "● Mr. Pool + 2 friends online".
            return online > 0 ? $"● Mr. Pool + {online} friend{(online == 1 ? "" : "s")} online" : "● Mr. Pool is online";
        }

        /// <summary>Status line of the Story card: the levels cleared, or what is waiting.</summary>
        static string StoryStatus()
        {
            // Story progress stays hidden until the tutorial is done.
            var chapters = StoryCatalog.Current.chapters;
            if (!StoryProgress.TutorialDone) return "After the tutorial";
            int cleared = 0, total = 0;
            // Cleared levels and total levels are summed over all chapters. Example: 4 cleared out
            // of three 6-level chapters gives "4 / 18 cleared"; no cleared levels gives "NEW".
            foreach (var ch in chapters) { cleared += StoryProgress.ClearedCount(ch); total += ch.levels.Count; }
            return cleared > 0 ? $"{cleared} / {total} cleared" : "NEW";
        }

        /// <summary>Friends to invite, or Mr. Pool; both are one tap away.</summary>
        public void OpenFriendPicker()
        {
            // No picker is opened once a session is starting; the picker is created once, with
            // this menu.
            if (IsStarting) return;
            if (!FriendPicker) FriendPicker = ElteRel.UI.FriendPicker.Create(transform, this);
            FriendPicker.Open();
        }

        /// <summary>The Mr. Pool card's Start: the difficulty choice last used, no panel in between.</summary>
        public void PlayWithMrPoolNow() => PlayWithBot(GameSession.SelectedDifficulty);

        /// <summary>Why online play is not allowed, or null when it is.</summary>
        internal static string OnlineBlockedReason()
        {
            // The reason text comes from NetSession's out parameter.
            if (!NetSession.OnlineAllowed(out var reason)) return reason;
            return null;
        }

        #endregion

        #region Banner layout

        /// <summary>Last canvas size, ad density and screen height the layout was built for.</summary>
        Vector4 appliedLayoutKey = new Vector4(-1, -1, -1, -1);

        /// <summary>
        /// The screen safe area is compared beside appliedLayoutKey. That key starts at −1 values
        /// no real canvas matches, so the first call always applies a layout.
        /// </summary>
        Rect appliedSafeArea;

        /// <summary>Where the bottom bar, guide and links currently sit, for tests.</summary>
        public BannerLayout CurrentBannerLayout { get; private set; }

        /// <summary>
        /// The offsets of the bottom bar, site links and guide for a given banner. Pure;
        /// <see cref="ApplyBannerLayout"/> only feeds it the live state.
        /// </summary>
        public struct BannerLayout
        {
            /// <summary>
            /// None or Above.
            /// </summary>
            public BannerLayoutMode Mode;
            /// <summary>
            /// Offsets in canvas units from the bottom-centre anchors that the bar, links and guide
            /// use.
            /// </summary>
            public Vector2 BarMin, BarMax, LinksMin, LinksMax, GuideMin, GuideMax;
            /// <summary>False when the lifted guide would land on the carousel card, or the links under the banner.</summary>
            public bool ShowGuide, ShowLinks;
        }

        /// <summary>
        /// The layout has only two cases: no banner, or a banner with the bar and guide lifted
        /// above it.
        /// </summary>
        public enum BannerLayoutMode
        {
            /// <summary>No visible banner: the designed layout, untouched.</summary>
            None,
            /// <summary>The bottom bar and guide are lifted above the banner.</summary>
            Above,
        }

        /// <summary>The default offsets, the designed layout with no banner.</summary>
        public static readonly Vector2 GuideMin = new Vector2(-520f, 150f);
        /// <summary>
        /// The same numbers BuildCarousel anchors with, kept here so the banner math starts from
        /// the designed positions.
        /// </summary>
        public static readonly Vector2 GuideMax = new Vector2(520f, 214f);
        public static readonly Vector2 BarMin = new Vector2(-480f, 54f);
        public static readonly Vector2 BarMax = new Vector2(480f, 130f);
        public static readonly Vector2 LinksMin = new Vector2(-400f, 10f);
        public static readonly Vector2 LinksMax = new Vector2(400f, 46f);

        /// <summary>
        /// Example: BarMin and BarMax give a Rect from −480 to 480 in x and 54 to 130 in y.
        /// </summary>
        public static Rect OffsetsRect(Vector2 min, Vector2 max) => Rect.MinMaxRect(min.x, min.y, max.x, max.y);

        /// <summary>
        /// The designed layout, or with a banner showing: the links hidden and the bar and guide
        /// lifted to clear it. The guide is dropped when the lift would put it on the carousel card.
        /// </summary>
        public static BannerLayout ComputeBannerLayout(Rect banner, float clearance, float cardBottom)
        {
            // The starting value is the designed layout, returned untouched when there is no
            // banner.
            var result = new BannerLayout
            {
                Mode = BannerLayoutMode.None,
                BarMin = BarMin, BarMax = BarMax,
                LinksMin = LinksMin, LinksMax = LinksMax,
                GuideMin = GuideMin, GuideMax = GuideMax,
                ShowGuide = true, ShowLinks = true,
            };
            // A banner with no width or no height counts as no banner.
            if (banner.width <= 0f || banner.height <= 0f) return result;

            result.Mode = BannerLayoutMode.Above;
            // Any visible banner hides the links, even when no lift is needed.
            result.ShowLinks = false;
            // The bar's bottom must sit above the banner top plus clearance plus one unit.
            // Example: banner top 50 and clearance 10 give max(0, 50 + 10 + 1 − 54) = 7, so the
            // bar moves to 61..137 and the guide to 157..221.
            float lift = Mathf.Max(0f, banner.yMax + clearance + 1f - BarMin.y);
            result.BarMin = BarMin + new Vector2(0f, lift);
            result.BarMax = BarMax + new Vector2(0f, lift);
            result.GuideMin = GuideMin + new Vector2(0f, lift);
            result.GuideMax = GuideMax + new Vector2(0f, lift);
            // Example: a 1080-high canvas gives a card bottom of 1080 − 650 + 239.8 − 170 = 499.8.
            // The guide stays while 214 + lift ≤ 491.8, which is a lift of up to 277.8.
            result.ShowGuide = result.GuideMax.y <= cardBottom - GuideCardGap;
            return result;
        }

        /// <summary>Bottom of the carousel card in canvas units, measured from the bottom of the canvas.</summary>
        public static float CarouselCardBottom(float canvasHeight) => canvasHeight - 650f + 239.8f - 170f;

        /// <summary>Space kept between the guide and the carousel card.</summary>
        public const float GuideCardGap = 8f;

        /// <summary>
        /// Re-anchors the bottom bar, guide and site links around the banner, recomputed only when one
        /// of the inputs changes.
        /// </summary>
        void ApplyBannerLayout()
        {
            // Nothing to place until BuildCarousel has stored the rects.
            if (!barRect) return;
            var canvasRect = (RectTransform)transform;
            float cw = canvasRect.rect.width, ch = canvasRect.rect.height;
            var safe = Screen.safeArea;
            // Density counts only when a banner is possible, so density changes without a possible
            // banner do not trigger a new layout.
            var key = new Vector4(cw, ch,
                AdManager.BannerPossible ? AdManager.Density : 0f, Screen.height);
            // The layout is redone only when canvas size, density, screen height or safe area
            // change; every other frame returns here.
            if (key == appliedLayoutKey && safe == appliedSafeArea) return;
            appliedLayoutKey = key;
            appliedSafeArea = safe;
            // Device pixels to canvas units.
            float toCanvas = Screen.height > 0 ? ch / Screen.height : 1f;
            var banner = AdManager.BannerScreenRect;
            // The banner's pixels are scaled and its x shifted by half the canvas width, so it
            // lines up with bottom-centre anchors. Example: at 0.5 on a 1920-wide canvas, x = 800
            // px gives 400 − 960 = −560.
            var bannerCanvas = banner.width > 0f
                ? new Rect(banner.x * toCanvas - cw * 0.5f, banner.y * toCanvas,
                           banner.width * toCanvas, banner.height * toCanvas)
                : Rect.zero;
            // Clearance is converted from pixels with the same factor as the banner.
            var layout = ComputeBannerLayout(bannerCanvas, AdManager.BannerClearancePixels * toCanvas, CarouselCardBottom(ch));
            CurrentBannerLayout = layout;
            // The bar always moves; the links and guide also switch on or off with ShowLinks and
            // ShowGuide.
            barRect.offsetMin = layout.BarMin;
            barRect.offsetMax = layout.BarMax;
            if (linksRect)
            {
                linksRect.offsetMin = layout.LinksMin;
                linksRect.offsetMax = layout.LinksMax;
                linksRect.gameObject.SetActive(layout.ShowLinks);
            }
            if (guideRect)
            {
                guideRect.offsetMin = layout.GuideMin;
                guideRect.offsetMax = layout.GuideMax;
                guideRect.gameObject.SetActive(layout.ShowGuide);
            }

            // The preview needs both a preview density and a banner rectangle.
            if (AdManager.PreviewDensity > 0f && bannerCanvas.width > 0f)
            {
                if (!bannerPreview)
                {
                    bannerPreview = UiKit.Panel("BannerPreview", transform,
                        new Color(0.85f, 0.85f, 0.85f, 0.92f));
                    bannerPreview.raycastTarget = false;
                    var label = UiKit.Label("Text", bannerPreview.transform, "Test Ad 320x50",
                        18, TextAnchor.MiddleCenter, new Color(0.2f, 0.2f, 0.2f), FontStyle.Bold);
                    label.raycastTarget = false;
                    UiKit.Stretch(label.rectTransform);
                }
                var r = bannerPreview.rectTransform;
                // Bottom-centre anchors let the banner's canvas rect be used directly as offsets.
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0f);
                bannerPreview.rectTransform.offsetMin = new Vector2(bannerCanvas.xMin, bannerCanvas.yMin);
                bannerPreview.rectTransform.offsetMax = new Vector2(bannerCanvas.xMax, bannerCanvas.yMax);
                // The preview is drawn over every other child of the menu.
                bannerPreview.transform.SetAsLastSibling();
            }
            else if (bannerPreview) bannerPreview.gameObject.SetActive(false);
        }

        /// <summary>The banner is wanted while the menu shows and nothing full-screen is in front of it.</summary>
        bool BannerFits
        {
            get
            {
                // Before the carousel is built the banner is not wanted.
                if (!barRect) return false;
                // Any open panel, a starting session, or the tutorial, story, profile or ranked
                // leaderboard in front means no banner.
                return !AnyPanelOpen && !IsStarting && !(Tutorial && Tutorial.IsOpen) && !(Story && Story.IsOpen)
                    && !(Profile && Profile.IsOpen) && !(RankedLeaderboard && RankedLeaderboard.IsOpen);
            }
        }

        #endregion

        #region Top bar buttons

        public void OpenInbox()
        {
            // Created once, then reused on every open.
            if (IsStarting) return;
            if (!Inbox) Inbox = NotificationsPanel.Create(transform);
            Inbox.Open();
        }

        /// <summary>Bell for the notifications inbox; its badge counts unread entries, refreshed in LateUpdate.</summary>
        void BuildBellButton()
        {
            if (BellButton) return;
            // Top right, 748 to 820 units in from the right edge; BuildCompactLayout anchors it to
            // the same place.
            BellButton = UiTheme.Button("BellButton", transform, "", UiTheme.BellIcon, OpenInbox, UiTheme.Variant.Leather, 30, 72f);
            UiKit.Anchor((RectTransform)BellButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-820f, -112f), new Vector2(-748f, -40f));
            // The red badge hangs over the top-right corner of the bell.
            var badge = UiKit.Panel("Badge", BellButton.transform, UiKit.Danger, 13);
            UiKit.Anchor(badge.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-22f, -14f), new Vector2(14f, 16f));
            bellBadge = UiKit.Label("Count", badge.transform, "", 16, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold);
            UiKit.Stretch(bellBadge.rectTransform, 0f);
            // Hidden until LateUpdate finds unread notifications.
            badge.gameObject.SetActive(false);
        }

        void BuildFriendsButton()
        {
            if (FriendsButton) return;
            // Built as a top-bar plate; BuildCompactLayout and BuildCarousel then move it into the
            // bottom bar, whose layout group sizes it.
            FriendsButton = UiKit.Button("FriendsButton", transform, "Friends", OpenFriends, UiKit.ButtonStyle.Plate, 22, 54f);
            UiKit.Anchor((RectTransform)FriendsButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-640f, -98f), new Vector2(-440f, -44f));
            var badge = UiKit.Panel("Badge", FriendsButton.transform, UiKit.Danger, 13);
            UiKit.Anchor(badge.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-22f, -14f), new Vector2(14f, 16f));
            friendsBadge = UiKit.Label("Count", badge.transform, "", 16, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold);
            UiKit.Stretch(friendsBadge.rectTransform, 0f);
            // Hidden until LateUpdate sees a badge count above zero.
            badge.gameObject.SetActive(false);
        }

        public void OpenDaily()
        {
            // Created on first open; ShowDailyOnOpen also opens it through here.
            if (IsStarting) return;
            if (!Daily) Daily = DailyTasksPanel.Create(transform);
            Daily.Open();
        }

        void BuildDailyButton()
        {
            if (DailyButton) return;
            DailyButton = UiKit.Button("DailyButton", transform, "Daily Tasks", OpenDaily, UiKit.ButtonStyle.Plate, 22, 54f);
            UiKit.Anchor((RectTransform)DailyButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-700f, -98f), new Vector2(-440f, -44f));
            // The progress badge is wider than the others (offset −40) to fit text such as "2/3".
            var badge = UiKit.Panel("Badge", DailyButton.transform, UiKit.Primary, 13);
            UiKit.Anchor(badge.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-40f, -14f), new Vector2(14f, 16f));
            dailyBadge = UiKit.Label("Progress", badge.transform, "", 16, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold);
            UiKit.Stretch(dailyBadge.rectTransform, 0f);
        }

        #endregion

        #region Rewarded ad

        /// <summary>Caption the reward button shows now, so it is only set when it changes.</summary>
        string rewardCaption = "";

        void BuildRewardAdButton()
        {
            // Skipped when ads are unsupported or rewarded ads are unavailable; RewardAdButton
            // then stays null and RefreshRewardAdButton returns at once.
            if (RewardAdButton || !AdManager.Supported || !AdsConfig.RewardedAvailable) return;
            RewardAdButton = UiKit.Button("RewardAdButton", transform, "", WatchRewardAd, UiKit.ButtonStyle.Plate, 20, 52f);
            UiKit.Anchor((RectTransform)RewardAdButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-420f, -166f), new Vector2(-40f, -110f));
            // The button is styled with the play icon and an empty caption; RefreshRewardAdButton
            // sets the caption.
            UiTheme.Style(RewardAdButton, "", UiTheme.PlayIcon, UiTheme.Variant.Felt, 20);
            RefreshRewardAdButton();
        }

        void WatchRewardAd()
        {
            // Nothing is shown while a session is starting or no ad is ready.
            if (IsStarting || !AdManager.RewardedReady) return;
            AdManager.ShowRewarded(watched =>
            {
                // The callback can arrive after the menu is destroyed; the Unity null check on
                // this stops it touching a dead object.
                if (!this || !watched) return;
                // Starts the 2.5 s window in which the button reads "+500 Gold!".
                rewardThanksUntil = Time.unscaledTime + 2.5f;
                GameNotifications.Post(NotificationKind.Reward, $"+{RewardGold} Gold", "Thanks for watching the ad.");
            });
            // The button is updated right away rather than waiting for the next LateUpdate.
            RefreshRewardAdButton();
        }

        /// <summary>
        /// Runs every frame from LateUpdate.
        /// </summary>
        void RefreshRewardAdButton()
        {
            if (!RewardAdButton) return;
            bool ready = AdManager.RewardedReady;
            // The thank-you window wins; then a ready ad; otherwise "Loading ad…".
            string caption = Time.unscaledTime < rewardThanksUntil ? $"+{RewardGold} Gold!"
                : ready ? $"Watch an ad: +{RewardGold} Gold" : "Loading ad…";
            // The caption is set only when it changes, so the label is not rewritten each frame.
            if (caption != rewardCaption)
            {
                rewardCaption = caption;
                UiKit.SetCaption(RewardAdButton, caption);
            }
            // Interactivity follows readiness alone, also during the thank-you window.
            if (RewardAdButton.interactable != ready) RewardAdButton.interactable = ready;
        }

        #endregion

        #region Frame updates

        static void Hook(Button button, UnityAction action)
        {
            // Unassigned buttons are skipped, so scenes may leave any of them empty.
            if (button) button.onClick.AddListener(action);
        }

        /// <summary>Escape closes the panel in front, in order, before closing the More overlay.</summary>
        void Update()
        {
            // Only one action runs per Escape press.
            if (!PointerInput.EscapePressedThisFrame()) return;
            // While the tutorial is open Escape closes nothing here.
            if (Tutorial && Tutorial.IsOpen) return;
            // The first open panel in this order closes. The friend picker, Play panel, afterword,
            // story, profile and ranked leaderboard are not in this chain.
            if (Account && Account.IsOpen) { Account.Close(); return; }
            if (settingsPanel && settingsPanel.IsOpen) { settingsPanel.Hide(); return; }
            if (Friends && Friends.IsOpen) { Friends.Close(); return; }
            if (Daily && Daily.IsOpen) { Daily.Close(); return; }
            if (Inbox && Inbox.IsOpen) { Inbox.Close(); return; }
            if (Guide && Guide.IsOpen) { Guide.Close(); return; }
            if (Shop && Shop.IsOpen) { Shop.Close(); return; }
            if (Leaderboard && Leaderboard.IsOpen) { Leaderboard.Close(); return; }
            if (Online && Online.IsOpen) { Online.Close(); return; }
            if (Difficulty && Difficulty.IsOpen) { Difficulty.Close(); return; }
            // More closes only when no listed panel was open.
            if (IsMoreOpen) CloseMore();
        }

        /// <summary>Banner layout and the daily, bell and friends badges, refreshed every frame.</summary>
        void LateUpdate()
        {
            // ApplyBannerLayout does work only when its inputs change, so calling it every frame
            // stays cheap.
            ApplyBannerLayout();
            // Tells the ad manager every frame whether a banner fits now.
            AdManager.BannerWanted = BannerFits;
            // The preview follows BannerFits too, so it hides with the banner.
            if (bannerPreview) bannerPreview.gameObject.SetActive(BannerFits && AdManager.PreviewDensity > 0f);
            RefreshRewardAdButton();

            if (dailyBadge)
            {
                int done = DailyTasks.DoneCount;
                string text = DailyTasks.AllDone ? "✓" : $"{done}/{DailyTaskCount}";
                // The text is assigned only when it differs, e.g. "1/3" until a task completes,
                // then "2/3", and "✓" once all are done.
                if (dailyBadge.text != text) dailyBadge.text = text;
            }
            if (bellBadge)
            {
                int unread = GameNotifications.Unread;
                var badge = bellBadge.transform.parent.gameObject;
                // The badge's active state changes only when it has to.
                if (badge.activeSelf != unread > 0) badge.SetActive(unread > 0);
                // Counts above 99 show as "99+", e.g. 120 becomes "99+".
                if (unread > 0) bellBadge.text = unread > 99 ? "99+" : unread.ToString();
            }
            // Without a friends badge the method ends here, since this is its last step.
            if (!friendsBadge) return;
            var hub = SocialHub.Instance;
            // With no hub the count is 0 and the badge hides.
            int count = hub ? hub.BadgeCount : 0;
            var friendsBadgeObject = friendsBadge.transform.parent.gameObject;
            if (friendsBadgeObject.activeSelf != count > 0) friendsBadgeObject.SetActive(count > 0);
            if (count > 0) friendsBadge.text = count > 99 ? "99+" : count.ToString();
        }

        #endregion

        #region Story

        /// <summary>One screen per chapter, created on first open.</summary>
        readonly Dictionary<string, StoryScreen> storyScreens = new Dictionary<string, StoryScreen>();

        /// <summary>
        /// The chapter the player switched to, and the current chapter at that time. The choice holds
        /// only while the current chapter stays the same; it is forgotten on a fresh launch.
        /// </summary>
        static string chosenStoryChapter = "";
        /// <summary>
        /// The current chapter id at the time of the switch; see ChosenStoryChapter.
        /// </summary>
        static string chosenWhileCurrent = "";

        public void OpenPlay()
        {
            // Created once, with this menu, and reused on every open.
            if (IsStarting) return;
            if (!Play) Play = PlayPanel.Create(transform, this);
            Play.Open();
        }

        /// <summary>
        /// Opens the chosen or current chapter.
        /// </summary>
        public void OpenStory() { OpenStory((StoryChapter)null); }

        /// <summary>
        /// Opens the given chapter with direction 0.
        /// </summary>
        public void OpenStory(StoryChapter chapter) { OpenStory(chapter, 0); }

        void OpenStory(StoryChapter chapter, int fromDir)
        {
            if (IsStarting) return;
            // A null chapter falls back to the remembered choice, then to the current chapter.
            if (chapter == null) chapter = ChosenStoryChapter() ?? StoryProgress.CurrentChapter();
            // With no chapter at all nothing opens.
            if (chapter == null) return;
            // A screen showing another chapter is closed first; the object cast compares by
            // reference.
            if (Story && Story.IsOpen && (object)Story.Chapter != chapter) Story.Close();
            // A screen is reused unless missing or destroyed, in which case a new one replaces it
            // in the dictionary.
            if (!storyScreens.TryGetValue(chapter.id, out var screen) || !screen)
                storyScreens[chapter.id] = screen = StoryScreen.Create(transform, this, chapter);
            Story = screen;
            // fromDir is passed through to the screen's Open.
            Story.Open(fromDir);
        }

        public void SwitchStory(StoryChapter chapter, int fromDir)
        {
            // A null chapter changes nothing, not even the remembered choice.
            if (chapter == null) return;
            chosenStoryChapter = chapter.id;
            // Example: switching to "b" while "a" is current stores "b" and "a".
            chosenWhileCurrent = StoryProgress.CurrentChapter()?.id ?? "";
            OpenStory(chapter, fromDir);
        }

        static StoryChapter ChosenStoryChapter()
        {
            // No choice was made in this run.
            if (string.IsNullOrEmpty(chosenStoryChapter)) return null;
            // Example: the choice "b" was made while "a" was current. Once progress moves the
            // current chapter on, the ids differ, null is returned and OpenStory falls back to the
            // current chapter.
            if ((StoryProgress.CurrentChapter()?.id ?? "") != chosenWhileCurrent) return null;
            return StoryCatalog.Current.Chapter(chosenStoryChapter);
        }

        /// <summary>
        /// Clears the choice, so OpenStory opens the current chapter again.
        /// </summary>
        public static void ForgetStoryChoice() { chosenStoryChapter = chosenWhileCurrent = ""; }

        /// <returns>False when no afterword is pending or none could be opened.</returns>
        public bool OpenAfterwords()
        {
            // With nothing pending no afterword screen is created.
            if (StoryProgress.PendingAfterwords().Count == 0) return false;
            if (!Afterword) Afterword = StoryAfterword.Create(transform);
            return Afterword.OpenPending();
        }

        /// <summary>
        /// Runs each time a menu starts, not once per run. It waits one frame and a fixed 0.6 s,
        /// then for panels and the tutorial to close.
        /// </summary>
        IEnumerator ShowAfterwordOnOpen()
        {
            if (GameSession.AutomatedRun) yield break;
            yield return null;
            float until = Time.unscaledTime + 0.6f;
            while (Time.unscaledTime < until || AnyPanelOpen || (Tutorial && Tutorial.IsOpen))
            {
                if (IsStarting) yield break;
                yield return null;
            }
            OpenAfterwords();
        }

        /// <returns>False when the level is locked, or a session is already starting.</returns>
        public bool PlayStory(StoryChapter chapter, StoryLevel level)
        {
            // Locked levels and repeated starts return false with nothing changed.
            if (IsStarting || !StoryProgress.IsUnlocked(chapter, level)) return false;
            // IsStarting blocks every open and start method of the menu once the level has started.
            IsStarting = true;
            bool started = StoryProgress.Play(chapter, level);
            // A failed start clears IsStarting, so the menu works again.
            if (!started) IsStarting = false;
            return started;
        }

        /// <summary>Plays one story level without recording progress; only while dev testing is allowed.</summary>
        public bool PlayStoryTest(StoryChapter chapter, StoryLevel level)
        {
            // Refused unless dev testing is allowed; IsStarting is handled as in PlayStory.
            if (IsStarting || !StoryProgress.DevTestingAllowed) return false;
            IsStarting = true;
            bool started = StoryProgress.PlayForTest(chapter, level);
            if (!started) IsStarting = false;
            return started;
        }

        /// <summary>
        /// A player who completes the tutorial is shown Story mode, as long as the intro of its first
        /// chapter has not been seen yet.
        /// </summary>
        void OnTutorialEnded(int result)
        {
            // The static event can fire after this menu is destroyed. Only completed tutorials
            // outside automated runs lead on to Story mode.
            if (!this || result != TutorialProgress.Completed || GameSession.AutomatedRun) return;
            var chapters = StoryCatalog.Current.chapters;
            // Story opens only when there is a first chapter and its intro has not been seen.
            if (chapters.Count > 0 && !StoryProgress.Seen(StoryProgress.IntroKey(chapters[0]))) OpenStory();
        }

        /// <summary>
        /// Subscribed only while enabled, so a disabled menu gets no tutorial events.
        /// </summary>
        void OnEnable() { TutorialOverlay.Ended += OnTutorialEnded; }
        /// <summary>
        /// Turning the menu off also withdraws its banner request.
        /// </summary>
        void OnDisable() { TutorialOverlay.Ended -= OnTutorialEnded; AdManager.BannerWanted = false; }

        #endregion

        #region Profile and leaderboards

        /// <summary>Opens the ranked Profile of a player; empty for the local one.</summary>
        public void OpenProfile(string id = "")
        {
            // Unlike most open methods there is no IsStarting check; the screen is created once.
            if (!Profile) Profile = ProfileScreen.Create(transform);
            Profile.Open(id);
        }

        /// <summary>Opens the leaderboards on the rating ladder.</summary>
        public void OpenRankedLeaderboard() { OpenLeaderboards(RankedLeaderboardScreen.Board.Elo); }

        /// <summary>Opens the leaderboards on the player ranking.</summary>
        public void OpenLeaderboards() { OpenLeaderboards(RankedLeaderboardScreen.Board.People); }

        /// <summary>Opens the leaderboards on the named board; <c>ElteRel.UI.RankedLeaderboardScreen.Open</c> switches between them.</summary>
        public void OpenLeaderboards(RankedLeaderboardScreen.Board board)
        {
            if (IsStarting) return;
            // The leaderboard screen is created with the profile screen, so the profile is made
            // first.
            if (!Profile) Profile = ProfileScreen.Create(transform);
            if (!RankedLeaderboard) RankedLeaderboard = RankedLeaderboardScreen.Create(transform, Profile);
            // Set on every open. It closes the ranked screen and opens the local
            // LeaderboardScreen.
            RankedLeaderboard.OpenLocal = () => { RankedLeaderboard.Close(); OpenLeaderboard(); };
            RankedLeaderboard.Open(board);
            // The profile moves to the last sibling, so it draws above the leaderboard even when
            // the leaderboard was created after it.
            Profile.transform.SetAsLastSibling();
        }

        public void OpenLeaderboard()
        {
            if (IsStarting) return;
            // Created once, then reused.
            if (!Leaderboard) Leaderboard = LeaderboardScreen.Create(transform);
            Leaderboard.Open();
        }

        #endregion

        #region Play with bot

        /// <summary>Opens the difficulty choice; its Start button calls <see cref="PlayWithBot(ElteRel.Game.Difficulty)"/>.</summary>
        public void OpenPlayWithBot()
        {
            if (IsStarting) return;
            // The Start callback is bound once, at creation.
            if (!Difficulty) Difficulty = DifficultyPanel.Create(transform, PlayWithBot);
            Difficulty.Open();
        }

        /// <summary>Starts a match against the bot.</summary>
        public void PlayWithBot(ElteRel.Game.Difficulty level)
        {
            if (IsStarting) return;
            // Set before the match starts, so a second tap is ignored.
            IsStarting = true;
            // Stored so the difficulty choice and PlayWithMrPoolNow reuse it.
            GameSession.SelectedDifficulty = level;
            GameSession.StartBotMatch(level);
        }
        #endregion

        #region Practice

        /// <summary>Starts a practice table session.</summary>
        public void PlayPractice()
        {
            if (IsStarting) return;
            // Set before the game starts, so repeated taps start one session.
            IsStarting = true;
            GameSession.StartGame(GameMode.Practice);
        }

        public void OpenLab()
        {
            if (IsStarting) return;
            // Opening the lab counts as starting a session and blocks the menu the same way.
            IsStarting = true;
            GameSession.OpenLab();
        }
        #endregion

        #region Online multiplayer

        /// <summary>Host / join a private game over Unity Relay.</summary>
        public void OpenOnline()
        {
            if (IsStarting) return;
            // Created once; the Quick and Ranked cards call into it after opening.
            if (!Online) Online = OnlinePanel.Create(transform);
            Online.Open();
        }
        #endregion

        #region Friends

        /// <summary>Profile + friends list and the invite inbox (<see cref="ElteRel.UI.FriendsScreen"/>).</summary>
        public void OpenFriends()
        {
            if (IsStarting) return;
            if (!Friends) Friends = FriendsScreen.Create(transform);
            // The online panel is hidden rather than closed before the friends screen opens.
            if (Online && Online.IsOpen)
                Online.Hide();
            Friends.Open();
        }
        #endregion

        #region Shop, guide, settings, quit

        public void OpenShop()
        {
            if (IsStarting) return;
            if (!Shop) Shop = ShopScreen.Create(transform);
            // The shop opens on the Cues tab.
            Shop.Open(ShopScreen.Tab.Cues);
        }

        public void OpenGuide()
        {
            if (IsStarting) return;
            if (!Guide) Guide = GuideScreen.Create(transform, 26);
            // The guide opens on the Rules tab.
            Guide.Open(GuideScreen.Tab.Rules);
        }

        public void OpenSettings()
        {
            // No IsStarting check; does nothing when no settings panel was found.
            if (settingsPanel) settingsPanel.Show();
        }

        /// <summary>
        /// A registered QuitHandler replaces the default Application.Quit.
        /// </summary>
        public void Quit()
        {
            (QuitHandler ?? new System.Action(DefaultQuit)).Invoke();
        }

        static void DefaultQuit()
        {
            // Used only when QuitHandler is null.
            Application.Quit();
        }

        #endregion
    }
}
