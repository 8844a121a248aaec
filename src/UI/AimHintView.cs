/*
 * Shows a fading help line near the bottom of the table view that says in words what the current
 * aim would do. Each LateUpdate asks Current for text. Current gives null when input is not the
 * human's, the cue ball is being placed, an ability intercepts the cue, the table is obscured or
 * no ball is targeted; otherwise AimAdvice.For supplies the text. Showing and Text follow the
 * result at once, while alpha eases toward 1 or 0. CoversBall lets other code test whether the
 * line hides a ball on screen.
 */
using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Input;
using ElteRel.Physics;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI {
    /// <summary>
    /// The live help line over the table: what the current aim would do, put in game language.
    /// </summary>
    public sealed class AimHintView : MonoBehaviour {
        /// <summary>
        /// A full fade takes 0.12 s of unscaled time; at 60 fps each frame moves alpha by about
        /// 0.14.
        /// </summary>
        const float FadeSeconds = 0.12f;

        public PoolGameManager game;
        public CueController cue;

        CanvasGroup group;
        Text label;
        RectTransform rect;
        float alpha;
        public bool Showing { get; private set; }
        public RectTransform Rect => rect;
        public string Text { get; private set; } = "";

        public static AimHintView Create(RectTransform parent, PoolGameManager game, CueController cue) {
            var panel = UiKit.Panel("AimHint", parent, new Color(.05f, .05f, .055f, .92f), 12);
            panel.raycastTarget = false;
            var v = panel.gameObject.AddComponent<AimHintView>();
            v.game = game; v.cue = cue; v.rect = panel.rectTransform;
            UiKit.Anchor(v.rect, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(250f, 20f), new Vector2(720f, 70f));
            // A warm outline around the line.
            var glow = panel.gameObject.AddComponent<Outline>();
            glow.effectColor = new Color(1f, .62f, .35f, .55f);
            glow.effectDistance = new Vector2(1.5f, -1.5f);
            v.label = UiKit.Label("Text", panel.transform, "", 22, TextAnchor.MiddleCenter,
                new Color(1f, .8f, .55f), FontStyle.Bold);
            v.label.raycastTarget = false;
            v.label.resizeTextForBestFit = true; v.label.resizeTextMinSize = 12; v.label.resizeTextMaxSize = 22;
            UiKit.Anchor(v.label.rectTransform, Vector2.zero, Vector2.one, new Vector2(12f, 2f), new Vector2(-12f, -2f));
            v.group = panel.gameObject.AddComponent<CanvasGroup>();
            // Starts fully transparent, and never blocks clicks or takes input, so the table under
            // it stays usable.
            v.group.blocksRaycasts = false; v.group.interactable = false; v.group.alpha = 0f;
            return v;
        }

        void LateUpdate() {
            string now = Current();
            Showing = !string.IsNullOrEmpty(now);
            // The label is written only when the text changes, which avoids rebuilding the text
            // every frame.
            if (Showing && now != Text) { Text = now; label.text = now; }
            if (!Showing) Text = "";
            float target = Showing ? 1f : 0f;
            alpha = Mathf.MoveTowards(alpha, target, Time.unscaledDeltaTime / FadeSeconds);
            // Text empties at once, but the label keeps the old words until the fade-out reaches
            // zero, so they do not vanish mid-fade.
            if (!Showing && alpha <= 0f) label.text = "";
            group.alpha = alpha;
        }

        string Current() {
            if (!game || !game.IsInitialized || !cue || !game.AcceptsHumanInput || cue.IsPlacingCueBall
                || cue.AbilityInterceptor != null) return null;
            var abilities = game.GetComponent<MatchAbilities>();
            if (abilities && abilities.TableObscured) return null; // the table is hidden
            int target = -1;
            ShotPrediction p = cue.CurrentPrediction;
            // The prediction's target is preferred; the raw aim hit is used only when there is no
            // prediction and no trajectory object, and only if it struck a ball.
            if (p != null) target = p.TargetBall;
            else if (!cue.trajectory && cue.CurrentAimHit.Type == CastHitType.Ball) target = cue.CurrentAimHit.other;
            // Any value of zero or below, including the -1 default, gives no text.
            if (target <= 0) return null; // silent until there's a shot to talk about
            return AimAdvice.For(game, game.CurrentPlayer, target);
        }

        /// <summary>Whether the line covers this ball's projection.</summary>
        public bool CoversBall(PoolGameManager g, int ball) {
            if (!rect || !g || !cue || !cue.viewCamera) return false;
            // The ball's table position goes to world space and then to screen pixels before the
            // rectangle test.
            var s = (Vector2)cue.viewCamera.WorldToScreenPoint(g.TableToWorld(g.GetBall(ball).Position));
            return RectTransformUtility.RectangleContainsScreenPoint(rect, s);
        }
    }
}
