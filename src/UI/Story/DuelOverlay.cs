/*
 * Runs a timed showdown overlay that decides who plays the next turn. Create builds the whole UI
 * hierarchy once and leaves it inactive. Run then resets the round and moves through the Offer,
 * Steady, Meter, Reveal and Result phases, and Finish hides the overlay and passes the result to
 * the caller's callback. Update drives every timer and animation from unscaled time, so the duel
 * keeps moving even when Time.timeScale is zero. Taps reach Press through OnPointerDown, and keys
 * are polled in Update. ShowResult hands both stops to DuelJudge and raises the static Started and
 * ResultShown events, which fire for any instance.
 */
using System;
using System.Collections.Generic;
using ElteRel.Game;
using ElteRel.Progression;
using ElteRel.Story;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ElteRel.UI.Story
{
    /// <summary>
    /// The cinematic turn showdown: a marker sweeps a track and the stop closest
    /// to the centre of the gold zone decides the next turn. Tap / Space / Enter.
    /// </summary>
    public class DuelOverlay : MonoBehaviour, IPointerDownHandler
    {
        /// <summary>
        /// Phases run in this order: Hidden until Run, then Offer, Steady, Meter, Reveal and
        /// Result, then back to Hidden through Finish or Abort. SetPhase resets phaseTime on every
        /// change, so each phase's timers count from its own start.
        /// </summary>
        public enum Phase { Hidden, Offer, Steady, Meter, Reveal, Result }

        /// <summary>
        /// These are durations in seconds, checked against phaseTime. OfferAutoSeconds only applies
        /// outside the tutorial, where the offer starts itself.
        /// </summary>
        const float OfferAutoSeconds = 5f, SteadySeconds = 0.7f, RevealSeconds = 0.8f, ResultSeconds = 2.2f;
        /// <summary>
        /// IntroSeconds is how long group.alpha takes to go from 0 to 1. TrackWidth is the usable
        /// track length in pixels; Build adds 60 for the frame and insets the inner rect by 30 on
        /// each side, so the 0..1 marker range spans exactly this width.
        /// </summary>
        const float IntroSeconds = 0.32f, TrackWidth = 960f;

        static readonly Color Gold = new Color(0.596f, 0.443f, 0.231f);
        static readonly Color GoldBright = new Color(0.95f, 0.78f, 0.42f);
        static readonly Color Silver = new Color(0.80f, 0.82f, 0.86f);
        static readonly Color Oxblood = new Color(0.55f, 0.12f, 0.12f);

        // Layout.
        RectTransform panel, track, inner, zone, centreLine, pointer, mark;
        RectTransform tumble, stamp, flash;
        CanvasGroup group, panelGroup;
        Image zoneImage, zoneGlow, flashImage, stampImage;
        Text markLabel, steadyText, hintText, stampText;

        /// <summary>
        /// Settings for the current round, replaced on every Run; zoneHalfWidth, sweepSeconds and
        /// maxSweeps are read from here.
        /// </summary>
        DuelSettings settings;
        Action<DuelResult> done;
        string characterName;
        /// <summary>
        /// A negative stop is a sentinel: playerStop -1 means the player never tapped, and a
        /// negative characterStop means the character fumbled. PlacePointer and the result text
        /// both check for it.
        /// </summary>
        float playerStop = -1f, characterStop;
        /// <summary>
        /// These are opaque identifiers passed to DuelJudge.Decide and compared with result.Winner;
        /// turnHolder decides who keeps the turn on a tie.
        /// </summary>
        int player, character, turnHolder;
        /// <summary>
        /// tumbleX is the tumbleweed's horizontal anchor, roughly -0.15 to 1.15. shake is a 0..1
        /// amount that decays on its own.
        /// </summary>
        float phaseTime, meterStart, tumbleX = -0.2f, tumbleSpin, shake;
        bool tutorial, pressed;
        /// <summary>
        /// Each live puff stores its spawn time, start offset and drift. Position is from + drift ×
        /// seconds alive, so drift is in pixels per second.
        /// </summary>
        readonly List<(Image image, float started, Vector2 from, Vector2 drift)> dust = new List<(Image, float, Vector2, Vector2)>();

        public Phase Current { get; private set; }
        public bool IsRunning => Current != Phase.Hidden;
        public Button ReadyButton { get; private set; }
        public Text TitleText { get; private set; }
        public Text BodyText { get; private set; }
        public Text ResultText { get; private set; }
        /// <summary>Current normalised marker position, 0 left → 1 right.</summary>
        public float Marker { get; private set; }
        /// <summary>Normalised zone centre, 0 → 1.</summary>
        public float ZoneCenter { get; private set; }
        /// <summary>
        /// Stays null until ShowResult runs. Finish only invokes the callback when this has a
        /// value, so an overlay hidden earlier never reports a result.
        /// </summary>
        public DuelResult? LastResult { get; private set; }
        public bool LastPerfect { get; private set; }
        /// <summary>
        /// Counts stops that were accepted. The pressed guard limits it to one per run.
        /// </summary>
        public int Presses { get; private set; }
        public Canvas Canvas { get; private set; }
        public RectTransform Tumbleweed => tumble;

        /// <summary>
        /// Started fires at the end of Run, and ResultShown fires once the verdict text and effects
        /// are in place.
        /// </summary>
        public static event Action<DuelOverlay> ResultShown, Started;

        /// <summary>
        /// The overlay gets its own canvas at the given sorting order. It is deactivated before it
        /// is returned, so Update stays idle until Run.
        /// </summary>
        public static DuelOverlay Create(Transform owner, int sortingOrder = 150)
        {
            var canvas = UiKit.OverlayCanvas("DuelOverlay", null, sortingOrder);
            var host = canvas.gameObject.AddComponent<DuelOverlay>();
            host.Canvas = canvas;
            host.Build();
            host.gameObject.SetActive(false);
            return host;
        }

        public void Run(DuelSettings s, string characterName, float zoneCenter, float characterStop,
                        int player, int character, int turnHolder, bool tutorial, Action<DuelResult> done)
        {
            // A null settings argument falls back to the level 2 preset.
            settings = s ?? DuelSettings.ForLevel(2);
            this.characterName = string.IsNullOrEmpty(characterName) ? "Your opponent" : characterName;
            // Clamping keeps the whole zone inside the track. With a half width of 0.1, a
            // requested centre of 0.05 becomes 0.1 and 0.97 becomes 0.9.
            ZoneCenter = Mathf.Clamp(zoneCenter, settings.zoneHalfWidth, 1f - settings.zoneHalfWidth);
            this.characterStop = characterStop;
            this.player = player;
            this.character = character;
            this.turnHolder = turnHolder;
            this.tutorial = tutorial;
            this.done = done;
            // Clears everything the previous round left behind, so an old stop, press count or
            // result can't leak into this one.
            playerStop = -1f; pressed = false; Presses = 0; LastResult = null; LastPerfect = false; shake = 0f;

            // Activation lets Update run. Alpha starts at 0 so Animate fades and slides the panel
            // in.
            gameObject.SetActive(true);
            LayoutZone();
            mark.gameObject.SetActive(false);
            stamp.gameObject.SetActive(false);
            flashImage.color = Color.clear;
            ResultText.text = "";
            group.alpha = 0f;

            SetPhase(Phase.Offer);
            Started?.Invoke(this);
        }

        /// <summary>
        /// Clearing done before hiding means an aborted duel never calls back.
        /// </summary>
        public void Abort() { done = null; Hide(); }
        void Hide()
        {
            Current = Phase.Hidden;
            // Each image is checked before Destroy because a puff may already have been destroyed
            // outside this list.
            foreach (var (image, _, _, _) in dust) if (image) Destroy(image.gameObject);
            dust.Clear();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Every call toggles the ready button, steady text and hint for the new phase. Offer and
        /// Meter also set up text and timing, and Reveal shows the character's mark.
        /// </summary>
        void SetPhase(Phase p)
        {
            Current = p;
            phaseTime = 0f;
            ReadyButton.gameObject.SetActive(p == Phase.Offer);
            steadyText.text = p == Phase.Steady ? "Steady…" : "";
            hintText.gameObject.SetActive(p == Phase.Meter || p == Phase.Steady);
            switch (p)
            {
                case Phase.Offer:
                    TitleText.text = characterName.ToUpperInvariant() + " CALLS A SHOWDOWN";
                    BodyText.text = tutorial
                        ? "The silver marker sweeps the track. <b>Tap anywhere</b> (or press <b>Space</b>) while it's inside the <color=#F2C46B>gold zone</color>; the closer to the centre line, the better. "
                          + characterName + " tries too. <b>The better timing plays the next turn.</b> No extra turns, and the shot rules never change."
                        : "Stop the marker in the <color=#F2C46B>gold zone</color>, closer to the centre than " + characterName + ". The winner plays the next turn.";
                    UiKit.SetCaption(ReadyButton, tutorial ? "I'M READY" : "READY");
                    // The pointer starts at the left end of the track each time the offer is
                    // shown.
                    Marker = 0f; PlacePointer(pointer, 0f);
                    break;
                case Phase.Meter:
                    // The meter is measured from this timestamp rather than by adding up frames,
                    // so Update and Press both derive the marker from the same elapsed time.
                    meterStart = Time.unscaledTime;
                    BodyText.text = "";
                    break;
            }
            if (p == Phase.Reveal)
            {
                mark.gameObject.SetActive(true);
                // A fumbled stop is passed on as -1, which PlacePointer puts at the end of the
                // track away from the zone. The label then reads as a fumble.
                PlacePointer(mark, characterStop < 0f ? -1f : characterStop);
                markLabel.text = characterStop < 0f ? characterName + ": fumbled!" : characterName;
            }
        }

        /// <summary>"I'm ready" — arms the meter. Also auto-fires after 5s outside the tutorial.</summary>
        public void Ready() { if (Current == Phase.Offer) SetPhase(Phase.Steady); }

        /// <summary>The player's stop. Only the first one counts.</summary>
        public void Press()
        {
            // Only the first stop in Meter counts, and pressed is also set when the meter times
            // out. In Result, Press closes the overlay once 0.4 s have passed, so a press that
            // arrives too quickly doesn't skip the verdict.
            if (Current == Phase.Meter && !pressed)
            {
                pressed = true;
                Presses++;
                // The stop comes from the elapsed time at the moment of the press, using the same
                // call Update uses to draw the pointer.
                playerStop = DuelJudge.MeterPosition(Time.unscaledTime - meterStart, settings.sweepSeconds);
                Marker = playerStop;
                PlacePointer(pointer, playerStop);
                SetPhase(Phase.Reveal);
            }
            else if (Current == Phase.Result && phaseTime > 0.4f) { Finish(); }
        }

        /// <summary>
        /// In Offer, taps outside the ready button are ignored, so only the button or a key starts
        /// the duel.
        /// </summary>
        public void OnPointerDown(PointerEventData e)
        {
            if (Current == Phase.Offer) return;       // the ready button handles that
            Press();
        }

        void Update()
        {
            // Hidden overlays do no work, including the animations.
            if (Current == Phase.Hidden) return;
            float dt = Time.unscaledDeltaTime;
            phaseTime += dt;
            Animate(dt);
            // Keyboard.current is null when no keyboard is present, so touch-only devices rely on
            // taps.
            var kb = Keyboard.current;
            bool pressKey = kb != null && (kb.spaceKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame
                                            || kb.numpadEnterKey.wasPressedThisFrame);
            switch (Current)
            {
                case Phase.Offer:
                    // A key press readies at once. Outside the tutorial the offer starts itself
                    // after 5 s and shows a countdown in the meantime: at phaseTime 1.2 the
                    // caption reads READY (4), because 3.8 rounds up.
                    if (pressKey) Ready();
                    else if (!tutorial && phaseTime >= OfferAutoSeconds) Ready();
                    else if (!tutorial) UiKit.SetCaption(ReadyButton, $"READY  ({Mathf.CeilToInt(OfferAutoSeconds - phaseTime)})");
                    break;
                case Phase.Steady:
                    // The short Steady pause gives the player a beat before the marker starts
                    // moving.
                    if (phaseTime >= SteadySeconds) SetPhase(Phase.Meter);
                    break;
                case Phase.Meter:
                    // A key press is handled through Press and ends this frame's meter update,
                    // leaving the pointer where Press put it.
                    if (pressKey) { Press(); break; }
                    float t = Time.unscaledTime - meterStart;
                    Marker = DuelJudge.MeterPosition(t, settings.sweepSeconds);
                    PlacePointer(pointer, Marker);
                    // Ignoring the meter forfeits the tap; the character's stop stands.
                    if (t >= settings.sweepSeconds * Mathf.Max(1, settings.maxSweeps))
                    {
                        // This is reached after sweepSeconds × max(1, maxSweeps) seconds; for
                        // example 1.5 s × 3 sweeps gives 4.5 s, and a maxSweeps of 0 still allows
                        // one sweep. playerStop -1 records no tap, and pressed blocks any later
                        // tap from counting.
                        pressed = true; playerStop = -1f;
                        SetPhase(Phase.Reveal);
                    }
                    break;
                case Phase.Reveal:
                    // Reveal shows both marks for 0.8 s before the verdict.
                    if (phaseTime >= RevealSeconds) ShowResult();
                    break;
                case Phase.Result:
                    // A key goes through Press, so it only closes the overlay after 0.4 s.
                    // Otherwise the result closes by itself after 2.2 s.
                    if (pressKey) Press();
                    else if (phaseTime >= ResultSeconds) Finish();
                    break;
            }
        }

        void ShowResult()
        {
            // Both stops are scored as an error from the zone centre, and DuelJudge decides the
            // winner from the two errors, the zone half width and the turn holder. A perfect
            // result also needs a real tap, not the -1 sentinel.
            float pe = DuelJudge.Error(playerStop, ZoneCenter);
            float ce = DuelJudge.Error(characterStop, ZoneCenter);
            var result = DuelJudge.Decide(pe, ce, settings.zoneHalfWidth, player, character, turnHolder);
            LastResult = result;
            LastPerfect = playerStop >= 0f && DuelJudge.IsPerfect(pe, settings.zoneHalfWidth);
            // Current is set directly instead of through SetPhase. That keeps the Reveal-time
            // visibility of the button, hint and mark, and only resets the timer for the Result
            // phase.
            Current = Phase.Result;
            phaseTime = 0f;

            // A tie never counts as a player win, even when the player holds the turn.
            bool youWin = !result.Tie && result.Winner == player;
            // Errors are shown as rounded percentages, so an error of 0.034 reads "3% off centre".
            string playerOff = playerStop < 0f ? "no tap" : $"{Mathf.RoundToInt(pe * 100)}% off centre";
            string charOff = characterStop < 0f ? "fumbled" : $"{Mathf.RoundToInt(ce * 100)}% off centre";

            string verdict = result.Tie ? "<color=#E6E8EC>DEAD EVEN</color>"
                                        : youWin ? "<color=#F2C46B>YOU WIN THE SHOWDOWN</color>"
                                                 : $"<color=#E0595A>{characterName.ToUpperInvariant()} WINS THE SHOWDOWN</color>";
            // On a tie the turn stays with whoever held it. Otherwise the winner of the showdown
            // takes it.
            string turnLine = result.Tie
                ? (turnHolder == player ? "The turn stays yours." : $"The turn stays with {characterName}.")
                : (youWin ? "Your turn." : $"{characterName}'s turn.");
            ResultText.text = verdict + $"\n<size=22><color=#C8CBD2>You: {playerOff}   ·   {characterName}: {charOff}</color></size>"
                              + $"\n<size=24><b>{turnLine}</b></size>";
            TitleText.text = "";

            // The flash is gold at 0.55 alpha for a win or tie and red for a loss. A loss also
            // sets shake to 1 for Animate.
            flashImage.color = youWin || result.Tie ? new Color(GoldBright.r, GoldBright.g, GoldBright.b, 0.55f) : new Color(0.75f, 0.12f, 0.10f, 0.55f);
            if (!youWin && !result.Tie) shake = 1f;
            // The PERFECT stamp appears only for a perfect player stop. Its pop-in animation
            // starts from the phaseTime reset just above.
            stamp.gameObject.SetActive(LastPerfect);
            stampText.text = "PERFECT";
            ResultShown?.Invoke(this);
        }

        void Finish()
        {
            // The result and callback are copied and done is cleared before Hide. The callback
            // then runs last, so it can safely start a new Run without this Finish hiding it.
            var result = LastResult;
            var cb = done;
            done = null;
            Hide();
            if (result != null) cb?.Invoke(result.Value);
        }

        void LayoutZone()
        {
            float half = settings.zoneHalfWidth;
            // The zone's anchors span the centre ± half width inside the inner track; a centre of
            // 0.6 with a half width of 0.08 covers 0.52 to 0.68. The offsets extend it 6 px above
            // and below.
            zone.anchorMin = new Vector2(ZoneCenter - half, 0f);
            zone.anchorMax = new Vector2(ZoneCenter + half, 1f);
            zone.offsetMin = new Vector2(0f, -6f); zone.offsetMax = new Vector2(0f, 6f);
            // The centre line bisects the zone regardless of player/character.
            centreLine.anchorMin = new Vector2(ZoneCenter, 0f);
            centreLine.anchorMax = new Vector2(ZoneCenter, 1f);
            centreLine.offsetMin = new Vector2(-1.5f, -14f); centreLine.offsetMax = new Vector2(1.5f, 14f);
            PlacePointer(pointer, 0f);
        }
        void PlacePointer(RectTransform m, float at)
        {
            // A negative position means no stop. The mark goes to the end farthest from the zone:
            // a centre of 0.3 sends it to 0.97, while a centre of 0.5 or more sends it to 0.03.
            if (at < 0f) at = ZoneCenter < 0.5f ? 0.97f : 0.03f;    // fumbled → far from centre
            // Anchors alone place the mark, so anchoredPosition is zeroed. Clamping keeps a stop
            // from running off the track.
            m.anchorMin = m.anchorMax = new Vector2(Mathf.Clamp01(at), 0.5f);
            m.anchoredPosition = Vector2.zero;
        }

        void Animate(float dt)
        {
            // Alpha moves from 0 to 1 over IntroSeconds. Its smoothstep then drives a slide up
            // from 40 px below and a scale from 0.94 to 1.
            group.alpha = Mathf.MoveTowards(group.alpha, 1f, dt / IntroSeconds);
            float ease = Mathf.SmoothStep(0f, 1f, group.alpha);
            // While shake is active, the panel jitters sideways by up to 10 px. The swing shrinks
            // as shake falls back to 0 over 0.35 s.
            float sx = shake > 0f ? Mathf.Sin(Time.unscaledTime * 60f) * 10f * shake : 0f;
            shake = Mathf.MoveTowards(shake, 0f, dt / 0.35f);
            panel.anchoredPosition = new Vector2(sx, -40f * (1f - ease));
            panel.localScale = Vector3.one * Mathf.Lerp(0.94f, 1f, ease);

            // near is 1 at the zone centre and 0 at three half widths away. With a half width of
            // 0.1 and the marker 0.15 off centre, near is 0.5 and the glow alpha is 0.18 + 0.55 ×
            // 0.25 ≈ 0.32. Outside Meter it is held at 0.35.
            float near = Current == Phase.Meter ? Mathf.Clamp01(1f - Mathf.Abs(Marker - ZoneCenter) / (settings.zoneHalfWidth * 3f)) : 0.35f;
            zoneGlow.color = new Color(GoldBright.r, GoldBright.g, GoldBright.b, 0.18f + 0.55f * near * near);
            zoneImage.color = Color.Lerp(Color.white, new Color(1f, 0.95f, 0.8f), near);

            // The flash fades at 1/0.6 alpha per second, so the 0.55 starting alpha is gone in
            // about a third of a second.
            if (flashImage.color.a > 0f)
                flashImage.color = new Color(flashImage.color.r, flashImage.color.g, flashImage.color.b,
                    Mathf.MoveTowards(flashImage.color.a, 0f, dt / 0.6f));
            if (stamp.gameObject.activeSelf)
            {
                // Over the first 0.25 s of Result the stamp shrinks from 1.8× to 1× on a
                // smoothstep curve. After that its text pulses between gold and white.
                float t = Mathf.Clamp01(phaseTime / 0.25f);
                stamp.localScale = Vector3.one * Mathf.Lerp(1.8f, 1f, t * t * (3f - 2f * t));
                stamp.localRotation = Quaternion.Euler(0f, 0f, -8f);
                stampText.color = Color.Lerp(GoldBright, Color.white, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f));
            }
            AnimateDust(dt);
        }

        void AnimateDust(float dt)
        {
            // The tumbleweed drifts across the arena on a low loop.
            tumbleX += dt * 0.14f;
            // The tumbleweed moves 0.14 anchor units per second and wraps from 1.15 back to -0.15,
            // so each pass takes about 9.3 s and starts and ends off screen.
            if (tumbleX > 1.15f) tumbleX = -0.15f;
            tumbleSpin -= dt * 240f;
            // The bounce height is |sin(16x)| × 22 px, giving repeated hops along each pass.
            float boing = Mathf.Abs(Mathf.Sin(tumbleX * 16f)) * 22f;
            tumble.anchorMin = tumble.anchorMax = new Vector2(tumbleX, 0f);
            tumble.anchoredPosition = new Vector2(0f, 70f + boing);
            tumble.localRotation = Quaternion.Euler(0f, 0f, tumbleSpin);

            // Small kicked-up dust near the stage floor.
            if (PlayerDataService.Data.gameplayAnimations && dust.Count < 7 && UnityEngine.Random.value < dt * 4f)
            {
                var puff = UiKit.Panel("Dust", panel.parent, new Color(1f, 1f, 1f, 0f), 0, false);
                puff.sprite = ElteRel.Game.Abilities.SandArt.Billow;
                puff.raycastTarget = false;
                // Taking the panel's sibling index slots the puff just before the panel, so it
                // draws behind the instrument.
                puff.transform.SetSiblingIndex(panel.GetSiblingIndex());   // behind the instrument panel
                Vector2 from = new Vector2(UnityEngine.Random.Range(-700f, 700f), UnityEngine.Random.Range(-260f, -120f));
                puff.rectTransform.anchorMin = puff.rectTransform.anchorMax = new Vector2(0.5f, 0.42f);
                puff.rectTransform.sizeDelta = Vector2.one * UnityEngine.Random.Range(60f, 120f);
                dust.Add((puff, Time.unscaledTime, from,
                    new Vector2(UnityEngine.Random.Range(30f, 70f), UnityEngine.Random.Range(5f, 20f))));
            }
            // A puff lives for 2.2 s. Its alpha follows sin(age × π), peaking at 0.22 halfway
            // through its life and reaching zero at both ends.
            const float life = 2.2f;
            // The loop runs backwards so RemoveAt doesn't shift entries that are still to be
            // visited.
            for (int i = dust.Count - 1; i >= 0; i--)
            {
                var (image, started, from, drift) = dust[i];
                float age = (Time.unscaledTime - started) / life;
                // Puffs whose image was destroyed elsewhere are dropped as well as expired ones.
                if (!image || age >= 1f) { if (image) Destroy(image.gameObject); dust.RemoveAt(i); continue; }
                image.rectTransform.anchoredPosition = from + drift * age * life;
                image.color = new Color(1f, 0.92f, 0.78f, 0.22f * Mathf.Sin(age * Mathf.PI));
            }
        }

        // --- Construction ----------------------------------------------
        void Build()
        {
            // Creation order sets draw order. Under the root that is dim, vignette, tumbleweed,
            // then the instrument panel. Inside the panel, the flash and stamp come last so they
            // draw above everything else.
            var root = (RectTransform)transform;
            // This group's alpha is the fade-in Animate drives for the whole overlay.
            group = gameObject.AddComponent<CanvasGroup>();

            var dim = UiKit.Panel("Dim", root, new Color(0.02f, 0.015f, 0.01f, 0.28f), 0, true);
            UiKit.Stretch(dim.rectTransform, 0f);
            // Vignette hugging the edges.
            var vignette = UiKit.Panel("Vignette", root, new Color(0f, 0f, 0f, 0.55f), 0, false);
            vignette.sprite = ElteRel.Game.CarpetArt.Vignette;
            vignette.type = Image.Type.Sliced;
            vignette.pixelsPerUnitMultiplier = 0.35f;
            vignette.raycastTarget = false;
            UiKit.Stretch(vignette.rectTransform, -40f);

            // Tumbleweed sweeping across the arena behind the sign.
            var weed = UiKit.Panel("Tumbleweed", root, Color.white, 0, false);
            weed.sprite = ElteRel.Game.Stage.DesertArt.Tumbleweed;
            weed.raycastTarget = false;
            tumble = weed.rectTransform;
            tumble.sizeDelta = new Vector2(96f, 96f);

            var instrument = UiKit.Panel("Instrument", root, Color.white, 0, false);
            instrument.sprite = DuelArt.Panel;
            instrument.type = Image.Type.Sliced;
            instrument.raycastTarget = false;
            panel = instrument.rectTransform;
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.42f);
            panel.sizeDelta = new Vector2(1200f, 400f);
            var shadow = instrument.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.7f);
            shadow.effectDistance = new Vector2(6f, -8f);
            panelGroup = instrument.gameObject.AddComponent<CanvasGroup>();
            // With blocksRaycasts on, taps on the instrument land on the panel's children instead
            // of passing through.
            panelGroup.blocksRaycasts = true;
            // Keep the whole duel on the phone screen.
            UiKit.FitToScreen(panel, 24f);

            // Engraved nameplate poking above the instrument.
            var plaque = UiKit.Panel("Plaque", panel, Color.white, 0, false);
            plaque.sprite = DuelArt.Plate;
            plaque.type = Image.Type.Sliced;
            plaque.raycastTarget = false;
            UiKit.Anchor(plaque.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-250f, -30f), new Vector2(250f, 40f));
            var eyebrow = UiKit.Label("Eyebrow", plaque.transform, "S H O W D O W N", 26, TextAnchor.MiddleCenter, Silver, FontStyle.Bold);
            UiKit.Stretch(eyebrow.rectTransform, 0f);
            eyebrow.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.8f);
            // One star sits on each side of the plaque: side -1 spans -44..-8 px from the left
            // edge, and side 1 spans 8..44 px from the right edge.
            foreach (float side in new[] { -1f, 1f })
            {
                var star = UiKit.Panel("Star", plaque.transform, GoldBright, 0, false);
                star.sprite = DuelArt.Star;
                star.raycastTarget = false;
                UiKit.Anchor(star.rectTransform, new Vector2(side < 0 ? 0f : 1f, 0.5f), new Vector2(side < 0 ? 0f : 1f, 0.5f),
                             new Vector2(side * 26f - 18f, -18f), new Vector2(side * 26f + 18f, 18f));
            }
            TitleText = UiKit.Heading("Title", panel, "", 32, TextAnchor.UpperCenter, new Color(0.93f, 0.90f, 0.84f));
            UiKit.Anchor(TitleText.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(60f, -96f), new Vector2(-60f, -48f));
            TitleText.resizeTextForBestFit = true; TitleText.resizeTextMinSize = 18; TitleText.resizeTextMaxSize = 32;
            BodyText = UiKit.Label("Body", panel, "", 21, TextAnchor.UpperCenter, new Color(0.86f, 0.84f, 0.8f), FontStyle.Normal);
            BodyText.horizontalOverflow = HorizontalWrapMode.Wrap;
            BodyText.resizeTextForBestFit = true; BodyText.resizeTextMinSize = 14; BodyText.resizeTextMaxSize = 21;
            UiKit.Anchor(BodyText.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(80f, -170f), new Vector2(-80f, -98f));

            // The track.
            var trackImg = UiKit.Panel("Track", panel, Color.white, 0, false);
            trackImg.sprite = DuelArt.Track;
            trackImg.type = Image.Type.Sliced;
            trackImg.raycastTarget = false;
            track = trackImg.rectTransform;
            track.anchorMin = track.anchorMax = new Vector2(0.5f, 0f);
            track.sizeDelta = new Vector2(TrackWidth + 60f, 74f);
            track.anchoredPosition = new Vector2(0f, 190f);

            inner = UiKit.Rect("Inner", track);
            // Stretch is followed by explicit offsets, and those set the final inset: 30 px
            // horizontally and 22 px vertically, leaving TrackWidth of usable length.
            UiKit.Stretch(inner, 30f);
            inner.offsetMin = new Vector2(30f, 22f); inner.offsetMax = new Vector2(-30f, -22f);
            // There are 21 ticks at steps of 0.05. Every fifth one (0, 0.25, 0.5, 0.75, 1) is
            // taller and more opaque.
            for (int i = 0; i <= 20; i++)
            {
                var tick = UiKit.Panel("Tick", inner, new Color(Silver.r, Silver.g, Silver.b, i % 5 == 0 ? 0.75f : 0.35f), 0, false);
                tick.raycastTarget = false;
                var tr = tick.rectTransform;
                tr.anchorMin = tr.anchorMax = new Vector2(i / 20f, 1f);
                tr.sizeDelta = new Vector2(2f, i % 5 == 0 ? 12f : 7f);
                tr.anchoredPosition = new Vector2(0f, 12f);
            }
            var glow = UiKit.Panel("ZoneGlow", inner, GoldBright, 0, false);
            glow.sprite = ElteRel.Core.PlaceholderSprites.SoftDisc;
            glow.raycastTarget = false;
            zoneGlow = glow;
            var zoneImg = UiKit.Panel("Zone", inner, Color.white, 0, false);
            zoneImg.sprite = DuelArt.Zone;
            zoneImg.type = Image.Type.Sliced;
            zoneImg.raycastTarget = false;
            zoneImage = zoneImg;
            zone = zoneImg.rectTransform;
            // Reparenting the glow under the zone makes it follow LayoutZone's anchors, reaching
            // 26 px past the zone on all sides.
            glow.rectTransform.SetParent(zone, false);
            UiKit.Stretch(glow.rectTransform, -26f);
            // The centre line — close to it is what wins.
            var centre = UiKit.Panel("Centre", inner, GoldBright, 0, false);
            centre.raycastTarget = false;
            centreLine = centre.rectTransform;
            // The two stars cap the top and bottom of the centre line, offset 10 px outward.
            foreach (float end in new[] { 1f, 0f })
            {
                var star = UiKit.Panel("CentreStar", centreLine, GoldBright, 0, false);
                star.sprite = DuelArt.Star;
                star.raycastTarget = false;
                var sr = star.rectTransform;
                sr.anchorMin = sr.anchorMax = new Vector2(0.5f, end);
                sr.sizeDelta = new Vector2(22f, 22f);
                sr.anchoredPosition = new Vector2(0f, end > 0.5f ? 10f : -10f);
            }
            // The character's stop.
            var chMark = UiKit.Panel("Character", inner, Color.white, 0, false);
            chMark.sprite = DuelArt.Star;
            chMark.color = new Color(0.85f, 0.22f, 0.20f, 1f);
            chMark.raycastTarget = false;
            mark = chMark.rectTransform;
            mark.sizeDelta = new Vector2(34f, 34f);
            markLabel = UiKit.Label("Label", mark, "", 16, TextAnchor.LowerCenter, new Color(1f, 0.6f, 0.55f), FontStyle.Bold);
            UiKit.Anchor(markLabel.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-120f, 18f), new Vector2(120f, 44f));
            // The player's marker: a brass needle with a silver tip.
            var ptr = UiKit.Panel("Pointer", inner, Color.white, 0, false);
            ptr.sprite = DuelArt.Pointer;
            ptr.raycastTarget = false;
            pointer = ptr.rectTransform;
            pointer.sizeDelta = new Vector2(34f, 62f);
            var you = UiKit.Label("You", pointer, "YOU", 14, TextAnchor.UpperCenter, Silver, FontStyle.Bold);
            UiKit.Anchor(you.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-40f, -26f), new Vector2(40f, -6f));

            steadyText = UiKit.Heading("Steady", panel, "", 30, TextAnchor.MiddleCenter, GoldBright);
            UiKit.Anchor(steadyText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(20f, 236f), new Vector2(-20f, 286f));
            hintText = UiKit.Label("Hint", panel, "Tap anywhere  ·  Space / Enter", 18, TextAnchor.MiddleCenter, new Color(0.8f, 0.8f, 0.82f, 0.7f), FontStyle.Normal);
            UiKit.Anchor(hintText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(20f, 240f), new Vector2(-20f, 266f));
            ResultText = UiKit.Label("Result", panel, "", 32, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold);
            ResultText.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.Anchor(ResultText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(40f, 24f), new Vector2(-40f, 150f));

            // Ready button lives on the panel so it's clear of the result text.
            ReadyButton = UiKit.Button("Ready", panel, "READY", Ready, UiKit.ButtonStyle.Plate, 26, 64f);
            var plateImg = ReadyButton.GetComponent<Image>();
            plateImg.sprite = DuelArt.Plate; plateImg.type = Image.Type.Sliced;
            plateImg.color = Color.white;
            // Keep the engraved seal steady (no breathing pulse on a focusable button).
            foreach (var fx in ReadyButton.GetComponents<MonoBehaviour>())
                if (fx.GetType().Name == "MenuButtonFx") fx.enabled = false;
            var readyText = ReadyButton.GetComponentInChildren<Text>();
            if (readyText) readyText.color = GoldBright;
            UiKit.Anchor((RectTransform)ReadyButton.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-150f, 40f), new Vector2(150f, 108f));

            // The flash covers the panel and starts clear. ShowResult gives it a color and Animate
            // fades it out.
            var f = UiKit.Panel("Flash", panel, Color.clear, 18, false);
            f.raycastTarget = false;
            flashImage = f;
            flash = f.rectTransform;
            UiKit.Stretch(flash, 18f);

            // PERFECT stamp.
            var stamped = UiKit.Panel("Perfect", panel, Color.white, 0, false);
            stamped.sprite = DuelArt.Plate;
            stamped.type = Image.Type.Sliced;
            stamped.raycastTarget = false;
            stampImage = stamped;
            stamp = stamped.rectTransform;
            UiKit.Anchor(stamp, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-330f, -150f), new Vector2(-60f, -70f));
            stampText = UiKit.Heading("Text", stamp, "PERFECT", 40, TextAnchor.MiddleCenter, GoldBright);
            UiKit.Stretch(stampText.rectTransform, 0f);
            // The stamp starts hidden. ShowResult turns it on only for a perfect stop.
            stamp.gameObject.SetActive(false);
        }
    }
}
