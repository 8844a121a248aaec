/*
 * Shows an end-of-match card and fills it from the score tracker's last result, the game's mode
 * and status, and the latest reward summary or story line. Create builds the whole hierarchy in
 * code, and then three events drive the card. MatchCompleted shows it, RewardResolved rewrites the
 * reward line, and RackReset clears the per-match state and hides everything. The leaving buttons
 * pass through AfterMatchAd, which plays at most one interstitial per non-online match before
 * going to the menu, the next game or the next level. Online, Continue instead hides the card and
 * asks the network session for a rematch.
 */
using UnityEngine;
using UnityEngine.UI;
using ElteRel.Ads;
using ElteRel.Core;
using ElteRel.Game;
using ElteRel.Net;
using ElteRel.Progression;

namespace ElteRel.UI
{
    /// <summary>
    /// The card shown at the end of a match: who won, the result detail, the session score,
    /// the reward, and what happens next. Works for bot matches and online ones — online the
    /// continue button asks for a rematch (<see cref="NetSession.RequestRematch"/>) instead of
    /// starting the next game locally. A "Results" button brings it back after it's hidden.
    /// </summary>
    public class MatchResultPanel : MonoBehaviour
    {
        /// <summary>
        /// Set by SetStory and cleared on each rack reset; when it is non-empty it takes the place
        /// of rewardLine in the reward slot.
        /// </summary>
        public string StoryLine { get; private set; } = "";
        /// <summary>
        /// Rich-text line built from the last RewardSummary; empty until one arrives and cleared on
        /// each rack reset.
        /// </summary>
        private string rewardLine = "";
        public PoolGameManager game;
        public MatchScoreTracker score;
        public MatchRewardTracker reward;

        /// <summary>
        /// The dimming overlay, with the card box under it; its active state is what IsShown
        /// reports.
        /// </summary>
        private GameObject card;
        /// <summary>
        /// Set by SetStory; the Next Level button runs it, and OnRack clears it.
        /// </summary>
        private System.Action nextLevel;
        private bool adPending;   // an interstitial is due when the player leaves the menu
        private bool leaving;     // waiting for the interstitial to finish before moving on
        /// <summary>
        /// False until Build has assigned card, by Unity's null check.
        /// </summary>
        public bool IsShown => card && card.activeSelf;
        public Text TitleText { get; private set; }
        public Text DetailText { get; private set; }
        public Text SeriesText { get; private set; }
        public Text OverallText { get; private set; }
        public Text RewardText { get; private set; }
        public Button ContinueButton { get; private set; }
        public Button MainMenuButton { get; private set; }
        public Button ViewTableButton { get; private set; }
        public Button ShowResultsButton { get; private set; }
        public Button NextLevelButton { get; private set; }

        public static MatchResultPanel Create(Transform canvas, PoolGameManager game,
                                              MatchScoreTracker score, MatchRewardTracker reward)
        {
            // The root is made inactive before the component is added, so OnEnable cannot
            // subscribe while game, score and reward are still unset. Activating it afterwards
            // subscribes with the real trackers.
            var root = UiKit.Rect("MatchResult", canvas);
            UiKit.Stretch(root);
            root.gameObject.SetActive(false);
            var p = root.gameObject.AddComponent<MatchResultPanel>();
            p.game = game;
            p.score = score;
            p.reward = reward;
            p.Build(root);
            root.gameObject.SetActive(true);
            return p;
        }

        private void Build(RectTransform root)
        {
            // The overlay takes raycasts, so while the card is up it blocks clicks to whatever
            // lies behind it.
            var dim = UiKit.Panel("Dim", root, new Color(0f, 0f, 0f, 0.5f), raycast: true);
            UiKit.Stretch(dim.rectTransform);
            // The overlay itself is the toggled object, so hiding the card removes the dimming as
            // well.
            card = dim.gameObject;

            var box = UiKit.CardPanel("Card", dim.transform);
            // Starts as a centred 760 by 300 box; the ContentSizeFitter below then sets the height
            // to the column's preferred height.
            UiKit.Anchor(box.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                         new Vector2(-380f, -150f), new Vector2(380f, 150f));
            var col = UiKit.Column(box, 10f);
            col.padding = new RectOffset(32, 32, 24, 26);
            col.childControlHeight = true;
            col.childForceExpandHeight = false;
            box.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            UiKit.Label("Eyebrow", box.transform, "MATCH OVER", 18, TextAnchor.MiddleCenter, UiKit.Gold, FontStyle.Bold);
            TitleText = UiKit.Heading("Winner", box.transform, "", 52);
            UiKit.Size(TitleText, height: 70f);
            DetailText = UiKit.Label("Result", box.transform, "", 19, TextAnchor.MiddleCenter, UiKit.Cream);
            UiKit.Size(UiKit.Panel("Rule", box.transform, new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.4f)), height: 2f);
            SeriesText = UiKit.Label("Series", box.transform, "", 24, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold);
            OverallText = UiKit.Label("Overall", box.transform, "", 18, TextAnchor.MiddleCenter, UiKit.Muted);
            RewardText = UiKit.Label("Reward", box.transform, "", 20, TextAnchor.MiddleCenter, new Color(1f, 0.84f, 0.3f), FontStyle.Bold);

            var buttons = UiKit.Rect("Buttons", box.transform);
            UiKit.Row(buttons, 12f);
            UiKit.Size(buttons, height: 58f);
            MainMenuButton = UiKit.Button("MainMenu", buttons, "Main Menu", LeaveToMenu, UiKit.ButtonStyle.Plate, 21, height: 56f);
            UiKit.Size(MainMenuButton, 56f, 0f, flexible: 1f);
            // Hides the card only; the Results button then appears, provided the game is over and
            // a result exists.
            ViewTableButton = UiKit.Button("ViewTable", buttons, "View table", () => Hide(), UiKit.ButtonStyle.Ghost, 18, height: 56f);
            UiKit.Size(ViewTableButton, 56f, 150f);
            ContinueButton = UiKit.Button("Continue", buttons, "Continue Match ▶", ContinueMatch, UiKit.ButtonStyle.Primary, 22, height: 56f);
            UiKit.Size(ContinueButton, 56f, 0f, flexible: 1.4f);
            // The action is read at click time, and the button does nothing while none is set.
            NextLevelButton = UiKit.Button("NextLevel", buttons, "Next Level ▶",
                () => { var n = nextLevel; if (n != null) AfterMatchAd(n); },
                UiKit.ButtonStyle.Primary, 22, height: 56f);
            UiKit.Size(NextLevelButton, 56f, 0f, flexible: 1.4f);
            // Stays hidden until SetStory supplies an action.
            NextLevelButton.gameObject.SetActive(false);

            // The Results button is parented to the root, not the card, so it stays visible while
            // the card is hidden. It is anchored bottom-centre, 180 by 44 units, 98 units up.
            card.SetActive(false);
            ShowResultsButton = UiKit.Button("ShowResults", root, "Results", () => Show(), UiKit.ButtonStyle.Primary, 18, height: 44f);
            UiKit.Anchor((RectTransform)ShowResultsButton.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                         new Vector2(-90f, 98f), new Vector2(90f, 142f));
            ShowResultsButton.gameObject.SetActive(false);
        }

        private void OnEnable()
        {
            // Each subscription is skipped when its tracker is missing; OnDisable removes exactly
            // the same three.
            if (score) score.MatchCompleted += OnCompleted;
            if (reward) reward.RewardResolved += OnReward;
            if (game) game.RackReset += OnRack;
        }

        private void OnDisable()
        {
            if (score) score.MatchCompleted -= OnCompleted;
            if (reward) reward.RewardResolved -= OnReward;
            if (game) game.RackReset -= OnRack;
        }

        /// <summary>
        /// Sets a story line shown in place of the reward line, and what the Next Level
        /// button should do (it is shown only when <paramref name="next"/> is set).
        /// </summary>
        public void SetStory(string line, System.Action next)
        {
            // Null becomes empty, because Refresh tests StoryLine.Length.
            StoryLine = line ?? "";
            nextLevel = next;
            NextLevelButton.gameObject.SetActive(next != null);
            UiKit.SetCaption(ContinueButton, "Play Again ▶");
            // When the card is hidden, nothing is redrawn now; Show refreshes before it appears.
            if (IsShown) Refresh();
        }

        private void OnRack()
        {
            // A new rack drops any ad still owed and all story and reward text, so none of it
            // leaks into the next match.
            adPending = false;
            rewardLine = "";
            StoryLine = "";
            nextLevel = null;
            NextLevelButton.gameObject.SetActive(false);
            card.SetActive(false);
            ShowResultsButton.gameObject.SetActive(false);
        }

        private void OnReward(RewardSummary r)
        {
            switch (r.Status)
            {
                case RewardStatus.Granted:
                    // For example, Amount 50 and Balance 1200 give "+50 Gold" followed by the
                    // breakdown and "balance 1,200", in small muted text; the N0 separator follows
                    // the current culture. An Amount of 0 shows only the breakdown.
                    rewardLine = r.Amount > 0
                        ? $"+{r.Amount} Gold  <size=15><color=#C9C2A8>{r.Breakdown} · balance {r.Balance:N0}</color></size>"
                        : $"<size=16>{r.Breakdown}.</size>";
                    break;
                case RewardStatus.NotEligible:
                    // A breakdown that mentions "friend" is shown as the reason; any other
                    // breakdown, or none, gets the generic take-a-shot hint.
                    rewardLine = !string.IsNullOrEmpty(r.Breakdown) && r.Breakdown.Contains("friend")
                        ? $"<size=16>No Gold: {r.Breakdown}.</size>"
                        : "<size=16>No Gold: take at least one shot in a match to earn it.</size>";
                    break;
                case RewardStatus.AlreadyClaimed:
                    rewardLine = "<size=16>Gold for this match was already collected.</size>";
                    break;
                // Every other status gets the could-not-save message.
                default:
                    rewardLine = "<size=16>The Gold reward couldn't be saved.</size>";
                    break;
            }
            if (IsShown) Refresh();
        }

        private void OnCompleted(SessionScore.Result result)
        {
            // An ad is owed only for a non-online match; with no game, none is owed.
            adPending = game && game.Mode != GameMode.Online;
            leaving = false;
            Show();
        }

        /// <summary>
        /// Runs <paramref name="next"/> now, or — once per offline match, after an interstitial — when the
        /// player leaves the results.
        /// </summary>
        private void AfterMatchAd(System.Action next)
        {
            // While an ad is playing, further clicks are ignored, so a second action can't queue
            // behind the first.
            if (leaving) return;
            if (!adPending) { next(); return; }
            // The flag is cleared before the ad starts, so each match triggers at most one ad;
            // leaving is cleared again in the ad's callback.
            adPending = false;
            leaving = true;
            AdManager.AfterMatch(() => { leaving = false; next(); });
        }

        private void LeaveToMenu() => AfterMatchAd(GameSession.ReturnToMenu);

        public void Show()
        {
            // Without a finished match there is nothing to show, so the card stays hidden.
            if (score == null || !score.LastResult.HasValue) return;
            Refresh();
            card.SetActive(true);
            ShowResultsButton.gameObject.SetActive(false);
        }

        public void Hide()
        {
            card.SetActive(false);
            // The Results button is offered only when a result could actually be shown again.
            ShowResultsButton.gameObject.SetActive(
                game && game.State == GameState.GameOver && score && score.LastResult.HasValue);
        }

        private void Refresh()
        {
            // Needs a LastResult and a game; Show checks the result, and the other callers run
            // only while the card is shown.
            var r = score.LastResult.Value;
            var info = game.Rules as IPoolPlayerInfo;
            bool vsBot = game.Mode == GameMode.VersusBot;
            bool online = game.Mode == GameMode.Online;

            // A negative Winner means a draw. Against the bot, seat 0 is the human; online, the
            // winner is compared with the local seat; in local two-player the winner is named.
            TitleText.text = r.Winner < 0 ? "It's a draw"
                : vsBot ? (r.Winner == 0 ? "You win!" : $"{Name(1)} wins")
                : online ? (r.Winner == game.LocalPlayer ? "You win!" : $"{Name(r.Winner)} wins")
                : $"{Name(r.Winner)} wins!";
            // Removes the hint about the Continue button from the status text, whether it sits
            // mid-sentence or at the end without its full stop. For example, "Blue wins. Continue
            // Match plays the next game." becomes "Blue wins."
            DetailText.text = game.StatusMessage
                .Replace(" Continue Match plays the next game.", "")
                .Replace(". Continue Match plays the next game", ".");

            var s = r.Series;
            // Online matches show the chosen friend level or just "Online". Bot matches use the
            // current profile, and local games use the difficulty stored with the series.
            var diffName = online
                ? (FriendDifficultyRules.IsChosen(game.Options.FriendLevel)
                    ? "Friend match · " + FriendDifficultyRules.Name(game.Options.FriendLevel)
                    : "Online")
                : (vsBot ? game.DifficultyProfile.displayName : DifficultyConfig.Get(s.Difficulty).displayName);
            // For example, with wins 2 and 1 and one draw, the text reads "this session: A 2 – 1 B
            // (1 drawn)"; the draw part is left off at zero.
            SeriesText.text = $"{diffName} · this session: {Name(0)} {s.Wins[0]} – {s.Wins[1]} {Name(1)}"
                              + (s.Draws > 0 ? $"  ({s.Draws} drawn)" : "");

            // Fixed seat labels for the overall line: "You" and the bot's name against the bot,
            // rule names online, "Player 1" and "Player 2" otherwise.
            string one = vsBot ? "You" : online ? Name(0) : "Player 1";
            string two = vsBot ? PoolPlayers.BotSeatName : online ? Name(1) : "Player 2";
            // Each count is pluralised unless it is exactly 1, so 0 gives "0 wins" and 1 gives "1
            // win".
            OverallText.text = $"Session overall: {one} {SessionScore.OverallWins(0)} win{(SessionScore.OverallWins(0) == 1 ? "" : "s")} · "
                               + $"{two} {SessionScore.OverallWins(1)} win{(SessionScore.OverallWins(1) == 1 ? "" : "s")} · "
                               + $"{SessionScore.OverallPlayed} match{(SessionScore.OverallPlayed == 1 ? "" : "es")} played";
            if (vsBot)
            {
                // Only bot matches add the saved all-time record.
                var data = PlayerDataService.Data; // the saved all-time record (local leaderboard)
                OverallText.text += $"\nAll-time (saved, local leaderboard): {data.TotalWins} win{(data.TotalWins == 1 ? "" : "s")} in {data.TotalPlayed} match{(data.TotalPlayed == 1 ? "" : "es")} vs Mr Pool";
            }

            // The story line and the reward share the same slot; the story line wins when there is one.
            string reward = StoryLine.Length > 0 ? StoryLine : rewardLine;
            RewardText.text = reward;
            // The reward row is hidden entirely when both texts are empty.
            RewardText.gameObject.SetActive(reward.Length > 0);

            // A player's display name from the rules, or a numbered fallback.
            string Name(int p)
            {
                // Falls back to "Player 1" or "Player 2" for seats 0 and 1 when the rules carry no
                // names or return null.
                return info?.PlayerName(p) ?? $"Player {p + 1}";
            }
        }

        public void ContinueMatch()
        {
            if (!game) return;
            // Online there is no ad and no local restart; the rematch request is made only if a
            // network session exists.
            if (game.Mode == GameMode.Online)
            {
                card.SetActive(false);
                var net = NetSession.Instance;
                if (net)
                {
                    net.RequestRematch();
                }
                return;
            }
            // Offline, the card is hidden straight away, and the restart may wait behind the ad.
            card.SetActive(false);
            AfterMatchAd(() =>
            {
                // The game may have been destroyed while the ad was playing.
                if (!game) return;
                var next = game.Options;
                // The first break alternates; everything else replays as-is with a new seed.
                next.FirstBreaker = next.FirstBreaker == 1 ? 0 : 1;
                // Unity's integer Range excludes the maximum, so the seed runs from 1 to
                // int.MaxValue − 1 and is never 0.
                next.Seed = UnityEngine.Random.Range(1, int.MaxValue);
                game.StartMatch(game.Mode, next);
            });
        }
    }
}
