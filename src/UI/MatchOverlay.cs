/*
 * Builds and owns the in-match HUD on its own overlay canvas. Awake creates each piece and exposes
 * it through a property with a private setter. Awake also finds the game manager and cue when they
 * are not assigned, and creates the pieces that need them only when they exist. It routes the cue,
 * stage director and targeting Notice events into the shared toast stack. It then calls
 * ArrangeLayout to pack the spin control, rules strip, aim hint and power bar around a bottom
 * band. Mode changes drive visibility: OnMode is applied once in Start and again on every
 * ModeChanged event, subscribed in OnEnable and removed in OnDisable.
 */
using ElteRel.Core;
using ElteRel.Fx;
using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Game.Stage;
using ElteRel.Input;
using ElteRel.UI.Story;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElteRel.UI;

/// <summary>
/// The match HUD: spin control, rules strip, timers, powers, rewards and the
/// experiment banner.
/// </summary>
public class MatchOverlay : MonoBehaviour
{
    /// <summary>
    /// Either set in the inspector or looked up in Awake; both may still be null, which is why
    /// later code checks them.
    /// </summary>
    public PoolGameManager game;
    public CueController cue;

    /// <summary>
    /// Passed to OverlayCanvas as the HUD canvas's sorting order.
    /// </summary>
    public const int SortingOrder = 5;

    public Canvas Canvas { get; private set; }
    public SpinControl Spin { get; private set; }

    public MapHostIntro HostIntro { get; private set; }

    /// <summary>The bottom band holding the help strip and the aim hint.</summary>
    public RectTransform BottomBand { get; private set; }

    /// <summary>Banner + close button shown in Experiment mode.</summary>
    public RectTransform ExperimentBanner { get; private set; }
    public Button ResetExperimentButton { get; private set; }
    public Button BackToLabButton { get; private set; }
    private Text experimentText;

    public DailyTaskTracker Daily { get; private set; }

    /// <summary>Lateral room so the wide power control can sit beside the cue dock.</summary>
    private void ArrangeLayout(RectTransform root)
    {
        // rightPanel is the width handed to the compact rules and power layouts, toolband is the
        // height of the bottom band, and dockWidth is reserved on both sides of the band.
        const float rightPanel = 96f;
        const float toolband = 72f;
        const float dockWidth = 272f;

        if (Spin)
        {
            var rect = (RectTransform)Spin.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(172f, 196f);
            // Anchors the spin control to the bottom-right corner. Its centre sits 136 px left of
            // the edge, which is the middle of the dock, and 14 px up, scaled by 1.3.
            rect.anchoredPosition = new Vector2(-dockWidth * 0.5f, 14f);
            rect.localScale = Vector3.one * 1.3f;
        }

        BottomBand = UiKit.Rect("BottomBand", root);
        // The band spans the width minus 280 px on each side (272 + 8), from 4 px up to 68 px up.
        UiKit.Anchor(BottomBand, Vector2.zero, new Vector2(1f, 0f),
            new Vector2(dockWidth + 8f, 4f), new Vector2(-dockWidth - 8f, toolband - 4f));

        if (Rules)
            Rules.UseCompactLayout(BottomBand, rightPanel);

        if (AimHint)
        {
            // Passing false keeps the hint's local values. It is then re-anchored to the right 35%
            // of the band.
            AimHint.Rect.SetParent(BottomBand, false);
            UiKit.Anchor(AimHint.Rect, new Vector2(0.65f, 0f), Vector2.one, Vector2.zero, Vector2.zero);
        }
        // Unity's null checks skip any piece that was never created.
        if (Abilities)
            Abilities.UseCompactLayout(rightPanel);
        if (Fx && Fx.Menu)
            Fx.Menu.UseCompactLayout();
    }

    public ElteRel.Fx.FxDirector Fx { get; private set; }

    /// <summary>
    /// Reward readout, when no score tracker is present.
    /// </summary>
    public RewardBanner Reward { get; private set; }

    /// <summary>
    /// The score chart, when a score tracker is present.
    /// </summary>
    public MatchResultPanel Results { get; private set; }

    /// <summary>Shop powers laid out across the lower band.</summary>
    public AbilityBar Abilities { get; private set; }

    /// <summary>Per-turn countdown.</summary>
    public TurnTimer Clock { get; private set; }

    /// <summary>
    /// Story director for story-map matches.
    /// </summary>
    public StoryMatchDirector Story { get; private set; }

    /// <summary>Stage director, when this run is a stage.</summary>
    public ElteRel.Game.Stage.StageDirector StageDirector { get; private set; }

    public BlackHoleTargeting Targeting { get; private set; }

    public RulesHud Rules { get; private set; }
    public BallInHandView BallInHand { get; private set; }
    public AimHintView AimHint { get; private set; }
    public GroupMarks GroupMarks { get; private set; }
    public CarpetView Carpet { get; private set; }
    public TurnBanner Banner { get; private set; }
    public LivePhysicsPanel Live { get; private set; }

    /// <summary>The toast stack shared by the HUD pieces.</summary>
    public Toasts Toasts { get; private set; }

    private void Awake()
    {
        if (!game) game = Object.FindAnyObjectByType<PoolGameManager>();
        if (!cue) cue = Object.FindAnyObjectByType<CueController>();

        // The canvas is a child of this object, and its rect is the parent of every 2D HUD piece
        // below.
        Canvas = UiKit.OverlayCanvas("MatchOverlayCanvas", transform, SortingOrder);
        var root = (RectTransform)Canvas.transform;

        Spin = SpinControl.Create(root, game, cue);
        Toasts = UI.Toasts.Create(root);
        BuildExperimentBanner(root);
        Rules = RulesHud.Create(root, game, cue);
        BallInHand = BallInHandView.Create(root, game, cue);
        AimHint = AimHintView.Create(root, game, cue);
        // GroupMarks and Carpet take only the game, not the canvas root, so they are created only
        // when a game exists.
        if (game) GroupMarks = GroupMarks.Create(game);
        if (game) Carpet = CarpetView.Create(game);
        Banner = TurnBanner.Create(root, game);
        Clock = TurnTimer.Create(root, game, cue, Rules, Toasts);
        // Shot-control refusals need to reach the player: without
        // it the cue just snaps back and looks broken.
        if (cue) cue.Notice += message => Toasts.Show(message, Toasts.Kind.Info, 2.5f);
        // The stage director receives the carpet view, which is null when there is no game.
        // TryCreate may return null.
        StageDirector = game ? ElteRel.Game.Stage.StageDirector.TryCreate(game, Carpet) : null;
        if (StageDirector) StageDirector.Notice += message => Toasts.Show(message, Toasts.Kind.Info, 3f);
        Live = LivePhysicsPanel.Create(root, game);
        // Powers and black-hole targeting exist only when the manager carries MatchAbilities. The
        // targeting component lives on this object and is handed to the bar.
        var abilities = game ? game.GetComponent<MatchAbilities>() : null;
        if (abilities)
        {
            Abilities = AbilityBar.Create(root, abilities, game, Toasts);
            Targeting = gameObject.AddComponent<BlackHoleTargeting>();
            Targeting.Init(abilities, cue, game);
            Targeting.Notice += message => Toasts.Show(message, Toasts.Kind.Info, 2.5f);
            Abilities.targeting = Targeting;
        }
        var tracker = game ? game.GetComponent<MatchRewardTracker>() : null;
        var scoreTracker = game ? game.GetComponent<MatchScoreTracker>() : null;
        // A score tracker takes priority and gets the results panel, which also receives the
        // reward tracker (possibly null). The reward banner is used only when there is no score
        // tracker.
        if (scoreTracker)
            Results = MatchResultPanel.Create(root, game, scoreTracker, tracker);
        else if (tracker)
            Reward = RewardBanner.Create(root, tracker);
        // Fx is parented to this transform rather than the canvas root, and it takes the rules HUD
        // created above.
        Fx = FxDirector.Create(transform, game, Rules, cue);
        if (game) Daily = DailyTaskTracker.Create(game);

        // Runs after all the pieces it repositions exist. The story director and host intro are
        // created afterwards and keep their own layout.
        ArrangeLayout(root);
        Story = StoryMatchDirector.TryCreate(root, game, this);
        HostIntro = MapHostIntro.Create(root, game);
    }

    private void OnEnable()
    {
        // OnEnable runs after Awake, so game has already been resolved before this subscription.
        if (game) game.ModeChanged += OnMode;
    }

    private void OnDisable()
    {
        if (game) game.ModeChanged -= OnMode;
    }

    private void Start()
    {
        // Without a game, VersusBot is applied, which hides the banner and live panel and shows
        // the power bar.
        OnMode(game ? game.Mode : GameMode.VersusBot);
    }

    /// <summary>A loud top banner + close button while in Experiment mode.</summary>
    private void BuildExperimentBanner(RectTransform root)
    {
        var pane = UiKit.Panel("ExperimentBanner", root,
            new Color(0.03f, 0.07f, 0.14f, 0.92f), 12, raycast: true);
        ExperimentBanner = pane.rectTransform;
        // Centres the banner at the top as a 940×62 box, 120 to 182 px below the top edge.
        UiKit.Anchor(ExperimentBanner, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(-470f, -182f), new Vector2(470f, -120f));
        pane.gameObject.AddComponent<Outline>().effectColor = new Color(UiKit.Lab.r, UiKit.Lab.g, UiKit.Lab.b, 0.5f);

        UiKit.Row(pane, spacing: 10f, padding: 8, anchor: TextAnchor.MiddleLeft);
        // Replaces the Row padding so there is an 18 px left inset before the text.
        pane.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(18, 8, 6, 6);

        experimentText = UiKit.Label("Text", pane.transform, "", 19, TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Normal);
        // Flexible width 1 lets the text absorb whatever row width the two buttons leave.
        UiKit.Size(experimentText, 48f, 0f, flexible: 1f, flexibleHeight: -1f);

        ResetExperimentButton = UiKit.Button("ResetExperiment", pane.transform, "Reset Experiment",
            () => {
                if (game) game.NewRack();
            },
            UiKit.ButtonStyle.Plate, fontSize: 18, height: 44f);
        UiKit.Size(ResetExperimentButton, 44f, 190f);

        BackToLabButton = UiKit.Button("BackToLab", pane.transform, "Back to Lab",
            GameSession.OpenLab, UiKit.ButtonStyle.Primary, fontSize: 18, height: 44f);
        UiKit.Size(BackToLabButton, 44f, 150f);

        // Starts hidden; OnMode shows it only in Experiment mode.
        pane.gameObject.SetActive(false);
    }

    private void OnMode(GameMode mode)
    {
        var experiment = mode == GameMode.Experiment;
        if (ExperimentBanner) ExperimentBanner.gameObject.SetActive(experiment);
        if (Live) Live.gameObject.SetActive(experiment);

        // The Lab holds its own shot powers, so the in-match power rack stays
        // out of sight to keep the two from fighting for the same strip.
        if (Abilities) Abilities.gameObject.SetActive(!experiment);

        // The banner text is rebuilt with rich-text colour and size tags each time Experiment mode
        // is applied, so it shows the current ExperimentName.
        if (experiment && experimentText)
            experimentText.text = "<color=#73BFFF><b>EXPERIMENTAL MODE</b></color>  ·  <color=#F2C46B>"
                + game.ExperimentName + "</color>  ·  <size=16>live sliders on the left; private settings, no rewards, nothing saved</size>";
    }
}
