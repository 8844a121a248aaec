using System;
using UnityEngine;

namespace ElteRel.Audio
{
    /// <summary>
    /// Tiny synthesized clips so the game already gives immediate feedback before any real
    /// sound design exists.
    /// </summary>
    public static class ProceduralClips
    {
        /// <summary>
        /// All clips are mono at this rate; 0.1 s of audio is 4410 samples.
        /// </summary>
        private const int SampleRate = 44100;

        /// <summary>Two-partial bell struck with a soft metallic attack.</summary>
        public static AudioClip Chime(string name, float seconds)
        {
            // At least one sample, since AudioClip.Create rejects a zero length; zero or negative
            // seconds still yields a clip.
            int count = Mathf.Max(1, (int)(SampleRate * seconds));
            float[] samples = new float[count];
            for (int index = 0; index < count; index++)
            {
                float time = index / (float)SampleRate;
                // Rises over the first 5 ms (time * 200 reaches 1) to avoid a click, then decays
                // by e^-6 per second.
                float envelope = Mathf.Exp(-time * 6f) * Mathf.Clamp01(time * 200f);
                // Second partial strikes a little later, like the second note of a pair.
                float delayed = time < 0.12f
                    ? 0f
                    : Mathf.Exp(-(time - 0.12f) * 5f) * Mathf.Clamp01((time - 0.12f) * 200f);
                float tone = envelope * Mathf.Sin(2 * Mathf.PI * 880f * time)
                    + delayed * Mathf.Sin(2 * Mathf.PI * 1318.5f * time);
                // Inharmonic ring for the bell character.
                tone += 0.25f * delayed * Mathf.Sin(2 * Mathf.PI * 2637f * time) * Mathf.Sin(2 * Mathf.PI * 6f * time);
                // In the worst case the partials sum to 2.25, and 2.25 * 0.45 ≈ 1.01, so the
                // output stays near full scale.
                samples[index] = tone * 0.45f;
            }
            return Build(name, samples);
        }

        /// <summary>Short decaying click: a sine tone mixed with seeded noise.</summary>
        public static AudioClip Click(string name, float frequency, float seconds)
        {
            int count = Mathf.Max(1, (int)(SampleRate * seconds));
            float[] samples = new float[count];
            // Seeded from the name's hash, so equal names in one run get identical noise; a null
            // name throws.
            System.Random rng = new System.Random(name.GetHashCode());
            for (int index = 0; index < count; index++)
            {
                float time = index / (float)SampleRate;
                // The time constant is a quarter of the clip, so the amplitude has fallen to e^-4
                // ≈ 0.02 by the end.
                float envelope = Mathf.Exp(-time / (seconds * 0.25f));
                float tone = Mathf.Sin(2 * Mathf.PI * frequency * time);
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Peak is (0.7 + 0.3) * 0.8 = 0.8 before decay.
                samples[index] = envelope * (0.7f * tone + 0.3f * noise) * 0.8f;
            }
            return Build(name, samples);
        }

        private static AudioClip Build(string name, float[] samples)
        {
            // One channel and not streamed, so SetData writes the whole buffer at offset 0.
            AudioClip clip = AudioClip.Create(name, samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
