/*
 * Supplies the rules for a single-player Physics Lab session by forwarding every rule callback,
 * unchanged, to a PracticeRules instance it owns. It adds only a display name built from the
 * loaded configuration's name.
 */
using ElteRel.Core;

namespace ElteRel.Game
{
    /// <summary>
    /// Physics Lab rules: practice semantics with an identifier of the loaded
    /// experiment configuration.
    /// </summary>
    public sealed class ExperimentRules : IPoolRules
    {
        readonly string configName;
        /// <summary>
        /// Each ExperimentRules creates its own PracticeRules with it and delegates all shot
        /// handling to that instance.
        /// </summary>
        readonly PracticeRules practice = new PracticeRules();

        public ExperimentRules(string configName)
        {
            // A null or empty name becomes "Custom", so DisplayName then reads "Physics Lab:
            // Custom".
            this.configName = string.IsNullOrEmpty(configName) ? "Custom" : configName;
        }

        public string DisplayName => "Physics Lab: " + configName;

        public string ConfigName => configName;

        /// <summary>
        /// Fixed at one player, whatever the configuration.
        /// </summary>
        public int PlayerCount => 1;

        public void OnNewRack(PoolGameManager game) => practice.OnNewRack(game);

        public void OnShotStarted(PoolGameManager game, ShotRecord shot)
            => practice.OnShotStarted(game, shot);

        public void OnCollision(PoolGameManager game, ShotRecord shot, CollisionInfo collision)
            => practice.OnCollision(game, shot, collision);

        public void OnBallPocketed(PoolGameManager game, ShotRecord shot, BallPocketedInfo pocketed)
            => practice.OnBallPocketed(game, shot, pocketed);

        public ShotOutcome EvaluateShot(PoolGameManager game, ShotRecord shot)
            => practice.EvaluateShot(game, shot);
    }
}
