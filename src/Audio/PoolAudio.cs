/*
 * Turns game and ability events into sound. Billiard contacts, pockets, cue strikes, obstacle
 * knocks and fire hits share a small round-robin pool of AudioSources. Ability, character,
 * ship-creak and chain-rattle sounds each get a dedicated source, so the pool cannot cut them off.
 * Awake builds every source and resolves clips from the current AudioLibrary, falling back to
 * generated clips, and OnEnable/OnDisable wire and unwire the game manager, MatchAbilities and
 * several static events in matching pairs. Update fades the ship and chain sounds on unscaled
 * time, and CollisionSoundGate decides per ball contact whether to sound and how loud, keeping
 * history that a rack reset clears.
 */
using System.Collections.Generic;
using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Game.Stage;
using ElteRel.Physics;
using ElteRel.UI.Story;
using UnityEngine;

namespace ElteRel.Audio
{
    /// <summary>
    /// The sound of the pocket, and of abilities.
    ///
    /// Ball hits are *amplitude* modulated — louder where the ball hit hard,
    /// never pitched up by speed.
    /// </summary>
    public class PoolAudio : MonoBehaviour
    {
        /// <summary>
        /// Looked up in Awake when unassigned; if still missing, none of the game events are
        /// subscribed and ball, pocket and cue sounds never fire.
        /// </summary>
        public PoolGameManager game;
        /// <summary>
        /// Taken from the game manager's GameObject when unassigned; without it no ability or
        /// anchor-fall events are heard.
        /// </summary>
        public MatchAbilities abilities;
        /// <summary>
        /// Inspector clips win over library cues; any still missing after Awake get a generated
        /// click.
        /// </summary>
        public AudioClip ballHit, pocketDrop, cueStrike;

        /// <summary>
        /// Overwritten from AudioPrefs in Awake and on every prefs change, so the inspector value
        /// only matters before Awake.
        /// </summary>
        [Range(0, 1)] public float volume = 0.8f;
        [Tooltip("Impact speed (m/s) that plays at full volume.")]
        public float fullVolumeSpeed = 4f;

        public static float SavedVolume(float fallback) => AudioPrefs.EffectsVolume;
        public static void SaveVolume(float value) => AudioPrefs.EffectsVolume = value;
        /// <summary>
        /// Size of the round-robin pool; Awake uses at least one, so the modulo in Play never
        /// divides by zero.
        /// </summary>
        [Range(1, 32)] public int voices = 8;
        /// <summary>
        /// Blocks every play path and drives the ship and chain volumes to zero, though those
        /// sources keep running silently.
        /// </summary>
        public bool muted;

        /// <summary>The last ability sound played, for the test artifact.</summary>
        public string LastAbilitySound { get; private set; } = "";
        /// <summary>
        /// Labels of character cues, creaks and rattles in play order, trimmed to the newest 64 by
        /// dropping the oldest.
        /// </summary>
        public readonly List<string> CharacterSounds = new();
        public CollisionSoundGate gate = new CollisionSoundGate();
        /// <summary>
        /// Round-robin voices for billiard sounds; next is the index Play uses and then advances.
        /// </summary>
        AudioSource[] sources;
        AudioSource abilitySource, characterSource;
        /// <summary>
        /// Keys of ability activations already sounded (rack:shot:kind:player:id), so a repeated
        /// event for the same activation plays once.
        /// </summary>
        readonly HashSet<string> abilityPlays = new HashSet<string>();
        AudioSource shipSource, chainSource;
        /// <summary>
        /// Fade multipliers in 0..1 that ApplyCaptainVolumes folds into the source volumes.
        /// </summary>
        float shipGain, chainGain;
        /// <summary>
        /// Unscaled time at which the chain starts fading; negative means no fade is scheduled.
        /// </summary>
        float chainFadeAt = -1f;
        PirateShipEvent ship;
        /// <summary>
        /// The anchor whose fall started the current rattle; land and end events for other anchors
        /// are ignored.
        /// </summary>
        AnchorDrop chainFor;
        Coroutine pendingBubble;
        /// <summary>
        /// How long a character theme is held after a kunai hit, tree growth or duel start.
        /// </summary>
        public const float ThemeExcerptSeconds = 9f;
        /// <summary>
        /// fireImpact comes only from the library; the chime and thud are always generated.
        /// </summary>
        AudioClip fireImpact, resumeChime, blockedThud;
        float fireImpactLevel = 1f;
        FireField fire;
        /// <summary>
        /// creakedSailing holds the Sailings count already creaked for, -1 for none, so each
        /// sailing creaks once.
        /// </summary>
        int next, creakedSailing = -1;
        float lastFireImpact = -1f;

        public int ShipCreakStarts { get; private set; }
        public int ChainRattleStarts { get; private set; }
        public bool ShipCreakPlaying => shipSource && shipSource.isPlaying;
        public bool ChainRattlePlaying => chainSource && chainSource.isPlaying;
        public float ShipCreakVolume => shipSource ? shipSource.volume : 0f;
        public float ChainRattleVolume => chainSource ? chainSource.volume : 0f;
        float lastObstacleKnock = -1f;
        /// <summary>
        /// Per-clip gains taken from library cue volumes; they stay 1 for inspector or generated
        /// clips.
        /// </summary>
        float ballLevel = 1f, cueLevel = 1f, pocketLevel = 1f;

        public int CueStrikesPlayed { get; private set; }
        public int BallHitsPlayed { get; private set; }
        public int CollisionsSkipped { get; private set; }

        /// <summary>One-shots sounded (not billiard hits).</summary>
        public int OneShotsPlayed { get; private set; }

        public int AbilitySoundsPlayed { get; private set; }
        public int FireImpactsPlayed { get; private set; }
        public int ResumeChimesPlayed { get; private set; }
        public int BlockedSoundsPlayed { get; private set; }

        /// <summary>
        /// Sources are built before clips are resolved. Dedicated sources get priority 64 (ship
        /// 96), more important than the pool voices at Unity's default 128, so they are the last to
        /// be stolen when voices run out.
        /// </summary>
        void Awake()
        {
            if (!game) game = FindAnyObjectByType<PoolGameManager>();
            if (!abilities && game) abilities = game.GetComponent<MatchAbilities>();
            volume = AudioPrefs.EffectsVolume;
            sources = new AudioSource[Mathf.Max(1, voices)];
            for (int i = 0; i < sources.Length; i++) sources[i] = NewSource();
            abilitySource = NewSource();
            abilitySource.priority = 64;
            characterSource = NewSource();
            characterSource.priority = 64;
            shipSource = NewSource();
            // The creak plays once per sailing; Update starts and fades it.
            shipSource.loop = false;
            shipSource.priority = 96;
            chainSource = NewSource();
            chainSource.priority = 64;
            var built = AudioLibrary.Current;
            if (built)
            {
                // If the library cannot resolve the cue, Take returns a null clip with level 1, so
                // the generated fallback below plays at full level.
                if (!ballHit) (ballHit, ballLevel) = Take(built, built.ballHit);
                if (!cueStrike) (cueStrike, cueLevel) = Take(built, built.cueStrike);
                if (!pocketDrop) (pocketDrop, pocketLevel) = Take(built, built.pocketDrop);
                (fireImpact, fireImpactLevel) = Take(built, built.fireImpact);
            }
            // Made on every Awake regardless of the library.
            resumeChime = ProceduralClips.Chime("TimeResumes", 0.7f);
            blockedThud = ProceduralClips.Click("Blocked", 95f, 0.22f);

            // Fall back to generated clips where none were assigned.
            if (!ballHit) ballHit = ProceduralClips.Click("BallHit", 2600f, 0.035f);
            if (!pocketDrop) pocketDrop = ProceduralClips.Click("PocketDrop", 110f, 0.25f);
            if (!cueStrike) cueStrike = ProceduralClips.Click("CueStrike", 900f, 0.05f);
        }

        /// <summary>
        /// Every source is a component on this GameObject; spatialBlend 0 plays it fully 2D.
        /// </summary>
        AudioSource NewSource()
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f; // UI
            return source;
        }

        /// <summary>
        /// Pairs a resolved clip with its cue volume clamped to 0..1, e.g. a cue volume of 1.4
        /// gives level 1; an unresolved cue gives (null, 1).
        /// </summary>
        static (AudioClip clip, float level) Take(AudioLibrary library, AudioCue cue)
        {
            var clip = library.Resolve(cue);
            return (clip, clip ? Mathf.Clamp01(cue.volume) : 1f);
        }

        /// <summary>
        /// Ability events are wired only when abilities exist and game events only when game
        /// exists; the static events always are. OnDisable must undo each of these in the same way.
        /// </summary>
        void OnEnable()
        {
            AudioPrefs.Changed += OnPrefs;
            if (abilities)
            {
                abilities.Notified += OnAbility;
                abilities.FireStarted += OnFire;
                abilities.TrailStarted += OnTrailStarted;
                abilities.TrailEnded += OnTrailEnded;
                abilities.SandStarted += OnSandStarted;
                abilities.AnchorStarted += OnAnchorFalling;
                abilities.AnchorLanded += OnAnchorDown;
                abilities.AnchorEnded += OnAnchorGone;
            }
            TreeMaze.GrowthStarted += OnTreeGrowth;
            DuelOverlay.Started += OnDuelStarted;
            SmokeBombFx.Burst += OnSmokeBurst;
            KunaiInterceptor.Landed += OnKunaiImpact;
            AnchorDropFx.Impact += OnAnchorImpact;
            GoldenInsurance.Insured += OnInsured;
            if (!game) return;
            game.FrozenChanged += OnFrozen;
            game.CollisionOccurred += OnCollision;
            game.ObstacleBounced += OnObstacle;
            game.BallPocketed += OnPocketed;
            game.CueBallPocketed += OnPocketed;
            game.ShotStarted += OnShot;
            game.RackReset += OnRack;
        }
        /// <summary>
        /// Besides unwiring, stops the ship and chain, cancels a pending bubble and unhooks the
        /// current fire so no handler outlives the component.
        /// </summary>
        void OnDisable()
        {
            AudioPrefs.Changed -= OnPrefs;
            if (abilities)
            {
                abilities.Notified -= OnAbility;
                abilities.FireStarted -= OnFire;
                abilities.TrailStarted -= OnTrailStarted;
                abilities.TrailEnded -= OnTrailEnded;
                abilities.SandStarted -= OnSandStarted;
                abilities.AnchorStarted -= OnAnchorFalling;
                abilities.AnchorLanded -= OnAnchorDown;
                abilities.AnchorEnded -= OnAnchorGone;
            }
            StopCaptainSounds();
            TreeMaze.GrowthStarted -= OnTreeGrowth;
            DuelOverlay.Started -= OnDuelStarted;
            SmokeBombFx.Burst -= OnSmokeBurst;
            KunaiInterceptor.Landed -= OnKunaiImpact;
            AnchorDropFx.Impact -= OnAnchorImpact;

            GoldenInsurance.Insured -= OnInsured;
            CancelBubble();
            if (fire != null) fire.Scorched -= OnScorched;
            if (!game) return;
            game.FrozenChanged -= OnFrozen;
            game.CollisionOccurred -= OnCollision;
            game.ObstacleBounced -= OnObstacle;
            game.BallPocketed -= OnPocketed;
            game.CueBallPocketed -= OnPocketed;
            game.ShotStarted -= OnShot;
            game.RackReset -= OnRack;
        }

        void OnPrefs() => volume = AudioPrefs.EffectsVolume;

        /// <summary>
        /// A new rack forgets ability activations, clears the gate's pair and burst history and
        /// drops any pending poison bubble.
        /// </summary>
        void OnRack()
        {
            abilityPlays.Clear();
            gate.Reset();
            CancelBubble();
        }

        /// <summary>
        /// Returns false with no library, an unset cue, an unresolved clip, mute or zero volume,
        /// and records the label only on success. Plays on characterSource at pitch 1 with the cue
        /// volume times the effects volume.
        /// </summary>
        bool PlayCharacter(AudioCue cue, string what)
        {
            var library = AudioLibrary.Current;
            if (!library || !cue.IsSet) return false;
            var clip = library.Resolve(cue);
            if (!clip || muted || volume <= 0f) return false;
            characterSource.pitch = 1f;
            characterSource.PlayOneShot(clip, Mathf.Clamp01(cue.volume) * volume);
            CharacterSounds.Add(what);
            if (CharacterSounds.Count > 64) CharacterSounds.RemoveAt(0);
            return true;
        }

        /// <summary>
        /// Restarts the rattle from the start at full gain with no fade scheduled; it rattles until
        /// OnAnchorDown or OnAnchorGone schedules a fade.
        /// </summary>
        void OnAnchorFalling(AnchorDrop anchor)
        {
            var library = AudioLibrary.Current;
            if (!library || !library.chainRattle.IsSet || !chainSource) return;
            var clip = library.Resolve(library.chainRattle);
            if (!clip) return;
            // New cues cut old ones off: two drops must not play at once.
            chainSource.Stop();
            chainSource.clip = clip;
            chainSource.time = 0f;
            chainFor = anchor;
            chainGain = 1f;
            chainFadeAt = -1f; // rattles until it lands
            // Set before Play so the source does not start at a leftover volume, such as zero
            // after a previous fade.
            ApplyCaptainVolumes(library);
            chainSource.Play();
            ChainRattleStarts++;
            CharacterSounds.Add("chain");
            if (CharacterSounds.Count > 64) CharacterSounds.RemoveAt(0);
        }

        /// <summary>
        /// The fade starts dropDelay (at least 0.1 s) plus 0.15 s after landing; with dropDelay 0.5
        /// at time 10 it starts at 10.65 and, lasting 0.3 s, stops near 10.95.
        /// </summary>
        void OnAnchorDown(AnchorDrop anchor)
        {
            if (ReferenceEquals(anchor, chainFor) && chainSource && chainSource.isPlaying)
                chainFadeAt = Time.unscaledTime + Mathf.Max(0.1f, anchor.Settings.dropDelay) + 0.15f;
        }

        /// <summary>
        /// Fades at once only if no fade is scheduled yet; an already scheduled landing fade is
        /// kept.
        /// </summary>
        void OnAnchorGone(AnchorDrop anchor)
        {
            if (ReferenceEquals(anchor, chainFor) && chainSource && chainSource.isPlaying && chainFadeAt < 0f)
                chainFadeAt = Time.unscaledTime;
        }

        void StopCaptainSounds()
        {
            if (shipSource) shipSource.Stop();
            if (chainSource) chainSource.Stop();
            shipGain = chainGain = 0f;
            chainFadeAt = -1f;
            chainFor = null;
        }

        /// <summary>
        /// The chain scales linearly with its gain; the ship uses g*g*(3-2g) so its fade eases out,
        /// e.g. gain 0.25 gives about 0.156 and 0.5 gives 0.5.
        /// </summary>
        void ApplyCaptainVolumes(AudioLibrary library)
        {
            float vol = muted ? 0f : volume;
            if (shipSource) shipSource.volume = Mathf.Clamp01(library.shipCreak.volume) * vol * shipGain * shipGain * (3f - 2f * shipGain);
            if (chainSource) chainSource.volume = Mathf.Clamp01(library.chainRattle.volume) * vol * chainGain;
        }

        /// <summary>
        /// Runs on unscaled time so fades continue while the game is paused or time-scaled.
        /// </summary>
        void Update()
        {
            var library = AudioLibrary.Current;
            if (!library) return;
            float dt = Time.unscaledDeltaTime;

            if (!ship && game) ship = game.GetComponent<PirateShipEvent>();
            // Any phase other than Away counts as sailing; holding the theme for 2.5 s every frame
            // keeps it up while sailing and lets it lapse about 2.5 s after.
            bool sail = ship && ship.State != PirateShipEvent.Phase.Away;
            if (sail) MusicPlayer.HoldTheme("pirate", 2.5f);
            if (shipSource && library.shipCreak.IsSet)
            {
                // A creak starts only in the Arriving phase and only for a Sailings value not yet
                // creaked.
                if (sail && ship.Sailings != creakedSailing && ship.State == PirateShipEvent.Phase.Arriving)
                {
                    creakedSailing = ship.Sailings;
                    var clip = library.Resolve(library.shipCreak);
                    if (clip)
                    {
                        shipSource.Stop();
                        shipSource.clip = clip;
                        shipSource.time = 0f;
                        shipGain = 1f;
                        shipSource.Play();
                        ShipCreakStarts++;
                        CharacterSounds.Add("creak");
                        if (CharacterSounds.Count > 64) CharacterSounds.RemoveAt(0);
                    }
                }
                if ((!sail || ship.State == PirateShipEvent.Phase.Leaving) && shipSource.isPlaying)
                    shipGain = Mathf.MoveTowards(shipGain, 0f, dt / 0.9f);
                if (shipGain <= 0f && shipSource.isPlaying) shipSource.Stop();
            }
            // The chain fades from 1 to 0 over 0.3 s once its scheduled time passes, then clears
            // its anchor.
            if (chainSource && chainFadeAt >= 0f && Time.unscaledTime >= chainFadeAt)
            {
                chainGain = Mathf.MoveTowards(chainGain, 0f, dt / 0.3f);
                if (chainGain <= 0f) { chainSource.Stop(); chainFadeAt = -1f; chainFor = null; }
            }
            // Applied every frame, so mute and volume changes reach both sounds promptly.
            ApplyCaptainVolumes(library);
        }

        void OnAnchorImpact(AnchorDrop anchor)
        {
            // Only the current anchor's impact sounds; both cues go to characterSource as
            // one-shots and may overlap.
            if (!abilities || abilities.CurrentAnchor != anchor) return;
            var library = AudioLibrary.Current;
            if (!library) return;
            // The thud announces the hit; then the bell rings.
            PlayCharacter(library.anchorImpact, "anchor");
            PlayCharacter(library.anchorRing, "anchor-ring");
        }

        /// <summary>
        /// True when no bot exists or the bot's CharacterId is "mrpool".
        /// </summary>
        static bool MrPoolIsTheBot => ElteRel.Game.Abilities.BotOpponent.Current == null
            || ElteRel.Game.Abilities.BotOpponent.Current.CharacterId == "mrpool";

        void OnShieldRaised(AbilityEvent e)
        {
            // Only the bot's shield in a versus-bot match sounds, since player 1 is checked.
            if (!game || game.Mode != GameMode.VersusBot || e.Player != 1 || !MrPoolIsTheBot) return;
            var library = AudioLibrary.Current;
            if (library) PlayCharacter(library.mrPoolShield, "shield");
        }

        void OnInsured(GoldenInsurance g)
        {
            if (!g || g.game != game) return;
            var library = AudioLibrary.Current;
            if (library) PlayCharacter(library.mrPoolShield, "insurance");
        }

        /// <summary>
        /// The whoosh plays at once and the bubble follows after a delay; the previous bubble is
        /// cancelled so at most one waits. StartCoroutine needs an active object, hence the
        /// isActiveAndEnabled check.
        /// </summary>
        void OnTrailStarted(PoisonTrail trail)
        {
            var library = AudioLibrary.Current;
            if (!library) return;
            PlayCharacter(library.poisonWhoosh, "whoosh");
            CancelBubble();
            if (library.poisonBubble.IsSet && isActiveAndEnabled)
                pendingBubble = StartCoroutine(Bubble(library, trail, game ? game.RackCount : 0));
        }

        /// <summary>
        /// Waits in real time, then plays only if the same trail is still current and the rack
        /// count has not changed since it started.
        /// </summary>
        System.Collections.IEnumerator Bubble(AudioLibrary library, PoisonTrail trail, int rack)
        {
            yield return new WaitForSecondsRealtime(library.poisonBubbleDelay);
            pendingBubble = null;
            if (abilities && ReferenceEquals(abilities.CurrentTrail, trail) && (!game || game.RackCount == rack))
                PlayCharacter(library.poisonBubble, "poison");
        }

        void OnTrailEnded(PoisonTrail trail) => CancelBubble();

        void CancelBubble()
        {
            if (pendingBubble != null) StopCoroutine(pendingBubble);
            pendingBubble = null;
        }

        void OnSandStarted(DesertSand sand)
        {
            var library = AudioLibrary.Current;
            if (library) PlayCharacter(library.sandWave, "sand");
        }

        void OnSmokeBurst(SmokeCloud cloud)
        {
            // Only the match's current smoke cloud is heard.
            if (cloud == null || !abilities || abilities.CurrentSmoke != cloud) return;
            var library = AudioLibrary.Current;
            if (library) PlayCharacter(library.smokeBurst, "smoke");
        }

        void OnKunaiImpact(KunaiInterceptor kunai)
        {
            if (!kunai || kunai.game != game) return;
            var library = AudioLibrary.Current;
            if (library) PlayCharacter(library.kunaiImpact, "kunai");
            MusicPlayer.HoldTheme("ninja", ThemeExcerptSeconds);
        }

        void OnTreeGrowth(TreeMaze maze)
        {
            if (!maze || maze.game != game) return;
            var library = AudioLibrary.Current;
            if (library) PlayCharacter(library.treeGrowth, "tree");
            MusicPlayer.HoldTheme("reruru", ThemeExcerptSeconds);
        }

        void OnDuelStarted(DuelOverlay duel)
        {
            // Only in versus-bot matches; the duel's own game is not checked.
            if (!game || game.Mode != GameMode.VersusBot) return;
            var library = AudioLibrary.Current;
            if (library) PlayCharacter(library.duelStart, "duel");
            MusicPlayer.HoldTheme("holster", ThemeExcerptSeconds);
        }

        // ---------- collisions ----------

        void OnCollision(CollisionInfo c)
        {
            if (c.Kind != CollisionKind.Ball) return;
            // The gate records the pair and burst only when it returns a positive intensity.
            float intensity = gate.Intensity(c, Time.unscaledTime, fullVolumeSpeed);
            if (intensity <= 0f)
            {
                CollisionsSkipped++;
                return;
            }
            BallHitsPlayed++;
            Play(ballHit, intensity * ballLevel);
        }

        void OnObstacle(ObstacleHit hit)
        {
            // Knocks under 0.12 m/s, or within 80 ms of the last one played, are silent. Volume is
            // speed/3 clamped times 0.45, e.g. 1.5 m/s gives 0.225 before ballLevel.
            if (hit.speed < 0.12f || Time.unscaledTime - lastObstacleKnock < 0.08f) return;
            lastObstacleKnock = Time.unscaledTime;
            Play(ballHit, Mathf.Clamp01(hit.speed / 3f) * 0.45f * ballLevel);
        }

        /// <summary>
        /// Object balls and the cue ball both drop at a fixed 0.8.
        /// </summary>
        void OnPocketed(BallPocketedInfo p) => Play(pocketDrop, 0.8f * pocketLevel);

        void OnShot(ShotInfo s)
        {
            CueStrikesPlayed++;
            // Power 0 plays at 0.3 and power 1 at 1.0; Play clamps anything above 1.
            Play(cueStrike, (0.3f + 0.7f * s.Power) * cueLevel);
        }

        // ---------- masterfire ----------

        void OnFire(FireField f)
        {
            // Only the latest fire's hits are heard, so the previous field is unhooked first.
            if (fire != null) fire.Scorched -= OnScorched;
            fire = f;
            fire.Scorched += OnScorched;
        }

        void OnScorched(FireHit hit)
        {
            // Cap how often the crackle repeats.
            if (Time.unscaledTime - lastFireImpact < 0.15f) return;
            // The timestamp updates before the mute check, so a silenced hit still restarts the
            // 0.15 s window.
            lastFireImpact = Time.unscaledTime;
            if (!fireImpact || muted || volume <= 0f) return;
            // Hit intensity 0 plays at 0.6 of the level and 1 at full.
            Play(fireImpact, fireImpactLevel * Mathf.Lerp(0.6f, 1f, hit.Intensity));
            FireImpactsPlayed++;
        }

        void OnFrozen(bool frozen)
        {
            // Sounds only when the game unfreezes, on the ability source at 0.55 of volume.
            if (frozen || muted || volume <= 0f || !resumeChime) return;
            abilitySource.PlayOneShot(resumeChime, 0.55f * volume);
            ResumeChimesPlayed++;
        }

        static bool IsActivation(AbilityEvent e)
        {
            if (e.Ability == null) return false;
            // This one takes effect when it is raised, and raising it is Armed.
            if (e.Ability.TakesEffectWhenArmed) return e.Kind == AbilityEventKind.Armed;
            // Every other ability sounds on Started or Fired, never on Armed.
            return e.Kind == AbilityEventKind.Started || e.Kind == AbilityEventKind.Fired;
        }

        void OnAbility(AbilityEvent e)
        {
            // Shield and blocked events are handled before the activation filter, which would
            // reject them.
            if (e.Kind == AbilityEventKind.ShieldRaised)
            {
                OnShieldRaised(e);
                return;
            }
            if (e.Kind == AbilityEventKind.ActivationBlocked)
            {
                // A small *no*, played on the ability source so the round-robin
                // voices never swallow it.
                if (!muted && volume > 0f && blockedThud)
                {
                    abilitySource.PlayOneShot(blockedThud, 0.8f * volume);
                    BlockedSoundsPlayed++;
                }
                return;
            }
            if (!IsActivation(e)) return;
            var library = AudioLibrary.Current;
            if (!library) return;
            var cue = library.Ability(e.Ability.id);
            if (!cue.IsSet) return;
            // E.g. rack 2, shot 5, Started by player 1 gives "2:5:Started:1:" followed by the
            // ability id.
            string reading = (game ? game.RackCount : 0) + ":" + (game ? game.ShotCount : 0)
                + ":" + e.Kind + ":" + e.Player + ":" + e.Ability.id;
            // Recorded before resolving the clip, so a repeat stays silent even when the first was
            // muted.
            if (!abilityPlays.Add(reading)) return;
            // Past 256 keys the set is emptied, so an old activation could then sound again.
            if (abilityPlays.Count > 256) abilityPlays.Clear();
            var clip = library.Resolve(cue);
            if (!clip || muted || volume <= 0f) return;
            // Ability sounds play on their own source, apart from the billiard voices.
            abilitySource.pitch = 1f;
            abilitySource.PlayOneShot(clip, Mathf.Clamp01(cue.volume) * volume);
            AbilitySoundsPlayed++;
            LastAbilitySound = e.Ability.id;
        }

        // ---------- engine ----------

        public void Play(AudioClip clip, float intensity) => Play(clip, intensity, true);

        /// <summary>
        /// Takes the next voice in turn, cutting off whatever it was playing. Pitch varies by ±3%
        /// unless vary is false; intensity is clamped to 1 and scaled by volume. OneShotsPlayed
        /// counts only these pool plays.
        /// </summary>
        void Play(AudioClip clip, float intensity, bool vary)
        {
            // sources is null until Awake has run.
            if (muted || !clip || sources == null || intensity <= 0f || volume <= 0f) return;
            var voice = sources[next];
            next = (next + 1) % sources.Length;
            voice.pitch = vary ? Random.Range(0.97f, 1.03f) : 1f;
            voice.PlayOneShot(clip, Mathf.Clamp01(intensity) * volume);
            OneShotsPlayed++;
        }
    }

    /// <summary>
    /// Decides whether a collision is worth a sound, and how loud.
    /// Testable without audio.
    /// </summary>
    [System.Serializable]
    public sealed class CollisionSoundGate
    {
        [Tooltip("Ball-ball contacts slower than this (m/s) are silent.")]
        public float minBallSpeed = 0.06f;
        [Tooltip("Seconds before the same pair can sound again.")]
        public float repeatWindow = 0.08f;
        [Tooltip("Most hits heard within one burst window.")]
        [Range(1, 16)] public int maxPerBurst = 4;
        public float burstWindow = 0.06f;
        [Range(0f, 1f)] public float minIntensity = 0.05f;

        /// <summary>
        /// Last sounded time per unordered ball pair.
        /// </summary>
        readonly Dictionary<int, float> lastByKey = new Dictionary<int, float>();
        /// <summary>
        /// Times of recently sounded hits, oldest first, trimmed to the burst window.
        /// </summary>
        readonly Queue<float> recent = new Queue<float>();

        public void Reset()
        {
            lastByKey.Clear();
            recent.Clear();
        }

        /// <summary>
        /// Returns 0 for silence, otherwise a loudness in 0..1; a rejected contact changes no
        /// state.
        /// </summary>
        public float Intensity(CollisionInfo c, float now, float fullVolumeSpeed)
        {
            if (c.Kind != CollisionKind.Ball) return 0f;
            if (!float.IsFinite(c.Speed) || c.Speed < minBallSpeed) return 0f;

            int lo = Mathf.Min(c.Ball, c.Other), hi = Mathf.Max(c.Ball, c.Other);
            // Order-free key: balls 3 and 7 give 3*64+7 = 199 either way; distinct while indices
            // are 0..63.
            int key = lo * 64 + hi;
            if (lastByKey.TryGetValue(key, out float last) && now - last < repeatWindow) return 0f;

            while (recent.Count > 0 && now - recent.Peek() > burstWindow) recent.Dequeue();
            // Rejected hits are not queued, so they never extend a burst.
            if (recent.Count >= maxPerBurst) return 0f;

            lastByKey[key] = now;
            recent.Enqueue(now);

            // E.g. 1 m/s with full volume at 4 gives 0.25, sqrt 0.5, lerp(0.05, 1, 0.5) = 0.525;
            // as the second hit in the window, crowd 1/sqrt(2) makes it about 0.371.
            float speed = Mathf.Clamp01(c.Speed / Mathf.Max(0.01f, fullVolumeSpeed));
            float crowd = 1f / Mathf.Sqrt(recent.Count);
            return Mathf.Lerp(minIntensity, 1f, Mathf.Sqrt(speed)) * crowd;
        }
    }
}
