/*
 * Binds the pool game manager and cue controller to a HUD made of text widgets, buttons and a
 * power meter. OnEnable fills in missing references from the scene and subscribes to the manager's
 * events and the button clicks, and OnDisable removes exactly those handlers. Start replays the
 * current status and turn, because events raised before subscription are not repeated, and then
 * rebuilds the layout in ApplyTheme. Update polls cue power and game state every frame to drive
 * the fill bar, the status visibility and the aim readout.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Pool HUD: a top strip holding the menu button and the status line, a power meter
    /// below it on the right, and an aim readout while the cue is lined up.
    /// </summary>
    public class PoolHud : MonoBehaviour
    {
        /// <summary>
        /// When left unassigned in the inspector, OnEnable fills this and cue with the first
        /// matching object found in the scene.
        /// </summary>
        public ElteRel.Game.PoolGameManager game;
        public ElteRel.Input.CueController cue;

        [Header("Text")]
        public Text titleText;
        public Text statusText;
        public Text turnText;
        public Text aimText;          // shows aim angle + force while aiming

        [Header("Power bar")]
        [Tooltip("RectTransform whose horizontal anchor max is set to the current power (0..1).")]
        public RectTransform powerFill;
        public Image powerFillImage;
        /// <summary>
        /// The field initializer builds a fresh gradient for each component, and the inspector can
        /// override it.
        /// </summary>
        public Gradient powerColors = DefaultPowerColors();

        [Header("Buttons / panels")]
        public Button resetButton;
        public Button settingsButton;
        [Tooltip("Opens the pause menu (Resume / Main Menu); pauses the game.")]
        public Button menuButton;
        public PauseMenu pauseMenu;
        public SettingsPanel settingsPanel;

        /// <summary>
        /// Looked up lazily in Update, so the scene search repeats every frame until a MatchOverlay
        /// exists.
        /// </summary>
        private MatchOverlay overlay;
        /// <summary>
        /// Created once by ApplyTheme. While it exists, the aim readout leaves out the power
        /// percentage.
        /// </summary>
        public PowerMeter Power { get; private set; }

        void OnEnable()
        {
            // Subscriptions below depend on these lookups, so a manager that appears only after
            // OnEnable is never subscribed.
            if (!game) game = FindAnyObjectByType<ElteRel.Game.PoolGameManager>();
            if (!cue) cue = FindAnyObjectByType<ElteRel.Input.CueController>();

            if (game)
            {
                game.StatusChanged += OnStatus;
                game.TurnChanged += OnTurn;
                game.StateChanged += OnState;
            }

            if (resetButton) resetButton.onClick.AddListener(OnReset);
            if (settingsButton) settingsButton.onClick.AddListener(OnSettings);
            // FindObjectsInactive.Include lets this find a PauseMenu whose object is currently
            // inactive.
            if (!pauseMenu) pauseMenu = FindAnyObjectByType<PauseMenu>(FindObjectsInactive.Include);
            if (menuButton) menuButton.onClick.AddListener(OnMenu);
            if (game) game.ModeChanged += OnMode;
        }

        /// <summary>
        /// Mirrors OnEnable so that disabling and re-enabling the component does not add each
        /// handler twice.
        /// </summary>
        void OnDisable()
        {
            if (game)
            {
                game.StatusChanged -= OnStatus;
                game.TurnChanged -= OnTurn;
                game.StateChanged -= OnState;
            }
            if (resetButton) resetButton.onClick.RemoveListener(OnReset);
            if (settingsButton) settingsButton.onClick.RemoveListener(OnSettings);
            if (menuButton) menuButton.onClick.RemoveListener(OnMenu);
            if (game) game.ModeChanged -= OnMode;
        }

        void Start()
        {
            if (titleText && string.IsNullOrEmpty(titleText.text)) titleText.text = "ElteRel";
            // CurrentPlayer is passed as both previous and current, since OnTurn uses only the
            // second argument.
            if (game) { OnStatus(game.StatusMessage); OnTurn(game.CurrentPlayer, game.CurrentPlayer); }
            if (settingsPanel) settingsPanel.Hide();          // start closed
            ApplyTheme();
        }

        /// <summary>Style the top strip, hide the title, turn and settings widgets and the reset
        /// strip, put the MENU button at the left, stretch the status line across the strip, and
        /// create the power meter under the strip at the right edge.</summary>
        void ApplyTheme()
        {
            // The top strip is the Image on the menu button's parent. Without a menu button,
            // StyleBar receives null.
            Image strip = menuButton ? menuButton.transform.parent.GetComponent<Image>() : null;
            Image resetStrip = resetButton ? resetButton.transform.parent.GetComponent<Image>() : null;
            UiTheme.StyleBar(strip, true);
            // barH is reused further down to place the power meter just below the strip.
            float barH = 96f;
            if (strip) UiKit.Anchor(strip.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -barH), Vector2.zero);

            if (titleText) titleText.gameObject.SetActive(false);
            if (turnText) turnText.gameObject.SetActive(false);
            if (settingsButton) settingsButton.gameObject.SetActive(false);
            // Hides the reset button's parent strip together with everything on it.
            if (resetStrip) resetStrip.gameObject.SetActive(false);

            if (menuButton)
            {
                UiTheme.Style(menuButton, "MENU", UiTheme.MenuIcon, UiTheme.Variant.Leather, 28);
                // Both anchors sit at the strip's left middle, so the offsets fix the button's
                // size instead of stretching it.
                UiKit.Anchor(menuButton.transform as RectTransform,
                    new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(14f, -40f), new Vector2(214f, 40f));
            }

            if (statusText)
            {
                statusText.fontSize = 26;
                statusText.color = new Color(UiKit.Cream.r, UiKit.Cream.g, UiKit.Cream.b, 0.92f);
                statusText.resizeTextForBestFit = true;
                statusText.resizeTextMinSize = 18;
                statusText.resizeTextMaxSize = 26;
                RectTransform sr = statusText.rectTransform;
                // The 240 inset on each side keeps the status line clear of the menu button, which
                // ends at 214.
                UiKit.Anchor(sr, Vector2.zero, Vector2.one, new Vector2(240f, 4f), new Vector2(-240f, -4f));
            }

            // The guard stops a second meter from being created if ApplyTheme runs again.
            if (!Power)
            {
                Power = PowerMeter.Create(transform as RectTransform, game, cue, true);
                // atR is the meter's horizontal centre measured from the right edge. With ±70 it
                // spans x from -206 to -66, and y from -114 down to -526, below the 96-high strip.
                float atR = -136f;
                UiKit.Anchor(Power.transform as RectTransform,
                    new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(atR - 70f, -barH - 430f), new Vector2(atR + 70f, -barH - 18f));
            }
        }

        void Update()
        {
            // Without a cue, power is 0, so the fill collapses and the colour takes the gradient's
            // start key.
            float power = cue ? cue.CurrentPower : 0f;
            if (powerFill)
                powerFill.anchorMax = new Vector2(Mathf.Clamp01(power), powerFill.anchorMax.y);
            if (powerFillImage)
                powerFillImage.color = powerColors.Evaluate(power);

            // The strip's status text hides while the overlay's rules board is showing.
            if (statusText)
            {
                if (!overlay) overlay = FindAnyObjectByType<MatchOverlay>();
                RectTransform board = overlay && overlay.Rules ? overlay.Rules.Board : null;
                // The status line stays visible when there is no rules board or when the board is
                // inactive in the hierarchy.
                statusText.enabled = !board || !board.gameObject.activeInHierarchy;
            }

            if (aimText)
            {
                // Branch order matters. Bot and remote turns are checked first, then a pending
                // send, so the numeric readout appears only while a local seat aims with nothing
                // in flight.
                if (game && game.State == ElteRel.Game.GameState.Aiming && !game.IsHumanTurn)
                {
                    aimText.text = $"{ElteRel.Game.PoolPlayers.BotSeatName} is lining up a shot...";
                }
                else if (game && game.State == ElteRel.Game.GameState.Aiming && !game.IsLocallyControlled(game.CurrentPlayer))
                {
                    aimText.text = "Opponent is lining up a shot...";
                }
                else if (game && game.AwaitingAuthority)
                {
                    aimText.text = "Sending your shot...";
                }
                else if (game && game.State == ElteRel.Game.GameState.Aiming && cue)
                {
                    // Speed is the magnitude of the velocity the manager computes for the current
                    // aim direction and power.
                    float mps = game.ShotVelocity(cue.AimDirection, power).magnitude;
                    aimText.text = Power
                        ? $"Aim {Normalize(cue.AimAngleDegrees):0.0}°   ·   {mps:0.00} m/s"
                        : $"Aim {Normalize(cue.AimAngleDegrees):0.0}°   Power {power * 100f:0}%   ({mps:0.00} m/s)";
                }
                else if (game && game.State == ElteRel.Game.GameState.Simulating)
                {
                    aimText.text = "Balls rolling...";
                }
                else aimText.text = "";
            }
        }

        /// <summary>Green → yellow → red, like a racing gauge. Swap the gradient to retheme.</summary>
        static Gradient DefaultPowerColors()
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(0.30f, 0.85f, 0.30f), 0.0f),
                    new GradientColorKey(new Color(0.95f, 0.80f, 0.20f), 0.6f),
                    new GradientColorKey(new Color(0.90f, 0.20f, 0.15f), 1.0f)
                },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return g;
        }

        /// <summary>
        /// Maps any angle into [0, 360). For example, -30 % 360 = -30, then +360 = 330, and 330 %
        /// 360 = 330. An input of 400 gives 40.
        /// </summary>
        static float Normalize(float deg) => ((deg % 360f) + 360f) % 360f;

        void OnStatus(string message)
        {
            if (statusText) statusText.text = message;
        }

        void OnTurn(int previous, int current)
        {
            // turnText is hidden by ApplyTheme but still receives the label.
            if (turnText && game)
                turnText.text = TurnLabel(current);
        }

        /// <summary>Title line: "Your turn" when the local (or only human) seat is to shoot,
        /// else "<seat>'s turn", with the running score in brackets.</summary>
        string TurnLabel(int current)
        {
            // Only rules that implement IPoolPlayerInfo supply names and scores. Otherwise the
            // generic labels at the end are used.
            if (game.Rules is Game.IPoolPlayerInfo info)
            {
                string score = $"{info.PlayerName(0)} {info.Score(0)} - {info.Score(1)} {info.PlayerName(1)}";
                // For rules that also implement IRulesHud with more than one player, session match
                // wins keyed by difficulty and mode replace the per-rack score.
                if (game.Rules is Game.Rules.IRulesHud && game.PlayerCount > 1)
                {
                    var wins = Game.SessionScore.For(game.Difficulty, game.Mode);
                    score = $"Match wins: {info.PlayerName(0)} {wins.Wins[0]} - {wins.Wins[1]} {info.PlayerName(1)}";
                }
                // At game over the label shows only the score, with no turn phrase.
                if (game.State == Game.GameState.GameOver) return score;

                int humanSeats = 0;
                for (int i = 0; i < game.PlayerCount; i++) if (info.IsHuman(i)) humanSeats++;
                // A LocalPlayer of 0 or more marks a fixed local seat. Otherwise "Your turn"
                // appears only when the current seat is human and it is the only human seat, so
                // two humans sharing a screen see seat names.
                bool yourTurn = game.LocalPlayer >= 0 ? current == game.LocalPlayer : info.IsHuman(current) && humanSeats == 1;
                return (yourTurn ? "Your turn" : $"{info.PlayerName(current)}'s turn") + $"   ({score})";
            }
            // Single-player count. With no shots taken yet, ShotCount is 0 and the label reads
            // "Shot 1".
            if (game.PlayerCount <= 1) return $"Shot {game.ShotCount + 1}";
            // The seat index is zero-based and shown one-based: seat 1 reads "Player 2".
            return $"Player {current + 1} to shoot";
        }

        void OnMode(Game.GameMode mode)
        {
            // Online mode hides reset. Other modes show it again.
            if (resetButton) resetButton.gameObject.SetActive(mode != Game.GameMode.Online);
            // game is not null-checked here because this handler is subscribed only when game was
            // set.
            OnTurn(game.CurrentPlayer, game.CurrentPlayer);
        }

        void OnMenu()
        {
            if (pauseMenu) pauseMenu.Open();
        }

        void OnState(Game.GameState state)
        {
            // Entering Aiming or GameOver is when turn and score can change, so the label is
            // rebuilt only then.
            if (state == Game.GameState.Aiming || state == Game.GameState.GameOver)
            {
                if (game)
                    OnTurn(game.CurrentPlayer, game.CurrentPlayer);
            }
        }

        void OnReset()
        {
            if (game) game.NewRack();
        }

        void OnSettings()
        {
            if (settingsPanel) settingsPanel.Toggle();
        }
    }
}
