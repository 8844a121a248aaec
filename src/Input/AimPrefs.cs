using UnityEngine;

namespace ElteRel.Input
{
    /// <summary>
    /// How much the cue and the cue ball move for each bit you drag the mouse.
    ///
    /// 1.0 is the standard feel. Raise it (up to 2x) for bigger adjustments per drag, lower it
    /// (down to 0.3x) for finer nudges. A preference, so it's remembered without needing an account.
    /// </summary>
    public static class AimPrefs
    {
        public const float Min = 0.3f;
        public const float Max = 2f;
        public const float Default = 1f;
        private const string Key = "ElteRel.AimSensitivity";

        public static float Sensitivity
        {
            get
            {
                float v = PlayerPrefs.GetFloat(Key, Default);
                // A saved NaN/Infinity would poison every aim after it (the whole drag struct), so it's
                // replaced rather than clamped: Mathf.Clamp on NaN isn't guaranteed to do anything useful.
                if (float.IsNaN(v) || float.IsInfinity(v)) v = Default;
                // A stored value outside 0.3–2, such as 5, still reads back as 2.
                return Mathf.Clamp(v, Min, Max);
            }
            set
            {
                float v = (float.IsNaN(value) || float.IsInfinity(value)) ? Default : Mathf.Clamp(value, Min, Max);
                // Only write (and only notify) when it actually changed, so dragging the slider doesn't
                // hit PlayerPrefs on every pixel; Save() flushes it once, on release.
                if (Mathf.Abs(v - Sensitivity) < 0.0001f && PlayerPrefs.HasKey(Key)) return;
                PlayerPrefs.SetFloat(Key, v);
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// The tolerance is the same as Describe's, so 1.004 counts as standard and shows as "1.0×
        /// (standard)".
        /// </summary>
        public static bool IsStandard => Mathf.Abs(Sensitivity - Default) < 0.005f;

        /// <summary>
        /// "0.0#" shows one or two decimals: 1.5 gives "1.5×", 0.35 gives "0.35×".
        /// </summary>
        public static string Describe(float v) => Mathf.Abs(v - 1f) < 0.005f ? "1.0× (standard)" : $"{v:0.0#}×";

        /// <summary>Flush the preference to disk once, e.g. when the slider is released.</summary>
        public static void Save() => PlayerPrefs.Save();

        /// <summary>Back to the default 1:1 aim.</summary>
        public static void ResetToDefault() => Sensitivity = Default;

        /// <summary>
        /// This clears subscribers left over from a previous play session, so stale handlers don't
        /// fire.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Changed = null;
        public static event System.Action Changed;
    }
}
