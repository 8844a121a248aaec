using System;
using UnityEngine;

namespace ElteRel.Audio {
    /// <summary>
    /// The player's audio choices, persisted in PlayerPrefs: the effects volume and the
    /// music volume (0..1, 1 = full), the music mute, and the button clicks. Every
    /// change fires <see cref="Changed"/>; the audio players follow it live.
    /// </summary>
    public static class AudioPrefs {
        public const float DefaultEffectsVolume = 0.8f;
        public const float DefaultMusicVolume = 0.5f;

        const string EffectsKey = "ElteRel.Volume";
        const string MusicKey = "ElteRel.MusicVolume";
        const string MusicMutedKey = "ElteRel.MusicMuted";
        const string ButtonSoundsKey = "ElteRel.ButtonSounds";

        public static event Action Changed;

        public static float EffectsVolume {
            // Clamped on read too, so a stored out-of-range value never reaches a source.
            get => Mathf.Clamp01(PlayerPrefs.GetFloat(EffectsKey, DefaultEffectsVolume));
            set => Set(EffectsKey, Mathf.Clamp01(value));
        }

        public static float MusicVolume {
            get => Mathf.Clamp01(PlayerPrefs.GetFloat(MusicKey, DefaultMusicVolume));
            set => Set(MusicKey, Mathf.Clamp01(value));
        }

        /// <summary>Turns the menu (and Story) music off until un-muted.</summary>
        public static bool MusicMuted {
            get => PlayerPrefs.GetInt(MusicMutedKey, 0) != 0;
            set {
                // For the same value there is no write and no Changed, so refreshing a toggle does
                // not notify listeners.
                if (MusicMuted == value) return;
                PlayerPrefs.SetInt(MusicMutedKey, value ? 1 : 0);
                PlayerPrefs.Save();
                Changed?.Invoke();
            }
        }

        /// <summary>The soft click on the main menu buttons (UI only; the breaks never click)
        /// and on the Story Mode buttons.</summary>
        public static bool ButtonSounds {
            // Defaults to 1: clicks are on until the player turns them off.
            get => PlayerPrefs.GetInt(ButtonSoundsKey, 1) != 0;
            set {
                if (ButtonSounds == value) return;
                PlayerPrefs.SetInt(ButtonSoundsKey, value ? 1 : 0);
                PlayerPrefs.Save();
                Changed?.Invoke();
            }
        }

        /// <summary>What the music player plays with: off while muted.</summary>
        public static float EffectiveMusicVolume => MusicMuted ? 0f : MusicVolume;

        /// <summary>Back to the shipped sound settings (80% effects, half music, unmuted,
        /// clicks on): the Settings screen's Restore Defaults.</summary>
        public static void ResetToDefaults() {
            PlayerPrefs.SetFloat(EffectsKey, DefaultEffectsVolume);
            PlayerPrefs.SetFloat(MusicKey, DefaultMusicVolume);
            PlayerPrefs.SetInt(MusicMutedKey, 0);
            PlayerPrefs.SetInt(ButtonSoundsKey, 1);
            PlayerPrefs.Save();
            // Fires even when every value was already at its default.
            Changed?.Invoke();
        }

        static void Set(string key, float value) {
            // Without HasKey, setting 0 on a never-stored key would compare equal to GetFloat's 0
            // and be dropped, leaving the default in force.
            if (PlayerPrefs.HasKey(key) && Mathf.Approximately(PlayerPrefs.GetFloat(key), value))
                return;
            PlayerPrefs.SetFloat(key, value);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
