/*
 * Rule state as plain ints and bools, with fouls and groups split into one field each for players
 * 0 and 1.
 */
namespace ElteRel.Game.Rules
{
    public struct NetRulesState
    {
        public int Breaker;
        public bool BreakPending;
        public bool GameOver;
        public int Winner;
        public int LastFoul;
        public int Fouls0;
        public int Fouls1;
        public int Group0;
        public int Group1;
    }
}
