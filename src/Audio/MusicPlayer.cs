using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElteRel.Audio {
    /// <summary>
    /// Plays the menu music, looping gaplessly through two back-to-back copies of the
    /// track (`source` and `secondarySource`): while one pass plays, the other is cued
    /// to its start and takes over for a short crossfade at the end.
    ///
    /// Audible only on the main menu scene; leaving it (a match starts) fades the
    /// music out, returning fades it back in. The mute is <see cref="AudioPrefs.MusicMuted"/>.
    /// A DontDestroyOnLoad singleton, so the menu going away mid-fade cannot truncate
    /// the tail: the music outlives the scene that stops it.
    /// </summary>
    public sealed class MusicPlayer : MonoBehaviour {
        public static MusicPlayer Instance { get; private set; }

        AudioSource[] sources;               // two pool-order sources, alternating
        int active;                          // the one reaching the end
        AudioClip clip;
        AudioCue cue;
        float crossfade = 1.5f;
        float fadeSeconds = 1.2f;
        readonly float[] passGain = new float[2];
        readonly float[] passTarget = new float[2];
        readonly bool[] paused = new bool[2];
        /// <summary>
        /// Starts at 0, so even the first pass, begun at full pass gain, rises over musicFade
        /// seconds.
        /// </summary>
        float fade;                          // the master fade, 0..1
        bool started;

        // Character themes (Story Mode): one looping source that crossfades with the
        // menu music under it (the menu ducks out, the theme fades in, and back).
        AudioSource themeSource;
        /// <summary>
        /// Counts only for the frame it was set in; LateUpdate clears claimedThisFrame.
        /// </summary>
        string claimed = "";                 // the character claiming the theme this frame
        bool claimedThisFrame;
        string requested = "";               // what was asked for, last seen
        float requestedAt;
        string target = "";                  // what is settled on ("" = the plain menu)
        string playing = "";                 // what the theme source is playing
        float themeGain;                     // 0..1, the theme's presence
        float duck = 1f;                     // the menu's presence

        /// <summary>Claims the theme for the UI being shown for this character this
        /// frame (the UI calls it whenever its chosen character is on screen; the
        /// newest claim wins). Unclaimed frames use the menu music.</summary>
        public static void ClaimTheme(string characterId) {
            var player = Instance;
            if (!player) return;
            player.claimedThisFrame = true;
            // The last call before LateUpdate wins. Null means the plain menu.
            player.claimed = characterId ?? "";
        }

        /// <summary>Plays a character's theme for the next seconds, no UI needed (a
        /// match: the character playing it, or facing it). Claims take precedence.</summary>
        public static void HoldTheme(string characterId, float seconds) {
            var player = Instance;
            if (!player || string.IsNullOrEmpty(characterId)) return;
            // At least 0.5 s. The same character only extends the hold, never shortens it. Another
            // character replaces it.
            float until = Time.unscaledTime + Mathf.Max(0.5f, seconds);
            if (player.holdId == characterId) player.holdUntil = Mathf.Max(player.holdUntil, until);
            else { player.holdId = characterId; player.holdUntil = until; }
        }

        /// <summary>The theme currently playing ("" = the plain menu music, or silence).</summary>
        public string CurrentTheme => playing;

        /// <summary>The character whose theme is being asked for ("" = the menu music).</summary>
        public string TargetTheme => target;

        /// <summary>How many distinct theme tracks have been started (test trace).</summary>
        public int ThemeStarts { get; private set; }

        /// <summary>The theme source's current level.</summary>
        public float ThemeVolume => themeSource ? themeSource.volume : 0f;

        /// <summary>The menu music's presence under a theme (0 = fully ducked).</summary>
        public float MenuDuck => duck;

        /// <summary>Times the menu track has been started from the first pass.
        /// Tests only, no gameplay reads it.</summary>
        public int TrackStarts { get; private set; }

        /// <summary>Completed loop crossings (the seam between the two passes).</summary>
        public int Loops { get; private set; }

        /// <summary>True while the menu asked for music (set by the scene, not by timing).</summary>
        public bool WantsMusic { get; private set; }

        public bool HasTrack => clip;

        /// <summary>Sources currently sounding (2 during the crossfade).</summary>
        public int PlayingSources {
            get {
                int n = 0;
                if (sources != null)
                    foreach (var s in sources) if (s && s.isPlaying) n++;
                return n;
            }
        }

        /// <summary>The active pass's current level (tests read the fade through this).</summary>
        public float CurrentVolume =>
            sources == null || !sources[active] ? 0f : sources[active].volume;

        public float Fade => fade;

        /// <summary>Plays or stops the theme from the request/target machinery: each
        /// character's theme is fully stopped before the next one starts, so only one
        /// source ever plays (no overlap), and "" brings the menu music back instead.</summary>
        void UpdateTheme(AudioLibrary library, float dt) {
            if (!themeSource || !library) return;
            // Only a character requested on the menu must settle. "" and match holds switch at
            // once.
            float settle = requested == "" || !WantsMusic ? 0f : library.themeSettleSeconds;
            // requestedAt resets whenever the request changes, so characters browsed faster than
            // the settle time never become the target.
            if (target != requested && Time.unscaledTime - requestedAt >= settle) target = requested;
            float fadeIn = Mathf.Max(0.05f, library.themeFadeIn);
            float fadeOut = Mathf.Max(0.05f, library.themeFadeOut);
            if (!WantsMusic) {   // match music: slower fades in and out
                // In a match the fades last at least 1.6 s in and 2.4 s out.
                fadeIn = Mathf.Max(fadeIn, 1.6f);
                fadeOut = Mathf.Max(fadeOut, 2.4f);
            }

            if (playing != target) {
                // The old theme fades fully out before anything switches, so two themes never
                // sound together.
                if (playing != "" && themeGain > 0f)
                    themeGain = Mathf.MoveTowards(themeGain, 0f, dt / fadeOut);
                else {   // the previous theme is out: switch (all stopped first)
                    // Saved so that returning to a character resumes where its theme left off.
                    if (playing != "" && themeSource.clip) resumeAt[playing] = themeSource.time;
                    themeSource.Stop();
                    playing = target;
                    if (playing != "") {
                        var cue = library.Theme(playing);
                        themeSource.clip = library.Resolve(cue);
                        float where = resumeAt.TryGetValue(playing, out var at)
                            ? at : Mathf.Max(0f, cue.start);
                        if (themeSource.clip) {
                            // Kept 0.1 s short of the end, so the start time lies inside the clip.
                            themeSource.time = Mathf.Clamp(where, 0f, Mathf.Max(0f, themeSource.clip.length - 0.1f));
                            themeSource.Play();
                            ThemeStarts++;
                        }
                        // A new theme always starts silent and fades in from here.
                        themeGain = 0f;
                    }
                }
            } else if (playing != "")
                themeGain = Mathf.MoveTowards(themeGain, 1f, dt / fadeIn);

            // the menu music ducks under a theme (and returns with it)
            bool themeActive = target != "" || themeGain > 0f;
            // The menu stays ducked while an outgoing theme is still audible. It leaves at the
            // fade-out speed and returns at the fade-in speed.
            duck = Mathf.MoveTowards(duck, themeActive ? 0f : 1f, dt / (themeActive ? fadeOut : fadeIn));

            // With theme volume 1, relative 0.45, music 0.5 and fade 1, the level is 0.225. In a
            // match the menu fade is ignored.
            float baseVol = Mathf.Clamp01(playing != "" ? library.Theme(playing).volume : 0f)
                * Mathf.Clamp01(library.themeRelativeVolume)
                * AudioPrefs.EffectiveMusicVolume * (WantsMusic ? fade : 1f);
            // A gain of 0.25 gives 0.156 and 0.5 gives 0.5.
            float presence = themeGain * themeGain * (3f - 2f * themeGain);   // smoothstep
            themeSource.volume = presence * baseVol;
            if (playing == "" && themeSource.isPlaying) themeSource.Stop();
            // the theme freezes while the screen is away (not while something else holds it)
            if (WantsMusic && fade <= 0f && themeSource.isPlaying) themeSource.Pause();
            else if ((fade > 0f || !WantsMusic) && playing != "" && !themeSource.isPlaying && themeSource.clip)
                themeSource.UnPause();
        }

        /// <summary>Creates the music player once, DontDestroyOnLoad: a scene change
        /// (a match starting) must not cut the fade out short.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap() => Ensure();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; }

        public static MusicPlayer Ensure() {
            if (Instance) return Instance;
            var root = new GameObject("MusicPlayer");
            DontDestroyOnLoad(root);
            return root.AddComponent<MusicPlayer>();
        }

        void Awake() {
            // A second instance destroys itself, and the first keeps playing.
            if (Instance && Instance != this) {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            sources = new AudioSource[2];
            for (int i = 0; i < 2; i++) {
                var source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;               // the player loops by hand
                source.spatialBlend = 0f;          // 2D music
                source.ignoreListenerPause = true; // a pause must not mute the tail
                // 0 is Unity's highest priority, so music outranks every effect.
                source.priority = 0;               // above sound effects
                source.volume = 0f;
                sources[i] = source;
            }

            themeSource = gameObject.AddComponent<AudioSource>();
            themeSource.playOnAwake = false;
            themeSource.loop = true;               // character themes loop whole, until stopped
            themeSource.spatialBlend = 0f;
            themeSource.ignoreListenerPause = true;
            themeSource.priority = 0;
            themeSource.volume = 0f;

            var library = AudioLibrary.Current;
            if (library) {
                cue = library.menuMusic;
                // The raw clip, not a cut copy. The passes apply start and length through time
                // (PassStart, PassEnd).
                clip = cue.clip;
                // 0 is allowed and makes the handoff a hard switch.
                crossfade = Mathf.Max(0f, library.musicCrossfade);
                // Kept above 0 because it divides the fade step.
                fadeSeconds = Mathf.Max(0.01f, library.musicFade);
            }
            foreach (var s in sources) s.clip = clip;

            if (!clip) Debug.Log("[ElteRel][Audio] No menu music assigned (ElteRelAudio.asset): the menu is silent.");
        }

        void OnEnable() {
            SceneManager.activeSceneChanged += OnSceneChanged;
            // Reads the current scene at once, so a player created mid-scene starts in the right
            // state.
            Follow(SceneManager.GetActiveScene());
        }

        void OnDisable() => SceneManager.activeSceneChanged -= OnSceneChanged;
        void OnDestroy() { if (Instance == this) Instance = null; }

        void OnSceneChanged(Scene from, Scene to) => Follow(to);

        void Follow(Scene scene) {
            // Only a scene named exactly MainMenu plays the menu music.
            WantsMusic = scene.name == "MainMenu";
        }

        float PassStart => Mathf.Clamp(cue.start, 0f, clip ? clip.length : 0f);

        /// <summary>
        /// Start 5 s with length 60 s on a 90 s clip ends at 65 s. Length 0 ends at the clip's end.
        /// </summary>
        float PassEnd => clip ? (cue.length > 0f ? Mathf.Min(clip.length, cue.start + cue.length) : clip.length) : 0f;

        /// <summary>The character whose theme should win this frame (claims from the UI,
        /// or a timed hold from a match): none = the plain menu music.</summary>
        void LateUpdate() {
            // Claims count only on the menu, and holds only away from it.
            string wanted = claimedThisFrame && WantsMusic ? claimed
                : (!WantsMusic && Time.unscaledTime < holdUntil) ? holdId : "";
            claimedThisFrame = false;
            // Story stops (Mr Pool, a rest) fall back to the plain menu music.
            var library = AudioLibrary.Current;
            // A character without a theme clip asks for "", so the menu music plays instead.
            if (library && !library.Theme(wanted).IsSet) wanted = "";
            if (wanted != requested) { requested = wanted; requestedAt = Time.unscaledTime; }
            UpdateTheme(library, Time.unscaledDeltaTime);
        }

        void Update() {
            if (!clip) return;
            float dt = Time.unscaledDeltaTime;   // keep fading while the game is paused

            // A full swing takes fadeSeconds, 1.2 s by default.
            fade = Mathf.MoveTowards(fade, WantsMusic ? 1f : 0f, dt / fadeSeconds);

            if (WantsMusic && !started) {
                started = true;
                TrackStarts++;
                StartPass(active, fadeIn: false);      // the first pass starts at full level
            }

            if (!started) return;                    // nothing playing yet: nothing to calm

            // nothing to hear (and nothing left to fade): the passes stay paused,
            // so returning to the menu resumes instead of restarting
            if (fade * duck <= 0f && (!WantsMusic || duck <= 0f)) {
                // Reached only when silent: away from the menu once fade is 0, or on the menu
                // under a full duck (a zero fade there is about to rise). Pausing keeps the
                // position.
                for (int i = 0; i < 2; i++)
                    if (sources[i].isPlaying) { sources[i].Pause(); paused[i] = true; }
                return;
            }
            for (int i = 0; i < 2; i++)
                if (paused[i]) { sources[i].UnPause(); paused[i] = false; }

            var current = sources[active];
            float remaining = PassEnd - current.time;
            // With a 1.5 s crossfade and a pass ending at 65 s, the handoff starts at 63.5 s. The
            // zeroed passTarget stops it firing twice for one pass.
            if (current.isPlaying && remaining <= Mathf.Max(crossfade, 0.02f) && passTarget[active] > 0f) {
                // handoff: this pass fades out, the next fades in
                passTarget[active] = 0f;
                active = 1 - active;
                StartPass(active, fadeIn: crossfade > 0f);
                Loops++;
            }
            else if (!current.isPlaying)   // safety net (frame hitch / no room to fade)
                StartPass(active, fadeIn: false);

            // master volume times fade times duck, the duck smoothstep-eased
            float gain = Mathf.Clamp01(cue.volume) * AudioPrefs.EffectiveMusicVolume
                         * fade * duck * duck * (3f - 2f * duck);
            // Each source's level is its pass gain times the shared gain. With cue 1, music 0.5,
            // fade 1 and duck 1 that is 0.5, and a duck of 0.25 eases to 0.156.
            for (int i = 0; i < 2; i++) {
                // Linear over crossfade seconds. With no crossfade the gain jumps straight to its
                // target.
                float step = crossfade > 0f ? dt / crossfade : 1f;
                passGain[i] = Mathf.MoveTowards(passGain[i], passTarget[i], step);
                var s = sources[i];
                // The outgoing pass stops once silent, so PlayingSources drops back to 1.
                if (i != active && passGain[i] <= 0f && s.isPlaying) s.Stop();
                s.volume = passGain[i] * gain;
            }
        }

        void StartPass(int i, bool fadeIn) {
            var source = sources[i];
            source.clip = clip;
            source.time = PassStart;
            source.Play();
            passTarget[i] = 1f;
            passGain[i] = fadeIn ? 0f : 1f;
        }
        // What each character's own theme resumes at, and the timed hold from a match.
        readonly Dictionary<string, float> resumeAt = new Dictionary<string, float>();
        string holdId = "";
        /// <summary>
        /// -1, so no hold is active until HoldTheme sets one.
        /// </summary>
        float holdUntil = -1f;
    }
}
