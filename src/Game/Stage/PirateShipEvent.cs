using System;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Physics;
using ElteRel.Game.Abilities;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game.Stage {
    /// <summary>
    /// The pirate ship sails across the table and its hull blocks balls.  The
    /// player can clear it by pocketing a fair object ball while the ship still
    /// sails.  In the decorative variant it only passes by out in the bay.
    /// </summary>
    public sealed class PirateShipEvent : MonoBehaviour {
        public enum Phase { Away, Arriving, Sailing, Leaving }

        public const string HazardId = "pirate_ship";

        /// <summary>Render orders of the ship and its water effects.</summary>
        const int ShipOrder = 3;
        const int WakeOrder = -4;
        const int ShadowSortOrder = -5;
        const int BayOrder = -32;

        /// <summary>Seconds for the ship to sail from off the table to the centre.</summary>
        public const float ArriveSeconds = 1.6f;

        /// <summary>Seconds for the ship to sail back out at the end of the event.</summary>
        public const float LeaveSeconds = 1.8f;

        /// <summary>Beam measured against the hull length.</summary>
        public const float BeamRatio = 1f / 8f;

        /// <summary>
        /// Horizontal band slices cut across the painted hull.  Each slice is a
        /// capsule along its own chord, so together the bands trace the hull's
        /// taper; they form the ship's entire collider.
        /// </summary>
        public const int HullRows = 10;
        const float RowOverlap = 1.3f;
        private static (float x0, float x1, float v, float half)[] hullRows;

        public PoolGameManager game;
        public int Level { get; private set; }
        public ShipSettings Settings { get; set; }

        /// <summary>Status message for the HUD.</summary>
        public event Action<string> Notice;

        public static event Action<PirateShipEvent> Arrived;
        public static event Action<PirateShipEvent> Cleared;
        public static event Action<PirateShipEvent> Escaped;

        public Phase State { get; private set; }

        /// <summary>True while the ship is actually on the table and blocking.</summary>
        public bool ChallengeActive {
            // False for the bay variant, and false after a clear or escape even while the ship is
            // still present.
            get { return State != Phase.Away && Settings.challenge && !challengeOver; }
        }

        /// <summary>Number of times the ship has sailed onto the table.</summary>
        public int Sailings { get; private set; }
        public int Clears { get; private set; }
        public int Escapes { get; private set; }

        /// <summary>Consecutive turns since the ship last sailed.</summary>
        public int TurnsSinceSailing { get; private set; }

        /// <summary>Where the ship currently is, and which way it is heading.</summary>
        public Vector2 ShipPosition { get; private set; }
        public Vector2 ShipHeading { get; private set; } = Vector2.right;

        /// <summary>True while the ship is under sail.</summary>
        public bool Moving { get; private set; }

        /// <summary>Whether the ship is currently a solid obstacle on its layer.</summary>
        public bool Solid { get; private set; }

        int playerSeat;
        int captainSeat = 1;
        /// <summary>
        /// -1 matches no shot count, so the first sailing is never blocked by it.
        /// </summary>
        int sailingShot = -1;
        bool challengeOver;
        bool sailingCoversCaptain;
        System.Random rng = new System.Random(1);
        BallState[] states = Array.Empty<BallState>();

        // Track waypoints and heading.
        Vector2 waypoint;
        float angle;
        float facing = 1f;
        float shownFacing = 1f;   // the hull's facing glides (0.35 s), so a tack
                                  // reads as the ship turning about
        float phaseAge;
        float sailClock;
        float blockedFor;
        int loopIndex;

        public Vector2 Waypoint { get { return waypoint; } }
        public int Detours { get; private set; }

        public float Facing { get { return facing; } }

        /// <summary>
        /// Attaches the ship to a game.  Level comes from ShipSettings.ForLevel
        /// unless settings are supplied afterwards.
        /// </summary>
        public static PirateShipEvent Attach(PoolGameManager game, int level) {
            var ship = game.gameObject.AddComponent<PirateShipEvent>();
            ship.game = game;
            // Levels outside 1 to 6 are clamped.
            ship.Level = Mathf.Clamp(level, 1, 6);
            var settings = ShipSettings.ForLevel(ship.Level);
            if (BotOpponent.Current != null && BotOpponent.Current.FastAbilities) {
                // Against a bot with fast abilities, the ship sails at least every two turns.
                settings.everyTurns = Mathf.Min(settings.everyTurns, 2);
            }
            ship.Settings = settings;
            game.TurnChanged += ship.OnTurn;
            game.RackReset += ship.OnRackReset;
            game.StateChanged += ship.OnState;
            game.ShotCompleted += ship.JudgeShot;
            ship.OnRack();
            return ship;
        }

        void OnDestroy() {
            if (game) {
                game.TurnChanged -= OnTurn;
                game.RackReset -= OnRackReset;
                game.StateChanged -= OnState;
                game.ShotCompleted -= JudgeShot;
                game.Obstacles.ClearLayer(this);
            }
            DestroyVisuals();
        }

        void OnRackReset() {
            OnRack();
            // A retry rack is set up regardless of whose turn it is.
            settingUp = true;
        }

        void OnRack() {
            EndSailing(true);
            TurnsSinceSailing = 0;
        }

        void OnTurn(int previous, int current) {
            // A turn change during retry-rack setup is not counted. settingUp clears as soon as
            // the game reports any state other than Simulating.
            if (previous == current || !game || settingUp) return;
            TurnsSinceSailing++;
            if (State != Phase.Away && State != Phase.Leaving) {
                // When the captain's turn comes with the challenge still open, the
                // player has failed it; the ship leaves unless it stays for the captain.
                if (current == captainSeat && ChallengeActive) Escape();
                if (current != captainSeat || !sailingCoversCaptain) BeginLeaving();
            }
        }

        void OnState(GameState s) {
            if (s != GameState.Simulating) settingUp = false;
            // A non-instant end at game over lets the ship sail out visibly.
            if (s == GameState.GameOver) { EndSailing(false); return; }
            if (s == GameState.Aiming) TryStart();
        }

        void TryStart() {
            if (!game || game.Mode != GameMode.VersusBot || State != Phase.Away) return;
            // The ship never sails before the first shot of a game, and only on the player's turn.
            if (game.CurrentPlayer != playerSeat || game.ShotCount == 0) return;
            // Stops a second sailing at the same shot count, for example when Tick returns to Away
            // and retries during the same aim.
            if (sailingShot == game.ShotCount) return;
            // Zero or negative everyTurns still waits at least one turn.
            if (TurnsSinceSailing < Mathf.Max(1, Settings.everyTurns)) return;
            Begin();
        }

        bool settingUp;

        /// <summary>
        /// Starts sailing.  Returns false if there is no clear anchorage, so the
        /// event simply skips that turn rather than placing the ship in a ball.
        /// </summary>
        public bool Begin() {
            if (!game || State != Phase.Away || game.State != GameState.Aiming) return false;

            // Reseeded from the rack and shot counts, so the roaming course of a sailing is the
            // same each time that rack and shot recur.
            rng = new System.Random(23057 + game.RackCount * 7919 + game.ShotCount * 104729);
            if (Settings.challenge) {
                // A failed search returns before any state changes. TurnsSinceSailing stays high,
                // so the next Aiming state tries again.
                if (!FindSpawn(out var spawn, out var heading)) return false;
                ShipPosition = spawn;
                ShipHeading = heading;
                // The loop resumes from the point nearest the spawn.
                loopIndex = NearestLoopPoint(spawn);
                waypoint = NextWaypoint();
            } else {
                // The bay event is decorative: no collider on the table at all.
                var radial = TableCentre - game.CueBallPosition;
                angle = Mathf.Atan2(radial.y, radial.x);
            }

            State = Phase.Arriving;
            phaseAge = 0f;
            sailClock = 0f;
            blockedFor = 0f;
            challengeOver = false;
            sailingCoversCaptain = Settings.staysForCaptain && Settings.challenge;
            sailingShot = game.ShotCount;
            TurnsSinceSailing = 0;
            Sailings++;
            BuildVisuals();
            // Presence 0 places the ship at its arrival pose before the first frame draws it.
            Place(0f);
            // Runs after Place, using the position and facing that FindSpawn set.
            if (Settings.challenge) SetSolid(true);
            Arrived?.Invoke(this);
            Notice?.Invoke(Settings.challenge
                ? "Pirate ship on the table! Its hull blocks balls -- pot a ball while it sails."
                : "A ship passes in the bay.");
            return true;
        }

        /// <summary>
        /// Grades the player's own shot against the ship.  Potting any fair
        /// object ball while the ship is on the table clears the event.
        /// </summary>
        public void JudgeShot(ShotRecord shot, ShotOutcome outcome) {
            // Only the player's own shots count. ChallengeActive goes false after a clear or an
            // escape, so a sailing can be cleared at most once.
            if (!ChallengeActive || shot == null || shot.Shot.Player != playerSeat) return;
            bool potted = false;
            // A pocketed cue ball alone does not count.
            foreach (var info in shot.Pocketed) if (info.Ball != 0) potted = true;

            bool legal;
            // A shot that ends the game counts only if the player wins. Otherwise a ball-in-hand
            // foul or a turn switch voids the pot.
            if (outcome.GameOver) legal = outcome.Winner == playerSeat;
            else legal = !outcome.BallInHand && !outcome.SwitchTurn;

            if (potted && legal) Clear();
        }

        void Clear() {
            challengeOver = true;
            Clears++;
            Cleared?.Invoke(this);
            Notice?.Invoke("Ship challenge cleared! The ship salutes and sails off.");
            sailingCoversCaptain = false;
            BeginLeaving();
        }

        void Escape() {
            challengeOver = true;
            Escapes++;
            Escaped?.Invoke(this);
        }

        void BeginLeaving() {
            // Repeated triggers, such as a clear followed by a turn change, do not restart the
            // leave timer.
            if (State == Phase.Away || State == Phase.Leaving) return;
            State = Phase.Leaving;
            phaseAge = 0f;
            // The collider goes at once while the art still fades out over LeaveSeconds.
            SetSolid(false);
        }

        void EndSailing(bool instant) {
            // Clears the layer before the Away check, so a rack reset always leaves no collider
            // behind.
            SetSolid(false);
            if (State == Phase.Away) return;
            if (instant) {
                State = Phase.Away;
                Moving = false;
                DestroyVisuals();
            } else {
                BeginLeaving();
            }
        }

        Vector2 TableCentre {
            get { return new Vector2(game.Settings.table.length, game.Settings.table.width) * 0.5f; }
        }

        float HullLength {
            // A non-positive hullLength falls back to 0.36. The result is kept within 0.2 to 0.44.
            get { return Mathf.Clamp(Settings.hullLength > 0f ? Settings.hullLength : 0.36f, 0.2f, 0.44f); }
        }

        float BallRadius {
            get { return game.Settings.ballRadius; }
        }

        /// <summary>
        /// Cached once for all ships. It is in art (u, v) space, so it does not depend on hull
        /// length.
        /// </summary>
        static (float x0, float x1, float v, float half)[] HullRowsUV {
            get {
                if (hullRows != null) return hullRows;
                var rows = new List<(float, float, float, float)>();
                const float bowVoid = 0.075f;
                // With the constants shown, each band is (0.36 - 0.075) / 10 = 0.0285 of the art
                // tall. Its half-thickness is 0.0185, so neighbouring bands overlap by 30% and
                // leave no gap a ball could slip through.
                float length = (0.36f - bowVoid) / HullRows;
                float half = 0.5f * length * RowOverlap;

                // Each band's ends are pulled in by most of its half-thickness so
                // the rounded caps stay inside the painted hull.
                float thin = half * 0.875f;
                // 500 samples at a step of 0.002 across u from 0 to 1. The loop runs one past the
                // last column with inside forced false, so a run touching the right edge still
                // closes. A row whose outline splits yields more than one band.
                int columns = Mathf.CeilToInt(1f / 0.002f);
                for (int i = 0; i < HullRows; i++) {
                    float v = bowVoid + (i + 0.5f) * length;
                    float start = -1f;
                    for (int c = 0; c <= columns + 1; c++) {
                        float x = c * 0.002f;
                        bool inside = c <= columns && PirateArt.SideShipHullContains(x, v);
                        if (inside && start < 0f) start = x;
                        if (!inside && start >= 0f) {
                            float end = x - 0.002f;
                            float a = start + thin, b = end - thin;
                            // A run narrower than twice the inset collapses to its midpoint, which
                            // makes that band a circle.
                            if (a > b) a = b = (start + end) * 0.5f;
                            rows.Add((a, b, v, half));
                            start = -1f;
                        }
                    }
                }
                return hullRows = rows.ToArray();
            }
        }

        /// <summary>Width of the ship sprite for a given hull length.</summary>
        public static float SpriteWidth(float length) {
            // For example, a hull of length 0.36 gives a sprite width of about 0.474.
            return length / 0.76f;
        }

        /// <summary>
        /// How far the hull plate hangs below the table plane.
        /// </summary>
        public static float KeelDrop(float length) {
            // For example, 0.36 * 0.125 * 0.45 = 0.02025.
            return length * BeamRatio * 0.45f;
        }

        /// <summary>World position of a point of the painted hull.</summary>
        public static Vector2 HullPoint(Vector2 centre, float facing, float length, float u, float v) {
            float width = SpriteWidth(length);
            // The 0.875 height factor, the 0.48 centre and the 0.075 keel offset must match across
            // HullPoint, InDrawnHull and Place. Otherwise the collider drifts off the drawn hull.
            float drawn = width * 0.875f;
            const float centreU = 0.48f;
            return new Vector2(centre.x + (u - centreU) * width * (facing < 0f ? -1f : 1f),
                               centre.y - KeelDrop(length) + (v - 0.075f) * drawn);
        }

        /// <summary>
        /// The ship's collider: a stepped band over the painted hull (see the
        /// comment on HullRows).
        /// </summary>
        public static BoardObstacle[] HullShapes(Vector2 centre, float facing, float length, int tag = 0) {
            var rows = HullRowsUV;
            float width = SpriteWidth(length);
            float drawn = width * 0.875f;
            var shapes = new BoardObstacle[rows.Length];
            for (int i = 0; i < rows.Length; i++) {
                var (x0, x1, v, half) = rows[i];
                shapes[i] = new BoardObstacle(HullPoint(centre, facing, length, x0, v),
                                              HullPoint(centre, facing, length, x1, v), half * drawn, tag);
            }
            return shapes;
        }

        /// <summary>True if p lies within the drawn hull.</summary>
        public static bool InDrawnHull(Vector2 p, Vector2 centre, float facing, float length) {
            float width = SpriteWidth(length);
            float drawn = width * 0.875f;
            const float centreU = 0.48f;
            float height = drawn;
            float u = centreU + (p.x - centre.x) / width * (facing < 0f ? -1f : 1f);
            // Inverse of HullPoint. A point maps back to the art coordinates that
            // SideShipHullContains tests.
            float v = 0.075f + (p.y - centre.y + KeelDrop(length)) / height;
            return PirateArt.SideShipHullContains(u, v);
        }

        BoardObstacle[] Hull(Vector2 centre, float facing) {
            return HullShapes(centre, facing, HullLength);
        }

        void SetSolid(bool on) {
            Solid = on;
            if (!game) return;
            // The collider uses the logical facing, which flips at once, not the gliding
            // shownFacing.
            if (on) game.Obstacles.SetLayer(this, Hull(ShipPosition, facing));
            else game.Obstacles.ClearLayer(this);
        }

        /// <summary>
        /// Can the hull sit at this centre without overlapping a ball, a rail, a
        /// pocket or the other obstacles?
        /// </summary>
        public bool HullFits(Vector2 centre, Vector2 heading, bool checkBalls = true) {
            var t = game.Settings.table;
            float r = BallRadius;
            // When checkBalls is false, no balls are read and n stays 0. Roam targets ignore
            // balls, but each sailing step in Sail checks them.
            int n = checkBalls ? game.PhysicsWorld.GetBalls(ref states) : 0;
            foreach (var obstacle in Hull(centre, heading.x < 0f ? -1f : 1f)) {
                // Band ends must keep 2.4 ball radii beyond the band radius from every rail. The
                // capsule lies between its ends, so checking both ends bounds it.
                float pad = obstacle.radius + 2.4f * r;
                foreach (var end in new[] { obstacle.a, obstacle.b }) {
                    if (end.x < pad || end.y < pad || end.x > t.length - pad || end.y > t.width - pad) return false;
                }
                foreach (var pocket in game.PhysicsWorld.Pockets) {
                    if (obstacle.Distance(pocket.Position) < pocket.mouthRadius + 3f * r) return false;
                }
                for (int i = 0; i < n; i++) {
                    if (states[i].IsActive && obstacle.Distance(states[i].Position) < states[i].radius + 0.012f) return false;
                }
                // Measures against other layers only, so the ship's own current hull never blocks
                // it.
                if (game.Obstacles.DistanceToOthers(this, obstacle.a, obstacle.b) < obstacle.radius + 0.01f) return false;
            }
            return true;
        }

        /// <summary>
        /// Finds a clear spot on the table to place the ship, preferring spots
        /// farthest from the cue ball.  Returns false if none is clear.
        /// </summary>
        bool FindSpawn(out Vector2 at, out Vector2 heading) {
            var t = game.Settings.table;
            var candidates = new List<Vector2>();
            // A 7 x 3 grid at eighths of the length and quarters of the width gives 21 candidates.
            for (int i = 1; i <= 7; i++) {
                for (int j = 1; j <= 3; j++) {
                    candidates.Add(new Vector2(t.length * i / 8f, t.width * j / 4f));
                }
            }
            Vector2 cue = game.CueBallPosition;
            // Sorted by falling distance from the cue ball, so the first fitting candidate is the
            // farthest one.
            candidates.Sort((a, b) => (b - cue).sqrMagnitude.CompareTo((a - cue).sqrMagnitude));
            foreach (var p in candidates) {
                // The ship heads toward the far side of the table from where it starts.
                Vector2 h = p.x < TableCentre.x ? Vector2.right : Vector2.left;
                if (HullFits(p, h)) {
                    at = p;
                    heading = h;
                    // shownFacing is snapped so the art does not glide on arrival.
                    facing = shownFacing = heading.x;
                    return true;
                }
            }
            at = TableCentre;
            heading = Vector2.right;
            return false;
        }

        /// <summary>
        /// The course the ship sails: a hexagonal loop around the middle of the table.
        /// </summary>
        Vector2[] Loop {
            get {
                var t = game.Settings.table;
                return new[] {
                    new Vector2(t.length * 0.30f, t.width * 0.32f),
                    new Vector2(t.length * 0.50f, t.width * 0.30f),
                    new Vector2(t.length * 0.70f, t.width * 0.32f),
                    new Vector2(t.length * 0.70f, t.width * 0.68f),
                    new Vector2(t.length * 0.50f, t.width * 0.70f),
                    new Vector2(t.length * 0.30f, t.width * 0.68f),
                };
            }
        }

        int NearestLoopPoint(Vector2 p) {
            var loop = Loop;
            int best = 0;
            for (int i = 1; i < loop.Length; i++) if ((loop[i] - p).sqrMagnitude < (loop[best] - p).sqrMagnitude) best = i;
            return best;
        }

        Vector2 NextWaypoint() {
            var loop = Loop;
            // roam is the chance of roaming. At 0 or below it always follows the loop; at 1 or
            // above it always tries to roam.
            if (rng.NextDouble() >= Settings.roam) {
                loopIndex = (loopIndex + 1) % loop.Length;
                return loop[loopIndex];
            }
            // Roam: pick a random clear point inside the playfield.
            var t = game.Settings.table;
            for (int attempt = 0; attempt < 24; attempt++) {
                Vector2 p = new Vector2(Mathf.Lerp(0.12f, 0.88f, (float)rng.NextDouble()) * t.length, Mathf.Lerp(0.2f, 0.8f, (float)rng.NextDouble()) * t.width);
                // Targets within 0.35 of the ship are skipped. After 24 failed tries the ship
                // falls back to the loop.
                if ((p - ShipPosition).magnitude > 0.35f && HullFits(p, (p - ShipPosition).normalized, false)) return p;
            }
            loopIndex = (loopIndex + 1) % loop.Length;
            return loop[loopIndex];
        }

        /// <summary>
        /// The closed outer course: a rounded rectangle a margin out from the rails,
        /// with a choice between just outside and well out.
        /// </summary>
        public static Vector2 Course(float angle, float length, float width, float rail, bool farOut = true) {
            float gap = farOut ? 1.15f : 0.34f;
            float a = length * 0.5f + rail + gap;
            float b = width * 0.5f + rail + gap;
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            // The square root of cos and sin squares off an ellipse into a rounded rectangle. At
            // 45 degrees each factor is 0.84 rather than 0.707.
            return new Vector2(
                length * 0.5f + a * Mathf.Sign(cos) * Mathf.Pow(Mathf.Abs(cos), 0.5f),
                width * 0.5f + b * Mathf.Sign(sin) * Mathf.Pow(Mathf.Abs(sin), 0.5f));
        }

        void Update() {
            Tick(Time.deltaTime);
        }

        public void Tick(float dt) {
            if (!game || State == Phase.Away) return;
            phaseAge += dt;
            // The ship holds still while balls roll, while the game is paused or frozen, and on
            // the captain's turn while sailing.
            bool aiming = game.State == GameState.Aiming && !game.Paused && !game.Frozen
                              && !(game.CurrentPlayer == captainSeat && State == Phase.Sailing);
            Moving = aiming || State == Phase.Arriving || State == Phase.Leaving;

            // During arrival a challenge ship stays put; only its presence ramps up.
            if (State == Phase.Arriving && phaseAge >= ArriveSeconds) { State = Phase.Sailing; phaseAge = 0f; }
            if (State == Phase.Leaving && phaseAge >= LeaveSeconds) {
                State = Phase.Away;
                Moving = false;
                DestroyVisuals();
                // The sailingShot check keeps this from re-sailing at the same shot.
                if (game.State == GameState.Aiming) TryStart();
                return;
            }

            float presence = State == Phase.Arriving ? Mathf.Clamp01(phaseAge / ArriveSeconds)
                           : State == Phase.Leaving ? 1f - Mathf.Clamp01(phaseAge / LeaveSeconds)
                           : 1f;

            if (aiming) {
                sailClock += dt;
                if (Settings.challenge) {
                    if (State == Phase.Sailing) Sail(dt);
                } else {
                    // One lap every lapSeconds (at least four seconds).
                    angle += Mathf.PI * 2f / Mathf.Max(4f, Settings.lapSeconds) * dt;
                }
            }

            Place(presence);
        }

        void Sail(float dt) {
            // The product of two sines stays within -1 to 1, so speed swings between speed * (1 -
            // speedSwing) and speed * (1 + speedSwing).
            float speed = Mathf.Max(0.01f, Settings.speed) * (1f + Settings.speedSwing * Mathf.Sin(sailClock * 0.9f) * Mathf.Sin(sailClock * 0.37f + 1.3f));
            float step = speed * dt;

            var toward = waypoint - ShipPosition;
            // Once within 0.03 of the waypoint, the ship takes a new one and skips motion for this
            // frame.
            if (toward.magnitude < 0.03f) { waypoint = NextWaypoint(); return; }
            var desired = toward.normalized;

            // The hull sidesteps laterally and tacks end-on: a near-vertical heading
            // keeps going forward and only slips across, which is how a ship turns.
            var dir = new Vector2(desired.x, Mathf.Clamp(desired.y, -0.45f, 0.45f));
            if (Mathf.Abs(desired.x) < 0.25f) dir.x = 0.25f * facing;
            dir.Normalize();
            // The facing flips only on a clearly sideways move, so the forced 0.25 slant never
            // turns the hull.
            float nextFacing = Mathf.Abs(dir.x) > 0.3f ? Mathf.Sign(dir.x) : facing;
            var next = ShipPosition + dir * step;
            // Half-ball-radius sub-steps keep a long frame step from passing over a ball. A step
            // of 0.03 with radius 0.028 gives ceil(0.03 / 0.014) = 3 checks.
            int subSteps = Mathf.Max(1, Mathf.CeilToInt(step / (BallRadius * 0.5f)));
            bool Clear(float f) {
                var h = new Vector2(f, 0f);
                for (int k = 1; k <= subSteps; k++) {
                    if (!HullFits(Vector2.Lerp(ShipPosition, next, k / (float)subSteps), h)) return false;
                }
                return true;
            }
            bool fits = Clear(nextFacing);
            // If turning about is blocked, the same move is retried on the current facing before
            // the ship counts as blocked.
            if (!fits && nextFacing != facing && Clear(facing)) { nextFacing = facing; fits = true; }
            var heading = new Vector2(nextFacing, 0f);
            if (fits) {
                facing = nextFacing;
                ShipPosition = next;
                ShipHeading = heading;
                blockedFor = 0f;
                SetSolid(true);
            } else {
                // A boxed-in waypoint: choose another rather than grinding against a ball.
                blockedFor += dt;
                // After 0.8 s without progress the ship gives up on the waypoint and counts a
                // detour.
                if (blockedFor > 0.8f) { blockedFor = 0f; Detours++; waypoint = NextWaypoint(); }
            }
        }

        void Place(float presence) {
            var s = game.Settings;
            if (!Settings.challenge) {
                // The bay event is decorative: no rail constraint, no collider.
                var at = Course(angle, s.table.length, s.table.width, s.railWidth);
                var ahead = Course(angle + 0.02f, s.table.length, s.table.width, s.railWidth);
                ShipHeading = (ahead - at).sqrMagnitude > 1e-10f ? (ahead - at).normalized : ShipHeading;
                // At presence 0 the bay ship sits 0.9 further out from the centre and glides in as
                // presence rises.
                ShipPosition = at + (at - TableCentre).normalized * (1f - presence) * 0.9f;
            }

            // The bay position above updates even without visuals.
            if (!shipSr) return;
            bool animate = PlayerDataService.Data.gameplayAnimations;
            float now = Time.time;

            if (!Settings.challenge) {
                // The bay ship turns with its heading and sways slightly.
                float swing = Mathf.Atan2(ShipHeading.y, ShipHeading.x) * Mathf.Rad2Deg + (animate ? Mathf.Sin(now * 1.7f) * 2f : 0f);
                shipSr.transform.localPosition = new Vector3(ShipPosition.x, ShipPosition.y, 0.006f);
                shipSr.transform.localRotation = Quaternion.Euler(0f, 0f, swing);
                shipSr.transform.localScale = new Vector3(0.5f, 0.5f, 1f);
                shipSr.color = new Color(1f, 1f, 1f, presence);
                shadowSr.color = wakeSr.color = rippleSr.color = Color.clear;
                return;
            }

            float length = HullLength;
            float width = length * BeamRatio;
            float sprite = length / 0.76f;
            float drawn = sprite * 0.875f;
            const float centreU = 0.48f;
            // Capped at 0.05 s so a frame hitch cannot jump the facing or sail fade.
            float effectDt = Mathf.Min(Time.deltaTime, 0.05f);

            // Water-line bob under sail, and a beam-wise heave.
            // Glide the facing across zero; the collider flips at once, the art turns.
            shownFacing = Mathf.MoveTowards(shownFacing, facing, effectDt / 0.35f);
            // Keeps the sprite at least 0.08 wide in scale while it turns about, so it never
            // vanishes mid-turn.
            float drawnFacing = Mathf.Abs(shownFacing) < 0.08f ? 0.08f * Mathf.Sign(facing) : shownFacing;
            float bob = animate ? Mathf.Sin(now * 1.9f) * 0.003f : 0f;
            float heave = animate ? Mathf.Sin(now * 1.5f + 0.6f) * 1.3f : 0f;

            float presenceScale = Mathf.Lerp(0.55f, 1f, presence);
            float waterline = ShipPosition.y - KeelDrop(length) + bob;
            // Shifts the sprite so the hull centre at u = 0.48 lands on ShipPosition rather than
            // the sprite middle.
            shipSr.transform.localPosition = new Vector3(ShipPosition.x - (centreU - 0.5f) * sprite * Mathf.Sign(drawnFacing), waterline, -BallRadius * 2.2f);
            shipSr.transform.localRotation = Quaternion.Euler(0f, 0f, heave);
            shipSr.transform.localScale = new Vector3(sprite * drawnFacing, drawn * presenceScale, 1f);

            // Fade the sails while a ball sits behind them above the deck line.
            bool sailHigh = false;
            int n = game.PhysicsWorld.GetBalls(ref states);
            for (int i = 0; i < n && !sailHigh; i++) {
                if (!states[i].IsActive) continue;
                var p = states[i].Position;
                sailHigh = p.y > waterline + (PirateArt.SideShipDeckLine(0.5f) - 0.075f) * drawn
                        && p.y < waterline + drawn * 0.95f
                        && Mathf.Abs(p.x - ShipPosition.x) < sprite * 0.5f + states[i].radius;
            }
            sailAlpha = Mathf.MoveTowards(sailAlpha, sailHigh ? 0.45f : 1f, effectDt / 0.25f);
            shipSr.color = new Color(1f, 1f, 1f, presence * sailAlpha);

            // Waterline shadow, wake and ripple sit under the hull.
            shadowSr.transform.localPosition = new Vector3(ShipPosition.x + length * 0.03f, ShipPosition.y - width * 0.2f, -0.0004f);
            shadowSr.transform.localRotation = Quaternion.identity;
            shadowSr.transform.localScale = new Vector3(length * 1.15f, width * 3.2f, 1f);
            shadowSr.color = new Color(0f, 0f, 0f, 0.42f * presence);

            // The stern sits 0.62 hull lengths behind the centre, against the logical facing.
            var stern = new Vector2(ShipPosition.x - facing * length * 0.62f, ShipPosition.y);
            wakeSr.transform.localPosition = new Vector3(stern.x, stern.y, -0.0005f);
            wakeSr.transform.localRotation = Quaternion.Euler(0f, 0f, facing > 0f ? 0f : 180f);
            wakeSr.transform.localScale = new Vector3(length * 0.7f, width * 3f, 1f);
            wakeSr.color = new Color(1f, 1f, 1f, presence * (Moving ? 0.5f : 0.1f));

            // With animations off the ripple holds at mid-pulse.
            float pulse = animate ? Mathf.Repeat(now * 0.6f, 1f) : 0.5f;
            rippleSr.transform.localPosition = new Vector3(ShipPosition.x, ShipPosition.y, -0.0004f);
            rippleSr.transform.localRotation = Quaternion.identity;
            rippleSr.transform.localScale = new Vector3(length * (1.05f + 0.2f * pulse), width * 2f * (RowOverlap + 0.9f * pulse), 1f);
            rippleSr.color = new Color(1f, 1f, 1f, presence * 0.2f * (1f - pulse));
        }

        float sailAlpha = 1f;
        SpriteRenderer shipSr, wakeSr, shadowSr, rippleSr;

        void BuildVisuals() {
            // Built once per sailing; DestroyVisuals nulls the references so the next sailing
            // builds afresh.
            if (shipSr) return;
            bool challenge = Settings.challenge;
            shadowSr = PlaceholderSprites.CreateRenderer("ShipShadow", game.transform, PlaceholderSprites.SoftDisc, Color.clear, challenge ? ShadowSortOrder : BayOrder - 2);
            rippleSr = PlaceholderSprites.CreateRenderer("ShipRipple", game.transform, PlaceholderSprites.Ring, Color.clear, challenge ? WakeOrder : BayOrder - 1);
            wakeSr = PlaceholderSprites.CreateRenderer("ShipWake", game.transform, PirateArt.Wake, Color.clear, challenge ? WakeOrder : BayOrder - 1);
            shipSr = PlaceholderSprites.CreateRenderer("PirateShip", game.transform, challenge ? PirateArt.SideShip : PirateArt.Ship, Color.clear, challenge ? ShipOrder : BayOrder);
        }

        static void Kill(GameObject go) {
            // Destroy is deferred and used in play mode; outside play mode DestroyImmediate is
            // used.
            if (Application.isPlaying) Destroy(go); else DestroyImmediate(go);
        }

        void DestroyVisuals() {
            foreach (var sr in new[] { shipSr, wakeSr, shadowSr, rippleSr }) {
                if (sr) Kill(sr.gameObject);
            }
            shipSr = wakeSr = shadowSr = rippleSr = null;
        }
    }
}
