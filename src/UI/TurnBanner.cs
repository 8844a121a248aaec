using ElteRel.Game;
using ElteRel.Game.Rules;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI {
    /// <summary>
    /// The turn line: whose shot it is now, and — right after a foul — what was called
    /// and what it costs.
    /// <para>Driven by <see cref="PoolGameManager.StateChanged"/> while the rules offer
    /// <see cref="IRulesHud"/> and <see cref="IPoolPlayerInfo"/>.</para>
    /// </summary>
    public sealed class TurnBanner : MonoBehaviour {
        public PoolGameManager game;

        CanvasGroup group;
        Image plate;

        public const float ShowSeconds = 2.6f;
        /// <summary>
        /// Far in the past, so the banner starts fully faded.
        /// </summary>
        float shownAt = -99f;
        /// <summary>
        /// −1 never matches a real count, so the first aiming state always shows.
        /// </summary>
        int lastShotSeen = -1, lastRackSeen = -1;

        public Text Headline { get; private set; }
        public Text Subline { get; private set; }
        public bool IsShowing => group && group.alpha > 0.01f;
        /// <summary>How many times the line has been refreshed — for tests.</summary>
        public int Shown { get; private set; }

        public static TurnBanner Create(RectTransform parent, PoolGameManager game) {
            var rt = UiKit.Rect("TurnBanner", parent);

            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.62f);
            rt.sizeDelta = new Vector2(760f, 110f);

            // Adding the component while inactive delays OnEnable until game is assigned and Build
            // has run. Enabled any earlier, it would find no game and never subscribe.
            rt.gameObject.SetActive(false);
            var banner = rt.gameObject.AddComponent<TurnBanner>();
            banner.game = game;
            banner.Build(rt);
            rt.gameObject.SetActive(true);
            return banner;
        }

        void Build(RectTransform rt) {
            group = rt.gameObject.AddComponent<CanvasGroup>();
            // Hidden until the first turn is shown.
            group.alpha = 0f;
            // A reading, not a control: it must never catch the cue's drag.
            group.blocksRaycasts = false;
            group.interactable = false;

            // A quiet plate, so the line reads as the game's rather than a toast that slid in.
            plate = UiKit.Panel("Plate", rt, new Color(0.03f, 0.035f, 0.04f, 0.88f), 18, false);
            plate.raycastTarget = false;
            UiKit.Stretch(plate.rectTransform, 0f);
            var rim = plate.gameObject.AddComponent<Outline>();
            rim.effectColor = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.55f);
            rim.effectDistance = new Vector2(2f, -2f);

            // Who's to shoot.
            Headline = UiKit.Label("Headline", rt, "", 36, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold);
            UiKit.Anchor(Headline.rectTransform, new Vector2(0f, 0.45f), Vector2.one,
                new Vector2(16f, 0f), new Vector2(-16f, -6f));

            // Below it: what just went wrong and what happens now.
            Subline = UiKit.Label("Subline", rt, "", 24, TextAnchor.MiddleCenter, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(Subline.rectTransform, Vector2.zero, new Vector2(1f, 0.45f),
                new Vector2(16f, 8f), new Vector2(-16f, 0f));
            foreach (var t in new[] { Headline, Subline }) {
                t.raycastTarget = false;
                t.resizeTextForBestFit = true;
                t.resizeTextMinSize = 16;
                t.resizeTextMaxSize = t.fontSize;
            }
        }

        void OnEnable() {
            if (!game) return;
            game.StateChanged += OnState;
            game.RackReset += OnRack;
        }

        void OnDisable() {
            if (!game) return;
            game.StateChanged -= OnState;
            game.RackReset -= OnRack;
        }

        /// <summary>
        /// After a new rack the counts may repeat, so they are cleared and the next Update re-reads
        /// the state.
        /// </summary>
        void OnRack() { lastShotSeen = lastRackSeen = -1; checkSoon = true; }

        void OnState(GameState state) {
            // Without both rule interfaces the banner never shows.
            if (!(game.Rules is IRulesHud hud) || !(game.Rules is IPoolPlayerInfo players)) return;

            // Only when the player is to shoot.
            if (state != GameState.Aiming) return;

            // A stale state re-entry with nothing changed is not a refresh.
            if (game.ShotCount == lastShotSeen && game.RackCount == lastRackSeen) return;
            // Recorded only after the Aiming check, so non-aiming states don't use up a refresh.
            lastShotSeen = game.ShotCount;
            lastRackSeen = game.RackCount;

            Show(Compose(hud, players));
        }

        /// <summary>Pure: what the line should read for the current turn.</summary>
        public (string, string) Compose(IRulesHud rules, IPoolPlayerInfo players) {
            int p = game.CurrentPlayer;
            string whose = Whose(players, p);

            // The opening break: nobody has played yet, so there is no foul to report.
            if (game.ShotCount == 0)
                return (Name(players, p, true) + " " + (Plural(players, p) ? "break" : "breaks"),
                        "Place the cue ball behind the head string");

            var foul = rules.LastFoul;

            if (foul != Foul.None) {
                // Ball in hand is spelled out only when a zone is granted; the kitchen also says
                // where to place the ball.
                string gives = game.BallInHand != BallInHandZone.None
                    ? OfficialRules.ShortName(foul) + " — Ball in Hand"
                    : OfficialRules.ShortName(foul);
                string where = game.BallInHand == BallInHandZone.Kitchen
                    ? " · behind the head string" : "";
                return (gives, whose + where);
            }

            // An ordinary shot that pocketed a ball and kept the table says so.
            bool again = game.LastShot != null && game.LastShot.AnyObjectBallPocketed
                         && game.CurrentPlayer == game.LastShot.Shot.Player;
            return (whose, again ? "Shoot again" : "");
        }

        string Whose(IPoolPlayerInfo players, int p)
            => IsYou(players, p) ? "Your turn" : players.PlayerName(p) + "'s turn";

        /// <summary>
        /// A two-player game on one screen always names the player and never says "Your turn".
        /// </summary>
        bool IsYou(IPoolPlayerInfo players, int p)
            => game.Mode != GameMode.TwoPlayer && players.IsHuman(p) && game.IsLocallyControlled(p);

        string Name(IPoolPlayerInfo players, int p, bool capital)
            => IsYou(players, p) ? (capital ? "You" : "you") : players.PlayerName(p);

        bool Plural(IPoolPlayerInfo players, int p) => IsYou(players, p);

        void Show((string, string) text) {
            Headline.text = text.Item1;
            Subline.text = text.Item2;
            // An empty subline is hidden rather than left as a blank strip.
            Subline.gameObject.SetActive(!string.IsNullOrEmpty(text.Item2));
            // Tinted under the same rule Compose uses for a foul, so the opening break is never
            // tinted.
            Headline.color = game.Rules is IRulesHud h && h.LastFoul != Foul.None && game.ShotCount > 0
                ? new Color(1f, 0.62f, 0.5f) : UiKit.Cream;

            // Restarts the show-then-fade cycle.
            shownAt = Time.unscaledTime;
            Shown++;
        }

        bool checkSoon = true;

        /// <summary>One frame of show-then-fade, timed by <see cref="ShowSeconds"/>.</summary>
        void Update() {
            // Picks up a game that is already running.
            if (checkSoon && game && game.IsInitialized) { checkSoon = false; OnState(game.State); }

            float age = Time.unscaledTime - shownAt;
            // Example with ShowSeconds 2.6: fades in over 0.15 s, holds until 2.2 s, and is gone
            // at 2.6 s.
            float alpha = age < 0.15f ? age / 0.15f
                : age > ShowSeconds - 0.4f ? Mathf.Clamp01((ShowSeconds - age) / 0.4f)
                : 1f;

            // Never over the end-of-game line or the decision prompt, however mid-fade it is.
            if (game && (game.State == GameState.GameOver || game.State == GameState.AwaitingDecision))
                alpha = 0f;

            group.alpha = Mathf.Clamp01(alpha);
        }
    }
}
