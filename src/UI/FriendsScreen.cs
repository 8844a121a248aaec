/*
 * Builds and drives a full-screen friends panel on a Unity canvas. Create makes the hierarchy once
 * and hides it. Open attaches to the shared SocialHub, subscribes Refresh to its Changed event and
 * starts a connection; Close detaches again. Refresh reads the hub's state and redraws the header,
 * tabs, list and detail pane. Update re-runs the detail pane every half second and re-polls an
 * empty directory search. Button handlers await hub operations, write the returned message to the
 * notice line (null means no message) and refresh. Search pages through players, and its results,
 * query and totals persist between refreshes.
 */
using System;
using System.Collections.Generic;
using ElteRel.Net;
using ElteRel.Social;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// The whole friends feature in one panel, matching the game's blue-plate UI: a
    /// friend code to hand out, search by username or id, pending requests both
    /// ways, block, online status, one-on-one chat, and an invite button that
    /// sends the friend straight into a game.
    /// </summary>
    public class FriendsScreen : MonoBehaviour
    {
        /// <summary>
        /// Current selects which of these the left column lists; Add is labelled Find Players and
        /// swaps the list for the search panel.
        /// </summary>
        public enum Tab { Friends, Requests, Blocked, Add }

        /// <summary>
        /// The dimmed full-screen backdrop that parents everything. Its active flag is what IsOpen
        /// reports, so hiding it closes the screen without destroying anything.
        /// </summary>
        private RectTransform root;
        /// <summary>
        /// Tab buttons keyed by tab, filled once in Build. Refresh uses it to mark the selected tab
        /// and to rewrite the Friends and Requests captions with counts.
        /// </summary>
        private readonly Dictionary<Tab, Button> tabs = new Dictionary<Tab, Button>();

        private RectTransform list, chatList, detail, addPanel, chatArea;
        private ScrollRect listScroll, chatScroll;
        private Text detailName, detailStatus, chatNotice, emptyDetail;
        private Text addHelp, resultsTitle;
        private Image detailAvatar;
        /// <summary>
        /// Two-click guard for destructive actions. Confirm is called with a key made of the action
        /// name plus the player id, and the action runs only when it returns true. IsArmed lets
        /// captions switch to a confirm prompt meanwhile.
        /// </summary>
        private readonly UiKit.ConfirmGuard confirm = new UiKit.ConfirmGuard(3f);

        /// <summary>
        /// Null until Open first runs; most handlers test it with Unity's bool conversion before
        /// use.
        /// </summary>
        private SocialHub hub;
        /// <summary>
        /// Empty string, not null, means nothing is selected. Select turns null into empty, and
        /// RefreshDetail then finds no friend and shows the placeholder.
        /// </summary>
        public string SelectedFriend { get; private set; } = "";
        public Tab Current { get; private set; }
        /// <summary>
        /// False before Build assigns root (Unity's implicit bool on a null reference) and while
        /// the backdrop is hidden; Refresh and Update return early on false.
        /// </summary>
        public bool IsOpen => root && root.gameObject.activeSelf;

        /// <summary>Online refresh interval while the screen is open.</summary>
        public const float OnlineRefreshSeconds = 5f;

        /// <summary>How many players one page of Find Players asks the server for.</summary>
        public const int PageSize = 100;

        // The open chat with the last thing drawn, so it's only redrawn when there's
        // something new while a friend's status and the buttons stay live.
        private string shownChatFriend;
        /// <summary>
        /// -1 never matches a real message count, so setting it forces the next RefreshDetail to
        /// rebuild the chat rows.
        /// </summary>
        private int shownChatCount = -1;
        /// <summary>
        /// Set by Refresh and by actions that may change delivery marks, so the next detail pass
        /// redraws the chat even when friend and count are unchanged; RefreshDetail clears it after
        /// redrawing.
        /// </summary>
        private bool anyDeliveryChange = true;

        /// <summary>
        /// Appended under the chat placeholder text whenever the open conversation has no messages.
        /// </summary>
        public const string ChatPolicy =
            "Rude words are hidden. Chats are kept for 7 days, on your device and on the ElteRel " +
            "server so moderators can check reports, then deleted.";

        public Button BackButton { get; private set; }
        public Button RetryButton { get; private set; }
        public Button InviteButton { get; private set; }
        public Button RemoveButton { get; private set; }
        public Button BlockButton { get; private set; }
        public Button ReportButton { get; private set; }
        public Button SendButton { get; private set; }
        public Button AddButton { get; private set; }
        public Button ShareButton { get; private set; }
        public InputField ChatInput { get; private set; }
        public InputField AddInput { get; private set; }
        public Text StatusText { get; private set; }
        public Text NoticeText { get; private set; }
        public Text CodeText { get; private set; }
        public Text EmptyText { get; private set; }
        public Button AccountButton { get; private set; }
        /// <summary>
        /// Read-only views of internal state for callers that inspect the screen; ListRows and
        /// ChatRows count child rows and give 0 before Build.
        /// </summary>
        public IReadOnlyList<PlayerResult> Results => results;
        public int ListRows => list ? list.childCount : 0;
        public int ChatRows => chatList ? chatList.childCount : 0;
        public IReadOnlyDictionary<Tab, Button> Tabs => tabs;

        /// <summary>
        /// Unscaled time of the next half-second idle tick in Update.
        /// </summary>
        private float nextTick;

        public static FriendsScreen Create(Transform canvas)
        {
            // Layer 5 is Unity's built-in UI layer. The screen gets its own Canvas with override
            // sorting, so it draws over canvases with a lower sorting order, and its own
            // GraphicRaycaster so its buttons receive clicks.
            var go = new GameObject("FriendsScreen", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            var c = go.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = 26;
            go.AddComponent<GraphicRaycaster>();
            var screen = go.AddComponent<FriendsScreen>();
            // Build must run before the backdrop is hidden, since root is assigned inside Build.
            screen.Build();
            screen.root.gameObject.SetActive(false);
            return screen;
        }

        public void Open(string friendId = null)
        {
            // Removing before adding keeps exactly one Refresh subscription even when Open is
            // called repeatedly without Close.
            hub = SocialHub.GetOrCreate();
            hub.Changed -= Refresh;
            hub.Changed += Refresh;
            root.gameObject.SetActive(true);
            // Opening on a friend forces the Friends tab so RefreshDetail can show that friend;
            // without an id, the last tab and selection stay as they were.
            if (!string.IsNullOrEmpty(friendId))
            {
                Current = Tab.Friends;
                SelectedFriend = friendId;
            }
            // The connect call is not awaited. Its progress reaches the screen through the hub's
            // Changed event, and the Refresh right after draws the current state, such as
            // Connecting….
            hub.ConnectAsync();
            Refresh();
        }

        public void Close()
        {
            root.gameObject.SetActive(false);
            // Closing also dismisses any chooser opened by the share button.
            ShareInvite.CloseChooser();
            // Unsubscribing stops hub changes from redrawing a hidden screen; OnDestroy does the
            // same in case the object goes away while open.
            if (hub) hub.Changed -= Refresh;
        }

        void OnDestroy() { if (hub) hub.Changed -= Refresh; }

        /// <summary>
        /// Only switches Current and redraws; the selected friend is kept.
        /// </summary>
        public void ShowTab(Tab tab)
        {
            Current = tab;
            Refresh();
        }

        public void Select(string friendId)
        {
            // Selecting always lands on the Friends tab and resets the shown chat count so the
            // conversation is rebuilt. It marks the friend's messages as read before redrawing.
            SelectedFriend = friendId ?? "";
            Current = Tab.Friends;
            shownChatCount = -1;
            if (hub) hub.MarkRead(SelectedFriend);
            Refresh();
        }

        // ----- build -----

        private void Build()
        {
            // Build only creates the hierarchy and wires buttons to handlers; all state-dependent
            // text is filled later by Refresh.
            var dim = UiKit.Panel("Dim", transform, new Color(0.010f, 0.012f, 0.014f, 0.84f), 0);
            root = dim.rectTransform;
            UiKit.Stretch(root);
            var card = UiKit.CardPanel("Card", root);
            UiKit.FitToScreen(card.rectTransform, 20f);
            // Centred card of 1560 by 940 units, from offsets of ±780 and ±470 around the centre.
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-780f, -470), new Vector2(780f, 470));

            // Header: title, the player's friend code with a copy button, and the way back.
            var head = UiKit.Label("Eyebrow", card.transform, "F R I E N D S", 18, TextAnchor.UpperLeft, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(head.rectTransform, new Vector2(0f, 1f), new Vector2(0.6f, 1f), new Vector2(44f, -56f), new Vector2(0f, -28f));
            UiKit.Anchor(UiKit.Heading("Title", card.transform, "Friends", 54, TextAnchor.UpperLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0.5f, 1f), new Vector2(40f, -126f), new Vector2(0f, -52f));
            // Filled by Refresh with either the logged-in username or the friend code and player
            // id, depending on which backend is in use.
            CodeText = UiKit.Label("Code", card.transform, "", 19, TextAnchor.UpperLeft, UiKit.Muted);
            UiKit.Anchor(CodeText.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(44f, -164f), new Vector2(-400f, -128f));
            // Refresh renames this to Account / Log Out on the account-server path. CopyCode opens
            // the account screen instead of copying when a server is set without the UGS link.
            AccountButton = UiKit.Button("CopyCode", card.transform, "Copy my friend code", CopyCode, UiKit.ButtonStyle.Ghost, 20, 54f);
            UiKit.Anchor((RectTransform)AccountButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-500f, -216f), new Vector2(-250f, -162f));

            // Back simply calls Close, which hides the screen and unsubscribes.
            BackButton = UiKit.Button("Back", card.transform, "← Back", Close, UiKit.ButtonStyle.Ghost, 21, 50f);
            UiKit.Anchor((RectTransform)BackButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-196f, -84f), new Vector2(-40f, -34f));

            StatusText = UiKit.Label("Status", card.transform, "", 20, TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold);
            UiKit.Anchor(StatusText.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(44f, -212f), new Vector2(-520f, -166f));
            // Shown by Refresh only on error or when a log-in is needed; its caption and its
            // handler both follow NeedsLogIn.
            RetryButton = UiKit.Button("Retry", card.transform, "Retry", RetryOrLogIn, UiKit.ButtonStyle.Primary, 21, 54f);
            UiKit.Anchor((RectTransform)RetryButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-240f, -216f), new Vector2(-40f, -162f));

            // Left column: tabs + list.
            var left = UiKit.Panel("Left", card.transform, UiKit.CardLight, 16, false);
            UiKit.Anchor(left.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(40f, 90f), new Vector2(640f, -226f));
            var tabRow = UiKit.Rect("Tabs", left.transform);
            UiKit.Anchor(tabRow, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(12f, -70f), new Vector2(-12f, -12f));
            // Tab buttons share the row width equally.
            UiKit.Row(tabRow, 6f).childForceExpandWidth = true;
            // Array order fixes the left-to-right order of the tab buttons.
            foreach (var (tab, label) in new (Tab tab, string label)[] {
                (Tab.Friends, "Friends"), (Tab.Requests, "Requests"), (Tab.Blocked, "Blocked"), (Tab.Add, "Find Players") })
            {
                // Copy of the loop value, so each button's lambda shows its own tab.
                var t = tab;
                var b = UiKit.Button(tab.ToString(), tabRow, label, () => ShowTab(t), UiKit.ButtonStyle.Plate, 20, 58f);
                UiKit.Size(b, 58f, 0f, 1f, -1f);
                tabs[tab] = b;
            }
            // list is the content transform that rows are added to; RebuildList clears and refills
            // it.
            listScroll = UiKit.ScrollList("List", left.transform, out list, 6f, 4);
            UiKit.Anchor((RectTransform)listScroll.transform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(12f, 12f), new Vector2(-12f, -80f));
            EmptyText = UiKit.Label("Empty", left.transform, "", 19, TextAnchor.MiddleCenter, UiKit.Muted);
            UiKit.Anchor(EmptyText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(30f, 30f), new Vector2(-30f, -90f));

            // Search box occupies the same spot the list would: a field, a button, and the rows under it.
            addPanel = UiKit.Rect("AddPanel", left.transform);
            // Panel and scroll list share the left column. Refresh shows the panel only on the Add
            // tab once ready, and moves the list's offsets so its rows sit below the search row.
            UiKit.Anchor(addPanel, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(20f, 20f), new Vector2(-20f, -80f));
            addHelp = UiKit.Label("Help", addPanel,
                "Add a friend by their player name and tag (e.g. Sam#4821, shown at the top of their Friends screen) or their player ID. They must accept the request.",
                18, TextAnchor.UpperLeft, UiKit.Muted);
            // These positions fit the request-by-name layout. On the directory path Refresh moves
            // the field and button into one row and hides this help.
            UiKit.Anchor(addHelp.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -90f), new Vector2(0f, 0f));
            AddInput = UiKit.Input("AddInput", addPanel, "Name#1234 or player ID", 64, 52f);
            UiKit.Anchor(AddInput.transform as RectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -156f), new Vector2(0f, -104f));
            AddButton = UiKit.Button("SendRequest", addPanel, "Send Friend Request", AddOrSearch, UiKit.ButtonStyle.Primary, 21, 54f);
            UiKit.Anchor((RectTransform)AddButton.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -224f), new Vector2(0f, -170f));
            // Pressing submit in the field does the same as the button.
            AddInput.onSubmit.AddListener(_ => AddOrSearch());
            resultsTitle = UiKit.Label("ResultsTitle", addPanel, "", 19, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(resultsTitle.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(4f, -130f), new Vector2(0f, -98f));

            // Not on ElteRel yet: below the results, always visible, so a dead-end search isn't one.
            UiKit.Anchor(UiKit.Label("ShareHint", addPanel, "Friend not on ElteRel yet?", 19, TextAnchor.MiddleLeft, UiKit.Cream).rectTransform,
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(4f, 0f), new Vector2(-250f, 54f));
            // ShareGame writes whatever ShareInvite reports to the notice line.
            ShareButton = UiKit.Button("ShareElteRel", addPanel, "Share ElteRel", ShareGame, UiKit.ButtonStyle.Primary, 20, 54f);
            UiKit.Anchor((RectTransform)ShareButton.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-236f, 0f), new Vector2(0f, 54f));

            // Right: selected friend's detail + chat.
            detail = UiKit.Panel("Detail", card.transform, UiKit.CardLight, 16, false).rectTransform;
            // The detail pane and emptyDetail occupy the same rectangle; RefreshDetail shows
            // exactly one of them.
            UiKit.Anchor(detail, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(660f, 90f), new Vector2(-40f, -226f));
            detailAvatar = UiKit.Panel("Avatar", detail, Color.gray, 0, false);
            detailAvatar.sprite = UiKit.Circle;
            UiKit.Anchor(detailAvatar.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(22f, -96f), new Vector2(98f, -20f));
            // RefreshDetail finds this label with GetComponentInChildren to set the selected
            // friend's initials.
            UiKit.Stretch(UiKit.Label("Initials", detailAvatar.transform, "", 30, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold).rectTransform);
            detailName = UiKit.Heading("Name", detail, "", 34, TextAnchor.MiddleLeft);
            UiKit.Anchor(detailName.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(114f, -62f), new Vector2(-20f, -18f));
            detailStatus = UiKit.Label("Status", detail, "", 19, TextAnchor.MiddleLeft, UiKit.Muted);
            UiKit.Anchor(detailStatus.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(114f, -96f), new Vector2(-20f, -62f));

            var actions = UiKit.Rect("Actions", detail);
            UiKit.Anchor(actions, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(22f, -164f), new Vector2(-22f, -110f));
            // Action buttons keep their own widths instead of being stretched across the row.
            UiKit.Row(actions, 10f).childForceExpandWidth = false;
            InviteButton = UiKit.Button("InviteToGame", actions, "Invite to Game", InviteSelected, UiKit.ButtonStyle.Primary, 20, 50f);
            UiKit.Size(InviteButton, 50f, 230f, -1f, -1f);
            RemoveButton = UiKit.Button("RemoveFriend", actions, "Remove Friend", RemoveSelected, UiKit.ButtonStyle.Plate, 19, 50f);
            UiKit.Size(RemoveButton, 50f, 210f, -1f, -1f);
            BlockButton = UiKit.Button("Block", actions, "Block", BlockSelected, UiKit.ButtonStyle.Danger, 19, 50f);
            UiKit.Size(BlockButton, 50f, 150f, -1f, -1f);
            ReportButton = UiKit.Button("Report", actions, "Report", ReportSelected, UiKit.ButtonStyle.Plate, 19, 50f);
            UiKit.Size(ReportButton, 50f, 150f, -1f, -1f);

            chatArea = UiKit.Panel("Chat", detail, new Color(0f, 0f, 0f, 0.25f), 12, false).rectTransform;
            UiKit.Anchor(chatArea, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(22f, 92f), new Vector2(-22f, -178f));
            // Chat rows go into chatList; RefreshDetail rebuilds them and then scrolls to the
            // bottom.
            chatScroll = UiKit.ScrollList("Messages", chatArea, out chatList, 6f, 8);
            UiKit.Stretch(chatScroll.transform as RectTransform, 4f);
            // Centred over the chat area. RefreshDetail fills it only when there are no messages,
            // so it never overlaps chat rows.
            chatNotice = UiKit.Label("ChatNotice", chatArea, "", 18, TextAnchor.MiddleCenter, UiKit.Muted);
            UiKit.Anchor(chatNotice.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(30f, 20f), new Vector2(-30f, -20f));

            // 300 is the field's character limit; submitting sends the message like the Send
            // button.
            ChatInput = UiKit.Input("ChatInput", detail, "Message (max 300 characters)", 300, 54f);
            UiKit.Anchor(ChatInput.transform as RectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(22f, 24f), new Vector2(-180f, 78f));
            ChatInput.onSubmit.AddListener(_ => SendChat());
            SendButton = UiKit.Button("Send", detail, "Send", SendChat, UiKit.ButtonStyle.Primary, 21, 54f);
            UiKit.Anchor((RectTransform)SendButton.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-166f, 24f), new Vector2(-22f, 78f));

            emptyDetail = UiKit.Label("EmptyDetail", card.transform, "Select a friend to chat or invite them to a game.", 22, TextAnchor.MiddleCenter, UiKit.Muted);
            UiKit.Anchor(emptyDetail.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(660f, 90f), new Vector2(-40f, -226f));

            // Shared line for action results: most handlers write a progress word here, then the
            // hub's returned message, or empty on success.
            NoticeText = UiKit.Label("Notice", card.transform, "", 19, TextAnchor.MiddleLeft, UiKit.Cream);
            UiKit.Anchor(NoticeText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(44f, 24f), new Vector2(-44f, 80f));
        }

        // ----- refresh -----

        private void Refresh()
        {
            // Called from the hub's Changed event and after most actions; does nothing while
            // hidden or before Open has supplied a hub.
            if (!IsOpen || !hub) return;
            bool ready = hub.State == SocialState.Ready;
            // Reddish on Error, success colour when Ready, cream otherwise.
            StatusText.color = hub.State == SocialState.Error ? new Color(1f, 0.6f, 0.5f) : ready ? UiKit.Success : UiKit.Cream;
            StatusText.text = hub.State switch
            {
                SocialState.NotLinked => "Friends need Unity Gaming Services: this build isn't linked to a Unity Cloud project (see README).",
                SocialState.Connecting => "Connecting…",
                SocialState.Error => hub.Error,
                SocialState.Ready => hub.LiveConnection ? "Connected." : "Live updates interrupted. Reconnecting…",
                _ => "Not connected.",
            };
            // Read once, because both the button's visibility and its caption depend on it.
            bool needsLogin = NeedsLogIn;
            RetryButton.gameObject.SetActive(hub.State == SocialState.Error || needsLogin);
            UiKit.SetCaption(RetryButton, needsLogin ? "Log In / Sign Up" : "Retry");
            // The log-in prompt replaces the state text except during Connecting, so Connecting…
            // still shows.
            if (needsLogin && hub.State != SocialState.Connecting)
            {   // Not logged in: ask for that rather than showing a connection message.
                StatusText.color = UiKit.Cream;
                StatusText.text = "Log in or sign up to add friends and see who's online.";
            }
            // Two identity models. With a directory, or with a server and no UGS link, friends
            // find each other by account username. Otherwise the backend supplies a friend code
            // and player id, shown only once Ready.
            if (hub.Directory != null || (NetSession.HasServer && !UgsServices.IsLinked))
            {   // map server: friends are ElteRel usernames.
                // Empty when logged out; the status line carries the log-in prompt instead.
                CodeText.text = AccountClient.LoggedIn
                    ? "Logged in as <b>" + AccountClient.Username + "</b>. Friends find you by this username."
                    : "";
                UiKit.SetCaption(AccountButton, "Account / Log Out");
                AccountButton.gameObject.SetActive(AccountClient.LoggedIn);
            }
            else CodeText.text = ready
                ? "Your friend code: <b>" + hub.Backend.LocalName + "</b>   ·   player ID " + hub.Backend.LocalId
                : "";

            // Tabs stay disabled until the hub is Ready; the selected look follows Current.
            foreach (var kv in tabs) { UiKit.SetSelected(kv.Value, kv.Key == Current); UiKit.SetInteractable(kv.Value, ready); }
            int incoming = hub.IncomingCount;
            // For example, 3 incoming requests give the caption Requests (3); zero drops the
            // count.
            UiKit.SetCaption(tabs[Tab.Requests], incoming > 0 ? $"Requests ({incoming})" : "Requests");

            // The Friends tab carries the unread-message count, so a message sits in
            // plain view from whichever tab is open.
            int unread = hub.Chat?.TotalUnread ?? 0;
            UiKit.SetCaption(tabs[Tab.Friends], unread > 0 ? $"Friends ({unread})" : "Friends");
            // Forces the RefreshDetail call at the end to rebuild the chat, so delivery marks
            // drawn earlier are replaced.
            anyDeliveryChange = true;

            bool map = hub.Directory != null;   // the map server: search exists, and is what 'Find Players' searches
            // The search panel needs Ready; before that, the Add tab shows only the list area with
            // its loading or empty text.
            addPanel.gameObject.SetActive(ready && Current == Tab.Add);
            // Without a directory, the Add tab has no result list, only the request form; with
            // one, results are listed under the search row.
            listScroll.gameObject.SetActive(Current != Tab.Add || map);
            ((RectTransform)listScroll.transform).offsetMax = new Vector2(-12f, Current == Tab.Add && map ? -224f : -74f);
            ((RectTransform)listScroll.transform).offsetMin = new Vector2(12f, Current == Tab.Add ? 86f : 12f);

            // On the map server Find Players is search-only: the field and the button share one row.
            var addField = (RectTransform)AddInput.transform;
            var addBtn = (RectTransform)AddButton.transform;
            if (map)
            {
                // Field and button sit side by side, with the button anchored to the top-right
                // corner and 150 units wide.
                addField.offsetMin = new Vector2(0f, -88f); addField.offsetMax = new Vector2(-164f, -34f);
                addBtn.offsetMin = new Vector2(-150f, -88f); addBtn.offsetMax = new Vector2(0f, -34f);
                addBtn.anchorMin = addBtn.anchorMax = new Vector2(1f, 1f);
            }
            addHelp.gameObject.SetActive(!map);
            resultsTitle.gameObject.SetActive(map);
            AddInput.placeholder.GetComponent<Text>().text = map ? "Search by username" : "Name#1234 or player ID";
            // "…" while it's searching.
            UiKit.SetCaption(AddButton, map ? (searching ? "…" : "Search") : "Send Friend Request");

            // The list is rebuilt before the detail pane on every refresh.
            RebuildList(ready);
            RefreshDetail(ready);
        }

        /// <summary>
        /// The first row on the Friends tab, or null when that tab is not shown; reset on each
        /// rebuild.
        /// </summary>
        public Button MrPoolButton { get; private set; }

        private void RebuildList(bool ready)
        {
            // Every rebuild starts from an empty list and blank empty-text, so rows never
            // accumulate between refreshes.
            UiKit.Clear(list);
            EmptyText.text = "";
            MrPoolButton = null;
            if (Current == Tab.Friends)
            {   // Mr Pool stands at the top of Friends, always.
                // Added before the ready check, so this row shows even while connecting or
                // disconnected. Its click finds the main menu at that moment and starts a game
                // through it, doing nothing if none exists.
                MrPoolButton = MrPoolFriend.Row(list, () =>
                {
                    var menu = UnityEngine.Object.FindAnyObjectByType<MainMenu>();
                    if (menu) menu.PlayWithMrPoolNow();
                }, 66f);
            }
            // Until Ready, only the loading hint can show, and only while Connecting.
            if (!ready) { EmptyText.text = hub.State == SocialState.Connecting ? "Loading…" : ""; return; }
            int rows = 0;
            switch (Current)
            {
                case Tab.Friends:
                    // Copied so the sort does not touch the hub's collection.
                    var friends = new List<SocialRelation>(hub.Of(RelationKind.Friend));
                    // Sorted by status rank, then by ordinal name. An Online friend named zed
                    // comes before an Away friend named amy. Between two Online friends, Zed
                    // precedes amy, because uppercase letters have lower code points.
                    friends.Sort((a, b) => Rank(a.Status) == Rank(b.Status)
                        ? string.CompareOrdinal(a.Name, b.Name) : Rank(a.Status).CompareTo(Rank(b.Status)));
                    foreach (var f in friends) { FriendRow(f); rows++; }
                    if (rows == 0) EmptyText.text = "No friends yet.\nUse Add Friend to send a request.";
                    break;
                case Tab.Requests:
                    // Incoming requests are listed before outgoing ones, and rows counts both for
                    // the empty check.
                    foreach (var r in hub.Of(RelationKind.Incoming)) { RequestRow(r, true); rows++; }
                    foreach (var r in hub.Of(RelationKind.Outgoing)) { RequestRow(r, false); rows++; }
                    if (rows == 0) EmptyText.text = "No pending friend requests.";
                    break;
                case Tab.Blocked:
                    foreach (var b in hub.Of(RelationKind.Blocked)) { BlockedRow(b); rows++; }
                    if (rows == 0) EmptyText.text = "You haven't blocked anyone.";
                    break;
                case Tab.Add:
                    if (hub.Directory != null)
                    {   // The map server is a directory of every player, so you search it by username.
                        // The first visit to the tab starts a search with whatever is typed; the
                        // page arrives later and Search's closing Refresh draws it.
                        if (!searched && !searching) Search(AddInput.text);
                        // A blank query describes the whole directory, using the counts from the
                        // last page.
                        resultsTitle.text = resultsQuery.Length == 0
                            ? $"All players worldwide ({totalResults:N0} players · {onlineCount:N0} online now)"
                            : $"Players matching \"{resultsQuery}\" ({totalResults:N0})";
                        foreach (var p in results) { PlayerRow(p); rows++; }
                        // Search is chunked: Show more asks the server for the next page
                        // rather than the whole database in one go.
                        if (totalResults > results.Count)
                        {
                            // Example: 1234 matching players with 100 shown gives a button for the
                            // remaining 1134; its click appends the next page for the same query.
                            int left = totalResults - results.Count;
                            MoreButton = UiKit.Button("ShowMore", list,
                                searching ? "Loading…" : $"Show more players ({left:N0} more)",
                                () => Search(resultsQuery, append: true), UiKit.ButtonStyle.Plate, 19, 54f);
                            UiKit.Size(MoreButton, 54f);
                        }
                        else MoreButton = null;
                        // Waiting for searched keeps the no-results text from flashing before the
                        // first page arrives.
                        if (rows == 0 && searched)
                            EmptyText.text = resultsQuery.Length == 0
                                ? "\n\nNo other players have signed up yet.\nTap Share ElteRel below to invite a friend."
                                : "\n\nNo player has a username like that.";
                    }
                    break;
            }
        }

        /// <summary>
        /// Sort key for the friends list, lower first; Offline and any other status share the last
        /// rank.
        /// </summary>
        private static int Rank(FriendStatus s) => s switch
        {
            FriendStatus.Online => 0, FriendStatus.InMatch => 1, FriendStatus.Away => 2, _ => 3,
        };

        /// <summary>
        /// Dot and text colour per status: green online, orange in a match, yellow away, grey
        /// otherwise.
        /// </summary>
        private static Color StatusColor(FriendStatus s) => s switch
        {
            FriendStatus.Online => new Color(0.40f, 0.90f, 0.50f),
            FriendStatus.InMatch => new Color(1f, 0.75f, 0.30f),
            FriendStatus.Away => new Color(0.90f, 0.85f, 0.40f),
            _ => new Color(0.55f, 0.55f, 0.55f),
        };

        /// <summary>
        /// Every list row is a faint panel laid out horizontally, with children keeping their own
        /// widths.
        /// </summary>
        private RectTransform Row(string name, float height = 70f)
        {
            var row = UiKit.Panel(name, list, new Color(1f, 1f, 1f, 0.04f), 12);
            UiKit.Size(row, height);
            var g = UiKit.Row(row, 10f);
            g.padding = new RectOffset(10, 10, 6, 6);
            g.childForceExpandWidth = false;
            return row.rectTransform;
        }

        private void Avatar(Transform parent, SocialRelation r, float size = 50f)
        {
            // A picture is used only when the id is found in PfpCatalog. Otherwise, or when none
            // is set, a coloured disc with initials stands in.
            if (!string.IsNullOrEmpty(r.Pfp) && ElteRel.Story.PfpCatalog.Find(r.Pfp) != null)
            {
                var holder = UiKit.Rect("Avatar", parent);
                UiKit.Size(holder, size, size);
                var view = PfpView.Create(holder, r.Pfp, r.Name, size, r.Id);
                view.anchorMin = view.anchorMax = new Vector2(0.5f, 0.5f);
                view.anchoredPosition = Vector2.zero;
                return;
            }
            // Disc colour comes from the player id through AvatarColor, so the same player gets
            // the same colour each time.
            var disc = UiKit.Panel("Avatar", parent, AvatarColor(r.Id), 0, false);
            disc.sprite = UiKit.Circle;
            UiKit.Size(disc, size, size);
            var initials = UiKit.Label("Initials", disc.transform, Initials(r.Name), 20, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold);
            UiKit.Stretch(initials.rectTransform);
            initials.supportRichText = false;   // Sanitized anyway, but never let a name touch the rich-text parser.
        }

        /// <summary>
        /// Two stacked labels: the bold name in the upper half, the status or note in the lower
        /// half. Returns the lower label.
        /// </summary>
        private Text NameBlock(Transform row, string name, string sub, Color subColor)
        {
            var area = UiKit.Rect("Text", row);
            UiKit.Size(area, 56f, 0f, 1f);
            var nameText = UiKit.Label("Name", area, name, 21, TextAnchor.UpperLeft, UiKit.Cream, FontStyle.Bold);
            // Names are player content, so rich-text markup is off for them.
            nameText.supportRichText = false;
            UiKit.Anchor(nameText.rectTransform, new Vector2(0f, 0.5f), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
            var subText = UiKit.Label("Sub", area, sub, 16, TextAnchor.LowerLeft, subColor);
            UiKit.Anchor(subText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0.5f), Vector2.zero, Vector2.zero);
            return subText;
        }

        private void FriendRow(SocialRelation f)
        {
            var row = Row("Friend " + f.Name);
            // The whole row is a button, and its panel image is the target graphic for the click
            // tint.
            var btn = row.gameObject.AddComponent<Button>();
            btn.targetGraphic = row.GetComponent<Image>();
            // The id is copied into a local so the listener selects this friend.
            string id = f.Id;
            btn.onClick.AddListener(() => Select(id));
            // The selected friend's row takes the primary colour at 45% opacity.
            if (id == SelectedFriend)
            {
                var hl = UiKit.Primary;
                row.GetComponent<Image>().color = new Color(hl.r, hl.g, hl.b, 0.45f);
            }
            Avatar(row, f);
            NameBlock(row, f.Name, "● " + SocialRules.Describe(f.Status), StatusColor(f.Status));
            int unread = hub.Chat?.Unread(f.Id) ?? 0;
            if (unread > 0)
            {
                var badge = UiKit.Panel("Unread", row, UiKit.Danger, 14, false);
                UiKit.Size(badge, 30f, 40f);
                // Counts above 99 show as 99+; for example, 150 unread reads 99+.
                UiKit.Stretch(UiKit.Label("N", badge.transform, unread > 99 ? "99+" : unread.ToString(),
                    16, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold).rectTransform, 0f);
            }
        }

        private void RequestRow(SocialRelation r, bool incoming)
        {
            var row = Row((incoming ? "Incoming " : "Outgoing ") + r.Name);
            Avatar(row, r);
            NameBlock(row, r.Name, incoming ? "wants to be your friend" : "request sent, waiting", UiKit.Muted);
            string id = r.Id;
            if (incoming)
            {
                // Accept and Decline run at once; Block goes through the confirm guard and asks
                // for a second click first.
                UiKit.Size(UiKit.Button("Accept", row, "Accept", () => Act(hub.AcceptAsync(id)), UiKit.ButtonStyle.Primary, 17, 44f), 44f, 100f);
                UiKit.Size(UiKit.Button("Decline", row, "Decline", () => Act(hub.DeclineAsync(id)), UiKit.ButtonStyle.Plate, 17, 44f), 44f, 100f);
                UiKit.Size(UiKit.Button("Block", row, "Block", () =>
                {
                    // The key includes the id, so arming Block on one player does not confirm it
                    // on another. It is the same key RefreshDetail checks for the Block caption.
                    if (confirm.Confirm("block" + id)) Act(hub.BlockAsync(id));
                    else NoticeText.text = "Click Block again to block this player.";
                }, UiKit.ButtonStyle.Danger, 17, 44f), 44f, 84f);
            }
            else
            {
                UiKit.Size(UiKit.Button("Cancel", row, "Cancel", () => Act(hub.CancelRequestAsync(id)), UiKit.ButtonStyle.Plate, 17, 44f), 44f, 110f);
            }
        }

        private void PlayerRow(PlayerResult p)
        {
            var row = Row("Player " + p.Name);
            // Search results are wrapped in a SocialRelation only to reuse the avatar drawing.
            Avatar(row, new SocialRelation { Id = p.Id, Name = p.Name, Status = p.Status });
            // A year of 2000 or earlier, such as DateTime's default year 1, counts as no last-seen
            // time and is left off.
            string offline = p.Status == FriendStatus.Offline && p.LastSeenUtc.Year > 2000
                ? "  ·  last seen " + LastSeen(p.LastSeenUtc) : "";
            NameBlock(row, p.Name, "● " + SocialRules.Describe(p.Status) + offline, StatusColor(p.Status));
            string id = p.Id;
            // The server's relation string picks the action: chat for friends, accept for
            // incoming, a disabled Requested for outgoing, unblock for blocked. Add Friend covers
            // anything else, including an unknown string.
            switch (p.Relation)
            {
                case "friend":    // already yours: this is the button to chat.
                    UiKit.Size(UiKit.Button("Chat", row, "Friends · Chat", () => Select(id), UiKit.ButtonStyle.Plate, 17, 44f), 44f, 170f);
                    break;
                case "incoming":  // they asked first: accept rather than send a request back
                    // These actions go through ActAndSearch, so the list is fetched again and the
                    // row shows the new relation.
                    UiKit.Size(UiKit.Button("Accept", row, "Accept", () => ActAndSearch(hub.AcceptAsync(id)), UiKit.ButtonStyle.Primary, 17, 44f), 44f, 130f);
                    break;
                case "outgoing":
                    // No handler is given, and the button is also made non-interactable.
                    var sent = UiKit.Button("Requested", row, "Requested", null, UiKit.ButtonStyle.Ghost, 17, 44f);
                    UiKit.SetInteractable(sent, false);
                    UiKit.Size(sent, 44f, 150f);
                    break;
                case "blocked":
                    UiKit.Size(UiKit.Button("Unblock", row, "Unblock", () => ActAndSearch(hub.UnblockAsync(id)), UiKit.ButtonStyle.Plate, 17, 44f), 44f, 130f);
                    break;
                default:
                    UiKit.Size(UiKit.Button("AddFriend", row, "Add Friend", () => ActAndSearch(hub.AddFriendByIdAsync(id)), UiKit.ButtonStyle.Primary, 17, 44f), 44f, 150f);
                    break;
            }
        }

        /// <summary>Do the thing, then search again, so the row flips to Friends · Chat (or Requested) in place.</summary>
        private async void ActAndSearch(System.Threading.Tasks.Task<string> action)
        {
            // Working… shows until the action returns, then its message, or empty.
            NoticeText.text = "Working…";
            NoticeText.text = await action ?? "";
            // Unity's destroyed-object check: if the screen was destroyed during the await, stop
            // before searching.
            if (!this) return;   // the screen was destroyed while it was out
            // Same query with append false re-lists from the start, fetching at least as many
            // players as are shown, so the list does not shrink.
            await Search(resultsQuery, append: false);
        }
        /// <summary>
        /// The Show more button in the current list, or null when none is shown.
        /// </summary>
        public Button MoreButton { get; private set; }

        /// <summary>How many players match the current search, which outruns the page shown.</summary>
        public int TotalResults => totalResults;

        static string LastSeen(DateTime utc)
        {
            // Elapsed time from utc, measured against DateTime.UtcNow.
            var since = DateTime.UtcNow - utc;
            if (since.TotalMinutes < 1) return "just now";
            // Each step truncates: 45 seconds is just now, 90 minutes is 1 h ago, and 40 days
            // falls through to a date.
            if (since.TotalHours < 1) return $"{(int)since.TotalMinutes} min ago";
            if (since.TotalDays < 1) return $"{(int)since.TotalHours} h ago";
            if (since.TotalDays < 30) return $"{(int)since.TotalDays} d ago";
            // Past 30 days, the local date with day, short month name and year.
            return utc.ToLocalTime().ToString("d MMM yyyy");
        }

        /// <summary>
        /// searching blocks overlapping calls; searched marks that at least one call has completed,
        /// even a failed one.
        /// </summary>
        private bool searching, searched;
        /// <summary>
        /// Unscaled time before which Update will not start another blank re-list; every Search
        /// sets it 5 seconds ahead.
        /// </summary>
        private float nextSearch;
        /// <summary>
        /// Results and the query that produced them persist across refreshes; resultsQuery is
        /// stored trimmed and starts empty.
        /// </summary>
        private List<PlayerResult> results = new List<PlayerResult>();
        private string resultsQuery = "";
        private int onlineCount;
        private int totalResults;

        /// <summary>Ask the server for players matching what's typed (blank lists everyone). It's paged:
        /// Show more appends the next <see cref="PageSize"/>, so nobody waits when the directory runs
        /// into the tens of thousands.</summary>
        public async System.Threading.Tasks.Task Search(string query, bool append = false)
        {
            // A call made while another is in flight is dropped, not queued; nothing happens
            // without a hub.
            if (searching || !hub) return;
            searching = true;
            query = (query ?? "").Trim();
            nextSearch = UnityEngine.Time.unscaledTime + 5f;
            // fresh means this exact query has already been answered, so the held results can be
            // extended or re-listed.
            bool fresh = query == resultsQuery && searched;
            // Only appending to a fresh query continues after the rows held; anything else starts
            // at 0.
            int offset = append && fresh ? results.Count : 0;
            // Example: with 250 rows shown, a same-query refresh asks for 250 from 0. Show more
            // asks for 100 from 250. A new query asks for 100 from 0.
            int took = append || !fresh ? PageSize : System.Math.Max(PageSize, results.Count);   // re-listing keeps what's on screen
            // The hub returns a page and a message; a non-null message means the page is not used.
            var (page, m) = await hub.SearchPageAsync(query, offset, took);
            searching = false;
            searched = true;
            if (!this) return;
            // On failure, the previous results, query and totals stay as they were, and the
            // message goes to the notice line.
            if (m != null) NoticeText.text = m;
            else
            {
                if (offset > 0)
                {
                    // Appended pages skip ids already held, so a player who shifts between pages
                    // on the server is not listed twice.
                    var seen = new HashSet<string>();
                    foreach (var p in results) seen.Add(p.Id);
                    foreach (var p in page.Players) if (seen.Add(p.Id)) results.Add(p);
                }
                else results = new List<PlayerResult>(page.Players);
                resultsQuery = query;
                onlineCount = page.Online;
                totalResults = page.Total;
            }
            // Refresh redraws the list; on the Add tab that includes the title, rows and Show more
            // button.
            Refresh();
        }

        /// <summary>One button does both: on the directory, Find Players is a search, and what each row
        /// offers is chosen by the relation to that player (<see cref="PlayerResult.Relation"/>).
        /// Everywhere else it sends a request by what was typed.</summary>
        private void AddOrSearch() { if (hub && hub.Directory != null) Search(AddInput.text); else AddFriend(); }

        private void RetryOrLogIn()
        {
            // When a log-in is needed (what the caption says) this button opens log-in. Otherwise
            // it retries the connection.
            if (NeedsLogIn) OpenAccountScreen();
            else if (hub) hub.ConnectAsync();
        }

        /// <summary>
        /// A log-in is needed when friends go through the ElteRel account server: a directory
        /// exists, or a server is set with no Unity Gaming Services link. This applies only while
        /// no account is logged in.
        /// </summary>
        private bool NeedsLogIn =>
            ((hub && hub.Directory != null) || (NetSession.HasServer && !UgsServices.IsLinked)) && !AccountClient.LoggedIn;
        /// <summary>
        /// Looks up the main menu on each call and does nothing if none is found.
        /// </summary>
        private void OpenAccountScreen() { var menu = UnityEngine.Object.FindAnyObjectByType<MainMenu>(); if (menu) menu.OpenAccount(AccountScreen.Mode.LogIn); }

        private void BlockedRow(SocialRelation r)
        {
            // Unblock runs at once; Report exists only when the hub allows reporting, and it needs
            // a confirming second click.
            var row = Row("Blocked " + r.Name);
            Avatar(row, r);
            NameBlock(row, r.Name, "blocked: can't send you requests, invitations or messages", UiKit.Muted);
            string id = r.Id;
            UiKit.Size(UiKit.Button("Unblock", row, "Unblock", () => Act(hub.UnblockAsync(id)), UiKit.ButtonStyle.Plate, 17, 44f), 44f, 120f);
            if (hub.CanReport)
            {
                // The name is copied so the prompt and the report carry the name shown in this
                // row.
                string who = r.Name;
                UiKit.Size(UiKit.Button("Report", row, "Report", () =>
                {
                    if (confirm.Confirm("report" + id)) Act(hub.ReportAsync(id, who, "blocked player"));
                    else NoticeText.text = "Click Report again to report " + who + " to ElteRel moderators.";
                }, UiKit.ButtonStyle.Plate, 17, 44f), 44f, 110f);
            }
        }

        private void RefreshDetail(bool ready)
        {
            // A friend is shown only when ready, on the Friends tab, and when SelectedFriend names
            // a current friend. An empty or removed id gives null.
            var f = ready && Current == Tab.Friends ? hub.Find(SelectedFriend, RelationKind.Friend) : null;
            detail.gameObject.SetActive(f != null);
            emptyDetail.gameObject.SetActive(f == null);
            // The hint shows only on the Friends tab once ready; other tabs leave the right side
            // blank.
            emptyDetail.text = !ready ? "" : Current == Tab.Friends ? "Select a friend to chat or invite them to a game." : "";
            if (f == null) return;
            detailName.text = f.Name;
            detailName.supportRichText = false;   // arrives sanitized; never let a name be parsed as markup
            // Offline friends get a last-seen time in local general format, unless its year is
            // 2000 or earlier.
            detailStatus.text = "● " + SocialRules.Describe(f.Status) +
                (f.Status == FriendStatus.Offline && f.LastSeenUtc.Year > 2000
                    ? $"  ·  last seen {f.LastSeenUtc.ToLocalTime():g}" : "");
            detailStatus.color = StatusColor(f.Status);
            detailAvatar.color = AvatarColor(f.Id);
            detailAvatar.GetComponentInChildren<Text>().text = Initials(f.Name);

            // A non-null string from the hub is the reason inviting is not possible right now.
            string inviteBlocked = hub.InviteUnavailable(f.Id);
            hub.OutgoingInvites.TryGetValue(f.Id, out var pending);
            // A pending outgoing invite turns the button into a cancel countdown; for example, 4.2
            // seconds left shows Cancel Invite (5 s).
            bool waiting = pending != null && pending.State == InviteState.Pending;
            UiKit.SetCaption(InviteButton, waiting
                ? $"Cancel Invite ({Mathf.CeilToInt(pending.SecondsLeft(Time.unscaledTime))} s)" : "Invite to Game");
            // Stays clickable to cancel a pending invite even when new invites are unavailable.
            UiKit.SetInteractable(InviteButton, waiting || inviteBlocked == null);
            // Captions follow the confirm guard, so after a first click they ask to confirm while
            // it stays armed.
            UiKit.SetCaption(RemoveButton, confirm.IsArmed("remove" + f.Id) ? "Confirm remove?" : "Remove Friend");
            UiKit.SetCaption(BlockButton, confirm.IsArmed("block" + f.Id) ? "Confirm block?" : "Block");
            ReportButton.gameObject.SetActive(hub.CanReport);
            UiKit.SetCaption(ReportButton, confirm.IsArmed("report" + f.Id) ? "Confirm?" : "Report");

            // Same convention as invites: a reason string disables sending, and null allows it.
            string chatBlocked = hub.ChatUnavailable(f.Id);
            UiKit.SetInteractable(SendButton, chatBlocked == null);
            ChatInput.interactable = chatBlocked == null;
            var messages = hub.Chat.Messages(f.Id);
            // Marking read on every pass keeps the open conversation's unread count at zero as new
            // messages arrive.
            hub.MarkRead(f.Id);

            // Building the rows is the expensive part, and doing it every half second
            // is what made the whole screen stutter, so only do it when something new
            // came in, or the conversation changed.
            if (shownChatFriend != f.Id || shownChatCount != messages.Count || anyDeliveryChange)
            {
                // Because Refresh sets anyDeliveryChange, every full Refresh rebuilds the chat;
                // the half-second tick from Update rebuilds only when the friend or message count
                // changed.
                anyDeliveryChange = false;
                shownChatFriend = f.Id;
                shownChatCount = messages.Count;
                UiKit.Clear(chatList);
                foreach (var m in messages) ChatLine(f, m);
                // Layout is recomputed first so the scroll position applies to the new content
                // height; 0 is the bottom, where the newest message is.
                Canvas.ForceUpdateCanvases();
                chatScroll.verticalNormalizedPosition = 0f;
            }
            string offlineNote = hub.OfflineChatNote(f.Id);
            // With no messages, the notice shows the first of these: why chat is unavailable, the
            // offline note, or a greeting. The chat policy follows.
            chatNotice.text = messages.Count == 0
                ? (chatBlocked ?? offlineNote ?? "No messages yet. Say hi to " + f.Name + "!") + "\n\n" + ChatPolicy
                : "";
            // The placeholder tells the player that an offline friend will receive the message
            // later.
            ChatInput.placeholder.GetComponent<Text>().text = offlineNote != null
                ? "Message " + f.Name + " (offline: they get it later)" : "Message (max 300 characters)";
            // With messages on screen the chat notice is empty, so a block reason goes to the
            // notice line instead, unless that line already holds a message.
            if (chatBlocked != null && messages.Count > 0 && string.IsNullOrEmpty(NoticeText.text))
                NoticeText.text = chatBlocked;
        }

        private void ChatLine(SocialRelation f, ChatMessage m)
        {
            // Incoming messages use a faint white bubble; outgoing ones use the primary colour at
            // 35% opacity.
            var bubble = UiKit.Panel("Msg", chatList,
                m.incoming ? new Color(1f, 1f, 1f, 0.06f) : new Color(UiKit.Primary.r, UiKit.Primary.g, UiKit.Primary.b, 0.35f), 10, false);
            var box = UiKit.Column(bubble, 2f); box.padding = new RectOffset(12, 12, 6, 6);
            // The bubble grows vertically to fit its text.
            bubble.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            string who = m.incoming ? f.Name : "You";
            // Only outgoing messages carry a mark, checked in order: delivered, then failed, then
            // stored for later, else still sending.
            string delivery = m.incoming ? "" : m.delivered ? "  ✓ delivered" : m.failed ? "  ! not delivered" : m.stored ? "  ✓ sent · they'll get it when they're online" : "  sending…";
            // Produces a header like You · 14:05 ✓ delivered, with the time in local hours and
            // minutes.
            string head = $"{who}  ·  {m.SentLocal:HH:mm}{delivery}";
            var headText = UiKit.Label("Head", bubble.transform, head, 15, TextAnchor.UpperLeft,
                m.failed ? new Color(1f, 0.6f, 0.5f) : UiKit.Muted);
            headText.supportRichText = false;   // a message is player content, never markup
            var body = UiKit.Label("Body", bubble.transform, m.text, 19, TextAnchor.UpperLeft, UiKit.Cream);
            body.supportRichText = false;
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Failed outgoing messages get a Retry button that resends by message id, then forces
            // a chat redraw so the mark updates.
            if (!m.incoming && m.failed)
            {
                string id = m.id, friend = f.Id;
                UiKit.Size(UiKit.Button("Retry", bubble.transform, "Retry", async () =>
                {
                    NoticeText.text = await hub.RetryChatAsync(friend, id) ?? "";
                    anyDeliveryChange = true;
                    Refresh();
                }, UiKit.ButtonStyle.Ghost, 15, 30f), 30f, 90f);
            }
        }

        // ----- actions -----

        private async void Act(System.Threading.Tasks.Task<string> action)
        {
            // Shared runner for hub actions: shows Working…, then the returned message or empty,
            // then forces a chat redraw and a refresh.
            NoticeText.text = "Working…";
            NoticeText.text = await action ?? "";
            anyDeliveryChange = true;
            Refresh();
        }

        private async void AddFriend()
        {
            NoticeText.text = "Sending…";
            // The input clears only when the returned text is exactly the success message; any
            // other result leaves the typed name for editing.
            NoticeText.text = await hub.AddFriendAsync(AddInput.text) ?? "";
            if (NoticeText.text == "Friend request sent.") AddInput.text = "";
            Refresh();
        }

        private async void SendChat()
        {
            // Nothing is sent without a selected friend.
            if (string.IsNullOrEmpty(SelectedFriend)) return;
            string message = ChatInput.text;
            string result = await hub.SendChatAsync(SelectedFriend, message);
            // A null result means sent, and only then does the field clear, so a rejected message
            // stays for editing.
            if (result == null) ChatInput.text = "";
            NoticeText.text = result ?? "";
            anyDeliveryChange = true;
            // Focus returns to the field so the player can keep typing.
            ChatInput.ActivateInputField();
            Refresh();
        }

        /// <summary>Invite a friend straight to a game.</summary>
        public void InviteFriend(string friendId)
        {
            // Selecting first switches to Friends and shows this friend in the detail pane.
            Select(friendId);
            // Returns if an invite is already pending, since InviteSelected would cancel it.
            if (hub && hub.OutgoingInvites.TryGetValue(friendId, out var pending) && pending.State == InviteState.Pending) return;
            InviteSelected();
        }

        private async void InviteSelected()
        {
            // Captured once, so the pending check and the invite target the same friend even if
            // the selection changes during the await.
            string friendId = SelectedFriend;
            // A second tap withdraws it instead of queueing another invitation.
            if (hub.OutgoingInvites.TryGetValue(friendId, out var pending) && pending.State == InviteState.Pending)
            {
                hub.CancelInvite(friendId);
                return;
            }
            NoticeText.text = "Setting up the game…";
            string result = await hub.InviteAsync(friendId);
            // Null from the hub means success, and the notice then includes the chosen map
            // summary.
            NoticeText.text = result ?? "Invitation sent (" + MapPicker.Summary() + "). The match starts when your friend joins; keep the game open.";
            Refresh();
        }

        private void RemoveSelected()
        {
            // The first click only arms the guard and refreshes, so the caption reads Confirm
            // remove?; the second click removes.
            if (!confirm.Confirm("remove" + SelectedFriend)) { Refresh(); return; }
            string id = SelectedFriend;
            // Selection is cleared before the action so the detail pane hides on the next refresh.
            SelectedFriend = "";
            Act(hub.RemoveFriendAsync(id));
        }

        private void ReportSelected()
        {
            // Reports only a current friend; otherwise nothing happens.
            var f = hub.Find(SelectedFriend, RelationKind.Friend);
            if (f == null) return;
            // The first click explains that recent chat will be read and arms the guard, turning
            // the Report caption to Confirm?.
            if (!confirm.Confirm("report" + f.Id))
            {
                NoticeText.text = "Click Confirm to report " + f.Name + ". ElteRel moderators will read your recent chat with them.";
                Refresh();
                return;
            }
            Act(hub.ReportAsync(f.Id, f.Name, "reported from chat"));
        }

        private void BlockSelected()
        {
            // Same two-click pattern as Remove, keyed by block plus the id; RequestRow uses the
            // same key.
            if (!confirm.Confirm("block" + SelectedFriend)) { Refresh(); return; }
            string id = SelectedFriend;
            SelectedFriend = "";
            Act(hub.BlockAsync(id));
        }

        /// <summary>Hands out the game's download link, and writes what happened to the notice line.</summary>
        private void ShareGame()
        {
            ShareInvite.Share(msg => NoticeText.text = msg);
        }

        private void CopyCode()
        {
            // When a server is set without the UGS link, the button opens the account screen
            // instead of copying.
            if (NetSession.HasServer && !UgsServices.IsLinked) { OpenAccountScreen(); return; }
            // Copying needs a Ready hub, because the name comes from the backend.
            if (!hub || hub.State != SocialState.Ready) return;
            // Writes the friend code to the system clipboard.
            GUIUtility.systemCopyBuffer = hub.Backend.LocalName;
            NoticeText.text = "Copied " + hub.Backend.LocalName + ". Send it to a friend so they can add you.";
        }

        // ----- idle -----

        void Update()
        {
            // The idle loop runs only while the screen is shown.
            if (!IsOpen) return;
            if (Time.unscaledTime >= nextTick)
            {
                // Unscaled time keeps ticking when the game's time scale is zero.
                nextTick = Time.unscaledTime + 0.5f;
                // The half-second detail pass keeps the invite countdown and new messages current
                // without a full Refresh. After it, an empty directory search re-runs once
                // nextSearch has passed; Search sets that 5 seconds ahead, so the list re-polls
                // about every 5 seconds.
                if (hub && hub.State == SocialState.Ready) RefreshDetail(true);   // re-check invitation timeout + live messages
                // With an empty search open, pick up sign-ups, names and who's online as they change.
                if (hub && hub.State == SocialState.Ready && Current == Tab.Add && hub.Directory != null
                    && !searching && resultsQuery.Length == 0 && Time.unscaledTime >= nextSearch) Search("");
            }
        }

        public static string Initials(string name)
        {
            // Works on the sanitized name from here on.
            name = SocialRules.Sanitize(name);
            int tag = name.IndexOf('#');
            // A tag after # is dropped: alice#12 becomes alice and yields Al. A # at index 0 is
            // kept, so #12 yields #1.
            if (tag > 0) name = name.Substring(0, tag);
            // Empty names show ?. One character is upper-cased; otherwise the first letter is
            // upper-case and the second lower-case.
            if (name.Length == 0) return "?";
            return name.Length == 1 ? name.ToUpperInvariant()
                : char.ToUpperInvariant(name[0]).ToString() + char.ToLowerInvariant(name[1]);
        }

        /// <summary>Stable per-player avatar colour so friend circles don't each look the same.</summary>
        public static Color AvatarColor(string id)
        {
            // unchecked lets the hash wrap on overflow instead of throwing in a checked build.
            unchecked
            {
                // Example: id A gives 17*31+65 = 592. A null id hashes as empty, leaving 17.
                int h = 17; foreach (char c in id ?? "") h = h * 31 + c;
                // The low 16 bits pick the hue between 0 and 1, so 592 gives about 0.009.
                // Saturation and value are fixed, so every disc has the same tone.
                return Color.HSVToRGB((h & 0xffff) / 65535f, 0.55f, 0.75f);
            }
        }
    }
}
