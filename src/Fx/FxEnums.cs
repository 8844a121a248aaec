/*
 * Enums for effects: easing curve names, emote ids, the screen anchor an effect attaches to, and
 * the category of an effect.
 */
namespace ElteRel.Fx
{
    public enum Ease
    {
        Linear,
        InQuad,
        OutQuad,
        InOutQuad,
        OutCubic,
        InCubic,
        OutBack,
        OutElastic,
        InBack
    }

    /// <summary>
    /// Byte-backed, so each emote fits in one byte; None is zero and so the default.
    /// </summary>
    public enum EmoteId : byte
    {
        None,
        Laugh,
        ThumbsUp,
        Facepalm,
        Surprised,
        Celebrate,
        Sad,
        Respect
    }

    public enum FxAnchor
    {
        PlayerTab,
        TopBand
    }

    public enum FxKind
    {
        Emote,
        Ability,
        Item,
        Cosmetic
    }
}
