/*
 * Two overlay screens for competitive play: a result card shown after a ranked or rated game, and
 * a paged global leaderboard. RankedResultPanel is a lazily built singleton that survives scene
 * loads. Show fills it through Present, Update then calls Animate every frame on unscaled time so
 * the Elo count, emblem and progress bar sweep from the old rating to the new one, and Close hides
 * it for reuse. RankedLeaderboardScreen builds its own sorted canvas in Create; Open and Show pick
 * a board and Reload it. Load fetches pages from RankedClient, or from RankedDev in dev mode, and
 * drops stale replies by checking a generation counter, while Row turns each entry into a tappable
 * row that opens the player's profile.
 */
using System.Threading.Tasks;
using ElteRel.Net;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// The competitive outcome card: a win/loss, the Elo change, and the resulting rank,
    /// announcing a promotion/demotion grandly.
    /// </summary>
    public class RankedResultPanel : MonoBehaviour
    {
        /// <summary>
        /// Runs before the first scene loads and clears the static, so a play session never starts
        /// with a reference left over from an earlier one when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Current = null;

        /// <summary>
        /// The one live panel. Show tests it with Unity's overloaded bool, so a destroyed panel
        /// counts as missing and is rebuilt.
        /// </summary>
        public static RankedResultPanel Current { get; private set; }
        /// <summary>
        /// Non-null only while the card is presented; Update does nothing while it is null, and
        /// Close sets it back to null.
        /// </summary>
        public RankedClient.Result Result { get; private set; }
        public Text EloText { get; private set; }
        public Text HeadlineText { get; private set; }
        public Text BannerText { get; private set; }
        public Text EyebrowText { get; private set; }
        /// <summary>
        /// Promoted and Demoted are set only by Present, and only for results whose state is
        /// "done".
        /// </summary>
        public bool Promoted { get; private set; }
        public bool Demoted { get; private set; }

        private Image emblem;
        private Image progressFill;
        private Text rankText;
        private Text progressText;
        /// <summary>
        /// Seconds since Present, summed from unscaled delta time, so the animation still runs
        /// while the game's time scale is zero.
        /// </summary>
        private float shown;
        /// <summary>
        /// Unscaled time at Present, used to time the emblem pop independently of the shown
        /// counter.
        /// </summary>
        private float t0;
        private RectTransform card;

        /// <summary>
        /// A null result shows nothing and returns null. Otherwise the panel is built once, and
        /// later calls overwrite the same card's contents and replay its animation.
        /// </summary>
        public static RankedResultPanel Show(RankedClient.Result r, RankedClient.Entry opponent)
        {
            if (r == null) return null;
            if (!Current)
            {
                var go = new GameObject("RankedResult");
                DontDestroyOnLoad(go);
                var canvas = UiKit.OverlayCanvas("RankedResultCanvas", go.transform, 90);
                Current = canvas.gameObject.AddComponent<RankedResultPanel>();
                Current.Build(canvas.transform);
            }
            Current.Present(r, opponent);
            return Current;
        }

        /// <summary>
        /// Lays out the card top-down: every element is anchored to the card's top edge with
        /// negative offsets, so the stack reads eyebrow, headline, emblem, Elo, rank, progress bar
        /// and progress text, with the banner and the Continue button anchored to the bottom edge.
        /// </summary>
        private void Build(Transform parent)
        {
            // The dim layer catches raycasts, so clicks cannot reach UI behind the card while it
            // is open.
            var dim = UiKit.Panel("Dim", parent, new Color(0, 0, 0, 0.6f), raycast: true);
            UiKit.Stretch(dim.rectTransform);
            var c = UiKit.CardPanel("Card", dim.transform);
            card = c.rectTransform;
            // Zero anchors with offsets of ±380 and ±280 give a nominal card of 760 by 560 centred
            // on screen.
            UiKit.Anchor(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-380, -280), new Vector2(380, 280));
            UiKit.FitToScreen(card);

            EyebrowText = UiKit.Label("Eyebrow", card, "R A N K E D   R E S U L T", 16, TextAnchor.UpperCenter, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(EyebrowText.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(20, -46), new Vector2(-20, -18));

            HeadlineText = UiKit.Heading("Headline", card, "", 52, TextAnchor.UpperCenter);
            UiKit.Anchor(HeadlineText.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(20, -112), new Vector2(-20, -46));

            // The rank emblem. The visual heart of the moment.
            emblem = UiKit.Panel("Emblem", card, Color.white, radius: 0, raycast: false);
            UiKit.Anchor(emblem.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(-60, -250), new Vector2(60, -130));

            EloText = UiKit.Heading("Elo", card, "", 40, TextAnchor.MiddleCenter);
            UiKit.Anchor(EloText.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(20, -310), new Vector2(-20, -252));

            rankText = UiKit.Label("Rank", card, "", 22, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold);
            UiKit.Anchor(rankText.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(20, -350), new Vector2(-20, -312));

            // Progress to the next rank.
            var bar = UiKit.Panel("Progress", card, new Color(1, 1, 1, 0.08f), radius: 8);
            UiKit.Anchor(bar.rectTransform, new Vector2(0.12f, 1), new Vector2(0.88f, 1), new Vector2(0, -378), new Vector2(0, -360));
            progressFill = UiKit.Panel("Fill", bar.transform, UiKit.Gold, radius: 8);
            // Anchored from the bar's left edge with anchorMax.x at 0 and zero offsets, the fill
            // starts with no width. Animate widens it by setting anchorMax.x to the progress
            // fraction, so 0.4 fills 40% of the bar.
            UiKit.Anchor(progressFill.rectTransform, Vector2.zero, new Vector2(0, 1), Vector2.zero, Vector2.zero);
            progressText = UiKit.Label("ProgressText", card, "", 16, TextAnchor.MiddleCenter, UiKit.Muted, FontStyle.Normal);
            UiKit.Anchor(progressText.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(20, -408), new Vector2(-20, -382));

            // The grand promotion/demotion banner.
            BannerText = UiKit.Label("Banner", card, "", 24, TextAnchor.MiddleCenter, UiKit.Gold, FontStyle.Bold);
            // Wrapping plus best fit between 12 and 24 points lets a long rank label or an
            // appended note shrink to fit the 60-unit banner strip instead of overflowing.
            BannerText.horizontalOverflow = HorizontalWrapMode.Wrap;
            BannerText.resizeTextForBestFit = true;
            BannerText.resizeTextMinSize = 12;
            BannerText.resizeTextMaxSize = 24;
            UiKit.Anchor(BannerText.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(20, 90), new Vector2(-20, 150));

            // Continue calls Close, which hides the card and stops the per-frame animation.
            UiKit.Anchor(UiKit.Button("Continue", card, "Continue ▶", Close, UiKit.ButtonStyle.Primary, 24, 60)
                .transform as RectTransform, new Vector2(0.3f, 0), new Vector2(0.7f, 0), new Vector2(0, 22), new Vector2(0, 82));
        }

        /// <summary>
        /// Resets the timer each time, so a repeated Show replays the count-up from the pre-game
        /// Elo.
        /// </summary>
        private void Present(RankedClient.Result r, RankedClient.Entry opponent)
        {
            Result = r;
            gameObject.SetActive(true);
            shown = 0;
            t0 = Time.unscaledTime;

            var from = r.From;
            var to = r.To;
            // The rank change comes from comparing the To rank against the From rank. Unrated
            // results are never promotions or demotions, even if the two ranks differ.
            Promoted = r.state == "done" && to.CompareTo(from) > 0;
            Demoted = r.state == "done" && to.CompareTo(from) < 0;

            // Results of kind "room" get a different eyebrow; every other kind keeps the ranked
            // wording.
            EyebrowText.text = r.kind == "room" ? "R A T E D   G A M E" : "R A N K E D   R E S U L T";

            // The note is appended only in the rated branch below; the not-rated banner ignores
            // it.
            string note = string.IsNullOrEmpty(r.note) ? "" : $"\n<size=17><color=#C9C2A8>{r.note}</color></size>";
            // Anything other than "done" is shown as unrated. The banner gives the reason with a
            // period added, plus a fixed line saying the Elo did not change.
            if (r.state != "done")
            {
                HeadlineText.text = "<color=#F7F2DB>Not rated</color>";
                BannerText.text = $"<size=19><color=#C9C2A8>{r.reason}.</color></size>\nNo Elo was gained or lost.";
            }
            else
            {
                HeadlineText.text = r.won ? "<color=#73D98C>VICTORY</color>" : "<color=#FF8A7A>DEFEAT</color>";
                string banner;
                // Banner precedence is promotion, then demotion, then a muted opponent line. With
                // no opponent and no rank change the banner holds only the note, if there is one.
                if (Promoted)
                    banner = $"PROMOTED TO <color=#{RankArt.Hex(to.Tier)}>{to.Label.ToUpperInvariant()}</color>!";
                else if (Demoted)
                    banner = $"<color=#FF9966>Dropped to {to.Label}</color>";
                else
                    banner = opponent != null
                        ? $"<size=19><color=#C9C2A8>vs {opponent.name} ({opponent.elo})</color></size>"
                        : "";
                BannerText.text = banner + note;
            }

            // Draws the starting frame at once, so the card never shows values from an earlier
            // presentation before the first Update.
            Animate(0);
        }

        // The Elo bar and emblem animate on PRESENTATION, not on receipt.
        private void Animate(float k)
        {
            // k is animation progress: 0 at presentation and 1 or more once finished. Values above
            // 1 are clamped, so later frames repeat the final state.
            var r = Result;
            // A cubic ease-out, e = 1 − (1 − k)³. At k = 0.5, e = 0.875, so the number rises
            // quickly and then settles.
            float e = 1f - Mathf.Pow(1f - Mathf.Clamp01(k), 3);

            // For example, before 1200, after 1216 and k = 0.5 give 1200 + 0.875 × 16 = 1214.
            int elo = Mathf.RoundToInt(Mathf.Lerp(r.before, r.after, e));

            // The games count passed to RankInfo.Of goes up by one only for a rated result once k
            // reaches 1, so the rank shown on the final frame counts the game just played.
            var info = RankInfo.Of(elo, r.gamesFrom + (r.state == "done" && k >= 1 ? 1 : 0));
            // The delta format "+0;-0" always shows a sign: +16 or -16, and zero shows as +0,
            // coloured green because it is not negative.
            EloText.text = r.state == "done"
                ? $"{elo}   <size=30><color={(r.delta >= 0 ? "#73D98C" : "#FF8A7A")}>{r.delta:+0;-0} Elo</color></size>"
                : $"{elo}";

            emblem.sprite = RankArt.Emblem(info.Tier);
            // A promotion gets a bigger pop.
            float pop = Promoted && k >= 1 ? 1f + 0.12f * Mathf.Sin(Mathf.Min(1, (Time.unscaledTime - t0 - 1.2f) * 3) * Mathf.PI) : 1f;
            emblem.rectTransform.localScale = Vector3.one * pop;

            // For rated games, the previous rank and the pre-game Elo follow the animated rank in
            // muted text.
            rankText.text = $"<color=#{RankArt.Hex(info.Tier)}>{info.Label}</color>"
                + (r.state == "done" ? $"   <size=16><color=#C9C2A8>(was {r.From.Label}, {r.before})</color></size>" : "");

            progressFill.rectTransform.anchorMax = new Vector2(info.Progress, 1);
            progressFill.color = RankArt.Metal(info.Tier);

            // Text precedence: the Diamond tier first, then a pending Diamond, and otherwise the
            // Elo still needed for the next rank.
            progressText.text = info.Tier == RankTier.Diamond
                ? "Diamond: the top rank"
                : info.DiamondPending
                    ? "Diamond's rating reached: play more ranked games to claim it"
                    : $"{info.ToNext} Elo to the next rank";
        }

        /// <summary>
        /// Calling Animate with shown divided by 1.2 makes the count-up last 1.2 seconds. Animate
        /// keeps running every frame afterwards, which drives the emblem pop.
        /// </summary>
        private void Update()
        {
            if (Result == null) return;
            shown += Time.unscaledDeltaTime;
            // The band animates for ~1.2s, then the promotion banner throbs.
            Animate(shown / 1.2f);
            // After the count-up, a promotion banner swings between gold and white. The sine uses
            // unscaled time times 6, a cycle of about 1.05 seconds, and is remapped to the 0 to 1
            // range.
            if (Promoted && shown > 1.2f && BannerText)
                BannerText.color = Color.Lerp(UiKit.Gold, Color.white, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6));
        }

        /// <summary>
        /// Hides the card without destroying it; the next Show reuses the same objects.
        /// </summary>
        public void Close()
        {
            Result = null;
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns its own argument after running f, so a layout tweak can sit inline inside a longer
    /// expression.
    /// </summary>
    internal static class RectExt
    {
        /// <summary>Run a builder against a rect and hand it back.</summary>
        public static RectTransform Also(this RectTransform r, System.Action<RectTransform> f) { f(r); return r; }
    }

    /// <summary>
    /// The global leaderboards: who actually wins the most games, against whom, and who
    /// holds the highest ranked Elo. Accounts only.
    /// </summary>
    public class RankedLeaderboardScreen : MonoBehaviour
    {
        /// <summary>Entries fetched per page.</summary>
        public const int PageSize = 50;

        /// <summary>
        /// People and Ai are win-count boards and Elo is the rating board; BoardKey maps each to
        /// the key sent to the server.
        /// </summary>
        public enum Board { People, Ai, Elo }

        /// <summary>
        /// Remembered between openings, so the parameterless Open returns to the last board viewed.
        /// </summary>
        public Board Current { get; private set; } = Board.People;
        /// <summary>
        /// Filled once in Build. Show walks it to mark the selected tab.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<Board, Button> Tabs = new System.Collections.Generic.Dictionary<Board, Button>();

        /// <summary>What the "This device" button opens. Null hides the button.</summary>
        public System.Action OpenLocal;
        /// <summary>
        /// Open shows or hides this button according to whether OpenLocal is set at that moment.
        /// </summary>
        public Button LocalButton { get; private set; }

        private RectTransform root;
        private RectTransform list;
        private Text status;
        private Text you;
        private Button more;
        /// <summary>
        /// The total entry count from the latest reply; the Load more button stays visible while
        /// fewer entries than this are loaded.
        /// </summary>
        private int total;
        /// <summary>
        /// True while a page load is in progress. It stops a second Load from starting, except
        /// after a Reload, which clears it.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Incremented by every Reload. A load captures the value at its start and discards its
        /// reply if the value has changed by the time the reply arrives.
        /// </summary>
        private int generation;
        private ProfileScreen profile;
        private readonly System.Collections.Generic.List<RankedClient.Entry> entries = new System.Collections.Generic.List<RankedClient.Entry>();

        /// <summary>
        /// Uses Unity's null check on root, so it is false before Build or after the object is
        /// destroyed.
        /// </summary>
        public bool IsOpen => root && root.gameObject.activeSelf;
        /// <summary>
        /// Mirrors the last status text, so the current state can be read without the Text
        /// component.
        /// </summary>
        public string State { get; private set; } = "";
        public int Loaded => entries.Count;

        /// <summary>
        /// Gives the screen its own nested Canvas with overrideSorting at order 27, drawn above the
        /// parent canvas's default order. The added GraphicRaycaster lets its buttons receive
        /// clicks. Layer 5 is Unity's built-in UI layer. The screen starts hidden.
        /// </summary>
        public static RankedLeaderboardScreen Create(Transform canvas, ProfileScreen profile)
        {
            var go = new GameObject("RankedLeaderboard", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            var overlay = go.AddComponent<Canvas>();
            overlay.overrideSorting = true;
            overlay.sortingOrder = 27;
            go.AddComponent<GraphicRaycaster>();
            var screen = go.AddComponent<RankedLeaderboardScreen>();
            screen.profile = profile;
            screen.Build();
            screen.root.gameObject.SetActive(false);
            return screen;
        }

        private void Build()
        {
            var dim = UiKit.Panel("Dim", transform, new Color(0.01f, 0.012f, 0.014f, 0.86f), raycast: true);
            // Open and Close toggle root, the dim panel, rather than this component's object.
            root = dim.rectTransform;
            UiKit.Stretch(root);

            var card = UiKit.CardPanel("Card", root);
            UiKit.FitToScreen(card.rectTransform);
            // Offsets of ±640 and ±440 give a nominal card of 1280 by 880.
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-640, -440), new Vector2(640, 440));

            UiKit.Anchor(UiKit.Label("Eyebrow", card.transform, "G L O B A L", 18, TextAnchor.UpperLeft, UiKit.Gold, FontStyle.Bold).rectTransform,
                new Vector2(0, 1), new Vector2(0.6f, 1), new Vector2(40, -56), new Vector2(0, -28));
            UiKit.Anchor(UiKit.Heading("Title", card.transform, "Leaderboards", 50, TextAnchor.UpperLeft).rectTransform,
                new Vector2(0, 1), new Vector2(0.7f, 1), new Vector2(36, -122), new Vector2(0, -52));

            // Back goes in the TOP-RIGHT header, clear of the tabs which sit below it.
            // Refresh sits to its left and the device-scoped button further left.
            UiKit.Anchor(UiKit.Button("Back", card.transform, "← Back", Close, UiKit.ButtonStyle.Ghost, 22, 56).transform as RectTransform,
                new Vector2(1, 1), new Vector2(1, 1), new Vector2(-210, -96), new Vector2(-40, -40));
            UiKit.Anchor(UiKit.Button("Refresh", card.transform, "Refresh", Reload, UiKit.ButtonStyle.Plate, 20, 56).transform as RectTransform,
                new Vector2(1, 1), new Vector2(1, 1), new Vector2(-380, -96), new Vector2(-220, -40));
            // The lambda reads OpenLocal only when clicked, so a callback assigned after Create
            // still works.
            LocalButton = UiKit.Button("ThisDevice", card.transform, "This device", () => OpenLocal?.Invoke(), UiKit.ButtonStyle.Ghost, 20, 56);
            UiKit.Anchor(LocalButton.transform as RectTransform,
                new Vector2(1, 1), new Vector2(1, 1), new Vector2(-560, -96), new Vector2(-390, -40));

            // Tabs, full width, so they read as one strip.
            var tabs = UiKit.Rect("Tabs", card.transform);
            UiKit.Anchor(tabs, new Vector2(0, 1), new Vector2(1, 1), new Vector2(36, -196), new Vector2(-36, -138));
            var tabRow = UiKit.Row(tabs, 10, 0, TextAnchor.MiddleLeft);
            tabRow.childControlWidth = tabRow.childControlHeight = true;
            tabRow.childForceExpandWidth = tabRow.childForceExpandHeight = true;
            foreach (var (board, label) in new[] { (Board.People, "Wins vs People"), (Board.Ai, "Wins vs AI"), (Board.Elo, "Ranked Elo") })
            {
                var (b, l) = (board, label);
                // Each tab's click calls Show with that tab's own board, which selects it and
                // reloads from the first page.
                Tabs[b] = UiKit.Button("Tab_" + b, tabs, l, () => Show(b), UiKit.ButtonStyle.Plate, 22, 54);
            }

            // The scroll list hands back its content rect through list; Row adds entries there and
            // Reload clears it.
            UiKit.Anchor(UiKit.ScrollList("Rows", card.transform, out list, 6, 4).transform as RectTransform,
                Vector2.zero, Vector2.one, new Vector2(36, 150), new Vector2(-36, -206));

            status = UiKit.Label("Status", card.transform, "", 22, TextAnchor.MiddleCenter, UiKit.Muted, FontStyle.Normal);
            // Centred in the card over the list area, so messages such as loading or empty-board
            // text appear where rows would be.
            UiKit.Anchor(status.rectTransform, new Vector2(0, 0.4f), new Vector2(1, 0.6f), Vector2.zero, Vector2.zero);

            more = UiKit.Button("More", card.transform, "Load more", LoadMore, UiKit.ButtonStyle.Plate, 20, 50);
            UiKit.Anchor(more.transform as RectTransform, new Vector2(0.4f, 0), new Vector2(0.6f, 0), new Vector2(0, 92), new Vector2(0, 142));

            // YOUR standing, always visible. The core of a leaderboard is "where am I".
            var mine = UiKit.Panel("You", card.transform, new Color(0.07f, 0.2f, 0.12f, 0.95f), 12);
            UiKit.Anchor(mine.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(36, 24), new Vector2(-36, 84));
            you = UiKit.Label("Text", mine.transform, "", 22, TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold);
            UiKit.Stretch(you.rectTransform, 16);
        }

        public void Open() => Open(Current);
        /// <summary>
        /// Every opening goes through Show and therefore Reload, so the board is always refetched
        /// from offset 0, never served from earlier pages.
        /// </summary>
        public void Open(Board board) { root.gameObject.SetActive(true); if (LocalButton) LocalButton.gameObject.SetActive(OpenLocal != null); Show(board); }

        /// <summary>
        /// Current is set before Reload because Load reads it to pick the board and to detect a
        /// switch while a request is in flight.
        /// </summary>
        public void Show(Board board)
        {
            Current = board;
            foreach (var (b, button) in Tabs) UiKit.SetSelected(button, b == board);
            Reload();
        }

        private static string BoardKey(Board b) => b switch
        {
            // "People" and "Ai" are the per-opponent-class boards. No key means the Elo board.
            Board.People => "people",
            Board.Ai => "ai",
            _ => "",
        };

        public void Close() => root.gameObject.SetActive(false);

        /// <summary>
        /// Resets the list and bumps the generation before loading. Clearing loading lets the new
        /// load start even while an older request is still awaiting; that older reply is then
        /// ignored by the generation check.
        /// </summary>
        public void Reload()
        {
            entries.Clear();
            total = 0;
            UiKit.Clear(list);
            generation++;
            loading = false;
            _ = Load(0);
        }

        /// <summary>
        /// The offset is the number of rows already loaded: after one full page of 50, the next
        /// request asks for offset 50.
        /// </summary>
        private void LoadMore() => _ = Load(entries.Count);

        private async Task Load(int offset)
        {
            // Only one page load runs at a time. A "Load more" made while one is in flight returns
            // at once and fetches nothing; a Reload supersedes any load in flight.
            if (loading) return;
            loading = true;
            // Captured before any await so the checks after the request and in finally can tell
            // whether a Reload happened meanwhile.
            int gen = generation;
            SetStatus("Loading the leaderboard…");

            try
            {
                Board board = Current;
                RankedClient.LeaderboardReply reply;
                if (DevMode.IsActive)
                {
                    // DEV MODE: preview the leaderboard on this device with simulated players.
                    reply = RankedDev.PreviewLeaderboard(offset, PageSize);
                }
                else
                {
                    // Without a usable client, the status says whether the player needs to log in
                    // or no server is set. The early return still runs finally, which hides Load
                    // more because both counts are zero.
                    if (!RankedClient.Available)
                    {
                        SetStatus(AccountClient.LoggedIn
                            ? "No ElteRel server is set for this game."
                            : "Log in to see the global leaderboards.");
                        you.text = "";
                        return;
                    }
                    // BoardKey sends "people" or "ai", or an empty key for the Elo board.
                    reply = await RankedClient.LeaderboardAsync(offset, PageSize, BoardKey(board));
                }

                // The board might have switched while this was in flight; don't clobber.
                if (board != Current || gen != generation) return;

                // Replaced on every page, so the Load more button follows the server's latest
                // count.
                total = reply.total;
                foreach (var e in reply.entries)
                {
                    entries.Add(e);
                    // The player's own row is found by matching ids with reply.you and is drawn in
                    // the highlight colour.
                    Row(e, e.id == reply.you.id);
                }

                // The per-board empty message appears only when no entries are loaded at all; once
                // any rows exist, the status is cleared.
                SetStatus(entries.Count == 0
                    ? (board == Board.People
                        ? "No wins against people yet. Win an online match to get on the board!"
                        : board == Board.Ai
                            ? "No wins against the AI yet. Beat the bot or a story character while logged in!"
                            : "No ranked games have been played yet. Be the first!")
                    : "");

                // The Elo board shows rank, Elo and win/loss record; the win boards show wins and
                // games, with singular wording for exactly one. A position of zero or less means
                // the player is not placed, and the text says how to get on that board.
                you.text = board == Board.Elo
                    ? reply.you.position > 0
                        ? $"You: #{reply.you.position}   <color=#{RankArt.Hex(reply.you.Rank.Tier)}>{reply.you.Rank.Label}</color>   {reply.you.elo} Elo   {reply.you.wins}W {reply.you.losses}L"
                        : $"You: unranked ({reply.you.elo} Elo). Play a ranked match to place."
                    : reply.you.position > 0
                        ? $"You: #{reply.you.position}   {reply.you.wins} win{(reply.you.wins == 1 ? "" : "s")} in {reply.you.games} game{(reply.you.games == 1 ? "" : "s")}"
                        : board == Board.People
                            ? "You: not on this board yet. Win an online match against a person."
                            : "You: not on this board yet. Finish a game against the AI while logged in.";

                // Dev-mode replies come from simulated players, and the banner makes this visible
                // on the player's own line.
                if (DevMode.IsActive) you.text += "   <color=#FF8A7A>DEV PREVIEW (simulated players, not the real leaderboard)</color>";
            }
            catch (AccountException e) { if (gen == generation) SetStatus("Couldn't load the leaderboard: " + e.Message); }
            finally
            {
                // Only the current generation's load clears loading and updates Load more. A
                // superseded load leaves both to the load that replaced it.
                if (gen == generation)
                {
                    loading = false;
                    if (more) more.gameObject.SetActive(entries.Count < total);
                }
            }
        }

        /// <summary>
        /// Stores the text even if the status label is gone, so State stays readable.
        /// </summary>
        private void SetStatus(string text) { State = text; if (status) status.text = text; }

        /// <summary>
        /// Builds one 70-unit-tall row under list. Position, avatar, name, rank, main stat and
        /// record sit at fixed anchors, so columns line up from row to row.
        /// </summary>
        private void Row(RankedClient.Entry e, bool mine)
        {
            var info = e.Rank;
            var diamond = info.Tier == RankTier.Diamond;

            // Colour precedence: the player's own row is green, then Diamond rows are blue, then
            // every other row uses the light card colour.
            var card = UiKit.Panel("Row " + e.position, list, mine
                ? new Color(0.07f, 0.24f, 0.14f, 0.95f)
                : diamond ? new Color(0.06f, 0.14f, 0.2f, 0.95f) : UiKit.CardLight, 12, raycast: true);
            // Tall enough for the pfp, with the rank, rating, and record each in their own column.
            UiKit.Size(card, height: 70);
            if (diamond)
            {
                // Diamond rows also get a pale cyan outline offset by 2 units.
                var o = card.gameObject.AddComponent<Outline>();
                o.effectColor = new Color(0.55f, 0.9f, 1f, 0.8f);
                o.effectDistance = new Vector2(2, -2);
            }

            // RAYCAST ON: tapping any row opens that player's profile. Rows inside a
            // ScrollRect keep the tap/scroll distinction, so dragging the list still
            // scrolls while a clean tap opens the profile.
            var row = card.gameObject.AddComponent<Button>();
            // Transition None keeps the row's colour from tinting on hover or press.
            row.transition = Selectable.Transition.None;
            // The id is copied into a local for the click closure. The profile is checked at click
            // time, so a missing profile screen makes taps do nothing.
            var playerId = e.id;
            row.onClick.AddListener(() => { if (profile) profile.Open(playerId); });

            // POSITION, LEFT PINNED: a fixed-width column so the numbers line up down the
            // whole board regardless of name lengths.
            UiKit.Anchor(UiKit.Label("Pos", card.transform, "#" + e.position, 24, TextAnchor.MiddleCenter, e.position <= 3 ? UiKit.Gold : UiKit.Cream, FontStyle.Bold).rectTransform,
                new Vector2(0, 0), new Vector2(0, 1), new Vector2(8f, 0), new Vector2(88f, 0));

            // IDENTITY: pfp, then the name.
            var pfp = PfpView.Create(card.transform, e.pfp, e.name, 52, e.id);
            // The 52-unit avatar is anchored to the row's left middle and centred 124 units in,
            // between the position column (8 to 88) and the name.
            pfp.anchorMax = pfp.anchorMin = new Vector2(0, 0.5f);
            pfp.anchoredPosition = new Vector2(124, 0);

            var identity = UiKit.Label("Name", card.transform, e.name, 24,
                TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold);
            // Rich text is off, so a name containing markup tags is shown literally instead of
            // styling the row.
            identity.supportRichText = false;
            // The name runs from 166 units in to 45% of the row width, leaving the emblem at 47%
            // and the rank label from 50% to 68%.
            UiKit.Anchor(identity.rectTransform, new Vector2(0, 0), new Vector2(0.45f, 1), new Vector2(166, 0), Vector2.zero);

            // A small rank emblem before the rank name.
            var em = UiKit.Panel("Emblem", card.transform, Color.white, radius: 0, raycast: false);
            em.sprite = RankArt.Emblem(info.Tier);
            em.raycastTarget = false;
            UiKit.Anchor(em.rectTransform, new Vector2(0.47f, 0.5f), new Vector2(0.47f, 0.5f), new Vector2(-26, -26), new Vector2(26, 26));
            UiKit.Anchor(UiKit.Label("Rank", card.transform, $"<color=#{RankArt.Hex(info.Tier)}>{info.Label}</color>", 21, TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold).rectTransform,
                new Vector2(0.5f, 0), new Vector2(0.68f, 1), Vector2.zero, Vector2.zero);

            // Win boards rank and show WINS as the main stat; the Elo board keeps ELO.
            bool winsBoard = Current != Board.Elo;
            // Current is read while building the row. Load builds rows only after checking that
            // the board has not changed, so the labels match the board. Win boards show wins and
            // games played; the Elo board shows Elo and a W/L record. Both show the win rate as a
            // whole percentage, so 0.6 reads as 60 percent.
            UiKit.Anchor(UiKit.Label("Elo", card.transform, winsBoard ? $"{e.wins} win{(e.wins == 1 ? "" : "s")}" : $"{e.elo} Elo",
                22, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold).rectTransform, new Vector2(0.68f, 0), new Vector2(0.82f, 1), Vector2.zero, Vector2.zero);

            // Ranked record / rate, right.
            UiKit.Anchor(UiKit.Label("WL", card.transform, winsBoard ? $"{e.games} played  ·  {e.WinRate:P0}" : $"{e.wins}W {e.losses}L  ·  {e.WinRate:P0}", 18,
                TextAnchor.MiddleRight, UiKit.Muted, FontStyle.Normal).rectTransform, new Vector2(0.82f, 0), new Vector2(1, 1), Vector2.zero, new Vector2(-16, 0));
        }
    }
}
