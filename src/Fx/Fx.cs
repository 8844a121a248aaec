/*
 * Describes screen effects as data and plays them on an overlay canvas above the pool table.
 * Easing and FxCurve turn normalised clip time into eased values that can also wobble. FxTrack,
 * FxEmitter and FxDefinition hold the sprite animations and particle settings that make up an
 * effect. FxDirector turns ability events, chalk shots, and local or network emotes into
 * definitions, drops duplicates and rate-limits emotes. It routes each definition to one of three
 * slots, so one effect plays per slot while up to two wait. Each frame it also gives FxPlayer
 * rectangles around the cue ball and aim line to keep clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ElteRel.Game;

namespace ElteRel.Fx
{
    public static class Easing
    {
        public static float Apply(Ease e, float t)
        {
            // Clamping makes every shape start at 0 and end at 1. Only the Back and Elastic shapes
            // can leave the 0..1 range on the way.
            t = Mathf.Clamp01(t);
            switch (e)
            {
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
                // The two halves mirror at the midpoint. t=0.25 gives 0.125 and t=0.75 gives
                // 1-2*0.0625=0.875, so both halves meet at 0.5.
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
                case Ease.OutCubic: { float a = 1f - t; return 1f - a * a * a; }
                case Ease.InCubic: return t * t * t;
                case Ease.OutBack:
                case Ease.InBack:
                {
                    // This constant sets the overshoot. OutBack rises above 1 before settling and
                    // InBack dips below 0 before rising, but both still land exactly on 0 at t=0
                    // and 1 at t=1.
                    const float s = 1.70158f;
                    if (e == Ease.OutBack) { float a = t - 1f; return 1f + (s + 1f) * a * a * a + s * a * a; }
                    return (s + 1f) * t * t * t - s * t * t;
                }
                case Ease.OutElastic:
                {
                    // The endpoints are pinned because at t=1 the decaying term leaves a small
                    // residue instead of exactly 1.
                    if (t <= 0f || t >= 1f) return t;
                    return Mathf.Pow(2f, -10f * t) * Mathf.Sin((t * 10f - 0.75f) * (2f * Mathf.PI / 3f)) + 1f;
                }
                // Linear and any unlisted value pass t through unchanged.
                default: return t;
            }
        }
    }

    // Keyframed animation value. Times are normalised 0..1 across the clip; each segment
    // carries its own easing curve, so a single track can readily produce fast-slow-fast
    // motion, a stretch that snaps back, or a colour that flashes then fades.
    [Serializable]
    public sealed class FxCurve
    {
        /// <summary>
        /// The defaults describe a single key with the constant value 0 and no segments.
        /// </summary>
        public float[] times = { 0f };
        public float[] values = { 0f };
        public Ease[] eases = new Ease[1];

        /// <summary>
        /// Only values is replaced, so times stays {0} and eases keeps its one default entry.
        /// Evaluate then sees n==1 and returns v for every t.
        /// </summary>
        public static FxCurve Const(float v) => new FxCurve { values = new[] { v } };

        // Keys(time, value, easing, time, value, easing, ...) - the optional easing that follows
        // each time/value pair governs the segment leading INTO that key.
        public static FxCurve Keys(params object[] k)
        {
            var times = new List<float>();
            var values = new List<float>();
            var eases = new List<Ease>();
            int i = 0;
            while (i < k.Length)
            {
                // Convert.ToSingle accepts int and double literals, so callers can mix 1 and 0.5f.
                // Numbers are always read as a time followed by a value, so arguments must come in
                // pairs.
                times.Add(Convert.ToSingle(k[i++]));
                values.Add(Convert.ToSingle(k[i++]));
                // An easing is taken only when the next argument is an Ease. Keys(0,0,
                // 0.5,10,Ease.OutQuad, 1,0) eases the 0..0.5 segment with OutQuad and the 0.5..1
                // segment linearly. The first key's easing is never read by Evaluate.
                if (i < k.Length && k[i] is Ease e) { eases.Add(e); i++; }
                else eases.Add(Ease.Linear);
            }
            return new FxCurve { times = times.ToArray(), values = values.ToArray(), eases = eases.ToArray() };
        }

        /// <summary>
        /// The wobble is a sine driven by the seconds argument rather than the normalised t. Its
        /// frequency is therefore in cycles per unit of seconds and does not depend on the key
        /// layout.
        /// </summary>
        public float wobbleAmplitude, wobbleFrequency, wobblePhase;

        /// <summary>
        /// Returns the same instance so the call can be chained after Const or Keys.
        /// </summary>
        public FxCurve Wobble(float amplitude, float frequency, float phase = 0f)
        {
            wobbleAmplitude = amplitude; wobbleFrequency = frequency; wobblePhase = phase;
            return this;
        }

        public float Evaluate(float t, float seconds)
        {
            float v;
            int n = values.Length;
            // The value is held flat before the first key and after the last one, and a one-key
            // curve is constant apart from the wobble.
            if (n == 1 || t <= times[0]) v = values[0];
            else if (t >= times[n - 1]) v = values[n - 1];
            else
            {
                // This linear scan finds the first key whose time is not below t, stopping at n-1
                // at most. Example: times {0,0.5,1}, values {0,10,0} and t=0.25 give i=1 and
                // u=0.5, so a linear segment yields v=5.
                int i = 1;
                while (i < n - 1 && times[i] < t) i++;
                float span = times[i] - times[i - 1];
                // Two keys with the same time would divide by zero, so a zero-length segment jumps
                // straight to its end value.
                float u = span > 1e-6f ? (t - times[i - 1]) / span : 1f;
                // The unclamped lerp lets Back and Elastic overshoot carry past the key values.
                v = Mathf.LerpUnclamped(values[i - 1], values[i], Easing.Apply(eases[i], u));
            }
            if (wobbleAmplitude != 0f) v += wobbleAmplitude * Mathf.Sin(2f * Mathf.PI * wobbleFrequency * seconds + wobblePhase);
            return v;
        }
    }

    // A sprite animation with full transform.
    [Serializable]
    public sealed class FxTrack
    {
        public string sprite;
        public bool animate;
        public float frameRate = 1f;
        public float start;              // normalised activation window
        public float end = 1f;
        public Vector2 size = new Vector2(160, 160);
        /// <summary>
        /// Every transform channel defaults to a neutral constant curve, so a track only has to set
        /// the channels it animates.
        /// </summary>
        public FxCurve x = FxCurve.Const(0), y = FxCurve.Const(0);
        public FxCurve scale = FxCurve.Const(1);
        public FxCurve stretchX = FxCurve.Const(1), stretchY = FxCurve.Const(1);
        public FxCurve rotation = FxCurve.Const(0);   // degrees
        public FxCurve alpha = FxCurve.Const(1);
        public Color tint = Color.white;
        public bool flipOnRightSide;
        public bool absoluteRotation;
    }

    // A particle emitter.
    [Serializable]
    public sealed class FxEmitter
    {
        public string sprite = "p_glow";
        public float start, end = 1f;
        public int burst;
        public float rate;
        public Vector2 origin;
        public int followTrack = -1;
        public Vector2 followOffset;
        public Vector2 lifetime = new Vector2(.6f, 1f);
        public Vector2 speed = new Vector2(60, 160);
        public Vector2 angle = new Vector2(0, 360);     // degrees
        public Vector2 spawnRadius;
        public Vector2 size = new Vector2(20, 34);
        public float gravity;
        public float drag;
        public float endScale = .4f;
        public Color colorA = Color.white, colorB = Color.white;
        public float fadeIn = .08f;
        public Vector2 spin;
        public bool alignToVelocity;
        public Color[] palette;

        public int MaxAlive(float duration)
        {
            // A reversed window (end before start) counts as zero span and leaves just the burst
            // plus 2.
            float span = Mathf.Max(0f, (end - start) * duration);
            // This estimates how many particles can be alive at once: the burst, plus the rate
            // over the shorter of the emission span and the longest lifetime plus 0.1, plus two
            // spare. Example: burst 10, rate 20, window 0..1 over 2.5 s and lifetime.y 1 give 10 +
            // ceil(20 × 1.1) + 2 = 34.
            return burst + Mathf.CeilToInt(rate * Mathf.Min(span, lifetime.y + .1f)) + 2;
        }
    }

    /// <summary>
    /// Holds one effect: its id, kind and anchor rule, its duration, the footprint AnchorFor
    /// reserves when placing it, and its tracks and emitters.
    /// </summary>
    [Serializable]
    public sealed class FxDefinition
    {
        public string id;
        public string displayName;
        public FxKind kind;
        public FxAnchor anchor;
        public float duration = 2.5f;
        public Vector2 bounds = new Vector2(220, 220);   // reserved footprint
        public string icon;
        public List<FxTrack> tracks = new List<FxTrack>();
        public List<FxEmitter> emitters = new List<FxEmitter>();

        /// <summary>
        /// Both helpers add the item and return it, so a builder can keep configuring it after
        /// adding.
        /// </summary>
        public FxTrack Track(FxTrack t) { tracks.Add(t); return t; }
        public FxEmitter Emit(FxEmitter e) { emitters.Add(e); return e; }

        // Every sprite the activation needs, including the icon.
        public IEnumerable<string> SpriteNames()
        {
            // Track and emitter sprites are yielded unfiltered, so names can repeat.
            if (!string.IsNullOrEmpty(icon)) yield return icon;
            foreach (var t in tracks) yield return t.sprite;
            foreach (var e in emitters) yield return e.sprite;
        }
    }

    /// <summary>
    /// Scene component that owns the effects canvas. It decides which effect plays, where it plays,
    /// and when queued effects start.
    /// </summary>
    public sealed class FxDirector : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this and OnDestroy clears it only if this instance still holds it, so
        /// destroying an older director does not unset a newer one.
        /// </summary>
        static public FxDirector Current { get; private set; }
        public FxPlayer Player { get; private set; }
        public EmoteMenu Menu { get; private set; }
        public Canvas Canvas { get; private set; }

        public PoolGameManager game;
        public Game.Abilities.MatchAbilities abilities;
        public UI.RulesHud rules;
        public Input.CueController cue;

        /// <summary>
        /// LocalEmote passes the emote and a sequence that starts at 1. EffectEvent passes the
        /// effect id, the player and an id that increases with each local activation.
        /// </summary>
        public event Action<EmoteId, int> LocalEmote;
        public event Action<string, int, int> EffectEvent;

        // Proof counters.
        public int EffectsAnimated { get; private set; }
        public int EffectsReduced { get; private set; }
        public int EmotesAnimated { get; private set; }
        public int EmotesReduced { get; private set; }
        public int DuplicatesIgnored { get; private set; }
        public int RemoteEmotesRejected { get; private set; }
        public int RemoteEmotesPlayed { get; private set; }
        public int RemoteEffectsPlayed { get; private set; }
        public bool LastAnimated { get; private set; }
        public EmoteId LastEmote { get; private set; }
        public string LastRemoteEffect { get; private set; } = "";
        public Vector2 LastAnchor { get; private set; }
        public string LastEffect { get; private set; } = "";
        public int LastEffectPlayer { get; private set; } = -1;
        public int LastEmotePlayer { get; private set; } = -1;

        /// <summary>
        /// Local emotes and each remote player have separate limiters, so one side's spam cannot
        /// use up another side's allowance.
        /// </summary>
        public readonly EmoteLimiter LocalLimiter = new EmoteLimiter(3f, 6, 60f);
        readonly EmoteLimiter[] remoteLimiters = { new EmoteLimiter(2.5f, 8, 60f), new EmoteLimiter(2.5f, 8, 60f) };
        /// <summary>
        /// Holds the highest accepted sequence for each remote player. It starts at 0, so the first
        /// sequence of 1 is accepted.
        /// </summary>
        readonly int[] lastRemoteSeq = new int[2];
        /// <summary>
        /// Dedupe keys for local activations. The set is cleared on each rack reset and whenever it
        /// passes 512 entries.
        /// </summary>
        readonly HashSet<string> played = new HashSet<string>();
        readonly HashSet<int> remoteEffectIds = new HashSet<int>();
        int nextEffectEventId = 1;

        // Slots: 0..1 per board side, 2 for full-width top-band effects.
        readonly Slot[] slots = { new Slot(), new Slot(), new Slot() };
        /// <summary>
        /// playing holds the FxPlayer instance id of the running effect, or 0 when idle. waiting
        /// holds pending definitions together with their player.
        /// </summary>
        sealed class Slot
        {
            public int playing;
            public readonly Queue<(FxDefinition d, int player)> waiting = new Queue<(FxDefinition, int)>();
        }

        static public FxDirector Create(Transform parent, PoolGameManager game, UI.RulesHud rules, Input.CueController cue)
        {
            // The object is created inactive so Unity delays Awake and OnEnable until after the
            // fields below are set. OnEnable can then find game and abilities and subscribe to
            // them.
            var go = new GameObject("FxDirector");
            go.transform.SetParent(parent, false);
            go.SetActive(false);
            var d = go.AddComponent<FxDirector>();
            d.game = game; d.rules = rules; d.cue = cue;
            // Without a game, abilities stays null and OnEnable skips the ability subscriptions.
            d.abilities = game ? game.GetComponent<Game.Abilities.MatchAbilities>() : null;
            go.SetActive(true);
            return d;
        }

        public const int SortingOrder = 6;
        public const int MaxQueued = 2;

        void Awake()
        {
            // Awake builds the canvas, layer, player and menu that Enqueue, AnchorFor and
            // LateUpdate rely on.
            Current = this;
            Canvas = UI.UiKit.OverlayCanvas("FxCanvas", transform, SortingOrder);
            var layer = UI.UiKit.Rect("FxLayer", Canvas.transform);
            UI.UiKit.Stretch(layer);
            Player = layer.gameObject.AddComponent<FxPlayer>();
            Menu = EmoteMenu.Create((RectTransform)Canvas.transform, this);
            UI.QuickMuteButton.Create((RectTransform)Canvas.transform);
        }

        void OnEnable()
        {
            if (abilities)
            {
                abilities.Notified += OnAbilityEvent;
                abilities.ShotTaken += OnShotTaken;
            }
            if (game) game.RackReset += OnRack;
        }

        void OnDisable()
        {
            // Removes the same handlers OnEnable adds, so disabling and re-enabling does not
            // attach them twice.
            if (abilities) { abilities.Notified -= OnAbilityEvent; abilities.ShotTaken -= OnShotTaken; }
            if (game) game.RackReset -= OnRack;
        }

        void OnDestroy() { if (Current == this) Current = null; }

        /// <summary>
        /// A new rack forgets the dedupe keys and drops queued effects. Effects that are already
        /// playing run to their end.
        /// </summary>
        void OnRack()
        {
            played.Clear();
            foreach (var s in slots) s.waiting.Clear();
        }

        public void StopAll()
        {
            // The queues are cleared first, so if stopping leads to OnSlotDone there is nothing
            // left for it to start.
            foreach (var s in slots) s.waiting.Clear();
            Player.StopAll();
        }

        // ------------------------------------------------------------------
        // participation

        public bool EmotesAvailable =>
            game && (game.Mode == GameMode.VersusBot
                  || game.Mode == GameMode.TwoPlayer
                  || game.Mode == GameMode.Online);

        /// <summary>
        /// In Online mode this is the game's local seat, and in TwoPlayer mode it follows whoever's
        /// turn it is. Other modes, and a missing game, give 0.
        /// </summary>
        public int LocalPlayerIndex =>
            game != null && game.Mode == GameMode.Online ? game.LocalPlayer
            : game != null && game.Mode == GameMode.TwoPlayer ? game.CurrentPlayer : 0;

        // ------------------------------------------------------------------
        // effects

        void OnAbilityEvent(Game.Abilities.AbilityEvent e)
        {
            if (game && game.IsRemoteMirror) return;      // the mirror only replays
            foreach ((string effect, int player) in FxCatalog.ForEvent(e))
            {
                // The key combines rack, shot, event kind, player, ability, item and effect. The
                // same announcement repeated within one shot is ignored, while the same ability in
                // a later shot plays again.
                string key = $"{(game ? game.RackCount : 0)}:{(game ? game.ShotCount : 0)}:{e.Kind}:{player}:{e.Ability?.id}:{e.Item}:{effect}";
                PlayActivation(key, effect, player);
            }
        }

        void OnShotTaken(ShotInfo shot, Progression.AbilityDefinition used)
        {
            // Chalk is fired by the engine path, so its announcement arrives here; the
            // player's own ability keeps its dedicated effect.
            if (used != null || !abilities || abilities.Mode == GameMode.Experiment) return;
            // Returns here if an ability was used, abilities is missing, or the mode is
            // Experiment.
            var chalk = abilities.LocalLoadout.Chalk;
            string effect = chalk != null ? FxCatalog.ForChalk(chalk.effect) : null;
            // Nothing plays when there is no chalk effect or when another player took the shot.
            if (effect == null || shot.Player != abilities.LocalPlayer) return;
            // The "chalk" part keeps this key apart from ability-event keys.
            PlayActivation($"{game.RackCount}:{game.ShotCount}:chalk:{shot.Player}", effect, shot.Player);
        }

        // True when the activation will run. Idempotent on the dedupe key.
        public bool PlayActivation(string key, string effectId, int player)
        {
            // An unknown id is rejected before its key is recorded, so a later call with the same
            // key and a valid id still plays.
            var def = FxCatalog.Get(effectId);
            if (def == null) return false;
            if (!played.Add(key)) { DuplicatesIgnored++; return false; }
            // Keys recorded before the clear can play again.
            if (played.Count > 512) played.Clear();
            Enqueue(def, player);
            // Only local activations raise this event; ReceiveEffect does not, so a received
            // effect does not raise EffectEvent.
            EffectEvent?.Invoke(effectId, player, nextEffectEventId++);
            return true;
        }

        // Network-delivered activation; a repeated event id is ignored.
        public bool ReceiveEffect(string effectId, int player, int eventId)
        {
            if (player < 0 || player > 1 || FxCatalog.Get(effectId) == null) return false;
            // Remote effects skip the played key set and are checked only by event id. Rack resets
            // do not clear the id set.
            if (!remoteEffectIds.Add(eventId)) { DuplicatesIgnored++; return false; }
            RemoteEffectsPlayed++;
            LastRemoteEffect = effectId;
            Enqueue(FxCatalog.Get(effectId), player);
            return true;
        }

        // ------------------------------------------------------------------
        // emotes

        public float EmoteWait => LocalLimiter.Wait(Time.unscaledTime);

        public bool TryLocalEmote(EmoteId emote)
        {
            // The byte cast matches the check that ReceiveEmote applies to network emotes.
            if (!EmotesAvailable || !FxCatalog.IsValidEmote((byte)emote)) return false;
            // The limiter reads unscaled time, so changes to Time.timeScale do not affect the
            // emote allowance.
            if (!LocalLimiter.TryUse(Time.unscaledTime)) return false;
            int player = LocalPlayerIndex;
            PlayEmote(emote, player);
            // The pre-increment makes the first sequence 1, which is above the remote side's
            // starting value of 0.
            LocalEmote?.Invoke(emote, ++localSeq);
            return true;
        }
        int localSeq;

        // Returns accepted; rejection feeds the visible counter and never interrupts the match.
        public bool ReceiveEmote(int player, byte emote, int sequence)
        {
            // In Online mode, an emote that claims to come from the local seat is rejected, since
            // local emotes play through TryLocalEmote.
            if (player < 0 || player > 1 || !FxCatalog.IsValidEmote(emote)
                || (game && game.Mode == GameMode.Online && player == game.LocalPlayer))
            { RemoteEmotesRejected++; return false; }
            // The sequence is stored before the rate check, so a rate-limited emote still uses up
            // its number and cannot be replayed with it.
            if (sequence <= lastRemoteSeq[player]) { DuplicatesIgnored++; return false; }
            lastRemoteSeq[player] = sequence;
            if (!remoteLimiters[player].TryUse(Time.unscaledTime))
            { RemoteEmotesRejected++; return false; }
            RemoteEmotesPlayed++;
            PlayEmote((EmoteId)emote, player);
            return true;
        }

        public void PlayCharacterEmote(EmoteId emote, int player)
        {
            // Skips both limiters and all sequence checks; only the mode and None are checked.
            if (!EmotesAvailable || emote == EmoteId.None) return;
            PlayEmote(emote, player);
        }

        void PlayEmote(EmoteId emote, int player)
        {
            LastEmote = emote; LastEmotePlayer = player;
            var def = FxCatalog.ForEmote(emote);
            // Pruning works on the player's side slot, with the index clamped to 0 or 1.
            var slot = slots[Mathf.Clamp(player, 0, 1)];
            if (slot.playing != 0 && Player.IsPlaying(slot.playing))
            {
                // Queued emote clips are dropped, so the newest gesture never stacks behind old ones.
                var keep = new List<(FxDefinition d, int player)>();
                foreach (var w in slot.waiting) if (w.d.kind != FxKind.Emote) keep.Add(w);
                // Queue has no way to remove single items, so it is rebuilt with the non-emote
                // entries in their original order.
                slot.waiting.Clear();
                foreach (var w in keep) slot.waiting.Enqueue(w);
            }
            Enqueue(def, player);
        }

        // ------------------------------------------------------------------
        // slot management

        void Enqueue(FxDefinition def, int player)
        {
            // TopBand effects share slot 2 whatever the player. Other effects use slot 0 or 1,
            // with out-of-range players clamped.
            var slot = slots[def.anchor == FxAnchor.TopBand ? 2 : Mathf.Clamp(player, 0, 1)];
            // An id from an instance that has finished counts as idle, so the new effect starts at
            // once.
            if (slot.playing != 0 && Player.IsPlaying(slot.playing))
            {
                // At most two effects wait per slot. Further arrivals while the queue is full are
                // dropped, yet PlayActivation and ReceiveEffect still return true for them.
                if (slot.waiting.Count < 2) slot.waiting.Enqueue((def, player));
                return;
            }
            Begin(slot, def, player);
        }

        void Begin(Slot slot, FxDefinition def, int player)
        {
            // When animations are off for this kind, a reduced indicator definition plays instead.
            // The counters and LastEffect still record the requested definition.
            bool animated = FxSettings.Animates(def.kind);
            var play = animated ? def : FxCatalog.Indicator(def);
            // Player 1 plays toward the right (+1) and any other index toward the left (-1). The
            // value sets the anchor side and is also passed to FxPlayer.
            float outward = player == 1 ? 1f : -1f;
            Vector2 anchor = AnchorFor(play, player, outward);
            // The completion callback captures this slot, so each slot drives its own queue.
            slot.playing = Player.Play(play, anchor, outward, _ => OnSlotDone(slot));
            LastEffect = def.id; LastEffectPlayer = player; LastAnimated = animated; LastAnchor = anchor;
            if (def.kind == FxKind.Emote) { if (animated) EmotesAnimated++; else EmotesReduced++; }
            else { if (animated) EffectsAnimated++; else EffectsReduced++; }
            Debug.Log($"[ElteRel][Fx] {(def.kind == FxKind.Emote ? "emote" : "effect")} {def.id} for player {player + 1} ({(animated ? "animated" : "indicator only: animations off")})");
        }

        void OnSlotDone(Slot slot)
        {
            slot.playing = 0;
            // Only run the queue if the slot can still make progress.
            if (!isActiveAndEnabled || !Player || !Player.isActiveAndEnabled) { slot.waiting.Clear(); return; }
            // Only one waiting entry starts here; when it completes, its own callback starts the
            // next one.
            if (slot.waiting.Count > 0)
            {
                var next = slot.waiting.Dequeue();
                Begin(slot, next.d, next.player);
            }
        }

        // Where the activation lives on screen, in reference coordinates.
        Vector2 AnchorFor(FxDefinition def, int player, float outward)
        {
            var root = Player.Root;
            var half = root.rect.size * 0.5f;
            // The player chip is used only while the rules board is shown; otherwise the anchor
            // uses fixed offsets from the layer's centre.
            var chip = (rules && rules.Board && rules.Board.gameObject.activeInHierarchy)
                ? rules.PlayerChip(player) : null;
            // Example without a chip: a 1920×1080 layer gives half = (960, 540). Player 0 then
            // anchors at (-830, -170), player 1 at (830, 150), and TopBand at (0, 370).
            Vector2 anchor;
            if (chip)
            {
                var corners = new Vector3[4];
                // GetWorldCorners returns bottom-left first and top-right third. On an overlay
                // canvas these are screen positions, which ToLocal converts.
                chip.GetWorldCorners(corners);
                var a = ToLocal(root, corners[0]); var b = ToLocal(root, corners[2]);
                float edgeX = outward < 0 ? Mathf.Min(a.x, b.x) : Mathf.Max(a.x, b.x);
                float y = (a.y + b.y) * 0.5f;
                // Side effects sit beyond the chip's outer edge by half their footprint plus 10
                // units, and 40 units lower.
                anchor = def.anchor == FxAnchor.TopBand
                    ? new Vector2(0f, y - 10f)
                    : new Vector2(edgeX + outward * (def.bounds.x * 0.5f + 10f), y - 40f);
            }
            else
                anchor = def.anchor == FxAnchor.TopBand
                    ? new Vector2(0f, half.y - 170f)
                    : new Vector2(outward * (half.x - 130f), outward < 0 ? -170f : 150f);
            // TopBand anchors skip the safe-area clamp.
            if (def.anchor == FxAnchor.TopBand) return anchor;
            // Keep the reserved footprint inside the safe area.
            var safe = SafeRect(root);
            var extent = def.bounds * 0.5f;
            // Max keeps the upper bound from falling below the lower one when the footprint is
            // wider than the safe area; the anchor then pins to the lower bound. Example: a safe x
            // range of -900..900 with bounds.x 220 allows -790..790.
            anchor.x = Mathf.Clamp(anchor.x, safe.xMin + extent.x, Mathf.Max(safe.xMin + extent.x, safe.xMax - extent.x));
            anchor.y = Mathf.Clamp(anchor.y, safe.yMin + extent.y, Mathf.Max(safe.yMin + extent.y, safe.yMax - extent.y));
            return anchor;
        }

        static Vector2 ToLocal(RectTransform layer, Vector3 screen)
        {
            // Passing a null camera is the form used for a screen-space overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(layer, screen, null, out var p);
            return p;
        }

        static Rect SafeRect(RectTransform layer)
        {
            // Screen.safeArea is in pixels. Converting both corners gives a rect in the same local
            // units as the anchors.
            var s = Screen.safeArea;  // pixels
            var a = ToLocal(layer, s.min); var b = ToLocal(layer, s.max);
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }

        // ------------------------------------------------------------------
        // occlusion

        void LateUpdate()
        {
            // Avoid is cleared every frame before any early return, so old rectangles never remain
            // once the game stops or no effects are active.
            var avoid = Player.Avoid;
            avoid.Clear();
            if (!game || !game.IsInitialized || Player.ActiveInstances == 0) return;
            var cam = Camera.main;
            if (!cam) return;
            var root = Player.Root;
            float radius = game.Settings.ballRadius;
            var cue = game.CueBallPosition;
            var c = Project(cam, root, cue);
            // The ball's on-screen radius is measured by projecting a point one radius to the
            // right. The half-size of the box is three times that, and at least 24 units.
            float px = Mathf.Max((Project(cam, root, cue + Vector2.right * radius) - c).magnitude * 3f, 24f);
            avoid.Add(new Rect(c.x - px, c.y - px, px * 2f, px * 2f));
            // Along the aim line: the shot must stay readable at every moment.
            if (game.State == GameState.Aiming && this.cue)
            {
                var dir = this.cue.AimDirection;
                // Ten 44-unit boxes spaced 0.12 table units apart cover the first 1.2 units of the
                // aim line from the cue ball.
                for (int i = 1; i <= 10; i++)
                {
                    var p = Project(cam, root, cue + dir * (i * 0.12f));
                    avoid.Add(new Rect(p.x - 22, p.y - 22, 44, 44));
                }
            }
        }

        Vector2 Project(Camera cam, RectTransform layer, Vector2 table)
        {
            // Table coordinates lie in the game's local XY plane at z=0.
            var world = game.transform.TransformPoint(new Vector3(table.x, table.y, 0f));
            return ToLocal(layer, cam.WorldToScreenPoint(world));
        }
    }
}
