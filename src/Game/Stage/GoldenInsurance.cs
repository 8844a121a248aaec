using System;
using System.Collections.Generic;
using UnityEngine;
using ElteRel.Core;
using ElteRel.Game.Rules;
using ElteRel.Physics;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// The Wind-Fire boss's ability, played on his own field rules.
    ///
    /// Every few of his turns he seals one of his coloured balls with a golden
    /// ward. While the ward holds, the ball cannot be potted even if it is shot
    /// straight at a pocket: it bounces off its opening, keeping most of its
    /// speed. It is spent by the first shot after it is put on, by the rack or
    /// the game ending, or by the turn manager at the next turn boundary.
    ///
    /// The player sees the ward always, and witnesses a catch, so the ability is
    /// a tell for you, not a surprise taken away.
    /// </summary>
    [Serializable]
    public struct InsuranceSettings
    {
        [Tooltip("His own turns between two insurances: 2 = every other turn of his at most, never twice running.")]
        [Range(2, 8)] public int everyTurns;
        [Tooltip("Chance he insures a ball when it is ready and worth it (rolled when his turn ends).")]
        [Range(0f, 1f)] public float chance;
        [Tooltip("How well he picks the ball: 0 = any of his balls at random, 1 = always the one that matters most (and only when one does).")]
        [Range(0f, 1f)] public float smartness;
        [Tooltip("Normal speed a shielded ball keeps when the shield turns it away from a pocket (a jaw is ~0.7).")]
        [Range(0.2f, 0.9f)] public float bounce;

        public const int MaxLevel = 6;

        /// <summary>
        /// Levels outside 1..MaxLevel are clamped, so 0 plays as level 1 and anything past 6 as
        /// level 6. Bounce is 0.6 at every level; only pace, chance and pick change.
        /// </summary>
        public static InsuranceSettings ForLevel(int level)
        {
            switch (Mathf.Clamp(level, 1, MaxLevel))
            {
                case 1: return new InsuranceSettings { everyTurns = 4, chance = 0.5f, smartness = 0f, bounce = 0.6f };
                case 2: return new InsuranceSettings { everyTurns = 3, chance = 0.6f, smartness = 0.25f, bounce = 0.6f };
                case 3: return new InsuranceSettings { everyTurns = 3, chance = 0.75f, smartness = 0.5f, bounce = 0.6f };
                case 4: return new InsuranceSettings { everyTurns = 2, chance = 0.85f, smartness = 0.7f, bounce = 0.6f };
                case 5: return new InsuranceSettings { everyTurns = 2, chance = 1f, smartness = 0.9f, bounce = 0.6f };
                default: return new InsuranceSettings { everyTurns = 2, chance = 1f, smartness = 1f, bounce = 0.6f };
            }
        }
    }

    public sealed class GoldenInsurance : MonoBehaviour, IBoardStepEffect
    {
        public const string HazardId = "golden_insurance";
        const int Order = 1;

        public PoolGameManager game;
        public int Level { get; private set; }
        public InsuranceSettings Settings { get; set; }
        public event Action<string> Notice;

        /// <summary>The dice: keep this seed and the rack plays out the same way.</summary>
        public int Seed { get; set; } = 18255;

        public bool Active => Shielded > 0;
        public int Uses { get; private set; }
        public int Saves { get; private set; }
        /// <summary>The boss's turns since his last insurance (starts readied).</summary>
        public int TurnsSince { get; private set; }
        public bool Ready => TurnsSince >= Settings.everyTurns;
        public int Shielded { get; private set; } = -1;

        public static event Action<GoldenInsurance> Insured;
        public static event Action<GoldenInsurance> Saved;

        int poolSeat = 1;
        int playerSeat = 0;
        int shieldShot = -1;        // game.ShotCount at the moment the ward went on
        bool settingUp;
        float flashAt = -9f;

        // The tell: a ring round the warded ball, a soft glow under it, and a
        // bright flash where the ward bats the ball away from a pocket.
        SpriteRenderer halo, glow, flash;

        public static GoldenInsurance Attach(PoolGameManager game, int level)
        {
            var ins = game.gameObject.AddComponent<GoldenInsurance>();
            ins.game = game;
            ins.Level = Mathf.Clamp(level, 1, InsuranceSettings.MaxLevel);
            var cfg = InsuranceSettings.ForLevel(ins.Level);
            // This runs after the level table is read, so it overrides the pace and chance but
            // keeps the level's smartness and bounce.
            if (Abilities.BotOpponent.Current != null && Abilities.BotOpponent.Current.FastAbilities)
            {
                // Fast abilities: insure as often as allowed.
                cfg.everyTurns = 2;
                cfg.chance = 1f;
            }
            // Settings must be set before OnRack below, because OnRack readies TurnsSince from
            // Settings.everyTurns.
            ins.Settings = cfg;
            game.TurnChanged += ins.OnTurn;
            game.RackReset += ins.OnRackReset;
            game.StateChanged += ins.OnState;
            game.ShotCompleted += ins.OnShotCompleted;
            game.AddStepEffect(ins);
            ins.OnRack();
            return ins;
        }

        void OnDestroy()
        {
            if (game)
            {
                game.TurnChanged -= OnTurn;
                game.RackReset -= OnRackReset;
                game.StateChanged -= OnState;
                game.ShotCompleted -= OnShotCompleted;
                game.RemoveStepEffect(this);
            }
            foreach (var r in new[] { halo, glow, flash })
                if (r) Destroy(r.gameObject);
        }

        void OnRackReset()
        {
            OnRack();
            // Breaking a fresh rack: the next turn manager switch is the break,
            // not a turn change to act on.
            settingUp = true;
        }

        /// <summary>
        /// Shared by Attach and every new rack. It clears any ward and readies the counter: with
        /// everyTurns 3 it sets TurnsSince to 2, so the end of his first counted turn brings it to
        /// 3 and he is Ready.
        /// </summary>
        void OnRack()
        {
            Lift();
            if (game) game.AddStepEffect(this);
            TurnsSince = Settings.everyTurns - 1;  // readied: he may insure on his first turn back
        }

        void OnState(GameState s)
        {
            // settingUp is cleared by the first state other than Simulating, so turn changes are
            // ignored from a rack reset until then.
            if (s != GameState.Simulating) settingUp = false;
            // A finished game takes its ward with it.
            if (s == GameState.GameOver) Lift();
        }

        void OnTurn(int previous, int current)
        {
            // A seat keeping the table is not a turn change here.
            if (previous == current || !game || settingUp) return;
            // A ward is spent by their own shot (the play it was for) or by the
            // next turn change.
            if (Active) Lift();
            // Only the hand-over from the boss's seat to the player's counts toward the pace and
            // can bring an automatic ward, so it goes on just as the player takes the table.
            if (previous != poolSeat || current != playerSeat) return;
            TurnsSince++;                          // one counted turn of the boss's has ended
            TryInsure();
        }

        /// <summary>
        /// Only a shot counted after shieldShot spends the ward. A completion that arrives while
        /// ShotCount still equals the value stored by Insure leaves it on.
        /// </summary>
        void OnShotCompleted(ShotRecord shot, ShotOutcome outcome)
        {
            // The ward keeps its shot: blots, fouls and misses do not spend it.
            if (Active && game.ShotCount > shieldShot) Lift();
        }

        void TryInsure()
        {
            if (Active || !Ready || game.State == GameState.GameOver) return;
            if (game.Mode != GameMode.VersusBot) return;
            // The same Seed, rack and shot count give the same roll and the same pick. The
            // products may overflow int; in C#'s default unchecked context they wrap, which only
            // mixes the bits.
            var rng = new System.Random(Seed * 486187739 + game.RackCount * 7919 + game.ShotCount * 104729);
            // NextDouble lies in [0,1), so chance 1 never skips and chance 0 always does.
            if (rng.NextDouble() >= Settings.chance) return;
            int pick = Choose(game, poolSeat, playerSeat, Settings.smartness, rng);
            // -1 means nothing worth a ward. Ball 0 is never in Allowed.
            if (pick > 0) Insure(pick);
        }

        /// <summary>Put the golden ward on <paramref name="ball"/> for the next shot. False if not allowed.</summary>
        public bool Insure(int ball)
        {
            // Allowed rejects the cue ball, the eight, potted balls and, once groups are set, the
            // opponent's balls.
            if (!game || Active || !Allowed(game, poolSeat).Contains(ball)) return false;
            Shielded = ball;
            shieldShot = game.ShotCount;
            // A ward put on from outside TryInsure also restarts the pace count.
            TurnsSince = 0;
            Uses++;
            Notice?.Invoke("Golden Insurance: that ball can't be pocketed on your next shot.");
            Insured?.Invoke(this);
            return true;
        }

        public void Lift()
        {
            Shielded = -1;
            shieldShot = -1;
        }

        /// <summary>The boss's own balls still on the table (never the cue ball or the eight).</summary>
        public static List<int> Allowed(PoolGameManager game, int seat)
        {
            var balls = new List<int>();
            if (!game || !game.IsInitialized) return balls;
            // Once his group is set, the rules' list decides. A null list gives an empty result
            // and does not fall back to the open-table scan.
            if (game.Rules is IRulesHud hud && hud.GroupOf(seat) != BallGroup.None)
            {
                var left = hud.BallsLeftFor(game, seat);
                if (left != null)
                    foreach (int b in left)
                        if (b != 8 && b != 0 && game.IsBallActive(b)) balls.Add(b);
                return balls;
            }
            // Open table: every ball still on the table except the cue ball and the eight.
            for (int b = 1; b < 16; b++)
                if (b != 8 && game.IsBallActive(b)) balls.Add(b);
            return balls;
        }

        /// <summary>
        /// The ball worth sealing for his level: with a chance of one minus the
        /// smartness any of his balls at random, else the one Value rates
        /// highest. When none is worth a ward, a weaker level still takes one at
        /// random and a strong one returns -1.
        /// </summary>
        public static int Choose(PoolGameManager game, int seat, int opponent, float smartness, System.Random rng)
        {
            var own = Allowed(game, seat);
            if (own.Count == 0) return -1;
            // Smartness 0 always picks at random. Smartness 1 never does, since NextDouble stays
            // below 1.
            if (rng.NextDouble() >= smartness) return own[rng.Next(own.Count)];
            int best = -1;
            // A ball must rate above 0.02 to count. For example, one opponent ball aimed at a
            // pocket needs showing above 0.08.
            float bestValue = 0.02f;
            foreach (int b in own)
            {
                float v = Value(game, b, seat, opponent);
                if (v > bestValue) { bestValue = v; best = b; }
            }
            // Levels 1 to 4 (smartness 0 to 0.7) fall back to a random ball. Levels 5 and 6 (0.9
            // and 1) return -1 and skip the ward.
            if (best < 0 && smartness < 0.85f) return own[rng.Next(own.Count)];
            return best;
        }

        /// <summary>
        /// How much <paramref name="ball"/> is worth guarding: near a pocket,
        /// the more of the opponent's balls run at that pocket (through the
        /// ball, or having it as their nearest pocket), the higher. Without set
        /// groups, its easiest pot instead. Read from the current layout only,
        /// so nothing is shot.
        /// </summary>
        public static float Value(PoolGameManager game, int ball, int seat, int opponent)
        {
            var world = game.PhysicsWorld;
            float r = game.Settings.ballRadius;
            var at = world.GetBall(ball).Position;

            // No ball rules active: a ball is worth guarding when it has an easy
            // pot at some pocket.
            if (!(game.Rules is IRulesHud hud) || hud.GroupOf(seat) == BallGroup.None)
                return PotEase(game, ball, at, r);

            var mine = new List<int>();
            // mine holds the opponent's balls still on the table. A null list leaves it empty, and
            // every pocket then scores 0.
            if (game.Rules is IRulesHud hud2 && hud2.BallsLeftFor(game, opponent) is { } left)
                foreach (int b in left) if (game.IsBallActive(b)) mine.Add(b);
            float value = 0f;
            for (int p = 0; p < world.Pockets.Count; p++)
            {
                var pocket = world.Pockets[p];
                float gap = (at - pocket.Position).magnitude - pocket.captureRadius;
                // Inside the catch radius the gap is negative and clamps to 0, so showing is 1. It
                // falls to 0 at 6 radii beyond the radius and is 0.5 at 3 radii.
                float showing = 1f - Mathf.Clamp01(gap / (6f * r));
                if (showing <= 0f) continue;
                int aimedAt = 0;                      // opponent balls heading for this pocket
                foreach (int t in mine)
                {
                    var from = world.GetBall(t).Position;
                    // Below 2r, that ball's straight run to the pocket passes close enough to
                    // strike the warded ball.
                    if (Lane(from, pocket.Position, at) < 2f * r || Nearest(world, from) == p) aimedAt++;
                }
                // The best pocket wins, not the sum. Showing 0.5 with two balls aimed at the
                // pocket gives 0.25.
                value = Mathf.Max(value, showing * aimedAt * 0.25f);
            }
            return value;
        }

        /// <summary>The easiest pot (0..1) the cue ball has on this ball at any pocket.</summary>
        static float PotEase(PoolGameManager game, int ball, Vector2 at, float r)
        {
            var world = game.PhysicsWorld;
            var cueAt = game.CueBallPosition;
            float best = 0f;
            foreach (var pocket in world.Pockets)
            {
                var toPocket = pocket.Position - at;
                // contact is where the cue ball's centre must be to send this ball at the pocket:
                // one diameter behind it, on the far side from the pocket.
                var contact = at - toPocket.normalized * (2f * r);
                var line = contact - cueAt;
                // The cue ball already sits on the contact point, so there is no aim direction.
                if (line.sqrMagnitude < 1e-6f) continue;
                float cut = Vector2.Dot(line.normalized, toPocket.normalized);
                // cut is the cosine between the cue line and the pot line. Below 0.2 the cut is
                // too thin to count.
                if (cut < 0.2f) continue;
                if (!Clear(game, cueAt, contact, ball, r) || !Clear(game, at, pocket.Position, ball, r)) continue;
                // The score always lies in 0..1, because cut squared is at most 1 and the divisor
                // at least 1. A straight pot with 0.5 m on each leg scores 1/(1+0.5+0.5) = 0.5.
                float score = cut * cut / (1f + line.magnitude + toPocket.magnitude);
                best = Mathf.Max(best, score);
            }
            return best;
        }

        static bool Clear(PoolGameManager game, Vector2 from, Vector2 to, int except, float r)
        {
            // Every active ball but the cue ball and the excepted one blocks the path, the eight
            // included, when its centre is within a diameter of the segment.
            for (int b = 0; b < 16; b++)
                if (b != except && b != 0 && game.IsBallActive(b) && Lane(from, to, game.GetBall(b).Position) < 2f * r)
                    return false;
            return game.Obstacles.SegmentClear(from, to, r);
        }

        static float Lane(Vector2 a, Vector2 b, Vector2 p)
        {
            var d = b - a;
            // This is the distance from p to segment a–b. Clamping t makes points past either end
            // measure to that end, and a zero-length segment measures to a.
            float t = d.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude) : 0f;
            return (a + d * t - p).magnitude;
        }

        static int Nearest(IPoolPhysicsWorld w, Vector2 p)
        {
            int best = 0;
            for (int i = 1; i < w.Pockets.Count; i++)
                if ((w.Pockets[i].Position - p).sqrMagnitude < (w.Pockets[best].Position - p).sqrMagnitude) best = i;
            return best;
        }

        // ----- IBoardStepEffect: the ward in the rules -----------------------

        /// <summary>
        /// A warded ball that comes near a pocket's catch window while heading
        /// into it is turned back: its speed toward the pocket is mirrored and
        /// scaled by the settings' bounce, and its spin is cleared.
        /// </summary>
        public void AfterStep(PoolGameManager g, float dt)
        {
            // The ward acts only on shots taken after it went on, and only while balls are moving.
            if (!Active || g.State != GameState.Simulating || g.ShotCount <= shieldShot) return;
            var world = g.PhysicsWorld;
            var b = world.GetBall(Shielded);
            // A warded ball that is no longer on the table spends the ward.
            if (!b.IsActive) { Lift(); return; }
            // How far one more step can carry a ball: the turn-around fires
            // within that margin of the catch window, before the pocket takes it.
            float fastest = 0f;
            for (int i = 0; i < 16; i++)
            {
                var bs = world.GetBall(i);
                if (bs.IsActive) fastest = Mathf.Max(fastest, bs.Velocity.magnitude);
            }
            // With r 0.044, fastest 2 m/s and dt 1/120 s, slack is 0.0264 + 0.0333 ≈ 0.06 m beyond
            // captureRadius.
            float slack = g.Settings.ballRadius * 0.6f + fastest * dt * 2f;
            foreach (var pocket in world.Pockets)
            {
                var outward = pocket.Position - b.Position;
                float dist = outward.magnitude;
                // A distance near zero would leave no direction to turn the ball back along.
                if (dist > pocket.captureRadius + slack || dist < 1e-6f) continue;
                var n = outward / dist;
                float along = Vector2.Dot(b.Velocity, n);
                if (along <= 0f) continue;                 // already heading away
                // Only the part along n changes, from along to -bounce × along; the sideways part
                // is kept. At 1 m/s inward with bounce 0.6, the ball leaves at 0.6 m/s outward.
                var v = b.Velocity - (1f + Settings.bounce) * along * n;
                // A ball left almost still by the turn-around keeps creeping out,
                // away from the pocket, instead of settling into it.
                if (v.magnitude < 0.05f) v = -n * 0.05f;
                world.SetBall(Shielded, b.Position, v, true);
                world.SetBallSpin(Shielded, Vector3.zero);
                Saves++;
                flashAt = Time.time;
                Saved?.Invoke(this);
                // One turn-around per step, at the first pocket found in range.
                return;
            }
        }

        // ----- presentation --------------------------------------------------

        void Update()
        {
            var g = game;
            if (!g || !g.IsInitialized) return;
            bool on = Active && g.IsBallActive(Shielded);
            float r = g.Settings.ballRadius;
            // The renderers are made once, on the first ward. After that they are hidden with
            // alpha 0 rather than destroyed, and OnDestroy removes them.
            if (on && !halo)
            {
                glow = PlaceholderSprites.CreateRenderer("GoldenInsuranceGlow", g.transform,
                    PlaceholderSprites.SoftDisc, new Color(1f, 0.82f, 0.25f, 0f), -5);
                halo = PlaceholderSprites.CreateRenderer("GoldenInsurance", g.transform,
                    PlaceholderSprites.Ring, new Color(1f, 0.84f, 0.3f, 0f), 1);
                flash = PlaceholderSprites.CreateRenderer("GoldenInsuranceFlash", g.transform,
                    PlaceholderSprites.SoftDisc, new Color(1f, 0.95f, 0.6f, 0f), 2);
            }
            if (!halo) return;
            var c = on ? g.GetBall(Shielded).Position : Vector2.zero;
            // pulse swings between 0 and 1 with a period of 2π/4 ≈ 1.57 s.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 4f);
            float alpha = on ? 1f : 0f;
            halo.transform.localPosition = new Vector3(c.x, c.y, -(2f * r + 0.002f));
            halo.transform.localScale = Vector3.one * r * (2.5f + 0.15f * pulse);
            halo.color = new Color(1f, 0.84f, 0.3f, alpha * (0.75f + 0.25f * pulse));
            glow.transform.localPosition = new Vector3(c.x, c.y, -0.001f);
            glow.transform.localScale = Vector3.one * r * 4.2f;
            glow.color = new Color(1f, 0.82f, 0.25f, alpha * (0.35f + 0.15f * pulse));
            // A short, bright bloom where the ward batted the ball away.
            float f = Mathf.Clamp01(1f - (Time.time - flashAt) / 0.35f);
            flash.transform.localPosition = new Vector3(c.x, c.y, -(2f * r + 0.003f));
            // f runs from 1 at a save to 0 after 0.35 s, and the flash grows from 2.4 to 5.4 radii
            // as it fades. flashAt starts at -9, so no flash shows before the first save, and the
            // alpha factor hides it once the ward is gone.
            flash.transform.localScale = Vector3.one * r * (2.4f + 3f * (1f - f));
            flash.color = new Color(1f, 0.95f, 0.6f, alpha * 0.85f * f);
        }
    }
}
