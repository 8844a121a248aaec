/*
 * Core enums for the four ball kinds, the groups settings fall into, and when a changed setting
 * takes effect.
 */
namespace ElteRel.Core
{
    public enum BallKind
    {
        Cue,
        Solid,
        Eight,
        Stripe
    }

    public enum SettingGroup
    {
        Physics,
        Shot,
        Visual
    }

    public enum SettingTiming
    {
        Immediate,
        NextContact,
        NextShot,
        Visual
    }
}
