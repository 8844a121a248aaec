/*
 * Progression enums: how abilities activate and whom they target, ability visuals and board
 * effects, cosmetic patterns and cue styles, currencies, defensive kinds, item kinds, match
 * results, purchase and reward outcomes, rank tiers, rarities and wager states.
 */
namespace ElteRel.Progression
{
    /// <summary>
    /// NextShot is zero, so an unset activation defaults to it.
    /// </summary>
    public enum AbilityActivation
    {
        NextShot,
        Timed,
        Targeted
    }

    public enum AbilityTarget
    {
        Self,
        Opponent
    }

    public enum AbilityVisual
    {
        None,
        Lightning,
        Fire,
        TimeStop,
        Focus,
        Spin,
        Power,
        Void,
        Poison,
        Sand,
        Smoke,
        Anchor
    }

    /// <summary>
    /// None is zero, so a default board effect does nothing.
    /// </summary>
    public enum BoardEffect
    {
        None,
        FreezeBoard,
        FireField,
        BlackHole,
        PoisonTrail,
        DesertDrift,
        SmokeBomb,
        AnchorDrop
    }

    public enum CarpetPattern
    {
        Damask,
        Lattice,
        Dragon,
        Tiger
    }

    public enum ChalkEffect
    {
        None,
        ArcaneTrail
    }

    public enum ClothPattern
    {
        Plain,
        Diamond,
        Pinstripe,
        Medallion,
        Starry,
        Showdown,
        Shinobi,
        Planks
    }

    public enum CueDecor
    {
        Points,
        SharpPoints,
        Diamonds,
        Spiral,
        Clockwork,
        Lightning,
        Scales,
        Cosmos,
        Plain
    }

    public enum CueStyle
    {
        Classic,
        WizardStaff,
        Frontier,
        Shinobi,
        Nautical
    }

    public enum Currency
    {
        Gold,
        Premium
    }

    public enum DefensiveKind
    {
        AbilityShield,
        AbilityBreaker,
        SealingCurse,
        CooldownReset
    }

    public enum ItemKind
    {
        Cue,
        Chalk,
        Consumable,
        Carpet,
        Cloth,
        Wheel,
        Table
    }

    /// <summary>
    /// Ordered Loss, Draw, Win, so the numeric value rises with the result.
    /// </summary>
    public enum MatchResult
    {
        Loss,
        Draw,
        Win
    }

    /// <summary>
    /// Purchased is zero, so a default-initialized status reads as a success.
    /// </summary>
    public enum PurchaseStatus
    {
        Purchased,
        Equipped,
        AlreadyOwned,
        InsufficientFunds,
        UnknownItem,
        NotForSale,
        InventoryFull,
        NotOwned,
        Busy,
        SaveFailed
    }

    public enum RankTier
    {
        Bronze,
        Silver,
        Gold,
        Diamond
    }

    /// <summary>
    /// Declared from Common to Mythic, so numeric comparison follows that order.
    /// </summary>
    public enum Rarity
    {
        Common,
        Rare,
        Epic,
        Legendary,
        Mythic
    }

    public enum RewardStatus
    {
        /// <summary>
        /// Granted is zero, so a default reward status reads as granted.
        /// </summary>
        Granted,
        AlreadyClaimed,
        NotEligible,
        Failed
    }

    /// <summary>
    /// Requested is zero; the other states cover escrow and play, then end as settled, refunded or
    /// rejected.
    /// </summary>
    public enum WagerState
    {
        Requested,
        Escrowed,
        InProgress,
        Settled,
        Refunded,
        Rejected
    }
}
