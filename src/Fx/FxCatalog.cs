/*
 * Builds and serves a catalog of visual effect definitions, keyed by string id, for emotes,
 * abilities, shield and curse events, cooldown cues and chalk cosmetics. Build assembles every
 * FxDefinition once, layering sprite tracks and particle emitters whose curves are written with
 * the K, C, Pop and FadeInOut helpers. All caches that dictionary on first access. Get and
 * ForEmote read from that cache. ForAbility, ForEvent, ForCue and ForChalk turn game ids, ability
 * events and chalk choices into effect ids that Get can resolve. Indicator derives a small
 * per-effect badge and memoizes it separately, and ResetStatics clears both caches when Unity
 * registers subsystems, so each play session rebuilds them.
 */
using System.Collections.Generic;
using ElteRel.Game.Abilities;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Fx
{
    public static class FxCatalog
    {
        /// <summary>
        /// Effect ids: Build registers each constant here under exactly that key, and ForAbility,
        /// ForEvent and ForChalk hand these strings to callers for Get.
        /// </summary>
        public const string PowerShot = "fx.power_shot";
        public const string PrecisionAim = "fx.precision_aim";
        public const string SpinControl = "fx.spin_control";
        public const string ThunderStrike = "fx.thunder";
        public const string TimeFreeze = "fx.time_freeze";
        public const string DragonFlight = "fx.dragon_flight";
        public const string DragonMark = "fx.dragon_mark";
        public const string BlackHole = "fx.black_hole";
        public const string PoisonTrail = "fx.poison_trail";
        public const string DesertDrift = "fx.desert_drift";
        public const string SmokeBomb = "fx.smoke_bomb";
        public const string AnchorDrop = "fx.anchor_drop";
        public const string ShieldRaised = "fx.shield_raised";
        public const string ShieldBlocked = "fx.shield_blocked";
        public const string AbilityBroken = "fx.ability_broken";
        public const string Cursed = "fx.cursed";
        public const string SealTakesHold = "fx.seal";
        public const string CooldownReset = "fx.cooldown_reset";
        public const string AbilityReady = "fx.ready";
        public const string ArcaneChalk = "fx.arcane_chalk";

        /// <summary>
        /// The seven emotes, each of which Build registers as its own effect under "emote." plus
        /// the member name.
        /// </summary>
        public static readonly EmoteId[] Emotes =
        {
            EmoteId.Laugh, EmoteId.ThumbsUp, EmoteId.Facepalm,
            EmoteId.Surprised, EmoteId.Celebrate, EmoteId.Sad, EmoteId.Respect,
        };

        /// <summary>
        /// Checks a raw byte as a range: it accepts every value from Laugh's underlying value to
        /// Respect's, inclusive. It agrees with Emotes only while those members are numbered
        /// contiguously between those two ends.
        /// </summary>
        public static bool IsValidEmote(byte value)
        {
            return value >= (byte)EmoteId.Laugh && value <= (byte)EmoteId.Respect;
        }

        public static string EmoteName(EmoteId e)
        {
            // Display names for emotes. Any other value gets an empty string, which Emote would
            // then store as the definition's displayName.
            switch (e)
            {
                case EmoteId.Laugh: return "Laughing";
                case EmoteId.ThumbsUp: return "Thumbs up";
                case EmoteId.Facepalm: return "Facepalm";
                case EmoteId.Surprised: return "Shocked";
                case EmoteId.Celebrate: return "Celebration";
                case EmoteId.Sad: return "Disappointed";
                case EmoteId.Respect: return "Respect";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Sprite sheet name per emote. Unlike EmoteName, an unmapped value yields null here. Emote
        /// uses this result both as the definition's icon and as the animated emoji track's sprite.
        /// </summary>
        public static string EmoteSheet(EmoteId e)
        {
            switch (e)
            {
                case EmoteId.Laugh: return "emote_laugh";
                case EmoteId.ThumbsUp: return "emote_thumbs_up";
                case EmoteId.Facepalm: return "emote_facepalm";
                case EmoteId.Surprised: return "emote_surprised";
                case EmoteId.Celebrate: return "emote_celebrate";
                case EmoteId.Sad: return "emote_sad";
                case EmoteId.Respect: return "emote_respect";
                default: return null;
            }
        }

        /// <summary>
        /// The All property fills this on its first read; null means the catalog has not been built
        /// in this session.
        /// </summary>
        static Dictionary<string, FxDefinition> all;
        /// <summary>
        /// Indicator results keyed by the source definition's id, so each source id gets one
        /// indicator object until ResetStatics clears the cache.
        /// </summary>
        static readonly Dictionary<string, FxDefinition> indicators = new Dictionary<string, FxDefinition>();

        /// <summary>
        /// Tints shared by several effects below; effects that need a one-off color build it
        /// locally in their own block.
        /// </summary>
        static readonly Color Gold = new Color(1f, 0.82f, 0.35f);
        static readonly Color Ember = new Color(1f, 0.55f, 0.15f);
        static readonly Color Cyan = new Color(0.5f, 0.9f, 1f);
        static readonly Color Violet = new Color(0.75f, 0.5f, 1f);
        static readonly Color Mint = new Color(0.45f, 1f, 0.75f);

        /// <summary>
        /// Unity runs SubsystemRegistration methods as play mode starts, also when domain reload is
        /// disabled. Resetting here discards definitions and indicators left from an earlier play
        /// session, and the next read of All rebuilds them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            all = null;
            indicators.Clear();
        }

        /// <summary>
        /// Builds the whole catalog on the first read and returns the same dictionary afterwards;
        /// Build runs again only after ResetStatics sets all back to null.
        /// </summary>
        public static IReadOnlyDictionary<string, FxDefinition> All => all ?? (all = Build());

        /// <summary>
        /// Returns null both for a null id and for an id Build never registered. The null check
        /// comes first because Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public static FxDefinition Get(string id)
        {
            return id != null && All.TryGetValue(id, out FxDefinition def) ? def : null;
        }

        /// <summary>
        /// The key is "emote." plus the enum's ToString, matching the id Emote registers; for
        /// example EmoteId.Sad resolves "emote.Sad". A value with no named member formats as its
        /// number, finds no entry, and gives null.
        /// </summary>
        public static FxDefinition ForEmote(EmoteId e) => Get("emote." + e);

        /// <summary>
        /// Maps an ability id to the effect ids it plays, and each known id gets a new array on
        /// every call. Dragon's Wrath is the only id with two effects: the flight across the top
        /// band, then the mark. Unknown or null ids fall to the default and get the shared empty
        /// array rather than null, so callers can loop without a check.
        /// </summary>
        public static string[] ForAbility(string abilityId)
        {
            switch (abilityId)
            {
                case "ability.power_shot": return new[] { PowerShot };
                case "ability.precision_aim": return new[] { PrecisionAim };
                case "ability.spin_control": return new[] { SpinControl };
                case "ability.thunder_breaker": return new[] { ThunderStrike };
                case "ability.time_freeze": return new[] { TimeFreeze };
                case "ability.dragons_wrath": return new[] { DragonFlight, DragonMark };
                case "ability.black_hole": return new[] { BlackHole };
                case "ability.poison_trail": return new[] { PoisonTrail };
                case "ability.desert_drift": return new[] { DesertDrift };
                case "ability.smoke_bomb": return new[] { SmokeBomb };
                case "ability.anchor_drop": return new[] { AnchorDrop };
                default: return System.Array.Empty<string>();
            }
        }

        /// <summary>
        /// Iterator: no case runs until the caller enumerates. Each pair is an effect id plus the
        /// player index that owns it. Kinds not listed here yield nothing, and so do Armed, Fired
        /// or Started events whose Ability is null, because every guard on those cases needs it.
        /// </summary>
        public static IEnumerable<(string fx, int owner)> ForEvent(AbilityEvent e)
        {
            switch (e.Kind)
            {
                // Abilities that take effect when armed show their effects as soon as they are
                // armed. For any other ability an Armed event matches no case and shows nothing.
                case AbilityEventKind.Armed when e.Ability != null && e.Ability.TakesEffectWhenArmed:
                    foreach (var f in ForAbility(e.Ability.id)) yield return (f, e.Player);
                    break;
                // Fired and Started share one body through case guards that both require a
                // non-null Ability.
                case AbilityEventKind.Fired when e.Ability != null:
                case AbilityEventKind.Started when e.Ability != null:
                    // Skips Fired for armed-effect abilities, since those already played at Armed,
                    // so the effects do not show twice. Started events play whatever the flag
                    // says. Example: Fired for ability.dragons_wrath with TakesEffectWhenArmed
                    // false yields (fx.dragon_flight, Player), then (fx.dragon_mark, Player).
                    if (e.Kind == AbilityEventKind.Fired && e.Ability.TakesEffectWhenArmed) break;
                    foreach (var f in ForAbility(e.Ability.id)) yield return (f, e.Player);
                    break;
                // A blocked activation reuses the seal effect that SealStarted also plays.
                case AbilityEventKind.ActivationBlocked:
                    yield return (SealTakesHold, e.Player);
                    break;
                case AbilityEventKind.ShieldRaised:
                    yield return (ShieldRaised, e.Player);
                    break;
                case AbilityEventKind.Blocked:
                    yield return (ShieldBlocked, e.Player);
                    break;
                case AbilityEventKind.Broken:
                    // Broken and Cursed show on Other when it holds a player index of zero or
                    // more, and fall back to Player when Other is negative. For example, Other = 2
                    // with Player = 0 gives owner 2, while Other = -1 gives owner 0.
                    yield return (AbilityBroken, e.Other >= 0 ? e.Other : e.Player);
                    break;
                case AbilityEventKind.Cursed:
                    yield return (Cursed, e.Other >= 0 ? e.Other : e.Player);
                    break;
                case AbilityEventKind.SealStarted:
                    yield return (SealTakesHold, e.Player);
                    break;
                case AbilityEventKind.CooldownReset:
                    yield return (CooldownReset, e.Player);
                    break;
                case AbilityEventKind.Ready:
                    yield return (AbilityReady, e.Player);
                    break;
            }
        }

        /// <summary>
        /// Only the ArcaneTrail chalk has an effect. Every other ChalkEffect returns null, which
        /// Get also maps to null.
        /// </summary>
        public static string ForChalk(ChalkEffect effect)
        {
            return effect == ChalkEffect.ArcaneTrail ? ArcaneChalk : null;
        }

        /// <summary>
        /// A null cue gives the shared empty array. Otherwise the cue plays the same effects as its
        /// ability id, through ForAbility.
        /// </summary>
        public static string[] ForCue(CueDefinition cue)
        {
            return cue == null ? System.Array.Empty<string>() : ForAbility(cue.abilityId);
        }

        /// <summary>
        /// Derives a compact badge for a definition: a 1.2 s effect anchored to the player tab that
        /// shows only the source icon. The result is cached by source id and never added to All, so
        /// Get cannot find it under its ".indicator" id.
        /// </summary>
        public static FxDefinition Indicator(FxDefinition def)
        {
            if (def == null) return null;
            // A cache hit returns the first indicator built for that id, even when a different
            // definition object with the same id is passed later.
            if (indicators.TryGetValue(def.id, out FxDefinition cached)) return cached;
            var ind = new FxDefinition
            {
                id = def.id + ".indicator", displayName = def.displayName, kind = def.kind,
                anchor = FxAnchor.PlayerTab, duration = 1.2f,
                icon = def.icon, bounds = new Vector2(96, 96),
            };
            // A single track at a fixed x of 70 with an alpha envelope keyed (0,0), (.06,1),
            // (.8,1), (1,0): it is fully visible almost at once, holds, then fades over the last
            // fifth.
            ind.Track(new FxTrack
            {
                sprite = def.icon, size = new Vector2(84, 84), x = C(70),
                alpha = K(0f, 0f, .06f, 1f, .8f, 1f, 1f, 0f),
            });
            // The assignment stores the indicator and returns it in one step.
            return indicators[def.id] = ind;
        }

        /// <summary>
        /// Curve shorthands used throughout Build. Every K call here lays out its arguments as
        /// time, value pairs, with an optional Ease after a value and times from 0 to 1. C is a
        /// constant curve.
        /// </summary>
        static FxCurve K(params object[] k) => FxCurve.Keys(k);
        static FxCurve C(float v) => FxCurve.Const(v);

        /// <summary>
        /// Pop-in scale: 0 at the start, then an overshoot to peak at inAt with OutBack. It settles
        /// to 1 by settle, holds until outFrom, then shrinks to 0 at the end with InBack. The
        /// defaults give (0,0), (.12,1.12), (.20,1), (.86,1), (1,0).
        /// </summary>
        static FxCurve Pop(float peak = 1.12f, float inAt = .12f, float settle = .20f, float outFrom = .86f) =>
            K(0f, 0f, inAt, peak, Ease.OutBack, settle, 1f, outFrom, 1f, 1f, 0f, Ease.InBack);
        /// <summary>
        /// Alpha envelope: 0 at time 0, peak at inAt, held until outFrom, and 0 at time 1. The
        /// emote backplate's FadeInOut(.08, .88, .9) reaches 0.9 by .08 and starts fading at .88.
        /// </summary>
        static FxCurve FadeInOut(float inAt = .06f, float outFrom = .85f, float peak = 1f) =>
            K(0f, 0f, inAt, peak, outFrom, peak, 1f, 0f);

        /// <summary>
        /// Creates a definition, registers it in map under id, and returns it so the caller can add
        /// tracks and emitters. Registration uses the indexer, so a repeated id silently replaces
        /// the earlier definition.
        /// </summary>
        static FxDefinition Def(Dictionary<string, FxDefinition> map, string id, string name,
            FxKind kind, float duration, string icon)
        {
            var def = new FxDefinition { id = id, displayName = name, kind = kind, duration = duration, icon = icon };
            map[id] = def;
            return def;
        }

        /// <summary>
        /// The common frame for every emote: 190 by 190 bounds, a 2.8 s default, a backplate track
        /// added first and an animated emoji track second. The emoji track is returned so each
        /// emote block can add motion, extra tracks and emitters.
        /// </summary>
        static (FxDefinition def, FxTrack emoji) Emote(Dictionary<string, FxDefinition> map, EmoteId e, float duration = 2.8f)
        {
            var def = Def(map, "emote." + e, EmoteName(e), FxKind.Emote, duration, EmoteSheet(e));
            def.bounds = new Vector2(190, 190);
            // The backplate pops only to 1.05 and fades to 0.9 opacity, with its own timings.
            def.Track(new FxTrack { sprite = "emote_back", size = new Vector2(200, 200), x = C(0),
                scale = Pop(1.05f, .1f, .2f, .86f), alpha = FadeInOut(.08f, .88f, .9f) });
            // The emoji uses the same sheet as the icon, animated, with the default Pop. Its
            // position and rotation curves stay unset here for each emote block to fill.
            var emoji = def.Track(new FxTrack { sprite = EmoteSheet(e), animate = true, size = new Vector2(168, 168),
                scale = Pop() });
            return (def, emoji);
        }

        /// <summary>
        /// Each brace-scoped block below builds one definition, which lets every block reuse local
        /// names such as def and emoji. The finished map is returned whole and cached by All.
        /// </summary>
        static Dictionary<string, FxDefinition> Build()
        {
            var map = new Dictionary<string, FxDefinition>();

            {
                // Laugh layers Wobble on constant rotation and y curves; the y wobble's second
                // argument is twice the rotation's.
                var (def, emoji) = Emote(map, EmoteId.Laugh);
                emoji.rotation = C(0).Wobble(7f, 2.6f);
                emoji.y = C(0).Wobble(6f, 5.2f);
                // Two tear emitters mirror each other about the emoji: origins at x -46 and +46,
                // and angle ranges 100–150 and 30–80, each the reflection of the other around 90
                // degrees. The speeds, gravity and lifetimes are identical.
                def.Emit(new FxEmitter { sprite = "p_tear", start = .12f, end = .78f, rate = 9f,
                    origin = new Vector2(-46, 18), spawnRadius = new Vector2(4, 4),
                    angle = new Vector2(100f, 150f), speed = new Vector2(140, 220), gravity = -650f,
                    lifetime = new Vector2(.45f, .6f), size = new Vector2(18, 24), endScale = .7f });
                def.Emit(new FxEmitter { sprite = "p_tear", start = .12f, end = .78f, rate = 9f,
                    origin = new Vector2(46, 18), spawnRadius = new Vector2(4, 4),
                    angle = new Vector2(30f, 80f), speed = new Vector2(140, 220), gravity = -650f,
                    lifetime = new Vector2(.45f, .6f), size = new Vector2(18, 24), endScale = .7f });
            }
            {
                var (def, emoji) = Emote(map, EmoteId.ThumbsUp);
                // Shifts the emoji to x 18, opposite the thumb hand placed at x -62.
                emoji.x = C(18);
                // The hand track runs from .08 to .97. Its y rises from -40 to -28 by .25, then
                // alternates -12, -28, -12, -28 at .36, .44, .52 and .60, pumping up and down. Its
                // scale pops in from 0 at .08 and shrinks to 0 at .97.
                def.Track(new FxTrack
                {
                    sprite = "prop_thumb_hand", size = new Vector2(118, 118), start = .08f, end = .97f,
                    x = C(-62), flipOnRightSide = true,
                    y = K(0f, -40f, .25f, -28f, Ease.OutBack, .36f, -12f, Ease.OutQuad,
                        .44f, -28f, Ease.InQuad, .52f, -12f, Ease.OutQuad, .60f, -28f, Ease.InQuad),
                    scale = K(.08f, 0f, .22f, 1.15f, Ease.OutBack, .30f, 1f, .88f, 1f, .97f, 0f, Ease.InBack),
                    rotation = K(.08f, 25f, .30f, -8f, Ease.OutBack, .50f, 0f),
                });
                // Track order matters for followTrack: in this definition the backplate is track
                // 0, the emoji is track 1 and the hand is track 2. The six sparkles come out as a
                // single burst at .3.
                def.Emit(new FxEmitter { sprite = "p_sparkle", start = .3f, burst = 6,
                    followTrack = 1, followOffset = new Vector2(10, 60), spawnRadius = new Vector2(10, 10),
                    speed = new Vector2(40, 120), lifetime = new Vector2(.4f, .7f), size = new Vector2(18, 30),
                    colorA = Gold, colorB = Color.white });
            }
            {
                // Facepalm runs 3 s and slows the emoji's frame rate to 0.75. Its rotation stays
                // at 0 until .50, shakes through 5, -5, 4 and -3 degrees, and settles to 0 at .95.
                var (def, emoji) = Emote(map, EmoteId.Facepalm, duration: 3f);
                emoji.frameRate = .75f;
                emoji.rotation = K(0f, 0f, .50f, 0f, .55f, 5f, .65f, -5f, .75f, 4f, .85f, -3f, .95f, 0f);
                // One sweat drop bursts at .45, and more follow at rate 1.5 until .8. The angle
                // range of -95 to -85 is centred on -90.
                def.Emit(new FxEmitter { sprite = "p_sweat", start = .45f, burst = 1, rate = 1.5f,
                    end = .8f, origin = new Vector2(62, 52), angle = new Vector2(-95f, -85f),
                    speed = new Vector2(10, 30), gravity = -120f, lifetime = new Vector2(.9f, 1.1f),
                    size = new Vector2(26, 30), endScale = 1f });
            }
            {
                var (def, emoji) = Emote(map, EmoteId.Surprised);
                // Hop: y holds 0 until .10, jumps to 26 at .20 and lands at .32, then makes a
                // smaller bounce to 6 that lands at .44.
                emoji.y = K(0f, 0f, .10f, 0f, .20f, 26f, Ease.OutQuad, .32f, 0f, Ease.InQuad,
                    .38f, 6f, Ease.OutQuad, .44f, 0f, Ease.InQuad);
                // Squash and stretch run opposite on the two axes. At .10 y is 0.82 while x is
                // 1.14; at .20 y is 1.16 while x is 0.9. Both return to 1 by .40.
                emoji.stretchY = K(0f, 1f, .10f, .82f, .20f, 1.16f, Ease.OutQuad, .32f, .86f, .40f, 1f, Ease.OutBack);
                emoji.stretchX = K(0f, 1f, .10f, 1.14f, .20f, .9f, Ease.OutQuad, .32f, 1.1f, .40f, 1f, Ease.OutBack);
                // Two exclamation props as (x, y, rotation, delay) tuples, one on each side of the
                // emoji, appearing at .16 and .22.
                foreach (var beat in new[] { (64f, 78f, -16f, .16f), (-58f, 86f, 18f, .22f) })
                {
                    var (x, y, rot, delay) = beat;
                    // Scale is keyed relative to delay. For delay .16 it is 0 at .16, 1.25 at .24
                    // and 1 at .30, holds until .86, then reaches 0 at .92, which matches the
                    // track's end.
                    def.Track(new FxTrack
                    {
                        sprite = "prop_exclaim", size = new Vector2(54, 54), start = delay, end = .92f,
                        x = C(x), y = C(y), rotation = C(rot).Wobble(6f, 4f),
                        scale = K(delay, 0f, delay + .08f, 1.25f, Ease.OutBack, delay + .14f, 1f, .86f, 1f, .92f, 0f),
                    });
                }
                def.Emit(new FxEmitter { sprite = "p_sparkle", start = .2f, burst = 8, spawnRadius = new Vector2(30, 30),
                    origin = new Vector2(0, 40), speed = new Vector2(80, 200), lifetime = new Vector2(.3f, .55f),
                    size = new Vector2(16, 26), colorA = Color.white, colorB = Gold });
            }
            {
                // Celebrate shares one palette array between the confetti and the streamers, while
                // the stars use Gold and white instead.
                var (def, emoji) = Emote(map, EmoteId.Celebrate, duration: 3f);
                emoji.rotation = C(0).Wobble(6f, 1.6f);
                emoji.y = C(0).Wobble(5f, 3.2f);
                var paints = new[] { new Color(1f, .30f, .50f), new Color(1f, .85f, .20f), new Color(.30f, .80f, 1f),
                    new Color(.50f, 1f, .45f), new Color(.80f, .50f, 1f) };
                // 34 confetti pieces burst once at .1 across angles 35–145, with drag and spin;
                // the streamers follow at .12 and the stars at .14.
                def.Emit(new FxEmitter { sprite = "p_confetti", start = .1f, burst = 34,
                    origin = new Vector2(0, 40), spawnRadius = new Vector2(20, 10),
                    angle = new Vector2(35f, 145f), speed = new Vector2(260, 520), gravity = -760f,
                    drag = 1.2f, lifetime = new Vector2(1.1f, 1.7f), size = new Vector2(14, 22),
                    endScale = 1f, spin = new Vector2(200, 600), palette = paints });
                def.Emit(new FxEmitter { sprite = "p_streamer", start = .12f, burst = 5,
                    origin = new Vector2(0, 40), angle = new Vector2(50f, 130f), speed = new Vector2(200, 380),
                    gravity = -520f, drag = 1.4f, lifetime = new Vector2(1f, 1.4f), size = new Vector2(40, 54),
                    endScale = 1f, spin = new Vector2(60, 180), palette = paints });
                def.Emit(new FxEmitter { sprite = "p_star", start = .14f, burst = 6,
                    origin = new Vector2(0, 30), spawnRadius = new Vector2(50, 30), speed = new Vector2(40, 100),
                    lifetime = new Vector2(.5f, .9f), size = new Vector2(16, 26), colorA = Gold, colorB = Color.white,
                    spin = new Vector2(90, 200) });
            }
            {
                var (def, emoji) = Emote(map, EmoteId.Sad, duration: 3f);
                // Sad sinks the emoji to y -8 and tilts it 7 degrees by .3, then holds that pose.
                // The rain cloud sits at y 104 and x 6, and the raindrops spawn at (6, 82), just
                // under it.
                emoji.y = K(0f, 0f, .3f, -8f, Ease.OutQuad, .85f, -8f);
                emoji.rotation = K(0f, 0f, .3f, 7f, Ease.OutQuad);
                def.Track(new FxTrack
                {
                    sprite = "prop_rain_cloud", size = new Vector2(118, 80), start = .12f, end = .95f,
                    y = C(104).Wobble(3f, .8f), x = C(6).Wobble(4f, .5f),
                    alpha = K(.12f, 0f, .2f, 1f, .88f, 1f, .95f, 0f),
                });
                // Drops fall in a narrow band of -92 to -88 degrees from .2 to .85, spread by a
                // spawnRadius of 38 by 2, with a short fadeIn.
                def.Emit(new FxEmitter { sprite = "p_raindrop", start = .2f, end = .85f, rate = 16f,
                    origin = new Vector2(6, 82), spawnRadius = new Vector2(38, 2),
                    angle = new Vector2(-92f, -88f), speed = new Vector2(170, 230), gravity = -300f,
                    lifetime = new Vector2(.35f, .5f), size = new Vector2(12, 16), endScale = 1f,
                    colorA = new Color(.7f, .85f, 1f), colorB = Color.white, fadeIn = .02f });
            }
            {
                var (def, emoji) = Emote(map, EmoteId.Respect, duration: 2.8f);
                // Respect makes two nods of 6 and then 4 degrees, eased InOutQuad, returning to 0
                // by .95.
                emoji.rotation = K(0f, 0f, .25f, 6f, Ease.InOutQuad, .50f, 0f, Ease.InOutQuad,
                    .75f, 4f, Ease.InOutQuad, .95f, 0f);
                // A gold ring grows from 0.7 to 1.6 between .30 and .65 while its alpha falls from
                // 0.7 to 0, and sparkles burst at .32 from y 74.
                def.Track(new FxTrack
                {
                    sprite = "p_ring", size = new Vector2(180, 180), start = .30f, end = .65f,
                    scale = K(.30f, .7f, .65f, 1.6f, Ease.OutCubic), alpha = K(.30f, .7f, .65f, 0f),
                    tint = Gold,
                });
                def.Emit(new FxEmitter { sprite = "p_sparkle", start = .32f, burst = 7,
                    origin = new Vector2(0, 74), spawnRadius = new Vector2(40, 16), speed = new Vector2(20, 70),
                    lifetime = new Vector2(.5f, .9f), size = new Vector2(16, 26), colorA = Gold, colorB = Color.white });
            }

            {
                // Power Shot layers gold burst lines, two expanding rings staggered by .12 (gold,
                // then ember), and the emblem popping in with a turn from -20 degrees. A single
                // burst of 26 sparks at .06 uses alignToVelocity.
                var def = Def(map, PowerShot, "Power Shot", FxKind.Ability, 2f, "power_emblem");
                def.Track(new FxTrack
                {
                    sprite = "burst_lines", size = new Vector2(420, 420),
                    scale = K(0f, .35f, .4f, 1.2f, Ease.OutCubic), rotation = K(0f, 0f, 1f, 35f),
                    alpha = K(0f, 0f, .08f, .95f, .45f, 0f), tint = Gold, absoluteRotation = true,
                });
                def.Track(new FxTrack
                {
                    sprite = "p_ring", size = new Vector2(150, 150), end = .45f,
                    scale = K(0f, .5f, .45f, 2.6f, Ease.OutCubic), alpha = K(0f, 1f, .45f, 0f), tint = Gold,
                });
                def.Track(new FxTrack
                {
                    sprite = "p_ring", size = new Vector2(150, 150), start = .12f, end = .6f,
                    scale = K(.12f, .5f, .6f, 2.2f, Ease.OutCubic), alpha = K(.12f, .9f, .6f, 0f), tint = Ember,
                });
                def.Track(new FxTrack
                {
                    sprite = "power_emblem", size = new Vector2(150, 150),
                    scale = K(0f, 0f, .14f, 1.3f, Ease.OutBack, .24f, 1f, .82f, 1f, 1f, 0f, Ease.InBack),
                    rotation = K(0f, -20f, .2f, 0f, Ease.OutBack),
                });
                def.Emit(new FxEmitter { sprite = "p_spark", start = .06f, burst = 26,
                    speed = new Vector2(320, 640), drag = 2.4f, lifetime = new Vector2(.35f, .6f),
                    size = new Vector2(16, 26), alignToVelocity = true, colorA = Gold, colorB = Color.white, endScale = .5f });
            }
            {
                var def = Def(map, PrecisionAim, "Precision Aim", FxKind.Ability, 2.2f, "reticle_inner");
                // The outer reticle starts at 2.3 scale and closes to 1 by .35 while turning -120
                // degrees, holds until .85, then grows to 1.3 as it fades.
                def.Track(new FxTrack
                {
                    sprite = "reticle_outer", size = new Vector2(190, 190),
                    scale = K(0f, 2.3f, .35f, 1f, Ease.OutCubic, .85f, 1f, 1f, 1.3f),
                    rotation = K(0f, 0f, .35f, -120f, Ease.OutCubic, 1f, -160f),
                    alpha = K(0f, 0f, .12f, 1f, .85f, 1f, 1f, 0f), absoluteRotation = true,
                });
                // The inner reticle pops in at .28, overshooting to 1.15 by .40, and shrinks to
                // 0.6 over the last .15.
                def.Track(new FxTrack
                {
                    sprite = "reticle_inner", size = new Vector2(150, 150), start = .28f,
                    scale = K(.28f, 0f, .40f, 1.15f, Ease.OutBack, .48f, 1f, .85f, 1f, 1f, .6f),
                    alpha = K(.28f, 1f, .85f, 1f, 1f, 0f),
                });
                // A cyan glow flashes over .34–.60, and 12 sparks burst at .36 inside that window.
                def.Track(new FxTrack
                {
                    sprite = "p_glow", size = new Vector2(220, 220), start = .34f, end = .6f,
                    scale = K(.34f, .4f, .6f, 1.4f, Ease.OutCubic), alpha = K(.34f, .9f, .6f, 0f), tint = Cyan,
                });
                def.Emit(new FxEmitter { sprite = "p_spark", start = .36f, burst = 12,
                    speed = new Vector2(200, 380), drag = 3f, lifetime = new Vector2(.25f, .45f),
                    size = new Vector2(12, 18), alignToVelocity = true, colorA = Cyan, colorB = Color.white });
            }
            {
                // Spin Control turns its swirl 960 degrees over the whole effect with OutCubic. A
                // mint ring expands over .10–.50, and sparkles stream from .15 to .75 at rate 18.
                var def = Def(map, SpinControl, "Spin Control", FxKind.Ability, 2f, "swirl");
                def.Track(new FxTrack
                {
                    sprite = "swirl", size = new Vector2(180, 180),
                    scale = K(0f, 0f, .16f, 1.15f, Ease.OutBack, .26f, 1f, .8f, 1f, 1f, 0f, Ease.InBack),
                    rotation = K(0f, 0f, 1f, 960f, Ease.OutCubic), absoluteRotation = true,
                });
                def.Track(new FxTrack
                {
                    sprite = "p_ring", size = new Vector2(150, 150), start = .1f, end = .5f,
                    scale = K(.10f, .6f, .5f, 2.0f, Ease.OutCubic), alpha = K(.10f, .8f, .5f, 0f), tint = Mint,
                });
                def.Emit(new FxEmitter { sprite = "p_sparkle", start = .15f, end = .75f, rate = 18f,
                    spawnRadius = new Vector2(70, 70), angle = new Vector2(80f, 100f), speed = new Vector2(20, 60),
                    lifetime = new Vector2(.35f, .6f), size = new Vector2(14, 22), colorA = Mint, colorB = Color.white });
            }
            {
                var def = Def(map, ThunderStrike, "Thunder Breaker", FxKind.Ability, 2.6f, "thunder_emblem");
                // Bounds of 300 by 420. The storm cloud settles from y 60 to y 24, the bolts sit
                // at y -140, and the sparks start from y -290.
                def.bounds = new Vector2(300, 420);
                def.Track(new FxTrack
                {
                    sprite = "storm_cloud", size = new Vector2(300, 150), x = C(-80), y = K(0f, 60f, .15f, 24f, Ease.OutCubic),
                    alpha = K(0f, 0f, .14f, 1f, .82f, 1f, 1f, 0f), scale = K(0f, .8f, .15f, 1f, Ease.OutBack),
                });
                // Four strikes as (sprite, start, end, x) tuples. bolt_a is used again for the
                // last one, and every x offset is negative: -100, -50, -140 and -70.
                foreach (var bolt in new[] { ("bolt_a", .16f, .27f, -100f), ("bolt_b", .30f, .40f, -50f),
                    ("bolt_c", .44f, .54f, -140f), ("bolt_a", .60f, .68f, -70f) })
                {
                    var (sprite, start, end, x) = bolt;
                    // Each bolt flickers: alpha 1 at start, a dip to 0.35 at start + .02, back to
                    // 1 at start + .04, then a fade to 0 at end. For bolt_b that is 1 at .30, 0.35
                    // at .32, 1 at .34 and 0 at .40.
                    def.Track(new FxTrack
                    {
                        sprite = sprite, size = new Vector2(78, 312), start = start, end = end,
                        x = C(x), y = C(-140), alpha = K(start, 1f, start + .02f, .35f, start + .04f, 1f, end, 0f),
                        absoluteRotation = true,
                    });
                }
                // A cyan glow flashes over .16–.30, the same window as the first bolt.
                def.Track(new FxTrack
                {
                    sprite = "p_glow", size = new Vector2(380, 380), start = .16f, end = .30f,
                    y = C(-120), alpha = K(.16f, .55f, .3f, 0f), tint = Cyan,
                });
                // The emblem pops in at .12 at (-30, -30) and rocks with a Wobble on a constant
                // rotation.
                def.Track(new FxTrack
                {
                    sprite = "thunder_emblem", size = new Vector2(120, 120), start = .12f,
                    y = C(-30), x = C(-30),
                    scale = K(.12f, 0f, .24f, 1.25f, Ease.OutBack, .32f, 1f, .84f, 1f, 1f, 0f, Ease.InBack),
                    rotation = C(0).Wobble(4f, 9f),
                });
                // Sparks spray at rate 40 from .17 to .70, spanning the bolts from just after the
                // first starts at .16 to just after the last ends at .68.
                def.Emit(new FxEmitter { sprite = "p_spark", start = .17f, end = .7f, rate = 40f,
                    origin = new Vector2(-90, -290), spawnRadius = new Vector2(50, 6), angle = new Vector2(20f, 160f),
                    speed = new Vector2(200, 420), gravity = -500f, lifetime = new Vector2(.25f, .45f),
                    size = new Vector2(10, 16), alignToVelocity = true, colorA = Cyan, colorB = Color.white });
            }
            {
                var def = Def(map, TimeFreeze, "Time Freeze", FxKind.Ability, 2.6f, "clock_face");
                // Time Freeze turns its two gears in opposite directions, 200 and -320 degrees.
                // The clock face and both hands share the default Pop, so all three scale in step.
                def.Track(new FxTrack
                {
                    sprite = "gear_large", size = new Vector2(120, 120), x = C(62), y = C(-48),
                    scale = Pop(1.05f, .14f, .22f, .86f),
                    rotation = K(0f, 0f, 1f, 200f), absoluteRotation = true, alpha = C(.95f),
                });
                def.Track(new FxTrack
                {
                    sprite = "gear_small", size = new Vector2(76, 76), x = C(-56), y = C(58),
                    scale = Pop(1.05f, .16f, .24f, .86f),
                    rotation = K(0f, 0f, 1f, -320f), absoluteRotation = true,
                });
                def.Track(new FxTrack { sprite = "clock_face", size = new Vector2(168, 168),
                    scale = Pop() });
                // The hands spin backwards until .75: the long hand makes four full turns (-1440)
                // and the short hand one (-360), a 4 to 1 ratio, then both stop.
                def.Track(new FxTrack { sprite = "clock_hand_long", size = new Vector2(168, 168),
                    scale = Pop(), rotation = K(0f, 0f, .75f, -1440f, Ease.OutCubic), absoluteRotation = true });
                def.Track(new FxTrack { sprite = "clock_hand_short", size = new Vector2(168, 168),
                    scale = Pop(), rotation = K(0f, 0f, .75f, -360f, Ease.OutCubic), absoluteRotation = true });
                // Three cyan rings start at .20, .38 and .56. Each lives .32, scaling from 0.9 to
                // 2.1 as it fades, so the last ends at .88.
                foreach (float delay in new[] { .20f, .38f, .56f })
                {
                    def.Track(new FxTrack
                    {
                        sprite = "p_ring", size = new Vector2(170, 170), start = delay, end = delay + .32f,
                        scale = K(delay, .9f, delay + .32f, 2.1f, Ease.OutCubic),
                        alpha = K(delay, .7f, delay + .32f, 0f), tint = Cyan,
                    });
                }
                // A sparkle burst at .7 lands near the end of the hand spin.
                def.Emit(new FxEmitter { sprite = "p_sparkle", start = .7f, burst = 8,
                    spawnRadius = new Vector2(60, 60), speed = new Vector2(10, 40), lifetime = new Vector2(.4f, .7f),
                    size = new Vector2(14, 22), colorA = Cyan, colorB = Color.white });
            }
            {
                // Dragon's Wrath flight is anchored to the top band with 520 by 260 bounds.
                var def = Def(map, DragonFlight, "Dragon's Wrath", FxKind.Ability, 3.2f, "dragon_emblem");
                def.anchor = FxAnchor.TopBand;
                def.bounds = new Vector2(520, 260);
                // The animated dragon's x goes from 1180 to 260 at .40, to -120 at .62, and to
                // -1220 at the end, crossing the band. Its y and rotation sway with Wobble layered
                // on keyed curves.
                def.Track(new FxTrack
                {
                    sprite = "dragon_flight", animate = true, size = new Vector2(540, 270), flipOnRightSide = true,
                    x = K(0f, 1180f, .40f, 260f, Ease.OutQuad, .62f, -120f, 1f, -1220f, Ease.InQuad),
                    y = K(0f, 30f, .45f, -14f, Ease.InOutQuad, 1f, 40f, Ease.InOutQuad).Wobble(10f, .9f),
                    rotation = K(0f, 4f, .45f, -5f, Ease.InOutQuad, 1f, 6f).Wobble(2f, .9f),
                });
                // All three emitters use followTrack 0, the dragon track, each with its own
                // followOffset. The flames sit at (-190, -6) from .34 to .62, the smoke at (-230,
                // -60) from .40 to .66, and the embers at (150, 0) from 0 to .95.
                def.Emit(new FxEmitter { sprite = "p_flame", start = .34f, end = .62f, rate = 70f, followTrack = 0,
                    followOffset = new Vector2(-190, -6), spawnRadius = new Vector2(6, 6), angle = new Vector2(196f, 236f),
                    speed = new Vector2(320, 560), drag = 1.6f, lifetime = new Vector2(.38f, .62f), size = new Vector2(46, 70),
                    endScale = 2.1f, spin = new Vector2(40, 160), colorA = Color.white, colorB = new Color(1f, .8f, .6f),
                    fadeIn = .03f });
                def.Emit(new FxEmitter { sprite = "p_smoke", start = .4f, end = .66f, rate = 14f, followTrack = 0,
                    followOffset = new Vector2(-230, -60), spawnRadius = new Vector2(30, 20), angle = new Vector2(60f, 120f),
                    speed = new Vector2(20, 60), lifetime = new Vector2(.6f, .9f), size = new Vector2(60, 90), endScale = 1.8f,
                    colorA = new Color(1f, 1f, 1f, .5f), colorB = new Color(1f, 1f, 1f, .3f) });
                def.Emit(new FxEmitter { sprite = "p_glow", start = 0f, end = .95f, rate = 34f, followTrack = 0,
                    followOffset = new Vector2(150, 0), spawnRadius = new Vector2(60, 20), angle = new Vector2(-120f, -60f),
                    speed = new Vector2(10, 50), gravity = -60f, lifetime = new Vector2(.4f, .8f), size = new Vector2(8, 16),
                    colorA = Ember, colorB = new Color(1f, .85f, .4f) });
            }
            {
                // The second Dragon's Wrath effect has the same name and icon. ForAbility returns
                // it after the flight effect for the same ability id.
                var mark = Def(map, DragonMark, "Dragon's Wrath", FxKind.Ability, 2.2f, "dragon_emblem");
                mark.Track(new FxTrack
                {
                    sprite = "p_glow", size = new Vector2(240, 240),
                    scale = K(0f, .3f, .2f, 1.1f, Ease.OutCubic, 1f, .9f),
                    alpha = K(0f, 0f, .1f, .9f, .8f, .6f, 1f, 0f), tint = Ember,
                });
                mark.Track(new FxTrack
                {
                    sprite = "dragon_emblem", size = new Vector2(150, 150),
                    scale = K(0f, 0f, .14f, 1.25f, Ease.OutBack, .24f, 1f, .84f, 1f, 1f, 0f, Ease.InBack),
                    rotation = C(0).Wobble(3f, 2f),
                });
                mark.Emit(new FxEmitter { sprite = "p_flame", start = .08f, end = .7f, rate = 26f,
                    spawnRadius = new Vector2(64, 10), origin = new Vector2(0, -58), angle = new Vector2(80f, 100f),
                    speed = new Vector2(60, 140), lifetime = new Vector2(.4f, .7f), size = new Vector2(30, 48),
                    endScale = .2f, colorA = Color.white, colorB = new Color(1f, .8f, .6f) });
            }
            {
                // Black Hole: a lens expands and fades by .45, and two accretion rings spin
                // opposite ways, -900 degrees and 40 to 700. The second ring is tinted violet at
                // 0.6 alpha, and a small disk pops in at the centre.
                var hole = Def(map, BlackHole, "Black Hole", FxKind.Ability, 2.4f, "space_emblem");
                hole.Track(new FxTrack { sprite = "bh_lens", size = new Vector2(220, 220), end = .45f,
                    scale = K(0f, .2f, .45f, 1.8f, Ease.OutCubic), alpha = K(0f, .9f, .45f, 0f) });
                hole.Track(new FxTrack
                {
                    sprite = "bh_accretion", size = new Vector2(230, 230),
                    scale = K(0f, 0f, .16f, 1.05f, Ease.OutBack, .24f, 1f, .8f, 1f, 1f, 0f, Ease.InBack),
                    rotation = K(0f, 0f, 1f, -900f), absoluteRotation = true,
                });
                hole.Track(new FxTrack
                {
                    sprite = "bh_accretion", size = new Vector2(160, 160),
                    scale = K(0f, 0f, .2f, 1f, Ease.OutBack, .8f, 1f, 1f, 0f, Ease.InBack),
                    rotation = K(0f, 40f, 1f, 700f), alpha = C(.6f), tint = Violet,
                    absoluteRotation = true,
                });
                hole.Track(new FxTrack
                {
                    sprite = "bh_disk", size = new Vector2(96, 96),
                    scale = K(0f, 0f, .18f, 1.1f, Ease.OutBack, .26f, 1f, .82f, 1f, 1f, 0f, Ease.InBack),
                });
                // A closing glow starts at .86. Its alpha rises to 0.9 at .92 and falls to 0 at
                // the end, while its scale shrinks from 1.2 to 0.1 with InCubic.
                hole.Track(new FxTrack
                {
                    sprite = "p_glow", size = new Vector2(220, 220), start = .86f,
                    scale = K(.86f, 1.2f, 1f, .10f, Ease.InCubic),
                    alpha = K(.86f, 0f, .92f, .9f, 1f, 0f), tint = Violet,
                });
                hole.Emit(new FxEmitter { sprite = "p_sparkle", start = .1f, end = .8f, rate = 30f,
                    spawnRadius = new Vector2(120, 120), speed = new Vector2(20, 60), lifetime = new Vector2(.4f, .7f),
                    size = new Vector2(12, 20), endScale = .2f, colorA = Cyan, colorB = Violet });
            }
            {
                // Poison Trail, Desert Drift, Smoke Bomb and Anchor Drop each open with the same
                // ring curve: scale 0.4 to 1.9, fading out by .5. They differ in tint, starting
                // alpha and what follows, and each keeps its color in a block-local variable.
                var trail = Def(map, PoisonTrail, "Poison Trail", FxKind.Ability, 1.8f, "p_rune");
                var poison = new Color(.4f, 1f, .4f);
                trail.Track(new FxTrack { sprite = "p_ring", size = new Vector2(170, 170), end = .5f,
                    scale = K(0f, .4f, .5f, 1.9f, Ease.OutCubic), alpha = K(0f, .9f, .5f, 0f), tint = poison });
                trail.Track(new FxTrack
                {
                    sprite = "p_rune", size = new Vector2(150, 150), scale = Pop(1.1f, .16f, .26f, .8f),
                    rotation = K(0f, 0f, 1f, 220f), alpha = C(.95f), tint = poison,
                });
                // A star flashes from .1 to .5, peaking at 1.2 scale at .25.
                trail.Track(new FxTrack
                {
                    sprite = "p_star", size = new Vector2(70, 70), start = .1f, end = .5f,
                    scale = K(.1f, 0f, .25f, 1.2f, Ease.OutBack, .5f, 0f), tint = new Color(.85f, 1f, .8f),
                });
                trail.Emit(new FxEmitter { sprite = "p_glow", start = .05f, end = .8f, rate = 30f,
                    spawnRadius = new Vector2(70, 30), angle = new Vector2(70f, 110f), speed = new Vector2(30, 90),
                    gravity = -40f, lifetime = new Vector2(.5f, .9f), size = new Vector2(10, 20),
                    colorA = poison, colorB = new Color(.2f, .7f, .3f) });
            }
            {
                // Desert Drift reuses the swirl icon. Its swirl turns -540 degrees, and its smoke
                // emits in a sideways band of 150–210 degrees.
                var drift = Def(map, DesertDrift, "Desert Drift", FxKind.Ability, 1.9f, "swirl");
                var sandy = new Color(.95f, .76f, .45f);
                drift.Track(new FxTrack { sprite = "p_ring", size = new Vector2(170, 170), end = .5f,
                    scale = K(0f, .4f, .5f, 1.9f, Ease.OutCubic), alpha = K(0f, .8f, .5f, 0f), tint = sandy });
                drift.Track(new FxTrack
                {
                    sprite = "swirl", size = new Vector2(160, 160),
                    scale = Pop(1.1f, .16f, .26f, .8f), rotation = K(0f, 0f, 1f, -540f),
                    alpha = C(.9f), tint = sandy,
                });
                drift.Emit(new FxEmitter { sprite = "p_smoke", start = .05f, end = .75f, rate = 22f,
                    spawnRadius = new Vector2(70, 26), angle = new Vector2(150f, 210f), speed = new Vector2(60, 140),
                    lifetime = new Vector2(.5f, .9f), size = new Vector2(50, 80), endScale = 1.8f,
                    colorA = new Color(1f, .88f, .65f, .6f), colorB = new Color(.85f, .65f, .4f, .4f) });
            }
            {
                // Smoke Bomb has only the ring and a smoke emitter covering every angle from 0 to
                // 360, which stops at .6 of its 1.6 s.
                var smoke = Def(map, SmokeBomb, "Smoke Bomb", FxKind.Ability, 1.6f, "swirl");
                var ash = new Color(.7f, .72f, .78f);
                smoke.Track(new FxTrack { sprite = "p_ring", size = new Vector2(170, 170), end = .5f,
                    scale = K(0f, .4f, .5f, 1.9f, Ease.OutCubic), alpha = K(0f, .7f, .5f, 0f), tint = ash });
                smoke.Emit(new FxEmitter { sprite = "p_smoke", start = .05f, end = .6f, rate = 26f,
                    spawnRadius = new Vector2(60, 26), angle = new Vector2(0f, 360f), speed = new Vector2(40, 120),
                    lifetime = new Vector2(.5f, .9f), size = new Vector2(50, 90), endScale = 1.9f,
                    colorA = new Color(.3f, .31f, .34f, .7f), colorB = new Color(.12f, .12f, .14f, .5f) });
            }
            {
                // Anchor Drop, at 1.4 s, has its own local gold, slightly different from the
                // shared Gold field. Its sparks emit only from .02 to .30.
                var anchor = Def(map, AnchorDrop, "Anchor Drop", FxKind.Ability, 1.4f, "swirl");
                var gold = new Color(.95f, .75f, .35f);
                anchor.Track(new FxTrack { sprite = "p_ring", size = new Vector2(170, 170), end = .5f,
                    scale = K(0f, .4f, .5f, 1.9f, Ease.OutCubic), alpha = K(0f, .8f, .5f, 0f), tint = gold });
                anchor.Emit(new FxEmitter { sprite = "p_spark", start = .02f, end = .3f, rate = 30f,
                    spawnRadius = new Vector2(30, 30), angle = new Vector2(0f, 360f), speed = new Vector2(80, 200),
                    lifetime = new Vector2(.3f, .6f), size = new Vector2(10, 18), endScale = .4f,
                    colorA = new Color(1f, .85f, .45f, .9f), colorB = new Color(.85f, .6f, .25f, .6f) });
            }
            {
                // The shield and seal effects are FxKind.Item. Raising the shield shows a cyan
                // ring, then the hexagon pops to 1.12 with an alpha Wobble around 0.92, and
                // sparkles burst at .18.
                var shield = Def(map, ShieldRaised, "Ability Shield", FxKind.Item, 1.8f, "shield_hex");
                shield.Track(new FxTrack { sprite = "p_ring", size = new Vector2(160, 160), end = .5f,
                    scale = K(0f, .5f, .5f, 2f, Ease.OutCubic), alpha = K(0f, .9f, .5f, 0f), tint = Cyan });
                shield.Track(new FxTrack
                {
                    sprite = "shield_hex", size = new Vector2(150, 150),
                    scale = Pop(1.12f, .16f, .26f, .8f), alpha = C(.92f).Wobble(.08f, 3f),
                });
                shield.Emit(new FxEmitter { sprite = "p_sparkle", start = .18f, burst = 8,
                    spawnRadius = new Vector2(70, 70), speed = new Vector2(10, 40), lifetime = new Vector2(.4f, .7f),
                    size = new Vector2(14, 22), colorA = Cyan, colorB = Color.white });
            }
            {
                // Blocked: the hexagon overshoots from 0.6 to 1.15, then swells to 1.25 as its
                // track ends at .36. The crack track starts at .28, so the two overlap, and 18
                // shards burst at .34, just before the hexagon disappears.
                var block = Def(map, ShieldBlocked, "Shield blocked it", FxKind.Item, 1.8f, "shield_hex");
                block.Track(new FxTrack
                {
                    sprite = "shield_hex", size = new Vector2(150, 150), end = .36f,
                    scale = K(0f, .6f, .12f, 1.15f, Ease.OutBack, .3f, 1.05f, .36f, 1.25f),
                });
                block.Track(new FxTrack
                {
                    sprite = "crack", size = new Vector2(170, 170), start = .28f, end = .6f,
                    scale = K(.28f, .6f, .36f, 1.1f, Ease.OutBack), alpha = K(.28f, 1f, .6f, 0f),
                    tint = new Color(.8f, .95f, 1f),
                });
                block.Emit(new FxEmitter { sprite = "shard", start = .34f, burst = 18,
                    spawnRadius = new Vector2(40, 40), speed = new Vector2(180, 380), gravity = -600f,
                    drag = .8f, lifetime = new Vector2(.6f, .9f), size = new Vector2(18, 30), endScale = .8f,
                    spin = new Vector2(200, 600) });
            }
            {
                // Ability Breaker flashes a warm glow that fades by .4. The crack pops in with a
                // turn from -12 degrees and holds until .82, and 16 shards burst at .08.
                var broken = Def(map, AbilityBroken, "Ability Breaker", FxKind.Item, 1.8f, "crack");
                broken.Track(new FxTrack { sprite = "p_glow", size = new Vector2(260, 260), end = .4f,
                    scale = K(0f, .4f, .4f, 1.3f, Ease.OutCubic), alpha = K(0f, .8f, .4f, 0f),
                    tint = new Color(1f, .4f, .3f) });
                broken.Track(new FxTrack
                {
                    sprite = "crack", size = new Vector2(176, 176),
                    scale = K(0f, .3f, .12f, 1.1f, Ease.OutBack, .2f, 1f, .82f, 1f, 1f, .9f),
                    alpha = K(0f, 1f, .82f, 1f, 1f, 0f),
                    rotation = K(0f, -12f, .12f, 0f, Ease.OutBack),
                });
                broken.Emit(new FxEmitter { sprite = "shard", start = .08f, burst = 16,
                    spawnRadius = new Vector2(20, 20), speed = new Vector2(220, 420), gravity = -620f,
                    drag = .6f, lifetime = new Vector2(.6f, .9f), size = new Vector2(16, 28), endScale = .8f,
                    spin = new Vector2(200, 600), colorA = new Color(1f, .85f, .8f), colorB = Color.white });
            }
            {
                // Sealing Curse: tinted smoke turns slowly behind a seal sigil, which shrinks from
                // 1.9 to about 0.92 by .32 while unwinding from -160 degrees.
                var curse = Def(map, Cursed, "Sealing Curse", FxKind.Item, 2.4f, "seal_sigil");
                curse.Track(new FxTrack
                {
                    sprite = "p_smoke", size = new Vector2(260, 260),
                    scale = K(0f, .5f, .4f, 1.2f, Ease.OutCubic),
                    alpha = K(0f, 0f, .2f, .55f, .8f, .4f, 1f, 0f),
                    tint = new Color(.55f, .25f, .9f), rotation = K(0f, 0f, 1f, 40f),
                });
                curse.Track(new FxTrack
                {
                    sprite = "seal_sigil", size = new Vector2(180, 180),
                    scale = K(0f, 1.9f, .32f, .92f, Ease.OutCubic, .38f, 1.04f, Ease.OutQuad,
                        .44f, 1f, .84f, 1f, 1f, 0f, Ease.InBack),
                    rotation = K(0f, -160f, .32f, 0f, Ease.OutCubic, 1f, 20f),
                    alpha = K(0f, 0f, .2f, 1f, .9f, 1f, 1f, 0f), absoluteRotation = true,
                });
                // Two chains slide in from x 160 and x -160, crossed at +26 and -26 degrees. The
                // second starts .04 after the first, and both fade out by .92.
                curse.Track(new FxTrack { sprite = "chain", size = new Vector2(230, 58),
                    start = .34f, end = .92f, x = K(.34f, 160f, .44f, 0f, Ease.OutBack),
                    rotation = C(26f), scale = K(.34f, 1f, .84f, 1f, .92f, .6f),
                    alpha = K(.34f, 0f, .40f, 1f, .84f, 1f, .92f, 0f) });
                curse.Track(new FxTrack { sprite = "chain", size = new Vector2(230, 58),
                    start = .38f, end = .92f, x = K(.38f, -160f, .48f, 0f, Ease.OutBack),
                    rotation = C(-26f), scale = K(.38f, 1f, .84f, 1f, .92f, .6f),
                    alpha = K(.38f, 0f, .44f, 1f, .84f, 1f, .92f, 0f) });
                // Ten runes burst at .32, as the sigil lands and just before the first chain
                // starts at .34.
                curse.Emit(new FxEmitter { sprite = "p_rune", start = .32f, burst = 10,
                    spawnRadius = new Vector2(20, 20), speed = new Vector2(80, 180), drag = 2f,
                    lifetime = new Vector2(.6f, 1f), size = new Vector2(20, 30), colorA = Violet,
                    colorB = Color.white, spin = new Vector2(60, 180) });
            }
            {
                // Sealed is the one effect played for both SealStarted and ActivationBlocked: the
                // sigil pops and turns 60 degrees, and five runes burst at .15.
                var hold = Def(map, SealTakesHold, "Sealed", FxKind.Item, 1.4f, "seal_sigil");
                hold.Track(new FxTrack
                {
                    sprite = "seal_sigil", size = new Vector2(120, 120),
                    scale = Pop(1.1f, .15f, .25f, .75f), rotation = K(0f, 0f, 1f, 60f),
                    alpha = C(.9f), absoluteRotation = true,
                });
                hold.Emit(new FxEmitter { sprite = "p_rune", start = .15f, burst = 5,
                    spawnRadius = new Vector2(30, 30), speed = new Vector2(30, 70), lifetime = new Vector2(.5f, .8f),
                    size = new Vector2(16, 24), colorA = Violet });
            }
            {
                // Cooldown Reset spins its arrows 540 degrees by .8, then shows a mint glow over
                // .5–.8 and a sparkle burst at .52.
                var charge = Def(map, CooldownReset, "Cooldown Reset", FxKind.Item, 1.8f, "cooldown_arrows");
                charge.Track(new FxTrack
                {
                    sprite = "cooldown_arrows", size = new Vector2(150, 150),
                    scale = Pop(1.15f, .14f, .24f, .8f), rotation = K(0f, 0f, .8f, 540f, Ease.OutCubic),
                    absoluteRotation = true,
                });
                charge.Track(new FxTrack
                {
                    sprite = "p_glow", size = new Vector2(200, 200), start = .5f, end = .8f,
                    scale = K(.5f, .6f, .8f, 1.3f), alpha = K(.5f, .8f, .8f, 0f), tint = Mint,
                });
                charge.Emit(new FxEmitter { sprite = "p_sparkle", start = .52f, burst = 10,
                    spawnRadius = new Vector2(50, 50), speed = new Vector2(30, 90), lifetime = new Vector2(.4f, .7f),
                    size = new Vector2(14, 24), colorA = Mint, colorB = Color.white });
                // Ability ready is registered in the same block, but it is FxKind.Ability, lasts
                // .9 s and has small 80 by 80 bounds holding a single gold sparkle at x -10.
                var ready = Def(map, AbilityReady, "Ability ready", FxKind.Ability, .9f, "p_sparkle");
                ready.bounds = new Vector2(80, 80);
                ready.Track(new FxTrack
                {
                    sprite = "p_sparkle", size = new Vector2(60, 60), x = C(-10),
                    scale = K(0f, 0f, .3f, 1.2f, Ease.OutBack, 1f, 0f, Ease.InQuad),
                    rotation = K(0f, 0f, 1f, 90f), tint = Gold,
                });
            }
            {
                // Arcane Chalk has no tracks, only two one-shot bursts of runes and sparkles with
                // no start set.
                var chalk = Def(map, ArcaneChalk, "Arcane Chalk", FxKind.Cosmetic, 1.4f, "p_rune");
                chalk.bounds = new Vector2(120, 120);
                chalk.Emit(new FxEmitter { sprite = "p_rune", burst = 7, spawnRadius = new Vector2(40, 30),
                    angle = new Vector2(70f, 110f), speed = new Vector2(30, 80), lifetime = new Vector2(.6f, 1f),
                    size = new Vector2(18, 28), colorA = Violet, colorB = Color.white, spin = new Vector2(30, 120) });
                chalk.Emit(new FxEmitter { sprite = "p_sparkle", burst = 6, spawnRadius = new Vector2(50, 30),
                    speed = new Vector2(10, 40), lifetime = new Vector2(.5f, .9f), size = new Vector2(14, 22),
                    colorA = Violet, colorB = Color.white });
            }

            // The map holds the seven emote entries plus the twenty fixed-id entries.
            return map;
        }
    }
}
