/*
 * Builds a full-screen Play Online overlay with three columns (invite a friend, host or join by
 * private code, quick or ranked match) and routes each button to the shared NetSession,
 * RankedSession or the main menu. Create builds the layout and hides it. Open attaches to the
 * session and subscribes Refresh to its Changed event, and Close cancels any room that has not
 * reached a match. Refresh is the one place that turns session and ranked state into button
 * availability, the shown code, the friends count, the status line and the notice line. It runs
 * after every network action, on each session change, and twice a second from LateUpdate while a
 * ranked session exists. Static launch-argument handling lets a second instance on the same
 * machine host or join a LAN game once per process.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ElteRel.Game;
using ElteRel.Net;
using ElteRel.Social;
using ElteRel.Story;

namespace ElteRel.UI
{
    /// <summary>
    /// Play Online: a quick or ranked match, a private code to host or join, or an invitation
    /// to a friend from the list.
    /// </summary>
    public class OnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// The dim backdrop that holds all content. Showing or hiding the panel toggles this child,
        /// not the component's own GameObject, so LateUpdate keeps running while the panel is
        /// hidden and returns early instead.
        /// </summary>
        private RectTransform root;
        /// <summary>
        /// Null until Open or one of the network actions fetches it, and Refresh does nothing while
        /// it is null.
        /// </summary>
        private NetSession session;

        /// <summary>
        /// Unity's object-to-bool check makes this false when root was never built or has been
        /// destroyed.
        /// </summary>
        public bool IsOpen => root && root.gameObject.activeSelf;

        public Button HostButton { get; private set; }
        public Button TableButton { get; private set; }
        public Button AddFriendsButton { get; private set; }
        /// <summary>
        /// Left empty by Refresh when no friend is online.
        /// </summary>
        public Text FriendsOnlineText { get; private set; }
        public Button JoinButton { get; private set; }
        public Button QuickMatchButton { get; private set; }
        /// <summary>Starts or cancels a ranked match search.</summary>
        public Button RankedButton { get; private set; }
        /// <summary>Opens the Ranked leaderboard while still in the lobby.</summary>
        public Button LeaderboardButton { get; private set; }
        public Button CopyButton { get; private set; }
        public Button BackButton { get; private set; }
        public InputField CodeInput { get; private set; }
        /// <summary>
        /// Shares its rectangle with HostButton, and Refresh shows only one of the two.
        /// </summary>
        public Text CodeText { get; private set; }
        public Text StatusText { get; private set; }
        /// <summary>
        /// Refresh clears this line on most passes; only a "Copied" message survives, and only
        /// while the session is idle.
        /// </summary>
        public Text NoticeText { get; private set; }

        /// <summary>
        /// Returns the panel already built but hidden; nothing connects until Open or an action
        /// method is called.
        /// </summary>
        public static OnlinePanel Create(Transform canvas)
        {
            // Layer 5 is Unity's built-in UI layer.
            var go = new GameObject("OnlinePanel", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            // Its own canvas: a sorting order keeps its buttons clickable on top of the menu's
            // other screens.
            var ownCanvas = go.AddComponent<Canvas>();
            ownCanvas.overrideSorting = true;
            ownCanvas.sortingOrder = 24;
            go.AddComponent<GraphicRaycaster>();
            var panel = go.AddComponent<OnlinePanel>();
            // Build must run before the next line because it is what assigns root.
            panel.Build();
            panel.root.gameObject.SetActive(false);
            return panel;
        }

        /// <summary>So a launch arg is used once, not re-fired on a later visit.</summary>
        static bool launchArgsUsed;

        public Button InviteFriendButton { get; private set; }

        /// <summary>
        /// Unlike Close, this only hides the panel and leaves any pending room running.
        /// </summary>
        public void Hide() => root.gameObject.SetActive(false);

        public void Open()
        {
            session = NetSession.GetOrCreate();
            // Removing before adding keeps exactly one subscription when Open is called several
            // times.
            session.Changed -= Refresh;
            session.Changed += Refresh;
            root.gameObject.SetActive(true);
            Refresh();
        }

        public void Close()
        {
            // Leaving Play Online before a match begins cancels the pending room.
            if (session && session.Phase != NetPhase.InMatch)
                session.Leave("cancelled");
            root.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // The session can outlive this panel, so the handler is removed to keep it from
            // calling Refresh on a destroyed object.
            if (session) session.Changed -= Refresh;
        }

        /// <summary>
        /// Async void so a button click can start it without waiting, and Refresh runs again once
        /// hosting finishes.
        /// </summary>
        public async void Host()
        {
            if (!session) session = NetSession.GetOrCreate();
            // Copies the player's last map and difficulty choice into NetSession's static request
            // fields before hosting starts; QuickMatch and Join leave them alone.
            NetSession.RequestedMapId = MapCatalog.LastPicked;
            NetSession.RequestedDifficulty = FriendDifficultyRules.LastPicked;
            await session.HostAsync();
            Refresh();
        }

        public async void QuickMatch()
        {
            if (!session) session = NetSession.GetOrCreate();
            await session.QuickMatchAsync();
            Refresh();
        }

        public async void Join()
        {
            if (!session) session = NetSession.GetOrCreate();
            // The raw input text is passed on; nothing here trims or checks it.
            await session.JoinAsync(CodeInput.text);
            Refresh();
        }

        /// <summary>Copies the code to the clipboard and says so in the notice line.</summary>
        public void CopyCode()
        {
            // With no session or no code, nothing is copied and the notice line stays as it was.
            if (session && !string.IsNullOrEmpty(session.JoinCode))
            {
                GUIUtility.systemCopyBuffer = session.JoinCode;
                NoticeText.text = $"Copied {session.JoinCode} to the clipboard.";
            }
        }

        /// <summary>
        /// Launch arguments for same-machine testing: Unity ignores unknown flags, so these are
        /// invisible to players. -lanHost starts a LAN game; -lanJoin followed by a code joins one.
        /// </summary>
        public static string TakeLaunchRequest(out bool host)
        {
            // host stays false on every path except the -lanHost branch.
            host = false;
            // Once a request has been taken, this returns null for the rest of the process.
            if (launchArgsUsed) return null;
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Returns an empty string rather than null, so a caller can tell "host" apart from
                // "no request" by checking for null.
                if (args[i] == "-lanHost") { launchArgsUsed = true; host = true; return ""; }
                // The first matching flag wins. With args "-lanJoin ABC" this returns "ABC" with
                // host false; a -lanJoin at the very end has no code and is skipped.
                if (args[i] == "-lanJoin" && i + 1 < args.Length) { launchArgsUsed = true; return args[i + 1]; }
            }
            return null;
        }

        /// <summary>True if this launch asked for LAN and the request hasn't been used yet,
        /// without consuming it.</summary>
        public static bool HasLaunchRequest
        {
            get
            {
                // Checks only whether a flag is present, not whether -lanJoin has a code after it,
                // and it leaves launchArgsUsed unchanged.
                if (launchArgsUsed) return false;
                foreach (string arg in Environment.GetCommandLineArgs())
                    if (arg == "-lanHost" || arg == "-lanJoin") return true;
                return false;
            }
        }

        /// <summary>The menu calls this right after adding the panel, so a launched instance goes
        /// straight onto the network.</summary>
        public void RunLaunchRequest()
        {
            string code = TakeLaunchRequest(out bool host);
            if (code == null) return;
            // Hosting goes to the LAN path. Joining writes the code into the input field first,
            // because Join reads it from there.
            if (host) HostLan();
            else { CodeInput.text = code; Join(); }
        }

        /// <summary>
        /// In this file only RunLaunchRequest calls this; it records the same map and difficulty
        /// choice as Host before starting a LAN host.
        /// </summary>
        public async void HostLan()
        {
            if (!session) session = NetSession.GetOrCreate();
            NetSession.RequestedMapId = MapCatalog.LastPicked;
            NetSession.RequestedDifficulty = FriendDifficultyRules.LastPicked;
            await session.HostLanAsync(7788);
            Refresh();
        }

        private void Build()
        {
            var dim = UiKit.Panel("Dim", transform, new Color(0.01f, 0.012f, 0.014f, 0.82f), 0, true);
            root = dim.rectTransform;
            UiKit.Stretch(root);

            var card = UiKit.CardPanel("Card", root);
            // The Anchor call below centres the card at 1440 by 760 units: offsets of -720 to 720
            // across and -380 to 380 down.
            UiKit.FitToScreen(card.rectTransform, 20);
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-720, -380), new Vector2(720, 380));

            var banner = UiKit.Label("Eyebrow", card.transform, "E I G H T - B A L L   F O R   T W O", 18, TextAnchor.UpperLeft, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(banner.rectTransform, new Vector2(0, 1), new Vector2(0.7f, 1), new Vector2(44, -56), new Vector2(0, -28));

            var title = UiKit.Heading("Title", card.transform, "Play Online", 54, TextAnchor.UpperLeft);
            UiKit.Anchor(title.rectTransform, new Vector2(0, 1), new Vector2(0.7f, 1), new Vector2(40, -126), new Vector2(0, -52));

            var sub = UiKit.Label("Subtitle", card.transform,
                "A win pays 1,000 Gold. Your cue's ability works online too.",
                21, TextAnchor.UpperLeft, UiKit.Muted, FontStyle.Normal);
            UiKit.Anchor(sub.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(44, -170), new Vector2(-44, -132));

            BackButton = UiKit.Button("Back", card.transform, "← Back", Close, UiKit.ButtonStyle.Ghost, 22, 56);
            UiKit.Anchor((RectTransform)BackButton.transform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-210, -96), new Vector2(-40, -40));

            // One column per way to play: a panel with an icon, a heading and a line of help.
            RectTransform Sections(string name, float x0, float x1, string heading, string help, Texture2D icon)
            {
                // Builds one column, where x0 and x1 are fractions of the card's width. Outer
                // edges are inset 40 and inner edges 8, so the middle column (1/3 to 2/3) gets 8
                // on both sides. The bottom inset of 140 leaves room for the status and notice
                // strips, and the top inset of -196 keeps the column below the subtitle.
                var section = UiKit.Panel(name, card.transform, UiKit.CardLight, 18, false);
                UiKit.Anchor(section.rectTransform, new Vector2(x0, 0), new Vector2(x1, 1),
                    new Vector2(x0 == 0f ? 40 : 8, 140), new Vector2(x1 == 1f ? -40 : -8, -196));
                var iconImage = UiKit.Rect("Icon", section.transform).gameObject.AddComponent<RawImage>();
                iconImage.texture = icon;
                iconImage.color = UiTheme.Brass;
                iconImage.raycastTarget = false;
                UiKit.Anchor(iconImage.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -70), new Vector2(68, -26));
                // Let allows the new heading to be anchored inline without a temporary variable.
                UiKit.Heading("Title", section.transform, heading, 34, TextAnchor.MiddleLeft).rectTransform.Let(r =>
                    UiKit.Anchor(r, new Vector2(0, 1), new Vector2(1, 1), new Vector2(80, -74), new Vector2(-20, -22)));
                var helpText = UiKit.Label("Help", section.transform, help, 19, TextAnchor.UpperLeft, UiKit.Muted, FontStyle.Normal);
                UiKit.Anchor(helpText.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(26, -142), new Vector2(-24, -84));
                return section.rectTransform;
            }

            // Columns are made out of visual order: Quick takes the right third, Friends the left
            // third and Code the middle.
            var quickColumn = Sections("Quick", 2f / 3f, 1f, "Quick Match",
                "Play whoever else is looking right now.",
                UiTheme.GlobeIcon);
            var quickList = UiKit.Label("Perks", quickColumn, "•  Matched in seconds\n•  Your cue ability works\n•  A win pays 1,000 Gold", 20, TextAnchor.UpperLeft, UiKit.Cream, FontStyle.Normal);
            quickList.lineSpacing = 1.25f;
            UiKit.Anchor(quickList.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(26, -260), new Vector2(-24, -150));

            QuickMatchButton = UiKit.Button("QuickMatch", quickColumn, "Quick Match", QuickMatch, UiKit.ButtonStyle.Primary, 28, 76);
            UiKit.Anchor((RectTransform)QuickMatchButton.transform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(24, 26), new Vector2(-24, 102));

            RankedButton = UiKit.Button("Ranked", quickColumn, "Ranked Match", ToggleRanked, UiKit.ButtonStyle.Plate, 24, 62);
            // Ranked (0 to 0.68 of the width) and Ranks (0.68 to 1) share one row from 112 to 174,
            // just above Quick Match at 26 to 102.
            UiKit.Anchor((RectTransform)RankedButton.transform, new Vector2(0, 0), new Vector2(0.68f, 0), new Vector2(24, 112), new Vector2(-4, 174));

            LeaderboardButton = UiKit.Button("RankedBoard", quickColumn, "Ranks", OpenRankedBoard, UiKit.ButtonStyle.Ghost, 20, 62);
            UiKit.Anchor((RectTransform)LeaderboardButton.transform, new Vector2(0.68f, 0), new Vector2(1, 0), new Vector2(4, 112), new Vector2(-24, 174));

            var friendColumn = Sections("Friends", 0f, 1f / 3f, "Play a Friend",
                "Invite a friend from your list: no code needed.",
                UiTheme.FriendsIcon);
            FriendsOnlineText = UiKit.Label("Online", friendColumn, "", 19, TextAnchor.UpperLeft, UiKit.Success, FontStyle.Bold);
            UiKit.Anchor(FriendsOnlineText.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(26, -178), new Vector2(-24, -146));

            InviteFriendButton = UiKit.Button("InviteFriend", friendColumn, "Invite a Friend",
                () => OpenFriends(FriendsScreen.Tab.Friends), UiKit.ButtonStyle.Primary, 26, 70);
            UiKit.Anchor((RectTransform)InviteFriendButton.transform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(24, 108), new Vector2(-24, 178));

            AddFriendsButton = UiKit.Button("AddFriends", friendColumn, "Add Friends",
                () => OpenFriends(FriendsScreen.Tab.Add), UiKit.ButtonStyle.Plate, 24, 70);
            UiKit.Anchor((RectTransform)AddFriendsButton.transform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(24, 26), new Vector2(-24, 96));

            var hostColumn = Sections("Code", 1f / 3f, 2f / 3f, "Private Code",
                "Host and share the code, or type a friend's code.",
                UiTheme.TasksIcon);
            // Occupies the same band (-222 to -156) as CodeText, and Refresh swaps between the two
            // once a code exists.
            HostButton = UiKit.Button("HostOnline", hostColumn, "Host with Code", Host, UiKit.ButtonStyle.Plate, 24, 66);
            UiKit.Anchor((RectTransform)HostButton.transform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(24, -222), new Vector2(-24, -156));

            CodeText = UiKit.Heading("Code", hostColumn, "", 52, TextAnchor.MiddleLeft, UiKit.Gold);
            // The right inset of -170 stops the code short of the Copy button, which spans -160 to
            // -24.
            UiKit.Anchor(CodeText.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(26, -222), new Vector2(-170, -156));
            // Auto-fit keeps a longer code inside its box.
            CodeText.resizeTextForBestFit = true;
            CodeText.resizeTextMinSize = 24;
            CodeText.resizeTextMaxSize = 52;
            CopyButton = UiKit.Button("Copy", hostColumn, "Copy", CopyCode, UiKit.ButtonStyle.Plate, 22, 62);
            UiKit.Anchor((RectTransform)CopyButton.transform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-160, -220), new Vector2(-24, -158));

            // This caption is only the starting one; Refresh sets it again each pass so it follows
            // changes made in the map picker.
            TableButton = UiKit.Button("Table", hostColumn, MapPicker.Caption(), () => MapPicker.Open(), UiKit.ButtonStyle.Ghost, 20, 56);
            UiKit.Anchor((RectTransform)TableButton.transform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(24, 108), new Vector2(-24, 164));

            CodeInput = UiKit.Input("CodeInput", hostColumn, "Friend's code", 12, 70);
            // The input takes 0 to 0.62 of the width and Join takes the rest, with a 6-unit gap on
            // each side of the split.
            UiKit.Anchor((RectTransform)CodeInput.transform, new Vector2(0, 0), new Vector2(0.62f, 0), new Vector2(24, 26), new Vector2(-6, 96));

            JoinButton = UiKit.Button("JoinWithCode", hostColumn, "Join", Join, UiKit.ButtonStyle.Primary, 26, 70);
            UiKit.Anchor((RectTransform)JoinButton.transform, new Vector2(0.62f, 0), new Vector2(1, 0), new Vector2(6, 26), new Vector2(-24, 96));

            // Status has its own full-width strip above the notice line.
            StatusText = UiKit.Label("Status", card.transform, "", 22, TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold);
            // Status (74 to 128) and notice (24 to 72) sit under the columns, whose bottoms are at
            // 140.
            UiKit.Anchor(StatusText.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(44, 74), new Vector2(-44, 128));

            NoticeText = UiKit.Label("Notice", card.transform, "", 18, TextAnchor.MiddleLeft, UiKit.Muted, FontStyle.Normal);
            UiKit.Anchor(NoticeText.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(44, 24), new Vector2(-44, 72));
        }

        /// <summary>Opens the Friends screen on the given tab.</summary>
        private void OpenFriends(FriendsScreen.Tab tab)
        {
            // Does nothing when no MainMenu exists in the scene.
            var menu = FindAnyObjectByType<MainMenu>();
            if (!menu) return;
            menu.OpenFriends();
            // The Friends screen is checked again because it may still be null after OpenFriends.
            if (menu.Friends) menu.Friends.ShowTab(tab);
        }

        private void LateUpdate()
        {
            var ranked = RankedSession.Instance;
            // Ranked state is polled here because only NetSession.Changed is subscribed. Unscaled
            // time keeps polling running when the time scale is zero.
            if (!root || !root.gameObject.activeSelf || !ranked || Time.unscaledTime < nextRankedRefresh) return;
            // Caps polling at two refreshes per second.
            nextRankedRefresh = Time.unscaledTime + 0.5f;
            Refresh();
        }

        public void ToggleRanked()
        {
            // Creates the ranked session when none exists, whereas Refresh and LateUpdate only
            // read Instance and treat a missing one as inactive.
            var ranked = RankedSession.GetOrCreate();
            if (ranked.Active) ranked.Cancel();
            else ranked.Search();
        }

        private void OpenRankedBoard()
        {
            var menu = FindAnyObjectByType<MainMenu>();
            if (menu) menu.OpenRankedLeaderboard();
        }

        /// <summary>
        /// Starts at zero, so the first LateUpdate after a ranked session appears refreshes at
        /// once.
        /// </summary>
        private float nextRankedRefresh;

        private void Refresh()
        {
            if (!root || !session) return;

            var ranked = RankedSession.Instance;
            bool rankedActive = ranked && ranked.Active;
            if (RankedButton)
            {
                UiKit.SetCaption(RankedButton, rankedActive ? "Cancel Ranked" : "Ranked Match");
                // While a search is running the button stays enabled so it can cancel. Starting a
                // search needs a server and an idle session, but it does not depend on
                // OnlineAllowed.
                UiKit.SetInteractable(RankedButton, rankedActive
                    || (NetSession.HasServer && !session.Busy && !session.IsConnected
                        && session.Phase != NetPhase.WaitingForOpponent));
            }

            // whyNot becomes the status text whenever online play is not allowed.
            bool enabled = NetSession.OnlineAllowed(out string whyNot);
            // Hosting and joining wait until no connection is running or pending.
            bool idle = !session.Busy && !session.IsConnected
                && session.Phase != NetPhase.WaitingForOpponent;
            UiKit.SetInteractable(HostButton, enabled && idle);
            if (TableButton) UiKit.SetCaption(TableButton, MapPicker.Caption());
            UiKit.SetInteractable(JoinButton, enabled && idle);
            QuickMatchButton.interactable = NetSession.HasServer;
            // Quick Match needs a server in addition to the host and join conditions.
            UiKit.SetInteractable(QuickMatchButton, enabled && idle && NetSession.HasServer);
            CodeInput.interactable = enabled && idle;

            // The code shows only for the host of a private code room. A quick-match host or a LAN
            // host still sees the Host button and an empty code.
            bool asHostWithCode = session.Role == NetRole.Host
                && !session.IsQuickMatch && !session.IsLan && !string.IsNullOrEmpty(session.JoinCode);
            CodeText.text = asHostWithCode ? session.JoinCode : "";
            CopyButton.gameObject.SetActive(asHostWithCode);
            HostButton.gameObject.SetActive(!asHostWithCode);

            int online = FriendsOnline();
            // For example, 1 gives "● 1 friend online now", 3 gives "● 3 friends online now", and
            // 0 leaves the line blank.
            FriendsOnlineText.text = online > 0
                ? $"● {online} {(online == 1 ? "friend" : "friends")} online now"
                : "";

            bool aMatchEnded = session.Phase == NetPhase.Failed || session.Phase == NetPhase.Ended;
            // A failed or ended match tints the status reddish, a live connection uses the success
            // colour, and everything else uses cream.
            StatusText.color = aMatchEnded ? new Color(1f, 0.6f, 0.5f)
                : session.IsConnected ? UiKit.Success : UiKit.Cream;
            // The first matching case wins: the disallowed reason, then ranked status while a
            // search is active or has failed and there is no connection, then the LAN line, then
            // the session's own status, then the default prompt.
            StatusText.text = !enabled ? whyNot
                : ranked && (rankedActive || ranked.Current == RankedSession.Step.Failed)
                  && !session.IsConnected ? ranked.Status
                : session.IsLan ? "Playing on the local network."
                : !string.IsNullOrEmpty(session.Status) ? session.Status
                : "Choose how to play.";

            if (!enabled) { NoticeText.text = ""; return; }
            // Without a cloud project id and without a server, none of the online paths can work,
            // so this message replaces the notice.
            if (string.IsNullOrEmpty(Application.cloudProjectId) && !NetSession.HasServer)
            {
                NoticeText.text = "Online play isn't set up in this build.";
                return;
            }
            // A host waits here for their friend, and the only way out is Back: say plainly that
            // leaving stops the game.
            if (session.Phase == NetPhase.WaitingForOpponent)
            {
                NoticeText.text = "Keep this screen open. The match starts when your opponent joins; Back cancels the game.";
                return;
            }
            // "Copied X" is a one-shot acknowledgement: it stays only while the session is idle.
            if (session.Phase != NetPhase.Idle || !NoticeText.text.StartsWith("Copied"))
                NoticeText.text = "";
        }

        /// <summary>How many friends are online right now, for the Play Online page. Zero when
        /// there is no social hub.</summary>
        private static int FriendsOnline()
        {
            // Friends who are in a match count as online as well.
            var social = SocialHub.Instance;
            if (!social) return 0;
            int online = 0;
            foreach (var relation in social.Of(RelationKind.Friend))
                if (relation.Status == FriendStatus.Online || relation.Status == FriendStatus.InMatch) online++;
            return online;
        }
    }
}
