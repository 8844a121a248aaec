using System;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// Replays recognisable pool shots on their own, then reports what happened, so you can WATCH the
    /// physics instead of trusting a console: where the balls touched, how far the cue ball rolled,
    /// and whether anything was potted. It drives the normal game loop, so rails and pockets
    /// behave exactly as they do in a real game.
    /// </summary>
    public class LabDemo : MonoBehaviour
    {
        public PoolGameManager game;
        public LabDemoKind kind = LabDemoKind.Straight;
        [Range(0.1f, 1f)] public float power = 0.85f;
        public ShotSpin spin = ShotSpin.None;

        [Tooltip("Replay automatically once the balls stop.")]
        public bool autoReplay = true;
        [Min(0f)] public float pauseBetweenReplays = 1.6f;
        [Tooltip("A demo shot longer than this (simulated seconds) is stopped, so frictionless settings (balls that never stop) still replay.")]
        [Min(1f)] public float maxShotSeconds = 15f;

        /// <summary>What the last replay did, for the on-screen readout.</summary>
        public string Report { get; private set; } = "";

        /// <summary>Raised once per completed shot with a one-line summary.</summary>
        public event Action<string> Finished;

        private float shotTime;
        private float cueDistance;
        private float restTimer;
        private int ballContacts;
        private int cushionHits;
        private int potted;
        private Vector2 lastCue;
        private bool running;

        private void Start()
        {
            // The manager is looked up on this object first, then anywhere in the scene. Without
            // one, no events are subscribed and the demo never fires.
            if (!game) game = GetComponent<PoolGameManager>();
            if (!game) game = FindAnyObjectByType<PoolGameManager>();
            if (!game) return;
            game.CollisionOccurred += OnCollision;
            game.BallPocketed += OnPocket;
            game.CueBallPocketed += OnPocket;
            game.ShotCompleted += OnShotCompleted;
            Replay();
        }

        private void OnDestroy()
        {
            if (!game) return;
            game.CollisionOccurred -= OnCollision;
            game.BallPocketed -= OnPocket;
            game.CueBallPocketed -= OnPocket;
            game.ShotCompleted -= OnShotCompleted;
        }

        /// <summary>Set up the table for the chosen shot and fire it.</summary>
        public void Replay()
        {
            if (!game || !game.IsInitialized) return;
            // Every replay starts from a full rack. The cases below only remove or move balls from
            // that layout.
            game.NewRack();

            var table = game.Settings.table;
            float radius = game.Settings.ballRadius;
            Vector2 aim;
            switch (kind)
            {
                case LabDemoKind.Straight:
                    // Only the cue ball and one ball: a clean straight-in.
                    KeepOnly(1);
                    Place(1, table.Center + new Vector2(0.25f, 0f));
                    Place(0, table.Center - new Vector2(0.45f, 0f));
                    aim = Vector2.right;
                    break;

                case LabDemoKind.Bank:
                    // One object ball, with the cue ball perched above it.
                    KeepOnly(1);
                    Place(1, new Vector2(table.length * 0.32f, table.width * 0.3f));
                    Place(0, new Vector2(table.length * 0.18f, table.width * 0.62f));
                    // The aim is taken after both balls are placed, so it runs from the cue ball's
                    // centre through ball 1's centre: a full-ball hit.
                    aim = (game.GetBall(1).Position - game.GetBall(0).Position).normalized;
                    break;

                default:
                    // The opening break into a full rack, aimed a touch off centre.
                    aim = (table.FootSpot - table.HeadSpot + new Vector2(0f, radius * 0.15f)).normalized;
                    break;
            }

            game.RefreshViews();
            // All counters are cleared before the shot is fired, so nothing from the previous
            // replay leaks into this one.
            shotTime = cueDistance = restTimer = 0f;
            ballContacts = cushionHits = potted = 0;
            lastCue = game.CueBallPosition;
            // If the game rejects the shot, running stays false. Once the state is Aiming,
            // Update's auto-replay branch tries again after the pause.
            running = game.TryShoot(aim, power, spin);
            Report = running ? KindName + " · running…" : "";
        }

        /// <summary>Every ball except <paramref name="keep"/> leaves the table, so a shot can show one thing.</summary>
        private void KeepOnly(int keep)
        {
            // Index 0 is the cue ball and is never removed. Balls 1 to 15 are taken off except
            // keep.
            for (int i = 1; i < 16; i++)
            {
                if (i == keep) continue;
                game.PhysicsWorld.SetBall(i, Vector2.zero, Vector2.zero, false);
            }
        }

        private void Place(int ball, Vector2 p)
        {
            game.PhysicsWorld.SetBall(ball, p, Vector2.zero, true);
        }

        public string KindName => kind switch
        {
            LabDemoKind.Straight => "Straight shot",
            LabDemoKind.Bank => "Bank shot",
            _ => "Break",
        };

        private void Update()
        {
            if (!game || !game.IsInitialized || game.Paused) return;

            if (game.State == GameState.Simulating && running)
            {
                // shotTime counts simulated seconds, not wall time. A 0.02 s frame at
                // simulationSpeed 2 and PresentationSpeed 1 adds 0.04 s. A negative
                // simulationSpeed counts as 0.
                shotTime += Time.deltaTime * Mathf.Max(0f, game.Settings.simulationSpeed) * game.PresentationSpeed;
                Vector2 cue = game.CueBallPosition;
                // Distance is skipped while the cue ball is off the table. lastCue still moves, so
                // a respawn jump is never added.
                if (game.IsBallActive(0))
                    cueDistance += (cue - lastCue).magnitude;
                lastCue = cue;

                if (shotTime > maxShotSeconds) game.StopAllBalls();
            }
            else if (!running && autoReplay && game.State == GameState.Aiming)
            {
                restTimer += Time.deltaTime;
                if (restTimer >= pauseBetweenReplays) Replay();
            }
        }

        private void OnCollision(CollisionInfo c)
        {
            // Collisions from shots this demo did not start are ignored.
            if (!running) return;
            // Every collision that isn't ball-to-ball is counted as a cushion hit.
            if (c.Kind == CollisionKind.Ball) ballContacts++; else cushionHits++;
        }

        private void OnPocket(BallPocketedInfo p)
        {
            if (running) potted++;
        }

        private void OnShotCompleted(ShotRecord shot, ShotOutcome outcome)
        {
            if (!running) return;
            // Clearing running first makes any later ShotCompleted a no-op. The auto-replay pause
            // then counts from zero.
            running = false;
            restTimer = 0f;
            Report = $"{KindName} · settled in {shotTime:0.0} s · cue ball rolled {cueDistance:0.00} m · " +
                     $"{ballContacts} ball contact{(ballContacts == 1 ? "" : "s")} · " +
                     $"{cushionHits} cushion hit{(cushionHits == 1 ? "" : "s")} · {potted} potted";
            Finished?.Invoke(Report);
        }
    }
}
