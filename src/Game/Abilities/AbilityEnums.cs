/*
 * Enums for abilities: event kinds, the reasons an activation can fail, per-ability status, black
 * hole placement phases, and actions sent for a remote player.
 */
namespace ElteRel.Game.Abilities
{
    public enum AbilityEventKind
    {
        Armed,
        Disarmed,
        Fired,
        Started,
        Ended,
        ShieldRaised,
        Blocked,
        Broken,
        Cursed,
        SealStarted,
        SealEnded,
        CooldownReset,
        Ready,
        ActivationBlocked
    }

    /// <summary>
    /// None is the zero value, so a default failure means no failure.
    /// </summary>
    public enum AbilityFailure
    {
        None,
        Disabled,
        NoAbility,
        NotYourTurn,
        NotNow,
        Sealed,
        OnCooldown,
        AlreadyArmed,
        AlreadyActive,
        UsedUp,
        SpinUnavailable,
        NotArmed,
        ItemsDisabled,
        NoItem,
        ItemLimit,
        NoOpponent,
        NothingToCancel,
        AlreadyRunning,
        AlreadySealed,
        NotOnCooldown,
        NotResettable,
        ShieldAlreadyRaised,
        SaveFailed,
        BadTarget
    }

    /// <summary>
    /// Disabled comes before None, so a default-initialized status reads as Disabled.
    /// </summary>
    public enum AbilityStatus
    {
        Disabled,
        None,
        Ready,
        Armed,
        Active,
        Cooldown,
        Sealed,
        UsedUp
    }

    public enum BlackHolePhase
    {
        None,
        PlacingBlackHole,
        PullingBallIn,
        PlacingDestination,
        EjectingBall
    }

    /// <summary>
    /// Byte-backed so each remote action fits in one byte.
    /// </summary>
    public enum RemoteAbilityAction : byte
    {
        Press,
        PlaceHole,
        Destination,
        Cancel
    }
}
