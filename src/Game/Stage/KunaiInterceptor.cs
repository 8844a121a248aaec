/*
 * Adds a hazard to a PoolGameManager that, in versus-bot games, watches the player's shots as they
 * simulate and throws up to five kunai to block a pot it predicts. AfterStep advances simClock,
 * and every CheckEvery seconds while CanWatch holds, TryIntercept forecasts the shot with a
 * private ShotSimulator. It asks KunaiAim for a verdict and a volley and rolls a seeded chance.
 * Thrown kunai fly for FlightSeconds, then Land turns them into board obstacles through Apply.
 * Turn and state events count the cooldown and lifetime and remove the volley, and removed kunai
 * fade out in Update unless removal is instant.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ElteRel.Core;
using ElteRel.Physics;
using ElteRel.Progression;
using ElteRel.Game.Abilities;
using ElteRel.Game.Rules;
using Debug = UnityEngine.Debug;

namespace ElteRel.Game.Stage
{
    public sealed class KunaiInterceptor : MonoBehaviour, IBoardStepEffect
    {
        public PoolGameManager game;
        public KunaiSettings Settings { get; set; }
        public int Level { get; private set; }
        /// <summary>
        /// Match seed fed to InterceptionRng, so a given rack and shot always roll the same way.
        /// </summary>
        public int Seed { get; set; } = 19265;
        public const string HazardId = "kunai";
        /// <summary>
        /// Also read by KunaiAim to find the earliest step a kunai can land on.
        /// </summary>
        public const float FlightSeconds = 0.22f;
        const float CheckEvery = 0.04f;
        const float LiftSeconds = 0.30f;
        /// <summary>
        /// Base sorting order: the shadow sits one below and the spark and body above; a landed
        /// body uses this value exactly.
        /// </summary>
        const int Order = -5;
        /// <summary>
        /// Seat whose shots are watched and whose turns count toward the cooldown.
        /// </summary>
        int playerSeat;
        int kageSeat = 1;
        public event Action<string> Notice;
        public static event Action<KunaiInterceptor> Thrown;
        public static event Action<KunaiInterceptor> Landed;
        public int Throws { get; private set; }
        public int KunaiThrown { get; private set; }
        public int Landings { get; private set; }
        public int Glances { get; private set; }
        public int LastRolled { get; private set; }
        /// <summary>
        /// Builds a new list each call of kunai that have landed and are not being lifted; only
        /// these become obstacles.
        /// </summary>
        public IReadOnlyList<KunaiSpot> Standing
        {
            get
            {
                var r = new List<KunaiSpot>();
                foreach (var k in volley) if (k.landed && !k.lifting) r.Add(k.spot);
                return r;
            }
        }
        /// <summary>
        /// Throw gives every kunai in a volley the same landAt, and Land settles them all together,
        /// so this is true from the throw until landing.
        /// </summary>
        public bool Flying
        {
            get
            {
                foreach (var k in volley) if (!k.landed) return true;
                return false;
            }
        }
        /// <summary>
        /// The half-max value means no throw this rack: it makes Ready true, and OnTurn leaves it
        /// unchanged, so it never overflows.
        /// </summary>
        public int OpponentTurnsSinceThrow { get; private set; } = int.MaxValue / 2;
        public bool Ready => OpponentTurnsSinceThrow >= Settings.cooldownTurns;
        /// <summary>
        /// Level is clamped to 1–6. A bot with FastAbilities gets no cooldown and a certain throw.
        /// The component subscribes to the game events, which OnDestroy undoes, and starts from a
        /// cleared rack.
        /// </summary>
        public static KunaiInterceptor Attach(PoolGameManager game, int level)
        {
            var k = game.gameObject.AddComponent<KunaiInterceptor>();
            k.game = game;
            k.Level = Mathf.Clamp(level, 1, 6);
            var s = KunaiSettings.ForLevel(k.Level);
            if (BotOpponent.Current != null && BotOpponent.Current.FastAbilities)
            {
                s.cooldownTurns = 0;
                s.chance = 1f;
            }
            k.Settings = s;
            game.TurnChanged += k.OnTurn;
            game.RackReset += k.OnRackReset;
            game.StateChanged += k.OnState;
            game.AddStepEffect(k);
            k.OnRack();
            return k;
        }
        void OnRackReset()
        {
            OnRack();
            // Set after OnRack so that turn changes during rack setup are ignored until the state
            // next leaves Simulating.
            settingUp = true;
        }
        void OnDestroy()
        {
            if (game)
            {
                game.TurnChanged -= OnTurn;
                game.RackReset -= OnRackReset;
                game.StateChanged -= OnState;
                game.RemoveStepEffect(this);
                // Any kunai obstacles are removed and the board hold is released along with the
                // component.
                game.Obstacles.Clear();
                game.HoldBoard(this, false);
            }
            RemoveAll(true);
            foreach (var k in fading) DestroyLive(k);
            fading.Clear();
            sim?.Dispose();
            sim = null;
        }
        /// <summary>
        /// Clears the volley at once and resets the cooldown sentinel and decidedShot, so the first
        /// shot of the rack can be watched.
        /// </summary>
        void OnRack()
        {
            RemoveAll(true);
            if (game) game.AddStepEffect(this);
            OpponentTurnsSinceThrow = int.MaxValue / 2;
            decidedShot = -1;
        }
        void OnTurn(int previous, int current)
        {
            if (previous == current) return;
            if (!game || settingUp) return;
            // Counts only turns that pass to the player, and only after a throw.
            if (current == playerSeat && OpponentTurnsSinceThrow < int.MaxValue / 2) OpponentTurnsSinceThrow++;
            // turnsStanding counts every real turn change while a landed volley stands, and
            // OnState compares it with lifetimeTurns.
            if (volley.Count > 0 && !Flying) turnsStanding++;
        }
        bool settingUp;
        /// <summary>
        /// Game over lifts the volley with a fade. On reaching Aiming, a volley that has outlived
        /// lifetimeTurns is lifted, with 0 turning expiry off. A volley still in flight when Aiming
        /// begins is removed instantly.
        /// </summary>
        void OnState(GameState s)
        {
            if (s != GameState.Simulating) settingUp = false;
            if (s == GameState.GameOver)
            {
                RemoveAll(false);
                return;
            }
            if (s == GameState.Aiming && volley.Count > 0 && !Flying
                && Settings.lifetimeTurns > 0 && turnsStanding >= Settings.lifetimeTurns)
            {
                RemoveAll(false);
            }
            if (s == GameState.Aiming && Flying) RemoveAll(true);
        }
        sealed class Live
        {
            public KunaiSpot spot;
            public Vector2 from;
            public float thrownAt;
            public float landAt;
            public float liftAge;
            public bool landed;
            public bool lifting;
            public SpriteRenderer body;
            public SpriteRenderer shadow;
            public SpriteRenderer spark;
        }
        /// <summary>
        /// volley holds the current kunai; fading holds lifted ones that are still animating out.
        /// </summary>
        readonly List<Live> volley = new List<Live>();
        readonly List<Live> fading = new List<Live>();
        /// <summary>
        /// ShotCount of the shot already decided on; it limits each shot to one decision.
        /// </summary>
        int decidedShot = -1;
        ShotSimulator sim;
        ShotSimulator.Forecast forecast;
        /// <summary>
        /// Simulated seconds summed from AfterStep; flight and landing follow it, while the fade in
        /// Update uses frame time.
        /// </summary>
        float simClock;
        float nextCheck;
        int turnsStanding;
        bool warned;
        /// <summary>
        /// Landing is checked before CanWatch, so a volley still lands after watching stops for
        /// this shot.
        /// </summary>
        public void AfterStep(PoolGameManager g, float dt)
        {
            simClock += dt;
            if (Flying && simClock >= volley[0].landAt - 1e-6f) Land();
            if (!CanWatch()) return;
            if (simClock < nextCheck) return;
            nextCheck = simClock + CheckEvery;
            TryIntercept();
        }
        /// <summary>
        /// Watches only the player's unfrozen shot in a bot match, once per shot, off cooldown and
        /// with no volley in the air.
        /// </summary>
        bool CanWatch()
        {
            var shot = game.CurrentShot;
            return game.State == GameState.Simulating
                && !game.Frozen
                && shot != null
                && shot.Shot.Player == playerSeat
                && game.Mode == GameMode.VersusBot
                && decidedShot != game.ShotCount
                && Ready
                && !Flying;
        }
        /// <summary>
        /// Uses the balls left for the player's group when the rules expose one and a group is
        /// assigned, otherwise every ball 1–15 except 8. A null list from the rules gives an empty
        /// set.
        /// </summary>
        HashSet<int> Targets()
        {
            var t = new HashSet<int>();
            var hud = game.Rules as IRulesHud;
            if (hud != null && hud.GroupOf(playerSeat) != BallGroup.None)
            {
                var left = hud.BallsLeftFor(game, playerSeat);
                if (left != null) foreach (int b in left) t.Add(b);
            }
            else
            {
                for (int b = 1; b < 16; b++) if (b != 8) t.Add(b);
            }
            return t;
        }
        void TryIntercept()
        {
            var w = game.PhysicsWorld;
            var seen = KunaiAim.Observe(w, Targets());
            if (seen.Count == 0) return;
            // The forecast reaches 0.4 s past the reaction time, so drops just beyond it still
            // show up as NotYet.
            var f = Forecast(Settings.reaction + 0.4f);
            var verdict = KunaiAim.Decide(f, seen, Settings, out var target, out var drop);
            // NotYet leaves the shot undecided, so later checks on this shot look again.
            if (verdict == KunaiAim.Verdict.NotYet) return;
            Decide();
            // TooLate and a failed chance roll both use up the shot, because Decide has already
            // marked it.
            if (verdict == KunaiAim.Verdict.TooLate) return;
            // The same rng drives the chance roll, the kunai count and the volley, so keeping this
            // order of draws keeps a seed reproducible.
            var rng = InterceptionRng(Seed, game.RackCount, game.ShotCount);
            if (rng.NextDouble() >= Settings.chance) return;
            LastRolled = Settings.RollCount(rng);
            var spots = KunaiAim.PlanVolley(f, target, drop, w, game.Settings.ballRadius, Settings,
                LastRolled, rng);
            if (spots.Count > 0) Throw(spots);
        }
        /// <summary>
        /// The interception roll for one shot. A pure function of the match seed, the rack and the
        /// shot number, so the same seed, rack and shot always give the same roll.
        /// </summary>
        public static System.Random InterceptionRng(int seed, int rack, int shot)
        {
            // For example, seed 1, rack 0 and shot 2 give 486187739 + 2 × 104729 = 486397197.
            return new System.Random(seed * 486187739 + rack * 7919 + shot * 104729);
        }
        void Decide() { decidedShot = game.ShotCount; }
        /// <summary>
        /// Reuses one simulator and forecast buffer, copying the live world and obstacles in first.
        /// dt is at least 1e-4.
        /// </summary>
        ShotSimulator.Forecast Forecast(float seconds)
        {
            var w = game.PhysicsWorld;
            if (sim == null) sim = new ShotSimulator(w.Table, w.Params);
            sim.CopyFrom(w);
            sim.Obstacles.CopyFrom(game.Obstacles);
            float dt = Mathf.Max(game.Settings.fixedTimeStep, 1e-4f);
            forecast = sim.Predict(dt, seconds, forecast);
            return forecast;
        }
        /// <summary>Tests only: throw a volley now.</summary>
        public bool ForceThrow(params KunaiSpot[] spots)
        {
            if (!game || !game.IsInitialized || game.State == GameState.GameOver) return false;
            if (spots == null || spots.Length == 0) return false;
            Throw(new List<KunaiSpot>(spots));
            // Outside simulation no AfterStep advances the clock, so the volley lands immediately.
            if (game.State != GameState.Simulating) Land();
            return Standing.Count > 0;
        }
        /// <summary>
        /// Lifts any earlier volley with a fade and keeps at most five kunai. Start points lie
        /// beyond the right rail, spaced 0.1 apart around 0.7 of the table width; three spots get
        /// offsets of −0.1, 0 and 0.1.
        /// </summary>
        void Throw(List<KunaiSpot> spots)
        {
            RemoveAll(false);
            var tc = game.Settings.table;
            float surround = game.Settings.railWidth;
            for (int i = 0; i < spots.Count && i < 5; i++)
            {
                var k = new Live();
                k.spot = spots[i];
                k.from = new Vector2(tc.length + surround + 0.35f, tc.width * 0.7f + (i - (spots.Count - 1) * 0.5f) * 0.10f);
                k.thrownAt = simClock;
                k.landAt = simClock + FlightSeconds;
                k.shadow = PlaceholderSprites.CreateRenderer("KunaiShadow", game.transform,
                    NinjaArt.KunaiShadow, new Color(1f, 1f, 1f, 0f), Order - 1);
                k.body = PlaceholderSprites.CreateRenderer("Kunai", game.transform,
                    NinjaArt.Kunai, Color.white, Order + 3);
                k.spark = PlaceholderSprites.CreateRenderer("KunaiSpark", game.transform,
                    PlaceholderSprites.SoftDisc, new Color(0.85f, 0.9f, 1f, 0f), Order + 1);
                volley.Add(k);
                Draw(k);
            }
            // Restarts the cooldown and lifetime counts from this throw.
            OpponentTurnsSinceThrow = 0;
            turnsStanding = 0;
            Throws++;
            KunaiThrown += volley.Count;
            Thrown?.Invoke(this);
            // The notice is raised only once per component.
            if (!warned)
            {
                warned = true;
                Notice?.Invoke("Kage's kunai! He throws them at a pot he sees coming -- every ball bounces off them, his too.");
            }
        }
        /// <summary>
        /// A kunai that would land within r + 0.002 of an active ball glances off and is removed;
        /// the rest land. The loop runs backwards so RemoveAt keeps the remaining indices valid,
        /// and Apply then rebuilds the obstacles.
        /// </summary>
        void Land()
        {
            float r = game.Settings.ballRadius;
            int landed = 0;
            for (int i = volley.Count - 1; i >= 0; i--)
            {
                var k = volley[i];
                if (k.landed) continue;
                bool ballThere = false;
                for (int b = 0; b < 16 && !ballThere; b++)
                {
                    if (!game.IsBallActive(b)) continue;
                    if (k.spot.Distance(game.GetBall(b).Position) < r + 0.002f) ballThere = true;
                }
                if (ballThere)
                {
                    Glances++;
                    volley.RemoveAt(i);
                    Remove(k, false);
                    continue;
                }
                k.landed = true;
                landed++;
            }
            Landings += landed;
            Apply();
            if (landed > 0) Landed?.Invoke(this);
        }
        /// <summary>
        /// Redraws the volley every frame. Lifted kunai grow to 1.6× and fade to clear over
        /// LiftSeconds of frame time, then are destroyed.
        /// </summary>
        void Update()
        {
            if (!game) return;
            foreach (var k in volley) Draw(k);
            for (int i = fading.Count - 1; i >= 0; i--)
            {
                var k = fading[i];
                k.liftAge += Time.deltaTime;
                float p = Mathf.Clamp01(k.liftAge / LiftSeconds);
                DrawAt(k, k.spot.Centre, 1f + p * 0.6f, 1f - p, 0f, 0f);
                if (p >= 1f)
                {
                    DestroyLive(k);
                    fading.RemoveAt(i);
                }
            }
        }
        void Draw(Live k)
        {
            if (k.landed)
            {
                // The spark starts at full strength on landing and fades out over 0.25 s.
                float since = simClock - k.landAt;
                DrawAt(k, k.spot.Centre, 1f, 1f, Mathf.Clamp01(1f - since / 0.25f), 0f);
                return;
            }
            // In flight the kunai moves in a straight line to its centre, rises by up to 0.08 on a
            // sine arc, swells to 1.9× scale mid-flight and spins through 720° down to 0.
            float t = Mathf.Clamp01((simClock - k.thrownAt) / FlightSeconds);
            var at = Vector2.Lerp(k.from, k.spot.Centre, t);
            float arc = Mathf.Sin(t * Mathf.PI);
            DrawAt(k, at + new Vector2(0f, 0.08f * arc), 1f + 0.9f * arc, 1f, 0f, (1f - t) * 720f);
        }
        /// <summary>
        /// height above 1 scales the body and drops the shadow further and fainter, giving a sense
        /// of lift.
        /// </summary>
        void DrawAt(Live k, Vector2 at, float height, float alpha, float spark, float spin)
        {
            var knife = k.spot;
            float angle = Mathf.Atan2(knife.Dir.y, knife.Dir.x) * Mathf.Rad2Deg;
            float artLength = NinjaArt.Kunai.bounds.size.x;
            float r = game.Settings.ballRadius;
            if (k.body)
            {
                k.body.sortingOrder = k.landed ? Order : 2;
                // While flying, the body is moved more than a ball diameter off the table in z and
                // drawn at order 2.
                k.body.transform.localPosition = new Vector3(at.x, at.y, k.landed ? -0.0015f : -(2f * r + 0.003f));
                k.body.transform.localRotation = Quaternion.Euler(0f, 0f, angle + spin);
                k.body.transform.localScale = Vector3.one * (knife.Length / artLength) * height;
                k.body.color = new Color(1f, 1f, 1f, alpha);
            }
            if (k.shadow)
            {
                k.shadow.transform.localPosition = new Vector3(at.x + 0.004f, at.y - 0.005f - (height - 1f) * 0.03f, -0.001f);
                k.shadow.transform.localRotation = Quaternion.Euler(0f, 0f, angle + spin);
                k.shadow.transform.localScale = Vector3.one * (knife.Length / artLength);
                k.shadow.color = new Color(1f, 1f, 1f, alpha * Mathf.Lerp(0.9f, 0.35f, Mathf.Clamp01(height - 1f)));
            }
            if (k.spark)
            {
                var tip = knife.Centre + knife.Dir * (knife.Length * LiftSeconds);
                k.spark.transform.localPosition = new Vector3(tip.x, tip.y, -0.002f);
                k.spark.transform.localScale = Vector3.one * r * (1.2f + 1.6f * (1f - spark));
                k.spark.color = new Color(0.85f, 0.9f, 1f, 0.8f * spark);
            }
        }
        void RemoveAll(bool instant)
        {
            foreach (var k in volley) Remove(k, instant);
            volley.Clear();
            Apply();
        }
        /// <summary>
        /// Setting lifting drops the kunai from Standing even while it fades. It is destroyed at
        /// once when removal is instant or animations are turned off; callers remove it from volley
        /// themselves.
        /// </summary>
        void Remove(Live k, bool instant)
        {
            if (k == null) return;
            k.lifting = true;
            if (instant || !PlayerDataService.Data.gameplayAnimations)
            {
                DestroyLive(k);
                return;
            }
            k.liftAge = 0f;
            fading.Add(k);
        }
        /// <summary>
        /// Rebuilds every obstacle from the standing kunai, with fixed restitution and grip, and
        /// clears the obstacles when none stand.
        /// </summary>
        void Apply()
        {
            if (!game) return;
            game.Obstacles.Restitution = 0.62f;
            game.Obstacles.Grip = 0.9f;
            var shapes = new List<BoardObstacle>();
            foreach (var k in Standing) shapes.AddRange(k.Shapes(0));
            if (shapes.Count > 0) game.Obstacles.Set(shapes.ToArray());
            else game.Obstacles.Clear();
        }
        static void DestroyLive(Live k)
        {
            if (k == null) return;
            foreach (var r in new[] { k.body, k.shadow, k.spark })
            {
                if (!r) continue;
                // Destroy in play mode, DestroyImmediate otherwise, such as in edit-mode tests.
                if (Application.isPlaying) Destroy(r.gameObject);
                else DestroyImmediate(r.gameObject);
            }
            k.body = k.shadow = null;
            k.spark = null;
        }
        /// <summary>
        /// Clears the static events on load, so handlers do not carry over between play sessions
        /// when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Thrown = null;
            Landed = null;
        }
    }
}
