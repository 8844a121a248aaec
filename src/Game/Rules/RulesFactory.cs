/*
 * Picks the rules object for a match: EightBallRules only for eight-ball in a vs-bot, two-player
 * or online game, and PracticeRules for every other combination.
 */
namespace ElteRel.Game.Rules
{
    /// <summary>Creates the state machine for the selected ruleset.</summary>
    public static class RulesFactory
    {
        public static IPoolRules Create(MatchOptions options, GameMode mode)
        {
            return options.Ruleset == RulesetId.EightBall
                && (mode == GameMode.VersusBot || mode == GameMode.TwoPlayer || mode == GameMode.Online)
                ? new EightBallRules(options, mode) as IPoolRules
                : new PracticeRules();
        }
    }
}
