using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Input;
using ElteRel.Net;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI {
    /// <summary>
    /// A thirty-second clock on the human's shot.
    /// <para>
    /// It applies to a VS Bot game on Hard with no bot opponent set, and to an online friend
    /// match. It runs while it is the human's shot and the game is live, and its badge
    /// vanishes — rather than dimming — whenever it must not show.
    /// </para>
    /// At zero it asks the cue for an automatic shot.
    /// </summary>
    public class TurnTimer : MonoBehaviour {
        public const float TurnSeconds = 30f;

        public PoolGameManager game;
        public CueController cue;
        public RulesHud rules;
        public Toasts toasts;

        int lastPlayer = -1;
        float elapsed;
        GameState lastState;
        bool firedThisTurn;
        float reserved = -1f;           // last reservation asked of RulesHud

        RectTransform badge;
        Image disc;
        Image track;
        Image ring;
        Text secondsText;
        Text captionText;

        /// <summary>Whether this game has a clock at all.</summary>
        public bool Active { get; private set; }

        /// <summary>Seconds left before the automatic shot.</summary>
        public float Remaining => Mathf.Max(0f, TurnSeconds - elapsed);

        /// <summary>Whether the clock is counting this frame.</summary>
        public bool Running { get; private set; }

        /// <summary>Times the shot has run itself out, this match.</summary>
        public int TimeOuts { get; private set; }

        /// <summary>The badge that carries the clock — anchored at the table's top corner.</summary>
        public RectTransform Badge => badge;

        /// <summary>The numeral, and the caption under it says whose shot it is.</summary>
        public Text SecondsText => secondsText;
        public Text CaptionText => captionText;

        /// <summary>
        /// Starts true so the first Show(false) actually hides the children.
        /// </summary>
        public bool Visible { get; private set; } = true;

        /// <summary>Below these many seconds the ring turns amber, then red and pulsing.</summary>
        const float Warn = 10f;
        const float Urgent = 5f;

        /// <summary>The reservation the rules HUD's status row pins against — exactly the clock's
        /// column and its gap.</summary>
        public const float SlotWidth = 76f;
        public const float EdgeMargin = 16f;
        public const float Gap = 10f;

        /// <summary>Moves the clock on by the given seconds; negative values count as none.</summary>
        public void Advance(float seconds) {
            elapsed += Mathf.Max(0f, seconds);
        }

        void Update() {
            // Fills in a missing game or cue on its own.
            if (!game) game = Object.FindAnyObjectByType<PoolGameManager>();
            if (!cue) cue = Object.FindAnyObjectByType<CueController>();

            Active = AppliesTo(game) && game.IsInitialized;
            // Runs every frame; Reserve only passes a changed value on.
            Reserve(Active);
            if (!Active) { Running = false; Show(false); return; }

            bool aiming = game.State == GameState.Aiming;

            // The clock starts afresh with each new turn, and each time aiming begins again.
            if (game.CurrentPlayer != lastPlayer || (aiming && lastState != GameState.Aiming)) {
                elapsed = 0f;
                firedThisTurn = false;
            }
            lastPlayer = game.CurrentPlayer;
            lastState = game.State;

            bool botTurn = !game.IsHumanTurn;
            // The clock holds while the cue is striking, or while a smart shot from this turn's
            // timeout is still pending.
            bool shooting = cue && (cue.IsStriking
                                    || (cue.SmartShot.HasValue && firedThisTurn));

            // In an online match a local pause doesn't stop the clock.
            Running = aiming && !botTurn && !game.Frozen && !shooting
                      && (game.Mode == GameMode.Online || !game.Paused);

            if (Running) elapsed += Time.unscaledDeltaTime;

            // Only a shot played from this machine is taken automatically.
            bool yours = game.IsLocallyControlled(game.CurrentPlayer) && !botTurn;
            // Fires at most once a turn. If AutoShot declines, it is asked again next frame, and
            // only an accepted shot counts as a timeout.
            if (aiming && yours && !firedThisTurn && elapsed >= TurnSeconds
                && cue && cue.AutoShot()) {
                firedThisTurn = true;
                TimeOuts++;
            }

            // Also shown on a remote human's turn, where it reads "THEIR SHOT".
            bool show = aiming && !botTurn;
            Show(show);
            if (!show) return;

            float remain = Remaining;
            // Example: 15 s left fills half the ring.
            ring.fillAmount = Mathf.Clamp01(remain / TurnSeconds);
            // Over 10 s gold, over 5 s amber, 5 s or less red.
            ring.color = remain > Warn ? UiKit.Gold
                : remain > Urgent ? new Color(1f, 0.66f, 0.26f) : new Color(1f, 0.42f, 0.36f);

            // The last seconds beat, without jolting the digits sideways.
            float pulse = remain <= Urgent && remain > 0f
                ? 0.72f + 0.28f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 4f)) : 1f;
            secondsText.color = new Color(ring.color.r, ring.color.g, ring.color.b, pulse);
            // Rounded up: 29.2 s shows 30, and 0 appears only once time is up.
            secondsText.text = Mathf.CeilToInt(remain).ToString();
            captionText.text = yours ? "YOUR SHOT" : "THEIR SHOT";
        }

        void Show(bool on) {
            // Toggles only the children. Deactivating the badge's own object would stop this
            // Update, and the clock could never reappear.
            if (!badge || Visible == on) return;
            Visible = on;
            for (int i = 0; i < badge.childCount; i++) badge.GetChild(i).gameObject.SetActive(on);
        }

        /// <summary>
        /// Reserve the column the clock badge hangs from, so the rules HUD's status row
        /// pins against the clock rather than the table edge. Idempotent on the value, so it
        /// can be asked for every frame.
        /// </summary>
        void Reserve(bool on) {
            // 76 + 16 + 10 = 102 units reserved while active, 0 otherwise.
            float want = on ? SlotWidth + EdgeMargin + Gap : 0f;
            // Without a rules HUD nothing is recorded, so the reservation is sent once one is set.
            if (Mathf.Approximately(want, reserved) || !rules) return;
            reserved = want;
            rules.ReserveRight(want);
        }

        /// <summary>Whether this game runs the thirty-second clock at all: a VS Bot game on
        /// Hard with no bot opponent set, or an online friend match.</summary>
        public static bool AppliesTo(PoolGameManager g) {
            if (!g) return false;
            if (g.Mode == GameMode.VersusBot)
                return g.Difficulty == Difficulty.Hard
                       && BotOpponent.Current == null;
            return g.Mode == GameMode.Online && NetSession.Instance
                   && NetSession.Instance.IsFriendMatch;
        }

        /// <summary>Build the badge as its own in-game overlay, so the shell needs no edit.</summary>
        public static TurnTimer Create(Transform parent, PoolGameManager game, CueController cue,
                                       RulesHud rules, Toasts toasts) {
            var go = new GameObject("TurnTimer", typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var t = go.AddComponent<TurnTimer>();
            t.game = game;
            t.cue = cue;
            t.rules = rules;
            t.toasts = toasts;

            t.BuildView();
            return t;
        }

        /// <summary>The badge at the top-right corner: a clock disc with its ring and numeral,
        /// and a caption beneath.</summary>
        void BuildView() {
            // The badge spans 76 × 88 and sits 16 in from the right edge, the same as SlotWidth
            // and EdgeMargin.
            var rt = (RectTransform)transform;
            UiKit.Anchor(rt, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-92f, -92f), new Vector2(-16f, -4f));

            badge = rt;

            disc = UiKit.Panel("ClockDisc", rt, new Color(0.035f, 0.04f, 0.045f, 0.92f), 0, false);
            disc.sprite = ClockArt.Disc;
            disc.raycastTarget = false;
            UiKit.Anchor(disc.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(-30f, -64f), new Vector2(TurnSeconds, -4f));

            track = UiKit.Panel("ClockTrack", disc.transform, new Color(1f, 1f, 1f, 0.10f), 0, false);
            track.sprite = ClockArt.Ring;
            track.raycastTarget = false;
            UiKit.Stretch(track.rectTransform, 0f);

            ring = UiKit.Panel("ClockRing", disc.transform, UiKit.Gold, 0, false);
            ring.sprite = ClockArt.Ring;
            ring.type = Image.Type.Filled;
            ring.fillMethod = Image.FillMethod.Radial360;
            ring.fillOrigin = (int)Image.Origin360.Top;
            ring.fillClockwise = false;
            ring.raycastTarget = false;
            UiKit.Stretch(ring.rectTransform, 0f);

            secondsText = UiKit.Label("ClockSeconds", disc.transform, "", 26,
                TextAnchor.MiddleCenter, UiKit.Gold, FontStyle.Bold);
            secondsText.raycastTarget = false;
            secondsText.supportRichText = false;
            UiKit.Stretch(secondsText.rectTransform, 0f);

            captionText = UiKit.Label("ClockCaption", rt, "", 11, TextAnchor.UpperCenter,
                UiKit.Muted, FontStyle.Bold);
            captionText.raycastTarget = false;
            captionText.supportRichText = false;
            captionText.horizontalOverflow = HorizontalWrapMode.Overflow;
            UiKit.Anchor(captionText.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(-6f, -80f), new Vector2(6f, -65f));

            // Hidden until the first Update decides whether the clock applies.
            Show(false);
        }
    }
}
