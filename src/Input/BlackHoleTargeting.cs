using ElteRel.Game;
using ElteRel.Game.Abilities;
using UnityEngine;

namespace ElteRel.Input
{
    /// <summary>
    /// Turns the cue's mouse-down into a Black Hole aim while that target is active: the first
    /// click marks the spot for the hole, the second one is where the cue ball comes out.
    /// Does nothing until the ability is targeting locally.
    ///
    /// - A click on a ball, a cushion or a pocket is refused with a notice.
    /// - Escape cancels the targeting; the ability stays ready.
    /// </summary>
    public sealed class BlackHoleTargeting : MonoBehaviour
    {
        MatchAbilities abilities;
        CueController cue;
        PoolGameManager game;
        BoardAbilityFx fx;
        /// <summary>Where the live black hole is on the table, if there is one.</summary>
        public Vector2? Spot
        {
            get
            {
                // This is null when there is no Warp, as well as when there is no abilities.
                return abilities != null && abilities.Warp != null ? abilities.Warp.Hole : (Vector2?)null;
            }
        }

        /// <summary>The instruction for the current Black Hole phase.</summary>
        public string Prompt
        {
            get
            {
                if (!abilities) return "";
                switch (abilities.BlackHolePhase)
                {
                    case BlackHolePhase.PlacingBlackHole: return "Click a free spot on the table for the black hole";
                    case BlackHolePhase.PullingBallIn: return "The black hole is pulling in the cue ball…";
                    case BlackHolePhase.PlacingDestination: return "Click where the cue ball comes out";
                    case BlackHolePhase.EjectingBall: return "The cue ball is coming out…";
                }
                return "";
            }
        }
        /// <summary>A click was refused or the targeting was cancelled (Escape): the reason, ready to show to the player.</summary>
        public event System.Action<string> Notice;

        public void Init(MatchAbilities abilities, CueController cue, PoolGameManager game)
        {
            // Unsubscribe from the previous abilities before swapping, so an old instance stops
            // calling in.
            if (this.abilities) this.abilities.TargetingChanged -= OnTargeting;
            this.abilities = abilities;
            this.cue = cue;
            this.game = game;
            fx = game ? game.GetComponent<BoardAbilityFx>() : null;
            // Subscribe only while enabled. Otherwise OnEnable subscribes later, which avoids a
            // double subscription.
            if (isActiveAndEnabled && abilities) abilities.TargetingChanged += OnTargeting;
        }

        void OnEnable()
        {
            if (abilities) abilities.TargetingChanged += OnTargeting;
        }
        void OnDisable()
        {
            if (abilities) abilities.TargetingChanged -= OnTargeting;
            // Clear the interceptor only if it is ours, so one set by something else is left
            // alone.
            if (cue && cue.AbilityInterceptor == (System.Func<Vector2, bool>)OnPress) cue.AbilityInterceptor = null;
            HidePreviews();
        }

        void OnTargeting(bool on)
        {
            // The hook is installed only when this client is the one targeting. Otherwise clicks
            // stay with the cue.
            if (cue) cue.AbilityInterceptor = on && abilities.IsLocalTargeting ? (System.Func<Vector2, bool>)OnPress : null;
            if (!on) HidePreviews();
        }

        void HidePreviews()
        {
            if (!fx) return;
            fx.ShowPreview(false, default, false);
            fx.ShowExitPreview(false, default, false);
        }

        /// <summary>One glance while aiming: the dot or the ring under the mouse, green or not,
        /// matching what a click would do right now.</summary>
        void Update()
        {
            if (!abilities || !abilities.IsLocalTargeting) return;
            if (!game || !game.IsInitialized) return;
            // Paused: a click is only the pause menu's business, not a black hole spot or a destination.
            if (game.InputBlocked) return;
            if (PointerInput.CancelPressedThisFrame())
            {
                // The phase is read before CancelTargeting, which changes it and picks the
                // message.
                bool atExit = abilities.BlackHolePhase == BlackHolePhase.PlacingDestination;
                abilities.CancelTargeting();
                Notice?.Invoke(atExit
                    ? "Black Hole cancelled: the cue ball is back. It's still ready."
                    : "Black Hole cancelled: it's still ready.");
                return;
            }
            // Fetched again here in case BoardAbilityFx wasn't on the game when Init ran.
            if (!fx) fx = game.GetComponent<BoardAbilityFx>();
            if (!fx || !cue) return;
            if (!cue.TryGetPointerTable(out Vector2 point)) return;
            if (abilities.BlackHolePhase == BlackHolePhase.PlacingBlackHole)
            {
                fx.ShowPreview(true, point, abilities.IsBlackHoleSpot(point));
                return;
            }
            fx.ShowExitPreview(true, point, abilities.IsBlackHoleExit(point));
        }

        /// <summary>A left-button-down over the table. True = the click was used by the ability.</summary>
        public bool OnPress(Vector2 p)
        {
            // Returning false leaves the press to the cue as a normal click.
            if (!abilities || !abilities.IsLocalTargeting) return false;

            // Both placements are made for the player recorded as targeting, not for whoever's
            // turn it is.
            int player = abilities.TargetingPlayer;
            if (abilities.BlackHolePhase == BlackHolePhase.PlacingBlackHole)
            {
                var f = abilities.PlaceBlackHole(player, p);
                if (f == AbilityFailure.BadTarget) Notice?.Invoke("The black hole needs a free spot on the cloth: not on a ball, a cushion or a pocket.");
                else if (f != AbilityFailure.None) Notice?.Invoke(AbilityMatch.Explain(f));
                else if (fx) fx.ShowPreview(false, default, false);   // the dot now belongs to the live hole
                // This returns true even when the spot is refused, so a refused click never
                // becomes a shot.
                return true;
            }

            var f2 = abilities.ChooseDestination(player, p);
            // If a spot that is valid for a hole is refused as an exit, the player is asked for a
            // different spot instead of getting the generic message.
            if (f2 == AbilityFailure.BadTarget)
                Notice?.Invoke(abilities.IsBlackHoleSpot(p)
                    ? "Pick a different spot from the black hole for the cue ball to come out."
                    : "The cue ball can't come out there: pick a free spot on the cloth, away from balls, cushions and pockets.");
            else if (f2 != AbilityFailure.None) Notice?.Invoke(AbilityMatch.Explain(f2));
            return true;
        }
    }
}
