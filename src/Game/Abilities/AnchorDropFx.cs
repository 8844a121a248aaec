using System;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Game.Stage;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>
    /// Visible half of the Anchor Drop, and the hand on it while it holds.
    ///
    /// The captain's anchor (<see cref="PirateArt.Anchor"/>, with <see cref="PirateArt.AnchorShadow"/>
    /// closing in under it) falls onto the cue ball over <see cref="AnchorDropSettings.dropDelay"/>,
    /// lands with a ring on the cloth (<see cref="Impact"/>), and lies with its crown over the ball
    /// pointing the way the ball will go, a dotted line running on ahead. When it lets go it lifts
    /// away. With gameplay animations off it lands at once and is gone at once; the aim still shows.
    ///
    /// While an anchor holds the ball for a seat played on this screen, the pointer over the table
    /// turns its aim through <see cref="MatchAbilities.AimAnchor"/>: the ball goes on towards the
    /// pointer when the anchor is released.
    /// </summary>
    public sealed class AnchorDropFx : MonoBehaviour
    {
        /// <summary>The anchor lies on top of the ball, drawn over the balls like a kunai in flight.</summary>
        const int BodyOrder = 2;

        /// <summary>The shadow and the landing ring lie on the felt, the aim dots just above them.</summary>
        const int ShadowOrder = -5;
        const int AimOrder = -4;

        /// <summary>How much bigger than its landed size the anchor is drawn at the top of its fall.</summary>
        const float FallScale = 2.4f;

        /// <summary>Share of the anchor sprite's height its silhouette fills, from the ring to the crown.</summary>
        const float ArtSpan = 0.94f;

        /// <summary>
        /// Where the ball sits under the anchor, as a share of its drawn height from the middle
        /// towards the crown: inside the curve of the arms.
        /// </summary>
        const float CrownOffset = 0.3f;

        public const float LiftSeconds = 0.35f;
        public const float RingSeconds = 0.45f;

        const int AimDots = 7;

        /// <summary>The aim line shows how far the ball would travel in this long at its release speed.</summary>
        const float AimLookSeconds = 0.3f;

        /// <summary>Degrees per second the drawn anchor swings round to a new aim.</summary>
        const float TurnSpeed = 720f;

        public MatchAbilities abilities;
        public PoolGameManager game;

        /// <summary>Raised once per anchor, the moment it lands on the cue ball (at once with
        /// gameplay animations off).</summary>
        public static event Action<AnchorDrop> Impact;

        AnchorDrop anchor;
        SpriteRenderer body, shadow, ring;
        readonly List<SpriteRenderer> dots = new List<SpriteRenderer>();
        bool landed;
        /// <summary>The anchor's drawn rotation in degrees; it swings towards the aim.</summary>
        float angle;
        // Seconds since landing and since letting go; -1 = not running.
        float ringAge = -1f, liftAge = -1f;

        ElteRel.Input.CueController cue;
        Vector2 lastPointer;
        bool pointerSeen;

        float R => game ? game.Settings.ballRadius : 0.0441f;

        /// <summary>Adds the effect to the abilities' object and hooks it up.</summary>
        public static AnchorDropFx Attach(MatchAbilities abilities)
        {
            var fx = abilities.gameObject.AddComponent<AnchorDropFx>();
            fx.abilities = abilities;
            fx.game = abilities.GetComponent<PoolGameManager>();

            // OnEnable already ran during AddComponent, before abilities was set, so it
            // subscribed to nothing. Toggle the component so it runs again now.
            fx.enabled = false;
            fx.enabled = true;
            return fx;
        }

        void OnEnable()
        {
            if (!abilities) return;
            abilities.AnchorStarted += OnStarted;
            abilities.AnchorReleased += OnReleased;
            abilities.AnchorEnded += OnEnded;
        }

        void OnDisable()
        {
            if (!abilities) return;
            abilities.AnchorStarted -= OnStarted;
            abilities.AnchorReleased -= OnReleased;
            abilities.AnchorEnded -= OnEnded;
            // Nothing stays behind with nothing to update it.
            Clear();
        }

        /// <summary>Read on every use, as the other board effects do.</summary>
        static bool Animate => PlayerDataService.Data.gameplayAnimations;

        void OnStarted(AnchorDrop a)
        {
            // A new anchor replaces whatever is showing, including one still lifting away.
            Clear();
            if (!game || !game.Settings) return;
            anchor = a;
            angle = Heading(a.Aim);
            pointerSeen = false;

            shadow = Make("AnchorShadow", PirateArt.AnchorShadow, ShadowOrder);
            body = Make("Anchor", PirateArt.Anchor, BodyOrder);
            ring = Make("AnchorSplash", PlaceholderSprites.Ring, ShadowOrder);
            ring.enabled = false;
            for (int i = 0; i < AimDots; i++) dots.Add(Make("AnchorAim", PlaceholderSprites.Circle, AimOrder));

            // Reduced motion: no fall, it is simply down.
            if (!Animate) Land();
            Step(0f);
        }

        void OnReleased(AnchorDrop a)
        {
            if (a != anchor) return;
            // Let go before the picture of the fall finished: it lands first, then lifts.
            Land();
            if (!Animate) { Clear(); return; }
            if (liftAge < 0f) liftAge = 0f;
        }

        void OnEnded(AnchorDrop a)
        {
            // An anchor already lifting away finishes its lift; one ended while still holding
            // lifts away too.
            if (a != anchor || liftAge >= 0f) return;
            if (!Animate) { Clear(); return; }
            liftAge = 0f;
        }

        void Land()
        {
            if (landed || anchor == null) return;
            landed = true;
            if (Animate) ringAge = 0f;
            Impact?.Invoke(anchor);
        }

        SpriteRenderer Make(string name, Sprite sprite, int order)
        {
            var r = PlaceholderSprites.CreateRenderer(name, game.transform, sprite,
                                                      new Color(1f, 1f, 1f, 0f), order);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        /// <summary>
        /// The sprite's rotation that points its crown along <paramref name="aim"/>: the art
        /// stands ring up, crown down.
        /// </summary>
        static float Heading(Vector2 aim) => Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg + 90f;

        void Update()
        {
            if (anchor == null) return;
            FollowPointer();
            Step(Time.deltaTime);
        }

        /// <summary>
        /// The owner's pointer turns the aim while the anchor holds. A still pointer leaves the
        /// aim alone, so the anchor starts along the line the ball was caught in and only a
        /// pointer that moves over the table, or a press held on it, turns it.
        /// </summary>
        void FollowPointer()
        {
            if (anchor.State != AnchorPhase.Falling || !abilities || !game || !game.IsInitialized) return;
            // Only a seat played on this screen: never the bot's anchor, never the pause menu's pointer.
            if (!game.IsLocallyControlled(anchor.Owner) || game.Paused || game.InputBlocked) return;
            if (!ElteRel.Input.PointerInput.TryGetScreenPosition(out var screen)) return;
            // Two pixels of travel count as a move.
            bool moved = pointerSeen && (screen - lastPointer).sqrMagnitude > 4f;
            lastPointer = screen;
            pointerSeen = true;
            if (!moved && !ElteRel.Input.PointerInput.PrimaryHeld()) return;
            // The ability button and the rest of the HUD keep their pointer.
            if (ElteRel.Input.PointerInput.IsOverUi(screen)) return;
            if (!cue) cue = FindAnyObjectByType<ElteRel.Input.CueController>();
            if (!cue || !cue.TryGetPointerTable(out var point)) return;
            var toward = point - anchor.Spot;
            // Within a ball and a half of the spot the heading is too touchy to follow.
            if (toward.magnitude < R * 1.5f) return;
            abilities.AimAnchor(anchor.Owner, toward);
        }

        /// <summary>Lay the anchor out for this frame, <paramref name="dt"/> seconds on.</summary>
        void Step(float dt)
        {
            if (anchor == null || !body) return;
            var settings = anchor.Settings;

            // The fall runs on the anchor's own clock, so the picture and the rule agree and a
            // pause stops both. It eases in: slow at the top, fast onto the ball.
            float fall = landed ? 1f : Mathf.Clamp01(anchor.Age / Mathf.Max(0.05f, settings.dropDelay));
            if (!landed && fall >= 1f) Land();
            float drop = fall * fall;

            float lift = 0f;
            if (liftAge >= 0f)
            {
                liftAge += dt;
                lift = Mathf.Clamp01(liftAge / LiftSeconds);
            }

            // It swings round to the aim rather than snapping.
            float target = Heading(anchor.Aim);
            angle += Mathf.Clamp(Mathf.DeltaAngle(angle, target), -TurnSpeed * dt, TurnSpeed * dt);
            if (dt <= 0f) angle = target;
            float a = angle * Mathf.Deg2Rad;
            // The crown's way on the table: (sin, -cos) of the rotation turns the art's "down" into
            // the aim.
            var crown = new Vector2(Mathf.Sin(a), -Mathf.Cos(a));

            // Drawn height on the table: the settings' size is ring to crown, which the art fills
            // ArtSpan of.
            float height = Mathf.Max(0.05f, settings.size) / ArtSpan;
            float art = Mathf.Max(0.0001f, body.sprite ? body.sprite.bounds.size.y : 1f);
            // Big and faint high up, full size on the ball; lifting, it grows again and fades.
            float scale = Mathf.Lerp(FallScale, 1f, drop) * (1f + 0.6f * lift);
            float alpha = Mathf.Clamp01(fall * 4f) * (1f - lift);
            // The crown stays over the ball at every size, so the anchor falls straight onto it.
            var centre = anchor.Spot - crown * (CrownOffset * height * scale);
            float z = -(2f * R + 0.004f);

            body.transform.localPosition = new Vector3(centre.x, centre.y, z);
            body.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            body.transform.localScale = Vector3.one * (height * scale / art);
            body.color = new Color(1f, 1f, 1f, alpha);

            if (shadow)
            {
                // The shadow lies on the felt under the landed anchor, offset down-right, and
                // tightens and darkens as the anchor comes down.
                float shadowArt = Mathf.Max(0.0001f, shadow.sprite ? shadow.sprite.bounds.size.y : 1f);
                var under = anchor.Spot - crown * (CrownOffset * height) + new Vector2(0.006f, -0.008f) * scale;
                shadow.transform.localPosition = new Vector3(under.x, under.y, -0.001f);
                shadow.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
                shadow.transform.localScale = Vector3.one * (height * Mathf.Lerp(0.75f, 1f, drop) / shadowArt);
                shadow.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.25f, 1f, drop) * (1f - lift));
            }

            if (ring)
            {
                // A ring of spray off the cloth, widening from the ball to the anchor's size.
                float k = ringAge >= 0f ? Mathf.Clamp01((ringAge += dt) / RingSeconds) : 1f;
                ring.enabled = ringAge >= 0f && k < 1f;
                ring.transform.localPosition = new Vector3(anchor.Spot.x, anchor.Spot.y, -0.0012f);
                float ringArt = Mathf.Max(0.0001f, ring.sprite ? ring.sprite.bounds.size.x : 1f);
                ring.transform.localScale = Vector3.one * (Mathf.Lerp(R * 2f, height * 1.1f, 1f - (1f - k) * (1f - k)) / ringArt);
                ring.color = new Color(0.93f, 0.96f, 1f, 0.7f * (1f - k));
            }

            // The aim: dots from the ball's edge along the way it will go, as far as it would
            // travel in AimLookSeconds, fading out ahead. Only while it holds.
            bool aiming = anchor.State == AnchorPhase.Falling && lift <= 0f;
            float reach = Mathf.Clamp(anchor.ReleaseSpeed * AimLookSeconds, R * 4f, 0.9f);
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 6f);
            float dotArt = dots.Count > 0 && dots[0] && dots[0].sprite ? Mathf.Max(0.0001f, dots[0].sprite.bounds.size.x) : 1f;
            for (int i = 0; i < dots.Count; i++)
            {
                var d = dots[i];
                if (!d) continue;
                d.enabled = aiming;
                if (!aiming) continue;
                float t = (i + 1f) / dots.Count;
                var at = anchor.Spot + anchor.Aim * (R * 1.4f + reach * t);
                d.transform.localPosition = new Vector3(at.x, at.y, -0.0014f);
                d.transform.localScale = Vector3.one * (R * Mathf.Lerp(0.45f, 0.25f, t) / dotArt);
                var gold = PirateArt.Gold;
                d.color = new Color(gold.r, gold.g, gold.b, 0.9f * (1f - 0.75f * t) * pulse * Mathf.Clamp01(fall * 4f));
            }

            if (lift >= 1f) Clear();
        }

        void Clear()
        {
            foreach (var r in new[] { body, shadow, ring })
                if (r) Destroy(r.gameObject);
            body = shadow = ring = null;
            foreach (var d in dots)
                if (d) Destroy(d.gameObject);
            dots.Clear();

            anchor = null;
            landed = false;
            ringAge = liftAge = -1f;
        }

        void OnDestroy() { Clear(); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Drops subscribers left from an earlier play session when statics are not reloaded.
            Impact = null;
        }
    }
}
