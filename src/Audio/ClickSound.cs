using System;
using System.Linq;
using UnityEngine;

namespace ElteRel.Audio {
    /// <summary>
    /// The soft round click on every screen from the main menu on (title buttons,
    /// Settings, Collection, Story selection): a sine blip gliding up in frequency
    /// and decaying, starting with a brief breath of noise, synthesised once and
    /// played (slightly randomised) through the effects volume.
    /// </summary>
    public static class ClickSound {
        public const int SampleRate = 44100;
        public const float Level = 0.7f;

        static AudioClip clip;
        static AudioSource source;

        /// <summary>How many clicks have played (tests).</summary>
        public static int Plays { get; private set; }

        public static AudioClip Clip => clip ? clip : (clip = Synthesize());

        public static void Play() {
            // When clicks are off or the volume is zero, this returns before a player object is
            // ever created.
            if (!AudioPrefs.ButtonSounds || AudioPrefs.EffectsVolume <= 0f) return;
            if (!source) {
                var player = new GameObject("ClickSound");
                // DontDestroyOnLoad works only in play mode. The one player object then lasts
                // across scenes.
                if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(player);
                source = player.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                // Lower numbers win in Unity (default 128), so clicks rank ahead of
                // default-priority sounds when voices run short.
                source.priority = 64;
            }
            source.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
            // With effects at 0.8, this plays at 0.8 × 0.7 = 0.56.
            source.PlayOneShot(Clip, AudioPrefs.EffectsVolume * Level);
            Plays++;
        }

        /// <summary>A curved water drop: two staggered bubbles (a main drip and an
        /// offset droplet), each a sine gliding up in frequency as it decays, starting
        /// with a breath of noise.</summary>
        public static AudioClip Synthesize() {
            const int n = 9702;   // ~0.22 s
            var data = new float[n];
            // A fixed seed makes the noise, and so the click, identical every time it is
            // synthesised.
            var random = new System.Random(7);

            // Arguments: start s, start Hz, end Hz, glide s, decay constant s, amplitude.
            Bubble(data, 0.004f, 520f, 1650f, 0.045f, 0.034f, 1.0f);   // main drip
            Bubble(data, 0.030f, 980f, 2300f, 0.030f, 0.022f, 0.32f);  // offset droplet

            // A breath of smoothed noise at the start.
            float smooth = 0f;
            for (int i = 0; i < n; i++) {
                float t = (float)i / SampleRate;
                if (t >= 0.006f) continue;
                float white = (float)(random.NextDouble() * 2.0 - 1.0);
                smooth += (white - smooth) * 0.35f;   // low-pass the noise
                data[i] += smooth * 0.18f * (1f - t / 0.006f);
            }

            // Normalise the sum, then a short fade-out at the end (no click).
            float peak = 1e-6f;
            foreach (float v in data) peak = Mathf.Max(peak, Mathf.Abs(v));
            for (int i = 0; i < n; i++) {
                // 441 frames is 10 ms at 44100 Hz. The last frame reaches 0.
                float fadeOut = Mathf.Clamp01((n - 1 - i) / 441f);   // ~10 ms
                data[i] = data[i] / peak * 0.85f * fadeOut;
            }

            var blip = AudioClip.Create("WaterDrop", n, 1, SampleRate, false);
            blip.SetData(data, 0);
            return blip;
        }

        // One bubble: a sine gliding f0 -> f1 over `glide` seconds as it decays.
        static void Bubble(float[] data, float start, float f0, float f1,
                           float glide, float tau, float amp) {
            double phase = 0;
            int from = (int)(start * SampleRate);
            for (int i = from; i < data.Length; i++) {
                float t = (i - from) / (float)SampleRate;
                float k = Mathf.Clamp01(t / glide);
                // At half the glide the exponent is 0.75, so the main drip sits near 1236 Hz on
                // its way from 520 to 1650.
                float f = f0 * Mathf.Pow(f1 / f0, 1f - (1f - k) * (1f - k));   // fast early, flattening: the bubble's bend
                // Phase is accumulated, so the changing frequency never jumps the waveform.
                phase += 2 * Math.PI * f / SampleRate;
                // A 1.5 ms attack, then exponential decay with time constant tau.
                float env = Mathf.Clamp01(t / 0.0015f) * Mathf.Exp(-t / tau);
                if (env < 1e-4f && t > glide) break;
                data[i] += (float)Math.Sin(phase) * env * amp;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { clip = null; source = null; Plays = 0; }
    }
}
