using ElteRel.Game.Rules;
using UnityEngine;

namespace ElteRel.Game
{
    /// The hint text that reports why a shot can't be taken as the player currently aims it, based on the
    /// rules' first-contact check.
    public static class AimAdvice
    {
        public const string HitYourGroup = "Hit your group first";
        public const string EightNotYet = "The 8 can't be hit first until your group is cleared";
        public const string EightOpenTable = "Open table: hit any ball but the 8 first";
        public const string HitTheEight = "Hit the 8 first";

        /// Why <paramref name="firstBall"/> (what the cue currently lines up with; 0 = nothing) isn't a
        /// legal first ball for <paramref name="player"/> right now, or null when it is legal or can't be
        /// determined (uninitialized game, rules without a target contract, or nothing aimed at).
        /// 8-ball explains the specific reason from the player's group and whether it's cleared; other
        /// target-contract modes state only the aggregate fact.
        public static string For(PoolGameManager game, int player, int firstBall)
        {
            // !game uses Unity's object test, so a destroyed manager counts as missing; firstBall
            // 0 means nothing is aimed at.
            if (!game || !game.IsInitialized || firstBall < 1
                || game.Rules is not ITargetRules target) return null;
            if (target.IsLegalFirstContact(game, player, firstBall)) return null;

            if (game.Rules is EightBallRules eightBall)
            {
                // Only illegal aims get here, so an illegal 8 means either no group is assigned
                // yet or the group is not cleared.
                if (firstBall == 8)
                    return eightBall.GroupOf(player) == BallGroup.None ? EightOpenTable : EightNotYet;
                // Once the group is cleared, any non-8 ball is illegal, so the advice points at
                // the 8.
                return eightBall.GroupCleared(game, player) ? HitTheEight : HitYourGroup;
            }
            return "Not a legal first ball";
        }
    }
}
