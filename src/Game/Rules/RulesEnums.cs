/*
 * Rules enums for ball groups, shot forecasts, foul kinds, rack patterns, ruleset completeness and
 * ruleset ids.
 */
namespace ElteRel.Game.Rules
{
    public enum BallGroup
    {
        /// <summary>
        /// None is zero, so a player with no assigned group defaults to None.
        /// </summary>
        None,
        Solids,
        Stripes
    }

    public enum Forecast
    {
        Win,
        Continue,
        TurnOver,
        Foul,
        Loss
    }

    public enum Foul
    {
        /// <summary>
        /// None is zero, so an unset foul means no foul.
        /// </summary>
        None,
        Scratch,
        NoContact,
        WrongBallFirst,
        NoRail,
        KitchenViolation,
        IllegalBreak,
        OpponentBall
    }

    public enum RackPattern
    {
        Settings,
        EightBall
    }

    public enum RuleStatus
    {
        Complete,
        Partial,
        NotImplemented,
        Unofficial
    }

    public enum RulesetId
    {
        EightBall,
        Practice
    }
}
