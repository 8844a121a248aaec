using ElteRel.Game;
using ElteRel.Input;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Ball in hand, drawn: while the cue controller carries the cue ball, the ball is lifted off
    /// the felt where the pointer has it, a hand pinches it, and a ring on the felt shows where it
    /// would land, green where it may go and red where it may not, with the reason under it.
    /// Letting go opens the hand and draws it away; a refused spot says why.
    /// </summary>
    public sealed class BallInHandView : MonoBehaviour
    {
        /// <summary>How high the carried ball rides over the felt, in ball radii.</summary>
        const float LiftRadii = 0.9f;
        const float PinchSeconds = 0.16f;
        const float ReleaseSeconds = 0.3f;
        const float RefusalSeconds = 1.6f;

        public PoolGameManager game;
        public CueController cue;

        RectTransform layer;
        Image ring;
        Text caption;
        PinchHand hand;
        CanvasGroup captionGroup;

        float pickedAt;
        float releasedAt = -99f;
        float refusalUntil = -99f;
        Vector2 lastBall;
        float lastRadius;
        bool lastMirror;

        public static BallInHandView Create(RectTransform parent, PoolGameManager game, CueController cue)
        {
            var rt = UiKit.Rect("BallInHand", parent);
            UiKit.Stretch(rt);
            // Added while inactive, so OnEnable subscribes to a cue that is already set.
            rt.gameObject.SetActive(false);
            var view = rt.gameObject.AddComponent<BallInHandView>();
            view.game = game;
            view.cue = cue;
            view.Build(rt);
            rt.gameObject.SetActive(true);
            return view;
        }

        void Build(RectTransform rt)
        {
            layer = rt;
            // A drawing, never a control: it must not catch the drag that carries the ball.
            var group = rt.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            ring = UiKit.Panel("Ring", rt, UiKit.Success, 0, false);
            ring.sprite = UiKit.Ring;
            ring.rectTransform.anchorMin = ring.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            ring.gameObject.SetActive(false);

            caption = UiKit.Label("Verdict", rt, "", 17, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold);
            caption.supportRichText = false;
            caption.horizontalOverflow = HorizontalWrapMode.Overflow;
            caption.rectTransform.anchorMin = caption.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            caption.rectTransform.sizeDelta = new Vector2(320f, 26f);
            var shadow = caption.gameObject.AddComponent<Outline>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            shadow.effectDistance = new Vector2(1.5f, -1.5f);
            captionGroup = caption.gameObject.AddComponent<CanvasGroup>();
            caption.gameObject.SetActive(false);

            hand = PinchHand.Create(rt);
        }

        void OnEnable()
        {
            if (!cue) return;
            cue.CueBallPickedUp += OnPickedUp;
            cue.CueBallPutDown += OnPutDown;
        }

        void OnDisable()
        {
            if (cue)
            {
                cue.CueBallPickedUp -= OnPickedUp;
                cue.CueBallPutDown -= OnPutDown;
            }
            // A ball left lifted would stay in the air: the view never syncs while held.
            ReleaseBall();
        }

        void OnPickedUp()
        {
            pickedAt = Time.unscaledTime;
            refusalUntil = -99f;
        }

        void OnPutDown(bool confirmed, Vector2 from, Vector2 to, PlacementVerdict verdict)
        {
            // Back on the felt where the table has it: the new spot, or where it was lifted from.
            ReleaseBall();
            releasedAt = Time.unscaledTime;
            // A cancel reports Valid; only an attempted spot that was refused says why.
            if (!confirmed && verdict != PlacementVerdict.Valid)
            {
                refusalUntil = Time.unscaledTime + RefusalSeconds;
                caption.text = CueBallPlacement.Describe(verdict);
                caption.color = new Color(1f, 0.55f, 0.5f);
            }
        }

        void ReleaseBall()
        {
            var view = game && game.IsInitialized ? game.GetBallView(0) : null;
            if (view && view.IsHeld) view.ReleaseHeld(game.GetBall(0));
        }

        void LateUpdate()
        {
            var cam = cue && cue.viewCamera ? cue.viewCamera : Camera.main;
            if (!game || !game.IsInitialized || !cue || !cam)
            {
                Hide();
                return;
            }
            float now = Time.unscaledTime;
            float r = game.Settings.ballRadius;

            if (cue.IsPlacingCueBall)
            {
                var spot = cue.PlacementPosition;
                var view = game.GetBallView(0);
                if (view) view.ShowHeld(spot, r * LiftRadii);

                // The ring lies on the felt under the ball, where it would land.
                var felt = Project(cam, game.TableToWorld(spot));
                float radius = (Project(cam, game.TableToWorld(spot + Vector2.right * r)) - felt).magnitude;
                bool valid = cue.PlacementVerdict == PlacementVerdict.Valid;
                float beat = 1f + 0.06f * Mathf.Sin(now * 6f);
                ring.gameObject.SetActive(true);
                ring.rectTransform.anchoredPosition = felt;
                ring.rectTransform.sizeDelta = Vector2.one * (radius * 2.9f * beat);
                ring.color = valid ? UiKit.Success : UiKit.Danger;

                // The reason shows once the ball is really moving; a still tap places nothing.
                bool say = cue.PlacementMoved;
                caption.gameObject.SetActive(say);
                if (say)
                {
                    caption.text = CueBallPlacement.Describe(cue.PlacementVerdict);
                    caption.color = valid ? UiKit.Success : new Color(1f, 0.55f, 0.5f);
                    caption.rectTransform.anchoredPosition = felt - new Vector2(0f, radius * 1.6f + 20f);
                    captionGroup.alpha = 1f;
                }

                lastBall = view ? Project(cam, view.transform.position) : felt;
                lastRadius = radius;
                // Near the right edge the arm reaches in from the other side.
                lastMirror = cam.WorldToScreenPoint(game.TableToWorld(spot)).x > Screen.width * 0.7f;
                float t = PinchHand.EaseOutCubic((now - pickedAt) / PinchSeconds);
                hand.Pose(lastBall, lastRadius, t, 1f - t, 1f, 0f, lastMirror);
                return;
            }

            ring.gameObject.SetActive(false);
            // Something else let go (a turn change, a new rack): the ball goes back down.
            ReleaseBall();

            float since = now - releasedAt;
            if (since < ReleaseSeconds && lastRadius > 0f)
            {
                float t = since / ReleaseSeconds;
                hand.Pose(lastBall, lastRadius, 1f - PinchHand.EaseOutCubic(t * 1.6f),
                    PinchHand.EaseInOut(t) * 1.4f, 1f - PinchHand.EaseInCubic(t), 0f, lastMirror);
            }
            else hand.Hide();

            bool refusing = now < refusalUntil;
            caption.gameObject.SetActive(refusing);
            if (refusing)
            {
                var ball = Project(cam, game.TableToWorld(game.CueBallPosition));
                caption.rectTransform.anchoredPosition = ball - new Vector2(0f, lastRadius * 1.6f + 20f);
                captionGroup.alpha = Mathf.Clamp01((refusalUntil - now) / 0.4f);
            }
        }

        void Hide()
        {
            if (ring.gameObject.activeSelf) ring.gameObject.SetActive(false);
            if (caption.gameObject.activeSelf) caption.gameObject.SetActive(false);
            hand.Hide();
        }

        Vector2 Project(Camera cam, Vector3 world)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(layer, cam.WorldToScreenPoint(world), null, out var local);
            return local;
        }
    }
}
