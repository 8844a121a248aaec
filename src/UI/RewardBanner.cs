using ElteRel.Game;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// The reward readout of a match that has no results card: when the
    /// <see cref="MatchRewardTracker"/> resolves the match's Gold, a banner under the top bar
    /// says what was paid and why (or why nothing was), and stays until the next rack.
    /// </summary>
    public sealed class RewardBanner : MonoBehaviour
    {
        const float FadeSeconds = 0.25f;

        public MatchRewardTracker tracker;

        PoolGameManager game;
        CanvasGroup group;
        Text headline;
        Text detail;
        float shownAt = -1f;

        public static RewardBanner Create(RectTransform parent, MatchRewardTracker tracker)
        {
            var rt = UiKit.Rect("RewardBanner", parent);
            UiKit.Anchor(rt, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-320f, -214f), new Vector2(320f, -118f));
            // Added while inactive, so OnEnable subscribes to the tracker already set.
            rt.gameObject.SetActive(false);
            var banner = rt.gameObject.AddComponent<RewardBanner>();
            banner.tracker = tracker;
            // The tracker finds its game in its own Awake, which may not have run yet.
            banner.game = !tracker ? null : tracker.game ? tracker.game : tracker.GetComponent<PoolGameManager>();
            banner.Build(rt);
            rt.gameObject.SetActive(true);
            return banner;
        }

        void Build(RectTransform rt)
        {
            group = rt.gameObject.AddComponent<CanvasGroup>();
            // A reading: the table under it stays playable.
            group.blocksRaycasts = false;
            group.interactable = false;
            group.alpha = 0f;

            var plate = UiKit.Panel("Plate", rt, new Color(0.03f, 0.035f, 0.04f, 0.9f), 18, false);
            UiKit.Stretch(plate.rectTransform);
            var rim = plate.gameObject.AddComponent<Outline>();
            rim.effectColor = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.6f);
            rim.effectDistance = new Vector2(2f, -2f);

            var coin = UiKit.Panel("Coin", rt, Color.white, 0, false);
            coin.sprite = CurrencyIcons.Coin;
            coin.preserveAspect = true;
            UiKit.Anchor(coin.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(18f, -26f), new Vector2(70f, 26f));

            headline = UiKit.Heading("Headline", rt, "", 32, TextAnchor.MiddleLeft, new Color(1f, 0.84f, 0.3f));
            UiKit.Anchor(headline.rectTransform, new Vector2(0f, 0.45f), Vector2.one, new Vector2(84f, 0f), new Vector2(-18f, -6f));
            detail = UiKit.Label("Detail", rt, "", 16, TextAnchor.MiddleLeft, UiKit.Muted);
            detail.resizeTextForBestFit = true;
            detail.resizeTextMinSize = 11;
            detail.resizeTextMaxSize = 16;
            UiKit.Anchor(detail.rectTransform, Vector2.zero, new Vector2(1f, 0.45f), new Vector2(84f, 8f), new Vector2(-18f, 0f));
        }

        void OnEnable()
        {
            if (tracker) tracker.RewardResolved += OnReward;
            if (game) game.RackReset += OnRack;
            // A reward resolved before the banner was listening still shows.
            if (tracker && tracker.LastReward.HasValue) OnReward(tracker.LastReward.Value);
        }

        void OnDisable()
        {
            if (tracker) tracker.RewardResolved -= OnReward;
            if (game) game.RackReset -= OnRack;
        }

        /// <summary>The words match the results card's reward line.</summary>
        void OnReward(RewardSummary r)
        {
            switch (r.Status)
            {
                case RewardStatus.Granted:
                    headline.text = r.Amount > 0 ? $"+{r.Amount:N0} Gold" : "No Gold this time";
                    detail.text = r.Amount > 0 ? $"{r.Breakdown} · balance {r.Balance:N0}" : r.Breakdown;
                    break;
                case RewardStatus.NotEligible:
                    headline.text = "No Gold";
                    // Only a friend match's breakdown names its own reason.
                    detail.text = !string.IsNullOrEmpty(r.Breakdown) && r.Breakdown.Contains("friend")
                        ? r.Breakdown : "Take at least one shot in a match to earn it.";
                    break;
                case RewardStatus.AlreadyClaimed:
                    headline.text = "Already collected";
                    detail.text = "Gold for this match was already collected.";
                    break;
                default:
                    headline.text = "Gold not saved";
                    detail.text = "The Gold reward couldn't be saved.";
                    break;
            }
            shownAt = Time.unscaledTime;
        }

        void OnRack() => shownAt = -1f;

        void Update()
        {
            float target = shownAt >= 0f ? Mathf.Clamp01((Time.unscaledTime - shownAt) / FadeSeconds) : 0f;
            group.alpha = shownAt >= 0f ? target : Mathf.MoveTowards(group.alpha, 0f, Time.unscaledDeltaTime / FadeSeconds);
        }
    }
}
