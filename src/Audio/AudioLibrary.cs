/*
 * Holds every designer-chosen sound in one asset, loaded lazily from Resources, and turns each cue
 * into a clip that can be played. An AudioCue names a clip, the part of it to play, a level and an
 * optional peak normalisation. Theme and Ability look cues up by id. Resolve hands back the
 * original clip when the cue needs no cut. Otherwise Slice copies the chosen samples into a new
 * clip with faded edges, and Resolve caches that clip per source clip and per span, so a span is
 * cut only once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace ElteRel.Audio {
    /// <summary>One sound: a clip plus the part to play (START/LENGTH) and its level.</summary>
    [Serializable]
    public struct AudioCue {
        public AudioClip clip;

        [Tooltip("Seconds into the clip where the sound starts.")]
        [Min(0f)]
        public float start;

        [Tooltip("Seconds to play from 'start' (0 = to the end of the clip).")]
        [Min(0f)]
        public float length;

        [Tooltip("Level of this sound before the player's volume setting.")]
        [Range(0f, 1f)]
        public float volume;

        [Tooltip("Raise the played part so its peak is at -3 dBFS (for a quiet part cut out of a longer recording).")]
        public bool normalize;

        /// <summary>
        /// Uses UnityEngine.Object's bool conversion, so a cue whose clip is unassigned or
        /// destroyed counts as unset.
        /// </summary>
        public bool IsSet => clip;
        /// <summary>
        /// Any nonzero start or length forces a cut, even when the span covers the whole clip. Only
        /// a zero start, a zero length and no normalisation play the original clip directly.
        /// </summary>
        public bool NeedsCut => start > 0f || length > 0f || normalize;
    }

    /// <summary>
    /// Designer-assigned sounds, in one asset (Resources/ElteRelAudio): the
    /// menu loop, each story character's theme, and a sound per ability. Every cue has a
    /// START and LENGTH (the part of the clip that plays) and a volume.
    /// Empty, the game falls back to the sounds in code; nothing else to configure.
    /// </summary>
    [CreateAssetMenu(menuName = "ElteRel/Audio Library", fileName = "ElteRelAudio")]
    public sealed class AudioLibrary : ScriptableObject {
        public const string ResourcePath = "ElteRelAudio";

        static AudioLibrary current;
        /// <summary>
        /// Kept apart from current so that a missing asset is looked up only once: after a failed
        /// Load, current stays null and loaded stays true.
        /// </summary>
        static bool loaded;

        /// <summary>The library the game uses (null = all in-code defaults). Setting it
        /// replaces the loaded asset (editor preview and tests).</summary>
        public static AudioLibrary Current {
            get {
                if (!loaded) {
                    loaded = true;
                    // Resources.Load returns null when no asset of this type sits at the path, and
                    // that null is then cached as the answer.
                    current = Resources.Load<AudioLibrary>(ResourcePath);
                }
                return current;
            }
            set {
                current = value;
                // Marking the library loaded stops a later get from replacing the assigned value
                // with the Resources asset, and this holds even when null is assigned.
                loaded = true;
            }
        }

        // A stale cache across domain reloads would shadow the freshly loaded asset.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() {
            current = null;
            loaded = false;
        }

        [Header("Music")]
        [Tooltip("Main menu music. 'length' is where each loop ends (the next pass fades in under the end).")]
        public AudioCue menuMusic;

        [Tooltip("Seconds the end of one pass and the start of the next overlap.")]
        [Min(0f)]
        public float musicCrossfade = 1.5f;

        [Tooltip("Seconds to fade the music out when a match starts, and in again on the menu.")]
        [Min(0f)]
        public float musicFade = 1.2f;

        [Header("Character themes (Story Mode)")]
        [Tooltip("Each character's theme, played while their story screen is open " +
                 "(Mr Pool has none: the menu music plays). Each cue's volume levels its track with the menu music (measured loudness).")]
        public List<CharacterTheme> characterThemes = new List<CharacterTheme>();

        [Tooltip("A theme's level next to the menu music's (0.45 = 45%: softer than the menu, never startling). Music Volume and Mute Music still apply.")]
        [Range(0.1f, 1f)]
        public float themeRelativeVolume = 0.45f;

        [Tooltip("Seconds a theme takes to fade in (and the menu music to come back).")]
        [Range(0.2f, 3f)]
        public float themeFadeIn = 1.3f;

        [Tooltip("Seconds a theme (or the menu music, entering a character) takes to fade out.")]
        [Range(0.2f, 3f)]
        public float themeFadeOut = 0.9f;

        [Tooltip("Seconds a character must stay selected before their theme starts (quick browsing never starts tracks).")]
        [Range(0f, 2f)]
        public float themeSettleSeconds = 0.4f;

        [Header("Table")]
        public AudioCue ballHit;
        public AudioCue cueStrike;

        [Tooltip("A ball dropping into a pocket.")]
        public AudioCue pocketDrop;

        [Tooltip("Dragon's Wrath: each time the fire pushes a ball.")]
        public AudioCue fireImpact;

        [Header("Story characters")]
        [Tooltip("Mr Pool raises his Shield (once per Shield; only Mr Pool's, not the player's or another character's).")]
        public AudioCue mrPoolShield;

        [Tooltip("Reruru's Poison Trail: the magical whoosh as the trail starts.")]
        public AudioCue poisonWhoosh;

        [Tooltip("Reruru's Poison Trail: the bubbling poison, once, a moment after the whoosh.")]
        public AudioCue poisonBubble;

        [Tooltip("Seconds between the whoosh and the bubbling poison.")]
        [Min(0f)]
        public float poisonBubbleDelay = 0.35f;

        [Tooltip("Reruru's Enchanted Tree Maze: roots and branches growing onto the table (once per change of the maze).")]
        public AudioCue treeGrowth;

        [Tooltip("Holster's Desert Drift: the sand wave rolling across the table (once per wave).")]
        public AudioCue sandWave;

        [Tooltip("Holster's Showdown: the metallic strike as the duel (quick-time event) is called.")]
        [FormerlySerializedAs("duelResult")]
        public AudioCue duelStart;

        [Tooltip("Kage's Smoke Bomb: the burst as the bomb hits the table (once per bomb, never looped through the smoky turn).")]
        public AudioCue smokeBurst;

        [Tooltip("Kage's kunai: the metallic bite as a kunai lands in the cloth (at most twice per volley).")]
        public AudioCue kunaiImpact;

        [Tooltip("Captain Anchor's pirate ship: a gentle wooden creak, looped while the ship is under way (one sound per sailing, never restarted).")]
        public AudioCue shipCreak;

        [Tooltip("Captain Anchor's Anchor Drop: the chain rattling as the anchor falls (once per anchor, faded out as it lands).")]
        public AudioCue chainRattle;

        [Tooltip("Captain Anchor's Anchor Drop: the heavy knock as the anchor hits the table (once per anchor).")]
        public AudioCue anchorImpact;

        [Tooltip("Captain Anchor's Anchor Drop: the iron's ring over the knock (once per anchor).")]
        public AudioCue anchorRing;

        [Header("Abilities")]
        public List<AbilitySound> abilities = new List<AbilitySound>();

        public AudioCue Theme(string characterId) {
            // An empty id or a null list gives the default cue, whose clip is null, so IsSet is
            // false. With duplicate ids, the first entry in the list wins.
            if (string.IsNullOrEmpty(characterId) || characterThemes == null) return default;
            foreach (var t in characterThemes) if (t.characterId == characterId) return t.cue;
            return default;
        }

        public AudioCue Ability(string abilityId) {
            if (string.IsNullOrEmpty(abilityId)) return default;
            // Returns the first entry whose id matches, or a default cue with no clip when none
            // does.
            foreach (var a in abilities) if (a.abilityId == abilityId) return a.cue;
            return default;
        }

        /// <summary>
        /// Keys are compared exactly, floats included. A start of 0.5 and a start of 0.5001 on the
        /// same clip therefore produce and keep two separate slices.
        /// </summary>
        readonly Dictionary<AudioClip, Dictionary<(float start, float length, bool norm), AudioClip>> slices
            = new Dictionary<AudioClip, Dictionary<(float, float, bool), AudioClip>>();

        /// <summary>The clip to play for a cue: the whole clip when START/LENGTH cover it,
        /// otherwise the selected part cut into its own clip (cached, faded in; out at the
        /// cut so the seam never clicks).</summary>
        public AudioClip Resolve(AudioCue cue) {
            if (!cue.clip) return null;
            if (!cue.NeedsCut) return cue.clip;
            if (!slices.TryGetValue(cue.clip, out var bySpan))
                slices[cue.clip] = bySpan = new Dictionary<(float, float, bool), AudioClip>();
            var key = (cue.start, cue.length, cue.normalize);
            // A cached entry is reused only while it still exists. A null entry, left by a failed
            // Slice, or a destroyed clip makes Resolve cut again.
            if (bySpan.TryGetValue(key, out var sliced) && sliced) return sliced;
            // Slice can return null. That null is cached and returned, so the caller gets no clip
            // for this cue.
            sliced = Slice(cue.clip, cue.start, cue.length, cue.normalize);
            bySpan[key] = sliced;
            return sliced;
        }

        /// <summary>Cuts [start, start+length] out of a loaded clip (length 0 = to its
        /// end), with a short fade-in and fade-out; null when the audio data is missing.</summary>
        public static AudioClip Slice(AudioClip clip, float start, float length, bool normalize = false) {
            // A streaming clip cannot give its samples through GetData, so it is never sliced.
            if (!clip || clip.loadType == AudioClipLoadType.Streaming) return null;
            if (clip.loadState != AudioDataLoadState.Loaded && !clip.LoadAudioData()) return null;
            int ch = Mathf.Max(1, clip.channels);
            // The start time becomes a frame index, kept at least one frame short of the end. For
            // example, 1.5 s at 44100 Hz gives frame 66150.
            int from = Mathf.Clamp(Mathf.RoundToInt(start * clip.frequency), 0, clip.samples - 1);
            int count = length > 0f ? Mathf.RoundToInt(length * clip.frequency) : clip.samples - from;
            // With a length of 2 s at 44100 Hz, count is 88200, clamped to the frames left after
            // from. A length of 0 takes the rest of the clip. Either way at least one frame is
            // kept.
            count = Mathf.Clamp(count, 1, clip.samples - from);
            // GetData fills interleaved samples, so the buffer holds count frames times the
            // channel count.
            var data = new float[count * ch];
            if (!clip.GetData(data, from)) return null;
            // The fade-in is about 4 ms (176 frames at 44100 Hz) but never longer than a quarter
            // of the slice. The fade-out is always a quarter of the slice, or the fade-in length
            // if that is longer. For an 88200-frame slice this gives 176 frames in and 22050
            // frames out.
            int fadeInN = Mathf.Min(count / 4, Mathf.RoundToInt(0.004f * clip.frequency));
            int fadeOutN = Mathf.Max(fadeInN, count / 4);
            // A linear ramp that starts from silence on the first frame.
            for (int i = 0; i < fadeInN; i++)
                for (int c = 0; c < ch; c++) data[i * ch + c] *= (float)i / fadeInN;
            // i counts back from the last frame. The gain is (i/N) squared, so the final frame is
            // silenced and the level rises as a quadratic curve going back into the slice.
            for (int i = 0; i < fadeOutN; i++) {
                float g = (float)i / fadeOutN;
                for (int c = 0; c < ch; c++) data[(count - 1 - i) * ch + c] *= g * g;
            }
            // The peak is measured after the fades, so the faded edges can never be the loudest
            // part.
            if (normalize) {   // raise the played part itself so every sound has the same peak level
                float peak = 0f;
                foreach (var v in data) peak = Mathf.Max(peak, Mathf.Abs(v));
                // Near-silent slices are left alone, which avoids dividing by a tiny peak.
                if (peak > 0.00001f) {
                    // 0.708 is about 10^(-3/20). For example, a peak of 0.2 gives a scale of 3.54.
                    float scale = 0.708f / peak;   // -3 dBFS
                    for (int i = 0; i < data.Length; i++) data[i] *= scale;
                }
            }
            // The clip name records the span, such as "Hit [1.5s+2s]". When length is 0, the span
            // shown is worked out from count and the clip's frequency.
            var sliced = AudioClip.Create($"{clip.name} [{start:0.###}s+{(length > 0f ? length : (float)count / clip.frequency):0.###}s]",
                count, ch, clip.frequency, false);
            // The runtime-made clip is kept out of saved scenes and assets.
            sliced.hideFlags = HideFlags.DontSave;
            sliced.SetData(data, 0);
            return sliced;
        }

        /// <summary>
        /// Clearing only drops the cache's references, so the next Resolve of each cue cuts its
        /// slice again.
        /// </summary>
        void OnDisable() { slices.Clear(); }
    }
}
