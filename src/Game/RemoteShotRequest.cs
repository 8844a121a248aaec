/*
 * Plain struct describing a shot from another player: player, rack and shot number, aim direction,
 * power, spin, cue ball position, whether it was placed by hand, and the call.
 */
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Game
{
    public struct RemoteShotRequest
    {
        public int Player;
        public int Rack;
        public int ShotCount;
        public Vector2 Direction;
        public float Power;
        public ShotSpin Spin;
        public Vector2 CueBall;
        public bool PlacedByHand;
        public CalledShot Call;
    }
}
