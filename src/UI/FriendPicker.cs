/*
 * Builds a full-screen overlay card that lists Mr Pool first and then the social hub's friends,
 * and turns taps on that card into calls on the main menu. Create builds the whole UI once and
 * leaves it hidden. Open gets the hub, subscribes Refresh to its Changed event, shows the overlay
 * and starts connecting. Refresh throws away every row and rebuilds the list from the hub's
 * current state, and Close hides the overlay and unsubscribes. Each action closes the picker
 * before it calls the menu, so the overlay never stays over the screen it opens.
 */
using System.Collections.Generic;
using ElteRel.Net;
using ElteRel.Social;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// The "Play with Friends" card's list: Mr Pool, who is always free, then the friends. Tapping a
    /// friend who is online invites them through the Friends screen, which shows the invitation
    /// counting down; the match starts when they join.
    /// </summary>
    public class FriendPicker : MonoBehaviour
    {
        /// <summary>
        /// Set only by Create, and each action checks it before use.
        /// </summary>
        private MainMenu menu;
        /// <summary>
        /// Null until the first Open, which is why Close and OnDestroy test it before
        /// unsubscribing.
        /// </summary>
        private SocialHub hub;
        private RectTransform root, list;
        private Text status;
        private Button logIn;

        /// <summary>
        /// Refresh checks this, so a late hub event does no work while the overlay is hidden.
        /// </summary>
        public bool IsOpen => root && root.gameObject.activeSelf;

        public static FriendPicker Create(Transform canvas, MainMenu menu)
        {
            // Layer 5 is Unity's built-in UI layer.
            var go = new GameObject("FriendPicker", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            // Its own sorting, above the menu, and its own raycaster to take clicks.
            var c = go.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = 24;
            go.AddComponent<GraphicRaycaster>();
            var picker = go.AddComponent<FriendPicker>();
            picker.menu = menu;
            picker.Build();
            // Only the dim root is hidden, so the component and its canvas stay alive between
            // openings.
            picker.root.gameObject.SetActive(false);
            return picker;
        }

        public void Open()
        {
            hub = SocialHub.GetOrCreate();
            // Removed first, so opening twice never subscribes twice.
            hub.Changed -= Refresh;
            hub.Changed += Refresh;
            root.gameObject.SetActive(true);
            // Moves the picker after its siblings under the same canvas.
            transform.SetAsLastSibling();
            // Not awaited: the list shows what is known now and redraws when the hub changes.
            hub.ConnectAsync();
            // Called directly because ConnectAsync is not awaited, so the first draw shows the
            // hub's present state.
            Refresh();
        }

        public void Close()
        {
            root.gameObject.SetActive(false);
            // If the picker was never opened, hub is null and there is nothing to unsubscribe.
            if (hub) hub.Changed -= Refresh;
        }

        /// <summary>
        /// Stops the hub from calling Refresh on a destroyed picker.
        /// </summary>
        void OnDestroy() { if (hub) hub.Changed -= Refresh; }

        private void Build()
        {
            var dim = UiKit.Panel("Dim", transform, new Color(0.010f, 0.012f, 0.014f, 0.82f), 0, true);
            root = dim.rectTransform;
            UiKit.Stretch(root);

            var card = UiKit.CardPanel("Card", root);
            UiKit.FitToScreen(card.rectTransform, 20f);
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-560f, -400f), new Vector2(560f, 400f));

            UiKit.Anchor(UiKit.Label("Eyebrow", card.transform, "P L A Y   W I T H   F R I E N D S", 18, TextAnchor.UpperLeft, UiKit.Gold, FontStyle.Bold).rectTransform,
                new Vector2(0f, 1f), new Vector2(0.7f, 1f), new Vector2(44f, -56f), new Vector2(0f, -28f));
            UiKit.Anchor(UiKit.Heading("Title", card.transform, "Choose a friend", 54, TextAnchor.UpperLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0.7f, 1f), new Vector2(40f, -126f), new Vector2(0f, -52f));
            UiKit.Anchor(UiKit.Label("Subtitle", card.transform,
                    "Tap a friend who's online and they get your invitation; the match starts when they join. Mr Pool is always free.",
                    19, TextAnchor.UpperLeft, UiKit.Muted).rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(44f, -186f), new Vector2(-44f, -132f));

            var back = UiKit.Button("Back", card.transform, "← Back", Close, UiKit.ButtonStyle.Ghost, 22, 56f);
            UiKit.Anchor((RectTransform)back.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-210f, -96f), new Vector2(-40f, -40f));

            // The out parameter gives back the content transform that Refresh clears and fills
            // with rows.
            var scroll = UiKit.ScrollList("List", card.transform, out list, 8f, 4);
            UiKit.Anchor((RectTransform)scroll.transform, Vector2.zero, Vector2.one, new Vector2(40f, 112f), new Vector2(-40f, -198f));

            status = UiKit.Label("Status", card.transform, "", 20, TextAnchor.MiddleLeft, UiKit.Cream);
            UiKit.Anchor(status.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(44f, 30f), new Vector2(-520f, 94f));

            logIn = UiKit.Button("LogIn", card.transform, "Log In / Sign Up", OpenAccount, UiKit.ButtonStyle.Primary, 21, 58f);
            UiKit.Anchor((RectTransform)logIn.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-500f, 34f), new Vector2(-280f, 92f));
            var friends = UiKit.Button("Friends", card.transform, "All Friends", OpenFriends, UiKit.ButtonStyle.Plate, 21, 58f);
            UiKit.Anchor((RectTransform)friends.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-264f, 34f), new Vector2(-44f, 92f));
        }

        private void Refresh()
        {
            // Also returns when the hub object has been destroyed, because Unity's bool check on
            // it is then false.
            if (!IsOpen || !hub) return;
            // Rows are never updated in place: every change clears the list and redraws it, with
            // Mr Pool on top.
            UiKit.Clear(list);
            MrPoolFriend.Row(list, PlayMrPool, 76f);

            bool ready = hub.State == SocialState.Ready;
            // As on the Friends screen: friends through the ElteRel server need an account.
            bool needsLogin = (hub.Directory != null || (NetSession.HasServer && !UgsServices.IsLinked)) && !AccountClient.LoggedIn;
            logIn.gameObject.SetActive(needsLogin);
            if (!ready)
            {
                // The login prompt takes precedence except while connecting, so "Connecting…"
                // still shows during a connect. An Error state shows the hub's own message.
                status.text = needsLogin && hub.State != SocialState.Connecting ? "Log in or sign up to play with your friends."
                    : hub.State switch
                    {
                        SocialState.NotLinked => "Friends aren't available in this build.",
                        SocialState.Connecting => "Connecting…",
                        SocialState.Error => hub.Error,
                        _ => "Not connected.",
                    };
                return;
            }

            // Copied into a new list so the sort below leaves the hub's collection untouched.
            var friends = new List<SocialRelation>(hub.Of(RelationKind.Friend));
            // Who can play now comes first, then by name, the same on every machine.
            friends.Sort((a, b) => Rank(a.Status) == Rank(b.Status)
                ? string.CompareOrdinal(a.Name, b.Name) : Rank(a.Status).CompareTo(Rank(b.Status)));
            int online = 0;
            foreach (var f in friends)
            {
                FriendRow(f);
                if (f.Status == FriendStatus.Online) online++;
            }
            // For example, online = 1 gives "1 friend online." and online = 3 gives "3 friends
            // online."
            status.text = friends.Count == 0 ? "No friends yet. Add some from All Friends."
                : online == 0 ? "None of your friends is online right now."
                : $"{online} friend{(online == 1 ? "" : "s")} online.";
        }

        /// <summary>
        /// Any status other than Online, InMatch and Away ranks 3, last in the list.
        /// </summary>
        private static int Rank(FriendStatus s) => s switch
        {
            FriendStatus.Online => 0, FriendStatus.InMatch => 1, FriendStatus.Away => 2, _ => 3,
        };

        private void FriendRow(SocialRelation f)
        {
            // Null means an invite can be sent now. Otherwise the string is the reason it cannot,
            // and it may be shown as the row's second line.
            string why = hub.InviteUnavailable(f.Id);
            // Only a pending invite counts, so an invite in any other state lets the row fall back
            // to its normal look.
            bool invited = hub.OutgoingInvites.TryGetValue(f.Id, out var pending) && pending.State == InviteState.Pending;

            var row = UiKit.Panel("Friend " + f.Name, list, new Color(1f, 1f, 1f, 0.04f), 12, true);
            UiKit.Size(row, 76f);
            var layout = UiKit.Row(row, 10f);
            layout.padding = new RectOffset(10, 10, 6, 6);
            var button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = row;
            // The lambda captures just this id string.
            string id = f.Id;
            button.onClick.AddListener(() => Invite(id));
            // A friend already invited can still be tapped: the Friends screen shows the countdown.
            button.interactable = why == null || invited;

            var text = UiKit.Rect("Text", row.transform);
            UiKit.Size(text, 60f, 0f, 1f);
            var name = UiKit.Label("Name", text, f.Name, 21, TextAnchor.UpperLeft, UiKit.Cream, FontStyle.Bold);
            // Names are player content, never markup.
            name.supportRichText = false;
            UiKit.Anchor(name.rectTransform, new Vector2(0f, 0.5f), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
            // Checked in order: a pending invite, then inviteable, then the block reason for a
            // friend who is online, and otherwise the described status.
            string line = invited ? "Invited: waiting for an answer"
                : why == null ? "● Online · tap to invite"
                : f.Status == FriendStatus.Online ? why
                : "● " + SocialRules.Describe(f.Status);
            var sub = UiKit.Label("Sub", text, line, 16, TextAnchor.LowerLeft,
                why == null || invited ? UiKit.Success : UiKit.Muted);
            sub.supportRichText = false;
            UiKit.Anchor(sub.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0.5f), Vector2.zero, Vector2.zero);

            var disc = UiKit.Panel("Avatar", row.transform, FriendsScreen.AvatarColor(f.Id), 0, false);
            disc.sprite = UiKit.Circle;
            UiKit.Size(disc, 56f, 56f);
            // The avatar is created after the text, so this moves it to the left end of the row
            // layout.
            disc.transform.SetAsFirstSibling();
            var initials = UiKit.Label("Initials", disc.transform, FriendsScreen.Initials(f.Name), 20, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold);
            initials.supportRichText = false;
            UiKit.Stretch(initials.rectTransform);

            // The Invite pill appears only when a new invite can actually be sent.
            if (why == null && !invited)
            {
                var pill = UiKit.Panel("Invite", row.transform, UiKit.Primary, 12, false);
                UiKit.Size(pill, 44f, 110f);
                UiKit.Stretch(UiKit.Label("Text", pill.transform, "Invite", 19, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold).rectTransform);
            }
        }

        /// <summary>
        /// The picker closes and the Friends screen opens before InviteFriend is called, so the
        /// countdown shows on that screen. Friends is checked after OpenFriends.
        /// </summary>
        private void Invite(string friendId)
        {
            // Without a menu the tap does nothing, and the picker stays open.
            if (!menu) return;
            Close();
            menu.OpenFriends();
            if (menu.Friends) menu.Friends.InviteFriend(friendId);
        }

        private void PlayMrPool()
        {
            Close();
            if (menu) menu.PlayWithMrPoolNow();
        }

        private void OpenFriends()
        {
            // Friends can be added from All Friends, which is the hint the empty-list status
            // gives.
            Close();
            if (menu) menu.OpenFriends();
        }

        private void OpenAccount()
        {
            Close();
            // Opens the account screen in log-in mode, the action for the needsLogin prompt.
            if (menu) menu.OpenAccount(AccountScreen.Mode.LogIn);
        }
    }
}
