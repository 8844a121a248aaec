/*
 * Holds an item's bonuses as fractions. Two blocks add field by field through the + operator,
 * IsEmpty reports that no field is positive, and Describe turns the positive fields into percent
 * text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Progression
{
    /// <summary>The flat stat block items grant: fractions added together by Combine.</summary>
    [Serializable]
    public struct ShotStats
    {
        [Tooltip("Extra full-power cue-ball speed, as a fraction (0.06 = +6%). Capped by ItemCatalog.MaxPowerBonus and the physics speed cap.")]
        [Range(0f, 0.15f)] public float powerBonus;
        [Tooltip("Extra aiming-guide length, as a fraction (visual only, the guide stays accurate).")]
        [Range(0f, 0.6f)] public float guideBonus;
        [Tooltip("Extra spin from the same cue-tip offset, as a fraction.")]
        [Range(0f, 0.5f)] public float spinBonus;

        public bool IsEmpty => powerBonus <= 0f && guideBonus <= 0f && spinBonus <= 0f;

        /// <summary>
        /// No clamping happens here. A cue's 0.10 power plus a chalk's 0.08 gives 0.18, above the
        /// field's 0.15 Range; the tooltip places the cap in ItemCatalog.
        /// </summary>
        public static ShotStats operator +(ShotStats a, ShotStats b) => new ShotStats
        {
            powerBonus = a.powerBonus + b.powerBonus,
            guideBonus = a.guideBonus + b.guideBonus,
            spinBonus = a.spinBonus + b.spinBonus,
        };

        public string Describe()
        {
            var parts = new List<string>();
            // A power bonus of 0.06 prints "+6% max power". With no positive field, Join returns
            // an empty string.
            if (powerBonus > 0f) parts.Add($"+{powerBonus * 100f:0}% max power");
            if (guideBonus > 0f) parts.Add($"+{guideBonus * 100f:0}% guide length");
            if (spinBonus > 0f) parts.Add($"+{spinBonus * 100f:0}% spin");
            return string.Join(", ", parts);
        }
    }
}
