/*
 * Applies a chosen option id to a pending decision to get an outcome, and picks an option id for a
 * bot.
 */
namespace ElteRel.Game
{
    public interface IDecisionRules
    {
        ShotOutcome ApplyDecision(PoolGameManager game, RuleDecision decision, string optionId);
        string BotDecision(PoolGameManager game, RuleDecision decision);
    }
}
