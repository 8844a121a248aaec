/*
 * Story enums: character poses, the dialogue moments a character reacts to, the reasons a duel can
 * be blocked, and portrait frame styles.
 */
namespace ElteRel.Story
{
    public enum CharacterPose
    {
        Casual,
        Playful,
        Thinking,
        Upset
    }

    /// <summary>
    /// Many cues come in player and character pairs for the same event, alongside duel, ship and
    /// insurance moments.
    /// </summary>
    public enum DialogueCue
    {
        MatchStart,
        PlayerMissedEverything,
        PlayerMissed,
        PlayerFoul,
        PlayerScratch,
        PlayerPot,
        PlayerGreatShot,
        CharacterPot,
        CharacterGreatShot,
        CharacterMistake,
        CharacterThinking,
        CharacterShield,
        CharacterAbility,
        ShieldBlocked,
        PlayerWins,
        CharacterWins,
        DuelChallenge,
        DuelCharacterWins,
        DuelPlayerWins,
        CharacterSmokeBomb,
        CharacterKunai,
        CharacterAnchorDrop,
        ShipEventStarts,
        ShipChallengeCleared,
        ShipChallengeFailed,
        CharacterInsurance,
        InsurancePaidOut
    }

    /// <summary>
    /// None is zero, so a default DuelBlock blocks nothing; each other value names one blocking
    /// reason.
    /// </summary>
    public enum DuelBlock
    {
        None,
        NotAtRest,
        Break,
        BallInHand,
        Decision,
        Busy
    }

    public enum PortraitFrameStyle
    {
        Royal,
        Wizard,
        Frontier,
        Shadow,
        Nautical
    }
}
