// Stand-in for the Unity engine (not Unity's code): audio, sources and the listener with no sound device, written from the game's calls.
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
        static bool paused;
        static float pausedSince, pausedTotal;

        public static float volume { get; set; } = 1f;

        public static bool pause
        {
            get => paused;
            set
            {
                if (value == paused) return;
                if (value) pausedSince = Time.unscaledTime;
                else pausedTotal += Time.unscaledTime - pausedSince;
                paused = value;
            }
        }

        // Unscaled game time that stands still while the listener is paused.
        internal static float Clock => Time.unscaledTime - pausedTotal - (paused ? Time.unscaledTime - pausedSince : 0f);
    }

    // Nothing is heard. Playback is kept as a position moving with unscaled game time (times the pitch), so
    // time and isPlaying read as they would while the clip plays: a clip that is not looped stops at its end.
    public class AudioSource : MonoBehaviour
    {
        AudioClip clipValue;
        bool playing, paused;
        float anchorPos, anchorClock;   // while playing: the position anchorPos at the clock anchorClock
        float heldPos;                  // while paused: the position
        float startAt;                  // the position the next Play starts from, set through time
        float pausedAt, oneShotsEnd = -1f;
        float volumeValue = 1f, pitchValue = 1f, blend;
        int priorityValue = 128;

        float Clock => ignoreListenerPause ? Time.unscaledTime : AudioListener.Clock;
        float Length => clipValue ? clipValue.length : 0f;

        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool ignoreListenerPause { get; set; }
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }
        public float spatialBlend { get => blend; set => blend = Mathf.Clamp01(value); }
        public int priority { get => priorityValue; set => priorityValue = Mathf.Clamp(value, 0, 256); }

        // A different clip stops what was playing.
        public AudioClip clip
        {
            get => clipValue;
            set
            {
                if (ReferenceEquals(value, clipValue)) return;
                playing = paused = false;
                startAt = 0f;
                clipValue = value;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (paused) return false;
                Settle();
                return playing || oneShotsEnd > Clock;
            }
        }

        // The playback position in seconds; setting it while playing seeks, otherwise it is where Play starts.
        public float time
        {
            get
            {
                if (!clipValue) return 0f;
                if (paused) return heldPos;
                Settle();
                return playing ? Running() : startAt;
            }
            set
            {
                float t = Mathf.Clamp(value, 0f, Length);
                if (paused) heldPos = t;
                else if (playing) { anchorPos = t; anchorClock = Clock; }
                else startAt = t;
            }
        }

        float Rate => Mathf.Abs(pitchValue);

        float Running()
        {
            float pos = anchorPos + Mathf.Max(0f, Clock - anchorClock) * Rate;
            return loop && Length > 0f ? Mathf.Repeat(pos, Length) : pos;
        }

        // A clip that is not looped has stopped once its end has passed.
        void Settle()
        {
            if (playing && !paused && !loop && (!clipValue || Running() >= Length)) { playing = false; startAt = 0f; }
        }

        // A disabled source does not play, as in the engine.
        public void Play()
        {
            if (isActiveAndEnabled) Begin(startAt);
        }

        void Begin(float from)
        {
            if (!clipValue) return;
            playing = true;
            paused = false;
            anchorPos = from;
            anchorClock = Clock;
            startAt = 0f;
        }

        public void PlayDelayed(float delay)
        {
            Play();
            if (playing) anchorClock += Mathf.Max(0f, delay);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!clip || !isActiveAndEnabled) return;
            float end = Rate > 0f ? Clock + clip.length / Rate : float.MaxValue;
            if (end > oneShotsEnd) oneShotsEnd = end;
        }

        public void Stop()
        {
            playing = paused = false;
            startAt = 0f;
            oneShotsEnd = -1f;
        }

        public void Pause()
        {
            if (paused || !isPlaying) return;
            heldPos = playing ? Running() : 0f;
            pausedAt = Clock;
            paused = true;
        }

        public void UnPause()
        {
            if (!paused) return;
            paused = false;
            anchorPos = heldPos;
            anchorClock = Clock;
            if (oneShotsEnd >= 0f) oneShotsEnd += Clock - pausedAt;
        }

        protected virtual void OnEnable()
        {
            if (playOnAwake) Begin(0f);
        }

        protected virtual void OnDisable() => Stop();
    }
}
