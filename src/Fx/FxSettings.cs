/*
 * Exposes two animation switches kept in player data, and a rate limiter for emotes. Each setter
 * passes PlayerDataService.Mutate a delegate that reports whether it changed a value, returning
 * false when the value already matches. EmoteLimiter combines a minimum gap between uses with a
 * ring buffer of the latest MaxPerWindow use times.
 */
using System;
using ElteRel.Progression;

namespace ElteRel.Fx
{
    /// <summary>Player switches for animations, stored with the player data:
    /// one for gameplay effects, one for emotes.</summary>
    public static class FxSettings
    {
        public static bool GameplayAnimations => PlayerDataService.Data.gameplayAnimations;
        public static bool EmoteAnimations => PlayerDataService.Data.emoteAnimations;

        public static void SetGameplayAnimations(bool on) => PlayerDataService.Mutate(d =>
        {
            if (d.gameplayAnimations == on) return false;
            d.gameplayAnimations = on;
            return true;
        });

        public static void SetEmoteAnimations(bool on) => PlayerDataService.Mutate(d =>
        {
            if (d.emoteAnimations == on) return false;
            d.emoteAnimations = on;
            return true;
        });

        /// <summary>
        /// Any kind other than Emote follows the gameplay switch.
        /// </summary>
        public static bool Animates(FxKind kind) =>
            kind == FxKind.Emote ? EmoteAnimations : GameplayAnimations;
    }

    /// <summary>Cooldown plus a cap on uses within a sliding window.</summary>
    public sealed class EmoteLimiter
    {
        public readonly float Cooldown;
        public readonly int MaxPerWindow;
        public readonly float Window;
        /// <summary>
        /// Ring buffer of use times; once full, head is the oldest.
        /// </summary>
        readonly float[] recent;
        int count, head;
        float last = float.NegativeInfinity;

        public EmoteLimiter(float cooldown = 3f, int maxPerWindow = 6, float window = 60f)
        {
            Cooldown = cooldown;
            MaxPerWindow = maxPerWindow;
            Window = window;
            recent = new float[maxPerWindow];
        }

        public void Reset()
        {
            count = head = 0;
            last = float.NegativeInfinity;
        }

        /// <summary>
        /// Seconds until the next use is allowed. With defaults and uses at 0, 3, ... 15, a call at
        /// 18 clears the cooldown but waits 0+60-18=42 for the window.
        /// </summary>
        public float Wait(float now)
        {
            var wait = (last + Cooldown) - now;
            if (count >= MaxPerWindow) wait = Math.Max(wait, (recent[head] + Window) - now);
            return Math.Max(0f, wait);
        }

        public bool TryUse(float now)
        {
            if (Wait(now) > 0f) return false;
            last = now;
            if (count < MaxPerWindow)
            {
                // While filling, each use is appended after the stored ones.
                recent[(head + count) % MaxPerWindow] = now;
                count++;
            }
            else
            {
                // When full, the oldest time is overwritten and head moves to the next oldest.
                recent[head] = now;
                head = (head + 1) % MaxPerWindow;
            }
            return true;
        }
    }
}
