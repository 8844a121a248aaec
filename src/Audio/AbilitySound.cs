/*
 * Serializable pair that maps an ability id string to the audio cue for it.
 */
using System;

namespace ElteRel.Audio
{
    [Serializable]
    public struct AbilitySound
    {
        public string abilityId;
        public AudioCue cue;
    }
}
