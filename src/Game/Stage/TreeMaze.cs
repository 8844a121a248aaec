using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Physics;
using ElteRel.Progression;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// A garden that rewrites itself between turns. Each turn the branches of the current generation
    /// grow in and the rest shrink away; branches that only appear in the next generation are shown
    /// first as outlines, so the player can line up the next shot around them.
    ///
    /// Leaves on standing branches fall when the ball hits them and grow back with the branch.
    /// </summary>
    public sealed class TreeMaze : MonoBehaviour
    {
        public const string HazardId = "tree_maze";

        public PoolGameManager game;
        public int level;
        const float GrowSeconds = 0.8f;

        /// <summary>
        /// The turn shown and planned for. -1 means live: the turn the game currently reports. A
        /// value of 0 or more pins the maze to that turn.
        /// </summary>
        int forced = -1;

        /// <summary>The turn actually in play, 0-based within the rack.</summary>
        public int Turn
        {
            get
            {
                if (forced >= 0) return forced;
                // turnChanges counts turn switches since the rack began; once a shot has been
                // taken this rack, one more is added. Example: one switch and a shot already
                // played gives turn 2.
                int lagged = turnChanges;
                if (game && game.ShotCount > rackStartShot) lagged++;
                return lagged;
            }
        }

        int turnChanges;
        int rackStartShot;
        public int Growths { get; private set; }
        public int LeavesKnocked { get; private set; }

        public int LeavesShowing
        {
            get
            {
                int n = 0;
                foreach (var l in live)
                    foreach (var f in l.leaves)
                        if (f.sr && f.sr.enabled) n++;
                return n;
            }
        }

        /// <summary>Branches with any geometry on the table right now.</summary>
        public int Standing
        {
            get { int n = 0; foreach (var l in live) if (l.grown > 0.001f) n++; return n; }
        }

        /// <summary>Branches that want to be there but the ball is in the way of.</summary>
        public int Waiting
        {
            get { int n = 0; foreach (var l in live) if (l.waiting) n++; return n; }
        }

        /// <summary>Branches for the next generation that are already outlined on the table.</summary>
        public int Warnings
        {
            get { int n = 0; foreach (var l in live) if (l.ghost != null && l.ghost.Enabled) n++; return n; }
        }

        public bool Moving
        {
            get
            {
                foreach (var l in live)
                    if (!Mathf.Approximately(l.grown, l.target) && !l.waiting) return true;
                return false;
            }
        }

        /// <summary>Fires when new outlines bloom, so the table can point at them.</summary>
        public event System.Action<string> Notice;

        sealed class Live
        {
            public MazeBranch spec;
            public float grown;
            public float target;
            public bool waiting;
            public BranchVine body;
            public BranchVine ghost;
            public readonly List<Leaf> leaves = new List<Leaf>();
        }

        sealed class Leaf
        {
            public SpriteRenderer sr;
            public float along;
            public float angle;
            public float size;
            public Vector2 offset;
            public bool fallen;
            public Color tint = Color.white;
        }

        readonly List<Live> live = new List<Live>();

        readonly List<Falling> falling = new List<Falling>();

        /// <summary>
        /// Leaves fall when the ball brushes them: a hard hit knocks up to three of the nearest, a
        /// soft roll only one. They grow back when the branch grows in again.
        /// </summary>
        public void OnBounce(ObstacleHit hit)
        {
            if (shapes.Count == 0) return;
            int closest = -1;
            float best = float.MaxValue;
            for (int i = 0; i < shapes.Count; i++)
            {
                float d = shapes[i].Distance(hit.position);
                if (d < best) { best = d; closest = i; }
            }
            if (closest < 0) return;
            // The shape tag is the branch's index in live, set in Apply; the range check drops
            // hits on shapes from an older list.
            int index = shapes[closest].tag;
            if (index < 0 || index >= live.Count) return;

            var l = live[index];
            // With a ball radius of 0.03, only leaves within 0.096 of the hit point count as near.
            float ball = game.Settings.ballRadius;
            int budget = 0;
            // Hit speed sets how many of the nearest leaves fall: above 1.2 three, above 0.4 two,
            // otherwise one.
            int wanted = hit.speed > 1.2f ? 3 : hit.speed > 0.4f ? 2 : 1;
            var near = new List<(Leaf f, float dist)>();
            foreach (var f in l.leaves)
            {
                if (f.fallen || !f.sr || !f.sr.enabled) continue;
                float d = ((Vector2)f.sr.transform.localPosition - hit.position).magnitude;
                if (d < ball * 3.2f) near.Add((f, d));
            }
            near.Sort((a, b) => a.dist.CompareTo(b.dist));
            foreach (var (f, _) in near)
            {
                if (budget >= wanted) break;
                Knock(f, hit);
                budget++;
            }
        }

        void Knock(Leaf f, ObstacleHit hit)
        {
            // The leaf is hidden and counted even with animations off; only the falling copy
            // depends on the setting.
            f.fallen = true;
            f.sr.enabled = false;
            LeavesKnocked++;
            if (!PlayerDataService.Data.gameplayAnimations) return;

            var fall = PlaceholderSprites.CreateRenderer(
                "FallingLeaf", game.transform, StageArt.LeafSprite, Color.white, 2);
            var at = f.sr.transform.localPosition;
            fall.transform.localPosition = new Vector3(at.x, at.y, -2.2f * game.Settings.ballRadius);
            fall.transform.localRotation = f.sr.transform.localRotation;
            // A hit exactly on the leaf gives no direction, so a random one is used rather than
            // normalizing a zero vector.
            var away = (Vector2)at - hit.position;
            away = away.sqrMagnitude > 1e-6f ? away.normalized : Random.insideUnitCircle.normalized;
            falling.Add(new Falling
            {
                sr = fall,
                born = Time.time,
                spin = Random.Range(140f, 320f) * (Random.value < 0.5f ? -1f : 1f),
                size = f.size,
                sway = Random.Range(0f, 6.28f),
                velocity = (Vector3)(away * Random.Range(0.12f, 0.22f) + Random.insideUnitCircle * 0.04f)
            });
        }

        struct Falling
        {
            public SpriteRenderer sr;
            public float born, spin, size, sway;
            public Vector3 velocity;
        }

        const float FallSeconds = 1.7f;

        void UpdateFalling()
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = falling.Count - 1; i >= 0; i--)
            {
                var f = falling[i];
                float age = Time.time - f.born;
                if (!f.sr || age > FallSeconds)
                {
                    if (f.sr) Destroy(f.sr.gameObject);
                    falling.RemoveAt(i);
                    continue;
                }
                float k = age / FallSeconds;
                var t = f.sr.transform;
                var side = new Vector3(-f.velocity.y, f.velocity.x, 0f).normalized;
                // Drift slows linearly to zero over the leaf's life, with a small sideways sway.
                t.localPosition += (f.velocity * (1f - k) + side * Mathf.Sin(age * 7f + f.sway) * 0.05f)
                    * Time.deltaTime;
                t.localRotation = Quaternion.Euler(0f, 0f,
                    t.localRotation.eulerAngles.z + f.spin * (1f - 0.6f * k) * Time.deltaTime);
                t.localScale = Vector3.one * f.size * Mathf.Lerp(1f, 0.7f, k);
                var c = f.sr.color;
                // Alpha stays full for the first 55% of the fall, then eases out over the
                // remaining 45%; at k = 0.775 it is about half.
                c.a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((k - 0.55f) / 0.45f));
                f.sr.color = c;
            }
        }

        public static TreeMaze Attach(PoolGameManager game, int level)
        {
            var maze = game.gameObject.AddComponent<TreeMaze>();
            maze.game = game;
            // Level 0 leaves the maze idle, since Plan returns early for it.
            maze.level = Mathf.Clamp(level, 0, 6);
            // AddComponent runs OnEnable before game is assigned, so no events get subscribed;
            // toggling enabled runs it again with game set.
            maze.enabled = false;
            maze.enabled = true;
            return maze;
        }

        List<BoardObstacle> shapes = new List<BoardObstacle>();

        /// <summary>Pins the maze to the given turn and plans for it.</summary>
        public void ForceTurn(int turn)
        {
            forced = Mathf.Max(0, turn);
            Plan();
        }

        /// <summary>
        /// Adopt the host's turn instead of the locally counted one. Returns true when the turn
        /// changed.
        /// </summary>
        public bool MirrorTurn(int hostTurn)
        {
            // A negative host turn is ignored, so this never returns the maze to live counting. It
            // does not replan; the caller decides from the return value.
            if (hostTurn < 0 || hostTurn == forced) return false;
            forced = hostTurn;
            return true;
        }

        void OnEnable()
        {
            if (!game) return;
            game.TurnChanged += OnTurn;
            game.RackReset += OnRack;
            game.StateChanged += OnState;
            game.ObstacleBounced += OnBounce;
        }

        void OnDisable()
        {
            if (!game) return;
            game.TurnChanged -= OnTurn;
            game.RackReset -= OnRack;
            game.StateChanged -= OnState;
            game.ObstacleBounced -= OnBounce;
            // Releases the board hold, so a disabled maze cannot leave the board frozen.
            game.HoldBoard(this, false);
        }

        void OnDestroy()
        {
            foreach (var f in falling)
                if (f.sr) Destroy(f.sr.gameObject);
            falling.Clear();
            foreach (var l in live)
            {
                l.body?.Destroy();
                l.ghost?.Destroy();
                foreach (var f in l.leaves)
                    if (f.sr) Destroy(f.sr.gameObject);
            }
            foreach (var m in motes)
                if (m.sr) Destroy(m.sr.gameObject);
            motes.Clear();
            if (game)
            {
                game.Obstacles.Clear();
                game.HoldBoard(this, false);
            }
        }

        void Start()
        {
            // Shots taken before the maze existed do not advance Turn.
            if (game) rackStartShot = game.ShotCount;
            Plan();
        }

        void OnRack()
        {
            turnChanges = 0;
            // -1 puts the maze back onto the live turn count.
            forced = -1;
            if (game) rackStartShot = game.ShotCount;
            // Every branch is snapped to nothing and Apply clears the geometry before Plan lays
            // out turn 0.
            foreach (var l in live) { l.grown = l.target = 0f; l.waiting = false; }
            Apply();
            // Cleared so the first growth of the new rack is counted and announced.
            wasMoving = false;
            Plan();
        }

        void OnTurn(int previous, int current)
        {
            // Ignores repeat reports of the same turn.
            if (previous == current) return;
            turnChanges++;
        }

        void OnState(GameState s)
        {
            if (s == GameState.Aiming) Plan();
        }

        Live Find(MazeBranch b)
        {
            // Branches are matched by value, so a branch returning in a later generation reuses
            // its entry, vine and leaves. Entries are only ever appended, which keeps the indices
            // used as shape tags stable.
            foreach (var l in live) if (l.spec.Equals(b)) return l;
            return null;
        }

        /// <summary>
        /// Work out which branches stand this turn and which new ones the next turn brings.
        ///
        /// Branches of the current generation grow in (or wait while a ball is in their way), all
        /// others shrink away. Branches that only appear in the next generation are outlined now.
        /// </summary>
        public void Plan()
        {
            if (!game || !game.IsInitialized || level <= 0) return;
            var table = game.Settings.table;
            var standing = TreeMazeLayouts.Desired(level, Turn, table);
            var next = TreeMazeLayouts.Desired(level, Turn + 1, table);

            // Everything not in the current generation shrinks away unless the loop below sets it
            // back to 1.
            foreach (var l in live) { l.target = 0f; l.waiting = false; }

            foreach (var branch in standing)
            {
                var l = Find(branch) ?? Add(branch);
                l.target = 1f;

                // If the ball is probing exactly where this one wants to grow, it waits.
                if (l.grown < 1f && BallInWay(branch))
                {
                    l.waiting = true;
                    // Freezing target at the current growth keeps the branch where it is until a
                    // later Plan finds the way clear.
                    l.target = l.grown;
                }
            }

            bool warnings = false;
            // Outlines are rebuilt from scratch each plan, so ones from the previous plan do not
            // linger.
            foreach (var l in live) if (l.ghost != null) l.ghost.Enabled = false;
            foreach (var branch in next)
            {
                bool stands = false;
                foreach (var s in standing) if (s.Equals(branch)) stands = true;
                if (stands) continue;

                var l = Find(branch) ?? Add(branch);
                if (l.ghost == null)
                    l.ghost = MakeVine("BranchWarning", branch, warn: true);
                l.ghost.Enabled = true;
                warnings = true;
            }

            foreach (var l in live) PlaceLeaves(l);

            bool moving = Moving;
            game.HoldBoard(this, moving);

            bool growing = false;
            foreach (var l in live)
                if (!l.waiting && l.target > l.grown + 0.001f) growing = true;
            // Counts only the start of a movement that includes growth; pure shrinking or a
            // continuing movement does not fire.
            if (moving && growing && !wasMoving)
            {
                Growths++;
                GrowthStarted?.Invoke(this);
            }
            wasMoving = moving;

            // Announce only when outlines newly appear.
            if (warnings && !warned)
            {
                Notice?.Invoke(Turn == 0
                    ? (level <= 3
                        ? "Roots are stirring at the rails..."
                        : "Reruru's garden is waking up. Watch the glowing outlines!")
                    : "The garden will shift after this turn!");
            }
            // Notice fires once per stretch of turns with outlines, not on every Plan.
            warned = warnings;
        }

        public static event System.Action<TreeMaze> GrowthStarted;

        bool BallInWay(MazeBranch b)
        {
            // Tests against the fully grown shape, 0.015 beyond the ball radius, for each of up to
            // 16 balls.
            var shape = b.Shape(1f, 0);
            float over = game.Settings.ballRadius;
            for (int i = 0; i < 16; i++)
            {
                if (!game.IsBallActive(i)) continue;
                if (shape.Distance(game.GetBall(i).Position) < over + 0.015f) return true;
            }
            return false;
        }

        Live Add(MazeBranch b)
        {
            var l = new Live { spec = b };
            l.body = MakeVine("Branch", b, false);
            AddLeaves(l);
            live.Add(l);
            return l;
        }

        // Leaves are tinted a little towards either pale straw or pale green.
        static readonly Color LeafTint = new Color(0.75f, 0.9f, 0.75f);
        static readonly Color LeafShine = new Color(1f, 0.95f, 0.6f);

        void AddLeaves(Live l)
        {
            var b = l.spec;
            // Seeded from the branch's root and length, so the same branch always gets the same
            // leaves.
            var rng = new System.Random(Mathf.RoundToInt(b.root.x * 1000f) * 31
                + Mathf.RoundToInt(b.root.y * 1000f) * 17 + Mathf.RoundToInt(b.length * 1000f));
            float baseAngle = Mathf.Atan2(b.dir.y, b.dir.x) * Mathf.Rad2Deg;
            var ortho = new Vector2(-b.dir.y, b.dir.x);

            // One pair of leaves per 75 mm of branch, between one and nine.
            int pairs = Mathf.Clamp(Mathf.RoundToInt(b.length / 0.075f), 1, 9);
            // Two extra leaves at the tip make a bushy end.
            for (int j = 0; j < pairs + 2; j++)
            {
                bool tip = j >= pairs;
                // Side leaves alternate sides; the two tip leaves go one to each side.
                int side = tip ? (j == pairs ? 1 : -1) : (j % 2 == 0 ? 1 : -1);
                float along = tip
                    ? b.length * 0.97f
                    : b.length * ((j + 0.6f) / (pairs + 0.6f)) * 0.9f + (float)(rng.NextDouble() - 0.5) * 0.02f;

                float outward = tip ? 25f + (float)rng.NextDouble() * 15f : 50f + (float)rng.NextDouble() * 25f;
                var l0 = new Leaf
                {
                    along = Mathf.Max(0.01f, along),
                    angle = baseAngle + side * outward,
                    size = b.radius * (tip ? 1.9f : 1.5f + (float)rng.NextDouble() * 0.6f),
                    offset = ortho * side * b.radius * (tip ? 0.25f : 0.7f),
                    tint = Color.Lerp(Color.white,
                        rng.NextDouble() < 0.5 ? LeafShine : LeafTint,
                        (float)rng.NextDouble() * 0.45f)
                };
                l0.sr = PlaceholderSprites.CreateRenderer("MazeLeaf", game.transform,
                    StageArt.LeafSprite, Color.white, -5);
                l0.sr.enabled = false;
                l.leaves.Add(l0);
            }
        }

        void PlaceLeaves(Live l)
        {
            float span = l.spec.length * l.grown;
            if (l.grown <= 0.001f)
                foreach (var f in l.leaves) f.fallen = false;

            // Only a branch with no geometry that is outlined for next turn shows its leaves as a
            // preview.
            bool preview = l.grown <= 0.001f && l.ghost != null && l.ghost.Enabled;
            foreach (var f in l.leaves)
            {
                if (!f.sr) continue;
                // A leaf scales up as the grown tip passes it, reaching full size 0.04 beyond it.
                // Leaf at 0.10 with span 0.12 gives half size.
                float k = preview ? 1f : Mathf.Clamp01((span - f.along) / 0.04f);
                bool show = preview || (!f.fallen && k > 0f);
                f.sr.enabled = show;
                if (!show) continue;
                // The preview shows all leaves of the next generation at once, in a pale wash.
                f.sr.color = preview ? new Color(0.9f, 1f, 0.85f, previewAlpha) : f.tint;
                var pos = l.spec.root + l.spec.dir * f.along + f.offset;
                f.sr.transform.localPosition = new Vector3(pos.x, pos.y, -0.0009f);
                f.sr.transform.localRotation = Quaternion.Euler(0, 0, f.angle);
                f.sr.transform.localScale = Vector3.one * f.size * k;
            }
        }

        void Apply()
        {
            shapes.Clear();
            for (int i = 0; i < live.Count; i++)
            {
                var l = live[i];
                bool standing = l.grown > 0.001f;
                if (l.body != null)
                {
                    l.body.Enabled = standing;
                    if (standing) l.body.Build(l.grown);
                }
                PlaceLeaves(l);
                if (standing) shapes.Add(l.spec.Shape(l.grown, i));
            }
            game.Obstacles.Set(shapes);
        }

        readonly List<(SpriteRenderer sr, float born, Vector3 v)> motes = new List<(SpriteRenderer, float, Vector3)>();
        float nextMote;
        const int MaxMotes = 10;
        bool warned;
        bool wasMoving;
        const int Order = -7;

        void Update()
        {
            Step(Time.deltaTime);
        }

        /// <summary>
        /// Advances growth, outlines, motes and falling leaves by <paramref name="dt"/>;
        /// `Update()` just forwards its frame delta.
        /// </summary>
        public void Step(float dt)
        {
            if (!game || !game.IsInitialized) return;

            // Branches grow only while aiming or after game over, never during a shot.
            bool thinking = game.State == GameState.Aiming || game.State == GameState.GameOver;
            bool grew = false;

            if (thinking)
            {
                // Full growth or shrinkage takes GrowSeconds, 0.8 s.
                float step = dt / GrowSeconds;
                foreach (var l in live)
                {
                    if (Mathf.Approximately(l.grown, l.target)) continue;
                    l.grown = Mathf.MoveTowards(l.grown, l.target, step);
                    grew = true;
                }
            }
            // Obstacles are rebuilt only on frames where some branch changed.
            if (grew) Apply();

            // Hold the board while branches are still growing.
            game.HoldBoard(this, thinking && Moving);
            if (!Moving) wasMoving = false;

            // The outlines pulse; the leaf preview pulses with them, a little stronger.
            float pulse = 0.24f + 0.1f * Mathf.Sin(Time.time * 3f);
            previewAlpha = Mathf.Clamp01(pulse * 1.6f);
            foreach (var l in live)
            {
                if (l.ghost == null || !l.ghost.Enabled) continue;
                l.ghost.SetTint(GhostTint(pulse));
                // The leaves hint too, so a vine that is about to arrive is already foliage.
                if (l.grown <= 0.001f)
                    foreach (var f in l.leaves)
                    {
                        if (!f.sr) continue;
                        if (f.sr.enabled) f.sr.color = new Color(0.9f, 1f, 0.85f, previewAlpha);
                    }
            }

            UpdateMotes();
            UpdateFalling();
        }

        /// <summary>Leaf alpha of the next-generation preview.</summary>
        float previewAlpha = 0.4f;

        /// <summary>Tint of the outlines that announce the next generation.</summary>
        static Color GhostTint(float alpha)
        {
            // Warm ivory.
            return new Color(1f, 0.93f, 0.82f, alpha);
        }

        BranchVine MakeVine(string name, MazeBranch b, bool warn)
        {
            var v = new BranchVine(game.transform, b, Order, name);
            // Outlines are built at full length at once; a body stays hidden until Apply builds it
            // at its current growth.
            if (warn) { v.Build(1f); v.SetTint(GhostTint(0.3f)); }
            else v.Enabled = false;
            return v;
        }

        void UpdateMotes()
        {
            // Motes drift up from the standing branches and fade in and out over 1.4 s.
            for (int i = motes.Count - 1; i >= 0; i--)
            {
                var (mote, born, v) = motes[i];
                float age = Time.time - born;
                if (!mote || age > 1.4f)
                {
                    if (mote) Destroy(mote.gameObject);
                    motes.RemoveAt(i);
                    continue;
                }
                mote.transform.localPosition += v * Time.deltaTime;
                // Alpha follows a half sine, peaking at 0.55 at 0.7 s.
                mote.color = new Color(1f, 0.9f, 0.55f, 0.55f * Mathf.Sin(Mathf.Clamp01(age / 1.4f) * Mathf.PI));
            }
            // At most one new mote every 0.3 s, capped at MaxMotes, and none with nothing
            // standing.
            if (!PlayerDataService.Data.gameplayAnimations || Time.time < nextMote || motes.Count >= MaxMotes || shapes.Count == 0)
                return;

            nextMote = Time.time + 0.3f;
            var shape = shapes[Random.Range(0, shapes.Count)];
            var point = Vector2.Lerp(shape.a, shape.b, Random.value);
            var sr = PlaceholderSprites.CreateRenderer("MazeMote", game.transform, PlaceholderSprites.SoftDisc, Color.clear, Order);
            sr.transform.localPosition = new Vector3(point.x, point.y, -0.0008f);
            sr.transform.localScale = Vector3.one * Random.Range(0.01f, 0.018f);
            motes.Add((sr, Time.time, new Vector3(Random.Range(-0.01f, 0.01f), Random.Range(0.008f, 0.025f), 0f)));
        }
    }
}
