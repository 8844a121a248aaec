using System;
using System.Collections.Generic;
using ElteRel.Game;
using ElteRel.Notifications;
using ElteRel.Social;
using ElteRel.Story;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Persistent, over every scene: what the social hub brings in while the player is anywhere in
    /// the game. An invitation gets a card to join or decline (and retry, when joining failed);
    /// friend requests, chat and invitations are posted to the notifications inbox; posted
    /// notifications show as banners while Notifications are on in Settings, and the hub's notices
    /// as short messages.
    /// </summary>
    public class SocialOverlay : MonoBehaviour
    {
        public static SocialOverlay Instance { get; private set; }

        /// <summary>The message pills, also used by the online match for its own announcements.</summary>
        public Toasts Toasts { get; private set; }

        enum CardMode { Asking, Joining, Failed }

        SocialHub hooked;
        RectTransform card;
        Text title, detail;
        Button join, decline, retry, dismiss;
        Invitation shown;
        CardMode mode;
        string failure = "";
        int shownSeconds = -1;

        readonly HashSet<string> seenRequests = new HashSet<string>();
        /// <summary>The unread chat notification per friend, updated in place while unread.</summary>
        readonly Dictionary<string, GameNotification> chats = new Dictionary<string, GameNotification>();
        readonly Dictionary<string, int> chatCounts = new Dictionary<string, int>();

        public static SocialOverlay Ensure()
        {
            // A destroyed overlay counts as missing and a new one is built.
            if (Instance) return Instance;
            var host = new GameObject("SocialOverlay");
            DontDestroyOnLoad(host);
            Instance = host.AddComponent<SocialOverlay>();
            Instance.Build(UiKit.OverlayCanvas("SocialCanvas", host.transform, 150));
            return Instance;
        }

        void Build(Canvas canvas)
        {
            Toasts = Toasts.Create(canvas.transform);

            var plate = UiKit.CardPanel("Invitation", canvas.transform);
            card = plate.rectTransform;
            UiKit.Anchor(card, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-380f, -270f), new Vector2(380f, -40f));
            var rim = plate.gameObject.AddComponent<Outline>();
            rim.effectColor = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.6f);
            rim.effectDistance = new Vector2(2f, -2f);

            UiKit.Anchor(UiKit.Label("Eyebrow", card, "G A M E   I N V I T A T I O N", 16, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold).rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(28f, -44f), new Vector2(-28f, -16f));
            title = UiKit.Heading("Title", card, "", 30, TextAnchor.MiddleLeft);
            // Names are player content, never markup.
            title.supportRichText = false;
            UiKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(28f, -90f), new Vector2(-28f, -46f));
            detail = UiKit.Label("Detail", card, "", 19, TextAnchor.UpperLeft, UiKit.Muted);
            UiKit.Anchor(detail.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(28f, -150f), new Vector2(-28f, -94f));

            join = CardButton("JoinInvite", "Join", Accept, UiKit.ButtonStyle.Primary, -420f);
            decline = CardButton("DeclineInvite", "Decline", Decline, UiKit.ButtonStyle.Plate, -218f);
            retry = CardButton("RetryJoin", "Retry", Retry, UiKit.ButtonStyle.Primary, -420f);
            dismiss = CardButton("CloseInvite", "Close", Hide, UiKit.ButtonStyle.Ghost, -218f);
            card.gameObject.SetActive(false);

            GameNotifications.Posted += OnPosted;
        }

        Button CardButton(string name, string caption, UnityEngine.Events.UnityAction action, UiKit.ButtonStyle style, float x)
        {
            var b = UiKit.Button(name, card, caption, action, style, 22, 56f);
            UiKit.Anchor((RectTransform)b.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(x, 18f), new Vector2(x + 190f, 74f));
            return b;
        }

        void OnDestroy()
        {
            GameNotifications.Posted -= OnPosted;
            Unhook();
            if (Instance == this) Instance = null;
        }

        // ---------------------------------------------------------- the hub

        void Update()
        {
            // The hub is made on demand (log-in, the Friends screen), and may be replaced.
            var hub = SocialHub.Instance;
            if (!ReferenceEquals(hub, hooked)) Hook(hub);
            if (shown == null) return;
            if (!hooked) { Hide(); return; }
            switch (mode)
            {
                case CardMode.Asking:
                    // Answered elsewhere, expired, cancelled by the friend: the hub's notice says which.
                    if (shown.State != InviteState.Pending || hooked.IncomingInvite != shown) { Hide(); return; }
                    if (Mathf.CeilToInt(shown.SecondsLeft(SocialHub.Clock())) != shownSeconds) Draw();
                    break;
                case CardMode.Failed:
                    if (retry.gameObject.activeSelf != CanRetry()) Draw();
                    break;
            }
        }

        void Hook(SocialHub hub)
        {
            Unhook();
            hooked = hub ? hub : null;
            if (!hooked) return;
            hooked.InviteReceived += OnInvite;
            hooked.Notice += OnNotice;
            hooked.ChatReceived += OnChat;
            hooked.Changed += OnChanged;
            OnChanged();
            var waiting = hooked.IncomingInvite;
            if (waiting != null && waiting.State == InviteState.Pending && !waiting.IsExpired(SocialHub.Clock())) Show(waiting);
        }

        void Unhook()
        {
            // Unsubscribed even from a destroyed hub: its events are plain C# events.
            if (ReferenceEquals(hooked, null)) return;
            hooked.InviteReceived -= OnInvite;
            hooked.Notice -= OnNotice;
            hooked.ChatReceived -= OnChat;
            hooked.Changed -= OnChanged;
            hooked = null;
        }

        void OnInvite(Invitation inv)
        {
            string name = SocialRules.SafeName(inv.FriendName);
            string setup = Setup(inv);
            GameNotifications.Post(NotificationKind.Invite, "Game invitation",
                name + " invited you to a game" + (setup.Length > 0 ? " (" + setup + ")" : "") + ".");
            Show(inv);
        }

        void OnNotice(string text)
        {
            // Answers to the player's own actions: shown whatever the banner setting.
            if (Toasts) Toasts.Show(text, Toasts.Kind.Info, 4f);
        }

        /// <summary>New friend requests go to the inbox, once each per run.</summary>
        void OnChanged()
        {
            if (!hooked) return;
            var fresh = new List<SocialRelation>();
            foreach (var r in hooked.Of(RelationKind.Incoming))
                if (seenRequests.Add(r.Id)) fresh.Add(r);
            if (fresh.Count == 1)
                GameNotifications.Post(NotificationKind.FriendRequest, "Friend request",
                    SocialRules.SafeName(fresh[0].Name) + " wants to be your friend.");
            else if (fresh.Count > 1)
                GameNotifications.Post(NotificationKind.FriendRequest, "Friend requests",
                    fresh.Count + " players want to be your friend.");
        }

        void OnChat(string friendId, ChatMessage message)
        {
            // Read at once in the open chat with them: nothing to announce.
            var screen = FindAnyObjectByType<FriendsScreen>();
            if (screen && screen.IsOpen && screen.Current == FriendsScreen.Tab.Friends && screen.SelectedFriend == friendId) return;
            string name = SocialRules.SafeName(hooked ? hooked.Find(friendId)?.Name : null);
            // Further messages while the first is unread update that one entry instead of filling
            // the inbox.
            if (chats.TryGetValue(friendId, out var n) && GameNotifications.Has(n) && !n.Read)
            {
                int count = (chatCounts.TryGetValue(friendId, out var c) ? c : 1) + 1;
                chatCounts[friendId] = count;
                n.Title = name + " · " + count + " messages";
                n.Body = message.text;
                n.At = DateTime.Now;
                GameNotifications.Updated(n);
                Banner(n);
                return;
            }
            chatCounts[friendId] = 1;
            chats[friendId] = GameNotifications.Post(NotificationKind.Message, name, message.text);
        }

        void OnPosted(GameNotification n)
        {
            // An invitation has its own card.
            if (n.Kind != NotificationKind.Invite) Banner(n);
        }

        /// <summary>A notification as an in-game banner, while Notifications are on.</summary>
        void Banner(GameNotification n)
        {
            if (!Toasts || !GameNotifications.Enabled) return;
            Toasts.Show("<b>" + n.Title + "</b>  " + n.Body,
                n.Kind == NotificationKind.Reward ? Toasts.Kind.Good : Toasts.Kind.Info, 4f);
        }

        // ---------------------------------------------------------- the invitation card

        void Show(Invitation inv)
        {
            shown = inv;
            mode = CardMode.Asking;
            failure = "";
            card.gameObject.SetActive(true);
            Draw();
        }

        void Hide()
        {
            shown = null;
            card.gameObject.SetActive(false);
        }

        void Decline()
        {
            if (hooked && shown != null && mode == CardMode.Asking) hooked.DeclineInvite();
            Hide();
        }

        async void Accept()
        {
            var hub = hooked;
            var inv = shown;
            if (!hub || inv == null || mode != CardMode.Asking) return;
            mode = CardMode.Joining;
            Draw();
            Finish(inv, await hub.AcceptInviteAsync());
        }

        async void Retry()
        {
            var hub = hooked;
            var inv = shown;
            if (!hub || inv == null || mode != CardMode.Failed) return;
            mode = CardMode.Joining;
            Draw();
            Finish(inv, await hub.RetryJoinAsync());
        }

        /// <summary>Joined: the match scene follows and the card goes. Failed: the reason, with Retry
        /// while the game may still be there.</summary>
        void Finish(Invitation inv, string error)
        {
            if (!this || shown != inv) return;
            if (error == null) { Hide(); return; }
            failure = error;
            mode = CardMode.Failed;
            Draw();
        }

        bool CanRetry()
            => hooked && shown != null && hooked.LastAccepted == shown && shown.AcceptedAt >= 0f
               && SocialHub.Clock() - shown.AcceptedAt <= SocialHub.RetrySeconds;

        void Draw()
        {
            if (shown == null) return;
            string name = SocialRules.SafeName(shown.FriendName);
            shownSeconds = Mathf.CeilToInt(shown.SecondsLeft(SocialHub.Clock()));
            string setup = Setup(shown);
            switch (mode)
            {
                case CardMode.Asking:
                    title.text = name + " invites you to a game";
                    detail.text = (setup.Length > 0 ? setup + "\n" : "") + $"Answer within {shownSeconds} s.";
                    break;
                case CardMode.Joining:
                    title.text = "Joining " + name + "'s game…";
                    detail.text = setup;
                    break;
                default:
                    title.text = "Couldn't join " + name + "'s game";
                    detail.text = failure;
                    break;
            }
            join.gameObject.SetActive(mode == CardMode.Asking);
            decline.gameObject.SetActive(mode == CardMode.Asking);
            retry.gameObject.SetActive(mode == CardMode.Failed && CanRetry());
            dismiss.gameObject.SetActive(mode == CardMode.Failed);
        }

        /// <summary>The table and difficulty the invitation announces; empty when it names neither.</summary>
        static string Setup(Invitation inv)
        {
            var parts = new List<string>();
            var map = MapCatalog.Get(inv.MapId);
            if (map != null) parts.Add(map.displayName);
            if (FriendDifficultyRules.IsChosen(inv.Level))
                parts.Add(FriendDifficultyRules.Name(inv.Level) + " · " + FriendDifficultyRules.RewardText(inv.Level));
            return string.Join(" · ", parts);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Instance = null;
    }
}
