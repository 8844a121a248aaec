using System;
using System.Threading.Tasks;
using ElteRel.Net;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// A player's ranked profile, read from the server (<see cref="RankedClient.ProfileAsync"/>):
    /// picture, name, rank and rating, record, peak, the relation to you, and the latest ranked
    /// games. An empty id is your own profile. It shares the leaderboards' sorting order and is
    /// placed after them, so a profile opened from a board row draws above it.
    /// </summary>
    public class ProfileScreen : MonoBehaviour
    {
        RectTransform root;
        RectTransform header;
        RectTransform list;
        Text status;
        Text historyTitle;
        Button logInButton;
        /// <summary>The id the screen is showing; a reply for any other id is dropped.</summary>
        string requested = "";

        public bool IsOpen => root && root.gameObject.activeSelf;

        public static ProfileScreen Create(Transform canvas)
        {
            // Layer 5 is Unity's built-in UI layer.
            var go = new GameObject("Profile", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            // The leaderboards' order (27): among equal orders the later sibling draws on top.
            var c = go.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = 27;
            go.AddComponent<GraphicRaycaster>();
            var screen = go.AddComponent<ProfileScreen>();
            screen.Build();
            // Only the dim root is hidden, so the component stays alive while closed.
            screen.root.gameObject.SetActive(false);
            return screen;
        }

        void Build()
        {
            var dim = UiKit.Panel("Dim", transform, new Color(0.01f, 0.012f, 0.014f, 0.86f), raycast: true);
            root = dim.rectTransform;
            UiKit.Stretch(root);

            var card = UiKit.CardPanel("Card", root);
            UiKit.FitToScreen(card.rectTransform, 20f);
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-560f, -420f), new Vector2(560f, 420f));

            UiKit.Anchor(UiKit.Label("Eyebrow", card.transform, "R A N K E D   P R O F I L E", 18, TextAnchor.UpperLeft, UiKit.Gold,
                FontStyle.Bold).rectTransform, new Vector2(0f, 1f), new Vector2(0.6f, 1f), new Vector2(44f, -56f), new Vector2(0f, -28f));
            UiKit.Anchor(UiKit.Button("Back", card.transform, "← Back", Close, UiKit.ButtonStyle.Ghost, 22, 56f).transform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-210f, -96f), new Vector2(-40f, -40f));

            // Picture, name, rank and record: filled by Show.
            header = UiKit.Rect("Header", card.transform);
            UiKit.Anchor(header, new Vector2(0f, 1f), Vector2.one, new Vector2(44f, -330f), new Vector2(-44f, -100f));

            historyTitle = UiKit.Label("HistoryTitle", card.transform, "RECENT RANKED GAMES", 15, TextAnchor.LowerLeft, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(historyTitle.rectTransform, new Vector2(0f, 1f), Vector2.one, new Vector2(44f, -370f), new Vector2(-44f, -340f));
            UiKit.Anchor(UiKit.ScrollList("History", card.transform, out list, 6f, 2).transform, Vector2.zero, Vector2.one,
                new Vector2(44f, 40f), new Vector2(-44f, -376f));

            status = UiKit.Label("Status", card.transform, "", 22, TextAnchor.MiddleCenter, UiKit.Muted);
            UiKit.Anchor(status.rectTransform, new Vector2(0f, 0.3f), new Vector2(1f, 0.6f), new Vector2(60f, 0f), new Vector2(-60f, 0f));

            logInButton = UiKit.Button("LogIn", card.transform, "Log In / Sign Up", OpenAccount, UiKit.ButtonStyle.Primary, 22, 58f);
            UiKit.Anchor(logInButton.transform, new Vector2(0.5f, 0.3f), new Vector2(0.5f, 0.3f), new Vector2(-160f, -29f), new Vector2(160f, 29f));
            logInButton.gameObject.SetActive(false);
        }

        /// <summary>Opens on a player's profile; an empty id is your own.</summary>
        public void Open(string playerId)
        {
            root.gameObject.SetActive(true);
            transform.SetAsLastSibling();
            requested = playerId ?? "";
            UiKit.Clear(header);
            UiKit.Clear(list);
            historyTitle.gameObject.SetActive(false);
            logInButton.gameObject.SetActive(false);
            _ = Load(requested);
        }

        public void Close() => root.gameObject.SetActive(false);

        void Update()
        {
            if (IsOpen && Input.PointerInput.EscapePressedThisFrame()) Close();
        }

        async Task Load(string id)
        {
            if (DevMode.IsActive)
            {
                // Developer mode stays offline; the simulated entry of the preview board stands in for your own.
                var me = RankedClient.Me;
                bool own = id == "" || id == AccountClient.PlayerId || (me != null && id == me.id);
                if (own && me != null) ShowEntry(me, 0, null, "self");
                SetStatus(own && me != null
                    ? "DEV PREVIEW: a simulated entry. Ranked profiles come from the server, which developer mode never calls."
                    : "Developer mode never calls the server, so there is no profile to show.");
                return;
            }
            if (!RankedClient.Available)
            {
                bool canLogIn = !AccountClient.LoggedIn && NetSession.HasServer;
                logInButton.gameObject.SetActive(canLogIn);
                SetStatus(canLogIn ? "Log in to see ranked profiles and your own rank."
                    : AccountClient.LoggedIn ? "No ElteRel server is set for this game." : "Ranked profiles need the ElteRel server.");
                return;
            }

            SetStatus("Loading the profile…");
            try
            {
                var reply = await RankedClient.ProfileAsync(id);
                // Another profile was opened, or the screen closed, while this one was on its way.
                if (id != requested || !IsOpen) return;
                ShowEntry(reply.player, reply.peak, reply.history, reply.relation);
                SetStatus("");
            }
            catch (AccountException e)
            {
                if (id == requested) SetStatus("Couldn't load the profile: " + e.Message);
            }
        }

        void SetStatus(string text) { if (status) status.text = text; }

        void ShowEntry(RankedClient.Entry e, int peak, RankedClient.HistoryItem[] history, string relation)
        {
            UiKit.Clear(header);
            var info = e.Rank;

            var pfp = PfpView.Create(header, e.pfp, e.name, 150f, e.id);
            pfp.anchorMin = pfp.anchorMax = new Vector2(0f, 1f);
            pfp.anchoredPosition = new Vector2(75f, -75f);

            var name = UiKit.Heading("Name", header, e.name, 46, TextAnchor.UpperLeft);
            // Names come from the server as players typed them, so markup shows as text.
            name.supportRichText = false;
            UiKit.Anchor(name.rectTransform, new Vector2(0f, 1f), Vector2.one, new Vector2(180f, -62f), new Vector2(0f, 0f));

            var emblem = UiKit.Panel("Emblem", header, Color.white, 0, false);
            emblem.sprite = RankArt.Emblem(info.Tier);
            UiKit.Anchor(emblem.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(180f, -122f), new Vector2(236f, -66f));
            string place = e.position > 0 ? $"   <color=#C9C2A8>#{e.position} on the Elo board</color>" : "   <color=#C9C2A8>unplaced</color>";
            UiKit.Anchor(UiKit.Label("Rank", header, $"<color=#{RankArt.Hex(info.Tier)}>{info.Label}</color>   {e.elo} Elo{place}", 26,
                TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold).rectTransform,
                new Vector2(0f, 1f), Vector2.one, new Vector2(248f, -122f), new Vector2(0f, -66f));

            string peakText = peak > 0 ? $"   ·   peak {peak} Elo" : "";
            UiKit.Anchor(UiKit.Label("Record", header,
                $"{e.games} game{(e.games == 1 ? "" : "s")}   ·   {e.wins}W {e.losses}L   ·   {e.WinRate:P0} won{peakText}", 21,
                TextAnchor.MiddleLeft, UiKit.Cream).rectTransform,
                new Vector2(0f, 1f), Vector2.one, new Vector2(180f, -170f), new Vector2(0f, -130f));

            string rel = Relation(relation);
            if (rel.Length > 0)
                UiKit.Anchor(UiKit.Label("Relation", header, rel, 19, TextAnchor.MiddleLeft, UiKit.Success, FontStyle.Italic).rectTransform,
                    new Vector2(0f, 1f), Vector2.one, new Vector2(180f, -212f), new Vector2(0f, -176f));

            UiKit.Clear(list);
            historyTitle.gameObject.SetActive(history != null);
            if (history == null) return;
            foreach (var h in history) HistoryRow(h);
            if (history.Length == 0)
                UiKit.Size(UiKit.Label("None", list, "No ranked games yet.", 20, TextAnchor.MiddleLeft, UiKit.Muted), height: 44f);
        }

        static string Relation(string relation) => relation switch
        {
            "friend" => "Your friend",
            "incoming" => "Sent you a friend request",
            "outgoing" => "Friend request sent",
            "blocked" => "Blocked",
            _ => "",
        };

        void HistoryRow(RankedClient.HistoryItem h)
        {
            var row = UiKit.Panel("Game", list, UiKit.CardLight, 10, false);
            UiKit.Size(row, height: 50f);
            bool rated = h.state == "done";
            UiKit.Anchor(UiKit.Label("Outcome", row.transform, h.won ? "Won" : "Lost", 20, TextAnchor.MiddleLeft,
                h.won ? UiKit.Success : new Color(1f, 0.54f, 0.48f), FontStyle.Bold).rectTransform,
                Vector2.zero, new Vector2(0.12f, 1f), new Vector2(16f, 0f), Vector2.zero);
            var vs = UiKit.Label("Opponent", row.transform, "vs  " + h.opponent, 20, TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold);
            // Names come from the server as players typed them, so markup shows as text.
            vs.supportRichText = false;
            UiKit.Anchor(vs.rectTransform, new Vector2(0.12f, 0f), new Vector2(0.55f, 1f), Vector2.zero, Vector2.zero);
            string delta = rated ? $"<color={(h.delta >= 0 ? "#73D98C" : "#FF8A7A")}>{h.delta:+0;-0} Elo</color>" : "<color=#C9C2A8>not rated</color>";
            UiKit.Anchor(UiKit.Label("Delta", row.transform, delta, 20, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold).rectTransform,
                new Vector2(0.55f, 0f), new Vector2(0.72f, 1f), Vector2.zero, Vector2.zero);
            UiKit.Anchor(UiKit.Label("When", row.transform, When(h.at), 18, TextAnchor.MiddleRight, UiKit.Muted).rectTransform,
                new Vector2(0.72f, 0f), Vector2.one, Vector2.zero, new Vector2(-16f, 0f));
        }

        /// <summary>The server's times are Unix milliseconds; 0 is unknown.</summary>
        static string When(long at)
        {
            if (at <= 0) return "";
            var local = DateTimeOffset.FromUnixTimeMilliseconds(at).LocalDateTime;
            return local.Date == DateTime.Today ? "today " + local.ToString("HH:mm") : local.ToString("d MMM HH:mm");
        }

        void OpenAccount()
        {
            var menu = GetComponentInParent<MainMenu>();
            if (!menu) return;
            Close();
            menu.OpenAccount(AccountScreen.Mode.LogIn);
        }
    }
}
