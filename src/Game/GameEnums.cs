/*
 * Game enums for ball-in-hand zones, collision kinds, difficulties, modes, states, lab demos and
 * cue-ball placement verdicts.
 */
namespace ElteRel.Game
{
    public enum BallInHandZone
    {
        None,
        Anywhere,
        Kitchen
    }

    public enum CollisionKind
    {
        Ball,
        Cushion
    }

    /// <summary>
    /// Normal is zero rather than Easy, so a default Difficulty is Normal; FriendDifficulty is a
    /// separate byte-backed scale that starts at Standard.
    /// </summary>
    public enum Difficulty
    {
        Normal,
        Easy,
        Hard
    }

    public enum FriendDifficulty : byte
    {
        Standard,
        Easy,
        Medium,
        Hard
    }

    public enum GameMode
    {
        Practice,
        VersusBot,
        TwoPlayer,
        Experiment,
        Online
    }

    public enum GameState
    {
        /// <summary>
        /// Error is the zero value, so an uninitialized GameState reads as Error.
        /// </summary>
        Error,
        Aiming,
        Simulating,
        PlacingCueBall,
        GameOver,
        AwaitingDecision
    }

    public enum LabDemoKind
    {
        Break,
        Straight,
        Bank
    }

    public enum PlacementVerdict
    {
        /// <summary>
        /// Valid is zero; every other verdict names one reason a placement is refused.
        /// </summary>
        Valid,
        NotAllowed,
        OffTable,
        InPocket,
        OverlapsBall,
        OutsideKitchen,
        Blocked
    }
}
