using System;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>Where an Anchor Drop is in its life.</summary>
    public enum AnchorPhase
    {
        /// <summary>
        /// Dropped and holding the cue ball where it was caught while its owner aims. The fall
        /// itself is only the picture (<see cref="AnchorDropSettings.dropDelay"/>); the hold starts
        /// the moment it is dropped.
        /// </summary>
        Falling,

        /// <summary>Let go: the cue ball went on along the aim and the same shot plays out.</summary>
        Released,

        /// <summary>Finished; it holds and moves nothing.</summary>
        Ended
    }

    /// <summary>
    /// One Anchor Drop: a heavy anchor dropped onto its owner's rolling cue ball.
    ///
    /// <see cref="Drop"/> stops the cue ball dead where it is and pins it there: it keeps no speed
    /// and no spin, and a ball that runs into it glances off as off a post, since an anchored ball
    /// does not get knocked away. The other balls carry on as they were, and the shot is held open
    /// while the anchor holds, so it is never judged with the cue ball waiting. The owner aims
    /// (<see cref="SetAim"/>); <see cref="Release"/> lets go, and the cue ball goes on along the aim
    /// at <see cref="AnchorDropSettings.keepSpeed"/> of the speed it was caught at, never below
    /// <see cref="AnchorDropSettings.minSpeed"/>. An anchor nobody lets go releases by itself
    /// along the current aim after <see cref="AnchorDropSettings.aimSeconds"/>, so a shot never
    /// stalls. It is the same shot throughout: no second strike, no extra turn.
    ///
    /// <para>Local play only: the caller never drops one online, so it reads and writes the
    /// physics world directly.</para>
    /// </summary>
    public sealed class AnchorDrop : IBoardStepEffect
    {
        /// <summary>
        /// How many times its own mass the pinned cue ball weighs: heavy enough that a ball running
        /// into it bounces off and the cue ball barely stirs before the next step puts it back.
        /// </summary>
        const float PinnedMass = 40f;

        /// <summary>0 or 1: whose cue ball it caught.</summary>
        public readonly int Owner;

        public readonly AnchorDropSettings Settings;

        /// <summary>Where the cue ball was caught, and where it is held until released.</summary>
        public readonly Vector2 Spot;

        /// <summary>The way the cue ball was rolling when caught (unit length; +x if it had no heading).</summary>
        public readonly Vector2 CaughtDirection;

        /// <summary>The cue ball's speed when caught (m/s).</summary>
        public readonly float CaughtSpeed;

        public AnchorPhase State { get; private set; } = AnchorPhase.Falling;

        /// <summary>The way the cue ball goes on when released (unit length). Starts along
        /// <see cref="CaughtDirection"/>.</summary>
        public Vector2 Aim { get; private set; }

        /// <summary>Seconds since it was dropped, on the clock <see cref="Tick"/> runs.</summary>
        public float Age { get; private set; }

        /// <summary>
        /// The speed the cue ball goes on at: keepSpeed of the caught speed, raised to minSpeed.
        /// A change of direction, never extra power. Caught at 2 m/s with the defaults it goes on
        /// at 1.8; caught at 0.3 it goes on at 0.5.
        /// </summary>
        public float ReleaseSpeed => Mathf.Max(Settings.keepSpeed * CaughtSpeed, Settings.minSpeed);

        /// <summary>Raised once, when it lets go (by its owner, by its own clock, or because the
        /// shot was settled under it).</summary>
        public event Action<AnchorDrop> Released;

        readonly PoolGameManager game;
        bool pinned;

        AnchorDrop(PoolGameManager game, int owner, AnchorDropSettings settings, Vector2 spot, Vector2 velocity)
        {
            this.game = game;
            Owner = owner;
            Settings = settings;
            Spot = spot;
            CaughtSpeed = velocity.magnitude;
            // A ball caught with no heading at all still needs a way to go; +x is the table's length.
            CaughtDirection = CaughtSpeed > 1e-4f ? velocity / CaughtSpeed : Vector2.right;
            Aim = CaughtDirection;
        }

        /// <summary>
        /// True while <paramref name="owner"/>'s shot is being played and the cue ball still rolls
        /// faster than <paramref name="minSpeed"/>: the only time an anchor can catch it. A frozen
        /// board has every ball stopped, so it never counts.
        /// </summary>
        public static bool CueRolling(PoolGameManager game, int owner, float minSpeed)
        {
            if (!game || !game.IsInitialized || game.State != GameState.Simulating || game.Frozen) return false;
            // The shot record names the shooter; between records the player on roll is the shooter.
            int shooter = game.CurrentShot != null ? game.CurrentShot.Shot.Player : game.CurrentPlayer;
            if (shooter != owner) return false;
            var cue = game.GetBall(0);
            return cue.IsActive && cue.Velocity.magnitude > minSpeed;
        }

        /// <summary>
        /// Drops an anchor on the cue ball now: it stops where it is and stays pinned there. Null
        /// when there is no shot in play or no cue ball on the table to catch.
        /// </summary>
        public static AnchorDrop Drop(PoolGameManager game, int owner, AnchorDropSettings settings)
        {
            if (!game || !game.IsInitialized || game.PhysicsWorld == null) return null;
            if (game.State != GameState.Simulating || !game.IsBallActive(0)) return null;
            var cue = game.PhysicsWorld.GetBall(0);
            var anchor = new AnchorDrop(game, owner, settings, cue.Position, cue.Velocity);
            anchor.Pin();
            return anchor;
        }

        /// <summary>Turns the aim while it holds. A zero or broken direction is ignored, so the
        /// last good aim stands.</summary>
        public void SetAim(Vector2 direction)
        {
            if (State != AnchorPhase.Falling) return;
            if (!float.IsFinite(direction.x) || !float.IsFinite(direction.y) || direction.sqrMagnitude < 1e-8f) return;
            Aim = direction.normalized;
        }

        /// <summary>
        /// Runs the anchor's clock. The caller stops calling it while the game is paused, so the
        /// aiming time does not run out under the pause menu.
        /// </summary>
        public void Tick(float dt)
        {
            if (State == AnchorPhase.Ended) return;
            // Age keeps running after the release, so the picture of the fall can finish.
            Age += Mathf.Max(0f, dt);
            if (State != AnchorPhase.Falling) return;
            // The shot was settled under it (a Time Freeze judged it, the game ended): it lets
            // go where the ball lies, and Release sends nothing anywhere.
            if (!game || game.State != GameState.Simulating)
            {
                Release();
                return;
            }
            // It never lets go by itself before it has even landed. With the defaults that is
            // 10 seconds after the drop.
            if (Age >= Mathf.Max(Settings.aimSeconds, Settings.dropDelay)) Release();
        }

        /// <summary>
        /// Lets go: the cue ball goes on from where it is held along <see cref="Aim"/> at
        /// <see cref="ReleaseSpeed"/>, and the shot may settle again. Only once, and only while it holds.
        /// </summary>
        public void Release()
        {
            if (State != AnchorPhase.Falling) return;
            State = AnchorPhase.Released;
            Unpin();
            // The ball goes on only within the shot it was caught in; once that shot is over the
            // anchor simply lets go.
            if (game && game.IsInitialized && game.State == GameState.Simulating && game.IsBallActive(0))
            {
                var world = game.PhysicsWorld;
                // The cap keeps the shove inside the table's speed limit when one is set.
                float speed = ReleaseSpeed;
                float max = game.Settings.physics.maxSpeed;
                if (max > 0f) speed = Mathf.Min(speed, max);
                world.SetBall(0, world.GetBall(0).Position, Aim * speed, true);
            }
            Released?.Invoke(this);
        }

        /// <summary>
        /// Finishes it. One still holding lets go where the ball lies without sending it anywhere
        /// (the match is being torn down or moved on), and raises no <see cref="Released"/>.
        /// </summary>
        public void End()
        {
            if (State == AnchorPhase.Ended) return;
            Unpin();
            State = AnchorPhase.Ended;
        }

        /// <summary>
        /// Scheduler entry (<see cref="IBoardStepEffect"/>): after every physics step, while it
        /// holds, the cue ball is put back on its spot at rest. Removes itself once it lets go.
        /// </summary>
        public void AfterStep(PoolGameManager game, float dt)
        {
            if (State != AnchorPhase.Falling) { game.RemoveStepEffect(this); return; }
            var world = game.PhysicsWorld;
            var cue = world.GetBall(0);
            if (!cue.IsActive) return;
            // Written only when something moved it, so a quiet hold costs no writes.
            if (cue.Velocity.sqrMagnitude > 0f || (cue.Position - Spot).sqrMagnitude > 1e-10f)
                world.SetBall(0, Spot, Vector2.zero, true);
            if (cue.Spin.sqrMagnitude > 0f) world.SetBallSpin(0, Vector3.zero);
        }

        void Pin()
        {
            var world = game.PhysicsWorld;
            // Stopped dead: no speed and no spin left to carry it on.
            world.SetBall(0, Spot, Vector2.zero, true);
            world.SetBallSpin(0, Vector3.zero);
            world.SetBallMass(0, game.Settings.MassOf(0) * PinnedMass);
            // Every ball may come to rest while it holds; the shot must still wait for the release.
            game.HoldShot(this, true);
            game.AddStepEffect(this);
            pinned = true;
        }

        void Unpin()
        {
            if (!pinned) return;
            pinned = false;
            if (!game) return;
            game.HoldShot(this, false);
            game.RemoveStepEffect(this);
            // A new rack may have rebuilt the balls since; the cue ball's own mass is right either way.
            if (game.IsInitialized && game.PhysicsWorld != null) game.PhysicsWorld.SetBallMass(0, game.Settings.MassOf(0));
        }
    }

    /// <summary>
    /// Rules clock for a story opponent's automatic Anchor Drop.
    ///
    /// It counts real turns (the table passing from one seat to the other; the caller reports
    /// only real changes of player, once play has begun). It falls due once
    /// <c>everyTurns</c> have passed since the last drop. A due anchor may wait for the moment it
    /// helps most (the caller drops it only when a shot is going wrong) through its owner's first
    /// turn once due and <c>holdTurns</c> more of its own turns; left unused past that it lapses,
    /// and a fresh count begins. Turns alternate between the two seats, so the window is
    /// 2 + 2 × holdTurns real turns long and always holds holdTurns + 1 turns of the owner's,
    /// whichever seat is on roll when it falls due.
    /// </summary>
    public sealed class AnchorSchedule
    {
        readonly int everyTurns;
        readonly int holdTurns;

        /// <summary>Real turns since the last drop or lapse.</summary>
        int turns;

        /// <summary>
        /// Example: every 3, hold 0. Dropped on the owner's turn (0), the opponent's turn is 1, the
        /// owner's 2, the opponent's 3 (due) and the owner's 4 (due, the one chance); at 5 it has
        /// lapsed and 5 counts as 1 of a fresh count. With hold 1 it stays due through 6.
        /// </summary>
        public bool Due => turns >= everyTurns && turns <= LastDueTurn;

        int LastDueTurn => everyTurns + 1 + 2 * holdTurns;

        public AnchorSchedule(int everyTurns, int holdTurns)
        {
            // Never due every single turn, and a negative hold counts as none.
            this.everyTurns = Mathf.Max(2, everyTurns);
            this.holdTurns = Mathf.Max(0, holdTurns);
        }

        /// <summary>The table passed to the other seat.</summary>
        public void OnTurnPassed()
        {
            turns++;
            // Past the window: the unused anchor lapses, and the turn just begun is the first of
            // the next count.
            if (turns > LastDueTurn) turns = 1;
        }

        /// <summary>The anchor was dropped: a full count begins.</summary>
        public void OnDropped() { turns = 0; }
    }
}
