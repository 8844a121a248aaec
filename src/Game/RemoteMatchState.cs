using ElteRel.Physics;
using ElteRel.Game.Rules;

namespace ElteRel.Game
{
    /// <summary>The authoritative table snapshot shared by casual match messages and tournament stage messages.</summary>
    public sealed class RemoteMatchState
    {
        public int Sequence;
        public int Rack;
        public int ShotCount;
        public GameState State;
        public int CurrentPlayer;
        public BallInHandZone BallInHand;
        public NetRulesState Rules;
        public RuleDecision Decision;
        public ShotInfo? LastShot;
        public BallState[] Balls;
        /// <summary>
        /// Starts as an empty string rather than null, so readers can use it without a null check.
        /// </summary>
        public string Status = "";
        public int StageTurn = -1;
    }
}
