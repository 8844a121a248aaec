/*
 * Serializable cue look: style and inlay decor, six part colours, and a glow strength.
 */
using System;
using UnityEngine;

namespace ElteRel.Progression
{
    [Serializable]
    public struct CueSkin
    {
        [Tooltip("Shape and decoration (Classic, or a themed cue such as the Wizard Stick).")]
        public CueStyle style;
        [Tooltip("Classic cues: the inlay pattern on the forearm and sleeve.")]
        public CueDecor decor;
        public Color shaft;
        public Color forearm;
        public Color points;
        public Color wrap;
        public Color sleeve;
        public Color rings;
        /// <summary>
        /// Range limits the inspector slider to 0 to 2; 0 means no emission.
        /// </summary>
        [Tooltip("Emission on the inlays (0 = none). Used by the anime cues.")]
        [Range(0f, 2f)]
        public float glow;
    }
}
