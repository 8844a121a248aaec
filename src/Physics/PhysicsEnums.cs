/*
 * Cast hit kinds, and physics event types numbered from 1, so the zero value is none of them.
 */
namespace ElteRel.Physics
{
    public enum CastHitType
    {
        None,
        Ball,
        Cushion
    }

    public enum PhysicsEventType
    {
        BallCollision = 1,
        CushionHit,
        BallPocketed,
        PocketRattle
    }
}
