/*
 * Games played and won for one difficulty, stored as an int.
 */
using System;

namespace ElteRel.Progression
{
    [Serializable]
    public struct DifficultyStats
    {
        public int difficulty;
        public int played;
        public int won;
    }
}
