using System;
using ElteRel.Progression;

namespace ElteRel.Game.Abilities
{
    /// <summary>
    /// The rules of abilities and items, as plain objects hanging off
    /// PoolGameManager (one PlayerAbilities per player, shared by both).
    ///
    /// Every ability lives in one of three shapes:
    ///
    ///  Instant  (tap, no target)   TryActivate arms it; it fires with the
    ///                                 next shot and its cooldown starts then.
    ///  Duration (tap, no target)   TryActivate starts a window of seconds;
    ///                                 its cooldown starts when the window ends.
    ///  Targeted (tap, then a mark)  TryActivateTargeted when the mark lands;
    ///                                 its cooldown starts at once.
    ///
    /// On top of every ability, items are bought in the shop and used up, a
    /// limited number per match: the Ability Shield, the Ability Breaker, the
    /// Sealing Curse and the Cooldown Reset. A raised shield blocks a Breaker
    /// or a Curse aimed at its holder. Items work in matches against the bot.
    /// </summary>
    public sealed class AbilityMatch
    {
        /// <summary>
        /// Caps on the combined shot multiplier. Chalk and an armed ability together can never push
        /// a shot past these.
        /// </summary>
        public const float MaxPowerMultiplier = 1.4f;
        public const float MaxSpinMultiplier = 2.0f;

        private readonly PlayerAbilities[] players;
        private readonly ItemCatalog catalog;

        public event System.Action<AbilityEvent> Event;

        /// <summary>
        /// A null player list becomes empty, so Player returns null for every index and every
        /// per-player call falls back to its null path.
        /// </summary>
        public AbilityMatch(ItemCatalog catalog, params PlayerAbilities[] players)
        {
            this.catalog = catalog;
            this.players = players ?? Array.Empty<PlayerAbilities>();
        }

        public System.Collections.Generic.IReadOnlyList<PlayerAbilities> Players => players;

        public PlayerAbilities Player(int i) => (i >= 0 && i < players.Length) ? players[i] : null;
        /// <summary>
        /// There is an opponent only when exactly two players are present. Otherwise this is null
        /// and targeted items report NoOpponent.
        /// </summary>
        public PlayerAbilities Opponent(int i) => players.Length == 2 ? Player(1 - i) : null;

        /// <summary>
        /// other = -1 means the event names no second player.
        /// </summary>
        private void Raise(AbilityEventKind kind, int player, AbilityDefinition ability = null, int other = -1,
                           DefensiveKind? item = null)
        {
            Event?.Invoke(new AbilityEvent(kind, player, ability, other, item));
        }

        // ---- Activation ---------------------------------------------------------

        /// <summary>
        /// Why a requested activation can't happen right now. None = it can.
        /// Side effects: none.
        /// </summary>
        public AbilityFailure Check(int p, int current, bool canAct, bool spinAvailable)
        {
            var s = Player(p);
            if (s == null || !s.AbilitiesEnabled) return AbilityFailure.Disabled;
            if (s.Ability == null) return AbilityFailure.NoAbility;
            if (s.ActiveSecondsLeft > 0f) return AbilityFailure.AlreadyActive;
            if (s.Armed) return AbilityFailure.AlreadyArmed;
            if (!s.Ability.anytime && p != current) return AbilityFailure.NotYourTurn;
            if (!canAct) return AbilityFailure.NotNow;
            // An anytime ability can be used off-turn, so a pending curse already blocks it. Other
            // abilities are blocked only once the seal has bitten.
            if (s.Sealed || (s.Ability.anytime && s.SealPending)) return AbilityFailure.Sealed;
            // A maxUsesPerMatch of zero or less means no per-match limit. Unlimited skips both the
            // use limit and the cooldown.
            if (!s.Unlimited && s.Ability.maxUsesPerMatch > 0 && s.Uses >= s.Ability.maxUsesPerMatch)
                return AbilityFailure.UsedUp;
            if (!s.Unlimited && s.CooldownShots > 0) return AbilityFailure.OnCooldown;
            if (s.Ability.requiresSpin && !spinAvailable) return AbilityFailure.SpinUnavailable;
            return AbilityFailure.None;
        }

        public AbilityFailure TryActivate(int p, int current, bool canAct, bool spinAvailable)
        {
            var why = Check(p, current, canAct, spinAvailable);
            if (why != AbilityFailure.None) return Report(p, why);

            var s = Player(p);
            if (s.Ability.activation == AbilityActivation.Targeted)
                return AbilityFailure.BadTarget; // caller should be routing this

            // A NextShot ability is not counted as used here. Uses and the cooldown only advance
            // when OnShotStarted fires it, so disarming costs nothing.
            if (s.Ability.activation == AbilityActivation.NextShot)
            {
                s.Armed = true;
                Raise(AbilityEventKind.Armed, p, s.Ability);
            }
            else
            {
                // The window is at least 0.1 s so that Tick sees a positive value and later raises
                // Ended and starts the cooldown. A zero duration would never end.
                s.ActiveSecondsLeft = UnityEngine.Mathf.Max(0.1f, s.Ability.durationSeconds);
                s.Uses++;
                Raise(AbilityEventKind.Started, p, s.Ability);
            }
            return AbilityFailure.None;
        }

        public AbilityFailure TryActivateTargeted(int p, int current, bool canAct, bool spinAvailable)
        {
            var why = Check(p, current, canAct, spinAvailable);
            if (why != AbilityFailure.None) return Report(p, why);

            var s = Player(p);
            if (s.Ability.activation != AbilityActivation.Targeted)
                return AbilityFailure.BadTarget;
            s.Uses++;
            s.StartCooldown();
            Raise(AbilityEventKind.Fired, p, s.Ability);
            return AbilityFailure.None;
        }

        public AbilityFailure Report(int p, AbilityFailure why)
        {
            if (why == AbilityFailure.Sealed)
                Raise(AbilityEventKind.ActivationBlocked, p, Player(p).Ability);
            return why;
        }

        /// <summary>Player changes their mind before the shot.</summary>
        public AbilityFailure Disarm(int p)
        {
            var s = Player(p);
            if (s == null || !s.Armed) return AbilityFailure.NotArmed;
            s.Armed = false;
            Raise(AbilityEventKind.Disarmed, p, s.Ability);
            return AbilityFailure.None;
        }

        /// <summary>
        /// Called at ShootPressed. An Instant ability fires with this shot; a
        /// duration ability keeps running from wherever it is. Returns the
        /// ability that just fired, if any (null otherwise).
        /// </summary>
        public AbilityDefinition OnShotStarted(int p)
        {
            var s = Player(p);
            if (s == null) return null;

            // This returns straight after firing, so the cooldown just started is not counted down
            // by the same shot.
            if (s.Armed)
            {
                s.Armed = false;
                s.Uses++;
                s.StartCooldown();
                Raise(AbilityEventKind.Fired, p, s.Ability);
                return s.Ability;
            }

            // One cooldown step per shot taken by this player. While a window runs nothing counts
            // down, and Ready fires on the step that reaches zero.
            if (s.CooldownShots > 0 && s.ActiveSecondsLeft <= 0f) // cooldown only counts down between a player's shots
            {
                s.CooldownShots--;
                if (s.CooldownShots == 0) Raise(AbilityEventKind.Ready, p, s.Ability);
            }
            return null;
        }

        // ---- Turn bookkeeping ---------------------------------------------------

        /// <summary>
        /// Called each time the referee switches players. A Sealing Curse that
        /// was pending on the incoming player bites now; once the sealed player
        /// has had their turn, it ends.
        /// </summary>
        public void OnTurnChanged(int previous, int current)
        {
            // The outgoing player's seal ends before a pending one bites on the incoming player.
            // When previous == current (the same player keeps the table), neither happens.
            var was = Player(previous);
            if (was != null && was.Sealed && previous != current)
            {
                was.Sealed = false;
                Raise(AbilityEventKind.SealEnded, previous);
            }

            var now = Player(current);
            if (now != null && now.SealPending && previous != current)
            {
                now.SealPending = false;
                now.Sealed = true;
                Raise(AbilityEventKind.SealStarted, current);
            }
        }

        // ---- The match's clock ---------------------------------------------------

        /// <summary>
        /// Counts down running durations and fires the end-of-window event
        /// (which is when their cooldown starts).
        /// </summary>
        public void Tick(float dt)
        {
            // Zero, negative, NaN and infinite steps are ignored, so a bad frame time can't end a
            // window or start a cooldown.
            if (dt <= 0f || !float.IsFinite(dt)) return;
            foreach (var s in players)
            {
                if (s.ActiveSecondsLeft <= 0f) continue;
                s.ActiveSecondsLeft -= dt;
                if (s.ActiveSecondsLeft <= 0f)
                {
                    // Overshoot is clamped to zero so every "> 0" test reads the window as over.
                    // The cooldown starts before Ended is raised, so listeners see it running.
                    s.ActiveSecondsLeft = 0f;
                    s.StartCooldown();
                    Raise(AbilityEventKind.Ended, s.Index, s.Ability);
                }
            }
        }

        /// <summary>
        /// The display-only sibling of Tick for lean viewers. It runs the same
        /// timers but never crosses the end of a running window: the host's
        /// real event owns that moment.
        /// </summary>
        public void TickMirror(float dt)
        {
            if (dt <= 0f || !float.IsFinite(dt)) return;
            foreach (var s in players)
            {
                if (s.ActiveSecondsLeft <= 0f) continue;
                // The 0.05 s floor keeps a mirrored window open. It still counts as active for
                // Check and GuideBoosted until the host's Ended arrives.
                s.ActiveSecondsLeft = UnityEngine.Mathf.Max(0.05f,
                    s.ActiveSecondsLeft - dt);
            }
        }

        // ---- Shot modifiers -----------------------------------------------------

        /// <summary>
        /// At ShootPressed: the multipliers this shot gets. Chalk is additive
        /// within each stat, an armed ability is multiplicative on top.
        /// </summary>
        public ShotModifiers Modifiers(int p)
        {
            var s = Player(p);
            if (s == null) return ShotModifiers.None;

            // Example: powerBonus 0.1 with a 1.5x ability gives 1.1 * 1.5 = 1.65, clamped to 1.4.
            // Multipliers below 1 are lifted to 1, so nothing weakens a shot.
            float power = 1f + s.Stats.powerBonus;
            float spin = 1f + s.Stats.spinBonus;
            if (s.Armed && s.Ability != null)
            {
                power *= UnityEngine.Mathf.Max(1f, s.Ability.effects.powerMultiplier);
                spin *= UnityEngine.Mathf.Max(1f, s.Ability.effects.spinMultiplier);
            }
            return new ShotModifiers
            {
                Power = UnityEngine.Mathf.Clamp(power, 1f, MaxPowerMultiplier),
                Spin  = UnityEngine.Mathf.Clamp(spin, 1f, MaxSpinMultiplier)
            };
        }

        /// <summary>How long a guideline shows, over the default length.</summary>
        public float GuideMultiplier(int p)
        {
            var s = Player(p);
            if (s == null) return 1f;
            // Unlike Modifiers, there is no upper cap. Example: guideBonus 0.5 and a 2x ability
            // gives 3.
            float m = 1f + s.Stats.guideBonus;
            if (GuideBoosted(s))
                m *= UnityEngine.Mathf.Max(1f, s.Ability.effects.guideMultiplier);
            return m;
        }

        /// <summary>How many extra rebounds a guideline traces.</summary>
        public int ExtraRebounds(int p)
        {
            var s = Player(p);
            if (s == null || !GuideBoosted(s)) return 0;
            return UnityEngine.Mathf.Max(0, s.Ability.effects.guideExtraRebounds);
        }

        /// <summary>
        /// A guide boost applies during a running window, or while armed for abilities that take
        /// effect when armed.
        /// </summary>
        private static bool GuideBoosted(PlayerAbilities s)
            => s.Ability != null
               && (s.ActiveSecondsLeft > 0f
                   || (s.Armed && s.Ability.TakesEffectWhenArmed));

        /// <summary>
        /// During a shot: how much to slow the shot's presentation down (1 =
        /// normal). Only an ability that is actually active slows anything.
        /// </summary>
        public float PresentationSpeed(int p)
        {
            var s = Player(p);
            if (s == null || s.ActiveSecondsLeft <= 0f || s.Ability == null) return 1f;
            float v = s.Ability.effects.presentationSpeed;
            // Zero or less means no slowdown. Other values are held within 0.1–1, so presentation
            // never speeds up or freezes (for example, 0.05 becomes 0.1).
            return v > 0f ? UnityEngine.Mathf.Clamp(v, 0.1f, 1f) : 1f;
        }

        // ---- Items (opposition and defence) ---------------------------------------

        /// <summary>How many of an item a player is carrying into matches.</summary>
        public int ItemCount(int p, DefensiveKind kind)
        {
            var s = Player(p);
            return s?.Items == null ? 0 : s.Items.Count(catalog.Consumable(kind));
        }

        /// <summary>
        /// Why a player can't use an item at this moment. None = go. Pure: takes
        /// no turn and changes nothing.
        ///
        /// The Breaker needs an armed opposing ability; the Curse needs your
        /// turn and an unsealed opponent; Cooldown Reset needs your own ability
        /// cooling down on your turn; the Shield needs only not to be up already.
        /// </summary>
        public AbilityFailure CheckItem(int p, DefensiveKind kind, int current)
        {
            var s = Player(p);
            if (s == null || !s.ItemsEnabled) return AbilityFailure.ItemsDisabled;
            var def = catalog.Consumable(kind);
            if (def == null || s.Items.Count(def) <= 0) return AbilityFailure.NoItem;
            // A per-match limit of zero or less still allows one use.
            if (s.ItemUses(kind) >= UnityEngine.Mathf.Max(1, def.maxUsesPerMatch))
                return AbilityFailure.ItemLimit;
            var opponent = Opponent(p);
            switch (kind)
            {
                case DefensiveKind.AbilityShield:
                    // The shield needs no opponent and no turn, so it can be raised at any time.
                    return s.ShieldRaised ? AbilityFailure.ShieldAlreadyRaised : AbilityFailure.None;
                case DefensiveKind.AbilityBreaker:
                    if (opponent == null) return AbilityFailure.NoOpponent;
                    // Only an armed ability can be stopped; a running one
                    // is out of reach.
                    if (opponent.Armed) return AbilityFailure.None;
                    return opponent.ActiveSecondsLeft > 0f
                        ? AbilityFailure.AlreadyRunning
                        : AbilityFailure.NothingToCancel;
                case DefensiveKind.SealingCurse:
                    if (opponent == null) return AbilityFailure.NoOpponent;
                    if (current != p) return AbilityFailure.NotYourTurn;
                    return (opponent.Sealed || opponent.SealPending)
                        ? AbilityFailure.AlreadySealed : AbilityFailure.None;
                default: // CooldownReset
                    if (s.Ability == null) return AbilityFailure.NoAbility;
                    if (current != p) return AbilityFailure.NotYourTurn;
                    if (s.Sealed) return AbilityFailure.Sealed;
                    if (!s.Ability.resettable) return AbilityFailure.NotResettable;
                    return s.CooldownShots > 0 ? AbilityFailure.None : AbilityFailure.NotOnCooldown;
            }
        }

        /// <summary>
        /// Use an item. Returns None on success, else the reason nothing was used.
        /// </summary>
        public AbilityFailure UseItem(int p, DefensiveKind kind, int current)
        {
            var why = CheckItem(p, kind, current);
            if (why != AbilityFailure.None) return why;
            var s = Player(p);
            var opponent = Opponent(p);
            var def = catalog.Consumable(kind);
            if (kind == DefensiveKind.AbilityShield)
            {
                // The shield is not consumed by raising it: it is spent when a
                // Breaker or a Curse actually lands on its holder.
                s.ShieldRaised = true;
                Raise(AbilityEventKind.ShieldRaised, p, item: kind);
                return AbilityFailure.None;
            }
            // If the inventory can't consume the item, nothing has changed yet and the caller is
            // told SaveFailed.
            if (!s.Items.Consume(def)) return AbilityFailure.SaveFailed;
            // The use is counted before the shield check, so a blocked Breaker or Curse still
            // costs its item and a use.
            s.itemUses[kind] = s.ItemUses(kind) + 1;

            // A raised shield meets any single-target move aimed at the holder:
            // both the Breaker and the Curse land on nothing.
            if ((kind == DefensiveKind.AbilityBreaker || kind == DefensiveKind.SealingCurse)
                && TryBlock(opponent, p, kind))
                return AbilityFailure.None;

            switch (kind)
            {
                case DefensiveKind.AbilityBreaker:
                    // An armed ability is cancelled before it fires and its
                    // cooldown starts over.
                    opponent.Armed = false;
                    // The cancelled ability's Uses are not increased. Only the cooldown restarts
                    // from its full cooldownTurns.
                    opponent.CooldownShots = opponent.Ability != null ? opponent.Ability.cooldownTurns : 0;
                    Raise(AbilityEventKind.Broken, p, opponent.Ability, opponent.Index, kind);
                    break;
                case DefensiveKind.SealingCurse:
                    // The seal takes effect in OnTurnChanged when this opponent's turn begins.
                    opponent.SealPending = true; // bites when their next turn begins
                    Raise(AbilityEventKind.Cursed, p, other: opponent.Index, item: kind);
                    break;
                case DefensiveKind.CooldownReset:
                    s.CooldownShots = 0;
                    Raise(AbilityEventKind.CooldownReset, p, s.Ability, item: kind);
                    break;
            }
            return AbilityFailure.None;
        }

        private bool TryBlock(PlayerAbilities defender, int attacker, DefensiveKind attack)
        {
            if (defender == null || !defender.ShieldRaised) return false;
            var shield = catalog.Consumable(DefensiveKind.AbilityShield);
            // The shield always drops on a block. It is counted as used only if the inventory
            // actually consumed it. The Blocked event is raised for the defender, with the
            // attacker as the other player.
            defender.ShieldRaised = false;
            if (defender.Items.Consume(shield))
                defender.itemUses[DefensiveKind.AbilityShield] = defender.ItemUses(DefensiveKind.AbilityShield) + 1;
            Raise(AbilityEventKind.Blocked, defender.Index, other: attacker, item: attack);
            return true;
        }

        // ---- Names for the UI and logs ---------------------------------------------

        public static string Explain(AbilityFailure f) => f switch
        {
            AbilityFailure.Disabled => "Abilities are off in this mode.",
            AbilityFailure.NoAbility => "Your cue has no ability.",
            AbilityFailure.NotYourTurn => "Wait for your turn.",
            AbilityFailure.NotNow => "Not now: wait until the balls stop (or close the menu).",
            AbilityFailure.Sealed => "Blocked: a Sealing Curse is on you.",
            AbilityFailure.OnCooldown => "Still cooling down.",
            AbilityFailure.AlreadyArmed => "Already armed for your next shot.",
            AbilityFailure.AlreadyActive => "Already active.",
            AbilityFailure.UsedUp => "No uses left this match.",
            AbilityFailure.SpinUnavailable => "Spin is turned off, so Spin Control can't help.",
            AbilityFailure.ItemsDisabled => "Defensive items work in matches against the bot.",
            AbilityFailure.NoItem => "You don't have that item. Buy it in the shop.",
            AbilityFailure.ItemLimit => "You've used that item this match already.",
            AbilityFailure.NoOpponent => "There's no opponent to target.",
            AbilityFailure.NothingToCancel => "The opponent has no armed ability to cancel.",
            AbilityFailure.AlreadyRunning => "That ability is already running; a Breaker can only stop an armed one.",
            AbilityFailure.AlreadySealed => "The opponent is already sealed.",
            AbilityFailure.NotOnCooldown => "Your ability isn't cooling down.",
            AbilityFailure.NotResettable => "This ability's cooldown can't be reset.",
            AbilityFailure.ShieldAlreadyRaised => "Your shield is already up.",
            AbilityFailure.SaveFailed => "Couldn't record that. Nothing was used.",
            AbilityFailure.BadTarget => "Pick a free spot on the cloth (not on a ball, a cushion or a pocket).",
            _ => "",
        };
    }
}
