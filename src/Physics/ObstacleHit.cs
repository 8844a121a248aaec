/*
 * Records a ball hitting an obstacle: both ids, the hit position and the speed.
 */
using UnityEngine;

namespace ElteRel.Physics
{
    public struct ObstacleHit
    {
        public int ball;
        public int obstacle;
        public Vector2 position;
        public float speed;
    }
}
