/*
 * Phases of an online session from idle to ended or failed, and the local role.
 */
namespace ElteRel.Net
{
    public enum NetPhase
    {
        Idle,
        SigningIn,
        CreatingGame,
        WaitingForOpponent,
        JoiningGame,
        Connecting,
        Connected,
        InMatch,
        Ended,
        Failed
    }

    public enum NetRole
    {
        None,
        Host,
        Guest
    }
}
