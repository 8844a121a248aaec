/*
 * Serializable pair that maps a character id string to its theme cue.
 */
using System;

namespace ElteRel.Audio
{
    [Serializable]
    public struct CharacterTheme
    {
        public string characterId;
        public AudioCue cue;
    }
}
